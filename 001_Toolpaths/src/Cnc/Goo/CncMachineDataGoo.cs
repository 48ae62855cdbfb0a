/*
 * Wraps a CncMachineData object as Grasshopper goo so it can pass between components. IsValid only
 * checks that a value is present.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Goo
{
    public sealed class CncMachineDataGoo : GH_Goo<CncMachineData>
    {
        /// <summary>
        /// Leaves Value at its default, so IsValid reports false until data is assigned.
        /// </summary>
        public CncMachineDataGoo()
        { }

        public CncMachineDataGoo(CncMachineData data)
        {
            Value = data;
        }

        public override bool IsValid => Value != null;
        public override string TypeName => "CncMachineData";
        public override string TypeDescription => "CNC machine data";

        public override IGH_Goo Duplicate() => new CncMachineDataGoo(Value);
        public override string ToString() => "CNC Machine Data";
    }
}
