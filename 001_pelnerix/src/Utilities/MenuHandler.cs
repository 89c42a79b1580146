/*
 * Keeps CEF browsers that use this handler from showing a right-click menu. The menu model is
 * emptied before display, and the remaining callbacks do nothing or return false.
 */
using CefSharp;
using Hardcodet.Wpf.TaskbarNotification;
using log4net;
using System.Windows;

namespace pelnerix.Utilities
{
    internal class MenuHandler: IContextMenuHandler
    {
        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning false leaves display to CEF, which by then has only the emptied model.
            return false;
        }

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Clearing the model disables the context menu.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            // With an empty model, no command is ever selected here.
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }
    }
}
