/*
 * Holds operation goo values as a Grasshopper parameter, refuses manual input from the user, and
 * previews its contents in Rhino viewports. The clipping box and both draw methods walk every item
 * in the volatile data across all branches, skipping null items. The clipping box also skips
 * invalid items. Only wire drawing can be switched off, through the Hidden flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core.Goo;

namespace Toolpaths.Cnc.Parameters
{
    /// <summary>
    /// Grasshopper parameter for CNC operations.
    /// </summary>
    public class CncOperationParameter : GH_PersistentParam<OperationGoo>, IGH_PreviewObject
    {
        public bool Hidden { get; set; } = false;

        public CncOperationParameter()
            : base("CNC Operation", "CncOp", "Contains a CNC operation.", "Toolpaths", "Parameters")
        {
        }

        public override Guid ComponentGuid => new Guid("5E6F7A8B-5E6F-7A8B-5E6F-7A8B5E6F7A8B");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.CNC_Parameter_operation;

        protected override GH_GetterResult Prompt_Singular(ref OperationGoo value)
        {
            // Returning cancel makes the set-one menu prompt yield no value, so operations must
            // reach this parameter some other way, such as through an input wire.
            return GH_GetterResult.cancel;
        }

        protected override GH_GetterResult Prompt_Plural(ref List<OperationGoo> values)
        {
            return GH_GetterResult.cancel;
        }

        // IGH_PreviewObject implementation
        public bool IsPreviewCapable => true;
        
        public BoundingBox ClippingBox
        {
            get
            {
                // The box starts empty and grows through Union with each valid item's box, so with
                // no valid items an empty box is returned.
                var bbox = BoundingBox.Empty;
                foreach (OperationGoo operationGoo in VolatileData.AllData(true))
                {
                    if (operationGoo != null && operationGoo.IsValid)
                    {
                        bbox.Union(operationGoo.Boundingbox);
                    }
                }
                return bbox;
            }
        }

        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (Hidden) return;
            
            // Wire-preview arguments are built from the viewport, display and wire settings.
            var wireArgs = new GH_PreviewWireArgs(args.Viewport, args.Display, args.WireColour, args.DefaultCurveThickness);
            foreach (OperationGoo goo in VolatileData.AllData(true))
            {
                goo?.DrawViewportWires(wireArgs);
            }
        }

        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Unlike wire drawing, this method does not check Hidden, so shaded previews still
            // draw when Hidden is true.
            var meshArgs = new GH_PreviewMeshArgs(args.Viewport, args.Display, args.ShadeMaterial, args.MeshingParameters);
            foreach (OperationGoo goo in VolatileData.AllData(true))
            {
                goo?.DrawViewportMeshes(meshArgs);
            }
        }
    }
}
