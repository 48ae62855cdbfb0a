/*
 * Measures how far a helical toolpath advances per revolution and compares that with a
 * layer-height field, logging only while the "[vase-pitch-math]" flag is on. Curves are first
 * flattened to point lists, and each chain is unwrapped into a cumulative angle around the given
 * axis. For each sampled point, the point exactly one turn earlier is interpolated, and the 3D
 * gap, its axial and radial parts, the field height and the field's integrated 1/h over the gap
 * are recorded. The log gives min/average/max statistics, five probes and the eight widest gaps.
 */
using System.Linq;
using System.Text;
using Rhino.Geometry;
using Toolpaths.Core.Infill;

namespace Toolpaths.Core.Slicing;

/// <summary>
/// Debug-only diagnostics for comparing Vase cross-ply spacing against field height.
/// Enabled only when the <see cref="GlobalDebugger"/> flag "[vase-pitch-math]" is enabled.
/// </summary>
internal static class VasePitchDiagnostics
{
    private const double FullTurn = 2.0 * Math.PI;
    private const string FlagLabel = "[vase-pitch-math]";

    public static void LogCurves(
        string generator,
        string stage,
        IEnumerable<Curve>? curves,
        Point3d axisBase,
        Vector3d axisDirection,
        FdmLayerHeightField? field,
        double usableSpan)
    {
        if (!GlobalDebugger.IsFlagEnabled(FlagLabel) || curves == null)
            return;

        int chainIndex = 0;
        // Null or invalid curves are skipped without advancing chainIndex, so logged indices count
        // only usable curves.
        foreach (Curve? curve in curves)
        {
            if (curve == null || !curve.IsValid)
                continue;

            var points = SampleCurve(curve);
            LogPointChain(generator, $"{stage}[{chainIndex}]", points, axisBase, axisDirection, field, usableSpan);
            chainIndex++;
        }
    }

    public static void LogPointChains(
        string generator,
        string stage,
        IEnumerable<IReadOnlyList<Point3d>>? chains,
        Point3d axisBase,
        Vector3d axisDirection,
        FdmLayerHeightField? field,
        double usableSpan)
    {
        if (!GlobalDebugger.IsFlagEnabled(FlagLabel) || chains == null)
            return;

        int chainIndex = 0;
        foreach (var chain in chains)
        {
            LogPointChain(generator, $"{stage}[{chainIndex}]", chain, axisBase, axisDirection, field, usableSpan);
            chainIndex++;
        }
    }

