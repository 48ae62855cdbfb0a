/*
 * Turns a list of operations into one ordered command list for a CNC program, recording problems
 * as program errors and warnings instead of throwing. Build walks the operations in order. Each
 * one emits its start, its work offset, an optional tool change and spindle commands, and then its
 * toolpaths, which CurveSorter may reorder and ToolpathExtensionUtils extends. Each toolpath is
 * reached through retract, travel and plunge moves, then cut through its entry strategy, the
 * segments from DeconstructCurve, and its exit strategy. The last tool number, last end point,
 * holder index and spindle speed carry over between iterations, and a final retract closes the
 * program.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core
{
    /// <summary>
    /// Builds a complete CNC program from a list of operations and a tool library.
    /// </summary>
    public class CncProgramBuilder
    {
        private readonly CncSettingsData _settings;
        private readonly ToolLibrary _toolLibrary;
        /// <summary>
        /// Keyed case-insensitively, so "ramp" and "Ramp" find the same strategy; Build falls back
        /// to Plunge and None for names that are not keys.
        /// </summary>
        private readonly Dictionary<string, IEntryStrategy> _entryStrategies;
        private readonly Dictionary<string, IExitStrategy> _exitStrategies;

        public CncProgramBuilder(CncSettingsData settings, ToolLibrary toolLibrary)
        {
            // A null settings argument gets a fallback with Plunge entry and None exit. A null
            // library becomes an empty one, which Build then reports as an error.
            _settings = settings ?? new CncSettingsData(12000, 20, 6000, "Plunge", "None", 0, 0, null, null, true, false);
            _toolLibrary = toolLibrary ?? new ToolLibrary(new List<ToolData>(), null);
            _entryStrategies = new Dictionary<string, IEntryStrategy>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "Plunge", new PlungeEntryStrategy() },
            { "Ramp", new RampEntryStrategy() }
        };
            _exitStrategies = new Dictionary<string, IExitStrategy>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "None", new NoExitStrategy() },
            { "Ramp", new RampExitStrategy() }
        };
        }

        /// <summary>
        /// Builds a complete, optimized program from a list of operations.
        /// </summary>
        public Program Build(List<OperationGoo> operations, GeometryBase stock)
        {
            GlobalDebugger.Log("--- CncProgramBuilder.Build method called ---");
            if (operations == null) GlobalDebugger.Log("Operations list is null.");
            else GlobalDebugger.Log($"Number of operations: {operations.Count}");

            var program = new Program { Type = ToolpathType.Cnc };

            // An empty library is reported but does not stop the build; every operation then fails
            // the tool lookup below and is skipped with its own error.
            if (_toolLibrary == null || _toolLibrary.Tools == null || _toolLibrary.Tools.Count == 0)
                program.Errors.Add("Tool Library is empty or invalid.");

            if (operations == null || !operations.Any())
            {
                program.Warnings.Add("No operations provided to the builder.");
                return program;
            }

            // The initial safe point sits above the start of the first toolpath of the first
            // operation that has any, taken before sorting or extension.
            var firstOp = operations.FirstOrDefault(o => o?.Value?.Toolpaths?.Any() == true);
            Point3d firstGlobalPoint = Point3d.Unset;
            if (firstOp != null)
                firstGlobalPoint = firstOp.Value.Toolpaths.First().Value.PathGeometry.PointAtStart;


            if (!firstGlobalPoint.IsValid)
            {
                GlobalDebugger.Log("First program point is invalid. Returning empty program.");
                return program;
            }

            // Safe height is the higher of that start Z and the stock's top, plus SafeZHeight. A
            // start at Z -3 under stock topping at 20, with SafeZHeight 5, gives 25.
            double minimumZ = firstGlobalPoint.Z;
            if (stock != null)
                minimumZ = Math.Max(minimumZ, stock.GetBoundingBox(true).Max.Z);
            else
                program.Warnings.Add("No stock provided. Using toolpath Z for initial safe move.");

            var initialSafePoint = new Point3d(firstGlobalPoint.X, firstGlobalPoint.Y, minimumZ + _settings.SafeZHeight);

            // State carried across operations: where the tool last departed, the previous tool
            // number, the holder for the final retract, and one-time flags for the spindle pause
            // and the initial safe move.
            Point3d lastEndPoint = Point3d.Unset;
            int lastToolNumber = -1;
            int lastHolderIndex = 0;
            bool spindleSetupCommandsAdded = false;
            bool initialSafeMoveAdded = false;

            foreach (var opGoo in operations)
            {
                var opName = "Unknown Operation";
                if (opGoo?.Value == null)
                {
                    program.Errors.Add("Skipping null operation.");
                    GlobalDebugger.Log("Skipping null operation.");
                    continue;
                }
                var op = opGoo.Value;
                // Without a Name override the label uses the current command count, e.g.
                // "Operation 7" when seven commands precede it.
                opName = BuilderUtils.GetValue(op.OverrideParameters, "Name", $"Operation {program.Commands.Count}");

                program.AddCommand(new OperationStartCommand(opName, ""));

                // Each operation emits its own work offset, defaulting to 54 at the world origin.
                int workOffset = BuilderUtils.GetValue(op.OverrideParameters, "WorkOffset", 54);
                Point3d workOffsetPoint = BuilderUtils.GetValue(op.OverrideParameters, "Work Offset Point", Point3d.Origin);
                program.AddCommand(new SetWorkOffsetCommand(workOffset, workOffsetPoint, "Set Work Offset"));

                int holderIndex = BuilderUtils.GetValue(op.OverrideParameters, "Holder Index", 1);
                if (op.Toolpaths.Any())
                {
                    // Only operations with toolpaths update the holder used by the final retract.
                    lastHolderIndex = holderIndex;
                }

                int toolNumber = BuilderUtils.GetValue(op.OverrideParameters, "Tool Number", -1);
                // -1 marks a missing Tool Number. Such operations, like ones naming a tool absent
                // from the library, add an error and emit nothing after the work offset.
                if (toolNumber == -1 || !_toolLibrary.Tools.ContainsKey(toolNumber))
                {
                    program.Errors.Add($"Operation '{opName}': Invalid Tool Number ({toolNumber}) or tool not found in library.");
                    continue;
                }

                // Consecutive operations with the same tool share it, so no tool change is emitted
                // between them.
                if (toolNumber != lastToolNumber)
                {
                    program.AddCommand(new ToolChangeCommand(toolNumber, "Tool Change"));
                    lastToolNumber = toolNumber;
                }

                int spindleSpeed = BuilderUtils.GetValue(op.OverrideParameters, "SpindleSpeed", 0);
                // Each operation with a positive speed turns the spindle on again, but the
                // 3-second spin-up pause follows only the first such command in the program.
                if (spindleSpeed > 0)
                {
                    program.AddCommand(new SetSpindleCommand(true, spindleSpeed, "Spindle On"));
                    if (!spindleSetupCommandsAdded)
                    {
                        program.AddCommand(new PauseCommand(3.0, "Pause for Spindle Up"));
                        spindleSetupCommandsAdded = true;
                    }
                }

                // The move to the safe point is emitted once, before the first operation that has
                // toolpaths, and it has no known start position.
                if (!initialSafeMoveAdded && op.Toolpaths.Any())
                {
                    program.AddCommand(new RapidMoveCommand(Point3d.Unset, initialSafePoint, 0.0, this._settings.RapidSpeed, holderIndex, "Initial Safe Move"));
                    lastEndPoint = initialSafePoint;
                    initialSafeMoveAdded = true;
                }

                var rawToolpaths = op.Toolpaths?.ToList();
                if (rawToolpaths == null || !rawToolpaths.Any())
                {
                    program.Warnings.Add($"Operation '{opName}': No toolpaths found. Skipping operation.");
                    GlobalDebugger.Log($"Operation '{opName}': No toolpaths found. Skipping ApplyToolpathExtensions.");
                    continue;
                }
                GlobalDebugger.Log($"Operation '{opName}': Number of toolpaths: {rawToolpaths.Count}");

                // A per-operation Sort Curves override takes the place of the global SortCurves
                // setting.
                bool shouldSort = BuilderUtils.GetValue(op.OverrideParameters, "Sort Curves", _settings.SortCurves);
                if (shouldSort)
                {
                    CurveSorter.PathSegment[] sortedSegments = CurveSorter.SortCurves(rawToolpaths.Select(goo => goo.Value.PathGeometry).ToList(), true, 4, 0.5, null);
                    List<ToolpathGoo> sortedList = new List<ToolpathGoo>(sortedSegments.Length);
                    foreach (var segment in sortedSegments)
                    {
                        // OriginalIndex maps each sorted segment back to its source toolpath. A
                        // flipped segment is duplicated before reversing, so the input toolpath
                        // keeps its direction.
                        var originalGoo = rawToolpaths[segment.OriginalIndex];
                        if (segment.IsFlipped)
                        {
                            var flippedTp = originalGoo.Value.Duplicate();
                            flippedTp.PathGeometry.Reverse();
                            sortedList.Add(new ToolpathGoo(flippedTp));
                        }
                        else
                        {
                            sortedList.Add(originalGoo);
                        }
                    }
                    rawToolpaths = sortedList;
                }

                // Extensions are applied after sorting, so they lengthen each path in its final
                // direction.
                var adjustedToolpaths = ToolpathExtensionUtils.ApplyToolpathExtensions(rawToolpaths, op.OverrideParameters, _settings.ExtendAtStart, _settings.ExtendAtEnd);

                ToolpathGoo previousToolpathGoo = null;
                // Tracks the spindle speed last sent within this operation; it starts at the
                // operation's own speed, which was just emitted when positive.
                double lastEmittedSpindle = spindleSpeed;
                for (int i = 0; i < adjustedToolpaths.Count; i++)
                {
                    var toolpathGoo = adjustedToolpaths[i];
                    if (toolpathGoo?.Value == null)
                    {
                        program.Errors.Add($"Operation '{opName}': Skipping null toolpath.");
                        continue;
                    }
                    var toolpath = toolpathGoo.Value;

                    if (toolpath.Errors != null) foreach (var error in toolpath.Errors) program.Errors.Add($"Operation '{opName}' Toolpath: {error}");
                    if (toolpath.Warnings != null) foreach (var warning in toolpath.Warnings) program.Warnings.Add($"Operation '{opName}' Toolpath: {warning}");

                    // Built-in values for when neither the toolpath nor the operation supplies
                    // them: feedrate 6000, the global entry feed and strategies, RampAngle 3 and
                    // RampLength 5.
                    var defaults = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase) {
                    { "Feedrate", 6000.0 },
                    { "EntryFeedrate", _settings.EntryFeedrate },
                    { "Entry", _settings.EntryStrategy },
                    { "Exit", _settings.ExitStrategy },
                    { "RampAngle", 3.0 },
                    { "RampLength", 5.0 }
                };
                    // Merged from these defaults, the toolpath's own parameters and the operation
                    // overrides; this dictionary drives the strategies and every command of this
                    // toolpath.
                    var parameters = BuilderUtils.MergeParameters(defaults, toolpath.Parameters, op.OverrideParameters);

                    // Inject Tool Diameter
                    parameters["ToolDiameter"] = _toolLibrary.Tools[toolNumber].Diameter;

                    // The start command receives the merged parameters with ToolDiameter already
                    // added.
                    program.AddCommand(new ToolpathStartCommand(parameters, ""));

                    // CommandsPre Merge Logging
                    if (parameters.TryGetValue("CommandsPre", out var pre))
                    {
                        // User commands from CommandsPre go right after the start command, ahead
                        // of the approach moves.
                        var expanded = CommandUtils.Expand(pre);
                        if (expanded.Count > 0)
                        {
                            GlobalDebugger.Log($"[Cmd] Pre count={expanded.Count}");
                            program.AddCommands(expanded);
                        }
                    }

                    // Working on a copy keeps the toolpath's stored curve unchanged when
                    // DeconstructCurve flattens a PolyCurve.
                    var pathToUse = toolpath.PathGeometry?.DuplicateCurve();
                    if (pathToUse == null || !pathToUse.IsValid)
                    {
                        program.Errors.Add($"Operation '{opName}': Toolpath has invalid geometry.");
                        continue;
                    }

                    var entryStrategyName = BuilderUtils.GetValue(parameters, "Entry", "Plunge");
                    // Unknown names fall back to Plunge, and any name containing Ramp, such as
                    // "Helical Ramp", selects the Ramp strategy even though it is not a key.
                    var entryStrategy = _entryStrategies.ContainsKey(entryStrategyName) ? _entryStrategies[entryStrategyName] : _entryStrategies["Plunge"];
                    if (entryStrategyName.IndexOf("Ramp", StringComparison.InvariantCultureIgnoreCase) >= 0) entryStrategy = _entryStrategies["Ramp"];

                    var exitStrategyName = BuilderUtils.GetValue(parameters, "Exit", "None");
                    // Exit names resolve the same way: unknown names give None, and any name
                    // containing Ramp gives Ramp.
                    var exitStrategy = _exitStrategies.ContainsKey(exitStrategyName) ? _exitStrategies[exitStrategyName] : _exitStrategies["None"];
                    if (exitStrategyName.IndexOf("Ramp", StringComparison.InvariantCultureIgnoreCase) >= 0) exitStrategy = _exitStrategies["Ramp"];

                    var startPoint = pathToUse.PointAtStart;
                    var startTangent = pathToUse.TangentAtStart;
                    var endPoint = pathToUse.PointAtEnd;
                    var endTangent = pathToUse.TangentAtEnd;

                    if (!startPoint.IsValid || !endPoint.IsValid)
                    {
                        program.Errors.Add($"Operation '{opName}': Toolpath start/end points invalid.");
                        continue;
                    }

                    // The entry point is where the approach ends and the entry strategy takes
                    // over. The departure point is where the exit strategy leaves the tool, and it
                    // becomes lastEndPoint below.
                    var entryPoint = entryStrategy.GetEntryPoint(startPoint, startTangent, parameters);
                    var departurePoint = exitStrategy.GetDeparturePoint(endPoint, endTangent, parameters);

                    // The first path of an operation starts from lastEndPoint, which is the safe
                    // point or the previous operation's departure, lifted to at least the safe Z.
                    if (previousToolpathGoo == null)
                    {
                        if (initialSafeMoveAdded)
                        {
                            // The rapid keeps the lifted height and only moves in XY; the drop to
                            // the entry point is a fed move at the entry feedrate.
                            var liftedStart = new Point3d(lastEndPoint.X, lastEndPoint.Y, Math.Max(lastEndPoint.Z, initialSafePoint.Z));
                            // The 1e-9 checks skip moves of zero length, e.g. when the tool
                            // already sits at the lifted height.
                            if (lastEndPoint.DistanceTo(liftedStart) > 1e-9)
                                program.AddCommand(new RapidMoveCommand(lastEndPoint, liftedStart, 0.0, this._settings.RapidSpeed, holderIndex, "Retract"));
                            var safeEntry = new Point3d(entryPoint.X, entryPoint.Y, liftedStart.Z);
                            if (liftedStart.DistanceTo(safeEntry) > 1e-9)
                                program.AddCommand(new RapidMoveCommand(liftedStart, safeEntry, 0.0, this._settings.RapidSpeed, holderIndex, "Travel to first point"));
                            var plungeLine = new LineCurve(safeEntry, entryPoint);
                            var firstPlungeParams = parameters;
                            // The plunge feed is EntryFeedrate, else Feedrate, else 6000.
                            double firstEntryFeed = BuilderUtils.GetValue(firstPlungeParams, "EntryFeedrate", BuilderUtils.GetValue(firstPlungeParams, "Feedrate", 6000.0));
                            var firstPlungeOverride = new Dictionary<string, object> { { "Feedrate", firstEntryFeed } };
                            program.AddCommand(new ToolpathCommand(plungeLine, firstPlungeOverride, holderIndex, "Plunge"));
                        }
                    }
                    else
                    {
                        var previousToolpath = previousToolpathGoo.Value;
                        // The previous departure is recomputed from that toolpath's own merged
                        // parameters, so its exit strategy can differ from the current one.
                        var prevOpParams = BuilderUtils.MergeParameters(defaults, previousToolpath.Parameters, op.OverrideParameters);
                        var prevExitName = BuilderUtils.GetValue(prevOpParams, "Exit", "None");
                        var prevExitStrategy = _exitStrategies.ContainsKey(prevExitName) ? _exitStrategies[prevExitName] : _exitStrategies["None"];
                        if (prevExitName.IndexOf("Ramp", StringComparison.InvariantCultureIgnoreCase) >= 0) prevExitStrategy = _exitStrategies["Ramp"];

                        var prevDeparturePoint = prevExitStrategy.GetDeparturePoint(previousToolpath.PathGeometry.PointAtEnd, previousToolpath.PathGeometry.TangentAtEnd, prevOpParams);

                        var prevOpRetractRef = BuilderUtils.GetValue(prevOpParams, "Retract Reference", Point3d.Unset);
                        var currentOpRetractRef = BuilderUtils.GetValue(parameters, "Retract Reference", Point3d.Unset);

                        // Retract height is the highest of the previous departure, the entry point
                        // and any valid Retract Reference on either side. Departure Z 2, previous
                        // reference Z 10 and entry Z 5 give 10.
                        double retractZ = prevDeparturePoint.Z;
                        if (prevOpRetractRef.IsValid) retractZ = Math.Max(retractZ, prevOpRetractRef.Z);
                        retractZ = Math.Max(retractZ, entryPoint.Z);
                        if (currentOpRetractRef.IsValid) retractZ = Math.Max(retractZ, currentOpRetractRef.Z);

                        var liftedRetractPoint = new Point3d(prevDeparturePoint.X, prevDeparturePoint.Y, retractZ);
                        if (prevDeparturePoint.DistanceTo(liftedRetractPoint) > 1e-9)
                            program.AddCommand(new RapidMoveCommand(prevDeparturePoint, liftedRetractPoint, 0.0, this._settings.RapidSpeed, holderIndex, "Retract"));

                        var travelEntryPoint = new Point3d(entryPoint.X, entryPoint.Y, retractZ);
                        if (liftedRetractPoint.DistanceTo(travelEntryPoint) > 1e-9)
                            program.AddCommand(new RapidMoveCommand(liftedRetractPoint, travelEntryPoint, 0.0, this._settings.RapidSpeed, holderIndex, "Travel"));

                        // When the entry point lies below the travel height, the drop to it is a
                        // fed plunge at the entry feedrate, not a rapid.
                        if (travelEntryPoint.DistanceTo(entryPoint) > 1e-9)
                        {
                            var travelLine = new LineCurve(travelEntryPoint, entryPoint);
                            var travelParams = parameters;
                            double travelEntryFeed = BuilderUtils.GetValue(travelParams, "EntryFeedrate", BuilderUtils.GetValue(travelParams, "Feedrate", 6000.0));
                            var travelOverride = new Dictionary<string, object> { { "Feedrate", travelEntryFeed } };
                            program.AddCommand(new ToolpathCommand(travelLine, travelOverride, holderIndex, "Plunge"));
                        }
                    }

                    // The entry strategy's commands start at the path's true start, after the
                    // approach has reached the entry point.
                    var entryCommands = entryStrategy.GenerateCommands(startPoint, startTangent, parameters, holderIndex);
                    program.Commands.AddRange(entryCommands);

                    var curveToDrill = pathToUse;
                    // Segments are emitted one by one so that each can take its own feed and
                    // spindle sample.
                    var deconstructedCurves = DeconstructCurve(curveToDrill);

                    // Extract per-segment channel arrays (may be null if not emitted)
                    double[] segFeedChannel = null;
                    double[] segSpindleChannel = null;
                    if (toolpath.SegmentChannels != null)
                    {
                        // TryGetValue leaves a channel null when it is absent, which turns that
                        // override off.
                        toolpath.SegmentChannels.TryGetValue("Feedrate", out segFeedChannel);
                        toolpath.SegmentChannels.TryGetValue("SpindleSpeed", out segSpindleChannel);
                    }

                    int curveCount = deconstructedCurves.Count;
                    // Per-segment spindle changes are compared against the last emitted speed, so a
                    // sample equal to it emits nothing.
                    if (spindleSpeed > 0 && Math.Abs(lastEmittedSpindle - spindleSpeed) > 1e-6)
                    {
                        program.AddCommand(new SetSpindleCommand(true, spindleSpeed, "Spindle Speed Change"));
                        lastEmittedSpindle = spindleSpeed;
                    }

                    for (int curveIdx = 0; curveIdx < curveCount; curveIdx++)
                    {
                        var subCurve = deconstructedCurves[curveIdx];
                        // A fresh copy per segment keeps one segment's feed override from leaking
                        // into the next.
                        var ovr = new Dictionary<string, object>(parameters, StringComparer.InvariantCultureIgnoreCase);

                        // --- Per-Sample Feedrate Override ---
                        if (segFeedChannel != null && curveIdx < segFeedChannel.Length && segFeedChannel[curveIdx] > 0.0)
                        {
                            ovr["Feedrate"] = segFeedChannel[curveIdx];
                        }

                        // --- Per-Sample Spindle Speed ---
                        if (segSpindleChannel != null && curveIdx < segSpindleChannel.Length && segSpindleChannel[curveIdx] > 0.0)
                        {
                            double sampleSpindle = segSpindleChannel[curveIdx];
                            // A sample differing by more than 1e-6 from the last speed sent emits
                            // a change. The command takes the speed truncated to int, so 9999.7
                            // sends 9999 while 9999.7 is the value remembered.
                            if (Math.Abs(sampleSpindle - lastEmittedSpindle) > 1e-6)
                            {
                                program.AddCommand(new SetSpindleCommand(true, (int)sampleSpindle, "Spindle Speed Change"));
                                lastEmittedSpindle = sampleSpindle;
                            }
                        }

                        program.AddCommand(new ToolpathCommand(subCurve, ovr, holderIndex, "Cutting Move"));
                    }

                    // Exit commands start at the path end; the departure point they reach is
                    // stored as lastEndPoint and drives the next approach and the final retract.
                    var exitCommands = exitStrategy.GenerateCommands(endPoint, endTangent, parameters, holderIndex);
                    program.Commands.AddRange(exitCommands);

                    lastEndPoint = departurePoint;
                    previousToolpathGoo = toolpathGoo;
                    // ToolpathEnd comes before the CommandsPost block, so post commands follow
                    // each closed toolpath.
                    program.AddCommand(new ToolpathEndCommand(""));

                    // CommandsPost Merge Logging
                    if (parameters.TryGetValue("CommandsPost", out var post))
                    {
                        var expanded = CommandUtils.Expand(post);
                        if (expanded.Count > 0)
                        {
                            GlobalDebugger.Log($"[Cmd] Post count={expanded.Count}");
                            program.AddCommands(expanded);
                        }
                    }
                }

                program.AddCommand(new OperationEndCommand(opName, ""));
            }

            // lastEndPoint stays Unset when no operation had toolpaths, and then no final retract
            // is emitted. Otherwise the tool lifts straight up to the initial safe height, using
            // the last holder index seen.
            if (lastEndPoint.IsValid)
            {
                var finalRetractPoint = new Point3d(lastEndPoint.X, lastEndPoint.Y, initialSafePoint.Z);
                program.AddCommand(new RapidMoveCommand(lastEndPoint, finalRetractPoint, 0.0, this._settings.RapidSpeed, lastHolderIndex, "Final Retract"));
            }

            return program;
        }

        /// <summary>
        /// Splits a curve into pieces in path order: a PolyCurve is un-nested and exploded, a
        /// PolylineCurve becomes one LineCurve per segment, and any other curve is returned whole.
        /// The per-segment channels index into this order.
        /// </summary>
        private List<Curve> DeconstructCurve(Curve curve)
        {
            var result = new List<Curve>();
            if (curve is PolyCurve pc)
            {
                // RemoveNesting flattens nested polycurves, so Explode yields leaf segments rather
                // than sub-polycurves.
                pc.RemoveNesting();
                result.AddRange(pc.Explode());
            }
            else if (curve is PolylineCurve pl)
            {
                var polyline = pl.ToPolyline();
                for (int i = 0; i < polyline.SegmentCount; i++) result.Add(new LineCurve(polyline.SegmentAt(i)));
            }
            else result.Add(curve);
            return result;
        }
    }
}
