/*
 * Mutable pair of a point list and a segment-index list; both fields are null by default.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public struct DividedCurve
    {
        public List<Point3d> Points;
        public List<int> SegmentIndices;
    }
}
