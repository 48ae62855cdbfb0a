using System;

namespace Toolpaths.Core;

public static class ThetaWalker
{
    /// <summary>
    /// Sweeps a curve through a rotation about an axis. For every angular step boundary
    /// (anchor angle plus a multiple of <c>angleStep * angleMultiplier</c>) that a segment of the
    /// curve passes through, emits a point at that exact angle, so the returned polyline advances
    /// only where the curve advances through the angle.
    ///
    /// The algorithm walks the polyline tracking accumulated angle (using shortest-arc deltas),
    /// detects every step crossing as a segment passes through one, linearly interpolates the
    /// axial position and radius at the crossing, and reconstructs the point around the axis
    /// at the crossing angle. Output points are sorted by crossing parameter so the resulting
    /// polyline is monotonic in step progress regardless of curve segment ordering.
    ///
    /// <paramref name="clampToIndexWindow"/>: when true (default), emitted step indices are
    /// clamped to <c>[startIndex..endIndex + 1]</c> so caller-supplied slicing extents are
    /// respected. Set to false for cross-section sampling, where index naming is irrelevant
    /// and clamping would truncate the sample.
    /// </summary>
    public static System.Collections.Generic.List<Rhino.Geometry.Point3d> Resample(
        Rhino.Geometry.Curve curve,
        Rhino.Geometry.Point3d axisBase,
        Rhino.Geometry.Vector3d axisDir,
        Rhino.Geometry.Vector3d axisX,
        Rhino.Geometry.Vector3d axisY,
        double angleStep,
        double angleMultiplier,
        double startAngle,
        int startIndex,
        int endIndex,
        double tolerance,
        bool clampToIndexWindow = true)
    {
        // An invalid or null curve yields an empty list rather than an exception, so callers must
        // handle zero points.
        var result = new global::System.Collections.Generic.List<Rhino.Geometry.Point3d>();
        if (curve is null || !curve.IsValid)
            return result;

        Rhino.Geometry.Polyline polyline;
        // Curves that are not already polylines are approximated; if that fails too, polyline
        // stays null and the method returns empty.
        if (!curve.TryGetPolyline(out polyline))
        {
            var polylineCurve = curve.ToPolyline(0.1, 0.1, 0.1, 1000.0);
            if (polylineCurve is not null)
                polyline = polylineCurve.ToPolyline();
        }
        // At least two vertices are needed to form a segment, so a single point gives no
        // crossings.
        if (polyline is null || polyline.Count < 2)
            return result;

        double pitch = angleStep * angleMultiplier;
        // Step indices are counted from startAngle, so the anchor for startIndex 3 with pitch 0.5
        // is startAngle + 1.5.
        double anchorAngle = startAngle + startIndex * pitch;
        // Scales with pitch so fine steps are not swallowed; e.g. pitch 0.1 gives 1e-5, and tiny
        // pitches fall back to 1e-6.
        double crossingTolerance = Math.Max(1e-6, pitch * 1e-4);

        int n = polyline.Count;
        double[] angleArr = new double[n];
        double[] axArr = new double[n];
        double[] radArr = new double[n];

        // Unwrap sample 0 to within half a turn of the anchor angle and snap it when close.
        var firstRel = polyline[0] - axisBase;
        double firstAx = Rhino.Geometry.Vector3d.Multiply(firstRel, axisDir);
        var firstRadialVec = firstRel - (axisDir * firstAx);
        double firstRadX = Rhino.Geometry.Vector3d.Multiply(firstRadialVec, axisX);
        double firstRadY = Rhino.Geometry.Vector3d.Multiply(firstRadialVec, axisY);
        double firstRaw = Math.Atan2(firstRadY, firstRadX);

        // Bringing sample 0 within half a turn of the anchor makes the unwrapped angles start on
        // the same turn as the index window.
        double firstDelta = firstRaw - anchorAngle;
        while (firstDelta > Math.PI) { firstRaw -= 2.0 * Math.PI; firstDelta -= 2.0 * Math.PI; }
        while (firstDelta < -Math.PI) { firstRaw += 2.0 * Math.PI; firstDelta += 2.0 * Math.PI; }

        // Snapping keeps a start that lies on the anchor from missing or doubling the first
        // crossing through rounding.
        if (Math.Abs(firstDelta) <= crossingTolerance)
            firstRaw = anchorAngle;

        angleArr[0] = firstRaw;
        axArr[0] = firstAx;
        radArr[0] = Math.Sqrt(firstRadX * firstRadX + firstRadY * firstRadY);

        // Tracks the raw atan2 angle separately from angleArr, because angleArr[0] may have been
        // shifted by whole turns or snapped.
        double prevInputAngle = Math.Atan2(firstRadY, firstRadX);
        for (int pi = 1; pi < n; pi++)
        {
            var pRel = polyline[pi] - axisBase;
            double pAx = Rhino.Geometry.Vector3d.Multiply(pRel, axisDir);
            var pRadialVec = pRel - (axisDir * pAx);
            double pRadX = Rhino.Geometry.Vector3d.Multiply(pRadialVec, axisX);
            double pRadY = Rhino.Geometry.Vector3d.Multiply(pRadialVec, axisY);
            double pInputAngle = Math.Atan2(pRadY, pRadX);

            // Shortest-arc delta assumes consecutive vertices are less than half a turn apart; a
            // larger real step would be read as turning the other way.
            double inputDelta = pInputAngle - prevInputAngle;
            if (inputDelta > Math.PI) inputDelta -= 2.0 * Math.PI;
            else if (inputDelta < -Math.PI) inputDelta += 2.0 * Math.PI;

            // Accumulating deltas gives an unwrapped angle that can exceed 2π, so multi-turn
            // curves cross each step once per turn.
            angleArr[pi] = angleArr[pi - 1] + inputDelta;
            axArr[pi] = pAx;
            radArr[pi] = Math.Sqrt(pRadX * pRadX + pRadY * pRadY);

            prevInputAngle = pInputAngle;
        }

        var crossings = new global::System.Collections.Generic.List<(double paramIndex, Rhino.Geometry.Point3d pt)>();
        for (int i = 0; i < n - 1; i++)
        {
            double a = angleArr[i];
            double b = angleArr[i + 1];
            double low = Math.Min(a, b);
            double high = Math.Max(a, b);

            // Every step index k whose angle lies in [low, high], widened by the tolerance, so a
            // segment ending on a boundary still reports it.
            int kStart = (int)Math.Ceiling((low - startAngle - crossingTolerance) / pitch);
            int kEnd = (int)Math.Floor((high - startAngle + crossingTolerance) / pitch);
            if (clampToIndexWindow)
            {
                kStart = Math.Max(kStart, startIndex);
                // The upper bound is endIndex + 1 so the closing boundary of the last step is
                // emitted.
                kEnd = Math.Min(kEnd, endIndex + 1);
            }
            if (kEnd < kStart)
                continue;

            for (int k = kStart; k <= kEnd; k++)
            {
                double kAngle = startAngle + k * pitch;
                // Guards against the ceiling/floor rounding admitting an angle just outside the
                // segment.
                if (kAngle < low - crossingTolerance || kAngle > high + crossingTolerance)
                    continue;

                double segSpan = b - a;
                double t;
                // A crossing at an endpoint is reported by both adjacent segments; the distance
                // dedup below removes the duplicate.
                if (Math.Abs(kAngle - a) <= crossingTolerance) t = 0.0;
                else if (Math.Abs(kAngle - b) <= crossingTolerance) t = 1.0;
                else if (Math.Abs(segSpan) > 1e-12) t = (kAngle - a) / segSpan;
                else continue;
                t = Math.Max(0.0, Math.Min(1.0, t));

                // Fractional vertex position used as the sort key, e.g. a crossing 30% along
                // segment 4 sorts as 4.3.
                double sampleIndex = i + t;

                // Axial position and radius are interpolated linearly in angle, so the point lies
                // on a helical-like path between vertices, not on the chord.
                double axial = axArr[i] + t * (axArr[i + 1] - axArr[i]);
                double radius = radArr[i] + t * (radArr[i + 1] - radArr[i]);

                // C# % keeps the sign of the dividend, so negative angles are wrapped into [0, 2π)
                // here.
                double normTheta = kAngle % (2.0 * Math.PI);
                if (normTheta < 0.0) normTheta += 2.0 * Math.PI;
                var radialOut = (axisX * Math.Cos(normTheta)) + (axisY * Math.Sin(normTheta));

                var crossingPt = axisBase + (axisDir * axial) + (radialOut * radius);

                crossings.Add((sampleIndex, crossingPt));
            }
        }

        // Reversed segments emit their crossings in descending k order; sorting by curve position
        // restores travel order.
        crossings.Sort((x, y) => x.paramIndex.CompareTo(y.paramIndex));

        // Compared against squared distance, so this is tolerance squared, not a second tolerance.
        double dedupTolerance = tolerance * tolerance;
        foreach (var (_, pt) in crossings)
        {
            // Only consecutive points are compared, so revisiting an earlier location later is
            // kept.
            if (result.Count > 0 && result[result.Count - 1].DistanceToSquared(pt) <= dedupTolerance)
                continue;
            result.Add(pt);
        }

        return result;
    }

