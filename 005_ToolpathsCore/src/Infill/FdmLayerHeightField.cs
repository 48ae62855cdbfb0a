/*
 * Builds a layer-height function over normalized part height (0 at the bottom, 1 at the top) from
 * explicit samples, a profile curve or a Brep, and evaluates it through one of three
 * representations: a constant value, a piecewise-constant step table, or a monotone cubic Hermite
 * spline. Each public factory validates its input, samples a raw quantity along the geometry,
 * turns it into heights between the given bounds, sorts and merges the samples by position, and
 * then builds one interpolant. Both interpolants floor stored and returned values at
 * MinSafeLayerHeight and hold their end values outside their sampled range. The private
 * verification helpers only write diagnostic log entries and never change the returned field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Runtime;

namespace Toolpaths.Core.Infill
{
    /// <summary>
    /// Represents a continuous scalar field defined along the normalized height of a geometry.
    /// Useful for varying parameters (like layer height) smoothly along the Z-axis.
    /// </summary>
    public class FdmLayerHeightField
    {
        /// <summary>
        /// Lower bound applied to every interpolated height and reused as a small tolerance for
        /// spans, distances and duplicate positions; for example, a requested height of -0.2 or 0
        /// is stored as 1e-9.
        /// </summary>
        private const double MinSafeLayerHeight = 1e-9;
        /// <summary>
        /// Each constructor fills exactly one representation: _spline, _piecewiseConstant, or the
        /// _isConstant/_constantHeight pair. Evaluate tests them in that order.
        /// </summary>
        private readonly MonotoneHermite _spline;
        private readonly PiecewiseConstant _piecewiseConstant;
        private readonly bool _isConstant;
        private readonly double _constantHeight;

        public bool IsConstant => _isConstant;
        /// <summary>
        /// Holds 0.0 unless IsConstant is true, so read it only after checking IsConstant.
        /// </summary>
        public double ConstantHeight => _constantHeight;

        /// <summary>
        /// The constructors are private, so every instance comes from one of the static factories.
        /// </summary>
        private FdmLayerHeightField(MonotoneHermite spline)
        {
            _spline = spline;
            _piecewiseConstant = null;
            _isConstant = false;
            _constantHeight = 0.0;
        }

        private FdmLayerHeightField(PiecewiseConstant piecewiseConstant)
        {
            _spline = null;
            _piecewiseConstant = piecewiseConstant;
            _isConstant = false;
            _constantHeight = 0.0;
        }

        private FdmLayerHeightField(double constantHeight)
        {
            _spline = null;
            _piecewiseConstant = null;
            _isConstant = true;
            _constantHeight = constantHeight;
        }

        /// <summary>
        /// Evaluates the field at normalized height t [0, 1].
        /// </summary>
        public double Evaluate(double normalizedHeight)
        {
            // A constant field ignores its argument. Both interpolants return their first or last
            // value for inputs outside their sample range, so Evaluate(-1) gives the bottom
            // height.
            if (_isConstant) return _constantHeight;
            if (_piecewiseConstant != null) return _piecewiseConstant.Evaluate(normalizedHeight);
            return _spline.Evaluate(normalizedHeight);
        }

        /// <summary>
        /// The value is stored as given, without the MinSafeLayerHeight floor that the interpolants
        /// apply, so CreateConstant(0) evaluates to 0.
        /// </summary>
        public static FdmLayerHeightField CreateConstant(double layerHeight)
        {
            return new FdmLayerHeightField(layerHeight);
        }

        public static FdmLayerHeightField FromPoints(IEnumerable<double> heights, IEnumerable<double> distribution)
        {
            // NaN and infinite entries are dropped, and each remaining value is raised to at least
            // 1e-9. A null or fully invalid input leaves an empty list, which is rejected.
            var heightsList = heights?.Where(RhinoMath.IsValidDouble).Select(v => Math.Max(MinSafeLayerHeight, v)).ToList() ?? new List<double>();
            if (heightsList.Count == 0)
                throw new ArgumentException("At least one valid layer height is required.");

            // Returns one position per height, or two positions (0 and 1) when only one height
            // exists.
            var normalizedPositions = BuildDistributionPositions(distribution, heightsList.Count);

            var samples = new List<(double t, double layerHeight)>();
            for (int i = 0; i < normalizedPositions.Count; i++)
            {
                double t = normalizedPositions[i];
                // The index is clamped so that in the single-height case both positions 0 and 1
                // receive that height, which gives a flat spline.
                double layerHeight = heightsList[Math.Min(i, heightsList.Count - 1)];
                samples.Add((t, layerHeight));
            }

            // Positions may come unsorted from the caller's distribution, and the spline needs
            // ascending x. List.Sort is not stable, so samples with equal t have no guaranteed
            // order.
            samples.Sort((a, b) => a.t.CompareTo(b.t));

            var distinctT = new List<double>();
            var distinctHeights = new List<double>();
            double lastT = double.NaN;

            foreach (var sample in samples)
            {
                // Only the first sample of a run with positions within 1e-12 of each other is
                // kept, which gives strictly increasing x values for the spline's binary search.
                if (double.IsNaN(lastT) || Math.Abs(sample.t - lastT) > 1e-12)
                {
                    distinctT.Add(sample.t);
                    distinctHeights.Add(sample.layerHeight);
                    lastT = sample.t;
                }
            }

            // When every position collapses to one value, a second point at 1.0 is added. If that
            // one value was itself 1.0, the first is moved to 0.0, so [1,1] becomes [0,1].
            // Otherwise, for example, [0.3] becomes [0.3,1], and inputs below 0.3 return the first
            // height.
            if (distinctT.Count == 1)
            {
                double onlyHeight = distinctHeights[0];
                distinctT.Add(1.0);
                distinctHeights.Add(onlyHeight);
                if (Math.Abs(distinctT[0] - 1.0) < 1e-12)
                    distinctT[0] = 0.0;
            }

            // At this point there are always at least two distinct positions, which meets the
            // spline's minimum sample count.
            var spline = new MonotoneHermite(distinctT, distinctHeights);
            return new FdmLayerHeightField(spline);
        }

        /// <summary>
        /// Samples the curve, scores each sample by mode, and maps the scores into [minHeight,
        /// maxHeight]. CurveSlope uses |tangent.Z|, so a vertical tangent scores 1 and a horizontal
        /// tangent scores 0. CurveCurvature uses exp(-0.5·κ), so a straight stretch scores 1 and κ
        /// = 2 scores about 0.37. Any other mode scores 1 everywhere.
        /// </summary>
        public static FdmLayerHeightField FromCurve(Curve curve, double minHeight, double maxHeight, AdaptiveLayerHeightMode mode, bool normalize = false, int samples = 100)
        {
            GlobalDebugger.LogLimited("[layerheigthgen]", $"FromCurve called. Mode: {mode}, Samples: {samples}, Normalize: {normalize}");

            if (curve == null || !curve.IsValid)
            {
                GlobalDebugger.LogLimited("[layerheigthgen]", "Invalid curve.");
                throw new ArgumentException("Invalid curve for adaptive layer heights.");
            }

            // At least two samples keep the divisor samples - 1 above zero.
            if (samples < 2) samples = 2;

            // Works on a duplicate when DuplicateCurve succeeds, so the Reverse below does not
            // alter the caller's curve in that case.
            var c = curve.DuplicateCurve() ?? curve;
            var bbox = c.GetBoundingBox(true);

            // Corrected Profile Orientation: Ensure profile flows from bottom to top
            double zSpan = bbox.Max.Z - bbox.Min.Z;
            // Curves with almost no Z extent keep their direction, because comparing endpoint
            // heights would be meaningless.
            if (zSpan > 1e-6)
            {
                // Heuristic: compare Z of start and end points
                if (c.PointAtStart.Z > c.PointAtEnd.Z)
                {
                    c.Reverse();
                }
            }

            // With includeEnds set to true, the result contains both endpoints and samples - 1
            // divisions. When it returns null, the fallback steps evenly through the curve domain;
            // for example, domain [0,4] with 5 samples gives 0, 1, 2, 3, 4.
            double[] parameters = c.DivideByCount(samples - 1, true);
            if (parameters == null) 
            {
                GlobalDebugger.LogLimited("[layerheigthgen]", "DivideByCount returned null. Using fallback.");
                parameters = new double[samples];
                double start = c.Domain.Min;
                double step = c.Domain.Length / (samples - 1);
                for (int i = 0; i < samples; i++) parameters[i] = start + i * step;
            }

            double[] rawValues = new double[parameters.Length];
            double minVal = double.MaxValue;
            double maxVal = double.MinValue;

            for (int i = 0; i < parameters.Length; i++)
            {
                double t = parameters[i];
                double val = 1.0;

                if (mode == AdaptiveLayerHeightMode.CurveSlope)
                {
                    Vector3d tangent = c.TangentAt(t);
                    // Unitize fails on a zero-length tangent, which leaves the score at its
                    // default of 1.
                    if (tangent.Unitize())
                    {
                        val = Math.Abs(tangent.Z);
                    }
                }
                else if (mode == AdaptiveLayerHeightMode.CurveCurvature)
                {
                    Vector3d curvature = c.CurvatureAt(t);
                    double kappa = curvature.Length;
                    double gain = 0.5;
                    // Fixed gain of 0.5 controls how fast the score falls as curvature grows.
                    val = Math.Exp(-kappa * gain);
                }
                rawValues[i] = val;
                if (val < minVal) minVal = val;
                if (val > maxVal) maxVal = val;
            }

            // Named distinctX/distinctY, but no merging happens here: every sample is kept.
            var distinctX = new List<double>(samples);
            var distinctY = new List<double>(samples);

            double range = maxVal - minVal;
            
            for (int i = 0; i < rawValues.Length; i++)
            {
                // The x position is the sample's index fraction, not its actual Z. The i-th
                // division point is placed at i/(samples-1) whatever its height.
                double t = (double)i / (samples - 1); 
                
                double rawVal = rawValues[i];
                
                double effectiveHeight;
                if (normalize)
                {
                    // Normalizing stretches the observed score range onto the full height range.
                    // For example, scores from 0.2 to 0.6 put a 0.4 score halfway between
                    // minHeight and maxHeight. A flat score range uses maxHeight throughout.
                    if (range < MinSafeLayerHeight)
                    {
                        effectiveHeight = maxHeight;
                    }
                    else
                    {
                        double normalizedVal = (rawVal - minVal) / range;
                        effectiveHeight = minHeight + (maxHeight - minHeight) * normalizedVal;
                    }
                }
                else
                {
                    // Without normalizing, the raw score is clamped to [0,1] and used directly as
                    // the blend factor between minHeight and maxHeight.
                    effectiveHeight = minHeight + (maxHeight - minHeight) * Math.Max(0, Math.Min(1, rawVal));
                }

                distinctX.Add(t);
                distinctY.Add(effectiveHeight);
            }

            GlobalDebugger.LogLimited("[layerheigthgen]", $"Generated {distinctX.Count} points. Creating Spline.");
            var spline = new MonotoneHermite(distinctX, distinctY);
            return new FdmLayerHeightField(spline);
        }

        /// <summary>
        /// Passes all arguments unchanged to FromCurveOverlap.
        /// </summary>
        public static FdmLayerHeightField FromCurveSlopeOverlap(Curve curve, double nominalHeight, double extrusionWidth, double minOverlap, double minHeight, int samples = 100)
        {
            return FromCurveOverlap(curve, nominalHeight, extrusionWidth, minOverlap, minHeight, samples);
        }

        /// <summary>
        /// Converts a strictly monotonic-Z profile into a normalized-Z piecewise-constant layer-height field.
        /// The profile is sampled by arc length; each segment's height is its Z rise per arc-length step,
        /// scaled by the target profile distance and clamped to the nominal and minimum heights.
        /// </summary>
        public static FdmLayerHeightField FromCurveDistanceOverlap(Curve curve, double nominalHeight, double extrusionWidth, double minOverlap, double minHeight, int samples = 100)
        {
            GlobalDebugger.LogLimited("[layerheigthgen]", $"FromCurveDistanceOverlap called. Samples: {samples}, NominalH: {nominalHeight:F4}, Width: {extrusionWidth:F4}, Overlap: {minOverlap:F4}, MinH: {minHeight:F4}");

            // The effective minimum is never below 1e-9, even if minHeight is zero or negative.
            double safeMinHeight = Math.Max(MinSafeLayerHeight, minHeight);
            ValidateCurveOverlapInputs(curve, nominalHeight, extrusionWidth, minOverlap);

            // Validation only rejects non-finite overlap, so the fraction is clamped to [0,1]
            // here.
            double overlap = Math.Max(0.0, Math.Min(1.0, minOverlap));
            // This is the distance wanted between neighbouring layers along the profile. For
            // example, width 0.4 and overlap 0.25 give 0.3. Full overlap gives 0, which returns
            // the constant minimum.
            double targetProfileDistance = extrusionWidth * (1.0 - overlap);
            if (targetProfileDistance <= MinSafeLayerHeight)
                return CreateConstant(safeMinHeight);

            var evalCurve = curve.DuplicateCurve() ?? curve;
            var bbox = evalCurve.GetBoundingBox(true);
            if (!bbox.IsValid)
                throw new ArgumentException("Failed to compute profile curve bounding box.");

            double zMin = bbox.Min.Z;
            double zSpan = bbox.Max.Z - zMin;
            // A flat profile cannot define layer spacing here, so it throws instead of returning a
            // constant the way FromCurveOverlap does.
            if (zSpan <= 1e-6)
                throw new ArgumentException("Curve Distance Overlap requires a profile with a non-zero, strictly monotonic Z span.");

            // Orients the profile bottom to top, which the monotonic-Z checks and the forward
            // sweep below rely on.
            if (evalCurve.PointAtStart.Z > evalCurve.PointAtEnd.Z)
                evalCurve.Reverse();

            // The tolerance scales with the part height but never drops below 1e-9; for example,
            // zSpan 100 gives 1e-8.
            double zTolerance = Math.Max(MinSafeLayerHeight, zSpan * 1e-10);
            if (Math.Abs(evalCurve.PointAtStart.Z - bbox.Min.Z) > zTolerance ||
                Math.Abs(evalCurve.PointAtEnd.Z - bbox.Max.Z) > zTolerance)
            {
                throw new ArgumentException("Curve Distance Overlap requires a profile whose endpoints are its minimum and maximum Z.");
            }

            double curveLength = evalCurve.GetLength();
            if (!RhinoMath.IsValidDouble(curveLength) || curveLength <= MinSafeLayerHeight)
                throw new ArgumentException("Failed to measure the profile curve length.");

            // Sampling sets the minimum number of segments; longer profiles receive additional
            // arc-length segments, capped at the maximum segment count.
            int requestedSegments = Math.Max(2, samples);
            // Kept as a double so an extreme length-to-step ratio clamps to the maximum instead of
            // overflowing the integer range.
            double directTurnToProfileDistanceRatio = 32.0;
            // For example, length 50 and target 0.3 give ceil(50·32/0.3) = 5334 intervals. With
            // samples = 100 this beats the minimum of 99, so 5334 arc-length segments are used.
            double requestedIntervalsForDirectTurns = Math.Ceiling(curveLength * directTurnToProfileDistanceRatio / targetProfileDistance);
            const int maximumCenterlineSegments = 50000;
            int distanceSegments = requestedIntervalsForDirectTurns >= maximumCenterlineSegments
                ? maximumCenterlineSegments
                : Math.Max(requestedSegments - 1, (int)requestedIntervalsForDirectTurns);
            // Keeps the segment count between 1 and 50000 before dividing the length by it.
            distanceSegments = Math.Min(maximumCenterlineSegments, Math.Max(1, distanceSegments));
            double arcStep = curveLength / distanceSegments;

            var parameters = new double[distanceSegments + 1];
            var points = new Point3d[distanceSegments + 1];
            // Endpoints are taken from the curve domain directly, so rounding in LengthParameter
            // cannot shift the first or last sample.
            parameters[0] = evalCurve.Domain.Min;
            parameters[distanceSegments] = evalCurve.Domain.Max;
            points[0] = evalCurve.PointAtStart;
            points[distanceSegments] = evalCurve.PointAtEnd;

            for (int i = 1; i < distanceSegments; i++)
            {
                double target = i * arcStep;
                // Converts the i-th arc-length target into a curve parameter. Failure for any
                // interior point aborts the whole field.
                if (!evalCurve.LengthParameter(target, out double p))
                    throw new ArgumentException("Failed to divide the profile by arc length.");
                parameters[i] = p;
                points[i] = evalCurve.PointAt(p);
            }

            // normalizedZ starts at 0 and gains one entry per segment, while heights gains one
            // value per segment. This produces the one-more-boundary-than-value layout that
            // PiecewiseConstant requires.
            var normalizedZ = new List<double>(distanceSegments + 1) { 0.0 };
            var heights = new List<double>(distanceSegments);
            int nominalClampCount = 0;
            int minClampCount = 0;
            double outputMinHeight = double.MaxValue;
            double outputMaxHeight = double.MinValue;

            for (int i = 0; i < distanceSegments; i++)
            {
                // Each arc-length step must rise. This checks monotonic Z only at the sample
                // resolution, and it also makes the boundaries strictly increasing.
                double zDelta = points[i + 1].Z - points[i].Z;
                if (zDelta <= 0.0)
                {
                    throw new ArgumentException(
                        "Curve Distance Overlap requires a strictly monotonic-Z profile. " +
                        $"The profile does not advance in Z near arc length {i * arcStep:F6}.");
                }

                // The segment's rise per arc length times the target spacing gives a layer height
                // whose along-profile distance equals the target. For example, arcStep 0.01,
                // zDelta 0.005 and target 0.3 give 0.15.
                double height = targetProfileDistance * zDelta / arcStep;
                if (height > nominalHeight)
                {
                    height = nominalHeight;
                    nominalClampCount++;
                }
                // The minimum clamp runs after the nominal clamp, so if minHeight exceeds
                // nominalHeight the minimum wins.
                if (height < safeMinHeight)
                {
                    height = safeMinHeight;
                    minClampCount++;
                }

                heights.Add(height);
                outputMinHeight = Math.Min(outputMinHeight, height);
                outputMaxHeight = Math.Max(outputMaxHeight, height);

                normalizedZ.Add(Math.Max(0.0, Math.Min(1.0, (points[i + 1].Z - zMin) / zSpan)));
            }

            // Forces the top boundary to exactly 1 so the last interval reaches the top,
            // regardless of rounding in the division by zSpan.
            normalizedZ[normalizedZ.Count - 1] = 1.0;
            var field = new FdmLayerHeightField(new PiecewiseConstant(normalizedZ, heights));

            GlobalDebugger.LogLimited("[layerheigthgen-overlap-summary]", $"CurveDistanceOverlap field: arcSegments={distanceSegments}, arcStep={arcStep:F6}, zSpan={zSpan:F4}, " +
                $"heightRange=[{outputMinHeight:F4},{outputMaxHeight:F4}], nominalClamps={nominalClampCount}, " +
                $"minHeightClamps={minClampCount}, maxProfileStep={targetProfileDistance:F4}.");

            // Diagnostic only; it reads the finished field and does not change it.
            LogCurveDistanceVerification(evalCurve, parameters, normalizedZ, field, zSpan, targetProfileDistance, minClampCount);
            return field;
        }

        /// <summary>
        /// Builds a spline from the profile's local slope: height = maxProfileStep · |Tz| /
        /// √(Tx²+Ty²), which is maxProfileStep times the tangent of the elevation angle, clamped to
        /// [safeMinHeight, nominalHeight]. Parameter intervals are adaptively bisected where
        /// heights or tangents change quickly, and the samples are then sorted, merged and padded
        /// to cover [0,1].
        /// </summary>
        private static FdmLayerHeightField FromCurveOverlap(Curve curve, double nominalHeight, double extrusionWidth, double minOverlap, double minHeight, int samples)
        {
            string modeName = AdaptiveLayerHeightMode.CurveSlopeOverlap.ToString();
            GlobalDebugger.LogLimited("[layerheigthgen]", $"From{modeName} called. Samples: {samples}, NominalH: {nominalHeight:F4}, Width: {extrusionWidth:F4}, Overlap: {minOverlap:F4}, MinH: {minHeight:F4}");

            double safeMinHeight = Math.Max(MinSafeLayerHeight, minHeight);
            ValidateCurveOverlapInputs(curve, nominalHeight, extrusionWidth, minOverlap);
            if (samples < 2) samples = 2;

            double overlap = Math.Max(0.0, Math.Min(1.0, minOverlap));
            // Same spacing rule as the distance variant; for example, width 0.4 with overlap 0.25
            // gives 0.3.
            double maxProfileStep = extrusionWidth * (1.0 - overlap);

            // Use a duplicated evaluation copy for sampling, NOT modifying the original curve object
            var evalCurve = curve.DuplicateCurve() ?? curve;
            var bbox = evalCurve.GetBoundingBox(true);
            if (!bbox.IsValid)
                throw new ArgumentException("Failed to compute profile curve bounding box.");

            double zMin = bbox.Min.Z;
            double zSpan = bbox.Max.Z - zMin;

            // Edge case: degenerate curves with little to no elevation change fall back to the safe minimum constant height
            if (zSpan <= 1e-6)
            {
                // Unlike FromCurveDistanceOverlap, a flat profile is not an error here.
                return CreateConstant(safeMinHeight);
            }

            // Corrected Profile Orientation: Ensure profile flows from bottom to top
            if (evalCurve.PointAtStart.Z > evalCurve.PointAtEnd.Z)
            {
                evalCurve.Reverse();
            }

            // Keyed by exact parameter values. Bisection reuses interval ends and midpoints, so
            // each parameter is evaluated once.
            var sampleCache = new Dictionary<double, (double nZ, double clampedH, Vector3d tangent)>();

            // Local evaluation closure: computes normalized Z, slope-clamped output height, and tangent (with caching).
            (double nZ, double clampedH, Vector3d tangent) EvaluateSample(double t)
            {
                if (sampleCache.TryGetValue(t, out var cached)) return cached;

                var pt = evalCurve.PointAt(t);
                double nZ = Math.Max(0, Math.Min(1.0, (pt.Z - zMin) / zSpan));
                var tangent = evalCurve.TangentAt(t);

                double heightFromSlope = nominalHeight;
                if (tangent.Unitize())
                {
                    double horizontalComponent = Math.Sqrt(tangent.X * tangent.X + tangent.Y * tangent.Y);
                    if (horizontalComponent > MinSafeLayerHeight)
                    {
                        double normalZ = tangent.Z;
                        heightFromSlope = maxProfileStep * Math.Abs(normalZ) / horizontalComponent;
                    }
                }

                // Applies the maximum of safeMinHeight last, so the minimum wins if it exceeds
                // nominalHeight.
                double clampedH = Math.Max(safeMinHeight, Math.Min(nominalHeight, heightFromSlope));
                var result = (nZ, clampedH, tangent);
                sampleCache[t] = result;
                return result;
            }

            // Upper bound on the number of refined samples
            const int MaxRefinedSegments = 50000;

            // Declared before Bisect so the local function can append to it. It is assigned before
            // the first Bisect call.
            List<double> refinedParams;

            // Bisect a segment while its height delta, height sagitta or tangent angle is too large
            void Bisect(double t0, double t1, int depth)
            {
                // Once the cap is reached, later calls append t1 without evaluating or splitting,
                // so the list can grow a little past 50000 while pending intervals unwind.
                if (refinedParams.Count >= MaxRefinedSegments)
                {
                    refinedParams.Add(t1);
                    return;
                }

                var sample0 = EvaluateSample(t0);
                var sample1 = EvaluateSample(t1);
                double tMid = 0.5 * (t0 + t1);
                var sampleMid = EvaluateSample(tMid);

                // Pure height delta is delta(nZ) mapped back to world units: delta(nZ) * zSpan
                double heightDelta = Math.Abs(sample1.nZ - sample0.nZ) * zSpan;

                // Clamped Output Height of the segment (stable across subdivisions)
                double segClampedH = Math.Max(safeMinHeight, Math.Min(sample0.clampedH, Math.Min(sampleMid.clampedH, sample1.clampedH)));

                // Chord Sagitta deviation between outputHeights
                double hChord = 0.5 * (sample0.clampedH + sample1.clampedH);
                // Despite the name, this is how far the midpoint height strays from the average of
                // the end heights.
                double curvature = Math.Abs(sampleMid.clampedH - hChord);

                // Safety floor pitch tolerance threshold
                double safetyTol = Math.Max(safeMinHeight * 0.1, nominalHeight * 0.005);

                // Tangent deviation angle limit (2.0 degrees threshold)
                double angle = Vector3d.VectorAngle(sample0.tangent, sample1.tangent);
                double MaxAllowedAngleRad = RhinoMath.ToRadians(2.0);

                // Any one of the three criteria triggers a split, but never deeper than depth 14.
                bool shouldSubdivide = depth < 14 &&
                    (heightDelta > segClampedH * 0.25 ||
                     curvature > safetyTol ||
                     angle > MaxAllowedAngleRad);

                if (shouldSubdivide)
                {
                    Bisect(t0, tMid, depth + 1);
                    Bisect(tMid, t1, depth + 1);
                }
                else
                {
                    refinedParams.Add(t1);
                }
            }

            // Seed segmentation parameters; adaptive bisection refines each seed interval.
            double[] seedParameters = evalCurve.DivideByCount(samples - 1, true);
            // Same even-domain fallback as FromCurve when DivideByCount fails.
            if (seedParameters == null)
            {
                GlobalDebugger.LogLimited("[layerheigthgen]", "DivideByCount returned null for overlap mode. Using fallback.");
                seedParameters = new double[samples];
                double startParam = evalCurve.Domain.Min;
                double stepParam = evalCurve.Domain.Length / (samples - 1);
                for (int i = 0; i < samples; i++) seedParameters[i] = startParam + i * stepParam;
            }

            refinedParams = new List<double>(seedParameters.Length * 2) { seedParameters[0] };
            for (int i = 1; i < seedParameters.Length; i++)
            {
                Bisect(seedParameters[i - 1], seedParameters[i], 0);
            }

            int adaptiveSampleCount = refinedParams.Count;

            // Build normalized output points (nT, clampedLayerHeight) and sort
            var sortedOut = new List<(double nZ, double clampedH)>(refinedParams.Count);
            int clampCount = 0;
            double minH = double.MaxValue;
            double maxH = double.MinValue;

            foreach (var t in refinedParams)
            {
                var s = EvaluateSample(t);
                // Counts samples sitting at the minimum height, for the summary log only.
                if (s.clampedH <= safeMinHeight + 1e-12) clampCount++;
                if (s.clampedH < minH) minH = s.clampedH;
                if (s.clampedH > maxH) maxH = s.clampedH;

                sortedOut.Add((s.nZ, s.clampedH));
            }
            // Parameter order follows Z only on monotone profiles, so sorting by nZ guarantees the
            // ascending x values the spline needs.
            sortedOut.Sort((a, b) => a.nZ.CompareTo(b.nZ));

            // Deduplicate normalized Z positions while preserving unique dependent values
            var x = new List<double>(samples + 2);
            var y = new List<double>(samples + 2);

            foreach (var p in sortedOut)
            {
                // Positions within 1e-9 of each other merge into one. The smaller height is kept,
                // so a merged point never exceeds any of its samples.
                if (x.Count == 0 || Math.Abs(p.nZ - x[x.Count - 1]) > MinSafeLayerHeight)
                {
                    x.Add(p.nZ);
                    y.Add(p.clampedH);
                }
                else
                {
                    // Join height values if coordinates overlap (take safe minimum bound)
                    y[y.Count - 1] = Math.Min(y[y.Count - 1], p.clampedH);
                }
            }

            if (x.Count == 0)
                return CreateConstant(safeMinHeight);

            // Ensure monotonic spline spans the entire [0, 1] normalized parameter space safely
            if (x[0] > MinSafeLayerHeight)
            {
                x.Insert(0, 0.0);
                y.Insert(0, y[0]);
            }
            else
            {
                x[0] = 0.0;
            }

            int last = x.Count - 1;
            // Pads or snaps the top the same way, so the spline ends exactly at 1.
            if (x[last] < 1.0 - 1e-9)
            {
                x.Add(1.0);
                y.Add(y[last]);
            }
            else
            {
                x[last] = 1.0;
            }

            if (x.Count == 1) // Only one distinct position
            {
                x.Add(1.0);
                y.Add(y[0]);
            }

            GlobalDebugger.LogLimited("[layerheigthgen-overlap-summary]", $"{modeName} field: seedSamples={seedParameters.Length}, adaptiveSamples={adaptiveSampleCount}, uniqueHeights={x.Count}, zSpan={zSpan:F4}, " +
                $"heightRange=[{minH:F4},{maxH:F4}], minHeightClamps={clampCount}, " +
                $"maxProfileStep={maxProfileStep:F4}.");

            var spline = new MonotoneHermite(x, y);
            return new FdmLayerHeightField(spline);
        }

        /// <summary>
        /// Checks only that minOverlap is finite; both callers clamp it to [0,1] themselves.
        /// </summary>
        private static void ValidateCurveOverlapInputs(Curve curve, double nominalHeight, double extrusionWidth, double minOverlap)
        {
            if (curve == null || !curve.IsValid)
                throw new ArgumentException("Invalid curve for overlap-based adaptive layer heights.");
            if (!RhinoMath.IsValidDouble(nominalHeight) || nominalHeight <= 0.0)
                throw new ArgumentException("Nominal Height must be greater than zero.");
            if (!RhinoMath.IsValidDouble(extrusionWidth) || extrusionWidth <= 0.0)
                throw new ArgumentException("Extrusion Width must be greater than zero.");
            if (!RhinoMath.IsValidDouble(minOverlap))
                throw new ArgumentException("Min Overlap must be a valid fraction from 0 to 1.");
        }

        /// <summary>
        /// Runs only when the "[vase-pitch-math]" flag is enabled. prefix[i] counts layers from the
        /// bottom to boundary i, adding the slice's Z extent divided by the field height at its
        /// midpoint; for example, a 2-unit slice at height 0.2 adds 10. It then compares curve
        /// points exactly one layer apart at 257 evenly spaced phases and logs their average and
        /// maximum chord and the longest arc against the requested distance.
        /// </summary>
        private static void LogCurveDistanceVerification(Curve curve, IReadOnlyList<double> parameters, IReadOnlyList<double> normalizedZ, FdmLayerHeightField field, double zSpan, double requestedDistance, int minHeightClampCount)
        {
            if (!GlobalDebugger.IsFlagEnabled("[vase-pitch-math]")) return;

            int samples = normalizedZ.Count;
            var prefix = new double[samples];
            for (int i = 1; i < samples; i++)
            {
                double a = normalizedZ[i - 1];
                double b = normalizedZ[i];
                double m = Math.Max(MinSafeLayerHeight, field.Evaluate(0.5 * (a + b)));
                prefix[i] = prefix[i - 1] + zSpan * (b - a) / m;
            }

            // At least one full layer is needed to pair a phase with the phase one layer above it.
            if (prefix[prefix.Length - 1] < 1.0) return; // Cannot verify full layer distances

            // Turn-chord verification uses spatial turn consistency
            double maxTurnChord = 0.0;
            double maxTurnArc = 0.0;
            double sumTurnChords = 0.0;
            int turnChordSamples = 0;

            // Restricts start phases so that a0 + 1 never exceeds the total layer count.
            double phaseSpan = prefix[prefix.Length - 1] - 1.0;
            const int checks = 256;

            for (int i = 0; i <= checks; i++)
            {
                double a0 = phaseSpan * i / checks;
                if (!TryInterpolateParameterAtPhase(prefix, parameters, a0, out double p0) ||
                    !TryInterpolateParameterAtPhase(prefix, parameters, a0 + 1.0, out double p1)) continue;

                var pt0 = curve.PointAt(p0);
                var pt1 = curve.PointAt(p1);
                double turnChord = pt0.DistanceTo(pt1);
                double turnArc = curve.GetLength(new Interval(Math.Min(p0, p1), Math.Max(p0, p1)));

                maxTurnChord = Math.Max(maxTurnChord, turnChord);
                maxTurnArc = Math.Max(maxTurnArc, turnArc);
                sumTurnChords += turnChord;
                turnChordSamples++;
            }

            if (turnChordSamples == 0) return;

            GlobalDebugger.LogLimited("vase-pitch-math-curve-distance-field", $"[vase-pitch-math] [curve-distance-field] requested={requestedDistance:F6}, " +
                $"turnChord=[avg={sumTurnChords / turnChordSamples:F6},max={maxTurnChord:F6}], maxTurnArc={maxTurnArc:F6}, " +
                $"probes={turnChordSamples}, minHeightClamps={minHeightClampCount}.", 40, false);
        }

        /// <summary>
        /// Maps a layer phase to a curve parameter by linear interpolation between the bracketing
        /// entries of the ascending phase array. For example, phases [0,2,5], parameters [0,1,2]
        /// and target 3.5 give t = 0.5 between indices 1 and 2, which is 1.5. Targets outside the
        /// phase range return false.
        /// </summary>
        private static bool TryInterpolateParameterAtPhase(double[] phase, IReadOnlyList<double> parameters, double target, out double parameter)
        {
            parameter = 0.0;
            int exact = Array.BinarySearch(phase, target);
            if (exact >= 0)
            {
                parameter = parameters[exact];
                return true;
            }
            int upper = ~exact;
            // Zero means the target lies below the first phase, and phase.Length means above the
            // last; neither can be interpolated.
            if (upper <= 0 || upper >= phase.Length) return false;
            int lower = upper - 1;
            double span = phase[upper] - phase[lower];
            double t = span > 1e-16 ? (target - phase[lower]) / span : 0.0;
            parameter = parameters[lower] * (1.0 - t) + parameters[upper] * t;
            return true;
        }

        /// <summary>
        /// Step function with n values on n+1 strictly increasing boundaries; the constructor
        /// rejects any other layout and floors values at MinSafeLayerHeight.
        /// </summary>
        private sealed class PiecewiseConstant
        {
            private readonly double[] _boundaries;
            private readonly double[] _values;

            public PiecewiseConstant(IReadOnlyList<double> boundaries, IReadOnlyList<double> values)
            {
                if (boundaries == null || values == null || boundaries.Count != values.Count + 1 || values.Count == 0)
                {
                    throw new ArgumentException("PiecewiseConstant requires one more boundary than interval values.");
                }

                _boundaries = boundaries.ToArray();
                _values = values.Select(v => Math.Max(MinSafeLayerHeight, v)).ToArray();
                for (int i = 1; i < _boundaries.Length; i++)
                {
                    if (_boundaries[i] <= _boundaries[i - 1])
                    {
                        throw new ArgumentException("PiecewiseConstant boundaries must be strictly increasing.");
                    }
                }
            }

            public double Evaluate(double x)
            {
                // Values outside the boundaries take the first or last interval's value.
                if (x <= _boundaries[0]) return _values[0];
                if (x >= _boundaries[_boundaries.Length - 1]) return _values[_values.Length - 1];

                int exactBoundary = Array.BinarySearch(_boundaries, x);
                if (exactBoundary >= 0)
                {
                    // A shared boundary starts the upper interval except at the top Z boundary.
                    return _values[Math.Min(exactBoundary, _values.Length - 1)];
                }

                // The complement of a missed search is the index of the first boundary above x.
                // The interval to its left holds x; for example, boundaries [0,0.5,1] with x = 0.3
                // give index 1 and therefore value 0.
                int upperBoundary = ~exactBoundary;
                return _values[Math.Max(0, upperBoundary - 1)];
            }
        }

        /// <summary>
        /// Cubic Hermite interpolation through sorted samples. Interior slopes are 0 where
        /// neighbouring secants differ in sign or one is zero, and otherwise a weighted harmonic
        /// mean of the two secants. The end slopes copy the adjacent secant.
        /// </summary>
        private sealed class MonotoneHermite
        {
            private readonly double[] _x;
            private readonly double[] _y;
            private readonly double[] _m;

            public MonotoneHermite(IReadOnlyList<double> x, IReadOnlyList<double> y)
            {
                if (x == null || y == null || x.Count != y.Count || x.Count < 2)
                    throw new ArgumentException("MonotoneHermite requires at least two samples.");

                int count = x.Count;
                _x = x.ToArray();
                _y = y.Select(v => Math.Max(MinSafeLayerHeight, v)).ToArray();

                var h = new double[count - 1];
                var d = new double[count - 1];
                _m = new double[count];

                for (int i = 0; i < count - 1; i++)
                {
                    // The floor avoids division by zero if two x values coincide. Callers still
                    // need strictly increasing x for the binary search in Evaluate.
                    h[i] = Math.Max(MinSafeLayerHeight, _x[i + 1] - _x[i]);
                    d[i] = (_y[i + 1] - _y[i]) / h[i];
                }

                if (count == 2)
                {
                    // With both slopes equal to the single secant, the Hermite curve reduces to
                    // the straight line between the two samples.
                    _m[0] = d[0];
                    _m[1] = d[0];
                }
                else
                {
                    for (int i = 1; i < count - 1; i++)
                    {
                        if (d[i - 1] * d[i] <= 0.0)
                        {
                            _m[i] = 0.0;
                        }
                        else
                        {
                            double w1 = 2.0 * h[i] + h[i - 1];
                            double w2 = h[i] + 2.0 * h[i - 1];
                            // For example, equal spacing with secants 1 and 3 gives w1 = w2 = 3
                            // and a slope of 6/(3+1) = 1.5, closer to the smaller secant than the
                            // arithmetic mean of 2.
                            _m[i] = (w1 + w2) / (w1 / d[i - 1] + w2 / d[i]);
                        }
                    }

                    _m[0] = d[0];
                    _m[count - 1] = d[count - 2];
                }
            }

            public double Evaluate(double x)
            {
                // Inputs outside the sample range hold the end values rather than extrapolating.
                if (x <= _x[0]) return _y[0];
                if (x >= _x[_x.Length - 1]) return _y[_y.Length - 1];

                int index = Array.BinarySearch(_x, x);
                if (index >= 0) return _y[index];

                // The complement of a missed search points at the first larger sample, so
                // subtracting one selects the left end of the bracketing interval. The clamps
                // below keep it a valid interval start.
                index = (~index) - 1;
                if (index < 0) index = 0;
                if (index > _x.Length - 2) index = _x.Length - 2;

                double dx = _x[index + 1] - _x[index];
                if (dx <= 0.0) dx = MinSafeLayerHeight;

                double t = (x - _x[index]) / dx;
                double t2 = t * t;
                double t3 = t2 * t;

                // Standard cubic Hermite basis on local t in (0,1); tangents are scaled by dx
                // because they are stored per unit of x.
                double h00 = 2.0 * t3 - 3.0 * t2 + 1.0;
                double h10 = t3 - 2.0 * t2 + t;
                double h01 = -2.0 * t3 + 3.0 * t2;
                double h11 = t3 - t2;

                double val = h00 * _y[index] + h10 * dx * _m[index] + h01 * _y[index + 1] + h11 * dx * _m[index + 1];
                return Math.Max(MinSafeLayerHeight, val);
            }
        }

        /// <summary>
        /// Meshes the Brep, cuts it with evenly spaced horizontal planes, and scores each slice
        /// from surface normals found near the midpoints of the cut segments: 1 - |normal.Z| is 1
        /// on vertical walls and 0 on flat faces. It then maps the scores to heights the same way
        /// FromCurve does, but places each sample at its true normalized Z.
        /// </summary>
        public static FdmLayerHeightField FromBrep(Brep brep, double minHeight, double maxHeight, bool normalize = false, int samples = 100)
        {
            if (brep == null || !brep.IsValid) throw new ArgumentException("Invalid Brep for adaptive layer heights.");
            // At least five slices are used.
            if (samples < 5) samples = 5;

            var bbox = brep.GetBoundingBox(true);
            if (!bbox.IsValid) throw new Exception("Failed to compute bounding box.");

            double zMin = bbox.Min.Z;
            double zMax = bbox.Max.Z;
            double zRange = zMax - zMin;
            // A flat part returns minHeight as given, without the 1e-9 floor.
            if (zRange <= 1e-6) return CreateConstant(minHeight);

            var meshingParams = MeshingParameters.FastRenderMesh;
            meshingParams.SimplePlanes = false;
            var meshes = Mesh.CreateFromBrep(brep, meshingParams);
            if (meshes == null || meshes.Length == 0) throw new Exception("Failed to mesh Brep for analysis.");

            var combinedMesh = new Mesh();
            // Merges all meshes into one, so slicing and closest-point queries see the whole part.
            foreach (var m in meshes) combinedMesh.Append(m);
            if (!combinedMesh.IsValid) throw new Exception("Generated analysis mesh is invalid.");

            var x = new List<double>(samples);
            var y = new List<double>(samples);
            var values = new double[samples];
            double minVal = double.MaxValue;
            double maxVal = double.MinValue;

            for (int i = 0; i < samples; i++)
            {
                double nZ = (double)i / (samples - 1);
                double z = zMin + nZ * zRange;
                // Only the plane's Z and normal matter for the section; the origin's X and Y do
                // not change the result.
                var plane = new Plane(new Point3d(0, 0, z), Vector3d.ZAxis);
                var xsecs = Intersection.MeshPlane(combinedMesh, plane);

                // Slices with no usable section keep a score of 1.
                double val = 1.0;
                if (xsecs != null && xsecs.Length > 0)
                {
                    var slopes = new List<double>();
                    foreach (var xsec in xsecs)
                    {
                        if (!xsec.IsValid || xsec.Length < 1e-6) continue;
                        int segs = xsec.SegmentCount;
                        for (int j = 0; j < segs; j++)
                        {
                            var seg = xsec.SegmentAt(j);
                            var mid = seg.PointAt(0.5);
                            // The 0.1 distance limit makes the query return null when no mesh
                            // point lies that close, and such segments are skipped.
                            var closest = combinedMesh.ClosestMeshPoint(mid, 0.1);
                            if (closest != null)
                            {
                                var normal = combinedMesh.NormalAt(closest);
                                if (normal.Unitize())
                                {
                                    double slope = Math.Abs(normal.Z);
                                    // For example, a wall tilted 45° has |normal.Z| ≈ 0.71, which
                                    // scores about 0.29.
                                    slopes.Add(1.0 - slope);
                                }
                            }
                        }
                    }

                    if (slopes.Count > 0)
                    {
                        slopes.Sort();
                        // Picks the entry 10% into the ascending list; for example, with 20 scores
                        // it takes the third smallest. Each slice is therefore driven by one of
                        // its flatter segments.
                        int p90Index = (int)(slopes.Count * 0.1);
                        val = slopes[Math.Min(p90Index, slopes.Count - 1)];
                    }
                }

                values[i] = val;
                if (val < minVal) minVal = val;
                if (val > maxVal) maxVal = val;
            }

            double valRange = maxVal - minVal;

            // Same normalized or clamped mapping as FromCurve. A constant score with normalize set
            // gives maxHeight everywhere.
            for (int i = 0; i < samples; i++)
            {
                double nZ = (double)i / (samples - 1);
                double rawVal = values[i];
                
                double effectiveHeight;
                if (normalize)
                {
                    if (valRange < MinSafeLayerHeight)
                    {
                        effectiveHeight = maxHeight;
                    }
                    else
                    {
                        double normalizedVal = (rawVal - minVal) / valRange;
                        effectiveHeight = minHeight + (maxHeight - minHeight) * normalizedVal;
                    }
                }
                else
                {
                    effectiveHeight = minHeight + (maxHeight - minHeight) * Math.Max(0, Math.Min(1, rawVal));
                }

                x.Add(nZ);
                y.Add(effectiveHeight);
            }

            var spline = new MonotoneHermite(x, y);
            return new FdmLayerHeightField(spline);
        }

        /// <summary>
        /// Uses the caller's positions, clamped to [0,1], only when the count of finite entries
        /// exactly matches valueCount; for example, a NaN in the list makes it fall back. The
        /// fallback spaces positions evenly, so 3 values give 0, 0.5 and 1, and a single value
        /// gives both 0 and 1.
        /// </summary>
        private static List<double> BuildDistributionPositions(IEnumerable<double> distribution, int valueCount)
        {
            var distributionList = distribution?.Where(RhinoMath.IsValidDouble).ToList();
            var positions = new List<double>();

            if (distributionList != null && distributionList.Count == valueCount && distributionList.Count > 0)
            {
                foreach (var value in distributionList)
                    positions.Add(Math.Max(0.0, Math.Min(1.0, value)));
                return positions;
            }

            if (valueCount <= 0)
                return positions;

            if (valueCount == 1)
            {
                positions.Add(0.0);
                positions.Add(1.0);
                return positions;
            }

            for (int i = 0; i < valueCount; i++)
                positions.Add((double)i / (valueCount - 1));

            return positions;
        }
    }
}
