/*
 * Turns pasted Klipper bed_mesh text into a Rhino quad mesh. BedMeshParser builds a BicubicGrid
 * from the text using the requested subdivision count. One vertex is placed per grid node, at MinX
 * + i·DX + XOffset, MinY + j·DY + YOffset, with the node's height as Z. Neighbouring nodes are
 * joined into quads, and vertices can optionally be coloured by normalized height. The mesh, its
 * bounding box and the grid's DX/DY spacing are output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Core;

namespace Toolpaths.Fdm.Components
{
    public class FdmBedMeshFromKlipper_Component : GH_Component
    {
        public FdmBedMeshFromKlipper_Component()
            : base(
                name: "FDM Bed Mesh From Klipper",
                nickname: "BedMesh",
                description: "Parses Klipper bed mesh configuration text and generates the warped mesh reported by Klipper.",
                category: "Toolpaths",
                subCategory: "Utils")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Klipper Mesh Text", "Text", "Raw Klipper bed_mesh output (copy from printer configuration).", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Subdivisions", "Subdiv", "Number of subdivisions between probed points (1-8).", GH_ParamAccess.item, 3);
            pManager.AddBooleanParameter("Colorize", "Color", "Apply a blue-white-red gradient to the mesh based on height.", GH_ParamAccess.item, true);

            // Colorize is marked optional explicitly, while Subdivisions already carries a default
            // of 3.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Bed Mesh", "Mesh", "Generated mesh aligned with the printer bed.", GH_ParamAccess.item);
            pManager.AddBoxParameter("Bounds", "Bounds", "Bounding box of the mesh in model space.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Cell Size", "dXY", "Grid spacing in X and Y (model units).", GH_ParamAccess.item);
        }

        private const int MaxSubdivisions = 8;

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string text = null;
            if (!DA.GetData(0, ref text) || string.IsNullOrWhiteSpace(text))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Klipper mesh text is required.");
                return;
            }

            int subdivisions = 3;
            DA.GetData(1, ref subdivisions);
            // Clamped to 1..MaxSubdivisions, so 0 becomes 1 and 20 becomes 8.
            subdivisions = Math.Max(1, Math.Min(MaxSubdivisions, subdivisions));

            bool colorize = true;
            DA.GetData(2, ref colorize);

            BicubicGrid grid;
            try
            {
                // Two further arguments of 0.0 follow the subdivision count. Any exception from
                // parsing is reported as an error and ends the solve.
                grid = BedMeshParser.ParseBedMesh(text, subdivisions, 0.0, 0.0);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to parse Klipper mesh: {ex.Message}");
                return;
            }

            // At least a 2×2 grid is needed to form one quad face.
            if (grid == null || grid.XCount < 2 || grid.YCount < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Parsed grid is invalid or empty.");
                return;
            }

            var mesh = new Mesh();

            // Capacity is one colour per grid node. A null list means no colouring is done.
            List<Color> vertexColors = colorize ? new List<Color>(grid.XCount * grid.YCount) : null;

            // A first pass finds the height range, which has to be known before any vertex colour
            // can be normalized.
            double minHeight = double.MaxValue;
            double maxHeight = double.MinValue;
            for (int j = 0; j < grid.YCount; j++)
            {
                for (int i = 0; i < grid.XCount; i++)
                {
                    // Heights is indexed [j, i], so j steps along Y and i along X.
                    double h = grid.Heights[j, i];
                    if (h < minHeight) minHeight = h;
                    if (h > maxHeight) maxHeight = h;
                }
            }
            double heightRange = maxHeight - minHeight;
            // A flat grid would divide by zero. With the range forced to 1, every vertex
            // normalizes to 0 and is coloured blue.
            if (heightRange <= 1e-9)
                heightRange = 1.0;

            for (int j = 0; j < grid.YCount; j++)
            {
                for (int i = 0; i < grid.XCount; i++)
                {
                    // Vertices are added row by row, so node (i, j) has index i + j·XCount, which
                    // the face loop relies on.
                    double x = grid.MinX + i * grid.DX + grid.XOffset;
                    double y = grid.MinY + j * grid.DY + grid.YOffset;
                    double z = grid.Heights[j, i];
                    mesh.Vertices.Add(x, y, z);

                    if (vertexColors != null)
                    {
                        double normalized = (z - minHeight) / heightRange;
                        vertexColors.Add(InterpolateThermalGradient(normalized));
                    }
                }
            }

            for (int j = 0; j < grid.YCount - 1; j++)
            {
                for (int i = 0; i < grid.XCount - 1; i++)
                {
                    // Corners go around each cell: (i,j), (i+1,j), (i+1,j+1), (i,j+1). With XCount
                    // 3, the cell i=0, j=0 uses vertices 0, 1, 4, 3.
                    int a = i + j * grid.XCount;
                    int b = (i + 1) + j * grid.XCount;
                    int c = (i + 1) + (j + 1) * grid.XCount;
                    int d = i + (j + 1) * grid.XCount;
                    mesh.Faces.AddFace(a, b, c, d);
                }
            }

            if (vertexColors != null)
            {
                // Colours are added in the same order as the vertices, so each colour lines up
                // with its vertex index.
                mesh.VertexColors.Clear();
                foreach (var color in vertexColors)
                    mesh.VertexColors.Add(color);
            }

            mesh.Normals.ComputeNormals();
            mesh.Compact();

            var bounds = new Box(mesh.GetBoundingBox(true));
            // Spacing is read from the grid object, with the Z component fixed at 0.
            var dxy = new Vector3d(grid.DX, grid.DY, 0.0);

            DA.SetData(0, mesh);
            DA.SetData(1, bounds);
            DA.SetData(2, dxy);
        }

        protected override Bitmap Icon => Toolpaths.Fdm.Properties.Resources.FDM_KlipperBedMesh_icon;
        public override Guid ComponentGuid => new Guid("f1336240-55f0-4b9a-9f9a-74142a60f3d4");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        /// <summary>
        /// Maps t through blue, then white, then red. t=0 gives (0,0,255), t=0.25 gives
        /// (127,127,255), t=0.5 gives white, and t=1 gives (255,0,0). Out-of-range t is clamped
        /// first.
        /// </summary>
        private static Color InterpolateThermalGradient(double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));

            if (t < 0.5)
            {
                int value = (int)(t * 2.0 * 255.0);
                return Color.FromArgb(value, value, 255);
            }

            double normalized = (t - 0.5) * 2.0;
            int red = (int)((1.0 - normalized) * 255.0);
            return Color.FromArgb(255, red, red);
        }
    }
}
