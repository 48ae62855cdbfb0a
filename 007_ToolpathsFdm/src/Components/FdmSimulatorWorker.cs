/*
 * Runs one FDM simulation in the background for the simulator component. The parent stores the
 * inputs with SetSnapshot, Duplicate carries them into a new worker bound to a new id and
 * cancellation token, and DoWork builds a ScrubbableAdditiveVisualizer from them. GetData and
 * SetData are empty, so inputs reach the worker only through SetSnapshot or Duplicate. On success,
 * the visualizer and the snapshot's generation id are published together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Fdm.Visualizers;

namespace Toolpaths.Fdm.Components
{
    public class FdmSimulatorWorker: WorkerInstance<FdmSimulator_Component>
    {
        private Program _program;
        private FdmSettingsData _settings;
        private int _stadiumSegments;
        private bool _computeUVs;
        private double _uvScale;
        private ColorSettings _colorSettings;
        /// <summary>
        /// This value is copied into ResultGenerationId on success, tying each result to the
        /// snapshot that produced it.
        /// </summary>
        private int _sourceGenerationId;
        private bool _suppressProgressOverlay;

        /// <summary>
        /// Result of simulation.
        /// </summary>
        public ScrubbableAdditiveVisualizer ResultVisualizer { get; private set; }
        public int ResultGenerationId { get; private set; }
        public bool SuppressProgressOverlay => _suppressProgressOverlay;

        public FdmSimulatorWorker(FdmSimulator_Component parent, string id, CancellationToken cancellationToken) : base(parent, id, cancellationToken)
        {
        }

        /// <summary>
        /// Copies every snapshot field, so the new worker can run without SetSnapshot being called
        /// again.
        /// </summary>
        public override WorkerInstance<FdmSimulator_Component> Duplicate(string id, CancellationToken cancellationToken)
        {
            FdmSimulatorWorker worker = new FdmSimulatorWorker(Parent, id, cancellationToken);
            worker._program = _program;
            worker._settings = _settings;
            worker._stadiumSegments = _stadiumSegments;
            worker._computeUVs = _computeUVs;
            worker._uvScale = _uvScale;
            worker._colorSettings = _colorSettings;
            worker._sourceGenerationId = _sourceGenerationId;
            worker._suppressProgressOverlay = _suppressProgressOverlay;
            return worker;
        }

        public override void GetData(IGH_DataAccess DA, GH_ComponentParamServer parameters)
        {
        }

        public void SetSnapshot(Program program, FdmSettingsData settings, int stadiumSegments, bool computeUVs, double uvScale, ColorSettings colorSettings, int sourceGenerationId = 0, bool suppressProgressOverlay = false)
        {
            _program = program;
            _settings = settings;
            _stadiumSegments = stadiumSegments;
            _computeUVs = computeUVs;
            _uvScale = uvScale;
            _colorSettings = colorSettings;
            _sourceGenerationId = sourceGenerationId;
            _suppressProgressOverlay = suppressProgressOverlay;
        }

        public override Task DoWork(Action<string, double> reportProgress, Action done)
        {
            // Work that is already cancelled returns at once, without calling done.
            if (CancellationToken.IsCancellationRequested) return Task.CompletedTask;

            try
            {
                ScrubbableAdditiveVisualizer vis = new ScrubbableAdditiveVisualizer();

                reportProgress("Preparing", 0.0);

                GlobalDebugger.LogFlag(
                    "[simulator-preview]",
                    $"SimulatorWorkerSetProgramStart generation={_sourceGenerationId} suppressOverlay={_suppressProgressOverlay} commands={_program?.Commands?.Count ?? 0} stadiumSegments={_stadiumSegments} computeUVs={_computeUVs} uvScale={_uvScale:F4}",
                    false);
                GlobalDebugger.LogUnlimited("[SIM] Starting SetProgram...");
                // The token and the progress callback are passed into SetProgram, so cancellation
                // and progress reports come from inside the build.
                vis.SetProgram(_program, _settings, _stadiumSegments, _computeUVs, CancellationToken, _uvScale, _colorSettings, reportProgress);

                reportProgress("Ready", 1.0);

                GlobalDebugger.LogUnlimited("[SIM] SetProgram completed.");

                GlobalDebugger.LogFlag(
                    "[simulator-preview]",
                    $"SimulatorWorkerSetProgramComplete generation={_sourceGenerationId} suppressOverlay={_suppressProgressOverlay} duration={vis.TotalTime:F3}s boundsValid={vis.StaticBoundingBox.IsValid}",
                    false);

                // The results are set only after SetProgram returns, so a failed or cancelled run
                // leaves the previous values in place.
                ResultVisualizer = vis;
                ResultGenerationId = _sourceGenerationId;
            }
            catch (OperationCanceledException)
            {
                // A cancelled run returns here without calling done.
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                // Other errors are only logged. Execution falls through and still calls done when
                // not cancelled, leaving ResultVisualizer unchanged.
                GlobalDebugger.LogUnlimited("[SIM] Error in DoWork: " + e.Message);
            }

            if (!CancellationToken.IsCancellationRequested)
            {
                done();
            }
            return Task.CompletedTask;
        }

        public override void SetData(IGH_DataAccess DA)
        {
        }
    }
}
