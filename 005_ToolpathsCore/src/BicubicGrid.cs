/*
 * Holds a regular rectangular grid of heights and returns an interpolated Z for a world XY point.
 * Deserialize rebuilds a grid from a flat list of numbers: the two counts, the four bounds, then
 * heights row by row, with the last two entries read as X and Y offsets. InterpolateZ subtracts
 * the offsets and then picks either bilinear blending inside one cell or Catmull-Rom blending over
 * a 4x4 neighbourhood. Both modes clamp the cell index and the in-cell fraction, so points outside
 * the bounds return values taken from the edge of the grid.
 */
using System;
using System.Collections.Generic;

namespace Toolpaths.Core;

public class BicubicGrid
{
    /// <summary>
    /// Indexed [row, column], where the row follows Y (j) and the column follows X (i).
    /// </summary>
    public double[,] Heights;
    public int XCount;
    public int YCount;
    public double MinX, MaxX, MinY, MaxY;
    /// <summary>
    /// Spacing between samples is span / (count - 1); for example MinX 0, MaxX 10 and XCount 6 give
    /// DX 2.
    /// </summary>
    public double DX, DY;
    /// <summary>
    /// Subtracted from every query point before lookup; Deserialize sets them, and the constructor
    /// leaves them at 0.
    /// </summary>
    public double XOffset, YOffset;

    /// <summary>
    /// InterpolateZ treats any mode value other than 1 as bilinear.
    /// </summary>
    public const int InterpolationBilinear = 0;
    public const int InterpolationBicubic = 1;

    public static Toolpaths.Core.BicubicGrid Deserialize(System.Collections.Generic.List<double> data)
    {
        // first six entries define grid dimension and bounds
        var xCount = (int)data[0];
        var yCount = (int)data[1];
        var minX = data[2];
        var maxX = data[3];
        var minY = data[4];
        var maxY = data[5];

        var grid = new Toolpaths.Core.BicubicGrid(xCount, yCount, minX, maxX, minY, maxY);

        // Heights begin right after the six header entries, with Y as the outer loop; a 3 x 2 grid
        // reads indices 6 to 11. The offsets are always taken from the last two entries, whatever
        // the counts say.
        var idx = 6;
        for (var j = 0; j < yCount; j++)
        for (var i = 0; i < xCount; i++) grid.Heights[j, i] = data[idx++];

        // offsets
        grid.XOffset = data[data.Count - 2];
        grid.YOffset = data[data.Count - 1];

        return grid;
    }

    public BicubicGrid(int xCount, int yCount, double minX, double maxX, double minY, double maxY)
    {
        this.XCount = xCount;
        this.YCount = yCount;
        this.MinX = minX;
        this.MaxX = maxX;
        this.MinY = minY;
        this.MaxY = maxY;
        this.Heights = new double[yCount, xCount];
        this.DX = (this.MaxX - this.MinX) / (this.XCount - 1);
        this.DY = (this.MaxY - this.MinY) / (this.YCount - 1);
    }

    /// <summary>
    /// The two-argument overload always uses bilinear interpolation.
    /// </summary>
    public double InterpolateZ(double x, double y)
    {
        return InterpolateZ(x, y, InterpolationBilinear);
    }

    /// <summary>
    /// Interpolates the height at specified coordinates (x,y) using the selected interpolation mode.
    /// </summary>
    /// <param name="x">X coordinate in world coordinates</param>
    /// <param name="y">Y coordinate in world coordinates</param>
    /// <param name="interpolationMode">0 = Bilinear, 1 = Bicubic </param>
    /// <returns>Interpolated Z value</returns>
    public double InterpolateZ(double x, double y, int interpolationMode)
    {
        // Shifts the query into grid space before any index math.
        x -= this.XOffset;
        y -= this.YOffset;
        if (interpolationMode == InterpolationBicubic)
            return InterpolateBicubic(x, y);
        return InterpolateBilinear(x, y);
    }

