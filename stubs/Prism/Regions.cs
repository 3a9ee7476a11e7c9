// Stand-in for Prism's regions, navigation and module contracts (Prism, Prism.Regions,
// Prism.Modularity, Prism.Mef.Modularity), which are not served: only what NorreRel calls.
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Prism
{
    public interface IActiveAware
    {
        bool IsActive { get; set; }
        event EventHandler IsActiveChanged;
    }
}

namespace Prism.Modularity
{
    public interface IModule
    {
        void Initialize();
    }
}

namespace Prism.Mef.Modularity
{
    /// <summary>
    /// Exports the class as an IModule, so the bootstrapper initialises it.
    /// </summary>
    public class ModuleExportAttribute : ExportAttribute
    {
        /// <summary>
        /// The module type argument is ignored here, unlike Prism, which records it in the export's
        /// metadata to name the module.
        /// </summary>
        public ModuleExportAttribute(Type moduleType) : base(typeof(Prism.Modularity.IModule)) { }
    }
}

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, Uri source);
    }

    public interface IRegionMemberLifetime
    {
        bool KeepAlive { get; }
    }

    public class NavigationContext { }

    public interface INavigationAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
        void OnNavigatedFrom(NavigationContext navigationContext);
        void OnNavigatedTo(NavigationContext navigationContext);
    }

    /// <summary>
    /// A region is a ContentControl with RegionName set, in a window given this region manager;
    /// navigating puts the view exported under the Uri's name into it.
    /// </summary>
    public class RegionManager : IRegionManager
    {
        public static readonly DependencyProperty RegionNameProperty =
            DependencyProperty.RegisterAttached("RegionName", typeof(string), typeof(RegionManager));

        public static readonly DependencyProperty RegionManagerProperty =
            DependencyProperty.RegisterAttached("RegionManager", typeof(IRegionManager), typeof(RegionManager));

        private readonly ExportProvider container;

        public RegionManager(ExportProvider container)
        {
            this.container = container;
        }

        public static string GetRegionName(DependencyObject obj) { return (string)obj.GetValue(RegionNameProperty); }

        public static void SetRegionName(DependencyObject obj, string value) { obj.SetValue(RegionNameProperty, value); }

        public static IRegionManager GetRegionManager(DependencyObject obj) { return (IRegionManager)obj.GetValue(RegionManagerProperty); }

        public static void SetRegionManager(DependencyObject obj, IRegionManager value) { obj.SetValue(RegionManagerProperty, value); }

        /// <summary>
        /// Unlike Prism, navigation here happens at once. It makes no INavigationAware or
        /// IRegionMemberLifetime calls and uses no region adapters. Every ContentControl with this
        /// region name, in any window bound to this manager, gets the same exported view. A name
        /// with no export makes GetExportedValue throw.
        /// </summary>
        public void RequestNavigate(string regionName, Uri source)
        {
            var view = container.GetExportedValue<object>(source.OriginalString.TrimStart('/'));
            var regions = Application.Current.Windows.Cast<Window>()
                .Where(w => GetRegionManager(w) == this)
                .SelectMany(Descendants)
                .OfType<ContentControl>()
                .Where(c => GetRegionName(c) == regionName)
                .ToList();
            foreach (var region in regions)
                region.Content = view;
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
        {
            return LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>()
                .SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }
    }
}
