/*
 * Lets vase options travel through Grasshopper wires, duplicating the options on copy and handing
 * out the raw options object on casts to compatible types.
 */
using Grasshopper.Kernel.Types;

namespace Toolpaths.Fdm.Goo
{
    /// <summary>
    /// Grasshopper wrapper for advanced FDM vase options.
    /// </summary>
    public sealed class FdmVaseOptionsGoo : GH_Goo<FdmVaseOptions>
    {
        /// <summary>
        /// Value stays null, so IsValid is false until options are assigned.
        /// </summary>
        public FdmVaseOptionsGoo() {}
        public FdmVaseOptionsGoo(FdmVaseOptions value) { Value = value; }

        public override bool IsValid => Value != null;
        public override string TypeName => "FDM Vase Options";
        public override string TypeDescription => "Advanced options for FDM vase toolpath generation.";
        public override IGH_Goo Duplicate() => new FdmVaseOptionsGoo(Value?.Duplicate());
        public override string ToString() => IsValid ? "FDM Vase Options" : "Invalid FDM Vase Options";

        /// <summary>
        /// The same cast rule as the slice options wrapper applies: any target type that can hold
        /// FdmVaseOptions gets the raw Value and the method returns true even when Value is null.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(FdmVaseOptions)))
            {
                var value = Value;
                target = (Q)(object)value;
                return true;
            }

            return base.CastTo(ref target);
        }
    }
}
