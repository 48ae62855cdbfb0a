/*
 * A Grasshopper component that moves each vertex of a polyline toolpath sideways within a
 * reference plane, by a per-vertex distance that an optional mask can scale. SolveInstance reads
 * and clamps the inputs, and ApplyToToolpath does the work on a duplicate of the toolpath. That
 * work runs in order: map the distances to vertices, resolve the mask, compute in-plane normals,
 * recover earlier displacement state, combine it with the new offsets, then rebuild the polyline.
 * The toolpath's Parameters dictionary keeps the undisplaced base vertices and the total
 * displacement under two keys. A later run of this component reads them back, so Replace mode
 * re-offsets from the base instead of stacking offsets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Components
{
    /// <summary>
    /// Modulator component that displaces toolpath vertices along their local normals derived from a reference plane.
    /// </summary>
    public class NormalDisplacementModulator_Component : GH_Component
    {
        /// <summary>
        /// Replace discards any displacement stored on the toolpath, and Add sums the new offsets
        /// onto it.
        /// </summary>
        private enum DisplacementMode
        {
            Replace = 0,
            Add = 1
        }

        /// <summary>
        /// Dictionary key for the undisplaced vertex positions, written by StoreState and read back
        /// by ResolveExistingState.
        /// </summary>
        private const string BaseKey = "normal.displacement.base";
        /// <summary>
        /// Dictionary key for the total displacement vector per vertex that is currently applied to
        /// the geometry.
        /// </summary>
        private const string CurrentKey = "normal.displacement.current";
        /// <summary>
        /// Must match the position of the Mask input in RegisterInputParams, because SolveInstance
        /// uses it to check whether the mask is wired.
        /// </summary>
        private const int MaskInputIndex = 5;

        /// <summary>
        /// Initializes a new instance of the <see cref="NormalDisplacementModulator_Component"/> class.
        /// </summary>
        public NormalDisplacementModulator_Component()
          : base("Modulator: Normal Displacement", "Mod NDisp",
              "Displaces a toolpath along its local normals derived from a reference plane.",
              "Toolpaths", "Modulators")
        {
        }

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T", "Toolpath to modulate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Distances", "D", "Displacement distance per vertex (list) or single constant (in model units).", GH_ParamAccess.list);
            pManager.AddPlaneParameter("Plane", "P", "Reference plane controlling the normal direction. Defaults to XY plane.", GH_ParamAccess.item);
            // When the plane is left unset, GetData leaves the WorldXY value that SolveInstance
            // assigns beforehand.
            pManager[2].Optional = true;
            pManager.AddIntegerParameter("Vertex Mapping", "VMap", "Mapping strategy (0=Constant, 1=OneToOne, 2=Wrap, 3=RepeatLast, 4=Normalized-Stepped, 5=Normalized-Interpolated).", GH_ParamAccess.item, (int)ModulatorUtils.VertexMappingStrategy.Wrap);
            pManager.AddIntegerParameter("Mode", "M", "Displacement mode (0=Replace existing displacement, 1=Add to existing displacement).", GH_ParamAccess.item, (int)DisplacementMode.Add);
            pManager.AddNumberParameter("Mask", "Mask", "Optional per-segment or per-vertex mask values in [0,1] used to attenuate the applied displacement.", GH_ParamAccess.list);
            pManager[MaskInputIndex].Optional = true;
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T", "Modulated Toolpath.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Executes the main logic for this component.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo toolpathGoo = null;
            if (!DA.GetData(0, ref toolpathGoo)) return;

            var distances = new List<double>();
            DA.GetDataList(1, distances);

            var plane = Plane.WorldXY;
            DA.GetData(2, ref plane);

            int vertexMapping = (int)ModulatorUtils.VertexMappingStrategy.Wrap;
            DA.GetData(3, ref vertexMapping);
            // Out-of-range integers are clamped rather than rejected, so 7 becomes 5
            // (Normalized-Interpolated) and -1 becomes 0 (Constant).
            vertexMapping = Math.Max(0, Math.Min(5, vertexMapping));
            var vertexStrategy = (ModulatorUtils.VertexMappingStrategy)vertexMapping;

            int modeValue = (int)DisplacementMode.Replace;
            DA.GetData(4, ref modeValue);
            // Clamps to the two defined modes, so any value of 2 or more acts as Add.
            modeValue = Math.Max(0, Math.Min((int)DisplacementMode.Add, modeValue));
            var displacementMode = (DisplacementMode)modeValue;

            var maskValues = new List<double>();
            // Treats the mask as provided only when a wire is connected, and passes null otherwise
            // so mask resolution can tell an unwired mask from an empty one.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(MaskInputIndex, maskValues);
            }

            // Any input other than a ToolpathGoo gives an error and sets no output.
            if (toolpathGoo is ToolpathGoo tg)
            {
                var result = ApplyToToolpath(tg, distances, plane, vertexStrategy, displacementMode, maskProvided ? maskValues : null, maskProvided);
                DA.SetData(0, result);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.");
            }
        }

        /// <summary>
        /// Applies displacement to a toolpath by moving its vertices along normals.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(ToolpathGoo tgoo, IList<double> distances, Plane plane, ModulatorUtils.VertexMappingStrategy vms, DisplacementMode mode, IList<double> maskValues, bool maskProvided)
        {
            // All edits below go to tp, the result of Duplicate, rather than to tgoo.Value.
            var tp = tgoo.Value.Duplicate();
            // stopwatch is restarted after each stage to time it, and totalStopwatch runs across
            // the whole method.
            var stopwatch = Stopwatch.StartNew();
            var totalStopwatch = Stopwatch.StartNew();

            // Only PolylineCurve geometry can be displaced, and in that case the input goo is
            // returned unchanged with an error.
            if (!(tp.PathGeometry is PolylineCurve pc))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying displacement.");
                return tgoo;
            }

            var polyline = pc.ToPolyline();
            // A path with zero or one vertex has no tangent to work from and is returned as an
            // untouched copy.
            if (polyline.Count <= 1)
            {
                return new ToolpathGoo(tp);
            }

            if (distances == null || distances.Count == 0)
            {
                return new ToolpathGoo(tp);
            }

            var warnings = new List<string>();
            var errors = new List<string>();

            // Warnings go to both the component and the toolpath, while any error stops the method
            // and returns the copy with unchanged geometry and the errors recorded.
            var mappedDistances = MapScalarsToVerticesSafe(distances, polyline, vms, warnings, errors);
            GlobalDebugger.Log($"[NormalDisplacement] MapScalarsToVerticesSafe: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");
            stopwatch.Restart();

            foreach (var warning in warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                tp.Warnings.Add(warning);
            }

            if (errors.Any())
            {
                foreach (var error in errors)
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

            var maskInfoMessages = new List<string>();
            // maskPerVertex may be null, or shorter than the vertex list, and the loop below then
            // leaves those distances unscaled.
            var maskPerVertex = ModulatorUtils.ResolveMaskPerVertex(polyline, maskValues, maskProvided, maskInfoMessages);
            GlobalDebugger.Log($"[NormalDisplacement] ResolveMaskPerVertex: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");
            stopwatch.Restart();
            foreach (var info in maskInfoMessages)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, info);
                tp.Warnings.Add(info);
            }

            var normals = ComputeNormals(polyline, plane);
            GlobalDebugger.Log($"[NormalDisplacement] ComputeNormals: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");
            stopwatch.Restart();
            var displacementVectors = new Vector3d[polyline.Count];

            for (int i = 0; i < polyline.Count; i++)
            {
                // For example, a mapped distance of 2 with a mask value of 0.5 gives an offset of
                // 1 along that vertex's unit normal.
                double effectiveDistance = mappedDistances[i];
                if (maskPerVertex != null && i < maskPerVertex.Length)
                {
                    effectiveDistance *= maskPerVertex[i];
                }

                displacementVectors[i] = normals[i] * effectiveDistance;
            }

            // Retrieve previous vertices and displacement
            var state = new List<string>();
            // baseVertices is what the new offsets are added to, and previousDisplacement is the
            // offset already present in the incoming geometry.
            ResolveExistingState(tp, polyline, out var baseVertices, out var previousDisplacement, state);
            GlobalDebugger.Log($"[NormalDisplacement] ResolveExistingState: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");
            stopwatch.Restart();

            foreach (var message in state)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
                tp.Warnings.Add(message);
            }

            var combinedDisplacement = CombineDisplacements(displacementVectors, previousDisplacement, mode);
            GlobalDebugger.Log($"[NormalDisplacement] CombineDisplacements: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");
            stopwatch.Restart();

            // On a closed polyline the last vertex repeats the first, so it takes the first
            // vertex's displacement to keep the curve closed after moving.
            if (polyline.IsClosed && combinedDisplacement.Length > 1)
            {
                combinedDisplacement[combinedDisplacement.Length - 1] = combinedDisplacement[0];
            }

            var newVertices = new Point3d[polyline.Count];
            for (int i = 0; i < polyline.Count; i++)
            {
                // Positions are built from the base, not from the incoming polyline. With base
                // (0,0,0), previous (0,1,0) and a new offset (0,2,0), Replace gives (0,2,0) and
                // Add gives (0,3,0).
                newVertices[i] = baseVertices[i] + combinedDisplacement[i];
            }

            var newPolyline = new Polyline(newVertices);
            tp.PathGeometry = new PolylineCurve(newPolyline);

            // Saving the state lets a later displacement component on this toolpath recover the
            // base and the current total.
            StoreState(tp, baseVertices, combinedDisplacement);
            GlobalDebugger.Log($"[NormalDisplacement] StoreState and rebuild geometry: {stopwatch.Elapsed.TotalMilliseconds:F2} ms");

            GlobalDebugger.Log($"[NormalDisplacement] Total ApplyToToolpath time: {totalStopwatch.Elapsed.TotalMilliseconds:F2} ms");

            return new ToolpathGoo(tp);
        }

        /// <summary>
        /// Maps scalar distances to vertices safely, handling all streaming strategies.
        /// </summary>
        private double[] MapScalarsToVerticesSafe(IList<double> values, Polyline polyline, ModulatorUtils.VertexMappingStrategy strategy, IList<string> warnings, IList<string> errors)
        {
            // Returns null for missing input, and the caller treats null as "no change".
            if (values == null || values.Count == 0)
            {
                return null;
            }

            try
            {
                int vertexCount = polyline.Count;

                // OneToOne needs exactly one value per vertex, including the repeated closing
                // vertex of a closed polyline.
                if (strategy == ModulatorUtils.VertexMappingStrategy.OneToOne && values.Count != vertexCount)
                {
                    errors?.Add($"OneToOne mapping requires exactly {vertexCount} values (vertex count), got {values.Count}.");
                    return null;
                }

                if (strategy == ModulatorUtils.VertexMappingStrategy.Constant && values.Count > 1)
                {
                    warnings?.Add($"Constant mapping uses the first value ({values[0]:0.###}) and ignores the remaining {values.Count - 1} value(s).");
                }

                // Wrap and RepeatLast only need values up to the vertex count, so the extras are
                // reported as ignored.
                if ((strategy == ModulatorUtils.VertexMappingStrategy.Wrap || strategy == ModulatorUtils.VertexMappingStrategy.RepeatLast) && values.Count > vertexCount)
                {
                    warnings?.Add($"Value count ({values.Count}) exceeds vertex count ({vertexCount}); extra values will be ignored in {strategy} mapping.");
                }

                // An ArgumentException from the shared mapper becomes an error message rather than
                // an exception.
                var mappedValues = ModulatorUtils.MapValuesToVertices(values, polyline, strategy);
                return mappedValues.ToArray();
            }
            catch (ArgumentException ex)
            {
                errors?.Add(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Computes normals along a polyline based on a reference plane.
        /// </summary>
        private Vector3d[] ComputeNormals(Polyline polyline, Plane plane)
        {
            // Returns one unit vector per vertex, lying in the plane and perpendicular to the
            // local direction of travel.
            int vertexCount = polyline.Count;
            var normals = new Vector3d[vertexCount];

            if (vertexCount <= 0)
            {
                return normals;
            }

            bool isClosed = polyline.IsClosed;

            var planeNormal = plane.Normal;
            // A degenerate plane normal falls back to world Z, and a degenerate X axis falls back
            // to world X.
            if (!planeNormal.Unitize())
            {
                planeNormal = Vector3d.ZAxis;
            }

            var planeXAxis = plane.XAxis;
            if (!planeXAxis.Unitize())
            {
                planeXAxis = Vector3d.XAxis;
            }

            // The last-resort normal is X cross N, which is -Y for WorldXY. It is used when the
            // tangent lies along the plane normal.
            var planeYAxis = Vector3d.CrossProduct(planeXAxis, planeNormal);
            if (!planeYAxis.Unitize())
            {
                planeYAxis = planeNormal;
            }

            for (int i = 0; i < vertexCount; i++)
            {
                int prevIndex;
                int nextIndex;

                // Interior vertices use a central difference (i-1 to i+1). An open path uses a
                // forward difference at its start and a backward one at its end. A closed path
                // skips the duplicated last vertex, so vertex 0 looks from n-2 to 1.
                if (i == 0)
                {
                    prevIndex = isClosed && vertexCount > 2 ? vertexCount - 2 : 0;
                    nextIndex = vertexCount > 1 ? 1 : 0;
                }
                else if (i == vertexCount - 1)
                {
                    // On a closed path the last vertex coincides with the first, so it uses the
                    // same neighbours.
                    if (isClosed && vertexCount > 2)
                    {
                        prevIndex = vertexCount - 2;
                        nextIndex = 1;
                    }
                    else
                    {
                        prevIndex = vertexCount - 2;
                        nextIndex = vertexCount - 1;
                    }
                }
                else
                {
                    prevIndex = i - 1;
                    nextIndex = i + 1;
                }

                var tangentEstimate = polyline[nextIndex] - polyline[prevIndex];
                // Coincident neighbours give a zero tangent, which falls back to the plane's X
                // axis.
                if (!tangentEstimate.Unitize())
                {
                    tangentEstimate = planeXAxis;
                }

                // N cross T points to the left of travel, so in WorldXY a tangent along +X gives a
                // normal of +Y. A positive distance therefore moves the path to its left.
                var normal = Vector3d.CrossProduct(planeNormal, tangentEstimate);
                if (!normal.Unitize())
                {
                    normal = Vector3d.CrossProduct(tangentEstimate, planeNormal);
                    if (!normal.Unitize())
                    {
                        normal = planeYAxis;
                    }
                }

                normals[i] = normal;
            }

            // Forces the closing vertex to share the first vertex's normal exactly.
            if (isClosed && vertexCount > 1)
            {
                normals[vertexCount - 1] = normals[0];
            }

            return normals;
        }

        /// <summary>
        /// Resolves the base vertices and the previous displacement state from the toolpath's parameters dictionary.
        /// </summary>
        private void ResolveExistingState(ToolpathData tp, Polyline polyline, out Point3d[] baseVertices, out Vector3d[] previousDisplacement, IList<string> warnings)
        {
            // Works out the base geometry in one of three ways: from a stored base, by subtracting
            // stored displacement from the current vertices, or from the current vertices alone.
            int vertexCount = polyline.Count;
            previousDisplacement = null;
            Point3d[] storedBase = null;

            // Stored displacement is used only when it is a Vector3d array whose length equals the
            // vertex count, for example after no retessellation.
            if (tp.Parameters != null && tp.Parameters.TryGetValue(CurrentKey, out var storedCurrentObj) && storedCurrentObj is Vector3d[] storedCurrent)
            {
                if (storedCurrent.Length == vertexCount)
                {
                    previousDisplacement = (Vector3d[])storedCurrent.Clone();
                }
                else
                {
                    warnings?.Add($"Existing displacement length ({storedCurrent.Length}) does not match vertex count ({vertexCount}); ignoring stored displacement.");
                }
            }

            if (tp.Parameters != null && tp.Parameters.TryGetValue(BaseKey, out var storedBaseObj) && storedBaseObj is Point3d[] storedArr)
            {
                if (storedArr.Length == vertexCount)
                {
                    storedBase = (Point3d[])storedArr.Clone();
                }
                else
                {
                    warnings?.Add($"Stored base vertex count ({storedArr.Length}) does not match current vertex count ({vertexCount}); using current geometry as base.");
                }
            }

            // A stored base wins, and if no usable displacement was stored alongside it, the
            // previous displacement is taken as zero.
            if (storedBase != null)
            {
                baseVertices = storedBase;
                if (previousDisplacement == null)
                {
                    previousDisplacement = new Vector3d[vertexCount];
                }
            }
            else if (previousDisplacement != null)
            {
                baseVertices = new Point3d[vertexCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    // For example, a current vertex at (0,3,0) with stored displacement (0,1,0)
                    // gives a base of (0,2,0).
                    baseVertices[i] = polyline[i] - previousDisplacement[i];
                }
            }
            else
            {
                // With no usable state, the incoming geometry is treated as undisplaced.
                baseVertices = polyline.ToArray();
                previousDisplacement = new Vector3d[vertexCount];
            }
        }

        /// <summary>
        /// Combines the newly mapped displacement vectors with the previously stored displacement vectors based on the chosen mode.
        /// </summary>
        private Vector3d[] CombineDisplacements(Vector3d[] mapped, Vector3d[] previous, DisplacementMode mode)
        {
            var combined = new Vector3d[mapped.Length];
            // Add needs previous displacement of matching length, and otherwise the result is just
            // the new offsets, as in Replace.
            if (mode == DisplacementMode.Add && previous != null && previous.Length == mapped.Length)
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    combined[i] = previous[i] + mapped[i];
                }
            }
            else
            {
                for (int i = 0; i < mapped.Length; i++)
                {
                    combined[i] = mapped[i];
                }
            }

            return combined;
        }

        /// <summary>
        /// Stores the base vertices and the actual displacement vectors in the toolpath's parameter dictionary.
        /// </summary>
        private void StoreState(ToolpathData tp, Point3d[] baseVertices, Vector3d[] displacement)
        {
            // Creates the dictionary on first use so StoreState can always write both keys.
            if (tp.Parameters == null)
            {
                tp.Parameters = new Dictionary<string, object>();
            }

            // Copies into fresh arrays, so later writes to the arrays passed in do not change what
            // is stored.
            var storedBase = new Point3d[baseVertices.Length];
            Array.Copy(baseVertices, storedBase, baseVertices.Length);

            var storedCurrent = new Vector3d[displacement.Length];
            Array.Copy(displacement, storedCurrent, displacement.Length);

            // Overwrites any earlier state under both keys, so the stored displacement is always
            // the total now applied.
            tp.Parameters[BaseKey] = storedBase;
            tp.Parameters[CurrentKey] = storedCurrent;
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Properties.Resources.Core_NormalDisplacementModulator_icon;
        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so it has to
        /// stay the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7e80c5c2-5d2e-4f8c-90b6-34e3d43c05e1");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
