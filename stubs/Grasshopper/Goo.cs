// Stand-in for Grasshopper (not the product): goo types that wrap Rhino types, their casts, GH_Convert.
using System;
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_Goo
    {
        string TypeName { get; }
        IGH_Goo Duplicate();
        bool CastFrom(object source);
        bool CastTo<T>(out T target);
        object ScriptVariable();
    }

    public abstract class GH_Goo<T> : IGH_Goo
    {
        protected T m_value;
        protected GH_Goo() { }
        protected GH_Goo(T value) { m_value = value; }
        public virtual T Value { get => m_value; set => m_value = value; }
        public abstract bool IsValid { get; }
        public abstract string TypeName { get; }
        public abstract string TypeDescription { get; }
        public abstract IGH_Goo Duplicate();
        public abstract override string ToString();
        public virtual bool CastFrom(object source)
        {
            if (source is T t) { Value = t; return true; }
            return false;
        }
        public virtual bool CastTo<Q>(ref Q target)
        {
            if (Value is Q q) { target = q; return true; }
            return false;
        }
        bool IGH_Goo.CastTo<Q>(out Q target) { target = default; return CastTo(ref target); }
        public virtual object ScriptVariable() => Value;
    }

    public interface IGH_GeometricGoo : IGH_Goo
    {
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public abstract BoundingBox Boundingbox { get; }
        /// <summary>
        /// This is always false in this stub. Grasshopper reports true when the goo carries the id
        /// of a referenced Rhino object.
        /// </summary>
        public virtual bool IsReferencedGeometry => false;
        public abstract BoundingBox GetBoundingBox(Transform xform);
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract IGH_GeometricGoo Transform(Transform xform);
        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);
        public virtual void ClearCaches() { }
        public override IGH_Goo Duplicate() => DuplicateGeometry();
    }

    public interface IGH_PreviewData
    {
    }

    public class GH_Number : GH_Goo<double>
    {
        public GH_Number() { }
        public GH_Number(double v) : base(v) { }
        public override bool IsValid => RhinoMathValid(Value);
        internal static bool RhinoMathValid(double v) => !double.IsNaN(v);
        public override string TypeName => "Number";
        public override string TypeDescription => "A double precision floating point number";
        public override IGH_Goo Duplicate() => new GH_Number(Value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object s) { if (GH_Convert.ToDouble(s, out var d, GH_Conversion.Both)) { Value = d; return true; } return false; }
        public override bool CastTo<Q>(ref Q target) => GH_Convert.CastNumber(Value, ref target) || base.CastTo(ref target);
    }

    public class GH_Integer : GH_Goo<int>
    {
        public GH_Integer() { }
        public GH_Integer(int v) : base(v) { }
        public override bool IsValid => true;
        public override string TypeName => "Integer";
        public override string TypeDescription => "A 32-bit signed integer";
        public override IGH_Goo Duplicate() => new GH_Integer(Value);
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
        public override bool CastFrom(object s) { if (GH_Convert.ToInt32(s, out var d, GH_Conversion.Both)) { Value = d; return true; } return false; }
        public override bool CastTo<Q>(ref Q target) => GH_Convert.CastNumber(Value, ref target) || base.CastTo(ref target);
    }

    public class GH_Boolean : GH_Goo<bool>
    {
        public GH_Boolean() { }
        public GH_Boolean(bool v) : base(v) { }
        public override bool IsValid => true;
        public override string TypeName => "Boolean";
        public override string TypeDescription => "A boolean value";
        public override IGH_Goo Duplicate() => new GH_Boolean(Value);
        public override string ToString() => Value ? "True" : "False";
        public override bool CastFrom(object s) { if (GH_Convert.ToBoolean(s, out var d, GH_Conversion.Both)) { Value = d; return true; } return false; }
        public override bool CastTo<Q>(ref Q target) => GH_Convert.CastNumber(Value ? 1.0 : 0.0, ref target, Value) || base.CastTo(ref target);
    }

    public class GH_String : GH_Goo<string>
    {
        public GH_String() { m_value = string.Empty; }
        public GH_String(string v) : base(v) { }
        public override bool IsValid => Value != null;
        public override string TypeName => "Text";
        public override string TypeDescription => "A text string";
        public override IGH_Goo Duplicate() => new GH_String(Value);
        public override string ToString() => Value ?? string.Empty;
        public override bool CastFrom(object s)
        {
            if (s is IGH_Goo g) s = g.ScriptVariable();
            if (s == null) return false;
            Value = s is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : s.ToString(); return true;
        }
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q) == typeof(double) || typeof(Q) == typeof(int) || typeof(Q) == typeof(bool) || typeof(Q) == typeof(GH_Number) || typeof(Q) == typeof(GH_Integer) || typeof(Q) == typeof(GH_Boolean))
            {
                if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return GH_Convert.CastNumber(d, ref target);
                if (bool.TryParse(Value, out var b)) return GH_Convert.CastNumber(b ? 1 : 0, ref target, b);
                return false;
            }
            if (typeof(Q) == typeof(Point3d) && Point3d.TryParse(Value, out var p)) { target = (Q)(object)p; return true; }
            return base.CastTo(ref target);
        }
    }

    public class GH_Colour : GH_Goo<Color>
    {
        public GH_Colour() { }
        public GH_Colour(Color c) : base(c) { }
        public override bool IsValid => true;
        public override string TypeName => "Colour";
        public override string TypeDescription => "An ARGB colour";
        public override IGH_Goo Duplicate() => new GH_Colour(Value);
        public override string ToString() => $"{Value.R},{Value.G},{Value.B}";
        public override bool CastFrom(object s)
        {
            if (s is IGH_Goo g) s = g.ScriptVariable();
            switch (s)
            {
                case Color c: Value = c; return true;
                case int i: Value = Color.FromArgb(i); return true;
                case string str:
                    var parts = str.Split(',');
                    if (parts.Length >= 3 && int.TryParse(parts[0], out var r) && int.TryParse(parts[1], out var gg) && int.TryParse(parts[2], out var b)) { Value = parts.Length == 4 && int.TryParse(parts[3], out var a) ? Color.FromArgb(r, gg, b, a) : Color.FromArgb(r, gg, b); return true; }
                    var named = Color.FromName(str.Trim()); if (named.IsKnownColor) { Value = named; return true; }
                    return false;
            }
            return false;
        }
    }

    public class GH_Interval : GH_Goo<Interval>
    {
        public GH_Interval() { }
        public GH_Interval(Interval i) : base(i) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Domain";
        public override string TypeDescription => "A numeric interval";
        public override IGH_Goo Duplicate() => new GH_Interval(Value);
        public override string ToString() => Value.ToString();
        public override bool CastFrom(object s)
        {
            if (s is IGH_Goo g) s = g.ScriptVariable();
            if (s is Interval i) { Value = i; return true; }
            if (GH_Convert.ToDouble(s, out var d, GH_Conversion.Both)) { Value = new Interval(0, d); return true; }
            return false;
        }
    }

    public class GH_ObjectWrapper : GH_Goo<object>
    {
        public GH_ObjectWrapper() { }
        public GH_ObjectWrapper(object o) : base(o) { }
        public override bool IsValid => Value != null;
        public override string TypeName => Value?.GetType().Name ?? "Null";
        public override string TypeDescription => "A wrapped object";
        public override IGH_Goo Duplicate() => new GH_ObjectWrapper(Value);
        public override string ToString() => Value?.ToString() ?? "<null>";
        public override bool CastFrom(object s) { Value = s is GH_ObjectWrapper w ? w.Value : s; return true; }
        public override bool CastTo<Q>(ref Q target)
        {
            if (Value is Q q) { target = q; return true; }
            if (Value is IGH_Goo g && g.CastTo(out Q t)) { target = t; return true; }
            return false;
        }
    }

    public class GH_Material : GH_Goo<DisplayMaterial>
    {
        public GH_Material() { m_value = new DisplayMaterial(); }
        public GH_Material(DisplayMaterial m) : base(m) { }
        public override bool IsValid => Value != null;
        public override string TypeName => "Material";
        public override string TypeDescription => "A display material";
        public override IGH_Goo Duplicate() => new GH_Material(new DisplayMaterial(Value));
        public override string ToString() => $"Material {Value?.Diffuse}";
        public override bool CastFrom(object s)
        {
            if (s is IGH_Goo g) s = g.ScriptVariable();
            if (s is DisplayMaterial m) { Value = m; return true; }
            if (s is Color c) { Value = new DisplayMaterial(c); return true; }
            return false;
        }
    }

    /// <summary>Base of the goos that hold a Rhino value (struct or geometry).</summary>
    public abstract class GH_RhinoGoo<T> : GH_GeometricGoo<T>
    {
        protected GH_RhinoGoo() { }
        protected GH_RhinoGoo(T v) : base(v) { }
        protected abstract GH_RhinoGoo<T> Make(T v);
        protected abstract BoundingBox Box(T v);
        protected abstract T Xform(T v, Transform x);
        public override BoundingBox Boundingbox => Value == null ? BoundingBox.Empty : Box(Value);
        public override BoundingBox GetBoundingBox(Transform x) => Value == null ? BoundingBox.Empty : Box(Xform(Value, x));
        public override IGH_GeometricGoo DuplicateGeometry() => Make(Value is GeometryBase g ? (T)(object)g.Duplicate() : Value);
        public override IGH_GeometricGoo Transform(Transform x) => Make(Xform(Value, x));
        public override IGH_GeometricGoo Morph(SpaceMorph m)
        {
            if (Value is GeometryBase g) { var d = g.Duplicate(); m.Morph(d); return Make((T)(object)d); }
            // Struct values such as points, lines and planes come back unmorphed in this stub.
            // Grasshopper's point goo, by contrast, moves its point through the morph.
            return Make(Value);
        }
        public override string TypeDescription => TypeName;
        public override bool CastFrom(object s)
        {
            if (s is IGH_Goo g && !(s is T)) s = g.ScriptVariable();
            if (s is T t) { Value = t; return true; }
            return GH_Convert.TryRhino(s, out T r) && Set(r);
        }
        private bool Set(T r) { Value = r; return true; }
        public override bool CastTo<Q>(ref Q target)
        {
            if (Value is Q q) { target = q; return true; }
            if (GH_Convert.TryRhino(Value, out Q r)) { target = r; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && !typeof(Q).IsAbstract && !typeof(Q).IsInterface)
            {
                var goo = (IGH_Goo)Activator.CreateInstance(typeof(Q));
                if (goo.CastFrom(Value)) { target = (Q)goo; return true; }
            }
            return false;
        }
    }

    public class GH_Point : GH_RhinoGoo<Point3d>
    {
        public GH_Point() { }
        public GH_Point(Point3d p) : base(p) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Point";
        public override IGH_Goo Duplicate() => new GH_Point(Value);
        public override string ToString() => $"{{{Value}}}";
        protected override GH_RhinoGoo<Point3d> Make(Point3d v) => new GH_Point(v);
        protected override BoundingBox Box(Point3d v) => new BoundingBox(v, v);
        protected override Point3d Xform(Point3d v, Transform x) => x * v;
    }

    public class GH_Vector : GH_RhinoGoo<Vector3d>
    {
        public GH_Vector() { }
        public GH_Vector(Vector3d v) : base(v) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Vector";
        public override IGH_Goo Duplicate() => new GH_Vector(Value);
        public override string ToString() => $"{{{Value}}}";
        protected override GH_RhinoGoo<Vector3d> Make(Vector3d v) => new GH_Vector(v);
        protected override BoundingBox Box(Vector3d v) => new BoundingBox(Point3d.Origin, (Point3d)v);
        protected override Vector3d Xform(Vector3d v, Transform x) => x * v;
    }

    public class GH_Plane : GH_RhinoGoo<Plane>
    {
        public GH_Plane() { m_value = Plane.WorldXY; }
        public GH_Plane(Plane p) : base(p) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Plane";
        public override IGH_Goo Duplicate() => new GH_Plane(Value);
        public override string ToString() => $"Plane {Value.Origin}";
        protected override GH_RhinoGoo<Plane> Make(Plane v) => new GH_Plane(v);
        protected override BoundingBox Box(Plane v) => new BoundingBox(v.Origin, v.Origin);
        protected override Plane Xform(Plane v, Transform x) { v.Transform(x); return v; }
    }

    public class GH_Line : GH_RhinoGoo<Line>
    {
        public GH_Line() { }
        public GH_Line(Line l) : base(l) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Line";
        public override IGH_Goo Duplicate() => new GH_Line(Value);
        public override string ToString() => $"Line (L:{Value.Length})";
        protected override GH_RhinoGoo<Line> Make(Line v) => new GH_Line(v);
        protected override BoundingBox Box(Line v) => v.BoundingBox;
        protected override Line Xform(Line v, Transform x) { v.Transform(x); return v; }
    }

    public class GH_Circle : GH_RhinoGoo<Circle>
    {
        public GH_Circle() { }
        public GH_Circle(Circle c) : base(c) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Circle";
        public override IGH_Goo Duplicate() => new GH_Circle(Value);
        public override string ToString() => $"Circle (R:{Value.Radius})";
        protected override GH_RhinoGoo<Circle> Make(Circle v) => new GH_Circle(v);
        protected override BoundingBox Box(Circle v) => v.BoundingBox;
        protected override Circle Xform(Circle v, Transform x) { v.Transform(x); return v; }
    }

    public class GH_Arc : GH_RhinoGoo<Arc>
    {
        public GH_Arc() { }
        public GH_Arc(Arc a) : base(a) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Arc";
        public override IGH_Goo Duplicate() => new GH_Arc(Value);
        public override string ToString() => $"Arc (R:{Value.Radius})";
        protected override GH_RhinoGoo<Arc> Make(Arc v) => new GH_Arc(v);
        protected override BoundingBox Box(Arc v) => v.BoundingBox();
        protected override Arc Xform(Arc v, Transform x) { v.Transform(x); return v; }
    }

    public class GH_Box : GH_RhinoGoo<Box>
    {
        public GH_Box() { }
        public GH_Box(Box b) : base(b) { }
        public override bool IsValid => Value.IsValid;
        public override string TypeName => "Box";
        public override IGH_Goo Duplicate() => new GH_Box(Value);
        public override string ToString() => "Box";
        protected override GH_RhinoGoo<Box> Make(Box v) => new GH_Box(v);
        protected override BoundingBox Box(Box v) => v.BoundingBox;
        protected override Box Xform(Box v, Transform x) { v.Transform(x); return v; }
    }

    public abstract class GH_GeometryGoo<T> : GH_RhinoGoo<T> where T : GeometryBase
    {
        protected GH_GeometryGoo() { }
        protected GH_GeometryGoo(T v) : base(v) { }
        public override bool IsValid => Value != null && Value.IsValid;
        protected override BoundingBox Box(T v) => v.GetBoundingBox(true);
        protected override T Xform(T v, Transform x) { var d = (T)v.Duplicate(); d.Transform(x); return d; }
    }

    public class GH_Curve : GH_GeometryGoo<Curve>
    {
        public GH_Curve() { }
        public GH_Curve(Curve c) : base(c) { }
        public override string TypeName => "Curve";
        public override IGH_Goo Duplicate() => new GH_Curve(Value?.DuplicateCurve());
        public override string ToString() => Value == null ? "Null Curve" : $"{Value.GetType().Name} (L:{Value.GetLength():0.###})";
        protected override GH_RhinoGoo<Curve> Make(Curve v) => new GH_Curve(v);
    }

    public class GH_Mesh : GH_GeometryGoo<Mesh>
    {
        public GH_Mesh() { }
        public GH_Mesh(Mesh m) : base(m) { }
        public override string TypeName => "Mesh";
        public override IGH_Goo Duplicate() => new GH_Mesh(Value?.DuplicateMesh());
        public override string ToString() => Value == null ? "Null Mesh" : $"Mesh (V:{Value.Vertices.Count} F:{Value.Faces.Count})";
        protected override GH_RhinoGoo<Mesh> Make(Mesh v) => new GH_Mesh(v);
    }

    public class GH_Brep : GH_GeometryGoo<Brep>
    {
        public GH_Brep() { }
        public GH_Brep(Brep b) : base(b) { }
        public override string TypeName => "Brep";
        public override IGH_Goo Duplicate() => new GH_Brep(Value?.DuplicateBrep());
        public override string ToString() => Value == null ? "Null Brep" : (Value.IsSolid ? "Closed Brep" : "Open Brep");
        protected override GH_RhinoGoo<Brep> Make(Brep v) => new GH_Brep(v);
    }

    public class GH_Surface : GH_GeometryGoo<Brep>
    {
        public GH_Surface() { }
        public GH_Surface(Brep b) : base(b) { }
        public GH_Surface(Surface s) : base(s?.ToBrep()) { }
        public override string TypeName => "Surface";
        public override IGH_Goo Duplicate() => new GH_Surface(Value?.DuplicateBrep());
        public override string ToString() => "Surface";
        protected override GH_RhinoGoo<Brep> Make(Brep v) => new GH_Surface(v);
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(Surface)) && Value?.Faces.Count > 0) { target = (Q)(object)Value.Faces[0].UnderlyingSurface(); return true; }
            return base.CastTo(ref target);
        }
    }

    public class GH_GeometricGooWrapper : GH_GeometryGoo<GeometryBase>
    {
        public GH_GeometricGooWrapper() { }
        public GH_GeometricGooWrapper(GeometryBase g) : base(g) { }
        public override string TypeName => "Geometry";
        public override IGH_Goo Duplicate() => new GH_GeometricGooWrapper(Value?.Duplicate());
        public override string ToString() => Value?.GetType().Name ?? "Null";
        protected override GH_RhinoGoo<GeometryBase> Make(GeometryBase v) => new GH_GeometricGooWrapper(v);
    }
}

