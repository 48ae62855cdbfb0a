// Stand-in for Grasshopper (not the product): document objects, runtime messages, expiry, menu
// helpers that build real WinForms menu items, assembly priority.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// Defines the enums, object interfaces and base classes that components and parameters build
    /// on. GH_DocumentObject holds the names, creates attributes on the first read of Attributes,
    /// and builds WinForms menu items. GH_ActiveObject adds a locked runtime-message list and
    /// expiry. Expiry walks downstream objects once each, tracked by a seen set, then optionally
    /// asks the document for a new solution.
    /// </summary>
    public enum GH_ParamAccess { item = 0, list = 1, tree = 2 }
    public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }
    [Flags] public enum GH_Exposure { hidden = -1, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, quinary = 32, senary = 64, septenary = 128, obscure = 65536 }
    public enum GH_ParameterSide { Input = 0, Output = 1 }
    public enum GH_GetterResult { cancel = 0, accept = 1, success = 1 }
    public enum GH_LoadingInstruction { Proceed = 0, Abort = 1 }
    public enum GH_SolutionPhase { Blank = 0, Collecting = 1, Collected = 2, Computing = 3, Computed = 4, Failed = 5 }
    public enum GH_DataMapping { None = 0, Flatten = 1, Graft = 2 }
    public enum GH_ParamKind { unknown = 0, floating = 1, input = 2, output = 3 }

    public interface IGH_DocumentObject
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        string Category { get; set; }
        string SubCategory { get; set; }
        IGH_Attributes Attributes { get; set; }
        void CreateAttributes();
        void AddedToDocument(GH_Document document);
    }

    public interface IGH_ActiveObject : IGH_DocumentObject
    {
        void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
        void ClearData();
        void CollectData();
    }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        internal GH_Document m_document;
        protected IGH_Attributes m_attributes;
        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
        }
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected virtual Bitmap Icon => null;
        public IGH_Attributes Attributes { get { if (m_attributes == null) CreateAttributes(); return m_attributes; } set => m_attributes = value; }
        public virtual void CreateAttributes() => m_attributes = new GH_Attributes<IGH_DocumentObject>(this);
        public virtual GH_Document OnPingDocument() => m_document;
        public virtual void AddedToDocument(GH_Document document) { }
        public virtual void RemovedFromDocument(GH_Document document) { }
        public virtual void ExpireSolution(bool recompute) { if (recompute) OnPingDocument()?.NewSolution(false); }
        /// <summary>
        /// Does nothing in this stub and raises no display-expired event, unlike Grasshopper.
        /// </summary>
        public void OnDisplayExpired(bool redraw) { }
        /// <summary>
        /// Returns a fresh Guid without recording anything, unlike Grasshopper, which records an
        /// undo event on the document.
        /// </summary>
        public Guid RecordUndoEvent(string name) => Guid.NewGuid();
        public virtual bool Write(GH_IWriter writer) { writer.SetString("Name", Name); writer.SetString("NickName", NickName); return true; }
        public virtual bool Read(GH_IReader reader) { string s = null; if (reader.TryGetString("NickName", ref s)) NickName = s; return true; }
        public virtual bool AppendMenuItems(ToolStripDropDown menu) { AppendAdditionalMenuItems(menu); return true; }
        public virtual bool AppendAdditionalMenuItems(ToolStripDropDown menu) => false;

        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, bool enabled) => Menu_AppendItem(menu, text, click, null, enabled, false);
        public static ToolStripMenuItem Menu_AppendItem(ToolStrip menu, string text, EventHandler click, Image icon, bool enabled, bool @checked)
        {
            var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked, Image = icon };
            if (click != null) item.Click += click;
            menu?.Items.Add(item);
            return item;
        }
        public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler click, bool enabled, bool @checked) => Menu_AppendItem((ToolStrip)menu, text, click, null, enabled, @checked);
        public static ToolStripSeparator Menu_AppendSeparator(ToolStrip menu) { var s = new ToolStripSeparator(); menu?.Items.Add(s); return s; }
        public override string ToString() => $"{Name} ({NickName})";
    }

    public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
    {
        private readonly List<(GH_RuntimeMessageLevel level, string text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();
        protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory) : base(name, nickname, description, category, subCategory) { }
        public bool Locked { get; set; }
        public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;
        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) { lock (_messages) return _messages.Where(m => m.level == level).Select(m => m.text).ToList(); }
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text) { lock (_messages) if (!_messages.Contains((level, text))) _messages.Add((level, text)); }
        public void ClearRuntimeMessages() { lock (_messages) _messages.Clear(); }
        public abstract void ClearData();
        /// <summary>Expiry: drops computed data (a param keeps what a host assigned to it).</summary>
        internal virtual void ExpireData() => ClearData();
        public abstract void CollectData();
        public abstract void ComputeData();
        /// <summary>Clears this object's data and everything downstream; with recompute, asks the
        /// document for a new solution (as Grasshopper does).</summary>
        public override void ExpireSolution(bool recompute)
        {
            ExpireDownstream(new HashSet<IGH_ActiveObject>());
            if (recompute) OnPingDocument()?.NewSolution(false);
        }
        internal void ExpireDownstream(HashSet<IGH_ActiveObject> seen)
        {
            if (!seen.Add(this)) return;
            ExpireData(); Phase = GH_SolutionPhase.Blank;
            foreach (var r in DownstreamObjects()) if (r is GH_ActiveObject a) a.ExpireDownstream(seen);
        }
        internal abstract IEnumerable<IGH_DocumentObject> DownstreamObjects();
        internal abstract IEnumerable<IGH_DocumentObject> UpstreamObjects();
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }
}
