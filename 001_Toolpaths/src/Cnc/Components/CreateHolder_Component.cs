/*
 * Turns three parallel lists of heights, lower diameters and upper diameters into a stacked solid
 * holder model and wraps it as HolderData. SolveInstance rejects empty or mismatched lists and
 * warns about non-positive sizes. It then hands the lists to CreateHolderGeometry, which places
 * segment i directly on top of segment i-1 along the world Z axis, starting at the origin.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Components
{
    public class CreateHolder_Component : GH_Component
    {
        public CreateHolder_Component()
            : base("Create Holder", "Create Holder", "Creates a tool holder from a list of heights and diameters.", "Toolpaths", "CNC tools") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddNumberParameter("Segment Heights", "Heights", "The height of each holder segment.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Lower Diameters", "LowDiams", "The lower diameter of each holder segment.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Upper Diameters", "UpDiams", "The upper diameter of each holder segment.", GH_ParamAccess.list);
            pManager.AddTextParameter("Description", "Desc", "An optional description for the holder.", GH_ParamAccess.item, "Custom Holder");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Parameters.HolderParameter(), "Holder", "Holder", "The created tool holder.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var heights = new List<double>();
            var lowerDiams = new List<double>();
            var upperDiams = new List<double>();
            var desc = "Custom Holder";

            // Any missing list ends the solve with no output and no message of its own.
            if (!DA.GetDataList(0, heights)) return;
            if (!DA.GetDataList(1, lowerDiams)) return;
            if (!DA.GetDataList(2, upperDiams)) return;
            // If no description arrives, desc keeps the same "Custom Holder" default used at
            // registration.
            DA.GetData(3, ref desc);

            // Validation & warnings
            if (heights.Count == 0 || heights.Count != lowerDiams.Count || heights.Count != upperDiams.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input lists must have the same, non-zero length.");
                return;
            }
            // Non-positive heights or diameters only warn, one message per offending segment, and
            // geometry is still built from them.
            for (int i = 0; i < heights.Count; i++)
            {
                if (heights[i] <= 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Segment {i}: height <= 0; geometry may be degenerate.");
                if (lowerDiams[i] <= 0 || upperDiams[i] <= 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Segment {i}: diameter <= 0; geometry may be degenerate.");
            }

            // Generate geometry for preview
            var geometry = CreateHolderGeometry(heights, lowerDiams, upperDiams);

            // Create the HolderData (which includes the geometry)
            var holderData = new HolderData(desc, geometry);

            DA.SetData(0, new Goo.HolderGoo(holderData));
        }

        /// <summary>
        /// Returns one Brep per segment in input order, so each list index matches the input
        /// segment index.
        /// </summary>
        private List<Brep> CreateHolderGeometry(List<double> heights, List<double> lowerDiams, List<double> upperDiams)
        {
            var geometry = new List<Brep>();
            // Running base height: after segments of height 10 and 20, the next segment starts at
            // z = 30.
            double zOffset = 0.0;

            for (int i = 0; i < heights.Count; i++)
            {
                var plane = new Plane(new Point3d(0, 0, zOffset), Vector3d.ZAxis);
                // Diameters within 1e-6 of each other count as equal and give a cylinder capped at
                // both ends with radius diameter / 2; otherwise a loft joins the two circles.
                if (Math.Abs(lowerDiams[i] - upperDiams[i]) < 1e-6)
                {
                    var cylinder = new Cylinder(new Circle(plane, lowerDiams[i] / 2.0), heights[i]);
                    geometry.Add(cylinder.ToBrep(true, true));
                }
                else
                {
                    var lowerCircle = new Circle(plane, lowerDiams[i] / 2.0);
                    var upperPlane = new Plane(new Point3d(0, 0, zOffset + heights[i]), Vector3d.ZAxis);
                    var upperCircle = new Circle(upperPlane, upperDiams[i] / 2.0);
                    // Only the first Brep returned by the loft is kept.
                    var loft = Brep.CreateFromLoft(
                        new List<Curve> { lowerCircle.ToNurbsCurve(), upperCircle.ToNurbsCurve() },
                        Point3d.Unset, Point3d.Unset, LoftType.Normal, false
                    )[0];
                    // Caps the open loft ends with tolerance 0.001; if capping returns null, the
                    // open loft is kept instead.
                    loft = loft.CapPlanarHoles(0.001) ?? loft;
                    geometry.Add(loft);
                }
                 // Advanced after both branches, so each segment's base sits at the top of the
                 // previous one.
                 zOffset += heights[i];
            }
            return geometry;
        }

        protected override Bitmap Icon => Properties.Resources.CNC_command_icon;

        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override Guid ComponentGuid => new Guid("4d8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e3b");
    }
}