namespace Grasshopper.Kernel
{
    using System.Linq;
    using Grasshopper.Kernel.Types;

    [Flags]
    public enum GH_Conversion { None = 0, Primary = 1, Secondary = 2, Both = 3 }

    public static class GH_Convert
    {
        private static object Unwrap(object o) => o is IGH_Goo g ? g.ScriptVariable() : o;
        /// <summary>
        /// The conversion level c is ignored, so every conversion listed here is allowed at any
        /// level. Grasshopper uses Primary and Secondary to decide which conversions a call may
        /// perform.
        /// </summary>
        public static bool ToDouble(object data, out double d, GH_Conversion c)
        {
            d = 0; data = Unwrap(data);
            switch (data)
            {
                case double x: d = x; return true;
                case int i: d = i; return true;
                case float f: d = f; return true;
                case long l: d = l; return true;
                case decimal m: d = (double)m; return true;
                case bool b: d = b ? 1 : 0; return true;
                case string s: return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                default: return false;
            }
        }
        public static bool ToInt32(object data, out int i, GH_Conversion c)
        {
            i = 0;
            if (!ToDouble(data, out var d, c) || double.IsNaN(d) || Math.Abs(d) > int.MaxValue) return false;
            i = (int)Math.Round(d); return true;
        }
        public static bool ToBoolean(object data, out bool b, GH_Conversion c)
        {
            b = false; data = Unwrap(data);
            if (data is bool x) { b = x; return true; }
            if (data is string s)
            {
                s = s.Trim().ToLowerInvariant();
                if (s == "true" || s == "yes" || s == "1") { b = true; return true; }
                if (s == "false" || s == "no" || s == "0") { b = false; return true; }
                return false;
            }
            if (ToDouble(data, out var d, c)) { b = d != 0; return true; }
            return false;
        }
        /// <summary>
        /// These typed conversions ignore the conversion level too, and they go only through the
        /// direct type match and TryRhino.
        /// </summary>
        public static bool ToPoint3d(object data, ref Point3d p, GH_Conversion c) => Ref(data, ref p);
        public static bool ToPlane(object data, ref Plane p, GH_Conversion c) => Ref(data, ref p);
        public static bool ToLine(object data, ref Line l, GH_Conversion c) => Ref(data, ref l);
        public static bool ToCurve(object data, ref Curve crv, GH_Conversion c) => Ref(data, ref crv);
        public static bool ToMesh(object data, ref Mesh m, GH_Conversion c) => Ref(data, ref m);
        public static bool ToBrep(object data, ref Brep b, GH_Conversion c) => Ref(data, ref b);
        private static bool Ref<T>(object data, ref T target)
        {
            var v = Unwrap(data);
            if (v is T t) { target = t; return true; }
            if (TryRhino(v, out T r)) { target = r; return true; }
            return false;
        }
        public static IGH_Goo ToGoo(object data)
        {
            switch (data)
            {
                case null: return null;
                case IGH_Goo g: return g;
                case double d: return new GH_Number(d);
                case float f: return new GH_Number(f);
                case int i: return new GH_Integer(i);
                case bool b: return new GH_Boolean(b);
                case string s: return new GH_String(s);
                case Point3d p: return new GH_Point(p);
                case Point3f p: return new GH_Point(p);
                case Vector3d v: return new GH_Vector(v);
                case Plane p: return new GH_Plane(p);
                case Line l: return new GH_Line(l);
                case Circle c: return new GH_Circle(c);
                case Arc a: return new GH_Arc(a);
                case Box b: return new GH_Box(b);
                case Interval i: return new GH_Interval(i);
                case Color c: return new GH_Colour(c);
                case Polyline pl: return new GH_Curve(new PolylineCurve(pl));
                case Curve c: return new GH_Curve(c);
                case Mesh m: return new GH_Mesh(m);
                case Brep b: return new GH_Brep(b);
                case Surface s: return new GH_Surface(s);
                case DisplayMaterial m: return new GH_Material(m);
                case GeometryBase g: return new GH_GeometricGooWrapper(g);
                default: return new GH_ObjectWrapper(data);
            }
        }

