/*
 * Gives access to the application's windows, two of them by name and any of them by index.
 */
using System.Windows;

namespace Infrastructure
{
    public interface IShellService
    {
        Window Shell0 { get; }
        Window Shell1 { get; }
        Window Shell(int shellNo);
    }
}
