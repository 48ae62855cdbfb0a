/*
 * Bundles a bed mesh with its base plane, TCP offset, sensor offset and two flags that choose
 * whether the bed correction applies to geometry and to a heightfield. All values are set once in
 * the constructor and exposed through get-only properties, so a configured instance is changed
 * only by building a new one.
 */
using Rhino.Geometry;

namespace Toolpaths.Fdm.Core
{
    public class BedMeshInitializer
    {
        public const string MetadataTcpOffsetKey = "bedmesh.tcpOffset";
        public const string MetadataSensorOffsetKey = "bedmesh.sensorOffset";

        public Mesh Mesh { get; }
        public Plane Plane { get; }
        public Vector3d TcpOffset { get; }
        /// <summary>
        /// XY signed offset of the Z sensor from the nozzle/TCP origin, in the base plane frame.
        /// </summary>
        public Vector3d SensorOffset { get; }
        public bool ApplyToGeometry { get; }
        public bool ApplyToHeightfield { get; }

        public BedMeshInitializer(Mesh mesh, Plane plane, Vector3d tcpOffset, Vector3d sensorOffset,
            bool applyToGeometry, bool applyToHeightfield)
        {
            Mesh = mesh;
            Plane = plane;
            TcpOffset = tcpOffset;
            SensorOffset = sensorOffset;
            ApplyToGeometry = applyToGeometry;
            ApplyToHeightfield = applyToHeightfield;
        }

        public BedMeshInitializer Duplicate()
        {
            // Copies the mesh through DuplicateMesh and passes a null mesh through as null. Plane
            // and Vector3d are structs, so the copy gets its own plane and offset values.
            return new BedMeshInitializer(Mesh?.DuplicateMesh(), Plane, TcpOffset, SensorOffset,
                ApplyToGeometry, ApplyToHeightfield);
        }
    }
}
