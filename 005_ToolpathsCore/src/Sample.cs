/*
 * Holds one sample's position, tangent, layer height, extrusion area and four flags;
 * SampleBuffer.Get fills it, and it contains no logic of its own.
 */
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public class Sample
    {
        public Point3d Position { get; set; }
        public Vector3d Tangent { get; set; }
        public double LayerHeight { get; set; }
        public double ExtrusionArea { get; set; }
        public bool IsCircular { get; set; }
        public bool IsForcedCircular { get; set; }
        public bool Unconstrained { get; set; }
        public bool IsSuppressed { get; set; }
    }
}
