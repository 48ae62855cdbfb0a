/*
 * Turns a toolpath program into a timeline of drawable entries: builder mesh parts, meshless
 * per-segment lines and rapid travel polylines. It packs the entries into chunks with merged
 * meshes and, for any playback time, hands a display conduit the chunks, single meshes, lines and
 * tool position to show. SetProgram must run first; it fills the master entry list, the ascending
 * start and end time arrays and the per-chunk index ranges that Update's binary searches read.
 * Update keeps state between calls and advances incrementally, trimming and resetting when time
 * moves backwards. BuildMeshesForBakeWithUVs separately copies chunk meshes with path-length U and
 * around-ring V coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino.Geometry;
using Rhino.Collections;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Visualizers
{
    /// <summary>
    /// A high-performance visualizer for Fused Deposition Modeling (FDM) toolpaths, specifically designed for a responsive scrubbable timeline.
    ///
    /// - Builds extrusion parts for each toolpath command from its sample buffer and path elements.
    /// - Maps time to segment indices.
    /// - Combines segment meshes into chunks for efficient display.
    /// - Handles scrubbing (forwards/backwards) by swapping visible chunks.
    /// - Builds UV-mapped meshes for baking.
    /// </summary>
    public class ScrubbableAdditiveVisualizer
    {
        /// <summary>
        /// DefaultChunkSize seeds _chunkSize before any program is set and also serves as a log cap
        /// for split messages; the other three bound ComputeChunkSize.
        /// </summary>
        private const int DefaultChunkSize = 100;
        private const int MinChunkSize = 50;
        private const int MaxChunkSize = 500;
        /// <summary>
        /// Divisor in ComputeChunkSize: the size is chosen so a program splits into about this many
        /// chunks, unless MinChunkSize or MaxChunkSize clamps it.
        /// </summary>
        private const int TargetChunkCount = 150;

        /// <summary>
        /// Every timeline entry in playback order. An entry's Index equals its position here,
        /// because each insertion takes segmentIndex++ and AddTimedExtrusion appends it, so chunk
        /// index lists can index this list directly.
        /// </summary>
        private List<TimedExtrusion> _masterSegmentList = new List<TimedExtrusion>();
        private List<ExtrusionChunk> _chunks = new List<ExtrusionChunk>();
        /// <summary>
        /// Parallel to _masterSegmentList: entry i starts at _segmentStartTimes[i] and ends at
        /// _segmentEndTimes[i]. Times come from a running total, so both arrays ascend as long as
        /// no duration is negative, which the Array.BinarySearch calls in the Find methods rely on.
        /// </summary>
        private double[] _segmentStartTimes = Array.Empty<double>();
        private double[] _segmentEndTimes = Array.Empty<double>();
        /// <summary>
        /// Per chunk, the first and last master index it holds. Chunks cover consecutive index
        /// ranges, so the maxima ascend and FindChunkIndexForSegment can binary-search them.
        /// </summary>
        private int[] _chunkMinSegmentIndex = Array.Empty<int>();
        private int[] _chunkMaxSegmentIndex = Array.Empty<int>();
        /// <summary>
        /// Per chunk, the highest master index recorded as finished, with -1 for none. Update sets
        /// it to the chunk maximum when the chunk is appended as a whole and raises it as single
        /// meshes of the active chunk complete; a rewind resets every cursor to -1.
        /// </summary>
        private int[] _chunkCompletionCursor = Array.Empty<int>();

        // Persistent caches for Line previews (Performance Optimization)
        private readonly List<Line> _rapidLinesBuffer = new List<Line>();
        /// <summary>
        /// Lines of finished rapid entries and of finished meshless non-rapid entries, appended in
        /// order as playback passes them and kept between frames, so each frame adds only newly
        /// finished entries.
        /// </summary>
        private readonly List<Line> _dryRunLinesBuffer = new List<Line>();

        // Scratch lists reused per frame to avoid allocations
        private readonly List<Line> _rapidLinesScratch = new List<Line>();
        /// <summary>
        /// Per-frame copies of a base buffer plus the partly travelled active entry, so partial
        /// lines never enter the persistent buffers.
        /// </summary>
        private readonly List<Line> _dryLinesScratch = new List<Line>();

        /// <summary>
        /// Highest master index whose lines BuildLineBuffers has already added to the base buffers;
        /// -1 means none, so the next call starts from entry 0.
        /// </summary>
        private int _lastFullyProcessedLineSegmentIndex = -1;

        /// <summary>
        /// Starts at negative infinity so the first Update after construction never counts as a
        /// rewind.
        /// </summary>
        private double _lastUpdateTime = double.NegativeInfinity;
        /// <summary>
        /// Highest chunk index appended to conduit.ChunksToDraw, -1 for none. Chunks are appended
        /// in order and their meshes are never null after SetProgram, so conduit list position i
        /// holds chunk i, which the rewind trim in Update relies on.
        /// </summary>
        private int _lastRenderedChunkIndex = -1;
        /// <summary>
        /// Chunk size from the last SetProgram; chunk k holds master indices k*_chunkSize up to
        /// (k+1)*_chunkSize-1.
        /// </summary>
        private int _chunkSize = DefaultChunkSize;

        public List<ExtrusionChunk> Chunks => _chunks; // Accessor for GH component to build the final mesh
        /// <summary>
        /// Cleared at the start of every Update and set again only when an entry with a path
        /// applies, so it can stay Unset.
        /// </summary>
        public Point3d CurrentToolPosition { get; private set; }
        /// <summary>
        /// Running sum of entry durations while SetProgram adds entries; afterwards the end time of
        /// the whole timeline, at which Update treats playback as finished.
        /// </summary>
        public double TotalTime { get; private set; } = 0.0;
        /// <summary>
        /// Set false at the start of SetProgram and true only after the chunks are built; Update
        /// does nothing while it is false.
        /// </summary>
        public bool IsPrecomputationDone { get; private set; } = false;
        /// <summary>
        /// Passed to AdaptiveExtrusionBuilder.Build with each command's samples.
        /// </summary>
        private int _stadiumSegments = 0;
        /// <summary>
        /// Counts Update calls that get past both early returns; every 60th of them dumps the
        /// profiler.
        /// </summary>
        private int _updateFrameCount = 0;

        /// <summary>
        /// Prefixes the message with the tag the other perf logs use and forwards key and limit to
        /// GlobalDebugger.LogLimited.
        /// </summary>
        private static void LogVisPerf(string key, string message, int limit = 2000)
        {
            GlobalDebugger.LogLimited(key, "[vis-perf] " + message, limit);
        }

        /// <summary>
        /// Picks how many entries each chunk holds. Examples: 0 entries gives 50; 30 entries gives
        /// 30, one chunk; 3,000 gives ceil(3000/150)=20, raised to 50, so 60 chunks; 30,000 gives
        /// 200, so 150 chunks; 100,000 gives 667, capped at 500, so 200 chunks.
        /// </summary>
        private int ComputeChunkSize(int segmentCount)
        {
            if (segmentCount <= 0) return MinChunkSize;
            // At or below the minimum everything fits in one chunk, and Math.Max keeps the size at
            // least 1.
            if (segmentCount <= MinChunkSize) return Math.Max(1, segmentCount);

            int dynamic = (int)Math.Ceiling(segmentCount / (double)Math.Max(1, TargetChunkCount));
            dynamic = Math.Max(dynamic, MinChunkSize);
            dynamic = Math.Min(dynamic, MaxChunkSize);
            return Math.Max(1, dynamic);
        }

        /// <summary>
        /// Data container for a single rendered segment.
        /// </summary>
        private class TimedExtrusion
        {
            public Mesh SegmentMesh { get; set; }          // FDM Extrusion Mesh (from Builder)
            public PolylineCurve Path { get; set; }        // The path center-line
            public Polyline PolylineCache { get; set; }    // Cached polyline for UV operations
            public Line[] CachedSegments { get; set; }     // Cached line segments for UV computation
            public double[] CumulativeLengths { get; set; } // Cached cumulative lengths per segment
            public double TotalLength { get; set; }        // Total length of the extrusion path
            public double StartTime { get; set; }          // Accumulated start time
            public double EndTime { get; set; }            // Accumulated end time
            public int Index { get; set; }                 // Unique index for debugging/interaction
            public MeshPartKind Kind { get; set; } = MeshPartKind.Segment;
            public bool IsRapid { get; set; } = false; // Track if this is a rapid/rendered move
            /// <summary>
            /// Indices of the source polyline segments: for a corner the two segments that meet,
            /// for a line-fallback entry the same segment twice, and -1 for rapids. Corner
            /// durations are derived from both.
            /// </summary>
            public int SegmentIndexA { get; set; } = -1;
            public int SegmentIndexB { get; set; } = -1;

            // Ring metadata stored during rendering for accurate UV computation
            public Point3d[] StartRingPoints { get; set; }
            /// <summary>
            /// Ring arrays are copies of the builder's start and end cross-section rings;
            /// PrepareRingData uses them only when both have the same count of at least three
            /// points, and point i of one ring then pairs with point i of the other.
            /// </summary>
            public Point3d[] EndRingPoints { get; set; }
            public Plane StartFrame { get; set; }
            public Plane EndFrame { get; set; }
            public double StartRingPerimeter { get; set; }
            public double EndRingPerimeter { get; set; }
            /// <summary>
            /// The shared ring count, or 0 after PrepareRingData rejects the rings, so once an
            /// entry is added it is positive exactly when HasCompleteRings holds.
            /// </summary>
            public int RingVertexCount { get; set; }
            /// <summary>
            /// Cumulative arrays hold RingVertexCount+1 values, the running distance from point 0
            /// around the closed ring with the last value being the perimeter; edge arrays hold the
            /// RingVertexCount single edge lengths, closing edge included.
            /// </summary>
            public double[] StartRingCumLengths { get; set; } = Array.Empty<double>();
            public double[] EndRingCumLengths { get; set; } = Array.Empty<double>();
            public double[] StartRingEdgeLengths { get; set; } = Array.Empty<double>();
            public double[] EndRingEdgeLengths { get; set; } = Array.Empty<double>();
            /// <summary>
            /// Seam offsets are distances along the ring from point 0 where V starts; orientations
            /// are winding signs relative to the frame Z axis, stored as 1 when unknown.
            /// </summary>
            public double StartSeamOffset { get; set; }
            public double EndSeamOffset { get; set; }
            public int StartRingOrientation { get; set; } = 1;
            public int EndRingOrientation { get; set; } = 1;
            /// <summary>
            /// True when the builder supplied a positive perimeter; PrepareRingData then keeps the
            /// builder's perimeter, seam and orientation values and only logs where its own
            /// measurements disagree.
            /// </summary>
            public bool StartRingMetadataProvided { get; set; }
            public bool EndRingMetadataProvided { get; set; }

            /// <summary>
            /// Same test PrepareRingData applies, so after an entry is added it agrees with
            /// RingVertexCount &gt; 0.
            /// </summary>
            public bool HasCompleteRings =>
                StartRingPoints != null &&
                EndRingPoints != null &&
                StartRingPoints.Length >= 3 &&
                StartRingPoints.Length == EndRingPoints.Length;
        }

        /// <summary>
        /// A run of consecutive master entries whose meshes are merged into CombinedMesh, so a
        /// finished run is drawn as one mesh instead of up to MaxChunkSize separate ones.
        /// </summary>
        public class ExtrusionChunk
        {
            public Mesh CombinedMesh { get; set; } // The joined mesh for this chunk
            /// <summary>
            /// On an empty index list both return 0 through the default of int, the same value as a
            /// chunk that starts at entry 0.
            /// </summary>
            public int StartIndex => ContainedSegmentIndices.FirstOrDefault();
            public int EndIndex => ContainedSegmentIndices.LastOrDefault();
            /// <summary>
            /// Master indices in ascending order; meshless entries are listed too, so the count can
            /// exceed the number of parts merged into CombinedMesh.
            /// </summary>
            public List<int> ContainedSegmentIndices { get; set; } = new List<int>();
        }

        /// <summary>
        /// Precomputes the timeline and generates meshes.
        /// </summary>
        /// <param name="program">The FDM program containing toolpath segments.</param>
        /// <param name="settings">The relevant FDM settings (layer height, nozzle diameter, etc.).</param>
        /// <param name="stadiumSegments">Segments used for endcap geometry (passed to the extrusion builder).</param>
        public void SetProgram(Program program, FdmSettingsData settings, int stadiumSegments)
        {
            // State is cleared before the null check, so a null program leaves
            // IsPrecomputationDone false and Update returning without touching the conduit.
            using (PerfProfiler.Scope("Vis.SetProgram"))
            {
                IsPrecomputationDone = false;
            _masterSegmentList.Clear();
            _segmentStartTimes = Array.Empty<double>();
            _segmentEndTimes = Array.Empty<double>();
            _chunkMinSegmentIndex = Array.Empty<int>();
            _chunkMaxSegmentIndex = Array.Empty<int>();
            _chunkCompletionCursor = Array.Empty<int>();
            // The line caches and timing arrays point into the old entry list, so they are emptied
            // together with it.
            ResetLineCaches();
            _lastUpdateTime = double.NegativeInfinity;
            
            TotalTime = 0.0;
            CurrentToolPosition = Point3d.Unset;
            // Numbers entries across all commands and becomes each entry's Index.
            int segmentIndex = 0;
            _stadiumSegments = stadiumSegments;

            if (program == null) return;

            // 1. Parse Program into Individual Timed Extrusions
            GlobalDebugger.Log($"[vis-perf] Precompute started (ScrubbableAdditiveVisualizer).");
            // End point of the most recent toolpath command; a rapid move whose own start point is
            // unset begins here.
            Point3d lastKnownPosition = Point3d.Unset;
            var segmentStartTimes = new List<double>();
            var segmentEndTimes = new List<double>();
            // Commands other than ToolpathCommand and RapidMoveCommand add nothing to the
            // timeline.
            foreach (var segment in program.Commands)
            {
                if (segment is ToolpathCommand cmd)
                {
                    int statSegments = 0;
                    int statCorners = 0;
                    int statCaps = 0;
                    int statSkippedInvalid = 0;
                    
                    // Commands whose geometry is not a curve convertible to a polyline, or whose
                    // polyline is shorter than 1e-6, are skipped without adding time or moving
                    // lastKnownPosition.
                    if (cmd.Geometry is Curve curve && curve.TryGetPolyline(out Polyline poly) && poly.Length >= 1e-6)
                    {
                        // Calculate segment timings (Dry Run)
                        bool isExtruding = BuilderUtils.GetValue(cmd.Parameters, "EMode", 0) == 4;
                        // The per-segment arrays are trusted only when both have exactly one value
                        // per polyline segment; otherwise every duration is estimated from
                        // geometry and a single feedrate.
                        double[] segmentLengths = BuilderUtils.GetValue(cmd.Parameters, "SegmentLengths", Array.Empty<double>());
                        double[] segmentFeedrates = BuilderUtils.GetValue(cmd.Parameters, "SegmentFeedrates", Array.Empty<double>());
                        
                        // Compute segment durations from lengths and feedrates
                        int polySegmentCount = Math.Max(0, poly.Count - 1);
                        double[] segDur = new double[polySegmentCount];
                        if (segmentLengths.Length == polySegmentCount && segmentFeedrates.Length == polySegmentCount)
                        {
                            for (int i = 0; i < polySegmentCount; i++)
                            {
                                // A non-positive feedrate falls back to 100, so duration is length
                                // over feedrate; e.g. a segment of length 10 at 50 takes 0.2, and
                                // at 0 takes 0.1.
                                double fr = (segmentFeedrates[i] > 0) ? segmentFeedrates[i] : 100.0;
                                segDur[i] = (fr > 0) ? (segmentLengths[i] / fr) : 0;
                            }
                        }
                        else
                        {
                            // Fallback: estimate from feedrate for all segments
                            double v = BuilderUtils.GetValue(cmd.Parameters, "Feedrate", 100.0);
                            // Fallback: one Feedrate parameter, default 100, for all segments,
                            // with distances measured on the polyline; the 1e-9 floor avoids
                            // dividing by zero.
                            for (int i = 0; i < polySegmentCount; i++)
                            {
                                Point3d p0 = poly[i];
                                double len = p0.DistanceTo(poly[i + 1]);
                                segDur[i] = len / Math.Max(1e-9, v);
                            }
                        }

                        // Retrieve Builder-Generated Parts
                        // FDM uses "SampleBuffer" and "PathElements" for the search context
                        List<MeshPart> fullParts = null;
                        
                        // Builder parts are made only when the command carries both a SampleBuffer
                        // and a List of PathElement; otherwise fullParts stays null and the branch
                        // below applies.
                        if (cmd.Parameters.TryGetValue("SampleBuffer", out object sbObj) && sbObj is SampleBuffer sampleBuf)
                        {
                            if (cmd.Parameters.TryGetValue("PathElements", out object pObj) && pObj is List<PathElement> pathElements)
                            {
                                using var scope = PerfProfiler.Scope("Vis.BuildAdaptiveParts");
                                fullParts = AdaptiveExtrusionBuilder.Build(sampleBuf, pathElements, settings.NozzleDiameter, _stadiumSegments);
                            }
                        }

                        if (fullParts == null || fullParts.Count == 0)
                        {
                            // With no builder parts, a command whose EMode is not 4 leaves no
                            // timeline entry and adds no time; only its end point is kept for a
                            // following rapid move.
                            if (!isExtruding)
                            {
                                 // Dry run / Travel: Keep line representation for preview efficiency
                                 if (poly.Count > 0)
                                 {
                                     lastKnownPosition = poly[poly.Count - 1];
                                 }
                                 continue; 
                            }

                            // Extruding without builder parts: one line entry per polyline segment
                            if (polySegmentCount > 0)
                            {
                                // Each non-degenerate polyline segment becomes its own meshless
                                // entry, so playback advances segment by segment and
                                // BuildLineBuffers draws them as dry-run lines. Segments shorter
                                // than 1e-9 are skipped and take no time.
                                int fallbackCount = 0;
                                for (int i = 0; i < polySegmentCount; i++)
                                {
                                    Point3d segStart = poly[i];
                                    Point3d segEnd = poly[i + 1];
                                    double len = segStart.DistanceTo(segEnd);
                                    if (len < 1e-9) continue;

                                    // A missing or non-positive duration is replaced by timing at
                                    // a speed of 100; e.g. length 5 gives 0.05.
                                    double dur = i < segDur.Length ? segDur[i] : 0.0;
                                    if (dur <= 0.0 && len > 0.0)
                                        dur = len / Math.Max(1e-9, 100.0);

                                    var segCurve = new PolylineCurve(new Polyline(new[] { segStart, segEnd }));
                                    var fallbackTex = new TimedExtrusion
                                    {
                                        SegmentMesh = null,
                                        Path = segCurve,
                                        StartTime = TotalTime,
                                        EndTime = TotalTime + dur,
                                        Index = segmentIndex++,
                                        SegmentIndexA = i,
                                        SegmentIndexB = i,
                                        Kind = MeshPartKind.Segment
                                    };

                                    // Order matters: the entry captured TotalTime as its start,
                                    // and only after it is added does TotalTime advance past it.
                                    AddTimedExtrusion(fallbackTex, segmentStartTimes, segmentEndTimes);
                                    TotalTime += dur;
                                    fallbackCount++;
                                }

                                if (fallbackCount > 0)
                                {
                                    GlobalDebugger.Log($"[vis-perf] Dry-run fallback: segments={fallbackCount}, totalTime={TotalTime:F3}s");
                                }
                            }

                            if (poly.Count > 0) lastKnownPosition = poly[poly.Count - 1];
                        }
                        else
                        {
                            // Valid HQ Parts Path
                            int sCount = fullParts.Count(p => p.Kind == MeshPartKind.Segment);
                            int cCount = fullParts.Count(p => p.Kind == MeshPartKind.Corner);
                            int capCount = fullParts.Count(p => p.Kind == MeshPartKind.CapStart || p.Kind == MeshPartKind.CapEnd);
                            GlobalDebugger.Log($"[vis-perf] AEB parts: segments={sCount}, corners={cCount}, caps={capCount}");
                            
                            // Pre-calculate segment durations for corner sizing
                            Func<int, int, double> cornerDurEval = (a, b) => 
                                0.15 * Math.Min((a>=0 && a<segDur.Length)?segDur[a]:0, (b>=0 && b<segDur.Length)?segDur[b]:0);

                            // Parts are added in the builder's order, each starting where the
                            // previous part ended, so the timeline follows that order exactly.
                            foreach (var part in fullParts)
                            {
                                // Calculate accurate duration for this part based on its geometry/identity
                                double partDur = 0.0;

                                if (part.Kind == MeshPartKind.Segment)
                                {
                                    if (part.Path != null && part.Path.IsValid)
                                    {
                                        // Segment parts are timed from their own path length, not
                                        // the polyline segment length, at the feedrate of
                                        // SegmentIndexA, or 100 when that is missing or not
                                        // positive; e.g. a part path of 8 at 40 takes 0.2. A null
                                        // or invalid path gives 0.
                                        double len = part.Path.GetLength();
                                        int segIdx = part.SegmentIndexA;
                                        double fr = 100.0;
                                        if (segIdx >= 0 && segIdx < segmentFeedrates.Length && segmentFeedrates[segIdx] > 0)
                                            fr = segmentFeedrates[segIdx];
                                        
                                        partDur = (fr > 0) ? len / fr : 0.0;
                                    }
                                }
                                else if (part.Kind == MeshPartKind.Corner)
                                {
                                    // A corner takes 15% of the shorter neighbouring segment
                                    // duration, with an index outside the duration array counting
                                    // as 0. E.g. neighbours of 0.2 and 0.5 give 0.03, and a corner
                                    // with index -1 gives 0.
                                    partDur = cornerDurEval(part.SegmentIndexA, part.SegmentIndexB);
                                }
                                else if (part.Kind == MeshPartKind.CapStart || part.Kind == MeshPartKind.CapEnd)
                                {
                                    // Caps take no time, so their start and end times are equal
                                    // and FindActiveSegmentIndex never reports them as active;
                                    // they appear once their end time has passed.
                                    partDur = 0.0;
                                }

                                // Skip invalid parts
                                if (part.Mesh == null || !part.Mesh.IsValid) 
                                {
                                    // The duration was worked out first, but a part without a
                                    // valid mesh is dropped before it is added, so its time never
                                    // reaches TotalTime and the next part starts where the
                                    // previous one ended.
                                    statSkippedInvalid++;
                                    continue;
                                }

                                // Builder ring orientation 0 is stored as 1, and the metadata
                                // flags follow from a positive builder perimeter, which
                                // PrepareRingData reads as using the builder's seam, orientation
                                // and perimeter.
                                var tex = new TimedExtrusion
                                {
                                    SegmentMesh = part.Mesh,
                                    Path = part.Path,
                                    StartTime = TotalTime,
                                    EndTime = TotalTime + partDur,
                                    Index = segmentIndex++,
                                    SegmentIndexA = part.SegmentIndexA,
                                    SegmentIndexB = part.SegmentIndexB,
                                    Kind = part.Kind,
                                    IsRapid = false,
                                    StartRingPoints = CopyRing(part.StartRing),
                                    EndRingPoints = CopyRing(part.EndRing),
                                    StartFrame = part.StartFrame,
                                    EndFrame = part.EndFrame,
                                    StartRingOrientation = part.StartRingOrientation != 0 ? part.StartRingOrientation : 1,
                                    EndRingOrientation = part.EndRingOrientation != 0 ? part.EndRingOrientation : 1,
                                    StartSeamOffset = part.StartSeamOffset,
                                    EndSeamOffset = part.EndSeamOffset,
                                    StartRingPerimeter = part.StartPerimeter,
                                    EndRingPerimeter = part.EndPerimeter,
                                    StartRingMetadataProvided = part.StartPerimeter > 0.0,
                                    EndRingMetadataProvided = part.EndPerimeter > 0.0
                                };

                                AddTimedExtrusion(tex, segmentStartTimes, segmentEndTimes);
                                TotalTime += partDur;
                                // Anything that is neither Segment nor Corner counts as a cap
                                // here.
                                if (part.Kind == MeshPartKind.Segment) statSegments++;
                                else if (part.Kind == MeshPartKind.Corner) statCorners++;
                                else statCaps++;
                            }

                            GlobalDebugger.Log($"[vis-perf] Added parts: seg={statSegments}, corner={statCorners}, caps={statCaps}, skippedInvalid={statSkippedInvalid}");

                            // Update Current Pos
                            GlobalDebugger.Log($"[vis-perf] Vis.AddedParts: segments={statSegments}, corners={statCorners}, caps={statCaps}, skippedInvalid={statSkippedInvalid}");
                            if (poly.Count > 0) lastKnownPosition = poly[poly.Count-1];
                        }
                    }
                }
                else if (segment is RapidMoveCommand rapidCommand)
                {
                    // Adds at most one meshless entry with IsRapid set, advancing TotalTime,
                    // segmentIndex and lastKnownPosition through the ref arguments.
                    AddRapidMoveSegments(rapidCommand, ref segmentIndex, ref lastKnownPosition, segmentStartTimes, segmentEndTimes);
                }
            }

            // Snapshots the times to arrays for Array.BinarySearch; index i matches
            // _masterSegmentList[i].
            _segmentStartTimes = segmentStartTimes.Count > 0 ? segmentStartTimes.ToArray() : Array.Empty<double>();
            _segmentEndTimes = segmentEndTimes.Count > 0 ? segmentEndTimes.ToArray() : Array.Empty<double>();

            // 2. Combine Segments into Chunks
            using (PerfProfiler.Scope("Vis.CombineChunks"))
            {
            // Previous chunk objects and meshes are reused by index: their meshes are emptied in
            // place and refilled, only extra chunks are new, and chunks beyond the new count drop
            // out of _chunks.
            var oldChunks = _chunks;
            _chunkSize = ComputeChunkSize(_masterSegmentList.Count);

            // Ceiling division; e.g. 120 entries at size 50 make 3 chunks holding entries 0-49,
            // 50-99 and 100-119.
            int chunkCount = _masterSegmentList.Count > 0
                ? (_masterSegmentList.Count + _chunkSize - 1) / _chunkSize
                : 0;

            var rebuiltChunks = chunkCount > 0 ? new ExtrusionChunk[chunkCount] : Array.Empty<ExtrusionChunk>();
            var vertexCounts = chunkCount > 0 ? new int[chunkCount] : Array.Empty<int>();

            if (chunkCount > 0)
            {
                // Each iteration touches only its own chunk, its own array slots and a range of
                // entries it only reads, so chunks fill in parallel without locking.
                Parallel.For(0, chunkCount, chunkIndex =>
                {
                    ExtrusionChunk chunk = chunkIndex < oldChunks.Count ? oldChunks[chunkIndex] : new ExtrusionChunk();
                    Mesh combinedChunkMesh = chunk.CombinedMesh;
                    if (combinedChunkMesh == null)
                    {
                        combinedChunkMesh = new Mesh();
                        chunk.CombinedMesh = combinedChunkMesh;
                    }
                    else
                    {
                        // Every mesh table is emptied so vertices, normals, texture coordinates
                        // and colours from the previous program do not mix with the newly appended
                        // parts.
                        combinedChunkMesh.Vertices.Clear();
                        combinedChunkMesh.Faces.Clear();
                        combinedChunkMesh.Normals.Clear();
                        combinedChunkMesh.TextureCoordinates.Clear();
                        combinedChunkMesh.FaceNormals.Clear();
                        combinedChunkMesh.VertexColors.Clear();
                    }

                    chunk.ContainedSegmentIndices.Clear();

                    int start = chunkIndex * _chunkSize;
                    int end = Math.Min(start + _chunkSize, _masterSegmentList.Count);

                    for (int i = start; i < end; i++)
                    {
                        var ext = _masterSegmentList[i];

                        // Meshless entries such as rapids and line fallbacks still join
                        // ContainedSegmentIndices, keeping each chunk's index range contiguous,
                        // but add no geometry.
                        if (ext.SegmentMesh != null)
                        {
                            combinedChunkMesh.Append(ext.SegmentMesh);
                        }

                        chunk.ContainedSegmentIndices.Add(ext.Index);
                    }

                    rebuiltChunks[chunkIndex] = chunk;
                    // Vertex counts feed only the log line below.
                    vertexCounts[chunkIndex] = combinedChunkMesh.Vertices.Count;
                });

                // The parallel loop has filled every slot of rebuiltChunks by now, in chunk order.
                _chunks = new List<ExtrusionChunk>(rebuiltChunks);
            }
            else
            {
                _chunks = new List<ExtrusionChunk>();
            }

            // Must run after _chunks is replaced: it derives the ascending chunk index ranges and
            // resets the completion cursors.
            PrepareChunkRangeCaches();

            long totalVertices = 0;
            for (int i = 0; i < vertexCounts.Length; i++)
                totalVertices += vertexCounts[i];

            double avgSegmentsPerChunk =
                chunkCount > 0 ? _masterSegmentList.Count / (double)chunkCount : 0.0;

            GlobalDebugger.Log(
                $"[vis-perf] Vis.Chunks: count={chunkCount}, chunkSize={_chunkSize}, segments={_masterSegmentList.Count}, avgSegmentsPerChunk={avgSegmentsPerChunk:F2}, totalVertices={totalVertices}");
            }

            // 3. Precomputation Done
            IsPrecomputationDone = true;
            // Totals for the log only.
            int totalVerts = _chunks.Sum(c => c.CombinedMesh?.Vertices.Count ?? 0);
            int totalFaces = _chunks.Sum(c => c.CombinedMesh?.Faces.Count ?? 0);
            GlobalDebugger.Log($"[vis-perf] Precompute complete. Segments={_masterSegmentList.Count}, Chunks={_chunks.Count}, Verts={totalVerts}, Faces={totalFaces}, TotalTime={TotalTime:F3}s");
            }
        }


        /// <summary>
        /// Worker form of SetProgram: checks for cancellation around the precomputation and reports
        /// its progress. UVs are computed when baking, so computeUVs, uvScale and colorSettings
        /// change nothing here.
        /// </summary>
        public void SetProgram(Program program, FdmSettingsData settings, int stadiumSegments, bool computeUVs, CancellationToken cancellationToken,
            double uvScale, ColorSettings colorSettings, Action<string, double> reportProgress)
        {
            // The token is not passed into the build, so once started the precomputation runs to
            // its end before the second check can throw; a throw there leaves the new state in
            // place with IsPrecomputationDone already true.
            cancellationToken.ThrowIfCancellationRequested();
            reportProgress?.Invoke("Building meshes", 0.0);
            SetProgram(program, settings, stadiumSegments);
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Union of the chunk meshes' boxes; Empty before SetProgram.
        /// </summary>
        public BoundingBox StaticBoundingBox
        {
            get
            {
                // BoundingBox.Empty is the identity for Union, so null chunk meshes leave the
                // result unchanged and no chunks give Empty.
                var box = BoundingBox.Empty;
                foreach (var chunk in _chunks)
                {
                    if (chunk?.CombinedMesh != null)
                        box.Union(chunk.CombinedMesh.GetBoundingBox(true));
                }
                return box;
            }
        }

        /// <summary>
        /// Single path for adding entries: it caches polyline and ring data before the entry is
        /// stored, then appends the entry and its two times so they share one index across all
        /// three lists.
        /// </summary>
        private void AddTimedExtrusion(TimedExtrusion extrusion, List<double> segmentStartTimes, List<double> segmentEndTimes)
        {
            if (extrusion == null) return;
            PrecomputePolylineData(extrusion);
            PrepareRingData(extrusion);
            _masterSegmentList.Add(extrusion);
            segmentStartTimes.Add(extrusion.StartTime);
            segmentEndTimes.Add(extrusion.EndTime);
        }

        /// <summary>
        /// Copies into a new array so the entry holds its own ring points; a null or empty ring
        /// becomes null, which PrepareRingData treats as missing.
        /// </summary>
        private static Point3d[] CopyRing(IList<Point3d> ring)
        {
            if (ring == null || ring.Count == 0)
                return null;
            var copy = new Point3d[ring.Count];
            for (int i = 0; i < ring.Count; i++)
                copy[i] = ring[i];
            return copy;
        }

        /// <summary>
        /// Fills the ring arrays and reconciles builder hints with values measured from the rings;
        /// incomplete rings zero everything, so V falls back to the frame-angle method. E.g. a
        /// square ring of side 2 gives cumulative [0,2,4,6,8], edges [2,2,2,2] and perimeter 8.
        /// </summary>
        private void PrepareRingData(TimedExtrusion extrusion)
        {
            if (extrusion == null)
                return;

            Point3d[] start = extrusion.StartRingPoints;
            Point3d[] end = extrusion.EndRingPoints;
            // Must stay in step with HasCompleteRings, because ApplyBakeUV and
            // ComputeRingCoordinate index these arrays whenever that property is true.
            if (start == null || end == null || start.Length < 3 || end.Length < 3 || start.Length != end.Length)
            {
                extrusion.RingVertexCount = 0;
                extrusion.StartRingCumLengths = Array.Empty<double>();
                extrusion.EndRingCumLengths = Array.Empty<double>();
                extrusion.StartRingEdgeLengths = Array.Empty<double>();
                extrusion.EndRingEdgeLengths = Array.Empty<double>();
                extrusion.StartRingPerimeter = 0.0;
                extrusion.EndRingPerimeter = 0.0;
                return;
            }

            int count = start.Length;
            extrusion.RingVertexCount = count;
            extrusion.StartRingCumLengths = ComputeRingCumulative(start);
            extrusion.EndRingCumLengths = ComputeRingCumulative(end);
            extrusion.StartRingEdgeLengths = ComputeRingEdgeLengths(extrusion.StartRingCumLengths);
            extrusion.EndRingEdgeLengths = ComputeRingEdgeLengths(extrusion.EndRingCumLengths);

            // cumulative[count] is the closed-loop length, including the edge from the last point
            // back to the first.
            double startPerimeter = extrusion.StartRingCumLengths[count];
            double endPerimeter = extrusion.EndRingCumLengths[count];

            // Both tests reduce to the builder perimeter being positive, since the Provided flags
            // were set from that same condition; entries made outside the parts path have no flags
            // and always take measured values.
            bool startHintValid = extrusion.StartRingMetadataProvided && extrusion.StartRingPerimeter > 0.0;
            bool endHintValid = extrusion.EndRingMetadataProvided && extrusion.EndRingPerimeter > 0.0;

            // Without a hint the measured perimeter replaces the stored one; with a hint the hint
            // is kept and a difference above 1e-3 is only logged, reusing MinChunkSize (50) as the
            // log cap.
            if (!startHintValid || extrusion.StartRingPerimeter <= 0.0)
            {
                extrusion.StartRingPerimeter = startPerimeter;
            }
            else if (Math.Abs(extrusion.StartRingPerimeter - startPerimeter) > 1e-3)
            {
                GlobalDebugger.LogLimited("UVPrep",
                    $"[vis-perf] [uv] Start perimeter hint mismatch idx={extrusion.Index}: hint={extrusion.StartRingPerimeter:F3}, computed={startPerimeter:F3}",
                    MinChunkSize);
            }

            if (!endHintValid || extrusion.EndRingPerimeter <= 0.0)
            {
                extrusion.EndRingPerimeter = endPerimeter;
            }
            else if (Math.Abs(extrusion.EndRingPerimeter - endPerimeter) > 1e-3)
            {
                GlobalDebugger.LogLimited("UVPrep",
                    $"[vis-perf] [uv] End perimeter hint mismatch idx={extrusion.Index}: hint={extrusion.EndRingPerimeter:F3}, computed={endPerimeter:F3}",
                    MinChunkSize);
            }

            // Seams are measured even when hints are kept, so a kept hint can be compared against
            // the measured value.
            double startSeamOffset = ComputeSeamOffset(start, extrusion.StartRingCumLengths, extrusion.StartFrame);
            double endSeamOffset = ComputeSeamOffset(end, extrusion.EndRingCumLengths, extrusion.EndFrame);

            if (!startHintValid)
            {
                extrusion.StartSeamOffset = startSeamOffset;
            }
            else if (Math.Abs(extrusion.StartSeamOffset - startSeamOffset) > 1e-3)
            {
                GlobalDebugger.LogLimited("UVPrep",
                    $"[vis-perf] [uv] Start seam hint mismatch idx={extrusion.Index}: hint={extrusion.StartSeamOffset:F3}, computed={startSeamOffset:F3}",
                    MinChunkSize);
            }

            if (!endHintValid)
            {
                extrusion.EndSeamOffset = endSeamOffset;
            }
            else if (Math.Abs(extrusion.EndSeamOffset - endSeamOffset) > 1e-3)
            {
                GlobalDebugger.LogLimited("UVPrep",
                    $"[vis-perf] [uv] End seam hint mismatch idx={extrusion.Index}: hint={extrusion.EndSeamOffset:F3}, computed={endSeamOffset:F3}",
                    MinChunkSize);
            }

            int startOrientation = ComputeRingOrientation(start, extrusion.StartFrame);
            int endOrientation = ComputeRingOrientation(end, extrusion.EndFrame);

            // A hinted orientation of 0 is also replaced by the measured one; otherwise the hint
            // wins and a differing measurement is only logged.
            if (!startHintValid || extrusion.StartRingOrientation == 0)
            {
                extrusion.StartRingOrientation = startOrientation;
            }
            else if (extrusion.StartRingOrientation != startOrientation)
            {
                GlobalDebugger.LogLimited("UVPrep",
                    $"[vis-perf] [uv] Start orientation hint mismatch idx={extrusion.Index}: hint={extrusion.StartRingOrientation}, computed={startOrientation}",
                    MinChunkSize);
            }

            if (!endHintValid || extrusion.EndRingOrientation == 0)
            {
                extrusion.EndRingOrientation = endOrientation;
            }
            else if (extrusion.EndRingOrientation != endOrientation)
            {
                GlobalDebugger.LogLimited("UVPrep",
                    $"[vis-perf] [uv] End orientation hint mismatch idx={extrusion.Index}: hint={extrusion.EndRingOrientation}, computed={endOrientation}",
                    MinChunkSize);
            }

            // Records the values that will drive V for this entry.
            GlobalDebugger.LogLimited("UVPrep",
                $"[vis-perf] [uv] Prep idx={extrusion.Index}: startMeta={(startHintValid ? 1 : 0)}, endMeta={(endHintValid ? 1 : 0)}, startSeam={extrusion.StartSeamOffset:F3}, endSeam={extrusion.EndSeamOffset:F3}, startOrient={extrusion.StartRingOrientation}, endOrient={extrusion.EndRingOrientation}",
                200);
        }

        /// <summary>
        /// Running closed-loop distance: n points give n+1 values, the wrap to index (i+1) mod n
        /// adding the closing edge last. E.g. points (0,0), (2,0), (2,2), (0,2) give [0,2,4,6,8].
        /// </summary>
        private static double[] ComputeRingCumulative(Point3d[] ring)
        {
            int n = ring.Length;
            double[] cumulative = new double[n + 1];
            cumulative[0] = 0.0;
            for (int i = 0; i < n; i++)
            {
                Point3d a = ring[i];
                Point3d b = ring[(i + 1) % n];
                cumulative[i + 1] = cumulative[i] + a.DistanceTo(b);
            }
            return cumulative;
        }

        /// <summary>
        /// Differences of consecutive cumulative values, so n+1 cumulative values give n edge
        /// lengths.
        /// </summary>
        private static double[] ComputeRingEdgeLengths(double[] cumulative)
        {
            if (cumulative == null || cumulative.Length == 0)
                return Array.Empty<double>();

            int n = cumulative.Length - 1;
            double[] lengths = new double[n];
            for (int i = 0; i < n; i++)
            {
                lengths[i] = cumulative[i + 1] - cumulative[i];
            }
            return lengths;
        }

        /// <summary>
        /// Picks the seam point, where V is zero, and returns its distance from point 0 along the
        /// ring. The lowest Z wins; among near-equal Z a 0.001 weight favours the point farthest
        /// from the centroid along the frame Y axis, and the 1e-9 margin keeps the earlier index on
        /// exact ties.
        /// </summary>
        private static double ComputeSeamOffset(Point3d[] ring, double[] cumulative, Plane frame)
        {
            if (ring == null || cumulative == null || ring.Length == 0)
                return 0.0;

            Point3d centroid = Point3d.Origin;
            for (int i = 0; i < ring.Length; i++)
            {
                centroid += (Vector3d)ring[i];
            }
            centroid /= ring.Length;

            int bestIndex = 0;
            double bestScore = double.MaxValue;

            for (int i = 0; i < ring.Length; i++)
            {
                Point3d pt = ring[i];
                double score = pt.Z;

                double radial = 0.0;
                if (frame.IsValid)
                {
                    radial = -Math.Abs((pt - centroid) * frame.YAxis);
                }

                // Example: Z values 0.2, 0, 0, 0.2 with Y distances 0.1 and 0.3 at the two low
                // points give metrics -0.0001 and -0.0003, so index 2 wins and the offset is
                // cumulative[2].
                double metric = score + radial * 0.001;
                if (metric < bestScore - 1e-9)
                {
                    bestScore = metric;
                    bestIndex = i;
                }
            }

            // With arrays from ComputeRingCumulative, bestIndex is below ring.Length and so within
            // the cumulative array; the clamp only matters for mismatched inputs.
            int idx = Math.Max(0, Math.Min(bestIndex, cumulative.Length - 1));
            return cumulative[idx];
        }

        /// <summary>
        /// Returns 1 when the ring winds counterclockwise seen from the frame Z axis and -1 when
        /// clockwise, decided by the first triple of consecutive points whose cross product has a
        /// component above 1e-9 along Z. A missing ring, fewer than three points, an invalid frame
        /// or all-collinear points give 1.
        /// </summary>
        private static int ComputeRingOrientation(Point3d[] ring, Plane frame)
        {
            if (ring == null || ring.Length < 3 || !frame.IsValid)
                return 1;

            for (int i = 0; i < ring.Length; i++)
            {
                Point3d p0 = ring[i];
                Point3d p1 = ring[(i + 1) % ring.Length];
                Point3d p2 = ring[(i + 2) % ring.Length];

                Vector3d v1 = p1 - p0;
                Vector3d v2 = p2 - p0;
                Vector3d cross = Vector3d.CrossProduct(v1, v2);
                double dot = cross * frame.ZAxis;

                if (Math.Abs(dot) > 1e-9)
                {
                    return dot >= 0.0 ? 1 : -1;
                }
            }

            return 1;
        }

        /// <summary>
        /// Caches the entry's path as a polyline with per-segment lines and cumulative lengths;
        /// e.g. segments 3, 4, 3 give [0,3,7,10] and total 10. BuildLineBuffers,
        /// GetLengthFromParameter and bake U read these, and a missing path or fewer than two
        /// points leaves them null and TotalLength 0.
        /// </summary>
        private void PrecomputePolylineData(TimedExtrusion extrusion)
        {
            if (extrusion?.Path == null) return;
            
            // Convert PolylineCurve to Polyline for efficient sampling
            if (!extrusion.Path.TryGetPolyline(out Polyline polyline) || polyline.Count < 2) return;
            
            extrusion.PolylineCache = polyline;
            
            // Precompute line segments for UV computation
            int segCount = polyline.SegmentCount;
            var cachedSegments = new Line[segCount];
            var cumulativeLengths = new double[segCount + 1];
            cumulativeLengths[0] = 0.0;
            
            double totalLength = 0.0;
            for (int i = 0; i < segCount; i++)
            {
                Line seg = polyline.SegmentAt(i);
                cachedSegments[i] = seg;
                totalLength += seg.Length;
                cumulativeLengths[i + 1] = totalLength;
            }
            
            extrusion.CachedSegments = cachedSegments;
            extrusion.CumulativeLengths = cumulativeLengths;
            extrusion.TotalLength = totalLength;
        }

        /// <summary>
        /// An empty chunk would get the inverted range MaxValue..MinValue; chunks built in
        /// SetProgram each hold at least one index, so the maxima stay ascending.
        /// </summary>
        private void PrepareChunkRangeCaches()
        {
            if (_chunks == null || _chunks.Count == 0)
            {
                _chunkMinSegmentIndex = Array.Empty<int>();
                _chunkMaxSegmentIndex = Array.Empty<int>();
                _chunkCompletionCursor = Array.Empty<int>();
                return;
            }

            int chunkCount = _chunks.Count;
            _chunkMinSegmentIndex = new int[chunkCount];
            _chunkMaxSegmentIndex = new int[chunkCount];
            _chunkCompletionCursor = new int[chunkCount];

            for (int i = 0; i < chunkCount; i++)
            {
                var indices = _chunks[i].ContainedSegmentIndices;
                if (indices.Count > 0)
                {
                    _chunkMinSegmentIndex[i] = indices[0];
                    _chunkMaxSegmentIndex[i] = indices[indices.Count - 1];
                }
                else
                {
                    _chunkMinSegmentIndex[i] = int.MaxValue;
                    _chunkMaxSegmentIndex[i] = int.MinValue;
                }
                _chunkCompletionCursor[i] = -1;
            }
        }

        /// <summary>
        /// Forgets every chunk's recorded progress, which Update does on a rewind.
        /// </summary>
        private void ResetChunkCompletionState()
        {
            if (_chunkCompletionCursor == null)
                return;
            for (int i = 0; i < _chunkCompletionCursor.Length; i++)
            {
                _chunkCompletionCursor[i] = -1;
            }
        }

        /// <summary>
        /// Also moves the processed cursor back to -1, so the next BuildLineBuffers call re-adds
        /// every finished entry from index 0.
        /// </summary>
        private void ResetLineCaches()
        {
            _rapidLinesBuffer.Clear();
            _dryRunLinesBuffer.Clear();
            _rapidLinesScratch.Clear();
            _dryLinesScratch.Clear();
            _lastFullyProcessedLineSegmentIndex = -1;
        }

        /// <summary>
        /// Returns lines for finished rapid and meshless entries plus the travelled part of the
        /// active one. Finished entries are appended once as time passes; going backwards depends
        /// on Update calling ResetLineCaches first. The returned lists are this class's own buffers
        /// and are rewritten by later calls.
        /// </summary>
        private (IList<Line> rapidLines, IList<Line> dryRunLines) BuildLineBuffers(double time, int activeSegmentIndex)
        {
            if (_segmentEndTimes.Length == 0)
            {
                ResetLineCaches();
                return (_rapidLinesBuffer, _dryRunLinesBuffer);
            }

            // Entries ending at or before time are finished; only indices past the previous call's
            // cursor are scanned, so forward playback costs just the newly finished entries.
            int finalizedIndex = FindLastSegmentIndexByEnd(time);
            if (finalizedIndex > _lastFullyProcessedLineSegmentIndex)
            {
                for (int i = _lastFullyProcessedLineSegmentIndex + 1; i <= finalizedIndex; i++)
                {
                    var ext = _masterSegmentList[i];
                    bool isRapid = ext.IsRapid;
                    bool isMeshExtrusion = (ext.SegmentMesh != null);

                    // Meshed entries are drawn as meshes, not lines; rapid ones go to the rapid
                    // buffer and all other meshless ones to the dry-run buffer.
                    if (isRapid || !isMeshExtrusion)
                    {
                        if (ext.CachedSegments == null || ext.CachedSegments.Length == 0)
                            continue;

                        var baseBuffer = isRapid ? _rapidLinesBuffer : _dryRunLinesBuffer;
                        baseBuffer.AddRange(ext.CachedSegments);
                    }
                }

                _lastFullyProcessedLineSegmentIndex = finalizedIndex;
            }

            var rapidOutput = (IList<Line>)_rapidLinesBuffer;
            var dryOutput = (IList<Line>)_dryRunLinesBuffer;

            // The active entry satisfies start <= time < end, so it is never among the finished
            // entries already buffered.
            if (activeSegmentIndex >= 0)
            {
                var active = _masterSegmentList[activeSegmentIndex];
                bool isRapid = active.IsRapid;
                bool isMeshExtrusion = (active.SegmentMesh != null);

                if (isRapid || !isMeshExtrusion)
                {
                    if (active.CachedSegments != null && active.CachedSegments.Length > 0)
                    {
                        var baseBuffer = isRapid ? _rapidLinesBuffer : _dryRunLinesBuffer;
                        var scratch = isRapid ? _rapidLinesScratch : _dryLinesScratch;
                        
                        // Reuse scratch buffer instead of allocating new list
                        scratch.Clear();
                        // The scratch list takes the base lines plus the partial ones, keeping
                        // lines that will change next frame out of the base buffer.
                        scratch.AddRange(baseBuffer);

                        double duration = active.EndTime - active.StartTime;
                        // Time progress becomes a length along the path, which treats speed within
                        // the entry as constant.
                        double progress = duration > 0.0 ? (time - active.StartTime) / duration : 1.0;
                        progress = Math.Max(0.0, Math.Min(1.0, progress));

                        double lengthThreshold = active.TotalLength * progress;
                        var cumulative = active.CumulativeLengths;
                        var cachedSegs = active.CachedSegments;

                        // Example: with cumulative lengths [0,3,7,10] and progress 0.5 the
                        // threshold is 5, so one segment is complete and a line from the start of
                        // the second segment to its point at 2/4 = 0.5 is added.
                        int completedSegmentCount = CountCompletedSegments(cumulative, lengthThreshold);
                        completedSegmentCount = Math.Min(completedSegmentCount, cachedSegs.Length);

                        for (int i = 0; i < completedSegmentCount; i++)
                        {
                            scratch.Add(cachedSegs[i]);
                        }

                        if (completedSegmentCount < cachedSegs.Length)
                        {
                            double partial = lengthThreshold - cumulative[completedSegmentCount];
                            // Partials under 1e-6 are skipped, so no near-zero line is drawn just
                            // after a vertex.
                            if (partial > 1e-6)
                            {
                                Line seg = cachedSegs[completedSegmentCount];
                                double segLength = seg.Length;
                                if (segLength > 1e-9)
                                {
                                    scratch.Add(new Line(seg.From, seg.PointAt(partial / segLength)));
                                }
                            }
                        }

                        // Only the output of the active entry's kind is swapped for the scratch
                        // copy; the other output stays the base buffer.
                        if (isRapid) rapidOutput = scratch;
                        else dryOutput = scratch;
                    }
                }
            }

            return (rapidOutput, dryOutput);
        }

        /// <summary>
        /// Builds per-chunk meshes with UV coordinates for baking.
        /// U follows the accumulated path length, V runs around the extrusion ring.
        /// </summary>
        public List<Mesh> BuildMeshesForBakeWithUVs()
        {
            var meshes = new List<Mesh>();
            
            if (_chunks == null || _chunks.Count == 0)
            {
                return meshes;
            }

            GlobalDebugger.ResetCounter("UVSegment");
            GlobalDebugger.ResetCounter("UVSegmentStats");
            GlobalDebugger.ResetCounter("UVPrep");

            double totalProgramLength = 0.0;
            for (int i = 0; i < _masterSegmentList.Count; i++)
            {
                totalProgramLength += Math.Max(0.0, _masterSegmentList[i]?.TotalLength ?? 0.0);
            }

            // Path length of all entries in earlier chunks, so U continues across chunk
            // boundaries.
            double globalOffset = 0.0;

            for (int chunkIdx = 0; chunkIdx < _chunks.Count; chunkIdx++)
            {
                var chunk = _chunks[chunkIdx];
                // A null or empty chunk yields null, keeping the returned list index-aligned with
                // Chunks.
                if (chunk == null || chunk.ContainedSegmentIndices.Count == 0)
                {
                    meshes.Add(null);
                    continue;
                }

                var combinedMesh = new Mesh();
                // The U value where the current entry starts: the summed TotalLength of every
                // earlier entry, meshless rapids and lines included. E.g. entries of length 10
                // (rapid), 4 and 6 start at U 0, 10 and 14.
                double chunkCursor = globalOffset;
                double chunkAccumulatedLength = 0.0;

                foreach (int segIdx in chunk.ContainedSegmentIndices)
                {
                    if (segIdx < 0 || segIdx >= _masterSegmentList.Count) continue;

                    var segmentInfo = _masterSegmentList[segIdx];
                    if (segmentInfo == null) continue;

                    double segLength = Math.Max(0.0, segmentInfo.TotalLength);

                    if (segmentInfo.SegmentMesh != null && segmentInfo.SegmentMesh.IsValid)
                    {
                        // Work is done on a copy, so the stored segment meshes used for display
                        // keep their UVs and face order.
                        var meshCopy = segmentInfo.SegmentMesh.DuplicateMesh();
                        // A negative ring orientation at either end flips the copy;
                        // ShouldInvertOrientation then decides whether V runs backwards.
                        bool meshFlipped = (segmentInfo.StartRingOrientation < 0) || (segmentInfo.EndRingOrientation < 0);
                        bool invertOrientation = ShouldInvertOrientation(segmentInfo, meshFlipped);

                        if (meshFlipped)
                        {
                            meshCopy.Flip(true, true, true);
                        }

                        ApplyBakeUV(segmentInfo, meshCopy, chunkCursor, totalProgramLength, meshFlipped, invertOrientation);

                        combinedMesh.Append(meshCopy);

                        string debugKey = "UVSegment";
                        GlobalDebugger.LogLimited(debugKey,
                            $"[vis-perf] [uv] Segment {segIdx}: len={segLength:F3}, cursor={chunkCursor:F3}, startSeam={segmentInfo.StartSeamOffset:F3}, endSeam={segmentInfo.EndSeamOffset:F3}, orient=({segmentInfo.StartRingOrientation},{segmentInfo.EndRingOrientation}), rings={(segmentInfo.HasCompleteRings ? segmentInfo.RingVertexCount : 0)}, flip={(meshFlipped ? 1 : 0)}, invert={(invertOrientation ? 1 : 0)}",
                            200);
                    }

                    // The cursor also advances for entries without a valid mesh, matching the
                    // offsets described above.
                    chunkCursor += segLength;
                    chunkAccumulatedLength += segLength;
                }

                combinedMesh.Compact();
                meshes.Add(combinedMesh);

                GlobalDebugger.Log($"[vis-perf] [uv] Chunk #{chunkIdx}: segments={chunk.ContainedSegmentIndices.Count}, length={chunkAccumulatedLength:F3}, verts={combinedMesh.Vertices.Count}, globalOffset={globalOffset:F3}");

                // The next chunk starts where this one's last entry ended.
                globalOffset = chunkCursor;
            }

            return meshes;
        }

        /// <summary>
        /// For each vertex, the closest point on the entry's centre-line gives U (offset plus
        /// length to that point) and the fraction along the path used to blend start and end ring
        /// data for V. Entries without a cached polyline get all-zero UVs. The remaining work only
        /// gathers ranges for logging.
        /// </summary>
        private void ApplyBakeUV(TimedExtrusion extrusion, Mesh mesh, double segmentOffset, double totalProgramLength, bool meshFlipped, bool invertOrientation)
        {
            if (extrusion == null || mesh == null || !mesh.IsValid)
                return;

            Polyline polyline = extrusion.PolylineCache;
            if (polyline == null || polyline.Count < 2)
            {
                AssignFlatUV(mesh);
                return;
            }

            int vertexCount = mesh.Vertices.Count;
            var uvCoords = mesh.TextureCoordinates;
            // Clearing first lines each Add up with vertex i, giving exactly one coordinate per
            // vertex.
            uvCoords.Clear();

            double globalUmin = double.PositiveInfinity;
            double globalUmax = double.NegativeInfinity;
            double globalVmin = double.PositiveInfinity;
            double globalVmax = double.NegativeInfinity;

            bool canUseRingMetadata = extrusion?.HasCompleteRings == true &&
                                      extrusion.RingVertexCount > 0;
            bool usedFallback = !canUseRingMetadata;

            double normalizedVmin = double.PositiveInfinity;
            double normalizedVmax = double.NegativeInfinity;

            for (int i = 0; i < vertexCount; i++)
            {
                Point3f meshPt = mesh.Vertices[i];

                // Polyline parameters run from 0 to the segment count, the integer part selecting
                // the segment and the rest the position on it, which GetLengthFromParameter turns
                // into a length.
                double parameter = polyline.ClosestParameter(meshPt);
                if (double.IsNaN(parameter))
                {
                    // A NaN parameter gets (0,0) and marks the entry as using the fallback in the
                    // log.
                    uvCoords.Add(0.0, 0.0);
                    usedFallback = true;
                    continue;
                }

                double lengthAlong = GetLengthFromParameter(extrusion, parameter);
                // The fraction is clamped to [0,1]; a path under 1e-9 gives 0, so only start-ring
                // data is used.
                double fraction = extrusion.TotalLength > 1e-9
                    ? Math.Max(0.0, Math.Min(1.0, lengthAlong / Math.Max(1e-9, extrusion.TotalLength)))
                    : 0.0;

                Point3d centerPoint = EvaluatePolyline(polyline, parameter);

                // U follows the length along the path (offset by the preceding segments),
                // so the texture scales linearly with filament length.
                double u = segmentOffset + lengthAlong;
                double v = ComputeRingCoordinate(extrusion, meshPt, centerPoint, fraction, invertOrientation);

                uvCoords.Add(u, v);

                if (u < globalUmin) globalUmin = u;
                if (u > globalUmax) globalUmax = u;
                if (v < globalVmin) globalVmin = v;
                if (v > globalVmax) globalVmax = v;

                // V is divided by the local perimeter for the log only.
                double perimeter = Lerp(extrusion.StartRingPerimeter, extrusion.EndRingPerimeter, fraction);
                if (perimeter > 1e-9)
                {
                    double vNorm = v / perimeter;
                    if (vNorm > normalizedVmax) normalizedVmax = vNorm;
                    if (vNorm < normalizedVmin) normalizedVmin = vNorm;
                }
            }

            double expectedPerimeter = Math.Max(extrusion.StartRingPerimeter, extrusion.EndRingPerimeter);
            double vSpan = globalVmax - globalVmin;

            if (expectedPerimeter > 0.0)
            {
                GlobalDebugger.LogLimited("UVScale",
                    $"[vis-perf] [uv] SegmentScale idx={extrusion.Index}: expectedPerimeter={expectedPerimeter:F3}, uvSpan={vSpan:F3}, ratio={vSpan / expectedPerimeter:F3}",
                    MinChunkSize);
            }

            GlobalDebugger.LogLimited("UVSegmentStats",
                $"[vis-perf] [uv] SegmentStats: len={extrusion.TotalLength:F3}, uRange=[{globalUmin:F3},{globalUmax:F3}], vRange=[{globalVmin:F3},{globalVmax:F3}], fallback={usedFallback}, flip={(meshFlipped ? 1 : 0)}, invert={(invertOrientation ? 1 : 0)}, vNormRange=[{normalizedVmin:F3},{normalizedVmax:F3}]",
                200);

            // Compares world and UV length of every ring edge in the log; the UVs are not changed.
            if (extrusion.HasCompleteRings && extrusion.RingVertexCount > 0)
            {
                for (int edgeIdx = 0; edgeIdx < extrusion.RingVertexCount; edgeIdx++)
                {
                    double startWorld = extrusion.StartRingEdgeLengths != null && extrusion.StartRingEdgeLengths.Length > edgeIdx
                        ? extrusion.StartRingEdgeLengths[edgeIdx]
                        : 0.0;
                    double endWorld = extrusion.EndRingEdgeLengths != null && extrusion.EndRingEdgeLengths.Length > edgeIdx
                        ? extrusion.EndRingEdgeLengths[edgeIdx]
                        : 0.0;

                double startUv = ComputeEdgeUvLength(extrusion, true, edgeIdx, invertOrientation);
                double endUv = ComputeEdgeUvLength(extrusion, false, edgeIdx, invertOrientation);

                GlobalDebugger.LogLimited("UVDist",
                    $"[vis-perf] [uv] Edge idx={extrusion.Index} ring={edgeIdx} worldStart={startWorld:F3} worldEnd={endWorld:F3} uvStart={startUv:F3} uvEnd={endUv:F3}",
                    200);
                }
            }

        }

        /// <summary>
        /// Gives every vertex (0,0), so the mesh still has one texture coordinate per vertex.
        /// </summary>
        private static void AssignFlatUV(Mesh mesh)
        {
            if (mesh == null || !mesh.IsValid) return;
            var tc = mesh.TextureCoordinates;
            tc.Clear();
            int count = mesh.Vertices.Count;
            for (int i = 0; i < count; i++)
            {
                tc.Add(0.0, 0.0);
            }
        }

        /// <summary>
        /// Converts a polyline parameter to distance from the path start using the cached segments.
        /// E.g. segment lengths 3, 4, 3 and parameter 1.25 give 3 + 0.25*4 = 4; a parameter of 3 or
        /// more returns 10 and one below 0 returns 0.
        /// </summary>
        private static double GetLengthFromParameter(TimedExtrusion extrusion, double parameter)
        {
            if (extrusion?.CachedSegments == null || extrusion.CachedSegments.Length == 0 || extrusion.CumulativeLengths == null)
                return 0.0;

            int segCount = extrusion.CachedSegments.Length;
            if (segCount == 0)
                return 0.0;

            double clampedParam = Math.Max(0.0, Math.Min(parameter, segCount));
            if (Math.Abs(clampedParam - segCount) <= 1e-9)
            {
                return extrusion.CumulativeLengths[segCount];
            }

            int segIndex = (int)Math.Floor(clampedParam);
            segIndex = Math.Max(0, Math.Min(segCount - 1, segIndex));

            double localT = clampedParam - segIndex;
            double baseLength = extrusion.CumulativeLengths[Math.Min(segIndex, extrusion.CumulativeLengths.Length - 1)];
            double segmentLength = extrusion.CachedSegments[segIndex].Length;

            return baseLength + localT * segmentLength;
        }

        /// <summary>
        /// Point at a polyline parameter by the same integer-plus-fraction rule, clamped to the
        /// ends; e.g. 1.5 is halfway between points 1 and 2. A one-point polyline returns that
        /// point and an empty one Unset.
        /// </summary>
        private static Point3d EvaluatePolyline(Polyline polyline, double parameter)
        {
            if (polyline == null || polyline.Count == 0) return Point3d.Unset;
            int segCount = polyline.Count - 1;
            if (segCount <= 0) return polyline[0];

            double clampedParam = Math.Max(0.0, Math.Min(parameter, segCount));
            if (segCount == 0) return polyline[0];

            int idx = (int)Math.Floor(clampedParam);
            idx = Math.Max(0, Math.Min(segCount - 1, idx));

            double localT = clampedParam - idx;
            Point3d p0 = polyline[idx];
            Point3d p1 = polyline[idx + 1];
            return p0 + localT * (p1 - p0);
        }

        /// <summary>
        /// Computes v coordinate (actual length in mm) around the ring surface.
        /// V range: [0, Lerp(start_perimeter, end_perimeter, fraction)]
        /// Seam shift is always applied to align rings across different settings.
        /// invertOrientation is used for AEB-generated meshes where negative ring orientation indicates
        /// the vertex ordering is flipped relative to the logical ring parameterization.
        /// </summary>
        private double ComputeRingCoordinate(TimedExtrusion extrusion, Point3d vertex, Point3d centerPoint, double fraction, bool invertOrientation)
        {
            if (extrusion.HasCompleteRings && extrusion.RingVertexCount > 0)
            {
                int count = extrusion.RingVertexCount;
                Point3d[] startRing = extrusion.StartRingPoints;
                Point3d[] endRing = extrusion.EndRingPoints;
                double[] startCum = extrusion.StartRingCumLengths;
                double[] endCum = extrusion.EndRingCumLengths;
                double[] startLens = extrusion.StartRingEdgeLengths;
                double[] endLens = extrusion.EndRingEdgeLengths;

                // Find nearest edge index on interpolated ring
                int edgeIndex = 0;
                double bestDistSq = double.MaxValue;

                for (int i = 0; i < count; i++)
                {
                    Point3d sp = InterpolatePoint(startRing[i], endRing[i], fraction);
                    double distSq = vertex.DistanceToSquared(sp);
                    if (distSq < bestDistSq)
                    {
                        bestDistSq = distSq;
                        edgeIndex = i;
                    }
                }

                Point3d spStart = InterpolatePoint(startRing[edgeIndex], endRing[edgeIndex], fraction);
                Vector3d spSpan = InterpolatePoint(startRing[(edgeIndex + 1) % count], endRing[(edgeIndex + 1) % count], fraction) - spStart;
                // Edge length is blended from the stored lengths rather than measured on the
                // blended ring, keeping V consistent with the blended cumulative bases.
                double segVectorSpan = Math.Max(1e-9, Lerp(startLens[edgeIndex], endLens[edgeIndex], fraction));
                double segVectorLengthSq = spSpan.SquareLength;
                double localT = 0.0;
                if (segVectorLengthSq > 1e-18)
                {
                    localT = (Vector3d.Multiply(vertex - spStart, spSpan)) / segVectorLengthSq;
                    localT = Math.Max(0.0, Math.Min(1.0, localT));
                }

                // Example: square ring of side 1, perimeter 4: nearest point 2 with localT 0.5
                // gives raw 2.5; a seam offset of 1 makes it 1.5; with invertOrientation it
                // becomes 4 - 1.5 = 2.5.
                double segmentBase = Lerp(startCum[edgeIndex], endCum[edgeIndex], fraction);

                // The coordinate is the circumferential distance, wrapped to the interpolated perimeter.
                double perimeter = Math.Max(1e-9, Lerp(extrusion.StartRingPerimeter, extrusion.EndRingPerimeter, fraction));
                double rawU = segmentBase + localT * segVectorSpan;
                rawU = ModPositive(rawU, perimeter);

                // Seam shift is always applied for cross-segment alignment
                double seamShift = Lerp(extrusion.StartSeamOffset, extrusion.EndSeamOffset, fraction);
                seamShift = ModPositive(seamShift, perimeter);

                double u = ModPositive(rawU - seamShift, perimeter);
                if (invertOrientation)
                {
                    u = ModPositive(perimeter - u, perimeter);
                }

                return u;
            }

            return ComputeFallbackRingCoordinate(extrusion, vertex, centerPoint, fraction, invertOrientation);
        }

        /// <summary>
        /// Used without ring metadata: V comes from the vertex angle about the centre-line point in
        /// the frame blended between start and end. Atan2 plus pi over 2pi maps angles into (0,1],
        /// the wrap sending the -X direction to 0 and +X to 0.5. Incomplete rings have zero
        /// perimeters after PrepareRingData, so then the result is at most 1e-9.
        /// </summary>
        private double ComputeFallbackRingCoordinate(TimedExtrusion extrusion, Point3d vertex, Point3d centerPoint, double fraction, bool invertOrientation)
        {
            Plane frame = BlendFrames(extrusion.StartFrame, extrusion.EndFrame, fraction);
            if (!frame.IsValid) return 0.0;

            // An unset centre point falls back to the frame origin.
            Point3d origin = centerPoint.IsValid ? centerPoint : frame.Origin;
            Vector3d rel = vertex - origin;

            double x = rel * frame.XAxis;
            double y = rel * frame.YAxis;
            double angle = Math.Atan2(y, x);
            double normalized = (angle + Math.PI) / (2.0 * Math.PI);
            normalized = ModPositive(normalized, 1.0);

            // The coordinate is scaled to the interpolated perimeter
            double perimeter = Math.Max(1e-9, Lerp(extrusion.StartRingPerimeter, extrusion.EndRingPerimeter, fraction));
            if (perimeter > 1e-6)
            {
                // The seam offset is a length, so it is divided by the perimeter before shifting
                // the unit-range value.
                double seamShift = Lerp(extrusion.StartSeamOffset, extrusion.EndSeamOffset, fraction) / perimeter;
                seamShift = ModPositive(seamShift, 1.0);
                normalized = ModPositive(normalized - seamShift, 1.0);
            }

            if (invertOrientation)
            {
                normalized = ModPositive(1.0 - normalized, 1.0);
            }

            return normalized * perimeter;
        }

        /// <summary>
        /// Linear blend of origins and axes, then y is made perpendicular to x. A degenerate blend
        /// falls back to start axes; e.g. X axes (1,0,0) and (-1,0,0) at t=0.5 sum to zero, so the
        /// start X axis is kept. A frame missing at one end returns the other, both missing returns
        /// Unset.
        /// </summary>
        private static Plane BlendFrames(Plane start, Plane end, double t)
        {
            if (start.IsValid && !end.IsValid) return start;
            if (!start.IsValid && end.IsValid) return end;
            if (!start.IsValid && !end.IsValid) return Plane.Unset;

            double clampedT = Math.Max(0.0, Math.Min(1.0, t));
            Point3d origin = start.Origin + clampedT * (end.Origin - start.Origin);

            Vector3d xAxis = start.XAxis * (1.0 - clampedT) + end.XAxis * clampedT;
            Vector3d yAxis = start.YAxis * (1.0 - clampedT) + end.YAxis * clampedT;

            if (!xAxis.Unitize()) xAxis = start.XAxis;
            yAxis -= (yAxis * xAxis) * xAxis;
            if (!yAxis.Unitize()) yAxis = start.YAxis;

            Vector3d zAxis = Vector3d.CrossProduct(xAxis, yAxis);
            if (!zAxis.Unitize()) zAxis = start.ZAxis;

            return new Plane(origin, xAxis, yAxis);
        }

        /// <summary>
        /// Both InterpolatePoint and Lerp clamp t to [0,1], so a fraction outside the path never
        /// extrapolates past the start or end ring.
        /// </summary>
        private static Point3d InterpolatePoint(Point3d a, Point3d b, double t)
        {
            return a + Math.Max(0.0, Math.Min(1.0, t)) * (b - a);
        }

        private static double Lerp(double a, double b, double t)
        {
            return a + (b - a) * Math.Max(0.0, Math.Min(1.0, t));
        }

        /// <summary>
        /// Maps the remainder into [0, modulus), unlike %; e.g. -1 with modulus 8 gives 7. A
        /// modulus at or below 1e-12 returns 0 instead of dividing by it.
        /// </summary>
        private static double ModPositive(double value, double modulus)
        {
            if (modulus <= 1e-12) return 0.0;
            double result = value % modulus;
            if (result < 0.0) result += modulus;
            return result;
        }

        /// <summary>
        /// The end orientation decides when non-zero, otherwise the start's, and a flipped mesh
        /// reverses the answer. Start 1, end -1 flips the mesh and turns -1 into 1, so V is not
        /// inverted; start -1, end 1 flips and turns 1 into -1, so it is; equal orientations never
        /// invert.
        /// </summary>
        private static bool ShouldInvertOrientation(TimedExtrusion extrusion, bool meshFlipped)
        {
            int orient = extrusion.StartRingOrientation == 0 ? 1 : Math.Sign(extrusion.StartRingOrientation);
            if (extrusion.EndRingOrientation != 0)
            {
                orient = Math.Sign(extrusion.EndRingOrientation);
            }

            if (meshFlipped)
            {
                orient = -orient;
            }

            return orient < 0;
        }

        /// <summary>
        /// Length of one ring edge measured in V after the seam shift and both orientation
        /// reversals, used only for logging. E.g. perimeter 8, cumulative [0,2,4,6,8], seam 3, no
        /// reversal: edge 1 spans 2 to 4, shifted to 7 and 1, giving (1-7) mod 8 = 2.
        /// </summary>
        private double ComputeEdgeUvLength(TimedExtrusion extrusion, bool useStartRing, int edgeIndex, bool invertOrientation)
        {
            double[] cumulative = useStartRing ? extrusion.StartRingCumLengths : extrusion.EndRingCumLengths;
            double perimeter = useStartRing ? extrusion.StartRingPerimeter : extrusion.EndRingPerimeter;
            double seam = useStartRing ? extrusion.StartSeamOffset : extrusion.EndSeamOffset;
            int orientation = useStartRing ? extrusion.StartRingOrientation : extrusion.EndRingOrientation;
            int ringCount = extrusion.RingVertexCount;

            if (cumulative == null || cumulative.Length == 0 || perimeter <= 1e-12 || ringCount <= 0)
                return 0.0;

            int nextIndex = (edgeIndex + 1) % ringCount;

            double nodeStart = cumulative[Math.Min(edgeIndex, cumulative.Length - 1)];
            double nodeEnd;
            // The last edge wraps to point 0, so its end is taken as the perimeter rather than
            // cumulative[0] = 0; for edge 3 above that gives 3 to 5, also 2.
            if (nextIndex == 0)
            {
                nodeEnd = perimeter;
            }
            else
            {
                nodeEnd = cumulative[Math.Min(nextIndex, cumulative.Length - 1)];
            }

            double start = ModPositive(nodeStart - seam, perimeter);
            double end = ModPositive(nodeEnd - seam, perimeter);

            if (orientation < 0)
            {
                start = ModPositive(perimeter - start, perimeter);
                end = ModPositive(perimeter - end, perimeter);
            }

            if (invertOrientation)
            {
                start = ModPositive(perimeter - start, perimeter);
                end = ModPositive(perimeter - end, perimeter);
            }

            return ModPositive(end - start, perimeter);
        }

        /// <summary>
        /// Finds the active segment index at the given time using binary search on segment timing arrays.
        /// Returns -1 if no segment is active (at exact gap times).
        /// O(log n) complexity.
        /// </summary>
        private int FindActiveSegmentIndex(double time)
        {
            if (_segmentEndTimes.Length == 0)
                return -1;

            // An entry is active when start <= time < end. Example: ends [1,2,2,3] with starts
            // [0,1,2,2]: time 1.5 misses, insertion point 1 has start 1, so entry 1; time 2 hits a
            // 2 and the walk passes both, landing on entry 3 whose start 2 qualifies; time 5 gives
            // -1. Zero-length entry 2 is never active.
            int searchIndex = Array.BinarySearch(_segmentEndTimes, time);

            if (searchIndex >= 0)
            {
                // Array.BinarySearch may return any of several equal values, so the walk forward
                // is needed to reach the first end strictly after time.
                while (searchIndex < _segmentEndTimes.Length && _segmentEndTimes[searchIndex] <= time)
                    searchIndex++;

                if (searchIndex >= _segmentEndTimes.Length)
                    return -1;

                if (_segmentStartTimes[searchIndex] > time)
                    return -1;

                return searchIndex;
            }
            else
            {
                int insertionIndex = ~searchIndex;
                if (insertionIndex < _segmentEndTimes.Length && _segmentStartTimes[insertionIndex] <= time)
                {
                    return insertionIndex;
                }
                return -1;
            }
        }

        /// <summary>
        /// Last entry ended by time that has a valid mesh with faces, found by the same search as
        /// FindLastSegmentIndexByEnd followed by a walk backwards over meshless entries; -1 if
        /// none.
        /// </summary>
        private int FindLastCompletedExtrusionIndex(double time)
        {
            if (_segmentEndTimes.Length == 0)
                return -1;

            int searchIndex = Array.BinarySearch(_segmentEndTimes, time);
            if (searchIndex >= 0)
            {
                while (searchIndex < _segmentEndTimes.Length && _segmentEndTimes[searchIndex] <= time)
                    searchIndex++;
                searchIndex--;
            }
            else
            {
                searchIndex = ~searchIndex - 1;
            }

            while (searchIndex >= 0)
            {
                var ext = _masterSegmentList[searchIndex];
                if (ext.SegmentMesh != null && ext.SegmentMesh.IsValid && ext.SegmentMesh.Faces.Count > 0)
                    return searchIndex;

                searchIndex--;
            }

            return -1;
        }

        /// <summary>
        /// Chunk holding a master index, found among the ascending chunk maxima. With maxima
        /// [49,99,119], index 99 hits chunk 1, 70 inserts before 99 and also gives chunk 1, and 130
        /// lies past every maximum and is clamped to the last chunk.
        /// </summary>
        private int FindChunkIndexForSegment(int segmentIndex)
        {
            if (_chunkMaxSegmentIndex == null || _chunkMaxSegmentIndex.Length == 0 || segmentIndex < 0)
                return -1;

            int searchIndex = Array.BinarySearch(_chunkMaxSegmentIndex, segmentIndex);
            if (searchIndex >= 0)
                return searchIndex;

            int insertionIndex = ~searchIndex;
            if (insertionIndex >= _chunkMaxSegmentIndex.Length)
                return _chunkMaxSegmentIndex.Length - 1;

            return insertionIndex;
        }

        /// <summary>
        /// Last index whose end time is at or before time; with ends [1,2,2,3], time 2 gives 2 and
        /// time 0.5 gives -1.
        /// </summary>
        private int FindLastSegmentIndexByEnd(double time)
        {
            if (_segmentEndTimes.Length == 0)
                return -1;

            int searchIndex = Array.BinarySearch(_segmentEndTimes, time);
            if (searchIndex >= 0)
            {
                while (searchIndex < _segmentEndTimes.Length && _segmentEndTimes[searchIndex] <= time)
                    searchIndex++;
                searchIndex--;
            }
            else
            {
                searchIndex = ~searchIndex - 1;
            }

            if (searchIndex < 0)
                return -1;

            return Math.Min(searchIndex, _segmentEndTimes.Length - 1);
        }

        /// <summary>
        /// Number of path segments fully inside a length, that is the index of the last cumulative
        /// value not above it. With [0,3,7,10], 5 gives 1, 7 gives 2, 10 gives 3 and anything below
        /// 0 gives 0.
        /// </summary>
        private static int CountCompletedSegments(double[] cumulative, double length)
        {
            if (cumulative == null || cumulative.Length == 0)
                return 0;

            int searchIndex = Array.BinarySearch(cumulative, length);
            if (searchIndex < 0)
            {
                searchIndex = ~searchIndex - 1;
            }

            searchIndex = Math.Max(0, Math.Min(searchIndex, cumulative.Length - 1));
            return searchIndex;
        }

        /// <summary>
        /// One meshless entry per travel move: start, straight up by ZHop, across at that height to
        /// above the end, then down. E.g. start (0,0,0.2), end (10,0,0.2), ZHop 0.4, speed 200:
        /// path 0.4 + 10 + 0.4 = 10.8, taking 0.054.
        /// </summary>
        private void AddRapidMoveSegments(RapidMoveCommand rapidCommand, ref int segmentIndex, ref Point3d lastKnownPosition, List<double> segmentStartTimes, List<double> segmentEndTimes)
        {
            if (rapidCommand == null) return;

            // An unset start falls back to lastKnownPosition and then to the end point; an unset
            // end drops the move without touching lastKnownPosition.
            Point3d start = rapidCommand.StartPoint.IsValid ? rapidCommand.StartPoint : lastKnownPosition;
            Point3d end = rapidCommand.EndPoint;
            if (!end.IsValid) return;
            if (!start.IsValid) start = end;

            double zHop = Math.Max(0.0, rapidCommand.ZHop);
            // A non-positive speed is treated as 200 and a negative ZHop as none.
            double speed = (rapidCommand.Speed > 0) ? rapidCommand.Speed : 200.0;

            var waypoints = new List<Point3d> { start };
            if (zHop > 0)
            {
                Point3d rise = new Point3d(start.X, start.Y, start.Z + zHop);
                if (rise.DistanceTo(waypoints[waypoints.Count - 1]) > 1e-6) waypoints.Add(rise);

                Point3d cruise = new Point3d(end.X, end.Y, rise.Z);
                if (cruise.DistanceTo(waypoints[waypoints.Count - 1]) > 1e-6) waypoints.Add(cruise);
            }

            if (end.DistanceTo(waypoints[waypoints.Count - 1]) > 1e-6) waypoints.Add(end);

            // Removes consecutive points within 1e-6; with fewer than two left, or a path under
            // 1e-9, no entry and no time are added, but the end still becomes lastKnownPosition.
            var cleaned = new List<Point3d>();
            foreach(var pt in waypoints) {
                if(cleaned.Count==0 || pt.DistanceTo(cleaned[cleaned.Count-1]) > 1e-6) cleaned.Add(pt);
            }
            if(cleaned.Count < 2) { lastKnownPosition = end; return; }

            PolylineCurve curve = new PolylineCurve(cleaned);
            double len = curve.GetLength();
            if(len <= 1e-9 || speed <= 0) { lastKnownPosition = end; return; }
            double dur = len / speed;

            var tex = new TimedExtrusion {
                SegmentMesh = null, // No mesh for rapid moves in this visualizer (lines only)
                Path = curve,
                StartTime = TotalTime,
                EndTime = TotalTime + dur,
                Index = segmentIndex++,
                SegmentIndexA = -1,
                SegmentIndexB = -1,
                Kind = MeshPartKind.Segment,
                IsRapid = true
            };
            // The entry's Kind is Segment, so while it is active Update moves the tool along its
            // path as for an extrusion but has no mesh to split.
            AddTimedExtrusion(tex, segmentStartTimes, segmentEndTimes);
            TotalTime += dur;
            lastKnownPosition = end;
        }

        /// <summary>
        /// Updates the visualizer state for the given time.
        /// Draws completed chunks and the current active segment.
        /// </summary>
        /// <param name="time">Current playback time.</param>
        /// <param name="conduit">Draw conduit to populate.</param>
        public void Update(double time, AdditiveDisplayConduit conduit)
        {
            using var updateScope = PerfProfiler.Scope("Vis.Update");
            // Before SetProgram completes, or without a conduit, nothing is touched, so the
            // conduit keeps what it last received.
            if (!IsPrecomputationDone || conduit == null)
                return;

            // Any backwards step counts as a rewind, however small; line buffers and completion
            // cursors then restart, while chunk meshes already in the conduit are trimmed further
            // down.
            bool wasRewind = time < _lastUpdateTime;
            _lastUpdateTime = time;

            if (wasRewind)
            {
                ResetLineCaches();
                ResetChunkCompletionState();
            }

            CurrentToolPosition = Point3d.Unset;
            conduit.ToolPosition = Point3d.Unset;

            using (PerfProfiler.Scope("Vis.Update.Clear"))
            {
                // Active meshes are rebuilt every frame, unlike ChunksToDraw, which persists
                // across frames and is only appended to or trimmed.
                conduit.ActiveMeshesToDraw.Clear();
            }

            // Found before lines are built, so the active entry's partial lines can be appended.
            int activeSegmentIndex = FindActiveSegmentIndex(time);
            IList<Line> rapidLines;
            IList<Line> dryRunLines;
            using (PerfProfiler.Scope("Vis.Update.BuildLines"))
            {
                (rapidLines, dryRunLines) = BuildLineBuffers(time, activeSegmentIndex);
            }
            using (PerfProfiler.Scope("Vis.Update.SetLines"))
            {
                conduit.SetRapidLines(rapidLines);
                conduit.SetDryRunLines(dryRunLines);
            }

            // Lines were already set, so an empty timeline still hands the conduit empty line
            // lists.
            if (_masterSegmentList.Count == 0)
            {
                return;
            }

            var futureExtrusion = activeSegmentIndex >= 0 ? _masterSegmentList[activeSegmentIndex] : null;
            // The chunk holding the last finished meshed entry, or the last chunk once playback
            // reaches TotalTime; -1 before any meshed entry has ended.
            int lastCompletedExtrusionIdx = FindLastCompletedExtrusionIndex(time);
            int targetCompletedChunkIndex = -1;
            if (time >= TotalTime && _chunks.Count > 0)
            {
                targetCompletedChunkIndex = _chunks.Count - 1;
            }
            else if (lastCompletedExtrusionIdx >= 0)
            {
                targetCompletedChunkIndex = FindChunkIndexForSegment(lastCompletedExtrusionIdx);
            }

            // Requires a positive TotalTime, so a timeline of only zero-duration parts never
            // counts as finished here.
            bool reachedEnd = TotalTime > 0 && time >= TotalTime;
            int targetChunkIndex = -1;
            int chunksAddedThisFrame = 0;
            bool trimmedChunkList = false;
            bool chunkListReset = false;
            int previousChunkCount = conduit.ChunksToDraw.Count;

            using (PerfProfiler.Scope("Vis.Update.CollectChunks"))
            {
                // --- Collect Completed Chunks (Relies on CombinedMesh) ---
                if (_chunks.Count > 0)
                {
                    // The conduit list holds fewer chunks than recorded, so the record is pulled
                    // back and the missing chunks are appended again below.
                    if (previousChunkCount - 1 < _lastRenderedChunkIndex)
                    {
                        _lastRenderedChunkIndex = Math.Min(_lastRenderedChunkIndex, previousChunkCount - 1);
                        chunkListReset = true;
                    }

                    if (targetCompletedChunkIndex >= 0)
                    {
                        // A chunk is drawn as its merged mesh only once every entry in it has
                        // ended. E.g. with maxima [49,99,119], if the last finished entry is 70
                        // and the last finished meshed entry 68, chunk 1 is incomplete, so only
                        // chunk 0 is merged and chunk 1 is drawn from single meshes below.
                        bool chunkFullyComplete = reachedEnd;
                        if (!chunkFullyComplete && lastCompletedExtrusionIdx >= 0 &&
                            _chunkMaxSegmentIndex.Length > targetCompletedChunkIndex)
                        {
                            chunkFullyComplete = FindLastSegmentIndexByEnd(time) >= _chunkMaxSegmentIndex[targetCompletedChunkIndex];
                        }

                        targetChunkIndex = chunkFullyComplete ? targetCompletedChunkIndex : targetCompletedChunkIndex - 1;
                    }

                    targetChunkIndex = Math.Min(targetChunkIndex, _chunks.Count - 1);
                    targetChunkIndex = Math.Max(-1, targetChunkIndex);

                    // Trim backwards when scrubbing before the last fully rendered chunk.
                    if (wasRewind)
                    {
                        // On rewind, chunks after the target are removed from the end of the
                        // conduit list, relying on list position i holding chunk i.
                        if (targetChunkIndex < _lastRenderedChunkIndex)
                        {
                            int removalCount = _lastRenderedChunkIndex - targetChunkIndex;
                            if (removalCount > 0)
                            {
                                int startIndex = targetChunkIndex + 1;
                                startIndex = Math.Max(0, Math.Min(startIndex, conduit.ChunksToDraw.Count));
                                int removeLength = conduit.ChunksToDraw.Count - startIndex;
                                if (removeLength > 0)
                                {
                                    conduit.ChunksToDraw.RemoveRange(startIndex, removeLength);
                                }
                                _lastRenderedChunkIndex = startIndex - 1;
                                trimmedChunkList = true;
                            }
                        }
                        else if (targetChunkIndex > _lastRenderedChunkIndex)
                        {
                            _lastRenderedChunkIndex = Math.Min(_lastRenderedChunkIndex, conduit.ChunksToDraw.Count - 1);
                        }
                    }

                    // Appends only chunks not yet sent, in order, marking each as finished up to
                    // its last index.
                    if (targetChunkIndex > _lastRenderedChunkIndex)
                    {
                        for (int i = _lastRenderedChunkIndex + 1; i <= targetChunkIndex; i++)
                        {
                            if (i >= 0 && i < _chunks.Count)
                            {
                                Mesh combinedMesh = _chunks[i].CombinedMesh;
                                if (combinedMesh != null)
                                {
                                    conduit.ChunksToDraw.Add(combinedMesh);
                                }

                                if (_chunkCompletionCursor.Length > i && _chunkMaxSegmentIndex.Length > i)
                                {
                                    _chunkCompletionCursor[i] = _chunkMaxSegmentIndex[i];
                                }

                                chunksAddedThisFrame++;
                            }
                        }
                        // Clamped to the list length in case a chunk was not added.
                        _lastRenderedChunkIndex = Math.Min(targetChunkIndex, conduit.ChunksToDraw.Count - 1);
                    }

                    // At the end the target chunk is marked finished; otherwise its cursor only
                    // grows toward the last finished meshed entry, never past the chunk's own
                    // maximum.
                    if (reachedEnd && targetCompletedChunkIndex >= 0)
                    {
                        if (_chunkCompletionCursor.Length > targetCompletedChunkIndex && _chunkMaxSegmentIndex.Length > targetCompletedChunkIndex)
                        {
                            _chunkCompletionCursor[targetCompletedChunkIndex] = _chunkMaxSegmentIndex[targetCompletedChunkIndex];
                        }
                    }
                    else if (lastCompletedExtrusionIdx >= 0)
                    {
                        int relevantChunkIndex = Math.Min(targetCompletedChunkIndex, _chunks.Count - 1);
                        if (relevantChunkIndex >= 0 && _chunkCompletionCursor.Length > relevantChunkIndex &&
                            _chunkMaxSegmentIndex.Length > relevantChunkIndex)
                        {
                            int capped = Math.Min(lastCompletedExtrusionIdx,
                                _chunkMaxSegmentIndex[relevantChunkIndex]);
                            _chunkCompletionCursor[relevantChunkIndex] = Math.Max(
                                _chunkCompletionCursor[relevantChunkIndex],
                                capped);
                        }
                    }
                }
            }

            // --- Handle Current/Active Chunk (Partially Rendered) ---
            ExtrusionChunk currentFusedChunk = null;
            int activeChunkIndex = -1;
            // The active chunk holds the active entry; with no active entry and playback not
            // ended, it is the chunk of the last finished meshed entry.
            if (activeSegmentIndex >= 0)
            {
                activeChunkIndex = FindChunkIndexForSegment(activeSegmentIndex);
                if (activeChunkIndex >= 0 && activeChunkIndex < _chunks.Count)
                {
                    currentFusedChunk = _chunks[activeChunkIndex];
                }
            }
            if (currentFusedChunk == null && !reachedEnd && targetCompletedChunkIndex >= 0 && targetCompletedChunkIndex < _chunks.Count)
            {
                activeChunkIndex = targetCompletedChunkIndex;
                currentFusedChunk = _chunks[activeChunkIndex];
            }

            if (!wasRewind)
            {
                // Keeps the record within the conduit list length during forward play.
                _lastRenderedChunkIndex = Math.Min(_lastRenderedChunkIndex, conduit.ChunksToDraw.Count - 1);
            }

            int currentChunkCount = conduit.ChunksToDraw.Count;
            // The state log below runs only when the drawn chunk set changed or lags the target.
            bool chunkStateChanged = (_chunks.Count > 0 && currentChunkCount < Math.Min(targetChunkIndex + 1, _chunks.Count)) ||
                                     chunksAddedThisFrame > 0 ||
                                     trimmedChunkList || chunkListReset;

            using (PerfProfiler.Scope("Vis.Update.ActiveChunk"))
            {
                // Add meshes from currently active chunk (if any, and not yet fully drawn)
                if (currentFusedChunk != null)
                {
                    // Seeded from the recorded cursor, so it can only grow here.
                    int lastCompletedInActiveChunk = _chunkCompletionCursor.Length > activeChunkIndex ? _chunkCompletionCursor[activeChunkIndex] : -1;

                    // Finished meshes of the active chunk are drawn one by one; entries are in
                    // end-time order, so the scan stops at the first entry not yet ended. An entry
                    // ending exactly at time is not drawn here.
                    foreach (var containedSegIdx in currentFusedChunk.ContainedSegmentIndices)
                    {
                        var segmentInChunk = _masterSegmentList[containedSegIdx];

                        // Draw actual extrusion mesh only if it's fully complete
                        if (segmentInChunk.EndTime < time)
                        {
                            Mesh solidSegmentMesh = segmentInChunk.SegmentMesh;
                            if (solidSegmentMesh != null)
                            {
                                conduit.ActiveMeshesToDraw.Add(solidSegmentMesh);
                                lastCompletedInActiveChunk = Math.Max(lastCompletedInActiveChunk, containedSegIdx);
                            }
                        }
                        else if (segmentInChunk.EndTime >= time)
                        {
                            break;
                        }
                    }
                    if (_chunkCompletionCursor.Length > activeChunkIndex)
                    {
                        _chunkCompletionCursor[activeChunkIndex] = lastCompletedInActiveChunk;
                    }
                }
            }

            if (chunkStateChanged)
            {
                int activeMeshCount = conduit.ActiveMeshesToDraw.Count;
                LogVisPerf("FDM_Vis_ChunkState",
                    $"Vis.UpdateChunks t={time:F2}s/{TotalTime:F2}s rew={wasRewind} chunksDrawn={currentChunkCount}/{_chunks.Count} lastCompletedChunk={targetCompletedChunkIndex} targetChunk={targetChunkIndex} lastRendered={_lastRenderedChunkIndex} addedThisFrame={chunksAddedThisFrame} trimmed={trimmedChunkList} chunkListReset={chunkListReset} activeSeg={activeSegmentIndex} activeChunk={activeChunkIndex} activeMeshes={activeMeshCount}");
            }

            using (PerfProfiler.Scope("Vis.Update.ActiveSegment"))
            {
                // --- Tool Position and Active Segment Preview (PARTIAL/INTERPOLATED) ---
                if (futureExtrusion != null)
                {
                    // Only Segment entries with a path and positive duration get a partial
                    // preview; rapids and line entries pass too but have no mesh, so only the tool
                    // position moves.
                    if (futureExtrusion.Kind == MeshPartKind.Segment && futureExtrusion.Path != null && futureExtrusion.EndTime > futureExtrusion.StartTime)
                    {
                        double duration = futureExtrusion.EndTime - futureExtrusion.StartTime;
                        double progress = duration > 0 ? (time - futureExtrusion.StartTime) / duration : 1.0;
                        progress = Math.Max(0.0, Math.Min(1.0, progress));

                        PolylineCurve path = futureExtrusion.Path;
                        // Tool position treats speed as constant along the path: progress times
                        // path length.
                        double lengthThreshold = path.GetLength() * progress;
                        Point3d currentPoint = path.PointAtLength(lengthThreshold);
                        CurrentToolPosition = currentPoint;
                        conduit.ToolPosition = currentPoint;

                        // Split the mesh at the tool position to show progress
                        Mesh meshToSplit = futureExtrusion.SegmentMesh;
                        
                        // Only split once the tool has moved into the segment
                        if (meshToSplit != null && progress > 0.001)
                        {
                            // The cut plane passes through the tool point, normal to the path
                            // tangent there.
                            path.LengthParameter(lengthThreshold, out double t);
                            Vector3d tangent = path.TangentAt(t);
                            Plane splittingPlane = new Plane(currentPoint, tangent);

                            // Duplicate mesh for splitting
                            var tempMesh = meshToSplit.DuplicateMesh();
                            Mesh[] split;
                            using (PerfProfiler.Scope("Vis.Update.Split"))
                            {
                                // Split runs on a copy, so the stored segment mesh that other
                                // frames draw whole stays intact.
                                split = tempMesh.Split(splittingPlane);
                            }

                            if (split != null && split.Length > 0)
                            {
                                Point3d partStart = path.PointAtStart;
                                int leadingIndex = -1;
                                double bestNegativeDot = double.PositiveInfinity;

                                // The travelled piece is the one whose box centre lies at or
                                // behind the plane along the tangent and nearest to it.
                                for (int i = 0; i < split.Length; i++)
                                {
                                    var box = split[i].GetBoundingBox(true);
                                    double dot = Vector3d.Multiply(box.Center - currentPoint, tangent);
                                    if (dot <= 0 && Math.Abs(dot) < bestNegativeDot)
                                    {
                                        bestNegativeDot = Math.Abs(dot);
                                        leadingIndex = i;
                                    }
                                }

                                // If no centre lies behind the plane, the piece closest to the
                                // path start is taken instead.
                                if (leadingIndex < 0)
                                {
                                    double bestDistance = double.PositiveInfinity;
                                    for (int i = 0; i < split.Length; i++)
                                    {
                                        Point3d closest = split[i].ClosestPoint(partStart);
                                        double dist = closest.DistanceTo(partStart);
                                        if (dist < bestDistance)
                                        {
                                            bestDistance = dist;
                                            leadingIndex = i;
                                        }
                                    }
                                }

                                if (leadingIndex >= 0)
                                {
                                    conduit.ActiveMeshesToDraw.Add(split[leadingIndex]);
                                    GlobalDebugger.LogLimited("FDM_Vis_Split", "[vis-perf] Active segment split -> leading part added.", DefaultChunkSize);
                                }
                            }
                            else 
                            {
                                // Near the end of the segment a failed split shows the whole segment.
                                if (progress > 0.99 && progress <= 1.0)
                                {
                                    // When splitting yields nothing, the whole copy is drawn only
                                    // in the last 1% of the entry; earlier, no partial mesh is
                                    // drawn.
                                    conduit.ActiveMeshesToDraw.Add(tempMesh);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-extruding move: add its mesh if it has one
                        Mesh meshToAdd = futureExtrusion.SegmentMesh;
                        // Reached by active entries that are not Segment kind, such as corners
                        // with their derived duration, or that have no path; caps never get here,
                        // being never active. Their whole mesh is drawn.
                        if (meshToAdd != null)
                        {
                            conduit.ActiveMeshesToDraw.Add(meshToAdd);
                        }

                        // Tool head follows travel path
                        for (int i = activeSegmentIndex - 1; i >= 0; i--)
                        {
                            // The tool is placed at the end of the nearest earlier entry with a
                            // path instead of moving through this one; if none exists the position
                            // stays unset.
                            var prev = _masterSegmentList[i];
                            if (prev.Path != null)
                            {
                                CurrentToolPosition = prev.Path.PointAtEnd;
                                conduit.ToolPosition = CurrentToolPosition;
                                break;
                            }
                        }
                    }
                }
                else if (time >= TotalTime && _masterSegmentList.Count > 0)
                {
                    // Past end
                    for(int i = _masterSegmentList.Count - 1; i >= 0; i--)
                    {
                        // Past the end, the last entry with a path gives the final tool position.
                        var last = _masterSegmentList[i];
                        if (last.Path != null) { CurrentToolPosition = last.Path.PointAtEnd; conduit.ToolPosition = CurrentToolPosition; break; }
                    }
                }
                // Check start
                else if (time <= 0 && _masterSegmentList.Count > 0)
                {
                     // At or before time 0 with nothing active, the tool sits at the first path
                     // start; at time 0 the first entry is usually active and handled above.
                     for(int i = 0; i < _masterSegmentList.Count; i++)
                    {
                         var first = _masterSegmentList[i];
                         if (first.Path != null) { CurrentToolPosition = first.Path.PointAtStart; conduit.ToolPosition = CurrentToolPosition; break; }
                    }
                }
            }

            // Performance Profiling Check
            if (++_updateFrameCount % 60 == 0)
            {
                // Dumps the accumulated profile every 60 completed updates.
                PerfProfiler.Dump("FDM Vis Update Profile");
            }
        }
    }
}
