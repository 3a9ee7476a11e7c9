/*
 * Starts the application by running the bootstrapper after base WPF startup completes.
 */
using System.Windows;

namespace NorreRel
{
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var bootstrapper = new Bootstrapper();
            bootstrapper.Run();
        }
    }
}
