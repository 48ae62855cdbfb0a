/*
 * Plays back an FDM simulation in the Rhino viewport and reports the current time, optional baked
 * meshes and the tool position. The component keeps state between solutions: the loaded simulation
 * data, a ScrubbableAdditiveVisualizer that precomputes extrusion chunks, and a display conduit it
 * creates lazily and feeds each solve. A new program is loaded only when the data object or the
 * stadium segment count changes; that reload resets time and invalidates the mesh and bounding-box
 * caches. Time either advances from wall-clock deltas while Play is on, rescheduling its own
 * solutions, or follows the 0–1 slider when paused. The preview overrides and ClippingBox read the
 * conduit's current contents.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Toolpaths.Core.Parameters;
using Toolpaths.Core.Infill;
using Toolpaths.Core.Slicing;
using Toolpaths.Fdm.Goo;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Core;
using Toolpaths.Core;
using Toolpaths.Fdm.Parameters;
using Toolpaths.Fdm.Visualizers;

namespace Toolpaths.Fdm.Components
{
    public class FdmSimulator_Component : GH_Component
    {
        public override Guid ComponentGuid => new Guid("e4a8db13-db14-4a66-bd4d-5e6e7e8e9e0f");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Holds the last loaded data object, compared by reference to detect a new program. It is
        /// null whenever the input is missing, which suppresses drawing.
        /// </summary>
        private FdmSimulationData _simData;
        private readonly ScrubbableAdditiveVisualizer _visualizer = new ScrubbableAdditiveVisualizer();
        private Visualizers.AdditiveDisplayConduit _conduit;

        /// <summary>
        /// Wall-clock instant of the previous playing solve. It is null while paused, so resuming
        /// does not add the paused interval to the time.
        /// </summary>
        private DateTime? _lastTime;
        /// <summary>
        /// Current simulation time in seconds, not the normalized slider value.
        /// </summary>
        private double _time = 0;
        private double _speed = 1.0;
        /// <summary>
        /// Last slider value applied. It is reset to -1 on program load, which lies outside the 0–1
        /// range and so forces the next paused solve to resync.
        /// </summary>
        private double _lastInputTime;
        /// <summary>
        /// Starting at -1 guarantees that the first solve with a valid segment count triggers a
        /// program load.
        /// </summary>
        private int _lastStadiumSegments = -1;
        private bool _meshCacheDirty = true;
        private List<Mesh> _cachedMeshesForBake = new List<Mesh>();
        /// <summary>
        /// Union of all static chunk meshes, computed with accurate boxes once per program load.
        /// ClippingBox then only adds the cheaper dynamic parts.
        /// </summary>
        private BoundingBox _cachedStaticBoundingBox = BoundingBox.Empty;

        public FdmSimulator_Component()
          : base("FDM Simulator", "FDM Sim", "Visualizes an additive FDM program in the viewport.", "Toolpaths", "FDM")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FdmSimulationDataParameter(), "Simulation Data", "D", "The simulation data from the FDM Machine component.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Time", "Time", "Simulation time (0.0 to 1.0).", GH_ParamAccess.item, 0.0);
            pManager.AddBooleanParameter("Play", "Play", "Play the simulation in real time", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Speed", "Speed", "Playback speed multiplier", GH_ParamAccess.item, 1.0);
            pManager.AddIntegerParameter("Max FPS", "MaxFPS", "Maximum frames per second for animation.", GH_ParamAccess.item, 30);
            pManager.AddIntegerParameter("Stadium Segments", "SS", "The number of segments for the stadium profile.", GH_ParamAccess.item, 3);
            pManager.AddBooleanParameter("Bake Meshes", "Bake", "Output combined meshes to Grasshopper when true.", GH_ParamAccess.item, false);
            pManager.AddParameter(new ColorSettingsParameter(), "Colors", "Colors", "Optional color and material settings.", GH_ParamAccess.item);
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Current Time", "Ct", "The current simulated time in seconds.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Meshes", "M", "The generated extrusion mesh chunks.", GH_ParamAccess.list);
            pManager.AddPointParameter("Tool Position", "P", "The current position of the toolhead.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs before every solve and clears only the per-frame conduit contents, leaving
        /// precomputed chunks. The conduit stays disabled unless SolveInstance re-enables it after
        /// receiving valid data.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            PrepareConduitForNewSolution(false);
        }

        private void PrepareConduitForNewSolution(bool clearPersistent)
        {
            if (_conduit == null)
                return;

            // Persistent chunks are dropped only when the data input disappears. Per-frame
            // clearing keeps them so they need not be rebuilt.
            if (clearPersistent)
            {
                _conduit.ChunksToDraw.Clear();
            }
            _conduit.ActiveMeshesToDraw.Clear();
            _conduit.ToolMesh = null;
            _conduit.ToolPosition = Point3d.Unset;
            _conduit.RapidLines.Clear();
            _conduit.DryRunLines.Clear();
            _conduit.Enabled = false;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            FdmSimulationDataGoo simDataGoo = null;
            // Without data, all conduit content is cleared and _simData is set to null, so the
            // draw overrides stop drawing.
            if (!DA.GetData(0, ref simDataGoo) || simDataGoo.Value == null)
            {
                _simData = null;
                PrepareConduitForNewSolution(true);
                return;
            }

            if (_conduit == null)
            {
                _conduit = new Visualizers.AdditiveDisplayConduit();
            }

            ColorSettingsGoo colorGoo = null;
            if (DA.GetData(7, ref colorGoo))
            {
                if (colorGoo?.Value != null)
                {
                    // Color settings are applied only when a non-null value arrives. Otherwise the
                    // conduit keeps whatever colors it had before.
                    _conduit.ApplyColorSettings(colorGoo.Value);
                }
            }

            _conduit.Enabled = true;

            var simData = simDataGoo.Value;

            double currentTimeUI = 0.0;
            bool isPlaying = false;
            double speed = 1.0;
            int maxFPS = 30;
            int stadiumSegments = 10;
            bool bakeMeshes = false;

            DA.GetData(1, ref currentTimeUI);
            DA.GetData(2, ref isPlaying);
            DA.GetData(3, ref speed);
            DA.GetData(4, ref maxFPS);
            DA.GetData(5, ref stadiumSegments);
            DA.GetData(6, ref bakeMeshes);

            // Reloading on a changed segment count is needed because the stadium profile
            // resolution is baked into the precomputed meshes.
            if (_simData != simData || _lastStadiumSegments != stadiumSegments)
            {
                _simData = simData;
                _lastStadiumSegments = stadiumSegments; // Track the new state

                PerfProfiler.Reset();
                PerfProfiler.SetEnabled(true);

                var setProgramSw = Stopwatch.GetTimestamp();
                _visualizer.SetProgram(_simData.Program, _simData.Settings, stadiumSegments);
                // Old chunks are cleared so geometry from the previous program is not drawn
                // alongside the new one.
                _conduit?.ChunksToDraw.Clear();

                // Invalidate cached mesh outputs until the new program is fully precomputed.
                _meshCacheDirty = true;
                _cachedMeshesForBake.Clear();
                _cachedStaticBoundingBox = BoundingBox.Empty;

                // Pre-cache expensive union of all chunk bounding boxes once per program load
                if (_visualizer.Chunks != null)
                {
                    // Chunks or combined meshes that are null are skipped, so the cached box
                    // covers only meshes that exist.
                    foreach (var chunk in _visualizer.Chunks)
                    {
                        var mesh = chunk?.CombinedMesh;
                        if (mesh != null)
                            _cachedStaticBoundingBox.Union(mesh.GetBoundingBox(true));
                    }
                }

                _time = 0.0;
                _lastInputTime = -1.0;

                var setProgramElapsed = Stopwatch.GetTimestamp() - setProgramSw;
                PerfProfiler.Accumulate("Visualizer.SetProgram", setProgramElapsed);

                // A preview payload (Preview/Hybrid processor) carries no program: nothing to count.
                var toolpathCount = _simData.Program?.Commands.OfType<Toolpaths.Core.ToolpathCommand>().Count() ?? 0;
                // Counts segments by summing the lengths of each toolpath's SegmentLengths array;
                // toolpaths without that key contribute 0. For example, toolpaths with arrays of 4
                // and 6 give 10.
                var segmentCount = _simData.Program?.Commands.OfType<Toolpaths.Core.ToolpathCommand>().Sum(c => c.Parameters.ContainsKey("SegmentLengths") ? ((double[])c.Parameters["SegmentLengths"]).Length : 0) ?? 0;
                PerfProfiler.Dump($"FDM Visualizer Precomputation - toolpaths={toolpathCount}, segments={segmentCount}");
            }

            _speed = speed;
            double totalTime = _visualizer.TotalTime;

            if (isPlaying)
            {
                // On the first playing solve _lastTime is set to now, so the first delta is zero
                // and time does not jump.
                _lastTime = _lastTime ?? DateTime.Now;
                var delta = DateTime.Now - _lastTime.Value;
                _lastTime = DateTime.Now;

                // Advances by elapsed seconds scaled by the speed. For example, 0.05 s at speed 2
                // adds 0.1 s.
                _time += delta.TotalSeconds * _speed;
                if (_time > totalTime)
                {
                    // Past the end, time wraps to 0 for looping. When totalTime is 0 it is left as
                    // is.
                    if (totalTime > 0)
                        _time = 0;
                }

                // Converts the frame cap to a delay in milliseconds, so 30 FPS gives 33 ms. Zero
                // or negative values fall back to one solve per second. Expiring without
                // recomputing upstream keeps the animation loop confined to this component.
                int interval = maxFPS > 0 ? 1000 / maxFPS : 1000;
                OnPingDocument()?.ScheduleSolution(interval, doc => { ExpireSolution(false); });
            }
            else
            {
                _lastTime = null;

                // Only sync to the low-resolution UI slider if the slider itself has been moved.
                if (Math.Abs(_lastInputTime - currentTimeUI) > 1e-9)
                {
                    // Maps the normalized slider onto seconds. For example, 0.25 with a total time
                    // of 120 s sets _time to 30 s. If the slider is untouched, a paused playback
                    // keeps its last played time.
                    _time = currentTimeUI * totalTime;
                    _lastInputTime = currentTimeUI;
                }
            }

            var updateSw = System.Diagnostics.Stopwatch.StartNew();
            // Fills the conduit with the meshes, tool and lines for the given time.
            // BeforeSolveInstance has already cleared the per-frame lists.
            _visualizer.Update(_time, _conduit);
            updateSw.Stop();
            var updateMs = updateSw.ElapsedMilliseconds;

            GlobalDebugger.LogLimited("FDM_Solver_State", $"[vis-perf] Solve: update={updateMs}ms, play={isPlaying} speed={_speed:F2} time={_time:F3}s total={totalTime:F3}s pos={_visualizer.CurrentToolPosition}");

            DA.SetData(0, _time);
            // Baking waits for precomputation to finish. Until then, or when Bake is off, an empty
            // list is output.
            if (bakeMeshes && _visualizer.IsPrecomputationDone)
            {
                if (_meshCacheDirty)
                {
                    // The bake meshes are built once per program and reused on later solves, with
                    // null and invalid meshes removed.
                    _cachedMeshesForBake = _visualizer.BuildMeshesForBakeWithUVs().Where(m => m != null && m.IsValid).ToList();
                    _meshCacheDirty = false;
                }
                DA.SetDataList(1, _cachedMeshesForBake);
            }
            else
            {
                DA.SetDataList(1, Enumerable.Empty<Mesh>());
            }

            var toolPos = _visualizer.CurrentToolPosition;
            // An invalid tool position is output as null rather than as an unset point.
            if (toolPos.IsValid)
                DA.SetData(2, toolPos);
            else
                DA.SetData(2, null);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (_conduit != null && _simData != null)
            {
                _conduit.DrawWires(args);
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (_conduit != null && _simData != null)
            {
                _conduit.DrawMeshes(args);
            }
        }

        public override BoundingBox ClippingBox
        {
            get
            {
                try
                {
                    // Until precomputation is done the component reports an empty box and
                    // contributes nothing to view clipping.
                    if (_conduit == null || !_visualizer.IsPrecomputationDone)
                        return BoundingBox.Empty;

                    var box = _cachedStaticBoundingBox;

                    // Combine the cheap dynamic bounding boxes for normal rendering
                    foreach (var mesh in _conduit.ActiveMeshesToDraw)
                    {
                        if (mesh != null)
                            box.Union(mesh.GetBoundingBox(false));
                    }

                    if (_conduit.ToolMesh != null)
                        box.Union(_conduit.ToolMesh.GetBoundingBox(false));

                    foreach (var line in _conduit.DryRunLines)
                    {
                        if (line.IsValid)
                            box.Union(line.BoundingBox);
                    }

                    foreach (var line in _conduit.RapidLines)
                    {
                        if (line.IsValid)
                            box.Union(line.BoundingBox);
                    }

                    // If nothing valid was united, Empty is returned. Any exception while reading
                    // the conduit also yields Empty, so viewport redraws are not interrupted.
                    return box.IsValid ? box : BoundingBox.Empty;
                }
                catch
                {
                    return BoundingBox.Empty;
                }
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_sim_icon;
    }
}
