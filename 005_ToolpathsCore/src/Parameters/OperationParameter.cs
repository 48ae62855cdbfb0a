/*
 * Holds operation items as a Grasshopper parameter and previews them in the Rhino viewport by
 * drawing the path curve of every toolpath inside each operation. ClippingBox and
 * DrawViewportWires walk the same volatile data, but only ClippingBox requires an item to report
 * IsValid.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Grasshopper.Kernel;
using System.Linq;
using Toolpaths.Core.Goo;

// Goal of this Operation Parameter is to show a preview of the toolpath, while retaining
// the parametric functionality of the input Operation

namespace Toolpaths.Core.Parameters
{
    public class OperationParameter : GH_PersistentParam<OperationGoo>, IGH_PreviewObject
    {
        public OperationParameter()
            : base("Operation", "Operation", "Contains an operation.", "Toolpaths", "Params")
        {
        }

        public override Guid ComponentGuid => new("D4E9B9B1-B9C2-4F44-9B2B-3C4C5C6C7C8D");

        /// <summary>
        /// Both prompts return cancel, so the set-one and set-many menu items fetch nothing, and
        /// values arrive only through wires or stored data.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref OperationGoo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<OperationGoo> values) => GH_GetterResult.cancel;

        public bool Hidden { get; set; }
        public bool IsPreviewCapable => true;

        public BoundingBox ClippingBox
        {
            get
            {
                var box = BoundingBox.Empty;
                foreach (var operation in VolatileData.AllData(true))
                {
                    if (operation != null && operation.IsValid)
                    {
                        // The box starts Empty and grows with each Union, so with no valid
                        // operation the returned box stays Empty.
                        box.Union(operation.Boundingbox);
                    }
                }
                return box;
            }
        }
        
        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Hidden only stops drawing, and ClippingBox still reports the bounds.
            if (Hidden) return;
            var col = Attributes.Selected ? args.WireColour_Selected : args.WireColour;

            foreach (var operation in VolatileData.AllData(true))
            {
                // Null is checked at each nesting level so that one incomplete operation or
                // toolpath is skipped without stopping the rest.
                if (operation is null || operation.Value is null || operation.Value.Toolpaths is null) continue;
                foreach (var toolpath in operation.Value.Toolpaths)
                {
                    if (toolpath is null || toolpath.Value is null || toolpath.Value.PathGeometry is null) continue;
                    args.Display.DrawCurve(toolpath.Value.PathGeometry, col);
                }
            }
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args) {}
    }
}
