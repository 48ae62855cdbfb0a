/*
 * Exports CNC render maps in the background from Grasshopper. SolveInstance reads the simulation
 * data and settings, republishes cached file paths and sizes, and starts an export only when the
 * Export input flips from false to true. StartExport snapshots the stock, builds timestamped file
 * paths next to the saved document, and runs CncRenderMapExporter on a pool thread with a fresh
 * cancellation source. Its continuation returns to the UI thread in CompleteExport, which caches
 * the result or error and expires the solution so the next solve outputs it. New simulation data
 * or removal from the document cancels the pending export, and a completion from a superseded task
 * is ignored.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using System;
using System.Linq;
using System.IO;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using System.Threading;
using System.Threading.Tasks;
using Toolpaths.Core;
using Toolpaths.Cnc.Rendering;

namespace Toolpaths.Cnc.Components {
    public class CncRenderMaps_Component : GH_Component {
        public CncRenderMaps_Component()
            : base("CNC Render Maps", "EXR Maps", "Exports CNC depth, anisotropy, and cutter-scratch EXR maps for rendering.", "Toolpaths", "CNC") {
        }

        /// <summary>
        /// Cancellation source of the current export, or null when none is current; CompleteExport
        /// disposes it.
        /// </summary>
        private CancellationTokenSource _exportCancellation;
        /// <summary>
        /// Non-null while an export counts as current; CompleteExport compares its reference to
        /// ignore completions of tasks that were cancelled or replaced.
        /// </summary>
        private Task<CncRenderMapExportResult> _exportTask;
        /// <summary>
        /// Compared by reference in SolveInstance to detect new upstream data.
        /// </summary>
        private CncSimulationData _lastSimulationData;
        /// <summary>
        /// Export value from the previous solve, kept so only a false-to-true edge starts an
        /// export.
        /// </summary>
        private bool _previousExportInput;
        /// <summary>
        /// Set while the component is out of a document, so late completions change nothing.
        /// </summary>
        private bool _removedFromDocument;
        /// <summary>
        /// Paths from the last successful export, republished on every solve until new simulation
        /// data clears them.
        /// </summary>
        private string _depthFilePath;
        private string _anisotropyFilePath;
        private string _scratchFilePath;
        private string _metadataFilePath;
        private string _exportError;
        /// <summary>
        /// Pixel size of the last export; 0 means none yet, and the Width and Height outputs then
        /// stay empty.
        /// </summary>
        private int _lastWidth;
        private int _lastHeight;

        protected override void RegisterInputParams(GH_InputParamManager pManager) {
            pManager.AddGenericParameter("Simulation Data", "D", "Simulation data from the CNC Processor component.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Point Spacing", "Spacing", "Pixel spacing in model units. 0.1 creates a 4001 x 5601 map for 400 x 560 mm stock.", GH_ParamAccess.item, 0.1);
            pManager.AddNumberParameter("Fine Step", "FineStep", "Cutter stamping timestep along the toolpath. Values <= 0 advance by one map pixel.", GH_ParamAccess.item, -1.0);
            pManager.AddNumberParameter("Arc Approximation", "ArcApprox", "Maximum segment length used to approximate curved toolpaths.", GH_ParamAccess.item, 0.1);
            pManager.AddNumberParameter("Scratch Spacing", "ScratchGap", "Approximate circumferential length of each polar-noise scratch fragment in model units.", GH_ParamAccess.item, 0.5);
            pManager.AddNumberParameter("Scratch Width", "ScratchWidth", "Radial wavelength of the high-frequency polar machining noise in model units.", GH_ParamAccess.item, 0.08);
            pManager.AddTextParameter("File Prefix", "Prefix", "Prefix for the exported EXR and JSON files.", GH_ParamAccess.item, "cncRender");
            pManager.AddBooleanParameter("Export", "Export", "Toggle from false to true to generate the render maps.", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("Scratch Supersampling", "ScratchAA", "Scratch samples per pixel axis. 1 disables supersampling; 4 evaluates 16 subpixel samples per output pixel.", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Scratch Noise Seed", "ScratchSeed", "Base seed for repeatable scratch noise. Every cutter stamp derives a different seed from it.", GH_ParamAccess.item, 1337);
            // Every input except Simulation Data is optional, so unconnected inputs fall back to
            // their registered defaults.
            for (int index = 1; index < pManager.ParamCount; index++) pManager[index].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
            pManager.AddTextParameter("Depth EXR", "Depth", "Normalized stock surface height EXR.", GH_ParamAccess.item);
            pManager.AddTextParameter("Anisotropy EXR", "Aniso", "Angular radial cutter-stamp EXR with smooth interpolation and a downward black/white seam.", GH_ParamAccess.item);
            pManager.AddTextParameter("Scratch EXR", "Scratch", "Continuous neutral-gray bump map with dense, broken concentric cutter marks and a 0.2 px Gaussian output blur.", GH_ParamAccess.item);
            pManager.AddTextParameter("Metadata", "Info", "JSON metadata with map bounds, spacing, and V-Ray displacement settings.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Displacement Surface", "Surface", "Four-vertex UV-mapped base surface for V-Ray displacement.", GH_ParamAccess.item);
            pManager.AddIntervalParameter("Z Domain", "Z", "Stock Z domain. Use its length as V-Ray displacement amount with shift zero.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Width", "W", "Exported map width in pixels.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Height", "H", "Exported map height in pixels.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA) {
            Cnc.Goo.CncSimulationDataGoo goo = null;
            if (!DA.GetData("Simulation Data", ref goo) || goo?.Value == null) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Connect Simulation Data from the CNC Processor component.");
                return;
            }

            CncSimulationData simulationData = goo.Value;
            if (simulationData.Stock == null) {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "CNC Processor data does not contain stock geometry.");
                return;
            }

            // These locals repeat the registered defaults, and a failed read leaves the local at
            // this value.
            double pointSpacing = 0.1;
            double fineStep = -1.0;
            double arcApproximation = 0.1;
            double scratchSpacing = 0.5;
            double scratchWidth = 0.08;
            int scratchSupersampling = 1;
            int scratchNoiseSeed = 1337;
            string filePrefix = "cncRender";
            bool export = false;
            DA.GetData("Point Spacing", ref pointSpacing);
            DA.GetData("Fine Step", ref fineStep);
            DA.GetData("Arc Approximation", ref arcApproximation);
            DA.GetData("Scratch Spacing", ref scratchSpacing);
            DA.GetData("Scratch Width", ref scratchWidth);
            DA.GetData("File Prefix", ref filePrefix);
            DA.GetData("Export", ref export);
            DA.GetData("Scratch Supersampling", ref scratchSupersampling);
            DA.GetData("Scratch Noise Seed", ref scratchNoiseSeed);

            // A different data object means upstream recomputed, so the running export is
            // cancelled and cached files are forgotten because they describe old data. The same
            // object, as when CompleteExport expires the solution, keeps the cache.
            if (!ReferenceEquals(_lastSimulationData, simulationData)) {
                CancelPendingExport();
                _lastSimulationData = simulationData;
                _depthFilePath = null;
                _anisotropyFilePath = null;
                _scratchFilePath = null;
                _metadataFilePath = null;
                _lastWidth = 0;
                _lastHeight = 0;
                _exportError = null;
            }
            // Outputs are written on every solve: file paths stay null until an export finishes,
            // while the surface and Z domain always follow the current stock.
            BoundingBox stockBounds = simulationData.Stock.GetBoundingBox(true);
            DA.SetData("Depth EXR", _depthFilePath);
            DA.SetData("Anisotropy EXR", _anisotropyFilePath);
            DA.SetData("Scratch EXR", _scratchFilePath);
            DA.SetData("Metadata", _metadataFilePath);
            DA.SetData("Displacement Surface", CreateDisplacementSurface(stockBounds));
            DA.SetData("Z Domain", new Interval(stockBounds.Min.Z, stockBounds.Max.Z));
            if (_lastWidth > 0) DA.SetData("Width", _lastWidth);
            if (_lastHeight > 0) DA.SetData("Height", _lastHeight);
            // Posted on each solve while the background export is still current.
            if (_exportTask != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Generating CNC render maps...");
            if (!string.IsNullOrWhiteSpace(_exportError)) AddRuntimeMessage(GH_RuntimeMessageLevel.Error, _exportError);

            // Starts only on a rising edge. If Export reads false, true, true over three solves,
            // only the second solve starts an export. Because _previousExportInput is updated
            // after every branch, a rejected attempt needs the toggle set to false and then true
            // again.
            if (export && !_previousExportInput) {
                // Values at or below 1e-6 count as non-positive.
                if (pointSpacing <= 1e-6 || scratchSpacing <= 1e-6 || scratchWidth <= 1e-6) {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Point Spacing, Scratch Spacing, and Scratch Width must be positive.");
                } else if (scratchSupersampling < 1 || scratchSupersampling > 16) {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Scratch Supersampling must be between 1 and 16 samples per axis.");
                } else if (_exportTask != null) {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "A render-map export is already running.");
                } else {
                    // Files are written into the saved document's folder, so an unsaved document
                    // with no file path, or a component with no document, cannot export.
                    string documentPath = OnPingDocument()?.FilePath;
                    if (string.IsNullOrWhiteSpace(documentPath)) {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Save the Grasshopper document before exporting render maps.");
                    } else {
                        StartExport(simulationData, pointSpacing, fineStep, arcApproximation, scratchSpacing, scratchWidth, scratchSupersampling, scratchNoiseSeed, filePrefix);
                    }
                }
            }
            _previousExportInput = export;
        }

        /// <summary>
        /// Runs on the UI thread after SolveInstance has checked the inputs and confirmed that the
        /// document has a path.
        /// </summary>
        private void StartExport(CncSimulationData simulationData, double pointSpacing, double fineStep, double arcApproximation, double scratchSpacing, double scratchWidth, int scratchSupersampling, int scratchNoiseSeed, string filePrefix) {
            string directory = Path.GetDirectoryName(OnPingDocument().FilePath);
            string safePrefix = SanitizeFilePrefix(filePrefix);
            // The stem adds local time down to milliseconds, so each export writes new files
            // instead of overwriting earlier ones.
            string fileStem = safePrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            string depthPath = Path.Combine(directory, fileStem + "_depth.exr");
            string anisotropyPath = Path.Combine(directory, fileStem + "_anisotropy.exr");
            string scratchPath = Path.Combine(directory, fileStem + "_scratch.exr");
            string metadataPath = Path.Combine(directory, fileStem + ".json");
            // Only the stock is duplicated for the worker thread; Program, Machine and Process are
            // passed as the same references. DuplicateStock throws here, before any task or
            // cancellation source is stored, if the stock is neither a Mesh nor a Brep.
            GeometryBase stockSnapshot = DuplicateStock(simulationData.Stock);
            CncSimulationData dataSnapshot = new CncSimulationData(
                simulationData.Program,
                simulationData.Machine,
                simulationData.Process,
                stockSnapshot,
                simulationData.ProcessorGenerationId);
            // The token goes both to Task.Run, so a cancel before the task starts yields a
            // canceled task, and to the exporter, so a running export can stop.
            CancellationTokenSource cancellation = new CancellationTokenSource();
            _exportCancellation = cancellation;
            _exportError = null;
            Task<CncRenderMapExportResult> task = Task.Run(() => CncRenderMapExporter.Export(
                dataSnapshot,
                pointSpacing,
                fineStep,
                arcApproximation,
                scratchSpacing,
                scratchWidth,
                scratchSupersampling,
                scratchNoiseSeed,
                depthPath,
                anisotropyPath,
                scratchPath,
                metadataPath,
                cancellation.Token), cancellation.Token);
            _exportTask = task;

            // The continuation has no options, so it runs after success, fault and cancellation
            // alike, then hands control to Rhino's UI thread, where component fields and
            // ExpireSolution are used. The local source is captured so this exact source gets
            // disposed even if the fields have changed since.
            task.ContinueWith(completed => RhinoApp.InvokeOnUiThread(new Action(() => CompleteExport(completed, cancellation))), TaskScheduler.Default);
        }

        private void CompleteExport(Task<CncRenderMapExportResult> task, CancellationTokenSource cancellation) {
            // A completion is stale when the component has left the document or _exportTask no
            // longer points at this task, as after CancelPendingExport. Reading Exception marks a
            // fault as observed, and the source is still disposed, but outputs are left untouched.
            if (_removedFromDocument || !ReferenceEquals(_exportTask, task)) {
                if (task.IsFaulted) _ = task.Exception;
                cancellation.Dispose();
                return;
            }

            _exportTask = null;
            // Cleared only if the field still holds this source.
            if (ReferenceEquals(_exportCancellation, cancellation)) _exportCancellation = null;
            cancellation.Dispose();
            // A cancellation that reaches here stores nothing and triggers no new solve.
            if (task.IsCanceled) return;
            if (task.IsFaulted) {
                // GetBaseException unwraps the task's AggregateException to the exporter's own
                // message.
                _exportError = "Render-map export failed: " + (task.Exception?.GetBaseException().Message ?? "Unknown error.");
                // Re-running the solve lets SolveInstance post the stored error.
                ExpireSolution(true);
                return;
            }

            // On success, the exporter's paths and sizes are cached, and the solution is expired
            // so SolveInstance outputs them.
            CncRenderMapExportResult result = task.Result;
            _depthFilePath = result.DepthFilePath;
            _anisotropyFilePath = result.AnisotropyFilePath;
            _scratchFilePath = result.ScratchFilePath;
            _metadataFilePath = result.MetadataFilePath;
            _lastWidth = result.Width;
            _lastHeight = result.Height;
            _exportError = null;
            ExpireSolution(true);
        }

        /// <summary>
        /// Requests cancellation without waiting. Nulling _exportTask makes CompleteExport treat
        /// the old task as stale whenever it finishes, and the old source is disposed there.
        /// </summary>
        private void CancelPendingExport() {
            _exportCancellation?.Cancel();
            _exportCancellation = null;
            _exportTask = null;
        }

        public override void RemovedFromDocument(GH_Document document) {
            // The flag is set before cancelling, so a completion already queued on the UI thread
            // is discarded.
            _removedFromDocument = true;
            CancelPendingExport();
            base.RemovedFromDocument(document);
        }

        public override void AddedToDocument(GH_Document document) {
            base.AddedToDocument(document);
            // Clearing the flag lets later exports complete normally once the component is back in
            // a document.
            _removedFromDocument = false;
        }

        /// <summary>
        /// Only Mesh and Brep stock is supported; the duplicate is what the background export
        /// reads.
        /// </summary>
        private static GeometryBase DuplicateStock(GeometryBase stock) {
            if (stock is Mesh mesh) return mesh.DuplicateMesh();
            if (stock is Brep brep) return brep.DuplicateBrep();
            throw new InvalidOperationException("Stock must be a Brep or Mesh.");
        }

        /// <summary>
        /// Builds a flat quad at the stock's lowest Z covering its XY extent, with UV (0,0) at the
        /// min corner and (1,1) at the max corner. For example, X 0..400 and Y 0..560 give corners
        /// (0,0), (400,0), (400,560), (0,560). Invalid bounds return null, which leaves the output
        /// empty.
        /// </summary>
        private static Mesh CreateDisplacementSurface(BoundingBox bounds) {
            if (!bounds.IsValid) return null;
            Mesh mesh = new Mesh();
            // V increases with world Y.
            mesh.Vertices.Add(bounds.Min.X, bounds.Min.Y, bounds.Min.Z);
            mesh.Vertices.Add(bounds.Max.X, bounds.Min.Y, bounds.Min.Z);
            mesh.Vertices.Add(bounds.Max.X, bounds.Max.Y, bounds.Min.Z);
            mesh.Vertices.Add(bounds.Min.X, bounds.Max.Y, bounds.Min.Z);
            // The vertices run counterclockwise when seen from +Z, so the computed normal points
            // up.
            mesh.Faces.AddFace(0, 1, 2, 3);
            // One texture coordinate per vertex, in vertex order, so U follows world X.
            mesh.TextureCoordinates.Add(0f, 0f);
            mesh.TextureCoordinates.Add(1f, 0f);
            mesh.TextureCoordinates.Add(1f, 1f);
            mesh.TextureCoordinates.Add(0f, 1f);
            mesh.Normals.ComputeNormals();
            mesh.Compact();
            return mesh;
        }

        /// <summary>
        /// A null or blank prefix becomes "cncRender". Otherwise every character that is invalid in
        /// file names is replaced by '_' in the trimmed text, so "a/b" becomes "a_b".
        /// </summary>
        private static string SanitizeFilePrefix(string prefix) {
            string source = string.IsNullOrWhiteSpace(prefix) ? "cncRender" : prefix.Trim();
            char[] invalidCharacters = Path.GetInvalidFileNameChars();
            string safe = new string(source.Select(character => invalidCharacters.Contains(character) ? '_' : character).ToArray());
            return string.IsNullOrWhiteSpace(safe) ? "cncRender" : safe;
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_sim_icon;

        /// <summary>
        /// Saved documents identify the component by this GUID, so it must stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("f3d59c56-4e06-4e80-92fb-b2f21db4f697");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
