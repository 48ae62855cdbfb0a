/*
 * Wraps a ToolLibrary for Grasshopper. The parameterless constructor builds a library from an
 * empty tool list and a null second argument, so even a default wrapper is valid.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;
using System.Collections.Generic;

namespace Toolpaths.Cnc.Goo
{
    public class ToolLibraryGoo : GH_Goo<ToolLibrary>
    {
        public ToolLibraryGoo()
        {
            Value = new ToolLibrary(new List<ToolData>(), null);
        }

        public ToolLibraryGoo(ToolLibrary toolLibrary)
        {
            Value = toolLibrary;
        }

        public override bool IsValid => Value != null;
        public override string TypeName => "ToolLibrary";
        public override string TypeDescription => "A collection of CNC tools";

        /// <summary>
        /// No copy of the library is made here, because the new wrapper receives the same Value.
        /// </summary>
        public override IGH_Goo Duplicate() => new ToolLibraryGoo(Value);

        public override string ToString()
        {
            return "Tool Library";
        }
    }
}
