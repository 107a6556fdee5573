/*
 * Smooths a single float stream with a two-state, one-measurement Kalman filter from Emgu CV.
 * SetFilterDesc must run once before any Filter call: it casts the description to KalmanFilterDesc
 * and loads the transition, measurement and noise matrices. Each Filter call then predicts and
 * corrects with one sample and returns the first corrected state element.
 */
using Emgu.CV;
using Emgu.CV.Structure;

namespace Seldario
{
    public class KalmanFilter : IDataFilter
    {
        KalmanFilterDesc filterDesc;

        Kalman m_kalman;
        Matrix<float> data = new Matrix<float>(1, 1);
        Matrix<float> predict = new Matrix<float>(1, 1);

        public KalmanFilter()
        {
            // Two state values, one measured value, no control input.
            m_kalman = new Kalman(2, 1, 0);
        }

        public void SetFilterDesc(DataFilterDesc desc)
        {
            // Any other DataFilterDesc subtype makes this cast throw.
            filterDesc = (KalmanFilterDesc)desc;

            m_kalman.TransitionMatrix.Data.SetValue(filterDesc.A[0], 0, 0);  //[ 1   T
            m_kalman.TransitionMatrix.Data.SetValue(filterDesc.A[1], 0, 1);  //  0   1]  
            m_kalman.TransitionMatrix.Data.SetValue(filterDesc.A[2], 1, 0);
            m_kalman.TransitionMatrix.Data.SetValue(filterDesc.A[3], 1, 1);

            m_kalman.MeasurementMatrix.Data.SetValue(1.0f, 0, 0);  //[ 1   0] 
            m_kalman.MeasurementMatrix.Data.SetValue(0.0f, 0, 1);

            // cvSetIdentity zeroes the off-diagonals, so with the two writes below the process
            // noise ends up as diag(process_noise_cov_1, process_noise_cov_2).
            CvInvoke.cvSetIdentity(m_kalman.ProcessNoiseCovariance, new MCvScalar(1));
            m_kalman.ProcessNoiseCovariance.Data.SetValue(filterDesc.process_noise_cov_1, 0, 0);
            m_kalman.ProcessNoiseCovariance.Data.SetValue(filterDesc.process_noise_cov_2, 1, 1);

            CvInvoke.cvSetIdentity(m_kalman.MeasurementNoiseCovariance, new MCvScalar(1.0e-5));
            m_kalman.MeasurementNoiseCovariance.Data.SetValue(filterDesc.measurement_noise_cov, 0, 0);

            CvInvoke.cvSetIdentity(m_kalman.ErrorCovariancePost, new MCvScalar(500));
            m_kalman.ErrorCovariancePost.Data.SetValue(2, 0, 0);  
        }

        public float Filter(float inData)
        {
            data.Data[0, 0] = inData;

            m_kalman.Predict(predict);
            m_kalman.Correct(data);

            return m_kalman.CorrectedState[0, 0];
        }
    }
}
