/*
 * Turns a toolpath value into Grasshopper outputs. The Path curve is always produced, and the user
 * can switch on any output from a fixed catalogue through the context menu. SolveInstance reads
 * the toolpath from input 0 and derives its polyline. It then looks up each optional output by
 * name, so outputs work in whatever order they were added. Per-segment and per-vertex arrays are
 * taken from the toolpath's dictionaries by matching their length to the polyline's segment or
 * vertex count, and metadata and parameters become "key: value" text. The static descriptor list
 * drives the menu, the creation of new outputs and the repair of existing ones.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core.Components.Base
{
    /// <summary>
    /// Abstract base: derived components register the inputs and must put a toolpath at input 0.
    /// Outputs other than Path can only be added or removed through the menu toggles defined below.
    /// </summary>
    public abstract class ToolpathDeconstructBase_Component : GH_Component, IGH_VariableParameterComponent
    {
        protected ToolpathDeconstructBase_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }
        #region outputs

        /// <summary>
        /// Describes one optional output. Name is the key used to find the output at solve time and
        /// to match it in the menu and in maintenance. Constructor builds a fresh parameter of the
        /// right Grasshopper type.
        /// </summary>
        protected class OutputDescriptor
        {
            public string Name { get; }
            public string NickName { get; }
            public string Description { get; }
            public GH_ParamAccess Access { get; }
            public Func<IGH_Param> Constructor { get; }

            public OutputDescriptor(string name, string nickName, string description, GH_ParamAccess access, Func<IGH_Param> constructor)
            {
                Name = name;
                NickName = nickName;
                Description = description;
                Access = access;
                Constructor = constructor;
            }
        }

        /// <summary>
        /// Catalogue of optional outputs, in menu order. Names must stay unique and match the
        /// strings looked up in SolveInstance, because outputs are found by Name. If an entry here
        /// is renamed without changing its lookup, that output is created but never filled.
        /// </summary>
        protected static readonly List<OutputDescriptor> _allOutputs = new List<OutputDescriptor>
        {
            new OutputDescriptor("Vertices", "V",
                "Polyline vertices in model space.",
                GH_ParamAccess.list, () => new Param_Point()),

            new OutputDescriptor("Segment Lengths", "SegLen",
                "Per-segment lengths (mm).",
                GH_ParamAccess.list, () => new Param_Number()),

            new OutputDescriptor("Segment Channel Names", "SegNames",
                "Names of per-segment channels stored on the toolpath.",
                GH_ParamAccess.list, () => new Param_String()),

            new OutputDescriptor("Segment Channel Values", "SegValues",
                "Per-segment channel values. Each branch corresponds to a channel.",
                GH_ParamAccess.tree, () => new Param_Number()),

            new OutputDescriptor("Vertex Scalar Names", "VertScalarNames",
                "Names of per-vertex scalar arrays on the toolpath.",
                GH_ParamAccess.list, () => new Param_String()),

            new OutputDescriptor("Vertex Scalar Values", "VertScalarValues",
                "Per-vertex scalar values. Each branch corresponds to a scalar channel.",
                GH_ParamAccess.tree, () => new Param_Number()),

            new OutputDescriptor("Vertex Vector Names", "VertVectorNames",
                "Names of per-vertex vector arrays on the toolpath.",
                GH_ParamAccess.list, () => new Param_String()),

            new OutputDescriptor("Vertex Vector Values", "VertVectorValues",
                "Per-vertex vectors. Each branch corresponds to a vector channel.",
                GH_ParamAccess.tree, () => new Param_Vector()),

            new OutputDescriptor("Metadata", "Metadata",
                "Metadata entries stored on the toolpath.",
                GH_ParamAccess.list, () => new Param_String()),

            new OutputDescriptor("Parameters", "Parameters",
                "Toolpath parameter overrides.",
                GH_ParamAccess.list, () => new Param_String()),

            new OutputDescriptor("Errors", "Errors",
                "Errors recorded on the toolpath.",
                GH_ParamAccess.list, () => new Param_String()),

            new OutputDescriptor("Warnings", "Warnings",
                "Warnings recorded on the toolpath.",
                GH_ParamAccess.list, () => new Param_String()),
            
            new OutputDescriptor("Type", "Type",
                "Toolpath Type (CNC/FDM).",
                GH_ParamAccess.item, () => new Param_String()),

			new OutputDescriptor("ApplyBedMesh", "BedMesh",
				"Whether bed mesh compensation is enabled.",
				GH_ParamAccess.item, () => new Param_Boolean())
		};

        /// <summary>
        /// Only Path is registered up front, so it sits at index 0. It is the one output
        /// SolveInstance writes by a fixed index; ToggleOutput appends the rest later.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Path", "Path", "Toolpath geometry (polyline curve).", GH_ParamAccess.item);
        }

        #endregion

        #region solve

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            ToolpathGoo goo = null;
            // Fails when nothing is connected, when the data does not convert to a ToolpathGoo, or
            // when the goo wraps no toolpath.
            if (!DA.GetData(0, ref goo) || goo?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Valid toolpath input is required.");
                return;
            }

            var tp = goo.Value;
            var polyline = tp.GetCachedPolyline(tp.SegmentLength);
            // A polyline needs at least two vertices to have a segment. The segment and vertex
            // arrays below are matched against its counts.
            if (polyline == null || polyline.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unable to derive polyline representation of the toolpath.");
                return;
            }

            // Output 0 is always the path; all other outputs are optional
            var pathCurve = new PolylineCurve(polyline);
            DA.SetData(0, pathCurve);

            // FindIndex returns -1 for an output the user has not switched on, and every -1 skips
            // that output's work.
            int typeOutIndex = base.Params.Output.FindIndex(p => p.Name == "Type");
            int bedMeshOutIndex = base.Params.Output.FindIndex(p => p.Name == "ApplyBedMesh");
            if (typeOutIndex != -1) DA.SetData(typeOutIndex, tp.Type.ToString());
            if (bedMeshOutIndex != -1) DA.SetData(bedMeshOutIndex, tp.ApplyBedMesh);

            int vertOutIndex = base.Params.Output.FindIndex(p => p.Name == "Vertices");
            int segLenOutIndex = base.Params.Output.FindIndex(p => p.Name == "Segment Lengths");
            int segNamesOutIndex = base.Params.Output.FindIndex(p => p.Name == "Segment Channel Names");
            int segValuesOutIndex = base.Params.Output.FindIndex(p => p.Name == "Segment Channel Values");
            int vertScalarNamesOutIndex = base.Params.Output.FindIndex(p => p.Name == "Vertex Scalar Names");
            int vertScalarValuesOutIndex = base.Params.Output.FindIndex(p => p.Name == "Vertex Scalar Values");
            int vertVectorNamesOutIndex = base.Params.Output.FindIndex(p => p.Name == "Vertex Vector Names");
            int vertVectorValuesOutIndex = base.Params.Output.FindIndex(p => p.Name == "Vertex Vector Values");
            int metadataOutIndex = base.Params.Output.FindIndex(p => p.Name == "Metadata");
            int paramOutIndex = base.Params.Output.FindIndex(p => p.Name == "Parameters");
            int errOutIndex = base.Params.Output.FindIndex(p => p.Name == "Errors");
            int warnOutIndex = base.Params.Output.FindIndex(p => p.Name == "Warnings");

            if (vertOutIndex != -1)
            {
                DA.SetDataList(vertOutIndex, polyline);
            }

            if (segLenOutIndex != -1)
            {
                // Segment i runs from vertex i to vertex i+1, so SegmentCount is Count - 1.
                // Example: vertices (0,0,0), (3,4,0) and (3,4,2) give lengths 5 and 2.
                var segLengths = new List<double>(polyline.SegmentCount);
                for (int i = 0; i < polyline.SegmentCount; i++)
                {
                    segLengths.Add(polyline[i].DistanceTo(polyline[i + 1]));
                }
                DA.SetDataList(segLenOutIndex, segLengths);
            }

            // Segment channels
            if (segNamesOutIndex != -1 || segValuesOutIndex != -1)
            {
                // Names and branches are built in step, so the name at position k describes branch
                // {k}. SegmentChannels entries take branches 0, 1, … first. The next free index is
                // then handed on so that arrays from Parameters continue the numbering.
                var segNames = new List<string>();
                var segTree = new GH_Structure<GH_Number>();
                int segBranchIndex = 0;

                // From the toolpath's segment channel dictionary
                if (tp.SegmentChannels != null)
                {
                    foreach (var kv in tp.SegmentChannels)
                    {
                        segNames.Add(kv.Key);
                        var p = new GH_Path(segBranchIndex++);
                        // A null channel still gets a name and a branch index, but no values are
                        // appended under that path. Channel values are not checked against the
                        // segment count here, unlike the arrays taken from Parameters.
                        var arr = kv.Value ?? Array.Empty<double>();
                        foreach (var d in arr) segTree.Append(new GH_Number(d), p);
                    }
                }

                // Additional segment arrays from Parameters
                ExtractSegmentArrays(tp.Parameters, polyline.SegmentCount, segNames, segTree, segBranchIndex);

                if (segNamesOutIndex != -1) DA.SetDataList(segNamesOutIndex, segNames);
                if (segValuesOutIndex != -1) DA.SetDataTree(segValuesOutIndex, segTree);
            }

            // Vertex arrays
            if (vertScalarNamesOutIndex != -1 || vertScalarValuesOutIndex != -1 ||
                vertVectorNamesOutIndex != -1 || vertVectorValuesOutIndex != -1)
            {
                var scalarNames = new List<string>();
                var scalarTree = new GH_Structure<GH_Number>();
                var vectorNames = new List<string>();
                var vectorTree = new GH_Structure<GH_Vector>();

                // Scan both Parameters and Metadata for vertex arrays
                ExtractVertexArrays(tp.Parameters, polyline.Count, scalarNames, scalarTree, vectorNames, vectorTree);
                // Parameters is scanned before Metadata, so its arrays get the lower branch
                // indices, and a matching key present in both is listed twice. Length alone
                // decides where an array goes. With 5 vertices and 4 segments, a double[5] lands
                // here as a vertex scalar, while a double[4] in Parameters lands in the segment
                // output instead.
                ExtractVertexArrays(tp.Metadata, polyline.Count, scalarNames, scalarTree, vectorNames, vectorTree);

                if (vertScalarNamesOutIndex != -1) DA.SetDataList(vertScalarNamesOutIndex, scalarNames);
                if (vertScalarValuesOutIndex != -1) DA.SetDataTree(vertScalarValuesOutIndex, scalarTree);
                if (vertVectorNamesOutIndex != -1) DA.SetDataList(vertVectorNamesOutIndex, vectorNames);
                if (vertVectorValuesOutIndex != -1) DA.SetDataTree(vertVectorValuesOutIndex, vectorTree);
            }

            // Metadata/Parameters as lists
            if (metadataOutIndex != -1)
            {
                DA.SetDataList(metadataOutIndex, FormatDictionary(tp.Metadata));
            }

            if (paramOutIndex != -1)
            {
                DA.SetDataList(paramOutIndex, FormatDictionary(tp.Parameters));
            }

            if (errOutIndex != -1)
            {
                // A null list is replaced by an empty sequence so the output is still set.
                DA.SetDataList(errOutIndex, tp.Errors ?? Enumerable.Empty<string>());
            }
            if (warnOutIndex != -1)
            {
                DA.SetDataList(warnOutIndex, tp.Warnings ?? Enumerable.Empty<string>());
            }
        }

        /// <summary>
        /// Appends each entry whose value is a numeric array or list with exactly segmentCount
        /// items, one branch per entry, starting at startBranchIndex. Keys already named, such as
        /// SegmentChannels keys, are skipped so a channel is not listed twice. Values of any other
        /// type or length are ignored.
        /// </summary>
        private static void ExtractSegmentArrays(Dictionary<string, object> source, int segmentCount, List<string> names, GH_Structure<GH_Number> tree, int startBranchIndex)
        {
            if (source == null || source.Count == 0 || segmentCount == 0) return;
            int branchIndex = startBranchIndex;

            foreach (var kv in source)
            {
                if (names.Contains(kv.Key))
                {
                    // Already added via dictionary
                    continue;
                }

                IEnumerable<double> values = null;
                // double[] is tested before IList<double> because a double array also implements
                // that interface. Float and int values are widened to double.
                if (kv.Value is double[] dArr && dArr.Length == segmentCount) values = dArr;
                else if (kv.Value is float[] fArr && fArr.Length == segmentCount) values = fArr.Select(f => (double)f);
                else if (kv.Value is System.Collections.Generic.IList<double> dList && dList.Count == segmentCount) values = dList;
                else if (kv.Value is int[] iArr && iArr.Length == segmentCount) values = iArr.Select(i => (double)i);

                if (values != null)
                {
                    names.Add(kv.Key);
                    var p = new GH_Path(branchIndex++);
                    foreach (var d in values) tree.Append(new GH_Number(d), p);
                }
            }
        }

        /// <summary>
        /// Each entry whose array length equals vertexCount goes to the scalar or the vector
        /// output, depending on its element type. Entries of other types or lengths produce
        /// nothing.
        /// </summary>
        private static void ExtractVertexArrays(Dictionary<string, object> source, int vertexCount, List<string> scalarNames, GH_Structure<GH_Number> scalarTree, List<string> vectorNames, GH_Structure<GH_Vector> vectorTree)
        {
            if (source == null || source.Count == 0) return;

            foreach (var kv in source)
            {
                switch (kv.Value)
                {
                    // The first matching case wins, so a double[] is taken by its own case before
                    // the IList<double> case. The IList cases copy into arrays for the append
                    // helpers.
                    case double[] dArr when dArr.Length == vertexCount:
                        AppendScalars(kv.Key, dArr, scalarNames, scalarTree);
                        break;
                    case float[] fArr when fArr.Length == vertexCount:
                        AppendScalars(kv.Key, fArr.Select(f => (double)f).ToArray(), scalarNames, scalarTree);
                        break;
                    case System.Collections.Generic.IList<double> dList when dList.Count == vertexCount:
                        AppendScalars(kv.Key, dList.ToArray(), scalarNames, scalarTree);
                        break;
                    case Vector3d[] vArr when vArr.Length == vertexCount:
                        AppendVectors(kv.Key, vArr, vectorNames, vectorTree);
                        break;
                    case System.Collections.Generic.IList<Vector3d> vList when vList.Count == vertexCount:
                        AppendVectors(kv.Key, vList.ToArray(), vectorNames, vectorTree);
                        break;
                }
            }
        }

        private static void AppendScalars(string name, double[] values, List<string> names, GH_Structure<GH_Number> tree)
        {
            names.Add(name);
            // The branch index is taken from the name's position, so the tree stays aligned with
            // the names list even when names come from several calls.
            var path = new GH_Path(names.Count - 1);
            foreach (var d in values)
            {
                tree.Append(new GH_Number(d), path);
            }
        }

        private static void AppendVectors(string name, Vector3d[] values, List<string> names, GH_Structure<GH_Vector> tree)
        {
            names.Add(name);
            var path = new GH_Path(names.Count - 1);
            foreach (var v in values)
            {
                tree.Append(new GH_Vector(v), path);
            }
        }

        /// <summary>
        /// Produces one "key: value" line per entry, in the dictionary's enumeration order. A null
        /// or empty dictionary yields no lines.
        /// </summary>
        private static IEnumerable<string> FormatDictionary(Dictionary<string, object> dict)
        {
            if (dict == null || dict.Count == 0)
                return Enumerable.Empty<string>();

            var culture = CultureInfo.InvariantCulture;
            var list = new List<string>(dict.Count);

            foreach (var kv in dict)
            {
                var line = $"{kv.Key}: {FormatValue(kv.Value, culture)}";
                list.Add(line);
            }

            return list;
        }

        /// <summary>
        /// Numbers use the invariant culture and G4, which keeps four significant digits: 3.14159
        /// prints as "3.142" and 12345.6 as "1.235E+04". Single values are matched before
        /// sequences. Sequences are bracketed and comma-separated, vectors print as (x,y,z), and
        /// any other value falls back to its own ToString.
        /// </summary>
        private static string FormatValue(object value, CultureInfo culture)
        {
            switch (value)
            {
                case null:
                    return "null";
                case double d:
                    return d.ToString("G4", culture);
                case float f:
                    return f.ToString("G4", culture);
                case IEnumerable<double> dList:
                    return "[" + string.Join(", ", dList.Select(v => v.ToString("G4", culture))) + "]";
                case IEnumerable<float> fList:
                    return "[" + string.Join(", ", fList.Select(v => v.ToString("G4", culture))) + "]";
                case IEnumerable<Vector3d> vList:
                    return "[" + string.Join(", ", vList.Select(v => $"({v.X.ToString("G4", culture)},{v.Y.ToString("G4", culture)},{v.Z.ToString("G4", culture)})")) + "]";
                default:
                    return value.ToString();
            }
        }

        #endregion

        #region variable params

        /// <summary>
        /// Returning false and null stops Grasshopper's zoomable UI from adding or removing
        /// parameters, so outputs change only through the context menu.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public bool DestroyParameter(GH_ParameterSide side, int index) => false;

        /// <summary>
        /// Re-applies the catalogue's nickname, description and access to every output whose name
        /// matches, and locks the nickname. Path has no catalogue entry and is left unchanged.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (var param in base.Params.Output)
            {
                var desc = _allOutputs.FirstOrDefault(d => d.Name == param.Name);
                if (desc != null)
                {
                    param.NickName = desc.NickName;
                    param.Description = desc.Description;
                    param.Access = desc.Access;
                    param.MutableNickName = false;
                }
            }
        }

        /// <summary>
        /// Adds one checkable item per catalogue entry, ticked when an output of that name exists.
        /// Clicking an item passes its own entry to ToggleOutput.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            GH_DocumentObject.Menu_AppendSeparator(menu);

            foreach (var desc in _allOutputs)
            {
                bool isPresent = Params.Output.Any(p => p.Name == desc.Name);
                GH_DocumentObject.Menu_AppendItem(
                    menu,
                    desc.Name,
                    (s, e) => ToggleOutput(desc),
                    true,
                    isPresent);
            }
        }

        private void ToggleOutput(OutputDescriptor desc)
        {
            // The undo record is taken before the change, so undo restores the previous set of
            // outputs.
            RecordUndoEvent("Toggle " + desc.Name);

            var existing = Params.Output.FirstOrDefault(p => p.Name == desc.Name);
            if (existing != null)
            {
                Params.UnregisterOutputParameter(existing);
            }
            else
            {
                // A new output is appended after the existing ones. Because SolveInstance finds
                // outputs by name, its position does not matter.
                var newParam = desc.Constructor();
                newParam.Name = desc.Name;
                newParam.NickName = desc.NickName;
                newParam.Description = desc.Description;
                newParam.Access = desc.Access;
                Params.RegisterOutputParam(newParam);
            }

            // OnParametersChanged refreshes the component's layout, and ExpireSolution(true)
            // recomputes so a new output gets data at once.
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        #endregion
    }
}
