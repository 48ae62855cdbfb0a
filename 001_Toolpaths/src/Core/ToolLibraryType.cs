using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Collections.Concurrent;
using System.Windows.Forms;

namespace Toolpaths.Core
{
    /// <summary>
    /// Selects the file format to read a tool library from; each value maps to one file type.
    /// </summary>
    public enum ToolLibraryType
    {
        /// <summary>
        /// For a LinuxCNC tool description file (.tbl)
        /// </summary>
        LinuxCNC,

        /// <summary>
        /// For a Fusion360 tool description file (.json)
        /// </summary>
        Fusion360
    }
}