        /// <summary>Conversions between Rhino value types that Grasshopper performs implicitly.</summary>
        internal static bool TryRhino<T>(object v, out T result)
        {
            result = default; object r = null; var t = typeof(T);
            switch (v)
            {
                case Point3d p when t == typeof(Vector3d): r = (Vector3d)p; break;
                case Point3d p when t == typeof(Plane): r = new Plane(p, Vector3d.ZAxis); break;
                case Point3f p when t == typeof(Point3d): r = (Point3d)p; break;
                case Rhino.Geometry.Point p when t == typeof(Point3d): r = p.Location; break;
                case Vector3d vv when t == typeof(Point3d): r = (Point3d)vv; break;
                case Line l when typeof(Curve).IsAssignableFrom(t) && t.IsAssignableFrom(typeof(LineCurve)): r = new LineCurve(l); break;
                case LineCurve lc when t == typeof(Line): r = lc.Line; break;
                case Curve c when t == typeof(Line) && c.IsLinear(): r = new Line(c.PointAtStart, c.PointAtEnd); break;
                case Curve c when t == typeof(Polyline) && c.TryGetPolyline(out var pl): r = pl; break;
                case Curve c when t == typeof(Circle) && c.TryGetCircle(out var ci): r = ci; break;
                case Curve c when t == typeof(Arc) && c.TryGetArc(out var ar): r = ar; break;
                case Curve c when t == typeof(Plane) && c.TryGetPlane(out var cp): r = cp; break;
                case Polyline pl when t.IsAssignableFrom(typeof(PolylineCurve)): r = new PolylineCurve(pl); break;
                case Circle c when t.IsAssignableFrom(typeof(ArcCurve)): r = new ArcCurve(c); break;
                case Arc a when t.IsAssignableFrom(typeof(ArcCurve)): r = new ArcCurve(a); break;
                case Circle c when t == typeof(Plane): r = c.Plane; break;
                case Box b when t == typeof(Brep) || t == typeof(GeometryBase): r = b.ToBrep(); break;
                case Box b when t == typeof(Mesh): r = Mesh.CreateFromBox(b, 1, 1, 1); break;
                case BoundingBox b when t == typeof(Brep): r = b.ToBrep(); break;
                case Brep b when t == typeof(Mesh): var ms = Mesh.CreateFromBrep(b, MeshingParameters.Default); if (ms != null && ms.Length > 0) { var m = new Mesh(); m.Append(ms); r = m; } break;
                case Brep b when t == typeof(Surface) && b.Faces.Count == 1: r = b.Faces[0].UnderlyingSurface(); break;
                case Extrusion e when t == typeof(Brep): r = e.ToBrep(); break;
                case Surface s when t == typeof(Brep): r = s.ToBrep(); break;
                case Surface s when t == typeof(Mesh): r = Mesh.CreateFromSurface(s); break;
                case Mesh m when t == typeof(Brep): r = Brep.CreateFromMesh(m, true); break;
            }
            if (r is T ok) { result = ok; return true; }
            return false;
        }

