/*
 * Builds a vase-mode spiral toolpath for a Brep, Mesh or Extrusion around the world Z axis through
 * a given center. It also builds stacks of planar contour layers for the start and end shift bands
 * that the spiral leaves out. Generate first checks the inputs and works out the axial extents. It
 * then turns the layer-height field into spiral parameters (z, theta), using CumulativeIntegral
 * and a Newton inverse, and emits them in chunks. Each parameter becomes a surface point, either
 * by a direct radial line hit or, when undercuts appear or a mesh method is chosen, through
 * TryBuildMeshMeshSpiral. That path intersects a triangle fan with a tracking mesh, then joins,
 * orients and resamples the result with ResampleWithThetaWalking or ResampleByLength. Errors come
 * back as failure results, not exceptions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace Toolpaths.Core.Infill
{
    /// <summary>
    /// Stateless. Every helper takes its axis frame (axisBase, axisDir, axisX, axisY) as arguments,
    /// so the same frame must be passed consistently from Generate.
    /// </summary>
    public static class FdmVaseModeGenerator
    {
        /// <summary>
        /// Used as a general small epsilon, not only for heights: it is the span threshold, the
        /// minimum wedge angle, and the squared-distance limit for appending a final point.
        /// </summary>
        private const double MinLayerHeight = 1e-9;
        /// <summary>
        /// Number of trapezoid intervals for the cumulative integral of the inverse layer height.
        /// CumulativeIntegral raises anything below 64 to 64.
        /// </summary>
        private const int DefaultSamples = 2048;
        /// <summary>
        /// Applied when no positive model tolerance is supplied. It is also the floor of the
        /// guide-radius padding.
        /// </summary>
        private const double DefaultTolerance = 0.001;
        /// <summary>
        /// Caps the damped Newton solve in EvaluateInverseW. If a solve has not converged by then,
        /// the last clamped estimate is returned.
        /// </summary>
        private const int MaxNewtonIterations = 12;
        private const double NewtonTolerance = 1e-8;
        /// <summary>
        /// Also the unit of undercut detection in RadialFirstHit mode: a multi-hit anywhere in a
        /// chunk sends that whole chunk to the guide-point fallback.
        /// </summary>
        private const int SpiralChunkSize = 8192; // Process points in chunks to prevent OOM

        /// <summary>
        /// Returns a failure result instead of throwing for bad input. shiftStart and shiftEnd are
        /// lists of band heights, summed after dropping non-finite values. sampleDistance only
        /// affects the length-sampling and constant-rake modes.
        /// </summary>
        public static FdmVaseModeGenerationResult Generate(
            GeometryBase geometry,
            Point3d center,
            int divisions,
            Point3d? startPoint,
            IEnumerable<double> shiftStart,
            IEnumerable<double> shiftEnd,
            FdmLayerHeightField layerHeightField,
            bool alternatingPattern,
            FdmVaseIntersectionMethod intersectionMethod = FdmVaseIntersectionMethod.RadialFirstHit,
            double? modelTolerance = null,
            double sampleDistance = 0)
        {
            if (geometry == null || !geometry.IsValid)
            {
                return Failure("Input geometry must be valid.");
            }

            if (!(geometry is Brep || geometry is Mesh || geometry is Extrusion))
            {
                return Failure("Input geometry must be a Brep, Mesh or Extrusion.");
            }

            if (divisions < 3)
            {
                return Failure("Divisions must be at least 3.");
            }

            // A null field falls back to a constant field of 1.0. Every turn of the spiral then
            // rises by one model unit.
            var field = layerHeightField ?? FdmLayerHeightField.CreateConstant(1.0);
            double tolerance = modelTolerance.HasValue && modelTolerance.Value > 0.0
                ? modelTolerance.Value
                : DefaultTolerance;

            IEnumerable<double> shifts = shiftStart ?? Array.Empty<double>();
            IEnumerable<double> endShifts = shiftEnd ?? Array.Empty<double>();

            // Non-finite entries are dropped and negatives count as zero. For example, {1.0, -0.5,
            // 0.4} gives a total of 1.4.
            double totalShiftStart = shifts.Where(RhinoMath.IsValidDouble).Sum(v => Math.Max(0.0, v));
            double totalShiftEnd = endShifts.Where(RhinoMath.IsValidDouble).Sum(v => Math.Max(0.0, v));

            // The accurate box matters because its corners set both the axial extents and the
            // outer guide radius.
            BoundingBox bbox = geometry.GetBoundingBox(accurate: true);
            if (!bbox.IsValid)
            {
                return Failure("Failed to compute geometry bounding box.");
            }

            // The axis is always world Z, so Unitize leaves it unchanged.
            Vector3d axisDir = Vector3d.ZAxis;
            axisDir.Unitize();

            Point3d[] corners = bbox.GetCorners();
            double minParam = double.PositiveInfinity;
            double maxParam = double.NegativeInfinity;

            // Projects the eight box corners onto the axis relative to center, giving extents
            // measured from center. For example, center at z=10 and a box from z=0 to z=30 give
            // minParam -10 and maxParam 20.
            foreach (Point3d corner in corners)
            {
                double proj = Vector3d.Multiply(corner - center, axisDir);
                if (proj < minParam) minParam = proj;
                if (proj > maxParam) maxParam = proj;
            }

            if (!RhinoMath.IsValidDouble(minParam) || !RhinoMath.IsValidDouble(maxParam) || maxParam <= minParam)
            {
                return Failure("Failed to evaluate geometry extents along axis.");
            }

            // uStart and uEnd are the shift limits as fractions of the raw span. For example,
            // rawSpan 30, start shift 2 and end shift 3 give uStart 0.0667, uEnd 0.9 and
            // usableSpan 25.
            double rawSpan = maxParam - minParam;
            double uStart = rawSpan > MinLayerHeight ? totalShiftStart / rawSpan : 0.0;
            double uEnd = rawSpan > MinLayerHeight ? (rawSpan - totalShiftEnd) / rawSpan : 1.0;
            double usableSpan = Math.Max(0.0, rawSpan - totalShiftStart - totalShiftEnd);

            if (usableSpan <= 2.3283064365386963e-10)
            {
                return Failure("No usable height remains after applying start/end shifts.");
            }

            // The point on the axis at the bottom of the usable band. Every spiral z below is
            // measured from here.
            Point3d axisBase = center + axisDir * (minParam + totalShiftStart);
            // Keeps the spiral just under the top of the usable band. For example, tolerance 0.001
            // and usableSpan 25 give max(0.005, 0.000025) = 0.005, so the spiral stops at z
            // 24.995.
            double tolerancePadding = Math.Max(5.0 * tolerance, usableSpan * 1e-6);
            double spiralMaxZ = Math.Max(0.0, usableSpan - tolerancePadding);

            // The alternating angle step below assumes an odd division count.
            if (alternatingPattern && divisions % 2 == 0)
            {
                return Failure("Alternating pattern requires an odd number of divisions.");
            }

            // g1 is the integral of 1/height over the normalized band, so spiralSpanZ is the
            // number of turns. With a constant height of 0.2 and usableSpan 25, g1 is 5 and
            // spiralSpanZ is 125 turns. Each sample advances 1/divisions of a turn. maxRange
            // allows half a turn of slack, because the z limit normally ends the loop first.
            var integral = new CumulativeIntegral(field, uStart, uEnd, DefaultSamples);
            double g1 = integral.Total;
            double spiralSpanZ = usableSpan * g1;
            double step = 1.0 / divisions;
            double maxRange = spiralSpanZ + 0.5;

            if (!RhinoMath.IsValidDouble(maxRange) || maxRange <= 2.3283064365386963e-10)
            {
                return Failure("Failed to compute spiral sampling range.");
            }

            // Stretches each angular step in alternating mode. For divisions 5 the factor is 10/9,
            // so each sample advances 80 degrees instead of 72.
            double alternatingFactor = 2.0 * divisions / (2.0 * divisions - 1.0);

            // With the axis on Z, Z cross X is world +Y, so theta 0 points along +Y and axisY is
            // world -X. The Y-based fallback only runs if the cross product cannot be unitized.
            Vector3d axisX = Vector3d.CrossProduct(axisDir, Vector3d.XAxis);
            if (!axisX.Unitize())
            {
                axisX = Vector3d.CrossProduct(axisDir, Vector3d.YAxis);
                axisX.Unitize();
            }
            Vector3d axisY = Vector3d.CrossProduct(axisDir, axisX);
            axisY.Unitize();

            // The start point is projected into the plane across the axis and its angle normalized
            // to [0, 2π). A start point lying on the axis leaves baseTheta at 0.
            double baseTheta = 0.0;
            if (startPoint.HasValue && startPoint.Value.IsValid)
            {
                Vector3d toStart = startPoint.Value - axisBase;
                double zDot = Vector3d.Multiply(toStart, axisDir);
                Vector3d radial = toStart - axisDir * zDot;
                if (radial.Unitize())
                {
                    double xDot = Vector3d.Multiply(radial, axisX);
                    double yDot = Vector3d.Multiply(radial, axisY);
                    baseTheta = Math.Atan2(yDot, xDot);
                    if (baseTheta < 0) baseTheta += 2.0 * Math.PI;
                }
            }

            // intersectionGeom is the array form RayShoot needs, used only when no tracking mesh
            // exists.
            var intersectionGeom = new GeometryBase[] { geometry };
            // A Brep or Extrusion is meshed with default parameters plus SimplePlanes, and every
            // resulting piece is appended into one mesh. If meshing fails, trackingMesh stays null
            // and the mesh-based branches are skipped.
            Mesh trackingMesh = geometry as Mesh;
            if (trackingMesh == null && (geometry is Brep || geometry is Extrusion))
            {
                var b = geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
                if (b != null)
                {
                    var meshingParams = MeshingParameters.Default;
                    meshingParams.SimplePlanes = true;
                    Mesh[] meshes = Mesh.CreateFromBrep(b, meshingParams);
                    if (meshes != null && meshes.Length > 0)
                    {
                        trackingMesh = new Mesh();
                        foreach (var m in meshes) trackingMesh.Append(m);
                    }
                }
            }

            // The guide radius lies outside every box corner, so radial lines from the axis end
            // outside the geometry.
            double outerRadius = ComputeOuterGuideRadius(bbox, center, axisDir, tolerance);

            // Auto-check for undercuts if in RadialFirstHit mode
            bool hasUndercuts = false;
            // A sparse pre-check. Undercuts it misses are still caught chunk by chunk by the
            // multi-hit test in the main loop.
            if (intersectionMethod == FdmVaseIntersectionMethod.RadialFirstHit)
            {
                if (CheckForUndercuts(geometry, axisBase, axisDir, axisX, axisY, usableSpan, outerRadius, tolerance))
                {
                    hasUndercuts = true;
                }
            }

            // The guide, axis and parameter lists are only allocated for modes that need them, and
            // they stay index-aligned with each other. allPoints collects the final deduplicated
            // spiral points.
            var allPoints = new List<Point3d>();
            List<Point3d> allOuterPts = null;
            List<Point3d> allAxisPts = null;
            List<(double z, double theta)> allSpiralParams = null;
            if (hasUndercuts || intersectionMethod == FdmVaseIntersectionMethod.MeshMeshTracking || 
                intersectionMethod == FdmVaseIntersectionMethod.MeshMeshLengthSampling || 
                intersectionMethod == FdmVaseIntersectionMethod.MeshMeshConstantRake ||
                intersectionMethod == FdmVaseIntersectionMethod.MeshMeshConstantRakeAngular)
            {
                allOuterPts = new List<Point3d>();
                allAxisPts = new List<Point3d>();
                allSpiralParams = new List<(double z, double theta)>();
            }

            bool hasMeshSpiral = false;
            List<Point3d> meshSampledPoints = null;
            bool hasConstantRakeMeshSpiral = false;
            List<Point3d> constantRakeMeshSampledPoints = null;
            bool hasConstantRakeAngularMeshSpiral = false;
            List<Point3d> constantRakeAngularMeshSampledPoints = null;
            // Warm-starts each Newton solve from the previous root. idx only increases, so the
            // next root lies close by.
            double previousU = 0.0;
            long step_idx = 0;
            bool done = false;

            // Each pass generates up to SpiralChunkSize parameters and then resolves them. The
            // loop ends when idx passes maxRange, z reaches spiralMaxZ, or a pass produces
            // nothing.
            while (!done)
            {
                var curChunkSpiralParams = new List<(double z, double theta)>(SpiralChunkSize);

                for (int c = 0; c < SpiralChunkSize; ++c)
                {
                    // idx counts turns: sample k sits at k/divisions turns.
                    double idx = step_idx * step;

                    if (idx > maxRange + 2.3283064365386963e-10)
                    {
                        done = true;
                        break;
                    }

                    double u = EvaluateInverseW(idx, previousU);
                    previousU = u;

                    double z = usableSpan * u;
                    // This z limit normally ends the spiral before maxRange does.
                    if (z >= spiralMaxZ)
                    {
                        done = true;
                        break;
                    }

                    // Without alternation, theta advances by exactly one full turn per unit of
                    // idx, offset by the start angle.
                    double theta = alternatingPattern
                        ? (2.0 * Math.PI * alternatingFactor * idx) + baseTheta
                        : (2.0 * Math.PI * idx) + baseTheta;

                    curChunkSpiralParams.Add((z, theta));
                    step_idx++;
                }

                if (curChunkSpiralParams.Count == 0)
                {
                    break;
                }

                // The direct path, taken only while no undercut has been found. Results are
                // collected per index so a mid-chunk abort discards the whole chunk.
                if (intersectionMethod == FdmVaseIntersectionMethod.RadialFirstHit && !hasUndercuts)
                {
                    Point3d?[] chunkResults = new Point3d?[curChunkSpiralParams.Count];
                    bool foundMultiHit = false;

                    for (int idx = 0; idx < curChunkSpiralParams.Count; idx++)
                    {
                        var (z, theta) = curChunkSpiralParams[idx];
                        // Succeeds only on exactly one hit along the bounded segment from the axis
                        // to the guide radius. Misses leave null entries, which become gaps.
                        bool success = TryRadialIntersection(geometry, trackingMesh, axisBase, axisDir, axisX, axisY, z, theta, outerRadius, tolerance, out Point3d hitPoint, out bool isMultiHit);

                        if (isMultiHit)
                        {
                            foundMultiHit = true;
                            break;
                        }

                        if (success)
                        {
                            chunkResults[idx] = hitPoint;
                        }
                    }

                    // hasUndercuts now stays set, so later chunks go straight to the guide-point
                    // branch. Points already placed from earlier chunks stay in allPoints.
                    if (foundMultiHit)
                    {
                        hasUndercuts = true;
                        if (allOuterPts == null)
                        {
                            allOuterPts = new List<Point3d>();
                            allAxisPts = new List<Point3d>();
                            allSpiralParams = new List<(double z, double theta)>();
                        }

                        // Record this entire chunk for the mesh-mesh fallback
                        foreach (var (z, theta) in curChunkSpiralParams)
                        {
                            // The guide point lies on the outer cylinder at this sample's height
                            // and angle.
                            var fallbackDir = axisX * Math.Cos(theta) + axisY * Math.Sin(theta);
                            allOuterPts.Add(axisBase + axisDir * z + (fallbackDir * outerRadius));
                            allAxisPts.Add(axisBase + axisDir * z);
                            allSpiralParams.Add((z, theta));
                        }
                    }
                    else
                    {
                        // Chunk succeeded. Lay down the points sequentially.
                        for (int idx = 0; idx < chunkResults.Length; idx++)
                        {
                            if (chunkResults[idx].HasValue)
                            {
                                var hp = chunkResults[idx].Value;
                                // A hit within tolerance of the previous point is dropped, so
                                // consecutive duplicates never reach the polyline.
                                if (allPoints.Count == 0 || hp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance)
                                {
                                    allPoints.Add(hp);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // The lists are non-null here, because they were allocated either for these
                    // modes or on the undercut switch.
                    foreach (var (z, theta) in curChunkSpiralParams)
                    {
                        var radial = axisX * Math.Cos(theta) + axisY * Math.Sin(theta);
                        Point3d outerPoint = axisBase + axisDir * z + (radial * outerRadius);
                        Point3d axisPoint = axisBase + axisDir * z;
                        allOuterPts.Add(outerPoint);
                        allAxisPts.Add(axisPoint);
                        allSpiralParams.Add((z, theta));
                    }
                    // Do not dedupe here. Every guide and axis point is kept so that
                    // both arrays stay in 1:1 correspondence.
                }
            }

            // Holds the joined mesh-intersection curve. In angular mode it is later replaced by
            // the reprojected polyline, and it is returned as the preserved spiral.
            Curve meshCurveToUse = null;

            // Undercut fallback and plain tracking share this path: mesh spiral points when
            // available, otherwise a nearest ray hit for every spiral parameter.
            if (hasUndercuts || intersectionMethod == FdmVaseIntersectionMethod.MeshMeshTracking)
            {
                // TryBuildMeshMeshSpiral needs at least two guide points to form one fan triangle.
                if (trackingMesh != null && trackingMesh.IsValid && allOuterPts.Count >= 2)
                {
                    GlobalDebugger.Start("[vasemode] TryBuildMeshMeshSpiral");
                    hasMeshSpiral = TryBuildMeshMeshSpiral(
                        trackingMesh,
                        axisBase,
                        axisDir,
                        axisX,
                        axisY,
                        allOuterPts,
                        allAxisPts,
                        allSpiralParams,
                        startPoint,
                        tolerance,
                        divisions,
                        out meshSampledPoints,
                        out meshCurveToUse);
                    GlobalDebugger.Stop("[vasemode] TryBuildMeshMeshSpiral", "[vasemode] TryBuildMeshMeshSpiral Total");
                }

                if (hasMeshSpiral && meshSampledPoints != null && meshSampledPoints.Count > 1)
                {
                    foreach (var pt in meshSampledPoints)
                    {
                        if (allPoints.Count == 0 || pt.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(pt);
                    }
                }
                else if (allSpiralParams != null)
                {
                    foreach (var pPar in allSpiralParams)
                    {
                        // Uses the tracking mesh when it exists and RayShoot on the original
                        // geometry otherwise. Samples with no hit are skipped.
                        if (TryRayHit(trackingMesh, intersectionGeom, axisBase, axisDir, axisX, axisY, pPar.z, pPar.theta, out var hp))
                        {
                            if (allPoints.Count == 0 || hp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(hp);
                        }
                    }
                }
            }
            else if (intersectionMethod == FdmVaseIntersectionMethod.MeshMeshLengthSampling)
            {
                // Same mesh construction as tracking, but the joined curve is used instead of the
                // theta-walked points.
                if (trackingMesh != null && trackingMesh.IsValid && allOuterPts.Count >= 2)
                {
                    GlobalDebugger.Start("[vasemode] TryBuildMeshMeshSpiral (LengthSampling)");
                    hasMeshSpiral = TryBuildMeshMeshSpiral(
                        trackingMesh, axisBase, axisDir, axisX, axisY,
                        allOuterPts, allAxisPts, allSpiralParams, startPoint,
                        tolerance, divisions, out meshSampledPoints, out meshCurveToUse);
                    GlobalDebugger.Stop("[vasemode] TryBuildMeshMeshSpiral (LengthSampling)", "[vasemode] TryBuildMeshMeshSpiral (LengthSampling) Total");
                }

                // Resamples at a fixed arc length, defaulting to 10 × tolerance (0.01 at tolerance
                // 0.001). These points are added without deduplication.
                if (hasMeshSpiral && meshCurveToUse != null && meshCurveToUse.IsValid)
                {
                    double sampledStep = sampleDistance > 0 ? sampleDistance : (tolerance * 10);
                    var sampled = ResampleByLength(meshCurveToUse, sampledStep, tolerance);
                    if (sampled != null && sampled.Count >= 2)
                    {
                        allPoints.AddRange(sampled);
                    }
                }

                // Fallback to ray hits if still empty
                if (allPoints.Count == 0 && allSpiralParams != null)
                {
                    // Runs only when length sampling produced nothing.
                    foreach (var pPar in allSpiralParams)
                    {
                        if (TryRayHit(trackingMesh, intersectionGeom, axisBase, axisDir, axisX, axisY, pPar.z, pPar.theta, out var hp))
                        {
                            if (allPoints.Count == 0 || hp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(hp);
                        }
                    }
                }
            }
            else if (intersectionMethod == FdmVaseIntersectionMethod.MeshMeshConstantRake)
            {
                // Builds the same mesh curve, then re-derives each point's height from its index
                // and its angle from its position.
                if (trackingMesh != null && trackingMesh.IsValid && allOuterPts.Count >= 2)
                {
                    GlobalDebugger.Start("[vasemode] TryBuildMeshMeshSpiral (ConstantRake)");
                    hasConstantRakeMeshSpiral = TryBuildMeshMeshSpiral(
                        trackingMesh, axisBase, axisDir, axisX, axisY,
                        allOuterPts, allAxisPts, allSpiralParams, startPoint,
                        tolerance, divisions, out constantRakeMeshSampledPoints, out meshCurveToUse);
                    GlobalDebugger.Stop("[vasemode] TryBuildMeshMeshSpiral (ConstantRake)", "[vasemode] TryBuildMeshMeshSpiral (ConstantRake) Total");
                }

                if (hasConstantRakeMeshSpiral && meshCurveToUse != null && meshCurveToUse.IsValid)
                {
                    double sampledStep = sampleDistance > 0 ? sampleDistance : (tolerance * 10);
                    var sampled = ResampleByLength(meshCurveToUse, sampledStep, tolerance);

                    if (sampled != null && sampled.Count >= 2)
                    {
                        // Heights are spread evenly over the band by index. For example, 5 samples
                        // get z = 0, 0.25, 0.5, 0.75 and 1.0 × usableSpan, whatever their actual
                        // heights.
                        int numPts = sampled.Count;
                        for (int i = 0; i < numPts; i++)
                        {
                            Point3d p = sampled[i];
                            // Reconstruct normalized ranking along the length
                            double u = (double)i / (numPts - 1);
                            double z = u * usableSpan;

                            // Reconstruct theta
                            Vector3d toP = p - axisBase;
                            double px = Vector3d.Multiply(toP, axisX);
                            double py = Vector3d.Multiply(toP, axisY);
                            double estimatedTheta = Math.Atan2(py, px);

                            if (TryRayHit(trackingMesh, intersectionGeom, axisBase, axisDir, axisX, axisY, z, estimatedTheta, out var hp))
                            {
                                if (allPoints.Count == 0 || hp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(hp);
                            }
                            else
                            {
                                // On a miss, the sampled point's radial offset is kept but moved
                                // to the reassigned height.
                                Point3d fallbackHp = axisBase + axisDir * z + (axisX * px + axisY * py);
                                if (allPoints.Count == 0 || fallbackHp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(fallbackHp);
                            }
                        }
                    }
                }

                // Fallback to ray hits if still empty
                if (allPoints.Count == 0 && allSpiralParams != null)
                {
                    // Runs only when the constant-rake pass produced nothing.
                    foreach (var pPar in allSpiralParams)
                    {
                        if (TryRayHit(trackingMesh, intersectionGeom, axisBase, axisDir, axisX, axisY, pPar.z, pPar.theta, out var hp))
                        {
                            if (allPoints.Count == 0 || hp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(hp);
                        }
                    }
                }
            }
            else if (intersectionMethod == FdmVaseIntersectionMethod.MeshMeshConstantRakeAngular)
            {
                // Like constant rake, but the reprojected points become a polyline that is
                // theta-walked again.
                if (trackingMesh != null && trackingMesh.IsValid && allOuterPts.Count >= 2)
                {
                    GlobalDebugger.Start("[vasemode] TryBuildMeshMeshSpiral (ConstantRakeAngular)");
                    hasConstantRakeAngularMeshSpiral = TryBuildMeshMeshSpiral(
                        trackingMesh, axisBase, axisDir, axisX, axisY,
                        allOuterPts, allAxisPts, allSpiralParams, startPoint,
                        tolerance, divisions, out constantRakeAngularMeshSampledPoints, out meshCurveToUse);
                    GlobalDebugger.Stop("[vasemode] TryBuildMeshMeshSpiral (ConstantRakeAngular)", "[vasemode] TryBuildMeshMeshSpiral (ConstantRakeAngular) Total");
                }

                if (hasConstantRakeAngularMeshSpiral && meshCurveToUse != null && meshCurveToUse.IsValid)
                {
                    // The step is a third of the curve length per spiral parameter, bounded below
                    // by sampledStep and above by 1.5. For example, length 1000 and 5001
                    // parameters give spacing 0.2 and threshold 0.0667. With tolerance 0.001,
                    // sampledStep is 0.02, so the step is 0.0667. The fallback count applies only
                    // when there is no parameter list.
                    double meshLength = meshCurveToUse.GetLength();
                    int count = Math.Max(2, allSpiralParams?.Count ?? Math.Max(divisions * 4, 256));
                    double spacing = meshLength / Math.Max(1, count - 1);
                    double rangeThreshold = spacing / 3.0;

                    double sampledStep = Math.Max(tolerance * 20, 0.02);
                    double upperLimit = Math.Max(sampledStep, Math.Min(1.5, rangeThreshold));
                    if (!RhinoMath.IsValidDouble(upperLimit) || upperLimit <= 0) upperLimit = 0.1;

                    var sampled = ResampleByLength(meshCurveToUse, upperLimit, tolerance);

                    if (sampled != null && sampled.Count >= 2)
                    {
                        int numPts = sampled.Count;
                        // Unlike constant rake, points are not deduplicated here.
                        // ResampleWithThetaWalking works on the raw sequence.
                        var finalPts = new System.Collections.Generic.List<Point3d>(numPts);
                        for (int i = 0; i < numPts; i++)
                        {
                            Point3d p = sampled[i];
                            // Reconstruct normalized ranking along the length
                            double u = (double)i / (numPts - 1);
                            double z = u * usableSpan;

                            // Reconstruct theta
                            Vector3d toP = p - axisBase;
                            double px = Vector3d.Multiply(toP, axisX);
                            double py = Vector3d.Multiply(toP, axisY);
                            double estimatedTheta = Math.Atan2(py, px);

                            if (TryRayHit(trackingMesh, intersectionGeom, axisBase, axisDir, axisX, axisY, z, estimatedTheta, out var hp))
                            {
                                finalPts.Add(hp);
                            }
                            else
                            {
                                finalPts.Add(axisBase + axisDir * z + (axisX * px + axisY * py));
                            }
                        }

                        if (finalPts.Count >= 2)
                        {
                            // Replacing meshCurveToUse means the preserved curve returned for this
                            // mode is the reprojected polyline, not the raw mesh intersection.
                            var angularPoly = new Polyline(finalPts);
                            if (angularPoly.IsValid)
                            {
                                Curve angularCurve = new PolylineCurve(angularPoly);
                                meshCurveToUse = angularCurve;

                                // Resample it further with theta walking
                                var sampledPoints = ResampleWithThetaWalking(angularCurve, allSpiralParams, axisBase, axisDir, axisX, axisY, outerRadius, tolerance, divisions);
                                foreach (var pt in sampledPoints)
                                {
                                    if (allPoints.Count == 0 || pt.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance) allPoints.Add(pt);
                                }
                            }
                        }
                    }
                }

                // Fallback to ray hits if still empty
                if (allPoints.Count == 0 && allSpiralParams != null)
                {
                    foreach (var pPar in allSpiralParams)
                    {
                        if (TryRayHit(trackingMesh, intersectionGeom, axisBase, axisDir, axisX, axisY, pPar.z, pPar.theta, out var hp))
                        {
                            if (allPoints.Count == 0 || hp.DistanceToSquared(allPoints[allPoints.Count - 1]) > tolerance * tolerance)
                                allPoints.Add(hp);
                        }
                    }
                }
            }

            // At least two points are needed. A single point gives no spiral curve, though
            // contours may still make the result succeed.
            Curve spiralCurve = null;
            if (allPoints.Count >= 2)
            {
                var polyline = new Polyline(allPoints);
                if (polyline.IsValid)
                {
                    spiralCurve = new PolylineCurve(polyline);
                }
            }

            // The start band begins at the bottom extent and the end band at the bottom of the end
            // shift. Both are normalized against the full raw span, so field lookups match the
            // spiral's mapping.
            var contoursStart = BuildContours(
                shifts, minParam, minParam, rawSpan, axisDir, center, geometry, field, tolerance
            );

            var contoursEnd = BuildContours(
                endShifts, maxParam - totalShiftEnd, minParam, rawSpan, axisDir, center, geometry, field, tolerance
            );

            // Fails only when neither the spiral nor either contour stack produced anything.
            if (spiralCurve == null && contoursStart.Count == 0 && contoursEnd.Count == 0)
            {
                return Failure("Spiral generation produced no geometry.");
            }

            // The raw mesh curve is exposed for every mode except undercut-free RadialFirstHit,
            // where none was built.
            var spiralPreserved = (intersectionMethod != FdmVaseIntersectionMethod.RadialFirstHit) || hasUndercuts ? meshCurveToUse : null;

            return FdmVaseModeGenerationResult.CreateSuccess(
                spiralCurve,
                spiralPreserved,
                contoursStart,
                contoursEnd
            );

            // Solves integral(u) = target with a damped Newton step. The derivative of the
            // integral is 1/height, so the step u - f/(1/h) becomes u - f·h. For example, with a
            // constant height of 0.2 and usableSpan 25, idx 10 gives target 0.4. The integral is
            // 5u, so u is 0.08 and z is 2.0.
            double EvaluateInverseW(double targetLayerUnits, double initialU)
            {
                if (usableSpan <= 0.0)
                {
                    return 0.0;
                }

                double target = targetLayerUnits / usableSpan;
                if (target <= 0.0)
                {
                    return 0.0;
                }

                // Targets past the total integral map to the top of the band.
                if (target >= g1)
                {
                    return 1.0;
                }

                double u = Math.Max(0.0, Math.Min(1.0, initialU));
                for (int iter = 0; iter < MaxNewtonIterations; ++iter)
                {
                    double g = integral.Evaluate(u);
                    double f = g - target;
                    if (Math.Abs(f) < NewtonTolerance)
                    {
                        break;
                    }

                    // The field is looked up at the same mapped parameter CumulativeIntegral uses,
                    // keeping the slope consistent with the table.
                    double uParam = uStart + u * (uEnd - uStart);
                    double wspiral = field.Evaluate(uParam);
                    double next = u - f * wspiral;
                    if (!RhinoMath.IsValidDouble(next))
                    {
                        next = 0.5 * u;
                    }
                    // An overshoot outside [0, 1] is replaced by the midpoint between u and the
                    // clamped value, rather than landing on a bound.
                    if (next < 0.0 || next > 1.0)
                    {
                        double clamped = Math.Max(0.0, Math.Min(1.0, next));
                        next = 0.5 * (u + clamped);
                    }

                    // If the step makes the residual worse, it is halved back toward u.
                    double gn = integral.Evaluate(next) - target;
                    if (Math.Abs(gn) > Math.Abs(f))
                    {
                        next = 0.5 * (u + next);
                    }

                    u = Math.Max(0.0, Math.Min(1.0, next));
                }

                return Math.Max(0.0, Math.Min(1.0, u));
            }
        }

        /// <summary>
        /// Walks upward from rangeStart in steps of the local layer height until the band's total
        /// shift is used. Each layer is sliced at its mid-height and the slice is moved up to the
        /// layer's top. The result holds one list of curves per non-empty layer. For example, a 1.0
        /// band with height 0.3 yields layers starting at 0, 0.3 and 0.6; the next top would be
        /// 1.2, past 1.0, so walking stops.
        /// </summary>
        private static List<List<Curve>> BuildContours(
            IEnumerable<double> shifts,
            double rangeStart,
            double minParam,
            double rawSpan,
            Vector3d axisDir,
            Point3d center,
            GeometryBase geometry,
            FdmLayerHeightField field,
            double tolerance)
        {
            var result = new List<List<Curve>>();
            // Negative entries still count as zero through the Max in the sum, matching Generate's
            // totals.
            var shiftList = shifts?.Where(RhinoMath.IsValidDouble).ToList() ?? new List<double>();
            double totalShift = shiftList.Sum(v => Math.Max(0.0, v));
            if (totalShift <= 2.3283064365386963e-10)
            {
                return result;
            }

            double processed = 0.0;
            double rangeEnd = rangeStart + totalShift;

            while (processed < totalShift - 1e-7)
            {
                double param = rangeStart + processed;
                double rawNormalized = rawSpan > MinLayerHeight
                    ? (param - minParam) / rawSpan
                    : 0.0;

                double fieldValue = field.Evaluate(rawNormalized);
                // Heights below 0.01 are floored there, so a zero or tiny field cannot stall the
                // walk.
                if (fieldValue < 0.01) fieldValue = 0.01;
                double halfHeight = fieldValue * 0.5;
                double paramMid = param + halfHeight;
                double paramTop = param + fieldValue;

                // A layer that would end past the band is dropped rather than truncated.
                if (paramTop > rangeEnd + 1e-7)
                {
                    break;
                }

                var contours = new List<Curve>();
                var plane = new Plane(center + axisDir * paramMid, axisDir);
                if (plane.IsValid)
                {
                    IEnumerable<Curve> outline = null;
                    // An Extrusion is converted to a Brep on every layer.
                    Brep brep = geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
                    if (brep != null)
                    {
                        if (Intersection.BrepPlane(brep, plane, tolerance, out var curves, out _) && curves != null)
                        {
                            outline = curves;
                        }
                    }
                    else if (geometry is Mesh mesh)
                    {
                        outline = Mesh.CreateContourCurves(mesh, plane, tolerance);
                    }

                    if (outline != null)
                    {
                        foreach (var curve in outline)
                        {
                            if (curve != null && curve.IsValid)
                            {
                                // The slice is taken at mid-height but moved up by half a layer,
                                // so each contour sits at its layer's top.
                                curve.Transform(Transform.Translation(axisDir * (paramTop - paramMid)));
                                contours.Add(curve);
                            }
                        }
                    }
                }

                // Layers whose slice yields no valid curve are skipped. The result can therefore
                // have fewer entries than layers walked.
                if (contours.Count > 0)
                {
                    result.Add(contours);
                }

                processed += fieldValue;
            }

            return result;
        }

        internal static FdmVaseModeGenerationResult Failure(string message)
        {
            return FdmVaseModeGenerationResult.Failure(message);
        }

        /// <summary>
        /// Takes the largest radial distance of any box corner from the axis through center, then
        /// adds padding of max(10 × tolerance, 0.001). For example, a farthest corner at radius 50
        /// with tolerance 0.001 gives 50.01. The final Max keeps the radius positive for a
        /// degenerate box.
        /// </summary>
        private static double ComputeOuterGuideRadius(BoundingBox bbox, Point3d center, Vector3d axisDir, double tolerance)
        {
            var corners = bbox.GetCorners();
            double maxRadius = 0.0;
            foreach (var corner in corners)
            {
                Vector3d delta = corner - center;
                double axial = Vector3d.Multiply(delta, axisDir);
                Vector3d radial = delta - axisDir * axial;
                maxRadius = Math.Max(maxRadius, radial.Length);
            }

            double padding = Math.Max(10.0 * tolerance, DefaultTolerance);
            return Math.Max(maxRadius + padding, padding * 2.0);
        }

        /// <summary>
        /// Pre-checks the geometry to see if a radial line crosses the surface multiple times.
        /// If true, the mesh-mesh tracking fallback is used.
        /// </summary>
        private static bool CheckForUndercuts(
            GeometryBase geometry,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double usableSpan,
            double outerRadius,
            double tolerance)
        {
            // 5 heights × 4 angles gives 20 probe segments. Each runs from the axis to the guide
            // radius, and the first one with more than one hit returns true.
            double[] normZ = { 0.1, 0.3, 0.5, 0.7, 0.9 };
            double[] thetas = { 0, Math.PI / 2, Math.PI, 3 * Math.PI / 2 };

            foreach (var z in normZ)
            {
                double absoluteZ = usableSpan * z;
                Point3d baseAxisPt = axisBase + axisDir * absoluteZ;

                foreach (var theta in thetas)
                {
                    Vector3d radial = axisX * Math.Cos(theta) + axisY * Math.Sin(theta);
                    Point3d outerPt = baseAxisPt + radial * outerRadius;
                    var lineToTest = new Line(baseAxisPt, outerPt);

                    int hitCount = 0;
                    if (geometry is Mesh mesh)
                    {
                        var pts = Intersection.MeshLine(mesh, lineToTest, out _);
                        hitCount = pts?.Length ?? 0;
                    }
                    else if (geometry is Brep brep)
                    {
                        Intersection.CurveBrep(lineToTest.ToNurbsCurve(), brep, tolerance, out _, out var pts);
                        hitCount = pts?.Length ?? 0;
                    }
                    else if (geometry is Extrusion ext)
                    {
                        var b = ext.ToBrep();
                        if (b != null)
                        {
                            Intersection.CurveBrep(lineToTest.ToNurbsCurve(), b, tolerance, out _, out var pts);
                            hitCount = pts?.Length ?? 0;
                        }
                    }

                    if (hitCount > 1)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Intersects the bounded segment from the axis point to the guide radius. Exactly one hit
        /// succeeds. No hit returns false with multiHit false. Several hits return false with
        /// multiHit true, which triggers the undercut switch in Generate.
        /// </summary>
        private static bool TryRadialIntersection(
            GeometryBase geometry,
            Mesh trackingMesh,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double z,
            double theta,
            double outerRadius,
            double tolerance,
            out Point3d hit,
            out bool multiHit)
        {
            hit = Point3d.Unset;
            multiHit = false;

            Point3d axisPoint = axisBase + (axisDir * z);
            Vector3d radial = axisX * Math.Cos(theta) + axisY * Math.Sin(theta);

            Point3d outerPoint = axisPoint + (radial * outerRadius);
            var lineToTest = new Line(axisPoint, outerPoint);

            Point3d[] pts = null;

            if (geometry is Mesh mesh)
            {
                pts = Intersection.MeshLine(mesh, lineToTest, out _);
            }
            else if (geometry is Brep brep)
            {
                Intersection.CurveBrep(lineToTest.ToNurbsCurve(), brep, tolerance, out _, out pts);
            }
            else if (geometry is Extrusion ext)
            {
                // An Extrusion is converted to a Brep on every call.
                var b = ext.ToBrep();
                if (b != null) Intersection.CurveBrep(lineToTest.ToNurbsCurve(), b, tolerance, out _, out pts);
            }

            if (pts != null && pts.Length > 0)
            {
                if (pts.Length > 1)
                {
                    // Undercut: the radial line hit multiple times. Let the caller fall back.
                    multiHit = true;
                    return false;
                }

                hit = pts[0];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Casts an unbounded ray outward from the axis and takes the first hit, so it never
        /// reports multiple hits. The tracking mesh is preferred; RayShoot on the original geometry
        /// is used only when no mesh exists.
        /// </summary>
        private static bool TryRayHit(
            Mesh mesh,
            GeometryBase[] geometryList,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double z,
            double theta,
            out Point3d hit)
        {
            hit = Point3d.Unset;
            Point3d axisPoint = axisBase + (axisDir * z);
            Vector3d radial = axisX * Math.Cos(theta) + axisY * Math.Sin(theta);
            if (!radial.Unitize())
            {
                return false;
            }

            var ray = new Ray3d(axisPoint, radial);
            if (mesh != null)
            {
                double t = Intersection.MeshRay(mesh, ray);
                // Non-finite or negative ray parameters are treated as a miss.
                if (RhinoMath.IsValidDouble(t) && t >= 0.0)
                {
                    hit = ray.PointAt(t);
                    return hit.IsValid;
                }

                return false;
            }

            var events = Intersection.RayShoot(geometryList, ray, 1);
            if (events != null && events.Length > 0)
            {
                var pt = events[0].Point;
                if (pt.IsValid)
                {
                    hit = pt;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same radial ray as TryRayHit, but mesh-only, and it also returns the hit face indices.
        /// </summary>
        private static bool TryProjectRadiallyToMesh(
            Mesh mesh,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double z,
            double theta,
            out Point3d projectedPoint,
            out int[] meshFaceIndices)
        {
            projectedPoint = Point3d.Unset;
            meshFaceIndices = Array.Empty<int>();
            if (mesh == null || !mesh.IsValid)
            {
                return false;
            }

            Vector3d radial = axisX * Math.Cos(theta) + axisY * Math.Sin(theta);
            if (!radial.Unitize())
            {
                return false;
            }

            Point3d axisPoint = axisBase + (axisDir * z);
            var ray = new Ray3d(axisPoint, radial);

            double rayT = Intersection.MeshRay(mesh, ray, out meshFaceIndices);
            if (!RhinoMath.IsValidDouble(rayT) || rayT < 0.0)
            {
                return false;
            }

            projectedPoint = ray.PointAt(rayT);
            return projectedPoint.IsValid;
        }


        /// <summary>
        /// For each pair of neighbouring guide points it adds a triangle (axis midpoint, guide i,
        /// guide i+1), forming a helical fan that is intersected with the mesh. Work is split
        /// across threads in chunks of divisions triangles. Each segment end is snapped in height
        /// onto the nearest spiral turn and reprojected radially. The joined curves give one best
        /// curve, which is oriented, theta-walked and deduplicated. guidePoints and axisPoints must
        /// have equal counts.
        /// </summary>
        private static bool TryBuildMeshMeshSpiral(
            Mesh geometryMesh,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            IReadOnlyList<Point3d> guidePoints,
            IReadOnlyList<Point3d> axisPoints,
            IReadOnlyList<(double z, double theta)> spiralParams,
            Point3d? startPoint,
            double tolerance,
            int divisions,
            out List<Point3d> sampledPoints,
            out Curve baseCurve)
        {
            sampledPoints = new List<Point3d>();
            baseCurve = null;

            // Generate already guarantees at least 3 divisions, so 360 only applies to other
            // callers.
            if (divisions <= 0) divisions = 360;

            if (geometryMesh == null || !geometryMesh.IsValid ||
                guidePoints == null || axisPoints == null ||
                guidePoints.Count < 2 || axisPoints.Count < 2 || guidePoints.Count != axisPoints.Count)
            {
                return false;
            }

            int gPointCount = guidePoints.Count;
            int stepCount = gPointCount - 1; // Number of adjacent strip segments
            // Ceiling division. For example, 1000 guide points give 999 steps, which with 36
            // divisions make 28 chunks.
            int chunkCount = (stepCount + divisions - 1) / divisions;

            // The bag has no order. Chunk pieces are put back in sequence only by the later global
            // join.
            var allPolylines = new ConcurrentBag<Polyline>();

            // Angles are reduced to [0, 2π) for the wedge tests. Heights are unchanged, because
            // FindZIndex's binary search expects z in ascending order.
            var spiralArray = new (double z, double theta)[spiralParams.Count];
            for (int i = 0; i < spiralParams.Count; i++)
            {
                var p = spiralParams[i];
                double normTheta = p.theta % (2.0 * Math.PI);
                if (normTheta < 0) normTheta += 2.0 * Math.PI;
                spiralArray[i] = (p.z, normTheta);
            }

            // axisDir is a unit vector here, so this factor is 1. It only matters for a non-unit
            // axis.
            double axisDirLenSq = axisDir.X * axisDir.X + axisDir.Y * axisDir.Y + axisDir.Z * axisDir.Z;
            double invAxisDirLenSq = axisDirLenSq > 1e-12 ? 1.0 / axisDirLenSq : 0.0;
            double twoPi = 2.0 * Math.PI;

            System.Threading.Tasks.Parallel.For(0, chunkCount, chunkIndex =>
            {
                var sa = spiralArray;
                var curLocalSegments = new List<Curve>();
                // This chunk covers triangles processed to endIdx - 1. The last chunk may be
                // shorter.
                int processed = chunkIndex * divisions;
                int endIdx = Math.Min(processed + divisions, stepCount);

                if (processed >= endIdx) return;

                var strip = new Mesh();
                for (int i = processed; i < endIdx; i++)
                {
                    Point3d lowP = guidePoints[i];
                    Point3d highP = guidePoints[i + 1];

                    // The fan's inner vertex sits on the axis midway between the two samples, so
                    // each triangle spans one angular step at about the right height.
                    Point3d avgP = (axisPoints[i] + axisPoints[i + 1]) * 0.5;

                    int startIdx = strip.Vertices.Count;
                    strip.Vertices.Add(avgP);        // i + 0
                    strip.Vertices.Add(lowP);        // i + 1
                    strip.Vertices.Add(highP);       // i + 2

                    strip.Faces.AddFace(startIdx, startIdx + 1, startIdx + 2);
                }

                strip.Normals.ComputeNormals();
                strip.Compact();

                if (strip.Faces.Count == 0) return;

                // Each returned line is a piece of the fan-mesh intersection. Their ends are
                // snapped below because the fan is only a piecewise-planar approximation of the
                // spiral.
                Line[] segments = Intersection.MeshMeshFast(geometryMesh, strip);
                if (segments == null || segments.Length == 0) return;

                foreach (var segment in segments)
                {
                    Point3d pFrom = segment.From;
                    Point3d pTo = segment.To;

                    // From snapping
                    Vector3d vFrom = pFrom - axisBase;
                    // Axial height and polar angle of the segment start in the spiral frame, with
                    // the angle in [0, 2π).
                    double zFrom = (vFrom * axisDir) * invAxisDirLenSq;
                    double radFxFrom = vFrom * axisX;
                    double radFyFrom = vFrom * axisY;
                    double thetaFrom = Math.Atan2(radFyFrom, radFxFrom);
                    if (thetaFrom < 0) thetaFrom += twoPi;

                    double bestZFrom = pFrom.Z;
                    double minDistZFrom = double.MaxValue;

                    // Tighter bisection bounds for massive speedup
                    int targetIdxFrom = FindZIndex(sa, zFrom);
                    if (targetIdxFrom == -1) targetIdxFrom = 0;

                    int startSearchFrom = Math.Min(sa.Length - 1, targetIdxFrom + 5);
                    int endSearchFrom = Math.Max(0, targetIdxFrom - 5);

                    for (int j = endSearchFrom; j < startSearchFrom; j++)
                    {
                        double zLower = sa[j].z;
                        double zUpper = sa[j + 1].z;
                        // Pairs more than one unit away in height are ignored.
                        if (zFrom < zLower - 1.0 || zFrom > zUpper + 1.0) continue;

                        double thetaLower = sa[j].theta;
                        double thetaUpper = sa[j + 1].theta;

                        // A wedge is the angular interval between two consecutive samples. When it
                        // wraps past 2π it becomes the union of two ranges, e.g. lower 6.2 and
                        // upper 0.1 means theta ≥ 6.2 or theta ≤ 0.1.
                        bool inWedge;
                        if (thetaUpper > thetaLower)
                            inWedge = thetaFrom >= thetaLower && thetaFrom <= thetaUpper;
                        else
                            inWedge = thetaFrom >= thetaLower || thetaFrom <= thetaUpper;

                        if (inWedge)
                        {
                            // Interpolates height linearly by angle across the wedge. For lower
                            // 6.2, upper 0.1 and theta 0.05: delta ≈ 0.1832, offset ≈ 0.1332, so
                            // wedgeT ≈ 0.727.
                            double delta = thetaUpper - thetaLower;
                            if (delta < 0) delta += twoPi;
                            double offset = thetaFrom - thetaLower;
                            if (offset < 0) offset += twoPi;
                            double wedgeT = delta > MinLayerHeight ? offset / delta : 0.0;

                            double z_est = zLower + (wedgeT * (zUpper - zLower));
                            double distZ = Math.Abs(z_est - zFrom);

                            // Of all matching wedges, the one whose estimate is closest to the
                            // measured height wins. This picks the spiral turn the point belongs
                            // to.
                            if (distZ < minDistZFrom)
                            {
                                minDistZFrom = distZ;
                                bestZFrom = z_est;
                            }
                        }
                    }

                    // If radial reprojection fails, this fallback keeps the original radial offset
                    // and moves it to the snapped height.
                    Point3d axisPtFrom = axisBase + axisDir * bestZFrom + (vFrom - axisDir * zFrom);
                    // Try to project along the theta/radial direction to the mesh.
                    Point3d projPtFrom;
                    int[] faceIdxFrom;
                    // Reprojects along the point's own angle at the snapped height, so the
                    // endpoint lands on the mesh surface on the chosen turn.
                    if (TryProjectRadiallyToMesh(geometryMesh, axisBase, axisDir, axisX, axisY, bestZFrom, thetaFrom, out projPtFrom, out faceIdxFrom))
                    {
                        pFrom = projPtFrom;
                    }
                    else
                    {
                        pFrom = axisPtFrom;
                    }

                    // To snapping
                    Vector3d vTo = pTo - axisBase;
                    // The end point goes through the same snap and reprojection as the start
                    // point.
                    double zTo = (vTo * axisDir) * invAxisDirLenSq;
                    double radFxTo = vTo * axisX;
                    double radFyTo = vTo * axisY;
                    double thetaTo = Math.Atan2(radFyTo, radFxTo);
                    if (thetaTo < 0) thetaTo += twoPi;

                    double bestZTo = pTo.Z;
                    double minDistZTo = double.MaxValue;

                    // Tighter bisection bounds for massive speedup
                    int targetIdxTo = FindZIndex(sa, zTo);
                    if (targetIdxTo == -1) targetIdxTo = 0;

                    int startSearchTo = Math.Min(sa.Length - 1, targetIdxTo + 5);
                    int endSearchTo = Math.Max(0, targetIdxTo - 5);

                    for (int j = endSearchTo; j < startSearchTo; j++)
                    {
                        double zLower = sa[j].z;
                        double zUpper = sa[j + 1].z;
                        if (zTo < zLower - 1.0 || zTo > zUpper + 1.0) continue;

                        double thetaLower = sa[j].theta;
                        double thetaUpper = sa[j + 1].theta;

                        bool inWedge;
                        if (thetaUpper > thetaLower)
                            inWedge = thetaTo >= thetaLower && thetaTo <= thetaUpper;
                        else
                            inWedge = thetaTo >= thetaLower || thetaTo <= thetaUpper;

                        if (inWedge)
                        {
                            double delta = thetaUpper - thetaLower;
                            if (delta < 0) delta += twoPi;
                            double offset = thetaTo - thetaLower;
                            if (offset < 0) offset += twoPi;
                            double wedgeT = delta > MinLayerHeight ? offset / delta : 0.0;

                            double z_est = zLower + (wedgeT * (zUpper - zLower));
                            double distZ = Math.Abs(z_est - zTo);

                            if (distZ < minDistZTo)
                            {
                                minDistZTo = distZ;
                                bestZTo = z_est;
                            }
                        }
                    }

                    Point3d axisPtTo = axisBase + axisDir * bestZTo + (vTo - axisDir * zTo);
                    Point3d projPtTo;
                    int[] faceIdxTo;
                    if (TryProjectRadiallyToMesh(geometryMesh, axisBase, axisDir, axisX, axisY, bestZTo, thetaTo, out projPtTo, out faceIdxTo))
                    {
                        pTo = projPtTo;
                    }
                    else
                    {
                        pTo = axisPtTo;
                    }

                    // Each segment becomes a straight line between its two snapped and reprojected
                    // ends.
                    curLocalSegments.Add(new LineCurve(pFrom, pTo));
                }

                if (curLocalSegments.Count > 0)
                {
                    // Join the segments of this chunk and store them safely in concurrent bag
                    Curve[] jc = Curve.JoinCurves(curLocalSegments, tolerance * 2.1, compressTolerance: false);
                    foreach (var crv in jc)
                    {
                        if (crv.TryGetPolyline(out Polyline pl))
                        {
                            allPolylines.Add(pl);
                        }
                    }
                }
            });

            if (allPolylines.IsEmpty)
            {
                return false;
            }

            var allCurves = new List<Curve>();
            foreach (var pl in allPolylines)
            {
                if (pl != null && pl.IsValid && pl.Count >= 2)
                {
                    allCurves.Add(new PolylineCurve(pl));
                }
            }

            if (allCurves.Count == 0)
            {
                return false;
            }

            // The global join links chunk pieces across chunk boundaries. If it returns nothing,
            // the unjoined pieces are searched instead.
            Curve[] glued = Curve.JoinCurves(allCurves, tolerance * 2.1, compressTolerance: false);
            Curve[] searchList = glued != null && glued.Length > 0 ? glued : allCurves.ToArray();

            if (searchList.Length == 0) return false;

            Curve best = null;
            // With a start point, the curve whose nearer endpoint is closest to it wins. Squared
            // distances within tolerance² count as ties and go to the longer curve. Without a
            // start point, the longest curve wins.
            if (startPoint.HasValue && startPoint.Value.IsValid)
            {
                double minDist = double.PositiveInfinity;
                double maxLen = double.NegativeInfinity;

                foreach (var c in searchList)
                {
                    if (c == null || !c.IsValid) continue;

                    Point3d ts = c.PointAtStart;
                    Point3d te = c.PointAtEnd;

                    double dist = Math.Min(ts.DistanceToSquared(startPoint.Value), te.DistanceToSquared(startPoint.Value));
                    double len = c.GetLength();

                    if (dist < minDist || (Math.Abs(dist - minDist) <= tolerance * tolerance && len > maxLen))
                    {
                        minDist = dist;
                        maxLen = len;
                        best = c;
                    }
                }
                GlobalDebugger.LogUnlimited($"[vasemode] Picked best curve by distance to start point. Best distance: {Math.Sqrt(minDist):F4}, Length: {maxLen:F2}", false);
            }
            else
            {
                double maxLen = double.NegativeInfinity;
                foreach (var c in searchList)
                {
                    if (c == null || !c.IsValid) continue;
                    double len = c.GetLength();
                    if (len > maxLen)
                    {
                        maxLen = len;
                        best = c;
                    }
                }
                GlobalDebugger.LogUnlimited($"[vasemode] Picked best curve by length. Best length: {maxLen:F2}", false);
            }

            if (best == null || !best.IsValid) return false;

            // The duplicate keeps the joined output unchanged. baseCurve is this same object, so
            // the reversal below applies to it too.
            best = best.DuplicateCurve();
            baseCurve = best;

            // Reversal check based on proximity to startPoint or position along the axis
            if (startPoint.HasValue && startPoint.Value.IsValid)
            {
                double dToStart = best.PointAtStart.DistanceToSquared(startPoint.Value);
                double dToEnd = best.PointAtEnd.DistanceToSquared(startPoint.Value);
                if (dToEnd < dToStart)
                {
                    best.Reverse();
                }
            }
            else
            {
                // Without a start point, the curve is oriented to start at its lower end along the
                // axis.
                double distZStart = Vector3d.Multiply(best.PointAtStart - axisBase, axisDir);
                double distZEnd = Vector3d.Multiply(best.PointAtEnd - axisBase, axisDir);
                if (distZEnd < distZStart)
                {
                    best.Reverse();
                }
            }

            // Passes the full spiral parameters so the resampled angular steps match the generated
            // spiral's steps.
            sampledPoints = ResampleWithThetaWalking(best, spiralParams, axisBase, axisDir, axisX, axisY, ComputeOuterGuideRadius(geometryMesh.GetBoundingBox(true), axisBase, axisDir, tolerance), tolerance, divisions);

            if (sampledPoints.Count == 0)
            {
                GlobalDebugger.LogUnlimited("[vasemode] ResampleWithThetaWalking returned 0 points.", false);
                return false;
            }
            else
            {
                GlobalDebugger.LogUnlimited($"[vasemode] Resampled to {sampledPoints.Count} points.", false);
            }

            // Removes consecutive points within tolerance, which theta walking can produce where
            // the curve barely turns.
            double deduplicateTolSq = tolerance * tolerance;
            var dedupedPoints = new System.Collections.Generic.List<Point3d>(sampledPoints.Count);
            foreach (var pt in sampledPoints)
            {
                if (dedupedPoints.Count == 0 || pt.DistanceToSquared(dedupedPoints[dedupedPoints.Count - 1]) > deduplicateTolSq)
                {
                    dedupedPoints.Add(pt);
                }
            }
            sampledPoints = dedupedPoints;

            if (sampledPoints.Count < 2)
            {
                GlobalDebugger.LogUnlimited($"[vasemode] After deduplication, point count is too low: {sampledPoints.Count}", false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Binary search over indices 0 to Length - 2 for the last sample whose z is at or below
        /// targetZ. It returns -1 for fewer than two samples or a target below the first z. For
        /// example, z = [0, 0.1, 0.2, 0.3] and target 0.15 return 1.
        /// </summary>
        private static int FindZIndex(ReadOnlySpan<(double z, double theta)> spiralParams, double targetZ)
        {
            int left = 0;
            int right = spiralParams.Length - 2;
            if (right < 0) return -1;
            int result = -1;
            while (left <= right)
            {
                int mid = (left + right) / 2;
                if (spiralParams[mid].z <= targetZ)
                {
                    result = mid;
                    left = mid + 1;
                }
                else
                {
                    right = mid - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Resamples a curve at target angles rather than lengths. It unwraps each vertex's angle
        /// and builds a target sequence, then linearly interpolates height and radius wherever a
        /// segment crosses a target. Each point is rebuilt at the exact target angle. The output
        /// always starts at the first vertex and ends at the last one unless they coincide.
        /// </summary>
        private static List<Point3d> ResampleWithThetaWalking(
            Curve curve,
            IReadOnlyList<(double z, double theta)> spiralParams,
            Point3d axisBase,
            Vector3d axisDir,
            Vector3d axisX,
            Vector3d axisY,
            double outerRadius,
            double tolerance,
            int divisions)
        {
            var sampled = new List<Point3d>();
            if (curve == null || !curve.IsValid || divisions < 3) return sampled;

            Polyline pl = null;
            if (curve.TryGetPolyline(out var p))
                pl = p;
            else
            {
                // Only the tolerance arguments are set. The zero arguments leave angle, aspect and
                // length limits unconstrained.
                var pc = curve.ToPolyline(0, 0, 0.0, 0.0, 0.0, tolerance, tolerance, 0.0, true);
                if (pc != null) pl = pc.ToPolyline();
            }

            if (pl == null || pl.Count < 2) return sampled;

            sampled.Add(pl[0]);

            double twoPi = 2.0 * Math.PI;
            int count = pl.Count;
            var unwrappedTheta = new double[count];
            var zArr = new double[count];
            var rArr = new double[count];

            Vector3d first = pl[0] - axisBase;
            double pathX = first * axisX;
            double pathY = first * axisY;
            double th0 = Math.Atan2(pathY, pathX);
            if (th0 < 0) th0 += twoPi;

            unwrappedTheta[0] = th0;
            zArr[0] = first * axisDir;
            rArr[0] = Math.Sqrt(pathX * pathX + pathY * pathY);

            double prevTheta = th0;

            for (int idx = 1; idx < count; idx++)
            {
                Vector3d diff = pl[idx] - axisBase;
                double dx = diff * axisX;
                double dy = diff * axisY;

                double th = Math.Atan2(dy, dx);
                if (th < 0) th += twoPi;

                // Steps larger than π are taken as wraps, so the angle stays continuous. For
                // example, going from 6.2 to 0.1 gives dTh = -6.1 + 2π ≈ 0.183.
                double dTh = th - prevTheta;
                if (dTh > Math.PI) dTh -= twoPi;
                else if (dTh < -Math.PI) dTh += twoPi;

                unwrappedTheta[idx] = unwrappedTheta[idx - 1] + dTh;
                zArr[idx] = diff * axisDir;
                rArr[idx] = Math.Sqrt(dx * dx + dy * dy);

                prevTheta = th;
            }

            // Direction is judged from net winding only, so the target steps follow the curve's
            // overall sense.
            bool isAscending = unwrappedTheta[count - 1] >= unwrappedTheta[0];

            double[] targetThetas;

            if (spiralParams != null && spiralParams.Count >= 2)
            {
                int spIdxCount = spiralParams.Count;
                targetThetas = new double[spIdxCount];
                // Targets start at the curve's own first angle and copy the spiral's successive
                // angle increments. Negative increments are reduced mod 2π, and zero or invalid
                // ones become 2π/divisions.
                targetThetas[0] = unwrappedTheta[0];

                double targetStepOffset = twoPi / Math.Max(3, divisions);
                for (int i = 1; i < spIdxCount; i++)
                {
                    double deltaTh = spiralParams[i].theta - spiralParams[i - 1].theta;
                    if (!RhinoMath.IsValidDouble(deltaTh))
                    {
                        deltaTh = targetStepOffset;
                    }
                    else if (deltaTh < 0)
                    {
                        deltaTh %= twoPi;
                        if (deltaTh < 0) deltaTh += twoPi;
                        if (deltaTh <= 1e-12) deltaTh = targetStepOffset;
                    }
                    else if (deltaTh <= 1e-12)
                    {
                        deltaTh = targetStepOffset;
                    }

                    // Mirrors the increments when the curve winds backward, so the targets stay
                    // inside its angular sweep.
                    if (!isAscending) deltaTh = -deltaTh;

                    targetThetas[i] = targetThetas[i - 1] + deltaTh;
                }
            }
            else
            {
                // Uniform steps sized to cover the whole sweep. For example, a 4π sweep with 4
                // divisions uses π/2 steps and 9 targets.
                double step = twoPi / Math.Max(3, divisions);
                double signedStep = isAscending ? Math.Abs(step) : -Math.Abs(step);

                double totalDelta = unwrappedTheta[count - 1] - unwrappedTheta[0];
                int estCount = Math.Max(2, (int)Math.Ceiling(Math.Abs(totalDelta) / Math.Abs(step)) + 1);

                targetThetas = new double[estCount];
                targetThetas[0] = unwrappedTheta[0];

                for (int i = 1; i < estCount; i++)
                {
                    targetThetas[i] = targetThetas[i - 1] + signedStep;
                }
            }

            // Targets equal to the starting angle are skipped, since the first vertex is already
            // in the output.
            int tIdx = 0;
            while (tIdx < targetThetas.Length && Math.Abs(targetThetas[tIdx] - unwrappedTheta[0]) <= 1e-10)
            {
                tIdx++;
            }

            // tIdx carries over between segments, so each target is used at most once. Segments
            // with no angle change are skipped and produce no samples.
            for (int i = 0; i < count - 1; i++)
            {
                double thBefore = unwrappedTheta[i];
                double thAfter = unwrappedTheta[i + 1];
                double segDelta = thAfter - thBefore;

                if (Math.Abs(segDelta) < 1e-12) continue;

                double zBefore = zArr[i];
                double zAfter = zArr[i + 1];
                double rBefore = rArr[i];
                double rAfter = rArr[i + 1];

                bool increasing = segDelta > 0;

                while (tIdx < targetThetas.Length)
                {
                    double targetTh = targetThetas[tIdx];

                    bool beforeOrEqualBefore = increasing
                        ? targetTh <= thBefore + 1e-12
                        : targetTh >= thBefore - 1e-12;

                    // Targets already behind the segment start are dropped, which happens when the
                    // curve reverses direction locally.
                    if (beforeOrEqualBefore)
                    {
                        tIdx++;
                        continue;
                    }

                    bool pastAfter = increasing
                        ? targetTh <= thAfter + 1e-12
                        : targetTh >= thAfter - 1e-12;

                    // A target beyond this segment's end waits for the next segment.
                    if (!pastAfter)
                    {
                        break;
                    }

                    // Fraction along the segment by angle. For example, thBefore 1.0, thAfter 1.2
                    // and a target of 1.05 give t = 0.25.
                    double t = (targetTh - thBefore) / segDelta;

                    double zInterp = zBefore + t * (zAfter - zBefore);
                    double rInterp = rBefore + t * (rAfter - rBefore);

                    // Reduces the unwrapped angle to [0, 2π) before rebuilding the radial
                    // direction.
                    double rawTh = targetTh % twoPi;
                    if (rawTh < 0) rawTh += twoPi;

                    Vector3d radial = axisX * Math.Cos(rawTh) + axisY * Math.Sin(rawTh);
                    sampled.Add(axisBase + axisDir * zInterp + radial * rInterp);

                    tIdx++;
                }
            }

            if (pl.Count > 0)
            {
                Point3d lastPoint = pl[pl.Count - 1];
                // The last vertex is appended unless it lies within about 3e-5 of the last sample,
                // so the path always reaches the curve end.
                if (sampled.Count == 0 || sampled[sampled.Count - 1].DistanceToSquared(lastPoint) > MinLayerHeight)
                {
                    sampled.Add(lastPoint);
                }
            }

            return sampled;
        }

        /// <summary>
        /// Places points every distance of arc length along the polyline, carrying leftover length
        /// across vertices. Segments of 0.25 and 0.1 at distance 0.1 give points at 0.1, 0.2 and
        /// 0.3 along the path, plus the end point at 0.35.
        /// </summary>
        private static List<Point3d> ResampleByLength(Curve curve, double distance, double tolerance)
        {
            var sampled = new List<Point3d>();
            if (curve == null || !curve.IsValid || distance <= 0)
            {
                return sampled;
            }

            Polyline pl = null;
            if (curve.TryGetPolyline(out var p))
                pl = p;
            else
            {
                var pc = curve.ToPolyline(0, 0, 0.0, 0.0, 0.0, tolerance, tolerance, 0.0, true);
                if (pc != null)
                    pl = pc.ToPolyline();
            }

            if (pl == null || pl.Count < 2)
                return sampled;

            sampled.Add(pl[0]);

            double accumulatedDistance = 0.0;

            for (int i = 0; i < pl.Count - 1; i++)
            {
                Point3d p1 = pl[i];
                Point3d p2 = pl[i + 1];
                double segLen = p1.DistanceTo(p2);

                // Zero-length segments are skipped without changing the carried length.
                if (segLen < 1e-12) continue;

                double usedInSeg = 0.0;
                double needed = distance - accumulatedDistance;

                // The small epsilon lets a point fall exactly on a segment end instead of slipping
                // into the next segment.
                while (needed <= segLen - usedInSeg + 1e-12)
                {
                    usedInSeg += needed;
                    double t = usedInSeg / segLen;
                    Point3d strict = p1 + (p2 - p1) * t;
                    sampled.Add(strict);

                    accumulatedDistance = 0.0;
                    needed = distance;
                }

                accumulatedDistance += (segLen - usedInSeg);
            }

            Point3d lastPoint = pl[pl.Count - 1];
            if (sampled.Count == 0 || sampled[sampled.Count - 1].DistanceToSquared(lastPoint) > MinLayerHeight)
            {
                sampled.Add(lastPoint);
            }

            return sampled;
        }

        /// <summary>
        /// Tabulates G(u), the integral of 1/height over normalized spiral parameter u, using the
        /// trapezoid rule. Height is looked up at the mapped band parameter. For example, a
        /// constant height of 0.2 gives 1/h = 5, G(u) = 5u and Total = 5.
        /// </summary>
        private sealed class CumulativeIntegral
        {
            /// <summary>
            /// 1/height at each of the count + 1 evenly spaced nodes.
            /// </summary>
            private readonly double[] _inv;
            /// <summary>
            /// Cumulative integral at each node. _g[0] is zero, and the last entry is Total.
            /// </summary>
            private readonly double[] _g;
            private readonly double _du;
            private readonly double _uStart;
            private readonly double _uEnd;
            private readonly FdmLayerHeightField _field;

            public CumulativeIntegral(FdmLayerHeightField field, double uStart, double uEnd, int samples)
            {
                _field = field ?? throw new ArgumentNullException(nameof(field));
                _uStart = uStart;
                _uEnd = uEnd;
                // At least 64 intervals. With the default, there are 2048 intervals of width
                // 1/2048.
                int count = Math.Max(64, samples);
                _inv = new double[count + 1];
                _g = new double[count + 1];
                _du = 1.0 / count;

                _inv[0] = 1.0 / EvaluateField(0.0);
                _g[0] = 0.0;

                for (int i = 1; i <= count; i++)
                {
                    double uSpiral = i * _du;
                    _inv[i] = 1.0 / EvaluateField(uSpiral);
                    // Each interval adds the average of its two inverse heights times the interval
                    // width.
                    _g[i] = _g[i - 1] + 0.5 * (_inv[i - 1] + _inv[i]) * _du;
                }
            }

            private double EvaluateField(double uSpiral)
            {
                // Maps the normalized spiral parameter into the shift-limited part of the raw span
                // before calling the field.
                double u = _uStart + uSpiral * (_uEnd - _uStart);
                return _field.Evaluate(u);
            }

            /// <summary>
            /// G(1). EvaluateInverseW compares targets against it and Generate scales it into a
            /// turn count.
            /// </summary>
            public double Total => _g[_g.Length - 1];

            /// <summary>
            /// Clamps to 0 below the range and to Total above it. Inside, it adds an exact
            /// trapezoid over the part of the interval up to u to the node total.
            /// </summary>
            public double Evaluate(double u)
            {
                if (u <= 0.0)
                {
                    return 0.0;
                }

                int lastIndex = _inv.Length - 1;
                if (u >= 1.0)
                {
                    return _g[lastIndex];
                }

                double scaled = u / _du;
                int idx = (int)Math.Floor(scaled);
                // Guards against rounding just below 1.0 pushing the index onto the last node.
                if (idx >= lastIndex)
                {
                    idx = lastIndex - 1;
                }

                double leftU = idx * _du;
                double alpha = (u - leftU) / _du;
                // 1/height is interpolated linearly at u, so the partial trapezoid is exact when
                // 1/height is linear within the interval.
                double invRight = _inv[idx] * (1.0 - alpha) + _inv[idx + 1] * alpha;
                double partial = 0.5 * (_inv[idx] + invRight) * (u - leftU);

                return _g[idx] + partial;
            }
        }
    }
}
