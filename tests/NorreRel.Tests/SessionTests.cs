using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Infrastructure;
using NAudio.Wave;
using Xunit;

namespace NorreRel.Tests
{
    /// <summary>
    /// Sessions on the microphone stand-in, which plays a steady 150 Hz tone.
    /// </summary>
    public class SessionTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test composes its own container and
        /// recording service.
        /// </summary>
        private readonly IRecordingService recording = Services.Compose().GetExportedValue<IRecordingService>();

        private static readonly string Tone = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tone150.wav");

        /// <summary>
        /// Writes one second of 16-bit mono tone and points NORREREL_MICROPHONE at it before any
        /// session starts recording.
        /// </summary>
        static SessionTests()
        {
            using (var writer = new WaveFileWriter(Tone, new WaveFormat(44100, 1)))
                writer.WriteSamples(Services.Tone(150, 44100, 44100), 0, 44100);
            Environment.SetEnvironmentVariable("NORREREL_MICROPHONE", Tone);
        }

        public SessionTests()
        {
            // A countdown and trial count of 1 keep each session short enough for the 40-second
            // limit in RunSession.
            recording.GetCountDown().Value = 1;
            recording.GetNumberOfTrials().Value = 1;
        }

        /// <summary>
        /// Switches off every task from 1 to 5 except the one given. Each switch must be accepted,
        /// which returns true.
        /// </summary>
        private void KeepOnly(int task)
        {
            foreach (var other in Enumerable.Range(1, 5).Where(t => t != task))
                Assert.True(recording.ToggleTask(other));
        }

        /// <summary>
        /// A re-enabled start button is taken as the end of the session. The "500ms timestamps"
        /// events are dropped because how many appear depends on timing.
        /// </summary>
        private string[] RunSession(int subject, Action duringSession = null)
        {
            recording.GetSubjectID().Value = subject;
            recording.Start(44100, 20);
            duringSession?.Invoke();
            var clock = Stopwatch.StartNew();
            while (!recording.GetStartButtonEnabled().Value)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(40), "the session did not end");
                Thread.Sleep(100);
            }
            return Services.Events(subject).Where(message => message != "500ms timestamps").ToArray();
        }

        [Fact]
        public void TheLastTaskStaysAndADroppedTaskComesBackIntoTheQueue()
        {
            KeepOnly(5);
            // With only task 5 left, switching it off is refused. Adding task 3 and then dropping
            // 5 leaves task 3 alone.
            Assert.False(recording.ToggleTask(5));
            Assert.True(recording.ToggleTask(3));
            Assert.True(recording.ToggleTask(5));

            var events = RunSession(21);

            Assert.Equal(new[] { "Recording Started", "Task Started", "Task 3 - Down U", "Task Finished" }, events);
            Assert.Equal(1, recording.GetTask3Counter().Value);
            Assert.All(Services.Lines(21, "1-pitch.csv").Skip(1), line => Assert.InRange(double.Parse(line.Split(',')[1]), 149, 151));
            var contour = Services.Lines(21, "1-TargetContour.csv")[1].Split(',').Select(double.Parse).ToList();
            Assert.InRange(contour[0], 149, 151);
            // The contour's peak is 400 cents above its base, compared to two decimals: a base of
            // 150 gives 150 × 2^(1/3) ≈ 188.99.
            Assert.Equal(contour[0] * Math.Pow(2, 400 / 1200.0), contour.Max(), 2);
        }

        [Fact]
        public void StopEndsTheSessionAndClosesItsFilesAndTheNextStartBeginsClean()
        {
            KeepOnly(2);
            recording.SetGuidance(2);
            recording.GetSubjectID().Value = 22;
            recording.Start(44100, 20);
            // Mid-task: the target is drawn 2.5 s in, the held 150 Hz falls below the rising
            // target's band from about 3.2 s (dense arrows), and the task ends 6 s in.
            Thread.Sleep(4000);
            var model = recording.GetPatientViewPlotModel();
            // Besides the two fixed annotations (countdown text and cue), guidance arrows must be
            // showing at 4 s.
            Assert.True(model.Annotations.Count > 2);

            recording.Stop();
            Thread.Sleep(500);

            Assert.True(recording.GetStartButtonEnabled().Value);
            Assert.False(recording.GetStopButtonEnabled().Value);
            Assert.Empty(model.Series.OfType<OxyPlot.Series.LineSeries>().SelectMany(s => s.Points));
            // After Stop, the pitch lines are cleared and only the two fixed annotations remain.
            Assert.Equal(2, model.Annotations.Count);
            // Opening with FileShare.None throws IOException if the logger still holds any of
            // these files.
            foreach (var file in new[] { "1.wav", "1-events.csv", "1-pitch.csv" })
                new FileStream($"AudioFiles/22/{file}", FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();

            // The countdown of the next session draws no pitch.
            recording.Start(44100, 20);
            Thread.Sleep(500);
            // Series[3] is the pitch-point scatter series, the fourth series after the target and
            // the two bounds.
            Assert.Empty(((OxyPlot.Series.ScatterSeries)model.Series[3]).Points);
            recording.Stop();
        }

        [Fact]
        public void PlaybackTurnedOnInASessionIsPlayedAndTheSessionStillEnds()
        {
            KeepOnly(5);

            var events = RunSession(23, recording.TogglePlayback);

            Assert.Equal(new[]
            {
                "Recording Started", "Playback Turned on", "Task Started", "Task 5 - Up and down Plateau", "Task Finished", "Playback Started"
            }, events);
        }
    }
}
