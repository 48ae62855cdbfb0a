/*
 * Pairs a mesh with a dictionary from Point2i keys to int offsets. Both start empty and callers
 * fill them in place.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Visualizers
{
    public class MeshChunk
    {
        public Mesh Mesh { get; }
        public Dictionary<Point2i, int> TileVertexOffsetMap { get; }

        public MeshChunk()
        {
            Mesh = new Mesh();
            TileVertexOffsetMap = new Dictionary<Point2i, int>();
        }
    }
}
