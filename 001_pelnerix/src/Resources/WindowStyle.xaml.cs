using System.Windows;

namespace pelnerix.Resources
{
    public partial class WindowStyle : ResourceDictionary
    {
        public WindowStyle() : base()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Event Handler for Closing Button (Click)
        /// </summary>
        private void CloseClick(object sender, RoutedEventArgs e)
        {
            // Handlers assume the button sits directly in the window's control template, so
            // TemplatedParent is the Window; otherwise the cast throws.
            Window win = (Window)((FrameworkElement)sender).TemplatedParent;
            win.Close();
        }

        /// <summary>
        /// Event Handler for Maximizing Button (Click)
        /// </summary>
        private void MaximizeRestoreClick(object sender, RoutedEventArgs e)
        {
            Window win = (Window)((FrameworkElement)sender).TemplatedParent;
            // Maximize window
            if (win.WindowState == WindowState.Normal)
            {
                win.WindowState = WindowState.Maximized;
            }
            // Restore window
            else
            {
                win.WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// Event Handler for Minimizing Button (Click)
        /// </summary>
        private void MinimizeClick(object sender, RoutedEventArgs e)
        {
            Window win = (Window)((FrameworkElement)sender).TemplatedParent;
            win.WindowState = WindowState.Minimized;
        }
    }
}
