/*
 * Builds a per-segment mask in [0,1] for a tessellated toolpath by testing each polyline vertex
 * against closed solid geometry. SolveInstance reads the inputs and resolves the toolpath to a
 * polyline. It wraps each usable region in a RegionPrimitive and builds one mask per region, each
 * with its own falloff mode. Those masks are folded together with OR, AND or Subtract, then
 * optionally inverted and clamped. Two optional integer inputs, Falloff Mode and Combination Mode,
 * are added or removed from the context menu and always located by name. Their on/off flags are
 * saved by Write and used by Read and AddedToDocument to rebuild them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino;
using Rhino.Geometry;
using Rhino.Collections;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    public class MaskFromRegion_Component : GH_Component
    {
        /// <summary>
        /// Serves both as the inside-test tolerance and as the threshold at or below which falloff
        /// is treated as zero, giving a hard 0/1 mask.
        /// </summary>
        private const double DefaultTolerance = 1e-6;
        /// <summary>
        /// Every lookup of the dynamic inputs, in SolveInstance, the toggles, Read and
        /// AddedToDocument, matches on these exact Name strings.
        /// </summary>
        private const string FalloffModeParamName = "Falloff Mode";
        private const string CombinationModeParamName = "Combination Mode";

        /// <summary>
        /// Mirror whether each dynamic input currently exists; they set the menu check marks, are
        /// written by Write and decide what Read and AddedToDocument rebuild.
        /// </summary>
        private bool _falloffModeEnabled = false;
        private bool _combinationModeEnabled = false;

        public MaskFromRegion_Component()
          : base("Mask: From Region", "MaskRegion", "Generates a per-segment mask by testing toolpath vertices against closed geometry.", "Toolpaths", "Masks") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Generic access so any goo can arrive; TryResolvePolyline then accepts only
            // ToolpathGoo and reports an error for anything else.
            pManager.AddGenericParameter("Input", "T", "Toolpath to sample.", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Region Geometry", "G", "Closed Breps/Meshes defining the masked region.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Invert", "Inv", "Invert the mask (inside becomes 0).", GH_ParamAccess.item, false);
            // Optional is set by position, so this relies on Invert being the third input
            // registered.
            pManager[2].Optional = true;
            pManager.AddNumberParameter("Falloff", "F", "Optional falloff distance that blends values near the boundary.", GH_ParamAccess.item, 0.0);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Mask", "Mask", "Per-segment mask values in [0,1].", GH_ParamAccess.list);
        }

        /// <summary>
        /// Exposes the two optional inputs through checkable menu items whose state comes from the
        /// flags.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            // Add separator for clarity
            Menu_AppendSeparator(menu);

            // Falloff Mode toggle
            var falloffModeItem = new ToolStripMenuItem("Expose Falloff Mode")
            {
                Checked = _falloffModeEnabled
            };
            // Clicking adds or removes the real parameter rather than only flipping the flag.
            falloffModeItem.Click += (s, e) => ToggleFalloffModeParameter();
            menu.Items.Add(falloffModeItem);

            // Combination Mode toggle
            var combinationModeItem = new ToolStripMenuItem("Expose Combination Mode")
            {
                Checked = _combinationModeEnabled
            };
            combinationModeItem.Click += (s, e) => ToggleCombinationModeParameter();
            menu.Items.Add(combinationModeItem);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var solveTimer = Stopwatch.StartNew();
            var stepTimer = Stopwatch.StartNew();
            
            IGH_Goo inputGoo = null;
            // Without a toolpath the solve stops before any output is set.
            if (!DA.GetData(0, ref inputGoo)) return;

            var geometryInputs = new List<IGH_GeometricGoo>();
            // An empty region list is allowed here; CombineRegionMasks then returns an all-1.0
            // mask with a warning.
            DA.GetDataList(1, geometryInputs);

            bool invert = false;
            DA.GetData(2, ref invert);

            double falloff = 0.0;
            DA.GetData(3, ref falloff);
            // A negative falloff becomes 0, which EvaluateFalloffValue treats as a hard
            // inside/outside mask.
            falloff = Math.Max(0.0, falloff);

            if (!TryResolvePolyline(inputGoo, out var polyline, out var label, out var errorMessage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMessage ?? "Input must be a polyline toolpath.");
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            // A polyline with one point or no segments gives an empty mask with a warning instead
            // of an error.
            if (polyline.Count <= 1 || polyline.SegmentCount <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Toolpath \"{label}\" has no segments; emitting an empty mask.");
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            var regions = ExtractRegionGeometry(geometryInputs, out var regionWarnings);
            foreach (var warning in regionWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }
            GlobalDebugger.Log($"[MaskFromRegion] ExtractRegionGeometry: {stepTimer.Elapsed.TotalMilliseconds:F2} ms");
            stepTimer.Restart();

            var falloffModes = new List<int>();
            // Indices are looked up each solve because the dynamic inputs shift position depending
            // on which are exposed; -1 means hidden, so the list stays empty and every region uses
            // Centered mode.
            int falloffModeIndex = FindInputIndex(FalloffModeParamName);
            if (falloffModeIndex >= 0)
            {
                DA.GetDataList(falloffModeIndex, falloffModes);
            }

            CombinationMode combinationMode = CombinationMode.Auto;
            bool combinationExplicit = false;
            int combinationModeIndex = FindInputIndex(CombinationModeParamName);
            if (combinationModeIndex >= 0)
            {
                int modeValue = 0;
                // Because the exposed input has persistent data 0, it normally yields Auto while
                // still marking the choice as explicit.
                if (DA.GetData(combinationModeIndex, ref modeValue))
                {
                    combinationMode = ClampCombinationMode(modeValue);
                    combinationExplicit = true;
                }
            }

            var combined = CombineRegionMasks(polyline, regions, falloff, falloffModes, invert, combinationMode, combinationExplicit, out var combinationWarnings);
            foreach (var warning in combinationWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }
            GlobalDebugger.Log($"[MaskFromRegion] CombineRegionMasks: {stepTimer.Elapsed.TotalMilliseconds:F2} ms");
            DA.SetDataList(0, combined ?? Array.Empty<double>());
            GlobalDebugger.Log($"[MaskFromRegion] Total SolveInstance time: {solveTimer.Elapsed.TotalMilliseconds:F2} ms");
        }

        /// <summary>
        /// Accepts only ToolpathGoo; on failure errorMessage carries the reason and the caller
        /// emits an empty mask.
        /// </summary>
        private bool TryResolvePolyline(IGH_Goo input, out Polyline polyline, out string description, out string errorMessage)
        {
            polyline = new Polyline();
            description = "Toolpath";
            errorMessage = null;

            if (input is ToolpathGoo toolpathGoo)
            {
                if (TryConvertToPolyline(toolpathGoo.Value, out polyline, out description, out errorMessage))
                {
                    return true;
                }

                return false;
            }

            errorMessage = "Input must be a Toolpath.";
            return false;
        }

        /// <summary>
        /// The label comes from the metadata "name" entry, defaulting to "Toolpath". Only a
        /// PolylineCurve path geometry counts as tessellated; any other curve type is reported as
        /// untessellated.
        /// </summary>
        private bool TryConvertToPolyline(ToolpathData toolpath, out Polyline polyline, out string description, out string errorMessage)
        {
            polyline = new Polyline();
            description = toolpath?.Metadata != null && toolpath.Metadata.TryGetValue("name", out var nameObj)
                ? nameObj?.ToString() ?? "Toolpath"
                : "Toolpath";
            errorMessage = null;

            if (toolpath?.PathGeometry is PolylineCurve curve)
            {
                polyline = curve.ToPolyline();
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
        /// Keeps solid Breps, closed Meshes, and Surfaces or Extrusions whose Brep conversion is
        /// solid; everything else adds a warning, and null items are skipped without one.
        /// </summary>
        private List<RegionPrimitive> ExtractRegionGeometry(IEnumerable<IGH_GeometricGoo> inputs, out List<string> warnings)
        {
            var primitives = new List<RegionPrimitive>();
            warnings = new List<string>();

            foreach (var goo in inputs)
            {
                if (goo == null) continue;

                // ScriptVariable unwraps the goo to RhinoCommon geometry; goo that does not yield
                // a GeometryBase is reported by its goo type name.
                if (!(goo.ScriptVariable() is GeometryBase geometry))
                {
                    warnings.Add($"Unsupported geometry type \"{goo.TypeName}\"; only closed Breps or Meshes are supported.");
                    continue;
                }

                if (geometry is Brep brep)
                {
                    if (brep.IsSolid)
                    {
                        primitives.Add(new RegionPrimitive(brep.DuplicateBrep()));
                    }
                    else
                    {
                        warnings.Add("Ignoring non-solid Brep geometry.");
                    }
                    continue;
                }

                if (geometry is Mesh mesh)
                {
                    if (mesh.IsClosed)
                    {
                        primitives.Add(new RegionPrimitive(mesh.DuplicateMesh()));
                    }
                    else
                    {
                        warnings.Add("Ignoring open Mesh geometry.");
                    }
                    continue;
                }

                // A surface is kept only if its converted Brep is solid.
                if (geometry is Surface surface)
                {
                    var conversion = surface.ToBrep();
                    if (conversion != null && conversion.IsSolid)
                    {
                        primitives.Add(new RegionPrimitive(conversion));
                    }
                    else
                    {
                        warnings.Add("Ignoring open Surface geometry.");
                    }
                    continue;
                }

                if (geometry is Extrusion extrusion)
                {
                    var conversion = extrusion.ToBrep(true);
                    if (conversion != null && conversion.IsSolid)
                    {
                        primitives.Add(new RegionPrimitive(conversion));
                    }
                    else
                    {
                        warnings.Add("Ignoring open Extrusion geometry.");
                    }
                    continue;
                }

                warnings.Add($"Unsupported geometry type \"{geometry.GetType().Name}\"; only closed Breps or Meshes are supported.");
            }

            return primitives;
        }

        /// <summary>
        /// Returns one value per polyline segment. Region masks are folded in input order, so for
        /// Subtract the first region is the base and each later one is removed from it.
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
            int segmentCount = polyline.SegmentCount;
            if (segmentCount <= 0)
            {
                return Array.Empty<double>();
            }

            if (regions.Count == 0)
            {
                warnings.Add("No region geometry provided; returning an unmasked (all 1.0) channel.");
                // This early return comes before the invert step, so Invert does not change the
                // all-1.0 result.
                return Enumerable.Repeat(1.0, segmentCount).ToArray();
            }

            var stepTimer = Stopwatch.StartNew();
            
            var regionMasks = new List<double[]>(regions.Count);
            for (int index = 0; index < regions.Count; index++)
            {
                // Each region index picks its falloff mode, with the last listed mode reused for
                // any extra regions.
                int modeForRegion = GetFalloffModeForRegion(index, falloffModes);
                var mask = BuildMaskForRegion(polyline, regions[index], falloff, modeForRegion);
                regionMasks.Add(mask);
                GlobalDebugger.Log($"[MaskFromRegion] BuildMaskForRegion #{index + 1} (mode={modeForRegion}): {stepTimer.Elapsed.TotalMilliseconds:F2} ms");
                stepTimer.Restart();
            }

            // Auto resolves to OR, also when inverting. Because inversion runs after combining,
            // the inverted OR comes out as 0 inside any region, like AND of the inverted masks.
            var resolvedMode = combinationMode == CombinationMode.Auto ? CombinationMode.Or : combinationMode;
            // With a single region the fold loop only copies that one mask, so the result equals
            // the region mask whichever mode is chosen here.
            if (resolvedMode == CombinationMode.Subtract && regions.Count == 1)
            {
                if (combinationExplicit)
                {
                    warnings.Add("Subtract mode with a single region returns the region mask unchanged.");
                }
                resolvedMode = combinationExplicit ? CombinationMode.Subtract : (invert ? CombinationMode.And : CombinationMode.Or);
            }

            var combinationTimer = Stopwatch.StartNew();
            double[] combined = null;
            // The first mask is cloned so folding does not overwrite regionMasks[0]. For example,
            // [0.2,1] and [0.7,0] give [0.7,1] under OR, [0.2,0] under AND and [0,1] under
            // Subtract, where 0.2-0.7 is floored at 0.
            for (int index = 0; index < regionMasks.Count; index++)
            {
                var regionMask = regionMasks[index];
                if (combined == null)
                {
                    combined = (double[])regionMask.Clone();
                    continue;
                }

                switch (resolvedMode)
                {
                    case CombinationMode.Or:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Max(combined[i], regionMask[i]);
                        }
                        break;
                    case CombinationMode.And:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Min(combined[i], regionMask[i]);
                        }
                        break;
                    case CombinationMode.Subtract:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Max(0.0, combined[i] - regionMask[i]);
                        }
                        break;
                    default:
                        for (int i = 0; i < combined.Length; i++)
                        {
                            combined[i] = Math.Max(combined[i], regionMask[i]);
                        }
                        break;
                }
            }

            // combined stays null only if regionMasks is empty; a zero array of segment length is
            // used then.
            if (combined == null)
            {
                combined = new double[segmentCount];
            }

            // Inversion runs on the combined result, so an OR value of 0.7 becomes 0.3.
            if (invert)
            {
                for (int i = 0; i < combined.Length; i++)
                {
                    combined[i] = 1.0 - combined[i];
                }
            }

            // The final clamp keeps every output value in [0,1] regardless of the combination
            // arithmetic.
            for (int i = 0; i < combined.Length; i++)
            {
                combined[i] = RhinoMath.Clamp(combined[i], 0.0, 1.0);
            }

            GlobalDebugger.Log($"[MaskFromRegion] Combination ({resolvedMode}): {combinationTimer.Elapsed.TotalMilliseconds:F2} ms");
            return combined;
        }

        /// <summary>
        /// Measures each vertex against the region in parallel, with every iteration writing only
        /// its own slot of perVertex. The signed distance is positive inside and negative outside
        /// before falloff is applied. The per-vertex values are then turned into per-segment
        /// values.
        /// </summary>
        private double[] BuildMaskForRegion(Polyline polyline, RegionPrimitive region, double falloff, int falloffMode)
        {

            int vertexCount = polyline.Count;
            double[] perVertex = new double[vertexCount];

            Parallel.For(0, vertexCount, i =>
            {
                var testPoint = polyline[i];
                var measure = region.Measure(testPoint, DefaultTolerance);
                double signedDistance = measure.Inside ? measure.Distance : -measure.Distance;
                perVertex[i] = EvaluateFalloffValue(signedDistance, measure.Inside, falloff, falloffMode);
            });

            // On a closed polyline the last vertex is the seam point, so copying the first value
            // makes both ends of the loop carry the same value.
            if (polyline.IsClosed && vertexCount > 1)
            {
                perVertex[vertexCount - 1] = perVertex[0];
            }

            var result = ModulatorUtils.VertexValuesToSegmentArray(perVertex, polyline);
            return result;
        }

        /// <summary>
        /// With falloff 2, mode 0 gives 0.5 at 1 unit inside and 0 anywhere outside. Mode 1 gives
        /// 0.5 on the boundary, 0.75 at 1 inside and 0.25 at 1 outside. Mode 2 gives 1 inside, 0.5
        /// at 1 outside and 0 at 2 outside.
        /// </summary>
        private static double EvaluateFalloffValue(double signedDistance, bool inside, double falloff, int mode)
        {
            mode = ClampFalloffMode(mode);

            // Zero or near-zero falloff skips the ramps and uses only the inside flag.
            if (falloff <= DefaultTolerance)
            {
                return inside ? 1.0 : 0.0;
            }

            switch (mode)
            {
                case 0:
                    // Inside mode: 0 outside, ramp up inside
                    return inside ? RhinoMath.Clamp(signedDistance / falloff, 0.0, 1.0) : 0.0;
                case 1:
                    // Centered (default): -falloff outside to +falloff inside
                    return RhinoMath.Clamp(0.5 + 0.5 * signedDistance / falloff, 0.0, 1.0);
                case 2:
                    // Outside mode: 1 on interior, fade outside
                    return inside ? 1.0 : RhinoMath.Clamp(1.0 + signedDistance / falloff, 0.0, 1.0);
                default:
                    return inside ? 1.0 : 0.0;
            }
        }

        /// <summary>
        /// Out-of-range modes snap to the nearest valid one, so -1 becomes 0 and 5 becomes 2.
        /// </summary>
        private static int ClampFalloffMode(int mode)
        {
            if (mode < 0) return 0;
            if (mode > 2) return 2;
            return mode;
        }

        /// <summary>
        /// Negative values mean Auto and values above 3 mean Subtract, so 7 becomes Subtract; the
        /// cast relies on the enum order matching 0=Auto through 3=Subtract.
        /// </summary>
        private static CombinationMode ClampCombinationMode(int mode)
        {
            if (mode < 0) return CombinationMode.Auto;
            if (mode > 3) mode = 3;
            return (CombinationMode)mode;
        }

        /// <summary>
        /// With modes [0,2] and four regions, the regions get 0, 2, 2, 2; with no modes every
        /// region gets 1.
        /// </summary>
        private static int GetFalloffModeForRegion(int regionIndex, IList<int> falloffModes)
        {
            if (falloffModes == null || falloffModes.Count == 0)
            {
                return 1; // Default: Centered mode
            }

            if (regionIndex < falloffModes.Count)
            {
                return ClampFalloffMode(falloffModes[regionIndex]);
            }

            // If fewer modes provided than regions, use the last one for subsequent regions
            return ClampFalloffMode(falloffModes[falloffModes.Count - 1]);
        }

        /// <summary>
        /// Removes the Falloff Mode input if it exists, otherwise creates it as an optional integer
        /// list placed right after Falloff. It is called from the menu and from Read and
        /// AddedToDocument, which check first that the input is missing.
        /// </summary>
        private void ToggleFalloffModeParameter()
        {
            var existingParam = Params.Input.FirstOrDefault(p => p.Name == FalloffModeParamName);
            
            if (existingParam != null)
            {
                // Remove the parameter
                Params.UnregisterInputParameter(existingParam, true);
                _falloffModeEnabled = false;
            }
            else
            {
                // Add the parameter
                var newParam = new Param_Integer
                {
                    Name = FalloffModeParamName,
                    NickName = "FMode",
                    Description = "Optional falloff mode per region (0=Inside, 1=Centered, 2=Outside). Provide a list matching the region count.",
                    Access = GH_ParamAccess.list,
                    Optional = true
                };
                
                // Insert after the Falloff parameter
                int falloffIndex = FindInputIndex("Falloff");
                if (falloffIndex >= 0)
                {
                    Params.RegisterInputParam(newParam, falloffIndex + 1);
                }
                else
                {
                    Params.RegisterInputParam(newParam);
                }
                
                _falloffModeEnabled = true;
            }
            
            // Notifies Grasshopper of the changed inputs and recomputes, so the solve sees the new
            // input layout.
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        private void ToggleCombinationModeParameter()
        {
            var existingParam = Params.Input.FirstOrDefault(p => p.Name == CombinationModeParamName);
            
            if (existingParam != null)
            {
                // Remove the parameter
                Params.UnregisterInputParameter(existingParam, true);
                _combinationModeEnabled = false;
            }
            else
            {
                // Add the parameter
                var newParam = new Param_Integer
                {
                    Name = CombinationModeParamName,
                    NickName = "CMode",
                    Description = "Optional combination mode for multiple regions (0=Auto, 1=OR, 2=AND, 3=SUBTRACT).",
                    Access = GH_ParamAccess.item,
                    Optional = true
                };
                // Persistent 0 makes the new input default to Auto until something is connected.
                newParam.SetPersistentData(new GH_Integer(0));
                
                // Insert after the Falloff Mode parameter or Falloff parameter
                int falloffModeIndex = FindInputIndex(FalloffModeParamName);
                int falloffIndex = FindInputIndex("Falloff");
                // Placing it after Falloff Mode when present, else after Falloff, keeps the order
                // Falloff, FMode, CMode whichever input was exposed first.
                int insertIndex = Params.Input.Count;
                if (falloffModeIndex >= 0)
                {
                    insertIndex = falloffModeIndex + 1;
                }
                else if (falloffIndex >= 0)
                {
                    insertIndex = falloffIndex + 1;
                }
                Params.RegisterInputParam(newParam, insertIndex);
                
                _combinationModeEnabled = true;
            }
            
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Linear search by Name; -1 means the input is not present.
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

        public override bool Write(GH_IWriter writer)
        {
            writer.SetBoolean("FalloffModeEnabled", _falloffModeEnabled);
            writer.SetBoolean("CombinationModeEnabled", _combinationModeEnabled);
            // The flags are written next to the base data so Read can restore them and rebuild
            // the dynamic inputs before the base data is read.
            return base.Write(writer);
        }

        /// <summary>
        /// Flags are restored first and the missing inputs are rebuilt before base.Read, so the
        /// saved parameter data finds matching inputs. A missing key leaves the current flag
        /// unchanged.
        /// </summary>
        public override bool Read(GH_IReader reader)
        {
            bool falloffModeEnabled = false;
            bool combinationModeEnabled = false;
            
            if (reader.TryGetBoolean("FalloffModeEnabled", ref falloffModeEnabled))
            {
                _falloffModeEnabled = falloffModeEnabled;
            }
            
            if (reader.TryGetBoolean("CombinationModeEnabled", ref combinationModeEnabled))
            {
                _combinationModeEnabled = combinationModeEnabled;
            }
            
            // The missing-input check matters because the toggle would remove an input that
            // already exists.
            if (_falloffModeEnabled && FindInputIndex(FalloffModeParamName) == -1)
            {
                ToggleFalloffModeParameter();
            }

            if (_combinationModeEnabled && FindInputIndex(CombinationModeParamName) == -1)
            {
                ToggleCombinationModeParameter();
            }

            return base.Read(reader);
        }

        /// <summary>
        /// Runs after Read when a document loads. The FindInputIndex checks stop it from toggling
        /// off inputs that Read has already rebuilt.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            
            // Restore parameters after loading
            if (_falloffModeEnabled && FindInputIndex(FalloffModeParamName) == -1)
            {
                ToggleFalloffModeParameter();
            }
            
            if (_combinationModeEnabled && FindInputIndex(CombinationModeParamName) == -1)
            {
                ToggleCombinationModeParameter();
            }
        }

        protected override Bitmap Icon => Resources.Core_RegionMask_icon;
        public override Guid ComponentGuid => new Guid("5c683cff-d6dd-4d27-9e8c-fc09d56f2e3c");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Distance is the unsigned distance to the closest point on the region; the sign is
        /// applied later from Inside.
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

        /// <summary>
        /// Holds exactly one of a Brep or a Mesh, chosen by the constructor, so Measure can test a
        /// point against either kind of region.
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
            /// For Breps strictlyIn is true, so points within tolerance of the surface count as
            /// outside; for Meshes it is false, so such points count as inside. An invalid closest
            /// point gives distance 0, which Centered mode maps to 0.5.
            /// </summary>
            public RegionMeasure Measure(Point3d point, double tolerance)
            {
                if (_brep != null)
                {
                    bool inside = _brep.IsPointInside(point, tolerance, true);
                    var closest = _brep.ClosestPoint(point);
                    double distance = closest.IsValid ? point.DistanceTo(closest) : 0.0;
                    return new RegionMeasure(inside, distance);
                }

                if (_mesh != null)
                {
                    bool inside = _mesh.IsPointInside(point, tolerance, false);
                    var closest = _mesh.ClosestPoint(point);
                    double distance = closest.IsValid ? point.DistanceTo(closest) : 0.0;
                    return new RegionMeasure(inside, distance);
                }

                return new RegionMeasure(false, 0.0);
            }
        }

        /// <summary>
        /// The integer values 0 to 3 match the CMode input description and are cast directly by
        /// ClampCombinationMode.
        /// </summary>
        private enum CombinationMode
        {
            Auto,
            Or,
            And,
            Subtract
        }
    }
}
