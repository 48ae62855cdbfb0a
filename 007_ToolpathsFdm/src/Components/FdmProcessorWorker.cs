/*
 * Runs one FDM processing request for its parent component in three steps that share state through
 * instance fields. GetData reads toolpaths, machine, process and optional inputs into fields,
 * filling defaults where inputs are missing. DoWork fills the result fields by one of three paths:
 * it reuses a cached build, builds a lightweight preview mesh, or runs the full program builder
 * and packs simulation data. SetData publishes those results only when the parent still regards
 * this worker's mode, generation and work kind as current. SetData reads what DoWork left, and
 * DoWork reads what GetData captured, so the three must run in that order.
 */
using System;
using System.Buffers;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Core;
using Toolpaths.Fdm.Goo;
using Point = Grasshopper.Kernel.Types.GH_Point;

namespace Toolpaths.Fdm.Components
{
    public class FdmProcessorWorker : WorkerInstance<FdmProcessor_Component>
    {
        /// <summary>
        /// These three values are the ones accepted from the "Processor Mode" input; GetData
        /// replaces any other integer with the blocking value.
        /// </summary>
        private const int ProcessorModeBackground = 0;
        private const int ProcessorModeBlocking = 1;
        private const int ProcessorModeAuto = 2;

        /// <summary>
        /// Holds every toolpath captured from input 0, both those given directly and those merged
        /// out of operations; the parent's build cache is keyed on this list, not on the
        /// bounds-prepared list that DoWork builds from.
        /// </summary>
        private List<ToolpathGoo> _toolpaths;
        private FdmMachineData _machine;
        private FdmProcessData _process;
        /// <summary>
        /// True only when a machine came from the Machine input or from a settings object on either
        /// input; cache reuse and cache updates in DoWork both depend on it.
        /// </summary>
        private bool _hasExplicitMachineInput;
        private double _hfTime;
        private bool _debugOutputs;
        private int _processorMode;
        /// <summary>
        /// Tags this worker's result so the parent can tell whether a newer request has replaced it
        /// before SetData publishes.
        /// </summary>
        private int _processorGenerationId;
        private Program _resultProgram;
        private FdmSimulationData _resultSimData;
        /// <summary>
        /// Collects bounds errors and any caught worker exception; SetData lists these ahead of the
        /// program's own errors.
        /// </summary>
        private List<string> _preErrors;
        private List<Point3d> _hfPts;
        private List<Point3d> _samplePts;
        private List<double> _sampleHeights;
        private List<(Point3d, Point3d, Point3d)> _tripleProbePts;
        /// <summary>
        /// Auto means "not yet chosen"; GetData resolves it from the processor mode unless
        /// ConfigureRequest or Duplicate has already set a concrete kind.
        /// </summary>
        private FdmProcessorWorkerKind _workKind = FdmProcessorWorkerKind.Auto;

        public FdmProcessorWorker(FdmProcessor_Component parent, string id = null, CancellationToken cancellationToken = default)
            : base(parent, id, cancellationToken)
        {
        }

        /// <summary>
        /// Copies only the generation id and work kind; inputs and results are left empty because
        /// GetData fills them again on the copy.
        /// </summary>
        public override WorkerInstance<FdmProcessor_Component> Duplicate(string id, CancellationToken cancellationToken)
        {
            var duplicate = new FdmProcessorWorker(Parent, id, cancellationToken);
            duplicate._processorGenerationId = _processorGenerationId;
            duplicate._workKind = _workKind;
            return duplicate;
        }

        /// <summary>
        /// Must run before GetData for a non-Auto kind to take effect, since GetData only derives
        /// the kind from the mode while it is still Auto.
        /// </summary>
        internal void ConfigureRequest(FdmProcessorWorkerKind workKind, int processorGenerationId)
        {
            _workKind = workKind;
            _processorGenerationId = processorGenerationId;
        }

        /// <summary>
        /// Builds a one-line diagnostic string; -1 stands for a missing parent or a null list, and
        /// 0 stands for a null object's hash.
        /// </summary>
        internal string DescribePublishState()
        {
            return $"id={Id} hash={GetHashCode()} workerMode={_processorMode} currentMode={Parent?.CurrentProcessorMode ?? -1} " +
                   $"generation={_processorGenerationId} currentGeneration={Parent?.CurrentProcessorGenerationId ?? -1} workKind={_workKind} " +
                   $"cancelled={CancellationToken.IsCancellationRequested} resultPayload={_resultSimData?.PayloadKind.ToString() ?? "<null>"} " +
                   $"simDataHash={_resultSimData?.GetHashCode() ?? 0} programHash={_resultProgram?.GetHashCode() ?? 0} " +
                   $"resultProgramHash={_resultSimData?.Program?.GetHashCode() ?? 0} " +
                   $"toolpaths={_toolpaths?.Count ?? -1} preErrors={_preErrors?.Count ?? -1}";
        }

