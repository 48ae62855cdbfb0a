/*
 * Builds one FdmLayerHeightField from one of four modes selected by the integer Mode input.
 * Explicit mode takes a list of layer heights and an optional distribution list. The two curve
 * modes sample a profile curve, and Brep Slope samples a brep, each bounded by the min and max
 * heights. An exception from a factory method becomes an error message and ends the solve, while
 * missing required input gives a warning.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Infill;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components;

public class FdmLayerHeightGenerator_Component : AutoValueListInput
{
    public FdmLayerHeightGenerator_Component()
        : base(
            "FDM Layer Height Generator",
            "LH Gen",
            "Generates a layer height field for adaptive or explicit slicing.",
            "Toolpaths",
            "Generators")
    {
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;
    /// <summary>
    /// AllParameters returns an empty array, so this component declares no extra switchable
    /// parameters of its own.
    /// </summary>
    protected override int FirstMutableInputParamIndex => 1;

    protected override IGH_Param[] AllParameters => Array.Empty<IGH_Param>();

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // The integers 0 to 3 match the value list below and are cast directly to
        // AdaptiveLayerHeightMode.
        pManager.AddIntegerParameter("Mode", "Mode", "0 = Explicit, 1 = Curve Slope, 2 = Curve Curvature, 3 = Brep Slope", GH_ParamAccess.item, 0);
        
        pManager.AddNumberParameter("Layer Heights", "LH", "List of layer heights (for Explicit mode).", GH_ParamAccess.list);
        pManager[1].Optional = true;
        
        pManager.AddNumberParameter("Distribution", "Dist", "Normalized positions 0..1 (for Explicit mode).", GH_ParamAccess.list);
        pManager[2].Optional = true;
        
        pManager.AddCurveParameter("Curve", "Crv", "Profile curve (for Adaptive modes).", GH_ParamAccess.item);
        pManager[3].Optional = true;

        pManager.AddBrepParameter("Brep", "Brep", "3D Geometry (for Brep Slope mode).", GH_ParamAccess.item);
        pManager[4].Optional = true;

        // Min and Max sit at indices 5 and 6 and are read only by the curve and brep modes.
        pManager.AddNumberParameter("Min Height", "MinH", "Minimum layer height (mm).", GH_ParamAccess.item, 0.1);
        pManager.AddNumberParameter("Max Height", "MaxH", "Maximum layer height (mm).", GH_ParamAccess.item, 0.4);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Field", "F", "Layer Height Field object.", GH_ParamAccess.item);
    }

    protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
    {
        return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
        {
            {
                "Mode",
                new List<GH_ValueListItem>
                {
                    new GH_ValueListItem("Explicit", "0"),
                    new GH_ValueListItem("Curve Slope", "1"),
                    new GH_ValueListItem("Curve Curvature", "2"),
                    new GH_ValueListItem("Brep Slope", "3")
                }
            }
        };
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        int modeInt = 0;
        if (!DA.GetData(0, ref modeInt)) return;

        // The cast has no range check. A value matching none of the four modes below leaves field
        // null, which is then written to the output with no message.
        AdaptiveLayerHeightMode mode = (AdaptiveLayerHeightMode)modeInt;
        FdmLayerHeightField? field = null;

        if (mode == AdaptiveLayerHeightMode.Explicit)
        {
            List<double> heights = new List<double>();
            // Explicit mode needs at least one height; an empty or unread list stops the solve
            // with a warning.
            if (!DA.GetDataList(1, heights) || heights.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Explicit mode requires Layer Heights.");
                return;
            }

            List<double> dist = new List<double>();
            // The result of reading the distribution is ignored, so an absent input passes an
            // empty list to FromPoints.
            DA.GetDataList(2, dist); // Optional

            // Any exception thrown while building the field is shown as an error and no output is
            // set.
            try
            {
                field = FdmLayerHeightField.FromPoints(heights, dist);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
        }
        else if (mode == AdaptiveLayerHeightMode.CurveSlope || mode == AdaptiveLayerHeightMode.CurveCurvature)
        {
            Curve curve = null;
            if (!DA.GetData(3, ref curve) || curve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Adaptive mode requires a valid Curve.");
                return;
            }

            double minH = 0.1;
            // If either height input cannot be read, the defaults 0.1 and 0.4 are kept, matching
            // the registered defaults.
            DA.GetData(5, ref minH);
            double maxH = 0.4;
            DA.GetData(6, ref maxH);

            try
            {
                // Both curve modes share this call; the mode value tells FromCurve which curve
                // property to use, with a fixed 100 samples.
                field = FdmLayerHeightField.FromCurve(curve, minH, maxH, mode, samples: 100);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
        }
        else if (mode == AdaptiveLayerHeightMode.BrepSlope)
        {
            Brep brep = null;
            if (!DA.GetData(4, ref brep) || brep == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Brep Slope mode requires a valid Brep.");
                return;
            }

            double minH = 0.1;
            DA.GetData(5, ref minH);
            double maxH = 0.4;
            DA.GetData(6, ref maxH);

            try
            {
                // Also uses a fixed count of 100 samples, matching the curve modes.
                field = FdmLayerHeightField.FromBrep(brep, minH, maxH, samples: 100);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                return;
            }
        }

        // Written as a generic item, so a null field reaches the output only when Mode matched no
        // branch.
        DA.SetData(0, field);
    }

    protected override System.Drawing.Bitmap Icon => Resources.FDM_GeneratorLayerheights_icon;
    public override Guid ComponentGuid => new Guid("B835143C-9F21-4B92-8E3E-123456789ABC");
}
