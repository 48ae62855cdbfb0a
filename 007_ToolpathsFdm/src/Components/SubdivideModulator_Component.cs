/*
 * Resamples a toolpath into shorter straight segments, either toward a target segment length or by
 * splitting each segment into a fixed count, then rebuilds every per-segment channel to fit the
 * new segment count. SolveInstance checks that one mode is usable, clamps the remap mode, reads
 * the optional mask and routes toolpaths and operations to ApplyToToolpath. That method works on a
 * duplicate: it builds the new polyline from the cached one or the path curve, stores it, updates
 * SegmentLength, remaps channels by arc-length position and records metadata and a displacement
 * warning. Geometry failures return the input goo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components
{
    public class SubdivideModulator_Component : GH_Component
    {
        /// <summary>
        /// Shared tolerance: lengths at or below it count as disabled or degenerate, and it is the
        /// epsilon for deciding whether a closed result already ends on its first point.
        /// </summary>
        private const double LengthTol = 1e-6;
        /// <summary>
        /// Index of the Mask input, the seventh registered; used to test whether that input has a
        /// source.
        /// </summary>
        private const int MaskInputIndex = 6;

        public SubdivideModulator_Component()
          : base("Modulator: Subdivide", "Mod Subdivide", "Resamples toolpaths using either a target segment length or a fixed number of subdivisions per segment while remapping per-segment attributes.", "Toolpaths", "Modulators")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to subdivide.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Segment Length", "SegL", "Target segment length (mm). Use 0 to disable.", GH_ParamAccess.item, 0.0);
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Divisions Per Segment", "Div", "Number of subdivisions per original segment (ignored when Segment Length > 0).", GH_ParamAccess.item, 0);
            pManager[2].Optional = true;
            pManager.AddIntegerParameter("Remap Mode", "Remap", "Remap strategy for per-segment attributes (0=Constant,1=Nearest,2=Linear,3=Wrap,4=RepeatLast).", GH_ParamAccess.item, (int)RemapMode.Linear);
            pManager.AddBooleanParameter("Respect Closed", "Closed", "Preserve closure when the input curve is closed.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Subdivide Polylines", "SubPoly", "When true, even perfectly straight polyline segments are subdivided according to Segment Length.", GH_ParamAccess.item, false);
            pManager[5].Optional = true;
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment mask (0..1) controlling how strongly the subdivision is applied along each original segment.", GH_ParamAccess.list);
            // The mask is registered last, so its index comes from ParamCount.
            int maskIndex = pManager.ParamCount - 1;
            pManager[maskIndex].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Subdivided toolpath or operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo inputGoo = null;
            if (!DA.GetData(0, ref inputGoo)) return;

            double segmentLength = 0.0;
            DA.GetData(1, ref segmentLength);

            int divisions = 0;
            DA.GetData(2, ref divisions);

            // At least one usable mode is required, a length above LengthTol or more than one
            // division; e.g. length 0 with divisions 1 stops here with no output.
            if (segmentLength <= LengthTol && divisions <= 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Provide either a positive segment length or a divisions value greater than 1.");
                return;
            }

            // When both are set the length path wins, because ApplyToToolpath tests segmentLength
            // first.
            if (segmentLength > LengthTol && divisions > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Both Segment Length and Divisions were supplied. Segment Length takes priority.");
            }

            int remapModeIndex = 2;
            DA.GetData(3, ref remapModeIndex);
            // The remap index is clamped to 0..4 before the cast, e.g. 9 becomes RepeatLast.
            if (remapModeIndex < 0) remapModeIndex = 0;
            if (remapModeIndex > (int)RemapMode.RepeatLast) remapModeIndex = (int)RemapMode.RepeatLast;
            var remapMode = (RemapMode)remapModeIndex;

            bool respectClosed = true;
            DA.GetData(4, ref respectClosed);

            bool subdividePolylines = false;
            DA.GetData(5, ref subdividePolylines);

            var maskValues = new List<double>();
            // Mask values are read only when the input has a wired source.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided) DA.GetDataList(MaskInputIndex, maskValues);

            if (inputGoo is ToolpathGoo tgoo)
            {
                var updated = ApplyToToolpath(tgoo, segmentLength, divisions, remapMode, respectClosed, subdividePolylines, maskValues, maskProvided);
                DA.SetData(0, updated);
                return;
            }

            if (inputGoo is OperationGoo ogoo)
            {
                var updated = ApplyToOperation(ogoo, segmentLength, divisions, remapMode, respectClosed, subdividePolylines, maskValues, maskProvided);
                DA.SetData(0, updated);
                return;
            }

            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input must be a Toolpath or an Operation.");
        }

        private OperationGoo ApplyToOperation(OperationGoo ogoo, double segmentLength, int divisions, RemapMode remapMode, bool respectClosed, bool subdividePolylines, IList<double> maskValues, bool maskProvided)
        {
            // Each toolpath of the duplicated operation is replaced by its subdivided copy, and
            // the same mask list is applied to each of them.
            var data = ogoo.Value.Duplicate();
            for (int i = 0; i < data.Toolpaths.Count; i++)
            {
                data.Toolpaths[i] = ApplyToToolpath(data.Toolpaths[i], segmentLength, divisions, remapMode, respectClosed, subdividePolylines, maskValues, maskProvided);
            }
            return new OperationGoo(data);
        }

        private ToolpathGoo ApplyToToolpath(ToolpathGoo source, double segmentLength, int divisions, RemapMode remapMode, bool respectClosed, bool subdividePolylines, IList<double> maskValues, bool maskProvided)
        {
            var original = source.Value;
            var data = original.Duplicate();

            // In divisions mode the stored SegmentLength is used instead, only as the argument for
            // fetching the cached polyline.
            double targetLength = segmentLength;
            if (targetLength <= LengthTol)
            {
                targetLength = data.SegmentLength;
            }

            // The cached polyline comes from the unmodified original and is the geometry that both
            // the mask and the channel remap refer to.
            var originalPolyline = original.GetCachedPolyline(targetLength);
            if (originalPolyline == null || originalPolyline.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unable to obtain polyline representation of the toolpath.");
                // Returning source rather than the duplicate hands back the toolpath exactly as
                // received.
                return source;
            }

            var maskWarnings = new List<string>();
            var maskPerOriginalSegment = ModulatorUtils.ResolveMaskPerSegment(originalPolyline, maskValues, maskProvided, maskWarnings);
            foreach (var warning in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                data.Warnings.Add(warning);
            }

            // Length mode with a mask splits the cached polyline so mask indices line up with its
            // segments; without a mask it resamples the path curve itself. Divisions mode always
            // works from the cached polyline and requests at least 2 pieces per segment.
            Polyline newPolyline = segmentLength > LengthTol
                ? (maskPerOriginalSegment != null
                    ? SubdividePolyline(originalPolyline, segmentLength, respectClosed, subdividePolylines, maskPerOriginalSegment)
                    : BuildBySegmentLength(data.PathGeometry, segmentLength, respectClosed, subdividePolylines))
                : BuildByDivisions(originalPolyline, Math.Max(2, divisions), respectClosed, maskPerOriginalSegment);

            if (newPolyline == null || newPolyline.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Subdivision produced an invalid polyline.");
                return source;
            }

            var newCurve = new PolylineCurve(newPolyline);
            data.PathGeometry = newCurve;
            data.SetCachedPolyline(newPolyline);

            // SegmentLength stores the requested length in length mode; in divisions mode it
            // stores the new average, e.g. a 10 mm path split into 4 segments stores 2.5.
            if (segmentLength > LengthTol)
            {
                data.SegmentLength = segmentLength;
            }
            else
            {
                double avg = newPolyline.Length / Math.Max(1, newPolyline.SegmentCount);
                data.SegmentLength = avg;
            }

            // Channels are remapped only after the new polyline exists, because their new length
            // is its segment count.
            RemapSegmentChannels(originalPolyline, newPolyline, data, remapMode);
            AnnotateMetadata(originalPolyline, newPolyline, data, segmentLength > LengthTol, remapMode, subdividePolylines);
            HandleDisplacementState(data);

            return new ToolpathGoo(data);
        }

        /// <summary>
        /// Polyline curves are split segment by segment, without a mask, keeping every original
        /// vertex; other curves are replaced by the points CurveDivider.Divide returns and closed
        /// by appending the first point when closure is respected, the curve is closed and the ends
        /// differ by more than LengthTol. subdividePolylines affects only the polyline branch.
        /// Returns null for a null curve or fewer than two points.
        /// </summary>
        private static Polyline BuildBySegmentLength(Curve curve, double segmentLength, bool respectClosed, bool subdividePolylines)
        {
            if (curve == null) return null;

            var polyline = curve as PolylineCurve;
            if (polyline != null)
            {
                return SubdividePolyline(polyline.ToPolyline(), segmentLength, respectClosed, subdividePolylines);
            }

            var curvePoints = CurveDivider.Divide(curve, segmentLength);
            if (curvePoints.Count < 2) return null;

            var result = new Polyline(curvePoints);
            if (respectClosed && curve.IsClosed)
            {
                if (!result[result.Count - 1].EpsilonEquals(result[0], LengthTol))
                {
                    result.Add(result[0]);
                }
            }
            return result;
        }

        /// <summary>
        /// Splits each straight segment into equal pieces while keeping every original vertex;
        /// pieces = ceil(length / segmentLength), e.g. a 10 mm segment at 3 mm gives 4 pieces of
        /// 2.5 mm.
        /// </summary>
        private static Polyline SubdividePolyline(Polyline source, double segmentLength, bool respectClosed, bool forceSubdivide, double[] maskPerSegment = null)
        {
            if (source == null || source.Count < 2) return null;

            var result = new Polyline();
            bool closed = respectClosed && source.IsClosed;
            int segments = source.SegmentCount;

            for (int i = 0; i < segments; i++)
            {
                var a = source[i];
                var b = source[i + 1];
                if (i == 0)
                {
                    result.Add(a);
                }

                double length = a.DistanceTo(b);
                // A zero-length segment adds its end point without splitting; on the closing
                // segment of a closed result it is skipped and the closure step below restores it.
                if (length <= LengthTol)
                {
                    if (!closed || i != segments - 1)
                        result.Add(b);
                    continue;
                }

                double targetLength = Math.Max(segmentLength, LengthTol);
                int pieces = Math.Max(1, (int)Math.Ceiling(length / targetLength));
                // Without forcing, a segment no longer than the target plus tolerance stays whole,
                // even where the ceiling above came out as 2.
                if (!forceSubdivide && length <= targetLength + LengthTol)
                {
                    pieces = 1;
                }

                // The mask scales the piece count between 1 (mask 0) and the full count (mask 1):
                // 4 pieces with mask 0.5 gives a multiplier of 2.5, which Math.Round turns into 2
                // by rounding half to even. Segments past the end of the mask array keep the full
                // count.
                if (maskPerSegment != null && i < maskPerSegment.Length)
                {
                    double maskValue = Math.Max(0.0, Math.Min(1.0, maskPerSegment[i]));
                    double multiplier = 1.0 + maskValue * (pieces - 1.0);
                    pieces = Math.Max(1, (int)Math.Round(multiplier));
                }

                for (int j = 1; j <= pieces; j++)
                {
                    // On the last segment of a closed result the final point would repeat the
                    // start, so it is left out here and added once by the closure step.
                    if (closed && i == segments - 1 && j == pieces)
                        break;

                    double t = j / (double)pieces;
                    var point = a + (b - a) * t;
                    result.Add(point);
                }
            }

            // The first point is appended only if the last one is not already within LengthTol of
            // it, so a closed result ends on its start exactly once.
            if (closed)
            {
                if (!result[result.Count - 1].EpsilonEquals(result[0], LengthTol))
                {
                    result.Add(result[0]);
                }
            }

            return result;
        }

        /// <summary>
        /// Splits every segment of the polyline, whatever its length, into the same number of equal
        /// pieces, e.g. 3 divisions turn a 6 mm segment into three 2 mm pieces. The mask scales
        /// that count as in SubdividePolyline, e.g. 5 divisions with mask 0.5 give 3.
        /// </summary>
        private static Polyline BuildByDivisions(Polyline original, int divisions, bool respectClosed, double[] maskPerSegment = null)
        {
            if (original == null || original.Count < 2) return null;

            var result = new Polyline();
            bool closed = respectClosed && original.IsClosed;
            int segments = original.SegmentCount;

            for (int i = 0; i < segments; i++)
            {
                var a = original[i];
                // For a closed result the last segment ends at the first vertex.
                var b = (closed && i == segments - 1) ? original[0] : original[i + 1];

                if (i == 0)
                {
                    result.Add(a);
                }

                int pieces = Math.Max(1, divisions);
                if (maskPerSegment != null && i < maskPerSegment.Length)
                {
                    double maskValue = Math.Max(0.0, Math.Min(1.0, maskPerSegment[i]));
                    double multiplier = 1.0 + maskValue * (pieces - 1.0);
                    pieces = Math.Max(1, (int)Math.Round(multiplier));
                }

                for (int j = 1; j <= pieces; j++)
                {
                    if (closed && i == segments - 1 && j == pieces)
                        break;

                    double t = j / (double)pieces;
                    var point = a + (b - a) * t;
                    result.Add(point);
                }
            }

            if (closed && result.Count > 0)
            {
                if (!result[result.Count - 1].EpsilonEquals(result[0], LengthTol))
                {
                    result.Add(result[0]);
                }
            }

            return result;
        }

        private void RemapSegmentChannels(Polyline originalPoly, Polyline newPoly, ToolpathData data, RemapMode remapMode)
        {
            if (data.SegmentChannels == null || data.SegmentChannels.Count == 0) return;

            // The rebuilt dictionary keeps the original key comparer, so channel lookups behave
            // the same afterwards.
            var updated = new Dictionary<string, double[]>(data.SegmentChannels.Comparer);

            foreach (var kvp in data.SegmentChannels)
            {
                var oldValues = kvp.Value;
                // Channels with null or empty arrays are not copied, so they are absent from the
                // rebuilt dictionary.
                if (oldValues == null || oldValues.Length == 0)
                {
                    continue;
                }

                var remapped = RemapChannelValues(originalPoly, newPoly, oldValues, remapMode);
                // When remapping gives null, the old array is kept at its old length and a warning
                // is stored on the toolpath.
                if (remapped == null)
                {
                    data.Warnings.Add($"Channel '{kvp.Key}' could not be remapped; original values were preserved.");
                    updated[kvp.Key] = oldValues;
                    continue;
                }

                updated[kvp.Key] = remapped;
            }

            data.SegmentChannels = updated;
        }

        /// <summary>
        /// Returns one value per new segment, and single-value channels are simply repeated.
        /// Constant takes the first value, Wrap cycles by index (3 old and 7 new give indices
        /// 0,1,2,0,1,2,0) and RepeatLast holds the last index. Nearest and Linear compare segment
        /// midpoints as fractions of total length, so they follow position along the path rather
        /// than index.
        /// </summary>
        private static double[] RemapChannelValues(Polyline originalPoly, Polyline newPoly, double[] oldValues, RemapMode remapMode)
        {
            int oldCount = oldValues.Length;
            int newCount = newPoly.SegmentCount;
            if (oldCount == 0 || newCount == 0)
            {
                return null;
            }

            if (oldCount == 1)
            {
                return Enumerable.Repeat(oldValues[0], newCount).ToArray();
            }

            var originalMid = ComputeSegmentMidParameters(originalPoly);
            var newMid = ComputeSegmentMidParameters(newPoly);

            switch (remapMode)
            {
                case RemapMode.Constant:
                    return Enumerable.Repeat(oldValues[0], newCount).ToArray();

                case RemapMode.Wrap:
                    {
                        var result = new double[newCount];
                        for (int i = 0; i < newCount; i++)
                        {
                            result[i] = oldValues[i % oldCount];
                        }
                        return result;
                    }

                case RemapMode.RepeatLast:
                    {
                        var result = new double[newCount];
                        for (int i = 0; i < newCount; i++)
                        {
                            int idx = Math.Min(i, oldCount - 1);
                            result[i] = oldValues[idx];
                        }
                        return result;
                    }

                case RemapMode.Nearest:
                    {
                        var result = new double[newCount];
                        for (int i = 0; i < newCount; i++)
                        {
                            double target = newMid[i];
                            // Ties keep the earlier original segment, because only a strictly
                            // smaller distance replaces the best.
                            int bestIndex = 0;
                            double bestDistance = double.MaxValue;
                            for (int j = 0; j < originalMid.Length; j++)
                            {
                                double dist = Math.Abs(target - originalMid[j]);
                                if (dist < bestDistance)
                                {
                                    bestDistance = dist;
                                    bestIndex = j;
                                }
                            }
                            result[i] = oldValues[bestIndex];
                        }
                        return result;
                    }

                case RemapMode.Linear:
                    {
                        var result = new double[newCount];
                        for (int i = 0; i < newCount; i++)
                        {
                            double t = newMid[i];
                            // Takes the last original midpoint at or before t and blends toward
                            // the next one. With two equal original segments (mids 0.25 and 0.75)
                            // and four new ones, t=0.375 gives frac 0.25, so 0.75*v0 + 0.25*v1;
                            // t=0.125 precedes every midpoint and takes v0, and t=0.875 lies past
                            // the last and takes v1.
                            int index = Array.FindLastIndex(originalMid, m => m <= t);
                            if (index < 0)
                            {
                                result[i] = oldValues[0];
                            }
                            else if (index >= oldCount - 1)
                            {
                                result[i] = oldValues[oldCount - 1];
                            }
                            else
                            {
                                double t0 = originalMid[index];
                                double t1 = originalMid[index + 1];
                                // The 1e-9 floor keeps the division finite when two midpoints
                                // coincide.
                                double frac = (t - t0) / Math.Max(1e-9, (t1 - t0));
                                result[i] = oldValues[index] * (1.0 - frac) + oldValues[index + 1] * frac;
                            }
                        }
                        return result;
                    }
            }

            // Reached only for a mode the switch does not cover.
            return null;
        }

        /// <summary>
        /// Returns each segment's midpoint as a fraction of total polyline length, e.g. lengths 1
        /// and 3 give 0.125 and 0.625. A polyline whose total length is at most LengthTol maps
        /// every midpoint to 0.
        /// </summary>
        private static double[] ComputeSegmentMidParameters(Polyline polyline)
        {
            int count = polyline.SegmentCount;
            var mids = new double[count];
            double totalLength = 0.0;
            var lengths = new double[count];
            for (int i = 0; i < count; i++)
            {
                var a = polyline[i];
                var b = polyline[i + 1];
                double length = a.DistanceTo(b);
                lengths[i] = length;
                totalLength += length;
            }

            if (totalLength <= LengthTol)
            {
                for (int i = 0; i < count; i++) mids[i] = 0.0;
                return mids;
            }

            double cumulative = 0.0;
            for (int i = 0; i < count; i++)
            {
                double startT = cumulative / totalLength;
                cumulative += lengths[i];
                double endT = cumulative / totalLength;
                mids[i] = 0.5 * (startT + endT);
            }

            return mids;
        }

        /// <summary>
        /// Writes the subdivide.* keys on each run, overwriting earlier values, and creates a
        /// case-insensitive dictionary if none exists. The timestamp is UTC in round-trip format.
        /// forcePolylines is written only in length mode, so a value from an earlier run stays when
        /// divisions mode is used later.
        /// </summary>
        private void AnnotateMetadata(Polyline originalPoly, Polyline newPoly, ToolpathData data, bool usedSegmentLength, RemapMode remapMode, bool subdividePolylines)
        {
            if (data.Metadata == null)
            {
                data.Metadata = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            }

            data.Metadata["subdivide.mode"] = usedSegmentLength ? "SegmentLength" : "Divisions";
            data.Metadata["subdivide.sourceSegments"] = originalPoly.SegmentCount;
            data.Metadata["subdivide.resultSegments"] = newPoly.SegmentCount;
            data.Metadata["subdivide.remap"] = remapMode.ToString();
            data.Metadata["subdivide.timestamp"] = DateTime.UtcNow.ToString("o");

            if (usedSegmentLength)
            {
                data.Metadata["subdivide.forcePolylines"] = subdividePolylines;
            }
        }

        /// <summary>
        /// Adds the reapply-displacement warning when the parameters hold a current normal or
        /// vector displacement key; the Contains check keeps repeated runs from stacking the same
        /// message.
        /// </summary>
        private void HandleDisplacementState(ToolpathData data)
        {
            if (data.Parameters == null) return;

            bool hasNormal = data.Parameters.ContainsKey("normal.displacement.current");
            bool hasVector = data.Parameters.ContainsKey("vector.displacement.current");

            if (hasNormal || hasVector)
            {
                const string warningMessage = "Existing displacement modulators should be reapplied after subdivision for accurate results.";
                if (!data.Warnings.Contains(warningMessage))
                {
                    data.Warnings.Add(warningMessage);
                }
            }
        }

        protected override System.Drawing.Bitmap Icon => Resources.Core_SubdivideModulator_icon;
        public override Guid ComponentGuid => new Guid("b1c7b6d5-5c17-4c4a-a681-59ee55bdbd95");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Values match the Remap input's description and are reached by casting the clamped input
        /// in SolveInstance.
        /// </summary>
        private enum RemapMode
        {
            Constant = 0,
            Nearest = 1,
            Linear = 2,
            Wrap = 3,
            RepeatLast = 4
        }
    }
}
