/*
 * Provides the toolpath-deconstruct base component for CNC toolpaths under the Toolpaths tab's
 * Utils subcategory.
 */
using Grasshopper.Kernel;
using System;

namespace Toolpaths.Cnc.Components
{
    public class CncToolpathDeconstruct_Component : Core.Components.Base.ToolpathDeconstructBase_Component
    {
        public CncToolpathDeconstruct_Component()
          : base("Deconstruct CNC Toolpath", "Decon CNC", "Breaks a CNC toolpath into its native geometry, per-vertex data, and per-segment channels for debugging.", "Toolpaths", "Utils")
        {
        }

        /// <summary>
        /// Registers one required item input, typed as CncToolpathParameter, for the toolpath to
        /// break apart.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Parameters.CncToolpathParameter(), "Toolpath", "TP", "Toolpath to deconstruct.", GH_ParamAccess.item);
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_DeconstructToolpath_icon;

        /// <summary>
        /// Saved documents find this component by this fixed GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4e528a4a-1fab-4a94-8772-88697155099a");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
