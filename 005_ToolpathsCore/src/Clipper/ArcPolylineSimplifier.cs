/*
 * Replaces curves that are circular, or polylines with circular runs, by polylines whose vertices
 * are about a requested chord length apart, keeping the original endpoints. TrySimplify tries
 * three paths in order: an arc fit of the whole curve, a circle fit of all its polyline vertices,
 * and a greedy search for arc spans among those vertices. Each path ends in either Resample, which
 * places new evenly angled points on the fitted circle, or Decimate, which keeps a subset of the
 * source vertices. TryFitArc, ValidateFit and TryResolveSweep together decide whether a run of
 * points lies on one circle and turns one way.
 */
using Rhino.Geometry;

namespace Toolpaths.Core.Clipper;

/// <summary>
/// Reduces tessellated circular runs while preserving endpoints, spacing the
/// remaining vertices by the requested chord length.
/// </summary>
internal static class ArcPolylineSimplifier
{
    private const double FullCircle = Math.PI * 2d;
    /// <summary>
    /// Run of points from index Start to End inclusive that fits one circle; StartAngle is the
    /// circle parameter of the first point and Sweep is signed, negative when the parameters
    /// decrease along the run.
    /// </summary>
    private sealed class ArcSpan
    {
        internal ArcSpan(int start, int end, Circle circle, double startAngle, double sweep)
        {
            Start = start;
            End = end;
            Circle = circle;
            StartAngle = startAngle;
            Sweep = sweep;
        }

        internal int Start { get; }
        internal int End { get; }
        internal Circle Circle { get; }
        internal double StartAngle { get; }
        internal double Sweep { get; }
    }

    /// <summary>
    /// Returns false, leaving result null, when the curve is null, the chord length is not
    /// positive, or no circular part is found. The fit tolerance is one percent of the chord length
    /// with a floor of 1e-6, so a chord of 2 allows 0.02 of deviation.
    /// </summary>
    internal static bool TrySimplify(Curve? curve, double chordLength, bool resample, out Curve? result)
    {
        result = null;
        if (curve is null || chordLength <= 0d)
            return false;

        const double fitFactor = 0.01;
        var fitTolerance = Math.Max(1e-6, chordLength * fitFactor);
        if (curve.TryGetArc(out var arc, fitTolerance) && arc.IsValid)
        {
            // An arc whose angle is a full turn within 1e-9 counts as closed even when the curve
            // itself reports open.
            var closed = curve.IsClosed || Math.Abs(arc.Angle - FullCircle) <= 1e-9;
            // The arc branch samples the curve itself at chord spacing; those samples supply the
            // endpoints and, without resampling, the vertices that Decimate keeps.
            var pointsForTopology = SampleSourceCurve(curve, chordLength, closed);
            return TryCreateResult(
                pointsForTopology,
                closed,
                new Circle(arc),
                arc.StartAngle,
                arc.Angle,
                chordLength,
                resample,
                out result);
        }

        if (!curve.TryGetPolyline(out var source))
            return false;

        var sourceClosed = curve.IsClosed || source.IsClosed;
        var points = UniquePolylinePoints(source, sourceClosed);
        // An open run needs four points in both TryFitArc and FindArcSpans, so shorter polylines
        // are rejected here.
        if (points.Count < 4)
            return false;

        // The whole vertex list is first tested as one arc; separate arc spans are searched only
        // if that fails.
        if (TryFitArc(points, 0, points.Count - 1, sourceClosed, fitTolerance, out var sectionCircle, out var sectionStartAngle, out var sectionSweep))
        {
            return TryCreateResult(
                points,
                sourceClosed,
                sectionCircle,
                sectionStartAngle,
                sectionSweep,
                chordLength,
                resample,
                out result);
        }

        return TrySimplifyArcSections(
            points,
            sourceClosed,
            chordLength,
            fitTolerance,
            resample,
            out result);
    }

