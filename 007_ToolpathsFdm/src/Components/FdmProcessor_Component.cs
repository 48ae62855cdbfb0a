/*
 * Turns FDM toolpaths, machine data and process defaults into simulation data, with the heavy
 * build running on an async worker in one of three modes. A solve with changed inputs hashes them
 * into a signature, starts a new numbered generation, and sets up the worker for a lightweight
 * preview or a full simulation. In Hybrid mode, an accepted preview schedules a second solve.
 * Because that solve sees identical inputs, it advances the stage and launches the full simulation
 * silently. Worker results come back through the internal methods, which accept or reject them by
 * mode, generation and hybrid stage and update the shared active payload fields. A locked build
 * cache lets the worker reuse the last program when the toolpath objects and colour-normalised
 * settings match, and a value list is wired to the mode input when the component is placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// SolveInstance splits on the base field _setData into two branches: a publishing pass that
    /// hands the worker result to the base, and an input pass that prepares the generation and
    /// configures the worker.
    /// </summary>
    public class FdmProcessor_Component : Toolpaths.Core.GH_AsyncComponent<FdmProcessor_Component>
    {
        /// <summary>
        /// These mode numbers are the integers fed to the Processor Mode input and the value list
        /// item expressions. ReadProcessorMode maps any other integer to
        /// InvalidProcessorModeFallback, so an input of 5 runs Preview rather than the Hybrid
        /// default.
        /// </summary>
        internal const int SimulationProcessorMode = 0;
        internal const int PreviewProcessorMode = 1;
        internal const int HybridProcessorMode = 2;
        internal const int DefaultProcessorMode = HybridProcessorMode;
        internal const int InvalidProcessorModeFallback = PreviewProcessorMode;

        /// <summary>
        /// The payload re-output while a worker runs. It may be an immediate path preview, a
        /// lightweight preview or null, and it is cleared when a full simulation result is accepted
        /// in Hybrid or Simulation mode.
        /// </summary>
        internal Toolpaths.Fdm.Core.FdmSimulationData ActivePreviewData => _activePreviewData;
        internal int CurrentProcessorMode { get; private set; } = DefaultProcessorMode;
        /// <summary>
        /// False once a Hybrid preview is accepted and while the follow-up full simulation runs. It
        /// is set back to true when a generation begins, when the Hybrid full result is accepted,
        /// and after any accepted result outside Hybrid.
        /// </summary>
        internal bool ShouldShowViewportProgress { get; private set; } = true;
        /// <summary>
        /// The id handed to ConfigureRequest; the result callbacks receive a workerGenerationId
        /// that is compared against it.
        /// </summary>
        internal int CurrentProcessorGenerationId => _processorGenerationId;

        /// <summary>
        /// Tracks Hybrid progress within one generation. None follows a new generation.
        /// PreviewMeshBuilding covers the lightweight worker, FullSimulationPending the gap between
        /// an accepted preview and the scheduled re-solve, and FullSimulationBuilding the silent
        /// full worker. The run then ends in Complete or Failed, depending on whether the full
        /// result really is a full simulation.
        /// </summary>
        enum FdmHybridStage
        {
            None,
            PreviewMeshBuilding,
            FullSimulationPending,
            FullSimulationBuilding,
            Complete,
            Failed
        }

        /// <summary>
        /// The worker is created up front, so ConfigureNextWorker normally finds an
        /// FdmProcessorWorker. Viewport progress is steered through ShouldShowViewportProgress,
        /// with ReportProgress switched off.
        /// </summary>
        public FdmProcessor_Component()
            : base("FDM Processor", "Processor", "Builds an FDM program from toolpaths, machine data, and process defaults.", "Toolpaths", "FDM")
        {
            BaseWorker = new FdmProcessorWorker(this);
            ReportProgress = false;
        }

        /// <summary>
        /// Inputs 0 to 3 have fixed positions that CaptureProcessorInputSnapshot reads by index.
        /// The two debug inputs exist only when the global debugger is enabled at registration,
        /// which is why later code finds them by name.
        /// </summary>
        protected override void RegisterInputParams(Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Toolpaths", "T", "A list of FDM toolpaths to process.", Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddGenericParameter("Machine", "M", "FDM machine data (hardware definition).", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager[1].Optional = true;

            pManager.AddGenericParameter("Defaults", "Defaults", "FDM process defaults.", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager[2].Optional = true;

            // Defaults to 2 (Hybrid). EnsureProcessorModeInput adds an equivalent parameter when
            // an instance has no input with this name.
            pManager.AddIntegerParameter("Processor Mode", "Mode", "Processor mode: 0=Simulation, 1=Preview, 2=Hybrid.", Grasshopper.Kernel.GH_ParamAccess.item, HybridProcessorMode);

            if (Toolpaths.Core.GlobalDebugger.IsEnabled)
            {
                pManager.AddNumberParameter("HF Time", "HFt", "Snapshot time (seconds) for heightfield debug output. Use -1 for final state.", Grasshopper.Kernel.GH_ParamAccess.item, -1.0);
                // Indices 4 and 5 assume the mode input sits at index 3.
                pManager[4].Optional = true;
                pManager.AddBooleanParameter("Debug Outputs", "Dbg", "Enable heightfield/sample debug outputs.", Grasshopper.Kernel.GH_ParamAccess.item, false);
                pManager[5].Optional = true;
            }
        }

        /// <summary>
        /// Outputs 0 to 2 are the ones this class writes: 0 carries an FdmSimulationDataGoo
        /// payload, 1 the errors and 2 the warnings. The four debug outputs exist only with the
        /// debugger enabled.
        /// </summary>
        protected override void RegisterOutputParams(Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Simulation Data", "D", "The FDM simulation data package.", Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddTextParameter("Errors", "E", "Errors generated during the build process.", Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddTextParameter("Warnings", "W", "Warnings generated during the build process.", Grasshopper.Kernel.GH_ParamAccess.list);
            if (Toolpaths.Core.GlobalDebugger.IsEnabled)
            {
                pManager.AddPointParameter("HF Points", "HF", "Heightfield sample points (debug).", Grasshopper.Kernel.GH_ParamAccess.list);
                pManager.AddPointParameter("Sample Points", "SP", "Per-sample points (center of stamping sample).", Grasshopper.Kernel.GH_ParamAccess.list);
                pManager.AddNumberParameter("Sample Heights", "SH", "Per-sample computed extrusion heights after triple sampling.", Grasshopper.Kernel.GH_ParamAccess.list);
                pManager.AddPointParameter("Triple Probe Tree", "TP", "Data tree: for each sample (branch), center/left/right probe points.", Grasshopper.Kernel.GH_ParamAccess.tree);
            }
        }

        /// <summary>
        /// Guards _buildCache, which TryReuseAppearanceOnlyBuild reads and UpdateBuildCache
        /// replaces. In the shown code an entry is swapped whole and never edited after it is
        /// stored.
        /// </summary>
        private readonly object _buildCacheLock = new object();
        private BuildCacheEntry _buildCache;
        /// <summary>
        /// Payload slots for the current generation. _activePreviewData is the one re-output; the
        /// other slots remember which kinds arrived, so fallbacks can pick the best one in the
        /// order active, lightweight, immediate.
        /// </summary>
        private Toolpaths.Fdm.Core.FdmSimulationData _activePreviewData;
        private Toolpaths.Fdm.Core.FdmSimulationData _activeImmediatePreviewData;
        private Toolpaths.Fdm.Core.FdmSimulationData _activeLightweightPreviewData;
        private Toolpaths.Fdm.Core.FdmSimulationData _activeFullSimulationData;
        private List<string> _activeErrors = new List<string>();
        private List<string> _activeWarnings = new List<string>();
        /// <summary>
        /// The signature and mode of the inputs that started the current generation. SolveInstance
        /// compares a fresh snapshot against them to recognise a repeated solve with unchanged
        /// inputs.
        /// </summary>
        private ProcessorInputSignature _activeInputSignature;
        private bool _hasActiveInputSignature;
        private int _activeInputMode = DefaultProcessorMode;
        /// <summary>
        /// Incremented by BeginProcessorGeneration. The accept, reject and scheduled-callback
        /// checks compare against it, so results from an older generation are dropped.
        /// </summary>
        private int _processorGenerationId;
        private FdmHybridStage _hybridStage = FdmHybridStage.None;

        /// <summary>
        /// Has two paths. When _setData is 1, the solve only publishes a finished worker's result
        /// through the base. Otherwise it captures the inputs, and in Hybrid mode with unchanged
        /// inputs it lets the stage machine decide what to do. In every other case it starts a new
        /// generation, outputs whatever preview is available, sets the hybrid stage and worker
        /// kind, and forwards to the base with the worker configured.
        /// </summary>
        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            // Runs first so that ReadProcessorMode can find the input by name, even on instances
            // created without it.
            EnsureProcessorModeInput();

            var hash = GetHashCode();
            int parsedProcessorMode = ReadProcessorMode(DA);
            CurrentProcessorMode = parsedProcessorMode;

            // Publishing passes skip input capture and generation logic entirely. Setting
            // _publishing lets AfterSolveInstance run the base reset once this pass ends.
            if (_setData == 1)
            {
                _publishing = true;
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] Processor publishing worker result. " +
                    $"CurrentProcessorMode={CurrentProcessorMode} " +
                    $"workerCount={WorkerCount} " +
                    $"activePreview={DescribeActivePreviewForDebug()} " +
                    $"workers=[{DescribeWorkersForDebug()}]");
                base.SolveInstance(DA);
            }
            else
            {
                // The toolpath input uses tree access. If the item inputs produce extra
                // iterations, those iterations return here, so only the first iteration starts
                // work.
                if (DA.Iteration > 0) return;

                var inputSnapshot = CaptureProcessorInputSnapshot(DA, parsedProcessorMode);
                // Inputs count as identical only when a generation has already begun, the mode is
                // unchanged, and both hash lanes, the count and the mode in the signature match.
                var hasIdenticalInputs = _hasActiveInputSignature
                    && _activeInputMode == parsedProcessorMode
                    && _activeInputSignature.Equals(inputSnapshot.Signature);

                // Only Hybrid takes this shortcut, because its own scheduled re-solve arrives with
                // identical inputs and must advance the stage rather than restart. When the stage
                // is None, Complete or Failed, the helper returns false and a new generation
                // starts anyway.
                if ((parsedProcessorMode == HybridProcessorMode) &&
                    hasIdenticalInputs &&
                    TryHandleHybridContinuation(DA, inputSnapshot, hash))
                {
                    return;
                }

                // Preview and Hybrid carry the last visible preview into the new generation, so it
                // stays on screen until fresh data arrives. Simulation starts from null.
                BeginProcessorGeneration(
                    inputSnapshot.Signature,
                    parsedProcessorMode,
                    retainedPreview: parsedProcessorMode != SimulationProcessorMode
                        ? _activePreviewData ?? _activeLightweightPreviewData
                        : null);

                if (parsedProcessorMode == PreviewProcessorMode)
                {
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Warning, "Processor is in Preview mode. G-code, robot, and export outputs require Simulation mode.");
                }
                else if (parsedProcessorMode == HybridProcessorMode)
                {
                    AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Remark, "Processor is in Hybrid mode. Preview data is emitted first; export outputs become available when the full simulation finishes.");
                }

                // Of the three modes, only Simulation calls EmitImmediatePreview here, and the
                // returned flag is not used.
                if (parsedProcessorMode == SimulationProcessorMode)
                {
                    // Full Simulation intentionally does not output a lightweight preview first.
                    // The worker will emit the FullSimulation payload when it is ready.
                    _ = EmitImmediatePreview(DA, inputSnapshot, hash, parsedProcessorMode);
                }
                else if (_activePreviewData != null)
                {
                    SetPreviewOutput(DA, _activePreviewData);
                    Toolpaths.Core.GlobalDebugger.LogFlag(
                        "[simulator-preview]",
                        $"ProcessorStalePreviewRetained generation={_processorGenerationId} payload={DescribeSimulationData(_activePreviewData)}");
                }
                else
                {
                    Toolpaths.Core.GlobalDebugger.LogFlag(
                        "[simulator-preview]",
                        $"ProcessorImmediatePreviewSkipped generation={_processorGenerationId} mode={parsedProcessorMode} reason=background-preview-starts-immediately");
                }

                // Preview and Hybrid both begin with the lightweight preview worker. Hybrid's full
                // simulation is started later, from TryHandleHybridContinuation.
                var workKind = parsedProcessorMode == SimulationProcessorMode
                    ? FdmProcessorWorkerKind.FullSimulation
                    : FdmProcessorWorkerKind.LightweightPreview;

                if (parsedProcessorMode == HybridProcessorMode)
                {
                    _hybridStage = FdmHybridStage.PreviewMeshBuilding;
                }

                ConfigureNextWorker(workKind, _processorGenerationId, showViewportProgress: true);
                Toolpaths.Core.GlobalDebugger.Log(
                    $"[solver-debug] Processor forwarding current solve to async worker. " +
                    $"Component={hash} WasProcessing={IsProcessing} Mode={parsedProcessorMode} WorkKind={workKind} Generation={_processorGenerationId}");
                // Hands the solve to the async base with the worker configured just above.
                base.SolveInstance(DA);
            }
        }

        /// <summary>
        /// Only the publishing solve may reset the workers: a worker that finishes while the solve
        /// that started it is still running has already set _setData, and the base reset would
        /// drop its result before it is written.
        /// </summary>
        private bool _publishing;

        /// <summary>
        /// The flag is cleared on every call, so input passes skip the base reset and only the next
        /// publishing pass enables it again.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            if (_publishing) base.AfterSolveInstance();
            _publishing = false;
        }

        /// <summary>
        /// Reads the three data inputs by fixed index and unwraps machine and process data from any
        /// of the accepted goo types, giving null otherwise. The signature is computed from the raw
        /// goo rather than from the unwrapped values.
        /// </summary>
        private ProcessorInputSnapshot CaptureProcessorInputSnapshot(Grasshopper.Kernel.IGH_DataAccess da, int processorMode)
        {
            Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo> toolpathTree = new Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo>();
            da.GetDataTree(0, out toolpathTree);

            Grasshopper.Kernel.Types.IGH_Goo machineGoo = null;
            da.GetData(1, ref machineGoo);
            var machine = ExtractMachineData(machineGoo);

            Grasshopper.Kernel.Types.IGH_Goo processGoo = null;
            da.GetData(2, ref processGoo);
            var process = ExtractProcessData(processGoo);

            return new ProcessorInputSnapshot
            {
                ToolpathTree = toolpathTree,
                Machine = machine,
                Process = process,
                Signature = BuildProcessorInputSignature(da, processorMode, toolpathTree, machineGoo, processGoo)
            };
        }

        /// <summary>
        /// Hashes everything that should restart the work: the mode, the toolpath count, the
        /// identity of each toolpath item and its geometry, the identity of the machine and process
        /// values, the HF Time bits and the debug flag. Because the hashes are identity-based, a
        /// new object with equal content changes the signature, while edits made inside the same
        /// object do not.
        /// </summary>
        private ProcessorInputSignature BuildProcessorInputSignature(
            Grasshopper.Kernel.IGH_DataAccess da,
            int processorMode,
            Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo> toolpathTree,
            Grasshopper.Kernel.Types.IGH_Goo machineGoo,
            Grasshopper.Kernel.Types.IGH_Goo processGoo)
        {
            unchecked
            {
                // Two differently seeded accumulators are mixed independently, and equality later
                // requires both of them to match.
                ulong first = 1469598103934665603UL;
                ulong second = 1099511628211UL;

                MixSignature(ref first, ref second, processorMode);
                MixSignature(ref first, ref second, toolpathTree?.DataCount ?? 0);

                if (toolpathTree != null)
                {
                    foreach (var branch in toolpathTree.AllData(false))
                    {
                        if (branch is Toolpaths.Core.Goo.ToolpathGoo toolpathGoo)
                        {
                            // Tags 1 and 2 keep a toolpath item and a non-toolpath item with the
                            // same identity hash from mixing identically.
                            MixSignature(ref first, ref second, 1);
                            MixSignature(ref first, ref second, GetReferenceHash(toolpathGoo.Value));
                            MixSignature(ref first, ref second, GetReferenceHash(toolpathGoo.Value?.PathGeometry));
                        }
                        else
                        {
                            MixSignature(ref first, ref second, 2);
                            MixSignature(ref first, ref second, GetReferenceHash(branch?.GetType()));
                            MixSignature(ref first, ref second, GetReferenceHash(branch));
                        }
                    }
                }

                MixSignature(ref first, ref second, GetGooValueHash(machineGoo));
                MixSignature(ref first, ref second, GetGooValueHash(processGoo));

                // The double's raw bits are mixed as a low and a high 32-bit half. The default
                // -1.0, used when there is no HF Time input, still gives a fixed pair.
                long hfTimeBits = BitConverter.DoubleToInt64Bits(GetCurrentHfTime(da));
                MixSignature(ref first, ref second, (int)hfTimeBits);
                MixSignature(ref first, ref second, (int)(hfTimeBits >> 32));
                MixSignature(ref first, ref second, GetCurrentDebugOutputs(da) ? 1 : 0);

                return new ProcessorInputSignature(first, second, toolpathTree?.DataCount ?? 0, processorMode);
            }
        }

        /// <summary>
        /// The value is cast through uint, so -1 enters as 4294967295 rather than being
        /// sign-extended to 64 bits. The first lane XORs the value in and multiplies by a fixed
        /// constant. The second lane XORs in the sum of the value, a constant and two shifts of
        /// itself, then multiplies. All arithmetic wraps under unchecked.
        /// </summary>
        private static void MixSignature(ref ulong first, ref ulong second, int value)
        {
            unchecked
            {
                ulong unsignedValue = (uint)value;

                first ^= unsignedValue;
                first *= 1099511628211UL;

                second ^= unsignedValue + 0x9E3779B97F4A7C15UL + (second << 6) + (second >> 2);
                second *= 0xBF58476D1CE4E5B9UL;
            }
        }

        /// <summary>
        /// Unwraps the two typed goo classes and object wrappers, so the hash follows the identity
        /// of the wrapped value. Any other goo is hashed as itself, and null gives 0.
        /// </summary>
        private static int GetGooValueHash(Grasshopper.Kernel.Types.IGH_Goo goo)
        {
            if (goo is Toolpaths.Fdm.Goo.FdmMachineDataGoo machineGoo)
                return GetReferenceHash(machineGoo.Value);

            if (goo is Toolpaths.Fdm.Goo.FdmProcessDataGoo processGoo)
                return GetReferenceHash(processGoo.Value);

            if (goo is Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper)
                return GetReferenceHash(wrapper.Value);

            return GetReferenceHash(goo);
        }

        /// <summary>
        /// Identity hash from RuntimeHelpers, which ignores any overridden GetHashCode; null maps
        /// to 0.
        /// </summary>
        private static int GetReferenceHash(object value)
        {
            return value == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Bumps the id and resets all per-generation state. The retained preview becomes
        /// _activePreviewData, and it also fills the lightweight slot only if it is a lightweight
        /// simulation preview. For example, a retained immediate path preview stays visible but
        /// leaves the lightweight slot null. Errors and warnings get new lists, and the hybrid
        /// stage returns to None.
        /// </summary>
        private void BeginProcessorGeneration(
            ProcessorInputSignature inputSignature,
            int processorMode,
            Toolpaths.Fdm.Core.FdmSimulationData retainedPreview = null)
        {
            _processorGenerationId++;
            _activeInputSignature = inputSignature;
            _hasActiveInputSignature = true;
            _activeInputMode = processorMode;
            _activeImmediatePreviewData = null;
            _activeLightweightPreviewData = retainedPreview != null && retainedPreview.IsLightweightSimulationPreview ? retainedPreview : null;
            _activeFullSimulationData = null;
            _activePreviewData = retainedPreview;
            _activeErrors = new List<string>();
            _activeWarnings = new List<string>();
            _hybridStage = FdmHybridStage.None;
            ShouldShowViewportProgress = true;
            Toolpaths.Core.GlobalDebugger.LogUnlimited(
                $"[simulator-preview] Processor generation started generation={_processorGenerationId} mode={processorMode}");
            Toolpaths.Core.GlobalDebugger.LogFlag(
                "[simulator-preview]",
                $"HybridProcessorGeneration generation={_processorGenerationId} mode={processorMode} stage={_hybridStage} inputHash={inputSignature}");
        }

        /// <summary>
        /// Does nothing when either argument is null, which leaves output 0 unset.
        /// </summary>
        private static void SetPreviewOutput(Grasshopper.Kernel.IGH_DataAccess dataAccess, Toolpaths.Fdm.Core.FdmSimulationData preview)
        {
            if (dataAccess == null || preview == null) return;
            dataAccess.SetData(0, new Toolpaths.Fdm.Goo.FdmSimulationDataGoo(preview));
        }

        /// <summary>
        /// Handles a Hybrid solve whose inputs match the current generation, returning true in the
        /// three stages listed. While the preview builds, it only re-outputs the preview. After a
        /// preview has been accepted (FullSimulationPending), it configures the full-simulation
        /// worker for the same generation, moves to FullSimulationBuilding and calls the base.
        /// While that worker runs, it re-outputs the preview with the progress overlay suppressed.
        /// </summary>
        private bool TryHandleHybridContinuation(Grasshopper.Kernel.IGH_DataAccess da, ProcessorInputSnapshot snapshot, int componentHash)
        {
            switch (_hybridStage)
            {
                case FdmHybridStage.PreviewMeshBuilding:
                    OutputActivePreviewPayload(da, suppressProgressOverlay: false);
                    Toolpaths.Core.GlobalDebugger.LogUnlimited(
                        $"[simulator-preview] Hybrid continuation ignored duplicate preview solve. Component={componentHash} generation={_processorGenerationId}");
                    return true;

                case FdmHybridStage.FullSimulationPending:
                    OutputActivePreviewPayload(da, suppressProgressOverlay: true);
                    ConfigureNextWorker(
                        FdmProcessorWorkerKind.FullSimulation,
                        _processorGenerationId,
                        showViewportProgress: false);
                    _hybridStage = FdmHybridStage.FullSimulationBuilding;
                    ShouldShowViewportProgress = false;
                    Toolpaths.Core.GlobalDebugger.LogUnlimited(
                        $"[simulator-preview] Hybrid starting silent full simulation. Component={componentHash} generation={_processorGenerationId} preview={DescribeActivePreviewForDebug()} toolpaths={snapshot?.ToolpathCount ?? 0}");
                    // Calling the base after ConfigureNextWorker starts the full-simulation
                    // worker. The stage was set first, so IsProcessorWorkerResultCurrent will
                    // accept that worker's result.
                    base.SolveInstance(da);
                    return true;

                case FdmHybridStage.FullSimulationBuilding:
                    OutputActivePreviewPayload(da, suppressProgressOverlay: true);
                    Toolpaths.Core.GlobalDebugger.LogUnlimited(
                        $"[simulator-preview] Hybrid full simulation already building. Component={componentHash} generation={_processorGenerationId}");
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a fast line preview straight from each toolpath's cached polyline, without
        /// simulating. Each consecutive vertex pair becomes a line; invalid lines are dropped, and
        /// the endpoints of the rest grow a bounding box. If the machine yields a centering
        /// transform, the lines and box are moved by it. The result is wrapped as an
        /// ImmediatePathPreview payload, stored as the active preview and written to output 0. When
        /// no lines result, the active preview is cleared.
        /// </summary>
        private bool EmitImmediatePreview(Grasshopper.Kernel.IGH_DataAccess da, ProcessorInputSnapshot snapshot, int componentHash, int processorMode)
        {
            var emitted = false;
            var totalStopwatch = System.Diagnostics.Stopwatch.StartNew();
            long lineExtractionMs = 0;
            long boundsTransformMs = 0;
            var toolpathCount = snapshot?.ToolpathCount ?? 0;

            // An empty or missing tree skips straight to the not-emitted path below.
            if (snapshot?.ToolpathTree != null && snapshot.ToolpathTree.DataCount > 0)
            {
                Toolpaths.Core.GlobalDebugger.Log($"[async-solver] Preview: Component={componentHash} SolveInstance start Iteration={da.Iteration} ToolpathCount={snapshot.ToolpathTree.DataCount}");

                var lineExtractionStopwatch = System.Diagnostics.Stopwatch.StartNew();
                var previewLines = new List<Rhino.Geometry.Line>(Math.Max(4, toolpathCount));
                var boundsAccumulator = Rhino.Geometry.BoundingBox.Unset;
                foreach (var branch in snapshot.ToolpathTree.AllData(true))
                {
                    // Non-toolpath goo, null values and polylines with fewer than two points add
                    // nothing. A polyline of n points yields up to n - 1 lines.
                    if (!(branch is Toolpaths.Core.Goo.ToolpathGoo toolpathGoo) || toolpathGoo.Value == null) continue;
                    var polyline = toolpathGoo.Value.GetCachedPolyline();
                    if (polyline == null || polyline.Count <= 1) continue;
                    for (var i = 0; i < polyline.Count - 1; i++)
                    {
                        var line = new Rhino.Geometry.Line(polyline[i], polyline[i + 1]);
                        if (!line.IsValid)
                            continue;

                        previewLines.Add(line);
                        // BoundingBox.Unset is invalid, so the first kept line creates the box
                        // from its two ends, and later lines are unioned into it.
                        if (boundsAccumulator.IsValid)
                        {
                            boundsAccumulator.Union(line.From);
                            boundsAccumulator.Union(line.To);
                        }
                        else
                        {
                            boundsAccumulator = new Rhino.Geometry.BoundingBox(line.From, line.To);
                        }
                    }
                }
                lineExtractionStopwatch.Stop();
                lineExtractionMs = lineExtractionStopwatch.ElapsedMilliseconds;

                if (previewLines.Count > 0)
                {
                    Toolpaths.Core.GlobalDebugger.Log($"[async-solver] Preview: Component={componentHash} MachineValueNull={snapshot.Machine == null} ProcessValueNull={snapshot.Process == null}");
                    var boundsStopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // When no transform is returned, the lines and bounds keep their original
                    // coordinates.
                    if (Toolpaths.Fdm.Core.FdmMachineBounds.TryGetCenteringTransform(snapshot.Machine, boundsAccumulator, out Rhino.Geometry.Transform centeringTransform))
                    {
                        for (var i = 0; i < previewLines.Count; i++)
                        {
                            var line = previewLines[i];
                            previewLines[i] = new Rhino.Geometry.Line(centeringTransform * line.From, centeringTransform * line.To);
                        }

                        boundsAccumulator = centeringTransform.TransformBoundingBox(boundsAccumulator);
                        Toolpaths.Core.GlobalDebugger.Log($"[async-solver] Preview: Applied CenterPrintXY transform. Component={componentHash} BoundsValid={boundsAccumulator.IsValid}");
                    }
                    boundsStopwatch.Stop();
                    boundsTransformMs = boundsStopwatch.ElapsedMilliseconds;

                    var previewLineArray = previewLines.ToArray();
                    var previewSnapshot = new Toolpaths.Fdm.Core.FdmPreviewLineSnapshot(new[]
                    {
                        new Toolpaths.Fdm.Core.FdmPreviewLineBatch(previewLineArray)
                    }, boundsAccumulator);
                    var data = new Toolpaths.Fdm.Core.FdmSimulationData(null, snapshot.Machine, snapshot.Process, boundsAccumulator, false, false, false, false, false, false)
                    {
                        PayloadKind = Toolpaths.Fdm.Core.FdmSimulationPayloadKind.ImmediatePathPreview,
                        ImmediatePathPreviewLines = previewSnapshot,
                        PreserveExistingMeshDuringImmediatePreview = processorMode == SimulationProcessorMode,
                        ProcessorGenerationId = _processorGenerationId,
                        SourceProcessorMode = processorMode
                    };
                    // Both fields point to the same payload, so OutputActivePreviewPayload and the
                    // fallbacks see it.
                    _activeImmediatePreviewData = data;
                    _activePreviewData = data;

                    da.SetData(0, new Toolpaths.Fdm.Goo.FdmSimulationDataGoo(data));
                    emitted = true;
                    Toolpaths.Core.GlobalDebugger.Log($"[solver-debug] Processor emitted fresh preview. Component={componentHash} PreviewLines={previewLineArray.Length} WasProcessing={IsProcessing}");

                    totalStopwatch.Stop();
                    Toolpaths.Core.GlobalDebugger.LogUnlimited(
                        "[simulator-preview] ProcessorImmediatePreviewBench " +
                        $"totalMs={totalStopwatch.ElapsedMilliseconds} " +
                        $"treeFetchMs=0 " +
                        $"lineExtractionMs={lineExtractionMs} " +
                        $"dataFetchMs=0 " +
                        $"boundsTransformMs={boundsTransformMs} " +
                        $"inputGoo={toolpathCount} " +
                        $"previewLines={previewLineArray.Length} " +
                        $"batches={previewSnapshot.Batches.Count} " +
                        $"mode={processorMode} " +
                        $"preserveMesh={data.PreserveExistingMeshDuringImmediatePreview} " +
                        $"boundsValid={boundsAccumulator.IsValid}");
                }
            }

            if (!emitted)
            {
                // Clearing here means a Simulation generation with no drawable lines has nothing
                // to re-output until the worker publishes.
                _activePreviewData = null;
                totalStopwatch.Stop();
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] ProcessorImmediatePreviewBench " +
                    $"totalMs={totalStopwatch.ElapsedMilliseconds} " +
                    $"treeFetchMs=0 " +
                    $"lineExtractionMs={lineExtractionMs} " +
                    $"dataFetchMs=0 " +
                    $"boundsTransformMs={boundsTransformMs} " +
                    $"inputGoo={toolpathCount} " +
                    $"previewLines=0 " +
                    $"mode={processorMode} " +
                    $"emitted=false");
                Toolpaths.Core.GlobalDebugger.Log($"[solver-debug] Processor found no preview to emit. Component={componentHash}");
            }

            return emitted;
        }

        /// <summary>
        /// Recreates the worker if BaseWorker is not an FdmProcessorWorker, then sets its work kind
        /// and generation id. SolveInstance and TryHandleHybridContinuation call this just before
        /// the base solve, so the launched worker carries these values.
        /// </summary>
        private void ConfigureNextWorker(
            FdmProcessorWorkerKind workKind,
            int generationId,
            bool showViewportProgress)
        {
            if (!(BaseWorker is FdmProcessorWorker processorWorker))
            {
                processorWorker = new FdmProcessorWorker(this);
                BaseWorker = processorWorker;
            }

            processorWorker.ConfigureRequest(workKind, generationId);
            ShouldShowViewportProgress = showViewportProgress;
            Toolpaths.Core.GlobalDebugger.LogFlag(
                "[simulator-preview]",
                $"ProcessorWorkerConfigured generation={generationId} workKind={workKind} showViewportProgress={showViewportProgress} stage={_hybridStage}");
        }

        /// <summary>
        /// Writes the best preview available, preferring active, then lightweight, then immediate,
        /// after setting the overlay flag on that shared object. Errors and warnings are written
        /// either way, as empty lists when null. The return value tells whether a preview was
        /// found.
        /// </summary>
        private bool OutputActivePreviewPayload(Grasshopper.Kernel.IGH_DataAccess da, bool suppressProgressOverlay)
        {
            var preview = _activePreviewData ?? _activeLightweightPreviewData ?? _activeImmediatePreviewData;
            if (preview != null)
            {
                preview.SuppressVisualizerProgressOverlay = suppressProgressOverlay;
                da.SetData(0, new Toolpaths.Fdm.Goo.FdmSimulationDataGoo(preview));
                Toolpaths.Core.GlobalDebugger.LogFlag(
                    "[simulator-preview]",
                    $"ProcessorOutputActivePreview generation={_processorGenerationId} suppressOverlay={suppressProgressOverlay} payload={DescribeSimulationData(preview)} stage={_hybridStage}");
            }

            da.SetDataList(1, _activeErrors ?? new List<string>());
            da.SetDataList(2, _activeWarnings ?? new List<string>());
            return preview != null;
        }

        /// <summary>
        /// Looks up the debug toggle by name, because it exists only when the debugger was enabled
        /// at registration. Without it the result is false.
        /// </summary>
        private bool GetCurrentDebugOutputs(Grasshopper.Kernel.IGH_DataAccess da)
        {
            var debugOutputs = false;
            var debugOutputsIndex = Params?.Input?.FindIndex(param =>
                string.Equals(param?.Name, "Debug Outputs", StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (debugOutputsIndex >= 0)
            {
                da.GetData(debugOutputsIndex, ref debugOutputs);
            }

            return debugOutputs;
        }

        /// <summary>
        /// Returns the Hybrid default when the mode input has no wired source, without reading its
        /// persistent value. A wired value goes through the switch: 0, 1 and 2 pass through, and
        /// anything else, such as 7 or -1, becomes Preview.
        /// </summary>
        private int ReadProcessorMode(Grasshopper.Kernel.IGH_DataAccess da)
        {
            int processorMode = DefaultProcessorMode;
            var modeParam = Params.Input.FirstOrDefault(p => p.Name == "Processor Mode");
            if (modeParam != null)
            {
                if (modeParam.SourceCount == 0)
                {
                    Toolpaths.Core.GlobalDebugger.LogFlag(
                        "[simulator-preview]",
                        $"ProcessorModeInputDisconnected usingDefault={DefaultProcessorMode}");
                    return DefaultProcessorMode;
                }

                da.GetData("Processor Mode", ref processorMode);
            }

            return processorMode switch
            {
                SimulationProcessorMode => SimulationProcessorMode,
                PreviewProcessorMode => PreviewProcessorMode,
                HybridProcessorMode => HybridProcessorMode,
                _ => InvalidProcessorModeFallback
            };
        }

        /// <summary>
        /// Ensures the mode input exists, then works on the UI thread. It either creates and wires
        /// a value list when the input has no source, or rebuilds the items of every value list
        /// already wired to it. Other kinds of source are left alone.
        /// </summary>
        public override void AddedToDocument(Grasshopper.Kernel.GH_Document document)
        {
            base.AddedToDocument(document);
            EnsureProcessorModeInput();

            Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                var modeParam = Params.Input.FirstOrDefault(p => p.Name == "Processor Mode");
                if (modeParam == null)
                    return;

                if (modeParam.SourceCount == 0)
                {
                    CreateAndConnectModeValueList(modeParam);
                }
                else
                {
                    foreach (var valueList in modeParam.Sources.OfType<Grasshopper.Kernel.Special.GH_ValueList>())
                    {
                        SynchronizeModeValueList(valueList);
                    }
                }
            }));
        }

        protected override System.Drawing.Bitmap Icon =>
            global::Toolpaths.Fdm.Properties.Resources.FDM_Processor_icon;

        public override Guid ComponentGuid =>
            new Guid("3f8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e2f");

        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.secondary;
        /// <summary>
        /// Places a new value list to the left of the component, aligned with the mode input's row.
        /// For input index 3 and a pivot Y of 100, y = 100 + 3 * 22 + 11 = 177. The x position is
        /// the pivot X minus the list's own width minus 50.
        /// </summary>
        private void CreateAndConnectModeValueList(Grasshopper.Kernel.IGH_Param param)
        {
            var valueList = new Grasshopper.Kernel.Special.GH_ValueList();
            valueList.CreateAttributes();
            valueList.Name = "Processor Mode";
            valueList.NickName = "Mode";
            valueList.Description = "Selector for FDM processor mode.";

            var pivot = Attributes.Pivot;
            var index = Params.Input.IndexOf(param);
            var y = pivot.Y + index * 22 + 11;
            var x = pivot.X - valueList.Attributes.Bounds.Width - 50;
            valueList.Attributes.Pivot = new System.Drawing.PointF(x, y);

            var valueItems = CreateModeValueListItems();
            valueList.ListItems.Clear();
            foreach (var valueItem in valueItems)
            {
                valueList.ListItems.Add(valueItem);
            }

            // Matching by expression text finds the default ("2") whatever the item order.
            var defaultItem = valueItems.FirstOrDefault(item => string.Equals(item.Expression, DefaultProcessorMode.ToString(), StringComparison.Ordinal));
            if (defaultItem != null)
            {
                valueList.SelectedItems.Clear();
                valueList.SelectedItems.Add(defaultItem);
            }
            string debugFlag = "[simulator-preview]";
            Toolpaths.Core.GlobalDebugger.LogFlag(
                debugFlag,
                $"ProcessorModeValueListCreated defaultMode={DefaultProcessorMode} firstExpression={valueItems.FirstOrDefault()?.Expression ?? "<null>"}");

            // The list is added to the active canvas document, laid out, and then wired as a
            // source of the mode input; the canvas is redrawn last.
            Grasshopper.Instances.ActiveCanvas.Document.AddObject(valueList, false, int.MaxValue);
            valueList.Attributes.ExpireLayout();
            valueList.Attributes.PerformLayout();
            param.AddSource(valueList);

            Grasshopper.Instances.ActiveCanvas.Invalidate(true);
        }

        /// <summary>
        /// Replaces the items with the current set while keeping the user's choice. It takes the
        /// first selected item whose expression parses to 0, 1 or 2, rebuilds the items, and
        /// reselects that mode. If nothing valid was selected, for example an item with expression
        /// "7", the default 2 is chosen. The list's solution is then expired without an immediate
        /// recompute.
        /// </summary>
        private static void SynchronizeModeValueList(Grasshopper.Kernel.Special.GH_ValueList valueList)
        {
            if (valueList == null)
                return;

            var selectedMode = valueList.SelectedItems
                .Select(item => int.TryParse(item.Expression, out var mode) ? (int?)mode : null)
                .FirstOrDefault(value => value.HasValue
                    && (value.Value == SimulationProcessorMode
                        || value.Value == PreviewProcessorMode
                        || value.Value == HybridProcessorMode));

            var valueItems = CreateModeValueListItems();
            valueList.ListItems.Clear();
            foreach (var valueItem in valueItems)
            {
                valueList.ListItems.Add(valueItem);
            }

            var modeToSelect = selectedMode ?? DefaultProcessorMode;
            var selectedItem = valueItems.FirstOrDefault(item => int.TryParse(item.Expression, out var mode) && mode == modeToSelect);
            if (selectedItem != null)
            {
                // SelectItem takes a position in the new list, not a mode number; mode 2 sits at
                // position 0.
                valueList.SelectItem(valueItems.IndexOf(selectedItem));
            }

            valueList.Attributes?.ExpireLayout();
            valueList.ExpireSolution(false);

            string debugFlag = "[simulator-preview]";
            Toolpaths.Core.GlobalDebugger.LogFlag(
                debugFlag,
                $"ProcessorModeValueListSynchronized selectedMode={modeToSelect} firstExpression={valueItems.FirstOrDefault()?.Expression ?? "<null>"}");
        }

        /// <summary>
        /// The order fixes the positions as Hybrid 0, Preview 1, Simulation 2, so a position is not
        /// the mode number, and lookups go by expression.
        /// </summary>
        private static System.Collections.Generic.List<Grasshopper.Kernel.Special.GH_ValueListItem> CreateModeValueListItems()
        {
            return new System.Collections.Generic.List<Grasshopper.Kernel.Special.GH_ValueListItem>
            {
                new Grasshopper.Kernel.Special.GH_ValueListItem("Hybrid", HybridProcessorMode.ToString()),
                new Grasshopper.Kernel.Special.GH_ValueListItem("Preview", PreviewProcessorMode.ToString()),
                new Grasshopper.Kernel.Special.GH_ValueListItem("Simulation", SimulationProcessorMode.ToString())
            };
        }

        /// <summary>
        /// Adds the mode input when no input carries its name. The new input is an optional integer
        /// item with persistent value 2, inserted at index 3, or at the end when fewer inputs exist
        /// (with 2 inputs it lands at index 2). OnParametersChanged then lets the component pick up
        /// the new parameter.
        /// </summary>
        private void EnsureProcessorModeInput()
        {
            // If already present, nothing to do
            if (Params.Input.Any(p => p.Name == "Processor Mode"))
                return;

            // Enforce deterministic input contract for this component.
            var modeParam = new Grasshopper.Kernel.Parameters.Param_Integer
            {
                Name = "Processor Mode",
                NickName = "Mode",
                Description = "Processor mode: 0=Simulation, 1=Preview, 2=Hybrid.",
                Optional = true,
                Access = Grasshopper.Kernel.GH_ParamAccess.item
            };
            modeParam.SetPersistentData(HybridProcessorMode);

            int insertIndex = Math.Min(3, Params.Input.Count);

            Params.RegisterInputParam(modeParam, insertIndex);
            Params.OnParametersChanged();
        }

        /// <summary>
        /// Returns the cached program when the new request matches the cache in four ways. The
        /// toolpath list must hold the same ToolpathData objects in the same order. Settings built
        /// from the colour-normalised machine and the process must Equal the cached ones, and HF
        /// Time must be within 1e-9. The program instance is shared with the cache; the simulation
        /// data is built fresh with the caller's machine and process, and every list is a new copy.
        /// Any exception gives false.
        /// </summary>
        internal bool TryReuseAppearanceOnlyBuild(
            List<Toolpaths.Core.Goo.ToolpathGoo> toolpaths,
            Toolpaths.Core.FdmMachineData machine,
            Toolpaths.Core.FdmProcessData process,
            double hfTime,
            out Toolpaths.Core.Program program,
            out Toolpaths.Fdm.Core.FdmSimulationData simData,
            out List<string> preErrors,
            out List<Rhino.Geometry.Point3d> hfPoints,
            out List<Rhino.Geometry.Point3d> samplePoints,
            out List<double> sampleHeights,
            out List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)> tripleProbePoints)
        {
            // Outputs are nulled first, so every false return leaves them cleared.
            program = null;
            simData = null;
            preErrors = null;
            hfPoints = null;
            samplePoints = null;
            sampleHeights = null;
            tripleProbePoints = null;

            try
            {
                lock (_buildCacheLock)
                {
                    if (_buildCache == null || _buildCache.Program == null)
                    {
                        return false;
                    }

                    var normalizedMachine = NormalizeMachineForGeometryComparison(machine);
                    var geometrySettings = new Toolpaths.Core.FdmSettingsData(normalizedMachine, process);
                    if (!HasMatchingToolpaths(toolpaths, _buildCache.ToolpathReferences))
                    {
                        return false;
                    }

                    if (_buildCache.GeometrySettings == null || !_buildCache.GeometrySettings.Equals(geometrySettings))
                    {
                        return false;
                    }

                    if (Math.Abs(_buildCache.HfTime - hfTime) > 1e-9)
                    {
                        return false;
                    }

                    program = _buildCache.Program;
                    simData = new Toolpaths.Fdm.Core.FdmSimulationData(
                        program,
                        machine,
                        process,
                        _buildCache.ToolpathsBounds,
                        _buildCache.ExceedMinX,
                        _buildCache.ExceedMaxX,
                        _buildCache.ExceedMinY,
                        _buildCache.ExceedMaxY,
                        _buildCache.ExceedMinZ,
                        _buildCache.ExceedMaxZ);
                    // The simulation data and the hfPoints output get separate copies, so changing
                    // one reaches neither the other nor the cache.
                    simData.HeightfieldPoints = ClonePointList(_buildCache.HeightfieldPoints);

                    preErrors = CloneStringList(_buildCache.PreErrors);
                    hfPoints = ClonePointList(_buildCache.HeightfieldPoints);
                    samplePoints = ClonePointList(_buildCache.SamplePoints);
                    sampleHeights = CloneDoubleList(_buildCache.SampleHeights);
                    tripleProbePoints = CloneTripleProbeList(_buildCache.TripleProbePoints);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Toolpaths.Core.GlobalDebugger.Log($"[async-solver] Worker: Appearance-only cache reuse failed, falling back to full build. {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Builds the entry outside the lock and swaps it in under the lock, so readers see either
        /// the whole old entry or the whole new one. Null goo keeps a null slot, so positions still
        /// line up in HasMatchingToolpaths. A null program returns early and keeps the previous
        /// cache. Settings are stored colour-normalised to match the reuse check.
        /// </summary>
        internal void UpdateBuildCache(
            List<Toolpaths.Core.Goo.ToolpathGoo> toolpaths,
            Toolpaths.Core.FdmMachineData machine,
            Toolpaths.Core.FdmProcessData process,
            double hfTime,
            Toolpaths.Core.Program program,
            Rhino.Geometry.BoundingBox toolpathsBounds,
            bool exceedMinX,
            bool exceedMaxX,
            bool exceedMinY,
            bool exceedMaxY,
            bool exceedMinZ,
            bool exceedMaxZ,
            List<string> preErrors,
            List<Rhino.Geometry.Point3d> heightfieldPoints,
            List<Rhino.Geometry.Point3d> samplePoints,
            List<double> sampleHeights,
            List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)> tripleProbePoints)
        {
            if (program == null)
                return;

            var cache = new BuildCacheEntry
            {
                ToolpathReferences = toolpaths?.Select(t => t?.Value).ToList() ?? new List<Toolpaths.Core.Goo.ToolpathData>(),
                GeometrySettings = new Toolpaths.Core.FdmSettingsData(NormalizeMachineForGeometryComparison(machine), process),
                HfTime = hfTime,
                Program = program,
                ToolpathsBounds = toolpathsBounds,
                ExceedMinX = exceedMinX,
                ExceedMaxX = exceedMaxX,
                ExceedMinY = exceedMinY,
                ExceedMaxY = exceedMaxY,
                ExceedMinZ = exceedMinZ,
                ExceedMaxZ = exceedMaxZ,
                PreErrors = CloneStringList(preErrors),
                HeightfieldPoints = ClonePointList(heightfieldPoints),
                SamplePoints = ClonePointList(samplePoints),
                SampleHeights = CloneDoubleList(sampleHeights),
                TripleProbePoints = CloneTripleProbeList(tripleProbePoints)
            };

            lock (_buildCacheLock)
            {
                _buildCache = cache;
            }
        }

        /// <summary>
        /// A result is current only if its mode and generation match the component's current ones.
        /// Preview mode additionally refuses a full-simulation payload. In Hybrid, the worker kind
        /// must fit the stage: a lightweight result is accepted only during PreviewMeshBuilding and
        /// a full result only during FullSimulationBuilding. For example, a lightweight result
        /// arriving after the stage moved to FullSimulationPending is rejected.
        /// </summary>
        internal bool IsProcessorWorkerResultCurrent(
            int workerMode,
            int workerGenerationId,
            FdmProcessorWorkerKind workKind,
            Toolpaths.Fdm.Core.FdmSimulationData resultPayload)
        {
            if (workerMode != CurrentProcessorMode)
                return false;

            if (workerGenerationId != _processorGenerationId)
                return false;

            if (CurrentProcessorMode == PreviewProcessorMode
                && resultPayload != null
                && resultPayload.IsFullSimulation)
            {
                return false;
            }

            if (CurrentProcessorMode == HybridProcessorMode)
            {
                if (workKind == FdmProcessorWorkerKind.LightweightPreview)
                {
                    return _hybridStage == FdmHybridStage.PreviewMeshBuilding;
                }

                if (workKind == FdmProcessorWorkerKind.FullSimulation)
                {
                    return _hybridStage == FdmHybridStage.FullSimulationBuilding;
                }
            }

            return true;
        }

        /// <summary>
        /// Keeps the outputs usable after a result was refused. Preview and Hybrid re-output the
        /// active preview, and Hybrid falls back to the lightweight preview when there is no active
        /// one. Simulation writes no payload. Errors come from the caller and warnings are emptied.
        /// Preview mode then schedules a rebuild, so the current inputs get processed again.
        /// </summary>
        internal void WriteCurrentPayloadAfterRejectedWorkerResult(
            Grasshopper.Kernel.IGH_DataAccess da,
            List<string> preErrors)
        {
            var wroteOutput = false;
            if ((CurrentProcessorMode == PreviewProcessorMode || CurrentProcessorMode == HybridProcessorMode) &&
                ActivePreviewData != null)
            {
                da.SetData(0, new Toolpaths.Fdm.Goo.FdmSimulationDataGoo(ActivePreviewData));
                wroteOutput = true;
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] ProcessorWorkerSetData wrote active preview after stale discard " +
                    $"activePreview={DescribeSimulationData(ActivePreviewData)}");
            }
            else if (CurrentProcessorMode == HybridProcessorMode && _activeLightweightPreviewData != null)
            {
                da.SetData(0, new Toolpaths.Fdm.Goo.FdmSimulationDataGoo(_activeLightweightPreviewData));
                wroteOutput = true;
            }

            da.SetDataList(1, preErrors ?? new List<string>());
            da.SetDataList(2, new List<string>());
            if (!wroteOutput)
            {
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] Stale worker had no active preview payload to re-output.");
            }

            if (CurrentProcessorMode == PreviewProcessorMode)
            {
                ScheduleRebuildAfterStaleWorkerResult();
            }
        }

        /// <summary>
        /// True for a Hybrid full-simulation result of the current generation, so the silent second
        /// pass shows no progress overlay.
        /// </summary>
        internal bool ShouldSuppressVisualizerProgressOverlayForResult(
            int workerGenerationId,
            FdmProcessorWorkerKind workKind,
            Toolpaths.Fdm.Core.FdmSimulationData resultPayload)
        {
            return CurrentProcessorMode == HybridProcessorMode
                && workerGenerationId == _processorGenerationId
                && workKind == FdmProcessorWorkerKind.FullSimulation;
        }

        /// <summary>
        /// For the current Hybrid generation, checks whether a worker's payload is the wrong kind
        /// for its job: a lightweight job not returning a lightweight preview, or a full job not
        /// returning a full simulation, with null counting as wrong. If so, it hands back the best
        /// stored preview, updated in place: overlay suppressed for full jobs and stamped with the
        /// current generation and mode.
        /// </summary>
        internal bool TryGetHybridFallbackPayloadForResult(
            int workerGenerationId,
            FdmProcessorWorkerKind workKind,
            Toolpaths.Fdm.Core.FdmSimulationData resultPayload,
            out Toolpaths.Fdm.Core.FdmSimulationData fallbackPayload)
        {
            fallbackPayload = null;

            if (CurrentProcessorMode != HybridProcessorMode || workerGenerationId != _processorGenerationId)
            {
                return false;
            }

            var needsFallback =
                (workKind == FdmProcessorWorkerKind.LightweightPreview && resultPayload?.IsLightweightSimulationPreview != true) ||
                (workKind == FdmProcessorWorkerKind.FullSimulation && resultPayload?.IsFullSimulation != true);
            if (!needsFallback)
            {
                return false;
            }

            fallbackPayload = _activePreviewData ?? _activeLightweightPreviewData ?? _activeImmediatePreviewData;
            if (fallbackPayload != null)
            {
                fallbackPayload.SuppressVisualizerProgressOverlay = workKind == FdmProcessorWorkerKind.FullSimulation;
                fallbackPayload.ProcessorGenerationId = _processorGenerationId;
                fallbackPayload.SourceProcessorMode = CurrentProcessorMode;
            }

            return fallbackPayload != null;
        }

        /// <summary>
        /// Updates the stored state after an accepted result and ignores calls from another mode or
        /// generation. Errors and warnings are copied. A Hybrid preview result stores the
        /// lightweight preview (or keeps the earlier one), suppresses its overlay, moves to
        /// FullSimulationPending and schedules the re-solve that starts the full worker. A Hybrid
        /// full result ends in Complete or Failed. Preview and Simulation store the output payload
        /// in the matching slot.
        /// </summary>
        internal void NotifyProcessorWorkerResultAccepted(
            int workerMode,
            int workerGenerationId,
            FdmProcessorWorkerKind workKind,
            Toolpaths.Fdm.Core.FdmSimulationData actualResult,
            Toolpaths.Fdm.Core.FdmSimulationData outputResult,
            List<string> errors,
            List<string> warnings)
        {
            if (workerMode != CurrentProcessorMode || workerGenerationId != _processorGenerationId)
                return;

            _activeErrors = CloneStringList(errors);
            _activeWarnings = CloneStringList(warnings);

            if (CurrentProcessorMode == HybridProcessorMode)
            {
                if (workKind == FdmProcessorWorkerKind.LightweightPreview)
                {
                    if (actualResult != null && actualResult.IsLightweightSimulationPreview)
                    {
                        _activeLightweightPreviewData = actualResult;
                        _activePreviewData = actualResult;
                        _activeImmediatePreviewData = null;
                    }
                    else
                    {
                        // With no lightweight result the stage still advances below, so the full
                        // simulation is scheduled regardless.
                        _activePreviewData = _activePreviewData ?? _activeImmediatePreviewData;
                    }

                    if (_activePreviewData != null)
                    {
                        _activePreviewData.SuppressVisualizerProgressOverlay = true;
                    }

                    _hybridStage = FdmHybridStage.FullSimulationPending;
                    ShouldShowViewportProgress = false;
                    Toolpaths.Core.GlobalDebugger.LogFlag(
                        "[simulator-preview]",
                        $"HybridProcessorStage generation={workerGenerationId} acceptedWorkKind={workKind} nextStage={_hybridStage} activePreview={DescribeActivePreviewForDebug()} errors={_activeErrors.Count} warnings={_activeWarnings.Count}");
                    // The full simulation starts from a new solve rather than from this callback,
                    // and the scheduled callback re-checks the generation and stage first.
                    ScheduleHybridFullSimulationAfterPreview();
                    return;
                }

                if (workKind == FdmProcessorWorkerKind.FullSimulation)
                {
                    if (actualResult != null && actualResult.IsFullSimulation)
                    {
                        _activeFullSimulationData = actualResult;
                        // Previews are dropped once the full result exists, so re-outputs and
                        // fallbacks no longer find them.
                        _activePreviewData = null;
                        _activeImmediatePreviewData = null;
                        _activeLightweightPreviewData = null;
                        _hybridStage = FdmHybridStage.Complete;
                    }
                    else
                    {
                        // A non-full result still ends the Hybrid run, and the stored previews
                        // stay available for re-output.
                        _hybridStage = FdmHybridStage.Failed;
                    }

                    ShouldShowViewportProgress = true;
                    Toolpaths.Core.GlobalDebugger.LogFlag(
                        "[simulator-preview]",
                        $"HybridProcessorStage generation={workerGenerationId} acceptedWorkKind={workKind} nextStage={_hybridStage} fullPayload={DescribeSimulationData(actualResult)} outputPayload={DescribeSimulationData(outputResult)} errors={_activeErrors.Count} warnings={_activeWarnings.Count}");
                    return;
                }
            }

            // Outside Hybrid, the stored payload is outputResult. In Preview mode a preview output
            // becomes active, and a lightweight one also replaces the immediate preview.
            if (CurrentProcessorMode == PreviewProcessorMode
                && outputResult != null
                && outputResult.IsPreview)
            {
                _activePreviewData = outputResult;
                if (outputResult.IsLightweightSimulationPreview)
                {
                    _activeImmediatePreviewData = null;
                    _activeLightweightPreviewData = outputResult;
                }
            }
            else if (CurrentProcessorMode == SimulationProcessorMode
                && outputResult != null
                && outputResult.IsFullSimulation)
            {
                _activeFullSimulationData = outputResult;
                _activePreviewData = null;
                _activeImmediatePreviewData = null;
                _activeLightweightPreviewData = null;
            }

            ShouldShowViewportProgress = true;
        }

        /// <summary>
        /// Asks the document for a solution 1 ms later and expires this component in the callback.
        /// That causes the identical-input solve which TryHandleHybridContinuation turns into the
        /// full simulation. The generation is captured now, and the callback does nothing if by
        /// then the mode changed, a newer generation began, or the stage moved on.
        /// </summary>
        private void ScheduleHybridFullSimulationAfterPreview()
        {
            var document = OnPingDocument();
            if (document == null)
            {
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] Processor could not schedule hybrid full simulation: document is null.");
                return;
            }

            int scheduledGeneration = _processorGenerationId;
            document.ScheduleSolution(1, _ =>
            {
                if (CurrentProcessorMode != HybridProcessorMode
                    || scheduledGeneration != _processorGenerationId
                    || _hybridStage != FdmHybridStage.FullSimulationPending)
                {
                    Toolpaths.Core.GlobalDebugger.LogUnlimited(
                        "[simulator-preview] Processor skipped stale hybrid full simulation schedule. " +
                        $"scheduledGeneration={scheduledGeneration} currentGeneration={_processorGenerationId} " +
                        $"mode={CurrentProcessorMode} stage={_hybridStage}");
                    return;
                }

                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    $"[simulator-preview] Processor scheduled hybrid full simulation. generation={scheduledGeneration}");
                ExpireSolution(true);
            });
        }

        /// <summary>
        /// Uses the same 1 ms schedule with no staleness check: when a document exists, the
        /// callback expires the component, so Preview re-solves with whatever inputs are current.
        /// </summary>
        internal void ScheduleRebuildAfterStaleWorkerResult()
        {
            var document = OnPingDocument();
            if (document == null)
            {
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] Processor could not schedule rebuild after stale worker result: document is null.");
                return;
            }

            document.ScheduleSolution(1, _ =>
            {
                Toolpaths.Core.GlobalDebugger.LogUnlimited(
                    "[simulator-preview] Processor scheduled rebuild after stale worker result.");
                ExpireSolution(true);
            });
        }

        private string DescribeActivePreviewForDebug()
        {
            if (_activePreviewData == null)
                return "<null>";

            return $"payload={_activePreviewData.PayloadKind} simDataHash={_activePreviewData.GetHashCode()} " +
                $"previewLines={_activePreviewData.ImmediatePathPreviewLines?.LineCount ?? 0} " +
                $"boundsValid={_activePreviewData.ToolpathsBounds.IsValid}";
        }

        /// <summary>
        /// Debug text only. The hashes are object hashes of the payload and the program, not
        /// comparisons of content.
        /// </summary>
        private static string DescribeSimulationData(Toolpaths.Fdm.Core.FdmSimulationData simData)
        {
            if (simData == null)
                return "<null>";

            return $"payload={simData.PayloadKind} simDataHash={simData.GetHashCode()} programHash={simData.Program?.GetHashCode() ?? 0} " +
                $"previewLines={simData.ImmediatePathPreviewLines?.LineCount ?? 0} previewSegments={simData.LightweightPreviewPlayback?.Segments?.Count ?? 0} " +
                $"previewChunks={simData.LightweightPreviewPlayback?.Chunks?.Count ?? 0}";
        }

        /// <summary>
        /// Lists each worker's publish state, or the type name for other worker types, joined with
        /// " | ".
        /// </summary>
        private string DescribeWorkersForDebug()
        {
            var workerStates = Workers
                .Select(worker => worker is FdmProcessorWorker fdmWorker
                    ? fdmWorker.DescribePublishState()
                    : worker?.GetType().Name ?? "<null>")
                .ToList();
            return workerStates.Count > 0 ? string.Join(" | ", workerStates) : "<none>";
        }

        /// <summary>
        /// The counts must agree, with a null list counting as 0, and each position must hold the
        /// very same ToolpathData object. Two lists holding the same two objects in swapped order
        /// do not match, and a null cached list never matches.
        /// </summary>
        private static bool HasMatchingToolpaths(List<Toolpaths.Core.Goo.ToolpathGoo> toolpaths, List<Toolpaths.Core.Goo.ToolpathData> cachedToolpaths)
        {
            var count = toolpaths?.Count ?? 0;
            if (cachedToolpaths == null || cachedToolpaths.Count != count)
            {
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                if (!ReferenceEquals(toolpaths[i]?.Value, cachedToolpaths[i]))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A null machine becomes a default machine. Extruders are rebuilt from number, nozzle
        /// diameter and filament diameter with a fixed colour, and null extruders are dropped, so
        /// extruder colour no longer differs between the two sides of the comparison. All other
        /// machine fields are passed through.
        /// </summary>
        private static Toolpaths.Core.FdmMachineData NormalizeMachineForGeometryComparison(Toolpaths.Core.FdmMachineData machine)
        {
            machine ??= new Toolpaths.Core.FdmMachineData();

            var normalizedExtruders = machine.Extruders?
                .Select(extruder => extruder == null
                    ? null
                    : new Toolpaths.Core.FdmExtruderData(
                        extruder.ExtruderNumber,
                        extruder.NozzleDiameter,
                        extruder.FilamentDiameter,
                        System.Drawing.Color.CornflowerBlue))
                .Where(extruder => extruder != null)
                .ToList();

            return new Toolpaths.Core.FdmMachineData(
                machine.RapidSpeed,
                machine.ZAxisSpeed,
                normalizedExtruders,
                machine.BuildVolume,
                machine.CenterPrintXY,
                machine.ExtrusionCoordinateMode,
                machine.StartGcode,
                machine.EndGcode,
                machine.ExtruderChangeGcode,
                machine.HomeBeforePrint);
        }

        /// <summary>
        /// Returns a new list, empty for null, so the stored copy does not alias the caller's list.
        /// </summary>
        private static List<string> CloneStringList(List<string> source)
        {
            return source != null
                ? new List<string>(source)
                : new List<string>();
        }

        /// <summary>
        /// Gives -1.0 when the input is missing, which the input's description treats as final
        /// state. The value feeds the signature.
        /// </summary>
        private double GetCurrentHfTime(Grasshopper.Kernel.IGH_DataAccess da)
        {
            double hfTime = -1.0;
            var hfTimeIndex = Params?.Input?.FindIndex(param =>
                string.Equals(param?.Name, "HF Time", StringComparison.OrdinalIgnoreCase)) ?? -1;
            if (hfTimeIndex >= 0)
            {
                da.GetData(hfTimeIndex, ref hfTime);
            }

            return hfTime;
        }

        /// <summary>
        /// Accepts typed machine goo, a wrapped FdmMachineData, or settings goo holding
        /// FdmSettingsData, whose Machine is taken. Anything else, null included, gives null.
        /// </summary>
        private static Toolpaths.Core.FdmMachineData ExtractMachineData(Grasshopper.Kernel.Types.IGH_Goo goo)
        {
            if (goo is Toolpaths.Fdm.Goo.FdmMachineDataGoo typedMachineGoo)
                return typedMachineGoo.Value;

            if (goo is Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper &&
                wrapper.Value is Toolpaths.Core.FdmMachineData machine)
                return machine;

            if (goo is Toolpaths.Core.Goo.SettingsGoo settingsGoo && settingsGoo.Value is Toolpaths.Core.FdmSettingsData settings)
                return settings.Machine;

            return null;
        }

        /// <summary>
        /// Mirrors ExtractMachineData for process data, taking Process from settings goo.
        /// </summary>
        private static Toolpaths.Core.FdmProcessData ExtractProcessData(Grasshopper.Kernel.Types.IGH_Goo goo)
        {
            if (goo is Toolpaths.Fdm.Goo.FdmProcessDataGoo typedProcessGoo)
                return typedProcessGoo.Value;

            if (goo is Grasshopper.Kernel.Types.GH_ObjectWrapper wrapper &&
                wrapper.Value is Toolpaths.Core.FdmProcessData process)
                return process;

            if (goo is Toolpaths.Core.Goo.SettingsGoo settingsGoo && settingsGoo.Value is Toolpaths.Core.FdmSettingsData settings)
                return settings.Process;

            return null;
        }

        /// <summary>
        /// A null sequence is ignored, null or blank entries are skipped, and each remaining error
        /// becomes its own Error runtime message.
        /// </summary>
        internal void ReportBuildErrors(IEnumerable<string> errors)
        {
            if (errors == null) return;
            foreach (var error in errors)
            {
                if (string.IsNullOrWhiteSpace(error)) continue;
                AddRuntimeMessage(Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, error);
            }
        }

        /// <summary>
        /// Follows the same copy-or-empty rule as CloneStringList, as do the point and triple-probe
        /// helpers below.
        /// </summary>
        private static System.Collections.Generic.List<double> CloneDoubleList(System.Collections.Generic.List<double> source)
        {
            return source != null
                ? new System.Collections.Generic.List<double>(source)
                : new System.Collections.Generic.List<double>();
        }

        private static System.Collections.Generic.List<Rhino.Geometry.Point3d> ClonePointList(System.Collections.Generic.List<Rhino.Geometry.Point3d> source)
        {
            return source != null
                ? new System.Collections.Generic.List<Rhino.Geometry.Point3d>(source)
                : new System.Collections.Generic.List<Rhino.Geometry.Point3d>();
        }

        private static System.Collections.Generic.List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)> CloneTripleProbeList(
            System.Collections.Generic.List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)> source)
        {
            return source != null
                ? new System.Collections.Generic.List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)>(source)
                : new System.Collections.Generic.List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)>();
        }

        /// <summary>
        /// Equality compares both hash lanes plus the count and the mode. ToString prints both
        /// lanes as 16-digit hex: First 1 and Second 2 give 0000000000000001 followed by
        /// 0000000000000002.
        /// </summary>
        private readonly struct ProcessorInputSignature : IEquatable<ProcessorInputSignature>
        {
            public ProcessorInputSignature(ulong first, ulong second, int toolpathCount, int processorMode)
            {
                First = first;
                Second = second;
                ToolpathCount = toolpathCount;
                ProcessorMode = processorMode;
            }

            public ulong First { get; }
            public ulong Second { get; }
            public int ToolpathCount { get; }
            public int ProcessorMode { get; }

            public bool Equals(ProcessorInputSignature other)
            {
                return First == other.First
                    && Second == other.Second
                    && ToolpathCount == other.ToolpathCount
                    && ProcessorMode == other.ProcessorMode;
            }

            public override bool Equals(object obj)
            {
                return obj is ProcessorInputSignature signature && Equals(signature);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Multiplication binds tighter than XOR, so only the low half of First is
                    // scaled by 397 before all four 32-bit halves are XORed together.
                    return (int)First * 397 ^ (int)(First >> 32) ^ (int)Second ^ (int)(Second >> 32);
                }
            }

            public override string ToString()
            {
                return $"{First:x16}{Second:x16}";
            }
        }

        /// <summary>
        /// Holds one solve's inputs, so the preview and the signature use the same tree and
        /// unwrapped data.
        /// </summary>
        private sealed class ProcessorInputSnapshot
        {
            public Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.IGH_Goo> ToolpathTree { get; set; }
            public Toolpaths.Core.FdmMachineData Machine { get; set; }
            public Toolpaths.Core.FdmProcessData Process { get; set; }
            public ProcessorInputSignature Signature { get; set; }
            public int ToolpathCount => ToolpathTree?.DataCount ?? 0;
        }

        /// <summary>
        /// One complete build result. UpdateBuildCache replaces it whole, and
        /// TryReuseAppearanceOnlyBuild copies out its lists while handing out Program as is.
        /// </summary>
        private sealed class BuildCacheEntry
        {
            public List<Toolpaths.Core.Goo.ToolpathData> ToolpathReferences { get; set; }
            public Toolpaths.Core.FdmSettingsData GeometrySettings { get; set; }
            public double HfTime { get; set; }
            public Toolpaths.Core.Program Program { get; set; }
            public Rhino.Geometry.BoundingBox ToolpathsBounds { get; set; }
            public bool ExceedMinX { get; set; }
            public bool ExceedMaxX { get; set; }
            public bool ExceedMinY { get; set; }
            public bool ExceedMaxY { get; set; }
            public bool ExceedMinZ { get; set; }
            public bool ExceedMaxZ { get; set; }
            public List<string> PreErrors { get; set; }
            public List<Rhino.Geometry.Point3d> HeightfieldPoints { get; set; }
            public List<Rhino.Geometry.Point3d> SamplePoints { get; set; }
            public List<double> SampleHeights { get; set; }
            public List<(Rhino.Geometry.Point3d center, Rhino.Geometry.Point3d left, Rhino.Geometry.Point3d right)> TripleProbePoints { get; set; }
        }
    }
}