        /// <summary>
        /// Resets all per-run state, then reads inputs in a fixed order: toolpaths, machine,
        /// process, then the optional inputs, which are found by name. Every step is timed
        /// separately for the benchmark log line.
        /// </summary>
        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer parameters)
        {
            Stopwatch totalSw = Stopwatch.StartNew();
            GlobalDebugger.Log($"[async-solver] Worker: GetData Start. Hash={GetHashCode()}");
            // Clears results left by a previous run, so that a reused worker cannot publish an old
            // program or old debug points.
            _machine = null;
            _process = null;
            _hasExplicitMachineInput = false;
            _resultProgram = null;
            _resultSimData = null;
            _hfPts = null;
            _samplePts = null;
            _sampleHeights = null;
            _tripleProbePts = null;
            _processorMode = ProcessorModeAuto;

            long toolpathsMs, machineMs, processMs, optionalMs;

            Stopwatch sw = Stopwatch.StartNew();
            var toolpathTree = new GH_Structure<IGH_Goo>();
            // A failed read and an empty tree both leave an empty list rather than null, so DoWork
            // can always count and iterate it.
            if (!DA.GetDataTree(0, out toolpathTree) || toolpathTree.DataCount == 0)
            {
                _toolpaths = new List<ToolpathGoo>();
            }
            else
            {
                // Null items are skipped. Items that are neither toolpaths nor operations with
                // toolpaths are dropped without any error.
                var iterator = toolpathTree.AllData(true);
                _toolpaths = new List<ToolpathGoo>();
                foreach (var i in iterator)
                {
                    if (i is ToolpathGoo tg) _toolpaths.Add(tg);
                    else if (i is OperationGoo og && og.Value?.Toolpaths != null)
                        _toolpaths.AddRange(og.Value.MergedToolpaths());
                }
            }
            sw.Stop(); toolpathsMs = sw.ElapsedMilliseconds;

            sw = Stopwatch.StartNew();
            IGH_Goo machineGoo = null;
            // The machine can arrive as its own goo, as a wrapped object, or inside a combined
            // settings object; whichever branch matches first sets the explicit flag.
            bool hasMachineInput = DA.GetData(1, ref machineGoo);
            GlobalDebugger.Log($"[async-solver] Worker: Machine input fetch HasData={hasMachineInput} GooType={DescribeGoo(machineGoo)}");
            if (hasMachineInput)
            {
                if (machineGoo is FdmMachineDataGoo mG && mG.Value != null)
                {
                    _machine = mG.Value; _hasExplicitMachineInput = true;
                }
                else if (machineGoo is GH_ObjectWrapper wrapper &&
                         wrapper.Value is FdmMachineData machine)
                {
                    _machine = machine; _hasExplicitMachineInput = true;
                }
                else if (machineGoo is SettingsGoo sG && sG.Value is FdmSettingsData settings)
                {
                    _machine = settings.Machine; _hasExplicitMachineInput = true;
                }
            }

            // The fallback machine is built from fixed constructor arguments and leaves the
            // explicit flag false, so such a run never reads from or writes to the parent's build
            // cache.
            if (_machine == null)
                _machine = new FdmMachineData(200, 6, null, null, false, EPosMode.Absolute, null, null, null, false);
            GlobalDebugger.Log($"[async-solver] Worker: Machine input explicit={_hasExplicitMachineInput} BuildVolumeValid={_machine.BuildVolume.IsValid} Extruders={_machine.Extruders?.Count ?? 0}");
            GlobalDebugger.Log($"[async-solver] Worker: Machine state {DescribeMachineState(_machine)}");
            sw.Stop(); machineMs = sw.ElapsedMilliseconds;

            sw = Stopwatch.StartNew();
            IGH_Goo processGoo = null;
            // The process input is read the same way as the machine, but with one difference: a
            // settings object here can also supply the machine.
            bool hasProcessInput = DA.GetData(2, ref processGoo);
            GlobalDebugger.Log($"[async-solver] Worker: Process input fetch HasData={hasProcessInput} GooType={DescribeGoo(processGoo)}");
            if (hasProcessInput)
            {
                if (processGoo is FdmProcessDataGoo pG && pG.Value != null)
                {
                    _process = pG.Value;
                }
                else if (processGoo is GH_ObjectWrapper wrapper &&
                         wrapper.Value is FdmProcessData process)
                {
                    _process = process;
                }
                else if (processGoo is SettingsGoo sG && sG.Value is FdmSettingsData settings)
                {
                    _process = settings.Process;
                    // FDM Defaults' settings hold the machine part too (start/end G-code, filament,
                    // E mode); it stands in for a missing Machine input.
                    if (!_hasExplicitMachineInput) { _machine = settings.Machine; _hasExplicitMachineInput = true; }
                }
            }

            // The fallback process comes from fixed constructor arguments; unlike the machine
            // fallback, it sets no flag.
            if(_process == null)
                _process = new FdmProcessData(100, 20, 0, 0, 0, 0, 0, 0, "ZHop", "ZHop", 1, 0, true, true, 1.0/7.0, 4, false, 0, 0, 0, 0, true, false, 0, 0, 30, 0, 3, 15, 0, 0, 1.0, 1);
            GlobalDebugger.Log($"[async-solver] Worker: Process defaults Feedrate={_process.Feedrate:F3} Mode={_process.Mode} HFTime={_hfTime:F3} DebugOutputs={_debugOutputs}");
            GlobalDebugger.Log($"[async-solver] Worker: Process state {DescribeProcessState(_process)}");
            sw.Stop(); processMs = sw.ElapsedMilliseconds;

            sw = Stopwatch.StartNew();
            // Optional inputs are looked up by name rather than by fixed index; when no input has
            // that name, the defaults stay in place: Auto mode, an HF time of -1, and debug
            // outputs off.
            if (TryGetInputIndex(parameters, "Processor Mode", out int modeIndex))
            {
                DA.GetData(modeIndex, ref _processorMode);
                if (_processorMode != ProcessorModeBackground &&
                    _processorMode != ProcessorModeBlocking &&
                    _processorMode != ProcessorModeAuto)
                {
                    // Any out-of-range value falls back to blocking; for example, an input of 5
                    // becomes 1.
                    _processorMode = ProcessorModeBlocking;
                }
            }

            if (_workKind == FdmProcessorWorkerKind.Auto)
            {
                // Both blocking and auto modes lead to a full simulation, and only background mode
                // leads to the lightweight preview; for example, mode 0 gives LightweightPreview
                // and mode 2 gives FullSimulation.
                _workKind = _processorMode == ProcessorModeBlocking || _processorMode == ProcessorModeAuto
                    ? FdmProcessorWorkerKind.FullSimulation
                    : FdmProcessorWorkerKind.LightweightPreview;
            }

            // -1 is kept when there is no "HF Time" input, and it is passed on as-is to the
            // program builder in DoWork.
            _hfTime = -1;
            if (TryGetInputIndex(parameters, "HF Time", out int hfIndex))
            {
                DA.GetData(hfIndex, ref _hfTime);
            }

            _debugOutputs = false;
            if (TryGetInputIndex(parameters, "Debug Outputs", out int debugIndex))
            {
                DA.GetData(debugIndex, ref _debugOutputs);
            }

            GlobalDebugger.Log($"[async-solver] Worker: Finalized optional inputs ProcessorMode={_processorMode} WorkKind={_workKind} Generation={_processorGenerationId} HFTime={_hfTime:F3} DebugOutputs={_debugOutputs}");

            sw.Stop(); optionalMs = sw.ElapsedMilliseconds;

            // Starts a fresh error list for this run; DoWork adds to it and SetData reads it.
            _preErrors = new List<string>();

            totalSw.Stop();
            GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerGetDataBench totalMs={totalSw.ElapsedMilliseconds} toolpathsMs={toolpathsMs} " +
                                        $"machineMs={machineMs} processMs={processMs} optionalMs={optionalMs} " +
                                        $"inputTreeCount={toolpathTree?.DataCount ?? 0} capturedToolpaths={_toolpaths?.Count ?? 0} mode={_processorMode}");

