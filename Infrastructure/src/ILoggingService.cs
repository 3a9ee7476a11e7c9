/*
 * Declares a logging service that is set up from a subject ID and an NAudio WaveFormat, and
 * records timed messages, contour text and raw audio bytes.
 */
using NAudio.Wave;

namespace Infrastructure
{
    public interface ILoggingService
    {
        void InitializeLoggingService(int SubjectID, WaveFormat waveFormat);

        void LogMessage(int logger, double milliseconds, string message);

        void LogTargetContour(string message);

        void SaveAudio(byte[] buffer);

        void DisposeLogs();

        void DisposeWaveFile();
    }
}