    public static void LogPointChain(
        string generator,
        string stage,
        IReadOnlyList<Point3d>? points,
        Point3d axisBase,
        Vector3d axisDirection,
        FdmLayerHeightField? field,
        double usableSpan)
    {
        if (!GlobalDebugger.IsFlagEnabled(FlagLabel))
            return;

        // Chains of fewer than three points are skipped; writing the span test as !(span > 1e-9)
        // also rejects NaN, since every comparison with NaN is false.
        if (points == null || points.Count < 3 || !(usableSpan > 1e-9))
        {
            GlobalDebugger.Log($"{FlagLabel} [{generator}:{stage}] skipped: insufficient points or usable span.", false);
            return;
        }

        var axis = axisDirection;
        // A zero axis cannot be unitized, and the method then returns without logging anything.
        if (!axis.Unitize())
            return;

        BuildAxisFrame(axis, out var axisX, out var axisY);

        int count = points.Count;
        var turns = new double[count];
        double previousAngle = 0.0;
        int reversedSteps = 0;

        // Unwraps angles by adding the shortest signed change at each step: moving from 3.0 rad to
        // -3.0 rad adds about +0.283, not -6.0, so turns keeps growing past ±π.
        for (int i = 0; i < count; i++)
        {
            GetPolar(points[i], axisBase, axis, axisX, axisY, out _, out double angle, out _);
            if (i == 0)
            {
                turns[i] = angle;
            }
            else
            {
                double delta = NormalizeAngleDelta(angle - previousAngle);
                turns[i] = turns[i - 1] + delta;
            }

            previousAngle = angle;
        }

        // Flips a clockwise chain so turns rises, then shifts it to start at zero; the one-turn
        // lookback below relies on turns[0] being 0.
        double direction = turns[count - 1] >= turns[0] ? 1.0 : -1.0;
        double startTurn = turns[0];
        for (int i = 0; i < count; i++)
            turns[i] = direction * (turns[i] - startTurn);
        // Each remaining backward step is flattened to the previous value and counted, which keeps
        // turns sorted for the binary search in TryInterpolatePoint.
        for (int i = 1; i < count; i++)
        {
            if (turns[i] < turns[i - 1])
            {
                reversedSteps++;
                turns[i] = turns[i - 1];
            }
        }

        var samples = new List<PitchSample>();
        // Keeps the work near 2000 samples: 5000 points give a stride of 2, and any count under
        // 4000 gives 1.
        int stride = Math.Max(1, count / 2000);
        for (int target = 1; target < count; target += stride)
        {
            // The comparison point lies exactly one full turn behind; targets still in the first
            // revolution have none and are skipped.
            double targetTurn = turns[target] - FullTurn;
            if (targetTurn < turns[0])
                continue;
            if (!TryInterpolatePoint(points, turns, targetTurn, out Point3d anteriorPoint))
                continue;

            Point3d current = points[target];
            GetPolar(current, axisBase, axis, axisX, axisY, out double currentU, out _, out double currentRadius);
            GetPolar(anteriorPoint, axisBase, axis, axisX, axisY, out double anteriorU, out _, out double anteriorRadius);

            // Axial positions become 0 to 1 ratios of the usable span, clamped, which is the form
            // passed to the field.
            double currentRatio = Clamp01(currentU / usableSpan);
            double anteriorRatio = Clamp01(anteriorU / usableSpan);
            double actualPitch = current.DistanceTo(anteriorPoint);
            // The field value is usableSpan times a trapezoid estimate of the integral of 1/h
            // between the two ratios; without a field both values are NaN and FormatStats leaves
            // them out.
            double fieldPitch = field != null
                ? usableSpan * IntegrateInverseHeight(field, anteriorRatio, currentRatio)
                : double.NaN;
            double fieldHeight = field?.Evaluate(currentRatio) ?? double.NaN;

            samples.Add(new PitchSample(
                target,
                currentRatio,
                actualPitch,
                Math.Abs(currentU - anteriorU),
                Math.Abs(currentRadius - anteriorRadius),
                fieldHeight,
                fieldPitch));
        }

        // An empty sample list means the chain never completed one turn; the logged turn count
        // shows how far it got.
        if (samples.Count == 0)
        {
            GlobalDebugger.Log($"{FlagLabel} [{generator}:{stage}] no complete revolution found. points={count}, turns={turns[count - 1] / FullTurn:F3}.", false);
            return;
        }

        var orderedByU = samples.OrderBy(s => s.U).ToList();
        // The eight largest 3D gaps are re-sorted by U so they print in order along the axis.
        var worstSamples = samples.OrderByDescending(s => s.Distance).Take(8).OrderBy(s => s.U).ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"{FlagLabel} [{generator}:{stage}] points={count}, samples={samples.Count}, " +
            $"turns={turns[count - 1] / FullTurn:F3}, reversedSteps={reversedSteps}");
        sb.AppendLine($"{FlagLabel} summary " +
            $"distance={FormatStats(samples.Select(s => s.Distance))}, " +
            $"dZ={FormatStats(samples.Select(s => s.AxialDistance))}, " +
            $"dR={FormatStats(samples.Select(s => s.RadialDistance))}, " +
            $"fieldH={FormatStats(samples.Select(s => s.FieldHeight))}, " +
            $"fieldPhase={FormatStats(samples.Select(s => s.FieldPhaseDelta))}");

        // Probes pick samples at fixed fractions of the U-sorted list, not at fixed U values.
        AppendProbe(sb, "start", orderedByU, 0.10);
        AppendProbe(sb, "quarter", orderedByU, 0.25);
        AppendProbe(sb, "middle", orderedByU, 0.50);
        AppendProbe(sb, "three-quarter", orderedByU, 0.75);
        AppendProbe(sb, "end", orderedByU, 0.90);

        foreach (PitchSample sample in worstSamples)
        {
            sb.AppendLine($"{FlagLabel} worst i={sample.Index}, u={sample.U:F5}, " +
                $"distance={sample.Distance:F6}, dZ={sample.AxialDistance:F6}, dR={sample.RadialDistance:F6}, " +
                $"fieldH={sample.FieldHeight:F6}, fieldPhase={sample.FieldPhaseDelta:F6}");
        }

