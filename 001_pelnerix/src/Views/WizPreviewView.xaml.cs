/*
 * Code-behind for the wizard preview step, exposing a return command that disposes the signature
 * preview and tells the view model to go to another step.
 */
using pelnerix.Controls;
using pelnerix.Utilities;
using pelnerix.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for WizPreviewView.xaml
    /// </summary>
    public partial class WizPreviewView : UserControl
    {
        public WizPreviewView()
        {
            InitializeComponent();
        }

        public SafeRelayCommand ReturnAction
        {
            get
            {
                return new SafeRelayCommand(() =>
                {
                    try
                    {
                        // Any exception from disposing is caught here, so the GoTo call below
                        // still runs.
                        this.SignaturePreview.Dispose();
                    }
                    catch
                    {
                    }

                    (this.DataContext as WizPreviewViewModel).GoTo(2, true);
                });
            }
        }
    }
}
