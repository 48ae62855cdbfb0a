/*
 * Turns an ordered toolpath of sampled elements into display meshes: each sample after the first
 * gets a cross-section ring (a stadium, or a circle of the same extrusion area), and Build walks
 * these rings in path order. It keeps a sliding triplet of last kept ring, pending candidate and
 * newest ring, so ShouldSkipRing can drop candidates that add no visible change. Each kept pair
 * becomes a SegmentBuildRequest whose quad band is built on worker threads by BuildSegmentMesh;
 * open paths also get domed caps from BuildRoundEndCap at both ends. RingSignature holds per-ring
 * state and lazily builds its world-space ring, rotated to a seam at its lowest world Z. All world
 * rings are built on the calling thread before queuing, so the parallel pass only reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Toolpaths.Core;
using Toolpaths.Fdm.Core;
using Rhino.Geometry;

namespace Toolpaths.Fdm.Visualizers
{
    /// <summary>
    /// Stateless helper: every call to Build works only on its arguments and locals, and the nested
    /// types never leave this class.
    /// </summary>
    public static class AdaptiveExtrusionBuilder
    {
        /// <summary>
        /// Below this, a height, width or area counts as degenerate. The same value is also the Z
        /// tie tolerance in the seam search and the minimum prev-to-next distance in IsLinearRamp.
        /// </summary>
        private const double ProfileDegenerateEpsilon = 1e-6;
        /// <summary>
        /// Relative height tolerance: heights 0.20 and 0.21 give 0.01 / 0.21 ≈ 4.8%, so they count
        /// as similar.
        /// </summary>
        private const double HeightRelTolerance = 0.05;
        /// <summary>
        /// Same 5% rule applied to effective widths, measured against the larger of the two values.
        /// </summary>
        private const double WidthRelTolerance = 0.05;
        /// <summary>
        /// Largest angle in degrees allowed between the candidate's tangent and each neighbour's
        /// tangent before the candidate must be kept.
        /// </summary>
        private const double TangentToleranceDeg = 0.5;
        /// <summary>
        /// Largest deviation from straight-line interpolation, as a fraction of the prev-to-next
        /// change, for a ring to count as lying on a linear ramp.
        /// </summary>
        private const double LinearResidualTolerance = 0.03;

        /// <summary>
        /// Builds adaptive extrusion meshes from sample buffer.
        ///
        /// This is the single source of truth for adaptive rings and meshes.
        /// </summary>
        public static List<MeshPart> Build(SampleBuffer sampleBuffer, List<PathElement> pathElements,
                                            double nozzleDiameter, int stadiumSegments)
        {
            // The profiling scope is disposed when Build returns, so it times the whole method
            // including the parallel pass.
            using var _perf = PerfProfiler.Scope("AEB.Build");

            // Callers get null here, not an empty list, when there are no elements or no samples.
            if (pathElements == null || pathElements.Count == 0 || sampleBuffer.Count == 0)
                return null;

            var meshParts = new List<MeshPart>();
            var segmentRequests = new List<SegmentBuildRequest>();
            var firstElement = pathElements[0];
            // First and Last need the first and last elements to yield at least one sample each;
            // their positions decide whether the path is closed.
            var firstSample = firstElement.GetSamples(sampleBuffer).First();
            var lastElement = pathElements[pathElements.Count - 1];
            var lastSample = lastElement.GetSamples(sampleBuffer).Last();

            // A path whose end sample lands within 1e-9 of its start is treated as closed, and
            // closed paths get no caps.
            bool isClosed = firstSample.Position.DistanceTo(lastSample.Position) < 1e-9;

            // 1. Initial Start Ring State
            ExtrusionPitchPolicy.CanonicalFrame(firstSample.Tangent, false, Vector3d.Unset, Vector3d.Unset, out var startX, out var startY);
            // The start frame is derived from the tangent alone because there is no earlier frame
            // to stay continuous with. The layer height is clamped to 1e-9, so a zero height still
            // reaches CreateProfile's degenerate-height circle branch rather than dividing by
            // zero.
            var startLocalProfile = CreateProfile(firstSample.ExtrusionArea, Math.Max(firstSample.LayerHeight, 1e-9), 
                                                   nozzleDiameter, stadiumSegments, firstSample.Tangent, out bool startIsCircular, out double startHeffRaw, out double startWeffRaw,
                                                   firstSample.IsCircular);
            // Pitch offset is a magnitude; EnsureWorldRing later shifts the whole ring by it along
            // the frame's Y axis.
            double startPitchOffset = ExtrusionPitchPolicy.PitchOffsetMagnitude(firstSample.Tangent, startHeffRaw);
            var startFrame = new Plane(firstSample.Position, startX, startY);

            // A corner element records both adjacent segment indices. Any other element stores its
            // own original index and -1 in the second slot.
            int realSegIdx1 = firstElement.OriginalSegmentIndex;
            int realSegIdx2 = -1;
            if (firstElement is CornerElement firstCorner)
            {
                realSegIdx1 = firstCorner.PrevSegmentIndex;
                realSegIdx2 = firstCorner.NextSegmentIndex;
            }

            // The start ring is index 0 and is never built from a fallback profile. It is marked
            // degenerate when the effective height, effective width or raw area is at or below
            // 1e-6.
            var startRing = new RingSignature
            {
                Sample = firstSample,
                Kind = firstElement.Kind,
                SegmentIndexA = realSegIdx1,
                SegmentIndexB = realSegIdx2,
                IsCorner = firstElement.Kind == MeshPartKind.Corner,
                IsDegenerate = startHeffRaw <= ProfileDegenerateEpsilon || startWeffRaw <= ProfileDegenerateEpsilon || firstSample.ExtrusionArea <= ProfileDegenerateEpsilon,
                ProfileFromFallback = false,
                IsCircular = startIsCircular,
                HeightEff = startHeffRaw,
                WidthEff = startWeffRaw,
                Tangent = UnitVector(firstSample.Tangent),
                XAxis = startX,
                YAxis = startY,
                PitchOffset = startPitchOffset,
                Frame = startFrame,
                LocalProfile = startLocalProfile,
                RingIndex = 0
            };
            // The start ring's world ring is built here so the start cap can use it. Building it
            // also rotates its local profile to the chosen seam.
            startRing.EnsureWorldRing();

            // Fallback state for degenerate samples. The height and circular flag are overwritten
            // on every later ring, but the local profile only on non-degenerate rings.
            bool lastValidIsCircular = startIsCircular;
            double lastValidHeffRaw = startHeffRaw;
            var lastValidLocalRing = new List<Point3d>(startLocalProfile);

            // 2. Standard Start Cap
            if (!isClosed)
            {
                // With innerSpans 2 the dome gets two intermediate rings plus a pole. atStart
                // makes it grow against the frame normal, away from the path body.
                var startCap = BuildRoundEndCap(startRing.WorldRing, startRing.Frame, atStart: true,
                                                hEff: startHeffRaw, innerSpans: 2);
                if (startCap != null)
                {
                    // The cap's ring list is a fresh copy of the world ring, and its start and end
                    // metadata are both taken from the single start ring.
                    meshParts.Add(new MeshPart
                    {
                        Mesh = startCap,
                        Kind = MeshPartKind.CapStart,
                        StartRing = startRing.WorldRing != null ? new List<Point3d>(startRing.WorldRing) : null,
                        StartFrame = startRing.Frame,
                        OriginalRingIndex = startRing.RingIndex,
                        StartRingOrientation = startRing.Orientation,
                        EndRingOrientation = startRing.Orientation,
                        StartSeamOffset = startRing.SeamOffset,
                        EndSeamOffset = startRing.SeamOffset,
                        StartPerimeter = startRing.Perimeter,
                        EndPerimeter = startRing.Perimeter
                    });
                }
            }

            // Ring indices in the log match RingIndex: the start ring is 0 and each later sample
            // takes the next counter value.
            LogRing(0, "START", firstSample, startFrame, startHeffRaw, startWeffRaw);
            // The counter advances for every sample ring, skipped or kept, so a part's
            // OriginalRingIndex is the ring's position in sample order.
            int ringCounter = 1;
            // lastRing is always the most recently kept ring, the one the next emitted segment
            // starts from.
            RingSignature lastRing = startRing;

            // 3. Main Processing Loop
            // We process rings based on the "Keep Logic": LastRing (Prev) vs NextRing (Curr)
            
            RingSignature nextRing = null;
            // nextRing is the pending candidate. It cannot be judged until the ring after it
            // exists, so the first ring only fills this slot.
            bool nextRingInitialized = false;
            // Each ring's frame is computed from the previous ring's axes, so the cross-section
            // keeps a consistent roll along the path.
            var currFrame = startFrame;

            foreach (var element in pathElements)
            {
                // Samples are materialised once because they are indexed by position below.
                var samples = element.GetSamples(sampleBuffer).ToList();
                
                // Index 0 of every element is skipped; for the first element that sample is
                // already the start ring.
                for (int i = 1; i < samples.Count; i++)
                {
                    var sampleCurr = samples[i];

                    // Calculate Frame
                    ExtrusionPitchPolicy.CanonicalFrame(sampleCurr.Tangent, true, currFrame.XAxis, currFrame.YAxis, out var xAxisCurr, out var yAxisCurr);
                    
                    bool isCircular = false;
                    double hEff;
                    double wEff;
                    
                    // Each sample gets its own profile from its area and layer height. The
                    // sample's own circular flag forces a circle.
                    var localProfile = CreateProfile(sampleCurr.ExtrusionArea, Math.Max(sampleCurr.LayerHeight, 1e-9), 
                                                   nozzleDiameter, stadiumSegments, sampleCurr.Tangent, out isCircular, out hEff, out wEff,
                                                   sampleCurr.IsCircular);

                    // A ring is degenerate when its profile collapses; an area of 0 or less yields
                    // an empty profile with zero height and width.
                    bool isDegenerateCurr = hEff <= ProfileDegenerateEpsilon ||
                                         wEff <= ProfileDegenerateEpsilon ||
                                         sampleCurr.ExtrusionArea <= ProfileDegenerateEpsilon;

                    var localProfileForRing = localProfile;
                    bool profileFromFallback = false;
                    // A degenerate ring borrows the last good profile, height and circular flag so
                    // the mesh keeps a valid cross-section. Its WidthEff keeps the computed value,
                    // and it needs at least 3 borrowed points to take this path.
                    if (isDegenerateCurr && lastValidLocalRing != null && lastValidLocalRing.Count >= 3)
                    {
                        isCircular = lastValidIsCircular;
                        hEff = lastValidHeffRaw;
                        localProfileForRing = lastValidLocalRing;
                        profileFromFallback = true;
                    }

                    // The pitch offset uses the possibly borrowed height, so a fallback ring sits
                    // where the borrowed profile would have.
                    double pitchOffset = ExtrusionPitchPolicy.PitchOffsetMagnitude(sampleCurr.Tangent, hEff);
                    var frameCurr = new Plane(sampleCurr.Position, xAxisCurr, yAxisCurr);

                    // SegmentIndexB is -1 unless the corner override below replaces both indices.
                    var currRing = new RingSignature
                    {
                        Sample = sampleCurr,
                        Kind = element.Kind,
                        SegmentIndexA = element.OriginalSegmentIndex,
                        SegmentIndexB = -1,
                        IsCorner = element.Kind == MeshPartKind.Corner,
                        IsDegenerate = isDegenerateCurr,
                        ProfileFromFallback = profileFromFallback,
                        IsCircular = isCircular,
                        HeightEff = hEff,
                        WidthEff = wEff,
                        Tangent = UnitVector(sampleCurr.Tangent),
                        XAxis = xAxisCurr,
                        YAxis = yAxisCurr,
                        PitchOffset = pitchOffset,
                        Frame = frameCurr,
                        LocalProfile = localProfileForRing,
                        RingIndex = ringCounter
                    };
                    
                    // Same corner rule as for the start ring: a corner ring remembers the segments
                    // before and after it.
                    if (element is CornerElement c)
                    {
                        currRing.SegmentIndexA = c.PrevSegmentIndex;
                        currRing.SegmentIndexB = c.NextSegmentIndex;
                    }

                    // The counter moves on before logging, so the log shows the index just
                    // assigned.
                    ringCounter++;
                    LogRing(ringCounter-1, element.Kind.ToString().ToUpper(), sampleCurr, frameCurr, hEff, wEff);

                    // --- KEEP LOGIC ---
                    
                    // Update state for NEXT iteration
                    currFrame = frameCurr;
                    // These are taken after any substitution above, so a run of degenerate rings
                    // keeps passing the same borrowed height and shape forward.
                    lastValidIsCircular = isCircular;
                    lastValidHeffRaw = hEff;
                    
                    if (!isDegenerateCurr)
                    {
                        // Only a ring's own non-degenerate profile becomes the new fallback; a
                        // borrowed one never does.
                        lastValidLocalRing = localProfile;
                    }

                    // Initialize on first ring
                    if (!nextRingInitialized)
                    {
                        nextRing = currRing; // First candidate is `next`
                         // Don't log "Comparison" yet, wait for next iteration to have a triplet
                        nextRingInitialized = true;
                    }
                    else
                    {
                        // We have Last(Prev) and Next(Curr candidate)
                        // We now have a new Candidate (currRing)
                        // Triplet is: lastRing (Prev), nextRing (Candidate to Keep/Skip), currRing (Future)
                        
                        var skipDecision = ShouldSkipRing(lastRing, nextRing, currRing, out var skipReason);
                        // A candidate is always compared with the last kept ring, not its
                        // immediate predecessor. On a straight line of equal rings 0,1,2,3, ring 1
                        // is judged on (0,1,2) and skipped, then ring 2 on (0,2,3). Gradual drift
                        // is therefore measured from the last kept ring.
                        var decision = skipDecision ? "SKIP" : "KEEP";
                        
                        // Skip logging is capped at 2000 messages under its own key, so long paths
                        // do not flood the debugger.
                        GlobalDebugger.LogLimited("AEB_Skip", $"[AEB] {decision} ring #{nextRing.RingIndex} ({nextRing.Kind}): {skipReason}", 2000);

                        // On skip, lastRing stays put and the segment built later spans straight
                        // from it to a later ring, bridging over the dropped sample.
                        if (skipDecision)
                        {
                            nextRing = currRing; // Shift LEFT: Candidate is replaced, Last stays
                        }
                        else
                        {
                            // Generate mesh from Last -> Next
                            lastRing.EnsureWorldRing();
                            // World rings are built here, on the calling thread. Each ring builds
                            // its lazy state once, and the parallel workers later only read it.
                            nextRing.EnsureWorldRing();
                            
                            // The request stores the two origins for the centreline polyline and
                            // references, not copies of, the two ring objects.
                            segmentRequests.Add(new SegmentBuildRequest
                            {
                                Prev = lastRing,
                                Curr = nextRing,
                                Kind = nextRing.Kind,
                                SegmentIndexA = nextRing.SegmentIndexA,
                                SegmentIndexB = nextRing.SegmentIndexB,
                                PrevOrigin = lastRing.Frame.Origin,
                                CurrPosition = nextRing.Sample.Position
                            });
                            
                            // Shift State
                            lastRing = nextRing; // Last becomes Next
                            // The kept candidate becomes the start of the next segment.
                            // Consecutive segments therefore share the very same RingSignature and
                            // the same boundary points.
                            nextRing = currRing; // Next becomes Curr (Candidate)
                        }
                    }
                }
            }

            // Handle the final segment if we have a pending next ring
            if (nextRingInitialized)
            {
                // The final candidate is always kept because it has no successor to compare with;
                // it ends the last segment.
                lastRing.EnsureWorldRing();
                nextRing.EnsureWorldRing();
                
                segmentRequests.Add(new SegmentBuildRequest
                {
                    Prev = lastRing,
                    Curr = nextRing,
                    Kind = nextRing.Kind,
                    SegmentIndexA = nextRing.SegmentIndexA,
                    SegmentIndexB = nextRing.SegmentIndexB,
                    PrevOrigin = lastRing.Frame.Origin,
                    CurrPosition = nextRing.Sample.Position
                });
                // This message shares the 2000-message cap with the per-ring skip decisions.
                GlobalDebugger.LogLimited("AEB_Skip", $"[AEB] KEEP ring #{nextRing.RingIndex} ({nextRing.Kind}): terminal ring", 2000);
                // lastRing now holds the terminal ring that the end cap is built on.
                lastRing = nextRing;
            }

            // With no requests (every element has at most one sample) no segments are built and
            // lastRing stays the start ring.
            if (segmentRequests.Count > 0)
            {
                int count = segmentRequests.Count;
                var builtParts = new MeshPart[count];
                // The hint aims at about three ranges per processor. With 8 processors it is 24:
                // 2000 requests give ranges of ceil(2000/24) = 84, while 100 requests fall back to
                // the floor of 32, giving ranges 0-32, 32-64, 64-96 and 96-100.
                int workerHint = Math.Max(1, Environment.ProcessorCount * 3);
                long targetBatchSize = 32;
                long adaptiveBatchSize = Math.Max(targetBatchSize, (count + workerHint - 1) / workerHint);
                var partitioner = Partitioner.Create(0, count, (int)adaptiveBatchSize);
                // The counter is shared by all workers, hence the interlocked increment. It only
                // feeds the log line after the loop.
                int partitionCounter = 0;

                Parallel.ForEach(
                    partitioner,
                    range =>
                    {
                        int partitionId = Interlocked.Increment(ref partitionCounter);
                        int partitionSize = range.Item2 - range.Item1;
                        GlobalDebugger.LogLimited("AEB_Partition",
                            $"[AEB] partition #{partitionId}: start={range.Item1}, end={range.Item2}, size={partitionSize}", 200);

                        // Each request index lies in exactly one range, so each slot of builtParts
                        // is written by one worker and needs no lock.
                        for (int request = range.Item1; request < range.Item2; request++)
                        {
                            var meshRequest = segmentRequests[request];
                            var segMesh = BuildSegmentMesh(meshRequest.Prev.WorldRing, meshRequest.Curr.WorldRing,
                                                           meshRequest.Prev.Frame, meshRequest.Curr.Frame,
                                                           meshRequest.Prev.IsCircular, meshRequest.Curr.IsCircular);
                            // A null mesh leaves its slot empty; the gather loop below drops it.
                            if (segMesh == null)
                                continue;

                            // The centreline polyline runs from the previous frame origin, which
                            // is that ring's sample position, to the current sample position. The
                            // part is tagged with the current ring's index.
                            builtParts[request] = new MeshPart
                            {
                                Mesh = segMesh,
                                Path = new PolylineCurve(new[] { meshRequest.PrevOrigin, meshRequest.CurrPosition }),
                                Kind = meshRequest.Kind,
                                SegmentIndexA = meshRequest.SegmentIndexA,
                                SegmentIndexB = meshRequest.SegmentIndexB,
                                StartRing = meshRequest.Prev.WorldRing != null ? new List<Point3d>(meshRequest.Prev.WorldRing) : null,
                                EndRing = meshRequest.Curr.WorldRing != null ? new List<Point3d>(meshRequest.Curr.WorldRing) : null,
                                StartFrame = meshRequest.Prev.Frame,
                                EndFrame = meshRequest.Curr.Frame,
                                OriginalRingIndex = meshRequest.Curr.RingIndex,
                                StartRingOrientation = meshRequest.Prev.Orientation,
                                EndRingOrientation = meshRequest.Curr.Orientation,
                                StartSeamOffset = meshRequest.Prev.SeamOffset,
                                EndSeamOffset = meshRequest.Curr.SeamOffset,
                                StartPerimeter = meshRequest.Prev.Perimeter,
                                EndPerimeter = meshRequest.Curr.Perimeter
                            };
                        }
                    });

                // Runs after Parallel.ForEach has returned, so the partition count is final.
                GlobalDebugger.Log($"[PERF] Parallel segment builds: count={count}, batchSize={adaptiveBatchSize}, partitions={partitionCounter}, workerHint={workerHint}");

                // Gathering by index keeps segments in path order whatever the thread scheduling,
                // and after the start cap already in the list.
                for (int i = 0; i < count; i++)
                {
                    var part = builtParts[i];
                    if (part?.Mesh != null)
                        meshParts.Add(part);
                }
            }
            
            // 4. End Cap
            lastRing.EnsureWorldRing();
            // If no segments were queued, this cap sits on the start ring. Its height is
            // lastRing.HeightEff, which may be a borrowed fallback height.
            if (!isClosed)
            {
                var endCap = BuildRoundEndCap(lastRing.WorldRing, lastRing.Frame, atStart: false,
                                              hEff: lastRing.HeightEff, innerSpans: 2);
                if (endCap != null)
                {
                    // The end cap carries only start-side ring and frame data, with orientation,
                    // seam and perimeter duplicated on both sides.
                    meshParts.Add(new MeshPart 
                    { 
                        Mesh = endCap, 
                        Kind = MeshPartKind.CapEnd,
                        StartRing = lastRing.WorldRing != null ? new List<Point3d>(lastRing.WorldRing) : null,
                        StartFrame = lastRing.Frame,
                        OriginalRingIndex = lastRing.RingIndex,
                        StartRingOrientation = lastRing.Orientation,
                        EndRingOrientation = lastRing.Orientation,
                        StartSeamOffset = lastRing.SeamOffset,
                        EndSeamOffset = lastRing.SeamOffset,
                        StartPerimeter = lastRing.Perimeter,
                        EndPerimeter = lastRing.Perimeter
                    });
                }
            }

            // Order of the result: optional start cap, segment parts in path order, optional end
            // cap.
            return meshParts;
        }



        /// <summary>
        /// Returns true if 'curr' should be skipped (collapsed into neighboring rings).
        /// </summary>
        private static bool ShouldSkipRing(RingSignature prev, RingSignature curr, RingSignature next, out string reason)
        {
            // Checks run from structural to numeric, and the first failing one names the reason.
            // Any doubt keeps the ring, so only a ring passing every check is skipped.
            if (curr == null)
            {
                reason = "null ring";
                return false;
            }

            // Only consider skipping non-special segment rings for adaptive skipping.
            if (curr.Kind != MeshPartKind.Segment ||
                prev.Kind != MeshPartKind.Segment ||
                next.Kind != MeshPartKind.Segment)
            {
                // Only a plain run of segment rings may be thinned, so corners and every other
                // kind keep all their rings.
                reason = "non-segment neighborhood";
                return false;
            }

            // Corner state is also checked on both neighbours, so the ring just before or after a
            // corner is kept too.
            if (curr.IsCorner || prev.IsCorner || next.IsCorner)
            {
                reason = "adjacent corner";
                return false;
            }

            // Degeneracy is tested on the candidate only. A candidate with a borrowed profile is
            // also kept, so the fallback transition stays visible.
            if (curr.IsDegenerate || curr.ProfileFromFallback)
            {
                reason = "degenerate profile";
                return false;
            }

            // Shape type changed (stadium vs circle): never skip.
            if (curr.IsCircular != prev.IsCircular || curr.IsCircular != next.IsCircular)
            {
                reason = "profile type change";
                return false;
            }

            // Each delta is the difference over the larger magnitude. Candidate height 0.40
            // against 0.42 gives 0.02 / 0.42 ≈ 4.8%, within the 5% tolerance.
            double hRelPrev = RelativeDelta(curr.HeightEff, prev.HeightEff);
            double hRelNext = RelativeDelta(curr.HeightEff, next.HeightEff);
            double wRelPrev = RelativeDelta(curr.WidthEff, prev.WidthEff);
            double wRelNext = RelativeDelta(curr.WidthEff, next.WidthEff);

            // Similarity needs both neighbours within tolerance on that dimension.
            bool heightSimilar = hRelPrev <= HeightRelTolerance && hRelNext <= HeightRelTolerance;
            bool widthSimilar = wRelPrev <= WidthRelTolerance && wRelNext <= WidthRelTolerance;

            // If not strictly similar, check whether it's a smooth ramp between prev and next.
            // Ramps occur when width/height interpolate linearly along the segment length.
            bool linearRamp = false;
            string linearReason = null;
            // A ring that fails plain similarity can still be skipped if it lies on a straight
            // ramp between its neighbours in both height and width.
            if (!heightSimilar || !widthSimilar)
            {
                linearRamp = IsLinearRamp(prev, curr, next, out linearReason);

                if (!linearRamp)
                {
                    // When both dimensions fail, only the height is reported. The message names
                    // prev if that side exceeds the tolerance, otherwise next.
                    if (!heightSimilar)
                    {
                        reason = hRelPrev > HeightRelTolerance
                            ? $"height delta prev {hRelPrev * 100.0:F1}%"
                            : $"height delta next {hRelNext * 100.0:F1}%";
                        return false;
                    }

                    reason = wRelPrev > WidthRelTolerance
                        ? $"width delta prev {wRelPrev * 100.0:F1}%"
                        : $"width delta next {wRelNext * 100.0:F1}%";
                    return false;
                }
            }

            // Tangent must be nearly collinear.
            double tPrev = Vector3d.VectorAngle(prev.Tangent, curr.Tangent) * 180.0 / Math.PI;
            if (tPrev > TangentToleranceDeg)
            {
                reason = $"tangent delta prev {tPrev:F1}deg";
                return false;
            }

            double tNext = Vector3d.VectorAngle(curr.Tangent, next.Tangent) * 180.0 / Math.PI;
            if (tNext > TangentToleranceDeg)
            {
                reason = $"tangent delta next {tNext:F1}deg";
                return false;
            }

            // Ramp ok.
            reason = linearRamp ? linearReason : "within thresholds";
            return true;
        }

        /// <summary>
        /// The candidate's place between its neighbours is its straight-line distance from prev
        /// over the prev-next distance, clamped to 0..1, or 0.5 when prev and next nearly coincide.
        /// With heights 0.20 and 0.30 and the candidate 40% along, the expected height is 0.24. A
        /// candidate at 0.242 gives a residual of 0.002 / 0.10 = 2%, which passes.
        /// </summary>
        private static bool IsLinearRamp(RingSignature prev, RingSignature curr, RingSignature next, out string reason)
        {
            double distPrevNext = prev.Sample.Position.DistanceTo(next.Sample.Position);
            double fraction = 0.5;

            if (distPrevNext > ProfileDegenerateEpsilon)
            {
                double distPrevCurr = prev.Sample.Position.DistanceTo(curr.Sample.Position);
                fraction = Math.Max(0.0, Math.Min(1.0, distPrevCurr / distPrevNext));
            }

            double heightResidual = LinearResidual(prev.HeightEff, curr.HeightEff, next.HeightEff, fraction);
            double widthResidual = LinearResidual(prev.WidthEff, curr.WidthEff, next.WidthEff, fraction);

            if (heightResidual <= LinearResidualTolerance && widthResidual <= LinearResidualTolerance)
            {
                reason = $"linear ramp (height {heightResidual * 100:F1}%, width {widthResidual * 100:F1}%)";
                return true;
            }

            reason = $"linear mismatch (height {heightResidual * 100:F1}%, width {widthResidual * 100:F1}%)";
            return false;
        }

        private static double LinearResidual(double prev, double curr, double next, double frac)
        {
            // Value expected from linear interpolation at the given fraction.
            double expected = prev + frac * (next - prev);
            // The change across the ramp is the yardstick. When prev and next are equal it drops
            // to 1e-9, so the candidate must match almost exactly to pass.
            double scale = Math.Max(Math.Abs(next - prev), 1e-9);
            return Math.Abs(curr - expected) / scale;
        }

        private static double RelativeDelta(double a, double b)
        {
            // The 1e-9 floor makes two zero values compare as identical (delta 0) instead of
            // dividing by zero.
            double denom = Math.Max(Math.Max(Math.Abs(a), Math.Abs(b)), 1e-9);
            return Math.Abs(a - b) / denom;
        }

        private static Vector3d UnitVector(Vector3d v)
        {
            // Vector3d is a struct and Unitize works in place, so the copy is normalised. If
            // Unitize fails, as for a zero vector, the input is returned unchanged.
            var copy = v;
            if (!copy.Unitize())
                return v;
            return copy;
        }

        /// <summary>
        /// Rotates a ring list by a given number of steps (0..n-1).
        /// </summary>
        private static List<Point3d> RotateRing(List<Point3d> ring, int shift)
        {
            // The shift is wrapped into 0..n-1 first: n = 5 with shift -1 becomes 4, giving [r4,
            // r0, r1, r2, r3], and shift 7 becomes 2. For an empty ring or a zero shift the same
            // list instance comes back, otherwise a new list.
            if (ring == null || ring.Count == 0)
                return ring;
            int n = ring.Count;
            shift = ((shift % n) + n) % n;
            if (shift == 0)
                return ring;
            var rotated = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
            {
                rotated.Add(ring[(i + shift) % n]);
            }
            return rotated;
        }

        /// <summary>
        /// Select a seam index at the bottom of the ring (smallest Z) to keep wraps consistent.
        /// If multiple at the same height, prefer the one closest to the ring center along Y.
        /// </summary>
        private static int FindPreferredSeamIndex(List<Point3d> ring)
        {
            if (ring == null || ring.Count == 0) return 0;
            int n = ring.Count;

            // The centroid is the plain average of the ring points and is used only to break ties.
            Point3d center = Point3d.Origin;
            for (int i = 0; i < n; i++)
            {
                center += ring[i];
            }
            center /= n;

            int best = 0;
            double bestZ = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var p = ring[i];
                double z = p.Z;
                // World Z is used, not the frame. A point more than 1e-6 lower always replaces the
                // current best.
                if (z < bestZ - ProfileDegenerateEpsilon)
                {
                    bestZ = z;
                    best = i;
                    continue;
                }

                // Among points level within 1e-6, the one nearest the centroid along world Y wins.
                // A later point at equal distance also takes over, since only a strictly farther
                // one is passed over.
                if (Math.Abs(z - bestZ) <= ProfileDegenerateEpsilon)
                {
                    double candDistY = Math.Abs((p - center) * Vector3d.YAxis);
                    double bestDistY = Math.Abs((ring[best] - center) * Vector3d.YAxis);
                    if (candDistY > bestDistY + ProfileDegenerateEpsilon)
                        continue;
                    bestZ = z;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Builds a single round-end dome for the specified end of a path.
        /// This produces a quasi-hemispherical cap whose base matches the adjacent end ring.
        /// </summary>
        /// <param name="endRingWorld">World-space ring at the path end (chosen seam) or null.</param>
        /// <param name="endFrame">Plane that defines the 'up' direction for the dome.</param>
        /// <param name="atStart">True if this is the start cap; false if this is the end cap.</param>
        /// <param name="hEff">Effective height of the extrusion profile.</param>
        /// <param name="innerSpans">Number of intermediate dome rings.</param>
        private static Mesh BuildRoundEndCap(
            List<Point3d> endRingWorld,
            Plane endFrame,
            bool atStart,
            double hEff,
            int innerSpans)
        {
            // Timed separately from Build, whose scope encloses both cap calls.
            using var _perf = PerfProfiler.Scope("AEB.BuildRoundEndCap");

            // Fewer than 3 points, including an empty ring from a degenerate profile, cannot span
            // a dome, so no cap is made.
            int n = endRingWorld?.Count ?? 0;
            if (n < 3) return null;

            // -----------------------------------------------------------
            // Build local ring in end frame
            // -----------------------------------------------------------
            Point3d endCenter = Point3d.Origin;
            // The dome is centred on the ring's centroid, not on the frame origin that the pitch
            // offset has shifted the ring away from.
            for (int i = 0; i < n; i++)
                endCenter += endRingWorld[i];
            endCenter /= n;

            // Frame basis
            Vector3d ez = endFrame.ZAxis;
            // A zero frame normal gives no dome direction, so no cap is made.
            if (!ez.Unitize()) return null;

            // 'up' direction: away from path body (outward from material)
            Vector3d up = atStart ? -ez : ez;

            // Local ring (planar) coordinates perpendicular to 'up'.
            Vector3d[] localRing = new Vector3d[n];
            // Each offset from the centroid loses its component along up, v - (v·up)up, leaving
            // the ring's shape flattened into the cap's base plane.
            for (int i = 0; i < n; i++)
            {
                Vector3d v = endRingWorld[i] - endCenter;
                Vector3d planar = v - v * up * up;
                localRing[i] = planar;
            }

            // Dome radius: keep fully within planar extent of local ring
            double avgPlanar = 0.0;
            // Average distance of the flattened points from the centroid; it sets the dome's
            // height.
            for (int i = 0; i < n; i++)
                avgPlanar += localRing[i].Length;
            if (n > 0) avgPlanar /= n;

            // Scale by 0.7 of the mean planar extent
            double R = Math.Max(1e-9, 0.7 * avgPlanar);

            // -----------------------------------------------------------
            // Generate dome mesh
            // -----------------------------------------------------------
            int thetaSteps = Math.Max(1, innerSpans);
            var mesh = new Mesh();
            // The mesh is new, so this is 0. Ring levels are stored as the first vertex index of
            // each level.
            int baseVertIndex = mesh.Vertices.Count;

            // Outer ring vertices (same topology as main rings)
            mesh.Vertices.AddVertices(endRingWorld);
            // The base level is the actual world ring, not its flattened copy, so the cap's edge
            // meets the segment mesh exactly.
            for (int i = 0; i < n; i++)
            {
                var closest = endFrame.ClosestPoint(endRingWorld[i]);
                mesh.TextureCoordinates.Add((float)closest.X, (float)closest.Y);
            }

            // Store ring vertex indices
            List<int> ringLevels = new List<int>();
            // Levels sit at vertex offsets 0, n, 2n and so on, each with n vertices in ring order;
            // the quad loop below relies on this layout.
            ringLevels.Add(baseVertIndex);

            // Generate dome vertices (spherical arc: starts at outer ring, ends at pole)
            for (int j = 1; j <= thetaSteps; j++)
            {
                double alphaFrac = (double)j / (thetaSteps + 1);
                double phi = (Math.PI / 2.0) * alphaFrac; // 0 to 90 degrees

                double cosPhi = Math.Cos(phi);
                double lift = R * Math.Sin(phi);

                int currentIdx = mesh.Vertices.Count;
                ringLevels.Add(currentIdx);

                for (int k = 0; k < n; k++)
                {
                    // The texture coordinates added next are computed from the same point, so
                    // vertices and coordinates stay paired by index.
                    mesh.Vertices.Add(endCenter + cosPhi * localRing[k] + lift * up);
                }

                for (int k = 0; k < n; k++)
                {
                    var uv = endFrame.ClosestPoint(endCenter + cosPhi * localRing[k] + lift * up);
                    mesh.TextureCoordinates.Add((float)uv.X, (float)uv.Y);
                }
            }

            // The pole is the last vertex, just past the top level, and closes the dome with a
            // triangle fan.
            int polarIndex = mesh.Vertices.Count;
            // Pole
            mesh.Vertices.Add(endCenter + R * up);
            var pole = endFrame.ClosestPoint(endCenter + R * up);
            mesh.TextureCoordinates.Add((float)pole.X, (float)pole.Y);

            // Faces
            // Connect ring levels
            for (int level = 0; level < ringLevels.Count - 1; level++)
            {
                int start = ringLevels[level];
                int end = ringLevels[level + 1];
                for (int i = 0; i < n; i++)
                {
                    int next = (i + 1) % n;
                    // Each quad joins vertex i and its wrap-around neighbour on one level to the
                    // same two indices on the next level up.
                    mesh.Faces.AddFace(start + i, start + next, end + next, end + i);
                }
            }

            // Connect top level to pole
            int topRing = ringLevels[ringLevels.Count - 1];
            for (int i = 0; i < n; i++)
            {
                int next = (i + 1) % n;
                // The triangle fan closes the top level at the single pole vertex.
                mesh.Faces.AddFace(topRing + i, topRing + next, polarIndex);
            }

            // Cull degenerate faces created at pole
            mesh.Faces.CullDegenerateFaces();

            // Only face winding is reversed; normals are computed afterwards. The start dome grows
            // against the frame normal, so without this its faces would wind opposite to the end
            // cap's.
            if (atStart)
                mesh.Flip(false, false, true);

            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// Builds a ladder mesh of quads between two consecutive rings,
        /// optionally aligning the outer ring by the cyclic shift with the lowest cost.
        /// </summary>
        private static Mesh BuildSegmentMesh(
            List<Point3d> inRingSrc,
            List<Point3d> outRingSrc,
            Plane frameInSrc,
            Plane frameOutSrc,
            bool isCircInSrc,
            bool isCircOutSrc)
        {
            using var _perf = PerfProfiler.Scope("AEB.BuildSegmentMesh");

            // Both rings must have the same point count, at least 4, because quads pair points by
            // index. Profiles from CreateProfile have at least 6.
            int n = inRingSrc.Count;
            if (n != outRingSrc.Count || n < 4)
                return null;

            var zIn = frameInSrc.ZAxis;
            var zOut = frameOutSrc.ZAxis;
            // Vertical check: frame Z axis within 10 degrees of world Z.
            bool isVertInSeg = Math.Abs(zIn.Z) >= Math.Cos(Math.PI / 18.0);
            // Frames are vertical within 10 degrees when the Z component of the frame normal is at
            // least cos 10° ≈ 0.985.
            bool isVertOutSeg = Math.Abs(zOut.Z) >= Math.Cos(Math.PI / 18.0);
            // The path counts as continuous when the two frame normals are at most 90 degrees
            // apart, measured with atan2 of the cross and dot products.
            bool isContinuousPath = Math.Atan2(Vector3d.CrossProduct(zIn, zOut).Length, zIn * zOut) <= (Math.PI / 2.0);

            // Seam realignment runs only when the two Y axes are not near-parallel (|dot| at most
            // 0.95) and the pair involves a circle, a near-vertical frame or a reversal. Two
            // stadium rings on a level run with aligned axes join index to index.
            bool straightSegment = !(Math.Abs(frameInSrc.YAxis * frameOutSrc.YAxis) > 0.95) &&
                                    (isCircInSrc || isCircOutSrc || isVertInSeg || isVertOutSeg || !isContinuousPath);

            var meshOut = new Mesh();
            // The in-ring takes vertex indices 0..n-1 and the out-ring n..2n-1; the faces below
            // use outRingSrc.Count as that offset.
            meshOut.Vertices.AddVertices(inRingSrc);
            meshOut.Vertices.AddVertices(outRingSrc);
            
            int shift = 0;
            if (straightSegment)
            {
                double bestCost;
                // BestShift compares all n rotations, so the cost grows with n squared; it is kept
                // to the few pairs that may be twisted.
                shift = BestShift(inRingSrc, outRingSrc, out bestCost);
            }

            // Build Quads
            for (int i = 0; i < n; i++)
            {
                int iNext = (i + 1) % n;
                
                // Shift applies to the outer ring only
                int bI = (i + shift) % n;
                // Only the out-ring index is rotated, so in-ring point i joins out-ring point (i +
                // shift) mod n.
                int bNext = (iNext + shift) % n;

                meshOut.Faces.AddFace(i, iNext, outRingSrc.Count + bNext, outRingSrc.Count + bI);
            }

            // Cleanup
            meshOut.Faces.CullDegenerateFaces();
            // Merging coincident vertices can collapse quads, so degenerate faces are culled again
            // after the merge and unused vertices are removed.
            meshOut.Vertices.CombineIdentical(true, true);
            meshOut.Vertices.CullUnused();
            meshOut.Faces.CullDegenerateFaces();
            meshOut.Normals.ComputeNormals();
            meshOut.Compact();

            return meshOut;
        }

        #region Profile Creation and Clean Visualizer Style Logic

        /// <summary>
        /// Creates an adaptive cross-section: either a "stadium" (rounded rectangle)
        /// or a circle of the same area.
        ///
        /// - w_calc = A / h_in + h_in*(1 - pi/4)
        /// - straight width = (A - PI * (h_in/2)^2) / h_in
        /// - If the toolpath is nearly vertical, w_calc &lt;= h_in, or the straight width is not positive, a circle is generated.
        /// - Otherwise, a stadium is generated with w_eff = min(straight width + h_in, 6*D).
        /// </summary>
        private static List<Point3d> CreateProfile(
            double area,
            double h_in,
            double nozzleDiameter,
            int stadiumSegments,
            Vector3d toolpathDir,
            out bool isCircle,
            out double h_eff,
            out double w_eff,
            bool forceCircle = false)
        {
            // Every branch below builds an N-gon, so all rings share one point count for the same
            // stadiumSegments.
            using var _perf = PerfProfiler.Scope("AEB.CreateProfile");

            // Half the segment count is forced to be even and at least 2: 3 becomes 4, 1 becomes
            // 2. N is then 2*half+2, so stadiumSegments 8 gives 18 points.
            int halfSegments = Math.Max(2, stadiumSegments);
            if ((halfSegments & 1) == 1) halfSegments++;
            int N = 2 * halfSegments + 2;

            double dTheta = 2 * Math.PI / N;
            // Dividing the radius by cos(π/N) puts the polygon's edge midpoints on the target
            // radius, so the polygon encloses the ideal circle.
            double cosDTheta = Math.Cos(Math.PI / N);

            // An area of 0 or less returns an empty ring with zero height and width, which Build
            // then treats as degenerate.
            if (area <= 0)
            {
                isCircle = true;
                h_eff = 0;
                w_eff = 0;
                return new List<Point3d>();
            }

            // Explicit override: force a full circle of the same area.
            if (forceCircle)
            {
                // A circle of the same area has radius sqrt(A/π): A = 0.02 gives r ≈ 0.0798, and
                // height and width 0.1596.
                double r0 = Math.Sqrt(Math.Max(0.0, area) / Math.PI);
                isCircle = true;
                h_eff = 2.0 * r0;
                w_eff = h_eff;

                double R0 = cosDTheta > 1e-12 ? (r0 / cosDTheta) : r0;
                var ring0 = new List<Point3d>(N);
                // Vertices start at π/2 + π/N and step by -2π/N, so angles decrease. Because N is
                // even, no vertex lands exactly on the X or Y axis, and the points come in pairs
                // mirrored about the local Y axis.
                double a0 = (Math.PI / 2.0) + (Math.PI / N);
                double ca0 = Math.Cos(a0), sa0 = Math.Sin(a0);
                double cd0 = Math.Cos(dTheta), sd0 = Math.Sin(dTheta);
                for (int i = 0; i < N; i++)
                {
                    double x = R0 * ca0;
                    double y = R0 * sa0;
                    ring0.Add(new Point3d(x, y, 0));
                    // Angle-difference identities turn the current cosine and sine into those of
                    // the next, smaller angle without calling trig per vertex.
                    double nca = ca0 * cd0 + sa0 * sd0;
                    double nsa = sa0 * cd0 - ca0 * sd0;
                    ca0 = nca;
                    sa0 = nsa;
                }

                GlobalDebugger.LogLimited("AEB_Profile", $"[AEB] CreateProfile: area={area:F3}, forced circle -> h_eff={h_eff:F3}, w_eff={w_eff:F3}", 3000);
                return ring0;
            }

            // Degenerate layer height: fall back to a circle of the same area.
            if (h_in <= ProfileDegenerateEpsilon)
            {
                // Same equal-area circle as the forced case, used when the layer height is too
                // small to build a stadium from.
                double r0 = Math.Sqrt(Math.Max(0.0, area) / Math.PI);
                isCircle = true;
                h_eff = 2.0 * r0;
                w_eff = h_eff;

                double R0 = cosDTheta > 1e-12 ? (r0 / cosDTheta) : r0;
                var ring0 = new List<Point3d>(N);
                double a0 = (Math.PI / 2.0) + (Math.PI / N);
                double ca0 = Math.Cos(a0), sa0 = Math.Sin(a0);
                double cd0 = Math.Cos(dTheta), sd0 = Math.Sin(dTheta);
                for (int i = 0; i < N; i++)
                {
                    double x = R0 * ca0;
                    double y = R0 * sa0;
                    ring0.Add(new Point3d(x, y, 0));

                    double nca = ca0 * cd0 + sa0 * sd0;
                    double nsa = sa0 * cd0 - ca0 * sd0;
                    ca0 = nca;
                    sa0 = nsa;
                }

                GlobalDebugger.LogLimited("AEB_Profile", $"[AEB] CreateProfile: area={area:F3}, h_in={h_in:F6} -> circle (degenerate), h_eff={h_eff:F3}, w_eff={w_eff:F3}", 3000);
                return ring0;
            }

            h_in = Math.Max(h_in, 1e-9);

            // Nearly vertical toolpaths (Z-dominant tangent) are rendered as circles.
            bool isVertical = Math.Abs(toolpathDir.Z) > 0.996;

            // For A = 0.08 and h = 0.2 this is 0.4 + 0.2·0.2146 ≈ 0.443. Algebraically it equals
            // A_rect_mid + h_in, the stadium width, so the two circle tests below always agree.
            double w_calc = area / h_in + h_in * (1.0 - Math.PI / 4.0);
            // A 0.4 nozzle caps stadium width at 2.4; a diameter of 0 or less means no cap.
            double maxWidth = nozzleDiameter > 0 ? 6.0 * nozzleDiameter : double.MaxValue;

            double h_out = 0.5 * h_in;
            // Width of the straight (rectangular) part of a stadium with the given area and height.
            double A_rect_mid = (area - Math.PI * h_out * h_out) / h_in;

            bool chooseCircle = isVertical || w_calc <= h_in || A_rect_mid <= 0.0;
            isCircle = chooseCircle;
            GlobalDebugger.LogLimited("AEB_Profile", $"[AEB] CreateProfile: area={area:F3}, h_in={h_in:F3}, dirZ={Math.Abs(toolpathDir.Z):F3}, nearVert={(isVertical ? 1 : 0)}, w_calc={w_calc:F3}, s_true={A_rect_mid:F3} -> {(chooseCircle ? "circle" : "stadium")}", 3000);

            if (chooseCircle)
            {
                // Same equal-area circle construction as the override branches above.
                double r2 = Math.Sqrt(area / Math.PI);
                h_eff = 2.0 * r2;
                w_eff = h_eff;

                double R2 = cosDTheta > 1e-12 ? (r2 / cosDTheta) : r2;
                var ring2 = new List<Point3d>(N);
                double a2 = (Math.PI / 2.0) + (Math.PI / N);
                double ca2 = Math.Cos(a2), sa2 = Math.Sin(a2);
                double cd2 = Math.Cos(dTheta), sd2 = Math.Sin(dTheta);
                for (int i = 0; i < N; i++)
                {
                    double x = R2 * ca2;
                    double y = R2 * sa2;
                    ring2.Add(new Point3d(x, y, 0));

                    double nca = ca2 * cd2 + sa2 * sd2;
                    double nsa = sa2 * cd2 - ca2 * sd2;
                    ca2 = nca;
                    sa2 = nsa;
                }

                GlobalDebugger.LogLimited("AEB_Profile", $"[AEB] CreateProfile: circle -> r={r2:F3}, h_eff={h_eff:F3}, w_eff={w_eff:F3}", 3000);
                return ring2;
            }
            else
            {
                h_eff = h_in;
                // When the width cap applies, the straight part is shortened and the profile holds
                // less area than the sample's.
                double raw_w = A_rect_mid + h_in;
                w_eff = Math.Min(raw_w, maxWidth);
                double straightLength = Math.Max(0.0, w_eff - h_in);

                double half = 0.5 * straightLength;
                // Both end arcs use radius h/2, pushed out by cos(π/N) like the circles.
                double R = cosDTheta > 1e-12 ? (h_out / cosDTheta) : h_out;

                double a = (Math.PI / 2.0) + (Math.PI / N);
                double ca = Math.Cos(a), sa = Math.Sin(a);
                double cd = Math.Cos(dTheta), sd = Math.Sin(dTheta);
                var ring = new List<Point3d>(N);
                for (int i = 0; i < N; i++)
                {
                    double xLocal = R * ca;
                    double yLocal = R * sa;
                    // Each vertex goes to the right end arc when its cosine is positive and to the
                    // left when it is negative. The straight top and bottom edges span the gap
                    // between the ends.
                    double side = ca > 0 ? 1.0 : (ca < 0 ? -1.0 : 0.0);
                    double xOffset = xLocal + half * side;
                    ring.Add(new Point3d(xOffset, yLocal, 0));

                    double nca = ca * cd + sa * sd;
                    double nsa = sa * cd - ca * sd;
                    ca = nca;
                    sa = nsa;
                }

                GlobalDebugger.LogLimited("AEB_Profile", $"[AEB] CreateProfile: stadium -> w_eff={w_eff:F3}, h_eff={h_eff:F3}", 3000);
                return ring;
            }
        }

        /// <summary>
        /// Tries every rotation of curr against prev and sums squared point distances. The strict
        /// comparison keeps the smallest shift on ties, so equal rings give 0. An 18-point ring
        /// costs 324 distance evaluations.
        /// </summary>
        private static int BestShift(List<Point3d> prev, List<Point3d> curr, out double bestCost)
        {
            using var _perf = PerfProfiler.Scope("AEB.BestShift");

            int n = prev.Count;
            int best = 0;
            bestCost = double.PositiveInfinity;

            for (int shift = 0; shift < n; shift++)
            {
                double cost = 0.0;
                for (int i = 0; i < n; i++)
                {
                    cost += prev[i].DistanceToSquared(curr[(i + shift) % n]);
                }
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = shift;
                }
            }
            return best;
        }
        #endregion

        /// <summary>
        /// Values are rounded to one decimal, so thin layer heights can print as 0.0 here.
        /// </summary>
        private static void LogRing(int index, string label, Sample sample, Plane frame, double hEff, double wEff)
        {
            GlobalDebugger.Log($"[AEB] Ring #{index} ({label}): " +
                              $"Pos=({sample.Position.X:F1}, {sample.Position.Y:F1}, {sample.Position.Z:F1}), " +
                              $"T=({sample.Tangent.X:F1}, {sample.Tangent.Y:F1}, {sample.Tangent.Z:F1}), " +
                              $"FrameZ=({frame.ZAxis.X:F1}, {frame.ZAxis.Y:F1}, {frame.ZAxis.Z:F1}), " +
                              $"Area={sample.ExtrusionArea:F1}, H={hEff:F1}, W={wEff:F1}");
        }

        /// <summary>
        /// Per-sample ring state shared by the skip test, the segment requests and the caps. World
        /// ring, perimeter, seam offset and orientation are set only by EnsureWorldRing.
        /// </summary>
        private class RingSignature
        {
            public Sample Sample { get; set; }
            public MeshPartKind Kind { get; set; }
            public int SegmentIndexA { get; set; }
            public int SegmentIndexB { get; set; }
            public bool IsCorner { get; set; }
            public bool IsDegenerate { get; set; }
            public bool ProfileFromFallback { get; set; }
            public bool IsCircular { get; set; }
            public double HeightEff { get; set; }
            public double WidthEff { get; set; }
            public Vector3d Tangent { get; set; }
            public Vector3d XAxis { get; set; }
            public Vector3d YAxis { get; set; }
            public double PitchOffset { get; set; }
            public Plane Frame { get; set; }
            public List<Point3d> LocalProfile { get; set; }
            /// <summary>
            /// Built once; later changes to the frame, axes or profile do not update it.
            /// </summary>
            public List<Point3d> WorldRing { get; private set; }
            public int RingIndex { get; set; }
            public double Perimeter { get; private set; }
            public double SeamOffset { get; private set; }
            public int Orientation { get; private set; } = 1;

            /// <summary>
            /// The first call builds the ring and later calls return at once; nothing happens while
            /// LocalProfile is null. Each world point is the sample position plus PitchOffset·YAxis
            /// plus local x along XAxis and local y along YAxis. The ring is then rotated to start
            /// at its seam point, and LocalProfile is rotated the same way to stay index-aligned.
            /// An empty profile gives an empty world ring, which both mesh builders reject.
            /// </summary>
            public void EnsureWorldRing()
            {
                if (WorldRing != null || LocalProfile == null)
                    return;

                int n = LocalProfile.Count;
                var list = new List<Point3d>(n);
                var center = Sample.Position;
                Vector3d pitchVector = PitchOffset * YAxis;

                for (int i = 0; i < n; i++)
                {
                    var p = LocalProfile[i];
                    list.Add(center + pitchVector + (p.X * XAxis) + (p.Y * YAxis));
                }

                int idx = FindPreferredSeamIndex(list);
                WorldRing = RotateRing(list, idx);
                if (LocalProfile != null && LocalProfile.Count == list.Count)
                    LocalProfile = RotateRing(LocalProfile, idx);
                SeamOffset = 0.0;
                ComputePerimeter();
                ComputeOrientation();
            }

            /// <summary>
            /// Perimeter of the closed polygon including the closing edge: a unit square gives 4.
            /// </summary>
            private void ComputePerimeter()
            {
                if (WorldRing == null || WorldRing.Count == 0) { Perimeter = 0; return; }
                int n = WorldRing.Count;
                double[] cum = new double[n + 1];
                cum[0] = 0;
                for (int i = 0; i < n; i++)
                {
                    var a = WorldRing[i];
                    var b = WorldRing[(i + 1) % n];
                    cum[i + 1] = cum[i] + a.DistanceTo(b);
                }
                Perimeter = cum[n];
            }

            /// <summary>
            /// Orientation is the sign of the first non-collinear corner's cross product against
            /// the frame normal. It stays 1 when every triple is collinear, the ring has fewer than
            /// 3 points, or the frame is invalid.
            /// </summary>
            private void ComputeOrientation()
            {
                Orientation = 1;
                if (WorldRing == null || WorldRing.Count < 3 || !Frame.IsValid) return;
                for (int i = 0; i < WorldRing.Count; i++)
                {
                    var p0 = WorldRing[i];
                    var p1 = WorldRing[(i + 1) % WorldRing.Count];
                    var p2 = WorldRing[(i + 2) % WorldRing.Count];
                    Vector3d e1 = p1 - p0;
                    Vector3d e2 = p2 - p0;
                    var cross = Vector3d.CrossProduct(e1, e2);
                    double dot = cross * Frame.ZAxis;
                    if (Math.Abs(dot) > 1e-9)
                    {
                        Orientation = (dot >= 0) ? 1 : -1;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Work item for one segment mesh. Prev and Curr reference RingSignature objects, so copies
        /// of the struct still share ring state with neighbouring requests.
        /// </summary>
        private struct SegmentBuildRequest
        {
            public RingSignature Prev;
            public RingSignature Curr;
            public MeshPartKind Kind;
            public int SegmentIndexA;
            public int SegmentIndexB;
            public Point3d PrevOrigin;
            public Point3d CurrPosition;
        }
    }
}
