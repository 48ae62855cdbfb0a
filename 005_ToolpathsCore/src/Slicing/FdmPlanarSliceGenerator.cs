/*
 * Slices a Brep or Mesh with horizontal planes into per-layer outline curves for planar FDM
 * printing. GenerateWithLayerInfo first walks up from minZ to plan the levels, each with a
 * mid-layer cut height, a top-of-layer output height and a layer height from the field. It then
 * cuts the geometry either in one batch contour pass, when the field is constant, or plane by
 * plane in parallel. Each layer's raw curves go through ProcessCurves, which makes polylines,
 * unions them with Clipper and lifts them by the output height. The parallel bodies add to shared
 * timing counters with Interlocked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using Toolpaths.Core.Clipper;
using Toolpaths.Core.Infill;

namespace Toolpaths.Core.Slicing
{
    public static class FdmPlanarSliceGenerator
    {
        /// <summary>
        /// One slice result: SliceZ is where the geometry was cut, OutputZ is the height the curves
        /// are moved to, and Curves is never null because a null argument becomes an empty list.
        /// </summary>
        public sealed class PlanarSliceLayer
        {
            public PlanarSliceLayer(double sliceZ, double outputZ, double layerHeight, List<Curve> curves)
            {
                SliceZ = sliceZ;
                OutputZ = outputZ;
                LayerHeight = layerHeight;
                Curves = curves ?? new List<Curve>();
            }

            public double SliceZ { get; }
            public double OutputZ { get; }
            public double LayerHeight { get; }
            public List<Curve> Curves { get; }
        }

        /// <summary>
        /// Runs the same slicing as GenerateWithLayerInfo with its default minimum layer height,
        /// returning only each layer's curves in level order and dropping the heights.
        /// </summary>
        public static List<List<Curve>> Generate(
            GeometryBase geometry,
            FdmLayerHeightField field,
            double minZ,
            double maxZ,
            double maxSegmentLength)
        {
            return GenerateWithLayerInfo(geometry, field, minZ, maxZ, maxSegmentLength)
                .Select(layer => layer.Curves)
                .ToList();
        }

        /// <summary>
        /// Returns one PlanarSliceLayer per level from bottom to top; throws for null, invalid, or
        /// non-Brep and non-Mesh geometry, and for a null field.
        /// </summary>
        public static List<PlanarSliceLayer> GenerateWithLayerInfo(
            GeometryBase geometry,
            FdmLayerHeightField field,
            double minZ,
            double maxZ,
            double maxSegmentLength,
            double minLayerHeightClamp = 0.01)
        {
            var op = "[planarslice]";
            GlobalDebugger.LogLimited(op, $"Generate called. MinZ: {minZ:F2}, MaxZ: {maxZ:F2}, MaxSeg: {maxSegmentLength:F3}");
            if (geometry == null || !geometry.IsValid)
                throw new ArgumentException("Invalid geometry for slicing.");

            Brep brep = geometry as Brep;
            Mesh mesh = geometry as Mesh;
            if (brep == null && mesh == null)
            {
                throw new ArgumentException("Geometry must be a Brep or a Mesh.");
            }
            if (field == null) throw new ArgumentNullException("field");

            // 1. Pre-calculate bands/levels
            var levels = new List<(double Z, double OutputZ, double LayerHeight)>();
            double currentZ = minZ;
            int maxLayers = 10000;
            int layerCount = 0;

            while (currentZ < maxZ && layerCount < maxLayers)
            {
                double normalizedHeight = 0.0;
                if (maxZ > minZ) normalizedHeight = (currentZ - minZ) / (maxZ - minZ);

                double height = field.Evaluate(normalizedHeight);
                // Clamping keeps the step positive; a zero or negative height from the field would
                // otherwise stop currentZ from advancing until the 10000-layer cap is hit.
                if (height < minLayerHeightClamp) height = minLayerHeightClamp;

                // With minZ 0, maxZ 1 and a constant 0.3, levels are cut at 0.15, 0.45 and 0.75
                // with outputs 0.3, 0.6 and 0.9; the next cut at 1.05 exceeds maxZ, so three
                // levels result.
                double sliceZ = currentZ + (0.5 * height);
                double outputZ = currentZ + height;

                if (sliceZ > maxZ)
                {
                    break;
                }

                levels.Add((sliceZ, outputZ, height));
                currentZ += height;
                layerCount++;
            }

            var op2 = "[planarslice]";
            GlobalDebugger.LogLimited(op2, $"Calculated {levels.Count} slice levels.");

            // Keyed by index because the parallel loops below finish in any order; the final
            // assembly reads entries back by level index.
            var results = new System.Collections.Concurrent.ConcurrentDictionary<int, List<Curve>>();

            // Model tolerance of the active document, or 0.001 without one; used for mesh
            // contouring and for closing divided curves.
            double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
            var sw = Stopwatch.StartNew();

            long totalIntersectionMs = 0;
            long totalDiscretizationMs = 0;
            long totalClipperMs = 0;

            // 2. Optimization: Batch Slicing for Constant Layer Height
            if (field.IsConstant)
            {
                GlobalDebugger.LogLimited("[planarslice]", "Using Fast Batch Slicing (Constant Layer Height).");
                double lh = field.ConstantHeight;
                // The first contour plane falls on the first level's cut height and planes then
                // follow every lh; ending at maxZ + lh lets the range reach past the last level.
                double firstCutter = minZ + (0.5 * lh);

                var start = new Point3d(0, 0, firstCutter);
                var end = new Point3d(0, 0, maxZ + lh);

                var swIsect = Stopwatch.StartNew();
                Curve[] rawCurves = null;

                if (brep != null)
                {
                    rawCurves = Brep.CreateContourCurves(brep, start, end, lh);
                }
                else
                {
                    rawCurves = Mesh.CreateContourCurves(mesh, start, end, lh, tolerance);
                }

                swIsect.Stop();
                totalIntersectionMs = swIsect.ElapsedMilliseconds;

                var op3 = "[planarslice]";
                GlobalDebugger.LogLimited(op3, $"Batch Slicing took {totalIntersectionMs}ms. Found {(rawCurves != null ? rawCurves.Length : 0)} curves.");

                if (rawCurves != null && rawCurves.Length > 0)
                {
                    // Contours are grouped into layers by start Z rounded to 3 decimals, and
                    // groups more than a tenth of a layer height from every planned cut height are
                    // discarded.
                    var grouped = rawCurves.GroupBy(c => Math.Round(c.PointAtStart.Z, 3))
                                           .Where(g => levels.Any(l => Math.Abs(l.Z - g.Key) < (lh * 0.1)))
                                           .OrderBy(g => g.Key)
                                           .ToList();

                    System.Threading.Tasks.Parallel.For(0, grouped.Count, i =>
                    {
                        var group = grouped[i];
                        double sliceZ = group.Key;
                        // If no level matches, FirstOrDefault yields a default tuple whose OutputZ
                        // is 0, which the next line replaces with the group Z plus half a layer.
                        var level = levels.FirstOrDefault(l => Math.Abs(l.Z - sliceZ) < (lh * 0.1));

                        double outputZ = level.OutputZ;
                        if (outputZ == 0) outputZ = sliceZ + (0.5 * lh); // Fallback

                        // Results are stored under the group index, not a level index, so the
                        // final assembly relies on the sorted groups lining up one to one with the
                        // levels.
                        var result = ProcessCurves(group.ToArray(), outputZ, maxSegmentLength, tolerance, ref totalDiscretizationMs, ref totalClipperMs);
                        results.TryAdd(i, result);
                    });

                    // Backfill levels if sorting mismatched
                    if (results.Count != levels.Count)
                    {
                        levels.Clear();
                        for (int i = 0; i < grouped.Count; i++)
                        {
                            var z = grouped[i].Key;
                            levels.Add((z, z + (0.5 * lh), lh));
                        }
                    }
                }
            }
            else
            {
                GlobalDebugger.LogLimited("[planarslice]", "Using Adaptive Slicing (Iterative).");
                // Each level is contoured on its own plane, so layer heights can vary; results are
                // keyed by level index, with an empty list when nothing was cut.
                System.Threading.Tasks.Parallel.For(0, levels.Count, (i) =>
                {
                    var swIsectLocal = new Stopwatch();
                    var lvl = levels[i];
                    double cZ = lvl.Z;
                    double outZ = lvl.OutputZ;

                    var plane = new Plane(new Point3d(0, 0, cZ), Vector3d.ZAxis);
                    Curve[] rawCurvesLocal = null;

                    swIsectLocal.Restart();
                    if (brep != null)
                    {
                        rawCurvesLocal = Brep.CreateContourCurves(brep, plane);
                    }
                    else
                    {
                        rawCurvesLocal = Mesh.CreateContourCurves(mesh, plane, tolerance);
                    }
                    swIsectLocal.Stop();
                    System.Threading.Interlocked.Add(ref totalIntersectionMs, swIsectLocal.ElapsedMilliseconds);

                    if (rawCurvesLocal != null && rawCurvesLocal.Length > 0)
                    {
                        var result = ProcessCurves(rawCurvesLocal, outZ, maxSegmentLength, tolerance, ref totalDiscretizationMs, ref totalClipperMs);
                        results.TryAdd(i, result);
                    }
                    else
                    {
                        results.TryAdd(i, new List<Curve>());
                    }
                });
            }

            sw.Stop();
            var op4 = "[planarslice]";
            GlobalDebugger.LogLimited(op4, $"Total Time: {sw.ElapsedMilliseconds}ms. Intersection: {totalIntersectionMs}ms, Discretization: {totalDiscretizationMs}ms, Clipper: {totalClipperMs}ms");

            var finalLayers = new List<PlanarSliceLayer>();
            for (int i = 0; i < levels.Count; i++)
            {
                var lvl = levels[i];
                List<Curve> curves;
                if (results.TryGetValue(i, out curves))
                {
                    finalLayers.Add(new PlanarSliceLayer(lvl.Z, lvl.OutputZ, lvl.LayerHeight, curves));
                }
                else
                {
                    // Fallback safety
                    finalLayers.Add(new PlanarSliceLayer(lvl.Z, lvl.OutputZ, lvl.LayerHeight, new List<Curve>()));
                }
            }

            var op5 = "[planarslice]";
            GlobalDebugger.LogLimited(op5, $"Slicing complete. Generated {finalLayers.Count} layers.");
            return finalLayers;
        }

        /// <summary>
        /// Turns one layer's raw contours into closed polyline outlines at outputZ; it runs inside
        /// parallel loop bodies, so its timings go into the shared totals through Interlocked.
        /// </summary>
        private static List<Curve> ProcessCurves(Curve[] rawCurves, double outputZ, double maxSegmentLength, double tolerance, ref long totalDiscretizationMs, ref long totalClipperMs)
        {
            var swDiscretization = new Stopwatch();
            swDiscretization.Restart();
            var discretized = new List<Curve>();
            foreach (var c in rawCurves)
            {
                // Curves that are already polylines are kept unchanged; others are divided with
                // maxSegmentLength, and results with fewer than two points are dropped.
                if (c.TryGetPolyline(out Polyline pl))
                {
                    discretized.Add(c);
                }
                else
                {
                    var pts = CurveDivider.Divide(c, maxSegmentLength);
                    if (pts != null && pts.Count > 1)
                    {
                        // A closed curve whose divided points end more than tolerance from the
                        // start gets its first point repeated so the polyline closes.
                        if (c.IsClosed && pts.Count > 2 && pts[0].DistanceTo(pts[pts.Count - 1]) > tolerance)
                        {
                            pts.Add(pts[0]);
                        }
                        discretized.Add(new PolylineCurve(pts));
                    }
                }
            }
            swDiscretization.Stop();
            System.Threading.Interlocked.Add(ref totalDiscretizationMs, swDiscretization.ElapsedMilliseconds);

            if (discretized.Count == 0) return new List<Curve>();

            var swClipper = new Stopwatch();
            swClipper.Restart();
            // The NonZero union merges overlapping contours of the layer into one set of loops;
            // invalid loops are skipped below.
            var options = new ClipperBooleanOptions(ClipperScalePolicy.AdaptiveByTolerance, Clipper2Lib.FillRule.NonZero);
            var result = ClipperOps.Union(discretized, options: options);

            var finalCurves = new List<Curve>();
            foreach (var pl in result.Loops)
            {
                if (pl.IsValid) finalCurves.Add(new PolylineCurve(pl));
            }
            swClipper.Stop();
            System.Threading.Interlocked.Add(ref totalClipperMs, swClipper.ElapsedMilliseconds);

            var xf = Transform.Translation(0, 0, outputZ);
            foreach (var crv in finalCurves) crv.Transform(xf);

            return finalCurves;
        }
    }
}
