/*
 * Turns closed planar region curves into continuous infill toolpaths shaped as Fermat-style double
 * spirals. Generate unions the regions and offsets the union inward one line width per level into
 * ContourNode loops. It then links each loop to a parent on the level above by filling Parent and
 * Children; BuildPath reads that tree, so the tree must be built first. For each level-0 root,
 * BuildPath follows the run of single children, and GenerateFermatSpiral picks a seam, aligns
 * seams inward, and joins even-indexed loops spiralling in with odd-indexed loops reversed to
 * spiral out. Branching children are built recursively and spliced in, and an optional text report
 * re-checks the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Clipper2Lib;
using Rhino.Geometry;
using Toolpaths.Core.Clipper;

namespace Toolpaths.Core.Infill;

/// <summary>
/// The class holds no mutable static fields. Every working structure (levels, nodes, edges, paths)
/// is created inside one Generate call and passed down explicitly. The internal ...ForTesting
/// methods call the same private seam and transition steps that Generate uses.
/// </summary>
public static class FermatSpiralInfillGenerator
{
    /// <summary>
    /// Upper bound on inward offset levels in BuildContourLevels, where the real cap is usually
    /// smaller and comes from the region size. LogDiagnostics also passes it as the limit argument
    /// when logging report lines.
    /// </summary>
    private const int MaxContourLevels = 10000;

    /// <summary>
    /// Clamps the inputs, validates the regions, then runs the four numbered steps below. Each
    /// level-0 root loop turns into at most one output curve. Validation problems return a failure
    /// with a message, while regions that leave no usable loops return a success with an empty
    /// curve list. The start point, when given, orders the roots and steers the seam of every root,
    /// not only the first.
    /// </summary>
    public static FdmInfillGenerationResult Generate(
        IReadOnlyList<Curve> regions,
        double lineWidth,
        double minLength,
        double tolerance,
        Point3d? startPoint = null,
        bool includeDiagnostics = false)
    {
        // A floor of 0.01 keeps later divisions by the width (level count, gap ratios, sample
        // spacing) finite. A non-positive tolerance falls back to 0.001 instead of turning off
        // every tolerance test.
        lineWidth = Math.Max(0.01, lineWidth);
        minLength = Math.Max(0.0, minLength);
        tolerance = tolerance <= 0.0 ? 0.001 : tolerance;

        // Only the first entry is checked for null here; a null later in the list is caught by the
        // closed-curve loop below and reported with that loop's message.
        if (regions == null || regions.Count == 0 || regions[0] == null)
        {
            return FdmInfillGenerationResult.Failure("Region curve(s) must not be null or empty.");
        }

        foreach (var region in regions)
        {
            if (region == null || !region.IsClosed)
            {
                return FdmInfillGenerationResult.Failure("All region curves must be closed.");
            }
        }

        // Planarity is checked on the first curve only. Contour loops are rebuilt in CollectLoops
        // with Z set to zero, so offsets and spirals are computed in world XY.
        if (!regions[0].TryGetPlane(out _))
        {
            return FdmInfillGenerationResult.Failure("Outer region must be planar.");
        }

        GlobalDebugger.Log($"[fermat] Generate start regions={regions.Count} width={lineWidth:F4} minLength={minLength:F4} tol={tolerance:F6} start={(startPoint.HasValue ? FormatPoint(startPoint.Value) : "<none>")}");
        LogInputRegions(regions);

        // 1. Build the nested contour levels using Clipper offsets.
        var levels = BuildContourLevels(regions, lineWidth, minLength);
        LogLevelSummary(levels);
        // No level means the union produced no loop that passed IsUsableLoop. This is reported as
        // success with an empty curve list rather than as a failure.
        if (levels.Count == 0)
        {
            GlobalDebugger.Log("[fermat] Generate end: no contour levels.");
            return FdmInfillGenerationResult.CreateSuccess(Array.Empty<Curve>());
        }

        // 2. Build async-slicer style shell parent/child links.
        BuildContourTree(levels, lineWidth);

        // 3. Select the outer root nearest the caller-supplied start.
        var roots = levels[0]
            .Where(n => n.Parent == null)
            .OrderByDescending(n => Math.Abs(n.Area))
            .ToList();

        if (roots.Count == 0)
        {
            roots = levels[0].OrderByDescending(n => Math.Abs(n.Area)).ToList();
        }

        GlobalDebugger.Log($"[fermat] Roots count={roots.Count} ids={string.Join(",", roots.Select(r => r.Id))}");

        // Without a start point the roots stay ordered largest absolute area first. With one, they
        // are re-sorted by squared distance from the start to each loop, with ties going to the
        // larger area, so the root touching the start is emitted first. Level-0 nodes never
        // receive a parent in BuildContourTree, so every level-0 loop, outer or hole, is a root.
        if (startPoint.HasValue)
        {
            roots = roots
                .OrderBy(n => DistanceSquaredToPolyline(startPoint.Value, n.Loop))
                .ThenByDescending(n => Math.Abs(n.Area))
                .ToList();
        }

        // 4. Build ordered spiral paths with child-chain splice.
        var outputs = new List<Curve>();
        // Seam and transition records from every BuildPath call are collected here on each run,
        // but they reach the caller only when includeDiagnostics is set.
        var generationDiagnostics = new List<string>();
        foreach (var root in roots)
        {
            var path = BuildPath(root, lineWidth, minLength, tolerance, startPoint, generationDiagnostics);
            // BuildPath already cleans its result; this pass repeats the cleanup on the final
            // spliced path before the length checks.
            path = CleanOpenPath(path, tolerance);

            {
                string sb = "fermat_root_path";
                GlobalDebugger.LogLimited(sb, $"[fermat] Root id={root.Id} level={root.Level} hole={root.IsHole} chainChildren={root.Children.Count} pathPts={path.Count} pathLen={TotalLength(path):F4}", 2000);
            }

            if (path.Count < 2)
            {
                continue;
            }

            var polyline = new Polyline(path);
            // Paths shorter than the larger of minLength and tolerance are dropped. Example:
            // minLength 0.5 and tolerance 0.001 discard any root path under 0.5 units long.
            if (polyline.Length < Math.Max(minLength, tolerance))
            {
                continue;
            }

            outputs.Add(new PolylineCurve(polyline));
        }

        GlobalDebugger.Log($"[fermat] Generate end outputPaths={outputs.Count}");
        // The report is built from the final curves, not the intermediate point lists, so it
        // checks exactly what is returned. LogDiagnostics ignores the null value when no report
        // was requested.
        var debugInfo = includeDiagnostics
            ? BuildDiagnostics(regions, levels, outputs, lineWidth, minLength, tolerance, startPoint, generationDiagnostics)
            : null;
        LogDiagnostics(debugInfo);
        return FdmInfillGenerationResult.CreateSuccess(outputs, debugInfo);
    }

    /// <summary>
    /// Exposes the seam choice for one contour to tests, through the same SelectOuterSeam used on
    /// each root's outer loop.
    /// </summary>
    internal static FermatSeamInspection? InspectSeamForTesting(
        Polyline contour,
        Point3d? startPoint,
        double lineWidth,
        double tolerance)
    {
        return ToInspection(SelectOuterSeam(contour, startPoint, lineWidth, tolerance));
    }

    /// <summary>
    /// Returns one inspection per contour that the seam chain reached. The chain stops at the first
    /// contour it cannot project onto, so the list can be shorter than the input.
    /// </summary>
    internal static IReadOnlyList<FermatSeamInspection> InspectAlignedSeamsForTesting(
        IReadOnlyList<Polyline>? contours,
        Point3d? startPoint,
        double lineWidth,
        double tolerance)
    {
        if (contours == null || contours.Count == 0)
        {
            return Array.Empty<FermatSeamInspection>();
        }

        var outerSeam = SelectOuterSeam(contours[0], startPoint, lineWidth, tolerance);
        return BuildAlignedSeamChain(contours, outerSeam, lineWidth, tolerance)
            .Select(contour => ToInspection(contour.Seam))
            .ToList();
    }

    /// <summary>
    /// Runs the seam-opening step alone, with no diagnostics and root id 0. A null path becomes an
    /// empty list, which comes back empty.
    /// </summary>
    internal static IReadOnlyList<Point3d> OpenPathAtSeamForTesting(
        IReadOnlyList<Point3d>? path,
        Point3d seam,
        double gapLength,
        double tolerance)
    {
        return EnsurePathStartsAtSeam(
            path ?? Array.Empty<Point3d>(),
            seam,
            gapLength,
            tolerance,
            diagnostics: null,
            rootId: 0);
    }

    /// <summary>
    /// Reproduces the first two steps of the merge transition in GenerateFermatSpiral. The current
    /// loop is rotated to start at its seam, then a smooth line-intersection join is tried, then a
    /// flat step. On success, source is the exit point on the current loop and reservedLength is
    /// the loop length left after the cut.
    /// </summary>
    internal static bool FindPreferredSeamTransitionForTesting(
        Polyline current,
        Polyline next,
        Point3d currentSeam,
        Point3d nextSeam,
        double distance,
        double tolerance,
        out Point3d target,
        out double reservedLength,
        out string mode,
        out Point3d source)
    {
        var currentPoints = PolylinePoints(RotateClosedLoop(current, currentSeam, tolerance));
        bool found = TryFindSmoothIntersectionTransition(
            currentPoints,
            next,
            nextSeam,
            distance,
            tolerance,
            out double cutDistance,
            out target,
            out mode);
        if (!found)
        {
            found = TryFindFlatSteppedTransition(
                currentPoints,
                next,
                distance,
                tolerance,
                out cutDistance,
                out target,
                out mode);
        }

        source = found ? PointAtDistance(currentPoints, cutDistance) : Point3d.Unset;
        reservedLength = TotalLength(currentPoints) - cutDistance;
        return found;
    }

    /// <summary>
    /// Flattens a seam into the test record, with the seam type converted to its enum name.
    /// </summary>
    private static FermatSeamInspection ToInspection(SeamDefinition seam)
        => new(
            seam.Type.ToString(),
            seam.Point,
            seam.FeatureIndex,
            seam.Angle,
            seam.SegmentLength,
            seam.Source);

    /// <summary>
    /// Builds a plain-text report: a header, the parameters and a summary line, then repeat-visit,
    /// per-path, per-contour and generation records, and finally the region vertices for replay.
    /// The status is SUSPICIOUS when any of the four flag counts is non-zero. Only output curves
    /// that convert to a polyline with at least two points are checked.
    /// </summary>
    private static string BuildDiagnostics(
        IReadOnlyList<Curve> regions,
        List<List<ContourNode>> levels,
        IReadOnlyList<Curve> output,
        double lineWidth,
        double minLength,
        double tolerance,
        Point3d? startPoint,
        IReadOnlyList<string>? generationDiagnostics)
    {
        var outputPaths = new List<Polyline>();
        if (output != null)
        {
            foreach (var curve in output)
            {
                if (curve != null && curve.TryGetPolyline(out var polyline) && polyline.Count >= 2)
                {
                    outputPaths.Add(polyline);
                }
            }
        }

        // Both tolerances scale with the larger of tolerance and line width. Example: width 0.4
        // and tolerance 0.001 give contactTolerance max(0.004, 0.008) = 0.008 and
        // coverageTolerance max(0.004, 0.04) = 0.04.
        double contactTolerance = Math.Max(tolerance * 4.0, lineWidth * 0.02);
        double coverageTolerance = Math.Max(tolerance * 4.0, lineWidth * 0.1);
        int repeatedVisitFlags = CountRepeatedVisits(
            outputPaths,
            contactTolerance,
            lineWidth,
            out var repeatedVisitDetails);
        int endpointGapFlags = 0;
        int oversizedBridgeFlags = 0;
        int coverageFlags = 0;
        var details = new List<string>();

        for (int p = 0; p < outputPaths.Count; p++)
        {
            var path = outputPaths[p];
            double pathLength = path.Length;
            double endpointGap = path[0].DistanceTo(path[path.Count - 1]);
            double endpointGapRatio = endpointGap / lineWidth;
            // An output path whose two ends are more than 1.75 line widths apart is flagged; with
            // width 0.4 that is any gap over 0.7.
            bool suspiciousEndpoint = endpointGapRatio > 1.75;
            if (suspiciousEndpoint)
            {
                endpointGapFlags++;
            }

            details.Add(
                $"path[{p}] points={path.Count} length={FormatNumber(pathLength)} " +
                $"endpointGap={FormatNumber(endpointGap)} endpointGapRatio={FormatNumber(endpointGapRatio)} " +
                $"flag={(suspiciousEndpoint ? "LARGE_ENDPOINT_GAP" : "ok")}");

            // Bridge details go into the same list as the path and contour lines, so the 200-entry
            // cap inside FindOversizedBridges counts those lines too.
            int oversizedBridgeCount = FindOversizedBridges(
                path,
                levels,
                lineWidth,
                coverageTolerance,
                details,
                p);
            oversizedBridgeFlags += oversizedBridgeCount;
        }

        if (levels != null)
        {
            foreach (var level in levels)
            {
                if (level == null)
                {
                    continue;
                }

                foreach (var node in level)
                {
                    var coverage = MeasureContourCoverage(node, outputPaths, coverageTolerance, lineWidth);
                    // A contour is flagged when under three quarters of its samples lie near an
                    // output path, or when its longest uncovered stretch exceeds three line widths
                    // (1.2 at width 0.4).
                    bool suspicious = coverage.CoveredFraction < 0.75 ||
                                      coverage.LongestUncoveredLength > lineWidth * 3.0;
                    if (suspicious)
                    {
                        coverageFlags++;
                    }

                    details.Add(
                        $"contour id={node.Id} level={node.Level} hole={node.IsHole} " +
                        $"length={FormatNumber(node.Length)} coverage={FormatNumber(coverage.CoveredFraction)} " +
                        $"longestUncovered={FormatNumber(coverage.LongestUncoveredLength)} " +
                        $"gapRatio={FormatNumber(coverage.LongestUncoveredLength / lineWidth)} " +
                        $"flag={(suspicious ? "OMITTED_OR_LARGE_GAP" : "ok")}");
                }
            }
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("FERMAT_DIAGNOSTICS_V1");
        sb.AppendLine(
            $"params lineWidth={FormatNumber(lineWidth)} minLength={FormatNumber(minLength)} " +
            $"tolerance={FormatNumber(tolerance)} start={(startPoint.HasValue ? FormatReplayPoint(startPoint.Value) : "none")}");
        sb.AppendLine(
            $"summary status={(repeatedVisitFlags + endpointGapFlags + oversizedBridgeFlags + coverageFlags > 0 ? "SUSPICIOUS" : "ok")} " +
            $"outputPaths={outputPaths.Count} repeatedVisits={repeatedVisitFlags} endpointGapFlags={endpointGapFlags} " +
            $"oversizedBridgeFlags={oversizedBridgeFlags} contourCoverageFlags={coverageFlags}");
        foreach (var detail in repeatedVisitDetails)
        {
            sb.AppendLine(detail);
        }

        foreach (var detail in details)
        {
            sb.AppendLine(detail);
        }

        if (generationDiagnostics != null)
        {
            foreach (var detail in generationDiagnostics)
            {
                sb.AppendLine(detail);
            }
        }

        // The region vertices are appended last, after all findings. TrimEnd strips the trailing
        // line break left by AppendLine.
        AppendReplayPayload(sb, regions);
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Counts output vertices that land within contactTolerance of an earlier vertex from another
    /// path, or from far along the same path. Vertices are hashed into a grid of cubes with side
    /// contactTolerance. Each vertex is compared only with vertices already stored in its own cell
    /// and the 26 around it. A vertex is counted at most once, only the first 20 hits get a detail
    /// line, and segments themselves are not compared.
    /// </summary>
    private static int CountRepeatedVisits(
        IReadOnlyList<Polyline> paths,
        double contactTolerance,
        double lineWidth,
        out List<string> details)
    {
        details = new List<string>();
        if (paths == null || paths.Count == 0)
        {
            return 0;
        }

        double cellSize = contactTolerance;
        // Same-path vertices closer than this in arc length are consecutive travel, not a revisit.
        // Example: width 0.4 and contactTolerance 0.008 give max(0.2, 0.032) = 0.2.
        double ignoredAlongPathDistance = Math.Max(lineWidth * 0.5, contactTolerance * 4.0);
        var grid = new Dictionary<(long x, long y, long z), List<PathVisit>>();
        int repeatedVisits = 0;

        for (int pathIndex = 0; pathIndex < paths.Count; pathIndex++)
        {
            var path = paths[pathIndex];
            double arcDistance = 0.0;
            for (int vertexIndex = 0; vertexIndex < path.Count; vertexIndex++)
            {
                var current = path[vertexIndex];
                var center = QuantizePoint(current, cellSize);
                bool repeated = false;
                // The cell side equals contactTolerance, so any point within that distance differs
                // by at most one cell index on each axis. The 3x3x3 block therefore holds every
                // candidate.
                for (long dx = -1; dx <= 1 && !repeated; dx++)
                {
                    for (long dy = -1; dy <= 1 && !repeated; dy++)
                    {
                        for (long dz = -1; dz <= 1 && !repeated; dz++)
                        {
                            var key = (center.x + dx, center.y + dy, center.z + dz);
                            if (!grid.TryGetValue(key, out var visits))
                            {
                                continue;
                            }

                            foreach (var visit in visits)
                            {
                                // The last vertex of a path returning to its first vertex is the
                                // loop closing, which is expected and skipped.
                                bool consecutiveClosedLoopEnd =
                                    visit.PathIndex == pathIndex &&
                                    visit.VertexIndex == 0 &&
                                    vertexIndex == path.Count - 1;
                                bool sameLocalTravel =
                                    visit.PathIndex == pathIndex &&
                                    (consecutiveClosedLoopEnd ||
                                     Math.Abs(visit.ArcDistance - arcDistance) <= ignoredAlongPathDistance);
                                if (sameLocalTravel)
                                {
                                    continue;
                                }

                                double separation = visit.Point.DistanceTo(current);
                                if (separation > contactTolerance)
                                {
                                    continue;
                                }

                                repeatedVisits++;
                                repeated = true;
                                if (details.Count < 20)
                                {
                                    details.Add(
                                        $"repeatVisit path={pathIndex} vertex={vertexIndex} " +
                                        $"previousPath={visit.PathIndex} previousVertex={visit.VertexIndex} " +
                                        $"point={FormatReplayPoint(current)} separation={FormatNumber(separation)}");
                                }

                                break;
                            }
                        }
                    }
                }

                // The vertex is stored only after the search, so it never matches itself.
                if (!grid.TryGetValue(center, out var cellVisits))
                {
                    cellVisits = new List<PathVisit>();
                    grid.Add(center, cellVisits);
                }

                cellVisits.Add(new PathVisit(pathIndex, vertexIndex, arcDistance, current));

                // arcDistance is the length along the path from its start to the current vertex,
                // used by the same-travel test above.
                if (vertexIndex + 1 < path.Count)
                {
                    arcDistance += current.DistanceTo(path[vertexIndex + 1]);
                }
            }
        }

        return repeatedVisits;
    }

    /// <summary>
    /// Flags segments longer than 1.75 line widths whose two endpoints both lie within
    /// contourTolerance of some contour while their midpoint does not. Every node of every level is
    /// searched for each test, so cost grows with segment count times contour vertex count.
    /// </summary>
    private static int FindOversizedBridges(
        Polyline path,
        IReadOnlyList<List<ContourNode>> levels,
        double lineWidth,
        double contourTolerance,
        List<string> details,
        int pathIndex)
    {
        if (path == null || path.Count < 2 || levels == null)
        {
            return 0;
        }

        int flagged = 0;
        double maximumReasonableSpacing = lineWidth * 1.75;
        double contourToleranceSquared = contourTolerance * contourTolerance;
        for (int i = 0; i < path.Count - 1; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            double length = a.DistanceTo(b);
            if (length <= maximumReasonableSpacing)
            {
                continue;
            }

            var midpoint = a + ((b - a) * 0.5);
            double endpointDistanceSquared = Math.Max(
                DistanceSquaredToContours(a, levels),
                DistanceSquaredToContours(b, levels));
            double midpointDistanceSquared = DistanceSquaredToContours(midpoint, levels);

            // Flag only when the endpoints are on contours but the midpoint is
            // genuinely unsupported. Rounded interfaces are curved, so using
            // the chord midpoint alone would flag every normal curved UV join.
            if (endpointDistanceSquared > contourToleranceSquared ||
                midpointDistanceSquared <= contourToleranceSquared)
            {
                continue;
            }

            flagged++;
            if (details.Count < 200)
            {
                details.Add(
                    $"bridge path={pathIndex} segment={i} length={FormatNumber(length)} " +
                    $"ratio={FormatNumber(length / lineWidth)} midpoint={FormatReplayPoint(midpoint)} " +
                    "flag=OVERSIZED_BRIDGE");
            }
        }

        return flagged;
    }

    /// <summary>
    /// Samples the contour at even arc-length steps and marks a sample covered when some output
    /// path passes within coverageTolerance. The sample count is length / max(width / 4,
    /// coverageTolerance), clamped to 32..2048. Example: length 40, width 0.4 and coverageTolerance
    /// 0.04 give spacing 0.1 and 400 samples. The uncovered length is the longest circular run of
    /// uncovered samples times length / count.
    /// </summary>
    private static ContourCoverage MeasureContourCoverage(
        ContourNode node,
        IReadOnlyList<Polyline> outputPaths,
        double coverageTolerance,
        double lineWidth)
    {
        double sampleSpacing = Math.Max(lineWidth * 0.25, coverageTolerance);
        int sampleCount = Math.Max(
            32,
            Math.Min(2048, (int)Math.Ceiling(node.Length / sampleSpacing)));
        var vertices = PolylinePoints(node.Loop);
        var covered = new bool[sampleCount];
        double toleranceSquared = coverageTolerance * coverageTolerance;
        int coveredCount = 0;

        for (int i = 0; i < sampleCount; i++)
        {
            var sample = PointAtDistance(vertices, node.Length * i / sampleCount);
            covered[i] = DistanceSquaredToPaths(sample, outputPaths) <= toleranceSquared;
            if (covered[i])
            {
                coveredCount++;
            }
        }

        int longestRun = LongestCircularFalseRun(covered);
        return new ContourCoverage(
            sampleCount > 0 ? (double)coveredCount / sampleCount : 0.0,
            node.Length * longestRun / sampleCount);
    }

    /// <summary>
    /// Walks the flags twice around, so a run that wraps from the end back to the start is measured
    /// in one piece. Example: [false, true, false, false] gives 3 (indices 2, 3, 0). An all-false
    /// list returns its count once the run reaches it; null or empty returns 0.
    /// </summary>
    private static int LongestCircularFalseRun(IReadOnlyList<bool> values)
    {
        if (values == null || values.Count == 0)
        {
            return 0;
        }

        int best = 0;
        int current = 0;
        int maximumWalk = values.Count * 2;
        for (int i = 0; i < maximumWalk; i++)
        {
            if (values[i % values.Count])
            {
                current = 0;
                continue;
            }

            current++;
            best = Math.Max(best, current);
            if (best >= values.Count)
            {
                return values.Count;
            }
        }

        return Math.Min(best, values.Count);
    }

    /// <summary>
    /// Brute-force minimum over all paths. A null list gives positive infinity, which fails any
    /// tolerance test.
    /// </summary>
    private static double DistanceSquaredToPaths(Point3d point, IReadOnlyList<Polyline> paths)
    {
        double best = double.PositiveInfinity;
        if (paths == null)
        {
            return best;
        }

        foreach (var path in paths)
        {
            double distance = DistanceSquaredToPolyline(point, path);
            if (distance < best)
            {
                best = distance;
            }
        }

        return best;
    }

    /// <summary>
    /// Minimum squared distance to any loop on any level, skipping null levels. The value stays
    /// squared so callers compare it with squared tolerances.
    /// </summary>
    private static double DistanceSquaredToContours(
        Point3d point,
        IReadOnlyList<List<ContourNode>> levels)
    {
        double best = double.PositiveInfinity;
        foreach (var level in levels)
        {
            if (level == null)
            {
                continue;
            }

            foreach (var node in level)
            {
                double distance = DistanceSquaredToPolyline(point, node.Loop);
                if (distance < best)
                {
                    best = distance;
                }
            }
        }

        return best;
    }

    /// <summary>
    /// Math.Floor maps negative coordinates to the cell below zero. Example: with cell 0.008, X =
    /// -0.001 goes to cell -1, not 0, so cells stay one tolerance wide across the origin.
    /// </summary>
    private static (long x, long y, long z) QuantizePoint(Point3d point, double cellSize)
    {
        return (
            (long)Math.Floor(point.X / cellSize),
            (long)Math.Floor(point.Y / cellSize),
            (long)Math.Floor(point.Z / cellSize));
    }

    /// <summary>
    /// Writes each region's polyline vertices as X,Y,Z triples joined by '|', one line per region.
    /// Regions that are not exact polylines are marked unavailable instead of being approximated.
    /// </summary>
    private static void AppendReplayPayload(System.Text.StringBuilder builder, IReadOnlyList<Curve> regions)
    {
        builder.AppendLine("replay coordinates=generator-XY");
        if (regions == null)
        {
            return;
        }

        for (int i = 0; i < regions.Count; i++)
        {
            var curve = regions[i];
            if (curve == null || !curve.TryGetPolyline(out var polyline))
            {
                builder.AppendLine($"region[{i}]=UNAVAILABLE_NON_POLYLINE");
                continue;
            }

            builder.Append($"region[{i}]=");
            for (int vertex = 0; vertex < polyline.Count; vertex++)
            {
                if (vertex > 0)
                {
                    builder.Append('|');
                }

                builder.Append(FormatReplayPoint(polyline[vertex]));
            }

            builder.AppendLine();
        }
    }

    /// <summary>
    /// Logs each non-empty report line on its own under one log key, with MaxContourLevels as the
    /// limit argument.
    /// </summary>
    private static void LogDiagnostics(string? debugInfo)
    {
        if (string.IsNullOrWhiteSpace(debugInfo))
        {
            return;
        }

        var lines = debugInfo.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            GlobalDebugger.LogLimited("fermat_diagnostics", $"[fermat-check] {line}", MaxContourLevels);
        }
    }

    /// <summary>
    /// Replay points use round-trip formatting, while FormatPoint rounds to three decimals for log
    /// lines.
    /// </summary>
    private static string FormatReplayPoint(Point3d point)
        => $"{FormatNumber(point.X)},{FormatNumber(point.Y)},{FormatNumber(point.Z)}";

    /// <summary>
    /// The "R" format with the invariant culture writes a double that parses back to the same
    /// value, with '.' as the separator whatever the machine locale.
    /// </summary>
    private static string FormatNumber(double value)
        => value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns one node list per level, where list i holds the loops at level i. Level 0 is the
    /// union of the regions; level n is that union offset inward by n line widths. Every level is
    /// offset from the union, not from the previous level, so steps do not compound. Building stops
    /// at the first level whose offset is empty or whose loops all fail IsUsableLoop, so levels
    /// stay consecutive from 0.
    /// </summary>
    private static List<List<ContourNode>> BuildContourLevels(
        IReadOnlyList<Curve> regions,
        double lineWidth,
        double minLength)
    {
        var levels = new List<List<ContourNode>>();

        var booleanOptions = new ClipperBooleanOptions(4, FillRule.EvenOdd, false);
        var unionResult = ClipperOps.Union(regions, null, booleanOptions);
        var unionSource = unionResult.RawPaths;
        LogRawPathSummary("union", 0.0, unionSource);
        AddLevel(levels, 0, unionSource, lineWidth, minLength);
        // If level 0 has no usable loop, the empty list is returned and Generate emits no curves.
        if (levels.Count == 0 || levels[0].Count == 0)
        {
            GlobalDebugger.Log("[fermat] BuildContourLevels stopped: union produced no usable level 0 loops.");
            return levels;
        }

        var bounds = BoundingBox.Empty;
        foreach (var region in regions)
        {
            if (region != null)
            {
                bounds.Union(region.GetBoundingBox(true));
            }
        }

        double diagonal = bounds.IsValid ? bounds.Diagonal.Length : 0.0;
        // The level cap is the bounding-box diagonal in line widths plus four, clamped to
        // 1..MaxContourLevels. Example: a 30 by 40 region has diagonal 50, and width 0.4 gives
        // ceil(125) + 4 = 129 levels at most. A zero diagonal falls back to MaxContourLevels.
        int maxLevel = diagonal > 0.0
            ? Math.Min(MaxContourLevels, Math.Max(1, (int)Math.Ceiling(diagonal / lineWidth) + 4))
            : MaxContourLevels;

        for (int level = 1; level <= maxLevel; level++)
        {
            // Each level offsets the union by -level widths, then shrinks by half a width and
            // grows back by half a width. That pair removes parts narrower than about one line
            // width, so thin slivers do not become separate loops.
            var offset = OffsetMaterialPaths(unionSource, -level * lineWidth);
            double cornerRadius = 0.5 * lineWidth;
            var contracted = OffsetMaterialPaths(offset, -cornerRadius);
            var smoothed = OffsetMaterialPaths(contracted, cornerRadius);
            offset = smoothed;
            LogRawPathSummary($"offset-level-{level}", -level * lineWidth, offset);
            if (offset == null || offset.Count == 0)
            {
                GlobalDebugger.Log($"[fermat] BuildContourLevels stop level={level}: raw offset empty.");
                break;
            }

            int before = levels.Count;
            // AddLevel adds nothing when no loop survives filtering, and that is detected by the
            // unchanged level count.
            AddLevel(levels, level, offset, lineWidth, minLength);
            if (levels.Count == before || levels[levels.Count - 1].Count == 0)
            {
                GlobalDebugger.Log($"[fermat] BuildContourLevels stop level={level}: no usable loops after filtering.");
                break;
            }
        }

        return levels;
    }

    /// <summary>
    /// Converts raw Clipper paths into nodes for one level, drops loops that fail IsUsableLoop and
    /// appends the rest. Ids continue from the number of nodes already stored, so they are unique
    /// across all levels and follow creation order. Example: levels of 2 and 3 nodes already
    /// present give the new nodes ids 5, 6 and so on.
    /// </summary>
    private static void AddLevel(
        List<List<ContourNode>> levels,
        int level,
        PathsD rawPaths,
        double lineWidth,
        double minLength)
    {
        var loops = NormalizeRawPaths(rawPaths);
        var nodes = loops
            .Select(loop => CreateNode(level, loop, lineWidth))
            .Where(node => IsUsableLoop(node, lineWidth, minLength))
            .ToList();
        {
            string sb = "fermat_add_level";
            GlobalDebugger.LogLimited(sb, $"[fermat] AddLevel level={level} usableLoops={nodes.Count} holes={nodes.Count(l => l.IsHole)} outers={nodes.Count(l => !l.IsHole)} rawCount={rawPaths?.Count ?? 0}", 2000);
        }
        if (nodes.Count == 0)
        {
            return;
        }

        {
            int nextId = levels.Sum(l => l.Count);
            foreach (var node in nodes)
            {
                node.Id = nextId++;
            }
        }
        levels.Add(nodes);
    }

    /// <summary>
    /// Offsets closed material paths in Clipper's integer space. Coordinates are scaled by 10000,
    /// so offsets resolve to 0.0001 units, with mitered joins and a miter limit of 10. Negative
    /// distances shrink the material. A null source returns an empty set; an empty source or a
    /// distance below 1e-12 returns the source unchanged.
    /// </summary>
    private static PathsD OffsetMaterialPaths(PathsD source, double distance)
    {
        if (source == null || source.Count == 0 || Math.Abs(distance) < 1e-12)
        {
            return source ?? new PathsD();
        }

        const double scale = 10000.0;
        const double inverseScale = 1.0 / scale;
        var scaled = Clipper2Lib.Clipper.ScalePaths64(source, scale);
        var offset = new ClipperOffset(10.0, 0.07 * scale);
        offset.AddPaths(scaled, JoinType.Miter, EndType.Polygon);
        var offsetSolution = new Paths64();
        offset.Execute(distance * scale, offsetSolution);

        {
            string sb = "fermat_offset_material";
            GlobalDebugger.LogLimited(sb, $"[fermat] OffsetMaterial distance={distance:F4} source={source.Count} solution={offsetSolution.Count}", 2000);
        }
        var result = Clipper2Lib.Clipper.ScalePathsD(offsetSolution, inverseScale);
        return result;
    }

    /// <summary>
    /// Runs an even-odd union on the raw paths into a PolyTreeD, so overlapping offset output is
    /// merged and each loop's nesting depth tells outer from hole. ClipperD is built with 4 decimal
    /// places of precision.
    /// </summary>
    private static List<LoopInfo> NormalizeRawPaths(PathsD rawPaths)
    {
        var loops = new List<LoopInfo>();
        if (rawPaths == null || rawPaths.Count == 0)
        {
            return loops;
        }

        var clipper = new ClipperD(4);
        clipper.AddSubject(rawPaths);
        var polyTree = new PolyTreeD();
        clipper.Execute(ClipType.Union, FillRule.EvenOdd, polyTree);

        CollectLoops(polyTree, loops);
        return loops;
    }

    /// <summary>
    /// Walks the tree depth first. The tree root is at level 0 with no polygon; its children at
    /// level 1 are outer boundaries, level 2 holes inside them, and so on, so even levels are
    /// holes. Outers are forced to positive orientation and holes to negative. Each loop is then
    /// closed and kept only with more than three points, at least a triangle plus its closing
    /// point.
    /// </summary>
    private static void CollectLoops(PolyPathD? node, List<LoopInfo> loops)
    {
        if (node == null)
        {
            return;
        }

        if (node.Level > 0 && node.Polygon != null && node.Polygon.Count > 2)
        {
            bool hole = node.Level % 2 == 0;
            var clipperPath = new PathD(node.Polygon);

            bool shouldBePositive = !hole;
            if (Clipper2Lib.Clipper.IsPositive(clipperPath) != shouldBePositive)
            {
                clipperPath.Reverse();
            }

            var polyline = new Polyline(clipperPath.Select(p => new Point3d(p.x, p.y, 0.0)));
            EnsureClosed(polyline);
            if (polyline.Count > 3)
            {
                double area = SignedArea(polyline);
                {
                    string sb = "fermat_collect_loop";
                    GlobalDebugger.LogLimited(sb, $"[fermat] CollectLoop treeLevel={node.Level} hole={hole} positive={Clipper2Lib.Clipper.IsPositive(clipperPath)} area={area:F4} len={polyline.Length:F4} bbox={FormatBounds(polyline.BoundingBox)}", 5000);
                }
                loops.Add(new LoopInfo(polyline, hole));
            }
        }

        foreach (PolyPathD child in node)
        {
            CollectLoops(child, loops);
        }
    }

    /// <summary>
    /// Caches what later steps reuse per loop: length, signed area, bounds, the vertex-average
    /// centroid, and the arc-length samples read by ComputeOwnedLengths. EnsureClosed edits the
    /// loop it is given.
    /// </summary>
    private static ContourNode CreateNode(int level, LoopInfo loopInfo, double lineWidth)
    {
        var polyline = loopInfo.Loop;
        EnsureClosed(polyline);
        double length = polyline.Length;
        var node = new ContourNode
        {
            Level = level,
            Loop = polyline,
            Curve = new PolylineCurve(polyline),
            Length = length,
            Area = SignedArea(polyline),
            Bounds = polyline.BoundingBox,
            Centroid = AveragePoint(polyline),
            IsHole = loopInfo.IsHole,
        };

        node.Samples = SampleClosedPolyline(polyline, length, lineWidth);
        return node;
    }

    /// <summary>
    /// Rejects loops with fewer than four points, length below max(minLength, 1.5 widths), or
    /// absolute area below 0.05 width squared. Example: width 0.4 and minLength 0 reject loops
    /// shorter than 0.6 or enclosing less than 0.008.
    /// </summary>
    private static bool IsUsableLoop(ContourNode node, double lineWidth, double minLength)
    {
        if (node == null)
        {
            return false;
        }

        if (node.Loop.Count < 4)
        {
            return false;
        }

        if (node.Length < Math.Max(minLength, lineWidth * 1.5))
        {
            return false;
        }

        if (Math.Abs(node.Area) < lineWidth * lineWidth * 0.05)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Links each node on level k + 1 to one node on level k with the same hole flag, filling
    /// Parent and Children. Candidates must pass AreAdjacent. Each pair gets a weight, and edges
    /// are applied in ascending weight, so a child keeps the first, lowest-weight parent it meets.
    /// Children still without a parent take the same-flag parent whose loop is nearest their
    /// centroid. Level-0 nodes never get a parent here.
    /// </summary>
    private static void BuildContourTree(List<List<ContourNode>> levels, double lineWidth)
    {
        if (levels == null || levels.Count < 2)
        {
            return;
        }

        for (int level = 0; level < levels.Count - 1; level++)
        {
            var parentNodes = levels[level];
            var childNodes = levels[level + 1];
            if (parentNodes.Count == 0 || childNodes.Count == 0)
            {
                continue;
            }

            var edges = new List<ContourEdge>();
            foreach (var parent in parentNodes)
            {
                var candidates = childNodes
                    .Where(child => child.IsHole == parent.IsHole)
                    .Where(child => AreAdjacent(parent, child, lineWidth))
                    .ToList();
                {
                    string sb = "fermat_tree_parent";
                    GlobalDebugger.LogLimited(sb, $"[fermat] Tree level={level}->{level + 1} parent={parent.Id} hole={parent.IsHole} candidates={candidates.Count} childrenTotal={childNodes.Count}", 5000);
                }

                if (candidates.Count == 0)
                {
                    continue;
                }

                // Weight is the parent length nearest this child plus a tenth of the
                // centroid-to-loop distance; a candidate that owns none of the parent gets
                // lineWidth in place of the owned length. Example: owned 3.0 and distance 0.5 give
                // 3.05; owned 0 with width 0.4 and distance 2 gives 0.6.
                var owned = ComputeOwnedLengths(parent, candidates, lineWidth);
                foreach (var child in candidates)
                {
                    double ownedLength = owned.TryGetValue(child, out double own) ? own : 0.0;
                    double distance = Math.Sqrt(DistanceSquaredToPolyline(child.Centroid, parent.Loop));
                    double weight = ownedLength > 0.0
                        ? ownedLength + distance * 0.1
                        : lineWidth + distance * 0.1;
                    edges.Add(new ContourEdge(parent, child, weight));
                }
            }

            // OrderBy is a stable sort, so equal weights keep the order in which parents and
            // candidates were listed.
            foreach (var edge in edges.OrderBy(e => e.Weight))
            {
                if (edge.Child.Parent != null)
                {
                    continue;
                }

                edge.Child.Parent = edge.Parent;
                edge.Parent.Children.Add(edge.Child);
                {
                    string sb = "fermat_tree_edge";
                    GlobalDebugger.LogLimited(sb, $"[fermat] Tree edge parent={edge.Parent.Id} child={edge.Child.Id} level={edge.Parent.Level}->{edge.Child.Level} hole={edge.Child.IsHole} weight={edge.Weight:F4}", 5000);
                }
            }

            // Orphans are children that no edge reached. If no parent has the same hole flag, the
            // child keeps no parent and is never reached from a root by BuildPath.
            foreach (var orphan in childNodes.Where(c => c.Parent == null))
            {
                var fallback = parentNodes
                    .Where(p => p.IsHole == orphan.IsHole)
                    .OrderBy(p => DistanceSquaredToPolyline(orphan.Centroid, p.Loop))
                    .FirstOrDefault();

                if (fallback == null)
                {
                    continue;
                }

                orphan.Parent = fallback;
                fallback.Children.Add(orphan);
                {
                    string sb = "fermat_tree_orphan";
                    GlobalDebugger.LogLimited(sb, $"[fermat] Tree orphan assigned parent={fallback.Id} child={orphan.Id} level={fallback.Level}->{orphan.Level} hole={orphan.IsHole} dist={Math.Sqrt(DistanceSquaredToPolyline(orphan.Centroid, fallback.Loop)):F4}", 2000);
                }
            }

            int assigned = childNodes.Count(c => c.Parent != null);
            GlobalDebugger.Log($"[fermat] Tree level={level}->{level + 1} parents={parentNodes.Count} children={childNodes.Count} edges={edges.Count} assigned={assigned} unassigned={childNodes.Count - assigned}");

            // Children are ordered by centroid distance to the parent loop, which is the order
            // BuildPath splices them in.
            foreach (var parent in parentNodes)
            {
                parent.Children.Sort((a, b) =>
                    DistanceSquaredToPolyline(a.Centroid, parent.Loop)
                        .CompareTo(DistanceSquaredToPolyline(b.Centroid, parent.Loop)));
            }
        }
    }

    /// <summary>
    /// Runs a cheap bounding-box rejection first: the boxes must overlap once the parent's box is
    /// inflated by three widths, unless a corner of one box lies inside the other. After that,
    /// either centroid lying inside the other loop counts as adjacent. Otherwise a centroid within
    /// 2.75 widths of the other loop does; with width 0.4 that distance is 1.1.
    /// </summary>
    private static bool AreAdjacent(ContourNode parent, ContourNode child, double lineWidth)
    {
        if (parent == null || child == null)
        {
            return false;
        }

        var inflated = parent.Bounds;
        inflated.Inflate(lineWidth * 3.0);

        if (!BoundsOverlap(inflated, child.Bounds))
        {
            bool contained = parent.Bounds.Contains(child.Bounds.Min) ||
                             parent.Bounds.Contains(child.Bounds.Max) ||
                             child.Bounds.Contains(parent.Bounds.Min) ||
                             child.Bounds.Contains(parent.Bounds.Max);
            if (!contained)
            {
                return false;
            }
        }

        if (ContainsPoint(parent.Curve, child.Centroid) || ContainsPoint(child.Curve, parent.Centroid))
        {
            return true;
        }

        double distance = lineWidth * 2.75;
        double distanceSquared = distance * distance;
        return DistanceSquaredToPolyline(child.Centroid, parent.Loop) <= distanceSquared ||
               DistanceSquaredToPolyline(parent.Centroid, child.Loop) <= distanceSquared;
    }

    /// <summary>
    /// Splits the parent's length among candidate children by giving each parent sample to the
    /// nearest child loop; each sample is worth parent length / sample count. Example: length 40
    /// with 200 samples makes each sample 0.2, so a child nearest to 30 samples owns 6. Children
    /// nearest to no sample are absent from the result.
    /// </summary>
    private static Dictionary<ContourNode, double> ComputeOwnedLengths(
        ContourNode parent,
        List<ContourNode> children,
        double lineWidth)
    {
        var owned = new Dictionary<ContourNode, double>();
        if (parent.Samples.Count == 0 || children.Count == 0)
        {
            return owned;
        }

        double increment = parent.Length / parent.Samples.Count;
        foreach (var point in parent.Samples)
        {
            ContourNode? best = null;
            double bestDistance = double.PositiveInfinity;
            foreach (var child in children)
            {
                double distance = DistanceSquaredToPolyline(point, child.Loop);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = child;
                }
            }

            if (best == null)
            {
                continue;
            }

            if (!owned.ContainsKey(best))
            {
                owned[best] = 0.0;
            }

            owned[best] += increment;
        }

        return owned;
    }

    // -------------------------------------------------------------------------
    // Ordered-path construction (async-slicer style child-chain + splice)
    // -------------------------------------------------------------------------

    private static List<Point3d> BuildPath(
        ContourNode root,
        double lineWidth,
        double minLength,
        double tolerance,
        Point3d? startPoint,
        List<string>? diagnostics)
    {
        // Builds the path for one subtree; a null root gives an empty list. A chain ending in a
        // node with two or more children recurses into each child, so recursion depth follows the
        // number of branching points, not the level count.
        if (root == null)
        {
            return new List<Point3d>();
        }

        // Build the root-child chain: starting from the root, follow the only child
        // while there is exactly one. The last node in the chain is where branching
        // children are spliced into the path.
        var chain = new List<ContourNode>();
        var current = root;
        chain.Add(current);
        while (current.Children.Count == 1)
        {
            current = current.Children[0];
            chain.Add(current);
        }

        {
            string sb = "fermat_build_path";
            GlobalDebugger.LogLimited(sb, $"[fermat] BuildPath root={root.Id} chain={string.Join(">", chain.Select(n => n.Id))} stop={current.Id} stopChildren={current.Children.Count}", 2000);
        }

        // The whole single-child chain becomes one Fermat spiral, outermost loop first. startPoint
        // steers only the seam of the chain's first loop.
        var path = GenerateFermatSpiral(
            chain.Select(n => n.Loop).ToList(),
            lineWidth,
            tolerance,
            startPoint,
            diagnostics,
            root.Id);

        // The stop node has either no children or at least two; with none, the spiral is returned
        // as built.
        foreach (var child in current.Children)
        {
            // Splice children onto the parent path. The child starts at the closest
            // point on the child loop to the parent loop.
            var childStart = ClosestPointOnFirstLoopToSecondLoop(child.Loop, current.Loop);
            {
                string sb = "fermat_child_start";
                GlobalDebugger.LogLimited(sb, $"[fermat] Child start parent={current.Id} child={child.Id} point={(childStart.HasValue ? FormatPoint(childStart.Value) : "<none>")}", 5000);
            }
            // The child's closest point to the parent loop becomes the requested start of its own
            // subtree, so its seam lands on the side nearest the parent.
            var childPath = BuildPath(child, lineWidth, minLength, tolerance, childStart, diagnostics);
            if (childPath.Count < 2)
            {
                continue;
            }

            path = SpliceChildPath(path, childPath, lineWidth, tolerance);
        }

        return CleanOpenPath(path, tolerance);
    }

    /// <summary>
    /// Produces one open path covering every contour of a chain, outermost first. Contours at even
    /// indices are joined into an inward spiral at twice the spacing, and odd ones into a second
    /// spiral that is reversed to run outward. A merge transition from contour 0 to contour 1
    /// decides where the inward spiral starts and where the outward one ends. The combined path
    /// closes back onto contour 0 and is then opened at the outer seam.
    /// </summary>
    private static List<Point3d> GenerateFermatSpiral(
        IReadOnlyList<Polyline> contours,
        double distance,
        double tolerance,
        Point3d? startPoint,
        List<string>? diagnostics,
        int rootId)
    {
        if (contours == null || contours.Count == 0)
        {
            return new List<Point3d>();
        }

        var outerSeam = SelectOuterSeam(contours[0], startPoint, distance, tolerance);
        var alignedChain = BuildAlignedSeamChain(contours, outerSeam, distance, tolerance);
        // A corner seam is kept only when every contour received a seam and every corner join can
        // be a smooth line intersection. Otherwise the seam moves to a segment and the chain is
        // re-aligned.
        if (outerSeam.Type == SeamFeatureType.Corner &&
            (alignedChain.Count != contours.Count ||
             !CanUseSmoothCornerTransitions(alignedChain, distance, tolerance)))
        {
            diagnostics?.Add(
                $"seam root={rootId} strategy=flat-step reason=corner-transition-unavailable");
            outerSeam = SelectSegmentSeam(contours[0], startPoint, tolerance);
            alignedChain = BuildAlignedSeamChain(contours, outerSeam, distance, tolerance);
        }

        // If the seam chain stops short of the last contour, the root yields an empty path, which
        // Generate drops as shorter than two points.
        if (alignedChain.Count != contours.Count)
        {
            diagnostics?.Add(
                $"seam root={rootId} status=failed aligned={alignedChain.Count} contours={contours.Count}");
            return new List<Point3d>();
        }

        diagnostics?.Add(
            $"seam root={rootId} level=0 " +
            $"type={outerSeam.Type} source={outerSeam.Source} " +
            $"point={FormatReplayPoint(outerSeam.Point)} feature={outerSeam.FeatureIndex} " +
            $"angleDeg={FormatNumber(outerSeam.Angle * 180.0 / Math.PI)} " +
            $"segmentLength={FormatNumber(outerSeam.SegmentLength)}");
        for (int ci = 1; ci < alignedChain.Count; ci++)
        {
            var seam = alignedChain[ci].Seam;
            diagnostics?.Add(
                $"seam root={rootId} level={ci} " +
                $"type={seam.Type} source={seam.Source} " +
                $"point={FormatReplayPoint(seam.Point)} feature={seam.FeatureIndex} " +
                $"angleDeg={FormatNumber(seam.Angle * 180.0 / Math.PI)} " +
                $"segmentLength={FormatNumber(seam.SegmentLength)}");
        }

        // A single contour has no partner loop: GenerateSpiral cuts it about one spacing short of
        // its start, and EnsurePathStartsAtSeam orients the result at the seam.
        if (contours.Count == 1)
        {
            GlobalDebugger.LogLimited("fermat_local_spiral", "[fermat] Local spiral single contour.", 2000);
            var singlePath = GenerateSpiral(
                alignedChain, distance, tolerance, outerSeam.Point, true,
                outerSeam.Type == SeamFeatureType.Corner, diagnostics, rootId, "single");
            return EnsurePathStartsAtSeam(
                singlePath, outerSeam.Point, distance, tolerance, diagnostics, rootId);
        }

        // Even indices 0, 2, 4... and odd indices 1, 3, 5... each form loops two levels apart,
        // which is why both spirals below use twice the line spacing.
        var even = new List<AlignedContour>();
        var odd = new List<AlignedContour>();
        for (int i = 0; i < alignedChain.Count; i++)
        {
            if ((i & 1) == 0)
            {
                even.Add(alignedChain[i]);
            }
            else
            {
                odd.Add(alignedChain[i]);
            }
        }

        Point3d? oddStart = null;
        Point3d? spiralJoinGap = null;
        // Contour 0 rotated to start at the outer seam; every merge transition below measures its
        // cut distance along this list.
        var evenLoopVertices = RotateClosedLoop(even[0].Loop, outerSeam.Point, tolerance);
        var evenPoints = PolylinePoints(evenLoopVertices);
        // The sharp-corner path is tried only when every seam in the chain is a corner. If it
        // self-intersects, it is discarded and the general transitions below run.
        bool cornerSeamChain = outerSeam.Type == SeamFeatureType.Corner &&
                               alignedChain.All(contour => contour.Seam.Type == SeamFeatureType.Corner);
        if (cornerSeamChain && odd.Count > 0 &&
            TryGenerateSharpCornerFermatSpiral(
                even.Select(contour => contour.Loop).ToList(),
                odd.Select(contour => contour.Loop).ToList(),
                outerSeam.Point,
                tolerance,
                out var sharpCornerPath))
        {
            sharpCornerPath = CleanFermatPath(sharpCornerPath, distance, tolerance);
            if (!HasSelfIntersection(sharpCornerPath, tolerance))
            {
                diagnostics?.Add(
                    $"transition root={rootId} group=merge mode=corner-chain fallback=false");
                GlobalDebugger.LogLimited(
                    "fermat_corner_seam",
                    $"[fermat] Sharp corner seam start={FormatPoint(sharpCornerPath[0])} end={FormatPoint(sharpCornerPath[sharpCornerPath.Count - 1])} gap={sharpCornerPath[0].DistanceTo(sharpCornerPath[sharpCornerPath.Count - 1]):F4}",
                    2000);
                return sharpCornerPath;
            }

            GlobalDebugger.LogLimited(
                "fermat_corner_seam_rejected",
                "[fermat] Rejected sharp corner seam because it self-intersects.",
                2000);
        }
        // The merge join from contour 0 to contour 1 is searched in a fixed order, and the first
        // success wins: smooth intersection, flat step, tangent, perpendicular, then a plain
        // offset cut at two spacings. spiralJoinGap is where the inward spiral starts on contour
        // 0, and oddStart where the outward spiral ends on contour 1. If all fail, both stay empty
        // and the seams are used.
        if (odd.Count > 0)
        {
            if (TryFindSmoothIntersectionTransition(
                    evenPoints,
                    odd[0].Loop,
                    odd[0].Seam.Point,
                    distance,
                    tolerance,
                    out double smoothCutDistance,
                    out var smoothTarget,
                    out var smoothMode))
            {
                spiralJoinGap = PointAtDistance(evenPoints, smoothCutDistance);
                oddStart = smoothTarget;
                diagnostics?.Add(
                    $"transition root={rootId} group=merge mode={smoothMode} class=smooth fallback=false " +
                    $"exit={FormatReplayPoint(spiralJoinGap.Value)} target={FormatReplayPoint(oddStart.Value)} " +
                    $"reserved={FormatNumber(TotalLength(evenPoints) - smoothCutDistance)}");
            }
            else if (TryFindFlatSteppedTransition(
                    evenPoints,
                    odd[0].Loop,
                    distance,
                    tolerance,
                    out double flatCutDistance,
                    out var flatTarget,
                    out var flatMode))
            {
                spiralJoinGap = PointAtDistance(evenPoints, flatCutDistance);
                oddStart = flatTarget;
                diagnostics?.Add(
                    $"transition root={rootId} group=merge mode={flatMode} class=stepped fallback=true " +
                    $"exit={FormatReplayPoint(spiralJoinGap.Value)} target={FormatReplayPoint(oddStart.Value)} " +
                    $"reserved={FormatNumber(TotalLength(evenPoints) - flatCutDistance)} " +
                    $"connector={FormatNumber(spiralJoinGap.Value.DistanceTo(oddStart.Value))} " +
                    $"spacing={FormatNumber(distance)}");
            }
            else if (TryFindShapeAlignedTransition(evenPoints, odd[0].Loop, distance, tolerance, out double shapeCutDistance, out var shapeTarget))
            {
                spiralJoinGap = PointAtDistance(evenPoints, shapeCutDistance);
                oddStart = shapeTarget;
                diagnostics?.Add(
                    $"transition root={rootId} group=merge mode=tangent fallback=true");
            }
            else if (TryFindPerpendicularTransition(evenPoints, odd[0].Loop, distance, tolerance, outerSeam.Type == SeamFeatureType.Corner, out double perpCutDistance, out var perpTarget))
            {
                spiralJoinGap = PointAtDistance(evenPoints, perpCutDistance);
                oddStart = perpTarget;
                diagnostics?.Add(
                    $"transition root={rootId} group=merge mode=perpendicular fallback=true");
            }
            else if (TryFindOffsetCutDistance(evenPoints, distance * 2.0, tolerance, out double offsetCutDistance))
            {
                spiralJoinGap = PointAtDistance(evenPoints, offsetCutDistance);
                // In offset mode the odd spiral's end is requested at the same point on contour 0,
                // and RotateClosedLoop moves it to the nearest point on contour 1.
                oddStart = spiralJoinGap;
                diagnostics?.Add(
                    $"transition root={rootId} group=merge mode=offset fallback=true");
            }
        }

        // The inward spiral over contours 0, 2, 4... begins at the join point when one was found,
        // otherwise at the outer seam.
        var evenPath = GenerateSpiral(
            even,
            distance * 2.0,
            tolerance,
            spiralJoinGap ?? outerSeam.Point,
            false,
            outerSeam.Type == SeamFeatureType.Corner,
            diagnostics,
            rootId,
            "even");

        if (odd.Count == 0)
        {
            return EnsurePathStartsAtSeam(
                evenPath, outerSeam.Point, distance, tolerance, diagnostics, rootId);
        }

        // For corner seams, the outward spiral's end moves to one spacing from where the inward
        // path crosses contour 1, on the side toward the chosen target.
        if (outerSeam.Type == SeamFeatureType.Corner &&
            oddStart.HasValue &&
            TryAlignContourExitToBridge(
                evenPath,
                odd[0].Loop,
                oddStart.Value,
                distance,
                tolerance,
                out var alignedOddStart,
                out var bridgeCrossing))
        {
            GlobalDebugger.LogLimited(
                "fermat_bridge_aligned_exit",
                $"[fermat] Bridge-aligned contour exit crossing={FormatPoint(bridgeCrossing)} exit={FormatPoint(alignedOddStart)} spacing={distance:F4}",
                2000);
            oddStart = alignedOddStart;
        }

        var oddPath = GenerateSpiral(
            odd,
            distance * 2.0,
            tolerance,
            oddStart ?? odd[0].Seam.Point,
            false,
            outerSeam.Type == SeamFeatureType.Corner,
            diagnostics,
            rootId,
            "odd");
        // The odd spiral is built from contour 1 inward like the even one. Reversing it makes it
        // run from the innermost odd loop out to contour 1, ending at oddStart.
        oddPath.Reverse();
        {
            string sb = "fermat_local_spiral";
            GlobalDebugger.LogLimited(sb, $"[fermat] Local fermat contours={contours.Count} even={even.Count} odd={odd.Count} spiral0Pts={evenPath.Count} spiral1Pts={oddPath.Count} oddStart={(oddStart.HasValue ? FormatPoint(oddStart.Value) : "<none>")}", 2000);
        }

        var result = new List<Point3d>();
        // Appending inward then outward links the two innermost ends with one straight segment.
        // The final join point returns the path to contour 0 and closes it, so
        // EnsurePathStartsAtSeam can cut it open at the seam with a gap of one spacing.
        AppendPoints(result, evenPath, tolerance);
        AppendPoints(result, oddPath, tolerance);
        if (spiralJoinGap.HasValue)
        {
            AppendPoint(result, spiralJoinGap.Value, tolerance);
        }

        result = CleanFermatPath(result, distance, tolerance);
        return EnsurePathStartsAtSeam(
            result, outerSeam.Point, distance, tolerance, diagnostics, rootId);
    }

    /// <summary>
    /// Prefers a corner seam. Each vertex whose interior angle is above tolerance and at most 120
    /// degrees is a candidate, and the one closest to 90 degrees wins, with ties going to the
    /// vertex nearest the projected start. With a start point, only corners within max(0.75 width,
    /// 2 tolerance) of its projection qualify; at width 0.4 that radius is 0.3. With no qualifying
    /// corner the seam falls back to SelectSegmentSeam.
    /// </summary>
    private static SeamDefinition SelectOuterSeam(
        Polyline outerContour,
        Point3d? requestedStart,
        double lineWidth,
        double tolerance)
    {
        // Fewer than three distinct vertices cannot carry a corner, so the first point, or the
        // origin for an empty loop, becomes a segment seam marked fallback.
        var vertices = OpenVertices(outerContour);
        if (vertices.Count < 3)
        {
            var fallbackPoint = outerContour.Count > 0
                ? outerContour[0]
                : Point3d.Origin;
            return new SeamDefinition(
                SeamFeatureType.Segment,
                fallbackPoint,
                0,
                0.0,
                0.0,
                "fallback");
        }

        int requestedVertex = -1;
        Point3d requestedPointOnContour = Point3d.Unset;
        if (requestedStart.HasValue)
        {
            TryProjectToClosedPolyline(
                vertices,
                requestedStart.Value,
                tolerance,
                out requestedPointOnContour,
                out _,
                out _,
                out requestedVertex);
        }

        double maximumCornerProjectionDistance = Math.Max(lineWidth * 0.75, tolerance * 2.0);
        double maximumCornerProjectionDistanceSquared =
            maximumCornerProjectionDistance * maximumCornerProjectionDistance;
        int selectedCorner = -1;
        double selectedAngle = 0.0;
        double selectedAngleDeviation = double.PositiveInfinity;
        double selectedProjectionDistanceSquared = double.PositiveInfinity;
        const double maximumChamferedSeamInteriorAngle = Math.PI * 2.0 / 3.0;

        for (int i = 0; i < vertices.Count; i++)
        {
            double angle = ComputeSeamInteriorAngle(vertices, i, tolerance);
            if (angle <= tolerance || angle > maximumChamferedSeamInteriorAngle)
            {
                continue;
            }

            // Without a start point every corner scores 0 here, so among equally square corners
            // the lowest index wins.
            double projectionDistanceSquared = requestedStart.HasValue && requestedPointOnContour.IsValid
                ? vertices[i].DistanceToSquared(requestedPointOnContour)
                : 0.0;
            if (requestedStart.HasValue &&
                projectionDistanceSquared > maximumCornerProjectionDistanceSquared)
            {
                continue;
            }

            double angleDeviation = Math.Abs(angle - (Math.PI * 0.5));
            if (angleDeviation < selectedAngleDeviation - 1e-12 ||
                (Math.Abs(angleDeviation - selectedAngleDeviation) <= 1e-12 &&
                 projectionDistanceSquared < selectedProjectionDistanceSquared - 1e-12))
            {
                selectedCorner = i;
                selectedAngle = angle;
                selectedAngleDeviation = angleDeviation;
                selectedProjectionDistanceSquared = projectionDistanceSquared;
            }
        }

        if (selectedCorner >= 0)
        {
            return CreateCornerSeam(
                vertices,
                selectedCorner,
                selectedAngle,
                requestedStart.HasValue ? "supplied-near-corner" : "automatic-nearest-90-corner",
                tolerance);
        }

        return SelectSegmentSeam(outerContour, requestedStart, tolerance);
    }

    /// <summary>
    /// Places the seam at the midpoint of the longest edge. Without a start point every edge
    /// competes; with one, only the edge nearest the start's projection and its two neighbours do.
    /// Ties go to the lowest index. Example: candidate edges 2, 3, 4 with lengths 1.0, 2.5, 2.5
    /// give edge 3.
    /// </summary>
    private static SeamDefinition SelectSegmentSeam(
        Polyline contour,
        Point3d? requestedStart,
        double tolerance)
    {
        var vertices = OpenVertices(contour);
        if (vertices.Count < 2)
        {
            var fallbackPoint = contour.Count > 0
                ? contour[0]
                : Point3d.Origin;
            return new SeamDefinition(
                SeamFeatureType.Segment,
                fallbackPoint,
                0,
                0.0,
                0.0,
                "fallback");
        }

        int requestedVertex = -1;
        if (requestedStart.HasValue)
        {
            TryProjectToClosedPolyline(
                vertices,
                requestedStart.Value,
                tolerance,
                out _,
                out _,
                out _,
                out requestedVertex);
        }

        // The projected index names the edge from vertex i to i + 1, so i - 1 and i + 1 are its
        // neighbouring edges. Distinct removes the repeat that appears on a two-vertex loop.
        IEnumerable<int> candidates = requestedStart.HasValue && requestedVertex >= 0
            ? new[]
            {
                PositiveModulo(requestedVertex - 1, vertices.Count),
                requestedVertex,
                (requestedVertex + 1) % vertices.Count,
            }
            : Enumerable.Range(0, vertices.Count);

        int selected = candidates
            .Distinct()
            .OrderByDescending(index => vertices[index].DistanceTo(
                vertices[(index + 1) % vertices.Count]))
            .ThenBy(index => index)
            .First();

        var start = vertices[selected];
        var end = vertices[(selected + 1) % vertices.Count];
        double length = start.DistanceTo(end);
        var point = start + ((end - start) * 0.5);
        return new SeamDefinition(
            SeamFeatureType.Segment,
            point,
            selected,
            0.0,
            length,
            requestedStart.HasValue ? "supplied-local-longest-segment" : "automatic-longest-segment");
    }

    /// <summary>
    /// Carries the outer seam inward one contour at a time by projecting the previous seam point
    /// onto the next loop. A matching corner near that projection is used when the previous seam
    /// was a corner; otherwise the projection becomes a segment seam. Once a seam falls back to a
    /// segment, later contours get only segment seams. The chain stops at the first loop with under
    /// three vertices or no projection.
    /// </summary>
    private static List<AlignedContour> BuildAlignedSeamChain(
        IReadOnlyList<Polyline> contours,
        SeamDefinition outerSeam,
        double lineWidth,
        double tolerance)
    {
        var aligned = new List<AlignedContour>();
        if (contours == null || contours.Count == 0)
        {
            return aligned;
        }

        aligned.Add(new AlignedContour(contours[0], outerSeam));
        var previous = outerSeam;

        for (int i = 1; i < contours.Count; i++)
        {
            var vertices = OpenVertices(contours[i]);
            if (vertices.Count < 3 ||
                !TryProjectToClosedPolyline(
                    vertices,
                    previous.Point,
                    tolerance,
                    out var projectedPoint,
                    out _,
                    out _,
                    out int projectedSegment))
            {
                break;
            }

            if (previous.Type == SeamFeatureType.Corner &&
                TryFindCorrespondingCorner(
                    vertices,
                    projectedPoint,
                    projectedSegment,
                    previous,
                    lineWidth,
                    tolerance,
                    out var correspondingSeam))
            {
                aligned.Add(new AlignedContour(contours[i], correspondingSeam));
                previous = correspondingSeam;
                continue;
            }

            // Segment seams keep the projected point itself, so seams step straight inward between
            // levels.
            double segmentLength = vertices[projectedSegment]
                .DistanceTo(vertices[(projectedSegment + 1) % vertices.Count]);
            var projectedSeam = new SeamDefinition(
                SeamFeatureType.Segment,
                projectedPoint,
                projectedSegment,
                0.0,
                segmentLength,
                previous.Type == SeamFeatureType.Corner
                    ? "aligned-corner-to-segment"
                    : "aligned-segment");
            aligned.Add(new AlignedContour(contours[i], projectedSeam));
            previous = projectedSeam;
        }

        return aligned;
    }

    /// <summary>
    /// Looks for a corner on the inner loop that matches the previous corner seam. Candidates run
    /// from one vertex before to two after the projected edge's start, covering both ends of that
    /// edge and one neighbour each side. A candidate needs an interior angle above tolerance and at
    /// most 120 degrees, must lie within max(1.5 widths, 4 tolerances) of the projection, and needs
    /// each edge direction within 45 degrees of the previous seam's.
    /// </summary>
    private static bool TryFindCorrespondingCorner(
        IReadOnlyList<Point3d> vertices,
        Point3d projected,
        int projectedSegment,
        SeamDefinition previous,
        double lineWidth,
        double tolerance,
        out SeamDefinition seam)
    {
        seam = default;
        var cornerCandidates = new HashSet<int>();
        for (int offset = -1; offset <= 2; offset++)
        {
            cornerCandidates.Add(PositiveModulo(projectedSegment + offset, vertices.Count));
        }

        double maximumProjectionDistance = Math.Max(lineWidth * 1.5, tolerance * 4.0);
        const double maximumAngleDifference = Math.PI / 4.0;
        double bestScore = double.PositiveInfinity;
        int bestCorner = -1;
        double bestAngle = 0.0;
        foreach (int cornerIndex in cornerCandidates.OrderBy(value => value))
        {
            double angle = ComputeSeamInteriorAngle(vertices, cornerIndex, tolerance);
            if (angle <= tolerance || angle > Math.PI * 2.0 / 3.0)
            {
                continue;
            }

            var candidate = CreateCornerSeam(
                vertices,
                cornerIndex,
                angle,
                "aligned-corner",
                tolerance);

            double projectionDistance = candidate.Point.DistanceTo(projected);
            if (projectionDistance > maximumProjectionDistance)
            {
                continue;
            }

            double incomingDifference = ComputeVectorAngle(
                previous.IncomingDirection,
                candidate.IncomingDirection);
            double outgoingDifference = ComputeVectorAngle(
                previous.OutgoingDirection,
                candidate.OutgoingDirection);
            double directionDifference = Math.Max(incomingDifference, outgoingDifference);
            if (directionDifference > maximumAngleDifference)
            {
                continue;
            }

            // Lower score wins, and because ties are skipped, the lowest candidate index keeps a
            // tie. Example: direction differences 0.05 and 0.05 radians, projection 0.2 at width
            // 0.4, and angle difference 0.1 give 0.1 + 0.075 + 0.01 = 0.185.
            double score = incomingDifference
                         + outgoingDifference
                         + (projectionDistance / Math.Max(lineWidth, tolerance)) * 0.15
                         + Math.Abs(angle - previous.Angle) * 0.1;
            if (score >= bestScore)
            {
                continue;
            }

            bestScore = score;
            bestCorner = cornerIndex;
            bestAngle = angle;
        }

        if (bestCorner < 0)
        {
            return false;
        }

        seam = CreateCornerSeam(vertices, bestCorner, bestAngle, "aligned-corner", tolerance);
        return true;
    }

    /// <summary>
    /// Builds a corner seam at a vertex with unit incoming (previous to corner) and outgoing
    /// (corner to next) directions, which TryFindCorrespondingCorner compares between levels. A
    /// zero-length edge leaves that direction Unset.
    /// </summary>
    private static SeamDefinition CreateCornerSeam(
        IReadOnlyList<Point3d> vertices,
        int cornerIndex,
        double angle,
        string source,
        double tolerance)
    {
        var previous = vertices[PositiveModulo(cornerIndex - 1, vertices.Count)];
        var corner = vertices[cornerIndex];
        var next = vertices[(cornerIndex + 1) % vertices.Count];
        var incoming = corner - previous;
        var outgoing = next - corner;
        if (!TryUnitize(ref incoming))
        {
            incoming = Vector3d.Unset;
        }

        if (!TryUnitize(ref outgoing))
        {
            outgoing = Vector3d.Unset;
        }

        return new SeamDefinition(
            SeamFeatureType.Corner,
            corner,
            cornerIndex,
            angle,
            0.0,
            source,
            incoming,
            outgoing);
    }

    /// <summary>
    /// Builds the whole chain from straight corner-to-corner joins. Both spirals come from
    /// TryGenerateCornerAlignedSpiral, the odd one is reversed, and its last stroke is carried on
    /// to the outer loop beside the start corner. The two spirals meet in one straight segment
    /// between their innermost ends. Returns false when any loop cannot be joined this way.
    /// </summary>
    private static bool TryGenerateSharpCornerFermatSpiral(
        IReadOnlyList<Polyline> evenContours,
        IReadOnlyList<Polyline> oddContours,
        Point3d cornerStart,
        double tolerance,
        out List<Point3d> path)
    {
        path = new List<Point3d>();
        if (!TryGenerateCornerAlignedSpiral(evenContours, cornerStart, tolerance, out var evenPath) ||
            !TryGenerateCornerAlignedSpiral(oddContours, cornerStart, tolerance, out var oddPath))
        {
            return false;
        }

        // Run the odd spiral backwards and extend its final stroke to the
        // outer even contour next to the starting corner.
        oddPath.Reverse();
        if (oddPath.Count < 2 ||
            !TryExtendPathEndToBoundary(
                oddPath,
                evenContours[0],
                cornerStart,
                tolerance,
                out var nextEvenCornerGuide))
        {
            return false;
        }

        // The last point, the first odd loop's own corner, is replaced by the point where that
        // stroke meets the outer loop.
        oddPath.RemoveAt(oddPath.Count - 1);
        AppendPoint(oddPath, nextEvenCornerGuide, tolerance);

        AppendPoints(path, evenPath, tolerance);
        AppendPoints(path, oddPath, tolerance);
        return path.Count >= 2;
    }

    /// <summary>
    /// Strings the contours together at matching corners. Each loop is rotated to start at its
    /// vertex nearest the previous loop's corner and walked up to the vertex before that corner. It
    /// is then left where its closing edge's line meets the line of the next loop's first edge. The
    /// last loop closes onto its own corner, and every loop needs at least three vertices.
    /// </summary>
    private static bool TryGenerateCornerAlignedSpiral(
        IReadOnlyList<Polyline> contours,
        Point3d cornerGuide,
        double tolerance,
        out List<Point3d> path)
    {
        path = new List<Point3d>();
        if (contours == null || contours.Count == 0)
        {
            return false;
        }

        var rotatedContours = new List<List<Point3d>>(contours.Count);
        var guide = cornerGuide;
        foreach (var contour in contours)
        {
            var vertices = OpenVertices(contour);
            if (vertices.Count < 3)
            {
                return false;
            }

            // Nesting tools can snap a theoretical 90-degree offset vertex by
            // a tiny amount. Choose the actual vertex nearest the previous
            // loop's corner, so all loops share the same projected direction.
            int nearestVertex = 0;
            double nearestDistance = double.PositiveInfinity;
            for (int i = 0; i < vertices.Count; i++)
            {
                double distance = vertices[i].DistanceToSquared(guide);
                if (distance >= nearestDistance)
                {
                    continue;
                }

                nearestDistance = distance;
                nearestVertex = i;
            }

            guide = vertices[nearestVertex];
            rotatedContours.Add(PolylinePoints(RotateClosedLoop(contour, guide, tolerance)));
        }

        for (int contourIndex = 0; contourIndex < rotatedContours.Count; contourIndex++)
        {
            var current = rotatedContours[contourIndex];
            if (current.Count < 4)
            {
                return false;
            }

            if (contourIndex == 0)
            {
                AppendPoint(path, current[0], tolerance);
            }

            // The first point is emitted only for the first loop; for later loops the transition
            // point stands in for it. The final point, a repeat of the start corner, is replaced
            // by the next transition.
            for (int i = 1; i < current.Count - 1; i++)
            {
                AppendPoint(path, current[i], tolerance);
            }

            if (contourIndex + 1 >= rotatedContours.Count)
            {
                // The last loop closes back onto its own corner.
                AppendPoint(path, current[0], tolerance);
                continue;
            }

            var next = rotatedContours[contourIndex + 1];
            if (next.Count < 4 ||
                !TryIntersectInfiniteLines(
                    current[current.Count - 2],
                    current[0],
                    next[0],
                    next[1],
                    tolerance,
                    out var transition,
                    out double currentT,
                    out double nextT))
            {
                return false;
            }

            // A sharp-corner connector may extend its incoming segment to the
            // first segment of the next loop. The intersection must lie on the
            // incoming segment and not beyond the end of the next segment.
            double currentTolerance = tolerance / Math.Max(
                current[current.Count - 2].DistanceTo(current[0]),
                tolerance);
            double nextTolerance = tolerance / Math.Max(next[0].DistanceTo(next[1]), tolerance);
            if (currentT < -currentTolerance ||
                currentT > 1.0 + currentTolerance ||
                nextT > 1.0 + nextTolerance)
            {
                GlobalDebugger.LogLimited(
                    "fermat_corner_seam_rejected",
                    $"[fermat] Rejected corner seam currentT={currentT:F4} nextT={nextT:F4}",
                    2000);
                return false;
            }

            AppendPoint(path, transition, tolerance);
        }

        return path.Count >= 2;
    }

    /// <summary>
    /// Casts a ray from the path's last point along its last segment. Returns the nearest hit
    /// beyond tolerance on the two boundary edges that meet at the boundary vertex nearest
    /// boundaryCorner. Other edges are not tested, so a stroke that meets the boundary elsewhere
    /// fails.
    /// </summary>
    private static bool TryExtendPathEndToBoundary(
        IReadOnlyList<Point3d> path,
        Polyline boundary,
        Point3d boundaryCorner,
        double tolerance,
        out Point3d boundaryEnd)
    {
        boundaryEnd = Point3d.Unset;
        if (path == null || path.Count < 2 || boundary == null || boundary.Count < 2)
        {
            return false;
        }

        var end = path[path.Count - 1];
        var outgoing = end - path[path.Count - 2];
        if (!outgoing.Unitize())
        {
            return false;
        }

        var vertices = OpenVertices(boundary);
        if (vertices.Count < 3)
        {
            return false;
        }

        int cornerIndex = 0;
        double nearestCornerDistance = double.PositiveInfinity;
        for (int i = 0; i < vertices.Count; i++)
        {
            double distance = vertices[i].DistanceToSquared(boundaryCorner);
            if (distance >= nearestCornerDistance)
            {
                continue;
            }

            nearestCornerDistance = distance;
            cornerIndex = i;
        }

        double bestT = double.PositiveInfinity;
        int previousIndex = (cornerIndex - 1 + vertices.Count) % vertices.Count;
        int nextIndex = (cornerIndex + 1) % vertices.Count;
        (Point3d, Point3d)[] segments =
        {
            (vertices[previousIndex], vertices[cornerIndex]),
            (vertices[cornerIndex], vertices[nextIndex]),
        };

        foreach (var segment in segments)
        {
            if (!TryIntersectRaySegment(
                    end,
                    outgoing,
                    segment.Item1,
                    segment.Item2,
                    out var intersection,
                    out double t))
            {
                continue;
            }

            if (t <= tolerance || t >= bestT)
            {
                continue;
            }

            bestT = t;
            boundaryEnd = intersection;
        }

        return boundaryEnd.IsValid;
    }

    /// <summary>
    /// Intersects the infinite lines through a0-a1 and b0-b1 in the XY plane; Z only follows line
    /// a. The parameters place the intersection along each line, so values in 0..1 lie between the
    /// given points. The lines count as parallel when the cross product is at most tolerance times
    /// max(1, |a||b|).
    /// </summary>
    private static bool TryIntersectInfiniteLines(
        Point3d a0,
        Point3d a1,
        Point3d b0,
        Point3d b1,
        double tolerance,
        out Point3d intersection,
        out double aParameter,
        out double bParameter)
    {
        intersection = Point3d.Unset;
        aParameter = 0.0;
        bParameter = 0.0;

        var a = a1 - a0;
        var b = b1 - b0;
        double denominator = (a.X * b.Y) - (a.Y * b.X);
        if (Math.Abs(denominator) <= tolerance * Math.Max(1.0, a.Length * b.Length))
        {
            return false;
        }

        var delta = b0 - a0;
        aParameter = ((delta.X * b.Y) - (delta.Y * b.X)) / denominator;
        bParameter = ((delta.X * a.Y) - (delta.Y * a.X)) / denominator;
        intersection = a0 + (a * aParameter);
        return intersection.IsValid;
    }

    /// <summary>
    /// Uses RhinoCommon's curve self-intersection on the whole path as one polyline. Paths with
    /// fewer than four points are reported as not self-intersecting.
    /// </summary>
    private static bool HasSelfIntersection(IReadOnlyList<Point3d> path, double tolerance)
    {
        if (path == null || path.Count < 4)
        {
            return false;
        }

        var polyline = new Polyline(path);
        var intersections = Rhino.Geometry.Intersect.Intersection.CurveSelf(
            new PolylineCurve(polyline),
            tolerance);
        return intersections != null && intersections.Count > 0;
    }

    /// <summary>
    /// Cleans the path, then, if its ends meet within tolerance, tries to rotate it to the seam and
    /// cut a gap of gapLength before it. When that is not possible, the path is reversed if its end
    /// is nearer the seam than its start. The start's distance from the seam is recorded for
    /// diagnostics.
    /// </summary>
    private static List<Point3d> EnsurePathStartsAtSeam(
        IReadOnlyList<Point3d> path,
        Point3d seam,
        double gapLength,
        double tolerance,
        List<string>? diagnostics,
        int rootId)
    {
        var openedPath = CleanOpenPath(path ?? Array.Empty<Point3d>(), tolerance);
        if (openedPath.Count < 2)
        {
            return openedPath;
        }

        if (openedPath[0].DistanceTo(openedPath[openedPath.Count - 1]) <= tolerance &&
            TryOpenClosedPathAtSeam(openedPath, seam, gapLength, tolerance, out var safelyOpened))
        {
            openedPath = safelyOpened;
        }
        else if (openedPath[openedPath.Count - 1].DistanceToSquared(seam) <
                 openedPath[0].DistanceToSquared(seam))
        {
            openedPath.Reverse();
        }

        double deviation = openedPath[0].DistanceTo(seam);
        diagnostics?.Add(
            $"seam root={rootId} outputStart={FormatReplayPoint(openedPath[0])} " +
            $"requested={FormatReplayPoint(seam)} startDeviation={FormatNumber(deviation)} " +
            $"endpointGap={FormatNumber(openedPath[0].DistanceTo(openedPath[openedPath.Count - 1]))}");
        return openedPath;
    }

    /// <summary>
    /// Rotates a closed path to start at the point nearest the seam, then keeps it from 0 to length
    /// - gapLength. Example: length 20 and gap 0.4 keep 19.6. The result is rejected if it has
    /// fewer than two points or starts farther from the seam than max(4 tolerances, 5% of the gap).
    /// </summary>
    private static bool TryOpenClosedPathAtSeam(
        IReadOnlyList<Point3d> path,
        Point3d seam,
        double gapLength,
        double tolerance,
        out List<Point3d> openedPath)
    {
        openedPath = new List<Point3d>();
        if (path == null || path.Count < 4 || gapLength <= tolerance)
        {
            return false;
        }

        // Only a closed path is rotated to the seam and cut open, leaving a
        // gap of gapLength before the seam.
        if (path[0].DistanceTo(path[path.Count - 1]) > tolerance)
        {
            return false;
        }

        var closed = new Polyline(path);
        EnsureClosed(closed);
        var rotated = RotateClosedLoop(closed, seam, tolerance);
        var rotatedPoints = PolylinePoints(rotated);
        double length = TotalLength(rotatedPoints);
        if (length <= gapLength + tolerance)
        {
            return false;
        }

        openedPath = CutOpenPath(
            rotatedPoints,
            0.0,
            length - gapLength,
            tolerance);
        openedPath = CleanOpenPath(openedPath, tolerance);
        return openedPath.Count >= 2 && openedPath[0].DistanceTo(seam) <= Math.Max(tolerance * 4.0, gapLength * 0.05);
    }

    /// <summary>
    /// Finds where the path crosses the contour and keeps the crossing nearest preferredExit,
    /// measured around the loop from its first vertex. It then moves one spacing from that crossing
    /// toward preferredExit. Example: loop length 10, preferred exit at 2, crossing at 9: forward
    /// (2 - 9) mod 10 = 3 beats backward 7, so with spacing 0.4 the exit lands at 9.4.
    /// </summary>
    private static bool TryAlignContourExitToBridge(
        IReadOnlyList<Point3d> path,
        Polyline contour,
        Point3d preferredExit,
        double spacing,
        double tolerance,
        out Point3d alignedExit,
        out Point3d bridgeCrossing)
    {
        alignedExit = Point3d.Unset;
        bridgeCrossing = Point3d.Unset;
        if (path == null || path.Count < 2 || contour == null || contour.Count < 4 || spacing <= tolerance)
        {
            return false;
        }

        var vertices = OpenVertices(contour);
        var polyline = PolylinePoints(contour);
        double length = TotalLength(polyline);
        if (vertices.Count < 3 || length <= spacing + tolerance)
        {
            return false;
        }

        if (!TryProjectToClosedPolyline(vertices, preferredExit, tolerance, out _, out double preferredDistance, out _))
        {
            return false;
        }

        double bestOffset = double.PositiveInfinity;
        double bestT = 0.0;
        var bestCrossing = Point3d.Unset;
        double pathLength = 0.0;
        for (int vertex = 0; vertex < vertices.Count; vertex++)
        {
            var start = vertices[vertex];
            var end = vertices[(vertex + 1) % vertices.Count];
            double segmentLength = start.DistanceTo(end);
            if (segmentLength <= tolerance)
            {
                pathLength += segmentLength;
                continue;
            }

            for (int index = 0; index < path.Count - 1; index++)
            {
                var bridgeStart = path[index];
                var bridgeEnd = path[index + 1];
                if (bridgeStart.DistanceTo(bridgeEnd) <= tolerance)
                {
                    continue;
                }

                if (!TryIntersectInfiniteLines(
                        bridgeStart,
                        bridgeEnd,
                        start,
                        end,
                        tolerance,
                        out var candidateCrossing,
                        out double bridgeParameter,
                        out double contourParameter))
                {
                    continue;
                }

                // Endpoint slack is tolerance relative to the shorter of the two segments, so the
                // intersection must lie on both segments to within about one tolerance of length.
                double contourTolerance = tolerance / Math.Max(
                    tolerance,
                    Math.Min(bridgeStart.DistanceTo(bridgeEnd), segmentLength));
                if (bridgeParameter < -contourTolerance ||
                    bridgeParameter > 1.0 + contourTolerance ||
                    contourParameter < -contourTolerance ||
                    contourParameter > 1.0 + contourTolerance)
                {
                    continue;
                }

                // Arc position of the crossing on the contour, with the parameter clamped to its
                // segment.
                double contourDistance = pathLength + (segmentLength * Math.Max(0.0, Math.Min(1.0, contourParameter)));
                double wrappedForward = PositiveModulo(preferredDistance - contourDistance, length);
                double wrappedBackward = PositiveModulo(contourDistance - preferredDistance, length);
                double offset = Math.Min(wrappedForward, wrappedBackward);
                if (offset >= bestOffset)
                {
                    continue;
                }

                bestOffset = offset;
                bestCrossing = candidateCrossing;
                bestT = contourDistance;
            }

            pathLength += segmentLength;
        }

        if (!bestCrossing.IsValid)
        {
            return false;
        }

        double forward = PositiveModulo(preferredDistance - bestT, length);
        double backward = PositiveModulo(bestT - preferredDistance, length);
        double sign = forward <= backward ? 1.0 : -1.0;
        double alignedDistance = PositiveModulo(bestT + (sign * spacing), length);
        alignedExit = PointAtDistance(polyline, alignedDistance);
        bridgeCrossing = bestCrossing;
        return alignedExit.IsValid;
    }

    /// <summary>
    /// The result lies in [0, modulus) for any sign of value, and a non-positive modulus gives 0.
    /// Example: -1 mod 10 gives 9.
    /// </summary>
    private static double PositiveModulo(double value, double modulus)
    {
        if (modulus <= 0.0)
        {
            return 0.0;
        }

        double remainder = value % modulus;
        return remainder < 0.0 ? remainder + modulus : remainder;
    }

    /// <summary>
    /// Integer form, used to wrap vertex indices: PositiveModulo(-1, 5) is 4.
    /// </summary>
    private static int PositiveModulo(int value, int modulus)
    {
        if (modulus <= 0)
        {
            return 0;
        }

        int remainder = value % modulus;
        return remainder < 0 ? remainder + modulus : remainder;
    }

    /// <summary>
    /// Turns a list of contours into one inward spiral. Each loop is rotated to start at
    /// currentStart; a transition then fixes how far along the loop to cut and where the next loop
    /// begins, and the loop is kept from its start to that cut. Transitions are tried in order:
    /// smooth intersection (segment seam into corner seam only), flat step, corner exit when
    /// allowed, tangent, perpendicular.
    /// </summary>
    private static List<Point3d> GenerateSpiral(
        IReadOnlyList<AlignedContour> contours,
        double linkDistance,
        double tolerance,
        Point3d? initialStart,
        bool allowCornerTransitions,
        bool preferCornerSnap,
        List<string>? diagnostics,
        int rootId,
        string group)
    {
        var result = new List<Point3d>();
        if (contours == null || contours.Count == 0)
        {
            return result;
        }

        var currentStart = initialStart ?? contours[0].Seam.Point;

        for (int index = 0; index < contours.Count; index++)
        {
            var contour = contours[index];
            var loop = contour.Loop;
            var rotated = RotateClosedLoop(loop, currentStart, tolerance);
            if (rotated.Count < 4)
            {
                continue;
            }

            var vertices = PolylinePoints(rotated);
            var nextContour = index + 1 < contours.Count ? contours[index + 1] : default;
            var nextLoop = index + 1 < contours.Count ? nextContour.Loop : null;
            double cutDistance = 0.0;
            string transitionMode = "offset";
            var nextTarget = Point3d.Unset;
            // Reported as fallback=true in diagnostics; it is set for every transition except the
            // smooth intersection.
            bool modeledCornerOverhang = false;

            if (nextLoop != null)
            {
                double cutTarget = linkDistance;
                if (contours[index].Seam.Type == SeamFeatureType.Segment &&
                    nextContour.Seam.Type == SeamFeatureType.Corner &&
                    TryFindSmoothIntersectionTransition(
                        vertices,
                        nextLoop,
                        nextContour.Seam.Point,
                        cutTarget,
                        tolerance,
                        out cutDistance,
                        out nextTarget,
                        out transitionMode))
                {
                    modeledCornerOverhang = false;
                }
                else if (TryFindFlatSteppedTransition(
                    vertices,
                    nextLoop,
                    cutTarget,
                    tolerance,
                    out cutDistance,
                    out nextTarget,
                    out transitionMode))
                {
                    modeledCornerOverhang = true;
                }
                else if (allowCornerTransitions &&
                    TryFindCornerExitTransition(vertices, nextLoop, cutTarget, tolerance, out cutDistance, out nextTarget))
                {
                    transitionMode = "corner";
                    modeledCornerOverhang = true;
                }
                else if (TryFindShapeAlignedTransition(vertices, nextLoop, cutTarget, tolerance, out cutDistance, out nextTarget))
                {
                    transitionMode = "tangent";
                    modeledCornerOverhang = true;
                }
                else if (TryFindPerpendicularTransition(vertices, nextLoop, cutTarget, tolerance, preferCornerSnap, out cutDistance, out nextTarget))
                {
                    transitionMode = "perpendicular";
                    modeledCornerOverhang = true;
                }
            }

            // A found transition keeps its own cut. Otherwise, as always for the last loop, the
            // loop ends where it last crosses the circle of radius linkDistance around its start,
            // or at 85% of its length if it never does.
            if (!nextTarget.IsValid && !TryFindOffsetCutDistance(vertices, linkDistance, tolerance, out cutDistance))
            {
                cutDistance = Math.Max(tolerance, TotalLength(vertices) * 0.85);
            }

            if (nextLoop != null)
            {
                double totalLength = TotalLength(vertices);
                string transitionClass = transitionMode == "smooth-intersection"
                    ? "smooth"
                    : transitionMode == "flat-step" ? "stepped" : "legacy";
                var exitPoint = PointAtDistance(vertices, cutDistance);
                diagnostics?.Add(
                    $"transition root={rootId} group={group} index={index} mode={transitionMode} " +
                    $"class={transitionClass} fallback={modeledCornerOverhang.ToString().ToLowerInvariant()} " +
                    $"seam={FormatReplayPoint(nextContour.Seam.Point)} target={FormatReplayPoint(nextTarget)} " +
                    $"reserved={FormatNumber(totalLength - cutDistance)} " +
                    $"connector={(nextTarget.IsValid ? FormatNumber(exitPoint.DistanceTo(nextTarget)) : "none")} " +
                    $"spacing={FormatNumber(linkDistance)}");
            }

            // Keeps the loop from its rotated start to the cut; the rest of the loop back to its
            // start is not emitted.
            var part = CutClosedPath(vertices, cutDistance, tolerance);
            if (part.Count < 2)
            {
                continue;
            }

            {
                string sb = "fermat_spiral_cut";
                GlobalDebugger.LogLimited(sb, $"[fermat] Spiral contour len={TotalLength(vertices):F4} link={linkDistance:F4} cut={cutDistance:F4} omitted={TotalLength(vertices) - cutDistance:F4} transition={transitionMode} partPts={part.Count}", 5000);
            }
            AppendPoints(result, part, tolerance);

            // Next contour starts at the transition target, or at its seam when
            // no transition target was found.
            currentStart = nextTarget.IsValid
                ? nextTarget
                : nextLoop != null ? nextContour.Seam.Point : part[part.Count - 1];
        }

        // The combined spiral is cleaned of duplicate and collinear points before it is returned.
        return CleanFermatPath(result, linkDistance, tolerance);
    }

    /// <summary>
    /// Joins the current loop's last edge straight into the next loop's first edge. The next loop
    /// is rotated to start at preferredSeam, and the lines through the two edges are intersected.
    /// The intersection must lie inside the current final segment and not past the next loop's
    /// start along its first edge. The current path is cut there, and the connector to the next
    /// start may be at most three spacings long.
    /// </summary>
    private static bool TryFindSmoothIntersectionTransition(
        IReadOnlyList<Point3d> currentPath,
        Polyline nextContour,
        Point3d preferredSeam,
        double distance,
        double tolerance,
        out double cutDistance,
        out Point3d nextTarget,
        out string mode)
    {
        cutDistance = 0.0;
        nextTarget = Point3d.Unset;
        mode = null;

        if (currentPath == null || currentPath.Count < 4 ||
            nextContour == null || nextContour.Count < 4)
        {
            return false;
        }

        var nextPoints = PolylinePoints(RotateClosedLoop(nextContour, preferredSeam, tolerance));
        if (nextPoints.Count < 4)
        {
            return false;
        }

        var previous = currentPath[currentPath.Count - 2];
        var exit = currentPath[currentPath.Count - 1];
        var target = nextPoints[0];
        var nextSegment = nextPoints[1];
        double exitSegmentLength = previous.DistanceTo(exit);
        double targetSegmentLength = target.DistanceTo(nextSegment);
        if (exitSegmentLength <= tolerance || targetSegmentLength <= tolerance)
        {
            return false;
        }

        // Intersect the line of the last segment of the current loop with the
        // line of the first segment of the next loop.
        if (!TryIntersectInfiniteLines(
                previous,
                exit,
                target,
                nextSegment,
                tolerance,
                out var intersection,
                out double exitParameter,
                out double targetParameter))
        {
            return false;
        }

        // The slack is one tolerance of length on each segment. The next-loop parameter has only
        // an upper bound, so the lines may meet before the next loop's start.
        double exitTolerance = tolerance / exitSegmentLength;
        double targetTolerance = tolerance / targetSegmentLength;
        if (exitParameter < -exitTolerance ||
            exitParameter > 1.0 + exitTolerance ||
            targetParameter > targetTolerance)
        {
            return false;
        }

        // Example: current final segment (0,0) to (10,0), next loop starting at (8,-1) heading to
        // (8,-5). The lines meet at (8,0), so exitDistance is 2, the connector is 1, and the cut
        // lands 2 before the current path's end.
        double exitDistance = intersection.DistanceTo(exit);
        double connectorLength = intersection.DistanceTo(target);
        // Rejects an intersection at either end of the final segment, a zero-length connector, and
        // one longer than three spacings.
        if (exitDistance <= tolerance ||
            exitDistance >= exitSegmentLength - tolerance ||
            connectorLength <= tolerance ||
            connectorLength > distance * 3.0 + tolerance)
        {
            return false;
        }

        var vertices = OpenVertices(new Polyline(nextPoints));
        if (!ValidateSeamConnector(
                currentPath,
                vertices,
                intersection,
                target,
                distance,
                tolerance))
        {
            return false;
        }

        // cutDistance counts from the rotated loop start, so the kept part ends exactly at the
        // intersection.
        cutDistance = TotalLength(currentPath) - exitDistance;
        nextTarget = target;
        mode = "smooth-intersection";
        return true;
    }

    /// <summary>
    /// Checks in advance that a corner-seam chain can be joined smoothly wherever
    /// GenerateFermatSpiral needs it. That means contour 0 to 1 at one spacing, and each step
    /// inside the even and the odd group (i to i + 2) at two spacings. Fewer than two contours need
    /// no joins and pass.
    /// </summary>
    private static bool CanUseSmoothCornerTransitions(
        IReadOnlyList<AlignedContour> contours,
        double distance,
        double tolerance)
    {
        if (contours == null || contours.Count < 2)
        {
            return true;
        }

        // All seams must be corners, and the first transition as well as the
        // even and odd skip transitions must be smooth.
        if (contours.Any(contour => contour.Seam.Type != SeamFeatureType.Corner))
        {
            return false;
        }

        if (!CanUseSmoothCornerTransition(contours[0], contours[1], distance, tolerance))
        {
            return false;
        }

        for (int group = 0; group < 2; group++)
        {
            for (int i = group; i + 2 < contours.Count; i += 2)
            {
                if (!CanUseSmoothCornerTransition(
                        contours[i],
                        contours[i + 2],
                        distance * 2.0,
                        tolerance))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rotates the current loop to its own seam first, the same form GenerateSpiral hands to the
    /// transition search.
    /// </summary>
    private static bool CanUseSmoothCornerTransition(
        AlignedContour current,
        AlignedContour next,
        double distance,
        double tolerance)
    {
        var currentPoints = PolylinePoints(RotateClosedLoop(current.Loop, current.Seam.Point, tolerance));
        return TryFindSmoothIntersectionTransition(
            currentPoints,
            next.Loop,
            next.Seam.Point,
            distance,
            tolerance,
            out _,
            out _,
            out _);
    }

    /// <summary>
    /// Accepts a straight sideways step to the next loop at the current loop's end. The cut is
    /// where the loop last crosses the circle of radius distance around its start, and the tail
    /// after it must be within max(4 tolerances, 5% of distance) of distance. The exit tangent must
    /// be within 10 degrees of parallel to the final direction, and the next loop's tangent at the
    /// projected exit within 15 degrees of it.
    /// </summary>
    private static bool TryFindFlatSteppedTransition(
        IReadOnlyList<Point3d> currentPath,
        Polyline nextContour,
        double distance,
        double tolerance,
        out double cutDistance,
        out Point3d nextTarget,
        out string mode)
    {
        cutDistance = 0.0;
        nextTarget = Point3d.Unset;
        mode = null;

        if (currentPath == null || currentPath.Count < 4 || nextContour == null || nextContour.Count < 4)
        {
            return false;
        }

        double totalLength = TotalLength(currentPath);
        if (totalLength <= distance + tolerance ||
            !TryFindOffsetCutDistance(currentPath, distance, tolerance, out cutDistance))
        {
            return false;
        }

        double reservedLength = totalLength - cutDistance;
        double connectorTolerance = Math.Max(tolerance * 4.0, distance * 0.05);
        // Example: distance 0.4 and tolerance 0.001 give slack max(0.004, 0.02) = 0.02, allowing a
        // tail from 0.38 to 0.42.
        if (Math.Abs(reservedLength - distance) > connectorTolerance)
        {
            return false;
        }

        var exit = PointAtDistance(currentPath, cutDistance);
        if (!TryGetOpenTangentAtDistance(currentPath, cutDistance, tolerance, out var exitTangent) ||
            !TryGetOpenTangentAtDistance(currentPath, totalLength - tolerance, tolerance, out var exitOrientation) ||
            Math.Abs(exitTangent * exitOrientation) < Math.Cos(Math.PI / 18.0))
        {
            return false;
        }

        var vertices = OpenVertices(nextContour);
        if (!TryProjectToClosedPolyline(vertices, exit, tolerance, out nextTarget, out double nextDistance, out _))
        {
            return false;
        }

        if (!TryGetClosedTangentAtDistance(vertices, nextDistance, tolerance, out var nextTangent) ||
            Math.Abs(exitTangent * nextTangent) < Math.Cos(Math.PI / 12.0))
        {
            return false;
        }

        var connector = nextTarget - exit;
        double connectorLength = connector.Length;
        // The connector must be 0.75 to 1.25 spacings long (0.3 to 0.5 at spacing 0.4) and within
        // 15 degrees of perpendicular to the exit tangent.
        if (connectorLength < distance * 0.75 || connectorLength > distance * 1.25 || !TryUnitize(ref connector) ||
            Math.Abs(exitTangent * connector) > Math.Sin(Math.PI / 12.0))
        {
            return false;
        }

        if (!ValidateSeamConnector(currentPath, vertices, exit, nextTarget, distance, tolerance))
        {
            return false;
        }

        mode = "flat-step";
        return true;
    }

    /// <summary>
    /// Rejects a connector that crosses the current path anywhere but its source end, or the next
    /// loop anywhere but its target end. It also rejects a target closer to the current path than
    /// three quarters of the spacing, allowing one tolerance of slack.
    /// </summary>
    private static bool ValidateSeamConnector(
        IReadOnlyList<Point3d> currentPath,
        IReadOnlyList<Point3d> nextVertices,
        Point3d source,
        Point3d target,
        double distance,
        double tolerance)
    {
        if (ConnectorCrossesPath(source, target, currentPath, true, false, tolerance) ||
            ConnectorCrossesClosedLoop(source, target, nextVertices, false, true, tolerance))
        {
            return false;
        }

        // Reject a transition whose target is much closer to the current
        // stroke than the normal inter-stroke spacing.
        double minimumSeparation = Math.Max(tolerance, distance * 0.75);
        return DistanceToOpenPath(currentPath, target) + tolerance >= minimumSeparation;
    }

    /// <summary>
    /// Tests every edge, including the closing edge from the last vertex back to the first, so the
    /// vertex list should not repeat its first point.
    /// </summary>
    private static bool ConnectorCrossesClosedLoop(
        Point3d source,
        Point3d target,
        IReadOnlyList<Point3d> vertices,
        bool allowAtSource,
        bool allowAtTarget,
        double tolerance)
    {
        if (vertices == null || vertices.Count < 2)
        {
            return false;
        }

        for (int i = 0; i < vertices.Count; i++)
        {
            if (ConnectorIntersectsSegment(
                    source,
                    target,
                    vertices[i],
                    vertices[(i + 1) % vertices.Count],
                    allowAtSource,
                    allowAtTarget,
                    tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Open variant: only consecutive pairs are tested, with no wrap-around edge.
    /// </summary>
    private static bool ConnectorCrossesPath(
        Point3d source,
        Point3d target,
        IReadOnlyList<Point3d> path,
        bool allowAtSource,
        bool allowAtTarget,
        double tolerance)
    {
        if (path == null || path.Count < 2)
        {
            return false;
        }

        for (int i = 0; i < path.Count - 1; i++)
        {
            if (ConnectorIntersectsSegment(source, target, path[i], path[i + 1], allowAtSource, allowAtTarget, tolerance))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests in XY whether segment source-target touches segment a-b. Endpoint slack is tolerance
    /// over the shorter length, about one tolerance along either segment. allowAtSource and
    /// allowAtTarget ignore contact at that end of the connector. Parallel segments count only when
    /// collinear within tolerance and overlapping in projection. A segment shorter than tolerance
    /// never counts.
    /// </summary>
    private static bool ConnectorIntersectsSegment(
        Point3d source,
        Point3d target,
        Point3d a,
        Point3d b,
        bool allowAtSource,
        bool allowAtTarget,
        double tolerance)
    {
        var connector = target - source;
        var segment = b - a;
        double connectorLength = connector.Length;
        double segmentLength = segment.Length;
        if (connectorLength <= tolerance || segmentLength <= tolerance)
        {
            return false;
        }

        double denominator = connector.X * segment.Y - connector.Y * segment.X;
        double endpointTolerance = tolerance / Math.Max(tolerance, Math.Min(connectorLength, segmentLength));
        if (Math.Abs(denominator) > tolerance * Math.Max(1.0, connectorLength * segmentLength))
        {
            var delta = a - source;
            double connectorParameter = (delta.X * segment.Y - delta.Y * segment.X) / denominator;
            double segmentParameter = (delta.X * connector.Y - delta.Y * connector.X) / denominator;
            if (connectorParameter < -endpointTolerance ||
                connectorParameter > 1.0 + endpointTolerance ||
                segmentParameter < -endpointTolerance ||
                segmentParameter > 1.0 + endpointTolerance)
            {
                return false;
            }

            if (allowAtSource && connectorParameter <= endpointTolerance)
            {
                return false;
            }

            if (allowAtTarget && connectorParameter >= 1.0 - endpointTolerance)
            {
                return false;
            }

            return true;
        }

        double distanceApart = Math.Abs((a.X - source.X) * connector.Y - (a.Y - source.Y) * connector.X) / connectorLength;
        if (distanceApart > tolerance)
        {
            return false;
        }

        double lengthSquared = connector * connector;
        double projectedStart = ((a - source) * connector) / lengthSquared;
        double projectedEnd = ((b - source) * connector) / lengthSquared;
        double minParameter = Math.Max(0.0, Math.Min(projectedStart, projectedEnd));
        double maxParameter = Math.Min(1.0, Math.Max(projectedStart, projectedEnd));
        double sourceAllowance = allowAtSource ? endpointTolerance : 0.0;
        double targetAllowance = allowAtTarget ? 1.0 - endpointTolerance : 1.0;
        return maxParameter > sourceAllowance && minParameter < targetAllowance;
    }

    /// <summary>
    /// Unsigned distance from the point to the nearest segment. Fewer than two points give
    /// infinity, which passes the separation test in ValidateSeamConnector.
    /// </summary>
    private static double DistanceToOpenPath(IReadOnlyList<Point3d> path, Point3d point)
    {
        if (path == null || path.Count < 2)
        {
            return double.PositiveInfinity;
        }

        double best = double.PositiveInfinity;
        for (int i = 0; i < path.Count - 1; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            double t = ClosestSegmentParameter(a, b, point);
            var projected = a + ((b - a) * t);
            best = Math.Min(best, projected.DistanceTo(point));
        }

        return best;
    }

    /// <summary>
    /// Perimeter of an open vertex list, including the wrap-around edge.
    /// </summary>
    private static double TotalClosedLength(IReadOnlyList<Point3d> vertices)
    {
        if (vertices == null || vertices.Count < 2)
        {
            return 0.0;
        }

        double length = 0.0;
        for (int i = 0; i < vertices.Count; i++)
        {
            length += vertices[i].DistanceTo(vertices[(i + 1) % vertices.Count]);
        }

        return length;
    }

    /// <summary>
    /// Wraps the distance onto the perimeter. Returns the unit direction of the first edge,
    /// skipping edges shorter than tolerance, whose end reaches that distance.
    /// </summary>
    private static bool TryGetClosedTangentAtDistance(
        IReadOnlyList<Point3d> vertices,
        double distance,
        double tolerance,
        out Vector3d tangent)
    {
        tangent = Vector3d.Unset;
        double perimeter = TotalClosedLength(vertices);
        if (perimeter <= tolerance)
        {
            return false;
        }

        distance = PositiveModulo(distance, perimeter);
        double accumulated = 0.0;
        for (int i = 0; i < vertices.Count; i++)
        {
            var segment = vertices[(i + 1) % vertices.Count] - vertices[i];
            double segmentLength = segment.Length;
            if (segmentLength <= tolerance)
            {
                continue;
            }

            if (accumulated + segmentLength >= distance)
            {
                tangent = segment;
                return TryUnitize(ref tangent);
            }

            accumulated += segmentLength;
        }

        return false;
    }

    /// <summary>
    /// Clamps the distance to the path. Returns the direction of the first non-degenerate segment
    /// ending within tolerance of that distance, or of the last non-degenerate segment if none
    /// qualifies.
    /// </summary>
    private static bool TryGetOpenTangentAtDistance(
        IReadOnlyList<Point3d> path,
        double distance,
        double tolerance,
        out Vector3d tangent)
    {
        tangent = Vector3d.Unset;
        if (path == null || path.Count < 2)
        {
            return false;
        }

        double length = TotalLength(path);
        distance = Math.Max(0.0, Math.Min(distance, length));
        double accumulated = 0.0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            var segment = path[i + 1] - path[i];
            double segmentLength = segment.Length;
            if (segmentLength <= tolerance)
            {
                continue;
            }

            if (accumulated + segmentLength >= distance - tolerance)
            {
                tangent = segment;
                return TryUnitize(ref tangent);
            }

            accumulated += segmentLength;
        }

        for (int i = path.Count - 2; i >= 0; i--)
        {
            tangent = path[i + 1] - path[i];
            if (tangent.Length > tolerance)
            {
                return TryUnitize(ref tangent);
            }
        }

        return false;
    }

    /// <summary>
    /// Looks for a real corner near the end of the current loop to leave from. Only vertices in the
    /// last min(25% of length, max(3 spacings, 10 tolerances)) of arc are tried, with at most 120
    /// degrees between their two edges. From each, it either snaps to a next-loop corner 0.2 to 3
    /// spacings away, within 30 degrees of the arriving direction, or casts a ray along that
    /// direction to a next-loop edge. The cut falls on the corner vertex.
    /// </summary>
    private static bool TryFindCornerExitTransition(IReadOnlyList<Point3d> currentPath, Polyline nextContour, double distance, double tolerance, out double cutDistance, out Point3d nextTarget)
    {
        cutDistance = 0.0;
        nextTarget = Point3d.Unset;
        if (currentPath == null || currentPath.Count < 3 || nextContour == null || nextContour.Count < 2)
            return false;

        double totalLength = TotalLength(currentPath);
        // Example: length 20, distance 0.4 and tolerance 0.001 give lookback min(5, 1.2) = 1.2, so
        // only corners past 18.8 count, with targets 0.08 to 1.2 away.
        double cornerLookback = Math.Min(totalLength * 0.25, Math.Max(distance * 3.0, tolerance * 10.0));
        double minimumCutDistance = totalLength - cornerLookback;
        const double maximumCutRadians = Math.PI * 2.0 / 3.0; // 120 degrees target
        double minDist = Math.Max(distance * 0.2, tolerance * 2.0);
        double maxDist = distance * 3.0;
        double cosEntry = Math.Cos(Math.PI / 6.0); // 30 degrees from outgoing direction

        double bestScore = double.PositiveInfinity;
        double accumulated = 0.0;
        var nextVertices = OpenVertices(nextContour);
        string selectedMode = null;
        for (int i = 1; i < currentPath.Count - 1; i++)
        {
            var prev = currentPath[i - 1];
            var cur = currentPath[i];
            var nxt = currentPath[i + 1];
            double segLen = prev.DistanceTo(cur);
            if (segLen <= tolerance) continue;
            accumulated += segLen;
            if (accumulated < minimumCutDistance)
            {
                continue;
            }

            // Skip if there's no actual corner at this vertex
            var inVec = prev - cur;
            var outVec = nxt - cur;
            if (inVec.Length <= tolerance || outVec.Length <= tolerance) continue;
            double interiorAngle = Vector3d.VectorAngle(inVec, outVec);
            if (interiorAngle <= 1e-6 || interiorAngle > maximumCutRadians)
            {
                continue;
            }

            // Unit direction of the edge arriving at the corner, from prev to cur; both strategies
            // aim along it.
            var outgoingDir = cur - prev;
            if (!outgoingDir.Unitize()) continue;

            // Strategy 1: snap to nearby next-contour vertex
            for (int j = 0; j < nextVertices.Count; j++)
            {
                double targetInteriorAngle = ComputeCornerAngle(nextVertices, j, tolerance);
                if (targetInteriorAngle <= 1e-6 || targetInteriorAngle > maximumCutRadians)
                {
                    continue;
                }

                var v = nextVertices[j];
                var cutVec = v - cur;
                double d = cutVec.Length;
                if (d < minDist || d > maxDist) continue;
                if (!cutVec.Unitize()) continue;
                double dot = outgoingDir * cutVec;
                if (dot < cosEntry) continue;

                double remaining = totalLength - accumulated;
                // Favours a snap distance near one spacing, little loop left after the cut, and a
                // target close to straight ahead. Smaller corner angles add slightly less.
                double score = Math.Abs(d - distance)
                               + remaining * 0.1
                               + (1.0 - dot) * distance * 2.0
                               + (interiorAngle + targetInteriorAngle) / (2.0 * maximumCutRadians) * distance * 0.1;
                if (score < bestScore)
                {
                    bestScore = score;
                    cutDistance = accumulated;
                    nextTarget = v;
                    selectedMode = "snap";
                }
            }

            // Strategy 2: ray-cast from corner along outgoing direction to hit a next-contour edge
            for (int j = 0; j < nextContour.Count - 1; j++)
            {
                var a = nextContour[j];
                var b = nextContour[j + 1];
                if (!TryIntersectRaySegment(cur, outgoingDir, a, b, out var hit, out double hitDist))
                    continue;
                if (hitDist < minDist || hitDist > maxDist) continue;

                double remaining = totalLength - accumulated;
                double rayAlignmentScore = interiorAngle / maximumCutRadians;
                // Ray hits carry a fixed extra half spacing, so a comparable snap outranks them.
                double score = Math.Abs(hitDist - distance) + remaining * 0.1 + rayAlignmentScore * distance * 0.25 + distance * 0.5;
                if (score < bestScore)
                {
                    bestScore = score;
                    cutDistance = accumulated;
                    nextTarget = hit;
                    selectedMode = "ray";
                }
            }
        }

        if (nextTarget.IsValid)
        {
            GlobalDebugger.LogLimited("fermat_corner_transition", $"[fermat] Corner transition mode={selectedMode} cut={cutDistance:F4} target={FormatPoint(nextTarget)}", 5000);
        }

        return nextTarget.IsValid;
    }

    /// <summary>
    /// Joins along a shared direction. Each next-loop edge is sampled at 0, 1/4, 1/2 and 3/4 of its
    /// length, and from each sample a ray is cast back against the edge direction onto the current
    /// path. A hit must fall in the same end window as the other searches and at most three
    /// spacings away. The current segment, the next edge and the hit-to-sample connector must all
    /// point within 30 degrees of one another.
    /// </summary>
    private static bool TryFindShapeAlignedTransition(IReadOnlyList<Point3d> currentPath, Polyline nextContour, double distance, double tolerance, out double cutDistance, out Point3d nextTarget)
    {
        cutDistance = 0.0;
        nextTarget = Point3d.Unset;
        if (currentPath == null || currentPath.Count < 2 || nextContour == null || nextContour.Count < 2)
            return false;

        double totalLength = TotalLength(currentPath);
        double cornerLookback = Math.Min(totalLength * 0.25, Math.Max(distance * 3.0, tolerance * 10.0));
        double minimumCutDistance = totalLength - cornerLookback;
        double cosAlign = Math.Cos(Math.PI / 6.0); // ~30 degrees

        double bestScore = double.PositiveInfinity;
        bool found = false;

        for (int i = 0; i < nextContour.Count - 1; i++)
        {
            var a = nextContour[i];
            var b = nextContour[i + 1];
            double segLen = a.DistanceTo(b);
            if (segLen <= tolerance) continue;

            var edgeDir = (b - a) / segLen;
            var inwardNormal = -edgeDir;

            // Sample 4 points along the next-contour edge
            for (int s = 0; s < 4; s++)
            {
                var target = a + ((b - a) * (s / 4.0));

                // Cast a ray from target back along the edge, find current-path hit
                double rayAccumulated = 0.0;
                for (int j = 0; j < currentPath.Count - 1; j++)
                {
                    var p = currentPath[j];
                    var q = currentPath[j + 1];
                    double qLen = p.DistanceTo(q);
                    if (qLen <= tolerance)
                    {
                        rayAccumulated += qLen;
                        continue;
                    }

                    if (!TryIntersectRaySegment(target, inwardNormal, p, q, out var hit, out double hitDist))
                    {
                        rayAccumulated += qLen;
                        continue;
                    }

                    if (hitDist <= tolerance || hitDist > distance * 3.0)
                    {
                        rayAccumulated += qLen;
                        continue;
                    }

                    // Distance along the current path at the hit point
                    double t = p.DistanceTo(hit) / qLen;
                    double hitAccumulated = rayAccumulated + qLen * t;
                    if (hitAccumulated < minimumCutDistance)
                    {
                        rayAccumulated += qLen;
                        continue;
                    }

                    // Check shape alignment: current-path direction vs next-contour edge
                    var currentEdgeDir = (q - p) / qLen;
                    var hitToTarget = target - hit;
                    if (!hitToTarget.Unitize())
                    {
                        rayAccumulated += qLen;
                        continue;
                    }

                    double currentAlign = currentEdgeDir * hitToTarget;
                    double nextAlign = edgeDir * hitToTarget;
                    double normalAlign = currentEdgeDir * edgeDir;

                    if (currentAlign < cosAlign || nextAlign < cosAlign || normalAlign < cosAlign)
                    {
                        rayAccumulated += qLen;
                        continue;
                    }

                    double remaining = totalLength - hitAccumulated;
                    double score = Math.Abs(hitDist - distance) + remaining * 0.1 + (3.0 - currentAlign - nextAlign - normalAlign) * distance;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        cutDistance = hitAccumulated;
                        nextTarget = target;
                        found = true;
                    }

                    rayAccumulated += qLen;
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Cuts across at a right angle. Five points on each current-path segment inside the end window
    /// are projected onto the next loop. A candidate needs the next loop's edge running the same
    /// way as travel within 30 degrees, and a connector within 30 degrees of perpendicular to both.
    /// Lower scores favour connectors near one spacing, less loop left after the cut, and squarer
    /// connectors.
    /// </summary>
    private static bool TryFindPerpendicularTransition(IReadOnlyList<Point3d> currentPath, Polyline nextContour, double distance, double tolerance, bool preferCornerSnap, out double cutDistance, out Point3d nextTarget)
    {
        cutDistance = 0.0;
        nextTarget = Point3d.Unset;
        if (currentPath == null || currentPath.Count < 2 || nextContour == null || nextContour.Count < 2)
            return false;

        double totalLength = TotalLength(currentPath);
        double cornerLookback = Math.Min(totalLength * 0.25, Math.Max(distance * 3.0, tolerance * 10.0));
        double minimumCutDistance = totalLength - cornerLookback;
        double minCos = Math.Sin(Math.PI / 6.0); // cut perpendicular to outgoing within 30 degrees
        double maxNormalCos = Math.Cos(Math.PI / 6.0); // next-contour tangent aligned with travel within 30 degrees

        double bestScore = double.PositiveInfinity;
        double consumed = 0.0;
        var nextVertices = OpenVertices(nextContour);
        bool cornerSnapFound = false;
        for (int i = 0; i < currentPath.Count - 1; i++)
        {
            var a = currentPath[i];
            var b = currentPath[i + 1];
            double len = a.DistanceTo(b);
            if (len <= tolerance)
            {
                consumed += len;
                continue;
            }

            double startConsumed = consumed;
            double endConsumed = consumed + len;
            consumed = endConsumed;
            if (endConsumed < minimumCutDistance)
            {
                continue;
            }

            var travelDir = (b - a) / len;
            double localStart = Math.Max(0.0, (minimumCutDistance - startConsumed) / len);
            int sampleCount = 4;
            for (int sample = 0; sample <= sampleCount; sample++)
            {
                double localT = localStart + ((1.0 - localStart) * sample / sampleCount);
                var cutPoint = a + ((b - a) * localT);
                if (!TryProjectToClosedPolylineWithTangent(
                        nextVertices,
                        cutPoint,
                        tolerance,
                        out var cornerTarget,
                        out var segmentEnd,
                        out var normalDir,
                        out double cornerDistanceSquared))
                {
                    continue;
                }

                // With preferCornerSnap, a projection within 1.25 spacings of its edge's end
                // vertex is replaced by that vertex and judged against the looser 40-degree limit.
                // When the first snap appears the best score restarts, and plain projections after
                // it are skipped.
                var chosenTarget = cornerTarget;
                bool cornerSnapSelected =
                    preferCornerSnap && cornerTarget.DistanceTo(segmentEnd) <= distance * 1.25;
                if (!cornerSnapSelected && cornerSnapFound)
                {
                    continue;
                }

                if (cornerSnapSelected)
                {
                    if (!cornerSnapFound)
                    {
                        cornerSnapFound = true;
                        bestScore = double.PositiveInfinity;
                    }

                    chosenTarget = segmentEnd;
                    cornerDistanceSquared = cutPoint.DistanceToSquared(chosenTarget);
                }

                double d = Math.Sqrt(cornerDistanceSquared);
                if (d <= tolerance || d > distance * 3.0) continue;

                var toNext = chosenTarget - cutPoint;
                if (!toNext.Unitize()) continue;

                double dotTravel = Math.Abs(travelDir * toNext);
                double dotNormal = Math.Abs(normalDir * toNext);
                double normalTravel = travelDir * normalDir;
                double maxTransitionNormalCos = cornerSnapSelected
                    ? Math.Sin(Math.PI * 2.0 / 9.0) // within 40 degrees of perpendicular for a corner snap
                    : minCos;
                if (dotTravel > maxTransitionNormalCos ||
                    dotNormal > maxTransitionNormalCos ||
                    normalTravel < maxNormalCos)
                {
                    continue;
                }

                double cutAccumulated = startConsumed + len * localT;
                double remaining = totalLength - cutAccumulated;
                // A snap weighs the remaining loop length ten times more, pushing the cut toward
                // the loop's end.
                double rotationPenalty = cornerSnapSelected ? 1.0 : 0.1;
                double score = Math.Abs(d - distance)
                             + remaining * rotationPenalty
                             + (dotTravel + dotNormal) * distance;
                if (score < bestScore)
                {
                    bestScore = score;
                    cutDistance = cutAccumulated;
                    nextTarget = chosenTarget;
                }
            }

        }

        return nextTarget.IsValid;
    }

    /// <summary>
    /// Finds the nearest point over all edges, including the wrap-around edge, and returns that
    /// edge's end vertex and unit direction. Edges shorter than tolerance are skipped, and ties
    /// keep the earlier edge.
    /// </summary>
    private static bool TryProjectToClosedPolylineWithTangent(
        IReadOnlyList<Point3d> vertices,
        Point3d point,
        double tolerance,
        out Point3d projected,
        out Point3d segmentEnd,
        out Vector3d tangent,
        out double distanceSquared)
    {
        projected = Point3d.Unset;
        segmentEnd = Point3d.Unset;
        tangent = Vector3d.Unset;
        distanceSquared = double.PositiveInfinity;
        if (vertices == null || vertices.Count < 2 || !point.IsValid)
            return false;

        for (int i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            var edge = b - a;
            double edgeLength = edge.Length;
            if (edgeLength <= tolerance)
                continue;

            double t = ClosestSegmentParameter(a, b, point);
            var candidate = a + (edge * t);
            double candidateDistanceSquared = candidate.DistanceToSquared(point);
            if (candidateDistanceSquared >= distanceSquared)
                continue;

            distanceSquared = candidateDistanceSquared;
            projected = candidate;
            segmentEnd = b;
            tangent = edge / edgeLength;
        }

        return projected.IsValid && segmentEnd.IsValid && tangent.IsValid;
    }

    /// <summary>
    /// Intersects a ray with a segment in XY. t is the ray parameter, which equals distance only
    /// for a unit direction, and every caller passes a unitized one. Near-parallel pairs
    /// (|denominator| below 1e-6) miss; the hit must lie on the segment within 1e-6 and not behind
    /// the origin.
    /// </summary>
    private static bool TryIntersectRaySegment(Point3d rayOrigin, Vector3d rayDir, Point3d a, Point3d b, out Point3d intersection, out double t)
    {
        intersection = Point3d.Unset;
        t = 0.0;
        var ao = rayOrigin - a;
        var ab = b - a;
        var abPerp = new Vector3d(-rayDir.Y, rayDir.X, 0.0);
        double denom = ab.X * abPerp.X + ab.Y * abPerp.Y;
        if (Math.Abs(denom) < 1e-6) return false;

        double u = (ab.X * ao.Y - ab.Y * ao.X) / denom;
        double s = (ao.X * abPerp.X + ao.Y * abPerp.Y) / denom;
        if (s >= -1e-6 && s <= 1.0 + 1e-6 && u >= 0.0)
        {
            t = u;
            intersection = rayOrigin + rayDir * t;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Inserts a child path into the parent where the parent passes nearest the child's ends. The
    /// parent arc position nearest the child's end is found first, then the child's start is
    /// searched within one line width either side of it. The child is reversed if needed so it
    /// enters at the lower position, and the parent stretch between the two positions is replaced
    /// by the child.
    /// </summary>
    private static List<Point3d> SpliceChildPath(
        List<Point3d> parent,
        List<Point3d> child,
        double lineWidth,
        double tolerance)
    {
        parent = CleanOpenPath(parent, tolerance);
        child = CleanOpenPath(child, tolerance);
        if (parent.Count < 2)
        {
            return child;
        }

        if (child.Count < 2)
        {
            return parent;
        }

        var childStart = child[0];
        var childEnd = child[child.Count - 1];
        double endDistance = ClosestPathDistance(parent, childEnd);
        double parentLength = TotalLength(parent);
        // The search window spans one line width either side of the end position, clipped to the
        // parent.
        double cutStart = Math.Max(0.0, endDistance - lineWidth);
        double cutEnd = Math.Min(parentLength, endDistance + lineWidth);

        // Find where the child's start is closest to the parent path, searching
        // first the part of the parent near the child's end.
        double nearStart;
        var childStartInsertPoint = CutOpenPath(parent, cutStart, cutEnd, tolerance);
        if (childStartInsertPoint.Count >= 2)
        {
            double closestInChunk = ClosestPathDistance(
                childStartInsertPoint,
                childStart);
            nearStart = cutStart + closestInChunk;
        }
        else
        {
            nearStart = ClosestPathDistance(parent, childStart);
        }

        // Example: parent length 50, child end nearest at 20, width 0.4. The start is searched in
        // 19.6..20.4; found at 20.3, the child is reversed and the result is parent 0..20, the
        // child, then parent 20.3..50.
        if (nearStart > endDistance)
        {
            child.Reverse();
            childStart = child[0];
            childEnd = child[child.Count - 1];
        }

        // Parent points between the two positions are dropped; when both ends project to the same
        // position, nothing is removed.
        double insertStart = Math.Min(nearStart, endDistance);
        double insertEnd = Math.Max(nearStart, endDistance);

        var beforeInsert = CutOpenPath(parent, 0.0, insertStart, tolerance);
        var afterInsert = CutOpenPath(parent, insertEnd, parentLength, tolerance);

        var merged = new List<Point3d>();
        AppendPoints(merged, beforeInsert, tolerance);
        AppendPoints(merged, child, tolerance);
        AppendPoints(merged, afterInsert, tolerance);

        {
            string sb = "fermat_splice";
            GlobalDebugger.LogLimited(sb, $"[fermat] Splice insert endParam={endDistance:F4} startParam={nearStart:F4} reversed={nearStart > endDistance} parentPts={parent.Count} childPts={child.Count} mergedPts={merged.Count}", 5000);
        }
        return CleanFermatPath(merged, lineWidth, tolerance);
    }

    /// <summary>
    /// Returns a closed polyline that starts and ends at the point on the loop nearest startNear.
    /// Example: square (0,0),(1,0),(1,1),(0,1) with startNear (0.5,-0.2) gives
    /// (0.5,0),(1,0),(1,1),(0,1),(0,0),(0.5,0). Loops with fewer than three distinct vertices are
    /// returned as the same object.
    /// </summary>
    private static Polyline RotateClosedLoop(Polyline loop, Point3d startNear, double tolerance)
    {
        var vertices = OpenVertices(loop);
        if (vertices.Count < 3)
        {
            return loop;
        }

        int index = 0;
        double bestT = 0.0;
        double bestDistance = double.PositiveInfinity;
        for (int i = 0; i < vertices.Count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % vertices.Count];
            double t = ClosestSegmentParameter(a, b, startNear);
            var candidate = a + ((b - a) * t);
            double distance = candidate.DistanceToSquared(startNear);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                index = i;
                bestT = t;
            }
        }

        var start = vertices[index] + ((vertices[(index + 1) % vertices.Count] - vertices[index]) * bestT);
        var rotated = new List<Point3d> { start };
        // A start that coincides with the next vertex would repeat it, so that vertex is skipped.
        if (start.DistanceTo(vertices[(index + 1) % vertices.Count]) > tolerance)
        {
            rotated.Add(vertices[(index + 1) % vertices.Count]);
        }

        // Walks from two past the start edge round to the start edge's own first vertex,
        // completing the circuit before the start point is appended again.
        for (int i = (index + 2) % vertices.Count; i != (index + 1) % vertices.Count; i = (i + 1) % vertices.Count)
        {
            rotated.Add(vertices[i]);
        }

        AppendPoint(rotated, start, tolerance);
        return new Polyline(rotated);
    }

    /// <summary>
    /// Finds the farthest arc position where the path crosses the circle of the given radius around
    /// its first point, solving the segment-circle quadratic on each segment. Example: a square of
    /// side 10 that starts at (0,0) and ends along (0,10) to (0,0), with radius 0.8, gives the
    /// crossing (0,0.8) at arc 39.2, leaving 0.8 uncut. The dot products include Z.
    /// </summary>
    private static bool TryFindOffsetCutDistance(
        IReadOnlyList<Point3d> closedPath,
        double radius,
        double tolerance,
        out double cutDistance)
    {
        cutDistance = 0.0;
        if (closedPath == null || closedPath.Count < 4 || radius <= tolerance)
        {
            return false;
        }

        var center = closedPath[0];
        double radiusSquared = radius * radius;
        double accumulated = 0.0;
        double totalLength = TotalLength(closedPath);
        bool found = false;

        for (int i = 0; i < closedPath.Count - 1; i++)
        {
            var a = closedPath[i];
            var b = closedPath[i + 1];
            var d = b - a;
            double len = d.Length;
            if (len <= tolerance)
            {
                continue;
            }

            var diff = a - center;
            double qa = d * d;
            double qb = 2.0 * (diff * d);
            double qc = (diff * diff) - radiusSquared;
            double disc = (qb * qb) - (4.0 * qa * qc);
            if (disc >= 0.0)
            {
                double sqrtDisc = Math.Sqrt(disc);
                double t0 = (-qb - sqrtDisc) / (2.0 * qa);
                double t1 = (-qb + sqrtDisc) / (2.0 * qa);
                TryOffsetCandidate(t0, accumulated, len, totalLength, tolerance, ref cutDistance, ref found);
                TryOffsetCandidate(t1, accumulated, len, totalLength, tolerance, ref cutDistance, ref found);
            }

            accumulated += len;
        }

        return found;
    }

    /// <summary>
    /// Ignores roots at a segment's ends and positions within tolerance of either path end, and
    /// keeps only a candidate beyond the best so far.
    /// </summary>
    private static void TryOffsetCandidate(
        double t,
        double accumulated,
        double segmentLength,
        double totalLength,
        double tolerance,
        ref double cutDistance,
        ref bool found)
    {
        if (t <= 1e-9 || t >= 0.999999999)
            return;

        double candidate = accumulated + segmentLength * t;
        if (candidate <= tolerance || candidate >= totalLength - tolerance)
            return;

        // Prefer the farthest valid cut (maximizes the arc before the clean overlap)
        if (candidate <= cutDistance)
            return;

        cutDistance = candidate;
        found = true;
    }

    /// <summary>
    /// Keeps the path from its first point to the given arc distance, clamped to the path length
    /// and ending at an interpolated point. Segments shorter than tolerance are passed over.
    /// </summary>
    private static List<Point3d> CutClosedPath(IReadOnlyList<Point3d> closedPath, double distance, double tolerance)
    {
        var result = new List<Point3d>();
        if (closedPath == null || closedPath.Count == 0)
        {
            return result;
        }

        double total = TotalLength(closedPath);
        distance = Math.Max(0.0, Math.Min(distance, total));
        result.Add(closedPath[0]);

        double accumulated = 0.0;
        for (int i = 0; i < closedPath.Count - 1; i++)
        {
            var a = closedPath[i];
            var b = closedPath[i + 1];
            double len = a.DistanceTo(b);
            if (len <= tolerance) continue;
            if (accumulated + len >= distance)
            {
                double t = (distance - accumulated) / len;
                AppendPoint(result, a + ((b - a) * t), tolerance);
                break;
            }

            AppendPoint(result, b, tolerance);
            accumulated += len;
        }

        return result;
    }

    /// <summary>
    /// Returns the sub-path between two arc distances, with interpolated end points; original
    /// vertices are kept only when more than tolerance inside the range. An end before the start is
    /// raised to the start, giving a single point. Example: (0,0),(10,0),(10,10) cut at 5..15 gives
    /// (5,0),(10,0),(10,5).
    /// </summary>
    private static List<Point3d> CutOpenPath(IReadOnlyList<Point3d> path, double startDistance, double endDistance, double tolerance)
    {
        var result = new List<Point3d>();
        if (path == null || path.Count < 2)
        {
            return result;
        }

        double total = TotalLength(path);
        startDistance = Math.Max(0.0, Math.Min(startDistance, total));
        endDistance = Math.Max(startDistance, Math.Min(endDistance, total));
        AppendPoint(result, PointAtDistance(path, startDistance), tolerance);

        double accumulated = 0.0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            double nextAccumulated = accumulated + path[i].DistanceTo(path[i + 1]);
            if (nextAccumulated > startDistance + tolerance && nextAccumulated < endDistance - tolerance)
            {
                AppendPoint(result, path[i + 1], tolerance);
            }

            accumulated = nextAccumulated;
        }

        AppendPoint(result, PointAtDistance(path, endDistance), tolerance);
        return result;
    }

    /// <summary>
    /// Closed-loop range that may wrap past the loop's start: when the end is before the start, it
    /// returns start..length followed by 0..end.
    /// </summary>
    private static List<Point3d> CutClosedPathRange(IReadOnlyList<Point3d> closedPath, double startDistance, double endDistance, double tolerance)
    {
        var result = new List<Point3d>();
        if (closedPath == null || closedPath.Count < 2)
        {
            return result;
        }

        double total = TotalLength(closedPath);
        if (total <= tolerance)
        {
            return result;
        }

        startDistance = Math.Max(0.0, Math.Min(startDistance, total));
        endDistance = Math.Max(0.0, Math.Min(endDistance, total));
        if (endDistance >= startDistance)
        {
            return CutOpenPath(closedPath, startDistance, endDistance, tolerance);
        }

        var first = CutOpenPath(closedPath, startDistance, total, tolerance);
        var second = CutOpenPath(closedPath, 0.0, endDistance, tolerance);
        AppendPoints(result, first, tolerance);
        AppendPoints(result, second, tolerance);
        return result;
    }

    /// <summary>
    /// Same projection, without the edge index.
    /// </summary>
    private static bool TryProjectToClosedPolyline(
        IReadOnlyList<Point3d> vertices,
        Point3d point,
        double tolerance,
        out Point3d projected,
        out double distanceAlong,
        out double distanceSquared)
    {
        return TryProjectToClosedPolyline(vertices, point, tolerance, out projected, out distanceAlong, out distanceSquared, out _);
    }

    /// <summary>
    /// Projects onto a closed vertex list, including the wrap edge. Reports the nearest point, its
    /// arc distance from vertex 0, the squared distance, and the edge index (edge i runs from
    /// vertex i to i + 1). Edges shorter than tolerance are skipped but still count in the arc
    /// distance.
    /// </summary>
    private static bool TryProjectToClosedPolyline(
        IReadOnlyList<Point3d> vertices,
        Point3d point,
        double tolerance,
        out Point3d projected,
        out double distanceAlong,
        out double distanceSquared,
        out int segmentIndex)
    {
        projected = Point3d.Unset;
        distanceAlong = 0.0;
        distanceSquared = double.PositiveInfinity;
        segmentIndex = -1;

        if (vertices == null || vertices.Count < 2 || !point.IsValid)
        {
            return false;
        }

        double accumulated = 0.0;
        int count = vertices.Count;
        for (int i = 0; i < count; i++)
        {
            var a = vertices[i];
            var b = vertices[(i + 1) % count];
            double segmentLength = a.DistanceTo(b);
            if (segmentLength <= tolerance)
            {
                accumulated += segmentLength;
                continue;
            }

            double t = ClosestSegmentParameter(a, b, point);
            var candidate = a + ((b - a) * t);
            double distanceSquaredCandidate = candidate.DistanceToSquared(point);
            if (distanceSquaredCandidate < distanceSquared)
            {
                distanceSquared = distanceSquaredCandidate;
                projected = candidate;
                distanceAlong = accumulated + segmentLength * t;
                segmentIndex = i;
            }

            accumulated += segmentLength;
        }

        return projected.IsValid;
    }

    /// <summary>
    /// Takes the vertex nearest nearPoint and accepts it only within max(0.75 widths, 2 tolerances)
    /// and with an unsigned corner angle above 1e-6 and at most 120 degrees.
    /// </summary>
    private static bool TryFindPointyCorner(
        IReadOnlyList<Point3d> vertices,
        Point3d nearPoint,
        double lineWidth,
        double tolerance,
        out int cornerIndex,
        out double cornerAngle)
    {
        cornerIndex = -1;
        cornerAngle = 0.0;

        if (vertices == null || vertices.Count < 3 || !nearPoint.IsValid)
        {
            return false;
        }

        double maxDist = Math.Max(lineWidth * 0.75, tolerance * 2.0);
        double maxDistSq = maxDist * maxDist;
        double bestDistSq = double.PositiveInfinity;

        for (int i = 0; i < vertices.Count; i++)
        {
            double distSq = vertices[i].DistanceToSquared(nearPoint);
            if (distSq < bestDistSq)
            {
                bestDistSq = distSq;
                cornerIndex = i;
            }
        }

        if (cornerIndex < 0 || bestDistSq > maxDistSq)
        {
            return false;
        }

        cornerAngle = ComputeCornerAngle(vertices, cornerIndex, tolerance);
        const double maxCornerAngle = Math.PI * 2.0 / 3.0;
        if (cornerAngle <= 1e-6 || cornerAngle > maxCornerAngle)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Returns the unsigned angle between the two edges leaving the vertex, 0 to pi, so it cannot
    /// tell convex from concave the way ComputeSeamInteriorAngle does. Returns 0 when either edge
    /// is shorter than tolerance.
    /// </summary>
    private static double ComputeCornerAngle(IReadOnlyList<Point3d> vertices, int index, double tolerance)
    {
        if (vertices == null || vertices.Count < 3 || index < 0 || index >= vertices.Count)
            return 0.0;

        int count = vertices.Count;
        var prev = vertices[(index - 1 + count) % count];
        var cur = vertices[index];
        var next = vertices[(index + 1) % count];
        var d1 = prev - cur;
        var d2 = next - cur;
        if (d1.Length <= tolerance || d2.Length <= tolerance) return 0.0;
        return ComputeVectorAngle(d1, d2);
    }

    /// <summary>
    /// Interior angle that accounts for concave corners: the shoelace sum gives the loop's
    /// orientation, and the cross product's sign says whether the vertex turns with it. Concave
    /// vertices return 2 pi minus the edge angle, which exceeds the 120-degree seam limit. Example:
    /// at (1,0) of the counterclockwise square (0,0),(1,0),(1,1),(0,1) the cross is -1, so the
    /// corner is convex at pi/2.
    /// </summary>
    private static double ComputeSeamInteriorAngle(
        IReadOnlyList<Point3d> vertices,
        int index,
        double tolerance)
    {
        if (vertices == null || vertices.Count < 3 || index < 0 || index >= vertices.Count)
        {
            return 0.0;
        }

        var previous = vertices[PositiveModulo(index - 1, vertices.Count)];
        var corner = vertices[index];
        var next = vertices[(index + 1) % vertices.Count];
        var incoming = previous - corner;
        var outgoing = next - corner;
        if (incoming.Length <= tolerance || outgoing.Length <= tolerance)
        {
            return 0.0;
        }

        double convexAngle = ComputeVectorAngle(incoming, outgoing);
        double cross = incoming.X * outgoing.Y - incoming.Y * outgoing.X;
        double signedArea = 0.0;
        for (int i = 0; i < vertices.Count; i++)
        {
            var start = vertices[i];
            var end = vertices[(i + 1) % vertices.Count];
            signedArea += start.X * end.Y - end.X * start.Y;
        }

        bool convexAtVertex = signedArea >= 0.0 ? cross <= 0.0 : cross >= 0.0;
        return convexAtVertex ? convexAngle : (Math.PI * 2.0) - convexAngle;
    }

    /// <summary>
    /// Clamping the cosine keeps Acos from returning NaN when rounding pushes it just past ±1.
    /// Near-zero vectors give 0.
    /// </summary>
    private static double ComputeVectorAngle(Vector3d first, Vector3d second)
    {
        double denominator = first.Length * second.Length;
        if (denominator <= 1e-18)
        {
            return 0.0;
        }

        double cosine = (first * second) / denominator;
        cosine = Math.Max(-1.0, Math.Min(1.0, cosine));
        return Math.Acos(cosine);
    }

    /// <summary>
    /// Divides in place; vectors of length up to 1e-18 are left unchanged and report false.
    /// </summary>
    private static bool TryUnitize(ref Vector3d vector)
    {
        double length = vector.Length;
        if (length <= 1e-18)
        {
            return false;
        }

        vector /= length;
        return true;
    }

    /// <summary>
    /// Cumulative arc length at each vertex, starting at 0.
    /// </summary>
    private static double[] BuildVertexDistances(IReadOnlyList<Point3d> vertices)
    {
        var distances = new double[vertices.Count];
        if (vertices == null || vertices.Count == 0)
        {
            return distances;
        }

        double accumulated = 0.0;
        distances[0] = 0.0;
        for (int i = 1; i < vertices.Count; i++)
        {
            accumulated += vertices[i - 1].DistanceTo(vertices[i]);
            distances[i] = accumulated;
        }

        return distances;
    }

    /// <summary>
    /// Tests whether target lies in start..end on a loop, where end &lt; start means the range
    /// wraps past zero. Both ends get 1e-12 of slack.
    /// </summary>
    private static bool IsDistanceBetween(double start, double end, double target, double total)
    {
        if (total <= 0.0)
        {
            return false;
        }

        if (end >= start)
        {
            return target + 1e-12 >= start && target <= end + 1e-12;
        }

        return target >= start - 1e-12 || target <= end + 1e-12;
    }

    /// <summary>
    /// Arc length from the path start to the nearest point. Ties keep the earlier segment, and
    /// fewer than two points give 0.
    /// </summary>
    private static double ClosestPathDistance(IReadOnlyList<Point3d> path, Point3d point)
    {
        if (path == null || path.Count < 2)
        {
            return 0.0;
        }

        double accumulated = 0.0;
        double bestDistanceSquared = double.PositiveInfinity;
        double bestPathDistance = 0.0;

        for (int i = 0; i < path.Count - 1; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            double len = a.DistanceTo(b);
            if (len <= 1e-12)
            {
                continue;
            }

            double t = ClosestSegmentParameter(a, b, point);
            var candidate = a + ((b - a) * t);
            double d = candidate.DistanceToSquared(point);
            if (d < bestDistanceSquared)
            {
                bestDistanceSquared = d;
                bestPathDistance = accumulated + len * t;
            }

            accumulated += len;
        }

        return bestPathDistance;
    }

    /// <summary>
    /// Point at an arc distance clamped to 0..length. An empty path gives Unset and a single point
    /// gives that point.
    /// </summary>
    private static Point3d PointAtDistance(IReadOnlyList<Point3d> path, double distance)
    {
        if (path == null || path.Count == 0)
        {
            return Point3d.Unset;
        }

        if (path.Count == 1)
        {
            return path[0];
        }

        double total = TotalLength(path);
        distance = Math.Max(0.0, Math.Min(distance, total));

        double accumulated = 0.0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            var a = path[i];
            var b = path[i + 1];
            double len = a.DistanceTo(b);
            if (len <= 1e-12)
            {
                continue;
            }

            if (accumulated + len >= distance)
            {
                double t = (distance - accumulated) / len;
                return a + ((b - a) * t);
            }

            accumulated += len;
        }

        return path[path.Count - 1];
    }

    /// <summary>
    /// Sum of consecutive segment lengths, so closed loops that repeat their first point give their
    /// full perimeter.
    /// </summary>
    private static double TotalLength(IReadOnlyList<Point3d> path)
    {
        if (path == null || path.Count < 2)
        {
            return 0.0;
        }

        double sum = 0.0;
        for (int i = 0; i < path.Count - 1; i++)
        {
            sum += path[i].DistanceTo(path[i + 1]);
        }

        return sum;
    }

    /// <summary>
    /// Drops invalid points and merges runs of points within tolerance, then removes collinear
    /// interior points. The collinear pass never removes the result's end points.
    /// </summary>
    private static List<Point3d> CleanOpenPath(IReadOnlyList<Point3d> points, double tolerance)
    {
        var result = new List<Point3d>();
        if (points == null)
        {
            return result;
        }

        foreach (var point in points)
        {
            if (!point.IsValid)
            {
                continue;
            }

            AppendPoint(result, point, tolerance);
        }

        if (result.Count > 2)
        {
            RemoveCollinear(result, tolerance);
        }

        return result;
    }

    /// <summary>
    /// Walks backward so that RemoveAt does not shift indices still to be visited. A point is
    /// removed when either neighbouring edge is within tolerance or the sine of its turn is at most
    /// 1e-5. A straight reversal also has sine zero, so it is removed too.
    /// </summary>
    private static void RemoveCollinear(List<Point3d> points, double tolerance)
    {
        double tol2 = tolerance * tolerance;
        for (int i = points.Count - 2; i > 0; i--)
        {
            var v1 = points[i - 1];
            var v2 = points[i];
            var v3 = points[i + 1];
            var d1 = v2 - v1;
            var d2 = v3 - v2;
            if (d1.SquareLength <= tol2 || d2.SquareLength <= tol2)
            {
                points.RemoveAt(i);
                continue;
            }

            double cross = Vector3d.CrossProduct(d1, d2).Length;
            double denom = d1.Length * d2.Length;
            if (denom > 0.0 && cross / denom <= 1e-5)
            {
                points.RemoveAt(i);
            }
        }
    }

    private static void AppendPoints(List<Point3d> target, IEnumerable<Point3d> points, double tolerance)
    {
        if (target == null || points == null)
        {
            return;
        }

        foreach (var point in points)
        {
            AppendPoint(target, point, tolerance);
        }
    }

    /// <summary>
    /// Skips a point within tolerance of the last one, so repeated joins do not stack duplicates.
    /// </summary>
    private static void AppendPoint(List<Point3d> target, Point3d point, double tolerance)
    {
        if (target.Count == 0 || target[target.Count - 1].DistanceTo(point) > tolerance)
        {
            target.Add(point);
        }
    }

    /// <summary>
    /// Returns evenly spaced arc-length samples; the count is length / max(width / 2, 0.01),
    /// clamped to 16..256. Example: length 40 and width 0.4 give 200 samples.
    /// </summary>
    private static List<Point3d> SampleClosedPolyline(Polyline loop, double length, double lineWidth)
    {
        var samples = new List<Point3d>();
        if (loop.Count < 4 || length <= 0)
        {
            return samples;
        }

        int count = (int)Math.Ceiling(length / Math.Max(lineWidth * 0.5, 0.01));
        count = Math.Max(16, Math.Min(256, count));

        for (int i = 0; i < count; i++)
        {
            samples.Add(PointAtDistance(PolylinePoints(loop), length * i / count));
        }

        return samples;
    }

    private static List<Point3d> PolylinePoints(Polyline polyline)
    {
        var result = new List<Point3d>(polyline.Count);
        for (int i = 0; i < polyline.Count; i++)
        {
            result.Add(polyline[i]);
        }

        return result;
    }

    /// <summary>
    /// Returns the vertices without the repeated closing point, which is dropped only when it
    /// matches the first point within 1e-9.
    /// </summary>
    private static List<Point3d> OpenVertices(Polyline loop)
    {
        var result = new List<Point3d>();
        if (loop.Count == 0)
        {
            return result;
        }

        int count = loop.Count;
        if (count > 1 && loop[0].DistanceToSquared(loop[count - 1]) <= 1e-18)
        {
            count--;
        }

        for (int i = 0; i < count; i++)
        {
            result.Add(loop[i]);
        }

        return result;
    }

    /// <summary>
    /// Appends the first point when the ends differ; otherwise snaps the last point exactly onto
    /// the first so that closing comparisons are exact.
    /// </summary>
    private static void EnsureClosed(Polyline polyline)
    {
        if (polyline.Count == 0)
        {
            return;
        }

        if (polyline[0].DistanceToSquared(polyline[polyline.Count - 1]) > 1e-18)
        {
            polyline.Add(polyline[0]);
        }
        else
        {
            polyline[polyline.Count - 1] = polyline[0];
        }
    }

    /// <summary>
    /// Returns the point on loop1 closest to loop2 from RhinoCommon's curve ClosestPoints, or, if
    /// that fails, the loop1 vertex nearest loop2.
    /// </summary>
    private static Point3d? ClosestPointOnFirstLoopToSecondLoop(Polyline loop1, Polyline loop2)
    {
        if (loop1 == null || loop1.Count == 0 || loop2 == null || loop2.Count == 0)
        {
            return null;
        }

        var c1 = new PolylineCurve(loop1);
        var c2 = new PolylineCurve(loop2);
        if (c1.ClosestPoints(c2, out var pt, out _))
        {
            return pt;
        }

        double best = double.PositiveInfinity;
        Point3d bestPoint = Point3d.Unset;
        for (int i = 0; i < loop1.Count; i++)
        {
            var p = loop1[i];
            double d = DistanceSquaredToPolyline(p, loop2);
            if (d < best)
            {
                best = d;
                bestPoint = p;
            }
        }

        return bestPoint.IsValid ? bestPoint : (Point3d?)null;
    }

    /// <summary>
    /// Delegates to CleanOpenPath.
    /// </summary>
    private static List<Point3d> CleanFermatPath(IReadOnlyList<Point3d> path, double distance, double tolerance)
    {
        return CleanOpenPath(path, tolerance);
    }

    /// <summary>
    /// Point-in-curve test in the world XY plane with a fixed tolerance of 0.001; points on the
    /// curve count as inside.
    /// </summary>
    private static bool ContainsPoint(Curve? curve, Point3d point)
    {
        if (curve == null || !point.IsValid)
        {
            return false;
        }

        var result = curve.Contains(point, Plane.WorldXY, 0.001);
        return result == PointContainment.Inside || result == PointContainment.Coincident;
    }

    /// <summary>
    /// Debug logging of each input region; returns at once unless GlobalDebugger.IsEnabled is set.
    /// </summary>
    private static void LogInputRegions(IReadOnlyList<Curve> regions)
    {
        if (!GlobalDebugger.IsEnabled || regions == null)
        {
            return;
        }

        for (int i = 0; i < regions.Count; i++)
        {
            var curve = regions[i];
            if (curve == null)
            {
                {
                    string sb2 = "fermat_input_region";
                    GlobalDebugger.LogLimited(sb2, $"[fermat] Input region[{i}] null", 200);
                }
                continue;
            }

            string details = "poly=<no>";
            if (curve.TryGetPolyline(out var polyline))
            {
                EnsureClosed(polyline);
                details = $"polyPts={polyline.Count} area={SignedArea(polyline):F4} len={polyline.Length:F4}";
            }

            {
                string sb2 = "fermat_input_region";
                GlobalDebugger.LogLimited(sb2, $"[fermat] Input region[{i}] closed={curve.IsClosed} {details} bbox={FormatBounds(curve.GetBoundingBox(true))}", 200);
            }
        }
    }

    /// <summary>
    /// Logs orientation counts and the area range of raw Clipper paths when logging is enabled;
    /// paths under three points are skipped.
    /// </summary>
    private static void LogRawPathSummary(string label, double distance, PathsD paths)
    {
        if (!GlobalDebugger.IsEnabled)
        {
            return;
        }

        int count = paths?.Count ?? 0;
        int positive = 0;
        int negative = 0;
        double minArea = double.PositiveInfinity;
        double maxArea = 0.0;
        if (paths != null)
        {
            foreach (var path in paths)
            {
                if (path == null || path.Count < 3)
                {
                    continue;
                }

                if (Clipper2Lib.Clipper.IsPositive(path)) positive++;
                else negative++;

                double area = Math.Abs(PathArea(path));
                if (area < minArea) minArea = area;
                if (area > maxArea) maxArea = area;
            }
        }

        if (double.IsPositiveInfinity(minArea))
            minArea = 0.0;

        {
            string sb2 = "fermat_raw_paths";
            GlobalDebugger.LogLimited(sb2, $"[fermat] RawPaths {label} distance={distance:F4} count={count} positive={positive} negative={negative} minArea={minArea:F4} maxArea={maxArea:F4}", 2000);
        }
    }

    private static void LogLevelSummary(List<List<ContourNode>> levels)
    {
        if (!GlobalDebugger.IsEnabled || levels == null)
        {
            return;
        }

        GlobalDebugger.Log($"[fermat] Levels count={levels.Count}");
        for (int i = 0; i < levels.Count; i++)
        {
            var list = levels[i];
            if (list == null)
            {
                {
                    string sb2 = "fermat_level_summary";
                    GlobalDebugger.LogLimited(sb2, $"[fermat] Level {i}: null", 2000);
                }
                continue;
            }

            double minL = list.Count > 0 ? list.Min(n => n.Length) : 0.0;
            double maxL = list.Count > 0 ? list.Max(n => n.Length) : 0.0;
            double minA = list.Count > 0 ? list.Min(n => Math.Abs(n.Area)) : 0.0;
            double maxA = list.Count > 0 ? list.Max(n => Math.Abs(n.Area)) : 0.0;
            {
                string sb2 = "fermat_level_summary";
                GlobalDebugger.LogLimited(sb2, $"[fermat] Level {i}: nodes={list.Count} holes={list.Count(n => n.IsHole)} outers={list.Count(n => !n.IsHole)} lenRange={minL:F4}-{maxL:F4} areaRange={minA:F4}-{maxA:F4}", 2000);
            }
        }
    }

    /// <summary>
    /// Inclusive box overlap on all three axes; an invalid box never overlaps.
    /// </summary>
    private static bool BoundsOverlap(BoundingBox a, BoundingBox b)
    {
        if (!a.IsValid || !b.IsValid)
        {
            return false;
        }

        return a.Min.X <= b.Max.X && a.Max.X >= b.Min.X &&
               a.Min.Y <= b.Max.Y && a.Max.Y >= b.Min.Y &&
               a.Min.Z <= b.Max.Z && a.Max.Z >= b.Min.Z;
    }

    /// <summary>
    /// Squared distance to the nearest segment. Only consecutive pairs are used, so a loop includes
    /// its closing edge only when it repeats its first point, which EnsureClosed guarantees for
    /// node loops.
    /// </summary>
    private static double DistanceSquaredToPolyline(Point3d point, Polyline polyline)
    {
        if (polyline.Count == 0) return double.PositiveInfinity;
        if (polyline.Count == 1) return point.DistanceToSquared(polyline[0]);

        double best = double.PositiveInfinity;
        for (int i = 0; i < polyline.Count - 1; i++)
        {
            var a = polyline[i];
            var b = polyline[i + 1];
            double t = ClosestSegmentParameter(a, b, point);
            var projected = a + ((b - a) * t);
            double d = point.DistanceToSquared(projected);
            if (d < best)
            {
                best = d;
            }
        }

        return best;
    }

    /// <summary>
    /// Parameter of the nearest point on segment a-b, clamped to 0..1; a degenerate segment returns
    /// 0.
    /// </summary>
    private static double ClosestSegmentParameter(Point3d a, Point3d b, Point3d point)
    {
        var d = b - a;
        double denom = d * d;
        if (denom <= 1e-18)
        {
            return 0.0;
        }

        double t = ((point - a) * d) / denom;
        if (t < 0.0) return 0.0;
        if (t > 1.0) return 1.0;
        return t;
    }

    /// <summary>
    /// Shoelace sum over consecutive pairs, positive for counterclockwise loops in XY. The closing
    /// point must be repeated for the last edge to count.
    /// </summary>
    private static double SignedArea(Polyline loop)
    {
        double sum = 0.0;
        for (int i = 0; i < loop.Count - 1; i++)
        {
            sum += (loop[i].X * loop[i + 1].Y) - (loop[i + 1].X * loop[i].Y);
        }

        return sum * 0.5;
    }

    /// <summary>
    /// Shoelace area of a Clipper path, which does not repeat its first point, so the wrap edge is
    /// added by index modulo.
    /// </summary>
    private static double PathArea(PathD path)
    {
        if (path == null || path.Count < 3)
        {
            return 0.0;
        }

        double sum = 0.0;
        for (int i = 0; i < path.Count; i++)
        {
            PointD a = path[i];
            PointD b = path[(i + 1) % path.Count];
            sum += (a.x * b.y) - (b.x * a.y);
        }

        return sum * 0.5;
    }

    /// <summary>
    /// Three-decimal log format; replay output uses FormatReplayPoint instead.
    /// </summary>
    private static string FormatPoint(Point3d p)
    {
        return $"({p.X:F3},{p.Y:F3},{p.Z:F3})";
    }

    private static string FormatBounds(BoundingBox bounds)
    {
        if (!bounds.IsValid) return "<invalid>";
        return $"({bounds.Min.X:F3},{bounds.Min.Y:F3},{bounds.Min.Z:F3})-({bounds.Max.X:F3},{bounds.Max.Y:F3},{bounds.Max.Z:F3})";
    }

    /// <summary>
    /// Vertex average, not the area centroid, so it leans toward densely sampled parts of the loop.
    /// </summary>
    private static Point3d AveragePoint(Polyline loop)
    {
        var points = OpenVertices(loop);
        if (points.Count == 0) return Point3d.Origin;
        double x = 0, y = 0, z = 0;
        foreach (var p in points)
        {
            x += p.X;
            y += p.Y;
            z += p.Z;
        }

        double inv = 1.0 / points.Count;
        return new Point3d(x * inv, y * inv, z * inv);
    }

    /// <summary>
    /// One offset loop. Level, IsHole, Loop and the cached metrics are set by CreateNode and Id by
    /// AddLevel; Parent and Children are filled by BuildContourTree and read by BuildPath. Id is
    /// unique across all levels.
    /// </summary>
    private sealed class ContourNode
    {
        public int Id;
        public int Level;
        public bool IsHole;
        public Polyline Loop;
        public PolylineCurve Curve;
        public double Length;
        public double Area;
        public BoundingBox Bounds;
        public Point3d Centroid;
        public ContourNode? Parent;
        /// <summary>
        /// Arc-length samples read by ComputeOwnedLengths.
        /// </summary>
        public List<Point3d> Samples = new List<Point3d>();
        public readonly List<ContourNode> Children = new List<ContourNode>();
    }

    private readonly struct LoopInfo
    {
        public LoopInfo(Polyline loop, bool isHole)
        {
            Loop = loop;
            IsHole = isHole;
        }

        public Polyline Loop { get; }
        public bool IsHole { get; }
    }

    /// <summary>
    /// Candidate parent-child link with its weight; lower weights are applied first.
    /// </summary>
    private sealed class ContourEdge
    {
        public ContourEdge(ContourNode parent, ContourNode child, double weight)
        {
            Parent = parent;
            Child = child;
            Weight = weight;
        }

        public ContourNode Parent { get; }
        public ContourNode Child { get; }
        public double Weight { get; }
    }

    /// <summary>
    /// One stored vertex in the CountRepeatedVisits grid, with its arc distance for the same-travel
    /// test.
    /// </summary>
    private readonly struct PathVisit
    {
        public PathVisit(int pathIndex, int vertexIndex, double arcDistance, Point3d point)
        {
            PathIndex = pathIndex;
            VertexIndex = vertexIndex;
            ArcDistance = arcDistance;
            Point = point;
        }

        public int PathIndex { get; }
        public int VertexIndex { get; }
        public double ArcDistance { get; }
        public Point3d Point { get; }
    }

    /// <summary>
    /// Covered sample fraction in 0..1 and the longest uncovered arc length.
    /// </summary>
    private readonly struct ContourCoverage
    {
        public ContourCoverage(double coveredFraction, double longestUncoveredLength)
        {
            CoveredFraction = coveredFraction;
            LongestUncoveredLength = longestUncoveredLength;
        }

        public double CoveredFraction { get; }
        public double LongestUncoveredLength { get; }
    }

    private enum SeamFeatureType
    {
        Corner,
        Segment,
    }

    /// <summary>
    /// Where a contour's path starts. For corners, FeatureIndex is the vertex index, Angle the
    /// interior angle in radians, and the directions are unit edge vectors. For segments,
    /// FeatureIndex is the edge index, SegmentLength that edge's length, and Angle 0. Source labels
    /// how the seam was chosen, for diagnostics.
    /// </summary>
    private readonly struct SeamDefinition
    {
        public SeamDefinition(
            SeamFeatureType type,
            Point3d point,
            int featureIndex,
            double angle,
            double segmentLength,
            string source,
            Vector3d incomingDirection = default,
            Vector3d outgoingDirection = default)
        {
            Type = type;
            Point = point;
            FeatureIndex = featureIndex;
            Angle = angle;
            SegmentLength = segmentLength;
            Source = source;
            IncomingDirection = incomingDirection;
            OutgoingDirection = outgoingDirection;
        }

        public SeamFeatureType Type { get; }
        public Point3d Point { get; }
        public int FeatureIndex { get; }
        public double Angle { get; }
        public double SegmentLength { get; }
        public string Source { get; }
        public Vector3d IncomingDirection { get; }
        public Vector3d OutgoingDirection { get; }
    }

    /// <summary>
    /// A contour loop paired with its seam from BuildAlignedSeamChain.
    /// </summary>
    private readonly struct AlignedContour
    {
        public AlignedContour(Polyline loop, SeamDefinition seam)
        {
            Loop = loop;
            Seam = seam;
        }

        public Polyline Loop { get; }
        public SeamDefinition Seam { get; }
    }
}
