using Rhino.Geometry;
using System.Collections.Generic;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// Program and Settings are fixed at construction; HeightfieldPoints stays null until a caller
    /// assigns it.
    /// </summary>
    public class FdmSimulationData
    {
        public Program Program { get; }
        public FdmSettingsData Settings { get; }
        public List<Point3d> HeightfieldPoints { get; set; }

        public FdmSimulationData(Program program, FdmSettingsData settings)
        {
            Program = program;
            Settings = settings;
        }
    }
}
