using Rhino;
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    /// <summary>
    /// Represents a mesh part with geometric information and ring structure for toolpath generation
    /// </summary>
    public class MeshPart
    {
        public Mesh Mesh { get; set; }
        public PolylineCurve Path { get; set; }
        public MeshPartKind Kind { get; set; }
        
        // Segment reference information
        public int SegmentIndexA { get; set; } = -1;
        /// <summary>
        /// Both segment indices stay -1 until assigned, so -1 means no segment reference.
        /// </summary>
        public int SegmentIndexB { get; set; } = -1;
        
        // Original ring index, kept so parts can be reordered while preserving ring topology
        public int OriginalRingIndex { get; set; } = -1;
        
        // Inter-ring data: ordered vertex rings
        public List<Point3d> StartRing { get; set; }      // Ordered starting ring vertices
        public List<Point3d> EndRing { get; set; }        // Ordered ending ring vertices
        public Plane StartFrame { get; set; }             // Start orientation frame
        public Plane EndFrame { get; set; }               // End orientation frame
        /// <summary>
        /// Falls back from StartRing to EndRing, so a part with only one ring still reports its
        /// size; zero when neither ring is set.
        /// </summary>
        public int RingCount => StartRing?.Count ?? EndRing?.Count ?? 0;  // Number of vertices in ring(s)
        
        // Seam alignment metadata
        public double StartSeamOffset { get; set; }       // Offset applied to StartRing
        public double EndSeamOffset { get; set; }         // Offset applied to EndRing
        
        // Ring perimeter metadata
        public double StartPerimeter { get; set; }        // Total travel distance along StartRing
        public double EndPerimeter { get; set; }          // Total travel distance along EndRing
        
        // Ring orientation metadata
        public int StartRingOrientation { get; set; } = 1;  // +1 = was CCW, -1 = was CW
        /// <summary>
        /// Defaults of +1 mean a part whose orientation was never recorded is treated as
        /// counterclockwise.
        /// </summary>
        public int EndRingOrientation { get; set; } = 1;    // +1 = was CCW, -1 = was CW

        public MeshPart() { }
    }
}
