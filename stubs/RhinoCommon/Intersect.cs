// Stand-in for Rhino's RhinoCommon (not the product): Rhino.Geometry.Intersect, computed for real
// on lines, sampled curves and (Brep) triangle meshes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        public double ParameterB { get; internal set; }
        public Interval OverlapA { get; internal set; }
        public Interval OverlapB { get; internal set; }
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>, IDisposable
    {
        private readonly List<IntersectionEvent> _e;
        internal CurveIntersections(List<IntersectionEvent> e) { _e = e; }
        public int Count => _e.Count;
        public IntersectionEvent this[int i] => _e[i];
        public IEnumerator<IntersectionEvent> GetEnumerator() => _e.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Dispose does nothing here, while RhinoCommon's CurveIntersections holds a native list
        /// that Dispose frees.
        /// </summary>
        public void Dispose() { }
    }

    public class RayShootEvent
    {
        public Point3d Point { get; internal set; }
        public int GeometryIndex { get; internal set; }
        public int BrepFaceIndex { get; internal set; } = -1;
    }

    public static class Intersection
    {
        // ----- lines and planes -----
        public static bool LineLine(Line a, Line b, out double ta, out double tb, double tolerance, bool finiteSegments)
        {
            var d1 = a.Direction; var d2 = b.Direction; var r = a.From - b.From;
            double A = d1 * d1, B = d1 * d2, C = d2 * d2, D = d1 * r, E = d2 * r, den = A * C - B * B;
            ta = tb = 0;
            if (A <= 0 || C <= 0) return false;
            if (Math.Abs(den) <= 1e-14 * A * C) return false; // parallel
            ta = (B * E - C * D) / den; tb = (A * E - B * D) / den;
            if (finiteSegments)
            {
                ta = Math.Max(0, Math.Min(1, ta)); tb = Math.Max(0, Math.Min(1, (d2 * (a.PointAt(ta) - b.From)) / C));
                ta = Math.Max(0, Math.Min(1, (d1 * (b.PointAt(tb) - a.From)) / A));
            }
            return tolerance <= 0 || a.PointAt(ta).DistanceTo(b.PointAt(tb)) <= tolerance;
        }
        public static bool LineBox(Line line, BoundingBox box, double tolerance, out Interval lineParameters)
        {
            // Slab clipping of the infinite line against the inflated box.
            lineParameters = Interval.Unset; if (!box.IsValid) return false;
            box.Inflate(tolerance); double t0 = double.NegativeInfinity, t1 = double.PositiveInfinity; var d = line.Direction;
            for (int k = 0; k < 3; k++)
            {
                double o = line.From[k], dir = d[k], lo = box.Min[k], hi = box.Max[k];
                if (Math.Abs(dir) < 1e-15) { if (o < lo || o > hi) return false; continue; }
                double a = (lo - o) / dir, b = (hi - o) / dir; if (a > b) { var x = a; a = b; b = x; }
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b); if (t0 > t1) return false;
            }
            lineParameters = new Interval(t0, t1); return true;
        }
        internal static bool RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c, out double t)
        {
            // Moller-Trumbore; t in units of the ray direction.
            t = 0; var e1 = b - a; var e2 = c - a; var p = Vector3d.CrossProduct(ray.Direction, e2); double det = e1 * p;
            if (Math.Abs(det) < 1e-18) return false;
            double inv = 1 / det; var s = ray.Position - a; double u = (s * p) * inv;
            if (u < -1e-12 || u > 1 + 1e-12) return false;
            var q = Vector3d.CrossProduct(s, e1); double v = (ray.Direction * q) * inv;
            if (v < -1e-12 || u + v > 1 + 1e-12) return false;
            t = (e2 * q) * inv; return true;
        }

        // ----- meshes -----
        public static double MeshRay(Mesh mesh, Ray3d ray) => MeshRay(mesh, ray, out _);
        public static double MeshRay(Mesh mesh, Ray3d ray, out int[] meshFaceIndices)
        {
            double best = double.MaxValue; var faces = new List<int>();
            foreach (var (a, b, c, f) in mesh.Triangles())
            {
                if (!RayTriangle(ray, mesh.Vertices.P[a], mesh.Vertices.P[b], mesh.Vertices.P[c], out var t) || t < 0) continue;
                if (t < best - 1e-12) { best = t; faces.Clear(); faces.Add(f); } else if (Math.Abs(t - best) <= 1e-12 && !faces.Contains(f)) faces.Add(f);
            }
            meshFaceIndices = faces.ToArray();
            return best == double.MaxValue ? -1.0 : best;
        }
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            var hits = new List<(double t, Point3d p, int f)>(); var ray = new Ray3d(line.From, line.Direction);
            foreach (var (a, b, c, f) in mesh.Triangles())
                if (RayTriangle(ray, mesh.Vertices.P[a], mesh.Vertices.P[b], mesh.Vertices.P[c], out var t) && t >= -1e-12 && t <= 1 + 1e-12) hits.Add((t, line.PointAt(t), f));
            hits = hits.OrderBy(h => h.t).ToList();
            var r = new List<(double t, Point3d p, int f)>();
            foreach (var h in hits) if (r.Count == 0 || r[r.Count - 1].p.DistanceTo(h.p) > 1e-9) r.Add(h);
            faceIds = r.Select(h => h.f).ToArray();
            return r.Select(h => h.p).ToArray();
        }
        public static Polyline[] MeshPlane(Mesh mesh, Plane plane) { var r = MeshUtil.Section(mesh, plane); return r.Count == 0 ? null : r.ToArray(); }
        public static Line[] MeshMeshFast(Mesh meshA, Mesh meshB)
        {
            var r = new List<Line>();
            var tb = meshB.Triangles().Select(t => (a: meshB.Vertices.P[t.a], b: meshB.Vertices.P[t.b], c: meshB.Vertices.P[t.c])).Select(t => (t, box: new BoundingBox(new[] { t.a, t.b, t.c }))).ToList();
            foreach (var (a, b, c, _) in meshA.Triangles())
            {
                Point3d A = meshA.Vertices.P[a], B = meshA.Vertices.P[b], C = meshA.Vertices.P[c]; var box = new BoundingBox(new[] { A, B, C }); box.Inflate(1e-9);
                foreach (var (t, tbox) in tb)
                {
                    if (tbox.Min.X > box.Max.X || tbox.Max.X < box.Min.X || tbox.Min.Y > box.Max.Y || tbox.Max.Y < box.Min.Y || tbox.Min.Z > box.Max.Z || tbox.Max.Z < box.Min.Z) continue;
                    if (TriTri(A, B, C, t.a, t.b, t.c, out var seg)) r.Add(seg);
                }
            }
            return r.ToArray();
        }
        /// <summary>Segment where triangle ABC crosses triangle DEF: ABC cut by DEF's plane, clipped to DEF.</summary>
        private static bool TriTri(Point3d A, Point3d B, Point3d C, Point3d D, Point3d E, Point3d F, out Line seg)
        {
            seg = Line.Unset;
            var n = Vector3d.CrossProduct(E - D, F - D); if (!n.Unitize()) return false;
            double da = (A - D) * n, db = (B - D) * n, dc = (C - D) * n;
            var pts = new List<Point3d>();
            foreach (var (p, q, dp, dq) in new[] { (A, B, da, db), (B, C, db, dc), (C, A, dc, da) })
            {
                if (Math.Abs(dp) < 1e-12) pts.Add(p);
                if ((dp > 1e-12 && dq < -1e-12) || (dp < -1e-12 && dq > 1e-12)) pts.Add(Point3d.Interpolate(p, q, dp / (dp - dq)));
            }
            if (pts.Count < 2) return false;
            Point3d s0 = pts[0], s1 = pts[pts.Count - 1]; double t0 = 0, t1 = 1; var dir = s1 - s0;
            foreach (var (p, q) in new[] { (D, E), (E, F), (F, D) })
            {
                var inward = Vector3d.CrossProduct(n, q - p); double f0 = (s0 - p) * inward, fd = dir * inward;
                if (Math.Abs(fd) < 1e-18) { if (f0 < 0) return false; continue; }
                double t = -f0 / fd; if (fd > 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
                if (t0 > t1) return false;
            }
            seg = new Line(s0 + dir * t0, s0 + dir * t1);
            return seg.Length > 1e-12;
        }

        // ----- Breps (as meshes) -----
        public static bool BrepPlane(Brep brep, Plane plane, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            // Here the curves are polyline sections of the Brep's stored mesh, taken from
            // Mesh.CreateContourCurves, which ignores the tolerance. intersectionPoints is always
            // empty and the result is always true. RhinoCommon intersects the exact Brep surfaces
            // instead.
            intersectionCurves = Mesh.CreateContourCurves(brep.Mesh, plane, tolerance); intersectionPoints = new Point3d[0];
            return true;
        }
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            // overlapCurves is always empty here. Each point comes from a segment of the curve's
            // sample polyline crossing the Brep's mesh, so the points are approximate and overlaps
            // are never reported. RhinoCommon intersects the exact curve with the exact Brep.
            overlapCurves = new Curve[0]; var pts = new List<Point3d>();
            var sp = curve.SamplePoints;
            for (int i = 0; i < sp.Length - 1; i++)
                foreach (var p in MeshLine(brep.Mesh, new Line(sp[i], sp[i + 1]), out _))
                    if (!pts.Any(q => q.DistanceTo(p) <= tolerance)) pts.Add(p);
            intersectionPoints = pts.ToArray(); return true;
        }
        public static RayShootEvent[] RayShoot(IEnumerable<GeometryBase> geometry, Ray3d ray, int maxReflections)
        {
            // First hit, then mirror the ray about the hit normal, up to maxReflections.
            var geos = geometry.ToList(); var meshes = geos.Select(ToMesh).ToList(); var r = new List<RayShootEvent>();
            for (int k = 0; k < Math.Max(1, maxReflections); k++)
            {
                double best = double.MaxValue; int gi = -1; int face = -1; Mesh hitMesh = null;
                for (int i = 0; i < meshes.Count; i++)
                {
                    if (meshes[i] == null) continue;
                    var shifted = new Ray3d(ray.Position + ray.Direction * 1e-9, ray.Direction);
                    double t = MeshRay(meshes[i], shifted, out var f);
                    if (t >= 0 && t < best) { best = t; gi = i; face = f.Length > 0 ? f[0] : -1; hitMesh = meshes[i]; }
                }
                if (gi < 0) break;
                // BrepFaceIndex is 0 for every Brep hit and -1 for any other geometry. RhinoCommon
                // reports the index of the face that was actually hit.
                var p = ray.Position + ray.Direction * (best + 1e-9); r.Add(new RayShootEvent { Point = p, GeometryIndex = gi, BrepFaceIndex = geos[gi] is Brep ? 0 : -1 });
                var n = face >= 0 ? hitMesh.FaceNormal(face) : Vector3d.ZAxis; var d = ray.Direction; d = d - n * (2 * (d * n));
                ray = new Ray3d(p, d);
            }
            return r.ToArray();
        }
        private static Mesh ToMesh(GeometryBase g) => g switch
        {
            Mesh m => m,
            Brep b => b.Mesh,
            Extrusion e => e.ToBrep().Mesh,
            Surface s => Brep.CreateFromSurface(s).Mesh,
            _ => null,
        };

        // ----- curves -----
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance) => new CurveIntersections(CurveCurveEvents(curveA, curveB, tolerance, false));
        public static CurveIntersections CurveSelf(Curve curve, double tolerance) => new CurveIntersections(CurveCurveEvents(curve, curve, tolerance, true));
        /// <summary>
        /// overlapTolerance is ignored here, as it is by CurveCurve. The line becomes a segment
        /// that reaches past the curve's bounding box on both sides, and ParameterB is then
        /// projected back onto the original line.
        /// </summary>
        public static CurveIntersections CurveLine(Curve curve, Line line, double tolerance, double overlapTolerance)
        {
            // Rhino intersects with the infinite line: extend it across the curve's box.
            var box = curve.GetBoundingBox(true); double reach = box.Diagonal.Length + line.Length + 1; var dir = line.UnitTangent;
            double c = line.ClosestParameter(box.Center) * line.Length;
            var lc = new LineCurve(line.From + dir * (c - reach), line.From + dir * (c + reach));
            var ev = CurveCurveEvents(curve, lc, tolerance, false);
            foreach (var e in ev) { e.ParameterB = line.ClosestParameter(e.PointB); if (e.IsOverlap) e.OverlapB = new Interval(line.ClosestParameter(e.PointB), line.ClosestParameter(e.PointB2)); }
            return new CurveIntersections(ev);
        }

        /// <summary>
        /// Events are crossings of the two curves' sample polylines. Their parameters are
        /// interpolated linearly between sample parameters, so points and parameters are only as
        /// close as the sampling allows. RhinoCommon solves on the exact curves.
        /// </summary>
        private static List<IntersectionEvent> CurveCurveEvents(Curve A, Curve B, double tol, bool self)
        {
            tol = Math.Max(tol, 1e-10);
            Point3d[] pa = A.SamplePoints, pb = B.SamplePoints; double[] ta = A.SampleParams, tb = B.SampleParams;
            var ev = new List<IntersectionEvent>();
            int na = pa.Length - 1, nb = pb.Length - 1;
            if (na < 1 || nb < 1) return ev;
            // Uniform grid over B's segments in XY to find candidate pairs.
            var bb = new BoundingBox(pb); bb.Inflate(tol);
            double cell = Math.Max(bb.Diagonal.Length / Math.Max(1, Math.Sqrt(nb) * 2), 1e-9);
            var grid = new Dictionary<(int, int), List<int>>();
            (int, int) Cell(double x, double y) => ((int)Math.Floor((x - bb.Min.X) / cell), (int)Math.Floor((y - bb.Min.Y) / cell));
            for (int j = 0; j < nb; j++)
            {
                var (x0, y0) = Cell(Math.Min(pb[j].X, pb[j + 1].X) - tol, Math.Min(pb[j].Y, pb[j + 1].Y) - tol); var (x1, y1) = Cell(Math.Max(pb[j].X, pb[j + 1].X) + tol, Math.Max(pb[j].Y, pb[j + 1].Y) + tol);
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) { if (!grid.TryGetValue((x, y), out var l)) grid[(x, y)] = l = new List<int>(); l.Add(j); }
            }
            bool closedSelf = self && A.IsClosed;
            var seen = new HashSet<int>();
            for (int i = 0; i < na; i++)
            {
                var (x0, y0) = Cell(Math.Min(pa[i].X, pa[i + 1].X) - tol, Math.Min(pa[i].Y, pa[i + 1].Y) - tol); var (x1, y1) = Cell(Math.Max(pa[i].X, pa[i + 1].X) + tol, Math.Max(pa[i].Y, pa[i + 1].Y) + tol);
                seen.Clear();
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++)
                {
                    if (!grid.TryGetValue((x, y), out var l)) continue;
                    foreach (var j in l)
                    {
                        if (!seen.Add(j)) continue;
                        if (self && (j <= i + 1 || (closedSelf && i == 0 && j == nb - 1))) continue;
                        SegSeg(pa[i], pa[i + 1], pb[j], pb[j + 1], tol, out var hits);
                        foreach (var (fa, fb, overlap, fa2, fb2) in hits)
                        {
                            double pA = ta[i] + (ta[i + 1] - ta[i]) * fa, pB = tb[j] + (tb[j + 1] - tb[j]) * fb;
                            var e = new IntersectionEvent { IsOverlap = overlap, ParameterA = pA, ParameterB = pB };
                            if (overlap)
                            {
                                double pA2 = ta[i] + (ta[i + 1] - ta[i]) * fa2, pB2 = tb[j] + (tb[j + 1] - tb[j]) * fb2;
                                e.OverlapA = new Interval(pA, pA2); e.OverlapB = new Interval(Math.Min(pB, pB2), Math.Max(pB, pB2));
                                e.PointA = A.PointAt(pA); e.PointA2 = A.PointAt(pA2); e.PointB = B.PointAt(pB); e.PointB2 = B.PointAt(pB2);
                            }
                            else
                            {
                                e.PointA = e.PointA2 = A.PointAt(pA); e.PointB = e.PointB2 = B.PointAt(pB);
                                e.OverlapA = new Interval(pA, pA); e.OverlapB = new Interval(pB, pB);
                            }
                            ev.Add(e);
                        }
                    }
                }
            }
            // Merge duplicates found at shared sample points and join adjacent overlaps.
            var merged = new List<IntersectionEvent>();
            foreach (var e in ev.OrderBy(e => e.ParameterA))
            {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && !e.IsOverlap && !last.IsOverlap && last.PointA.DistanceTo(e.PointA) <= tol && last.PointB.DistanceTo(e.PointB) <= tol) continue;
                if (last != null && e.IsOverlap && last.IsOverlap && last.PointA2.DistanceTo(e.PointA) <= tol)
                {
                    last.OverlapA = new Interval(last.OverlapA.T0, e.OverlapA.T1); last.PointA2 = e.PointA2;
                    last.OverlapB = Interval.FromUnion(last.OverlapB, e.OverlapB); last.PointB2 = e.PointB2; continue;
                }
                if (last != null && !e.IsOverlap && last.IsOverlap && last.OverlapA.IncludesParameter(e.ParameterA)) continue;
                if (last != null && e.IsOverlap && !last.IsOverlap && e.OverlapA.IncludesParameter(last.ParameterA)) merged.RemoveAt(merged.Count - 1);
                merged.Add(e);
            }
            if (self) merged.RemoveAll(e => Math.Abs(e.ParameterA - e.ParameterB) <= 1e-12);
            if (closedSelf) merged.RemoveAll(e => e.PointA.DistanceTo(A.PointAtStart) <= tol && (Math.Abs(e.ParameterA - A.Domain.T0) < 1e-9 || Math.Abs(e.ParameterB - A.Domain.T1) < 1e-9));
            return merged;
        }

        /// <summary>Crossings of two segments within tol: (fa, fb, overlap, fa2, fb2).</summary>
        private static void SegSeg(Point3d a0, Point3d a1, Point3d b0, Point3d b1, double tol, out List<(double, double, bool, double, double)> hits)
        {
            hits = new List<(double, double, bool, double, double)>();
            var da = a1 - a0; var db = b1 - b0; double la = da.Length, lb = db.Length;
            if (la <= 0 || lb <= 0) return;
            var ua = da / la; var cross = Vector3d.CrossProduct(ua, db / lb).Length;
            if (cross < 1e-9)
            {
                // Parallel: overlap when B lies within tol of A's line.
                var la2 = new Line(a0, a1);
                if (la2.DistanceTo(b0, false) > tol || la2.DistanceTo(b1, false) > tol) return;
                double s0 = (b0 - a0) * ua / la, s1 = (b1 - a0) * ua / la;
                double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                if (hi < lo - tol / la) return;
                double fb(double s) => s1 == s0 ? 0 : (s - s0) / (s1 - s0);
                if ((hi - lo) * la <= tol) hits.Add((lo, Math.Max(0, Math.Min(1, fb(lo))), false, lo, fb(lo)));
                else hits.Add((lo, Math.Max(0, Math.Min(1, fb(lo))), true, hi, Math.Max(0, Math.Min(1, fb(hi)))));
                return;
            }
            LineLine(new Line(a0, a1), new Line(b0, b1), out var ta, out var tb, 0, false);
            double ea = tol / la, eb = tol / lb;
            if (ta < -ea || ta > 1 + ea || tb < -eb || tb > 1 + eb) return;
            ta = Math.Max(0, Math.Min(1, ta)); tb = Math.Max(0, Math.Min(1, tb));
            if (a0 + da * ta is var p && (b0 + db * tb).DistanceTo(p) <= tol) hits.Add((ta, tb, false, ta, tb));
        }
    }
}
