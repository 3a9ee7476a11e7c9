/*
 * Defines a Prism module that navigates the RegionDefines.Shell0 region to the proctor view, and
 * the shared view model that view binds to. MEF builds the view model and, once its recording and
 * TTL services are imported, OnImportsSatisfied fills the port list, experiment and recording
 * parameters, start and stop commands, and five task preview plots. Most bound values are
 * ReactiveProperty objects obtained from the recording service, so the view works on the instances
 * the service returns. Toggle commands flip local labels and flags and also tell the service to
 * flip its own state, and task switches change only when the service agrees.
 */
namespace ProctorViewModule
{
    using OxyPlot;
    using OxyPlot.Axes;
    using OxyPlot.Series;
    using Prism.Commands;
    using Prism.Mef.Modularity;
    using Prism.Modularity;
    using Prism.Regions;
    using Reactive.Bindings;
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Windows;
    using Infrastructure;

    /// <summary>
    /// Prism creates this module through MEF and calls Initialize once when loading it; the single
    /// navigation there is all the module does.
    /// </summary>
    [ModuleExport(typeof(ProctorViewModule))]
    public class ProctorViewModule : IModule
    {
        public void Initialize()
        {
            // The view must already be registered under the "ProctorView" contract, because the
            // relative URI is resolved by name against the container; the region name has to match
            // one declared in the shell.
            RegionManager.RequestNavigate(RegionDefines.Shell0, new Uri("/ProctorView", UriKind.Relative));
        }

        /// <summary>
        /// Filled by MEF composition when the module instance is created, which happens before
        /// Prism calls Initialize.
        /// </summary>
        [Import]
        private IRegionManager RegionManager { get; set; }
    }

    /// <summary>
    /// The shared creation policy makes MEF hand the same instance to every importer, so the
    /// labels, flags and plot models here form one state for the whole application.
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class ProctorViewModel : ViewModelBase, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Labels double as state: the toggle commands compare these exact strings, so playback
        /// must keep "OFF"/"ON" in upper case while visuals and randomize use "On"/"Off".
        /// </summary>
        public ReactiveProperty<string> PlaybackButtonLabel { get; set; } = new ReactiveProperty<string>("OFF");
        public ReactiveProperty<bool> PlaybackEnabled { get; set; } = new ReactiveProperty<bool>(false);
        /// <summary>
        /// Exactly one of the three guidance flags is true at start and after each guidance command
        /// runs.
        /// </summary>
        public ReactiveProperty<bool> NoGuidanceChecked { get; set; } = new ReactiveProperty<bool>(true);
        public ReactiveProperty<bool> DenseGuidanceChecked { get; set; } = new ReactiveProperty<bool>(false);
        public ReactiveProperty<bool> SparseGuidanceChecked { get; set; } = new ReactiveProperty<bool>(false);
        public ReactiveProperty<String> RandomizeButtonLabel { get; set; } = new ReactiveProperty<string>("Off");
        public ReactiveProperty<bool> RandomizedButtonChecked { get; set; } = new ReactiveProperty<bool>(false);
        public ReactiveProperty<bool> VisualButtonChecked { get; set; } = new ReactiveProperty<bool>(true);
        public ReactiveProperty<string> VisualsButtonLabel { get; set; } = new ReactiveProperty<string>("On");

        /// <summary>
        /// Plot models exist from field initialization but stay empty until the matching
        /// InitializeTaskNPlot step adds a series and two axes.
        /// </summary>
        public PlotModel Task1PlotModel { get; set; } = new PlotModel();
        public ReactiveProperty<string> Task1DropButtonLabel { get; set; } = new ReactiveProperty<string>("Drop");
        /// <summary>
        /// Local record of whether task 1 is in the queue, changed only through Task1Enabled when
        /// the service accepts the toggle.
        /// </summary>
        bool _Task1Enabled = true;

        public PlotModel Task2PlotModel { get; set; } = new PlotModel();
        public ReactiveProperty<string> Task2DropButtonLabel { get; set; } = new ReactiveProperty<string>("Drop");
        bool _Task2Enabled = true;

