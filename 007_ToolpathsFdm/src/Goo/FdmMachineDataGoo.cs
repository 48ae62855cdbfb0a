/*
 * Grasshopper wrapper for machine data that is valid only when it holds a value.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Goo
{
    public class FdmMachineDataGoo : GH_Goo<FdmMachineData>
    {
        public FdmMachineDataGoo() { Value = null; }
        public FdmMachineDataGoo(FdmMachineData data) { Value = data; }
        public override bool IsValid => Value != null;
        public override string TypeName => "FdmMachineData";
        public override string TypeDescription => "FDM machine data";
        /// <summary>
        /// Wraps the same FdmMachineData instance; the data is not copied.
        /// </summary>
        public override IGH_Goo Duplicate() => new FdmMachineDataGoo(Value);
        public override string ToString() => "FDM Machine Data";
    }
}
