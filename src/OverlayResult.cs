/*
 * Immutable record holding three counts: beam supports, shear-wall supports and bearing walls.
 */
namespace LavaReactionOverlay;

public sealed record OverlayResult(
    int BeamSupportCount,
    int ShearWallSupportCount,
    int BearingWallCount);
