namespace Seldario
{
    /// <summary>
    /// A holds the 2x2 transition matrix row by row.
    /// </summary>
    public class KalmanFilterDesc : DataFilterDesc
    {
        public float[] A = new float[4];  //actually we may need only some of them based on model
        public float process_noise_cov_1;
        public float process_noise_cov_2;
        public float measurement_noise_cov;
    }
}
