// Compile stand-in for CefSharp (the Chromium browser control, not served here): only the types
// and members ValreNia calls. It renders nothing; WPF itself does not run on this machine.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow, SaveToDisk, OffTheRecord, IgnoreAction }
    public enum CefMenuCommand { NotFound = -1 }
    public enum CefEventFlags { None = 0 }

    public interface IWebBrowser { }
    public interface IBrowser { }
    public interface IFrame { }
    public interface IContextMenuParams { }
    public interface IMenuModel { bool Clear(); }
    public interface IRunContextMenuCallback { }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }
    public interface IBrowserSettings { }
    public interface ILifeSpanHandler { }
    public interface IBrowserProcessHandler { }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public abstract class CefSettingsBase
    {
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
        public string RootCachePath { get; set; }
        public string CachePath { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string BrowserSubprocessPath { get; set; }
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// This stub ignores the settings and the handler and always reports success, while the
        /// real Cef.Initialize starts the Chromium runtime and can return false.
        /// </summary>
        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Here the HTML is only stored in the stub control's Html and the url is ignored, while in
        /// CefSharp the HTML is loaded into the browser as a page.
        /// </summary>
        public static void LoadHtml(this IWebBrowser browser, string html, string url)
        {
            if (browser is Wpf.ChromiumWebBrowser wpf)
            {
                wpf.Html = html;
            }
        }

        public static void LoadHtml(this IWebBrowser browser, string html)
        {
            LoadHtml(browser, html, "http://rendering/");
        }
    }
}

namespace CefSharp.Handler
{
    public class LifeSpanHandler : ILifeSpanHandler
    {
        protected virtual bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings,
            ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;
            return false;
        }
    }

    public class BrowserProcessHandler : IBrowserProcessHandler
    {
        protected virtual bool OnAlreadyRunningAppRelaunch(IReadOnlyDictionary<string, string> commandLine, string currentDirectory)
        {
            return false;
        }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase { }

    /// <summary>Stand-in browser control: keeps the last HTML it was given.</summary>
    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public static readonly DependencyProperty IsBrowserInitializedProperty =
            DependencyProperty.Register("IsBrowserInitialized", typeof(bool), typeof(ChromiumWebBrowser),
                new PropertyMetadata(false, (d, e) => ((ChromiumWebBrowser)d).IsBrowserInitializedChanged?.Invoke(d, e)));

        public ChromiumWebBrowser()
        {
            // In this stub the flag turns true as soon as the control is loaded, while in CefSharp
            // it turns true only once the underlying browser has been created.
            Loaded += (s, e) => SetValue(IsBrowserInitializedProperty, true);
        }

        public bool IsBrowserInitialized => (bool)GetValue(IsBrowserInitializedProperty);
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public string Html { get; set; }

        public void Dispose() { }
    }
}
