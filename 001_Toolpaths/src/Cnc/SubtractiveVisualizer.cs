using Rhino.Display;
using Rhino.Geometry;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Toolpaths.Cnc.Visualizers;
using Toolpaths.Core;

namespace Toolpaths.Cnc
{
    /// <summary>
    /// The internal fields below are shared with the TileUpdateScheduler, which is built with a
    /// reference to this instance, and with callers in the same assembly.
    /// </summary>
    public class SubtractiveVisualizer
    {
        /// <summary>
        /// Compared by reference in SetProgram and HandleChange, so passing the same Program object
        /// again after editing it is not seen as a change.
        /// </summary>
        internal Core.Program _program;
        internal Core.ToolLibrary _toolLibrary;
        /// <summary>
        /// One grid object for the visualizer's whole life; a stock change reinitializes it in
        /// place instead of replacing it.
        /// </summary>
        internal readonly StockGrid _stockGrid = new StockGrid();
        /// <summary>
        /// Frames are appended with StartTime equal to the running TotalTime, which only grows, so
        /// the list is sorted by StartTime and the binary searches in UpdateToolPosition and
        /// PrecomputeAffectedFrames depend on that order.
        /// </summary>
        private readonly List<SimulationFrame> _simulationFrames = new List<SimulationFrame>();
        /// <summary>
        /// Holds one start time per subdivided toolpath piece and one per rapid move; the position
        /// in this list is the snapshot index used throughout. A piece that yields no frames still
        /// adds its time, so neighbouring entries can be equal.
        /// </summary>
        private readonly List<double> _snapshotStartTimes = new List<double>();

        // --- Chunking Fields ---
        private readonly int _numChunksX = 16;
        /// <summary>
        /// The chunk counts are fixed, so a grid with fewer than 16 tiles along an axis leaves some
        /// chunk meshes with no vertices.
        /// </summary>
        private readonly int _numChunksY = 16;
        /// <summary>
        /// Indexed as chunkX + chunkY * _numChunksX; filled in InitializeMeshesAndPools.
        /// </summary>
        internal List<MeshChunk> _meshChunks;
        /// <summary>
        /// Maps each tile to its chunk index; UpdateStockMeshes groups scheduler results with it.
        /// </summary>
        internal Dictionary<Point2i, int> _tileToChunkMap;
        /// <summary>
        /// 16 * 16 = 256 chunks.
        /// </summary>
        internal int NumberOfChunks => _numChunksX * _numChunksY;

        /// <summary>
        /// Only wall meshes that received vertices are added, so a mesh's position in these lists
        /// can differ from the chunk index that produced it.
        /// </summary>
        private readonly List<Mesh> _northWallChunks = new List<Mesh>();
        private readonly List<Mesh> _eastWallChunks = new List<Mesh>();
        private readonly List<Mesh> _southWallChunks = new List<Mesh>();
        private readonly List<Mesh> _westWallChunks = new List<Mesh>();

        /// <summary>
        /// For each boundary tile and side: which wall list holds its segment, the mesh's index in
        /// that list, and the first vertex of the segment's block of three rows (top, roof,
        /// bottom), each as long as the side's point count.
        /// </summary>
        private Dictionary<(Point2i tile, Boundary side), (List<Mesh> chunkList, int chunkIndex, int vertexOffset)> _boundaryTileToChunkMap;
        /// <summary>
        /// Snapshot index to the states of the tiles recorded at that snapshot; a tile appears only
        /// at snapshots where it changed.
        /// </summary>
        internal Dictionary<int, Dictionary<Point2i, TileState>> _historyCache;
        /// <summary>
        /// For each tile, the snapshot indices at which it has a recorded state, in ascending
        /// order.
        /// </summary>
        internal Dictionary<Point2i, List<int>> _tileTimelines;
        /// <summary>
        /// Per tile, the snapshot index last written to its mesh vertices; ResetDisplayStateCache
        /// sets every entry to -1.
        /// </summary>
        internal int[,] _displayStateCache;
        /// <summary>
        /// -1 differs from the starting tool number 0 and holder index 1 used when frames are
        /// built, so the first UpdateToolPosition call always tries to set the tool on the conduit.
        /// </summary>
        internal int _currentToolNumber = -1;
        internal int _currentHolderIndex = -1;
        private readonly TileUpdateScheduler _tileUpdateScheduler;
        /// <summary>
        /// Stays Point3d.Unset until UpdateToolPosition runs with frames present;
        /// GetChunkIndexForCurrentToolPosition returns -1 while it is unset.
        /// </summary>
        public Point3d CurrentToolPosition { get; private set; } = Point3d.Unset;
        public SubtractiveVisualizer()
        {
            // The scheduler is given this instance so it can read the caches and maps above.
            _tileUpdateScheduler = new TileUpdateScheduler(this);
        }
        /// <summary>
        /// Set false by any program or stock change and at the start of a precomputation; set true
        /// when a precomputation ends, including one that threw.
        /// </summary>
        public bool IsPrecomputationDone { get; private set; } = false;
        public bool HasPendingUpdates => _tileUpdateScheduler?.HasPendingUpdates ?? false;
        /// <summary>
        /// Frame count of the last generated program data.
        /// </summary>
        public int TotalFrames { get; private set; }
        /// <summary>
        /// Sum of all frame durations; feedrates are divided by 60 before dividing lengths by them,
        /// so per-minute feeds give a time in seconds.
        /// </summary>
        public double TotalTime { get; private set; }
        // --- Cached properties to detect changes for optimization ---
        private Rhino.Geometry.GeometryBase _lastStock;
        private double _lastPointSpacing;
        private int _lastDivisionsX;
        private double _lastSnapshotDistance;
        private double _lastArcApproximation;

        /// <summary>
        /// Calculates an ideal number of X divisions for a grid tile.
        /// This is based on an analysis of heightmap density vs. G-code complexity.
        /// </summary>
        /// <param name="stock">The stock geometry.</param>
        /// <param name="pointSpacing">The desired XY point spacing.</param>
        /// <returns>An ideal number of divisions for the X dimension.</returns>
        public static int AutoDetermineDivisionsX(Rhino.Geometry.GeometryBase stock, double pointSpacing)
        {
            // 32 is returned for missing stock, a spacing at or below 1e-06, an invalid bounding
            // box or a zero-width or zero-depth box.
            if (stock == null || pointSpacing <= 1e-06)
            {
                return 32;
            }

            // GetBoundingBox(true) asks Rhino for the accurate box rather than the fast estimate.
            var bbox = stock.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                return 32;
            }

            double stockWidth = bbox.Max.X - bbox.Min.X;
            double stockHeight = bbox.Max.Y - bbox.Min.Y;

            if (stockWidth <= 1e-06 || stockHeight <= 1e-06)
            {
                return 32;
            }

            // M is the number of points in the minimum heightmap (using PointSpacing as the resolution proxy).
            long m = (long)(stockWidth / pointSpacing * (stockHeight / pointSpacing));

            // N(M) = 0.76 * M^0.458 is the regression formula for complexity proxy (snapshots per unit area).
            double snapshotsPerArea = 0.76 * Math.Pow(m, 0.458);

            // targetTotalArea = N(M) * PointSpacing^2 is the optimal tile area (in world units^2), with N(M) clamped to [36, 1024].
            double targetTotalArea = Math.Max(36.0, Math.Min(1024.0, snapshotsPerArea)) * pointSpacing * pointSpacing;

            // Solve for DivisionsX: x = sqrt((StockArea / TargetTotalArea) * AspectRatio)
            double stockArea = stockWidth * stockHeight;
            // Since area times aspect ratio equals width squared, x reduces to width /
            // sqrt(targetTotalArea), so tiles come out close to square with side
            // sqrt(targetTotalArea). Example: a 100 by 50 stock at spacing 1 gives m = 5000, 0.76
            // * 5000^0.458 ≈ 37.6 (inside the clamp), target area ≈ 37.6, and x = sqrt(5000 / 37.6
            // * 2) ≈ 16.3.
            double aspectRatio = stockWidth / stockHeight;
            double x = Math.Sqrt((stockArea / targetTotalArea) * aspectRatio);

            // The 16.3 above rounds to 16 divisions; Math.Round rounds halves to even, and the
            // result is never below 1.
            return (int)Math.Max(1, Math.Round(x));
        }

