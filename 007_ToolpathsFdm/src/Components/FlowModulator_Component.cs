/*
 * Writes per-segment flow multipliers into a Toolpath, or into every Toolpath of an Operation,
 * under the "flow.scale" channel. A single scale value is repeated over all segments, and several
 * values are mapped to segments with the chosen strategy through ModulatorUtils. When a mask is
 * wired, the mapped scales are blended with the toolpath's existing flow values, or 1.0 where none
 * exist, before being written. Messages from mapping, masking and baseline lookup appear on the
 * component and are also stored in the toolpath's Warnings or Errors lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Toolpaths.Core;
using Rhino.Geometry;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Applies per-segment flow multipliers (unitless) to Toolpath or Operation inputs.
    /// Multiplier semantics: 1.0 = no change; >1 = more flow; &lt;1 = less flow.
    /// </summary>
    public class FlowModulator_Component : GH_Component
    {
        /// <summary>
        /// This must match the position of the Mask input, which is registered fourth.
        /// </summary>
        private const int MaskInputIndex = 3;
        /// <summary>
        /// Initializes a new instance of the <see cref="FlowModulator_Component"/> class.
        /// </summary>
        public FlowModulator_Component()
          : base("Modulator: Flow", "Mod Flow", "Sets per-segment flow multipliers (unitless) on a Toolpath, or on all Toolpaths in an Operation.", "Toolpaths", "Modulators")
        { }

        /// <summary>
        /// Registers the input parameters used by the component.
        /// </summary>
        /// <param name="pManager">The parameter manager for input definitions.</param>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Scales", "F", "Flow scale per segment (list, unitless) or single constant (1.0 = no change).", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Vertex Mapping Strategy", "VMS", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied flow scale.", GH_ParamAccess.list);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        /// <summary>
        /// Registers the output parameters produced by the component.
        /// </summary>
        /// <param name="pManager">The parameter manager for output definitions.</param>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Applies the supplied flow scales to the toolpath or operation input.
        /// </summary>
        /// <param name="DA">The data access helper for reading inputs and writing outputs.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo inputGoo = null;
            if (!DA.GetData(0, ref inputGoo))
                return;

            var values = new List<double>();
            DA.GetDataList(1, values);

            // Input 2 has a registered default of 0, so this initial value only applies if reading
            // fails. Out-of-range numbers are clamped, so 7 becomes 5 (Normalized-Interpolated)
            // and -1 becomes 0 (Constant).
            int vmsInt = 2;
            DA.GetData(2, ref vmsInt);
            vmsInt = Math.Max(0, Math.Min(5, vmsInt));
            var vms = (ModulatorUtils.VertexMappingStrategy)vmsInt;

            // Mask input is optional
            var maskValues = new List<double>();
            // A mask counts as provided only when at least one source is wired into the Mask
            // input. Without one, maskValues stays empty.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided) DA.GetDataList(MaskInputIndex, maskValues);

            // Determine if input is Toolpath / Operation / other
            if (inputGoo is Toolpaths.Core.Goo.ToolpathGoo tgoo)
            {
                var outTg = ApplyToToolpath(tgoo, values, vms, maskValues, maskProvided);
                DA.SetData(0, outTg);
                return;
            }

            if (inputGoo is Toolpaths.Core.Goo.OperationGoo ogoo)
            {
                var outOp = ApplyToOperation(ogoo, values, vms, maskValues, maskProvided);
                DA.SetData(0, outOp);
                return;
            }

            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input must be a Toolpath or an Operation.");
        }

        /// <summary>
        /// Applies the flow modulation to a single toolpath.
        /// </summary>
        private Toolpaths.Core.Goo.ToolpathGoo ApplyToToolpath(Toolpaths.Core.Goo.ToolpathGoo tgoo, List<double> values, ModulatorUtils.VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            // Changes are made on the value returned by Duplicate, and a new goo wraps it on every
            // path except the non-polyline case.
            var td = tgoo.Value.Duplicate();
            var poly = td.PathGeometry as PolylineCurve;
            if (poly == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Toolpath is not a polyline. Insert a Tessellate modulator before applying flow.");
                // The untouched input goo is passed through, so the output still differs from the
                // input only by this warning.
                return tgoo; // return original unchanged
            }

            var polyToWorkWith = poly.ToPolyline();
            int segCount = ModulatorUtils.GetSegmentCount(poly);

            // With no scale values the toolpath is re-wrapped without any flow channel being
            // written.
            if (values == null || values.Count == 0)
                return new Toolpaths.Core.Goo.ToolpathGoo(td);

            double[] targetFlow;
            if (values.Count == 1)
            {
                // One value is used for every segment whatever strategy was chosen, so 1.2 on a
                // 5-segment path gives five values of 1.2.
                targetFlow = Enumerable.Repeat(values[0], segCount).ToArray();
            }
            else
            {
                var preMessages = new List<string>();
                var postMessages = new List<string>();
                targetFlow = ModulatorUtils.MapValuesToSegmentsSafe(values, polyToWorkWith, vms, preMessages, postMessages);
                foreach (var message in preMessages)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
                    td.Warnings.Add(message);
                }

                // Post-mapping messages abort the modulation. The toolpath is returned with these
                // errors recorded and no flow channel written.
                if (postMessages.Any())
                {
                    foreach (var message in postMessages)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
                        td.Errors.Add(message);
                    }
                    return new Toolpaths.Core.Goo.ToolpathGoo(td);
                }
            }

            var maskMessages = new List<string>();
            var blendMask = ModulatorUtils.ResolveMaskPerSegment(polyToWorkWith, maskValues, maskProvided, maskMessages);
            foreach (var message in maskMessages)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
                td.Warnings.Add(message);
            }

            // A null mask means no blending, and the mapped scales are written as they are.
            if (blendMask != null)
            {
                var baselineMessages = new List<string>();
                // The baseline is the flow already on the toolpath, looked up under these names in
                // order, with 1.0 where none is found. Because "flow.scale" is the channel written
                // below, chained flow modulators blend against the previous result.
                double[] baseline = ModulatorUtils.ResolveBaselineSegments(
                    td,
                    segCount,
                    new[] { "flow.scale", "FlowScale", "Flow" },
                    "Flow",
                    defaultValue: 1.0,
                    warnings: baselineMessages);
                foreach (var message in baselineMessages)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, message);
                    td.Warnings.Add(message);
                }

                targetFlow = ModulatorUtils.BlendSegmentArrays(baseline, targetFlow, blendMask);
            }

            ModulatorUtils.SetSegmentChannel(td, "flow.scale", targetFlow);
            return new Toolpaths.Core.Goo.ToolpathGoo(td);
        }

        /// <summary>
        /// Applies the flow modulation to every toolpath contained in an operation.
        /// </summary>
        private Toolpaths.Core.Goo.OperationGoo ApplyToOperation(Toolpaths.Core.Goo.OperationGoo ogoo, List<double> values, ModulatorUtils.VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            // Every toolpath is processed with the same inputs, so a list of scales is mapped
            // separately onto each toolpath's own segment count. Messages from all toolpaths
            // collect on this component.
            var op = ogoo.Value.Duplicate();
            for (int i = 0; i < op.Toolpaths.Count; i++)
            {
                var tgoo = op.Toolpaths[i];
                var res = ApplyToToolpath(tgoo, values, vms, maskValues, maskProvided);
                op.Toolpaths[i] = res;
            }
            return new Toolpaths.Core.Goo.OperationGoo(op);
        }

        /// <summary>
        /// Gets the icon for the component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_Modulator_flow_icon;

        /// <summary>
        /// Gets the unique identifier for the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d9a6a2a4-7b3f-4b1f-8c6e-3a5d8a1e3f42");

        /// <summary>
        /// Gets the exposure level for the component.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
