/*
 * Provides one shared view instance, exported under a contract name so navigation can resolve it
 * by name.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace PatientViewModule
{
    [Export("PatientView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class PatientView : UserControl
    {
        public PatientView()
        {
            InitializeComponent();
        }
    }
}
