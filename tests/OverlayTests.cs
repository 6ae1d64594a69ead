/*
 * Tests run OverlayEngine.Create, or Program.Main through Start, on a sample plan and reaction
 * file from the build output's data folder. Each run writes into a temporary folder made per test
 * instance and deleted in Dispose. The output DXF is read back by Pairs, which splits it into code
 * and value lines, and Parse, which groups those pairs into objects at each group-0 code. Label,
 * Leader and Box then find a label by its title text and read the text lines, leader and box sides
 * written around it. HandSeed and Handles read hexadecimal handles from the $HANDSEED header and
 * from the group-5 codes.
 */
using System.Globalization;
using Xunit;

// OverlayEngine keeps its options and handle counter in static fields, and the start writes to
// the console, so the tests must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LavaReactionOverlay.Tests;

public sealed class OverlayTests : IDisposable
{
    /// <summary>
    /// Both sample files are read from beside the test assembly, so they must be copied to the
    /// build output.
    /// </summary>
    private static readonly string Plan = Path.Combine(AppContext.BaseDirectory, "data", "plan.dxf");
    private static readonly string Reactions = Path.Combine(AppContext.BaseDirectory, "data", "reactions.txt");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder and Output
    /// path; Dispose removes it with its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("overlay-").FullName;

    private string Output => Path.Combine(folder, "out.dxf");

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void SupportsGetBoxedLabelsWithLeadersFromTheirRowPoints()
    {
        var (_, _, entities) = Run();

        Assert.Equal(["BM.1 Z0", "D Z: -1200", "SW Z: -150", "L Z: -800", "W+ Z: 400", "W- Z: -400"], Label(entities, "BM.1 Z0"));
        Assert.Equal(["SW.1 Z0", "E+ OT Z: 3000", "E- OT Z: -3000"], Label(entities, "SW.1 Z0"));
        // Points are in drawing units: with the default coordinate scale of 12, BM.1 Z0 at (24,
        // 36) is the reaction point (2, 3).
        foreach (var (title, x, y) in new[] { ("BM.1 Z0", 24.0, 36.0), ("BM.1 Z1", 144.0, 36.0), ("BM.2 Z0", 144.0, 36.0), ("SW.1 Z0", 240.0, 480.0) })
        {
            var leader = Leader(entities, title);
            var box = Box(entities, title);
            Assert.Equal((x, y), (leader["10"], leader["20"]));
            // Both checks together mean the leader ends on a corner of the box.
            Assert.Contains(leader["11"], new[] { box.Left, box.Right });
            Assert.Contains(leader["21"], new[] { box.Bottom, box.Top });
            var text = entities.First(e => e.Text == title);
            Assert.InRange(text["10"], box.Left, box.Right);
            Assert.InRange(text["20"], box.Bottom, box.Top);
        }

        // BM.1 Z1 and BM.2 Z0 stand at the same point; their boxes must be apart.
        var first = Box(entities, "BM.1 Z1");
        var second = Box(entities, "BM.2 Z0");
        // Two boxes are apart when one lies wholly left, right, below or above the other.
        Assert.True(first.Right < second.Left || second.Right < first.Left || first.Top < second.Bottom || second.Top < first.Bottom);
    }

    [Fact]
    public void BearingWallTextSitsBesideItsMidpoint()
    {
        var (_, _, entities) = Run();

        Assert.Equal(["BW.1", "D Z: -250", "L Z: -100"], Label(entities, "BW.1"));
        // The wall runs from (60, 360) to (60, 480) in drawing units; its text goes to the left.
        var title = entities.First(e => e.Text == "BW.1");
        // The midpoint is (60, 420), so the title must lie to its left, between X 24 and 60, and
        // within 12 units of Y 420.
        Assert.InRange(title["10"], 24, 60);
        Assert.InRange(title["20"], 408, 432);
    }

    [Fact]
    public void LegendNoteIsWritten()
    {
        var (_, _, entities) = Run();

        Assert.Equal(["NOTE:", "Beam/SW: lbs; BW: plf", "Z+: Upward", "Z-: Downward"], Label(entities, "NOTE:"));
    }

