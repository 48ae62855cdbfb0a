/*
 * Classifies mesh parts as segments, corners, start caps or end caps.
 */
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public enum MeshPartKind
    {
        Segment,
        Corner,
        CapStart,
        CapEnd
    }

}
