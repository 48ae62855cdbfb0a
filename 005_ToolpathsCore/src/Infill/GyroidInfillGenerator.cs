/*
 * Builds gyroid-style infill toolpaths inside a closed planar outer curve, treating any further
 * region curves as holes. Generate checks the input and makes a local frame whose X axis is the
 * requested direction flattened into the region plane. It moves copies of the regions into local
 * XY, tiles wavy polylines over their bounding box and clips them at every boundary crossing into
 * GyroidSeg pieces. Each piece records which region curve and parameter its two ends touch. The
 * pieces are then either emitted row by row in alternating direction or merged and chained into
 * longer paths through short arcs along that shared boundary, sorted, and moved back to world
 * space. GyroidSeg objects are flipped and normalized in place as they pass through these steps,
 * so the order of those calls matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Toolpaths.Core.Infill
{
    /// <summary>
    /// Generate is the only public entry point, and every helper below works on local XY
    /// coordinates produced by it.
    /// </summary>
    public static class GyroidInfillGenerator
    {
    
        /// <summary>
        /// Scales line width into the connected-mode connector cap. GetBoundaryArc divides that cap
        /// by this value again for its tight limit, and FindNearestEvent uses it to widen the
        /// parameter window of its fallback search.
        /// </summary>
        private const double MaxConnectorFactor = 10.0;
    
        /// <summary>
        /// Converts a fraction of one wave pitch into radians, both for the z phase and for the
        /// sample phase inside one period.
        /// </summary>
        private const double TwoPi = Math.PI * 2.0;

        /// <summary>
        /// regions[0] is the outer boundary and every later entry is tested as a hole by
        /// IsInsideFilledRegion. Bad input gives a Failure result, while input that yields no
        /// surviving geometry gives a success with empty lists. patternZ replaces the plane
        /// origin's Z, and that value only selects the wave phase; the generated curves lie in the
        /// region plane whatever its value.
        /// </summary>
        public static FdmInfillGenerationResult Generate(
            IReadOnlyList<Curve> regions,
            Vector3d direction,
            double lineWidth,
            double minLength,
            double tolerance,
            FdmInfillMode mode,
            Point3d? startPoint = null,
            double? patternZ = null)
        {
            // Normalizes the numeric inputs: a zero line width becomes 0.01, a negative minLength
            // becomes 0, and a zero or negative tolerance becomes 1e-3.
            lineWidth = Math.Max(0.01, lineWidth);
            minLength = Math.Max(0.0, minLength);
            tolerance = tolerance <= 0.0 ? 1e-3 : tolerance;

            // Only the first entry is null-checked here, because the loop below rejects any null
            // or open curve among the rest.
            if (regions == null || regions.Count == 0 || regions[0] == null)
                return FdmInfillGenerationResult.Failure("Region curve(s) must not be null or empty.");

            GlobalDebugger.Log($"[infill] [gyroid] Generate called with {regions.Count} regions; mode={mode}; lineWidth={lineWidth:F4}; minLength={minLength:F4}; tol={tolerance:F6}");

            var outer = regions[0];
            // Every region must be closed, because the midpoint containment tests and the
            // wrap-around boundary arcs both depend on it.
            foreach (var _r in regions)
            {
                if (_r == null || !_r.IsClosed)
                    return FdmInfillGenerationResult.Failure("All region curves must be closed.");
            }

            // Only the outer curve supplies the plane; its ZAxis is later used to flatten the
            // direction and its origin anchors the local frame.
            if (!outer.TryGetPlane(out Plane plane))
                return FdmInfillGenerationResult.Failure("Outer region must be planar.");

            // zValue feeds only the phase computation in GenerateGyroidLines; the lines themselves
            // are built at local z = 0.
            var zValue = patternZ ?? plane.Origin.Z;
            GlobalDebugger.Log($"[infill] [gyroid] Derived patternZ={zValue:F3}; planeOrigin={plane.Origin}");

            // Project direction into plane
            var normal = plane.ZAxis;
            // proj is the component of direction along the normal, so subtracting proj * normal
            // leaves the in-plane part. Example: direction (1,0,1) with normal (0,0,1) gives proj
            // 1 and an in-plane direction of (1,0,0).
            var proj = direction * normal;
            direction -= proj * normal;
            // A direction parallel to the normal collapses to a tiny vector here. For example
            // (0,0,2) against normal (0,0,1) becomes zero and is rejected.
            if (direction.IsTiny() || !direction.IsValid)
                return FdmInfillGenerationResult.Failure("Direction vector is invalid or perpendicular to the plane.");
            direction.Unitize();
            GlobalDebugger.Log($"[infill] [gyroid] Direction projected+unitized={direction}");

            // Y is X crossed with the plane normal. Example: X (1,0,0) with normal (0,0,1) gives Y
            // (0,-1,0), so the local frame's Z points opposite the region normal.
            Vector3d X = direction;
            Vector3d Y = Vector3d.CrossProduct(X, normal);
            Y.Unitize();

            // The infill plane shares the region plane's origin. toLocal maps it onto WorldXY so
            // the pattern can be generated axis-aligned, and toWorld is the reverse mapping used
            // at the end.
            Plane infillPlane = new Plane(plane.Origin, X, Y);
            Transform toLocal = Transform.PlaneToPlane(infillPlane, Plane.WorldXY);
            Transform toWorld = Transform.PlaneToPlane(Plane.WorldXY, infillPlane);

            // Each region is duplicated before transforming, so the caller's curves are left where
            // they are. Nulls were already rejected above, so the outer curve normally stays at
            // index 0.
            var localRegions = regions
                .Where(r => r != null)
                .Select(r =>
                {
                    var tr = r.DuplicateCurve();
                    tr?.Transform(toLocal);
                    return tr;
                })
                .Where(c => c != null)
                .ToList();

            if (localRegions.Count == 0)
                return FdmInfillGenerationResult.Failure("Failed to transform region curves.");

            // The union of all local region boxes sets how far the wave grid must extend; only its
            // Min and Max are read.
            var bbox = BoundingBox.Empty;
            foreach (var r in localRegions) { if (r == null) continue; bbox.Union(r.GetBoundingBox(true)); }
            GlobalDebugger.Log($"[infill] [gyroid] Local bbox min={bbox.Min} max={bbox.Max}");

            // Produces the unclipped wavy lines covering the box plus a margin; each line's list
            // index later becomes its SourceLineIndex.
            var rawLines = GenerateGyroidLines(bbox, zValue, lineWidth);
            rawLines = rawLines.Where(c => c != null).ToList();
            GlobalDebugger.Log($"[infill] [gyroid] Raw lines generated={rawLines.Count}");
            // An empty pattern counts as success with no paths rather than as a failure.
            if (rawLines.Count == 0)
                return FdmInfillGenerationResult.CreateSuccess(Array.Empty<Curve>(), Array.Empty<Curve>());

            // Splits the raw lines at region crossings and keeps only the pieces lying inside the
            // outer curve and outside every hole.
            var segments = ClipCurvesToRegions(rawLines, localRegions, plane, tolerance, minLength);
            GlobalDebugger.Log($"[infill] [gyroid] Clipped segments={segments.Count}");
            if (segments.Count == 0)
                return FdmInfillGenerationResult.CreateSuccess(Array.Empty<Curve>(), Array.Empty<Curve>());

            // Boundaries are duplicates of the clipped pieces taken before either mode reverses or
            // merges the segment curves, so they keep the clip-time orientation.
            var boundaries = segments
                .Where(s => s?.Curve != null)
                .Select(s => s.Curve.DuplicateCurve())
                .Where(c => c != null)
                .ToList();

            var outputPaths = new List<Curve>();

            // Connected mode links pieces across neighbouring stripes through boundary arcs; the
            // other mode emits each clipped piece as its own path.
            if (mode == FdmInfillMode.GyroidConnected)
            {
                // Example: a lineWidth of 0.4 gives 4.0 here, but BuildConnectedPaths then takes
                // the minimum with 4 × lineWidth, so the effective limit is 1.6.
                var maxConnLocal = MaxConnectorFactor * lineWidth;
                outputPaths = BuildConnectedPaths(segments, tolerance, maxConnLocal, lineWidth, minLength);
                GlobalDebugger.Log($"[infill] [gyroid] Connected output path count={outputPaths.Count}");
            }
            else
            {
                // Each source wave line forms one row, and the rows are visited in the order the
                // generator produced them.
                var sourceRows = segments
                    .GroupBy(s => s.SourceLineIndex)
                    .OrderBy(g => g.Key)
                    .ToList();

                // row counts only the rows actually present, so the alternation stays regular even
                // when whole raw lines were clipped away and their indexes are missing.
                var row = 0;
                foreach (var g in sourceRows)
                {
                    GlobalDebugger.LogLimited(
                        "infill_gyro_rows",
                        $"[infill] [gyroid] Row={row} sourceLine={g.Key} segments={g.Count()}",
                        limit: 5000);

                    // Pieces in a row are ordered by SpanMin along their dominant axis. These
                    // segments are not normalized in this branch, so SpanMin is simply the smaller
                    // endpoint coordinate whatever the curve's direction.
                    var ordered = g.OrderBy(s => s.SpanMin).ToList();
                    var flip = row % 2 == 1;  // boustrophedon: first row stays, then flip every other row
                    foreach (var seg in ordered)
                    {
                        // curve is the same object as seg.Curve, so Reverse mutates the segment's
                        // curve in place; the boundaries list was duplicated earlier and is
                        // unaffected.
                        var curve = seg.Curve;
                        if (flip)
                            curve.Reverse();

                        // Drop any remaining tiny pieces here
                        if (curve.GetLength() >= minLength)
                            outputPaths.Add(curve);
                    }
                    // Trimmed pieces keep their raw line's direction, so reversing every odd row
                    // makes neighbouring rows run opposite ways.
                    row++;
                }
            }

            // --- SORT FINAL PATHS ---
            if (outputPaths.Count > 1)
            {
                // Paths that are null, invalid or no longer than tolerance are kept out of the
                // sort. If the sort succeeds they vanish from the output, because outputPaths is
                // then rebuilt from sortable alone.
                var sortable = outputPaths.Where(c => c != null && c.IsValid && c.GetLength(tolerance) > tolerance).ToList();
                if (sortable.Count != outputPaths.Count)
                {
                    GlobalDebugger.LogLimited(
                        "infill_gyro_output_filter",
                        $"[infill] [gyroid] Output sorting skipped {outputPaths.Count - sortable.Count} invalid/short paths.",
                        limit: 1000);
                }

                if (sortable.Count > 1)
                {
                    // Curve flipping is turned off so the alternating or connector-chosen
                    // directions survive. One nearest-neighbour start is requested per curve,
                    // within a 0.7 second budget.
                    var sorted = CurveSorter.SortCurves(
                        sortable,
                        allow_flip_curves: false,
                        num_nn_starts: sortable.Count,
                        optimization_time_seconds: 0.7,
                        component: null,
                        backend: CurveSortBackend.AdvancedTsp);

                    // The result is mapped back through OriginalIndex. If the sorter returns a
                    // different count, the unsorted list, including any filtered paths, is kept as
                    // it is.
                    if (sorted.Length == sortable.Count)
                        outputPaths = sorted.Select(s => sortable[s.OriginalIndex]).ToList();
                }
            }

            // Paths are transformed in place, back from the local frame into the region plane.
            for (int i = 0; i < outputPaths.Count; i++)
                if (outputPaths[i] == null) continue;
                else outputPaths[i].Transform(toWorld);
            // The boundary copies are moved back separately, since they are independent of the
            // path curves.
            for (int i = 0; i < boundaries.Count; i++)
                boundaries[i]?.Transform(toWorld);

            GlobalDebugger.Log($"[infill] [gyroid] Final output path count={outputPaths.Count}");
            return FdmInfillGenerationResult.CreateSuccess(outputPaths, boundaries);
        }

        /// <summary>
        /// Approximates a gyroid slice at height z as a family of wavy degree-1 curves in local XY
        /// at z = 0. The z phase picks one of two families: lines running along Y with X offsets,
        /// or lines running along X with Y offsets. Neighbouring lines alternate between two
        /// mirrored wave shapes, and the grid is anchored to multiples of the pitch so it does not
        /// depend on where the box starts.
        /// </summary>
        private static List<Curve> GenerateGyroidLines(BoundingBox bbox, double z, double lineDistance)
        {
            var curves = new List<Curve>();

            // The wave pitch is 2.41 × the line spacing, so a lineWidth of 0.4 gives a pitch of
            // 0.964.
            double distance = lineDistance * 2.41;
            // Samples per period are the larger of 24 and ceil(pitch / 0.35), then capped at 128.
            // With a pitch of 0.964, ceil(2.75) = 3 gives 24 samples and a step of about 0.0402;
            // the cap applies only once the pitch exceeds 44.8.
            int pointLength = (int)Math.Max(24, Math.Ceiling(distance / 0.35));
            pointLength = Math.Min(pointLength, 128); // safety cap
            double step = distance / pointLength;
            // z is wrapped into an angle over one pitch, so z = pitch / 4 gives π/2 and z = pitch
            // repeats z = 0.
            double zRads = (TwoPi * z) / distance;
            double cosA = Math.Cos(zRads);
            double sinA = Math.Sin(zRads);
            // The lines run along Y when zRads lies within π/4 of a multiple of π. For example z =
            // 0 gives sin 0 and cos 1, so the lines are vertical, while z = pitch / 4 gives sin 1
            // and cos 0, so they are horizontal.
            bool vertical = Math.Abs(sinA) <= Math.Abs(cosA);
            GlobalDebugger.Log($"[infill] [gyroid] GenerateGyroidLines pitch={distance:F4} step={step:F4} zRads={zRads:F4} vertical={vertical}");

            if (vertical)
            {
                // A negative cosine shifts the sampled phase by π, and a further π is always added
                // through shift.
                double pMoveY = cosA < 0.0 ? Math.PI : 0.0;
                var shift = pMoveY + Math.PI;

                var wave1 = new List<double>();
                var wave2 = new List<double>();

                // One period of offsets is sampled at step spacing. The later tiling uses
                // wave1.Count rather than pointLength, so the sample count is whatever this
                // floating-point loop produces.
                for (double phase = 0.0; phase < distance; phase += step)
                {
                    var arg = TwoPi * phase / distance;

                    var m1 = cosA;
                    // top2 adds π inside the cosine, which negates top1, so wave2 is the mirror of
                    // wave1 used by every other line.
                    var sin1 = Math.Sin(arg + shift);
                    var top1 = sinA * Math.Cos(arg + shift);
                    var top2 = sinA * Math.Cos(arg + shift + Math.PI);
                    // Because this branch requires |cosA| ≥ |sinA|, |cosA| is at least about
                    // 0.707, so bottom1 stays at or above that value.
                    var bottom1 = Math.Sqrt((m1 * m1) + (sin1 * sin1));

                    // Clamp keeps each ratio within [-1, 1] so rounding cannot push Asin to NaN.
                    // The sum of the two arcsines lies within [-π, π].
                    var v1 = bottom1 != 0.0 ? Math.Asin(Clamp(top1 / bottom1)) + Math.Asin(Clamp(sin1 / bottom1)) : 0.0;
                    var v2 = bottom1 != 0.0 ? Math.Asin(Clamp(top2 / bottom1)) + Math.Asin(Clamp(sin1 / bottom1)) : 0.0;
                    // Maps v from [-π, π] to an offset between -1.5 and 0.5 pitches; v = π/2 gives
                    // 0 and v = -π/2 gives -1 pitch. The offset is halved again when the points
                    // are placed.
                    var h1 = (v1 - (Math.PI / 2.0)) / Math.PI * distance;
                    var h2 = (v2 - (Math.PI / 2.0)) / Math.PI * distance;
                    wave1.Add(h1);
                    wave2.Add(h2);
                }
                // l is the true number of samples per period, and each pitch tile below appends
                // exactly that many points.
                var l = wave1.Count;
                // The X range starts 2.25 pitches before the pitch multiple at or below
                // bbox.Min.X. Example: a min X of 3 with a pitch of 0.964 gives floor(3.11) = 3,
                // so left = 0.75 × 0.964 ≈ 0.723; right reaches half a pitch beyond the box.
                var left = (Math.Floor(bbox.Min.X / distance) - 2.25) * distance;
                var right = bbox.Max.X + (distance / 2.0);
                // The Y range starts one pitch below the lower pitch multiple and ends one pitch
                // above the box, so each line fully crosses the region.
                var bottom = (Math.Floor(bbox.Min.Y / distance) - 1) * distance;
                var top = bbox.Max.Y + distance;
                var l2 = 0;
                var n = 0;
                // Each x step of half a pitch makes one line, and l2 alternates which mirrored
                // wave that line uses.
                for (var x = left; x <= right; x += distance / 2.0)
                {
                    var pts = new Polyline();
                    // Tiles abut: the last sample of one tile sits at y + (l - 1) × step, and the
                    // next tile starts at y + pitch, so the polyline continues without a jump.
                    for (var y = bottom; y <= top; y += distance)
                    {
                        for (var s = 0; s < l; s++)
                        {
                            var dy = y + (s * step);
                            var dx = ((l2 & 1) != 0 ? wave1[s] : wave2[s]) / 2.0;
                            // A full pitch is added to x on top of the grid position and the
                            // halved wave offset.
                            pts.Add(x + dx + distance, dy, 0);
                        }
                    }

                    // ToNurbsCurve turns the polyline into a degree-1 curve through the samples; a
                    // line needs at least two points.
                    if (pts.Count > 1)
                    {
                        var curve = pts.ToNurbsCurve();
                        curves.Add(curve);
                    }

                    l2 += 1;
                    n += 1;
                }
            }
            else
            {
                // The horizontal family mirrors the vertical one with the axes swapped: the phase
                // shift depends on the sign of sinA, and no extra π is added.
                var pMoveY = sinA < 0.0 ? Math.PI : 0.0;

                var wave1 = new List<double>();
                var wave2 = new List<double>();

                for (double phase = 0.0; phase < distance; phase += step)
                {
                    var arg = TwoPi * phase / distance;
                    // Here |sinA| > |cosA|, so cos2 has magnitude above about 0.707 and bottom2
                    // cannot reach zero.
                    var cos2 = sinA;
                    var sin3 = Math.Cos(arg + pMoveY);
                    // top3 and top4 differ by π inside the sine, so they are negatives of each
                    // other and give the two mirrored waves.
                    var top3 = cosA * Math.Sin(arg + pMoveY + Math.PI);
                    var top4 = cosA * Math.Sin(arg + pMoveY);
                    var bottom2 = Math.Sqrt((cos2 * cos2) + (sin3 * sin3));

                    // The same two-arcsine construction as the vertical branch, with clamped
                    // ratios so Asin stays defined.
                    var v1 = bottom2 != 0.0 ? Math.Asin(Clamp(top3 / bottom2)) + Math.Asin(Clamp(sin3 / bottom2)) : 0.0;
                    var v2 = bottom2 != 0.0 ? Math.Asin(Clamp(top4 / bottom2)) + Math.Asin(Clamp(sin3 / bottom2)) : 0.0;

                    // principal values go from -Pi to Pi, there are 2 half-waves on this Pi
                    // we want to converto to <0, 2> * distance of waves
                    var h1 = (v1 + (Math.PI / 2.0)) / Math.PI * distance;
                    var h2 = (v2 + (Math.PI / 2.0)) / Math.PI * distance;
                    wave1.Add(h1);
                    wave2.Add(h2);
                }

                // The Y range starts one pitch below the lower pitch multiple and ends half a
                // pitch past the box, with lines spaced half a pitch apart.
                var l = wave1.Count;
                var n = 0;
                var l2 = 0;
                var bottom = (Math.Floor(bbox.Min.Y / distance) - 1) * distance;
                var top = bbox.Max.Y + (distance / 2.0);
                // The X range starts one pitch below the lower pitch multiple and ends one pitch
                // past the box; unlike the vertical branch, no extra pitch is added to the point
                // coordinates.
                var left = (Math.Floor(bbox.Min.X / distance) - 1) * distance;
                var right = bbox.Max.X + distance;
                for (var y = bottom; y <= top; y += distance / 2.0)
                {
                    var pts = new Polyline();
                    for (var x = left; x <= right; x += distance)
                    {
                        for (var s = 0; s < l; s++)
                        {
                            var dx = x + (s * step);
                            var dy = ((l2 & 1) != 0 ? wave1[s] : wave2[s]) / 2.0;
                            // The Y offset is halved and added to the line's base height, so every
                            // line oscillates around its own y.
                            pts.Add(dx, y + dy, 0);
                        }
                    }

                    if (pts.Count > 1)
                    {
                        var curve = pts.ToNurbsCurve();
                        curves.Add(curve);
                    }

                    // l2 parity flips per line, so adjacent horizontal lines take wave1 and wave2
                    // in turn.
                    l2 += 1;
                    n += 1;
                }
            }

            return curves;
        }

        /// <summary>
        /// Every raw line is intersected with each region, cut at the crossing parameters, and the
        /// pieces between consecutive cuts are tested for lying inside the filled area. Each kept
        /// piece records its raw-line index and the region curve and parameter at each end, for
        /// connector building. Pieces of one raw line keep that line's direction.
        /// </summary>
        private static List<GyroidSeg> ClipCurvesToRegions(List<Curve> rawLines, List<Curve> regions, Plane plane, double tolerance, double minLength)
        {
            var segments = new List<GyroidSeg>();
            if (rawLines == null || regions == null || regions.Count == 0) return segments;
            var outer = regions[0];
            if (outer == null) return segments;

            // IMPORTANT: Gyroid raw lines are generated in local XY space (see GenerateGyroidLines). So boundary clipping must also happen
            // in local XY space; otherwise Contains(point, plane) is evaluated in world coordinates, where local infill lines often lie far away
            // and everything gets rejected as "outside".
            var containmentPlane = Plane.WorldXY;

            for (int g = 0; g < rawLines.Count; g++)
            {
                var rawLine = rawLines[g];
                if (rawLine == null) continue;
                // The raw-line index becomes the stripe key. Rows, stripes and union-find
                // neighbours are all derived from it.
                int sourceLineIndex = g;

                var lineEvents = new List<IntersectionEventWithCurve>();
                foreach (var region in regions)
                {
                    if (region == null) continue;
                    // The region is curve A and the raw line is curve B. So ParameterB locates the
                    // cut on the raw line and ParameterA locates the same point on the boundary,
                    // which is the value connectors later trim along.
                    var ix = Intersection.CurveCurve(region, rawLine, tolerance, 0.0);
                    if (ix == null) continue;
                    foreach (var ev in ix)
                    {
                        if (ev == null) continue;
                        // Storing the region with its event lets connectors check that both ends
                        // of a gap touch the same boundary curve.
                        lineEvents.Add(new IntersectionEventWithCurve(ev, region));
                    }
                }
                // Events from all regions are merged into one order along the raw line, and
                // coincident hits are collapsed so they cannot create zero-length or duplicated
                // cuts.
                var sortedLineEvents = FilterDuplicateEvents(lineEvents.Where(e => e?.Event != null).OrderBy(e => e.Event.ParameterB).ToList(), tolerance);
                GlobalDebugger.LogLimited(
                    "infill_gyro_clip_line",
                    $"[infill] [gyroid] Clip line={g} rawEvents={lineEvents.Count} filteredEvents={sortedLineEvents.Count}",
                    limit: 20000);

                // The domain ends are added so the stretches before the first crossing and after
                // the last one are also tested; only strictly interior event parameters are added.
                var parameters = new List<double> { rawLine.Domain.Min, rawLine.Domain.Max };
                foreach (var ev in sortedLineEvents)
                {
                    if (ev?.Event == null) continue;
                    var t = ev.Event.ParameterB;
                    if (t > rawLine.Domain.Min && t < rawLine.Domain.Max)
                        parameters.Add(t);
                }
                // Sorting and then collapsing values within 1e-8 keeps an event that falls on a
                // domain end from producing an empty interval.
                parameters.Sort();
                parameters = DeduplicateParameters(parameters);

                int kept = 0;
                int rejectOutside = 0;
                int rejectShort = 0;
                int rejectValidation = 0;

                // Every consecutive parameter pair bounds one candidate piece. Inside or outside
                // is decided by the midpoint test rather than by counting crossings, so tangent or
                // dropped hits cannot invert the parity.
                for (int i = 0; i < parameters.Count - 1; i++)
                {
                    double t1 = parameters[i];
                    double t2 = parameters[i + 1];
                    // Intervals shorter than 1e-8 in parameter are skipped, since they would trim
                    // to nothing.
                    if (Math.Abs(t2 - t1) < 1e-8) continue;

                    double tMid = 0.5 * (t1 + t2);
                    Point3d midPt = rawLine.PointAt(tMid);

                    if (!IsInsideFilledRegion(midPt, outer, regions, containmentPlane, tolerance))
                    {
                        rejectOutside++;
                        continue;
                    }

                    // Trim with t1 < t2 keeps the raw line's direction, so all pieces from one
                    // line run the same way.
                    var curve = rawLine.Trim(t1, t2);
                    // Pieces shorter than minLength are dropped before the costlier validation;
                    // with minLength 0.5, a 0.3-long piece is discarded.
                    if (curve == null || curve.GetLength() < minLength)
                    {
                        rejectShort++;
                        continue;
                    }

                    // The extra five-point check catches pieces whose midpoint is inside but whose
                    // body leaves the filled area, for example where a crossing was collapsed as a
                    // duplicate.
                    if (!IsCurveInsideFilledRegion(curve, outer, regions, containmentPlane, tolerance))
                    {
                        rejectValidation++;
                        continue;
                    }

                    // Interior cuts match an event exactly. Pieces ending at a raw-line domain end
                    // usually find no event, which leaves the boundary curve null and its
                    // parameter NaN, so no connector can start or end there.
                    var startEvent = FindNearestEvent(sortedLineEvents, t1, tolerance);
                    var endEvent = FindNearestEvent(sortedLineEvents, t2, tolerance);

                    var bbox = curve.GetBoundingBox(true);
                    // The dominant extent of the piece's bounding box decides whether SpanMin and
                    // SpanMax read X or Y. A piece 2 wide in X and 0.3 tall in Y runs along X.
                    var runsAlongX = (bbox.Max.X - bbox.Min.X) >= (bbox.Max.Y - bbox.Min.Y);

                    segments.Add(new GyroidSeg
                    {
                        Curve = curve,
                        SourceLineIndex = sourceLineIndex,
                        StartBoundaryCurve = startEvent?.Curve,
                        EndBoundaryCurve = endEvent?.Curve,
                        StartBoundaryT = startEvent?.Event?.ParameterA ?? double.NaN,
                        EndBoundaryT = endEvent?.Event?.ParameterA ?? double.NaN,
                        RunsAlongX = runsAlongX
                    });
                    kept++;
                }
                GlobalDebugger.LogLimited(
                    "infill_gyro_clip_line_summary",
                    $"[infill] [gyroid] Clip line={g} kept={kept} rejectOutside={rejectOutside} rejectShort={rejectShort} rejectValidation={rejectValidation}",
                    limit: 20000);
            }

            return segments;
        }

        /// <summary>
        /// Works in three stages. First, pieces in the same stripe that a short boundary arc can
        /// link are merged. Second, union-find groups the stripes' pieces into islands by span
        /// overlap between consecutive stripes. Third, each island is walked stripe by stripe to
        /// form chains whose consecutive pieces are joined by boundary arcs, and a path is broken
        /// wherever no arc fits.
        /// </summary>
        private static List<Curve> BuildConnectedPaths(List<GyroidSeg> segs, double tolerance, double maxConnectorLength, double lineWidth, double minLength)
        {
            var output = new List<Curve>();
            if (segs == null || segs.Count == 0) return output;

            // The connector limit is the smaller of the caller's cap and 4 × line width. With
            // lineWidth 0.4 and a cap of 4.0, the limit is 1.6.
            double connectorLimit = Math.Min(maxConnectorLength, 4.0 * Math.Max(0.01, lineWidth));
            var mergedSegs = MergeSegmentsWithinStripe(segs, tolerance, connectorLimit, minLength);
            if (mergedSegs.Count == 0) return output;

            // Merged curves are normalized again, since a joined curve may run toward decreasing
            // span coordinate. Each stripe's list is then ordered by SpanMin.
            var stripes = mergedSegs
                .Where(s => s?.Curve != null)
                .Select(s =>
                {
                    s.Normalize();
                    return s;
                })
                .GroupBy(s => s.SourceLineIndex)
                .OrderBy(g => g.Key)
                .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SpanMin).ToList());

            // Only stripes that still have pieces appear, so the neighbour compared below is the
            // previous present key, not necessarily key minus one.
            var stripeKeys = stripes.Keys.OrderBy(k => k).ToList();
            if (stripeKeys.Count == 0) return output;
            GlobalDebugger.Log($"[infill] [gyroid] BuildConnectedPaths stripes={stripeKeys.Count} segs={mergedSegs.Count} (raw={segs.Count})");

            // Build a chain per stripe, using stripe-to-stripe topology to link pieces.
            var unionFind = new UnionFind();
            // Holds each segment's component id; after a stripe is processed, its entries are
            // replaced by the current union-find root.
            var segToComponent = new Dictionary<GyroidSeg, int>();
            int nextId = 0;
            for (int i = 0; i < stripeKeys.Count; i++)
            {
                var stripeIdx = stripeKeys[i];
                var stripeSegs = stripes[stripeIdx];
                GlobalDebugger.LogLimited(
                    "infill_gyro_connected_stripe",
                    $"[infill] [gyroid] Connected stripe={stripeIdx} segCount={stripeSegs.Count}",
                    limit: 10000);
                // Pieces of the first stripe each start their own component, since there is no
                // earlier stripe to link them to.
                if (i == 0)
                {
                    foreach (var s in stripeSegs)
                    {
                        segToComponent[s] = nextId;
                        // Find registers the new id in the parent map as its own root.
                        unionFind.Find(nextId);
                        nextId++;
                    }
                    continue;
                }

                int prevStripeIdx = stripeKeys[i - 1];
                var prevStripeSegs = stripes[prevStripeIdx];

                // Pieces of the current stripe get fresh ids first, so unions below can attach
                // them to earlier components.
                var currComponents = new Dictionary<GyroidSeg, int>();
                foreach (var s in stripeSegs)
                {
                    int id = nextId++;
                    currComponents[s] = id;
                    unionFind.Find(id);
                }

                var verticalCandidates = new Dictionary<GyroidSeg, List<GyroidSeg>>();
                foreach (var prev in prevStripeSegs)
                {
                    verticalCandidates[prev] = new List<GyroidSeg>();
                }

                foreach (var curr in stripeSegs)
                {
                    foreach (var prev in prevStripeSegs)
                    {
                        // Span intervals count as overlapping when they intersect or just touch.
                        // For example [0,5] and [5,8] are linked, while [0,5] and [6,8] are not.
                        if (curr.SpanMax < prev.SpanMin || prev.SpanMax < curr.SpanMin)
                            continue;

                        verticalCandidates[prev].Add(curr);
                    }
                }

                foreach (var prev in prevStripeSegs)
                {
                    var candidates = verticalCandidates[prev];
                    if (candidates.Count == 0) continue;

                    int prevCompId = unionFind.Find(segToComponent[prev]);
                    // A single overlapping piece is always joined to the previous piece's
                    // component. With several, only the one with the largest overlap is joined, so
                    // each previous piece links to at most one current piece, though a current
                    // piece may absorb several previous ones.
                    if (candidates.Count == 1)
                    {
                        unionFind.Union(currComponents[candidates[0]], prevCompId);
                    }
                    else
                    {
                        GyroidSeg best = null;
                        double bestOverlap = double.NegativeInfinity;
                        foreach (var c in candidates)
                        {
                            // Example: prev [0,10] with candidates [2,4] (overlap 2) and [3,12]
                            // (overlap 7) selects [3,12].
                            double overlap = Math.Min(prev.SpanMax, c.SpanMax) - Math.Max(prev.SpanMin, c.SpanMin);
                            if (overlap > bestOverlap)
                            {
                                bestOverlap = overlap;
                                best = c;
                            }
                        }
                        if (best != null)
                        {
                            unionFind.Union(currComponents[best], prevCompId);
                        }
                    }
                }

                foreach (var s in stripeSegs)
                {
                    // Storing the root lets the next stripe's Find on a previous segment land on
                    // the merged component directly.
                    segToComponent[s] = unionFind.Find(currComponents[s]);
                }
            }

            // Grouping by a fresh Find places every segment under its final root, even if its
            // stored id predates later unions.
            var componentChains = segToComponent
                .GroupBy(kv => unionFind.Find(kv.Value))
                .ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());
            GlobalDebugger.Log($"[infill] [gyroid] Connected islands={componentChains.Count}");

            foreach (var componentEntry in componentChains)
            {
                var componentSegs = componentEntry.Value;
                // The byStripe lists are new lists built for this island, so removing chosen
                // pieces below does not touch the stripes dictionary.
                var byStripe = componentSegs
                    .GroupBy(s => s.SourceLineIndex)
                    .OrderBy(g => g.Key)
                    .ToDictionary(g => g.Key, g => g.OrderBy(s => s.SpanMin).ToList());

                int chainIdx = 0;
                // Each pass takes at most one piece from every non-empty stripe in ascending
                // stripe order. An island therefore yields as many chains as its most crowded
                // stripe has pieces.
                while (byStripe.Any(b => b.Value.Count > 0))
                {
                    var chain = new List<GyroidSeg>();
                    GyroidSeg current = null;

                    foreach (var stripeIdx in byStripe.Keys.OrderBy(k => k))
                    {
                        var candidates = byStripe[stripeIdx];
                        if (candidates.Count == 0) continue;

                        // Without a previous piece, the piece with the lowest SpanMin is taken.
                        // Otherwise the candidate with the shortest feasible connector wins, then
                        // the largest span overlap when no connector works. A lone candidate is
                        // taken even when unreachable, and the path then breaks there.
                        GyroidSeg selected = candidates[0];
                        if (current != null)
                        {
                            double bestConnector = double.PositiveInfinity;
                            GyroidSeg bestCandidate = null;
                            foreach (GyroidSeg cand in candidates)
                            {
                                // The connector length is the shorter of the two orientations, or
                                // positive infinity when neither fits the limits.
                                double connectorLen = GetBestConnectorLength(current, cand, tolerance, connectorLimit, minLength);
                                if (connectorLen < bestConnector)
                                {
                                    bestConnector = connectorLen;
                                    bestCandidate = cand;
                                }
                            }

                            if (bestCandidate != null && !double.IsInfinity(bestConnector))
                            {
                                selected = bestCandidate;
                            }
                            else if (candidates.Count > 1)
                            {
                                double currA = current.SpanMin, currB = current.SpanMax;
                                double bestOverlap = double.NegativeInfinity;
                                foreach (var c in candidates)
                                {
                                    double overlap = Math.Min(currB, c.SpanMax) - Math.Max(currA, c.SpanMin);
                                    if (overlap > bestOverlap)
                                    {
                                        bestOverlap = overlap;
                                        selected = c;
                                    }
                                }
                            }
                        }

                        chain.Add(selected);
                        // Removing the chosen piece keeps it from being reused in a later pass
                        // over the same island.
                        candidates.Remove(selected);
                        current = selected;
                    }

                    if (chain.Count == 0) break;
                    chainIdx += 1;
                    GlobalDebugger.LogLimited(
                        "infill_gyro_connected_chain",
                        $"[infill] [gyroid] Island={componentEntry.Key} chainLen={chain.Count} chainIdx={chainIdx}",
                        limit: 10000);

                    var pathParts = new List<Curve>();
                    // first is reassigned to the previously appended piece, so each connector
                    // starts at the current tail of the path.
                    var first = chain[0];
                    if (first?.Curve == null) continue;
                    pathParts.Add(first.Curve);
                    for (int i = 1; i < chain.Count; i++)
                    {
                        var next = chain[i];
                        if (next?.Curve == null)
                        {
                            GlobalDebugger.LogLimited(
                                "infill_gyro_connected_skip_next",
                                $"[infill] [gyroid] Skipping null next curve at chain index {i}",
                                limit: 5000);
                            continue;
                        }

                        // Both orientations of the next piece are tried. The reversed one is
                        // chosen only when it is shorter by more than 1e-9, so ties keep the
                        // forward orientation.
                        var connForward = TryGetConnector(first, next, useNextReversed: false, tolerance, connectorLimit, minLength, out var forwardFailReason);
                        var connReversed = TryGetConnector(first, next, useNextReversed: true, tolerance, connectorLimit, minLength, out var reversedFailReason);
                        Curve connector = null;
                        string chosenFailReason = null;
                        bool reorientedNext = false;
                        if (connForward != null && connReversed != null)
                        {
                            var lenForward = connForward.GetLength();
                            var lenReversed = connReversed.GetLength();
                            if ((lenReversed + 1e-9) < lenForward)
                            {
                                connector = connReversed;
                                reorientedNext = true;
                            }
                            else
                            {
                                connector = connForward;
                            }
                        }
                        else if (connForward != null)
                        {
                            connector = connForward;
                        }
                        else if (connReversed != null)
                        {
                            connector = connReversed;
                            reorientedNext = true;
                        }
                        else
                        {
                            chosenFailReason = "forward=" + forwardFailReason + "; reversed=" + reversedFailReason;
                        }

                        if (reorientedNext)
                        {
                            // The connector ends where next's end boundary lies. Flipping reverses
                            // next's curve and swaps its boundary data, so that point becomes its
                            // start and the appended curve continues from the connector.
                            next.Flip();
                        }

                        // Without a connector, the parts gathered so far become a finished path
                        // and next starts a new one.
                        if (connector == null)
                        {
                            GlobalDebugger.LogLimited(
                                "infill_gyro_conn_fail",
                                $"[infill] [gyroid] Connector failed stripe {first.SourceLineIndex}->{next.SourceLineIndex}; reason={chosenFailReason}; currEndT={first.EndBoundaryT:F6}; nextStartT={next.StartBoundaryT:F6}",
                                limit: 20000);
                            if (pathParts.Count > 0)
                                AddJoinedPathOrParts(output, pathParts, tolerance, "connector-break");
                            pathParts = new List<Curve> { next.Curve };
                            first = next;
                            continue;
                        }

                        GlobalDebugger.LogLimited(
                            "infill_gyro_conn_ok",
                            $"[infill] [gyroid] Connector OK stripe {first.SourceLineIndex}->{next.SourceLineIndex}; connLen={connector.GetLength():F4}",
                            limit: 20000);
                        // The connector is appended before the next curve, so the parts list
                        // alternates piece, arc, piece in travel order.
                        pathParts.Add(connector);
                        pathParts.Add(next.Curve);
                        first = next;
                    }

                    if (pathParts.Count > 0)
                        AddJoinedPathOrParts(output, pathParts, tolerance, "chain-end");
                }
            }

            return output;
        }

        /// <summary>
        /// Turns one chain's parts into output. It prefers a single joined curve; otherwise every
        /// part that passes IsUsableCurve is added on its own and the rest are dropped.
        /// </summary>
        private static void AddJoinedPathOrParts(List<Curve> output, List<Curve> parts, double tolerance, string context)
        {
            if (output == null || parts == null || parts.Count == 0) return;

            if (TryCreateUsableJoinedPath(parts, tolerance, out Curve joinedPath, out string method))
            {
                output.Add(joinedPath);
                GlobalDebugger.LogLimited(
                    "infill_gyro_join_output",
                    $"[infill] [gyroid] Joined path context={context} parts={parts.Count} method={method} len={joinedPath.GetLength():F4}",
                    limit: 1000);
                return;
            }

            int added = 0;
            foreach (var part in parts)
            {
                if (TryAddUsableCurve(part, output, tolerance))
                {
                    added++;
                }
            }
            GlobalDebugger.LogLimited(
                "infill_gyro_join_fallback_parts",
                $"[infill] [gyroid] Joined path fallback context={context} parts={parts.Count} addedParts={added}",
                limit: 1000);
        }

        /// <summary>
        /// A single part is returned as-is without copying. Several parts go through JoinCurves
        /// with direction preservation off, which lets Rhino reverse pieces to join them; the
        /// result is accepted only as one usable curve. Otherwise the parts are appended as
        /// duplicates to a PolyCurve, and the method fails if any append is refused or the result
        /// is unusable. joined may be set even when false is returned, so callers read it only on
        /// true.
        /// </summary>
        private static bool TryCreateUsableJoinedPath(List<Curve> parts, double tolerance, out Curve joined, out string method)
        {
            joined = null;
            method = null;
            if (parts == null || parts.Count == 0) return false;

            var validParts = parts.Where(p => p != null).ToList();
            if (validParts.Count == 0) return false;
            if (validParts.Count == 1)
            {
                joined = validParts[0];
                method = "single";
                return IsUsableCurve(joined, tolerance);
            }

            try
            {
                // Any exception from joining is caught below, and the PolyCurve fallback is tried
                // next.
                var joinedCurves = Curve.JoinCurves(validParts, tolerance, false);
                if (joinedCurves != null && joinedCurves.Length == 1 && IsUsableCurve(joinedCurves[0], tolerance))
                {
                    joined = joinedCurves[0];
                    method = "join";
                    return true;
                }
                if (joinedCurves != null && joinedCurves.Length > 0)
                {
                    GlobalDebugger.LogLimited(
                        "infill_gyro_join_invalid",
                        $"[infill] [gyroid] JoinCurves returned count={joinedCurves.Length}; usableFirst={joinedCurves[0]?.IsValid ?? false}; falling back to PolyCurve.",
                        limit: 1000);
                }
            }
            catch
            {
                GlobalDebugger.LogLimited(
                    "infill_gyro_join_exception",
                    "[infill] [gyroid] JoinCurves threw; falling back to PolyCurve.",
                    limit: 1000);
            }

            var polyCurve = new PolyCurve();
            foreach (var part in validParts)
            {
                var duplicate = part.DuplicateCurve();
                if (duplicate == null) continue;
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

            joined = polyCurve;
            method = "polycurve";
            return true;
        }

        private static bool TryAddUsableCurve(Curve curve, List<Curve> output, double tolerance)
        {
            if (curve == null || output == null) return false;
            if (!IsUsableCurve(curve, tolerance)) return false;
            output.Add(curve);
            return true;
        }

        /// <summary>
        /// A curve is usable when it is valid and longer than tolerance; any exception during the
        /// checks counts as unusable.
        /// </summary>
        private static bool IsUsableCurve(Curve curve, double tolerance)
        {
            if (curve == null) return false;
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
        /// Used only to rank candidates, so both connector curves are built and discarded and only
        /// the shorter length is returned.
        /// </summary>
        private static double GetBestConnectorLength(GyroidSeg current, GyroidSeg next, double tolerance, double maxConnectorLength, double minLength)
        {
            var forwardConnector = TryGetConnector(current, next, false, tolerance, maxConnectorLength, minLength, out _);
            var reversedConnector = TryGetConnector(current, next, true, tolerance, maxConnectorLength, minLength, out _);
            var forwardLength = forwardConnector?.GetLength() ?? double.PositiveInfinity;
            var reversedLength = reversedConnector?.GetLength() ?? double.PositiveInfinity;
            return Math.Min(forwardLength, reversedLength);
        }

        /// <summary>
        /// Within each stripe, pieces ordered by SpanMin are folded into a running merged segment
        /// whenever a boundary arc links its end to either end of the next piece. The merged
        /// segment keeps the first piece's start boundary and takes the end boundary of the last
        /// piece added. If no arc fits, the running segment is finished and a new one starts. Input
        /// segments are normalized and may be flipped in place.
        /// </summary>
        private static List<GyroidSeg> MergeSegmentsWithinStripe(List<GyroidSeg> segs, double tolerance, double maxConnectorLength, double minLength)
        {
            var output = new List<GyroidSeg>();
            if (segs == null || segs.Count == 0) return output;

            var orderedStripes = segs
                .Where(s => s?.Curve != null)
                .GroupBy(s => s.SourceLineIndex)
                .OrderBy(g => g.Key);

            foreach (var stripeGroup in orderedStripes)
            {
                var stripeSegs = stripeGroup
                    .Select(s =>
                    {
                        // Normalizing first makes every piece run toward increasing span
                        // coordinate, so the merged segment's end boundary is at its far side.
                        s.Normalize();
                        return s;
                    })
                    .OrderBy(s => s.SpanMin)
                    .ToList();

                if (stripeSegs.Count == 0) continue;
                if (stripeSegs.Count == 1)
                {
                    output.Add(stripeSegs[0]);
                    continue;
                }

                var first = stripeSegs[0];
                var mergedParts = new List<Curve> { first.Curve };
                // A new GyroidSeg is used so that updating its end boundary does not change the
                // first piece's own record.
                var merged = new GyroidSeg
                {
                    Curve = first.Curve,
                    SourceLineIndex = first.SourceLineIndex,
                    StartBoundaryCurve = first.StartBoundaryCurve,
                    EndBoundaryCurve = first.EndBoundaryCurve,
                    StartBoundaryT = first.StartBoundaryT,
                    EndBoundaryT = first.EndBoundaryT,
                    RunsAlongX = first.RunsAlongX
                };

                for (int i = 1; i < stripeSegs.Count; i++)
                {
                    var next = stripeSegs[i];
                    var forward = TryGetConnector(merged, next, false, tolerance, maxConnectorLength, minLength, out _);
                    var reversed = TryGetConnector(merged, next, true, tolerance, maxConnectorLength, minLength, out _);
                    Curve best = null;
                    bool flip = false;

                    if (forward != null && reversed != null)
                    {
                        // The shorter arc wins, with ties going forward. flip records whether the
                        // reversed orientation was chosen, by reference to that connector.
                        best = (forward.GetLength() <= reversed.GetLength()) ? forward : reversed;
                        flip = ReferenceEquals(best, reversed);
                    }
                    else if (forward != null)
                    {
                        best = forward;
                    }
                    else if (reversed != null)
                    {
                        best = reversed;
                        flip = true;
                    }

                    if (best == null)
                    {
                        // The running segment is finished. If joining fails, it keeps the curve it
                        // was created with.
                        if (TryCreateUsableJoinedPath(mergedParts, tolerance, out Curve mergedCurve, out string joinMethod))
                        {
                            merged.Curve = mergedCurve;
                            GlobalDebugger.LogLimited(
                                "infill_gyro_merge_join",
                                $"[infill] [gyroid] MergeWithinStripe finalized stripe={merged.SourceLineIndex} parts={mergedParts.Count} method={joinMethod}",
                                limit: 1000);
                        }
                        output.Add(merged);
                        mergedParts = new List<Curve> { next.Curve };
                        merged = new GyroidSeg
                        {
                            Curve = next.Curve,
                            SourceLineIndex = next.SourceLineIndex,
                            StartBoundaryCurve = next.StartBoundaryCurve,
                            EndBoundaryCurve = next.EndBoundaryCurve,
                            StartBoundaryT = next.StartBoundaryT,
                            EndBoundaryT = next.EndBoundaryT,
                            RunsAlongX = next.RunsAlongX
                        };
                        continue;
                    }

                    if (flip)
                    {
                        // Flipping before copying the end boundary below means the merged end
                        // takes the flipped piece's far end, which was its original start.
                        next.Flip();
                    }

                    mergedParts.Add(best);
                    mergedParts.Add(next.Curve);
                    // Moving the end boundary onto the newly added piece lets the next connector
                    // start from the tail of the growing chain.
                    merged.EndBoundaryCurve = next.EndBoundaryCurve;
                    merged.EndBoundaryT = next.EndBoundaryT;
                }

                // The final run of the stripe is joined and added, whether or not the join
                // succeeds.
                if (TryCreateUsableJoinedPath(mergedParts, tolerance, out Curve mergedAll, out string finalMethod))
                {
                    merged.Curve = mergedAll;
                    GlobalDebugger.LogLimited(
                        "infill_gyro_merge_join",
                        $"[infill] [gyroid] MergeWithinStripe finalized stripe={merged.SourceLineIndex} parts={mergedParts.Count} method={finalMethod}",
                        limit: 1000);
                }
                output.Add(merged);
            }

            GlobalDebugger.Log($"[infill] [gyroid] MergeWithinStripe raw={segs.Count} merged={output.Count}");
            return output;
        }

        /// <summary>
        /// A connector runs from current's end boundary point to next's start boundary point, or to
        /// its end point when useNextReversed is set. It exists only when both ends touch the very
        /// same region curve with known parameters. The segment length passed on is at least
        /// minLength, which loosens GetBoundaryArc's tight limit for very short pieces.
        /// </summary>
        private static Curve TryGetConnector(GyroidSeg current, GyroidSeg next, bool useNextReversed, double tolerance, double maxConnectorLength, double minLength, out string failReason)
        {
            failReason = null;
            if (current?.Curve == null || next?.Curve == null)
            {
                failReason = "Current or next segment is null";
                return null;
            }

            var current_region = current.EndBoundaryCurve;
            double t1 = current.EndBoundaryT;
            double t2 = useNextReversed ? next.EndBoundaryT : next.StartBoundaryT;
            Curve next_region = useNextReversed ? next.EndBoundaryCurve : next.StartBoundaryCurve;

            if (current_region == null || next_region == null)
            {
                failReason = "Boundary curve missing";
                return null;
            }
            // Reference equality means pieces ending on different holes, or on a hole and the
            // outer curve, can never be connected directly.
            if (!ReferenceEquals(current_region, next_region))
            {
                failReason = "Boundary curve mismatch";
                return null;
            }
            if (double.IsNaN(t1) || double.IsNaN(t2))
            {
                failReason = "Boundary parameters invalid";
                return null;
            }

            var connector = GetBoundaryArc(current_region, t1, t2, tolerance, current_region.GetLength(), maxConnectorLength, Math.Max(current.Curve.GetLength(), minLength));
            if (connector == null)
            {
                failReason = "GetBoundaryArc returned null (length/domain constraint)";
            }
            return connector;
        }

        /// <summary>
        /// Takes the shorter of the two boundary arcs between t1 and t2 on the closed region,
        /// oriented to start at t1. It returns null when the arc is longer than maxConnLen or than
        /// the tighter segment-based limit.
        /// </summary>
        private static Curve GetBoundaryArc(Curve region, double t1, double t2, double tol, double totalLen, double maxConnLen, double segLen)
        {
            if (region == null) return null;

            double minT = Math.Min(t1, t2);
            double maxT = Math.Max(t1, t2);
            // Example: on a boundary of length 100, if the interval between the parameters
            // measures 20, then len2 is 80 and the direct arc is used.
            double len1 = region.GetLength(new Interval(minT, maxT));
            double len2 = totalLen - len1;

            bool pathDirect = len1 <= len2;
            Curve arc;

            if (pathDirect)
            {
                // Trim always runs from minT to maxT, so the arc is reversed when t1 is the larger
                // parameter to make it start at t1.
                bool flip = t1 > t2;
                arc = region.Trim(minT, maxT);
                if (arc != null && flip) arc.Reverse();
            }
            else
            {
                // The other arc crosses the curve's seam, so it is built from maxT to the domain
                // end and from the domain start to minT, and then joined.
                var res1 = region.Trim(maxT, region.Domain.Max);
                var res2 = region.Trim(region.Domain.Min, minT);
                if (res1 == null || res2 == null) return null;

                var joined = Curve.JoinCurves(new[] { res1, res2 }, tol, false);
                if (joined == null || joined.Length != 1) return null;
                arc = joined[0];
                // JoinCurves may orient the result either way, so it is reversed when its start is
                // not within tol of the point at t1.
                if (arc.PointAtStart.DistanceTo(region.PointAt(t1)) > tol) arc.Reverse();
            }

            if (arc == null) return null;
            double arcLen = arc.GetLength();

            // Avoid creating long connectors along the region boundary.
            // Use a tighter threshold (based on connector limit) to prevent long border-walking.
            double tightLimit = Math.Max(5.0 * segLen, 2.0 * (maxConnLen / MaxConnectorFactor));
            // Example: with lineWidth 0.4, maxConnLen is 1.6; for a 0.2-long segment, tightLimit
            // is max(1.0, 0.32) = 1.0, so a 1.2-long arc is rejected although it is under 1.6.
            if (arcLen > maxConnLen || arcLen > tightLimit)
                return null;

            return arc;
        }

        /// <summary>
        /// The input must already be sorted by ParameterB. An event is kept only if both its
        /// parameter (by more than 1e-8) and its point (by more than tolerance) differ from the
        /// last kept event. With tolerance 0.001, a hit 0.0005 away from the previous one is
        /// dropped even if its parameter differs.
        /// </summary>
        private static List<IntersectionEventWithCurve> FilterDuplicateEvents(List<IntersectionEventWithCurve> sorted, double tolerance)
        {
            var unique = new List<IntersectionEventWithCurve>();
            if (sorted == null || sorted.Count == 0) return unique;

            // Leading null entries are skipped, so the first usable event seeds the comparison.
            var first = sorted.FirstOrDefault(s => s?.Event != null);
            if (first == null) return unique;
            unique.Add(first);
            for (int i = 1; i < sorted.Count; i++)
            {
                if (sorted[i]?.Event == null) continue;
                var last = unique[^1];
                var current = sorted[i];
                var tDiff = Math.Abs(current.Event.ParameterB - last.Event.ParameterB);
                var dist = current.Event.PointB.DistanceTo(last.Event.PointB);
                if (tDiff > 1e-8 && dist > tolerance)
                {
                    unique.Add(current);
                }
            }
            return unique;
        }

        /// <summary>
        /// Expects sorted input and drops every value within 1e-8 of the last value kept; an empty
        /// or null list gives an empty result.
        /// </summary>
        private static List<double> DeduplicateParameters(List<double> sorted)
        {
            var output = new List<double>();
            if (sorted == null || sorted.Count == 0) return output;
            output.Add(sorted[0]);
            for (int i = 1; i < sorted.Count; i++)
            {
                if (Math.Abs(sorted[i] - output[^1]) > 1e-8)
                {
                    output.Add(sorted[i]);
                }
            }
            return output;
        }

        // Containment is evaluated in the same 2D local plane the infill curves are computed in.
        private static bool IsInsideFilledRegion(Point3d point, Curve outer, List<Curve> regions, Plane containmentPlane, double tolerance)
        {
            // Points on the outer boundary count as inside, so pieces reaching the outer edge are
            // not rejected.
            var outerRes = outer.Contains(point, containmentPlane, tolerance);
            if (outerRes != PointContainment.Inside && outerRes != PointContainment.Coincident)
            {
                return false;
            }
            for (int i = 1; i < regions.Count; i++)
            {
                var hole = regions[i];
                if (hole == null) continue;
                // For holes, anything other than Outside rejects the point, so a point lying on a
                // hole boundary is outside the filled area.
                if (hole.Contains(point, containmentPlane, tolerance) != PointContainment.Outside)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Samples the curve at 5%, 25%, 50%, 75% and 95% of its length, falling back to domain
        /// fractions when the length parameter cannot be found. The ends are left out because they
        /// lie on boundaries, and a point on a hole boundary would fail the test.
        /// </summary>
        private static bool IsCurveInsideFilledRegion(Curve curve, Curve outer, List<Curve> regions, Plane containmentPlane, double tolerance)
        {
            if (curve == null) return false;
            double[] ts = { 0.05, 0.25, 0.5, 0.75, 0.95 };
            foreach (var t in ts)
            {
                if (!curve.NormalizedLengthParameter(t, out double param))
                {
                    param = curve.Domain.ParameterAt(t);
                }
                Point3d pt = curve.PointAt(param);
                if (!IsInsideFilledRegion(pt, outer, regions, containmentPlane, tolerance))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// First looks for an event within 1e-8 in raw-line parameter. Failing that, it takes the
        /// nearest within tolerance × 10; with tolerance 0.001 the window is 0.01. It returns null
        /// when nothing qualifies.
        /// </summary>
        private static IntersectionEventWithCurve FindNearestEvent(List<IntersectionEventWithCurve> events, double t, double tolerance)
        {
            if (events == null || events.Count == 0) return null;
            IntersectionEventWithCurve best = null;
            double bestDist = double.PositiveInfinity;

            foreach (var ev in events)
            {
                if (ev?.Event == null) continue;
                double dist = Math.Abs(ev.Event.ParameterB - t);
                // The first pass accepts only exact matches, which is every interior cut, since
                // those parameters were copied straight from the events.
                if (dist <= 1e-8 && dist < bestDist)
                {
                    bestDist = dist;
                    best = ev;
                }
            }
            if (best != null) return best;

            foreach (var ev in events)
            {
                if (ev?.Event == null) continue;
                double dist = Math.Abs(ev.Event.ParameterB - t);
                if (dist <= tolerance * MaxConnectorFactor && dist < bestDist)
                {
                    bestDist = dist;
                    best = ev;
                }
            }
            return best;
        }

        /// <summary>
        /// Keeps Asin arguments within its domain when rounding pushes a ratio slightly past ±1.
        /// </summary>
        private static double Clamp(double v)
        {
            if (v < -1.0) return -1.0;
            if (v > 1.0) return 1.0;
            return v;
        }

        /// <summary>
        /// One clipped infill piece. The boundary fields record which region curve and parameter
        /// each end touches, with null or NaN when unknown. Instances are mutated in place by
        /// Normalize, Flip and the merge step.
        /// </summary>
        private sealed class GyroidSeg
        {
            public Curve Curve;
            public int SourceLineIndex;
            public Curve StartBoundaryCurve;
            public Curve EndBoundaryCurve;
            public double StartBoundaryT;
            public double EndBoundaryT;
            public bool RunsAlongX;
            /// <summary>
            /// Span values are read from the current endpoints along the dominant axis, so Flip
            /// leaves them unchanged, but replacing Curve changes them.
            /// </summary>
            public double SpanMin => RunsAlongX ? Math.Min(Curve.PointAtStart.X, Curve.PointAtEnd.X) : Math.Min(Curve.PointAtStart.Y, Curve.PointAtEnd.Y);
            public double SpanMax => RunsAlongX ? Math.Max(Curve.PointAtStart.X, Curve.PointAtEnd.X) : Math.Max(Curve.PointAtStart.Y, Curve.PointAtEnd.Y);

            /// <summary>
            /// Makes the curve run toward increasing span coordinate, flipping the boundary data
            /// along with it.
            /// </summary>
            public void Normalize()
            {
                if (Curve == null) return;
                var start = RunsAlongX ? Curve.PointAtStart.X : Curve.PointAtStart.Y;
                var end = RunsAlongX ? Curve.PointAtEnd.X : Curve.PointAtEnd.Y;
                if (start > end) Flip();
            }

            /// <summary>
            /// Reverses the curve in place and swaps the start and end boundary data, so each
            /// boundary record stays attached to the same physical end.
            /// </summary>
            public void Flip()
            {
                if (Curve == null) return;
                Curve.Reverse();
                (StartBoundaryCurve, EndBoundaryCurve) = (EndBoundaryCurve, StartBoundaryCurve);
                (StartBoundaryT, EndBoundaryT) = (EndBoundaryT, StartBoundaryT);
            }
        }

        /// <summary>
        /// Pairs a curve intersection event with the region curve it came from; ParameterA of the
        /// event lies on that region.
        /// </summary>
        private sealed class IntersectionEventWithCurve
        {
            public IntersectionEvent Event { get; }
            public Curve Curve { get; }

            public IntersectionEventWithCurve(IntersectionEvent ev, Curve c)
            {
                Event = ev;
                Curve = c;
            }
        }

        /// <summary>
        /// A minimal disjoint-set structure over integer ids. Entries are created on first Find,
        /// Find compresses paths, and Union hangs x's root under y's root without ranking.
        /// </summary>
        private sealed class UnionFind
        {
            private readonly Dictionary<int, int> _parent = new Dictionary<int, int>();

            public int Find(int x)
            {
                if (!_parent.ContainsKey(x)) _parent[x] = x;
                // The recursive call re-parents every node on the path directly to the root, so
                // later lookups are short.
                if (_parent[x] != x) _parent[x] = Find(_parent[x]);
                return _parent[x];
            }

            public void Union(int x, int y)
            {
                int rootX = Find(x);
                int rootY = Find(y);
                // The argument order matters for which root survives: BuildConnectedPaths passes
                // the current piece first, so it joins under the previous stripe's component.
                if (rootX != rootY) _parent[rootX] = rootY;
            }
        }
    }
}
