/*
 * Reduces the vertex count of curves by the method chosen in Simplify: an in-file
 * Ramer–Douglas–Peucker pass in 3D, arc synthesis through ArcPolylineSimplifier with that pass as
 * fallback, or ClipperOps.Simplify, whose closed and open polylines are turned back into curves.
 * The 3D pass reads each curve as a polyline, drops exact repeats and a duplicated closing point,
 * then simplifies open chains directly. Closed loops are split at the vertex farthest from the
 * first one, and the two halves are simplified separately. Distances and tolerances are compared
 * squared, so no square roots are taken.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Toolpaths.Core.Clipper
{
    public static class PolylineSimplifier
    {
        /// <summary>
        /// SimplificationMethod.Simplify, and any other value not tested above, goes to
        /// ClipperOps.Simplify; in that branch every closed result is listed before every open one.
        /// </summary>
        public static List<Curve> Simplify(IEnumerable<Curve> curves,
                                           double epsilon,
                                           SimplificationMethod method)
        {
            if (method == SimplificationMethod.RamerDouglasPeucker)
            {
                return Simplify3d(curves, epsilon);
            }

            if (method == SimplificationMethod.ArcDecimate || method == SimplificationMethod.ArcResample)
            {
                return SimplifyArcs(curves, epsilon, method == SimplificationMethod.ArcResample);
            }

            var simplified = ClipperOps.Simplify(curves, epsilon);
            var results = new List<Curve>();

            // Either list may be null; it is then skipped rather than enumerated.
            if (simplified.Closed != null)
            {
                foreach (var polyline in simplified.Closed)
                {
                    results.Add(polyline.ToPolylineCurve());
                }
            }

            if (simplified.Open != null)
            {
                foreach (var polyline in simplified.Open)
                {
                    results.Add(polyline.ToPolylineCurve());
                }
            }

            return results;
        }

        /// <summary>
        /// The caller's epsilon doubles as the chord length. A non-positive or NaN value skips the
        /// arc attempt, and the fallback then runs with a tolerance of 0.
        /// </summary>
        private static List<Curve> SimplifyArcs(IEnumerable<Curve> curves, double chordLength, bool resample)
        {
            var results = new List<Curve>();
            if (curves == null) return results;

            foreach (var curve in curves)
            {
                if (curve == null) continue;

                if (chordLength > 0.0 && ArcPolylineSimplifier.TrySimplify(curve, chordLength, resample, out var simplified))
                {
                    results.Add(simplified);
                    continue;
                }

                // Fallback to 3D decimation when arc synthesis is not possible
                results.AddRange(Simplify3d(new[] { curve }, Math.Max(0.0, chordLength)));
            }

            return results;
        }

        /// <summary>
        /// Curves that are null, not readable as polylines, or shorter than two points are dropped
        /// from the output rather than copied through.
        /// </summary>
        private static List<Curve> Simplify3d(IEnumerable<Curve> curves, double epsilon)
        {
            var results = new List<Curve>();
            if (curves == null) return results;

            // A NaN or negative epsilon becomes 0. Only points lying exactly on their chord are
            // then removed.
            if (double.IsNaN(epsilon) || epsilon < 0.0)
            {
                epsilon = 0.0;
            }

            var toleranceSquared = epsilon * epsilon;

            foreach (var curve in curves)
            {
                if (curve == null || !curve.TryGetPolyline(out var polyline) || polyline.Count < 2)
                {
                    continue;
                }

                // A loop counts as closed if either the curve or its polyline reports it, so a
                // polyline whose first and last points coincide is treated as a loop.
                var isClosed = curve.IsClosed || polyline.IsClosed;
                var source = RemoveConsecutiveDuplicates(polyline, isClosed);
                Polyline simplified;

                if (isClosed)
                {
                    if (!TrySimplifyClosed(source, toleranceSquared, out simplified))
                    {
                        // A loop that cannot be simplified without collapsing is returned as an
                        // unchanged copy of the input curve.
                        results.Add(curve.DuplicateCurve());
                        continue;
                    }
                }
                else
                {
                    simplified = SimplifyOpen(source, toleranceSquared);
                }

                results.Add(simplified.ToPolylineCurve());
            }

            return results;
        }

        /// <summary>
        /// Comparisons are exact, with no tolerance. For a closed input [A,B,B,C,A], the closing A
        /// is dropped first and the repeated B second, giving [A,B,C].
        /// </summary>
        private static List<Point3d> RemoveConsecutiveDuplicates(Polyline source, bool isClosed)
        {
            var count = source.Count;
            if (isClosed && count > 1 && source[0].DistanceToSquared(source[count - 1]) == 0.0)
            {
                count--;
            }

            var result = new List<Point3d>(count);

            for (var i = 0; i < count; i++)
            {
                var point = source[i];
                if (result.Count == 0 || point.DistanceToSquared(result[result.Count - 1]) != 0.0)
                {
                    result.Add(point);
                }
            }

            return result;
        }

        private static Polyline SimplifyOpen(IReadOnlyList<Point3d> points, double toleranceSquared)
        {
            if (points.Count <= 2)
            {
                return new Polyline(points);
            }

            return new Polyline(SimplifyChain(points, toleranceSquared));
        }

        /// <summary>
        /// Expects a loop without its closing duplicate. The anchor is the point farthest from
        /// points[0], and on ties the strict &gt; keeps the earliest one. The chains 0..anchor and
        /// anchor..end plus points[0] are simplified with fixed endpoints and joined, with the
        /// anchor kept only once. For a square A(0,0), B(1,0), C(1,1), D(0,1), the anchor is C
        /// (distance squared 2), and with a tolerance of 0 the result is A,B,C,D,A.
        /// </summary>
        private static bool TrySimplifyClosed(IReadOnlyList<Point3d> points, double toleranceSquared, out Polyline simplified)
        {
            simplified = null;
            if (points.Count < 3)
            {
                return false;
            }

            var anchorIndex = 1;
            var anchorDistance = points[0].DistanceToSquared(points[anchorIndex]);

            for (var i = 2; i < points.Count; i++)
            {
                var distance = points[0].DistanceToSquared(points[i]);
                if (distance > anchorDistance)
                {
                    anchorDistance = distance;
                    anchorIndex = i;
                }
            }

            // Every point coincides with the first one, so there is no loop to split.
            if (anchorDistance == 0.0)
            {
                return false;
            }

            var firstChain = new List<Point3d>(anchorIndex + 1);
            for (var i = 0; i <= anchorIndex; i++)
            {
                firstChain.Add(points[i]);
            }

            var secondChain = new List<Point3d>(points.Count - anchorIndex + 1);
            for (var i = anchorIndex; i < points.Count; i++)
            {
                secondChain.Add(points[i]);
            }
            secondChain.Add(points[0]);

            var simplifiedFirst = SimplifyChain(firstChain, toleranceSquared);
            var simplifiedSecond = SimplifyChain(secondChain, toleranceSquared);

            var simplifiedPoints = new List<Point3d>(simplifiedFirst.Count + simplifiedSecond.Count - 1);
            simplifiedPoints.AddRange(simplifiedFirst);
            for (var i = 1; i < simplifiedSecond.Count; i++)
            {
                simplifiedPoints.Add(simplifiedSecond[i]);
            }

            // The joined list ends with points[0] again, so fewer than 4 entries means fewer than
            // three distinct corners. A loop whose vertices all lie on the start–anchor line is
            // also rejected, because it would have no area.
            if (simplifiedPoints.Count < 4 || !HasNonCollinearVertex(simplifiedPoints, points[anchorIndex]))
            {
                return false;
            }

            simplified = new Polyline(simplifiedPoints);
            return true;
        }

        /// <summary>
        /// Tests only interior entries, since the last one repeats the first. Points equal to the
        /// start or the anchor are skipped. The cross-product test is exact, so any nonzero
        /// deviation, however tiny, counts as non-collinear.
        /// </summary>
        private static bool HasNonCollinearVertex(IReadOnlyList<Point3d> points, Point3d anchorPoint)
        {
            var lineStart = points[0];
            var lineDirection = anchorPoint - lineStart;

            for (var i = 1; i < points.Count - 1; i++)
            {
                var point = points[i];
                if (point == lineStart || point == anchorPoint)
                {
                    continue;
                }

                var cross = Vector3d.CrossProduct(lineDirection, point - lineStart);
                if (cross.SquareLength > 0.0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Iterative Ramer–Douglas–Peucker with an explicit stack of index ranges, so long chains
        /// cannot overflow the call stack. Both endpoints are always kept, and the keep flags
        /// restore the original order at the end.
        /// </summary>
        private static List<Point3d> SimplifyChain(IReadOnlyList<Point3d> points, double toleranceSquared)
        {
            if (points.Count <= 2)
            {
                return new List<Point3d>(points);
            }

            var keep = new bool[points.Count];
            keep[0] = true;
            keep[points.Count - 1] = true;

            var stack = new Stack<Tuple<int, int>>();
            stack.Push(Tuple.Create(0, points.Count - 1));

            while (stack.Count > 0)
            {
                var segment = stack.Pop();
                // A point is kept only if it lies strictly farther than epsilon from its chord.
                // For (0,0),(1,0.05),(2,0), the middle point's squared distance is 0.0025: it is
                // dropped at epsilon 0.1 (tolerance 0.01) and kept at epsilon 0.01 (tolerance
                // 0.0001).
                var maxDistance = toleranceSquared;
                var splitIndex = -1;

                for (var i = segment.Item1 + 1; i < segment.Item2; i++)
                {
                    var distance = DistanceToSegmentSquared(points[i], points[segment.Item1], points[segment.Item2]);
                    if (distance > maxDistance)
                    {
                        maxDistance = distance;
                        splitIndex = i;
                    }
                }

                if (splitIndex < 0)
                {
                    continue;
                }

                keep[splitIndex] = true;
                stack.Push(Tuple.Create(segment.Item1, splitIndex));
                stack.Push(Tuple.Create(splitIndex, segment.Item2));
            }

            var simplified = new List<Point3d>();
            for (var i = 0; i < points.Count; i++)
            {
                if (keep[i])
                {
                    simplified.Add(points[i]);
                }
            }

            return simplified;
        }

        /// <summary>
        /// Squared distance to the closed segment: the projection parameter is clamped to the
        /// endpoints. For start (0,0,0), end (2,0,0) and point (3,1,0), the projection is 6/4 =
        /// 1.5, so the result is the squared distance to the end, 2. A zero-length segment falls
        /// back to the distance to start.
        /// </summary>
        private static double DistanceToSegmentSquared(Point3d point, Point3d start, Point3d end)
        {
            var segment = end - start;
            var segmentLengthSquared = segment.SquareLength;
            if (segmentLengthSquared == 0.0)
            {
                return point.DistanceToSquared(start);
            }

            var projection = ((point - start) * segment) / segmentLengthSquared;
            if (projection <= 0.0)
            {
                return point.DistanceToSquared(start);
            }

            if (projection >= 1.0)
            {
                return point.DistanceToSquared(end);
            }

            var closestPoint = start + (projection * segment);
            return point.DistanceToSquared(closestPoint);
        }
    }
}
