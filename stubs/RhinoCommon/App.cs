// Stand-in for Rhino's RhinoCommon (not the product): RhinoApp (console output, a UI work queue that
// the host loop runs), RhinoDoc (model tolerance, views whose Redraw does nothing), SpaceMorph.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Imitates a few RhinoCommon pieces: console output, a queue of UI-thread work that a host
    /// loop drains with ProcessUiQueue, one shared document, point-wise morphing of a few geometry
    /// types, and in-process named callbacks.
    /// </summary>
    public static class RhinoApp
    {
        private static readonly ConcurrentQueue<(Delegate, object[])> _ui = new ConcurrentQueue<(Delegate, object[])>();
        private static readonly AutoResetEvent _signal = new AutoResetEvent(false);

        /// <summary>
        /// Writes to the process console, where Rhino writes to its command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Queues work for the UI thread; the host (or a test) runs it with ProcessUiQueue.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            // Unlike Rhino, which runs the delegate on its UI thread by itself, nothing here runs
            // until some caller drains the queue with ProcessUiQueue.
            _ui.Enqueue((method, args));
            _signal.Set();
        }

        /// <summary>Stand-in's host loop step: waits up to waitMilliseconds for queued UI work, runs all
        /// of it on the calling thread and returns how many ran.</summary>
        public static int ProcessUiQueue(int waitMilliseconds = 0)
        {
            if (_ui.IsEmpty && waitMilliseconds > 0) _signal.WaitOne(waitMilliseconds);
            int n = 0;
            while (_ui.TryDequeue(out var w)) { w.Item1.DynamicInvoke(w.Item2); n++; }
            return n;
        }
        public static bool HasPendingUiWork => !_ui.IsEmpty;
    }

    public class RhinoDoc
    {
        private static readonly RhinoDoc _active = new RhinoDoc();
        public static RhinoDoc ActiveDoc => _active;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public DocObjects.Tables.ViewTable Views { get; } = new DocObjects.Tables.ViewTable();
    }
}

namespace Rhino.DocObjects.Tables
{
    public class ViewTable
    {
        /// <summary>Nothing to draw on.</summary>
        public void Redraw() { }
    }
}

namespace Rhino.Geometry
{
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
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
                // Any other type, a Brep or a surface among them, is left unchanged with false,
                // whereas Rhino's Morph deforms those as well.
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
        public void Set(string name, string value) => _values[name] = value;
        public bool TryGetString(string name, out string value) => TryGet(name, out value);
        private bool TryGet<T>(string name, out T value) { if (_values.TryGetValue(name, out var o) && o is T t) { value = t; return true; } value = default; return false; }
        public void Dispose() { }
    }

    /// <summary>In-process named callbacks (register, execute, remove).</summary>
    public static class HostUtils
    {
        private static readonly Dictionary<string, EventHandler<NamedParametersEventArgs>> _callbacks = new Dictionary<string, EventHandler<NamedParametersEventArgs>>();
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
