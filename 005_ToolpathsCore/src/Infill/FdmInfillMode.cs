/*
 * Holds two six-member option sets for FDM work: infill modes and modes for choosing adaptive
 * layer heights; default values are Monotonic and Explicit.
 */
namespace Toolpaths.Core.Infill
{
    public enum FdmInfillMode
    {
        Monotonic,
        MonotonicConnected,
        Gyroid,
        GyroidConnected,
        Spiral,
        Spiral_Obsolete,
    }

    public enum AdaptiveLayerHeightMode
    {
        Explicit,
        CurveSlope,
        CurveCurvature,
        BrepSlope,
        CurveSlopeOverlap,
        CurveDistanceOverlap,
    }
}
