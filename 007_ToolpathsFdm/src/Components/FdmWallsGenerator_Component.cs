/*
 * Turns one planar set of closed polylines (an outer boundary with optional holes) into inward
 * wall loops and one infill boundary loop. SolveInstance checks the inputs and moves copies of the
 * curves onto world XY. PrepareCurves merges them into clean loops, and BuildDeltas turns the line
 * width and count, or explicit values, into negative offset distances. GenerateOffsets runs
 * Clipper once per distance and keeps results up to the first distance that yields nothing. The
 * walls are simplified and every result is moved back onto the input plane. The infill loop sits
 * half a line width inside the deepest wall, shifted further by the infill offset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Clipper;
using Clipper2Lib;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Generates inward-offset polylines (walls) from a closed polyline using Clipper.
    /// </summary>
    public class FdmWallsGenerator_Component : GH_Component
    {
        private static readonly ClipperOffsetOptions _defaultOptions = new ClipperOffsetOptions(
            precision: 4,
            joinType: JoinType.Round,
            endType: EndType.Round,
            miterLimit: 2.0,
            arcTolerance: 0.07,
            ensureClosedClockwise: true);

        /// <summary>
        /// Initializes a new instance of the <see cref="FdmWallsGenerator_Component"/> class.
        /// </summary>
        public FdmWallsGenerator_Component()
          : base("FDM Walls Generator", "FDM Walls", "Generates inward walls (offsets) from a closed polyline using Clipper2.", "Toolpaths", "Generators")
        {
        }

        /// <summary>
        /// Gets the exposure level for the component.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Registers the input parameters used by the component.
        /// </summary>
        /// <param name="pManager">The parameter manager for input definitions.</param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Polylines", "Ps", "Closed polylines to offset. One outer, multiple holes.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Line Width", "W", "Wall spacing (mm). First wall is placed at half this value.", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Count", "C", "Number of inward walls to generate.", GH_ParamAccess.item, 1);
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_Number
            {
                Name = "Explicit Values",
                NickName = "Vals",
                Description = "Optional explicit wall offsets (mm). Overrides count/line width when supplied.",
                Access = GH_ParamAccess.list,
                Optional = true
            });
            pManager.AddNumberParameter("Infill Offset", "I", "Offset from the inner edge of the innermost wall (mm). Positive values create a gap, negative values create overlap.", GH_ParamAccess.item, 0.0);
        }

        /// <summary>
        /// Registers the output parameters produced by the component.
        /// </summary>
        /// <param name="pManager">The parameter manager for output definitions.</param>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Walls", "W", "Generated inward wall polylines.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Infill Region", "IR", "Optional region derived from the innermost wall with extra offset if requested.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Generates inward wall polylines from the provided outer boundaries and optional holes.
        /// </summary>
        /// <param name="DA">The data access helper for reading inputs and writing outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var rawCurves = new List<Curve>();
            if (!DA.GetDataList(0, rawCurves) || rawCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Polyline input is required.");
                return;
            }

            foreach (var curve in rawCurves)
            {
                // Each curve must be non-null, closed and convertible to a polyline; the converted
                // polyline is thrown away, because only the check matters here.
                if (curve == null || !curve.IsClosed || !curve.TryGetPolyline(out _))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Inputs must be valid closed polylines.");
                    return;
                }
            }

            // The first curve's plane becomes the reference for the planarity check and for both
            // transforms, so every later curve is judged against it.
            if (!rawCurves[0].TryGetPlane(out var curvePlane))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input polylines must be planar.");
                return;
            }

            if (!EnsureSharedPlane(rawCurves, curvePlane, out var planeError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, planeError);
                return;
            }

            double lineWidth = 0.0;
            // A missing line width ends the solve silently; a value of zero or below is refused
            // just after with a warning.
            if (!DA.GetData(1, ref lineWidth))
            {
                return;
            }
            if (lineWidth <= 0.0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Line width must be greater than zero.");
                return;
            }

            int count = 0;
            if (!DA.GetData(2, ref count))
            {
                return;
            }

            var explicitValues = new List<double>();
            // The explicit values and the infill offset are optional, so their return values are
            // ignored; an empty explicit list lets BuildDeltas fall back to count and line width.
            DA.GetDataList(3, explicitValues);
            double infillOffsetMm = 0.0;
            DA.GetData(4, ref infillOffsetMm);

            // Clipper works in 2D, so the geometry is mapped onto world XY for offsetting and
            // mapped back with the inverse transform afterwards.
            var toXY = Transform.PlaneToPlane(curvePlane, Plane.WorldXY);
            var toPlane = Transform.PlaneToPlane(Plane.WorldXY, curvePlane);

            // The curves are duplicated before transforming, so the caller's input curves are left
            // in their original position.
            var outerCurves = PrepareCurves(rawCurves.Select(c =>
            {
                var duplicate = c.DuplicateCurve();
                duplicate.Transform(toXY);
                return duplicate;
            }).ToList());

            // The union can come back with no loops, for example when the inputs enclose no area,
            // and then there is nothing to offset.
            if (outerCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Unable to simplify input polylines.");
                return;
            }

            // With W = 0.4 and C = 3 the distances are -0.2, -0.6 and -1.0; negative values offset
            // inward.
            var deltas = BuildDeltas(lineWidth, count, explicitValues);

            // These options are used for both the walls and the infill, with a finer arc tolerance
            // (0.01) than the static defaults and with closed-clockwise enforcement off.
            var opts = new ClipperOffsetOptions(4, JoinType.Round, EndType.Round, 2.0, 0.01, false);

            // Generate walls
            var walls = GenerateOffsets(outerCurves, deltas, opts, out _);

            // This is reported only when at least one distance was requested; a count of zero
            // gives empty walls with no message.
            if (walls.Count == 0 && deltas.Length > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Wall generation produced no geometry.");
            }

            // The merged wall loops are simplified with a 0.01 tolerance before output; the infill
            // loops below skip this step.
            var outwards = Toolpaths.Core.Clipper.PolylineSimplifier.Simplify(walls, 0.01, SimplificationMethod.Simplify);

            // Transform to original plane
            foreach (var curve in outwards)
            {
                curve.Transform(toPlane);
            }

            DA.SetDataList(0, outwards);

            double spacing = Math.Abs(lineWidth);
            double innermostOffset = 0.0;
            if (deltas.Length > 0)
            {
                // Min picks the deepest requested distance even if that wall collapsed. Half a
                // spacing is then subtracted to reach the inner edge of that wall, for example
                // -1.0 - 0.2 = -1.2.
                innermostOffset = deltas.Min();
                innermostOffset -= 0.5 * spacing;
            }

            // A positive infill offset pushes the region further inward, leaving a gap, while a
            // negative one pulls it back toward the wall. With -1.2 and I = 0.1 the delta is -1.3.
            // With no distances it is simply -I.
            double infillDelta = innermostOffset - infillOffsetMm;
            var infillDeltas = new[] { infillDelta };
            var infillPolylines = GenerateOffsets(outerCurves, infillDeltas, opts, out _);

            // Transform to original plane
            foreach (var curve in infillPolylines)
            {
                curve.Transform(toPlane);
            }

            DA.SetDataList(1, infillPolylines);
        }

        /// <summary>
        /// Prepares the input curves by unioning them into a clean set of loops.
        /// </summary>
        /// <param name="sources">The source curves to clean.</param>
        /// <returns>A list of cleaned curves.</returns>
        private static List<Curve> PrepareCurves(IEnumerable<Curve> sources)
        {
            // Unify to merge overlapping boundaries and remove duplicates.
            var opts = new ClipperBooleanOptions(4, FillRule.EvenOdd, false);
            // EvenOdd filling makes loops nested inside the outer loop act as holes, and
            // overlapping or duplicate loops merge into one boundary set.
            var prepared = ClipperOps.Union(sources, null, opts);
            var curves = new List<Curve>();
            foreach (var poly in prepared.Loops)
            {
                curves.Add(poly.ToPolylineCurve());
            }
            return curves;
        }

        /// <summary>
        /// Builds the inward offset distances.
        /// </summary>
        private static double[] BuildDeltas(double lineWidth, int count, List<double> explicitValues)
        {
            if (explicitValues != null && explicitValues.Count > 0)
            {
                // Explicit values are taken by magnitude and made negative, so both 0.5 and -0.5
                // become -0.5. Zeros are dropped, and the given order is kept.
                return explicitValues.Select(v => -Math.Abs(v)).Where(v => v < 0).ToArray();
            }

            // A non-positive count gives no distances, so GenerateOffsets returns nothing and the
            // infill offset is measured from the boundary itself.
            if (count <= 0 || lineWidth <= 0.0)
            {
                return Array.Empty<double>();
            }

            var deltas = new double[count];
            double w = Math.Abs(lineWidth);
            for (int i = 0; i < count; i++)
            {
                // Wall i is centred at (i + 0.5) line widths inside the boundary, so the first
                // wall's outer edge touches the boundary.
                double n = 0.5 + i;
                deltas[i] = -n * w;
            }
            return deltas;
        }

        /// <summary>
        /// Ensures that all input curves share the same plane as the reference plane.
        /// </summary>
        /// <param name="curves">The curves to validate.</param>
        /// <param name="referencePlane">The reference plane.</param>
        /// <param name="errorMessage">Output error message if validation fails.</param>
        /// <returns>True if all curves share the same plane; otherwise, false.</returns>
        private static bool EnsureSharedPlane(IReadOnlyList<Curve> curves, Plane referencePlane, out string errorMessage)
        {
            const double normalTolerance = 1e-6;
            const double planeDistanceTolerance = 0.001;

            var referenceNormal = referencePlane.Normal;
            var referenceNormalUnit = referenceNormal;
            // If the reference normal cannot be unitized, Z is used for the distance test, while
            // the parallel test still uses the raw normal.
            if (!referenceNormalUnit.Unitize())
            {
                referenceNormalUnit = Vector3d.ZAxis;
            }

            // The loop starts at index 1 because curve 0 defines the reference plane.
            for (int i = 1; i < curves.Count; i++)
            {
                var curve = curves[i];
                if (curve == null || !curve.TryGetPlane(out var plane))
                {
                    errorMessage = "All curves in a list must be planar and share one plane (outer with optional holes).";
                    return false;
                }

                // IsParallelTo returns 0 only for non-parallel vectors, so a curve whose normal is
                // flipped (antiparallel) still passes.
                if (referenceNormal.IsParallelTo(plane.Normal, normalTolerance) == 0)
                {
                    errorMessage = "All curves in a single list must lie on the same plane (outer with optional holes). Split the tree or graft inputs to process additional planes.";
                    return false;
                }

                // This is the distance between the two plane origins measured along the unit
                // normal. Parallel planes more than 0.001 apart are refused.
                var offset = Math.Abs((plane.Origin - referencePlane.Origin) * referenceNormalUnit);
                if (offset > planeDistanceTolerance)
                {
                    errorMessage = "All curves in a single list must lie on the same plane (outer with optional holes). Split the tree or graft inputs to process additional planes.";
                    return false;
                }
            }

            errorMessage = string.Empty;
            return true;
        }

        /// <summary>
        /// Generates offset polylines for each delta.
        /// </summary>
        private static List<Curve> GenerateOffsets(IReadOnlyList<Curve> sources, double[] deltas, ClipperOffsetOptions options, out List<Curve> innermost)
        {
            var result = new List<Curve>();
            innermost = new List<Curve>();
            if (deltas.Length == 0)
            {
                return result;
            }

            var curveArray = new Curve[sources.Count];
            for (int c = 0; c < sources.Count; c++)
            {
                curveArray[c] = sources[c];
            }

            // Each parallel iteration writes only its own slot, so no locking is needed, and
            // results stay in the order of the distances.
            var results = new List<Curve>[deltas.Length];

            System.Threading.Tasks.Parallel.For(0, deltas.Length, i =>
            {
                double delta = deltas[i];
                var offset = ClipperOps.Offset(curveArray, delta, options);
                // An empty offset means that distance collapsed the region entirely. The empty
                // list marks the stopping point for the sequential pass below.
                if (offset.RawPaths.Count == 0)
                {
                    results[i] = new List<Curve>();
                    return;
                }

                // Outer loops come first and holes after, so each distance's output is grouped by
                // role.
                var list = new List<Curve>(offset.Outers.Count + offset.Holes.Count);
                foreach (var o in offset.Outers)
                {
                    list.Add(o.ToNurbsCurve());
                }
                foreach (var h in offset.Holes)
                {
                    list.Add(h.ToNurbsCurve());
                }
                results[i] = list;
            });

            List<Curve> lastValid = null;
            for (int i = 0; i < results.Length; i++)
            {
                var list = results[i];
                // Collection stops at the first empty result, so later distances are discarded
                // even if they produced geometry. This matters for unordered explicit values such
                // as -2, -0.5 when -2 collapses.
                if (list == null || list.Count == 0)
                {
                    break;
                }

                result.AddRange(list);
                lastValid = list;
            }

            if (lastValid != null)
            {
                // The innermost loops are handed back as duplicates of the last non-empty result;
                // both callers in this component discard them.
                innermost = lastValid.Select(curve => curve.DuplicateCurve()).ToList();
            }

            return result;
        }

        /// <summary>
        /// Gets the icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_GeneratorWalls_icon;

        /// <summary>
        /// Gets the unique identifier for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C7E0F3A0-79F1-4A4C-81A6-4C364D384F5A");
    }
}
