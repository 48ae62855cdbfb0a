/*
 * Builds a height grid over the XY extent of a bounds box by sampling a Rhino surface at evenly
 * spaced nodes. BuildGridFromSurface sizes the grid from the cell size and first tries the
 * closed-form plane path in TryFillPlanarGrid. Only when that declines does it convert the surface
 * to a Brep and call TrySampleSurfaceZByRay at each node. Problems that do not stop the build are
 * reported in the warnings list rather than thrown.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Toolpaths.Core.Slicing;

public static class NonPlanarGridBuilder
{
    public static BicubicGrid BuildGridFromSurface(Surface surface, BoundingBox bounds, double referenceZ, double cellSize, out List<string> warnings)
    {
        warnings = new List<string>();
        if (surface == null || !surface.IsValid)
        {
            throw new ArgumentException("Surface must be valid.", nameof(surface));
        }

        if (!bounds.IsValid)
        {
            throw new ArgumentException("Bounds must be valid.", nameof(bounds));
        }

        // A non-finite, zero or negative cell size is replaced by 5.0 and a warning is added,
        // instead of throwing.
        if (!RhinoMath.IsValidDouble(cellSize) || cellSize <= 0.0)
        {
            cellSize = 5.0;
            warnings.Add("Grid cell size was invalid and has been reset to 5.0.");
        }

        var xSpan = Math.Max(bounds.Max.X - bounds.Min.X, 0.0);
        var ySpan = Math.Max(bounds.Max.Y - bounds.Min.Y, 0.0);

        // Node counts include both edges and never drop below two per axis. For example, a 12-unit
        // span with cell size 5 gives ceil(2.4)+1 = 4 nodes, and a zero span gives 2.
        var xCount = Math.Max(2, (int)Math.Ceiling(xSpan / cellSize) + 1);
        var yCount = Math.Max(2, (int)Math.Ceiling(ySpan / cellSize) + 1);

        var grid = new BicubicGrid(xCount, yCount, bounds.Min.X, bounds.Max.X, bounds.Min.Y, bounds.Max.Y);
        if (TryFillPlanarGrid(surface, bounds, grid))
        {
            return grid;
        }

        var brep = surface.ToBrep();
        if (brep == null || !brep.IsValid)
        {
            throw new ArgumentException("Could not convert surface to Brep for sampling.", nameof(surface));
        }

        var usedFallback = false;
        // The ray start offset is at least 10 and at least the bounds diagonal plus 10. It is
        // raised further to the surface's own height plus 10, so the offset grows with both the
        // bounds and the surface.
        var zRange = Math.Max(10.0, bounds.Diagonal.Length + 10.0);

        var surfaceBounds = surface.GetBoundingBox(true);
        if (surfaceBounds.IsValid)
        {
            zRange = Math.Max(zRange, Math.Abs(surfaceBounds.Max.Z - surfaceBounds.Min.Z) + 10.0);
        }

        for (var j = 0; j < yCount; j++)
        {
            var y = bounds.Min.Y + j * grid.DY;
            // The last row and column are set to the bounds maximum directly, so the grid edge
            // lands exactly on it instead of on an accumulated j * DY value.
            if (j == yCount - 1) y = bounds.Max.Y;

            for (var i = 0; i < xCount; i++)
            {
                var x = bounds.Min.X + i * grid.DX;
                if (i == xCount - 1) x = bounds.Max.X;

                if (!TrySampleSurfaceZByRay(brep, surface, x, y, referenceZ, zRange, out var sampledZ))
                {
                    usedFallback = true;
                }

                // The height is stored even when no ray hits, holding the closest-point value or
                // referenceZ left by the sampler.
                grid.Heights[j, i] = sampledZ;
            }
        }

        if (usedFallback)
        {
            warnings.Add("Ray projection failed at one or more sample points; closest-point fallback was used.");
        }

        return grid;
    }

    /// <summary>
    /// Fills the heights analytically when the surface is a plane, and returns false to send the
    /// caller on to ray sampling.
    /// </summary>
    private static bool TryFillPlanarGrid(Surface surface, BoundingBox bounds, BicubicGrid grid)
    {
        if (surface == null || grid == null || !surface.TryGetPlane(out var plane))
        {
            return false;
        }

        var nz = plane.Normal.Z;
        // Near-vertical planes, whose normal Z is under 1e-8, have no single height per XY, so
        // they are left to the ray path.
        if (!RhinoMath.IsValidDouble(nz) || Math.Abs(nz) < 1e-8)
        {
            return false;
        }

        var nx = plane.Normal.X;
        var ny = plane.Normal.Y;
        var ox = plane.Origin.X;
        var oy = plane.Origin.Y;
        var oz = plane.Origin.Z;

        for (var j = 0; j < grid.YCount; j++)
        {
            var y = bounds.Min.Y + j * grid.DY;
            if (j == grid.YCount - 1) y = bounds.Max.Y;

            for (var i = 0; i < grid.XCount; i++)
            {
                var x = bounds.Min.X + i * grid.DX;
                if (i == grid.XCount - 1) x = bounds.Max.X;

                // Solves the plane equation n·(P − O) = 0 for z. For example, normal (0, 0.6, 0.8)
                // through the origin gives z = −0.75·y.
                var z = oz - ((x - ox) * nx + (y - oy) * ny) / nz;
                grid.Heights[j, i] = z;
            }
        }

        return true;
    }

    private static bool TrySampleSurfaceZByRay(Brep brep, Surface surface, double x, double y, double referenceZ, double zRange, out double z)
    {
        // z starts as referenceZ, which is what the caller stores if every strategy fails.
        z = referenceZ;

        var geometry = new GeometryBase[] { brep };

        // The first ray starts zRange above referenceZ and points down, so its first hit is the
        // highest surface point on that vertical line. The second ray starts below and points up.
        var upRay = new Ray3d(new Point3d(x, y, referenceZ + zRange), -Vector3d.ZAxis);
        var upHits = Intersection.RayShoot(geometry, upRay, 1);
        if (upHits != null && upHits.Length > 0 && upHits[0].Point.IsValid)
        {
            z = upHits[0].Point.Z;
            return true;
        }

        var downRay = new Ray3d(new Point3d(x, y, referenceZ - zRange), Vector3d.ZAxis);
        var downHits = Intersection.RayShoot(geometry, downRay, 1);
        if (downHits != null && downHits.Length > 0 && downHits[0].Point.IsValid)
        {
            z = downHits[0].Point.Z;
            return true;
        }

        var query = new Point3d(x, y, referenceZ);
        // The closest-point fallback takes the surface point nearest to (x, y, referenceZ), which
        // need not share its XY. It still returns false so the caller flags that the fallback was
        // used.
        if (surface.ClosestPoint(query, out var u, out var v))
        {
            var p = surface.PointAt(u, v);
            if (p.IsValid)
            {
                z = p.Z;
                return false;
            }
        }

        return false;
    }
}
