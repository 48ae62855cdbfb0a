/*
 * Orders a set of curves, or bare start/end point pairs, into one open path. The aim is a small
 * sum of gaps, where a gap runs from one item's exit point to the next item's entry point, and
 * items may be run backwards when allowed. Twelve or fewer items are solved exactly by dynamic
 * programming over subsets. Larger sets get per-item neighbour rows from a spatial grid and
 * several greedy and geometric seed routes, then a time-bounded local search: reversals,
 * relocations, swaps, chained 2-opt moves on a treap and small exact re-solves, plus random kicks.
 * One Stopwatch and one deadline gate every phase, and a zero deadline means no limit. Routes
 * change in place and each move adds its own delta to Route.Cost, so every move routine must add
 * exactly the change it makes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    internal static class CurveSorterAdvancedTSP
    {
        /// <summary>
        /// Item counts up to this go to SolveExact, whose tables hold 2^n × n × 2 entries: 98,304
        /// each at n = 12.
        /// </summary>
        private const int ExactThreshold = 12;
        /// <summary>
        /// SortProblem caches every pair in all four orientation combinations only up to this
        /// count; 700 items give 700 × 700 × 4 = 1,960,000 doubles.
        /// </summary>
        private const int MatrixThreshold = 700;
        /// <summary>
        /// Cheapest insertion scans every waiting item, orientation and gap for each insertion,
        /// about n³ checks, so it is only seeded up to this size.
        /// </summary>
        private const int InsertionThreshold = 240;
        /// <summary>
        /// Longest chain of 2-opt reversals one variable-depth search may combine.
        /// </summary>
        private const int VariableExchangeMaxDepth = 5;
        private const int VariableExchangeCandidateLimit = 12;
        /// <summary>
        /// The variable-depth queue may be popped at most this many times the item count.
        /// </summary>
        private const int ActiveLkMaxPopsFactor = 4;
        /// <summary>
        /// Local-search moves read only the first this-many entries of a neighbour row. This is why
        /// prioritized repair candidates are inserted within the first 12 slots.
        /// </summary>
        private const int LocalSearchCandidateLimit = 20;
        /// <summary>
        /// The active-queue finisher may be popped at most this many times the item count.
        /// </summary>
        private const int ActiveQueueMaxPopsFactor = 5;
        /// <summary>
        /// Upper bound on how many heavy edges seed the active queues.
        /// </summary>
        private const int ActiveQueueMaxSeedCount = 384;
        /// <summary>
        /// Four quadrant slots around the start point and four around the end point of each source
        /// item.
        /// </summary>
        private const int QuadrantSlotsPerCurve = 8;
        /// <summary>
        /// Long edges are sampled from this many of the cheapest seeds.
        /// </summary>
        private const int LongEdgeRepairSeedCount = 2;
        /// <summary>
        /// Number of leading neighbours of each long-edge end that are cross-linked to the other
        /// end.
        /// </summary>
        private const int LongEdgeRepairNeighborhoodCount = 3;
        /// <summary>
        /// Neighbour rows are built in parallel from this item count up, when a deadline exists.
        /// </summary>
        private const int ParallelCandidateThreshold = 900;
        /// <summary>
        /// Lower bound for parallel seed improvement; also the upper bound for geometric seeds and
        /// long-edge repair.
        /// </summary>
        private const int ParallelSeedImproveThreshold = 1200;
        /// <summary>
        /// Loops read the clock only when (i &amp; 63) == 0, once every 64 iterations.
        /// </summary>
        private const int TimeCheckIntervalMask = 63;
        /// <summary>
        /// Above this size, island re-solving is skipped, fewer starts are allowed and the seed
        /// evaluation limit applies.
        /// </summary>
        private const int BranchBoundMaxRouteCount = 2500;
        /// <summary>
        /// Runs between long edges are re-solved exactly only if they hold 4 to 10 items.
        /// </summary>
        private const int BranchBoundMinIslandSize = 4;
        private const int BranchBoundMaxIslandSize = 10;
        private const int BranchBoundMaxIslandsPerPass = 32;
        /// <summary>
        /// Node budget of one exact island or window search.
        /// </summary>
        private const int BranchBoundMaxNodesPerIsland = 60000;
        /// <summary>
        /// Compact-window re-solving is skipped above this many items.
        /// </summary>
        private const int CompactWindowMaxRouteCount = 1600;
        /// <summary>
        /// Window length and, halved, the stride between compact windows.
        /// </summary>
        private const int CompactWindowSize = 8;
        /// <summary>
        /// Number of best-scored windows kept; also an upper bound for long-edge samples and a
        /// minimum buffer size.
        /// </summary>
        private const int CompactWindowMaxChecks = 48;
        /// <summary>
        /// Share of the total deadline given to building neighbour rows for up to 2000 items.
        /// </summary>
        private const double CandidateBudgetFraction = 0.22;
        /// <summary>
        /// Tolerance used in cost comparisons so that rounding noise is not taken as an
        /// improvement.
        /// </summary>
        private const double ImproveEpsilon = 1e-9;
        /// <summary>
        /// Budgets above zero and up to this many seconds, plus a tiny tolerance, count as
        /// interactive and use adaptive early stopping.
        /// </summary>
        private const double DefaultInteractiveOptimizationSeconds = 0.5;
        /// <summary>
        /// A relative gain of 0.05% counts as meaningful. For example, a cost going from 1000 to
        /// 999.4 gains 0.06% and qualifies.
        /// </summary>
        private const double AdaptiveMinimumRelativeImprovement = 0.0005;

        /// <summary>
        /// Curve entry point: returns segments in travel order, each tied to its index in curves
        /// and flipped when the route runs it backwards. numStarts and candidateCount are requests
        /// that are clamped by problem size. preserveFirstCurve makes input curve 0 lead the
        /// output.
        /// </summary>
        public static CurveSorter.PathSegment[] SortCurves(
            List<Curve> curves,
            bool allowFlip,
            int numStarts,
            double optimizationTimeSeconds,
            int candidateCount,
            bool preserveFirstCurve = false)
        {
            // Null or empty input gives an empty result. A single curve needs no search and comes
            // back unflipped.
            if (curves == null || curves.Count == 0)
                return Array.Empty<CurveSorter.PathSegment>();
            if (curves.Count == 1)
                return new[] { new CurveSorter.PathSegment(curves[0], 0) };

            Stopwatch stopwatch = Stopwatch.StartNew();
            // A non-positive budget becomes TimeSpan.Zero, which HasTime reads as no limit.
            TimeSpan deadline = ResolveDeadline(optimizationTimeSeconds);
            // Captures endpoints and, for up to 700 curves, precomputes every pairwise gap.
            SortProblem problem = new SortProblem(curves, allowFlip);
            Route bestRoute;

            // The exact solver ignores the deadline.
            if (curves.Count <= ExactThreshold)
            {
                bestRoute = SolveExact(problem);
            }
            else
            {
                // Turns the requested neighbour count into an effective row length for this size.
                int k = ResolveCandidateCount(curves.Count, candidateCount);
                // Neighbour rows get their own smaller deadline, measured on the same stopwatch
                // from the same start.
                int[][] candidates = BuildCandidates(problem, k, stopwatch, CandidateDeadline(problem.Count, deadline));
                bestRoute = SolveHeuristic(problem, candidates, numStarts, optimizationTimeSeconds, candidateCount, stopwatch, deadline, preserveFirstCurve);
            }

            if (bestRoute == null)
                return Array.Empty<CurveSorter.PathSegment>();

            // Output rotation and reversal are stored as settings on the route, and Order itself
            // is left as found.
            if (preserveFirstCurve)
            {
                PrepareOutputOrder(problem, bestRoute);
            }

            return ToPathSegments(curves, bestRoute);
        }

        /// <summary>
        /// The same search for bare point pairs: index i pairs starts[i] with ends[i], and each
        /// result holds that index and whether the pair is run from end to start. Null, mismatched
        /// or empty lists give an empty array.
        /// </summary>
        internal static SortResultSegment[] SortEndpoints(
            IReadOnlyList<Point3d> starts,
            IReadOnlyList<Point3d> ends,
            bool allowFlip,
            int numStarts,
            double optimizationTimeSeconds,
            int candidateCount,
            bool preserveFirstCurve = false)
        {
            if (starts == null || ends == null || starts.Count != ends.Count || starts.Count == 0)
            {
                return Array.Empty<SortResultSegment>();
            }

            Stopwatch stopwatch = Stopwatch.StartNew();
            TimeSpan deadline = ResolveDeadline(optimizationTimeSeconds);
            SortProblem problem = new SortProblem(starts, ends, allowFlip);
            Route bestRoute;

            // A single pair also goes through SolveExact, which handles n = 1.
            if (problem.Count <= ExactThreshold)
            {
                bestRoute = SolveExact(problem);
            }
            else
            {
                int k = ResolveCandidateCount(problem.Count, candidateCount);
                int[][] candidates = BuildCandidates(problem, k, stopwatch, CandidateDeadline(problem.Count, deadline));
                // The legacy seed works from Curve objects, and this problem holds none.
                bestRoute = SolveHeuristic(problem, candidates, numStarts, optimizationTimeSeconds, candidateCount, stopwatch, deadline, preserveFirstCurve, includeLegacySeed: false);
            }

            if (bestRoute == null)
                return Array.Empty<SortResultSegment>();

            if (preserveFirstCurve)
            {
                PrepareOutputOrder(problem, bestRoute);
            }

            return ToResultSegments(bestRoute);
        }

        /// <summary>
        /// Exact open-path solver over subsets. dp[mask, last, state] is the cheapest cost of
        /// visiting exactly the items in mask and ending at item last in orientation state. parent
        /// packs the previous item and state as item × 2 + state. Any item may start at no cost and
        /// no return edge is added, so the result is the best open path.
        /// </summary>
        private static Route SolveExact(SortProblem problem)
        {
            int n = problem.Count;
            // Without flipping only state 0 exists, which halves the tables.
            int stateCount = problem.AllowFlip ? 2 : 1;
            int total = 1 << n;
            int dpSize = total * n * stateCount;

            double[] dp = new double[dpSize];
            int[] parent = new int[dpSize];

            // Unreached states stay infinite, and a parent of -1 marks the start of a path.
            for (int i = 0; i < dpSize; i++)
            {
                dp[i] = double.PositiveInfinity;
                parent[i] = -1;
            }

            // Each singleton subset is a free start, in either orientation.
            for (int last = 0; last < n; last++)
            {
                for (int state = 0; state < stateCount; state++)
                {
                    dp[ExactIndex(1 << last, last, state, n, stateCount)] = 0;
                }
            }

            // Masks rise monotonically and adding a bit always makes a larger mask, so each state
            // is final before it is expanded.
            for (int mask = 1; mask < total; mask++)
            {
                for (int last = 0; last < n; last++)
                {
                    if ((mask & (1 << last)) == 0)
                        continue;

                    for (int state = 0; state < stateCount; state++)
                    {
                        int fromIndex = ExactIndex(mask, last, state, n, stateCount);
                        double fromCost = dp[fromIndex];
                        if (double.IsPositiveInfinity(fromCost))
                            continue;

                        // Bits of the items not yet on the path, limited to the n low bits.
                        int remaining = (~mask) & (total - 1);
                        while (remaining != 0)
                        {
                            // Isolates the lowest set bit by two's complement. For example,
                            // remaining = 0b1100 gives 0b0100, which BitToIndex turns into item 2.
                            int nextBit = remaining & (-remaining);
                            int next = BitToIndex(nextBit);
                            int nextMask = mask | nextBit;

                            for (int nextState = 0; nextState < stateCount; nextState++)
                            {
                                // Cost of the step from last's exit point in its state to next's
                                // entry point in nextState.
                                double candidate = fromCost + problem.Distance(last, state == 1, next, nextState == 1);
                                int toIndex = ExactIndex(nextMask, next, nextState, n, stateCount);
                                // Only a strict improvement beyond the tolerance replaces a stored
                                // value, so ties keep the first parent found.
                                if (candidate + ImproveEpsilon < dp[toIndex])
                                {
                                    dp[toIndex] = candidate;
                                    parent[toIndex] = (last << 1) | state;
                                }
                            }

                            remaining ^= nextBit;
                        }
                    }
                }
            }

            // The cheapest state over the full mask picks the last item and its orientation.
            int full = total - 1;
            int bestLast = -1;
            int bestState = 0;
            double bestCost = double.PositiveInfinity;

            for (int last = 0; last < n; last++)
            {
                for (int state = 0; state < stateCount; state++)
                {
                    int index = ExactIndex(full, last, state, n, stateCount);
                    if (dp[index] + ImproveEpsilon < bestCost)
                    {
                        bestCost = dp[index];
                        bestLast = last;
                        bestState = state;
                    }
                }
            }

            // Walks parent links backwards from the best final state, filling the order from the
            // last slot to the first.
            int[] order = new int[n];
            bool[] flips = new bool[n];
            int currentMask = full;
            int cursor = n - 1;
            int current = bestLast;
            int currentState = bestState;

            while (cursor >= 0)
            {
                order[cursor] = current;
                flips[cursor] = currentState == 1;

                // The entry is looked up with the mask that still contains current, which is how
                // it was stored; only then is current's bit removed.
                int encoded = parent[ExactIndex(currentMask, current, currentState, n, stateCount)];
                currentMask ^= 1 << current;

                // A singleton start has parent -1, so current stays put; cursor then passes 0 and
                // the loop ends.
                if (encoded >= 0)
                {
                    current = encoded >> 1;
                    currentState = encoded & 1;
                }

                cursor--;
            }

            return new Route(order, flips, bestCost);
        }

        /// <summary>
        /// Heuristic driver. It gathers seeds from several builders and sorts them by cost, may
        /// widen neighbour rows around long seed edges, and improves each seed within the
        /// evaluation limit. If the budget allows, it then kicks and re-improves the best route
        /// until the deadline or a stale limit. Routes are judged through ScoreRouteForSelection,
        /// so with preserveFirstCurve they are ranked by their rotated output cost, not by
        /// Route.Cost.
        /// </summary>
        private static Route SolveHeuristic(SortProblem problem, int[][] candidates, int numStarts, double optimizationTimeSeconds, int legacyCandidateCount, Stopwatch stopwatch, TimeSpan deadline, bool preserveFirstCurve, bool includeLegacySeed = true)
        {
            int n = problem.Count;
            // Interactive budgets (0, 0.5] s stop early once gains drop below 0.05%.
            bool adaptiveStop = ShouldUseAdaptiveStop(optimizationTimeSeconds);
            // Clamped start count, at least 2, which sets how many nearest-neighbour seeds are
            // grown.
            int starts = ResolveStartCount(n, numStarts, optimizationTimeSeconds);
            List<int> startIndices = BuildStartIndices(problem, starts);
            List<Route> seedRoutes = new List<Route>(startIndices.Count * (problem.AllowFlip ? 2 : 1) + 8);
            Route anchoredFullRoute = null;
            double anchoredFullRouteOutputCost = double.PositiveInfinity;

            // The legacy sorter becomes a seed only when four things hold: the budget is unlimited
            // or at least 0.35 s, curves exist, there are at most 1500 of them, and time remains.
            // It is called with 0.0 for its time argument and the clamped candidate count.
            if (includeLegacySeed &&
                (optimizationTimeSeconds <= 0.0 || optimizationTimeSeconds >= 0.35) &&
                problem.Curves != null &&
                n <= 1500 &&
                HasTime(stopwatch, deadline))
            {
                CurveSorter.PathSegment[] legacySegments = CurveSorter.SortCurvesLegacy(
                    problem.Curves,
                    problem.AllowFlip,
                    starts,
                    0.0,
                    null,
                    Math.Max(0, Math.Min(legacyCandidateCount, n)));

                // A segment array of any other length is not a full route and is dropped.
                if (legacySegments.Length == n)
                {
                    seedRoutes.Add(Route.FromSegments(legacySegments, problem));
                }
            }
            else if (adaptiveStop && n <= BranchBoundMaxRouteCount && startIndices.Count > 0 && HasTime(stopwatch, deadline))
            {
                seedRoutes.Add(BuildFullNearestRoute(problem, startIndices[0], false));
            }

            // With preserveFirstCurve, a nearest-neighbour route grown from item 0 is kept aside.
            // At every return its anchored output cost is compared with the searched result, and
            // it wins when strictly cheaper.
            if (preserveFirstCurve && n <= 2000 && HasTime(stopwatch, deadline))
            {
                anchoredFullRoute = BuildFullNearestRoute(problem, 0, false);
                anchoredFullRouteOutputCost = AnchoredOutputCost(problem, anchoredFullRoute);
                seedRoutes.Add(anchoredFullRoute);
            }

            // int.MaxValue sets no cap on nearest-neighbour seeds beyond the start list itself.
            seedRoutes.AddRange(BuildSeedRoutes(problem, candidates, startIndices, stopwatch, deadline, int.MaxValue));
            // Adds geometric sweep seeds for mid-sized problems.
            seedRoutes.AddRange(BuildStructureAwareSeedRoutes(problem, stopwatch, deadline));

            // Cheapest insertion is used only for small problems, and only while at most 55% of
            // the deadline has passed.
            if (n <= InsertionThreshold && HasTime(stopwatch, deadline) && IsBeforeDeadlineFraction(stopwatch, deadline, 0.55))
            {
                seedRoutes.Add(BuildCheapestInsertionRoute(problem));
            }

            // Sorting by raw Cost puts the cheapest seeds first, so long-edge repair samples the
            // best two and the evaluation limit keeps the best.
            seedRoutes.Sort(CompareRoutes);
            if (ShouldAugmentCandidates(n, stopwatch, deadline))
            {
                // Widened rows replace the originals for every later phase.
                candidates = AugmentCandidatesWithLongEdgeRepairs(problem, candidates, seedRoutes, stopwatch, deadline);
            }

            Route bestSeed = null;
            double bestSeedCost = double.PositiveInfinity;
            // Seeds past this index are never local-improved.
            int seedEvaluationLimit = ResolveSeedEvaluationLimit(n, seedRoutes.Count, optimizationTimeSeconds);
            int seedsWithoutMeaningfulImprovement = 0;
            int meaningfulSeedImprovements = 0;
            bool stopAfterInitialSeedPhase = false;
            // Number of consecutive seeds without meaningful gain that ends the adaptive seed
            // phase.
            int maxStaleSeedEvaluations = ResolveMaxStaleSeedEvaluations(n);
            // Appends improved copies of the first seeds, computed in parallel for large
            // non-interactive problems.
            AddParallelImprovedSeeds(problem, candidates, seedRoutes, seedEvaluationLimit, optimizationTimeSeconds, stopwatch, deadline);
            // Appended seeds may sit beyond the limit, so the list is re-sorted and the limit
            // recomputed to let the best of them be evaluated.
            if (seedRoutes.Count > seedEvaluationLimit)
            {
                seedRoutes.Sort(CompareRoutes);
                seedEvaluationLimit = ResolveSeedEvaluationLimit(n, seedRoutes.Count, optimizationTimeSeconds);
            }

            // Each seed is scored as built and again after local improvement, and a clone of the
            // best is kept. The stale counter resets only on a meaningful gain, measured against
            // the best before this seed or within the seed's own improvement.
            for (int seedIndex = 0; seedIndex < seedRoutes.Count && seedIndex < seedEvaluationLimit; seedIndex++)
            {
                Route candidateRoute = seedRoutes[seedIndex];
                if (candidateRoute == null)
                    continue;

                double scoredSeedCost = ScoreRouteForSelection(problem, candidateRoute, preserveFirstCurve);
                if (scoredSeedCost + ImproveEpsilon < bestSeedCost)
                {
                    bestSeed = candidateRoute.Clone();
                    bestSeedCost = scoredSeedCost;
                }

                // Improvement runs on a copy, so the list entry keeps its unimproved form.
                Route localCandidate = candidateRoute.Clone();
                double localBestBeforePass = bestSeedCost;
                // Full pass budget with finishers. In adaptive mode, passes stop once a pass gains
                // less than 0.05%.
                LocalImproveResult localResult = LocalImprove(
                    problem,
                    candidates,
                    localCandidate,
                    stopwatch,
                    deadline,
                    ResolveLocalPasses(n, optimizationTimeSeconds, false),
                    includeFinishers: true,
                    minimumRelativeGainToContinue: adaptiveStop ? AdaptiveMinimumRelativeImprovement : 0.0);
                double scoredLocalCost = ScoreRouteForSelection(problem, localCandidate, preserveFirstCurve);
                if (scoredLocalCost + ImproveEpsilon < bestSeedCost)
                {
                    bestSeed = localCandidate.Clone();
                    bestSeedCost = scoredLocalCost;
                    if (IsMeaningfulImprovement(localBestBeforePass, scoredLocalCost) || localResult.Meaningful)
                    {
                        meaningfulSeedImprovements++;
                        seedsWithoutMeaningfulImprovement = 0;
                    }
                    else
                    {
                        seedsWithoutMeaningfulImprovement++;
                    }
                }
                else
                {
                    // A seed that did not beat the best still resets the counter if its own local
                    // search made a meaningful gain.
                    seedsWithoutMeaningfulImprovement = localResult.Improved && localResult.Meaningful ? 0 : seedsWithoutMeaningfulImprovement + 1;
                }

                if (!HasTime(stopwatch, deadline))
                    break;

                // Interactive mode stops after at least two seeds once enough consecutive seeds
                // brought nothing meaningful and at least min(80 ms, a quarter of the deadline)
                // has elapsed.
                if (adaptiveStop &&
                    seedIndex >= 1 &&
                    seedsWithoutMeaningfulImprovement >= maxStaleSeedEvaluations &&
                    IsAfterMinimumAdaptiveWork(stopwatch, deadline))
                {
                    stopAfterInitialSeedPhase = true;
                    break;
                }
            }

            // No seed was evaluated, because all were null or none fit the limit. Falls back to
            // one neighbour-guided nearest route from item 0, improved for two passes.
            if (bestSeed == null)
            {
                bestSeed = BuildNearestRoute(problem, candidates, 0, false);
                LocalImprove(problem, candidates, bestSeed, stopwatch, deadline, maxPasses: 2, includeFinishers: true, minimumRelativeGainToContinue: adaptiveStop ? AdaptiveMinimumRelativeImprovement : 0.0);
                return bestSeed;
            }

            // With no budget there is no deadline to end the kick phase, so the best seed is
            // returned. Below 8 items kicks are skipped as well.
            if (optimizationTimeSeconds <= 0.0 || n < 8)
            {
                return anchoredFullRoute != null && anchoredFullRouteOutputCost + ImproveEpsilon < bestSeedCost
                    ? anchoredFullRoute
                    : bestSeed;
            }

            // Interactive runs skip kicks when the seed phase stopped early or its last seed
            // brought no meaningful gain.
            if (adaptiveStop && (stopAfterInitialSeedPhase || seedsWithoutMeaningfulImprovement > 0))
            {
                return anchoredFullRoute != null && anchoredFullRouteOutputCost + ImproveEpsilon < bestSeedCost
                    ? anchoredFullRoute
                    : bestSeed;
            }

            // Seeding with n makes the kick sequence repeat for the same item count.
            DeterministicRandom random = new DeterministicRandom(unchecked(0x5A17D00D ^ n));
            Route best = bestSeed;
            double bestRouteCost = bestSeedCost;
            int kickPasses = 0;
            int noImprovementKickCount = 0;
            // Consecutive non-meaningful kicks allowed before adaptive stopping: 4, 3 or 2 by
            // size.
            int maxStaleKickPasses = ResolveMaxStaleKickPasses(n);

            // Iterated local search. Each round perturbs a copy of the best route, improves it
            // with the smaller kick pass limit, and replaces the best only when the selection
            // score drops.
            while (HasTime(stopwatch, deadline))
            {
                Route candidate = best.Clone();
                ApplyKick(problem, candidate, random);
                LocalImproveResult kickResult = LocalImprove(
                    problem,
                    candidates,
                    candidate,
                    stopwatch,
                    deadline,
                    ResolveLocalPasses(n, optimizationTimeSeconds, true),
                    includeFinishers: true,
                    minimumRelativeGainToContinue: adaptiveStop ? AdaptiveMinimumRelativeImprovement : 0.0);
                double candidateRouteCost = ScoreRouteForSelection(problem, candidate, preserveFirstCurve);

                double bestBeforeKick = bestRouteCost;
                if (candidateRouteCost + ImproveEpsilon < bestRouteCost)
                {
                    best = candidate;
                    bestRouteCost = candidateRouteCost;
                    // A strict improvement resets the stale count only if it is meaningful, either
                    // against the previous best or within this kick's own search.
                    noImprovementKickCount = IsMeaningfulImprovement(bestBeforeKick, candidateRouteCost) || kickResult.Meaningful
                        ? 0
                        : noImprovementKickCount + 1;
                }
                else
                {
                    noImprovementKickCount = kickResult.Improved && kickResult.Meaningful ? 0 : noImprovementKickCount + 1;
                }
                // Counts every kick round, improving or not, for the 2n hard stop below.
                kickPasses++;

                // Adaptive stop after at least two kicks, enough stale rounds and the minimum work
                // time.
                if (adaptiveStop &&
                    kickPasses >= 2 &&
                    noImprovementKickCount >= maxStaleKickPasses &&
                    IsAfterMinimumAdaptiveWork(stopwatch, deadline))
                {
                    break;
                }

                // Hard stop after more than 2n kicks once three quarters of the budget is spent.
                // For example, at n = 50 this is after 100 kicks and 0.75 s of a 1 s budget.
                if (kickPasses > 2 * n && stopwatch.Elapsed.TotalSeconds > optimizationTimeSeconds * 0.75)
                    break;
            }

            // In anchored mode the route grown from item 0 wins if its output cost is strictly
            // lower.
            return anchoredFullRoute != null && anchoredFullRouteOutputCost + ImproveEpsilon < bestRouteCost
                ? anchoredFullRoute
                : best;
        }

        /// <summary>
        /// Orders routes by ascending Cost with nulls last. Equal costs fall back to the first item
        /// index.
        /// </summary>
        private static int CompareRoutes(Route a, Route b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            int costCompare = a.Cost.CompareTo(b.Cost);
            return costCompare != 0 ? costCompare : a.Order[0].CompareTo(b.Order[0]);
        }

        /// <summary>
        /// Improves copies of the first few seeds at once and appends them to seedRoutes. Workers
        /// read the shared seeds, rows and problem without writing to them. Each worker writes only
        /// its own slot of improved, and the list grows only after Parallel.For has returned.
        /// </summary>
        private static void AddParallelImprovedSeeds(
            SortProblem problem,
            int[][] candidates,
            List<Route> seedRoutes,
            int evaluationLimit,
            double optimizationTimeSeconds,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = problem.Count;
            // Runs only with at least 1200 items, four seeds and a real deadline.
            if (n < ParallelSeedImproveThreshold || seedRoutes.Count < 4 || deadline == TimeSpan.Zero)
                return;

            // Interactive budgets do without this extra work.
            if (ShouldUseAdaptiveStop(optimizationTimeSeconds))
                return;

            // Skipped once more than 45% of the deadline is used, or 30% above 2000 items.
            if (!IsBeforeDeadlineFraction(stopwatch, deadline, n <= 2000 ? 0.45 : 0.30))
                return;

            // Two jobs per processor, bounded by the seed count and the evaluation limit. For
            // example, 8 processors, 20 seeds and a limit of 6 give 6 jobs.
            int mutationCount = Math.Min(seedRoutes.Count, Math.Min(evaluationLimit, Environment.ProcessorCount * 2));
            if (mutationCount < 2)
                return;

            Route[] improved = new Route[mutationCount];
            ParallelOptions options = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4)
            };

            Parallel.For(0, mutationCount, options, i =>
            {
                // A worker that starts after the deadline leaves its slot null, and null slots are
                // not appended.
                if (!HasTime(stopwatch, deadline))
                    return;

                Route route = seedRoutes[i]?.Clone();
                if (route == null)
                    return;

                // At most two passes and no finishers keep each parallel job short.
                LocalImprove(
                    problem,
                    candidates,
                    route,
                    stopwatch,
                    deadline,
                    maxPasses: Math.Min(2, ResolveLocalPasses(n, optimizationTimeSeconds, true)),
                    includeFinishers: false);
                improved[i] = route;
            });

            for (int i = 0; i < improved.Length; i++)
            {
                if (improved[i] != null)
                {
                    seedRoutes.Add(improved[i]);
                }
            }
        }

        /// <summary>
        /// Builds one neighbour-guided nearest-neighbour route per start. When flipping is allowed
        /// it also builds a variant whose first item is flipped. At most maxRoutes specs are made.
        /// </summary>
        private static List<Route> BuildSeedRoutes(
            SortProblem problem,
            int[][] candidates,
            List<int> starts,
            Stopwatch stopwatch,
            TimeSpan deadline,
            int maxRoutes)
        {
            int seedCapacity = starts.Count * (problem.AllowFlip ? 2 : 1);
            List<SeedSpec> specs = new List<SeedSpec>(seedCapacity);

            foreach (int start in starts)
            {
                // Specs stop being added once the deadline passes, so late starts are dropped.
                if (specs.Count >= maxRoutes || !HasTime(stopwatch, deadline))
                    break;

                specs.Add(new SeedSpec(start, startFlipped: false));

                if (problem.AllowFlip && specs.Count < maxRoutes)
                {
                    specs.Add(new SeedSpec(start, startFlipped: true));
                }
            }

            if (specs.Count == 0)
            {
                return new List<Route>();
            }

            Route[] routes = new Route[specs.Count];

            // Large problems with a deadline build routes in parallel, each into its own array
            // slot. This branch does not read the clock per route.
            if (problem.Count >= 1000 && specs.Count >= 4 && deadline != TimeSpan.Zero)
            {
                ParallelOptions options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4)
                };

                Parallel.For(0, specs.Count, options, i =>
                {
                    SeedSpec spec = specs[i];
                    routes[i] = BuildNearestRoute(problem, candidates, spec.Start, spec.StartFlipped);
                });
            }
            else
            {
                // The sequential path stops at the deadline and leaves later slots null.
                for (int i = 0; i < specs.Count && HasTime(stopwatch, deadline); i++)
                {
                    SeedSpec spec = specs[i];
                    routes[i] = BuildNearestRoute(problem, candidates, spec.Start, spec.StartFlipped);
                }
            }

            // Null slots are filtered out.
            List<Route> result = new List<Route>(routes.Length);
            foreach (Route route in routes)
            {
                if (route != null)
                    result.Add(route);
            }

            return result;
        }

        /// <summary>
        /// Adds seeds ordered by item midpoints, for 8 to 1200 items: a sweep by X, a sweep by Y, a
        /// serpentine over horizontal bands and a Morton (Z-order) walk. With flipping allowed the
        /// list reaches 7 routes, because a flipped-start variant is added only while fewer than 6
        /// exist.
        /// </summary>
        private static List<Route> BuildStructureAwareSeedRoutes(SortProblem problem, Stopwatch stopwatch, TimeSpan deadline)
        {
            int n = problem.Count;
            List<Route> routes = new List<Route>(6);

            if (n < 8 || n > ParallelSeedImproveThreshold || !HasTime(stopwatch, deadline))
                return routes;

            // Midpoint coordinates, Morton codes and band numbers are computed once and shared by
            // all four orders.
            CurveCenterKey[] keys = BuildCenterKeys(problem);

            AddOrderedSeed(problem, routes, BuildAxisOrder(keys, primaryX: true, descending: false));

            if (HasTime(stopwatch, deadline))
            {
                AddOrderedSeed(problem, routes, BuildAxisOrder(keys, primaryX: false, descending: false));
            }

            if (HasTime(stopwatch, deadline))
            {
                AddOrderedSeed(problem, routes, BuildSerpentineOrder(keys));
            }

            if (HasTime(stopwatch, deadline))
            {
                AddOrderedSeed(problem, routes, BuildMortonOrder(keys));
            }

            return routes;
        }

        /// <summary>
        /// Computes each item's start/end midpoint. From it come a Morton code, from the midpoint
        /// scaled to 0..65535 on each axis of the midpoints' bounding box, and a horizontal band
        /// index for the serpentine order.
        /// </summary>
        private static CurveCenterKey[] BuildCenterKeys(SortProblem problem)
        {
            int n = problem.Count;
            CurveCenterKey[] keys = new CurveCenterKey[n];
            BoundingBox bounds = BoundingBox.Empty;

            for (int i = 0; i < n; i++)
            {
                Point3d a = problem.Start(i);
                Point3d b = problem.End(i);
                // Midpoint of the two endpoints; Z is carried but only X and Y are used for
                // ordering.
                Point3d center = new Point3d(
                    (a.X + b.X) * 0.5,
                    (a.Y + b.Y) * 0.5,
                    (a.Z + b.Z) * 0.5);

                bounds.Union(center);
                keys[i] = new CurveCenterKey(i, center.X, center.Y, 0, 0);
            }

            // Clamping to the tolerance avoids a division by zero when all midpoints share an X or
            // a Y.
            double width = Math.Max(bounds.Max.X - bounds.Min.X, ImproveEpsilon);
            double height = Math.Max(bounds.Max.Y - bounds.Min.Y, ImproveEpsilon);
            // The band count is ceil(sqrt(n)) clamped to 4..96. For example, n = 100 gives 10
            // bands, and a midpoint 37% up the box falls in band 3.
            int band = Math.Max(4, Math.Min(96, (int)Math.Ceiling(Math.Sqrt(n))));

            for (int i = 0; i < keys.Length; i++)
            {
                int x = ClampToUInt16((keys[i].X - bounds.Min.X) / width);
                int y = ClampToUInt16((keys[i].Y - bounds.Min.Y) / height);
                // A midpoint on the top edge would map to band itself, so the value is clamped
                // into 0..band-1.
                int yBand = Math.Min(band - 1, Math.Max(0, (int)((keys[i].Y - bounds.Min.Y) / height * band)));
                keys[i] = new CurveCenterKey(keys[i].Index, keys[i].X, keys[i].Y, Morton16(x, y), yBand);
            }

            return keys;
        }

        /// <summary>
        /// Sorts a copy by the primary axis, reversed when descending, then by the other axis
        /// ascending, then by index, so equal coordinates still give a fixed order.
        /// </summary>
        private static int[] BuildAxisOrder(CurveCenterKey[] source, bool primaryX, bool descending)
        {
            CurveCenterKey[] keys = (CurveCenterKey[])source.Clone();
            Array.Sort(keys, (a, b) =>
            {
                int cmp = primaryX ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y);
                if (descending) cmp = -cmp;

                if (cmp != 0)
                    return cmp;

                int secondary = primaryX ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X);
                return secondary != 0 ? secondary : a.Index.CompareTo(b.Index);
            });

            return ExtractOrder(keys);
        }

        /// <summary>
        /// Back-and-forth sweep. Bands go bottom to top, even bands left to right and odd bands
        /// right to left, so each band ends near where the next begins.
        /// </summary>
        private static int[] BuildSerpentineOrder(CurveCenterKey[] source)
        {
            CurveCenterKey[] keys = (CurveCenterKey[])source.Clone();
            Array.Sort(keys, (a, b) =>
            {
                int bandCompare = a.Band.CompareTo(b.Band);
                if (bandCompare != 0)
                    return bandCompare;

                // Odd bands compare b before a, which reverses the X order.
                int xCompare = (a.Band & 1) == 0
                    ? a.X.CompareTo(b.X)
                    : b.X.CompareTo(a.X);
                if (xCompare != 0)
                    return xCompare;

                int yCompare = a.Y.CompareTo(b.Y);
                return yCompare != 0 ? yCompare : a.Index.CompareTo(b.Index);
            });

            return ExtractOrder(keys);
        }

        /// <summary>
        /// Orders by interleaved-bit code, which keeps items that are close on both axes mostly
        /// close in sequence.
        /// </summary>
        private static int[] BuildMortonOrder(CurveCenterKey[] source)
        {
            CurveCenterKey[] keys = (CurveCenterKey[])source.Clone();
            Array.Sort(keys, (a, b) =>
            {
                int cmp = a.Morton.CompareTo(b.Morton);
                return cmp != 0 ? cmp : a.Index.CompareTo(b.Index);
            });

            return ExtractOrder(keys);
        }

        /// <summary>
        /// Strips the sorted keys down to item indices.
        /// </summary>
        private static int[] ExtractOrder(CurveCenterKey[] keys)
        {
            int[] order = new int[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                order[i] = keys[i].Index;
            }

            return order;
        }

        /// <summary>
        /// Adds the order unflipped and, while fewer than 6 routes exist and flipping is allowed, a
        /// variant whose first item runs backwards.
        /// </summary>
        private static void AddOrderedSeed(SortProblem problem, List<Route> routes, int[] order)
        {
            if (order == null || order.Length == 0)
                return;

            routes.Add(BuildOrderedRoute(problem, order, false));

            if (problem.AllowFlip && routes.Count < 6)
            {
                routes.Add(BuildOrderedRoute(problem, order, true));
            }
        }

        /// <summary>
        /// Keeps the given order and picks orientations greedily. Item i gets whichever orientation
        /// gives the shorter gap from item i-1 as already set, and earlier choices are never
        /// revisited. firstFlip applies only when flipping is allowed.
        /// </summary>
        private static Route BuildOrderedRoute(SortProblem problem, int[] sourceOrder, bool firstFlip)
        {
            int n = sourceOrder.Length;
            int[] order = (int[])sourceOrder.Clone();
            bool[] flips = new bool[n];
            flips[0] = problem.AllowFlip && firstFlip;

            double cost = 0.0;
            for (int i = 1; i < n; i++)
            {
                int previous = order[i - 1];
                bool previousFlip = flips[i - 1];
                double directCost = problem.Distance(previous, previousFlip, order[i], false);
                bool nextFlip = false;
                double bestStepCost = directCost;

                if (problem.AllowFlip)
                {
                    double flippedCost = problem.Distance(previous, previousFlip, order[i], true);
                    // A strict comparison, so ties keep the unflipped orientation.
                    if (flippedCost < bestStepCost)
                    {
                        bestStepCost = flippedCost;
                        nextFlip = true;
                    }
                }

                flips[i] = nextFlip;
                cost += bestStepCost;
            }

            return new Route(order, flips, cost);
        }

        /// <summary>
        /// Maps a 0..1 fraction to 0..65535 and clamps values outside that range. For example, 0.5
        /// gives 32767.
        /// </summary>
        private static int ClampToUInt16(double value)
        {
            if (value <= 0.0) return 0;
            if (value >= 1.0) return UInt16.MaxValue;
            return (int)(value * UInt16.MaxValue);
        }

        /// <summary>
        /// Interleaves the low 16 bits of x into even bit positions and those of y into odd ones.
        /// For example, x = 3 and y = 1 give 0b0101 | 0b0010 = 7.
        /// </summary>
        private static uint Morton16(int x, int y)
        {
            uint xx = Part1By1((uint)x);
            uint yy = Part1By1((uint)y);
            return xx | (yy << 1);
        }

        /// <summary>
        /// Spreads 16 bits so that bit k moves to bit 2k. Four shift-and-mask steps each halve the
        /// group size: 8, 4, 2, then 1 bit.
        /// </summary>
        private static uint Part1By1(uint value)
        {
            value &= 0x0000ffffu;
            value = (value | (value << 8)) & 0x00ff00ffu;
            value = (value | (value << 4)) & 0x0f0f0f0fu;
            value = (value | (value << 2)) & 0x33333333u;
            value = (value | (value << 1)) & 0x55555555u;
            return value;
        }

        /// <summary>
        /// For 16 to 1200 items, finds the longest edges in the two cheapest seeds and adds
        /// cross-links between their ends' neighbourhoods. This lets local search consider
        /// reconnections the plain nearest rows miss. The input array is returned as is when
        /// nothing is added; otherwise a new array is built from mutable copies.
        /// </summary>
        private static int[][] AugmentCandidatesWithLongEdgeRepairs(SortProblem problem, int[][] candidates, List<Route> seedRoutes, Stopwatch stopwatch, TimeSpan deadline)
        {
            int n = problem.Count;
            if (n < 16 || n > ParallelSeedImproveThreshold || seedRoutes.Count == 0 || !HasTime(stopwatch, deadline))
            {
                return candidates;
            }

            // Keeps min(48, max(16, n/35)) edges; for example, n = 1000 keeps 28.
            int sampleLimit = Math.Min(CompactWindowMaxChecks, Math.Max(16, n / 35));
            int sampledSeeds = Math.Min(LongEdgeRepairSeedCount, seedRoutes.Count);
            List<RouteEdgeDistance> longEdges = new List<RouteEdgeDistance>(sampleLimit * sampledSeeds);

            for (int seedIndex = 0; seedIndex < sampledSeeds && HasTime(stopwatch, deadline); seedIndex++)
            {
                Route route = seedRoutes[seedIndex];
                if (route == null)
                    continue;

                // Each edge is recorded by the two item indices it joins, so the same pair found
                // in both seeds can appear twice.
                for (int pos = 0; pos < route.Order.Length - 1; pos++)
                {
                    double edgeDistance = problem.Distance(route.Order[pos], route.Flips[pos], route.Order[pos + 1], route.Flips[pos + 1]);
                    AddLongEdge(longEdges, sampleLimit, route.Order[pos], route.Order[pos + 1], edgeDistance);
                }
            }

            if (longEdges.Count == 0)
            {
                return candidates;
            }

            // Longest first, so the worst gaps are linked before the deadline can cut the loop.
            longEdges.Sort(RouteEdgeDistanceComparer.Instance);
            // Rows may grow by min(6, max(3, k/5)) entries past the first row's length k, bounded
            // by n - 1. For example, k = 20 allows 24.
            int neighborhoodLimit = Math.Min(n - 1, candidates[0].Length + Math.Min(LongEdgeRepairNeighborhoodCount * 2, Math.Max(3, candidates[0].Length / 5)));
            List<int>[] mutable = null;

            foreach (RouteEdgeDistance edge in longEdges)
            {
                if (!HasTime(stopwatch, deadline))
                    break;

                // Copies are made only once a repair is actually about to run.
                if (mutable == null)
                    mutable = CreateMutableCandidates(candidates);

                // Links are made in both directions, so either end of the long edge can reach the
                // other's neighbourhood.
                AddRepairCandidates(problem, mutable, candidates, edge.From, edge.To, neighborhoodLimit);
                AddRepairCandidates(problem, mutable, candidates, edge.To, edge.From, neighborhoodLimit);
            }

            if (mutable == null)
            {
                return candidates;
            }

            // Freezes the mutable rows back into arrays for the fast readers in local search.
            int[][] result = new int[n][];
            for (int i = 0; i < n; i++)
            {
                result[i] = mutable[i].ToArray();
            }

            return result;
        }

        /// <summary>
        /// Keeps the limit largest edges seen. It fills the list first, then replaces the shortest
        /// entry when a longer edge arrives, rescanning for the minimum each time.
        /// </summary>
        private static void AddLongEdge(List<RouteEdgeDistance> longEdges, int limit, int from, int to, double distance)
        {
            if (longEdges.Count < limit)
            {
                longEdges.Add(new RouteEdgeDistance(from, to, distance));
                return;
            }

            int minIndex = 0;
            double minDistance = longEdges[0].Distance;
            for (int i = 1; i < longEdges.Count; i++)
            {
                if (longEdges[i].Distance < minDistance)
                {
                    minIndex = i;
                    minDistance = longEdges[i].Distance;
                }
            }

            // Ties with the current shortest are rejected, so the entry found first stays.
            if (distance > minDistance)
            {
                longEdges[minIndex] = new RouteEdgeDistance(from, to, distance);
            }
        }

        private static List<int>[] CreateMutableCandidates(int[][] candidates)
        {
            List<int>[] mutable = new List<int>[candidates.Length];
            for (int i = 0; i < candidates.Length; i++)
            {
                mutable[i] = new List<int>(candidates[i]);
            }

            return mutable;
        }

        /// <summary>
        /// Links the two ends of a long edge. The target joins the source's row at the back. The
        /// target's first three neighbours join the source's row near the front, and the source's
        /// first three neighbours join the target's row near the front. Neighbours are read from
        /// the unmodified rows, so earlier repairs do not feed later ones.
        /// </summary>
        private static void AddRepairCandidates(SortProblem problem, List<int>[] mutable, int[][] original, int source, int longEdgeTarget, int limit)
        {
            AddCandidateToMutable(mutable[source], longEdgeTarget, limit, prioritize: false);

            int[] targetCandidates = original[longEdgeTarget];
            int count = Math.Min(LongEdgeRepairNeighborhoodCount, targetCandidates.Length);
            for (int i = 0; i < count; i++)
            {
                int candidate = targetCandidates[i];
                // The source itself is never added to its own row.
                if (candidate != source)
                    AddCandidateToMutable(mutable[source], candidate, limit, prioritize: true);
            }

            int[] sourceCandidates = original[source];
            count = Math.Min(LongEdgeRepairNeighborhoodCount, sourceCandidates.Length);
            for (int i = 0; i < count; i++)
            {
                int candidate = sourceCandidates[i];
                if (candidate != longEdgeTarget)
                    AddCandidateToMutable(mutable[longEdgeTarget], candidate, limit, prioritize: true);
            }
        }

        /// <summary>
        /// Rejects negative indices, duplicates and full rows. Prioritized entries go to index
        /// min(12, count), inside the first 20 entries that local search reads, and push later
        /// entries back.
        /// </summary>
        private static bool AddCandidateToMutable(List<int> candidates, int candidate, int limit, bool prioritize)
        {
            if (candidate < 0 || (candidates.Count >= limit && candidates.Contains(candidate)) || candidates.Contains(candidate))
                return false;

            if (candidates.Count >= limit)
                return false;

            if (prioritize)
                candidates.Insert(Math.Min(12, candidates.Count), candidate);
            else
                candidates.Add(candidate);

            return true;
        }

        /// <summary>
        /// Zero stands for no deadline throughout.
        /// </summary>
        private static TimeSpan ResolveDeadline(double optimizationTimeSeconds)
        {
            return optimizationTimeSeconds > 0 ? TimeSpan.FromSeconds(optimizationTimeSeconds) : TimeSpan.Zero;
        }

        /// <summary>
        /// Neighbour rows get 22% of the budget up to 2000 items, 12% up to 5000 and 8% beyond. For
        /// example, 1 s at n = 3000 gives 0.12 s.
        /// </summary>
        private static TimeSpan CandidateDeadline(int n, TimeSpan totalDeadline)
        {
            if (totalDeadline == TimeSpan.Zero)
                return TimeSpan.Zero;

            double fraction = n <= 800
                ? CandidateBudgetFraction
                : n <= 2000
                    ? CandidateBudgetFraction
                    : n <= 5000
                        ? 0.12
                        : 0.08;

            // At least one tick is returned, because TimeSpan.Zero would mean no limit.
            return TimeSpan.FromTicks(Math.Max(1L, (long)(totalDeadline.Ticks * fraction)));
        }

        /// <summary>
        /// Clamps the requested starts to 12, 8 or 6 by size, and to 4 for budgets under 0.35 s,
        /// but never below 2 or above n. For example, n = 500 with a request of 10 and a 1 s budget
        /// gives 10, while a 0.2 s budget gives 4.
        /// </summary>
        private static int ResolveStartCount(int n, int requested, double optimizationTimeSeconds)
        {
            int requestedStarts = Math.Max(1, requested);
            int maxStarts = n > BranchBoundMaxRouteCount ? 6 : (n > 1000 ? 8 : 12);

            if (optimizationTimeSeconds > 0 && optimizationTimeSeconds < 0.35)
            {
                maxStarts = Math.Min(maxStarts, 4);
            }

            return Math.Max(2, Math.Min(n, Math.Min(requestedStarts, maxStarts)));
        }

        /// <summary>
        /// The row length grows with the request but is bounded for each size band. For example, n
        /// = 300 with a request of 4 gives max(18, 20) = 20, and n = 3000 with a request of 5 gives
        /// min(20, max(14, 15)) = 15.
        /// </summary>
        private static int ResolveCandidateCount(int n, int requested)
        {
            int requestedCandidates = Math.Max(4, requested);
            int effective;

            if (n <= 400)
                effective = Math.Max(18, requestedCandidates * 5);
            else if (n <= 1200)
                effective = Math.Max(18, requestedCandidates * 4 + 2);
            else if (n <= BranchBoundMaxRouteCount)
                effective = Math.Min(26, Math.Max(LocalSearchCandidateLimit, requestedCandidates * 4));
            else if (n <= 5000)
                effective = Math.Min(LocalSearchCandidateLimit, Math.Max(14, requestedCandidates * 3));
            else
                effective = Math.Min(16, Math.Max(BranchBoundMaxIslandSize, requestedCandidates * 2));

            // Final row length is at least 4 and at most n - 1.
            return Math.Max(4, Math.Min(n - 1, effective));
        }

        /// <summary>
        /// Problems up to 2500 items evaluate every seed. Larger ones evaluate 6 (up to 5000) or 4,
        /// at most 4 under 0.5 s and never fewer than 2.
        /// </summary>
        private static int ResolveSeedEvaluationLimit(int n, int seedCount, double optimizationTimeSeconds)
        {
            if (seedCount <= 2)
                return seedCount;

            if (n <= BranchBoundMaxRouteCount)
                return seedCount;

            int limit = n <= 5000 ? 6 : 4;
            if (optimizationTimeSeconds > 0 && optimizationTimeSeconds < 0.5)
            {
                limit = Math.Min(limit, 4);
            }

            return Math.Max(2, Math.Min(seedCount, limit));
        }

        /// <summary>
        /// True only for positive budgets up to 0.5 s; zero or negative means unlimited, not
        /// interactive.
        /// </summary>
        private static bool ShouldUseAdaptiveStop(double optimizationTimeSeconds)
        {
            return optimizationTimeSeconds > 0.0
                && optimizationTimeSeconds <= DefaultInteractiveOptimizationSeconds + 1e-9;
        }

        /// <summary>
        /// Smaller problems tolerate more stale seeds before adaptive stopping: 4 up to 400 items,
        /// 3 up to 1200, then 2.
        /// </summary>
        private static int ResolveMaxStaleSeedEvaluations(int n)
        {
            if (n <= 400)
                return 4;
            if (n <= 1200)
                return 3;
            return 2;
        }

        /// <summary>
        /// Same tolerance for consecutive non-meaningful kick rounds.
        /// </summary>
        private static int ResolveMaxStaleKickPasses(int n)
        {
            if (n <= 400)
                return 4;
            if (n <= 1200)
                return 3;
            return 2;
        }

        /// <summary>
        /// Adaptive 2-opt gives up after this many consecutive anchors without a move: 96, 128 or
        /// 160 by size.
        /// </summary>
        private static int ResolveNoMoveAnchorLimit(int n)
        {
            if (n <= 400)
                return 96;
            if (n <= 1200)
                return 128;
            return 160;
        }

        /// <summary>
        /// Relative-gain test against the 0.05% threshold.
        /// </summary>
        private static bool IsMeaningfulImprovement(double previousCost, double newCost)
        {
            // An infinite or near-zero previous cost always counts as meaningful, so the first
            // seed always registers.
            if (double.IsInfinity(previousCost) || previousCost <= ImproveEpsilon)
                return true;

            return (previousCost - newCost) / previousCost >= AdaptiveMinimumRelativeImprovement;
        }

        /// <summary>
        /// Adaptive stops wait at least min(80 ms, a quarter of the deadline). For example, a 0.5 s
        /// deadline waits 80 ms and a 0.2 s deadline 50 ms. Without a deadline there is no wait.
        /// </summary>
        private static bool IsAfterMinimumAdaptiveWork(Stopwatch stopwatch, TimeSpan deadline)
        {
            if (deadline == TimeSpan.Zero)
                return true;

            long minimumElapsedTicks = Math.Min(
                TimeSpan.FromMilliseconds(80.0).Ticks,
                Math.Max(1L, deadline.Ticks / 4L));
            return stopwatch.Elapsed.Ticks >= minimumElapsedTicks;
        }

        /// <summary>
        /// Pass limit for one LocalImprove call. The base is 8, 4 or 3 by size, and at most 3 with
        /// no budget. Budgets under 0.5 s allow at most 8, 5 or 3 by size, and kicks at most 4 or
        /// 2. For example, n = 1000 with 1 s gives 8 for seeds and 4 for kicks.
        /// </summary>
        private static int ResolveLocalPasses(int n, double optimizationTimeSeconds, bool isKick)
        {
            int passes = n <= 2000 ? 8 : (n <= 5000 ? 4 : 3);
            if (optimizationTimeSeconds <= 0.0)
            {
                passes = Math.Min(passes, 3);
            }

            if (optimizationTimeSeconds > 0 && optimizationTimeSeconds < 0.5)
            {
                passes = Math.Min(passes, n <= 2000 ? 8 : (n <= BranchBoundMaxRouteCount ? 5 : 3));
            }

            if (isKick)
            {
                passes = Math.Min(passes, n <= 2000 ? 4 : 2);
            }

            return Math.Max(1, passes);
        }

        /// <summary>
        /// Long-edge repair only up to 2200 items and early in the budget.
        /// </summary>
        private static bool ShouldAugmentCandidates(int n, Stopwatch stopwatch, TimeSpan deadline)
        {
            if (!HasTime(stopwatch, deadline))
                return false;

            if (n > 2200)
                return false;

            // At most 50% of the deadline may be used up to 1200 items, 35% beyond.
            return IsBeforeDeadlineFraction(stopwatch, deadline, n <= ParallelSeedImproveThreshold ? 0.50 : 0.35);
        }

        /// <summary>
        /// True while elapsed time is below the given share of the deadline; always true without
        /// one.
        /// </summary>
        private static bool IsBeforeDeadlineFraction(Stopwatch stopwatch, TimeSpan deadline, double fraction)
        {
            if (deadline == TimeSpan.Zero)
                return true;

            return stopwatch.Elapsed.Ticks < (long)(deadline.Ticks * fraction);
        }

        /// <summary>
        /// Builds each item's neighbour row. It holds nearby items by minimum endpoint gap, found
        /// through a uniform XY grid over all 2n endpoints, plus the closest item in each quadrant
        /// around the start and around the end. Rows reached after the candidate deadline fall back
        /// to index order.
        /// </summary>
        private static int[][] BuildCandidates(SortProblem problem, int targetCount, Stopwatch stopwatch, TimeSpan candidateDeadline)
        {
            int n = problem.Count;
            int[][] result = new int[n][];

            // A single item has no neighbours.
            if (n <= 1)
            {
                result[0] = Array.Empty<int>();
                return result;
            }

            // Endpoint 2i is item i's start and 2i + 1 its end, so an endpoint id shifted right by
            // one gives its item.
            Point3d[] endpoints = new Point3d[n * 2];
            BoundingBox bounds = BoundingBox.Empty;
            for (int i = 0; i < n; i++)
            {
                endpoints[i * 2] = problem.Start(i);
                endpoints[i * 2 + 1] = problem.End(i);
                bounds.Union(endpoints[i * 2]);
                bounds.Union(endpoints[i * 2 + 1]);
            }

            EndpointGrid grid = new EndpointGrid(endpoints, bounds, Math.Max(1, targetCount));
            // A row search keeps up to max(6k, 48) closest items. For example, k = 20 gives 120,
            // of which at most 24 reach the row.
            int bufferSize = Math.Max(targetCount * 6, CompactWindowMaxChecks);
            // A row may stop searching early only after min(k, max(4, k/2)) items, which is 10 for
            // k = 20.
            int requiredBeforeStop = Math.Min(targetCount, Math.Max(4, targetCount / 2));

            if (n >= ParallelCandidateThreshold && candidateDeadline != TimeSpan.Zero)
            {
                ParallelOptions options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = Math.Min(Environment.ProcessorCount, 4)
                };

                // Each worker gets its own scratch buffers from the thread-local initializer, so
                // stamps and buffers are never shared between rows in progress. The empty
                // finalizer simply lets them go.
                Parallel.For(0, n, options, () => new CandidateBuildScratch(n, bufferSize), (i, state, scratch) =>
                {
                    // Each row index is written by exactly one iteration.
                    result[i] = HasTime(stopwatch, candidateDeadline)
                        ? BuildCandidateRow(problem, grid, i, targetCount, requiredBeforeStop, scratch, stopwatch, candidateDeadline)
                        : BuildFastFallbackCandidateRow(i, n, targetCount);
                    return scratch;
                }, _ =>
                {
                });
            }
            else
            {
                CandidateBuildScratch scratch = new CandidateBuildScratch(n, bufferSize);
                for (int i = 0; i < n; i++)
                {
                    result[i] = HasTime(stopwatch, candidateDeadline)
                        ? BuildCandidateRow(problem, grid, i, targetCount, requiredBeforeStop, scratch, stopwatch, candidateDeadline)
                        : BuildFastFallbackCandidateRow(i, n, targetCount);
                }
            }

            // Any row still null is rebuilt by stride sampling.
            FillMissingCandidateRows(problem, result, targetCount);
            return result;
        }

        /// <summary>
        /// Grows square rings of grid cells around the item's start cell and end cell. Each unseen
        /// item feeds the bounded nearest buffer and the eight quadrant slots. Stops when 3k items
        /// are found or the buffer is full. Past the candidate deadline it also stops after ring 2.
        /// </summary>
        private static int[] BuildCandidateRow(
            SortProblem problem,
            EndpointGrid grid,
            int sourceCurve,
            int targetCount,
            int requiredBeforeStop,
            CandidateBuildScratch scratch,
            Stopwatch stopwatch,
            TimeSpan candidateDeadline)
        {
            int foundCount = 0;
            int worstIndex = -1;
            double worstDistance = double.NegativeInfinity;

            // A fresh stamp marks items seen in this row without clearing the shared array.
            int stamp = scratch.NextStamp();
            int[] seen = scratch.Seen;
            CandidateDistance[] buffer = scratch.Buffer;
            CandidateDistance[] quadrantCandidates = scratch.QuadrantCandidates;
            // Scratch is reused across rows, so quadrant slots must be emptied for each row.
            ResetCandidateSlots(quadrantCandidates);
            // A row started near the deadline searches at most two rings.
            int maxRing = HasTime(stopwatch, candidateDeadline) ? grid.MaxSearchRing : Math.Min(2, grid.MaxSearchRing);
            for (int ring = 0; ring <= maxRing && foundCount < buffer.Length; ring++)
            {
                // The start point uses quadrant slots 0–3 and the end point, offset by 4, uses
                // slots 4–7.
                SearchGridRing(grid, problem, sourceCurve, problem.Start(sourceCurve), 0, ring, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);
                SearchGridRing(grid, problem, sourceCurve, problem.End(sourceCurve), QuadrantSlotsPerCurve / 2, ring, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);

                // Stops widening once 3k items are in hand, for example 60 for k = 20.
                if (foundCount >= targetCount * 3)
                    break;

                // On rings 3, 7, 11 and so on, stops after the deadline once the minimum count is
                // met.
                if ((ring & 3) == 3 && !HasTime(stopwatch, candidateDeadline) && foundCount >= requiredBeforeStop)
                    break;
                // After the candidate deadline, no ring beyond 2 is searched.
                if (ring >= 2 && !HasTime(stopwatch, candidateDeadline))
                    break;
            }

            // Too few items near this one, as happens with isolated points or an early stop:
            // stride sampling tops the buffer up.
            if (foundCount < requiredBeforeStop)
            {
                AddDeterministicFallbackCandidates(problem, sourceCurve, targetCount, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance);
            }

            // Capping at n - 1 keeps a row from claiming more than the other items.
            return FinishCandidates(buffer, foundCount, targetCount, quadrantCandidates, problem.Count - 1);
        }

        /// <summary>
        /// Picks neighbours by index distance, alternating ahead and behind. For example, item 5 of
        /// 100 with k = 4 gets 6, 4, 7, 3. No distances are computed, which keeps late rows cheap.
        /// </summary>
        private static int[] BuildFastFallbackCandidateRow(int sourceCurve, int count, int targetCount)
        {
            int candidateCount = Math.Min(targetCount, count - 1);
            if (candidateCount <= 0)
                return Array.Empty<int>();

            int[] candidates = new int[candidateCount];
            int found = 0;

            for (int offset = 1; found < candidateCount && offset < count; offset++)
            {
                int ahead = sourceCurve + offset;
                if (ahead < count)
                {
                    candidates[found++] = ahead;
                    // Checking here stops an odd count from overrunning the array on the behind
                    // step.
                    if (found == candidateCount)
                        break;
                }

                int behind = sourceCurve - offset;
                if (behind >= 0)
                {
                    candidates[found++] = behind;
                }
            }

            return candidates;
        }

        /// <summary>
        /// Rebuilds any null row from stride samples with fresh seen marks and no quadrant slots.
        /// </summary>
        private static void FillMissingCandidateRows(SortProblem problem, int[][] candidates, int targetCount)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                if (candidates[i] != null)
                    continue;

                int[] seen = new int[problem.Count];
                CandidateDistance[] buffer = new CandidateDistance[Math.Max(targetCount * 2, 8)];
                int foundCount = 0;
                int worstIndex = -1;
                double worstDistance = double.NegativeInfinity;
                // A fresh zeroed seen array makes stamp 1 unique for this row.
                AddDeterministicFallbackCandidates(problem, i, targetCount, seen, 1, buffer, ref foundCount, ref worstIndex, ref worstDistance);
                candidates[i] = FinishCandidates(buffer, foundCount, targetCount, Array.Empty<CandidateDistance>(), problem.Count - 1);
            }
        }

        /// <summary>
        /// Visits the cells at Chebyshev distance ring from the query's cell. Ring 0 is the cell
        /// itself, and ring r is the 8r cells on the border of the (2r+1)-wide square, taken as
        /// full top and bottom rows plus side columns without corners. Cells off the grid are
        /// skipped by TryGetEndpointRange.
        /// </summary>
        private static void SearchGridRing(
            EndpointGrid grid,
            SortProblem problem,
            int sourceCurve,
            Point3d query,
            int quadrantOffset,
            int ring,
            int[] seen,
            int stamp,
            CandidateDistance[] buffer,
            ref int foundCount,
            ref int worstIndex,
            ref double worstDistance,
            CandidateDistance[] quadrantCandidates)
        {
            // The query cell is clamped onto the grid, so the rings are centred on a real cell.
            grid.GetCell(query, out int cx, out int cy);

            if (ring == 0)
            {
                SearchGridCell(grid, problem, sourceCurve, query, quadrantOffset, cx, cy, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);
                return;
            }

            for (int x = cx - ring; x <= cx + ring; x++)
            {
                SearchGridCell(grid, problem, sourceCurve, query, quadrantOffset, x, cy - ring, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);
                SearchGridCell(grid, problem, sourceCurve, query, quadrantOffset, x, cy + ring, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);
            }

            // Side columns exclude the corner cells already visited by the row loops.
            for (int y = cy - ring + 1; y <= cy + ring - 1; y++)
            {
                SearchGridCell(grid, problem, sourceCurve, query, quadrantOffset, cx - ring, y, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);
                SearchGridCell(grid, problem, sourceCurve, query, quadrantOffset, cx + ring, y, seen, stamp, buffer, ref foundCount, ref worstIndex, ref worstDistance, quadrantCandidates);
            }
        }

        /// <summary>
        /// Decodes each endpoint in the cell to its item and records each item once per row.
        /// </summary>
        private static void SearchGridCell(
            EndpointGrid grid,
            SortProblem problem,
            int sourceCurve,
            Point3d query,
            int quadrantOffset,
            int cellX,
            int cellY,
            int[] seen,
            int stamp,
            CandidateDistance[] buffer,
            ref int foundCount,
            ref int worstIndex,
            ref double worstDistance,
            CandidateDistance[] quadrantCandidates)
        {
            if (!grid.TryGetEndpointRange(cellX, cellY, out int start, out int count))
                return;

            for (int i = start; i < start + count; i++)
            {
                int encodedEndpoint = grid.EndpointAt(i);
                int candidate = encodedEndpoint >> 1;
                // Both endpoints of an item, and both query points, can reach the same item; the
                // stamp keeps it from being scored twice.
                if (candidate == sourceCurve || seen[candidate] == stamp)
                    continue;

                seen[candidate] = stamp;
                AddCandidate(problem, sourceCurve, candidate, buffer, ref foundCount, ref worstIndex, ref worstDistance);
                // Quadrants are judged from the query point, while the nearest buffer uses the gap
                // over all four endpoint pairs.
                AddQuadrantCandidate(problem, sourceCurve, candidate, query, quadrantOffset, quadrantCandidates);
            }
        }

        /// <summary>
        /// Samples items at a fixed stride until the total found reaches min(k, n - 1). For
        /// example, n = 1000 and k = 20 give a stride of 25, trying 0, 25, 50, … and then 1, 26, ….
        /// </summary>
        private static void AddDeterministicFallbackCandidates(
            SortProblem problem,
            int sourceCurve,
            int targetCount,
            int[] seen,
            int stamp,
            CandidateDistance[] buffer,
            ref int foundCount,
            ref int worstIndex,
            ref double worstDistance)
        {
            int n = problem.Count;
            int wanted = Math.Min(targetCount, n - 1);
            int step = Math.Max(1, n / Math.Max(1, wanted * 2));

            for (int offset = 0; offset < step && foundCount < wanted; offset++)
            {
                for (int candidate = offset; candidate < n && foundCount < wanted; candidate += step)
                {
                    if (candidate == sourceCurve || seen[candidate] == stamp)
                        continue;

                    seen[candidate] = stamp;
                    AddCandidate(problem, sourceCurve, candidate, buffer, ref foundCount, ref worstIndex, ref worstDistance);
                }
            }
        }

        /// <summary>
        /// Bounded buffer that keeps the smallest entries, scored by the minimum squared gap
        /// between any endpoint pair; squaring keeps the ranking of plain distances. While filling,
        /// the largest entry is tracked. Once full, a closer item replaces that largest entry.
        /// </summary>
        private static void AddCandidate(
            SortProblem problem,
            int sourceCurve,
            int candidate,
            CandidateDistance[] buffer,
            ref int foundCount,
            ref int worstIndex,
            ref double worstDistance)
        {
            double distance = problem.MinEndpointDistanceSquared(sourceCurve, candidate);

            if (foundCount < buffer.Length)
            {
                buffer[foundCount] = new CandidateDistance(candidate, distance);
                if (distance > worstDistance)
                {
                    worstDistance = distance;
                    worstIndex = foundCount;
                }
                foundCount++;
                return;
            }

            // An item no closer than the current largest is dropped, so ties keep the entry found
            // first.
            if (distance >= worstDistance)
                return;

            buffer[worstIndex] = new CandidateDistance(candidate, distance);
            // The new largest can be anywhere after the replacement, so the whole buffer is
            // rescanned.
            worstDistance = buffer[0].Distance;
            worstIndex = 0;
            for (int i = 1; i < buffer.Length; i++)
            {
                if (buffer[i].Distance > worstDistance)
                {
                    worstDistance = buffer[i].Distance;
                    worstIndex = i;
                }
            }
        }

        /// <summary>
        /// Keeps, per quadrant around the query point, the item whose nearer endpoint is closest.
        /// Only XY offsets choose the quadrant, and distances equal within tolerance go to the
        /// lower index.
        /// </summary>
        private static void AddQuadrantCandidate(
            SortProblem problem,
            int sourceCurve,
            int candidate,
            Point3d query,
            int quadrantOffset,
            CandidateDistance[] quadrantCandidates)
        {
            double distance = problem.ClosestEndpointDistanceSquared(candidate, query, out double dx, out double dy);
            int quadrant = quadrantOffset + QuadrantIndex(dx, dy);

            // Index -1 marks an empty slot, which any item fills.
            if (quadrantCandidates[quadrant].Index < 0 ||
                distance < quadrantCandidates[quadrant].Distance ||
                (Math.Abs(distance - quadrantCandidates[quadrant].Distance) <= ImproveEpsilon && candidate < quadrantCandidates[quadrant].Index))
            {
                quadrantCandidates[quadrant] = new CandidateDistance(candidate, distance);
            }
        }

        /// <summary>
        /// Numbered counter-clockwise: 0 for dx, dy &gt;= 0; 1 for dx &lt; 0 &lt;= dy; 2 for both
        /// negative; 3 for dy &lt; 0 &lt;= dx. Zero offsets count as non-negative.
        /// </summary>
        private static int QuadrantIndex(double dx, double dy)
        {
            if (dx >= 0)
                return dy >= 0 ? 0 : 3;

            return dy >= 0 ? 1 : 2;
        }

        /// <summary>
        /// Index -1 with infinite distance marks an empty slot.
        /// </summary>
        private static void ResetCandidateSlots(CandidateDistance[] candidates)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                candidates[i] = new CandidateDistance(-1, double.PositiveInfinity);
            }
        }

        /// <summary>
        /// Assembles a row, capped at k + min(4, max(2, k/4)) and at n - 1. The k closest come
        /// first, then quadrant winners by distance, then further close items until the cap. For
        /// example, k = 20 gives a cap of 24 and moves the 28 smallest buffer entries to the front.
        /// Duplicates are skipped and the row is trimmed to its filled length.
        /// </summary>
        private static int[] FinishCandidates(CandidateDistance[] buffer, int foundCount, int targetCount, CandidateDistance[] quadrantCandidates, int maxCount)
        {
            // Nothing found and no quadrant slots given: the row is empty.
            if (foundCount == 0 && quadrantCandidates.Length == 0)
                return Array.Empty<int>();

            int cap = Math.Min(maxCount, targetCount + Math.Min(4, Math.Max(2, targetCount / 4)));
            int wanted = Math.Min(targetCount, foundCount);
            int selectCount = Math.Min(foundCount, Math.Max(wanted, cap + 4));
            SelectSmallest(buffer, foundCount, selectCount);

            int[] result = new int[cap];
            int resultCount = 0;

            for (int i = 0; i < wanted && resultCount < targetCount; i++)
            {
                AddUniqueCandidate(result, ref resultCount, buffer[i].Index);
            }

            if (quadrantCandidates.Length > 0)
            {
                // Quadrant slots are ordered by distance too. Empty slots, with infinite distance
                // and index -1, sort last and are skipped.
                SelectSmallest(quadrantCandidates, quadrantCandidates.Length, quadrantCandidates.Length);
                for (int i = 0; i < quadrantCandidates.Length && resultCount < cap; i++)
                {
                    if (quadrantCandidates[i].Index >= 0)
                    {
                        AddUniqueCandidate(result, ref resultCount, quadrantCandidates[i].Index);
                    }
                }
            }

            for (int i = wanted; i < selectCount && resultCount < cap; i++)
            {
                AddUniqueCandidate(result, ref resultCount, buffer[i].Index);
            }

            // A row filled to the cap is returned without copying.
            if (resultCount == result.Length)
                return result;

            int[] trimmed = new int[resultCount];
            Array.Copy(result, trimmed, resultCount);
            return trimmed;
        }

        /// <summary>
        /// Partial selection sort. It moves the keep smallest of the first count entries to the
        /// front in ascending order, ties going to the lower index, at about keep × count
        /// comparisons. The rest stay in no set order.
        /// </summary>
        private static void SelectSmallest(CandidateDistance[] values, int count, int keep)
        {
            if (keep <= 0 || count <= 1)
                return;

            keep = Math.Min(keep, count);
            for (int i = 0; i < keep; i++)
            {
                int best = i;
                CandidateDistance bestValue = values[i];
                for (int j = i + 1; j < count; j++)
                {
                    if (CandidateDistanceComparer.Instance.Compare(values[j], bestValue) < 0)
                    {
                        best = j;
                        bestValue = values[j];
                    }
                }

                if (best != i)
                {
                    values[best] = values[i];
                    values[i] = bestValue;
                }
            }
        }

        /// <summary>
        /// Appends unless the index is negative or already present, checking by linear scan.
        /// </summary>
        private static bool AddUniqueCandidate(int[] candidates, ref int count, int candidate)
        {
            if (candidate < 0)
                return false;

            for (int i = 0; i < count; i++)
            {
                if (candidates[i] == candidate)
                    return false;
            }

            candidates[count++] = candidate;
            return true;
        }

        /// <summary>
        /// Chooses start items evenly spaced by index at i × n / count, plus the items nearest to
        /// the first four corners the endpoint bounding box reports. For example, n = 100 and count
        /// = 4 give 0, 25, 50, 75 and up to four corner items. Duplicates are dropped.
        /// </summary>
        private static List<int> BuildStartIndices(SortProblem problem, int count)
        {
            int n = problem.Count;
            List<int> result = new List<int>(count + 4);
            bool[] used = new bool[n];

            for (int i = 0; i < count; i++)
            {
                int idx = (i * n) / count;
                if (!used[idx])
                {
                    used[idx] = true;
                    result.Add(idx);
                }
            }

            BoundingBox bounds = BoundingBox.Empty;
            for (int i = 0; i < n; i++)
            {
                bounds.Union(problem.Start(i));
                bounds.Union(problem.End(i));
            }

            // With no valid box there are no corners, and only the index-spaced starts remain.
            if (bounds.IsValid)
            {
                Point3d[] corners = bounds.GetCorners();
                for (int i = 0; i < 4 && i < corners.Length; i++)
                {
                    int nearest = FindNearestCurve(problem, corners[i]);
                    if (nearest >= 0 && !used[nearest])
                    {
                        used[nearest] = true;
                        result.Add(nearest);
                    }
                }
            }

            // Keeps the list non-empty for callers that read its first entry.
            if (result.Count == 0)
                result.Add(0);

            return result;
        }

        /// <summary>
        /// Linear scan for the item with an endpoint closest to the point. Ties keep the lower
        /// index, and -1 means there are no items.
        /// </summary>
        private static int FindNearestCurve(SortProblem problem, Point3d point)
        {
            int best = -1;
            double bestDistance = double.PositiveInfinity;

            for (int i = 0; i < problem.Count; i++)
            {
                double distance = Math.Min(point.DistanceToSquared(problem.Start(i)), point.DistanceToSquared(problem.End(i)));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }

            return best;
        }

        /// <summary>
        /// Greedy route. From the start it moves to the closest unvisited item and orientation in
        /// the previous item's neighbour row, scanning all items only when every neighbour is
        /// already visited. The cost is summed afterwards.
        /// </summary>
        private static Route BuildNearestRoute(SortProblem problem, int[][] candidates, int start, bool startFlipped)
        {
            int n = problem.Count;
            int[] order = new int[n];
            bool[] flips = new bool[n];
            bool[] visited = new bool[n];

            order[0] = start;
            // A flipped start is kept only when flipping is allowed.
            flips[0] = problem.AllowFlip && startFlipped;
            visited[start] = true;

            for (int pos = 1; pos < n; pos++)
            {
                int previous = order[pos - 1];
                bool previousFlip = flips[pos - 1];

                int bestNext = -1;
                bool bestFlip = false;
                double bestCost = double.PositiveInfinity;

                TryChooseNearest(problem, candidates[previous], visited, previous, previousFlip, ref bestNext, ref bestFlip, ref bestCost);

                // Every neighbour is used, or the row is empty: a full scan keeps the route
                // complete.
                if (bestNext == -1)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (visited[i])
                            continue;

                        TryCandidate(problem, previous, previousFlip, i, ref bestNext, ref bestFlip, ref bestCost);
                    }
                }

                order[pos] = bestNext;
                flips[pos] = bestFlip;
                visited[bestNext] = true;
            }

            return new Route(order, flips, CalculateCost(problem, order, flips));
        }

        /// <summary>
        /// The same greedy walk, but every step scans every unvisited item, costing O(n²) distance
        /// checks and ignoring neighbour rows. The cost is summed along the way.
        /// </summary>
        private static Route BuildFullNearestRoute(SortProblem problem, int start, bool startFlipped)
        {
            int n = problem.Count;
            int[] order = new int[n];
            bool[] flips = new bool[n];
            bool[] visited = new bool[n];

            order[0] = start;
            flips[0] = problem.AllowFlip && startFlipped;
            visited[start] = true;

            double cost = 0.0;

            for (int pos = 1; pos < n; pos++)
            {
                int previous = order[pos - 1];
                bool previousFlip = flips[pos - 1];

                int bestNext = -1;
                bool bestFlip = false;
                double bestCost = double.PositiveInfinity;

                for (int i = 0; i < n; i++)
                {
                    if (visited[i])
                        continue;

                    TryCandidate(problem, previous, previousFlip, i, ref bestNext, ref bestFlip, ref bestCost);
                }

                order[pos] = bestNext;
                flips[pos] = bestFlip;
                visited[bestNext] = true;
                cost += bestCost;
            }

            return new Route(order, flips, cost);
        }

        /// <summary>
        /// Runs TryCandidate on each unvisited item in the row; a null row adds nothing.
        /// </summary>
        private static void TryChooseNearest(
            SortProblem problem,
            int[] candidateCurves,
            bool[] visited,
            int previous,
            bool previousFlip,
            ref int bestNext,
            ref bool bestFlip,
            ref double bestCost)
        {
            if (candidateCurves == null)
                return;

            foreach (int candidate in candidateCurves)
            {
                if (visited[candidate])
                    continue;

                TryCandidate(problem, previous, previousFlip, candidate, ref bestNext, ref bestFlip, ref bestCost);
            }
        }

        /// <summary>
        /// Compares both orientations of candidate with the best so far by strict less-than, so
        /// ties keep the earlier candidate and the unflipped orientation.
        /// </summary>
        private static void TryCandidate(
            SortProblem problem,
            int previous,
            bool previousFlip,
            int candidate,
            ref int bestNext,
            ref bool bestFlip,
            ref double bestCost)
        {
            double cost = problem.Distance(previous, previousFlip, candidate, false);
            if (cost < bestCost)
            {
                bestCost = cost;
                bestNext = candidate;
                bestFlip = false;
            }

            if (problem.AllowFlip)
            {
                double flippedCost = problem.Distance(previous, previousFlip, candidate, true);
                if (flippedCost < bestCost)
                {
                    bestCost = flippedCost;
                    bestNext = candidate;
                    bestFlip = true;
                }
            }
        }

        /// <summary>
        /// Starts from the two items farthest apart by closest endpoints, in their best joint
        /// orientation, then repeatedly inserts the item, orientation and gap with the smallest
        /// added length. Each insertion scans every waiting item, orientation and gap, about n³
        /// checks in all.
        /// </summary>
        private static Route BuildCheapestInsertionRoute(SortProblem problem)
        {
            int n = problem.Count;
            int first = 0;
            int second = 1;
            double best = double.NegativeInfinity;

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    double value = problem.MinEndpointDistance(i, j);
                    if (value > best)
                    {
                        best = value;
                        first = i;
                        second = j;
                    }
                }
            }

            List<int> order = new List<int>{first, second};
            List<bool> flips = new List<bool>{false, false};
            // All four orientation pairs of the first two items are tried, and the shortest gap
            // between them wins.
            if (problem.AllowFlip)
            {
                double best2 = double.PositiveInfinity;
                bool fFlip = false;
                bool sFlip = false;
                for (int af = 0; af < 2; af++)
                {
                    for (int bf = 0; bf < 2; bf++)
                    {
                        double c = problem.Distance(first, af == 1, second, bf == 1);
                        if (c < best2)
                        {
                            best2 = c;
                            fFlip = af == 1;
                            sFlip = bf == 1;
                        }
                    }
                }
                flips[0] = fFlip;
                flips[1] = sFlip;
            }

            // inserted[i] is true while item i still waits to be placed, and the starting pair is
            // cleared.
            bool[] inserted = new bool[n];
            for (int i = 0; i < n; i++) inserted[i] = true;
            inserted[first] = false;
            inserted[second] = false;

            while (order.Count < n)
            {
                int bestCurve = -1;
                int bestInsertAt = 0;
                bool bestInsertFlip = false;
                double bestDelta = double.PositiveInfinity;

                for (int curve = 0; curve < n; curve++)
                {
                    if (!inserted[curve])
                        continue;

                    int flipStates = problem.AllowFlip ? 2 : 1;
                    for (int flipState = 0; flipState < flipStates; flipState++)
                    {
                        bool flip = flipState == 1;
                        // Gap pos runs from 0 to order.Count, covering both route ends and every
                        // inner gap.
                        for (int pos = 0; pos <= order.Count; pos++)
                        {
                            double delta = InsertionDelta(problem, order, flips, curve, flip, pos);
                            if (delta < bestDelta)
                            {
                                bestDelta = delta;
                                bestCurve = curve;
                                bestInsertAt = pos;
                                bestInsertFlip = flip;
                            }
                        }
                    }
                }

                order.Insert(bestInsertAt, bestCurve);
                flips.Insert(bestInsertAt, bestInsertFlip);
                inserted[bestCurve] = false;
            }

            return new Route(order.ToArray(), flips.ToArray(), CalculateCost(problem, order, flips));
        }

        /// <summary>
        /// Length added by placing curve at gap pos. At either end of the route it is one new edge.
        /// Between items it is two new edges minus the edge they replace. For example, a→b = 5, a→c
        /// = 2 and c→b = 4 give 2 + 4 - 5 = 1.
        /// </summary>
        private static double InsertionDelta(
            SortProblem problem,
            IList<int> order,
            IList<bool> flips,
            int curve,
            bool flip,
            int pos)
        {
            // An empty route takes its first item at no cost.
            if (order.Count == 0)
                return 0.0;

            if (pos == 0)
            {
                return problem.Distance(curve, flip, order[0], flips[0]);
            }

            if (pos == order.Count)
            {
                int p = pos - 1;
                return problem.Distance(order[p], flips[p], curve, flip);
            }

            int a = pos - 1;
            int b = pos;
            return problem.Distance(order[a], flips[a], curve, flip)
                 + problem.Distance(curve, flip, order[b], flips[b])
                 - problem.Distance(order[a], flips[a], order[b], flips[b]);
        }

        /// <summary>
        /// Runs up to maxPasses rounds of moves on route in place: orientation toggles, end
        /// reversals, 2-opt, variable-depth exchange, relocation of one item and of two, and swaps.
        /// Each applied move updates route.Cost by its delta. Afterwards, when allowed, the
        /// active-queue search and the exact window re-solves run once. The result records costs
        /// before and after for the caller's stale counters.
        /// </summary>
        private static LocalImproveResult LocalImprove(
            SortProblem problem,
            int[][] candidates,
            Route route,
            Stopwatch stopwatch,
            TimeSpan deadline,
            int maxPasses,
            bool includeFinishers = true,
            double minimumRelativeGainToContinue = 0.0)
        {
            double initialCost = route.Cost;
            bool improved = true;
            int passes = 0;
            int improvingPasses = 0;
            int improvedPhaseCount = 0;
            // Stays true unless adaptive mode ends the loop for low gain; finishers run only while
            // it is true.
            bool usedPassLoopForPostPass = true;

            while (improved && passes < maxPasses && HasTime(stopwatch, deadline))
            {
                double costBeforePass = route.Cost;
                improved = false;

                bool localImproved = OptimizeOrientations(problem, route);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;

                localImproved = OptimizeEndpointReversals(problem, route, stopwatch, deadline);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;

                // Positions are rebuilt because the two phases above move items without keeping an
                // index. Later phases keep pos current, except the variable-depth phase, after
                // which it is rebuilt again.
                int[] pos = BuildPositions(route.Order);
                // In adaptive mode, 2-opt gives up after a run of anchors without a move.
                localImproved = OptimizeTwoOpt(problem, candidates, route, pos, stopwatch, deadline, minimumRelativeGainToContinue > 0.0 ? ResolveNoMoveAnchorLimit(route.Order.Length) : 0);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;

                // Adaptive mode ends the pass when the cheap phases found nothing, and then skips
                // the finishers.
                if (minimumRelativeGainToContinue > 0.0 && !improved)
                {
                    usedPassLoopForPostPass = false;
                    passes++;
                    break;
                }

                // Works on its own treap copy and does not update pos.
                localImproved = OptimizeVariableDepthExchange(problem, candidates, route, stopwatch, deadline);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;
                if (localImproved)
                {
                    pos = BuildPositions(route.Order);
                }

                localImproved = OptimizeRelocate(problem, candidates, route, pos, stopwatch, deadline);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;

                localImproved = OptimizeTwoBlockRelocate(problem, candidates, route, pos, stopwatch, deadline);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;

                localImproved = OptimizeSwap(problem, candidates, route, pos, stopwatch, deadline);
                improved |= localImproved;
                if (localImproved) improvedPhaseCount++;

                if (improved)
                {
                    improvingPasses++;
                }

                passes++;
                // Gain of this pass. For example, going from 1000 to 999.8 is 0.02%, below the
                // 0.05% adaptive minimum, so the loop ends and the finishers are skipped. With a
                // minimum of 0 the flag is always true.
                double absoluteGain = Math.Max(0.0, costBeforePass - route.Cost);
                double relativeGain = costBeforePass > ImproveEpsilon ? absoluteGain / costBeforePass : 0.0;
                usedPassLoopForPostPass = relativeGain >= minimumRelativeGainToContinue;
                if (minimumRelativeGainToContinue > 0.0 && !usedPassLoopForPostPass)
                {
                    break;
                }
            }

            // Finishers run once, after the passes, and only if the last pass kept the flag true.
            if (includeFinishers && usedPassLoopForPostPass && HasTime(stopwatch, deadline))
            {
                double beforeActiveQueue = route.Cost;
                OptimizeActiveQueueLocalSearch(problem, candidates, route, stopwatch, deadline);
                if (route.Cost + ImproveEpsilon < beforeActiveQueue) improvedPhaseCount++;
            }

            if (includeFinishers && usedPassLoopForPostPass && HasTime(stopwatch, deadline))
            {
                double beforeCompactWindows = route.Cost;
                // Compact windows are tried before islands, and both re-solve short ranges
                // exactly.
                OptimizeCompactWindowsBranchBound(problem, route, stopwatch, deadline);
                OptimizeSmallIslandsBranchBound(problem, route, stopwatch, deadline);
                if (route.Cost + ImproveEpsilon < beforeCompactWindows) improvedPhaseCount++;
            }

            return new LocalImproveResult(initialCost, route.Cost, passes, improvingPasses, improvedPhaseCount);
        }

        /// <summary>
        /// Summary of one LocalImprove call. Improved means the cost fell by more than the
        /// tolerance; Meaningful means it fell by at least 0.05% of the starting cost.
        /// </summary>
        private readonly struct LocalImproveResult
        {
            public LocalImproveResult(double initialCost, double finalCost, int passes, int improvingPasses, int improvedPhaseCount)
            {
                InitialCost = initialCost;
                FinalCost = finalCost;
                Passes = passes;
                ImprovingPasses = improvingPasses;
                ImprovedPhaseCount = improvedPhaseCount;
            }

            public double InitialCost { get; }

            public double FinalCost { get; }

            public int Passes { get; }

            public int ImprovingPasses { get; }

            public int ImprovedPhaseCount { get; }

            /// <summary>
            /// Clamped at zero, so a route that got worse reports no gain.
            /// </summary>
            public double Gain => Math.Max(0.0, InitialCost - FinalCost);

            public double RelativeGain => InitialCost > ImproveEpsilon ? Gain / InitialCost : 0.0;

            public bool Improved => Gain > ImproveEpsilon;

            public bool Meaningful => RelativeGain >= AdaptiveMinimumRelativeImprovement;
        }

        /// <summary>
        /// Toggles each position's orientation in turn and keeps the toggle when the two edges
        /// touching it get shorter.
        /// </summary>
        private static bool OptimizeOrientations(SortProblem problem, Route route)
        {
            if (!problem.AllowFlip)
                return false;

            bool improved = false;

            for (int pos = 0; pos < route.Order.Length; pos++)
            {
                double before = LocalNodeCost(problem, route, pos);
                route.Flips[pos] = !route.Flips[pos];
                double after = LocalNodeCost(problem, route, pos);

                if (after + ImproveEpsilon < before)
                {
                    route.Cost += after - before;
                    improved = true;
                }
                else
                {
                    // A rejected toggle is undone, leaving the route and its cost as they were.
                    route.Flips[pos] = !route.Flips[pos];
                }
            }

            return improved;
        }

        /// <summary>
        /// Tries reversing a prefix or a suffix of the route. Reversing positions 0..pos changes
        /// only the edge leaving pos, since nothing comes before the prefix; the new edge starts
        /// from item 0 run backwards. The suffix loop mirrors this by joining start - 1 to the last
        /// item run backwards. Flipping must be allowed, because a reversal runs every item in the
        /// block the other way.
        /// </summary>
        private static bool OptimizeEndpointReversals(SortProblem problem, Route route, Stopwatch stopwatch, TimeSpan deadline)
        {
            if (!problem.AllowFlip)
                return false;

            int n = route.Order.Length;
            if (n < 4)
                return false;

            bool improved = false;

            // pos 0 would only toggle item 0, which orientation toggles already cover, and n - 1
            // has no following edge.
            for (int pos = 1; pos < n - 1; pos++)
            {
                if (IsTimeCheckIteration(pos) && !HasTime(stopwatch, deadline))
                    break;

                double original = problem.Distance(route.Order[pos], route.Flips[pos], route.Order[pos + 1], route.Flips[pos + 1]);
                double alternative = problem.Distance(route.Order[0], !route.Flips[0], route.Order[pos + 1], route.Flips[pos + 1]);

                if (alternative + ImproveEpsilon < original)
                {
                    ReverseRange(route, 0, pos);
                    route.Cost += alternative - original;
                    improved = true;
                }
            }

            // start 0 would reverse the whole route, and n - 1 would only toggle the last item.
            for (int start = 1; start < n - 1; start++)
            {
                if (IsTimeCheckIteration(start) && !HasTime(stopwatch, deadline))
                    break;

                double original = problem.Distance(route.Order[start - 1], route.Flips[start - 1], route.Order[start], route.Flips[start]);
                double alternative = problem.Distance(route.Order[start - 1], route.Flips[start - 1], route.Order[n - 1], !route.Flips[n - 1]);

                if (alternative + ImproveEpsilon < original)
                {
                    ReverseRange(route, start, n - 1);
                    route.Cost += alternative - original;
                    improved = true;
                }
            }

            return improved;
        }

        /// <summary>
        /// First-improvement 2-opt. For each anchor position it tries reversing the block after the
        /// anchor up to the position of one of its neighbours, applies the first move that shortens
        /// the route, and goes on to the next anchor. Flipping must be allowed, as for the end
        /// reversals.
        /// </summary>
        private static bool OptimizeTwoOpt(
            SortProblem problem,
            int[][] candidates,
            Route route,
            int[] posOf,
            Stopwatch stopwatch,
            TimeSpan deadline,
            int noMoveAnchorLimit = 0)
        {
            if (!problem.AllowFlip)
                return false;

            int n = route.Order.Length;
            if (n < 4)
                return false;

            bool improved = false;
            int noMoveAnchors = 0;

            // left stops at n - 4, because a move needs left + 2 <= right <= n - 2.
            for (int left = 0; left < n - 3; left++)
            {
                if (IsTimeCheckIteration(left) && !HasTime(stopwatch, deadline))
                    break;

                int a = route.Order[left];
                int[] na = candidates[a];
                int candidateCount = LocalSearchCandidateCount(na);
                bool movedAnchor = false;

                for (int cand = 0; cand < candidateCount; cand++)
                {
                    int b = na[cand];
                    int candidateRight = posOf[b];

                    // A right end of n - 1 has no edge after it to reconnect.
                    if (candidateRight <= left + 1 || candidateRight >= n - 1)
                        continue;

                    double delta = TwoOptDelta(problem, route, left, candidateRight);
                    if (delta + ImproveEpsilon < 0.0)
                    {
                        ReverseRange(route, left + 1, candidateRight);
                        route.Cost += delta;
                        improved = true;
                        movedAnchor = true;
                        // Only the reversed block's positions change, so only they are refreshed.
                        UpdatePositions(route, posOf, left + 1, candidateRight);
                        break;
                    }
                }

                if (movedAnchor)
                {
                    noMoveAnchors = 0;
                }
                else if (noMoveAnchorLimit > 0 && ++noMoveAnchors >= noMoveAnchorLimit)
                {
                    break;
                }
            }

            return improved;
        }

        /// <summary>
        /// Queue-driven chained 2-opt. For each active item it searches up to 5 consecutive
        /// reversals from the edges on either side of it, on a treap copy that reverses in
        /// logarithmic time. The best improving chain is applied to both the route and the treap.
        /// Items whose search fails get a dont-look mark until a later change nearby clears it.
        /// </summary>
        private static bool OptimizeVariableDepthExchange(
            SortProblem problem,
            int[][] candidates,
            Route route,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            if (!problem.AllowFlip)
                return false;

            int n = route.Order.Length;
            if (n < 8)
                return false;

            LazyRouteFlipper flipper = new LazyRouteFlipper(route);
            IntQueue active = new IntQueue(n);
            bool[] queued = new bool[n];
            bool[] dontLook = new bool[n];
            TwoOptMove[] bestMoves = new TwoOptMove[VariableExchangeMaxDepth];
            bool improved = false;
            int pops = 0;
            // Pop budget of 4n, for example 400 for 100 items.
            int maxPops = Math.Max(n, n * ActiveLkMaxPopsFactor);

            // Starts from the items at the heaviest edges plus an even sample.
            SeedActiveQueue(problem, route, active, queued);

            while (active.Count > 0 && pops++ < maxPops && HasTime(stopwatch, deadline))
            {
                int anchorCurve = active.Dequeue();
                queued[anchorCurve] = false;

                if (dontLook[anchorCurve])
                    continue;

                int posA1 = flipper.PositionOfCurve(anchorCurve);
                VariableExchangeResult best = new VariableExchangeResult(VariableExchangeMaxDepth);

                // Two searches cover the edge leaving the anchor and the edge entering it.
                SearchActiveLinKernighan(problem, candidates, flipper, posA1, 0, 0.0, bestMoves, ref best, stopwatch, deadline);
                if (posA1 > 0)
                {
                    SearchActiveLinKernighan(problem, candidates, flipper, posA1 - 1, 0, 0.0, bestMoves, ref best, stopwatch, deadline);
                }

                if (best.Depth > 0 && best.Delta + ImproveEpsilon < 0.0)
                {
                    int changedStart = n - 1;
                    int changedEnd = 0;

                    // Each move was recorded on the treap as it stood after the moves before it in
                    // the chain, so the moves are replayed in order.
                    for (int move = 0; move < best.Depth; move++)
                    {
                        TwoOptMove chosen = best.Moves[move];
                        ReverseRange(route, chosen.Left + 1, chosen.Right);
                        flipper.ReverseRange(chosen.Left + 1, chosen.Right);
                        changedStart = Math.Min(changedStart, chosen.Left + 1);
                        changedEnd = Math.Max(changedEnd, chosen.Right);
                    }

                    // The chain's summed delta is the exact change, because each step was scored
                    // on the already-reversed treap.
                    route.Cost += best.Delta;
                    improved = true;
                    // Clears marks over the changed span and the first eight neighbours of each
                    // item in it.
                    ClearDontLookRange(route, candidates, dontLook, changedStart, changedEnd);
                    // The changed span widened by two positions on each side, with neighbours,
                    // goes back on the queue.
                    MarkActiveRange(route, candidates, active, queued, Math.Max(0, changedStart - 2), Math.Min(n - 1, changedEnd + 2));
                }
                else
                {
                    dontLook[anchorCurve] = true;
                }
            }

            return improved;
        }

        /// <summary>
        /// Depth-first search over chains of 2-opt moves on the treap. At each depth it tries up to
        /// 12, 8, 5, 3 or 2 neighbours of the anchor item and records any prefix whose total beats
        /// the best. It recurses only through moves that strictly lower the running delta,
        /// continuing from both ends of the reversed block. Each trial reversal is undone
        /// afterwards, since reversing one range twice restores both order and orientations.
        /// </summary>
        private static void SearchActiveLinKernighan(
            SortProblem problem,
            int[][] candidates,
            LazyRouteFlipper flipper,
            int anchor,
            int depth,
            double currentDelta,
            TwoOptMove[] moves,
            ref VariableExchangeResult best,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            if (depth >= VariableExchangeMaxDepth || !HasTime(stopwatch, deadline))
                return;

            // Recursive anchors come from move ends, so this guards positions outside the route.
            if (anchor < 0 || anchor >= flipper.Count)
                return;

            int anchorCurve = flipper.CurveAt(anchor);
            int[] neighbors = candidates[anchorCurve];
            if (neighbors == null || neighbors.Length == 0)
                return;

            int maxBacktrack = Math.Min(neighbors.Length, ActiveLkBacktrackLimit(depth));
            int expanded = 0;

            for (int cand = 0; cand < maxBacktrack && HasTime(stopwatch, deadline); cand++)
            {
                int candidatePos = flipper.PositionOfCurve(neighbors[cand]);
                if (!TryCreateTwoOptMove(flipper.Count, anchor, candidatePos, out TwoOptMove move))
                    continue;

                // Skips a move identical to one already in the chain.
                if (ContainsMove(moves, depth, move))
                    continue;

                double move1 = TwoOptDelta(problem, flipper, move.Left, move.Right);
                double totalDelta = currentDelta + move1;
                // Any prefix beating the best is recorded, even one that is not extended further.
                if (totalDelta + ImproveEpsilon < best.Delta)
                {
                    moves[depth] = move;
                    best.Set(totalDelta, moves, depth + 1);
                }

                // Only strictly improving steps, beyond 4e-9, are extended, so the running gain
                // grows at every depth.
                if (totalDelta >= currentDelta - 4e-9)
                    continue;

                expanded++;

                moves[depth] = move;
                // Applies the move to the treap so deeper moves are scored against the changed
                // route.
                flipper.ReverseRange(move.Left + 1, move.Right);

                SearchActiveLinKernighan(problem, candidates, flipper, move.Left, depth + 1, totalDelta, moves, ref best, stopwatch, deadline);
                SearchActiveLinKernighan(problem, candidates, flipper, move.Right, depth + 1, totalDelta, moves, ref best, stopwatch, deadline);

                flipper.ReverseRange(move.Left + 1, move.Right);

                // Stops after expanding as many branches as the next depth allows; for example, 8
                // expansions at depth 0.
                if (expanded >= ActiveLkBacktrackLimit(depth + 1))
                    break;
            }
        }

        /// <summary>
        /// Breadth per depth: 12 at depth 0, then 8, 5, 3, and 2 from depth 4 on.
        /// </summary>
        private static int ActiveLkBacktrackLimit(int depth)
        {
            switch (depth)
            {
                case 0:
                    return 12;
                case 1:
                    return 8;
                case 2:
                    return 5;
                case 3:
                    return 3;
                default:
                    return 2;
            }
        }

        /// <summary>
        /// Clears dont-look marks over a span and the first eight neighbours of each item in it, so
        /// items near a change are searched again.
        /// </summary>
        private static void ClearDontLookRange(Route route, int[][] candidates, bool[] dontLook, int start, int end)
        {
            for (int pos = start; pos <= end; pos++)
            {
                int curve = route.Order[pos];
                dontLook[curve] = false;
                int[] neighbors = candidates[curve];
                int count = neighbors == null ? 0 : Math.Min(8, neighbors.Length);
                for (int i = 0; i < count; i++)
                {
                    dontLook[neighbors[i]] = false;
                }
            }
        }

        /// <summary>
        /// Turns an anchor and a neighbour position into a move (left, right) that reverses left +
        /// 1..right, for either order of the two. Both forms need at least two items in the block
        /// and right &lt;= n - 2, so the edge after right exists.
        /// </summary>
        private static bool TryCreateTwoOptMove(int n, int anchor, int candidatePos, out TwoOptMove move)
        {
            if (candidatePos > anchor + 1 && candidatePos < n - 1)
            {
                move = new TwoOptMove(anchor, candidatePos);
                return true;
            }

            if (candidatePos < anchor - 1 && anchor < n - 1)
            {
                move = new TwoOptMove(candidatePos, anchor);
                return true;
            }

            move = default;
            return false;
        }

        /// <summary>
        /// Linear check over the first count moves of the chain.
        /// </summary>
        private static bool ContainsMove(TwoOptMove[] moves, int count, TwoOptMove move)
        {
            for (int i = 0; i < count; i++)
            {
                if (moves[i].Left == move.Left && moves[i].Right == move.Right)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Length change from reversing left + 1..right. The two boundary edges become left→right
        /// and left+1→right+1, with the block items run backwards. Inner edges keep their lengths,
        /// because each is travelled the other way between items that are also reversed, and the
        /// gap is a symmetric straight-line distance.
        /// </summary>
        private static double TwoOptDelta(SortProblem problem, Route route, int left, int right)
        {
            double oldCost = problem.Distance(route.Order[left], route.Flips[left], route.Order[left + 1], route.Flips[left + 1])
                + problem.Distance(route.Order[right], route.Flips[right], route.Order[right + 1], route.Flips[right + 1]);

            double newCost = problem.Distance(route.Order[left], route.Flips[left], route.Order[right], !route.Flips[right])
                + problem.Distance(route.Order[left + 1], !route.Flips[left + 1], route.Order[right + 1], route.Flips[right + 1]);

            return newCost - oldCost;
        }

        /// <summary>
        /// The same delta read from the treap, so trial chains can be scored without touching the
        /// route.
        /// </summary>
        private static double TwoOptDelta(SortProblem problem, LazyRouteFlipper route, int left, int right)
        {
            route.GetNode(left, out int leftCurve, out bool leftFlip);
            route.GetNode(left + 1, out int leftNextCurve, out bool leftNextFlip);
            route.GetNode(right, out int rightCurve, out bool rightFlip);
            route.GetNode(right + 1, out int rightNextCurve, out bool rightNextFlip);

            double oldCost = problem.Distance(leftCurve, leftFlip, leftNextCurve, leftNextFlip)
                + problem.Distance(rightCurve, rightFlip, rightNextCurve, rightNextFlip);

            double newCost = problem.Distance(leftCurve, leftFlip, rightCurve, !rightFlip)
                + problem.Distance(leftNextCurve, !leftNextFlip, rightNextCurve, rightNextFlip);

            return newCost - oldCost;
        }

        /// <summary>
        /// Implicit treap over route positions. A node's position is the number of nodes before it
        /// in order, and a Reversed flag defers swapping children and toggling orientations below a
        /// node. _nodesByCurve and the parent links let PositionOfCurve find an item's position by
        /// walking upwards.
        /// </summary>
        private sealed class LazyRouteFlipper
        {
            private readonly TreapNode[] _nodesByCurve;
            private TreapNode _root;

            /// <summary>
            /// Built by merging nodes in route order. Priorities are derived from item and
            /// position.
            /// </summary>
            public LazyRouteFlipper(Route route)
            {
                Count = route.Order.Length;
                _nodesByCurve = new TreapNode[Count];

                for (int i = 0; i < Count; i++)
                {
                    int curve = route.Order[i];
                    TreapNode node = new TreapNode(curve, route.Flips[i], TreapPriority(curve, i));
                    // Item indices are 0..n-1, so a node can be looked up by the item it holds.
                    _nodesByCurve[curve] = node;
                    _root = Merge(_root, node);
                }

                if (_root != null)
                {
                    _root.Parent = null;
                }
            }

            public int Count { get; }

            public int CurveAt(int position)
            {
                return NodeAt(position).Curve;
            }

            public void GetNode(int position, out int curve, out bool flip)
            {
                TreapNode node = NodeAt(position);
                curve = node.Curve;
                flip = node.Flip;
            }

            /// <summary>
            /// First pushes pending reversals from the root down to the node, because an unpushed
            /// flag above would swap which side counts as left. Then it adds the left subtree size,
            /// plus that ancestor's left size and one for each ancestor reached from its right
            /// child.
            /// </summary>
            public int PositionOfCurve(int curve)
            {
                TreapNode node = _nodesByCurve[curve];
                PushAncestors(node);
                int position = Size(node.Left);

                while (node.Parent != null)
                {
                    TreapNode parent = node.Parent;
                    if (ReferenceEquals(parent.Right, node))
                    {
                        position += Size(parent.Left) + 1;
                    }

                    node = parent;
                }

                return position;
            }

            /// <summary>
            /// Splits off positions start..end, reverses that middle treap lazily and merges the
            /// three parts back. start &gt; end does nothing.
            /// </summary>
            public void ReverseRange(int start, int end)
            {
                if (start > end)
                    return;

                Split(_root, start, out TreapNode left, out TreapNode rest);
                Split(rest, end - start + 1, out TreapNode middle, out TreapNode right);
                ApplyReverse(middle);
                _root = Merge(left, Merge(middle, right));
                if (_root != null)
                    _root.Parent = null;
            }

            /// <summary>
            /// Descends by subtree sizes, pushing flags on the way so children are in their true
            /// order. Throws when position is outside 0..Count-1.
            /// </summary>
            private TreapNode NodeAt(int position)
            {
                TreapNode node = _root;
                while (node != null)
                {
                    Push(node);
                    int left = Size(node.Left);
                    if (position < left)
                    {
                        node = node.Left;
                    }
                    else if (position == left)
                    {
                        return node;
                    }
                    else
                    {
                        position -= left + 1;
                        node = node.Right;
                    }
                }

                throw new ArgumentOutOfRangeException(nameof(position));
            }

            /// <summary>
            /// Splits root so that the first leftCount nodes in order go to left and the rest to
            /// right. Flags are pushed before children are read, and sizes and parent links of
            /// rebuilt nodes are reset.
            /// </summary>
            private static void Split(TreapNode root, int leftCount, out TreapNode left, out TreapNode right)
            {
                if (root == null)
                {
                    left = null;
                    right = null;
                    return;
                }

                Push(root);
                // When the left subtree already holds enough nodes, the root and its right subtree
                // belong to the right part.
                if (Size(root.Left) >= leftCount)
                {
                    Split(root.Left, leftCount, out left, out TreapNode leftRight);
                    root.Left = leftRight;
                    SetParent(root.Left, root);
                    right = root;
                    SetParent(right, null);
                    Update(right);
                }
                else
                {
                    Split(root.Right, leftCount - Size(root.Left) - 1, out TreapNode rightLeft, out right);
                    root.Right = rightLeft;
                    SetParent(root.Right, root);
                    left = root;
                    SetParent(left, null);
                    Update(left);
                }
            }

            /// <summary>
            /// Joins two treaps whose sequences are left then right. The node with the smaller
            /// priority becomes the root, so priorities form a min-heap.
            /// </summary>
            private static TreapNode Merge(TreapNode left, TreapNode right)
            {
                if (left == null)
                {
                    SetParent(right, null);
                    return right;
                }

                if (right == null)
                {
                    SetParent(left, null);
                    return left;
                }

                if (left.Priority < right.Priority)
                {
                    Push(left);
                    left.Right = Merge(left.Right, right);
                    SetParent(left.Right, left);
                    Update(left);
                    SetParent(left, null);
                    return left;
                }

                Push(right);
                right.Left = Merge(left, right.Left);
                SetParent(right.Left, right);
                Update(right);
                SetParent(right, null);
                return right;
            }

            /// <summary>
            /// Collects the path to the root and pushes from the top down. The stack doubles when
            /// the path is longer than 64.
            /// </summary>
            private static void PushAncestors(TreapNode node)
            {
                TreapNode[] stack = new TreapNode[64];
                int count = 0;

                while (node != null)
                {
                    if (count == stack.Length)
                    {
                        Array.Resize(ref stack, stack.Length * 2);
                    }

                    stack[count++] = node;
                    node = node.Parent;
                }

                for (int i = count - 1; i >= 0; i--)
                {
                    Push(stack[i]);
                }
            }

            /// <summary>
            /// Reverses a whole subtree lazily: it swaps the node's children, toggles its
            /// orientation and toggles the pending flag for its children.
            /// </summary>
            private static void ApplyReverse(TreapNode node)
            {
                if (node == null)
                    return;

                TreapNode oldLeft = node.Left;
                node.Left = node.Right;
                node.Right = oldLeft;
                node.Flip = !node.Flip;
                node.Reversed = !node.Reversed;
                SetParent(node.Left, node);
                SetParent(node.Right, node);
            }

            /// <summary>
            /// Passes a pending reversal down one level and clears it here.
            /// </summary>
            private static void Push(TreapNode node)
            {
                if (node == null || !node.Reversed)
                    return;

                ApplyReverse(node.Left);
                ApplyReverse(node.Right);
                node.Reversed = false;
            }

            /// <summary>
            /// Subtree size counts the node itself plus both children.
            /// </summary>
            private static void Update(TreapNode node)
            {
                if (node != null)
                {
                    node.Size = 1 + Size(node.Left) + Size(node.Right);
                }
            }

            private static int Size(TreapNode node)
            {
                return node?.Size ?? 0;
            }

            private static void SetParent(TreapNode node, TreapNode parent)
            {
                if (node != null)
                {
                    node.Parent = parent;
                }
            }

            /// <summary>
            /// Mixes item and position with a multiply-add and xorshift steps into a priority that
            /// is the same on every run.
            /// </summary>
            private static int TreapPriority(int curve, int position)
            {
                uint value = unchecked((uint)(curve * 1_103_515_245 + position * 12_345 + 0x5f356495));
                value ^= value << 13;
                value ^= value >> 17;
                value ^= value << 5;
                return unchecked((int)value);
            }

            private sealed class TreapNode
            {
                public TreapNode(int curve, bool flip, int priority)
                {
                    Curve = curve;
                    Flip = flip;
                    Priority = priority;
                    Size = 1;
                }

                public int Curve { get; }
                public bool Flip { get; set; }
                public int Priority { get; }
                public int Size { get; set; }
                public bool Reversed { get; set; }
                public TreapNode Left { get; set; }
                public TreapNode Right { get; set; }
                public TreapNode Parent { get; set; }
            }
        }

        /// <summary>
        /// Fixed-capacity ring buffer of item indices. Enqueue drops values when full, and Dequeue
        /// expects Count &gt; 0. Callers pair it with a queued flag per item, so each item is in
        /// the queue at most once and a capacity of n is enough.
        /// </summary>
        private sealed class IntQueue
        {
            private readonly int[] _items;
            private int _head;
            private int _tail;

            public IntQueue(int capacity)
            {
                _items = new int[Math.Max(1, capacity)];
            }

            public int Count { get; private set; }

            public void Enqueue(int value)
            {
                if (Count == _items.Length)
                    return;

                _items[_tail] = value;
                _tail++;
                if (_tail == _items.Length)
                    _tail = 0;

                Count++;
            }

            public int Dequeue()
            {
                int value = _items[_head];
                _head++;
                if (_head == _items.Length)
                    _head = 0;

                Count--;
                return value;
            }
        }

        /// <summary>
        /// Best chain found for one anchor. Delta starts at 0, so only negative totals are
        /// recorded. Set copies the first depth moves into its own array, because the shared moves
        /// array keeps changing during the search.
        /// </summary>
        private struct VariableExchangeResult
        {
            public VariableExchangeResult(int capacity)
            {
                Delta = 0.0;
                Depth = 0;
                Moves = new TwoOptMove[capacity];
            }

            public double Delta { get; private set; }
            public int Depth { get; private set; }
            public TwoOptMove[] Moves { get; }

            public void Reset()
            {
                Delta = 0.0;
                Depth = 0;
            }

            public void Set(double delta, TwoOptMove[] moves, int depth)
            {
                Delta = delta;
                Depth = depth;
                Array.Copy(moves, Moves, depth);
            }
        }

        /// <summary>
        /// Reversal of positions Left + 1..Right.
        /// </summary>
        private readonly struct TwoOptMove
        {
            public TwoOptMove(int left, int right)
            {
                Left = left;
                Right = right;
            }

            public int Left { get; }
            public int Right { get; }
        }

        /// <summary>
        /// For each position, tries moving its item to just before or just after each neighbour's
        /// position, in both orientations when allowed, and applies the best improving target.
        /// Positions are updated as moves are made, so later items see the current route.
        /// </summary>
        private static bool OptimizeRelocate(
            SortProblem problem,
            int[][] candidates,
            Route route,
            int[] posOf,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = route.Order.Length;
            if (n < 4)
                return false;

            bool improved = false;

            for (int from = 0; from < n; from++)
            {
                if (IsTimeCheckIteration(from) && !HasTime(stopwatch, deadline))
                    break;

                int curve = route.Order[from];
                // Zero start means only strictly improving moves are chosen.
                double bestDelta = 0.0;
                int bestInsert = -1;
                bool bestFlip = route.Flips[from];

                int[] neighbors = candidates[curve];
                int candidateCount = LocalSearchCandidateCount(neighbors);

                for (int k = 0; k < candidateCount; k++)
                {
                    int neighbor = neighbors[k];
                    int insertBefore = posOf[neighbor];
                    TryRelocatePosition(problem, route, from, insertBefore, ref bestDelta, ref bestInsert, ref bestFlip);
                    // The slot after the neighbour lets the item follow it as well as precede it.
                    TryRelocatePosition(problem, route, from, insertBefore + 1, ref bestDelta, ref bestInsert, ref bestFlip);
                }

                if (bestInsert >= 0)
                {
                    ApplyRelocate(route, from, bestInsert, bestFlip, posOf);
                    route.Cost += bestDelta;
                    improved = true;
                }
            }

            return improved;
        }

        /// <summary>
        /// Queue-driven finisher. It pops an item and, when flipping is allowed, applies the best
        /// improving 2-opt from its position; otherwise, or when that fails, it applies the best
        /// relocation. The changed span and its neighbours go back on the queue. Work ends when the
        /// queue empties, after 5n pops, or at the deadline.
        /// </summary>
        private static bool OptimizeActiveQueueLocalSearch(
            SortProblem problem,
            int[][] candidates,
            Route route,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = route.Order.Length;
            if (n < 8)
                return false;

            // Its own position index, since earlier phases changed the route.
            int[] posOf = BuildPositions(route.Order);
            IntQueue active = new IntQueue(n);
            bool[] queued = new bool[n];
            SeedActiveQueue(problem, route, active, queued);

            bool improved = false;
            int pops = 0;
            int maxPops = Math.Max(n, n * ActiveQueueMaxPopsFactor);

            while (active.Count > 0 && pops++ < maxPops && HasTime(stopwatch, deadline))
            {
                int curve = active.Dequeue();
                queued[curve] = false;
                int pos = posOf[curve];
                int changedStart;
                int changedEnd;
                double delta;

                if (problem.AllowFlip && TryActiveTwoOpt(problem, candidates, route, posOf, pos, out changedStart, out changedEnd, out delta))
                {
                    route.Cost += delta;
                    improved = true;
                    MarkActiveRange(route, candidates, active, queued, changedStart, changedEnd);
                }
                else if (TryActiveRelocate(problem, candidates, route, posOf, pos, out changedStart, out changedEnd, out delta))
                {
                    route.Cost += delta;
                    improved = true;
                    MarkActiveRange(route, candidates, active, queued, changedStart, changedEnd);
                }
            }

            return improved;
        }

        /// <summary>
        /// Queues both items of the heaviest edges, min(n - 1, 384, max(32, n/6)) of them; for
        /// example, 200 edges for n = 1200. If fewer than min(n, 64) items are then queued, items
        /// at an even position stride are added until that count is reached.
        /// </summary>
        private static void SeedActiveQueue(SortProblem problem, Route route, IntQueue active, bool[] queued)
        {
            int n = route.Order.Length;
            CandidateDistance[] heavyEdges = new CandidateDistance[n - 1];
            for (int i = 0; i < n - 1; i++)
            {
                heavyEdges[i] = new CandidateDistance(i, problem.Distance(route.Order[i], route.Flips[i], route.Order[i + 1], route.Flips[i + 1]));
            }

            int toSeed = Math.Min(heavyEdges.Length, Math.Min(ActiveQueueMaxSeedCount, Math.Max(BranchBoundMaxIslandsPerPass, n / 6)));
            // Only the toSeed heaviest edges need to be ordered.
            SelectLargest(heavyEdges, heavyEdges.Length, toSeed);

            for (int i = 0; i < toSeed; i++)
            {
                int source = heavyEdges[i].Index;
                EnqueueActive(active, queued, route.Order[source]);
                EnqueueActive(active, queued, route.Order[source + 1]);
            }

            for (int pos = 0; pos < n && active.Count < Math.Min(n, 64); pos += Math.Max(1, n / 64))
            {
                EnqueueActive(active, queued, route.Order[pos]);
            }
        }

        /// <summary>
        /// Mirror of SelectSmallest: moves the keep largest to the front in descending order, ties
        /// going to the lower index.
        /// </summary>
        private static void SelectLargest(CandidateDistance[] values, int count, int keep)
        {
            if (keep <= 0 || count <= 1)
                return;

            keep = Math.Min(keep, count);
            for (int i = 0; i < keep; i++)
            {
                int best = i;
                CandidateDistance bestValue = values[i];
                for (int j = i + 1; j < count; j++)
                {
                    if (CandidateDistanceComparerDescending.Instance.Compare(values[j], bestValue) < 0)
                    {
                        best = j;
                        bestValue = values[j];
                    }
                }

                if (best != i)
                {
                    values[best] = values[i];
                    values[i] = bestValue;
                }
            }
        }

        /// <summary>
        /// Best-improvement 2-opt for one anchor over its neighbour row. The reported changed span
        /// is the reversed block widened by two positions on each side and clamped to the route.
        /// </summary>
        private static bool TryActiveTwoOpt(
            SortProblem problem,
            int[][] candidates,
            Route route,
            int[] positions,
            int pos,
            out int changedStart,
            out int changedEnd,
            out double appliedDelta)
        {
            changedStart = -1;
            changedEnd = -1;
            appliedDelta = 0.0;

            int n = route.Order.Length;
            // The last position has no outgoing edge to reconnect.
            if (pos < 0 || pos >= n - 1)
                return false;

            int anchor = route.Order[pos];
            int[] neighbors = candidates[anchor];
            int candidateCount = LocalSearchCandidateCount(neighbors);
            double bestDelta = 0.0;
            int bestLeft = -1;
            int bestRight = -1;

            for (int cand = 0; cand < candidateCount; cand++)
            {
                int candPos = positions[neighbors[cand]];
                if (!TryCreateTwoOptMove(n, pos, candPos, out TwoOptMove move))
                    continue;

                double delta = TwoOptDelta(problem, route, move.Left, move.Right);
                if (delta + ImproveEpsilon < bestDelta)
                {
                    bestDelta = delta;
                    bestLeft = move.Left;
                    bestRight = move.Right;
                }
            }

            if (bestLeft < 0)
                return false;

            ReverseRange(route, bestLeft + 1, bestRight);
            UpdatePositions(route, positions, bestLeft + 1, bestRight);
            changedStart = Math.Max(0, bestLeft - 2);
            changedEnd = Math.Min(n - 1, bestRight + 2);
            appliedDelta = bestDelta;
            return true;
        }

        /// <summary>
        /// Best relocation of the item at from among the slots next to its neighbours. The changed
        /// span covers from and the target slot, widened by two.
        /// </summary>
        private static bool TryActiveRelocate(
            SortProblem problem,
            int[][] candidates,
            Route route,
            int[] positions,
            int from,
            out int changedStart,
            out int changedEnd,
            out double appliedDelta)
        {
            changedStart = -1;
            changedEnd = -1;
            appliedDelta = 0.0;

            int n = route.Order.Length;
            if (from < 0 || from >= n)
                return false;

            int curve = route.Order[from];
            int[] neighbors = candidates[curve];
            int candidateCount = LocalSearchCandidateCount(neighbors);
            double bestDelta = 0.0;
            int bestInsert = -1;
            bool bestFlip = route.Flips[from];

            for (int k = 0; k < candidateCount; k++)
            {
                int candPos = positions[neighbors[k]];
                TryRelocatePosition(problem, route, from, candPos, ref bestDelta, ref bestInsert, ref bestFlip);
                TryRelocatePosition(problem, route, from, candPos + 1, ref bestDelta, ref bestInsert, ref bestFlip);
            }

            if (bestInsert < 0)
                return false;

            int oldStart = from;
            int oldEnd = bestInsert;
            ApplyRelocate(route, from, bestInsert, bestFlip, positions);
            // insertBefore counts slots in the route before the move, and the span is widened
            // enough to cover the shift.
            changedStart = Math.Max(0, Math.Min(oldStart, oldEnd) - 2);
            changedEnd = Math.Min(n - 1, Math.Max(oldStart, oldEnd) + 2);
            appliedDelta = bestDelta;
            return true;
        }

        /// <summary>
        /// Queues every item in start..end and the first eight neighbours of each.
        /// </summary>
        private static void MarkActiveRange(
            Route route,
            int[][] candidates,
            IntQueue active,
            bool[] queued,
            int start,
            int end)
        {
            for (int pos = start; pos <= end; pos++)
            {
                int curve = route.Order[pos];
                EnqueueActive(active, queued, curve);

                int[] neighbors = candidates[curve];
                int count = neighbors == null ? 0 : Math.Min(8, neighbors.Length);
                for (int i = 0; i < count; i++)
                {
                    EnqueueActive(active, queued, neighbors[i]);
                }
            }
        }

        /// <summary>
        /// Out-of-range and already queued items are ignored.
        /// </summary>
        private static void EnqueueActive(IntQueue active, bool[] queued, int curve)
        {
            if (curve < 0 || curve >= queued.Length || queued[curve])
                return;

            queued[curve] = true;
            active.Enqueue(curve);
        }

        /// <summary>
        /// Scores moving the item at from to slot insertBefore, counted in the current array, where
        /// n means the end. Slots from and from + 1 are skipped because they leave the route
        /// unchanged. Without flipping only the item's current orientation is scored.
        /// </summary>
        private static void TryRelocatePosition(
            SortProblem problem,
            Route route,
            int from,
            int insertBefore,
            ref double bestDelta,
            ref int bestInsert,
            ref bool bestFlip)
        {
            int n = route.Order.Length;
            if (insertBefore < 0 || insertBefore > n)
                return;

            if (insertBefore == from || insertBefore == from + 1)
                return;

            int flipStates = problem.AllowFlip ? 2 : 1;
            for (int flipState = 0; flipState < flipStates; flipState++)
            {
                bool flip = problem.AllowFlip ? flipState == 1 : route.Flips[from];
                double delta = RelocateDelta(problem, route, from, insertBefore, flip);
                if (delta + ImproveEpsilon < bestDelta)
                {
                    bestDelta = delta;
                    bestInsert = insertBefore;
                    bestFlip = flip;
                }
            }
        }

        /// <summary>
        /// Length change from moving one item. Removal replaces its two edges with a direct edge
        /// between its neighbours. Insertion replaces the edge at the target gap (insertNew) with
        /// two edges into and out of the item (insertOld). insertPos is the slot in the array
        /// without the item, mapped back to current indices for lookups. For example, n = 5, from =
        /// 1 and insertBefore = 4 give insertPos 3, placing the item between current positions 3
        /// and 4.
        /// </summary>
        private static double RelocateDelta(SortProblem problem, Route route, int from, int insertBefore, bool movedFlip)
        {
            int n = route.Order.Length;
            int curve = route.Order[from];
            bool fromFlip = route.Flips[from];

            double removeOld = 0.0;
            double removeNew = 0.0;

            if (from > 0)
            {
                removeOld += problem.Distance(route.Order[from - 1], route.Flips[from - 1], curve, fromFlip);
            }

            if (from < n - 1)
            {
                removeOld += problem.Distance(curve, fromFlip, route.Order[from + 1], route.Flips[from + 1]);
            }

            if (from > 0 && from < n - 1)
            {
                removeNew += problem.Distance(route.Order[from - 1], route.Flips[from - 1], route.Order[from + 1], route.Flips[from + 1]);
            }

            // Slots after from move down by one once the item is taken out.
            int insertPos = insertBefore > from ? insertBefore - 1 : insertBefore;

            double insertOld = 0.0;
            double insertNew = 0.0;

            if (insertPos > 0)
            {
                int previous = insertPos - 1;
                // Positions at or beyond from in the shortened array sit one further on in the
                // current array.
                int previousOriginal = previous >= from ? previous + 1 : previous;
                insertOld += problem.Distance(route.Order[previousOriginal], route.Flips[previousOriginal], curve, movedFlip);
            }

            if (insertPos < n - 1)
            {
                int nextOriginal = insertPos >= from ? insertPos + 1 : insertPos;
                insertOld += problem.Distance(curve, movedFlip, route.Order[nextOriginal], route.Flips[nextOriginal]);
            }

            if (insertPos > 0 && insertPos < n - 1)
            {
                int previous = insertPos - 1;
                int previousOriginal = previous >= from ? previous + 1 : previous;
                int nextOriginal = insertPos >= from ? insertPos + 1 : insertPos;
                insertNew += problem.Distance(route.Order[previousOriginal], route.Flips[previousOriginal], route.Order[nextOriginal], route.Flips[nextOriginal]);
            }

            return (removeNew - removeOld) + (insertOld - insertNew);
        }

        private static void ApplyRelocate(Route route, int from, int insertBefore, bool movedFlip)
        {
            ApplyRelocate(route, from, insertBefore, movedFlip, null);
        }

        /// <summary>
        /// Shifts the items between the two places by one and writes the item into its slot.
        /// Array.Copy handles overlapping ranges within one array as if it copied through a
        /// temporary buffer. When posOf is given, positions are refreshed over the whole shifted
        /// span.
        /// </summary>
        private static void ApplyRelocate(Route route, int from, int insertBefore, bool movedFlip, int[] posOf)
        {
            int curve = route.Order[from];

            // Removal shifts the target slot down by one.
            if (insertBefore > from)
                insertBefore--;

            int affectedEnd = insertBefore;
            if (from < insertBefore)
            {
                Array.Copy(route.Order, from + 1, route.Order, from, insertBefore - from);
                Array.Copy(route.Flips, from + 1, route.Flips, from, insertBefore - from);
            }
            else if (from > insertBefore)
            {
                Array.Copy(route.Order, insertBefore, route.Order, insertBefore + 1, from - insertBefore);
                Array.Copy(route.Flips, insertBefore, route.Flips, insertBefore + 1, from - insertBefore);
            }

            route.Order[insertBefore] = curve;
            route.Flips[insertBefore] = movedFlip;

            if (posOf != null)
            {
                UpdatePositions(route, posOf, Math.Min(from, affectedEnd), Math.Max(from, affectedEnd));
            }
        }

        /// <summary>
        /// Moves adjacent pairs. For each pair at from and from + 1, it tries slots next to the
        /// neighbours of either item, optionally running the pair backwards, and applies the best
        /// improving slot.
        /// </summary>
        private static bool OptimizeTwoBlockRelocate(
            SortProblem problem,
            int[][] candidates,
            Route route,
            int[] posOf,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = route.Order.Length;
            if (n < 6)
                return false;

            bool improved = false;

            // from stops at n - 2 so a full pair exists.
            for (int from = 0; from < n - 1; from++)
            {
                if (IsTimeCheckIteration(from) && !HasTime(stopwatch, deadline))
                    break;

                int firstCurve = route.Order[from];
                int secondCurve = route.Order[from + 1];

                double bestDelta = 0.0;
                int bestInsert = -1;
                bool bestReverse = false;

                TryTwoBlockRelocateCandidates(problem, candidates[firstCurve], posOf, route, from, ref bestDelta, ref bestInsert, ref bestReverse);
                TryTwoBlockRelocateCandidates(problem, candidates[secondCurve], posOf, route, from, ref bestDelta, ref bestInsert, ref bestReverse);

                if (bestInsert >= 0)
                {
                    ApplyTwoBlockRelocate(route, from, bestInsert, bestReverse, posOf);
                    route.Cost += bestDelta;
                    improved = true;
                }
            }

            return improved;
        }

        private static void TryTwoBlockRelocateCandidates(
            SortProblem problem,
            int[] candidates,
            int[] posOf,
            Route route,
            int from,
            ref double bestDelta,
            ref int bestInsert,
            ref bool bestReverse)
        {
            if (candidates == null)
                return;

            int candidateCount = LocalSearchCandidateCount(candidates);
            for (int k = 0; k < candidateCount; k++)
            {
                int neighbor = candidates[k];
                int insertBefore = posOf[neighbor];
                TryTwoBlockRelocatePosition(problem, route, from, insertBefore, ref bestDelta, ref bestInsert, ref bestReverse);
                TryTwoBlockRelocatePosition(problem, route, from, insertBefore + 1, ref bestDelta, ref bestInsert, ref bestReverse);
            }
        }

        /// <summary>
        /// Slots from, from + 1 and from + 2 are skipped: the outer two leave the route as it is
        /// and the middle one would split the pair. A reversed pair is scored only when flipping is
        /// allowed.
        /// </summary>
        private static void TryTwoBlockRelocatePosition(
            SortProblem problem,
            Route route,
            int from,
            int insertBefore,
            ref double bestDelta,
            ref int bestInsert,
            ref bool bestReverse)
        {
            int n = route.Order.Length;
            if (insertBefore < 0 || insertBefore > n)
                return;

            if (insertBefore >= from && insertBefore <= from + 2)
                return;

            double delta = TwoBlockRelocateDelta(problem, route, from, insertBefore, reverseBlock: false);
            if (delta + ImproveEpsilon < bestDelta)
            {
                bestDelta = delta;
                bestInsert = insertBefore;
                bestReverse = false;
            }

            if (!problem.AllowFlip)
                return;

            delta = TwoBlockRelocateDelta(problem, route, from, insertBefore, reverseBlock: true);
            if (delta + ImproveEpsilon < bestDelta)
            {
                bestDelta = delta;
                bestInsert = insertBefore;
                bestReverse = true;
            }
        }

        /// <summary>
        /// The same accounting as RelocateDelta for a block of two. When reversed, the second item
        /// leads and both run backwards. For example, n = 6, from = 1 and insertBefore = 5 give
        /// insertPos 3 in the four-item remainder, so the pair goes between current positions 4 and
        /// 5.
        /// </summary>
        private static double TwoBlockRelocateDelta(
            SortProblem problem,
            Route route,
            int from,
            int insertBefore,
            bool reverseBlock)
        {
            int n = route.Order.Length;
            // Last position of the two-item block.
            int to = from + 2 - 1;

            double removeOld = 0.0;
            double removeNew = 0.0;

            if (from > 0)
            {
                removeOld += problem.Distance(route.Order[from - 1], route.Flips[from - 1], route.Order[from], route.Flips[from]);
            }

            if (to < n - 1)
            {
                removeOld += problem.Distance(route.Order[to], route.Flips[to], route.Order[to + 1], route.Flips[to + 1]);
            }

            if (from > 0 && to < n - 1)
            {
                removeNew += problem.Distance(route.Order[from - 1], route.Flips[from - 1], route.Order[to + 1], route.Flips[to + 1]);
            }

            int insertPos = insertBefore > from ? insertBefore - 2 : insertBefore;
            int afterRemoveCount = n - 2;

            int firstCurve = reverseBlock ? route.Order[to] : route.Order[from];
            bool firstFlip = reverseBlock ? !route.Flips[to] : route.Flips[from];
            int lastCurve = reverseBlock ? route.Order[from] : route.Order[to];
            bool lastFlip = reverseBlock ? !route.Flips[from] : route.Flips[to];

            double insertOld = 0.0;
            double insertNew = 0.0;

            if (insertPos > 0)
            {
                int previous = OriginalIndexAfterBlockRemoval(insertPos - 1, from, 2);
                insertOld += problem.Distance(route.Order[previous], route.Flips[previous], firstCurve, firstFlip);
            }

            if (insertPos < afterRemoveCount)
            {
                int next = OriginalIndexAfterBlockRemoval(insertPos, from, 2);
                insertOld += problem.Distance(lastCurve, lastFlip, route.Order[next], route.Flips[next]);
            }

            if (insertPos > 0 && insertPos < afterRemoveCount)
            {
                int previous = OriginalIndexAfterBlockRemoval(insertPos - 1, from, 2);
                int next = OriginalIndexAfterBlockRemoval(insertPos, from, 2);
                insertNew += problem.Distance(route.Order[previous], route.Flips[previous], route.Order[next], route.Flips[next]);
            }

            return (removeNew - removeOld) + (insertOld - insertNew);
        }

        /// <summary>
        /// Maps an index in the array without the block back to the current array. For example, a
        /// block at 1 of length 2 maps 1 to 3 and leaves 0 as 0.
        /// </summary>
        private static int OriginalIndexAfterBlockRemoval(int position, int blockStart, int blockLength)
        {
            return position >= blockStart ? position + blockLength : position;
        }

        /// <summary>
        /// Shifts the items between the two places by two and writes the pair, swapped and with
        /// both orientations toggled when reversed. Positions are then refreshed over the whole
        /// moved span.
        /// </summary>
        private static void ApplyTwoBlockRelocate(
            Route route,
            int from,
            int insertBefore,
            bool reverseBlock,
            int[] posOf)
        {
            int firstCurve = route.Order[from];
            int secondCurve = route.Order[from + 1];
            bool firstFlip = route.Flips[from];
            bool secondFlip = route.Flips[from + 1];

            int writeCurve1 = reverseBlock ? secondCurve : firstCurve;
            int writeCurve2 = reverseBlock ? firstCurve : secondCurve;
            bool writeFlip1 = reverseBlock ? !secondFlip : firstFlip;
            bool writeFlip2 = reverseBlock ? !firstFlip : secondFlip;

            // Removing the block shifts the target slot down by two.
            if (insertBefore > from)
                insertBefore -= 2;

            int affectedEnd = insertBefore;

            if (from < insertBefore)
            {
                Array.Copy(route.Order, from + 2, route.Order, from, insertBefore - from);
                Array.Copy(route.Flips, from + 2, route.Flips, from, insertBefore - from);
            }
            else if (from > insertBefore)
            {
                Array.Copy(route.Order, insertBefore, route.Order, insertBefore + 2, from - insertBefore);
                Array.Copy(route.Flips, insertBefore, route.Flips, insertBefore + 2, from - insertBefore);
            }

            route.Order[insertBefore] = writeCurve1;
            route.Order[insertBefore + 1] = writeCurve2;
            route.Flips[insertBefore] = writeFlip1;
            route.Flips[insertBefore + 1] = writeFlip2;
            UpdatePositions(route, posOf, Math.Min(from, affectedEnd), Math.Max(from + 2 - 1, affectedEnd + 2 - 1));
        }

        /// <summary>
        /// Exchanges the item at i with a neighbour at a later position j, trying all four
        /// orientation pairs when flipping is allowed. The first neighbour whose best pair shortens
        /// the route is applied. Only the up to four edges touching i and j are costed.
        /// </summary>
        private static bool OptimizeSwap(
            SortProblem problem,
            int[][] candidates,
            Route route,
            int[] posOf,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = route.Order.Length;
            if (n < 4)
                return false;

            bool improved = false;

            // i stops at n - 2 because a partner must lie later.
            for (int i = 0; i < n - 1; i++)
            {
                if (IsTimeCheckIteration(i) && !HasTime(stopwatch, deadline))
                    break;

                int curve = route.Order[i];
                int[] neighbors = candidates[curve];
                int candidateCount = LocalSearchCandidateCount(neighbors);

                for (int k = 0; k < candidateCount; k++)
                {
                    int other = neighbors[k];
                    int j = posOf[other];
                    // Only later positions are tried, so each pair is considered once from its
                    // earlier end.
                    if (j <= i)
                        continue;

                    double oldCost = AffectedEdgeCost(problem, route, i, j, i, j, route.Flips[i], route.Flips[j], false);
                    double best = oldCost;
                    bool bestAFlip = route.Flips[i];
                    bool bestBFlip = route.Flips[j];

                    int flipStates = problem.AllowFlip ? 2 : 1;
                    for (int af = 0; af < flipStates; af++)
                    {
                        for (int bf = 0; bf < flipStates; bf++)
                        {
                            bool newAFlip = problem.AllowFlip ? af == 1 : route.Flips[i];
                            bool newBFlip = problem.AllowFlip ? bf == 1 : route.Flips[j];
                            double value = AffectedEdgeCost(problem, route, i, j, i, j, newAFlip, newBFlip, true);
                            if (value + ImproveEpsilon < best)
                            {
                                best = value;
                                bestAFlip = newAFlip;
                                bestBFlip = newBFlip;
                            }
                        }
                    }

                    if (best + ImproveEpsilon < oldCost)
                    {
                        Swap(route, i, j, bestAFlip, bestBFlip);
                        route.Cost += best - oldCost;
                        improved = true;
                        // Only the two exchanged items change position.
                        posOf[route.Order[i]] = i;
                        posOf[route.Order[j]] = j;
                        break;
                    }
                }
            }

            return improved;
        }

        /// <summary>
        /// Cuts the route at unusually long edges and re-solves each run of 4 to 10 items between
        /// cuts exactly, at most 32 runs per call. The solver keeps the same items within the same
        /// span of positions, so the cut indices stay valid after a run is rewritten.
        /// </summary>
        private static bool OptimizeSmallIslandsBranchBound(
            SortProblem problem,
            Route route,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = route.Order.Length;
            if (n < 4 || n > BranchBoundMaxRouteCount || !HasTime(stopwatch, deadline))
                return false;

            // Cut edges are found once from the route before any run is re-solved.
            int[] splitEdges = FindLongSplitEdges(problem, route);
            if (splitEdges.Length == 0)
                return false;

            bool improved = false;
            int visitedWindows = 0;
            int start = 0;

            for (int split = 0; split <= splitEdges.Length && HasTime(stopwatch, deadline); split++)
            {
                // Cut i is the edge between positions i and i + 1, so a run ends at i and the next
                // starts at i + 1; the last run ends at the route's end.
                int end = split < splitEdges.Length ? splitEdges[split] : route.Order.Length - 1;
                int length = end - start + 1;

                if (length >= BranchBoundMinIslandSize && length <= BranchBoundMaxIslandSize)
                {
                    if (TryOptimizeRangeBranchBound(problem, route, start, end, stopwatch, deadline))
                    {
                        improved = true;
                    }

                    visitedWindows++;
                    if (visitedWindows >= BranchBoundMaxIslandsPerPass)
                        break;
                }

                start = end + 1;
            }

            return improved;
        }

        /// <summary>
        /// Scores 8-item windows at a stride of 4 by how long their inner path is compared with
        /// their bounding diagonal. The 48 highest are kept and re-solved exactly, highest score
        /// first. A window overlapping an improved one, widened by one position, is skipped, since
        /// its stored score no longer matches the route.
        /// </summary>
        private static bool OptimizeCompactWindowsBranchBound(
            SortProblem problem,
            Route route,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            int n = route.Order.Length;
            if (n < CompactWindowSize || n > CompactWindowMaxRouteCount || !HasTime(stopwatch, deadline))
                return false;

            List<WindowScore> windows = new List<WindowScore>();
            for (int start = 0; start <= n - CompactWindowSize; start += Math.Max(1, CompactWindowSize / 2))
            {
                double score = CompactWindowScore(problem, route, start, start + CompactWindowSize - 1);
                // Windows scoring zero are dropped, and the negated test drops NaN scores as well.
                if (!(score > 0))
                    continue;

                AddWindowScore(windows, new WindowScore(start, score), CompactWindowMaxChecks);
            }

            if (windows.Count == 0)
                return false;

            // Highest score first, ties by lower start.
            windows.Sort(WindowScoreComparer.Instance);

            bool improved = false;
            bool[] usedWindows = new bool[n];

            foreach (WindowScore window in windows)
            {
                if (!HasTime(stopwatch, deadline))
                    break;

                int start = window.Start;
                int end = start + CompactWindowSize - 1;
                bool overlapsImprovedWindow = false;

                for (int pos = start; pos <= end; pos++)
                {
                    if (usedWindows[pos])
                    {
                        overlapsImprovedWindow = true;
                        break;
                    }
                }

                if (overlapsImprovedWindow)
                    continue;

                if (TryOptimizeRangeBranchBound(problem, route, start, end, stopwatch, deadline))
                {
                    improved = true;
                    // Marks the improved window and one position on each side, because its
                    // boundary edges changed as well.
                    for (int pos = Math.Max(0, start - 1); pos <= Math.Min(n - 1, end + 1); pos++)
                    {
                        usedWindows[pos] = true;
                    }
                }
            }

            return improved;
        }

        /// <summary>
        /// Path length through the window divided by the diagonal of its items' endpoint box. For
        /// example, a path of 40 inside a box with a diagonal of 10 scores 4, a sign of
        /// back-and-forth travel that reordering may shorten.
        /// </summary>
        private static double CompactWindowScore(SortProblem problem, Route route, int start, int end)
        {
            BoundingBox bounds = BoundingBox.Empty;
            for (int pos = start; pos <= end; pos++)
            {
                int curve = route.Order[pos];
                bounds.Union(problem.Start(curve));
                bounds.Union(problem.End(curve));
            }

            if (!bounds.IsValid)
                return 0.0;

            double path = 0.0;
            for (int pos = start; pos < end; pos++)
            {
                path += problem.Distance(route.Order[pos], route.Flips[pos], route.Order[pos + 1], route.Flips[pos + 1]);
            }

            // The tolerance stops coincident endpoints from giving a zero diagonal.
            double diag = Math.Max(bounds.Diagonal.Length, ImproveEpsilon);
            return path / diag;
        }

        /// <summary>
        /// Keeps the limit highest scores, replacing the lowest when a higher one arrives.
        /// </summary>
        private static void AddWindowScore(List<WindowScore> windows, WindowScore score, int limit)
        {
            if (windows.Count < limit)
            {
                windows.Add(score);
                return;
            }

            int weakest = 0;
            double weakestScore = windows[0].Score;
            for (int i = 1; i < windows.Count; i++)
            {
                if (windows[i].Score < weakestScore)
                {
                    weakest = i;
                    weakestScore = windows[i].Score;
                }
            }

            if (score.Score > weakestScore)
            {
                windows[weakest] = score;
            }
        }

        /// <summary>
        /// Marks edges longer than max(3 × median, mean + one standard deviation). For example, a
        /// median of 2, a mean of 3 and a deviation of 4 give a threshold of 7. For an even count
        /// the median is the upper middle value.
        /// </summary>
        private static int[] FindLongSplitEdges(SortProblem problem, Route route)
        {
            int n = route.Order.Length;
            if (n < 2)
                return Array.Empty<int>();

            double[] edgeLengths = new double[n - 1];
            double sum = 0.0;
            for (int i = 0; i < n - 1; i++)
            {
                double value = problem.Distance(route.Order[i], route.Flips[i], route.Order[i + 1], route.Flips[i + 1]);
                edgeLengths[i] = value;
                sum += value;
            }

            double[] sorted = (double[])edgeLengths.Clone();
            Array.Sort(sorted);
            double median = sorted[sorted.Length / 2];
            double mean = sum / edgeLengths.Length;
            double variance = 0.0;
            for (int i = 0; i < edgeLengths.Length; i++)
            {
                double d = edgeLengths[i] - mean;
                variance += d * d;
            }

            double stdDev = Math.Sqrt(variance / edgeLengths.Length);
            double threshold = Math.Max(median * 3.0, mean + stdDev);
            List<int> splits = new List<int>();
            for (int i = 0; i < edgeLengths.Length; i++)
            {
                if (edgeLengths[i] > threshold)
                {
                    splits.Add(i);
                }
            }

            return splits.ToArray();
        }

        /// <summary>
        /// Re-solves positions start..end with their outside neighbours fixed. The result is
        /// written back only when it beats the current cost of the same edges, including the two
        /// boundary edges.
        /// </summary>
        private static bool TryOptimizeRangeBranchBound(
            SortProblem problem,
            Route route,
            int start,
            int end,
            Stopwatch stopwatch,
            TimeSpan deadline)
        {
            IslandBranchBoundSolver solver = new IslandBranchBoundSolver(problem, route, start, end, BranchBoundMaxNodesPerIsland);
            if (!solver.TrySolve(stopwatch, deadline, out int[] order, out bool[] flips, out double cost))
                return false;

            // Measured over the same edges as the solver's cost, so the two are directly
            // comparable.
            double currentCost = RangeCost(problem, route, start, end);
            if (cost + ImproveEpsilon >= currentCost)
                return false;

            for (int i = 0; i < order.Length; i++)
            {
                route.Order[start + i] = order[i];
                route.Flips[start + i] = flips[i];
            }

            // Adds only the difference over the range, since edges outside it are unchanged.
            route.Cost += cost - currentCost;
            return true;
        }

        private readonly struct CandidateDistance
        {
            public CandidateDistance(int index, double distance)
            {
                Index = index;
                Distance = distance;
            }

            public int Index { get; }
            public double Distance { get; }
        }

        /// <summary>
        /// Ascending distance, ties by lower index.
        /// </summary>
        private sealed class CandidateDistanceComparer : IComparer<CandidateDistance>
        {
            public static readonly CandidateDistanceComparer Instance = new CandidateDistanceComparer();

            public int Compare(CandidateDistance x, CandidateDistance y)
            {
                int cmp = x.Distance.CompareTo(y.Distance);
                return cmp != 0 ? cmp : x.Index.CompareTo(y.Index);
            }
        }

        /// <summary>
        /// Descending distance, ties by lower index.
        /// </summary>
        private sealed class CandidateDistanceComparerDescending : IComparer<CandidateDistance>
        {
            public static readonly CandidateDistanceComparerDescending Instance = new CandidateDistanceComparerDescending();

            public int Compare(CandidateDistance x, CandidateDistance y)
            {
                int cmp = y.Distance.CompareTo(x.Distance);
                return cmp != 0 ? cmp : x.Index.CompareTo(y.Index);
            }
        }

        private readonly struct WindowScore
        {
            public WindowScore(int start, double score)
            {
                Start = start;
                Score = score;
            }

            public int Start { get; }
            public double Score { get; }
        }

        /// <summary>
        /// Highest score first, ties by lower start.
        /// </summary>
        private sealed class WindowScoreComparer : IComparer<WindowScore>
        {
            public static readonly WindowScoreComparer Instance = new WindowScoreComparer();

            public int Compare(WindowScore x, WindowScore y)
            {
                int cmp = y.Score.CompareTo(x.Score);
                return cmp != 0 ? cmp : x.Start.CompareTo(y.Start);
            }
        }

        private readonly struct BranchChoice
        {
            public BranchChoice(int localIndex, bool flip, double stepCost)
            {
                LocalIndex = localIndex;
                Flip = flip;
                StepCost = stepCost;
            }

            public int LocalIndex { get; }
            public bool Flip { get; }
            public double StepCost { get; }
        }

        /// <summary>
        /// Cheapest step first, then lower index, then the unflipped orientation.
        /// </summary>
        private sealed class BranchChoiceComparer : IComparer<BranchChoice>
        {
            public static readonly BranchChoiceComparer Instance = new BranchChoiceComparer();

            public int Compare(BranchChoice x, BranchChoice y)
            {
                int cmp = x.StepCost.CompareTo(y.StepCost);
                if (cmp != 0)
                    return cmp;

                cmp = x.LocalIndex.CompareTo(y.LocalIndex);
                return cmp != 0 ? cmp : x.Flip.CompareTo(y.Flip);
            }
        }

        /// <summary>
        /// Exact search over the orders and orientations of a short run, with its left and right
        /// neighbours fixed. The incumbent starts as the run's current arrangement and cost, so
        /// only strictly cheaper arrangements replace it. The search stops after maxNodes calls or
        /// at the deadline and keeps the best found so far.
        /// </summary>
        private sealed class IslandBranchBoundSolver
        {
            private readonly SortProblem _problem;
            private readonly int[] _items;
            private readonly bool[] _initialFlips;
            private readonly bool _hasLeft;
            private readonly int _leftCurve;
            private readonly bool _leftFlip;
            private readonly bool _hasRight;
            private readonly int _rightCurve;
            private readonly bool _rightFlip;
            private readonly bool[] _used;
            private readonly int[] _currentOrder;
            private readonly bool[] _currentFlips;
            private readonly int[] _bestOrder;
            private readonly bool[] _bestFlips;
            private readonly int _maxNodes;
            private int _visitedNodes;
            private double _bestCost;

            public IslandBranchBoundSolver(SortProblem problem, Route route, int start, int end, int maxNodes)
            {
                _problem = problem;
                _items = new int[end - start + 1];
                _initialFlips = new bool[_items.Length];
                for (int i = 0; i < _items.Length; i++)
                {
                    _items[i] = route.Order[start + i];
                    _initialFlips[i] = route.Flips[start + i];
                }

                // Absent neighbours contribute no entry or exit edge.
                _hasLeft = start > 0;
                _leftCurve = _hasLeft ? route.Order[start - 1] : -1;
                _leftFlip = _hasLeft && route.Flips[start - 1];
                _hasRight = end < route.Order.Length - 1;
                _rightCurve = _hasRight ? route.Order[end + 1] : -1;
                _rightFlip = _hasRight && route.Flips[end + 1];
                _used = new bool[_items.Length];
                _currentOrder = new int[_items.Length];
                _currentFlips = new bool[_items.Length];
                _bestOrder = new int[_items.Length];
                _bestFlips = new bool[_items.Length];
                _maxNodes = maxNodes;
                // The current arrangement is the starting incumbent, so an interrupted search
                // still returns a valid arrangement.
                _bestCost = InitialCost();
                Array.Copy(_items, _bestOrder, _items.Length);
                Array.Copy(_initialFlips, _bestFlips, _initialFlips.Length);
            }

            public bool TrySolve(Stopwatch stopwatch, TimeSpan deadline, out int[] order, out bool[] flips, out double cost)
            {
                // Search reads previousCurve only once depth is above zero, so -1 is never used as
                // an index.
                Search(0, -1, false, 0.0, stopwatch, deadline);
                order = (int[])_bestOrder.Clone();
                flips = (bool[])_bestFlips.Clone();
                cost = _bestCost;
                return _visitedNodes > 0;
            }

            /// <summary>
            /// Depth-first extension of the current prefix. It prunes when the lower bound reaches
            /// the incumbent and records full arrangements with their exit edge. Remaining items
            /// are tried cheapest step first, so good solutions tighten the bound early.
            /// </summary>
            private void Search(int depth, int previousCurve, bool previousFlip, double currentCost, Stopwatch stopwatch, TimeSpan deadline)
            {
                // Every call counts against the node budget, including pruned ones.
                if (_visitedNodes++ >= _maxNodes || !HasTime(stopwatch, deadline))
                    return;

                double bound = LowerBound(depth, previousCurve, previousFlip, currentCost);
                if (bound + ImproveEpsilon >= _bestCost)
                    return;

                if (depth == _items.Length)
                {
                    double totalCost = currentCost;
                    if (_hasRight)
                    {
                        totalCost += _problem.Distance(previousCurve, previousFlip, _rightCurve, _rightFlip);
                    }

                    if (totalCost + ImproveEpsilon < _bestCost)
                    {
                        _bestCost = totalCost;
                        Array.Copy(_currentOrder, _bestOrder, _currentOrder.Length);
                        Array.Copy(_currentFlips, _bestFlips, _currentFlips.Length);
                    }

                    return;
                }

                BranchChoice[] choices = BuildChoices(depth, previousCurve, previousFlip);
                for (int i = 0; i < choices.Length; i++)
                {
                    BranchChoice choice = choices[i];
                    int curve = _items[choice.LocalIndex];
                    double nextCost = currentCost + choice.StepCost;
                    // A branch whose prefix already reaches the incumbent cannot improve on it.
                    if (nextCost + ImproveEpsilon >= _bestCost)
                        continue;

                    _used[choice.LocalIndex] = true;
                    _currentOrder[depth] = curve;
                    _currentFlips[depth] = choice.Flip;
                    Search(depth + 1, curve, choice.Flip, nextCost, stopwatch, deadline);
                    // Clears the mark so sibling branches can use the item.
                    _used[choice.LocalIndex] = false;
                }
            }

            /// <summary>
            /// Lists every remaining item in each allowed orientation with its entry cost, sorted
            /// cheapest first.
            /// </summary>
            private BranchChoice[] BuildChoices(int depth, int previousCurve, bool previousFlip)
            {
                int flipStates = _problem.AllowFlip ? 2 : 1;
                BranchChoice[] choices = new BranchChoice[RemainingCount() * flipStates];
                int count = 0;

                for (int localIndex = 0; localIndex < _items.Length; localIndex++)
                {
                    if (_used[localIndex])
                        continue;

                    for (int flipState = 0; flipState < flipStates; flipState++)
                    {
                        bool flip = _problem.AllowFlip && flipState == 1;
                        double stepCost = EntryCost(depth, previousCurve, previousFlip, _items[localIndex], flip);
                        choices[count++] = new BranchChoice(localIndex, flip, stepCost);
                    }
                }

                if (count != choices.Length)
                {
                    Array.Resize(ref choices, count);
                }

                Array.Sort(choices, BranchChoiceComparer.Instance);
                return choices;
            }

            /// <summary>
            /// Current cost plus the cheapest next step among remaining items, plus the cheapest
            /// exit edge to the right neighbour. Both edges must occur and gaps are never negative,
            /// so the bound never exceeds any completion. With nothing left it is the exact closing
            /// cost.
            /// </summary>
            private double LowerBound(int depth, int previousCurve, bool previousFlip, double currentCost)
            {
                int remaining = RemainingCount();
                if (remaining == 0)
                {
                    return currentCost + (_hasRight ? _problem.Distance(previousCurve, previousFlip, _rightCurve, _rightFlip) : 0.0);
                }

                double bound = currentCost;
                double minimumEntry = double.PositiveInfinity;
                double minimumExit = double.PositiveInfinity;
                int flipStates = _problem.AllowFlip ? 2 : 1;

                for (int localIndex = 0; localIndex < _items.Length; localIndex++)
                {
                    if (_used[localIndex])
                        continue;

                    for (int flipState = 0; flipState < flipStates; flipState++)
                    {
                        bool flip = _problem.AllowFlip && flipState == 1;
                        double entry = EntryCost(depth, previousCurve, previousFlip, _items[localIndex], flip);
                        if (entry < minimumEntry) minimumEntry = entry;

                        if (_hasRight)
                        {
                            double exit = _problem.Distance(_items[localIndex], flip, _rightCurve, _rightFlip);
                            if (exit < minimumExit) minimumExit = exit;
                        }
                    }
                }

                if (!double.IsPositiveInfinity(minimumEntry))
                {
                    bound += minimumEntry;
                }

                if (_hasRight && !double.IsPositiveInfinity(minimumExit))
                {
                    bound += minimumExit;
                }

                return bound;
            }

            /// <summary>
            /// The first item's entry edge comes from the left neighbour, or costs nothing at the
            /// route start.
            /// </summary>
            private double EntryCost(int depth, int previousCurve, bool previousFlip, int curve, bool flip)
            {
                if (depth > 0)
                {
                    return _problem.Distance(previousCurve, previousFlip, curve, flip);
                }

                return _hasLeft ? _problem.Distance(_leftCurve, _leftFlip, curve, flip) : 0.0;
            }

            /// <summary>
            /// Linear count of unused items; runs hold at most 10.
            /// </summary>
            private int RemainingCount()
            {
                int count = 0;
                for (int i = 0; i < _used.Length; i++)
                {
                    if (!_used[i]) count++;
                }

                return count;
            }

            /// <summary>
            /// Cost of the run as it stands, with its boundary edges.
            /// </summary>
            private double InitialCost()
            {
                double cost = 0.0;
                if (_hasLeft)
                {
                    cost += _problem.Distance(_leftCurve, _leftFlip, _items[0], _initialFlips[0]);
                }

                for (int i = 0; i < _items.Length - 1; i++)
                {
                    cost += _problem.Distance(_items[i], _initialFlips[i], _items[i + 1], _initialFlips[i + 1]);
                }

                if (_hasRight)
                {
                    int last = _items.Length - 1;
                    cost += _problem.Distance(_items[last], _initialFlips[last], _rightCurve, _rightFlip);
                }

                return cost;
            }
        }

        /// <summary>
        /// Cost of the edges inside start..end plus the edges joining it to its outside neighbours.
        /// </summary>
        private static double RangeCost(SortProblem problem, Route route, int start, int end)
        {
            double cost = 0.0;
            if (start > 0)
            {
                cost += problem.Distance(route.Order[start - 1], route.Flips[start - 1], route.Order[start], route.Flips[start]);
            }

            for (int i = start; i < end; i++)
            {
                cost += problem.Distance(route.Order[i], route.Flips[i], route.Order[i + 1], route.Flips[i + 1]);
            }

            if (end < route.Order.Length - 1)
            {
                cost += problem.Distance(route.Order[end], route.Flips[end], route.Order[end + 1], route.Flips[end + 1]);
            }

            return cost;
        }

        /// <summary>
        /// Sums the edges touching positions a and b. They are read either as the route stands, or
        /// with the items at swapA and swapB exchanged and given the new orientations. Edge indices
        /// are deduplicated, so adjacent positions count their shared edge once; for example, a = 3
        /// and b = 4 give edges 2, 3 and 4.
        /// </summary>
        private static double AffectedEdgeCost(
            SortProblem problem,
            Route route,
            int a,
            int b,
            int swapA,
            int swapB,
            bool newAFlip,
            bool newBFlip,
            bool swapped)
        {
            int n = route.Order.Length;
            int[] edgeIndices = new int[4];
            int count = 0;

            AddEdgeIndex(edgeIndices, ref count, a - 1, n);
            AddEdgeIndex(edgeIndices, ref count, a, n);
            AddEdgeIndex(edgeIndices, ref count, b - 1, n);
            AddEdgeIndex(edgeIndices, ref count, b, n);

            double cost = 0.0;
            for (int i = 0; i < count; i++)
            {
                int p1 = edgeIndices[i];
                GetNodeAt(route, p1, swapA, swapB, newAFlip, newBFlip, swapped, out int c1, out bool f1);
                GetNodeAt(route, p1 + 1, swapA, swapB, newAFlip, newBFlip, swapped, out int c2, out bool f2);
                cost += problem.Distance(c1, f1, c2, f2);
            }

            return cost;
        }

        /// <summary>
        /// Edge i joins positions i and i + 1; indices outside 0..n-2 and repeats are skipped.
        /// </summary>
        private static void AddEdgeIndex(int[] indices, ref int count, int edgeIndex, int n)
        {
            if (edgeIndex < 0 || edgeIndex >= n - 1)
                return;

            for (int i = 0; i < count; i++)
            {
                if (indices[i] == edgeIndex)
                    return;
            }

            indices[count++] = edgeIndex;
        }

        /// <summary>
        /// Reads position pos as it would look after the swap: each swapped slot holds the other
        /// item with its new orientation.
        /// </summary>
        private static void GetNodeAt(
            Route route,
            int pos,
            int swapA,
            int swapB,
            bool newAFlip,
            bool newBFlip,
            bool swapped,
            out int curve,
            out bool flip)
        {
            if (!swapped)
            {
                curve = route.Order[pos];
                flip = route.Flips[pos];
                return;
            }

            if (pos == swapA)
            {
                curve = route.Order[swapB];
                flip = newBFlip;
                return;
            }

            if (pos == swapB)
            {
                curve = route.Order[swapA];
                flip = newAFlip;
                return;
            }

            curve = route.Order[pos];
            flip = route.Flips[pos];
        }

        /// <summary>
        /// Each flag travels with its item: the item from i lands at j with iFlipAfterSwap, and the
        /// item from j lands at i with jFlipAfterSwap.
        /// </summary>
        private static void Swap(Route route, int i, int j, bool iFlipAfterSwap, bool jFlipAfterSwap)
        {
            int curve = route.Order[i];
            route.Order[i] = route.Order[j];
            route.Order[j] = curve;

            route.Flips[i] = jFlipAfterSwap;
            route.Flips[j] = iFlipAfterSwap;
        }

        /// <summary>
        /// Sum of the edges into and out of one position; one edge at the route ends.
        /// </summary>
        private static double LocalNodeCost(SortProblem problem, Route route, int pos)
        {
            double cost = 0.0;
            if (pos > 0)
            {
                cost += problem.Distance(route.Order[pos - 1], route.Flips[pos - 1], route.Order[pos], route.Flips[pos]);
            }

            if (pos < route.Order.Length - 1)
            {
                cost += problem.Distance(route.Order[pos], route.Flips[pos], route.Order[pos + 1], route.Flips[pos + 1]);
            }

            return cost;
        }

        /// <summary>
        /// Reverses positions start..end in place and toggles every orientation in the block,
        /// including the middle item of an odd-length block. The block is then run backwards and
        /// its inner edge lengths stay the same.
        /// </summary>
        private static void ReverseRange(Route route, int start, int end)
        {
            while (start < end)
            {
                int curve = route.Order[start];
                route.Order[start] = route.Order[end];
                route.Order[end] = curve;

                bool flip = route.Flips[start];
                route.Flips[start] = !route.Flips[end];
                route.Flips[end] = !flip;

                start++;
                end--;
            }

            if (start == end)
            {
                route.Flips[start] = !route.Flips[start];
            }
        }

        /// <summary>
        /// Perturbs the route with n/18 + 2 random moves clamped to 2..6; for example, 50 items get
        /// 4 and 200 items get 6. With flipping, each move reverses a random block and in one case
        /// out of four toggles one item's orientation. Without flipping, the item at left moves to
        /// before position right. Cost is adjusted by each move's delta.
        /// </summary>
        private static void ApplyKick(SortProblem problem, Route route, DeterministicRandom rng)
        {
            int n = route.Order.Length;
            int kicks = Math.Max(2, Math.Min(6, (n / 18) + 2));

            for (int i = 0; i < kicks; i++)
            {
                // left falls in 0..n-2 and right in left+1..n-1.
                int left = rng.Next(n - 1);
                int right = left + 1 + rng.Next(n - left - 1);

                if (problem.AllowFlip)
                {
                    // The delta is read before the reversal, while the boundary edges are still
                    // the old ones.
                    double delta = ReverseRangeDelta(problem, route, left, right);
                    ReverseRange(route, left, right);
                    route.Cost += delta;
                }
                else
                {
                    // Adjacent positions leave the route unchanged, so the delta is zero.
                    double delta = right == left + 1
                        ? 0.0
                        : RelocateDelta(problem, route, left, right, route.Flips[left]);
                    ApplyForwardOnlyKick(route, left, right);
                    route.Cost += delta;
                }

                if (problem.AllowFlip && rng.Next(4) == 0)
                {
                    int pos = rng.Next(n);
                    double before = LocalNodeCost(problem, route, pos);
                    route.Flips[pos] = !route.Flips[pos];
                    double after = LocalNodeCost(problem, route, pos);
                    route.Cost += after - before;
                }
            }
        }

        /// <summary>
        /// Only the edges at the block's two boundaries change under ReverseRange.
        /// </summary>
        private static double ReverseRangeDelta(SortProblem problem, Route route, int start, int end)
        {
            int n = route.Order.Length;
            double before = 0.0;
            double after = 0.0;

            if (start > 0)
            {
                before += problem.Distance(route.Order[start - 1], route.Flips[start - 1], route.Order[start], route.Flips[start]);
                after += problem.Distance(route.Order[start - 1], route.Flips[start - 1], route.Order[end], !route.Flips[end]);
            }

            if (end < n - 1)
            {
                before += problem.Distance(route.Order[end], route.Flips[end], route.Order[end + 1], route.Flips[end + 1]);
                after += problem.Distance(route.Order[start], !route.Flips[start], route.Order[end + 1], route.Flips[end + 1]);
            }

            return after - before;
        }

        /// <summary>
        /// The same shift as ApplyRelocate, keeping the item's orientation and updating no position
        /// index.
        /// </summary>
        private static void ApplyForwardOnlyKick(Route route, int from, int insertBefore)
        {
            if (insertBefore == from || insertBefore == from + 1)
                return;

            int curve = route.Order[from];
            bool flip = route.Flips[from];

            if (insertBefore > from)
                insertBefore--;

            if (from < insertBefore)
            {
                Array.Copy(route.Order, from + 1, route.Order, from, insertBefore - from);
                Array.Copy(route.Flips, from + 1, route.Flips, from, insertBefore - from);
            }
            else if (from > insertBefore)
            {
                Array.Copy(route.Order, insertBefore, route.Order, insertBefore + 1, from - insertBefore);
                Array.Copy(route.Flips, insertBefore, route.Flips, insertBefore + 1, from - insertBefore);
            }

            route.Order[insertBefore] = curve;
            route.Flips[insertBefore] = flip;
        }

        /// <summary>
        /// Inverse of the order; for example, [2, 0, 1] gives [1, 2, 0].
        /// </summary>
        private static int[] BuildPositions(int[] order)
        {
            int[] pos = new int[order.Length];
            for (int i = 0; i < order.Length; i++)
            {
                pos[order[i]] = i;
            }

            return pos;
        }

        private static void UpdatePositions(Route route, int[] positions, int start, int end)
        {
            for (int pos = start; pos <= end; pos++)
            {
                positions[route.Order[pos]] = pos;
            }
        }

        /// <summary>
        /// A zero deadline means no limit.
        /// </summary>
        private static bool HasTime(Stopwatch stopwatch, TimeSpan deadline)
        {
            return deadline == TimeSpan.Zero || stopwatch.Elapsed < deadline;
        }

        /// <summary>
        /// True on iterations 0, 64, 128 and so on, so loops read the clock once every 64 steps.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool IsTimeCheckIteration(int iteration)
        {
            return (iteration & TimeCheckIntervalMask) == 0;
        }

        /// <summary>
        /// At most the first 20 entries of a row; a null row gives 0.
        /// </summary>
        private static int LocalSearchCandidateCount(int[] candidates)
        {
            return candidates == null ? 0 : Math.Min(candidates.Length, LocalSearchCandidateLimit);
        }

        /// <summary>
        /// Reads the route through its output settings. Output slot pos maps to a route position by
        /// rotation and possible reversal, and the segment for that item is flipped when its output
        /// orientation says so.
        /// </summary>
        private static CurveSorter.PathSegment[] ToPathSegments(List<Curve> curves, Route route)
        {
            CurveSorter.PathSegment[] result = new CurveSorter.PathSegment[route.Order.Length];

            for (int pos = 0; pos < route.Order.Length; pos++)
            {
                int outputIndex = OutputIndex(route, pos);
                int originalIndex = route.Order[outputIndex];
                CurveSorter.PathSegment segment = new CurveSorter.PathSegment(curves[originalIndex], originalIndex);
                if (OutputFlip(route, outputIndex))
                {
                    segment.Flip();
                }

                result[pos] = segment;
            }

            return result;
        }

        /// <summary>
        /// Same mapping as ToPathSegments, producing index and orientation pairs.
        /// </summary>
        private static SortResultSegment[] ToResultSegments(Route route)
        {
            SortResultSegment[] result = new SortResultSegment[route.Order.Length];

            for (int pos = 0; pos < route.Order.Length; pos++)
            {
                int outputIndex = OutputIndex(route, pos);
                result[pos] = new SortResultSegment(route.Order[outputIndex], OutputFlip(route, outputIndex));
            }

            return result;
        }

        internal readonly struct SortResultSegment
        {
            public SortResultSegment(int originalIndex, bool isFlipped)
            {
                OriginalIndex = originalIndex;
                IsFlipped = isFlipped;
            }

            public int OriginalIndex { get; }
            public bool IsFlipped { get; }
        }

        /// <summary>
        /// Sets up output so item 0 comes first. The route is read as a cycle from item 0's
        /// position, forwards or backwards, whichever costs less. The output therefore adds the
        /// edge from the route's last item to its first and drops the edge entering item 0. Reading
        /// backwards inverts orientations when flipping is allowed, so items run the other way.
        /// </summary>
        private static void PrepareOutputOrder(SortProblem problem, Route route)
        {
            int startIndex = FindOutputStartIndex(route);
            route.OutputStartIndex = startIndex;
            route.OutputReverse = false;
            route.OutputInvertFlips = false;

            // With two or fewer items only the forward reading is used.
            if (route.Order.Length <= 2)
                return;

            double forwardCost = OutputTravelCost(problem, route, startIndex, false);
            double reverseCost = OutputTravelCost(problem, route, startIndex, true);
            if (reverseCost + ImproveEpsilon < forwardCost)
            {
                route.OutputReverse = true;
                route.OutputInvertFlips = problem.AllowFlip;
            }
        }

        /// <summary>
        /// Output cost of the route after rotating to item 0, taking the cheaper direction; used
        /// for ranking in anchored mode.
        /// </summary>
        private static double AnchoredOutputCost(SortProblem problem, Route route)
        {
            if (route.Order.Length <= 1)
                return 0.0;

            int startIndex = FindOutputStartIndex(route);
            double forwardCost = OutputTravelCost(problem, route, startIndex, false);
            if (route.Order.Length <= 2)
                return forwardCost;

            double reverseCost = OutputTravelCost(problem, route, startIndex, true);
            return Math.Min(forwardCost, reverseCost);
        }

        /// <summary>
        /// Anchored mode ranks routes by what will actually be output, not by their stored cost.
        /// </summary>
        private static double ScoreRouteForSelection(SortProblem problem, Route route, bool preserveFirstCurve)
        {
            return preserveFirstCurve ? AnchoredOutputCost(problem, route) : route.Cost;
        }

        /// <summary>
        /// Position of item 0, or 0 if it is not found.
        /// </summary>
        private static int FindOutputStartIndex(Route route)
        {
            for (int i = 0; i < route.Order.Length; i++)
            {
                if (route.Order[i] == 0)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Sum of the gaps along the rotated reading. Orientations are inverted when reading
        /// backwards with flipping allowed.
        /// </summary>
        private static double OutputTravelCost(SortProblem problem, Route route, int start, bool reverse)
        {
            double cost = 0.0;
            for (int pos = 0; pos < route.Order.Length - 1; pos++)
            {
                int outputLeft = OutputIndex(route.Order.Length, start, reverse, pos);
                int outputRight = OutputIndex(route.Order.Length, start, reverse, pos + 1);
                bool leftFlip = reverse && problem.AllowFlip ? !route.Flips[outputLeft] : route.Flips[outputLeft];
                bool rightFlip = reverse && problem.AllowFlip ? !route.Flips[outputRight] : route.Flips[outputRight];

                cost += problem.Distance(
                    route.Order[outputLeft],
                    leftFlip,
                    route.Order[outputRight],
                    rightFlip);
            }

            return cost;
        }

        private static int OutputIndex(Route route, int outputIndex)
        {
            return OutputIndex(route.Order.Length, route.OutputStartIndex, route.OutputReverse, outputIndex);
        }

        /// <summary>
        /// Maps output slot i to a route position: forwards (start + i) mod count, backwards (start
        /// - i) mod count, with negative values lifted first. For example, count 5 and start 2 give
        /// 2, 3, 4, 0, 1 forwards and 2, 1, 0, 4, 3 backwards.
        /// </summary>
        private static int OutputIndex(int count, int start, bool reverse, int outputIndex)
        {
            if (!reverse)
            {
                return start == 0 ? outputIndex : (start + outputIndex) % count;
            }

            int raw = start - outputIndex;
            if (raw < 0)
                raw += count * ((-raw / count) + 1);

            return raw % count;
        }

        private static bool OutputFlip(Route route, int routeIndex)
        {
            return OutputFlip(route, routeIndex, route.OutputReverse);
        }

        /// <summary>
        /// Inverts the stored orientation only for a backward reading with inversion enabled.
        /// </summary>
        private static bool OutputFlip(Route route, int routeIndex, bool reverse)
        {
            return reverse && route.OutputInvertFlips ? !route.Flips[routeIndex] : route.Flips[routeIndex];
        }

        private static double CalculateCost(SortProblem problem, Route route)
        {
            return CalculateCost(problem, route.Order, route.Flips);
        }

        /// <summary>
        /// Open-path length: the sum over consecutive pairs, with no closing edge.
        /// </summary>
        private static double CalculateCost(SortProblem problem, IList<int> order, IList<bool> flips)
        {
            double cost = 0.0;
            for (int i = 0; i < order.Count - 1; i++)
            {
                cost += problem.Distance(order[i], flips[i], order[i + 1], flips[i + 1]);
            }

            return cost;
        }

        /// <summary>
        /// Calls to this method are compiled only when DEBUG is defined. It recomputes the cost
        /// from scratch and derives a tolerance of max(1e-6, |cost| × 1e-9).
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void ValidateCost(SortProblem problem, Route route)
        {
            double expected = CalculateCost(problem, route);
            double delta = Math.Max(1e-6, Math.Abs(expected) * ImproveEpsilon);
        }

        /// <summary>
        /// Flattens (mask, last, state) as ((mask × n) + last) × stateCount + state. For example, n
        /// = 12, two states, mask 5, last 2 and state 1 give (60 + 2) × 2 + 1 = 125.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int ExactIndex(int mask, int last, int state, int n, int stateCount)
        {
            return ((mask * n) + last) * stateCount + state;
        }

        /// <summary>
        /// Position of a single set bit, found by counting right shifts; for example, 8 gives 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int BitToIndex(int bit)
        {
            int index = 0;
            while ((bit >>= 1) != 0) index++;
            return index;
        }

        /// <summary>
        /// Reusable per-worker buffers for row building. Seen holds the stamp of the row that last
        /// saw each item, so a new row only increments the stamp instead of clearing. When the
        /// stamp reaches int.MaxValue the array is cleared and stamps restart at 1, which never
        /// matches the initial zeros.
        /// </summary>
        private sealed class CandidateBuildScratch
        {
            public CandidateBuildScratch(int curveCount, int bufferSize)
            {
                Seen = new int[curveCount];
                Buffer = new CandidateDistance[bufferSize];
                QuadrantCandidates = new CandidateDistance[QuadrantSlotsPerCurve];
            }

            public int[] Seen { get; }
            public CandidateDistance[] Buffer { get; }
            public CandidateDistance[] QuadrantCandidates { get; }

            public int NextStamp()
            {
                Stamp++;
                if (Stamp == int.MaxValue)
                {
                    Array.Clear(Seen, 0, Seen.Length);
                    Stamp = 1;
                }

                return Stamp;
            }

            private int Stamp { get; set; }
        }

        /// <summary>
        /// Uniform XY grid over endpoints in compressed form. The endpoint ids of cell c sit in
        /// _endpointIds from _cellStarts[c] up to _cellStarts[c + 1], filled by a counting sort. Z
        /// is ignored when bucketing.
        /// </summary>
        private sealed class EndpointGrid
        {
            private readonly int[] _cellStarts;
            private readonly int[] _endpointIds;
            private readonly double _minX;
            private readonly double _minY;
            private readonly double _cellSize;
            private readonly int _gridWidth;
            private readonly int _gridHeight;

            public EndpointGrid(Point3d[] endpoints, BoundingBox bounds, int targetCount)
            {
                if (bounds.IsValid)
                {
                    _minX = bounds.Min.X;
                    _minY = bounds.Min.Y;
                    double width = Math.Max(bounds.Max.X - bounds.Min.X, ImproveEpsilon);
                    double height = Math.Max(bounds.Max.Y - bounds.Min.Y, ImproveEpsilon);
                    double area = width * height;
                    // Cell size aims for 0.75 × k endpoints per cell. For example, a 100 × 100 box
                    // with 2000 endpoints and k = 20 gives 15 per cell, about 133 cells, a cell
                    // area of 75, a side of about 8.66, a 12 × 12 grid and a ring limit of 12.
                    double desiredEndpointsPerCell = Math.Max(1.0, targetCount * 0.75);
                    double cellArea = area / Math.Max(1.0, endpoints.Length / desiredEndpointsPerCell);
                    _cellSize = Math.Sqrt(Math.Max(cellArea, 1e-12));
                    // Ring limit: enough rings to cross the longer side, clamped to 8..96.
                    MaxSearchRing = Math.Max(8, Math.Min(96, (int)Math.Ceiling(Math.Max(width, height) / _cellSize)));
                    _gridWidth = Math.Max(1, (int)Math.Floor(width / _cellSize) + 1);
                    _gridHeight = Math.Max(1, (int)Math.Floor(height / _cellSize) + 1);
                }
                else
                {
                    _minX = 0.0;
                    _minY = 0.0;
                    _cellSize = 1.0;
                    _gridWidth = 1;
                    _gridHeight = 1;
                    MaxSearchRing = 8;
                }

                // A checked product throws on overflow instead of wrapping to a wrong cell count.
                int totalCells = checked(_gridWidth * _gridHeight);
                int[] endpointCellIds = new int[endpoints.Length];
                int[] counts = new int[totalCells];
                for (int i = 0; i < endpoints.Length; i++)
                {
                    GetCell(endpoints[i], out int cellX, out int cellY);
                    int cellIndex = CellIndex(cellX, cellY);
                    endpointCellIds[i] = cellIndex;
                    counts[cellIndex]++;
                }

                // Prefix sums of the counts give each cell's first slot, plus one end marker.
                _cellStarts = new int[totalCells + 1];
                for (int i = 0; i < totalCells; i++)
                {
                    _cellStarts[i + 1] = _cellStarts[i] + counts[i];
                }

                _endpointIds = new int[endpoints.Length];
                // Separate write cursors per cell place each endpoint id in its cell's range.
                int[] writeOffsets = (int[])_cellStarts.Clone();
                for (int i = 0; i < endpoints.Length; i++)
                {
                    int cellIndex = endpointCellIds[i];
                    _endpointIds[writeOffsets[cellIndex]++] = i;
                }
            }

            public int MaxSearchRing { get; }

            /// <summary>
            /// Points outside the bounds clamp into the border cells.
            /// </summary>
            public void GetCell(Point3d point, out int x, out int y)
            {
                x = (int)Math.Floor((point.X - _minX) / _cellSize);
                y = (int)Math.Floor((point.Y - _minY) / _cellSize);
                if (x < 0) x = 0; else if (x >= _gridWidth) x = _gridWidth - 1;
                if (y < 0) y = 0; else if (y >= _gridHeight) y = _gridHeight - 1;
            }

            /// <summary>
            /// Cells off the grid, and empty cells, report false.
            /// </summary>
            public bool TryGetEndpointRange(int x, int y, out int start, out int count)
            {
                if (x < 0 || y < 0 || x >= _gridWidth || y >= _gridHeight)
                {
                    start = 0;
                    count = 0;
                    return false;
                }

                int cellIndex = CellIndex(x, y);
                start = _cellStarts[cellIndex];
                count = _cellStarts[cellIndex + 1] - start;
                return count > 0;
            }

            public int EndpointAt(int index)
            {
                return _endpointIds[index];
            }

            private int CellIndex(int x, int y)
            {
                return y * _gridWidth + x;
            }
        }

        private readonly struct SeedSpec
        {
            public SeedSpec(int start, bool startFlipped)
            {
                Start = start;
                StartFlipped = startFlipped;
            }

            public int Start { get; }
            public bool StartFlipped { get; }
        }

        private readonly struct CurveCenterKey
        {
            public CurveCenterKey(int index, double x, double y, uint morton, int band)
            {
                Index = index;
                X = x;
                Y = y;
                Morton = morton;
                Band = band;
            }

            public int Index { get; }
            public double X { get; }
            public double Y { get; }
            public uint Morton { get; }
            public int Band { get; }
        }

        /// <summary>
        /// Endpoint store and distance oracle. Distance(from, fromFlip, to, toFlip) is the straight
        /// gap from the exit of from to the entry of to. The exit is the end, or the start when
        /// flipped; the entry is the start, or the end when flipped. Up to 700 items, all four
        /// orientation combinations of every pair are cached; above that each call computes the
        /// gap.
        /// </summary>
        private sealed class SortProblem
        {
            private readonly Point3d[] _starts;
            private readonly Point3d[] _ends;
            private readonly double[] _distances;

            public SortProblem(List<Curve> curves, bool allowFlip)
            {
                Curves = curves;
                AllowFlip = allowFlip;
                Count = curves.Count;
                _starts = new Point3d[Count];
                _ends = new Point3d[Count];

                for (int i = 0; i < Count; i++)
                {
                    _starts[i] = curves[i].PointAtStart;
                    _ends[i] = curves[i].PointAtEnd;
                }

                if (Count <= MatrixThreshold)
                {
                    // n × n × 4 doubles, about 15.7 MB at 700 items.
                    _distances = new double[Count * Count * 4];
                    for (int i = 0; i < Count; i++)
                    {
                        for (int j = 0; j < Count; j++)
                        {
                            SetDistance(i, false, j, false, DirectDistance(i, false, j, false));
                            SetDistance(i, false, j, true, DirectDistance(i, false, j, true));
                            SetDistance(i, true, j, false, DirectDistance(i, true, j, false));
                            SetDistance(i, true, j, true, DirectDistance(i, true, j, true));
                        }
                    }
                }
            }

            /// <summary>
            /// Same set-up from point lists. Curves stays null, which turns off the legacy seed.
            /// </summary>
            public SortProblem(IReadOnlyList<Point3d> starts, IReadOnlyList<Point3d> ends, bool allowFlip)
            {
                Curves = null;
                AllowFlip = allowFlip;
                Count = starts.Count;
                _starts = new Point3d[Count];
                _ends = new Point3d[Count];

                for (int i = 0; i < Count; i++)
                {
                    _starts[i] = starts[i];
                    _ends[i] = ends[i];
                }

                if (Count <= MatrixThreshold)
                {
                    _distances = new double[Count * Count * 4];
                    for (int i = 0; i < Count; i++)
                    {
                        for (int j = 0; j < Count; j++)
                        {
                            SetDistance(i, false, j, false, DirectDistance(i, false, j, false));
                            SetDistance(i, false, j, true, DirectDistance(i, false, j, true));
                            SetDistance(i, true, j, false, DirectDistance(i, true, j, false));
                            SetDistance(i, true, j, true, DirectDistance(i, true, j, true));
                        }
                    }
                }
            }

            public List<Curve> Curves { get; }
            public bool AllowFlip { get; }
            public int Count { get; }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public Point3d Start(int index) => _starts[index];

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public Point3d End(int index) => _ends[index];

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public double Distance(int from, bool fromFlip, int to, bool toFlip)
            {
                // Uses the cached table when one was built.
                if (_distances != null)
                {
                    return _distances[DistanceIndex(from, fromFlip, to, toFlip)];
                }

                return DirectDistance(from, fromFlip, to, toFlip);
            }

            /// <summary>
            /// Smallest of the four endpoint-to-endpoint distances, ignoring orientation.
            /// </summary>
            public double MinEndpointDistance(int a, int b)
            {
                double d1 = _starts[a].DistanceTo(_starts[b]);
                double d2 = _starts[a].DistanceTo(_ends[b]);
                double d3 = _ends[a].DistanceTo(_starts[b]);
                double d4 = _ends[a].DistanceTo(_ends[b]);
                return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
            }

            public double MinEndpointDistanceSquared(int a, int b)
            {
                double d1 = _starts[a].DistanceToSquared(_starts[b]);
                double d2 = _starts[a].DistanceToSquared(_ends[b]);
                double d3 = _ends[a].DistanceToSquared(_starts[b]);
                double d4 = _ends[a].DistanceToSquared(_ends[b]);
                return Math.Min(Math.Min(d1, d2), Math.Min(d3, d4));
            }

            /// <summary>
            /// Squared gap from query to the nearer endpoint of candidate, and that endpoint's XY
            /// offset from the query. Ties choose the start.
            /// </summary>
            public double ClosestEndpointDistanceSquared(int candidate, Point3d query, out double dx, out double dy)
            {
                double ds = query.DistanceToSquared(_starts[candidate]);
                double de = query.DistanceToSquared(_ends[candidate]);
                Point3d chosen = ds <= de ? _starts[candidate] : _ends[candidate];
                dx = chosen.X - query.X;
                dy = chosen.Y - query.Y;
                return Math.Min(ds, de);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private double DirectDistance(int from, bool fromFlip, int to, bool toFlip)
            {
                Point3d a = fromFlip ? _starts[from] : _ends[from];
                Point3d b = toFlip ? _ends[to] : _starts[to];
                return a.DistanceTo(b);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private void SetDistance(int from, bool fromFlip, int to, bool toFlip, double value)
            {
                _distances[DistanceIndex(from, fromFlip, to, toFlip)] = value;
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            private int DistanceIndex(int from, bool fromFlip, int to, bool toFlip)
            {
                // Packs the pair and orientations as ((from × Count + to) × 4) + 2 × fromFlip +
                // toFlip. For example, Count 10, from 3, to 4 with only fromFlip set gives 34 × 4
                // + 2 = 138.
                return (((from * Count) + to) << 2) | (fromFlip ? 2 : 0) | (toFlip ? 1 : 0);
            }
        }

        /// <summary>
        /// A candidate path. Order[p] is the item at position p, Flips[p] its orientation there,
        /// and Cost the open-path length that move routines keep current through deltas. The output
        /// fields change only how the route is read out.
        /// </summary>
        private sealed class Route
        {
            public Route(int[] order, bool[] flips, double cost)
            {
                Order = order;
                Flips = flips;
                Cost = cost;
            }

            public int[] Order { get; }
            public bool[] Flips { get; }
            public double Cost { get; set; }
            public int OutputStartIndex { get; set; }
            public bool OutputReverse { get; set; }
            public bool OutputInvertFlips { get; set; }

            /// <summary>
            /// Copies order, flips and cost, while the output settings start at their defaults.
            /// </summary>
            public Route Clone()
            {
                return new Route((int[])Order.Clone(), (bool[])Flips.Clone(), Cost);
            }

            /// <summary>
            /// Rebuilds a route from segment indices and flip flags and recomputes its cost.
            /// </summary>
            public static Route FromSegments(CurveSorter.PathSegment[] segments, SortProblem problem)
            {
                int[] order = new int[segments.Length];
                bool[] flips = new bool[segments.Length];

                for (int i = 0; i < segments.Length; i++)
                {
                    order[i] = segments[i].OriginalIndex;
                    flips[i] = segments[i].IsFlipped;
                }

                return new Route(order, flips, CalculateCost(problem, order, flips));
            }
        }

        private readonly struct RouteEdgeDistance
        {
            public RouteEdgeDistance(int from, int to, double distance)
            {
                From = from;
                To = to;
                Distance = distance;
            }

            public int From { get; }
            public int To { get; }
            public double Distance { get; }
        }

        /// <summary>
        /// Longest first, then by the two item indices.
        /// </summary>
        private sealed class RouteEdgeDistanceComparer : IComparer<RouteEdgeDistance>
        {
            public static readonly RouteEdgeDistanceComparer Instance = new RouteEdgeDistanceComparer();

            public int Compare(RouteEdgeDistance x, RouteEdgeDistance y)
            {
                int cmp = y.Distance.CompareTo(x.Distance);
                if (cmp != 0)
                    return cmp;

                cmp = x.From.CompareTo(y.From);
                return cmp != 0 ? cmp : x.To.CompareTo(y.To);
            }
        }

        /// <summary>
        /// Small linear congruential generator, so kicks follow a repeatable sequence from a given
        /// seed. A zero seed is replaced by 1.
        /// </summary>
        private sealed class DeterministicRandom
        {
            private uint _state;

            public DeterministicRandom(int seed)
            {
                _state = unchecked((uint)seed);
                if (_state == 0) _state = 1;
            }

            /// <summary>
            /// Bounds of 0 or 1 return 0 without advancing the state; otherwise the new state
            /// modulo the bound is returned.
            /// </summary>
            public int Next(int maxExclusive)
            {
                if (maxExclusive <= 1)
                    return 0;

                _state = unchecked(_state * 1664525u + 1013904223u);
                return (int)(_state % (uint)maxExclusive);
            }
        }
    }
}
