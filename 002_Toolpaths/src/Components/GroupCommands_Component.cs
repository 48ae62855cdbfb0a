/*
 * Grasshopper component that flattens a list of command bundles into one bundle. It walks the
 * input bundles in order, appends every non-null command from each, and wraps the combined list in
 * a new CommandGoo labelled "Group".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Components
{
    /// <summary>
    /// Combines multiple command bundles into a single grouped command bundle.
    /// </summary>
    public class GroupCommands_Component : GH_Component
    {
        public GroupCommands_Component()
            : base(
                "Group Commands",
                "GroupCmd",
                "Groups multiple command bundles into a single bundle.",
                "Toolpaths", "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new CommandGroupParameter(), "Commands", "Cmds", "Command bundles to group", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandGroupParameter(), "Command", "Cmd", "Grouped command bundle", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var commands = new List<CommandGoo>();
            // If the list cannot be read, the output stays unset.
            if (!DA.GetDataList(0, commands)) return;

            var allCommands = new List<ICommand>();

            foreach (var group in commands)
            {
                // Null bundles and bundles without a command list are skipped instead of failing
                // the whole group. Null entries inside a bundle are dropped as well.
                if (group?.Value == null) continue;
                allCommands.AddRange(group.Value.Where(c => c != null));
            }

            // Commands keep their input order, bundle by bundle; for example, bundles [A, B] and
            // [C] give A, B, C.
            DA.SetData(0, new CommandGoo(allCommands, "Group"));
        }

        protected override System.Drawing.Bitmap Icon =>
            Toolpaths.Properties.Resources.Core_groupCommand_icon;
        public override Guid ComponentGuid => new Guid("F1E2D3C4-B5A6-4987-8C7D-6E5D4C3B2A10");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
