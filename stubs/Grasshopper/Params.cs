// Stand-in for Grasshopper (not the product): parameters (GH_Param, GH_PersistentParam, Param_*),
// their sources, volatile/persistent data and the conversion of incoming data to their goo type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Models parameters: each GH_Param keeps a data tree of its goo type plus linked source and
    /// recipient lists, and converts incoming objects to that type. When it adds a list, it records
    /// an error message for any item that fails to convert. CollectData takes data from sources
    /// first, else from values a host assigned directly, else from persistent values, then applies
    /// flatten, graft, simplify and reverse. Expiry clears data and walks on to recipients and to
    /// the component that owns an input. The Param_* classes only fix a name, a nickname and a
    /// Guid.
    /// </summary>
    public interface IGH_Param : IGH_ActiveObject
    {
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        bool MutableNickName { get; set; }
        Type Type { get; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        IList<IGH_Param> Sources { get; }
        IList<IGH_Param> Recipients { get; }
        int SourceCount { get; }
        void AddSource(IGH_Param source);
        void RemoveSource(IGH_Param source);
        void RemoveAllSources();
        bool AddVolatileData(GH_Path path, int index, object data);
        bool AddVolatileDataList(GH_Path path, IEnumerable list);
        void SetPersistentData(params object[] values);
        IGH_Goo ConvertToGoo(object data);
    }

    public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IOwnedParam where T : class, IGH_Goo
    {
        private readonly List<IGH_Param> _sources = new List<IGH_Param>(), _recipients = new List<IGH_Param>();
        protected GH_Structure<T> m_data = new GH_Structure<T>();
        internal IGH_Component Owner;
        protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
            : base(name, nickname, description, category, subcategory) { Access = access; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public bool MutableNickName { get; set; } = true;
        public GH_DataMapping DataMapping { get; set; }
        public bool Simplify { get; set; }
        public bool Reverse { get; set; }
        public GH_ParamKind Kind => Owner == null ? GH_ParamKind.floating : Owner.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output;
        public Type Type => typeof(T);
        public virtual string TypeName => typeof(T).Name.Replace("GH_", "");
        public GH_Structure<T> VolatileData => m_data;
        IGH_Structure IGH_Param.VolatileData => m_data;
        public int VolatileDataCount => m_data.DataCount;
        public IList<IGH_Param> Sources => _sources;
        public IList<IGH_Param> Recipients => _recipients;
        public int SourceCount => _sources.Count;
        public virtual bool HasPersistentData => false;
        public void AddSource(IGH_Param source) => AddSource(source, _sources.Count);
        public void AddSource(IGH_Param source, int index)
        {
            if (source == null || _sources.Contains(source)) return;
            _assigned = null;
            _sources.Insert(Math.Min(index, _sources.Count), source);
            if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
        }
        public void RemoveSource(IGH_Param source) { _sources.Remove(source); source?.Recipients.Remove(this); }
        public void RemoveAllSources() { foreach (var s in _sources.ToList()) RemoveSource(s); }

        /// <summary>Converts incoming data to this parameter's goo type (null when it can't).</summary>
        public virtual IGH_Goo ConvertToGoo(object data) => Convert(data);
        protected T Convert(object data)
        {
            if (data == null) return null;
            if (data is T t) return t;
            var target = typeof(T);
            if (target.IsInterface || target.IsAbstract)
            {
                var g = GH_Convert.ToGoo(data);
                if (g is T gt) return gt;
                if (g is IGH_Goo inner && GH_Convert.ToGoo(inner.ScriptVariable()) is T it) return it;
                return null;
            }
            var n = (T)Activator.CreateInstance(target);
            if (n.CastFrom(data)) return n;
            if (data is IGH_Goo goo)
            {
                if (goo.CastTo(out T ct) && ct != null) return ct;
                var sv = goo.ScriptVariable();
                if (sv != null && !ReferenceEquals(sv, data)) { n = (T)Activator.CreateInstance(target); if (n.CastFrom(sv)) return n; }
            }
            return null;
        }
        private bool Add(GH_Path path, object data)
        {
            var c = Convert(data);
            if (data != null && c == null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {TypeName}"); return false; }
            m_data.Append(c, path); return true;
        }
        // Data a host or test puts on an input with no sources stands in for wires: it is kept
        // across expiry and collected again, until ClearData or a new source/persistent value.
        private GH_Structure<T> _assigned;
        private bool Assigned() { if (Kind != GH_ParamKind.output && _sources.Count == 0) _assigned = m_data.ShallowDuplicate(); return true; }
        public bool AddVolatileData(GH_Path path, int index, object data) { var c = Convert(data); if (data != null && c == null) return false; m_data.Insert(c, path, index); return Assigned(); }
        public bool AddVolatileDataList(GH_Path path, IEnumerable list) { m_data.EnsurePath(path); bool ok = true; foreach (var o in list) ok &= Add(path, o); return Assigned() && ok; }
        public virtual void SetPersistentData(params object[] values) { }

        public override void ClearData() { m_data.Clear(); _assigned = null; ClearRuntimeMessages(); }
        internal override void ExpireData() { m_data.Clear(); ClearRuntimeMessages(); }
        public override void CollectData()
        {
            if (_sources.Count > 0)
            {
                m_data.Clear(); ClearRuntimeMessages();
                foreach (var s in _sources) foreach (var p in s.VolatileData.Paths) AddVolatileDataList(p, s.VolatileData.get_Branch(p));
            }
            else if (_assigned != null) { m_data.Clear(); m_data.MergeStructure(_assigned.ShallowDuplicate()); }
            else if (HasPersistentData) { m_data.Clear(); CollectPersistentData(); }
            if (DataMapping == GH_DataMapping.Flatten) m_data.Flatten();
            else if (DataMapping == GH_DataMapping.Graft) m_data.Graft(false);
            if (Simplify) m_data.Simplify(GH_SimplifyMode.CollapseLeadingOverlaps);
            if (Reverse) foreach (var p in m_data.Paths) m_data.get_Branch(p).Reverse();
            Phase = GH_SolutionPhase.Collected;
        }
        protected virtual void CollectPersistentData() { }
        public override void ComputeData() => Phase = GH_SolutionPhase.Computed;
        IGH_Component IOwnedParam.OwnerComponent { get => Owner; set => Owner = value; }
        internal static IGH_DocumentObject Top(IGH_Param p) => (p as IOwnedParam)?.OwnerComponent ?? (IGH_DocumentObject)p;
        internal override IEnumerable<IGH_DocumentObject> DownstreamObjects() => _recipients.Select(Top).Concat(Owner != null && Kind == GH_ParamKind.input ? new IGH_DocumentObject[] { Owner } : new IGH_DocumentObject[0]);
        internal override IEnumerable<IGH_DocumentObject> UpstreamObjects() => _sources.Select(Top);
        public override bool Write(GH_IWriter writer) { writer.SetBoolean("Optional", Optional); return base.Write(writer); }
        public override string ToString() => $"{Name} ({VolatileDataCount} items)";
    }

    /// <summary>Lets a recipient find the component that owns a source parameter.</summary>
    internal interface IOwnedParam { IGH_Component OwnerComponent { get; set; } }

    public abstract class GH_PersistentParam<T> : GH_Param<T> where T : class, IGH_Goo
    {
        private readonly GH_Structure<T> _persistent = new GH_Structure<T>();
        protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory)
            : base(name, nickname, description, category, subcategory, GH_ParamAccess.item) { }
        public override bool HasPersistentData => _persistent.DataCount > 0;
        public override void SetPersistentData(params object[] values)
        {
            ClearData();
            _persistent.Clear();
            var items = values != null && values.Length == 1 && values[0] is IEnumerable e && !(values[0] is string) ? e.Cast<object>() : values ?? new object[0];
            foreach (var v in items) _persistent.Append(Convert(v), new GH_Path(0));
        }
        protected override void CollectPersistentData() => m_data.MergeStructure(_persistent.Duplicate());
        protected abstract GH_GetterResult Prompt_Singular(ref T value);
        protected abstract GH_GetterResult Prompt_Plural(ref List<T> values);
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public abstract class GH_SimpleParam<T> : GH_PersistentParam<T> where T : class, IGH_Goo
    {
        private readonly Guid _guid;
        protected GH_SimpleParam(string name, string nick, string guid) : base(name, nick, name, "Params", "Primitive") { _guid = new Guid(guid); }
        public override Guid ComponentGuid => _guid;
        /// <summary>
        /// Returns cancel without prompting, unlike Grasshopper, where these getters ask the user
        /// in Rhino for values.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(ref T value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<T> values) => GH_GetterResult.cancel;
    }

    public class Param_Number : GH_SimpleParam<GH_Number> { public Param_Number() : base("Number", "Num", "3e5b5e3d-0b3e-4d3e-9a0f-000000000001") { } public bool AngleParameter { get; set; } public bool UseDegrees { get; set; } }
    public class Param_Integer : GH_SimpleParam<GH_Integer>
    {
        public Param_Integer() : base("Integer", "Int", "3e5b5e3d-0b3e-4d3e-9a0f-000000000002") { }
        /// <summary>Named values only label the input on the (absent) canvas.</summary>
        public void AddNamedValue(string name, int value) { }
    }
    public class Param_Boolean : GH_SimpleParam<GH_Boolean> { public Param_Boolean() : base("Boolean", "Bool", "3e5b5e3d-0b3e-4d3e-9a0f-000000000003") { } }
    public class Param_String : GH_SimpleParam<GH_String> { public Param_String() : base("Text", "Txt", "3e5b5e3d-0b3e-4d3e-9a0f-000000000004") { } }
    public class Param_Point : GH_SimpleParam<GH_Point> { public Param_Point() : base("Point", "Pt", "3e5b5e3d-0b3e-4d3e-9a0f-000000000005") { } }
    public class Param_Vector : GH_SimpleParam<GH_Vector> { public Param_Vector() : base("Vector", "Vec", "3e5b5e3d-0b3e-4d3e-9a0f-000000000006") { } }
    public class Param_Plane : GH_SimpleParam<GH_Plane> { public Param_Plane() : base("Plane", "Pln", "3e5b5e3d-0b3e-4d3e-9a0f-000000000007") { } }
    public class Param_Curve : GH_SimpleParam<GH_Curve> { public Param_Curve() : base("Curve", "Crv", "3e5b5e3d-0b3e-4d3e-9a0f-00000000000b") { } }
    public class Param_Mesh : GH_SimpleParam<GH_Mesh> { public Param_Mesh() : base("Mesh", "Mesh", "3e5b5e3d-0b3e-4d3e-9a0f-00000000000c") { } }
    public class Param_Brep : GH_SimpleParam<GH_Brep> { public Param_Brep() : base("Brep", "Brep", "3e5b5e3d-0b3e-4d3e-9a0f-00000000000d") { } }
    public class Param_Surface : GH_SimpleParam<GH_Surface> { public Param_Surface() : base("Surface", "Srf", "3e5b5e3d-0b3e-4d3e-9a0f-00000000000e") { } }
    public class Param_Box : GH_SimpleParam<GH_Box> { public Param_Box() : base("Box", "Box", "3e5b5e3d-0b3e-4d3e-9a0f-00000000000f") { } }
    public class Param_Interval : GH_SimpleParam<GH_Interval> { public Param_Interval() : base("Domain", "Dom", "3e5b5e3d-0b3e-4d3e-9a0f-000000000011") { } }
    public class Param_Colour : GH_SimpleParam<GH_Colour> { public Param_Colour() : base("Colour", "Col", "3e5b5e3d-0b3e-4d3e-9a0f-000000000012") { } }
    public class Param_Geometry : GH_SimpleParam<IGH_GeometricGoo> { public Param_Geometry() : base("Geometry", "Geo", "3e5b5e3d-0b3e-4d3e-9a0f-000000000014") { } }
    public class Param_GenericObject : GH_SimpleParam<IGH_Goo> { public Param_GenericObject() : base("Generic Data", "Data", "3e5b5e3d-0b3e-4d3e-9a0f-000000000016") { } }
    public class GH_MaterialParam : GH_SimpleParam<GH_Material> { public GH_MaterialParam() : base("Material", "Mat", "3e5b5e3d-0b3e-4d3e-9a0f-000000000017") { } }
}
