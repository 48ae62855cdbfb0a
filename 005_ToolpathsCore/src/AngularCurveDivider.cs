/*
 * Forwards a curve, division count, stagger cycle, axis plane, start angle and tolerance to
 * ThetaWalker.Resample and returns the point list it gives back unchanged.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core;

public static class AngularCurveDivider
{
    public static System.Collections.Generic.List<Rhino.Geometry.Point3d> Divide(
        Rhino.Geometry.Curve curve,
        int divisions,
        int staggerCycle,
        Rhino.Geometry.Plane axisPlane,
        double startAngle,
        double tolerance = 0.001)
    {
        var points = ThetaWalker.Resample(
            curve,
            axisPlane,
            divisions,
            staggerCycle: staggerCycle,
            startAngle: startAngle,
            tolerance: tolerance);

        return points;
    }
}
