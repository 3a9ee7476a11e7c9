/*
 * Checks two composed services end to end. The pitch detector gets a synthetic tone and then
 * silence. The logging service writes one set of session files, which the test then reads back
 * from AudioFiles.
 */
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using Infrastructure;
using Infrastructure.Export;
using NAudio.Wave;
using Xunit;

namespace NorreRel.Tests
{
    public class LoggingAndPitchTests
    {
        [Fact]
        public void GetPitchFindsAToneAndNothingInSilence()
        {
            var yin = Services.Compose().GetExportedValue<IYinPitchDetectionService>();

            // 2205 samples at 44100 Hz is 50 ms, about 7.5 periods of 150 Hz, and the pitch found
            // must fall within 1 Hz of it.
            Assert.InRange(yin.GetPitch(Services.Tone(150, 44100, 2205), 44100), 149, 151);
            // An all-zero buffer of the same length must give -1, the no-pitch result.
            Assert.Equal(-1, yin.GetPitch(new float[2205], 44100));
        }

        [Fact]
        public void SessionFilesTakeTheFirstUnusedNumberAndStartWithTheirHeaders()
        {
            var logging = Services.Compose().GetExportedValue<ILoggingService>();
            var format = new WaveFormat(44100, 1);

            // The Services static constructor removes AudioFiles, so subject 7 starts empty and
            // this session's files take the number 1. The first LogMessage argument picks the
            // file: 1 goes to pitch, 2 to events and 3 to target pitch, as the asserts below show.
            logging.InitializeLoggingService(7, format);
            logging.LogMessage(1, 10, "150.0000");
            logging.LogMessage(2, 20, "Task Started");
            logging.LogMessage(3, 30, "150,189,119");
            logging.LogTargetContour("150,151");
            logging.SaveAudio(new byte[] { 1, 2, 3, 4 });
            logging.DisposeLogs();
            logging.DisposeWaveFile();

            Assert.Equal(new[] { "Ellpsed Time, Pitch", "10, 150.0000" }, Services.Lines(7, "1-pitch.csv"));
            Assert.Equal(new[] { "Ellpsed Time, Events", "20, Task Started" }, Services.Lines(7, "1-events.csv"));
            Assert.Equal(new[] { "Ellpsed Time, BasePitch, PitchUp, PitchDown", "30, 150,189,119" }, Services.Lines(7, "1-TargetPitch.csv"));
            Assert.Equal(new[] { "TaskNumber, Target Contour", "150,151" }, Services.Lines(7, "1-TargetContour.csv"));
            using (var wave = new WaveFileReader("AudioFiles/7/1.wav"))
                Assert.Equal(4, wave.Length);

            // With number 1 taken, a second session for the same subject gets number 2, holding
            // only its header.
            logging.InitializeLoggingService(7, format);
            logging.DisposeLogs();
            logging.DisposeWaveFile();
            Assert.Equal(new[] { "Ellpsed Time, Events" }, Services.Lines(7, "2-events.csv"));
        }
    }
}
