using System;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Visualizers
{
    /// <summary>
    /// Utility for generating the top and side-wall meshes for a single tile.
    /// </summary>
    public static class TileMeshBuilder
    {
        /// <summary>
        /// Builds the top surface from the tile's current heights only; side walls are built
        /// separately from this mesh.
        /// </summary>
        public static Mesh BuildMeshFromTile(Tile tile)
        {
            var currentHeights = tile.GetCurrentHeights2D();

            return BuildMeshFromHeights(tile, currentHeights);
        }

        /// <summary>
        /// The heights array is indexed [i, j] with i along X (0..nx-1) and j along Y (0..ny-1); it
        /// must be at least nx by ny.
        /// </summary>
        public static Mesh BuildMeshFromHeights(Tile tile, float[,] heights)
        {
            var mesh = new Mesh();
            int nx = tile.PointsPerTileX;
            int ny = tile.PointsPerTileY;
            // Needs at least two points per axis; with nx = 1 the divisor is zero. Example: width
            // 10 with nx = 11 gives a spacing of 1.0.
            double xSpacing = tile.TileWorldWidth / (nx - 1);
            double ySpacing = tile.TileWorldDepth / (ny - 1);
            Point3d origin = tile.Origin;
            double baseHeight = tile.BoundingBox.Min.Z; // Use the tile's absolute world Z height
            var boundaries = tile.BoundarySides; // Get boundary list once to avoid re-computation

            // 1. Create Vertices
            var vertices = new Point3d[nx * ny];
            for (int i = 0; i < nx; i++)
            {
                for (int j = 0; j < ny; j++)
                {
                    double worldX = origin.X + (i * xSpacing);
                    double worldY = origin.Y + (j * ySpacing);
                    // Vertices are stored column-major by X: index = i * ny + j. The side-wall
                    // edge maps depend on this layout, so changing it breaks them.
                    vertices[i * ny + j] = new Point3d(worldX, worldY, heights[i, j]);
                }
            }
            // Vertex indices here match the grid layout exactly because this is the first batch
            // added to an empty mesh.
            mesh.Vertices.AddVertices(vertices);

            // 2. Create Top Faces (Grid only)
            for (int i = 0; i < nx - 1; i++)
            {
                for (int j = 0; j < ny - 1; j++)
                {
                    int a_idx = i * ny + j;
                    int b_idx = (i + 1) * ny + j;
                    int c_idx = (i + 1) * ny + (j + 1);
                    int d_idx = i * ny + (j + 1);
                    // Quad winding a, b, c, d (counter-clockwise seen from +Z down the grid) sets
                    // the top-face orientation; reversing it would flip the surface normals.
                    mesh.Faces.AddFace(a_idx, b_idx, c_idx, d_idx);
                }
            }

            // 5. Finalize
            mesh.Compact();
            // Normals are not computed here; callers that need them compute them after appending.
            return mesh;
        }

        /// <summary>
        /// Map of which vertices from the inner top mesh are used to build
        /// the side wall for a given side tile, and how many vertices
        /// on the side wall itself (total = 2 × inner edge vertices).
        /// </summary>
        public sealed class SideWallEdgeMap
        {
            /// <summary>
            /// Direction that this map was computed for; the map's indices are only valid for inner
            /// tiles with the same grid size.
            /// </summary>
            public Boundary Side;
            public int[] InnerEdgeVertexIndices;
            /// <summary>
            /// Zero when no indices were assigned, which the builders treat as "nothing to build".
            /// </summary>
            public int Count => InnerEdgeVertexIndices?.Length ?? 0;
        }

        /// <summary>
        /// Builds a simple vertical side wall mesh for a side tile from its inner neighbor's top mesh.
        /// </summary>
        public static Mesh BuildSideWallFromInnerMesh(
            Tile sideTile,
            Mesh innerTopMesh)
        {
            // Non-side tiles and null tiles get an empty mesh rather than an exception.
            if (sideTile == null || !sideTile.IsSideTile)
                return new Mesh();

            // Find the inner neighbor - try all directions
            Tile inner = sideTile.InnerWest ?? sideTile.InnerEast ?? sideTile.InnerSouth ?? sideTile.InnerNorth;
            if (inner == null || innerTopMesh == null)
                return new Mesh();

            // The inner mesh must still have the full nx * ny grid layout from
            // BuildMeshFromHeights; if its vertices were compacted away or reordered, these
            // indices read the wrong points.
            int nx = inner.PointsPerTileX;
            int ny = inner.PointsPerTileY;
            // The wall drops to the inner tile's bounding-box minimum Z, so its depth follows that
            // tile's base and not the side tile's own.
            float innerTileBase = (float)inner.BoundingBox.Min.Z;

            var wallMesh = new Mesh();

            // Get top edge points from inner mesh based on side direction
            Point3d[] topEdge;
            int numEdgePoints;
            
            if (sideTile.SideDirection == Boundary.West)
            {
                // West edge: i=0, all j
                topEdge = new Point3d[ny];
                for (int j = 0; j < ny; j++)
                {
                    int innerIdx = 0 * ny + j; // WEST edge of inner tile
                    Point3f innerVertex = innerTopMesh.Vertices[innerIdx];
                    topEdge[j] = new Point3d(innerVertex.X, innerVertex.Y, innerVertex.Z);
                }
                numEdgePoints = ny;
            }
            else if (sideTile.SideDirection == Boundary.East)
            {
                // East edge: i=nx-1, all j
                topEdge = new Point3d[ny];
                int i = nx - 1;
                for (int j = 0; j < ny; j++)
                {
                    int innerIdx = i * ny + j; // EAST edge of inner tile
                    Point3f innerVertex = innerTopMesh.Vertices[innerIdx];
                    topEdge[j] = new Point3d(innerVertex.X, innerVertex.Y, innerVertex.Z);
                }
                numEdgePoints = ny;
            }
            else if (sideTile.SideDirection == Boundary.South)
            {
                // South edge: j=0, all i
                topEdge = new Point3d[nx];
                for (int i = 0; i < nx; i++)
                {
                    int innerIdx = i * ny + 0; // SOUTH edge of inner tile
                    Point3f innerVertex = innerTopMesh.Vertices[innerIdx];
                    topEdge[i] = new Point3d(innerVertex.X, innerVertex.Y, innerVertex.Z);
                }
                numEdgePoints = nx;
            }
            else if (sideTile.SideDirection == Boundary.North)
            {
                // North edge: j=ny-1, all i
                topEdge = new Point3d[nx];
                int j = ny - 1;
                for (int i = 0; i < nx; i++)
                {
                    int innerIdx = i * ny + j; // NORTH edge of inner tile
                    Point3f innerVertex = innerTopMesh.Vertices[innerIdx];
                    topEdge[i] = new Point3d(innerVertex.X, innerVertex.Y, innerVertex.Z);
                }
                numEdgePoints = nx;
            }
            else
            {
                // Unknown side direction
                return new Mesh();
            }

            // Build bottom edge points
            Point3d[] bottomEdge = new Point3d[numEdgePoints];
            // Bottom points sit directly below the top points, so every wall quad is vertical.
            for (int k = 0; k < numEdgePoints; k++)
            {
                bottomEdge[k] = new Point3d(
                    topEdge[k].X,
                    topEdge[k].Y,
                    innerTileBase
                );
            }

            // Add vertices: top edge first, then bottom edge
            wallMesh.Vertices.AddVertices(topEdge);
            // Top points fill indices 0..n-1 and bottom points fill n..2n-1; the face indices
            // below and UpdateSideWallVerticesFromInner rely on this order.
            wallMesh.Vertices.AddVertices(bottomEdge);

            // Create faces connecting top and bottom edges
            for (int k = 0; k < numEdgePoints - 1; k++)
            {
                // An edge with n points gives n-1 quads, so an edge of 11 points gives 10 faces.
                int topIdx1 = k;
                int topIdx2 = k + 1;
                int bottomIdx1 = numEdgePoints + k;
                int bottomIdx2 = numEdgePoints + k + 1;
                
                // Determine face orientation based on direction
                // For South and West, reverse orientation to ensure outward-facing normals
                if (sideTile.SideDirection == Boundary.West || 
                    sideTile.SideDirection == Boundary.South)
                {
                    // West/South: reverse orientation [top1, top2, bottom2, bottom1]
                    wallMesh.Faces.AddFace(topIdx1, topIdx2, bottomIdx2, bottomIdx1);
                }
                else
                {
                    // East/North: standard orientation [top2, top1, bottom1, bottom2]
                    wallMesh.Faces.AddFace(topIdx2, topIdx1, bottomIdx1, bottomIdx2);
                }
            }

            wallMesh.Normals.ComputeNormals();
            wallMesh.Compact();
            return wallMesh;
        }

        /// <summary>
        /// Computes which vertices of the inner tile's full top mesh correspond to
        /// the exposed edge for a given side tile (e.g. WEST edge of inner tile for a west side wall).
        /// </summary>
        public static SideWallEdgeMap ComputeInnerEdgeVertexIndices(
            Tile sideTile,
            Tile inner)
        {
            // Indices follow the i * ny + j layout of BuildMeshFromHeights and must match it.
            var map = new SideWallEdgeMap
            {
                Side = sideTile.SideDirection
            };

            int nx = inner.PointsPerTileX;
            int ny = inner.PointsPerTileY;

            switch (sideTile.SideDirection)
            {
                case Boundary.West:
                {
                    int[] idx = new int[ny];
                    for (int j = 0; j < ny; j++)
                    {
                        idx[j] = 0 * ny + j; // WEST edge
                    }
                    map.InnerEdgeVertexIndices = idx;
                    break;
                }
                case Boundary.East:
                {
                    int[] idx = new int[ny];
                    int i = nx - 1;
                    for (int j = 0; j < ny; j++)
                    {
                        idx[j] = i * ny + j; // EAST edge
                    }
                    map.InnerEdgeVertexIndices = idx;
                    break;
                }
                case Boundary.South:
                {
                    int[] idx = new int[nx];
                    for (int i = 0; i < nx; i++)
                    {
                        idx[i] = i * ny + 0; // SOUTH edge
                    }
                    map.InnerEdgeVertexIndices = idx;
                    break;
                }
                case Boundary.North:
                {
                    int[] idx = new int[nx];
                    int j = ny - 1;
                    for (int i = 0; i < nx; i++)
                    {
                        idx[i] = i * ny + j; // NORTH edge
                    }
                    map.InnerEdgeVertexIndices = idx;
                    break;
                }
                default:
                    // An unknown direction gives an empty map, so CreateSideWallMesh and
                    // UpdateSideWallVerticesFromInner do nothing for it.
                    map.InnerEdgeVertexIndices = Array.Empty<int>();
                    break;
            }

            return map;
        }

        /// <summary>
        /// Builds a *static* side‑wall mesh for a side tile based on the current
        /// inner top mesh.
        /// </summary>
        public static Mesh CreateSideWallMesh(
            Tile sideTile,
            Tile innerTile,
            Mesh innerTopMesh,
            SideWallEdgeMap map)
        {
            // Takes the inner tile explicitly and does not search the neighbours, unlike
            // BuildSideWallFromInnerMesh.
            var wallMesh = new Mesh();

            int edgeCount = map.Count;
            if (edgeCount == 0 || innerTopMesh == null)
                return wallMesh;

            // Z of the bottom plate of the inner tile
            float tileBaseZ = (float)innerTile.BoundingBox.Min.Z;

            // 1) Top edge vertices (from inner top mesh)
            for (int k = 0; k < edgeCount; k++)
            {
                int innerIdx = map.InnerEdgeVertexIndices[k];
                Point3f p = innerTopMesh.Vertices[innerIdx];
                wallMesh.Vertices.Add(p); // index [0 .. edgeCount‑1]
            }

            // 2) Bottom edge vertices
            for (int k = 0; k < edgeCount; k++)
            {
                int innerIdx = map.InnerEdgeVertexIndices[k];
                Point3f p = innerTopMesh.Vertices[innerIdx];
                // The vertex layout and winding match BuildSideWallFromInnerMesh, so both builders
                // make the same topology.
                wallMesh.Vertices.Add(new Point3d(p.X, p.Y, tileBaseZ)); // [edgeCount.. 2*edgeCount‑1]
            }

            // 3) Quads between consecutive top/bottom points
            //    Orientation depends on the side direction so normals point outward.
            for (int k = 0; k < edgeCount - 1; k++)
            {
                int topIdx1 = k;
                int topIdx2 = k + 1;
                int bottomIdx1 = edgeCount + k;
                int bottomIdx2 = edgeCount + k + 1;

                // For south and west use the
                // [top1, top2, bottom2, bottom1] orientation.
                if (sideTile.SideDirection == Boundary.West ||
                    sideTile.SideDirection == Boundary.South)
                {
                    wallMesh.Faces.AddFace(topIdx1, topIdx2, bottomIdx2, bottomIdx1);
                }
                else
                {
                    // For east and north the orientation is
                    // [top2, top1, bottom1, bottom2].
                    wallMesh.Faces.AddFace(topIdx2, topIdx1, bottomIdx1, bottomIdx2);
                }
            }

            wallMesh.Normals.ComputeNormals();
            wallMesh.Compact();
            return wallMesh;
        }

        /// <summary>
        /// Updates the top edge vertices of an existing side wall mesh from the latest
        /// inner top mesh, using the precomputed edge map. Assumes topology is unchanged.
        /// </summary>
        public static void UpdateSideWallVerticesFromInner(
            Mesh sideWallMesh,
            Mesh innerTopMesh,
            SideWallEdgeMap map)
        {
            int edgeCount = map.Count;
            if (edgeCount == 0 || sideWallMesh == null || innerTopMesh == null)
                return;

            for (int k = 0; k < edgeCount; k++)
            {
                int innerIdx = map.InnerEdgeVertexIndices[k];
                Point3f p = innerTopMesh.Vertices[innerIdx];

                // Top ring vertices are [0 .. edgeCount-1]
                sideWallMesh.Vertices.SetVertex(k, p);
                // Bottom ring [edgeCount .. 2*edgeCount-1] stays on the tile plate.
            }
        }

        /// <summary>
        /// Legacy convenience wrapper matching the signature of SubtractiveMeshBuilder.UpdateMeshFromTile,
        /// so existing callers can be redirected with minimal changes.
        /// </summary>
        public static void UpdateMeshFromTile_Legacy(
            Mesh meshToUpdate,
            Tile tile,
            bool logPerformance)
        {
            if (logPerformance) { GlobalDebugger.ResetCounter("MeshBuilder_Clear"); GlobalDebugger.ResetCounter("MeshBuilder_Vertices"); GlobalDebugger.ResetCounter("MeshBuilder_TopFaces"); GlobalDebugger.ResetCounter("MeshBuilder_SideWalls"); GlobalDebugger.ResetCounter("MeshBuilder_Normals"); GlobalDebugger.ResetCounter("MeshBuilder_Compact"); }
        
            if (logPerformance) GlobalDebugger.Start("MeshBuilder_Clear");
            // The mesh is cleared in place so callers keep their reference; the freshly built mesh
            // is appended in its place.
            meshToUpdate.Vertices.Clear();
            meshToUpdate.Faces.Clear();
            meshToUpdate.Normals.Clear();
            Mesh builtMesh = BuildMeshFromTile(tile);
            meshToUpdate.Append(builtMesh);
            if (logPerformance) GlobalDebugger.StopLimited("MeshBuilder_Clear", "      └─ Mesh cleared", 200);
            // These messages are logged only to keep the old log layout; the steps are timed
            // inside the clear/build block.
            if (logPerformance) GlobalDebugger.Log("      └─ Vertices created in-line", false);
            if (logPerformance) GlobalDebugger.Log("      └─ Top faces created in-line", false);
            if (logPerformance) GlobalDebugger.Log("      └─ Side walls created in-line", false);
            if (logPerformance) GlobalDebugger.Start("MeshBuilder_Normals");
            meshToUpdate.Normals.ComputeNormals();
            if (logPerformance) GlobalDebugger.StopLimited("MeshBuilder_Normals", "      └─ Normals computed", 200);
            if (logPerformance) GlobalDebugger.Start("MeshBuilder_Compact");
            meshToUpdate.Compact();
            if (logPerformance) GlobalDebugger.StopLimited("MeshBuilder_Compact", "      └─ Mesh compacted", 200);
        }
    }
}
