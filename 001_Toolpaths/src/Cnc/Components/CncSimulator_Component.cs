using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Toolpaths.Cnc.Goo;
using Toolpaths.Cnc.Parameters;
using Toolpaths.Cnc.Properties;
using Toolpaths.Cnc.Visualizers;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;
using GH_Material = Grasshopper.Kernel.Types.GH_Material;

using System.Threading.Tasks;
using Toolpaths.Cnc.Components.Base;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Components
{
    /// <summary>
    /// Represents a component used for simulating and visualizing CNC subtractive programs. 
    /// This Grasshopper component provides functionality for visualizing toolpaths and stock geometry,
    /// and supports precomputation, playback, and file exports.
    /// </summary>
    public class CncSimulator_Component : VariableParameterComponent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CncSimulator_Component"/> class.
        /// This Grasshopper component is used for visualizing and simulating CNC processes.
        /// </summary>
        public CncSimulator_Component()
            : base("CNC Simulator", "CNC Sim", "Visualizes a subtractive CNC program in the viewport.", "Toolpaths", "CNC")
        {
            // The timer is a Windows Forms timer, so ticks arrive on the UI thread. That lets
            // OnTimerTick use the conduit and redraw without marshalling.
            _playbackTimer = new System.Windows.Forms.Timer
            {
                Interval = 16 // ~60 FPS (1000ms / 60)
            };
            _playbackTimer.Tick += OnTimerTick;
        }
        #region Fields

        /// <summary>
        /// The display conduit used to render the simulation progress on the Rhino viewport.
        /// </summary>
        private CncDisplayConduit _conduit;

        /// <summary>
        /// The visualizer instance responsible for handling toolpath meshing and simulation state.
        /// </summary>
        private SubtractiveVisualizer _visualizer = new SubtractiveVisualizer();

        /// <summary>
        /// Timer used for driving the simulation playback on the UI thread.
        /// </summary>
        private System.Windows.Forms.Timer _playbackTimer;

        /// <summary>
        /// Flag indicating whether the simulation is currently in playback mode.
        /// </summary>
        private bool _isPlaying;

        /// <summary>
        /// The timestamp when the most recent simulation playback session began.
        /// </summary>
        private DateTime _playbackStartTime;

        /// <summary>
        /// The normalized simulation time (0.0 - 1.0) at the moment playback began.
        /// </summary>
        private double _timeAtPlaybackStart;

        /// <summary>
        /// The current playback speed multiplier.
        /// </summary>
        private double _playbackSpeed = 1.0;

        /// <summary>
        /// Caches the last simulation data object to determine when the selected program or parameters change.
        /// </summary>
        private CncSimulationData _lastSimData;

        /// <summary>
        /// Caches the last stock geometry object to determine when the stock input changes.
        /// </summary>
        private GeometryBase _lastStock;

        /// <summary>
        /// Cached point spacing value used to trigger invalidation of the stock cache.
        /// </summary>
        private double _lastPointSpacing = 0.0;

        /// <summary>
        /// Cached snapshot distance value used to trigger invalidation of the toolpath mesh cache.
        /// </summary>
        private double _lastSnapshotDistance = 0.0;

        /// <summary>
        /// Cached arc approximation value used to trigger invalidation of the toolpath mesh cache.
        /// </summary>
        private double _lastArcApproximation = 0.0;

        /// <summary>
        /// Cached stock material used to track changes and update conduit rendering.
        /// </summary>
        private DisplayMaterial _lastMaterial = new DisplayMaterial(System.Drawing.Color.Gray);

        /// <summary>
        /// Flag to debounce the "Save Current State as STL" checkbox click trigger.
        /// </summary>
        private bool _prevSaveInput = false;

        /// <summary>
        /// Cached playback speed value to handle speed adjustments dynamically during playback.
        /// </summary>
        private double _lastPlaybackSpeed = 1.0;

        /// <summary>
        /// Last simulation progress fraction applied as toolpath context.
        /// </summary>
        private double _lastTimeInput;

        /// <summary>
        /// Cached play button state to track changes.
        /// </summary>
        private bool _wasPlaying;

        /// <summary>
        /// Flag to indicate whether multi-threaded pre-computation is running in the background.
        /// </summary>
        private bool _isPrecomputing = false;

        /// <summary>
        /// Asynchronous task holding the status of background pre-computation.
        /// </summary>
        private Task _precomputationTask;
        #endregion

        #region Public Methods

        /// <summary>
        /// Removed from document.
        /// </summary>
        /// <param name="document">The document.</param>
        public override void RemovedFromDocument(GH_Document document)
        {
            // The conduit and timer are released here. A timer that kept ticking after removal
            // would keep redrawing the active document.
            if (_conduit != null)
            {
                _conduit.Enabled = false;
                _conduit = null;
            }
            if (_playbackTimer != null)
            {
                _playbackTimer.Stop();
                // The handler is removed before Dispose, so the component is no longer referenced
                // by the timer.
                _playbackTimer.Tick -= OnTimerTick;
                _playbackTimer.Dispose();
                _playbackTimer = null;
            }
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Executes a single playback animation frame when the timer triggers.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            // Ticks can still arrive after playback is stopped, or while precomputation is
            // running. These guards keep the frame update from touching a visualizer that is not
            // ready.
            if (!_isPlaying || _visualizer == null || !_visualizer.IsPrecomputationDone) return;

            double elapsedSeconds = (DateTime.Now - _playbackStartTime).TotalSeconds;
            // Playback keeps absolute time as the start position scaled by TotalTime plus
            // wall-clock seconds times speed, then turns it back into a fraction. For example,
            // starting at 0.25 of a 120 s program at speed 2 gives 30 + 10 * 2 = 50 s after 10 s,
            // so the fraction is about 0.417. TotalTime is used as a divisor here, and this only
            // runs once precomputation is done.
            double newAbsTime = (_timeAtPlaybackStart * _visualizer.TotalTime) + (elapsedSeconds * _playbackSpeed);
            double newTimeInput = newAbsTime / _visualizer.TotalTime;

            // At or past the end, the timer stops and a full solve is requested rather than
            // drawing one more frame. That solve then reads the Time input, because _isPlaying is
            // now false.
            if (newTimeInput >= 1.0)
            {
                newTimeInput = 1.0;
                _isPlaying = false;
                _playbackTimer.Stop();
                ExpireSolution(true);
                return;
            }

            // The tool position is updated before the stock meshes, so each frame shows the cut
            // shape and the tool for the same fraction.
            _visualizer.UpdateToolPosition(newTimeInput, _conduit);
            _visualizer.UpdateStockMeshes(newTimeInput);
            // SolveInstance reads this value as the time to show while playing. Without it, a
            // re-solve during playback would jump back to the Time input.
            _lastTimeInput = newTimeInput;

            // Redraw viewport manually since component won't refresh
            RhinoDoc.ActiveDoc.Views.Redraw();
        }

        #endregion

        #region Protected Overrides

        /// <inheritdoc/>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // The conduit is hidden before every solve, but its data is kept. SolveInstance turns
            // it back on unless the component is locked.
            PrepareConduitForNewSolution(clearData: false);
        }

        /// <summary>
        /// Prepares the display conduit for a new solution run by clearing or resetting caches if needed.
        /// </summary>
        /// <param name="clearData">If true, clears all cached toolpath and stock information.</param>
        private void PrepareConduitForNewSolution(bool clearData = true)
        {
            if (_conduit != null)
            {
                if (clearData)
                {
                    // Clearing the data also resets the initial state to an empty mesh list with
                    // an empty box, so nothing old is drawn.
                    _conduit.Reset();
                    _conduit.SetToolpaths(null, null, null, null, null);
                    _conduit.SetInitialState(new List<Mesh>(), BoundingBox.Empty, _lastMaterial);
                }
                _conduit.Enabled = false;
            }
        }

        /// <summary>
        /// Main solve method of the component. Retrieves inputs, handles logic concurrency,
        /// updates displays, and controls simulation playback.
        /// </summary>
        /// <param name="DA">The data access object.</param>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Blocked during background pre-computation
            if (_isPrecomputing)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Pre-computing simulation... please wait.");
                return;
            }

            // Initialize at the start of SolveInstance
            if (_conduit == null)
            {
                _conduit = new CncDisplayConduit();
            }
            // A locked component keeps the conduit but hides it, and does no further work.
            _conduit.Enabled = !Locked;

            if (Locked)
            {
                return;
            }

            // 1. Color settings
            ColorSettingsGoo colorSettingsGoo = null;
            if (DA.GetData("Colors", ref colorSettingsGoo))
            {
                if (colorSettingsGoo?.Value != null)
                {
                    _conduit.ApplyColorSettings(colorSettingsGoo.Value);
                }
            }

            // Default Values
            CncSimulationDataGoo simDataGoo = null;
            bool reset = false;
            double time = 0.0;
            double pointSpacing = 1.0;
            double snapshotDistance = 0.0;
            double arcApproximation = 0.1;
            bool play = false;
            double playbackSpeed = 1.0;
            bool showStock = true;
            int showToolpathOption = 1;
            bool hideHolder = false;
            GH_Material materialGoo = null;
            double fineStep = -1.0;
            bool saveCurrentStateAsStl = false;

            // Missing data clears both caches. When data comes back, the reference check and null
            // stock check cause a full rebuild.
            if (!DA.GetData("Simulation Data", ref simDataGoo) || simDataGoo.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Waiting for Simulation Data...");
                PrepareConduitForNewSolution(true);
                _lastSimData = null;
                _lastStock = null;
                return;
            }

            CncSimulationData simData = simDataGoo.Value;
            GeometryBase stock = simData.Stock;
            if (stock == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No stock found in simulation data. Please connect a stock to the CNC Machine component.");
                PrepareConduitForNewSolution(true);
                _lastStock = null;
                return;
            }

            DA.GetData("Reset Cache", ref reset);
            DA.GetData("Time", ref time);
            DA.GetData("Play Simulation", ref play);
            DA.GetData("Playback Speed", ref playbackSpeed);
            DA.GetData("Show Stock", ref showStock);
            DA.GetData("Show Toolpath", ref showToolpathOption);
            DA.GetData("Hide Holder", ref hideHolder);
            DA.GetData("Material", ref materialGoo);
            DA.GetData("Point Spacing", ref pointSpacing);
            DA.GetData("Fine Step", ref fineStep);
            DA.GetData("Snapshot Distance", ref snapshotDistance);
            DA.GetData("Arc Approximation", ref arcApproximation);
            DA.GetData("Save Current State as STL", ref saveCurrentStateAsStl);

            _conduit.HolderVisible = !hideHolder;
            _conduit.ShowStock = showStock;
            _conduit.ShowToolpath = showToolpathOption;

            // 2. Determine if caches need generation or invalidation
            bool simReset = reset || ((object)simData != (object)_lastSimData);
            // The 1e-6 tolerance stops floating-point noise from the sliders from forcing a full
            // rebuild.
            bool snapshotChanged = Math.Abs(snapshotDistance - _lastSnapshotDistance) > 1e-6 ||
                                  Math.Abs(arcApproximation - _lastArcApproximation) > 1e-6;

            if (simReset || snapshotChanged)
            {
                _visualizer.SetProgram(simData.Program, simData.ToolLibrary, snapshotDistance, arcApproximation);
                _conduit.SetToolpaths(
                    _visualizer.ToolpathLines["cutting"],
                    _visualizer.ToolpathLines["entry"],
                    _visualizer.ToolpathLines["exit"],
                    _visualizer.ToolpathLines["rapid"],
                    _visualizer.ToolpathLines["plunge"]
                );
                // These cached values are updated only after SetProgram has succeeded, so they
                // match what the visualizer holds.
                _lastSimData = simData;
                _lastSnapshotDistance = snapshotDistance;
                _lastArcApproximation = arcApproximation;
            }

            // A change in point spacing rebuilds the stock and precomputation, but not the
            // toolpath lines. Snapshot distance or arc approximation changes rebuild both.
            bool pointSpacingChanged = Math.Abs(pointSpacing - _lastPointSpacing) > 1e-6;
            // Stock is compared by bounding box, not by identity. A new object with the same
            // extents does not cause a rebuild, and a reshaped stock with the same box is not
            // detected.
            bool stockReset = _lastStock == null ||
                              !stock.GetBoundingBox(true).Equals(_lastStock.GetBoundingBox(true));
            if (simReset || snapshotChanged || stockReset || pointSpacingChanged)
            {
                _visualizer.Reset();
                _conduit.Reset();
                // SetVisualizerStock accepts only a Mesh or a Brep. Any other geometry clears the
                // display and leaves _lastStock null, so the next solve tries again.
                if (!SetVisualizerStock(_visualizer, simData.Program, simData.ToolLibrary, stock, pointSpacing, snapshotDistance, arcApproximation))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Stock must be a Brep or a Mesh.");
                    PrepareConduitForNewSolution(true);
                    _lastStock = null;
                    return;
                }

                _lastStock = stock;
                _lastPointSpacing = pointSpacing;
                // This flag blocks SolveInstance until the continuation clears it on the UI
                // thread. Any solve requested in the meantime only shows a remark.
                _isPrecomputing = true;

                // Execute background pre-computation
                _precomputationTask = _visualizer.RunPrecomputationAsync(fineStep);
                // The continuation runs on the thread pool, so every change to component state and
                // the conduit is sent to the UI thread. It captures showStock, materialGoo and
                // stock from this solve, not from any later one.
                _precomputationTask.ContinueWith(t =>
                {
                    RhinoApp.InvokeOnUiThread((Action)(() =>
                    {
                        // The flag is cleared before ExpireSolution, so the follow-up solve is not
                        // turned away as still precomputing.
                        _isPrecomputing = false;
                        if (t.IsFaulted)
                        {
                            // A faulted task keeps AggregateException. The inner message is
                            // preferred because it names the real failure.
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Precomputation failed: {t.Exception.InnerException?.Message ?? t.Exception.Message}");
                        }
                        else
                        {
                            // Update viewport data caches using UI thread to ensure redraw is triggered
                            if (showStock)
                            {
                                List<Mesh> initialMeshes = _visualizer.GetInitialStateMeshes();
                                DisplayMaterial currentMat = materialGoo?.Value ?? _lastMaterial;
                                _conduit.SetInitialState(initialMeshes, stock.GetBoundingBox(true), currentMat);
                            }
                            else
                            {
                                _conduit.SetInitialState(new List<Mesh>(), BoundingBox.Empty, new DisplayMaterial(System.Drawing.Color.Gray));
                            }

                            _conduit.SetToolpaths(
                                _visualizer.ToolpathLines["cutting"],
                                _visualizer.ToolpathLines["entry"],
                                _visualizer.ToolpathLines["exit"],
                                _visualizer.ToolpathLines["rapid"],
                                _visualizer.ToolpathLines["plunge"]
                            );

                            // Force update conduit at time 0
                            _visualizer.UpdateToolPosition(0.0, _conduit);
                        }

                        // Re-solving after the work finishes lets playback, material and time be
                        // applied. This happens on both success and failure.
                        ExpireSolution(true);
                    }));
                }, TaskScheduler.Default);

                // Nothing below may run until the caches exist, so this solve ends here and the
                // continuation starts the next one.
                return; // Wait for background thread to finish
            }

            // This can be reached without precomputation if an earlier run failed. With the stock
            // hidden, only the tool position is needed, so the solve continues.
            if (!_visualizer.IsPrecomputationDone && showStock)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Cache not populated. Connect simulation data and stock.");
                PrepareConduitForNewSolution(clearData: false);
                return;
            }

            // 3. Playback timer state & speed control
            if (_isPlaying && Math.Abs(playbackSpeed - _lastPlaybackSpeed) > 1e-6)
            {
                // Recalibrate active playback on speed slider change
                double elapsedSeconds = (DateTime.Now - _playbackStartTime).TotalSeconds;
                // The time reached so far is worked out with the old speed, and only then does the
                // new speed apply from now on. This keeps the displayed position from jumping when
                // the speed changes. For example, 40% in with speed 1 becoming 3 restarts from 0.4
                // at 3x.
                double absTimeAtLastCheck = (_timeAtPlaybackStart * _visualizer.TotalTime) + (elapsedSeconds * _lastPlaybackSpeed);
                _timeAtPlaybackStart = absTimeAtLastCheck / _visualizer.TotalTime;
                // The start time is reset together with the new start fraction. Both must move as
                // a pair, or the elapsed time would be counted twice.
                _playbackStartTime = DateTime.Now;
            }

            // This is set after the recalibration above, which still needs the previous speed in
            // _lastPlaybackSpeed.
            _playbackSpeed = playbackSpeed;
            _lastPlaybackSpeed = playbackSpeed;

            // This acts only on a change of the Play input. A held true value does not restart the
            // timer on every solve, and _wasPlaying below records the state for the next solve.
            if (play && !_wasPlaying)
            {
                // Rising edge (push button): start timer
                _isPlaying = true;
                _playbackStartTime = DateTime.Now;
                // Pressing Play when Time is already at or past the end starts from 0, so playback
                // does not end at once on its first tick.
                _timeAtPlaybackStart = (time >= 1.0) ? 0.0 : time;
                _playbackTimer.Start();
            }
            else if (!play && _wasPlaying)
            {
                // Falling edge (release button): stop timer
                _isPlaying = false;
                _playbackTimer.Stop();
            }
            _wasPlaying = play;

            // Decide whether to use passed time or timer-driven time
            double timeInput = _isPlaying ? _lastTimeInput : time;

            // Handle Material Changes dynamically without full expiration
            DisplayMaterial currentDisplayMat = materialGoo?.Value ?? _lastMaterial;
            // This compares by reference, so only a different material object triggers an update,
            // without rebuilding any cache.
            if (currentDisplayMat != _lastMaterial)
            {
                _conduit.UpdateStockMaterial(currentDisplayMat);
                _lastMaterial = currentDisplayMat;
            }

            // 4. Update visualization
            if (showStock)
            {
                _visualizer.UpdateToolPosition(timeInput, _conduit);
                _visualizer.UpdateStockMeshes(timeInput);
                _lastTimeInput = timeInput;

                // If any stock mesh batches are still updating in background, schedule a re-solve
                if (_visualizer.HasPendingUpdates)
                {
                    ExpireSolution(true);
                }
            }
            else
            {
                // Update tool position / orientation ONLY without processing stock
                _visualizer.UpdateToolPosition(timeInput, _conduit);
            }

            // 5. Export current stock state as STL (Debounce click trigger)
            if (saveCurrentStateAsStl && !_prevSaveInput)
            {
                // The file is written next to the .gh file, so an unsaved document has no folder
                // to write into.
                if (OnPingDocument().FilePath == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Grasshopper file must be saved before you can export the mesh.");
                }
                else
                {
                    string folder = Path.GetDirectoryName(OnPingDocument().FilePath);
                    // The timestamp is only precise to the second, so two saves within the same
                    // second use the same name, and FileMode.Create overwrites the first file.
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    string fileName = "exportMesh_" + timestamp + ".stl";
                    string filePath = Path.Combine(folder, fileName);

                    // Merge displayed sub-meshes
                    var displayedMeshes = _conduit.GetCurrentDisplayMeshes();
                    // Appending the display meshes gives one vertex and index space, which the
                    // buffers and STL writer need.
                    Mesh combinedMesh = new Mesh();
                    foreach (var m in displayedMeshes)
                    {
                        combinedMesh.Append(m);
                    }

                    GetMeshBuffers(combinedMesh, out float[] vBuffer, out int[] fBuffer);
                    SaveBuffersAsStl(vBuffer, fBuffer, filePath);

                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Mesh saved to: {filePath}");
                }
            }
            _prevSaveInput = saveCurrentStateAsStl;
        }

        /// <summary>
        /// Sets the stock geometry into the visualizer based on the geometry type.
        /// This method distinguishes between Brep and Mesh stock inputs and calls the appropriate 
        /// setup method on the visualizer with shared pre-computation parameters.
        /// </summary>
        /// <param name="visualizer">The visualizer instance to populate.</param>
        /// <param name="program">The toolpath program.</param>
        /// <param name="toolLibrary">The tool library.</param>
        /// <param name="stock">The stock geometry (Mesh or Brep).</param>
        /// <param name="pointSpacing">Grid cell spacing.</param>
        /// <param name="snapshotDistance">Snapshot spacing distance.</param>
        /// <param name="arcApproximation">Arc approximation error.</param>
        /// <returns>True if stock type is supported, false otherwise.</returns>
        private bool SetVisualizerStock(SubtractiveVisualizer visualizer, Program program, ToolLibrary toolLibrary, GeometryBase stock, double pointSpacing, double snapshotDistance, double arcApproximation)
        {
            if (stock is Mesh mesh)
            {
                int divisionsX = SubtractiveVisualizer.AutoDetermineDivisionsX(mesh, pointSpacing);
                visualizer.SetProgramAndStock(program, toolLibrary, mesh, pointSpacing, divisionsX, snapshotDistance, arcApproximation);
            }
            else if (stock is Brep brep)
            {
                int divisionsX = SubtractiveVisualizer.AutoDetermineDivisionsX(brep, pointSpacing);
                visualizer.SetProgramAndStock(program, toolLibrary, brep, pointSpacing, divisionsX, snapshotDistance, arcApproximation);
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts a mesh into vertex and index buffers for STL export. 
        /// Automatically triangulates any quad faces in the mesh.
        /// </summary>
        /// <param name="mesh">The mesh to convert.</param>
        /// <param name="vertexBuffer">Output vertex positions array [x, y, z, x, y, z...].</param>
        /// <param name="indexBuffer">Output triangle indices array [i0, i1, i2, i0, i1, i2...].</param>
        public static void GetMeshBuffers(Mesh mesh, out float[] vertexBuffer, out int[] indexBuffer)
        {
            // 1. Ensure the mesh is triangulated
            mesh.Faces.ConvertQuadsToTriangles();

            // 2. Extract vertices as 3D floats array
            var vertices = mesh.Vertices.ToPoint3fArray();
            // The layout is three floats per vertex, so vertex i starts at index i * 3.
            vertexBuffer = new float[vertices.Length * 3];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertexBuffer[i * 3] = vertices[i].X;
                vertexBuffer[i * 3 + 1] = vertices[i].Y;
                vertexBuffer[i * 3 + 2] = vertices[i].Z;
            }

            // 3. Extract triangle faces
            var faces = mesh.Faces.ToArray();
            indexBuffer = new int[faces.Length * 3];
            for (int i = 0; i < faces.Length; i++)
            {
                var f = faces[i];
                // After quad conversion every face is a triangle, so A, B and C cover it, and D is
                // not needed.
                indexBuffer[i * 3] = f.A;
                indexBuffer[i * 3 + 1] = f.B;
                indexBuffer[i * 3 + 2] = f.C;
            }
        }

        /// <summary>
        /// Writes the mesh buffers to a standard binary STL file.
        /// </summary>
        /// <param name="vertexBuffer">Mesh vertex coordinates [x, y, z].</param>
        /// <param name="indexBuffer">Mesh triangle indices [i0, i1, i2].</param>
        /// <param name="fileName">Destination file path.</param>
        public static void SaveBuffersAsStl(float[] vertexBuffer, int[] indexBuffer, string fileName)
        {
            using (FileStream fs = new FileStream(fileName, FileMode.Create))
            {
                // 80-byte empty header
                byte[] header = new byte[80];
                fs.Write(header, 0, header.Length);

                // 4-byte Number of triangles
                int numTriangles = indexBuffer.Length / 3;
                // The triangle count is written as a 32-bit little-endian value, matching
                // BitConverter on the little-endian platforms .NET 7 runs on.
                byte[] nTri = BitConverter.GetBytes(numTriangles);
                fs.Write(nTri, 0, 4);

                // Write each triangle: Normal (12 bytes) + Vertices (36 bytes) + Attribute (2 bytes)
                for (int i = 0; i < indexBuffer.Length; i += 3)
                {
                    // Vertex indices
                    int i0 = indexBuffer[i];
                    int i1 = indexBuffer[i + 1];
                    int i2 = indexBuffer[i + 2];

                    // Retrieve coordinates
                    float x1 = vertexBuffer[i0 * 3];
                    float y1 = vertexBuffer[i0 * 3 + 1];
                    float z1 = vertexBuffer[i0 * 3 + 2];

                    float x2 = vertexBuffer[i1 * 3];
                    float y2 = vertexBuffer[i1 * 3 + 1];
                    float z2 = vertexBuffer[i1 * 3 + 2];

                    float x3 = vertexBuffer[i2 * 3];
                    float y3 = vertexBuffer[i2 * 3 + 1];
                    float z3 = vertexBuffer[i2 * 3 + 2];

                    // Compute normal vector: cross(v2-v1, v3-v1)
                    float ux = x2 - x1;
                    float uy = y2 - y1;
                    float uz = z2 - z1;

                    float vx = x3 - x1;
                    float vy = y3 - y1;
                    float vz = z3 - z1;

                    float nx = uy * vz - uz * vy;
                    float ny = uz * vx - ux * vz;
                    float nz = ux * vy - uy * vx;

                    // Normalize
                    float len = (float)Math.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Degenerate triangles give a zero cross product. That normal is written as
                    // zero instead of dividing by zero.
                    if (len != 0)
                    {
                        nx /= len;
                        ny /= len;
                        nz /= len;
                    }

                    // Write Normal
                    byte[] normBytes = new byte[12];
                    BitConverter.GetBytes(nx).CopyTo(normBytes, 0);
                    BitConverter.GetBytes(ny).CopyTo(normBytes, 4);
                    BitConverter.GetBytes(nz).CopyTo(normBytes, 8);
                    fs.Write(normBytes, 0, normBytes.Length);

                    // Write Vertices
                    byte[] vertBytes = new byte[36];
                    BitConverter.GetBytes(x1).CopyTo(vertBytes, 0);
                    BitConverter.GetBytes(y1).CopyTo(vertBytes, 4);
                    BitConverter.GetBytes(z1).CopyTo(vertBytes, 8);
                    BitConverter.GetBytes(x2).CopyTo(vertBytes, 12);
                    BitConverter.GetBytes(y2).CopyTo(vertBytes, 16);
                    BitConverter.GetBytes(z2).CopyTo(vertBytes, 20);
                    BitConverter.GetBytes(x3).CopyTo(vertBytes, 24);
                    BitConverter.GetBytes(y3).CopyTo(vertBytes, 28);
                    BitConverter.GetBytes(z3).CopyTo(vertBytes, 32);
                    fs.Write(vertBytes, 0, vertBytes.Length);

                    // Write Attribute
                    byte[] attrBytes = new byte[2]; // 0, 0
                    fs.Write(attrBytes, 0, attrBytes.Length);
                }
            }
        }

        #endregion

        #region Geometry Visbility and Clipping

        /// <summary>
        /// Defines the clipping bounding box used for clipping the CNC simulator preview geometry.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                // An empty box is returned until precomputation has finished, so the viewport does
                // not clip to stale stock.
                if (!_visualizer.IsPrecomputationDone || _lastStock == null) return BoundingBox.Empty;
                return _lastStock.GetBoundingBox(true);
            }
        }

        /// <inheritdoc/>
        public override void DrawViewportMeshes(IGH_PreviewArgs args) { }

        /// <inheritdoc/>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
        }

        #endregion

        #region Inputs

        /// <inheritdoc/>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // The inputs before FirstMutableInputParamIndex are fixed; the rest come from the menu.
            foreach (var param in AllParameters.Take(FirstMutableInputParamIndex)) pManager.AddParameter(param);
        }

        #endregion

        #region Outputs

        /// <inheritdoc/>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
        }

        #endregion

        #region Properties

        /// <inheritdoc/>
        protected override System.Drawing.Bitmap Icon => Resources.CNC_sim_icon;

        /// <inheritdoc/>
        public override Guid ComponentGuid => new Guid("a8d5b8a0-a8b1-4f33-8a1a-2b3b4b5b6b7d");

        /// <inheritdoc/>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <inheritdoc/>
        protected override IGH_Param[] AllParameters => new IGH_Param[]
        {
            // 0: Simulation Data
            new CncSimulationDataParameter
            {
                // SolveInstance reads inputs by these Name strings. Renaming one changes which
                // input is read.
                Name = "Simulation Data",
                Description = "Bundled CNC simulation data (Program, Tool Library, and Stock). Generated automatically by the CncMachine component.",
                Access = GH_ParamAccess.item
            },
            // 1: Point Spacing
            new Param_Number
            {
                Name = "Point Spacing",
                NickName = "Spacing",
                Description = "Grid spacing step size for simulation cache sampling. Input changes trigger a complete reset and pre-computation.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 2: Time
            new Param_Number
            {
                Name = "Time",
                Description = "Normalized simulation timeline (0.0 to 1.0). End equals 1.0.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 3: Material
            new GH_MaterialParam
            {
                Name = "Material",
                NickName = "Mat",
                Description = "Display material for the machined stock (e.g. Plastic, Wax, Metal, Wood, Ceramic).",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 4: Colors
            new ColorSettingsParameter
            {
                Name = "Colors",
                NickName = "Colors",
                Description = "A ColorSettings goo container from a Grasshopper ListDictionary.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 5: Reset
            new Param_Boolean
            {
                Name = "Reset Cache",
                NickName = "Reset",
                Description = "Forces regeneration and pre-computation of the simulation cache. Connect a boolean toggle or button here.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 6: Play
            new Param_Boolean
            {
                Name = "Play Simulation",
                NickName = "Play",
                Description = "Toggles automatic simulation progress animation timer.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 7: Playback Speed
            new Param_Number
            {
                Name = "Playback Speed",
                NickName = "Speed",
                Description = "Simulation playback speed multiplier. E.g. 1.0 is normal, 2.0 is twice as fast.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 8: Show Stock
            new Param_Boolean
            {
                Name = "Show Stock",
                NickName = "Stock",
                Description = "Toggles visibility of the machined base stock.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 9: Show Toolpath
            new Param_Integer
            {
                Name = "Show Toolpath",
                NickName = "Path",
                Description = "Toolpath visibility mode.\n0: Hidden\n1: All\n2: Progress Only\n3: Remaining Only",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 10: Hide Holder
            new Param_Boolean
            {
                Name = "Hide Holder",
                NickName = "HideHold",
                Description = "Toggles visibility of the tool holder model attached to the collision tool shank.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 11: Snapshot Distance
            new Param_Number
            {
                Name = "Snapshot Distance",
                NickName = "Snapshot",
                Description = "Distance between simulation snapshots. 0 = snapshot at every command motion, >0 = interval distance between snapshots. Input changes trigger a complete reset and pre-computation.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 12: Arc Approximation
            new Param_Number
            {
                Name = "Arc Approximation",
                NickName = "Arc",
                Description = "Arc approximation error for circular/helical arcs. Input changes trigger a complete reset and pre-computation.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 13: Fine Step
            new Param_Number
            {
                Name = "Fine Step",
                NickName = "Fine",
                Description = "Chunk-wise simulation step value for sizing regulation & smoothing. When set to -1.0 (default), no sizing regulation occurs and final geometry is only registered during discrete command movements.",
                Access = GH_ParamAccess.item,
                Optional = true
            },
            // 14: Save Current State as STL
            new Param_Boolean
            {
                Name = "Save Current State as STL",
                NickName = "Save",
                Description = "Exports current simulation display mesh to a timestamped .stl file next to the Grasshopper file. Defaults to False. Connect a boolean toggle or button here.",
                Access = GH_ParamAccess.item,
                Optional = true
            }
        };

        /// <inheritdoc />
        protected override int FirstMutableInputParamIndex => 14;

        /// <inheritdoc />
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            // The lookup ignores case, but the dictionary is always empty, so no value-list items
            // are supplied.
            return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase);
        }

        #endregion
    }
}
