/*
 * Builds a single FDM vase options object for Grasshopper from up to fifteen optional inputs and
 * outputs it wrapped in a goo. Each input is located by name at solve time, so an input that is
 * absent or unconnected leaves its local default in place. Integer mode inputs are mapped to enum
 * values, and numeric inputs are clamped to valid minimums before being copied into the options.
 * The value lists supply the integer codes that this mapping expects for the two mode inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Slicing;
using Toolpaths.Fdm.Goo;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components;

public class FdmVaseOptions_Component : AutoValueListInput
{
    /// <summary>
    /// Shared by every instance of the component. The Name strings here must match, ignoring case,
    /// the names passed to GetOptionalData and the keys in GetValueListItems, or those inputs are
    /// never read.
    /// </summary>
    private static readonly IGH_Param[] _allParameters =
    [
        new Param_Integer { Name = "Sampling Mode", NickName = "Mode", Description = "0=Angle, 1=Length.", Optional = true },
        new Param_Number { Name = "Sampling Distance", NickName = "Len", Description = "Target spacing used only when Sampling Mode is Length.", Optional = true },
        new Param_Integer { Name = "Divisions", NickName = "Div", Description = "Angular divisions per turn. Used in Sampling Mode = Angle.", Optional = true },
        new Param_Integer { Name = "Pitch Mode", NickName = "Pitch", Description = "0=Constant Per Layer, 1=Angle Based, 2=Global Constant.", Optional = true },
        new Param_Integer { Name = "Stagger Cycle", NickName = "Stag", Description = "Stagger cycle for angle sampling.", Optional = true },
        new Param_GenericObject { Name = "Axis", NickName = "Axis", Description = "Optional point or line for the vase axis.", Optional = true },
        new Param_Boolean { Name = "Infer Tilt", NickName = "Tilt", Description = "Infer a tilted center axis from the sliced body when an axis or centerline is present.", Optional = true },
        new Param_Point { Name = "Start Point", NickName = "SP", Description = "Optional seam start point.", Optional = true },
        new Param_Number { Name = "Base Thickness", NickName = "Base", Description = "Bottom planar section thicknesses.", Access = GH_ParamAccess.list, Optional = true },
        new Param_Number { Name = "Top Thickness", NickName = "Top", Description = "Top planar section thicknesses.", Access = GH_ParamAccess.list, Optional = true },
        new Param_Number { Name = "Fade Start Height", NickName = "FadeH", Description = "Optional physical fade-in start height. Leave unset to use Base Thickness modulo Layer Height.", Optional = true },
        new Param_Number { Name = "Minimum Extrusion Height", NickName = "MinH", Description = "Minimum physical extrusion height used to clamp computed vase flow. Does not trim the path.", Optional = true },
        new Param_Number { Name = "Trim Below Height", NickName = "TrimH", Description = "Optional path cleanup height. Start/end segments with computed extrusion height below this value are trimmed. 0 disables trimming.", Optional = true },
        new Param_Boolean { Name = "Fade Start", NickName = "FadeIn", Description = "Fade flow in over the first turn.", Optional = true },
        new Param_Boolean { Name = "Smooth End", NickName = "SmoothEnd", Description = "Append one horizontal top turn and fade flow out over that added turn.", Optional = true }
    ];

    public FdmVaseOptions_Component()
        : base("FDM Vase Options", "Vase Options", "Advanced options for FDM vase toolpath generation.", "Toolpaths", "Generators")
    {
    }

    protected override IGH_Param[] AllParameters => _allParameters;
    /// <summary>
    /// Returns 0, so the index counts from the very first entry of the parameter array.
    /// </summary>
    protected override int FirstMutableInputParamIndex => 0;

    protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
    {
        // Keys are parameter names, and item values are the integer codes SolveInstance maps to
        // enums, for example "2" under Pitch Mode becomes GlobalConstant.
        return new Dictionary<string, List<GH_ValueListItem>>
        {
            ["Sampling Mode"] = new() { new GH_ValueListItem("Angle", "0"), new GH_ValueListItem("Length", "1") },
            ["Pitch Mode"] = new() { new GH_ValueListItem("Constant Per Layer", "0"), new GH_ValueListItem("Angle Based", "1"), new GH_ValueListItem("Global Constant", "2") }
        };
    }

    /// <summary>
    /// Registers no inputs here; SolveInstance looks each one up by name, so it copes with any of
    /// them being missing.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Options", "Opt", "FDM vase options.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Defaults that are kept whenever an input is missing or carries no data; sampling
        // therefore starts in Length mode (code 1) with a 1.0 spacing.
        int samplingModeIndex = 1;
        double samplingDistance = 1.0;
        int divisions = 24;
        int pitchModeIndex = 0;
        int staggerCycle = 1;
        IGH_Goo? axisGoo = null;
        bool inferAxis = false;
        Point3d startPoint = Point3d.Unset;
        List<double> baseThicknesses = new();
        List<double> topThicknesses = new();
        double fadeStartHeight = 0.0;
        double minimumExtrusionHeight = 0.0;
        double trimBelowHeight = 0.0;
        bool fadeStart = true;
        bool smoothEnd = false;

        GetOptionalData(DA, "Sampling Mode", ref samplingModeIndex);
        GetOptionalData(DA, "Sampling Distance", ref samplingDistance);
        GetOptionalData(DA, "Divisions", ref divisions);
        GetOptionalData(DA, "Pitch Mode", ref pitchModeIndex);
        GetOptionalData(DA, "Stagger Cycle", ref staggerCycle);
        GetOptionalData(DA, "Axis", ref axisGoo);
        GetOptionalData(DA, "Infer Tilt", ref inferAxis);
        // A start point counts only when it was read and is valid, so an unset point ends up as
        // null in the options.
        bool hasStartPoint = GetOptionalData(DA, "Start Point", ref startPoint) && startPoint.IsValid;
        GetOptionalDataList(DA, "Base Thickness", baseThicknesses);
        GetOptionalDataList(DA, "Top Thickness", topThicknesses);
        // Presence is tracked separately so that an unset fade height becomes null, while an
        // explicit 0 stays 0.
        bool hasFadeStartHeight = GetOptionalData(DA, "Fade Start Height", ref fadeStartHeight);
        GetOptionalData(DA, "Minimum Extrusion Height", ref minimumExtrusionHeight);
        GetOptionalData(DA, "Trim Below Height", ref trimBelowHeight);
        GetOptionalData(DA, "Fade Start", ref fadeStart);
        GetOptionalData(DA, "Smooth End", ref smoothEnd);

        // Any sampling code other than 1 selects Angle, and any pitch code other than 1 or 2
        // selects ConstantPerLayer, so a 5 falls back silently. Clamps: a distance of -2 becomes
        // 0, 2 divisions become 3, and a stagger cycle of 0 becomes 1. The thickness lists are
        // passed through without checks.
        var options = new FdmVaseOptions
        {
            SamplingMode = samplingModeIndex == 1 ? FdmVaseSamplingMode.LengthGlobal : FdmVaseSamplingMode.Angle,
            SamplingDistance = Math.Max(0.0, samplingDistance),
            Divisions = Math.Max(3, divisions),
            PitchMode = pitchModeIndex switch
            {
                1 => FdmVasePitchMode.AngleBased,
                2 => FdmVasePitchMode.GlobalConstant,
                _ => FdmVasePitchMode.ConstantPerLayer
            },
            StaggerCycle = Math.Max(1, staggerCycle),
            Axis = axisGoo,
            InferAxis = inferAxis,
            StartPoint = hasStartPoint ? startPoint : null,
            BaseThicknesses = baseThicknesses,
            TopThicknesses = topThicknesses,
            FadeStartHeight = hasFadeStartHeight ? Math.Max(0.0, fadeStartHeight) : null,
            MinimumExtrusionHeight = Math.Max(0.0, minimumExtrusionHeight),
            TrimBelowHeight = Math.Max(0.0, trimBelowHeight),
            FadeStart = fadeStart,
            SmoothEnd = smoothEnd
        };

        // The options goo goes to output 0, the only output registered.
        DA.SetData(0, new FdmVaseOptionsGoo(options));
    }

    /// <summary>
    /// Linear, case-insensitive search over the current inputs. It returns the first match, or -1
    /// when no input has that name.
    /// </summary>
    private int FindInputIndex(string name)
    {
        for (int i = 0; i < Params.Input.Count; i++)
        {
            if (string.Equals(Params.Input[i].Name, name, StringComparison.InvariantCultureIgnoreCase))
                return i;
        }

        return -1;
    }

    private bool GetOptionalData<T>(IGH_DataAccess DA, string name, ref T value)
    {
        int index = FindInputIndex(name);
        // The && short-circuits, so GetData is skipped for a missing input; a false result leaves
        // value at its caller-supplied default.
        return index >= 0 && DA.GetData(index, ref value);
    }

    private void GetOptionalDataList<T>(IGH_DataAccess DA, string name, List<T> values)
    {
        int index = FindInputIndex(name);
        // When the input is missing, the caller's list is left untouched, which is empty in
        // SolveInstance.
        if (index >= 0)
            DA.GetDataList(index, values);
    }

    protected override Bitmap Icon => Resources.FDM_VaseModeOptions_icon;
    /// <summary>
    /// Grasshopper identifies this component type by the GUID, so it must stay constant for saved
    /// definitions to load it.
    /// </summary>
    public override Guid ComponentGuid => new("1ff839f4-cd33-4b54-b8d8-d1b1a870b13d");
    public override GH_Exposure Exposure => GH_Exposure.tertiary;
}
