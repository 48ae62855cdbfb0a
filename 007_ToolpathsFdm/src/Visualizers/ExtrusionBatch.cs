using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Fdm.Visualizers
{
    /// <summary>
    /// Established intermediate representation for a slice of extrusion segments.
    /// Holds a single combined mesh (for high-performance GPU rendering) 
    /// and the corresponding part metadata (for the inspector).
    /// </summary>
    public class ExtrusionBatch
    {
        /// <summary>
        /// One merged mesh for the whole batch, and Parts lists what each piece of it belongs to.
        /// </summary>
        public Mesh CombinedMesh { get; set; }
        public List<BatchPartInfo> Parts { get; set; }
    }
}
