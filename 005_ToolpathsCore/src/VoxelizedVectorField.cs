/*
 * Samples a VectorField once onto a regular 3D grid of voxel centres covering a bounding box, then
 * serves smooth displacement lookups from that grid. The constructor fills every voxel in
 * parallel; ApplyGradientLimit can then relax the grid in place so that neighbouring displacements
 * differ by no more than a slope limit; Sample interpolates the grid with tricubic Catmull-Rom
 * splines, and Displace applies Sample to each polyline vertex scaled by an optional mask.
 * Smoothing changes what later Sample and Displace calls return, so it has to run before them.
 */
using System;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    public class VoxelizedVectorField
    {
        /// <summary>
        /// Displacement vectors indexed [x, y, z]; the counts below are its dimensions, and voxel
        /// (i, j, k) holds the value at GetVoxelCenter(i, j, k).
        /// </summary>
        private readonly Vector3d[,,] _grid;
        private readonly BoundingBox _bounds;
        private readonly double _voxelSize;
        private readonly int _countX, _countY, _countZ;

        /// <summary>
        /// Strength is passed unchanged to the source for every voxel, so the grid stores final
        /// displacements rather than raw field directions.
        /// </summary>
        public VoxelizedVectorField(VectorField source, double voxelSize, BoundingBox bounds, double strength)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if (voxelSize <= 0) throw new ArgumentException("Voxel size must be positive.", nameof(voxelSize));

            _voxelSize = voxelSize;
            _bounds = bounds;
            
            // Calculate grid dimensions
            var diagonal = _bounds.Max - _bounds.Min;
            // One extra cell per axis lets the last centre reach past Max; for a 10 unit span and
            // voxel size 3, Ceiling(3.33) + 1 gives 5 cells with centres from 1.5 to 13.5.
            // Math.Max keeps at least one cell when the span is zero or negative.
            _countX = Math.Max(1, (int)Math.Ceiling(diagonal.X / voxelSize) + 1);
            _countY = Math.Max(1, (int)Math.Ceiling(diagonal.Y / voxelSize) + 1);
            _countZ = Math.Max(1, (int)Math.Ceiling(diagonal.Z / voxelSize) + 1);

            _grid = new Vector3d[_countX, _countY, _countZ];

            // Sample the first voxel on this thread so any lazy setup in the source completes
            // before the parallel workers read it.
            _grid[0, 0, 0] = source.ConvertToDisplacement(GetVoxelCenter(0, 0, 0), strength);

            // Sample the voxelized version of the provided field
            System.Threading.Tasks.Parallel.For(0, _countX, i =>
            {
                // Each parallel worker owns one i slice, so no two workers write the same cell.
                for (int j = 0; j < _countY; j++)
                {
                    for (int k = 0; k < _countZ; k++)
                    {
                        Point3d pt = GetVoxelCenter(i, j, k);
                        _grid[i, j, k] = source.ConvertToDisplacement(pt, strength);
                    }
                }
            });
        }

        /// <summary>
        /// Centres sit half a voxel in from each index boundary, e.g. index 0 with voxel size 2
        /// lies 1 unit past Min.
        /// </summary>
        private Point3d GetVoxelCenter(int i, int j, int k)
        {
            return new Point3d(
                _bounds.Min.X + (i + 0.5) * _voxelSize,
                _bounds.Min.Y + (j + 0.5) * _voxelSize,
                _bounds.Min.Z + (k + 0.5) * _voxelSize);
        }

        /// <summary>
        /// Smooths the voxel grid to limit gradient (slope).
        /// Applied iteratively as a box blur/diffusion on the voxel values.
        /// </summary>
        /// <param name="maxZGradient">Maximum allowed Z-axis slope (Delta Z / Delta XY).</param>
        /// <param name="maxXYGradient">Maximum allowed XY-plane slope (Delta XY / Delta XY).</param>
        /// <param name="iterations">Number of smoothing passes.</param>
        public void ApplyGradientLimit(double maxZGradient, double maxXYGradient, int iterations = 50, double damping = 0.25)
        {
            // A limit that is NaN, zero or negative turns that check off, and with both off the
            // grid is left untouched.
            bool limitZ = !double.IsNaN(maxZGradient) && maxZGradient > 0;
            bool limitXY = !double.IsNaN(maxXYGradient) && maxXYGradient > 0;

            if (!limitZ && !limitXY) return;

            // The slope is turned into a largest allowed difference between adjacent voxels, e.g.
            // gradient 0.2 with voxel size 2 allows 0.4.
            double maxAllowedZDiff = limitZ ? (maxZGradient * _voxelSize) : double.MaxValue;
            double maxAllowedXYDiff = limitXY ? (maxXYGradient * _voxelSize) : double.MaxValue;

            // Buffers are reused across passes; each pass reads only _grid and writes only its own
            // temp cell, so the update does not depend on thread order.
            var tempX = new double[_countX, _countY, _countZ];
            var tempY = new double[_countX, _countY, _countZ];
            var tempZ = new double[_countX, _countY, _countZ];

            for (int iter = 0; iter < iterations; iter++)
            {
                // Any worker that finds an excess sets this flag; a pass that finds none ends the
                // loop early.
                bool anyChange = false;

                // Copy current state to tempX, tempY, tempZ
                for (int i = 0; i < _countX; i++)
                {
                    for (int j = 0; j < _countY; j++)
                    {
                        for (int k = 0; k < _countZ; k++)
                        {
                            tempX[i,j,k] = _grid[i,j,k].X;
                            tempY[i,j,k] = _grid[i,j,k].Y;
                            tempZ[i,j,k] = _grid[i,j,k].Z;
                        }
                    }
                }

                System.Threading.Tasks.Parallel.For(0, _countX, i =>
                {
                    for (int j = 0; j < _countY; j++)
                    {
                        for (int k = 0; k < _countZ; k++)
                        {
                            var val = _grid[i, j, k];

                            double sumDeltaX = 0;
                            double sumDeltaY = 0;
                            double sumDeltaZ = 0;
                            
                            // Only the four neighbours in the same k layer are compared, so both
                            // limits act across X and Y grid steps, never between Z layers.
                            int[] dx = { -1, 1, 0, 0 };
                            int[] dy = { 0, 0, -1, 1 };

                            for (int n = 0; n < 4; n++)
                            {
                                int ni = i + dx[n];
                                int nj = j + dy[n];

                                if (ni >= 0 && ni < _countX && nj >= 0 && nj < _countY)
                                {
                                    var neighbor = _grid[ni, nj, k];

                                    // The XY limit governs the X and Y vector components, and the
                                    // Z limit governs the Z component.
                                    if (limitXY)
                                    {
                                        double diffX = val.X - neighbor.X;
                                        if (Math.Abs(diffX) > maxAllowedXYDiff)
                                        {
                                            double excess = Math.Abs(diffX) - maxAllowedXYDiff;
                                            // Half the excess per neighbour is requested; e.g.
                                            // values 1.0 against 0.2 with limit 0.4 give excess
                                            // 0.4 and a pull of -0.2 toward the neighbour.
                                            sumDeltaX -= Math.Sign(diffX) * excess * 0.5;
                                            anyChange = true;
                                        }

                                        double diffY = val.Y - neighbor.Y;
                                        if (Math.Abs(diffY) > maxAllowedXYDiff)
                                        {
                                            double excess = Math.Abs(diffY) - maxAllowedXYDiff;
                                            sumDeltaY -= Math.Sign(diffY) * excess * 0.5;
                                            anyChange = true;
                                        }
                                    }

                                    if (limitZ)
                                    {
                                        double diffZ = val.Z - neighbor.Z;
                                        if (Math.Abs(diffZ) > maxAllowedZDiff)
                                        {
                                            double excess = Math.Abs(diffZ) - maxAllowedZDiff;
                                            sumDeltaZ -= Math.Sign(diffZ) * excess * 0.5;
                                            anyChange = true;
                                        }
                                    }
                                }
                            }

                            // Damping scales the summed pull, so -0.2 with the default 0.25 moves
                            // the value by -0.05 this pass; sums under 1e-9 keep the copied value.
                            if (Math.Abs(sumDeltaX) > 1e-9) tempX[i,j,k] = val.X + (sumDeltaX * damping);
                            if (Math.Abs(sumDeltaY) > 1e-9) tempY[i,j,k] = val.Y + (sumDeltaY * damping);
                            if (Math.Abs(sumDeltaZ) > 1e-9) tempZ[i,j,k] = val.Z + (sumDeltaZ * damping);
                        }
                    }
                });

                // Commit changes back to _grid after the parallel loop completes
                for (int i = 0; i < _countX; i++)
                    for (int j = 0; j < _countY; j++)
                        for (int k = 0; k < _countZ; k++)
                            _grid[i, j, k] = new Vector3d(tempX[i, j, k], tempY[i, j, k], tempZ[i, j, k]);

                if (!anyChange) break; // Converged
            }
        }

        /// <summary>
        /// Uniform Catmull-Rom between p1 and p2: t = 0 returns p1 and t = 1 returns p2, with p0
        /// and p3 shaping the tangents.
        /// </summary>
        private static double CatmullRom(double p0, double p1, double p2, double p3, double t)
        {
            double t2 = t * t;
            double t3 = t2 * t;
            return 0.5 * ((2.0 * p1) +
                          (-p0 + p2) * t +
                          (2.0 * p0 - 5.0 * p1 + 4.0 * p2 - p3) * t2 +
                          (-p0 + 3.0 * p1 - 3.0 * p2 + p3) * t3);
        }

        /// <summary>
        /// Out-of-range indices snap to the nearest edge voxel, so lookups near or outside the box
        /// repeat edge values.
        /// </summary>
        private Vector3d GetGridClamped(int i, int j, int k)
        {
            i = Math.Max(0, Math.Min(i, _countX - 1));
            j = Math.Max(0, Math.Min(j, _countY - 1));
            k = Math.Max(0, Math.Min(k, _countZ - 1));
            return _grid[i, j, k];
        }

        /// <summary>
        /// Samples the field at a world coordinate using Tricubic (Catmull-Rom) Interpolation.
        /// </summary>
        public Vector3d Sample(Point3d location)
        {
            // Normalize position to grid space (0 to countX, etc.)
            double fx = (location.X - _bounds.Min.X) / _voxelSize - 0.5;
            // Subtracting 0.5 puts voxel centres on whole numbers; with Min 0 and voxel size 2, x
            // = 5 gives fx = 2.0, so tx = 0 and the result along X is exactly voxel 2.
            double fy = (location.Y - _bounds.Min.Y) / _voxelSize - 0.5;
            double fz = (location.Z - _bounds.Min.Z) / _voxelSize - 0.5;

            // Grid indices of the lower corner of the voxel containing the point
            int ix = (int)Math.Floor(fx);
            int iy = (int)Math.Floor(fy);
            int iz = (int)Math.Floor(fz);

            // Local coordinates within the voxel [0, 1]
            double tx = fx - ix;
            double ty = fy - iy;
            double tz = fz - iz;

            // Tricubic Interpolation using Catmull-Rom spline (4x4x4 neighborhood)
            Vector3d[,] z_strips = new Vector3d[4, 4];
            // The 4x4 columns around the point are first interpolated along Z, one strip per (i,
            // j) pair, from 64 clamped lookups.
            for (int i = -1; i <= 2; i++)
            {
                for (int j = -1; j <= 2; j++)
                {
                    var p0 = GetGridClamped(ix + i, iy + j, iz - 1);
                    var p1 = GetGridClamped(ix + i, iy + j, iz);
                    var p2 = GetGridClamped(ix + i, iy + j, iz + 1);
                    var p3 = GetGridClamped(ix + i, iy + j, iz + 2);

                    z_strips[i + 1, j + 1] = new Vector3d(
                        CatmullRom(p0.X, p1.X, p2.X, p3.X, tz),
                        CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, tz),
                        CatmullRom(p0.Z, p1.Z, p2.Z, p3.Z, tz)
                    );
                }
            }

            // Each row of four Z results is then collapsed along Y.
            var y_strips = new Vector3d[4];
            for (int i = 0; i < 4; i++)
            {
                var p0 = z_strips[i, 0];
                var p1 = z_strips[i, 1];
                var p2 = z_strips[i, 2];
                var p3 = z_strips[i, 3];

                y_strips[i] = new Vector3d(
                    CatmullRom(p0.X, p1.X, p2.X, p3.X, ty),
                    CatmullRom(p0.Y, p1.Y, p2.Y, p3.Y, ty),
                    CatmullRom(p0.Z, p1.Z, p2.Z, p3.Z, ty)
                );
            }

            // The last four values are interpolated along X to give the final vector.
            var p0_x = y_strips[0];
            var p1_x = y_strips[1];
            var p2_x = y_strips[2];
            var p3_x = y_strips[3];

            return new Vector3d(
                CatmullRom(p0_x.X, p1_x.X, p2_x.X, p3_x.X, tx),
                CatmullRom(p0_x.Y, p1_x.Y, p2_x.Y, p3_x.Y, tx),
                CatmullRom(p0_x.Z, p1_x.Z, p2_x.Z, p3_x.Z, tx)
            );
        }

        /// <summary>
        /// Displaces an entire polyline using the voxelized field.
        /// </summary>
        public Polyline Displace(Polyline polyline, double[] mask = null)
        {
            // Displace the points in parallel
            Polyline result = new Polyline(polyline.Count);
            // The list is filled with Unset placeholders first so the parallel loop can assign by
            // index.
            for(int i=0; i<polyline.Count; i++) result.Add(Point3d.Unset);

            // A null or empty mask means every vertex gets the full displacement.
            bool hasMask = mask != null && mask.Length > 0;

            System.Threading.Tasks.Parallel.For(0, polyline.Count, i =>
            {
                var pt = polyline[i];
                double falloff = 1.0;
                if (hasMask)
                {
                    // A mask shorter than the polyline repeats its last value for the remaining
                    // vertices.
                    if (i < mask.Length) falloff = mask[i];
                    else falloff = mask[mask.Length - 1];
                }

                // A near-zero falloff copies the vertex unchanged and skips sampling.
                if (Math.Abs(falloff) < 1e-6)
                {
                    result[i] = pt;
                }
                else
                {
                    var dir = Sample(pt);
                    // Falloff scales the sampled displacement, so 0.5 moves the vertex half as far
                    // and a negative value moves it the other way.
                    result[i] = pt + dir * falloff;
                }
            });

            return result;
        }

        /// <summary>
        /// Number of voxels along X, Y and Z, as set in the constructor.
        /// </summary>
        public (int X, int Y, int Z) GridDimensions => (_countX, _countY, _countZ);
    }
}
