/*
 * Fills planar closed region curves with infill toolpaths, one region per input branch. For each
 * branch it picks a direction, a line width and an optional start point, matching the branch path
 * or falling back to the first branch. It maps the curves from the plane of the first curve onto
 * world XY and runs FdmInfillGenerator.Generate there. It then maps the resulting paths back onto
 * that plane and stores them under the same path. Region and Direction are fixed at input indices
 * 0 and 1, while the four optional inputs are looked up by name, and AddedToDocument makes sure
 * all four are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Infill;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components;

public class FdmInfillGenerator_Component : AutoValueListInput
{
    /// <summary>
    /// Used both as the persistent value of the W input and as the fallback width when a branch
    /// finds no width in the tree.
    /// </summary>
    private const double DefaultLineWidth = 1.0;
    private const double DefaultMinLength = 0.0;

    static FdmInfillGenerator_Component()
    {
        // Runs once per type, so every instance's AllParameters returns this same array of four
        // optional parameters.
        var param_r1 = new Param_Number { Name = "Line Width", NickName = "W", Description = "Spacing between infill stripes (mm).", Optional = true, Access = GH_ParamAccess.tree }; 
        param_r1.SetPersistentData(DefaultLineWidth); 
        var param_r2 = new Param_Number { Name = "Min Length", NickName = "Min", Description = "Minimum segment length to keep (mm).", Optional = true, Access = GH_ParamAccess.item }; 
        param_r2.SetPersistentData(DefaultMinLength);
        var mode = new Param_Integer { Name = "Infill Type", NickName = "Mode", Description = "Select the infill pattern variant.", Optional = true, Access = GH_ParamAccess.item };
        mode.SetPersistentData((int)FdmInfillMode.Monotonic);
        // Has no persistent data, so with nothing connected the start point stays Unset and the
        // generator receives null.
        var anchor = new Param_Point { Name = "Start Point", NickName = "SP", Description = "Optional start point to align the infill pattern.", Optional = true, Access = GH_ParamAccess.tree };

        _allParameters = new IGH_Param[]
        {
            param_r1,
            param_r2,
            mode,
            anchor
        };
    }

    private static readonly IGH_Param[] _allParameters;
    protected override IGH_Param[] AllParameters => _allParameters;
    /// <summary>
    /// Line Width is the first switchable input; SolveInstance reads the optional inputs by name.
    /// </summary>
    protected override int FirstMutableInputParamIndex => 2;

    public FdmInfillGenerator_Component()
        : base(
            "FDM Infill Generator",
            "FDM Infill",
            "Generates monotonic infill paths using the reference script logic.",
            "Toolpaths",
            "Generators")
    {
    }

    protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
    {
        // The key matches the Name of the Infill Type parameter, compared case-insensitively.
        return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "Infill Type", FdmInfillModeValues.CreateValueListItems() }
        };
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddCurveParameter("Region", "R", "Closed region curves to fill. Use a separate branch for each region and its holes.", GH_ParamAccess.tree);
        pManager.AddVectorParameter("Direction", "Dir", "Primary infill direction.", GH_ParamAccess.tree);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddCurveParameter("Paths", "P", "Generated infill toolpaths.", GH_ParamAccess.tree);
    }

    public override void AddedToDocument(GH_Document document)
    {
        base.AddedToDocument(document);
        // Defers the four EnsureParameter calls, which change Params.Input, to InvokeOnUiThread
        // rather than running them inline.
        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            EnsureParameter("Line Width");
            EnsureParameter("Min Length");
            EnsureParameter("Infill Type");
            EnsureParameter("Start Point");
        }));
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        // Returning here leaves the output unset when either fixed input cannot be read.
        if (!DA.GetDataTree(0, out GH_Structure<GH_Curve> regionTree))
        {
            return;
        }

        if (!DA.GetDataTree(1, out GH_Structure<GH_Vector> dirTree))
        {
            return;
        }
        GH_Structure<GH_Number> lineTree = new GH_Structure<GH_Number>();
        // Read by name because Line Width may sit at different indices; GetLineWidth resolves a
        // value for each branch.
        DA.GetDataTree("Line Width", out lineTree);
        double minLength = 0.0;

        IGH_Goo gooMin = null;
        if (TryGetOptionalInput("Min Length", DA, ref gooMin) && gooMin != null)
        {
            if (gooMin is GH_Number gn)
            {
                minLength = gn.Value;
            }
        }
        // A negative minimum such as -2 is clamped to 0.
        minLength = Math.Max(0.0, minLength);

        int modeSelection = (int)FdmInfillMode.Monotonic;
        IGH_Goo gooMode = null;
        if (TryGetOptionalInput("Infill Type", DA, ref gooMode) && gooMode != null)
        {
            // Data that is not a GH_Integer is ignored and the Monotonic default stays.
            if (gooMode is GH_Integer gi) modeSelection = gi.Value;
        }
        // An integer that no FdmInfillMode member defines falls back to Monotonic instead of being
        // passed on.
        FdmInfillMode infillMode =
            Enum.IsDefined(typeof(FdmInfillMode), modeSelection)
                ? (FdmInfillMode)modeSelection
                : FdmInfillMode.Monotonic;

        // Read Optional Start Point
        GH_Structure<GH_Point> anchorTree = new GH_Structure<GH_Point>();
        DA.GetDataTree("Start Point", out anchorTree);

        // Uses the active Rhino document's absolute tolerance, or 0.001 when there is no active
        // document.
        double tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;

        GH_Structure<GH_Curve> resultsTree = new GH_Structure<GH_Curve>();
        bool encounteredErrors = false;

        // Each branch is solved on its own, and its output keeps the same path as its region
        // branch.
        foreach (var path in regionTree.Paths)
        {
            var regionBranch = regionTree.get_Branch(path);
            if (regionBranch == null || regionBranch.Count == 0)
            {
                continue;
            }

            Vector3d dir = GetVector(dirTree, path, Vector3d.Unset);
            double lineWidth = GetLineWidth(lineTree, path, DefaultLineWidth);

            List<Curve> regionCurves = new List<Curve>();
            foreach (var goo in regionBranch)
            {
                if (goo != null)
                {
                    regionCurves.Add(goo.Value);
                }
            }

            if (regionCurves.Count == 0) continue;

            // Transform to XY
            Curve firstCrv = regionCurves[0];
            if (firstCrv == null) continue;

            // Only the first curve's plane is checked; the remaining curves of the branch, such as
            // holes, are moved with the same transform. This skip does not set encounteredErrors.
            if (!firstCrv.TryGetPlane(out Plane plane))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Skipping branch {path} because its first curve is not planar.");
                continue;
            }

            // The pair of transforms maps the region plane to XY and back, so the generator always
            // works in world XY.
            Transform worldToXY = Transform.PlaneToPlane(plane, Plane.WorldXY);
            
            // To restore to world, we need XY to World
            Transform xyToWorld = Transform.PlaneToPlane(Plane.WorldXY, plane);

            // Duplicates the curves so the transform does not change the input geometry.
            List<Curve> transformedRegion = regionCurves.Select(c => {
                Curve crv = c.DuplicateCurve();
                crv.Transform(worldToXY);
                return crv;
            }).ToList();

            Vector3d transformedDir = dir;
            transformedDir.Transform(worldToXY);

            // A branch is skipped when the transformed direction has near-zero length. It is
            // flagged as an error, which suppresses the final no-output warning.
            if (transformedDir.IsTiny())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Skipping branch {path} as direction vector is perpendicular to the region plane.");
                encounteredErrors = true;
                continue;
            }

            // Only a valid point is mapped into XY; otherwise null is passed and the generator
            // places the pattern without an anchor.
            Point3d startPoint = GetPoint(anchorTree, path, Point3d.Unset);
            Point3d? transformedStart = null;
            if (startPoint.IsValid)
            {
                Point3d pt = startPoint;
                pt.Transform(worldToXY);
                transformedStart = pt;
            }

            var infillResult = FdmInfillGenerator.Generate(
                transformedRegion,
                transformedDir,
                lineWidth,
                minLength,
                tolerance,
                infillMode,
                transformedStart);

            // A failed branch adds no paths. Each non-blank error becomes a message tagged with
            // the branch path, and a generic message is shown when the list is empty.
            if (!infillResult.Success)
            {
                encounteredErrors = true;
                if (infillResult.Errors.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Infill generation failed for branch {path} for an unspecified reason.");
                }
                else
                {
                    foreach (string error in infillResult.Errors)
                    {
                        if (!string.IsNullOrWhiteSpace(error))
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Branch {path}: {error}");
                        }
                    }
                }
            }
            else if (infillResult.Paths != null && infillResult.Paths.Count > 0)
            {
                List<GH_Curve> restoredCurves = new List<GH_Curve>();
                foreach (var crv in infillResult.Paths)
                {
                    // Each returned curve is transformed in place back onto the region plane
                    // before it is wrapped for output.
                    crv.Transform(xyToWorld);
                    restoredCurves.Add(new GH_Curve(crv));
                }

                foreach (var goo in restoredCurves)
                {
                    resultsTree.Append(goo, path);
                }
            }
        }
        
        // Warns only when nothing was produced and no branch set encounteredErrors. Non-planar or
        // empty branches can therefore lead to this warning as well.
        if (resultsTree.DataCount == 0 && !encounteredErrors)
        {
             AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No infill paths were generated for the given input.");
        }

        DA.SetDataTree(0, resultsTree);
    }

    /// <summary>
    /// Retrieves a [Vector3d] from a structure tree for a given path. If the path does not
    /// exist in the tree, it looks for the first non-empty branch. If both cases fail, a
    /// default value is returned.
    /// </summary>
    private Vector3d GetVector(
       GH_Structure<GH_Vector> tree,
       GH_Path path,
       Vector3d defaultValue)
    {
        if (tree == null)
        {
            return defaultValue;
        }

        if (tree.PathExists(path))
        {
            if (tree.get_Branch(path) is IList<GH_Vector> branch && branch.Count > 0 && branch[0] != null)
            {
                return branch[0].Value;
            }
        }
        else if (!tree.IsEmpty)
        {
            // The fallback checks only the first branch. With Direction in {0} and regions in {0}
            // and {1}, branch {1} uses the first vector of {0}. If the path exists but its branch
            // is empty, the default is returned without any fallback.
            if (tree.Branches.FirstOrDefault() is IList<GH_Vector> fallback &&
                fallback.Count > 0 && fallback[0] != null)
            {
                return fallback[0].Value;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Retrieves a [Double] from a structure tree for a given path. If the path does not
    /// exist in the tree, it looks for the first non-empty branch. If both cases fail, a
    /// default value is returned.
    /// </summary>
    private double GetLineWidth(
        GH_Structure<GH_Number> tree,
        GH_Path path,
        double defaultValue)
    {
        if (tree == null)
        {
            return defaultValue;
        }

        if (tree.PathExists(path))
        {
            if (tree.get_Branch(path) is IList<GH_Number> branch && branch.Count > 0 && branch[0] != null)
            {
                return branch[0].Value;
            }
        }
        else if (!tree.IsEmpty)
        {
            if (tree.Branches.FirstOrDefault() is IList<GH_Number> fallback &&
                fallback.Count > 0 && fallback[0] != null)
            {
                return fallback[0].Value;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Resolves the start point with the same path-then-first-branch lookup as GetVector, returning
    /// Unset when nothing is found.
    /// </summary>
    private Point3d GetPoint(
        GH_Structure<GH_Point> tree,
        GH_Path path,
        Point3d defaultValue)
    {
        if (tree == null)
        {
            return defaultValue;
        }

        if (tree.PathExists(path))
        {
            if (tree.get_Branch(path) is IList<GH_Point> branch &&
                branch.Count > 0 && branch[0] != null)
            {
                return branch[0].Value;
            }
        }
        else if (!tree.IsEmpty)
        {
            if (tree.Branches.FirstOrDefault() is IList<GH_Point> fallback && 
                fallback.Count > 0 && fallback[0] != null)
            {
                return fallback[0].Value;
            }
        }

        return defaultValue;
    }

    private void EnsureParameter(string name)
    {
        // The presence check ignores case, but the lookup in AllParameters below needs an exact
        // name match.
        if (Params.Input.Any(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase)))
            return;

        var param = AllParameters.FirstOrDefault(p => p.Name == name);
        // When no parameter has that name nothing is added and no message is raised.
        if (param != null)
            AddRemoveParameter(param);
    }

    /// <summary>
    /// Finds the current index of the first input with this name, ignoring case, and reads a single
    /// item from it. Returns false when no such input is present, so callers keep their defaults.
    /// </summary>
    private bool TryGetOptionalInput<T>(string name, IGH_DataAccess DA, ref T value)
    {
        for (int i = 0; i < Params.Input.Count; i++)
        {
            if (Params.Input[i].Name.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                return DA.GetData(i, ref value);
        }
        return false;
    }

    protected override System.Drawing.Bitmap Icon => Resources.FDM_GeneratorInfill_icon;
    public override Guid ComponentGuid => new Guid("F141DC35-4D34-46A6-88DE-5C4570ED1D3F");
}
