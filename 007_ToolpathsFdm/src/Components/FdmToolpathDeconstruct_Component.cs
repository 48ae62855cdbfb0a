/*
 * Breaks one toolpath from Grasshopper into separate outputs: a polyline curve and its vertices,
 * segment lengths, per-segment channels, per-vertex scalar and vector arrays, and text forms of
 * metadata, parameters, errors and warnings. SolveInstance reads the input, derives the polyline
 * from the toolpath's own segment length, and writes each output by index. Those indices must
 * follow the order set in RegisterOutputParams. Per-vertex arrays are gathered from the Parameters
 * and then the Metadata dictionaries into shared name lists and trees, so branch numbers run on
 * across both sources. FormatDictionary and FormatValue turn dictionary entries into "key: value"
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Grasshopper debugging component with one toolpath input and thirteen outputs.
    /// </summary>
    public class FdmToolpathDeconstruct_Component : GH_Component
    {
        public FdmToolpathDeconstruct_Component()
            : base(
                "Deconstruct FDM Toolpath",
                "Decon FDM TP",
                "Breaks an FDM toolpath into its native geometry, per-vertex data, and per-segment channels for debugging.",
                "Toolpaths",
                "Utils")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access means SolveInstance runs once per incoming toolpath.
            pManager.AddParameter(
                new ToolpathParameter(),
                "Toolpath",
                "TP",
                "Toolpath to deconstruct.",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// SolveInstance writes outputs by position from 0 to 12, so inserting or reordering an
        /// output here shifts every later DA.Set call.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Path",
                "Path",
                "Toolpath geometry (polyline curve).",
                GH_ParamAccess.item);

            pManager.AddPointParameter(
                "Vertices",
                "V",
                "Polyline vertices in model space.",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Segment Lengths",
                "SegLen",
                "Per-segment lengths (mm).",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Segment Channel Names",
                "SegNames",
                "Names of per-segment channels stored on the toolpath.",
                GH_ParamAccess.list);

            // Branch {i} holds the values of the channel whose name is at index i of SegNames.
            pManager.AddNumberParameter(
                "Segment Channel Values",
                "SegValues",
                "Per-segment channel values. Each branch corresponds to a channel.",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "Vertex Scalar Names",
                "VertScalarNames",
                "Names of per-vertex scalar arrays on the toolpath.",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Vertex Scalar Values",
                "VertScalarValues",
                "Per-vertex scalar values. Each branch corresponds to a scalar channel.",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "Vertex Vector Names",
                "VertVectorNames",
                "Names of per-vertex vector arrays on the toolpath.",
                GH_ParamAccess.list);

            pManager.AddVectorParameter(
                "Vertex Vector Values",
                "VertVectorValues",
                "Per-vertex vectors. Each branch corresponds to a vector channel.",
                GH_ParamAccess.tree);

            pManager.AddTextParameter(
                "Metadata",
                "Metadata",
                "Metadata entries stored on the toolpath.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Parameters",
                "Parameters",
                "Toolpath parameter overrides.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Errors",
                "Errors",
                "Errors recorded on the toolpath.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Warnings",
                "Warnings",
                "Warnings recorded on the toolpath.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            ToolpathGoo goo = null;
            // A failed read, a null goo or an empty wrapped value stops the solve with an error
            // and sets no outputs.
            if (!DA.GetData(0, ref goo) || goo?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Valid toolpath input is required.");
                return;
            }

            var toolpath = goo.Value;
            // The polyline is requested at the toolpath's own SegmentLength, so vertex count and
            // the per-vertex length checks below depend on that setting.
            var polyline = toolpath.GetCachedPolyline(toolpath.SegmentLength);
            // Fewer than two points gives no segment, so a curve and lengths could not be built.
            if (polyline == null || polyline.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unable to derive polyline representation of the toolpath.");
                return;
            }

            var curve = new PolylineCurve(polyline);
            DA.SetData(0, curve);
            DA.SetDataList(1, polyline);

            // SegmentCount is one less than the point count, and segment i runs from vertex i to
            // vertex i+1; five vertices give four lengths.
            var segmentLengths = new List<double>(polyline.SegmentCount);
            for (var i = 0; i < polyline.SegmentCount; i++)
            {
                segmentLengths.Add(
                    polyline[i].DistanceTo(polyline[i + 1]));
            }

            DA.SetDataList(2, segmentLengths);

            // Segment channels
            var segmentNames = new List<string>();
            var segmentValues = new GH_Structure<GH_Number>();
            if (toolpath.SegmentChannels != null)
            {
                // The branch index advances for every channel, including null ones, so channel
                // names and branch numbers stay aligned. A null channel adds a name but no items.
                int branchIndex = 0;
                foreach (var channel in toolpath.SegmentChannels)
                {
                    segmentNames.Add(channel.Key);
                    var path = new GH_Path(branchIndex++);

                    var values = channel.Value ?? Array.Empty<double>();
                    foreach (var value in values)
                    {
                        segmentValues.Append(new GH_Number(value), path);
                    }
                }
            }

            DA.SetDataList(3, segmentNames);
            DA.SetDataTree(4, segmentValues);

            // Vertex arrays (from Parameters & Metadata)
            var vertexScalarNames = new List<string>();
            var vertexScalarValues = new GH_Structure<GH_Number>();
            var vertexVectorNames = new List<string>();
            var vertexVectorValues = new GH_Structure<GH_Vector>();

            // Parameters are scanned before Metadata, which fixes the branch numbering. A key
            // found in both dictionaries appears twice in the name lists.
            ExtractVertexArrays(
                toolpath.Parameters,
                polyline.Count,
                vertexScalarNames,
                vertexScalarValues,
                vertexVectorNames,
                vertexVectorValues);

            ExtractVertexArrays(
                toolpath.Metadata,
                polyline.Count,
                vertexScalarNames,
                vertexScalarValues,
                vertexVectorNames,
                vertexVectorValues);

            DA.SetDataList(5, vertexScalarNames);
            DA.SetDataTree(6, vertexScalarValues);
            DA.SetDataList(7, vertexVectorNames);
            DA.SetDataTree(8, vertexVectorValues);

            // Generic dictionaries (stringified)
            DA.SetDataList(9, FormatDictionary(toolpath.Metadata));
            DA.SetDataList(10, FormatDictionary(toolpath.Parameters));
            // Null error or warning lists become empty lists, so the outputs are cleared and not
            // left stale.
            DA.SetDataList(11, toolpath.Errors ?? new List<string>());
            DA.SetDataList(12, toolpath.Warnings ?? new List<string>());
        }

        /// <summary>
        /// An entry counts as per-vertex data only if it is a double, float or Vector3d array or
        /// list whose length equals the vertex count. With 10 vertices, a double[10] becomes a
        /// scalar branch, while a double[9], which is per-segment sized, is skipped. Every other
        /// value type is ignored. Results are appended to the caller's lists and trees.
        /// </summary>
        private static void ExtractVertexArrays(
            Dictionary<string, object> source,
            int vertexCount,
            List<string> scalarNames,
            GH_Structure<GH_Number> scalarTree,
            List<string> vectorNames,
            GH_Structure<GH_Vector> vectorTree)
        {
            if (source == null || source.Count == 0)
                return;

            foreach (var entry in source)
            {
                object value = entry.Value;

                switch (value)
                {
                    // A double[] is caught here before the IList<double> case, which it would also
                    // match.
                    case double[] doubleArray when doubleArray.Length == vertexCount:
                        AppendScalars(entry.Key, doubleArray, scalarNames, scalarTree);
                        break;

                    case float[] floatArray when floatArray.Length == vertexCount:
                        // Float arrays are widened to double so every scalar output uses
                        // GH_Number.
                        var convertedFloat = floatArray.Select(f => (double)f).ToArray();
                        AppendScalars(entry.Key, convertedFloat, scalarNames, scalarTree);
                        break;

                    case IList<double> doubleList when doubleList.Count == vertexCount:
                        AppendScalars(entry.Key, doubleList.ToArray(), scalarNames, scalarTree);
                        break;

                    case Vector3d[] vectorArray when vectorArray.Length == vertexCount:
                        AppendVectors(entry.Key, vectorArray, vectorNames, vectorTree);
                        break;

                    case IList<Vector3d> vectorList when vectorList.Count == vertexCount:
                        AppendVectors(entry.Key, vectorList.ToArray(), vectorNames, vectorTree);
                        break;

                    // Entries that match no case, or have the wrong length, are skipped and add
                    // neither a name nor a branch.
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// The branch index is taken from the name count after adding the name, so it always equals
        /// that name's position. For example, two scalars from Parameters get {0} and {1}, and a
        /// scalar from Metadata then gets {2}.
        /// </summary>
        private static void AppendScalars(
            string name,
            double[] values,
            List<string> names,
            GH_Structure<GH_Number> tree)
        {
            names.Add(name);
            var path = new GH_Path(names.Count - 1);
            foreach (var value in values)
            {
                tree.Append(new GH_Number(value), path);
            }
        }

        /// <summary>
        /// Same numbering as AppendScalars, kept in its own list and tree, so vector branches start
        /// again at {0}.
        /// </summary>
        private static void AppendVectors(
            string name,
            Vector3d[] values,
            List<string> names,
            GH_Structure<GH_Vector> tree)
        {
            names.Add(name);
            var path = new GH_Path(names.Count - 1);
            foreach (var value in values)
            {
                tree.Append(new GH_Vector(value), path);
            }
        }

        /// <summary>
        /// Returns no lines for a null or empty dictionary. Otherwise it returns one "key: value"
        /// line per entry, in the dictionary's enumeration order.
        /// </summary>
        private static IEnumerable<string> FormatDictionary(Dictionary<string, object> dict)
        {
            if (dict == null || dict.Count == 0)
            {
                return Enumerable.Empty<string>();
            }

            // Invariant culture keeps a period as the decimal separator whatever the machine
            // locale.
            var culture = CultureInfo.InvariantCulture;
            var entries = new List<string>(dict.Count);

            foreach (var kvp in dict)
            {
                var key = kvp.Key;
                var valueText = FormatValue(kvp.Value, culture);
                entries.Add($"{key}: {valueText}");
            }

            return entries;
        }

        /// <summary>
        /// Numbers are printed with "G4", which keeps four significant digits: 3.14159 becomes
        /// "3.142", and 12345.6 becomes "1.235E+04". The cases are tested in order, so double[] and
        /// List&lt;double&gt; take the IEnumerable&lt;double&gt; branch and print as "[a, b, ...]".
        /// Vectors print as "(x,y,z)". Anything else, including strings, falls back to ToString().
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
                case IEnumerable<double> doubleEnumerable:
                    return "[" + string.Join(", ", doubleEnumerable.Select(v => v.ToString("G4", culture))) + "]";
                case IEnumerable<float> floatEnumerable:
                    return "[" + string.Join(", ", floatEnumerable.Select(v => v.ToString("G4", culture))) + "]";
                case IEnumerable<Vector3d> vectorEnumerable:
                    return "[" + string.Join(", ", vectorEnumerable.Select(v => $"({v.X.ToString("G4", culture)},{v.Y.ToString("G4", culture)},{v.Z.ToString("G4", culture)})")) + "]";
                default:
                    return value.ToString();
            }
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Core_DeconstructToolpath_icon;

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// it breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("{C0D50420-7F2C-4DB6-920C-200971B4F172}");

        /// <summary>
        /// Tertiary exposure places the component in the third group of the Utils panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
