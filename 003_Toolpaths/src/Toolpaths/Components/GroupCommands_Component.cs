/*
 * Concatenates command bundles from a list input into one CommandGoo labelled "Group". Input order
 * is kept, and null bundles and null commands are dropped along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Components
{
    /// <summary>
    /// Grasshopper component that combines multiple command bundles into a single bundle (c1+c2+...).
    /// </summary>
    public class GroupCommands_Component : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GroupCommands_Component"/> class.
        /// </summary>
        public GroupCommands_Component()
            : base(
                "Group Commands",
                "GroupCmd",
                "Groups multiple command bundles into a single bundle.",
                "Toolpaths",
                "Utils"
            )
        {
        }

        /// <inheritdoc />
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new CommandParameter(), "Commands", "Cmds", "Command bundles to group", GH_ParamAccess.list);
        }

        /// <inheritdoc />
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CommandParameter(), "Command", "Cmd", "Grouped command bundle", GH_ParamAccess.item);
        }

        /// <inheritdoc />
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var incoming = new List<CommandGoo>();
            // An empty or unconnected input leaves the list empty, which still yields an empty
            // group below.
            DA.GetDataList(0, incoming);

            var mergedCommands = new List<ICommand>();

            foreach (var goo in incoming)
            {
                if (goo?.Value != null)
                {
                    // Commands are appended bundle by bundle, so the group runs the first bundle's
                    // commands, then the second's, and so on.
                    mergedCommands.AddRange(goo.Value.Where(c => c != null));
                }
            }

            // A bundle is output on every solve, even when every input was null or empty.
            DA.SetData(0, new CommandGoo(mergedCommands, "Group"));
        }

        /// <inheritdoc />
        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Component GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("db1b8b7f-98e6-4b3f-8c7a-8f0a2f7c5c33");
    }
}
