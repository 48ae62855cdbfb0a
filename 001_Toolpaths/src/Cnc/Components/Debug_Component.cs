/*
 * Shows the GlobalDebugger's messages as a list output, first clearing them when the Clear input
 * is true. Refresh and Passthrough are never read. Wiring something into them only makes
 * Grasshopper re-solve this component when that source changes, which re-reads the messages, and
 * Passthrough lets the viewer be ordered after another component.
 */
using System;
using Grasshopper.Kernel;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Components
{
    public class Debug_Component : GH_Component
    {
        public Debug_Component()
          : base("Debug Viewer", "Debug",
              "Displays messages from the Global Debugger.",
              "Toolpaths", "DEV")
        {
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_command_icon;

        public override Guid ComponentGuid => new Guid("f7e3a7c0-8c2b-4b6e-8d1a-9b0c1d2e3f4a");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A button here expires the component on press, which is all that is needed to pull a
            // fresh snapshot.
            pManager.AddBooleanParameter("Refresh", "Refresh", "Connect a button to refresh the messages.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Clear", "Clear", "Clear the debug messages.", GH_ParamAccess.item, false);
            pManager.AddGenericParameter("Passthrough", "Passthrough", "An optional passthrough parameter to control execution order.", GH_ParamAccess.item);
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Messages", "M", "Debug messages.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clearing runs before the read below, so a solve with Clear true outputs what remains
            // after clearing.
            bool clear = false;
            DA.GetData("Clear", ref clear);
            if (clear)
            {
                GlobalDebugger.Clear();
            }
            // Every flag's messages, "General" holding all of them while no filter is set.
            DA.SetDataList("Messages", GlobalDebugger.MessagesByFlag.Keys.ToList().SelectMany(GlobalDebugger.GetMessagesSnapshot));
        }
    }
}
