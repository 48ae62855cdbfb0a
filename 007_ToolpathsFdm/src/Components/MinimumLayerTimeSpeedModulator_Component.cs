/*
 * Lowers per-segment feedrates so that each detected layer of one or more FDM toolpaths takes at
 * least a target time. Each input toolpath or operation is passed through Duplicate, and the
 * result is turned into a WorkPath holding its polyline, segment lengths, baseline speeds and
 * working speeds. All segments are then flattened into one global list of SegmentRef entries. One
 * of four strategies (explicit IDs, planar Z clustering, vase winding, or Auto choosing between
 * them) gives each segment a layer ID. Per-layer time is summed as length over speed, slow-down
 * scales are blended across neighbouring segments and re-enforced per layer, and the speeds are
 * written back to each toolpath's Feedrate channel with debug channels. BuildSegmentRefs must run
 * before detection and write-back, because it sets each path's GlobalSegmentStart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Modulator: Minimum Layer Time.
    ///
    /// Applies a per-layer scale to per-segment Feedrate values so that each detected FDM layer
    /// takes at least a specified minimum time to print. This can be used for simple Z-layered
    /// toolpaths and for Vase/Spiralize output where LayerID, Turn ID, or axis winding must be
    /// inferred more carefully.
    ///
    /// Highlights:
    /// - Works with flattened ToolpathData segments and their Feedrate channel
    /// - Optional explicit layer IDs
    /// - Z-plane clustering for classic planar layers
    /// - Vase turn detection using monotonic winding around an axis
    /// - Smooth transitions between slow/fast layer segments
    /// </summary>
    public class MinimumLayerTimeSpeedModulator_Component : GH_Component
    {
        /// <summary>
        /// Used as the floor for speeds and divisors, and as the threshold below which a baseline
        /// speed counts as invalid.
        /// </summary>
        private const double Epsilon = 1e-9;
        public MinimumLayerTimeSpeedModulator_Component() : base("Modulator: Minimum Layer Time", "Mod MinLayerTime", "Reduces per-segment FDM speed so each detected layer takes at least a target time.", "Toolpaths", "Modulators") { }

        /// <summary>
        /// SolveInstance reads these inputs by position (0 to 6), so reordering or inserting a
        /// parameter needs matching index changes there.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath, operation, or list of toolpaths to modulate.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Minimum Layer Time", "MinT", "Minimum layer print time in seconds.", GH_ParamAccess.item, 5.0);
            pManager.AddIntegerParameter("Layer Detection", "Mode", "Layer detection mode: 0=Auto, 1=Explicit Layer IDs, 2=Planar Z, 3=Vase Turn.", GH_ParamAccess.item, (int)LayerDetectionMode.Auto);
            // SolveInstance checks whether this input is wired through SourceCount. In Auto mode a
            // wired but empty list does not select explicit detection. In Explicit mode an empty
            // list falls back to a single layer 0.
            pManager.AddNumberParameter("Layer IDs", "Layer", "Optional explicit per-segment layer IDs. For a single toolpath, per-vertex IDs are also accepted.", GH_ParamAccess.list);
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddNumberParameter("Layer Tolerance", "Tol", "Z/value clustering tolerance for planar and explicit layer detection.", GH_ParamAccess.item, 0.05);
            // ResolveAxis tries a Line cast first and then a Point cast, so any goo convertible to
            // either works here.
            pManager.AddGenericParameter("Axis", "Axis", "Optional vase axis as a line or point. Used by Vase Turn mode; default is a vertical axis through the bounding-box center.", GH_ParamAccess.item);
            pManager[pManager.ParamCount - 1].Optional = true;
            // Sets the half-width of the triangular window in SmoothScales. A value of 5 blends
            // each segment with up to 5 neighbours on each side in flattened order.
            pManager.AddIntegerParameter("Transition Segments", "Blend", "Number of neighboring segments used to smooth speed changes. The target time is re-enforced after smoothing.", GH_ParamAccess.item, 5);
        }

        /// <summary>
        /// Layer IDs and Speeds are flattened across all toolpaths in input order. Before and After
        /// are ordered by ascending layer ID, and both cover the same layer set.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T", "Modulated toolpath(s) or operation(s).", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Layer IDs", "Layer", "Detected layer ID per segment, flattened in input order.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Layer Time Before", "Before", "Layer print times before modulation, in seconds.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Layer Time After", "After", "Layer print times after modulation, in seconds.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Speeds", "S", "Resulting per-segment speeds, flattened in input order.", GH_ParamAccess.list);
            pManager.AddPointParameter("Layer Start Points", "LStart", "Estimated start point for each detected layer, used to debug layer detection.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs the whole pipeline: read and clamp inputs, build working paths, flatten segments,
        /// detect layers, time them, compute and apply speeds, then re-time to warn about layers
        /// still under target. Any early return leaves every output unset.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputs = new List<IGH_Goo>();
            if (!DA.GetDataList(0, inputs) || inputs.Count == 0) return;

            double minimumLayerTime = 5.0;
            DA.GetData(1, ref minimumLayerTime);
            if (minimumLayerTime <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Minimum Layer Time must be positive.");
                return;
            }

            int modeRaw = 0;
            DA.GetData(2, ref modeRaw);
            // Out-of-range modes are clamped rather than rejected. For example, 7 becomes 3 (Vase
            // Turn) and -2 becomes 0 (Auto).
            modeRaw = Math.Max(0, Math.Min(3, modeRaw));
            var requestedMode = (LayerDetectionMode)modeRaw;

            var layerValues = new List<double>();
            // Wiring is tested with SourceCount instead of the GetDataList result. An unwired
            // input therefore passes null to DetectLayers, which Auto mode treats as "no explicit
            // IDs".
            bool hasLayerValues = Params.Input[3].SourceCount > 0;
            if (hasLayerValues) DA.GetDataList(3, layerValues);

            double tolerance = 0.05;
            DA.GetData(4, ref tolerance);
            // Zero is allowed. In planar Z detection it triggers an estimated tolerance, and in
            // explicit detection it is raised to 1e-6.
            tolerance = Math.Max(0.0, tolerance);

            Grasshopper.Kernel.Types.IGH_Goo axisGoo = null;
            // Short-circuit evaluation means GetData is only attempted when something is wired to
            // the axis input.
            bool axisProvided = Params.Input[5].SourceCount > 0 && DA.GetData(5, ref axisGoo);

            int transitionSegments = 5;
            DA.GetData(6, ref transitionSegments);
            // A negative blend becomes 0, which disables smoothing in SmoothScales.
            transitionSegments = Math.Max(0, transitionSegments);

            var outputs = new List<IGH_Goo>();
            var workPaths = new List<WorkPath>();
            // CollectWorkPaths has already posted its own error message when it returns false.
            if (!CollectWorkPaths(inputs, outputs, workPaths)) return;

            if (workPaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input contains no valid toolpaths.");
                return;
            }

            // Assigns each path's GlobalSegmentStart. DetectVaseTurnLayers and
            // ApplySpeedsToWorkPaths index flattened arrays with it.
            var segments = BuildSegmentRefs(workPaths);
            if (segments.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input toolpaths contain no printable segments.");
                return;
            }

            var warnings = new List<string>();

            var detection = DetectLayers(requestedMode, hasLayerValues ? layerValues : null, tolerance, axisGoo, axisProvided, workPaths, segments, warnings);
            foreach (var w in warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            var layerIds = detection?.LayerIds;
            // A length mismatch would make the index-by-segment loops below read the wrong layer
            // or go out of range, so detection output is checked before use.
            if (layerIds == null || layerIds.Length != segments.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Layer detection failed.");
                return;
            }

            // The "before" pass times every segment with its sanitized baseline speed, not with
            // the working speeds.
            var beforeTimings = ComputeLayerTimes(segments, layerIds, false);
            var resultSpeeds = ComputeResultSpeeds(segments, layerIds, beforeTimings, minimumLayerTime, transitionSegments);
            // This must come before the second timing pass, which reads WorkPath.ResultSpeeds
            // rather than the resultSpeeds array.
            ApplySpeedsToWorkPaths(workPaths, segments, resultSpeeds, layerIds);

            var afterTimings = ComputeLayerTimes(segments, layerIds, true);
            foreach (var timing in afterTimings)
            {
                // The 1e-6 slack keeps floating-point round-off from the corrective rescale from
                // triggering false warnings.
                if (timing.TimeAfter + 1e-6 < minimumLayerTime)
                {
                    var warning = $"Layer {timing.LayerId} remains below target ({timing.TimeAfter:F3}s < {minimumLayerTime:F3}s). Check for zero-length segments or invalid baseline speeds.";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                }
            }

            if (detection.UsedMode == LayerDetectionMode.VaseTurn)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Vase Turn detection uses monotone winding around the axis and ignores Z. It is more robust for undercuts, but explicit layer IDs from the vase generator remain the strongest option.");
            }

            DA.SetDataList(0, outputs);
            DA.SetDataList(1, layerIds);
            DA.SetDataList(2, beforeTimings.Select(t => t.TimeBefore));
            DA.SetDataList(3, afterTimings.Select(t => t.TimeAfter));
            DA.SetDataList(4, resultSpeeds);
            DA.SetDataList(5, detection.LayerStartPoints);
        }

        /// <summary>
        /// Builds one output per input and one WorkPath per contained toolpath, stopping at the
        /// first failure. The WorkPaths reference the ToolpathData objects that the outputs are
        /// built from, so speeds applied later to WorkPath.Data reach the outputs. An operation
        /// with no toolpaths is still passed through unchanged.
        /// </summary>
        private bool CollectWorkPaths(IList<IGH_Goo> inputs, IList<IGH_Goo> outputs, IList<WorkPath> workPaths)
        {
            foreach (var goo in inputs)
            {
                if (goo is ToolpathGoo tGoo)
                {
                    // A null toolpath value gives a null working copy, which TryAddWorkPath
                    // rejects, so the whole solve stops with an error.
                    var working = tGoo.Value?.Duplicate();
                    if (!TryAddWorkPath(working, workPaths))
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unable to obtain a polyline representation for a toolpath.");
                        return false;
                    }
                    outputs.Add(new ToolpathGoo(working));
                    continue;
                }

                if (goo is OperationGoo opGoo)
                {
                    var workingOp = opGoo.Value?.Duplicate();
                    if (workingOp?.Toolpaths != null)
                    {
                        foreach (var tpGoo in workingOp.Toolpaths)
                        {
                            // Registers the toolpath objects held inside the duplicated operation,
                            // so their channels are updated in place within workingOp.
                            if (!TryAddWorkPath(tpGoo?.Value, workPaths))
                            {
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unable to obtain a polyline representation for a toolpath in the operation.");
                                return false;
                            }
                        }
                    }
                    outputs.Add(new OperationGoo(workingOp));
                    continue;
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must contain Toolpath or Operation values.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Samples the toolpath into a polyline at its own SegmentLength and precomputes each
        /// segment's length. It reads the Feedrate channel, with a default of 100, as one baseline
        /// speed per segment. A path with fewer than two vertices or no segments is rejected.
        /// </summary>
        private static bool TryAddWorkPath(ToolpathData data, IList<WorkPath> workPaths)
        {
            if (data?.PathGeometry == null) return false;
            var polyline = data.GetCachedPolyline(data.SegmentLength);
            if (polyline == null || polyline.Count < 2 || polyline.SegmentCount <= 0) return false;

            int segments = polyline.SegmentCount;
            var lengths = new double[segments];
            for (int i = 0; i < segments; i++) lengths[i] = polyline[i].DistanceTo(polyline[i + 1]);

            var warnings = new List<string>();
            var baseline = ModulatorUtils.ResolveBaselineSegments(data, segments, new[] { "Feedrate" }, "Feedrate", 100.0, warnings);
            // Any NaN, infinite, zero or negative baseline entry is replaced with 100, so later
            // length/speed divisions stay finite and a zero speed cannot make a layer look
            // infinitely slow.
            for (int i = 0; i < baseline.Length; i++)
            {
                if (double.IsNaN(baseline[i]) || double.IsInfinity(baseline[i]) || baseline[i] <= Epsilon)
                    baseline[i] = 100.0;
            }

            workPaths.Add(new WorkPath
            {
                Data = data,
                Polyline = polyline,
                Lengths = lengths,
                BaselineSpeeds = baseline,
                ResultSpeeds = (double[])baseline.Clone()
            });
            return true;
        }

        /// <summary>
        /// Numbers every segment of every path consecutively. For example, paths of 3 and 4
        /// segments get global indices 0 to 2 and 3 to 6, and the second path's GlobalSegmentStart
        /// becomes 3. List position therefore always equals GlobalIndex.
        /// </summary>
        private static List<SegmentRef> BuildSegmentRefs(IList<WorkPath> workPaths)
        {
            var refs = new List<SegmentRef>();
            int global = 0;
            foreach (var path in workPaths)
            {
                path.GlobalSegmentStart = global;
                for (int local = 0; local < path.SegmentCount; local++)
                {
                    var a = path.Polyline[local];
                    var b = path.Polyline[local + 1];
                    refs.Add(new SegmentRef
                    {
                        Path = path,
                        LocalIndex = local,
                        GlobalIndex = global,
                        Length = path.Lengths[local],
                        BaselineSpeed = path.BaselineSpeeds[local],
                        MidPoint = new Point3d(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z))
                    });
                    global++;
                }
            }
            return refs;
        }

        /// <summary>
        /// Chooses the detection strategy. Explicit IDs win in Explicit mode, or in Auto mode when
        /// a non-empty list is given. Planar and Vase modes run directly. Auto otherwise tries
        /// planar Z and falls back to vase turns.
        /// </summary>
        private LayerDetectionResult DetectLayers(
            LayerDetectionMode requestedMode,
            IList<double> explicitLayerValues,
            double tolerance,
            IGH_Goo axisGoo,
            bool axisProvided,
            IList<WorkPath> workPaths,
            IList<SegmentRef> segments,
            IList<string> warnings)
        {
            if (requestedMode == LayerDetectionMode.ExplicitLayerIds ||
                (requestedMode == LayerDetectionMode.Auto && explicitLayerValues != null && explicitLayerValues.Count > 0))
            {
                var ids = DetectExplicitLayers(explicitLayerValues, tolerance, workPaths, segments, warnings);
                return new LayerDetectionResult
                {
                    LayerIds = ids,
                    LayerStartPoints = EstimateLayerStartPoints(ids, segments),
                    UsedMode = LayerDetectionMode.ExplicitLayerIds
                };
            }

            if (requestedMode == LayerDetectionMode.PlanarZ)
            {
                var ids = DetectPlanarZLayers(segments, tolerance);
                return new LayerDetectionResult
                {
                    LayerIds = ids,
                    LayerStartPoints = EstimateLayerStartPoints(ids, segments),
                    UsedMode = LayerDetectionMode.PlanarZ
                };
            }

            if (requestedMode == LayerDetectionMode.VaseTurn)
            {
                return DetectVaseTurnLayers(workPaths, segments, axisGoo, axisProvided, warnings);
            }

            // Auto mode: prefer planar Z for ordinary FDM layers; fall back to vase turns if the
            // Z values are not clustered into repeated layers.
            var zIds = DetectPlanarZLayers(segments, tolerance);
            // With tolerance 0, DetectPlanarZLayers estimates its own tolerance, so this count
            // depends on the data's Z spacing.
            int zUnique = zIds.Distinct().Count();
            // Planar Z is accepted when there are at most a quarter as many Z clusters as
            // segments. For example, 400 segments in 20 layers gives 20 ≤ 100, so planar is
            // accepted. A spiral whose 400 segments all sit at separate heights gives up to 400 >
            // 100, so vase detection is used.
            if (zUnique <= Math.Max(1, segments.Count / 4))
            {
                return new LayerDetectionResult
                {
                    LayerIds = zIds,
                    LayerStartPoints = EstimateLayerStartPoints(zIds, segments),
                    UsedMode = LayerDetectionMode.PlanarZ
                };
            }

            warnings?.Add("Auto layer detection did not find repeated planar Z layers; falling back to Vase Turn detection.");
            return DetectVaseTurnLayers(workPaths, segments, axisGoo, axisProvided, warnings);
        }

        /// <summary>
        /// Accepts either one value per flattened segment or, for a single path only, one value per
        /// vertex. The values are clustered, so the resulting IDs are cluster ranks rather than the
        /// numbers supplied. For example, values 10, 10, 30 become IDs 0, 0, 1.
        /// </summary>
        private static int[] DetectExplicitLayers(IList<double> values, double tolerance, IList<WorkPath> workPaths, IList<SegmentRef> segments, IList<string> warnings)
        {
            if (values == null || values.Count == 0)
            {
                warnings?.Add("Explicit layer mode requires Layer IDs; falling back to one layer.");
                return new int[segments.Count];
            }

            double[] segmentValues = null;
            if (values.Count == segments.Count)
            {
                segmentValues = values.ToArray();
            }
            else if (workPaths.Count == 1 && values.Count == workPaths[0].Polyline.Count)
            {
                var path = workPaths[0];
                segmentValues = new double[path.SegmentCount];
                // Each segment takes the mean of its two vertex values. For example, vertex IDs 0,
                // 0, 1 give segment values 0 and 0.5, which at tolerance 0.05 cluster into layers
                // 0 and 1.
                for (int i = 0; i < path.SegmentCount; i++) segmentValues[i] = 0.5 * (values[i] + values[i + 1]);
            }
            else
            {
                warnings?.Add($"Layer ID count ({values.Count}) does not match flattened segment count ({segments.Count}). Falling back to one layer.");
                return new int[segments.Count];
            }

            // The 1e-6 floor means a zero tolerance still merges values that are equal up to tiny
            // rounding.
            return ClusterValuesToIds(segmentValues, Math.Max(tolerance, 1e-6));
        }

        /// <summary>
        /// Clusters segment midpoint heights. Since SolveInstance clamps tolerance to at least 0,
        /// only an exact 0 switches to the estimated tolerance.
        /// </summary>
        private static int[] DetectPlanarZLayers(IList<SegmentRef> segments, double tolerance)
        {
            var z = segments.Select(s => s.MidPoint.Z).ToArray();
            double tol = tolerance > 0 ? tolerance : EstimateTolerance(z);
            return ClusterValuesToIds(z, tol);
        }

        /// <summary>
        /// For each layer ID, takes the start vertex of the first segment in flattened order that
        /// carries that ID. Results are ordered by ascending layer ID, and invalid points are
        /// dropped, so the list can be shorter than the number of layers.
        /// </summary>
        private static List<Point3d> EstimateLayerStartPoints(int[] layerIds, IList<SegmentRef> segments)
        {
            // Stable, deterministic representation: first segment start point for each detected
            // layer ID. This is intentionally simple for debugging; it does not promise physical
            // start/end ordering beyond the input toolpath order.
            var dict = new SortedDictionary<int, Point3d>();
            if (layerIds == null || segments == null) return new List<Point3d>();
            int count = Math.Min(layerIds.Length, segments.Count);
            for (int i = 0; i < count; i++)
            {
                int layerId = layerIds[i];
                if (dict.ContainsKey(layerId)) continue;
                var seg = segments[i];
                if (seg?.Path?.Polyline != null && seg.LocalIndex >= 0 && seg.LocalIndex < seg.Path.Polyline.Count)
                    dict[layerId] = seg.Path.Polyline[seg.LocalIndex];
                else
                    dict[layerId] = seg?.MidPoint ?? Point3d.Unset;
            }
            return dict.Select(kv => kv.Value).Where(p => p.IsValid).ToList();
        }

        /// <summary>
        /// For each path, measures the angle of every vertex around the resolved axis, unwraps it
        /// into cumulative turns, and makes it non-decreasing. Each segment's layer is the floor of
        /// its midpoint turn count. Turn numbering restarts at 0 for every path, so segments from
        /// different paths on the same turn index share a layer.
        /// </summary>
        private static LayerDetectionResult DetectVaseTurnLayers(IList<WorkPath> workPaths, IList<SegmentRef> segments, IGH_Goo axisGoo, bool axisProvided, IList<string> warnings)
        {
            var ids = new int[segments.Count];
            var layerStartPointsById = new SortedDictionary<int, Point3d>();
            if (workPaths.Count != 1) warnings?.Add("Vase Turn mode is most reliable with one continuous vase toolpath. Multiple paths are processed independently and grouped by turn index.");

            foreach (var path in workPaths)
            {
                ResolveAxis(path, axisGoo, axisProvided, out var origin, out var axis, warnings);
                BuildAxisBasis(axis, out var xAxis, out var yAxis);

                int n = path.Polyline.Count;
                var angles = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var rel = path.Polyline[i] - origin;
                    double x = rel * xAxis;
                    double y = rel * yAxis;
                    // Atan2 returns angles in (-π, π], so the sequence has jumps of about 2π where
                    // the path crosses that direction. UnwrapAngles removes those jumps.
                    angles[i] = Math.Atan2(y, x);
                }

                var unwrapped = UnwrapAngles(angles);
                double dominantDirection = InferDominantTurnDirection(unwrapped);
                double[] progress = BuildMonotoneTurnProgress(unwrapped, dominantDirection, out int reverseSteps);

                if (reverseSteps > 0)
                    warnings?.Add($"Vase Turn detection found {reverseSteps} reverse angular step(s). Layer progress was clamped monotone; check Layer Start Points for seam jumps.");

                // Only the first path processed sets layer 0's start. Later paths keep the
                // existing entry.
                if (!layerStartPointsById.ContainsKey(0))
                    layerStartPointsById[0] = path.Polyline[0];

                // Add exact turn-start points. Layer 0 is the first vertex; layer k starts when
                // monotone turn progress reaches k.
                AddVaseTurnStartPoints(path.Polyline, progress, layerStartPointsById);

                for (int local = 0; local < path.SegmentCount; local++)
                {
                    double segTurn = 0.5 * (progress[local] + progress[local + 1]);
                    // For example, progress 0.9 and 1.3 average to 1.1, which gives layer 1. The
                    // 1e-8 nudge stops a value like 0.9999999999 from rounding down a layer.
                    int layerId = Math.Max(0, (int)Math.Floor(segTurn + 1e-8));
                    ids[path.GlobalSegmentStart + local] = layerId;
                }
            }

            return new LayerDetectionResult
            {
                LayerIds = ids,
                LayerStartPoints = layerStartPointsById.Select(kv => kv.Value).ToList(),
                UsedMode = LayerDetectionMode.VaseTurn
            };
        }

        /// <summary>
        /// Adds up the forward and backward angle steps separately and returns +1 or -1 for
        /// whichever total is larger, with ties going to +1. For example, steps +0.3, +0.3 and -0.1
        /// give 0.6 against 0.1, so the result is +1.
        /// </summary>
        private static double InferDominantTurnDirection(double[] unwrapped)
        {
            // Prefer the steadiest turn direction by comparing monotone-positive and
            // monotone-negative path lengths. Tiny noise contributes little either way.
            double positive = 0.0;
            double negative = 0.0;
            for (int i = 1; i < unwrapped.Length; i++)
            {
                double delta = unwrapped[i] - unwrapped[i - 1];
                if (delta >= 0.0) positive += delta;
                else negative += -delta;
            }
            return positive >= negative ? 1.0 : -1.0;
        }

        /// <summary>
        /// Converts unwrapped angles into turns from the first vertex, signed so the dominant
        /// direction is positive. It then keeps a running maximum, so progress never decreases or
        /// goes below zero. A vertex counts as a reverse step whenever it sits more than 0.08 turn
        /// below the previous progress, so one backtrack spanning several vertices is counted
        /// several times.
        /// </summary>
        private static double[] BuildMonotoneTurnProgress(double[] unwrapped, double direction, out int reverseStepCount)
        {
            var progress = new double[unwrapped.Length];
            reverseStepCount = 0;
            if (unwrapped.Length == 0) return progress;

            progress[0] = 0.0;
            double baseValue = unwrapped[0];
            // Because maxSeen starts at 0, an initial wobble in the negative direction stays
            // clamped at progress 0.
            double maxSeen = 0.0;
            for (int i = 1; i < unwrapped.Length; i++)
            {
                double raw = direction * (unwrapped[i] - baseValue) / (2.0 * Math.PI);
                double reverse = raw - progress[i - 1];
                if (reverse < -0.08) reverseStepCount++;
                if (raw > maxSeen) maxSeen = raw;
                progress[i] = Math.Max(0.0, maxSeen);
            }
            return progress;
        }

        /// <summary>
        /// For each segment where progress rises, finds every whole turn k ≥ 1 inside [a, b] and
        /// places its start by linear interpolation along the segment. For example, a = 0.8 and b =
        /// 1.2 put layer 1 at parameter 0.5, the segment midpoint. Layers already present keep
        /// their first point.
        /// </summary>
        private static void AddVaseTurnStartPoints(Polyline polyline, double[] progress, SortedDictionary<int, Point3d> layerStartPointsById)
        {
            if (polyline == null || progress == null || polyline.Count != progress.Length || polyline.Count < 2) return;

            for (int i = 0; i < polyline.Count - 1; i++)
            {
                double a = progress[i];
                double b = progress[i + 1];
                // Flat stretches produced by the monotone clamp are skipped. They cannot contain a
                // new turn, and they would make the interpolation divide by zero.
                if (b <= a + Epsilon) continue;

                // Layer 0's start is set by the caller, so interpolation starts at layer 1.
                int minLayer = Math.Max(1, (int)Math.Ceiling(a - 1e-8));
                int maxLayer = (int)Math.Floor(b + 1e-8);
                for (int layer = minLayer; layer <= maxLayer; layer++)
                {
                    if (layerStartPointsById.ContainsKey(layer)) continue;
                    double param = (layer - a) / Math.Max(Epsilon, b - a);
                    param = Math.Max(0.0, Math.Min(1.0, param));
                    layerStartPointsById[layer] = polyline[i] + (polyline[i + 1] - polyline[i]) * param;
                }
            }
        }

        /// <summary>
        /// Tries, in order, a valid non-degenerate line (its start and unit direction), then a
        /// point (a vertical axis through it). Otherwise it uses a vertical axis through the centre
        /// of this path's bounding box, so with no axis input each path gets its own axis.
        /// </summary>
        private static void ResolveAxis(WorkPath path, IGH_Goo axisGoo, bool axisProvided, out Point3d origin, out Vector3d direction, IList<string> warnings)
        {
            origin = Point3d.Origin;
            direction = Vector3d.ZAxis;

            if (axisProvided && axisGoo != null)
            {
                var line = Line.Unset;
                if (axisGoo.CastTo(out line) && line.IsValid && line.Length > Epsilon)
                {
                    origin = line.From;
                    direction = line.Direction;
                    if (!direction.Unitize()) direction = Vector3d.ZAxis;
                    return;
                }

                var pt = Point3d.Unset;
                if (axisGoo.CastTo(out pt) && pt.IsValid)
                {
                    origin = pt;
                    direction = Vector3d.ZAxis;
                    return;
                }

                warnings?.Add("Axis input could not be interpreted as a line or point. Using vertical bounding-box center axis.");
            }

            var bbox = path.Polyline.BoundingBox;
            // For a vertical axis only the X and Y of the origin affect the projected angles.
            // Using the bounding box's minimum Z does not change the result.
            origin = new Point3d(0.5 * (bbox.Min.X + bbox.Max.X), 0.5 * (bbox.Min.Y + bbox.Max.Y), bbox.Min.Z);
            direction = Vector3d.ZAxis;
        }

        /// <summary>
        /// Builds two unit vectors perpendicular to the axis. The reference is global Z unless the
        /// axis is within roughly 18° of Z (|dot| ≥ 0.95), where X is used so the cross product
        /// does not collapse. For the Z axis this gives xAxis = -Y and yAxis = X, so
        /// counter-clockwise motion about the axis increases the angle.
        /// </summary>
        private static void BuildAxisBasis(Vector3d axisDirection, out Vector3d xAxis, out Vector3d yAxis)
        {
            var globalRef = Math.Abs(axisDirection * Vector3d.ZAxis) < 0.95 ? Vector3d.ZAxis : Vector3d.XAxis;
            xAxis = Vector3d.CrossProduct(globalRef, axisDirection);
            if (!xAxis.Unitize()) xAxis = Vector3d.XAxis;
            yAxis = Vector3d.CrossProduct(axisDirection, xAxis);
            if (!yAxis.Unitize()) yAxis = Vector3d.YAxis;
        }

        /// <summary>
        /// Rewraps each step between consecutive angles into [-π, π] and accumulates it. For
        /// example, 3.0 followed by -3.0 gives a raw step of -6.0, rewrapped to about +0.283, for
        /// an unwrapped 3.283. This assumes no single segment sweeps more than half a turn around
        /// the axis.
        /// </summary>
        private static double[] UnwrapAngles(double[] angles)
        {
            var unwrapped = new double[angles.Length];
            if (angles.Length == 0) return unwrapped;
            unwrapped[0] = angles[0];
            for (int i = 1; i < angles.Length; i++)
            {
                double d = angles[i] - angles[i - 1];
                while (d > Math.PI) d -= 2.0 * Math.PI;
                while (d < -Math.PI) d += 2.0 * Math.PI;
                unwrapped[i] = unwrapped[i - 1] + d;
            }
            return unwrapped;
        }

        /// <summary>
        /// Sorts the values and walks them once, starting a new ID whenever a value is more than
        /// the tolerance away from the running mean of the current cluster. IDs therefore increase
        /// with value. For example, 0.2, 0.21, 0.4 at tolerance 0.05 give a mean of 0.205 for the
        /// first two, then a new cluster: IDs 0, 0, 1.
        /// </summary>
        private static int[] ClusterValuesToIds(double[] values, double tolerance)
        {
            var ids = new int[values.Length];
            if (values.Length == 0) return ids;
            var indexed = values.Select((value, index) => new { Value = value, Index = index }).OrderBy(x => x.Value).ToList();

            int currentId = 0;
            double currentMean = indexed[0].Value;
            int currentCount = 1;
            ids[indexed[0].Index] = currentId;

            for (int i = 1; i < indexed.Count; i++)
            {
                double v = indexed[i].Value;
                if (Math.Abs(v - currentMean) > tolerance)
                {
                    currentId++;
                    currentMean = v;
                    currentCount = 1;
                }
                else
                {
                    // The mean follows the cluster as values are added, so a slow ramp of closely
                    // spaced values can grow one cluster well beyond the tolerance from its first
                    // value.
                    currentMean = (currentMean * currentCount + v) / (currentCount + 1);
                    currentCount++;
                }
                ids[indexed[i].Index] = currentId;
            }
            return ids;
        }

        /// <summary>
        /// Uses about a third of the median gap between distinct sorted values, with a floor of
        /// 1e-4. For example, Z values 0, 0, 0.2, 0.2, 0.4 give gaps 0.2 and 0.2, a median of 0.2,
        /// and a tolerance of 0.07. Gaps of 1e-6 or less are ignored as duplicates.
        /// </summary>
        private static double EstimateTolerance(double[] values)
        {
            if (values == null || values.Length < 2) return 1e-4;
            var sorted = values.OrderBy(v => v).ToArray();
            var gaps = new List<double>();
            for (int i = 1; i < sorted.Length; i++)
            {
                double gap = Math.Abs(sorted[i] - sorted[i - 1]);
                if (gap > 1e-6) gaps.Add(gap);
            }
            if (gaps.Count == 0) return 1e-4;
            gaps.Sort();
            // Use roughly a third of a typical observed layer spacing.
            double median = gaps[gaps.Count / 2];
            return Math.Max(1e-4, median * 0.35);
        }

        /// <summary>
        /// Sums length divided by speed per layer, in the units those two values carry, using
        /// either baselines or working speeds. Both timing fields receive the same sum; the caller
        /// reads TimeBefore or TimeAfter as appropriate. The list is ordered by ascending layer ID.
        /// </summary>
        private static List<LayerTiming> ComputeLayerTimes(IList<SegmentRef> segments, int[] layerIds, bool useResultSpeeds)
        {
            var dict = new SortedDictionary<int, double>();
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                double speed = useResultSpeeds ? seg.Path.ResultSpeeds[seg.LocalIndex] : seg.BaselineSpeed;
                speed = Math.Max(speed, Epsilon);
                int layer = layerIds[i];
                if (!dict.ContainsKey(layer)) dict[layer] = 0.0;
                dict[layer] += seg.Length / speed;
            }
            return dict.Select(kv => new LayerTiming { LayerId = kv.Key, TimeBefore = kv.Value, TimeAfter = kv.Value }).ToList();
        }

        /// <summary>
        /// Gives every segment of a layer that is under target the scale layerTime /
        /// minimumLayerTime, and every other segment the scale 1. For example, a 2 s layer with a 5
        /// s target runs at 0.4 of its baseline, which stretches it to 5 s. The scales are then
        /// smoothed, turned into speeds, and corrected per layer.
        /// </summary>
        private static double[] ComputeResultSpeeds(IList<SegmentRef> segments, int[] layerIds, IList<LayerTiming> timingBefore, double minimumLayerTime, int transitionSegments)
        {
            var beforeByLayer = timingBefore.ToDictionary(t => t.LayerId, t => t.TimeBefore);
            var rawScale = new double[segments.Count];
            for (int i = 0; i < segments.Count; i++)
            {
                // A layer missing from the timing table is treated as already at target, so its
                // scale stays 1.
                double layerTime = beforeByLayer.TryGetValue(layerIds[i], out var t) ? t : minimumLayerTime;
                rawScale[i] = layerTime < minimumLayerTime ? Math.Max(0.0, layerTime / minimumLayerTime) : 1.0;
            }

            var smoothedScale = SmoothScales(rawScale, transitionSegments);
            var resultSpeeds = new double[segments.Count];
            for (int i = 0; i < segments.Count; i++)
                resultSpeeds[i] = Math.Max(Epsilon, segments[i].BaselineSpeed * smoothedScale[i]);

            // Smoothing can lower a layer below target, because neighbouring layers contribute
            // to the blend. Re-enforce the target by applying a per-layer corrective factor.
            EnforceMinimumTime(segments, layerIds, resultSpeeds, minimumLayerTime);
            return resultSpeeds;
        }

        /// <summary>
        /// Applies a triangular weighted moving average over ±N segments in flattened order, with
        /// weight N + 1 − distance. For N = 2 the weights are 1, 2, 3, 2, 1. Windows are cut off at
        /// the array ends and renormalized. Blending crosses path boundaries, and arrays shorter
        /// than 3 are returned unchanged.
        /// </summary>
        private static double[] SmoothScales(double[] rawScale, int transitionSegments)
        {
            var smoothed = new double[rawScale.Length];
            if (transitionSegments <= 0 || rawScale.Length < 3)
            {
                Array.Copy(rawScale, smoothed, rawScale.Length);
                return smoothed;
            }

            for (int i = 0; i < rawScale.Length; i++)
            {
                double sum = 0.0;
                double weightSum = 0.0;
                int start = Math.Max(0, i - transitionSegments);
                int end = Math.Min(rawScale.Length - 1, i + transitionSegments);
                for (int j = start; j <= end; j++)
                {
                    double d = Math.Abs(i - j);
                    double weight = transitionSegments + 1.0 - d;
                    sum += rawScale[j] * weight;
                    weightSum += weight;
                }
                smoothed[i] = weightSum > Epsilon ? sum / weightSum : rawScale[i];
            }
            return smoothed;
        }

        /// <summary>
        /// Re-times every layer at the current speeds and multiplies the speeds of each
        /// under-target layer by time / target. Because time is inversely proportional to speed, 4
        /// s with a 5 s target gives a factor of 0.8 and a result of 5 s, unless the Epsilon floor
        /// intervenes. Layers with zero total time are left as they are. Only slowing is applied,
        /// so neighbours that smoothing slowed down stay slower.
        /// </summary>
        private static void EnforceMinimumTime(IList<SegmentRef> segments, int[] layerIds, double[] speeds, double minimumLayerTime)
        {
            var layerTimes = new Dictionary<int, double>();
            for (int i = 0; i < segments.Count; i++)
            {
                int layer = layerIds[i];
                if (!layerTimes.ContainsKey(layer)) layerTimes[layer] = 0.0;
                layerTimes[layer] += segments[i].Length / Math.Max(speeds[i], Epsilon);
            }

            foreach (var kv in layerTimes)
            {
                if (kv.Value >= minimumLayerTime || kv.Value <= Epsilon) continue;
                double correction = kv.Value / minimumLayerTime;
                for (int i = 0; i < segments.Count; i++)
                {
                    if (layerIds[i] != kv.Key) continue;
                    speeds[i] = Math.Max(Epsilon, speeds[i] * correction);
                }
            }
        }

        /// <summary>
        /// Copies the flattened speeds into each path's ResultSpeeds, then writes them as the
        /// Feedrate segment channel. It also adds per-segment layer and scale channels and sets a
        /// metadata flag. GlobalSegmentStart maps each path's local segments to their positions in
        /// layerIds.
        /// </summary>
        private static void ApplySpeedsToWorkPaths(IList<WorkPath> workPaths, IList<SegmentRef> segments, double[] resultSpeeds, int[] layerIds)
        {
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                seg.Path.ResultSpeeds[seg.LocalIndex] = resultSpeeds[i];
            }

            foreach (var path in workPaths)
            {
                ModulatorUtils.SetSegmentChannel(path.Data, "Feedrate", path.ResultSpeeds);

                // Non-breaking debug metadata.
                ModulatorUtils.SetSegmentChannel(path.Data, "minimum_layer_time.layer", Enumerable.Range(0, path.SegmentCount).Select(i => (double)layerIds[path.GlobalSegmentStart + i]).ToArray());
                ModulatorUtils.SetSegmentChannel(path.Data, "minimum_layer_time.scale", Enumerable.Range(0, path.SegmentCount).Select(i =>
                {
                    double baseline = Math.Max(path.BaselineSpeeds[i], Epsilon);
                    // The scale is measured against the sanitized baseline, so a segment whose
                    // Feedrate was replaced by 100 reports its ratio to 100.
                    return path.ResultSpeeds[i] / baseline;
                }).ToArray());

                if (path.Data.Metadata == null)
                    path.Data.Metadata = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                path.Data.Metadata["minimum_layer_time.applied"] = true;
            }
        }

        /// <summary>
        /// Working state for one toolpath. Lengths, BaselineSpeeds and ResultSpeeds are indexed by
        /// local segment. GlobalSegmentStart is the index of segment 0 in the flattened arrays and
        /// is valid only after BuildSegmentRefs.
        /// </summary>
        private sealed class WorkPath
        {
            public ToolpathData Data { get; set; }
            public Polyline Polyline { get; set; }
            public int SegmentCount => Polyline?.SegmentCount ?? 0;
            public int GlobalSegmentStart { get; set; }
            public double[] Lengths { get; set; }
            public double[] BaselineSpeeds { get; set; }
            public double[] ResultSpeeds { get; set; }
        }

        /// <summary>
        /// One entry per polyline segment, linking a flattened index back to its WorkPath and local
        /// index. BaselineSpeed and Length are copied in at build time, while result speeds are
        /// read through Path.
        /// </summary>
        private sealed class SegmentRef
        {
            public WorkPath Path { get; set; }
            public int LocalIndex { get; set; }
            public int GlobalIndex { get; set; }
            public double Length { get; set; }
            public double BaselineSpeed { get; set; }
            public Point3d MidPoint { get; set; }
        }

        /// <summary>
        /// Per-layer time totals. ComputeLayerTimes fills both fields with the same sum for
        /// whichever speed set it was given.
        /// </summary>
        private sealed class LayerTiming
        {
            public int LayerId { get; set; }
            public double TimeBefore { get; set; }
            public double TimeAfter { get; set; }
        }

        /// <summary>
        /// The numeric values match the integer Mode input and the 0 to 3 clamp in SolveInstance.
        /// </summary>
        private enum LayerDetectionMode
        {
            Auto = 0,
            ExplicitLayerIds = 1,
            PlanarZ = 2,
            VaseTurn = 3
        }

        /// <summary>
        /// LayerIds has one entry per flattened segment. UsedMode records the strategy that
        /// actually ran, which can differ from the requested one in Auto mode.
        /// </summary>
        private sealed class LayerDetectionResult
        {
            public int[] LayerIds { get; set; }
            public List<Point3d> LayerStartPoints { get; set; } = new List<Point3d>();
            public LayerDetectionMode UsedMode { get; set; }
        }

        protected override Bitmap Icon => Resources.FDM_Modulator_layertime;

        /// <summary>
        /// Grasshopper identifies this component in saved definitions by this GUID, so changing it
        /// breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("2e89984d-467f-49aa-82da-c628174567a5");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
