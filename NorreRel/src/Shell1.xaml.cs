/*
 * Defines the secondary shell window as one shared MEF part. Once MEF injects the region manager,
 * the window attaches it to itself so Prism can find the regions in its XAML.
 */
using Prism.Mef;
using Prism.Modularity;
using Prism.Regions;

using System.Windows;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using MahApps.Metro.Controls;
using Prism.Mvvm;
using Infrastructure;

namespace NorreRel
{
    /// <summary>
    /// Interaction logic for Shell1.xaml
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class Shell1 : IPartImportsSatisfiedNotification
    {
        [Import]
        IRegionManager regionManager;

        public Shell1()
        {
            InitializeComponent();

            // Close the app when the shell is closed.
            this.Closed += (s, e) => Application.Current.Shutdown();
        }

        /// <summary>
        /// MEF calls this after setting regionManager. In the constructor that field is still null.
        /// </summary>
        public void OnImportsSatisfied()
        {
            RegionManager.SetRegionManager(this, regionManager);
        }
    }
}