        GlobalDebugger.Log(sb.ToString(), true);
    }

    private static List<Point3d> SampleCurve(Curve curve)
    {
        // Polylines are used vertex by vertex; other curves are divided about every 0.25 units,
        // clamped to 256–8192 segments, so a 10-unit curve still gets 256 and a 100-unit curve
        // 400.
        if (curve.TryGetPolyline(out Polyline polyline) && polyline.Count >= 2)
            return polyline.ToList();

        int approxCount = Math.Max(256, Math.Min(8192, (int)Math.Ceiling(curve.GetLength() / 0.25)));
        // A null result from DivideByCount yields an empty list, which LogPointChain then reports
        // as skipped.
        double[]? parameters = curve.DivideByCount(approxCount, true);
        return parameters == null
            ? new List<Point3d>()
            : parameters.Select(curve.PointAt).ToList();
    }

    private static void AppendProbe(StringBuilder sb, string label, IReadOnlyList<PitchSample> samples, double fraction)
    {
        // Math.Round rounds halves to even: with 11 samples the 0.25 probe gives round(2.5) = 2,
        // and the index is then clamped into range.
        int idx = (int)Math.Round((samples.Count - 1) * fraction);
        PitchSample sample = samples[Math.Max(0, Math.Min(samples.Count - 1, idx))];
        sb.AppendLine($"{FlagLabel} probe {label}: u={sample.U:F5}, distance={sample.Distance:F6}, " +
            $"dZ={sample.AxialDistance:F6}, dR={sample.RadialDistance:F6}, " +
            $"fieldH={sample.FieldHeight:F6}, fieldPhase={sample.FieldPhaseDelta:F6}");
    }

    private static string FormatStats(IEnumerable<double> source)
    {
        // NaN and infinite values, such as the field columns when no field is given, are dropped;
        // if nothing remains the text is n/a.
        double[] values = source.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();
        return values.Length == 0
            ? "n/a"
            : $"[{values.Min():F6},{values.Average():F6},{values.Max():F6}]";
    }

    private static double IntegrateInverseHeight(FdmLayerHeightField field, double u0, double u1)
    {
        // Swapping keeps the step positive; equal bounds give a zero step, and the method returns
        // 0.
        if (u1 < u0)
            (u0, u1) = (u1, u0);

        const int stepsPerSpan = 32;
        double step = (u1 - u0) / stepsPerSpan;
        if (!(step > 0.0))
            return 0.0;

        double integral = 0.0;
        // Heights are floored at 1e-9 so a zero or negative field value cannot divide by zero; 32
        // trapezoids cover the interval whatever its width.
        double previousInverse = 1.0 / Math.Max(1e-9, field.Evaluate(u0));
        for (int step_i = 1; step_i <= stepsPerSpan; step_i++)
        {
            double inverseHeight = 1.0 / Math.Max(1e-9, field.Evaluate(u0 + step_i * step));
            integral += 0.5 * (previousInverse + inverseHeight) * step;
            previousInverse = inverseHeight;
        }

        return integral;
    }

    private static bool TryInterpolatePoint(IReadOnlyList<Point3d> points, double[] turns, double target, out Point3d point)
    {
        point = Point3d.Unset;
        // Array.BinarySearch returns the bitwise complement of the insertion index when there is
        // no exact match; targets before the first or after the last value cannot be bracketed.
        int index = Array.BinarySearch(turns, target);
        if (index >= 0)
        {
            point = points[index];
            return true;
        }

        int insertion = ~index;
        if (insertion <= 0 || insertion >= turns.Length)
            return false;

        int a = insertion - 1;
        int b = insertion;
        double denom = turns[b] - turns[a];
        // Bracketing turns that are equal, as left by flattened backward steps, give a zero
        // denominator, and the earlier point is then used.
        double blend = denom > 1e-12 ? (target - turns[a]) / denom : 0.0;
        point = points[a] * (1.0 - blend) + points[b] * blend;
        return true;
    }

    private static void BuildAxisFrame(Vector3d axis, out Vector3d x, out Vector3d y)
    {
        // Crossing with the world X axis gives a vector perpendicular to the axis; if the axis is
        // parallel to X the product is zero, Unitize fails, and Y is used instead.
        x = Vector3d.CrossProduct(axis, Vector3d.XAxis);
        if (!x.Unitize())
        {
            x = Vector3d.CrossProduct(axis, Vector3d.YAxis);
            x.Unitize();
        }

        // axis × x completes the frame, so angles are measured in a plane perpendicular to the
        // axis.
        y = Vector3d.CrossProduct(axis, x);
        y.Unitize();
    }

    private static void GetPolar(
        Point3d point,
        Point3d axisBase,
        Vector3d axis,
        Vector3d axisX,
        Vector3d axisY,
        out double z,
        out double angle,
        out double radius)
    {
        // z is the signed distance along the axis from axisBase; removing that component leaves
        // the radial vector, whose frame coordinates give an Atan2 angle in (-π, π] and the
        // radius.
        var relative = point - axisBase;
        z = Vector3d.Multiply(relative, axis);
        var radial = relative - z * axis;
        double x = Vector3d.Multiply(radial, axisX);
        double y = Vector3d.Multiply(radial, axisY);
        angle = Math.Atan2(y, x);
        radius = Math.Sqrt(x * x + y * y);
    }

    private static double NormalizeAngleDelta(double delta)
    {
        // Loops rather than a single step, so deltas of several turns are also reduced into [-π,
        // π].
        while (delta > Math.PI)
            delta -= FullTurn;
        while (delta < -Math.PI)
            delta += FullTurn;
        return delta;
    }

    private static double Clamp01(double value)
    {
        return Math.Max(0.0, Math.Min(1.0, value));
    }

    /// <summary>
    /// One comparison between a point and its interpolated predecessor one turn earlier: U is the
    /// clamped axial ratio of the current point, Distance the 3D gap, and the axial and radial
    /// values are absolute differences.
    /// </summary>
    private readonly struct PitchSample
    {
        public PitchSample(int index, double u, double distance, double axialDistance, double radialDistance, double fieldHeight, double fieldPhaseDelta)
        {
            Index = index;
            U = u;
            Distance = distance;
            AxialDistance = axialDistance;
            RadialDistance = radialDistance;
            FieldHeight = fieldHeight;
            FieldPhaseDelta = fieldPhaseDelta;
        }

        public int Index { get; }
        public double U { get; }
        public double Distance { get; }
        public double AxialDistance { get; }
        public double RadialDistance { get; }
        public double FieldHeight { get; }
        public double FieldPhaseDelta { get; }
    }
}
