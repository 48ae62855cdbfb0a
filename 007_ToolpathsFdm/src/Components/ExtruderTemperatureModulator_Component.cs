/*
 * Writes per-segment extruder temperatures into the "Extruder Temperature" channel of a Toolpath,
 * or of every Toolpath held by an Operation. SolveInstance reads the input goo, the temperature
 * list, the clamped mapping strategy and the optional mask, then branches on the goo's type.
 * ApplyToOperation runs ApplyToToolpath on each toolpath of a duplicated operation.
 * ApplyToToolpath works on a duplicate of the toolpath data, expands the values to one per
 * segment, optionally blends them with the existing channel through the mask, and stores the
 * result. Warnings and errors go both to the component's runtime messages and to the toolpath's
 * own Warnings and Errors lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Toolpaths.Core;
using static Toolpaths.Core.ModulatorUtils;

namespace Toolpaths.Fdm.Components
{
    public class ExtruderTemperatureModulator_Component : GH_Component
    {
        public ExtruderTemperatureModulator_Component()
            : base(
                name: "Modulator: Extruder Temperature",
                nickname: "Mod ExTemp",
                description: "Sets per-segment extruder temperature values on a Toolpath, or on all Toolpaths in an Operation (in °C).",
                category: "Toolpaths",
                subCategory: "Modulators")
        { }

        /// <summary>
        /// Position of the Mask input in the registration order of RegisterInputParams. It must
        /// stay in step with the order of the Add calls there.
        /// </summary>
        private const int MaskInputIndex = 3;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Temperatures", "T", "Temperature per segment (list, in °C) or single constant.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Vertex Mapping Strategy", "VMS", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied temperature override.", GH_ParamAccess.list);
            // Only the last-added parameter, the Mask, is optional. SolveInstance checks whether a
            // source is wired to it rather than whether data arrived.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo input = null;
            // Without an input there is nothing to modulate, so the solve ends with no output set.
            if (!DA.GetData(0, ref input)) return;

            var values = new List<double>();
            // The return value is ignored. An empty list reaches ApplyToToolpath, which then
            // returns the duplicate with no channel written.
            DA.GetDataList(1, values);

            // The value read from the input, whose registered default is 0, overwrites this local
            // start value. It is then clamped to the six strategies 0..5, so 9 becomes 5 and -1
            // becomes 0.
            int vmsInt = 2;
            DA.GetData(2, ref vmsInt);
            vmsInt = Math.Max(0, Math.Min(5, vmsInt));
            VertexMappingStrategy vms = (VertexMappingStrategy)vmsInt;

            var maskValues = new List<double>();
            // The mask list is filled only when something is wired to it. The flag is also passed
            // down as maskProvided, next to the possibly empty list.
            bool hasMaskInput = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (hasMaskInput) DA.GetDataList(MaskInputIndex, maskValues);

            switch (input)
            {
                case Toolpaths.Core.Goo.ToolpathGoo tgoo:
                    {
                        var modified = ApplyToToolpath(tgoo, values, vms, maskValues, hasMaskInput);
                        DA.SetData(0, modified);
                        break;
                    }

                case Toolpaths.Core.Goo.OperationGoo ogoo:
                    {
                        var modifiedOp = ApplyToOperation(ogoo, values, vms, maskValues, hasMaskInput);
                        DA.SetData(0, modifiedOp);
                        break;
                    }

                default:
                    // Any other goo type, such as plain geometry, produces an error and no output.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.");
                    break;
            }
        }

        private Toolpaths.Core.Goo.ToolpathGoo ApplyToToolpath(Toolpaths.Core.Goo.ToolpathGoo tgoo, List<double> values, VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            // Edits below go to this duplicate rather than to tgoo.Value.
            var newData = tgoo.Value.Duplicate();
            var poly = newData.PathGeometry as Rhino.Geometry.PolylineCurve;
            if (poly == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying temperature.");
                // Returns the incoming goo rather than the duplicate, so a non-polyline toolpath
                // passes through unchanged apart from the error message.
                return tgoo;
            }

            // poly3d is the same geometry as a Polyline. The mapping and mask helpers take this
            // form, while the segment count is read from the curve.
            var poly3d = poly.ToPolyline();
            int segCount = ModulatorUtils.GetSegmentCount(poly);
            double[] targetValues;

            // With no temperatures the channel is left as it was, but a new goo wrapping the
            // duplicate is still returned.
            if (values == null || values.Count == 0)
            {
                return new Toolpaths.Core.Goo.ToolpathGoo(newData);
            }

            if (values.Count == 1)
            {
                // A single value skips the mapping strategy entirely. With 5 segments and [210],
                // every segment gets 210 whatever VMS says.
                targetValues = Enumerable.Repeat(values[0], segCount).ToArray();
            }
            else
            {
                var warnings = new List<string>();
                var errors = new List<string>();
                // Mapping problems are collected in lists instead of being thrown. Warnings are
                // reported and stored, and processing then goes on.
                targetValues = ModulatorUtils.MapValuesToSegmentsSafe(values, poly3d, vms, warnings, errors);

                foreach (var warning in warnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                    newData.Warnings.Add(warning);
                }

                // Any mapping error stops before the mask and the channel write. The returned
                // toolpath carries the errors but gets no new temperatures.
                if (errors.Any())
                {
                    foreach (var error in errors)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                        newData.Errors.Add(error);
                    }
                    return new Toolpaths.Core.Goo.ToolpathGoo(newData);
                }
            }

            var maskWarnings = new List<string>();
            var maskArr = ModulatorUtils.ResolveMaskPerSegment(poly3d, maskValues, maskProvided, maskWarnings);
            foreach (var warning in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                newData.Warnings.Add(warning);
            }

            // A null mask array means no blending, so the mapped values are written as they are.
            if (maskArr != null)
            {
                var baselineWarnings = new List<string>();
                // The current per-segment "Extruder Temperature" values serve as the baseline the
                // mask blends from, with double.NaN supplied as the default-value argument.
                var baseline = ModulatorUtils.ResolveBaselineSegments(newData, segCount, new[] { "Extruder Temperature" }, "Extruder Temperature", double.NaN, baselineWarnings);
                foreach (var warning in baselineWarnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                    newData.Warnings.Add(warning);
                }

                // Per the Mask input's description, mask values in [0,1] attenuate how far each
                // segment moves from its baseline toward the new temperature.
                targetValues = ModulatorUtils.BlendSegmentArrays(baseline, targetValues, maskArr);
            }

            ModulatorUtils.SetSegmentChannel(newData, "Extruder Temperature", targetValues);
            return new Toolpaths.Core.Goo.ToolpathGoo(newData);
        }

        private Toolpaths.Core.Goo.OperationGoo ApplyToOperation(Toolpaths.Core.Goo.OperationGoo ogoo, List<double> values, VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            var newOpData = ogoo.Value.Duplicate();
            // Each slot in the duplicated operation is overwritten with whatever ApplyToToolpath
            // returns. A non-polyline toolpath keeps its original goo, and the loop goes on with
            // the rest.
            for (int i = 0; i < newOpData.Toolpaths.Count; i++)
            {
                var tgoo = newOpData.Toolpaths[i];
                var modifiedTgoo = ApplyToToolpath(tgoo, values, vms, maskValues, maskProvided);
                newOpData.Toolpaths[i] = modifiedTgoo;
            }
            return new Toolpaths.Core.Goo.OperationGoo(newOpData);
        }

        protected override Bitmap Icon => Toolpaths.Fdm.Properties.Resources.FDM_ExtruderTemperatureModulator_icon;
        public override Guid ComponentGuid => new Guid("2df382c7-96f9-4a12-8be4-6bde5d164d3d");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