    private static bool TryCreateResult(
        IReadOnlyList<Point3d> source,
        bool closed,
        Circle circle,
        double startAngle,
        double sweep,
        double chordLength,
        bool resample,
        out Curve? result)
    {
        result = null;
        var simplified = resample
            ? Resample(circle, startAngle, sweep, closed, chordLength)
            : Decimate(source, closed, chordLength);
        // A closed result needs at least three distinct points plus the repeated closing point; an
        // open one needs two.
        if (simplified is null || simplified.Count < (closed ? 4 : 2))
            return false;

        // Resampled points come from the circle, so both ends are replaced by the source endpoints
        // to meet the original ends exactly; a closed result ends on its own start.
        if (resample)
        {
            simplified[0] = source[0];
            simplified[simplified.Count - 1] = closed ? source[0] : source[source.Count - 1];
        }

        result = simplified.ToPolylineCurve();
        return true;
    }

    /// <summary>
    /// Copies points outside arc spans unchanged and replaces the interior of each span with
    /// simplified points, resampled or decimated as requested.
    /// </summary>
    private static bool TrySimplifyArcSections(
        IReadOnlyList<Point3d> source,
        bool closed,
        double chordLength,
        double fitTolerance,
        bool resample,
        out Curve? result)
    {
        result = null;
        var sections = FindArcSpans(source, fitTolerance);
        if (sections.Count == 0)
            return false;

        var simplified = new Polyline { source[0] };
        var nextSource = 0;

        foreach (var section in sections)
        {
            for (var index = nextSource + 1; index <= section.Start; index++)
                simplified.Add(source[index]);

            var segmentPoints = new List<Point3d>(section.End - section.Start + 1);
            for (var index = section.Start; index <= section.End; index++)
                segmentPoints.Add(source[index]);

            var sectionResult = resample
                ? Resample(section.Circle, section.StartAngle, section.Sweep, false, chordLength)
                : Decimate(segmentPoints, false, chordLength);
            if (sectionResult is null)
                return false;

            // Both ends of the span result are pinned to the source points so the unchanged parts
            // join it without a gap.
            sectionResult[0] = segmentPoints[0];
            sectionResult[sectionResult.Count - 1] = segmentPoints[segmentPoints.Count - 1];
            // Consecutive spans and the copied points share each span's first point, which is
            // already in the output, so the simplified list is appended from its second point.
            for (var index = 1; index < sectionResult.Count; index++)
                simplified.Add(sectionResult[index]);

            nextSource = section.End;
        }

        for (var index = nextSource + 1; index < source.Count; index++)
            simplified.Add(source[index]);

        // UniquePolylinePoints dropped the closing duplicate, so the loop is closed again here by
        // repeating the first output point.
        if (closed)
            simplified.Add(simplified[0]);

        result = simplified.ToPolylineCurve();
        return true;
    }

    /// <summary>
    /// Greedy scan: from each start the end grows from start+3 while the fit succeeds and the last
    /// success is kept; the first failure stops growth even if a longer run would fit again. A
    /// found span makes the next search start at its End, so spans share a point; with no span the
    /// start moves on by one. Runs are fitted as open, so a span never wraps past the last index.
    /// </summary>
    private static List<ArcSpan> FindArcSpans(IReadOnlyList<Point3d> points, double fitTolerance)
    {
        var spans = new List<ArcSpan>();
        var start = 0;
        while (start <= points.Count - 4)
        {
            ArcSpan? best = null;
            for (var end = start + 3; end < points.Count; end++)
            {
                if (!TryFitArc(points, start, end, false, fitTolerance, out var circle, out var angle, out var sweep))
                    break;
                best = new ArcSpan(start, end, circle, angle, sweep);
            }

            if (best is null)
            {
                start++;
                continue;
            }

            spans.Add(best);
            start = best.End;
        }

        return spans;
    }

