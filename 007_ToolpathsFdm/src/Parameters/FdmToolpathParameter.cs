/*
 * Persistent Grasshopper parameter for toolpaths that also draws them in the viewport as wires.
 * Its clipping box covers all valid items so they are not clipped from the view, and curve drawing
 * skips items without geometry.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Parameters
{
    public class FdmToolpathParameter : GH_PersistentParam<ToolpathGoo>, IGH_PreviewObject
    {
        /// <summary>
        /// When true, DrawViewportWires draws nothing; the clipping box is still computed.
        /// </summary>
        public bool Hidden { get; set; } = false;
        public FdmToolpathParameter()
          : base("FDM Toolpath", "FdmTp", "Contains an FDM toolpath.", "Toolpaths", "Parameters") {}
        public override Guid ComponentGuid => new Guid("1A2B3C4D-1A2B-3C4D-1A2B-3C4D1A2B3C4D");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Resources.FDM_Parameter_toolpath;
        /// <summary>
        /// Both prompts accept at once without asking the user and without setting a value.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref ToolpathGoo value) => GH_GetterResult.accept;
        protected override GH_GetterResult Prompt_Plural(ref List<ToolpathGoo> values) => GH_GetterResult.accept;
        public bool IsPreviewCapable => true;

        public BoundingBox ClippingBox
        {
            get
            {
                var boundingBox = BoundingBox.Empty;
                // Visits every item in every branch; null or invalid items add nothing, so with no
                // data the box stays Empty.
                foreach (ToolpathGoo branch in VolatileData.AllData(true))
                {
                    if (branch == null || !branch.IsValid) continue;
                    boundingBox.Union(branch.Boundingbox);
                }
                return boundingBox;
            }
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) return;
            // Wires follow the component's selection state, using Grasshopper's standard selected
            // and unselected colours.
            var color = Attributes.Selected ? args.WireColour_Selected : args.WireColour;
            foreach (ToolpathGoo item in VolatileData.AllData(true))
            {
                if (item == null || item.Value == null || item.Value.PathGeometry == null) continue;
                args.Display.DrawCurve(item.Value.PathGeometry, color);
            }
        }

        /// <summary>
        /// Nothing is drawn here, since toolpaths are shown as curves only.
        /// </summary>
        public void DrawViewportMeshes(IGH_PreviewArgs args) {}
    }
}
