using System.Collections.Generic;
using Rhino.Geometry;

namespace Toolpaths.Core;

public static class ToolpathProcessor
{
    /// <summary>
    /// Divides a curve into discrete points spaced by a specific segment length.
    /// </summary>
    public static Point3d[] DiscretizeCurve(Curve? curve, double segmentLength)
    {
        return CurveDivider.Divide(curve, segmentLength).ToArray();
    }

    public static List<Curve> SubdivideCurve(Curve? curve, double segmentLength)
    {
        var segments = new List<Curve>();
        // Null or near-zero segment length returns a one-item list holding the curve as is, which
        // may be null.
        if (curve == null || segmentLength <= 1e-6)
        {
            segments.Add(curve);
            return segments;
        }

        double curveLength = curve.GetLength();
        // Rounds up so no segment exceeds segmentLength, e.g. length 10 and step 3 give 4 segments
        // of 2.5.
        int segmentCount = (int)System.Math.Ceiling(curveLength / segmentLength);
        if (segmentCount <= 0) segmentCount = 1;

        // Including the ends gives segmentCount + 1 parameters on an open curve, so consecutive
        // pairs bound each segment; a closed curve gives segmentCount and its last segment runs to
        // the domain end.
        double[] parameters = curve.DivideByCount(segmentCount, true);
        if (parameters == null)
        {
            segments.Add(curve);
            return segments;
        }

        for (int i = 0; i < parameters.Length - 1; i++)
        {
            // Failed trims are dropped, so the result can have fewer segments than segmentCount.
            var segment = curve.Trim(parameters[i], parameters[i + 1]);
            if (segment != null)
            {
                segments.Add(segment);
            }
        }
        if (curve.IsClosed && parameters.Length > 0)
        {
            var lastSegment = curve.Trim(parameters[parameters.Length - 1], curve.Domain.Max);
            if (lastSegment != null)
            {
                segments.Add(lastSegment);
            }
        }
        return segments;
    }
}
