using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using pelnerix.ViewModels;
using pelnerix.Views;
using System.Windows.Controls;

namespace pelnerix
{
    /// <summary>
    /// Tracks one executable by path. Closed records whether the last check found it running.
    /// </summary>
    public class ProcessRunner
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string ExeName { get; protected set; }
        public string ProcessName { get; protected set; }
        public string ExePath { get; protected set; }
        public bool Closed { get; protected set; }
        private bool _useClose;

        public ProcessRunner(string executablePath, bool useClose)
        {
            // A null path leaves every property at its default.
            if (executablePath == null)
            {
                return;
            }
            if (!File.Exists(executablePath))
            {
                //the executable path is in some default place and exists for both x86 and x64 OSes, but when installed for windows x64,
                //hidden in the registry lurks the installation path. The installation path is exactly as the default path but with the " (x86)" stripped.
                executablePath = executablePath.Replace(" (x86)", "");
            }
            ExePath = Path.GetFullPath(executablePath);
            ExeName = Path.GetFileName(ExePath);
            ProcessName = Path.GetFileNameWithoutExtension(ExePath);
            Closed = false;
            _useClose = useClose;
        }

        /// <summary>
        /// Checks whether the process is running and sets the Closed member
        /// </summary>
        /// <returns></returns>
        public bool IsRunning()
        {
            GetRunningProcesses()?.ToList().ForEach(p => p.Dispose());
            return !Closed;
        }

        /// <summary>
        /// Returns the running processes if any and set the closed member if none are running
        /// </summary>
        /// <returns></returns>
        private Process[] GetRunningProcesses()
        {
            // Processes are matched by file name. A single match is accepted without a path check.
            // With several matches, only those whose executable path equals ExePath (ignoring
            // case) are kept and the others disposed. That filtered result may be empty while
            // Closed stays false.
            Process[] processes = Process.GetProcessesByName(ProcessName);
            Closed = false;
            if (processes.Length == 1)
            {
                return processes;
            }
            if (processes.Length > 1)
            {
                var matching = processes.Where(p => ProcessExecutablePath(p).Equals(ExePath, StringComparison.InvariantCultureIgnoreCase)).ToArray();
                processes.Except(matching).ToList().ForEach(p => p.Dispose());
                return matching;
            }
            Closed = true;
            return null;
        }

        /// <summary>
        /// Returns true, and sets Closed, when nothing is running. Each process is asked to close its
        /// main window and given up to 5 s. The waits run in parallel, so several processes take
        /// about 5 s in total rather than 5 s each.
        /// </summary>
        private bool CloseAll(IEmailClient client)
        {
            var processes = GetRunningProcesses();
            if (processes == null)
            {
                return true;
            }

            // Make a mutable copy of the enumerable so we can clean things up after using parallel execution.
            var processList = processes.ToList();

            var closed = true;
            try
            {
                // Notify the processes in parallel.
                processList.AsParallel().ForAll(p =>
                    {
                        if (p != null && !p.HasExited)
                        {
                            log.Info("Sending close message to " + client.DisplayName);
                        }
                        p.CloseMainWindow();
                        if (!p.WaitForExit(5000))
                        {
                            // Only false is written, so parallel waits cannot lose it.
                            closed = false;
                        }
                    });
            }
            finally
            {
                // Handles are disposed even if waiting throws.
                processList.ForEach(p => p.Dispose());
            }

            Closed = closed;
            return closed;
        }

        /// <summary>
        /// Close the executable and wait till it terminates
        /// </summary>
        public bool Close(IEmailClient client)
        {
            // Keeps asking the user to close the program by hand. Returns false if the user
            // declines. The loop ends only when a check finds no process by that name.
            if (!CloseAll(client))
            {
                log.Info(client.DisplayName + " didn't finish within 5 seconds");
                do
                {

                    var dialog = new ConfirmDialog((new ConfirmDialogViewModel()
                    {
                        Message = client.Name + " cannot be closed automatically.",
                        Message2 = "Please close " + client.Name + " manually."
                    }));
                    dialog.Owner = Application.Current.MainWindow;
                    var result = dialog.ShowDialog();
                    if (result != null && (bool)result)
                    {
                        var processes = GetRunningProcesses();
                        if (processes != null)
                        {
                            try
                            {
                                processes.AsParallel().ForAll(p => p.WaitForExit(5000));
                            }
                            finally
                            {
                                processes.ToList().ForEach(p => p.Dispose());
                            }
                        }
                    }
                    else
                    {
                        log.Info(client.DisplayName + " is not closed, aborting");
                        return false;
                    }
                } while (!Closed);
            }
            log.Info(client.DisplayName + " is closed, continue");
            return true;
        }

        /// <summary>
        /// Starts the executable
        /// </summary>
        public bool Start()
        {
            try
            {
                System.Diagnostics.Process.Start(ExePath)?.Dispose();
                Closed = false;
            }
            catch (Exception ex)
            {
                log.Debug(ExePath + " pelnerix:" + ex.Message + ex.StackTrace.ToString());
                Closed = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when the program was closed and could not be started again.
        /// </summary>
        public bool Restart()
        {
            // Starts the program only if this instance saw it closed, so a program left running is
            // not launched twice.
            if (Closed)
            {
                try
                {
                    System.Diagnostics.Process.Start(ExePath)?.Dispose();
                    Closed = false;
                }
                catch (Exception ex)
                {
                    log.Debug(ExePath + " pelnerix:" + ex.Message + ex.StackTrace.ToString());
                    return false;
                }
            }
            return true;
        }

        private static string ProcessExecutablePath(Process process)
        {
            try
            {
                // MainModule throws when the process is not accessible, for example a 64-bit
                // process read from a 32-bit one. WMI is then queried instead. An empty string
                // means no path was found, and such a process never matches ExePath.
                return Path.GetFullPath(process.MainModule.FileName);
            }
            catch
            {
                var query = "SELECT ExecutablePath, ProcessID FROM Win32_Process";
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject item in results)
                    {
                        object id = item["ProcessID"];
                        object path = item["ExecutablePath"];

                        if (path != null)
                        {

                            if (id.ToString() == process.Id.ToString())
                                return Path.GetFullPath(path.ToString());
                        }
                    }
                }
            }
            return "";
        }
    }
}