    /// <summary>
    /// Convenience overload: takes the axis frame from the plane's origin and axes, the angle
    /// step from <paramref name="divisions"/> and the multiplier from <paramref name="staggerCycle"/>,
    /// and samples with an index window of <c>[0, 2^31-2]</c> and <c>clampToIndexWindow: false</c>,
    /// since cross-section sampling does not use index labels.
    /// </summary>
    public static System.Collections.Generic.List<Rhino.Geometry.Point3d> Resample(
        Rhino.Geometry.Curve curve,
        Rhino.Geometry.Plane axisPlane,
        int divisions,
        int staggerCycle,
        double startAngle,
        double tolerance = 0.001)
    {
        // Guards the division below; zero or negative counts are treated as one full-turn step.
        if (divisions < 1) divisions = 1;
        double angleStep = 2.0 * Math.PI / divisions;
        // With stagger, pitch is stretched by N/(N-1) for N = staggerCycle * divisions; e.g. 4
        // divisions and stagger 2 give 8/7.
        double angleMultiplier = staggerCycle > 1
            ? ((double)staggerCycle * divisions) / ((staggerCycle * divisions) - 1)
            : 1.0;

        return Resample(
            curve,
            axisPlane.Origin,
            axisPlane.ZAxis,
            axisPlane.XAxis,
            axisPlane.YAxis,
            angleStep,
            angleMultiplier,
            startAngle,
            startIndex: 0,
            endIndex: int.MaxValue - 1,
            tolerance,
            clampToIndexWindow: false);
    }

}
