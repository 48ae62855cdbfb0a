using System.Collections.ObjectModel;

namespace Toolpaths.Core.Infill;

/// <summary>
/// Decomposes a uniformly spaced stack of ordered wall centerline offsets into the
/// contour spacing between adjacent walls plus the offset the infill
/// boundary must keep from the innermost centerline.
/// </summary>
public sealed class SpiralWallOffsetPlan
{
    private SpiralWallOffsetPlan(
        IReadOnlyList<double> centerlineOffsets,
        double contourSpacing,
        double infillRegionOffset)
    {
        CenterlineOffsets = centerlineOffsets;
        ContourSpacing = contourSpacing;
        InfillRegionOffset = infillRegionOffset;
    }

    /// <summary>
    /// Wall centerline offsets ordered from outermost to innermost.
    /// </summary>
    public IReadOnlyList<double> CenterlineOffsets { get; }

    /// <summary>
    /// Positive center-to-center spacing between adjacent concentric wall contours.
    /// </summary>
    public double ContourSpacing { get; }

    /// <summary>
    /// Offset of the infill boundary, half a line width inside the innermost wall centerline.
    /// </summary>
    public double InfillRegionOffset { get; }

    /// <summary>
    /// Creates a spacing plan when the supplied wall centerline offsets are finite
    /// and uniformly spaced once ordered from outermost to innermost.
    /// </summary>
    /// <param name="centerlineOffsets">Wall centerline offsets.</param>
    /// <param name="lineWidth">Nominal extrusion width of every wall.</param>
    /// <param name="tolerance">Absolute model-space tolerance for comparisons.</param>
    /// <param name="plan">Computed spacing plan when successful.</param>
    /// <param name="error">User-facing explanation when creation fails.</param>
    public static bool TryCreate(
        IReadOnlyList<double>? centerlineOffsets,
        double lineWidth,
        double tolerance,
        out SpiralWallOffsetPlan? plan,
        out string error)
    {
        plan = null;
        error = string.Empty;

        // NaN fails every comparison, so it is checked explicitly along with infinity.
        if (lineWidth <= 0d || double.IsNaN(lineWidth) || double.IsInfinity(lineWidth))
        {
            error = "Line width must be greater than zero.";
            return false;
        }

        // A null list is treated as empty; sorting puts the outermost (largest) offset first
        // whatever the input order.
        var offsets = (centerlineOffsets ?? Array.Empty<double>())
            .OrderByDescending(offset => offset)
            .ToList();

        if (offsets.Any(offset => double.IsNaN(offset) || double.IsInfinity(offset)))
        {
            error = "Wall offsets must be finite numbers.";
            return false;
        }

        if (offsets.Count == 0)
        {
            // With no walls, the spacing falls back to the line width and the infill boundary sits
            // on the zero offset.
            plan = new SpiralWallOffsetPlan(Array.Empty<double>(), Math.Abs(lineWidth), 0d);
            return true;
        }

        var spacing = Math.Abs(lineWidth);
        if (offsets.Count >= 2)
        {
            // Offsets are sorted descending, so the first gap is non-negative; a gap within
            // tolerance means duplicate offsets. Example: 0, -0.4, -0.8 gives spacing 0.4.
            spacing = offsets[0] - offsets[1];
            // The tolerance never drops below 1e-9 and grows with the spacing, so large spacings
            // are not rejected for rounding noise.
            var absoluteTolerance = Math.Max(Math.Max(tolerance, 1e-9), spacing * 1e-6);
            if (spacing <= absoluteTolerance)
            {
                error = "Spiral wall offsets must be distinct and uniformly spaced.";
                return false;
            }

            // Every later gap must match the first within the same tolerance; one odd gap fails
            // the whole set.
            for (var index = 2; index < offsets.Count; index++)
            {
                var actual = offsets[index - 1] - offsets[index];
                if (Math.Abs(actual - spacing) > absoluteTolerance)
                {
                    error = "Spiral wall offsets must be uniformly spaced.";
                    return false;
                }
            }
        }

        var innerOffset = offsets[^1];
        // Example: innermost offset -0.8 and line width 0.4 give an infill boundary at -1.0, half
        // a width inside the last wall centerline.
        var regionOffset = innerOffset - 0.5d * Math.Abs(lineWidth);
        plan = new SpiralWallOffsetPlan(
            new ReadOnlyCollection<double>(offsets),
            spacing,
            regionOffset);
        return true;
    }
}
