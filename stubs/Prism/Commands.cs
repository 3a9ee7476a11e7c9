// Stand-in for Prism's DelegateCommand (Prism.Commands), which is not served.
using System;
using System.Windows.Input;

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;

        public DelegateCommand(Action executeMethod)
        {
            this.executeMethod = executeMethod;
        }

        // Always executable, so the event is never raised.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) { return true; }

        public void Execute() { executeMethod(); }

        void ICommand.Execute(object parameter) { Execute(); }
    }
}
