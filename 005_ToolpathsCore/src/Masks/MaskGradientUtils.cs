namespace Toolpaths.Core.Masks;

/// <summary>
/// Utility functions for mask gradient computation.
/// </summary>
public static class MaskGradientUtils
{
    /// <summary>
    /// Gradient curve types for controlling the shape of height transitions.
    /// </summary>
    public enum GradientCurve
    {
        Linear = 0,
        Smooth = 1,
        Exponential = 2,
        Logarithmic = 3
    }

    /// <summary>
    /// Wrap mode for gradient coordinates outside the 0-1 range.
    /// </summary>
    public enum GradientWrapMode
    {
        Repeat = 0,
        Mirror = 1,
        Clamp = 2
    }

    /// <summary>
    /// Applies the specified wrap mode to a value.
    /// </summary>
    public static double ApplyWrap(double value, GradientWrapMode mode) => mode switch
    {
        GradientWrapMode.Repeat => value - Math.Floor(value),
        GradientWrapMode.Mirror => MirrorWrap(value),
        GradientWrapMode.Clamp => Math.Max(0, Math.Min(1, value)),
        _ => value - Math.Floor(value)
    };

    /// <summary>
    /// Applies mirror wrap to a value.
    /// </summary>
    private static double MirrorWrap(double value)
    {
        // The remainder operator in C# keeps the sign of its operand, so a negative remainder is
        // moved into [0, 2). For example, -0.3 becomes 1.7, which mirrors to 0.3.
        double mod = value % 2.0;
        if (mod < 0) mod += 2.0;
        return mod <= 1.0 ? mod : 2.0 - mod;
    }

    /// <summary>
    /// Evaluates a gradient curve at a normalized position (0 to 1).
    /// </summary>
    public static double EvaluateCurve(double value, GradientCurve curveType)
    {
        // The input is clamped first, so every curve maps [0,1] onto itself and inputs outside
        // that range give the end values.
        value = Math.Max(0, Math.Min(1, value));
        return curveType switch
        {
            GradientCurve.Linear => value,
            GradientCurve.Smooth => value * value * (3.0 - 2.0 * value),
            GradientCurve.Exponential => Math.Pow(value, 3.0),
            GradientCurve.Logarithmic => LogCurve(value),
            _ => value
        };
    }

    /// <summary>
    /// Logarithmic curve implementation.
    /// </summary>
    private static double LogCurve(double value)
    {
        // The floor keeps the logarithm's argument strictly above 1; at 0 the curve returns about
        // 0.0004 rather than exactly 0. At 1 it returns log10(10) = 1.
        double clampedValue = Math.Max(0.0001, value);
        return Math.Log(1.0 + 9.0 * clampedValue) / Math.Log(10.0);
    }

    /// <summary>
    /// Remaps a value from 0-1 range to the specified domain.
    /// </summary>
    public static double RemapDomain(double value, double domainMin, double domainMax)
    {
        // The value is not clamped, so inputs outside 0 to 1 extrapolate beyond the domain; a min
        // greater than the max reverses the direction.
        return domainMin + (domainMax - domainMin) * value;
    }
}
