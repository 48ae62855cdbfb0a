/*
 * Gathers a Brep shell and spiral settings, normalizes the division count, and hands everything to
 * FdmVaseModeGenerator.Generate with the document's tolerance. The generator's spiral and its
 * per-layer start and end contours are output, the contours flattened into two lists. When
 * generation fails, its errors become runtime messages and all three outputs are set empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Geometry;
using Toolpaths.Core.Infill;

namespace Toolpaths.Fdm.Components
{
    public class FdmVaseModeGenerator_Component : GH_Component
    {
        /// <summary>
        /// Serves both as the registered default and as the fallback when no value can be read.
        /// </summary>
        private const int DefaultDivisions = 24;

        public FdmVaseModeGenerator_Component()
            : base(
                name: "FDM Vase Mode Generator",
                nickname: "FDM Vase",
                description: "Generates a single continuous spiral toolpath for vase mode printing with optional solid layer offsets.",
                category: "Toolpaths",
                subCategory: "Generators")
        {
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddBrepParameter("Geometry", "Geo", "Watertight Brep shell to spiral around.", GH_ParamAccess.item);
            pManager.AddPointParameter("Center", "C", "Axis origin (world Z is used for the spiral axis).", GH_ParamAccess.item, Point3d.Origin);
            // Optional flags are set by input index, so the order of the Add calls must match
            // these indices.
            pManager[1].Optional = true;
            pManager.AddIntegerParameter("Divisions", "Div", "Rays per revolution (>=3).", GH_ParamAccess.item, DefaultDivisions);
            pManager.AddBooleanParameter("Alternating Pattern", "Alt", "Toggle alternating zigzag alignment (requires odd divisions). When off, divisions are coerced to even for uniform sampling.", GH_ParamAccess.item, false);
            pManager.AddPointParameter("Start Point", "Start", "Optional previous endpoint to align the first ray.", GH_ParamAccess.item);
            pManager[4].Optional = true;
            pManager.AddNumberParameter("Shift Start", "ShiftS", "Bottom solid layer thicknesses (mm). Cumulative planes output as contours.", GH_ParamAccess.list);
            pManager[5].Optional = true;
            pManager.AddNumberParameter("Shift End", "ShiftE", "Top solid layer thicknesses (mm). Cumulative planes output as contours.", GH_ParamAccess.list);
            pManager[6].Optional = true;
            pManager.AddGenericParameter("Layer Height Field", "Field", "Optional Layer Height Field object. Overrides 'Layer Height' if provided.", GH_ParamAccess.item);
            pManager[7].Optional = true;
            pManager.AddNumberParameter("Layer Height", "LH", "Constant layer height (mm). Ignored if 'Field' is provided.", GH_ParamAccess.item, 0.2);
            pManager[8].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Toolpath", "TP", "Spiral toolpath as a polyline curve.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Start Contours", "StartC", "Contours generated at each cumulative start shift.", GH_ParamAccess.list);
            pManager.AddCurveParameter("End Contours", "EndC", "Contours generated at each cumulative end shift.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Brep geometry = null;
            if (!DA.GetData(0, ref geometry) || geometry == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Geometry input is required and must be a valid Brep.");
                return;
            }

            Point3d center = Point3d.Origin;
            DA.GetData(1, ref center);

            int divisions = DefaultDivisions;
            if (!DA.GetData(2, ref divisions))
                divisions = DefaultDivisions;

            bool alternatingPattern = false;
            DA.GetData(3, ref alternatingPattern);

            Point3d startPoint = Point3d.Unset;
            // The start point only counts when supplied and valid. Otherwise null is passed to the
            // generator.
            bool hasStartPoint = DA.GetData(4, ref startPoint) && startPoint.IsValid;

            var shiftStartInputs = new List<double>();
            DA.GetDataList(5, shiftStartInputs);

            var shiftEndInputs = new List<double>();
            DA.GetDataList(6, shiftEndInputs);

            FdmLayerHeightField layerHeightField = null;
            // Left null when nothing is connected, which selects the constant layer height below.
            DA.GetData(7, ref layerHeightField);

            double layerHeight = 0.2;
            DA.GetData(8, ref layerHeight);

            if (layerHeightField == null)
            {
                // A non-positive or near-zero height falls back to 0.2; for example, 0 becomes 0.2
                // before the constant field is built.
                if (layerHeight <= 1e-6) layerHeight = 0.2;
                layerHeightField = FdmLayerHeightField.CreateConstant(layerHeight);
            }
            if (alternatingPattern)
            {
                // Alternating needs an odd count, so an even count goes up by one; for example, 24
                // becomes 25.
                if ((divisions & 1) == 0)
                {
                    divisions++;
                    if ((divisions & 1) == 0)
                    {
                        divisions++;
                    }

                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Alternating pattern requires odd divisions; adjusted to {divisions}.");
                }
            }
            else if ((divisions & 1) == 1)
            {
                divisions++;
                if ((divisions & 1) == 1)
                {
                    divisions++;
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Alternating disabled; divisions adjusted to even value {divisions}.");
            }

            // The minimum is applied after the parity rule and gives 3 regardless of parity. For
            // example, 1 with alternating off becomes 2 and then 3, and -4 becomes 3.
            if (divisions < 3)
            {
                divisions = 3;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Divisions increased to minimum value of 3.");
            }

            // Uses 0.001 when no Rhino document is active.
            double absoluteTolerance = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var result = FdmVaseModeGenerator.Generate(
                geometry,
                center,
                divisions,
                hasStartPoint ? startPoint : (Point3d?)null,
                shiftStartInputs,
                shiftEndInputs,
                layerHeightField,
                alternatingPattern,
                modelTolerance: absoluteTolerance);

            if (!result.Success)
            {
                // A generic error is shown only when the generator supplies no messages. Blank
                // messages are skipped.
                if (result.Errors.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Vase mode generation failed.");
                }
                else
                {
                    foreach (string error in result.Errors)
                    {
                        if (string.IsNullOrWhiteSpace(error))
                            continue;

                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    }
                }

                // All outputs are cleared explicitly, so downstream components see empty data
                // rather than stale values.
                DA.SetData(0, null);
                DA.SetDataList(1, Array.Empty<Curve>());
                DA.SetDataList(2, Array.Empty<Curve>());
                return;
            }

            DA.SetData(0, result.Spiral);
            // Per-layer contour groups are concatenated into one list each, so the per-layer
            // grouping is not kept in the output.
            DA.SetDataList(1, result.StartContours.SelectMany(layer => layer));
            DA.SetDataList(2, result.EndContours.SelectMany(layer => layer));
        }

        protected override Bitmap Icon => Properties.Resources.FDM_GeneratorVaseMode_icon;

        /// <summary>
        /// Grasshopper identifies saved components by this GUID, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AF61F12A-4A9C-4875-8E3E-9D32191F4CE9");
    }
}
