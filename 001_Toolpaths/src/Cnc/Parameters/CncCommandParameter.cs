/*
 * Declares the Grasshopper parameter that carries CommandGoo items with item access, listed under
 * Toolpaths > Parameters at secondary exposure.
 */
using Grasshopper.Kernel;
using Toolpaths.Core.Goo;

namespace Toolpaths.Cnc.Parameters
{
    public class CncCommandParameter : GH_Param<CommandGoo>
    {
        public CncCommandParameter()
            : base("CNC Command", "CncCmd", "Bundle of CNC machine commands",
                  "Toolpaths", "Parameters", GH_ParamAccess.item)
        { }

        /// <summary>
        /// Grasshopper uses this GUID to identify the parameter in saved definitions, so changing
        /// it stops existing files from finding it.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("6F7A8B9C-6F7A-8B9C-6F7A-8B9C6F7A8B9C");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.CNC_Parameter_command;
    }
}
