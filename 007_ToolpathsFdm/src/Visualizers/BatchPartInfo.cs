/*
 * Pairs a MeshPart with start and count values that locate its vertex and face ranges.
 */
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace Toolpaths.Fdm.Visualizers
{
    public struct BatchPartInfo
    {
        public Toolpaths.Core.MeshPart PartMetadata;
        public int VertexStart;
        public int VertexCount;
        public int FaceStart;
        public int FaceCount;
    }
}
