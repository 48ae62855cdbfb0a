/*
 * Holds one rectangular patch of stock as a grid of height samples stored in flat arrays at index
 * i × PointsPerTileY + j, with i along X. There is a starting copy and a current copy of the
 * heights. Either Initialize method calls Setup for geometry and arrays, fills the starting
 * heights, then calls Reset to copy them into the current ones. SimulatePath lowers current
 * heights by stamping a disc along a move, and the getters and ApplyState read or replace current
 * heights. TileState carries a height and normal grid, or only a single height for a flat tile.
 */
using System;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Toolpaths.Core
{
    public class Tile
    {
        public BoundingBox BoundingBox { get; private set; }
        /// <summary>
        /// Side tiles use -1 or the grid's division count here, so these can fall outside the grid
        /// array's bounds.
        /// </summary>
        public int X { get; }
        public int Y { get; }
        /// <summary>
        /// Edge flags set by StockGrid; a corner tile carries two.
        /// </summary>
        public Boundary BoundarySides { get; set; }

        private float[] _initialHeights;
        /// <summary>
        /// Cuts write only here; the starting array keeps what Reset restores.
        /// </summary>
        private float[] _currentHeights;
        
        private int _pointsPerTileX;
        public int PointsPerTileX => _pointsPerTileX;
        
        private int _pointsPerTileY;
        public int PointsPerTileY => _pointsPerTileY;
        
        
        
        private double _stepX;
        private double _stepY;
        private double _tileWorldWidth;
        private double _tileWorldDepth;
        public double TileWorldWidth => _tileWorldWidth;
        public double TileWorldDepth => _tileWorldDepth;
        
        private Point3d _origin;
        public Point3d Origin => _origin;
        
        /// <summary>
        /// Floor for every cut, and the height given to samples whose ray misses the mesh.
        /// </summary>
        private float _stockBottomZ;

        // --- Side Tile Specific Properties ---
        public bool IsSideTile { get; internal set; }
        public Boundary SideDirection { get; internal set; }

        // --- Inner Neighbor References ---
        public Tile InnerWest { get; internal set; }
        public Tile InnerEast { get; internal set; }
        public Tile InnerSouth { get; internal set; }
        public Tile InnerNorth { get; internal set; }

        public Tile(int x, int y) { X = x; Y = y; }

        /// <summary>
        /// For each sample, shoots a ray straight down from one unit above the stock top and keeps
        /// the Z of the first hit. A negative MeshRay result means a miss, and that sample gets the
        /// stock bottom as if no material were there.
        /// </summary>
        public void InitializeByRaycasting(Point3d origin, double width, double depth, int resX, int resY, Mesh stockMesh, BoundingBox stockBbox)
        {
            Setup(origin, width, depth, resX, resY, stockBbox);
            Vector3d raycastDirection = Vector3d.ZAxis;

            for (int i = 0; i < _pointsPerTileX; i++)
            {
                for (int j = 0; j < _pointsPerTileY; j++)
                {
                    int index = i * _pointsPerTileY + j;
                    double x = _origin.X + i * _stepX;
                    double y = _origin.Y + j * _stepY;
                    Point3d p = new Point3d(x, y, stockBbox.Max.Z + 1.0);
                    Ray3d ray = new Ray3d(p, -raycastDirection);
                    double hit = Intersection.MeshRay(stockMesh, ray);
                    float height = hit >= 0 ? (float)ray.PointAt(hit).Z : _stockBottomZ;
                    _initialHeights[index] = height;
                }
            }
            Reset();
        }

        public void InitializeFromHeight(Point3d origin, double width, double depth, int resX, int resY, float height, BoundingBox stockBbox)
        {
            Setup(origin, width, depth, resX, resY, stockBbox);
            for (int i = 0; i < _pointsPerTileX; i++)
            {
                for (int j = 0; j < _pointsPerTileY; j++)
                {
                    // Set all initial heights to the provided fixed height
                    _initialHeights[i * _pointsPerTileY + j] = height;
                }
            }
            Reset();
        }

        /// <summary>
        /// The step is size / (count − 1), so the first and last samples sit exactly on the tile
        /// edges; a count of 1 gives step 0. Example: width 10 with 3 points gives step 5 and
        /// samples at 0, 5 and 10. Both arrays are reallocated, so re-initializing discards earlier
        /// cuts.
        /// </summary>
        private void Setup(Point3d origin, double width, double depth, int resX, int resY, BoundingBox stockBbox)
        {
            _origin = origin;
            _pointsPerTileX = resX;
            _pointsPerTileY = resY;
            _tileWorldWidth = width;
            _tileWorldDepth = depth;
            _stockBottomZ = (float)stockBbox.Min.Z;
            Point3d min = new Point3d(origin.X, origin.Y, stockBbox.Min.Z);
            Point3d max = new Point3d(origin.X + width, origin.Y + depth, stockBbox.Max.Z);
            BoundingBox = new BoundingBox(min, max);
            _stepX = _pointsPerTileX > 1 ? width / (_pointsPerTileX - 1) : 0;
            _stepY = _pointsPerTileY > 1 ? depth / (_pointsPerTileY - 1) : 0;
            int totalPoints = _pointsPerTileX * _pointsPerTileY;
            _initialHeights = new float[totalPoints];
            _currentHeights = new float[totalPoints];
        }

        /// <summary>
        /// Copies rather than swaps, so the starting heights stay intact for later resets.
        /// </summary>
        public void Reset()
        {
            if (_initialHeights == null) return;
            System.Array.Copy(_initialHeights, _currentHeights, _initialHeights.Length);
        }

        // Optimized, non-allocating, and interpolating simulation method
        public bool SimulatePath(in Point2d start, in Point2d end, double radius, float startHeight, float endHeight, double fineStep = -1)
        {
            // A move shorter than 1e-6 is treated as a single stamp at the start point.
            double pathLength = start.DistanceTo(end);
            if (pathLength < 1e-6) return ApplyToolAtPoint(in start, radius, startHeight);

            // Uses fineStep when it is positive and shorter than the move, otherwise a quarter of
            // the radius with a floor of 0.001. Example: length 10 with radius 2 gives step 0.5
            // and 20 stamps at t = 0, 0.05, …, 0.95.
            double stepSizeMm = fineStep > 0 && fineStep < pathLength ? fineStep : Math.Max(radius / 4.0, 0.001);
            int stepsCount = (int)Math.Ceiling(pathLength / stepSizeMm);
            
            Vector2d direction = end - start;
            direction.Unitize();
            Vector2d stepVector = direction * stepSizeMm;
            
            Point2d currentPoint = start;
            bool modified = false;

            for (int i = 0; i < stepsCount; i++)
            {
                double t = (i * stepSizeMm) / pathLength;
                // The height is interpolated by distance travelled, computed from i rather than
                // from the accumulated currentPoint.
                float currentCutHeight = (float)(startHeight + (endHeight - startHeight) * t);
                
                if (ApplyToolAtPoint(in currentPoint, radius, currentCutHeight)) modified = true;
                
                currentPoint += stepVector;
            }
            
            // The last stamp covers the remainder when the length is not a whole number of steps,
            // so the endpoint is always cut.
            if (ApplyToolAtPoint(in end, radius, endHeight)) modified = true;

            return modified;
        }
        
        /// <summary>
        /// Lowers every sample inside a disc of the given radius to cutHeight and returns whether
        /// any sample changed. It never raises a sample and never goes below the stock bottom, so
        /// all cut samples share one height, as under a flat-bottomed cutter.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private bool ApplyToolAtPoint(in Point2d toolCenter, double radius, float cutHeight)
        {
            bool modified = false;
            float clampedCutHeight = Math.Max(cutHeight, _stockBottomZ);
            double radiusSq = radius * radius;

            // Cache object fields in local variables for faster access in the tight loop
            double originX = _origin.X;
            double originY = _origin.Y;
            double stepX = _stepX;
            double stepY = _stepY;
            int pointsPerTileY = _pointsPerTileY;
            float[] currentHeights = _currentHeights;

            // Determine the bounding box of iteration directly
            int xStart = (int)Math.Max(0, Math.Floor((toolCenter.X - radius - originX) / stepX));
            // Floor and Ceiling widen the column range by up to one step, and the clamps keep it
            // inside the tile. A tool entirely off the tile gives xStart > xEnd, so no column is
            // visited.
            int xEnd = (int)Math.Min(_pointsPerTileX - 1, Math.Ceiling((toolCenter.X + radius - originX) / stepX));

            for (int i = xStart; i <= xEnd; i++)
            {
                double pX = originX + i * stepX;
                double dx = pX - toolCenter.X;
                double dxSq = dx * dx;
                
                // Widened edge columns that lie outside the circle are skipped here.
                if (dxSq > radiusSq) continue;

                // Holds the disc's half-extent in Y at this column: with radius 2 and dx 1.2 it is
                // sqrt(4 − 1.44) = 1.6.
                double dySq = System.Math.Sqrt(radiusSq - dxSq);
                
                // Ceiling and Floor keep only rows whose Y lies within that half-extent, and the
                // clamps keep them inside the tile.
                int yStart = (int)Math.Max(0, Math.Ceiling((toolCenter.Y - dySq - originY) / stepY));
                int yEnd = (int)Math.Min(_pointsPerTileY - 1, Math.Floor((toolCenter.Y + dySq - originY) / stepY));

                for (int j = yStart; j <= yEnd; j++)
                {
                    // Inline of GetIndex avoids extra method call overhead
                    int index = i * pointsPerTileY + j; 
                    if (clampedCutHeight < currentHeights[index])
                    {
                        currentHeights[index] = clampedCutHeight;
                        modified = true;
                    }
                }
            }
            return modified;
        }

        /// <summary>
        /// Returns a copy, so the caller's array does not change as the tile is cut further.
        /// </summary>
        public float[] GetCurrentHeights1D() => (float[])_currentHeights.Clone();
        /// <summary>
        /// Returns the live starting array, so a caller writing to it changes what Reset restores.
        /// </summary>
        public float[] GetInitialHeights1D() => _initialHeights;

        public float[,] GetCurrentHeights2D()
        {
            float[,] grid = new float[_pointsPerTileX, _pointsPerTileY];
            for (int i = 0; i < _pointsPerTileX; i++)
                for (int j = 0; j < _pointsPerTileY; j++)
                    grid[i, j] = _currentHeights[i * _pointsPerTileY + j];
            return grid;
        }

        /// <summary>
        /// Needs an [x, y] grid matching the tile's sample counts; a mismatch returns without
        /// changes. Starting heights are untouched, so Reset still returns to them.
        /// </summary>
        public void ApplyState(float[,] newHeights)
        {
            if (newHeights.GetLength(0) != _pointsPerTileX || newHeights.GetLength(1) != _pointsPerTileY)
                return;

            for (int i = 0; i < _pointsPerTileX; i++)
                for (int j = 0; j < _pointsPerTileY; j++)
                    _currentHeights[i * _pointsPerTileY + j] = newHeights[i, j];
        }
    }

    /// <summary>
    /// IsFlat tells readers which fields apply: a full grid with normals, or, through CreateFlat,
    /// only FlatHeight with both grids null.
    /// </summary>
    public class TileState
    {
        public float[,] Heights { get; }
        public Normal3B[,] Normals { get; }
        public bool IsFlat { get; }
        public float FlatHeight { get; }

        public TileState(float[,] heights, Normal3B[,] normals)
        {
            Heights = heights;
            Normals = normals;
            IsFlat = false;
            FlatHeight = 0f;
        }

        private TileState(float flatHeight)
        {
            IsFlat = true;
            FlatHeight = flatHeight;
            Heights = null;
            Normals = null;
        }

        public static TileState CreateFlat(float height)
        {
            return new TileState(height);
        }
    }
}
