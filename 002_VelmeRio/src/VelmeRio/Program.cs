/*
 * Entry point that either registers or removes the service from the command line, or runs the
 * service when the Service Control Manager starts it. The arguments are joined without separators
 * and compared with two switches. Install runs the assembly's installer classes and then starts
 * the service; uninstall stops the service and runs the installers in uninstall mode. Any failure
 * in either branch is logged and reported through exit code 1.
 */
using log4net;
using System;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace VelmeRio
{
    static class Program
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Brand-specific name; it equals the name ProjectInstaller registers, so the lookups below
        /// find the installed service.
        /// </summary>
        private static readonly string ServiceName = pelnerix.Brand.ServiceName;

        /// <summary>
        /// Service entry point with silent install/uninstall parameters:
        ///   VelmeRio.exe --install     install + start the LocalSystem updater service
        ///   VelmeRio.exe --uninstall   stop + remove the service
        /// Interactive runs without a parameter do nothing; runs started by the
        /// Service Control Manager run as the service.
        /// </summary>
        static void Main(string[] args)
        {
            // The arguments are concatenated, so "--install" and the pair "--", "install" both
            // match, while "--install x" matches neither and falls through.
            string arg = string.Concat(args);

            if (arg == "--install" || arg == "--uninstall")
            {
                try
                {
                    log.Info($"Service installer invoked with parameter {arg}");

                    // Checked first, so install does not register an existing service twice and
                    // uninstall can skip an absent one.
                    bool serviceExists = ServiceController.GetServices()
                        .Any(s => s.ServiceName == ServiceName);

                    if (arg == "--install")
                    {
                        if (serviceExists)
                        {
                            log.Info("Service already registered, ensuring it is running");
                        }
                        else
                        {
                            log.Info("Installing service ...");
                            // InstallHelper runs the installers marked RunInstaller(true) in this
                            // assembly, here ProjectInstaller.
                            ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                        }

                        using (var service = new ServiceController(ServiceName))
                        {
                            if (service.Status != ServiceControllerStatus.Running)
                            {
                                service.Start();
                                // WaitForStatus throws a timeout exception after 30 seconds; it
                                // reaches the outer catch and sets exit code 1.
                                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            }
                        }

                        log.Info("Service running");
                    }
                    else if (serviceExists)
                    {
                        log.Info("Uninstalling service ...");

                        using (var service = new ServiceController(ServiceName))
                        {
                            // A failed stop only logs a warning; the removal below still runs.
                            try
                            {
                                if (service.Status != ServiceControllerStatus.Stopped)
                                {
                                    service.Stop();
                                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                }
                            }
                            catch (Exception stopEx)
                            {
                                log.Warn($"Service did not stop cleanly before uninstall", stopEx);
                            }
                        }

                        // /u runs the same installers in uninstall mode, removing the service
                        // registered under the brand name.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                        log.Info("Service uninstalled");
                    }
                    else
                    {
                        log.Info("Service not registered, nothing to uninstall");
                    }
                }
                catch (Exception ex)
                {
                    log.Error($"Service {arg} failed", ex);
                    Environment.ExitCode = 1;
                }
                return;
            }

            // Environment.UserInteractive is false when the Service Control Manager starts the
            // process, so only that case reaches ServiceBase.Run.
            if (Environment.UserInteractive)
            {
                log.Info("No recognised argument (use --install or --uninstall); nothing to do");
                return;
            }

            // Blocks until the service stops; the PelnerixUpdater instance receives the start,
            // stop and custom commands.
            ServiceBase.Run(new PelnerixUpdater());
        }
    }
}
