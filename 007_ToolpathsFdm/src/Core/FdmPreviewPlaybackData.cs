/*
 * Plain data holders for an FDM print preview. A playback record keeps a flat list of segments and
 * a list of chunks, along with the total duration and the bounds. Each chunk refers to a range of
 * segments by index and carries one combined mesh plus colour and extruder data. Each segment
 * records its endpoints, time window, bead size and its chunk's index.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;

namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// Chunked native representation of an FDM print.
    /// </summary>
    public class FdmPreviewPlaybackData
    {
        public List<FdmPreviewChunk> Chunks { get; set; } = new List<FdmPreviewChunk>();
        public List<FdmPreviewSegment> Segments { get; set; } = new List<FdmPreviewSegment>();
        public double TotalDuration { get; set; }
        public BoundingBox Bounds { get; set; } = BoundingBox.Unset;
    }

    public class FdmPreviewChunk
    {
        /// <summary>
        /// Both indices start at -1, which is outside any valid list position, until they are
        /// assigned.
        /// </summary>
        public int StartSegmentIndex { get; set; } = -1;
        public int EndSegmentIndex { get; set; } = -1;

        public Mesh CombinedMesh { get; set; }
        public Color? FallbackMaterialColor { get; set; }
        public Color? MaterialColor { get; set; }
        public int? ExtruderNumber { get; set; }
    }

    public struct FdmPreviewSegment
    {
        public Point3d Start { get; set; }
        public Point3d End { get; set; }
        public double StartTime { get; set; }
        public double EndTime { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Links back into the Chunks list of the owning playback data.
        /// </summary>
        public int ChunkIndex { get; set; }
        public int? ExtruderNumber { get; set; }
        public Color? FallbackMaterialColor { get; set; }
        public bool HasMesh { get; set; }
    }
}
