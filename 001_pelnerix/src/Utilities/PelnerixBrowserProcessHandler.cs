using CefSharp;
using CefSharp.Handler;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace pelnerix.Utilities
{
    // Receives the command line of a second launch that CEF forwards to the running
    // instance and passes it on to the application.
    internal class PelnerixBrowserProcessHandler : BrowserProcessHandler
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override bool OnAlreadyRunningAppRelaunch(IReadOnlyDictionary<string, string> commandLine, string currentDirectory)
        {
            log.Info("CEF forwarded a relaunch to the running instance");

            var args = new List<string>();
            // Only the minimized flag is forwarded; all other switches of the second launch are
            // dropped.
            if (commandLine != null && commandLine.ContainsKey("minimized"))
            {
                args.Add("/minimized");
            }

            // Posted without waiting so CEF's callback returns at once; nothing happens if the
            // application is already gone.
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                (Application.Current as ValreNia.App)?.SignalExternalCommandLineArgs(args);
            }));

            // True tells CEF the relaunch was handled, so no second window is created.
            return true;
        }
    }
}
