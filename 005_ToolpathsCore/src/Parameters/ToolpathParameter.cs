/*
 * Holds toolpath items as a Grasshopper parameter and previews each one by drawing its path curve
 * in the Rhino viewport. Bounds come only from items reporting IsValid, while drawing needs only a
 * non-null path curve, so an invalid item with geometry can be drawn yet left out of the clipping
 * box.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Toolpaths.Core.Goo;

// Goal of this Toolpath Parameter is to show a preview of the toolpath, while retaining
// the parametric functionality of the input Toolpath

namespace Toolpaths.Core.Parameters
{
    public class ToolpathParameter : GH_PersistentParam<ToolpathGoo>, IGH_PreviewObject
    {
        public ToolpathParameter()
            : base("Toolpath", "Toolpath", "Contains a toolpath.", "Toolpaths", "Params")
        {
        }

        public override Guid ComponentGuid => new("C3D8A8A0-A8B1-4F33-8A1A-2B3B4B5B6B7C");

        /// <summary>
        /// Returning cancel turns off the menu prompts, so wires and stored data are the only
        /// sources.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref ToolpathGoo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<ToolpathGoo> values) => GH_GetterResult.cancel;

        public bool Hidden { get; set; }
        public bool IsPreviewCapable => true;

        public BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var toolpath in VolatileData.AllData(true))
                {
                    if (toolpath != null && toolpath.IsValid)
                    {
                        // Starting from Empty, each Union grows the box, and with no valid
                        // toolpath the result stays Empty.
                        box.Union(toolpath.Boundingbox);
                    }
                }
                return box;
            }
        }
        
        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) return;
            // A selected parameter draws in the selection wire colour, otherwise in the standard
            // one.
            var col = Attributes.Selected ? args.WireColour_Selected : args.WireColour;
            
            foreach (var toolpath in VolatileData.AllData(true))
            {
                if (toolpath is null || toolpath.Value is null || toolpath.Value.PathGeometry is null) continue;
                args.Display.DrawCurve(toolpath.Value.PathGeometry, col);
            }
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args) {}
    }
}
