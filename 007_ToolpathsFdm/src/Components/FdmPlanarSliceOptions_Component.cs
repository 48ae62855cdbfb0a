/*
 * Grasshopper component that builds an FDM planar slice options object from up to four optional
 * numeric inputs and outputs it wrapped in a goo. Its inputs are handed to the AutoValueListInput
 * base through AllParameters, while RegisterInputParams registers nothing. At solve time each
 * value starts at a default, is overwritten only if an input with the matching name is present and
 * yields data, and is then clamped before the options are built.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Toolpaths.Core.Components;
using Toolpaths.Core.Components.Base;
using Toolpaths.Fdm.Goo;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Creates FDM planar slice options with generic optional-input behavior.
    /// </summary>
    public class FdmPlanarSliceOptions_Component : AutoValueListInput
    {
        /// <summary>
        /// Shared by every instance of the component; each Name here must equal a name passed to
        /// GetOptionalData (case aside), or that input is never read and its default is used.
        /// </summary>
        private static readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_Number
            {
                Name = "Max Segment Length",
                NickName = "Seg",
                Description = "Maximum segment length for curve discretization (mm).",
                Optional = true
            },
            new Param_Number
            {
                Name = "Min Layer Height Clamp",
                NickName = "MinH",
                Description = "Smallest generated layer height used to prevent infinite slicing loops.",
                Optional = true
            },
            new Param_Number
            {
                Name = "Join Tolerance",
                NickName = "JoinTol",
                Description = "Reserved curve join tolerance. Not used in v1.",
                Optional = true
            },
            new Param_Number
            {
                Name = "Simplify Tolerance",
                NickName = "SimpTol",
                Description = "Reserved curve simplification tolerance. Not used in v1.",
                Optional = true
            }
        };

        public FdmPlanarSliceOptions_Component()
            : base(
                  "FDM Planar Slice Options",
                  "Planar Opt",
                  "Advanced options for FDM planar slice toolpath generation.",
                  "Toolpaths",
                  "Generators")
        { }

        protected override IGH_Param[] AllParameters => _allParameters;
        protected override int FirstMutableInputParamIndex => 0;

        /// <summary>
        /// No value lists are offered for any of these inputs, so an empty dictionary is returned.
        /// </summary>
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
            => new Dictionary<string, List<GH_ValueListItem>>();

        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Options",
                "Opt",
                "FDM planar slice options.",
                GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Safe defaults, in mm.
            var maxSeg = 0.3;
            var minH = 0.01;
            var joinTol = 0.001;
            var simplifyTol = 0.0;

            // These names must match _allParameters, or the defaults above are kept silently.
            GetOptionalData(DA, "Max Segment Length", ref maxSeg);
            GetOptionalData(DA, "Min Layer Height Clamp", ref minH);
            GetOptionalData(DA, "Join Tolerance", ref joinTol);
            GetOptionalData(DA, "Simplify Tolerance", ref simplifyTol);

            // Clamping keeps values usable: a Max Segment Length of 0 or -2 becomes 1e-6, a
            // negative Min Layer Height Clamp becomes 1e-9, and negative tolerances become 0.
            var options = new FdmPlanarSliceOptions
            {
                MaxSegmentLength = Math.Max(1e-6, maxSeg),
                MinLayerHeightClamp = Math.Max(1e-9, minH),
                JoinTolerance = Math.Max(0.0, joinTol),
                SimplifyTolerance = Math.Max(0.0, simplifyTol),
            };

            // Index 0 is the single output registered in RegisterOutputParams.
            DA.SetData(0, new FdmPlanarSliceOptionsGoo(options));
        }

        /// <summary>
        /// Does a linear, case-insensitive scan of the current inputs and returns the first match,
        /// or -1 if none matches. Looking up by name lets the index follow whatever inputs the
        /// component currently has.
        /// </summary>
        private int FindInputIndex(string name)
        {
            for (int i = 0; i < Params.Input.Count; i++)
            {
                if (string.Equals(
                    Params.Input[i].Name,
                    name,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private bool GetOptionalData<T>(IGH_DataAccess DA, string name, ref T value)
        {
            int index = FindInputIndex(name);
            // Short-circuits so GetData is only called with a valid index; returns false when the
            // input is absent or provides no data.
            return index >= 0 && DA.GetData(index, ref value);
        }

        protected override Bitmap Icon => Properties.Resources.FDM_PlanarOptions_icon;
        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("fc06176f-cd05-4c70-90c9-ddd7d67193a2");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
