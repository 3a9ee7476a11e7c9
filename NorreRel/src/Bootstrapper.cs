/*
 * Configures a Prism MEF bootstrapper. It builds the part catalog from this assembly and every
 * subdirectory under the working directory, and it maps each view to a view model by appending
 * "Model" to the view's type name. After composition it wraps both shells in a ShellService,
 * exports that service as IShellService, makes Shell0 the main window and opens each shell on its
 * own screen.
 */
using Prism.Mef;
using Prism.Modularity;
using Prism.Regions;

using System;
using System.Windows;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using MahApps.Metro.Controls;
using Prism.Mvvm;
using Infrastructure;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.ComponentModel.Composition.Primitives;
using System.Windows.Forms;

namespace NorreRel
{
    [Export]
    internal class Bootstrapper : MefBootstrapper
    {
        protected override void ConfigureAggregateCatalog()
        {
            base.ConfigureAggregateCatalog();

            AggregateCatalog.Catalogs.Add(
                        new AssemblyCatalog(typeof(Bootstrapper).Assembly));

            // GetDirectories is declared as null first so that the lambda can call itself. It
            // returns every directory below the given path at any depth, but not the path itself.
            Func<string, IEnumerable<string>> GetDirectories = null;
            GetDirectories = path =>
            {
                var directories = Directory.GetDirectories(path);

                return directories.Concat(directories.SelectMany(v => GetDirectories(v)));
            };

            Action<string> TryAddDirectoryCatalog = path =>
            {
                if (Directory.Exists(path))
                {
                    // A folder that fails to load as a catalog is skipped with a debug message, so
                    // the remaining folders still load.
                    try
                    {
                        AggregateCatalog.Catalogs.Add(new DirectoryCatalog(path));
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }
                }
            };

            foreach (var path in GetDirectories("."))
                TryAddDirectoryCatalog(path);
        }

        protected override void ConfigureViewModelLocator()
        {
            base.ConfigureViewModelLocator();

            // For example, view type A.Views.MainView resolves to A.Views.MainViewModel in the
            // same assembly. The true argument makes a missing view model throw instead of
            // returning null.
            ViewModelLocationProvider.SetDefaultViewTypeToViewModelTypeResolver(t => t.GetTypeInfo().Assembly.GetType(t.FullName + "Model", true));
        }

        protected override DependencyObject CreateShell()
        {
            return Container.GetExportedValue<Shell0>();
        }

        protected override void InitializeShell()
        {
            base.InitializeShell();

            // Both shells are Shared parts, so this returns the same Shell0 instance that
            // CreateShell gave Prism.
            var shell0 = Container.GetExportedValue<Shell0>();
            var shell1 = Container.GetExportedValue<Shell1>();

            ShellService shellService = new ShellService(new Window[] { shell0, shell1 });
            AttributedModelServices.ComposeExportedValue<IShellService>(Container,shellService);
            System.Windows.Application.Current.MainWindow = shell0;

            ShowAtScreen(shell1, 1);
            ShowAtScreen(shell0, 0);
            
        }

        /// <summary>
        /// Screens are sorted by the left edge of their working area, so index 0 is the leftmost
        /// screen. A shellNo past the last screen falls back to the leftmost one, so with a single
        /// monitor both shells open there.
        /// </summary>
        private void ShowAtScreen(Window w, int shellNo)
        {
            var screens = Screen.AllScreens.OrderBy(v => v.WorkingArea.Left).ToList();

            var s = screens.ElementAtOrDefault(shellNo);

            if (s == null)
                s = screens[0];

            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // Each window is placed at the top-left of its screen's working area.
            w.Top = s.WorkingArea.Top;
            w.Left = s.WorkingArea.Left;

            w.Show();
        }
    }
}
