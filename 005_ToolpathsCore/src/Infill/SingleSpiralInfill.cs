/*
 * Builds one continuous constant-width inset toolpath for a single closed planar region with no
 * holes. Generate unions the region through Clipper, then TryBuildContourTree insets it by whole
 * multiples of the line width and links each inset loop to the containing loop one level out,
 * marking contours after which the topology splits or collapses. BuildBranchPath walks each chain
 * of single-child contours, picks a seam and lets BuildSpiral join the chain's loops into one open
 * polyline, either through straight corner intersections or through clearance-checked stepped
 * connectors. Branches that the chain cannot continue into become separate paths in a shared
 * output list. BuildBranchPathWithChildBacktracking instead divides a split contour's perimeter
 * among its children. Every step writes text lines that BuildDiagnostics formats on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Clipper2Lib;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Toolpaths.Core.Clipper;

namespace Toolpaths.Core.Infill
{
    /// <summary>
    /// Single-region constant-width inset path generator.
    /// </summary>
    public static class SingleSpiralInfill
    {
        /// <summary>
        /// Hard ceiling on generated inset levels, applied even when the part's size and the line
        /// width would allow more.
        /// </summary>
        private const int MaxContourLevels = 10000;
        /// <summary>
        /// Probes sample the offsets between two neighbouring levels at fractions numerator/4, so
        /// the probe fractions are 0.25, 0.5 and 0.75 of one line width.
        /// </summary>
        private const int TopologyProbeDivisions = 4;
        /// <summary>
        /// Each child contour grows outward by 1.1 line widths to make its ownership coverage, so
        /// neighbouring coverages overlap by 0.1 line widths of parent material.
        /// </summary>
        private const double OwnershipExpansionFactor = 1.1;
        /// <summary>
        /// Terminal ownership runs no longer than half a line width count as sampling noise and are
        /// absorbed into the child run around them.
        /// </summary>
        private const double OwnershipNoiseRunFactor = 0.5;

        /// <summary>
        /// Checks the input, builds the inset tree and turns it into polyline curves. Any rejected
        /// input becomes a failure result, never an exception. Side branches are added to the
        /// output list while the main path is still being built, so the main path from the root is
        /// added last. maximumContourLevels counts the outer contour as one level.
        /// </summary>
        public static FdmInfillGenerationResult Generate(
            IReadOnlyList<Curve> regions,
            double lineWidth,
            double minLength,
            double tolerance,
            Point3d? startPoint = null,
            bool includeDiagnostics = false,
            int? maximumContourLevels = null)
        {
            // Forces usable parameters: the line width is at least 0.01, the minimum length is
            // never negative, and a non-positive tolerance becomes 0.001. Everything below relies
            // on these lower bounds, for example when dividing by the line width.
            lineWidth = Math.Max(0.01, lineWidth);
            minLength = Math.Max(0.0, minLength);
            tolerance = tolerance > 0.0 ? tolerance : 0.001;

            if (maximumContourLevels.HasValue && maximumContourLevels.Value < 0)
                return FdmInfillGenerationResult.Failure("Maximum contour level count must not be negative.");

            // A zero level limit returns an empty success before the region is even checked. When
            // diagnostics are requested it still writes the same header and a summary line with
            // zero counts.
            if (maximumContourLevels.HasValue && maximumContourLevels.Value == 0)
            {
                string emptyDiagnostics = includeDiagnostics
                    ? "SPIRAL_DIAGNOSTICS_V1" + Environment.NewLine +
                      $"summary contours=0 paths=0 pathPoints=0 pathLength=0 lineWidth={lineWidth:R}"
                    : null;

                return FdmInfillGenerationResult.CreateSuccess(
                    Array.Empty<Curve>(),
                    emptyDiagnostics);
            }

            // Only one non-null region is accepted. Holes would arrive as extra regions, so they
            // are rejected here as well.
            if (regions == null || regions.Count != 1 || regions[0] == null)
                return FdmInfillGenerationResult.Failure(
                    "Spiral requires exactly one outer region and does not support holes.");

            Curve region = regions[0];
            if (!region.IsClosed)
                return FdmInfillGenerationResult.Failure("Spiral requires a closed outer region.");
            // Insets are computed in the XY plane (Z is set to 0 when loops are rebuilt), so a
            // region that is not planar is refused before any offsetting.
            if (!region.TryGetPlane(out _))
                return FdmInfillGenerationResult.Failure("Spiral requires a planar outer region.");

            var options = new ClipperBooleanOptions(topologyScale: 4);
            // The unioned raw paths serve twice: they must reduce to exactly one loop here, and
            // they are the source for every later inset, so each level is offset from the same
            // original geometry.
            ClipperPolygonResult clipped = ClipperOps.Union(regions, null, options);
            if (!TryExtractSingleLoop(clipped.RawPaths, tolerance, out Polyline outer, out string error))
                return FdmInfillGenerationResult.Failure("Spiral input is unsupported: " + error);

            var diagnostics = new List<string>();

            var boundingBox = outer.BoundingBox;
            double outerSize = boundingBox.IsValid ? boundingBox.Diagonal.Length : 0.0;
            // Sizes the level budget from the bounding-box diagonal. A diagonal of 50 with a line
            // width of 0.4 gives ceil(125) + 2 = 127 levels, which is well under the 10000 cap. A
            // degenerate box falls back to the cap.
            int maximumGeneratedContourLevels = outerSize > 0.0
                ? Math.Min(
                    MaxContourLevels,
                    Math.Max(1, (int)Math.Ceiling(outerSize / lineWidth) + 2))
                : MaxContourLevels;
            // A caller limit can only lower the budget. LimitInsetLevels takes one off the
            // caller's count because the root outer loop is counted as a level too.
            if (maximumContourLevels.HasValue)
                maximumGeneratedContourLevels = LimitInsetLevels(
                    maximumGeneratedContourLevels,
                    maximumContourLevels.Value);

            // Fails when an inset level grows a hole or gives a loop that fits inside no parent.
            // allContours holds the nodes in creation order, root first, and is used only for
            // diagnostics.
            if (!TryBuildContourTree(clipped.RawPaths, outer, lineWidth, tolerance,
                maximumGeneratedContourLevels, diagnostics, out ContourNode root, out List<ContourNode> allContours, out error))
                return FdmInfillGenerationResult.Failure("Spiral inset topology is unsupported: " + error);

            var outputPaths = new List<List<Point3d>>();
            var diagnosticLines = new List<string>(diagnostics);
            // One counter, passed by reference through every recursive builder, so branch ids in
            // the diagnostics are unique and numbered in the order the branches are built.
            int nextBranchId = 0;
            // The root chain starts at the caller's requested point if one is given. It is not
            // forced there, so SelectSeam may still snap it to a nearby corner.
            List<Point3d> firstPath = BuildBranchPath(
                root, startPoint, false, lineWidth, minLength, tolerance,
                outputPaths, diagnosticLines, ref nextBranchId);
            AddOutputPath(outputPaths, firstPath, minLength, tolerance);

            // Paths with fewer than two points cannot form a curve and are skipped here, although
            // AddOutputPath has already removed most of them.
            IReadOnlyList<Curve> outputs = outputPaths
                .Where(path => path.Count >= 2)
                .Select(path => (Curve)new PolylineCurve(new Polyline(path)))
                .ToList();
            // Diagnostic lines are always collected while building. Formatting them into one
            // string happens only when the caller asks for it.
            string stepDiagnostics = includeDiagnostics
                ? BuildDiagnostics(allContours, outputPaths, lineWidth, diagnosticLines)
                : null;
            return FdmInfillGenerationResult.CreateSuccess(outputs, stepDiagnostics);
        }

        /// <summary>
        /// Exposes the private clamping rule to tests in the same assembly without changing it.
        /// </summary>
        internal static int LimitInsetLevelsForTesting(
            int availableInsetLevels,
            int maximumContourLevels)
        {
            return LimitInsetLevels(availableInsetLevels, maximumContourLevels);
        }

        /// <summary>
        /// Turns a total contour count into inset levels. With 127 available and a caller limit of
        /// 5, this gives min(127, 4) = 4 insets, which with the root makes 5 contours. A limit of 1
        /// gives 0 insets, and negative inputs clamp to 0.
        /// </summary>
        private static int LimitInsetLevels(int availableInsetLevels, int maximumContourLevels)
        {
            return Math.Min(
                Math.Max(0, availableInsetLevels),
                Math.Max(0, maximumContourLevels - 1));
        }

        /// <summary>
        /// Builds the contour tree level by level. Level k is the source offset inward by k line
        /// widths. Each new loop is attached to the smallest loop from the level before that
        /// contains it, and parents are then flagged for probe, collapse or full splits. The loop
        /// ends quietly once an inset is empty or every loop is too short. It fails only on holes
        /// or on a loop with no parent.
        /// </summary>
        private static bool TryBuildContourTree(
            PathsD source,
            Polyline outer,
            double lineWidth,
            double tolerance,
            int maxLevels,
            List<string> diagnostics,
            out ContourNode root,
            out List<ContourNode> allContours,
            out string error)
        {
            // The root is the already-validated single outer loop, with id 0 and level 0. Child
            // ids then grow from 1 in the order they are created.
            root = new ContourNode(0, 0, outer);
            allContours = new List<ContourNode> { root };
            error = null;

            var parents = new List<ContourNode> { root };
            int nextId = 1;
            for (int level = 1; level <= maxLevels; level++)
            {
                // Offsetting the original source by the full distance, not the previous inset by
                // one width, keeps rounding errors from building up across levels.
                PathsD offset = OffsetPaths(source, -level * lineWidth);
                if (offset.Count == 0) break;
                // TryExtractOuterLoops rejects any inset with a hole, such as a ring-shaped inset,
                // and that aborts the whole tree, not just this level.
                if (!TryExtractOuterLoops(offset, tolerance, out List<Polyline> childLoops, out error))
                    return false;

                // Loops no longer than one line width plus tolerance are dropped, so very small
                // ends of a shrinking region never become contours.
                childLoops = childLoops
                    .Where(loop => loop.Length > lineWidth + tolerance)
                    .ToList();
                if (childLoops.Count == 0) break;

                var children = childLoops
                    .Select(loop => new ContourNode(nextId++, level, loop))
                    .ToList();
                foreach (ContourNode child in children)
                {
                    // A child that no parent contains means the inset left the previous level's
                    // loops, which the tree cannot represent, so the build fails.
                    ContourNode parent = FindContainingParent(parents, child.Loop, tolerance);
                    if (parent == null)
                    {
                        error = $"inset level {level} produced an unassigned contour";
                        return false;
                    }

                    child.Parent = parent;
                    parent.Children.Add(child);
                }

                // Split marking runs on the previous level's parents after their children are
                // attached, because both the probe and the collapse checks compare a parent with
                // the loops just inside it. level - 1 is the parents' own level.
                MarkProbeSplits(source, parents, level - 1, lineWidth,
                    tolerance, diagnostics);
                MarkContourCollapseSplits(source, parents, level - 1, lineWidth,
                    tolerance, diagnostics);
                // This pass runs last and sets the reason to "full" even on a parent that a probe
                // or collapse check already marked, so every multi-child parent ends up with
                // reason "full".
                foreach (ContourNode parent in parents)
                {
                    // A serpentine contour may evolve into a two-child contour.
                    // It must be split immediately: an intermediate contour can
                    // not own two different child regions.
                    if (parent.Children.Count > 1)
                    {
                        parent.BranchAfter = true;
                        parent.BranchReason = "full";
                        diagnostics?.Add(
                            $"topology split level={parent.Level}->{level} mode=full children={parent.Children.Count} parent={parent.Id}");
                    }
                }
                allContours.AddRange(children);
                // Only the newest level can own the next level's loops. Earlier levels are never
                // searched again.
                parents = children;
            }

            return true;
        }

        /// <summary>
        /// Flags single-child parents whose region splits in two somewhere between their own level
        /// and the next. It offsets the source at 0.25, 0.5 and 0.75 of a line width beyond
        /// outerLevel and counts how many probe loops lie inside each parent. Probe offsets that
        /// fail, for example because they have holes, are skipped rather than treated as errors.
        /// </summary>
        private static void MarkProbeSplits(
            PathsD source,
            IReadOnlyList<ContourNode> parents,
            int outerLevel,
            double lineWidth,
            double tolerance,
            List<string> diagnostics)
        {
            if (parents == null || parents.Count == 0) return;

            // Single-child loops can contain local necks after they have otherwise
            // evolved smoothly. Probe one fraction at a time and only query inside
            // parents that have not already been marked, keeping the scan bounded.
            for (int numerator = 1; numerator < TopologyProbeDivisions; numerator++)
            {
                double fraction = (double)numerator / TopologyProbeDivisions;
                // For outerLevel 2 and a 0.4 line width, the three probes sit at -0.9, -1.0 and
                // -1.1, all between the parent at -0.8 and its children at -1.2.
                double distance = -(outerLevel + fraction) * lineWidth;
                PathsD probe = OffsetPaths(source, distance);
                if (probe.Count == 0) continue;
                if (!TryExtractOuterLoops(probe, tolerance, out List<Polyline> loops, out _))
                    continue;

                foreach (ContourNode parent in parents)
                {
                    if (parent.BranchAfter) continue;
                    // Counts every probe loop that LoopContainsLoop places inside the parent. Two
                    // or more means the region splits before the next whole level, even if the
                    // next level shows only one child.
                    int childCount = loops.Count(loop => LoopContainsLoop(parent.Loop, loop, tolerance));
                    if (childCount <= 1) continue;

                    parent.BranchAfter = true;
                    parent.BranchReason = "probe";
                    diagnostics?.Add(
                        $"topology split level={parent.Level}->{parent.Level + 1} mode=probe fraction={fraction:R} components={childCount} parent={parent.Id}");
                }
            }
        }

        /// <summary>
        /// Flags a single-child parent whose child loses a lot of length in one step, because a
        /// thin arm probably vanished between them. The probe check can miss this. The loss is
        /// compared with the loss in the step before, and the two halves of the step are compared
        /// through a half-step offset.
        /// </summary>
        private static void MarkContourCollapseSplits(
            PathsD source,
            IReadOnlyList<ContourNode> parents,
            int outerLevel,
            double lineWidth,
            double tolerance,
            List<string> diagnostics)
        {
            if (parents == null || parents.Count == 0) return;

            // The probe above only samples fractions of one inset. A thin oblique
            // arm can remain smaller than every probe yet collapse completely
            // under the next step. The half-step offset is computed once per level.
            List<Polyline> nearFutureLoops = null;
            // One half-step offset per level, shared by all parents, placed halfway between this
            // level's parents and their children.
            PathsD nearFuture = OffsetPaths(source, -(outerLevel + 0.5) * lineWidth);
            if (nearFuture.Count > 0 &&
                TryExtractOuterLoops(nearFuture, tolerance, out List<Polyline> loops, out _))
                nearFutureLoops = loops;

            foreach (ContourNode parent in parents)
            {
                // Parents already flagged and parents with zero or several children are left
                // alone, as is any child loop that is not shorter than its parent.
                if (parent.BranchAfter || parent.Children.Count != 1) continue;
                ContourNode child = parent.Children[0];
                double parentLength = parent.Loop.Length;
                double childLength = child.Loop.Length;
                if (parentLength <= tolerance || childLength >= parentLength) continue;

                // retention is the fraction of length kept. A parent of 100 with a child of 60
                // gives retention 0.6 and a loss of 40.
                double retention = childLength / parentLength;
                double loss = parentLength - childLength;
                double previousLoss = 0.0;
                // The previous loss comes only from a single-child grandparent. If the grandparent
                // was 120, previousLoss is 20 and 40 > 1.6 × 20 counts as excessive loss.
                if (parent.Parent != null && parent.Parent.Children.Count == 1)
                    previousLoss = parent.Parent.Loop.Length - parentLength;

                // A normal spiral often loses nearly half a contour whenever a
                // new wall is inserted. Only trigger when the loss is
                // anomalously high, or when a two-sided loop is strongly and
                // abruptly unbalanced.
                bool excessiveLoss = previousLoss > tolerance &&
                                     loss > previousLoss * 1.6;

                Polyline subtopology = null;
                // 1.0 means perfectly balanced. It stays that way when no half-step loop lies
                // between the parent and the child, and then only excessive loss can trigger a
                // split.
                double halfImbalance = 1.0;
                if (nearFutureLoops != null)
                {
                    // The smallest half-step loop that both sits inside the parent and contains
                    // the child is the one geometrically between them.
                    subtopology = nearFutureLoops
                        .Where(loop => LoopContainsLoop(parent.Loop, loop, tolerance) &&
                                       LoopContainsLoop(loop, child.Loop, tolerance))
                        .OrderBy(loop => loop.Length)
                        .FirstOrDefault();
                    if (subtopology != null && subtopology.Count >= 4)
                    {
                        // Splits the step's loss into its outer and inner halves. Parent 100,
                        // half-step 90 and child 60 give halves of 10 and 30 and an imbalance of
                        // 3.0. The smaller half is held at least at tolerance so it never divides
                        // by zero.
                        double firstHalf = parentLength - subtopology.Length;
                        double secondHalf = subtopology.Length - childLength;
                        double smaller = Math.Max(tolerance,
                                                  Math.Min(firstHalf, secondHalf));
                        halfImbalance = Math.Max(firstHalf, secondHalf) / smaller;
                    }
                }

                // A split needs retention below 0.65 and, in addition, either excessive loss or an
                // imbalance above 1.8. A child keeping 70 percent of its parent's length is never
                // split here.
                bool subtopologyCollapse = halfImbalance > 1.8;
                if (retention >= 0.65 || (!excessiveLoss && !subtopologyCollapse)) continue;

                parent.BranchAfter = true;
                parent.BranchReason = "collapse";
                diagnostics?.Add(
                    $"topology split level={parent.Level}->{child.Level} mode=collapse parent={parent.Id} child={child.Id} " +
                    $"lengthRatio={retention:R} loss={loss:R} previousLoss={previousLoss:R} halfImbalance={halfImbalance:R}");
            }
        }

        /// <summary>
        /// Picks the containing parent with the smallest absolute area, so that when nested loops
        /// both contain the child, the tighter one owns it. Returns null when nothing contains it.
        /// </summary>
        private static ContourNode FindContainingParent(
            IReadOnlyList<ContourNode> parents,
            Polyline child,
            double tolerance)
        {
            ContourNode best = null;
            double bestArea = double.PositiveInfinity;
            foreach (ContourNode parent in parents)
            {
                if (!LoopContainsLoop(parent.Loop, child, tolerance)) continue;
                double area = Math.Abs(SignedArea(parent.Loop));
                if (area >= bestArea) continue;
                bestArea = area;
                best = parent;
            }

            return best;
        }

        /// <summary>
        /// Chooses which child of the exit contour the finished spiral flows into. Starting from
        /// the path's last point and heading, it finds a clear stepped target on each child and
        /// keeps the shortest bridge that is at most two line widths long. It returns false when
        /// the path is too short to have a heading or no child is close and clear.
        /// </summary>
        private static bool TrySelectContinuationChild(
            ContourNode parent,
            IReadOnlyList<Point3d> parentPath,
            double lineWidth,
            double tolerance,
            out ContourNode selectedChild,
            out Point3d target,
            out string targetMode,
            out ConnectorClearance clearance)
        {
            selectedChild = null;
            target = Point3d.Unset;
            targetMode = null;
            clearance = default;
            if (parent == null || parent.Children.Count == 0 ||
                parentPath == null || parentPath.Count < 2)
                return false;

            // The exit is the end of the whole path built so far, which is the cut end of the last
            // contour in the chain.
            Point3d exit = parentPath[parentPath.Count - 1];
            if (!TryGetLastPathTangent(parentPath, tolerance, out Vector3d exitTangent))
                return false;

            // Bridges longer than twice the line width are refused, so distant children start
            // their own paths instead of being joined by a long travel move.
            double maximumBridge = lineWidth * 2.0;
            double bestBridge = double.PositiveInfinity;
            IReadOnlyList<Point3d> parentVertices = PolylinePoints(parent.Loop);
            foreach (ContourNode candidate in parent.Children)
            {
                // The parent loop acts as the obstacle the connector must not cross, and the
                // candidate's vertices, with the closing duplicate removed, are the target loop.
                if (!TryFindClearSteppedTarget(parentVertices, OpenVertices(candidate.Loop),
                        exit, exitTangent, lineWidth, tolerance,
                        out Point3d candidateTarget, out string candidateMode,
                        out ConnectorClearance candidateClearance,
                        out string failureReason))
                    continue;

                double bridge = exit.DistanceTo(candidateTarget);
                if (bridge > maximumBridge + tolerance || bridge >= bestBridge)
                    continue;

                bestBridge = bridge;
                selectedChild = candidate;
                target = candidateTarget;
                targetMode = candidateMode;
                clearance = candidateClearance;
            }

            return selectedChild != null;
        }

        /// <summary>
        /// Keeps a path only if it has at least two points and is at least as long as both
        /// minLength and tolerance. A minLength of 0 still drops paths shorter than tolerance.
        /// </summary>
        private static void AddOutputPath(
            List<List<Point3d>> outputPaths,
            List<Point3d> path,
            double minLength,
            double tolerance)
        {
            if (path == null || path.Count < 2 ||
                TotalLength(path) < Math.Max(minLength, tolerance))
                return;

            outputPaths.Add(path);
        }

        /// <summary>
        /// Divides the perimeter of a split contour into arcs, each owned by one child or by a
        /// leftover (terminal) region. Children are grown by 1.1 line widths to make coverage
        /// areas, parent material that no child covers becomes terminal seeds, and the perimeter is
        /// sampled, labelled and cut at label changes. It fails unless at least two seeds and at
        /// least two arcs result.
        /// </summary>
        private static bool TryBuildOwnershipSlices(
            ContourNode splitNode,
            double lineWidth,
            double tolerance,
            List<string> diagnostics,
            out List<OwnershipSlice> slices,
            out string failureReason)
        {
            slices = new List<OwnershipSlice>();
            failureReason = "insufficient-ownership-seeds";
            // A loop needs at least four points, three distinct vertices plus the repeated closing
            // point, and there must be children to own anything.
            if (splitNode == null || splitNode.Loop.Count < 4 || splitNode.Children.Count == 0)
                return false;

            // Expand each child beyond its own contour so that parent material
            // around the children is covered by the nearest child.
            double expansion = lineWidth * OwnershipExpansionFactor;
            var childCoverage = new PathsD();
            var seeds = new List<OwnershipSeed>();
            foreach (ContourNode child in splitNode.Children)
            {
                var source = new PathsD { PolylineToPath(child.Loop) };
                // Positive distance grows the child outward. The raw expanded paths are also
                // collected in childCoverage, which later decides which parent material is left
                // over.
                PathsD expanded = OffsetPaths(source, expansion);
                childCoverage.AddRange(expanded);
                List<Polyline> expandedLoops = ExtractOuterLoopsIgnoringHoles(
                    expanded, tolerance);
                // Prefers the smallest expanded loop that still holds the child, so that the
                // coverage is this child's own region even when the offset produced several loops.
                Polyline nearestCoverage = expandedLoops
                    .Where(loop => LoopContainsLoop(loop, child.Loop, tolerance))
                    .OrderBy(loop => Math.Abs(SignedArea(loop)))
                    .FirstOrDefault();
                // If no expanded loop contains the child, the largest one is used, and if the
                // expansion produced nothing, the child's own loop is used as coverage.
                nearestCoverage ??= expandedLoops
                    .OrderByDescending(loop => Math.Abs(SignedArea(loop)))
                    .FirstOrDefault();
                seeds.Add(new OwnershipSeed(
                    child.Loop, nearestCoverage ?? child.Loop, child, "child"));
            }

            // Parent points farther than one expanded line width from every
            // child belong to residual loops. Rebuild those separately instead
            // of flattening them into a dominant child.
            foreach (Polyline residual in BuildResidualOwnershipLoops(
                         splitNode, childCoverage, lineWidth, tolerance))
                seeds.Add(new OwnershipSeed(residual, residual, null, "terminal"));
            // Terminal seeds from leftover parent material have no child and mode "terminal". At
            // least two seeds are needed, so one child with no leftovers cannot divide the
            // perimeter.
            if (seeds.Count < 2) return false;

            var vertices = PolylinePoints(splitNode.Loop);
            double length = TotalLength(vertices);
            if (length <= tolerance) { failureReason = "degenerate-parent-loop"; return false; }

            // Samples roughly every 0.2 line widths, bounded to between 64 and 4096 samples. A
            // perimeter of 100 with a 0.4 line width gives a spacing of 0.08 and 1250 samples.
            int sampleCount = Math.Max(64, Math.Min(4096,
                (int)Math.Ceiling(length / Math.Max(lineWidth * 0.2, tolerance * 4.0))));
            var labels = new int[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                double distance = length * i / sampleCount;
                Point3d point = PointAtClosedDistance(vertices, distance);
                // Sample i lies at distance length × i / sampleCount along the closed loop, so the
                // samples cover the loop evenly and the last one ends just before the start.
                labels[i] = FindOwnershipSeed(seeds, point, tolerance);
            }
            // Removes thin terminal runs before boundaries are placed, so noise does not produce
            // tiny arcs.
            int normalizedNoiseSamples = NormalizeOwnershipLabels(
                labels, seeds, length / sampleCount, lineWidth);
            diagnostics?.Add(
                $"ownership contour={splitNode.Id} expansion={expansion:R} overlap={expansion - lineWidth:R} samples={sampleCount} absorbedNoiseSamples={normalizedNoiseSamples}");

            var boundaries = new List<double>();
            for (int i = 0; i < sampleCount; i++)
            {
                // The wrap from the last sample to the first is checked too, so a label change
                // across the loop's start still yields a boundary.
                int next = (i + 1) % sampleCount;
                int first = labels[i];
                int second = labels[next];
                if (first == second) continue;

                // Bisect only the observed label transition.
                double startDistance = length * i / sampleCount;
                double endDistance = length * (i + 1) / sampleCount;
                // Narrows the change to a precise distance between the two sample positions. The
                // returned point is the last position still labelled with the first sample's seed.
                double boundary = FindOwnershipBoundary(
                    vertices, length, startDistance, endDistance, seeds, first, tolerance);
                boundary %= length;
                if (boundary < 0.0) boundary += length;
                // Boundaries within tolerance of one already found, measured around the loop, are
                // merged so a change is never counted twice.
                if (!boundaries.Any(existing =>
                        CircularDistance(existing, boundary, length) <= tolerance))
                    boundaries.Add(boundary);
            }

            boundaries.Sort();
            // One boundary alone cannot cut a closed loop into two pieces, so the perimeter needs
            // at least two.
            if (boundaries.Count < 2)
            {
                failureReason = "ownership-has-no-partition";
                return false;
            }

            for (int i = 0; i < boundaries.Count; i++)
            {
                double start = boundaries[i];
                // The last interval wraps past the start. Boundaries at 10 and 40 on a loop of 100
                // give the intervals 10–40 and 40–110, with midpoints at 25 and 75.
                double end = i + 1 < boundaries.Count ? boundaries[i + 1] : boundaries[0] + length;
                double mid = (start + end) * 0.5;
                double normalizedMid = mid % length;
                if (normalizedMid < 0.0) normalizedMid += length;
                // Each arc takes the label of the sample at its midpoint, clamped to a valid
                // index, so the sample smoothing also decides who owns each arc.
                int sampleIndex = Math.Min(sampleCount - 1,
                    (int)Math.Floor(normalizedMid / length * sampleCount));
                int seedIndex = labels[sampleIndex];
                // Arcs shorter than tolerance are skipped, so the slice count can drop below the
                // boundary count.
                List<Point3d> arc = CutClosedPath(vertices, start, end, tolerance);
                if (arc.Count < 2 || TotalLength(arc) <= tolerance) continue;
                slices.Add(new OwnershipSlice(
                    seeds[seedIndex].Child, seeds[seedIndex].Mode, arc));
            }

            if (slices.Count < 2)
            {
                failureReason = "ownership-produced-too-few-arcs";
                slices.Clear();
                return false;
            }

            failureReason = null;
            return true;
        }

        /// <summary>
        /// Finds parent material farther than the expansion from every child: the split loop's area
        /// minus the union of the grown children. Leftover loops smaller than half a square line
        /// width in area, or shorter than two line widths around, are dropped as slivers.
        /// </summary>
        private static List<Polyline> BuildResidualOwnershipLoops(
            ContourNode splitNode,
            PathsD expandedChildPaths,
            double lineWidth,
            double tolerance)
        {
            if (expandedChildPaths == null || expandedChildPaths.Count == 0)
                return new List<Polyline>();

            var splitPath = new PathsD { PolylineToPath(splitNode.Loop) };
            // The children's grown paths can overlap, so they are merged with NonZero filling
            // before subtracting. The difference is computed at 4 decimal places of precision.
            PathsD expandedChildren = Clipper2Lib.Clipper.Union(
                expandedChildPaths, FillRule.NonZero);
            PathsD residual = Clipper2Lib.Clipper.Difference(
                splitPath, expandedChildren, FillRule.NonZero, 4);
            List<Polyline> residualLoops = ExtractOuterLoopsIgnoringHoles(
                residual, tolerance);
            // With a 0.4 line width a leftover loop must have an area of at least 0.08 and a
            // length of at least 0.8.
            double minimumArea = lineWidth * lineWidth * 0.5;
            double minimumLength = lineWidth * 2.0;
            return residualLoops
                .Where(loop => Math.Abs(SignedArea(loop)) >= minimumArea &&
                               loop.Length >= minimumLength)
                .ToList();
        }

        /// <summary>
        /// Like TryExtractOuterLoops, but holes are counted and ignored, orientation is left as
        /// Clipper returns it, and an empty result is an empty list rather than an error.
        /// </summary>
        private static List<Polyline> ExtractOuterLoopsIgnoringHoles(
            PathsD paths,
            double tolerance)
        {
            var loops = new List<Polyline>();
            if (paths == null || paths.Count == 0) return loops;

            var clipper = new ClipperD(4);
            clipper.AddSubject(paths);
            var tree = new PolyTreeD();
            // EvenOdd filling with a PolyTree output separates outer boundaries from holes by
            // nesting depth, which CollectTopology reads.
            clipper.Execute(ClipType.Union, FillRule.EvenOdd, tree);
            var outerPaths = new List<PathD>();
            int holeCount = 0;
            CollectTopology(tree, outerPaths, ref holeCount);
            foreach (PathD outerPath in outerPaths)
            {
                var loop = new Polyline(outerPath.Select(point =>
                    new Point3d(point.x, point.y, 0.0)));
                EnsureClosed(loop);
                if (loop.Count < 4 || loop.Length <= tolerance) continue;
                loops.Add(loop);
            }

            return loops;
        }

        /// <summary>
        /// Clipper paths are closed by definition, so the repeated closing point of a closed
        /// polyline is dropped. Only an exact match (squared distance up to 1e-18) counts as
        /// repeated.
        /// </summary>
        private static Clipper2Lib.PathD PolylineToPath(Polyline loop)
        {
            int count = loop.Count > 1 &&
                        loop[0].DistanceToSquared(loop[loop.Count - 1]) <= 1e-18
                            ? loop.Count - 1
                            : loop.Count;
            var path = new Clipper2Lib.PathD(count);
            for (int i = 0; i < count; i++)
                path.Add(new PointD(loop[i].X, loop[i].Y));
            return path;
        }

        /// <summary>
        /// Returns the index of the seed that owns a point, in three passes. First, among child
        /// seeds whose coverage contains or touches the point, it takes the one whose original loop
        /// is nearest. Then it tries terminal seeds by distance. Last, it tries any seed by
        /// distance. It returns 0 when nothing can be measured.
        /// </summary>
        private static int FindOwnershipSeed(
            IReadOnlyList<OwnershipSeed> seeds,
            Point3d point,
            double tolerance)
        {
            int best = -1;
            double bestDistance = double.PositiveInfinity;
            // Classify by the expanded coverage, but sort ties and residual
            // points by the original child contour. This keeps a close child's
            // seam from winning merely because its expanded region also covers
            // the point.
            for (int i = 0; i < seeds.Count; i++)
            {
                var seed = seeds[i];
                // Coverage decides whether a child may claim the point at all, and distance to the
                // original child loop decides between overlapping coverages.
                if (seed.Child == null ||
                    PointInClosedLoop(seed.Coverage, point, tolerance) < 0)
                    continue;
                double distance = DistanceToOpenPolyline(
                    PolylinePoints(seed.Loop), point);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = i;
            }

            if (best >= 0) return best;

            // Reached only when no child coverage holds the point. bestDistance is still infinite,
            // so the nearest terminal loop wins.
            for (int i = 0; i < seeds.Count; i++)
            {
                var seed = seeds[i];
                if (seed.Child != null) continue;
                double distance = DistanceToOpenPolyline(
                    PolylinePoints(seed.Loop), point);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = i;
            }

            if (best >= 0) return best;

            // Reached when there are no terminal seeds. It ranks every seed by distance alone.
            for (int i = 0; i < seeds.Count; i++)
            {
                double distance = DistanceToOpenPolyline(
                    PolylinePoints(seeds[i].Loop), point);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = i;
            }

            return Math.Max(0, best);
        }

        /// <summary>
        /// Relabels short terminal runs that sit between two runs of the same child, and returns
        /// how many samples changed. Each pass makes at most one change and then rebuilds the runs,
        /// so the runs list never describes labels that have changed. The pass count is limited to
        /// the number of samples.
        /// </summary>
        private static int NormalizeOwnershipLabels(
            int[] labels,
            IReadOnlyList<OwnershipSeed> seeds,
            double sampleLength,
            double lineWidth)
        {
            if (labels == null || labels.Length < 3)
                return 0;

            int normalized = 0;
            // Residual spans narrower than half a line width are treated as
            // discretization noise. Remove them iteratively so noise between
            // noise is also prevented from dividing two real seams.
            double shortSeamLimit = lineWidth * OwnershipNoiseRunFactor;
            // With a 0.4 line width the limit is 0.2. At a sample spacing of 0.08, runs of up to
            // two samples (0.16) are absorbed and runs of three (0.24) are kept.
            for (int pass = 0; pass < labels.Length; pass++)
            {
                List<OwnershipRun> runs = BuildOwnershipRuns(labels);
                // With fewer than three runs there is no run that has different neighbours on both
                // sides.
                if (runs.Count < 3) break;

                bool changed = false;
                for (int i = 0; i < runs.Count; i++)
                {
                    OwnershipRun run = runs[i];
                    // Only terminal runs can be absorbed. Short runs of a child label always stay,
                    // even when they are shorter than the limit.
                    if (seeds[run.Label].Child != null || run.Count * sampleLength > shortSeamLimit)
                        continue;

                    // Neighbours are taken around the loop, so the first and last runs are each
                    // other's neighbours.
                    OwnershipRun previous = runs[(i - 1 + runs.Count) % runs.Count];
                    OwnershipRun next = runs[(i + 1) % runs.Count];
                    // Only absorb a narrow run sandwiched between two runs of
                    // the same child seam.
                    if (previous.Label != next.Label || seeds[previous.Label].Child == null)
                        continue;

                    // Indices wrap, because a run can cross the end of the label array.
                    for (int j = 0; j < run.Count; j++)
                        labels[(run.Start + j) % labels.Length] = previous.Label;
                    normalized += run.Count;
                    changed = true;
                    break;
                }

                if (!changed) break;
            }

            return normalized;
        }

        /// <summary>
        /// Splits circular labels into runs of equal labels, so that no run is cut at the array
        /// end. [A,A,B,B,A] starts at index 2 and gives B (start 2, count 2) and A (start 4, count
        /// 3, covering indices 4, 0 and 1).
        /// </summary>
        private static List<OwnershipRun> BuildOwnershipRuns(IReadOnlyList<int> labels)
        {
            var runs = new List<OwnershipRun>();
            if (labels == null || labels.Count == 0) return runs;

            int count = labels.Count;
            int firstBreak = 0;
            // Looks for the first index whose label differs from the one before it, wrapping
            // around, so the run walk starts on a real boundary.
            while (firstBreak < count &&
                   labels[firstBreak] == labels[(firstBreak - 1 + count) % count])
                firstBreak++;
            // All labels equal: one run covers the whole loop, starting at 0.
            if (firstBreak == count)
            {
                runs.Add(new OwnershipRun(0, count, labels[0]));
                return runs;
            }

            // Walks from run to run around the circle until it returns to the first break, so
            // every sample falls in exactly one run.
            int start = firstBreak;
            do
            {
                int label = labels[start];
                int runCount = 1;
                while (runCount < count &&
                       labels[(start + runCount) % count] == label)
                    runCount++;
                runs.Add(new OwnershipRun(start, runCount, label));
                start = (start + runCount) % count;
            } while (start != firstBreak);

            return runs;
        }

        /// <summary>
        /// Bisects between two perimeter distances whose samples had different labels. start always
        /// keeps firstLabel and end always holds another label.
        /// </summary>
        private static double FindOwnershipBoundary(
            IReadOnlyList<Point3d> parent,
            double length,
            double start,
            double end,
            IReadOnlyList<OwnershipSeed> seeds,
            int firstLabel,
            double tolerance)
        {
            // 32 halvings shrink the interval by a factor of about 4.3e9, far below tolerance for
            // any realistic sample spacing.
            for (int i = 0; i < 32; i++)
            {
                double middle = (start + end) * 0.5;
                Point3d point = PointAtClosedDistance(parent, middle);
                int label = FindOwnershipSeed(seeds, point, tolerance);
                if (label == firstLabel) start = middle;
                else end = middle;
            }

            // Reduced modulo the perimeter because end can reach the full length when the last
            // sample wraps to the first.
            return ((start + end) * 0.5) % length;
        }

        /// <summary>
        /// Wraps any distance, negative ones included, onto the closed loop. A distance of -5 on a
        /// loop of 100 gives the point at 95. It returns Point3d.Unset on a loop with zero length.
        /// </summary>
        private static Point3d PointAtClosedDistance(
            IReadOnlyList<Point3d> points,
            double distance)
        {
            double length = TotalLength(points);
            if (length <= 0.0) return Point3d.Unset;
            distance %= length;
            if (distance < 0.0) distance += length;
            return PointAtDistance(points, distance);
        }

        /// <summary>
        /// Extracts the arc from start to end of a closed point loop, crossing the seam if needed.
        /// For a length of 100, start 90 and end 20, end becomes 120 and the arc is cut in two
        /// pieces: 90–100, then 0–20.
        /// </summary>
        private static List<Point3d> CutClosedPath(
            IReadOnlyList<Point3d> points,
            double start,
            double end,
            double tolerance)
        {
            var result = new List<Point3d>();
            double length = TotalLength(points);
            if (length <= tolerance) return result;

            while (end <= start) end += length;
            double cursor = start;
            // Each step reaches either the loop's end or the requested end, whichever is nearer.
            // Consecutive pieces share their join point, which AppendPoints drops as a duplicate.
            while (cursor < end - tolerance)
            {
                double localStart = cursor % length;
                double toLoopEnd = length - localStart;
                double step = Math.Min(toLoopEnd, end - cursor);
                AppendPoints(result,
                    CutOpenPath(points, localStart, localStart + step, tolerance), tolerance);
                cursor += step;
                // A step no longer than tolerance means no progress, so the loop stops instead of
                // spinning.
                if (step <= tolerance) break;
            }

            return result;
        }

        /// <summary>
        /// Shortest distance between two positions on a loop. On a loop of 100, positions 2 and 98
        /// are 4 apart, not 96.
        /// </summary>
        private static double CircularDistance(double first, double second, double length)
        {
            double direct = Math.Abs(first - second);
            return Math.Min(direct, length - direct);
        }

        /// <summary>
        /// Picks the ownership slice that the current path continues into: the one whose start is
        /// nearest the path's end, within two line widths, and whose connector passes the clearance
        /// check against the last contour. Returns -1 when none qualifies, and the caller then
        /// emits every slice separately.
        /// </summary>
        private static int FindContinuationPathIndex(
            Polyline previousLoop,
            IReadOnlyList<Point3d> previousPath,
            IReadOnlyList<List<Point3d>> candidates,
            double lineWidth,
            double tolerance,
            out ConnectorClearance clearance)
        {
            clearance = default;
            if (previousPath == null || previousPath.Count < 2 ||
                !TryGetLastPathTangent(previousPath, tolerance, out Vector3d sourceTangent))
                return -1;

            Point3d source = previousPath[previousPath.Count - 1];
            double maximumBridge = lineWidth * 2.0;
            double bestBridge = double.PositiveInfinity;
            int selected = -1;
            for (int i = 0; i < candidates.Count; i++)
            {
                List<Point3d> candidate = candidates[i];
                if (candidate == null || candidate.Count < 2) continue;
                // Slices are entered only at their first point, so their direction is taken as
                // given here.
                double bridge = source.DistanceTo(candidate[0]);
                if (bridge > maximumBridge + tolerance || bridge >= bestBridge)
                    continue;
                if (!TryValidateConnectorClearance(PolylinePoints(previousLoop), candidate,
                        source, candidate[0], sourceTangent, lineWidth, tolerance,
                        out ConnectorClearance candidateClearance, out _))
                    continue;

                bestBridge = bridge;
                selected = i;
                clearance = candidateClearance;
            }

            return selected;
        }

        /// <summary>
        /// With a requested start, the slice whose first point is nearest wins (squared distance is
        /// enough for ranking). Without one, the score is the negative length, so the longest slice
        /// wins.
        /// </summary>
        private static int FindPrimarySliceIndex(
            IReadOnlyList<List<Point3d>> candidates,
            Point3d? requestedStart)
        {
            int best = -1;
            double bestScore = double.PositiveInfinity;
            for (int i = 0; i < candidates.Count; i++)
            {
                List<Point3d> path = candidates[i];
                if (path == null || path.Count < 2) continue;
                double score = requestedStart.HasValue
                    ? path[0].DistanceToSquared(requestedStart.Value)
                    : -TotalLength(path);
                if (score >= bestScore) continue;
                bestScore = score;
                best = i;
            }

            return best;
        }

        /// <summary>
        /// Another branch builder that stops the single-child chain before a split contour instead
        /// of including it. The split contour's perimeter is then divided into ownership slices
        /// that lead into each child. When slicing fails it falls back to BuildBranchPath from the
        /// split contour. Either way, slices and branches that are not continued go to outputPaths.
        /// </summary>
        private static List<Point3d> BuildBranchPathWithChildBacktracking(
            ContourNode branchStart,
            Point3d? requestedStart,
            bool forceRequestedStart,
            double lineWidth,
            double minLength,
            double tolerance,
            List<List<Point3d>> outputPaths,
            List<string> diagnostics,
            ref int nextBranchId)
        {
            // Preserve the single-child local continuation semantics exactly;
            // the ownership splitter only replaces the full-split boundary.
            var path = new List<Point3d>();
            if (branchStart == null) return path;

            // Unlike BuildBranchPath, a node flagged BranchAfter or with several children is kept
            // out of the chain and becomes splitNode, so its loop is sliced rather than spiralled.
            var continuation = new List<ContourNode>();
            ContourNode cursor = branchStart;
            ContourNode splitNode = null;
            while (cursor != null)
            {
                if (cursor.BranchAfter || cursor.Children.Count > 1)
                {
                    splitNode = cursor;
                    break;
                }

                continuation.Add(cursor);
                if (cursor.Children.Count != 1) break;
                cursor = cursor.Children[0];
            }

            // The id is taken even when the chain is empty, so diagnostics for the split that
            // follows still carry an id.
            int branchId = nextBranchId++;
            path = new List<Point3d>();
            if (continuation.Count > 0)
            {
                // A forced start keeps the caller's exact point with a stepped seam, because it is
                // the end of a connector already chosen. Otherwise SelectSeam may prefer a corner.
                SeamDefinition seam = forceRequestedStart && requestedStart.HasValue
                    ? new SeamDefinition(requestedStart.Value, SeamMode.Stepped,
                        "branch-continuation", Vector3d.Unset, 0.0)
                    : SelectSeam(continuation[0].Loop, requestedStart, lineWidth, tolerance);
                diagnostics?.Add(
                    $"branch id={branchId} startContour={continuation[0].Id} endContour={continuation[continuation.Count - 1].Id} levels={continuation[0].Level}-{continuation[continuation.Count - 1].Level} contours={continuation.Count}");
                diagnostics?.Add(
                    $"branch id={branchId} seam mode={seam.Mode} source={seam.Source} start={FormatPoint(seam.Start)} angleDeg={seam.CornerAngle * 180.0 / Math.PI:R}");
                var segmentDiagnostics = new List<string>();
                path = CleanOpenPath(BuildSpiral(
                    continuation.Select(node => node.Loop).ToList(),
                    lineWidth,
                    tolerance,
                    seam,
                    segmentDiagnostics), tolerance);
                foreach (string entry in segmentDiagnostics)
                    diagnostics?.Add($"branch id={branchId} {entry}");
            }

            // No split below the chain means the chain ended at a leaf, and the spiral is the
            // whole branch.
            if (splitNode == null)
                return path;

            // Only retain an unambiguous complete ownership topology. Degenerate
            // fragments and partial partitions must not displace the long
            // adjacent arc with an unrelated child path.
            if (!TryBuildOwnershipSlices(splitNode, lineWidth, tolerance,
                    diagnostics, out List<OwnershipSlice> slices,
                    out string failureReason))
            {
                // On failure the split contour is spiralled normally from the same start. If the
                // chain above was empty, that result becomes this branch's path; otherwise it is
                // emitted as a separate path.
                diagnostics?.Add(
                    $"branch id={branchId} earlySplit status=failed contour={splitNode.Id} reason={failureReason}");
                List<Point3d> fallback = BuildBranchPath(
                    splitNode, requestedStart, forceRequestedStart, lineWidth,
                    minLength, tolerance, outputPaths, diagnostics, ref nextBranchId);
                if (path.Count == 0) return fallback;
                AddOutputPath(outputPaths, fallback, minLength, tolerance);
                return path;
            }

            diagnostics?.Add(
                $"branch id={branchId} earlySplit status=ok contour={splitNode.Id} reason={splitNode.BranchReason} slices={slices.Count} actualChildren={splitNode.Children.Count}");

            // Children that have no safe attachment are built and emitted inside this call. Only
            // the paths that begin with a slice arc come back.
            List<List<Point3d>> childSlices = BuildOwnershipSlicePaths(splitNode, slices,
                lineWidth, minLength, tolerance, outputPaths, diagnostics,
                ref nextBranchId);
            if (childSlices.Count == 0)
                return path;

            int primarySliceIndex = -1;
            // When a chain was spiralled above, a slice can only extend it if its start is close
            // and reachable. Otherwise the path keeps its own end and every slice is emitted
            // separately.
            if (path.Count > 1 && continuation.Count > 0)
            {
                // The parent outer slice is geometric evidence, but not always
                // a valid physical entry into a child serpentine. Select the
                // child arc nearest the exit, preferring the adjacent owner.
                primarySliceIndex = FindContinuationPathIndex(
                    continuation[continuation.Count - 1].Loop, path, childSlices,
                    lineWidth, tolerance, out ConnectorClearance connectorClearance);
                if (primarySliceIndex >= 0)
                {
                    List<Point3d> primary = childSlices[primarySliceIndex];
                    diagnostics?.Add(
                        $"branch id={branchId} earlySplit continuation=outer slice={primarySliceIndex} bridge={path[path.Count - 1].DistanceTo(primary[0]):R} endpointClearance={connectorClearance.EndpointDistance:R}");
                    AppendPoints(path, primary, tolerance);
                }
            }
            else
            {
                // With no chain above, a slice itself becomes the branch path: the one nearest the
                // requested start, or else the longest.
                primarySliceIndex = FindPrimarySliceIndex(childSlices, requestedStart);
                if (primarySliceIndex >= 0)
                {
                    path = childSlices[primarySliceIndex];
                    diagnostics?.Add(
                        $"branch id={branchId} earlySplit continuation=primary slice={primarySliceIndex}");
                }
            }

            // Every slice except the one merged into the path goes to the output, each still
            // subject to the minimum-length filter.
            for (int i = 0; i < childSlices.Count; i++)
            {
                if (i == primarySliceIndex) continue;
                AddOutputPath(outputPaths, childSlices[i], minLength, tolerance);
            }

            return path;
        }

        /// <summary>
        /// For each child of the split contour, attaches the child's branch to the best slice that
        /// child owns. Each child gets at most one arc; other arcs of the same child are discarded.
        /// A child with no usable arc is built as a separate path. The returned paths start with an
        /// arc, then the bridge, then the child's branch.
        /// </summary>
        private static List<List<Point3d>> BuildOwnershipSlicePaths(
            ContourNode splitNode,
            IReadOnlyList<OwnershipSlice> slices,
            double lineWidth,
            double minLength,
            double tolerance,
            List<List<Point3d>> outputPaths,
            List<string> diagnostics,
            ref int nextBranchId)
        {
            var attachedPaths = new List<List<Point3d>>();
            // This pass only records which slices are empty or owned by no child. Such slices are
            // never candidates below, because candidates are matched by child id.
            for (int sliceIndex = 0; sliceIndex < slices.Count; sliceIndex++)
            {
                OwnershipSlice ownershipSlice = slices[sliceIndex];
                List<Point3d> arc = CleanOpenPath(ownershipSlice.Arc, tolerance);
                diagnostics?.Add(
                    $"ownership contour={splitNode.Id} slice={sliceIndex} mode={ownershipSlice.Mode} child={ownershipSlice.Child?.Id ?? -1} arcLength={TotalLength(arc):R}");
                if (arc.Count < 2)
                {
                    diagnostics?.Add(
                        $"ownership contour={splitNode.Id} slice={sliceIndex} output=discarded reason=empty-arc");
                    continue;
                }
                if (ownershipSlice.Child == null)
                {
                    diagnostics?.Add(
                        $"ownership contour={splitNode.Id} slice={sliceIndex} output=discarded reason=no-child");
                    continue;
                }
            }

            // Resolve the physical child entry over all slices of a child
            // together rather than treating the slice order as a suggestion.
            foreach (ContourNode child in splitNode.Children)
            {
                var candidates = new List<OwnershipAttachmentCandidate>();
                for (int sliceIndex = 0; sliceIndex < slices.Count; sliceIndex++)
                {
                    OwnershipSlice ownershipSlice = slices[sliceIndex];
                    // Child ids are compared with null-propagation, so terminal slices, whose
                    // child is null, never match a real child.
                    if (ownershipSlice.Child?.Id != child.Id) continue;
                    if (!TryBuildOwnershipAttachmentCandidate(
                            splitNode, child, ownershipSlice, sliceIndex, lineWidth,
                            tolerance, out OwnershipAttachmentCandidate candidate))
                    {
                        diagnostics?.Add(
                            $"ownership contour={splitNode.Id} slice={sliceIndex} child={child.Id} output=discarded reason=no-safe-child-connection");
                        continue;
                    }

                    candidates.Add(candidate);
                }

                // Prefers the longest arc, then the shortest bridge, then the larger minimum
                // clearance along the connector.
                OwnershipAttachmentCandidate selected = candidates
                    .OrderByDescending(candidate => candidate.ArcLength)
                    .ThenBy(candidate => candidate.BridgeLength)
                    .ThenByDescending(candidate => candidate.Clearance.MinimumDistance)
                    .FirstOrDefault();
                // No arc of this child can reach it within two line widths without crossing a
                // loop, so the child becomes its own path with its own seam selection.
                if (selected == null)
                {
                    List<Point3d> childPath = BuildBranchPath(child, null, false,
                        lineWidth, minLength, tolerance, outputPaths, diagnostics,
                        ref nextBranchId);
                    AddOutputPath(outputPaths, childPath, minLength, tolerance);
                    diagnostics?.Add(
                        $"ownership contour={splitNode.Id} child={child.Id} attach=separate");
                    continue;
                }

                foreach (OwnershipAttachmentCandidate arcCandidate in candidates)
                {
                    if (arcCandidate.SliceIndex == selected.SliceIndex) continue;
                    diagnostics?.Add(
                        $"ownership contour={splitNode.Id} slice={arcCandidate.SliceIndex} child={child.Id} output=discarded reason=better-child-arc selectedSlice={selected.SliceIndex}");
                }

                // The child's branch is forced to start exactly at the chosen target, so the
                // bridge lands where clearance was checked.
                List<Point3d> childPathBeyondArc = BuildBranchPath(child, selected.Target,
                    true, lineWidth, minLength, tolerance, outputPaths, diagnostics,
                    ref nextBranchId);
                // selected.Path is a new list built by TryBuildOwnershipAttachmentCandidate, so
                // extending it leaves the slice's own Arc unchanged.
                AppendPoint(selected.Path, selected.Target, tolerance);
                AppendPoints(selected.Path, childPathBeyondArc, tolerance);
                attachedPaths.Add(selected.Path);
                diagnostics?.Add(
                    $"ownership contour={splitNode.Id} slice={selected.SliceIndex} child={child.Id} output=joined mode={selected.TargetMode} arcLength={selected.ArcLength:R} bridge={selected.BridgeLength:R} endpointClearance={selected.Clearance.EndpointDistance:R}");
            }

            return attachedPaths;
        }

        /// <summary>
        /// Tries a slice arc in both directions and keeps the one whose end gives the shortest
        /// clear bridge into the child. On a tie within tolerance the second direction replaces the
        /// first only if its minimum clearance is strictly larger.
        /// </summary>
        private static bool TryBuildOwnershipAttachmentCandidate(
            ContourNode splitNode,
            ContourNode child,
            OwnershipSlice slice,
            int sliceIndex,
            double lineWidth,
            double tolerance,
            out OwnershipAttachmentCandidate candidate)
        {
            candidate = null;
            // CleanOpenPath returns a new list without near-duplicate points, so the reversed copy
            // and later appends do not touch the slice.
            List<Point3d> arc = CleanOpenPath(slice.Arc, tolerance);
            if (arc.Count < 2)
                return false;
            var localOrientations = new List<List<Point3d>>
            {
                arc,
                arc.AsEnumerable().Reverse().ToList()
            };

            foreach (List<Point3d> localArc in localOrientations)
            {
                if (!TryFindOwnershipChildTarget(
                        splitNode, child, localArc, lineWidth, tolerance,
                        out Point3d target, out string targetMode,
                        out ConnectorClearance entryClearance))
                    continue;

                // The bridge always leaves from the arc's last point, so reversing the arc changes
                // both where the bridge starts and the direction it leaves in.
                double bridge = localArc[localArc.Count - 1].DistanceTo(target);
                if (candidate != null)
                {
                    bool longerEntry = bridge > candidate.BridgeLength + tolerance;
                    bool tiedEntryHasMoreClearance =
                        Math.Abs(bridge - candidate.BridgeLength) <= tolerance &&
                        entryClearance.MinimumDistance <= candidate.Clearance.MinimumDistance;
                    // Skips this direction if its bridge is longer by more than tolerance, or if
                    // it ties without a strictly larger clearance.
                    if (longerEntry || tiedEntryHasMoreClearance) continue;
                }

                candidate = new OwnershipAttachmentCandidate(
                    sliceIndex, localArc, target, targetMode, entryClearance,
                    TotalLength(localArc), bridge);
            }

            return candidate != null;
        }

        /// <summary>
        /// Finds a clear stepped target on the child from the end of an arc, heading in the arc's
        /// final direction. The split contour's loop is the obstacle, and the bridge must be at
        /// most two line widths long.
        /// </summary>
        private static bool TryFindOwnershipChildTarget(
            ContourNode splitNode,
            ContourNode child,
            IReadOnlyList<Point3d> arc,
            double lineWidth,
            double tolerance,
            out Point3d target,
            out string targetMode,
            out ConnectorClearance clearance)
        {
            target = Point3d.Unset;
            targetMode = null;
            clearance = default;
            if (arc == null || arc.Count < 2 ||
                !TryGetLastPathTangent(arc, tolerance, out Vector3d arcTangent))
                return false;

            Point3d arcEnd = arc[arc.Count - 1];
            if (!TryFindClearSteppedTarget(
                    PolylinePoints(splitNode.Loop), OpenVertices(child.Loop),
                    arcEnd, arcTangent, lineWidth, tolerance,
                    out target, out targetMode, out clearance,
                    out _))
                return false;

            // TryFindClearSteppedTarget only ranks by score, so the length limit is checked here
            // afterwards.
            return arcEnd.DistanceTo(target) <= lineWidth * 2.0 + tolerance;
        }

        /// <summary>
        /// Spirals a chain of single-child contours from branchStart and then handles the children
        /// of the last contour. The nearest clear child within two line widths is built recursively
        /// from the connector's target and appended to this path. Every other child is built
        /// recursively and emitted as a separate path. Recursion ends at contours without children.
        /// </summary>
        private static List<Point3d> BuildBranchPath(
            ContourNode branchStart,
            Point3d? requestedStart,
            bool forceRequestedStart,
            double lineWidth,
            double minLength,
            double tolerance,
            List<List<Point3d>> outputPaths,
            List<string> diagnostics,
            ref int nextBranchId)
        {
            var path = new List<Point3d>();
            if (branchStart == null) return path;

            // The node that ends the walk, whether flagged or with zero or several children, is
            // still added, so the spiral includes it and its children are handled below.
            var continuation = new List<ContourNode>();
            ContourNode cursor = branchStart;
            while (cursor != null)
            {
                continuation.Add(cursor);
                if (cursor.BranchAfter || cursor.Children.Count != 1) break;
                cursor = cursor.Children[0];
            }

            int branchId = nextBranchId++;
            // A forced start keeps the caller's exact point with a stepped seam. Otherwise
            // SelectSeam projects the request or chooses a corner or the longest edge.
            SeamDefinition seam = forceRequestedStart && requestedStart.HasValue
                ? new SeamDefinition(requestedStart.Value, SeamMode.Stepped,
                    "branch-continuation", Vector3d.Unset, 0.0)
                : SelectSeam(continuation[0].Loop, requestedStart, lineWidth, tolerance);
            diagnostics?.Add(
                $"branch id={branchId} startContour={continuation[0].Id} endContour={continuation[continuation.Count - 1].Id} levels={continuation[0].Level}-{continuation[continuation.Count - 1].Level} contours={continuation.Count}");
            diagnostics?.Add(
                $"branch id={branchId} seam mode={seam.Mode} source={seam.Source} start={FormatPoint(seam.Start)} angleDeg={seam.CornerAngle * 180.0 / Math.PI:R}");
            var segmentDiagnostics = new List<string>();
            // The spiral is cleaned of near-duplicates, because consecutive cuts and connectors
            // can repeat points within tolerance.
            path = CleanOpenPath(BuildSpiral(
                continuation.Select(node => node.Loop).ToList(),
                lineWidth,
                tolerance,
                seam,
                segmentDiagnostics), tolerance);
            foreach (string entry in segmentDiagnostics)
                diagnostics?.Add($"branch id={branchId} {entry}");

            ContourNode exitNode = continuation[continuation.Count - 1];
            ContourNode selectedChild = null;
            Point3d selectedChildTarget = Point3d.Unset;
            string selectedChildMode = null;
            ConnectorClearance selectedChildClearance = default;
            // Even a contour flagged for a split may continue into one child when that child is
            // close and clear. A failed selection only means every child starts its own path.
            if (exitNode.Children.Count > 0)
            {
                if (TrySelectContinuationChild(
                        exitNode, path, lineWidth, tolerance,
                        out selectedChild, out selectedChildTarget,
                        out selectedChildMode, out selectedChildClearance))
                {
                    diagnostics?.Add(
                        $"branch id={branchId} continuation status=ok parent={exitNode.Id} child={selectedChild.Id} mode={selectedChildMode} bridge={path[path.Count - 1].DistanceTo(selectedChildTarget):R} endpointClearance={selectedChildClearance.EndpointDistance:R}");
                }
                else
                {
                    diagnostics?.Add(
                        $"branch id={branchId} continuation status=split parent={exitNode.Id} reason=no-short-clear-child maxBridge={lineWidth * 2.0:R}");
                }
            }

            foreach (ContourNode child in exitNode.Children)
            {
                bool isContinuation = ReferenceEquals(child, selectedChild);
                // Children are built before anything is appended, so the continuation child's
                // points come right after its target, and branch ids follow the order of
                // recursion.
                List<Point3d> childPath = BuildBranchPath(child,
                    isContinuation ? selectedChildTarget : null,
                    isContinuation, lineWidth, minLength, tolerance,
                    outputPaths, diagnostics, ref nextBranchId);
                if (isContinuation)
                {
                    // The target is the first point of the child's forced-start spiral, so
                    // appending it and then the child path adds the bridge exactly once.
                    AppendPoint(path, selectedChildTarget, tolerance);
                    AppendPoints(path, childPath, tolerance);
                    continue;
                }

                AddOutputPath(outputPaths, childPath, minLength, tolerance);
            }

            return path;
        }

        /// <summary>
        /// Corner seams use intersection transitions, and all other seams use stepped connectors.
        /// </summary>
        private static List<Point3d> BuildSpiral(
            IReadOnlyList<Polyline> contours,
            double lineWidth,
            double tolerance,
            SeamDefinition seam,
            List<string> transitionDiagnostics)
        {
            return seam.Mode == SeamMode.StraightCorner
                ? BuildIntersectionSpiral(contours, lineWidth, tolerance, seam, transitionDiagnostics)
                : BuildSteppedSpiral(contours, lineWidth, tolerance, seam.Start, transitionDiagnostics);
        }

        /// <summary>
        /// Joins contours at matching corner seams. Each contour runs from its seam and stops where
        /// its last edge crosses the line of the next contour's first edge, so the path enters the
        /// next seam straight along that edge. If seams cannot be aligned on every level it
        /// switches to a stepped spiral for the whole chain. If a transition fails, it switches
        /// from that level on.
        /// </summary>
        private static List<Point3d> BuildIntersectionSpiral(
            IReadOnlyList<Polyline> contours,
            double lineWidth,
            double tolerance,
            SeamDefinition seam,
            List<string> transitionDiagnostics)
        {
            var path = new List<Point3d>();
            if (contours == null || contours.Count == 0) return path;

            List<AlignedContour> aligned = AlignCornerSeams(contours, seam, lineWidth, tolerance, transitionDiagnostics);
            if (aligned.Count == 0) return path;
            // Partial alignment is not used for intersections: the whole chain is rebuilt as a
            // stepped spiral from the original seam.
            if (aligned.Count != contours.Count)
            {
                transitionDiagnostics?.Add($"intersection fallback=stepped reason=alignment-incomplete aligned={aligned.Count} contours={contours.Count}");
                return BuildSteppedSpiral(contours, lineWidth, tolerance, seam.Start, transitionDiagnostics);
            }

            var cuts = new double[aligned.Count];
            int failedLevel = -1;
            // The last contour has no successor to intersect, so it reuses the last successful
            // shortening, or one line width if there was no transition.
            double fallbackShortening = lineWidth;
            for (int level = 0; level < aligned.Count - 1; level++)
            {
                // Each transition uses the last edge of the outer contour, which ends at its seam,
                // and the first edge of the inner one, which starts at its seam.
                if (!TryComputeIntersectionTransition(
                        aligned[level].Points,
                        aligned[level + 1].Points,
                        lineWidth,
                        tolerance,
                        out Point3d intersection,
                        out double shortening,
                        out double outerT,
                        out double innerT,
                        out string transitionFailure,
                        out ConnectorClearance clearance))
                {
                    transitionDiagnostics?.Add($"transition level={level}->{level + 1} mode=intersection status=failed reason={transitionFailure}");
                    failedLevel = level;
                    break;
                }

                cuts[level] = shortening;
                fallbackShortening = shortening;
                transitionDiagnostics?.Add($"transition level={level}->{level + 1} mode=intersection status=ok intersection={FormatPoint(intersection)} outerSeam={FormatPoint(aligned[level].Seam)} innerSeam={FormatPoint(aligned[level + 1].Seam)} shortening={shortening:R} outerT={outerT:R} innerT={innerT:R} connector={intersection.DistanceTo(aligned[level + 1].Seam):R} normal={clearance.NormalDistance:R} endpointClearance={clearance.EndpointDistance:R} minClearance={clearance.MinimumDistance:R}");
            }

            // Contours before the failed level keep their intersection cuts. From the failed
            // contour on, the path continues as a stepped spiral that starts at that contour's
            // already-aligned seam, which is also the last point appended.
            if (failedLevel >= 0)
            {
                for (int level = 0; level < failedLevel; level++)
                {
                    AppendShortenedContour(path, aligned[level], cuts[level],
                        tolerance, transitionDiagnostics, level);
                    AppendPoint(path, aligned[level + 1].Seam, tolerance);
                }

                transitionDiagnostics?.Add(
                    $"intersection fallback=stepped startLevel={failedLevel}");
                List<Polyline> remaining = contours.Skip(failedLevel).ToList();
                List<Point3d> remainder = BuildSteppedSpiral(
                    remaining, lineWidth, tolerance,
                    aligned[failedLevel].Seam, transitionDiagnostics);
                AppendPoints(path, remainder, tolerance);
                return path;
            }

            // The innermost contour also stops short of its seam, so it does not close onto its
            // own start.
            cuts[aligned.Count - 1] = fallbackShortening;
            for (int level = 0; level < aligned.Count; level++)
            {
                AppendShortenedContour(path, aligned[level], cuts[level],
                    tolerance, transitionDiagnostics, level);
                if (level + 1 < aligned.Count)
                {
                    AppendPoint(path, aligned[level + 1].Seam, tolerance);
                }
            }

            return path;
        }

        /// <summary>
        /// Appends a contour from its seam up to length minus the shortening, with the shortening
        /// clamped between tolerance and length - tolerance. A contour of 40 with a shortening of
        /// 0.5 is cut from 0 to 39.5.
        /// </summary>
        private static void AppendShortenedContour(
            List<Point3d> path,
            AlignedContour contour,
            double requestedShortening,
            double tolerance,
            List<string> transitionDiagnostics,
            int level)
        {
            double shortening = Math.Max(tolerance,
                Math.Min(requestedShortening, contour.Length - tolerance));
            double cutEnd = contour.Length - shortening;
            List<Point3d> cut = CutOpenPath(contour.Points, 0.0, cutEnd, tolerance);
            AppendPoints(path, cut, tolerance);
            transitionDiagnostics?.Add(
                $"cut level={level} seam={FormatPoint(contour.Seam)} length={contour.Length:R} shortening={shortening:R} end={FormatPoint(PointAtDistance(contour.Points, cutEnd))}");
        }

        /// <summary>
        /// Rotates each contour so it starts and ends at a seam. The first contour uses the seam it
        /// was given, and each inner contour uses a local corner or a projected point that matches
        /// the previous seam's edges. It stops at the first contour that fails, so the result may
        /// be shorter than the input, and callers compare the counts.
        /// </summary>
        private static List<AlignedContour> AlignCornerSeams(
            IReadOnlyList<Polyline> contours,
            SeamDefinition seam,
            double lineWidth,
            double tolerance,
            List<string> transitionDiagnostics)
        {
            var aligned = new List<AlignedContour>();
            if (contours == null || contours.Count == 0) return aligned;

            Point3d requestedStart = seam.Start;
            for (int level = 0; level < contours.Count; level++)
            {
                List<Point3d> vertices = OpenVertices(contours[level]);
                // Fewer than three distinct vertices cannot form an area, so alignment stops here.
                if (vertices.Count < 3) break;

                Point3d selectedSeam;
                string selectionMode;
                if (level == 0)
                {
                    selectedSeam = requestedStart;
                    selectionMode = "initial";
                }
                else
                {
                    if (!TrySelectLocalSeam(aligned[level - 1], vertices, lineWidth,
                            tolerance, out selectedSeam, out selectionMode,
                            out Point3d localProjection, out int projectedSegment,
                            out int selectedCorner, out double cornerDirectionError))
                    {
                        transitionDiagnostics?.Add(
                            $"align level={level} status=failed reason=projection-failed");
                        break;
                    }

                    transitionDiagnostics?.Add($"align level={level} candidate mode={selectionMode} projected={FormatPoint(localProjection)} segment={projectedSegment} corner={selectedCorner} directionErrorDeg={cornerDirectionError * 180.0 / Math.PI:R}");
                }

                // After rotation, points[0] and the last point are both the seam projected onto
                // this contour.
                Polyline rotated = RotateClosedLoop(contours[level], selectedSeam, tolerance);
                List<Point3d> points = PolylinePoints(rotated);
                double length = TotalLength(points);
                if (points.Count < 4 || length <= tolerance) break;
                var alignedContour = new AlignedContour(points, points[0], length);
                aligned.Add(alignedContour);
                transitionDiagnostics?.Add(
                    $"align level={level} status=ok mode={selectionMode} seam={FormatPoint(alignedContour.Seam)}");
            }

            return aligned;
        }

        /// <summary>
        /// Finds where an inner contour's seam should sit given the previous contour's seam. The
        /// previous seam is projected onto the inner contour, and then the four vertices around the
        /// projected edge are scored by how closely their incoming and outgoing edges match the
        /// previous seam's edges. A corner wins if neither angle exceeds a quarter turn; otherwise
        /// the projected point is used.
        /// </summary>
        private static bool TrySelectLocalSeam(
            AlignedContour previous,
            IReadOnlyList<Point3d> vertices,
            double lineWidth,
            double tolerance,
            out Point3d seam,
            out string mode,
            out Point3d projected,
            out int projectedSegment,
            out int selectedCorner,
            out double directionError)
        {
            seam = Point3d.Unset;
            mode = "virtual";
            projected = Point3d.Unset;
            projectedSegment = -1;
            selectedCorner = -1;
            directionError = double.PositiveInfinity;
            if (vertices == null || vertices.Count < 3 || previous.Points == null ||
                previous.Points.Count < 4)
                return false;

            // The projection gives both the fallback seam and the edge around which the corner
            // candidates are searched.
            if (!TryProjectToClosedPolyline(vertices, previous.Seam, tolerance,
                    out projected, out double localPerimeterPosition,
                    out double localProjectionDistanceSquared,
                    out projectedSegment))
                return false;

            // Use the outer contour's original incoming/outgoing physical edges,
            // not a projected approximation.
            Point3d previousIncomingStart = previous.Points[previous.Points.Count - 2];
            // points[count-2] leads into the seam and points[1] leaves it, because the previous
            // contour was rotated so its seam is both the first and the last point.
            Point3d previousOutgoingEnd = previous.Points[1];
            Vector3d incomingDirection = previous.Seam - previousIncomingStart;
            Vector3d outgoingDirection = previousOutgoingEnd - previous.Seam;
            // If either previous edge has no length, direction cannot be compared, so the
            // projected point is used with mode "virtual".
            if (!incomingDirection.Unitize() || !outgoingDirection.Unitize())
            {
                seam = projected;
                return true;
            }

            // Edge i runs from vertex i to i+1, so the candidates are vertices i-1 through i+2.
            // The set removes repeats on loops with very few vertices.
            var candidateCorners = new HashSet<int>();
            for (int offset = -1; offset <= 2; offset++)
                candidateCorners.Add(PositiveModulo(projectedSegment + offset, vertices.Count));

            double bestCost = double.PositiveInfinity;
            double bestDirectionError = double.PositiveInfinity;
            int bestCorner = -1;
            foreach (int index in candidateCorners)
            {
                Point3d current = vertices[index];
                Point3d previousCorner = vertices[PositiveModulo(index - 1, vertices.Count)];
                Point3d nextCorner = vertices[(index + 1) % vertices.Count];
                Vector3d currentIncoming = current - previousCorner;
                Vector3d currentOutgoing = nextCorner - current;
                if (!currentIncoming.Unitize() || !currentOutgoing.Unitize()) continue;

                double incomingAngle = Vector3d.VectorAngle(incomingDirection, currentIncoming);
                double outgoingAngle = Vector3d.VectorAngle(outgoingDirection, currentOutgoing);
                double directionCost = incomingAngle + outgoingAngle;
                // The distance penalty is 0.15 radians per line width. A corner 1.4 line widths
                // from the projection adds 0.21, so a clearly better-aligned corner further away
                // can still win.
                double jump = current.DistanceTo(projected) / Math.Max(lineWidth, tolerance);
                double cost = directionCost + jump * 0.15;
                if (cost >= bestCost) continue;

                bestCorner = index;
                bestCost = cost;
                bestDirectionError = Math.Max(incomingAngle, outgoingAngle);
            }

            // The largest single angle error, not the summed cost, decides whether the best corner
            // is accepted.
            double maximumCornerDirectionError = Math.PI / 4.0;
            if (bestCorner >= 0 && bestDirectionError <= maximumCornerDirectionError)
            {
                seam = vertices[bestCorner];
                mode = "corner";
                selectedCorner = bestCorner;
                directionError = bestDirectionError;
                return true;
            }

            // If no corner is aligned well enough, the seam sits on an edge at the projected
            // point, and the nearest corner is still reported for diagnostics.
            seam = projected;
            mode = "virtual-segment";
            selectedCorner = bestCorner;
            directionError = bestDirectionError;
            return true;
        }

        /// <summary>
        /// Intersects the line of the outer contour's last edge with the line of the inner
        /// contour's first edge. The point must lie on the outer edge within tolerance and at or
        /// before the inner seam. The outer contour is shortened by the distance from that point to
        /// its seam, and the connector from the point to the inner seam must pass the clearance
        /// check.
        /// </summary>
        private static bool TryComputeIntersectionTransition(
            IReadOnlyList<Point3d> outer,
            IReadOnlyList<Point3d> inner,
            double lineWidth,
            double tolerance,
            out Point3d intersection,
            out double shortening,
            out double outerParameter,
            out double innerParameter,
            out string failureReason,
            out ConnectorClearance clearance)
        {
            intersection = Point3d.Unset;
            shortening = 0.0;
            outerParameter = 0.0;
            innerParameter = 0.0;
            clearance = default;
            failureReason = "invalid-contour";
            if (outer == null || outer.Count < 4 || inner == null || inner.Count < 4)
                return false;

            // Only the final outer edge and the first inner edge matter, both meeting their
            // contour's seam.
            Point3d outerPrevious = outer[outer.Count - 2];
            Point3d outerLast = outer[outer.Count - 1];
            Point3d innerFirst = inner[0];
            Point3d innerSecond = inner[1];
            double outerLength = outerPrevious.DistanceTo(outerLast);
            double innerLength = innerFirst.DistanceTo(innerSecond);
            if (outerLength <= tolerance || innerLength <= tolerance)
            {
                failureReason = "degenerate-segment";
                return false;
            }

            // Edges that are parallel or nearly so have no usable crossing.
            if (!TryIntersectInfiniteLines(outerPrevious, outerLast, innerFirst, innerSecond,
                    tolerance, out intersection, out outerParameter, out innerParameter))
            {
                failureReason = "parallel-guides";
                return false;
            }

            // Allow a tolerance-sized projection margin at the seam shared by both
            // contours, but reject local corners and non-monotonic transitions.
            double outerMargin = tolerance / outerLength;
            double innerMargin = tolerance / innerLength;
            // outerParameter outside [0, 1] means the crossing lies beyond the outer edge. A
            // positive innerParameter would put it past the inner seam, which would make the
            // connector turn back. The margins allow tolerance-sized overshoot.
            if (outerParameter < -outerMargin || outerParameter > 1.0 + outerMargin ||
                innerParameter > innerMargin)
            {
                failureReason = "intersection-outside-transition";
                return false;
            }

            // The shortening must be larger than tolerance and leave more than tolerance of the
            // outer edge, otherwise the cut lands at one of the edge's ends.
            shortening = intersection.DistanceTo(outerLast);
            if (shortening <= tolerance || shortening >= outerLength - tolerance)
            {
                failureReason = "invalid-shortening";
                return false;
            }

            // The direction of the outer edge is used as the leaving direction for the clearance
            // check.
            if (!TryValidateConnectorClearance(outer, inner, intersection, innerFirst,
                    outerLast - outerPrevious, lineWidth, tolerance,
                    out clearance, out failureReason))
                return false;

            failureReason = null;
            return true;
        }

        /// <summary>
        /// Intersects two infinite lines in XY using 2D cross products. With a from (0,0) to (2,0)
        /// and b from (1,-1) to (1,1): the determinant is 4, both parameters are 0.5, and the
        /// intersection is (1,0).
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

            Vector3d a = a1 - a0;
            Vector3d b = b1 - b0;
            double determinant = a.X * b.Y - a.Y * b.X;
            // The threshold scales with the product of the edge lengths, so for long edges it
            // tests the sine of the angle between them against tolerance.
            if (Math.Abs(determinant) <= tolerance * Math.Max(1.0, a.Length * b.Length))
                return false;

            Vector3d offset = b0 - a0;
            aParameter = (offset.X * b.Y - offset.Y * b.X) / determinant;
            bParameter = (offset.X * a.Y - offset.Y * a.X) / determinant;
            intersection = a0 + a * aParameter;
            return intersection.IsValid;
        }

        /// <summary>
        /// Spirals the contours by cutting each one a line width short of its start and bridging to
        /// a clear target on the next contour, which becomes that contour's start. It stops at the
        /// first contour no longer than a line width plus tolerance, or at the first transition
        /// with no clear target, and returns what it has built so far.
        /// </summary>
        private static List<Point3d> BuildSteppedSpiral(
            IReadOnlyList<Polyline> contours,
            double lineWidth,
            double tolerance,
            Point3d start,
            List<string> transitionDiagnostics)
        {
            var path = new List<Point3d>();
            Point3d cursor = start;
            for (int level = 0; level < contours.Count; level++)
            {
                // Rotating to the cursor makes the target of the previous connector this contour's
                // start.
                Polyline rotated = RotateClosedLoop(contours[level], cursor, tolerance);
                List<Point3d> points = PolylinePoints(rotated);
                double length = TotalLength(points);
                if (points.Count < 4 || length <= lineWidth + tolerance) break;

                // The return of a closed continuous spiral coincides with its first
                // point. Cutting at the duplicate start makes a zero-length pass.
                double cutEnd = length - lineWidth;
                // A contour of 50 with a 0.4 line width is cut from 0 to 49.6, which leaves a
                // one-line-width gap before its own start, where the connector leaves.
                List<Point3d> cut = CutOpenPath(points, 0.0, cutEnd, tolerance);
                AppendPoints(path, cut, tolerance);
                if (cut.Count == 0 || level + 1 >= contours.Count) break;

                Point3d exit = cut[cut.Count - 1];
                string selectionFailure = null;
                // The exit direction comes from the contour at the cut distance, not from the
                // previously appended path.
                if (!TryGetPathTangentAtDistance(points, cutEnd, tolerance, out Vector3d exitTangent) ||
                    !TryFindClearSteppedTarget(points, OpenVertices(contours[level + 1]), exit,
                        exitTangent, lineWidth, tolerance, out Point3d target,
                        out string targetMode, out ConnectorClearance connectorClearance,
                        out selectionFailure))
                {
                    transitionDiagnostics?.Add($"transition level={level}->{level + 1} mode=stepped status=failed reason={selectionFailure ?? "exit-tangent"}");
                    break;
                }

                transitionDiagnostics?.Add($"transition level={level}->{level + 1} mode=stepped status=ok targetMode={targetMode} exit={FormatPoint(exit)} target={FormatPoint(target)} bridge={exit.DistanceTo(target):R} normal={connectorClearance.NormalDistance:R} endpointClearance={connectorClearance.EndpointDistance:R} minClearance={connectorClearance.MinimumDistance:R}");
                AppendPoint(path, target, tolerance);
                cursor = target;
            }

            return path;
        }

        /// <summary>
        /// Finds the point on the inner loop that a connector from the exit should reach.
        /// Candidates are the inward normal ray hit, the nearest projection, and 13 evenly spaced
        /// points on each of the five edges around the projection. The best-scoring clear candidate
        /// is then refined by halving steps along its edge. It returns false when no candidate
        /// passes the clearance check.
        /// </summary>
        private static bool TryFindClearSteppedTarget(
            IReadOnlyList<Point3d> outer,
            IReadOnlyList<Point3d> innerVertices,
            Point3d exit,
            Vector3d exitTangent,
            double lineWidth,
            double tolerance,
            out Point3d target,
            out string targetMode,
            out ConnectorClearance clearance,
            out string failureReason)
        {
            target = Point3d.Unset;
            targetMode = null;
            clearance = default;
            failureReason = "projection-failed";
            if (outer == null || outer.Count < 4 || innerVertices == null ||
                innerVertices.Count < 3 || !exitTangent.Unitize())
                return false;

            // The projection sets the local search window and tells which side the inner loop is
            // on.
            if (!TryProjectToClosedPolyline(innerVertices, exit, tolerance,
                    out Point3d projected, out _, out _, out int projectedSegment))
                return false;

            // The left-hand normal of the exit direction is flipped, if needed, to point toward
            // the projection, so the ray always aims at the inner loop.
            Vector3d inwardNormal = new Vector3d(-exitTangent.Y, exitTangent.X, 0.0);
            if (!inwardNormal.Unitize())
            {
                failureReason = "invalid-exit-normal";
                return false;
            }
            if (inwardNormal * (projected - exit) < 0.0)
                inwardNormal.Reverse();

            var candidates = new List<ConnectorCandidate>();
            // The ray hit is added first, so when later candidates fall within tolerance of it, it
            // keeps its "inward-normal" mode.
            if (TryIntersectRayWithClosedPolyline(exit, inwardNormal, innerVertices,
                    tolerance, out Point3d rayHit, out int rayHitSegment))
            {
                double rayHitParameter = ClosestSegmentParameter(
                    innerVertices[rayHitSegment],
                    innerVertices[(rayHitSegment + 1) % innerVertices.Count], rayHit);
                AddConnectorCandidate(candidates, rayHit, "inward-normal",
                    rayHitSegment, rayHitParameter, tolerance);
            }

            double projectedParameter = ClosestSegmentParameter(
                innerVertices[projectedSegment],
                innerVertices[(projectedSegment + 1) % innerVertices.Count], projected);
            AddConnectorCandidate(candidates, projected, "projection",
                projectedSegment, projectedParameter, tolerance);

            // Edge offsets from -2 to +2 around the projected edge give five edges, with points at
            // t = 0, 1/12, …, 1 on each.
            for (int offset = -2; offset <= 2; offset++)
            {
                int segmentIndex = PositiveModulo(projectedSegment + offset, innerVertices.Count);
                Point3d a = innerVertices[segmentIndex];
                Point3d b = innerVertices[(segmentIndex + 1) % innerVertices.Count];
                for (int sample = 0; sample <= 12; sample++)
                {
                    double t = sample / 12.0;
                    AddConnectorCandidate(candidates, a + (b - a) * t,
                        "segment-search", segmentIndex, t, tolerance);
                }
            }

            double bestScore = double.PositiveInfinity;
            ConnectorCandidate best = default;
            string bestFailure = "no-clear-candidate";
            foreach (ConnectorCandidate candidate in candidates)
            {
                if (!TryScoreConnectorCandidate(outer, innerVertices, exit, exitTangent,
                        candidate, lineWidth, tolerance, out ConnectorClearance candidateClearance,
                        out double score, out string candidateFailure))
                {
                    bestFailure = candidateFailure;
                    continue;
                }

                // A bonus of 0.1 line widths lets the normal hit beat nearby candidates that score
                // about the same.
                if (candidate.Mode == "inward-normal")
                    score -= lineWidth * 0.1;
                if (score >= bestScore) continue;

                bestScore = score;
                best = candidate;
                target = candidate.Point;
                targetMode = candidate.Mode;
                clearance = candidateClearance;
            }

            // An unset target means every candidate failed, and the last failure reason seen is
            // returned.
            if (!target.IsValid)
            {
                failureReason = bestFailure;
                return false;
            }

            // Refine the best candidate along its own segment. The coarse
            // candidates provide several clear local corridors; refinement only
            // searches along whichever one won.
            double step = 1.0 / 12.0;
            // Step sizes run 1/24, 1/48, … down to 1/768 of the edge, trying both sides of the
            // current best each time, clamped to the edge's ends.
            for (int iteration = 0; iteration < 6; iteration++)
            {
                step *= 0.5;
                foreach (double direction in new[] { -1.0, 1.0 })
                {
                    double segmentParameter = Math.Max(0.0,
                        Math.Min(1.0, best.SegmentParameter + direction * step));
                    Point3d a = innerVertices[best.SegmentIndex];
                    Point3d b = innerVertices[(best.SegmentIndex + 1) % innerVertices.Count];
                    var candidate = new ConnectorCandidate(
                        a + (b - a) * segmentParameter, "segment-refined",
                        best.SegmentIndex, segmentParameter);
                    if (!TryScoreConnectorCandidate(outer, innerVertices, exit, exitTangent,
                            candidate, lineWidth, tolerance, out ConnectorClearance candidateClearance,
                            out double score, out _))
                        continue;

                    if (score >= bestScore) continue;
                    bestScore = score;
                    best = candidate;
                    target = candidate.Point;
                    targetMode = candidate.Mode;
                    clearance = candidateClearance;
                }
            }

            failureReason = null;
            return true;
        }

        /// <summary>
        /// Checks clearance first and then scores the connector. Bridge length dominates the score;
        /// the angle between the exit direction and the connector, the angle between the connector
        /// and the inner loop's forward direction, and how far the end clearance differs from one
        /// line width act as smaller penalties.
        /// </summary>
        private static bool TryScoreConnectorCandidate(
            IReadOnlyList<Point3d> outer,
            IReadOnlyList<Point3d> innerVertices,
            Point3d exit,
            Vector3d exitTangent,
            ConnectorCandidate candidate,
            double lineWidth,
            double tolerance,
            out ConnectorClearance clearance,
            out double score,
            out string failureReason)
        {
            score = double.PositiveInfinity;
            if (!TryValidateConnectorClearance(outer, innerVertices, exit, candidate.Point,
                    exitTangent, lineWidth, tolerance, out clearance, out failureReason))
                return false;

            Vector3d connector = candidate.Point - exit;
            double connectorLength = connector.Length;
            if (!connector.Unitize() ||
                !TryGetForwardSegmentTangent(innerVertices, candidate.SegmentIndex,
                    candidate.SegmentParameter, tolerance, out Vector3d facingTangent))
            {
                failureReason = "invalid-candidate-tangent";
                return false;
            }

            Vector3d normalizedExit = exitTangent;
            if (!normalizedExit.Unitize())
            {
                failureReason = "invalid-exit-tangent";
                return false;
            }

            double departureAngle = Vector3d.VectorAngle(normalizedExit, connector);
            double facingAngle = Vector3d.VectorAngle(connector, facingTangent);
            // With a 0.4 line width, a bridge of 0.45 with angles summing to π/2 and an end
            // clearance of exactly 0.4 scores about 0.45 + 0.14 × 1.571 ≈ 0.67.
            double clearanceError = Math.Abs(clearance.EndpointDistance - lineWidth);

            // Keep Euclidean bridge length as the primary objective. Angles and
            // final clearance are tie-breakers.
            score = connectorLength +
                    lineWidth * 0.35 * (departureAngle + facingAngle) +
                    clearanceError * 2.0;
            failureReason = null;
            return true;
        }

        /// <summary>
        /// Skips invalid points and any point within tolerance of a candidate already in the list,
        /// so the earlier candidate's mode is kept.
        /// </summary>
        private static void AddConnectorCandidate(
            List<ConnectorCandidate> candidates,
            Point3d point,
            string mode,
            int segmentIndex,
            double segmentParameter,
            double tolerance)
        {
            if (!point.IsValid) return;
            foreach (ConnectorCandidate candidate in candidates)
            {
                if (candidate.Point.DistanceTo(point) <= tolerance)
                    return;
            }

            candidates.Add(new ConnectorCandidate(point, mode, segmentIndex, segmentParameter));
        }

        /// <summary>
        /// Accepts a connector only if it is longer than tolerance, crosses neither loop (except at
        /// its own start on the previous loop and its own end on the next), ends at least about one
        /// line width from the previous loop, and moves steadily away from the previous loop along
        /// its length.
        /// </summary>
        private static bool TryValidateConnectorClearance(
            IReadOnlyList<Point3d> previousLoop,
            IReadOnlyList<Point3d> nextLoop,
            Point3d source,
            Point3d target,
            Vector3d sourceTangent,
            double lineWidth,
            double tolerance,
            out ConnectorClearance clearance,
            out string failureReason)
        {
            clearance = default;
            failureReason = "invalid-connector";
            Vector3d connector = target - source;
            double connectorLength = connector.Length;
            if (previousLoop == null || previousLoop.Count < 4 || connectorLength <= tolerance ||
                !sourceTangent.Unitize())
                return false;

            // The 2D cross product gives how far the connector moves sideways from the exit
            // direction. It is recorded for diagnostics only.
            double normalDistance = Math.Abs(
                sourceTangent.X * connector.Y - sourceTangent.Y * connector.X);
            // With a 0.4 line width and 0.001 tolerance, the allowed slack is 0.02 and the target
            // must be at least 0.38 from the previous loop.
            double endpointTolerance = Math.Max(tolerance * 4.0, lineWidth * 0.05);
            double minimumEndpointDistance = Math.Max(tolerance, lineWidth - endpointTolerance);

            // The previous loop may touch the connector at its source, which lies on that loop.
            if (ConnectorCrossesPolyline(source, target, previousLoop, true, false, tolerance))
            {
                failureReason = "crosses-previous-loop";
                return false;
            }
            // The next loop may touch the connector at its target, which lies on that loop.
            if (ConnectorCrossesPolyline(source, target, nextLoop, false, true, tolerance))
            {
                failureReason = "crosses-inner-loop";
                return false;
            }

            double endpointDistance = DistanceToOpenPolyline(previousLoop, target);
            if (endpointDistance < minimumEndpointDistance)
            {
                failureReason = "endpoint-too-close";
                return false;
            }

            // Samples about every quarter line width along the connector, at least 8 and at most
            // 64 times.
            int samples = Math.Max(8, Math.Min(64,
                (int)Math.Ceiling(connectorLength / Math.Max(lineWidth * 0.25, tolerance))));
            double minimumDistance = double.PositiveInfinity;
            double previousDistance = 0.0;
            for (int i = 1; i <= samples; i++)
            {
                double fraction = i / (double)samples;
                Point3d point = source + connector * fraction;
                double distance = DistanceToOpenPolyline(previousLoop, point);
                minimumDistance = Math.Min(minimumDistance, distance);
                // The distance may fall by no more than the slack between samples.
                // previousDistance starts at 0, so the first sample is never rejected.
                if (distance + endpointTolerance < previousDistance)
                {
                    failureReason = "clearance-not-monotonic";
                    return false;
                }
                previousDistance = distance;
            }

            clearance = new ConnectorClearance(normalDistance, endpointDistance, minimumDistance);
            failureReason = null;
            return true;
        }

        /// <summary>
        /// Chooses where a chain's spiral starts. A requested point is projected onto the loop and
        /// snapped to a nearby corner that is sharp enough, giving a corner seam; otherwise the
        /// projection is used as a stepped seam. Without a request, the corner whose angle is
        /// closest to a right angle is used if it is sharp enough; otherwise the midpoint of the
        /// longest edge is used as a stepped seam.
        /// </summary>
        private static SeamDefinition SelectSeam(
            Polyline outer,
            Point3d? requestedStart,
            double lineWidth,
            double tolerance)
        {
            List<Point3d> vertices = OpenVertices(outer);
            if (vertices.Count < 3)
                return new SeamDefinition(outer.Count > 0 ? outer[0] : Point3d.Origin,
                    SeamMode.Stepped, "fallback", Vector3d.Unset, 0.0);

            // The requested point only needs to be projectable. Distance from the loop does not
            // matter, because the projection always lies on the loop.
            if (requestedStart.HasValue &&
                TryProjectToClosedPolyline(vertices, requestedStart.Value, tolerance,
                    out Point3d requestedProjection, out _, out _))
            {
                int nearestCorner = FindNearestCorner(vertices, requestedProjection);
                // With a 0.4 line width, the request snaps to a corner only if the corner is
                // within 0.3 of the projected point.
                double maximumSnapDistance = Math.Max(lineWidth * 0.75, tolerance * 2.0);
                if (nearestCorner >= 0 &&
                    vertices[nearestCorner].DistanceTo(requestedProjection) <= maximumSnapDistance)
                {
                    double suppliedCornerAngle = ComputeInteriorCornerAngle(vertices, nearestCorner, tolerance);
                    // The corner angle must be above tolerance and no more than 2.0943951023931953
                    // radians, and the corner must have an inward bisector. Otherwise the request
                    // falls back to a stepped seam.
                    if (suppliedCornerAngle > tolerance && suppliedCornerAngle <= 2.0943951023931953 &&
                        TryComputeInwardBisector(vertices, nearestCorner, tolerance, out Vector3d supplied))
                    {
                        return new SeamDefinition(vertices[nearestCorner],
                            SeamMode.StraightCorner, "supplied-corner", supplied, suppliedCornerAngle);
                    }
                }

                return new SeamDefinition(requestedProjection,
                    SeamMode.Stepped, "supplied", Vector3d.Unset, 0.0);
            }

            // The automatic choice is the corner whose interior angle is closest
            // to a right angle.
            int cornerIndex = -1;
            // Reflex corners (above π) and degenerate ones are skipped. On a tie the lowest index
            // wins, because only a strictly smaller error replaces the best.
            double cornerAngle = 0.0;
            double bestRightAngleError = double.PositiveInfinity;
            for (int i = 0; i < vertices.Count; i++)
            {
                double angle = ComputeInteriorCornerAngle(vertices, i, tolerance);
                if (angle <= tolerance || angle > Math.PI) continue;
                double error = Math.Abs(angle - Math.PI / 2.0);
                if (error >= bestRightAngleError) continue;
                bestRightAngleError = error;
                cornerAngle = angle;
                cornerIndex = i;
            }

            Vector3d inwardDirection;
            // A corner closest to a right angle that is still blunter than the limit is not used
            // as a corner seam.
            if (cornerIndex >= 0 && cornerAngle <= 2.0943951023931953 &&
                TryComputeInwardBisector(vertices, cornerIndex, tolerance, out inwardDirection))
            {
                return new SeamDefinition(vertices[cornerIndex], SeamMode.StraightCorner,
                    "automatic-nearest-90-corner", inwardDirection, cornerAngle);
            }

            // The longest edge's midpoint keeps a stepped seam away from corners. The best
            // corner's angle is still reported.
            int segmentIndex = FindLongestSegment(vertices);
            Point3d a = vertices[segmentIndex];
            Point3d b = vertices[(segmentIndex + 1) % vertices.Count];
            return new SeamDefinition(a + (b - a) * 0.5, SeamMode.Stepped,
                "automatic-longest-segment", Vector3d.Unset,
                cornerIndex >= 0 ? cornerAngle : 0.0);
        }

        /// <summary>
        /// Index of the vertex nearest the point, by squared distance. Returns -1 only for an empty
        /// list.
        /// </summary>
        private static int FindNearestCorner(IReadOnlyList<Point3d> vertices, Point3d point)
        {
            int best = -1;
            double bestDistance = double.PositiveInfinity;
            for (int i = 0; i < vertices.Count; i++)
            {
                double distance = vertices[i].DistanceToSquared(point);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = i;
            }

            return best;
        }

        /// <summary>
        /// Index of the edge to the next vertex, wrapping around, with the largest squared length.
        /// The first longest edge wins ties.
        /// </summary>
        private static int FindLongestSegment(IReadOnlyList<Point3d> vertices)
        {
            int best = 0;
            double bestLength = double.NegativeInfinity;
            for (int i = 0; i < vertices.Count; i++)
            {
                double length = vertices[i].DistanceToSquared(vertices[(i + 1) % vertices.Count]);
                if (length <= bestLength) continue;
                bestLength = length;
                best = i;
            }

            return best;
        }

        /// <summary>
        /// Interior angle at a vertex in radians, from 0 to 2π, or 0 when an adjacent edge is
        /// within tolerance of zero length. On a counter-clockwise unit square, the corner (1,0)
        /// has a cross product of -1 and so returns π/2. A reflex corner gets 2π minus the angle
        /// between its edges.
        /// </summary>
        private static double ComputeInteriorCornerAngle(
            IReadOnlyList<Point3d> vertices,
            int index,
            double tolerance)
        {
            if (vertices == null || vertices.Count < 3 || index < 0 || index >= vertices.Count)
                return 0.0;

            Point3d previous = vertices[(index - 1 + vertices.Count) % vertices.Count];
            Point3d corner = vertices[index];
            Point3d next = vertices[(index + 1) % vertices.Count];
            Vector3d a = previous - corner;
            Vector3d b = next - corner;
            if (a.Length <= tolerance || b.Length <= tolerance)
                return 0.0;

            double angle = Vector3d.VectorAngle(a, b);
            double cross = a.X * b.Y - a.Y * b.X;
            return cross <= 0.0 ? angle : Math.PI * 2.0 - angle;
        }

        /// <summary>
        /// Sums the unit vectors from the corner to its two neighbours. For a convex corner the sum
        /// points into the part. Collinear neighbours cancel out, and Unitize then returns false.
        /// </summary>
        private static bool TryComputeInwardBisector(
            IReadOnlyList<Point3d> vertices,
            int index,
            double tolerance,
            out Vector3d direction)
        {
            direction = Vector3d.Unset;
            Point3d previous = vertices[(index - 1 + vertices.Count) % vertices.Count];
            Point3d corner = vertices[index];
            Point3d next = vertices[(index + 1) % vertices.Count];
            Vector3d a = previous - corner;
            Vector3d b = next - corner;
            if (a.Length <= tolerance || b.Length <= tolerance)
                return false;

            a.Unitize();
            b.Unitize();
            // For a convex closed-loop corner, this points into the part.
            direction = a + b;
            return direction.Unitize();
        }

        /// <summary>
        /// Nearest crossing of a ray with any edge of a closed loop, including the closing edge.
        /// Hits closer than tolerance to the origin are ignored, so a ray starting on the loop does
        /// not hit its own start.
        /// </summary>
        private static bool TryIntersectRayWithClosedPolyline(
            Point3d rayOrigin,
            Vector3d rayDirection,
            IReadOnlyList<Point3d> vertices,
            double tolerance,
            out Point3d intersection,
            out int segmentIndex)
        {
            intersection = Point3d.Unset;
            segmentIndex = -1;
            if (vertices == null || vertices.Count < 2 || !rayOrigin.IsValid || !rayDirection.IsValid)
                return false;

            double bestRayParameter = double.PositiveInfinity;
            for (int i = 0; i < vertices.Count; i++)
            {
                Point3d a = vertices[i];
                Point3d b = vertices[(i + 1) % vertices.Count];
                Vector3d edge = b - a;
                double determinant = rayDirection.X * edge.Y - rayDirection.Y * edge.X;
                if (Math.Abs(determinant) <= tolerance)
                    continue;

                Vector3d offset = a - rayOrigin;
                double rayParameter = (offset.X * edge.Y - offset.Y * edge.X) / determinant;
                double edgeParameter = (offset.X * rayDirection.Y - offset.Y * rayDirection.X) / determinant;
                // Edge parameters may overshoot by tolerance, so hits exactly at a vertex are
                // still counted.
                if (rayParameter <= tolerance || edgeParameter < -tolerance || edgeParameter > 1.0 + tolerance)
                    continue;

                if (rayParameter >= bestRayParameter) continue;
                bestRayParameter = rayParameter;
                intersection = rayOrigin + rayDirection * rayParameter;
                segmentIndex = i;
            }

            return intersection.IsValid;
        }

        /// <summary>
        /// Accepts only an outline that reduces to exactly one outer loop. Holes already fail
        /// inside TryExtractOuterLoops.
        /// </summary>
        private static bool TryExtractSingleLoop(PathsD paths, double tolerance, out Polyline loop, out string error)
        {
            loop = new Polyline();
            if (!TryExtractOuterLoops(paths, tolerance, out List<Polyline> loops, out error))
                return false;
            if (loops.Count != 1)
            {
                error = $"branching produced {loops.Count} contours";
                return false;
            }

            loop = loops[0];
            return true;
        }

        /// <summary>
        /// Normalises Clipper paths into closed counter-clockwise Rhino polylines at Z = 0. Any
        /// hole fails the call, and loops with fewer than four points or shorter than tolerance are
        /// dropped. The call also fails if no loop survives.
        /// </summary>
        private static bool TryExtractOuterLoops(
            PathsD paths,
            double tolerance,
            out List<Polyline> loops,
            out string error)
        {
            loops = new List<Polyline>();
            error = null;
            if (paths == null || paths.Count == 0)
            {
                error = "no contour remains";
                return false;
            }

            var clipper = new ClipperD(4);
            clipper.AddSubject(paths);
            var tree = new PolyTreeD();
            // A union of the paths with themselves under EvenOdd filling resolves overlaps and
            // self-intersections before the nesting is read.
            clipper.Execute(ClipType.Union, FillRule.EvenOdd, tree);
            var outerPaths = new List<PathD>();
            int holeCount = 0;
            CollectTopology(tree, outerPaths, ref holeCount);
            if (holeCount > 0)
            {
                error = $"holes are not supported ({holeCount} found)";
                return false;
            }

            foreach (PathD outerPath in outerPaths)
            {
                var positivePath = new PathD(outerPath);
                // Loops are made positive in orientation so that ComputeInteriorCornerAngle and
                // TryComputeInwardBisector treat convex corners as convex.
                if (!Clipper2Lib.Clipper.IsPositive(positivePath))
                    positivePath.Reverse();

                var loop = new Polyline(positivePath.Select(point => new Point3d(point.x, point.y, 0.0)));
                EnsureClosed(loop);
                if (loop.Count < 4 || loop.Length <= tolerance) continue;
                loops.Add(loop);
            }

            if (loops.Count == 0)
            {
                error = "the contour is degenerate";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks the PolyTree recursively. The root (level 0) has no polygon. Odd levels are outer
        /// boundaries, including islands inside holes, and are collected; even levels above zero
        /// are counted as holes. Polygons with fewer than three points are ignored.
        /// </summary>
        private static void CollectTopology(PolyPathD node, List<PathD> outerPaths, ref int holeCount)
        {
            if (node == null) return;
            if (node.Level > 0 && node.Polygon != null && node.Polygon.Count > 2)
            {
                // Odd levels are outer boundaries; even non-zero levels are holes.
                if ((node.Level & 1) == 0)
                    holeCount++;
                else
                    outerPaths.Add(new PathD(node.Polygon));
            }

            foreach (PolyPathD child in node)
                CollectTopology(child, outerPaths, ref holeCount);
        }

        /// <summary>
        /// Offsets closed polygons in integer space scaled by 10^4, so coordinates are rounded to
        /// 0.0001 units. Miter joins keep corners sharp, and a miter limit of 10 caps corner
        /// spikes. Negative distances give the insets used throughout this file.
        /// </summary>
        private static PathsD OffsetPaths(PathsD source, double distance)
        {
            if (source == null || source.Count == 0) return new PathsD();
            // A zero offset returns the input list itself, not a copy.
            if (Math.Abs(distance) < 1e-12) return source;

            double scale = Math.Pow(10.0, 4);
            Paths64 scaled = Clipper2Lib.Clipper.ScalePaths64(source, scale);
            var offset = new ClipperOffset(10.0, 0.07 * scale);
            offset.AddPaths(scaled, JoinType.Miter, EndType.Polygon);
            var result = new Paths64();
            offset.Execute(distance * scale, result);
            return Clipper2Lib.Clipper.ScalePathsD(result, 1.0 / scale);
        }

        /// <summary>
        /// Rebuilds a closed loop so that it starts and ends at the target's projection. With the
        /// projection on edge 2 of a square, the result is projection, v3, v0, v1, v2, projection.
        /// Vertices within tolerance of the previous point are skipped, and the loop is returned
        /// unchanged if projection fails.
        /// </summary>
        private static Polyline RotateClosedLoop(Polyline loop, Point3d target, double tolerance)
        {
            List<Point3d> vertices = OpenVertices(loop);
            if (!TryProjectToClosedPolyline(vertices, target, tolerance,
                    out Point3d adjustedTarget, out _, out _, out int segment))
                return loop;

            var rotated = new Polyline();
            rotated.Add(adjustedTarget);
            for (int i = 1; i <= vertices.Count; i++)
            {
                Point3d point = vertices[(segment + i) % vertices.Count];
                if (rotated[rotated.Count - 1].DistanceTo(point) > tolerance)
                    rotated.Add(point);
            }

            // The final point is always exactly the start point, either added or put in place of a
            // point within tolerance of it.
            if (rotated[rotated.Count - 1].DistanceTo(adjustedTarget) > tolerance)
                rotated.Add(adjustedTarget);
            else
                rotated[rotated.Count - 1] = adjustedTarget;
            return rotated;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the edge index.
        /// </summary>
        private static bool TryProjectToClosedPolyline(
            IReadOnlyList<Point3d> vertices,
            Point3d point,
            double tolerance,
            out Point3d projected,
            out double distanceAlong,
            out double distanceSquared)
        {
            return TryProjectToClosedPolyline(vertices, point, tolerance,
                out projected, out distanceAlong, out distanceSquared, out _);
        }

        /// <summary>
        /// Finds the closest point on a closed loop, including the closing edge, and returns its
        /// distance along the loop and its edge index. Edges no longer than tolerance are never
        /// chosen but still count toward the distance along.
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
            if (vertices == null || vertices.Count < 2 || !point.IsValid) return false;

            double traveled = 0.0;
            for (int i = 0; i < vertices.Count; i++)
            {
                Point3d a = vertices[i];
                Point3d b = vertices[(i + 1) % vertices.Count];
                double length = a.DistanceTo(b);
                if (length <= tolerance)
                {
                    traveled += length;
                    continue;
                }

                double t = ClosestSegmentParameter(a, b, point);
                Point3d candidate = a + (b - a) * t;
                double candidateDistanceSquared = candidate.DistanceToSquared(point);
                if (candidateDistanceSquared < distanceSquared)
                {
                    projected = candidate;
                    distanceAlong = traveled + length * t;
                    distanceSquared = candidateDistanceSquared;
                    segmentIndex = i;
                }
                traveled += length;
            }

            return projected.IsValid;
        }

        /// <summary>
        /// Parameter of the closest point on segment a–b, clamped to [0, 1]. It returns 0 for a
        /// zero-length segment.
        /// </summary>
        private static double ClosestSegmentParameter(Point3d a, Point3d b, Point3d point)
        {
            Vector3d ab = b - a;
            double denominator = ab.SquareLength;
            if (denominator <= 1e-18) return 0.0;
            return Math.Max(0.0, Math.Min(1.0, (point - a) * ab / denominator));
        }

        /// <summary>
        /// Forward unit direction of a loop at a point on edge segmentIndex. If the point is within
        /// tolerance of the edge's end, the next edge is used. Zero-length edges are skipped, and
        /// the search never goes more than once around the loop.
        /// </summary>
        private static bool TryGetForwardSegmentTangent(
            IReadOnlyList<Point3d> vertices,
            int segmentIndex,
            double segmentParameter,
            double tolerance,
            out Vector3d tangent)
        {
            tangent = Vector3d.Unset;
            if (vertices == null || vertices.Count < 2 || segmentIndex < 0 || segmentIndex >= vertices.Count)
                return false;

            double endMargin = tolerance /
                               Math.Max(vertices[segmentIndex].DistanceTo(vertices[(segmentIndex + 1) % vertices.Count]), tolerance);
            int firstSegment = segmentParameter >= 1.0 - endMargin
                ? segmentIndex + 1
                : segmentIndex;

            for (int offset = 0; offset < vertices.Count; offset++)
            {
                int start = PositiveModulo(firstSegment + offset, vertices.Count);
                tangent = vertices[(start + 1) % vertices.Count] - vertices[start];
                if (tangent.Length > tolerance)
                    return tangent.Unitize();
            }

            return false;
        }

        /// <summary>
        /// Tests whether the source–target segment crosses any edge of a loop that is treated as
        /// closed. allowAtStart and allowAtEnd excuse touches within tolerance of the matching end.
        /// Edges nearly parallel to the connector count as crossings if they overlap it outside the
        /// excused ends.
        /// </summary>
        private static bool ConnectorCrossesPolyline(
            Point3d source,
            Point3d target,
            IReadOnlyList<Point3d> points,
            bool allowAtStart,
            bool allowAtEnd,
            double tolerance)
        {
            if (points == null || points.Count < 2) return false;
            Vector3d connector = target - source;
            double connectorLength = connector.Length;
            double connectorLengthSquared = connector.SquareLength;
            if (connectorLength <= tolerance) return false;
            // A repeated closing point is left out, so the edge loop still wraps around without
            // checking the same edge twice.
            int vertexCount = points[0].DistanceTo(points[points.Count - 1]) <= tolerance
                ? points.Count - 1
                : points.Count;
            // The end margin is tolerance expressed as a fraction of the connector's length, so it
            // means the same distance for any connector length.
            double endpointMargin = tolerance / Math.Max(connectorLength, tolerance);
            for (int i = 0; i < vertexCount; i++)
            {
                Point3d a = points[i];
                Point3d b = points[(i + 1) % points.Count];
                Vector3d edge = b - a;
                double edgeLength = edge.Length;
                if (edgeLength <= tolerance) continue;

                Vector3d offset = a - source;
                double determinant = connector.X * edge.Y - connector.Y * edge.X;
                double determinantTolerance = tolerance * Math.Max(1.0, connectorLength * edgeLength);
                // Non-parallel edges are tested as a proper segment crossing, with every parameter
                // allowed to overshoot by tolerance.
                if (Math.Abs(determinant) > determinantTolerance)
                {
                    double connectorParameter = (offset.X * edge.Y - offset.Y * edge.X) / determinant;
                    double edgeParameter = (offset.X * connector.Y - offset.Y * connector.X) / determinant;
                    double edgeMargin = tolerance / Math.Max(edgeLength, tolerance);
                    if (connectorParameter < -endpointMargin || connectorParameter > 1.0 + endpointMargin ||
                        edgeParameter < -edgeMargin || edgeParameter > 1.0 + edgeMargin)
                        continue;

                    bool sharedEndpoint = allowAtStart && connectorParameter <= endpointMargin;
                    sharedEndpoint |= allowAtEnd && connectorParameter >= 1.0 - endpointMargin;
                    if (!sharedEndpoint) return true;
                    continue;
                }

                // Reject almost-collinear overlaps, including the no-shared-endpoint
                // case for the source-contour boundary.
                double distanceToLine = Math.Abs(offset.X * connector.Y - offset.Y * connector.X) / connectorLength;
                // Only edges lying along the connector's line, within tolerance, can overlap it.
                if (distanceToLine > tolerance) continue;

                double t0 = (a - source) * connector / connectorLengthSquared;
                double t1 = (b - source) * connector / connectorLengthSquared;
                double min = Math.Max(0.0, Math.Min(t0, t1));
                double max = Math.Min(1.0, Math.Max(t0, t1));
                if (max < -endpointMargin || min > 1.0 + endpointMargin) continue;
                double allowedMin = allowAtStart ? endpointMargin : 0.0;
                double allowedMax = allowAtEnd ? 1.0 - endpointMargin : 1.0;
                // An overlap counts if its range along the connector reaches beyond the excused
                // ends.
                if (max > allowedMin && min < allowedMax) return true;
            }

            return false;
        }

        /// <summary>
        /// Unit direction of the first non-degenerate edge that reaches the given distance,
        /// measured along the path and clamped to its length. Past the end it uses the last
        /// non-degenerate edge.
        /// </summary>
        private static bool TryGetPathTangentAtDistance(
            IReadOnlyList<Point3d> points,
            double distance,
            double tolerance,
            out Vector3d tangent)
        {
            tangent = Vector3d.Unset;
            if (points == null || points.Count < 2) return false;
            double total = TotalLength(points);
            distance = Math.Max(0.0, Math.Min(distance, total));

            double traveled = 0.0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                Vector3d candidate = points[i + 1] - points[i];
                double length = candidate.Length;
                if (length <= tolerance) continue;
                double next = traveled + length;
                if (distance <= next + tolerance)
                {
                    tangent = candidate;
                    return tangent.Unitize();
                }
                traveled = next;
            }

            // At the closed continuation's tiny overlap, use the last non-zero
            // tangent rather than fabricating orthogonality from a zero vector.
            for (int i = points.Count - 2; i >= 0; i--)
            {
                // At a distance past every edge, the last edge with length is used instead of a
                // zero vector.
                tangent = points[i + 1] - points[i];
                if (tangent.Length > tolerance)
                    return tangent.Unitize();
            }

            return false;
        }

        /// <summary>
        /// Direction of the last edge longer than tolerance, so trailing near-duplicate points do
        /// not hide the path's heading.
        /// </summary>
        private static bool TryGetLastPathTangent(
            IReadOnlyList<Point3d> points,
            double tolerance,
            out Vector3d tangent)
        {
            tangent = Vector3d.Unset;
            if (points == null || points.Count < 2) return false;
            for (int i = points.Count - 2; i >= 0; i--)
            {
                tangent = points[i + 1] - points[i];
                if (tangent.Length > tolerance)
                    return tangent.Unitize();
            }

            return false;
        }

        /// <summary>
        /// Distance from a point to the nearest segment between consecutive points. A loop that
        /// repeats its first point at the end therefore includes its closing edge. Returns infinity
        /// for fewer than two points or an invalid point.
        /// </summary>
        private static double DistanceToOpenPolyline(
            IReadOnlyList<Point3d> points,
            Point3d point)
        {
            if (points == null || points.Count < 2 || !point.IsValid)
                return double.PositiveInfinity;

            double best = double.PositiveInfinity;
            for (int i = 0; i < points.Count - 1; i++)
            {
                Point3d a = points[i];
                Point3d b = points[i + 1];
                double parameter = ClosestSegmentParameter(a, b, point);
                Point3d closest = a + (b - a) * parameter;
                best = Math.Min(best, closest.DistanceToSquared(point));
            }

            return Math.Sqrt(best);
        }

        /// <summary>
        /// Remainder that is always in [0, modulus): -1 mod 5 gives 4. Returns 0 when the modulus
        /// is not positive.
        /// </summary>
        private static int PositiveModulo(int value, int modulus)
        {
            if (modulus <= 0) return 0;
            int result = value % modulus;
            return result < 0 ? result + modulus : result;
        }

        /// <summary>
        /// Sub-polyline between two distances along an open path, with both ends clamped to the
        /// path. For points (0,0), (10,0), (10,10), cutting from 5 to 15 gives (5,0), (10,0),
        /// (10,5).
        /// </summary>
        private static List<Point3d> CutOpenPath(IReadOnlyList<Point3d> points, double startDistance, double endDistance, double tolerance)
        {
            var result = new List<Point3d>();
            if (points == null || points.Count < 2) return result;
            double total = TotalLength(points);
            startDistance = Math.Max(0.0, Math.Min(startDistance, total));
            endDistance = Math.Max(startDistance, Math.Min(endDistance, total));

            AppendPoint(result, PointAtDistance(points, startDistance), tolerance);
            double traveled = 0.0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                double segment = points[i].DistanceTo(points[i + 1]);
                double afterSegment = traveled + segment;
                // Only vertices more than tolerance inside the range are copied, so the
                // interpolated end points are not repeated.
                if (afterSegment > startDistance + tolerance &&
                    afterSegment < endDistance - tolerance)
                    AppendPoint(result, points[i + 1], tolerance);
                traveled = afterSegment;
            }

            AppendPoint(result, PointAtDistance(points, endDistance), tolerance);
            return result;
        }

        /// <summary>
        /// Interpolated point at a clamped distance along the path. Segments of length 1e-12 or
        /// less are skipped to avoid dividing by zero.
        /// </summary>
        private static Point3d PointAtDistance(IReadOnlyList<Point3d> points, double distance)
        {
            if (points == null || points.Count == 0) return Point3d.Unset;
            if (points.Count == 1) return points[0];
            distance = Math.Max(0.0, Math.Min(distance, TotalLength(points)));

            double traveled = 0.0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                Point3d a = points[i];
                Point3d b = points[i + 1];
                double length = a.DistanceTo(b);
                if (length <= 1e-12) continue;
                double next = traveled + length;
                if (next >= distance)
                {
                    double t = (distance - traveled) / length;
                    return a + (b - a) * t;
                }
                traveled = next;
            }

            return points[points.Count - 1];
        }

        /// <summary>
        /// Sum of the segment lengths. A loop whose last point repeats its first includes its
        /// closing edge this way.
        /// </summary>
        private static double TotalLength(IReadOnlyList<Point3d> points)
        {
            if (points == null || points.Count < 2) return 0.0;
            double length = 0.0;
            for (int i = 0; i < points.Count - 1; i++)
                length += points[i].DistanceTo(points[i + 1]);
            return length;
        }

        /// <summary>
        /// New list without invalid points and without points within tolerance of the one kept
        /// before them.
        /// </summary>
        private static List<Point3d> CleanOpenPath(IReadOnlyList<Point3d> points, double tolerance)
        {
            var cleaned = new List<Point3d>();
            if (points == null) return cleaned;
            foreach (Point3d point in points)
                AppendPoint(cleaned, point, tolerance);
            return cleaned;
        }

        private static void AppendPoints(List<Point3d> target, IEnumerable<Point3d> points, double tolerance)
        {
            if (points == null) return;
            foreach (Point3d point in points)
                AppendPoint(target, point, tolerance);
        }

        /// <summary>
        /// Adds a point only if it is valid and more than tolerance from the current last point.
        /// Every path in this file is built through this rule.
        /// </summary>
        private static void AppendPoint(List<Point3d> target, Point3d point, double tolerance)
        {
            if (!point.IsValid) return;
            if (target.Count == 0 || target[target.Count - 1].DistanceTo(point) > tolerance)
                target.Add(point);
        }

        /// <summary>
        /// Copies a polyline's points into a list, including any repeated closing point.
        /// </summary>
        private static List<Point3d> PolylinePoints(Polyline polyline)
        {
            var points = new List<Point3d>(polyline.Count);
            for (int i = 0; i < polyline.Count; i++)
                points.Add(polyline[i]);
            return points;
        }

        /// <summary>
        /// Same points, but without the repeated closing point when it matches the start exactly.
        /// </summary>
        private static List<Point3d> OpenVertices(Polyline polyline)
        {
            List<Point3d> points = PolylinePoints(polyline);
            if (points.Count > 1 && points[0].DistanceToSquared(points[points.Count - 1]) <= 1e-18)
                points.RemoveAt(points.Count - 1);
            return points;
        }

        /// <summary>
        /// Closes a polyline by repeating its first point unless the last point already matches it
        /// exactly.
        /// </summary>
        private static void EnsureClosed(Polyline polyline)
        {
            if (polyline.Count == 0) return;
            if (polyline[0].DistanceToSquared(polyline[polyline.Count - 1]) > 1e-18)
                polyline.Add(polyline[0]);
        }

        /// <summary>
        /// Containment test used to nest contours: the child's bounding box must fit inside the
        /// parent's within tolerance, and then it is enough for one child vertex to be inside or on
        /// the parent. A child that is only partly inside therefore still counts.
        /// </summary>
        private static bool LoopContainsLoop(Polyline parent, Polyline child, double tolerance)
        {
            if (parent.Count < 4 || child.Count < 4) return false;
            var parentBox = parent.BoundingBox;
            var childBox = child.BoundingBox;
            bool exceedsParentBounds = !parentBox.IsValid || !childBox.IsValid ||
                (childBox.Min.X < parentBox.Min.X - tolerance ||
                 childBox.Min.Y < parentBox.Min.Y - tolerance ||
                 childBox.Max.X > parentBox.Max.X + tolerance ||
                 childBox.Max.Y > parentBox.Max.Y + tolerance);
            if (exceedsParentBounds)
                return false;
            // The child's repeated closing point is skipped, so it is not tested twice.
            int vertexCount = child[0].DistanceTo(child[child.Count - 1]) <= tolerance ? child.Count - 1 : child.Count;
            for (int i = 0; i < vertexCount; i++)
            {
                int result = PointInClosedLoop(parent, child[i], tolerance);
                if (result >= 0) return true;
            }

            return false;
        }

        /// <summary>
        /// Even-odd ray test toward +X. Returns 0 when the point is within tolerance of an edge, 1
        /// when inside and -1 when outside.
        /// </summary>
        private static int PointInClosedLoop(Polyline loop, Point3d point, double tolerance)
        {
            bool inside = false;
            int last = loop[0].DistanceTo(loop[loop.Count - 1]) <= tolerance ? loop.Count - 1 : loop.Count;
            for (int i = 0, j = last - 1; i < last; j = i++)
            {
                Point3d a = loop[i];
                Point3d b = loop[j];
                double segmentParameter = ClosestSegmentParameter(a, b, point);
                Point3d closestPoint = a + (b - a) * segmentParameter;
                if (closestPoint.DistanceTo(point) <= tolerance) return 0;
                // Edges that do not span the point's Y value cannot cross the horizontal ray.
                if ((a.Y > point.Y) == (b.Y > point.Y)) continue;
                double x = a.X + (point.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                if (x > point.X) inside = !inside;
            }

            return inside ? 1 : -1;
        }

        /// <summary>
        /// Shoelace area over consecutive pairs. The closing term comes from the repeated first
        /// point, and counter-clockwise loops give a positive value.
        /// </summary>
        private static double SignedArea(Polyline loop)
        {
            if (loop.Count < 3) return 0.0;
            double sum = 0.0;
            for (int i = 0; i < loop.Count - 1; i++)
                sum += loop[i].X * loop[i + 1].Y - loop[i + 1].X * loop[i].Y;
            return sum * 0.5;
        }

        /// <summary>
        /// Formats diagnostics as a header, a summary line with counts and total path length, one
        /// line per contour, and then the collected step lines. Numbers use round-trip formatting,
        /// so logs from two runs can be compared exactly.
        /// </summary>
        private static string BuildDiagnostics(
            IReadOnlyList<ContourNode> contours,
            IReadOnlyList<List<Point3d>> paths,
            double lineWidth,
            IReadOnlyList<string> transitions)
        {
            var builder = new StringBuilder();
            builder.AppendLine("SPIRAL_DIAGNOSTICS_V1");
            int pathPointCount = paths?.Sum(path => path?.Count ?? 0) ?? 0;
            double pathLength = paths?.Sum(path => TotalLength(path)) ?? 0.0;
            builder.AppendLine($"summary contours={(contours != null ? contours.Count : 0)} paths={(paths != null ? paths.Count : 0)} pathPoints={pathPointCount} pathLength={pathLength:R} lineWidth={lineWidth:R}");
            if (contours != null)
            {
                for (int i = 0; i < contours.Count; i++)
                {
                    ContourNode contour = contours[i];
                    builder.AppendLine($"contour id={contour.Id} level={contour.Level} parent={contour.Parent?.Id ?? -1} children={contour.Children.Count} branchAfter={contour.BranchAfter} branchReason={contour.BranchReason ?? "none"} length={contour.Loop.Length:R} points={contour.Loop.Count}");
                }
            }
            if (transitions != null)
            {
                foreach (string transition in transitions)
                    builder.AppendLine(transition);
            }
            string diagnostics = builder.ToString().TrimEnd();
            return diagnostics;
        }

        /// <summary>
        /// Round-trip formatted coordinates separated by commas, as used in diagnostic lines.
        /// </summary>
        private static string FormatPoint(Point3d point)
        {
            return $"{point.X:R},{point.Y:R},{point.Z:R}";
        }

        private static string FormatVector(Vector3d vector)
        {
            return $"{vector.X:R},{vector.Y:R},{vector.Z:R}";
        }

        /// <summary>
        /// Node of the inset tree. Children are attached while the tree is built, and BranchAfter
        /// and BranchReason are set afterwards by the split checks.
        /// </summary>
        private sealed class ContourNode
        {
            public ContourNode(int id, int level, Polyline loop)
            {
                Id = id;
                Level = level;
                Loop = loop;
                Children = new List<ContourNode>();
            }

            /// <summary>
            /// Sequential in creation order: the root is 0 and children are numbered level by
            /// level.
            /// </summary>
            public int Id { get; }
            /// <summary>
            /// Number of line widths this loop is inset from the outer region.
            /// </summary>
            public int Level { get; }
            public Polyline Loop { get; }
            public ContourNode Parent { get; set; }
            public List<ContourNode> Children { get; }
            /// <summary>
            /// Set when the spiral must not continue straight through this contour into a single
            /// child.
            /// </summary>
            public bool BranchAfter { get; set; }
            /// <summary>
            /// One of "full", "probe" or "collapse", or null when no split was marked.
            /// </summary>
            public string BranchReason { get; set; }
        }

        /// <summary>
        /// A possible owner of perimeter samples during ownership slicing.
        /// </summary>
        private sealed class OwnershipSeed
        {
            public OwnershipSeed(Polyline loop, Polyline coverage, ContourNode child, string mode)
            {
                Loop = loop;
                Coverage = coverage;
                Child = child;
                Mode = mode;
            }

            /// <summary>
            /// Original contour, used to rank seeds by distance.
            /// </summary>
            public Polyline Loop { get; }
            /// <summary>
            /// Grown region that lets a child claim points, or the leftover loop itself for
            /// terminal seeds.
            /// </summary>
            public Polyline Coverage { get; }
            /// <summary>
            /// Null for terminal seeds made from leftover parent material.
            /// </summary>
            public ContourNode Child { get; }
            public string Mode { get; }
        }

        /// <summary>
        /// An arc of a split contour's perimeter together with the seed that owns it.
        /// </summary>
        private sealed class OwnershipSlice
        {
            public OwnershipSlice(ContourNode child, string mode, List<Point3d> arc)
            {
                Child = child;
                Mode = mode;
                Arc = arc;
            }

            public ContourNode Child { get; }
            public string Mode { get; }
            public List<Point3d> Arc { get; }
        }

        /// <summary>
        /// One way to join a child to an arc: the arc in the chosen direction, the child target,
        /// and the measures used to rank it against the child's other arcs.
        /// </summary>
        private sealed class OwnershipAttachmentCandidate
        {
            public OwnershipAttachmentCandidate(
                int sliceIndex,
                List<Point3d> path,
                Point3d target,
                string targetMode,
                ConnectorClearance clearance,
                double arcLength,
                double bridgeLength)
            {
                SliceIndex = sliceIndex;
                Path = path;
                Target = target;
                TargetMode = targetMode;
                Clearance = clearance;
                ArcLength = arcLength;
                BridgeLength = bridgeLength;
            }

            public int SliceIndex { get; }
            public List<Point3d> Path { get; }
            public Point3d Target { get; }
            public string TargetMode { get; }
            public ConnectorClearance Clearance { get; }
            public double ArcLength { get; }
            public double BridgeLength { get; }
        }

        /// <summary>
        /// A run of equal labels around the circular sample array. Start may be near the end of the
        /// array and wrap past it.
        /// </summary>
        private readonly struct OwnershipRun
        {
            public OwnershipRun(int start, int count, int label)
            {
                Start = start;
                Count = count;
                Label = label;
            }

            public int Start { get; }
            public int Count { get; }
            public int Label { get; }
        }

        /// <summary>
        /// A contour rotated so that Points starts and ends at Seam. Length is the total length of
        /// Points.
        /// </summary>
        private readonly struct AlignedContour
        {
            public AlignedContour(IReadOnlyList<Point3d> points, Point3d seam, double length)
            {
                Points = points;
                Seam = seam;
                Length = length;
            }

            public IReadOnlyList<Point3d> Points { get; }
            public Point3d Seam { get; }
            public double Length { get; }
        }

        /// <summary>
        /// A possible connector target on an inner loop, with the edge index and parameter needed
        /// for refinement and for the forward direction.
        /// </summary>
        private readonly struct ConnectorCandidate
        {
            public ConnectorCandidate(Point3d point, string mode, int segmentIndex, double segmentParameter)
            {
                Point = point;
                Mode = mode;
                SegmentIndex = segmentIndex;
                SegmentParameter = segmentParameter;
            }

            public Point3d Point { get; }
            public string Mode { get; }
            public int SegmentIndex { get; }
            public double SegmentParameter { get; }
        }

        /// <summary>
        /// Measures recorded for an accepted connector, used in scores, ranking and diagnostics.
        /// </summary>
        private readonly struct ConnectorClearance
        {
            public ConnectorClearance(double normalDistance, double endpointDistance, double minimumDistance)
            {
                NormalDistance = normalDistance;
                EndpointDistance = endpointDistance;
                MinimumDistance = minimumDistance;
            }

            /// <summary>
            /// Sideways distance of the connector from the exit direction.
            /// </summary>
            public double NormalDistance { get; }
            /// <summary>
            /// Distance from the connector's target to the previous loop, which the score prefers
            /// to be close to one line width.
            /// </summary>
            public double EndpointDistance { get; }
            /// <summary>
            /// Smallest distance to the previous loop among the connector's samples, used to break
            /// ties between attachment candidates.
            /// </summary>
            public double MinimumDistance { get; }
        }

        /// <summary>
        /// Stepped seams use clearance-checked connectors between contours, while StraightCorner
        /// seams use edge-line intersections at aligned corners.
        /// </summary>
        private enum SeamMode
        {
            Stepped,
            StraightCorner
        }

        /// <summary>
        /// Where and how a chain's spiral starts. Source names the rule that chose it, for
        /// diagnostics, and CornerAngle is in radians.
        /// </summary>
        private readonly struct SeamDefinition
        {
            public SeamDefinition(
                Point3d start,
                SeamMode mode,
                string source,
                Vector3d inwardDirection,
                double cornerAngle)
            {
                Start = start;
                Mode = mode;
                Source = source;
                InwardDirection = inwardDirection;
                CornerAngle = cornerAngle;
            }

            public Point3d Start { get; }
            public SeamMode Mode { get; }
            public string Source { get; }
            public Vector3d InwardDirection { get; }
            public double CornerAngle { get; }
        }
    }
}
