/*
 * Runs Clipper2 geometry operations on Rhino curves and returns the output both as Rhino polylines
 * and as raw PathsD. Each public method first converts its input through ClipperConversion, most
 * often SplitCurves, which yields closed paths, open paths and a list of skipped entries that
 * LogSkipped reports under a per-operation keyword. It then makes one or a few Clipper2 calls and
 * wraps the output with PathsToClosedPolylines or PathsToOpenPolylines in a result struct. The
 * boolean operations use only the closed part of each split, while the simplify and clip
 * operations handle closed and open paths in separate passes. The class holds only constants, so
 * the calls share no state and need no particular order.
 */
using Clipper2Lib;
using Rhino.Collections;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Toolpaths.Core.Clipper
{
    /// <summary>
    /// Clipper-backed helpers for boolean, offset, simplification, clipping and metric operations on curves.
    /// </summary>
    public static class ClipperOps
    {
        /// <summary>
        /// Number of decimal places used as the default precision by PointInPolygon, RectClip,
        /// RectClipLines and TrimCollinear.
        /// </summary>
        internal const int DefaultPrecision = 4;

        // Keyword debugger identifiers centralized so we can filter/pause per skip type without string-literal drift
        private const string DifferenceSubjectSkipKey = "ClipperOps_DifferenceSubjectSkip";
        private const string DifferenceClipSkipKey = "ClipperOps_DifferenceClipSkip";
        private const string IntersectionSubjectSkipKey = "ClipperOps_IntersectionSubjectSkip";
        private const string IntersectionClipSkipKey = "ClipperOps_IntersectionClipSkip";
        /// <summary>
        /// Area and GetBounds both log under this key, so their skip warnings are counted together.
        /// </summary>
        private const string MetricsSkipKey = "ClipperOps_MetricsSkip";
        /// <summary>
        /// IsPositive and PointInPolygon share this key when their single curve fails to convert.
        /// </summary>
        private const string MetricsPolygonInvalidKey = "ClipperOps_MetricsPolygonInvalid";
        private const string MinkowskiDiffInvalidKey = "ClipperOps_MinkowskiDiffInvalid";
        private const string MinkowskiSumInvalidKey = "ClipperOps_MinkowskiSumInvalid";
        private const string OffsetSkipKey = "ClipperOps_OffsetSkip";
        private const string RdpSkipKey = "ClipperOps_RdpSkip";
        private const string RectClipSkipKey = "ClipperOps_RectClipSkip";
        private const string RectClipLinesSkipKey = "ClipperOps_RectClipLinesSkip";
        private const string SimplifySkipKey = "ClipperOps_SimplifySkip";
        private const string TrimCollinearSkipKey = "ClipperOps_TrimCollinearSkip";
        private const string UnionSubjectSkipKey = "ClipperOps_UnionSubjectSkip";
        private const string UnionClipSkipKey = "ClipperOps_UnionClipSkip";
        private const string XorSubjectSkipKey = "ClipperOps_XorSubjectSkip";
        private const string XorClipSkipKey = "ClipperOps_XorClipSkip";

        // Keep per-operation warnings so the workflow remains transparent to the user
        internal static void LogSkipped(IReadOnlyList<int> skipped, string keyword)
        {
            // A null or empty list returns without logging, so operations with clean input stay
            // silent.
            if (skipped == null || skipped.Count == 0)
                return;

            // Only the count is reported; for example, three skipped entries log "Skipped 3
            // curve(s) during conversion." under the operation's own keyword.
            GlobalDebugger.LogLimited(keyword, $"[ClipperOps] Skipped {skipped.Count} curve(s) during conversion.");
        }

        /// <summary>
        /// Concatenates path sets in argument order so that later code can walk one list.
        /// </summary>
        internal static PathsD Merge(params PathsD[] pathSets)
        {
            PathsD merged = new PathsD();

            foreach (PathsD set in pathSets)
            {
                // Null sets are skipped instead of throwing, so callers may pass sets that were
                // never filled.
                if (set == null)
                    continue;

                foreach (PathD path in set)
                {
                    // The PathD objects are appended as they are, so the merged list holds the
                    // same path instances as the input sets.
                    merged.Add(path);
                }
            }

            return merged;
        }

        internal static List<Polyline> PathsToClosedPolylines(PathsD paths)
        {
            // Capacity is sized to the path count, but the output can be shorter because empty
            // conversions are dropped.
            List<Polyline> loops = new List<Polyline>(paths.Count);
            foreach (PathD path in paths)
            {
                Polyline pl = ClipperConversion.ToPolyline(path, true);
                // Paths that convert to an empty polyline are dropped, so the polyline list and
                // the raw paths may differ in length.
                if (pl.Count > 0)
                {
                    loops.Add(pl);
                }
            }

            return loops;
        }

        internal static List<Polyline> PathsToOpenPolylines(PathsD paths)
        {
            List<Polyline> lines = new List<Polyline>(paths.Count);
            foreach (PathD path in paths)
            {
                // Passing false keeps the polyline open, so the last vertex is not joined back to
                // the first.
                Polyline pl = ClipperConversion.ToPolyline(path, false);
                if (pl.Count > 0)
                {
                    lines.Add(pl);
                }
            }

            return lines;
        }

        /// <summary>
        /// Performs a Clipper difference (A minus B) between two closed curve sets.
        /// </summary>
        public static ClipperPolygonResult Difference(IEnumerable<Curve> subject, IEnumerable<Curve> clip, ClipperBooleanOptions? options = null)
        {
            // Only clip is checked here; subject goes straight to SplitCurves.
            if (clip == null) throw new ArgumentNullException(nameof(clip));

            ClipperBooleanOptions settings = options ?? ClipperBooleanOptions.Default;

            // The open paths from the split are discarded, because a difference is computed only
            // between closed regions.
            var (closedSubject, _, skippedSubject) = ClipperConversion.SplitCurves(subject, settings.EnsureClosedClockwise);
            LogSkipped(skippedSubject, DifferenceSubjectSkipKey);

            var (closedClip, _, skippedClip) = ClipperConversion.SplitCurves(clip, settings.EnsureClosedClockwise);
            LogSkipped(skippedClip, DifferenceClipSkipKey);

            // Precision is passed to Clipper as decimal places, and the fill rule decides which
            // overlapping areas count as inside.
            PathsD difference = Clipper2Lib.Clipper.Difference(closedSubject, closedClip, settings.FillRule, settings.Precision);
            // The result keeps both the Rhino loops and the raw paths, so callers can chain
            // further Clipper calls without converting back.
            return new ClipperPolygonResult(PathsToClosedPolylines(difference), difference);
        }

        /// <summary>
        /// Performs a Clipper intersection between two closed curve sets.
        /// </summary>
        public static ClipperPolygonResult Intersect(IEnumerable<Curve> subject, IEnumerable<Curve> clip, ClipperBooleanOptions? options = null)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));

            ClipperBooleanOptions settings = options ?? ClipperBooleanOptions.Default;

            // As in Difference, open subject curves take no part in the intersection.
            var (closedSubject, _, skippedSubject) = ClipperConversion.SplitCurves(subject, settings.EnsureClosedClockwise);
            LogSkipped(skippedSubject, IntersectionSubjectSkipKey);

            var (closedClip, _, skippedClip) = ClipperConversion.SplitCurves(clip, settings.EnsureClosedClockwise);
            LogSkipped(skippedClip, IntersectionClipSkipKey);

            PathsD intersection = Clipper2Lib.Clipper.Intersect(closedSubject, closedClip, settings.FillRule, settings.Precision);
            return new ClipperPolygonResult(PathsToClosedPolylines(intersection), intersection);
        }

        /// <summary>
        /// Computes the signed area of the supplied curve collection using Clipper.
        /// </summary>
        public static double Area(IEnumerable<Curve> curves, bool ensureClosedClockwise = true)
        {
            var (closed, _, skipped) = ClipperConversion.SplitCurves(curves, ensureClosedClockwise);
            LogSkipped(skipped, MetricsSkipKey);

            // Clipper sums the signed areas of all closed paths, so loops wound opposite to the
            // outer loop subtract: a 10 by 10 outer square with a 2 by 2 hole of opposite winding
            // gives 100 minus 4, which is 96 in magnitude.
            return closed.Count == 0 ? 0.0 : Clipper2Lib.Clipper.Area(closed);
        }

        /// <summary>
        /// Determines whether the specified curve is orientated counter-clockwise (positive area) according to Clipper.
        /// </summary>
        public static bool IsPositive(Curve curve)
        {
            // A null curve gives false rather than an exception.
            if (curve == null)
                return false;

            PathD path = ClipperConversion.ConvertPolyline(curve);
            // An empty conversion is logged and reported as not positive, so callers cannot tell
            // it apart from a clockwise loop.
            if (path.Count == 0)
            {
                GlobalDebugger.LogLimited(MetricsPolygonInvalidKey, "[ClipperOps] Curve did not convert to a valid polyline when testing orientation.");
                return false;
            }

            return Clipper2Lib.Clipper.IsPositive(path);
        }

        /// <summary>
        /// Resolves whether a point lies inside, outside, or on the boundary of the specified polygon curve.
        /// </summary>
        public static PointInPolygonResult PointInPolygon(Point3d point, Curve polygon, int precision = DefaultPrecision)
        {
            // A null polygon is treated as having no inside, so every point counts as outside.
            if (polygon == null)
                return PointInPolygonResult.IsOutside;

            PathD path = ClipperConversion.ConvertPolyline(polygon);
            if (path.Count == 0)
            {
                GlobalDebugger.LogLimited(MetricsPolygonInvalidKey, "[ClipperOps] Curve did not convert to a valid polyline for PointInPolygon.");
                return PointInPolygonResult.IsOutside;
            }

            // The Z coordinate is dropped, and the test runs in the world XY plane.
            var pt = new PointD(point.X, point.Y);
            // The precision sets the decimal places Clipper uses when it decides whether the point
            // lies on the boundary.
            return Clipper2Lib.Clipper.PointInPolygon(pt, path, precision);
        }

        /// <summary>
        /// Computes the bounding rectangle for the supplied curve collection using Clipper.
        /// Returns null when no valid geometry is available.
        /// </summary>
        public static Rectangle3d? GetBounds(IEnumerable<Curve> curves, bool ensureClosedClockwise = true)
        {
            // Open curves are kept here too, because the bounds cover all valid geometry and not
            // only closed regions.
            var (closed, open, skipped) = ClipperConversion.SplitCurves(curves, ensureClosedClockwise);
            LogSkipped(skipped, MetricsSkipKey);

            PathsD combined = new PathsD();
            foreach (PathD path in closed)
                combined.Add(path);
            foreach (PathD path in open)
                combined.Add(path);

            // With no closed and no open paths there is no rectangle, so the method returns null
            // instead of an empty box.
            if (combined.Count == 0)
                return null;

            var rectD = Clipper2Lib.Clipper.GetBounds(combined);
            Plane plane = Plane.WorldXY;
            // In Clipper's RectD, left and top hold the minimum X and Y and right and bottom hold
            // the maximum, so paths spanning (0,0) to (5,3) give a 5 by 3 rectangle.
            Point3d min = new Point3d(rectD.left, rectD.top, 0.0);
            Point3d max = new Point3d(rectD.right, rectD.bottom, 0.0);

            // The rectangle always lies on the world XY plane at Z zero, whatever the Z values of
            // the input curves.
            return new Rectangle3d(plane, min, max);
        }

        /// <summary>
        /// Produces the Minkowski difference between a pattern curve and a path curve.
        /// </summary>
        public static ClipperPolygonResult MinkowskiDiff(Curve pattern, Curve path, ClipperMinkowskiOptions? options = null)
        {
            // Unlike the boolean methods, both inputs must be non-null here, because each is
            // converted as a single curve.
            if (pattern == null) throw new ArgumentNullException(nameof(pattern));
            if (path == null) throw new ArgumentNullException(nameof(path));

            PathD patternPath = ClipperConversion.ConvertPolyline(pattern);
            // A pattern that fails to convert yields an empty result with no loops and no raw
            // paths, so callers get a value and not an exception.
            if (patternPath.Count == 0)
            {
                GlobalDebugger.LogLimited(MinkowskiDiffInvalidKey, "[ClipperOps] Pattern curve did not convert to a valid polyline for MinkowskiDiff.");
                return new ClipperPolygonResult(Array.Empty<Polyline>(), new PathsD());
            }

            // The path curve gets the same check, and both failures are logged under the same key.
            PathD pathPath = ClipperConversion.ConvertPolyline(path);
            if (pathPath.Count == 0)
            {
                GlobalDebugger.LogLimited(MinkowskiDiffInvalidKey, "[ClipperOps] Path curve did not convert to a valid polyline for MinkowskiDiff.");
                return new ClipperPolygonResult(Array.Empty<Polyline>(), new PathsD());
            }

            // When no options are given, four decimal places and a closed pattern are used.
            ClipperMinkowskiOptions settings = options ?? ClipperMinkowskiOptions.Default;
            // Options.Precision is passed on as the decimal places, along with PatternIsClosed.
            PathsD result = Clipper2Lib.Minkowski.Diff(patternPath, pathPath, settings.PatternIsClosed, settings.Precision);
            // All output paths are read as closed loops.
            return new ClipperPolygonResult(PathsToClosedPolylines(result), result);
        }

        /// <summary>
        /// Produces the Minkowski sum between a pattern curve and a path curve.
        /// </summary>
        public static ClipperPolygonResult MinkowskiSum(Curve pattern, Curve path, ClipperMinkowskiOptions? options = null)
        {
            if (pattern == null) throw new ArgumentNullException(nameof(pattern));
            if (path == null) throw new ArgumentNullException(nameof(path));

            // Pattern and path are checked in this order, so if both fail to convert only the
            // pattern failure is logged.
            PathD patternPath = ClipperConversion.ConvertPolyline(pattern);
            if (patternPath.Count == 0)
            {
                GlobalDebugger.LogLimited(MinkowskiSumInvalidKey, "[ClipperOps] Pattern curve did not convert to a valid polyline for MinkowskiSum.");
                return new ClipperPolygonResult(Array.Empty<Polyline>(), new PathsD());
            }

            PathD pathPath = ClipperConversion.ConvertPolyline(path);
            if (pathPath.Count == 0)
            {
                GlobalDebugger.LogLimited(MinkowskiSumInvalidKey, "[ClipperOps] Path curve did not convert to a valid polyline for MinkowskiSum.");
                return new ClipperPolygonResult(Array.Empty<Polyline>(), new PathsD());
            }

            ClipperMinkowskiOptions settings = options ?? ClipperMinkowskiOptions.Default;
            // As in MinkowskiDiff, the options' Precision sets the decimal places here.
            PathsD result = Clipper2Lib.Minkowski.Sum(patternPath, pathPath, settings.PatternIsClosed, settings.Precision);
            // As with MinkowskiDiff, the output is returned as closed loops alongside the raw
            // paths.
            return new ClipperPolygonResult(PathsToClosedPolylines(result), result);
        }

        /// <summary>
        /// Offsets the supplied curves using Clipper's ClipperOffset implementation.
        /// </summary>
        public static ClipperOffsetResult Offset(IEnumerable<Curve> curves, double distance, ClipperOffsetOptions? options = null)
        {
            ClipperOffsetOptions settings = options ?? ClipperOffsetOptions.Default;
            // Closed and open curves are offset separately because they need different end types.
            var (closedPaths, openPaths, skipped) = ClipperConversion.SplitCurves(curves, settings.EnsureClosedClockwise);
            LogSkipped(skipped, OffsetSkipKey);

            // Precision sets the scale as a power of ten: with precision 4, scale is 10000 and inv
            // is 0.0001.
            double scale = Math.Pow(10.0, settings.Precision);
            double inv = 1.0 / scale;

            // Coordinates are lifted into Clipper's integer space, offset with ClipperOffset,
            // and then projected back into double space for Rhino consumption.
            double scaledDistance = distance * scale;
            // Arc tolerance is scaled with the distance so that it keeps model units; the default
            // 0.25 with precision 4 becomes 2500.
            double scaledArc = settings.ArcTolerance * scale;

            PathsD closedOffset = new PathsD();
            if (closedPaths.Count > 0)
            {
                // Each closed path is scaled into 64-bit integer coordinates before offsetting; a
                // point at (1.23456, 0) becomes about (12346, 0).
                Paths64 scaledClosed = Clipper2Lib.Clipper.ScalePaths64(closedPaths, scale);
                // The two false arguments turn off preserving collinear points and reversing the
                // solution.
                ClipperOffset closedOffsetter = new ClipperOffset(settings.MiterLimit, scaledArc, false, false);
                // EndType.Polygon treats every closed path as a ring, so one side grows or shrinks
                // according to the sign of the distance.
                closedOffsetter.AddPaths(scaledClosed, settings.JoinType, EndType.Polygon);

                Paths64 result64 = new Paths64();
                // A positive distance such as 1.5 at scale 10000 is offset by 15000 units, and a
                // negative distance shrinks closed loops instead.
                closedOffsetter.Execute(scaledDistance, result64);
                closedOffset = Clipper2Lib.Clipper.ScalePathsD(result64, inv);
            }

            PathsD openOffset = new PathsD();
            if (openPaths.Count > 0)
            {
                Paths64 scaledOpen = Clipper2Lib.Clipper.ScalePaths64(openPaths, scale);
                ClipperOffset openOffsetter = new ClipperOffset(settings.MiterLimit, scaledArc, false, false);
                // Open paths take their end treatment from the options, which default to
                // EndType.Joined.
                openOffsetter.AddPaths(scaledOpen, settings.JoinType, settings.EndType);

                Paths64 result64 = new Paths64();
                openOffsetter.Execute(scaledDistance, result64);
                // ScalePathsD with the inverse factor maps the integer results back into model
                // units.
                openOffset = Clipper2Lib.Clipper.ScalePathsD(result64, inv);
            }

            // Closed and open offsets are merged before classification because both produce closed
            // outlines.
            PathsD merged = Merge(closedOffset, openOffset);
            List<Polyline> outers = new List<Polyline>(merged.Count);
            List<Polyline> holes = new List<Polyline>();

            foreach (PathD path in merged)
            {
                // Every offset output is converted as a closed loop, including outlines that come
                // from open input curves.
                Polyline polyline = ClipperConversion.ToPolyline(path, true);
                if (polyline.Count == 0)
                    continue;

                // Loops with positive signed area are reported as outers and all others as holes,
                // so loop orientation alone decides the split.
                if (Clipper2Lib.Clipper.IsPositive(path))
                {
                    outers.Add(polyline);
                }
                else
                {
                    holes.Add(polyline);
                }
            }

            // Merged keeps the raw paths in closed-then-open order, which is not the order of
            // outers followed by holes.
            return new ClipperOffsetResult(outers, holes, merged);
        }

        /// <summary>
        /// Simplifies curves using Ramer-Douglas-Peucker with the supplied epsilon.
        /// </summary>
        public static ClipperSplitPathsResult RamerDouglasPeucker(IEnumerable<Curve> curves, double epsilon = 0.25, bool ensureClosedClockwise = true)
        {
            // Open and closed curves are simplified separately so the result can keep them apart.
            var (closed, open, skipped) = ClipperConversion.SplitCurves(curves, ensureClosedClockwise);
            LogSkipped(skipped, RdpSkipKey);

            // Epsilon is the largest distance a removed vertex may lie from the simplified line,
            // in model units; the default is 0.25.
            PathsD closedResult = closed.Count > 0 ? Clipper2Lib.Clipper.RamerDouglasPeucker(closed, epsilon) : new PathsD();
            PathsD openResult = open.Count > 0 ? Clipper2Lib.Clipper.RamerDouglasPeucker(open, epsilon) : new PathsD();

            return new ClipperSplitPathsResult(PathsToClosedPolylines(closedResult), PathsToOpenPolylines(openResult), closedResult, openResult);
        }

        /// <summary>
        /// Clips curves to the supplied rectangle using Clipper.
        /// </summary>
        public static ClipperSplitPathsResult RectClip(Rectangle3d rectangle, IEnumerable<Curve> curves, int precision = DefaultPrecision, bool ensureClosedClockwise = true)
        {
            // The rectangle is converted once and shared by the closed and open passes.
            RectD rect = ClipperConversion.ConvertRectangle(rectangle);
            var (closed, open, skipped) = ClipperConversion.SplitCurves(curves, ensureClosedClockwise);
            LogSkipped(skipped, RectClipSkipKey);

            PathsD closedResult = closed.Count > 0 ? Clipper2Lib.Clipper.RectClip(rect, closed, precision) : new PathsD();
            // Both passes call RectClip, and their outputs are then converted to closed and open
            // polylines respectively.
            PathsD openResult = open.Count > 0 ? Clipper2Lib.Clipper.RectClip(rect, open, precision) : new PathsD();

            return new ClipperSplitPathsResult(PathsToClosedPolylines(closedResult), PathsToOpenPolylines(openResult), closedResult, openResult);
        }

        /// <summary>
        /// Clips open line curves to the supplied rectangle using Clipper.
        /// </summary>
        public static ClipperPolylineResult RectClipLines(Rectangle3d rectangle, IEnumerable<Curve> curves, int precision = DefaultPrecision)
        {
            RectD rect = ClipperConversion.ConvertRectangle(rectangle);
            // Passing false to SplitCurves and dropping the closed part means closed input curves
            // give no output here.
            var (_, open, skipped) = ClipperConversion.SplitCurves(curves, false);
            LogSkipped(skipped, RectClipLinesSkipKey);

            // RectClipLines cuts open paths where they cross the rectangle, so one input line can
            // come back as several segments.
            PathsD result = open.Count > 0 ? Clipper2Lib.Clipper.RectClipLines(rect, open, precision) : new PathsD();
            return new ClipperPolylineResult(PathsToOpenPolylines(result), result);
        }

        /// <summary>
        /// Simplifies curves using Clipper's epsilon-based simplifier.
        /// </summary>
        public static ClipperSplitPathsResult Simplify(IEnumerable<Curve> curves, double epsilon = 0.25, bool ensureClosedClockwise = true)
        {
            var (closed, open, skipped) = ClipperConversion.SplitCurves(curves, ensureClosedClockwise);
            LogSkipped(skipped, SimplifySkipKey);

            // The third argument tells Clipper whether each path is closed, so the seam between
            // the last and first vertex is simplified only for closed paths.
            PathsD closedResult = closed.Count > 0 ? Clipper2Lib.Clipper.SimplifyPaths(closed, epsilon, true) : new PathsD();
            PathsD openResult = open.Count > 0 ? Clipper2Lib.Clipper.SimplifyPaths(open, epsilon, false) : new PathsD();

            return new ClipperSplitPathsResult(PathsToClosedPolylines(closedResult), PathsToOpenPolylines(openResult), closedResult, openResult);
        }

        /// <summary>
        /// Removes near-collinear vertices from curves using Clipper's TrimCollinear helper.
        /// </summary>
        public static ClipperSplitPathsResult TrimCollinear(IEnumerable<Curve> curves, int precision = DefaultPrecision, bool ensureClosedClockwise = true)
        {
            var (closed, open, skipped) = ClipperConversion.SplitCurves(curves, ensureClosedClockwise);
            LogSkipped(skipped, TrimCollinearSkipKey);

            // Paths are trimmed one at a time because TrimCollinear works on a single path.
            PathsD closedResult = new PathsD(closed.Count);
            foreach (PathD path in closed)
            {
                // The final false marks the path as closed, so collinear points across the seam
                // can also be removed.
                PathD trimmed = Clipper2Lib.Clipper.TrimCollinear(path, precision, false);
                // Paths trimmed down to nothing are dropped, so the output can hold fewer paths
                // than the input.
                if (trimmed.Count > 0)
                {
                    closedResult.Add(trimmed);
                }
            }

            PathsD openResult = new PathsD(open.Count);
            foreach (PathD path in open)
            {
                // Passing true treats the path as open, so its first and last vertices are kept.
                PathD trimmed = Clipper2Lib.Clipper.TrimCollinear(path, precision, true);
                if (trimmed.Count > 0)
                {
                    openResult.Add(trimmed);
                }
            }

            return new ClipperSplitPathsResult(PathsToClosedPolylines(closedResult), PathsToOpenPolylines(openResult), closedResult, openResult);
        }

        /// <summary>
        /// Unions the supplied curve set using Clipper, optionally against a secondary curve set.
        /// </summary>
        public static ClipperPolygonResult Union(IEnumerable<Curve> subject, IEnumerable<Curve> clip = null, ClipperBooleanOptions? options = null)
        {
            // Here a null clip is allowed and selects a union of the subject set with itself.
            ClipperBooleanOptions settings = options ?? ClipperBooleanOptions.Default;
            var (closedSubject, _, skippedSubject) = ClipperConversion.SplitCurves(subject, settings.EnsureClosedClockwise);
            LogSkipped(skippedSubject, UnionSubjectSkipKey);

            PathsD result;
            if (clip == null)
            {
                // This overload receives only the fill rule, so settings.Precision is not passed
                // on in this branch.
                result = Clipper2Lib.Clipper.Union(closedSubject, settings.FillRule);
            }
            else
            {
                var (closedClip, _, skippedClip) = ClipperConversion.SplitCurves(clip, settings.EnsureClosedClockwise);
                LogSkipped(skippedClip, UnionClipSkipKey);

                // With a clip set, its closed curves are merged with the subject's at the
                // configured precision.
                result = Clipper2Lib.Clipper.Union(closedSubject, closedClip, settings.FillRule, settings.Precision);
            }

            return new ClipperPolygonResult(PathsToClosedPolylines(result), result);
        }

        /// <summary>
        /// Performs an exclusive-or boolean operation between the subject and clip curve sets using Clipper.
        /// </summary>
        public static ClipperPolygonResult Xor(IEnumerable<Curve> subject, IEnumerable<Curve> clip, ClipperBooleanOptions? options = null)
        {
            // Unlike Union, Xor has no single-set form, so clip must be provided.
            if (clip == null) throw new ArgumentNullException(nameof(clip));

            ClipperBooleanOptions settings = options ?? ClipperBooleanOptions.Default;
            var (closedSubject, _, skippedSubject) = ClipperConversion.SplitCurves(subject, settings.EnsureClosedClockwise);
            LogSkipped(skippedSubject, XorSubjectSkipKey);

            var (closedClip, _, skippedClip) = ClipperConversion.SplitCurves(clip, settings.EnsureClosedClockwise);
            LogSkipped(skippedClip, XorClipSkipKey);

            // Only areas covered by exactly one of the two sets remain, as judged by the fill
            // rule.
            PathsD result = Clipper2Lib.Clipper.Xor(closedSubject, closedClip, settings.FillRule, settings.Precision);
            return new ClipperPolygonResult(PathsToClosedPolylines(result), result);
        }
    }
}
