/*
 * Grasshopper component that moves the vertices of a polyline toolpath by per-vertex vectors.
 * SolveInstance reads and clamps the inputs and reads the Mask only when it is wired, then passes
 * everything to ApplyToToolpath. ApplyToToolpath maps the vectors onto vertices one axis at a
 * time, scales them by the mask, and adds them to a set of base vertices. The base vertices and
 * the previous total displacement are read from the toolpath's Parameters under two keys, and
 * StoreState writes both keys back after each run. Because of this, a later run measures its
 * offset from the undisplaced geometry instead of from already-moved points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Goo;
using Toolpaths.Core;

namespace Toolpaths.Components
{
    /// <summary>
    /// Applies displacement vectors to toolpath polyline vertices, supporting Replace and Add modes.
    /// </summary>
    public class VectorDisplacementModulator_Component : GH_Component
    {
        /// <summary>
        /// Both keys live in ToolpathData.Parameters. BaseKey holds the undisplaced vertices and
        /// CurrentKey holds the total displacement last applied. StoreState always writes the two
        /// keys together.
        /// </summary>
        private const string BaseKey = "vector.displacement.base";
        private const string CurrentKey = "vector.displacement.current";
        /// <summary>
        /// Must equal the Mask input's position in RegisterInputParams, which is the fifth input at
        /// index 4, because SolveInstance uses it to inspect that parameter's wires.
        /// </summary>
        private const int MaskInputIndex = 4;

        /// <summary>
        /// The integer values match what the Mode input accepts, and SolveInstance clamps that
        /// input into this range.
        /// </summary>
        private enum DisplacementMode
        {
            Replace = 0,
            Add = 1
        }

        public VectorDisplacementModulator_Component()
            : base("Modulator: Vector Displacement", "Mod VDisp",
                "Applies per-vertex displacement vectors to a Toolpath.",
                "Toolpaths", "Modulators")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath to modulate.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Vectors", "Vec", "Displacement vector per vertex (list) or single constant.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Vertex Mapping", "VMap", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, (int)ModulatorUtils.VertexMappingStrategy.Wrap);
            pManager.AddIntegerParameter("Mode", "M", "Displacement mode (0=Replace existing displacement, 1=Add to existing displacement).", GH_ParamAccess.item, (int)DisplacementMode.Replace);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied displacement.", GH_ParamAccess.list);
            // ParamCount - 1 refers to whichever parameter was registered last, so this line must
            // stay directly after the Mask registration.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T", "Modulated Toolpath.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo tpGoo = null;
            // With no toolpath, the component returns early and sets no output.
            if (!DA.GetData(0, ref tpGoo)) return;

            List<Vector3d> vectors = new List<Vector3d>();
            // The result of this call is ignored, so an empty list is allowed through and is
            // handled later as "return the toolpath unchanged".
            DA.GetDataList(1, vectors);

            int roundingInt = (int)ModulatorUtils.VertexMappingStrategy.Wrap;
            DA.GetData(2, ref roundingInt);
            // Out-of-range mapping values snap to the nearest end: 7 becomes 5
            // (Normalized-Interpolated) and -1 becomes 0 (Constant).
            roundingInt = Math.Max(0, Math.Min(5, roundingInt));
            var vms = (ModulatorUtils.VertexMappingStrategy)roundingInt;

            int modeInt = (int)DisplacementMode.Replace;
            DA.GetData(3, ref modeInt);
            // Any value of 1 or more, for example 3, selects Add; any value of 0 or less selects
            // Replace.
            modeInt = Math.Max(0, Math.Min(1, modeInt));
            DisplacementMode mode = (DisplacementMode)modeInt;

            List<double> maskValues = new List<double>();
            // Counts as provided only when at least one source is wired, which lets
            // ResolveMaskPerVertex tell an unconnected Mask apart from a wired mask that is empty.
            bool maskProvided = this.Params.Input.Count > MaskInputIndex && this.Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(MaskInputIndex, maskValues);
            }

            // Goo of any other type produces an error and sets no output.
            if (tpGoo is ToolpathGoo tGoo)
            {
                var modified = ApplyToToolpath(tGoo, vectors, vms, mode, maskValues, maskProvided);
                DA.SetData(0, modified);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.");
            }
        }

        private ToolpathGoo ApplyToToolpath(
            ToolpathGoo tgoo,
            IList<Vector3d> values,
            ModulatorUtils.VertexMappingStrategy vms,
            DisplacementMode mode,
            IList<double> maskValues,
            bool maskProvided)
        {
            // All edits below go to the duplicate c, not to tgoo.Value.
            var c = tgoo.Value.Duplicate();

            if (!(c.PathGeometry is PolylineCurve pc))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying displacement.");
                // Returns the original goo, not c, so this error is shown on the component but is
                // not added to the toolpath's Errors list.
                return tgoo;
            }

            var pl = pc.ToPolyline();
            // An empty polyline has nothing to displace, so the duplicate is returned as it is.
            if (pl.Count == 0) return new ToolpathGoo(c);

            // If no vectors provided, return unchanged
            if (values == null || values.Count == 0) return new ToolpathGoo(c);

            // Validate inputs using ModulatorUtils patterns
            var warnings = new List<string>();
            var errors = new List<string>();

            // Map vectors to vertices (handles validation and rounding like other modulators)
            var mapped = MapVectorsToVerticesSafe(values, pl, vms, warnings, errors);

            // Transfer warnings
            foreach (var w in warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                c.Warnings.Add(w);
            }

            if (errors.Any())
            {
                foreach (var err in errors)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, err);
                    c.Errors.Add(err);
                }
                return new ToolpathGoo(c);
            }

            // MapVectorsToVerticesSafe returns null without recording an error only when the
            // values are empty, a case already handled above, so this line is a guard.
            if (mapped == null) return new ToolpathGoo(c);

            var maskWarnings = new List<string>();
            // A null result means no attenuation is applied.
            var maskPerVertex = ModulatorUtils.ResolveMaskPerVertex(pl, maskValues, maskProvided, maskWarnings);
            foreach (var w in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                c.Warnings.Add(w);
            }

            if (maskPerVertex != null)
            {
                // Only the overlapping range is scaled, and any further vertices keep their full
                // vector. For example, a mask of 0.5 turns (2,0,0) into (1,0,0).
                int maskCount = Math.Min(mapped.Length, maskPerVertex.Length);
                for (int i = 0; i < maskCount; i++)
                {
                    mapped[i] *= maskPerVertex[i];
                }
            }

            // Resolve base vertices and previous displacement using stored state when available
            var stateWarnings = new List<string>();
            // Must run before CombineDisplacements, because Add mode needs the previous
            // displacement this call produces.
            ResolveExistingState(c, pl, out var baseVertices, out var previousDisplacement, stateWarnings);
            foreach (var w in stateWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                c.Warnings.Add(w);
            }

            // Combine displacement relative to base vertices
            var finalDisplacement = CombineDisplacements(mapped, previousDisplacement, mode);

            // For closed polylines, ensure first and last are identical
            if (pl.IsClosed && finalDisplacement.Length > 1)
            {
                // On a closed polyline the last vertex repeats the first. If the two were given
                // different vectors, for example under Wrap, the curve would open, so the last
                // vector is copied from the first.
                finalDisplacement[finalDisplacement.Length - 1] = finalDisplacement[0];
            }

            // Build new vertices and polyline
            var newVertices = new Point3d[pl.Count];
            for (int i = 0; i < pl.Count; i++)
            {
                // The offset is always applied to the base vertices, not to the current ones.
                // Example: base (0,0,0), previous (1,0,0), new (2,0,0) gives (2,0,0) in Replace
                // and (3,0,0) in Add, and running Replace again with the same input gives the same
                // result.
                newVertices[i] = baseVertices[i] + finalDisplacement[i];
            }

            var newPl = new Polyline(newVertices);
            // StoreState below saves finalDisplacement, which already includes the mask, so a
            // later Add run builds on the attenuated values.
            c.PathGeometry = new PolylineCurve(newPl);

            // Persist state for future edits
            StoreState(c, baseVertices, finalDisplacement);

            // Return visible output
            return new ToolpathGoo(c);
        }

        /// <summary>
        /// Validated version of MapVectorsToVertices with warning/error collection
        /// </summary>
        private Vector3d[] MapVectorsToVerticesSafe(
            IList<Vector3d> values,
            Polyline polyline,
            ModulatorUtils.VertexMappingStrategy strategy,
            IList<string> warnings,
            IList<string> errors)
        {
            // Returns null so that ApplyToToolpath leaves the geometry unchanged.
            if (values == null || values.Count == 0)
            {
                return null;
            }

            try
            {
                int vertexCount = polyline.Count;

                // For OneToOne strategy, check if counts match exactly
                if (strategy == ModulatorUtils.VertexMappingStrategy.OneToOne)
                {
                    if (values.Count != vertexCount)
                    {
                        // Example: a polyline with 5 vertices and 4 vectors records this error,
                        // returns null, and the caller returns the toolpath without any
                        // displacement.
                        errors?.Add($"OneToOne mapping requires exactly {vertexCount} vectors (vertex count), got {values.Count}.");
                        return null;
                    }
                }

                // For Constant strategy, warn when more than one vector is given
                if (strategy == ModulatorUtils.VertexMappingStrategy.Constant && values.Count > 1)
                {
                    // Only a warning is given here; the mapping itself is done by the shared
                    // helper below.
                    warnings?.Add($"Constant mapping uses the first vector ({values[0]}) and ignores the remaining {values.Count - 1} value(s).");
                }

                // For other strategies, check for potential issues
                if ((strategy == ModulatorUtils.VertexMappingStrategy.Wrap ||
                     strategy == ModulatorUtils.VertexMappingStrategy.RepeatLast) &&
                    values.Count > vertexCount)
                {
                    // Wrap and RepeatLast use at most one vector per vertex, so any vectors past
                    // the vertex count are dropped.
                    warnings?.Add($"Vector count ({values.Count}) exceeds vertex count ({vertexCount}); extra vectors will be ignored in {strategy} mapping.");
                }

                // Convert vectors into component lists and map each axis using the shared helper
                var xs = values.Select(v => v.X).ToList();
                var ys = values.Select(v => v.Y).ToList();
                var zs = values.Select(v => v.Z).ToList();

                // X, Y and Z are mapped separately with the same strategy, so the interpolating
                // strategies blend each component on its own. The loop below reads each result
                // from index 0 to vertexCount - 1.
                var mappedX = ModulatorUtils.MapValuesToVertices(xs, polyline, strategy);
                var mappedY = ModulatorUtils.MapValuesToVertices(ys, polyline, strategy);
                var mappedZ = ModulatorUtils.MapValuesToVertices(zs, polyline, strategy);

                var result = new Vector3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    result[i] = new Vector3d(mappedX[i], mappedY[i], mappedZ[i]);
                }

                return result;
            }
            catch (ArgumentException ex)
            {
                // Only ArgumentException is turned into an error message. Any other exception type
                // propagates to the caller.
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Extract stored base vertices and previous displacement from toolpath state,
        /// falling back to deriving from current geometry when no state exists.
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
            Point3d[] stateBase = null;

            // Load stored displacement if available
            object storedCurrentObj = null;
            bool hadStoredDisplacement = tp.Parameters != null
                                         && tp.Parameters.TryGetValue(CurrentKey, out storedCurrentObj)
                                         && storedCurrentObj is Vector3d[];

            if (hadStoredDisplacement)
            {
                var storedCurrent = storedCurrentObj as Vector3d[];
                // A stored array whose length differs from the current vertex count cannot be
                // matched to the vertices, so it is ignored and a warning is given.
                if (storedCurrent.Length == vertexCount)
                {
                    // Cloned so that later changes to previousDisplacement cannot alter the array
                    // stored in Parameters.
                    previousDisplacement = (Vector3d[])storedCurrent.Clone();
                }
                else
                {
                    warnings?.Add($"Existing displacement length ({storedCurrent.Length}) does not match vertex count ({vertexCount}); ignoring stored displacement.");
                }
            }

            // Load base vertices if available and valid
            object storedBaseObj = null;
            bool hadStoredBase = tp.Parameters != null
                                 && tp.Parameters.TryGetValue(BaseKey, out storedBaseObj)
                                 && storedBaseObj is Point3d[];

            if (hadStoredBase)
            {
                var storedBase = storedBaseObj as Point3d[];
                // The same length rule applies to the stored base vertices.
                if (storedBase.Length == vertexCount)
                {
                    stateBase = (Point3d[])storedBase.Clone();
                }
                else
                {
                    warnings?.Add($"Stored base vertex count ({storedBase.Length}) does not match current vertex count ({vertexCount}); using current geometry as base.");
                }
            }

            // Decide final base vertices
            if (stateBase != null)
            {
                // When a valid stored base exists, the current polyline positions are not used to
                // pick the base at all.
                baseVertices = stateBase;

                if (previousDisplacement == null)
                {
                    // Have base but no current displacement -> assume previous displacement was zero
                    previousDisplacement = new Vector3d[vertexCount];
                }
            }
            else if (previousDisplacement != null)
            {
                // No stored base, but we do have current state; derive base = current - previous
                baseVertices = new Point3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // The base is rebuilt by taking the previous offset off the current vertex.
                    // Example: a current vertex at (5,0,0) with previous (1,0,0) gives a base of
                    // (4,0,0).
                    baseVertices[i] = polyline[i] - previousDisplacement[i];
                }
            }
            else
            {
                // Fresh start: treat current geometry as base, no previous displacement
                baseVertices = polyline.ToArray();
                // A new Vector3d array is all zeros, so a first run behaves the same in Add and
                // Replace modes.
                previousDisplacement = new Vector3d[vertexCount];
            }
        }


        /// <summary>
        /// Combine newly mapped displacement with prior displacement when adding.
        /// </summary>
        private Vector3d[] CombineDisplacements(
            Vector3d[] mapped,
            Vector3d[] previous,
            DisplacementMode mode)
        {
            var result = new Vector3d[mapped.Length];

            // ResolveExistingState always fills previous with vertexCount entries, so this length
            // check fails only if mapped has a different length. When the check fails, even Add
            // mode falls back to Replace behaviour.
            if (mode == DisplacementMode.Add && previous != null && previous.Length == mapped.Length)
            {
                for (int i = 0; i < mapped.Length; i++)
                    result[i] = previous[i] + mapped[i];
            }
            else
            {
                // Copied into a new array so that the later write to the last element of a closed
                // polyline does not touch mapped.
                for (int i = 0; i < mapped.Length; i++)
                    result[i] = mapped[i];
            }

            return result;
        }

        /// <summary>
        /// Store base vertices and current displacement for future modulations.
        /// </summary>
        private void StoreState(ToolpathData tp, Point3d[] baseVertices, Vector3d[] displacement)
        {
            if (tp.Parameters == null)
                tp.Parameters = new Dictionary<string, object>();

            // Copies are stored so the dictionary does not share arrays with the caller's locals.
            var base2 = new Point3d[baseVertices.Length];
            baseVertices.CopyTo(base2, 0);

            var disp = new Vector3d[displacement.Length];
            displacement.CopyTo(disp, 0);

            // Both keys are overwritten on every run, which replaces any earlier state.
            tp.Parameters[BaseKey] = base2;
            tp.Parameters[CurrentKey] = disp;
        }

        protected override Bitmap Icon => Toolpaths.Properties.Resources.Core_DisplacementModulator_icon;
        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the component type in saved definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4baf4a5d-0fad-4f2e-95c7-2a7d1c0cf8b4");
        /// <summary>
        /// Places the component in the tertiary section of its panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
