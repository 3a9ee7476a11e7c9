/*
 * Declares a service that returns a pitch for a float audio buffer, given its sample rate and a
 * threshold defaulting to 0.2.
 */
namespace Infrastructure.Export
{
    public interface IYinPitchDetectionService
    {
        float GetPitch(float[] audioBuffer, int sampleRate, float threshold = 0.2f);
    }
}