            GlobalDebugger.Log($"[async-solver] Worker: GetData End. Hash={GetHashCode()} Toolpaths: {_toolpaths?.Count ?? 0}");
        }

        /// <summary>
        /// Always returns an already completed task because the work runs synchronously inside this
        /// call. Completion is signalled only through done, which is skipped on cancellation so
        /// that SetData's stale-result handling is not triggered by a worker that was abandoned.
        /// </summary>
        public override Task DoWork(Action<string, double> reportProgress, Action done)
        {
            var token = CancellationToken;
            Stopwatch totalSw = Stopwatch.StartNew();
            GlobalDebugger.Log($"[async-solver] Worker: DoWork Start. Hash={GetHashCode()} Id={Id} Cancelled={token.IsCancellationRequested}");
            // A worker cancelled before it starts returns without calling done and without
            // touching any result field.
            if (token.IsCancellationRequested) return Task.CompletedTask;

            try
            {
                // Cache reuse applies only to full-simulation work with an explicit machine, and
                // it passes the same captured toolpaths, machine, process and HF time that
                // UpdateBuildCache stores further down, so the lookup and the update agree on
                // their key.
                if (_workKind == FdmProcessorWorkerKind.FullSimulation && _hasExplicitMachineInput &&
                    Parent.TryReuseAppearanceOnlyBuild(
                        _toolpaths,
                        _machine,
                        _process,
                        _hfTime,
                        out var reusedProgram,
                        out var reusedSimData,
                        out var reusedPreErrors,
                        out var reusedHfPts,
                        out var reusedSamplePts,
                        out var reusedSampleHeights,
                        out var reusedTripleProbePts))
                {
                    _resultProgram = reusedProgram;
                    _resultSimData = reusedSimData;
                    // A null error list from the cache is swapped for an empty one, because
                    // SetData copies the list and later steps append to it.
                    _preErrors = reusedPreErrors ?? new List<string>();
                    _hfPts = reusedHfPts;
                    _samplePts = reusedSamplePts;
                    _sampleHeights = reusedSampleHeights;
                    _tripleProbePts = reusedTripleProbePts;
                    GlobalDebugger.Log($"[async-solver] Worker: Reusing cached program for appearance-only update. Hash={GetHashCode()}");
                    // The reuse path signals done without checking cancellation, and it returns
                    // early, so the done call at the end of the method is never reached for it.
                    reportProgress("Appearance update", 1.0);
                    done();
                    return Task.CompletedTask;
                }
                else if (_workKind == FdmProcessorWorkerKind.LightweightPreview && _hasExplicitMachineInput)
                {
                    GlobalDebugger.LogUnlimited("[simulator-preview] Processor skipped full-simulation appearance cache reuse for lightweight preview work.");
                }

                // Keeps the AddRange below from failing if the error list is null at this point.
                if (_preErrors == null) _preErrors = new List<string>();

                Stopwatch boundsSw = Stopwatch.StartNew();
                // Prepare returns the toolpaths to actually run, the overall bounds, six flags for
                // exceeding each build-volume face, and the errors found; the run list, not the
                // captured list, goes to the builders.
                var boundsResult = FdmMachineBounds.Prepare(_toolpaths, _machine);
                var inlineBounds = boundsResult.Bounds;
                var runToolpaths = boundsResult.Toolpaths;
                GlobalDebugger.Log($"[async-solver] Worker: Bounds phase start. ToolpathsRun={runToolpaths.Count}");
                GlobalDebugger.Log($"[async-solver] Worker: Bounds phase end. BoundsValid={inlineBounds.IsValid} CenterPrintXY={_machine.CenterPrintXY}");
                // A cancellation here throws OperationCanceledException, which the first catch
                // turns into a silent return with no done call.
                token.ThrowIfCancellationRequested();
                GlobalDebugger.Log($"[async-solver] Worker: Bounds cancellation check passed. Hash={GetHashCode()}");

                var exceedMinX = boundsResult.ExceedMinX;
                var exceedMaxX = boundsResult.ExceedMaxX;
                var exceedMinY = boundsResult.ExceedMinY;
                var exceedMaxY = boundsResult.ExceedMaxY;
                var exceedMinZ = boundsResult.ExceedMinZ;
                var exceedMaxZ = boundsResult.ExceedMaxZ;
                _preErrors.AddRange(boundsResult.Errors);
                boundsSw.Stop();
                GlobalDebugger.Log($"[async-solver] Worker: Bounds checks complete. Exceed=({exceedMinX},{exceedMaxX},{exceedMinY},{exceedMaxY},{exceedMinZ},{exceedMaxZ}) PreErrors={_preErrors.Count}");

                if (_workKind == FdmProcessorWorkerKind.LightweightPreview)
                {
                    GlobalDebugger.Log($"[async-solver] Worker: Starting lightweight preview build. Hash={GetHashCode()}");
                    // Progress<T> runs this callback through the synchronization context captured
                    // when it was created, or on the thread pool if there was none. Values below
                    // 0.52 are labelled "Preparing preview" and higher ones "Building preview
                    // mesh"; for example, 0.4 gets the first label and 0.6 the second.
                    IProgress<double> previewProgress = new Progress<double>((val) =>
                    {
                        string label = val < 0.52 ? "Preparing preview" : "Building preview mesh";
                        reportProgress(label, val);
                    });

                    var previewSw = Stopwatch.StartNew();
                    var previewPlayback = FdmPreviewMeshBuilder.Build(runToolpaths, _machine, _process, token, previewProgress);
                    previewSw.Stop();
                    // The preview carries no program. Its bounds are the preview mesh's bounds
                    // when those are valid, and otherwise the bounds from Prepare, so a null or
                    // empty preview still yields usable bounds.
                    _resultSimData = new FdmSimulationData(
                        program: null,
                        machine: _machine,
                        process: _process,
                        inlineBounds: previewPlayback != null && previewPlayback.Bounds.IsValid ? previewPlayback.Bounds : inlineBounds,
                        exceedMinX,
                        exceedMaxX,
                        exceedMinY,
                        exceedMaxY,
                        exceedMinZ,
                        exceedMaxZ)
                    {
                        PayloadKind = FdmSimulationPayloadKind.LightweightSimulationPreview,
                        LightweightPreviewPlayback = previewPlayback
                    };
                    _resultProgram = null;
                    reportProgress("Preview ready", 1.0);
                    GlobalDebugger.Log($"[async-solver] Worker: Lightweight preview build finished. Segments={previewPlayback?.Segments?.Count ?? 0} Chunks={previewPlayback?.Chunks?.Count ?? 0}");

                    totalSw.Stop();
                    GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerBench mode=Preview totalMs={totalSw.ElapsedMilliseconds} boundsMs={boundsSw.ElapsedMilliseconds} " +
                                                $"previewBuildMs={previewSw.ElapsedMilliseconds} toolpaths={runToolpaths?.Count ?? 0} " +
                                                $"segments={previewPlayback?.Segments?.Count ?? 0} chunks={previewPlayback?.Chunks?.Count ?? 0} " +
                                                $"previewBoundsValid={previewPlayback?.Bounds.IsValid ?? false} preErrors={_preErrors.Count}");
                    // The preview path calls done and returns on its own, so it never reaches the
                    // shared done call at the end; done is skipped if cancellation arrived during
                    // the build.
                    if (!token.IsCancellationRequested)
                    {
                        done();
                    }
                    return Task.CompletedTask;
                }

                GlobalDebugger.Log($"[async-solver] Worker: Constructing builder. Hash={GetHashCode()}");
                Stopwatch builderCtorSw = Stopwatch.StartNew();
                var builder = new FdmProgramBuilder(_machine, _process);
                builderCtorSw.Stop();
                GlobalDebugger.Log($"[async-solver] Worker: Builder constructed. Hash={GetHashCode()}");

                IProgress<double> progress = new Progress<double>((val) =>
                {
                    reportProgress("Progress", val);
                });

                GlobalDebugger.Log($"[async-solver] Worker: Starting Builder.Build. Hash={GetHashCode()}");
                Stopwatch fullBuildSw = Stopwatch.StartNew();
                // The build runs on the prepared toolpath list, and the HF time is passed through
                // unchanged, which is -1 when the input was absent.
                _resultProgram = builder.Build(runToolpaths, token, progress, _hfTime);
                fullBuildSw.Stop();
                GlobalDebugger.Log($"[async-solver] Worker: Builder.Build finished. Hash={GetHashCode()} Program={((_resultProgram == null) ? "null" : "ok")}");
                GlobalDebugger.Log($"[async-solver] Worker: Program diagnostics Errors={_resultProgram?.Errors?.Count ?? -1} Warnings={_resultProgram?.Warnings?.Count ?? -1} Commands={_resultProgram?.Commands?.Count ?? -1}");

                // Pack simulation data
                Stopwatch packSw = Stopwatch.StartNew();
                _resultSimData = new FdmSimulationData(_resultProgram, _machine, _process, inlineBounds, exceedMinX, exceedMaxX, exceedMinY, exceedMaxY, exceedMinZ, exceedMaxZ);
                // Heightfield points are attached to the simulation data on every full build,
                // whether or not debug outputs are on.
                _resultSimData.HeightfieldPoints = builder.HeightfieldPointsDebug;
                packSw.Stop();
                GlobalDebugger.Log($"[async-solver] Worker: Simulation data packed. HeightfieldPts={_resultSimData.HeightfieldPoints?.Count ?? 0}");

                // With debug outputs off, these four fields stay null from the reset in GetData,
                // and SetData writes nothing to their outputs.
                if (_debugOutputs)
                {
                    _hfPts = builder.HeightfieldPointsDebug;
                    _samplePts = builder.SamplePointsSimpleDebug;
                    _sampleHeights = builder.SampleHeightsSimpleDebug;
                    _tripleProbePts = builder.TripleProbePointsDebug;
                }

                // Only runs that had an explicit machine are stored for later appearance-only
                // reuse; the stored entry includes the pre-errors and all four debug lists, so a
                // reused run can restore them.
                if (_hasExplicitMachineInput)
                {
                    Parent.UpdateBuildCache(
                        _toolpaths,
                        _machine,
                        _process,
                        _hfTime,
                        _resultProgram,
                        inlineBounds,
                        exceedMinX,
                        exceedMaxX,
                        exceedMinY,
                        exceedMaxY,
                        exceedMinZ,
                        exceedMaxZ,
                        _preErrors,
                        builder.HeightfieldPointsDebug,
                        builder.SamplePointsSimpleDebug,
                        builder.SampleHeightsSimpleDebug,
                        builder.TripleProbePointsDebug);
                }

                totalSw.Stop();
                GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerBench mode=Simulation totalMs={totalSw.ElapsedMilliseconds} boundsMs={boundsSw.ElapsedMilliseconds} " +
                                            $"builderCtorMs={builderCtorSw.ElapsedMilliseconds} fullBuildMs={fullBuildSw.ElapsedMilliseconds} packMs={packSw.ElapsedMilliseconds} " +
                                            $"toolpaths={runToolpaths?.Count ?? 0} commands={_resultProgram?.Commands?.Count ?? 0} warnings={_resultProgram?.Warnings?.Count ?? 0} errors={_resultProgram?.Errors?.Count ?? 0} preErrors={_preErrors.Count}");
            }
            catch (OperationCanceledException)
            {
                return Task.CompletedTask; // Silent exit on cancel
            }
            catch (Exception ex)
            {
                if (_preErrors == null) _preErrors = new List<string>();
                _preErrors.Add("Worker Exception: " + ex.Message);
                GlobalDebugger.Log($"[async-solver] DoWork: Exception: {ex.Message}\nStack: {ex.StackTrace}\nState: Toolpaths={_toolpaths?.Count ?? -1} HasMachine={_hasExplicitMachineInput} PreErrors={_preErrors?.Count ?? -1} ProgramNull={(_resultProgram == null)}");
            }

            // This is the single done call for the full-simulation path and for the exception
            // path.
            if (!token.IsCancellationRequested)
            {
                GlobalDebugger.Log($"[async-solver] Worker: Calling done(). Hash={GetHashCode()}");
                done();
            }
            else
            {
                GlobalDebugger.Log($"[async-solver] Worker: Skipping done() because cancelled. Hash={GetHashCode()}");
            }
            GlobalDebugger.Log($"[async-solver] Worker: DoWork End. Hash={GetHashCode()}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes outputs in this order: warnings to output 2, the simulation payload to output 0,
        /// and combined errors to output 1, then tells the parent that the result was accepted. A
        /// cancelled worker writes nothing, and a stale one hands output writing to the parent.
        /// </summary>
        public override void SetData(IGH_DataAccess DA)
        {
            bool cancelled = CancellationToken.IsCancellationRequested;
            GlobalDebugger.Log($"[async-solver] Worker: SetData Start. Hash={GetHashCode()} Cancelled={cancelled}");
            GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerSetData enter {DescribePublishState()} activePreview={DescribeSimulationData(Parent.ActivePreviewData)}");

            if (_resultProgram == null)
            {
                GlobalDebugger.Log($"[async-solver] Worker: SetData WARNING - _resultProgram is null! Hash={GetHashCode()}");
            }

            // A cancelled worker leaves every output unset and does not notify the parent.
            if (cancelled)
            {
                GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerSetData cancelled {DescribePublishState()}");
                return;
            }

            // The parent decides whether this result is still current, based on mode, generation,
            // work kind and payload; when it is not, the parent writes its own current payload,
            // and this worker's pre-errors are passed along with it.
            if (!Parent.IsProcessorWorkerResultCurrent(_processorMode, _processorGenerationId, _workKind, _resultSimData))
            {
                GlobalDebugger.LogUnlimited($"[simulator-preview] Processor discarded stale worker result. workerMode={_processorMode} currentMode={Parent.CurrentProcessorMode} " +
                                            $"workerGeneration={_processorGenerationId} currentGeneration={Parent.CurrentProcessorGenerationId} workKind={_workKind} " +
                                            $"payload={_resultSimData?.PayloadKind.ToString() ?? "<null>"} programHash={_resultProgram?.GetHashCode() ?? 0}");
                Parent.WriteCurrentPayloadAfterRejectedWorkerResult(DA, _preErrors);
                return;
            }

            try
            {
                // Pre-errors come first and the program's errors are appended after them; for
                // example, two bounds errors plus one build error produce three entries, with the
                // bounds errors at the start.
                var combinedErrors = new List<string>(_preErrors ?? new List<string>());
                var warnings = new List<string>();
                if (_resultProgram != null)
                {
                    combinedErrors.AddRange(_resultProgram.Errors ?? new List<string>());
                    GlobalDebugger.Log($"[async-solver] Worker: SetData outputs Errors={combinedErrors.Count} Warnings={_resultProgram.Warnings?.Count ?? 0} SimDataNull={(_resultSimData == null)}");
                    warnings = _resultProgram.Warnings ?? new List<string>();
                    // Output 2 always gets a list, taken from the program's warnings or left empty
                    // when there is no program, such as after a preview or an exception.
                    DA.SetDataList(2, warnings);
                }
                else
                {
                    GlobalDebugger.Log($"[async-solver] Worker: SetData with NULL program. PreErrors={combinedErrors.Count} SimDataNull={(_resultSimData == null)}");
                    DA.SetDataList(2, new List<string>());
                }

                var selectedSimData = _resultSimData;
                if (selectedSimData != null)
                {
                    // The generation, mode and overlay flag are set on this worker's own result
                    // before the parent has a chance to substitute a fallback payload, so a
                    // substituted payload does not receive these values from here.
                    selectedSimData.ProcessorGenerationId = _processorGenerationId;
                    selectedSimData.SourceProcessorMode = _processorMode;
                    selectedSimData.SuppressVisualizerProgressOverlay = Parent.ShouldSuppressVisualizerProgressOverlayForResult(_processorGenerationId, _workKind, selectedSimData);
                }
                // When the parent supplies a hybrid fallback payload, that payload is written
                // instead of the worker's result; the accepted-result notification below still
                // receives both.
                if (Parent.TryGetHybridFallbackPayloadForResult(_processorGenerationId, _workKind, selectedSimData, out var fillerPayload))
                {
                    selectedSimData = fillerPayload;
                }

                // When no payload exists, output 0 is left unset while errors and warnings are
                // still written.
                if (selectedSimData != null)
                {
                    DA.SetData(0, new FdmSimulationDataGoo(selectedSimData));
                    GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerSetData wrote result {DescribeSimulationData(selectedSimData)} actual={DescribeSimulationData(_resultSimData)}");
                }
                else
                {
                    GlobalDebugger.LogUnlimited($"[simulator-preview] ProcessorWorkerSetData had null result sim data {DescribePublishState()}");
                }

                DA.SetDataList(1, combinedErrors);
                Parent.ReportBuildErrors(combinedErrors);
                Parent.NotifyProcessorWorkerResultAccepted(_processorMode, _processorGenerationId, _workKind, _resultSimData, selectedSimData, combinedErrors, warnings);

                // Debug outputs are written only if all four outputs can be found by name; if any
                // one of them is missing, none of the four is written.
                if (_debugOutputs &&
                    TryGetOutputIndex(Parent.Params, "HF Points", out int hfOut) &&
                    TryGetOutputIndex(Parent.Params, "Sample Points", out int sampleOut) &&
                    TryGetOutputIndex(Parent.Params, "Sample Heights", out int sampleHOut) &&
                    TryGetOutputIndex(Parent.Params, "Triple Probe Tree", out int tripleProbeOut))
                {
                    DA.SetDataList(hfOut, _hfPts ?? new List<Point3d>());
                    DA.SetDataList(sampleOut, _samplePts ?? new List<Point3d>());
                    DA.SetDataList(sampleHOut, _sampleHeights ?? new List<double>());

                    // Each probe triple becomes its own branch {i} holding its three points in
                    // order; for example, two triples give branches {0} and {1} with three points
                    // each.
                    var tripleTree = new GH_Structure<GH_Point>();
                    if (_tripleProbePts != null)
                    {
                        for (int i = 0; i < _tripleProbePts.Count; i++)
                        {
                            var path = new GH_Path(i);
                            tripleTree.Append(new GH_Point(_tripleProbePts[i].Item1), path);
                            tripleTree.Append(new GH_Point(_tripleProbePts[i].Item2), path);
                            tripleTree.Append(new GH_Point(_tripleProbePts[i].Item3), path);
                        }
                    }
                    DA.SetDataTree(tripleProbeOut, tripleTree);
                }

                GlobalDebugger.Log($"[async-solver] Worker: SetData End. Hash={GetHashCode()}");
            }
            catch (Exception ex)
            {
                GlobalDebugger.Log($"[async-solver] Worker: SetData Exception: {ex.Message}\nStack: {ex.StackTrace}\nState: ProgramNull={(_resultProgram == null)} SimDataNull={(_resultSimData == null)} PreErrors={_preErrors?.Count ?? -1}");
                // The original exception is rethrown after its state is logged, so that
                // Grasshopper reports it.
                throw; // Re-throw so GH handles it as the real crash.
            }
        }

        /// <summary>
        /// Formats a payload for the log, using 0 for absent counts or hashes and "&lt;null&gt;"
        /// when there is no payload.
        /// </summary>
        private static string DescribeSimulationData(FdmSimulationData simData)
        {
            if (simData == null) return "<null>";
            return $"payload={simData.PayloadKind} simDataHash={simData.GetHashCode()} programHash={simData.Program?.GetHashCode() ?? 0} " +
                   $"previewLines={simData.ImmediatePathPreviewLines?.LineCount ?? 0} previewSegments={simData.LightweightPreviewPlayback?.Segments?.Count ?? 0} " +
                   $"previewChunks={simData.LightweightPreviewPlayback?.Chunks?.Count ?? 0}";
        }
        /// <summary>
        /// Returns the first input whose name matches without regard to case; null parameters never
        /// match, and a missing input list gives false with index -1.
        /// </summary>
        private static bool TryGetInputIndex(GH_ComponentParamServer parameters, string name, out int index)
        {
            index = -1;
            if (parameters?.Input == null) return false;
            for (int i = 0; i < parameters.Input.Count; i++)
            {
                if (string.Equals(parameters.Input[i]?.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works like the input lookup, but searches the output list; SetData uses it to find the
        /// four debug outputs.
        /// </summary>
        private static bool TryGetOutputIndex(GH_ComponentParamServer parameters, string name, out int index)
        {
            index = -1;
            if (parameters?.Output == null) return false;
            for (int i = 0; i < parameters.Output.Count; i++)
            {
                if (string.Equals(parameters.Output[i]?.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For wrapped objects, the wrapped value's type is logged as well, because the machine and
        /// process inputs accept wrapped data.
        /// </summary>
        private static string DescribeGoo(IGH_Goo goo)
        {
            if (goo == null) return "<null>";
            if (goo is GH_ObjectWrapper wrapper) return $"{goo.GetType().FullName} Wrapped={wrapper.Value?.GetType().FullName ?? "<null>"}";
            return goo.GetType().FullName;
        }

        /// <summary>
        /// Reports null-ness and counts of the machine's G-code lists and extruders for the log; -1
        /// marks a null list.
        /// </summary>
        private static string DescribeMachineState(FdmMachineData machine)
        {
            if (machine == null) return "<null>";
            return $"Type={machine.GetType().FullName} " +
                   $"ExtrudersNull={machine.Extruders == null} ExtrudersCount={machine.Extruders?.Count ?? -1} " +
                   $"PrimaryExtruderNull={machine.PrimaryExtruder == null} " +
                   $"StartGcodeNull={machine.StartGcode == null} StartGcodeCount={machine.StartGcode?.Count ?? -1} " +
                   $"EndGcodeNull={machine.EndGcode == null} EndGcodeCount={machine.EndGcode?.Count ?? -1} " +
                   $"ExtruderChangeGcodeNull={machine.ExtruderChangeGcode == null} ExtruderChangeGcodeCount={machine.ExtruderChangeGcode?.Count ?? -1} " +
                   $"BuildVolumeValid={machine.BuildVolume.IsValid}";
        }

        /// <summary>
        /// Formats the main process settings for the log, with decimals shown to three places.
        /// </summary>
        private static string DescribeProcessState(FdmProcessData process)
        {
            if (process == null) return "<null>";
            return $"Type={process.GetType().FullName} " +
                   $"Feedrate={process.Feedrate:F3} SafeClearance={process.SafeClearance:F3} ZHop={process.ZHop:F3} " +
                   $"Mode={process.Mode} HeightfieldResolution={process.HeightfieldResolution:F3} " +
                   $"EnableHeightfieldShadowStamping={process.EnableHeightfieldShadowStamping} EnableDegenerateHandling={process.EnableDegenerateHandling}";
        }
    }
}
