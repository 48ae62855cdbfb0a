/*
 * Grasshopper parameter that carries generic CommandGoo values as an item in the Toolpaths ›
 * Parameters panel.
 */
using System;
using Grasshopper.Kernel;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Parameters
{
    public class FdmCommandParameter : GH_Param<CommandGoo>
    {
        public FdmCommandParameter()
          : base("FDM Command", "FdmCmd", "Bundle of FDM machine commands", "Toolpaths", "Parameters", GH_ParamAccess.item) {}
        /// <summary>
        /// Grasshopper finds this parameter in saved definitions by this GUID, so it must remain
        /// unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3C4D5E6F-3C4D-5E6F-3C4D-5E6F3C4D5E6F");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Resources.FDM_Parameter_command;
    }
}