        public PlotModel Task3PlotModel { get; set; } = new PlotModel();
        public ReactiveProperty<string> Task3DropButtonLabel { get; set; } = new ReactiveProperty<string>("Drop");
        bool _Task3Enabled = true;

        public PlotModel Task4PlotModel { get; set; } = new PlotModel();
        public ReactiveProperty<string> Task4DropButtonLabel { get; set; } = new ReactiveProperty<string>("Drop");
        bool _Task4Enabled = true;

        public PlotModel Task5PlotModel { get; set; } = new PlotModel();
        public ReactiveProperty<string> Task5DropButtonLabel { get; set; } = new ReactiveProperty<string>("Drop");
        bool _Task5Enabled = true;
    
        public ProctorViewModel()
        {
            
        }

        /// <summary>
        /// Runs once MEF has filled the imported services. Setup cannot go in the constructor
        /// because RecordingService and TTLService are still null there. Every Initialize step
        /// reads from a service, so each one depends on the imports being set.
        /// </summary>
        public void OnImportsSatisfied()
        {
            // Each step only assigns properties and builds commands; commands read other
            // properties such as SubjectID when executed, not when created, so the calls do not
            // depend on one another's order.
            this.InitializeTTLModule();
            this.InitializeExperimentParameters();
            this.InitializeRecordingParameters();
            this.InitializeRecordingControlPanel();
            this.InitializeTask1Plot();
            this.InitializeTask2Plot();
            this.InitializeTask3Plot();
            this.InitializeTask4Plot();
            this.InitializeTask5Plot();
        }



        /// <summary>
        /// Both commands are null until InitializeRecordingControlPanel runs; the private setters
        /// keep the view from replacing them.
        /// </summary>
        public DelegateCommand DoStartRecording { get; private set; }
        public DelegateCommand DoStopRecording { get; private set; }

        /// <summary>
        /// Replacing an auto-property like these raises no change notification, so the view only
        /// sees the service's instances if it binds after OnImportsSatisfied has assigned them.
        /// </summary>
        public ReactiveProperty<Boolean> StartButtonEnabled { get; set; }
        public ReactiveProperty<Boolean> StopButtonEnabled { get; set; }

