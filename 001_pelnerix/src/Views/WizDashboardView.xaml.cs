/*
 * Code-behind for the wizard dashboard view; its constructor only loads the markup defined in
 * XAML.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using pelnerix.ViewModels;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for WizDashboardView.xaml
    /// </summary>
    public partial class WizDashboardView : UserControl
    {


        public WizDashboardView()
        {
            this.InitializeComponent();
        }
    }
}
