// Stand-in for Rhino's RhinoCommon (not the product): Mesh with its vertex/face/normal/colour
// lists, closest points, containment and contour slicing, computed for real.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    [Serializable]
    public struct MeshFace : IEquatable<MeshFace>
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;
        public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && C != A;
        public bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;
        public MeshFace Flip() => IsTriangle ? new MeshFace(A, C, B) : new MeshFace(A, D, C, B);
        public bool Equals(MeshFace o) => A == o.A && B == o.B && C == o.C && D == o.D;
        public override bool Equals(object obj) => obj is MeshFace f && Equals(f);
        public override int GetHashCode() => A ^ (B << 8) ^ (C << 16) ^ (D << 24);
    }

    public class MeshPoint
    {
        public Mesh Mesh { get; internal set; }
        public int FaceIndex { get; internal set; } = -1;
        public Point3d Point { get; internal set; }
        /// <summary>Barycentric weights of the face's A, B, C, D corners.</summary>
        public double[] T { get; internal set; } = new double[4];
    }

    public class MeshingParameters
    {
        public MeshingParameters() { }
        public static MeshingParameters Default => new MeshingParameters();
        public static MeshingParameters FastRenderMesh => new MeshingParameters { GridDivisions = 16 };
        /// <summary>
        /// RhinoCommon's MeshingParameters has no GridDivisions property. Here it is the fixed
        /// number of u and v divisions that CreateFromSurface uses. SimplePlanes has no effect,
        /// because any PlaneSurface becomes a single quad anyway.
        /// </summary>
        public int GridDivisions { get; set; } = 32;
        public bool SimplePlanes { get; set; }
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(this); Faces = new MeshFaceList(this); Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this); VertexColors = new MeshVertexColorList(this); TextureCoordinates = new MeshTextureCoordinateList();
        }
        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshFaceNormalList FaceNormals { get; }
        public MeshVertexColorList VertexColors { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }
        public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f => f.IsValid(Vertices.Count));
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Vertices.Select(v => (Point3d)v));
        public override bool Transform(Transform x)
        {
            for (int i = 0; i < Vertices.Count; i++) Vertices.P[i] = x * Vertices.P[i];
            for (int i = 0; i < Normals.Count; i++) { var n = x * (Vector3d)Normals[i]; n.Unitize(); Normals.N[i] = (Vector3f)n; }
            if (FaceNormals.Count > 0) FaceNormals.ComputeFaceNormals();
            return true;
        }
        public override GeometryBase Duplicate() => DuplicateMesh();
        public Mesh DuplicateMesh() { var m = new Mesh(); m.Append(this); return m; }
        public void Append(Mesh other)
        {
            if (other == null) return;
            int off = Vertices.Count;
            Vertices.P.AddRange(other.Vertices.P);
            Faces.F.AddRange(other.Faces.F.Select(f => new MeshFace(f.A + off, f.B + off, f.C + off, f.D + off)));
            if (other.Normals.Count == other.Vertices.Count && Normals.Count == off) Normals.N.AddRange(other.Normals.N);
            if (other.VertexColors.Count == other.Vertices.Count && VertexColors.Count == off) VertexColors.C.AddRange(other.VertexColors.C);
            FaceNormals.N.Clear();
        }
        public void Append(IEnumerable<Mesh> meshes) { foreach (var m in meshes) Append(m); }
        public bool Compact()
        {
            // Drops invalid faces and unused vertices.
            var used = new bool[Vertices.Count];
            Faces.F.RemoveAll(f => !f.IsValid(Vertices.Count));
            foreach (var f in Faces.F) { used[f.A] = used[f.B] = used[f.C] = used[f.D] = true; }
            var map = new int[Vertices.Count]; int k = 0;
            for (int i = 0; i < used.Length; i++) map[i] = used[i] ? k++ : -1;
            Vertices.P = Vertices.P.Where((p, i) => used[i]).ToList();
            if (Normals.N.Count == used.Length) Normals.N = Normals.N.Where((p, i) => used[i]).ToList();
            if (VertexColors.C.Count == used.Length) VertexColors.C = VertexColors.C.Where((p, i) => used[i]).ToList();
            for (int i = 0; i < Faces.F.Count; i++) { var f = Faces.F[i]; Faces.F[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]); }
            return true;
        }
        public bool IsClosed
        {
            get
            {
                // Every edge (by position) is used by exactly two faces.
                if (Faces.Count == 0) return false;
                var counts = new Dictionary<(long, long), int>();
                var key = WeldKeys();
                foreach (var (a, b) in Edges()) { var e = (Math.Min(key[a], key[b]), Math.Max(key[a], key[b])); if (e.Item1 == e.Item2) continue; counts[e] = counts.TryGetValue(e, out var c) ? c + 1 : 1; }
                return counts.Count > 0 && counts.Values.All(c => c == 2);
            }
        }
        internal long[] WeldKeys()
        {
            var ids = new Dictionary<(long, long, long), long>(); var r = new long[Vertices.Count];
            for (int i = 0; i < r.Length; i++)
            {
                var p = Vertices.P[i]; var k = ((long)Math.Round(p.X * 1e7), (long)Math.Round(p.Y * 1e7), (long)Math.Round(p.Z * 1e7));
                if (!ids.TryGetValue(k, out var id)) ids[k] = id = ids.Count;
                r[i] = id;
            }
            return r;
        }
        internal IEnumerable<(int, int)> Edges()
        {
            foreach (var f in Faces.F)
            {
                yield return (f.A, f.B); yield return (f.B, f.C);
                if (f.IsQuad) { yield return (f.C, f.D); yield return (f.D, f.A); } else yield return (f.C, f.A);
            }
        }
        /// <summary>Triangles as vertex-index triples (quads split A-B-C, A-C-D), with their face index.</summary>
        internal IEnumerable<(int a, int b, int c, int face)> Triangles()
        {
            for (int i = 0; i < Faces.F.Count; i++)
            {
                var f = Faces.F[i];
                yield return (f.A, f.B, f.C, i);
                if (f.IsQuad) yield return (f.A, f.C, f.D, i);
            }
        }
        public double Volume()
        {
            double v = 0;
            foreach (var (a, b, c, _) in Triangles()) v += (Vector3d)Vertices.P[a] * Vector3d.CrossProduct((Vector3d)Vertices.P[b], (Vector3d)Vertices.P[c]);
            return Math.Abs(v / 6);
        }
        public void Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation) for (int i = 0; i < Faces.Count; i++) Faces.F[i] = Faces.F[i].Flip();
            if (vertexNormals) for (int i = 0; i < Normals.Count; i++) Normals.N[i] = -Normals.N[i];
            if (faceNormals) for (int i = 0; i < FaceNormals.Count; i++) FaceNormals.N[i] = -FaceNormals.N[i];
        }
        public Point3d ClosestPoint(Point3d p) => ClosestMeshPoint(p, 0)?.Point ?? Point3d.Unset;
        public MeshPoint ClosestMeshPoint(Point3d p, double maximumDistance)
        {
            MeshPoint best = null; double bd = double.MaxValue;
            foreach (var (a, b, c, face) in Triangles())
            {
                var q = ClosestOnTriangle(p, Vertices.P[a], Vertices.P[b], Vertices.P[c], out var u, out var v, out var w);
                double d = q.DistanceToSquared(p);
                if (d < bd)
                {
                    bd = d; var f = Faces.F[face]; var t = new double[4];
                    void Put(int vi, double x) { if (vi == f.A) t[0] += x; else if (vi == f.B) t[1] += x; else if (vi == f.C) t[2] += x; else t[3] += x; }
                    Put(a, u); Put(b, v); Put(c, w);
                    best = new MeshPoint { Mesh = this, FaceIndex = face, Point = q, T = t };
                }
            }
            if (best != null && maximumDistance > 0 && Math.Sqrt(bd) > maximumDistance) return null;
            return best;
        }
        internal static Point3d ClosestOnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double u, out double v, out double w)
        {
            // Barycentric closest point (Ericson, Real-Time Collision Detection).
            Vector3d ab = b - a, ac = c - a, ap = p - a;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { u = 1; v = w = 0; return a; }
            Vector3d bp = p - b; double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { v = 1; u = w = 0; return b; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { double x = d1 / (d1 - d3); u = 1 - x; v = x; w = 0; return a + ab * x; }
            Vector3d cp = p - c; double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { w = 1; u = v = 0; return c; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { double x = d2 / (d2 - d6); u = 1 - x; w = x; v = 0; return a + ac * x; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) { double x = (d4 - d3) / ((d4 - d3) + (d5 - d6)); v = 1 - x; w = x; u = 0; return b + (c - b) * x; }
            double den = 1 / (va + vb + vc); v = vb * den; w = vc * den; u = 1 - v - w;
            return a + ab * v + ac * w;
        }
        public Vector3d NormalAt(MeshPoint mp) => NormalAt(mp.FaceIndex, mp.T[0], mp.T[1], mp.T[2], mp.T[3]);
        public Vector3d NormalAt(int faceIndex, double t0, double t1, double t2, double t3)
        {
            var f = Faces.F[faceIndex];
            if (Normals.Count == Vertices.Count)
            {
                var n = (Vector3d)Normals.N[f.A] * t0 + (Vector3d)Normals.N[f.B] * t1 + (Vector3d)Normals.N[f.C] * t2 + (Vector3d)Normals.N[f.D] * t3;
                if (n.Unitize()) return n;
            }
            return FaceNormal(faceIndex);
        }
        internal Vector3d FaceNormal(int i)
        {
            var f = Faces.F[i];
            var n = f.IsQuad ? Vector3d.CrossProduct(Vertices.P[f.C] - Vertices.P[f.A], Vertices.P[f.D] - Vertices.P[f.B]) : Vector3d.CrossProduct(Vertices.P[f.B] - Vertices.P[f.A], Vertices.P[f.C] - Vertices.P[f.A]);
            n.Unitize(); return n;
        }
        public bool IsPointInside(Point3d p, double tolerance, bool strictlyIn)
        {
            // Parity of crossings along a slightly skewed ray.
            var ray = new Ray3d(p, new Vector3d(0.5773, 0.5774, 0.57735));
            int hits = 0;
            foreach (var (a, b, c, _) in Triangles()) if (Intersect.Intersection.RayTriangle(ray, Vertices.P[a], Vertices.P[b], Vertices.P[c], out var t) && t > 0) hits++;
            if (!strictlyIn && ClosestPoint(p).DistanceTo(p) <= tolerance) return true;
            return hits % 2 == 1;
        }
        public Polyline[] GetNakedEdges()
        {
            var key = WeldKeys(); var counts = new Dictionary<(long, long), int>(); var any = new Dictionary<(long, long), (int, int)>();
            foreach (var (a, b) in Edges()) { var e = (Math.Min(key[a], key[b]), Math.Max(key[a], key[b])); counts[e] = counts.TryGetValue(e, out var c) ? c + 1 : 1; any[e] = (a, b); }
            var segs = counts.Where(kv => kv.Value == 1).Select(kv => new Line(Vertices.P[any[kv.Key].Item1], Vertices.P[any[kv.Key].Item2])).ToList();
            if (segs.Count == 0) return null;
            return Curve.JoinCurves(segs.Select(l => (Curve)new LineCurve(l)), 1e-7).Select(c => { c.TryGetPolyline(out var pl); return pl; }).Where(pl => pl != null).ToArray();
        }
        /// <summary>Cuts the mesh with a plane: the parts below and above it (null when it does not cut).</summary>
        public Mesh[] Split(Plane plane)
        {
            var sides = new[] { new Mesh(), new Mesh() };
            foreach (var (a, b, c, _) in Triangles())
            {
                var tri = new[] { Vertices.P[a], Vertices.P[b], Vertices.P[c] };
                for (int side = 0; side < 2; side++)
                {
                    // Sutherland-Hodgman against one half-space, then a fan.
                    double sg = side == 0 ? -1 : 1; var poly = new List<Point3d>();
                    for (int k = 0; k < 3; k++)
                    {
                        var p = tri[k]; var q = tri[(k + 1) % 3]; double dp = sg * plane.DistanceTo(p), dq = sg * plane.DistanceTo(q);
                        if (dp >= 0) poly.Add(p);
                        if ((dp >= 0) != (dq >= 0)) poly.Add(Point3d.Interpolate(p, q, dp / (dp - dq)));
                    }
                    if (poly.Count < 3) continue;
                    int i0 = sides[side].Vertices.Count; sides[side].Vertices.AddVertices(poly);
                    for (int k = 1; k < poly.Count - 1; k++) sides[side].Faces.AddFace(i0, i0 + k, i0 + k + 1);
                }
            }
            if (sides[0].Faces.Count == 0 || sides[1].Faces.Count == 0) return null;
            foreach (var m in sides) { m.Vertices.CombineIdentical(true, true); m.Normals.ComputeNormals(); }
            return sides;
        }
        public MeshTopologyVertexList TopologyVertices => new MeshTopologyVertexList(this);
        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this, TopologyVertices);
        /// <summary>Per mesh vertex: true when it lies on an edge used by only one face.</summary>
        public bool[] GetNakedEdgePointStatus()
        {
            if (Faces.Count == 0) return null;
            var tv = TopologyVertices; var te = TopologyEdges; var r = new bool[Vertices.Count];
            for (int e = 0; e < te.Count; e++)
                if (te.GetConnectedFaces(e).Length == 1) { var ij = te.GetTopologyVertices(e); foreach (var v in tv.MeshVertexIndices(ij.I).Concat(tv.MeshVertexIndices(ij.J))) r[v] = true; }
            return r;
        }

        /// <summary>
        /// xCount, yCount and zCount are ignored. The result always has the box's eight shared
        /// corners and one quad per side, while RhinoCommon divides each side by the counts.
        /// </summary>
        public static Mesh CreateFromBox(Box box, int xCount, int yCount, int zCount)
        {
            var c = box.GetCorners(); var m = new Mesh();
            foreach (var p in c) m.Vertices.Add(p);
            m.Faces.AddFace(0, 3, 2, 1); m.Faces.AddFace(4, 5, 6, 7); m.Faces.AddFace(0, 1, 5, 4);
            m.Faces.AddFace(1, 2, 6, 5); m.Faces.AddFace(2, 3, 7, 6); m.Faces.AddFace(3, 0, 4, 7);
            m.Normals.ComputeNormals(); return m;
        }
        public static Mesh CreateFromSurface(Surface surface) => CreateFromSurface(surface, MeshingParameters.Default);
        /// <summary>
        /// The surface is sampled on an even grid of GridDivisions by GridDivisions quads, or a
        /// single quad for a PlaneSurface. No other meshing setting changes the result, unlike
        /// RhinoCommon's mesher.
        /// </summary>
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters mp) => surface == null ? null : MeshUtil.FromSurface(surface, mp?.GridDivisions ?? 32, mp?.GridDivisions ?? 32);
        /// <summary>
        /// meshingParameters is ignored here. The result is always a one-element array holding a
        /// copy of the Brep's stored mesh, not a mesh freshly made from the Brep's faces.
        /// </summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => brep?.Mesh == null ? null : new[] { brep.Mesh.DuplicateMesh() };
        public static Curve[] CreateContourCurves(Mesh mesh, Point3d contourStart, Point3d contourEnd, double interval) => CreateContourCurves(mesh, contourStart, contourEnd, interval, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
        public static Curve[] CreateContourCurves(Mesh mesh, Point3d contourStart, Point3d contourEnd, double interval, double tolerance)
        {
            var dir = contourEnd - contourStart; double len = dir.Length;
            if (mesh == null || interval <= 0 || len <= 0) return new Curve[0];
            dir.Unitize(); var r = new List<Curve>();
            for (double d = 0; d <= len + 1e-9; d += interval) r.AddRange(CreateContourCurves(mesh, new Plane(contourStart + dir * d, dir), tolerance));
            return r.ToArray();
        }
        public static Curve[] CreateContourCurves(Mesh mesh, Plane sectionPlane) => CreateContourCurves(mesh, sectionPlane, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
        /// <summary>
        /// tolerance is ignored here. Each section polyline is chained from the cuts of single
        /// triangles, and a two-point section becomes a LineCurve.
        /// </summary>
        public static Curve[] CreateContourCurves(Mesh mesh, Plane sectionPlane, double tolerance) =>
            MeshUtil.Section(mesh, sectionPlane).Select(pl => pl.Count == 2 ? (Curve)new LineCurve(pl[0], pl[1]) : new PolylineCurve(pl)).ToArray();
    }

    internal static class MeshUtil
    {
        /// <summary>Cuts the mesh with a plane; the crossing segments are chained into polylines.
        /// Points exactly on the plane count as above it, so each crossing is on a mesh edge.</summary>
        public static List<Polyline> Section(Mesh mesh, Plane plane)
        {
            var result = new List<Polyline>();
            if (mesh == null || mesh.Faces.Count == 0) return result;
            var key = mesh.WeldKeys(); var P = mesh.Vertices.P;
            var dist = new double[P.Count]; for (int i = 0; i < P.Count; i++) dist[i] = plane.DistanceTo(P[i]);
            var pos = new Dictionary<(long, long), Point3d>();
            var adj = new Dictionary<(long, long), List<(long, long)>>();
            (long, long) EdgeKey(int a, int b) => (Math.Min(key[a], key[b]), Math.Max(key[a], key[b]));
            Point3d Cross(int a, int b) { double f = dist[a] / (dist[a] - dist[b]); return Point3d.Interpolate(P[a], P[b], f); }
            foreach (var (a, b, c, _) in mesh.Triangles())
            {
                var cut = new List<(long, long)>();
                foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
                    if ((dist[u] >= 0) != (dist[v] >= 0)) { var k = EdgeKey(u, v); if (!pos.ContainsKey(k)) pos[k] = Cross(u, v); cut.Add(k); }
                if (cut.Count != 2 || cut[0].Equals(cut[1])) continue;
                if (!adj.TryGetValue(cut[0], out var l0)) adj[cut[0]] = l0 = new List<(long, long)>(); l0.Add(cut[1]);
                if (!adj.TryGetValue(cut[1], out var l1)) adj[cut[1]] = l1 = new List<(long, long)>(); l1.Add(cut[0]);
            }
            var used = new HashSet<((long, long), (long, long))>();
            bool Take((long, long) x, (long, long) y) => used.Add((x, y)) & used.Add((y, x));
            // Open chains first (start at ends of degree 1), then closed loops.
            foreach (var start in adj.Keys.OrderBy(k => adj[k].Count == 1 ? 0 : 1).ToList())
            {
                foreach (var first in adj[start])
                {
                    if (used.Contains((start, first))) continue;
                    Take(start, first);
                    var pl = new Polyline { pos[start], pos[first] };
                    var prev = start; var cur = first;
                    while (true)
                    {
                        var next = adj[cur].FirstOrDefault(n => !used.Contains((cur, n)));
                        if (!adj[cur].Any(n => !used.Contains((cur, n)))) break;
                        Take(cur, next); pl.Add(pos[next]); prev = cur; cur = next;
                        if (cur.Equals(start)) break;
                    }
                    pl.DeleteShortSegments(1e-12);
                    if (pl.Count >= 2) result.Add(pl);
                }
            }
            return result;
        }

        public static Mesh FromSurface(Surface s, int nu, int nv)
        {
            var du = s.Domain(0); var dv = s.Domain(1); var m = new Mesh();
            if (s is PlaneSurface) { nu = 1; nv = 1; }
            for (int j = 0; j <= nv; j++) for (int i = 0; i <= nu; i++) m.Vertices.Add(s.PointAt(du.ParameterAt((double)i / nu), dv.ParameterAt((double)j / nv)));
            for (int j = 0; j < nv; j++) for (int i = 0; i < nu; i++) { int a = j * (nu + 1) + i; m.Faces.AddFace(a, a + 1, a + nu + 2, a + nu + 1); }
            m.Normals.ComputeNormals(); return m;
        }

        /// <summary>Triangulates a closed planar polyline (ear clipping in its best-fit plane).</summary>
        public static Mesh Cap(Polyline pl)
        {
            var pts = pl.ToList(); if (pts.Count > 1 && pts[0].DistanceTo(pts[pts.Count - 1]) <= 1e-9) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            Plane.FitPlaneToPoints(pts, out var plane);
            var uv = pts.Select(p => { plane.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }).ToList();
            double area = 0; for (int i = 0; i < uv.Count; i++) { var a = uv[i]; var b = uv[(i + 1) % uv.Count]; area += a.X * b.Y - b.X * a.Y; }
            var idx = Enumerable.Range(0, pts.Count).ToList(); if (area < 0) idx.Reverse();
            var m = new Mesh(); foreach (var p in pts) m.Vertices.Add(p);
            double Cr(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            int guard = 0;
            while (idx.Count > 3 && guard++ < 100000)
            {
                bool cut = false;
                for (int i = 0; i < idx.Count && !cut; i++)
                {
                    int ia = idx[(i + idx.Count - 1) % idx.Count], ib = idx[i], ic = idx[(i + 1) % idx.Count];
                    if (Cr(uv[ia], uv[ib], uv[ic]) <= 1e-15) continue;
                    bool empty = true;
                    foreach (var k in idx) if (k != ia && k != ib && k != ic && Cr(uv[ia], uv[ib], uv[k]) > 0 && Cr(uv[ib], uv[ic], uv[k]) > 0 && Cr(uv[ic], uv[ia], uv[k]) > 0) { empty = false; break; }
                    if (!empty) continue;
                    m.Faces.AddFace(ia, ib, ic); idx.RemoveAt(i); cut = true;
                }
                if (!cut) { m.Faces.AddFace(idx[0], idx[1], idx[2]); idx.RemoveAt(1); }
            }
            if (idx.Count == 3) m.Faces.AddFace(idx[0], idx[1], idx[2]);
            if (area < 0) m.Flip(false, false, true);
            m.Normals.ComputeNormals(); return m;
        }
    }
}

namespace Rhino
{
    [Serializable]
    public struct IndexPair
    {
        public int I, J;
        public IndexPair(int i, int j) { I = i; J = j; }
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>Coincident mesh vertices merged into topology vertices.</summary>
    public class MeshTopologyVertexList
    {
        private readonly Mesh _m; private readonly int[] _topo; private readonly List<List<int>> _mesh = new List<List<int>>();
        internal MeshTopologyVertexList(Mesh m)
        {
            _m = m; var key = m.WeldKeys(); var ids = new Dictionary<long, int>(); _topo = new int[key.Length];
            for (int i = 0; i < key.Length; i++) { if (!ids.TryGetValue(key[i], out var t)) { ids[key[i]] = t = _mesh.Count; _mesh.Add(new List<int>()); } _topo[i] = t; _mesh[t].Add(i); }
        }
        public int TopologyVertexIndex(int vertexIndex) => _topo[vertexIndex];
        public int[] MeshVertexIndices(int topologyVertexIndex) => _mesh[topologyVertexIndex].ToArray();
        public int[] ConnectedEdges(int topologyVertexIndex) { var e = _m.TopologyEdges; return Enumerable.Range(0, e.Count).Where(i => { var p = e.GetTopologyVertices(i); return p.I == topologyVertexIndex || p.J == topologyVertexIndex; }).ToArray(); }
    }

    /// <summary>Edges between topology vertices with the faces that use them.</summary>
    public class MeshTopologyEdgeList
    {
        private readonly Mesh _m; private readonly List<IndexPair> _e = new List<IndexPair>(); private readonly List<List<int>> _faces = new List<List<int>>();
        internal MeshTopologyEdgeList(Mesh m, MeshTopologyVertexList tv)
        {
            _m = m; var ids = new Dictionary<(int, int), int>();
            for (int f = 0; f < m.Faces.Count; f++)
            {
                var fc = m.Faces[f]; var vs = fc.IsQuad ? new[] { fc.A, fc.B, fc.C, fc.D } : new[] { fc.A, fc.B, fc.C };
                for (int k = 0; k < vs.Length; k++)
                {
                    int a = tv.TopologyVertexIndex(vs[k]), b = tv.TopologyVertexIndex(vs[(k + 1) % vs.Length]);
                    if (a == b) continue;
                    var key = (Math.Min(a, b), Math.Max(a, b));
                    if (!ids.TryGetValue(key, out var id)) { ids[key] = id = _e.Count; _e.Add(new IndexPair(key.Item1, key.Item2)); _faces.Add(new List<int>()); }
                    _faces[id].Add(f);
                }
            }
        }
        public int Count => _e.Count;
        public IndexPair GetTopologyVertices(int edgeIndex) => _e[edgeIndex];
        public int[] GetConnectedFaces(int edgeIndex) => _faces[edgeIndex].ToArray();
    }

    public class MeshVertexList : IEnumerable<Point3f>
    {
        private readonly Mesh _m;
        /// <summary>
        /// Positions are kept in double precision, and the indexer and enumerator round them to
        /// Point3f. RhinoCommon keeps single-precision vertices unless double precision is switched
        /// on.
        /// </summary>
        internal List<Point3d> P = new List<Point3d>();
        internal MeshVertexList(Mesh m) { _m = m; }
        public int Count { get => P.Count; set { while (P.Count > value) P.RemoveAt(P.Count - 1); while (P.Count < value) P.Add(Point3d.Origin); } }
        public Point3f this[int i] { get => (Point3f)P[i]; set => P[i] = value; }
        public Point3d Point3dAt(int i) => P[i];
        public int Add(double x, double y, double z) => Add(new Point3d(x, y, z));
        public int Add(Point3f p) => Add((Point3d)p);
        public int Add(Point3d p) { P.Add(p); return P.Count - 1; }
        public void AddVertices(IEnumerable<Point3d> pts) => P.AddRange(pts);
        public bool SetVertex(int i, double x, double y, double z) { P[i] = new Point3d(x, y, z); return true; }
        public bool SetVertex(int i, Point3d p) { P[i] = p; return true; }
        public bool SetVertex(int i, Point3f p) { P[i] = p; return true; }
        public Point3f[] ToPoint3fArray() => P.Select(p => (Point3f)p).ToArray();
        public void Clear() => P.Clear();
        /// <summary>
        /// Both flags are ignored here. Vertices whose coordinates agree after rounding to 1e-7 are
        /// merged into the first of them. Compact then drops faces the merge made invalid and every
        /// unused vertex, which renumbers the remaining vertices.
        /// </summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var key = _m.WeldKeys(); var first = new Dictionary<long, int>(); var map = new int[P.Count];
            for (int i = 0; i < P.Count; i++) { if (!first.TryGetValue(key[i], out var f)) first[key[i]] = f = i; map[i] = f; }
            for (int i = 0; i < _m.Faces.F.Count; i++) { var fc = _m.Faces.F[i]; _m.Faces.F[i] = new MeshFace(map[fc.A], map[fc.B], map[fc.C], map[fc.D]); }
            _m.Compact(); return true;
        }
        /// <summary>
        /// Compact also removes invalid faces here, not only unused vertices. The count returned
        /// covers only the vertices removed.
        /// </summary>
        public int CullUnused() { int n = P.Count; _m.Compact(); return n - P.Count; }
        public IEnumerator<Point3f> GetEnumerator() { foreach (var p in P) yield return (Point3f)p; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh _m;
        internal List<MeshFace> F = new List<MeshFace>();
        internal MeshFaceList(Mesh m) { _m = m; }
        public int Count => F.Count;
        public MeshFace this[int i] { get => F[i]; set => F[i] = value; }
        public int AddFace(int a, int b, int c) { F.Add(new MeshFace(a, b, c)); return F.Count - 1; }
        public int AddFace(int a, int b, int c, int d) { F.Add(new MeshFace(a, b, c, d)); return F.Count - 1; }
        /// <summary>
        /// Every quad is split along its A-C diagonal here, while RhinoCommon splits each quad
        /// along its shorter diagonal.
        /// </summary>
        public bool ConvertQuadsToTriangles()
        {
            var r = new List<MeshFace>(); foreach (var f in F) { if (f.IsQuad) { r.Add(new MeshFace(f.A, f.B, f.C)); r.Add(new MeshFace(f.A, f.C, f.D)); } else r.Add(f); }
            bool changed = r.Count != F.Count; F = r; return changed;
        }
        public int CullDegenerateFaces() => F.RemoveAll(f => !f.IsValid());
        public void Clear() => F.Clear();
        public IEnumerator<MeshFace> GetEnumerator() => F.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _m;
        internal List<Vector3f> N = new List<Vector3f>();
        internal MeshVertexNormalList(Mesh m) { _m = m; }
        public int Count { get => N.Count; set { while (N.Count > value) N.RemoveAt(N.Count - 1); while (N.Count < value) N.Add(Vector3f.Zero); } }
        public Vector3f this[int i] { get => N[i]; set => N[i] = value; }
        public int Add(Vector3f v) { N.Add(v); return N.Count - 1; }
        public bool SetNormal(int i, Vector3f v) { N[i] = v; return true; }
        public bool ComputeNormals()
        {
            // Area-weighted face normals summed at each welded position.
            var key = _m.WeldKeys(); var acc = new Dictionary<long, Vector3d>();
            foreach (var (a, b, c, _) in _m.Triangles())
            {
                var n = Vector3d.CrossProduct(_m.Vertices.P[b] - _m.Vertices.P[a], _m.Vertices.P[c] - _m.Vertices.P[a]);
                foreach (var v in new[] { a, b, c }) acc[key[v]] = (acc.TryGetValue(key[v], out var s) ? s : Vector3d.Zero) + n;
            }
            N = Enumerable.Range(0, _m.Vertices.Count).Select(i => { var n = acc.TryGetValue(key[i], out var s) ? s : Vector3d.ZAxis; if (!n.Unitize()) n = Vector3d.ZAxis; return (Vector3f)n; }).ToList();
            return true;
        }
        public void Clear() => N.Clear();
        public IEnumerator<Vector3f> GetEnumerator() => N.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList : IEnumerable<Vector3f>
    {
        private readonly Mesh _m;
        internal List<Vector3f> N = new List<Vector3f>();
        internal MeshFaceNormalList(Mesh m) { _m = m; }
        public int Count => N.Count;
        public bool ComputeFaceNormals() { N = Enumerable.Range(0, _m.Faces.Count).Select(i => (Vector3f)_m.FaceNormal(i)).ToList(); return true; }
        public void Clear() => N.Clear();
        public IEnumerator<Vector3f> GetEnumerator() => N.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        private readonly Mesh _m;
        internal List<Color> C = new List<Color>();
        internal MeshVertexColorList(Mesh m) { _m = m; }
        public int Count { get => C.Count; set { while (C.Count > value) C.RemoveAt(C.Count - 1); while (C.Count < value) C.Add(Color.Empty); } }
        public int Add(Color c) { C.Add(c); return C.Count - 1; }
        public void Clear() => C.Clear();
        public IEnumerator<Color> GetEnumerator() => C.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList
    {
        internal List<Point2f> T = new List<Point2f>();
        public int Add(float s, float t) { T.Add(new Point2f(s, t)); return T.Count - 1; }
        public int Add(double s, double t) => Add((float)s, (float)t);
        public void Clear() => T.Clear();
    }
}
