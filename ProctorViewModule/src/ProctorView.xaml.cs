/*
 * Shared WPF control exported under the "ProctorView" contract, so navigation by that name reuses
 * one instance.
 */
namespace ProctorViewModule
{
    using Prism.Regions;
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;

    [Export("ProctorView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class ProctorView : UserControl
    {
        public ProctorView()
        {
            InitializeComponent();
        }
    }
}
