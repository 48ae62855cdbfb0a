/*
 * Wraps a CncProcessData object as Grasshopper goo so it can pass between components. IsValid only
 * checks that a value is present.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Goo
{
    public sealed class CncProcessDataGoo : GH_Goo<CncProcessData>
    {
        /// <summary>
        /// Leaves Value at its default, so IsValid reports false until data is assigned.
        /// </summary>
        public CncProcessDataGoo()
        { }

        public CncProcessDataGoo(CncProcessData data)
        {
            Value = data;
        }

        public override bool IsValid => Value != null;
        public override string TypeName => "CncProcessData";
        public override string TypeDescription => "CNC process defaults";

        public override IGH_Goo Duplicate() => new CncProcessDataGoo(Value);
        public override string ToString() => "CNC Process Data";
    }
}
