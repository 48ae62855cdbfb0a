/*
 * Keeps a 2D grid of heights over the XY extent of a build volume, which tracks the top surface of
 * deposited material. Initialize sizes the grid from the volume and resolution, fills it with the
 * volume's minimum Z, and sets the origin, cell size and node counts that every other method
 * reads. The stamping methods and UpdateZRegion only ever raise node heights. ApplyInitializer and
 * Initialize overwrite them. GetZAtPoint reads heights back by bilinear interpolation or as the
 * highest of four nodes, and GetAllSamplePoints and ToPointList export every node as a 3D point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Fdm.Core;

namespace Toolpaths.Fdm.Visualizers
{
    public class FdmHeightfield
    {
        /// <summary>
        /// Set to Bounds.Min. Node (i, j) sits at world XY _origin + (i * CellSize, j * CellSize),
        /// so nodes are grid corners, not cell centres.
        /// </summary>
        private Point3d _origin;
        private int _gridSizeX;
        private int _gridSizeY;

        public float[,] Grid { get; private set; }
        public double CellSize { get; private set; }
        public BoundingBox Bounds { get; private set; }

        /// <summary>
        /// When true, GetZAtPoint returns the highest of the four surrounding nodes. That value is
        /// never below the bilinear blend, because the blend is a weighted average of the same four
        /// nodes.
        /// </summary>
        public bool UseMaxOf4Sampling { get; set; } = false;

        public void Initialize(BoundingBox buildVolume, double resolution)
        {
            using var scope = PerfProfiler.Scope("HF.Initialize");
            GlobalDebugger.Log("--- Heightfield.Initialize ---");
            Bounds = buildVolume;
            CellSize = resolution;
            _origin = Bounds.Min;
            // The +1 puts a node at both ends of each axis. For example, a 200 wide volume at
            // resolution 1 gives ceil(200) + 1 = 201 nodes covering 0..200. A 200.5 width gives
            // 202 nodes, and the last one lies past Bounds.Max.
            _gridSizeX = (int)Math.Ceiling(Bounds.Diagonal.X / CellSize) + 1;
            _gridSizeY = (int)Math.Ceiling(Bounds.Diagonal.Y / CellSize) + 1;

            Grid = new float[_gridSizeX, _gridSizeY];
            float minZ = (float)Bounds.Min.Z;

            GlobalDebugger.Log($"  Build Volume: {Bounds.Min} -> {Bounds.Max}");
            GlobalDebugger.Log($"  Resolution: {resolution}, Grid Size: {_gridSizeX}x{_gridSizeY}");
            GlobalDebugger.Log($"  Initializing grid with Z = {minZ:F4}");

            for (int x = 0; x < _gridSizeX; x++)
            {
                for (int y = 0; y < _gridSizeY; y++)
                {
                    Grid[x, y] = minZ;
                }
            }
        }

        /// <summary>
        /// Converts the point to fractional grid coordinates and blends the four nodes of the cell
        /// that holds it. For example, with CellSize 2 and origin X 0, X = 5 gives dx 2.5, so x0 is
        /// 2 and fracX is 0.5, which weights nodes 2 and 3 equally. It reads Grid without a null
        /// check, so Initialize must run first.
        /// </summary>
        public float GetZAtPoint(Point3d point)
        {
            using var scope = PerfProfiler.Scope("HF.GetZAtPoint");
            double dx = (point.X - _origin.X) / CellSize;
            double dy = (point.Y - _origin.Y) / CellSize;

            // ex is the index of the last node. Points at or past it use the last cell with fracX
            // 1, so the result equals the last column exactly, and points before the origin use
            // column 0. Outside points are therefore clamped to the edge.
            int ex = Math.Max(1, _gridSizeX) - 1;
            int ey = Math.Max(1, _gridSizeY) - 1;

            int x0;
            double fracX;
            if (dx <= 0) { x0 = 0; fracX = 0.0; }
            else if (dx >= ex) { x0 = Math.Max(0, ex - 1); fracX = 1.0; }
            else { x0 = (int)Math.Floor(dx); fracX = dx - x0; }

            int y0;
            double fracY;
            if (dy <= 0) { y0 = 0; fracY = 0.0; }
            else if (dy >= ey) { y0 = Math.Max(0, ey - 1); fracY = 1.0; }
            else { y0 = (int)Math.Floor(dy); fracY = dy - y0; }

            // Keeps x0 at most _gridSizeX - 2, so x0 + 1 still indexes the last column.
            x0 = Math.Max(0, Math.Min(x0, _gridSizeX - 2));
            y0 = Math.Max(0, Math.Min(y0, _gridSizeY - 2));

            fracX = Math.Max(0.0, Math.Min(1.0, fracX));
            fracY = Math.Max(0.0, Math.Min(1.0, fracY));

            float z00 = Grid[x0, y0];
            float z10 = Grid[x0 + 1, y0];
            float z01 = Grid[x0, y0 + 1];
            float z11 = Grid[x0 + 1, y0 + 1];

            if (UseMaxOf4Sampling)
            {
                float maxZ = z00;
                if (z10 > maxZ) maxZ = z10;
                if (z01 > maxZ) maxZ = z01;
                if (z11 > maxZ) maxZ = z11;
                return maxZ;
            }
            else
            {
                // Bilinear
                double zbl = (1.0 - fracX) * (1.0 - fracY) * z00 +
                             fracX * (1.0 - fracY) * z10 +
                             (1.0 - fracX) * fracY * z01 +
                             fracX * fracY * z11;
                return (float)zbl;
            }
        }

        /// <summary>
        /// Raises every node inside the axis-aligned bounding box of the points to at least newZ.
        /// It uses the box, not the points' outline. Floor and Ceiling round outward: with CellSize
        /// 1 and a box spanning X 2.3..4.6, columns 2..5 are written. A null or empty list changes
        /// nothing.
        /// </summary>
        public void UpdateZRegion(List<Point3d> points, float newZ)
        {
            using var scope = PerfProfiler.Scope("HF.UpdateZRegion");
            if (points == null || points.Count == 0) return;
            
            BoundingBox bbox = new BoundingBox(points);
            GlobalDebugger.Log("--- Heightfield.UpdateZRegion ---");
            GlobalDebugger.Log($"  Updating to new Z: {newZ:F4}");
            GlobalDebugger.Log($"  Update BBox: {bbox.Min} -> {bbox.Max}");

            int minX = (int)Math.Floor((bbox.Min.X - _origin.X) / CellSize);
            int maxX = (int)Math.Ceiling((bbox.Max.X - _origin.X) / CellSize);
            int minY = (int)Math.Floor((bbox.Min.Y - _origin.Y) / CellSize);
            int maxY = (int)Math.Ceiling((bbox.Max.Y - _origin.Y) / CellSize);

            minX = Math.Max(0, minX);
            maxX = Math.Min(_gridSizeX - 1, maxX);
            minY = Math.Max(0, minY);
            maxY = Math.Min(_gridSizeY - 1, maxY);

            GlobalDebugger.Log($"  Grid update indices: X({minX} to {maxX}), Y({minY} to {maxY})");

            for (int x = minX; x <= maxX; x++)
            {
                for (int y = minY; y <= maxY; y++)
                {
                    // Max write: Grid[x, y] = max(Grid[x, y], newZ)
                    // Only a higher Z overrides the existing grid height.
                    Grid[x, y] = Math.Max(Grid[x, y], newZ);
                }
            }
        }

        public void StampCircle(Point3d center, double radius, float zTop)
        {
            using var scope = PerfProfiler.Scope("HF.StampCircle");
            // Also covers calls made before Initialize, when Grid is still null.
            if (Grid == null || radius <= 0) return;

            int minX = (int)Math.Floor((center.X - radius - _origin.X) / CellSize);
            int maxX = (int)Math.Ceiling((center.X + radius - _origin.X) / CellSize);
            int minY = (int)Math.Floor((center.Y - radius - _origin.Y) / CellSize);
            int maxY = (int)Math.Ceiling((center.Y + radius - _origin.Y) / CellSize);

            // Returns early when the circle's rounded index box lies wholly off the grid.
            // Otherwise the range is clamped to valid indices.
            if (maxX < 0 || maxY < 0 || minX >= _gridSizeX || minY >= _gridSizeY) return;

            minX = Math.Max(0, minX);
            maxX = Math.Min(_gridSizeX - 1, maxX);
            minY = Math.Max(0, minY);
            maxY = Math.Min(_gridSizeY - 1, maxY);

            double rSq = radius * radius;

            for (int x = minX; x <= maxX; x++)
            {
                // wx and wy give the node's offset from the centre, and a node is written if it
                // lies within the radius, boundary included. For example, with radius 1 and
                // CellSize 1 centred on a node, the node at offset (1, 0) is stamped and the one
                // at (1, 1) is not, since 2 > 1.
                double wx = _origin.X + x * CellSize - center.X;
                for (int y = minY; y <= maxY; y++)
                {
                    double wy = _origin.Y + y * CellSize - center.Y;
                    if (wx * wx + wy * wy <= rSq)
                    {
                        float currentZ = Grid[x, y];
                        if (zTop > currentZ)
                        {
                            Grid[x, y] = zTop;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raises the nodes inside the rectangle that spans p0 to p1 in XY, with width 2 *
        /// halfWidth and square ends. Each node's target height is interpolated linearly from z0 at
        /// p0 to z1 at p1. A scanline fill finds the nodes inside the rectangle, and then the
        /// projection parameter along the segment sets each node's height.
        /// </summary>
        public void StampSegment(Point3d p0, Point3d p1, double halfWidth, float z0, float z1, bool rectangularOnly = false)
        {
            using var scope = PerfProfiler.Scope("HF.StampSegment");
            if (Grid == null || halfWidth <= 0) return;

            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double segLenSq = dx * dx + dy * dy;

            // A segment this short stamps nothing. This also keeps invSegLenSq and Unitize from
            // dividing by zero length.
            if (segLenSq <= 1e-12) return;

            double invSegLenSq = 1.0 / segLenSq;
            
            var dir = new Vector2d(dx, dy);
            dir.Unitize();
            // normal is the left perpendicular scaled to halfWidth. The four corners are listed in
            // order around the perimeter, so the edge array below forms a closed polygon.
            var normal = new Vector2d(-dir.Y, dir.X) * halfWidth;
            
            var p0_l = new Point2d(p0.X - normal.X, p0.Y - normal.Y);
            var p0_r = new Point2d(p0.X + normal.X, p0.Y + normal.Y);
            var p1_r = new Point2d(p1.X + normal.X, p1.Y + normal.Y);
            var p1_l = new Point2d(p1.X - normal.X, p1.Y - normal.Y);

            double minWorldX = Math.Min(Math.Min(p0_l.X, p0_r.X), Math.Min(p1_r.X, p1_l.X));
            double maxWorldX = Math.Max(Math.Max(p0_l.X, p0_r.X), Math.Max(p1_r.X, p1_l.X));
            double minWorldY = Math.Min(Math.Min(p0_l.Y, p0_r.Y), Math.Min(p1_r.Y, p1_l.Y));
            double maxWorldY = Math.Max(Math.Max(p0_l.Y, p0_r.Y), Math.Max(p1_r.Y, p1_l.Y));

            int bboxMinX = (int)Math.Floor((minWorldX - _origin.X) / CellSize);
            int bboxMaxX = (int)Math.Ceiling((maxWorldX - _origin.X) / CellSize);
            int bboxMinY = (int)Math.Floor((minWorldY - _origin.Y) / CellSize);
            int bboxMaxY = (int)Math.Ceiling((maxWorldY - _origin.Y) / CellSize);

            if (bboxMaxX < 0 || bboxMaxY < 0 || bboxMinX >= _gridSizeX || bboxMinY >= _gridSizeY) return;

            bboxMinX = Math.Max(0, bboxMinX);
            bboxMaxX = Math.Min(_gridSizeX - 1, bboxMaxX);
            bboxMinY = Math.Max(0, bboxMinY);
            bboxMaxY = Math.Min(_gridSizeY - 1, bboxMaxY);

            // Scanline Polygon Fill
            var edges = new (Point2d p_start, Point2d p_end)[]
            {
                (p0_l, p0_r),
                (p0_r, p1_r),
                (p1_r, p1_l),
                (p1_l, p0_l)
            };

            var intersections = new List<double>(4);

            for (int y = bboxMinY; y <= bboxMaxY; y++)
            {
                double cy = _origin.Y + y * CellSize;
                
                intersections.Clear();
                foreach (var (pA, pB) in edges)
                {
                    // The half-open test (one end <= cy, the other > cy) counts a corner lying
                    // exactly on the scanline once. It never matches horizontal edges, so the intX
                    // division cannot be by zero.
                    if ((pA.Y <= cy && pB.Y > cy) || (pB.Y <= cy && pA.Y > cy))
                    {
                        // Compute X intersection
                        double intX = (cy - pA.Y) * (pB.X - pA.X) / (pB.Y - pA.Y) + pA.X;
                        intersections.Add(intX);
                    }
                }

                // A convex rectangle yields zero or two crossings per row, and after sorting each
                // pair bounds the inside span.
                if (intersections.Count >= 2)
                {
                    intersections.Sort();

                    // Process spans between pairs of intersections
                    for (int i = 0; i < intersections.Count; i += 2)
                    {
                        if (i + 1 >= intersections.Count) break;
                        
                        double minX = intersections[i];
                        double maxX = intersections[i + 1];

                        // Convert local physical range [minX, maxX] to local grid columns
                        int localStartX = (int)Math.Ceiling((minX - _origin.X) / CellSize);
                        int localEndX = (int)Math.Floor((maxX - _origin.X) / CellSize);

                        localStartX = Math.Max(bboxMinX, localStartX);
                        localEndX = Math.Min(bboxMaxX, localEndX);

                        for (int x = localStartX; x <= localEndX; x++)
                        {
                            double cx = _origin.X + x * CellSize;
                            
                            // Parameter along the segment: t = dot(cell - p0, d) / |d|^2;
                            // cells projecting outside [0, 1] are skipped.
                            double px = cx - p0.X;
                            double py = cy - p0.Y;
                            // dot is the parameter t of the node's projection onto the segment.
                            // For example, with p0 = (0, 0), p1 = (10, 0) and a node at X 4, t =
                            // 40 / 100 = 0.4.
                            double dot = (px * dx + py * dy) * invSegLenSq;
                            
                            if (dot < 0.0 || dot > 1.0) continue;

                            // Continuing the example, z0 = 1 and z1 = 2 give a target of 1 + 0.4 *
                            // 1 = 1.4.
                            float targetZ = (float)(z0 + dot * (z1 - z0));
                            if (targetZ > Grid[x, y])
                            {
                                Grid[x, y] = targetZ;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Yields the nodes column by column: all Y values for i = 0, then i = 1, and so on. As an
        /// iterator, its profiler scope and null check run only when enumeration starts, not at the
        /// call.
        /// </summary>
        public IEnumerable<Point3d> GetAllSamplePoints()
        {
            using var scope = PerfProfiler.Scope("HF.GetAllSamplePoints");
            if (Grid == null) yield break;

            // Yield every node in the grid as a 3D point
            for (int i = 0; i < _gridSizeX; i++)
            {
                for (int j = 0; j < _gridSizeY; j++)
                {
                    double x = _origin.X + i * CellSize;
                    double y = _origin.Y + j * CellSize;
                    double z = Grid[i, j];
                    yield return new Point3d(x, y, z);
                }
            }
        }

        public List<Point3d> ToPointList()
        {
            using var scope = PerfProfiler.Scope("HF.ToPointList");
            // Building the list enumerates the whole iterator here, so this profiling scope covers
            // the full traversal.
            return new List<Point3d>(GetAllSamplePoints());
        }

        /// <summary>
        /// Overwrites every node with a bed height, regardless of earlier stamps. For each node,
        /// the target is the node's XY at the grid's base Z plus TcpOffset, and the probe point
        /// adds SensorOffset. The height comes from the mesh point closest to the probe, not from a
        /// ray cast. If no closest point is found, the height comes from the initializer plane.
        /// </summary>
        public void ApplyInitializer(BedMeshInitializer initializer)
        {
            using var scope = PerfProfiler.Scope("HF.ApplyInitializer");
            if (initializer == null || initializer.Mesh == null || Grid == null) return;

            var mesh = initializer.Mesh;
            var plane = initializer.Plane;
            Vector3d planeNormal = plane.Normal;
            // If the plane normal cannot be unitized, world Z is used instead.
            if (!planeNormal.Unitize()) planeNormal = Vector3d.ZAxis;

            for (int i = 0; i < _gridSizeX; i++)
            {
                for (int j = 0; j < _gridSizeY; j++)
                {
                    double x = _origin.X + i * CellSize;
                    double y = _origin.Y + j * CellSize;

                    // Target point at the grid's base height, shifted by the TCP offset
                    var target = new Point3d(x, y, _origin.Z) + initializer.TcpOffset;
                    
                    // Ray origin = Target + SensorOffset
                    var rayOrigin = target + initializer.SensorOffset;
                    
                    // Point on initializer plane
                    double u, v;
                    plane.ClosestParameter(target, out u, out v);
                    var pointOnInitPlane = plane.PointAt(u, v);

                    Point3d hitPoint = mesh.ClosestPoint(rayOrigin);
                    
                    if (!hitPoint.IsValid)
                    {
                        // Fallback to plane if no closest point was found
                        hitPoint = pointOnInitPlane;
                    }

                    // d is the hit's signed distance from the plane point along the normal.
                    // finalPoint keeps only that component and drops any sideways offset of the
                    // hit. For example, with a plane at Z 0 and normal +Z, a hit at (x + 0.3, y,
                    // 0.25) gives d 0.25 and a stored Z of 0.25. The plane fallback gives d 0.
                    double d = Vector3d.Multiply(planeNormal, hitPoint - pointOnInitPlane);
                    var finalPoint = pointOnInitPlane + planeNormal * d;

                    Grid[i, j] = (float)finalPoint.Z;
                }
            }
        }
    }
}
