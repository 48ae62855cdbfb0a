/*
 * Collects FDM toolpaths from a variable number of list inputs, optionally reorders and flips them
 * with a curve sorter, and emits duplicated copies with a straight connector toolpath inserted
 * wherever one path's end is farther than tolerance from the next path's start. Inputs 0–4 are
 * fixed, and an "Optimization Time" input can be toggled from the context menu and inserted at
 * index 5. That insertion shifts where toolpath inputs begin, so all index logic goes through
 * FirstToolpathInputIndex. At each joint the neighbouring copies have their Exit/Entry/Retraction
 * parameters neutralised. The connector inherits parameters from the previous or next toolpath,
 * minus runtime keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Parameters;

namespace Toolpaths.Fdm.Components
{
    public class FdmConnectToolpaths_Component : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Number of always-present inputs (Mode, Source, Sort, Flip, SkipCmd) at indices 0–4;
        /// optional inputs are registered at this index, directly after them.
        /// </summary>
        private const int VisibleFixedInputCount = 5;
        private const int DefaultToolpathInputCount = 2;
        private const int DefaultNearestNeighborStarts = 9;
        private const double DefaultOptimizationTimeSeconds = 0.5;
        private const int DefaultCandidateCount = 4;
        /// <summary>
        /// Floor for the gap tolerance, so a zero or missing document tolerance still yields 1e-6
        /// rather than 0.
        /// </summary>
        private const double MinimumConnectionTolerance = 1e-6;
        private const string OptimizationTimeInputName = "Optimization Time";
        private const string CommandsPreKey = "CommandsPre";
        private const string CommandsPostKey = "CommandsPost";
        /// <summary>
        /// Templates for context-menu inputs, matched to registered inputs by Name only; they are
        /// never registered themselves, because each toggle builds a fresh instance from them.
        /// </summary>
        private static readonly IGH_Param[] _optionalParams =
        {
            new Param_Number
            {
                Name = OptimizationTimeInputName,
                NickName = "Opt",
                Description = "Sorting optimization time limit (seconds). Set to 0 to disable.",
                Optional = true,
                Access = GH_ParamAccess.item
            }
        };

        /// <summary>
        /// Keys removed from the parameters a connector copies from its source toolpath, so the
        /// source's per-segment and cached entries do not appear on the line connector.
        /// </summary>
        private static readonly string[] RuntimeParameterKeys =
        {
            CommandsPreKey,
            CommandsPostKey,
            "SegmentFeedrates",
            "SegmentLengths",
            "SegmentVolumes",
            "SegmentFlowScales",
            "TotalExtrusionVolume",
            "PathElements",
            "SampleBuffer",
            "RenderedPolyline"
        };

        public FdmConnectToolpaths_Component()
            : base(
                "FDM Connect Toolpaths",
                "Connect TP",
                "Orders FDM toolpaths and inserts travel or extrusion connector toolpaths between adjacent paths.",
                "Toolpaths",
                "FDM")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Mode defaults to 1 (extrude) and Source to 0 (previous); SolveInstance normalises
            // any other value afterwards.
            pManager.AddIntegerParameter("Connector Mode", "Mode", "Connector mode: 0=Travel, 1=Extrude.", GH_ParamAccess.item, 1);
            pManager.AddIntegerParameter("Parameter Source", "Source", "Connector parameter source: 0=Previous, 1=Next.", GH_ParamAccess.item, 0);
            pManager.AddBooleanParameter("Sort Toolpaths", "Sort", "Sort toolpaths to minimize travel distance before connecting.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Allow Flip Toolpaths", "Flip", "Allow flipping toolpath directions during sorting.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("Skip Adjacent Commands", "SkipCmd", "If true, remove previous post commands and next pre commands at connected boundaries.", GH_ParamAccess.item, false);

            // Starts with two toolpath inputs; more can be added through the variable-parameter
            // interface.
            for (var i = 0; i < DefaultToolpathInputCount; i++)
            {
                pManager.AddParameter(CreateToolpathInput(i + 1));
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new FdmToolpathParameter(), "Toolpaths", "T", "Ordered FDM toolpaths with optional connectors.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Local defaults mirror the registered defaults; GetData leaves a variable untouched
            // when it gets no data, so these values survive.
            var connectorMode = 1;
            var parameterSource = 0;
            var sortToolpaths = false;
            var allowFlipToolpaths = false;
            var optimizationTime = DefaultOptimizationTimeSeconds;
            var skipAdjacentCommands = false;

            _ = DA.GetData(0, ref connectorMode);
            _ = DA.GetData(1, ref parameterSource);
            _ = DA.GetData(2, ref sortToolpaths);
            _ = DA.GetData(3, ref allowFlipToolpaths);
            _ = DA.GetData(4, ref skipAdjacentCommands);
            // The optimization input may not be registered; in that case the 0.5 second default
            // above is kept.
            ReadOptimizationTime(DA, ref optimizationTime);

            // Any mode other than 0 means extrude, and any source other than 1 means previous: for
            // example, mode 7 becomes 1 and source 2 becomes 0.
            connectorMode = connectorMode == 0 ? 0 : 1;
            parameterSource = parameterSource == 1 ? 1 : 0;

            // Clamp negative values to 0 (disabled)
            if (optimizationTime < 0)
                optimizationTime = 0;

            // Returning early on an empty list also keeps BuildConnectedOutput from indexing
            // element 0 of an empty list.
            var inputToolpaths = ReadInputToolpaths(DA);
            if (inputToolpaths.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid FDM toolpaths were provided.");
                DA.SetDataList(0, new List<ToolpathGoo>());
                return;
            }

            // Unsorted order is input order: all items of Toolpath 1's list, then Toolpath 2's,
            // and so on.
            var orderedToolpaths = sortToolpaths
                ? SortToolpaths(inputToolpaths, allowFlipToolpaths, optimizationTime)
                : inputToolpaths;

            var output = BuildConnectedOutput(orderedToolpaths, connectorMode, parameterSource, skipAdjacentCommands);
            DA.SetDataList(0, output);
        }

        /// <summary>
        /// Flattens every toolpath input into one list, skipping null, non-FDM and invalid-geometry
        /// items with a warning that names the 1-based input number.
        /// </summary>
        private List<ToolpathGoo> ReadInputToolpaths(IGH_DataAccess da)
        {
            var result = new List<ToolpathGoo>();
            for (var i = FirstToolpathInputIndex; i < Params.Input.Count; i++)
            {
                var values = new List<ToolpathGoo>();
                _ = da.GetDataList(i, values);

                foreach (var goo in values)
                {
                    if (goo?.Value == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Skipping invalid toolpath from input {i - FirstToolpathInputIndex + 1}.");
                        continue;
                    }

                    if (goo.Value.Type != ToolpathType.FDM)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Skipping non-FDM toolpath from input {i - FirstToolpathInputIndex + 1}.");
                        continue;
                    }

                    if (goo.Value.PathGeometry == null || !goo.Value.PathGeometry.IsValid)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"Skipping toolpath with invalid geometry from input {i - FirstToolpathInputIndex + 1}.");
                        continue;
                    }

                    result.Add(goo);
                }
            }

            return result;
        }

        /// <summary>
        /// Index of the first toolpath input, found by starting from the last fixed index 4 and
        /// moving past any optional input registered after it. With Optimization Time at index 5
        /// this returns 6; without it, it returns 5.
        /// </summary>
        private int FirstToolpathInputIndex
        {
            get
            {
                var lastFixedIndex = VisibleFixedInputCount - 1;

                foreach (var optional in _optionalParams)
                {
                    var optionalIndex = Params.Input.FindIndex(p => p.Name == optional.Name);
                    if (optionalIndex > lastFixedIndex)
                    {
                        lastFixedIndex = optionalIndex;
                    }
                }

                return lastFixedIndex + 1;
            }
        }

        /// <summary>
        /// The optional input is looked up by name because its presence, and therefore its index,
        /// changes at runtime.
        /// </summary>
        private void ReadOptimizationTime(IGH_DataAccess da, ref double optimizationTime)
        {
            var optimizationIndex = Params.Input.FindIndex(p => p.Name == OptimizationTimeInputName);
            if (optimizationIndex < 0)
            {
                return;
            }

            _ = da.GetData(optimizationIndex, ref optimizationTime);
        }

        /// <summary>
        /// Expects at least one toolpath. Each element is passed through Duplicate before its
        /// Parameters are edited, and the edits reach the output because previousToolpath is the
        /// same instance already added to the list.
        /// </summary>
        private List<ToolpathGoo> BuildConnectedOutput(
            IReadOnlyList<ToolpathGoo> inputToolpaths,
            int connectorMode,
            int parameterSource,
            bool skipAdjacentCommands)
        {
            var output = new List<ToolpathGoo>();
            var previousToolpath = CloneToolpath(inputToolpaths[0]);
            output.Add(previousToolpath);

            var connectionTolerance = GetConnectionTolerance();

            // For each consecutive pair, the previous copy's exit and the current copy's entry are
            // neutralised, and a connector is inserted only when the gap is large enough. The
            // first toolpath keeps its Entry, and the last keeps its Exit, Retraction and
            // CommandsPost. Example: with A, B, C, a 5 mm gap A→B and no gap B→C, the output is A,
            // connector, B, C.
            for (var i = 1; i < inputToolpaths.Count; i++)
            {
                var currentToolpath = CloneToolpath(inputToolpaths[i]);

                // Boundaries are neutralised even when no connector is added because the gap lies
                // within tolerance.
                SuppressPreviousBoundary(previousToolpath.Value, skipAdjacentCommands);
                SuppressNextBoundary(currentToolpath.Value, skipAdjacentCommands);

                var previousEnd = previousToolpath.Value.PathGeometry.PointAtEnd;
                var nextStart = currentToolpath.Value.PathGeometry.PointAtStart;
                var distance = previousEnd.DistanceTo(nextStart);

                // The comparison is strict, so a gap exactly equal to the tolerance gets no
                // connector.
                if (distance > connectionTolerance)
                {
                    var connector = CreateConnector(
                        previousToolpath.Value,
                        currentToolpath.Value,
                        previousEnd,
                        nextStart,
                        connectorMode,
                        parameterSource);
                    output.Add(new ToolpathGoo(connector));
                }

                output.Add(currentToolpath);
                previousToolpath = currentToolpath;
            }

            return output;
        }

        /// <summary>
        /// Drops items without geometry and returns the rest unsorted when fewer than two remain or
        /// any curve is invalid or zero-length. Otherwise it asks CurveSorter for an order using 9
        /// nearest-neighbour starts, the given time limit, the AdvancedTsp backend and 4
        /// candidates.
        /// </summary>
        private List<ToolpathGoo> SortToolpaths(
            List<ToolpathGoo> toolpaths,
            bool allowFlip,
            double optimizationTime)
        {
            var validItems = toolpaths
                .Where(tp => tp?.Value?.PathGeometry != null)
                .ToList();

            if (validItems.Count < 2)
            {
                return new List<ToolpathGoo>(validItems);
            }

            if (!AllCurvesValid(validItems.Select(tp => tp.Value.PathGeometry)))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "One or more toolpaths have invalid or degenerate curves. Sorting skipped.");
                return new List<ToolpathGoo>(validItems);
            }

            var curves = validItems.Select(tp => tp.Value.PathGeometry).ToList();

            var segments = CurveSorter.SortCurves(
                curves,
                allowFlip,
                DefaultNearestNeighborStarts,
                optimizationTime,
                this,
                CurveSortBackend.AdvancedTsp,
                DefaultCandidateCount,
                false);

            var sorted = new List<ToolpathGoo>(segments.Length);
            foreach (var segment in segments)
            {
                // OriginalIndex indexes validItems, which matches the curves list because that
                // list was built from validItems in the same order.
                var original = validItems[segment.OriginalIndex];
                if (!segment.IsFlipped)
                {
                    sorted.Add(original);
                    continue;
                }

                // Only flipped items are duplicated before Reverse, so the curve reversal applies
                // to a copy rather than to the received item. Unflipped items are duplicated later
                // in BuildConnectedOutput.
                var flippedData = original.Value.Duplicate();
                flippedData.PathGeometry.Reverse();
                sorted.Add(new ToolpathGoo(flippedData));
            }

            return sorted;
        }

        private static bool AllCurvesValid(IEnumerable<Rhino.Geometry.Curve> curves)
        {
            foreach (var curve in curves)
            {
                if (curve == null || !curve.IsValid)
                    return false;
                // A curve whose length is within ZeroTolerance counts as degenerate, which stops
                // sorting.
                if (curve.GetLength(Rhino.RhinoMath.ZeroTolerance) <= Rhino.RhinoMath.ZeroTolerance)
                    return false;
            }
            return true;
        }

        private static ToolpathGoo CloneToolpath(ToolpathGoo source)
        {
            return new ToolpathGoo(source.Value.Duplicate());
        }

        /// <summary>
        /// Uses the active document's model tolerance: 0.01 gives 0.01. With no active document the
        /// value falls to 0 and is raised to the 1e-6 floor.
        /// </summary>
        private static double GetConnectionTolerance()
        {
            var tolerance = Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.0;
            return Math.Max(tolerance, MinimumConnectionTolerance);
        }

        /// <summary>
        /// Applied to the path before a joint: sets Exit to "None" and Retraction to 0, and drops
        /// CommandsPost only when SkipCmd is set.
        /// </summary>
        private static void SuppressPreviousBoundary(ToolpathData data, bool skipAdjacentCommands)
        {
            EnsureParameters(data);
            data.Parameters["Exit"] = "None";
            data.Parameters["Retraction"] = 0.0;

            if (skipAdjacentCommands)
            {
                data.Parameters.Remove(CommandsPostKey);
            }
        }

        /// <summary>
        /// Applied to the path after a joint: sets Entry to "None", and drops CommandsPre only when
        /// SkipCmd is set.
        /// </summary>
        private static void SuppressNextBoundary(ToolpathData data, bool skipAdjacentCommands)
        {
            EnsureParameters(data);
            data.Parameters["Entry"] = "None";

            if (skipAdjacentCommands)
            {
                data.Parameters.Remove(CommandsPreKey);
            }
        }

        /// <summary>
        /// Builds a connector by duplicating the chosen neighbour's data and replacing its geometry
        /// with a line from previousEnd to nextStart. It then resets segment channels, strips
        /// runtime keys and neutralises entry, exit and retraction.
        /// </summary>
        private static ToolpathData CreateConnector(
            ToolpathData previous,
            ToolpathData next,
            Rhino.Geometry.Point3d previousEnd,
            Rhino.Geometry.Point3d nextStart,
            int connectorMode,
            int parameterSource)
        {
            var source = parameterSource == 1 ? next : previous;
            var connector = source.Duplicate();

            connector.PathGeometry = new Rhino.Geometry.LineCurve(previousEnd, nextStart);
            connector.Type = ToolpathType.FDM;
            connector.SegmentChannels = new Dictionary<string, double[]>(StringComparer.InvariantCultureIgnoreCase);

            EnsureParameters(connector);
            foreach (var key in RuntimeParameterKeys)
            {
                connector.Parameters.Remove(key);
            }

            connector.Parameters["Entry"] = "None";
            connector.Parameters["Exit"] = "None";
            connector.Parameters["Retraction"] = 0.0;

            // Travel mode writes EMode 4. Extrude mode leaves whatever EMode the source toolpath
            // carried.
            if (connectorMode == 0)
            {
                connector.Parameters["EMode"] = 4;
            }

            return connector;
        }

        /// <summary>
        /// Guarantees a non-null, case-insensitive parameter dictionary so lookups such as "Exit"
        /// and "exit" hit the same entry. Rebuilding copies the existing entries, and keys
        /// differing only by case would collide, which the Dictionary constructor reports as an
        /// ArgumentException.
        /// </summary>
        private static void EnsureParameters(ToolpathData data)
        {
            if (data.Parameters == null)
            {
                data.Parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                return;
            }

            if (data.Parameters.Comparer == null ||
                !data.Parameters.Comparer.Equals(StringComparer.InvariantCultureIgnoreCase))
            {
                data.Parameters = new Dictionary<string, object>(data.Parameters, StringComparer.InvariantCultureIgnoreCase);
            }
        }

        /// <summary>
        /// Uses the same naming scheme that VariableParameterMaintenance later reapplies: list
        /// access, optional.
        /// </summary>
        private static IGH_Param CreateToolpathInput(int number)
        {
            return new FdmToolpathParameter
            {
                Name = $"Toolpath {number}",
                NickName = $"T{number}",
                Description = $"FDM toolpath input {number}.",
                Access = GH_ParamAccess.list,
                Optional = true
            };
        }

        /// <summary>
        /// Insertion is allowed only on the input side at or after the first toolpath slot, so
        /// nothing lands among the fixed or optional inputs.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index)
        {
            return side == GH_ParameterSide.Input && index >= FirstToolpathInputIndex;
        }

        public bool CanRemoveParameter(GH_ParameterSide side, int index)
        {
            // Removal also requires more than one toolpath input, so at least one always remains.
            return side == GH_ParameterSide.Input && index >= FirstToolpathInputIndex && ToolpathInputCount > 1;
        }

        public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        {
            if (side != GH_ParameterSide.Input || index < FirstToolpathInputIndex)
            {
                return null;
            }

            // The generated name is provisional, because VariableParameterMaintenance renumbers
            // every toolpath input afterwards.
            return CreateToolpathInput(Math.Max(1, index - FirstToolpathInputIndex + 1));
        }

        public bool DestroyParameter(GH_ParameterSide side, int index)
        {
            return CanRemoveParameter(side, index);
        }

        /// <summary>
        /// Renumbers toolpath inputs after an add or remove: removing Toolpath 2 of 3 turns the old
        /// Toolpath 3 into Toolpath 2 / T2. It also resets access and optional flags and locks the
        /// nickname.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            for (var i = FirstToolpathInputIndex; i < Params.Input.Count; i++)
            {
                var inputNumber = i - FirstToolpathInputIndex + 1;
                var param = Params.Input[i];

                param.Name = $"Toolpath {inputNumber}";
                param.NickName = $"T{inputNumber}";
                param.Description = $"FDM toolpath input {inputNumber}.";
                param.Access = GH_ParamAccess.list;
                param.Optional = true;
                param.MutableNickName = false;
            }
        }

        /// <summary>
        /// Clamped at 0 in case the inputs ever fall short of the first toolpath index.
        /// </summary>
        private int ToolpathInputCount => Math.Max(0, Params.Input.Count - FirstToolpathInputIndex);

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            // Adds one menu item per optional input, checked when an input with that name is
            // currently registered.
            foreach (var param in _optionalParams)
            {
                var isActive = Params.Input.Any(p => p.Name == param.Name);

                Menu_AppendItem(menu, param.Name,
                    (s, e) => ToggleOptionalParameter(param), true, isActive);
            }
        }

        /// <summary>
        /// Records undo, then removes the input if one with that name exists. Otherwise it
        /// registers a fresh copy at index 5 with a persisted 0.5 second value, shifting toolpath
        /// inputs one slot right. OnParametersChanged and ExpireSolution refresh the layout and
        /// rerun the solve.
        /// </summary>
        private void ToggleOptionalParameter(IGH_Param paramTemplate)
        {
            RecordUndoEvent("Toggle " + paramTemplate.Name);

            var existingIndex = Params.Input.FindIndex(p => p.Name == paramTemplate.Name);

            if (existingIndex >= 0)
            {
                Params.UnregisterInputParameter(Params.Input[existingIndex], true);
            }
            else
            {
                var newParam = CreateOptionalParameter(paramTemplate);
                if (newParam.Name == OptimizationTimeInputName && newParam is Param_Number optimizationParam)
                {
                    optimizationParam.SetPersistentData(DefaultOptimizationTimeSeconds);
                }

                Params.RegisterInputParam(newParam, VisibleFixedInputCount);
            }

            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Only Param_Number templates are supported. The pattern variable is reassigned to a new
        /// instance, so the template itself is never returned.
        /// </summary>
        private static IGH_Param CreateOptionalParameter(IGH_Param template)
        {
            switch (template)
            {
                case Param_Number p:
                    p = new Param_Number();
                    p.Name = template.Name;
                    p.NickName = template.NickName;
                    p.Description = template.Description;
                    p.Access = template.Access;
                    p.Optional = true;
                    return p;
                default:
                    throw new NotSupportedException($"Unsupported optional parameter type '{template.GetType().Name}'.");
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_merge_icon;
        public override Guid ComponentGuid => new Guid("69f53b4e-eed9-4c84-8c08-9d37239cf048");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
