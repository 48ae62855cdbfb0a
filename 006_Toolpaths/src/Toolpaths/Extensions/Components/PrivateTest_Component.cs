/*
 * Grasshopper component in the Toolpaths > Utils category that prefixes an optional text input and
 * outputs it as a status string.
 */
using Grasshopper.Kernel;
using System;

namespace Toolpaths.Extensions.Components
{
    public class PrivateTest_Component : GH_Component
    {
        public PrivateTest_Component()
            : base("Private Test", "PrivateTest",
                   "Test component for the private Toolpaths extensions assembly.",
                   "Toolpaths", "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Message", "M", "Message to echo.", GH_ParamAccess.item, "toolpaths.extensions loaded");
            // Optional with a registered default, so the component still solves when no wire is
            // connected.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Status", "S", "Private extension load status.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Starts at the same text as the registered default.
            string message = "toolpaths.extensions loaded";
            DA.GetData(0, ref message);
            // With no input this outputs "Private extension active: toolpaths.extensions loaded".
            DA.SetData(0, $"Private extension active: {message}");
        }

        /// <summary>
        /// This fixed GUID identifies the component in saved definitions, so changing it breaks
        /// files that already reference it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4b6d4f7c-6450-4fb6-bceb-1427c10339a1");

        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
