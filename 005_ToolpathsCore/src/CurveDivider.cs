using Rhino.Geometry;

namespace Toolpaths.Core;

/// <summary>
/// Curve division utility
/// Divides curves at specified intervals using arc length parameterization
/// </summary>
public static class CurveDivider
{
    /// <summary>
    /// Divides a curve into points at the specified interval.
    /// Straight polyline segments are not subdivided; their vertices are used as-is.
    /// </summary>
    /// <param name="curve">The curve to divide</param>
    /// <param name="segmentLength">Target segment length</param>
    /// <returns>List of points along the curve</returns>
    public static List<Point3d> Divide(Curve curve, double segmentLength)
    {
        return Divide(curve, segmentLength, false);
    }

    /// <summary>
    /// Divides a curve into points at the specified interval.
    /// Use divideStraightSegments to control XY resolution on polyline linework.
    /// </summary>
    /// <param name="curve">The curve to divide</param>
    /// <param name="segmentLength">Target segment length</param>
    /// <param name="divideStraightSegments">If true, adds equidistant points on straight segments; if false, only uses polyline/explicit vertices</param>
    /// <returns>List of points along the curve</returns>
    public static List<Point3d> Divide(Curve curve, double segmentLength, bool divideStraightSegments)
    {
        return DivideWithIndices(curve, segmentLength, divideStraightSegments).Points;
    }

    /// <summary>
    /// Divides a curve and returns points with segment indices.
    /// Indices correspond to where each point lies in terms of original segment boundaries.
    /// </summary>
    public static DividedCurve DivideWithIndices(Curve curve, double segmentLength, bool divideStraightSegments)
    {
        var result = new DividedCurve
        {
            Points = new List<Point3d>(),
            SegmentIndices = new List<int>()
        };

        var points = result.Points;
        var segmentIndices = result.SegmentIndices;

        if (curve == null)
            return result;

        // Check if it's a polyline curve (has explicit vertices)
        if (curve.TryGetPolyline(out var polyline))
        {
            if (divideStraightSegments)
            {
                // Optional subdivision of polyline segments
                if (polyline.Count < 2)
                {
                    // Fewer than two vertices means there are no segments; the points are returned
                    // with no indices.
                    points.AddRange(polyline);
                    return result;
                }

                // The first vertex has no index entry, so SegmentIndices is always one shorter
                // than Points when there are points.
                points.Add(polyline[0]);

                for (int i = 0; i < polyline.SegmentCount; i++)
                {
                    var line = polyline.SegmentAt(i);
                    var lineLength = line.Length;
                    // The count rounds up, so no piece is longer than segmentLength. For example,
                    // a length of 10 with a step of 3 gives 4 pieces of 2.5. A segmentLength of
                    // zero makes the division infinite.
                    int numSegments = (int)Math.Ceiling(lineLength / segmentLength);

                    if (numSegments > 1)
                    {
                        // Add intermediate points along the polyline segment
                        for (int j = 1; j < numSegments; j++)
                        {
                            // The parameter is normalised over the line, so j/numSegments spaces
                            // the points evenly along it.
                            double t = (double)j / numSegments;
                            points.Add(line.PointAt(t));
                            segmentIndices.Add(i);
                        }
                    }

                    points.Add(line.To);
                    segmentIndices.Add(i);
                }
            }
            else
            {
                // Just use the polyline vertices as-is
                if (polyline.Count > 0)
                {
                    points.Add(polyline[0]);
                    for (int i = 1; i < polyline.Count; i++)
                    {
                        points.Add(polyline[i]);
                        // Index i-1 names the segment that ends at vertex i.
                        segmentIndices.Add(i - 1);
                    }
                }
            }

            return result;
        }

        // Check if it's a PolyCurve (composite curve)
        if (curve is PolyCurve polyCurve)
        {
            // Nesting is flattened before exploding so that each index refers to a leaf segment.
            // This call changes the caller's curve.
            polyCurve.RemoveNesting();
            var segments = polyCurve.Explode();

            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                // The recursion returns points only, so every point from this piece takes the
                // piece index i in place of any finer index.
                var subResult = Divide(segment, segmentLength, divideStraightSegments);

                if (subResult.Count > 0)
                {
                    // When the first piece is added, the list is empty, so its start point is kept
                    // with no index, which preserves the one-shorter rule.
                    int startIndex = 0;
                    // The shared endpoint of adjoining pieces is skipped so that a joint does not
                    // produce a duplicate point.
                    if (points.Count > 0 && points[points.Count - 1].DistanceTo(subResult[0]) < 1e-9)
                    {
                        startIndex = 1;
                    }

                    for (int j = startIndex; j < subResult.Count; j++)
                    {
                        if (points.Count > 0)
                            segmentIndices.Add(i);
                        points.Add(subResult[j]);
                    }
                }

                // The exploded pieces are new objects owned here, so each one is disposed after
                // use.
                segment?.Dispose();
            }

            return result;
        }

        // Use arc length parameterization
        var length = curve.GetLength();
        // The count rounds up, so the spacing does not exceed segmentLength. For example, a length
        // of 10 with a step of 4 gives 3 divisions of about 3.33.
        int divisions = (int)Math.Ceiling(length / segmentLength);

        // Ensure at least start and end points
        if (divisions < 2)
            divisions = 2;

        // A null return covers curves that cannot be divided; the fallback then keeps just the two
        // ends.
        var parameters = curve.DivideByCount(divisions, true);
        if (parameters != null)
        {
            points.Add(curve.PointAt(parameters[0]));
            for (int i = 1; i < parameters.Length; i++)
            {
                points.Add(curve.PointAt(parameters[i]));
                segmentIndices.Add(0);  // Single curve segment has index 0
            }
            // A closed curve gives no parameter at its end, so the closing point is added here.
            if (curve.IsClosed)
            {
                points.Add(curve.PointAtEnd);
                segmentIndices.Add(0);
            }
        }
        else
        {
            // Fallback to start and end points
            points.Add(curve.PointAtStart);
            points.Add(curve.PointAtEnd);
            segmentIndices.Add(0);  // Single curve segment has index 0
        }

        return result;
    }
}
