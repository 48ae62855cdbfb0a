using Rhino.Geometry;

namespace Toolpaths.Core
{
    /// <summary>
    /// Groups the program with the tool library, stock and settings it was built from so they can
    /// be passed as a single value.
    /// </summary>
    public class CncSimulationData
    {
        public Program Program { get; }
        public ToolLibrary ToolLibrary { get; }
        public GeometryBase Stock { get; }
        public CncSettingsData Settings { get; }
        public CncMachineData Machine { get; }
        public CncProcessData Process { get; }
        public int ProcessorGenerationId { get; }

        public CncSimulationData(Program program, ToolLibrary toolLibrary, GeometryBase stock, CncSettingsData settings)
        {
            this.Program = program;
            this.ToolLibrary = toolLibrary;
            this.Stock = stock;
            this.Settings = settings;
        }

        /// <summary>
        /// Newer form from the CNC Processor: the tool library and the start/end G-code come from
        /// the machine data, so the G-code output still finds them under ToolLibrary and Settings.
        /// </summary>
        public CncSimulationData(Program program, CncMachineData machine, CncProcessData process, GeometryBase stock, int processorGenerationId)
            : this(program, machine.ToolLibrary, stock, new CncSettingsData(
                machine.RapidSpeed, process.SafeClearance, process.EntryFeedrate, process.EntryStrategy, process.ExitStrategy,
                process.ExtendAtStart, process.ExtendAtEnd, machine.StartGcode.ToList(), machine.EndGcode.ToList()))
        {
            this.Machine = machine;
            this.Process = process;
            this.ProcessorGenerationId = processorGenerationId;
        }
    }
}
