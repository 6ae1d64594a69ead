/*
 * Reads a tab-separated reactions export and a DXF drawing, then writes a copy of the drawing with
 * reaction labels added on one layer. Create runs the steps in a fixed order. ReactionParser turns
 * the export into beam, shear-wall and bearing-wall records. The handle counter is seeded from the
 * highest handle already in the drawing, and EnsureReactionLayer adds or recolours the layer.
 * DxfReactionWriter then builds LINE and TEXT entities and inserts them before the final ENDSEC,
 * after which $HANDSEED is raised past the last handle used. The static Options and
 * NextEntityHandle are shared by every step, and the writer's OccupiedLabels list makes each new
 * label avoid the ones placed before it.
 */
using System.Globalization;
using System.Text;

namespace LavaReactionOverlay;

public static class OverlayEngine
{
    /// <summary>
    /// Set by Create before any other step runs; every scaling, layer name and include switch below
    /// reads from this shared instance.
    /// </summary>
    private static OverlayOptions Options = new();
    /// <summary>
    /// Next hex handle to hand out. InitializeHandleSeed overwrites it per run, and NextHandle
    /// returns the current value and then increments it, so each emitted entity and layer record
    /// gets a distinct handle.
    /// </summary>
    private static int NextEntityHandle = 0xF000;

    // Reaction annotation text height, in DXF drawing units.
    private const double TextHeight = 0.45;
    /// <summary>
    /// Baseline-to-baseline distance between lines of a boxed point-support label, before
    /// annotation scaling.
    /// </summary>
    private const double TextLineSpacing = 0.55;
    /// <summary>
    /// Horizontal gap between a boxed label's border and its text; applied on both sides when
    /// sizing the box.
    /// </summary>
    private const double BoxPaddingX = 0.28;
    /// <summary>
    /// Vertical gap between a boxed label's border and its text; applied top and bottom.
    /// </summary>
    private const double BoxPaddingY = 0.22;
    /// <summary>
    /// Distance from the diagonal offset point to the nearest corner of a box, so the leader ends
    /// short of the text.
    /// </summary>
    private const double BoxLeaderGap = 0.15;
    /// <summary>
    /// First diagonal distance tried between a support and its label box; larger rings add 1.75 and
    /// 3.5 to it.
    /// </summary>
    private const double BoxOffset = 1.55;
    /// <summary>
    /// Perpendicular distance between a bearing wall's midpoint and its text block.
    /// </summary>
    private const double BearingWallTextOffset = 1.05;
    private const double BearingWallTextHeight = 0.34;
    private const double BearingWallLineSpacing = 0.42;
    /// <summary>
    /// Reference point for side choice: labels for items left of or below it are first tried to the
    /// left or below, pushing text outward.
    /// </summary>
    private const double DrawingCenterX = 13.0;
    private const double DrawingCenterY = 28.0;

    /// <summary>
    /// Layout sizes are multiplied by AnnotationScale here, while coordinates get CoordinateScale
    /// only when written, so both factors apply to every written size.
    /// </summary>
    private static double ScaleAnnotation(double value) => value * Options.AnnotationScale;

    /// <summary>
    /// Returns how many supports and walls of each kind were written; a kind turned off in options
    /// reports zero even if the file had some.
    /// </summary>
    public static OverlayResult Create(string inputDxf, string reactionsFile, string outputDxf, OverlayOptions options)
    {
        Options = options;

        var data = ReactionParser.Parse(reactionsFile);
        var dxf = File.ReadAllText(inputDxf);
        // Must run before EnsureReactionLayer and BuildEntities, since both take handles from the
        // counter this seeds.
        InitializeHandleSeed(dxf);
        // The layer record takes its handle from NextHandle, so it comes after the seed.
        dxf = DxfReactionWriter.EnsureReactionLayer(dxf);
        // Entity text is built only after the layer exists, so every LINE and TEXT can name
        // Options.ReactionLayer.
        var entities = DxfReactionWriter.BuildEntities(data);
        // The insert places new entities right before the last ENDSEC/EOF pair; it throws if that
        // marker is absent.
        var updated = DxfReactionWriter.InsertBeforeFinalEndSec(dxf, entities);
        // Runs last so the header seed is one past every handle used, including the layer
        // record's.
        updated = UpdateHandSeed(updated);
        // Earlier steps join lines with bare LF; the output is converted to CRLF throughout and
        // written as ASCII.
        File.WriteAllText(outputDxf, NormalizeLineEndings(updated), Encoding.ASCII);

        return new OverlayResult(
            options.IncludeBeams ? data.BeamSupports.Count : 0,
            options.IncludeShearWalls ? data.ShearWallSupports.Count : 0,
            options.IncludeBearingWalls ? data.BearingWalls.Count : 0);
    }

