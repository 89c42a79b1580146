/*
 * Runs as a Windows service that waits for a custom control command and then hands the installed
 * program over to a separate updater process. OnStart clears old log files and takes a
 * machine-wide mutex so that only one service instance keeps running, and OnStop releases and
 * disposes that mutex. On command 222, OnCustomCommand first waits until the logged-on user's
 * desktop app has released its per-user mutex. It then copies the updater and three companion
 * files from the registry install location into a subfolder of the machine TEMP folder, starts the
 * updater there, and stops this service through the Service Control Manager. If any of these steps
 * fails, the command ends without stopping the service.
 */
using VelmeRio;
using VelmeRio.Utilities;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using log4net;
namespace VelmeRio
{
    public class PelnerixUpdater : ServiceBase
    {
        /// <summary>
        /// Base name of the desktop app's single-instance mutex; WaitForApplicationClose adds the
        /// Global\ prefix and appends the user name.
        /// </summary>
        private static readonly string _unique = pelnerix.Brand.AppMutex;
        private static readonly string UPDATER_TEMP_FOLDER = pelnerix.Brand.UpdateTempFolder;
        private static readonly string _serviceUnique = pelnerix.Brand.ServiceMutex;
        /// <summary>
        /// Held from OnStart until OnStop; being static, it is shared by every instance in the
        /// process.
        /// </summary>
        private static Mutex singleServiceInstanceMutex;
        private System.ComponentModel.IContainer components;
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public PelnerixUpdater()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Upper bound in seconds for the wait in WaitForApplicationClose.
        /// </summary>
        private static int AppCloseWaitSeconds
        {
            get { return ReadSetting("appCloseWaitSeconds", 120); }
        }

        /// <summary>
        /// Returns the appSettings value only when it parses as an integer and is positive; for
        /// example "30" gives 30, while a missing key, "abc", "0" or "-5" all give the fallback.
        /// </summary>
        private static int ReadSetting(string key, int fallback)
        {
            if (int.TryParse(System.Configuration.ConfigurationManager.AppSettings[key], out int value) && value > 0)
            {
                return value;
            }
            return fallback;
        }
        protected override void OnStart(string[] args)
        {
            try
            {
                // CleanUp throws if log4net is unconfigured; that is logged and the mutex step
                // still runs.
                try
                {
                    LogFileCleanupTask cleanUpTask = new LogFileCleanupTask();
                    cleanUpTask.CleanUp();
                }
                catch (Exception ex)
                {
                    log.Error("Log file clean-up failed", ex);
                }
                bool isNewInstance = false;

                // With initiallyOwned true, a newly created mutex is owned by this thread until
                // OnStop. If another service process already holds the name, isNewInstance is
                // false and this instance stops itself.
                singleServiceInstanceMutex = new Mutex(true, _serviceUnique, out isNewInstance);

                if (isNewInstance)
                {
                    log.Debug("Service starting (first instance)");
                }
                else
                {
                    log.Debug($"Second instance of service should not be executed.");
                    Stop();
                }
            }
            catch
            {
            }
            log.Debug("Service sucessfully started.");
        }

        protected override void OnStop()
        {
            try
            {
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex, for example when OnStop runs on another thread than OnStart, or when
                // this instance never acquired it. Dispose in finally closes the handle in every
                // case, and the field is cleared.
                singleServiceInstanceMutex?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
                log.Debug("Service mutex owned by another thread; closing the handle instead.");
            }
            finally
            {
                singleServiceInstanceMutex?.Dispose();
                singleServiceInstanceMutex = null;
            }
            log.Debug("Service stopped.");
        }

        protected override void OnCustomCommand(int command)
        {
            log.Debug("Command " + command + " called");

            base.OnCustomCommand(command);

            // Only command 222 starts an update; any other value is logged and passed to the base
            // class. The order matters: the app must be closed before files are copied, and the
            // service stops only after the updater process was launched.
            if (command == 222)
            {
                if (!WaitForApplicationClose())
                {
                    // something is wrong, do not start updater.
                    return;
                }
                if (!CopyAndRunTempUpdater())
                {
                    log.Info($"Due to problem service is not stopped.");
                    return;
                }
                log.Info($"Stopping service to perform update.");

                // Stops this service by its brand name through the Service Control Manager, which
                // in turn calls OnStop and releases the service mutex.
                using (System.ServiceProcess.ServiceController updateServiceController =
                    new System.ServiceProcess.ServiceController(pelnerix.Brand.ServiceName))
                    updateServiceController.Stop();
            }
        }

