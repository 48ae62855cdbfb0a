/*
 * Holds the outcome of a vase-mode slicing run. A success carries meshes, curves at several
 * processing stages, start and end contours, timings, counts and theta-walk points; a failure
 * carries only an error message. Instances are immutable and are built only through CreateSuccess
 * or Failure, which share one private constructor. That constructor replaces every null collection
 * with an empty one and a null message with an empty string, so callers can read any property
 * without null checks.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Toolpaths.Core.Infill;

namespace Toolpaths.Core.Slicing
{
    public sealed class FdmVaseModeResult
    {
        /// <summary>
        /// Success is false only for results made by Failure.
        /// </summary>
        public bool Success { get; }
        public IReadOnlyList<Mesh> PropellerMeshes { get; }
        public IReadOnlyList<Mesh> IntersectionSlabMeshes { get; }
        public IReadOnlyList<Curve> IntersectionCurves { get; }
        public IReadOnlyList<Curve> RawIntersectionCurves { get; }
        public IReadOnlyList<Curve> UnjoinedCurves { get; }
        public IReadOnlyList<IReadOnlyList<Curve>> StartContours { get; }
        public IReadOnlyList<IReadOnlyList<Curve>> EndContours { get; }
        public string ErrorMessage { get; }
        public IReadOnlyList<string> Warnings { get; }
        public long IntersectionTimeMs { get; }
        public long JoiningTimeMs { get; }
        public int SegmentCount { get; }
        public int CurveCount { get; }
        public double FittedRadius { get; }
        public IReadOnlyList<Point3d> ThetaWalkPoints { get; }
        public IReadOnlyList<IReadOnlyList<Point3d>> ThetaWalkPointChains { get; }
        public long ThetaWalkTimeTicks { get; }

        /// <summary>
        /// Both factories pass every argument explicitly; the trailing defaults give a null chain
        /// list and zero ticks when they are omitted.
        /// </summary>
        private FdmVaseModeResult(
            bool success,
            IReadOnlyList<Mesh> meshes,
            IReadOnlyList<Mesh> intersectionSlabMeshes,
            IReadOnlyList<Curve> curves,
            IReadOnlyList<Curve> rawIntersectionCurves,
            IReadOnlyList<Curve> unjoinedCurves,
            IReadOnlyList<IReadOnlyList<Curve>> startContours,
            IReadOnlyList<IReadOnlyList<Curve>> endContours,
            string errorMessage,
            IReadOnlyList<string> warnings,
            long intersectionTimeMs,
            long joiningTimeMs,
            int segmentCount,
            int curveCount,
            double fittedRadius,
            IReadOnlyList<Point3d> thetaWalkPoints,
            IReadOnlyList<IReadOnlyList<Point3d>> thetaWalkPointChains = null,
            long thetaWalkTimeTicks = 0)
        {
            Success = success;
            PropellerMeshes = meshes ?? Array.Empty<Mesh>();
            IntersectionSlabMeshes = intersectionSlabMeshes ?? Array.Empty<Mesh>();
            IntersectionCurves = curves ?? Array.Empty<Curve>();
            RawIntersectionCurves = rawIntersectionCurves ?? Array.Empty<Curve>();
            UnjoinedCurves = unjoinedCurves ?? Array.Empty<Curve>();
            StartContours = startContours ?? Array.Empty<IReadOnlyList<Curve>>();
            EndContours = endContours ?? Array.Empty<IReadOnlyList<Curve>>();
            ErrorMessage = errorMessage ?? string.Empty;
            Warnings = warnings ?? Array.Empty<string>();
            IntersectionTimeMs = intersectionTimeMs;
            JoiningTimeMs = joiningTimeMs;
            SegmentCount = segmentCount;
            CurveCount = curveCount;
            FittedRadius = fittedRadius;
            ThetaWalkPoints = thetaWalkPoints ?? Array.Empty<Point3d>();
            // Must follow the ThetaWalkPoints assignment: when no chains are given, the
            // already-normalized points become a single chain, or no chains at all if there are no
            // points.
            ThetaWalkPointChains = thetaWalkPointChains ?? BuildSinglePointChain(ThetaWalkPoints);
            ThetaWalkTimeTicks = thetaWalkTimeTicks;
        }

        /// <summary>
        /// Success is true, and ErrorMessage ends up empty because null is passed for it; warnings
        /// default to none.
        /// </summary>
        public static FdmVaseModeResult CreateSuccess(
            IReadOnlyList<Mesh> meshes,
            IReadOnlyList<Mesh> intersectionSlabMeshes,
            IReadOnlyList<Curve> curves,
            IReadOnlyList<Curve> rawIntersectionCurves,
            IReadOnlyList<Curve> unjoinedCurves,
            IReadOnlyList<IReadOnlyList<Curve>> startContours,
            IReadOnlyList<IReadOnlyList<Curve>> endContours,
            long intersectionTimeMs,
            long joiningTimeMs,
            int segmentCount,
            int curveCount,
            double fittedRadius,
            IReadOnlyList<Point3d> thetaWalkPoints,
            IReadOnlyList<IReadOnlyList<Point3d>> thetaWalkPointChains,
            long thetaWalkTimeTicks,
            IReadOnlyList<string> warnings = null)
        {
            return new FdmVaseModeResult(
                true,
                meshes,
                intersectionSlabMeshes,
                curves,
                rawIntersectionCurves,
                unjoinedCurves,
                startContours,
                endContours,
                null,
                warnings,
                intersectionTimeMs,
                joiningTimeMs,
                segmentCount,
                curveCount,
                fittedRadius,
                thetaWalkPoints,
                thetaWalkPointChains,
                thetaWalkTimeTicks);
        }

        /// <summary>
        /// Builds a result with Success false and the given message; every list is empty, and every
        /// timing, every count and the fitted radius are zero. ThetaWalkPointChains is empty
        /// because there are no points, and a null message becomes an empty string.
        /// </summary>
        public static FdmVaseModeResult Failure(string errorMessage)
        {
            return new FdmVaseModeResult(
                false,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                errorMessage,
                null,
                0,
                0,
                0,
                0,
                0,
                null,
                null,
                0);
        }

        /// <summary>
        /// Wraps the whole point list as one chain, holding the same list rather than a copy; null
        /// or empty input yields an empty chain list.
        /// </summary>
        private static IReadOnlyList<IReadOnlyList<Point3d>> BuildSinglePointChain(IReadOnlyList<Point3d> points)
        {
            if (points == null || points.Count == 0) return Array.Empty<IReadOnlyList<Point3d>>();

            return new[] { points };
        }
    }
}
