/*
 * Reorders a list of curves or toolpaths for a Grasshopper component so that the travel between
 * consecutive items is minimised, with optional direction flips. Raw inputs are normalised into
 * `SortInputItem` wrappers that keep the original object next to the curve used for sorting. Those
 * curves go to `CurveSorter.SortCurves`, whose (index, flipped) results are mapped back to output
 * objects. The "Preserve First" and "Backend" inputs appear only when toggled from the context
 * menu. For that reason they are always looked up by name rather than by a fixed index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    /// <summary>
    /// Implements the variable-parameter interface, but every Can/Create/Destroy method refuses.
    /// The only way to add or remove inputs is the context-menu toggle, which goes through
    /// `ToggleParameter`.
    /// </summary>
    public class SortCurves_Component : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// The nearest-neighbour start count and the candidate count are not inputs;
        /// `SolveInstance` always passes these constants to the sorter.
        /// </summary>
        private const int DefaultNearestNeighborStarts = 9;
        private const double DefaultOptimizationTimeSeconds = 0.5;
        private const int DefaultCandidateCount = 4;
        private const bool DefaultPreserveFirst = false;
        private const int DefaultBackend = 0;
        private const string PreserveFirstInputName = "Preserve First";
        private const string BackendInputName = "Backend";

        /// <summary>
        /// Templates for the menu-toggled inputs. Each one supplies the name, nickname and
        /// description for a newly built parameter, so a template object itself is never registered
        /// on the component.
        /// </summary>
        private static readonly IGH_Param[] _optionalParams =
        {
            new Param_Boolean
            {
                Name = PreserveFirstInputName,
                NickName = "First",
                Description = "Keep the first sortable input item first in the result.",
                Optional = true,
                Access = GH_ParamAccess.item
            },
            CreateBackendParameter()
        };

        /// <summary>
        /// Pairs an accepted input with the curve that the sorter measures, so the result can be
        /// given back in the input's own form. `Toolpath` is non-null only for toolpath inputs.
        /// </summary>
        private sealed class SortInputItem
        {
            private SortInputItem(object original, Curve sortCurve, ToolpathGoo toolpath)
            {
                Original = original;
                SortCurve = sortCurve;
                Toolpath = toolpath;
            }

            public object Original { get; }

            public Curve SortCurve { get; }

            public ToolpathGoo Toolpath { get; }

            public static SortInputItem FromCurve(Curve curve)
            {
                return new SortInputItem(curve, curve, null);
            }

            public static SortInputItem FromToolpath(ToolpathGoo toolpath)
            {
                return new SortInputItem(toolpath, toolpath.Value.PathGeometry, toolpath);
            }

            /// <summary>
            /// Returns the stored object unchanged when it is not flipped. When flipped it reverses
            /// a duplicate, so the caller's curve or toolpath is not reversed in place. A flipped
            /// curve input comes back as a reversed `Curve` copy even if the input was wrapped.
            /// </summary>
            public object ToOutput(bool flipped)
            {
                if (Toolpath != null)
                {
                    if (!flipped)
                        return Toolpath;

                    // The reversal is applied to the duplicate's path geometry, and the duplicate
                    // is then wrapped in a new goo.
                    var toolpath = Toolpath.Value.Duplicate();
                    toolpath.PathGeometry.Reverse();
                    return new ToolpathGoo(toolpath);
                }

                if (!flipped)
                    return Original;

                var curve = SortCurve.DuplicateCurve();
                curve.Reverse();
                return curve;
            }
        }

        public SortCurves_Component()
            : base("Sort Curves", "SortCurves",
                "Sorts toolpaths or curves to minimize travel distance.",
                "Toolpaths", "Utils")
        {
        }

        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public bool DestroyParameter(GH_ParameterSide side, int index) => false;

        public void VariableParameterMaintenance()
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Geo", "G", "Curves or toolpaths to sort.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Allow Flip Curves", "Flip",
                "Allow flipping curve directions during sorting for path optimization.",
                GH_ParamAccess.item, true);
            pManager.AddNumberParameter("Optimization Time", "Opt",
                "Sorting optimization time limit (seconds). Set to 0 to disable.",
                GH_ParamAccess.item, DefaultOptimizationTimeSeconds);

            // All three inputs are optional. Flip and optimisation time fall back to their
            // registered defaults, and an empty Geo list triggers the warning in `SolveInstance`
            // instead of Grasshopper's missing-input error.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Geo", "G", "Sorted curves or toolpaths.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var rawItems = new List<object>();
            DA.GetDataList(0, rawItems);

            // Locals start at their defaults, so an input that supplies no data, or an optional
            // input that is not present, leaves the default in place.
            var allowFlip = true;
            var optimizationTime = DefaultOptimizationTimeSeconds;
            var numStarts = DefaultNearestNeighborStarts;
            var candidateCount = DefaultCandidateCount;
            var preserveFirst = DefaultPreserveFirst;
            var backendValue = DefaultBackend;

            DA.GetData(1, ref allowFlip);
            DA.GetData(2, ref optimizationTime);

            // `FindInputIndex` returns -1 when the toggled input has not been added. In that case
            // `DA.GetData` is skipped and the default applies.
            var preserveFirstIndex = FindInputIndex(PreserveFirstInputName);
            if (preserveFirstIndex >= 0)
                DA.GetData(preserveFirstIndex, ref preserveFirst);

            var backendIndex = FindInputIndex(BackendInputName);
            if (backendIndex >= 0)
                DA.GetData(backendIndex, ref backendValue);

            // Anything that cannot be read as a toolpath or a curve is dropped silently. The
            // warning fires only when nothing usable remains.
            var items = ReadSortItems(rawItems);
            if (items.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No sortable curves or toolpaths supplied.");
                return;
            }

            var backend = ReadBackend(backendValue);
            var results = SortItems(items, allowFlip, numStarts, optimizationTime, candidateCount, preserveFirst, backend);
            DA.SetDataList(0, results);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            // A check mark is shown next to each optional input that is currently registered.
            // Clicking the item adds or removes that input.
            foreach (var param in _optionalParams)
            {
                var exists = FindOptionalParam(param.Name) != null;
                // The template is copied into a local so the lambda holds that specific template
                // for the menu item.
                var localParam = param;
                GH_DocumentObject.Menu_AppendItem(
                    menu,
                    param.Name,
                    (s, e) => ToggleParameter(localParam),
                    true,
                    exists);
            }
        }

        private void ToggleParameter(IGH_Param paramTemplate)
        {
            // The undo event is recorded before the parameter list changes, so undo can restore
            // the previous inputs. The component then signals the layout change and expires to
            // recompute with the new input set.
            RecordUndoEvent("Toggle " + paramTemplate.Name);

            var existing = FindOptionalParam(paramTemplate.Name);
            if (existing != null)
                Params.UnregisterInputParameter(existing, true);
            else
                Params.RegisterInputParam(CreateOptionalParameter(paramTemplate));

            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        private IGH_Param FindOptionalParam(string name)
        {
            return Params.Input.FirstOrDefault(p => p.Name == name);
        }

        private int FindInputIndex(string name)
        {
            return Params.Input.FindIndex(p => p.Name == name);
        }

        /// <summary>
        /// Builds a fresh parameter from a template. Any non-boolean template yields the backend
        /// selector, since that is the only other optional input. A new "Preserve First" input
        /// starts with persistent data `false`.
        /// </summary>
        private static IGH_Param CreateOptionalParameter(IGH_Param paramTemplate)
        {
            if (paramTemplate is Param_Boolean booleanTemplate)
            {
                var parameter = new Param_Boolean
                {
                    Name = booleanTemplate.Name,
                    NickName = booleanTemplate.NickName,
                    Description = booleanTemplate.Description,
                    Optional = true,
                    Access = GH_ParamAccess.item
                };

                parameter.SetPersistentData(false);
                return parameter;
            }

            return CreateBackendParameter();
        }

        private static Param_Integer CreateBackendParameter()
        {
            var parameter = new Param_Integer
            {
                Name = BackendInputName,
                NickName = BackendInputName,
                Description = "Sorting backend selector. 0 = advanced, 1 = legacy.",
                Optional = true,
                Access = GH_ParamAccess.item
            };

            // Named values let the integer input offer "Advanced" (0) and "Legacy" (1). The
            // default is 0, which `ReadBackend` maps to the advanced backend.
            parameter.AddNamedValue("Advanced", 0);
            parameter.AddNamedValue("Legacy", 1);
            parameter.SetPersistentData(0);

            return parameter;
        }

        private List<object> SortItems(
            List<SortInputItem> items,
            bool allowFlip,
            int numStarts,
            double optimizationTime,
            int candidateCount,
            bool preserveFirst,
            CurveSortBackend backend)
        {
            // Items without a sort curve are dropped before sorting, so the indices returned by
            // the sorter refer to positions in `sortableItems`.
            var sortableItems = items
                .Where(item => item?.SortCurve != null)
                .ToList();

            if (sortableItems.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid curves or toolpaths to sort.");
                return new List<object>();
            }

            // A single item needs no ordering and is returned as its original object, unflipped.
            if (sortableItems.Count < 2)
            {
                return sortableItems.Select(item => item.Original).ToList();
            }

            // If any curve fails validation, the whole sort is abandoned. All items are then
            // returned in input order with no flips, rather than sorting only part of them.
            if (!AllCurvesValid(sortableItems.Select(item => item.SortCurve)))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "One or more curves or toolpaths are invalid or degenerate. Sorting skipped.");
                return sortableItems.Select(item => item.Original).ToList();
            }

            var curves = sortableItems.Select(item => item.SortCurve).ToList();
            var sortedInfo = CurveSorter.SortCurves(
                curves,
                allowFlip,
                numStarts,
                optimizationTime,
                this,
                backend,
                candidateCount,
                preserveFirst);

            var output = new List<object>(sortedInfo.Length);
            // Each sorter result names an index into `sortableItems` and whether that item is to
            // be reversed. The output order is the order of the sorter's results.
            foreach (var segment in sortedInfo)
                output.Add(sortableItems[segment.OriginalIndex].ToOutput(segment.IsFlipped));

            return output;
        }

        private static CurveSortBackend ReadBackend(int backendValue)
        {
            // Only 1 selects the legacy backend. Every other value, for example 2 or -1, selects
            // the advanced one.
            return backendValue == 1
                ? CurveSortBackend.LegacyNearest2Opt
                : CurveSortBackend.AdvancedTsp;
        }

        private List<SortInputItem> ReadSortItems(IEnumerable<object> rawItems)
        {
            var items = new List<SortInputItem>();
            foreach (var raw in rawItems)
            {
                // Toolpaths are tested before curves, so a toolpath keeps its own data in the
                // output instead of being reduced to its path geometry.
                if (TryGetToolpath(raw, out var toolpath))
                {
                    items.Add(SortInputItem.FromToolpath(toolpath));
                    continue;
                }

                if (TryGetCurve(raw, out var curve))
                {
                    items.Add(SortInputItem.FromCurve(curve));
                }
            }

            return items;
        }

        /// <summary>
        /// Accepts a `ToolpathGoo` or a raw `ToolpathData` whose path geometry is non-null. It
        /// unwraps an object wrapper recursively and, as a last resort, tries a goo cast. Any match
        /// without path geometry counts as not a toolpath.
        /// </summary>
        private static bool TryGetToolpath(object value, out ToolpathGoo toolpath)
        {
            toolpath = null;
            if (value == null)
                return false;

            if (value is ToolpathGoo goo && goo.Value?.PathGeometry != null)
            {
                toolpath = goo;
                return true;
            }

            if (value is ToolpathData data && data.PathGeometry != null)
            {
                toolpath = new ToolpathGoo(data);
                return true;
            }

            if (value is GH_ObjectWrapper wrapper)
                return TryGetToolpath(wrapper.Value, out toolpath);

            if (value is IGH_Goo utilityGoo
                && utilityGoo.CastTo(out ToolpathGoo casted)
                && casted?.Value?.PathGeometry != null)
            {
                toolpath = casted;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts a curve, a geometric primitive, or a goo wrapper of either into a `Curve`. A
        /// primitive is accepted only when valid. A `Curve` instance is accepted without checks,
        /// because validity is tested later by `AllCurvesValid`.
        /// </summary>
        private static bool TryGetCurve(object value, out Curve curve)
        {
            curve = null;
            if (value == null)
                return false;

            if (value is Curve directCurve)
            {
                curve = directCurve;
                return true;
            }

            // An invalid `Line` fails this test and matches none of the later type checks, so it
            // ends up returning false.
            if (value is Line line && line.IsValid)
            {
                curve = line.ToNurbsCurve();
                return curve != null;
            }

            if (value is Polyline polyline && polyline.IsValid)
            {
                curve = polyline.ToPolylineCurve();
                return curve != null;
            }

            if (value is Arc arc && arc.IsValid)
            {
                curve = arc.ToNurbsCurve();
                return curve != null;
            }

            if (value is Circle circle && circle.IsValid)
            {
                curve = circle.ToNurbsCurve();
                return curve != null;
            }

            if (value is Ellipse ellipse && ellipse.IsValid)
            {
                curve = ellipse.ToNurbsCurve();
                return curve != null;
            }

            if (value is GH_Curve ghCurve)
            {
                curve = ghCurve.Value;
                return curve != null;
            }

            // Grasshopper wrappers for lines, arcs and circles are unwrapped and run through this
            // method again, so the primitive validity checks still apply.
            if (value is GH_Line ghLine)
                return TryGetCurve(ghLine.Value, out curve);

            if (value is GH_Arc ghArc)
                return TryGetCurve(ghArc.Value, out curve);

            if (value is GH_Circle ghCircle)
                return TryGetCurve(ghCircle.Value, out curve);

            if (value is GH_ObjectWrapper wrapper)
                return TryGetCurve(wrapper.Value, out curve);

            // Generic goo is tried as each type in turn: curve, line, polyline, arc, circle,
            // ellipse. The first cast that succeeds decides the result.
            if (value is IGH_Goo goo)
            {
                if (goo.CastTo(out Curve geometryCurve))
                {
                    curve = geometryCurve;
                    return curve != null;
                }

                if (goo.CastTo(out Line geometryLine))
                    return TryGetCurve(geometryLine, out curve);

                if (goo.CastTo(out Polyline geometryPolyline))
                    return TryGetCurve(geometryPolyline, out curve);

                if (goo.CastTo(out Arc geometryArc))
                    return TryGetCurve(geometryArc, out curve);

                if (goo.CastTo(out Circle geometryCircle))
                    return TryGetCurve(geometryCircle, out curve);

                if (goo.CastTo(out Ellipse geometryEllipse))
                    return TryGetCurve(geometryEllipse, out curve);
            }

            return false;
        }

        /// <summary>
        /// Returns false on the first curve that is null, invalid, or not longer than `minLength`.
        /// A single bad item therefore makes `SortItems` skip sorting entirely.
        /// </summary>
        private static bool AllCurvesValid(IEnumerable<Curve> curves)
        {
            const double minLength = 2.3283064365386963e-10;

            foreach (var curve in curves)
            {
                if (curve == null || !curve.IsValid)
                    return false;

                // The same constant serves both as the fractional tolerance passed to `GetLength`
                // and as the threshold below which a curve counts as degenerate.
                var length = curve.GetLength(minLength);
                if (length <= minLength)
                    return false;
            }

            return true;
        }

        protected override Bitmap Icon => Resources.Core_CurveDivider_icon;
        public override Guid ComponentGuid => new Guid("bbf0f0b8-6b2c-4e54-a847-8d66b7fdb2cd");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
