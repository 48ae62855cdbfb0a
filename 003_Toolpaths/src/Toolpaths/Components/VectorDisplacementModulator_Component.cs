/*
 * Displaces the vertices of polyline toolpaths by per-vertex vectors, for a single toolpath or for
 * each toolpath in an operation. SolveInstance reads and clamps the inputs and then dispatches.
 * ApplyToToolpath maps the vectors onto vertices one axis at a time through ModulatorUtils and
 * scales them by an optional mask. It then recovers the undisplaced base vertices and any earlier
 * displacement from the toolpath's Parameters dictionary, combines old and new displacement, and
 * rebuilds the polyline from the base. It writes both arrays back so that a later run measures
 * from the same base. Warnings and errors go both to the component's runtime messages and to the
 * toolpath's own lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Collections;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using ModulatorUtils = Toolpaths.Core.ModulatorUtils;

namespace Toolpaths.Components
{
    /// <summary>
    /// Modifies geometric coordinates (XYZ) of toolpath vertices using per-vertex displacement vectors.
    /// </summary>
    public class VectorDisplacementModulator_Component : GH_Component
    {
        /// <summary>
        /// Parameters key holding the undisplaced vertices; ResolveExistingState reads it and
        /// StoreState writes it.
        /// </summary>
        private const string BaseKey = "vector.displacement.base";
        /// <summary>
        /// Parameters key holding the total displacement currently applied, stored one vector per
        /// vertex.
        /// </summary>
        private const string CurrentKey = "vector.displacement.current";
        /// <summary>
        /// Must match the position at which Mask is registered (fifth input), since SolveInstance
        /// uses it to test whether anything is wired.
        /// </summary>
        private const int MaskInputIndex = 4;

        public VectorDisplacementModulator_Component()
            : base(
                "Modulator: Vector Displacement",
                "Mod VDisp",
                "Applies per-vertex displacement vectors to a Toolpath or to every Toolpath in an Operation.",
                "Toolpaths",
                "Modulators")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Displacements", "D", "Displacement vector per vertex (list) or single constant.", GH_ParamAccess.list);
            // SolveInstance clamps whatever integer arrives here into the range 0 to 5 before
            // casting.
            pManager.AddIntegerParameter("Vertex Mapping Strategy", "VMS", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, (int)ModulatorUtils.VertexMappingStrategy.Constant);
            pManager.AddIntegerParameter("Mode", "M", "Displacement mode (0=Replace existing displacement, 1=Add to existing displacement).", GH_ParamAccess.item, (int)DisplacementMode.Replace);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied displacement.", GH_ParamAccess.list);

            // Only the mask is optional; SolveInstance detects its use by checking the input's
            // wired sources rather than by the data it retrieves.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo input = null;
            if (!DA.GetData(0, ref input))
            {
                return;
            }

            List<Vector3d> values = new();
            DA.GetDataList(1, values);

            int strategyInt = (int)ModulatorUtils.VertexMappingStrategy.Constant;
            DA.GetData(2, ref strategyInt);
            // Out-of-range input is clamped rather than rejected, e.g. 9 becomes 5
            // (Normalized-Interpolated) and -2 becomes 0 (Constant).
            strategyInt = Math.Max(0, Math.Min(5, strategyInt));
            ModulatorUtils.VertexMappingStrategy strategy = (ModulatorUtils.VertexMappingStrategy)strategyInt;

            int modeInt = (int)DisplacementMode.Replace;
            DA.GetData(3, ref modeInt);
            // Clamped to 0..1 using Add as the upper bound, so any value of 1 or more means Add.
            modeInt = Math.Max(0, Math.Min((int)DisplacementMode.Add, modeInt));
            DisplacementMode mode = (DisplacementMode)modeInt;

            List<double> maskValues = new();
            // When nothing is wired, maskValues stays empty and the false flag lets
            // ResolveMaskPerVertex treat the mask as absent.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(4, maskValues);
            }

            if (input is ToolpathGoo tgoo)
            {
                ToolpathGoo output = ApplyToToolpath(tgoo, values, strategy, mode, maskValues, maskProvided);
                DA.SetData(0, output);
                return;
            }

            if (input is OperationGoo ogoo)
            {
                OperationGoo output = ApplyToOperation(ogoo, values, strategy, mode, maskValues, maskProvided);
                DA.SetData(0, output);
                return;
            }

            // Any other goo type produces no output, only this error.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.");
        }

        private ToolpathGoo ApplyToToolpath(
            ToolpathGoo tgoo,
            IList<Vector3d> values,
            ModulatorUtils.VertexMappingStrategy vms,
            DisplacementMode mode,
            IList<double> maskValues,
            bool maskProvided)
        {
            // All edits below go to tp; only the non-polyline case returns the incoming tgoo
            // itself.
            ToolpathData tp = tgoo.Value.Duplicate();

            // Only PolylineCurve geometry is displaced, because displacement is defined per
            // polyline vertex.
            if (tp.PathGeometry is not PolylineCurve pc)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying displacement.");
                return tgoo;
            }

            Polyline polyline = pc.ToPolyline();
            // An empty polyline or an empty vector list returns the toolpath unchanged, with no
            // displacement state stored.
            if (polyline.Count == 0)
            {
                return new ToolpathGoo(tp);
            }

            if (values == null || values.Count == 0)
            {
                return new ToolpathGoo(tp);
            }

            List<string> warnings = new();
            List<string> errors = new();
            Vector3d[] mapped = MapVectorsToVerticesSafe(values, polyline, vms, warnings, errors);

            foreach (string warning in warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                tp.Warnings.Add(warning);
            }

            // Errors are reported after warnings and stop processing; the returned toolpath
            // carries them in its Errors list.
            if (errors.Any())
            {
                foreach (string error in errors)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    tp.Errors.Add(error);
                }
                return new ToolpathGoo(tp);
            }

            if (mapped == null)
            {
                return new ToolpathGoo(tp);
            }

            List<string> maskWarnings = new();
            // Per-vertex attenuation factors; null means no attenuation. For example, a factor of
            // 0.5 turns a mapped vector (2,0,0) into (1,0,0).
            double[] maskFactors = ModulatorUtils.ResolveMaskPerVertex(polyline, maskValues, maskProvided, maskWarnings);
            foreach (string warning in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                tp.Warnings.Add(warning);
            }

            if (maskFactors != null)
            {
                // Uses the shorter length so that mismatched arrays cannot overrun; any vertex
                // beyond the mask keeps its full vector.
                int count = Math.Min(mapped.Length, maskFactors.Length);
                for (int i = 0; i < count; i++)
                {
                    mapped[i] *= maskFactors[i];
                }
            }

            List<string> resolutionWarnings = new();
            ResolveExistingState(
                tp,
                polyline,
                out Point3d[] baseVertices,
                out Vector3d[] previousDisplacement,
                resolutionWarnings);
            foreach (string warning in resolutionWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                tp.Warnings.Add(warning);
            }

            // In Add mode the new vectors stack on the stored displacement; in Replace mode they
            // supersede it.
            Vector3d[] finalDisplacement = CombineDisplacements(mapped, previousDisplacement, mode);

            // A closed polyline repeats its first vertex at the end, so the last vertex takes the
            // first's displacement to keep the curve closed. For example, a closed square of 5
            // vertices gives index 4 the vector of index 0.
            if (polyline.IsClosed && finalDisplacement.Length > 1)
            {
                finalDisplacement[^1] = finalDisplacement[0];
            }

            Point3d[] updated = new Point3d[polyline.Count];
            for (int i = 0; i < polyline.Count; i++)
            {
                // Points are rebuilt from the base, not from the current geometry. Example: base
                // (0,0,0), stored displacement (0,0,1), new vector (0,0,2) gives (0,0,2) in
                // Replace mode and (0,0,3) in Add mode.
                updated[i] = baseVertices[i] + finalDisplacement[i];
            }

            Polyline modified = new(updated);
            tp.PathGeometry = new PolylineCurve(modified);
            // Saves the base and the total displacement so that the next modulator run can resolve
            // them.
            StoreState(tp, baseVertices, finalDisplacement);

            return new ToolpathGoo(tp);
        }

        private OperationGoo ApplyToOperation(
            OperationGoo ogoo,
            IList<Vector3d> values,
            ModulatorUtils.VertexMappingStrategy vms,
            DisplacementMode mode,
            IList<double> maskValues,
            bool maskProvided)
        {
            OperationData op = ogoo.Value.Duplicate();
            // Each toolpath is processed independently with the same inputs; a non-polyline
            // toolpath is kept as it was, and an error is added for it.
            for (int i = 0; i < op.Toolpaths.Count; i++)
            {
                ToolpathGoo updated = ApplyToToolpath(op.Toolpaths[i], values, vms, mode, maskValues, maskProvided);
                op.Toolpaths[i] = updated;
            }

            return new OperationGoo(op);
        }

        /// <summary>
        /// Splits the vectors into X, Y and Z lists, maps each through MapValuesToVertices with the
        /// same strategy, and recombines them per vertex. An ArgumentException from the mapping
        /// becomes an error entry and a null result.
        /// </summary>
        private Vector3d[] MapVectorsToVerticesSafe(
            IList<Vector3d> values,
            Polyline polyline,
            ModulatorUtils.VertexMappingStrategy strategy,
            IList<string> warnings,
            IList<string> errors)
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }

            try
            {
                int vertexCount = polyline.Count;

                // OneToOne needs an exact count: for example, 9 vectors on a 10-vertex polyline
                // produce an error and no mapping.
                if (strategy == ModulatorUtils.VertexMappingStrategy.OneToOne && values.Count != vertexCount)
                {
                    if (errors != null)
                    {
                        errors.Add($"OneToOne mapping requires exactly {vertexCount} vectors (vertex count), got {values.Count}.");
                    }
                    return null;
                }

                if (strategy == ModulatorUtils.VertexMappingStrategy.Constant && values.Count > 1 && warnings != null)
                {
                    warnings.Add($"Constant mapping uses the first vector ({values[0]}) and ignores the remaining {values.Count - 1} value(s).");
                }

                if ((strategy == ModulatorUtils.VertexMappingStrategy.Wrap || strategy == ModulatorUtils.VertexMappingStrategy.RepeatLast)
                    && values.Count > vertexCount && warnings != null)
                {
                    warnings.Add($"Vector count ({values.Count}) exceeds vertex count ({vertexCount}); extra vectors will be ignored in {strategy} mapping.");
                }

                List<double> xValues = values.Select(v => v.X).ToList();
                List<double> yValues = values.Select(v => v.Y).ToList();
                List<double> zValues = values.Select(v => v.Z).ToList();

                List<double> mappedX = ModulatorUtils.MapValuesToVertices(xValues, polyline, strategy);
                List<double> mappedY = ModulatorUtils.MapValuesToVertices(yValues, polyline, strategy);
                List<double> mappedZ = ModulatorUtils.MapValuesToVertices(zValues, polyline, strategy);

                // Indexing assumes each mapped axis list has at least vertexCount entries.
                Vector3d[] mapped = new Vector3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    mapped[i] = new Vector3d(mappedX[i], mappedY[i], mappedZ[i]);
                }
                return mapped;
            }
            catch (ArgumentException ex)
            {
                if (errors != null)
                {
                    errors.Add(ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Chooses the base vertices and the previous displacement from three cases. A stored base
        /// wins; with no base but a stored displacement, the base is reconstructed by subtraction.
        /// With neither, the current geometry is the base and the previous displacement is zero.
        /// </summary>
        private void ResolveExistingState(
            ToolpathData tp,
            Polyline polyline,
            out Point3d[] baseVertices,
            out Vector3d[] previousDisplacement,
            IList<string> warnings)
        {
            int vertexCount = polyline.Count;
            previousDisplacement = null;
            Point3d[] storedBase = null;

            // Stored displacement is reused only when its length matches the current vertex count,
            // so tessellation changes upstream discard it.
            if (tp.Parameters != null && tp.Parameters.TryGetValue(CurrentKey, out object currentObj) && currentObj is Vector3d[] cachedCurrent)
            {
                if (cachedCurrent.Length == vertexCount)
                {
                    previousDisplacement = (Vector3d[])cachedCurrent.Clone();
                }
                else if (warnings != null)
                {
                    warnings.Add($"Existing displacement length ({cachedCurrent.Length}) does not match vertex count ({vertexCount}); ignoring stored displacement.");
                }
            }

            if (tp.Parameters != null && tp.Parameters.TryGetValue(BaseKey, out object baseObj) && baseObj is Point3d[] cachedBase)
            {
                if (cachedBase.Length == vertexCount)
                {
                    storedBase = (Point3d[])cachedBase.Clone();
                }
                else if (warnings != null)
                {
                    warnings.Add($"Stored base vertex count ({cachedBase.Length}) does not match current vertex count ({vertexCount}); using current geometry as base.");
                }
            }

            if (storedBase != null)
            {
                baseVertices = storedBase;
                // With a valid base but no usable displacement, the previous displacement is zero,
                // so Add behaves like Replace.
                previousDisplacement ??= new Vector3d[vertexCount];
                return;
            }

            if (previousDisplacement != null)
            {
                baseVertices = new Point3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // Recovers the base by subtracting the applied displacement, e.g. a vertex at
                    // (0,0,3) with stored displacement (0,0,1) gives base (0,0,2).
                    baseVertices[i] = polyline[i] - previousDisplacement[i];
                }
                return;
            }

            baseVertices = polyline.ToArray();
            previousDisplacement = new Vector3d[vertexCount];
        }

        /// <summary>
        /// Returns a new array. It sums per vertex only in Add mode with a matching-length previous
        /// array; otherwise it copies mapped unchanged.
        /// </summary>
        private Vector3d[] CombineDisplacements(Vector3d[] mapped, Vector3d[] previous, DisplacementMode mode)
        {
            Vector3d[] output = new Vector3d[mapped.Length];

            if (mode == DisplacementMode.Add && previous != null && previous.Length == mapped.Length)
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    output[i] = previous[i] + mapped[i];
                }
            }
            else
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    output[i] = mapped[i];
                }
            }

            return output;
        }

        /// <summary>
        /// Overwrites both keys with copies of the arrays, creating the Parameters dictionary if it
        /// is null.
        /// </summary>
        private void StoreState(ToolpathData tp, Point3d[] baseVertices, Vector3d[] displacement)
        {
            tp.Parameters ??= new Dictionary<string, object>();
            Point3d[] baseCopy = new Point3d[baseVertices.Length];
            baseVertices.CopyTo(baseCopy, 0);

            Vector3d[] displacementCopy = new Vector3d[displacement.Length];
            displacement.CopyTo(displacementCopy, 0);

            tp.Parameters[BaseKey] = baseCopy;
            tp.Parameters[CurrentKey] = displacementCopy;
        }

        /// <summary>
        /// Numeric values match the integer Mode input; Add also serves as the clamp ceiling in
        /// SolveInstance.
        /// </summary>
        private enum DisplacementMode
        {
            Replace = 0,
            Add = 1
        }

        protected override Bitmap Icon => null;

        /// <summary>
        /// Grasshopper identifies the component by this GUID, so saved definitions resolve it only
        /// while it stays the same.
        /// </summary>
        public override Guid ComponentGuid => new("4baf4a5d-0fad-4f2e-95c7-2a7d1c0cf8b4");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
