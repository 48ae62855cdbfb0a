/*
 * Slices a Brep into planar layer curves between its lowest and highest Z and outputs them as a
 * curve tree. The Brep is required. The layer spacing comes from a layer height field if one is
 * connected; otherwise a constant field is built from the numeric layer height. The bounding box
 * gives the Z range passed to FdmPlanarSliceGenerator.Generate. Each returned contour group goes
 * onto its own tree branch. Any exception from slicing becomes an error message on the component
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Infill;
using Toolpaths.Core.Slicing;

namespace Toolpaths.Fdm.Components
{
    public class FdmPlanarSliceGenerator_Component : GH_Component
    {
        public FdmPlanarSliceGenerator_Component()
          : base("FDM Planar Slice Generator", "Planar Slice", "Generates planar slices from a Brep using adaptive or fixed layer heights.", "Toolpaths", "Generators")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Geometry", "Geo", "Brep to slice.", GH_ParamAccess.item);
            // The field is read as a generic object so that a FdmLayerHeightField can be passed
            // through. When it is absent the variable stays null, which selects the
            // constant-height fallback below.
            pManager.AddGenericParameter("Layer Height Field", "Field", "Optional Layer Height Field object. Overrides 'Layer Height' if provided.", GH_ParamAccess.item);
            pManager[1].Optional = true;
            pManager.AddNumberParameter("Layer Height", "LH", "Constant layer height (mm). Ignored if 'Field' is provided.", GH_ParamAccess.item, 0.2);
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Max Segment Length", "Seg", "Maximum segment length for curve discretization (mm). Default 0.3mm.", GH_ParamAccess.item, 0.3);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Slices", "S", "Generated planar slice curves.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep? inBrep = null;
            // A missing Brep or a null value stops the solution with an error and no output.
            if (!DA.GetData(0, ref inBrep) || inBrep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input is required.");
                return;
            }

            FdmLayerHeightField? inLhField = null;
            _ = DA.GetData(1, ref inLhField);

            double inLh = 0.2;
            _ = DA.GetData(2, ref inLh);

            double inMaxLen = 0.3;
            _ = DA.GetData(3, ref inMaxLen);

            // If no field provided, create a constant one from the fallback parameter.
            if (inLhField == null)
            {
                // Zero, negative and near-zero heights all fall back to 0.2 mm. For example, an
                // input of 0 or -0.1 yields a 0.2 mm constant field. This keeps the generator from
                // getting a non-positive step.
                if (inLh <= 1e-6) inLh = 0.2; // Safety
                inLhField = FdmLayerHeightField.CreateConstant(inLh);
            }

            // Passing true asks for an accurate box rather than a fast estimate. Its Min.Z and
            // Max.Z become the slicing range.
            var bbox = inBrep.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid bounding box.");
                return;
            }

            var minZ = bbox.Min.Z;
            var maxZ = bbox.Max.Z;

            try
            {
                GlobalDebugger.LogLimited("[planarslice]", "Starting slicing process...", 5);
                
                // Generate slices using the dedicated FDM planar slice generator.
                var contours = FdmPlanarSliceGenerator.Generate(inBrep, inLhField, minZ, maxZ, inMaxLen);

                // Organize into DataTree <x, i>
                var tree = new DataTree<Curve>();
                // Each contour group i goes to path {iteration, i}. With two groups in the first
                // iteration, the branches are {0;0} and {0;1}, each holding that group's curves.
                for (int i = 0; i < contours.Count; i++)
                {
                    var path = new GH_Path(DA.Iteration, i);
                    tree.AddRange(contours[i], path);
                }

                DA.SetDataTree(0, tree);
                GlobalDebugger.LogLimited("[planarslice]", "Slicing process finished.", 5);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Slicing failed: " + ex.Message);
                GlobalDebugger.LogLimited("[planarslice]", $"Slicing failed: {ex.Message}", 5);
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_GeneratorPlanarSlice_icon;
        public override Guid ComponentGuid => new Guid("D1234567-89AB-CDEF-0123-456789ABCDEF");
    }
}
