/*
 * Runs a one-time client update. It first trims old log files, then finds the interactive user
 * through WMI and the install folder from the 64-bit HKLM registry view. Next it waits for the
 * service to release its named mutex and runs a setup executable from the machine TEMP folder
 * silently, with a timeout. A thrown failure sets the AutoUpdate registry value to 0. The finally
 * block registers a delayed restart task for that user, but only when both the user name and the
 * install location were found.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using RaldaRo.Utilities;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace RaldaRo
{
    public class Program
    {
        private static readonly string UPDATER_TEMP_FOLDER = pelnerix.Brand.UpdateTempFolder;
        private static readonly string SERVICE_UNIQUE = pelnerix.Brand.ServiceMutex;

        /// <summary>
        /// The logger is named after the declaring type, Program, so configured log4net appenders
        /// can filter on it.
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();

            var cleaner = new LogFileCleanupTask();
            // This runs right after log4net is configured because the cleanup reads the configured
            // rolling appender from the repository.
            cleaner.CleanUp();

            log.Info("Temp updater - clean logs folder");

            string userName = string.Empty;
            string installLocation = string.Empty;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                ManagementObjectCollection collection = searcher.Get();

                // First() throws if WMI returns no rows. UserName is null when no one is logged
                // on, and Regex.Match then throws ArgumentNullException, which lands in the outer
                // catch.
                string computerUser = (string)collection.Cast<ManagementBaseObject>().First()["UserName"];
                Regex regex = new Regex("(?<=\\\\).*$"); // Removes domain\
                userName = regex.Match(computerUser).Value;

                log.Info("Retrieving install location");
                try
                {
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey key = localKey.OpenSubKey(pelnerix.Brand.RegistryKey))
                        {
                            // If the subkey is missing, key is null and GetValue throws. The inner
                            // catch then handles it, so AutoUpdate is left untouched.
                            installLocation = (string)key.GetValue("InstallLocation");
                        }
                    }
                }
                catch (Exception e)
                {
                    log.Error("Error retrievieng install location", e);
                    // Returning here still runs the outer finally, but installLocation is empty,
                    // so no restart task is created.
                    return;
                }

                log.Info("Install location " + installLocation);

                log.Info("Wait for service stop");
                // On timeout, Main exits without installing and without disabling AutoUpdate. The
                // finally block still schedules the restart, so the old client comes back.
                if (!WaitForServiceStop())
                    return;

                log.Info("Start update installation");
                // The machine-level TEMP is used, not the current user's. If that variable is
                // unset, Path.Combine throws and auto update gets disabled.
                string setupFileName = Path.Combine(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine), UPDATER_TEMP_FOLDER, "ValreNiaSetup.exe");
                // A timeout or a non-zero exit code becomes an exception so that the catch below
                // disables further auto updates.
                if (!InstallNewVersion(setupFileName, InstallTimeoutSeconds))
                    throw new Exception("New version installation failed");
                log.Info("New verion installation finished");
            }
            catch(Exception e)
            {
                log.Error(e);
                try
                {
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        // The second argument opens the key writable. OpenSubKey returns null
                        // instead of throwing when the key does not exist.
                        using (RegistryKey key = localKey.OpenSubKey(pelnerix.Brand.RegistryKey, true))
                        {
                            if (key != null)
                                key.SetValue("AutoUpdate", 0, RegistryValueKind.DWord);
                            else
                                log.Error("Registry key HKLM\\" + pelnerix.Brand.RegistryKey +" not found - could not disable auto update");
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Could not disable auto update", ex);
                }
            }
            finally
            {
                // This runs after success, after failure, and after the early returns above.
                if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(installLocation))
                {
                    log.Error("User or install location unknown - no task for restart");
                }
                else
                {
                    log.Info("Creating task for restart");
                    RestartApplication(userName, Path.Combine(installLocation, "ValreNia.exe"));
                }
            }
        }

        /// <summary>
        /// Settings are re-read from app config on every access. The defaults are 120 s for the
        /// service to stop and 900 s for the installer.
        /// </summary>
        private static int ServiceStopWaitSeconds { get { return ReadSetting("serviceStopWaitSeconds", 120); } }
        private static int InstallTimeoutSeconds { get { return ReadSetting("installTimeoutSeconds", 900); } }

        private static int ReadSetting(string key, int fallback)
        {
            string raw = ConfigurationManager.AppSettings[key];
            int value;
            // Missing, non-numeric, zero or negative values use the fallback. For example, "abc"
            // or "0" yields 120 for serviceStopWaitSeconds, while "30" yields 30.
            return int.TryParse(raw, out value) && value > 0 ? value : fallback;
        }

        private static bool WaitForServiceStop()
        {
            // If the service does not stop within the timeout, exit and don't update
            try
            {
                bool newInstance;

                log.Debug("Grabbing service Mutex");
                // Passing initiallyOwned true grants ownership only when the mutex is newly
                // created (newInstance true). If the service already holds it, this thread owns
                // nothing until WaitOne succeeds.
                var serviceMutex = new Mutex(true, SERVICE_UNIQUE, out newInstance);
                bool timedOut = false;

                try
                {
                    //If there was nothing to grab, we are done
                    if (newInstance)
                    {
                        log.Debug("Service is not running already, starting update");
                    }
                    else
                    {
                        // Otherwise, wait for the service to release it
                        var ms = (int)TimeSpan.FromSeconds(ServiceStopWaitSeconds).TotalMilliseconds;
                        // With the default of 120 seconds, this waits 120000 ms.
                        if (!serviceMutex.WaitOne(ms))
                        {
                            log.Debug("Update failed becuse service didn't stop within assigned time limit");
                            timedOut = true;
                            // The flag stops the finally block from calling ReleaseMutex on a
                            // mutex this thread never acquired, which would throw.
                            return false;
                        }
                    }
                }
                finally
                {
                    //Release the service Mutex if we grabbed it
                    if (!timedOut)
                        serviceMutex.ReleaseMutex();
                }
            }
            catch (AbandonedMutexException)
            {
                //This means the previous instance was killed
                log.Debug("Service didn't release Mutex properly");
                // WaitOne throws this only after it has acquired the abandoned mutex, so the inner
                // finally has already released it and the update can go ahead.
                return true;
            }
            return true;
        }

        /// <summary>
        /// The RegistrationTrigger fires 20 s after registration. InteractiveToken runs the
        /// executable only in the named user's logged-on session, so no password is passed.
        /// CreateOrUpdate overwrites an earlier task with the same name.
        /// </summary>
        private static void RestartApplication(string userName, string fileName)
        {
            using (TaskService ts = new TaskService())
            {
                TaskDefinition td = ts.NewTask();
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.RegistrationInfo.Description = "Restart client after update";

                RegistrationTrigger trigger = new RegistrationTrigger();
                trigger.Delay = TimeSpan.FromSeconds(20);
                td.Triggers.Add(trigger);

                td.Actions.Add(new ExecAction(fileName, "/minimized", null));

                ts.RootFolder.RegisterTaskDefinition(pelnerix.Brand.RestartTaskName, td, TaskCreation.CreateOrUpdate, userName, null, TaskLogonType.InteractiveToken);
            }
        }

        /// <summary>
        /// Returns true only when the process exits within the timeout, both redirected streams
        /// reach their end, and the exit code is 0. Each of the three waits gets the full timeout,
        /// so 900 s allows up to 900000 ms per wait.
        /// </summary>
        private static bool InstallNewVersion(string setupFileName, int seconds)
        {
            int timeoutMs = seconds * 1000;

            var startInfo = new ProcessStartInfo(setupFileName, "/VERYSILENT /SUPPRESSMSGBOXES /SP-");
            // Redirecting stdout and stderr requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;

            using (Process process = Process.Start(startInfo))
            {
                // Not disposed here: after a timeout the output handlers still signal them when the
                // killed setup's streams close.
                AutoResetEvent outputWaitHandle = new AutoResetEvent(false);
                AutoResetEvent errorWaitHandle = new AutoResetEvent(false);
                StringBuilder output = new StringBuilder();
                StringBuilder error = new StringBuilder();

                process.OutputDataReceived += (sender, e) =>
                {
                    // A null Data value marks the end of the stream. Signalling here lets the wait
                    // below confirm that all output was captured.
                    if (e.Data == null)
                    {
                        outputWaitHandle.Set();
                    }
                    else
                    {
                        output.AppendLine(e.Data);
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (e.Data == null)
                    {
                        errorWaitHandle.Set();
                    }
                    else
                    {
                        error.AppendLine(e.Data);
                    }
                };

                log.Info("Executing installer " + setupFileName);

                // Asynchronous reading starts only after both handlers are attached, so no line is
                // missed.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // The && short-circuits, so the stream waits run only after the process has exited
                // within the timeout.
                if (process.WaitForExit(timeoutMs) &&
                    outputWaitHandle.WaitOne(timeoutMs) &&
                    errorWaitHandle.WaitOne(timeoutMs))
                {
                    log.Info(String.Format("Installation finished, result: {0}", process.ExitCode));
                    log.Info("Output logs: " + output.ToString());
                    log.Info("Error logs: " + error.ToString());

                    // A non-zero exit code falls through to the final return false.
                    if (process.ExitCode == 0)
                    {
                        log.Info("Update finished with success.");
                        return true;
                    }
                }
                else
                {
                    log.Info(String.Format("Installation didn't finish within {0} seconds will be killed", seconds));
                    log.Info("Output logs: " + output.ToString());
                    log.Info("Error logs: " + error.ToString());
                    try
                    {
                        // Kill throws if the process has already exited or cannot be terminated.
                        // The catch keeps that from escaping, and the method still returns false.
                        process.Kill();
                    }
                    catch
                    {
                        log.Error("Installer didn't finish within timeout and it has to be killed.");
                    }
                }
                return false;
            }
        }
    }
}
