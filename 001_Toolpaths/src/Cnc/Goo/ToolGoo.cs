/*
 * Wraps a ToolData for Grasshopper and counts it valid whenever a value is present. Duplicate
 * hands the same ToolData to the new wrapper without copying it.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Goo
{
    public class ToolGoo : GH_Goo<ToolData>
    {
        public ToolGoo()
        {
            Value = null;
        }

        public ToolGoo(ToolData native_object)
        {
            Value = native_object;
        }

        public override bool IsValid => Value != null;
        public override string TypeName => "Tool";
        public override string TypeDescription => "A tool definition";

        public override IGH_Goo Duplicate() => new ToolGoo(Value);

        public override string ToString()
        {
            if (Value != null)
            {
                // A tool numbered 5 gives "T5: " followed by its description.
                return $"T{Value.Number}: {Value.Description}";
            }
            return "Empty Tool";
        }
    }
}
