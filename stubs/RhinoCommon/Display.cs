// Stand-in for Rhino's RhinoCommon (not the product): Rhino.Display. There is no viewport here:
// draw calls draw nothing and only count what they are given; conduits are enabled/disabled and
// called by the host like Rhino would.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public class DisplayPipeline
    {
        public int DrawCount { get; private set; }
        /// <summary>No view to clip against: everything counts as visible.</summary>
        public bool IsVisible(BoundingBox box) => true;
        public bool IsVisible(Point3d point) => true;
        private void Count() => DrawCount++;
        public void DrawCurve(Curve curve, Color color) => Count();
        public void DrawCurve(Curve curve, Color color, int thickness) => Count();
        public void DrawLine(Line line, Color color) => Count();
        public void DrawLine(Line line, Color color, int thickness) => Count();
        public void DrawLine(Point3d from, Point3d to, Color color) => Count();
        public void DrawLine(Point3d from, Point3d to, Color color, int thickness) => Count();
        public void DrawLines(IEnumerable<Line> lines, Color color) => Count();
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) => Count();
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color) => Count();
        public void DrawPolyline(IEnumerable<Point3d> polyline, Color color, int thickness) => Count();
        public void DrawPoint(Point3d point, Color color) => Count();
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Count();
        public void DrawPoints(IEnumerable<Point3d> points, PointStyle style, int radius, Color color) => Count();
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Count();
        public void DrawMeshWires(Mesh mesh, Color color) => Count();
        public void DrawMeshFalseColors(Mesh mesh) => Count();
        public void DrawBrepShaded(Brep brep, DisplayMaterial material) => Count();
        public void DrawBrepWires(Brep brep, Color color) => Count();
        public void DrawArrow(Line line, Color color) => Count();
        public void DrawDot(Point3d location, string text) => Count();
        public void DrawDot(Point3d location, string text, Color dotColor, Color textColor) => Count();
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) => Count();
        public void Draw2dText(string text, Color color, Point3d worldLocation, bool middleJustified) => Count();
        public void Draw2dText(string text, Color color, Point3d worldLocation, bool middleJustified, int height) => Count();
        public void Draw2dText(string text, Color color, Point2d screenLocation, bool middleJustified, int height) => Count();
        public void Draw3dText(string text, Color color, Plane textPlane, double height, string fontface) => Count();
        public void DrawCircle(Circle circle, Color color) => Count();
        public void DrawArc(Arc arc, Color color) => Count();
        public void DrawBox(BoundingBox box, Color color) => Count();
        public void DrawBox(BoundingBox box, Color color, int thickness) => Count();
        public void DrawSphere(Sphere sphere, Color color) => Count();
    }

    public enum PointStyle { Simple = 1, ControlPoint = 2, ActivePoint = 3, X = 4, Circle = 6, Square = 7, RoundSimple = 8 }

    public class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(Color diffuse, double transparency) { Diffuse = diffuse; Transparency = transparency; }
        public DisplayMaterial(DisplayMaterial other) { Diffuse = other.Diffuse; Transparency = other.Transparency; }
        public Color Diffuse { get; set; } = Color.White;
        public Color Specular { get; set; } = Color.White;
        public Color Emission { get; set; } = Color.Black;
        public Color Ambient { get; set; } = Color.Black;
        public double Shine { get; set; }
        public double Transparency { get; set; }
        public bool IsTwoSided { get; set; }
    }

    public class RhinoViewport
    {
        public string Name { get; set; } = "Perspective";
        public Point3d CameraLocation { get; set; } = new Point3d(100, -100, 100);
        public Vector3d CameraDirection { get; set; } = new Vector3d(-1, 1, -1);
    }

    public class DrawEventArgs : EventArgs
    {
        public DrawEventArgs(DisplayPipeline display, RhinoViewport viewport) { Display = display; Viewport = viewport; }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
        public RhinoDoc RhinoDoc => RhinoDoc.ActiveDoc;
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public CalculateBoundingBoxEventArgs() : base(new DisplayPipeline(), new RhinoViewport()) { }
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    /// <summary>Conduits register while enabled; the host may draw them all with DrawAll.</summary>
    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> _enabled = new List<DisplayConduit>();
        private bool _on;
        public bool Enabled
        {
            get => _on;
            set { if (_on == value) return; _on = value; lock (_enabled) { if (value) _enabled.Add(this); else _enabled.Remove(this); } }
        }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
        /// <summary>Runs one frame of every enabled conduit, in Rhino's order; returns the pipeline.</summary>
        public static DisplayPipeline DrawAll()
        {
            var p = new DisplayPipeline(); var v = new RhinoViewport(); DisplayConduit[] list;
            lock (_enabled) list = _enabled.ToArray();
            foreach (var c in list) c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs());
            foreach (var c in list) c.PreDrawObjects(new DrawEventArgs(p, v));
            foreach (var c in list) c.PostDrawObjects(new DrawEventArgs(p, v));
            foreach (var c in list) c.DrawForeground(new DrawEventArgs(p, v));
            foreach (var c in list) c.DrawOverlay(new DrawEventArgs(p, v));
            return p;
        }
    }
}
