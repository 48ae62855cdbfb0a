/*
 * Grasshopper component that samples a distance field around a reference geometry at each vertex
 * of a tessellated toolpath and emits one mask value per segment. SolveInstance gathers the four
 * fixed inputs and whichever optional inputs are present on the component. It then turns the
 * toolpath into a polyline and builds a distance function for the chosen mode with
 * TryCreateEvaluator. BuildMask scales each distance by the wavelength, adds the phase, then
 * wraps, eases, remaps and optionally inverts it through MaskGradientUtils before converting
 * per-vertex values to per-segment values. Invalid settings fall back to defaults with a warning,
 * and missing geometry produces an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Masks;

namespace Toolpaths.Components
{
    /// <summary>
    /// Creates a spatially varying mask based on distance to a reference geometry (plane/line/point/curve).
    /// </summary>
    public class GradientMask_Component : AutoValueListInput
    {
        /// <summary>
        /// Used both as the Wavelength input default and as the starting value if that input
        /// returns nothing.
        /// </summary>
        private const double DefaultWavelength = 1.0;

        /// <summary>
        /// Order matters: the constructor configures these entries by index 0 to 4, while
        /// SolveInstance reads them by Name, so renaming or reordering them means updating both
        /// places.
        /// </summary>
        private static IGH_Param[] CreateOptionalParameters()
        {
            return new IGH_Param[]
            {
                new Param_Number { Name = "Phase", NickName = "Phase", Description = "Phase shift applied before wrapping (fraction of wavelength).", Optional = true, Access = GH_ParamAccess.item },
                new Param_Integer { Name = "Wrap", NickName = "Wrap", Description = "Wrapping mode (0=Repeat, 1=Mirror, 2=Clamp).", Optional = true, Access = GH_ParamAccess.item },
                new Param_Integer { Name = "Ramp Mode", NickName = "Ramp", Description = "Ramp curve (0=Linear, 1=Smooth, 2=Exponential, 3=Logarithmic).", Optional = true, Access = GH_ParamAccess.item },
                new Param_Interval { Name = "Domain", NickName = "Domain", Description = "Remap of the final 0..1 value.", Optional = true, Access = GH_ParamAccess.item },
                new Param_Boolean { Name = "Invert", NickName = "Inv", Description = "Inverts the final mask values (1-x).", Optional = true, Access = GH_ParamAccess.item }
            };
        }

        private readonly IGH_Param[] _optionalParameters = CreateOptionalParameters();

        protected override IGH_Param[] AllParameters => _optionalParameters;
        /// <summary>
        /// Indices 0 to 3 hold the fixed Input, Mode, Base and Wavelength inputs registered in
        /// RegisterInputParams, so the optional inputs start at 4.
        /// </summary>
        protected override int FirstMutableInputParamIndex => 4;

        public GradientMask_Component()
            : base(
                "Mask: Gradient",
                "MaskGradient",
                "Samples a parametric gradient (linear/spherical/cylindrical/pipe) and outputs a per-segment mask.",
                "Toolpaths", "Masks")
        {
            // Persistent data gives each optional input its default when it is present but
            // unconnected. These defaults match the fallbacks SolveInstance uses when the input is
            // absent.
            if (_optionalParameters[0] is Param_Number phase)
            {
                phase.SetPersistentData(0.0);
            }

            if (_optionalParameters[1] is Param_Integer wrap)
            {
                wrap.AddNamedValue("Repeat", 0);
                wrap.AddNamedValue("Mirror", 1);
                wrap.AddNamedValue("Clamp", 2);
                // Mirror (1) is the default here and is also the fallback in SolveInstance.
                wrap.SetPersistentData(1);
            }

            if (_optionalParameters[2] is Param_Integer ramp)
            {
                ramp.AddNamedValue("Linear", 0);
                ramp.AddNamedValue("Smooth", 1);
                ramp.AddNamedValue("Exponential", 2);
                ramp.AddNamedValue("Logarithmic", 3);
                ramp.SetPersistentData(0);
            }

            if (_optionalParameters[3] is Param_Interval domain)
            {
                domain.SetPersistentData(new Interval(0.0, 1.0));
            }

            if (_optionalParameters[4] is Param_Boolean invert)
            {
                invert.SetPersistentData(false);
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath to sample.", GH_ParamAccess.item);
            // Mode is a named integer so it can be picked by name. Out-of-range numbers are
            // clamped later in SolveInstance rather than rejected.
            var modeParam = new Param_Integer { Name = "Mode", NickName = "Mode", Description = "Gradient mode (0=Linear, 1=Spherical, 2=Cylindrical, 3=Pipe).", Optional = false, Access = GH_ParamAccess.item };
            modeParam.AddNamedValue("Linear", 0);
            modeParam.AddNamedValue("Spherical", 1);
            modeParam.AddNamedValue("Cylindrical", 2);
            modeParam.AddNamedValue("Pipe", 3);
            modeParam.SetPersistentData(0);
            pManager.AddParameter(modeParam);
            pManager.AddGenericParameter("Base", "Base", "Reference geometry that defines the gradient.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Wavelength", "λ", "Distance between repeating gradient levels.", GH_ParamAccess.item, DefaultWavelength);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Mask", "Mask", "Per-segment mask values.", GH_ParamAccess.list);
        }

        /// <summary>
        /// Returns an empty map, so no value-list items are supplied for any input.
        /// </summary>
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems() => new Dictionary<string, List<GH_ValueListItem>>();

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo input = null;
            if (!DA.GetData(0, ref input))
                return;

            int mode = 0;
            DA.GetData(1, ref mode);
            // Clamping means 7 selects Pipe (3) and -2 selects Linear (0).
            mode = Math.Max(0, Math.Min(3, mode));

            IGH_Goo baseGeometry = null;
            if (!DA.GetData(2, ref baseGeometry))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Base geometry is required.");
                return;
            }

            double wavelength = DefaultWavelength;
            DA.GetData(3, ref wavelength);
            // A zero wavelength would divide by zero in BuildMask, and a negative one would flip
            // the sign of every distance, so anything below 1e-6 becomes 0.001.
            if (wavelength < 1e-6)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wavelength must be greater than zero. Using 0.001.");
                wavelength = 0.001;
            }

            double phase = 0.0;
            // Optional inputs are read only when they have been added to the component; otherwise
            // the local default stands.
            if (HasInput("Phase"))
            {
                DA.GetData("Phase", ref phase);
            }

            MaskGradientUtils.GradientWrapMode wrapMode = MaskGradientUtils.GradientWrapMode.Mirror;
            if (HasInput("Wrap"))
            {
                int wrapValue = 1;
                DA.GetData("Wrap", ref wrapValue);
                // Clamped to 0..2 before casting, so an out-of-range integer cannot become an
                // undefined enum value.
                wrapMode = (MaskGradientUtils.GradientWrapMode)Math.Max(0, Math.Min(2, wrapValue));
            }

            MaskGradientUtils.GradientCurve curveMode = MaskGradientUtils.GradientCurve.Linear;
            if (HasInput("Ramp Mode"))
            {
                int curveValue = 0;
                DA.GetData("Ramp Mode", ref curveValue);
                curveMode = (MaskGradientUtils.GradientCurve)Math.Max(0, Math.Min(3, curveValue));
            }

            var domain = new Interval(0.0, 1.0);
            if (HasInput("Domain"))
            {
                DA.GetData("Domain", ref domain);
                // IsIncreasing is false for reversed intervals and for zero-length ones such as
                // 0.5 to 0.5, so both revert to 0 to 1.
                if (!domain.IsIncreasing)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Domain must be increasing. Reverting to 0→1.");
                    domain = new Interval(0.0, 1.0);
                }
            }

            bool invert = false;
            if (HasInput("Invert"))
            {
                DA.GetData("Invert", ref invert);
            }

            // The toolpath is resolved after all settings are read, so warnings about settings
            // still appear when the toolpath is rejected.
            if (!TryResolvePolyline(input, out var polyline, out var toolpathName, out var errorMessage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMessage ?? "Input must be a tessellated Toolpath.");
                return;
            }

            if (polyline.Count <= 1 || polyline.SegmentCount <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Toolpath \"{toolpathName}\" has no segments; emitting an empty mask.");
                // This path and the evaluator failure below set an explicit empty list instead of
                // leaving the output unset.
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            if (!TryCreateEvaluator(mode, baseGeometry, out var evaluator, out var evaluatorError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, evaluatorError);
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            var mask = BuildMask(polyline, evaluator, wavelength, phase, wrapMode, curveMode, domain, invert);
            DA.SetDataList(0, mask ?? Array.Empty<double>());
        }

        /// <summary>
        /// Matches the parameter's Name, not its NickName, so the strings used in SolveInstance
        /// must equal the Name values from CreateOptionalParameters.
        /// </summary>
        private bool HasInput(string name) => Params.Input.Any(p => p.Name == name);

        private double[] BuildMask(
            Polyline polyline,
            Func<Point3d, double> evaluator,
            double wavelength,
            double phase,
            MaskGradientUtils.GradientWrapMode wrapMode,
            MaskGradientUtils.GradientCurve curveMode,
            Interval domain,
            bool invert)
        {
            // Worked example: wavelength 2 and phase 0.25 give invWavelength 0.5, so a vertex 3
            // units from the base maps to 3 × 0.5 + 0.25 = 1.75 before wrapping.
            int count = polyline.Count;
            double[] perVertex = new double[count];
            // The reciprocal replaces a per-vertex division. SolveInstance already ensures the
            // wavelength is at least 1e-6.
            double invWavelength = 1.0 / wavelength;
            for (int i = 0; i < count; i++)
            {
                var pt = polyline[i];
                double distance = evaluator(pt);
                double normalized = distance * invWavelength + phase;
                double wrapped = MaskGradientUtils.ApplyWrap(normalized, wrapMode);
                double eased = MaskGradientUtils.EvaluateCurve(wrapped, curveMode);
                double remapped = MaskGradientUtils.RemapDomain(eased, domain.Min, domain.Max);
                // Inversion comes after the domain remap, so with domain 0 to 0.5 the inverted
                // values lie in 0.5 to 1, outside the requested domain.
                perVertex[i] = invert ? 1.0 - remapped : remapped;
            }

            // In a closed polyline the last vertex repeats the first, so copying the first value
            // makes both sides of the seam carry exactly the same mask value.
            if (polyline.IsClosed && count > 1)
            {
                perVertex[count - 1] = perVertex[0];
            }

            // Per-vertex values are handed to ModulatorUtils together with the polyline to produce
            // the per-segment array that is output.
            return Toolpaths.Core.ModulatorUtils.VertexValuesToSegmentArray(perVertex, polyline);
        }

        /// <summary>
        /// Each mode returns a function from a point to a distance. The geometry is captured once,
        /// so the per-vertex loop only calls that function.
        /// </summary>
        private bool TryCreateEvaluator(
            int mode,
            IGH_Goo baseGeometry,
            out Func<Point3d, double> evaluator,
            out string error)
        {
            evaluator = null;
            error = null;

            switch (mode)
            {
                case 0: // Linear (plane/line)
                    // A plane is tried before a line, so input that converts to both takes the
                    // plane branch. The result is signed: with the origin at 0,0,0 and the normal
                    // along Z, the point 1,2,5 gives 5 and the point 1,2,-5 gives -5.
                    if (TryGetPlane(baseGeometry, out var plane))
                    {
                        var normal = plane.Normal;
                        if (!normal.Unitize())
                        {
                            error = "Plane normal is zero-length.";
                            return false;
                        }

                        var origin = plane.Origin;
                        evaluator = p => normal * (p - origin);
                        return true;
                    }

                    // Signed distance along the line direction, measured from its start point, so
                    // points before the start are negative; the line's length plays no role.
                    if (TryGetLine(baseGeometry, out var axis))
                    {
                        var dir = axis.Direction;
                        if (!dir.Unitize())
                        {
                            error = "Line direction is zero-length.";
                            return false;
                        }

                        var from = axis.From;
                        evaluator = p => dir * (p - from);
                        return true;
                    }

                    error = "Linear mode expects a Plane or Line.";
                    return false;

                case 1: // Spherical (point)
                    if (TryGetPoint(baseGeometry, out var center))
                    {
                        evaluator = p => p.DistanceTo(center);
                        return true;
                    }

                    error = "Spherical mode expects a Point.";
                    return false;

                case 2: // Cylindrical (line)
                    if (TryGetLine(baseGeometry, out var cylAxis))
                    {
                        var dir = cylAxis.Direction;
                        if (!dir.Unitize())
                        {
                            error = "Cylindrical axis direction is zero-length.";
                            return false;
                        }

                        var from = cylAxis.From;
                        // Distance to the infinite line through from along dir: with from at the
                        // origin and dir along X, the point 3,4,0 projects to 3,0,0 and gives 4.
                        evaluator = p =>
                        {
                            var v = p - from;
                            double along = v * dir;
                            var projected = from + dir * along;
                            return p.DistanceTo(projected);
                        };
                        return true;
                    }

                    error = "Cylindrical mode expects a Line.";
                    return false;

                case 3: // Pipe (curve)
                    if (TryGetCurve(baseGeometry, out var curve))
                    {
                        // Unsigned distance to the nearest point on the curve, found by a
                        // closest-point search for every sampled vertex.
                        evaluator = p =>
                        {
                            curve.ClosestPoint(p, out var param);
                            var cp = curve.PointAt(param);
                            return p.DistanceTo(cp);
                        };
                        return true;
                    }

                    error = "Pipe mode expects a Curve.";
                    return false;

                default:
                    error = "Unsupported gradient mode.";
                    return false;
            }
        }

        private bool TryGetPlane(IGH_Goo goo, out Plane plane)
        {
            plane = Plane.Unset;
            // GH_Conversion.Both permits primary and secondary conversions; on failure Plane.Unset
            // is left in the out value.
            return goo is not null && GH_Convert.ToPlane(goo, ref plane, GH_Conversion.Both);
        }

        private bool TryGetLine(IGH_Goo goo, out Line line)
        {
            line = Line.Unset;
            return goo is not null && GH_Convert.ToLine(goo, ref line, GH_Conversion.Both);
        }

        private bool TryGetPoint(IGH_Goo goo, out Point3d point)
        {
            point = Point3d.Unset;
            return goo is not null && GH_Convert.ToPoint3d(goo, ref point, GH_Conversion.Both);
        }

        private bool TryGetCurve(IGH_Goo goo, out Curve curve)
        {
            curve = null;
            if (goo is null)
                return false;

            if (GH_Convert.ToCurve(goo, ref curve, GH_Conversion.Both))
            {
                // The converted curve is duplicated so the evaluator closure holds its own copy.
                curve = curve?.DuplicateCurve();
                return curve is not null;
            }

            return false;
        }

        private bool TryResolvePolyline(
            IGH_Goo input,
            out Polyline polyline,
            out string description,
            out string errorMessage)
        {
            polyline = new Polyline();
            description = "Toolpath";
            errorMessage = null;

            // Only ToolpathGoo is accepted; raw curves or polylines are rejected here.
            if (input is Toolpaths.Core.Goo.ToolpathGoo goo)
            {
                return TryConvertToPolyline(goo.Value, out polyline, out description, out errorMessage);
            }

            errorMessage = "Input must be a Toolpath.";
            return false;
        }

        private bool TryConvertToPolyline(
            Toolpaths.Core.Goo.ToolpathData toolpath,
            out Polyline polyline,
            out string description,
            out string errorMessage)
        {
            polyline = new Polyline();
            // The display name comes from the metadata key "name" when present, falling back to
            // "Toolpath". It is used in every message about this toolpath.
            description = toolpath?.Metadata != null &&
                          toolpath.Metadata.TryGetValue("name", out var name)
                ? name?.ToString() ?? "Toolpath"
                : "Toolpath";
            errorMessage = null;

            // Only a PolylineCurve path counts as tessellated; any other geometry takes the error
            // below.
            if (toolpath?.PathGeometry is PolylineCurve polyCurve)
            {
                polyline = polyCurve.ToPolyline();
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

        protected override System.Drawing.Bitmap Icon =>
            Toolpaths.Properties.Resources.Core_GradientMask_icon;
        public override Guid ComponentGuid => new Guid("6aface1d-7501-4f1e-8aa0-3f7f21b8a8ea");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
