/*
 * Reads one curve, an angular division count, a stagger factor and an optional axis plane, and
 * passes them to ThetaWalker.Resample. It joins the returned points into a single polyline curve.
 * When no plane is wired, it builds one with world XY orientation at the centre of the curve's
 * bounding box. If the source curve is closed, the result is closed by repeating its first point.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    public class AngularCurveDivider_Component : GH_Component
    {
        public AngularCurveDivider_Component()
            : base("Angular Curve Divider", "AngDiv", "Divides curves using theta walking (angular steps).", "Toolpaths", "Utils")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Curve", "Crv", "Curve to divide.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Divisions", "Div", "Number of angular divisions per full rotation.", GH_ParamAccess.item, 10);
            pManager.AddIntegerParameter("Stagger Cycle", "Stag", "Stagger cycle factor.", GH_ParamAccess.item, 1);
            pManager.AddPlaneParameter("Axis Plane", "P", "Plane defining the center and rotation axis. Defaults to XY at curve center.", GH_ParamAccess.item);
            
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Polyline", "Crv", "Resulting polyline.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve curve = null;
            if (!DA.GetData(0, ref curve) || curve == null) return;

            int div = 10;
            DA.GetData(1, ref div);
            // Any count below 1, such as 0 or -5, becomes 1, so the resampler always gets at least
            // one division per rotation.
            if (div < 1) div = 1;

            int stagger = 1;
            // The stagger value is passed through unchecked, including zero or negative numbers.
            DA.GetData(2, ref stagger);

            Plane axisPlane = Plane.Unset;
            // GetData returns false when nothing is wired to the optional plane input, which
            // triggers the default plane.
            if (!DA.GetData(3, ref axisPlane))
            {
                // Default: XY plane at curve bounding box center
                var bbox = curve.GetBoundingBox(true);
                axisPlane = Plane.WorldXY;
                axisPlane.Origin = bbox.Center;
            }

            // The last two arguments are fixed here and cannot be set from the component's inputs.
            var pts = ThetaWalker.Resample(curve, axisPlane, div, stagger, 0.0, 1e-3);

            // A polyline needs at least two points, so a smaller result yields a warning and no
            // output.
            if (pts.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Division produced fewer than 2 points.");
                return;
            }

            // Create polyline
            var pline = new Polyline(pts);
            
            // Closed input is matched with a closed polyline, without adding a duplicate end point
            // when the resampler already returned one.
            if (curve.IsClosed && !pline.IsClosed)
            {
                pline.Add(pline[0]);
            }

            DA.SetData(0, pline.ToPolylineCurve());
        }

        /// <summary>
        /// This shares its icon with the Curve Divider component.
        /// </summary>
        protected override Bitmap Icon => Resources.Core_CurveDivider_icon; // Reusing icon
        public override Guid ComponentGuid => new Guid("7f54c9d5-76e2-45e5-9d32-2d1f8a8b8b9a");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
