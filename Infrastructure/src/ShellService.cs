/*
 * Implements IShellService over the windows given at construction, looking each one up by its
 * position in that array.
 */
using System.Linq;
using System.Windows;

namespace Infrastructure
{
    public class ShellService : IShellService
    {
        public ShellService(params Window[] shells)
        {
            this.shells = shells;
        }
        /// <summary>
        /// ElementAtOrDefault returns null instead of throwing when too few windows were passed;
        /// for example, Shell1 is null with only one window.
        /// </summary>
        public Window Shell0 => shells.ElementAtOrDefault(0);
        public Window Shell1 => shells.ElementAtOrDefault(1);
        private Window[] shells;

        public Window Shell(int shellNo)
        {
            // A negative or too-large shellNo likewise yields null rather than an exception.
            return shells.ElementAtOrDefault(shellNo);
        }
    }
}
