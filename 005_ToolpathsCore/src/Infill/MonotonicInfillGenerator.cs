/*
 * Clips evenly spaced parallel stripes against a closed planar outer curve and its hole curves,
 * keeping each stripe interval whose midpoint lies inside the outer curve and outside every hole.
 * Segments on adjacent stripes whose spans along the stripe direction touch or overlap are merged
 * into islands with a union-find. In connected mode each island is walked stripe by stripe with
 * alternate rows reversed, and consecutive segments ending on the same boundary curve instance are
 * bridged by a short piece of that curve. Bridges may not reuse boundary spans already taken, and
 * a second greedy pass then joins the resulting fragments. In the other mode every segment is
 * emitted as a plain line, with odd rows reversed. Several output paths are finally reordered by a
 * TSP-based curve sorter, and timing and memory figures are logged when the profile flag is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Toolpaths.Core.Infill
{
    /// <summary>
    /// <para>
    /// Generates a set of monotonic infill paths by clipping parallel stripes against a planar
    /// outer curve and its interior holes.
    /// </para>
    /// </summary>
    public static class MonotonicInfillGenerator
    {
        /// <summary>
        /// Caps a connector at this many line widths, so a width of 0.4 allows at most 4.0.
        /// Dividing a connector cap by this factor recovers the line width, which the reuse cap and
        /// the per-segment length allowance both rely on.
        /// </summary>
        private const double MaxConnectorFactor = 10.0;
        /// <summary>
        /// Upper bound on the nearest-neighbour starts handed to the sorter; Math.Min lowers it
        /// when fewer curves are sortable.
        /// </summary>
        private const int MaxTspStarts = 4;
        /// <summary>
        /// Time budget in seconds passed to the curve sorter for its optimisation step.
        /// </summary>
        private const double TspTimeLimitSeconds = 0.3;
        /// <summary>
        /// Compares curves by object identity, so two distinct region instances stay separate
        /// dictionary keys even if Curve overrides equality. RuntimeHelpers.GetHashCode yields the
        /// identity hash and ignores any override, which keeps it consistent with Equals and with
        /// the ReferenceEquals checks used for boundary curves elsewhere.
        /// </summary>
        private sealed class CurveReferenceComparer : IEqualityComparer<Curve>
        {
            public static readonly CurveReferenceComparer Instance = new CurveReferenceComparer();

            public bool Equals(Curve x, Curve y) => ReferenceEquals(x, y);

            public int GetHashCode(Curve curve) => RuntimeHelpers.GetHashCode(curve);
        }

        /// <summary>
        /// Disjoint-set over integer ids that creates entries lazily, so an id needs no prior
        /// registration. Find compresses paths; there is no union by rank.
        /// </summary>
        private sealed class UnionFind
        {
            private readonly Dictionary<int, int> _parent = new Dictionary<int, int>();

            public int Find(int x)
            {
                // An unseen id becomes its own root here, which is why Generate calls Find(id)
                // purely to register a new segment id.
                if (!_parent.ContainsKey(x)) _parent[x] = x;
                // Recursion points every node on the path straight at the root, so repeated
                // lookups for the same id take one hop.
                if (_parent[x] != x) _parent[x] = Find(_parent[x]);
                return _parent[x];
            }

            public void Union(int x, int y)
            {
                int rx = Find(x);
                int ry = Find(y);
                // The root of x is hung under the root of y. Generate passes the previous row's
                // root as y, so an island keeps the root it already had.
                if (rx != ry) _parent[rx] = ry;
            }
        }

        /// <summary>
        /// One clipped stripe interval. StartT and EndT are parameters on StartCurve and EndCurve,
        /// the region curves hit at Line.From and Line.To. The two ends may lie on different
        /// curves, for example the outer curve and a hole.
        /// </summary>
        private sealed class Seg
        {
            public Line Line;
            public double StartT;      // parameter on the clipping curve
            public double EndT;        // parameter
            public Curve StartCurve;   // boundary curve
            public Curve EndCurve;     // boundary curve

            /// <summary>
            /// Swaps the parameters, the curves and the line direction together, so the start data
            /// keeps describing Line.From. The connector logic compares a segment's end curve with
            /// the next segment's start curve and depends on this pairing.
            /// </summary>
            public void Flip()
            {
                double tmp = EndT; EndT = StartT; StartT = tmp;
                var tmpCurve = EndCurve; EndCurve = StartCurve; StartCurve = tmpCurve;
                Line = new Line(Line.To, Line.From);
            }
        }

        /// <summary>
        /// Counters and timings gathered during one Generate call. They are always accumulated but
        /// only written out when the profile flag is enabled.
        /// </summary>
        private sealed class GenerationStats
        {
            public int StripeCount;
            public long IntersectionEventCount;
            public long SegmentCount;
            public long ConnectorEvaluations;
            public long ConnectorMaterializations;
            public double ClipMilliseconds;
            public double ConnectionMilliseconds;
            public double TspMilliseconds;
        }

        /// <summary>
        /// Parameter intervals on one boundary curve that connectors have already covered.
        /// AddUsedBoundarySpans keeps one instance per curve object, and BoundarySpansConflict
        /// reads the list to stop two bridges running over the same stretch.
        /// </summary>
        private sealed class BoundarySpanUsage
        {
            public BoundarySpanUsage(Curve boundaryCurve)
            {
                BoundaryCurve = boundaryCurve;
            }

            public Curve BoundaryCurve { get; }
            public List<Interval> Spans { get; } = new List<Interval>();
        }

        /// <summary>
        /// Route along a closed boundary curve from FromT to ToT. With UseDirect the route is the
        /// parameter interval between the two values. Otherwise it wraps through the domain seam
        /// and is described by one or two increasing spans. FromT and ToT keep the caller's order,
        /// so the connector can later be oriented from the previous path end toward the next start.
        /// </summary>
        private readonly struct BoundaryConnectorPlan
        {
            /// <summary>
            /// The default value has a null curve and zero spans, so IsValid is false for it.
            /// </summary>
            public static BoundaryConnectorPlan None => default;
            public BoundaryConnectorPlan(
                Curve boundaryCurve,
                double fromT,
                double toT,
                bool useDirect,
                double length,
                Interval span1,
                Interval span2,
                int spanCount)
            {
                BoundaryCurve = boundaryCurve;
                FromT = fromT;
                ToT = toT;
                UseDirect = useDirect;
                Length = length;
                Span1 = span1;
                Span2 = span2;
                SpanCount = spanCount;
            }

            public Curve BoundaryCurve { get; }
            public double FromT { get; }
            public double ToT { get; }
            public bool UseDirect { get; }
            public double Length { get; }
            public Interval Span1 { get; }
            public Interval Span2 { get; }
            public int SpanCount { get; }
            public bool IsValid => BoundaryCurve != null && SpanCount > 0;

            /// <summary>
            /// Index 0 returns Span1 and index 1 returns Span2 only when SpanCount is 2; any other
            /// index throws, so loops must stop below SpanCount.
            /// </summary>
            public Interval GetSpan(int index)
            {
                if (index == 0 && SpanCount > 0) return Span1;
                if (index == 1 && SpanCount > 1) return Span2;
                throw new ArgumentOutOfRangeException(nameof(index));
            }
        }

        /// <summary>
        /// A joined path piece plus the boundary curve and parameter at each of its ends. The
        /// second pass needs these to find boundary bridges between pieces without touching their
        /// geometry.
        /// </summary>
        private sealed class PathFragment
        {
            public PathFragment(
                Curve curve,
                Curve startCurve,
                double startT,
                Curve endCurve,
                double endT)
            {
                Curve = curve;
                // Length is measured once here and is 0 for a null curve. Reverse leaves it
                // unchanged, which is correct because reversing does not change length.
                Length = curve?.GetLength() ?? 0.0;
                StartCurve = startCurve;
                StartT = startT;
                EndCurve = endCurve;
                EndT = endT;
            }

            public Curve Curve { get; private set; }
            public double Length { get; }
            public Curve StartCurve { get; private set; }
            public double StartT { get; private set; }
            public Curve EndCurve { get; private set; }
            public double EndT { get; private set; }

            /// <summary>
            /// Reverses the curve in place and swaps the end data, so StartCurve and StartT again
            /// describe the point where the reversed curve now begins.
            /// </summary>
            public void Reverse()
            {
                Curve?.Reverse();

                var tmpCurve = EndCurve;
                EndCurve = StartCurve;
                StartCurve = tmpCurve;

                double tmpT = EndT;
                EndT = StartT;
                StartT = tmpT;
            }
        }

        /// <summary>
        /// A candidate join in the second pass. Index points into the remaining-fragment list.
        /// Append is true when the candidate is attached after the chain end and false when it goes
        /// before the chain start. ReverseCandidate says whether the fragment must be reversed
        /// first.
        /// </summary>
        private readonly struct FragmentConnection
        {
            /// <summary>
            /// Uses index -1 and infinite length, so any real candidate compares shorter and None
            /// is never valid.
            /// </summary>
            public static FragmentConnection None => new FragmentConnection(
                -1,
                false,
                false,
                BoundaryConnectorPlan.None,
                null,
                double.PositiveInfinity,
                false);

            public FragmentConnection(
                int index,
                bool append,
                bool reverseCandidate,
                BoundaryConnectorPlan plan,
                Curve boundaryCurve,
                double length,
                bool reusesBoundarySpan)
            {
                Index = index;
                Append = append;
                ReverseCandidate = reverseCandidate;
                Plan = plan;
                BoundaryCurve = boundaryCurve;
                Length = length;
                ReusesBoundarySpan = reusesBoundarySpan;
            }

            public int Index { get; }
            public bool Append { get; }
            public bool ReverseCandidate { get; }
            public BoundaryConnectorPlan Plan { get; }
            public Curve BoundaryCurve { get; }
            public double Length { get; }
            public bool ReusesBoundarySpan { get; }

            /// <summary>
            /// Requires a real index, a valid plan and a boundary curve, so neither None nor
            /// default can be mistaken for a chosen connection.
            /// </summary>
            public bool IsValid => Index >= 0 &&
                                   Plan.IsValid &&
                                   BoundaryCurve != null;
        }

        /// <summary>
        /// Pairs an intersection event with the region curve that produced it. Events from every
        /// region are merged into one list per stripe, and a segment later needs to know which
        /// curve each end lies on.
        /// </summary>
        private sealed class IntersectionEventWithCurve
        {
            public IntersectionEvent Event { get; }
            public Curve Curve { get; }
            public IntersectionEventWithCurve(IntersectionEvent ev, Curve curve)
            {
                Event = ev;
                Curve = curve;
            }
        }

        /// <param name="regions">Closed region curves; the first item is treated as the outer boundary.</param>
        /// <param name="direction">Stripe direction projected into the region plane.</param>
        /// <param name="lineWidth">Distance between adjacent stripes.</param>
        /// <param name="minLength">Minimum segment length to emit.</param>
        /// <param name="tolerance">Absolute tolerance; defaults to 0.001 when invalid.</param>
        /// <param name="mode">Whether to simply clip or also attempt to stitch adjacent stripe ends.</param>
        /// <param name="startPoint">Optional point on the boundary where the seed stripe should begin.</param>
        /// <returns>The clipped stripes (and optional boundary clip debug curves).</returns>
        public static FdmInfillGenerationResult Generate(
            IReadOnlyList<Curve> regions,
            Vector3d direction,
            double lineWidth,
            double minLength,
            double tolerance,
            FdmInfillMode mode,
            Point3d? startPoint = null,
            bool includeClippedLines = true)
        {
            // Stopwatch and memory baselines exist only when profiling is on. Later code reads
            // them through null-conditional access, or only inside the perfEnabled block.
            bool perfEnabled = GlobalDebugger.IsFlagEnabled("[monoinfill-profile]");
            var totalStopwatch = perfEnabled ? Stopwatch.StartNew() : null;
            long managedBefore = perfEnabled ? GC.GetTotalMemory(false) : 0L;
            long privateBefore = perfEnabled ? GetPrivateMemoryBytes() : 0L;
            var stats = new GenerationStats();

            GlobalDebugger.Log($"[monoinfill] Generate called with {regions?.Count ?? 0} regions.");

            // Clamps the inputs: a width of at least 0.01 guarantees the offset loops advance, a
            // negative minimum length acts as 0, and a non-positive tolerance becomes 0.001.
            lineWidth = Math.Max(0.01, lineWidth);
            minLength = Math.Max(0.0, minLength);
            tolerance = tolerance <= 0 ? 0.001 : tolerance;

            // Every curve, holes included, must be non-null and closed, because midpoint
            // containment tests and wrap-around boundary connectors both assume closed curves.
            if (regions == null || regions.Count == 0 || regions[0] == null)
                return FdmInfillGenerationResult.Failure("Region curve(s) must not be null or empty.");
            var outer = regions[0];
            foreach (var r in regions)
            {
                if (r == null || !r.IsClosed)
                    return FdmInfillGenerationResult.Failure("All region curves must be closed.");
            }

            // The plane comes from the outer curve alone and is reused for every containment test,
            // holes included.
            if (!outer.TryGetPlane(out var plane))
                return FdmInfillGenerationResult.Failure("Outer region must be planar.");

            // Removes the component along the plane normal so the stripes lie in the plane. For
            // example, (1,0,1) against a normal of (0,0,1) becomes (1,0,0). A direction parallel
            // to the normal shrinks to a tiny vector and is rejected.
            double zComponent = direction * plane.ZAxis;
            direction = direction - (zComponent * plane.ZAxis);
            if (direction.IsTiny() || !direction.IsValid)
                return FdmInfillGenerationResult.Failure("Direction vector is invalid or perpendicular to the plane.");
            direction.Unitize();
            var unitDir = direction;
            // Perp lies in the plane at right angles to the stripes. Each stripe's offset is its
            // coordinate along perp, and the position along a stripe is its coordinate along
            // unitDir.
            var perp = Vector3d.CrossProduct(unitDir, plane.ZAxis);
            perp.Unitize();

            // Projecting the outer bounding-box corners gives the offset range [minP, maxP] across
            // the stripes and the extent along them. Padding each end by two widths makes every
            // sweep line start and finish beyond the outer curve, so its hits come in enter/leave
            // pairs.
            var bbox = outer.GetBoundingBox(true);
            var corners = bbox.GetCorners();
            double minP = corners.Min(pt => Project(pt, perp));
            double maxP = corners.Max(pt => Project(pt, perp));
            double minD = corners.Min(pt => Project(pt, unitDir));
            double maxD = corners.Max(pt => Project(pt, unitDir));
            double padding = lineWidth * 2;
            minD -= padding;
            maxD += padding;

            // With a start point, one stripe passes through its projection and further stripes
            // step outward both ways. For example, minP=0, maxP=2, width 0.4 and seed 1.0 give
            // 1.0, 1.4, 1.8, 0.6, 0.2. Without a start point the first stripe sits half a width
            // inside: 0.2, 0.6, 1.0, 1.4, 1.8.
            var offsets = new List<double>();
            if (startPoint.HasValue)
            {
                double seedOffset = Project(startPoint.Value, perp);
                offsets.Add(seedOffset);
                for (double offset = seedOffset + lineWidth; offset < maxP; offset += lineWidth) offsets.Add(offset);
                for (double offset = seedOffset - lineWidth; offset > minP; offset -= lineWidth) offsets.Add(offset);
            }
            else
            {
                for (double offset = minP + lineWidth / 2.0; offset < maxP; offset += lineWidth) offsets.Add(offset);
            }
            stats.StripeCount = offsets.Count;

            var boundaryLines = new List<Curve>();
            // Stripes are keyed by their exact offset value. The row index is the stripe's
            // position in the offsets list, so with a seed the odd/even parity follows that list
            // order rather than the geometric order.
            var stripeSegments = new Dictionary<double, List<Seg>>();
            var segToStripe = new Dictionary<Seg, double>();
            var stripeToRowIndex = new Dictionary<double, int>();
            // Perimeters are cached per curve instance, so connector evaluation does not
            // re-measure a region for every candidate.
            var boundaryLengths = new Dictionary<Curve, double>(CurveReferenceComparer.Instance);
            foreach (var region in regions)
            {
                if (!boundaryLengths.ContainsKey(region))
                    boundaryLengths[region] = region.GetLength();
            }

            // Plane0 is a point whose perp coordinate is zero, so plane0 + perp*offset has exactly
            // that offset. Moving along unitDir, which is perpendicular to perp, then places the
            // sweep ends at minD and maxD without changing the offset.
            var start0 = outer.PointAtStart;
            double startOff0 = Project(start0, perp);
            var plane0 = start0 - perp * startOff0;
            int rowIndex = 0;
            foreach (double stripeOffset in offsets)
            {
                var anchor = plane0 + perp * stripeOffset;
                double anchorAlongDir = Project(anchor, unitDir);
                var extStart = anchor + unitDir * (minD - anchorAlongDir);
                var extEnd = anchor + unitDir * (maxD - anchorAlongDir);
                var sweepLine = new Line(extStart, extEnd);
                var eventsForLine = new List<IntersectionEventWithCurve>();
                foreach (var region in regions)
                {
                    // Each region is intersected separately with the sweep line, using zero
                    // overlap tolerance, and every event is tagged with its curve.
                    var localEvents = Intersection.CurveLine(region, sweepLine, tolerance, 0.0);
                    if (localEvents != null)
                        foreach (var ev in localEvents)
                            eventsForLine.Add(new IntersectionEventWithCurve(ev, region));
                }
                // A stripe with no hits still advances rowIndex, so parity stays tied to the
                // stripe's position in the list.
                if (eventsForLine.Count == 0)
                {
                    rowIndex++;
                    continue;
                }

                // Sorting by the line parameter puts hits in order along the stripe, so
                // consecutive pairs alternate between entering and leaving material.
                var ordered = eventsForLine.OrderBy(evc => evc.Event.ParameterB).ToList();
                var filteredEvents = new List<IntersectionEventWithCurve>(ordered.Count);
                IntersectionEventWithCurve previousEvent = null;
                int rawEventCount = ordered.Count;
                stats.IntersectionEventCount += rawEventCount;
                LogStripeEvents(stripeOffset, ordered, "raw", unitDir);

                // A hit is dropped when it repeats the previous kept hit: same point on the stripe
                // and on the curve, or same stripe point with a line parameter within 1e-8. This
                // stops one crossing reported twice from flipping the enter/leave pairing.
                foreach (var eventWithCurve in ordered)
                {
                    var ev = eventWithCurve.Event;
                    if (previousEvent != null)
                    {
                        bool samePoint = previousEvent.Event.PointB.DistanceTo(ev.PointB) <= tolerance;
                        bool sameCurvePoint = previousEvent.Event.PointA.DistanceTo(ev.PointA) <= tolerance;
                        bool sameStripeParameter = Math.Abs(ev.ParameterB - previousEvent.Event.ParameterB) <= 1e-8;
                        if ((sameCurvePoint && samePoint) || (samePoint && sameStripeParameter))
                        {
                            string duplicateKey = "monoinfill_duplicate_event";
                            GlobalDebugger.LogLimited(
                                duplicateKey,
                                $"[monoinfill] Stripe {stripeOffset:F3} duplicate intersection skipped at lineT={ev.ParameterB:F8} point={FormatPoint(ev.PointB)}",
                                1000);
                            continue;
                        }
                    }

                    filteredEvents.Add(eventWithCurve);
                    previousEvent = eventWithCurve;
                }

                // If filtering leaves fewer than two hits while the raw list had two or more, the
                // raw list is used, so the stripe can still form a pair.
                if (filteredEvents.Count < 2 && ordered.Count >= 2)
                {
                    string fallbackKey = "monoinfill_filter_fallback";
                    GlobalDebugger.LogLimited(
                        fallbackKey,
                        $"[monoinfill] Stripe {stripeOffset:F3} restored raw intersections because filtering left {filteredEvents.Count} from {ordered.Count}.",
                        1000);
                    filteredEvents = ordered;
                }

                if (filteredEvents.Count != rawEventCount)
                    LogStripeEvents(stripeOffset, filteredEvents, "filtered", unitDir);

                var lineSegments = new List<Seg>();
                // Hits are paired two at a time. A rejected pair sets i -= 1, so the loop's += 2
                // moves the window by one hit. With hits a,b,c,d and only b–c inside, (a,b) is
                // rejected, (b,c) is accepted, and d is left unpaired.
                for (int i = 0; i < filteredEvents.Count - 1; i += 2)
                {
                    var ev1 = filteredEvents[i].Event;
                    var ev2 = filteredEvents[i + 1].Event;
                    double t1 = ev1.ParameterB;
                    double t2 = ev2.ParameterB;
                    double deltaT = t2 - t1;
                    if (Math.Abs(deltaT) <= 1e-8)
                    {
                        // A zero-length pair shifts the window by one hit rather than two.
                        i -= 1;
                        continue;
                    }

                    double mid = t1 + deltaT * 0.5;
                    var midPt = sweepLine.PointAt(mid);

                    bool detail = GlobalDebugger.IsFlagEnabled("[monoinfill-detail]");
                    if (detail) GlobalDebugger.LogFlag("[monoinfill-detail]", $"Stripe {stripeOffset:F3}, Midpoint {midPt}");

                    // Only the midpoint is tested. Coincident with the outer curve counts as
                    // inside, while anything but Outside for a hole counts as being in the hole.
                    var outerContainment = outer.Contains(midPt, plane, tolerance);
                    if (detail) GlobalDebugger.LogFlag("[monoinfill-detail]", $"Outer containment: {outerContainment}");

                    bool isMidpointInHole = false;
                    if (outerContainment == PointContainment.Inside || outerContainment == PointContainment.Coincident)
                    {
                        // Index 0 is the outer curve, so the hole scan starts at 1.
                        for (int h = 1; h < regions.Count; h++)
                        {
                            var holeContainment = regions[h].Contains(midPt, plane, tolerance);
                            if (detail) GlobalDebugger.LogFlag("[monoinfill-detail]", $"Hole {h} containment: {holeContainment}");
                            if (holeContainment != PointContainment.Outside)
                            {
                                isMidpointInHole = true;
                                break;
                            }
                        }
                    }

                    if ((outerContainment != PointContainment.Inside && outerContainment != PointContainment.Coincident) || isMidpointInHole)
                    {
                        if (detail) GlobalDebugger.LogFlag("[monoinfill-detail]", "Midpoint outside. Skipping pair.");
                        i -= 1;
                        continue;
                    }

                    if (detail) GlobalDebugger.LogFlag("[monoinfill-detail]", "Midpoint inside. Creating segment.");
                    var segStart = sweepLine.PointAt(t1);
                    var segEnd = sweepLine.PointAt(t2);
                    // A real interior span shorter than minLength is dropped without the one-hit
                    // shift, so the window moves past both of its hits.
                    if (segStart.DistanceTo(segEnd) < minLength)
                    {
                        continue;
                    }

                    var seg = new Line(segStart, segEnd);
                    // The debug output gets an independent NURBS copy of every kept segment.
                    if (includeClippedLines)
                        boundaryLines.Add(seg.ToNurbsCurve());

                    // Start data comes from the first hit and end data from the second. ParameterA
                    // is the parameter on the region curve, and the two ends may lie on different
                    // curves.
                    var segItem = new Seg
                    {
                        Line = seg,
                        StartT = ev1.ParameterA,
                        EndT = ev2.ParameterA,
                        StartCurve = filteredEvents[i].Curve,
                        EndCurve = filteredEvents[i + 1].Curve
                    };
                    lineSegments.Add(segItem);
                    stats.SegmentCount++;
                }

                // Only stripes that produced segments are recorded, so later lookups by stripe key
                // find only these.
                if (lineSegments.Count > 0)
                {
                    stripeSegments[stripeOffset] = lineSegments;
                    stripeToRowIndex[stripeOffset] = rowIndex;
                }
                rowIndex++;
            }

            // Elapsed time up to the end of clipping, or 0 when profiling is off.
            stats.ClipMilliseconds = totalStopwatch?.Elapsed.TotalMilliseconds ?? 0.0;

            if (stripeSegments.Count == 0)
                return FdmInfillGenerationResult.CreateSuccess(Array.Empty<Curve>(), Array.Empty<Curve>());

            // Stripe keys sorted by offset give the geometric order across perp, whatever order
            // the offsets were generated in.
            var orderedStripeKeys = offsets.Where(stripeSegments.ContainsKey).OrderBy(x => x).ToList();
            if (orderedStripeKeys.Count == 0)
                return FdmInfillGenerationResult.CreateSuccess(Array.Empty<Curve>(), Array.Empty<Curve>());

            // Islands: segments on adjacent recorded stripes whose spans along the stripe
            // direction touch or overlap end up under one union-find root.
            var unionFind = new UnionFind();
            var segIndices = new Dictionary<Seg, int>();
            int nextId = 0;

            for (int si = 0; si < orderedStripeKeys.Count; si++)
            {
                double stripe = orderedStripeKeys[si];
                var rowSegs = stripeSegments[stripe];

                // After normalising, From always has the smaller coordinate along unitDir, and
                // each row is sorted by that start before ids are assigned.
                foreach (var seg in rowSegs) NormalizeSegment(seg, unitDir);
                rowSegs.Sort((a, b) => Project(a.Line.From, unitDir).CompareTo(Project(b.Line.From, unitDir)));
                foreach (var seg in rowSegs) segToStripe[seg] = stripe;

                // Segments on the first recorded stripe have no neighbour row, so each simply gets
                // its own id.
                if (si == 0)
                {
                    foreach (var seg in rowSegs)
                    {
                        segIndices[seg] = nextId;
                        unionFind.Find(nextId);
                        nextId++;
                    }
                    continue;
                }

                double prevStripe = orderedStripeKeys[si - 1];
                var prevSegs = stripeSegments[prevStripe];

                var currentIndices = new Dictionary<Seg, int>();
                foreach (var seg in rowSegs)
                {
                    var id = nextId++;
                    currentIndices[seg] = id;
                    unionFind.Find(id);
                }

                // For each previous-row segment, collects the current-row segments whose closed
                // intervals along unitDir intersect it; spans that only touch also count.
                var prevAssigned = new Dictionary<Seg, List<Seg>>();
                foreach (var ps in prevSegs) prevAssigned[ps] = new List<Seg>();

                foreach (var curSeg in rowSegs)
                {
                    double curStart = Project(curSeg.Line.From, unitDir);
                    double curEnd = Project(curSeg.Line.To, unitDir);
                    foreach (var prevSeg in prevSegs)
                    {
                        double prevStart = Project(prevSeg.Line.From, unitDir);
                        double prevEnd = Project(prevSeg.Line.To, unitDir);
                        if (curEnd < prevStart || prevEnd < curStart) continue;
                        prevAssigned[prevSeg].Add(curSeg);
                    }
                }

                // Unites a previous segment with every current segment overlapping it by more than
                // pinTol. If none does, it unites with the best-overlapping one anyway, so any
                // touching neighbour still joins. For example, prev [0,10] and cur [9.99995,12]
                // overlap by 0.00005; with pinTol 0.001 the first loop skips them but the fallback
                // unites them.
                foreach (var prevSeg in prevSegs)
                {
                    var curs = prevAssigned[prevSeg];
                    if (curs.Count == 0) continue;
                    int prevId = unionFind.Find(segIndices[prevSeg]);
                    double prevMin = Project(prevSeg.Line.From, unitDir);
                    double prevMax = Project(prevSeg.Line.To, unitDir);
                    // The threshold is at least the tolerance. With width 0.4 the second term is
                    // 0.00004, so the tolerance usually decides.
                    double pinTol = Math.Max(tolerance, lineWidth * 0.0001);
                    bool pinned = false;
                    foreach (var cur in curs)
                    {
                        double curMin = Project(cur.Line.From, unitDir);
                        double curMax = Project(cur.Line.To, unitDir);
                        double overlap = Math.Min(prevMax, curMax) - Math.Max(prevMin, curMin);
                        if (overlap > pinTol)
                        {
                            unionFind.Union(currentIndices[cur], prevId);
                            pinned = true;
                        }
                    }
                    if (!pinned)
                    {
                        Seg pinCandidate = null;
                        double bestOverlap = double.NegativeInfinity;
                        foreach (var cur in curs)
                        {
                            double curMin = Project(cur.Line.From, unitDir);
                            double curMax = Project(cur.Line.To, unitDir);
                            double overlap = Math.Min(prevMax, curMax) - Math.Max(prevMin, curMin);
                            if (overlap > bestOverlap)
                            {
                                bestOverlap = overlap;
                                pinCandidate = cur;
                            }
                        }
                        if (pinCandidate != null)
                            unionFind.Union(currentIndices[pinCandidate], prevId);
                    }
                }

                // Ids stored for earlier rows may no longer be roots after later unions, which is
                // why the grouping below calls Find again.
                foreach (var seg in rowSegs) segIndices[seg] = unionFind.Find(currentIndices[seg]);
            }

            // Groups all segments by their final root into island lists.
            var chains = segIndices
                .GroupBy(kv => unionFind.Find(kv.Value))
                .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());
            var outputPaths = new List<Curve>();

            if (mode == FdmInfillMode.MonotonicConnected)
            {
                // For example, width 0.4 gives a connector cap of 4.0.
                double maxConnectorLength = MaxConnectorFactor * lineWidth;

                // Each island gets its own span-usage list and fragment list, so span conflicts
                // are only checked within that island.
                foreach (var chain in chains)
                {
                    var chainInput = chain.Value;
                    foreach (var seg in chainInput)
                    {
                        // Odd rows are flipped after normalisation, so even rows run along
                        // +unitDir and odd rows run back. Each segment belongs to exactly one
                        // island, so it is flipped at most once.
                        OrientSegmentForRow(seg, segToStripe, stripeToRowIndex);
                    }
                    // Buckets the island's segments per stripe, in ascending stripe order, each
                    // sorted by the coordinate of its current start point.
                    var bucketsByStripe = chainInput
                        .GroupBy(seg => segToStripe[seg])
                        .OrderBy(g => g.Key)
                        .ToDictionary(g => g.Key, g => g.OrderBy(seg => Project(seg.Line.From, unitDir)).ToList());
                    var usedBoundarySpans = new List<BoundarySpanUsage>();
                    var fragments = new List<PathFragment>();
                    int chainCounter = 0;

                    // Each pass takes at most one segment from every non-empty stripe, in
                    // ascending stripe order, and repeats until all buckets are empty. A pass
                    // starts with the first candidate of the lowest non-empty stripe.
                    while (bucketsByStripe.Any(bucket => bucket.Value.Count > 0))
                    {
                        var ordered = new List<Seg>();
                        Seg previous = null;

                        foreach (var stripeKey in bucketsByStripe.Keys.OrderBy(x => x))
                        {
                            var candidates = bucketsByStripe[stripeKey];
                            if (candidates.Count == 0) continue;

                            // The choice of the next segment favours the shortest valid boundary
                            // connector from the previous segment and falls back to the best
                            // overlap.
                            var next = ChooseNextChainSegment(previous, candidates, unitDir, tolerance, maxConnectorLength, minLength, boundaryLengths, stats);
                            ordered.Add(next);
                            candidates.Remove(next);
                            previous = next;
                        }

                        if (ordered.Count == 0) break;
                        chainCounter++;
                        string chainKey = "monoinfill_connected_chain";
                        GlobalDebugger.LogLimited(chainKey, $"[monoinfill] Connected island={chain.Key} chain={chainCounter} segments={ordered.Count}", 2000);

                        var pathParts = new List<Curve>();
                        // Walks the pass in order, extending the current fragment while boundary
                        // bridges succeed and starting a new fragment whenever one fails.
                        var first = ordered[0];
                        var chainStart = first;
                        Seg prev = first;
                        pathParts.Add(first.Line.ToNurbsCurve());

                        for (int i = 1; i < ordered.Count; i++)
                        {
                            var next = ordered[i];
                            double prevLen = prev.Line.Length;
                            double bendLimit = maxConnectorLength;
                            Curve boundaryConnector = null;
                            var connectorPlan = BoundaryConnectorPlan.None;

                            // A bridge is only considered when the previous segment ends on the
                            // same curve instance that the next segment starts on.
                            if (ReferenceEquals(prev.EndCurve, next.StartCurve))
                            {
                                stats.ConnectorEvaluations++;
                                // The plain previous segment length is passed here;
                                // GetConnectorLength instead passes at least minLength, so a
                                // choice made there can still fail here.
                                bool boundaryCandidate = TryEvaluateBoundaryConnector(
                                    prev.EndCurve,
                                    prev.EndT,
                                    next.StartT,
                                    GetBoundaryLength(boundaryLengths, prev.EndCurve),
                                    bendLimit,
                                    prevLen,
                                    out connectorPlan);
                                // A bridge that would overlap a span already used within this
                                // island is refused, and the fragment breaks at that point.
                                bool conflictsWithUsedBoundary = boundaryCandidate &&
                                    BoundarySpansConflict(usedBoundarySpans, prev.EndCurve, connectorPlan, tolerance);
                                if (boundaryCandidate && !conflictsWithUsedBoundary)
                                {
                                    stats.ConnectorMaterializations++;
                                    boundaryConnector = CreateBoundaryConnector(connectorPlan, tolerance);
                                }
                                else if (conflictsWithUsedBoundary)
                                {
                                    string duplicateKey = "monoinfill_duplicate_connector";
                                    GlobalDebugger.LogLimited(
                                        duplicateKey,
                                        $"[monoinfill] Duplicate boundary connector skipped island={chain.Key} chain={chainCounter} stripe={segToStripe[prev]:F3}->{segToStripe[next]:F3}",
                                        2000);
                                }
                            }

                            // Without a bridge, the parts collected so far become one fragment and
                            // the next segment starts a new one.
                            if (boundaryConnector == null)
                            {
                                if (pathParts.Count > 0)
                                    AddPathFragment(fragments, pathParts, chainStart, prev, tolerance);
                                chainStart = next;
                                pathParts = new List<Curve> { next.Line.ToNurbsCurve() };
                            }
                            else
                            {
                                // The bridge's spans are recorded before the walk goes on, so
                                // later bridges in the island cannot run over them.
                                AddUsedBoundarySpans(usedBoundarySpans, prev.EndCurve, connectorPlan);
                                pathParts.Add(boundaryConnector);
                                pathParts.Add(next.Line.ToNurbsCurve());
                            }
                            prev = next;
                        }

                        if (pathParts.Count > 0)
                        {
                            AddPathFragment(fragments, pathParts, chainStart, prev, tolerance);
                        }
                    }

                    // Fragments of this island are greedily bridged together and written to
                    // outputPaths, sharing the span list from the first pass.
                    AddSecondPassConnectedFragments(fragments, usedBoundarySpans, tolerance, maxConnectorLength, minLength, boundaryLengths, stats, outputPaths);
                }
            }
            else
            {
                // Unconnected output: each segment on an odd row is reversed as a new line rather
                // than flipped, and anything shorter than minLength is skipped.
                foreach (var stripe in orderedStripeKeys)
                {
                    var rowSegs = stripeSegments[stripe];
                    int idx = stripeToRowIndex[stripe];
                    bool flip = (idx % 2) != 0;
                    foreach (var seg in rowSegs)
                    {
                        Line lineToUse = flip ? new Line(seg.Line.To, seg.Line.From) : seg.Line;
                        if (lineToUse.Length < minLength)
                            continue;
                        outputPaths.Add(lineToUse.ToNurbsCurve());
                    }
                }
            }

            // Time spent building connections, as total elapsed time minus clipping time.
            stats.ConnectionMilliseconds = (totalStopwatch?.Elapsed.TotalMilliseconds ?? 0.0) - stats.ClipMilliseconds;

            // TSP ordering for path start order.
            if (outputPaths.Count > 1)
            {
                // Only valid curves longer than the tolerance are handed to the sorter.
                var sortableCurves = outputPaths
                    .Where(c => c != null && c.IsValid && c.GetLength(tolerance) > tolerance)
                    .ToList();

                if (sortableCurves.Count > 1)
                {
                    var tspStopwatch = Stopwatch.StartNew();
                    int tspStarts = Math.Min(MaxTspStarts, sortableCurves.Count);
                    // Flipping is disabled, so the alternating row directions and the bridged path
                    // directions are kept and only the order changes.
                    var sortedSegments = CurveSorter.SortCurves(
                        sortableCurves,
                        allow_flip_curves: false,
                        num_nn_starts: tspStarts,
                        optimization_time_seconds: TspTimeLimitSeconds,
                        component: null,
                        backend: CurveSortBackend.AdvancedTsp);
                    // The order is replaced only when the sorter returns one entry per input;
                    // OriginalIndex maps each entry back to its curve.
                    if (sortedSegments.Length == sortableCurves.Count)
                        outputPaths = sortedSegments.Select(s => sortableCurves[s.OriginalIndex]).ToList();
                    tspStopwatch.Stop();
                    stats.TspMilliseconds = tspStopwatch.Elapsed.TotalMilliseconds;
                }
            }

            if (perfEnabled)
            {
                totalStopwatch.Stop();
                // Reports managed and private memory deltas in MB, using 1048576 bytes per MB.
                long managedAfter = GC.GetTotalMemory(false);
                long privateAfter = GetPrivateMemoryBytes();
                GlobalDebugger.LogFlag(
                    "[monoinfill-profile]",
                    $"regions={regions.Count} stripes={stats.StripeCount} intersections={stats.IntersectionEventCount} " +
                    $"segments={stats.SegmentCount} connectorEvaluations={stats.ConnectorEvaluations} " +
                    $"connectorCurves={stats.ConnectorMaterializations} outputs={outputPaths.Count} " +
                    $"clipMs={stats.ClipMilliseconds:F1} connectMs={stats.ConnectionMilliseconds:F1} " +
                    $"tspMs={stats.TspMilliseconds:F1} totalMs={totalStopwatch.Elapsed.TotalMilliseconds:F1} " +
                    $"managedDeltaMB={(managedAfter - managedBefore) / 1048576.0:F1} " +
                    $"privateDeltaMB={(privateAfter - privateBefore) / 1048576.0:F1}");
            }

            return FdmInfillGenerationResult.CreateSuccess(outputPaths, boundaryLines);
        }

        /// <summary>
        /// Makes Line.From the end with the smaller coordinate along unitDir, using Flip so the
        /// curve and parameter data swap with the line.
        /// </summary>
        private static void NormalizeSegment(Seg seg, Vector3d unitDir)
        {
            double primaryX = Project(seg.Line.From, unitDir);
            double primaryY = Project(seg.Line.To, unitDir);
            if (primaryX > primaryY)
            {
                seg.Flip();
            }
        }

        /// <summary>
        /// Flips segments on odd row indices. If any lookup is missing, the segment is left as it
        /// is.
        /// </summary>
        private static void OrientSegmentForRow(
            Seg seg,
            Dictionary<Seg, double> segToStripe,
            Dictionary<double, int> stripeToRowIndex)
        {
            if (seg == null || segToStripe == null || stripeToRowIndex == null)
                return;
            if (!segToStripe.TryGetValue(seg, out var stripe))
                return;
            if (!stripeToRowIndex.TryGetValue(stripe, out var rowIndex))
                return;

            if ((rowIndex % 2) == 1)
            {
                seg.Flip();
            }
        }

        /// <summary>
        /// Starts a pass with the first candidate. Otherwise it picks the candidate with the
        /// shortest valid boundary connector from previous. If every connector is infinite, it
        /// picks the largest overlap along unitDir, which may be negative when the segments leave a
        /// gap; candidates[0] is the default.
        /// </summary>
        private static Seg ChooseNextChainSegment(
            Seg previous,
            List<Seg> candidates,
            Vector3d unitDir,
            double tolerance,
            double maxConnectorLength,
            double minLength,
            Dictionary<Curve, double> boundaryLengths,
            GenerationStats stats)
        {
            if (candidates == null || candidates.Count == 0)
                return null;
            if (previous == null)
                return candidates[0];

            Seg bestBoundaryCandidate = null;
            double bestBoundaryCost = double.PositiveInfinity;

            foreach (var candidate in candidates)
            {
                // An infinite result marks a candidate with no usable bridge, and ties keep the
                // earlier candidate.
                double connectLength = GetConnectorLength(previous, candidate, tolerance, maxConnectorLength, minLength, boundaryLengths, stats);
                if (connectLength < bestBoundaryCost)
                {
                    bestBoundaryCost = connectLength;
                    bestBoundaryCandidate = candidate;
                }
            }

            if (bestBoundaryCandidate != null && !double.IsInfinity(bestBoundaryCost))
            {
                return bestBoundaryCandidate;
            }

            Seg bestOverlapCandidate = candidates[0];
            double bestOverlap = double.NegativeInfinity;
            foreach (var candidate in candidates)
            {
                double candMin = Project(candidate.Line.From, unitDir);
                double candMax = Project(candidate.Line.To, unitDir);
                double prevMin = Project(previous.Line.From, unitDir);
                double prevMax = Project(previous.Line.To, unitDir);
                double overlap = Math.Min(prevMax, candMax) - Math.Max(prevMin, candMin);
                if (overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    bestOverlapCandidate = candidate;
                }
            }

            return bestOverlapCandidate;
        }

        /// <summary>
        /// Returns the planned length of a boundary bridge from current's end to next's start, or
        /// infinity when they end on different curve instances or the plan is rejected. Used-span
        /// conflicts are not checked here.
        /// </summary>
        private static double GetConnectorLength(
            Seg current,
            Seg next,
            double tolerance,
            double maxConnectorLength,
            double minLength,
            Dictionary<Curve, double> boundaryLengths,
            GenerationStats stats)
        {
            if (current == null || next == null)
                return double.PositiveInfinity;

            if (current.EndCurve == null || !ReferenceEquals(current.EndCurve, next.StartCurve))
                return double.PositiveInfinity;

            // Counted as an evaluation whether or not a plan results.
            stats.ConnectorEvaluations++;
            if (!TryEvaluateBoundaryConnector(
                    current.EndCurve,
                    current.EndT,
                    next.StartT,
                    GetBoundaryLength(boundaryLengths, current.EndCurve),
                    maxConnectorLength,
                    Math.Max(current.Line.Length, minLength),
                    out var connectorPlan))
            {
                return double.PositiveInfinity;
            }

            return connectorPlan.Length;
        }

        /// <summary>
        /// Joins the collected parts into one curve and records the start data of startSeg and the
        /// end data of endSeg on the new fragment. If the join fails the parts are logged and not
        /// kept as a fragment.
        /// </summary>
        private static void AddPathFragment(
            List<PathFragment> fragments,
            List<Curve> pathParts,
            Seg startSeg,
            Seg endSeg,
            double tolerance)
        {
            if (fragments == null || pathParts == null || pathParts.Count == 0 || startSeg == null || endSeg == null)
                return;

            if (!TryCreateJoinedCurve(pathParts, tolerance, out var joined, out var joinMethod))
            {
                GlobalDebugger.LogLimited(
                    "monoinfill_path_fragment_failed",
                    $"[monoinfill] Connected path fragment failed parts={pathParts.Count}",
                    1000);
                return;
            }

            fragments.Add(new PathFragment(
                joined,
                startSeg.StartCurve,
                startSeg.StartT,
                endSeg.EndCurve,
                endSeg.EndT));
            // Disposes every part except the joined result; for a single part the result is that
            // part itself, so it survives.
            DisposeConsumedParts(pathParts, joined);
            GlobalDebugger.LogLimited(
                "monoinfill_path_fragment",
                $"[monoinfill] Connected path fragment parts={pathParts.Count} method={joinMethod} len={joined.GetLength():F4}",
                2000);
        }

        /// <summary>
        /// Greedy second pass. The first remaining fragment seeds a chain, which keeps growing by
        /// the shortest boundary bridge to any remaining fragment. A bridge may attach at the chain
        /// end or start, with the candidate as is or reversed. Bridges over used spans are allowed
        /// only when nothing else fits and they are short. Each chain is joined and written out,
        /// and the next remaining fragment seeds a new chain.
        /// </summary>
        private static void AddSecondPassConnectedFragments(
            List<PathFragment> fragments,
            List<BoundarySpanUsage> usedBoundarySpans,
            double tolerance,
            double maxConnectorLength,
            double minLength,
            Dictionary<Curve, double> boundaryLengths,
            GenerationStats stats,
            List<Curve> outputPaths)
        {
            if (outputPaths == null)
                return;

            // Fragments with no usable curve are left out before chaining starts.
            var remaining = fragments?
                .Where(fragment => fragment?.Curve != null && IsUsableCurve(fragment.Curve, tolerance))
                .ToList()
                ?? new List<PathFragment>();

            if (remaining.Count == 0)
                return;

            GlobalDebugger.LogLimited(
                "monoinfill_second_pass_start",
                $"[monoinfill] Second pass fragments={remaining.Count}",
                1000);

            while (remaining.Count > 0)
            {
                var seed = remaining[0];
                var chainStart = seed;
                var chainEnd = seed;
                remaining.RemoveAt(0);
                var connectedParts = new List<Curve> { seed.Curve };
                int connectCount = 0;

                while (remaining.Count > 0)
                {
                    var best = FragmentConnection.None;
                    var bestReused = FragmentConnection.None;
                    // Maximum length for a bridge that reuses a used span: the cap divided by the
                    // factor gives the line width, times 2. For example, width 0.4 gives 0.8.
                    double reuseCap = maxConnectorLength / MaxConnectorFactor * 2.0;

                    for (int candidateIndex = 0; candidateIndex < remaining.Count; candidateIndex++)
                    {
                        var candidate = remaining[candidateIndex];
                        // Modes 0 and 1 append the candidate as is or reversed; modes 2 and 3
                        // prepend it as is or reversed.
                        for (int candidateMode = 0; candidateMode < 4; candidateMode++)
                        {
                            bool candidateAtEnd = candidateMode < 2;
                            bool reverseCandidate = (candidateMode % 2) == 1;

                            Curve fromBoundary;
                            double fromT;
                            Curve toBoundary;
                            double toT;

                            if (candidateAtEnd)
                            {
                                fromBoundary = chainEnd.EndCurve;
                                fromT = chainEnd.EndT;
                                toBoundary = reverseCandidate ? candidate.EndCurve : candidate.StartCurve;
                                toT = reverseCandidate ? candidate.EndT : candidate.StartT;
                            }
                            else
                            {
                                // When prepending, the bridge runs from the candidate's tail,
                                // which is its end, or its start if it will be reversed, to the
                                // chain's start.
                                fromBoundary = reverseCandidate ? candidate.StartCurve : candidate.EndCurve;
                                fromT = reverseCandidate ? candidate.StartT : candidate.EndT;
                                toBoundary = chainStart.StartCurve;
                                toT = chainStart.StartT;
                            }

                            if (fromBoundary == null || !ReferenceEquals(fromBoundary, toBoundary))
                                continue;

                            // The length allowance is based on the chain end when appending and on
                            // the candidate when prepending.
                            double currentLength = candidateAtEnd ? chainEnd.Length : candidate.Length;
                            stats.ConnectorEvaluations++;
                            if (!TryEvaluateBoundaryConnector(
                                    fromBoundary,
                                    fromT,
                                    toT,
                                    GetBoundaryLength(boundaryLengths, fromBoundary),
                                    maxConnectorLength,
                                    Math.Max(currentLength, minLength),
                                    out var connectorPlan))
                            {
                                continue;
                            }

                            double connectorLength = connectorPlan.Length;
                            bool reusesUsedSpan = BoundarySpansConflict(usedBoundarySpans, fromBoundary, connectorPlan, tolerance);
                            // A bridge over used spans is kept only as a fallback, the shortest
                            // one within reuseCap.
                            if (reusesUsedSpan)
                            {
                                if (connectorLength <= reuseCap && connectorLength < bestReused.Length)
                                {
                                    bestReused = new FragmentConnection(
                                        candidateIndex,
                                        candidateAtEnd,
                                        reverseCandidate,
                                        connectorPlan,
                                        fromBoundary,
                                        connectorLength,
                                        true);
                                }
                                continue;
                            }

                            if (connectorLength < best.Length)
                            {
                                best = new FragmentConnection(
                                    candidateIndex,
                                    candidateAtEnd,
                                    reverseCandidate,
                                    connectorPlan,
                                    fromBoundary,
                                    connectorLength,
                                    false);
                            }
                        }
                    }

                    // A fallback bridge is taken only when no bridge over fresh boundary exists.
                    if (!best.IsValid && bestReused.IsValid)
                    {
                        best = bestReused;
                        GlobalDebugger.LogLimited(
                            "monoinfill_second_pass_reused_span",
                            $"[monoinfill] Second pass using short reused boundary span len={best.Length:F4}",
                            1000);
                    }
                    if (!best.IsValid)
                        break;

                    stats.ConnectorMaterializations++;
                    // If the bridge curve cannot be built the chain stops growing; the fragments
                    // still remaining become seeds later.
                    var bridge = CreateBoundaryConnector(best.Plan, tolerance);
                    if (bridge == null)
                        break;

                    // The candidate is removed before being reversed, and the reversal changes the
                    // shared fragment object in place.
                    var candidateFragment = remaining[best.Index];
                    remaining.RemoveAt(best.Index);
                    if (best.ReverseCandidate)
                        candidateFragment.Reverse();
                    // Its spans are recorded so the next bridge search already sees them as used.
                    AddUsedBoundarySpans(usedBoundarySpans, best.BoundaryCurve, best.Plan);

                    if (best.Append)
                    {
                        connectedParts.Add(bridge);
                        connectedParts.Add(candidateFragment.Curve);
                        chainEnd = candidateFragment;
                    }
                    else
                    {
                        // Inserting the bridge and then the candidate at index 0 leaves the order
                        // candidate, bridge, old chain.
                        connectedParts.Insert(0, bridge);
                        connectedParts.Insert(0, candidateFragment.Curve);
                        chainStart = candidateFragment;
                    }

                    connectCount++;
                }

                if (connectCount > 0)
                {
                    GlobalDebugger.LogLimited(
                        "monoinfill_second_pass_connected",
                        $"[monoinfill] Second pass connected fragments={connectCount + 1}",
                        1000);
                }

                // If the final join fails, each usable part is written out separately.
                if (TryCreateJoinedCurve(connectedParts, tolerance, out var finalCurve, out var finalMethod))
                {
                    outputPaths.Add(finalCurve);
                    DisposeConsumedParts(connectedParts, finalCurve);
                    GlobalDebugger.LogLimited(
                        "monoinfill_second_pass_output",
                        $"[monoinfill] Second pass output parts={connectedParts.Count} method={finalMethod} len={finalCurve.GetLength():F4}",
                        1000);
                }
                else
                {
                    foreach (var part in connectedParts)
                    {
                        if (IsUsableCurve(part, tolerance))
                            outputPaths.Add(part);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the cached perimeter of a curve instance, measuring and storing it on a miss. A
        /// null curve gives 0.
        /// </summary>
        private static double GetBoundaryLength(
            Dictionary<Curve, double> boundaryLengths,
            Curve boundaryCurve)
        {
            if (boundaryCurve == null)
                return 0.0;
            if (boundaryLengths != null && boundaryLengths.TryGetValue(boundaryCurve, out double cached))
                return cached;

            double length = boundaryCurve.GetLength();
            if (boundaryLengths != null)
                boundaryLengths[boundaryCurve] = length;
            return length;
        }

        /// <summary>
        /// Null parts are ignored and a single part is returned as it is. Several parts must join
        /// into exactly one usable curve; otherwise the join results are disposed and duplicates
        /// are chained into a PolyCurve in list order. A failed Append, or an unusable PolyCurve,
        /// returns false.
        /// </summary>
        private static bool TryCreateJoinedCurve(List<Curve> pathParts, double tolerance, out Curve curve, out string method)
        {
            curve = null;
            method = null;

            var parts = pathParts?.Where(part => part != null).ToList() ?? new List<Curve>();
            if (parts.Count == 0)
                return false;

            if (parts.Count == 1)
            {
                curve = parts[0];
                method = "single";
                return IsUsableCurve(curve, tolerance);
            }

            try
            {
                var joinedCurves = Curve.JoinCurves(parts, tolerance, false);
                if (joinedCurves != null && joinedCurves.Length == 1 && IsUsableCurve(joinedCurves[0], tolerance))
                {
                    curve = joinedCurves[0];
                    method = "join";
                    return true;
                }

                if (joinedCurves != null)
                {
                    foreach (var joinedCurve in joinedCurves)
                        joinedCurve?.Dispose();
                }
            }
            catch
            {
                GlobalDebugger.LogLimited(
                    "monoinfill_join_exception",
                    "[monoinfill] JoinCurves threw; falling back to PolyCurve.",
                    1000);
            }

            var polyCurve = new PolyCurve();
            foreach (var part in parts)
            {
                var duplicate = part.DuplicateCurve();
                if (duplicate == null)
                    continue;

                if (!polyCurve.Append(duplicate))
                {
                    polyCurve.Dispose();
                    return false;
                }
            }

            if (!IsUsableCurve(polyCurve, tolerance))
            {
                polyCurve.Dispose();
                return false;
            }

            curve = polyCurve;
            method = "polycurve";
            return true;
        }

        /// <summary>
        /// Disposes each part except retainedCurve, for parts that have been copied or merged into
        /// the retained curve.
        /// </summary>
        private static void DisposeConsumedParts(IEnumerable<Curve> parts, Curve retainedCurve)
        {
            if (parts == null)
                return;
            foreach (var part in parts)
            {
                if (part == null || ReferenceEquals(part, retainedCurve))
                    continue;
                part.Dispose();
            }
        }

        /// <summary>
        /// A curve counts as usable when it is valid and longer than the tolerance; any exception
        /// while checking gives false.
        /// </summary>
        private static bool IsUsableCurve(Curve curve, double tolerance)
        {
            if (curve == null)
                return false;
            try
            {
                return curve.IsValid && curve.GetLength(tolerance) > tolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses the shorter of the two routes along a closed curve between t1 and t2, then
        /// applies the length limits. For example, with a perimeter of 100 and an arc of 30 between
        /// the parameters, the direct route (30 against 70) is used; with an arc of 80 the 20-long
        /// wrap-around route is used.
        /// </summary>
        private static bool TryEvaluateBoundaryConnector(
            Curve region,
            double t1,
            double t2,
            double totalLen,
            double maxConnLen,
            double segLen,
            out BoundaryConnectorPlan plan)
        {
            plan = BoundaryConnectorPlan.None;

            if (region == null)
                return false;

            double tMin = Math.Min(t1, t2);
            double tMax = Math.Max(t1, t2);
            // ChordLen is the arc length between the two parameters inside the domain, not a
            // straight distance.
            double chordLen = region.GetLength(new Interval(tMin, tMax));
            double longLen = totalLen - chordLen;
            bool useDirect = chordLen <= longLen;
            double len;
            Interval span1;
            Interval span2 = Interval.Unset;
            int spanCount;

            if (useDirect)
            {
                len = chordLen;
                span1 = new Interval(tMin, tMax);
                spanCount = 1;
            }
            else
            {
                // The wrap-around route covers the piece from the larger parameter to the end of
                // the domain and the piece from the domain start to the smaller parameter, and a
                // zero-length piece is dropped so a single span can still describe the route.
                double len1 = Math.Abs(region.Domain.Max - tMax) > 1e-12
                    ? region.GetLength(new Interval(Math.Min(tMax, region.Domain.Max), Math.Max(tMax, region.Domain.Max)))
                    : 0.0;
                // The head piece runs from the domain start to the smaller parameter.
                double len2 = Math.Abs(tMin - region.Domain.Min) > 1e-12
                    ? region.GetLength(new Interval(Math.Min(region.Domain.Min, tMin), Math.Max(region.Domain.Min, tMin)))
                    : 0.0;
                len = len1 + len2;
                span1 = len1 > 0.0
                    ? new Interval(Math.Min(tMax, region.Domain.Max), Math.Max(tMax, region.Domain.Max))
                    : new Interval(Math.Min(region.Domain.Min, tMin), Math.Max(region.Domain.Min, tMin));
                if (len1 > 0.0 && len2 > 0.0)
                {
                    span2 = new Interval(Math.Min(region.Domain.Min, tMin), Math.Max(region.Domain.Min, tMin));
                    spanCount = 2;
                }
                else if (len1 > 0.0 || len2 > 0.0)
                {
                    spanCount = 1;
                }
                else
                {
                    // Both wrap pieces are empty. For example, t1 at the domain start and t2 at
                    // the domain end make the direct arc the full perimeter, and the wrap route
                    // has no length.
                    return false;
                }
            }

            // A bridge must fit the cap and also the larger of five times the segment length and
            // twice the line width. For example, width 0.4, cap 4.0 and a segment of 0.5 allow
            // 2.5, while a segment of 0.1 allows 0.8.
            double allowedLen = Math.Max(
                segLen * 5.0,
                2.0 * (maxConnLen / MaxConnectorFactor));
            if (len > maxConnLen || len > allowedLen)
                return false;

            // T1 and t2 are stored in the caller's order, so the connector can be built from the
            // previous path end toward the next start.
            plan = new BoundaryConnectorPlan(region, t1, t2, useDirect, len, span1, span2, spanCount);
            return true;
        }

        /// <summary>
        /// Builds the connector curve from a plan. The direct route is trimmed between the two
        /// parameters and reversed when FromT is larger, so it runs FromT to ToT. The wrap route
        /// trims the tail and the head, joins them across the seam of the closed curve, and
        /// reverses the result when its start is not at FromT.
        /// </summary>
        private static Curve CreateBoundaryConnector(BoundaryConnectorPlan plan, double tolerance)
        {
            if (!plan.IsValid)
                return null;

            if (plan.UseDirect)
            {
                double tMin = Math.Min(plan.FromT, plan.ToT);
                double tMax = Math.Max(plan.FromT, plan.ToT);
                var datumConnector = plan.BoundaryCurve.Trim(tMin, tMax);
                if (datumConnector != null && plan.FromT > plan.ToT)
                    datumConnector.Reverse();
                return datumConnector;
            }

            Curve part1 = null;
            Curve part2 = null;
            try
            {
                part1 = plan.BoundaryCurve.Trim(Math.Max(plan.FromT, plan.ToT), plan.BoundaryCurve.Domain.Max);
                part2 = plan.BoundaryCurve.Trim(plan.BoundaryCurve.Domain.Min, Math.Min(plan.FromT, plan.ToT));
                if (part1 == null || part2 == null)
                    return null;

                // The two trimmed pieces must join into exactly one curve; any other result is
                // disposed and the connector is rejected.
                var joinedPath = Curve.JoinCurves(new[] { part1, part2 }, tolerance, false);
                if (joinedPath == null || joinedPath.Length != 1)
                {
                    if (joinedPath != null)
                    {
                        foreach (var joined in joinedPath)
                            joined?.Dispose();
                    }
                    return null;
                }

                var result = joinedPath[0];
                if (result.PointAtStart.DistanceTo(plan.BoundaryCurve.PointAt(plan.FromT)) > tolerance)
                    result.Reverse();
                return result;
            }
            finally
            {
                // The trimmed pieces are disposed whatever the outcome; the returned curve is the
                // join result.
                part1?.Dispose();
                part2?.Dispose();
            }
        }

        /// <summary>
        /// Reports whether any candidate span overlaps a recorded span on the same curve instance
        /// by more than the tolerance, measured in parameter units and at least 1e-6. For example,
        /// used [2,5] against candidate [4.5,7] overlaps by 0.5 and conflicts, while a candidate of
        /// [5,7] only touches and does not.
        /// </summary>
        private static bool BoundarySpansConflict(
            List<BoundarySpanUsage> usedSpans,
            Curve boundaryCurve,
            BoundaryConnectorPlan candidatePlan,
            double tolerance)
        {
            if (usedSpans == null || boundaryCurve == null || !candidatePlan.IsValid || candidatePlan.SpanCount == 0)
                return false;

            double overlapTolerance = Math.Max(1e-6, tolerance);
            foreach (var usage in usedSpans)
            {
                if (!ReferenceEquals(usage.BoundaryCurve, boundaryCurve))
                    continue;

                foreach (var usedSpan in usage.Spans)
                {
                    for (int candidateSpanIndex = 0; candidateSpanIndex < candidatePlan.SpanCount; candidateSpanIndex++)
                    {
                        var candidateSpan = candidatePlan.GetSpan(candidateSpanIndex);
                        // The overlap formula assumes increasing intervals, which holds because
                        // every span is built with Min and Max.
                        double overlap = Math.Min(usedSpan.T1, candidateSpan.T1) -
                                         Math.Max(usedSpan.T0, candidateSpan.T0);
                        if (overlap > overlapTolerance)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Appends every span of the plan to the usage entry for its curve, creating the entry on
        /// first use; repeated spans are simply added again.
        /// </summary>
        private static void AddUsedBoundarySpans(
            List<BoundarySpanUsage> usedSpans,
            Curve boundaryCurve,
            BoundaryConnectorPlan connectorPlan)
        {
            if (usedSpans == null || boundaryCurve == null || !connectorPlan.IsValid || connectorPlan.SpanCount == 0)
                return;

            var usage = usedSpans.FirstOrDefault(u => ReferenceEquals(u.BoundaryCurve, boundaryCurve));
            if (usage == null)
            {
                usage = new BoundarySpanUsage(boundaryCurve);
                usedSpans.Add(usage);
            }
            for (int spanIndex = 0; spanIndex < connectorPlan.SpanCount; spanIndex++)
                usage.Spans.Add(connectorPlan.GetSpan(spanIndex));
        }

        /// <summary>
        /// Logs each hit with the absolute dot product of the unit boundary tangent and the stripe
        /// direction, which is near 1 when the boundary runs along the stripe at that point. It
        /// shows "n/a" for a zero tangent and "invalid" when evaluation throws.
        /// </summary>
        private static void LogStripeEvents(
            double stripe,
            IReadOnlyList<IntersectionEventWithCurve> events,
            string stage,
            Vector3d unitDir)
        {
            if (!GlobalDebugger.IsEnabled || events == null)
                return;

            GlobalDebugger.LogLimited(
                "monoinfill_stripe_events",
                $"[monoinfill] Stripe {stripe:F3} {stage} intersections={events.Count}",
                2000);

            for (int i = 0; i < events.Count; i++)
            {
                var eventWithCurve = events[i];
                var ev = eventWithCurve?.Event;
                if (ev == null)
                    continue;

                string tangentDot = "n/a";
                try
                {
                    Vector3d curveTangent = eventWithCurve.Curve.TangentAt(ev.ParameterA);
                    if (curveTangent.Unitize())
                        tangentDot = Math.Abs(curveTangent * unitDir).ToString("F6");
                }
                catch
                {
                    tangentDot = "invalid";
                }

                GlobalDebugger.LogLimited(
                    "monoinfill_stripe_event_detail",
                    $"[monoinfill] Stripe {stripe:F3} {stage}[{i}] lineT={ev.ParameterB:F8} curveT={ev.ParameterA:F8} tangentDot={tangentDot} point={FormatPoint(ev.PointB)}",
                    10000);
            }
        }

        private static string FormatPoint(Point3d point)
        {
            return $"({point.X:F4},{point.Y:F4},{point.Z:F4})";
        }

        /// <summary>
        /// A plain dot product; with a unit direction it gives the signed coordinate of the point
        /// along that direction.
        /// </summary>
        private static double Project(Point3d point, Vector3d direction)
        {
            return point.X * direction.X + point.Y * direction.Y + point.Z * direction.Z;
        }

        /// <summary>
        /// Disposes the Process object after reading its private memory size.
        /// </summary>
        private static long GetPrivateMemoryBytes()
        {
            using (var process = Process.GetCurrentProcess())
                return process.PrivateMemorySize64;
        }
    }
}
