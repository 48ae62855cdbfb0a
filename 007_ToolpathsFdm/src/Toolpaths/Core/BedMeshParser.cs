/*
 * Reads Klipper saved-config text line by line, taking the probe counts and extents from "#*# key
 * =" lines and the probed heights from tab-indented "#*#" rows. ParseBedMesh lays the heights into
 * a row-major y-by-x array and resamples them onto a finer BicubicGrid with Catmull-Rom splines,
 * first along x and then along y. If either margin is positive, ExpandGrid then resamples that
 * grid over wider extents through BicubicGrid.InterpolateZ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Toolpaths.Core
{
    public static class BedMeshParser
    {
        /// <summary>
        /// Parses a Klipper-style saved bed mesh and returns a subdivided BicubicGrid.
        /// </summary>
        /// <param name="input">Raw input text</param>
        /// <param name="subdivisions">How many subdivisions per mesh gap</param>
        public static BicubicGrid ParseBedMesh(string input, int subdivisions, double expandMarginX = 0.0, double expandMarginY = 0.0)
        {
            int x_count = 0, y_count = 0;
            double min_x = 0, max_x = 0, min_y = 0, max_y = 0;
            var raw_heights = new List<double>();

            // Splitting on both '\n' and '\r' and dropping empty entries handles LF and CRLF text
            // alike.
            foreach (var line in input.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();

                // Keys may appear in any order. A missing key leaves its value at 0, and a
                // non-numeric value makes Parse throw.
                if (trimmed.StartsWith("#*# x_count ="))
                    x_count = int.Parse(trimmed.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                else if (trimmed.StartsWith("#*# y_count ="))
                    y_count = int.Parse(trimmed.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                else if (trimmed.StartsWith("#*# min_x ="))
                    min_x = double.Parse(trimmed.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                else if (trimmed.StartsWith("#*# max_x ="))
                    max_x = double.Parse(trimmed.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                else if (trimmed.StartsWith("#*# min_y ="))
                    min_y = double.Parse(trimmed.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                else if (trimmed.StartsWith("#*# max_y ="))
                    max_y = double.Parse(trimmed.Split('=')[1].Trim(), CultureInfo.InvariantCulture);
                else if (trimmed.StartsWith("#*# \t"))
                {
                    // e.g. "#*#       -2.861250, -2.365000, ..."
                    raw_heights.AddRange(
                        trimmed.Replace("#*# \t", "")
                               .Split(',')
                               .Select(s => double.Parse(s.Trim(), CultureInfo.InvariantCulture))
                    );
                }
            }

            // Reformat raw heights into [y, x] 2D array (row-major for probe rows)
            var heightMap = new double[y_count, x_count];
            // raw_heights must hold at least x_count*y_count values. Fewer throw an index error,
            // and any extra values are ignored.
            for (int row = 0; row < y_count; row++)
                for (int col = 0; col < x_count; col++)
                    heightMap[row, col] = raw_heights[row * x_count + col];

            // Create a subdivided BicubicGrid spanning the full mesh
            int m = (x_count - 1) * subdivisions + 1;
            // Each probe gap is split into subdivisions steps. For example, x_count=5 and
            // subdivisions=4 give m=(5-1)*4+1=17 points, so the first and last samples fall
            // exactly on min_x and max_x.
            int n = (y_count - 1) * subdivisions + 1;
            var grid = new BicubicGrid(m, n, min_x, max_x, min_y, max_y);

            // Cubic Catmull-Rom interpolator
            Func<double, double, double, double, double, double> Bez = (p0, p1, p2, p3, t) =>
            {
                // With these Catmull-Rom coefficients the curve returns p1 at t=0 and p2 at t=1,
                // so it passes through the two middle samples.
                var a = -0.5 * p0 + 1.5 * p1 - 1.5 * p2 + 0.5 * p3;
                var b = p0 - 2.5 * p1 + 2.0 * p2 - 0.5 * p3;
                var c = -0.5 * p0 + 0.5 * p2;
                var d = p1;
                return a * t * t * t + b * t * t + c * t + d;
            };

            for (int j = 0; j < n; j++)
            {
                for (int i_grid = 0; i_grid < m; i_grid++)
                {
                    // Map grid indices to mesh space
                    double xf = (double)i_grid / subdivisions;
                    double yf = (double)j / subdivisions;

                    // xf is a position measured in probe-index units. For example, with
                    // subdivisions=4, i_grid=6 gives xf=1.5, so xi=1 and tx=0.5.
                    int xi = (int)xf, yi = (int)yf;
                    // Clamp range so 4x4 bicubic patch is valid
                    xi = Math.Max(1, Math.Min(xi, x_count - 3));
                    yi = Math.Max(1, Math.Min(yi, y_count - 3));

                    double tx = xf - xi, ty = yf - yi;

                    // Interpolate 4 rows in x-direction
                    var cols = new double[4][];
                    for (int row = 0; row < 4; row++)
                    {
                        cols[row] = new double[4];
                        for (int col = 0; col < 4; col++)
                            cols[row][col] = heightMap[yi + row - 1, xi + col - 1];
                    }

                    var rows = new double[4];
                    for (int row = 0; row < 4; row++)
                        rows[row] = Bez(cols[row][0], cols[row][1], cols[row][2], cols[row][3], tx);

                    // Interpolate final z in y-direction
                    grid.Heights[j, i_grid] = Bez(rows[0], rows[1], rows[2], rows[3], ty);
                }
            }

            if (expandMarginX > 0 || expandMarginY > 0)
                grid = ExpandGrid(grid, expandMarginX, expandMarginY);

            return grid;
        }

        /// <summary>
        /// Here n counts X points and m counts Y points, which is the reverse of ParseBedMesh.
        /// </summary>
        private static BicubicGrid ExpandGrid(BicubicGrid source, double expandMarginX, double expandMarginY)
        {
            double minX = source.MinX - expandMarginX;
            double maxX = source.MaxX + expandMarginX;
            double minY = source.MinY - expandMarginY;
            double maxY = source.MaxY + expandMarginY;

            // Adds 2*max(1, ceil(margin/DX)) points, so an axis with a zero margin still gains 2.
            // For example, a 17-point grid over 0..32 (DX=2) with a margin of 5 becomes 23 points
            // over -5..37. The recomputed spacing is then 42/22, about 1.91.
            int n = source.XCount + (int)Math.Max(1, Math.Ceiling(expandMarginX / Math.Max(source.DX, 1e-6))) * 2;
            int m = source.YCount + (int)Math.Max(1, Math.Ceiling(expandMarginY / Math.Max(source.DY, 1e-6))) * 2;

            var expanded = new BicubicGrid(n, m, minX, maxX, minY, maxY);

            for (int j = 0; j < m; j++)
            {
                double yLocal = minY + j * expanded.DY;
                for (int i_grid = 0; i_grid < n; i_grid++)
                {
                    double xLocal = minX + i_grid * expanded.DX;
                    // Points outside the source extents land in a clamped edge cell with tx or ty
                    // outside [0,1], so their heights are linearly extrapolated. InterpolateZ also
                    // subtracts the source XOffset and YOffset, which stay at their default of 0
                    // on a freshly parsed grid.
                    expanded.Heights[j, i_grid] = source.InterpolateZ(xLocal, yLocal);
                }
            }

            return expanded;
        }
    }
}
