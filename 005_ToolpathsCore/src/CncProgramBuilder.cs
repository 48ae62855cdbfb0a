/*
 * Turns a list of toolpaths into one CNC Program of commands. Build first applies start and end
 * extensions and derives a global safe Z from the toolpath bounds, the stock top and the
 * clearance. It then walks each toolpath in order: validate it, merge the process defaults under
 * its own parameters, retract, change tool, work offset and spindle where needed, travel and
 * plunge to the entry, then emit entry, cutting segments, exit and the user command hooks. State
 * carried between iterations (last position, retract reference, tool, holder, offset, spindle)
 * decides which changes and moves are emitted. Problems go into the program's Errors or Warnings
 * and skip that toolpath instead of throwing.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core
{
    public class CncProgramBuilder
    {
        /// <summary>
        /// Points closer than this are treated as equal, and rapids shorter than this are dropped.
        /// </summary>
        private const double PositionTolerance = 1e-9;
        private readonly CncMachineData _machine;
        private readonly CncProcessData _process;
        private readonly ToolLibrary _toolLibrary;
        /// <summary>
        /// Lookups ignore case; the resolvers also map any name containing "Ramp" to the ramp
        /// strategy.
        /// </summary>
        private readonly Dictionary<string, IEntryStrategy> _entryStrategies;
        private readonly Dictionary<string, IExitStrategy> _exitStrategies;

        public CncProgramBuilder(CncMachineData machine, CncProcessData process)
        {
            // A null machine or process falls back to default settings, so the builder always has
            // values to read.
            _machine = machine ?? new CncMachineData();
            _process = process ?? new CncProcessData();
            _toolLibrary = _machine.ToolLibrary ?? new ToolLibrary(new List<ToolData>(), null);
            _entryStrategies = new Dictionary<string, IEntryStrategy>(StringComparer.InvariantCultureIgnoreCase)
            {
                ["Plunge"] = new PlungeEntryStrategy(),
                ["Ramp"] = new RampEntryStrategy(),
            };

            _exitStrategies = new Dictionary<string, IExitStrategy>(StringComparer.InvariantCultureIgnoreCase)
            {
                ["None"] = new NoExitStrategy(),
                ["Ramp"] = new RampExitStrategy(),
            };
        }

        public Program Build(List<ToolpathGoo> toolpaths, GeometryBase stock)
        {
            var program = new Program { Type = ToolpathType.Cnc };

            // Recorded as an error, but the build still goes on and collects per-toolpath errors.
            if (_toolLibrary.Tools == null || _toolLibrary.Tools.Count == 0)
                program.Errors.Add("Tool Library is empty or invalid.");

            if (toolpaths == null || toolpaths.Count == 0)
            {
                program.Warnings.Add("No toolpaths provided to the builder.");
                return program;
            }

            // Extensions are applied before the bounds are measured, so the safe Z covers the
            // extended geometry.
            var extendedToolpaths = ToolpathExtensionUtils.ApplyToolpathExtensions(
                toolpaths,
                null,
                _process.ExtendAtStart,
                _process.ExtendAtEnd);
            var toolpathBounds = ComputeToolpathBounds(extendedToolpaths);
            if (!toolpathBounds.IsValid)
            {
                program.Errors.Add("No valid CNC toolpath geometry was provided.");
                return program;
            }

            // For example, toolpath top 5, stock top 12 and clearance 20 give a global safe Z of
            // 32.
            double globalSafeZ = toolpathBounds.Max.Z;
            if (stock != null)
            {
                var stockBounds = stock.GetBoundingBox(true);
                if (stockBounds.IsValid)
                    globalSafeZ = Math.Max(globalSafeZ, stockBounds.Max.Z);
            }
            else
            {
                program.Warnings.Add("No stock provided. Safe linking is based on toolpath bounds.");
            }

            // A negative clearance adds nothing.
            globalSafeZ += Math.Max(0, _process.SafeClearance);

            var previousPosition = Point3d.Unset;
            var previousReference = Point3d.Unset;
            int currentTool = -1;
            // Holder starts at 0; the first emitted toolpath always sets it through the
            // emittedAnyToolpath check below.
            int currentHolder = 0;
            // -1 and an Unset point guarantee that the first toolpath emits a work offset command.
            int currentWorkOffset = -1;
            Point3d currentWorkOffsetPoint = Point3d.Unset;
            int currentSpindleRpm = 0;
            bool spindleOn = false;
            bool emittedAnyToolpath = false;

            for (int z = 0; z < extendedToolpaths.Count; z++)
            {
                var toolpath = extendedToolpaths[z]?.Value;
                if (toolpath == null)
                {
                    program.Errors.Add($"Toolpath {z + 1}: Toolpath is null.");
                    continue;
                }

                // Diagnostics are copied before the geometry checks, so they appear even when this
                // toolpath is skipped.
                PropagateDiagnostics(program, toolpath, z);

                var curve = toolpath.PathGeometry?.DuplicateCurve();
                if (curve == null || !curve.IsValid || curve.GetLength() <= PositionTolerance)
                {
                    program.Errors.Add($"Toolpath {z + 1}: Geometry is invalid or degenerate.");
                    continue;
                }

                var defaults = CreateDefaultParameters();
                // The toolpath's own parameters override the process defaults that have the same
                // key.
                var parameters = BuilderUtils.MergeParameters(defaults, toolpath.Parameters);

                var toolNumber = BuilderUtils.GetValue<int>(parameters, "Tool Number", -1);
                if (toolNumber < 0 || !_toolLibrary.Tools.ContainsKey(toolNumber))
                {
                    program.Errors.Add($"Toolpath {z + 1}: Tool Number {toolNumber} is not present in the machine Tool Library.");
                    continue;
                }

                var holderIndex = BuilderUtils.GetValue<int>(parameters, "Holder Index", 0);
                // The accepted range includes Count itself, so with 2 holders the indices 0, 1 and
                // 2 all pass.
                if (holderIndex < 0 || holderIndex > (_toolLibrary.Holders?.Count ?? 0))
                {
                    program.Errors.Add($"Toolpath {z + 1}: Holder Index {holderIndex} is outside the valid range 0..{_toolLibrary.Holders?.Count ?? 0}.");
                    continue;
                }

                var workOffset = BuilderUtils.GetValue<int>(parameters, "WorkOffset", 54);
                var workOffsetPoint = BuilderUtils.GetValue<Point3d>(parameters, "Work Offset Point", Point3d.Origin);
                var requestedSpindleRpm = Math.Max(0, BuilderUtils.GetValue<int>(parameters, "SpindleSpeed", 0));
                // The library diameter is written into the parameters so strategies and emitted
                // commands can read it.
                parameters["ToolDiameter"] = _toolLibrary.Tools[toolNumber].Diameter;

                var entry = ResolveEntryStrategy(BuilderUtils.GetValue<string>(parameters, "Entry", "Plunge"));
                var exit = ResolveExitStrategy(BuilderUtils.GetValue<string>(parameters, "Exit", "None"));

                var start = curve.PointAtStart;
                var end = curve.PointAtEnd;
                if (!start.IsValid || !end.IsValid)
                {
                    program.Errors.Add($"Toolpath {z + 1}: Start or end point is invalid.");
                    continue;
                }

                var entryPoint = entry.GetEntryPoint(start, curve.TangentAtStart, parameters);
                var exitPoint = exit.GetDeparturePoint(end, curve.TangentAtEnd, parameters);
                var currentReference = BuilderUtils.GetValue<Point3d>(parameters, "Retract Reference", Point3d.Unset);
                // The travel height is the highest of the global safe Z, the last exit, the new
                // entry and both retract references.
                var travelZ = ComputeTravelZ(globalSafeZ, previousPosition, entryPoint, previousReference, currentReference);

                bool toolChanged = toolNumber != currentTool;
                bool holderChanged = holderIndex != currentHolder;
                bool workOffsetChanged = workOffset != currentWorkOffset || !PointsEqual(workOffsetPoint, currentWorkOffsetPoint);

                // Retracts straight up from the last exit before any tool change, using the
                // previous holder because currentHolder is updated later.
                if (previousPosition.IsValid)
                {
                    var safeRetractPoint = new Point3d(previousPosition.X, previousPosition.Y, travelZ);
                    AddRapidIfNeeded(program, previousPosition, safeRetractPoint, currentHolder, "Safe Retract");
                    previousPosition = safeRetractPoint;
                }

                // The spindle is stopped before a tool change, and its tracked speed is reset so
                // it restarts afterwards.
                if (toolChanged && spindleOn)
                {
                    program.AddCommand(new SetSpindleCommand(false, 0, "Spindle Off Before Tool Change"));
                    spindleOn = false;
                    currentSpindleRpm = 0;
                }

                if (toolChanged)
                {
                    program.AddCommand(new ToolChangeCommand(toolNumber, "Tool Change"));
                    currentTool = toolNumber;
                }

                if (workOffsetChanged)
                {
                    program.AddCommand(new SetWorkOffsetCommand(workOffset, workOffsetPoint, "Set Work Offset"));
                    currentWorkOffset = workOffset;
                    currentWorkOffsetPoint = workOffsetPoint;
                }

                // After this line currentHolder always equals holderIndex.
                if (holderChanged || !emittedAnyToolpath)
                    currentHolder = holderIndex;

                // The spindle is set after the tool change and before the toolpath markers;
                // turning it on adds a 3 second pause.
                UpdateSpindle(program, requestedSpindleRpm, ref spindleOn, ref currentSpindleRpm);

                var toolpathName = BuilderUtils.GetValue(parameters, "Name", $"Toolpath {z + 1}");
                program.AddCommand(new ToolpathStartCommand(parameters, toolpathName));
                if (!string.IsNullOrWhiteSpace(toolpathName))
                    program.AddCommand(new CommentCommand(toolpathName, ""));

                // Spindle commands inside this hook update the tracked spindle state so later
                // changes stay consistent.
                AddCommands(program, parameters, "CommandsPre", ref spindleOn, ref currentSpindleRpm);

                var travelPoint = new Point3d(entryPoint.X, entryPoint.Y, travelZ);
                // The first move of the program has no known start, so it is emitted with an Unset
                // start point and no distance check.
                if (!previousPosition.IsValid)
                {
                    program.AddCommand(new RapidMoveCommand(
                        Point3d.Unset,
                        travelPoint,
                        0,
                        _machine.RapidSpeed,
                        currentHolder,
                        "Initial Safe Move"));
                }
                else
                {
                    AddRapidIfNeeded(program, previousPosition, travelPoint, currentHolder, "Safe Travel");
                }

                // Descends from travel height to the entry point as a feed move at EntryFeedrate;
                // this is skipped when the entry already lies at travel height.
                if (travelPoint.DistanceTo(entryPoint) > PositionTolerance)
                {
                    var entryFeedrate = BuilderUtils.GetValue(parameters, "EntryFeedrate", _process.EntryFeedrate);
                    var plungeParameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        ["Feedrate"] = entryFeedrate,
                        ["ToolDiameter"] = parameters["ToolDiameter"],
                    };
                    program.AddCommand(new ToolpathCommand(new LineCurve(travelPoint, entryPoint), plungeParameters, currentHolder, "Plunge"));
                }

                // Order is entry moves, cutting segments, exit moves, then the post hook, all
                // inside the start and end markers.
                program.AddCommands(entry.GenerateCommands(start, curve.TangentAtStart, parameters, currentHolder));
                EmitCuttingMoves(program, curve, toolpath, parameters, currentHolder, ref spindleOn, ref currentSpindleRpm);
                program.AddCommands(exit.GenerateCommands(end, curve.TangentAtEnd, parameters, currentHolder));
                AddCommands(program, parameters, "CommandsPost", ref spindleOn, ref currentSpindleRpm);
                program.AddCommand(new ToolpathEndCommand(toolpathName));

                // The next toolpath's retract starts from this exit point.
                previousPosition = exitPoint;
                previousReference = currentReference;
                emittedAnyToolpath = true;
            }

            // The final retract goes to at least the global safe Z, the last position and the last
            // reference height.
            if (previousPosition.IsValid)
            {
                var finalSafeZ = Math.Max(globalSafeZ, previousPosition.Z);
                if (previousReference.IsValid)
                    finalSafeZ = Math.Max(finalSafeZ, previousReference.Z);

                var finalRetractPoint = new Point3d(previousPosition.X, previousPosition.Y, finalSafeZ);
                AddRapidIfNeeded(program, previousPosition, finalRetractPoint, currentHolder, "Final Safe Retract");
            }

            if (spindleOn)
            {
                program.AddCommand(new SetSpindleCommand(false, 0, "Final Spindle Off"));
            }

            // Only warns when no errors exist, so failures are not reported twice.
            if (!emittedAnyToolpath && program.Errors.Count == 0)
            {
                program.Warnings.Add("No valid CNC toolpaths were emitted.");
            }

            return program;
        }

        private Dictionary<string, object> CreateDefaultParameters()
        {
            return new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
            {
                ["Feedrate"] = _process.Feedrate,
                ["EntryFeedrate"] = _process.EntryFeedrate,
                ["Entry"] = _process.EntryStrategy,
                ["Exit"] = _process.ExitStrategy,
                ["RampAngle"] = _process.RampAngle,
                ["RampLength"] = _process.RampLength,
            };
        }

        /// <summary>
        /// Splits the curve into segments and emits one cutting command each. Segment i takes
        /// Feedrate and SpindleSpeed from index i of the toolpath's segment channels when present.
        /// A feedrate of 0 or less, or a channel shorter than the segment list, keeps the toolpath
        /// feedrate. Each segment gets its own copy of the parameters so overrides do not leak into
        /// later segments.
        /// </summary>
        private void EmitCuttingMoves(
            Program program,
            Curve curve,
            ToolpathData toolpath,
            Dictionary<string, object> parameters,
            int holderIndex,
            ref bool spindleOn,
            ref int currentSpindleRpm)
        {
            var movementCurves = DeconstructCurve(curve);
            double[] feedrates = null;
            double[] spindleSpeeds = null;
            toolpath.SegmentChannels?.TryGetValue("Feedrate", out feedrates);
            toolpath.SegmentChannels?.TryGetValue("SpindleSpeed", out spindleSpeeds);

            for (int i = 0; i < movementCurves.Count; i++)
            {
                var segmentParameters = new Dictionary<string, object>(parameters, StringComparer.InvariantCultureIgnoreCase);
                if (feedrates != null && i < feedrates.Length && feedrates[i] > 0)
                {
                    segmentParameters["Feedrate"] = feedrates[i];
                }

                if (spindleSpeeds != null && i < spindleSpeeds.Length)
                {
                    var requestedRpm = Math.Max(0, (int)Math.Round(spindleSpeeds[i]));
                    // Speed changes inside a cut skip the spin-up pause.
                    UpdateSpindle(program, requestedRpm, ref spindleOn, ref currentSpindleRpm, false);
                }

                program.AddCommand(new ToolpathCommand(movementCurves[i], segmentParameters, holderIndex, "Cutting Move"));
            }
        }

        /// <summary>
        /// A speed of 0 or less turns the spindle off, emitting a command only if it was on. The
        /// same speed while on does nothing; otherwise it emits "Spindle On" or "Spindle Speed
        /// Change". For example, running at 12000 and asking for 15000 emits a change with no
        /// pause.
        /// </summary>
        private static void UpdateSpindle(Program program, int requestedRpm, ref bool spindleOn, ref int currentSpindleRpm, bool addDwell = true)
        {
            if (requestedRpm <= 0)
            {
                if (spindleOn)
                    program.AddCommand(new SetSpindleCommand(false, 0, "Spindle Off"));

                spindleOn = false;
                currentSpindleRpm = 0;
                return;
            }

            if (spindleOn && currentSpindleRpm == requestedRpm)
                return;

            bool isFirstSpindleActivation = !spindleOn;
            program.AddCommand(new SetSpindleCommand(true, requestedRpm, isFirstSpindleActivation ? "Spindle On" : "Spindle Speed Change"));
            spindleOn = true;
            currentSpindleRpm = requestedRpm;
            if (isFirstSpindleActivation && addDwell)
                program.AddCommand(new PauseCommand(3, "Pause for Spindle Up"));
        }

        /// <summary>
        /// Expands the raw hook value into commands, skipping nulls. It mirrors any
        /// SetSpindleCommand into the tracked state; one that is on but has 0 rpm counts as off.
        /// </summary>
        private static void AddCommands(Program program, Dictionary<string, object> parameters, string key, ref bool spindleOn, ref int spindleRpm)
        {
            if (!parameters.TryGetValue(key, out var raw))
                return;

            foreach (var command in CommandUtils.Expand(raw))
            {
                if (command == null)
                    continue;

                program.AddCommand(command);

                if (command is SetSpindleCommand spindle)
                {
                    spindleOn = spindle.IsOn && spindle.Rpm > 0;
                    spindleRpm = spindleOn ? spindle.Rpm : 0;
                }
            }
        }

        /// <summary>
        /// Unset points are ignored; for example global 32, previous exit 10 and entry 40 give 40.
        /// </summary>
        private static double ComputeTravelZ(
            double globalSafeZ,
            Point3d previousPosition,
            Point3d entryPoint,
            Point3d previousReference,
            Point3d currentReference)
        {
            var travelZ = globalSafeZ;
            if (previousPosition.IsValid)
                travelZ = Math.Max(travelZ, previousPosition.Z);
            if (entryPoint.IsValid)
                travelZ = Math.Max(travelZ, entryPoint.Z);
            if (previousReference.IsValid)
                travelZ = Math.Max(travelZ, previousReference.Z);
            if (currentReference.IsValid)
                travelZ = Math.Max(travelZ, currentReference.Z);
            return travelZ;
        }

        /// <summary>
        /// Any name containing "Ramp", in any case, selects Ramp; null, empty or unknown names fall
        /// back to Plunge.
        /// </summary>
        private IEntryStrategy ResolveEntryStrategy(string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOf("Ramp", StringComparison.InvariantCultureIgnoreCase) >= 0)
                return _entryStrategies["Ramp"];

            return _entryStrategies.TryGetValue(name ?? string.Empty, out var strategy)
                ? strategy
                : _entryStrategies["Plunge"];
        }

        /// <summary>
        /// Any name containing "Ramp" selects the ramp exit; unknown names fall back to None.
        /// </summary>
        private IExitStrategy ResolveExitStrategy(string name)
        {
            if (!string.IsNullOrWhiteSpace(name) && name.IndexOf("Ramp", StringComparison.InvariantCultureIgnoreCase) >= 0)
                return _exitStrategies["Ramp"];

            return _exitStrategies.TryGetValue(name ?? string.Empty, out var strategy)
                ? strategy
                : _exitStrategies["None"];
        }

        /// <summary>
        /// Null entries and invalid curves are skipped; if none remain, the empty box stays invalid
        /// and Build stops.
        /// </summary>
        private static BoundingBox ComputeToolpathBounds(IEnumerable<ToolpathGoo> toolpaths)
        {
            var bounds = BoundingBox.Empty;
            foreach (var goo in toolpaths ?? Enumerable.Empty<ToolpathGoo>())
            {
                var curve = goo?.Value?.PathGeometry;
                if (curve != null && curve.IsValid)
                    bounds.Union(curve.GetBoundingBox(true));
            }
            return bounds;
        }

        /// <summary>
        /// Each message is prefixed with the 1-based toolpath position.
        /// </summary>
        private static void PropagateDiagnostics(Program program, ToolpathData toolpath, int index)
        {
            if (toolpath.Errors != null)
            {
                foreach (var error in toolpath.Errors)
                    program.Errors.Add($"Toolpath {index + 1}: {error}");
            }

            if (toolpath.Warnings != null)
            {
                foreach (var warning in toolpath.Warnings)
                    program.Warnings.Add($"Toolpath {index + 1}: {warning}");
            }
        }

        private void AddRapidIfNeeded(Program program, Point3d start, Point3d end, int holderIndex, string description)
        {
            if (start.DistanceTo(end) > PositionTolerance)
                program.AddCommand(new RapidMoveCommand(start, end, 0, _machine.RapidSpeed, holderIndex, description));
        }

        /// <summary>
        /// An Unset point never counts as equal, so the first work offset comparison always reports
        /// a change.
        /// </summary>
        private static bool PointsEqual(Point3d a, Point3d b)
        {
            return a.IsValid && b.IsValid && a.DistanceTo(b) <= PositionTolerance;
        }

        /// <summary>
        /// A PolyCurve is copied, flattened and exploded, a polyline gives one line per segment,
        /// and any other curve is one piece. The list position is the index used for the segment
        /// channels.
        /// </summary>
        private static List<Curve> DeconstructCurve(Curve curve)
        {
            var curves = new List<Curve>();
            if (curve is PolyCurve polyCurve)
            {
                var duplicate = polyCurve.DuplicateCurve() as PolyCurve;
                duplicate?.RemoveNesting();
                if (duplicate != null)
                    curves.AddRange(duplicate.Explode());
            }
            else if (curve is PolylineCurve polylineCurve)
            {
                var polyline = polylineCurve.ToPolyline();
                for (int i = 0; i < polyline.SegmentCount; i++)
                    curves.Add(new LineCurve(polyline.SegmentAt(i)));
            }
            else
            {
                curves.Add(curve.DuplicateCurve());
            }
            return curves;
        }
    }
}
