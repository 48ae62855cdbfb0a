/*
 * Warps an FDM toolpath, or every toolpath in an operation, onto a measured bed mesh, and can also
 * attach a heightfield initializer built from the same mesh. SolveInstance reads the inputs and
 * duplicates the mesh. When both Warp and HF are off, it only copies the input and stamps the
 * offsets into metadata. Otherwise it builds one BedMeshInitializer and routes to ApplyToToolpath
 * or ApplyToOperation; the latter calls ApplyToToolpath once per toolpath. ApplyToToolpath hands
 * the cached polyline to WarpPolyline. For each vertex, WarpPolyline samples the mesh via
 * TrySampleMeshPoint and, just off the mesh, extrapolates with SampleGradient. Offsets are
 * recorded in metadata on every successful path.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Core;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// Warps FDM toolpaths (and optionally the extrusion height field) using a measured bed mesh.
    /// </summary>
    public class BedMeshModulator_Component : GH_Component
    {
        /// <summary>
        /// Must equal the position of the Mask parameter in RegisterInputParams, where it is the
        /// eighth one added; SolveInstance checks Params.Input.Count before using it.
        /// </summary>
        private const int MaskInputIndex = 7;

        public BedMeshModulator_Component()
            : base(
                "Modulator: Bed Mesh",
                "Mod BedMesh",
                "Warps toolpaths using a measured bed mesh and optionally seeds the extrusion heightfield with the same offsets.",
                "Toolpaths",
                "Modulators")
        {
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_BedMeshModulator_icon;

        public override Guid ComponentGuid => new Guid("9f6eb24c-9516-4fbe-bd1a-8a0bc7eccd2d");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        /// <summary>
        /// Central finite difference of mesh height in X and Y around the vertex; Z is left at zero
        /// so only the slopes are returned. step = max(diagonal / 200, 0.01); for a 300-unit
        /// diagonal, step = 1.5, and heights 2.3 at +X and 2.0 at -X give dzdx = 0.3 / 3 = 0.1.
        /// Where a probe misses the mesh, SampleHeight returns the vertex's own Z, which flattens
        /// that side of the difference.
        /// </summary>
        private static Vector3d SampleGradient(Mesh mesh, Point3d vertex)
        {
            var bbox = mesh.GetBoundingBox(true);
            double step = Math.Max(bbox.Diagonal.Length / 200.0, 0.01);
            var diffX = new Vector3d(step, 0, 0);
            var diffY = new Vector3d(0, step, 0);
            double heightXPos = SampleHeight(mesh, vertex + diffX);
            double heightXNeg = SampleHeight(mesh, vertex - diffX);
            double heightYPos = SampleHeight(mesh, vertex + diffY);
            double heightYNeg = SampleHeight(mesh, vertex - diffY);
            double dzdx = (heightXPos - heightXNeg) / (2.0 * step);
            double dzdy = (heightYPos - heightYNeg) / (2.0 * step);
            return new Vector3d(dzdx, dzdy, 0);
        }

        /// <summary>
        /// Casts a vertical ray upward from 1000 units below the point, then downward from 1000
        /// units above, and returns the Z of the first hit. When both miss, the point's own Z is
        /// returned, so the caller sees no height change.
        /// </summary>
        private static double SampleHeight(Mesh mesh, Point3d point)
        {
            var upRay = new Ray3d(point - Vector3d.ZAxis * 1000.0, Vector3d.ZAxis);
            double tUp = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, upRay);
            if (tUp >= 0)
            {
                return upRay.PointAt(tUp).Z;
            }
            var downRay = new Ray3d(point + Vector3d.ZAxis * 1000.0, -Vector3d.ZAxis);
            double tDown = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, downRay);
            if (tDown >= 0)
            {
                return downRay.PointAt(tDown).Z;
            }
            return point.Z;
        }
        /// <summary>
        /// NaN maps to 0, so an undefined mask value removes the warp at that vertex instead of
        /// propagating NaN into the geometry.
        /// </summary>
        private static double Clamp01(double value)
        {
            if (double.IsNaN(value)) return 0.0;
            if (value < 0) return 0.0;
            if (value > 1) return 1.0;
            return value;
        }

        /// <summary>
        /// No ordering check on min and max; callers pass bounding-box extents, where Min never
        /// exceeds Max for a valid box.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// SolveInstance reads these by index 0 to 7, so the registration order must not change.
        /// Only Mask has no default and is list access.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Input", "T/O", "Toolpath or Operation to modulate.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Bed Mesh", "Mesh", "Mesh representing the measured bed topology.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Warp Geometry", "Warp", "Apply the mesh offsets directly to the toolpath geometry.", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("Shift Heightfield", "HF", "Seed the extrusion heightfield with the mesh offsets.", GH_ParamAccess.item, true);
            pManager.AddVectorParameter("TCP Offset", "TCPOfs", "Tool center (previous nozzle) offset relative to model space.", GH_ParamAccess.item, Vector3d.Zero);
            pManager[4].Optional = true;
            pManager.AddVectorParameter("Sensor Offset", "Sensor", "Probe offset relative to the nozzle.", GH_ParamAccess.item, Vector3d.Zero);
            pManager[5].Optional = true;
            pManager.AddBooleanParameter("Debug", "Debug", "Enable verbose debug output for each sampled vertex.", GH_ParamAccess.item, false);
            pManager[6].Optional = true;
            pManager.AddNumberParameter("Mask", "Mask", "Optional mask values (0..1) aligned to the toolpath that attenuate the warp amount.", GH_ParamAccess.list);
            pManager[pManager.ParamCount - 1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Output", "T/O", "Modulated Toolpath or Operation.", GH_ParamAccess.item);
            pManager.AddTextParameter("Debug Info", "Debug", "Diagnostic information gathered when Debug is enabled.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo input = null;
            // With no input, nothing is set and no message is raised.
            if (!DA.GetData(0, ref input))
            {
                return;
            }

            Mesh mesh = null;
            if (!DA.GetData(1, ref mesh) || mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Valid bed mesh is required.");
                return;
            }

            // Duplicate mesh so downstream consumers have a stable snapshot.
            mesh = mesh.DuplicateMesh();

            bool warpGeometry = true;
            DA.GetData(2, ref warpGeometry);

            bool shiftHeightfield = true;
            DA.GetData(3, ref shiftHeightfield);

            Vector3d tcpOffset = Vector3d.Zero;
            DA.GetData(4, ref tcpOffset);

            Vector3d sensorOffset = Vector3d.Zero;
            DA.GetData(5, ref sensorOffset);

            bool debug = false;
            DA.GetData(6, ref debug);

            var maskValues = new List<double>();
            // Counts as provided whenever a wire is connected, even if that wire carries an empty
            // list.
            bool maskProvided = Params.Input.Count > MaskInputIndex && Params.Input[MaskInputIndex].SourceCount > 0;
            if (maskProvided)
            {
                DA.GetDataList(MaskInputIndex, maskValues);
            }

            if (maskProvided && !warpGeometry)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mask input is ignored because Warp Geometry is disabled.");
            }

            if (maskProvided && shiftHeightfield)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Mask currently affects only the warped geometry; the heightfield initializer still applies the full mesh offsets.");
            }

            // All heights are measured relative to world XY; WarpPolyline and TrySampleMeshPoint
            // both take their normal from this plane.
            var plane = Plane.WorldXY;

            // Pass-through branch: the geometry and heightfield are untouched. Inputs that are
            // neither a toolpath nor an operation are forwarded unchanged with no error.
            if (!warpGeometry && !shiftHeightfield)
            {
                if (input is ToolpathGoo passThroughToolpath && passThroughToolpath.Value != null)
                {
                    var passTp = passThroughToolpath.Value.Duplicate();
                    EnsureMetadata(passTp);
                    passTp.Metadata["bedmesh.tcpOffset"] = tcpOffset;
                    passTp.Metadata["bedmesh.sensorOffset"] = sensorOffset;
                    DA.SetData(0, new ToolpathGoo(passTp));
                }
                else if (input is OperationGoo passThroughOperation && passThroughOperation.Value != null)
                {
                    var passOp = passThroughOperation.Value.Duplicate();
                    EnsureMetadata(passOp);
                    passOp.Metadata["bedmesh.tcpOffset"] = tcpOffset;
                    passOp.Metadata["bedmesh.sensorOffset"] = sensorOffset;
                    DA.SetData(0, new OperationGoo(passOp));
                }
                else
                {
                    DA.SetData(0, input);
                }

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Bed mesh modulator: offsets stored in metadata (warp + HF both disabled).");
                DA.SetDataList(1, new List<string>());
                return;
            }

            // The initializer gets its own mesh copy, and each toolpath later receives a further
            // Duplicate of the initializer.
            var initializer = new BedMeshInitializer(mesh.DuplicateMesh(), plane, tcpOffset, sensorOffset, warpGeometry, shiftHeightfield);

            var warnings = new List<string>();
            var bbox = mesh.GetBoundingBox(true);
            // BoundingBox is a struct, so inflating the copy leaves bbox intact. The box grows in
            // X and Y by the summed TCP and sensor offsets, so vertices pushed just past the mesh
            // edge still get extrapolated. For example, TCP (2,0,0) plus sensor (3,-1,0) gives
            // (5,-1,0), inflating X by 5 and Y by 1.
            var expandedBox = bbox;
            var totalOffset = tcpOffset + sensorOffset;
            double offsetX = Math.Max(Math.Abs(totalOffset.X), 0.0);
            double offsetY = Math.Max(Math.Abs(totalOffset.Y), 0.0);
            expandedBox.Inflate(offsetX, offsetY, 0.0);

            if (input is ToolpathGoo single)
            {
                // The list named warnings fills the debugLines slot here, with sharedWarnings left
                // null. The Debug Info output therefore carries the per-vertex debug lines, while
                // warnings reach runtime messages and tp.Warnings.
                var result = ApplyToToolpath(single, mesh, plane, tcpOffset, sensorOffset, initializer, warpGeometry, shiftHeightfield, maskValues, maskProvided, null, warnings, debug, bbox, expandedBox);
                DA.SetData(0, result);
                DA.SetDataList(1, warnings);
            }
            else if (input is OperationGoo opGoo)
            {
                // Here the same list also arrives as debugLines, so Debug Info holds the operation
                // and toolpath headers plus the per-vertex lines.
                var result = ApplyToOperation(opGoo, mesh, plane, tcpOffset, sensorOffset, initializer, warpGeometry, shiftHeightfield, maskValues, maskProvided, warnings, debug, bbox, expandedBox);
                DA.SetData(0, result);
                DA.SetDataList(1, warnings);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.");
                DA.SetDataList(1, new List<string>());
            }
        }

        /// <summary>
        /// Works on a duplicate of the operation and replaces each toolpath with its warped copy.
        /// One warnings list is shared across all toolpaths, so its runtime messages are raised
        /// once after the loop rather than inside ApplyToToolpath. debugLines is written without a
        /// null check when debug is true.
        /// </summary>
        private OperationGoo ApplyToOperation(OperationGoo source,
            Mesh mesh,
            Plane plane,
            Vector3d tcpOffset,
            Vector3d sensorOffset,
            BedMeshInitializer initializer,
            bool warpGeometry,
            bool shiftHeightfield,
            IList<double> maskValues,
            bool maskProvided,
            List<string> debugLines,
            bool debug,
            BoundingBox baseBoundingBox,
            BoundingBox expandedBoundingBox)
        {
            var op = source.Value.Duplicate();
            var warnings = new List<string>();

            if (debug)
            {
                debugLines.Add($"Operation '{op.Name ?? "<unnamed>"}': {op.Toolpaths.Count} toolpaths");
            }

            for (int i = 0; i < op.Toolpaths.Count; i++)
            {
                var tp = op.Toolpaths[i];
                if (debug)
                {
                    debugLines.Add($"  Toolpath {i + 1}:");
                }

                op.Toolpaths[i] = ApplyToToolpath(
                    tp,
                    mesh,
                    plane,
                    tcpOffset,
                    sensorOffset,
                    initializer,
                    warpGeometry,
                    shiftHeightfield,
                    maskValues,
                    maskProvided,
                    warnings,
                    debugLines,
                    debug,
                    baseBoundingBox,
                    expandedBoundingBox);
            }

            // Both branches record the offsets; only the heightfield branch also stores an
            // initializer copy on the operation itself.
            if (shiftHeightfield)
            {
                EnsureMetadata(op);
                op.Metadata["heightfield.initializer.mesh"] = initializer.Duplicate();
                op.Metadata["bedmesh.tcpOffset"] = tcpOffset;
                op.Metadata["bedmesh.sensorOffset"] = sensorOffset;
            }
            else
            {
                EnsureMetadata(op);
                op.Metadata["bedmesh.tcpOffset"] = tcpOffset;
                op.Metadata["bedmesh.sensorOffset"] = sensorOffset;
            }

            foreach (var warning in warnings)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
            }

            return new OperationGoo(op);
        }

        /// <summary>
        /// Returns a warped duplicate of the toolpath. On any warp failure it returns the original
        /// source goo unchanged, without metadata or an initializer.
        /// </summary>
        private ToolpathGoo ApplyToToolpath(ToolpathGoo source,
            Mesh mesh,
            Plane plane,
            Vector3d tcpOffset,
            Vector3d sensorOffset,
            BedMeshInitializer initializer,
            bool warpGeometry,
            bool shiftHeightfield,
            IList<double> maskValues,
            bool maskProvided,
            List<string> sharedWarnings = null,
            List<string> debugLines = null,
            bool debug = false,
            BoundingBox? baseBoundingBox = null,
            BoundingBox? expandedBoundingBox = null)
        {
            var tp = source.Value.Duplicate();
            // When no shared list is given, a local one is used and its warnings are raised as
            // runtime messages at the end of this method.
            var warnings = sharedWarnings ?? new List<string>();

            if (warpGeometry)
            {
                // Works on the polyline cached at the toolpath's own segment length. Fewer than
                // two points cannot be warped.
                var polyline = tp.GetCachedPolyline(tp.SegmentLength);
                if (polyline == null || polyline.Count < 2)
                {
                    warnings?.Add("Unable to access polyline representation; mesh warp skipped.");
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to warp toolpath geometry; check mesh coverage.");
                    return source;
                }

                var maskWarnings = new List<string>();
                // Mask resolution may emit its own warnings; these are raised immediately and also
                // stored on the toolpath.
                var maskPerVertex = ModulatorUtils.ResolveMaskPerVertex(polyline, maskValues, maskProvided, maskWarnings);
                foreach (var warning in maskWarnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                    tp.Warnings.Add(warning);
                }

                // When called without bounding boxes, both fall back to the plain mesh box. The
                // expanded region then equals the mesh extent, so no extrapolation margin exists.
                var warpedPolyline = WarpPolyline(
                    tp,
                    polyline,
                    mesh,
                    plane,
                    tcpOffset,
                    sensorOffset,
                    maskPerVertex,
                    warnings,
                    debugLines,
                    debug,
                    baseBoundingBox ?? mesh.GetBoundingBox(true),
                    expandedBoundingBox ?? mesh.GetBoundingBox(true));

                if (warpedPolyline == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Failed to warp toolpath geometry; check mesh coverage.");
                    return source;
                }

                // Geometry and cached polyline are both replaced, so later reads of either see the
                // same warped points.
                tp.PathGeometry = new PolylineCurve(warpedPolyline);
                tp.SetCachedPolyline(warpedPolyline);
                EnsureMetadata(tp);
                tp.Metadata["bedmesh.applied"] = true;
                tp.Metadata["bedmesh.tcpOffset"] = tcpOffset;
                tp.Metadata["bedmesh.sensorOffset"] = sensorOffset;
            }
            else
            {
                EnsureMetadata(tp);
                tp.Metadata["bedmesh.tcpOffset"] = tcpOffset;
                tp.Metadata["bedmesh.sensorOffset"] = sensorOffset;
            }

            // The initializer is cleared when HF is off, so a toolpath that already carried one
            // does not keep it.
            if (shiftHeightfield)
            {
                tp.SetHeightfieldInitializer(initializer.Duplicate());
            }
            else
            {
                tp.SetHeightfieldInitializer(null);
            }

            // A shared list means the caller raises runtime messages. Here the warnings are only
            // copied onto the toolpath.
            if (sharedWarnings == null)
            {
                foreach (var warning in warnings)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                    tp.Warnings.Add(warning);
                }
            }
            else
            {
                foreach (var warning in warnings)
                {
                    tp.Warnings.Add(warning);
                }
            }

            return new ToolpathGoo(tp);
        }

        /// <summary>
        /// For each vertex, the machine sample (vertex + TCP) gives the plane reference, and the
        /// measurement point (machine + sensor) gives the mesh height. The vertex moves along the
        /// plane normal by the difference, scaled by the mask. Example: vertex (10,20,0.3), TCP
        /// zero, sensor (5,0,0) → measure at (15,20), plane point (10,20,0). A mesh height of 0.12
        /// gives deltaHeight 0.12; with mask 0.5 the vertex ends at Z 0.36.
        /// </summary>
        private Polyline WarpPolyline(ToolpathData tp,
            Polyline poly,
            Mesh mesh,
            Plane plane,
            Vector3d tcpOffset,
            Vector3d sensorOffset,
            double[] maskPerVertex,
            List<string> warnings,
            List<string> debugLines,
            bool debug,
            BoundingBox baseBoundingBox,
            BoundingBox expandedBoundingBox)
        {
            var output = new Polyline(poly);
            var normal = plane.Normal;
            // If the plane normal cannot be unitized, world Z is used so heights stay in model
            // units.
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }

            for (int i = 0; i < output.Count; i++)
            {
                var originalVertex = output[i];
                var machineSample = originalVertex + tcpOffset;
                var measurementPoint = machineSample + sensorOffset;

                // Measure against the plane grid (bed mesh sits on the print plane), not the late-bound Z.
                plane.ClosestParameter(machineSample, out double machineU, out double machineV);
                var machinePlanePoint = plane.PointAt(machineU, machineV);

                bool found = TrySampleMeshPoint(mesh, plane, measurementPoint, out var nominalPoint);
                int meshFaceIndex = -1;
                if (found)
                {
                    // Only used for the debug face index. A hit farther than 0.01 from the mesh
                    // yields null and leaves the index at -1.
                    var meshClosest = mesh.ClosestMeshPoint(nominalPoint, 0.01);
                    if (meshClosest != null)
                    {
                        meshFaceIndex = meshClosest.FaceIndex;
                    }
                }

                bool extended = false;
                // Three-step fallback. Use the direct mesh hit; otherwise extrapolate inside the
                // expanded box; otherwise project onto the plane, which yields deltaHeight 0 and
                // leaves the vertex unmoved.
                if (!found)
                {
                    if (expandedBoundingBox.Contains(measurementPoint, true))
                    {
                        // XY is pulled back into the mesh box to find an anchor near the edge; Z
                        // is kept so the ray setup stays the same.
                        var clampedPoint = new Point3d(
                            Clamp(measurementPoint.X, baseBoundingBox.Min.X, baseBoundingBox.Max.X),
                            Clamp(measurementPoint.Y, baseBoundingBox.Min.Y, baseBoundingBox.Max.Y),
                            measurementPoint.Z);

                        if (!TrySampleMeshPoint(mesh, plane, clampedPoint, out var anchorPoint))
                        {
                            plane.ClosestParameter(clampedPoint, out var anchorU, out var anchorV);
                            anchorPoint = plane.PointAt(anchorU, anchorV);
                        }

                        var anchorHeight = anchorPoint.Z;
                        var gradient = SampleGradient(mesh, anchorPoint);
                        var delta = measurementPoint - anchorPoint;
                        // Linear extrapolation from the anchor. An anchor height of 0.1, slope
                        // 0.002 in X and 3 units beyond the edge gives 0.1 + 0.006 = 0.106.
                        var extrapolatedHeight = anchorHeight + gradient.X * delta.X + gradient.Y * delta.Y;

                        nominalPoint = new Point3d(measurementPoint.X, measurementPoint.Y, extrapolatedHeight);
                        found = true;
                        extended = true;
                    }
                    else
                    {
                        plane.ClosestParameter(measurementPoint, out var u, out var v);
                        nominalPoint = plane.PointAt(u, v);
                    }
                }

                // Dot product with the unit normal gives the signed height of the sampled point
                // above the machine sample's foot on the plane.
                double deltaHeight = Vector3d.Multiply(normal, nominalPoint - machinePlanePoint);
                double maskFactor = 1.0;
                // Vertices beyond the end of a short mask array keep factor 1.0, that is, the full
                // warp.
                if (maskPerVertex != null && i < maskPerVertex.Length)
                {
                    maskFactor = Clamp01(maskPerVertex[i]);
                }

                // Keep the reference plane anchored; apply the Z delta along its normal.
                output[i] = originalVertex + normal * (deltaHeight * maskFactor);

                if (debug && debugLines != null)
                {
                    var xyDelta = new Vector2d(measurementPoint.X - nominalPoint.X, measurementPoint.Y - nominalPoint.Y);
                    double xyDist = xyDelta.Length;
                    string faceStr = meshFaceIndex >= 0 ? meshFaceIndex.ToString() : "n/a";
                    string line = $"    idx={i}, orig=({originalVertex.X:F3},{originalVertex.Y:F3},{originalVertex.Z:F3}) machine=({machineSample.X:F3},{machineSample.Y:F3},{machineSample.Z:F3}) measure=({measurementPoint.X:F3},{measurementPoint.Y:F3},{measurementPoint.Z:F3}) closest=({nominalPoint.X:F3},{nominalPoint.Y:F3},{nominalPoint.Z:F3}) xyDist={xyDist:F3} deltaZ={deltaHeight:F3} face={faceStr} found={found} extended={extended}";
                    debugLines.Add(line);
                }
            }

            // A closed input is re-stitched so the last vertex equals the first, even if the two
            // ended up slightly apart, for example through different mask values.
            if (poly.IsClosed && !output[0].EpsilonEquals(output[output.Count - 1], 1e-6))
            {
                output[output.Count - 1] = output[0];
            }

            return output;
        }

        /// <summary>
        /// Like SampleHeight, but it follows the plane normal, tries the downward ray from 1000
        /// units above first, and returns the whole hit point. On a miss it returns the plane
        /// projection and false, so callers can tell a real sample from a fallback.
        /// </summary>
        private static bool TrySampleMeshPoint(Mesh mesh, Plane plane, Point3d measurementPoint, out Point3d meshPoint)
        {
            var normal = plane.Normal;
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }

            var rayOrigin = measurementPoint + normal * 1000.0;
            var rayDirection = -normal;
            var ray = new Ray3d(rayOrigin, rayDirection);
            double t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray);
            if (t >= 0)
            {
                meshPoint = ray.PointAt(t);
                return true;
            }

            var alternateOrigin = measurementPoint - normal * 1000.0;
            var alternateRay = new Ray3d(alternateOrigin, normal);
            t = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, alternateRay);
            if (t >= 0)
            {
                meshPoint = alternateRay.PointAt(t);
                return true;
            }

            plane.ClosestParameter(measurementPoint, out var u, out var v);
            meshPoint = plane.PointAt(u, v);
            return false;
        }

        /// <summary>
        /// Creates a case-insensitive key map only when none exists; existing metadata entries are
        /// kept.
        /// </summary>
        private static void EnsureMetadata(ToolpathData tp)
        {
            if (tp.Metadata == null)
            {
                tp.Metadata = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            }
        }

        private static void EnsureMetadata(OperationData op)
        {
            if (op.Metadata == null)
            {
                op.Metadata = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            }
        }
    }
}
