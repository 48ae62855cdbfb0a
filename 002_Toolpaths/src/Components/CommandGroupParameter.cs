/*
 * Declares a Grasshopper parameter of item access that holds CommandGoo values, shown with primary
 * exposure under Toolpaths > Parameters with its own icon.
 */
using Grasshopper.Kernel;
using System.Drawing;
using Toolpaths.Core.Goo;
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    public class CommandGroupParameter : GH_Param<CommandGoo>
    {
        public CommandGroupParameter()
            : base("Command Group",
                "CmdGrp",
                "A group of machine commands.",
                "Toolpaths",
                "Parameters",
                GH_ParamAccess.item)
        {
        }

        /// <summary>
        /// Grasshopper identifies saved instances by this GUID, so changing it stops existing
        /// definitions from finding the parameter.
        /// </summary>
        public override System.Guid ComponentGuid
        {
            get { return new System.Guid("B1C2A3D4-E5F6-4A5B-8C7D-9E0F1A2B3C4D"); }
        }

        public override GH_Exposure Exposure
        {
            get { return GH_Exposure.primary; }
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Properties.Resources.Core_Parameter_command_group;
    }
}
