// Stand-in for Grasshopper (not the product): GH_Document (solves wired objects in order and again
// when they expire), Instances/canvas, attributes (layout only, drawing nothing), value lists.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Rhino;

namespace Grasshopper.Kernel
{
    public delegate void GH_ScheduleDelegate(GH_Document doc);

    public class GH_SolutionEventArgs : EventArgs
    {
        public GH_SolutionEventArgs(GH_Document document) { Document = document; }
        public GH_Document Document { get; }
    }

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();
        private bool _solving, _again;
        public string FilePath { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsSolving => _solving;
        public event EventHandler<GH_SolutionEventArgs> SolutionEnd;

        public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, _objects.Count);
        public bool AddObject(IGH_DocumentObject obj, bool update, int index)
        {
            if (obj == null || _objects.Contains(obj)) return false;
            if (obj is GH_DocumentObject d) d.m_document = this;
            if (obj.Attributes == null) obj.CreateAttributes();
            _objects.Insert(Math.Max(0, Math.Min(index, _objects.Count)), obj);
            obj.AddedToDocument(this);
            return true;
        }

        /// <summary>Solves every expired object, upstream first; a solve asked for while solving runs
        /// once the current one ends.</summary>
        public void NewSolution(bool expireAllObjects)
        {
            if (!Enabled) return;
            if (_solving) { _again = true; return; }
            _solving = true;
            try
            {
                do
                {
                    _again = false;
                    if (expireAllObjects) { var seen = new HashSet<IGH_ActiveObject>(); foreach (var o in _objects.OfType<GH_ActiveObject>()) o.ExpireDownstream(seen); expireAllObjects = false; }
                    foreach (var o in SolutionOrder())
                    {
                        if (o.Phase == GH_SolutionPhase.Computed || o.Phase == GH_SolutionPhase.Failed) continue;
                        o.CollectData(); o.ComputeData();
                        if (o.Phase != GH_SolutionPhase.Failed) o.Phase = GH_SolutionPhase.Computed;
                    }
                } while (_again);
            }
            finally { _solving = false; }
            SolutionEnd?.Invoke(this, new GH_SolutionEventArgs(this));
        }
        private List<GH_ActiveObject> SolutionOrder()
        {
            var order = new List<GH_ActiveObject>(); var state = new Dictionary<GH_ActiveObject, int>();
            void Visit(GH_ActiveObject o)
            {
                if (state.TryGetValue(o, out var s)) return;
                state[o] = 1;
                foreach (var u in o.UpstreamObjects()) if (u is GH_ActiveObject a && _objects.Contains(a)) Visit(a);
                state[o] = 2; order.Add(o);
            }
            foreach (var o in _objects.OfType<GH_ActiveObject>()) Visit(o);
            return order;
        }
        /// <summary>
        /// The delay argument is ignored here, so the callback and the following solve are queued
        /// on the UI queue straight away. Grasshopper waits the given number of milliseconds before
        /// it starts the solution.
        /// </summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback) => RhinoApp.InvokeOnUiThread((Action)(() => { callback?.Invoke(this); NewSolution(false); }));

        /// <summary>Stand-in host loop: solves, then runs queued UI work (worker callbacks that expire
        /// objects and so re-solve them) until nothing is queued or expired and <paramref name="busy"/>
        /// is false, or the timeout passes. Returns true when it settled.</summary>
        public bool SolveUntilIdle(Func<bool> busy = null, int timeoutMilliseconds = 60000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            NewSolution(false);
            while (sw.ElapsedMilliseconds < timeoutMilliseconds)
            {
                RhinoApp.ProcessUiQueue(20);
                if (_objects.OfType<GH_ActiveObject>().Any(o => o.Phase == GH_SolutionPhase.Blank && !o.Locked)) NewSolution(false);
                if (!RhinoApp.HasPendingUiWork && !(busy?.Invoke() ?? false)) return true;
            }
            return false;
        }
    }

    public interface IGH_Attributes
    {
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        PointF InputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
    }
}

namespace Grasshopper.Kernel.Attributes
{
    /// <summary>Layout of an object on the (absent) canvas: a plain box around the pivot; Render draws nothing.</summary>
    public class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        public GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public RectangleF Bounds { get; set; }
        public PointF Pivot { get; set; }
        public bool Selected { get; set; }
        public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        /// <summary>
        /// Empty in this stub, so Bounds only change when PerformLayout is called. In Grasshopper,
        /// expiring the layout marks it stale so that it is worked out again later.
        /// </summary>
        public void ExpireLayout() { }
        public void PerformLayout() => Layout();
        protected virtual void Layout()
        {
            int rows = Owner is IGH_Component c ? Math.Max(1, Math.Max(c.Params.Input.Count, c.Params.Output.Count)) : 1;
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 120, 20 * rows + 4);
        }
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
    }

    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }
    }
}

namespace Grasshopper.GUI.Canvas
{
    using Grasshopper.Kernel;

    public enum GH_CanvasChannel { First = 0, Groups = 10, Wires = 20, Objects = 30, Overlay = 40, Last = 50 }

    /// <summary>The canvas: holds the active document; there is nothing to redraw.</summary>
    public class GH_Canvas
    {
        public GH_Document Document { get; set; } = new GH_Document();
        public void Invalidate(bool invalidateChildren) { }
    }
}

namespace Grasshopper
{
    using Grasshopper.GUI.Canvas;

    public static class Instances
    {
        public static GH_Canvas ActiveCanvas { get; set; } = new GH_Canvas();
    }
}

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { CheckList = 0, DropDown = 1, Sequence = 2, Cycle = 3 }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
        /// <summary>The expression's value: quoted text, true/false, an integer or a number.</summary>
        public IGH_Goo Value
        {
            get
            {
                var e = (Expression ?? string.Empty).Trim();
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                if (int.TryParse(e, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return new GH_Integer(i);
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_PersistentParam<IGH_Goo>
    {
        public GH_ValueList() : base("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input") { }
        public override Guid ComponentGuid => new Guid("00027467-0d24-4fa7-b178-8dc0ac5f42ec");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();
        public GH_ValueListItem FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected) ?? ListItems.FirstOrDefault();
        public void SelectItem(int index) { for (int i = 0; i < ListItems.Count; i++) ListItems[i].Selected = i == index; ExpireSolution(true); }
        public override bool HasPersistentData => true;
        protected override void CollectPersistentData()
        {
            var sel = ListMode == GH_ValueListMode.CheckList ? SelectedItems : new List<GH_ValueListItem> { FirstSelectedItem };
            foreach (var i in sel.Where(i => i != null)) m_data.Append(i.Value, new Data.GH_Path(0));
        }
        protected override GH_GetterResult Prompt_Singular(ref IGH_Goo value) => GH_GetterResult.cancel;
        protected override GH_GetterResult Prompt_Plural(ref List<IGH_Goo> values) => GH_GetterResult.cancel;
    }
}
