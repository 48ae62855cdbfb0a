/*
 * Draws a black text dot at the input point so preview clearing can be checked. The dot is reset
 * before each solve and drawn only when a point was read.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Drawing;

namespace Toolpaths.Fdm.Components
{
    public class ClearDebug_Component : GH_Component
    {
        /// <summary>
        /// Set only by a successful solve and read by the viewport draw.
        /// </summary>
        private TextDot _dot;

        public ClearDebug_Component()
            : base("Clear Debug", "ClearDbg", "A minimal component to debug preview clearing.", "Toolpaths", "DEV")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "P", "Point for text dot", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // No outputs needed for this minimal test
        }

        /// <summary>
        /// Clearing here runs before every solve. When the point input is empty and SolveInstance
        /// returns early, the previous dot is therefore no longer drawn.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            _dot = null;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d point = Point3d.Unset;
            if (!DA.GetData(0, ref point))
            {
                return;
            }

            _dot = new TextDot("Valid Input", point);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // With no valid point, nothing is drawn.
            if (_dot != null)
            {
                args.Display.DrawDot(_dot, System.Drawing.Color.Black, System.Drawing.Color.Black, System.Drawing.Color.Black);
            }
        }

        protected override Bitmap Icon => Toolpaths.Fdm.Properties.Resources.FDM_command_icon;
        public override Guid ComponentGuid => new Guid("c1a6c5f1-2a31-4a8e-8b6a-1b3da1b1a0e1");
    }
}
