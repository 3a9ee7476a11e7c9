using Infrastructure.Export;
using System.ComponentModel.Composition;

namespace YinPitchDetectionService
{
    [Export(typeof(IYinPitchDetectionService))]
    public class YinPitchDetectionService : IYinPitchDetectionService
    {
        /// <summary>
        /// Returns the pitch in hertz, or -1 when no lag falls below the threshold. The working
        /// buffer is half the input, so lags from 0 up to length/2 - 1 are tried; with 1024 samples
        /// at 44100 Hz that is lags 0..511.
        /// </summary>
        public float GetPitch(float[] audioBuffer, int sampleRate, float threshold = 0.2F)
        {
            // Initialize working buffer
            float[] workingBuffer = new float[audioBuffer.Length / 2];

            // Step 2-3: Calculate the difference between the signal and its delayed copies
            Difference(audioBuffer, workingBuffer);

            // Step 4: Calculate the cumulative mean normalized difference
            CumulativeMeanNormalizedDifference(audioBuffer, workingBuffer);

            // Step 5: Search through the normalized cumulative difference function for the minimum dip that falls
            // below the threshold. If no dip is found return -1. This is an estimation for the lag.
            int tauEstimate = AbsoluteThreshold(audioBuffer, workingBuffer, threshold);

            // Step 7-8: If an estimate was found perform step 8 to get a better estimate
            if (tauEstimate != -1)
            {
                // The fractional lag is in samples, so dividing the sample rate by it gives cycles
                // per second.
                return sampleRate / ParabolicInterpolation(audioBuffer, workingBuffer, tauEstimate);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Step 2 & 3: Compute the square differences of the signal and its delayed copy.
        /// </summary>
        /// <param name="audioBuffer"></param>
        /// <param name="workingBuffer"></param>
        private void Difference(float[] audioBuffer, float[] workingBuffer)
        {
            // Each element of the workingBuffer will at first be calculated with different time delays
            // We have a workingBuffer that acts as a sliding window for the audioBuffer
            for (int i = 0; i < workingBuffer.Length; i++)
            {
                workingBuffer[i] = 0;

                for (int j = 0; j < workingBuffer.Length; j++)
                {
                    // j + i stays below the buffer length because both i and j are below half of
                    // it.
                    float delta = (audioBuffer[j] - audioBuffer[j + i]);
                    workingBuffer[i] += delta * delta;
                }
            }
        }

        /// <summary>
        /// Step 4: Compute the cumulative mean normalized difference.
        /// </summary>
        /// <param name="audioBuffer"></param>
        /// <param name="workingBuffer"></param>
        private void CumulativeMeanNormalizedDifference(float[] audioBuffer, float[] workingBuffer)
        {
            // Lag 0 always compares the signal with itself, so it is set to 1 rather than divided
            // by a zero sum.
            workingBuffer[0] = 1;
            float runningSum = 0;

            for (int i = 1; i < workingBuffer.Length; i++)
            {
                runningSum += workingBuffer[i];
                // Dividing by the mean of the differences so far makes the values independent of
                // signal level. If every difference up to i is zero, runningSum is zero and this
                // gives NaN.
                workingBuffer[i] *= i / runningSum;
            }
        }

        /// <summary>
        /// Step 5: Searches through the cumulative mean normalized difference to find the first dip below the threshold.
        /// </summary>
        /// <param name="audioBuffer"></param>
        /// <param name="workingBuffer"></param>
        /// <param name="threshold"></param>
        /// <returns></returns>
        private int AbsoluteThreshold(float[] audioBuffer, float[] workingBuffer, float threshold)
        {
            // We want to get the first dip, so we begin with an offset of 2 (as we have 0 as a division at the beginning
            // and there is no way that we have the minimum of the signal at point t + 1 anyway).
            for (int i = 2; i < workingBuffer.Length; i++)
            {
                if (workingBuffer[i] < threshold)
                {
                    // After the first value under the threshold, keep walking while values still
                    // fall, so the lag returned is the bottom of that dip rather than its edge.
                    while (i + 1 < workingBuffer.Length && workingBuffer[i] > workingBuffer[i + 1])
                    {
                        i++;
                    }

                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Step 8: Interpolate around the estimated to find the optimal lag time.
        /// 
        /// Source: http://fizyka.umk.pl/nrbook/c10-2.pdf
        /// </summary>
        /// <param name="audioBuffer"></param>
        /// <param name="workingBuffer"></param>
        /// <param name="tauEstimate"></param>
        /// <returns></returns>
        private float ParabolicInterpolation(float[] audioBuffer, float[] workingBuffer, int tauEstimate)
        {
            float betterTau;
            int x0;
            int x2;

            if (tauEstimate < 1)
            {
                x0 = tauEstimate;
            }
            else
            {
                x0 = tauEstimate - 1;
            }

            if (tauEstimate + 1 < workingBuffer.Length)
            {
                x2 = tauEstimate + 1;
            }
            else
            {
                x2 = tauEstimate;
            }

            // At either end of the buffer only two points exist, so the lower of the two is taken
            // without interpolating.
            if (x0 == tauEstimate)
            {
                if (workingBuffer[tauEstimate] <= workingBuffer[x2])
                {
                    betterTau = tauEstimate;
                }
                else
                {
                    betterTau = x2;
                }
            }
            else if (x2 == tauEstimate)
            {
                if (workingBuffer[tauEstimate] <= workingBuffer[x0])
                {
                    betterTau = tauEstimate;
                }
                else
                {
                    betterTau = x0;
                }
            }
            else
            {
                float s0 = workingBuffer[x0];
                float s1 = workingBuffer[tauEstimate];
                float s2 = workingBuffer[x2];

                // Vertex of the parabola through the three neighbouring points. With s0 = 0.3, s1
                // = 0.1, s2 = 0.2 the shift is -0.1 / (2 * -0.3) = 0.167, so the lag becomes
                // tauEstimate + 0.167.
                betterTau = tauEstimate + (s2 - s0) / (2 * (2 * s1 - s2 - s0));
            }

            return betterTau;
        }
    }
}
