/*
 * Shows an update balloon bound to an UpdateNotificationViewModel. It marks the taskbar's
 * balloon-closing event handled so the balloon stays open, records that closing began, and from
 * then on stops mouse hover from resetting the close timer. A close command asks the parent
 * TaskbarIcon to close the balloon, and a completed fade-out closes the hosting Popup directly.
 */
using pelnerix.ViewModels;
using GalaSoft.MvvmLight.Command;
using Hardcodet.Wpf.TaskbarNotification;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace pelnerix.Views
{
    /// <summary>
    /// Interaction logic for UpdateNotification.xaml
    /// </summary>
    public partial class UpdateNotification : UserControl
    {
        /// <summary>
        /// Set by the first closing request and never reset, so hovering no longer extends the
        /// balloon afterwards.
        /// </summary>
        private bool isClosing = false;

        public UpdateNotification(UpdateNotificationViewModel model)
        {
            this.InitializeComponent();
            TaskbarIcon.AddBalloonClosingHandler(this, this.OnBalloonClosing);
            this.DataContext = model;
        }

        private void OnBalloonClosing(object sender, RoutedEventArgs e)
        {
            // set this to handled and do not close it...
            e.Handled = true;
            this.isClosing = true;
        }

        public RelayCommand CloseDialog
        {
            get
            {
                return new RelayCommand(() =>
                {
                    TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
                    taskbarIcon.CloseBalloon();
                });
            }
        }
        
        private void grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (this.isClosing)
            {
                return;
            }

            TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
            taskbarIcon.ResetBalloonCloseTimer();
        }

        private void OnFadeOutCompleted(object sender, EventArgs e)
        {
            // Expects the direct parent to be a Popup; any other parent makes this cast throw.
            Popup popup = (Popup)this.Parent;
            popup.IsOpen = false;
        }      
    }
}
