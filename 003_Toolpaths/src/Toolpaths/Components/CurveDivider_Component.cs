/*
 * Turns a list of curves into polyline curves sampled at a target segment length, handing the
 * sampling itself to CurveDivider.Divide. SolveInstance checks the inputs and replaces a segment
 * length that is not positive with a default. It then converts each curve on its own, so a bad
 * curve produces a warning or an error and is dropped without stopping the rest.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Components
{
    /// <summary>
    /// Grasshopper utility component that samples curves using the target segment length.
    /// Straight segments are preserved unless the user enables the forced subdivision option.
    /// </summary>
    public class CurveDivider_Component : GH_Component
    {
        /// <summary>
        /// Serves both as the input's default and as the fallback when a value of zero or less
        /// arrives; the input description gives the unit as millimetres.
        /// </summary>
        private const double DefaultSegmentLength = 0.3;

        public CurveDivider_Component()
            : base("Curve Divider", "CurveDivide", "Samples input curves into polylines using a target segment length.", "Toolpaths", "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Curves to tessellate into polylines.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Segment Length", "L", "Target segment length (mm). Values <= 0 use the default.", GH_ParamAccess.item, DefaultSegmentLength);
            pManager.AddBooleanParameter("Subdivide Polylines", "Sub", "If true, straight segments are also resampled at the target length.", GH_ParamAccess.item, false);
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
            // An empty or missing list ends the solution with a warning and leaves the output
            // unset.
            if (!DA.GetDataList(0, curves) || curves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No curves supplied.");
                return;
            }

            double length = DefaultSegmentLength;
            DA.GetData(1, ref length);
            // For example, an input of -1 or 0 becomes 0.3.
            if (length <= 0.0) length = DefaultSegmentLength;

            bool forceSubdivision = false;
            // The flag is passed unchanged to CurveDivider.Divide.
            DA.GetData(2, ref forceSubdivision);

            var polylinesOut = new List<Curve>();

            foreach (var crv in curves)
            {
                if (crv == null || !crv.IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Encountered an invalid curve. Skipping.");
                    continue;
                }

                var samples = CurveDivider.Divide(crv, length, forceSubdivision);
                // A polyline needs at least two points, so fewer samples cannot form a segment.
                if (samples.Count < 2)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Curve division failed to produce enough points.");
                    continue;
                }

                // Building or converting the polyline can throw; the error is reported and the
                // loop moves on to the next curve.
                try
                {
                    var polyline = new Polyline(samples);
                    if (!polyline.IsValid)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Generated polyline was invalid.");
                        continue;
                    }

                    var polyCurve = polyline.ToPolylineCurve();
                    polylinesOut.Add(polyCurve);
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to create polyline: {ex.Message}");
                }
            }

            // Skipped curves leave no placeholder, so once any curve is dropped the output indices
            // no longer line up with the input indices.
            DA.SetDataList(0, polylinesOut);
        }

        protected override System.Drawing.Bitmap? Icon => null;
        public override Guid ComponentGuid => new Guid("c6c8994b-47b6-4c67-8cbb-1a6b5cdfd348");
        /// <summary>
        /// Places the node in the secondary group of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
