/*
 * Code-behind for the add-signature wizard step; it only loads its markup, leaving behaviour to
 * bindings.
 */
using pelnerix.Controls;
using pelnerix.Utilities;
using pelnerix.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for WizAddSignatureView.xaml
    /// </summary>
    public partial class WizAddSignatureView : UserControl
    {
        public WizAddSignatureView()
        {
            InitializeComponent();
        }
    }
}
