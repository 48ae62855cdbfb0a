/*
 * Provides a persistent Grasshopper parameter that holds ToolpathGoo items and previews their path
 * curves in Rhino viewports. ClippingBox and DrawViewportWires each walk every item in the
 * volatile data and skip null entries. ClippingBox unions the item bounding boxes so the viewport
 * can size its clipping region.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Goo;

namespace Toolpaths.Cnc.Parameters
{
    public class CncToolpathParameter : GH_PersistentParam<ToolpathGoo>, IGH_PreviewObject
    {
        /// <summary>
        /// When true, DrawViewportWires returns at once and draws nothing.
        /// </summary>
        public bool Hidden { get; set; } = false;

        public CncToolpathParameter()
            : base("CNC Toolpath", "CncTp", "Contains a CNC toolpath.",
                  "Toolpaths", "Parameters")
        { }

        public override Guid ComponentGuid => new Guid("4D5E6F7A-4D5E-6F7A-4D5E-6F7A4D5E6F7A");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.CNC_Parameter_toolpath;

        /// <summary>
        /// Both prompts return accept without asking the user or changing the values.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref ToolpathGoo value)
            => GH_GetterResult.accept;

        protected override GH_GetterResult Prompt_Plural(ref List<ToolpathGoo> values)
            => GH_GetterResult.accept;

        public bool IsPreviewCapable => true;

        public BoundingBox ClippingBox
        {
            get
            {
                // Starting from the empty box means a parameter with no valid items reports an
                // empty box.
                BoundingBox bb = BoundingBox.Empty;
                foreach (ToolpathGoo item in VolatileData.AllData(true))
                {
                    if (item == null || !item.IsValid) continue;
                    bb.Union(item.Boundingbox);
                }
                return bb;
            }
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) return;
            // Wires use the selection colour while the parameter is selected.
            var color = Attributes.Selected
                ? args.WireColour_Selected
                : args.WireColour;

            foreach (ToolpathGoo item in VolatileData.AllData(true))
            {
                // Items with no wrapped toolpath or no path curve are skipped.
                if (item == null || item.Value == null || item.Value.PathGeometry == null) continue;
                args.Display.DrawCurve(item.Value.PathGeometry, color);
            }
        }

        /// <summary>
        /// Only wires are previewed, so there are no meshes to draw.
        /// </summary>
        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
        }
    }
}