        /// <summary>Number goo to a numeric/bool/string target.</summary>
        internal static bool CastNumber<Q>(double v, ref Q target, bool? asBool = null)
        {
            object r = null; var t = typeof(Q);
            if (t == typeof(double)) r = v;
            else if (t == typeof(int)) r = (int)Math.Round(v);
            else if (t == typeof(float)) r = (float)v;
            else if (t == typeof(long)) r = (long)Math.Round(v);
            else if (t == typeof(bool)) r = asBool ?? (v != 0);
            else if (t == typeof(string)) r = asBool.HasValue ? (asBool.Value ? "True" : "False") : v.ToString(CultureInfo.InvariantCulture);
            else if (t == typeof(GH_Number)) r = new GH_Number(v);
            else if (t == typeof(GH_Integer)) r = new GH_Integer((int)Math.Round(v));
            else if (t == typeof(GH_Boolean)) r = new GH_Boolean(asBool ?? (v != 0));
            else if (t == typeof(GH_String)) r = new GH_String(v.ToString(CultureInfo.InvariantCulture));
            else if (t == typeof(Interval)) r = new Interval(0, v);
            else if (t.IsEnum) r = Enum.ToObject(t, (int)Math.Round(v));
            if (r is Q q) { target = q; return true; }
            return false;
        }
    }
}
