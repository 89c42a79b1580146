// Compile stand-in for the Hardcodet WPF tray icon (Hardcodet.Wpf.TaskbarNotification, not served
// here): the members ValreNia uses. A custom balloon is shown in a plain popup; there is no real
// notification-area icon. WPF itself does not run on this machine.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            "TrayMouseDoubleClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));
        public static readonly RoutedEvent BalloonShowingEvent = EventManager.RegisterRoutedEvent(
            "BalloonShowing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));
        public static readonly RoutedEvent BalloonClosingEvent = EventManager.RegisterRoutedEvent(
            "BalloonClosing", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));
        public static readonly DependencyProperty ParentTaskbarIconProperty = DependencyProperty.RegisterAttached(
            "ParentTaskbarIcon", typeof(TaskbarIcon), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            "IconSource", typeof(ImageSource), typeof(TaskbarIcon));
        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            "ToolTipText", typeof(string), typeof(TaskbarIcon));

        private Popup _balloon;
        private DispatcherTimer _balloonTimer;

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add { AddHandler(TrayMouseDoubleClickEvent, value); }
            remove { RemoveHandler(TrayMouseDoubleClickEvent, value); }
        }

        public ImageSource IconSource
        {
            get { return (ImageSource)GetValue(IconSourceProperty); }
            set { SetValue(IconSourceProperty, value); }
        }

        public string ToolTipText
        {
            get { return (string)GetValue(ToolTipTextProperty); }
            set { SetValue(ToolTipTextProperty, value); }
        }

        public static TaskbarIcon GetParentTaskbarIcon(DependencyObject d) => (TaskbarIcon)d.GetValue(ParentTaskbarIconProperty);

        public static void SetParentTaskbarIcon(DependencyObject d, TaskbarIcon value) => d.SetValue(ParentTaskbarIconProperty, value);

        public static void AddBalloonClosingHandler(DependencyObject element, RoutedEventHandler handler)
        {
            (element as UIElement)?.AddHandler(BalloonClosingEvent, handler);
        }

        /// <summary>
        /// This stub opens the balloon in a popup at the lower right corner of the work area, while
        /// Hardcodet places it by the notification-area icon.
        /// </summary>
        public void ShowCustomBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            CloseBalloon();
            SetParentTaskbarIcon(balloon, this);
            _balloon = new Popup { Child = balloon, PopupAnimation = animation, AllowsTransparency = true, Placement = PlacementMode.AbsolutePoint, StaysOpen = true };
            _balloon.HorizontalOffset = SystemParameters.WorkArea.Right - 10;
            _balloon.VerticalOffset = SystemParameters.WorkArea.Bottom - 10;
            _balloon.IsOpen = true;
            balloon.RaiseEvent(new RoutedEventArgs(BalloonShowingEvent, balloon));
            if (timeout.HasValue)
            {
                _balloonTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(timeout.Value) };
                _balloonTimer.Tick += (s, e) => CloseBalloon();
                _balloonTimer.Start();
            }
        }

        public void ResetBalloonCloseTimer()
        {
            if (_balloonTimer != null)
            {
                _balloonTimer.Stop();
                _balloonTimer.Start();
            }
        }

        public void CloseBalloon()
        {
            _balloonTimer?.Stop();
            _balloonTimer = null;
            if (_balloon == null)
            {
                return;
            }
            var child = _balloon.Child;
            var args = new RoutedEventArgs(BalloonClosingEvent, child);
            child?.RaiseEvent(args);
            // A handler that marks the event handled closes the popup itself (e.g. after a fade).
            if (!args.Handled)
            {
                _balloon.IsOpen = false;
                _balloon.Child = null;
            }
            _balloon = null;
        }

        /// <summary>
        /// Here Dispose only closes the balloon, while in Hardcodet it also removes the icon from
        /// the notification area.
        /// </summary>
        public void Dispose()
        {
            CloseBalloon();
        }
    }
}
