/*
 * A Chromium browser control that shows an HTML string bound through the Html attached property. A
 * change to Html is loaded at once only when the browser is ready; otherwise
 * OnBrowserInitializedChanged loads the stored value once the browser reports initialized.
 * SetHtmlString remembers the last string loaded and skips repeats.
 */
using System;
using System.Reflection;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using pelnerix.Utilities;
using log4net;

namespace pelnerix.Controls
{
    public class PelnerixCefBrowser : ChromiumWebBrowser
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached("Html", typeof(string), typeof(PelnerixCefBrowser), new FrameworkPropertyMetadata(OnHtmlChanged));

        /// <summary>
        /// Last string handed to LoadHtml; SetHtmlString compares against it to avoid reloading
        /// identical content.
        /// </summary>
        private string _html;

        public PelnerixCefBrowser()
        {
            LifeSpanHandler = new PelnerixLifeSpanHandler();
            IsBrowserInitializedChanged += OnBrowserInitializedChanged;
        }

        [System.Windows.AttachedPropertyBrowsableForType(typeof(PelnerixCefBrowser))]
        public static string GetHtml(PelnerixCefBrowser d)
        {
            return (string)d.GetValue(HtmlProperty);
        }

        public static void SetHtml(PelnerixCefBrowser d, string value)
        {
            d.SetValue(HtmlProperty, value);
        }

        private void SetHtmlString(string html)
        {
            try
            {
                if (!IsBrowserInitialized)
                {
                    return;
                }

                // A null value loads a non-breaking space rather than nothing, so clearing Html
                // replaces the previous page.
                var htmlString = html ?? "&nbsp;";

                if (!string.Equals(htmlString, _html))
                {
                    CefSharp.WebBrowserExtensions.LoadHtml(this, htmlString, "http://rendering/");
                    _html = htmlString;
                }
            }
            catch (Exception e)
            {
                log.Error("Error loading HTML", e);
            }
        }

        private static void OnHtmlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var webBrowser = dependencyObject as PelnerixCefBrowser;

            if (webBrowser != null)
            {
                // IsInitialized is the WPF element flag, separate from IsBrowserInitialized, which
                // SetHtmlString checks in turn.
                if (webBrowser.IsInitialized)
                {
                    webBrowser.SetHtmlString(e.NewValue as string);
                }
            }
        }

        private void OnBrowserInitializedChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every change of the flag, true or false, assigning a new MenuHandler each
            // time.
            MenuHandler = new MenuHandler();
            if ((bool)e.NewValue)
            {
                var html = (string)GetValue(HtmlProperty);


                // An empty stored value is skipped here, so nothing is loaded at startup until
                // Html gets content.
                if (!string.IsNullOrEmpty(html))
                {
                    SetHtmlString(html);
                }
            }
        }
    }
}
