// Stands in for Emgu CV (the old C API): a linear Kalman filter over Matrix<float>.
using System;

namespace Emgu.CV
{
    /// <summary>
    /// Linear Kalman filter. The matrices start at zero and are read at each call. There is no
    /// control matrix, so the control given to Predict is not used.
    /// </summary>
    public class Kalman
    {
        private readonly Matrix<float> m_statePre;
        private double[,] m_errorCovPre;

        public Kalman(int dynamParams, int measureParams, int controlParams)
        {
            TransitionMatrix = new Matrix<float>(dynamParams, dynamParams);
            MeasurementMatrix = new Matrix<float>(measureParams, dynamParams);
            ProcessNoiseCovariance = new Matrix<float>(dynamParams, dynamParams);
            MeasurementNoiseCovariance = new Matrix<float>(measureParams, measureParams);
            ErrorCovariancePost = new Matrix<float>(dynamParams, dynamParams);
            CorrectedState = new Matrix<float>(dynamParams, 1);
            m_statePre = new Matrix<float>(dynamParams, 1);
            m_errorCovPre = new double[dynamParams, dynamParams];
        }

        /// <summary>A, the state transition.</summary>
        public Matrix<float> TransitionMatrix { get; }

        /// <summary>H, from state to measurement.</summary>
        public Matrix<float> MeasurementMatrix { get; }

        /// <summary>Q.</summary>
        public Matrix<float> ProcessNoiseCovariance { get; }

        /// <summary>R.</summary>
        public Matrix<float> MeasurementNoiseCovariance { get; }

        /// <summary>P after the last correction.</summary>
        public Matrix<float> ErrorCovariancePost { get; }

        /// <summary>x after the last correction.</summary>
        public Matrix<float> CorrectedState { get; }

        /// <summary>x' = A x, P' = A P Aᵀ + Q; returns x'.</summary>
        public Matrix<float> Predict(Matrix<float> control)
        {
            double[,] a = MatOps.From(TransitionMatrix);
            MatOps.CopyTo(MatOps.Mul(a, MatOps.From(CorrectedState)), m_statePre);
            double[,] apat = MatOps.Mul(MatOps.Mul(a, MatOps.From(ErrorCovariancePost)), MatOps.Transpose(a));
            m_errorCovPre = MatOps.Add(apat, MatOps.From(ProcessNoiseCovariance), 1);
            return m_statePre;
        }

        /// <summary>
        /// K = P' Hᵀ (H P' Hᵀ + R)⁻¹, x = x' + K (z - H x'), P = (I - K H) P'; returns x.
        /// </summary>
        public Matrix<float> Correct(Matrix<float> measurement)
        {
            double[,] h = MatOps.From(MeasurementMatrix);
            double[,] x = MatOps.From(m_statePre);
            double[,] pht = MatOps.Mul(m_errorCovPre, MatOps.Transpose(h));
            double[,] s = MatOps.Add(MatOps.Mul(h, pht), MatOps.From(MeasurementNoiseCovariance), 1);
            double[,] k = MatOps.Mul(pht, MatOps.Solve(s, MatOps.Identity(s.GetLength(0))));
            double[,] innovation = MatOps.Add(MatOps.From(measurement), MatOps.Mul(h, x), -1);
            MatOps.CopyTo(MatOps.Add(x, MatOps.Mul(k, innovation), 1), CorrectedState);
            double[,] ikh = MatOps.Add(MatOps.Identity(x.GetLength(0)), MatOps.Mul(k, h), -1);
            MatOps.CopyTo(MatOps.Mul(ikh, m_errorCovPre), ErrorCovariancePost);
            return CorrectedState;
        }
    }
}
