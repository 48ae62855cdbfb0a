/*
 * Grasshopper component that turns an extrusion width and a layer height, both in millimetres,
 * into the volume of material laid per millimetre of travel. SolveInstance reads both inputs and
 * returns zero for sizes at or near zero. Otherwise it passes the pair to
 * ExtrusionPitchPolicy.WidthToArea and outputs that result unchanged.
 */
using System;
using Grasshopper.Kernel;
using Toolpaths.Fdm.Core;

namespace Toolpaths.Components
{
    /// <summary>
    /// FDM-specific utility that calculates extrusion volume per mm of travel from width and
    /// layer height (stadium shape).
    /// </summary>
    public class FdmExtrusionVolume_Component : GH_Component
    {
        public FdmExtrusionVolume_Component()
            : base(
                "FDM Extrusion Volume",
                "ExtrVolume",
                "Calculates FDM extrusion volume per mm (mm³/mm) from width and height (stadium shape).",
                "Toolpaths", "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Defaults of 0.4 mm width and 0.2 mm height apply when these inputs are left
            // unconnected.
            pManager.AddNumberParameter("Width", "W", "Extrusion width in mm", GH_ParamAccess.item, 0.4);
            pManager.AddNumberParameter("Height", "H", "Layer height in mm", GH_ParamAccess.item, 0.2);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Volume", "V", "Extruded volume per mm length (mm³/mm)", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            double width = 0.0;
            double height = 0.0;

            if (!DA.GetData(0, ref width)) return;
            if (!DA.GetData(1, ref height)) return;

            // Guard against degenerate parameters that would produce NaN/∞.
            if (width < 1e-9 || height < 1e-9)
            {
                // Any value below 1e-9, negatives included, yields 0.0 rather than an error, so
                // downstream math still receives a number.
                DA.SetData(0, 0.0);
                return;
            }

            // A volume in mm³ per mm of length reduces to mm², so the cross-section area is output
            // directly as the volume.
            double area = ExtrusionPitchPolicy.WidthToArea(width, height);
            DA.SetData(0, area);
        }

        protected override System.Drawing.Bitmap Icon =>
            Toolpaths.Properties.Resources.FDM_Volume_icon;
        public override Guid ComponentGuid => new Guid("B5D0C9E1-7F4A-4B6C-8D9E-1F2A3B4C5D6E");
    }
}
