// Stand-in for Rhino's RhinoCommon (not the product): Rhino.Display. There is no viewport here:
// draw calls draw nothing and only count what they are given; conduits are enabled and disabled
// but, with no view, never drawn.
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
        private void Count() => DrawCount++;
        public void DrawCurve(Curve curve, Color color) => Count();
        public void DrawLine(Line line, Color color, int thickness) => Count();
        public void DrawLines(IEnumerable<Line> lines, Color color) => Count();
        public void DrawLines(IEnumerable<Line> lines, Color color, int thickness) => Count();
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) => Count();
        public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) => Count();
        public void DrawDot(TextDot dot, Color fillColor, Color textColor, Color borderColor) => Count();
    }

    /// <summary>A view's viewport; there is no view here, so it holds nothing.</summary>
    public class RhinoViewport
    {
    }

    public enum PointStyle { Simple = 1, ControlPoint = 2, ActivePoint = 3, X = 4, Circle = 6, Square = 7, RoundSimple = 8 }

    public class DisplayMaterial
    {
        public DisplayMaterial() { }
        public DisplayMaterial(Color diffuse) { Diffuse = diffuse; }
        public DisplayMaterial(DisplayMaterial other) { Diffuse = other.Diffuse; Transparency = other.Transparency; }
        public Color Diffuse { get; set; } = Color.White;
        public double Transparency { get; set; }
    }

    public class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    public abstract class DisplayConduit
    {
        public bool Enabled { get; set; }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
    }
}