        private bool CopyAndRunTempUpdater()
        {
            try
            {
                log.Info("Retrieving install location");
                // If the key exists but has no InstallLocation value, installerPath becomes null,
                // Path.Combine below throws, and the outer catch returns false.
                String installerPath = String.Empty;
                try
                {
                    // Registry64 reads the 64-bit view even from a 32-bit process. A missing key
                    // makes key null, and the catch returns false.
                    using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = hklm.OpenSubKey(pelnerix.Brand.RegistryKey, false))
                        installerPath = (string)key.GetValue("InstallLocation");
                }
                catch(Exception ex)
                {
                    log.Error("Error retrievieng install location", ex);
                    return false;
                }

                log.Info($"Install location {installerPath}");

                string updaterSourcePath = installerPath;
                // The destination is the brand's subfolder under the machine-scope TEMP variable,
                // not the TEMP folder of the service account.
                string updaterDestPath = Path.Combine(System.Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine), UPDATER_TEMP_FOLDER);
                // A failed copy throws into the outer catch and returns false before any process
                // is started.
                CopyFileToTempFolder(updaterSourcePath, updaterDestPath, "RaldaRo.exe");
                CopyFileToTempFolder(updaterSourcePath, updaterDestPath, "log4net.dll");
                CopyFileToTempFolder(updaterSourcePath, updaterDestPath, "RaldaRo.exe.config");
                CopyFileToTempFolder(updaterSourcePath, updaterDestPath, "Microsoft.Win32.TaskScheduler.dll");
                // The updater starts with the temp folder as its working directory; the service
                // does not wait for it to exit.
                var runUpdaterArgs = new ProcessStartInfo(Path.Combine(updaterDestPath, "RaldaRo.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = updaterDestPath
                };

                Process.Start(runUpdaterArgs);
                log.Info("Updater started - " + runUpdaterArgs.FileName + ", finished execution.");
                return true;
            }
            catch(Exception ex)
            {
                log.Error("Error copying updater into temp location", ex);
            }
            return false;
        }

        /// <summary>
        /// Replaces any earlier copy in destPath. destPath must already exist; otherwise File.Copy
        /// throws and CopyAndRunTempUpdater returns false.
        /// </summary>
        private void CopyFileToTempFolder(string sourcePath, string destPath, string fileName)
        {
            string sourceFile = Path.Combine(sourcePath, fileName);
            string destFile = Path.Combine(destPath, fileName);
            if (File.Exists(destFile))
            {
                File.Delete(destFile);
            }
            File.Copy(sourceFile, destFile, true);
        }

        /// <summary>
        /// Returns true once no app instance for the logged-on user holds the per-user mutex.
        /// Returns false on timeout or on any error.
        /// </summary>
        private bool WaitForApplicationClose()
        {
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                string currentLoginInfo = (string)searcher.Get().Cast<ManagementBaseObject>().First()["UserName"];

                Regex re = new Regex(@"(?<=\\).*$");
                Match match = re.Match(currentLoginInfo);
                string currentUsername = match.Value;

                // The Global\ prefix puts the name in the machine-wide namespace, so the service
                // finds it across sessions.
                var mutexName = $@"Global\{_unique}{currentUsername}";
                using var applicationMutex = new Mutex(true, mutexName, out bool createdNew);

                // createdNew means no app instance holds the mutex; it is released at once, so the
                // app can start again if the update does not go ahead.
                if (createdNew)
                {
                    log.Debug("Application is not running, perform update");
                    applicationMutex.ReleaseMutex();
                    return true;
                }

                log.Debug("Application is running, wait until closed");
                try
                {
                    // WaitOne acquires the mutex once the app releases it, so it must be released
                    // again here. With the default of 120 seconds the timeout is 120000 ms.
                    if (applicationMutex.WaitOne((int)TimeSpan.FromSeconds(AppCloseWaitSeconds).TotalMilliseconds))
                    {
                        log.Debug("Application is stopped, perform update");
                        applicationMutex.ReleaseMutex();
                        return true;
                    }
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is still acquired by this wait, which is why ReleaseMutex
                    // is valid here.
                    log.Debug("Abandoned mutex, looks like application quit.");
                    applicationMutex.ReleaseMutex();
                    return true;
                }
            }
            catch(Exception ex)
            {
                log.Error("Unexpected error in waiting for application close", ex);
                return false;
            }

            log.Debug("Timeout waiting for aplication end, update aborted.");

            return false;
        }

        /// <summary>
        /// Disposes the component container created in InitializeComponent before the base service
        /// resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
