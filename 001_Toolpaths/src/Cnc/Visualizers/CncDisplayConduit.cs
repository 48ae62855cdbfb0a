/*
 * Draws a CNC simulation in Rhino viewports: stock meshes shaded with one material per mesh, five
 * groups of toolpath lines in their own colors, and a tool built from cutter and holder meshes and
 * placed by one transform. Callers push state through SetInitialState, SetToolpaths, SetTool and
 * UpdateToolTransform, and Rhino reads it in CalculateBoundingBox and PostDrawObjects. Both sides
 * hold _drawLock, so a redraw never meets a half-replaced list. Stock meshes and their materials
 * are parallel lists whose counts must match for stock to draw. Reset clears stock and tool but
 * keeps the toolpath lines and the clipping box.
 */
using Rhino.Display;
using Rhino.Geometry;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Visualizers
{
    public class CncDisplayConduit : DisplayConduit
    {
        /// <summary>
        /// These are the stock meshes, one per chunk. Null entries are allowed and are skipped when
        /// bounding and drawing.
        /// </summary>
        private List<Mesh> _displayMeshes = new List<Mesh>();
        /// <summary>
        /// This list runs parallel to _displayMeshes, so index i holds the material for mesh i.
        /// </summary>
        private List<DisplayMaterial> _chunkMaterials = new List<DisplayMaterial>();
        /// <summary>
        /// The clipping box is added to the scene bounds whenever it is valid, even with ShowStock
        /// off.
        /// </summary>
        private BoundingBox _clippingBox;
        /// <summary>
        /// This is the absolute placement of the tool. Each draw applies it to fresh copies of the
        /// tool meshes, so a new value replaces the old one instead of adding to it.
        /// </summary>
        private Transform _toolTransform = Transform.Identity;
        /// <summary>
        /// This lock guards the mesh lists, line lists, materials list and tool transform against a
        /// draw running while another caller replaces them. The color and visibility properties are
        /// read without it.
        /// </summary>
        private readonly object _drawLock = new object();

        // Colors
        public Color RapidPathColor { get; set; } = Color.Gray;
        public Color CuttingPathColor { get; set; } = Color.Blue;
        public Color EntryPathColor { get; set; } = Color.LightGreen;
        public Color ExitPathColor { get; set; } = Color.DarkGreen;
        public Color PlungePathColor { get; set; } = Color.Orange;

        // Toolpath Lines
        private List<Line> _cuttingPathLines = new List<Line>();
        private List<Line> _entryPathLines = new List<Line>();
        private List<Line> _exitPathLines = new List<Line>();
        private List<Line> _rapidPathLines = new List<Line>();
        private List<Line> _plungePathLines = new List<Line>();

        // Tool State
        private List<(Mesh, DisplayMaterial)> _toolMeshes;
        private DisplayMaterial _stockMaterial = new DisplayMaterial(Color.FromArgb(245, 222, 179));
        private DisplayMaterial _fluteMaterial = new DisplayMaterial(Color.Yellow);
        private DisplayMaterial _shaftMaterial = new DisplayMaterial(Color.DarkGray);
        private DisplayMaterial _holderMaterial = new DisplayMaterial(Color.CornflowerBlue);
        public bool HolderVisible { get; set; } = true;

        // Visibility Controls
        public bool ShowStock { get; set; } = true;
        /// <summary>
        /// Only whether the value is above zero is checked, so any positive value both bounds and
        /// draws all five line groups.
        /// </summary>
        public int ShowToolpath { get; set; } = 1; // 0: None

        /// <summary>
        /// Null settings change nothing. The new flute, shaft and holder materials are fresh
        /// instances that only meshes built by later SetTool calls use, because existing tool
        /// entries keep the material they were built with. The stock material, by contrast, is
        /// pushed to every current chunk at once.
        /// </summary>
        public void ApplyColorSettings(ColorSettings settings)
        {
            if (settings == null) return;

            _stockMaterial = new DisplayMaterial(settings.CncStockMaterial);
            _fluteMaterial = new DisplayMaterial(settings.CncToolFlute);
            _shaftMaterial = new DisplayMaterial(settings.CncToolShaft);
            _holderMaterial = new DisplayMaterial(settings.CncToolHolder);

            RapidPathColor = settings.CncRapidPath;
            CuttingPathColor = settings.CncCuttingPath;
            EntryPathColor = settings.CncEntryPath;
            ExitPathColor = settings.CncExitPath;
            PlungePathColor = settings.CncPlungePath;

            UpdateStockMaterial(_stockMaterial);
        }

        public void SetInitialState(List<Mesh> initialMeshes, BoundingBox clippingBox, DisplayMaterial baseMaterial)
        {
            // The materials are rebuilt inside the same lock as the mesh swap, so no draw sees new
            // meshes paired with the old material count. The nested lock taken by
            // UpdateStockMaterial is allowed because Monitor locks are reentrant on one thread.
            lock (_drawLock)
            {
                _displayMeshes = initialMeshes ?? new List<Mesh>();
                _clippingBox = clippingBox;
                UpdateStockMaterial(baseMaterial);
            }
        }

        /// <summary>
        /// Builds a separate DisplayMaterial from material for each current mesh, which restores
        /// the count match that stock drawing needs. With no meshes the list ends up empty.
        /// </summary>
        public void UpdateStockMaterial(DisplayMaterial material)
        {
            lock (_drawLock)
            {
                _chunkMaterials.Clear();
                for (int i = 0; i < _displayMeshes.Count; i++)
                {
                    _chunkMaterials.Add(new DisplayMaterial(material));
                }
            }
        }

        /// <summary>
        /// A null tool, or one numbered 0, clears the previous tool and returns with nothing to
        /// draw. Otherwise _toolMeshes is rebuilt, keeping only the first mesh that each Brep
        /// yields.
        /// </summary>
        public void SetTool(ToolData tool, HolderData holder = null)
        {
            lock (_drawLock)
            {
                _toolMeshes?.Clear();

                if (tool == null || tool.Number == 0)
                    return;

                _toolMeshes = new List<(Mesh, DisplayMaterial)>();

                if (tool.CutterParts != null)
                {
                    // The flute gets the flute material, while the shoulder and shaft both get the
                    // shaft material.
                    if (tool.CutterParts.TryGetValue(CutterPartType.Flute, out var flutePart))
                    {
                        var mesh = Mesh.CreateFromBrep(flutePart, MeshingParameters.Default)[0];
                        _toolMeshes.Add((mesh, _fluteMaterial));
                    }
                    if (tool.CutterParts.TryGetValue(CutterPartType.Shoulder, out var shoulderPart))
                    {
                        var mesh = Mesh.CreateFromBrep(shoulderPart, MeshingParameters.Default)[0];
                        _toolMeshes.Add((mesh, _shaftMaterial));
                    }
                    if (tool.CutterParts.TryGetValue(CutterPartType.Shaft, out var upperShaftPart))
                    {
                        var mesh = Mesh.CreateFromBrep(upperShaftPart, MeshingParameters.Default)[0];
                        _toolMeshes.Add((mesh, _shaftMaterial));
                    }
                }

                if (holder != null && holder.HolderBreps != null && holder.HolderBreps.Count > 0)
                {
                    foreach (var holderBrep in holder.HolderBreps)
                    {
                        var holderMesh = Mesh.CreateFromBrep(holderBrep, MeshingParameters.Default)[0];
                        // Each holder Brep is lifted along +Z by LengthBelowHolder, so with a
                        // value of 40 a holder modelled from z = 0 starts at z = 40.
                        holderMesh.Transform(Transform.Translation(0, 0, tool.LengthBelowHolder));
                        _toolMeshes.Add((holderMesh, _holderMaterial));
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Null groups become empty lists so the bound and draw loops can iterate them directly.
        /// The given lists are kept rather than copied, so later caller edits show up on the next
        /// redraw.
        /// </summary>
        public void SetToolpaths(List<Line> cutting, List<Line> entry, List<Line> exit, List<Line> rapid, List<Line> plunge)
        {
            lock (_drawLock)
            {
                _cuttingPathLines = cutting ?? new List<Line>();
                _entryPathLines = entry ?? new List<Line>();
                _exitPathLines = exit ?? new List<Line>();
                _rapidPathLines = rapid ?? new List<Line>();
                _plungePathLines = plunge ?? new List<Line>();
            }
        }

        /// <summary>
        /// Returns DuplicateMesh copies with any null entries kept at the same index, so callers
        /// can edit the result without changing what is drawn.
        /// </summary>
        public List<Mesh> GetCurrentDisplayMeshes()
        {
            lock (_drawLock)
            {
                return _displayMeshes.Select(m => m?.DuplicateMesh()).ToList();
            }
        }

        public void UpdateToolTransform(Transform transform)
        {
            lock (_drawLock)
            {
                _toolTransform = transform;
            }
        }

        /// <summary>
        /// Clears stock meshes, their materials and the tool, and returns the transform to
        /// identity. Toolpath lines, the clipping box and colors stay as they were.
        /// </summary>
        public void Reset()
        {
            lock (_drawLock)
            {
                _displayMeshes?.Clear();
                _chunkMaterials?.Clear();
                _toolMeshes?.Clear();
                _toolTransform = Transform.Identity;
            }
        }

        /// <summary>
        /// Reports everything that may be drawn so Rhino does not clip it: the clipping box, the
        /// moved tool, stock when ShowStock is on, and toolpath lines when ShowToolpath is
        /// positive.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            lock (_drawLock)
            {
            if (_clippingBox.IsValid) e.IncludeBoundingBox(_clippingBox);

            if (_toolMeshes != null)
            {
                var toolBBox = BoundingBox.Empty;
                // The tool box is formed in the tool's own frame and then moved by _toolTransform,
                // matching how PostDrawObjects moves copies of the meshes.
                foreach (var (mesh, _) in _toolMeshes)
                {
                    toolBBox.Union(mesh.GetBoundingBox(true));
                }
                toolBBox.Transform(_toolTransform);
                e.IncludeBoundingBox(toolBBox);
            }

            // Include bounding boxes of visible chunks
            if (ShowStock && _displayMeshes != null)
            {
                foreach (var mesh in _displayMeshes)
                {
                    // The non-exact box is used here, which can be larger than the mesh but is
                    // enough for bounds.
                    if (mesh != null)
                        e.IncludeBoundingBox(mesh.GetBoundingBox(false));
                }
            }

            // Include toolpath lines in bounding box calculation
            if (ShowToolpath > 0)
            {
                var toolpathBBox = BoundingBox.Empty;
                if (_cuttingPathLines != null) foreach (var line in _cuttingPathLines) toolpathBBox.Union(line.BoundingBox);
                if (_entryPathLines != null) foreach (var line in _entryPathLines) toolpathBBox.Union(line.BoundingBox);
                if (_exitPathLines != null) foreach (var line in _exitPathLines) toolpathBBox.Union(line.BoundingBox);
                if (_rapidPathLines != null) foreach (var line in _rapidPathLines) toolpathBBox.Union(line.BoundingBox);
                if (_plungePathLines != null) foreach (var line in _plungePathLines) toolpathBBox.Union(line.BoundingBox);

                // When every group has no lines the box stays empty and is not added.
                if (toolpathBBox.IsValid)
                    e.IncludeBoundingBox(toolpathBBox);
            }
            }
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            lock (_drawLock)
            {
                // The named counter is reset at the start of each draw pass, and the StopLimited
                // calls below share that name.
                GlobalDebugger.ResetCounter("DrawMeshShaded_Detail");

                // --- Draw Stock ---
                if (ShowStock && _displayMeshes != null && _chunkMaterials.Count == _displayMeshes.Count)
                {
                    // This loop pairs meshes and materials by index, which is safe only because
                    // the enclosing check required equal counts.
                    for (int i = 0; i < _displayMeshes.Count; i++)
                    {
                        var mesh = _displayMeshes[i];
                        var material = _chunkMaterials[i];
                        // A chunk is skipped before the shaded draw when its exact bounding box is
                        // outside the view.
                        if (mesh != null && material != null && e.Display.IsVisible(mesh.GetBoundingBox(true)))
                        {
                            GlobalDebugger.Start($"Draw_Chunks_DrawMeshShaded_{i}");

                            e.Display.DrawMeshShaded(mesh, material);

                            GlobalDebugger.StopLimited("DrawMeshShaded_Detail", $"[CONDUIT-DETAIL] DrawMeshShaded Chunk {i}", 15);
                        }
                    }
                }

                // --- Draw Toolpaths ---
                if (ShowToolpath > 0)
                {
                    if (_rapidPathLines != null) e.Display.DrawLines(_rapidPathLines, RapidPathColor);
                    if (_cuttingPathLines != null) e.Display.DrawLines(_cuttingPathLines, CuttingPathColor);
                    if (_entryPathLines != null) e.Display.DrawLines(_entryPathLines, EntryPathColor);
                    if (_exitPathLines != null) e.Display.DrawLines(_exitPathLines, ExitPathColor);
                    if (_plungePathLines != null) e.Display.DrawLines(_plungePathLines, PlungePathColor);
                }

                // --- Draw Tool ---
                if (_toolMeshes != null)
                {
                    // Draw with transform
                    foreach (var (mesh, material) in _toolMeshes)
                    {
                        // Holder meshes are recognised by reference to the current
                        // _holderMaterial, so only entries built with that same instance are
                        // hidden.
                        if (!HolderVisible && material == _holderMaterial)
                            continue;

                        // A copy is transformed each frame so the stored mesh stays in the tool's
                        // own frame.
                        var transformedMesh = mesh.DuplicateMesh();
                        transformedMesh.Transform(_toolTransform);
                        e.Display.DrawMeshShaded(transformedMesh, material);
                    }
                }
            }
        }
    }
}
