/*
 * Routes an infill request to the generator for its mode and returns that generator's
 * FdmInfillGenerationResult unchanged. The single-curve overload checks for null, wraps the curve
 * in a one-element array and forwards it with no start point. The list overload first turns
 * Spiral_Obsolete into Spiral and then switches on the mode. Only the Monotonic pair receives the
 * clipped-lines flag, only the Gyroid pair the pattern height, and Spiral gets neither the
 * direction nor the mode.
 */
using Rhino.Geometry;

namespace Toolpaths.Core.Infill;

/// <summary>
/// Facade for generating FDM infill paths for planar cap regions.
/// </summary>
public static class FdmInfillGenerator
{
    /// <summary>
    /// Generates infill for a single planar region.
    /// </summary>
    public static FdmInfillGenerationResult Generate(
        Curve region,
        Vector3d direction,
        double lineWidth,
        double minLength,
        double tolerance,
        FdmInfillMode mode,
        double? patternZ = null,
        bool includeClippedLines = true)
    {
        // A null region becomes a failure result here instead of reaching the list overload.
        if (region is null)
        {
            return FdmInfillGenerationResult.Failure("Region curve must not be null.");
        }

        return Generate(new[] { region }, direction, lineWidth, minLength, tolerance, mode, null, patternZ, includeClippedLines);
    }

    /// <summary>
    /// Generates infill for one or more planar regions.
    /// </summary>
    public static FdmInfillGenerationResult Generate(
        IReadOnlyList<Curve> regions,
        Vector3d direction,
        double lineWidth,
        double minLength,
        double tolerance,
        FdmInfillMode mode,
        Point3d? startPoint = null,
        double? patternZ = null,
        bool includeClippedLines = true)
    {
        if (mode == FdmInfillMode.Spiral_Obsolete)
        {
            mode = FdmInfillMode.Spiral;
        }

        switch (mode)
        {
            case FdmInfillMode.Monotonic:
            case FdmInfillMode.MonotonicConnected:
                return MonotonicInfillGenerator.Generate(regions, direction, lineWidth, minLength, tolerance, mode, startPoint, includeClippedLines);
            case FdmInfillMode.Gyroid:
            case FdmInfillMode.GyroidConnected:
                return GyroidInfillGenerator.Generate(regions, direction, lineWidth, minLength, tolerance, mode, startPoint, patternZ);
            case FdmInfillMode.Spiral:
                return SingleSpiralInfill.Generate(regions, lineWidth, minLength, tolerance, startPoint, false, null);
            // Any mode value not matched above comes back as a failure result naming that value,
            // not as an exception.
            default:
                return FdmInfillGenerationResult.Failure($"Unsupported infill mode: {mode}");
        }
    }
}
