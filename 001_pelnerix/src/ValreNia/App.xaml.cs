/*
 * Starts the WPF application as a single instance. The first process initializes CefSharp and
 * creates the main window, then shows it, or keeps it minimized and off the taskbar when launched
 * with /minimized; any later process exits at once. CefSharp assemblies and the browser subprocess
 * are taken from an x64 or x86 subfolder chosen by the process bitness, through an assembly
 * resolver hooked in the constructor. SignalExternalCommandLineArgs brings the existing window
 * back to the front unless the arguments ask for /minimized, and OnExit releases the
 * single-instance state.
 */
using CefSharp;
using pelnerix;
using pelnerix.Utilities;
using pelnerix.Views;
using log4net;
using Microsoft.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ValreNia
{
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application, ISingleInstanceApp
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly string _unique = Brand.AppMutex;

        private ApplicationMainWindow _mainWindow;

        public App()
        {
            // Hooked before any CefSharp type is needed, so that their assemblies can be found in
            // the architecture subfolder rather than in the application base.
            AppDomain.CurrentDomain.AssemblyResolve += Resolver;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (SingleInstance<App>.InitializeAsFirstInstance(_unique))
            {
                if (!InitializeCefSharp())
                {
                    // A failed engine start ends the process with code 0 before any window exists.
                    Environment.Exit(0);
                }
                _mainWindow = new ApplicationMainWindow();
                if (Environment.GetCommandLineArgs().FirstOrDefault(a => a.Equals("/minimized", StringComparison.InvariantCultureIgnoreCase)) != null)
                {
                    _mainWindow.WindowState = WindowState.Minimized;
                    _mainWindow.ShowInTaskbar = false;
                    // Returning here skips Show, so the window exists but stays hidden until
                    // SignalExternalCommandLineArgs shows it.
                    return;
                }
                _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Show();
                return;
            }
            Environment.Exit(0);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SingleInstance<App>.Cleanup();
            base.OnExit(e);
        }

        /// <summary>
        /// NoInlining keeps this method's CefSharp references out of the caller, so those types are
        /// loaded only when this method is compiled on its first call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool InitializeCefSharp()
        {
            var osVersion = "";
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                {
                    var results = searcher.Get();
                    if (results != null)
                    {
                        foreach (ManagementObject os in results)
                        {
                            // If the query returns several objects, the caption, version and
                            // architecture of the last one are kept.
                            osVersion = string.Format("{0} - {1} - {2} ", os["Caption"], os["Version"], os["OSArchitecture"]);
                        }
                    }
                    osVersion = osVersion.Replace("NT 5.1.2600", "XP");
                    osVersion = osVersion.Replace("NT 5.2.3790", "Server 2003");
                }
            }
            catch (Exception)
            {
                // Query failures only affect the logged text, and startup continues.
                osVersion = "Unknown version";
            }

            log.Info("======================================================================================================================================================");
            log.Info("* Application starting *");
            log.Info(string.Format("* Application version: {0} * ", Assembly.GetExecutingAssembly().GetName().Version));
            log.Info(string.Format("* OSVersion (.net): {0} * ", Environment.OSVersion));
            log.Info("* OSVersion (system): " + osVersion + " * ");
            log.Info("* 64Bit OS: " + (Environment.Is64BitOperatingSystem ? "yes" : "no") + " * ");
            log.Info("======================================================================================================================================================");

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            var settings = new CefSharp.Wpf.CefSettings();
            settings.CefCommandLineArgs["disable-gpu-shader-disk-cache"] = "1";
            settings.RootCachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Brand.DataFolderName, "cef");
            settings.CachePath = "";
            settings.LogSeverity = LogSeverity.Disable;
            // Uses the same x64/x86 subfolder scheme as Resolver, picked by the current process
            // bitness.
            settings.BrowserSubprocessPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, Environment.Is64BitProcess ? "x64" : "x86", "CefSharp.BrowserSubprocess.exe");

            // The second argument turns off CefSharp's dependency check. On failure the cache path
            // is logged, and returning false makes startup exit.
            if (!Cef.Initialize(settings, false, new PelnerixBrowserProcessHandler()))
            {
                log.Error("Cef.Initialize failed (RootCachePath: " + settings.RootCachePath + "), exiting");
                return false;
            }

            // Cleanup errors are logged, but initialization still reports success.
            try
            {
                var cleanupTask = new LogFileCleanupTask();
                cleanupTask.CleanUp();
            }
            catch (Exception ex)
            {
                log.Error("Log file cleanup failed", ex);
            }
            return true;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            var ex = (Exception)args.ExceptionObject;
            log.Error("Unhandled exception", ex);
        }

        private static Assembly Resolver(object sender, ResolveEventArgs args)
        {
            // Example: a request for "CefSharp.Core, Version=..., Culture=neutral" becomes
            // "CefSharp.Core.dll".
            var assemblyName = args.Name.Split(new[] { ',' }, 2)[0] + ".dll";
            if (args.Name.StartsWith("CefSharp"))
            {
                var archSpecificPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, Environment.Is64BitProcess ? "x64" : "x86", assemblyName);
                if (!File.Exists(archSpecificPath))
                {
                    // Returning null lets the load fail normally. Names that do not start with
                    // CefSharp are never handled here.
                    return null;
                }
                return Assembly.LoadFile(archSpecificPath);
            }
            return null;
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // A /minimized request leaves the running window as it is. True is returned on every
            // path, including when restoring the window throws.
            if (args != null && args.Any(a => a.Equals("/minimized", StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
            try
            {
                _mainWindow.Show();
                _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.ShowInTaskbar = true;
                _mainWindow.Activate();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
            return true;
        }
    }
}
