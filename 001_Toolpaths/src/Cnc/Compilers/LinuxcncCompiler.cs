/*
 * Turns a program's command list into LinuxCNC G-code text, wrapped in `%` lines, with optional
 * start and end blocks from settings and a closing `M5`/`M2` pair. The second argument may be a
 * `CncCompileContext` carrying both a tool library and settings, or either object alone. Each
 * command is matched by type and written as one or more lines. Every move is shifted by the most
 * recent work offset point, which is kept in an instance field, so a `SetWorkOffsetCommand` must
 * come before the moves it applies to. That field is reset at the start of each `Compile` call.
 */
using System;
using System.Globalization;
using System.Text;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Compilers;

namespace Toolpaths.Cnc.Compilers
{
    public class LinuxcncCompiler : IGCodeCompiler
    {
        /// <summary>
        /// Point subtracted from every emitted move end point; each `SetWorkOffsetCommand` replaces
        /// it.
        /// </summary>
        private Point3d _currentWorkOffset = Point3d.Origin; // default work zero

        public string Compile(Program program, object toolLibrary, bool verbose)
        {
            // Reset so that an offset left over from an earlier compile does not shift this
            // program's coordinates.
            _currentWorkOffset = Point3d.Origin;
            ToolLibrary? toolLib = null;
            CncSettingsData? settings = null;
            if (toolLibrary is CncCompileContext ctx)
            {
                toolLib = ctx.ToolLibrary;
                settings = ctx.Settings;
            }
            else
            {
                // The `as` casts yield null for any other type, so at most one of these is set; a
                // null or unrelated object leaves both null, and the output then has no tool
                // comments and no start or end block.
                toolLib = toolLibrary as ToolLibrary;
                settings = toolLibrary as CncSettingsData;
            }
            var sb = new StringBuilder();
            // The invariant culture keeps `.` as the decimal mark whatever the machine's locale,
            // so 1.5 is written as "1.5000" and never "1,5000".
            var culture = CultureInfo.InvariantCulture;
            sb.AppendLine("%");

            // Optional START block from settings
            if (settings?.StartGcode != null && settings.StartGcode.Count > 0)
            {
                sb.AppendLine("( -- START -- )");
                foreach (var raw in settings.StartGcode)
                {
                    // Entries are trimmed, and null or blank entries are dropped.
                    var ln = raw?.Trim();
                    if (!string.IsNullOrEmpty(ln)) sb.AppendLine(ln);
                }
                sb.AppendLine("( -- END -- )");
            }

            // Iterate through commands
            foreach (var cmd in program.Commands)
            {
                // Only some cases append this suffix; comments, custom code and operation markers
                // ignore it.
                string suffix = string.Empty;
                if (verbose && !string.IsNullOrEmpty(cmd.Description))
                {
                    var cleanDesc = GCodeStringSanitizer.SanitizeInline(cmd.Description);
                    if (!string.IsNullOrEmpty(cleanDesc)) suffix = " ; " + cleanDesc;
                }

                switch (cmd)
                {
                    case CommentCommand comment:
                        var commentText = GCodeStringSanitizer.SanitizeParenthetical(comment.Text);
                        if (string.IsNullOrEmpty(commentText)) break; // skip empty comment safely
                        sb.AppendLine($"({commentText})");
                        break;
                    case CustomCodeCommand custom:
                        if (!string.IsNullOrWhiteSpace(custom.Code))
                        {
                            // Carriage returns are removed first so CRLF and LF text split the
                            // same way; each line is then trimmed and blank lines are dropped.
                            var lines = custom.Code.Replace("\r", "").Split('\n');
                            foreach (var raw in lines)
                            {
                                var ln = raw?.Trim();
                                if (!string.IsNullOrEmpty(ln)) sb.AppendLine(ln);
                            }
                        }
                        break;
                    case OperationStartCommand opStart:
                        var opName = GCodeStringSanitizer.SanitizeParenthetical(opStart.Name);
                        if (string.IsNullOrEmpty(opName)) break;
                        sb.AppendLine($"({opName})");
                        break;

                    case SetWorkOffsetCommand wo:
                        // The stored point shifts all later moves, and the G word is the offset
                        // number as given, e.g. `OffsetNumber` 54 gives "G54".
                        _currentWorkOffset = wo.OffsetPoint;
                        sb.AppendLine($"G{wo.OffsetNumber}" + suffix);
                        break;

                    case ToolChangeCommand tc:
                        sb.AppendLine($"T{tc.ToolNumber} M6" + suffix);
                        // The tool description comment is added only when the library holds an
                        // entry for this tool number.
                        if (toolLib?.Tools != null && toolLib.Tools.TryGetValue(tc.ToolNumber, out var toolData))
                        {
                            var toolComment = GCodeStringSanitizer.SanitizeParenthetical($"Tool: {toolData.Description}");
                            if (!string.IsNullOrEmpty(toolComment)) sb.AppendLine($"({toolComment})");
                        }
                        break;

                    case SetSpindleCommand spindle:
                        // For example, on at 12000 rpm gives "S12000 M3"; off gives "M5" and the
                        // rpm is ignored.
                        sb.AppendLine((spindle.IsOn ? $"S{spindle.Rpm} M3" : "M5") + suffix);
                        break;

                    case RapidMoveCommand rapid:
                        // For example, an end point of (110, 50, 5) with an offset of (100, 0, 0)
                        // is written as X10.0000 Y50.0000 Z5.0000.
                        var relativeEnd = rapid.EndPoint - _currentWorkOffset;
                        // If StartPoint is invalid (new tool path entry), emit initial position move
                        if (!rapid.StartPoint.IsValid)
                        {
                            // Emit initial rapid to establish machine position.
                            sb.AppendLine("G0 Z" + relativeEnd.Z.ToString("F4", culture) + (verbose ? " ; Initial Z" : ""));
                            // Z is moved on its own line before XY, and this branch writes fixed
                            // verbose labels instead of the description suffix.
                            sb.AppendLine("G0 X" + relativeEnd.X.ToString("F4", culture) + " Y" + relativeEnd.Y.ToString("F4", culture) + (verbose ? " ; Initial XY" : ""));
                        }
                        else
                        {
                            // A rapid with a valid start point is a single three-axis move.
                            sb.AppendLine($"G0 X{relativeEnd.X.ToString("F4", culture)} Y{relativeEnd.Y.ToString("F4", culture)} Z{relativeEnd.Z.ToString("F4", culture)}" + suffix);
                        }
                        break;

                    case ToolpathCommand tp:
                        // Only a boxed double counts as a feedrate; a missing value or one of
                        // another type, such as an int, falls back to 6000.
                        double feed = tp.Parameters.TryGetValue("Feedrate", out var f) && f is double d ? d : 6000.0;

                        // Primary path
                        if (tp.Geometry is LineCurve line)
                        {
                            // Only the line's end point is written; the machine is taken to be at
                            // the line's start already.
                            var lineEnd = line.PointAtEnd - _currentWorkOffset;
                            sb.AppendLine($"G1 X{lineEnd.X.ToString("F4", culture)} Y{lineEnd.Y.ToString("F4", culture)} Z{lineEnd.Z.ToString("F4", culture)} F{feed.ToString("F2", culture)}" + suffix);
                        }
                        else if (tp.Geometry is ArcCurve arc)
                        {
                            // A plane normal with negative Z makes the counter-clockwise arc look
                            // clockwise from +Z, so it becomes G2; any other normal gives G3.
                            var arcEnd = arc.Arc.EndPoint - _currentWorkOffset;
                            // Arcs run counter-clockwise about their plane normal
                            string gCode = arc.Arc.Plane.Normal.Z < 0 ? "G2" : "G3";
                            var relativeCenter = arc.Arc.Center - arc.Arc.StartPoint;
                            double iOffset = relativeCenter.X;
                            double jOffset = relativeCenter.Y;
                            // No Z word is written, so an arc is output in XY only.
                            sb.AppendLine($"{gCode} X{arcEnd.X.ToString("F4", culture)} Y{arcEnd.Y.ToString("F4", culture)} I{iOffset.ToString("F4", culture)} J{jOffset.ToString("F4", culture)} F{feed.ToString("F2", culture)}" + suffix);
                        }
                        else
                        {
                            // `SegmentLength` must also be a boxed double, otherwise 0.1 is used.
                            double segLen = tp.Parameters.TryGetValue("SegmentLength", out var slObj) && slObj is double slVal ? slVal : 0.1;
                            var pts = ToolpathProcessor.DiscretizeCurve(tp.Geometry, segLen);
                            // Starts at index 1 because the first point is the curve start, taken
                            // as already reached.
                            for (int i = 1; i < pts.Length; i++)
                            {
                                var rel = pts[i] - _currentWorkOffset;
                                sb.AppendLine($"G1 X{rel.X.ToString("F4", culture)} Y{rel.Y.ToString("F4", culture)} Z{rel.Z.ToString("F4", culture)} F{feed.ToString("F2", culture)}" + (verbose ? " ; Cutting Move (Segment)" : ""));
                            }
                        }
                        break;

                    case OperationEndCommand opEnd:
                        var opEndName = GCodeStringSanitizer.SanitizeParenthetical(opEnd.Name);
                        // An empty sanitized name falls back to the generic "End of Operation".
                        var endComment = string.IsNullOrEmpty(opEndName) ? "End of Operation" : $"End of {opEndName}";
                        sb.AppendLine($"({endComment})");
                        sb.AppendLine("(-----------------)");
                        break;

                    case PauseCommand pauseCommand:
                        // The dwell is written in seconds with two decimals, e.g. 1.5 gives "G4
                        // P1.50".
                        sb.AppendLine($"G4 P{pauseCommand.DurationSeconds.ToString("F2", culture)}" + suffix);
                        break;

                    case SetBedTemperatureCommand:
                        // Not applicable to CNC machines
                        break;
                }
            }

            // Optional END block from settings
            if (settings?.EndGcode != null && settings.EndGcode.Count > 0)
            {
                // End lines are trimmed and filtered like the start block and use the same
                // delimiter comments.
                sb.AppendLine("( -- START -- )");
                foreach (var raw in settings.EndGcode)
                {
                    var ln = raw?.Trim();
                    if (!string.IsNullOrEmpty(ln)) sb.AppendLine(ln);
                }
                sb.AppendLine("( -- END -- )");
            }

            // Spindle stop and program end are written whatever state the program left the spindle
            // in.
            sb.AppendLine("M5" + (verbose ? " ; Spindle Off" : ""));
            sb.AppendLine("M2" + (verbose ? " ; Program End" : ""));
            sb.AppendLine("%");
            return sb.ToString();
        }
    }
}
