/*
 * Hosts a confirmation window over a ConfirmDialogViewModel: the model gets a callback that sets
 * the dialog result, and the window grows when the model asks to show store information.
 */
using System.Windows;
using System.Windows.Controls;
using pelnerix.ViewModels;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for ConfirmDialog.xaml
    /// </summary>
    public partial class ConfirmDialog : Window
    {
        public ConfirmDialog(ConfirmDialogViewModel model)
        {
            this.InitializeComponent();

            this.DataContext = model;
            // The model closes the dialog through this delegate; setting DialogResult ends a
            // ShowDialog call.
            model.Close = this.CloseDialog;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if ((this.DataContext as ConfirmDialogViewModel).ShowStoreInfo)
            {
                this.Width = 620;
                this.Height = 280;
            }
        }

        private void CloseDialog(bool result)
        {
            this.DialogResult = result;
        }
    }
}
