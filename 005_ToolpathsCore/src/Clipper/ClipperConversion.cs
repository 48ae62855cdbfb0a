/*
 * Converts between Rhino curves and Clipper2 double-precision paths in the XY plane, dropping Z on
 * the way in and setting it to zero on the way out. Curves are read as polylines, and closed ones
 * lose a final point that repeats the first, since Clipper treats closed paths as implicitly
 * closed; ToPolyline puts a closing point back when asked. SplitCurves sorts input into closed and
 * open path sets and reports which inputs it could not convert, and ConvertRectangle maps a
 * rectangle's corners to Clipper bounds.
 */
using System.Collections.Generic;

using Clipper2Lib;

using Rhino.Geometry;

namespace Toolpaths.Core.Clipper;

internal static class ClipperConversion
{
    /// <summary>
    /// Compared against squared distances, so points count as coincident within about 3.2e-5 units.
    /// </summary>
    private const double CloseEpsilon = 1e-9;

    /// <summary>
    /// Every input item advances index, so Invalid holds positions in the input sequence for null
    /// curves, curves that are not polylines, and curves left with fewer than two points after the
    /// closing point is removed.
    /// </summary>
    internal static (PathsD Closed, PathsD Open, List<int> Invalid) SplitCurves(
        IEnumerable<Curve?>? curves,
        bool ensureClosedClockwise)
    {
        var closed = new PathsD();
        var open = new PathsD();
        var invalid = new List<int>();
        if (curves is null)
            return (closed, open, invalid);

        var index = 0;
        foreach (var curve in curves)
        {
            if (curve is null)
            {
                invalid.Add(index++);
                continue;
            }

            if (!curve.TryGetPolyline(out var polyline) || polyline.Count < 2)
            {
                invalid.Add(index++);
                continue;
            }

            var isClosedCurve = curve.IsClosed || polyline.IsClosed;
            if (isClosedCurve &&
                polyline.Count > 1 &&
                polyline[0].DistanceToSquared(polyline[^1]) <= CloseEpsilon)
            {
                polyline.RemoveAt(polyline.Count - 1);
            }

            if (polyline.Count < 2)
            {
                invalid.Add(index++);
                continue;
            }

            var path = new PathD(polyline.Select(point => new PointD(point.X, point.Y)));

            // With ensureClosedClockwise, closed paths that Clipper reports as positive are
            // reversed; open paths keep their direction.
            if (isClosedCurve && ensureClosedClockwise && Clipper2Lib.Clipper.IsPositive(path))
                path.Reverse();

            if (isClosedCurve)
                closed.Add(path);
            else
                open.Add(path);

            index++;
        }

        return (closed, open, invalid);
    }

    internal static PathsD ConvertClosed(IEnumerable<Curve?>? curves, bool ensureClockwise)
    {
        return SplitCurves(curves, ensureClockwise).Closed;
    }

    /// <summary>
    /// Reads a single curve the same way as SplitCurves, with no orientation change; failure gives
    /// an empty path rather than an index.
    /// </summary>
    internal static PathD ConvertPolyline(Curve? curve)
    {
        if (curve is null)
            return new PathD();

        if (!curve.TryGetPolyline(out var polyline) || polyline.Count < 2)
            return new PathD();

        var isClosed = curve.IsClosed || polyline.IsClosed;
    if (isClosed && polyline.Count > 1)
    {
        var first = polyline[0];
        if (first.DistanceToSquared(polyline[^1]) <= CloseEpsilon)
            polyline.RemoveAt(polyline.Count - 1);
    }

    var path = new PathD(polyline.Select(point => new PointD(point.X, point.Y)));

    return path;
}

internal static RectD ConvertRectangle(Rectangle3d rectangle)
    {
        var corner0 = rectangle.Corner(0);
        var corner2 = rectangle.Corner(2);
        var left = Math.Min(corner0.X, corner2.X);
        var right = Math.Max(corner0.X, corner2.X);
        // Corners 0 and 2 are opposite, so min and max give the bounds; top takes the smaller Y
        // and bottom the larger.
        var bottom = Math.Max(corner0.Y, corner2.Y);
        var top = Math.Min(corner0.Y, corner2.Y);

        return new RectD
        {
            left = left,
            right = right,
            bottom = bottom,
            top = top,
        };
    }

    internal static Polyline ToPolyline(PathD? path, bool closeLoop)
    {
        if (path is null || path.Count == 0)
            return new Polyline();

        var polyline = new Polyline(path.Count + (closeLoop ? 1 : 0));
        foreach (var point in path)
        {
            polyline.Add(new Point3d(point.x, point.y, 0.0));
        }

        if (closeLoop)
        {
            if (polyline.Count > 0)
            {
                var first = polyline[0];
                var lastIndex = polyline.Count - 1;
                // A last point already within the epsilon of the first is snapped onto it instead
                // of adding a duplicate, so a one-point path stays one point.
                if (lastIndex < 0 || first.DistanceToSquared(polyline[lastIndex]) > CloseEpsilon)
                {
                    polyline.Add(first);
                }
                else
                {
                    polyline[lastIndex] = first;
                }
            }
        }

        return polyline;
    }
}
