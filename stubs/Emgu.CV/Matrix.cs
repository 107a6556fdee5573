// Stands in for Emgu CV (the old C API): a dense matrix over a managed array.
using System;

namespace Emgu.CV
{
    /// <summary>A rows x cols matrix, zero-filled, stored in Data.</summary>
    public class Matrix<T> where T : struct
    {
        private readonly T[,] m_data;

        public Matrix(int rows, int cols)
        {
            m_data = new T[rows, cols];
        }

        /// <summary>The elements, indexed [row, col].</summary>
        public T[,] Data
        {
            get { return m_data; }
        }

        public T this[int row, int col]
        {
            get { return m_data[row, col]; }
            set { m_data[row, col] = value; }
        }
    }

    /// <summary>Small dense double matrices for the Kalman filter, POSIT and the ellipse fit.</summary>
    internal static class MatOps
    {
        public static double[,] Mul(double[,] a, double[,] b)
        {
            double[,] r = new double[a.GetLength(0), b.GetLength(1)];
            for (int i = 0; i < r.GetLength(0); i++)
                for (int j = 0; j < r.GetLength(1); j++)
                    for (int t = 0; t < a.GetLength(1); t++)
                        r[i, j] += a[i, t] * b[t, j];
            return r;
        }

        public static double[,] Transpose(double[,] a)
        {
            double[,] r = new double[a.GetLength(1), a.GetLength(0)];
            for (int i = 0; i < a.GetLength(0); i++)
                for (int j = 0; j < a.GetLength(1); j++)
                    r[j, i] = a[i, j];
            return r;
        }

        /// <summary>a + sign * b.</summary>
        public static double[,] Add(double[,] a, double[,] b, double sign)
        {
            double[,] r = new double[a.GetLength(0), a.GetLength(1)];
            for (int i = 0; i < a.GetLength(0); i++)
                for (int j = 0; j < a.GetLength(1); j++)
                    r[i, j] = a[i, j] + sign * b[i, j];
            return r;
        }

        public static double[,] Identity(int n)
        {
            double[,] r = new double[n, n];
            for (int i = 0; i < n; i++)
                r[i, i] = 1;
            return r;
        }

        /// <summary>
        /// Solves a x = b by Gauss-Jordan elimination with partial pivoting. A singular a gives
        /// non-finite values, not an exception.
        /// </summary>
        public static double[,] Solve(double[,] a, double[,] b)
        {
            int n = a.GetLength(0), m = b.GetLength(1);
            double[,] l = (double[,])a.Clone(), r = (double[,])b.Clone();
            for (int c = 0; c < n; c++)
            {
                int piv = c;
                for (int i = c + 1; i < n; i++)
                    if (Math.Abs(l[i, c]) > Math.Abs(l[piv, c]))
                        piv = i;
                double inv = 1.0 / l[piv, c];
                SwapScale(l, c, piv, inv);
                SwapScale(r, c, piv, inv);
                for (int i = 0; i < n; i++)
                {
                    double f = l[i, c];
                    if (i == c || f == 0)
                        continue;
                    for (int j = 0; j < n; j++)
                        l[i, j] -= f * l[c, j];
                    for (int j = 0; j < m; j++)
                        r[i, j] -= f * r[c, j];
                }
            }
            return r;
        }

        /// <summary>Moves row piv to row c, scaled by inv, and row c to row piv.</summary>
        private static void SwapScale(double[,] x, int c, int piv, double inv)
        {
            for (int j = 0; j < x.GetLength(1); j++)
                (x[piv, j], x[c, j]) = (x[c, j], x[piv, j] * inv);
        }

        public static double[,] From(Matrix<float> m)
        {
            float[,] d = m.Data;
            double[,] r = new double[d.GetLength(0), d.GetLength(1)];
            for (int i = 0; i < d.GetLength(0); i++)
                for (int j = 0; j < d.GetLength(1); j++)
                    r[i, j] = d[i, j];
            return r;
        }

        public static void CopyTo(double[,] a, Matrix<float> m)
        {
            for (int i = 0; i < a.GetLength(0); i++)
                for (int j = 0; j < a.GetLength(1); j++)
                    m.Data[i, j] = (float)a[i, j];
        }
    }
}
