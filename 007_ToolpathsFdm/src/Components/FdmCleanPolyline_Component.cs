/*
 * Simplifies a list of curves with one shared tolerance by handing them to
 * PolylineSimplifier.Simplify. An integer input picks either the Clipper-based simplification or
 * Ramer-Douglas-Peucker, and the returned curves are output as a list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core.Clipper;

namespace Toolpaths.Fdm.Components
{
    public class FdmCleanPolyline_Component : GH_Component
    {
        public FdmCleanPolyline_Component()
            : base("FDM Clean Polyline", "CleanPoly", "Simplifies polylines using Clipper2 simplification or Ramer-Douglas-Peucker algorithm.", "Toolpaths", "Utils")
        { }

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curves", "C", "Polylines to clean.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Epsilon", "E", "Simplification tolerance.", GH_ParamAccess.item, 0.01);
            pManager.AddIntegerParameter("Method", "M", "0 = Simplify (Clipper), 1 = Ramer-Douglas-Peucker.", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Cleaned", "C", "Cleaned polylines.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var curves = new List<Curve>();
            // Nothing is output when no curves arrive.
            if (!DA.GetDataList(0, curves)) return;

            double epsilon = 0.01;
            // Epsilon is passed on without any range check.
            DA.GetData(1, ref epsilon);
            int method = 0;
            DA.GetData(2, ref method);

            // Only 1 selects Ramer-Douglas-Peucker. 0 and any other integer, such as 2 or -1, fall
            // back to Simplify.
            var simpMethod = (method == 1) ? SimplificationMethod.RamerDouglasPeucker : SimplificationMethod.Simplify;

            var cleaned = Toolpaths.Core.Clipper.PolylineSimplifier.Simplify(curves, epsilon, simpMethod);

            DA.SetDataList(0, cleaned);
        }

        protected override Bitmap Icon => Toolpaths.Fdm.Properties.Resources.Core_SimplifyPolyline_icon;
        public override Guid ComponentGuid => new Guid("A1B2C3D4-E5F6-4789-0123-456789ABCDEF");
    }
}
