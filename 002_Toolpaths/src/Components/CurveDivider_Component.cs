/*
 * Samples each curve in the input list into a polyline using CurveDivider.Divide with a target
 * segment length and a flag for subdividing straight segments. Closed curves give closed
 * polylines. A curve that is null or invalid, yields fewer than two points, produces an invalid
 * polyline or throws is reported and skipped, and the loop continues. The output list can
 * therefore be shorter than the input, and its items need not line up with the input curves by
 * index.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    /// <summary>
    /// Divides curves into polyline segments at a consistent segment length.
    /// </summary>
    public class CurveDivider_Component : GH_Component
    {
        /// <summary>
        /// This value is the input's default and also the fallback for any non-positive entry.
        /// </summary>
        private const double DefaultSegmentLength = 0.3;

        public CurveDivider_Component()
            : base("Curve Divider",
                   "CurveDivide",
                   "Samples input curves into polylines using a target segment length.",
                   "Toolpaths",
                   "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to tessellate into polylines.", GH_ParamAccess.list);
            pManager.AddNumberParameter(
                "Segment Length",
                "L",
                "Target segment length (mm). Values <= 0 use the default.",
                GH_ParamAccess.item,
                DefaultSegmentLength);
            pManager.AddBooleanParameter(
                "Subdivide Polylines",
                "Sub",
                "If true, straight segments are also resampled at the target length.",
                GH_ParamAccess.item,
                false);

            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Polylines", "P", "Resulting polylines.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            if (!DA.GetDataList(0, curves) || curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves supplied.");
                return;
            }

            double segmentLength = DefaultSegmentLength;
            DA.GetData(1, ref segmentLength);
            // Zero or negative lengths, such as 0 or -2, are replaced by 0.3, so Divide always
            // receives a positive length.
            if (segmentLength <= 0.0)
            {
                segmentLength = DefaultSegmentLength;
            }

            bool subdivide = false;
            DA.GetData(2, ref subdivide);

            var outputs = new List<Curve>();
            foreach (var curve in curves)
            {
                if (curve == null || !curve.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Encountered an invalid curve. Skipping.");
                    continue;
                }

                // Both the target length and the subdivide flag go straight to Divide, which
                // decides how the points are spaced.
                var samples = CurveDivider.Divide(curve, segmentLength, subdivide);
                if (samples.Count < 2)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve division failed to produce enough points.");
                    continue;
                }

                // An exception while building one polyline becomes an Error-level message for that
                // curve only, and the rest still process.
                try
                {
                    var polyline = new Polyline(samples);
                    if (curve.IsClosed)
                    {
                        // The first point is appended only if the polyline is not already closed,
                        // which avoids a duplicate closing vertex.
                        if (!polyline.IsClosed)
                        {
                            polyline.Add(polyline[0]);
                        }
                    }

                    // A polyline that fails validation is dropped with a warning instead of being
                    // output.
                    if (!polyline.IsValid)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Generated polyline was invalid.");
                        continue;
                    }

                    var polylineCurve = polyline.ToPolylineCurve();
                    outputs.Add(polylineCurve);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to create polyline: " + ex.Message);
                }
            }

            // This can be an empty list when every curve was skipped.
            DA.SetDataList(0, outputs);
        }

        protected override System.Drawing.Bitmap Icon => Resources.Core_CurveDivider_icon;

        public override Guid ComponentGuid => new Guid("c6c8994b-47b6-4c67-8cbb-1a6b5cdfd348");

        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
