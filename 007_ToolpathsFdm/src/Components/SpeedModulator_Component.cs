/*
 * Writes a Feedrate segment channel onto a toolpath, or onto every toolpath of an operation, from
 * a list of speeds. SolveInstance reads the inputs, clamps the mapping strategy and collects the
 * optional mask, then routes by goo type, sending each toolpath of a duplicated operation through
 * ApplyToToolpath. That method expands the speeds to one value per polyline segment through
 * ModulatorUtils and can blend them with the existing Feedrate baseline using the mask. Helper
 * warnings and errors are shown on the component and also appended to the toolpath's own lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components
{
    public class SpeedModulator_Component : GH_Component
    {
        /// <summary>
        /// Position of the Mask input in registration order (the fourth input); SolveInstance uses
        /// it to test whether that input is wired, so it has to follow any reordering of the
        /// inputs.
        /// </summary>
        private const int MaskInputIndex = 3;

        public SpeedModulator_Component()
          : base("Modulator: Speed", "Mod Speed", "Sets per-segment speed values on a Toolpath, or on all Toolpaths in an Operation (in mm/s).", "Toolpaths", "Modulators")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Speeds", "S", "Speed per segment (list, in mm/s) or single constant.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Vertex Mapping Strategy", "VMS", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied speed override.", GH_ParamAccess.list);
            // The mask is registered last, so its index is taken from ParamCount instead of being
            // written out.
            int maskIndex = pManager.ParamCount - 1;
            pManager[maskIndex].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo inputGoo = null;
            if (!DA.GetData(0, ref inputGoo)) return;
            var speeds = new List<double>();
            DA.GetDataList(1, speeds);
            int vms = 2;
            DA.GetData(2, ref vms);
            // Out-of-range strategy integers are clamped before the cast, e.g. 7 becomes 5 and -1
            // becomes 0, so only 0..5 reach the enum.
            vms = Math.Max(0, Math.Min(5, vms));
            var strategy = (ModulatorUtils.VertexMappingStrategy)vms;

            var maskValues = new List<double>();
            // The mask list is read only when the input has at least one source; an unwired mask
            // leaves maskProvided false and maskValues empty.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided) DA.GetDataList(MaskInputIndex, maskValues);

            if (inputGoo is ToolpathGoo tgoo)
            {
                var updated = ApplyToToolpath(tgoo, speeds, strategy, maskValues, maskProvided);
                DA.SetData(0, updated);
                return;
            }

            if (inputGoo is OperationGoo ogoo)
            {
                var updated = ApplyToOperation(ogoo, speeds, strategy, maskValues, maskProvided);
                DA.SetData(0, updated);
                return;
            }

            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input must be a Toolpath or an Operation.");
        }

        private ToolpathGoo ApplyToToolpath(ToolpathGoo tgoo, List<double> values, ModulatorUtils.VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            // Every edit below goes to this duplicate, not to tgoo.Value.
            var oldData = tgoo.Value.Duplicate();
            var pl = oldData.PathGeometry as PolylineCurve;
            if (pl == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Toolpath is not a polyline. Insert a Tessellate modulator before applying speed.");
                // Non-polyline paths come back as the original goo, with no Feedrate channel
                // written.
                return tgoo;
            }

            var poly = pl.ToPolyline();
            int segCount = ModulatorUtils.GetSegmentCount(pl);

            // With no speeds the duplicate is returned untouched, skipping mapping and masking.
            if (values == null || values.Count == 0)
            {
                return new ToolpathGoo(oldData);
            }

            double[] perSeg;
            if (values.Count == 1)
            {
                // A single speed is repeated over every segment whatever the strategy, e.g. 40
                // with 12 segments gives twelve values of 40.
                perSeg = Enumerable.Repeat(values[0], segCount).ToArray();
            }
            else
            {
                var warnings = new List<string>();
                var errors = new List<string>();
                // Longer lists are mapped with the chosen strategy; the helper reports problems
                // through the two lists, and its warnings are surfaced here as remarks.
                perSeg = ModulatorUtils.MapValuesToSegmentsSafe(values, poly, vms, warnings, errors);
                foreach (var warning in warnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                    oldData.Warnings.Add(warning);
                }

                // Any mapping error returns before the Feedrate channel is written, so the
                // duplicate keeps its earlier speeds but carries the error messages.
                if (errors.Any())
                {
                    foreach (var error in errors)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, error);
                        oldData.Errors.Add(error);
                    }

                    return new ToolpathGoo(oldData);
                }
            }

            var maskWarnings = new List<string>();
            // A null result means no mask applies, and perSeg is written as it is.
            var maskPerSegment = ModulatorUtils.ResolveMaskPerSegment(poly, maskValues, maskProvided, maskWarnings);
            foreach (var warning in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                oldData.Warnings.Add(warning);
            }

            if (maskPerSegment != null)
            {
                var baselineWarnings = new List<string>();
                // The baseline is resolved from the toolpath's current Feedrate channel at one
                // value per segment, giving BlendSegmentArrays the existing speeds to mix with the
                // new ones according to the mask.
                var baseline = ModulatorUtils.ResolveBaselineSegments(oldData, segCount, new[] { "Feedrate" }, "Feedrate", 100, baselineWarnings);
                foreach (var warning in baselineWarnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                    oldData.Warnings.Add(warning);
                }

                perSeg = ModulatorUtils.BlendSegmentArrays(baseline, perSeg, maskPerSegment);
            }

            // The final per-segment array overwrites the Feedrate channel on the duplicate.
            ModulatorUtils.SetSegmentChannel(oldData, "Feedrate", perSeg);
            return new ToolpathGoo(oldData);
        }

        private OperationGoo ApplyToOperation(OperationGoo ogoo, List<double> values, ModulatorUtils.VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            var oldData = ogoo.Value.Duplicate();
            for (int i = 0; i < oldData.Toolpaths.Count; i++)
            {
                // Each toolpath of the duplicated operation is replaced by its modulated copy;
                // remarks and warnings from every toolpath accumulate on this component.
                var updated = ApplyToToolpath(oldData.Toolpaths[i], values, vms, maskValues, maskProvided);
                oldData.Toolpaths[i] = updated;
            }
            return new OperationGoo(oldData);
        }

        protected override System.Drawing.Bitmap Icon => Resources.FDM_Modulator_speed_icon;
        public override Guid ComponentGuid => new Guid("b1b2b3b4-a1d5-4f33-8a1a-2b3b4b5b6b8f");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
