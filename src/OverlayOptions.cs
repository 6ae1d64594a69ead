/*
 * Immutable init-only settings: beams, shear walls and bearing walls are included by default,
 * while the other three boolean flags start false.
 */
namespace LavaReactionOverlay;

public sealed class OverlayOptions
{
    public bool CombineDeadAndSelfWeight { get; init; }
    public bool ShowUnits { get; init; }
    public bool ConsolidateEqualLateralDirections { get; init; }
    public bool IncludeBeams { get; init; } = true;
    public bool IncludeShearWalls { get; init; } = true;
    public bool IncludeBearingWalls { get; init; } = true;
    public string ReactionLayer { get; init; } = "S-NOTES";
    public int ReactionColor { get; init; } = 6;
    /// <summary>
    /// Both scales keep these defaults, 12.0 and 0.85, unless set at construction.
    /// </summary>
    public double CoordinateScale { get; init; } = 12.0;
    public double AnnotationScale { get; init; } = 0.85;
}