        private void InitializeRecordingControlPanel()
        {

            // Checks run in order and the first failing one decides: subject ID 0 shows an alert,
            // then a missing sample rate or detection rate shows another, and a start button flag
            // that is false makes the command do nothing at all.
            this.DoStartRecording = new DelegateCommand(() =>
            {
                if (this.SubjectID.Value == 0)
                {
                    MessageBox.Show("Subject ID cannot be 0.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (string.IsNullOrEmpty(this.SelectedSampleRate) || string.IsNullOrEmpty(this.SelectedPitchDetectionRate))
                {
                    MessageBox.Show("Select sample rate and pitch detection frequency.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else if (this.StartButtonEnabled.Value == true)
                {
                    // Take the number portion of the pitch detection string and pass it to the recording service
                    // as the detection frequency
                    RecordingService.Start(Int32.Parse(this.SelectedSampleRate), Int32.Parse(new String(this.SelectedPitchDetectionRate.Take(2).ToArray())));
                }
             });

            // Stop is forwarded with no check here, unlike start, which consults
            // StartButtonEnabled first.
            this.DoStopRecording = new DelegateCommand(() =>
            {
                RecordingService.Stop();
            });

            // Both enable flags are the objects the service returns, so the start command's check
            // reads whatever value the service has put into that object.
            this.StartButtonEnabled = this.RecordingService.GetStartButtonEnabled();
            this.StopButtonEnabled = this.RecordingService.GetStopButtonEnabled();
        }



        [Import]
        private IRecordingService RecordingService;

        /// <summary>
        /// These stay null until InitializeExperimentParameters assigns the service's instances to
        /// them.
        /// </summary>
        public ReactiveProperty<int> SubjectID { get; set; }
        public ReactiveProperty<int> NumberOfTrials { get; set; }
        public ReactiveProperty<double> Cents { get; set; }
        public ReactiveProperty<int> YMax { get; set; }
        public ReactiveProperty<int> YMin { get; set; }
        public ReactiveProperty<int> CountDown { get; set; }
        public ReactiveProperty<int> GradingThreshold { get; set; }
        public DelegateCommand DoChangeYRange { get; set; }
        public DelegateCommand DoTogglePlayback { get; set; }

        public ReactiveProperty<Boolean> PlaybackTargetContourIsChecked { get; set; }
        public ReactiveProperty<Boolean> PlaybackPitchContourIsChecked { get; set; }
        public DelegateCommand DoTogglePlaybackTargetContour { get; set; }
        public DelegateCommand DoTogglePlaybackPitchContour { get; set; }

        private void InitializeExperimentParameters()
        {
            this.Cents = this.RecordingService.GetCents();
            this.YMax = this.RecordingService.GetYMax();
            this.YMin = this.RecordingService.GetYMin();
            this.CountDown = this.RecordingService.GetCountDown();
            this.SubjectID = this.RecordingService.GetSubjectID();
            this.NumberOfTrials = this.RecordingService.GetNumberOfTrials();
            this.GradingThreshold = this.RecordingService.GetGradingThreshold();
            // The checked flags are read from the service, while the two contour commands below
            // only call the service's toggles and never touch these flags.
            this.PlaybackTargetContourIsChecked = this.RecordingService.GetPlaybackTargetContour();
            this.PlaybackPitchContourIsChecked = this.RecordingService.GetPlaybackPitchContour();

            // Passes the current YMax and YMin values, in that order, exactly as they stand.
            this.DoChangeYRange = new DelegateCommand(() =>
            {
                this.RecordingService.ChangeYRange(this.YMax.Value, this.YMin.Value);
            });

            // The label and PlaybackEnabled are flipped from the label text, then the service is
            // toggled in either case; the two stay in step only while all toggling goes through
            // this command. Starting from "OFF", one run gives "ON" and true, a second gives "OFF"
            // and false.
            this.DoTogglePlayback = new DelegateCommand(() =>
            {
                if (this.PlaybackButtonLabel.Value == "OFF")
                {
                    this.PlaybackButtonLabel.Value = "ON";
                    this.PlaybackEnabled.Value = true;
                }
                else
                {
                    this.PlaybackButtonLabel.Value = "OFF";
                    this.PlaybackEnabled.Value = false;
                }
                this.RecordingService.TogglePlayback();
            });

            this.DoTogglePlaybackTargetContour = new DelegateCommand(() =>
            {
                this.RecordingService.TogglePlaybackTargetContour();
            });

            this.DoTogglePlaybackPitchContour = new DelegateCommand(() =>
            {
                this.RecordingService.TogglePlaybackPitchContour();
            });
        }



        private ObservableCollection<string> _sampleRates;      // Collection container for ComboBox's ItemSoruces.
        private string _selectedSampleRate;     // The property about a value selected by ComboBox binds.
        public ObservableCollection<string> SampleRates
        {
            get { return this._sampleRates; }
            set { this.SetProperty(ref _sampleRates, value); }
        }
        public string SelectedSampleRate
        {
            get { return this._selectedSampleRate; }
            set { this.SetProperty(ref _selectedSampleRate, value); }
        }

        /// <summary>
        /// Each entry must start with two digits, because the start command parses only the first
        /// two characters.
        /// </summary>
        private ObservableCollection<string> _pitchDetectionRates;
        private string _selectedPitchDetectionRate;
        public ObservableCollection<string> PitchDetectionRates
        {
            get { return this._pitchDetectionRates; }
            set { this.SetProperty(ref _pitchDetectionRates, value); }
        }
        public string SelectedPitchDetectionRate
        {
            get { return this._selectedPitchDetectionRate; }
            set { this.SetProperty(ref _selectedPitchDetectionRate, value); }
        }

        public DelegateCommand DoSetNoGuidance { get; set; }
        public DelegateCommand DoSetDenseArrowGuidance { get; set; }
        public DelegateCommand DoSetSparseArrowGuidance { get; set; }
        public DelegateCommand DoToggleVisuals { get; set; }
        public DelegateCommand DoToggleRandomizedDelay { get; set; }

        public ReactiveProperty<Boolean> GuidanceButtonEndabled { get; set; }
        public ReactiveProperty<Boolean> PlaybackButtonEnabled { get; set; }

        private void InitializeRecordingParameters()
        {
            // Rates are held as strings for the ComboBox and parsed with Int32.Parse when
            // recording starts, so every entry must be a plain integer.
            this.SampleRates = new ObservableCollection<string>()
            {
                "44100", "48000", "88200", "96000"
            };

            this.PitchDetectionRates = new ObservableCollection<string>()
            {
                "20Hz (50 ms)", "40Hz (25 ms)"
            };


            // The service receives 1, 2 or 3, and the three flags are set here so that only the
            // matching one is true; nothing is read back from the service.
            this.DoSetNoGuidance = new DelegateCommand(() =>
            {
                RecordingService.SetGuidance(1);
                this.NoGuidanceChecked.Value = true;
                this.DenseGuidanceChecked.Value = false;
                this.SparseGuidanceChecked.Value = false;
            });

            this.DoSetDenseArrowGuidance = new DelegateCommand(() =>
            {
                RecordingService.SetGuidance(2);
                this.NoGuidanceChecked.Value = false;
                this.DenseGuidanceChecked.Value = true;
                this.SparseGuidanceChecked.Value = false;
            });

            this.DoSetSparseArrowGuidance = new DelegateCommand(() =>
            {
                RecordingService.SetGuidance(3);
                this.NoGuidanceChecked.Value = false;
                this.DenseGuidanceChecked.Value = false;
                this.SparseGuidanceChecked.Value = true;
            });

            // Same label-as-state pattern as playback, starting at "On" with VisualButtonChecked
            // true; one run gives "Off" and false, and the service toggle is called on every run.
            this.DoToggleVisuals = new DelegateCommand(() =>
            {
                if (this.VisualsButtonLabel.Value == "On")
                {
                    this.VisualsButtonLabel.Value = "Off";
                    this.VisualButtonChecked.Value = false;
                }
                else
                {
                    this.VisualsButtonLabel.Value = "On";
                    this.VisualButtonChecked.Value = true;
                }
                RecordingService.ToggleVisuals();
            });

            // Starts at "Off" with RandomizedButtonChecked false, so the first run gives "On" and
            // true before the service toggle is called.
            this.DoToggleRandomizedDelay = new DelegateCommand(() =>
            {
                if (this.RandomizeButtonLabel.Value == "On")
                {
                    this.RandomizeButtonLabel.Value = "Off";
                    this.RandomizedButtonChecked.Value = false;
                }
                else
                {
                    this.RandomizeButtonLabel.Value = "On";
                    this.RandomizedButtonChecked.Value = true;
                }
                RecordingService.ToggleRandomizedDelay();
            });

            // The guidance and playback enable flags are the service's objects, as with the start
            // and stop flags.
            this.GuidanceButtonEndabled = this.RecordingService.GetGuidanceButtonEnabled();
            this.PlaybackButtonEnabled = this.RecordingService.GetPlaybackButtonEnabled();
        }

        /// <summary>
        /// Counter object taken from the service in InitializeTask1Plot; this class never writes to
        /// it.
        /// </summary>
        public ReactiveProperty<int> Task1Counter { get; set; }
        public bool Task1Enabled
        {
            get { return this._Task1Enabled; }
            set
            {
                // ToggleTask flips the service's entry rather than setting it to value, and a
                // false result, per the alert, means the last task would be dropped; then the
                // field keeps its old value and no change is raised. The field matches the service
                // only while every change passes through this setter.
                if (this.RecordingService.ToggleTask(1))
                {
                    this._Task1Enabled = value;
                    RaisePropertyChanged();
                }
                else
                {
                    MessageBox.Show("You cannot drop the last task in the queue.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void InitializeTask1Plot()
        {
            // Flat line of five points at y = 0 from x = 0 to 4; this is the only series with
            // Selectable turned off.
            var series1 = new LineSeries { Title = "Task 1", Selectable = false};
            series1.Points.Add(new DataPoint(0, 0));
            series1.Points.Add(new DataPoint(1, 0));
            series1.Points.Add(new DataPoint(2, 0));
            series1.Points.Add(new DataPoint(3, 0));
            series1.Points.Add(new DataPoint(4, 0));
            this.Task1PlotModel.Series.Add(series1);
            this.Task1PlotModel.PlotAreaBorderThickness = new OxyThickness(0);
            // Both axes are hidden and the border thickness is zero, so the plot shows only the
            // line itself.
            this.Task1PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, IsAxisVisible=false });
            this.Task1PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, IsAxisVisible = false });
            this.Task1Counter = this.RecordingService.GetTask1Counter();
        }

        public ReactiveProperty<int> Task2Counter { get; set; }
        public bool Task2Enabled
        {
            get { return this._Task2Enabled; }
            set
            {
                // Same rule as Task1Enabled for task 2: the field changes only when the service
                // accepts the toggle.
                if (this.RecordingService.ToggleTask(2))
                {
                    this._Task2Enabled = value;
                    RaisePropertyChanged();
                }
                else
                {
                    MessageBox.Show("You cannot drop the last task in the queue.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void InitializeTask2Plot()
        {
            // Rising line y = x through five points from (0, 0) to (4, 4).
            var series1 = new LineSeries { Title = "Task 2"};
            series1.Points.Add(new DataPoint(0, 0));
            series1.Points.Add(new DataPoint(1, 1));
            series1.Points.Add(new DataPoint(2, 2));
            series1.Points.Add(new DataPoint(3, 3));
            series1.Points.Add(new DataPoint(4, 4));
            this.Task2PlotModel.Series.Add(series1);
            this.Task2PlotModel.PlotAreaBorderThickness = new OxyThickness(0);
            this.Task2PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, IsAxisVisible = false });
            this.Task2PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, IsAxisVisible = false });
            this.Task2Counter = this.RecordingService.GetTask2Counter();
        }

        public ReactiveProperty<int> Task3Counter { get; set; }
        /// <summary>
        /// Held only for binding; its value lives in the object the service returns.
        /// </summary>
        public ReactiveProperty<bool> InvertTask3 { get; set; }
        public bool Task3Enabled
        {
            get { return this._Task3Enabled; }
            set
            {
                // Task 3 follows the same accept-or-alert rule as the other task switches.
                if (this.RecordingService.ToggleTask(3))
                {
                    this._Task3Enabled = value;
                    RaisePropertyChanged();
                }
                else
                {
                    MessageBox.Show("You cannot drop the last task in the queue.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void InitializeTask3Plot()
        {
            // FunctionSeries samples -x² from -5 to 5 in steps of 0.1, about 101 points, peaking
            // at 0 for x = 0 and falling to -25 at both ends.
            var series1 = new FunctionSeries(x => -Math.Pow(x,2), -5, 5, .1, "Task 3");
            this.Task3PlotModel.Series.Add(series1);
            this.Task3PlotModel.PlotAreaBorderThickness = new OxyThickness(0);
            this.Task3PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, IsAxisVisible = false });
            this.Task3PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, IsAxisVisible = false });
            this.Task3Counter = this.RecordingService.GetTask3Counter();
            this.InvertTask3 = this.RecordingService.GetInvertTask3();
        }

        public ReactiveProperty<int> Task4Counter { get; set; }
        public bool Task4Enabled
        {
            get { return this._Task4Enabled; }
            set
            {
                // Task 4 follows the same accept-or-alert rule as the other task switches.
                if (this.RecordingService.ToggleTask(4))
                {
                    this._Task4Enabled = value;
                    RaisePropertyChanged();
                }
                else
                {
                    MessageBox.Show("You cannot drop the last task in the queue.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void InitializeTask4Plot()
        {
            // Falling line, the mirror of task 2, from (0, 4) down to (4, 0).
            var series1 = new LineSeries { Title = "Task 4" };
            series1.Points.Add(new DataPoint(0, 4));
            series1.Points.Add(new DataPoint(1, 3));
            series1.Points.Add(new DataPoint(2, 2));
            series1.Points.Add(new DataPoint(3, 1));
            series1.Points.Add(new DataPoint(4, 0));
            this.Task4PlotModel.Series.Add(series1);
            this.Task4PlotModel.PlotAreaBorderThickness = new OxyThickness(0);
            this.Task4PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, IsAxisVisible = false });
            this.Task4PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, IsAxisVisible = false });
            this.Task4Counter = this.RecordingService.GetTask4Counter();
        }

        public ReactiveProperty<int> Task5Counter { get; set; }
        public ReactiveProperty<bool> InvertTask5 { get; set; }
        public bool Task5Enabled
        {
            get { return this._Task5Enabled; }
            set
            {
                // Task 5 follows the same accept-or-alert rule as the other task switches.
                if (this.RecordingService.ToggleTask(5))
                {
                    this._Task5Enabled = value;
                    RaisePropertyChanged();
                }
                else
                {
                    MessageBox.Show("You cannot drop the last task in the queue.", "Alert", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
        }
        private void InitializeTask5Plot()
        {
            // Six points forming a flat-topped pulse: 0 at x = 0 and 1, 1 at x = 2 and 3, back to
            // 0 at x = 4 and 5.
            var series1 = new LineSeries { Title = "Task 5" };
            series1.Points.Add(new DataPoint(0, 0));
            series1.Points.Add(new DataPoint(1, 0));
            series1.Points.Add(new DataPoint(2, 1));
            series1.Points.Add(new DataPoint(3, 1));
            series1.Points.Add(new DataPoint(4, 0));
            series1.Points.Add(new DataPoint(5, 0));
            this.Task5PlotModel.Series.Add(series1);
            this.Task5PlotModel.PlotAreaBorderThickness = new OxyThickness(0);
            this.Task5PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, IsAxisVisible = false });
            this.Task5PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, IsAxisVisible = false });
            this.Task5Counter = this.RecordingService.GetTask5Counter();
            this.InvertTask5 = this.RecordingService.GetInvertTask5();
        }



        /// <summary>
        /// First used by InitializeTTLModule, which runs before the other steps in
        /// OnImportsSatisfied.
        /// </summary>
        [Import]
        private ITTLService TTLService;

        private ObservableCollection<String> _ports;     // Collection container for ComboBox's ItemSoruces.
        private String _selectedPort;     // The property about a value selected by ComboBox binds.

        /// <summary>
        /// Filled once from the TTL service's port names and bound to the port ComboBox.
        /// </summary>
        public ObservableCollection<String> Ports
        {
            get { return this._ports; }
            set { this.SetProperty(ref _ports, value); }
        }
        public String SelectedPort
        {
            get { return this._selectedPort; }
            set { this.SetProperty(ref _selectedPort, value); }
        }

        public DelegateCommand DoConnectTTLSocket { get; private set; }
        public DelegateCommand DoSendTTL127 { get; private set; }

        private void InitializeTTLModule()
        {
            // The port list is read only here; since the view model is shared and set up once,
            // ports that appear later are not listed.
            this.Ports = new ObservableCollection<String>(this.TTLService.GetPortNames());

            // Opens the port last chosen in the ComboBox, passing the field as is, which is null
            // if no port has been picked yet.
            this.DoConnectTTLSocket = new DelegateCommand(() =>
            {
                this.TTLService.Open(_selectedPort);
            });

            // Sends the fixed value 127 through the TTL service each time the command runs.
            this.DoSendTTL127 = new DelegateCommand(() =>
            {
                this.TTLService.Send(127);
            });
        }
    }
}
