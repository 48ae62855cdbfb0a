/*
 * Maps curves and toolpaths back through the inverse of a non-planar transform, as a Grasshopper
 * component. SolveInstance reads an item tree and a transform-data object, which
 * TryResolveTransformData unwraps from one of three forms. Each branch item then goes to
 * TryTransformItem. That method recognises a curve or a toolpath, flattens its geometry to a
 * polyline and calls MapPolyline with inverse set. Successful results are appended under the
 * item's original branch path. Failures are counted, and all warnings pass through a shared set
 * and list, so each distinct message is reported once after the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Slicing;

namespace Toolpaths.Fdm.Components
{
    public class FdmMakeNonplanarTransform_Component : GH_Component
    {
        /// <summary>
        /// Spacing passed to CurveDivider.Divide, used only when a curve or a toolpath's geometry
        /// cannot be read directly as a polyline.
        /// </summary>
        private const double DefaultSegmentLength = 0.3;

        public FdmMakeNonplanarTransform_Component()
            : base(
                "Non-Planar Transform",
                "Non-Planar Transform",
                "Applies inverse planar-transform mapping to curves or toolpaths.",
                "Toolpaths",
                "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access keeps branch paths so the output can mirror the input structure.
            pManager.AddGenericParameter("Input", "I", "Curve or Toolpath tree to map back to nonplanar space.", GH_ParamAccess.tree);
            // Generic item access lets the transform data arrive bare, wrapped or as goo;
            // TryResolveTransformData sorts out which.
            pManager.AddGenericParameter("Transform Data", "Xf", "Transform data from Planar Transform.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "O", "Inverse-transformed curves/toolpaths.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<IGH_Goo> inputTree;
            // With no input tree, the component returns without a message and sets no output.
            if (!DA.GetDataTree<IGH_Goo>(0, out inputTree))
                return;

            object rawTransformData = null;
            if (!DA.GetData(1, ref rawTransformData))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Transform Data input is required.");
                return;
            }

            NonPlanarTransformData transformData;
            if (!TryResolveTransformData(rawTransformData, out transformData))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Transform Data must be a valid NonPlanarTransformData object.");
                return;
            }

            var outputTree = new GH_Structure<IGH_Goo>();
            var runtimeWarnings = new List<string>();
            // Case-insensitive, so messages differing only in letter case are reported once; the
            // list keeps first-seen order for output.
            var warningSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var skipped = 0;

            foreach (var path in inputTree.Paths)
            {
                var branch = inputTree.get_Branch(path);
                // Null or empty branches are skipped, so they produce no branch in the output
                // tree.
                if (branch == null || branch.Count == 0)
                    continue;

                foreach (var maybeGoo in branch)
                {
                    // A null entry fails this pattern test and is counted as skipped.
                    if (!(maybeGoo is IGH_Goo goo))
                    {
                        TryAddWarning("Encountered an invalid input item and skipped it.", warningSet, runtimeWarnings);
                        skipped++;
                        continue;
                    }

                    IGH_Goo transformedGoo;
                    List<string> warnings;
                    if (!TryTransformItem(goo, transformData, out transformedGoo, out warnings))
                    {
                        // Warnings are merged even on failure, so the reason for each skip reaches
                        // the user.
                        AddWarnings(warnings, warningSet, runtimeWarnings);
                        skipped++;
                        continue;
                    }

                    AddWarnings(warnings, warningSet, runtimeWarnings);
                    // Failed items leave no gap, so indices within a branch can shift; a branch of
                    // three whose middle item fails yields two items.
                    outputTree.Append(transformedGoo, path);
                }
            }

            if (skipped > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Skipped {skipped} unsupported or invalid input items.");

            foreach (var warning in runtimeWarnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

            DA.SetDataTree(0, outputTree);
        }

        /// <summary>
        /// Checks, in order, a bare NonPlanarTransformData, one inside a GH_ObjectWrapper, then the
        /// goo's ScriptVariable result. If none match, it returns false with data left null.
        /// </summary>
        private static bool TryResolveTransformData(object raw, out NonPlanarTransformData data)
        {
            data = null;

            if (raw is NonPlanarTransformData direct)
            {
                data = direct;
                return true;
            }

            if (raw is GH_ObjectWrapper wrapped &&
                wrapped.Value is NonPlanarTransformData wrappedData)
            {
                data = wrappedData;
                return true;
            }

            if (raw is IGH_Goo goo)
            {
                var scriptValue = goo.ScriptVariable();
                if (scriptValue is NonPlanarTransformData scriptData)
                {
                    data = scriptData;
                    return true;
                }
            }

            return false;
        }

        private static bool TryTransformItem(
            IGH_Goo input,
            NonPlanarTransformData transformData,
            out IGH_Goo output,
            out List<string> warnings)
        {
            warnings = new List<string>();
            output = null;

            // Curves are tried before toolpaths. Both kinds go through the same polyline,
            // inverse-map and validity steps.
            if (TryExtractCurve(input, out var curve))
            {
                if (!TryGetPolyline(curve, DefaultSegmentLength, out var polyline))
                {
                    warnings.Add("Failed to convert a curve to polyline; curve was skipped.");
                    return false;
                }

                var transformed = transformData.MapPolyline(polyline, inverse: true, out var transformWarnings);
                warnings.AddRange(transformWarnings);

                // A mapped polyline with fewer than two vertices cannot form a curve, so the item
                // is dropped rather than output as degenerate geometry.
                if (!transformed.IsValid || transformed.Count < 2)
                {
                    warnings.Add("Inverse transform produced invalid polyline geometry; curve was skipped.");
                    return false;
                }

                // The output is always a polyline curve, so the original curve type (arc, NURBS
                // and so on) is not kept.
                output = new GH_Curve(transformed.ToPolylineCurve());
                return true;
            }

            if (TryExtractToolpath(input, out var sourceToolpath))
            {
                // PathGeometry and the cached polyline are set on the result of Duplicate, not on
                // sourceToolpath.
                var transformedToolpath = sourceToolpath.Duplicate();

                if (!TryGetPolyline(transformedToolpath.PathGeometry, DefaultSegmentLength, out var polyline))
                {
                    warnings.Add("Failed to extract polyline from toolpath geometry; toolpath was skipped.");
                    return false;
                }

                var transformed = transformData.MapPolyline(polyline, inverse: true, out var transformWarnings);
                warnings.AddRange(transformWarnings);

                if (!transformed.IsValid || transformed.Count < 2)
                {
                    warnings.Add("Inverse transform produced invalid toolpath geometry; toolpath was skipped.");
                    return false;
                }

                transformedToolpath.PathGeometry = transformed.ToPolylineCurve();
                // The cache is given the same mapped polyline that PathGeometry was built from, so
                // the two agree.
                transformedToolpath.SetCachedPolyline(transformed);
                output = new ToolpathGoo(transformedToolpath);
                return true;
            }

            // Reached when neither extractor matches, including invalid curves, which every curve
            // check rejects.
            warnings.Add($"Unsupported input type '{input.TypeName}'. Expected Curve or Toolpath.");
            return false;
        }

        private static bool TryExtractCurve(IGH_Goo input, out Curve curve)
        {
            curve = null;

            // Every curve branch requires IsValid. An invalid curve falls through to
            // TryExtractToolpath and ends with the unsupported-type warning.
            if (input is GH_Curve typedCurve && typedCurve.Value != null && typedCurve.Value.IsValid)
            {
                curve = typedCurve.Value;
                return true;
            }

            if (input is GH_ObjectWrapper wrapped &&
                wrapped.Value is Curve wrappedCurve &&
                wrappedCurve.IsValid)
            {
                curve = wrappedCurve;
                return true;
            }

            var scriptValue = input.ScriptVariable();
            if (scriptValue is Curve scriptCurve && scriptCurve.IsValid)
            {
                curve = scriptCurve;
                return true;
            }

            return false;
        }

        private static bool TryExtractToolpath(IGH_Goo input, out ToolpathData toolpath)
        {
            toolpath = null;

            // Unlike curves, toolpath validity is not checked here; bad geometry is caught later
            // when TryGetPolyline tests PathGeometry.
            if (input is ToolpathGoo typedToolpath && typedToolpath.Value != null)
            {
                toolpath = typedToolpath.Value;
                return true;
            }

            if (input is GH_ObjectWrapper wrapped &&
                wrapped.Value is ToolpathData wrappedToolpath)
            {
                toolpath = wrappedToolpath;
                return true;
            }

            var scriptValue = input.ScriptVariable();
            if (scriptValue is ToolpathData scriptToolpath)
            {
                toolpath = scriptToolpath;
                return true;
            }

            return false;
        }

        private static bool TryGetPolyline(Curve curve, double segmentLength, out Polyline polyline)
        {
            polyline = null;
            if (curve == null || !curve.IsValid)
                return false;

            // Fast path for curves already made of straight segments. A closed curve read as
            // A,B,C,D with no repeated end gets A appended to become A,B,C,D,A. The Count > 2
            // guard stops a two-point line from being closed onto itself.
            if (curve.TryGetPolyline(out polyline))
            {
                if (curve.IsClosed && !polyline.IsClosed && polyline.Count > 2)
                    polyline.Add(polyline[0]);

                return polyline.IsValid && polyline.Count >= 2;
            }

            // Other curves are sampled at segmentLength spacing. Fewer than two points cannot make
            // a polyline, so the curve is rejected.
            var divided = CurveDivider.Divide(curve, segmentLength);
            if (divided == null || divided.Count < 2)
                return false;

            polyline = new Polyline(divided);
            if (curve.IsClosed && !polyline.IsClosed && polyline.Count > 2)
                polyline.Add(polyline[0]);

            return polyline.IsValid && polyline.Count >= 2;
        }

        private static void AddWarnings(IEnumerable<string> source, HashSet<string> warningSet, List<string> warnings)
        {
            if (source == null)
                return;

            foreach (var warning in source)
                TryAddWarning(warning, warningSet, warnings);
        }

        /// <summary>
        /// Blank or whitespace-only messages are dropped. HashSet.Add returns false for a
        /// duplicate, so each message enters the list only once.
        /// </summary>
        private static void TryAddWarning(string warning, HashSet<string> warningSet, List<string> warnings)
        {
            if (string.IsNullOrWhiteSpace(warning))
                return;

            if (warningSet.Add(warning))
                warnings.Add(warning);
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_makeNonplanar;

        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the component in saved definitions, so
        /// changing it breaks existing files that use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("24a63191-2d33-4ea8-9b98-d2de4b6dcb39");

        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
