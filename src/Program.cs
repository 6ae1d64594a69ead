/*
 * Turns the command line into OverlayOptions, runs OverlayEngine.Create on an input drawing, a
 * reaction file and an output path, and prints the support counts it returns. Arguments are sorted
 * in one pass into positional paths, switch flags and options that take a value. Unknown or
 * incomplete input prints the usage text and exits with 1. Engine failures of two exception types
 * become a one-line error with exit code 1.
 */
using System.Globalization;

namespace LavaReactionOverlay;

public static class Program
{
    /// <summary>
    /// Written to standard error by UsageError for every argument problem; tests check that this
    /// output starts with "Usage:".
    /// </summary>
    private const string Usage = """
        Usage: LavaReactionOverlay <input.dxf> <reactions.txt> <output.dxf> [options]
          --combine-dead-self-weight   one D line for dead plus self weight
          --show-units                 LBS/PLF in each label title
          --consolidate-lateral        one W+/- or E+/- line for equal plus and minus
          --no-beams                   leave out beam supports
          --no-shear-walls             leave out shear-wall supports
          --no-bearing-walls           leave out bearing walls
          --layer NAME                 reaction layer (default S-NOTES)
          --color N                    reaction layer colour (default 6)
          --coordinate-scale N         drawing units per reaction unit (default 12)
          --annotation-scale N         label size factor (default 0.85)
        """;

    /// <summary>
    /// Switches that take no value; giving one twice has the same effect as giving it once.
    /// </summary>
    private static readonly string[] Flags =
    [
        "--combine-dead-self-weight", "--show-units", "--consolidate-lateral",
        "--no-beams", "--no-shear-walls", "--no-bearing-walls"
    ];

    /// <summary>
    /// Options that take the next argument as their value.
    /// </summary>
    private static readonly string[] ValueOptions = ["--layer", "--color", "--coordinate-scale", "--annotation-scale"];

    public static int Main(string[] args)
    {
        var paths = new List<string>();
        var flags = new HashSet<string>();
        var values = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i++)
        {
            // Anything not starting with "--" is positional, so the order of the three paths
            // decides which is the input, the reactions and the output.
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                paths.Add(args[i]);
            }
            else if (Flags.Contains(args[i]))
            {
                flags.Add(args[i]);
            }
            else if (ValueOptions.Contains(args[i]) && i + 1 < args.Length)
            {
                // The pre-increment uses up the value so the loop does not read it again; it is
                // taken as given even if it starts with "--", and a repeated option keeps its last
                // value.
                values[args[i]] = args[++i];
            }
            else
            {
                // An unknown "--" word or a value option given as the last argument ends here
                // before any file is touched.
                return UsageError();
            }
        }

        // Options left out keep the defaults that OverlayOptions declares.
        var defaults = new OverlayOptions();
        // These locals must start at the defaults: the && skips TryParse when an option is absent,
        // so the default stays; a failed parse writes 0, but the usage return follows.
        var color = defaults.ReactionColor;
        var coordinateScale = defaults.CoordinateScale;
        var annotationScale = defaults.AnnotationScale;
        // Invariant culture means "0.5" parses and "0,5" does not; "--color red" fails the int
        // parse and gives the usage text.
        if (paths.Count != 3 ||
            (values.TryGetValue("--color", out var text) && !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out color)) ||
            (values.TryGetValue("--coordinate-scale", out text) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out coordinateScale)) ||
            (values.TryGetValue("--annotation-scale", out text) && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out annotationScale)))
        {
            return UsageError();
        }

        // The three "--no-" switches are inverted, so every support kind is included unless it is
        // switched off.
        var options = new OverlayOptions
        {
            CombineDeadAndSelfWeight = flags.Contains("--combine-dead-self-weight"),
            ShowUnits = flags.Contains("--show-units"),
            ConsolidateEqualLateralDirections = flags.Contains("--consolidate-lateral"),
            IncludeBeams = !flags.Contains("--no-beams"),
            IncludeShearWalls = !flags.Contains("--no-shear-walls"),
            IncludeBearingWalls = !flags.Contains("--no-bearing-walls"),
            ReactionLayer = values.GetValueOrDefault("--layer", defaults.ReactionLayer),
            ReactionColor = color,
            CoordinateScale = coordinateScale,
            AnnotationScale = annotationScale
        };

        try
        {
            var result = OverlayEngine.Create(paths[0], paths[1], paths[2], options);
            Console.WriteLine($"Beam supports: {result.BeamSupportCount}, shear-wall supports: {result.ShearWallSupportCount}, bearing walls: {result.BearingWallCount}");
            return 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            // Only InvalidOperationException and IOException become an "Error:" line and exit code
            // 1; any other exception is not caught here.
            Console.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    private static int UsageError()
    {
        Console.Error.WriteLine(Usage);
        return 1;
    }
}
