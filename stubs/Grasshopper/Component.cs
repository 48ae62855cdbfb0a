// Stand-in for Grasshopper (not the product): GH_Component, its parameter server and managers, and
// the solver: inputs are matched branch by branch (longest list), item-access inputs are looped
// item by item like Grasshopper does, and SolveInstance reads/writes through IGH_DataAccess.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper.Kernel
{
    public interface IGH_Component : IGH_ActiveObject
    {
        GH_ComponentParamServer Params { get; }
    }

    public interface IGH_VariableParameterComponent
    {
    }

    public interface IGH_PreviewObject
    {
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        RhinoViewport Viewport { get; }
        Color WireColour { get; }
        Color WireColour_Selected { get; }
        DisplayMaterial ShadeMaterial { get; }
        MeshingParameters MeshingParameters { get; }
        int DefaultCurveThickness { get; }
    }

    /// <summary>Preview arguments for a host that draws: the stand-in pipeline draws nothing.</summary>
    public class GH_PreviewArgs : IGH_PreviewArgs
    {
        public GH_PreviewArgs(DisplayPipeline display) { Display = display; }
        public DisplayPipeline Display { get; }
        public Color WireColour => Color.FromArgb(150, 0, 0);
        public Color WireColour_Selected => Color.FromArgb(0, 150, 0);
        public RhinoViewport Viewport { get; } = new RhinoViewport();
        public DisplayMaterial ShadeMaterial { get; } = new DisplayMaterial(Color.FromArgb(150, 0, 0));
        public MeshingParameters MeshingParameters => MeshingParameters.Default;
        public int DefaultCurveThickness => 2;
    }

    public class GH_PreviewWireArgs
    {
        /// <summary>
        /// Only the pipeline and colour are kept; the viewport and thickness arguments are dropped,
        /// whereas Grasshopper's wire arguments also expose Viewport and Thickness.
        /// </summary>
        public GH_PreviewWireArgs(RhinoViewport viewport, DisplayPipeline pipeline, Color color, int thickness)
        {
            Pipeline = pipeline; Color = color;
        }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
    }

    /// <summary>Nothing the project calls reads these arguments, so the stand-in keeps none of them.</summary>
    public class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(RhinoViewport viewport, DisplayPipeline pipeline, DisplayMaterial material, MeshingParameters meshing) { }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool GetData<T>(string name, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool GetDataList<T>(string name, List<T> list);
        bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
        bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo;
        bool SetData(int index, object data);
        bool SetData(string name, object data);
        bool SetDataList(int index, IEnumerable data);
        bool SetDataList(string name, IEnumerable data);
        bool SetDataTree(int index, IGH_DataTree tree);
        bool SetDataTree(int index, IGH_Structure tree);
    }

    public class GH_ComponentParamServer : IEnumerable<IGH_Param>
    {
        private readonly GH_Component _owner;
        internal GH_ComponentParamServer(GH_Component owner) { _owner = owner; }
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();
        public bool RegisterInputParam(IGH_Param p) => RegisterInputParam(p, Input.Count);
        public bool RegisterInputParam(IGH_Param p, int index)
        {
            if (p == null || Input.Contains(p)) return false;
            if (p is IOwnedParam o) o.OwnerComponent = _owner;
            Input.Insert(Math.Max(0, Math.Min(index, Input.Count)), p); return true;
        }
        public bool RegisterOutputParam(IGH_Param p) => RegisterOutputParam(p, Output.Count);
        public bool RegisterOutputParam(IGH_Param p, int index)
        {
            if (p == null || Output.Contains(p)) return false;
            if (p is IOwnedParam o) o.OwnerComponent = _owner;
            Output.Insert(Math.Max(0, Math.Min(index, Output.Count)), p); return true;
        }
        public bool UnregisterInputParameter(IGH_Param p) => UnregisterInputParameter(p, true);
        public bool UnregisterInputParameter(IGH_Param p, bool isolate) { if (isolate) p.RemoveAllSources(); return Input.Remove(p); }
        public bool UnregisterOutputParameter(IGH_Param p) => UnregisterOutputParameter(p, true);
        public bool UnregisterOutputParameter(IGH_Param p, bool isolate) { if (isolate) foreach (var r in p.Recipients.ToList()) r.RemoveSource(p); return Output.Remove(p); }
        /// <summary>
        /// Does nothing in this stub; in Grasshopper this call tells the component that its set of
        /// parameters has changed so it can update itself.
        /// </summary>
        public void OnParametersChanged() { }
        public IEnumerator<IGH_Param> GetEnumerator() => Input.Concat(Output).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class GH_Component : GH_ActiveObject, IGH_Component, IGH_PreviewObject
    {
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            Params = new GH_ComponentParamServer(this);
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
            PostConstructor();
        }
        protected virtual void PostConstructor() { }
        public GH_ComponentParamServer Params { get; }
        public bool Hidden { get; set; }
        public virtual bool IsPreviewCapable => Params.Output.Any(p => typeof(IGH_GeometricGoo).IsAssignableFrom(p.Type));
        /// <summary>
        /// Always empty here, whereas Grasshopper's component by default bounds the geometry its
        /// outputs preview.
        /// </summary>
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;
        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);
        protected virtual void BeforeSolveInstance() { }
        protected virtual void AfterSolveInstance() { }
        /// <summary>
        /// Both draw methods are empty in this stub; Grasshopper's defaults draw the preview
        /// geometry held by the component's outputs.
        /// </summary>
        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);
        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            Menu_AppendItem(menu, "Preview", (s, e) => Hidden = !Hidden, IsPreviewCapable, !Hidden);
            Menu_AppendItem(menu, "Enabled", (s, e) => Locked = !Locked, true, !Locked);
            Menu_AppendSeparator(menu);
            AppendAdditionalMenuItems(menu);
            return true;
        }
        public override bool AppendAdditionalMenuItems(ToolStripDropDown menu) { AppendAdditionalComponentMenuItems(menu); return true; }
        protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }
        /// <summary>
        /// Only the base object's fields are written and read here; Grasshopper's component also
        /// stores the states of its parameters.
        /// </summary>
        public override bool Write(GH_IWriter writer) => base.Write(writer);
        public override bool Read(GH_IReader reader) => base.Read(reader);

        public override void ClearData() => ExpireData();
        internal override void ExpireData()
        {
            foreach (var p in Params.Input.Concat(Params.Output)) ((GH_ActiveObject)p).ExpireData();
            ClearRuntimeMessages();
        }
        public override void CollectData() { foreach (var p in Params.Input) p.CollectData(); }
        public override void ComputeData()
        {
            if (Locked) return;
            // Inputs are (re)collected here too, so a host or test may call ComputeData alone.
            CollectData();
            foreach (var p in Params.Output) ((GH_ActiveObject)p).ExpireData();
            ClearRuntimeMessages();
            Phase = GH_SolutionPhase.Computing;
            try
            {
                foreach (var p in Params.Input)
                    if (!p.Optional && p.VolatileDataCount == 0)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Input parameter {p.NickName} failed to collect data");
                        Phase = GH_SolutionPhase.Computed;
                        return;
                    }
                BeforeSolveInstance();
                var da = new GH_DataAccess(this);
                while (da.Next()) SolveInstance(da);
                AfterSolveInstance();
                Phase = GH_SolutionPhase.Computed;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Solution exception:" + (ex is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException.Message : ex.Message));
                Phase = GH_SolutionPhase.Failed;
            }
        }
        internal override IEnumerable<IGH_DocumentObject> DownstreamObjects() => Params.Output.SelectMany(p => p.Recipients).Select(GH_Param<IGH_Goo>.Top);
        internal override IEnumerable<IGH_DocumentObject> UpstreamObjects() => Params.Input.SelectMany(p => p.Sources).Select(GH_Param<IGH_Goo>.Top);

        /// <summary>What the input and output managers share: a parameter named and registered on their side.</summary>
        public abstract class GH_ParamManager
        {
            private protected readonly GH_Component _c;
            private readonly bool _input;
            private protected GH_ParamManager(GH_Component c, bool input) { _c = c; _input = input; }
            private protected List<IGH_Param> List => _input ? _c.Params.Input : _c.Params.Output;
            private protected int Add(IGH_Param p, string name, string nick, string desc, GH_ParamAccess access, object def = null)
            {
                p.Name = name; p.NickName = nick; p.Description = desc; p.Access = access;
                if (def != null) p.SetPersistentData(def);
                if (_input) _c.Params.RegisterInputParam(p); else _c.Params.RegisterOutputParam(p);
                return List.Count - 1;
            }
            public int AddParameter(IGH_Param item, string name, string nickname, string description, GH_ParamAccess access) => Add(item, name, nickname, description, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Number(), name, nickname, description, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Integer(), name, nickname, description, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_String(), name, nickname, description, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Point(), name, nickname, description, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Vector(), name, nickname, description, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Plane(), name, nickname, description, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Curve(), name, nickname, description, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Mesh(), name, nickname, description, access);
            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Brep(), name, nickname, description, access);
            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Surface(), name, nickname, description, access);
            public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_GenericObject(), name, nickname, description, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component c) : base(c, true) { }
            public int ParamCount => List.Count;
            public IGH_Param this[int index] => List[index];
            public int AddParameter(IGH_Param item) { _c.Params.RegisterInputParam(item); return List.Count - 1; }
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) => Add(new Param_Number(), name, nickname, description, access, @default);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) => Add(new Param_Integer(), name, nickname, description, access, @default);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) => Add(new Param_Boolean(), name, nickname, description, access, @default);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) => Add(new Param_String(), name, nickname, description, access, @default);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access, Point3d @default) => Add(new Param_Point(), name, nickname, description, access, @default);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Vector3d @default) => Add(new Param_Vector(), name, nickname, description, access, @default);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Geometry(), name, nickname, description, access);
            public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) => Add(new Param_Colour(), name, nickname, description, access, @default);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component c) : base(c, false) { }
            public int AddBoxParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Box(), name, nickname, description, access);
            public int AddIntervalParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(new Param_Interval(), name, nickname, description, access);
        }
    }

    /// <summary>The solver's view of one component solution.</summary>
    internal sealed class GH_DataAccess : IGH_DataAccess
    {
        private readonly GH_Component _c;
        private readonly List<(GH_Path lead, int[] branch, int items)> _plan = new List<(GH_Path, int[], int)>();
        private int _step = -1, _item, _planIndex;

        public GH_DataAccess(GH_Component c)
        {
            _c = c;
            var inputs = c.Params.Input;
            // Tree inputs are handed whole to every iteration, so only item and list inputs plan them.
            int leadInput = -1, most = 0;
            for (int i = 0; i < inputs.Count; i++) if (inputs[i].Access != GH_ParamAccess.tree && inputs[i].VolatileData.PathCount > most) { most = inputs[i].VolatileData.PathCount; leadInput = i; }
            int branches = Math.Max(1, most);
            for (int b = 0; b < branches; b++)
            {
                var sel = new int[inputs.Count]; int items = 0; bool anyItemInput = false;
                for (int i = 0; i < inputs.Count; i++)
                {
                    int pc = inputs[i].VolatileData.PathCount;
                    sel[i] = pc == 0 ? -1 : Math.Min(b, pc - 1);
                    if (inputs[i].Access == GH_ParamAccess.item && pc > 0) { anyItemInput = true; items = Math.Max(items, inputs[i].VolatileData.get_Branch(sel[i]).Count); }
                }
                if (!anyItemInput) items = 1;
                var lead = leadInput < 0 ? new GH_Path(0) : inputs[leadInput].VolatileData.Paths[sel[leadInput]];
                _plan.Add((lead, sel, items));
            }
        }

        private bool _started;
        internal bool Next()
        {
            if (_started) _item++; else { _started = true; _item = 0; }
            while (_planIndex < _plan.Count && _item >= _plan[_planIndex].items) { _planIndex++; _item = 0; }
            if (_planIndex >= _plan.Count) return false;
            _step++;
            return true;
        }

        public int Iteration => _step;
        private (GH_Path lead, int[] branch, int items) Cur => _plan[Math.Min(_planIndex, _plan.Count - 1)];
        private int InputIndex(string name) => _c.Params.Input.FindIndex(p => p.Name == name || p.NickName == name);
        private int OutputIndex(string name) => _c.Params.Output.FindIndex(p => p.Name == name || p.NickName == name);
        private IList Branch(int index)
        {
            var p = _c.Params.Input[index]; int b = Cur.branch[index];
            return b < 0 ? null : p.VolatileData.get_Branch(b);
        }

        private bool Convert<T>(IGH_Goo goo, out T value)
        {
            value = default;
            if (goo == null) return false;
            if (goo is T t) { value = t; return true; }
            if (goo.CastTo(out T c)) { value = c; return true; }
            if (typeof(IGH_Goo).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract && !typeof(T).IsInterface)
            {
                var n = (IGH_Goo)Activator.CreateInstance(typeof(T));
                if (n.CastFrom(goo) || n.CastFrom(goo.ScriptVariable())) { value = (T)n; return true; }
            }
            if (goo.ScriptVariable() is T s) { value = s; return true; }
            return false;
        }

        public bool GetData<T>(int index, ref T destination)
        {
            if (index < 0 || index >= _c.Params.Input.Count) return false;
            var p = _c.Params.Input[index]; var branch = Branch(index);
            if (branch == null || branch.Count == 0) return false;
            var goo = (IGH_Goo)branch[p.Access == GH_ParamAccess.item ? Math.Min(_item, branch.Count - 1) : 0];
            if (goo == null) return false;
            if (!Convert(goo, out T v))
            {
                _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
                return false;
            }
            destination = v; return true;
        }
        public bool GetData<T>(string name, ref T destination) => GetData(InputIndex(name), ref destination);
        public bool GetDataList<T>(int index, List<T> list)
        {
            if (index < 0 || index >= _c.Params.Input.Count || list == null) return false;
            var branch = Branch(index);
            if (branch == null) return false;
            foreach (IGH_Goo goo in branch)
            {
                if (goo == null) { if (default(T) == null) list.Add(default); continue; }
                if (Convert(goo, out T v)) list.Add(v);
                else _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Data conversion failed from {goo.TypeName} to {typeof(T).Name}");
            }
            return branch.Count > 0;
        }
        public bool GetDataList<T>(string name, List<T> list) => GetDataList(InputIndex(name), list);
        public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
        {
            tree = new GH_Structure<T>();
            if (index < 0 || index >= _c.Params.Input.Count) return false;
            var s = _c.Params.Input[index].VolatileData;
            foreach (var path in s.Paths)
            {
                var l = tree.EnsurePath(path);
                foreach (IGH_Goo goo in s.get_Branch(path)) { if (goo == null) l.Add(default); else if (Convert(goo, out T v)) l.Add(v); }
            }
            return true;
        }
        public bool GetDataTree<T>(string name, out GH_Structure<T> tree) where T : IGH_Goo => GetDataTree(InputIndex(name), out tree);

        private GH_Path OutPath(int index)
        {
            var p = _c.Params.Output[index];
            return p.Access != GH_ParamAccess.item && Cur.items > 1 ? Cur.lead.AppendElement(_item) : Cur.lead;
        }
        private bool Put(IGH_Param p, GH_Path path, object data)
        {
            var goo = data == null ? null : p.ConvertToGoo(data);
            if (data != null && goo == null) { _c.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Output parameter {p.NickName}: data conversion failed from {data.GetType().Name}"); return false; }
            ((IGH_Param)p).VolatileData.get_Branch(path)?.Add(goo);
            return true;
        }
        private IGH_Param Out(int index, GH_Path path) { var p = _c.Params.Output[index]; EnsurePath(p, path); return p; }
        private static void EnsurePath(IGH_Param p, GH_Path path) => p.AddVolatileDataList(path, new object[0]);
        public bool SetData(int index, object data)
        {
            if (index < 0 || index >= _c.Params.Output.Count) return false;
            var path = OutPath(index); return Put(Out(index, path), path, data);
        }
        public bool SetData(string name, object data) => SetData(OutputIndex(name), data);
        public bool SetDataList(int index, IEnumerable data)
        {
            if (index < 0 || index >= _c.Params.Output.Count) return false;
            var path = OutPath(index); var p = Out(index, path); bool ok = true;
            if (data != null) foreach (var d in data) ok &= Put(p, path, d);
            return ok;
        }
        public bool SetDataList(string name, IEnumerable data) => SetDataList(OutputIndex(name), data);
        public bool SetDataTree(int index, IGH_DataTree tree)
        {
            if (index < 0 || index >= _c.Params.Output.Count || tree == null) return false;
            bool ok = true; foreach (var path in tree.Paths) { var p = Out(index, path); foreach (var d in tree.Branch(path)) ok &= Put(p, path, d); }
            return ok;
        }
        public bool SetDataTree(int index, IGH_Structure tree)
        {
            if (index < 0 || index >= _c.Params.Output.Count || tree == null) return false;
            bool ok = true; foreach (var path in tree.Paths) { var p = Out(index, path); foreach (var d in tree.get_Branch(path)) ok &= Put(p, path, d); }
            return ok;
        }
    }
}
