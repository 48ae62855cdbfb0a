/*
 * Turns a tessellated toolpath into one mask value per segment by sampling a distance field at
 * each polyline vertex. SolveInstance reads the four fixed inputs (toolpath or operation, mode,
 * base geometry, wavelength). It also reads the optional Phase, Wrap, Ramp Mode and Domain inputs
 * when they are present, and clamps index inputs into range. TryResolvePolyline extracts a single
 * PolylineCurve, and TryCreateEvaluator builds a point-to-scalar function from the base geometry
 * for the chosen mode. BuildMask then sends each vertex value through scaling, wrapping, the ramp
 * curve and the domain remap, and ModulatorUtils turns the vertex values into segment values. The
 * optional parameters are built once per instance and handed to the base class through
 * AllParameters, and SolveInstance checks by name whether each one is currently an input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Masks;

namespace Toolpaths.Components
{
    /// <summary>
    /// Grasshopper component that samples a tessellated toolpath along a user-selected gradient
    /// mode (linear, spherical, cylindrical, or pipe) to produce a 0..1 mask per segment.
    /// </summary>
    public class GradientMask_Component : AutoValueListInput
    {
        /// <summary>
        /// Default of the Wavelength input registered in RegisterInputParams; SolveInstance uses
        /// the same value 1.0 as its local fallback before reading the input.
        /// </summary>
        private const double DefaultWavelength = 1.0;

        /// <summary>
        /// The array order is relied on by position in the constructor (0 Phase, 1 Wrap, 2 Ramp
        /// Mode, 3 Domain) and by name in SolveInstance, so reordering or renaming entries must be
        /// mirrored in both places.
        /// </summary>
        private readonly IGH_Param[] _optionalParameters = CreateOptionalParameters();

        /// <summary>
        /// Initializes a new instance of the <see cref="GradientMask_Component"/> class.
        /// </summary>
        public GradientMask_Component()
            : base("Mask: Gradient", "MaskGradient", "Samples a parametric gradient (linear/spherical/cylindrical/pipe) and outputs a per-segment mask.", "Toolpaths", "Masks")
        {
            // Each type-checked cast leaves a slot unconfigured rather than throwing if the
            // factory order no longer matches these indices.
            if (_optionalParameters[0] is Param_Number phaseParam)
            {
                phaseParam.SetPersistentData(0.0);
            }

            if (_optionalParameters[1] is Param_Integer wrapParam)
            {
                wrapParam.AddNamedValue("Repeat", (int)MaskGradientUtils.GradientWrapMode.Repeat);
                wrapParam.AddNamedValue("Mirror", (int)MaskGradientUtils.GradientWrapMode.Mirror);
                wrapParam.AddNamedValue("Clamp", (int)MaskGradientUtils.GradientWrapMode.Clamp);
                // Mirror is the persistent default here and also the value SolveInstance assumes
                // when the Wrap input is not present, so both paths agree.
                wrapParam.SetPersistentData((int)MaskGradientUtils.GradientWrapMode.Mirror);
            }

            if (_optionalParameters[2] is Param_Integer rampParam)
            {
                rampParam.AddNamedValue("Linear", (int)MaskGradientUtils.GradientCurve.Linear);
                rampParam.AddNamedValue("Smooth", (int)MaskGradientUtils.GradientCurve.Smooth);
                rampParam.AddNamedValue("Exponential", (int)MaskGradientUtils.GradientCurve.Exponential);
                rampParam.AddNamedValue("Logarithmic", (int)MaskGradientUtils.GradientCurve.Logarithmic);
                // Linear matches the fallback SolveInstance uses when no Ramp Mode input exists.
                rampParam.SetPersistentData((int)MaskGradientUtils.GradientCurve.Linear);
            }

            if (_optionalParameters[3] is Param_Interval domainParam)
            {
                // The 0 to 1 default matches the Interval SolveInstance builds when Domain is
                // absent or rejected as not increasing.
                domainParam.SetPersistentData(new Interval(0.0, 1.0));
            }
        }

        /// <summary>
        /// Builds fresh parameter objects on every call, so each component instance gets its own
        /// set. The Name strings here are the keys that HasInput and DA.GetData look up in
        /// SolveInstance.
        /// </summary>
        private static IGH_Param[] CreateOptionalParameters()
        {
            return new IGH_Param[]
            {
                new Param_Number
                {
                    Name = "Phase",
                    NickName = "Phase",
                    Description = "Phase shift applied before wrapping (fraction of wavelength).",
                    Optional = true,
                    Access = GH_ParamAccess.item
                },
                new Param_Integer
                {
                    Name = "Wrap",
                    NickName = "Wrap",
                    Description = "Wrapping mode (0=Repeat, 1=Mirror, 2=Clamp).",
                    Optional = true,
                    Access = GH_ParamAccess.item
                },
                new Param_Integer
                {
                    Name = "Ramp Mode",
                    NickName = "Ramp",
                    Description = "Ramp curve (0=Linear, 1=Smooth, 2=Exponential, 3=Logarithmic).",
                    Optional = true,
                    Access = GH_ParamAccess.item
                },
                new Param_Interval
                {
                    Name = "Domain",
                    NickName = "Domain",
                    Description = "Remap of the final 0..1 value.",
                    Optional = true,
                    Access = GH_ParamAccess.item
                }
            };
        }

        /// <inheritdoc />
        protected override IGH_Param[] AllParameters => _optionalParameters;

        /// <inheritdoc />
        protected override int FirstMutableInputParamIndex => 4;

        /// <inheritdoc />
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Generic access lets both ToolpathGoo and OperationGoo through; the actual type is
            // sorted out later in TryResolvePolyline.
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or single-toolpath Operation to sample.", GH_ParamAccess.item);

            // The integer values 0 to 3 named below must match the case labels in
            // TryCreateEvaluator.
            var modeParam = new Param_Integer
            {
                Name = "Mode",
                NickName = "Mode",
                Description = "Gradient mode (0=Linear, 1=Spherical, 2=Cylindrical, 3=Pipe).",
                Optional = false,
                Access = GH_ParamAccess.item
            };
            modeParam.AddNamedValue("Linear", 0);
            modeParam.AddNamedValue("Spherical", 1);
            modeParam.AddNamedValue("Cylindrical", 2);
            modeParam.AddNamedValue("Pipe", 3);
            modeParam.SetPersistentData(0);

            pManager.AddParameter(modeParam);
            // Left generic because the expected geometry depends on Mode: plane or line, point,
            // line, or curve. It is converted per mode with GH_Convert.
            pManager.AddGenericParameter("Base", "Base", "Reference geometry that defines the gradient.", GH_ParamAccess.item);
            // Index 3; the optional parameters exposed by the base class start after this, as
            // FirstMutableInputParamIndex states.
            pManager.AddNumberParameter("Wavelength", "λ", "Distance between repeating gradient levels.", GH_ParamAccess.item, DefaultWavelength);
        }

        /// <inheritdoc />
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // List access because BuildMask returns one value per polyline segment, not per
            // vertex.
            pManager.AddNumberParameter("Mask", "Mask", "Per-segment mask values.", GH_ParamAccess.list);
        }

        /// <inheritdoc />
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            // Supplies no value-list entries for this component.
            return new Dictionary<string, List<GH_ValueListItem>>();
        }

        /// <inheritdoc />
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo input = null;
            // With no toolpath input the solve ends silently, leaving the output unset and raising
            // no message.
            if (!DA.GetData(0, ref input))
            {
                return;
            }

            int mode = 0;
            DA.GetData(1, ref mode);
            // Clamps out-of-range modes to the nearest valid one, e.g. 7 becomes 3 (Pipe) and -2
            // becomes 0 (Linear). TryCreateEvaluator therefore only ever receives 0 to 3.
            mode = Math.Max(0, Math.Min(3, mode));

            IGH_Goo baseGeometry = null;
            if (!DA.GetData(2, ref baseGeometry))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Base geometry is required.");
                return;
            }

            double wavelength = 1.0;
            DA.GetData(3, ref wavelength);
            // Zero, negative and tiny values are all replaced, so BuildMask's 1/wavelength stays
            // finite; e.g. an input of -2 yields 0.001 and a warning.
            if (wavelength < 1e-6)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Wavelength must be greater than zero. Using 0.001.");
                wavelength = 0.001;
            }

            double phase = 0.0;
            // Optional inputs are read by name only when the user has added them; otherwise the
            // hard-coded defaults above are kept.
            if (HasInput("Phase"))
            {
                DA.GetData("Phase", ref phase);
            }

            MaskGradientUtils.GradientWrapMode wrapMode = MaskGradientUtils.GradientWrapMode.Mirror;
            if (HasInput("Wrap"))
            {
                int wrapIndex = (int)MaskGradientUtils.GradientWrapMode.Mirror;
                DA.GetData("Wrap", ref wrapIndex);
                // Clamped to 0..2, so an index of 5 is treated as 2.
                wrapMode = (MaskGradientUtils.GradientWrapMode)Math.Max(0, Math.Min(2, wrapIndex));
            }

            MaskGradientUtils.GradientCurve curveMode = MaskGradientUtils.GradientCurve.Linear;
            if (HasInput("Ramp Mode"))
            {
                int curveIndex = (int)MaskGradientUtils.GradientCurve.Linear;
                DA.GetData("Ramp Mode", ref curveIndex);
                // Clamped to 0..3 before the cast, so any integer maps onto one of the four named
                // ramp curves.
                curveMode = (MaskGradientUtils.GradientCurve)Math.Max(0, Math.Min(3, curveIndex));
            }

            var domain = new Interval(0.0, 1.0);
            if (HasInput("Domain"))
            {
                DA.GetData("Domain", ref domain);
                // IsIncreasing requires the start to be strictly below the end, so reversed (1→0)
                // and zero-length (0.5→0.5) domains both fall back to 0→1.
                if (!domain.IsIncreasing)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Domain must be increasing. Reverting to 0→1.");
                    domain = new Interval(0.0, 1.0);
                }
            }

            // The toolpath is resolved only after all parameters are read, so parameter warnings
            // are still reported when the input is rejected here.
            if (!TryResolvePolyline(input, out var polyline, out var description, out var errorMessage))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, errorMessage ?? "Input must be a tessellated Toolpath or single-toolpath Operation.");
                return;
            }

            // A degenerate polyline still produces an empty list and a warning rather than an
            // error, so downstream components receive valid empty data.
            if (polyline.Count <= 1 || polyline.SegmentCount <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Toolpath \"{description}\" has no segments; emitting an empty mask.");
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            // When the base geometry does not suit the mode, the output is explicitly set to an
            // empty list along with the error.
            if (!TryCreateEvaluator(mode, baseGeometry, out var evaluator, out var evaluatorError))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, evaluatorError);
                DA.SetDataList(0, Array.Empty<double>());
                return;
            }

            var mask = BuildMask(polyline, evaluator, wavelength, phase, wrapMode, curveMode, domain);
            DA.SetDataList(0, mask ?? Array.Empty<double>());
        }

        private bool HasInput(string name)
        {
            return Params.Input.Any(p => p.Name == name);
        }

        /// <summary>
        /// Evaluates every vertex, not every segment. For example, with a plane at the origin with
        /// normal Z, a vertex at z=2.5, wavelength 2 and phase 0.25: raw=2.5,
        /// scaled=2.5*0.5+0.25=1.5. That value then goes to ApplyWrap, EvaluateCurve and
        /// RemapDomain in that order.
        /// </summary>
        private double[] BuildMask(Polyline polyline,
                                   Func<Point3d, double> evaluator,
                                   double wavelength,
                                   double phase,
                                   MaskGradientUtils.GradientWrapMode wrapMode,
                                   MaskGradientUtils.GradientCurve curveMode,
                                   Interval domain)
        {
            int vertexCount = polyline.Count;
            var perVertexValues = new double[vertexCount];

            // SolveInstance guarantees wavelength ≥ 1e-6, so the reciprocal is finite; it is
            // computed once outside the loop.
            double inverseWavelength = 1.0 / wavelength;

            for (int i = 0; i < vertexCount; i++)
            {
                double raw = evaluator(polyline[i]);
                // Phase is added after dividing by the wavelength, so it is measured in
                // wavelengths: 0.5 shifts the pattern by half a period whatever the wavelength.
                double scaled = raw * inverseWavelength + phase;
                double wrapped = MaskGradientUtils.ApplyWrap(scaled, wrapMode);
                double processed = MaskGradientUtils.EvaluateCurve(wrapped, curveMode);
                perVertexValues[i] = MaskGradientUtils.RemapDomain(processed, domain.Min, domain.Max);
            }

            // For closed polyline, ensure last vertex matches first to keep consistent mask sampling.
            if (polyline.IsClosed && vertexCount > 1)
            {
                // Forces the closing vertex to carry exactly the start vertex's value, so the
                // first and last segments meet at the same mask level.
                perVertexValues[vertexCount - 1] = perVertexValues[0];
            }

            // The segment layout and how each segment's value is derived from its vertices are
            // decided by ModulatorUtils.
            return ModulatorUtils.VertexValuesToSegmentArray(perVertexValues, polyline);
        }

        /// <summary>
        /// Returns closures that capture only unitized vectors, points or a duplicated curve. Each
        /// call is therefore independent of the input goo after this method returns.
        /// </summary>
        private bool TryCreateEvaluator(int mode, IGH_Goo baseGeometry, out Func<Point3d, double> evaluator, out string error)
        {
            evaluator = null;
            error = null;

            switch (mode)
            {
                case 0:
                    // Plane conversion is tried before line conversion, so geometry convertible to
                    // both is treated as a plane.
                    if (TryGetPlane(baseGeometry, out var plane))
                    {
                        var normal = plane.Normal;
                        if (!normal.Unitize())
                        {
                            error = "Plane normal is zero-length.";
                            return false;
                        }

                        var origin = plane.Origin;
                        // Signed distance along the unit normal: with origin (0,0,0), normal
                        // (0,0,2) unitized to (0,0,1) and point (3,4,5), the result is 5. Points
                        // behind the plane give negative values.
                        evaluator = p => normal * (p - origin);
                        return true;
                    }

                    if (TryGetLine(baseGeometry, out var line))
                    {
                        var dir = line.Direction;
                        if (!dir.Unitize())
                        {
                            error = "Line direction is zero-length.";
                            return false;
                        }

                        var origin = line.From;
                        // Signed projection onto the line's direction measured from its start: a
                        // line (1,0,0)→(5,0,0) and point (3,7,0) give 2. The line's length only
                        // sets the direction.
                        evaluator = p => dir * (p - origin);
                        return true;
                    }

                    error = "Linear mode expects a Plane or Line.";
                    return false;

                case 1:
                    if (TryGetPoint(baseGeometry, out var center))
                    {
                        // Plain Euclidean distance, so values are never negative and grow radially
                        // from the point.
                        evaluator = p => p.DistanceTo(center);
                        return true;
                    }

                    error = "Spherical mode expects a Point.";
                    return false;

                case 2:
                    if (TryGetLine(baseGeometry, out var axisLine))
                    {
                        var axisDir = axisLine.Direction;
                        if (!axisDir.Unitize())
                        {
                            error = "Cylindrical axis direction is zero-length.";
                            return false;
                        }

                        var axisOrigin = axisLine.From;
                        // Perpendicular distance to the infinite axis, not clamped to the segment
                        // ends: an axis from the origin along Z and point (3,4,10) give t=10,
                        // projection (0,0,10), distance 5.
                        evaluator = p =>
                        {
                            double t = (p - axisOrigin) * axisDir;
                            var projection = axisOrigin + axisDir * t;
                            return p.DistanceTo(projection);
                        };
                        return true;
                    }

                    error = "Cylindrical mode expects a Line.";
                    return false;

                case 3:
                    if (TryGetCurve(baseGeometry, out var curve))
                    {
                        evaluator = p =>
                        {
                            // Distance to the nearest point on the curve itself. Unlike the
                            // cylindrical mode, this respects the curve's ends and bends.
                            curve.ClosestPoint(p, out double t);
                            var projection = curve.PointAt(t);
                            return p.DistanceTo(projection);
                        };
                        return true;
                    }

                    error = "Pipe mode expects a Curve.";
                    return false;
            }

            error = "Unsupported gradient mode.";
            return false;
        }

        private bool TryGetPlane(IGH_Goo goo, out Plane plane)
        {
            // Each TryGet helper returns false for null goo and leaves the out value at Unset when
            // conversion fails; GH_Conversion.Both allows primary and secondary conversions.
            plane = Plane.Unset;
            return goo != null && GH_Convert.ToPlane(goo, ref plane, GH_Conversion.Both);
        }

        private bool TryGetLine(IGH_Goo goo, out Line line)
        {
            line = Line.Unset;
            return goo != null && GH_Convert.ToLine(goo, ref line, GH_Conversion.Both);
        }

        private bool TryGetPoint(IGH_Goo goo, out Point3d point)
        {
            point = Point3d.Unset;
            return goo != null && GH_Convert.ToPoint3d(goo, ref point, GH_Conversion.Both);
        }

        private bool TryGetCurve(IGH_Goo goo, out Curve curve)
        {
            curve = null;
            if (goo == null)
            {
                return false;
            }

            if (GH_Convert.ToCurve(goo, ref curve, GH_Conversion.Both))
            {
                // The evaluator captures this duplicate rather than the curve instance obtained
                // from the input goo.
                curve = curve?.DuplicateCurve();
                return curve != null;
            }

            return false;
        }

        /// <summary>
        /// Accepts a ToolpathGoo directly, or an OperationGoo holding exactly one toolpath. The
        /// description defaults to "Toolpath" and is used in messages by SolveInstance.
        /// </summary>
        private bool TryResolvePolyline(IGH_Goo input, out Polyline polyline, out string description, out string errorMessage)
        {
            polyline = new Polyline();
            description = "Toolpath";
            errorMessage = null;

            switch (input)
            {
                case ToolpathGoo toolpathGoo:
                    return TryConvertToPolyline(toolpathGoo.Value, out polyline, out description, out errorMessage);

                case OperationGoo operationGoo:
                    var operationData = operationGoo.Value;
                    // A null operation, a null toolpath list and an empty list are all reported
                    // the same way.
                    if (operationData?.Toolpaths == null || operationData.Toolpaths.Count == 0)
                    {
                        errorMessage = "Operation contains no toolpaths.";
                        return false;
                    }

                    // Multiple toolpaths are rejected rather than merged, and the description is
                    // switched to "Operation" for the message.
                    if (operationData.Toolpaths.Count > 1)
                    {
                        description = "Operation";
                        errorMessage = "Operation inputs with multiple toolpaths are not supported. Supply an individual Toolpath.";
                        return false;
                    }

                    // The first toolpath's value may be null; TryConvertToPolyline then reports it
                    // as not tessellated.
                    var singleToolpath = operationData.Toolpaths[0].Value;
                    return TryConvertToPolyline(singleToolpath, out polyline, out description, out errorMessage);

                default:
                    errorMessage = "Input must be a Toolpath or an Operation.";
                    return false;
            }
        }

        private bool TryConvertToPolyline(ToolpathData toolpath, out Polyline polyline, out string description, out string errorMessage)
        {
            polyline = new Polyline();

            // Uses the metadata "name" entry for messages when present and non-null, otherwise the
            // generic label.
            var name = toolpath?.Metadata != null &&
                       toolpath.Metadata.TryGetValue("name", out var value) &&
                       value != null
                ? value.ToString()
                : "Toolpath";

            description = name ?? "Toolpath";
            errorMessage = null;

            // Only a PolylineCurve counts as tessellated; any other curve type, or a null toolpath
            // or geometry, ends in the "not tessellated" error below.
            if (toolpath?.PathGeometry is PolylineCurve polylineCurve)
            {
                polyline = polylineCurve.ToPolyline();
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

        /// <inheritdoc />
        protected override System.Drawing.Bitmap Icon => null;

        /// <inheritdoc />
        public override Guid ComponentGuid => new Guid("6aface1d-7501-4f1e-8aa0-3f7f21b8a8ea");

        /// <inheritdoc />
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
