/*
 * Collects tools and optional holders into a single ToolLibrary output. SolveInstance unwraps each
 * goo to its Value, warns when tool numbers repeat, and passes both lists to the ToolLibrary
 * constructor.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Toolpaths.Cnc.Goo;
using Toolpaths.Core;
using Toolpaths.Cnc.Parameters;

namespace Toolpaths.Cnc.Components
{
    public class CreateLibrary_Component : GH_Component
    {
        public CreateLibrary_Component()
            : base("Create Library", "Create Library", "Creates a tool library from a list of tools and holders.", "Toolpaths", "CNC tools") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ToolParameter(), "Tools", "Tools", "A list of tools to include in the library.", GH_ParamAccess.list);
            pManager.AddParameter(new HolderParameter(), "Holders", "Holders", "An optional list of holders to include in the library.", GH_ParamAccess.list);
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ToolLibraryParameter(), "Tool Library", "ToolLib", "The created tool library.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var tools = new List<ToolGoo>();
            var holders = new List<HolderGoo>();

            // The tools list is required; a failed read ends the solve with an error and no
            // library.
            if (!DA.GetDataList(0, tools))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No tools provided to create the library.");
                return;
            }
            // The result is ignored: with no holders connected, the list stays empty and an empty
            // holder list is passed on.
            DA.GetDataList(1, holders);

            var toolData = tools.Select(g => g.Value).ToList();
            var holderData = holders.Select(g => g.Value).ToList();

            // Warning: detect duplicate tool numbers
            var duplicateNumbers = toolData.GroupBy(t => t.Number).Where(grp => grp.Count() > 1).Select(grp => grp.Key).ToList();
            if (duplicateNumbers.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Duplicate tool numbers detected: {string.Join(", ", duplicateNumbers)}. Later entries will overwrite earlier ones in the library.");
            }

            var library = new ToolLibrary(toolData, holderData);
            DA.SetData(0, new ToolLibraryGoo(library));
        }
        protected override Bitmap Icon => Properties.Resources.CNC_command_icon;

        /// <summary>
        /// Secondary exposure places this component in a later group of its ribbon tab than the
        /// primary components.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        public override Guid ComponentGuid => new Guid("7d8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e3d");
    }
}
