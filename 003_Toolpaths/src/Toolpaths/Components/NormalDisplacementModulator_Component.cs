/*
 * Offsets each vertex of a polyline toolpath within a reference plane, perpendicular to the local
 * direction of travel, and accepts either a single toolpath or an operation holding several.
 * SolveInstance reads and clamps the inputs, then sends toolpaths to ApplyToToolpath or operations
 * to ApplyToOperation, which runs ApplyToToolpath on each contained toolpath. ApplyToToolpath maps
 * the distances onto vertices and scales them by an optional mask. It multiplies them by the
 * in-plane normals from ComputeNormals and merges the result with displacement stored on the
 * toolpath's Parameters dictionary. StoreState writes the undisplaced base vertices and the total
 * displacement back under two fixed keys, and ResolveExistingState reads them on a later pass, so
 * repeated runs are measured from the same base instead of compounding on moved geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Rhino.Geometry;
using System.Drawing;
using System.Diagnostics;
namespace Toolpaths.Components
{
    public class NormalDisplacementModulator_Component : GH_Component
    {
        public NormalDisplacementModulator_Component()
            : base(
                "Modulator: Normal Displacement",
                "Mod NDisp",
                "Displaces a toolpath along its local normals derived from a reference plane.",
                "Toolpaths",
                "Modulators")
        {
        }

        /// <summary>
        /// SolveInstance reads the inputs by position (0 input, 1 distances, 2 plane, 3 mapping, 4
        /// mode, 5 mask), so reordering these registrations changes which data each read receives.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Distances", "D", "Displacement distance per vertex (list) or single constant (in model units).", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "P", "Reference plane controlling the normal direction. Defaults to XY plane.", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager.AddIntegerParameter("Vertex Mapping Strategy", "VMS", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, 0);
            pManager.AddIntegerParameter("Mode", "M", "Displacement mode (0=Replace existing displacement, 1=Add to existing displacement).", GH_ParamAccess.item, (int)DisplacementMode.Replace);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied displacement.", GH_ParamAccess.list);
            // The mask is the last input registered, which puts it at index 5 where SolveInstance
            // looks for it.
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo input = null;
            // With no input item the component sets no output and reports nothing.
            if (!DA.GetData(0, ref input))
            {
                return;
            }

            var distances = new List<double>();
            DA.GetDataList(1, distances);

            // WorldXY is the starting value, so it remains the plane whenever input 2 supplies
            // none.
            Plane plane = Plane.WorldXY;
            DA.GetData(2, ref plane);

            int vmsInput = 0;
            DA.GetData(3, ref vmsInput);
            // Clamping keeps the cast inside the six listed strategies; for example 9 becomes 5
            // (Normalized-Interpolated) and -2 becomes 0 (Constant).
            vmsInput = Math.Max(0, Math.Min(5, vmsInput));
            var vms = (ModulatorUtils.VertexMappingStrategy)vmsInput;

            int modeInput = (int)DisplacementMode.Replace;
            DA.GetData(4, ref modeInput);
            // Only 0 and 1 are valid modes, so for example 3 is treated as Add and -1 as Replace.
            modeInput = Math.Max(0, Math.Min(1, modeInput));
            var mode = (DisplacementMode)modeInput;

            var maskValues = new List<double>();
            // The mask counts as provided only when a wire feeds input 5; otherwise a null list
            // and a false flag reach ResolveMaskPerVertex.
            bool maskProvided = Params.Input.Count > 5 && Params.Input[5].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(5, maskValues);
            }

            // Handle Toolpath input
            if (input is ToolpathGoo tgoo)
            {
                var updated = ApplyToToolpath(tgoo, distances, plane, vms, mode, maskProvided ? maskValues : null, maskProvided);
                DA.SetData(0, updated);
                return;
            }

            // Handle Operation input
            if (input is OperationGoo ogoo)
            {
                var updated = ApplyToOperation(ogoo, distances, plane, vms, mode, maskProvided ? maskValues : null, maskProvided);
                DA.SetData(0, updated);
                return;
            }

            // Any other goo type falls through to here, and no output is set.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.");
        }

        /// <summary>
        /// Works on a duplicate, so the upstream toolpath is never edited; the early returns hand
        /// back that duplicate, except for non-polyline geometry, which returns the incoming goo
        /// itself.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(
            ToolpathGoo tgoo,
            IList<double> distances,
            Plane plane,
            ModulatorUtils.VertexMappingStrategy vms,
            DisplacementMode mode,
            IList<double> maskValues,
            bool maskProvided)
        {
            // Clone the toolpath to avoid mutating the upstream object in place
            var tp = tgoo.Value.Duplicate();
            
            // The timings only feed log calls that are passed enabled: false.
            var totalWatch = Stopwatch.StartNew();
            var stepWatch = Stopwatch.StartNew();

            // Ensure we have a polyline to work with
            var polyCurve = tp.PathGeometry as PolylineCurve;
            // Only PolylineCurve geometry is accepted, because vertices are moved one by one; a
            // smooth curve has no vertex list to displace.
            if (polyCurve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying displacement.");
                return tgoo;
            }

            Polyline polyline = polyCurve.ToPolyline();
            // Zero or one vertex gives no tangent to build a normal from, so the copy is returned
            // without displacement or stored state.
            if (polyline.Count <= 1)
            {
                return new ToolpathGoo(tp);
            }

            if (distances == null || distances.Count == 0)
            {
                return new ToolpathGoo(tp);
            }

            // Map distances to vertices
            var mappingWarnings = new List<string>();
            var mappingErrors = new List<string>();
            // A null result together with entries in mappingErrors means the mapping was rejected,
            // for example by a OneToOne count mismatch.
            double[] mappedDistances = MapScalarsToVerticesSafe(distances, polyline, vms, mappingWarnings, mappingErrors);
            
            GlobalDebugger.Log($"[NormalDisplacement] MapScalarsToVerticesSafe: {stepWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);
            stepWatch.Restart();
            
            foreach (var warning in mappingWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                tp.Warnings.Add(warning);
            }
            
            // On any mapping error the geometry is left as it was, and the messages are kept on
            // the toolpath as well as shown on the component.
            if (mappingErrors.Any())
            {
                foreach (var error in mappingErrors)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                    tp.Errors.Add(error);
                }
                return new ToolpathGoo(tp);
            }
            
            if (mappedDistances == null)
            {
                return new ToolpathGoo(tp);
            }

            // Resolve optional mask (polyline segments -> vertices)
            var maskWarnings = new List<string>();
            // The mask may resolve to null, which the loop below treats as no attenuation.
            double[] maskPerVertex = ModulatorUtils.ResolveMaskPerVertex(polyline, maskValues, maskProvided, maskWarnings);
            
            GlobalDebugger.Log($"[NormalDisplacement] ResolveMaskPerVertex: {stepWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);
            stepWatch.Restart();

            foreach (var warning in maskWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                tp.Warnings.Add(warning);
            }

            // Compute normals per vertex based on the reference plane
            var normals = ComputeNormals(polyline, plane);
            
            GlobalDebugger.Log($"[NormalDisplacement] ComputeNormals: {stepWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);
            stepWatch.Restart();

            // Build current displacement vectors for this step
            var currentDisplacement = new Vector3d[polyline.Count];
            // Example: mapped distance 2, mask 0.5 and normal (0,1,0) give a displacement of
            // (0,1,0).
            for (int i = 0; i < polyline.Count; i++)
            {
                double distance = mappedDistances[i];
                // A mask array shorter than the vertex list leaves the remaining vertices at their
                // full mapped distance.
                if (maskPerVertex != null && i < maskPerVertex.Length)
                {
                    distance *= maskPerVertex[i];
                }
                currentDisplacement[i] = normals[i] * distance;
            }

            // Resolve existing state (for Add mode and for stable base positions)
            var stateWarnings = new List<string>();
            Point3d[] baseVertices;
            Vector3d[] previousDisplacement;
            // The base positions come from stored state where available, so the new displacement
            // is applied to the undisplaced vertices rather than to geometry already moved by an
            // earlier pass.
            ResolveExistingState(tp, polyline, out baseVertices, out previousDisplacement, stateWarnings);
            
            GlobalDebugger.Log($"[NormalDisplacement] ResolveExistingState: {stepWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);
            stepWatch.Restart();

            foreach (var warning in stateWarnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                tp.Warnings.Add(warning);
            }

            // Combine displacements based on mode
            var finalDisplacement = CombineDisplacements(
                currentDisplacement,
                previousDisplacement,
                mode);
                
            GlobalDebugger.Log($"[NormalDisplacement] CombineDisplacements: {stepWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);
            stepWatch.Restart();

            // A closed polyline repeats its first point as its last, so copying the displacement
            // keeps the two coincident even when mapped distances differ at the ends, for example
            // under Wrap.
            if (polyline.IsClosed && finalDisplacement.Length > 1)
            {
                // Keep closed shapes closed after displacement
                finalDisplacement[finalDisplacement.Length - 1] = finalDisplacement[0];
            }

            var newVertices = new Point3d[polyline.Count];
            for (int i = 0; i < polyline.Count; i++)
            {
                // Example: base (0,0,0) and final displacement (0,1.5,0) give the vertex
                // (0,1.5,0), however many times Replace mode has run before.
                newVertices[i] = baseVertices[i] + finalDisplacement[i];
            }

            var displacedPolyline = new Polyline(newVertices);
            tp.PathGeometry = new PolylineCurve(displacedPolyline);

            // Persist base + displacement for next runs (using dictionary parameters on ToolpathData)
            StoreState(tp, baseVertices, finalDisplacement);
            
            GlobalDebugger.Log($"[NormalDisplacement] StoreState and rebuild geometry: {stepWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);
            GlobalDebugger.Log($"[NormalDisplacement] Total ApplyToToolpath time: {totalWatch.Elapsed.TotalMilliseconds:F2} ms", enabled: false);

            return new ToolpathGoo(tp);
        }

        private OperationGoo ApplyToOperation(
            OperationGoo ogoo,
            IList<double> distances,
            Plane plane,
            ModulatorUtils.VertexMappingStrategy vms,
            DisplacementMode mode,
            IList<double> maskValues,
            bool maskProvided)
        {
            // Each toolpath maps the distances against its own vertex count, and warnings and
            // errors are raised once per toolpath, so the same message can appear several times.
            var op = ogoo.Value.Duplicate();

            for (int i = 0; i < op.Toolpaths.Count; i++)
            {
                var updated = ApplyToToolpath(op.Toolpaths[i], distances, plane, vms, mode, maskValues, maskProvided);
                op.Toolpaths[i] = updated;
            }

            return new OperationGoo(op);
        }

        /// <summary>
        /// Checks the count rules before delegating to ModulatorUtils, and turns an
        /// ArgumentException from the mapping into an error entry plus a null result; other
        /// exception types propagate.
        /// </summary>
        private double[] MapScalarsToVerticesSafe(IList<double> values, Polyline polyline, ModulatorUtils.VertexMappingStrategy strategy, ICollection<string> warnings, ICollection<string> errors)
        {
            if (values == null || values.Count == 0)
            {
                return null;
            }

            try
            {
                int vertexCount = polyline.Count;

                // A closed polyline counts its repeated closing point, so a closed square needs 5
                // values here, not 4.
                if (strategy == ModulatorUtils.VertexMappingStrategy.OneToOne && values.Count != vertexCount)
                {
                    errors?.Add($"OneToOne mapping requires exactly {vertexCount} values (vertex count), got {values.Count}.");
                    return null;
                }

                // Constant mapping still succeeds with extra values, and only the first value is
                // used.
                if (strategy == ModulatorUtils.VertexMappingStrategy.Constant && values.Count > 1 && warnings != null)
                {
                    warnings.Add($"Constant mapping uses the first value ({values[0]:0.###}) and ignores the remaining {values.Count - 1} value(s).");
                }

                if ((strategy == ModulatorUtils.VertexMappingStrategy.Wrap || strategy == ModulatorUtils.VertexMappingStrategy.RepeatLast) &&
                    values.Count > vertexCount && warnings != null)
                {
                    warnings.Add($"Value count ({values.Count}) exceeds vertex count ({vertexCount}); extra values will be ignored in {strategy} mapping.");
                }

                var mapped = ModulatorUtils.MapValuesToVertices(values, polyline, strategy);
                return mapped.ToArray();
            }
            catch (ArgumentException ex)
            {
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Each normal is the cross product of the plane normal with a tangent from the
        /// neighbouring vertices. For example, on the XY plane a tangent of (1,0,0) gives Z × X =
        /// (0,1,0), the left side of the direction of travel.
        /// </summary>
        private Vector3d[] ComputeNormals(Polyline polyline, Plane plane)
        {
            int count = polyline.Count;
            var normals = new Vector3d[count];

            if (count <= 0)
            {
                return normals;
            }

            bool isClosed = polyline.IsClosed;

            Vector3d planeNormal = plane.Normal;
            // A zero-length plane normal falls back to world Z, so the cross products below still
            // have an axis to work with.
            if (!planeNormal.Unitize())
            {
                planeNormal = Vector3d.ZAxis;
            }

            Vector3d planeX = plane.XAxis;
            if (!planeX.Unitize())
            {
                planeX = Vector3d.XAxis;
            }

            // Fallback axis in case of degenerate tangents
            Vector3d fallbackAxis = Vector3d.CrossProduct(planeX, planeNormal);
            if (!fallbackAxis.Unitize())
            {
                fallbackAxis = planeNormal;
            }

            for (int i = 0; i < count; i++)
            {
                // Select neighboring indices for a smooth tangent estimate
                int prevIdx;
                int nextIdx;

                if (i == 0)
                {
                    // For a closed polyline, count-2 is the last distinct vertex before the
                    // repeated closing point. For an open one, prevIdx 0 turns this into a forward
                    // difference.
                    prevIdx = isClosed && count > 2 ? count - 2 : 0;
                    nextIdx = count > 1 ? 1 : 0;
                }
                else if (i == count - 1)
                {
                    // The closed case uses the same neighbours as vertex 0 (count-2 and 1), so the
                    // closing point gets the same tangent as the start.
                    if (isClosed && count > 2)
                    {
                        prevIdx = count - 2;
                        nextIdx = 1;
                    }
                    else
                    {
                        // For an open polyline the last vertex uses a backward difference to its
                        // predecessor.
                        prevIdx = count - 2;
                        nextIdx = count - 1;
                    }
                }
                else
                {
                    prevIdx = i - 1;
                    nextIdx = i + 1;
                }

                // The tangent collapses when both neighbours coincide, for example at duplicated
                // points or on a two-point closed polyline.
                Vector3d tangent = polyline[nextIdx] - polyline[prevIdx];
                if (!tangent.Unitize())
                {
                    // Fall back to plane X-axis if tangent collapses
                    tangent = planeX;
                }

                // Normal = cross(plane.Normal, tangent) to keep it in-plane and orthogonal to motion
                Vector3d normal = Vector3d.CrossProduct(planeNormal, tangent);
                if (!normal.Unitize())
                {
                    // If still degenerate, try the reversed cross product before using the fallback axis
                    normal = Vector3d.CrossProduct(tangent, planeNormal);
                    if (!normal.Unitize())
                    {
                        normal = fallbackAxis;
                    }
                }

                normals[i] = normal;
            }

            // Ensure closed polylines have consistent first/last normals
            if (isClosed && count > 1)
            {
                // Keeps the repeated closing point's normal identical to the start's, even if a
                // fallback gave vertex 0 a different result.
                normals[count - 1] = normals[0];
            }

            return normals;
        }

        /// <summary>
        /// The stored base is used first when its length matches; if not, the base is rebuilt by
        /// subtracting the stored displacement from the current vertices; failing both, the current
        /// vertices become the base with zero displacement. Stored values of any other type are
        /// ignored without a warning.
        /// </summary>
        private void ResolveExistingState(
            ToolpathData tp,
            Polyline polyline,
            out Point3d[] baseVertices,
            out Vector3d[] previousDisplacement,
            ICollection<string> warnings)
        {
            int vertexCount = polyline.Count;
            previousDisplacement = null;
            Point3d[] existingBase = null;

            // Previous current displacement (for Add mode & inference)
            if (tp.Parameters != null && tp.Parameters.TryGetValue(CurrentKey, out var currentValue))
            {
                if (currentValue is Vector3d[] v3)
                {
                    if (v3.Length == vertexCount)
                    {
                        // Cloning keeps later writes from changing the arrays held in the
                        // dictionary.
                        previousDisplacement = (Vector3d[])v3.Clone();
                    }
                    else if (warnings != null)
                    {
                        warnings.Add($"Existing displacement length ({v3.Length}) does not match vertex count ({vertexCount}); ignoring stored displacement.");
                    }
                }
            }

            // Previously stored base positions
            if (tp.Parameters != null && tp.Parameters.TryGetValue(BaseKey, out var baseValue))
            {
                if (baseValue is Point3d[] p3)
                {
                    if (p3.Length == vertexCount)
                    {
                        existingBase = (Point3d[])p3.Clone();
                    }
                    else if (warnings != null)
                    {
                        warnings.Add($"Stored base vertex count ({p3.Length}) does not match current vertex count ({vertexCount}); using current geometry as base.");
                    }
                }
            }

            if (existingBase != null)
            {
                baseVertices = existingBase;
                // A base without a matching displacement is paired with zeros, so Add mode then
                // adds to nothing.
                if (previousDisplacement == null)
                {
                    previousDisplacement = new Vector3d[vertexCount];
                }

                return;
            }

            // If we have a previous displacement but no stored base, recover base by subtracting it
            if (previousDisplacement != null)
            {
                // Example: current vertex (0,3,0) with stored displacement (0,1,0) gives base
                // (0,2,0).
                baseVertices = new Point3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    baseVertices[i] = polyline[i] - previousDisplacement[i];
                }

                return;
            }

            // First time: use current vertices as base and start with zero displacement
            baseVertices = polyline.ToArray();
            previousDisplacement = new Vector3d[vertexCount];
        }

        /// <summary>
        /// Add mode sums only when the previous array matches in length, and otherwise falls back
        /// to Replace. ResolveExistingState always returns vertexCount entries, so from
        /// ApplyToToolpath Add always sums. Example: previous (0,1,0) plus mapped (0,0.5,0) gives
        /// (0,1.5,0).
        /// </summary>
        private Vector3d[] CombineDisplacements(Vector3d[] mapped, Vector3d[] previous, DisplacementMode mode)
        {
            var result = new Vector3d[mapped.Length];

            if (mode == DisplacementMode.Add && previous != null && previous.Length == mapped.Length)
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    result[i] = previous[i] + mapped[i];
                }
            }
            else
            {
                // Replace mode (or no valid previous displacement for Add mode)
                for (int i = 0; i < mapped.Length; i++)
                {
                    result[i] = mapped[i];
                }
            }

            return result;
        }

        /// <summary>
        /// Creates the dictionary if missing and overwrites both keys. Copies are stored so that
        /// later changes to the working arrays cannot alter the saved state.
        /// </summary>
        private void StoreState(ToolpathData tp, Point3d[] baseVertices, Vector3d[] displacement)
        {
            if (tp.Parameters == null)
            {
                tp.Parameters = new Dictionary<string, object>();
            }

            var baseClone = new Point3d[baseVertices.Length];
            baseVertices.CopyTo(baseClone, 0);

            var disp = new Vector3d[displacement.Length];
            displacement.CopyTo(disp, 0);

            tp.Parameters[BaseKey] = baseClone;
            tp.Parameters[CurrentKey] = disp;
        }
        /// <summary>
        /// The values match the integers accepted by the Mode input, which SolveInstance casts
        /// directly.
        /// </summary>
        private enum DisplacementMode
        {
            Replace = 0,
            Add = 1
        }

        /// <summary>
        /// ResolveExistingState and StoreState share these keys; renaming them makes displacement
        /// stored by earlier runs unreadable, so every vertex is treated as undisplaced.
        /// </summary>
        private const string BaseKey = "normal.displacement.base";
        private const string CurrentKey = "normal.displacement.current";
        private const int MaskInputIndex = 5; // 0-based

        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Grasshopper identifies the component type by this GUID in saved definitions, so it must
        /// stay fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7e80c5c2-5d2e-4f8c-90b6-34e3d43c05e1");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
