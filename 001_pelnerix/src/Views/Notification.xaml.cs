/*
 * Shows a taskbar balloon bound to a NotificationViewModel and exposes a command that closes the
 * balloon hosting this control.
 */
using pelnerix.ViewModels;
using GalaSoft.MvvmLight.Command;
using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Controls;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for Notification.xaml
    /// </summary>
    public partial class Notification : UserControl
    {
        public Notification(NotificationViewModel model)
        {
            this.InitializeComponent();
            this.DataContext = model;
        }

        public RelayCommand CloseDialog
        {
            get
            {
                // Each read builds a new command, which finds the TaskbarIcon that owns this
                // control and asks it to close its balloon.
                return new RelayCommand(() =>
                {
                    TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
                    taskbarIcon.CloseBalloon();
                });
            }
        }
    }
}
