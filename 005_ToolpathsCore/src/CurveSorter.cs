/*
 * Orders curves into a toolpath sequence that reduces non-cutting travel from each curve's exit to
 * the next curve's entry, returning PathSegment records that hold each curve's position in the
 * filtered input and whether it runs backwards. SortCurves drops null, invalid and
 * near-zero-length curves, then delegates to CurveSorterAdvancedTSP, using the legacy pipeline
 * when that backend is chosen or when the advanced result is null or the wrong size. The legacy
 * pipeline grows greedy nearest-neighbour paths from several starts in parallel, each with its own
 * endpoint R-tree, and keeps the shortest. It then runs a flip pass, time-limited 2-opt and a
 * second flip pass. One DistanceStrategy is shared read-only by the parallel runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    /// <summary>
    /// Sorts 3D curves to minimize non-cutting travel between them using a hybrid
    /// Nearest Neighbor (NN) + 2-opt (segment reversal) heuristic.
    /// Optimized C# implementation with multithreading and spatial indexing.
    /// </summary>
    public static class CurveSorter
    {
        /// <summary>
        /// One curve's place in the output: which curve, by index into the list the sorter
        /// received, and in which direction it is traversed. Entry and exit swap when IsFlipped is
        /// set, and the stored endpoints never change. As a struct, copies are independent, so
        /// flipping a copy (as the flip pass does to test a cost) leaves the array element
        /// untouched.
        /// </summary>
        public struct PathSegment
        {
            public readonly int OriginalIndex;
            public readonly Point3d OriginalStart;
            public readonly Point3d OriginalEnd;
            /// <summary>
            /// The only mutable field; false means the curve runs from its start point to its end
            /// point.
            /// </summary>
            public bool IsFlipped;

            public Point3d EntryPoint => IsFlipped ? OriginalEnd : OriginalStart;
            public Point3d ExitPoint => IsFlipped ? OriginalStart : OriginalEnd;
            /// <summary>
            /// These tell DistanceStrategy which stored endpoint to look up: a flipped segment
            /// leaves from its original start and enters at its original end.
            /// </summary>
            public bool ExitPointIsOriginalStart => IsFlipped;
            public bool EntryPointIsOriginalStart => !IsFlipped;

            /// <summary>
            /// Reads the endpoints once, so later distance work never touches the curve; the
            /// segment starts unflipped.
            /// </summary>
            public PathSegment(Curve curve, int index)
            {
                OriginalIndex = index;
                OriginalStart = curve.PointAtStart;
                OriginalEnd = curve.PointAtEnd;
                IsFlipped = false;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Flip() => IsFlipped = !IsFlipped;
        }

        /// <summary>
        /// Answers endpoint-to-endpoint distance queries for the sorter. For 1 to 200 curves it
        /// precomputes a symmetric float matrix over the curves' endpoints; above that, or for an
        /// empty list, it computes each distance on demand from cached endpoint arrays. It is built
        /// once and then only read, so parallel path constructions can share it.
        /// </summary>
        private class DistanceStrategy
        {
            private readonly float[,] _distanceMatrix;
            /// <summary>
            /// Maps a (curve, endpoint) key from GetPointKey to a row and column of the matrix;
            /// null when the matrix is not used.
            /// </summary>
            private readonly Dictionary<int, int> _pointIndexMap;
            private readonly Point3d[] _uniquePoints;
            private readonly bool _useMatrix;
            private readonly Point3d[] _curveStarts;
            private readonly Point3d[] _curveEnds;
            /// <summary>
            /// At 200 curves the matrix has at most 400 rows, i.e. 160,000 floats; larger inputs
            /// skip the matrix.
            /// </summary>
            private const int MATRIX_THRESHOLD = 200;

            public bool IsMatrixUsed => _useMatrix;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private static int GetPointKey(int curveIndex, bool isOriginalStart)
            {
                // Packs curve index and endpoint into one int: curve 5's start becomes 11 and its
                // end 10. Keys stay distinct as long as the shifted index does not overflow.
                return (curveIndex << 1) | (isOriginalStart ? 1 : 0);
            }

            public DistanceStrategy(List<Curve> curves, bool allowFlip)
            {
                int numCurves = curves.Count;
                // Zero curves leaves _useMatrix false, so no empty matrix is built.
                _useMatrix = numCurves > 0 && numCurves <= MATRIX_THRESHOLD;

                // Cache curve endpoints for faster access
                _curveStarts = new Point3d[numCurves];
                _curveEnds = new Point3d[numCurves];
                for (int i = 0; i < numCurves; i++)
                {
                    _curveStarts[i] = curves[i].PointAtStart;
                    _curveEnds[i] = curves[i].PointAtEnd;
                }

                if (_useMatrix)
                {
                    var uniquePointsList = new List<Point3d>();
                    _pointIndexMap = new Dictionary<int, int>();

                    for (int i = 0; i < numCurves; i++)
                    {
                        Point3d p0 = _curveStarts[i];
                        Point3d p1 = _curveEnds[i];

                        // Use a unique key for each point type
                        int startKey = GetPointKey(i, true);
                        // Each curve's start key is new on every iteration, so the start point
                        // gets its own slot; points from different curves are never merged, even
                        // when they coincide.
                        if (!_pointIndexMap.ContainsKey(startKey))
                        {
                            uniquePointsList.Add(p0);
                            _pointIndexMap[startKey] = uniquePointsList.Count - 1;
                        }

                        int endKey = GetPointKey(i, false);
                        if (!_pointIndexMap.ContainsKey(endKey))
                        {
                            // Check if end point is same as start point with tolerance
                            double dist = p0.DistanceToSquared(p1);
                            // A closed curve, whose end lies within ZeroTolerance of its start,
                            // shares the start's slot, so its matrix row is not duplicated.
                            if (dist < RhinoMath.ZeroTolerance * RhinoMath.ZeroTolerance)
                            {
                                _pointIndexMap[endKey] = _pointIndexMap[startKey];
                            }
                            else
                            {
                                uniquePointsList.Add(p1);
                                _pointIndexMap[endKey] = uniquePointsList.Count - 1;
                            }
                        }
                    }

                    // pointCount lies between numCurves and 2 * numCurves, depending on how many
                    // curves are closed.
                    _uniquePoints = uniquePointsList.ToArray();
                    int pointCount = _uniquePoints.Length;
                    _distanceMatrix = new float[pointCount, pointCount];

                    // Calculate distances in parallel for better performance
                    var partitioner = Partitioner.Create(0, pointCount, Math.Max(1, pointCount / Environment.ProcessorCount));
                    // Each worker owns a contiguous range of rows i and writes cells [i, j] and
                    // [j, i] only for j > i, plus its own diagonal, so every cell is written by
                    // exactly one worker and no locking is needed. The chunk size is at least 1
                    // even when there are fewer points than processors.
                    Parallel.ForEach(partitioner, range =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            Point3d pointI = _uniquePoints[i];
                            _distanceMatrix[i, i] = 0.0f;

                            for (int j = i + 1; j < pointCount; j++)
                            {
                                Point3d pointJ = _uniquePoints[j];
                                float dist = (float)pointI.DistanceTo(pointJ);
                                _distanceMatrix[i, j] = dist;
                                _distanceMatrix[j, i] = dist;
                            }
                        }
                    });
                }
                else
                {
                    // Above the threshold nothing is precomputed, and GetDistance takes the
                    // direct-calculation path.
                    _pointIndexMap = null;
                    _uniquePoints = null;
                    _distanceMatrix = null;
                }
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public double GetDistance(int fromCurveIndex, bool fromPointIsOriginalStart, int toCurveIndex, bool toPointIsOriginalStart)
            {
                // In matrix mode the constructor inserted both keys for every index
                // 0..numCurves-1, so lookups for those indices hit; the stored value is a float
                // widened to double.
                if (_useMatrix)
                {
                    int fromKey = GetPointKey(fromCurveIndex, fromPointIsOriginalStart);
                    int toKey = GetPointKey(toCurveIndex, toPointIsOriginalStart);

                    if (_pointIndexMap.TryGetValue(fromKey, out int fromPointIdx) &&
                        _pointIndexMap.TryGetValue(toKey, out int toPointIdx))
                    {
                        return _distanceMatrix[fromPointIdx, toPointIdx];
                    }
                }

                // Fallback to direct calculation
                Point3d fromPoint = fromPointIsOriginalStart ? _curveStarts[fromCurveIndex] : _curveEnds[fromCurveIndex];
                // Reached when the matrix is off or a key is missing; computes the exact double
                // distance from the cached endpoints.
                Point3d toPoint = toPointIsOriginalStart ? _curveStarts[toCurveIndex] : _curveEnds[toCurveIndex];
                return fromPoint.DistanceTo(toPoint);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public double GetDistance(PathSegment fromSegment, PathSegment toSegment)
            {
                // The travel cost between two consecutive segments: from the exit point of the
                // first to the entry point of the second, each translated to the original
                // start/end flag that the keyed lookup expects.
                return GetDistance(
                    fromSegment.OriginalIndex,
                    fromSegment.ExitPointIsOriginalStart,
                    toSegment.OriginalIndex,
                    toSegment.EntryPointIsOriginalStart);
            }

            /// <summary>
            /// Computes the exact distance between two points and bypasses the matrix; the 2-opt
            /// pass uses it for its trial costs.
            /// </summary>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public static double DirectDistance(Point3d p1, Point3d p2) => p1.DistanceTo(p2);
        }

        // Greedy Nearest Neighbor construction pass using an R-tree candidate set
        private static PathSegment[] ConstructNNPath(
            List<Curve> curves,
            bool allowFlip,
            int startCurveIndex,
            int candidateCount,
            DistanceStrategy distanceStrategy)
        {
            // Grows one open path from startCurveIndex by repeatedly appending the unvisited curve
            // whose entry point is closest to the current exit point. When allowFlip is set, the
            // curve's end is also tried as its entry. Returns an array of numCurves segments, or
            // null if no next curve can be chosen.
            int numCurves = curves.Count;
            var path = new PathSegment[numCurves];
            var visited = new bool[numCurves];

            // Build the spatial index (R-tree) containing both endpoints of every curve
            EndpointEntry[] endpoints = null;
            // The tree holds both endpoints of each curve, with id 2c for the start and 2c+1 for
            // the end, so the ids double as positions in endpoints. It is built per call, so
            // parallel constructions never share it. With candidateCount 0 or a single curve no
            // tree exists, and every step uses the brute-force scan.
            RTree tree = null;
            BoundingBox bounds = BoundingBox.Empty;

            if (candidateCount > 0 && numCurves > 1)
            {
                endpoints = new EndpointEntry[numCurves * 2];
                tree = new RTree();
                int idx = 0;
                for (int c = 0; c < numCurves; c++)
                {
                    Point3d pStart = curves[c].PointAtStart;
                    Point3d pEnd = curves[c].PointAtEnd;

                    endpoints[idx] = new EndpointEntry { CurveIndex = c, IsStart = true, Point = pStart, Id = idx };
                    tree.Insert(pStart, idx);
                    bounds.Union(pStart);
                    idx++;

                    endpoints[idx] = new EndpointEntry { CurveIndex = c, IsStart = false, Point = pEnd, Id = idx };
                    tree.Insert(pEnd, idx);
                    bounds.Union(pEnd);
                    idx++;
                }
            }

            // The start curve goes first in its original direction; the flip passes later may
            // reverse it.
            path[0] = new PathSegment(curves[startCurveIndex], startCurveIndex);
            visited[startCurveIndex] = true;
            int pathLength = 1;

            // Remove start endpoints from pool so they are not selected as nearest neighbors
            if (tree != null)
            {
                // Placed curves' endpoints are taken out of the tree, so candidate searches return
                // only curves still to be placed.
                int startEpIdx = startCurveIndex * 2;
                tree.Remove(endpoints[startEpIdx].Point, endpoints[startEpIdx].Id);
                tree.Remove(endpoints[startEpIdx + 1].Point, endpoints[startEpIdx + 1].Id);
            }

            while (pathLength < numCurves)
            {
                var lastSegment = path[pathLength - 1];
                double bestDist = double.MaxValue;
                int bestCurveIndex = -1;
                bool bestFlip = false;

                int lastIndex = lastSegment.OriginalIndex;
                bool lastIsOriginalStart = lastSegment.ExitPointIsOriginalStart;

                // Use the R-tree to retrieve a local spatial candidate set
                if (tree != null && candidateCount > 0)
                {
                    // The query point is the current exit point. The returned set is not sorted by
                    // distance, so every candidate is scored.
                    var candidates = FindNearestCandidateCurves(tree, endpoints, lastSegment.ExitPoint, candidateCount, bounds);
                    if (candidates != null && candidates.Count > 0)
                    {
                        for (int i = 0; i < candidates.Count; i++)
                        {
                            int c = candidates[i];
                            // Kept as a guard although placed curves have been removed from the
                            // tree.
                            if (visited[c]) continue;

                            // Strict less-than keeps the first best found; on a tie between a
                            // curve's two ends the unflipped entry wins because it is tested
                            // first.
                            double d1 = distanceStrategy.GetDistance(lastIndex, lastIsOriginalStart, c, true);
                            if (d1 < bestDist)
                            {
                                bestDist = d1;
                                bestCurveIndex = c;
                                bestFlip = false;
                            }

                            if (allowFlip)
                            {
                                double d2 = distanceStrategy.GetDistance(lastIndex, lastIsOriginalStart, c, false);
                                if (d2 < bestDist)
                                {
                                    bestDist = d2;
                                    bestCurveIndex = c;
                                    bestFlip = true;
                                }
                            }
                        }
                    }
                }

                // If candidate set contained no unvisited curves (fallback to brute force)
                if (bestCurveIndex == -1)
                {
                    // Brute-force scan over all curves. It runs when there is no tree or the
                    // search returned nothing unvisited, costing O(n) per step and O(n²) per path.
                    for (int i = 0; i < numCurves; i++)
                    {
                        if (visited[i]) continue;

                        double d1 = distanceStrategy.GetDistance(lastIndex, lastIsOriginalStart, i, true);
                        if (d1 < bestDist)
                        {
                            bestDist = d1;
                            bestCurveIndex = i;
                            bestFlip = false;
                        }

                        if (allowFlip)
                        {
                            double d2 = distanceStrategy.GetDistance(lastIndex, lastIsOriginalStart, i, false);
                            if (d2 < bestDist)
                            {
                                bestDist = d2;
                                bestCurveIndex = i;
                                bestFlip = true;
                            }
                        }
                    }
                }

                // Abandons the whole construction instead of leaving a partial path; the caller
                // treats null as a failed start.
                if (bestCurveIndex == -1) return null;

                // Example: the last exit is at (0,0,0) and curve 7 runs from (5,0,0) to (1,0,0).
                // With allowFlip, its end gives distance 1 against 5 for its start, so curve 7 is
                // appended flipped and entered at (1,0,0).
                path[pathLength] = new PathSegment(curves[bestCurveIndex], bestCurveIndex);
                if (bestFlip)
                {
                    path[pathLength].Flip();
                }

                visited[bestCurveIndex] = true;
                pathLength++;

                // Remove visited endpoints from the R-tree
                if (tree != null)
                {
                    int visitedEpIdx = bestCurveIndex * 2;
                    tree.Remove(endpoints[visitedEpIdx].Point, endpoints[visitedEpIdx].Id);
                    tree.Remove(endpoints[visitedEpIdx + 1].Point, endpoints[visitedEpIdx + 1].Id);
                }
            }

            return path;
        }

        private static PathSegment[] FindBestInitialPath(
            List<Curve> curves,
            bool allowFlip,
            int numStarts,
            int candidateCount,
            DistanceStrategy distanceStrategy)
        {
            // Returns the shortest of several nearest-neighbour paths, measured by
            // CalculatePathConnectionLength. Returns null for no curves or when every construction
            // returned null.
            if (curves.Count == 0) return null;

            var startIndices = new HashSet<int>();
            int actualStarts = Math.Min(numStarts, curves.Count);

            for (int i = 0; i < actualStarts; i++)
            {
                // Spreads starts evenly over list positions; the long cast keeps i * Count from
                // overflowing. Example: 10 curves and 3 starts give indices 0, 3 and 6.
                int idx = (int)((long)i * curves.Count / actualStarts);
                startIndices.Add(idx);
            }

            // Spatial corner starts (only for large curve counts)
            if (curves.Count >= 8 && numStarts > 2)
            {
                // With at least 8 curves and more than 2 requested starts, the curves nearest to
                // four corners of the overall bounding box are added as extra candidate starts.
                BoundingBox bounds = BoundingBox.Empty;
                foreach (Curve c in curves) bounds.Union(c.GetBoundingBox(true));

                // 4 corner extremities
                var corners = bounds.GetCorners().Take(4);
                // Each corner runs in parallel and scans every curve for its closest point.
                // HashSet is not thread-safe, hence the lock around the insert.
                Parallel.ForEach(corners, corner =>
                {
                    double dMin = double.MaxValue;
                    int bestIdx = -1;
                    for (int i = 0; i < curves.Count; i++)
                    {
                        double t;
                        curves[i].ClosestPoint(corner, out t);
                        Point3d cp = curves[i].PointAt(t);
                        double dist = corner.DistanceToSquared(cp);
                        if (dist < dMin)
                        {
                            dMin = dist;
                            bestIdx = i;
                        }
                    }
                    if (bestIdx >= 0)
                    {
                        // Adding an index that is already present does nothing, so a corner curve
                        // that was also chosen by even spacing is kept once.
                        lock (startIndices) startIndices.Add(bestIdx);
                    }
                });
            }

            // At most actualStarts indices are used, taken in the set's enumeration order, so the
            // set may hold more entries than are run.
            var startArray = startIndices.Take(actualStarts).ToArray();

            // With one start there is nothing to compare, so the path is built directly on this
            // thread.
            if (startArray.Length == 1)
            {
                return ConstructNNPath(curves, allowFlip, startArray[0], candidateCount, distanceStrategy);
            }

            PathSegment[] bestPathOverall = null;
            double bestPathLength = double.MaxValue;
            var lockObj = new object();

            // Parallel NN path generation across starting curves
            Parallel.ForEach(startArray, startIndex =>
            {
                // Each task builds its own path and R-tree; only the comparison and storing of the
                // best result run under the lock. Among equal lengths, the first task to reach the
                // lock wins, which can vary between runs.
                var path = ConstructNNPath(curves, allowFlip, startIndex, candidateCount, distanceStrategy);
                if (path != null)
                {
                    double length = CalculatePathConnectionLength(path, distanceStrategy);
                    lock (lockObj)
                    {
                        if (length < bestPathLength)
                        {
                            bestPathLength = length;
                            bestPathOverall = (PathSegment[])path.Clone();
                        }
                    }
                }
            });

            return bestPathOverall;
        }

        /// <summary>
        /// One R-tree entry: the endpoint's curve, which end it is, its location, and the id it was
        /// inserted under, which equals its position in the endpoints array.
        /// </summary>
        private struct EndpointEntry
        {
            public int CurveIndex;
            public bool IsStart;
            public Point3d Point;
            public int Id;
        }

        // Find up to k distinct curve indices near a query point by iteratively expanding search radius
        private static List<int> FindNearestCandidateCurves(
            RTree tree, EndpointEntry[] endpoints, Point3d queryPoint, int candidateCount, BoundingBox bounds)
        {
            // Returns distinct curve indices whose remaining endpoints lie in a growing sphere
            // around queryPoint, or null when none are found. The list is not trimmed to
            // candidateCount, so a single sphere search can add more curves than asked for.
            if (tree == null || endpoints == null || endpoints.Length == 0 || candidateCount <= 0) return null;

            var candidates = new List<int>(candidateCount);
            var seen = new HashSet<int>();

            // Set search radius dynamically
            double bbDiag = bounds.IsValid ? bounds.Diagonal.Length * 1.1 : 0.0;
            // The starting radius is 1% of 1.1 × the endpoint bounding-box diagonal, with 1.0 used
            // when the box is degenerate. Example: diagonal 100 gives bbDiag 110 and radius 1.1,
            // then 2.2, 4.4 … 70.4. The next doubling, 140.8, exceeds 110, so the loop stops if
            // anything was found; otherwise it searches once more at radius 110, which covers the
            // whole box.
            if (bbDiag <= RhinoMath.ZeroTolerance) bbDiag = 1.0;
            double searchRadius = bbDiag * 0.01;
            if (searchRadius <= RhinoMath.ZeroTolerance) searchRadius = bbDiag;

            // Ten iterations are enough for the radius to reach bbDiag, since 1% doubled seven
            // times passes it, so the cap only bounds the work.
            int maxIterations = 10; // Avoid infinite search in edge cases

            for (int iter = 0; iter < maxIterations && candidates.Count < candidateCount; iter++)
            {
                Sphere searchSphere = new Sphere(queryPoint, searchRadius);
                tree.Search(searchSphere, (sender, args) =>
                {
                    var ep = endpoints[args.Id];
                    // Both endpoints of a curve map to the same index, so seen keeps each curve
                    // once.
                    if (seen.Add(ep.CurveIndex))
                    {
                        candidates.Add(ep.CurveIndex);
                    }
                });

                if (candidates.Count >= candidateCount) break;

                searchRadius *= 2.0;
                // Once the radius has covered the whole box, widening further finds nothing new.
                // With no hits yet, the radius is clamped and one full-box search follows.
                if (searchRadius > bbDiag && candidates.Count > 0) break;
                if (searchRadius > bbDiag) searchRadius = bbDiag;
            }

            // null, not an empty list, tells the caller to fall back to brute force.
            return candidates.Count > 0 ? candidates : null;
        }

        private static bool PostProcessFlipOptimization(PathSegment[] path, DistanceStrategy distanceStrategy)
        {
            // One left-to-right pass that reverses any segment whose incoming plus outgoing travel
            // is shorter the other way. Flipping a segment changes only its own entry and exit,
            // and later segments are compared against the path as already updated. A flip later in
            // the pass can change an earlier segment's best orientation, which this pass does not
            // revisit. Returns whether any flip happened.
            if (path == null || path.Length <= 1) return false;
            bool improvementMade = false;

            for (int i = 0; i < path.Length; i++)
            {
                double costOriginal = 0.0;
                double costFlipped = 0.0;

                // The first segment has no incoming edge and the last has no outgoing one, so each
                // is judged on its single edge.
                if (i > 0)
                {
                    costOriginal += distanceStrategy.GetDistance(path[i - 1], path[i]);
                }
                if (i < path.Length - 1)
                {
                    costOriginal += distanceStrategy.GetDistance(path[i], path[i + 1]);
                }

                // Evaluate flipped costs
                var flippedSegment = path[i];
                // flippedSegment is a struct copy, so flipping it tests the alternative without
                // touching path[i].
                flippedSegment.Flip();

                if (i > 0)
                {
                    costFlipped += distanceStrategy.GetDistance(path[i - 1], flippedSegment);
                }
                if (i < path.Length - 1)
                {
                    costFlipped += distanceStrategy.GetDistance(flippedSegment, path[i + 1]);
                }

                // The ZeroTolerance margin stops flips on ties, e.g. a closed curve whose start
                // and end coincide.
                if (costFlipped < costOriginal - RhinoMath.ZeroTolerance)
                {
                    path[i].Flip();
                    improvementMade = true;
                }
            }

            return improvementMade;
        }

        private static bool OptimizePath(PathSegment[] path, double timeLimitSeconds, DistanceStrategy distanceStrategy)
        {
            // 2-opt improvement. For two non-adjacent edges, reversing the block between them
            // replaces (i→i+1) and (j→j+1) with (i→j) and (i+1→j+1). With fewer than four segments
            // no such pair exists: lengths up to 2 are rejected here, and 3 falls through the
            // loops unchanged. Returns whether any reversal was made.
            if (path == null || path.Length <= 2) return false;

            var timeLimit = TimeSpan.FromSeconds(timeLimitSeconds);
            var timer = Stopwatch.StartNew();
            bool overallImprovement = false;
            bool improvementInLastPass = true;

            // Edge costs between consecutive path segments: cost[i] is edge between path[i] and path[i+1]
            double[] pathConnectionCosts = new double[path.Length];
            // costs[i] caches the travel from path[i] to path[i+1]; the last slot is 0.
            UpdatePathConnectionCosts(path, pathConnectionCosts, distanceStrategy);

            // Repeats full passes until one makes no change or the time limit passes. The clock is
            // checked before each i, not inside the j loop, so one row can run past the limit.
            while (improvementInLastPass && timer.Elapsed < timeLimit)
            {
                improvementInLastPass = false;

                // 2-opt: scan all pairs of disjoint edges
                for (int i = 0; i < path.Length - 2 && timer.Elapsed < timeLimit; i++)
                {
                    // j stops at Length - 2 so that path[j + 1] exists. Example with 5 segments:
                    // the pairs tried are (0,2), (0,3) and (1,3).
                    for (int j = i + 2; j < path.Length - 1; j++)
                    {
                        // Original cost of edges: (i, i+1) and (j, j+1)
                        double originalCost = pathConnectionCosts[i] + pathConnectionCosts[j];

                        // New cost if reversed: (i, j) and (i+1, j+1)
                        double distI_J = DistanceStrategy.DirectDistance(path[i].ExitPoint, path[j].ExitPoint);
                        // After reversal the block is traversed backwards with every segment
                        // flipped. So path[i] is followed by old path[j], entered at its former
                        // exit, and old path[i+1] is left at its former entry toward path[j+1].
                        double distIPlus1_JPlus1 = DistanceStrategy.DirectDistance(path[i + 1].EntryPoint, path[j + 1].EntryPoint);
                        double reversedCost = distI_J + distIPlus1_JPlus1;

                        // Requires a gain larger than ZeroTolerance, so equal-cost reversals
                        // cannot repeat endlessly.
                        if (reversedCost + RhinoMath.ZeroTolerance < originalCost)
                        {
                            // Reverse path between i+1 and j
                            ReversePathSegmentSubArray(path, i + 1, j);

                            // Recompute boundary connection costs
                            UpdatePathConnectionCosts(path, pathConnectionCosts, distanceStrategy);

                            // All costs are recomputed, O(n) per accepted move, and the scan
                            // continues on the modified path with the same i.
                            improvementInLastPass = true;
                            overallImprovement = true;
                        }
                    }
                }
            }

            return overallImprovement;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void UpdatePathConnectionCosts(PathSegment[] path, double[] costsArray, DistanceStrategy distanceStrategy)
        {
            // Expects costsArray to be as long as path. Fills costs[i] for each consecutive pair
            // and zeroes the final slot, which has no successor; an empty array is left untouched.
            for (int i = 0; i < path.Length - 1; i++)
            {
                costsArray[i] = distanceStrategy.GetDistance(path[i], path[i + 1]);
            }
            if (costsArray.Length > 0)
            {
                costsArray[path.Length - 1] = 0.0;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ReversePathSegmentSubArray(PathSegment[] path, int start, int end)
        {
            // Reverses path[start..end] inclusive and flips every segment in it, so the block runs
            // backwards end to end. Example start 1, end 3: elements 1 and 3 swap and flip, then
            // start and end meet at 2, which is flipped alone. For start 1, end 2, the two
            // elements swap and the indices cross, leaving no middle element.
            while (start < end)
            {
                PathSegment temp = path[start];
                path[start] = path[end];
                path[end] = temp;

                // Flip orientations
                path[start].Flip();
                path[end].Flip();

                start++;
                end--;
            }

            // Middle item also flips if the number of items is odd
            if (start == end)
            {
                path[start].Flip();
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double CalculatePathConnectionLength(PathSegment[] path, DistanceStrategy distanceStrategy)
        {
            // Sum of travel between consecutive segments of an open path, with no return leg from
            // the last segment to the first and no cutting length. Example: gaps of 3 and 4
            // between three segments give 7.
            double totalLength = 0.0;
            for (int i = 0; i < path.Length - 1; i++)
            {
                totalLength += distanceStrategy.GetDistance(path[i], path[i + 1]);
            }
            return totalLength;
        }

        public static PathSegment[] SortCurves(
            List<Curve> input_curves,
            bool allow_flip_curves,
            int num_nn_starts,
            double optimization_time_seconds,
            IGH_Component component,
            int candidate_count = 4,
            bool preserve_first_curve = false)
        {
            // Same as the full overload, with the backend set to CurveSortBackend.AdvancedTsp.
            return SortCurves(
                input_curves,
                allow_flip_curves,
                num_nn_starts,
                optimization_time_seconds,
                component,
                CurveSortBackend.AdvancedTsp,
                candidate_count,
                preserve_first_curve);
        }

        public static PathSegment[] SortCurves(
            List<Curve> input_curves,
            bool allow_flip_curves,
            int num_nn_starts,
            double optimization_time_seconds,
            IGH_Component component,
            CurveSortBackend backend,
            int candidate_count = 4,
            bool preserve_first_curve = false)
        {
            // Null or empty input yields an empty array plus a warning on the component, when one
            // is given; component may be null.
            if (input_curves == null || input_curves.Count == 0)
            {
                component?.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No input curves provided.");
                return new PathSegment[0];
            }

            var validCurves = new List<Curve>(input_curves.Count);
            foreach (var curve in input_curves)
            {
                // Null, invalid and near-zero-length curves are dropped, so OriginalIndex in the
                // result refers to positions in this filtered list, not in input_curves.
                if (curve != null && curve.IsValid && curve.GetLength(RhinoMath.ZeroTolerance) > RhinoMath.ZeroTolerance)
                {
                    validCurves.Add(curve);
                }
            }

            if (validCurves.Count == 0)
            {
                component?.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid curves found.");
                return new PathSegment[0];
            }

            // One curve needs no sorting and is returned unflipped.
            if (validCurves.Count == 1)
            {
                return new PathSegment[] { new PathSegment(validCurves[0], 0) };
            }

            // Starts are clamped to 1..curve count and candidates to 0..curve count; a candidate
            // count of 0 makes the legacy sorter skip the R-tree.
            int clampedStarts = Math.Max(1, Math.Min(num_nn_starts, validCurves.Count));
            int clampedCandidates = Math.Max(0, Math.Min(candidate_count, validCurves.Count));

            if (backend == CurveSortBackend.LegacyNearest2Opt)
            {
                PathSegment[] legacy = SortCurvesLegacy(
                    validCurves,
                    allow_flip_curves,
                    clampedStarts,
                    optimization_time_seconds,
                    component,
                    clampedCandidates);
                // For the legacy sorter, preserve_first_curve is honoured afterwards by rotating
                // the result; the advanced sorter receives the flag directly.
                return preserve_first_curve ? RotatePathToOriginalFirst(legacy) : legacy;
            }

            PathSegment[] advanced = CurveSorterAdvancedTSP.SortCurves(
                validCurves,
                allow_flip_curves,
                clampedStarts,
                optimization_time_seconds,
                clampedCandidates,
                preserve_first_curve);

            // A null result, or one whose length differs from the filtered curve count, counts as
            // a failure, and the legacy sorter runs instead with the same clamped settings.
            if (advanced == null || advanced.Length != validCurves.Count)
            {
                component?.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Advanced TSP sorting failed; using legacy sorter.");
                PathSegment[] legacy = SortCurvesLegacy(
                    validCurves,
                    allow_flip_curves,
                    clampedStarts,
                    optimization_time_seconds,
                    component,
                    clampedCandidates);
                return preserve_first_curve ? RotatePathToOriginalFirst(legacy) : legacy;
            }

            return advanced;
        }

        /// <summary>
        /// Rotates a closed path so the segment whose OriginalIndex == 0 is first.
        /// If no such segment exists, returns the input unchanged.
        /// Preserves orientation and order; only the starting point changes.
        /// </summary>
        private static PathSegment[] RotatePathToOriginalFirst(PathSegment[] path)
        {
            // Example: OriginalIndex order [3, 0, 1, 2] rotates to [0, 1, 2, 3]. Each segment
            // keeps its IsFlipped value, so curve 0 may still run backwards. The travel between
            // the old last and first segments becomes a real connection, so the total travel can
            // change.
            if (path == null || path.Length <= 1) return path;
            int indexOfFirstOriginal = -1;
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i].OriginalIndex == 0) { indexOfFirstOriginal = i; break; }
            }
            // 0 means segment 0 is already first and -1 means no segment has index 0; both return
            // the input array itself rather than a copy.
            if (indexOfFirstOriginal <= 0) return path; // already first or not found
            int n = path.Length;
            var rotated = new PathSegment[n];
            for (int k = 0; k < n; k++)
            {
                rotated[k] = path[(indexOfFirstOriginal + k) % n];
            }
            return rotated;
        }

        internal static PathSegment[] SortCurvesLegacy(
            List<Curve> validCurves,
            bool allow_flip_curves,
            int num_nn_starts,
            double optimization_time_seconds,
            IGH_Component component,
            int candidate_count = 4)
        {
            // Builds the distance data once for all stages below. The clamps repeat those in
            // SortCurves, so direct callers of this method get the same bounds.
            var distanceStrategy = new DistanceStrategy(validCurves, allow_flip_curves);

            int clampedStarts = Math.Max(1, Math.Min(num_nn_starts, validCurves.Count));
            int clampedCandidates = Math.Max(0, Math.Min(candidate_count, validCurves.Count));

            PathSegment[] bestPath = FindBestInitialPath(
                validCurves,
                allow_flip_curves,
                clampedStarts,
                clampedCandidates,
                distanceStrategy);

            if (bestPath == null)
            {
                component?.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to find initial path.");
                return new PathSegment[0];
            }

            // The first flip pass runs only when flips are allowed; it reorients segments without
            // changing their order.
            if (allow_flip_curves)
            {
                PostProcessFlipOptimization(bestPath, distanceStrategy);
            }

            if (optimization_time_seconds > 0.0)
            {
                // A non-positive time budget skips 2-opt entirely.
                OptimizePath(bestPath, optimization_time_seconds, distanceStrategy);
            }

            // 2-opt reversals flip whole blocks, so a second flip pass rechecks each segment
            // against its new neighbours.
            if (allow_flip_curves && optimization_time_seconds > 0.0)
            {
                PostProcessFlipOptimization(bestPath, distanceStrategy);
            }

            return bestPath;
        }
    }
}
