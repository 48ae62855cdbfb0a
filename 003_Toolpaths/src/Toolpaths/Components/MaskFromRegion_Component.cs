/*
 * Turns a tessellated toolpath into one mask value per segment, each in [0,1], by testing every
 * polyline vertex against closed Brep or Mesh regions. SolveInstance reads the inputs and resolves
 * the polyline through TryResolvePolyline and TryConvertToPolyline. ExtractRegionGeometry wraps
 * each usable region in a RegionPrimitive. CombineRegionMasks then builds one per-segment term per
 * region with BuildMaskForRegion and EvaluateFalloffValue, folds the terms by combination mode,
 * inverts and clamps. Two optional inputs, falloff mode and combination mode, are added or removed
 * from the context menu; their enabled flags are saved in Write/Read and used by AddedToDocument
 * to rebuild a missing input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Components
{
    public class MaskFromRegion_Component : GH_Component
    {
        /// <summary>
        /// Used both as the inside-test tolerance and as the threshold below which a falloff
        /// distance counts as zero, which gives a hard 0/1 mask.
        /// </summary>
        private const double DefaultTolerance = 1.0e-6;
        /// <summary>
        /// These names are used both when the optional inputs are created and when FindInputIndex
        /// looks them up, so the two uses must stay identical.
        /// </summary>
        private const string FalloffModeParamName = "Falloff Mode";
        private const string CombinationModeParamName = "Combination Mode";
        /// <summary>
        /// Tracks whether the optional input is currently exposed; it is serialized so
        /// AddedToDocument can recreate the input.
        /// </summary>
        private bool _falloffModeEnabled;
        private bool _combinationModeEnabled;

        /// <summary>
        /// The integer values match the user-facing Combination Mode input; ClampCombinationMode
        /// maps raw integers onto them.
        /// </summary>
        private enum CombinationMode
        {
            Auto = 0,
            Or = 1,
            And = 2,
            Subtract = 3
        }

        /// <summary>
        /// Holds exactly one of a Brep or a Mesh; the constructor used decides which branch Measure
        /// takes.
        /// </summary>
        private sealed class RegionPrimitive
        {
            private readonly Brep _brep;
            private readonly Mesh _mesh;

            public RegionPrimitive(Brep brep)
            {
                _brep = brep;
                _mesh = null;
            }

            public RegionPrimitive(Mesh mesh)
            {
                _mesh = mesh;
                _brep = null;
            }

            /// <summary>
            /// Returns an inside flag plus the unsigned distance to the closest point on the
            /// region. The Brep test uses strictlyIn: true, so points within tolerance of the
            /// surface count as outside. The Mesh test uses strictlyIn: false, so such points count
            /// as inside. An invalid closest point yields distance 0.
            /// </summary>
            public RegionMeasure Measure(Point3d point, double tolerance)
            {
                if (_brep is not null)
                {
                    var inside = _brep.IsPointInside(point, tolerance, strictlyIn: true);
                    var closest = _brep.ClosestPoint(point);
                    var distance = closest.IsValid ? point.DistanceTo(closest) : 0.0;
                    return new RegionMeasure(inside, distance);
                }

                if (_mesh is not null)
                {
                    var inside = _mesh.IsPointInside(point, tolerance, strictlyIn: false);
                    var closest = _mesh.ClosestPoint(point);
                    var distance = closest.IsValid ? point.DistanceTo(closest) : 0.0;
                    return new RegionMeasure(inside, distance);
                }

                // Reached only when neither geometry is set; the point is reported as outside at
                // distance 0.
                return new RegionMeasure(false, 0.0);
            }
        }

        /// <summary>
        /// Distance is never negative here; BuildMaskForRegion adds the sign from Inside.
        /// </summary>
        private readonly struct RegionMeasure
        {
            public RegionMeasure(bool inside, double distance)
            {
                Inside = inside;
                Distance = distance;
            }

            public bool Inside { get; }

            public double Distance { get; }
        }

        public MaskFromRegion_Component()
            : base(
                "Mask: From Region",
                "MaskRegion",
                "Generates a per-segment mask by testing toolpath vertices against closed geometry.",
                "Toolpaths",
                "Masks")
        {
        }

        /// <summary>
        /// SolveInstance reads these inputs by fixed index 0–3, so the optional mode inputs are
        /// always inserted after them and are found by name.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Input",
                "T/O",
                "Toolpath or single-toolpath Operation to sample.",
                GH_ParamAccess.item);
            pManager.AddGeometryParameter(
                "Region Geometry",
                "G",
                "Closed Breps/Meshes defining the masked region.",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter(
                "Invert",
                "Inv",
                "Invert the mask (inside becomes 0).",
                GH_ParamAccess.item,
                false);
            pManager[2].Optional = true;
            pManager.AddNumberParameter(
                "Falloff",
                "F",
                "Optional falloff distance that blends values near the boundary.",
                GH_ParamAccess.item,
                0.0);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter(
                "Mask",
                "Mask",
                "Per-segment mask values in [0,1].",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Each check mark mirrors its enabled flag; clicking adds or removes the matching input
        /// and re-solves.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            
            Menu_AppendSeparator(menu);
            var toggleFalloffMode = new System.Windows.Forms.ToolStripMenuItem("Expose Falloff Mode")
            {
                Checked = _falloffModeEnabled
            };
            toggleFalloffMode.Click += (s, e) => ToggleFalloffModeParameter();
            menu.Items.Add(toggleFalloffMode);

            var toggleCombinationMode = new System.Windows.Forms.ToolStripMenuItem("Expose Combination Mode")
            {
                Checked = _combinationModeEnabled
            };
            toggleCombinationMode.Click += (s, e) => ToggleCombinationModeParameter();
            menu.Items.Add(toggleCombinationMode);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var stopwatch = Stopwatch.StartNew();
            var subStopwatch = Stopwatch.StartNew();
            
            IGH_Goo input = null;
            // Without an Input value the solve ends here and sets no output.
            if (!DA.GetData(0, ref input))
                return;

            var regionInputs = new List<IGH_GeometricGoo>();
            DA.GetDataList(1, regionInputs);

            bool invert = false;
            DA.GetData(2, ref invert);

            double falloff = 0.0;
            DA.GetData(3, ref falloff);
            // A negative falloff becomes 0, which EvaluateFalloffValue treats as a hard
            // inside/outside mask.
            falloff = Math.Max(0.0, falloff);

            // On a conversion failure the error is reported and an empty list is emitted, so
            // downstream components receive no mask values.
            if (!TryResolvePolyline(input, out var polyline, out var toolpathDescription, out var conversionError))
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Error,
                    conversionError ?? "Input must be a polyline toolpath.");
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            if (polyline.Count <= 1 || polyline.SegmentCount <= 0)
            {
                AddRuntimeMessage(
                    GH_RuntimeMessageLevel.Warning,
                    $"Toolpath \"{toolpathDescription}\" has no segments; emitting an empty mask.");
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            var regions = ExtractRegionGeometry(regionInputs, out var extractWarnings);
            foreach (var message in extractWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }
            GlobalDebugger.Log($"[MaskFromRegion] ExtractRegionGeometry: {subStopwatch.Elapsed.TotalMilliseconds:F2} ms");
            subStopwatch.Restart();

            var falloffModes = new List<int>();
            // The falloff mode input exists only when exposed from the menu; its index depends on
            // which optional inputs are present.
            var falloffModeIndex = FindInputIndex(FalloffModeParamName);
            if (falloffModeIndex >= 0)
            {
                DA.GetDataList(falloffModeIndex, falloffModes);
            }

            var combinationMode = CombinationMode.Auto;
            var combinationExplicit = false;
            var combinationModeIndex = FindInputIndex(CombinationModeParamName);
            if (combinationModeIndex >= 0)
            {
                var combinationValue = 0;
                // When the input is exposed, its persistent default of Auto normally supplies a
                // value. combinationExplicit then records that the user-facing input drove the
                // mode.
                if (DA.GetData(combinationModeIndex, ref combinationValue))
                {
                    combinationMode = ClampCombinationMode(combinationValue);
                    combinationExplicit = true;
                }
            }

            var result = CombineRegionMasks(
                polyline,
                regions,
                falloff,
                falloffModes,
                invert,
                combinationMode,
                combinationExplicit,
                out var evaluationWarnings);
            foreach (var message in evaluationWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }
            
            GlobalDebugger.Log($"[MaskFromRegion] CombineRegionMasks: {subStopwatch.Elapsed.TotalMilliseconds:F2} ms");

            DA.SetDataList(0, result ?? Array.Empty<double>());
            GlobalDebugger.Log($"[MaskFromRegion] Total SolveInstance time: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");
        }

        /// <summary>
        /// Accepts a Toolpath directly, or an Operation holding exactly one toolpath; every failure
        /// path sets errorMessage and returns false.
        /// </summary>
        private bool TryResolvePolyline(IGH_Goo input, out Polyline polyline, out string description, out string errorMessage)
        {
            polyline = new Polyline();
            description = "Toolpath";
            errorMessage = null;

            if (input is ToolpathGoo toolpathGoo)
            {
                return TryConvertToPolyline(toolpathGoo.Value, out polyline, out description, out errorMessage);
            }

            if (input is OperationGoo operationGoo)
            {
                var op = operationGoo.Value;
                if (op?.Toolpaths == null || op.Toolpaths.Count == 0)
                {
                    errorMessage = "Operation contains no toolpaths.";
                    return false;
                }

                if (op.Toolpaths.Count > 1)
                {
                    description = "Operation";
                    errorMessage = "Operation inputs with multiple toolpaths are not supported. Supply an individual Toolpath.";
                    return false;
                }

                return TryConvertToPolyline(op.Toolpaths[0].Value, out polyline, out description, out errorMessage);
            }

            errorMessage = "Input must be a Toolpath or an Operation.";
            return false;
        }

        private bool TryConvertToPolyline(ToolpathData toolpath, out Polyline polyline, out string description, out string errorMessage)
        {
            polyline = new Polyline();
            // The description shown in messages is the toolpath metadata "name" entry when
            // present, otherwise "Toolpath".
            description = toolpath?.Metadata is not null && toolpath.Metadata.TryGetValue("name", out var n) ? n?.ToString() ?? "Toolpath" : "Toolpath";
            errorMessage = null;

            // Requirement: Require toolpath already tessellated using the Tessellate modulator.
            if (toolpath?.PathGeometry is PolylineCurve tessellated)
            {
                // Only a PolylineCurve is accepted, so curves that merely look straight-segmented
                // still fail with the "not tessellated" message below.
                polyline = tessellated.ToPolyline();
                if (polyline.SegmentCount > 0)
                {
                    return true;
                }

                errorMessage = $"Toolpath \"{description}\" has no segments.";
                return false;
            }

            errorMessage = $"Toolpath \"{description}\" is not tessellated. Insert a Tessellate modulator first.";
            return false;
        }

        /// <summary>
        /// Converts each geometric goo into a RegionPrimitive. Null entries are skipped silently;
        /// unsupported or open geometry is skipped with a warning. The returned list keeps input
        /// order, which GetFalloffModeForRegion relies on to pair regions with falloff modes.
        /// </summary>
        private List<RegionPrimitive> ExtractRegionGeometry(IEnumerable<IGH_GeometricGoo> inputs, out List<string> warnings)
        {
            var primitives = new List<RegionPrimitive>();
            warnings = new List<string>();

            foreach (var input in inputs)
            {
                if (input is null)
                    continue;

                // ScriptVariable unwraps the goo to its RhinoCommon object; anything that is not
                // GeometryBase is rejected here.
                if (input.ScriptVariable() is not GeometryBase geometry)
                {
                    warnings.Add($"Unsupported geometry type \"{input.TypeName}\"; only closed Breps or Meshes are supported.");
                    continue;
                }

                switch (geometry)
                {
                    // Breps and Meshes are duplicated before wrapping, while converted Extrusions
                    // and Surfaces are already new Brep objects.
                    case Brep brep:
                        if (brep.IsSolid)
                            primitives.Add(new RegionPrimitive(brep.DuplicateBrep()));
                        else
                            warnings.Add("Ignoring non-solid Brep geometry.");
                        break;
                    case Mesh mesh:
                        if (mesh.IsClosed)
                            primitives.Add(new RegionPrimitive(mesh.DuplicateMesh()));
                        else
                            warnings.Add("Ignoring open Mesh geometry.");
                        break;
                    // In RhinoCommon, Extrusion derives from Surface, so this case must stay above
                    // the Surface case to be reached.
                    case Extrusion extrusion:
                        var brepFromExtrusion = extrusion.ToBrep(splitKinkyFaces: true);
                        if (brepFromExtrusion != null && brepFromExtrusion.IsSolid)
                            primitives.Add(new RegionPrimitive(brepFromExtrusion));
                        else
                            warnings.Add("Ignoring open Extrusion geometry.");
                        break;
                    case Surface surface:
                        var brepFromSurface = surface.ToBrep();
                        if (brepFromSurface != null && brepFromSurface.IsSolid)
                            primitives.Add(new RegionPrimitive(brepFromSurface));
                        else
                            warnings.Add("Ignoring open Surface geometry.");
                        break;
                    default:
                        warnings.Add($"Unsupported geometry type \"{geometry.GetType().Name}\"; only closed Breps or Meshes are supported.");
                        break;
                }
            }

            return primitives;
        }

        /// <summary>
        /// Each region produces a full per-segment term; the terms are then folded left to right.
        /// Example with terms [1, 0.5, 0] and [0, 0.8, 0]: Or gives [1, 0.8, 0], And gives [0, 0.5,
        /// 0], and Subtract gives [1, 0, 0] because 0.5 − 0.8 is floored at 0. Inverting the Or
        /// result yields [0, 0.2, 1].
        /// </summary>
        private double[] CombineRegionMasks(
            Polyline polyline,
            List<RegionPrimitive> regions,
            double falloff,
            IList<int> falloffModes,
            bool invert,
            CombinationMode combinationMode,
            bool combinationExplicit,
            out List<string> warnings)
        {
            warnings = new List<string>();
            var segmentCount = polyline.SegmentCount;
            if (segmentCount <= 0)
                return Array.Empty<double>();

            // This all-ones result returns before the inversion step, so Invert does not change
            // it.
            if (regions.Count == 0)
            {
                warnings.Add("No region geometry provided; returning an unmasked (all 1.0) channel.");
                return Enumerable.Repeat(1.0, segmentCount).ToArray();
            }

            var subStopwatch = Stopwatch.StartNew();
            var maskTerms = new List<double[]>(regions.Count);
            for (int i = 0; i < regions.Count; i++)
            {
                // Each region index picks its own falloff mode, so different regions can blend
                // differently before they are combined.
                var falloffMode = GetFalloffModeForRegion(i, falloffModes);
                var term = BuildMaskForRegion(
                    polyline,
                    regions[i],
                    falloff,
                    falloffMode);
                maskTerms.Add(term);
                GlobalDebugger.Log($"[MaskFromRegion] BuildMaskForRegion #{i + 1} (mode={falloffMode}): {subStopwatch.Elapsed.TotalMilliseconds:F2} ms");
                subStopwatch.Restart();
            }

            // Auto always uses OR before inversion, so that after inversion the result is zero
            // inside any region rather than only inside all of them.
            var effectiveMode = combinationMode == CombinationMode.Auto
                ? CombinationMode.Or
                : combinationMode;

            // With one term the fold loop below applies no operator, so the result equals that
            // region's mask whatever the mode.
            if (effectiveMode == CombinationMode.Subtract && regions.Count == 1)
            {
                if (combinationExplicit)
                {
                    warnings.Add("Subtract mode with a single region returns the region mask unchanged.");
                }

                effectiveMode = combinationExplicit
                    ? CombinationMode.Subtract
                    : (invert ? CombinationMode.And : CombinationMode.Or);
            }

            var subStopwatch2 = Stopwatch.StartNew();
            double[] combined = null;
            // The first term is cloned so that folding does not overwrite maskTerms[0]. Order
            // matters only for Subtract, where every later region is removed from the first.
            for (int i = 0; i < maskTerms.Count; i++)
            {
                var term = maskTerms[i];
                if (combined is null)
                {
                    combined = (double[])term.Clone();
                    continue;
                }

                switch (effectiveMode)
                {
                    case CombinationMode.Or:
                        for (var s = 0; s < combined.Length; s++)
                        {
                            combined[s] = Math.Max(combined[s], term[s]);
                        }
                        break;
                    case CombinationMode.And:
                        for (var s = 0; s < combined.Length; s++)
                        {
                            combined[s] = Math.Min(combined[s], term[s]);
                        }
                        break;
                    case CombinationMode.Subtract:
                        for (var s = 0; s < combined.Length; s++)
                        {
                            combined[s] = Math.Max(0.0, combined[s] - term[s]);
                        }
                        break;
                    // Any other value falls back to the same max-based union as Or.
                    default:
                        for (var s = 0; s < combined.Length; s++)
                        {
                            combined[s] = Math.Max(combined[s], term[s]);
                        }
                        break;
                }
            }

            // Reached only when no terms were built; returns an all-zero array of the right
            // length.
            if (combined is null)
            {
                combined = new double[segmentCount];
            }

            // Inversion runs after combining, so with Or it yields 0 inside any region and 1 only
            // outside all of them.
            if (invert)
            {
                for (int s = 0; s < combined.Length; s++)
                {
                    combined[s] = 1.0 - combined[s];
                }
            }

            // The final clamp keeps every output in [0,1], whatever values the segment conversion
            // produced.
            for (int s = 0; s < combined.Length; s++)
            {
                combined[s] = RhinoMath.Clamp(combined[s], 0.0, 1.0);
            }

            GlobalDebugger.Log($"[MaskFromRegion] Combination ({effectiveMode}): {subStopwatch2.Elapsed.TotalMilliseconds:F2} ms");
            return combined;
        }

        /// <summary>
        /// Samples every vertex in parallel; each iteration writes only its own perVertex slot. The
        /// signed distance is positive inside and negative outside, which is the convention
        /// EvaluateFalloffValue expects. The per-vertex values are then turned into per-segment
        /// values by ModulatorUtils.
        /// </summary>
        private double[] BuildMaskForRegion(Polyline polyline, RegionPrimitive region, double falloff, int falloffMode)
        {
            var vertexCount = polyline.Count;
            var perVertex = new double[vertexCount];

            Parallel.For(0, vertexCount, i =>
            {
                var point = polyline[i];
                var measure = region.Measure(point, DefaultTolerance);
                var signedDistance = measure.Inside ? measure.Distance : -measure.Distance;
                perVertex[i] = EvaluateFalloffValue(signedDistance, measure.Inside, falloff, falloffMode);
            });

            // In a closed polyline the last vertex repeats the first, so copying the value keeps
            // both ends of the seam identical.
            if (polyline.IsClosed && vertexCount > 1)
            {
                perVertex[vertexCount - 1] = perVertex[0];
            }

            return ModulatorUtils.VertexValuesToSegmentArray(perVertex, polyline);
        }

        /// <summary>
        /// Maps a signed distance to [0,1] over a band of width falloff. With falloff 2, mode 1
        /// (Centered) gives 0.75 one unit inside and 0.25 one unit outside. Mode 0 (Inside) gives
        /// 0.5 one unit inside and 0 anywhere outside. Mode 2 (Outside) gives 0.5 one unit outside
        /// and 1 anywhere inside.
        /// </summary>
        private static double EvaluateFalloffValue(double signedDistance, bool inside, double falloff, int mode)
        {
            mode = ClampFalloffMode(mode);
            // A falloff at or below the tolerance gives a hard inside/outside mask, which avoids
            // dividing by a near-zero width.
            if (falloff <= DefaultTolerance)
            {
                return inside ? 1.0 : 0.0;
            }

            switch (mode)
            {
                case 0:
                    // Inside: blend from the boundary inward across the falloff band.
                    return inside ? RhinoMath.Clamp(signedDistance / falloff, 0.0, 1.0) : 0.0;
                case 1:
                    // Centered: 1 -> 0 across the falloff band.
                    return RhinoMath.Clamp(0.5 + 0.5 * signedDistance / falloff, 0.0, 1.0);
                case 2:
                    // Outside: blend from the boundary outward across the falloff band.
                    return inside ? 1.0 : RhinoMath.Clamp(1.0 + signedDistance / falloff, 0.0, 1.0);
                default:
                    return inside ? 1.0 : 0.0;
            }
        }

        /// <summary>
        /// Out-of-range modes are pinned to the nearest valid one: −3 becomes 0 (Inside) and 5
        /// becomes 2 (Outside).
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
        /// Negative values select Auto and values above 3 select Subtract; for example, 7 becomes
        /// Subtract.
        /// </summary>
        private static CombinationMode ClampCombinationMode(int mode)
        {
            if (mode < 0)
                return CombinationMode.Auto;
            if (mode > (int)CombinationMode.Subtract)
                mode = (int)CombinationMode.Subtract;
            return (CombinationMode)mode;
        }

        /// <summary>
        /// An empty list selects Centered (1) for every region. A list shorter than the region
        /// count repeats its last entry: [0, 2] with three regions gives modes 0, 2, 2.
        /// </summary>
        private static int GetFalloffModeForRegion(int regionIndex, IList<int> falloffModes)
        {
            if (falloffModes is null || falloffModes.Count == 0)
            {
                return 1;
            }

            if (regionIndex < falloffModes.Count)
            {
                return ClampFalloffMode(falloffModes[regionIndex]);
            }

            return ClampFalloffMode(falloffModes[falloffModes.Count - 1]);
        }

        /// <summary>
        /// Adds the falloff mode input right after "Falloff", or removes it if present.
        /// OnParametersChanged and ExpireSolution then refresh the layout and re-solve with the new
        /// inputs.
        /// </summary>
        private void ToggleFalloffModeParameter()
        {
            var existing = Params.Input.FirstOrDefault(p => p.Name == FalloffModeParamName);
            if (existing != null)
            {
                Params.UnregisterInputParameter(existing, true);
                _falloffModeEnabled = false;
            }
            else
            {
                // List access lets one falloff mode be given per region, matched by position.
                var param = new Param_Integer
                {
                    Name = FalloffModeParamName,
                    NickName = "FMode",
                    Description = "Optional falloff mode per region (0=Inside, 1=Centered, 2=Outside). Provide a list matching the region count.",
                    Access = GH_ParamAccess.list,
                    Optional = true
                };
                
                var falloffIndex = FindInputIndex("Falloff");
                if (falloffIndex >= 0)
                    Params.RegisterInputParam(param, falloffIndex + 1);
                else
                    Params.RegisterInputParam(param);

                _falloffModeEnabled = true;
            }

            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        private void ToggleCombinationModeParameter()
        {
            var existing = Params.Input.FirstOrDefault(p => p.Name == CombinationModeParamName);
            if (existing != null)
            {
                Params.UnregisterInputParameter(existing, true);
                _combinationModeEnabled = false;
            }
            else
            {
                // Item access, because a single combination mode applies to the whole fold.
                var param = new Param_Integer
                {
                    Name = CombinationModeParamName,
                    NickName = "CMode",
                    Description = "Optional combination mode for multiple regions (0=Auto, 1=OR, 2=AND, 3=SUBTRACT).",
                    Access = GH_ParamAccess.item,
                    Optional = true
                };
                // The persistent Auto value makes the input yield 0 when nothing is connected.
                param.SetPersistentData(new GH_Integer((int)CombinationMode.Auto));

                // The input is placed after Falloff Mode when that exists, otherwise after
                // Falloff, otherwise at the end, so the fixed inputs 0–3 keep their indices.
                var falloffModeIndex = FindInputIndex(FalloffModeParamName);
                var falloffIndex = FindInputIndex("Falloff");
                var insertIndex = Params.Input.Count;
                if (falloffModeIndex >= 0)
                    insertIndex = falloffModeIndex + 1;
                else if (falloffIndex >= 0)
                    insertIndex = falloffIndex + 1;

                Params.RegisterInputParam(param, insertIndex);
                _combinationModeEnabled = true;
            }

            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Linear search by parameter Name; returns −1 when absent, which callers use to test
        /// whether an optional input is exposed.
        /// </summary>
        private int FindInputIndex(string name)
        {
            for (int i = 0; i < Params.Input.Count; i++)
            {
                if (Params.Input[i].Name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The flags are written alongside the base component data so the exposed inputs can be
        /// restored on load.
        /// </summary>
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("FalloffModeEnabled", _falloffModeEnabled);
            writer.SetBoolean("CombinationModeEnabled", _combinationModeEnabled);
            return base.Write(writer);
        }

        /// <summary>
        /// A missing key leaves the corresponding flag unchanged, so files without these keys keep
        /// the current flag values.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            var falloffModeEnabled = false;
            var combinationModeEnabled = false;

            if (reader.TryGetBoolean("FalloffModeEnabled", ref falloffModeEnabled))
            {
                _falloffModeEnabled = falloffModeEnabled;
            }

            if (reader.TryGetBoolean("CombinationModeEnabled", ref combinationModeEnabled))
            {
                _combinationModeEnabled = combinationModeEnabled;
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Recreates an input whose flag is set but which is not present. The index check prevents
        /// a second copy when the input already exists, because the toggle would otherwise remove
        /// it.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            if (_falloffModeEnabled && FindInputIndex(FalloffModeParamName) == -1)
            {
                ToggleFalloffModeParameter();
            }
            if (_combinationModeEnabled && FindInputIndex(CombinationModeParamName) == -1)
            {
                ToggleCombinationModeParameter();
            }
        }

        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Grasshopper identifies the component type by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("5c683cff-d6dd-4d27-9e8c-fc09d56f2e3c");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