        /// <summary>
        /// Mesh stock overload; the work is in HandleChange, which calls the lambda only when the
        /// stock's bounding box, the spacing or the division count has changed.
        /// </summary>
        public void SetProgramAndStock(Core.Program program, Core.ToolLibrary toolLibrary, Mesh stock, double pointSpacing, int divisionsX, double snapshotDistance, double arcApproximation)
        {
            HandleChange(program, toolLibrary, stock, pointSpacing, divisionsX, snapshotDistance, arcApproximation,
                () => {
                    _stockGrid.Initialize(stock, pointSpacing, divisionsX);
                    // _lastStock is stored before HandleChange calls InitializeMeshesAndPools,
                    // whose wall build reads its bounding box; this order must stay.
                    _lastStock = stock.DuplicateMesh();
                });
        }

        /// <summary>
        /// Brep stock overload; same flow as the Mesh version.
        /// </summary>
        public void SetProgramAndStock(Core.Program program, Core.ToolLibrary toolLibrary, Brep stock, double pointSpacing, int divisionsX, double snapshotDistance, double arcApproximation)
        {
            HandleChange(program, toolLibrary, stock, pointSpacing, divisionsX, snapshotDistance, arcApproximation,
                () => {
                    _stockGrid.Initialize(stock, pointSpacing, divisionsX);
                    // As in the Mesh overload, this copy must be in place before the meshes and
                    // walls are rebuilt.
                    _lastStock = stock.DuplicateBrep();
                });
        }

        /// <summary>
        /// Updates only the program side: frames, snapshot times and toolpath lines are rebuilt,
        /// while the stock grid and meshes are left as they are.
        /// </summary>
        public void SetProgram(Core.Program program, Core.ToolLibrary toolLibrary, double snapshotDistance, double arcApproximation)
        {
            // Distances are compared within 1e-06, so values that differ by less than that do not
            // trigger a rebuild.
            if (this._program != program || this._toolLibrary != toolLibrary || Math.Abs(_lastSnapshotDistance - snapshotDistance) > 1e-06 || Math.Abs(_lastArcApproximation - arcApproximation) > 1e-06)
            {
                this._program = program;
                this._toolLibrary = toolLibrary;
                _lastSnapshotDistance = snapshotDistance;
                _lastArcApproximation = arcApproximation;
                this.GenerateSimulationData(program, snapshotDistance, arcApproximation);
                IsPrecomputationDone = false; // Invalidate results
            }
        }

        /// <summary>
        /// Shared by both SetProgramAndStock overloads. Both change tests are evaluated before any
        /// cached value is overwritten, and either one being true clears IsPrecomputationDone so
        /// old history is not used with new inputs.
        /// </summary>
        private void HandleChange(
            Core.Program program,
            Core.ToolLibrary toolLibrary,
            GeometryBase stock,
            double pointSpacing,
            int divisionsX,
            double snapshotDistance,
            double arcApproximation,
            Action initializeAction)
        {
            bool programChanged = this._program != program || this._toolLibrary != toolLibrary || Math.Abs(_lastSnapshotDistance - snapshotDistance) > 1e-06 || Math.Abs(_lastArcApproximation - arcApproximation) > 1e-06;
            // A stock is treated as changed only when its bounding box differs, so a different
            // shape with the same box, spacing and divisions keeps the existing grid; the first
            // call always initializes because _lastStock is null.
            bool stockGeometryChanged = _lastStock == null || 
                                       !_lastStock.GetBoundingBox(true).Equals(stock.GetBoundingBox(true)) ||
                                       Math.Abs(_lastPointSpacing - pointSpacing) > 1e-06 ||
                                       _lastDivisionsX != divisionsX;
            // Handle program/snapshot changes
            if (programChanged)
            {
                this._program = program;
                this._toolLibrary = toolLibrary;
                _lastSnapshotDistance = snapshotDistance;
                _lastArcApproximation = arcApproximation;
                this.GenerateSimulationData(program, snapshotDistance, arcApproximation);
                IsPrecomputationDone = false; // Invalidate results
            }

            // Handle stock/grid changes
            if (stockGeometryChanged)
            {
                // Runs the overload's lambda, which initializes the grid and stores _lastStock,
                // and then rebuilds the top and wall meshes from the fresh grid.
                initializeAction();
                InitializeMeshesAndPools();
                _lastPointSpacing = pointSpacing;
                _lastDivisionsX = divisionsX;
                IsPrecomputationDone = false; // Invalidate results
            }
        }


        /// <summary>
        /// fineStep is handed to Tile.SimulatePath for every frame. If the grid is not initialized
        /// or there are no frames, the method returns before the try block, so IsPrecomputationDone
        /// stays false.
        /// </summary>
        public async Task RunPrecomputationAsync(double fineStep)
        {
            IsPrecomputationDone = false;
            if (!_stockGrid.IsInitialized || _simulationFrames.Count == 0) return;

            try
            {
                // All heavy work runs on a thread-pool task, so the awaiting caller resumes only
                // after histories and timelines are built.
                await Task.Run(() =>
                {
                    var stopwatch = Stopwatch.StartNew();

                    // Recreates the history cache and display cache and resets the scheduler
                    // before any tile is replayed.
                    InitializeCacheStructures();
                    
                    // Built serially before the parallel loop, so each tile's list of frames is
                    // fixed and only read while tiles run concurrently.
                    var affectedFramesCache = PrecomputeAffectedFrames();
                    // Concurrent because each parallel iteration adds its own tile's history.
                    var perTileHistories = new ConcurrentDictionary<Point2i, Dictionary<int, TileState>>();
                    
                    // Each iteration touches only its own tile object and its own history
                    // dictionary, so tiles can be simulated in parallel without locks.
                    Parallel.ForEach(_stockGrid.AllTiles, tile =>
                    {
                        var tileKey = new Point2i(tile.X, tile.Y);
                        // Tiles that no frame reaches are skipped entirely, are not reset and get
                        // no history entry.
                        if (!affectedFramesCache.TryGetValue(tileKey, out var frameGroups)) return;

                        tile.Reset();
                        var tileHistory = new Dictionary<int, TileState>();
                        bool historyAdded = false;

                        // The SortedDictionary yields snapshot groups in ascending index, and
                        // frames inside a group keep program order, so cuts are replayed in time
                        // order.
                        foreach (var group in frameGroups)
                        {
                            int snapshotIndex = group.Key;
                            foreach (var frame in group.Value)
                            {
                                // Arguments are the move's XY line, the tool radius, the start and
                                // end Z as floats, and fineStep; a true result marks the current
                                // snapshot as needing a record.
                                if (tile.SimulatePath(
                                    new Point2d(frame.Start.X, frame.Start.Y),
                                    new Point2d(frame.End.X, frame.End.Y),
                                    frame.ToolDiameter / 2.0,
                                    (float)frame.Start.Z,
                                    (float)frame.End.Z,
                                    fineStep))
                                {
                                    historyAdded = true;
                                }
                            }

                            // A state is recorded once per snapshot group, after all of that
                            // group's frames, and only if some frame in the group returned true.
                            if (historyAdded)
                            {
                                float[,] currentHeights = tile.GetCurrentHeights2D();
                                // A heightmap within 0.001 of its first value is stored as a
                                // single flat height instead of full arrays.
                                if (IsFlatHeightmap(currentHeights, out float flatHeight))
                                {
                                    tileHistory[snapshotIndex] = TileState.CreateFlat(flatHeight);
                                }
                                else
                                {
                                    // The stored heights are a separate array from the one
                                    // returned by the tile, so later frames in this replay cannot
                                    // change a recorded snapshot.
                                    float[,] heightsCopy = (float[,])currentHeights.Clone();
                                    var normalsArray = ComputeNormalsFromHeightmap(tile, currentHeights);
                                    tileHistory[snapshotIndex] = new TileState(heightsCopy, normalsArray);
                                }
                                // Cleared so the next snapshot group is judged only by its own
                                // frames.
                                historyAdded = false;
                            }
                        }
                        // Tiles whose frames never returned true leave no entry, and the scheduler
                        // sees no states for them.
                        if (tileHistory.Count > 0) perTileHistories[tileKey] = tileHistory;
                    });

                    // Merging and timeline building run serially after the parallel loop has
                    // finished writing.
                    MergeHistories(perTileHistories);
                    BuildTileTimelines();
                    
                    stopwatch.Stop();
                    GlobalDebugger.Log($"Precomputation took {stopwatch.Elapsed.TotalMilliseconds:F3}ms.");
                });
            }
            catch (Exception ex)
            {
                GlobalDebugger.Log($"Error during precomputation: {ex.Message}");
            }
            finally
            {
                // Runs on success and failure alike, so after an exception UpdateStockMeshes works
                // from whatever caches were built.
                IsPrecomputationDone = true;
            }
        }

