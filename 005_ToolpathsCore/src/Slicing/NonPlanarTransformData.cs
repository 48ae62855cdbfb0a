/*
 * Maps points between two matching stacks of height grids, a base stack and a target stack, band
 * by band at the point's XY. MapInternal finds the pair of neighbouring source layers that bracket
 * the point's Z and places the point at the same fraction of the matching target band. MapForward
 * runs it base-to-target and then adds a refinement offset from GetRefinementDelta, while
 * MapInverse subtracts that offset first and then runs target-to-base. MapPolyline applies either
 * direction point by point. Irregularities come back as MapWarningFlags, which FormatWarning turns
 * into text for the string overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Toolpaths.Core.Slicing;

/// <summary>
/// Stores transformation layers for non-planar slicing.
/// 
/// Supports:
/// - 2-layer transform (legacy)
/// - N multi-layer stack transform
///
/// Each layer contains a bicubic height grid.
/// Mapping is piecewise-linear through the stack (no recursive transform chaining).
/// </summary>
public class NonPlanarTransformData
{
    // --------------------------------------------------
    // STACK LAYERS
    // --------------------------------------------------

    public IReadOnlyList<BicubicGrid> BaseLayers { get; }
    /// <summary>
    /// Must hold the same number of layers as BaseLayers, at least two, with no null entries, or
    /// every mapping returns the input point unchanged.
    /// </summary>
    public IReadOnlyList<BicubicGrid> TargetLayers { get; }

    // --------------------------------------------------
    // Legacy 2-layer access (kept for compatibility)
    // --------------------------------------------------

    public BicubicGrid BaseLower => BaseLayers != null && BaseLayers.Count > 0 ? BaseLayers[0] : null;
    /// <summary>
    /// Upper accessors return the last layer, so with N layers the refinement height range spans
    /// the whole base stack rather than one band.
    /// </summary>
    public BicubicGrid BaseUpper => BaseLayers != null && BaseLayers.Count > 0 ? BaseLayers[^1] : null;

    public BicubicGrid TargetLower => TargetLayers != null && TargetLayers.Count > 0 ? TargetLayers[0] : null;
    public BicubicGrid TargetUpper => TargetLayers != null && TargetLayers.Count > 0 ? TargetLayers[^1] : null;

    /// <summary>
    /// Used only to clamp the XY at which the grids are looked up. The returned point always keeps
    /// the caller's original X and Y.
    /// </summary>
    public BoundingBox XYBounds { get; }
    /// <summary>
    /// Minimum gap enforced between consecutive source layers and the smallest band width used as a
    /// divisor.
    /// </summary>
    public double Epsilon { get; }
    
    /// <summary>
    /// Interpolation mode passed to the height grids (normalized to 0 or 1).
    /// </summary>
    public int InterpolationMode { get; }

    // --------------------------------------------------
    // Refinement
    // --------------------------------------------------

    public Curve RefinementCurve { get; set; }
    /// <summary>
    /// Indexed by the integer part of the refinement curve's parameter, with linear blending
    /// between neighbouring entries.
    /// </summary>
    public System.Collections.Generic.IList<double> RefinementOffsets { get; set; }
    /// <summary>
    /// XY falloff radius around the refinement curve. Zero or negative disables refinement.
    /// </summary>
    public double RefinementDistance { get; set; }

    // --------------------------------------------------
    // Constructors
    // --------------------------------------------------

    /// <summary>
    /// Legacy constructor (2-layer transform).
    /// </summary>
    public NonPlanarTransformData(
        BicubicGrid baseLower,
        BicubicGrid baseUpper,
        BicubicGrid targetLower,
        BicubicGrid targetUpper,
        BoundingBox xyBounds,
        double epsilon,
        int interpolationMode = 1)
        : this(
            new[] { baseLower, baseUpper },
            new[] { targetLower, targetUpper },
            xyBounds,
            epsilon,
            interpolationMode)
    {
    }

    /// <summary>
    /// New constructor (N-layer transform).
    /// </summary>
    public NonPlanarTransformData(
        IReadOnlyList<BicubicGrid> baseLayers,
        IReadOnlyList<BicubicGrid> targetLayers,
        BoundingBox xyBounds,
        double epsilon,
        int interpolationMode = 1)
    {
        // Copies the inputs into new lists so later edits to the caller's lists do not change the
        // stack. A null argument becomes an empty stack, which fails validation in every mapping.
        BaseLayers = (baseLayers ?? Array.Empty<BicubicGrid>()).ToList().AsReadOnly();
        TargetLayers = (targetLayers ?? Array.Empty<BicubicGrid>()).ToList().AsReadOnly();

        XYBounds = xyBounds;
        // Sign is dropped and the value is floored at 1e-12, so −0.01 becomes 0.01 and 0 becomes
        // 1e-12.
        Epsilon = Math.Max(1e-12, Math.Abs(epsilon));
        // Any value other than 0 is stored as 1.
        InterpolationMode = interpolationMode == 0 ? 0 : 1;
    }

    // --------------------------------------------------
    // Forward mapping (BASE → TARGET)
    // --------------------------------------------------

    public Point3d MapForward(Point3d p, out string warning)
    {
        var mapped = MapInternal(p, BaseLayers, TargetLayers, out var warningFlags);

        // Refinement is evaluated at the already mapped point, after the stack mapping.
        var delta = GetRefinementDelta(mapped.X, mapped.Y, mapped.Z);
        mapped.Z += delta;

        warning = FormatWarning(warningFlags);
        return mapped;
    }

    public Point3d MapInverse(Point3d p, out string warning)
    {
        var basePoint = p;
        // Reverses MapForward's order: the refinement offset is removed first, then the target
        // stack is mapped back onto the base stack.
        basePoint.Z -= GetRefinementDelta(p.X, p.Y, p.Z);

        var mapped = MapInternal(basePoint, TargetLayers, BaseLayers, out var warningFlags);
        warning = FormatWarning(warningFlags);
        return mapped;
    }

    /// <summary>
    /// The flag overloads skip string formatting and let MapPolyline collect messages itself.
    /// </summary>
    public Point3d MapForward(Point3d p, out MapWarningFlags warningFlags)
    {
        var mapped = MapInternal(p, BaseLayers, TargetLayers, out warningFlags);
        mapped.Z += GetRefinementDelta(mapped.X, mapped.Y, mapped.Z);
        return mapped;
    }

    public Point3d MapInverse(Point3d p, out MapWarningFlags warningFlags)
    {
        var basePoint = p;
        basePoint.Z -= GetRefinementDelta(p.X, p.Y, p.Z);
        return MapInternal(basePoint, TargetLayers, BaseLayers, out warningFlags);
    }

    public Polyline MapPolyline(Polyline polyline, bool inverse, out List<string> warnings)
    {
        warnings = new List<string>();

        if (polyline == null || polyline.Count == 0)
        {
            return new Polyline();
        }

        // Each distinct message is added once per polyline, compared ignoring case, however many
        // points raise it.
        var seenWarnings = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        var mapped = new Polyline(polyline.Count);

        for (var i = 0; i < polyline.Count; i++)
        {
            var point = polyline[i];
            var transformed = inverse ? MapInverse(point, out MapWarningFlags flags) : MapForward(point, out flags);

            var warningText = FormatWarning(flags);
            if (!string.IsNullOrWhiteSpace(warningText) && seenWarnings.Add(warningText))
            {
                warnings.Add(warningText);
            }

            mapped.Add(transformed);
        }

        if (polyline.IsClosed && mapped.Count > 1)
        {
            // Copies the mapped first point into the last slot so a closed input yields an exactly
            // closed output.
            mapped[mapped.Count - 1] = mapped[0];
        }

        return mapped;
    }

    // --------------------------------------------------
    // Core Stack Mapping
    // --------------------------------------------------

    private Point3d MapInternal(
        Point3d p,
        IReadOnlyList<BicubicGrid> sourceLayers,
        IReadOnlyList<BicubicGrid> targetLayers,
        out MapWarningFlags warningFlags)
    {
        warningFlags = MapWarningFlags.None;

        if (!TryValidateLayerSets(sourceLayers, targetLayers))
        {
            warningFlags = MapWarningFlags.CollapsedBand;
            // Invalid layer sets leave the point unmoved but report CollapsedBand.
            return p;
        }

        var stackCount = sourceLayers.Count;

        var x = p.X;
        var y = p.Y;

        var xyClamped = false;

        // An invalid XYBounds disables clamping, so grids are then sampled at the raw XY.
        if (XYBounds.IsValid)
        {
            if (x < XYBounds.Min.X)
            {
                x = XYBounds.Min.X;
                xyClamped = true;
            }
            else if (x > XYBounds.Max.X)
            {
                x = XYBounds.Max.X;
                xyClamped = true;
            }

            if (y < XYBounds.Min.Y)
            {
                y = XYBounds.Min.Y;
                xyClamped = true;
            }
            else if (y > XYBounds.Max.Y)
            {
                y = XYBounds.Max.Y;
                xyClamped = true;
            }
        }

        if (xyClamped)
        {
            warningFlags |= MapWarningFlags.XYClamped;
        }

        var z = p.Z;

        var previousSourceZ =
            sourceLayers[0].InterpolateZ(x, y, InterpolationMode);

        var previousTargetZ =
            targetLayers[0].InterpolateZ(x, y, InterpolationMode);

        if (z <= previousSourceZ)
        {
            // Points at or on the bottom source layer are returned as they are, with no offset
            // from the bottom target layer.
            return p;
        }

        var lowerIndex = -1;

        var sourceLower = previousSourceZ;
        var sourceUpper = previousSourceZ;

        var targetLower = previousTargetZ;
        var targetUpper = previousTargetZ;

        // The loop always visits every layer, even after the band is found, so previousSourceZ
        // ends as the adjusted top layer used by the above-stack check.
        for (var i = 1; i < stackCount; i++)
        {
            var currentSourceZ =
                sourceLayers[i].InterpolateZ(x, y, InterpolationMode);

            var currentTargetZ =
                targetLayers[i].InterpolateZ(x, y, InterpolationMode);

            var minimumSourceZ = previousSourceZ + Epsilon;

            // Forces strictly rising source heights. For example, layers at 0, 5, 3 with Epsilon
            // 0.001 become 0, 5, 5.001 and both flags are set.
            if (currentSourceZ < minimumSourceZ)
            {
                currentSourceZ = minimumSourceZ;
                warningFlags |= MapWarningFlags.CollapsedBand;
                warningFlags |= MapWarningFlags.MonotonicAdjusted;
            }

            // Only the first layer lying above z selects the band. Later layers do not overwrite
            // it.
            if (lowerIndex < 0 && z < currentSourceZ)
            {
                lowerIndex = i - 1;

                sourceLower = previousSourceZ;
                sourceUpper = currentSourceZ;

                targetLower = previousTargetZ;
                targetUpper = currentTargetZ;
            }

            previousSourceZ = currentSourceZ;
            previousTargetZ = currentTargetZ;
        }

        if (z >= previousSourceZ)
        {
            // Above the top source layer, the point is shifted by the top-layer difference instead
            // of interpolated. For example, a source top of 20 and a target top of 26 move z = 25
            // to 31.
            var extrapolatedDelta =
                previousTargetZ - previousSourceZ;

            warningFlags |= MapWarningFlags.AboveClamp;

            return new Point3d(p.X, p.Y, p.Z + extrapolatedDelta);
        }

        if (lowerIndex < 0)
        {
            return p;
        }

        var baseLowerZ = sourceLower;
        var baseUpperZ = sourceUpper;

        var interval = baseUpperZ - baseLowerZ;

        // Keeps the divisor at least Epsilon so a degenerate band cannot divide by zero.
        if (interval <= Epsilon)
        {
            interval = Epsilon;

            baseUpperZ = baseLowerZ + interval;

            warningFlags |= MapWarningFlags.CollapsedBand;
            warningFlags |= MapWarningFlags.MonotonicAdjusted;
        }

        // Worked case: source band 10..20, target band 12..30, z = 15 gives t = 0.5 and an output
        // Z of 21.
        var intervalT =
            (z - baseLowerZ) / interval;

        if (intervalT < 0.0) intervalT = 0.0;
        else if (intervalT > 1.0) intervalT = 1.0;

        var mappedZ =
            targetLower + intervalT * (targetUpper - targetLower);

        var outputZ = mappedZ;

        return new Point3d(p.X, p.Y, outputZ);
    }

    private static bool TryValidateLayerSets(
        IReadOnlyList<BicubicGrid> sourceLayers,
        IReadOnlyList<BicubicGrid> targetLayers)
    {
        if (sourceLayers == null || targetLayers == null)
        {
            return false;
        }

        if (sourceLayers.Count < 2 ||
            targetLayers.Count < 2 ||
            sourceLayers.Count != targetLayers.Count)
        {
            return false;
        }

        for (var i = 0; i < sourceLayers.Count; i++)
        {
            if (sourceLayers[i] == null || targetLayers[i] == null)
            {
                return false;
            }
        }

        return true;
    }

    // --------------------------------------------------
    // Utils
    // --------------------------------------------------

    private static string FormatWarning(MapWarningFlags flags)
    {
        if (flags == MapWarningFlags.None)
        {
            // Returns null rather than an empty string, which MapPolyline treats as no warning.
            return null;
        }

        var messages = new List<string>(3);

        if ((flags & MapWarningFlags.XYClamped) != 0)
        {
            messages.Add("XY sample point was outside transform bounds and was clamped.");
        }

        // CollapsedBand and MonotonicAdjusted share one message, so a point raising both reports
        // it once.
        if ((flags & MapWarningFlags.MonotonicAdjusted) != 0 ||
            (flags & MapWarningFlags.CollapsedBand) != 0)
        {
            messages.Add("Source stack contained collapsed/reversed bands; minimal monotonic spacing was enforced.");
        }

        if ((flags & MapWarningFlags.AboveClamp) != 0)
        {
            messages.Add("Point was above the upper clamp; full-strength morph was applied.");
        }

        // Flags outside the three checked groups produce no text and also return null.
        if (messages.Count == 0)
        {
            return null;
        }

        // Messages always appear in the order XY, band, above, joined by single spaces.
        return string.Join(" ", messages);
    }

    private double GetRefinementDelta(double x, double y, double z)
    {
        if (RefinementCurve == null || RefinementOffsets == null || RefinementOffsets.Count == 0 || RefinementDistance <= 0.0)
            return 0.0;

        // Distance is taken in 3D from (x, y, 0) to the curve, so a curve lying off the XY plane
        // adds its height to the distance.
        var pt = new Point3d(x, y, 0.0);
        if (!RefinementCurve.ClosestPoint(pt, out var t))
            return 0.0;

        var closest = RefinementCurve.PointAt(t);
        var dist = pt.DistanceTo(closest);
        if (dist >= RefinementDistance)
            return 0.0;

        // Smoothstep falloff in XY. For example, dist 2.5 with radius 10 gives 0.75, then 0.75²·(3
        // − 1.5) = 0.84375.
        double falloff = 1.0 - (dist / RefinementDistance);
        falloff = Math.Max(0.0, Math.Min(1.0, falloff));
        falloff = falloff * falloff * (3.0 - 2.0 * falloff); // Smoothstep

        // Height is normalised between the first and last base layers at this XY, with the range
        // floored at 1e-6.
        var zLow = BaseLower.InterpolateZ(x, y, InterpolationMode);
        var zHigh = BaseUpper.InterpolateZ(x, y, InterpolationMode);
        var zRange = Math.Max(zHigh - zLow, 1e-6);
        var zNorm = (z - zLow) / zRange;
        zNorm = Math.Max(0.0, Math.Min(1.0, zNorm));

        double zFalloff = 0.0;
        // Only the top third of the stack receives refinement, ramping quadratically from 0 at
        // 0.66 to 1 at the top. For example, zNorm 0.83 gives (0.17/0.34)² = 0.25.
        if (zNorm > 0.66)
        {
            double zFalloffRaw = (zNorm - 0.66) / 0.34;
            zFalloff = zFalloffRaw * zFalloffRaw;
        }
        
        int count = RefinementOffsets.Count;
        if (count == 1)
            return RefinementOffsets[0] * falloff * zFalloff;

        // The curve parameter acts as a fractional index and is clamped to the ends. For example,
        // offsets [0, 2, 4] with t = 1.25 give 2.5, and with t = 3.7 they give 4.
        int i0 = (int)Math.Floor(t);
        double frac = t - i0;
        if (i0 < 0) { i0 = 0; frac = 0.0; }
        if (i0 >= count - 1) { i0 = count - 2; frac = 1.0; }

        var o0 = RefinementOffsets[i0];
        var o1 = RefinementOffsets[i0 + 1];
        var offset = o0 + frac * (o1 - o0);

        return offset * falloff * zFalloff;
    }
}