    [Fact]
    public void NewHandlesStandAboveTheInputsAndHandSeedAboveAll()
    {
        var (_, text, _) = Run();

        var input = Handles(File.ReadAllText(Plan));
        var all = Handles(text);
        // Handles found only in the output are the ones the engine added.
        var added = all.Except(input).ToList();
        Assert.Equal(all.Count, all.Distinct().Count());
        // The counts only match if the input handles are all still present in the output.
        Assert.Equal(all.Count - input.Count, added.Count);
        Assert.All(added, handle => Assert.True(handle > input.Max()));
        // The header seed must be above every handle in use, so later handle assignment starts
        // past them.
        Assert.True(HandSeed(text) > all.Max());
        // Removing every CRLF must leave no bare LF, so every line ends with CRLF.
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
    }

    [Fact]
    public void CombineDeadAndSelfWeightGivesOneDeadLine()
    {
        var (_, _, entities) = Run(new OverlayOptions { CombineDeadAndSelfWeight = true });

        // The dead line is the old D plus the SW line: -1200 + -150 = -1350.
        Assert.Equal(["BM.1 Z0", "D Z: -1350", "L Z: -800", "W+ Z: 400", "W- Z: -400"], Label(entities, "BM.1 Z0"));
    }

    [Fact]
    public void ConsolidateLateralMergesEqualPlusAndMinus()
    {
        var (_, _, entities) = Run(new OverlayOptions { ConsolidateEqualLateralDirections = true });

        // W+ 400 and W- -400 have the same size with opposite signs, so they merge into one line
        // with the plus value.
        Assert.Equal(["BM.1 Z0", "D Z: -1200", "SW Z: -150", "L Z: -800", "W+/- Z: 400"], Label(entities, "BM.1 Z0"));
        Assert.Equal(["SW.1 Z0", "E+/- OT Z: 3000"], Label(entities, "SW.1 Z0"));
    }

    [Fact]
    public void ShowUnitsNamesThemInTitlesAndLegend()
    {
        var (_, _, entities) = Run(new OverlayOptions { ShowUnits = true });

        var texts = entities.Select(e => e.Text).ToList();
        Assert.Contains("BM.1 Z0 LBS", texts);
        Assert.Contains("SW.1 Z0 LBS", texts);
        Assert.Contains("BW.1 PLF", texts);
        Assert.Equal(["NOTE:", "Units are shown in each label.", "Z+: Upward", "Z-: Downward"], Label(entities, "NOTE:"));
    }

    [Theory]
    [InlineData(false, true, true, "BM.")]
    [InlineData(true, false, true, "SW.")]
    [InlineData(true, true, false, "BW.")]
    public void IncludeSwitchesDropTheirLabelsAndCounts(bool beams, bool shearWalls, bool bearingWalls, string prefix)
    {
        var (result, _, entities) = Run(new OverlayOptions { IncludeBeams = beams, IncludeShearWalls = shearWalls, IncludeBearingWalls = bearingWalls });

        Assert.Equal(new OverlayResult(beams ? 3 : 0, shearWalls ? 1 : 0, bearingWalls ? 1 : 0), result);
        // Each TEXT is cut to its first three characters; every title begins with BM., SW. or BW.
        var titles = entities.Where(e => e.Type == "TEXT").Select(e => e.Text[..3]).Distinct().ToList();
        Assert.DoesNotContain(prefix, titles);
        // Exactly two of the three support prefixes remain once one kind is switched off.
        Assert.Equal(2, titles.Count(t => t is "BM." or "SW." or "BW."));
    }

    [Fact]
    public void ScalesApplyToCoordinatesAndTextHeights()
    {
        var (_, _, entities) = Run(new OverlayOptions { CoordinateScale = 1, AnnotationScale = 2 });

        var leader = Leader(entities, "BM.1 Z0");
        // With the coordinate scale at 1 the leader starts at the reaction point itself, (2, 3),
        // rather than (24, 36).
        Assert.Equal((2.0, 3.0, -1.4, -0.4), (leader["10"], leader["20"], Math.Round(leader["11"], 3), Math.Round(leader["21"], 3)));
        Assert.Equal(0.9, entities.First(e => e.Text == "BM.1 Z0")["40"]);
        Assert.Equal(0.68, entities.First(e => e.Text == "BW.1")["40"]);
    }

