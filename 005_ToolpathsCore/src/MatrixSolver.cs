using System;

namespace Toolpaths.Core
{
    /// <summary>
    /// Simple Gaussian elimination solver with partial pivoting for small dense systems.
    /// </summary>
    public static class MatrixSolver
    {
        /// <summary>
        /// Solves matrix × X = rhs for X (allocation-free, in-place).
        /// Modifies both matrix and rhs parameters; rhs receives the solution.
        /// </summary>
        /// <param name="matrix">N×N coefficient matrix (overwritten during elimination)</param>
        /// <param name="rhs">N×M right-hand side (transformed to solution X)</param>
        public static void Solve(double[,] matrix, double[,] rhs)
        {
            // Gaussian elimination solving N×N by N×M in place. The matrix is left
            // upper-triangular and rhs holds X.
            int n = matrix.GetLength(0);
            int cols = rhs.GetLength(1);

            if (matrix.GetLength(1) != n)
                throw new System.ArgumentException("Matrix must be square.");
            if (rhs.GetLength(0) != n)
                throw new System.ArgumentException("RHS must have same number of rows as matrix.");

            // Forward elimination with partial pivoting
            for (int k = 0; k < n; k++)
            {
                // Partial pivot: find row with max absolute value in column k below diagonal
                int pivot = k;
                double maxVal = System.Math.Abs(matrix[k, k]);
                for (int i = k + 1; i < n; i++)
                {
                    if (System.Math.Abs(matrix[i, k]) > maxVal)
                    {
                        maxVal = System.Math.Abs(matrix[i, k]);
                        pivot = i;
                    }
                }

                // Swap rows if pivot found
                if (pivot != k)
                {
                    // Columns left of k are already eliminated in both rows, so only the columns
                    // from k onward need swapping.
                    for (int j = k; j < n; j++)
                    {
                        double tmp = matrix[k, j];
                        matrix[k, j] = matrix[pivot, j];
                        matrix[pivot, j] = tmp;
                    }
                    for (int j = 0; j < cols; j++)
                    {
                        double tmp = rhs[k, j];
                        rhs[k, j] = rhs[pivot, j];
                        rhs[pivot, j] = tmp;
                    }
                }

                // Check for singularity
                if (System.Math.Abs(matrix[k, k]) < 1e-18)
                    continue; // Singular row

                // Eliminate lower triangle
                for (int i = k + 1; i < n; i++)
                {
                    double factor = matrix[i, k] / matrix[k, k];
                    for (int j = k + 1; j < n; j++)
                        matrix[i, j] -= factor * matrix[k, j];
                    for (int j = 0; j < cols; j++)
                        rhs[i, j] -= factor * rhs[k, j];
                }
            }

            // Back substitution: solve from bottom to top
            for (int i = n - 1; i >= 0; i--)
            {
                // The unknown for a singular row keeps its eliminated rhs value and is still used
                // by the rows above it. The result is therefore not a least-squares or
                // minimum-norm answer.
                if (System.Math.Abs(matrix[i, i]) < 1e-18)
                    continue; // Skip singular rows

                for (int j = 0; j < cols; j++)
                {
                    double sum = 0;
                    for (int k = i + 1; k < n; k++)
                        sum += matrix[i, k] * rhs[k, j];
                    rhs[i, j] = (rhs[i, j] - sum) / matrix[i, i];
                }
            }
        }
    }
}
