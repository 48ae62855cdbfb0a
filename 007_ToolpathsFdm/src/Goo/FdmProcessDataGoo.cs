/*
 * Grasshopper wrapper for process data that is valid only when it holds a value.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Goo
{
    public class FdmProcessDataGoo : GH_Goo<FdmProcessData>
    {
        public FdmProcessDataGoo() { Value = null; }
        public FdmProcessDataGoo(FdmProcessData data) { Value = data; }
        public override bool IsValid => Value != null;
        public override string TypeName => "FdmProcessData";
        public override string TypeDescription => "FDM process data";
        /// <summary>
        /// Wraps the same FdmProcessData instance; the data is not copied.
        /// </summary>
        public override IGH_Goo Duplicate() => new FdmProcessDataGoo(Value);
        public override string ToString() => "FDM Process Data";
    }
}
