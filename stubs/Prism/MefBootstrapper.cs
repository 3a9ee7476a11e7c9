// Stand-in for Prism's MefBootstrapper (Prism.Mef), which is not served: composes the MEF
// container, shows the shell and initialises the modules.
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Windows.Markup;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]

namespace Prism.Mef
{
    public abstract class MefBootstrapper
    {
        protected AggregateCatalog AggregateCatalog { get; set; }

        protected CompositionContainer Container { get; set; }

        public void Run()
        {
            AggregateCatalog = new AggregateCatalog();
            ConfigureAggregateCatalog();
            Container = new CompositionContainer(AggregateCatalog);
            var regionManager = new RegionManager(Container);
            Container.ComposeExportedValue<IRegionManager>(regionManager);
            ConfigureViewModelLocator();
            var shell = CreateShell();
            if (shell != null)
            {
                RegionManager.SetRegionManager(shell, regionManager);
                InitializeShell();
            }
            foreach (var module in Container.GetExportedValues<IModule>())
                module.Initialize();
        }

        /// <summary>
        /// Where a subclass adds its catalogs; the base adds none.
        /// </summary>
        protected virtual void ConfigureAggregateCatalog() { }

        /// <summary>
        /// View models come from the container, by type.
        /// </summary>
        protected virtual void ConfigureViewModelLocator()
        {
            ViewModelLocationProvider.SetDefaultViewModelFactory(type => Container.GetExports(type, null, null).Single().Value);
        }

        protected abstract DependencyObject CreateShell();

        /// <summary>
        /// Where a subclass shows the shell; the base has nothing more to do.
        /// </summary>
        protected virtual void InitializeShell() { }
    }
}
