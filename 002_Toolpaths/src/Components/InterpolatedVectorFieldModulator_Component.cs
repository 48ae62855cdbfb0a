/*
 * Takes a toolpath and displaces its polyline with a VectorField built from anchor points, their
 * vectors and per-anchor sigma values, scaled by a global strength and an optional per-vertex
 * mask. Four optional numeric inputs can be shown or hidden from the context menu; they are looked
 * up by name because they sit after the six fixed inputs. When a positive Z or XY gradient cap is
 * wired, the field is sampled into a VoxelizedVectorField, gradient-limited, and used in place of
 * the direct field. The output is a duplicate toolpath whose geometry and cached polyline are both
 * replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Components
{
    public class InterpolatedVectorFieldModulator_Component : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Fixed indices follow the registration order in RegisterInputParams; toggled inputs are
        /// appended after index 5, so these stay valid.
        /// </summary>
        private const int InputIdx = 0;
        private const int PointsIdx = 1;
        private const int VectorsIdx = 2;
        private const int SigmaIdx = 3;
        private const int StrengthIdx = 4;
        private const int MaskIdx = 5;

        /// <summary>
        /// Templates only: ToggleParameter copies their fields into a fresh Param_Number, so these
        /// static instances, shared by every component, are never registered themselves.
        /// </summary>
        private static readonly Grasshopper.Kernel.IGH_Param[] _optionalParams = new Grasshopper.Kernel.IGH_Param[]
        {
            new Grasshopper.Kernel.Parameters.Param_Number { Name = "FalloffSmoothness", NickName = "FS", Description = "Controls how displacement fades within the influence radius. 0 = sharp cut at radius, 1 = smooth fade from anchor point to radius.", Optional = true },
            new Grasshopper.Kernel.Parameters.Param_Number { Name = "MaxZGradient", NickName = "MaxZ", Description = "Maximum Z-gradient (mm/mm). E.g., 0.5 = 50% slope. Controls layer height variation.", Optional = true },
            new Grasshopper.Kernel.Parameters.Param_Number { Name = "MaxXYGradient", NickName = "MaxXY", Description = "Maximum XY-gradient (mm/mm). Controls direction change smoothness.", Optional = true },
            new Grasshopper.Kernel.Parameters.Param_Number { Name = "VoxelSize", NickName = "VoxS", Description = "Voxel size in mm for gradient limiting (default 10.0).", Optional = true }
        };
        public InterpolatedVectorFieldModulator_Component()
          : base("Modulator: Interpolated Vector Field", "Mod InterVecField",
                "Displaces toolpath geometry based on an interpolated vector field defined by anchor points and vectors.",
                "Toolpaths", "Modulators")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath to modulate.", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "Pts", "Anchor points for the vector field.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Vectors", "Vecs", "Displacement vectors corresponding to anchor points.", GH_ParamAccess.list);
            // The default of 10.0 means an unwired Sigma still gives a one-item list, so the
            // GetDataList call in SolveInstance succeeds.
            pManager.AddNumberParameter("Sigma", "S", "Gaussian RBF spread parameter (radius). Larger = smoother/broader, smaller = sharper. Can be a list matching anchor points.", GH_ParamAccess.list, 10.0);
            pManager.AddNumberParameter("Strength", "Str", "Global strength multiplier for displacement.", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-vertex mask (0..1) to attenuate displacement.", GH_ParamAccess.list);
            // Only Mask is optional; an unwired Points or Vectors input makes SolveInstance return
            // with no output.
            pManager[5].Optional = true;
        }


        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T", "Modulated Toolpath.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Inputs cannot be added or removed from the canvas; the optional inputs are managed only
        /// through the menu toggles below.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public bool DestroyParameter(GH_ParameterSide side, int index) => false;
        public void VariableParameterMaintenance() { }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            foreach (var param in _optionalParams)
            {
                // The menu item is checked when an input with this name is currently registered.
                bool visible = Params.Input.Any(p => p.Name == param.Name);
                Menu_AppendItem(menu, param.Name, (s, e) => ToggleParameter(param), true, visible);
            }
        }

        /// <summary>
        /// Removes the named input if present, otherwise registers a new copy of the template. The
        /// undo event is recorded before the change so it can be reverted; OnParametersChanged
        /// refreshes the layout and ExpireSolution(true) recomputes with the new inputs.
        /// </summary>
        private void ToggleParameter(IGH_Param paramTemplate)
        {
            RecordUndoEvent("Toggle " + paramTemplate.Name);
            var existing = Params.Input.FirstOrDefault(p => p.Name == paramTemplate.Name);

            if (existing != null)
            {
                Params.UnregisterInputParameter(existing, true);
            }
            else
            {
                var newParam = new Grasshopper.Kernel.Parameters.Param_Number
                {
                    Name = paramTemplate.Name,
                    NickName = paramTemplate.NickName,
                    Description = paramTemplate.Description,
                    Optional = true,
                    Access = paramTemplate.Access
                };
                Params.RegisterInputParam(newParam);
            }

            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Linear search by Name, since optional inputs have no fixed index; returns -1 when the
        /// input is hidden.
        /// </summary>
        private int FindParamIndex(string name)
        {
            for (int i = 0; i < Params.Input.Count; i++)
            {
                if (Params.Input[i].Name == name) return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns false with value NaN when the input is hidden or shown but unwired, so callers
        /// must check the result before using value.
        /// </summary>
        private bool TryGetOptionalDouble(IGH_DataAccess DA, string paramName, out double value)
        {
            value = double.NaN;
            int idx = FindParamIndex(paramName);
            if (idx < 0) return false;
            if (Params.Input[idx].SourceCount == 0) return false; // Not connected
            return DA.GetData(idx, ref value);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo inputGoo = null;
            if (!DA.GetData(InputIdx, ref inputGoo)) return;

            // 1. Get Field Data
            var points = new List<Point3d>();
            if (!DA.GetDataList(PointsIdx, points)) return;

            var vectors = new List<Vector3d>();
            if (!DA.GetDataList(VectorsIdx, vectors)) return;

            var sigmas = new List<double>();
            if (!DA.GetDataList(SigmaIdx, sigmas)) return;

            double strength = 1.0;
            DA.GetData(StrengthIdx, ref strength);

            var maskValues = new List<double>();
            // Mask is read only when wired; otherwise maskValues stays empty and maskProvided
            // false lets the resolver treat it as absent.
            bool maskProvided = Params.Input[MaskIdx].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(MaskIdx, maskValues);
            }

            // Optional gradient parameters
            bool maskZ = TryGetOptionalDouble(DA, "MaxZGradient", out double maxZ);
            bool maskXY = TryGetOptionalDouble(DA, "MaxXYGradient", out double maxXY);
            // VoxelSize replaces this default only when it is wired, a number and positive; 0,
            // negative or NaN keep 10.0.
            double voxelSize = 10.0; // fallback default
            if (TryGetOptionalDouble(DA, "VoxelSize", out double vs) && !double.IsNaN(vs) && vs > 0)
                voxelSize = vs;

            // Apply gradient limiting only if parameters were provided
            bool applyGradients = (maskZ && maxZ > 0) || (maskXY && maxXY > 0);

            // 2. Create VectorField
            VectorField field = null;
            try
            {
                field = new VectorField(points, vectors, sigmas);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to construct field: " + ex.Message);
                return;
            }

            // 3. Optionally create voxelized field for fast evaluation with gradient limiting
            VoxelizedVectorField voxelField = null;
            // Voxelization runs when at least one cap is wired and positive; e.g. MaxZ 0.5 with
            // MaxXY unwired applies only the Z cap.
            if (applyGradients)
            {
                try
                {
                    // Compute bounding box from anchor points + max displacement
                    var bbox = BoundingBox.Empty;
                    // Each anchor and its tip after strength scaling are added; e.g. anchor
                    // (0,0,0), vector (0,0,5), strength 2 adds (0,0,10).
                    for (int i = 0; i < points.Count; i++)
                    {
                        bbox.Union(points[i]);
                        bbox.Union(points[i] + vectors[i] * strength);
                    }

                    // Expand bounding box generously so we capture the full field
                    bbox.Inflate(Math.Max(voxelSize * 3.0, bbox.Diagonal.Length * 0.1));

                    // The box was padded by the larger of three voxels or 10% of its diagonal,
                    // e.g. voxel 10 and diagonal 200 give max(30, 20) = 30.
                    voxelField = new VoxelizedVectorField(
                        field, 
                        voxelSize,
                        bbox, 
                        strength);
                    
                    // Apply gradient limiting in voxel space
                    double capZ = maskZ ? maxZ : double.NaN;
                    // An unwired cap becomes NaN; a wired non-positive cap is passed as is when
                    // the other axis triggered voxelization.
                    double capXY = maskXY ? maxXY : double.NaN;
                    
                    voxelField.ApplyGradientLimit(capZ, capXY, 50, 0.25);

                    var dims = voxelField.GridDimensions;
                    // Reports the grid size, e.g. 20x20x10 = 4000 voxels.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Voxelized field: {dims.Item1}x{dims.Item2}x{dims.Item3} = {dims.Item1*dims.Item2*dims.Item3} voxels");
                }
                catch (Exception ex)
                {
                    // Any failure while building or limiting the grid is reduced to a warning; the
                    // direct field is then used, so output is still produced without gradient
                    // limiting.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        "Failed to create voxelized field: " + ex.Message + ". Falling back to original field.");
                    voxelField = null;
                }
            }

            // Any other input type yields an error and leaves the output empty.
            if (inputGoo is ToolpathGoo toolpath)
            {
                var outGoo = ApplyToToolpath(toolpath, field, voxelField, sigmas, strength, maskValues, maskProvided);
                DA.SetData(0, outGoo);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.");
            }
        }


        protected override System.Drawing.Bitmap Icon => Toolpaths.Properties.Resources.Core_interpolated_vec_field;
        public override Guid ComponentGuid => new Guid("99A6E59A-5123-4567-89AB-CDEF01234568");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Gets a polyline by trying the cached polyline at the toolpath's SegmentLength, then a
        /// PolylineCurve geometry, then the cached polyline at 0; if none has vertices, the
        /// duplicate is returned with a warning.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(ToolpathGoo source, VectorField field,
             VoxelizedVectorField voxelField,
             List<double> sigmas, double strength, List<double> maskValues, bool maskProvided)
        {
            var result = source.Value.Duplicate();
            var poly = result.GetCachedPolyline(result.SegmentLength);
            if (poly == null || poly.Count == 0)
            {
                // Try fallback to PathGeometry
                if (result.PathGeometry is PolylineCurve pLine)
                {
                    poly = pLine.ToPolyline();
                }
                else if (result.PathGeometry != null)
                {
                    poly = result.GetCachedPolyline(0);
                }
            }

            if (poly == null || poly.Count == 0)
            {
                result.Warnings.Add("Vector Field Modulator: No valid geometry to displace.");
                return new ToolpathGoo(result);
            }

            // Build per-vertex mask array (properly aligned, handles single-value broadcast)
            var maskWarnings = new List<string>();
            // The mask is resolved to one value per vertex; resolver warnings are copied onto the
            // result.
            double[] maskPerVertex = ModulatorUtils.ResolveMaskPerVertex(poly, maskValues, maskProvided, maskWarnings);
            foreach (var w in maskWarnings) result.Warnings.Add(w);

            Polyline displaced;
            // The voxel field received strength when it was built, so only the direct field is
            // given strength here.
            if (voxelField != null)
            {
                // Use voxelized evaluation with gradient limiting
                displaced = voxelField.Displace(poly, maskPerVertex);
            }
            else
            {
                // Fallback to original field evaluation
                displaced = field.Displace(poly, strength, maskPerVertex);
            }

            // Both the geometry and the cache are set so later reads of either see the displaced
            // path.
            result.PathGeometry = new PolylineCurve(displaced);
            result.SetCachedPolyline(displaced);

            return new ToolpathGoo(result);
        }
    }
}
