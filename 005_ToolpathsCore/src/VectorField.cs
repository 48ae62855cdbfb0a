/*
 * Interpolates a smooth vector field from sample points with Gaussian radial basis functions and
 * uses it to move polyline vertices. Weights are solved from the kernel matrix once and cached.
 * Each evaluation sums the weighted kernels at a location, and Displace evaluates every vertex in
 * parallel after making sure the weights exist.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace Toolpaths.Core;

/// <summary>
/// Pure C# data structure for RBF Vector Field.
/// Solves for weights w = A^-1 * v and provides evaluation.
/// </summary>
public class VectorField
{
    readonly Point3d[] _points;
    readonly Vector3d[] _vectors;
    readonly double[] _sigmas;
    
    // Cached weights
    double[]? _weightsX;
    double[]? _weightsY;
    double[]? _weightsZ;
    /// <summary>
    /// Copy of the widths used for the last solve; the weights are recomputed when any width
    /// differs from it by more than 1e-9.
    /// </summary>
    double[]? _lastSigmas; // Cache key

    public VectorField(IList<Point3d> points, IList<Vector3d> vectors, IList<double> sigmas)
    {
        if (points == null || vectors == null || sigmas == null) throw new ArgumentNullException();
        if (points.Count != vectors.Count) throw new ArgumentException("Points and Vectors counts must match.");

        _points = new Point3d[points.Count];
        _vectors = new Vector3d[points.Count];
        _sigmas = new double[points.Count];

        for (int i = 0; i < points.Count; i++)
        {
            _points[i] = points[i];
            _vectors[i] = vectors[i];
            // Fewer sigmas than points: repeat the last one.
            if (i < sigmas.Count)
            {
                // Widths are floored at 1e-6 so that d/sigma never divides by zero. Extra sigmas
                // beyond the point count are ignored, and an empty list gives unit width
                // everywhere.
                _sigmas[i] = Math.Max(1e-6, sigmas[i]);
            }
            else if (sigmas.Count > 0)
            {
                _sigmas[i] = Math.Max(1e-6, sigmas[sigmas.Count - 1]);
            }
            else
            {
                _sigmas[i] = 1.0;
            }
        }
    }

    void ComputeWeights()
    {
        // Check cache
        bool needsRecompute = _lastSigmas == null || _lastSigmas.Length != _sigmas.Length;
        if (!needsRecompute)
        {
            for (int i = 0; i < _sigmas.Length; i++)
            {
                if (Math.Abs(_sigmas[i] - _lastSigmas![i]) > 1e-9)
                {
                    needsRecompute = true;
                    break;
                }
            }
        }

        if (!needsRecompute && _weightsX != null) return;

        int n = _points.Length;
        var matrixA = new double[n, n];
        var matrixV = new double[n, 3]; // Components

        for (int i = 0; i < n; i++)
        {
            // Populate Vectors
            matrixV[i, 0] = _vectors[i].X;
            matrixV[i, 1] = _vectors[i].Y;
            matrixV[i, 2] = _vectors[i].Z;

            for (int j = 0; j < n; j++)
            {
                double dist = _points[i].DistanceTo(_points[j]);
                // Column j uses point j's width, matching the evaluation sum, so the matrix is not
                // symmetric when widths differ; its diagonal is always 1.
                double sigma = _sigmas[j];
                // Kernel: e^(-(d/sigma)^2)
                matrixA[i, j] = Math.Exp(-Math.Pow(dist / sigma, 2));
            }
        }

        // The weights are read back from matrixV, so the solution is expected to replace the
        // vectors there. Because evaluation uses the same kernel, evaluating at point i with
        // strength 1 reproduces vector i. For two points 1 apart with sigma 1, the off-diagonal
        // entries are e^-1 ≈ 0.368.
        MatrixSolver.Solve(matrixA, matrixV);

        // Store weights
        _weightsX = new double[n];
        _weightsY = new double[n];
        _weightsZ = new double[n];

        for (int i = 0; i < n; i++)
        {
            _weightsX[i] = matrixV[i, 0];
            _weightsY[i] = matrixV[i, 1];
            _weightsZ[i] = matrixV[i, 2];
        }
        
        _lastSigmas = (double[])_sigmas.Clone();
    }

    public Vector3d ConvertToDisplacement(Point3d location, double strength)
    {
        ComputeWeights();

        double dx = 0, dy = 0, dz = 0;

        for (int j = 0; j < _points.Length; j++)
        {
            double dist = location.DistanceTo(_points[j]);
            double sigma = _sigmas[j];
            // At distance sigma the weight is e^-1 ≈ 0.368, and at 2·sigma it is e^-4 ≈ 0.018, so
            // each sample's influence fades within a few widths.
            double bias = Math.Exp(-Math.Pow(dist / sigma, 2));
            
            dx += _weightsX![j] * bias;
            dy += _weightsY![j] * bias;
            dz += _weightsZ![j] * bias;
        }

        // Apply global strength
        return new Vector3d(dx, dy, dz) * strength;
    }

    /// <summary>
    /// Displaces a polyline using the vector field.
    /// </summary>
    /// <param name="polyline">Input polyline.</param>
    /// <param name="strength">Global strength multiplier.</param>
    /// <param name="mask">Optional per-vertex strength mask (0.0 - 1.0).</param>
    public Polyline Displace(Polyline polyline, double strength, double[]? mask = null)
    {
        // Weights are computed before the parallel loop, so the calls inside only find the cache
        // filled instead of racing to write it.
        ComputeWeights(); // Ensure once
        var result = new Polyline(polyline.Count);
        // The polyline is filled with placeholders so that parallel iterations can assign by
        // index; each iteration writes only its own slot.
        for (int i = 0; i < polyline.Count; i++) result.Add(Point3d.Unset);

        System.Threading.Tasks.Parallel.For(0, polyline.Count, i => 
        {
            var p = polyline[i];
            
            // Calc local mask
            double localStrength = 1.0;
            if (mask != null && mask.Length > 0)
            {
                // A mask shorter than the polyline repeats its last value; a null or empty mask
                // gives full strength.
                if (i < mask.Length) localStrength = mask[i];
                else localStrength = mask[mask.Length - 1]; // Carry over
            }

            // Near-zero mask values copy the vertex unchanged and skip the kernel sum.
            if (Math.Abs(localStrength) < 1e-6)
            {
                result[i] = p; // Optimization
                return;
            }

            var vec = ConvertToDisplacement(p, strength);
            
            // Apply local mask to the vector
            result[i] = p + (vec * localStrength);
        });

        return result;
    }
}
