// Stand-in for Rhino's RhinoCommon (not the product): RhinoApp (console output, a UI work queue that
// the host loop runs), RhinoDoc (model tolerance, views whose Redraw does nothing), SpaceMorph.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Microns = 1, Millimeters = 2, Centimeters = 3, Meters = 4, Kilometers = 5, Inches = 8, Feet = 9 }

    public static class RhinoApp
    {
        private static readonly ConcurrentQueue<(Delegate, object[])> _ui = new ConcurrentQueue<(Delegate, object[])>();
        private static readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private static int _uiThreadId = Thread.CurrentThread.ManagedThreadId;

        public static Version Version => new Version(8, 0);
        public static int ExeVersion => 8;
        public static string Name => "Rhinoceros (stand-in)";
        public static bool InvokeRequired => Thread.CurrentThread.ManagedThreadId != _uiThreadId;
        public static event EventHandler Idle;
        public static event EventHandler Closing;

        public static void WriteLine() => Console.WriteLine();
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Console.WriteLine(format, args);
        public static void Write(string message) => Console.Write(message);
        public static void Write(string format, params object[] args) => Console.Write(format, args);

        /// <summary>Queues work for the UI thread; the host (or a test) runs it with ProcessUiQueue.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            _ui.Enqueue((method, args));
            _signal.Set();
        }
        public static void InvokeAndWait(Action action) => action();

        /// <summary>Stand-in's host loop step: waits up to waitMilliseconds for queued UI work, runs all
        /// of it on the calling thread (which becomes the UI thread) and returns how many ran.</summary>
        public static int ProcessUiQueue(int waitMilliseconds = 0)
        {
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            if (_ui.IsEmpty && waitMilliseconds > 0) _signal.WaitOne(waitMilliseconds);
            int n = 0;
            while (_ui.TryDequeue(out var w)) { w.Item1.DynamicInvoke(w.Item2); n++; }
            if (n > 0) Idle?.Invoke(null, EventArgs.Empty);
            return n;
        }
        public static bool HasPendingUiWork => !_ui.IsEmpty;
        internal static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);
    }

    public class RhinoDoc
    {
        private static readonly RhinoDoc _active = new RhinoDoc();
        public static RhinoDoc ActiveDoc => _active;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
        public double ModelAngleToleranceDegrees => ModelAngleToleranceRadians * 180 / Math.PI;
        public double ModelRelativeTolerance { get; set; } = 0.01;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public string Name { get; set; } = "Untitled";
        public string Path { get; set; }
        public uint RuntimeSerialNumber => 1;
        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();
        public DocObjects.Tables.ObjectTable Objects { get; } = new DocObjects.Tables.ObjectTable();
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        public int RedrawCount { get; private set; }
        public bool EnableRedraw { get; set; } = true;
        /// <summary>Nothing to draw on: only counts the calls.</summary>
        public void Redraw() => RedrawCount++;
    }

    public class ObjectTable
    {
        private readonly List<Geometry.GeometryBase> _objects = new List<Geometry.GeometryBase>();
        public int Count => _objects.Count;
        public Guid Add(Geometry.GeometryBase geometry) { _objects.Add(geometry); return Guid.NewGuid(); }
        public Guid AddCurve(Geometry.Curve curve) => Add(curve);
        public Guid AddMesh(Geometry.Mesh mesh) => Add(mesh);
        public Guid AddBrep(Geometry.Brep brep) => Add(brep);
        public Guid AddPoint(Geometry.Point3d p) => Add(new Geometry.Point(p));
        public IReadOnlyList<Geometry.GeometryBase> Added => _objects;
    }
}

namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override DocObjects.ObjectType ObjectType => DocObjects.ObjectType.Point;
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override bool Transform(Transform xform) { Location = xform * Location; return true; }
        public override GeometryBase Duplicate() => new Point(Location);
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }
        public string Text { get; set; }
        public Point3d Point { get; set; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Point, Point);
        public override bool Transform(Transform xform) { Point = xform * Point; return true; }
        public override GeometryBase Duplicate() => new TextDot(Text, Point);
    }

    /// <summary>A point-wise space deformation; Morph moves the points that define the geometry.</summary>
    public abstract class SpaceMorph
    {
        public double Tolerance { get; set; }
        public bool QuickPreview { get; set; }
        public bool PreserveStructure { get; set; }
        public abstract Point3d MorphPoint(Point3d point);
        public bool Morph(GeometryBase geometry)
        {
            switch (geometry)
            {
                case Mesh m: for (int i = 0; i < m.Vertices.Count; i++) m.Vertices.SetVertex(i, MorphPoint(m.Vertices.Point3dAt(i))); m.Normals.ComputeNormals(); return true;
                case PolylineCurve p: for (int i = 0; i < p.PointCount; i++) p.SetPoint(i, MorphPoint(p.Point(i))); return true;
                case LineCurve l: l.Line = new Line(MorphPoint(l.Line.From), MorphPoint(l.Line.To)); return true;
                case NurbsCurve n: for (int i = 0; i < n.Points.Count; i++) n.Points.SetPoint(i, MorphPoint(n.Points[i].Location)); return true;
                case Point pt: pt.Location = MorphPoint(pt.Location); return true;
                default: return false;
            }
        }
    }
}

namespace Rhino.Runtime
{
    /// <summary>Named values passed to named callbacks.</summary>
    public class NamedParametersEventArgs : EventArgs, IDisposable
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public void Set(string name, bool value) => _values[name] = value;
        public void Set(string name, int value) => _values[name] = value;
        public void Set(string name, double value) => _values[name] = value;
        public void Set(string name, string value) => _values[name] = value;
        public bool TryGetBool(string name, out bool value) => TryGet(name, out value);
        public bool TryGetInt(string name, out int value) => TryGet(name, out value);
        public bool TryGetDouble(string name, out double value) => TryGet(name, out value);
        public bool TryGetString(string name, out string value) => TryGet(name, out value);
        private bool TryGet<T>(string name, out T value) { if (_values.TryGetValue(name, out var o) && o is T t) { value = t; return true; } value = default; return false; }
        public void Dispose() { }
    }

    /// <summary>In-process named callbacks (register, execute, remove).</summary>
    public static class HostUtils
    {
        private static readonly Dictionary<string, EventHandler<NamedParametersEventArgs>> _callbacks = new Dictionary<string, EventHandler<NamedParametersEventArgs>>();
        public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
        public static bool RunningOnOSX => false;
        public static void RegisterNamedCallback(string name, EventHandler<NamedParametersEventArgs> callback) { lock (_callbacks) _callbacks[name] = callback; }
        public static void RemoveNamedCallback(string name) { lock (_callbacks) _callbacks.Remove(name); }
        public static bool ExecuteNamedCallback(string name, NamedParametersEventArgs args)
        {
            EventHandler<NamedParametersEventArgs> cb;
            lock (_callbacks) if (!_callbacks.TryGetValue(name, out cb)) return false;
            cb(null, args); return true;
        }
    }
}
