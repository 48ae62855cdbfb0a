/*
 * Grasshopper wrapper for extruder data; a null value counts as invalid, and ToString falls back
 * to a generic label.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Goo
{
    public class FdmExtruderDataGoo : GH_Goo<FdmExtruderData>
    {
        public FdmExtruderDataGoo() { Value = null; }
        public FdmExtruderDataGoo(FdmExtruderData data) { Value = data; }
        public override bool IsValid => Value != null;
        public override string TypeName => "FdmExtruderData";
        public override string TypeDescription => "FDM extruder data";
        /// <summary>
        /// The new wrapper shares the same FdmExtruderData instance rather than a copy.
        /// </summary>
        public override IGH_Goo Duplicate() => new FdmExtruderDataGoo(Value);
        public override string ToString()
        {
            if (Value == null) return "FDM Extruder";
            // Example output: "Extruder T0 (Nozzle 0.40 / Filament 1.75)".
            return $"Extruder T{Value.ExtruderNumber} (Nozzle {Value.NozzleDiameter:F2} / Filament {Value.FilamentDiameter:F2})";
        }
    }
}
