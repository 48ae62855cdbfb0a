using System;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    /// <summary>
    /// Uniform height grid with Heights indexed [y, x]; the counts must be at least 2, otherwise DX
    /// and DY divide by zero.
    /// </summary>
    public class BicubicGrid
    {
        // Surface heights (z values)
        public double[,] Heights;
        // Grid size and extents
        public int XCount, YCount;
        public double MinX, MaxX, MinY, MaxY;

        public double DX; // spacing in X
        public double DY; // spacing in Y
        public double XOffset = 0.0; // sensor pos offset
        public double YOffset = 0.0; // sensor pos offset

        /// <summary>
        /// Initializes a new grid with uniform spacing.
        /// </summary>
        /// <param name="xCount">Number of points in X</param>
        /// <param name="yCount">Number of points in Y</param>
        /// <param name="minX">Minimum X value (left boundary)</param>
        /// <param name="maxX">Maximum X value (right boundary)</param>
        /// <param name="minY">Minimum Y value (bottom boundary)</param>
        /// <param name="maxY">Maximum Y value (top boundary)</param>
        public BicubicGrid(int xCount, int yCount, double minX, double maxX, double minY, double maxY)
        {
            XCount = xCount;
            YCount = yCount;
            MinX = minX;
            MaxX = maxX;
            MinY = minY;
            MaxY = maxY;
            Heights = new double[yCount, xCount];

            DX = (MaxX - MinX) / (XCount - 1);
            DY = (MaxY - MinY) / (YCount - 1);
        }

        /// <summary>
        /// Bilinearly interpolate Z value at arbitrary X/Y using stored heights.
        /// </summary>
        public double InterpolateZ(double x, double y)
        {
            // Removing the sensor offset maps a nozzle position to the position the probe
            // measured.
            x -= XOffset;
            y -= YOffset;
            // Find which grid cell we're in
            int ix = (int)((x - MinX) / DX);
            int iy = (int)((y - MinY) / DY);
            // Clamping to the last full cell means points outside the grid are extrapolated
            // linearly from the border cell, so tx and ty may leave 0..1.
            ix = Math.Max(0, Math.Min(ix, XCount - 2));
            iy = Math.Max(0, Math.Min(iy, YCount - 2));

            double tx = (x - (MinX + ix * DX)) / DX;
            double ty = (y - (MinY + iy * DY)) / DY;

            // Bilinear interpolation
            double z00 = Heights[iy, ix];
            double z10 = Heights[iy, ix + 1];
            double z01 = Heights[iy + 1, ix];
            double z11 = Heights[iy + 1, ix + 1];

            return z00 * (1 - tx) * (1 - ty)
                 + z10 * tx * (1 - ty)
                 + z01 * (1 - tx) * ty
                 + z11 * tx * ty;
        }

        /// <summary>
        /// Rehydrate grid from flat serialized data stream (to use in GH).
        /// </summary>
        /// <param name="data">flat data array with 6 values followed by the flat Heights values</param>
        public static BicubicGrid Deserialize(List<double> data)
        {
            // Layout: xCount, yCount, minX, maxX, minY, maxY, then yCount*xCount heights row by
            // row, and finally XOffset and YOffset as the last two values.
            int xCount = (int)data[0];
            int yCount = (int)data[1];
            double minX = data[2], maxX = data[3];
            double minY = data[4], maxY = data[5];
            var grid = new BicubicGrid(xCount, yCount, minX, maxX, minY, maxY);
            int idx = 6;
            for (int j = 0; j < yCount; j++)
                for (int i = 0; i < xCount; i++)
                    grid.Heights[j, i] = data[idx++];
            // The offsets are read from the end of the list, so the list must hold exactly 6 +
            // xCount*yCount + 2 values for them to stay separate from the heights.
            grid.XOffset = data[data.Count - 2];
            grid.YOffset = data[data.Count - 1];
            return grid;
        }
    }
}