    private static bool TryFitArc(
        IReadOnlyList<Point3d> source,
        int start,
        int end,
        bool closed,
        double tolerance,
        out Circle circle,
        out double startAngle,
        out double sweep)
    {
        circle = Circle.Unset;
        startAngle = 0d;
        sweep = 0d;

        var count = end - start + 1;
        // Open runs need four points, since any three points not on a line lie exactly on some
        // circle.
        if (count < 4 && !closed)
            return false;

        var section = new List<Point3d>(count);
        for (var index = start; index <= end; index++)
            section.Add(source[index]);

        // The fit must pass all three checks: every point within tolerance of the circle's plane
        // and of the circle, and parameters moving one way around it.
        if (!Circle.TryFitCircleToPoints(section, out circle) ||
            !circle.IsValid ||
            !ValidateFit(section, circle, tolerance) ||
            !TryResolveSweep(section, circle, closed, out startAngle, out sweep))
        {
            return false;
        }

        // Open arcs must sweep at least 2 degrees, about 0.0349 radians, so a nearly straight run
        // that fits a huge circle with a tiny sweep is not taken as an arc.
        return closed || Math.Abs(sweep) >= 2d * Math.PI / 180d;
    }

    /// <summary>
    /// Drops exact duplicate neighbours and, for closed input, an exact repeat of the first point
    /// at the end; comparisons test for zero distance, so near-duplicates stay.
    /// </summary>
    private static List<Point3d> UniquePolylinePoints(Polyline polyline, bool closed)
    {
        var count = polyline.Count;
        if (closed && count > 1 && polyline[0].DistanceToSquared(polyline[count - 1]) == 0d)
            count--;

        var points = new List<Point3d>(count);
        for (var index = 0; index < count; index++)
        {
            if (points.Count == 0 || points[points.Count - 1].DistanceToSquared(polyline[index]) != 0d)
                points.Add(polyline[index]);
        }
        return points;
    }

    private static bool ValidateFit(IReadOnlyList<Point3d> points, Circle circle, double tolerance)
    {
        var tolerance2 = tolerance * tolerance;
        foreach (var point in points)
        {
            // Distance from the plane and distance to the circle are checked separately; the
            // second is compared squared against the squared tolerance.
            if (Math.Abs(circle.Plane.DistanceTo(point)) > tolerance)
                return false;

            var closest = circle.ClosestPoint(point);
            if (point.DistanceToSquared(closest) > tolerance2)
                return false;
        }

        return true;
    }

    private static bool TryResolveSweep(
        IReadOnlyList<Point3d> points,
        Circle circle,
        bool closed,
        out double startAngle,
        out double sweep)
    {
        startAngle = 0d;
        sweep = 0d;
        var parameters = new double[points.Count];
        for (var index = 0; index < points.Count; index++)
        {
            if (!circle.ClosestParameter(points[index], out parameters[index]))
                return false;
        }

        startAngle = parameters[0];
        var orientation = 0;
        var unbounded = 0d;
        var maxStep = 0d;
        for (var index = 1; index < parameters.Length; index++)
        {
            // Each step is wrapped into (-π, π]: going from 6.2 to 0.1 gives -6.1, which
            // normalizes to about 0.183, so the step counts as +0.183 across the parameter seam.
            var positiveDelta = NormalizePositive(parameters[index] - parameters[index - 1]);
            var delta = positiveDelta <= Math.PI ? positiveDelta : positiveDelta - FullCircle;
            // Zero steps from coincident points are skipped, so they neither set nor break the
            // orientation.
            if (Math.Abs(delta) <= 1e-12)
                continue;
            var sign = delta > 0d ? 1 : -1;
            // The first nonzero step fixes the direction; any later step turning the other way
            // rejects the run.
            orientation = orientation == 0 ? sign : orientation;
            if (orientation != sign)
                return false;
            unbounded += delta;
            maxStep = Math.Max(maxStep, Math.Abs(delta));
        }

        if (orientation == 0)
            return false;

        if (closed)
        {
            // The closing step from the last point back to the first must continue the turn and
            // be no wider than the other steps, else the loop is closed by a chord.
            var closingPositive = NormalizePositive(parameters[0] - parameters[parameters.Length - 1]);
            // For negative orientation the closing step is made negative unless it is zero. With
            // positive orientation and parameters 0, 2, 4, the largest step is 2 and the closing
            // step is 2π-4, about 2.283, so the loop is rejected.
            var closing = orientation > 0 || closingPositive == 0d ? closingPositive : closingPositive - FullCircle;
            if (Math.Abs(closing) > maxStep + 1e-9)
                return false;
        }

        // A closed loop gets a full signed turn; an open run keeps its summed steps, which must be
        // nonzero and at most one full turn.
        sweep = closed ? orientation * FullCircle : unbounded;
        return Math.Abs(sweep) > 1e-12 && Math.Abs(sweep) <= FullCircle + 1e-9;
    }

