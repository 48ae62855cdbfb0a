/*
 * Divides a curve at the requested segment length and returns the division points as a polyline.
 */
using Rhino.Geometry;
using System.Collections.Generic;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Core
{
    public static class FdmToolpathProcessor
    {
        public static Polyline Process(Curve curve, double segmentLength)
        {
            var points = CurveDivider.Divide(curve, segmentLength);
            var refinedPoints = new List<Point3d>();

            for (int i = 0; i < points.Count; i++)
            {
                // Point3d is a struct, so each division point is copied into the new list before
                // the polyline is built.
                refinedPoints.Add(new Point3d(points[i]));
            }

            return new Polyline(refinedPoints);
        }
    }
}
