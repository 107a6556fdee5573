/*
 * Feeds number sequences straight into AverageFilter and KalmanFilter and checks what comes out.
 * The filters are configured from descriptions built in code, with no config file, and these tests
 * are not in the Tracking collection.
 */
using System;
using System.Linq;
using Xunit;

namespace Seldario.Tests
{
    public class FilterTests
    {
        [Fact]
        public void AverageFilter_AveragesItsWindow_AndAnswersZeroForNaNOrInfinity()
        {
            AverageFilter filter = new AverageFilter();
            filter.SetFilterDesc(new AverageFilterDesc { numOfValues = 3 });

            // Until the window of 3 fills, the average is over what has arrived: 1, then (1 + 2) /
            // 2 = 1.5, then (1 + 2 + 3) / 3 = 2.
            Assert.Equal(1, filter.Filter(1));
            Assert.Equal(1.5f, filter.Filter(2));
            Assert.Equal(2, filter.Filter(3));
            Assert.Equal(0, filter.Filter(float.NaN));
            Assert.Equal(0, filter.Filter(float.PositiveInfinity));
            // 11/3 is (2 + 3 + 6) / 3: NaN and infinity were not taken into the window, so 6
            // pushes out only the 1.
            Assert.Equal(11f / 3, filter.Filter(6), 5);
        }

        /// <summary>
        /// A fresh filter per call, so the calm and lively runs start alike and differ only in the
        /// second process noise term.
        /// </summary>
        static float[] Run(float processNoise2, float[] input)
        {
            KalmanFilter filter = new KalmanFilter();
            filter.SetFilterDesc(new KalmanFilterDesc
            {
                A = new float[] { 1, 1, 0, 1 },
                process_noise_cov_1 = 0.001f,
                process_noise_cov_2 = processNoise2,
                measurement_noise_cov = 0.01f
            });
            return input.Select(filter.Filter).ToArray();
        }

        /// <summary>
        /// Population standard deviation about the mean.
        /// </summary>
        static double Deviation(float[] values)
        {
            double mean = values.Average();
            return Math.Sqrt(values.Average(v => (v - mean) * (v - mean)));
        }

        [Fact]
        public void KalmanFilter_SettlesOnASteadyInput_AndFollowsTheConfiguredProcessNoise()
        {
            float[] steady = Run(0.0001f, Enumerable.Repeat(0.65f, 60).ToArray());
            Assert.Equal(0.65f, steady.Last(), 3);

            // Seed 1 makes the noise repeatable; each input lies between 0.9 and 1.1.
            Random random = new Random(1);
            float[] noisy = Enumerable.Range(0, 400).Select(i => 1 + 0.2f * ((float)random.NextDouble() - 0.5f)).ToArray();
            // The first 200 outputs are skipped to let the filter settle.
            double input = Deviation(noisy.Skip(200).ToArray());
            double calm = Deviation(Run(1e-6f, noisy).Skip(200).ToArray());
            double lively = Deviation(Run(1f, noisy).Skip(200).ToArray());

            // Tiny process noise trusts the model and should halve the spread; large noise follows
            // the measurements and keeps over 80% of it.
            Assert.True(calm < 0.5 * input, "calm " + calm + " of " + input);
            Assert.True(lively > 0.8 * input, "lively " + lively + " of " + input);
        }
    }
}