    [Fact]
    public void ParserDropsZeroValuesEmptyCasesUnparsedWallsAndLinkedRows()
    {
        var (result, _, entities) = Run();

        Assert.Equal(new OverlayResult(3, 1, 1), result);
        // The sample reactions contain an Lr case, a -55 value and a wall named BW.2, and none of
        // them may reach the drawing.
        Assert.DoesNotContain(entities, e => e.Text.StartsWith("Lr") || e.Text.EndsWith("-55") || e.Text == "BW.2");
        Assert.Equal(["BM.1 Z1", "D Z: -1100"], Label(entities, "BM.1 Z1"));
        // BM.2 Z0's own row is zero; the row after it still gives the support its label.
        Assert.Equal(["BM.2 Z0", "D Z: -900"], Label(entities, "BM.2 Z0"));
    }

    [Fact]
    public void NewReactionLayerGetsItsColourAndCarriesEveryLabel()
    {
        var (code, stdout, _) = Start(Plan, Reactions, Output, "--layer", "S-REACT", "--color", "3");

        Assert.Equal(0, code);
        Assert.Equal("Beam supports: 3, shear-wall supports: 1, bearing walls: 1", stdout.Trim());
        var text = File.ReadAllText(Output);
        var entities = Parse(text);
        var layer = Assert.Single(entities, e => e.Type == "LAYER" && e.Text2 == "S-REACT");
        // Group 62 holds the colour and group 330 the owner handle, here "2".
        Assert.Equal(("3", "2"), (layer.Codes["62"], layer.Codes["330"]));
        Assert.True(int.Parse(layer.Codes["5"], NumberStyles.HexNumber) < HandSeed(text));
        // The sample has two layers, so adding S-REACT raises the table's count in group 70 to 3;
        // reusing S-BEAM below keeps it at 2.
        Assert.Equal("3", entities.Single(e => e.Type == "TABLE" && e.Text2 == "LAYER").Codes["70"]);
        var input = Handles(File.ReadAllText(Plan));
        // Every LINE and TEXT with a handle not in the input was added by the engine and must sit
        // on the chosen layer.
        Assert.All(
            entities.Where(e => e.Type is "LINE" or "TEXT" && !input.Contains(int.Parse(e.Codes["5"], NumberStyles.HexNumber))),
            e => Assert.Equal("S-REACT", e.Codes["8"]));
    }

    [Fact]
    public void ExistingReactionLayerKeepsOneRecordWithTheNewColour()
    {
        var (_, _, entities) = Run(new OverlayOptions { ReactionLayer = "S-BEAM", ReactionColor = 4 });

        var layer = Assert.Single(entities, e => e.Type == "LAYER" && e.Text2 == "S-BEAM");
        Assert.Equal("4", layer.Codes["62"]);
        Assert.Equal("2", entities.Single(e => e.Type == "TABLE" && e.Text2 == "LAYER").Codes["70"]);
    }

    [Fact]
    public void StartRejectsBadArgumentsWithUsage()
    {
        // The three cases are too few paths, an unknown switch and a colour that is not an
        // integer.
        foreach (var args in new[] { [Plan, Reactions], [Plan, Reactions, Output, "--bogus"], new[] { Plan, Reactions, Output, "--color", "red" } })
        {
            var (code, _, stderr) = Start(args);
            Assert.Equal(1, code);
            Assert.StartsWith("Usage:", stderr);
        }

        // Each case fails during argument parsing, before the engine runs, so no output file
        // exists.
        Assert.False(File.Exists(Output));
    }

    [Fact]
    public void StartReportsBrokenDrawingsAsErrors()
    {
        var noEof = Path.Combine(folder, "no-eof.dxf");
        // Removing the closing marker gives a drawing whose end the engine cannot find.
        File.WriteAllText(noEof, File.ReadAllText(Plan).Replace("0\nEOF\n", ""));
        var noLayers = Path.Combine(folder, "no-layers.dxf");
        // A drawing with only an empty ENTITIES section and no TABLES section, so it has no LAYER
        // table.
        File.WriteAllText(noLayers, "0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");

        var (code, _, stderr) = Start(noEof, Reactions, Output);
        Assert.Equal((1, "Error: Could not find the final ENDSEC/EOF marker in the DXF."), (code, stderr.Trim()));
        (code, _, stderr) = Start(noLayers, Reactions, Output);
        Assert.Equal((1, "Error: Could not find the DXF LAYER table."), (code, stderr.Trim()));
    }

