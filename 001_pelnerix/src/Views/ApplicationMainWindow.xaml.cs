/*
 * Main window of a tray application. Closing it hides it to the system tray unless Quit was used,
 * and it shows tray balloons for available updates and for signature notifications. A thread-pool
 * timer started in the constructor polls the Updater. A version it finds is kept in _NewVersion
 * and passed to the UI thread, which flags the view model and then either starts an automatic
 * install or shows a balloon.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Controls.Primitives;

using pelnerix.Controls;
using pelnerix.Helper;
using pelnerix.Utilities;
using pelnerix.ViewModels;

using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;

using log4net;

using Microsoft.Win32;

using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace pelnerix.Views
{
    public partial class ApplicationMainWindow
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set only by Quit_Click before it calls Close, so OnClosing can tell a real quit from the
        /// window's close button.
        /// </summary>
        private bool closeApp = false;
        /// <summary>
        /// Written by the timer-driven check and read by TriggerUpdateInfo, which passes it to the
        /// view model as the install file name.
        /// </summary>
        private string _NewVersion;
        private const string AUTO_UPDATES = "AutoUpdate";
        private const string MINIMIZE_VALUE_NAME = "MinimizeWarningDisable";
        private const string LATEST_VERSION_FILE = "latest_version.txt";

        Updater _updater;
        private Timer _updaterTimer;

        public ApplicationMainWindow()
        {
            InitializeComponent();
            // Makes all framework elements format and bind using the current culture's language
            // tag.
            System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(System.Windows.FrameworkElement),
                    new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            DispatcherHelper.Initialize();
            CheckForUpdates();
            Messenger.Default.Register<SignatureNotificationMessage>(this, ShowNotification);
        }

        private void CheckForUpdates()
        {
            _updater = new Updater(Assembly.GetExecutingAssembly().GetName().Version, LATEST_VERSION_FILE);
            // A missing setting means a check every 60 minutes. A value that fails to parse leaves
            // the interval at 0, and a System.Threading.Timer with a zero period fires only once,
            // so only the first check at 2 minutes runs.
            int.TryParse(ConfigurationManager.AppSettings["checkForUpdatesMinutesInterval"] ?? "60", out var checkForUpdatesInterval);
            TimeSpan delay = TimeSpan.FromMinutes(2);
            TimeSpan period = TimeSpan.FromMinutes(checkForUpdatesInterval);

            // The callback runs on a thread-pool thread, which is why the methods it reaches check
            // dispatcher access. Keeping the timer in a field keeps it referenced so it keeps
            // firing.
            _updaterTimer = new Timer(
                (e) =>
                {
                    ViewVersionOrUpdateLink();
                },
                null,
                delay,
                period);            
        }

        /// <summary>
        /// Handle a click on the tray launch icon
        /// </summary>
        private void Open_Click(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Closes the window and so the application
        /// </summary>
        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            // Must be set before Close so that OnClosing lets this close through instead of hiding
            // the window.
            closeApp = true;
            (this.DataContext as ApplicationMainViewModel)?.Dispose();
            Close();
        }

        /// <summary>
        /// Handle the window closing event
        /// </summary>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Any close not started by Quit_Click, such as the title-bar button, is cancelled and
            // the window goes to the tray after the alert.
            if (!closeApp)
            {
                ShowAlert();
                ShowInTaskbar = false;
                Hide();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Check for updates and display link
        /// </summary>
        private async void ViewVersionOrUpdateLink()
        {
            try
            {
                // This is an async void method, so its exceptions are caught and logged here. A
                // null or empty result means no update.
                _NewVersion = await _updater.CheckForUpdates();
                if (!string.IsNullOrEmpty(_NewVersion))
                {
                    TriggerUpdateInfo();
                }
            }
            catch (Exception e)
            {
                log.Error("ViewVersionOrUpdateLink: " + e);
            }
        }

        /// <summary>
        /// Show update notification balloon
        /// </summary>
        private void TriggerUpdateInfo()
        {
            // Reached from the timer thread, so it re-enters itself synchronously on the UI thread
            // before touching the view model or the window.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => { TriggerUpdateInfo(); });
                return;
            }
            var model = this.DataContext as ApplicationMainViewModel;
            if (model != null)
            {
                model.IsUpdateAvailable = true;
                model.InstallFileName = _NewVersion;
                // AutoUpdate is read from HKLM as a DWORD. A missing key or a value of 0 means the
                // balloon is shown instead of installing.
                using (var key = Registry.LocalMachine.OpenSubKey(Config.REGISTRY_KEY_LOCATION, false))
                {
                    if (key != null && (int)key.GetValue(AUTO_UPDATES, 0) != 0)
                    {
                        // With auto-update on and the window visible, nothing more happens: no
                        // install and no balloon until a later check finds the window hidden.
                        if (Application.Current.MainWindow.IsVisible)
                            return;

                        // If RunUpdate returns false, control falls through to the balloon, so the
                        // user still learns of the update.
                        if (TriggerInstallation(model))
                            return;
                    }
                }

                var popup = new UpdateNotification(new UpdateNotificationViewModel(model));
                TaskbarIcon.ShowCustomBalloon(popup, PopupAnimation.Slide, 15000);
            }
        }

        private bool TriggerInstallation(ApplicationMainViewModel model)
        {
            return model.RunUpdate();
        }


        private void ShowNotification(SignatureNotificationMessage msg)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(() => { ShowNotification(msg); });
                return;
            }
            // Without the main view model as the data context, the message is dropped.
            if (this.DataContext is ApplicationMainViewModel)
            {

                var popup = new Notification(new NotificationViewModel(msg.Message));
                TaskbarIcon.ShowCustomBalloon(popup, PopupAnimation.Slide, 15000);
            }
        }

        /// <summary>
        /// Show the alert "do not close me" message
        /// </summary>
        private void ShowAlert()
        {
            // The opt-out is stored per user in HKCU, unlike AutoUpdate, and only the exact string
            // "1" suppresses the alert.
            using (var key = Registry.CurrentUser.OpenSubKey(Config.REGISTRY_KEY_LOCATION, false))
            {                
                if (key != null && RegistryHelper.GetRegValueAsString(key, MINIMIZE_VALUE_NAME) == "1")
                {
                    return;
                }
            }
            var model = new ConfirmDialogViewModel()
            {
                Message = "Please note application is still running and minimized to system tray",
                CheckBoxText = "Do not show this message again",
                ShowCheckbox = true,
                ShowCancel = false,
            };
            var confirmDialog = new ConfirmDialog(model)
            {
                Owner = Application.Current.MainWindow
            };

            confirmDialog.ShowDialog();
            // Writes "1" as a string to match the check above, so the alert is skipped on later
            // closes.
            if (model.CheckBoxValue)
            {
                using (var key = Registry.CurrentUser.CreateSubKey(Config.REGISTRY_KEY_LOCATION))
                {
                    RegistryHelper.SetRegValueFromString(key, MINIMIZE_VALUE_NAME, "1", RegistryValueKind.String);
                }
            }
        }
    }
}
