/*
 * Deforms a copy of a mesh from a stack of base surfaces onto a stack of target surfaces, which
 * are planar when inferred, and emits the moved mesh together with a NonPlanarTransformData object
 * for the reverse mapping. SolveInstance validates and clamps the inputs, then TryBuildLayerStacks
 * pairs base and target layers by index. It supplies missing layers as padded planes or as a patch
 * fitted over the highest naked boundary loop, which FindTopLoopIndices finds. Each layer surface
 * is sampled into a BicubicGrid on its own task, and the grids are wrapped in the transform data.
 * CalculateReversibleRefinement then stores a top-edge correction on that shared data object
 * before every vertex is moved with MapForward. Per-vertex warning flags are counted across
 * threads and reported as summary messages once the mesh has been written back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Slicing;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Grasshopper component: the mesh is the only required input, and every other input falls back
    /// to a default or an inferred surface.
    /// </summary>
    public class FdmMakePlanarTransform_Component : GH_Component
    {
        /// <summary>
        /// Default and fallback sampling cell size, in model units, used when the Grid Cell Size
        /// input is non-positive, NaN or infinite.
        /// </summary>
        private const double DefaultCellSize = 5.0;
        /// <summary>
        /// Meshes with at least this many vertices are mapped with Parallel.For; smaller meshes are
        /// mapped in a plain loop.
        /// </summary>
        private const int ParallelVertexThreshold = 150000;
        /// <summary>
        /// Value of the Ordering Mode input that sorts surfaces by the Z of their bounding box
        /// centre before pairing.
        /// </summary>
        private const int OrderingAutoZ = 0;
        /// <summary>
        /// Value of the Ordering Mode input that keeps surfaces in the order they arrive, so base i
        /// pairs with target i exactly as wired.
        /// </summary>
        private const int OrderingSequence = 1;

        /// <summary>
        /// These indices must match the order of the Add calls in RegisterInputParams. Outputs are
        /// set by literal indices 0 to 3 in the same order as RegisterOutputParams.
        /// </summary>
        private const int MeshInputIndex = 0;
        private const int BaseSurfacesInputIndex = 1;
        private const int TargetSurfacesInputIndex = 2;
        private const int GridCellSizeInputIndex = 3;
        private const int InterpolationModeInputIndex = 4;
        private const int OrderingModeInputIndex = 5;
        private const int RefineTopEdgeInputIndex = 6;
        private const int RefineDistanceInputIndex = 7;

        public FdmMakePlanarTransform_Component()
            : base(
                "Planar Transform",
                "Planar Transform",
                "Transforms a mesh into planarized space and outputs transform data for inverse nonplanar mapping.",
                "Toolpaths",
                "Utils")
        {
        }

        /// <summary>
        /// The order of registration fixes each parameter's index, so adding or moving a parameter
        /// here means updating the index constants above.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter(
                "Mesh",
                "M",
                "Mesh to transform into planar space.",
                GH_ParamAccess.item);

            pManager.AddSurfaceParameter(
                "Base Surfaces",
                "B",
                "Optional base surfaces. If omitted, bed and top are auto-generated from mesh naked edges.",
                GH_ParamAccess.list);
            // When the list is left empty, TryBuildLayerStacks generates both a bed plane and a
            // top patch, and it then refuses any explicit targets.
            pManager[BaseSurfacesInputIndex].Optional = true;

            pManager.AddSurfaceParameter(
                "Target Surfaces",
                "T",
                "Optional target surfaces. If omitted, planar targets are inferred.",
                GH_ParamAccess.list);
            // An empty target list is treated the same as an omitted one, because hasTargets also
            // requires at least one item.
            pManager[TargetSurfacesInputIndex].Optional = true;

            pManager.AddNumberParameter(
                "Grid Cell Size",
                "Cell",
                "Sampling cell size in model units.",
                GH_ParamAccess.item,
                DefaultCellSize);
            // Zero, negative or non-finite values are replaced with DefaultCellSize in
            // SolveInstance, and a warning is raised.
            pManager[GridCellSizeInputIndex].Optional = true;

            pManager.AddIntegerParameter(
                "Interpolation Mode",
                "IMode",
                "0 = Bilinear, 1 = Bicubic.",
                GH_ParamAccess.item,
                1);
            // The mode is stored in the transform data and passed to every InterpolateZ call;
            // values other than 0 or 1 are reset to 1.
            pManager[InterpolationModeInputIndex].Optional = true;

            pManager.AddIntegerParameter(
                "Ordering Mode",
                "Order",
                "0 = Auto Z, 1 = Sequence Explicit.",
                GH_ParamAccess.item,
                OrderingAutoZ);
            pManager[OrderingModeInputIndex].Optional = true;

            pManager.AddBooleanParameter(
                "Refine Top Edge",
                "Refine",
                "If true, snaps the top naked edge vertices to the top base surface before mapping.",
                GH_ParamAccess.item,
                true);
            // The refinement is only computed and stored on the transform data; the snapping is
            // expressed through the data's refinement properties, not by this component moving
            // vertices.
            pManager[RefineTopEdgeInputIndex].Optional = true;

            pManager.AddNumberParameter(
                "Refine Distance",
                "Dist",
                "Distance from top edge to distribute the refinement deformation. Default is 5.0.",
                GH_ParamAccess.item,
                5.0);
            // The distance is stored on the transform data exactly as given, and SolveInstance
            // applies no range check to it.
            pManager[RefineDistanceInputIndex].Optional = true;
        }

        /// <summary>
        /// The output order must match the literal indices 0 to 3 used in the DA.SetData calls at
        /// the end of SolveInstance.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter(
                "Planar Mesh",
                "M",
                "Transformed mesh in planarized space.",
                GH_ParamAccess.item);

            pManager.AddGenericParameter(
                "Transform Data",
                "Xf",
                "Transform data for inverse nonplanar mapping.",
                GH_ParamAccess.item);
            // Only layers flagged IsInferred are emitted here and on Inferred Bases; surfaces the
            // user supplied are never echoed back.
            pManager.AddSurfaceParameter(
                "Inferred Targets",
                "IT",
                "Auto-generated target surfaces used for this solve.",
                GH_ParamAccess.list);
            pManager.AddSurfaceParameter(
                "Inferred Bases",
                "IB",
                "Auto-generated base surfaces used for this solve.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Validates the inputs, resolves paired layer stacks, builds their sampling grids in
        /// parallel, moves each vertex of a mesh copy, and then reports messages. Every error path
        /// returns before any output is set.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var stopwatch = Stopwatch.StartNew();
            // Resets the debug counter for the nonplanar_planar channel at the start of each
            // solve, before any LogLimited call on that channel.
            GlobalDebugger.ResetCounter("nonplanar_planar");
            Mesh mesh = null;
            // A missing, null or invalid mesh ends the solve at once with an error.
            if (!DA.GetData(MeshInputIndex, ref mesh) || mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Valid mesh input is required.");
                GlobalDebugger.LogLimited("nonplanar_planar", "[nonplanar] Planar Transform failed: invalid mesh input.");
                return;
            }

            var incomingBaseSurfaces = new List<Surface>();
            // The return value is ignored: an unconnected input simply leaves the list empty,
            // which selects the fully inferred stack.
            DA.GetDataList(BaseSurfacesInputIndex, incomingBaseSurfaces);
            // A single null or invalid base surface aborts the whole solve rather than being
            // skipped, so indices in any later error message still match the wired list.
            for (var i = 0; i < incomingBaseSurfaces.Count; i++)
            {
                if (incomingBaseSurfaces[i] == null || !incomingBaseSurfaces[i].IsValid)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Base surface at index {i} is invalid.");
                    GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Planar Transform failed: invalid base surface at index {i}.");
                    return;
                }
            }

            var incomingTargetSurfaces = new List<Surface>();
            // Targets count as present only when the read succeeds and returns at least one item;
            // otherwise every target layer is inferred.
            var hasTargets = DA.GetDataList(TargetSurfacesInputIndex, incomingTargetSurfaces) && incomingTargetSurfaces.Count > 0;
            if (hasTargets)
            {
                for (var i = 0; i < incomingTargetSurfaces.Count; i++)
                {
                    if (incomingTargetSurfaces[i] == null || !incomingTargetSurfaces[i].IsValid)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Target surface at index {i} is invalid.");
                        GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Planar Transform failed: invalid target surface at index {i}.");
                        return;
                    }
                }
            }

            var cellSize = DefaultCellSize;
            DA.GetData(GridCellSizeInputIndex, ref cellSize);
            // Guards against NaN, infinity, zero and negative sizes. For example, an input of -2
            // becomes 5.0 and raises a warning.
            if (!RhinoMath.IsValidDouble(cellSize) || cellSize <= 0.0)
            {
                cellSize = DefaultCellSize;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Grid Cell Size was invalid and has been reset to 5.0.");
                GlobalDebugger.LogLimited("nonplanar_planar", "[nonplanar] Grid cell size invalid; fallback to 5.0.");
            }

            var interpolationMode = 1;
            DA.GetData(InterpolationModeInputIndex, ref interpolationMode);
            // Any integer other than 0 (bilinear) or 1 (bicubic) falls back to bicubic.
            if (interpolationMode != 0 && interpolationMode != 1)
            {
                interpolationMode = 1;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Interpolation Mode was invalid and has been reset to 1 (Bicubic).");
            }

            var shouldRefine = true;
            DA.GetData(RefineTopEdgeInputIndex, ref shouldRefine);
            var refineDistance = 5.0;
            DA.GetData(RefineDistanceInputIndex, ref refineDistance);

            var orderingMode = OrderingAutoZ;
            DA.GetData(OrderingModeInputIndex, ref orderingMode);
            if (orderingMode != OrderingAutoZ && orderingMode != OrderingSequence)
            {
                orderingMode = OrderingAutoZ;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Ordering Mode was invalid and has been reset to 0 (Auto Z).");
                GlobalDebugger.LogLimited("nonplanar_planar", "[nonplanar] Ordering mode invalid; fallback to Auto Z.");
            }

            // The mesh is duplicated so that SetVertex, ComputeNormals and Compact below change
            // only the copy and never the input.
            var meshCopy = mesh.DuplicateMesh();
            // The accurate bounding box sets the grid extents, the fallback plane sizes and the
            // bed and top Z values for inferred layers.
            var bounds = meshCopy.GetBoundingBox(true);
            if (!bounds.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Mesh bounding box is invalid.");
                GlobalDebugger.LogLimited("nonplanar_planar", "[nonplanar] Planar Transform failed: invalid mesh bounds.");
                return;
            }

            GlobalDebugger.LogLimited(
                "nonplanar_planar",
                $"[nonplanar] Solve start: bases={incomingBaseSurfaces.Count}, targetsIn={(hasTargets ? incomingTargetSurfaces.Count : 0)}, order={(orderingMode == OrderingAutoZ ? "AutoZ" : "Sequence")}, interp={(interpolationMode == 1 ? "Bicubic" : "Bilinear")}, cell={cellSize:F3}.",
                200);

            // On success the base and target lists always have the same length, which lets the
            // loops below index both lists with the same layerCount.
            if (!TryBuildLayerStacks(incomingBaseSurfaces, incomingTargetSurfaces, hasTargets, bounds, orderingMode, meshCopy, out var baseLayerSpecs, out var targetLayerSpecs, out var remarks, out var warnings, out var error))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Planar Transform failed during stack normalization: {error}");
                return;
            }

            // Stack remarks are posted now; the ordering warnings in `warnings` are posted later,
            // together with the grid warnings.
            foreach (var remark in remarks)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, remark);
            }

            LogResolvedStacks(baseLayerSpecs, targetLayerSpecs);

            try
            {
                // The active document's absolute tolerance is used when a document is open, and
                // 0.001 otherwise.
                var absoluteTolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
                // The flip tolerance is a tenth of the model tolerance, floored at 1e-9; for
                // example, a tolerance of 0.01 gives 0.001.
                var flipTolerance = Math.Max(1e-9, absoluteTolerance * 0.1);
                var layerCount = baseLayerSpecs.Count;
                var basePackageTasks = new Task<GridBuildResult>[layerCount];
                var targetPackageTasks = new Task<GridBuildResult>[layerCount];

                // Every layer starts two independent tasks, one for the base grid and one for the
                // target grid, so 2 × layerCount tasks run at once.
                for (var i = 0; i < layerCount; i++)
                {
                    // The loop variable is copied so each lambda captures its own index; capturing
                    // i directly would let the tasks read the value after the loop has finished.
                    var idx = i;
                    basePackageTasks[idx] = Task.Run(() => BuildGridPackage(
                        baseLayerSpecs[idx].Surface,
                        bounds,
                        baseLayerSpecs[idx].ReferenceZ,
                        cellSize));
                    targetPackageTasks[idx] = Task.Run(() => BuildGridPackage(
                        targetLayerSpecs[idx].Surface,
                        bounds,
                        targetLayerSpecs[idx].ReferenceZ,
                        cellSize));
                }

                // All tasks must finish before their Result is read. A fault in any task is
                // rethrown here and handled by the catch at the end of the method.
                Task.WaitAll(basePackageTasks.Cast<Task>().Concat(targetPackageTasks).ToArray());

                var baseGrids = new List<BicubicGrid>(layerCount);
                var targetGrids = new List<BicubicGrid>(layerCount);
                // Case-insensitive deduplication, so the same grid warning raised by several
                // layers is reported only once.
                var dedupedWarnings = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

                // Grids are appended in layer order, so base grid i and target grid i keep the
                // pairing that TryBuildLayerStacks resolved.
                for (var i = 0; i < layerCount; i++)
                {
                    var basePackage = basePackageTasks[i].Result;
                    var targetPackage = targetPackageTasks[i].Result;

                    baseGrids.Add(basePackage.Grid);
                    targetGrids.Add(targetPackage.Grid);
                    AddWarnings(basePackage.Warnings, dedupedWarnings);
                    AddWarnings(targetPackage.Warnings, dedupedWarnings);
                }

                var data = new NonPlanarTransformData(
                    baseGrids,
                    targetGrids,
                    bounds,
                    flipTolerance,
                    interpolationMode);
                // Logs only; this call changes neither the transform data nor the mesh.
                LogCenterLayerDiagnostics(data, bounds, interpolationMode);

                // Counts of vertices whose MapForward call set each warning flag, reported later
                // by AddMapWarningSummaries.
                var xyClampedCount = 0;
                var collapsedBandCount = 0;
                var aboveClampCount = 0;
                var monotonicAdjustedCount = 0;

                var vertexCount = meshCopy.Vertices.Count;
                // Both branches do the same work: capture the source positions, compute the
                // refinement, map each vertex and write it back. They differ only in running the
                // mapping on several threads.
                if (vertexCount >= ParallelVertexThreshold)
                {
                    // Capture original vertices before morphing (morphing modifies mesh in-place)
                    var sourcePoints = new Point3d[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                    {
                        sourcePoints[i] = meshCopy.Vertices.Point3dAt(i);
                    }

                    // The refinement reads the mesh while it is still in source coordinates and
                    // stores its results on data, so it must run before any vertex is written
                    // back.
                    if (shouldRefine) CalculateReversibleRefinement(meshCopy, data, refineDistance);

                    // Results go into a separate array indexed by vertex, so each parallel
                    // iteration writes only its own slot. The mesh itself is updated afterwards on
                    // one thread.
                    var mappedPoints = new Point3d[vertexCount];
                    Parallel.For(0, vertexCount, i =>
                    {
                        // The flags are declared inside the lambda so every iteration, and
                        // therefore every thread, has its own value.
                        MapWarningFlags flags = default;
                        mappedPoints[i] = data.MapForward(sourcePoints[i], out flags);
                        // The four counters are shared by all threads, which is why
                        // AccumulateWarningCounts increments them with Interlocked.
                        AccumulateWarningCounts(flags, ref xyClampedCount, ref collapsedBandCount, ref aboveClampCount, ref monotonicAdjustedCount);
                    });

                    // The mesh is written back sequentially after Parallel.For has returned.
                    for (var i = 0; i < vertexCount; i++)
                    {
                        meshCopy.Vertices.SetVertex(i, mappedPoints[i]);
                    }
                }
                else
                {
                    // Capture original vertices before morphing (morphing modifies mesh in-place)
                    var sourcePoints = new Point3d[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                    {
                        sourcePoints[i] = meshCopy.Vertices.Point3dAt(i);
                    }

                    if (shouldRefine) CalculateReversibleRefinement(meshCopy, data, refineDistance);

                    // One flags variable is reused; the out parameter overwrites it on each call
                    // before it is counted.
                    MapWarningFlags flags = default;
                    for (var i = 0; i < vertexCount; i++)
                    {
                        var sourcePoint = sourcePoints[i];
                        var targetPoint = data.MapForward(sourcePoint, out flags);
                        AccumulateWarningCounts(flags, ref xyClampedCount, ref collapsedBandCount, ref aboveClampCount, ref monotonicAdjustedCount);

                        meshCopy.Vertices.SetVertex(i, targetPoint);
                    }
                }

                // Messages are posted in this order: deduplicated grid warnings, then ordering
                // warnings from the stack step, then the per-vertex summaries.
                foreach (var warning in dedupedWarnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                }

                foreach (var remark in warnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, remark);
                }

                AddMapWarningSummaries(xyClampedCount, collapsedBandCount, aboveClampCount, monotonicAdjustedCount);

                // Normals are recomputed because every vertex has moved; Compact then drops unused
                // mesh elements before the mesh is output.
                meshCopy.Normals.ComputeNormals();
                meshCopy.Compact();

                DA.SetData(0, meshCopy);
                DA.SetData(1, data);
                // The deferred Where/Select queries are handed straight to Grasshopper, which
                // enumerates them as output items.
                DA.SetDataList(2, targetLayerSpecs.Where(x => x.IsInferred).Select(x => x.Surface));
                DA.SetDataList(3, baseLayerSpecs.Where(x => x.IsInferred).Select(x => x.Surface));

                stopwatch.Stop();
                GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Solve done: layers={layerCount}, inferredTargets={targetLayerSpecs.Count(x => x.IsInferred)}, vertices={vertexCount}, elapsed={stopwatch.Elapsed.TotalMilliseconds:F2}ms.", 200);
            }
            catch (Exception ex)
            {
                // Any exception during grid building or mapping becomes a component error, and all
                // outputs stay unset for this solve.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Planar transform failed: {ex.Message}");
                GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Exception: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on a worker task and returns the grid together with the builder's warnings, so that
        /// they can be merged after Task.WaitAll.
        /// </summary>
        private static GridBuildResult BuildGridPackage(Surface surface, BoundingBox bounds, double referenceZ, double cellSize)
        {
            var grid = NonPlanarGridBuilder.BuildGridFromSurface(surface, bounds, referenceZ, cellSize, out var warnings);
            return new GridBuildResult(grid, warnings);
        }

        /// <summary>
        /// Immutable pair of a sampled grid and the warnings produced while it was built; the
        /// warnings may be null, which AddWarnings ignores.
        /// </summary>
        private readonly struct GridBuildResult
        {
            public GridBuildResult(BicubicGrid grid, List<string> warnings)
            {
                Grid = grid;
                Warnings = warnings;
            }

            public BicubicGrid Grid { get; }

            public List<string> Warnings { get; }
        }

        /// <summary>
        /// A surface paired with the Z value that OrderSurfaces sorts by and that later becomes its
        /// layer's reference Z.
        /// </summary>
        private readonly struct OrderedSurfaceSpec
        {
            public OrderedSurfaceSpec(Surface surface, double representativeZ)
            {
                Surface = surface;
                RepresentativeZ = representativeZ;
            }

            public Surface Surface { get; }

            public double RepresentativeZ { get; }
        }

        /// <summary>
        /// One resolved layer. ReferenceZ is passed to the grid builder, and IsInferred selects the
        /// surfaces emitted on the inferred outputs and the labels in the stack log.
        /// </summary>
        private readonly struct SurfaceLayerSpec
        {
            public SurfaceLayerSpec(Surface surface, double referenceZ, bool isInferred)
            {
                Surface = surface;
                ReferenceZ = referenceZ;
                IsInferred = isInferred;
            }

            public Surface Surface { get; }

            public double ReferenceZ { get; }

            public bool IsInferred { get; }
        }

        /// <summary>
        /// Resolves paired base and target stacks of equal length. With no bases it infers a bed
        /// plane plus a top patch, with one base it adds the missing lower or upper layer, and with
        /// two or more bases it uses them as given. Returns false with an error only for targets
        /// without bases or for a length mismatch.
        /// </summary>
        private static bool TryBuildLayerStacks(
            List<Surface> baseSurfaces,
            List<Surface> targetSurfaces,
            bool hasTargets,
            BoundingBox bounds,
            int orderingMode,
            Mesh mesh,
            out List<SurfaceLayerSpec> baseLayers,
            out List<SurfaceLayerSpec> targetLayers,
            out List<string> remarks,
            out List<string> warnings,
            out string error)
        {
            baseLayers = new List<SurfaceLayerSpec>();
            targetLayers = new List<SurfaceLayerSpec>();
            remarks = new List<string>();
            warnings = new List<string>();
            error = null;

            // OrderSurfaces adds a warning for each surface whose bounding box fell back to the
            // mesh centre Z.
            var orderedBases = OrderSurfaces(baseSurfaces, orderingMode, bounds, warnings, "Base");
            var orderedTargets = hasTargets
                ? OrderSurfaces(targetSurfaces, orderingMode, bounds, warnings, "Target")
                : new List<OrderedSurfaceSpec>();

            // With no bases the stack is fully automatic, so user targets would have nothing to
            // pair with and are rejected.
            if (orderedBases.Count == 0)
            {
                if (hasTargets)
                {
                    error = "If no Base Surfaces are provided, Target Surfaces must also be omitted.";
                    return false;
                }

                var bedZ = bounds.Min.Z;
                var topZ = bounds.Max.Z;

                // The top base follows the mesh's highest naked boundary loop, or becomes a flat
                // plane at max Z when no loop is found.
                var autoTop = AutoGenerateTopSurface(mesh, bounds, out var autoRemark);
                if (autoRemark != null) remarks.Add(autoRemark);

                // Base stack: a flat bed at min Z and the generated top. Target stack: flat planes
                // at min Z and max Z, giving two layers in total.
                baseLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, bedZ), bedZ, isInferred: true));
                baseLayers.Add(new SurfaceLayerSpec(autoTop, topZ, isInferred: true));
                remarks.Add("No base surfaces provided: both bed (lower) and top (patch) were auto-generated.");

                targetLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, bedZ), bedZ, isInferred: true));
                targetLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, topZ), topZ, isInferred: true));
                remarks.Add("Target surfaces omitted: lower/upper planar targets were auto-generated at mesh min/max Z.");

                return true;
            }

            // This check runs after ordering, which never changes the counts; for example, three
            // bases and two targets fail here.
            if (hasTargets && orderedBases.Count != orderedTargets.Count)
            {
                error = $"Explicit target mapping requires equal list lengths. Base count={orderedBases.Count}, Target count={orderedTargets.Count}.";
                return false;
            }

            if (orderingMode == OrderingAutoZ)
            {
                remarks.Add("Ordering Mode: Auto Z. Surfaces were sorted by representative Z.");
            }
            else
            {
                remarks.Add("Ordering Mode: Sequence Explicit. Incoming list order was preserved.");
            }

            // A single base is classified by its representative Z against the mesh's mid-height.
            // For a mesh spanning Z 0 to 20 (centre 10), a surface at Z 4 is lower and a surface
            // at Z 15 is upper.
            if (orderedBases.Count == 1)
            {
                var meshBedZ = bounds.Min.Z;
                var meshTopZ = bounds.Max.Z;
                var middleZ = bounds.Center.Z;
                var isLowerSurface = orderedBases[0].RepresentativeZ < middleZ;

                if (isLowerSurface)
                {
                    var generatedTop = AutoGenerateTopSurface(mesh, bounds, out var autoRemark);
                    if (autoRemark != null) remarks.Add(autoRemark);

                    baseLayers.Add(new SurfaceLayerSpec(orderedBases[0].Surface, orderedBases[0].RepresentativeZ, isInferred: false));
                    baseLayers.Add(new SurfaceLayerSpec(generatedTop, meshTopZ, isInferred: true));
                    remarks.Add("Single base surface detected as LOWER: upper base was auto-generated.");
                }
                else
                {
                    // Upper case: a flat bed at mesh min Z is layer 0 and the user surface is
                    // layer 1.
                    baseLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, meshBedZ), meshBedZ, isInferred: true));
                    baseLayers.Add(new SurfaceLayerSpec(orderedBases[0].Surface, orderedBases[0].RepresentativeZ, isInferred: false));
                    remarks.Add("Single base surface detected as UPPER: lower base was auto-generated at mesh minimum Z.");
                }

                // A single user target always becomes target layer 1 above a bed plane, whichever
                // way the single base was classified. In the lower case, this pairs the user base
                // with the bed plane and the generated top with the user target.
                if (hasTargets)
                {
                    targetLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, meshBedZ), meshBedZ, isInferred: true));
                    targetLayers.Add(new SurfaceLayerSpec(orderedTargets[0].Surface, orderedTargets[0].RepresentativeZ, isInferred: false));
                    remarks.Add("Single target surface provided: lower target was auto-generated at mesh minimum Z.");
                }
                else
                {
                    targetLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, meshBedZ), meshBedZ, isInferred: true));
                    targetLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, meshTopZ), meshTopZ, isInferred: true));
                    remarks.Add("Target surfaces omitted: lower/upper planar targets were auto-generated at mesh min/max Z.");
                }

                return true;
            }

            // With two or more bases, none is inferred; their order is whatever OrderSurfaces
            // returned.
            for (var i = 0; i < orderedBases.Count; i++)
            {
                baseLayers.Add(new SurfaceLayerSpec(orderedBases[i].Surface, orderedBases[i].RepresentativeZ, isInferred: false));
            }

            // Explicit targets pair with bases index by index, both lists ordered by the same
            // mode.
            if (hasTargets)
            {
                for (var i = 0; i < orderedTargets.Count; i++)
                {
                    targetLayers.Add(new SurfaceLayerSpec(orderedTargets[i].Surface, orderedTargets[i].RepresentativeZ, isInferred: false));
                }

                return true;
            }

            // Auto-infer target stack: bed=min Z, top=max Z (edges are exact mesh bounds).
            // Only the interior targets are derived from the base surface elevations.
            for (var i = 0; i < orderedBases.Count; i++)
            {
                // For example, bases at representative Z 2, 10 and 25 on a mesh spanning Z 0 to 30
                // give target planes at Z 0, 10 and 30. The outer targets snap to the mesh bounds,
                // while the inner ones keep the base elevation.
                double inferredZ;
                if (i == 0)
                    inferredZ = bounds.Min.Z;
                else if (i == orderedBases.Count - 1)
                    inferredZ = bounds.Max.Z;
                else
                    inferredZ = orderedBases[i].RepresentativeZ;
                targetLayers.Add(new SurfaceLayerSpec(CreateFallbackPlaneSurface(bounds, inferredZ), inferredZ, isInferred: true));
            }

            remarks.Add("Target surfaces omitted: planar target stack was inferred from mesh min/max Z and intermediate base surface elevations.");
            return true;
        }

        /// <summary>
        /// Wraps every input surface with a representative Z and sorts by that Z only in Auto Z
        /// mode; the count never changes. List.Sort is not stable, so surfaces with equal Z may
        /// come out in either order.
        /// </summary>
        private static List<OrderedSurfaceSpec> OrderSurfaces(List<Surface> surfaces, int orderingMode, BoundingBox meshBounds, List<string> warnings, string label)
        {
            var ordered = new List<OrderedSurfaceSpec>(surfaces.Count);
            for (var i = 0; i < surfaces.Count; i++)
            {
                var surface = surfaces[i];
                // A null surface or an unusable bounding box uses the mesh centre Z instead, which
                // places that surface mid-stack when sorting.
                var representativeZ = GetRepresentativeZ(surface, meshBounds.Center.Z, out var usedFallback);
                if (usedFallback)
                {
                    warnings.Add($"{label} surface at index {i} had invalid bounding box; mesh center Z was used for ordering.");
                }

                ordered.Add(new OrderedSurfaceSpec(surface, representativeZ));
            }

            if (orderingMode == OrderingAutoZ)
            {
                ordered.Sort((a, b) => a.RepresentativeZ.CompareTo(b.RepresentativeZ));
            }

            return ordered;
        }

        /// <summary>
        /// Returns the Z of the surface's bounding-box centre; for example, a surface spanning Z 2
        /// to 8 gives 5. A null surface or an invalid or non-finite box returns the fallback and
        /// sets usedFallback.
        /// </summary>
        private static double GetRepresentativeZ(Surface surface, double fallback, out bool usedFallback)
        {
            usedFallback = false;
            if (surface == null)
            {
                usedFallback = true;
                return fallback;
            }

            var bounds = surface.GetBoundingBox(true);
            if (!bounds.IsValid || !RhinoMath.IsValidDouble(bounds.Center.Z))
            {
                usedFallback = true;
                return fallback;
            }

            return bounds.Center.Z;
        }

        /// <summary>
        /// Increments each counter whose flag is set. Interlocked is needed because the parallel
        /// mapping branch calls this from many threads on the same captured counters.
        /// </summary>
        private static void AccumulateWarningCounts(
            MapWarningFlags flags,
            ref int xyClampedCount,
            ref int collapsedBandCount,
            ref int aboveClampCount,
            ref int monotonicAdjustedCount)
        {
            if ((flags & MapWarningFlags.XYClamped) != 0)
            {
                System.Threading.Interlocked.Increment(ref xyClampedCount);
            }

            if ((flags & MapWarningFlags.CollapsedBand) != 0)
            {
                System.Threading.Interlocked.Increment(ref collapsedBandCount);
            }

            if ((flags & MapWarningFlags.AboveClamp) != 0)
            {
                System.Threading.Interlocked.Increment(ref aboveClampCount);
            }

            if ((flags & MapWarningFlags.MonotonicAdjusted) != 0)
            {
                System.Threading.Interlocked.Increment(ref monotonicAdjustedCount);
            }
        }

        /// <summary>
        /// Posts one message per non-zero count and nothing for zero. The above-clamp count is only
        /// a remark, while the other three are warnings.
        /// </summary>
        private void AddMapWarningSummaries(int xyClampedCount, int collapsedBandCount, int aboveClampCount, int monotonicAdjustedCount)
        {
            if (xyClampedCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"XY sample points were clamped for {xyClampedCount} vertices.");
            }

            if (collapsedBandCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Collapsed source bands were stabilized for {collapsedBandCount} vertices.");
            }

            if (monotonicAdjustedCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Local source layer monotonic correction was applied for {monotonicAdjustedCount} vertices.");
            }

            if (aboveClampCount > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Full-strength morph was applied above the top clamp for {aboveClampCount} vertices.");
            }
        }

        /// <summary>
        /// Builds a horizontal plane surface at the given Z whose X and Y extents come from the
        /// mesh bounds, padded on every side by 30% of the bounding-box diagonal.
        /// </summary>
        private static Surface CreateFallbackPlaneSurface(BoundingBox bounds, double z)
        {
            var box = bounds;
            // Inflate adds the amount to each side. For a 100 × 50 × 20 box the diagonal is about
            // 113.6, so about 34.1 is added to every side.
            box.Inflate(bounds.Diagonal.Length * 0.3);

            var minX = box.Min.X;
            var maxX = box.Max.X;
            var minY = box.Min.Y;
            var maxY = box.Max.Y;
            // This handles a degenerate box, such as a single point with a zero diagonal, by
            // widening it to one unit so the interval is not empty.
            if (Math.Abs(maxX - minX) < 1e-9)
            {
                minX -= 0.5;
                maxX += 0.5;
            }

            if (Math.Abs(maxY - minY) < 1e-9)
            {
                minY -= 0.5;
                maxY += 0.5;
            }

            var plane = new Plane(new Point3d(0.0, 0.0, z), Vector3d.ZAxis);
            return new PlaneSurface(plane, new Interval(minX, maxX), new Interval(minY, maxY));
        }

        /// <summary>
        /// Copies non-blank warnings into the set; a null source is ignored, and duplicates
        /// collapse because the set is case-insensitive.
        /// </summary>
        private static void AddWarnings(IEnumerable<string> source, HashSet<string> targetSet)
        {
            if (source == null)
            {
                return;
            }

            foreach (var warning in source)
            {
                if (!string.IsNullOrWhiteSpace(warning))
                {
                    targetSet.Add(warning);
                }
            }
        }

        /// <summary>
        /// Logs base and target Z for each layer pair, marking each surface as inferred or input;
        /// it only walks the shorter of the two lists.
        /// </summary>
        private static void LogResolvedStacks(IReadOnlyList<SurfaceLayerSpec> baseLayers, IReadOnlyList<SurfaceLayerSpec> targetLayers)
        {
            if (baseLayers == null || targetLayers == null)
            {
                return;
            }

            var layerCount = Math.Min(baseLayers.Count, targetLayers.Count);
            GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Resolved layers: {layerCount}", 200);
            for (var i = 0; i < layerCount; i++)
            {
                var baseLabel = baseLayers[i].IsInferred ? "inferred" : "input";
                var targetLabel = targetLayers[i].IsInferred ? "inferred" : "input";
                GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Layer {i}: baseZ={baseLayers[i].ReferenceZ:F3} ({baseLabel}), targetZ={targetLayers[i].ReferenceZ:F3} ({targetLabel})", 400);
            }
        }

        /// <summary>
        /// Fits a NURBS patch through the highest naked boundary loop, rebuilds it, and extends it
        /// to cover the mesh footprint plus a margin. It falls back to a flat plane at max Z when
        /// there is no loop, and at the loop's average Z when patching fails.
        /// </summary>
        private static Surface AutoGenerateTopSurface(Mesh mesh, BoundingBox bounds, out string remark)
        {
            remark = null;
            var loop = FindTopLoopIndices(mesh);
            // Fewer than three loop vertices cannot bound a patch.
            if (loop == null || loop.Count < 3)
            {
                remark = "Auto-generation of top surface failed: no valid top naked edge loop found. Falling back to flat plane.";
                return CreateFallbackPlaneSurface(bounds, bounds.Max.Z);
            }

            var points = new List<Point3d>(loop.Count);
            foreach (var vIdx in loop)
            {
                points.Add(mesh.Vertices.Point3dAt(vIdx));
            }

            // The polyline is closed by repeating the first point unless the ends already lie
            // within 1e-6 of each other.
            if (points[0].DistanceTo(points[points.Count - 1]) > 1e-6)
            {
                points.Add(points[0]); // Close the loop
            }

            var polyline = new Polyline(points);
            var polyCurve = polyline.ToPolylineCurve();
            var inputGeometry = new List<GeometryBase> { polyCurve };
            // Each loop point is also passed on its own as a point constraint for the patch,
            // alongside the closed curve.
            foreach (var pt in points) inputGeometry.Add(new Point(pt));

            // Once a loop exists, fallback planes sit at the loop's average height rather than at
            // the mesh's max Z.
            var avgZ = points.Average(p => p.Z);
            try
            {
                var absoluteTolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

                // 1. Create patch and rebuild it heavily:
                const int uSpans = 12;
                const int vSpans = 12;
                const int rebuildDegree = 3;
                const int rebuildControlPoints = 15;

                // Step A: Create patch
                var brep = Brep.CreatePatch(inputGeometry, uSpans, vSpans, absoluteTolerance);
                if (brep != null && brep.Faces.Count > 0)
                {
                    // The face's underlying surface is duplicated so the patch surface is
                    // independent of the Brep it came from.
                    var patchSurface = brep.Faces[0].UnderlyingSurface().Duplicate() as Surface;
                    if (patchSurface == null)
                    {
                        return CreateFallbackPlaneSurface(bounds, avgZ);
                    }

                    var nurbsPatch = patchSurface.ToNurbsSurface();

                    // Step B: Heavily rebuild for flexibility
                    nurbsPatch = nurbsPatch.Rebuild(rebuildDegree, rebuildDegree, rebuildControlPoints, rebuildControlPoints) ?? nurbsPatch;

                    // Step C & D: Minimal Surface Extend Logic
                    var patchSurfaceBounds = patchSurface.GetBoundingBox(true);
                    // The margin is 5% of the mesh diagonal; for example, a diagonal of 100 gives
                    // 5.
                    var bufferDistance = bounds.Diagonal.Length * 0.05;

                    // Each amount is how far the patch falls short of the buffered mesh bounds, or
                    // zero if it already covers them. For example, a mesh max Y of 50 with a
                    // buffer of 5 against a patch max Y of 48 gives 7.
                    var extendU1 = Math.Max(0.0, (bounds.Max.Y + bufferDistance) - patchSurfaceBounds.Max.Y);
                    var extendV0 = Math.Max(0.0, patchSurfaceBounds.Min.Y - (bounds.Min.Y - bufferDistance));
                    var extendU0 = Math.Max(0.0, (bounds.Max.X + bufferDistance) - patchSurfaceBounds.Max.X);
                    var extendV1 = Math.Max(0.0, patchSurfaceBounds.Min.X - (bounds.Min.X - bufferDistance));

                    // Each shortfall extends one iso side smoothly; a null result or a non-NURBS
                    // result keeps the previous surface.
                    if (extendU1 > 0.0) nurbsPatch = nurbsPatch.Extend(IsoStatus.North, extendU1, true) as NurbsSurface ?? nurbsPatch;
                    if (extendV0 > 0.0) nurbsPatch = nurbsPatch.Extend(IsoStatus.South, extendV0, true) as NurbsSurface ?? nurbsPatch;
                    if (extendU0 > 0.0) nurbsPatch = nurbsPatch.Extend(IsoStatus.East, extendU0, true) as NurbsSurface ?? nurbsPatch;
                    if (extendV1 > 0.0) nurbsPatch = nurbsPatch.Extend(IsoStatus.West, extendV1, true) as NurbsSurface ?? nurbsPatch;

                    remark = "Auto-generated top surface via patch + Rebuild(12 spans) + Minimal Surface.Extend(Buffer 5%).";
                    return nurbsPatch;
                }
            }
            catch
            {
                // fall through to fallback
            }

            remark = "Auto-generation of top surface via patch/extend failed. Falling back to simple plane.";
            return CreateFallbackPlaneSurface(bounds, avgZ);
        }

        /// <summary>
        /// Returns the mesh vertex indices of the naked boundary chain with the highest average Z,
        /// in walk order, or null when there are no naked vertices or no chain of at least three.
        /// </summary>
        private static List<int> FindTopLoopIndices(Mesh mesh)
        {
            if (mesh == null) return null;
            var nakedEdges = mesh.GetNakedEdgePointStatus();
            if (nakedEdges == null) return null;

            var nakedIndices = new List<int>();
            for (int i = 0; i < nakedEdges.Length; i++)
            {
                if (nakedEdges[i]) nakedIndices.Add(i);
            }

            // A closed mesh has no naked vertices, so callers fall back to flat planes or skip
            // refinement.
            if (nakedIndices.Count == 0) return null;

            var topo = mesh.TopologyEdges;
            var topoVertexList = mesh.TopologyVertices;
            // The shared `used` set keeps each mesh vertex in at most one chain across all walks.
            var used = new HashSet<int>();
            var loops = new List<List<int>>();

            foreach (var startIndex in nakedIndices)
            {
                if (used.Contains(startIndex)) continue;

                var currentLoop = new List<int>();
                int current = startIndex;
                // Greedy walk: from the current vertex, step to the first unused naked mesh vertex
                // across a boundary edge, stopping when no such neighbour remains.
                while (current != -1)
                {
                    used.Add(current);
                    currentLoop.Add(current);

                    // The walk moves through topology vertices and edges, then maps back to mesh
                    // vertex indices, because naked status is reported per mesh vertex.
                    int topoIdx = topoVertexList.TopologyVertexIndex(current);
                    var connectedEdges = topoVertexList.ConnectedEdges(topoIdx);
                    int next = -1;
                    foreach (var ceIdx in connectedEdges)
                    {
                        // A boundary edge must have exactly 1 connected face
                        if (mesh.TopologyEdges.GetConnectedFaces(ceIdx).Length == 1)
                        {
                            var tPoints = topo.GetTopologyVertices(ceIdx);
                            // Takes the far end of the boundary edge relative to the current
                            // topology vertex.
                            int otherTopoVert = (tPoints.I == topoIdx) ? tPoints.J : tPoints.I;
                            var otherMeshVerts = topoVertexList.MeshVertexIndices(otherTopoVert);
                            foreach (var nextIdx in otherMeshVerts)
                            {
                                if (nakedEdges[nextIdx] && !used.Contains(nextIdx))
                                {
                                    next = nextIdx;
                                    break;
                                }
                            }
                        }
                        // The first qualifying neighbour ends the edge scan, so the walk never
                        // branches.
                        if (next != -1) break;
                    }

                    current = next;
                }

                // Chains of one or two vertices are dropped as too short to form a loop.
                if (currentLoop.Count > 2) loops.Add(currentLoop);
            }

            if (loops.Count == 0) return null;

            // Select loop with highest average Z
            return loops.OrderByDescending(l => l.Average(idx => mesh.Vertices.Point3dAt(idx).Z)).FirstOrDefault();
        }

        /// <summary>
        /// For each top-loop vertex, stores how far its forward-mapped Z falls short of the upper
        /// target at the mapped XY. It also stores the mapped XY footprint as a closed curve at Z =
        /// 0, plus the distance, on data. The mesh itself is not moved, and an early return leaves
        /// the refinement properties unset.
        /// </summary>
        private static void CalculateReversibleRefinement(Mesh mesh, NonPlanarTransformData data, double distance)
        {
            if (mesh == null || data == null || data.TargetUpper == null) return;

            var loopIndices = FindTopLoopIndices(mesh);
            if (loopIndices == null || loopIndices.Count == 0) return;

            var projectedPoints = new List<Point3d>(loopIndices.Count);
            var offsets = new List<double>(loopIndices.Count);

            // The mapping flags from these probe calls are ignored and are not added to the vertex
            // counts.
            MapWarningFlags flags = default;
            foreach (var idx in loopIndices)
            {
                var p = (Point3d)mesh.Vertices[idx];
                // Map the point to the "base" (sliceable) layer using forward mapping
                // This gives us the coordinate where the layer should be determined.
                var mappedP = data.MapForward(p, out flags);

                // Find the Z on the target (top) layer at this mapped XY
                var targetZ = data.TargetUpper.InterpolateZ(mappedP.X, mappedP.Y, data.InterpolationMode);

                // The offset needed is the difference between target and current mapped Z
                offsets.Add(targetZ - mappedP.Z);

                // Project the mapped point to the XY plane (Z=0)
                projectedPoints.Add(new Point3d(mappedP.X, mappedP.Y, 0.0));
            }

            // Ensure closed loop for the curve
            if (projectedPoints.Count > 1)
            {
                // Repeating the first offset with the first point keeps the offsets index-aligned
                // with the curve vertices. For example, a loop mapped to Z 19.6 under a target at
                // Z 20 stores an offset of 0.4 at both ends.
                projectedPoints.Add(projectedPoints[0]);
                offsets.Add(offsets[0]);
            }

            // These three values are written together, so anything reading the refinement sees a
            // curve, its matching offsets and the blend distance.
            data.RefinementCurve = new PolylineCurve(projectedPoints);
            data.RefinementOffsets = offsets;
            data.RefinementDistance = distance;
            GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Calculated reversible refinement for {loopIndices.Count} vertices. Distance: {distance}", 100);
        }

        /// <summary>
        /// Checks each layer at the centre XY of the bounds by mapping the point on base layer i
        /// forward and logging how far it lands from target layer i. For example, base 12.3, target
        /// 10 and mapped 10.0 give err 0.000.
        /// </summary>
        private static void LogCenterLayerDiagnostics(
            NonPlanarTransformData data,
            BoundingBox bounds,
            int interpolationMode)
        {
            if (data == null || data.BaseLayers == null || data.TargetLayers == null)
            {
                return;
            }

            // Only layer pairs that exist in both lists are checked; a count of zero logs nothing.
            var usableLayerCount = Math.Min(data.BaseLayers.Count, data.TargetLayers.Count);
            if (usableLayerCount <= 0)
            {
                return;
            }

            var centerX = bounds.Center.X;
            var centerY = bounds.Center.Y;
            GlobalDebugger.LogLimited("nonplanar_planar", $"[nonplanar] Center diagnostics @ ({centerX:F3},{centerY:F3})", 200);

            // Flags from these diagnostic calls are discarded.
            MapWarningFlags flags = default;
            for (var i = 0; i < usableLayerCount; i++)
            {
                var baseZ = data.BaseLayers[i].InterpolateZ(centerX, centerY, interpolationMode);
                var targetZ = data.TargetLayers[i].InterpolateZ(centerX, centerY, interpolationMode);
                var centerPoint = new Point3d(centerX, centerY, baseZ);

                var mappedForward = data.MapForward(centerPoint, out flags);
                var forwardError = mappedForward.Z - targetZ;

                GlobalDebugger.LogLimited(
                    "nonplanar_planar",
                    $"[nonplanar] Layer {i} center: base={baseZ:F3}, target={targetZ:F3}, mapped(base)={mappedForward.Z:F3}, err={forwardError:F3}",
                    400);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            // Icon shown for the component on the Grasshopper canvas and in the toolbar.
            get { return Resources.FDM_makePlanar; }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
        /// would break existing files.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("4fa3f7b8-91a2-4dd8-9cc6-4f7037d246f1"); }
        }

        public override GH_Exposure Exposure
        {
            // Places the component in the secondary section of its Utils panel.
            get { return GH_Exposure.secondary; }
        }
    }
}
