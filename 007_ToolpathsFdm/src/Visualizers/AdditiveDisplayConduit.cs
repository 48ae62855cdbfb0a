using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;
using System.Drawing;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Visualizers
{
    /// <summary>
    /// High-performance display conduit dedicated to Additive (FDM) geometry.
    /// </summary>
    public class AdditiveDisplayConduit : DisplayConduit
    {
        private DisplayMaterial _material;

        #region Public Properties

        /// <summary>
        /// Chunks of pre-generated mesh data from the background worker.
        /// </summary>
        public System.Collections.Generic.List<Mesh> ChunksToDraw { get; set; } = new();

        /// <summary>
        /// Temporary meshes generated on-the-fly in the UI thread (rapids/jumps).
        /// </summary>
        public System.Collections.Generic.List<Mesh> ActiveMeshesToDraw { get; set; } = new();

        /// <summary>
        /// The mesh representing the extrusion tool.
        /// </summary>
        public Mesh ToolMesh { get; set; }

        /// <summary>
        /// The current location of the tool.
        /// </summary>
        public Point3d ToolPosition { get; set; }

        /// <summary>
        /// The color of the tool position marker.
        /// </summary>
        public Color ToolPositionColor { get; set; }

        /// <summary>
        /// The size of the tool position marker.
        /// </summary>
        public int ToolPositionSize { get; set; } = 6;

        /// <summary>
        /// The color of the rapid travel lines.
        /// </summary>
        public Color RapidLineColor { get; set; }

        /// <summary>
        /// The list of rapid travel lines.
        /// </summary>
        public System.Collections.Generic.List<Line> RapidLines { get; } = new();

        /// <summary>
        /// The color of the dry-run stitch preview.
        /// </summary>
        public Color DryRunColor { get; set; }

        /// <summary>
        /// The list of dry-run stitch lines (extrusion placeholders).
        /// </summary>
        public System.Collections.Generic.List<Line> DryRunLines { get; } = new();
        #endregion

        /// <summary>
        /// Stopwatch reused across frames so DrawMeshes doesn't allocate a new one each
        /// draw call for perf logging.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _drawStopwatch = new System.Diagnostics.Stopwatch();

        #region Constructor

        /// <summary>
        /// Starts with no tool marker, because DrawWires skips the position point while
        /// ToolPosition is unset.
        /// </summary>
        public AdditiveDisplayConduit()
        {
            ToolPosition = Point3d.Unset;

            // Apply initial color settings
            ApplyColorSettings(new ColorSettings());
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Replaces the extrusion material and the rapid, dry-run and tool colours together. A null
        /// argument leaves every current setting untouched.
        /// </summary>
        public void ApplyColorSettings(ColorSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            // Chunk, temporary and tool meshes all share this one material, so a new settings
            // object recolours all of them on the next draw.
            this._material = new DisplayMaterial(settings.FdmExtrusionMaterial);
            RapidLineColor = settings.FdmRapidPath;
            DryRunColor = settings.FdmDryRunPath;
            ToolPositionColor = settings.FdmToolPosition;
        }

        /// <summary>
        /// Updates the dry-run stitch preview polylines (no extrusions materialized).
        /// </summary>
        public void SetDryRunLines(System.Collections.Generic.IEnumerable<Line> lines)
        {
            // Clears the old lines first, so a null argument leaves the preview empty rather than
            // unchanged.
            DryRunLines.Clear();
            if (lines != null)
            {
                DryRunLines.AddRange(lines);
            }
        }

        /// <summary>
        /// Replaces the rapid travel lines.
        /// </summary>
        public void SetRapidLines(System.Collections.Generic.IEnumerable<Line> lines)
        {
            // A null argument clears the rapid lines. It never keeps the previous set.
            this.RapidLines.Clear();
            if (lines == null)
            {
                return;
            }

            this.RapidLines.AddRange(lines);
        }

        /// <summary>
        /// Replaces the dry-run lines with the completed buffer followed by the active one.
        /// </summary>
        public void SetDryRunLineBuffers(System.Collections.Generic.IEnumerable<Line> completed, System.Collections.Generic.IEnumerable<Line> active)
        {
            SetDryRunLines(completed);
            if (active != null) DryRunLines.AddRange(active);
        }

        /// <summary>
        /// Replaces the rapid lines with the completed buffer followed by the active one.
        /// </summary>
        public void SetRapidLineBuffers(System.Collections.Generic.IEnumerable<Line> completed, System.Collections.Generic.IEnumerable<Line> active)
        {
            SetRapidLines(completed);
            if (active != null) RapidLines.AddRange(active);
        }

        /// <summary>
        /// Adds a completed chunk mesh; a colour gives it its own material, null keeps the
        /// extrusion material.
        /// </summary>
        public void AddChunk(Mesh mesh, Color? color)
        {
            ChunksToDraw.Add(mesh);
            SetMeshColor(mesh, color);
        }

        /// <summary>
        /// Adds a per-frame mesh, coloured as in AddChunk.
        /// </summary>
        public void AddActiveMesh(Mesh mesh, Color? color)
        {
            ActiveMeshesToDraw.Add(mesh);
            SetMeshColor(mesh, color);
        }

        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<Mesh, DisplayMaterial> _meshMaterials = new();

        private void SetMeshColor(Mesh mesh, Color? color)
        {
            if (mesh == null) return;
            _meshMaterials.Remove(mesh);
            if (color.HasValue) _meshMaterials.Add(mesh, new DisplayMaterial(color.Value));
        }

        private DisplayMaterial MaterialFor(Mesh mesh) => _meshMaterials.TryGetValue(mesh, out var material) ? material : this._material;

        /// <summary>
        /// Draws all extrusions and the tool head as shaded meshes, logging frames that
        /// take longer than 5 ms.
        /// </summary>
        public void DrawMeshes(IGH_PreviewArgs args)
        {
            // Reuses the same stopwatch on every frame. Restart resets it, so each timing covers
            // only this call.
            this._drawStopwatch.Restart();
            int drawn = 0;

            // 1. Draw pre-generated chunks from the background worker
            var chunks = this.ChunksToDraw;
            // Reads the count once from the list snapshot taken above. If the worker replaces
            // ChunksToDraw with a new list, this frame keeps drawing the old one.
            int chunkCount = chunks.Count;
            for (int i = 0; i < chunkCount; i++)
            {
                var mesh = chunks[i];
                // Null entries in the list are skipped and not counted.
                if (mesh != null)
                {
                    args.Display.DrawMeshShaded(mesh, MaterialFor(mesh));
                    drawn++;
                }
            }

            // 2. Draw temporary meshes (e.g. from Rapids/Jumps generated in the UI thread)
            var activeMeshes = this.ActiveMeshesToDraw;
            int activeCount = activeMeshes.Count;
            for (int i = 0; i < activeCount; i++)
            {
                var mesh = activeMeshes[i];
                if (mesh != null)
                {
                    args.Display.DrawMeshShaded(mesh, MaterialFor(mesh));
                    drawn++;
                }
            }

            // 3. Draw Tool Head Mesh
            if (this.ToolMesh != null)
            {
                args.Display.DrawMeshShaded(this.ToolMesh, this._material);
                drawn++;
            }

            this._drawStopwatch.Stop();
            long elapsed = this._drawStopwatch.ElapsedMilliseconds;
            // Only frames slower than 5 ms are logged, and at most 100 such messages are written.
            // The "Chunks" figure counts every mesh drawn, including the tool.
            if (elapsed > 5L)
            {
                GlobalDebugger.LogLimited("FDM_Conduit_Draw", $"[vis-perf] DrawMeshes: {elapsed}ms, Chunks={drawn}", limit: 100);
            }
        }

        /// <summary>
        /// Draws rapids, then dry-run lines, then the tool marker. Empty lists are skipped so no
        /// empty draw call is issued.
        /// </summary>
        public void DrawWires(IGH_PreviewArgs args)
        {
            // 1. Draw Rapids
            if (this.RapidLines.Count > 0)
            {
                args.Display.DrawLines(this.RapidLines, this.RapidLineColor);
            }

            // 2. Draw dry-run stitch lines
            if (DryRunLines.Count > 0)
            {
                // Dry-run lines are drawn 2 pixels thick so they stand out from the rapids, which
                // use the default thickness.
                args.Display.DrawLines(DryRunLines, DryRunColor, 2);
            }

            // 3. Draw Tool Position
            if (this.ToolPosition.IsValid)
            {
                args.Display.DrawPoint(this.ToolPosition, PointStyle.RoundSimple, this.ToolPositionSize, this.ToolPositionColor);
            }
        }

        #endregion

        #region Methods

        protected override void PostDrawObjects(DrawEventArgs e)
        {
        }

        #endregion
    }
}
