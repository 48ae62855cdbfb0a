/*
 * Turns FDM operations into an ordered command program while simulating deposited material in a
 * heightfield, so each bead's layer height is measured against the beads laid before it. Build
 * walks operations and toolpaths in order, merging parameters and emitting setup, travel, entry,
 * print, retraction, exit, final lift and cooldown commands. For each toolpath, BuildToolpathData
 * resamples the path, probes the heightfield at every sample and derives a cross-section area by
 * extrusion mode. It then queues a stamp that FlushByPolicy writes back a fixed number of samples
 * later. The heightfield, the elapsed-time counter and the debug lists are instance state that
 * each Build resets.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Visualizers;

namespace Toolpaths.Fdm.Core
{
    public class FdmProgramBuilder
    {
        // Debug snapshot of heightfield points for Rhino visualization
        public List<Point3d> HeightfieldPointsDebug { get; private set; }
        /// <summary>
        /// Per-stamp debug lists that EnqueueStamp appends together: points, predicted times,
        /// heights, areas, circular flags and kinds. Entries at the same index therefore describe
        /// the same queued stamp. Build replaces each list with an empty one on every run.
        /// </summary>
        public List<Point3d> SamplePointsDebug { get; private set; }
        public List<double> SampleTimesDebug { get; private set; }
        public List<double> SampleHeightsDebug { get; private set; }
        public List<double> SampleAreasDebug { get; private set; }
        public List<int> SampleIsCircularDebug { get; private set; }
        public List<string> SampleKindsDebug { get; private set; }
        public List<int> SampleIdsDebug { get; private set; }
        public List<Point3d> SamplePointsSimpleDebug { get; private set; }
        public List<double> SampleHeightsSimpleDebug { get; private set; }
        // Debug: probe positions (center, left, right)
        public List<(Point3d center, Point3d left, Point3d right)> TripleProbePointsDebug { get; private set; }

        /// <summary>
        /// Machine and process settings. When the constructor receives null, a hard-coded default
        /// set is used instead.
        /// </summary>
        private readonly FdmSettingsData _settings;
        /// <summary>
        /// Build creates a new heightfield each run, and BuildToolpathData stamps into it.
        /// Toolpaths later in a program therefore probe material deposited by earlier ones within
        /// the same run.
        /// </summary>
        private FdmHeightfield _heightfield;
        /// <summary>
        /// Entry and exit strategies keyed by name and compared case-insensitively. Build falls
        /// back to the "None" entry for any name missing from a table.
        /// </summary>
        private readonly Dictionary<string, IEntryStrategy> _entryStrategies;
        private readonly Dictionary<string, IExitStrategy> _exitStrategies;

        // Heightfield stamping policy (unified):
        // Stamp S-s_k only when EITHER more than DelaySteps samples are queued since s_k,
        // OR space distance >= WidthMultiples * w_current(s) since s_k.
        private const int DefaultStampDelaySteps = 10;      // stamp lag in number of samples
        /// <summary>
        /// At 0.0 the distance clause in FlushByPolicy (distMult &gt; 0) is false, so only the
        /// sample count triggers stamping. The oldest pending pair is written once more than 10
        /// stamps are queued.
        /// </summary>
        private const double DefaultStampDelayWidthMultiples = 0.0; // stamps lag in multiples of width

        // Heightfield snapshot handling
        private double _hfSnapshotTimeSec = -1.0;
        /// <summary>
        /// Build resets this to 0. After each toolpath it grows by the path length divided by the
        /// merged Feedrate. BuildToolpathData reads it as the start time for that toolpath's
        /// predicted stamp times.
        /// </summary>
        private double _hfElapsedSec = 0.0;         // total expected elapsed time across all toolpaths

        // Constants for corner setback
        private const double cornerSetback = 0.4;  // mm
        /// <summary>
        /// The corner setback is min(cornerSetback × probed width, maxSetbackFraction × shorter
        /// adjacent segment). For width 0.5 and segments 2.0 and 0.6 that is min(0.2, 0.24) = 0.2
        /// mm.
        /// </summary>
        private const double maxSetbackFraction = 0.4;  // 40% of shorter segment

        // Flow scale bounds
        private const double FlowMin = 0.05;
        /// <summary>
        /// These bounds clamp globalFlow × channel scale for each segment. A Flow of 1.2 with a
        /// channel value of 5 gives 6, which is clamped to 5.0.
        /// </summary>
        private const double FlowMax = 5.0;

        // Canonical parameter keys
        private const string ExtruderTemperatureKey = "temperature.extruder";
        /// <summary>
        /// Bundles machine and process data into one settings object and defers to the settings
        /// constructor.
        /// </summary>
        public FdmProgramBuilder(FdmMachineData machine, FdmProcessData process)
            : this(new FdmSettingsData(machine, process))
        {
        }

        public FdmProgramBuilder(FdmSettingsData settings)
        {
            // A null settings argument is replaced by a fixed default set, so later code can read
            // _settings without null checks.
            _settings = settings ?? new FdmSettingsData(
                200.0, 100.0, 20.0,  // feedrate, safeZHeight, zHop
                0.0, 0.0, 0.0,        // minZHopHeight, maxZHopHeight, zAxisSpeed
                6.0, 1.75, 0.4,       // rapidSpeed, xyScale, nozzleDiameter
                0,                     // mode
                "ZHop", "ZHop",       // entryStrategy, exitStrategy
                1.0, 0.0,             // flow, extrusionTemperature
                true, true,           // sortCurves, allowFlipCurves
                1.0 / 7.0, 4.0,       // segmentLength, aebDeltaZ
                true,                 // aebIsovistPlusAllStar
                0.0, 0.0, 0.0, 0.0, null, null,  // retraction defaults + post lists
                true, true, default(EPosMode),
                0.0, 0.0, 30.0, 0.0, 0.0, 0.0, false
            );

            // Both tables have a "None" entry. The strategy lookups in Build index it directly as
            // their fallback for unrecognized names.
            _entryStrategies = new Dictionary<string, IEntryStrategy>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "ZHop", new ZHopEntryStrategy() },
                { "None", new PlungeEntryStrategy() }
            };

            _exitStrategies = new Dictionary<string, IExitStrategy>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "ZHop", new ZHopExitStrategy() },
                { "None", new NoExitStrategy() }
            };
        }

        /// <summary>
        /// Returns the angle between two directions in degrees. a·b is the cosine only for unit
        /// vectors, which is what the callers pass (unitTangents or vertex tangents). Perpendicular
        /// tangents give 90, a straight continuation gives 0, and a full reversal gives 180.
        /// </summary>
        private static double AngleBetweenDeg(Vector3d a, Vector3d b)
        {
            double dot = a * b;                  // Rhino: a * b = dot(a,b)
            // Rounding can push the dot product of unit vectors just past ±1, where Math.Acos
            // returns NaN. Clamping keeps the angle defined.
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            return Math.Acos(dot) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Formats a vector as (x,y,z) with three decimals, for log lines.
        /// </summary>
        private static string V3(Vector3d v) => $"({v.X:F3},{v.Y:F3},{v.Z:F3})";

        /// <summary>
        /// Logs, for one sample, the top-center offset computed from the previous effective height
        /// next to the one computed from the sample's own height. It also logs the Z offset
        /// actually used for the probe center. It only writes to the limited debug log and changes
        /// no state.
        /// </summary>
        private static void DebugTopCenter(string label, Point3d pos, Vector3d T,
                                           Vector3d X, Vector3d Y,
                                           double hEffPrior, double hEffCurr,
                                           Point3d centerUsed, double prevZ, double measuredH)
        {
            // Length of the tangent's XY component, logged to show how steep the path is at the
            // sample.
            double projXY = Math.Sqrt(T.X * T.X + T.Y * T.Y);
            double pitchPr = ExtrusionPitchPolicy.PitchOffsetMagnitude(T, hEffPrior);
            double pitchCu = ExtrusionPitchPolicy.PitchOffsetMagnitude(T, hEffCurr);
            double topMagPr = ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEffPrior);
            double topMagCu = ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEffCurr);

            // Predicted Z offset of the top center: the pitch offset plus half the effective
            // height, scaled by the frame's Y.Z. It is compared with topZ_used, the Z offset of
            // the probe center that was actually chosen.
            double topZ_from_aeb_pr = (pitchPr + 0.5 * hEffPrior) * Y.Z;
            double topZ_from_aeb_cu = (pitchCu + 0.5 * hEffCurr) * Y.Z;
            double topZ_used = centerUsed.Z - pos.Z;

            GlobalDebugger.LogLimited("HF_TOP",
                $"[HF] {label} posZ={pos.Z:F3} projXY={projXY:F3} YZ={Y.Z:F3} " +
                $"hEff(prior/curr)=({hEffPrior:F3}/{hEffCurr:F3}) " +
                $"pitch(pr/curr)=({pitchPr:F3}/{pitchCu:F3}) topMag(pr/curr)=({topMagPr:F3}/{topMagCu:F3}) " +
                $"topZ(AEB pr/curr)=({topZ_from_aeb_pr:F3}/{topZ_from_aeb_cu:F3}) topZ(used)={topZ_used:F3} " +
                $"centerZ={centerUsed.Z:F3} prevZ={prevZ:F3} h(measured)={measuredH:F3}",
                1000);
        }

        /// <summary>
        /// Loose toolpaths are built as one default operation, as the FDM Machine component did.
        /// </summary>
        public Program Build(List<ToolpathGoo> toolpaths, CancellationToken cancellationToken, IProgress<double> progress, double hfSnapshotTimeSeconds = -1.0)
        {
            // Cancellation is checked only before and after the whole build. Once the inner Build
            // starts it runs to completion, and progress jumps straight to 1.0.
            cancellationToken.ThrowIfCancellationRequested();
            // Loose toolpaths are wrapped in a single new OperationData. A null list becomes an
            // empty one, which the inner Build then processes like any other operation.
            var operation = new OperationData();
            operation.Toolpaths.AddRange(toolpaths ?? new List<ToolpathGoo>());
            var program = Build(new List<OperationGoo> { new OperationGoo(operation) }, hfSnapshotTimeSeconds);
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(1.0);
            return program;
        }

        /// <summary>
        /// Builds the full program. It scans for temperature needs, sizes and seeds the
        /// heightfield, emits initial setup, walks every operation and toolpath, then adds a final
        /// lift and cooldown. hfSnapshotTimeSeconds is only stored in _hfSnapshotTimeSec.
        /// </summary>
        public Program Build(List<OperationGoo> operations, double hfSnapshotTimeSeconds = -1.0)
        {
            // Per-build state is reset here, so repeated Build calls on one instance start from an
            // empty timeline and fresh debug lists. HeightfieldPointsDebug is replaced only at the
            // end of a successful walk.
            _hfSnapshotTimeSec = hfSnapshotTimeSeconds;
            _hfElapsedSec = 0.0;
            SamplePointsDebug = new List<Point3d>();
            SampleTimesDebug = new List<double>();
            SampleHeightsDebug = new List<double>();
            SampleAreasDebug = new List<double>();
            SampleIsCircularDebug = new List<int>();
            SampleKindsDebug = new List<string>();
            SampleIdsDebug = new List<int>();
            SamplePointsSimpleDebug = new List<Point3d>();
            SampleHeightsSimpleDebug = new List<double>();
            TripleProbePointsDebug = new List<(Point3d, Point3d, Point3d)>();

            // Profiling is reset and enabled for every build. __buildDump adds the total elapsed
            // ticks under Builder.BuildTotal and dumps the profile; each return path calls it with
            // a reason label.
            PerfProfiler.Reset();
            PerfProfiler.SetEnabled(true);
            long __buildStart = Stopwatch.GetTimestamp();
            Action<string> __buildDump = (reason) =>
            {
                long dt = Stopwatch.GetTimestamp() - __buildStart;
                PerfProfiler.Accumulate("Builder.BuildTotal", dt);
                PerfProfiler.Dump($"FDM Builder Profile [{reason}]", 100);
            };
            var program = new Program { Type = ToolpathType.FDM };
            // tempUsed decides whether the initial setup heats the bed and extruder. It becomes
            // true when an operation has no toolpaths and an EMode other than 4. It also becomes
            // true when any non-null toolpath's EMode (defaulting to its operation's EMode, then
            // 0) is not 4. Only content that is entirely mode 4 skips heating, and _settings.Mode
            // is not consulted in this scan.
            bool tempUsed = false;
            if (operations != null)
            {
                foreach (var opGoo in operations)
                {
                    var op = opGoo?.Value;
                    if (op == null) continue;
                    int opMode = BuilderUtils.GetValue(op.OverrideParameters, "EMode", 0);
                    var paths = op.Toolpaths;
                    if (paths == null || paths.Count == 0)
                    {
                        if (opMode == 4) continue; // travel-only op
                        tempUsed = true;
                        break;
                    }
                    foreach (var tpGoo in paths)
                    {
                        var tp = tpGoo?.Value;
                        if (tp == null) continue;
                        // The toolpath's own EMode takes precedence, and the operation's mode is
                        // the default when the toolpath has none.
                        int m = BuilderUtils.GetValue(tp.Parameters, "EMode", opMode);
                        if (m != 4)
                        {
                            tempUsed = true;
                            break;
                        }
                    }
                    if (tempUsed) break;
                }
            }

            // This check comes after the scan. An empty or null list returns a program that has
            // only a warning and no commands, after dumping the profile.
            if (operations == null || !operations.Any())
            {
                program.Warnings.Add("No operations provided to the builder.");
                __buildDump("no-operations");
                return program;
            }

            // Check for peak Z toolpath collision
            var programBBox = BoundingBox.Empty;
            // Union of the accurate bounding boxes of all toolpath geometry in all operations. It
            // stays BoundingBox.Empty (invalid) when no toolpath has geometry, which disables both
            // the Z check and heightfield initialization below.
            using (PerfProfiler.Scope("Builder.ComputeProgramBBox"))
            {
                foreach (var opGoo in operations)
                {
                    if (opGoo?.Value?.Toolpaths != null)
                    {
                        foreach (var tpGoo in opGoo.Value.Toolpaths)
                        {
                            if (tpGoo?.Value?.PathGeometry != null)
                            {
                                programBBox.Union(tpGoo.Value.PathGeometry.GetBoundingBox(accurate: true));
                            }
                        }
                    }
                }
            }
            // A positive MaxZHopHeight that lies below the highest geometry point by more than
            // 0.001 mm adds an error, but the build continues. A limit of 0 or less turns this
            // check off.
            if (_settings.MaxZHopHeight > 0 && programBBox.IsValid)
            {
                double peakZ = programBBox.Max.Z;
                if (peakZ > _settings.MaxZHopHeight + 0.001)
                {
                    program.Errors.Add($"Configured Max Z-Hop Height {_settings.MaxZHopHeight:F2} mm is below the toolpath peak Z {peakZ:F2} mm. Increase the limit to avoid travel collisions.");
                }
            }

            // Create a 2D heightfield covering the global XY bbox and specified Z span
            _heightfield = new FdmHeightfield();
            // Every build creates a heightfield, but only initializes it when geometry exists. The
            // box passed to Initialize is the program box padded in XY by four nozzle diameters on
            // each side (1.6 mm for a 0.4 mm nozzle). Its Z runs from 0 up to the program's peak
            // Z.
            if (programBBox.IsValid)
            {
                double nozzle = Math.Max(0.0, _settings.NozzleDiameter);
                double pad = 4.0 * nozzle;
                var htMin = new Point3d(programBBox.Min.X - pad, programBBox.Min.Y - pad, 0.0);
                var htMax = new Point3d(programBBox.Max.X + pad, programBBox.Max.Y + pad, programBBox.Max.Z);
                var htBBox = new BoundingBox(htMin, htMax);
                using (PerfProfiler.Scope("Builder.InitHeightfield"))
                {
                    _heightfield.Initialize(htBBox, _settings.HeightfieldResolution);
                }
                _heightfield.UseMaxOf4Sampling = _settings.HeightfieldSampleMaxOfFour;
            }

            // Seeds the heightfield from the first bed-mesh initializer flagged
            // ApplyToHeightfield. This happens before any toolpath is sampled, so the very first
            // probes already read the seeded surface.
            var bedMeshInitializer = FindBedMeshInitializer(operations);
            if (_heightfield != null && bedMeshInitializer != null && bedMeshInitializer.ApplyToHeightfield)
            {
                using (PerfProfiler.Scope("Builder.SeedBedMesh"))
                {
                    _heightfield.ApplyInitializer(bedMeshInitializer);
                }
            }

            // Add initial setup (no initial retraction — the final retract fully offsets the last unretract)
            program.AddCommand(new OperationStartCommand("Initial Setup"));

            // Heating is emitted only when some content extrudes and the setting is positive. Both
            // commands wait for the target, and the extruder also gets a fixed 10-second pause.
            if (tempUsed && _settings.BedTemperature > 0)
            {
                program.AddCommand(new SetBedTemperatureCommand(_settings.BedTemperature, "", waitForTarget: true));
            }

            if (tempUsed && _settings.ExtruderTemperature > 0)
            {
                program.AddCommand(new SetTemperatureCommand(_settings.ExtruderTemperature, "", waitForTarget: true));
                program.AddCommand(new PauseCommand(10.0, "Pause for extruder to heat up"));
            }

            program.AddCommand(new OperationEndCommand("Initial Setup"));

            // Track state between toolpaths
            Point3d lastToolpathEnd = Point3d.Unset;
            // First operation uses safe Z movement
            bool firstToolpathProcessed = false;
            Point3d safeZLocation = Point3d.Unset;

            // Retraction tracking across toolpaths
            bool retractionPending = false;
            // Retraction state carries across toolpaths. After an extruding toolpath retracts, its
            // amount, extra restart and unretract speed wait here until the next extruding
            // toolpath. Toolpaths that do not extrude leave this state untouched.
            double pendingRetraction = 0.0;
            double pendingRestart = 0.0;
            // The first unretract speed is UnretractionSpeed when positive, else RetractionSpeed.
            // Each later retraction replaces it with that toolpath's unretract speed.
            double pendingSpeed = (_settings.UnretractionSpeed > 0.0) ? _settings.UnretractionSpeed : _settings.RetractionSpeed;

            foreach (var opGoo in operations)
            {
                // Null operations are reported as errors and skipped without emitting commands.
                if (opGoo?.Value == null)
                {
                    program.Errors.Add("Skipping null operation.");
                    continue;
                }

                var operation = opGoo.Value;
                // Without a Name override, the fallback label uses the current command count, not
                // the operation's position. With 7 commands emitted so far, it reads "Operation
                // 7".
                var opName = BuilderUtils.GetValue(operation.OverrideParameters, "Name", $"Operation {program.Commands.Count}");

                program.AddCommand(new OperationStartCommand(opName));

                // Works on a new list, so the extension and sorting steps below do not reorder the
                // operation's own list.
                var toolpaths = (operation.Toolpaths ?? new List<ToolpathGoo>()).ToList();
                toolpaths = ToolpathExtensionUtils.ApplyToolpathExtensions(toolpaths, operation.OverrideParameters, _settings.ExtendAtStart, _settings.ExtendAtEnd);

                if (!toolpaths.Any())
                {
                    program.Warnings.Add($"Operation '{opName}': No toolpaths found. Skipping operation.");
                    continue;
                }

                // Sort toolpaths if enabled
                if (_settings.SortCurves && toolpaths.Count > 1)
                {
                    var curves = toolpaths.Select(tp => tp.Value?.PathGeometry).Where(c => c != null).ToList();
                    // Sorting runs only when every toolpath has geometry, because the sorter's
                    // OriginalIndex values must map one-to-one onto this list. Only OriginalIndex
                    // is read from each sorted segment, so toolpaths are reordered with their own
                    // geometry unchanged. A null result keeps the current order.
                    if (curves.Count == toolpaths.Count)
                    {
                        var sortedSegments = CurveSorter.SortCurves(curves, _settings.AllowFlipCurves, 4, 0.5, null);
                        if (sortedSegments != null)
                        {
                            var sortedToolpaths = new List<ToolpathGoo>();
                            foreach (var segment in sortedSegments)
                            {
                                sortedToolpaths.Add(toolpaths[segment.OriginalIndex]);
                            }
                            toolpaths = sortedToolpaths;
                        }
                    }
                }

                // For each toolpath the loop merges parameters, resolves offsets, travels and
                // enters, and builds the sampled data (which also stamps the heightfield). It then
                // emits the print command with retraction handling, exits, and advances the
                // timeline. Failures add an error and move on to the next toolpath.
                for (int toolpathIdx = 0; toolpathIdx < toolpaths.Count; toolpathIdx++)
                {
                    var currentToolpath = toolpaths[toolpathIdx];
                    if (currentToolpath?.Value == null)
                    {
                        program.Errors.Add($"Operation '{opName}': Skipping null toolpath.");
                        continue;
                    }

                    var toolpathData = currentToolpath.Value;

                    // Propagate toolpath-level errors and warnings to the program
                    if (toolpathData.Errors != null)
                    {
                        // Toolpath errors and warnings are copied with the operation name as a
                        // prefix. They do not stop the toolpath from being built.
                        foreach (var err in toolpathData.Errors)
                        {
                            program.Errors.Add($"Operation '{opName}' Toolpath: {err}");
                        }
                    }
                    if (toolpathData.Warnings != null)
                    {
                        foreach (var warn in toolpathData.Warnings)
                        {
                            program.Warnings.Add($"Operation '{opName}' Toolpath: {warn}");
                        }
                    }

                    // Settings-level defaults keyed case-insensitively. MergeParameters combines
                    // them with the toolpath's parameters and the operation overrides into
                    // mergedParams, which later steps annotate with offsets and derived arrays.
                    var globalParams = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
                    {
                        { "EMode", _settings.Mode },
                        { "Feedrate", _settings.Feedrate },
                        { "ZHop", _settings.ZHop },
                        { "MinZHopHeight", _settings.MinZHopHeight },
                        { "MaxZHopHeight", _settings.MaxZHopHeight },
                        { "ZAxisSpeed", _settings.ZAxisSpeed },
                        { "Entry", _settings.EntryStrategy },
                        { "Exit", _settings.ExitStrategy },
                        { "FdmRapidSpeed", _settings.RapidSpeed },
                        { "Retraction", _settings.RetractionAmount },
                        { "Retraction Extra Restart", _settings.RetractionExtraRestartAmount },
                        { "Retraction Speed", _settings.RetractionSpeed },
                        { "Unretraction Speed", _settings.UnretractionSpeed }
                    };

                    var mergedParams = BuilderUtils.MergeParameters(globalParams, toolpathData.Parameters, operation.OverrideParameters);
                    // The TCP offset comes from the first non-zero source, in this order: merged
                    // parameters, toolpath metadata, operation metadata, then the toolpath's raw
                    // parameters. A value may be a Vector3d or a GH_Vector; any other type counts
                    // as zero. A zero vector means "absent", so an explicit zero offset cannot
                    // override a non-zero one further down the list.
                    var tcpOffset = Vector3d.Zero;
                    if (mergedParams.TryGetValue("bedmesh.tcpOffset", out var tcpVal))
                    {
                        if (tcpVal is Vector3d v) tcpOffset = v;
                        else if (tcpVal is GH_Vector v2) tcpOffset = v2.Value;
                    }
                    if (IsNearZero(tcpOffset))
                    {
                        var operationTcpOffset = ExtractMetadataVector(toolpathData.Metadata, "bedmesh.tcpOffset");
                        if (!IsNearZero(operationTcpOffset)) tcpOffset = operationTcpOffset;
                    }
                    if (IsNearZero(tcpOffset))
                    {
                        var operationTcpOffset = ExtractMetadataVector(operation.Metadata, "bedmesh.tcpOffset");
                        if (!IsNearZero(operationTcpOffset)) tcpOffset = operationTcpOffset;
                    }
                    if (IsNearZero(tcpOffset) && toolpathData.Parameters != null && toolpathData.Parameters.TryGetValue("bedmesh.tcpOffset", out var tcpParam))
                    {
                        if (tcpParam is Vector3d v) tcpOffset = v;
                        else if (tcpParam is GH_Vector v2) tcpOffset = v2.Value;
                    }
                    // The sensor offset is taken from toolpath metadata, then operation metadata,
                    // and is zero if neither has one.
                    var sensorOffset = ExtractMetadataVector(toolpathData.Metadata, "bedmesh.sensorOffset");
                    if (IsNearZero(sensorOffset))
                    {
                        sensorOffset = ExtractMetadataVector(operation.Metadata, "bedmesh.sensorOffset");
                    }
                    // Both resolved offsets are written back, so every consumer of mergedParams
                    // sees the same values, or zero when none was found.
                    mergedParams["bedmesh.tcpOffset"] = tcpOffset;
                    mergedParams["bedmesh.sensorOffset"] = sensorOffset;

                    int mode = BuilderUtils.GetValue(mergedParams, "EMode", 0);
                    // NaN as the default marks the key as absent. Any numeric temperature
                    // override, including 0, therefore counts as present.
                    double tempVal = BuilderUtils.GetValue(mergedParams, ExtruderTemperatureKey, double.NaN);
                    bool hasTempOverride = !double.IsNaN(tempVal);

                    program.AddCommand(new ToolpathStartCommand(mergedParams));

                    // Add safe Z movement at the beginning of the first toolpath
                    var curveForSafeZ = toolpathData.PathGeometry?.DuplicateCurve();
                    // Only the first toolpath with a valid curve and start point gets the initial
                    // rapid. It moves from an unknown position (Point3d.Unset) to SafeClearance
                    // above the path start, and that point then becomes the origin for the first
                    // travel.
                    if (!firstToolpathProcessed && curveForSafeZ != null && curveForSafeZ.IsValid)
                    {
                        Point3d startPt = curveForSafeZ.PointAtStart;
                        if (startPt.IsValid)
                        {
                            safeZLocation = new Point3d(
                                startPt.X,
                                startPt.Y,
                                startPt.Z + _settings.SafeClearance
                            );
                            // First move from origin to safe Z location (no extrusion)
                            program.AddCommand(new RapidMoveCommand(
                                Point3d.Unset,
                                safeZLocation, 0.0, _settings.RapidSpeed, 0, "Initial Safe Move"));
                            lastToolpathEnd = safeZLocation; // Set starting point for next toolpath travel planning
                            firstToolpathProcessed = true;
                        }
                    }

                    // CommandsPre is expanded and, if non-empty, inserted before the temperature
                    // override and any travel moves.
                    if (mergedParams.TryGetValue("CommandsPre", out var commandsPreObj))
                    {
                        var cmdsPre = CommandUtils.Expand(commandsPreObj);
                        if (cmdsPre.Count > 0)
                        {
                            GlobalDebugger.Log($"[FDM Cmd] Pre count={cmdsPre.Count}");
                            program.AddCommands(cmdsPre);
                        }
                    }

                    if (hasTempOverride)
                    {
                        // The override is skipped only when the command directly before it is
                        // already a SetTemperatureCommand at the same value (within 1e-6), for
                        // example when CommandsPre ended with that setpoint.
                        var lastTemp = program.Commands.Count > 0 ? program.Commands[program.Commands.Count - 1] as SetTemperatureCommand : null;
                        if (lastTemp == null || Math.Abs(lastTemp.Temperature - tempVal) >= 1e-6)
                        {
                            program.AddCommand(new SetTemperatureCommand(tempVal, "Extruder Temp Modulator", waitForTarget: true));
                        }
                    }

                    // A missing or invalid curve skips everything from entry onward for this
                    // toolpath.
                    if (curveForSafeZ == null || !curveForSafeZ.IsValid)
                    {
                        program.Errors.Add($"Operation '{opName}': Toolpath has invalid geometry.");
                        continue;
                    }

                    string entryType = BuilderUtils.GetValue(mergedParams, "Entry", "ZHop");
                    // Unknown strategy names fall back to the "None" entries, which are
                    // PlungeEntryStrategy and NoExitStrategy.
                    var entryStrategy = _entryStrategies.ContainsKey(entryType) ? _entryStrategies[entryType] : _entryStrategies["None"];
                    string exitType = BuilderUtils.GetValue(mergedParams, "Exit", "ZHop");
                    var exitStrategy = _exitStrategies.ContainsKey(exitType) ? _exitStrategies[exitType] : _exitStrategies["None"];

                    var startPos = curveForSafeZ.PointAtStart;
                    var startTangent = curveForSafeZ.TangentAtStart;
                    var endPos = curveForSafeZ.PointAtEnd;
                    var endTangent = curveForSafeZ.TangentAtEnd;

                    // The entry strategy maps the path start and tangent to the point where the
                    // travel move ends.
                    var entryPos = entryStrategy.GetEntryPoint(startPos, startTangent, mergedParams);

                    // Inside an operation, travel starts at the previous toolpath's departure
                    // point. That point is recomputed from the previous toolpath's own merged
                    // parameters and exit strategy. The first toolpath of an operation, or one
                    // after a toolpath with invalid geometry, uses lastToolpathEnd instead.
                    if (toolpathIdx > 0 && toolpaths[toolpathIdx - 1]?.Value?.PathGeometry?.IsValid == true)
                    {
                        var prevToolpathData = toolpaths[toolpathIdx - 1].Value;
                        var prevMergedParams = BuilderUtils.MergeParameters(globalParams, prevToolpathData.Parameters, operation.OverrideParameters);
                        string prevExitType = BuilderUtils.GetValue(prevMergedParams, "Exit", "ZHop");
                        var prevExitStrategy = _exitStrategies.ContainsKey(prevExitType) ? _exitStrategies[prevExitType] : _exitStrategies["None"];

                        var departurePos = prevExitStrategy.GetDeparturePoint(prevToolpathData.PathGeometry.PointAtEnd, prevToolpathData.PathGeometry.TangentAtEnd, prevMergedParams);
                        // When the departure point is within 1e-6 of the entry, no travel move is
                        // emitted.
                        if (departurePos.DistanceTo(entryPos) > 1e-6)
                        {
                            program.AddCommand(new RapidMoveCommand(departurePos, entryPos, 0.0, _settings.RapidSpeed, 0, "Travel"));
                        }
                    }
                    else if (!lastToolpathEnd.IsValid || lastToolpathEnd.DistanceTo(entryPos) > 1e-6)
                    {
                        // An Unset lastToolpathEnd (no initial clearance move yet) always produces
                        // this travel, starting from an unknown position. After the initial rapid,
                        // this is the move from that clearance point down to the entry.
                        program.AddCommand(new RapidMoveCommand(lastToolpathEnd, entryPos, 0.0, _settings.RapidSpeed, 0, "Travel to first point"));
                    }

                    program.Commands.AddRange(entryStrategy.GenerateCommands(startPos, startTangent, mergedParams, 0));

                    // Samples the curve against the heightfield and stamps the bead into it. Each
                    // call therefore changes the heightfield, and toolpath order affects the
                    // heights measured later.
                    var smoothedData = BuildToolpathData(curveForSafeZ, mergedParams, mode, toolpathData);

                    if (smoothedData == null)
                    {
                        program.Errors.Add($"Operation '{opName}': Failed to build toolpath data.");
                        continue;
                    }

                    // Set when some samples fell below the minimum layer height and the toolpath's
                    // total volume came out at 1e-9 or less.
                    if (smoothedData.DegenerateSuppressedEntireToolpath)
                    {
                        string shortLabel = $"Toolpath {toolpathIdx + 1}";
                        int suppressed = Math.Max(0, smoothedData.DegenerateSuppressedSampleCount);
                        string countStr = suppressed == 1 ? "1 sample" : $"{suppressed} samples";
                        program.Warnings.Add(
                            $"Operation '{opName}' Toolpath '{shortLabel}': All extrusion suppressed by degenerate height detection " +
                            $"({countStr} below minimum layer height).");
                    }

                    // The print command carries the unrefined polyline. Setbacks, corner arcs and
                    // per-sample data travel through mergedParams as PathElements and
                    // SampleBuffer.
                    var polyToolpath = new PolylineCurve(smoothedData.OriginalPolyline);

                    // The per-segment arrays are indexed by original polyline segment, so
                    // SegmentLengths, SegmentFeedrates, SegmentVolumes and SegmentFlowScales line
                    // up with polyToolpath's segments.
                    mergedParams["SegmentFeedrates"] = smoothedData.SegmentFeedrates;
                    mergedParams["SegmentLengths"] = smoothedData.SegmentLengths;
                    double[] segVolumes = smoothedData.SegmentVolumes ?? Array.Empty<double>();
                    mergedParams["SegmentVolumes"] = segVolumes;
                    if (smoothedData.SegmentFlowScales != null)
                    {
                        mergedParams["SegmentFlowScales"] = smoothedData.SegmentFlowScales;
                    }
                    // The toolpath's "Extruder Temperature" channel is passed on as
                    // SegmentTemperatures.
                    if (toolpathData.SegmentChannels != null && toolpathData.SegmentChannels.TryGetValue("Extruder Temperature", out var segTemp))
                    {
                        mergedParams["SegmentTemperatures"] = segTemp;
                    }

                    // Total extrusion volume for this toolpath
                    double totalVolume = segVolumes.Sum();
                    mergedParams["TotalExtrusionVolume"] = totalVolume;

                    mergedParams["PathElements"] = smoothedData.VizPathElements;
                    mergedParams["SampleBuffer"] = smoothedData.SampleBuffer;

                    // Retraction/unretraction between toolpaths
                    bool isExtruding = (mode != 4) && (totalVolume > 1e-9);

                    // Retraction settings fall back in a chain. A negative retraction becomes 0, a
                    // non-positive retract speed becomes the settings speed, a non-positive
                    // unretract speed becomes the retract speed, and a negative extra restart
                    // becomes 0. isExtruding requires a non-travel mode and more than 1e-9 of
                    // volume, so a fully suppressed toolpath neither unretracts nor retracts.
                    double tpRetraction = Math.Max(0.0, BuilderUtils.GetValue<double>(mergedParams, "Retraction", 0.0));
                    double tpRetractSpeed = BuilderUtils.GetValue<double>(mergedParams, "Retraction Speed", _settings.RetractionSpeed);
                    if (tpRetractSpeed <= 0.0) tpRetractSpeed = _settings.RetractionSpeed;
                    double tpUnretractSpeed = BuilderUtils.GetValue<double>(mergedParams, "Unretraction Speed", _settings.UnretractionSpeed);
                    if (tpUnretractSpeed <= 0.0) tpUnretractSpeed = tpRetractSpeed;
                    double extraRestart = BuilderUtils.GetValue<double>(mergedParams, "Retraction Extra Restart", _settings.RetractionExtraRestartAmount);
                    if (extraRestart < 0.0) extraRestart = 0.0;

                    // Unretract before extrusion
                    if (isExtruding && retractionPending)
                    {
                        // Before this toolpath prints, the pending amount is restored along with
                        // the extra restart: 0.8 retracted with 0.05 extra gives an unretract of
                        // +0.85. The speed captured at retraction wins, then this toolpath's
                        // unretract speed, then its retract speed.
                        double amount = pendingRetraction + pendingRestart;
                        if (amount > 0.0)
                        {
                            double speed = (pendingSpeed > 0.0) ? pendingSpeed : tpUnretractSpeed;
                            if (speed <= 0.0) speed = tpRetractSpeed;
                            program.AddCommand(new ExtruderMoveCommand(amount, speed, "Unretract"));
                        }
                        retractionPending = false;
                        pendingRetraction = 0.0;
                        pendingRestart = 0.0;
                    }

                    // Record retraction setting for visualization
                    mergedParams["Retraction"] = tpRetraction;

                    // Per-toolpath extruder temperature: insert SetTemperatureCommand before this toolpath
                    if (mergedParams.TryGetValue("Extruder Temperature", out var perPathExtTempObj) && perPathExtTempObj is double perPathExtTemp)
                    {
                        // Only a value boxed as double and above zero emits the command. Other
                        // numeric types and 0 are ignored.
                        if (perPathExtTemp > 0.0)
                        {
                            program.AddCommand(new SetTemperatureCommand(perPathExtTemp, "Per-Toolpath Extruder Temp", waitForTarget: true));
                        }
                    }

                    // Per-toolpath bed temperature: insert SetBedTemperatureCommand before this toolpath
                    if (mergedParams.TryGetValue("Bed Temperature", out var perPathBedTempObj) && perPathBedTempObj is double perPathBedTemp)
                    {
                        // Bed temperature follows the same rule: only a positive double emits a
                        // command.
                        if (perPathBedTemp > 0.0)
                        {
                            program.AddCommand(new SetBedTemperatureCommand(perPathBedTemp, "Per-Toolpath Bed Temp", waitForTarget: true));
                        }
                    }

                    program.AddCommand(new ToolpathCommand(polyToolpath, mergedParams, 0, "Print Toolpath"));

                    // Schedule retraction after this extruding toolpath
                    if (isExtruding && tpRetraction > 1e-9)
                    {
                        // A negative extruder move retracts, placed after the print command and
                        // before the exit moves. The state needed to undo it is kept until the
                        // next extruding toolpath.
                        program.AddCommand(new ExtruderMoveCommand(-tpRetraction, tpRetractSpeed, "Retract"));
                        retractionPending = true;
                        pendingRetraction = tpRetraction;
                        pendingRestart = extraRestart;
                        pendingSpeed = tpUnretractSpeed;
                    }
                    else if (isExtruding)
                    {
                        // Without retraction, nothing stays pending after this toolpath, and its
                        // unretract speed is kept as the fallback speed.
                        retractionPending = false;
                        pendingRetraction = 0.0;
                        pendingRestart = 0.0;
                        pendingSpeed = tpUnretractSpeed;
                    }

                    // Exit commands follow the retraction, and the exit's departure point becomes
                    // the start of the next travel.
                    var exitPoints = exitStrategy.GenerateCommands(endPos, endTangent, mergedParams, 0);
                    program.Commands.AddRange(exitPoints);

                    lastToolpathEnd = exitStrategy.GetDeparturePoint(endPos, endTangent, mergedParams);

                    program.AddCommand(new ToolpathEndCommand());

                    // Post-commands are placed after ToolpathEndCommand, outside the toolpath's
                    // own start/end pair.
                    if (mergedParams.TryGetValue("CommandsPost", out var commandsPostObj))
                    {
                        var cmdsPost = CommandUtils.Expand(commandsPostObj);
                        if (cmdsPost.Count > 0)
                        {
                            GlobalDebugger.Log($"[FDM Cmd] Post count={cmdsPost.Count}");
                            program.AddCommands(cmdsPost);
                        }
                    }

                    // Advances the timeline that seeds the next toolpath's predicted stamp times
                    // by the summed segment length divided by the merged Feedrate (default 100).
                    double eFeedMm = BuilderUtils.GetValue(mergedParams, "Feedrate", 100.0);
                    double pathLen = smoothedData.SegmentLengths.Sum();
                    _hfElapsedSec += pathLen / eFeedMm;
                }
                program.AddCommand(new OperationEndCommand(opName));
            }



            // With no usable toolpath, no initial clearance move was made, so the final lift and
            // teardown are skipped.
            if (!firstToolpathProcessed)
            {
                program.Warnings.Add("No valid toolpaths found in any operation.");
                __buildDump("no-valid-toolpaths");
                return program;
            }

            // Add final retraction to safe Z
            if (lastToolpathEnd.IsValid)
            {
                // The final lift rises SafeClearance straight above the last departure point and
                // moves at ZAxisSpeed rather than RapidSpeed.
                var finalSafeZ = new Point3d(
                    lastToolpathEnd.X,
                    lastToolpathEnd.Y,
                    lastToolpathEnd.Z + _settings.SafeClearance
                );
                program.AddCommand(new RapidMoveCommand(
                    lastToolpathEnd,
                    finalSafeZ, 0.0, _settings.ZAxisSpeed, 0, "Final Retract"));
            }

            // FINAL TEARDOWN: Cool down hardware before ending program
            bool hasTemp = program.Commands.OfType<SetTemperatureCommand>().Any(cmd => cmd.Temperature > 0);
            bool hasBedTemp = program.Commands.OfType<SetBedTemperatureCommand>().Any(cmd => cmd.Temperature > 0);

            // Cooldown commands are added only when the program set a positive temperature
            // anywhere, and they do not wait for the target.
            program.AddCommand(new OperationStartCommand("Final Teardown"));
            if (hasTemp)
            {
                program.AddCommand(new SetTemperatureCommand(0.0, "", waitForTarget: false));
            }
            if (hasBedTemp)
            {
                program.AddCommand(new SetBedTemperatureCommand(0.0, "", waitForTarget: false));
            }
            program.AddCommand(new OperationEndCommand("Final Teardown"));

            // Snapshot heightfield points for debug visualization
            if (_heightfield != null)
            {
                // Debug snapshot for visualization. If the export throws, the snapshot is set to
                // null instead of failing the build.
                try { HeightfieldPointsDebug = _heightfield.ToPointList(); }
                catch { HeightfieldPointsDebug = null; }
            }

            __buildDump("ok");
            return program;
        }

        /// <summary>
        /// Converts one toolpath curve into sampled bead data. It resamples the curve to a polyline
        /// and walks each segment, emitting samples at the path start, along the segment, and at
        /// each vertex as a miter, a fillet or a plain vertex. It then computes per-segment
        /// feedrates and volumes. Returns null when the polyline has fewer than two points or any
        /// zero-length segment.
        /// </summary>
        private FdmToolpathData BuildToolpathData(Curve sourceCurve, Dictionary<string, object> mergedParams, int mode, ToolpathData currentToolpath)
        {
            // --- Get parameters ---
            double nominalL = currentToolpath?.SegmentLength ?? 0.3;
            // Target spacing comes from the toolpath's SegmentLength, defaulting to 0.3 when it is
            // missing or non-positive. A positive "Segment Length" parameter overrides it.
            if (nominalL <= 1e-6) nominalL = 0.3;

            double overrideL = BuilderUtils.GetValue(mergedParams, "Segment Length", nominalL);
            double targetSegL = (overrideL > 1e-6) ? overrideL : nominalL;

            // --- 1. Geometry Phase ---
            Polyline straightPolyline = null;
            using (PerfProfiler.Scope("Builder.ProcessCurve"))
            {
                // A polyline cached for this length is reused. Otherwise the curve is processed
                // and the result is cached on the toolpath, so later builds skip resampling.
                if (currentToolpath != null) straightPolyline = currentToolpath.GetCachedPolyline(targetSegL);

                if (straightPolyline == null || straightPolyline.Count < 2)
                {
                    if (sourceCurve != null)
                    {
                        straightPolyline = FdmToolpathProcessor.Process(sourceCurve, targetSegL);
                        if (currentToolpath != null) currentToolpath.SetCachedPolyline(straightPolyline);
                    }
                }
            }

            if (straightPolyline == null || straightPolyline.Count < 2) return null;

            // Save original polyline before any modifications
            var originalPolyline = new Polyline(straightPolyline);

            // n vertices give n-1 segments. The per-segment arrays below are indexed by segment,
            // the per-vertex arrays by vertex.
            int n = straightPolyline.Count;

            // --- 2. Velocity & Tangent Phase ---
            int numSegments = n - 1;
            Vector3d[] unitTangents = new Vector3d[numSegments];
            double[] segmentLengths = new double[numSegments];

            // Arc parameterization of polyline
            double[] arc = new double[n];

            // Vertex tangents (average of adjacent unit segment tangents)
            var vertexTangents = new Vector3d[n];

            using (PerfProfiler.Scope("AEB.Tangents"))
            {
                double sAcc = 0.0;
                // Computes unit tangents, lengths and cumulative arc length; segment lengths 1 and
                // 2 give arc = {0, 1, 3}. A segment of length 1e-12 or less has no direction, so
                // the whole toolpath is abandoned with null.
                for (int i = 0; i < numSegments; i++)
                {
                    var d = straightPolyline[i + 1] - straightPolyline[i];
                    double len = d.Length;
                    if (len <= 1e-12) return null;

                    unitTangents[i] = d / len;
                    segmentLengths[i] = len;

                    arc[i] = sAcc;
                    sAcc += len;
                }
                arc[n - 1] = sAcc;

                // Interior vertex tangents average the two adjacent unit tangents. For a full
                // reversal the sum is zero, Unitize fails, and the incoming tangent is used
                // instead. The end vertices take the tangent of their only segment.
                vertexTangents[0] = unitTangents[0];
                for (int i = 1; i < n - 1; i++)
                {
                    var t = unitTangents[i - 1] + unitTangents[i];
                    if (!t.Unitize()) t = unitTangents[i - 1];
                    vertexTangents[i] = t;
                }
                vertexTangents[n - 1] = unitTangents[numSegments - 1];
            }

            var samples = new List<Sample>();
            var pathElements = new List<PathElement>();
            // refinedPolyline collects the sampled positions (start, interior points, vertices or
            // IN setback points) for visualization.
            var refinedPolyline = new Polyline();   // we rebuild positions as we go

            // Pending stamp queue for policy-based application
            var pendingStamps = new List<PendingStamp>();

            // Distance consumed so far along the refined path (stamp position)
            double sArcAccumulator = 0.0;
            // lastStampIndex is the sample where the next segment's span begins. After a fillet,
            // it is the OUT sample past the vertex.
            int lastStampIndex = -1;        // index of last appended sample (for pathElements)


            // --- 3. Segment & Corner Processing ---
            refinedPolyline.Add(straightPolyline[0]);
            // Stamp times are predicted as s_samp + distance / (Feedrate / 60). With Feedrate 1200
            // the speed is 20 mm/s, so a sample 10 mm along is due 0.5 s after this toolpath's
            // start on the timeline.
            double s_samp = _hfElapsedSec; // use the continuous value
            double FParam = BuilderUtils.GetValue(mergedParams, "Feedrate", 100.0);
            double feedMmPerSec = (FParam / 60.0);

            // Previous sample frame and effective height
            bool havePrevZ = false;
            // prevXDir and prevYDir carry the last sample's frame into CanonicalFrame for the next
            // sample, and meanHFilt holds the last effective height. Probe centers use this
            // previous height, while stamp centers use each sample's own height.
            Vector3d prevYDir = Vector3d.Unset;
            Vector3d prevXDir = Vector3d.Unset;
            // Starting at 0 means the first probe center is offset as if the bead had no height.
            double meanHFilt = 0.0;  // will be set from first sample below

            // Auto-mode area memory and degenerate height tracking
            double lastValidAutoArea = double.NaN;
            // Remembers the most recent positive area in modes 1 and 2. It is reused when a
            // sample's height exceeds the maximum.
            bool hasLastValidAutoArea = false;
            bool degenerateSuppressedAny = false;
            // Counts samples whose measured height fell below the minimum. The caller warns when
            // these left the whole toolpath without volume.
            int degenerateSuppressedSampleCount = 0;

            // Helpers
            Sample EnforceHeightBoundsAndArea(Sample s, int modeLocal, string label)
            {
                // Mode e (index 3): height and width provided explicitly, so ignore auto-clamping.
                if (modeLocal == 3)
                {
                    // Mode 3 ignores the measured height. The sample's height becomes the fixed "E
                    // height", and its area comes from the fixed width and height.
                    s.LayerHeight = BuilderUtils.GetValue(mergedParams, "E height", 0.2);
                    s.ExtrusionArea = ComputeArea(s.LayerHeight, modeLocal, mergedParams);
                    return s;
                }

                // In every other mode, the measured height is checked against MinLayerHeightMm and
                // MaxLayerHeightMm. maxH is kept at least 1e-6 above minH, so the range is never
                // empty.
                bool isAutoModeLocal = (modeLocal == 1 || modeLocal == 2);
                double minH = Math.Max(0.0, _settings.MinLayerHeightMm);
                double maxH = Math.Max(minH + 1e-6, _settings.MaxLayerHeightMm);
                double rawH = s.LayerHeight;

                // Below the minimum, the sample keeps its measured height but gets zero area, so
                // its width computes to 0. The counter feeds the degenerate warning.
                if (rawH < minH)
                {
                    degenerateSuppressedAny = true;
                    degenerateSuppressedSampleCount++;
                    s.ExtrusionArea = 0.0;
                    return s;
                }
                else if (rawH > maxH)
                {
                    // Clamp geometric height to max; keep area if auto mode.
                    s.LayerHeight = maxH;
                    // In modes 1 and 2 the area is the last valid one when available, otherwise it
                    // is computed at the clamped height. The profile is forced circular, so
                    // ComputeWidth derives the width from area alone. With max 0.3 and a
                    // remembered area of 0.08, the sample keeps 0.08 instead of following the
                    // taller measurement.
                    if (isAutoModeLocal)
                    {
                        double area = (hasLastValidAutoArea && lastValidAutoArea > 0) ? lastValidAutoArea : ComputeArea(s.LayerHeight, modeLocal, mergedParams);
                        s.ExtrusionArea = area;
                        s.IsCircular = true; // force circular profile to preserve area
                        if (area > 0)
                        {
                            lastValidAutoArea = area;
                            hasLastValidAutoArea = true;
                        }
                        GlobalDebugger.LogLimited(
                            "AUTO_CLAMP",
                            $"[FDM] Auto mode height {rawH:F3} mm > max {maxH:F3} mm at {label}. Reusing area {area:F4} mm^2 and forcing circular profile.",
                            2000);
                    }
                    else
                    {
                        // For non-auto modes, keep provided area but clamp height for stamping.
                        if (!isAutoModeLocal && s.ExtrusionArea <= 0.0)
                        {
                            // Other modes keep a positive incoming area and compute one at the
                            // clamped height only when none is set.
                            s.ExtrusionArea = ComputeArea(s.LayerHeight, modeLocal, mergedParams);
                        }
                    }
                    return s;
                }
                else
                {
                    // Height within bounds: recompute area for auto modes to follow new heights.
                    s.ExtrusionArea = ComputeArea(s.LayerHeight, modeLocal, mergedParams);
                    // Within range, every mode's area is recomputed from the height. For mode 0
                    // that yields the fixed cross-section, and for mode 4 it yields zero.
                    if (isAutoModeLocal && s.ExtrusionArea > 0)
                    {
                        lastValidAutoArea = s.ExtrusionArea;
                        hasLastValidAutoArea = true;
                    }
                }
                return s;
            }

            // Pre-calculate flow scales
            double globalFlow = BuilderUtils.GetValue(mergedParams, "Flow", 1.0);
            // Each segment's flow scale is the global "Flow" times an optional per-segment channel
            // value, clamped to [FlowMin, FlowMax]. Missing entries, indices past the channel's
            // end, and non-positive entries count as 1.
            var segFlowScales = new double[numSegments];

            // Extract per-segment channels
            double[] flowChannel = null;
            double[] feedChannel = null;

            // Flow channel names are tried in the order "flow.scale", "FlowScale", "Flow", and the
            // first one present wins.
            if (currentToolpath.SegmentChannels != null)
            {
                currentToolpath.SegmentChannels.TryGetValue("Feedrate", out feedChannel);

                // Try explicit "flow.scale" alias first (w/ dot), then fallbacks
                if (!currentToolpath.SegmentChannels.TryGetValue("flow.scale", out flowChannel))
                    if (!currentToolpath.SegmentChannels.TryGetValue("FlowScale", out flowChannel))
                        currentToolpath.SegmentChannels.TryGetValue("Flow", out flowChannel);
            }

            for (int i = 0; i < numSegments; i++)
            {
                double s = 1.0;
                if (flowChannel != null && i < flowChannel.Length && flowChannel[i] > 0.0)
                {
                    s = flowChannel[i];
                }
                segFlowScales[i] = Math.Max(FlowMin, Math.Min(FlowMax, globalFlow * s));
            }

            int i_seg = 0;
            int lastIdx = -1;
            // Each pass handles one original segment i_seg and advances it by exactly one,
            // choosing a branch by the turn at the segment's end vertex. A turn of 7.5 degrees or
            // less gives a miter sample at the vertex. A sharper turn gives a fillet when its
            // setback is positive, or a plain vertex sample when the setback is zero. The last
            // segment has phi forced to 180 with both flags false, so it ends with a plain end
            // sample.
            while (i_seg < numSegments)
            {
                var P0 = straightPolyline[i_seg];           // OG segment start
                var P1 = straightPolyline[i_seg + 1];           // OG segment end

                double segL = segmentLengths[i_seg];              // In mm
                var T = unitTangents[i_seg];

                // Intermediate vertex turn angle (degrees)
                double phi = (i_seg < numSegments - 1)
                             ? AngleBetweenDeg(unitTangents[i_seg], unitTangents[i_seg + 1])
                             : 180.0;
                const double roundMinDeg = 7.5;          // turns above this are treated as corners

                bool acute = (i_seg < numSegments - 1) && (phi > roundMinDeg);
                bool nearZero = (i_seg < numSegments - 1) && (phi <= roundMinDeg);

                // Total setback along original direction
                double setbackTotal = 0.0;  // Total corner setback along a single segment

                // Compute setbacks for corners
                if (acute)
                {
                    // Round fillet: setback scaled from the deposited width probed at the vertex
                    var TnextProbe = vertexTangents[i_seg + 1];
                    // The setback is sized from a probe at the vertex along the vertex tangent.
                    // The probe's raw measured height (not deprojected, not bounded, no flow
                    // scale) gives an area and a width. In mode 1, when "E width" is no greater
                    // than that height, the width is inverted as a circle, matching ComputeArea's
                    // circular case.
                    ExtrusionPitchPolicy.CanonicalFrame(TnextProbe, havePrevZ, prevXDir, prevYDir, out var Xd1, out var Yd1);
                    var probeV = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(TnextProbe, meanHFilt) * Yd1;
                    var tmpSample = new Sample { Position = P1, Tangent = TnextProbe };
                    Sample probeSample = ApplyTripleSamplingAt(tmpSample, TnextProbe, sArcAccumulator + segL, probeV);
                    double probeA = ComputeArea(probeSample.LayerHeight, mode, mergedParams);
                    bool isEWidthMode = (mode == 1 && BuilderUtils.GetValue(mergedParams, "E width", 0.4) <= probeSample.LayerHeight);
                    double probeW = ComputeWidth(probeA, probeSample.LayerHeight, isEWidthMode);
                    // When the probe's area is zero (mode 4, or a zero measured height in modes 1
                    // and 2), width and setback are zero and the vertex goes to the plain-vertex
                    // branch.
                    setbackTotal = Math.Min(cornerSetback * probeW, maxSetbackFraction * Math.Min(segmentLengths[i_seg], segmentLengths[i_seg + 1]));
                    GlobalDebugger.Log($"[FdmBuilder] Corner {i_seg + 1}: w={probeW:F3}, setback={setbackTotal:F3}");
                }

                // Only the first segment creates a sample at the path start. Later segments begin
                // from the last sample of the previous pass, which after a fillet is the OUT
                // sample past the vertex rather than the vertex itself.
                if (i_seg == 0)
                {
                    // First sample: seed ʜ and enforce sample on the path start
                    var ts0 = new Sample { Position = P0, Tangent = T };
                    ExtrusionPitchPolicy.CanonicalFrame(T, havePrevZ, prevXDir, prevYDir, out var X0_halo, out var Y0_halo);
                    var topCenter = P0 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, meanHFilt) * Y0_halo;
                    // Every sample goes through the same steps. It builds a frame from the tangent
                    // and the previous frame, then probes at a top center offset by the previous
                    // effective height. It deprojects the measured vertical height onto the
                    // profile axis, enforces bounds and area, and applies the segment's flow
                    // scale. Finally it recomputes the effective height and the stamp center from
                    // the new area.
                    Sample ts = ApplyTripleSamplingAt(ts0, T, sArcAccumulator, topCenter);
                    double rawH = ts.LayerHeight;
                    ts.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts.LayerHeight, Y0_halo);
                    GlobalDebugger.LogLimited("HF", $"[HF] START deproj yz={Math.Abs(Y0_halo.Z):F3} hVert={rawH:F3} -> hGeom={ts.LayerHeight:F3}");
                    ts = EnforceHeightBoundsAndArea(ts, mode, "START");
                    ts.ExtrusionArea = Math.Max(0.0, ts.ExtrusionArea * segFlowScales[0]);
                    DebugCheckWidth("START", ts, mode, mergedParams);

                    double hEff0 = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts.ExtrusionArea, ts.LayerHeight, ts.Tangent);
                    var v0 = P0 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEff0) * Y0_halo;
                    DebugTopCenter("START", P0, T, X0_halo, Y0_halo, meanHFilt, hEff0, topCenter, _heightfield?.GetZAtPoint(topCenter) ?? 0.0, ts.LayerHeight);

                    // The frame and effective height are carried forward, so the next sample's
                    // probe center builds on this one.
                    prevXDir = X0_halo; prevYDir = Y0_halo; havePrevZ = true; meanHFilt = hEff0;
                    lastIdx = samples.Count;
                    samples.Add(ts);
                    // Each sample is queued for stamping at once. The policy flush may then write
                    // the oldest pending pair into the heightfield.
                    EnqueueStamp(pendingStamps, ts, v0, sArcAccumulator, s_samp, feedMmPerSec, "START");
                    FlushByPolicy(pendingStamps, sArcAccumulator, ts);
                }
                else
                {
                    lastIdx = lastStampIndex;
                }

                // Sample internal segment points
                var idxSegment = new List<int>();
                var vSegment = new List<Point3d>();
                // The segment's span ends at the vertex, or at the setback point before it when
                // the vertex is filleted.
                var McornerEnd = P1;

                if (acute)
                {
                    McornerEnd = P1 - setbackTotal * T;
                }
                // Interior points lie on the straight line from the last emitted sample to that
                // end. After a fillet, this line starts at the OUT point rather than at the
                // segment's own start.
                var McDif = McornerEnd - samples[lastIdx].Position;
                var len_McDif = McDif.Length;

                // Sample internal segment points
                if (len_McDif > _settings.MeshingResolutionMm)
                {
                    // The span is split into round(length / MeshingResolutionMm) parts, at least
                    // one, and only the interior division points are sampled. A 1.0 mm span at
                    // 0.25 mm resolution gives four parts, sampled at 0.25, 0.5 and 0.75 of the
                    // way. Spans no longer than the resolution get no interior samples.
                    int nSub = Math.Max(1, (int)Math.Round(len_McDif / _settings.MeshingResolutionMm));
                    for (int j = 1; j < nSub; j++)
                    {
                        double t = j / (double)nSub;
                        var Pm = samples[lastIdx].Position + t * McDif;

                        var ti = new Sample
                        {
                            Position = Pm,
                            Tangent = T,
                        };

                        ExtrusionPitchPolicy.CanonicalFrame(T, havePrevZ, prevXDir, prevYDir, out var Xi_halo, out var Yi_halo);

                        var topCenter = Pm + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, meanHFilt) * Yi_halo;
                        // An interior sample's distance along the path is sArcAccumulator plus its
                        // fraction of the span. That distance also sets its predicted stamp time.
                        Sample ts = ApplyTripleSamplingAt(ti, T, sArcAccumulator + t * len_McDif, topCenter);
                        double rawH = ts.LayerHeight;
                        ts.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts.LayerHeight, Yi_halo);
                        GlobalDebugger.LogLimited("HF", $"[HF] INTER deproj yz={Math.Abs(Yi_halo.Z):F3} hVert={rawH:F3} -> hGeom={ts.LayerHeight:F3}");
                        ts = EnforceHeightBoundsAndArea(ts, mode, "INTER");
                        ts.ExtrusionArea = Math.Max(0.0, ts.ExtrusionArea * segFlowScales[i_seg]);
                        DebugCheckWidth("INTER", ts, mode, mergedParams);

                        double hEff_i = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts.ExtrusionArea, ts.LayerHeight, ts.Tangent);
                        var v = Pm + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEff_i) * Yi_halo;
                        DebugTopCenter("INTER", Pm, T, Xi_halo, Yi_halo, meanHFilt, hEff_i, topCenter, _heightfield?.GetZAtPoint(topCenter) ?? 0.0, ts.LayerHeight);
                        prevXDir = Xi_halo; prevYDir = Yi_halo; havePrevZ = true; meanHFilt = hEff_i;

                        int idx = samples.Count;
                        samples.Add(ts);

                        // Save idx
                        idxSegment.Add(idx);
                        vSegment.Add(Pm);

                        EnqueueStamp(pendingStamps, ts, v, sArcAccumulator + t * len_McDif, s_samp, feedMmPerSec, "INTER");
                        FlushByPolicy(pendingStamps, sArcAccumulator + t * len_McDif, ts);
                    }
                }

                // Add the appended tangent-estimated vertices into refinedPolyline output for Rhino vizualization
                refinedPolyline.AddRange(vSegment);

                // Handle miter corners FIRST - they need look-ahead to get next tangent
                if (nearZero)
                {
                    GlobalDebugger.Log($"[FdmBuilder] Mitered corner at vertex {i_seg + 1} (turn={phi:F1}deg)");
                    var tNow = unitTangents[i_seg];
                    var tNext = unitTangents[i_seg + 1];
                    // A near-straight vertex gets one sample exactly at the vertex, with the
                    // bisector of the two segment directions as its tangent. If the two directions
                    // cancel, the incoming one is used.
                    var tBis = tNow + tNext; if (!tBis.Unitize()) tBis = tNow;

                    var miterSample = new Sample { Position = P1, Tangent = tBis };
                    ExtrusionPitchPolicy.CanonicalFrame(tBis, havePrevZ, prevXDir, prevYDir, out var Xm_halo, out var Ym_halo);
                    var topCenter_m = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(tBis, meanHFilt) * Ym_halo;
                    Sample ts = ApplyTripleSamplingAt(miterSample, tBis, sArcAccumulator + segL, topCenter_m);
                    double rawH = ts.LayerHeight;
                    ts.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts.LayerHeight, Ym_halo);
                    GlobalDebugger.LogLimited("HF", $"[HF] MITER deproj yz={Math.Abs(Ym_halo.Z):F3} hVert={rawH:F3} -> hGeom={ts.LayerHeight:F3}");
                    ts = EnforceHeightBoundsAndArea(ts, mode, "MITER");
                    // The vertex sits between two segments, so its flow scale is the average of
                    // theirs: 1.0 and 1.4 give 1.2.
                    double miterScale = 0.5 * (segFlowScales[i_seg] + segFlowScales[i_seg + 1]);
                    ts.ExtrusionArea = Math.Max(0.0, ts.ExtrusionArea * miterScale);
                    DebugCheckWidth("MITER", ts, mode, mergedParams);

                    double hEffM = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts.ExtrusionArea, ts.LayerHeight, ts.Tangent);
                    Point3d v = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(tBis, hEffM) * Ym_halo;
                    DebugTopCenter("MITER", P1, tBis, Xm_halo, Ym_halo, meanHFilt, hEffM, topCenter_m, _heightfield?.GetZAtPoint(topCenter_m) ?? 0.0, ts.LayerHeight);

                    int halfIdx = samples.Count;
                    samples.Add(ts);
                    // The miter sample's distance is the running total plus the full segment
                    // length segL.
                    EnqueueStamp(pendingStamps, ts, v, sArcAccumulator + segL, s_samp, feedMmPerSec, "MITER");
                    FlushByPolicy(pendingStamps, sArcAccumulator + segL, ts);

                    prevXDir = Xm_halo; prevYDir = Ym_halo; havePrevZ = true; meanHFilt = hEffM;

                    // This element runs from the segment's first sample through its interior
                    // samples to the miter sample, which also starts the next segment.
                    var idxSeg = new List<int> { lastIdx };
                    idxSeg.AddRange(idxSegment);
                    idxSeg.Add(halfIdx);
                    pathElements.Add(new RegularSegmentElement
                    {
                        SampleIndices = idxSeg,
                        OriginalSegmentIndex = i_seg
                    });
                    GlobalDebugger.Log($"[FdmBuilder] Created RegularSegmentElement (miter bisector) for original segment {i_seg}");
                    lastStampIndex = halfIdx;
                    refinedPolyline.Add(P1);
                    sArcAccumulator += segL;
                    i_seg += 1;
                }
                // Handle arc corners - they need helper functions for circular fillet
                else if (acute && setbackTotal > 0.0)
                {
                    GlobalDebugger.Log($"[FdmBuilder] Corner processing for vertex {i_seg + 1} at ({P1.X:F1}, {P1.Y:F1}, {P1.Z:F1})");
                    // A fillet uses three kinds of sample. The IN sample sits setbackTotal before
                    // the vertex along the incoming direction, and the OUT sample the same
                    // distance past it along the outgoing one. An arc between them carries the mid
                    // samples. OUT is probed before the mids but appended after them, so the
                    // sample list stays in path order.
                    var Mdeposition = McornerEnd;  // Segment IN end, set back before the vertex
                    var tNext = unitTangents[i_seg + 1];
                    var setback_PcNext_OUT = P1 + setbackTotal * tNext;   // Segment OUT start, set back past the vertex

                    // Segment IN end
                    var inStart = new Sample { Position = Mdeposition, Tangent = T };
                    ExtrusionPitchPolicy.CanonicalFrame(T, havePrevZ, prevXDir, prevYDir, out var Xin_halo, out var Yin_halo);
                    var topCenter_in = Mdeposition + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, meanHFilt) * Yin_halo;
                    Sample ts = ApplyTripleSamplingAt(inStart, T, sArcAccumulator + len_McDif, topCenter_in);
                    double rawH = ts.LayerHeight;
                    ts.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts.LayerHeight, Yin_halo);
                    GlobalDebugger.LogLimited("HF", $"[HF] CORNER_IN deproj yz={Math.Abs(Yin_halo.Z):F3} hVert={rawH:F3} -> hGeom={ts.LayerHeight:F3}");
                    ts = EnforceHeightBoundsAndArea(ts, mode, "CORNER_IN");
                    // IN uses the incoming segment's flow scale, and OUT (below) uses the outgoing
                    // one's.
                    ts.ExtrusionArea = Math.Max(0.0, ts.ExtrusionArea * segFlowScales[i_seg]);
                    DebugCheckWidth("CORNER_IN", ts, mode, mergedParams);

                    double hEffIn = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts.ExtrusionArea, ts.LayerHeight, ts.Tangent);
                    Point3d v = Mdeposition + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEffIn) * Yin_halo;
                    DebugTopCenter("CORNER_IN", Mdeposition, T, Xin_halo, Yin_halo, meanHFilt, hEffIn, topCenter_in, _heightfield?.GetZAtPoint(topCenter_in) ?? 0.0, ts.LayerHeight);
                    int idxInEnd = samples.Count;
                    samples.Add(ts);
                    LogSample("Segment IN-End", ts);
                    EnqueueStamp(pendingStamps, ts, v, sArcAccumulator + len_McDif, s_samp, feedMmPerSec, "CORNER_IN");
                    FlushByPolicy(pendingStamps, sArcAccumulator + len_McDif, ts);

                    // Segment OUT start: probed now, appended after the corner mids
                    var outStart = new Sample { Position = setback_PcNext_OUT, Tangent = tNext };
                    ExtrusionPitchPolicy.CanonicalFrame(tNext, havePrevZ, prevXDir, prevYDir, out var Xout_halo, out var Yout_halo);
                    var topCenter_out = setback_PcNext_OUT + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(tNext, meanHFilt) * Yout_halo;
                    // Neither IN nor OUT updates the carried frame and height, so both are probed
                    // from the state left by the last sample before the corner. The mid samples
                    // then update that state, and OUT's values are carried forward after them.
                    Sample ts0 = ApplyTripleSamplingAt(outStart, tNext, sArcAccumulator + len_McDif + setbackTotal, topCenter_out);
                    double rawH0 = ts0.LayerHeight;
                    ts0.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts0.LayerHeight, Yout_halo);
                    GlobalDebugger.LogLimited("HF", $"[HF] CORNER_OUT deproj yz={Math.Abs(Yout_halo.Z):F3} hVert={rawH0:F3} -> hGeom={ts0.LayerHeight:F3}");
                    ts0 = EnforceHeightBoundsAndArea(ts0, mode, "CORNER_OUT");
                    ts0.ExtrusionArea = Math.Max(0.0, ts0.ExtrusionArea * segFlowScales[i_seg + 1]);
                    DebugCheckWidth("CORNER_OUT", ts0, mode, mergedParams);

                    double hEff0OUT = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts0.ExtrusionArea, ts0.LayerHeight, ts0.Tangent);
                    Point3d v0 = setback_PcNext_OUT + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(tNext, hEff0OUT) * Yout_halo;
                    DebugTopCenter("CORNER_OUT", setback_PcNext_OUT, tNext, Xout_halo, Yout_halo, meanHFilt, hEff0OUT, topCenter_out, _heightfield?.GetZAtPoint(topCenter_out) ?? 0.0, ts0.LayerHeight);

                    // The number of mid samples grows with the turn: one up to 45 degrees, two up
                    // to 90, three up to 135, and four beyond that. A 60-degree turn gets two.
                    int fillType;
                    if (phi <= 45.0)
                        fillType = 1;
                    else if (phi <= 90.0)
                        fillType = 2;
                    else if (phi <= 135.0)
                        fillType = 3;
                    else
                        fillType = 4;
                    double wRef = ComputeWidth(ts.ExtrusionArea, ts.LayerHeight, ts.IsCircular);

                    // Segment element up to the IN end
                    var segIndices = new List<int> { lastIdx };
                    segIndices.AddRange(idxSegment);
                    segIndices.Add(idxInEnd);
                    pathElements.Add(new RegularSegmentElement
                    {
                        SampleIndices = segIndices,
                        OriginalSegmentIndex = i_seg
                    });
                    GlobalDebugger.Log($"[FdmBuilder] Created RegularSegmentElement for original segment {i_seg}");

                    // Mid samples are placed on an arc that starts at IN tangent to the incoming
                    // direction and ends at OUT. They carry only position and tangent and are
                    // probed in the loop below.
                    var cornerSamples = ComputeCornerMidSamplesGeneric(
                        tIn: T,
                        tOut: tNext,
                        v: P1,
                        P1: Mdeposition,
                        P2: setback_PcNext_OUT,
                        wCorner: wRef,
                        nMid: fillType
                    );

                    List<int> idxMids = new List<int>();
                    double midBase = sArcAccumulator + len_McDif;
                    for (int k = 0; k < cornerSamples.Count; k++)
                    {
                        var sM = cornerSamples[k];

                        ExtrusionPitchPolicy.CanonicalFrame(sM.Tangent, havePrevZ, prevXDir, prevYDir, out var Xmid_halo, out var Ymid_halo);
                        var topCenter_mid = sM.Position + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(sM.Tangent, meanHFilt) * Ymid_halo;
                        Sample tsM = ApplyTripleSamplingAt(new Sample { Position = sM.Position, Tangent = sM.Tangent }, sM.Tangent, midBase, topCenter_mid);
                        double rawHm = tsM.LayerHeight;
                        tsM.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(tsM.LayerHeight, Ymid_halo);
                        GlobalDebugger.LogLimited("HF", $"[HF] CORNER_MID deproj yz={Math.Abs(Ymid_halo.Z):F3} hVert={rawHm:F3} -> hGeom={tsM.LayerHeight:F3}");
                        tsM = EnforceHeightBoundsAndArea(tsM, mode, "CORNER_MID");

                        // The flow scale is interpolated linearly across the fillet by mid index.
                        // With two mids, t is 1/3 and 2/3, so scales 1.0 and 1.6 give 1.2 and 1.4.
                        double t = (k + 1) / (double)(cornerSamples.Count + 1);
                        double cornerScale = (1.0 - t) * segFlowScales[i_seg] + t * segFlowScales[i_seg + 1];
                        tsM.ExtrusionArea = Math.Max(0.0, tsM.ExtrusionArea * cornerScale);
                        // IsCircular and Unconstrained are taken from the generated mid sample.
                        // This overrides what the probe and bounds steps set, including a circular
                        // profile forced by the height clamp.
                        tsM.IsCircular = sM.IsCircular;
                        tsM.Unconstrained = sM.Unconstrained;
                        DebugCheckWidth("CORNER_MID", tsM, mode, mergedParams);

                        double hEff_mid = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(tsM.ExtrusionArea, tsM.LayerHeight, tsM.Tangent);
                        Point3d vM = sM.Position + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(sM.Tangent, hEff_mid) * Ymid_halo;
                        DebugTopCenter("CORNER_MID", sM.Position, sM.Tangent, Xmid_halo, Ymid_halo, meanHFilt, hEff_mid, topCenter_mid, _heightfield?.GetZAtPoint(topCenter_mid) ?? 0.0, tsM.LayerHeight);

                        int idxM = samples.Count;
                        samples.Add(tsM);
                        idxMids.Add(idxM);

                        LogSample("Corner MID", tsM);
                        EnqueueStamp(pendingStamps, tsM, vM, midBase, s_samp, feedMmPerSec, "CORNER_MID");
                        FlushByPolicy(pendingStamps, midBase, tsM);

                        // advance distance a tiny step per corner node so stamp positions don’t pile up exactly
                        midBase += 1e-2;
                        prevXDir = Xmid_halo; prevYDir = Ymid_halo; havePrevZ = true; meanHFilt = hEff_mid;
                    }

                    // OUT-start (already beyond the corner range)
                    int idxOutStart = samples.Count;
                    samples.Add(ts0);
                    LogSample("Segment OUT-Start", ts0);
                    // OUT is queued at the distance reached after the mid steps, each mid having
                    // advanced midBase by 0.01.
                    EnqueueStamp(pendingStamps, ts0, v0, midBase, s_samp, feedMmPerSec, "CORNER_OUT");
                    FlushByPolicy(pendingStamps, midBase, ts0);

                    prevXDir = Xout_halo;
                    prevYDir = Yout_halo;
                    havePrevZ = true;
                    meanHFilt = hEff0OUT;

                    // Create CORNER ELEMENT (IN end, mids, OUT start)
                    var indicesForElement = new List<int> { idxInEnd };
                    indicesForElement.AddRange(idxMids);
                    indicesForElement.Add(idxOutStart);

                    // The corner element names both adjacent original segments. Its samples are
                    // not counted in either segment's volume in the post pass.
                    pathElements.Add(new CornerElement
                    {
                        SampleIndices = indicesForElement,
                        PrevSegmentIndex = i_seg,
                        NextSegmentIndex = i_seg + 1
                    });
                    GlobalDebugger.Log($"[FdmBuilder] Created CornerElement between original segments {i_seg} and {i_seg + 1}");

                    // Advance stamping state/distance over the distance consumed up to the IN end
                    lastStampIndex = idxOutStart;
                    // The running distance grows only by the span up to IN, and only IN is added
                    // to refinedPolyline. The next pass measures its span starting from OUT.
                    sArcAccumulator += len_McDif;
                    refinedPolyline.Add(Mdeposition);
                    i_seg += 1;

                }
                // Regular segment without corner processing
                else if (!acute)
                {
                    // Segment end sample
                    var ts0 = new Sample { Position = P1, Tangent = T };
                    // On the last segment, a single end sample at the vertex, with the segment's
                    // own tangent and flow, closes the path.
                    ExtrusionPitchPolicy.CanonicalFrame(T, havePrevZ, prevXDir, prevYDir, out var Xa_halo, out var Ya_halo);
                    var topCenter_end = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, meanHFilt) * Ya_halo;
                    Sample ts = ApplyTripleSamplingAt(ts0, T, sArcAccumulator + len_McDif, topCenter_end);
                    double rawH = ts.LayerHeight;
                    ts.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts.LayerHeight, Ya_halo);
                    GlobalDebugger.LogLimited("HF", $"[HF] END deproj yz={Math.Abs(Ya_halo.Z):F3} hVert={rawH:F3} -> hGeom={ts.LayerHeight:F3}");
                    ts = EnforceHeightBoundsAndArea(ts, mode, "END");
                    ts.ExtrusionArea = Math.Max(0.0, ts.ExtrusionArea * segFlowScales[i_seg]);
                    DebugCheckWidth("END", ts, mode, mergedParams);

                    double hEffA = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts.ExtrusionArea, ts.LayerHeight, ts.Tangent);
                    var v = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEffA) * Ya_halo;
                    DebugTopCenter("END", P1, T, Xa_halo, Ya_halo, meanHFilt, hEffA, topCenter_end, _heightfield?.GetZAtPoint(topCenter_end) ?? 0.0, ts.LayerHeight);
                    int endIdx = samples.Count;
                    samples.Add(ts);
                    EnqueueStamp(pendingStamps, ts, v, sArcAccumulator + len_McDif, s_samp, feedMmPerSec, "END");
                    FlushByPolicy(pendingStamps, sArcAccumulator + len_McDif, ts);

                    prevXDir = Xa_halo; prevYDir = Ya_halo; havePrevZ = true; meanHFilt = hEffA;


                    var seg1Indices = new List<int> { lastIdx };
                    seg1Indices.AddRange(idxSegment);
                    seg1Indices.Add(endIdx);
                    pathElements.Add(new RegularSegmentElement
                    {
                        SampleIndices = seg1Indices,
                        OriginalSegmentIndex = i_seg
                    });
                    GlobalDebugger.Log($"[FdmBuilder] Created RegularSegmentElement for original segment {i_seg}");
                    lastStampIndex = endIdx;
                    refinedPolyline.Add(P1);
                    sArcAccumulator += len_McDif;
                    i_seg += 1;
                }
                else
                {
                    // Corner sample at the vertex (no setback)
                    var ts0 = new Sample { Position = P1, Tangent = T };
                    ExtrusionPitchPolicy.CanonicalFrame(T, havePrevZ, prevXDir, prevYDir, out var Xc_halo, out var Yc_halo);
                    var topCenter_final = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, meanHFilt) * Yc_halo;
                    Sample ts = ApplyTripleSamplingAt(ts0, T, sArcAccumulator + len_McDif, topCenter_final);
                    double rawHc = ts.LayerHeight;
                    ts.LayerHeight = ExtrusionPitchPolicy.DeprojectHeightToProfileAxis(ts.LayerHeight, Yc_halo);
                    GlobalDebugger.LogLimited("HF", $"[HF] END2 deproj yz={Math.Abs(Yc_halo.Z):F3} hVert={rawHc:F3} -> hGeom={ts.LayerHeight:F3}");
                    ts = EnforceHeightBoundsAndArea(ts, mode, "END");
                    ts.ExtrusionArea = Math.Max(0.0, ts.ExtrusionArea * segFlowScales[i_seg]);
                    DebugCheckWidth("END", ts, mode, mergedParams);

                    double hEffC = ExtrusionPitchPolicy.EffectiveProfileHeightForPitch(ts.ExtrusionArea, ts.LayerHeight, ts.Tangent);
                    var v = P1 + ExtrusionPitchPolicy.TopCenterOffsetMagnitude(T, hEffC) * Yc_halo;
                    DebugTopCenter("END2", P1, T, Xc_halo, Yc_halo, meanHFilt, hEffC, topCenter_final, _heightfield?.GetZAtPoint(topCenter_final) ?? 0.0, ts.LayerHeight);
                    int endIdx2 = samples.Count;
                    samples.Add(ts);
                    EnqueueStamp(pendingStamps, ts, v, sArcAccumulator + len_McDif, s_samp, feedMmPerSec, "END");
                    FlushByPolicy(pendingStamps, sArcAccumulator + len_McDif, ts);

                    // Add closing element
                    var finalElement = new List<int> { lastIdx };
                    finalElement.AddRange(idxSegment);
                    finalElement.Add(endIdx2);
                    pathElements.Add(new RegularSegmentElement
                    {
                        SampleIndices = finalElement,
                        OriginalSegmentIndex = i_seg
                    });
                    lastStampIndex = endIdx2;
                    refinedPolyline.Add(P1);
                    sArcAccumulator += len_McDif;
                    i_seg += 1;
                }
            }
            // Stamps every pair still pending. FlushByPolicy alone leaves up to the last 10 stamps
            // unwritten, so this flush lets the next toolpath and the final snapshot see the whole
            // bead.
            FlushAll(pendingStamps);

            // --- 6. Post pass: Compute per-segment feedrates and extrusion volume ---
            var segFeedrates = new double[numSegments];
            var segVolumes = new double[numSegments];

            // Get segment Feedrate channel if exists
            double globalFeed = BuilderUtils.GetValue(mergedParams, "Feedrate", 100.0);
            double[] feedChan = null;
            if (currentToolpath.SegmentChannels != null)
            {
                currentToolpath.SegmentChannels.TryGetValue("Feedrate", out feedChan);
            }

            for(int k=0; k<numSegments; k++)
            {
                double fVal = globalFeed;
                if (feedChan != null && k < feedChan.Length && feedChan[k] > 0.0)
                {
                    fVal = feedChan[k];
                }
                segFeedrates[k] = fVal;
            }

            // Flattens the samples into parallel arrays, indexed the same way as the path
            // elements' SampleIndices.
            var sampleBuffer = new SampleBuffer
            {
                Positions = samples.Select(s => s.Position).ToArray(),
                Tangents = samples.Select(s => s.Tangent).ToArray(),
                LayerHeights = samples.Select(s => s.LayerHeight).ToArray(),
                ExtrusionAreas = samples.Select(s => s.ExtrusionArea).ToArray(),
                IsCirculars = samples.Select(s => s.IsCircular).ToArray(),
                IsForcedCirculars = samples.Select(s => s.IsForcedCircular).ToArray(),
                Unconstraineds = samples.Select(s => s.Unconstrained).ToArray()
            };

            // Per-segment volume by trapezoidal integration of sample areas
            foreach (var el in pathElements)
            {
                // A segment's volume is a trapezoidal sum over consecutive samples of its element:
                // a 1 mm step with areas 0.08 and 0.10 adds 0.09 mm^3. Corner elements are
                // skipped. Each original segment index occurs in exactly one regular element, so
                // no value is overwritten.
                if (el is RegularSegmentElement seg && seg.OriginalSegmentIndex >= 0)
                {
                    double v = 0.0;
                    var idxs = seg.SampleIndices;
                    for (int q = 0; q < idxs.Count - 1; q++)
                    {
                        int i0 = idxs[q], i1 = idxs[q + 1];
                        var p0 = sampleBuffer.Positions[i0];
                        var p1 = sampleBuffer.Positions[i1];
                        double L = p0.DistanceTo(p1);

                        double a0 = sampleBuffer.ExtrusionAreas[i0];
                        double a1 = sampleBuffer.ExtrusionAreas[i1];

                        v += L * 0.5 * (a0 + a1);
                    }
                    segVolumes[seg.OriginalSegmentIndex] = v;
                }
            }

            double totalVolumeCheck = segVolumes.Sum();
            // The whole toolpath counts as degenerate only if some sample fell below the minimum
            // height and the total volume is at most 1e-9.
            bool degenerateEntireToolpath = degenerateSuppressedAny && totalVolumeCheck <= 1e-9;

            // OriginalPolyline is the unmodified resampled polyline. RefinedStraightPolyline holds
            // the positions that were sampled.
            return new FdmToolpathData
            {
                OriginalPolyline = originalPolyline, // Source pl, NOT simplified
                RefinedStraightPolyline = refinedPolyline,
                SampleBuffer = sampleBuffer, // New samples

                VizPathElements = pathElements,

                SegmentFeedrates = segFeedrates,
                SegmentLengths = segmentLengths, // Active length (macros)
                SegmentVolumes = segVolumes,

                Parameters = mergedParams,
                SegmentFlowScales = segFlowScales,
                DegenerateSuppressedEntireToolpath = degenerateEntireToolpath,
                DegenerateSuppressedSampleCount = degenerateSuppressedSampleCount
            };
        }

        /// <summary>
        /// Measures the layer height at one sample. It reads the heightfield at the given center
        /// and at two points a quarter nozzle diameter to either side, perpendicular to the tangent
        /// in plan. The median of the three surface heights is used, so a single outlying probe
        /// does not set the result. The height is the center's Z minus that median, never below 0.
        /// </summary>
        private Sample ApplyTripleSamplingAt(Sample baseSample, Vector3d tangent, double s, Point3d centerOverride)
        {
            var n = Vector3d.CrossProduct(tangent, Vector3d.ZAxis);
            // A vertical tangent has no horizontal normal from the cross product with Z, so the X
            // axis is used instead.
            if (!n.Unitize())
            {
                n = Vector3d.CrossProduct(tangent, Vector3d.XAxis);
            }

            // With a 0.4 mm nozzle, the side probes sit 0.1 mm either side of the center.
            double offset = 0.25 * _settings.NozzleDiameter;
            var pCenter = centerOverride;
            var pLeft = pCenter + offset * n;
            var pRight = pCenter - offset * n;

            double hC = _heightfield.GetZAtPoint(pCenter);
            double hL = _heightfield.GetZAtPoint(pLeft);
            double hR = _heightfield.GetZAtPoint(pRight);

            var vals = new double[] { hC, hL, hR };
            Array.Sort(vals);
            // Example: a center Z of 0.60 with surface heights 0.40, 0.38 and 0.50 gives a median
            // of 0.40 and a height of 0.20.
            double hMid = vals[1];

            double h = Math.Max(0.0, pCenter.Z - hMid);

            // Returns a new sample carrying the measured height. Position and tangent come from
            // baseSample, not from the probe center, and IsForcedCircular is not copied.
            var newSample = new Sample
            {
                Position = baseSample.Position,
                Tangent = baseSample.Tangent,
                LayerHeight = h,
                ExtrusionArea = baseSample.ExtrusionArea,
                IsCircular = baseSample.IsCircular,
                Unconstrained = baseSample.Unconstrained
            };

            // Every probe is recorded for visualization, including the setback probe at corners.
            // Build creates this list before any sampling happens.
            TripleProbePointsDebug.Add((pCenter, pLeft, pRight));
            return newSample;
        }

        // Compatibility wrapper: uses baseSample.Position as center
        private Sample ApplyTripleSampling(Sample baseSample, Vector3d tangent, double s)
        {
            // Probes centered on the sample position itself rather than on an offset top center.
            return ApplyTripleSamplingAt(baseSample, tangent, s, baseSample.Position);
        }

        /// <summary>
        /// Mode 1 only. Recomputes the width from the sample's area and height, and logs it when it
        /// differs from "E width" by more than 0.05 mm. It only logs and never changes the sample.
        /// </summary>
        private void DebugCheckWidth(string label, Sample s, int mode, Dictionary<string, object> par)
        {
            if (mode != 1) return; // Only check mode 'E' for precise area/width match
            double targetW = BuilderUtils.GetValue(par, "E width", 0.0);
            double cw = ComputeWidth(s.ExtrusionArea, s.LayerHeight, s.IsCircular);
            if (Math.Abs(cw - targetW) > 0.05) // 50um tolerance
            {
                const string key = "WIDTHCHECK";
                GlobalDebugger.LogLimited(key, $"[WidthCheck] {label}: Pos=({s.Position.X:F2},{s.Position.Y:F2},{s.Position.Z:F2}) T=({s.Tangent.X:F2},{s.Tangent.Y:F2},{s.Tangent.Z:F2}) H={s.LayerHeight:F3} A={s.ExtrusionArea:F3} circ={(s.IsCircular ? 1 : 0)} -> Wcalc={cw:F3} vs Target={targetW:F3}");
            }
        }

        /// <summary>
        /// Produces nMid evenly spaced samples between P1 and P2 along an arc that starts at P1
        /// tangent to tIn. When the arc is invalid, for example when P2 lies on the line from P1
        /// along tIn, the samples fall on the straight chord instead. Their tangents then blend
        /// linearly from tIn to tOut.
        /// </summary>
        private List<Sample> ComputeCornerMidSamplesGeneric(
            Vector3d tIn, Vector3d tOut, Point3d v, Point3d P1, Point3d P2, double wCorner, int nMid)
        {
            var samples = new List<Sample>();
            if (nMid <= 0) return samples;

            // Try arc first (rounded fillet). If degenerate, fall back to uniform mid samples.
            Arc arc = new Arc(P1, tIn, P2);
            if (!arc.IsValid)
            {
                for (int k = 1; k <= nMid; k++)
                {
                    // u = k / (nMid + 1) keeps the samples strictly between the endpoints; nMid =
                    // 2 gives 1/3 and 2/3.
                    double u = k / (double)(nMid + 1);
                    var pos = P1 + u * (P2 - P1);
                    var tan = ((1.0 - u) * tIn + u * tOut);
                    if (!tan.Unitize()) tan = tIn;
                    samples.Add(new Sample { Position = pos, Tangent = tan });
                }
                return samples;
            }

            for (int k = 1; k <= nMid; k++)
            {
                double u = k / (double)(nMid + 1);
                // Arc samples are spaced by equal angle from the arc's start.
                double param = arc.StartAngle + u * arc.Angle;
                var pos = arc.PointAt(param);
                var tan = arc.TangentAt(param);
                samples.Add(new Sample { Position = pos, Tangent = tan });
            }

            return samples;
        }

        /// <summary>
        /// Queues one sample for delayed stamping, recording its heightfield center and its
        /// distance s. The predicted time is startTime + s / v: a start of 12 s, s = 30 mm and v =
        /// 20 mm/s give 13.5 s. The sample is also appended to the per-stamp debug lists.
        /// </summary>
        private void EnqueueStamp(List<PendingStamp> queue, Sample sample, Point3d centerForHF, double s, double startTime, double v, string kind)
        {
            double tPred = startTime + s / v;
            queue.Add(new PendingStamp
            {
                Sample = sample,
                CenterForHF = centerForHF,
                S = s,
                TPred = tPred,
                Kind = kind
            });
            SamplePointsDebug?.Add(sample.Position);
            SampleTimesDebug?.Add(tPred);
            SampleHeightsDebug?.Add(sample.LayerHeight);
            SampleAreasDebug?.Add(sample.ExtrusionArea);
            SampleIsCircularDebug?.Add(sample.IsCircular ? 1 : 0);
            SampleKindsDebug?.Add(kind);

            // Debug: log pending stamp queue and current policy parameters
            GlobalDebugger.LogLimited(
                "STAMPQ",
                $"[HF] EnqueueStamp kind={kind} S={s:F3} queue={queue.Count} policy(delaySteps={DefaultStampDelaySteps}, widthMult={DefaultStampDelayWidthMultiples})",
                4000);
        }

        /// <summary>
        /// Writes at most one stamp per call. The stamp is the segment between the two oldest
        /// pending centers, with radius half the mean of their widths and end heights taken from
        /// their Z values. It fires when more than DefaultStampDelaySteps stamps are queued, so the
        /// queue holds about 10 entries. The heightfield therefore lags behind the samples being
        /// probed.
        /// </summary>
        private void FlushByPolicy(List<PendingStamp> queue, double currentS, Sample current)
        {
            // Fewer than two pending stamps cannot form a segment.
            if (queue.Count < 2) return;

            int dn = DefaultStampDelaySteps;
            double distMult = DefaultStampDelayWidthMultiples;

            double wCurr = ComputeWidth(current.ExtrusionArea, current.LayerHeight, current.IsCircular);
            double ds = currentS - queue[0].S;

            // Stamp oldest AS SOON AS the rule is met (no "two behind" detour)
            if (queue.Count > dn || (distMult > 0.0 && ds > (distMult * wCurr)))
            {
                var s_k = queue[0];
                var s_k1 = queue[1];

                // Stamp centered between the CENTER positions to match probing
                var c0 = s_k.CenterForHF;
                float z0f = (float)c0.Z;

                double w_k = ComputeWidth(s_k.Sample.ExtrusionArea, s_k.Sample.LayerHeight, s_k.Sample.IsCircular);
                var c1 = s_k1.CenterForHF;
                float z1f = (float)c1.Z;
                double w_k1 = ComputeWidth(s_k1.Sample.ExtrusionArea, s_k1.Sample.LayerHeight, s_k1.Sample.IsCircular);

                double wUse = 0.5 * (w_k + w_k1);
                // A pair whose widths average to zero, such as two suppressed samples, stamps
                // nothing but is still removed.
                if (wUse > 0.0)
                {
                    _heightfield.StampSegment(c0, c1, wUse / 2.0, z0f, z1f, rectangularOnly: false);
                    GlobalDebugger.LogLimited("STAMP", $"[HF] StampSegment @S={currentS:F3} reason={(queue.Count >= dn ? "steps" : "distance")} queueAfter={queue.Count - 1}", 4000);
                }
                // Only the oldest entry is removed; its successor stays in the queue to start the
                // next segment.
                queue.RemoveAt(0);
            }
        }

        /// <summary>
        /// Stamps every adjacent pending pair as a segment, then empties the queue. With fewer than
        /// two entries it returns without stamping.
        /// </summary>
        private void FlushAll(List<PendingStamp> queue)
        {
            int n = queue.Count;
            if (n < 2) return;

            // Stamp all adjacent pairs in the queue, centered between recorded CENTERS
            for (int i = 0; i < n - 1; i++)
            {
                var s_k = queue[i];
                var s_k1 = queue[i + 1];

                var c0 = s_k.CenterForHF; float z0f = (float)c0.Z;
                var c1 = s_k1.CenterForHF; float z1f = (float)c1.Z;

                // These widths/area are already area-based; do NOT scale by H again.
                double w_k = ComputeWidth(s_k.Sample.ExtrusionArea, s_k.Sample.LayerHeight, s_k.Sample.IsCircular);
                double w_k1 = ComputeWidth(s_k1.Sample.ExtrusionArea, s_k1.Sample.LayerHeight, s_k1.Sample.IsCircular);

                double wUse = 0.5 * (w_k + w_k1);
                if (wUse > 0.0)
                {
                    _heightfield.StampSegment(c0, c1, wUse / 2.0, z0f, z1f, rectangularOnly: false);
                }
            }

            GlobalDebugger.LogLimited("STAMP", $"[HF] FlushAll stamped {n - 1} pending segments");
            queue.Clear();
        }

        /// <summary>
        /// Cross-section area for layer height h, by extrusion mode. Modes 1 to 3 treat the bead as
        /// a stadium (a rectangle with semicircular ends) when it is wider than tall, and otherwise
        /// as a circle of the width's diameter. For width 0.4 and height 0.2: (0.4 − 0.2 × 0.2146)
        /// × 0.2 ≈ 0.0714 mm^2.
        /// </summary>
        private double ComputeArea(double h, int mode, Dictionary<string, object> par)
        {
            switch (mode)
            {
                // Mode 0 returns the fixed "E cross-section" regardless of height.
                case 0: return BuilderUtils.GetValue(par, "E cross-section", 0.0);
                case 1:
                    double w = BuilderUtils.GetValue(par, "E width", 0.40);
                    if (w > h)
                    {
                        return (w - h * (1 - Math.PI / 4.0)) * h;
                    }
                    else
                    {
                        double r = 0.5 * w;
                        return Math.PI * r * r;
                    }
                case 2:
                    // Mode 2 ties width to height through "E ratio": ratio 1.5 and h 0.2 give a
                    // width of 0.3. A ratio of 1 or less gives a circular profile.
                    double ratio = BuilderUtils.GetValue(par, "E ratio", 1.5);
                    double w2 = h * ratio;
                    if (w2 > h)
                    {
                        return (w2 - h * (1 - Math.PI / 4.0)) * h;
                    }
                    else
                    {
                        double r2 = 0.5 * w2;
                        return Math.PI * r2 * r2;
                    }
                case 3:
                    // Mode 3 ignores h and uses the fixed width and height.
                    double w3 = BuilderUtils.GetValue(par, "E width", 0.4);
                    double hGiven = BuilderUtils.GetValue(par, "E height", 0.2);
                    if (w3 > hGiven)
                    {
                        return (w3 - hGiven * (1 - Math.PI / 4.0)) * hGiven;
                    }
                    else
                    {
                        double r3 = 0.5 * w3;
                        return Math.PI * r3 * r3;
                    }
                case 4: return 0.0; // mode 't' (travel) - no extrusion area
                default: return 0.0;
            }
        }

        /// <summary>
        /// Inverts ComputeArea's profile. For a stadium, W = A/H + H(1 − pi/4), so an area of
        /// 0.0714 at height 0.2 gives 0.357 + 0.043 = 0.4. Circular profiles, and heights at or
        /// below 1e-9, use the diameter of a circle of equal area. A non-positive area gives width
        /// 0.
        /// </summary>
        private double ComputeWidth(double area, double h, bool isCircular)
        {
            if (area <= 0.0) return 0.0;

            if (h <= 1e-9 || isCircular)
                return 2.0 * Math.Sqrt(area / Math.PI);

            // stadium inversion: W = A/H + H*(1 - π/4)
            return area / h + h * (1.0 - Math.PI / 4.0);
        }

        /// <summary>
        /// Logs a sample with one-decimal formatting, along with the width derived from its area.
        /// </summary>
        private void LogSample(string label, Sample s)
        {
            double w = ComputeWidth(s.ExtrusionArea, s.LayerHeight, s.IsCircular);

            GlobalDebugger.Log(
                $"[FdmBuilder]   {label}: " +
                $"Pos=({s.Position.X:F1}, {s.Position.Y:F1}, {s.Position.Z:F1}), " +
                $"T=({s.Tangent.X:F1}, {s.Tangent.Y:F1}, {s.Tangent.Z:F1}), " +
                $"Area={s.ExtrusionArea:F1}, H={s.LayerHeight:F1}, W={w:F1}"
            );
        }

        /// <summary>
        /// Returns a Duplicate of the first initializer, in operation order, that is flagged
        /// ApplyToHeightfield. Each operation contributes only the first initializer
        /// ExtractInitializer finds, even when that one is not flagged.
        /// </summary>
        private BedMeshInitializer FindBedMeshInitializer(IEnumerable<OperationGoo> operations)
        {
            if (operations == null)
            {
                return null;
            }

            foreach (var opGoo in operations)
            {
                var initializer = ExtractInitializer(opGoo?.Value);
                if (initializer != null && initializer.ApplyToHeightfield)
                {
                    return initializer.Duplicate();
                }
            }

            return null;
        }

        /// <summary>
        /// Looks first in the operation's metadata under "heightfield.initializer.mesh", then asks
        /// each toolpath in order. The first BedMeshInitializer found is returned as is.
        /// </summary>
        private BedMeshInitializer ExtractInitializer(OperationData operation)
        {
            if (operation == null)
            {
                return null;
            }

            if (operation.Metadata != null && operation.Metadata.TryGetValue("heightfield.initializer.mesh", out var opMeta))
            {
                if (opMeta is BedMeshInitializer initializer)
                {
                    return initializer;
                }
            }

            if (operation.Toolpaths == null)
            {
                return null;
            }

            foreach (var tpGoo in operation.Toolpaths)
            {
                var tpData = tpGoo?.Value;
                if (tpData == null)
                {
                    continue;
                }

                if (tpData.TryGetHeightfieldInitializer(out object payload))
                {
                    if (payload is BedMeshInitializer initializer)
                    {
                        return initializer;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads a vector stored as a Vector3d or a GH_Vector. A missing key, a null value or any
        /// other type yields Vector3d.Zero, which callers treat as absent.
        /// </summary>
        private static Vector3d ExtractMetadataVector(Dictionary<string, object> metadata, string key)
        {
            if (metadata == null)
                return Vector3d.Zero;

            if (!metadata.TryGetValue(key, out var raw) || raw == null)
                return Vector3d.Zero;

            if (raw is Vector3d vec) return vec;
            if (raw is GH_Vector goo) return goo.Value;
            return Vector3d.Zero;
        }

        /// <summary>
        /// Every component must be smaller than 1e-9 in magnitude.
        /// </summary>
        private static bool IsNearZero(Vector3d vector)
        {
            return Math.Abs(vector.X) < 1e-9 && Math.Abs(vector.Y) < 1e-9 && Math.Abs(vector.Z) < 1e-9;
        }

        /// <summary>
        /// Returns the first non-zero "bedmesh.tcpOffset", checking each operation's metadata
        /// before its toolpaths' metadata. Returns zero when none is found.
        /// </summary>
        private static Vector3d FindInitialTcpOffset(IEnumerable<OperationGoo> operations)
        {
            if (operations == null)
                return Vector3d.Zero;

            foreach (var opGoo in operations)
            {
                var op = opGoo?.Value;
                if (op == null) continue;

                var metaOffset = ExtractMetadataVector(op.Metadata, "bedmesh.tcpOffset");
                if (!IsNearZero(metaOffset))
                    return metaOffset;

                if (op.Toolpaths != null)
                {
                    foreach (var tpGoo in op.Toolpaths)
                    {
                        var tp = tpGoo?.Value;
                        if (tp == null) continue;

                        var tpOffset = ExtractMetadataVector(tp.Metadata, "bedmesh.tcpOffset");
                        if (!IsNearZero(tpOffset))
                            return tpOffset;
                    }
                }
            }

            return Vector3d.Zero;
        }
    }
}
