// Stands in for Emgu CV (the old C API): DeMenthon and Davis' POSIT pose estimation.
using System;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public static partial class CvInvoke
    {
        /// <summary>
        /// Creates a POSIT object for non-coplanar model points; the first point is the
        /// reference. Returns a handle for cvPOSIT and cvReleasePOSITObject.
        /// </summary>
        public static IntPtr cvCreatePOSITObject(MCvPoint3D32f[] points, int pointCount)
        {
            // The object vectors from the first point, and their pseudo-inverse (AᵀA)⁻¹Aᵀ.
            double[,] a = new double[pointCount - 1, 3];
            for (int i = 1; i < pointCount; i++)
            {
                a[i - 1, 0] = points[i].x - points[0].x;
                a[i - 1, 1] = points[i].y - points[0].y;
                a[i - 1, 2] = points[i].z - points[0].z;
            }
            double[,] at = MatOps.Transpose(a);
            PositModel obj = new PositModel { Vectors = a, PseudoInverse = MatOps.Solve(MatOps.Mul(at, a), at) };
            return GCHandle.ToIntPtr(GCHandle.Alloc(obj));
        }

        /// <summary>Frees a POSIT object and sets the handle to zero; a zero handle is ignored.</summary>
        public static void cvReleasePOSITObject(ref IntPtr positObject)
        {
            if (positObject == IntPtr.Zero)
                return;
            GCHandle.FromIntPtr(positObject).Free();
            positObject = IntPtr.Zero;
        }

        /// <summary>
        /// Estimates the model's pose from image points centred on the principal point, in the
        /// focal length's units, by scaled orthographic iterations until max_iter (with
        /// CV_TERMCRIT_ITER, else 100) or until no perspective correction changes by epsilon
        /// (with CV_TERMCRIT_EPS). Fills rotationMatrix row-major with rows i, j, k and
        /// translationVector with the first model point in camera coordinates. Degenerate input
        /// gives non-finite values.
        /// </summary>
        public static void cvPOSIT(IntPtr positObject, MCvPoint2D32f[] imagePoints, double focalLength,
            MCvTermCriteria criteria, float[] rotationMatrix, float[] translationVector)
        {
            PositModel obj = (PositModel)GCHandle.FromIntPtr(positObject).Target;
            double[,] vectors = obj.Vectors, pinv = obj.PseudoInverse;
            int m = vectors.GetLength(0);
            int maxIter = (criteria.type & TERMCRIT.CV_TERMCRIT_ITER) != 0 ? criteria.max_iter : 100;
            double epsilon = (criteria.type & TERMCRIT.CV_TERMCRIT_EPS) != 0 ? criteria.epsilon : 0;
            double x0 = imagePoints[0].x, y0 = imagePoints[0].y, scale = 0;
            double[] eps = new double[m], vi = new double[3], vj = new double[3], vk = new double[3];
            for (int iter = 0; iter < maxIter; iter++)
            {
                // I = B x', J = B y' over the perspective-corrected image vectors.
                Array.Clear(vi);
                Array.Clear(vj);
                for (int p = 0; p < m; p++)
                {
                    double xp = imagePoints[p + 1].x * (1 + eps[p]) - x0;
                    double yp = imagePoints[p + 1].y * (1 + eps[p]) - y0;
                    for (int r = 0; r < 3; r++)
                    {
                        vi[r] += pinv[r, p] * xp;
                        vj[r] += pinv[r, p] * yp;
                    }
                }
                double si = Norm(vi), sj = Norm(vj);
                scale = (si + sj) / 2;
                Cross(vi, vj, vk);
                double sk = Norm(vk);
                for (int r = 0; r < 3; r++)
                {
                    vi[r] /= si;
                    vj[r] /= sj;
                    vk[r] /= sk;
                }
                // eps = (U . k) / Z0 with Z0 = f / scale.
                double change = 0;
                for (int p = 0; p < m; p++)
                {
                    double e = (vectors[p, 0] * vk[0] + vectors[p, 1] * vk[1] + vectors[p, 2] * vk[2]) * scale / focalLength;
                    change = Math.Max(change, Math.Abs(e - eps[p]));
                    eps[p] = e;
                }
                if (change < epsilon)
                    break;
            }

            // Rows i, j, k, made orthonormal with j = k x i.
            Cross(vk, vi, vj);
            for (int r = 0; r < 3; r++)
            {
                rotationMatrix[r] = (float)vi[r];
                rotationMatrix[3 + r] = (float)vj[r];
                rotationMatrix[6 + r] = (float)vk[r];
            }
            translationVector[0] = (float)(x0 / scale);
            translationVector[1] = (float)(y0 / scale);
            translationVector[2] = (float)(focalLength / scale);
        }

        private static double Norm(double[] v)
        {
            return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        }

        private static void Cross(double[] a, double[] b, double[] r)
        {
            r[0] = a[1] * b[2] - a[2] * b[1];
            r[1] = a[2] * b[0] - a[0] * b[2];
            r[2] = a[0] * b[1] - a[1] * b[0];
        }

        /// <summary>The model's object vectors and their pseudo-inverse.</summary>
        private sealed class PositModel
        {
            public double[,] Vectors;
            public double[,] PseudoInverse;
        }
    }
}
