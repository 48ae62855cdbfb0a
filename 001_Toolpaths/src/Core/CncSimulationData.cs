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

        public CncSimulationData(Program program, ToolLibrary toolLibrary, GeometryBase stock, CncSettingsData settings)
        {
            this.Program = program;
            this.ToolLibrary = toolLibrary;
            this.Stock = stock;
            this.Settings = settings;
        }
    }
}
