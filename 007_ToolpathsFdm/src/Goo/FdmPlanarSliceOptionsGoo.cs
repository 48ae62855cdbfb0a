/*
 * Lets slice options travel through Grasshopper wires; unlike the data wrappers, Duplicate here
 * produces an independent copy of the options.
 */
using Grasshopper.Kernel.Types;

namespace Toolpaths.Fdm.Goo
{
    /// <summary>
    /// Grasshopper wrapper for advanced FDM planar slice options.
    /// </summary>
    public sealed class FdmPlanarSliceOptionsGoo : GH_Goo<FdmPlanarSliceOptions>
    {
        /// <summary>
        /// Leaves Value at its default of null, so IsValid is false until options are assigned.
        /// </summary>
        public FdmPlanarSliceOptionsGoo() {}
        public FdmPlanarSliceOptionsGoo(FdmPlanarSliceOptions value) { Value = value; }

        public override bool IsValid => Value != null;
        public override string TypeName => "FDM Planar Slice Options";
        public override string TypeDescription => "Advanced options for FDM planar slice toolpath generation.";
        /// <summary>
        /// A null Value stays null in the duplicate.
        /// </summary>
        public override IGH_Goo Duplicate() => new FdmPlanarSliceOptionsGoo(Value?.Duplicate());
        public override string ToString() => IsValid ? "FDM Planar Slice Options" : "Invalid FDM Planar Slice Options";

        /// <summary>
        /// Any target type that can hold FdmPlanarSliceOptions, such as object, receives the raw
        /// Value and the method reports success even when Value is null; every other target type
        /// goes to the base GH_Goo conversion.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(FdmPlanarSliceOptions)))
            {
                var value = Value;
                target = (Q)(object)value;
                return true;
            }

            return base.CastTo(ref target);
        }
    }
}
