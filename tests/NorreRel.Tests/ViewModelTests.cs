/*
 * Drives the proctor and patient view models through the same MEF container as the services. A
 * test acts through view-model commands or properties, then checks the recording service's plot,
 * the TTL port list, and the events file of a subject it opened a log for.
 */
using System.ComponentModel.Composition.Hosting;
using Infrastructure;
using NAudio.Wave;
using PatientViewModule;
using ProctorViewModule;
using Xunit;

namespace NorreRel.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// The TypeCatalog adds the two view models to the service assemblies, so their imports
        /// resolve to this container's services.
        /// </summary>
        private readonly CompositionContainer container = Services.Compose(typeof(ProctorViewModel), typeof(PatientViewModel));
        private readonly IRecordingService recording;
        private readonly ProctorViewModel proctor;

        public ViewModelTests()
        {
            recording = container.GetExportedValue<IRecordingService>();
            proctor = container.GetExportedValue<ProctorViewModel>();
        }

        /// <summary>
        /// Closes the logs first, so the events file is complete when read.
        /// </summary>
        private string[] Events(int subject)
        {
            container.GetExportedValue<ILoggingService>().DisposeLogs();
            return Services.Events(subject);
        }

        [Fact]
        public void PatientViewShowsTheRecordingServicesPlot()
        {
            var plot = container.GetExportedValue<PatientViewModel>().PatientViewPlotModel;

            // Same instance, not a copy: the patient view shows exactly the plot that the
            // recording service draws on.
            Assert.Same(recording.GetPatientViewPlotModel(), plot);
            // Target, the two grading bounds and the pitch points; countdown text and "Listen" cue.
            Assert.Equal(4, plot.Series.Count);
            Assert.Equal(2, plot.Annotations.Count);
        }

        [Fact]
        public void TTLPanelListsThePortsAndSendsNothingWithoutAnOpenPort()
        {
            Assert.Equal(container.GetExportedValue<ITTLService>().GetPortNames(), proctor.Ports);
            // No port has been opened, so the command must return without throwing; that is all
            // this test checks.
            proctor.DoSendTTL127.Execute();
        }

        [Fact]
        public void ChangeYRangeMovesThePatientPlotsLeftAxis()
        {
            // Opens a session for subject 11, so the Y-range event lands in
            // AudioFiles/11/1-events.csv.
            container.GetExportedValue<ILoggingService>().InitializeLoggingService(11, new WaveFormat(44100, 1));

            proctor.YMax.Value = 300;
            proctor.YMin.Value = 80;
            proctor.DoChangeYRange.Execute();

            var axis = recording.GetPatientViewPlotModel().Axes[0];
            Assert.Equal((80.0, 300.0), (axis.Minimum, axis.Maximum));
            // The logged message gives the range as [min,max], with min 80 and max 300.
            Assert.Equal(new[] { "Set Subject View Y - [80,300]" }, Events(11));
        }

        [Fact]
        public void OptionTogglesFlipTheirFlagsAndTheServiceAndAreLogged()
        {
            container.GetExportedValue<ILoggingService>().InitializeLoggingService(12, new WaveFormat(44100, 1));

            proctor.DoSetSparseArrowGuidance.Execute();
            proctor.DoToggleVisuals.Execute();
            proctor.DoToggleRandomizedDelay.Execute();
            proctor.DoTogglePlayback.Execute();
            proctor.DoTogglePlaybackTargetContour.Execute();
            proctor.DoTogglePlaybackPitchContour.Execute();

            // Choosing sparse guidance clears the other two choices. Each toggle flips its flag
            // from its starting state: visuals and both playback contours from on to off, and
            // randomised delay and playback from off to on. Each flip is logged in that order.
            Assert.Equal((false, false, true), (proctor.NoGuidanceChecked.Value, proctor.DenseGuidanceChecked.Value, proctor.SparseGuidanceChecked.Value));
            Assert.Equal(("Off", false), (proctor.VisualsButtonLabel.Value, proctor.VisualButtonChecked.Value));
            Assert.Equal(("On", true), (proctor.RandomizeButtonLabel.Value, proctor.RandomizedButtonChecked.Value));
            Assert.Equal(("ON", true), (proctor.PlaybackButtonLabel.Value, proctor.PlaybackEnabled.Value));
            Assert.False(recording.GetPlaybackTargetContour().Value);
            Assert.False(recording.GetPlaybackPitchContour().Value);
            Assert.Equal(new[]
            {
                "Sparse Arrow Guidance", "Visuals turned off.", "Randomized Delay Turned on", "Playback Turned on",
                "Playback Target Contour Turned Off", "Playback Pitch Contour Turned Off"
            }, Events(12));
        }
    }
}
