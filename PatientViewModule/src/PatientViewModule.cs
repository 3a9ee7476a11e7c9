/*
 * Registers as a Prism module that, when initialized, navigates the shell region to the patient
 * view.
 */
using Prism.Modularity;
using Prism.Mef.Modularity;
using Prism.Regions;
using System;
using System.ComponentModel.Composition;
using Prism.Mef;
using Infrastructure;

namespace PatientViewModule
{
    [ModuleExport(typeof(PatientViewModule))]
    public class PatientViewModule : IModule
    {
        [Import]
        private IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
            // The relative URI's name matches the view's export contract name.
            RegionManager.RequestNavigate(RegionDefines.Shell1, new Uri("/PatientView", UriKind.Relative));
        }
    }
}