        /// <summary>
        /// Compares every point with heights[0, 0], not pairwise, so values from 4.9991 to 5.0009
        /// against a first value of 5.0 count as flat while 5.002 does not. The array needs at
        /// least one element because [0, 0] is read first.
        /// </summary>
        private static bool IsFlatHeightmap(float[,] heights, out float flatHeight, float epsilon = 0.001f)
        {
            flatHeight = heights[0, 0];
            int headcount = heights.GetLength(0);
            int heightcount = heights.GetLength(1);
            for (int x = 0; x < headcount; x++)
            {
                for (int y = 0; y < heightcount; y++)
                {
                    if (Math.Abs(heights[x, y] - flatHeight) > epsilon)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// For every frame, finds its snapshot group and the tiles it may cut, giving tile to
        /// snapshot index to frames in program order. Returns an empty map when the grid is not
        /// initialized or there are no snapshot times.
        /// </summary>
        private Dictionary<Point2i, SortedDictionary<int, List<SimulationFrame>>> PrecomputeAffectedFrames()
        {
            var affectedFramesPerTile = new Dictionary<Point2i, SortedDictionary<int, List<SimulationFrame>>>();
            if (!_stockGrid.IsInitialized || _snapshotStartTimes.Count == 0) return affectedFramesPerTile;
            double invTileWidth = 1.0 / _stockGrid.TileWorldWidth;
            double invTileDepth = 1.0 / _stockGrid.TileWorldDepth;
            var gridOrigin = _stockGrid.GridOrigin;
            int divX = _stockGrid.DivisionsX;
            int divY = _stockGrid.DivisionsY;

            for (int i = 0; i < _simulationFrames.Count; i++)
            {
                var frame = _simulationFrames[i];
                
                // BinarySearch returns the bitwise complement of the insertion point when the time
                // is not found, so ~index - 1 is the last snapshot starting before the frame.
                // Example: start times [0, 2.5, 7] and a frame at 3.1 give insertion point 2 and
                // snapshot 1.
                int snapshotIndex = _snapshotStartTimes.BinarySearch(frame.StartTime);
                if (snapshotIndex < 0) snapshotIndex = ~snapshotIndex - 1;
                // Guards the case where no snapshot starts at or before the frame, which would
                // otherwise give -1.
                snapshotIndex = Math.Max(0, snapshotIndex);

                var radius = frame.ToolDiameter / 2.0;
                // Z is dropped to 0 and the test boxes span Z -1 to 1, so the overlap test is
                // purely in XY.
                var segment = new Line(new Point3d(frame.Start.X, frame.Start.Y, 0), new Point3d(frame.End.X, frame.End.Y, 0));
                var moveBbox = new BoundingBox(Math.Min(frame.Start.X, frame.End.X) - radius, Math.Min(frame.Start.Y, frame.End.Y) - radius, -1,
                                             Math.Max(frame.Start.X, frame.End.X) + radius, Math.Max(frame.Start.Y, frame.End.Y) + radius, 1);

                // Tile range covered by the move's box padded by the radius, clamped to the grid.
                // Example: origin X 0, tile width 6.25 and a padded min X of 10 give floor(1.6) =
                // tile column 1.
                int startX = Math.Max(0, (int)Math.Floor((moveBbox.Min.X - gridOrigin.X) * invTileWidth));
                int endX = Math.Min(divX - 1, (int)Math.Floor((moveBbox.Max.X - gridOrigin.X) * invTileWidth));
                int startY = Math.Max(0, (int)Math.Floor((moveBbox.Min.Y - gridOrigin.Y) * invTileDepth));
                int endY = Math.Min(divY - 1, (int)Math.Floor((moveBbox.Max.Y - gridOrigin.Y) * invTileDepth));

                for (int tx = startX; tx <= endX; tx++)
                {
                    for (int ty = startY; ty <= endY; ty++)
                    {
                        var tile = _stockGrid.GetTile(tx, ty);
                        var tileBbox = new BoundingBox(tile.BoundingBox.Min.X, tile.BoundingBox.Min.Y, -1, tile.BoundingBox.Max.X, tile.BoundingBox.Max.Y, 1);
                        // Growing the tile box by the radius in X and Y lets a segment that passes
                        // within the radius of the tile count as touching it; the grown box has
                        // square corners, so a few tiles slightly beyond the radius are also
                        // listed and SimulatePath decides whether they change.
                        tileBbox.Inflate(radius, radius, 0);

                        // Exact check after the coarse range; 0.001 is the intersection tolerance.
                        if (Rhino.Geometry.Intersect.Intersection.LineBox(segment, tileBbox, 0.001, out _))
                        {
                            var tileKey = new Point2i(tx, ty);
                            if (!affectedFramesPerTile.TryGetValue(tileKey, out var snapshotMap))
                                affectedFramesPerTile[tileKey] = snapshotMap = new SortedDictionary<int, List<SimulationFrame>>();
                            
                            if (!snapshotMap.TryGetValue(snapshotIndex, out var framesList))
                                snapshotMap[snapshotIndex] = framesList = new List<SimulationFrame>();
                            
                            // Frames are visited in program order, so each list stays in program
                            // order.
                            framesList.Add(frame);
                        }
                    }
                }
            }
            return affectedFramesPerTile;
        }

        /// <summary>
        /// Turns the per-tile maps into per-snapshot maps in _historyCache; each tile key comes
        /// from one tile, so enumeration order does not change the result.
        /// </summary>
        private void MergeHistories(ConcurrentDictionary<Point2i, Dictionary<int, TileState>> perTileHistories)
        {
            // _historyCache must already exist; InitializeCacheStructures creates it earlier in
            // the same run.
            _historyCache.Clear();
            foreach (var tileEntry in perTileHistories)
            {
                foreach (var snapshotEntry in tileEntry.Value)
                {
                    if (!_historyCache.TryGetValue(snapshotEntry.Key, out var snapshotDict))
                        _historyCache[snapshotEntry.Key] = snapshotDict = new Dictionary<Point2i, TileState>();
                    
                    snapshotDict[tileEntry.Key] = snapshotEntry.Value;
                }
            }
        }

        /// <summary>
        /// Rebuilds the per-tile lists of snapshot indices from _historyCache.
        /// </summary>
        private void BuildTileTimelines()
        {
            // Assigned first so the field is an empty dictionary rather than stale when there is
            // no history.
            _tileTimelines = new Dictionary<Point2i, List<int>>();
            if (_historyCache == null || _historyCache.Count == 0) return;

            var tempTimelines = new Dictionary<Point2i, List<int>>();
            var sortedSnapshotIndices = _historyCache.Keys.ToList();
            // Snapshots are walked in ascending order so every timeline comes out sorted. Example:
            // a tile recorded at snapshots 7, 2 and 15 gets [2, 7, 15].
            sortedSnapshotIndices.Sort();

            foreach (int snapshotIndex in sortedSnapshotIndices)
            {
                foreach (var pointInState in _historyCache[snapshotIndex].Keys)
                {
                    if (!tempTimelines.TryGetValue(pointInState, out var timeline))
                        tempTimelines[pointInState] = timeline = new List<int>();
                    timeline.Add(snapshotIndex);
                }
            }
            _tileTimelines = tempTimelines;
        }

        /// <summary>
        /// Per-point normals by central differences on the grid, clamping to the point itself at
        /// edges. Used for initial meshes, precomputed states and restored initial states.
        /// </summary>
        private Normal3B[,] ComputeNormalsFromHeightmap(Tile tile, float[,] heights)
        {
            int pointsX = heights.GetLength(0);
            int pointsY = heights.GetLength(1);
            var normals2D = new Normal3B[pointsX, pointsY];

            // Spacing comes from the tile's point counts; one point along an axis gives 0, which
            // selects the all-up fallback below.
            double spacingX = tile.PointsPerTileX > 1 ? tile.TileWorldWidth / (tile.PointsPerTileX - 1) : 0;
            double spacingY = tile.PointsPerTileY > 1 ? tile.TileWorldDepth / (tile.PointsPerTileY - 1) : 0;

            // Degenerate spacing makes slopes meaningless, so every normal is +Z.
            if (spacingX <= 1e-07 || spacingY <= 1e-07)
            {
                var flatNormal = new Normal3B(Vector3d.ZAxis);
                for (int i = 0; i < pointsX; i++)
                    for (int j = 0; j < pointsY; j++)
                        normals2D[i, j] = flatNormal;
                return normals2D;
            }

            for (int i = 0; i < pointsX; i++)
            {
                for (int j = 0; j < pointsY; j++)
                {
                    float hxMinus = heights[(i > 0) ? i - 1 : i, j];
                    float hxPlus = heights[(i < pointsX - 1) ? i + 1 : i, j];
                    float hyMinus = heights[i, (j > 0) ? j - 1 : j];
                    float hyPlus = heights[i, (j < pointsY - 1) ? j + 1 : j];

                    // The cross product of these tangents is (-2sy*dhx, -2sx*dhy, 4*sx*sy), whose
                    // Z is positive, so normals point up. Example: sx = sy = 1 with heights 0 and
                    // 2 on either side in X gives (-4, 0, 4), about (-0.707, 0, 0.707) after
                    // unitizing.
                    var tangentX = new Vector3d(2 * spacingX, 0, hxPlus - hxMinus);
                    var tangentY = new Vector3d(0, 2 * spacingY, hyPlus - hyMinus);
                    var normal = Vector3d.CrossProduct(tangentX, tangentY);
                    
                    normal.Unitize();
                    // Falls back to +Z if unitizing fails and leaves an invalid or zero vector.
                    normals2D[i, j] = new Normal3B(normal.IsValid && !normal.IsZero ? normal : Vector3d.ZAxis);
                }
            }
            return normals2D;
        }

        /// <summary>
        /// Called at the start of each precomputation; the display cache is sized to the grid's
        /// divisions and only created when the grid exists.
        /// </summary>
        private void InitializeCacheStructures()
        {
            _historyCache = new Dictionary<int, Dictionary<Point2i, TileState>>();
            if (_stockGrid.IsInitialized)
            {
                _displayStateCache = new int[_stockGrid.DivisionsX, _stockGrid.DivisionsY];
                _tileUpdateScheduler.Reset();
                ResetDisplayStateCache();
            }
        }

        /// <summary>
        /// Marks every tile as showing no snapshot; safe to call before the cache exists.
        /// </summary>
        private void ResetDisplayStateCache()
        {
            if (_displayStateCache == null) return;
            Array.Clear(_displayStateCache, 0, _displayStateCache.Length);
            for (int i = 0; i < _displayStateCache.GetLength(0); i++)
                for (int j = 0; j < _displayStateCache.GetLength(1); j++)
                    _displayStateCache[i, j] = -1;
        }

        /// <summary>
        /// Rebuilds every top-surface chunk mesh from the tiles' current heights, then rebuilds the
        /// walls. The chunk list and tile map are created before the grid check, so they exist,
        /// empty, even without a grid.
        /// </summary>
        private void InitializeMeshesAndPools()
        {
            var sw = Stopwatch.StartNew();
            GlobalDebugger.Clear();
            GlobalDebugger.Log("[VIS] Starting efficient mesh initialization with rectangular chunks...");

            int totalChunks = NumberOfChunks;
            _meshChunks = new List<MeshChunk>(totalChunks);
            for (int i = 0; i < totalChunks; i++) _meshChunks.Add(new MeshChunk());
            _tileToChunkMap = new Dictionary<Point2i, int>();
            
            if (!_stockGrid.IsInitialized) return;

            var tilesByChunk = new Dictionary<int, List<Tile>>();
            foreach (var tile in _stockGrid.AllTiles)
            {
                var tileKey = new Point2i(tile.X, tile.Y);
                // Scales the tile column into 16 chunk columns. Example: with 40 divisions, tile 2
                // gives 0.8, chunk 0, tile 3 gives 1.2, chunk 1, and tile 39 gives 15.6, chunk 15;
                // with fewer than 16 divisions some chunk columns get no tiles.
                int chunkX = (int)((double)tile.X / _stockGrid.DivisionsX * _numChunksX);
                int chunkY = (int)((double)tile.Y / _stockGrid.DivisionsY * _numChunksY);
                // Keeps the chunk index within range should the scaled value reach 16.
                chunkX = Math.Min(chunkX, _numChunksX - 1);
                chunkY = Math.Min(chunkY, _numChunksY - 1);
                int chunkIndex = chunkX + (chunkY * _numChunksX);
                _tileToChunkMap[tileKey] = chunkIndex;
                if (!tilesByChunk.ContainsKey(chunkIndex)) tilesByChunk[chunkIndex] = new List<Tile>();
                tilesByChunk[chunkIndex].Add(tile);
            }
            GlobalDebugger.Log($"[VIS] Tiles partitioned into a {_numChunksX}x{_numChunksY} grid.");

            // One iteration per chunk, so each chunk mesh and its offset map are written by a
            // single thread; the shared tile-to-chunk map was filled serially above.
            Parallel.ForEach(tilesByChunk, kvp =>
            {
                var chunk = _meshChunks[kvp.Key];
                foreach (var tile in kvp.Value)
                {
                    var tileKey = new Point2i(tile.X, tile.Y);
                    
                    // Get both heights and normals from the source tile
                    float[,] heights = tile.GetCurrentHeights2D();
                    Normal3B[,] normals = ComputeNormalsFromHeightmap(tile, heights);
                    
                    // The tile's vertices start at the chunk's current count, and vertex (x, y)
                    // sits at offset + x * pointsY + y; UpdateStockMeshes writes heights back
                    // using this same layout.
                    int offset = chunk.Mesh.Vertices.Count;
                    chunk.TileVertexOffsetMap[tileKey] = offset;

                    int pointsX = tile.PointsPerTileX;
                    int pointsY = tile.PointsPerTileY;
                    // Needs at least two points per axis; with one point the spacing would be
                    // infinite or undefined.
                    double spacingX = tile.TileWorldWidth / (pointsX - 1);
                    double spacingY = tile.TileWorldDepth / (pointsY - 1);

                    for (int x = 0; x < pointsX; x++)
                    {
                        for (int y = 0; y < pointsY; y++)
                        {
                            double worldX = tile.Origin.X + x * spacingX;
                            double worldY = tile.Origin.Y + y * spacingY;
                            // X and Y are set here once; later updates change only Z and normals.
                            chunk.Mesh.Vertices.Add(worldX, worldY, heights[x, y]);
                            // Add the initial normal vector
                            chunk.Mesh.Normals.Add(normals[x, y].ToVector3f());
                        }
                    }
                    for (int i = 0; i < pointsX - 1; i++)
                    {
                        for (int j = 0; j < pointsY - 1; j++)
                        {
                            // The four corners of cell (i, j) in the same x-major layout as the
                            // vertices.
                            int v1 = offset + i * pointsY + j;
                            int v2 = offset + (i + 1) * pointsY + j;
                            int v3 = offset + (i + 1) * pointsY + (j + 1);
                            int v4 = offset + i * pointsY + (j + 1);
                            // Quads joining neighbouring grid points, wound v1, v2, v3, v4 so
                            // faces point the same way as the upward normals.
                            chunk.Mesh.Faces.AddFace(v1, v2, v3, v4);
                        }
                    }
                }
            });

            GlobalDebugger.Log($"[VIS] Parallel chunk construction took {sw.Elapsed.TotalMilliseconds:F3}ms.");
            sw.Restart();

            // Compaction runs serially after every chunk has been filled.
            foreach (var chunk in _meshChunks) chunk.Mesh.Compact();
            GlobalDebugger.Log($"[VIS] Final mesh compaction took {sw.Elapsed.TotalMilliseconds:F3}ms.");

            // Walls are built last and read _lastStock's bounding box for the stock bottom.
            BuildChunkedSideWalls();
        }

        /// <summary>
        /// Does nothing without a grid. Rebuilds meshes from the reset grid, marks every tile as
        /// showing no snapshot and forgets the current tool, but keeps the history cache and
        /// IsPrecomputationDone as they are.
        /// </summary>
        public void Reset()
        {
            if (!_stockGrid.IsInitialized) return;
            _stockGrid.Reset();
            InitializeMeshesAndPools();
            ResetDisplayStateCache();
            _currentToolNumber = -1;
            _currentHolderIndex = -1;
            _tileUpdateScheduler?.Reset();
        }

        /// <summary>
        /// Returns a new list each call holding the chunk meshes followed by the north, east, south
        /// and west walls; the list holds the same Mesh instances that UpdateStockMeshes edits in
        /// place.
        /// </summary>
        public List<Mesh> GetInitialStateMeshes()
        {
            // Combine all chunks for viewport baking
            var allMeshes = _meshChunks?.Select(c => c.Mesh).ToList();
            // Add the side walls to the list of meshes to be displayed
            if (allMeshes == null)
            {
                allMeshes = new List<Mesh>();
            }
            allMeshes.AddRange(_northWallChunks);
            allMeshes.AddRange(_eastWallChunks);
            allMeshes.AddRange(_southWallChunks);
            allMeshes.AddRange(_westWallChunks);

            return allMeshes;
        }

        internal int GetChunkIndexForTile(Point2i tileKey)
        {
            // -1 when meshes have not been built or the tile is not mapped.
            return (_tileToChunkMap != null && _tileToChunkMap.TryGetValue(tileKey, out int index)) ? index : -1;
        }

        /// <summary>
        /// Gets the index of the chunk currently containing the tool position.
        /// </summary>
        /// <returns>The chunk index, or -1 if the position is unset or invalid.</returns>
        internal int GetChunkIndexForCurrentToolPosition()
        {
            if (!_stockGrid.IsInitialized || !CurrentToolPosition.IsValid)
                return -1;

            // Converts the tool's XY to a tile, then to that tile's chunk.
            _stockGrid.GetTileIndex(CurrentToolPosition.X, CurrentToolPosition.Y, out int x, out int y);
            return GetChunkIndexForTile(new Point2i(x, y));
        }

        /// <summary>
        /// Gets the collection of tile keys that belong to a specific chunk.
        /// </summary>
        /// <param name="chunkIndex">The index of the chunk.</param>
        /// <returns>An enumerable of tile keys, or an empty enumerable if the chunk doesn't exist.</returns>
        internal IEnumerable<Point2i> GetTilesForChunk(int chunkIndex)
        {
            if (_meshChunks == null || chunkIndex < 0 || chunkIndex >= _meshChunks.Count)
                return Enumerable.Empty<Point2i>();

            // Returns the chunk's own key collection, not a copy.
            return _meshChunks[chunkIndex].TileVertexOffsetMap.Keys;
        }

        /// <summary>
        /// normalizedTime is scaled by TotalTime, the frame whose start is at or before that time
        /// is found, and the tool is placed by linear interpolation inside it. Example: frames
        /// starting at 0, 0.5 and 1.2 and a time of 0.9 pick frame 1, with progress (0.9 - 0.5) /
        /// 0.7 ≈ 0.57.
        /// </summary>
        public void UpdateToolPosition(double normalizedTime, CncDisplayConduit conduit)
        {
            if (_simulationFrames.Count == 0)
            {
                CurrentToolPosition = Point3d.Unset;
                return;
            }

            double absoluteTime = normalizedTime * TotalTime;
            // A probe frame carrying only the search time is compared by StartTime, matching the
            // list's sort order.
            int frameIndex = _simulationFrames.BinarySearch(new SimulationFrame(Point3d.Unset, Point3d.Unset, 0, 0, 0, absoluteTime, 0), Comparer<SimulationFrame>.Create((a, b) => a.StartTime.CompareTo(b.StartTime)));
            if (frameIndex < 0) frameIndex = ~frameIndex - 1;
            // Clamping keeps times before the start on frame 0 and times past the end on the last
            // frame; the progress clamp below then holds the tool at that frame's start or end.
            frameIndex = Math.Max(0, Math.Min(_simulationFrames.Count - 1, frameIndex));

            var frame = _simulationFrames[frameIndex];
            if (frame.ToolNumber != _currentToolNumber || frame.HolderIndex != _currentHolderIndex)
            {
                // If the tool number is not in the library, the cached tool and holder are not
                // updated, so the lookup runs again on the next call.
                if (_toolLibrary.Tools.TryGetValue(frame.ToolNumber, out var toolData))
                {
                    // Holder indices are 1-based: index 2 with three holders gives Holders[1],
                    // while 0 or an index past the list gives a null holder.
                    HolderData holderData = (frame.HolderIndex > 0 && _toolLibrary.Holders.Count >= frame.HolderIndex) ? _toolLibrary.Holders[frame.HolderIndex - 1] : null;
                    conduit.SetTool(toolData, holderData);
                    _currentToolNumber = frame.ToolNumber;
                    _currentHolderIndex = frame.HolderIndex;
                }
            }
            
            var timeIntoFrame = absoluteTime - frame.StartTime;
            // A zero-duration frame counts as finished, so the tool sits at its end point.
            var frameProgress = frame.Duration > 0 ? (timeIntoFrame / frame.Duration) : 1.0;
            CurrentToolPosition = frame.Start + (frame.End - frame.Start) * Math.Max(0.0, Math.Min(1.0, frameProgress));

            conduit.UpdateToolTransform(Transform.Translation((Vector3d)CurrentToolPosition));
        }
        
        /// <summary>
        /// Applies the scheduler's changes for the current time. A time before the first snapshot
        /// gives snapshot index -1. Every exception is caught and logged, so a failure leaves
        /// meshes partly updated rather than stopping playback.
        /// </summary>
        public void UpdateStockMeshes(double normalizedTime)
        {
            try
            {
                if (!IsPrecomputationDone || _simulationFrames.Count == 0 || _tileUpdateScheduler == null) return;

                double absoluteTime = normalizedTime * TotalTime;
                int snapshotIndex = _snapshotStartTimes.BinarySearch(absoluteTime);
                snapshotIndex = (snapshotIndex >= 0) ? snapshotIndex : (~snapshotIndex - 1);

                // The scheduler returns, per tile, the state to show and its snapshot index;
                // grouping by chunk lets each chunk mesh be handled in one pass.
                var changesByChunk = _tileUpdateScheduler.Update(snapshotIndex)
                    .GroupBy(kvp => _tileToChunkMap[kvp.Key])
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var chunkUpdate in changesByChunk)
                {
                    var chunk = _meshChunks[chunkUpdate.Key];
                    foreach (var update in chunkUpdate.Value)
                    {
                        Point2i tileKey = update.Key;
                        // Null means the tile has no recorded state to show, and its initial
                        // heights are restored below.
                        TileState state = update.Value.initialState;
                        int newIndex = update.Value.snapshotIndex;

                        // Tiles without an offset in this chunk are skipped and their display
                        // cache entry is left unchanged.
                        if (chunk.TileVertexOffsetMap.TryGetValue(tileKey, out int offset))
                        {
                            var currentTile = _stockGrid.GetTile(tileKey.X, tileKey.Y);
                            int pointsX = currentTile.PointsPerTileX;
                            int pointsY = currentTile.PointsPerTileY;

                            if (state != null)
                            {
                                // Flat states write the one height to every vertex and point every
                                // normal straight up.
                                if (state.IsFlat)
                                {
                                    for (int i = 0; i < pointsX * pointsY; i++)
                                    {
                                        int vertexIndex = offset + i;
                                        var v = chunk.Mesh.Vertices[vertexIndex];
                                        chunk.Mesh.Vertices.SetVertex(vertexIndex, v.X, v.Y, (float)state.FlatHeight);
                                        chunk.Mesh.Normals.SetNormal(vertexIndex, Vector3f.ZAxis);
                                    }
                                }
                                else
                                {
                                    float[,] snapshotHeights = state.Heights;
                                    Normal3B[,] snapshotNormals = state.Normals;
                                    for (int i = 0; i < pointsX; i++)
                                    {
                                        for (int j = 0; j < pointsY; j++)
                                        {
                                            // Same x-major index as used when the chunk was built.
                                            int indexInTile = i * pointsY + j;
                                            int vertexIndex = offset + indexInTile;
                                            var v = chunk.Mesh.Vertices[vertexIndex];
                                            chunk.Mesh.Vertices.SetVertex(vertexIndex, v.X, v.Y, snapshotHeights[i, j]);
                                            chunk.Mesh.Normals.SetNormal(vertexIndex, snapshotNormals[i, j].ToVector3f());
                                        }
                                    }
                                }
                            }
                            else
                            {
                                float[,] initialHeights2D = new float[pointsX, pointsY];
                                // Initial heights are read as a flat array in the same x-major
                                // order, copied to 2D only for the normal calculation.
                                float[] initialHeights1D = currentTile.GetInitialHeights1D();
                                for (int i = 0; i < pointsX; i++)
                                    for (int j = 0; j < pointsY; j++)
                                        initialHeights2D[i, j] = initialHeights1D[i * pointsY + j];
                                
                                var initialNormals = ComputeNormalsFromHeightmap(currentTile, initialHeights2D);

                                for (int i = 0; i < pointsX; i++)
                                {
                                    for (int j = 0; j < pointsY; j++)
                                    {
                                        int indexInTile = i * pointsY + j;
                                        int vertexIndex = offset + indexInTile;
                                        var v = chunk.Mesh.Vertices[vertexIndex];
                                        chunk.Mesh.Vertices.SetVertex(vertexIndex, v.X, v.Y, initialHeights1D[indexInTile]);
                                        chunk.Mesh.Normals.SetNormal(vertexIndex, initialNormals[i, j].ToVector3f());
                                    }
                                }
                            }

                            // A corner tile shows one wall segment on each of its boundary sides.
                            foreach (var side in new[] { Boundary.North, Boundary.East, Boundary.South, Boundary.West })
                            if (_boundaryTileToChunkMap.TryGetValue((tileKey, side), out var wallChunkInfo))
                            {
                                // Updates this side's wall segment: its top row follows the new
                                // edge heights, and the second row of the block, the flat roof
                                // that BuildWallSegmentForTile set to the tile's lowest edge
                                // height, is moved as well. The bottom row, the third, is not
                                // written here. Wall normals are computed only when walls are
                                // built and are not changed here.
                                var wallChunkMesh = wallChunkInfo.chunkList[wallChunkInfo.chunkIndex];
                                var tile = _stockGrid.GetTile(tileKey.X, tileKey.Y);
                                // The count is taken from this side so it equals the number of
                                // top-edge vertices written when the wall segment was built, one
                                // per grid point along that side.
                                int wallVertCount = GetBoundaryVertices(tile, side).Count;

                                // Check if the just-updated state has reached the bottom of the stock block
                                float stockBottomZ = (float)_lastStock.GetBoundingBox(true).Min.Z;
                                // Scans the new edge heights for their lowest value while writing
                                // them to the top row.
                                float minZInState = float.MaxValue;
                                for (int i = 0; i < wallVertCount; i++)
                                {
                                    // Indices run along the side in the same order as
                                    // GetBoundaryVertices, so index i matches the i-th top vertex.
                                    float h = GetHeightForBoundaryVertex(state, i, tile, side);
                                    if (h < minZInState)
                                        minZInState = h;
                                    
                                    int wallVertexIndex = wallChunkInfo.vertexOffset + i;
                                    var v = wallChunkMesh.Vertices[wallVertexIndex];
                                    wallChunkMesh.Vertices.SetVertex(wallVertexIndex, v.X, v.Y, h);
                                }

                                // When the edge reaches within 0.001 of the stock bottom, both the
                                // top row and the row at bottomVertexOffset are pulled down to the
                                // bottom, so the upper strip has no height where the stock is cut
                                // through.
                                if (minZInState < (stockBottomZ + 0.001f))
                                {
                                    // bottomVertexOffset is offset + n, which is the second row of
                                    // the block, the roof row.
                                    int bottomVertexOffset = wallChunkInfo.vertexOffset + wallVertCount;
                                    for (int i = 0; i < wallVertCount; i++)
                                    {
                                        var topVert = wallChunkMesh.Vertices[wallChunkInfo.vertexOffset + i];
                                        wallChunkMesh.Vertices.SetVertex(wallChunkInfo.vertexOffset + i, topVert.X, topVert.Y, stockBottomZ);
                                        var bottomVert = wallChunkMesh.Vertices[bottomVertexOffset + i];
                                        wallChunkMesh.Vertices.SetVertex(bottomVertexOffset + i, bottomVert.X, bottomVert.Y, stockBottomZ);
                                    }
                                }
                                else
                                {
                                    // Otherwise that second row is set to the edge's lowest
                                    // height, so the lower strip runs from there down to the fixed
                                    // bottom row.
                                    int bottomVertexOffset = wallChunkInfo.vertexOffset + wallVertCount;
                                    for (int i = 0; i < wallVertCount; i++)
                                    {
                                        var bottomVert = wallChunkMesh.Vertices[bottomVertexOffset + i];
                                        wallChunkMesh.Vertices.SetVertex(bottomVertexOffset + i, bottomVert.X, bottomVert.Y, minZInState);
                                    }
                                }
                            }
                            // Recorded only for tiles found in their chunk, so the cache matches
                            // what the mesh shows.
                            _displayStateCache[tileKey.X, tileKey.Y] = newIndex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalDebugger.Log($"!!! EXCEPTION IN UPDATER !!!");
                GlobalDebugger.Log($"{ex.Message}");
                GlobalDebugger.Log($"{ex.StackTrace}", true);
            }
        }

        // Geometry by category for the entire program
        public Dictionary<string, List<Line>> ToolpathLines { get; private set; }

        /// <summary>
        /// Processes the program once during precomputation to generate an ordered
        /// list of simulation frames, categorized geometry, and update the total time.
        /// </summary>
        private void GenerateSimulationData(Core.Program program, double snapshotDistance, double arcApproximation)
        {
            // Clears the frame and snapshot lists and rebuilds them from the program; TotalTime
            // restarts at zero.
            _simulationFrames.Clear();
            _snapshotStartTimes.Clear();
            
            // Initialize the new category dictionary
            ToolpathLines = new Dictionary<string, List<Line>>
            {
                { "cutting", new List<Line>() },
                { "entry",   new List<Line>() },
                { "exit",    new List<Line>() },
                { "rapid",   new List<Line>() },
                { "plunge",  new List<Line>() }
            };

            // Running state carried through the command list: tool number 0, holder 1 and a 4.0
            // diameter until commands set them.
            TotalTime = 0.0;
            const double DEFAULT_TOOL_DIAMETER = 4.0;
            double currentToolDiameter = DEFAULT_TOOL_DIAMETER;
            int currentToolNumber = 0;
            int currentHolderIndex = 1;
            foreach (var command in program.Commands)
            {
                switch (command)
                {
                    case ToolChangeCommand tcCmd:
                        // A tool change sets only the number; the diameter keeps its previous
                        // value until a toolpath supplies one.
                        currentToolNumber = tcCmd.ToolNumber;
                        break;
                    case ToolpathCommand tpCmd:
                        // Feedrate defaults to 6000 for each toolpath that lacks it, while a
                        // missing diameter carries over from the previous toolpath.
                        double feedrate = GetValue(tpCmd.Parameters, "Feedrate", 6000.0);
                        currentToolDiameter = GetValue(tpCmd.Parameters, "ToolDiameter", currentToolDiameter);
                        currentHolderIndex = tpCmd.HolderIndex;

                        // Categorize the toolpath move based on its description
                        List<Line> targetList;
                        // Checked in this order: an exact "Plunge", then any description
                        // containing "Entry", then "Exit", else cutting. Example: "Entry Plunge"
                        // goes to entry, not plunge.
                        if (tpCmd.Description.Equals("Plunge", StringComparison.OrdinalIgnoreCase))
                        {
                            targetList = ToolpathLines["plunge"];
                        }
                        else if (tpCmd.Description.IndexOf("Entry", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            targetList = ToolpathLines["entry"];
                        }
                        else if (tpCmd.Description.IndexOf("Exit", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            targetList = ToolpathLines["exit"];
                        }
                        else
                        {
                            targetList = ToolpathLines["cutting"]; // Default for regular 'Cut' moves
                        }

                        ProcessCurveIntoSimulationData(tpCmd.Geometry, feedrate, snapshotDistance, arcApproximation, currentToolDiameter, currentToolNumber, currentHolderIndex, targetList);
                        break;
                    case RapidMoveCommand rapidCmd:
                        currentHolderIndex = rapidCmd.HolderIndex;
                        // Rapids use the current diameter and tool number and their own holder
                        // index; other command types are ignored.
                        ProcessRapidMoveIntoSimulationData(rapidCmd, snapshotDistance, arcApproximation, currentToolDiameter, currentToolNumber, currentHolderIndex, ToolpathLines["rapid"]);
                        break;
                }
            }

            // TotalFrames counts every frame, including those from rapid moves.
            TotalFrames = _simulationFrames.Count;
        }
        
        /// <summary>
        /// Each subdivided piece starts a new snapshot; its frames are the chords between
        /// discretized points, sharing the piece's duration equally.
        /// </summary>
        private void ProcessCurveIntoSimulationData(Curve curve, double speed, double snapshotDistance, double arcApproximation, double toolDiameter, int toolNumber, int holderIndex, List<Line> lineList)
        {
            var divisionSegments = ToolpathProcessor.SubdivideCurve(curve, snapshotDistance);
            foreach (var divisionSegment in divisionSegments)
            {
                // The time is added before the point-count check, so a piece that produces no
                // frames still takes a snapshot index.
                _snapshotStartTimes.Add(TotalTime);
                // Arcs use arcApproximation as given; other curves use it capped at 0.5.
                double approxParam = (divisionSegment is ArcCurve) ? arcApproximation : Math.Min(arcApproximation, 0.5);
                var divisionPoints = ToolpathProcessor.DiscretizeCurve(divisionSegment, approxParam);
                if (divisionPoints.Length <= 1) continue;

                double ftSpeed = speed / 60.0;
                double totalDistance = divisionSegment.GetLength();
                // Duration uses the curve's length at speed / 60 per second. Example: feed 6000
                // gives 100 per second, a 25-long piece lasts 0.25, and 6 points give 5 frames of
                // 0.05 each. A feed of zero or less gives zero-duration frames.
                double duration = (ftSpeed > 0) ? (totalDistance / ftSpeed) : 0;
                double timePerIncrement = duration / (divisionPoints.Length - 1);

                for (int i = 0; i < divisionPoints.Length - 1; i++)
                {
                    _simulationFrames.Add(new SimulationFrame(divisionPoints[i], divisionPoints[i + 1], toolDiameter, toolNumber, holderIndex, TotalTime, timePerIncrement));
                    lineList.Add(new Line(divisionPoints[i], divisionPoints[i + 1]));
                    TotalTime += timePerIncrement;
                }
            }
        }

        /// <summary>
        /// One snapshot covers the whole rapid, even when it splits into three legs.
        /// </summary>
        private void ProcessRapidMoveIntoSimulationData(RapidMoveCommand rapidCmd, double snapshotDistance, double arcApproximation, double toolDiameter, int toolNumber, int holderIndex, List<Line> lineList)
        {
            // The initial safe move has no known start (as in the G-code compiler): it only places
            // the tool, and its unbounded length would otherwise swallow the whole timeline.
            if (!rapidCmd.StartPoint.IsValid) return;
            _snapshotStartTimes.Add(TotalTime);
            var moveSegments = new List<Line>();
            // With a Z hop the move goes up by ZHop, across at the raised height, then down to the
            // end. Example: start (0, 0, 5), end (10, 0, 2) and hop 3 give (0, 0, 8) and (10, 0,
            // 8) as the corners.
            if (rapidCmd.ZHop > 0)
            {
                var p1 = rapidCmd.StartPoint;
                var p2 = new Point3d(p1.X, p1.Y, p1.Z + rapidCmd.ZHop);
                var p3 = new Point3d(rapidCmd.EndPoint.X, rapidCmd.EndPoint.Y, p2.Z);
                moveSegments.Add(new Line(p1, p2));
                moveSegments.Add(new Line(p2, p3));
                moveSegments.Add(new Line(p3, rapidCmd.EndPoint));
            }
            else
            {
                moveSegments.Add(new Line(rapidCmd.StartPoint, rapidCmd.EndPoint));
            }
            
            foreach(var moveSegment in moveSegments)
            {
                var divisionPoints = ToolpathProcessor.DiscretizeCurve(new LineCurve(moveSegment), arcApproximation);
                // A leg that discretizes to fewer than two points adds no frames.
                if (divisionPoints.Length <= 1) continue;

                double ftSpeed = rapidCmd.Speed / 60.0;
                double totalDistance = moveSegment.Length;
                // Each leg gets its own duration from its length and the rapid's speed / 60.
                double duration = (ftSpeed > 0) ? (totalDistance / ftSpeed) : 0;
                double timePerIncrement = duration / (divisionPoints.Length - 1);

                for (int i = 0; i < divisionPoints.Length - 1; i++)
                {
                    _simulationFrames.Add(new SimulationFrame(divisionPoints[i], divisionPoints[i+1], toolDiameter, toolNumber, holderIndex, TotalTime, timePerIncrement));
                    lineList.Add(new Line(divisionPoints[i], divisionPoints[i+1]));
                    TotalTime += timePerIncrement;
                }
            }
        }

        /// <summary>
        /// Reads a typed value from a parameter dictionary. A missing key, a failed conversion or a
        /// null value all give defaultValue; a null ends there through the catch. Example: an int
        /// 4500 stored under "Feedrate" becomes 4500.0, while the string "abc" becomes the default.
        /// </summary>
        private T GetValue<T>(Dictionary<string, object> parameters, string key, T defaultValue)
        {
            if (parameters.TryGetValue(key, out var value))
            {
                try
                {
                    var isConvertible = value as IConvertible;
                    if (isConvertible != null)
                    {
                        return (T)Convert.ChangeType(isConvertible, typeof(T));
                    }
                    else
                    {
                        // Fallback to string parsing if it's not directly convertible
                        var str = value.ToString();
                        return (T)Convert.ChangeType(str, typeof(T));
                    }
                }
                catch { return defaultValue; }
            }
            return defaultValue;
        }

        /// <summary>
        /// One straight move of the tool with its own timing; UpdateToolPosition also builds one
        /// with unset points as a binary-search probe.
        /// </summary>
        private readonly struct SimulationFrame
        {
            public Point3d Start { get; }
            public Point3d End { get; }
            public double ToolDiameter { get; }
            public int ToolNumber { get; }
            public int HolderIndex { get; }
            /// <summary>
            /// StartTime is the running total at creation, so frames are ordered by it.
            /// </summary>
            public double StartTime { get; }
            public double Duration { get; }

            public SimulationFrame(Point3d start, Point3d end, double toolDiameter, int toolNumber, int holderIndex, double startTime, double duration)
            {
                Start = start;
                End = end;
                ToolDiameter = toolDiameter;
                ToolNumber = toolNumber;
                HolderIndex = holderIndex;
                StartTime = startTime;
                Duration = duration;
            }
        }

        /// <summary>
        /// Builds and partitions the side wall meshes into chunks that match the top tile grid.
        /// This allows each chunk's walls to be baked alongside its top surface.
        /// </summary>
        private void BuildChunkedSideWalls()
        {
            // The lists and the map are cleared before the grid check, so without a grid no walls
            // remain.
            _northWallChunks.Clear();
            _eastWallChunks.Clear();
            _southWallChunks.Clear();
            _westWallChunks.Clear();
            // Maps each boundary tile and side to the wall mesh and vertex block that shows that
            // edge; a corner tile has an entry for each of its two sides.
            _boundaryTileToChunkMap = new Dictionary<(Point2i tile, Boundary side), (List<Mesh> chunkList, int chunkIndex, int vertexOffset)>();
            if (!_stockGrid.IsInitialized) return;

            // Every wall's bottom row sits at the lowest Z of the stored stock copy.
            var stockBottomZ = (float)_lastStock.GetBoundingBox(true).Min.Z;

            // Process each side independently
            Action<Boundary, List<Mesh>, int> processWallSide = (side, chunkList, numChunks) =>
            {
                // Each side is split into 16 chunks along its length, using the same column or row
                // scaling as the top surface.
                for (int i = 0; i < numChunks; i++)
                {
                    var wallChunkMesh = new Mesh();
                    // The query is enumerated inside this same iteration, so the captured loop
                    // variable i still holds this chunk's index when it runs. Tiles are ordered
                    // along the side so their segments are appended in sequence.
                    var relevantTiles = _stockGrid.AllTiles
                        .Where(t => IsTileInBoundaryChunk(t, side, i))
                        .OrderBy(t => (side == Boundary.North || side == Boundary.South) ? t.X : t.Y);

                    foreach (var tile in relevantTiles)
                    {
                        var tileKey = new Point2i(tile.X, tile.Y);
                        int vertexOffset = wallChunkMesh.Vertices.Count;
                        // chunkList.Count is the index this mesh will have once it is added below,
                        // because meshes are appended in loop order.
                        _boundaryTileToChunkMap[(tileKey, side)] = (chunkList, chunkList.Count, vertexOffset);
                        BuildWallSegmentForTile(wallChunkMesh, tile, side, stockBottomZ);
                    }

                    if (wallChunkMesh.Vertices.Count > 0)
                    {
                        // Wall normals are computed once here from the built geometry.
                        wallChunkMesh.Normals.ComputeNormals();
                        wallChunkMesh.Compact();
                        chunkList.Add(wallChunkMesh);
                    }
                }
            };

            processWallSide(Boundary.North, _northWallChunks, _numChunksX);
            processWallSide(Boundary.East, _eastWallChunks, _numChunksY);
            processWallSide(Boundary.South, _southWallChunks, _numChunksX);
            processWallSide(Boundary.West, _westWallChunks, _numChunksY);
        }

        /// <summary>
        /// A tile qualifies only if its BoundarySides flags include the side; corner tiles
        /// therefore qualify for two sides. North and south walls split by chunk column, east and
        /// west by chunk row.
        /// </summary>
        private bool IsTileInBoundaryChunk(Tile tile, Boundary side, int chunkIndex)
        {
            if (!tile.BoundarySides.HasFlag(side)) return false;

            // Same scaling as InitializeMeshesAndPools, without its upper clamp.
            int tileChunkX = (int)((double)tile.X / _stockGrid.DivisionsX * _numChunksX);
            int tileChunkY = (int)((double)tile.Y / _stockGrid.DivisionsY * _numChunksY);

            switch (side)
            {
                case Boundary.North:
                case Boundary.South:
                    return tileChunkX == chunkIndex;
                case Boundary.East:
                case Boundary.West:
                    return tileChunkY == chunkIndex;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a partial vertical wall section for a single boundary tile,
        /// adding the vertices directly into the correct chunk mesh.
        /// </summary>
        private void BuildWallSegmentForTile(Mesh wallChunkMesh, Tile tile, Boundary side, float bottomZ)
        {
            // Appends three rows of the side's points: the top row following the surface, a flat
            // roof row at the side's lowest height, and a bottom row at bottomZ, then joins them
            // with two strips of quads. With fewer than two points nothing is added.
            var boundaryVertices = GetBoundaryVertices(tile, side);
            if (boundaryVertices.Count < 2) return;

            // Determine the wall's internal roof height from the tile's minimum Z
            float tileMinZ = boundaryVertices.Min(v => (float)v.Z);

            // Add vertices to the chunk mesh
            int topVertexOffset = wallChunkMesh.Vertices.Count;
            // With n points the rows occupy offset to offset + n - 1, offset + n to offset + 2n -
            // 1 and offset + 2n to offset + 3n - 1; UpdateStockMeshes relies on this layout.
            int numVertsAlongSide = boundaryVertices.Count;

            // Top edge (follows tile terrain)
            foreach (var v in boundaryVertices) wallChunkMesh.Vertices.Add(v);
            // Internal roof (flat)
            foreach (var v in boundaryVertices) wallChunkMesh.Vertices.Add(new Point3d(v.X, v.Y, tileMinZ));
            // Bottom edge (flat)
            foreach (var v in boundaryVertices) wallChunkMesh.Vertices.Add(new Point3d(v.X, v.Y, bottomZ));

            // Build quad faces for the segment
            for (int i = 0; i < numVertsAlongSide - 1; i++)
            {
                // Vertical wall face
                int v1_top = topVertexOffset + i;
                int v2_top = topVertexOffset + i + 1;
                int v1_roof = topVertexOffset + numVertsAlongSide + i;
                int v2_roof = topVertexOffset + numVertsAlongSide + i + 1;
                // Upper strip, joining the top row to the roof row.
                wallChunkMesh.Faces.AddFace(v1_top, v1_roof, v2_roof, v2_top);

                // Internal roof face
                int v1_bottom = topVertexOffset + (2 * numVertsAlongSide) + i;
                int v2_bottom = topVertexOffset + (2 * numVertsAlongSide) + i + 1;
                // Lower strip, joining the roof row to the bottom row in the same vertical plane.
                wallChunkMesh.Faces.AddFace(v1_roof, v1_bottom, v2_bottom, v2_roof);
            }
        }

        /// <summary>
        /// Helper to get the list of vertices for a specific boundary of a tile.
        /// </summary>
        private List<Point3d> GetBoundaryVertices(Tile tile, Boundary side)
        {
            // Points along one tile edge, using the tile's current heights, ordered by increasing
            // X for north and south and by increasing Y for east and west.
            var vertices = new List<Point3d>();
            var heights = tile.GetCurrentHeights2D();
            int pointsX = tile.PointsPerTileX;
            int pointsY = tile.PointsPerTileY;
            double spacingX = tile.TileWorldWidth / (pointsX - 1);
            double spacingY = tile.TileWorldDepth / (pointsY - 1);

            // North is the last Y row, east the last X column, south Y row 0 and west X column 0;
            // with combined flags the first match in this order wins.
            if (side.HasFlag(Boundary.North))
            {
                for (int x = 0; x < pointsX; x++)
                    vertices.Add(new Point3d(tile.Origin.X + x * spacingX, tile.Origin.Y + (pointsY - 1) * spacingY, heights[x, pointsY - 1]));
            }
            else if (side.HasFlag(Boundary.East))
            {
                for (int y = 0; y < pointsY; y++)
                    vertices.Add(new Point3d(tile.Origin.X + (pointsX - 1) * spacingX, tile.Origin.Y + y * spacingY, heights[pointsX - 1, y]));
            }
            else if (side.HasFlag(Boundary.South))
            {
                for (int x = 0; x < pointsX; x++)
                    vertices.Add(new Point3d(tile.Origin.X + x * spacingX, tile.Origin.Y, heights[x, 0]));
            }
            else if (side.HasFlag(Boundary.West))
            {
                for (int y = 0; y < pointsY; y++)
                    vertices.Add(new Point3d(tile.Origin.X, tile.Origin.Y + y * spacingY, heights[0, y]));
            }
            return vertices;
        }

        /// <summary>
        /// Helper to find the correct height for a vertex along a boundary from a TileState snapshot.
        /// </summary>
        private float GetHeightForBoundaryVertex(TileState state, int index, Tile tile, Boundary side)
        {
            // No state gives the average of the initial heights for every index, so the whole top
            // edge is level at that average.
            if (state == null) return (float)tile.GetInitialHeights1D().Average();

            // A flat state gives the same height at every index.
            if (state.IsFlat) return state.FlatHeight;
            
            int pointsX = tile.PointsPerTileX;
            int pointsY = tile.PointsPerTileY;

            // Picks the edge in the same orders as GetBoundaryVertices, so index matches the wall
            // vertex position.
            if (side.HasFlag(Boundary.North)) return state.Heights[index, pointsY - 1];
            if (side.HasFlag(Boundary.East)) return state.Heights[pointsX - 1, index];
            if (side.HasFlag(Boundary.South)) return state.Heights[index, 0];
            if (side.HasFlag(Boundary.West)) return state.Heights[0, index];

            // Used only when the side has none of the four flags, and returns the stock's top Z.
            return (float)_lastStock.GetBoundingBox(true).Max.Z; // Fallback
        }
    }
}
