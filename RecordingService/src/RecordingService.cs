/*
 * Runs a timed pitch-matching session: it records microphone audio, detects the voice pitch for
 * each audio buffer and plots it against a target contour built from the speaker's own pitch.
 * Start opens the recording, and a chain of timers then drives each trial: countdown, task start,
 * target drawing 1.5 s later, task end at 5 s with grading, a 3 s feedback screen, optional
 * playback of the trial's audio and pitch trace, and then the next countdown. CheckFinished either
 * starts the next countdown or calls Stop once the trial count is reached. The audio callback and
 * the timer handlers run on different threads and share the plot series, the point lists and the
 * task flags, so the plot is cleared under _lock. The view reads the session settings and button
 * states through the ReactiveProperty getters.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Timers;
using System.Windows.Forms;
using Reactive.Bindings;
using static MoreLinq.Extensions.ShuffleExtension;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Series;
using Infrastructure;
using Infrastructure.Export;
using Timer = System.Timers.Timer;

namespace RecordingService
{
	[Export(typeof(IRecordingService))]
	[PartCreationPolicy(CreationPolicy.Shared)]
	public class RecordingService : IRecordingService, IPartImportsSatisfiedNotification
	{
		/// <summary>
		/// Overwritten on every audio buffer with the latest detected pitch; SetUpPitchForTask
		/// freezes its value into the three pitches below.
		/// </summary>
		private double CurrentPitch;
		/// <summary>
		/// BasePitch, UpPitch and DownPitch stay fixed for one trial, so redrawing the target
		/// during playback gives the same contour the subject saw.
		/// </summary>
		private double BasePitch;
		private double UpPitch;
		private double DownPitch;
		/// <summary>
		/// Copy of the trial's plotted points taken at task end; the replay callback removes one
		/// point from the front on each tick until the list is empty.
		/// </summary>
		private List<ScatterPoint> ReplayPitchPoints = new List<ScatterPoint>();
		//Visuals
		public PlotModel _patientViewPlotModel { get; set; } = new PlotModel();
		//Detected Pitch
		private List<ScatterPoint> PatientPitchPoints = new List<ScatterPoint>();
		/// <summary>
		/// BufferSize and PitchDetectionFrequency are set by Start before the timers are built,
		/// because the timer intervals divide by PitchDetectionFrequency.
		/// </summary>
		private int SampleRate;
		//Buffer Size is Calculated by sampleRate and number of pitch detections per second.
		private int BufferSize;
		//Amount of pitch detected per second
		private int PitchDetectionFrequency;
		/// <summary>
		/// OnTask gates pitch plotting: it is true from "GO!" until the task termination timer
		/// fires or Stop runs.
		/// </summary>
		private bool OnTask = false;
		/// <summary>
		/// PlaybackRecording is true from "GO!" until the feedback screen ends, so about 8 s of raw
		/// audio is buffered for playback.
		/// </summary>
		private bool PlaybackRecording = false;
		//If it is set to false - dynamic prompt wont appear on subject view anymore.
		private bool Visuals = true;
		/// <summary>
		/// WaveSource is disposed and set to null by the recording-stopped handler, and Start
		/// creates a new one.
		/// </summary>
		private WaveInEvent WaveSource;
		private WaveOutEvent WaveOut;
		/// <summary>
		/// ToggleTask keeps at least one entry in this list, so the queue refill in the countdown
		/// always has a task to shuffle.
		/// </summary>
		private List<int> AvailableTasks = new List<int> { 1, 2, 3, 4, 5 };
		/// <summary>
		/// Holds one shuffled round of tasks; it is refilled only when it is empty and the trial
		/// limit has not been reached.
		/// </summary>
		private Queue<int> TaskQueue = new Queue<int>();
		private int CurrentTask;
		//Values to Bind to View
		private ReactiveProperty<bool> GuidanceButtonEnabled = new ReactiveProperty<bool>(true);
		private ReactiveProperty<bool> StartButtonEnabled = new ReactiveProperty<bool>(true);
		private ReactiveProperty<bool> StopButtonEnabled = new ReactiveProperty<bool>(false);
		private ReactiveProperty<bool> PlaybackButtonEnabled = new ReactiveProperty<bool>(true);
		/// <summary>
		/// Size of the up and down pitch steps in cents; 400 cents gives a ratio of 2^(400/1200),
		/// about 1.26.
		/// </summary>
		private ReactiveProperty<double> Cents = new ReactiveProperty<double>(400);
		private ReactiveProperty<int> YMax = new ReactiveProperty<int>(250);
		private ReactiveProperty<int> YMin = new ReactiveProperty<int>(50);
		private ReactiveProperty<int> SubjectID = new ReactiveProperty<int>(0);
		private ReactiveProperty<bool> SubjectIDEnabled = new ReactiveProperty<bool>(true);
		private ReactiveProperty<int> NumberOfTrials = new ReactiveProperty<int>(30);
		private ReactiveProperty<bool> NumberOftrialsEnabled = new ReactiveProperty<bool>(true);
		/// <summary>
		/// Half-width of the grading band, in the same units as the target pitch; 5 gives a band of
		/// target ± 5.
		/// </summary>
		private ReactiveProperty<int> GradingThreshold = new ReactiveProperty<int>(5);
		/// <summary>
		/// Starting number shown by SetCountDown; each one-second tick lowers it until "GO!"
		/// appears.
		/// </summary>
		private ReactiveProperty<int> CountDown = new ReactiveProperty<int>(3);
		/// <summary>
		/// Per-task trial counters; the session ends when the largest of the five counters equals
		/// NumberOfTrials and the queue is empty.
		/// </summary>
		private ReactiveProperty<int> Task1Counter = new ReactiveProperty<int>(0);
		private ReactiveProperty<int> Task2Counter = new ReactiveProperty<int>(0);
		private ReactiveProperty<int> Task3Counter = new ReactiveProperty<int>(0);
		private ReactiveProperty<int> Task4Counter = new ReactiveProperty<int>(0);
		private ReactiveProperty<int> Task5Counter = new ReactiveProperty<int>(0);
		private ReactiveProperty<bool> PlaybackTargetContour = new ReactiveProperty<bool>(true);
		private ReactiveProperty<bool> PlaybackPitchContour = new ReactiveProperty<bool>(true);
		private ReactiveProperty<bool> InvertTask3 = new ReactiveProperty<bool>(false);
		private ReactiveProperty<bool> InvertTask5 = new ReactiveProperty<bool>(false);

		//Variables that determine characteristics of playback
		private BufferedWaveProvider PlaybackBufferedWaveProvider;
		/// <summary>
		/// Playback turns on replaying the trial's audio and pitch trace after the feedback screen;
		/// RandomizedDelay adds random waits before and after that replay.
		/// </summary>
		private bool Playback = false;
		/// <summary>
		/// Candidate delays in seconds; one is picked at random and multiplied by 1000 to set the
		/// timer interval.
		/// </summary>
		private List<int> PrePlaybackRandomizedDelay = new List<int> { 3, 4, 5, 6 };
		private List<int> PostPlaybackRandomizedDelay = new List<int> { 4, 5, 6, 7 };
		private bool RandomizedDelay = false;

		/// <summary>
		/// GuidanceType selects the arrow mode in the audio callback: 2 draws an arrow on every
		/// out-of-band frame, 3 draws them only at fixed moments, and any other value draws none.
		/// </summary>
		private int GuidanceType;

		//Timers
		private Timer FeedbackTimer;
		private Timer PitchDetectionTimer;
		private Timer CountDownTimer;
		private Timer TTLPulseTimer;
		private Timer TaskTerminationTimer;
		private Timer PlaybackTimer;
		private Timer PrePlaybackRandomizedDelayTimer;
		private Timer PostPlaybackRandomizedDelayTimer;
		/// <summary>
		/// The replay points are drawn by HighPrecisionTimer, which calls the parameterless
		/// overload; this timer is also built and stopped along with the others.
		/// </summary>
		private Timer PlayBackPitchReconstructionTimer;
		private HighPrecisionTimer HighPrecisionTimer;
		/// <summary>
		/// Session clock; every log entry carries the milliseconds elapsed since this time.
		/// </summary>
		private DateTime StartTime;
		// YIN Pitch Detection implementation from a Visual Studio Nuget package
		[Import]
		private IYinPitchDetectionService YinPitchDetectionService;
		[Import]
		private ITTLService TTLService;
		[Import]
		private ILoggingService LoggingService;
		/// <summary>
		/// Guards the plot series, PatientPitchPoints and the arrow annotations, because the audio
		/// callback and the timer handlers change them from different threads.
		/// </summary>
		private object _lock = new object();
		/// <summary>
		/// The plot model is built here, so it exists before the view binds to it, before Start is
		/// ever called.
		/// </summary>
		public RecordingService()
		{
			InitializePatientView();
		}

		#region return
		public void OnImportsSatisfied()
		{
		}

		public PlotModel PatientViewPlotModel
		{
			get { return _patientViewPlotModel; }
			set { _patientViewPlotModel = value; }
		}
		/// <summary>
		/// set visual values for patient view.
		/// </summary>
		private void InitializePatientView()
		{
			// The insertion order below is a fixed contract: annotation 0 is the countdown and
			// feedback text, annotation 1 is the listen cue, and series 0 to 3 are the target,
			// lower band, upper band and detected points. Every method that reads by index depends
			// on this order, and arrow annotations added later start at index 2.
			PatientViewPlotModel = new PlotModel();
			//Left axis contains the Pitch value
			this.PatientViewPlotModel.Axes.Add(new OxyPlot.Axes.LinearAxis
			{
				Position = OxyPlot.Axes.AxisPosition.Left,
				Minimum = 50,
				Maximum = 250,
				IsZoomEnabled = false,
				IsPanEnabled = false,
				IsAxisVisible = true
			});
			//Bottom axis contains the Time value of the waveform.
			this.PatientViewPlotModel.Axes.Add(new OxyPlot.Axes.LinearAxis
			{
				Position = OxyPlot.Axes.AxisPosition.Bottom,
				Minimum = 0,
				Maximum = 100,
				AbsoluteMinimum = 0,
				AbsoluteMaximum = 100,
				IsZoomEnabled = false,
				IsPanEnabled = false,
				IsAxisVisible = false
			});
			//Countdown and feedback text
			this.PatientViewPlotModel.Annotations.Add(new DisplayTextAnnotation()
			{
				Text = "",
				X = 100,
				Y = 100,
				Font = "Times New Roman",
				FontSize = 160,
				TextColor = OxyColors.Black
			});
			//Indicator for the listen cue.
			this.PatientViewPlotModel.Annotations.Add(new DisplayTextAnnotation()
			{
				Text = "",
				X = 100,
				Y = 70,
				Font = "Times New Roman",
				FontSize = 160,
				TextColor = OxyColors.Red
			});
			// The lower and upper bands are separate line series so they can be drawn as two
			// bounds around the target.
			LineSeries TargetContour = new LineSeries
			{
				Color = OxyColors.Red,
				StrokeThickness = 5,
				LegendKey = "legend",
				Title = "Voice Pitch Target"
			};
			this.PatientViewPlotModel.Series.Add(TargetContour);
			LineSeries GradingBottom = new LineSeries
			{
				Color = OxyColors.Blue,
				LegendKey = "legend",
				Title = "Grading Boundary"
			};
			this.PatientViewPlotModel.Series.Add(GradingBottom);
			LineSeries GradingTop = new LineSeries
			{
				Color = OxyColors.Blue
			};
			this.PatientViewPlotModel.Series.Add(GradingTop);
			ScatterSeries PitchPlot = new ScatterSeries()
			{
				LegendKey = "legend",
				Title = "Detected Subject Pitch Points"
			};
			this.PatientViewPlotModel.Series.Add(PitchPlot);
		}

		public PlotModel GetPatientViewPlotModel() { return PatientViewPlotModel; }
		#endregion
		#region LambdaFunctions
		//Util Functions
		//Set the Dynamic prompt text
		private void SetListenAnnotation(string text)
		{
			(this.PatientViewPlotModel.Annotations[1] as DisplayTextAnnotation).Text = text;
			// InvalidatePlot(true) makes OxyPlot reread the changed annotation text on the next
			// render.
			this.PatientViewPlotModel.InvalidatePlot(true);
		}
		//Set the Countdown text
		private void SetAnnotationText(string Text)
		{
			var textAnnotation = this.PatientViewPlotModel.Annotations[0] as DisplayTextAnnotation;
			// Longer text is shifted left to keep it roughly centred: "3" sits at width/2.15 and
			// "GO!" at width/2.45 from the left edge.
			textAnnotation.X = PatientViewPlotModel.PlotArea.Left + PatientViewPlotModel.PlotArea.Width / (2 + (0.15 * Text.Length));
			textAnnotation.Y = PatientViewPlotModel.PlotArea.Top + PatientViewPlotModel.PlotArea.Height / 2.8;
			textAnnotation.Text = Text;
			this.PatientViewPlotModel.InvalidatePlot(true);
		}
		//Get the countdown text
		private string GetAnnotationText()
		{
			// The countdown handler parses this text as an integer, so it must hold a number while
			// the countdown timer is running.
			return (this.PatientViewPlotModel.Annotations[0] as DisplayTextAnnotation).Text;
		}
		/// <summary>
		/// Draws a target with one point every 0.1 on the x axis, plus the bands at target ±
		/// GradingThreshold. When Visuals is off, nothing is drawn or logged, and the series stay
		/// empty.
		/// </summary>
		private void SetTarget(List<double> target)
		{
			if (Visuals)
			{
				var TargetContour = this.PatientViewPlotModel.Series[0] as LineSeries;
				var GradingBottom = this.PatientViewPlotModel.Series[1] as LineSeries;
				var GradingTop = this.PatientViewPlotModel.Series[2] as LineSeries;
				TargetContour.Points.Clear();
				GradingBottom.Points.Clear();
				GradingTop.Points.Clear();
				// Index i becomes x = i × 0.1, so about 1001 samples span the fixed 0–100 bottom
				// axis, and the pitch code later turns an x value back into a point index with x ×
				// 10.
				for (int i = 0; i < target.Count; i++)
				{
					TargetContour.Points.Add(new DataPoint(i * 0.1, target[i]));
					GradingBottom.Points.Add(new DataPoint(i * 0.1, target[i] - GradingThreshold.Value));
					GradingTop.Points.Add(new DataPoint(i * 0.1, target[i] + GradingThreshold.Value));
				}
				// Logs the whole contour as comma-separated values, once per drawn target.
				LoggingService.LogTargetContour(string.Join(",", target.Select(x => x.ToString()).ToArray()));
				this.PatientViewPlotModel.InvalidatePlot(true);
			}
		}
		//Get the target, grading boundaries and detected pitch series
		private (LineSeries, LineSeries, LineSeries, ScatterSeries) GetPlotComponents()
		{
			// Reads the series by the indices fixed in InitializePatientView.
			var TargetContour = this.PatientViewPlotModel.Series[0] as LineSeries;
			var GradingBottom = this.PatientViewPlotModel.Series[1] as LineSeries;
			var GradingTop = this.PatientViewPlotModel.Series[2] as LineSeries;
			var PitchPoints = this.PatientViewPlotModel.Series[3] as ScatterSeries;
			return (TargetContour, GradingBottom, GradingTop, PitchPoints);
		}
		private void ClearPlot()
		{
			GetPlotComponents();
		}
		//Task Functions
		private List<double> Task1()
		{
			// Flat contour at BasePitch over the whole 0–100 range.
			Func<double, double> Flat = (x) => x;
			return new FunctionSeries(x => Flat(BasePitch), 0, 100, 0.1)
				.Points.Select(p => { return p.Y; }).ToList();
		}
		private List<double> Task2()
		{
			// The function runs from -40 to 60 but is plotted from x = 0, so the ramp from
			// BasePitch to UpPitch covers plot x 40–60 (about 2–3 s after "GO!"). For example,
			// with base 200 and up 252, function x 10 gives 52/20 × 10 + 200 = 226, drawn at plot
			// x 50.
			Func<double, double> Up = (x) => x <= 0 ? BasePitch : x >= 20 ? UpPitch : (UpPitch - BasePitch) / 20 * (x - 0) + BasePitch;
			return new FunctionSeries(x => Up(x), -40, 60, 0.1)
				.Points.Select(p => { return p.Y; }).ToList();
		}
		private List<double> Task3()
		{
			// Sampled from -20 to 80, so the parabola covers plot x 40–80. It equals BasePitch at
			// both ends, because (x-40)²/400 = 1 there, and reaches UpPitch at plot x 60, or
			// DownPitch at the bottom of the dip when InvertTask3 is set.
			Func<double, double> DownU = (x) => x <= 20 ? BasePitch : x >= 60 ? BasePitch : !InvertTask3.Value ? (-(Math.Pow((x - 40), 2) / 400)) * (UpPitch - BasePitch) + UpPitch : (Math.Pow(x - 40, 2) / 400) * (BasePitch - DownPitch) + DownPitch;
			return new FunctionSeries(x => DownU(x), -20, 80, 0.1)
				.Points.Select(p => p.Y).ToList();
		}
		private List<double> Task4()
		{
			// Mirror of Task2: it falls linearly from BasePitch to DownPitch over plot x 40–60 and
			// then stays at DownPitch.
			Func<double, double> Down = (x) => x <= 0 ? BasePitch : x >= 20 ? DownPitch : -((BasePitch - DownPitch) / 20) * (x - 0) + BasePitch;
			return new FunctionSeries(x => Down(x), -40, 60, 0.1)
				.Points.Select(p => p.Y).ToList();
		}
		private List<double> Task5()
		{
			// Sampled from -30 to 70, so the shape is shifted by 30: flat until plot x 40, a ramp
			// to UpPitch over 40–60, a plateau over 60–70, a return to BasePitch over 70–90, then
			// flat. InvertTask5 mirrors the ramps and plateau toward DownPitch.
			Func<double, double, double> UpDownPlateau = (x, a) => x <= 0 ? BasePitch : x < 10 ? BasePitch : x < 30 ? !InvertTask5.Value ? (UpPitch - BasePitch) / 20 * (x - 10) + BasePitch : -((BasePitch - DownPitch) / 20 * (x - 10)) + BasePitch : x < 40 ? !InvertTask5.Value ? UpPitch : DownPitch : x < 60 ? !InvertTask5.Value ? -((UpPitch - BasePitch) / 20 * (x - 40)) + UpPitch : ((BasePitch - DownPitch) / 20 * (x - 40)) + DownPitch : BasePitch;
			return new FunctionSeries(x => UpDownPlateau(x, UpPitch), -30, 70, 0.1)
				.Points.Select(p => p.Y).ToList();
		}

		//Set up task
		private void SetUpPitchForTask()
		{
			// Called when the target is drawn, 1.5 s after "GO!", so the base is the pitch
			// detected at that moment. With Cents 400 and a base of 200, the up pitch is about 252
			// and the down pitch about 158.7.
			this.BasePitch = this.CurrentPitch;
			this.UpPitch = this.CurrentPitch * (float)Math.Pow(2, this.Cents.Value / 1200);
			this.DownPitch = this.CurrentPitch * (float)Math.Pow(2, -this.Cents.Value / 1200);
		}
		#endregion
		#region GetFunctions
		public ReactiveProperty<double> GetCents() { return Cents; }
		public ReactiveProperty<int> GetYMax() { return YMax; }
		public ReactiveProperty<int> GetYMin() { return YMin; }
		public ReactiveProperty<int> GetCountDown() { return CountDown; }
		public ReactiveProperty<int> GetTask1Counter() { return Task1Counter; }
		public ReactiveProperty<int> GetTask2Counter() { return Task2Counter; }
		public ReactiveProperty<int> GetTask3Counter() { return Task3Counter; }
		public ReactiveProperty<int> GetTask4Counter() { return Task4Counter; }
		public ReactiveProperty<int> GetTask5Counter() { return Task5Counter; }
		public ReactiveProperty<int> GetSubjectID() { return SubjectID; }
		public ReactiveProperty<bool> GetSubjectIDEnabled() { return SubjectIDEnabled; }
		public ReactiveProperty<int> GetNumberOfTrials() { return NumberOfTrials; }
		public ReactiveProperty<bool> GetNumberOftrialsEnabled() { return NumberOftrialsEnabled; }
		public ReactiveProperty<bool> GetStartButtonEnabled() { return StartButtonEnabled; }
		public ReactiveProperty<bool> GetStopButtonEnabled() { return StopButtonEnabled; }
		public ReactiveProperty<int> GetGradingThreshold() { return GradingThreshold; }
		public ReactiveProperty<bool> GetGuidanceButtonEnabled() { return GuidanceButtonEnabled; }
		public ReactiveProperty<bool> GetPlaybackButtonEnabled() { return PlaybackButtonEnabled; }
		public ReactiveProperty<bool> GetPlaybackTargetContour() { return PlaybackTargetContour; }
		public ReactiveProperty<bool> GetPlaybackPitchContour() { return PlaybackPitchContour; }
		public ReactiveProperty<bool> GetInvertTask3() { return InvertTask3; }
		public ReactiveProperty<bool> GetInvertTask5() { return InvertTask5; }
		#endregion
		//Util functions bound to UI
		public void ChangeYRange(int yMax, int yMin)
		{
			// Axis 0 is the left pitch axis added first in InitializePatientView.
			PatientViewPlotModel.Axes[0].Maximum = yMax;
			PatientViewPlotModel.Axes[0].Minimum = yMin;
			LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, $"Set Subject View Y - [{yMin},{yMax}]");
			this.PatientViewPlotModel.InvalidatePlot(true);
		}

		public void TogglePlayback()
		{
			if (Playback){LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Turned off");} 
			else {LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Turned on");}
			// Takes effect from the next feedback screen, where FeedbackTimerElapsed checks the
			// flag.
			Playback = !Playback;
		}

		public void ToggleVisuals()
		{
			if (Visuals) { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Visuals turned off."); }
			else { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Visuals turned on."); }
			Visuals = !Visuals;
		}

		public void SetGuidance(int guidance)
		{
			if (guidance == 1) { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "No Guidance"); }
			else if (guidance == 2) { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Dense Arrow Guidance"); }
			else { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Sparse Arrow Guidance"); }
			// 1 and 2 are logged by name, and any other value is logged as the sparse mode.
			GuidanceType = guidance;
		}

		public void ToggleRandomizedDelay()
		{
			if (RandomizedDelay) { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Randomized Delay Turned off"); }
			else { LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Randomized Delay Turned on"); }
			RandomizedDelay = !RandomizedDelay;
		}
		public bool ToggleTask(int task)
		{
			// Returns false and leaves the list unchanged when asked to remove the only remaining
			// task; adding a task that is not in the list always succeeds.
			if (AvailableTasks.Contains(task))
			{
				if (AvailableTasks.Count == 1) { return false; }
				AvailableTasks.Remove(task);
			}
			else { AvailableTasks.Add(task); }
			return true;
		}
		private void ResetCounter()
		{
			Task1Counter.Value = 0;
			Task2Counter.Value = 0;
			Task3Counter.Value = 0;
			Task4Counter.Value = 0;
			Task5Counter.Value = 0;
		}

		public void TogglePlaybackTargetContour()
		{
			if (PlaybackTargetContour.Value) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Target Contour Turned Off");
				PlaybackTargetContour.Value = false;
			}
			else 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Target Contour Turned On");
				PlaybackTargetContour.Value = true;
			}
		}

		public void TogglePlaybackPitchContour()
		{
			if (PlaybackPitchContour.Value) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Pitch Contour Turned Off");
				PlaybackPitchContour.Value = false;
			}
			else 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Pitch Contour Turned On");
				PlaybackPitchContour.Value = true;
			}
		}

		/// <summary>
		/// Util functons
		/// </summary>
		private void InitializeTimers()
		{
			// Fixed intervals in ms: 3 s feedback, 1.5 s from "GO!" to drawing the target, 1 s
			// countdown steps and 0.5 s pulses; the other timers get their intervals when they are
			// started.
			this.FeedbackTimer = new Timer(3000);
			this.PitchDetectionTimer = new Timer(1500);
			this.CountDownTimer = new Timer(1000);
			this.TTLPulseTimer = new Timer(500);
			this.TaskTerminationTimer = new Timer();
			this.PlaybackTimer = new Timer();
			this.PrePlaybackRandomizedDelayTimer = new Timer();
			this.PostPlaybackRandomizedDelayTimer = new Timer();
			this.CountDownTimer.Elapsed += CountDownTimerElapsed;
			this.CountDownTimer.AutoReset = true;
			this.TTLPulseTimer.Elapsed += TTLPulseTimerElapsed;
			this.TTLPulseTimer.AutoReset = true;
			this.PitchDetectionTimer.Elapsed += PitchDetectionTimerElapsed;
			this.PitchDetectionTimer.AutoReset = true;
			// Replays at the capture rate: 1000/40 = 25 ms per point at 40 detections per second.
			this.PlayBackPitchReconstructionTimer = new Timer(1000 / PitchDetectionFrequency);
			this.PlayBackPitchReconstructionTimer.Elapsed += PlayBackPitchReconstructionTimerElapsed;
			this.PlayBackPitchReconstructionTimer.AutoReset = true;
			this.TaskTerminationTimer.Elapsed += TaskTerminationTimerElapsed;
			this.TaskTerminationTimer.AutoReset = true;
			this.PlaybackTimer.Elapsed += PlaybackTimerElapsed;
			this.PlaybackTimer.AutoReset = true;
			this.FeedbackTimer.Elapsed += FeedbackTimerElapsed;
			this.FeedbackTimer.AutoReset = true;
			this.PrePlaybackRandomizedDelayTimer.Elapsed += PrePlaybackRandomizedTimerElapsed;
			this.PrePlaybackRandomizedDelayTimer.AutoReset = true;
			this.PostPlaybackRandomizedDelayTimer.Elapsed += PostPlaybackRandomizedDelayTimerElapsed;
			this.PostPlaybackRandomizedDelayTimer.AutoReset = true;
			// The replay that PlayPlaybackSound starts runs on this timer's callback, which is the
			// parameterless overload below.
			this.HighPrecisionTimer = new HighPrecisionTimer(this.PlayBackPitchReconstructionTimerElapsed);
		}
		//Timer Functions
		#region TimerFunctions
		private void PrePlaybackRandomizedTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Each delay timer is stopped in its own handler, so the AutoReset timer fires only
			// once per use.
			PrePlaybackRandomizedDelayTimer.Stop();
			PlayPlaybackSound();
			PlaybackTimer.Start();
		}
		private void PostPlaybackRandomizedDelayTimerElapsed(object sender, ElapsedEventArgs e)
		{
			PostPlaybackRandomizedDelayTimer.Stop();
			DisposePlayback();
		}

		private void StopTimers()
		{
			FeedbackTimer.Stop();
			PitchDetectionTimer.Stop();
			CountDownTimer.Stop();
			TTLPulseTimer.Stop();
			TaskTerminationTimer.Stop();
			PlaybackTimer.Stop();
			PrePlaybackRandomizedDelayTimer.Stop();
			PostPlaybackRandomizedDelayTimer.Stop();
			PlayBackPitchReconstructionTimer.Stop();
			this.HighPrecisionTimer.Stop();
		}
		private void FeedbackTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Stops adding microphone audio to the playback buffer, so the replay covers "GO!" to
			// the end of feedback.
			PlaybackRecording = false;
			FeedbackTimer.Stop();
			SetAnnotationText("");
			if (Playback)
			{
				if (RandomizedDelay)
				{
					// Shuffling and taking the first element picks one of 3–6 s at random.
					PrePlaybackRandomizedDelayTimer.Interval = PrePlaybackRandomizedDelay.Shuffle().ElementAt(0) * 1000;
					PrePlaybackRandomizedDelayTimer.Start();
				}
				else { PlayPlaybackSound(); }
			} else {CheckFinished();}
		}

		private void PlaybackTimerElapsed(object sender, ElapsedEventArgs e)
		{
			SetListenAnnotation("");
			PlaybackTimer.Stop();
			this.HighPrecisionTimer.Stop();
			// After playback, the next countdown starts either after a random 4–7 s delay or at
			// once, through DisposePlayback.
			if (RandomizedDelay)
			{
				PostPlaybackRandomizedDelayTimer.Interval = PostPlaybackRandomizedDelay.Shuffle().ElementAt(0) * 1000;
				PostPlaybackRandomizedDelayTimer.Start();
			}
				else { DisposePlayback(); }
		}

		private void TaskTerminationTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Clearing OnTask first stops the audio callback from adding points while the trial is
			// graded and cleared.
			OnTask = false;
			TaskTerminationTimer.Stop();
			GuidanceButtonEnabled.Value = true;
			TTLPulseTimer.Stop();
			// Sends code 255 at task end; the other codes are 6 when the target appears, 127 on
			// each 500 ms pulse, 200 at playback and the task number at "GO!".
			TTLService.Send(255);
			LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task Finished");
			// The feedback timer runs for 3 s while the grade below is shown.
			FeedbackTimer.Start();
			var (Target, Lower, Upper, RecordedPlots) = GetPlotComponents();
			//Mask file 
			var MaskFile = RecordedPlots.Points.Distinct().Skip(PitchDetectionFrequency).ToList();
			// Recorded points lie every 0.5 on the x axis at 40 detections per second and every 1
			// otherwise, so the band points are thinned to the same spacing. After the same skip,
			// the i-th band point and the i-th recorded point share an x value.
			var GradingInterval = PitchDetectionFrequency == 40 ? 0.5 : 1;
			var Upper_GradingSegment = Upper.Points.Where(p => p.X % GradingInterval == 0).Skip(PitchDetectionFrequency).ToList();
			var Lower_GradingSegment = Lower.Points.Where(p => p.X % GradingInterval == 0).Skip(PitchDetectionFrequency).ToList();
			var Count = 0;
			// A point counts when its pitch lies inside the band, bounds included; pairing stops
			// at the shorter list.
			for (var i = 0; i < Math.Min(Upper_GradingSegment.Count, MaskFile.Count); i++)
			{
				if(MaskFile[i].Y <= Upper_GradingSegment[i].Y)
				{
					if(MaskFile[i].Y >= Lower_GradingSegment[i].Y)
					{
						Count++;
					}
				}
			}
			// Percentage of the graded points inside the band, for example 150 of 160 gives 93.75.
			// With no recorded points, 0.0/0 gives NaN, which fails both thresholds below.
			var Rating = (Count * 100.0) / MaskFile.Count;
			// Above 75 shows the first symbol, above 25 the second, and anything lower the third.
			// When Visuals is off, no points are plotted, so the second symbol is forced.
			if (Rating > 75){ SetAnnotationText(char.ConvertFromUtf32(0x1F604)); }
			else if (Rating > 25 || !Visuals){ SetAnnotationText(char.ConvertFromUtf32(0x1F610)); }
			else { SetAnnotationText(char.ConvertFromUtf32(0x1F620)); }
			//Playback Routine
			if (Playback){ReplayPitchPoints = RecordedPlots.Points.Distinct().ToList();}
			// The clear runs under the same lock as the audio callback, so no point or arrow is
			// added halfway through the clear. Annotations above index 1 are the guidance arrows.
			lock (_lock)
			{
				Target.Points.Clear();
				RecordedPlots.Points.Clear();
				Upper.Points.Clear();
				Lower.Points.Clear();
				PatientPitchPoints.Clear();
				//Reset patient recording annotations
				while (PatientViewPlotModel.Annotations.Count > 2)
				{
					PatientViewPlotModel.Annotations.RemoveAt(2);
				}
			}
		}

		private void PitchDetectionTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Runs once per trial, 1.5 s after "GO!": it freezes the base pitch, draws the target
			// and starts the 500 ms pulses.
			PitchDetectionTimer.Stop();
			SetAnnotationText("");
			// The base comes from the most recent audio buffer, so an unvoiced frame at this
			// moment sets the whole contour from that value.
			SetUpPitchForTask();
			LoggingService.LogMessage(3, (DateTime.Now - StartTime).TotalMilliseconds, BasePitch.ToString("0.0000") + "," + UpPitch.ToString("0.0000") + "," + DownPitch.ToString("0.0000"));
			TTLService.Send(6);
			// The counter for the chosen task is increased here, and GetMaxCounter uses these
			// counters to decide when the session ends.
			if (CurrentTask == 1) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task 1 - Flat");
				SetTarget(Task1());
				Task1Counter.Value++;
			}
			else if (CurrentTask == 2) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task 2 - Up");
				SetTarget(Task2());
				Task2Counter.Value++;
			}
			else if (CurrentTask == 3) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task 3 - Down U");
				SetTarget(Task3());
				Task3Counter.Value++;
			}
			else if (CurrentTask == 4) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task 4 - Down");
				SetTarget(Task4());
				Task4Counter.Value++;
			}
			else if (CurrentTask == 5) 
			{
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task 5 - Up and down Plateau");
				SetTarget(Task5());
				Task5Counter.Value++;
			}
			// The pulses keep running until TaskTerminationTimerElapsed stops them at task end.
			TTLPulseTimer.Start();
		}

		private void PlayBackPitchReconstructionTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Moves one stored point per tick from ReplayPitchPoints onto the scatter series; when
			// the list is empty, it stops its timer and clears the plot.
			if (Visuals)
			{
				if (ReplayPitchPoints.Count == 0)
				{
					PlayBackPitchReconstructionTimer.Stop();
					var (Target, Lower, Upper, RecordedPlots) = GetPlotComponents();
					Target.Points.Clear();
					RecordedPlots.Points.Clear();
					Upper.Points.Clear();
					Lower.Points.Clear();
					PatientPitchPoints.Clear();
				}
				else
				{
					PatientPitchPoints.Add(ReplayPitchPoints.First());
					ReplayPitchPoints.RemoveAt(0);
					(PatientViewPlotModel.Series[3] as ScatterSeries).Points.Add(PatientPitchPoints.Last());
					PatientViewPlotModel.InvalidatePlot(true);
				}
			}
		}
		/// <summary>
		/// Parameterless overload used as the HighPrecisionTimer callback. It shows one stored
		/// detection per tick until the list is empty, then stops and clears the plot.
		/// </summary>
		private void PlayBackPitchReconstructionTimerElapsed()
		{
			if (Visuals)
			{
				if (ReplayPitchPoints.Count == 0)
				{
					this.HighPrecisionTimer.Stop();
					var (Target, Lower, Upper, RecordedPlots) = GetPlotComponents();
					Target.Points.Clear();
					RecordedPlots.Points.Clear();
					Upper.Points.Clear();
					Lower.Points.Clear();
					PatientPitchPoints.Clear();
				}
				else
				{
					PatientPitchPoints.Add(ReplayPitchPoints.First());
					ReplayPitchPoints.RemoveAt(0);
					(PatientViewPlotModel.Series[3] as ScatterSeries).Points.Add(PatientPitchPoints.Last());
					PatientViewPlotModel.InvalidatePlot(true);
				}
			}
		}

		/// <summary>
		/// Runs every 500 ms from target display until task end, sending a pulse and a matching log
		/// line.
		/// </summary>
		private void TTLPulseTimerElapsed(object sender, ElapsedEventArgs e)
		{
			TTLService.Send(127);
			LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "500ms timestamps");
		}
		private void CountDownTimerElapsed(object sender, ElapsedEventArgs e)
		{
			// Each tick lowers the number on screen; at 1 the next tick starts the task instead,
			// so a CountDown of 3 shows 3, 2, 1 and then "GO!" about 3 s after SetCountDown.
			int count = int.Parse(GetAnnotationText());
			if (count > 1)
			{
				SetAnnotationText((count - 1).ToString());
			}
			else
			{
				// The pitch detection timer will draw the target 1.5 s from now, while points are
				// already being plotted from this moment.
				PitchDetectionTimer.Start();
				CountDownTimer.Stop();
				OnTask = true;
				PlaybackRecording = true;
				// The queue is refilled with a new shuffled round only while no counter has
				// reached the trial limit. CheckFinished ends the session before a countdown can
				// reach this point with the limit met and the queue empty.
				if (!TaskQueue.Any() && GetMaxCounter() < NumberOfTrials.Value)
				{
					TaskQueue = new Queue<int>(AvailableTasks.Shuffle().ToList());
				}
				// The number of the dequeued task is also sent as the start code.
				CurrentTask = TaskQueue.Dequeue();
				TTLService.Send(CurrentTask);
				SetAnnotationText("GO!");
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Task Started");
				GuidanceButtonEnabled.Value = false;
				PlaybackButtonEnabled.Value = false;
				// The task lasts 5 s from "GO!". Playback lasts 8 s, the same span as the 5 s task
				// plus the 3 s feedback that PlaybackRecording captured.
				TaskTerminationTimer.Interval = 5000;
				PlaybackTimer.Interval = 8000;
				TaskTerminationTimer.Start();
			}
		}

		#endregion
		#region NAudio 
		// Respond to WaveIn events to get us audio - for persisting to disk and for pitch detection
		void WaveSourceDataAvailable(object sender, WaveInEventArgs e)
		{
			// Copies the recorded bytes into a new array, so the logged, analysed and replayed
			// data are independent of the event's buffer.
			var recorded = new byte[e.BytesRecorded];
			Array.Copy(e.Buffer, recorded, e.BytesRecorded);
			// Save the audio sample
			LoggingService.SaveAudio(recorded);
			//Convert and get pitch.
			var data = ConvertByteArrayToFloatArray(recorded);
			// One pitch value per buffer; 0.2f is the threshold passed to the YIN detector.
			this.CurrentPitch = YinPitchDetectionService.GetPitch(data, this.SampleRate, 0.2f);
			// Category 1 entries are the per-buffer pitch values, category 2 entries are events,
			// and category 3 holds each trial's base, up and down pitches.
			LoggingService.LogMessage(1, (DateTime.Now - StartTime).TotalMilliseconds, this.CurrentPitch.ToString("0.0000"));
			//if Patient is on a task and Visuals is on
			lock (_lock)
			if (OnTask && Visuals)
			{
				//Get Plot points from plot model
				var (TargetContour, GradingBottom, GradingTop, PitchPoints) = GetPlotComponents();
				// Maps the detection count to plot x so that 5 s of detections span 0–100: at 40
				// per second each point advances 0.5, and otherwise each advances 1. Index × 10 is
				// then the matching target sample, for example count 81 gives x 40.5 and sample
				// 405.
				var index = PitchDetectionFrequency == 40 ? PatientPitchPoints.Count * 0.5 : PatientPitchPoints.Count;
				// Guidance methods
				if (PatientPitchPoints.Count > PitchDetectionFrequency && (GuidanceType == 2 && CurrentPitch > 0))
				{
					// Dense guidance starts after the first second, while the target is only drawn
					// at 1.5 s. Until then the band series are empty, and the out-of-range index
					// error is caught and ignored.
					try
					{
						// An arrow goes from the detected pitch to the target point at the same x
						// when the pitch is below the lower band or above the upper band; nothing
						// is drawn inside the band.
						if (CurrentPitch < GradingBottom.Points[(int)(index * 10)].Y)
						{
							this.PatientViewPlotModel.Annotations.Add(
								new ArrowAnnotation
								{
									StartPoint = new DataPoint(index, CurrentPitch),
									EndPoint = TargetContour.Points[(int)(index * 10)],
									Color = OxyColors.Red,
									StrokeThickness = 4,
									HeadLength = 3,
									HeadWidth = 2,
									LineJoin = LineJoin.Round,
									LineStyle = OxyPlot.LineStyle.Solid
								});
						}
						else if (CurrentPitch > GradingTop.Points[(int)(index * 10)].Y)
						{
							this.PatientViewPlotModel.Annotations.Add(
								new ArrowAnnotation
								{
									StartPoint = new DataPoint(index, CurrentPitch),
									EndPoint = TargetContour.Points[(int)(index * 10)],
									Color = OxyColors.Red,
									LineStyle = OxyPlot.LineStyle.Solid,
									StrokeThickness = 4,
									HeadLength = 3,
									HeadWidth = 2,
									LineJoin = LineJoin.Round
								});
						}
					}
					catch (Exception) { }
				}
				//Sparse Guidance - When task reaches maximum or minimum
				else if (PatientPitchPoints.Count > PitchDetectionFrequency && GuidanceType == 3 && CurrentPitch > 0)
				{
					// Sparse arrows are checked only at set detection counts, that is whole or
					// half seconds after "GO!": 2 and 3 s for tasks 2 and 4, 2, 3 and 4 s for task
					// 3, and 2, 3, 3.5 and 4.5 s for task 5. Task 1 gets none.
					switch (CurrentTask)
					{
						case 2:
						case 4:
							// The 2 s check falls at plot x 40, where the contours of tasks 2 and
							// 4 start to move.
							if (PatientPitchPoints.Count == 2 * PitchDetectionFrequency || PatientPitchPoints.Count == 3 * PitchDetectionFrequency)
							{
								if (CurrentPitch < GradingBottom.Points[(int)(index * 10)].Y)
								{
									this.PatientViewPlotModel.Annotations.Add(
										new ArrowAnnotation
										{
											StartPoint = new DataPoint(index, CurrentPitch),
											EndPoint = TargetContour.Points[(int)(index * 10)],
											Color = OxyColors.Red,
											StrokeThickness = 4,
											HeadLength = 10,
											HeadWidth = 5,
											LineJoin = LineJoin.Round,
											LineStyle = OxyPlot.LineStyle.Solid
										});
								}
								else if (CurrentPitch > GradingTop.Points[(int)(index * 10)].Y)
								{
									this.PatientViewPlotModel.Annotations.Add(
										new ArrowAnnotation
										{
											StartPoint = new DataPoint(index, CurrentPitch),
											EndPoint = TargetContour.Points[(int)(index * 10)],
											Color = OxyColors.Red,
											LineStyle = OxyPlot.LineStyle.Solid,
											StrokeThickness = 4,
											HeadLength = 10,
											HeadWidth = 5,
											LineJoin = LineJoin.Round
										});
								}
							}
							break;
						case 3:
							if (PatientPitchPoints.Count == 2 * PitchDetectionFrequency || PatientPitchPoints.Count == 3 * PitchDetectionFrequency || PatientPitchPoints.Count == 4 * PitchDetectionFrequency)
							{
								if (CurrentPitch < GradingBottom.Points[(int)(index * 10)].Y)
								{
									this.PatientViewPlotModel.Annotations.Add(
										new ArrowAnnotation
										{
											StartPoint = new DataPoint(index, CurrentPitch),
											EndPoint = TargetContour.Points[(int)(index * 10)],
											Color = OxyColors.Red,
											StrokeThickness = 4,
											HeadLength = 10,
											HeadWidth = 5,
											LineJoin = LineJoin.Round,
											LineStyle = OxyPlot.LineStyle.Solid
										});
								}
								else if (CurrentPitch > GradingTop.Points[(int)(index * 10)].Y)
								{
									this.PatientViewPlotModel.Annotations.Add(
										new ArrowAnnotation
										{
											StartPoint = new DataPoint(index, CurrentPitch),
											EndPoint = TargetContour.Points[(int)(index * 10)],
											Color = OxyColors.Red,
											LineStyle = OxyPlot.LineStyle.Solid,
											StrokeThickness = 4,
											HeadLength = 10,
											HeadWidth = 5,
											LineJoin = LineJoin.Round
										});
								}
							}
							break;
						case 5:
							// The (int) casts keep the half-second counts whole, for example 3.5 ×
							// 40 = 140.
							if (PatientPitchPoints.Count == 2 * PitchDetectionFrequency || PatientPitchPoints.Count == 3 * PitchDetectionFrequency || PatientPitchPoints.Count == (int)(3.5 * PitchDetectionFrequency) || PatientPitchPoints.Count == (int)(4.5 * PitchDetectionFrequency))
							{
								if (CurrentPitch < GradingBottom.Points[(int)(index * 10)].Y)
								{
									this.PatientViewPlotModel.Annotations.Add(
										new ArrowAnnotation
										{
											StartPoint = new DataPoint(index, CurrentPitch),
											EndPoint = TargetContour.Points[(int)(index * 10)],
											Color = OxyColors.Red,
											StrokeThickness = 4,
											HeadLength = 10,
											HeadWidth = 5,
											LineJoin = LineJoin.Round,
											LineStyle = OxyPlot.LineStyle.Solid
										});
								}
								else if (CurrentPitch > GradingTop.Points[(int)(index * 10)].Y)
								{
									this.PatientViewPlotModel.Annotations.Add(
										new ArrowAnnotation
										{
											StartPoint = new DataPoint(index, CurrentPitch),
											EndPoint = TargetContour.Points[(int)(index * 10)],
											Color = OxyColors.Red,
											LineStyle = OxyPlot.LineStyle.Solid,
											StrokeThickness = 4,
											HeadLength = 10,
											HeadWidth = 5,
											LineJoin = LineJoin.Round
										});
								}
							}
							break;
						default:
							break;
					}
				}
				// The same point object goes into both the tracking list and the scatter series,
				// so clearing one list leaves the other unchanged and each must be cleared.
				PatientPitchPoints.Add(new ScatterPoint(index, CurrentPitch));
				PitchPoints.Points.Add(PatientPitchPoints.Last());
				PatientViewPlotModel.InvalidatePlot(true);
			}
			//////////END OF TASK//////////
			if (PlaybackRecording && Playback)
			{
				//Playback Raw Signal
				PlaybackBufferedWaveProvider.AddSamples(recorded, 0, recorded.Length);
			}
		}

		void WaveSourceRecordingStopped(object sender, StoppedEventArgs e)
		{
			// Runs after StopRecording, and also if the device stops on its own, and releases the
			// input device and the wave file.
			if (this.WaveSource != null)
			{
				this.WaveSource.Dispose();
				this.WaveSource = null;
			}
			LoggingService.DisposeWaveFile();
		}

		// Utility to convert byte array to floats
		float[] ConvertByteArrayToFloatArray(byte[] byteArray)
		{
			// The input is 16-bit mono, so every two bytes make one sample; an odd trailing byte
			// is not converted.
			int floatArrayLength = byteArray.Length / 2;
			short[] shortArray = new short[floatArrayLength];
			float[] floatArray = new float[floatArrayLength];

			// BlockCopy reinterprets the bytes as shorts in machine byte order, which matches the
			// little-endian PCM buffers.
			Buffer.BlockCopy(byteArray, 0, shortArray, 0, byteArray.Length);

			for (int i = 0; i < floatArrayLength; i++)
			{
				// Dividing by 32768 scales samples into [-1, 1): -32768 becomes -1.0 and 32767
				// becomes just under 1.0.
				floatArray[i] = shortArray[i] / 32768f;
			}
			return floatArray;
		}
#endregion
		//Record Audio for tasks - called by View
		public void Start(int sampleRate, int pitchDetectionFrequency)
		{
			// Expects the view to call this only while Start is enabled; a second call replaces
			// WaveSource and the timers without stopping the old ones.
			StartButtonEnabled.Value = false;
			StopButtonEnabled.Value = true;
			SampleRate = sampleRate;
			// Bytes per detection window at 2 bytes per sample: 44100 Hz at 40 detections per
			// second gives 2 × 44100 / 40 = 2205.
			BufferSize = 2 * sampleRate / pitchDetectionFrequency;
			PitchDetectionFrequency = pitchDetectionFrequency;
			StartTime = DateTime.Now;
			WaveSource = new WaveInEvent();
			// Mono at the given rate, with NAudio's default 16-bit PCM, which the byte-to-float
			// conversion depends on.
			WaveSource.WaveFormat = new WaveFormat(SampleRate, 1);
			// One buffer per detection, so DataAvailable fires once per pitch value: 1000/40 = 25
			// ms.
			WaveSource.BufferMilliseconds = 1000 / PitchDetectionFrequency;
			WaveSource.DataAvailable += WaveSourceDataAvailable;
			WaveSource.RecordingStopped += WaveSourceRecordingStopped;
			// A new output device is created on every Start, and the previous one is disposed.
			WaveOut?.Dispose();
			WaveOut = new WaveOutEvent();
			LoggingService.InitializeLoggingService(SubjectID.Value, WaveSource.WaveFormat);
			// Must come after PitchDetectionFrequency is set, because the replay interval divides
			// by it; a frequency of 0 would throw here.
			InitializeTimers();
			ResetCounter();
			// Uses the same format as the input so the raw buffers can be replayed directly; when
			// the buffer is full, extra samples are dropped instead of throwing.
			PlaybackBufferedWaveProvider = new BufferedWaveProvider(this.WaveSource.WaveFormat) { DiscardOnBufferOverflow = true };
			try
			{
				this.WaveSource.StartRecording();
				//Count Down for First Task
				SetCountDown();
				// Reset after recording starts, so log times count from the real start of capture.
				StartTime = DateTime.Now;
				LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Recording Started");
			}
			catch (NAudio.MmException)
			{
				// On a device error, undoes the setup and re-enables Start so the user can try
				// again.
				MessageBox.Show("Microphone is not connected");
				LoggingService.DisposeWaveFile();
				WaveSource.Dispose();
				WaveSource = null;
				StartButtonEnabled.Value = true;
				StopButtonEnabled.Value = false;
			}
		}
		//Called by view - used in case subject wants to terminate experiment early
		public void Stop()
		{
			//Clear Data
			var (Target, GradingBottom, GradingTop, PitchPoints) = GetPlotComponents();
			// Clears under the lock shared with the audio callback. Stop can run on the UI thread
			// or on a timer thread through CheckFinished.
			lock (_lock)
			{
				OnTask = false;
				Target.Points.Clear();
				PitchPoints.Points.Clear();
				GradingTop.Points.Clear();
				GradingBottom.Points.Clear();
				ReplayPitchPoints.Clear();
				PatientPitchPoints.Clear();
				//Reset patient recording annotations
				while (PatientViewPlotModel.Annotations.Count > 2)
				{
					PatientViewPlotModel.Annotations.RemoveAt(2);
				}
			}
			//reset buttons
			StartButtonEnabled.Value = true;
			StopButtonEnabled.Value = false;
			//Stop all ongoing timers
			StopTimers();
			SetAnnotationText("Finished");
			SetListenAnnotation("");
			//Clear LogFile
			LoggingService.DisposeLogs();
			//Stop recording audio
			this.WaveSource.StopRecording();
			// An empty queue makes the next Start's first countdown build a fresh shuffled round.
			TaskQueue.Clear();
		}
		private void PlayPlaybackSound()
		{
			// The listen cue and an 8 s timer bracket the replay; PlaybackTimerElapsed clears the
			// cue and stops the point replay.
			SetListenAnnotation("Listen");
			PlaybackTimer.Start();
			TTLService.Send(200);
			LoggingService.LogMessage(2, (DateTime.Now - StartTime).TotalMilliseconds, "Playback Started");
			// Replays whatever audio PlaybackRecording added during the last task and feedback
			// screen.
			WaveOut.Init(PlaybackBufferedWaveProvider);
			WaveOut.Play();
			//Play Playback
			if (PlaybackTargetContour.Value)
			{
				// Rebuilds the contour from the frozen base, up and down pitches; any task number
				// other than 1–4 draws Task5.
				if (CurrentTask == 1) { SetTarget(Task1()); }
				else if (CurrentTask == 2) { SetTarget(Task2()); }
				else if (CurrentTask == 3) { SetTarget(Task3()); }
				else if (CurrentTask == 4) { SetTarget(Task4()); }
				else { SetTarget(Task5()); }
			}
			if(PlaybackPitchContour.Value) 
			{
				// One point per tick at the capture interval, so the pitch trace replays at about
				// the speed it was recorded.
				HighPrecisionTimer.Start((uint)(1000 / PitchDetectionFrequency));
			}
		}

		private void SetCountDown()
		{
			// Puts a number on screen before the timer starts, because the countdown handler
			// parses this text on its first tick.
			SetAnnotationText(CountDown.Value.ToString());
			PlaybackButtonEnabled.Value = true;
			// Playback can be toggled again during each countdown; the button is disabled at
			// "GO!".
			CountDownTimer.Start();
		}

		private void DisposePlayback()
		{
			var (Target, GradingBottom, GradingTop, PitchPoints) = GetPlotComponents();
			// Clears the replayed trace and target before CheckFinished, which either starts the
			// next countdown or calls Stop.
			Target.Points.Clear();
			PitchPoints.Points.Clear();
			GradingTop.Points.Clear();
			GradingBottom.Points.Clear();
			PatientPitchPoints.Clear();
			CheckFinished();
			PlaybackTimer.Stop();
			// Empties the audio buffer so the next trial's playback holds only that trial's audio.
			PlaybackBufferedWaveProvider.ClearBuffer();
			WaveOut.Stop();
		}

		private void CheckFinished()
		{
			// The session ends only when the highest task counter equals NumberOfTrials and the
			// current round is used up, so every task in the last round runs.
			if (GetMaxCounter() == NumberOfTrials.Value && !TaskQueue.Any())
			{
				Stop();
			}
			else { SetCountDown(); }
		}

		private int GetMaxCounter() 
		{
			// With 5 tasks and NumberOfTrials 30, each counter reaches 30 after 30 rounds, that is
			// 150 trials in all.
			return Math.Max(Task1Counter.Value, Math.Max(Task2Counter.Value, Math.Max(Task3Counter.Value, Math.Max(Task4Counter.Value, Task5Counter.Value))));
		}
	}
}