    private (OverlayResult Result, string Text, List<Entity> Entities) Run(OverlayOptions? options = null)
    {
        // Options left null fall back to a default OverlayOptions, the same start as the command
        // line with no switches.
        var result = OverlayEngine.Create(Plan, Reactions, Output, options ?? new OverlayOptions());
        var text = File.ReadAllText(Output);
        return (result, text, Parse(text));
    }

    private static (int Code, string Out, string Error) Start(params string[] args)
    {
        // Console output is redirected so the exit code and both streams can be checked; finally
        // restores the old writers even if Main throws.
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            return (Program.Main(args), stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    private sealed record Entity(string Type, Dictionary<string, string> Codes)
    {
        /// <summary>
        /// Group values are read as invariant-culture doubles; a missing code throws
        /// KeyNotFoundException.
        /// </summary>
        public double this[string code] => double.Parse(Codes[code], CultureInfo.InvariantCulture);

        /// <summary>
        /// Group 1 is the text value and group 2 the name; either reads as an empty string when
        /// absent.
        /// </summary>
        public string Text => Codes.GetValueOrDefault("1", "");

        public string Text2 => Codes.GetValueOrDefault("2", "");
    }

    private static List<(string Code, string Value)> Pairs(string text)
    {
        // Line endings are normalised to LF before splitting, and each value is trimmed, so codes
        // with leading spaces still match.
        var lines = text.Replace("\r\n", "\n").Split('\n');
        // Lines are taken two at a time; an odd last line, such as the empty string after a final
        // newline, is dropped.
        return Enumerable.Range(0, lines.Length / 2).Select(i => (lines[2 * i].Trim(), lines[(2 * i) + 1].Trim())).ToList();
    }

    /// <summary>
    /// Every group-0 object with the pairs that follow it, the last value of a repeated code kept.
    /// </summary>
    private static List<Entity> Parse(string text)
    {
        var entities = new List<Entity>();
        foreach (var (code, value) in Pairs(text))
        {
            if (code == "0")
            {
                entities.Add(new Entity(value, []));
            }
            else if (entities.Count > 0)
            {
                entities[^1].Codes[code] = value;
            }
        }

        return entities;
    }

    private static int HandSeed(string text)
    {
        var pairs = Pairs(text);
        // The pair after the ("9", "$HANDSEED") name carries the seed as a hexadecimal handle.
        return int.Parse(pairs[pairs.IndexOf(("9", "$HANDSEED")) + 1].Value, NumberStyles.HexNumber);
    }

    private static List<int> Handles(string text)
    {
        var pairs = Pairs(text);
        // The seed's own group-5 pair is skipped so it is not counted as an object handle.
        var seed = pairs.IndexOf(("9", "$HANDSEED")) + 1;
        return pairs.Where((p, i) => p.Code == "5" && i != seed).Select(p => int.Parse(p.Value, NumberStyles.HexNumber)).ToList();
    }

    /// <summary>
    /// The title and the TEXT lines written right after it at the same X.
    /// </summary>
    private static List<string> Label(List<Entity> entities, string title)
    {
        var start = entities.FindIndex(e => e.Type == "TEXT" && e.Text == title);
        Assert.True(start >= 0, $"no label {title}");
        // Taking stops at the first object that is not TEXT or has a different X, so the next
        // label is not pulled in.
        return entities.Skip(start).TakeWhile(e => e.Type == "TEXT" && e["10"] == entities[start]["10"]).Select(e => e.Text).ToList();
    }

    // A boxed label is written as its leader, the four sides of its box, then its text.
    private static Entity Leader(List<Entity> entities, string title) => entities[entities.FindIndex(e => e.Text == title) - 5];

    private static (double Left, double Bottom, double Right, double Top) Box(List<Entity> entities, string title)
    {
        var start = entities.FindIndex(e => e.Text == title);
        // The four objects just before the title are the box sides.
        var sides = entities.GetRange(start - 4, 4);
        Assert.All(sides, side => Assert.Equal("LINE", side.Type));
        var xs = sides.SelectMany(s => new[] { s["10"], s["11"] }).ToList();
        var ys = sides.SelectMany(s => new[] { s["20"], s["21"] }).ToList();
        // The box bounds are the smallest and largest X and Y over both ends of every side.
        return (xs.Min(), ys.Min(), xs.Max(), ys.Max());
    }
}