    private double InterpolateBilinear(double x, double y)
    {
        // The cast truncates toward zero, so a point slightly below MinX still maps to cell 0;
        // points further out are fixed by the clamp below.
        var i = (int)((x - this.MinX) / this.DX);
        var j = (int)((y - this.MinY) / this.DY);

        // XCount - 2 keeps i + 1 a valid column, so the grid needs at least two samples in each
        // direction.
        i = Clamp(i, 0, this.XCount - 2);
        j = Clamp(j, 0, this.YCount - 2);

        // This is the fraction across the cell; for example MinX 0, DX 2 and x 5 give i 2 and fx
        // 0.5. Clamping it to 0..1 holds points outside the grid at the edge value instead of
        // extrapolating.
        var fx = (x - (this.MinX + i * this.DX)) / this.DX;
        var fy = (y - (this.MinY + j * this.DY)) / this.DY;

        fx = Clamp01(fx);
        fy = Clamp01(fy);

        var h00 = this.Heights[j, i];
        var h10 = this.Heights[j, i + 1];
        var h01 = this.Heights[j + 1, i];
        var h11 = this.Heights[j + 1, i + 1];

        return h00 * (1 - fx) * (1 - fy)
               + h10 * fx * (1 - fy)
               + h01 * (1 - fx) * fy
               + h11 * fx * fy;
    }

    private double InterpolateBicubic(double x, double y)
    {
        // Map world coordinates into grid index space
        var xf = (x - this.MinX) / this.DX;
        var yf = (y - this.MinY) / this.DY;

        // Floor, unlike the truncation in the bilinear path, gives -1 for a slightly negative xf;
        // the clamp then raises it to 0.
        var i = (int)Math.Floor(xf);
        var j = (int)Math.Floor(yf);

        // Clamp base cell so i-1, i+2, j-1, j+2 remain inside grid
        i = Clamp(i, 0, this.XCount - 2);
        j = Clamp(j, 0, this.YCount - 2);

        // Past MaxX, xf - i exceeds 1 and is clamped to 1, so the result equals the edge sample.
        var tx = Clamp01(xf - i);
        var ty = Clamp01(yf - j);

        // Blends along X for row jj using columns i-1 to i+2; SampleClamped repeats edge values
        // for column -1 or XCount. It returns a one-element array that is only read at index 0.
        double[] Row(int jj)
        {
            var r0 = SampleClamped(i - 1, jj);
            var r1 = SampleClamped(i, jj);
            var r2 = SampleClamped(i + 1, jj);
            var r3 = SampleClamped(i + 2, jj);

            return new[]
            {
                CatmullRom(r0, r1, r2, r3, tx)
            };
        }

        // Four X-blended rows j-1 to j+2 are then blended along Y with ty to give the final
        // height.
        var p0 = Row(j - 1);
        var p1 = Row(j);
        var p2 = Row(j + 1);
        var p3 = Row(j + 2);

        var z0 = CatmullRom(p0[0], p1[0], p2[0], p3[0], ty);
        return z0;
    }

    /// <summary>
    /// Sample height with clamping at the grid edges.
    /// </summary>
    private double SampleClamped(int i, int j)
    {
        var ir = Clamp(i, 0, this.XCount - 1);
        var jr = Clamp(j, 0, this.YCount - 1);
        return this.Heights[jr, ir];
    }

    /// <summary>
    /// The curve passes through p1 at t = 0 and p2 at t = 1: at t = 1 the terms sum to 0.5 * 2 *
    /// p2. Between those points it can overshoot the range of the samples.
    /// </summary>
    private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
    {
        var t2 = t * t;
        var t3 = t2 * t;

        return 0.5 * ((2 * p1) + (-p0 + p2) * t
                             + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t2
                             + (-p0 + 3 * p1 - 3 * p2 + p3) * t3);
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static int Clamp(int value, int min, int max)
    {
        if (value < min)
            return min;
        if (value > max)
            return max;
        return value;
    }

    private static double Clamp01(double value)
    {
        if (value < 0)
            return 0;
        if (value > 1)
            return 1;
        return value;
    }
}