    /// <summary>
    /// Finds the highest existing handle by treating the text as group-code/value pairs and reading
    /// the value after each code-5 line.
    /// </summary>
    private static void InitializeHandleSeed(string dxfText)
    {
        var lines = dxfText
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n');

        var max = 0;
        // Steps by two from index zero, so this relies on group codes sitting on even lines of the
        // normalized text.
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!lines[i].Trim().Equals("5", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Values that do not parse as hexadecimal into an int are skipped rather than stopping
            // the scan.
            if (int.TryParse(lines[i + 1].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                max = Math.Max(max, value);
            }
        }

        // With handles 1F and 2A0 present, max is 0x2A0 and the seed becomes 0x2A1; a drawing with
        // no parsable handles starts at 0x100.
        NextEntityHandle = Math.Max(max + 1, 0x100);
    }

    /// <summary>
    /// Rewrites the value of the header variable $HANDSEED with the next unused handle; if the
    /// variable is missing, the text is returned unchanged.
    /// </summary>
    private static string UpdateHandSeed(string dxfText)
    {
        var lines = dxfText
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Split('\n')
            .ToList();

        // Needs four lines from i: the code 9, the variable name, the code 5 and the handle value.
        for (var i = 0; i + 3 < lines.Count; i += 2)
        {
            if (lines[i].Trim() != "9" || !lines[i + 1].Trim().Equals("$HANDSEED", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Only replaces the value when the line after the name is code 5; otherwise the first
            // match is left as found and the loop ends.
            if (lines[i + 2].Trim() == "5")
            {
                lines[i + 3] = NextEntityHandle.ToString("X", CultureInfo.InvariantCulture);
            }

            // Returns after the first $HANDSEED match, so any later copy is not touched.
            return string.Join("\n", lines);
        }

        return dxfText;
    }

    private static string NormalizeLineEndings(string text)
    {
        // CR-LF and lone CR are collapsed to LF first, so the last replace cannot turn an existing
        // CR-LF into CR-CR-LF.
        return text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Tracks which header was last seen while parsing; rows before any header fall under None and
    /// are ignored.
    /// </summary>
    private enum ReactionSection
    {
        None = 0,
        Beams = 1,
        BearingWalls = 2,
        ShearWalls = 3
    }

    /// <summary>
    /// Parser output; each list only keeps items that ended up with at least one reaction value.
    /// </summary>
    private sealed class ReactionData
    {
        public List<PointSupportReaction> BeamSupports { get; } = [];
        public List<PointSupportReaction> ShearWallSupports { get; } = [];
        public List<BearingWallReaction> BearingWalls { get; } = [];
    }

    /// <summary>
    /// One numeric reaction row. The three flags come from substrings of the load-case type column
    /// rather than from the load-case name.
    /// </summary>
    private sealed class ReactionValue
    {
        public string LoadCase { get; init; } = "";
        public string Direction { get; init; } = "";
        public double Value { get; init; }
        public bool IsSelfWeight { get; init; }
        public bool IsOverturning { get; init; }
        public bool IsRigid { get; init; }
    }

    /// <summary>
    /// A single support location with the element it belongs to and every reaction row gathered
    /// under it.
    /// </summary>
    private sealed class PointSupportReaction
    {
        public string ElementName { get; init; } = "";
        public string SupportName { get; init; } = "";
        public string ElementDirection { get; init; } = "";
        public double X { get; init; }
        public double Y { get; init; }
        public List<ReactionValue> Values { get; } = [];
    }

    /// <summary>
    /// A wall segment between two parsed points, together with its reaction rows.
    /// </summary>
    private sealed class BearingWallReaction
    {
        public string ElementName { get; init; } = "";
        public string ElementDirection { get; init; } = "";
        public double X0 { get; init; }
        public double Y0 { get; init; }
        public double X1 { get; init; }
        public double Y1 { get; init; }
        public List<ReactionValue> Values { get; } = [];

        /// <summary>
        /// Midpoint used as the anchor for placing the wall's text.
        /// </summary>
        public double MidX => (X0 + X1) / 2.0;
        public double MidY => (Y0 + Y1) / 2.0;
        /// <summary>
        /// Equal spans count as vertical, so a zero-length or exactly diagonal wall gets
        /// side-by-side placement.
        /// </summary>
        public bool IsMostlyVertical => Math.Abs(Y1 - Y0) >= Math.Abs(X1 - X0);
    }

    /// <summary>
    /// Line-driven state machine over a tab-separated export: header lines switch sections, element
    /// lines set the current element, and data rows attach reactions to it.
    /// </summary>
    private static class ReactionParser
    {
        /// <summary>
        /// State carries across lines. Section headers reset the current support and wall, and
        /// element lines also reset them, so data rows attach only to the last support or wall
        /// opened in the same section.
        /// </summary>
        public static ReactionData Parse(string path)
        {
            var data = new ReactionData();
            var section = ReactionSection.None;
            var currentElement = "";
            var currentDirection = "";
            (double X, double Y)? currentP1 = null;
            (double X, double Y)? currentP2 = null;
            PointSupportReaction? currentPointSupport = null;
            BearingWallReaction? currentWall = null;

            // Lines are streamed, and each is handled once in a single forward pass.
            foreach (var raw in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(raw))
                {
                    continue;
                }

                // Section and header checks use the trimmed line, but column splitting below uses
                // the raw line.
                var line = raw.Trim();
                if (line.StartsWith("Beams", StringComparison.OrdinalIgnoreCase))
                {
                    section = ReactionSection.Beams;
                    currentPointSupport = null;
                    currentWall = null;
                    continue;
                }

                if (line.StartsWith("Bearing Walls", StringComparison.OrdinalIgnoreCase))
                {
                    section = ReactionSection.BearingWalls;
                    currentPointSupport = null;
                    currentWall = null;
                    continue;
                }

                if (line.StartsWith("Shear Walls", StringComparison.OrdinalIgnoreCase))
                {
                    section = ReactionSection.ShearWalls;
                    currentPointSupport = null;
                    currentWall = null;
                    continue;
                }

                // Text before the first recognised section header, such as a title block, is
                // skipped.
                if (section == ReactionSection.None)
                {
                    continue;
                }

                // Lines starting with Support are treated as column headings and skipped.
                if (line.StartsWith("Support", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Splitting the untrimmed line keeps leading empty columns, so column indexes stay
                // fixed even on continuation rows whose first cells are blank.
                var parts = raw.Split('\t');
                var first = Get(parts, 0).Trim();

                // An element line must carry the prefix matching the current section; for example,
                // a BW. name inside the Beams section is read as a data row.
                if (IsElementLine(first, section))
                {
                    currentElement = first;
                    currentDirection = Get(parts, 1).Trim();
                    currentP1 = ParsePoint(Get(parts, 2));
                    currentP2 = ParsePoint(Get(parts, 3));
                    currentPointSupport = null;
                    currentWall = null;

                    // A wall is recorded only when both endpoint columns parse as "(x, y)" pairs;
                    // otherwise the following rows have no wall to attach to and are dropped.
                    if (section == ReactionSection.BearingWalls && currentP1 is not null && currentP2 is not null)
                    {
                        currentWall = new BearingWallReaction
                        {
                            ElementName = currentElement,
                            ElementDirection = currentDirection,
                            X0 = currentP1.Value.X,
                            Y0 = currentP1.Value.Y,
                            X1 = currentP2.Value.X,
                            Y1 = currentP2.Value.Y
                        };
                        data.BearingWalls.Add(currentWall);
                    }
                }
                else if (section == ReactionSection.Beams || section == ReactionSection.ShearWalls)
                {
                    // The export writes a linked support as "Z1 linked to BM.2" in the support
                    // column, so only the first word is the support token.
                    var supportToken = Get(parts, 1).Trim().Split(' ')[0];
                    // A Z0 or Z1 token opens a new support. Any other value in column 1, including
                    // blank, marks a continuation row for the support already open.
                    if (supportToken is "Z0" or "Z1")
                    {
                        currentPointSupport = null;

                        // Linked supports leave currentPointSupport null, so their continuation
                        // rows are also discarded; a support whose location columns fail to parse
                        // is discarded the same way.
                        if (!raw.Contains("linked to", StringComparison.OrdinalIgnoreCase) &&
                            TryGetPointSupportLocation(parts, supportToken, out var x, out var y))
                        {
                            currentPointSupport = new PointSupportReaction
                            {
                                ElementName = currentElement,
                                SupportName = supportToken,
                                ElementDirection = currentDirection,
                                X = x,
                                Y = y
                            };

                            // The row that opens a support also carries its first reaction in the
                            // same columns as continuation rows.
                            var reaction = ParsePointReactionValue(parts);
                            if (reaction is not null)
                            {
                                currentPointSupport.Values.Add(reaction);
                            }

                            // The support is listed even when its first row gave no usable value,
                            // since the rows after it may still add some; the final guard below
                            // drops it if none do.
                            if (section == ReactionSection.Beams)
                            {
                                data.BeamSupports.Add(currentPointSupport);
                            }
                            else
                            {
                                data.ShearWallSupports.Add(currentPointSupport);
                            }
                        }
                    }
                    else if (currentPointSupport is not null)
                    {
                        // Continuation rows append to the open support; a row whose value fails
                        // parsing, is near zero or has no load case is skipped.
                        var reaction = ParsePointReactionValue(parts);
                        if (reaction is not null)
                        {
                            currentPointSupport.Values.Add(reaction);
                        }
                    }
                }
                else if (section == ReactionSection.BearingWalls && currentWall is not null)
                {
                    // Bearing wall rows never open a new item; each data row adds to the wall
                    // named by the latest element line.
                    var reaction = ParseBearingWallReactionValue(parts);
                    if (reaction is not null)
                    {
                        currentWall.Values.Add(reaction);
                    }
                }
            }

            // Items with no kept values are removed here, so callers never get a label with only a
            // title.
            data.BeamSupports.RemoveAll(s => s.Values.Count == 0);
            data.ShearWallSupports.RemoveAll(s => s.Values.Count == 0);
            data.BearingWalls.RemoveAll(w => w.Values.Count == 0);
            return data;
        }

        /// <summary>
        /// Matching ignores case, so "bm.2" counts as a beam element in the Beams section.
        /// </summary>
        private static bool IsElementLine(string first, ReactionSection section)
        {
            return section switch
            {
                ReactionSection.Beams => first.StartsWith("BM.", StringComparison.OrdinalIgnoreCase),
                ReactionSection.ShearWalls => first.StartsWith("SW.", StringComparison.OrdinalIgnoreCase),
                ReactionSection.BearingWalls => first.StartsWith("BW.", StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }

        /// <summary>
        /// Out-of-range indexes yield an empty string, so short rows fail number parsing instead of
        /// throwing.
        /// </summary>
        private static string Get(string[] parts, int index)
        {
            return index >= 0 && index < parts.Length ? parts[index] : "";
        }

        /// <summary>
        /// Example: " (12.5, 3) " trims to "12.5, 3" and returns (12.5, 3); "(4)" or "(a, 2)"
        /// returns null.
        /// </summary>
        private static (double X, double Y)? ParsePoint(string text)
        {
            // Trim('(', ')') strips parentheses only at the ends, so inner text is left for the
            // split.
            text = text.Trim().Trim('(', ')');
            var pieces = text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length != 2)
            {
                return null;
            }

            if (TryParse(pieces[0], out var x) && TryParse(pieces[1], out var y))
            {
                return (x, y);
            }

            return null;
        }

        /// <summary>
        /// Z0 rows read their location from columns 7 and 8, and Z1 rows from columns 9 and 10;
        /// both must parse or the method returns false.
        /// </summary>
        private static bool TryGetPointSupportLocation(string[] parts, string supportToken, out double x, out double y)
        {
            x = 0;
            y = 0;

            if (supportToken == "Z0")
            {
                return TryParse(Get(parts, 7), out x) && TryParse(Get(parts, 8), out y);
            }

            return TryParse(Get(parts, 9), out x) && TryParse(Get(parts, 10), out y);
        }

        /// <summary>
        /// Columns: 2 load case, 3 direction, 4 load-case type, 5 value. Rows fail with null when
        /// the value is missing or non-numeric, near zero, or lacking a load case.
        /// </summary>
        private static ReactionValue? ParsePointReactionValue(string[] parts)
        {
            var loadCase = Get(parts, 2).Trim();
            var direction = Get(parts, 3).Trim();
            var loadCaseType = Get(parts, 4).Trim();
            if (!TryParse(Get(parts, 5), out var value))
            {
                return null;
            }

            // Magnitudes under 0.0001, such as 0.00004 or -0.00009, are treated as no reaction and
            // never shown.
            if (Math.Abs(value) < 0.0001)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(loadCase))
            {
                return null;
            }

            // Load cases are cleaned here so later grouping, pairing and sorting see "W+" and "W-"
            // rather than the parenthesised forms.
            return new ReactionValue
            {
                LoadCase = CleanLoadCase(loadCase),
                Direction = direction,
                Value = value,
                IsSelfWeight = loadCaseType.Contains("SelfWt", StringComparison.OrdinalIgnoreCase),
                IsOverturning = loadCaseType.Contains("_OT", StringComparison.OrdinalIgnoreCase),
                IsRigid = loadCaseType.Contains("*r", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Reads the same columns and applies the same filters and flag tests as
        /// ParsePointReactionValue.
        /// </summary>
        private static ReactionValue? ParseBearingWallReactionValue(string[] parts)
        {
            var loadCase = Get(parts, 2).Trim();
            var direction = Get(parts, 3).Trim();
            var loadCaseType = Get(parts, 4).Trim();
            if (!TryParse(Get(parts, 5), out var value))
            {
                return null;
            }

            if (Math.Abs(value) < 0.0001)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(loadCase))
            {
                return null;
            }

            return new ReactionValue
            {
                LoadCase = CleanLoadCase(loadCase),
                Direction = direction,
                Value = value,
                IsSelfWeight = loadCaseType.Contains("SelfWt", StringComparison.OrdinalIgnoreCase),
                IsOverturning = loadCaseType.Contains("_OT", StringComparison.OrdinalIgnoreCase),
                IsRigid = loadCaseType.Contains("*r", StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Invariant culture with NumberStyles.Float accepts "-1200.5" or "1.2E3" but not a
        /// thousands separator such as "1,200".
        /// </summary>
        private static bool TryParse(string text, out double value)
        {
            return double.TryParse(
                text.Trim(),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value);
        }

        /// <summary>
        /// Only exact matches are mapped, so "W(+)" becomes "W+" while "w(+)" or "W(+) " pass
        /// through unchanged.
        /// </summary>
        private static string CleanLoadCase(string loadCase)
        {
            return loadCase switch
            {
                "W(+)" => "W+",
                "W(-)" => "W-",
                _ => loadCase
            };
        }
    }

    /// <summary>
    /// Turns parsed reactions into DXF entity text and patches the drawing's layer table and entity
    /// list.
    /// </summary>
    private static class DxfReactionWriter
    {
        /// <summary>
        /// Rectangles of labels placed so far in the current BuildEntities run; each new label is
        /// tested against these.
        /// </summary>
        private static readonly List<LabelRect> OccupiedLabels = [];

        /// <summary>
        /// Placement order is beams, then shear walls, then bearing walls, so earlier items get
        /// first pick of free positions.
        /// </summary>
        public static string BuildEntities(ReactionData data)
        {
            var sb = new StringBuilder();
            // Cleared first so rectangles from a previous run do not block placements in this one.
            OccupiedLabels.Clear();

            if (Options.IncludeBeams)
            {
                foreach (var support in data.BeamSupports)
                {
                    AddBoxedPointSupport(sb, support);
                }
            }

            if (Options.IncludeShearWalls)
            {
                foreach (var support in data.ShearWallSupports)
                {
                    AddBoxedPointSupport(sb, support);
                }
            }

            if (Options.IncludeBearingWalls)
            {
                foreach (var wall in data.BearingWalls)
                {
                    AddBearingWallText(sb, wall);
                }
            }

            // The legend is always added, even when every include option is off.
            AddLegendNote(sb);

            return sb.ToString();
        }

        /// <summary>
        /// Draws a leader line from the support to a boxed label, picking the first of twelve
        /// candidate box positions that clears every placed label.
        /// </summary>
        private static void AddBoxedPointSupport(StringBuilder sb, PointSupportReaction support)
        {
            var lines = BuildPointSupportTextLines(support);
            var lineHeight = ScaleAnnotation(TextHeight);
            var lineSpacing = ScaleAnnotation(TextLineSpacing);
            var paddingX = ScaleAnnotation(BoxPaddingX);
            var paddingY = ScaleAnnotation(BoxPaddingY);
            var leaderGap = ScaleAnnotation(BoxLeaderGap);
            var offset = ScaleAnnotation(BoxOffset);
            // With scale 1 and a 20-character longest line: 20 × 0.45 × 0.62 = 5.58, × 1.18 =
            // 6.584, + 0.56 = 7.144, rounded up to a 0.5 step gives 7.5.
            var width = RoundUpToIncrement(EstimateTextWidth(lines.Max(l => l.Length), lineHeight) * 1.18 + (paddingX * 2), ScaleAnnotation(0.5));
            // Four lines at scale 1 give 4 × 0.55 + 0.44 = 2.64.
            var height = (lines.Count * lineSpacing) + (paddingY * 2);

            // ±1 signs for the preferred quadrant; a support at (10, 30) prefers left (−1) and up
            // (+1).
            var preferredX = support.X < DrawingCenterX ? -1 : 1;
            var preferredY = support.Y < DrawingCenterY ? -1 : 1;
            // Twelve tries: the four quadrants, preferred first, at diagonal distances offset,
            // offset + 1.75 and offset + 3.5.
            var candidates = new[]
            {
                (preferredX, preferredY, offset),
                (preferredX, -preferredY, offset),
                (-preferredX, preferredY, offset),
                (-preferredX, -preferredY, offset),
                (preferredX, preferredY, offset + ScaleAnnotation(1.75)),
                (preferredX, -preferredY, offset + ScaleAnnotation(1.75)),
                (-preferredX, preferredY, offset + ScaleAnnotation(1.75)),
                (-preferredX, -preferredY, offset + ScaleAnnotation(1.75)),
                (preferredX, preferredY, offset + ScaleAnnotation(3.5)),
                (preferredX, -preferredY, offset + ScaleAnnotation(3.5)),
                (-preferredX, preferredY, offset + ScaleAnnotation(3.5)),
                (-preferredX, -preferredY, offset + ScaleAnnotation(3.5))
            };

            // Defaults keep the compiler satisfied; every path below assigns all three before use.
            LabelRect labelRect = default;
            double labelConnectionX = support.X;
            double labelConnectionY = support.Y;
            var placed = false;

            // Each candidate places the box beyond a diagonal point from the support, with the
            // corner nearest the support leaderGap away from that point.
            foreach (var (sx, sy, off) in candidates)
            {
                var labelX = support.X + (sx * off);
                var labelY = support.Y + (sy * off);
                // To the right the box starts leaderGap past the point; to the left it ends
                // leaderGap before it.
                var left = sx > 0 ? labelX + leaderGap : labelX - leaderGap - width;
                var right = left + width;
                var bottom = sy > 0 ? labelY + leaderGap : labelY - leaderGap - height;
                var top = bottom + height;
                var candidate = new LabelRect(left, bottom, right, top);

                // Any overlap within 0.3 scaled units of an existing label rejects the candidate.
                if (OccupiedLabels.Any(existing => candidate.Intersects(existing, ScaleAnnotation(0.3))))
                {
                    continue;
                }

                labelRect = candidate;
                // The leader attaches to the box corner facing the support, for example the
                // bottom-left corner for a box up and to the right.
                labelConnectionX = sx > 0 ? left : right;
                labelConnectionY = sy > 0 ? bottom : top;
                placed = true;
                break;
            }

            // When all twelve collide, the box goes farther out in the preferred quadrant and is
            // kept even if it still overlaps.
            if (!placed)
            {
                var fallbackOffset = offset + ScaleAnnotation(5.25);
                var fallbackLabelX = support.X + (preferredX * fallbackOffset);
                var fallbackLabelY = support.Y + (preferredY * fallbackOffset);
                var left = preferredX > 0 ? fallbackLabelX + leaderGap : fallbackLabelX - leaderGap - width;
                var bottom = preferredY > 0 ? fallbackLabelY + leaderGap : fallbackLabelY - leaderGap - height;
                labelRect = new LabelRect(left, bottom, left + width, bottom + height);
                labelConnectionX = preferredX > 0 ? labelRect.Left : labelRect.Right;
                labelConnectionY = preferredY > 0 ? labelRect.Bottom : labelRect.Top;
            }

            // Recorded whether or not it overlaps, so later labels steer around it.
            OccupiedLabels.Add(labelRect);

            AddLine(sb, support.X, support.Y, labelConnectionX, labelConnectionY);
            AddRectangle(sb, labelRect.Left, labelRect.Bottom, labelRect.Right, labelRect.Top);

            // Text is left aligned inside the box, inset by the horizontal padding.
            var textX = labelRect.Left + paddingX;
            // The first baseline sits one text height plus padding below the top edge; each
            // further line drops by lineSpacing.
            var firstLineY = labelRect.Top - paddingY - lineHeight;

            for (var i = 0; i < lines.Count; i++)
            {
                AddText(sb, lines[i], textX, firstLineY - (i * lineSpacing), lineHeight);
            }
        }

        /// <summary>
        /// The first line is element and support name, with " LBS" added when units are shown,
        /// followed by the sorted reaction lines.
        /// </summary>
        private static List<string> BuildPointSupportTextLines(PointSupportReaction support)
        {
            var title = Options.ShowUnits
                ? $"{support.ElementName} {support.SupportName} LBS"
                : $"{support.ElementName} {support.SupportName}";

            var lines = new List<string> { title };
            lines.AddRange(BuildFormattedReactionLines(support.Values));
            return lines;
        }

        /// <summary>
        /// Places the wall's text block without leader or box, beside a vertical wall or above or
        /// below a horizontal one, trying ten candidate positions.
        /// </summary>
        private static void AddBearingWallText(StringBuilder sb, BearingWallReaction wall)
        {
            var lines = BuildBearingWallTextLines(wall);
            var lineHeight = ScaleAnnotation(BearingWallTextHeight);
            var lineSpacing = ScaleAnnotation(BearingWallLineSpacing);
            var textOffset = ScaleAnnotation(BearingWallTextOffset);
            var maxCharacterCount = lines.Max(l => l.Length);
            var estimatedWidth = EstimateTextWidth(maxCharacterCount, lineHeight);
            // The block height is the number of lines times the spacing, with one text height as
            // the minimum.
            var blockHeight = Math.Max(lineHeight, lines.Count * lineSpacing);
            var candidates = new List<(double X, double Y)>();

            // The step along the wall between text candidates is the estimated width multiplied by
            // the text-height constant, with a floor of 1.25 scaled units. Each side gets five
            // positions: centred, then ±1 step, then ±2 steps.
            var alongWallStep = Math.Max(ScaleAnnotation(1.25), estimatedWidth * TextHeight);
            // Example at scale 1 with 15 characters: width is 15 × 0.34 × 0.62 = 3.162, and the
            // step is max(1.25, 3.162 × 0.45 = 1.423) = 1.423.
            if (wall.IsMostlyVertical)
            {
                var preferredSide = wall.MidX < DrawingCenterX ? -1 : 1;
                var sideCandidates = new[] { preferredSide, -preferredSide };
                foreach (var sideCandidate in sideCandidates)
                {
                    // Left-side text ends textOffset short of the wall, and right-side text starts
                    // textOffset past it.
                    var lineX = sideCandidate < 0
                        ? wall.MidX - textOffset - estimatedWidth
                        : wall.MidX + textOffset;

                    // The block's top is set to MidY + blockHeight/2, so the unshifted candidate
                    // is centred on the wall's midpoint vertically.
                    foreach (var yBias in new[] { 0, alongWallStep, -alongWallStep, 2 * alongWallStep, -2 * alongWallStep })
                    {
                        candidates.Add((lineX, wall.MidY + (blockHeight / 2.0) + yBias));
                    }
                }
            }
            else
            {
                // Horizontal walls try above or below first, depending on which side of
                // DrawingCenterY the midpoint lies.
                var preferredSide = wall.MidY < DrawingCenterY ? -1 : 1;
                var yCandidates = new[] { preferredSide, -preferredSide };
                foreach (var yCandidate in yCandidates)
                {
                    // Candidate Y is the top of the block; below the wall the block hangs down
                    // from MidY − offset, and above it the bottom sits offset over MidY.
                    var lineY = yCandidate < 0
                        ? wall.MidY - textOffset
                        : wall.MidY + textOffset + blockHeight;

                    // The block is horizontally centred on the midpoint, then shifted along the
                    // wall by multiples of the step.
                    foreach (var xBias in new[] { 0, alongWallStep, -alongWallStep, 2 * alongWallStep, -2 * alongWallStep })
                    {
                        candidates.Add((wall.MidX - (estimatedWidth / 2.0) + xBias, lineY));
                    }
                }
            }

            // candidates always has ten entries, so index 0, the preferred side with no shift, is
            // present.
            var selectedLine = candidates[0];
            LabelRect selectedRect = default;

            var selected = false;
            foreach (var candidate in candidates)
            {
                // The candidate point is the block's top-left corner, so the rectangle extends
                // down by blockHeight.
                var rect = new LabelRect(
                    candidate.X,
                    candidate.Y - blockHeight,
                    candidate.X + estimatedWidth,
                    candidate.Y);

                // Wall text uses a tighter 0.18 scaled clearance than boxed labels.
                if (OccupiedLabels.Any(existing => rect.Intersects(existing, ScaleAnnotation(0.18))))
                {
                    continue;
                }

                selectedLine = candidate;
                selectedRect = rect;
                selected = true;
                break;
            }

            // If every candidate collides, the first one is used and may overlap existing labels.
            if (!selected)
            {
                selectedLine = candidates[0];
                selectedRect = new LabelRect(
                    selectedLine.X,
                    selectedLine.Y - blockHeight,
                    selectedLine.X + estimatedWidth,
                    selectedLine.Y);
            }

            // Added even on fallback so later walls avoid this block.
            OccupiedLabels.Add(selectedRect);

            // Line i's baseline is one text height below the block top, dropping lineSpacing per
            // line.
            for (var i = 0; i < lines.Count; i++)
            {
                AddText(sb, lines[i], selectedLine.X, selectedLine.Y - lineHeight - (i * lineSpacing), lineHeight);
            }
        }

        /// <summary>
        /// Title gets " PLF" when units are shown; reaction lines follow, one per load case,
        /// direction and overturning flag.
        /// </summary>
        private static List<string> BuildBearingWallTextLines(BearingWallReaction wall)
        {
            var title = Options.ShowUnits ? $"{wall.ElementName} PLF" : wall.ElementName;
            var lines = new List<string> { title };

            // Self-weight renaming can leave several rows with the same label, so each label keeps
            // only its largest-magnitude row before sorting.
            var ordered = NormalizeDisplayReactions(wall.Values)
                .GroupBy(v => new { v.LoadCase, v.Direction, v.IsOverturning })
                .Select(g => g.OrderByDescending(v => Math.Abs(v.Value)).First())
                .OrderBy(DisplaySortOrder)
                .ThenBy(v => v.Direction)
                .ToList();

            lines.AddRange(ordered.Select(FormatDisplayReaction));
            return lines;
        }

        /// <summary>
        /// Point-support lines are sorted by load-case rank, then direction, with no extra
        /// deduplication beyond NormalizeDisplayReactions.
        /// </summary>
        private static List<string> BuildFormattedReactionLines(IEnumerable<ReactionValue> values)
        {
            return NormalizeDisplayReactions(values)
                .OrderBy(DisplaySortOrder)
                .ThenBy(v => v.Direction)
                .Select(FormatDisplayReaction)
                .ToList();
        }

        /// <summary>
        /// Keeps the largest row per load case and direction, renames self-weight rows to "SW",
        /// then optionally merges D with SW and pairs equal W or E directions.
        /// </summary>
        private static List<DisplayReaction> NormalizeDisplayReactions(IEnumerable<ReactionValue> source)
        {
            // Self-weight is decided by the type column flag, so a row with load case D and a
            // SelfWt type becomes "SW".
            var normalized = SelectSolutionResults(source)
                .Select(v => new DisplayReaction(
                    v.IsSelfWeight ? "SW" : v.LoadCase,
                    v.Direction,
                    v.Value,
                    v.IsOverturning))
                .ToList();

            // Combining runs before consolidation; D and SW never take part in W/E pairing, so the
            // order only affects list order before sorting.
            if (Options.CombineDeadAndSelfWeight)
            {
                normalized = CombineDeadAndSelfWeight(normalized);
            }

            if (Options.ConsolidateEqualLateralDirections)
            {
                normalized = ConsolidateLateralDirections(normalized);
            }

            return normalized;
        }

        /// <summary>
        /// For repeated rows with the same key, the largest magnitude wins and keeps its sign; rows
        /// of 120 and −340 leave −340.
        /// </summary>
        private static List<ReactionValue> SelectSolutionResults(IEnumerable<ReactionValue> source)
        {
            return source
                .GroupBy(v => new
                {
                    v.LoadCase,
                    v.Direction,
                    v.IsSelfWeight,
                    v.IsOverturning
                })
                .Select(g => g.OrderByDescending(v => Math.Abs(v.Value)).First())
                .ToList();
        }

        /// <summary>
        /// Per direction and overturning flag, merges the largest D row and the largest SW row into
        /// one D row holding their sum.
        /// </summary>
        private static List<DisplayReaction> CombineDeadAndSelfWeight(List<DisplayReaction> values)
        {
            // All other load cases pass through untouched; merged rows are appended after them and
            // reordered later by sorting.
            var result = values.Where(v => v.LoadCase is not "D" and not "SW").ToList();

            foreach (var directionGroup in values.Where(v => v.LoadCase is "D" or "SW")
                         .GroupBy(v => new { v.Direction, v.IsOverturning }))
            {
                var deadRow = directionGroup
                    .Where(v => v.LoadCase == "D")
                    .OrderByDescending(v => Math.Abs(v.Value))
                    .FirstOrDefault();

                var selfWeightRow = directionGroup
                    .Where(v => v.LoadCase == "SW")
                    .OrderByDescending(v => Math.Abs(v.Value))
                    .FirstOrDefault();

                // Example: D −1200 and SW −150 in Z− give one row "D Z−" of −1350; with only one
                // of them present it is kept as is.
                if (deadRow is not null && selfWeightRow is not null)
                {
                    result.Add(new DisplayReaction(
                        "D",
                        directionGroup.Key.Direction,
                        deadRow.Value + selfWeightRow.Value,
                        directionGroup.Key.IsOverturning));
                }
                else
                {
                    if (deadRow is not null)
                    {
                        result.Add(deadRow);
                    }

                    if (selfWeightRow is not null)
                    {
                        result.Add(selfWeightRow);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces a W+ and W- pair, or an E+ and E- pair, of nearly equal magnitude with one
        /// "+/-" row showing the larger magnitude.
        /// </summary>
        private static List<DisplayReaction> ConsolidateLateralDirections(List<DisplayReaction> values)
        {
            // Working copy; matched rows are removed from it so each minus row pairs with at most
            // one plus row.
            var remaining = values.ToList();
            var result = new List<DisplayReaction>();

            // Pairs only rows with the same overturning flag; the direction column is not
            // compared, and the merged row uses direction "Z".
            void ConsolidatePair(string plusCase, string minusCase, string combinedCase)
            {
                foreach (var isOt in new[] { false, true })
                {
                    // Iterates a snapshot list because matched rows are removed from remaining
                    // inside the loop.
                    foreach (var plus in remaining.Where(v => v.LoadCase == plusCase && v.IsOverturning == isOt).ToList())
                    {
                        var minus = remaining.FirstOrDefault(v =>
                            v.LoadCase == minusCase &&
                            v.IsOverturning == isOt &&
                            NearlyEqualMagnitude(v.Value, plus.Value));

                        if (minus is null)
                        {
                            continue;
                        }

                        remaining.Remove(plus);
                        remaining.Remove(minus);
                        // The merged value is positive, as the larger of the two magnitudes; sign
                        // information from either row is not kept.
                        result.Add(new DisplayReaction(combinedCase, "Z", Math.Max(Math.Abs(plus.Value), Math.Abs(minus.Value)), isOt, IsConsolidatedLateral: true));
                    }
                }
            }

            ConsolidatePair("W+", "W-", "W+/-");
            ConsolidatePair("E+", "E-", "E+/-");

            // Unpaired rows follow the merged ones; sorting afterwards sets the final order.
            result.AddRange(remaining);
            return result;

            bool NearlyEqualMagnitude(double a, double b)
            {
                // The tolerance is 0.5 or 0.05% of the larger magnitude, whichever is greater: 850
                // and −849.7 differ by 0.3 ≤ 0.5 and pair, and 4000 and 3998.5 differ by 1.5 ≤ 2.0
                // and pair.
                var tolerance = Math.Max(0.5, Math.Max(Math.Abs(a), Math.Abs(b)) * 0.0005);
                return Math.Abs(Math.Abs(a) - Math.Abs(b)) <= tolerance;
            }
        }

        /// <summary>
        /// Display rank for load-case labels; any label not listed gets 99 and sorts after all
        /// listed ones.
        /// </summary>
        private static int DisplaySortOrder(DisplayReaction value) => value.LoadCase switch
        {
            "D" => 0,
            "SW" => 1,
            "L" => 2,
            "Lr" => 3,
            "W+/-" => 4,
            "W+" => 5,
            "W-" => 6,
            "E+/-" => 7,
            "E+" => 8,
            "E-" => 9,
            "E" => 10,
            _ => 99
        };

        private static string FormatDisplayReaction(DisplayReaction value)
        {
            // Math.Round uses banker's rounding by default, so 12.5 shows as 12 and 13.5 as 14;
            // output is a whole number such as "D Z-: -1350".
            var formatted = Math.Round(value.Value, 0).ToString("0", CultureInfo.InvariantCulture);
            if (value.IsConsolidatedLateral)
            {
                var consolidatedOtText = value.IsOverturning ? " OT" : "";
                return $"{value.LoadCase}{consolidatedOtText} {value.Direction}: {formatted}";
            }

            var otText = value.IsOverturning ? " OT" : "";
            return $"{value.LoadCase}{otText} {value.Direction}: {formatted}";
        }

        /// <summary>
        /// Axis-aligned rectangle in unscaled layout coordinates, used for collision tests between
        /// labels.
        /// </summary>
        private readonly record struct LabelRect(
            double Left,
            double Bottom,
            double Right,
            double Top)
        {
            /// <summary>
            /// True unless one rectangle lies at least margin beyond the other on some axis; edges
            /// 5.0 and 5.2 with margin 0.3 still count as touching.
            /// </summary>
            public bool Intersects(LabelRect other, double margin = 0.3)
            {
                return !(Right + margin <= other.Left ||
                         other.Right + margin <= Left ||
                         Top + margin <= other.Bottom ||
                         other.Top + margin <= Bottom);
            }
        }

        /// <summary>
        /// Row as shown on a label; IsConsolidatedLateral marks rows produced by W/E pairing.
        /// </summary>
        private sealed record DisplayReaction(
            string LoadCase,
            string Direction,
            double Value,
            bool IsOverturning,
            bool IsConsolidatedLateral = false);

        /// <summary>
        /// Rounds up to the next multiple: 7.144 with increment 0.5 becomes 7.5. A zero or negative
        /// increment returns the value unchanged.
        /// </summary>
        private static double RoundUpToIncrement(double value, double increment)
        {
            if (increment <= 0)
            {
                return value;
            }

            return Math.Ceiling(value / increment) * increment;
        }

        /// <summary>
        /// Rough width of about 0.62 text heights per character, floored at 1.2 scaled units so
        /// short titles still get a usable box.
        /// </summary>
        private static double EstimateTextWidth(int characterCount, double textHeight)
        {
            return Math.Max(ScaleAnnotation(1.2), characterCount * textHeight * 0.62);
        }

        /// <summary>
        /// Four legend lines are written below the origin; only the second line depends on
        /// ShowUnits.
        /// </summary>
        private static void AddLegendNote(StringBuilder sb)
        {
            // Fixed start point in layout units; text height and spacing are scaled, but this
            // position is not annotation-scaled.
            var x = 0.6;
            var firstLineY = -3.0;
            var lineHeight = ScaleAnnotation(TextHeight);
            var lineSpacing = ScaleAnnotation(TextLineSpacing);

            AddText(sb, "NOTE:", x, firstLineY, lineHeight);

            if (Options.ShowUnits)
            {
                AddText(sb, "Units are shown in each label.", x, firstLineY - lineSpacing, lineHeight);
            }
            else
            {
                AddText(sb, "Beam/SW: lbs; BW: plf", x, firstLineY - lineSpacing, lineHeight);
            }

            AddText(sb, "Z+: Upward", x, firstLineY - (2 * lineSpacing), lineHeight);
            AddText(sb, "Z-: Downward", x, firstLineY - (3 * lineSpacing), lineHeight);
        }

        /// <summary>
        /// Four separate LINE entities, each taking its own handle, rather than one closed
        /// polyline.
        /// </summary>
        private static void AddRectangle(StringBuilder sb, double left, double bottom, double right, double top)
        {
            AddLine(sb, left, bottom, right, bottom);
            AddLine(sb, right, bottom, right, top);
            AddLine(sb, right, top, left, top);
            AddLine(sb, left, top, left, bottom);
        }

        /// <summary>
        /// Emits one LINE entity as group-code/value lines: 5 handle, 8 layer, 10/20/30 start
        /// point, 11/21/31 end point.
        /// </summary>
        private static void AddLine(StringBuilder sb, double x1, double y1, double x2, double y2)
        {
            sb.AppendLine("0");
            sb.AppendLine("LINE");
            sb.AppendLine("5");
            sb.AppendLine(NextHandle());
            sb.AppendLine("100");
            sb.AppendLine("AcDbEntity");
            sb.AppendLine("8");
            sb.AppendLine(Options.ReactionLayer);
            sb.AppendLine("62");
            // Colour 256 means BYLAYER, so the line takes the reaction layer's colour set by
            // EnsureReactionLayer.
            sb.AppendLine("256");
            sb.AppendLine("100");
            sb.AppendLine("AcDbLine");
            sb.AppendLine("10");
            sb.AppendLine(ToDxfCoord(x1));
            sb.AppendLine("20");
            sb.AppendLine(ToDxfCoord(y1));
            sb.AppendLine("30");
            sb.AppendLine("0.0");
            sb.AppendLine("11");
            sb.AppendLine(ToDxfCoord(x2));
            sb.AppendLine("21");
            sb.AppendLine(ToDxfCoord(y2));
            sb.AppendLine("31");
            sb.AppendLine("0.0");
        }

        /// <summary>
        /// Emits a single-line TEXT entity on the reaction layer; group 40 carries the height and
        /// group 1 the sanitized text.
        /// </summary>
        private static void AddText(StringBuilder sb, string text, double x, double y, double height)
        {
            sb.AppendLine("0");
            sb.AppendLine("TEXT");
            sb.AppendLine("5");
            sb.AppendLine(NextHandle());
            sb.AppendLine("100");
            sb.AppendLine("AcDbEntity");
            sb.AppendLine("8");
            sb.AppendLine(Options.ReactionLayer);
            sb.AppendLine("62");
            sb.AppendLine("256");
            sb.AppendLine("100");
            sb.AppendLine("AcDbText");
            sb.AppendLine("10");
            sb.AppendLine(ToDxfCoord(x));
            sb.AppendLine("20");
            sb.AppendLine(ToDxfCoord(y));
            sb.AppendLine("30");
            sb.AppendLine("0.0");
            sb.AppendLine("40");
            sb.AppendLine(ToDxfLength(height));
            sb.AppendLine("1");
            sb.AppendLine(SanitizeText(text));
            sb.AppendLine("50");
            sb.AppendLine("0.0");
            // Text style is named ARCH by group 7.
            sb.AppendLine("7");
            sb.AppendLine("ARCH");
            // Group 72 = 0 with group 73 = 0 is left-justified on the baseline, so the insertion
            // point is the baseline's left end.
            sb.AppendLine("72");
            sb.AppendLine("0");
            // The alignment point repeats the insertion point.
            sb.AppendLine("11");
            sb.AppendLine(ToDxfCoord(x));
            sb.AppendLine("21");
            sb.AppendLine(ToDxfCoord(y));
            sb.AppendLine("31");
            sb.AppendLine("0.0");
            sb.AppendLine("100");
            sb.AppendLine("AcDbText");
            sb.AppendLine("73");
            sb.AppendLine("0");
        }

        /// <summary>
        /// Finds the reaction layer record in the LAYER table and sets its colour, or appends a new
        /// record and bumps the table's entry count.
        /// </summary>
        public static string EnsureReactionLayer(string dxfText)
        {
            static bool Is(string value, string expected) =>
                value.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase);

            // Works on a line list so records can be inserted in place; the result is joined with
            // LF.
            var lines = dxfText.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();
            var tableStart = -1;
            // The table start is matched by four consecutive lines, 0 TABLE 2 LAYER, compared
            // after trimming and ignoring case.
            for (var i = 0; i + 3 < lines.Count; i++)
            {
                if (Is(lines[i], "0") && Is(lines[i + 1], "TABLE") && Is(lines[i + 2], "2") && Is(lines[i + 3], "LAYER"))
                {
                    tableStart = i;
                    break;
                }
            }
            if (tableStart < 0)
            {
                throw new InvalidOperationException("Could not find the DXF LAYER table.");
            }

            // The first 0 ENDTAB after the start closes this table; records are searched only
            // between the two.
            var tableEnd = -1;
            for (var i = tableStart + 4; i + 1 < lines.Count; i++)
            {
                if (Is(lines[i], "0") && Is(lines[i + 1], "ENDTAB"))
                {
                    tableEnd = i;
                    break;
                }
            }
            if (tableEnd < 0)
            {
                throw new InvalidOperationException("Could not find the end of the DXF LAYER table.");
            }

            var reactionLayerStart = -1;
            var reactionLayerEnd = -1;
            // Steps one line at a time to find each "0 LAYER" record start, then walks that record
            // by code/value pairs.
            for (var i = tableStart + 4; i < tableEnd; i++)
            {
                if (i + 1 >= lines.Count || !Is(lines[i], "0") || !Is(lines[i + 1], "LAYER"))
                {
                    continue;
                }

                // Skips code/value pairs until the next code-0 line, which starts the next record
                // or ENDTAB; current ends at that line.
                var current = i + 2;
                while (current + 1 < tableEnd && !Is(lines[current], "0"))
                {
                    current += 2;
                }

                // A record matches when its group 2 name equals Options.ReactionLayer, ignoring
                // case.
                for (var pair = i + 2; pair + 1 < current; pair += 2)
                {
                    if (Is(lines[pair], "2") && Is(lines[pair + 1], Options.ReactionLayer))
                    {
                        reactionLayerStart = i;
                        reactionLayerEnd = current;
                        break;
                    }
                }

                if (reactionLayerStart >= 0)
                {
                    break;
                }
            }

            // For an existing layer, the first group 62 value inside the record is overwritten
            // with the configured colour.
            if (reactionLayerStart >= 0)
            {
                var colorFound = false;
                for (var i = reactionLayerStart + 2; i + 1 < reactionLayerEnd; i += 2)
                {
                    if (Is(lines[i], "62"))
                    {
                        lines[i + 1] = Options.ReactionColor.ToString(CultureInfo.InvariantCulture);
                        colorFound = true;
                        break;
                    }
                }

                if (!colorFound)
                {
                    // Both inserts use the same index, so 62 lands before its value, and the pair
                    // sits at the end of the record.
                    lines.Insert(reactionLayerEnd, Options.ReactionColor.ToString(CultureInfo.InvariantCulture));
                    lines.Insert(reactionLayerEnd, "62");
                }
            }
            else
            {
                // The table's own handle is the first group 5 after the header lines; the new
                // record uses it as its 330 owner.
                var owner = "";
                for (var i = tableStart + 4; i + 1 < tableEnd; i += 2)
                {
                    if (Is(lines[i], "5"))
                    {
                        owner = lines[i + 1].Trim();
                        break;
                    }
                }

                if (string.IsNullOrWhiteSpace(owner))
                {
                    throw new InvalidOperationException("Could not determine the DXF LAYER table handle.");
                }

                // The new record has the layer name, flags 0, the configured colour, linetype
                // Continuous and lineweight −3, its own handle from NextHandle and this table's
                // handle as owner.
                var record = new List<string>
                {
                    "  0",
                    "LAYER",
                    "  5",
                    NextHandle(),
                    "330",
                    owner,
                    "100",
                    "AcDbSymbolTableRecord",
                    "100",
                    "AcDbLayerTableRecord",
                    "  2",
                    Options.ReactionLayer,
                    " 70",
                    "     0",
                    " 62",
                    Options.ReactionColor.ToString(CultureInfo.InvariantCulture),
                    "  6",
                    "Continuous",
                    "370",
                    "    -3"
                };

                // Inserting at tableEnd places the record directly before 0 ENDTAB.
                lines.InsertRange(tableEnd, record);
                // The first group 70 after the table header is the table's entry count; it is
                // raised by one for the added record.
                for (var i = tableStart + 4; i + 1 < tableEnd; i += 2)
                {
                    if (Is(lines[i], "70") && int.TryParse(lines[i + 1].Trim(), out var count))
                    {
                        lines[i + 1] = (count + 1).ToString(CultureInfo.InvariantCulture);
                        break;
                    }
                }
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Puts the new entities directly before the last ENDSEC that is followed by EOF, trying
        /// three anchor forms in turn.
        /// </summary>
        public static string InsertBeforeFinalEndSec(string dxfText, string entitiesToInsert)
        {
            // Trailing whitespace is trimmed and one LF added, so no blank line is left between
            // the entities and the marker.
            var replacement = entitiesToInsert.TrimEnd() + "\n";
            // This form includes a 999 comment line, so the entities go before that comment rather
            // than between it and ENDSEC.
            var anchor = "\n999\n== Dxf ends ==\n0\nENDSEC\n0\nEOF";

            var idx = dxfText.LastIndexOf(anchor, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                // idx + 1 skips the anchor's leading LF, so the inserted text starts on its own
                // line.
                return dxfText.Insert(idx + 1, replacement);
            }

            anchor = "\n0\nENDSEC\n0\nEOF";
            idx = dxfText.LastIndexOf(anchor, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                return dxfText.Insert(idx + 1, replacement);
            }

            // Matches text still using CR-LF; idx + 2 skips both characters of the leading line
            // break.
            anchor = "\r\n0\r\nENDSEC\r\n0\r\nEOF";
            idx = dxfText.LastIndexOf(anchor, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                return dxfText.Insert(idx + 2, replacement);
            }

            throw new InvalidOperationException("Could not find the final ENDSEC/EOF marker in the DXF.");
        }

        /// <summary>
        /// Handles are uppercase hex without padding, for example 0x2A1 becomes "2A1".
        /// </summary>
        private static string NextHandle()
        {
            var handle = NextEntityHandle.ToString("X", CultureInfo.InvariantCulture);
            NextEntityHandle++;
            return handle;
        }

        /// <summary>
        /// Up to three decimals with trailing zeros dropped: 12.34567 gives "12.346" and 5.0 gives
        /// "5".
        /// </summary>
        private static string ToDxf(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Every written coordinate is multiplied by CoordinateScale; layout calculations never see
        /// this factor.
        /// </summary>
        private static string ToDxfCoord(double value) => ToDxf(value * Options.CoordinateScale);

        /// <summary>
        /// Text heights get the same CoordinateScale so they stay in proportion to the scaled
        /// coordinates.
        /// </summary>
        private static string ToDxfLength(double value) => ToDxf(value * Options.CoordinateScale);

        /// <summary>
        /// Line breaks become spaces because a DXF value must stay on one line; a break would shift
        /// every following code/value pair.
        /// </summary>
        private static string SanitizeText(string text)
        {
            // DXF TEXT strings cannot contain MTEXT formatting braces. Use plain text only.
            return text
                .Replace("\\", "/")
                .Replace("{", "(")
                .Replace("}", ")")
                .Replace("\r", " ")
                .Replace("\n", " ");
        }
    }
}
