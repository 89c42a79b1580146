/*
 * Cancels every popup a CEF browser asks for. Only a user-triggered absolute http, https or mailto
 * target is passed to Process.Start; every other request is dropped without a log line.
 */
using CefSharp;
using CefSharp.Handler;
using log4net;
using System;
using System.Diagnostics;
using System.Reflection;

namespace pelnerix.Utilities
{
    // Popups from a user action with an http, https or mailto target are handed over to the
    // system's default handler; no popup window is ever created.
    internal class PelnerixLifeSpanHandler : LifeSpanHandler
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
            string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings,
            ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // The out parameter must be assigned; null because no browser is ever created.
            newBrowser = null;

            Uri target;
            if (userGesture && Uri.TryCreate(targetUrl, UriKind.Absolute, out target))
            {
                if (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeMailto)
                {
                    try
                    {
                        // AbsoluteUri passes the parsed, normalized form rather than the raw
                        // targetUrl string.
                        Process.Start(target.AbsoluteUri);
                    }
                    catch (Exception ex)
                    {
                        // A failed launch is only logged; the popup is still cancelled.
                        log.Error("Could not open " + targetUrl, ex);
                    }
                }
            }
            // True cancels the popup in every branch.
            return true;
        }
    }
}
