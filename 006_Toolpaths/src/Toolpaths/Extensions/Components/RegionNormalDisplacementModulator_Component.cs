/*
 * Displaces a polyline toolpath sideways along in-plane normals, scaling each vertex's distance by
 * a 0–1 mask built from closed region meshes and reduced by optional exclusion meshes.
 * SolveInstance reads and clamps the inputs and hands them to ApplyToToolpath. That method builds
 * per-region falloff masks, combines them and subtracts the exclusions, then shapes the result.
 * Next it maps the distance list onto vertices, either directly or through the angular "unstagger"
 * remapping per inferred vase layer. Finally it merges the new offsets with any displacement
 * stored in the toolpath's Parameters by an earlier run and stores the new base and displacement
 * for the next one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Extensions.Components
{
    /// <summary>
    /// Grasshopper component that works on a duplicate of the incoming ToolpathData and writes the
    /// combined displacement state back into that duplicate's Parameters dictionary.
    /// </summary>
    public class RegionNormalDisplacementModulator_Component : GH_Component
    {
        /// <summary>
        /// Shared small threshold: the point-in-mesh tolerance, the falloff below which edges are
        /// hard, the mask value above which a vertex counts as region-active, and the smallest
        /// accepted mask power.
        /// </summary>
        private const double DefaultTolerance = 1e-6;
        /// <summary>
        /// Parameters key for the undisplaced vertex positions. A later instance reads it back so
        /// repeated displacements start from the same base instead of piling up on already moved
        /// points.
        /// </summary>
        private const string BaseKey = "normal.displacement.base";
        /// <summary>
        /// Parameters key for the total displacement vector per vertex currently applied on top of
        /// the base vertices. Add mode sums onto it and Replace mode blends it away by the mask.
        /// </summary>
        private const string CurrentKey = "normal.displacement.current";

        /// <summary>
        /// Integer values match the "Mode" input, which is clamped into 0..1 before the cast.
        /// </summary>
        private enum DisplacementMode
        {
            Replace = 0,
            Add = 1,
        }

        /// <summary>
        /// Integer values match the "Combination Mode" input. ClampCombinationMode maps values
        /// outside 0..3 onto the nearest end.
        /// </summary>
        private enum CombinationMode
        {
            Auto = 0,
            Or = 1,
            And = 2,
            Subtract = 3,
        }

        public override Guid ComponentGuid => new Guid(
            "a1ab9d8e-e9f9-447e-9d12-8d0611989f5d"
        );

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public RegionNormalDisplacementModulator_Component()
            : base(
                "Modulator: Region Normal Displacement",
                "Mod RNDisp",
                "Displaces a toolpath along local normals, with the effect limited and shaped by closed mesh regions.",
                "Toolpaths",
                "Modulators"
            ) { }

        /// <summary>
        /// Inputs are read by index in SolveInstance, so the order of registration here fixes the
        /// indices 0–19 used there and in the pManager[n].Optional lines.
        /// </summary>
        protected override void RegisterInputParams(
            GH_InputParamManager pManager
        )
        {
            pManager.AddGenericParameter(
                "Input",
                "T",
                "Toolpath to modulate.",
                GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                "Distances",
                "D",
                "Displacement distance per vertex (list) or single constant "
                    + "(in model units).",
                GH_ParamAccess.list
            );
            pManager.AddMeshParameter(
                "Region Meshes",
                "R",
                "Closed meshes defining where the displacement is active. "
                    + "Multiple meshes are supported.",
                GH_ParamAccess.list
            );
            // With no region meshes, BuildCombinedRegionMask returns an all-ones mask, so the
            // displacement applies everywhere.
            pManager[2].Optional = true;
            pManager.AddPlaneParameter(
                "Plane",
                "P",
                "Reference plane controlling the normal direction.",
                GH_ParamAccess.item
            );
            pManager[3].Optional = true;
            // Default is Wrap. SolveInstance clamps the value into the enum's range from Constant
            // (0) to NormalizedInterpolated before casting.
            pManager.AddIntegerParameter(
                "Vertex Mapping",
                "VMap",
                "Distance mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, "
                    + "3=RepeatLast, 4=Normalized-Stepped, "
                    + "5=Normalized-Interpolated).",
                GH_ParamAccess.item,
                (int)ModulatorUtils.VertexMappingStrategy.Wrap
            );
            pManager.AddIntegerParameter(
                "Mode",
                "M",
                "Displacement mode (0=Replace existing normal displacement, "
                    + "1=Add to existing normal displacement).",
                GH_ParamAccess.item,
                (int)DisplacementMode.Add
            );
            pManager.AddBooleanParameter(
                "Invert",
                "Inv",
                "Invert the region mask before shaping.",
                GH_ParamAccess.item,
                false
            );
            pManager[6].Optional = true;
            pManager.AddNumberParameter(
                "Falloff",
                "F",
                "Falloff distance near the region boundary. 0 creates a hard "
                    + "edge.",
                GH_ParamAccess.item,
                0.0
            );
            pManager[7].Optional = true;
            // Read as a list and resolved per region by GetFalloffModeForRegion. When the list is
            // empty every region uses the centered mode.
            pManager.AddIntegerParameter(
                "Falloff Mode",
                "FMode",
                "Falloff mode per region (0=Inside, 1=Centered, 2=Outside). "
                    + "If fewer values are supplied, the last value repeats.",
                GH_ParamAccess.list
            );
            pManager[8].Optional = true;
            pManager.AddIntegerParameter(
                "Combination Mode",
                "CMode",
                "How multiple regions are combined "
                    + "(0=Auto, 1=OR, 2=AND, 3=SUBTRACT). Auto uses OR, also "
                    + "when inverted.",
                GH_ParamAccess.item,
                0
            );
            pManager[9].Optional = true;
            pManager.AddNumberParameter(
                "Mask Strength",
                "S",
                "Blend between no mask (0) and the shaped region mask (1).",
                GH_ParamAccess.item,
                1.0
            );
            pManager[10].Optional = true;
            pManager.AddNumberParameter(
                "Mask Floor",
                "Min",
                "Minimum shaped mask value. Use values above 0 to keep some "
                    + "displacement outside the region.",
                GH_ParamAccess.item,
                0.0
            );
            pManager[11].Optional = true;
            pManager.AddNumberParameter(
                "Mask Ceiling",
                "Max",
                "Maximum shaped mask value. Use values below 1 to cap the "
                    + "region effect.",
                GH_ParamAccess.item,
                1.0
            );
            pManager[12].Optional = true;
            pManager.AddNumberParameter(
                "Mask Power",
                "Pow",
                "Power curve for the region mask. Values above 1 sharpen; "
                    + "values below 1 soften.",
                GH_ParamAccess.item,
                1.0
            );
            pManager[13].Optional = true;
            // When true, distances come from MapUnstaggeredScalarsToVerticesSafe, which groups
            // region-active vertices into layers by unwrapped angle around the plane origin.
            // Otherwise the chosen vertex mapping strategy is used.
            pManager.AddBooleanParameter(
                "Unstagger",
                "Unstag",
                "Remap distance indices per virtual vase layer to cancel "
                    + "staggered sampling.",
                GH_ParamAccess.item,
                false
            );
            pManager[14].Optional = true;
            pManager.AddIntegerParameter(
                "Unstagger Divisions",
                "UDiv",
                "Angular samples per virtual vase layer for pattern lists. "
                    + "Use 0 to shift only region-active control points.",
                GH_ParamAccess.item,
                0
            );
            pManager[15].Optional = true;
            // Clamped to at least 1 in SolveInstance. Layer k gets the offset (k wrapped by this
            // cycle) times Layer Offset, so with 2 even layers are unchanged and odd layers are
            // shifted.
            pManager.AddIntegerParameter(
                "Unstagger Cycle",
                "UCyc",
                "Layer cycle length for distance index offsets. Use 2 to "
                    + "alternate unchanged/shifted layers.",
                GH_ParamAccess.item,
                2
            );
            pManager[16].Optional = true;
            pManager.AddIntegerParameter(
                "Layer Offset",
                "LOff",
                "Wrapped input-distance index offset for each shifted layer. "
                    + "Example: pattern 1100 with LOff=2 becomes 0011 on every "
                    + "second layer.",
                GH_ParamAccess.item,
                1
            );
            pManager[17].Optional = true;
            pManager.AddIntegerParameter(
                "Base Offset",
                "BOff",
                "Constant wrapped input-distance index offset applied to all "
                    + "virtual layers.",
                GH_ParamAccess.item,
                0
            );
            pManager[18].Optional = true;
            // Exclusion masks are always combined with OR and never inverted, then multiplied out
            // of the region mask before shaping.
            pManager.AddMeshParameter(
                "Exclusion Meshes",
                "X",
                "Closed meshes where this component must not apply "
                    + "displacement. Use as a secondary subtractive mask.",
                GH_ParamAccess.list
            );
            pManager[19].Optional = true;
        }

        /// <summary>
        /// The four list outputs are per vertex and line up with the output polyline's vertices.
        /// They are empty when ApplyToToolpath returns before filling them.
        /// </summary>
        protected override void RegisterOutputParams(
            GH_OutputParamManager pManager
        )
        {
            pManager.AddGenericParameter(
                "Output",
                "T",
                "Modulated Toolpath.",
                GH_ParamAccess.item
            );
            pManager.AddNumberParameter(
                "Mask",
                "Mask",
                "Final per-vertex mask after region combination, inversion, "
                    + "and shaping.",
                GH_ParamAccess.list
            );
            pManager.AddNumberParameter(
                "Applied Distances",
                "AD",
                "Per-vertex displacement distances after mask shaping.",
                GH_ParamAccess.list
            );
            pManager.AddIntegerParameter(
                "Virtual Layer",
                "L",
                "Inferred virtual vase layer index per vertex.",
                GH_ParamAccess.list
            );
            pManager.AddIntegerParameter(
                "Distance Index",
                "DI",
                "Distance list index used per vertex after unstagger "
                    + "remapping.",
                GH_ParamAccess.list
            );
        }

        /// <summary>
        /// Reads all inputs first and rejects a non-toolpath afterwards. Numeric inputs are clamped
        /// here or in the helpers, so ApplyToToolpath receives values in a known range.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Stopwatch sw = Stopwatch.StartNew();
            IGH_Goo input = null;
            if (!DA.GetData(0, ref input))
                return;

            var distances = new List<double>();
            DA.GetDataList(1, distances);

            var regionMeshes = new List<Mesh>();
            DA.GetDataList(2, regionMeshes);

            var plane = Plane.WorldXY;
            DA.GetData(3, ref plane);

            // Out-of-range integers are clamped, not rejected: for example 9 becomes
            // NormalizedInterpolated (5) and -2 becomes Constant (0).
            int vmsVal = (int)ModulatorUtils.VertexMappingStrategy.Wrap;
            DA.GetData(4, ref vmsVal);
            vmsVal = Math.Max(
                0,
                Math.Min((int)ModulatorUtils.VertexMappingStrategy.NormalizedInterpolated, vmsVal)
            );
            var vms = (ModulatorUtils.VertexMappingStrategy)vmsVal;

            // The initial value only matters if GetData fails. The registered default for this
            // input is Add.
            int modeVal = (int)DisplacementMode.Replace;
            DA.GetData(5, ref modeVal);
            modeVal = Math.Max(
                (int)DisplacementMode.Replace,
                Math.Min((int)DisplacementMode.Add, modeVal)
            );
            var mode = (DisplacementMode)modeVal;

            bool invert = false;
            DA.GetData(6, ref invert);

            double falloff = 0.0;
            DA.GetData(7, ref falloff);
            // Negative falloff becomes 0, which EvaluateFalloffValue treats as a hard
            // inside/outside edge.
            falloff = Math.Max(0.0, falloff);

            var falloffModes = new List<int>();
            DA.GetDataList(8, falloffModes);

            int combinationModeVal = (int)CombinationMode.Auto;
            DA.GetData(9, ref combinationModeVal);
            var combinationMode = ClampCombinationMode(combinationModeVal);

            double maskStrength = 1.0;
            DA.GetData(10, ref maskStrength);
            // Floor and ceiling are not clamped here. ShapeMask clamps them to 0..1 and swaps them
            // when reversed.
            maskStrength = RhinoMath.Clamp(maskStrength, 0.0, 1.0);

            double maskFloor = 0.0;
            DA.GetData(11, ref maskFloor);

            double maskCeiling = 1.0;
            DA.GetData(12, ref maskCeiling);

            double maskPower = 1.0;
            DA.GetData(13, ref maskPower);
            // Zero, negative, NaN or infinite powers fall back to 1 (no reshaping). This keeps
            // Math.Pow in ShapeMask from producing infinities for zero mask values.
            if (
                maskPower <= DefaultTolerance
                || double.IsNaN(maskPower)
                || double.IsInfinity(maskPower)
            )
                maskPower = 1.0;

            bool unstagger = false;
            DA.GetData(14, ref unstagger);

            int unstaggerDivisions = 0;
            DA.GetData(15, ref unstaggerDivisions);

            int unstaggerCycle = 2;
            DA.GetData(16, ref unstaggerCycle);
            // A cycle below 1 would make WrapIndex return 0 for every layer anyway. Clamping keeps
            // the value meaningful for the layer offset.
            unstaggerCycle = Math.Max(1, unstaggerCycle);

            int unstaggerStep = -1;
            DA.GetData(17, ref unstaggerStep);

            int unstaggerBaseOffset = 0;
            DA.GetData(18, ref unstaggerBaseOffset);

            var exclusionMeshes = new List<Mesh>();
            DA.GetDataList(19, exclusionMeshes);

            // The pattern match also binds tgoo for the call below. A null input fails the match
            // as well.
            if (!(input is ToolpathGoo tgoo))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Input must be a Toolpath."
                );
                return;
            }

            // Each out array is either null or has one entry per polyline vertex. The
            // null-coalescing in the SetDataList calls below turns a null into an empty list.
            ToolpathGoo result = ApplyToToolpath(
                tgoo,
                distances,
                regionMeshes,
                plane,
                vms,
                mode,
                invert,
                falloff,
                falloffModes,
                combinationMode,
                maskStrength,
                maskFloor,
                maskCeiling,
                maskPower,
                unstagger,
                unstaggerDivisions,
                unstaggerCycle,
                unstaggerStep,
                unstaggerBaseOffset,
                exclusionMeshes,
                out double[] finalMask,
                out double[] appliedDistances,
                out int[] virtualLayers,
                out int[] distanceIndices
            );
            DA.SetData(0, result);
            DA.SetDataList(1, finalMask ?? Array.Empty<double>());
            DA.SetDataList(2, appliedDistances ?? Array.Empty<double>());
            DA.SetDataList(3, virtualLayers ?? Array.Empty<int>());
            DA.SetDataList(4, distanceIndices ?? Array.Empty<int>());
            GlobalDebugger.Log(
                $"[RegionNormalDisplacement] Total SolveInstance time: "
                    + $"{sw.Elapsed.TotalMilliseconds:F2} ms"
            );
        }

        /// <summary>
        /// Pipeline order: duplicate data, validate geometry and distances, build region and
        /// exclusion masks, shape the mask, map distances, compute normals, read previous state,
        /// combine, sync the closing vertex, rebuild geometry, store state. Each early return
        /// leaves the remaining out arrays null.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(
            ToolpathGoo tgoo,
            IList<double> distances,
            IList<Mesh> regionMeshes,
            Plane plane,
            ModulatorUtils.VertexMappingStrategy vms,
            DisplacementMode mode,
            bool invert,
            double falloff,
            IList<int> falloffModes,
            CombinationMode combinationMode,
            double maskStrength,
            double maskFloor,
            double maskCeiling,
            double maskPower,
            bool unstagger,
            int unstaggerDivisions,
            int unstaggerCycle,
            int unstaggerStep,
            int unstaggerBaseOffset,
            IList<Mesh> exclusionMeshes,
            out double[] finalMask,
            out double[] appliedDistances,
            out int[] virtualLayers,
            out int[] distanceIndices
        )
        {
            finalMask = null;
            appliedDistances = null;
            virtualLayers = null;
            distanceIndices = null;
            // Every change is made on this duplicate. The input goo is only returned as-is when
            // the geometry is not a polyline.
            ToolpathData td = tgoo.Value.Duplicate();
            Stopwatch timer = Stopwatch.StartNew();

            // Only PolylineCurve geometry is accepted, because the mask, normals and state arrays
            // are all indexed by polyline vertex.
            if (!(td.PathGeometry is PolylineCurve curve))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    "Toolpath is not a polyline. Insert a Tessellate modulator "
                        + "before applying displacement."
                );
                return tgoo;
            }

            Polyline polyline = curve.ToPolyline();
            // A single point has no tangent, so it is returned unchanged without reading any
            // distances or meshes.
            if (polyline.Count <= 1)
                return new ToolpathGoo(td);

            if (distances is null || distances.Count == 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    "No distances supplied; returning the input toolpath "
                        + "unchanged."
                );
                return new ToolpathGoo(td);
            }

            // Region warnings are raised only for regions (warnIfEmpty true). An empty exclusion
            // list is normal and stays silent.
            List<Mesh> validRegions = ExtractClosedMeshes(
                regionMeshes,
                "region",
                true,
                out List<string> regionWarnings
            );
            foreach (var warning in regionWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                td.Warnings.Add(warning);
            }

            List<Mesh> validExclusions = ExtractClosedMeshes(
                exclusionMeshes,
                "exclusion",
                false,
                out List<string> exclusionWarnings
            );
            foreach (var warning in exclusionWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                td.Warnings.Add(warning);
            }

            // Inversion and the chosen combination mode apply to the regions only. The result is
            // clamped to 0..1 per vertex.
            double[] rawRegionMask = BuildCombinedRegionMask(
                polyline,
                validRegions,
                falloff,
                falloffModes,
                invert,
                combinationMode
            );

            // When there are no exclusion meshes, an all-zero array leaves the region mask
            // unchanged in ApplyExclusionMask.
            double[] exclusionMask = validExclusions.Count > 0
                ? BuildCombinedRegionMask(
                    polyline,
                    validExclusions,
                    falloff,
                    falloffModes,
                    false,
                    CombinationMode.Or
                )
                : new double[polyline.Count];

            // Runs in place on rawRegionMask, so the unstagger mapping below sees the mask after
            // exclusions but before floor, ceiling, power and strength are applied.
            ApplyExclusionMask(rawRegionMask, exclusionMask);

            // For example raw 0.5, power 2, floor 0.2, ceiling 0.8 and strength 0.5 give 0.25,
            // then 0.35, then 0.675.
            finalMask = ShapeMask(
                rawRegionMask,
                maskStrength,
                maskFloor,
                maskCeiling,
                maskPower
            );

            GlobalDebugger.Log($"[RegionNormalDisplacement] Build and shape region mask: {timer.Elapsed.TotalMilliseconds:F2} ms");
            timer.Restart();

            // Both mapping paths report problems into these lists instead of adding runtime
            // messages themselves, so this method can also copy them into the toolpath's warnings
            // and errors.
            var remapWarnings = new List<string>();
            var remapErrors = new List<string>();
            // Unstagger uses the unshaped mask to decide which vertices are active, so a raised
            // Mask Floor does not make vertices outside the region join a layer group.
            double[] mappedScalars = unstagger
                ? MapUnstaggeredScalarsToVerticesSafe(
                    distances,
                    polyline,
                    rawRegionMask,
                    plane,
                    unstaggerDivisions,
                    unstaggerCycle,
                    unstaggerStep,
                    unstaggerBaseOffset,
                    remapWarnings,
                    remapErrors,
                    out virtualLayers,
                    out distanceIndices
                )
                : MapScalarsToVerticesSafe(
                    distances,
                    polyline,
                    vms,
                    remapWarnings,
                    remapErrors
                );
            GlobalDebugger.Log($"[RegionNormalDisplacement] MapScalarsToVerticesSafe: {timer.Elapsed.TotalMilliseconds:F2} ms");
            timer.Restart();
            foreach (string warning in remapWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                td.Warnings.Add(warning);
            }

            // Any mapping error leaves the geometry unchanged but returns the duplicate, so the
            // errors travel with the toolpath data.
            if (remapErrors.Any())
            {
                foreach (string error in remapErrors)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    td.Errors.Add(error);
                }
                return new ToolpathGoo(td);
            }

            // Without errors, a null here can still come from an empty distance list, which was
            // already rejected above.
            if (mappedScalars == null)
                return new ToolpathGoo(td);

            // The regular mapping path does not produce layer or index arrays, so the layer output
            // defaults to all zeros.
            virtualLayers = virtualLayers ?? Enumerable.Repeat(0, polyline.Count).ToArray();
            // Reported indices on the regular path are the vertex index capped at the last
            // distance. For example, with 3 distances vertex 5 reports 2. This caps the number and
            // does not follow the chosen strategy.
            distanceIndices = distanceIndices ?? Enumerable.Range(0, polyline.Count)
                .Select(i => Math.Min(i, Math.Max(0, distances.Count - 1)))
                .ToArray();
            // Normals come from the current polyline, which may already carry displacement from an
            // earlier run, while the offsets are added to the resolved base vertices below.
            Vector3d[] normals = ComputeNormals(polyline, plane);
            var newDisplacements = new Vector3d[polyline.Count];
            appliedDistances = new double[polyline.Count];
            // Applied distance = mapped distance × final mask. A mapped distance of 2 with mask
            // 0.675 moves the vertex 1.35 units along its normal.
            for (int i = 0; i < polyline.Count; i++)
            {
                double appliedDistance = mappedScalars[i] * finalMask[i];
                appliedDistances[i] = appliedDistance;
                newDisplacements[i] = normals[i] * appliedDistance;
            }

            var stateWarnings = new List<string>();
            // Returns base vertices and the previous displacement, both sized to the vertex count.
            // When no usable state exists the current geometry is the base and the previous
            // displacement is zero.
            ResolveExistingState(
                td,
                polyline,
                out Point3d[] baseVertices,
                out Vector3d[] previousDisplacement,
                stateWarnings
            );

            GlobalDebugger.Log($"[RegionNormalDisplacement] ResolveExistingState: {timer.Elapsed.TotalMilliseconds:F2} ms");
            timer.Restart();
            foreach (string warning in stateWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                td.Warnings.Add(warning);
            }

            // The final mask doubles as the replace weight, so in Replace mode old displacement is
            // only removed where this region is active.
            Vector3d[] combinedDisplacement = CombineDisplacements(
                newDisplacements,
                previousDisplacement,
                mode,
                finalMask
            );

            // A closed polyline repeats its first point as its last. Copying index 0 into the last
            // slot of every per-vertex array keeps the seam closed and the outputs consistent.
            if (polyline.IsClosed && combinedDisplacement.Length > 1)
            {
                combinedDisplacement[combinedDisplacement.Length - 1] =
                    combinedDisplacement[0];
                finalMask[finalMask.Length - 1] = finalMask[0];
                appliedDistances[appliedDistances.Length - 1] =
                    appliedDistances[0];
                virtualLayers[virtualLayers.Length - 1] = virtualLayers[0];
                distanceIndices[distanceIndices.Length - 1] = distanceIndices[0];
            }

            // Positions are rebuilt from base plus the total displacement rather than current
            // geometry plus the new offset, which is what lets Replace mode remove earlier
            // displacement.
            var outPts = new Point3d[polyline.Count];
            for (int i = 0; i < polyline.Count; i++)
            {
                outPts[i] = baseVertices[i] + combinedDisplacement[i];
            }

            td.PathGeometry = new PolylineCurve(new Polyline(outPts));
            // Must run after the geometry is rebuilt from the same arrays, so the stored state
            // always matches the emitted polyline vertex for vertex.
            StoreState(td, baseVertices, combinedDisplacement);
            GlobalDebugger.Log($"[RegionNormalDisplacement] StoreState and rebuild geometry: {timer.Elapsed.TotalMilliseconds:F2} ms");

            return new ToolpathGoo(td);
        }

        /// <summary>
        /// Filters a mesh list down to closed meshes and returns duplicates of them. Null entries
        /// are skipped silently and open meshes add a warning naming the label.
        /// </summary>
        private static List<Mesh> ExtractClosedMeshes(
            IEnumerable<Mesh> meshes,
            string label,
            bool warnIfEmpty,
            out List<string> warnings
        )
        {
            var valid = new List<Mesh>();
            warnings = new List<string>();

            // The null-list message always says "region". It is only added when warnIfEmpty is
            // set, which ApplyToToolpath passes for regions.
            if (meshes is null)
            {
                if (warnIfEmpty)
                {
                    warnings.Add(
                        "No region meshes provided; displacement is unmasked."
                    );
                }
                return valid;
            }

            foreach (Mesh mesh in meshes)
            {
                if (mesh is null)
                    continue;

                // Only closed meshes are kept because BuildMaskForRegion depends on
                // Mesh.IsPointInside, which needs a closed volume.
                if (!mesh.IsClosed)
                {
                    warnings.Add(
                        $"Ignoring open {label} Mesh. Region normal displacement "
                            + "requires closed meshes."
                    );
                    continue;
                }

                valid.Add(mesh.DuplicateMesh());
            }

            // An empty result for regions means BuildCombinedRegionMask returns an all-ones mask,
            // so the warning reports that the whole path is displaced.
            if (valid.Count == 0 && warnIfEmpty)
            {
                warnings.Add(
                    "No closed region meshes provided; displacement is "
                        + "unmasked."
                );
            }

            return valid;
        }

        /// <summary>
        /// Multiplies each region mask value by one minus the clamped exclusion value, in place.
        /// For example region 0.8 with exclusion 0.25 becomes 0.6, and full exclusion (1) forces 0.
        /// </summary>
        private static void ApplyExclusionMask(double[] rawMask, double[] exclusionMask)
        {
            if (rawMask == null || exclusionMask == null)
                return;

            // Uses the shorter length so mismatched arrays never index out of range. Values past
            // the shorter length are left untouched.
            int count = Math.Min(rawMask.Length, exclusionMask.Length);
            for (int i = 0; i < count; i++)
            {
                double filteredOut = 1.0 - RhinoMath.Clamp(exclusionMask[i], 0.0, 1.0);
                rawMask[i] = RhinoMath.Clamp(rawMask[i] * filteredOut, 0.0, 1.0);
            }
        }

        /// <summary>
        /// Builds one mask per region, folds them together left to right with the chosen operator,
        /// optionally inverts, clamps to 0..1 and copies the first value to the closing vertex. The
        /// fold order matters only for Subtract, where the first region is the base that the later
        /// ones cut away.
        /// </summary>
        private static double[] BuildCombinedRegionMask(
            Polyline polyline,
            IList<Mesh> regions,
            double falloff,
            IList<int> falloffModes,
            bool invert,
            CombinationMode combinationMode
        )
        {
            int n = polyline.Count;
            if (n == 0)
                return Array.Empty<double>();

            // No regions means no restriction: every vertex gets 1, and Invert is not applied in
            // this case.
            if (regions is null || regions.Count == 0)
            {
                return Enumerable.Repeat(1.0, n).ToArray();
            }

            var masks = new List<double[]>(regions.Count);
            for (int r = 0; r < regions.Count; r++)
            {
                int regionFalloffMode = GetFalloffModeForRegion(r, falloffModes);
                masks.Add(
                    BuildMaskForRegion(
                        polyline,
                        regions[r],
                        falloff,
                        regionFalloffMode
                    )
                );
            }

            // With invert on, the default stays OR: after inversion, OR of the inside masks gives
            // an intersection of the outsides, which keeps the area outside every region.
            CombinationMode effectiveCombinationMode =
                combinationMode == CombinationMode.Auto
                    ? CombinationMode.Or
                    : combinationMode;

            // The first mask is cloned instead of used directly, so the fold below never writes
            // into a per-region array.
            double[] combined = null;
            foreach (double[] mask in masks)
            {
                if (combined == null)
                {
                    combined = (double[])mask.Clone();
                    continue;
                }

                switch (effectiveCombinationMode)
                {
                    case CombinationMode.Or:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Max(combined[i], mask[i]);
                        }
                        break;
                    case CombinationMode.And:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Min(combined[i], mask[i]);
                        }
                        break;
                    // Clamped at zero per step. For example 0.7 minus 0.9 gives 0, and a later
                    // region cannot bring it back up.
                    case CombinationMode.Subtract:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Max(
                                0.0,
                                combined[i] - mask[i]
                            );
                        }
                        break;
                    // Unreachable after the Auto-to-Or mapping above. It repeats the OR rule as a
                    // fallback.
                    default:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Max(combined[i], mask[i]);
                        }
                        break;
                }
            }

            // Only reachable if the mask list were empty, which the region-count check above rules
            // out.
            if (combined == null)
                combined = new double[n];

            // Inversion follows the combination, so with OR it keeps vertices outside every
            // region. A vertex at 0.25 becomes 0.75.
            if (invert)
            {
                for (int i = 0; i < combined.Length; i++)
                {
                    combined[i] = 1.0 - combined[i];
                }
            }

            // Clamping guards against any mask value outside 0..1 left by the fold or by
            // inversion.
            for (int i = 0; i < combined.Length; i++)
            {
                combined[i] = RhinoMath.Clamp(combined[i], 0.0, 1.0);
            }

            if (polyline.IsClosed && combined.Length > 1)
            {
                combined[combined.Length - 1] = combined[0];
            }

            return combined;
        }

        /// <summary>
        /// Evaluates every vertex against one closed mesh. The signed distance to the surface is
        /// positive inside and negative outside, and EvaluateFalloffValue turns it into 0..1.
        /// </summary>
        private static double[] BuildMaskForRegion(
            Polyline polyline,
            Mesh region,
            double falloff,
            int falloffMode
        )
        {
            int n = polyline.Count;
            var perVertex = new double[n];

            // Iterations run in parallel. Each writes only its own slot in perVertex and only
            // reads the mesh, so results do not depend on scheduling.
            System.Threading.Tasks.Parallel.For(0, n, i =>
            {
                var pt = polyline[i];
                // The final false allows points within DefaultTolerance of the surface to count as
                // inside.
                bool inside = region.IsPointInside(
                    pt,
                    DefaultTolerance,
                    false
                );

                // If ClosestPoint fails and returns an invalid point, the distance is taken as 0,
                // which puts the vertex exactly on the boundary for the falloff ramp.
                Point3d closest = region.ClosestPoint(pt);
                double unsignedDistance = closest.IsValid
                    ? pt.DistanceTo(closest)
                    : 0.0;

                double signedDistance =
                    inside ? unsignedDistance : -unsignedDistance;

                perVertex[i] = EvaluateFalloffValue(
                    signedDistance,
                    inside,
                    falloff,
                    falloffMode
                );
            });

            // Keeps the duplicated closing vertex identical to the first even if floating-point
            // results differ at the seam.
            if (polyline.IsClosed && n > 1)
                perVertex[n - 1] = perVertex[0];

            return perVertex;
        }

        /// <summary>
        /// Per vertex: clamp to 0..1, raise to power, remap into floor..ceiling, then blend toward
        /// 1 by strength. Strength 0 therefore gives 1 everywhere (no masking), and strength 1
        /// gives the shaped value.
        /// </summary>
        private static double[] ShapeMask(
            double[] rawMask,
            double strength,
            double floor,
            double ceiling,
            double power
        )
        {
            if (rawMask is null)
                return null;

            floor = RhinoMath.Clamp(floor, 0.0, 1.0);
            ceiling = RhinoMath.Clamp(ceiling, 0.0, 1.0);
            // Reversed limits are swapped instead of rejected, so floor 0.9 with ceiling 0.1 acts
            // as 0.1..0.9.
            if (ceiling < floor)
            {
                double swap = ceiling;
                ceiling = floor;
                floor = swap;
            }

            var shaped = new double[rawMask.Length];
            for (int i = 0; i < rawMask.Length; i++)
            {
                double value = RhinoMath.Clamp(rawMask[i], 0.0, 1.0);
                // Power above 1 pulls mid values down (0.5² = 0.25) and power below 1 lifts them
                // (0.5^0.5 ≈ 0.71). The ends 0 and 1 stay fixed.
                value = Math.Pow(value, power);
                // Linear remap: raw 0 lands on floor and raw 1 on ceiling, so a floor above 0
                // keeps some displacement outside the region.
                value = floor + (ceiling - floor) * value;
                // Linear blend: value 0.35 with strength 0.5 gives 1 + 0.5 × (0.35 − 1) = 0.675.
                shaped[i] = 1.0 + strength * (value - 1.0);
            }

            return shaped;
        }

        /// <summary>
        /// Maps signed distance to a 0..1 weight. Mode 0 ramps inward from the surface, mode 1
        /// ramps across it (0.5 on the surface), and mode 2 ramps outward. Each ramp is falloff
        /// units wide.
        /// </summary>
        private static double EvaluateFalloffValue(
            double signedDistance,
            bool inside,
            double falloff,
            int mode
        )
        {
            mode = ClampFalloffMode(mode);
            // A falloff at or below the tolerance gives a hard edge: inside 1, outside 0, whatever
            // the mode.
            if (falloff <= DefaultTolerance)
                return inside ? 1.0 : 0.0;

            switch (mode)
            {
                // Inside ramp: with falloff 2, a point 1 unit inside gets 0.5 and points 2 or more
                // inside get 1. Outside is always 0.
                case 0:
                    return inside
                        ? RhinoMath.Clamp(signedDistance / falloff, 0.0, 1.0)
                        : 0.0;
                // Centered ramp: with falloff 2, a point 1 unit outside gets 0.5 − 0.25 = 0.25 and
                // a point 1 unit inside gets 0.75. The ramp spans falloff/2 on each side of the
                // surface.
                case 1:
                    return RhinoMath.Clamp(
                        0.5 + 0.5 * signedDistance / falloff,
                        0.0,
                        1.0
                    );
                // Outside ramp: with falloff 2, a point 1 unit outside gets 1 − 0.5 = 0.5 and
                // anything 2 or more units outside gets 0. Inside is always 1.
                case 2:
                    return inside
                        ? 1.0
                        : RhinoMath.Clamp(
                            1.0 + signedDistance / falloff,
                            0.0,
                            1.0
                        );
                default:
                    return inside ? 1.0 : 0.0;
            }
        }

        /// <summary>
        /// Picks the falloff mode for region r from the list by position. The last value covers
        /// every region past the list's end, and an empty or null list gives the centered mode.
        /// </summary>
        private static int GetFalloffModeForRegion(
            int regionIndex,
            IList<int> falloffModes
        )
        {
            if (falloffModes == null || falloffModes.Count == 0)
            {
                // Default: centered falloff
                return 1;
            }

            if (regionIndex < falloffModes.Count)
            {
                return ClampFalloffMode(falloffModes[regionIndex]);
            }

            // If there are fewer falloff modes than regions, repeat the last
            // one.
            return ClampFalloffMode(falloffModes[falloffModes.Count - 1]);
        }

        /// <summary>
        /// Clamps to the three falloff modes: -3 becomes 0 (inside) and 5 becomes 2 (outside).
        /// </summary>
        private static int ClampFalloffMode(int mode)
        {
            if (mode < 0)
                return 0;
            if (mode > 2)
                return 2;
            return mode;
        }

        /// <summary>
        /// Values below Auto become Auto and values above Subtract become Subtract, so every
        /// integer input resolves to a defined mode.
        /// </summary>
        private static CombinationMode ClampCombinationMode(int mode)
        {
            if (mode < (int)CombinationMode.Auto)
                return CombinationMode.Auto;
            if (mode > (int)CombinationMode.Subtract)
                mode = (int)CombinationMode.Subtract;
            return (CombinationMode)mode;
        }

        /// <summary>
        /// Checks the list against the vertex count for the chosen strategy, then delegates to
        /// ModulatorUtils.MapValuesToVertices. An ArgumentException from that call is turned into
        /// an error entry and a null result instead of a thrown exception.
        /// </summary>
        private double[] MapScalarsToVerticesSafe(
            IList<double> values,
            Polyline polyline,
            ModulatorUtils.VertexMappingStrategy strategy,
            IList<string> warnings,
            IList<string> errors
        )
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }

            try
            {
                int vc = polyline.Count;
                // OneToOne needs exactly one value per vertex, including the duplicated closing
                // vertex of a closed polyline. Any other count is an error and nothing is mapped.
                if (
                    strategy
                        == ModulatorUtils.VertexMappingStrategy.OneToOne
                    && values.Count != vc
                )
                {
                    errors?.Add(
                        $"OneToOne mapping requires exactly {vc} values "
                            + $"(vertex count), got {values.Count}."
                    );
                    return null;
                }

                if (
                    strategy == ModulatorUtils.VertexMappingStrategy.Constant
                    && values.Count > 1
                )
                {
                    warnings?.Add(
                        $"Constant mapping uses the first value "
                            + $"({values[0]:0.###}) and ignores the remaining "
                            + $"{values.Count - 1} value(s)."
                    );
                }

                // Only a warning: extra values past the vertex count are reported here, and the
                // mapping call still runs.
                if (
                    (strategy
                            == ModulatorUtils.VertexMappingStrategy.Wrap
                        || strategy
                            == ModulatorUtils.VertexMappingStrategy.RepeatLast)
                    && values.Count > vc
                )
                {
                    warnings?.Add(
                        $"Value count ({values.Count}) exceeds vertex count "
                            + $"({vc}); extra values will be ignored in "
                            + $"{strategy} mapping."
                    );
                }

                return ModulatorUtils.MapValuesToVertices(
                        values,
                        polyline,
                        strategy
                    )
                    .ToArray();
            }
            catch (ArgumentException ex)
            {
                // A null result here makes ApplyToToolpath stop after reporting the error, leaving
                // the geometry untouched.
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Remaps distances so staggered vase layers line up. Region-active vertices are grouped
        /// into layers by unwrapped angle around the plane origin, and each layer's source index is
        /// shifted by baseOffset + (layer wrapped by cycle) × step. Inactive vertices keep the
        /// plain wrapped value and report -1 as layer and index.
        /// </summary>
        private double[] MapUnstaggeredScalarsToVerticesSafe(
            IList<double> values,
            Polyline polyline,
            double[] regionMask,
            Plane axisPlane,
            int divisions,
            int cycle,
            int step,
            int baseOffset,
            IList<string> warnings,
            IList<string> errors,
            out int[] virtualLayers,
            out int[] distanceIndices
        )
        {
            int vc = polyline.Count;
            // Every vertex starts with -1. Only active vertices, and in the single-value case
            // every index, are overwritten below.
            virtualLayers = Enumerable.Repeat(-1, vc).ToArray();
            distanceIndices = Enumerable.Repeat(-1, vc).ToArray();

            if (values == null || values.Count == 0)
            {
                return null;
            }

            var distances = new double[vc];
            // A single value needs no remapping: every vertex gets it and reports index 0, while
            // layers stay at -1.
            if (values.Count == 1)
            {
                for (int i = 0; i < vc; i++)
                {
                    distanceIndices[i] = 0;
                    distances[i] = values[0];
                }
                return distances;
            }

            // Active means a mask value above DefaultTolerance, using the mask after exclusions
            // and before shaping.
            List<int> activeIndices = GetRegionActiveVertexIndices(
                regionMask,
                vc
            );
            // Without active vertices there are no layers to group, so plain Wrap mapping is used
            // and the layer and index outputs stay all -1.
            if (activeIndices.Count == 0)
            {
                warnings?.Add(
                    "Unstagger is enabled, but the region mask has no active "
                        + "vertices; falling back to regular distance mapping."
                );
                return MapScalarsToVerticesSafe(
                    values,
                    polyline,
                    ModulatorUtils.VertexMappingStrategy.Wrap,
                    warnings,
                    errors
                );
            }

            cycle = Math.Max(1, cycle);
            divisions = Math.Max(0, divisions);
            double[] angles = BuildUnwrappedAngles(polyline, axisPlane);
            // If the unwrapped angle ends below where it started, the path turns the other way.
            // Multiplying by -1 keeps layer and sample numbers counting upward in either
            // direction.
            double directionAngle =
                angles.Length > 1 && angles[angles.Length - 1] < angles[0]
                    ? -1.0
                    : 1.0;
            double startAngle = angles.Length > 0 ? angles[0] : 0.0;
            // Three cases follow: one value per vertex shifts values within each layer's active
            // vertices; UDiv above 0 samples the pattern by angle; otherwise the list is read by
            // order of the active points within each layer.
            bool useVertexValues = values.Count == vc;
            bool useAngularDivisionMapping = !useVertexValues
                && divisions > 0;

            if (!useVertexValues && divisions <= 0)
            {
                warnings?.Add(
                    "Unstagger UDiv is 0 and distances are not per-vertex; "
                        + "remapping by local active control-point order inside "
                        + "each inferred layer."
                );
            }

            // Baseline fill for every vertex, so inactive vertices get a value: the vertex's own
            // value, or the list wrapped by vertex index (vertex 5 of a 4-value list takes index
            // 1).
            for (int i = 0; i < vc; i++)
            {
                int valueIndex = useVertexValues
                    ? i
                    : WrapIndex(i, values.Count);
                distances[i] = values[valueIndex];
            }

            // Groups active vertex indices by layer in ascending vertex order, so groupIndex below
            // is the position along the path within that layer.
            var layerGroups = new Dictionary<int, List<int>>();
            foreach (int index in activeIndices)
            {
                int layer = GetLayerIndex(
                    angles[index],
                    startAngle,
                    directionAngle
                );
                virtualLayers[index] = layer;
                if (!layerGroups.TryGetValue(layer, out List<int> group))
                {
                    group = new List<int>();
                    layerGroups[layer] = group;
                }
                group.Add(index);
            }

            // Layers are handled in ascending order. Each vertex belongs to exactly one group, so
            // the order does not change the results.
            foreach (KeyValuePair<int, List<int>> group in layerGroups
                .OrderBy(k => k.Key))
            {
                int layer = group.Key;
                List<int> indices = group.Value;
                // With the input description's example, pattern 1100, cycle 2, step 2 and base 0:
                // layer 0 gets offset 0 and layer 1 gets offset 2, so layer 1 reads 0011.
                // WrapIndex keeps negative layers in the cycle too.
                int layerOffset = baseOffset
                    + WrapIndex(layer, cycle) * step;

                for (int groupIndex = 0; groupIndex < indices.Count; groupIndex++)
                {
                    int pointIndex = indices[groupIndex];
                    int sourceIndex;

                    // Per-vertex values: the point takes the value of the active point offset
                    // positions later in the same layer, wrapping within the group. Pass-through
                    // vertices outside the region keep their own values.
                    if (useVertexValues)
                    {
                        int shiftedGroupIndex = WrapIndex(
                            groupIndex + layerOffset,
                            indices.Count
                        );
                        sourceIndex = indices[shiftedGroupIndex];
                    }
                    else if (useAngularDivisionMapping)
                    {
                        // The angular sample is the rounded fraction of a turn times UDiv. For
                        // example a quarter turn with UDiv 4 gives sample 1, and after shifting it
                        // wraps within 0..UDiv−1.
                        int sampleIndex = GetAngularSampleIndex(
                            angles[pointIndex],
                            startAngle,
                            directionAngle,
                            divisions
                        );
                        int shiftedSampleIndex = WrapIndex(
                            sampleIndex + layerOffset,
                            divisions
                        );
                        // A list of exactly UDiv values is one pattern reused for every layer, so
                        // the shifted sample is the index directly.
                        if (values.Count == divisions)
                        {
                            // Single angular pattern layer.
                            sourceIndex = shiftedSampleIndex;
                        }
                        else
                        {
                            // Multiple full angular pattern layers.
                            int layerBase = Math.Max(0, layer) * divisions;
                            // For longer lists each layer reads its own block of UDiv values
                            // starting at layer × UDiv. Past the end of the list, the shifted
                            // sample is wrapped over the whole list.
                            sourceIndex = layerBase + shiftedSampleIndex < values.Count
                                ? layerBase + shiftedSampleIndex
                                : WrapIndex(shiftedSampleIndex, values.Count);
                        }
                    }
                    else
                    {
                        // Fallback ordering: the active point's position in its layer is shifted,
                        // then wrapped over the list. With a 4-value list and offset 1, the first
                        // active point in the layer reads index 1.
                        int shiftedGroupIndex = WrapIndex(
                            groupIndex + layerOffset,
                            indices.Count
                        );
                        sourceIndex = WrapIndex(
                            shiftedGroupIndex,
                            values.Count
                        );
                    }

                    distanceIndices[pointIndex] = sourceIndex;
                    distances[pointIndex] = values[sourceIndex];
                }
            }

            // Copies the first vertex's results onto the closing duplicate so the seam agrees in
            // all three arrays.
            if (polyline.IsClosed && vc > 1)
            {
                virtualLayers[vc - 1] = virtualLayers[0];
                distanceIndices[vc - 1] = distanceIndices[0];
                distances[vc - 1] = distances[0];
            }

            return distances;
        }

        /// <summary>
        /// Returns the indices whose mask value exceeds DefaultTolerance. A missing mask, or a mask
        /// shorter than the vertex count, counts the missing vertices as fully active.
        /// </summary>
        private static List<int> GetRegionActiveVertexIndices(
            double[] regionMask,
            int vertexCount
        )
        {
            var indices = new List<int>();
            for (int i = 0; i < vertexCount; i++)
            {
                double maskValue = regionMask is null || i >= regionMask.Length
                    ? 1.0
                    : regionMask[i];
                if (maskValue > DefaultTolerance)
                {
                    indices.Add(i);
                }
            }
            return indices;
        }

        /// <summary>
        /// Returns for each vertex its angle around the plane origin, measured in the plane's frame
        /// and unwrapped so it keeps increasing or decreasing past ±π. Two full turns span about
        /// 4π.
        /// </summary>
        private static double[] BuildUnwrappedAngles(
            Polyline polyline,
            Plane plane
        )
        {
            int vc = polyline.Count;
            var angles = new double[vc];
            if (vc == 0)
                return angles;

            // Builds an orthonormal frame from the plane. If the plane's axes are degenerate or
            // nearly parallel to the normal (|dot| above 0.999), world axes are used as fallbacks
            // so Atan2 always has two in-plane reference directions.
            Vector3d up = plane.Normal;
            if (!up.Unitize())
                up = Vector3d.ZAxis;

            Vector3d xAxis = plane.XAxis;
            if (!xAxis.Unitize() || Math.Abs(Vector3d.Multiply(xAxis, up)) > 0.999)
            {
                xAxis = Vector3d.CrossProduct(Vector3d.YAxis, up);
                if (!xAxis.Unitize())
                    xAxis = Vector3d.XAxis;
            }
            // Projects the x axis onto the plane perpendicular to up, so x and up are exactly
            // orthogonal even when the plane's own axes are not.
            xAxis = xAxis - up * Vector3d.Multiply(xAxis, up);
            if (!xAxis.Unitize())
                xAxis = Vector3d.XAxis;

            Vector3d yAxis = Vector3d.CrossProduct(up, xAxis);
            if (!yAxis.Unitize())
            {
                yAxis = plane.YAxis;
                if (!yAxis.Unitize())
                    yAxis = Vector3d.YAxis;
            }

            double previousRaw = 0;
            double unwrapped = 0;
            for (int i = 0; i < vc; i++)
            {
                // Only the in-plane part of the vector from the plane origin counts, so height
                // along the normal does not affect the angle.
                Vector3d radialVector = polyline[i] - plane.Origin;
                Vector3d radialPlanar = radialVector
                    - up * Vector3d.Multiply(radialVector, up);
                double raw = Math.Atan2(
                    Vector3d.Multiply(radialPlanar, yAxis),
                    Vector3d.Multiply(radialPlanar, xAxis)
                );

                if (i == 0)
                {
                    unwrapped = raw;
                }
                else
                {
                    // Adds the shortest signed step between raw angles. Going from 3.0 to -3.0
                    // radians adds about +0.283 instead of -6.0, so crossing the ±π seam does not
                    // reset the count.
                    unwrapped += NormalizeAngleDelta(raw - previousRaw);
                }

                angles[i] = unwrapped;
                previousRaw = raw;
            }

            return angles;
        }

        /// <summary>
        /// Number of full turns since the start angle, in the path's own direction. For example 2.5
        /// turns (5π) gives layer 2, and the first vertex is layer 0.
        /// </summary>
        private static int GetLayerIndex(
            double unwrappedAngle,
            double startAngle,
            double direction
        )
        {
            double layers = (unwrappedAngle - startAngle)
                * direction
                / (2.0 * Math.PI);
            // The small epsilon lets an angle that lands a hair short of a full turn because of
            // rounding still count as the next layer.
            return (int)Math.Floor(layers + 1e-7);
        }

        /// <summary>
        /// Position within the current turn, as a sample index 0..divisions−1. Non-positive
        /// divisions always give 0.
        /// </summary>
        private static int GetAngularSampleIndex(
            double unwrappedAngle,
            double startAngle,
            double direction,
            int divisions
        )
        {
            if (divisions <= 0)
                return 0;

            double layers = (unwrappedAngle - startAngle)
                * direction
                / (2.0 * Math.PI);
            double fraction = layers - Math.Floor(layers);
            // Rounds to the nearest sample, so a fraction of 0.9 with 4 divisions rounds to 4 and
            // wraps back to sample 0 at the start of the turn.
            int sample = (int)Math.Round(fraction * divisions);
            return WrapIndex(sample, divisions);
        }

        /// <summary>
        /// Brings an angle difference into the range −π..π by adding or subtracting full turns.
        /// </summary>
        private static double NormalizeAngleDelta(double delta)
        {
            while (delta > Math.PI)
                delta -= 2.0 * Math.PI;
            while (delta < -Math.PI)
                delta += 2.0 * Math.PI;
            return delta;
        }

        /// <summary>
        /// Non-negative modulo: WrapIndex(-1, 4) is 3 and WrapIndex(5, 4) is 1. A count of zero or
        /// less returns 0 instead of dividing by zero.
        /// </summary>
        private static int WrapIndex(int index, int count)
        {
            if (count <= 0)
                return 0;

            int wrapped = index % count;
            return wrapped < 0 ? wrapped + count : wrapped;
        }

        /// <summary>
        /// Returns per-vertex unit vectors in the plane, perpendicular to the path: up × tangent,
        /// where the tangent is the central difference between neighbours. A positive distance
        /// therefore moves vertices to the left of the travel direction, seen from the normal.
        /// </summary>
        private static Vector3d[] ComputeNormals(
            Polyline polyline,
            Plane plane
        )
        {
            int n = polyline.Count;
            var normals = new Vector3d[n];
            if (n <= 0)
                return normals;

            bool closed = polyline.IsClosed;
            Vector3d up = plane.Normal;
            if (!up.Unitize())
                up = Vector3d.ZAxis;

            Vector3d planeX = plane.XAxis;
            if (!planeX.Unitize())
                planeX = Vector3d.XAxis;

            // Last-resort sideways direction for vertices whose tangent is parallel to the plane
            // normal, so no vertex gets a zero normal.
            Vector3d planeFrontupFallback = Vector3d.CrossProduct(planeX, up);
            if (!planeFrontupFallback.Unitize())
                planeFrontupFallback = up;

            for (int i = 0; i < n; i++)
            {
                int prev;
                int next;

                // On closed paths the first vertex uses the second-to-last point as its previous
                // neighbour, skipping the duplicated closing point. Open paths use a one-sided
                // difference at both ends.
                if (i == 0)
                {
                    prev = closed && n > 2 ? n - 2 : 0;
                    next = n > 1 ? 1 : 0;
                }
                else if (i == n - 1)
                {
                    if (closed && n > 2)
                    {
                        prev = n - 2;
                        next = 1;
                    }
                    else
                    {
                        prev = n - 2;
                        next = n - 1;
                    }
                }
                else
                {
                    prev = i - 1;
                    next = i + 1;
                }

                // If neighbouring points coincide the tangent cannot be unitized, so the plane's x
                // axis stands in and the vertex still gets a defined normal.
                Vector3d tangent = polyline[next] - polyline[prev];
                if (!tangent.Unitize())
                    tangent = planeX;

                // The tangent's component along up does not change the cross product's direction,
                // so a path rising along the normal still gets an in-plane sideways vector.
                Vector3d sideways = Vector3d.CrossProduct(up, tangent);
                if (!sideways.Unitize())
                {
                    sideways = Vector3d.CrossProduct(tangent, up);
                    if (!sideways.Unitize())
                        sideways = planeFrontupFallback;
                }

                normals[i] = sideways;
            }

            if (closed && n > 1)
                normals[n - 1] = normals[0];

            return normals;
        }

        /// <summary>
        /// Reads stored state from the toolpath's Parameters and returns a base position and
        /// previous displacement for every vertex. Stored arrays whose length differs from the
        /// vertex count are ignored with a warning, for example after re-tessellation.
        /// </summary>
        private static void ResolveExistingState(
            ToolpathData tp,
            Polyline polyline,
            out Point3d[] baseVertices,
            out Vector3d[] previousDisplacement,
            IList<string> warnings
        )
        {
            int vc = polyline.Count;
            previousDisplacement = null;
            Point3d[] stateBase = null;

            // Previous displacement is cloned, so changes made later in this solve never reach the
            // dictionary of the input toolpath.
            if (
                tp.Parameters is not null
                && tp.Parameters.TryGetValue(
                    CurrentKey,
                    out object currentObj
                )
                && currentObj is Vector3d[] currentDisp
            )
            {
                if (currentDisp.Length == vc)
                {
                    previousDisplacement = (Vector3d[])currentDisp.Clone();
                }
                else
                {
                    warnings?.Add(
                        $"Existing displacement length ({currentDisp.Length}) "
                            + $"does not match vertex count ({vc}); ignoring "
                            + "stored displacement."
                    );
                }
            }

            if (
                tp.Parameters is not null
                && tp.Parameters.TryGetValue(
                    BaseKey,
                    out object baseObj
                )
                && baseObj is Point3d[] storedBase
            )
            {
                if (storedBase.Length == vc)
                {
                    stateBase = (Point3d[])storedBase.Clone();
                }
                else
                {
                    warnings?.Add(
                        $"Stored base vertex count ({storedBase.Length}) does "
                            + $"not match current vertex count ({vc}); using "
                            + "current geometry as base."
                    );
                }
            }

            // Three cases: a stored base is used as-is, with zero previous displacement if none
            // was stored. A displacement without a base is subtracted from the current points.
            // With no state, the current points are the base and the previous displacement is
            // zero.
            if (stateBase != null)
            {
                baseVertices = stateBase;
                if (previousDisplacement == null)
                    previousDisplacement = new Vector3d[vc];
            }
            else if (previousDisplacement != null)
            {
                // Recovers the base by undoing the stored displacement. This assumes the current
                // points are exactly base plus that displacement.
                baseVertices = new Point3d[vc];
                for (int i = 0; i < vc; i++)
                {
                    baseVertices[i] = polyline[i] - previousDisplacement[i];
                }
            }
            else
            {
                baseVertices = polyline.ToArray();
                previousDisplacement = new Vector3d[vc];
            }
        }

        /// <summary>
        /// Add sums the old and new vectors. Replace scales the old vector by one minus the clamped
        /// mask weight and adds the new one, so weight 0.6 keeps 40% of the old displacement.
        /// Without usable previous data only the new vectors are used.
        /// </summary>
        private static Vector3d[] CombineDisplacements(
            Vector3d[] mapped,
            Vector3d[] previous,
            DisplacementMode mode,
            double[] replaceWeights
        )
        {
            var combined = new Vector3d[mapped.Length];
            if (
                mode == DisplacementMode.Add
                && previous != null
                && previous.Length == mapped.Length
            )
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    combined[i] = previous[i] + mapped[i];
                }
            }
            else if (
                mode == DisplacementMode.Replace
                && previous != null
                && previous.Length == mapped.Length
                && replaceWeights != null
            )
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    // Weights past the end of the array count as 1, which drops the old
                    // displacement completely at those vertices.
                    double weight = i < replaceWeights.Length
                        ? RhinoMath.Clamp(replaceWeights[i], 0.0, 1.0)
                        : 1.0;
                    combined[i] = previous[i] * (1.0 - weight)
                        + mapped[i];
                }
            }
            else
            {
                // Fallback when the previous array is missing or a different length: the result is
                // only the new displacement.
                for (int i = 0; i < mapped.Length; i++)
                {
                    combined[i] = mapped[i];
                }
            }

            return combined;
        }

        /// <summary>
        /// Writes copies of the base and displacement arrays into Parameters, creating the
        /// dictionary if needed. A later instance of this component reads them back through
        /// ResolveExistingState.
        /// </summary>
        private static void StoreState(
            ToolpathData tp,
            Point3d[] baseVertices,
            Vector3d[] displacement
        )
        {
            tp.Parameters ??= new System.Collections.Generic.Dictionary<
                string,
                object
            >();
            // The stored arrays are fresh copies, so later edits to the caller's arrays cannot
            // change the saved state.
            var storedBase = new Point3d[baseVertices.Length];
            baseVertices.CopyTo(storedBase, 0);
            var storedDisplacement = new Vector3d[displacement.Length];
            displacement.CopyTo(storedDisplacement, 0);
            tp.Parameters[BaseKey] = storedBase;
            tp.Parameters[CurrentKey] = storedDisplacement;
        }
    }
}
