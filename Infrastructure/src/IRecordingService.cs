/*
 * Declares the recording service that the UI drives. It starts with a sample rate and a pitch
 * detection frequency, and it stops. It toggles feedback options and selects tasks and guidance.
 * It exposes an OxyPlot model, plus Reactive.Bindings properties for displayed values, task
 * counters and button enabled states.
 */
using OxyPlot;
using Reactive.Bindings;

namespace Infrastructure
{
    public interface IRecordingService
    {
        void Start(int sampleRate, int pitchDetectionFrequency);

        void Stop();

        /// <summary>
        /// Takes the maximum before the minimum.
        /// </summary>
        void ChangeYRange(int yMax, int yMin);

        void TogglePlayback();

        void ToggleVisuals();

        void ToggleRandomizedDelay();

        void TogglePlaybackTargetContour();

        void TogglePlaybackPitchContour();

        void SetGuidance(int guidance);

        /// <summary>
        /// Unlike the other toggles, this one returns a bool, whose meaning is left to the
        /// implementation.
        /// </summary>
        bool ToggleTask(int task);

        PlotModel GetPatientViewPlotModel();

        /// <summary>
        /// Each getter hands back a ReactiveProperty, so callers can bind to it or subscribe to
        /// changes instead of reading a value once.
        /// </summary>
        ReactiveProperty<double> GetCents();
        ReactiveProperty<int> GetYMax();
        ReactiveProperty<int> GetYMin();
        ReactiveProperty<int> GetCountDown();
        ReactiveProperty<int> GetTask1Counter();
        ReactiveProperty<int> GetTask2Counter();
        ReactiveProperty<int> GetTask3Counter();
        ReactiveProperty<int> GetTask4Counter();
        ReactiveProperty<int> GetTask5Counter();
        ReactiveProperty<int> GetSubjectID();
        ReactiveProperty<bool> GetSubjectIDEnabled();
        ReactiveProperty<int> GetNumberOfTrials();
        ReactiveProperty<bool> GetNumberOftrialsEnabled();
        ReactiveProperty<bool> GetStartButtonEnabled();
        ReactiveProperty<bool> GetStopButtonEnabled();
        ReactiveProperty<int> GetGradingThreshold();
        ReactiveProperty<bool> GetGuidanceButtonEnabled();
        ReactiveProperty<bool> GetPlaybackButtonEnabled();
        ReactiveProperty<bool> GetPlaybackTargetContour();
        ReactiveProperty<bool> GetPlaybackPitchContour();
        ReactiveProperty<bool> GetInvertTask3();
        ReactiveProperty<bool> GetInvertTask5();
    }
}
