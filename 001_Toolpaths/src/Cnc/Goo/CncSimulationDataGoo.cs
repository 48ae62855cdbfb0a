/*
 * Wraps CncSimulationData for Grasshopper and treats it as valid only when the data, its Program
 * and its ToolLibrary are all non-null. Duplicate hands the same Value to the new wrapper, so no
 * copy of the data is made.
 */
using Grasshopper.Kernel.Types;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Goo
{
    public class CncSimulationDataGoo : GH_Goo<CncSimulationData>
    {
        public CncSimulationDataGoo() { }
        public CncSimulationDataGoo(CncSimulationData data) : base(data) { }
        public override bool IsValid => Value != null && Value.Program != null && Value.ToolLibrary != null;
        public override string TypeName => "CncSimulationData";
        public override string TypeDescription => "Contains a CNC Program and its associated Tool Library";
        public override IGH_Goo Duplicate() => new CncSimulationDataGoo(Value);
        /// <summary>
        /// Returns placeholder text when Value, Program or ToolLibrary is null.
        /// </summary>
        public override string ToString() => IsValid ? $"Simulation Data ({Value.Program.Commands?.Count} commands, {Value.ToolLibrary.Tools?.Count} tools)" : "Invalid Simulation Data";
    }
}
