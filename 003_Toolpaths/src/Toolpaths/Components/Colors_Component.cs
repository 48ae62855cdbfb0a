/*
 * Builds a colour-settings object for the FDM and CNC simulators from thirteen optional colour
 * inputs. SolveInstance starts from a fresh ColorSettings. It overwrites only the fields whose
 * input actually delivered a colour, and sends the result, wrapped in ColorSettingsGoo, to the
 * single output. The indices read in SolveInstance depend on the order of registration in
 * RegisterInputParams, so the two lists must be kept in step.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Components
{
    /// <summary>
    /// Grasshopper node listed under Toolpaths &gt; Utils; it keeps no state between solutions.
    /// </summary>
    public class Colors_Component : GH_Component
    {
        public Colors_Component() : base("Colors", "Colors", "Defines all colors and materials for the FDM and CNC simulators.", "Toolpaths", "Utils") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // FDM Inputs
            pManager.AddColourParameter("FDM Extrusion", "FdmExt", "Color of the FDM extrusion material.", GH_ParamAccess.item);
            // The travel input feeds FdmRapidPath in SolveInstance, so the label and the settings
            // field have different names.
            pManager.AddColourParameter("FDM Travel", "FdmTrav", "Color of FDM travel moves.", GH_ParamAccess.item);
            pManager.AddColourParameter("FDM Dry Run", "FdmDry", "Color of FDM 'no extrusion' paths.", GH_ParamAccess.item);
            pManager.AddColourParameter("FDM Tool", "FdmTool", "Color of the FDM tool position indicator.", GH_ParamAccess.item);
            // CNC Inputs
            pManager.AddColourParameter("CNC Stock", "CncStock", "Color of the CNC stock material.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Tool Flute", "CncFlute", "Color of the CNC tool's flute.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Tool Shaft", "CncShaft", "Color of the CNC tool's shaft.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Tool Holder", "CncHolder", "Color of the CNC tool's holder.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Travel", "CncTrav", "Color of CNC rapid/travel moves.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Cutting", "CncCut", "Color of CNC cutting moves.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Entry", "CncEntry", "Color of CNC entry moves.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Exit", "CncExit", "Color of CNC exit moves.", GH_ParamAccess.item);
            pManager.AddColourParameter("CNC Plunge", "CncPlunge", "Color of CNC plunge moves.", GH_ParamAccess.item);

            // Make all parameters optional
            for (int i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new ColorSettingsParameter(), "Colors", "C", "The color settings object.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Initialize with default settings
            var colors = new ColorSettings();

            // Read each optional input and override the default if provided
            Color tempColor;
            
            // One variable is reused for every read. A stale colour from an earlier input cannot
            // leak, because each field is assigned only when GetData returns true for its own
            // index.
            tempColor = default;
            if (DA.GetData(0, ref tempColor)) colors.FdmExtrusionMaterial = tempColor;

            if (DA.GetData(1, ref tempColor)) colors.FdmRapidPath = tempColor;

            if (DA.GetData(2, ref tempColor)) colors.FdmDryRunPath = tempColor;

            if (DA.GetData(3, ref tempColor)) colors.FdmToolPosition = tempColor;

            if (DA.GetData(4, ref tempColor)) colors.CncStockMaterial = tempColor;

            if (DA.GetData(5, ref tempColor)) colors.CncToolFlute = tempColor;

            if (DA.GetData(6, ref tempColor)) colors.CncToolShaft = tempColor;
            
            if (DA.GetData(7, ref tempColor)) colors.CncToolHolder = tempColor;

            // Index 8 is the ninth registered input, CNC Travel, and it lands in CncRapidPath.
            if (DA.GetData(8, ref tempColor)) colors.CncRapidPath = tempColor;

            if (DA.GetData(9, ref tempColor)) colors.CncCuttingPath = tempColor;

            if (DA.GetData(10, ref tempColor)) colors.CncEntryPath = tempColor;

            if (DA.GetData(11, ref tempColor)) colors.CncExitPath = tempColor;

            if (DA.GetData(12, ref tempColor)) colors.CncPlungePath = tempColor;

            // Wrapping the settings in the Goo type lets the custom ColorSettingsParameter output
            // carry the object downstream.
            DA.SetData(0, new ColorSettingsGoo(colors));
        }

        protected override Bitmap? Icon => null;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
        /// breaks existing files that use the node.
        /// </summary>
        public override Guid ComponentGuid => new Guid("c4a8db13-db14-4a66-bd4d-5e6e7e8e8e0d");
    }
}
