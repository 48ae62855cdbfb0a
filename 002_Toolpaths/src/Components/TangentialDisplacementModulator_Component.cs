/*
 * Implements a Grasshopper component that moves each vertex of a polyline toolpath along a tangent
 * direction by a distance taken from a list. The distances are mapped onto vertices or segments,
 * optionally scaled by a mask, and turned into displacement vectors. These vectors replace or add
 * to any displacement stored earlier and are applied to the recovered undisplaced vertices. The
 * undisplaced vertices and the resulting total displacement are written back into the toolpath's
 * Parameters dictionary under two fixed keys. A later instance of this component reads those keys,
 * so it builds from the same base instead of compounding onto already moved points. For closed
 * polylines the last vertex is always kept equal to the first.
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
using Toolpaths.Core.Parameters;
using Toolpaths.Properties;
using Rhino.Geometry.Intersect;

namespace Toolpaths.Components
{
    /// <summary>
    /// Displaces a toolpath along its local tangent direction using per-strategy distance mapping.
    /// </summary>
    public class TangentialDisplacementModulator_Component : GH_Component
    {
        /// <summary>
        /// Replace discards any stored displacement and Add sums with it; SolveInstance clamps the
        /// input so only these two values reach the rest of the code.
        /// </summary>
        private enum DisplacementMode
        {
            Replace = 0,
            Add = 1
        }

        /// <summary>
        /// AtVertex uses the centered difference of a vertex's neighbours; SegmentEnd and
        /// SegmentStart place one segment's direction and distance on a single endpoint of that
        /// segment.
        /// </summary>
        private enum TangentMode
        {
            AtVertex = 0,
            SegmentEnd = 1,
            SegmentStart = 2
        }

        /// <summary>
        /// Both keys index the toolpath's Parameters dictionary: the base key holds a Point3d[] of
        /// undisplaced vertices, and the current key holds a Vector3d[] of the total displacement
        /// applied so far. They are read by ResolveExistingState and written by StoreState.
        /// </summary>
        private const string BaseKey = "tangential.displacement.base";
        private const string CurrentKey = "tangential.displacement.current";

        /// <summary>
        /// These indices must match the order of registration in RegisterInputParams, where the
        /// mask is the fifth input and the tangent mode the sixth.
        /// </summary>
        private const int MaskInputIndex = 4;
        private const int TangentModeInputIndex = 5;

        public TangentialDisplacementModulator_Component()
          : base("Modulator: Tangential Displacement", "Mod TDisp", "Displaces a toolpath along its local tangents.", "Toolpaths", "Modulators") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Distances", "D", "Tangential displacement distance per vertex (list) or single constant (in model units).", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Vertex Mapping", "VMap", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, (int)ModulatorUtils.VertexMappingStrategy.Wrap);
            pManager.AddIntegerParameter("Mode", "M", "Displacement mode (0=Replace existing displacement, 1=Add to existing displacement).", GH_ParamAccess.item, (int)DisplacementMode.Replace);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied displacement.", GH_ParamAccess.list);
            // Only the parameter just added, the mask, is made optional, so the component still
            // solves when it is not wired.
            pManager[pManager.ParamCount - 1].Optional = true;
            pManager.AddIntegerParameter("Tangent Mode", "TM", "Tangent mode (0=At vertex/centered, 1=Segment tangent applied to segment end, 2=Segment tangent applied to segment start).", GH_ParamAccess.item, (int)TangentMode.AtVertex);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T", "Modulated Toolpath.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Reads all inputs, clamps each integer into its enum range, and hands a ToolpathGoo to
        /// ApplyToToolpath; any other input type yields an error and no output.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo gooIn = null;
            // With no toolpath the component returns without setting an output.
            if (!DA.GetData(0, ref gooIn))
                return;

            var distances = new List<double>();
            // The result of GetDataList is not checked; an empty distance list is handled later by
            // returning an unmodified copy.
            DA.GetDataList(1, distances);

            int vertexMappingInt = (int)ModulatorUtils.VertexMappingStrategy.Wrap;
            DA.GetData(2, ref vertexMappingInt);
            // Clamping means out-of-range values pick the nearest strategy, e.g. 9 becomes 5
            // (NormalizedInterpolated) and -1 becomes 0 (Constant), instead of producing an
            // undefined enum value.
            vertexMappingInt = Math.Max((int)ModulatorUtils.VertexMappingStrategy.Constant, Math.Min((int)ModulatorUtils.VertexMappingStrategy.NormalizedInterpolated, vertexMappingInt));
            var vertexMapping = (ModulatorUtils.VertexMappingStrategy)vertexMappingInt;

            int modeInt = (int)DisplacementMode.Replace;
            DA.GetData(3, ref modeInt);
            modeInt = Math.Max((int)DisplacementMode.Replace, Math.Min((int)DisplacementMode.Add, modeInt));
            var mode = (DisplacementMode)modeInt;

            int tangentModeInt = (int)TangentMode.AtVertex;
            DA.GetData(5, ref tangentModeInt);
            tangentModeInt = Math.Max((int)TangentMode.AtVertex, Math.Min((int)TangentMode.SegmentStart, tangentModeInt));
            var tangentMode = (TangentMode)tangentModeInt;

            // Read optional mask only if connected
            var maskValues = new List<double>();
            // A mask counts as provided only when a wire is attached, not merely because the input
            // exists; the count check guards against a missing input slot.
            bool maskProvided = (Params.Input.Count > MaskInputIndex) && (Params.Input[MaskInputIndex].SourceCount > 0);
            if (maskProvided)
            {
                DA.GetDataList(MaskInputIndex, maskValues);
            }

            if (gooIn is ToolpathGoo toolpathGoo)
            {
                // When no mask is wired, null is passed, so mask resolution receives no values at
                // all rather than an empty list.
                var updated = ApplyToToolpath(toolpathGoo, distances, tangentMode, vertexMapping, mode, maskProvided ? maskValues : null, maskProvided);
                DA.SetData(0, updated);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.");
            }
        }

        /// <summary>
        /// Works on a duplicate, so the incoming toolpath is never changed. The steps are: map
        /// distances, resolve masks, build raw vectors, recover the stored base and previous
        /// displacement, combine the vectors, rebuild the geometry, and store the new state. The
        /// stopwatches only feed debug log timings.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(ToolpathGoo tgoo, IList<double> distances, TangentMode tangentMode, ModulatorUtils.VertexMappingStrategy vms, DisplacementMode mode, IList<double> maskValues, bool maskProvided)
        {
            var executionSw = System.Diagnostics.Stopwatch.StartNew();
            var swItem = System.Diagnostics.Stopwatch.StartNew();
            var baseTp = tgoo.Value.Duplicate();
            Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] Duplicate input: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            swItem.Restart();
            // A non-polyline path returns the original goo itself, not the duplicate, and no
            // geometry is changed.
            if (!(baseTp.PathGeometry is PolylineCurve pcurve))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying displacement.");
                return tgoo;
            }
            var polyline = pcurve.ToPolyline();
            // With zero or one point there is no tangent to follow, so the copy is returned
            // without storing any displacement state.
            if (polyline.Count <= 1)
            {
                return new ToolpathGoo(baseTp);
            }
            if (distances == null || distances.Count == 0)
            {
                return new ToolpathGoo(baseTp);
            }
            var warnings = new List<string>();
            var errors = new List<string>();
            double[] mappedVertices = null;
            double[] mappedSegments = null;
            // The tangent mode decides the target count: AtVertex maps distances onto
            // polyline.Count vertices, while the segment modes map them onto SegmentCount segments
            // (one fewer).
            if (tangentMode == TangentMode.AtVertex)
            {
                mappedVertices = MapScalarsToVerticesSafe(distances, polyline, vms, warnings, errors);
                Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] MapScalarsToVerticesSafe: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            }
            else
            {
                mappedSegments = MapScalarsToSegmentsSafe(distances, polyline, vms, warnings, errors);
                Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] MapScalarsToSegmentsSafe: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            }
            swItem.Restart();
            foreach (var w in warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                baseTp.Warnings.Add(w);
            }
            // Any mapping error stops the process; the messages are attached to the copy's Errors
            // and the copy is returned without displacement.
            if (errors.Any())
            {
                foreach (var e in errors)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
                    baseTp.Errors.Add(e);
                }
                return new ToolpathGoo(baseTp);
            }
            // Guards the steps below, which index into whichever mapped array matches the tangent
            // mode.
            if (mappedVertices == null && mappedSegments == null)
            {
                return new ToolpathGoo(baseTp);
            }

            // Prepare per-vertex or per-segment masks
            var maskErrors = new List<string>();
            double[] maskPerVertex = null;
            double[] maskPerSegment = null;
            if (tangentMode == TangentMode.AtVertex)
            {
                // Problems reported by mask resolution are collected in maskErrors but raised only
                // as warnings, so they never stop the displacement.
                maskPerVertex = ModulatorUtils.ResolveMaskPerVertex(polyline, maskValues, maskProvided, maskErrors);
                Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] ResolveMaskPerVertex: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            }
            else
            {
                maskPerSegment = ModulatorUtils.ResolveMaskPerSegment(polyline, maskValues, maskProvided, maskErrors);
                Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] ResolveMaskPerSegment: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            }
            swItem.Restart();
            foreach (var w in maskErrors)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                baseTp.Warnings.Add(w);
            }
    
            // Produces one vector per polyline vertex, which lines up index by index with the base
            // vertices and the stored displacement.
            var rawDisplacement = ComputeDisplacementVectors(polyline, mappedVertices, mappedSegments, tangentMode, maskPerVertex, maskPerSegment);
            Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] ComputeDisplacementVectors: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            swItem.Restart();

            Point3d[] baseVertices;
            Vector3d[] previousDisplacement;
            var warningsState = new List<string>();
            // State must be resolved before combining, because Add mode needs the previous
            // displacement and every mode needs the undisplaced base vertices.
            ResolveExistingState(baseTp, polyline, out baseVertices, out previousDisplacement, warningsState);
            Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] ResolveExistingState: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            swItem.Restart();
            foreach (var w in warningsState)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                baseTp.Warnings.Add(w);
            }
            var combinedDisplacement = CombineDisplacements(rawDisplacement, previousDisplacement, mode);
            Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] CombineDisplacements: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            swItem.Restart();

            // Forces closure again after combining, since a stored previous displacement may
            // differ at the first and last index; e.g. a closed 5-point square ends with its
            // vertex 4 moved exactly like vertex 0.
            if (polyline.IsClosed && combinedDisplacement.Length > 1)
            {
                combinedDisplacement[combinedDisplacement.Length - 1] = combinedDisplacement[0];
            }

            var resultPoints = new Point3d[polyline.Count];
            for (int i = 0; i < polyline.Count; i++)
            {
                // Adding to the base rather than to the current points means two chained Replace
                // runs give the second run's result only, while Add accumulates.
                resultPoints[i] = baseVertices[i] + combinedDisplacement[i];
            }

            var resultPolyline = new Polyline(resultPoints);
            baseTp.PathGeometry = new PolylineCurve(resultPolyline);
            baseTp.SetCachedPolyline(resultPolyline);
            // Writing the base and the total displacement lets the next instance of this component
            // downstream recover the base through ResolveExistingState.
            StoreState(baseTp, baseVertices, combinedDisplacement);
            WarnIfDegenerateOutput(resultPolyline, baseTp);
            Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] StoreState and rebuild geometry: {swItem.Elapsed.TotalMilliseconds:F2} ms", false);
            Toolpaths.Core.GlobalDebugger.Log($"[TangentialDisplacement] Total ApplyToToolpath time: {executionSw.Elapsed.TotalMilliseconds:F2} ms", false);

            return new ToolpathGoo(baseTp);
        }

        /// <summary>
        /// Checks the value count against the vertex count, records warnings and errors, then
        /// delegates the actual mapping to ModulatorUtils.MapValuesToVertices. An ArgumentException
        /// thrown there becomes an error message. The method returns null for empty input or any
        /// error.
        /// </summary>
        private double[] MapScalarsToVerticesSafe(IList<double> values, Polyline polyline, ModulatorUtils.VertexMappingStrategy strategy, IList<string> warnings, IList<string> errors)
        {
            if (values == null || values.Count == 0)
                return null;

            try
            {
                int vertexCount = polyline.Count;
                // e.g. a 5-vertex polyline with 4 values fails here, before any mapping is tried.
                if (strategy == ModulatorUtils.VertexMappingStrategy.OneToOne && values.Count != vertexCount)
                {
                    errors?.Add($"OneToOne mapping requires exactly {vertexCount} values (vertex count), got {values.Count}.");
                    return null;
                }

                // This is only a warning; mapping continues and every vertex gets values[0].
                if (strategy == ModulatorUtils.VertexMappingStrategy.Constant && values.Count > 1)
                {
                    warnings?.Add($"Constant mapping uses the first value ({values[0]:0.###}) and ignores the remaining {values.Count - 1} value(s).");
                }

                // With more values than vertices, Wrap and RepeatLast read only the first
                // vertexCount values, so the surplus has no effect.
                if ((strategy == ModulatorUtils.VertexMappingStrategy.Wrap || strategy == ModulatorUtils.VertexMappingStrategy.RepeatLast) && values.Count > vertexCount)
                {
                    warnings?.Add($"Value count ({values.Count}) exceeds vertex count ({vertexCount}); extra values will be ignored in {strategy} mapping.");
                }

                var mapped = ModulatorUtils.MapValuesToVertices(values, polyline, strategy);
                return mapped.ToArray();
            }
            catch (ArgumentException ex)
            {
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Same checks as the vertex variant, but counted against SegmentCount, and mapped by the
        /// local MapValuesToCount instead of ModulatorUtils.
        /// </summary>
        private double[] MapScalarsToSegmentsSafe(IList<double> values, Polyline polyline, ModulatorUtils.VertexMappingStrategy strategy, IList<string> warnings, IList<string> errors)
        {
            if (values == null || values.Count == 0)
                return null;

            try
            {
                int segmentCount = polyline.SegmentCount;
                if (strategy == ModulatorUtils.VertexMappingStrategy.OneToOne && values.Count != segmentCount)
                {
                    errors?.Add($"OneToOne mapping requires exactly {segmentCount} values (segment count), got {values.Count}.");
                    return null;
                }

                if (strategy == ModulatorUtils.VertexMappingStrategy.Constant && values.Count > 1)
                {
                    warnings?.Add($"Constant mapping uses the first value ({values[0]:0.###}) and ignores the remaining {values.Count - 1} value(s).");
                }

                if ((strategy == ModulatorUtils.VertexMappingStrategy.Wrap || strategy == ModulatorUtils.VertexMappingStrategy.RepeatLast) && values.Count > segmentCount)
                {
                    warnings?.Add($"Value count ({values.Count}) exceeds segment count ({segmentCount}); extra values will be ignored in {strategy} mapping.");
                }

                return MapValuesToCount(values, segmentCount, strategy);
            }
            catch (ArgumentException ex)
            {
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Spreads values over targetCount slots by strategy; empty input gives all zeros. OneToOne
        /// throws ArgumentException on a count mismatch, which the Safe callers catch.
        /// </summary>
        private double[] MapValuesToCount(IList<double> values, int targetCount, ModulatorUtils.VertexMappingStrategy strategy)
        {
            if (values == null || values.Count == 0)
                return Enumerable.Repeat(0.0, targetCount).ToArray();

            int vc = values.Count;
            var result = new double[targetCount];

            switch (strategy)
            {
                case ModulatorUtils.VertexMappingStrategy.Constant:
                    for (int i = 0; i < targetCount; i++) result[i] = values[0];
                    return result;

                case ModulatorUtils.VertexMappingStrategy.OneToOne:
                    if (vc != targetCount) throw new ArgumentException($"OneToOne strategy requires values count ({vc}) to match target count ({targetCount}).");
                    values.CopyTo(result, 0);
                    return result;

                case ModulatorUtils.VertexMappingStrategy.Wrap:
                    // e.g. values [a, b] over 5 targets give a, b, a, b, a.
                    for (int i = 0; i < targetCount; i++) result[i] = values[i % vc];
                    return result;

                case ModulatorUtils.VertexMappingStrategy.RepeatLast:
                    // e.g. values [a, b] over 4 targets give a, b, b, b.
                    for (int i = 0; i < targetCount; i++) result[i] = values[Math.Min(i, vc - 1)];
                    return result;

                case ModulatorUtils.VertexMappingStrategy.NormalizedStepped:
                    // A single value would make the normalized index range collapse, so it is
                    // simply repeated.
                    if (vc == 1)
                    {
                        for (int i = 0; i < targetCount; i++) result[i] = values[0];
                        return result;
                    }
                    for (int i = 0; i < targetCount; i++)
                    {
                        // t runs from 0 at the first target to 1 at the last; a single target gets
                        // t = 0 to avoid dividing by zero.
                        double t = targetCount == 1 ? 0.0 : (double)i / (targetCount - 1);
                        // Math.Round here rounds halves to even: with 3 values over 5 targets,
                        // t*(vc-1) is 0, 0.5, 1, 1.5, 2, giving indices 0, 0, 1, 2, 2.
                        int index = (int)Math.Round(t * (vc - 1));
                        result[i] = values[index];
                    }
                    return result;

                case ModulatorUtils.VertexMappingStrategy.NormalizedInterpolated:
                    if (vc == 1)
                    {
                        for (int i = 0; i < targetCount; i++) result[i] = values[0];
                        return result;
                    }
                    for (int i = 0; i < targetCount; i++)
                    {
                        double t = targetCount == 1 ? 0.0 : (double)i / (targetCount - 1);
                        // e.g. values [0, 10, 20] over 5 targets: the fourth target has pos 1.5,
                        // so lo 1, hi 2, frac 0.5, giving 15; the full result is 0, 5, 10, 15, 20.
                        double pos = t * (vc - 1);
                        int lo = (int)Math.Floor(pos);
                        // The clamp on hi keeps the last target inside the list if rounding pushes
                        // pos slightly above vc - 1.
                        int hi = Math.Min((int)Math.Ceiling(pos), vc - 1);
                        double frac = pos - lo;
                        result[i] = values[lo] * (1.0 - frac) + values[hi] * frac;
                    }
                    return result;

                default:
                    throw new ArgumentOutOfRangeException(nameof(strategy), strategy, null);
            }
        }

        /// <summary>
        /// Picks the vertex-based or segment-based builder; each returns an array with one vector
        /// per vertex.
        /// </summary>
        private Vector3d[] ComputeDisplacementVectors(
            Polyline polyline,
            double[] mappedVertices,
            double[] mappedSegments,
            TangentMode mode,
            double[] maskPerVertex,
            double[] maskPerSegment)
        {
            if (mode == TangentMode.AtVertex)
            {
                return ComputeVertexDisplacements(polyline, mappedVertices, maskPerVertex);
            }

            return ComputeSegmentEndpointDisplacements(polyline, mappedSegments, mode, maskPerSegment);
        }

        /// <summary>
        /// For each vertex, takes the centered tangent, makes it unit length, and scales it by the
        /// mapped distance times the mask value. A mask shorter than the vertex list leaves the
        /// remaining vertices unscaled.
        /// </summary>
        private Vector3d[] ComputeVertexDisplacements(Polyline polyline, double[] mappedVertices, double[] maskPerVertex)
        {
            int count = polyline.Count;
            var displacement = new Vector3d[count];
            if (count == 0)
                return displacement;

            bool isClosed = polyline.IsClosed;
            // The fallback is computed once and shared by every vertex whose own tangent has zero
            // length.
            var fallback = ComputeFallbackTangent(polyline);

            for (int i = 0; i < count; i++)
            {
                var tangent = GetCenteredVertexTangent(polyline, i, isClosed);
                // Unitize fails on a zero vector, e.g. when both neighbours coincide, and the
                // fallback direction is used instead.
                if (!tangent.Unitize())
                {
                    tangent = fallback;
                }

                double amplitude = mappedVertices[i];
                if (maskPerVertex != null && i < maskPerVertex.Length)
                {
                    amplitude *= maskPerVertex[i];
                }

                displacement[i] = tangent * amplitude;
            }

            if (isClosed && count > 1)
            {
                displacement[count - 1] = displacement[0];
            }

            return displacement;
        }

        /// <summary>
        /// Returns next minus previous without normalizing. For closed polylines the ends skip the
        /// duplicated closing point; e.g. a closed square P0..P3 with P4 = P0 gives P1 - P3 at both
        /// index 0 and index 4.
        /// </summary>
        private Vector3d GetCenteredVertexTangent(Polyline polyline, int index, bool isClosed)
        {
            int count = polyline.Count;

            int prevIndex;
            int nextIndex;

            if (index == 0)
            {
                // First vertex
                prevIndex = isClosed && count > 2 ? count - 2 : 0;
                nextIndex = count > 1 ? 1 : 0;
            }
            else if (index == count - 1)
            {
                // Last vertex
                if (isClosed && count > 2)
                {
                    // Wrap around to second vertex for closed curve
                    prevIndex = count - 2;
                    nextIndex = 1;
                }
                else
                {
                    // On an open polyline the last vertex gets the backward difference from its
                    // predecessor.
                    prevIndex = count - 2;
                    nextIndex = count - 1;
                }
            }
            else
            {
                // Interior vertices
                prevIndex = index - 1;
                nextIndex = index + 1;
            }

            return polyline[nextIndex] - polyline[prevIndex];
        }

        /// <summary>
        /// Each segment's unit direction, scaled by its mapped distance and mask, is written to one
        /// endpoint: the end vertex for SegmentEnd and the start vertex for SegmentStart. An
        /// endpoint no segment writes to stays zero; on an open path that is vertex 0 for
        /// SegmentEnd and the last vertex for SegmentStart.
        /// </summary>
        private Vector3d[] ComputeSegmentEndpointDisplacements(
            Polyline polyline,
            double[] mappedSegments,
            TangentMode mode,
            double[] maskPerSegment)
        {
            int vertexCount = polyline.Count;
            int segmentCount = polyline.SegmentCount;
            var displacement = new Vector3d[vertexCount];
            var fallback = ComputeFallbackTangent(polyline);

            bool isClosed = polyline.IsClosed;

            for (int segmentIndex = 0; segmentIndex < segmentCount; segmentIndex++)
            {
                var segmentTangent = polyline[segmentIndex + 1] - polyline[segmentIndex];
                if (!segmentTangent.Unitize())
                {
                    segmentTangent = fallback;
                }

                double amplitude = mappedSegments[segmentIndex];
                if (maskPerSegment != null && segmentIndex < maskPerSegment.Length)
                {
                    amplitude *= maskPerSegment[segmentIndex];
                }

                int vertexIndex = mode == TangentMode.SegmentEnd ? segmentIndex + 1 : segmentIndex;

                // With SegmentEnd, the closing segment targets the last vertex; redirecting it to
                // vertex 0 and copying back below makes both ends of the closure move the same
                // way.
                if (isClosed && vertexIndex == vertexCount - 1)
                {
                    // For closed curves, keep the last vertex aligned with the first vertex later.
                    vertexIndex = 0;
                }

                displacement[vertexIndex] = segmentTangent * amplitude;
            }

            if (isClosed && vertexCount > 1)
            {
                displacement[vertexCount - 1] = displacement[0];
            }

            return displacement;
        }

        /// <summary>
        /// Uses the first segment with non-zero length; if all points coincide, it falls back to
        /// the world X axis so a direction always exists.
        /// </summary>
        private Vector3d ComputeFallbackTangent(Polyline polyline)
        {
            for (int i = 1; i < polyline.Count; i++)
            {
                var candidate = polyline[i] - polyline[i - 1];
                if (candidate.Unitize())
                    return candidate;
            }

            return Vector3d.XAxis;
        }

        /// <summary>
        /// Tries three sources for the base in order: a stored base array of matching length;
        /// otherwise the current points minus a stored displacement of matching length; otherwise
        /// the current geometry with zero previous displacement. A length mismatch, e.g. after the
        /// path was re-tessellated, discards that stored array with a warning. Stored arrays are
        /// cloned so later writes do not change the dictionary's copies.
        /// </summary>
        private void ResolveExistingState(ToolpathData tp, Polyline polyline, out Point3d[] baseVertices, out Vector3d[] previousDisplacement, IList<string> warnings)
        {
            int vertexCount = polyline.Count;
            previousDisplacement = null;

            Point3d[] resolvedBase = null;

            if (tp.Parameters != null && tp.Parameters.TryGetValue(CurrentKey, out var currentObj) && currentObj is Vector3d[] currentArr)
            {
                if (currentArr.Length == vertexCount)
                {
                    previousDisplacement = (Vector3d[])currentArr.Clone();
                }
                else
                {
                    warnings?.Add($"Existing displacement length ({currentArr.Length}) does not match vertex count ({vertexCount}); ignoring stored displacement.");
                }
            }

            if (tp.Parameters != null)
            {
                if (tp.Parameters.TryGetValue(BaseKey, out var baseObj) && baseObj is Point3d[] baseArr)
                {
                    if (baseArr.Length == vertexCount)
                    {
                        resolvedBase = (Point3d[])baseArr.Clone();
                    }
                    else
                    {
                        warnings?.Add($"Stored base vertex count ({baseArr.Length}) does not match current vertex count ({vertexCount}); using current geometry as base.");
                    }
                }
            }

            if (resolvedBase != null)
            {
                baseVertices = resolvedBase;
                if (previousDisplacement == null)
                {
                    // A stored base without a usable displacement array means nothing earlier is
                    // to be added, so a zero array is used.
                    previousDisplacement = new Vector3d[vertexCount];
                }
                return;
            }

            if (previousDisplacement != null)
            {
                baseVertices = new Point3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // e.g. a vertex now at (10, 0, 0) with stored displacement (2, 0, 0) has base
                    // (8, 0, 0).
                    baseVertices[i] = polyline[i] - previousDisplacement[i];
                }
                return;
            }

            baseVertices = polyline.ToArray();
            previousDisplacement = new Vector3d[vertexCount];
        }

        /// <summary>
        /// Add sums element by element only when the previous array has the same length. In every
        /// other case, including Replace, the mapped vectors are copied unchanged.
        /// </summary>
        private Vector3d[] CombineDisplacements(Vector3d[] mapped, Vector3d[] previous, DisplacementMode mode)
        {
            var combined = new Vector3d[mapped.Length];
            if (mode == DisplacementMode.Add && previous != null && previous.Length == mapped.Length)
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    combined[i] = previous[i] + mapped[i];
                }
            }
            else
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    combined[i] = mapped[i];
                }
            }
            return combined;
        }

        /// <summary>
        /// Creates the dictionary if needed and stores new copies of both arrays, so the stored
        /// state is not shared with the arrays passed in.
        /// </summary>
        private void StoreState(ToolpathData tp, Point3d[] baseVertices, Vector3d[] displacement)
        {
            if (tp.Parameters == null)
            {
                tp.Parameters = new Dictionary<string, object>();
            }

            var baseCopy = new Point3d[baseVertices.Length];
            baseVertices.CopyTo(baseCopy, 0);
            var displacementCopy = new Vector3d[displacement.Length];
            displacement.CopyTo(displacementCopy, 0);

            tp.Parameters[BaseKey] = baseCopy;
            tp.Parameters[CurrentKey] = displacementCopy;
        }

        /// <summary>
        /// Counts segments whose squared length is at most 1e-18, i.e. shorter than 1e-9 model
        /// units, which can happen when large tangential distances pull neighbouring points onto
        /// each other.
        /// </summary>
        private void WarnIfDegenerateOutput(Polyline polyline, ToolpathData tp)
        {
            int degenerateSegments = 0;
            int segmentCount = polyline.SegmentCount;
            if (segmentCount <= 0)
                return;

            for (int i = 0; i < segmentCount; i++)
            {
                if (polyline[i].DistanceToSquared(polyline[i + 1]) <= 1e-18)
                    degenerateSegments++;
            }

            if (degenerateSegments == 0)
                return;

            string message = $"Tangential displacement produced {degenerateSegments} near-zero segment(s). Large tangential distances can collapse the path and make downstream components slow.";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            tp.Warnings.Add(message);
        }

        protected override System.Drawing.Bitmap Icon => Resources.Core_TanDisplacementModulator_icon;

        /// <summary>
        /// Grasshopper identifies the component in saved documents by this GUID, so changing it
        /// prevents existing files from loading it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d3273b50-2d1a-4838-9c60-aaafab756643");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