    /// <summary>
    /// Walks the edges summing their lengths and keeps a vertex each time the sum reaches
    /// chordLength, then restarts the sum; with chord 1 and edges of 0.4, every third vertex is
    /// kept. For closed input the last edge wraps back to the first point through the modulo index.
    /// The vertex at the final index is never kept inside the loop: an open result appends the last
    /// source point afterwards, and a closed one needs three kept points and is closed by repeating
    /// the first, else null.
    /// </summary>
    private static Polyline? Decimate(IReadOnlyList<Point3d> source, bool closed, double chordLength)
    {
        var simplified = new Polyline { source[0] };
        var accumulated = 0d;
        var edgeCount = closed ? source.Count : source.Count - 1;
        for (var index = 1; index <= edgeCount; index++)
        {
            var previous = source[(index - 1) % source.Count];
            var current = source[index % source.Count];
            accumulated += previous.DistanceTo(current);
            var isFinalOpenVertex = index == edgeCount;
            if (accumulated >= chordLength && !isFinalOpenVertex)
            {
                simplified.Add(current);
                accumulated = 0d;
            }
        }

        if (closed)
        {
            if (simplified.Count < 3)
                return null;
            simplified.Add(simplified[0]);
        }
        else
        {
            var final = source[source.Count - 1];
            if (simplified[simplified.Count - 1] != final)
                simplified.Add(final);
        }

        return simplified;
    }

    /// <summary>
    /// Splits the sweep into equal angles no wider than the angle whose chord equals chordLength,
    /// 2·asin(c/2r). With r = 10 and c = 2 that is about 0.2003 radians, so a quarter turn of
    /// 1.5708 needs ceil(7.84) = 8 segments. A chord at or beyond the diameter caps the step at π;
    /// closed loops get at least three segments, open runs at least one.
    /// </summary>
    private static Polyline? Resample(
        Circle circle,
        double startAngle,
        double sweep,
        bool closed,
        double chordLength)
    {
        var radius = circle.Radius;
        var maxAngle = chordLength >= 2d * radius
            ? Math.PI
            : 2d * Math.Asin(chordLength / (2d * radius));
        if (maxAngle <= 0d)
            return null;

        var segmentCount = Math.Max(closed ? 3 : 1, (int)Math.Ceiling(Math.Abs(sweep) / maxAngle));
        var polyline = new Polyline(segmentCount + 1);
        for (var index = 0; index <= segmentCount; index++)
        {
            var angle = startAngle + sweep * index / segmentCount;
            polyline.Add(circle.PointAt(angle));
        }
        // The closing point is set to the first point itself, so the loop closes exactly rather
        // than through a separately evaluated end angle.
        if (closed)
            polyline[polyline.Count - 1] = polyline[0];

        return polyline;
    }

    /// <summary>
    /// Takes points evenly spaced by arc length. An open curve includes both ends: length 10 and
    /// chord 3 give ceil(3.33)+1 = 5 points at 0, 0.25, 0.5, 0.75 and 1. A closed curve divides by
    /// the count, so the end that repeats the start is left out.
    /// </summary>
    private static List<Point3d> SampleSourceCurve(Curve curve, double chordLength, bool closed)
    {
        var segmentCount = Math.Max(closed ? 3 : 2, (int)Math.Ceiling(curve.GetLength() / chordLength) + (closed ? 0 : 1));
        var points = new List<Point3d>(segmentCount);
        var divisor = closed ? segmentCount : segmentCount - 1;
        for (var index = 0; index < segmentCount; index++)
            points.Add(curve.PointAtNormalizedLength(index / (double)divisor));
        return points;
    }

    /// <summary>
    /// Maps any angle into [0, 2π); the remainder keeps the sign of the input, so negative results
    /// are shifted up by one turn.
    /// </summary>
    private static double NormalizePositive(double angle)
    {
        angle %= FullCircle;
        return angle < 0d ? angle + FullCircle : angle;
    }

}
