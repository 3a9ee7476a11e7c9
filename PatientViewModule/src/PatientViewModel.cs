/*
 * Exposes a plot model taken from the imported recording service once MEF has filled the imports,
 * as one shared instance.
 */
using Infrastructure;
using OxyPlot;
using System.ComponentModel.Composition;

namespace PatientViewModule
{
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class PatientViewModel : ViewModelBase, IPartImportsSatisfiedNotification
    {
        [Import]
        private IRecordingService RecordingService;

        public PlotModel PatientViewPlotModel { get; set; }

        public PatientViewModel() { }

        public void OnImportsSatisfied()
        {
            // MEF sets the imported field only after construction, so the plot is fetched here
            // rather than in the constructor.
            PatientViewPlotModel = RecordingService.GetPatientViewPlotModel();
        }
    }
}
