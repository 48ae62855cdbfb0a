/*
 * Writes a per-segment "Feedrate" channel onto a toolpath, or onto every toolpath of an operation.
 * The input values are first expanded to one per polyline segment. If a Mask is wired, they are
 * then blended against the toolpath's existing baseline feedrates. SolveInstance gathers the
 * inputs and dispatches on the input's goo type. ApplyToOperation reuses ApplyToToolpath per
 * toolpath, so both paths share one pipeline and the same messages. Inputs are duplicated, never
 * changed in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Cnc.Goo;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Cnc.Components
{
    public class Modulator_Feedrate_Component : GH_Component
    {
        /// <summary>
        /// Must stay equal to the Mask input's position in RegisterInputParams, which is the fourth
        /// input, because the wiring check below reads Params.Input by this index.
        /// </summary>
        private const int MaskInputIndex = 3;

        public Modulator_Feedrate_Component()
            : base("Modulator: Feedrate", "Mod Feedrate",
                "Sets per-segment feedrate values on a Toolpath, or on all Toolpaths in an Operation.",
                "Toolpaths", "Modulators")
        {
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_Modulator_feedrate_icon;

        public override Guid ComponentGuid => new Guid("f3c7d1c6-5a5f-4e4f-8a4a-1d2c3b4a5f6e");
        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Feedrates", "F", "Feedrate per segment (list) or single constant.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Vertex Mapping Strategy", "VMS", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied feedrate override.", GH_ParamAccess.list);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo inputGoo = null;
            // With nothing wired into Input the solve ends silently, with no message and no
            // output.
            if (!DA.GetData(0, ref inputGoo)) return;

            var values = new List<double>();
            DA.GetDataList(1, values);

            int vmsInt = 2;
            DA.GetData(2, ref vmsInt);
            // The strategy is clamped to the 0 to 5 range of the enum, so 9 becomes 5
            // (Normalized-Interpolated) and -2 becomes 0 (Constant).
            vmsInt = Math.Max(0, Math.Min(5, vmsInt));
            var vms = (ModulatorUtils.VertexMappingStrategy)vmsInt;

            var maskList = new List<double>();
            // SourceCount tells an unwired Mask apart from a wired one that delivers an empty
            // list. The flag is passed down so the mask resolver can treat the two cases
            // differently.
            bool maskInputConnected = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskInputConnected)
            {
                DA.GetDataList(MaskInputIndex, maskList);
            }

            if (inputGoo is ToolpathGoo tgoo)
            {
                var result = ApplyToToolpath(tgoo, values, vms, maskList, maskInputConnected);
                DA.SetData(0, result);
                return;
            }

            if (inputGoo is OperationGoo ogoo)
            {
                var result = ApplyToOperation(ogoo, values, vms, maskList, maskInputConnected);
                DA.SetData(0, result);
                return;
            }

            // Reached for any goo other than the two wrapper types, and the output stays empty.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.");
        }

        /// <summary>
        /// Works on a duplicate of the toolpath data. When the geometry is not a PolylineCurve, the
        /// original goo is returned untouched, so one bad toolpath inside an operation passes
        /// through unchanged.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(ToolpathGoo tgoo, List<double> values, ModulatorUtils.VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            var data = tgoo.Value.Duplicate();
            if (!(data.PathGeometry is PolylineCurve pc))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying feedrate.");
                return tgoo;
            }

            var poly = pc.ToPolyline();
            int segCount = ModulatorUtils.GetSegmentCount(pc);

            // With no feed values the duplicate is returned without a Feedrate channel being
            // written, and the mask is ignored.
            if (values == null || values.Count == 0)
            {
                return new ToolpathGoo(data);
            }

            double[] feeds;
            if (values.Count == 1)
            {
                // A single value skips the mapping strategy: [800] on a 4-segment path gives {800,
                // 800, 800, 800}.
                feeds = Enumerable.Repeat(values[0], segCount).ToArray();
            }
            else
            {
                var warnings = new List<string>();
                var errors = new List<string>();
                // Warnings and errors are copied into the toolpath's own Warnings and Errors lists
                // as well as shown on the component, so they travel downstream with the data.
                feeds = ModulatorUtils.MapValuesToSegmentsSafe(values, poly, vms, warnings, errors);

                foreach (var w in warnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                    data.Warnings.Add(w);
                }

                // Any mapping error ends the work here. The returned toolpath carries the errors
                // but no new Feedrate channel, and the mask is not applied.
                if (errors.Any())
                {
                    foreach (var e in errors)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e);
                        data.Errors.Add(e);
                    }
                    return new ToolpathGoo(data);
                }
            }

            var maskWarnings = new List<string>();
            var normalizedMask = ModulatorUtils.ResolveMaskPerSegment(poly, maskValues, maskProvided, maskWarnings);
            foreach (var w in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                data.Warnings.Add(w);
            }

            // A null mask means nothing to attenuate, so the mapped feeds are written as-is.
            if (normalizedMask != null)
            {
                var baselineWarnings = new List<string>();
                // The blend needs current per-segment feeds to start from. These come from the
                // toolpath's existing "Feedrate" data, with 6000 passed as the default.
                var baselineValues = ModulatorUtils.ResolveBaselineSegments(
                    data,
                    segCount,
                    new[] { "Feedrate" },
                    "Feedrate",
                    defaultValue: 6000.0,
                    warnings: baselineWarnings);
                foreach (var w in baselineWarnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                    data.Warnings.Add(w);
                }

                // BlendSegmentArrays combines baseline, requested feeds and mask per segment, and
                // its result replaces the feeds that get written.
                feeds = ModulatorUtils.BlendSegmentArrays(baselineValues, feeds, normalizedMask);
            }

            ModulatorUtils.SetSegmentChannel(data, "Feedrate", feeds);
            return new ToolpathGoo(data);
        }

        /// <summary>
        /// Each toolpath goes through ApplyToToolpath with the same inputs, and the results replace
        /// the list entries in order. An error on one toolpath does not stop the others, and each
        /// adds its own runtime messages.
        /// </summary>
        private OperationGoo ApplyToOperation(OperationGoo ogoo, List<double> values, ModulatorUtils.VertexMappingStrategy vms, IList<double> maskValues, bool maskProvided)
        {
            var op = ogoo.Value.Duplicate();
            for (int i = 0; i < op.Toolpaths.Count; i++)
            {
                var tp = op.Toolpaths[i];
                var updated = ApplyToToolpath(tp, values, vms, maskValues, maskProvided);
                op.Toolpaths[i] = updated;
            }
            return new OperationGoo(op);
        }
    }
}
