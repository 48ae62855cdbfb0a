/*
 * Grasshopper parameter that carries FdmExtruderDataGoo values as an item in the Toolpaths ›
 * Parameters panel.
 */
using System;
using Grasshopper.Kernel;
using Toolpaths.Fdm.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Parameters
{
    public class FdmExtruderParameter : GH_Param<FdmExtruderDataGoo>
    {
        public FdmExtruderParameter()
          : base("FDM Extruder", "Extruder", "FDM extruder definition", "Toolpaths", "Parameters", GH_ParamAccess.item) {}
        /// <summary>
        /// Grasshopper finds this parameter in saved definitions by this GUID, so it must remain
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7F7C438A-3FA4-4E64-BCC8-6D25F5A14FCA");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Resources.FDM_Parameter_extruder;
    }
}
