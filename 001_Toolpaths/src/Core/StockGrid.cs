/*
 * Splits the XY extent of a stock body into a grid of tiles, each holding sampled heights, and
 * carves those heights by sweeping a round tool along straight moves. The two Initialize overloads
 * choose how starting heights are found: the flat top of the bounding box for a Brep, or downward
 * raycasts for a Mesh. They pass that choice as a factory to SetupGrid. SetupGrid sizes the tiles,
 * builds them in parallel, copies them into the array, marks edge flags and then builds a ring of
 * side tiles outside the grid. SimulatePath returns the grid tiles whose heights dropped, and
 * Reset restores their starting heights. GetTile, GetTileIndex and AllTiles need an initialized
 * grid.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Geometry.Collections;

namespace Toolpaths.Core
{
    public class StockGrid
    {
        /// <summary>
        /// Tiles one step outside the grid on each side; rebuilt by CreateSideTilesRing and not
        /// visited by Reset or SimulatePath.
        /// </summary>
        private readonly List<Tile> _sideTiles = new List<Tile>();
        /// <summary>
        /// Indexed [x, y] with x along world X; stays null until SetupGrid passes its guards, which
        /// is what IsInitialized checks.
        /// </summary>
        private Tile[,] _tiles;

        public bool IsInitialized => _tiles != null;
        public int DivisionsX { get; private set; }
        public int DivisionsY { get; private set; }
        /// <summary>
        /// One rectangle per grid tile at the origin's Z, taken from a concurrent bag, so the order
        /// does not follow tile indices.
        /// </summary>
        public IEnumerable<Rectangle3d> TileBoundingBoxes { get; private set; }
        public Point3d GridOrigin { get; private set; }
        public double TileWorldWidth { get; private set; }
        public double TileWorldDepth { get; private set; }

        public IEnumerable<Tile> AllTiles => _tiles.Cast<Tile>();
        public IEnumerable<Tile> SideTiles => _sideTiles;

        public Tile GetTile(int x, int y)
        {
            return _tiles[x, y];
        }

        /// <summary>
        /// Floors the offset from the origin over the tile size, then clamps, so positions outside
        /// the stock map to the nearest edge tile. Example: origin X 0, tile width 25, worldX 60
        /// gives floor(2.4) = 2; worldX -5 gives -1, clamped to 0.
        /// </summary>
        public void GetTileIndex(double worldX, double worldY, out int x, out int y)
        {
            x = (int)Math.Floor((worldX - GridOrigin.X) / TileWorldWidth);
            y = (int)Math.Floor((worldY - GridOrigin.Y) / TileWorldDepth);

            x = Math.Max(0, Math.Min(DivisionsX - 1, x));
            y = Math.Max(0, Math.Min(DivisionsY - 1, y));
        }

        /// <summary>
        /// A Brep is reduced to its bounding box, so every tile starts flat at the box top and the
        /// real shape is not sampled.
        /// </summary>
        public void Initialize(Brep stock, double pointSpacing, int divisionsX)
        {
            if (stock == null) return;

            GlobalDebugger.Log("StockGrid: Initialize started from BREP (using BBox).");
            BoundingBox bbox = stock.GetBoundingBox(true);
            InitializeFromBBox(bbox, pointSpacing, divisionsX);
        }

        public void Initialize(Mesh stock, double pointSpacing, int divisionsX)
        {
            if (stock == null) return;
            GlobalDebugger.Log("StockGrid: Initialize started from MESH.");

            BoundingBox stockBbox = stock.GetBoundingBox(true);
            if (!stockBbox.IsValid) return;

            // Shrinks the XY extent on each edge by a ten-thousandth of the smaller side, so edge
            // samples lie just inside the stock outline rather than exactly on it. Example: a 200
            // x 100 stock gives an offset of 0.01.
            double offset = Math.Min(stockBbox.Diagonal.X, stockBbox.Diagonal.Y) * 0.0001;

            BoundingBox bbox = new BoundingBox(
                stockBbox.Min.X + offset,
                stockBbox.Min.Y + offset,
                stockBbox.Min.Z,
                stockBbox.Max.X - offset,
                stockBbox.Max.Y - offset,
                stockBbox.Max.Z
            );

            Point3d origin = bbox.Min;

            SetupGrid(bbox, origin, pointSpacing, divisionsX, (i, j, tileOrigin, tileWorldWidth, tileWorldDepth, pointsPerTileX, pointsPerTileY) =>
            {
                var tile = new Tile(i, j);
                // The unshrunk box is passed so the ray start height and the floor Z come from the
                // full stock.
                tile.InitializeByRaycasting(tileOrigin, tileWorldWidth, tileWorldDepth, pointsPerTileX, pointsPerTileY, stock, stockBbox);
                return tile;
            });
        }

        private void InitializeFromBBox(BoundingBox bbox, double pointSpacing, int divisionsX)
        {
            Point3d origin = bbox.Min;

            SetupGrid(bbox, origin, pointSpacing, divisionsX, (i, j, tileOrigin, tileWorldWidth, tileWorldDepth, pointsPerTileX, pointsPerTileY) =>
            {
                var tile = new Tile(i, j);
                tile.InitializeFromHeight(tileOrigin, tileWorldWidth, tileWorldDepth, pointsPerTileX, pointsPerTileY, (float)bbox.Max.Z, bbox);
                return tile;
            });
        }

        /// <summary>
        /// createTile takes tile indices, the tile's world origin, its size and its sample counts,
        /// and returns a filled tile. It runs concurrently across columns for the grid, then
        /// serially for the side ring.
        /// </summary>
        private void SetupGrid(BoundingBox bbox, Point3d origin, double pointSpacing, int divisionsX, Func<int, int, Point3d, double, double, int, int, Tile> createTile)
        {
            GlobalDebugger.Start("SetupGrid");
            // Non-positive spacing or division count returns early, leaving the grid uninitialized
            // or keeping a previous one.
            if (pointSpacing <= 0 || divisionsX <= 0) return;

            GridOrigin = origin;
            double stockWidth = bbox.Diagonal.X;
            double stockDepth = bbox.Diagonal.Y;

            if (stockWidth <= 0 || stockDepth <= 0) return;

            DivisionsX = divisionsX;
            TileWorldWidth = stockWidth / DivisionsX;

            // Ensure at least one row in Y
            DivisionsY = (int)Math.Round(stockDepth / TileWorldWidth);
            if (DivisionsY == 0) DivisionsY = 1;
            // Tiles are kept roughly square: the row count is the Y extent over the tile width,
            // rounded, and the depth is then stretched so the rows fill the extent exactly.
            // Example: a 300 x 100 stock with divisionsX 4 gives width 75, and 100 / 75 = 1.33
            // rounds to 1 row of depth 100.
            TileWorldDepth = stockDepth / DivisionsY;

            // The count includes both edges, so neighbouring tiles share a boundary column of
            // samples. A floor of 3 keeps the step nonzero and leaves an interior sample. Example:
            // width 10 with spacing 20 gives Math.Round(0.5) = 0 (round half to even) + 1 = 1,
            // raised to 3, which gives a step of 5.
            int pointsPerTileX = (int)Math.Round(TileWorldWidth / pointSpacing) + 1;
            if (pointsPerTileX < 3) pointsPerTileX = 3;

            int pointsPerTileY = (int)Math.Round(TileWorldDepth / pointSpacing) + 1;
            if (pointsPerTileY < 3) pointsPerTileY = 3;

            _tiles = new Tile[DivisionsX, DivisionsY];
            ConcurrentBag<Rectangle3d> concurrentBBoxes = new ConcurrentBag<Rectangle3d>();
            ConcurrentDictionary<Tuple<int, int>, Tile> concurrentTiles = new ConcurrentDictionary<Tuple<int, int>, Tile>();

            GlobalDebugger.Log($"StockGrid: Pre-loop setup completed. Creating {DivisionsX}x{DivisionsY} tiles in parallel.");
            // Work is split by column i, and each iteration builds that whole column; results go
            // into concurrent collections because iterations run on several threads.
            System.Threading.Tasks.Parallel.For(0, DivisionsX, i =>
            {
                for (int j = 0; j < DivisionsY; j++)
                {
                    Point3d tileOrigin = new Point3d(GridOrigin.X + i * TileWorldWidth, GridOrigin.Y + j * TileWorldDepth, GridOrigin.Z);
                    Tile tile = createTile(i, j, tileOrigin, TileWorldWidth, TileWorldDepth, pointsPerTileX, pointsPerTileY);

                    concurrentTiles[Tuple.Create(i, j)] = tile;
                    concurrentBBoxes.Add(new Rectangle3d(new Plane(tileOrigin, Vector3d.ZAxis), TileWorldWidth, TileWorldDepth));
                }
            });

            // Copying into the array happens on the calling thread after Parallel.For has
            // finished.
            foreach (var kvp in concurrentTiles)
            {
                _tiles[kvp.Key.Item1, kvp.Key.Item2] = kvp.Value;
            }
            TileBoundingBoxes = concurrentBBoxes.ToList();

            GlobalDebugger.Log("StockGrid: Setting boundary flags for tiles...");
            // Set boundary flags
            for (int i = 0; i < DivisionsX; i++)
            {
                for (int j = 0; j < DivisionsY; j++)
                {
                    Tile tile = _tiles[i, j];
                    // Flags accumulate, so a corner tile gets two sides, and a one-column or
                    // one-row grid gets both opposite sides.
                    if (i == 0) tile.BoundarySides |= Boundary.West;
                    if (i == DivisionsX - 1) tile.BoundarySides |= Boundary.East;
                    if (j == 0) tile.BoundarySides |= Boundary.South;
                    if (j == DivisionsY - 1) tile.BoundarySides |= Boundary.North;
                }
            }

            GlobalDebugger.Stop("SetupGrid", "StockGrid: Parallel tile initialization loop completed");
            
            // The ring is built after the array is filled because each side tile links to an
            // existing grid tile.
            CreateSideTilesRing(bbox, pointsPerTileX, pointsPerTileY, createTile);
        }
        
        /// <summary>
        /// Adds a west tile at index -1 and an east tile at DivisionsX for every row, and a south
        /// tile at -1 and a north tile at DivisionsY for every column. That gives 2 × (DivisionsX +
        /// DivisionsY) tiles with no corners. Each is flagged as a side tile, records its side, and
        /// links to the adjacent grid tile through the facing Inner property. They use the same
        /// factory and sample counts as the grid.
        /// </summary>
        private void CreateSideTilesRing(BoundingBox bbox, int pointsPerTileX, int pointsPerTileY, Func<int, int, Point3d, double, double, int, int, Tile> createTile)
        {
            // Clearing stops repeated initialization from piling up old side tiles.
            _sideTiles.Clear();

            for (int j = 0; j < DivisionsY; j++)
            {
                Point3d sideOrigin = new Point3d(GridOrigin.X - TileWorldWidth, GridOrigin.Y + j * TileWorldDepth, GridOrigin.Z);
                Tile sideTile = createTile(-1, j, sideOrigin, TileWorldWidth, TileWorldDepth, pointsPerTileX, pointsPerTileY);
                sideTile.IsSideTile = true;
                sideTile.SideDirection = Boundary.West;
                sideTile.InnerEast = _tiles[0, j];
                _sideTiles.Add(sideTile);
                
                Point3d eastSideOrigin = new Point3d(GridOrigin.X + DivisionsX * TileWorldWidth, GridOrigin.Y + j * TileWorldDepth, GridOrigin.Z);
                Tile eastSideTile = createTile(DivisionsX, j, eastSideOrigin, TileWorldWidth, TileWorldDepth, pointsPerTileX, pointsPerTileY);
                eastSideTile.IsSideTile = true;
                eastSideTile.SideDirection = Boundary.East;
                eastSideTile.InnerWest = _tiles[DivisionsX - 1, j];
                _sideTiles.Add(eastSideTile);
            }

            for (int i = 0; i < DivisionsX; i++)
            {
                Point3d sideOrigin = new Point3d(GridOrigin.X + i * TileWorldWidth, GridOrigin.Y - TileWorldDepth, GridOrigin.Z);
                Tile sideTile = createTile(i, -1, sideOrigin, TileWorldWidth, TileWorldDepth, pointsPerTileX, pointsPerTileY);
                sideTile.IsSideTile = true;
                sideTile.SideDirection = Boundary.South;
                sideTile.InnerNorth = _tiles[i, 0];
                _sideTiles.Add(sideTile);
                
                Point3d northSideOrigin = new Point3d(GridOrigin.X + i * TileWorldWidth, GridOrigin.Y + DivisionsY * TileWorldDepth, GridOrigin.Z);
                Tile northSideTile = createTile(i, DivisionsY, northSideOrigin, TileWorldWidth, TileWorldDepth, pointsPerTileX, pointsPerTileY);
                northSideTile.IsSideTile = true;
                northSideTile.SideDirection = Boundary.North;
                northSideTile.InnerSouth = _tiles[i, DivisionsY - 1];
                _sideTiles.Add(northSideTile);
            }
            
            GlobalDebugger.Log($"StockGrid: Created side tile ring: {_sideTiles.Count} tiles");
        }

        public void Reset()
        {
            if (!IsInitialized) return;
            foreach (var tile in _tiles)
            {
                tile.Reset();
            }
            GlobalDebugger.LogLimited("StockGridReset", "StockGrid: All tiles reset.", 20);
        }

        /// <summary>
        /// Carves a straight move whose tool tip goes linearly from start.Z to end.Z. Tiles are
        /// pre-filtered in XY: the move is dropped to Z 0, each tile box is flattened to Z -1..1
        /// and grown by the radius in X and Y. The filter is conservative, so a tile it passes may
        /// still report no change. The result holds only tiles whose heights actually dropped and
        /// is empty when uninitialized.
        /// </summary>
        public HashSet<Tile> SimulatePath(Point3d start, Point3d end, double radius)
        {
            HashSet<Tile> updatedTiles = new HashSet<Tile>();
            if (!IsInitialized) return updatedTiles;

            Point2d start2d = new Point2d(start.X, start.Y);
            Point2d end2d = new Point2d(end.X, end.Y);
            float startZ = (float)start.Z;
            float endZ = (float)end.Z;

            Line motionLine = new Line(new Point3d(start2d.X, start2d.Y, 0), new Point3d(end2d.X, end2d.Y, 0));

            foreach (var tile in _tiles)
            {
                // The flat Z range contains the move at Z 0, which makes the line–box test depend
                // on X and Y only.
                var inflatedBox = new BoundingBox(tile.BoundingBox.Min.X, tile.BoundingBox.Min.Y, -1, tile.BoundingBox.Max.X, tile.BoundingBox.Max.Y, 1);
                inflatedBox.Inflate(radius, radius, 0);

                if (Intersection.LineBox(motionLine, inflatedBox, 0.001, out _))
                {
                    if (tile.SimulatePath(in start2d, in end2d, radius, startZ, endZ))
                    {
                        updatedTiles.Add(tile);
                    }
                }
            }
            return updatedTiles;
        }

        /// <summary>
        /// Builds a mesh from the given heights, computes vertex normals, and takes vertex i ×
        /// PointsPerTileY + j as the normal of sample (i, j), the same order Tile uses for its
        /// height array. Samples beyond the mesh's vertex count are left unset.
        /// </summary>
        public Normal3B[,] ComputeNormalsForTile(Tile tile, float[,] heights)
        {
            Mesh mesh = Cnc.Visualizers.TileMeshBuilder.BuildMeshFromHeights(tile, heights);
            mesh.Normals.ComputeNormals();
            Normal3B[,] normals = new Normal3B[tile.PointsPerTileX, tile.PointsPerTileY];
            MeshVertexNormalList meshNormals = mesh.Normals;
            for (int i = 0; i < tile.PointsPerTileX; i++)
            {
                for (int j = 0; j < tile.PointsPerTileY; j++)
                {
                    int meshIndex = i * tile.PointsPerTileY + j;
                    if (meshIndex < meshNormals.Count)
                    {
                        normals[i, j] = new Normal3B((Vector3d)meshNormals[meshIndex]);
                    }
                }
            }
            return normals;
        }
    }
}
