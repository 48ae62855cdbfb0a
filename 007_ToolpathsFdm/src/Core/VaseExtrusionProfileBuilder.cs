/*
 * Converts a helical vase-mode toolpath into turn coordinates and heights along a given axis, then
 * uses them to append a smoothed closing turn and to size each span's bead.
 * TryBuildTurnCoordinates projects each point onto the axis to get its height and onto a
 * perpendicular frame to get an unwrapped, non-decreasing angle. Both public methods call it first
 * and return a copy or null if it fails. BuildSmoothEndPoints replays the last full turn at the
 * end height. BuildAreas measures each span's height change one turn back and one turn ahead to
 * get a layer height, which it fades, clamps and converts to an area.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// Builds vase-mode extrusion geometry.
    /// </summary>
    internal static class VaseExtrusionProfileBuilder
    {
        /// <summary>
        /// One revolution in radians. Turn coordinates accumulate angle, so points FullTurn apart
        /// sit at the same angular position one layer apart.
        /// </summary>
        private const double FullTurn = 2.0 * Math.PI;

        /// <summary>
        /// Appends a second traversal of the final turn, lifted to the end height,
        /// whose offset from the original end fades out with a smoothstep over that turn.
        /// </summary>
        public static List<Point3d> BuildSmoothEndPoints(IReadOnlyList<Point3d> sourcePoints, Point3d axisBase, Vector3d axisDirection)
        {
            // Fewer than two points cannot define a turn, so null returns null and any other input
            // returns as a copy.
            if (sourcePoints == null || sourcePoints.Count < 2)
                return sourcePoints == null ? null : new List<Point3d>(sourcePoints);
            if (!TryBuildTurnCoordinates(sourcePoints, axisBase, axisDirection, out Vector3d axis, out double[] turns, out double[] heights))
                return new List<Point3d>(sourcePoints);

            double endTurn = turns[turns.Length - 1];
            // A path that never advances around the axis has no final turn to replay.
            if (endTurn <= 1e-9)
                return new List<Point3d>(sourcePoints);

            // The replay covers the last 2π of accumulated angle, or starts at turn 0 for a path
            // shorter than one turn; for example, endTurn 5π gives 3π.
            double firstTurnEnd = Math.Max(0.0, endTurn - FullTurn);

            double endHeightAtFirstTurnEnd;
            if (!TryInterpolate(turns, heights, firstTurnEnd, out endHeightAtFirstTurnEnd))
                endHeightAtFirstTurnEnd = heights[0];
            Point3d replayBoundary;
            if (!TryInterpolatePoint(turns, sourcePoints, firstTurnEnd, out replayBoundary))
                replayBoundary = sourcePoints[0];
            // The replay start is lifted to the final height, and terminalOffset measures how far
            // the real last point sits from it. Adding the full offset at the replay start
            // therefore joins the replay to the path end without a jump.
            Point3d interpolatedEnd = replayBoundary + axis * (heights[heights.Length - 1] - endHeightAtFirstTurnEnd);
            Vector3d terminalOffset = sourcePoints[sourcePoints.Count - 1] - interpolatedEnd;

            var points = new List<Point3d>(sourcePoints.Count);
            points.AddRange(sourcePoints);
            for (int i = 0; i < sourcePoints.Count; i++)
            {
                // Only points inside the last turn are replayed, in their original order, after
                // the complete source path.
                if (turns[i] <= firstTurnEnd + 1e-9) continue;

                double q = turns[i];
                // The offset fades from full to none along a smoothstep. At endTurn the height
                // lift is zero, so the replay ends on the last source point. For example, start
                // 3π, end 5π and q 4π give progress 0.5, which keeps half the offset.
                double progress = SmoothEndPhase(q, firstTurnEnd, endTurn);

                // Evaluate the selected point on the static second return.
                Point3d interpolated = sourcePoints[i] + axis * (heights[heights.Length - 1] - heights[i]);
                points.Add(interpolated + terminalOffset * (1.0 - progress));
            }

            return points;
        }

        /// <summary>
        /// Returns one area per span between consecutive points (n-1 values), or null if the input,
        /// the axis or any span's layer height cannot be measured.
        /// </summary>
        public static double[] BuildAreas(
            IReadOnlyList<Point3d> sourcePoints,
            int originalVertexCount,
            double extrusionWidth,
            double minimumExtrusionHeight,
            double fadeStartHeight,
            bool fadeStart,
            bool smoothEnd,
            Point3d axisBase,
            Vector3d axisDirection)
        {
            if (sourcePoints == null || sourcePoints.Count < 2 || extrusionWidth <= 1e-9)
                return null;
            // originalVertexCount marks where the source path ends and points appended by
            // BuildSmoothEndPoints begin; it is clamped into 2..n.
            originalVertexCount = Math.Max(2, Math.Min(originalVertexCount, sourcePoints.Count));
            if (!TryBuildTurnCoordinates(sourcePoints, axisBase, axisDirection, out Vector3d axis, out double[] turns, out double[] heights))
                return null;

            int n = sourcePoints.Count;
            int spanCount = n - 1;
            var areas = new double[spanCount];

            double fadeSpan = fadeStart ? FullTurn : 0.0;
            // The original arrays are prefixes of the full arrays. This lets spans on the source
            // path find neighbours only on that path and not on the replayed turn above it.
            double endTurn = turns[originalVertexCount - 1];
            var originalTurns = new double[originalVertexCount];
            var originalHeights = new double[originalVertexCount];
            Array.Copy(turns, originalTurns, originalVertexCount);
            Array.Copy(heights, originalHeights, originalVertexCount);

            for (int i = 0; i < spanCount; i++)
            {
                double sampleTurn = 0.5 * (turns[i] + turns[i + 1]);
                double sampleHeight = 0.5 * (heights[i] + heights[i + 1]);
                bool usesOriginalPath = i < originalVertexCount - 1;
                double[] baseTurns = usesOriginalPath ? originalTurns : turns;
                double[] baseHeights = usesOriginalPath ? originalHeights : heights;
                // Heights one turn earlier and one turn later give the local pitch; for example,
                // sample 10.3, previous 10.1 and next 10.5 give (0.2 + 0.2) / 2 = 0.2. Near the
                // path ends only one side is used. If a span has neither side, as on a path under
                // one turn, the whole result is null.
                bool hasPrevious = TryInterpolate(baseTurns, baseHeights, sampleTurn - FullTurn, out double previousHeight);
                bool hasNext = TryInterpolate(baseTurns, baseHeights, sampleTurn + FullTurn, out double nextHeight);
                double liftChange;
                if (hasPrevious && hasNext)
                    liftChange = 0.5 * (Math.Abs(sampleHeight - previousHeight) + Math.Abs(nextHeight - sampleHeight));
                else if (hasPrevious)
                    liftChange = Math.Abs(sampleHeight - previousHeight);
                else if (hasNext)
                    liftChange = Math.Abs(nextHeight - sampleHeight);
                else
                    return null;
                if (liftChange < 0.0 || double.IsNaN(liftChange) || double.IsInfinity(liftChange))
                    return null;
                liftChange = Math.Max(0.0, liftChange);

                double height = liftChange;
                // With fadeStart, the height ramps linearly over the first turn; sampleTurn π/2
                // gives a factor of 0.25.
                double artisticFade = fadeSpan > 1e-9
                    ? Math.Max(0.0, Math.Min(1.0, sampleTurn / fadeSpan))
                    : 1.0;
                if (smoothEnd && sampleTurn > endTurn)
                {
                    height = liftChange;
                }
                height *= artisticFade;
                // During the first turn, fadeStartHeight is added back, capped at the measured
                // pitch: 0.2 × 0.25 = 0.05, plus 0.1, gives min(0.2, 0.15) = 0.15.
                if (fadeStart && fadeStartHeight > 1e-9 && sampleTurn < fadeSpan)
                    height = Math.Min(liftChange, height + fadeStartHeight);
                // A positive minimum then floors the height, even over the faded start.
                if (minimumExtrusionHeight > 1e-9)
                    height = Math.Max(height, minimumExtrusionHeight);

                areas[i] = height > 1e-9 ? ExtrusionPitchPolicy.WidthToArea(extrusionWidth, height) : 0.0;
            }
            return areas;
        }

        private static bool TryBuildTurnCoordinates(
            IReadOnlyList<Point3d> sourcePoints,
            Point3d axisBase,
            Vector3d axisDirection,
            out Vector3d axis,
            out double[] turnCoordinates,
            out double[] heights)
        {
            axis = axisDirection;
            turnCoordinates = null;
            heights = null;
            // Fails for null input, fewer than two points, or an axis that cannot be unitized.
            if (sourcePoints == null || sourcePoints.Count < 2 || !axis.Unitize())
                return false;
            BuildAxisFrame(axis, out Vector3d xAxis, out Vector3d yAxis);
            int n = sourcePoints.Count;
            var angles = new double[n];
            heights = new double[n];
            double previousRaw = 0.0;
            for (int i = 0; i < n; i++)
            {
                Vector3d relative = sourcePoints[i] - axisBase;
                // Height is the signed distance from axisBase along the unit axis.
                heights[i] = Vector3d.Multiply(relative, axis);
                Vector3d radial = relative - heights[i] * axis;
                double raw = Math.Atan2(Vector3d.Multiply(radial, yAxis), Vector3d.Multiply(radial, xAxis));
                if (i == 0)
                {
                    angles[i] = raw;
                }
                else
                {
                    // Atan2 jumps by 2π at ±π, so each step adds the wrapped difference from the
                    // previous raw angle. This gives an unbroken angle across turns.
                    angles[i] = angles[i - 1] + NormalizeAngleDelta(raw - previousRaw);
                }
                previousRaw = raw;
            }
            // Flipping by the sign of the net rotation makes clockwise and counterclockwise paths
            // both start at 0 and end non-negative.
            double spindleSign = angles[n - 1] >= angles[0] ? 1.0 : -1.0;
            turnCoordinates = new double[n];
            for (int i = 0; i < n; i++)
                turnCoordinates[i] = spindleSign * (angles[i] - angles[0]);

            // Eliminate tiny local turnaround noise while retaining the exact heights.
            for (int i = 1; i < turnCoordinates.Length; i++)
            {
                // Raising each turn to its predecessor keeps the array ascending, as the binary
                // searches in the interpolators require.
                if (turnCoordinates[i] < turnCoordinates[i - 1])
                    turnCoordinates[i] = turnCoordinates[i - 1];
            }
            return true;
        }

        /// <summary>
        /// Crossing the axis with world X gives a perpendicular. When the axis is parallel to X
        /// that product is zero, so world Y is used instead.
        /// </summary>
        private static void BuildAxisFrame(Vector3d axis, out Vector3d x, out Vector3d y)
        {
            x = Vector3d.CrossProduct(axis, Vector3d.XAxis);
            if (!x.Unitize())
            {
                x = Vector3d.CrossProduct(axis, Vector3d.YAxis);
                x.Unitize();
            }
            y = Vector3d.CrossProduct(axis, x);
            y.Unitize();
        }

        /// <summary>
        /// Wraps an angle difference into [-π, π]; for example, a raw step from 3.1 to -3.1 becomes
        /// about 0.083.
        /// </summary>
        private static double NormalizeAngleDelta(double delta)
        {
            while (delta > Math.PI) delta -= FullTurn;
            while (delta < -Math.PI) delta += FullTurn;
            return delta;
        }

        /// <summary>
        /// Returns 3t² - 2t³ on clamped t, which has zero slope at both ends; t = 0.25 gives
        /// 0.15625.
        /// </summary>
        private static double SmoothStep(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            return t * t * (3.0 - 2.0 * t);
        }

        private static double SmoothEndPhase(double q, double startAngle, double endAngle)
        {
            if (q <= startAngle) return 0.0;

            // Flooring the range avoids division by zero when start and end coincide.
            double denominator = Math.Max(1e-12, endAngle - startAngle);
            return SmoothStep((q - startAngle) / denominator);
        }

        /// <summary>
        /// Linear lookup over ascending x. It returns false outside [x[0], x[last]], so callers can
        /// tell a missing neighbouring turn from a real value.
        /// </summary>
        private static bool TryInterpolate(double[] x, double[] y, double target, out double value)
        {
            value = 0.0;
            if (x.Length == 0 || target < x[0] || target > x[x.Length - 1])
                return false;

            int exact = Array.BinarySearch(x, target);
            if (exact >= 0)
            {
                value = y[exact];
                return true;
            }
            // On a miss, BinarySearch returns the complement of the insertion index, so upper is
            // the first x above target.
            int upper = ~exact;
            if (upper <= 0 || upper >= x.Length)
                return false;
            int lower = upper - 1;
            double range = x[upper] - x[lower];
            // Turns made equal by the monotonic clamp are averaged instead of divided by a
            // near-zero range.
            if (range <= 1e-12)
            {
                value = 0.5 * (y[lower] + y[upper]);
                return true;
            }
            double u = (target - x[lower]) / range;
            value = y[lower] * (1.0 - u) + y[upper] * u;
            return true;
        }

        /// <summary>
        /// Same lookup as TryInterpolate, but it blends points per coordinate and also fails when
        /// the point count differs from the turn count.
        /// </summary>
        private static bool TryInterpolatePoint(double[] x, IReadOnlyList<Point3d> points, double target, out Point3d value)
        {
            value = Point3d.Unset;
            if (x.Length == 0 || points == null || points.Count != x.Length || target < x[0] || target > x[x.Length - 1])
                return false;

            int exact = Array.BinarySearch(x, target);
            if (exact >= 0)
            {
                value = points[exact];
                return true;
            }

            int upper = ~exact;
            if (upper <= 0 || upper >= x.Length)
                return false;
            int lower = upper - 1;
            double range = x[upper] - x[lower];
            if (range <= 1e-12)
            {
                Point3d a = points[lower];
                Point3d b = points[upper];
                value = new Point3d(0.5 * (a.X + b.X), 0.5 * (a.Y + b.Y), 0.5 * (a.Z + b.Z));
                return true;
            }

            double progress = (target - x[lower]) / range;
            Point3d pa = points[lower];
            Point3d pb = points[upper];
            value = new Point3d(
                pa.X * (1.0 - progress) + pb.X * progress,
                pa.Y * (1.0 - progress) + pb.Y * progress,
                pa.Z * (1.0 - progress) + pb.Z * progress);
            return true;
        }
    }
}
