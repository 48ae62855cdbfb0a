/*
 * Grasshopper component that resamples a toolpath's polyline, either by a target segment length or
 * by a fixed number of divisions per segment, and then remaps every per-segment channel array onto
 * the new segment count. SolveInstance reads and validates the inputs and hands them to
 * ApplyToToolpath. ApplyToToolpath works on the toolpath's Duplicate: it takes the cached polyline
 * as the reference shape, resolves an optional per-segment mask, picks a subdivision builder, and
 * writes the new geometry and cache back. It then remaps channels against the reference polyline,
 * stamps subdivide.* metadata and flags any displacement parameters. On any failure the incoming
 * goo is returned as is.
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

namespace Toolpaths.Components
{
    /// <summary>
    /// Subdivide modulator: normalizes toolpath detail by resampling segments either by target length or by an explicit
    /// number of subdivisions, then remaps per-segment channels so the toolpath keeps its authored behaviour.
    /// </summary>
    public class SubdivideModulator_Component : GH_Component
    {
        /// <summary>
        /// Shared tolerance: a Segment Length at or below it counts as disabled, segments at or
        /// below it count as degenerate, and points closer than it count as the same closing point.
        /// </summary>
        private const double LengthTol = 1e-06;
        /// <summary>
        /// Index of the Mask input, the seventh parameter registered below; it must stay in step
        /// with the registration order.
        /// </summary>
        private const int MaskInputIndex = 6;

        /// <summary>
        /// The integer values match the numbering in the Remap input's description, and
        /// SolveInstance clamps user input into this range.
        /// </summary>
        private enum RemapMode
        {
            Constant = 0,
            Nearest = 1,
            Linear = 2,
            Wrap = 3,
            RepeatLast = 4
        }

        public SubdivideModulator_Component()
            : base("Modulator: Subdivide", "Mod Subdivide", "Resamples toolpaths using either a target segment length or a fixed number of subdivisions per segment while remapping per-segment attributes.", "Toolpaths", "Modulators")
        {
        }

        #region Inputs / Outputs

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath to subdivide.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Segment Length", "SegL", "Target segment length (mm). Use 0 to disable.", GH_ParamAccess.item, 0);
            // Segment Length, Divisions, Subdivide Polylines and Mask are marked optional, so
            // their defaults or an empty list apply when nothing is wired.
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Divisions Per Segment", "Div", "Number of subdivisions per original segment (ignored when Segment Length > 0).", GH_ParamAccess.item, 0);
            pManager[2].Optional = true;
            pManager.AddIntegerParameter("Remap Mode", "Remap", "Remap strategy for per-segment attributes (0=Constant,1=Nearest,2=Linear,3=Wrap,4=RepeatLast).", GH_ParamAccess.item, (int)RemapMode.Linear);
            pManager.AddBooleanParameter("Respect Closed", "Closed", "Preserve closure when the input curve is closed.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Subdivide Polylines", "SubPoly", "When true, even perfectly straight polyline segments are subdivided according to Segment Length.", GH_ParamAccess.item, false);
            pManager[5].Optional = true;
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment mask (0..1) controlling how strongly the subdivision is applied along each original segment.", GH_ParamAccess.list);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T", "Subdivided toolpath.", GH_ParamAccess.item);
        }

        #endregion

        #region Solve

        /// <summary>
        /// Reads inputs by index in registration order, rejects an unusable length/divisions pair,
        /// and writes one ToolpathGoo to the output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo goo = null;
            if (!DA.GetData(0, ref goo))
                return;

            double segmentLength = 0.0;
            DA.GetData(1, ref segmentLength);

            int divisions = 0;
            DA.GetData(2, ref divisions);

            // At least one resampling rule must do something. For example, SegL 0 with Div 1 is
            // rejected, because one division per segment would reproduce the input.
            if (segmentLength <= LengthTol && divisions <= 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Provide either a positive segment length or a divisions value greater than 1.");
                return;
            }

            // Only a warning: ApplyToToolpath checks segmentLength first, so divisions is ignored
            // in this case.
            if (segmentLength > LengthTol && divisions > 1)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Both Segment Length and Divisions were supplied. Segment Length takes priority.");
            }

            int modeValue = (int)RemapMode.Linear;
            DA.GetData(3, ref modeValue);
            // Out-of-range codes are clamped rather than rejected. For example, 7 becomes
            // RepeatLast and -2 becomes Constant.
            if (modeValue < (int)RemapMode.Constant) modeValue = (int)RemapMode.Constant;
            if (modeValue > (int)RemapMode.RepeatLast) modeValue = (int)RemapMode.RepeatLast;
            var remapMode = (RemapMode)modeValue;

            bool respectClosed = true;
            DA.GetData(4, ref respectClosed);

            bool subdividePolylines = false;
            DA.GetData(5, ref subdividePolylines);

            var maskValues = new List<double>();
            // The mask counts as provided only when a source is wired into that input; otherwise
            // an empty list and a false flag go to ResolveMaskPerSegment.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(MaskInputIndex, maskValues);
            }

            if (goo is ToolpathGoo toolpath)
            {
                var result = ApplyToToolpath(toolpath, segmentLength, divisions, remapMode, respectClosed, subdividePolylines, maskValues, maskProvided);
                // On failure ApplyToToolpath returns the source goo, so the output then carries
                // the unchanged input toolpath.
                DA.SetData(0, result);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.");
            }
        }

        /// <summary>
        /// All edits go to the object returned by Duplicate; original.GetCachedPolyline supplies
        /// the reference shape for the mask, division mode and channel remapping.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(
            ToolpathGoo source,
            double segmentLength,
            int divisions,
            RemapMode remapMode,
            bool respectClosed,
            bool subdividePolylines,
            IList<double> maskValues,
            bool maskProvided)
        {
            var original = source.Value;
            var duplicate = original.Duplicate();

            // In divisions mode the stored SegmentLength stands in, and it is used only to request
            // the cached polyline.
            double targetLength = segmentLength;
            if (targetLength <= LengthTol)
            {
                targetLength = duplicate.SegmentLength;
            }

            // Taken from the original, so the segment indices of basePoly match the existing
            // channel arrays and the mask resolution.
            var basePoly = original.GetCachedPolyline(targetLength);
            if (basePoly == null || basePoly.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unable to obtain polyline representation of the toolpath.");
                return source;
            }

            var maskResolution = new List<string>();
            // ResolveMaskPerSegment fills maskResolution with warning text, which is surfaced both
            // as a component message and on the toolpath itself.
            double[] resolvedMask = ModulatorUtils.ResolveMaskPerSegment(basePoly, maskValues, maskProvided, maskResolution);

            foreach (var warning in maskResolution)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                duplicate.Warnings.Add(warning);
            }

            Polyline newPolyline;
            // With a mask, the cached polyline is subdivided so mask index i lines up with
            // basePoly segment i. Without one, the real PathGeometry is resampled.
            if (segmentLength > LengthTol)
            {
                newPolyline = resolvedMask != null
                    ? SubdividePolyline(basePoly, segmentLength, respectClosed, subdividePolylines, resolvedMask)
                    : BuildBySegmentLength(duplicate.PathGeometry, segmentLength, respectClosed, subdividePolylines);
            }
            else
            {
                // Validation already guarantees divisions above 1 in this branch; Math.Max keeps
                // at least two pieces per segment.
                newPolyline = BuildByDivisions(basePoly, Math.Max(2, divisions), respectClosed, resolvedMask);
            }

            if (newPolyline == null || newPolyline.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Subdivision produced an invalid polyline.");
                return source;
            }

            // The geometry and the cached polyline are replaced together with the same new
            // polyline.
            var newCurve = new PolylineCurve(newPolyline);
            duplicate.PathGeometry = newCurve;
            duplicate.SetCachedPolyline(newPolyline);

            if (segmentLength > LengthTol)
            {
                duplicate.SegmentLength = segmentLength;
            }
            else
            {
                // In divisions mode the stored length becomes the mean segment length. For
                // example, a 100 mm path in 8 segments stores 12.5.
                double avg = newPolyline.Length / Math.Max(1, newPolyline.SegmentCount);
                duplicate.SegmentLength = avg;
            }

            // Order matters: channels are remapped against basePoly before metadata records the
            // source and result segment counts.
            RemapSegmentChannels(basePoly, newPolyline, duplicate, remapMode);
            AnnotateMetadata(basePoly, newPolyline, duplicate, segmentLength > LengthTol, remapMode, subdividePolylines);
            HandleDisplacementState(duplicate);

            return new ToolpathGoo(duplicate);
        }

        #endregion

        #region Subdivision helpers

        /// <summary>
        /// Polyline curves go through SubdividePolyline so their vertices are kept. Other curves
        /// are divided by CurveDivider, and a closed curve gets its start point appended when the
        /// last point misses it.
        /// </summary>
        private static Polyline BuildBySegmentLength(Curve curve, double segmentLength, bool respectClosed, bool subdividePolylines)
        {
            if (curve == null)
                return null;

            if (curve is PolylineCurve polyCurve)
            {
                var srcPoly = polyCurve.ToPolyline();
                return SubdividePolyline(srcPoly, segmentLength, respectClosed, forceSubdivide: subdividePolylines);
            }

            var points = CurveDivider.Divide(curve, segmentLength);
            if (points.Count < 2)
                return null;

            var poly = new Polyline(points);
            if (respectClosed && curve.IsClosed && !poly[poly.Count - 1].EpsilonEquals(poly[0], LengthTol))
            {
                poly.Add(poly[0]);
            }

            return poly;
        }

        /// <summary>
        /// Splits each segment into equal pieces. For example, a 10 mm segment with a 3 mm target
        /// gives Ceiling(3.33) = 4 pieces of 2.5 mm. The first point is added once, and each
        /// segment then adds only its new points and its end point.
        /// </summary>
        private static Polyline SubdividePolyline(Polyline source, double segmentLength, bool respectClosed, bool forceSubdivide, double[] maskPerSegment = null)
        {
            if (source == null || source.Count < 2)
                return null;

            var result = new Polyline();
            bool closed = respectClosed && source.IsClosed;

            int segmentCount = source.SegmentCount;
            for (int i = 0; i < segmentCount; i++)
            {
                var p0 = source[i];
                var p1 = source[i + 1];
                if (i == 0)
                {
                    result.Add(p0);
                }

                double length = p0.DistanceTo(p1);
                if (length <= LengthTol)
                {
                        // A near-zero segment adds only its end point, except as the closing
                        // segment of a closed path, whose end is re-added after the loop.
                        if (!closed || i != segmentCount - 1)
                        result.Add(p1);
                    continue;
                }

                double desiredLength = Math.Max(segmentLength, LengthTol);
                int segments = Math.Max(1, (int)Math.Ceiling(length / desiredLength));
                // Unless forced, a segment at most LengthTol longer than the target stays whole
                // instead of Ceiling rounding it up to two pieces.
                if (!forceSubdivide && length <= desiredLength + LengthTol)
                {
                    segments = 1;
                }

                if (maskPerSegment != null && i < maskPerSegment.Length)
                {
                    // The mask scales between one piece at 0 and the full count at 1. For example,
                    // 4 pieces with mask 0.5 gives 2.5, which Math.Round takes to 2 by rounding
                    // half to even.
                    double mask = Math.Max(0.0, Math.Min(1.0, maskPerSegment[i]));
                    double scaled = 1.0 + mask * (segments - 1.0);
                    segments = Math.Max(1, (int)Math.Round(scaled));
                }

                for (int s = 1; s <= segments; s++)
                {
                    // The closing point is skipped here and appended once by the check after the
                    // loop, so a closed result ends on exactly result[0].
                    if (closed && i == segmentCount - 1 && s == segments)
                    {
                        break;
                    }

                    double t = (double)s / segments;
                    var pt = p0 + (p1 - p0) * t;
                    result.Add(pt);
                }
            }

            if (closed && !result[result.Count - 1].EpsilonEquals(result[0], LengthTol))
            {
                result.Add(result[0]);
            }

            return result;
        }

        /// <summary>
        /// Every segment gets the same number of equal pieces, reduced by the mask in the same way
        /// as SubdividePolyline. For example, 3 divisions on a 3 mm segment add points at 1, 2 and
        /// 3 mm.
        /// </summary>
        private static Polyline BuildByDivisions(Polyline original, int divisions, bool respectClosed, double[] maskPerSegment = null)
        {
            if (original == null || original.Count < 2)
                return null;

            var result = new Polyline();
            bool closed = respectClosed && original.IsClosed;
            int segmentCount = original.SegmentCount;

            for (int i = 0; i < segmentCount; i++)
            {
                var p0 = original[i];
                // For the closing segment of a closed path, the end is taken as the first point
                // explicitly.
                var p1 = (closed && i == segmentCount - 1) ? original[0] : original[i + 1];
                if (i == 0)
                {
                    result.Add(p0);
                }

                int subdivisions = Math.Max(1, divisions);
                if (maskPerSegment != null && i < maskPerSegment.Length)
                {
                    double mask = Math.Max(0.0, Math.Min(1.0, maskPerSegment[i]));
                    double scaled = 1.0 + mask * (subdivisions - 1.0);
                    subdivisions = Math.Max(1, (int)Math.Round(scaled));
                }

                for (int sub = 1; sub <= subdivisions; sub++)
                {
                    if (closed && i == segmentCount - 1 && sub == subdivisions)
                    {
                        break;
                    }

                    double t = (double)sub / subdivisions;
                    var pt = p0 + (p1 - p0) * t;
                    result.Add(pt);
                }
            }

            // The Count check guards the index. A closed result gets its start point appended once
            // to close it.
            if (closed && result.Count > 0 && !result[result.Count - 1].EpsilonEquals(result[0], LengthTol))
            {
                result.Add(result[0]);
            }

            return result;
        }

        #endregion

        #region Remapping & helpers

        /// <summary>
        /// Builds a fresh dictionary with the same key comparer. Null or empty arrays are skipped
        /// and so do not appear in the new dictionary. A channel whose remap returns null keeps its
        /// old values and adds a warning.
        /// </summary>
        private void RemapSegmentChannels(Polyline originalPoly, Polyline newPoly, ToolpathData data, RemapMode remapMode)
        {
            if (data.SegmentChannels == null || data.SegmentChannels.Count == 0)
            {
                return;
            }

            var remapped = new Dictionary<string, double[]>(data.SegmentChannels.Comparer);
            foreach (var kvp in data.SegmentChannels)
            {
                var oldValues = kvp.Value;
                if (oldValues == null || oldValues.Length == 0)
                {
                    continue;
                }

                var newValues = RemapChannelValues(originalPoly, newPoly, oldValues, remapMode);
                if (newValues == null)
                {
                    data.Warnings.Add($"Channel '{kvp.Key}' could not be remapped; original values were preserved.");
                    remapped[kvp.Key] = oldValues;
                }
                else
                {
                    remapped[kvp.Key] = newValues;
                }
            }

            data.SegmentChannels = remapped;
        }

        /// <summary>
        /// Produces one value per new segment. A single old value is broadcast everywhere.
        /// Constant, Wrap and RepeatLast work on indices only, while Nearest and Linear compare
        /// normalized midpoint positions along each polyline.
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

            // Mid parameters are normalized to 0..1 arc length, so polylines of different point
            // counts can be compared position by position.
            var oldMidParams = ComputeSegmentMidParameters(originalPoly);
            var newMidParams = ComputeSegmentMidParameters(newPoly);

            switch (remapMode)
            {
                case RemapMode.Constant:
                    return Enumerable.Repeat(oldValues[0], newCount).ToArray();

                // Repeats the old sequence by index. For example, old [a,b,c] over 7 new segments
                // gives a b c a b c a.
                case RemapMode.Wrap:
                {
                    var values = new double[newCount];
                    for (int i = 0; i < newCount; i++)
                        values[i] = oldValues[i % oldCount];
                    return values;
                }

                // Copies by index and holds the final value. For example, old [a,b,c] over 5
                // segments gives a b c c c.
                case RemapMode.RepeatLast:
                {
                    var values = new double[newCount];
                    for (int i = 0; i < newCount; i++)
                        values[i] = oldValues[Math.Min(i, oldCount - 1)];
                    return values;
                }

                // Each new segment takes the value of the old segment whose midpoint is closest;
                // ties go to the earlier segment because the comparison is strict.
                case RemapMode.Nearest:
                {
                    var values = new double[newCount];
                    for (int i = 0; i < newCount; i++)
                    {
                        double t = newMidParams[i];
                        int bestIndex = 0;
                        double bestDistance = double.MaxValue;
                        for (int j = 0; j < oldMidParams.Length; j++)
                        {
                            double dist = Math.Abs(t - oldMidParams[j]);
                            if (dist < bestDistance)
                            {
                                bestDistance = dist;
                                bestIndex = j;
                            }
                        }
                        values[i] = oldValues[bestIndex];
                    }
                    return values;
                }

                // Interpolates between the old midpoints that bracket each new midpoint and holds
                // the end values outside them. For example, old mids 0.25 and 0.75 with values 10
                // and 20 give 15 at 0.5.
                case RemapMode.Linear:
                {
                    var values = new double[newCount];
                    for (int i = 0; i < newCount; i++)
                    {
                        double t = newMidParams[i];
                        int previous = Array.FindLastIndex(oldMidParams, m => m <= t);
                        if (previous < 0)
                        {
                            values[i] = oldValues[0];
                            continue;
                        }
                        if (previous >= oldCount - 1)
                        {
                            values[i] = oldValues[oldCount - 1];
                            continue;
                        }

                        double t0 = oldMidParams[previous];
                        double t1 = oldMidParams[previous + 1];
                        // The 1e-9 floor avoids dividing by zero when two old midpoints coincide.
                        double local = (t - t0) / Math.Max(1e-9, (t1 - t0));
                        double v0 = oldValues[previous];
                        double v1 = oldValues[previous + 1];
                        values[i] = v0 * (1.0 - local) + v1 * local;
                    }
                    return values;
                }
            }

            // Reached only for a mode outside the enum, which SolveInstance's clamp prevents; the
            // caller treats null as not remappable.
            return null;
        }

        /// <summary>
        /// Returns each segment's midpoint as a fraction of total length. For example, segment
        /// lengths 2 and 6 give total 8 and mids 0.125 and 0.625.
        /// </summary>
        private static double[] ComputeSegmentMidParameters(Polyline polyline)
        {
            int segmentCount = polyline.SegmentCount;
            var mids = new double[segmentCount];
            double total = 0.0;
            var lengths = new double[segmentCount];

            for (int i = 0; i < segmentCount; i++)
            {
                double len = polyline[i].DistanceTo(polyline[i + 1]);
                lengths[i] = len;
                total += len;
            }

            // A path of zero length gets all midpoints at 0, which avoids dividing by a zero
            // total.
            if (total <= LengthTol)
            {
                for (int i = 0; i < segmentCount; i++)
                    mids[i] = 0.0;
                return mids;
            }

            double accumulated = 0.0;
            for (int i = 0; i < segmentCount; i++)
            {
                double start = accumulated / total;
                accumulated += lengths[i];
                double end = accumulated / total;
                mids[i] = 0.5 * (start + end);
            }

            return mids;
        }

        /// <summary>
        /// Overwrites the subdivide.* keys on every run, so a repeated subdivision records only the
        /// latest settings. A missing dictionary is created with case-insensitive keys.
        /// </summary>
        private void AnnotateMetadata(
            Polyline originalPoly,
            Polyline newPoly,
            ToolpathData data,
            bool usedSegmentLength,
            RemapMode remapMode,
            bool subdividePolylines)
        {
            if (data.Metadata == null)
            {
                data.Metadata = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            }

            data.Metadata["subdivide.mode"] = usedSegmentLength ? "SegmentLength" : "Divisions";
            data.Metadata["subdivide.sourceSegments"] = originalPoly.SegmentCount;
            data.Metadata["subdivide.resultSegments"] = newPoly.SegmentCount;
            data.Metadata["subdivide.remap"] = remapMode.ToString();
            // Round-trip "o" format in UTC.
            data.Metadata["subdivide.timestamp"] = DateTime.UtcNow.ToString("o");

            // forcePolylines is recorded only in segment-length mode, since the flag does nothing
            // in divisions mode.
            if (usedSegmentLength)
            {
                data.Metadata["subdivide.forcePolylines"] = subdividePolylines;
            }
        }

        /// <summary>
        /// Displacement parameter keys mean offsets were computed on the old points, so a note asks
        /// for those modulators to be reapplied. The Contains check keeps the note from appearing
        /// twice.
        /// </summary>
        private void HandleDisplacementState(ToolpathData data)
        {
            if (data.Parameters == null)
                return;

            bool hasDisplacementModifier =
                data.Parameters.ContainsKey("normal.displacement.current") ||
                data.Parameters.ContainsKey("vector.displacement.current");

            if (hasDisplacementModifier)
            {
                if (!data.Warnings.Contains("Existing displacement modulators should be reapplied after subdivision for accurate results."))
                {
                    data.Warnings.Add("Existing displacement modulators should be reapplied after subdivision for accurate results.");
                }
            }
        }

        #endregion

        #region Component identity

        protected override Bitmap Icon => Properties.Resources.Core_SubdivideModulator_icon;

        /// <summary>
        /// Grasshopper identifies saved component instances by this GUID, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b1c7b6d5-5c17-4c4a-a681-59ee55bdbd95");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        #endregion
    }
}
