/*
 * Wraps a HolderData for Grasshopper and counts it valid whenever a value is present. Duplicate
 * passes the same HolderData on, and ToString shows only the "Holder: " prefix when Value is null.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Goo
{
    public class HolderGoo : GH_Goo<HolderData>
    {
        public HolderGoo()
        {
            Value = null;
        }

        public HolderGoo(HolderData native_object)
        {
            Value = native_object;
        }

        public override bool IsValid => Value != null;
        public override string TypeName => "Holder";
        public override string TypeDescription => "A tool holder definition";

        public override IGH_Goo Duplicate() => new HolderGoo(Value);

        public override string ToString()
        {
            return "Holder: " + Value?.Description;
        }
    }
}
