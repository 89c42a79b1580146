/*
 * Checks the two aliased programs through reflection on their non-public members. It covers their
 * wait settings read from the test config with fallbacks, the updater's stop wait against a
 * running service instance, and the daily log files with their cleanup. The log test swaps a
 * Windows folder variable for a temporary root and resets log4net before and after, because its
 * configuration is process-wide.
 */
extern alias VelmeRio;
extern alias RaldaRo;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using Xunit;

namespace Pelnerix.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// The flags cover both static and instance members, so one constant serves the static
        /// settings and the service's instance methods.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // Test config: appCloseWaitSeconds 45, serviceStopWaitSeconds 0, installTimeoutSeconds "abc".
        [Theory]
        [InlineData(typeof(VelmeRio::VelmeRio.PelnerixUpdater), "AppCloseWaitSeconds", 45)]
        [InlineData(typeof(RaldaRo::RaldaRo.Program), "ServiceStopWaitSeconds", 120)]
        [InlineData(typeof(RaldaRo::RaldaRo.Program), "InstallTimeoutSeconds", 900)]
        public void Wait_settings_fall_back_when_not_positive_numbers(Type type, string property, int expected)
        {
            // The properties are static, so the target is null. Worked example: 45 is kept, while
            // 0 and the non-numeric "abc" give the defaults 120 and 900.
            Assert.Equal(expected, type.GetProperty(property, Private).GetValue(null));
        }

        [Fact]
        public void Updater_waits_until_the_service_stops()
        {
            var service = new VelmeRio::VelmeRio.PelnerixUpdater();
            typeof(VelmeRio::VelmeRio.PelnerixUpdater).GetMethod("OnStart", Private).Invoke(service, new object[] { new string[0] });
            var waitForServiceStop = typeof(RaldaRo::RaldaRo.Program).GetMethod("WaitForServiceStop", Private);
            // Runs on its own task because the invoked method blocks until the service stops.
            var waiting = Task.Run(() => (bool)waitForServiceStop.Invoke(null, null));
            // A wait that is still running after half a second shows the method does not return
            // while the service runs.
            Assert.False(waiting.Wait(500));
            typeof(VelmeRio::VelmeRio.PelnerixUpdater).GetMethod("OnStop", Private).Invoke(service, null);
            Assert.True(waiting.Wait(5000) && waiting.Result);
        }

        // Each program's config writes <Prefix>_dd.MM.yyyy.log into a folder of its Windows variable, and its
        // LogFileCleanupTask deletes the days past MaxSizeRollBackups there.
        [Theory]
        [InlineData("ValreNia.exe.config", "LOCALAPPDATA", "ValreNia_", typeof(pelnerix.Utilities.LogFileCleanupTask))]
        [InlineData("VelmeRio.exe.config", "PROGRAMDATA", "PelnerixUpdaterService_", typeof(VelmeRio::VelmeRio.Utilities.LogFileCleanupTask))]
        [InlineData("RaldaRo.exe.config", "PROGRAMDATA", "RaldaRo_", typeof(RaldaRo::RaldaRo.Utilities.LogFileCleanupTask))]
        public void Program_logs_by_day_and_cleanup_removes_old_days(string config, string variable, string prefix, Type cleanupTask)
        {
            string saved = Environment.GetEnvironmentVariable(variable);
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable(variable, root);
            try
            {
                // Resetting first drops any configuration left by an earlier case, so the
                // appenders are built with the temporary root in the variable.
                LogManager.ResetConfiguration();
                XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config)));
                LogManager.GetLogger(typeof(ServiceTests)).Info("started");
                string logs = Path.Combine(root, "PelnerixData", "logs");
                string today = Path.Combine(logs, prefix + DateTime.Now.ToString("dd.MM.yyyy") + ".log");
                // This file is dated 30 days back under the same name pattern, so the test relies
                // on each config's MaxSizeRollBackups being under 30.
                string old = Path.Combine(logs, prefix + DateTime.Now.AddDays(-30).ToString("dd.MM.yyyy") + ".log");
                File.WriteAllText(old, "");

                // Calls the public parameterless CleanUp on a new instance of each program's own
                // cleanup type.
                cleanupTask.GetMethod("CleanUp", Type.EmptyTypes).Invoke(Activator.CreateInstance(cleanupTask), null);

                Assert.True(File.Exists(today));
                Assert.False(File.Exists(old));
            }
            finally
            {
                LogManager.ResetConfiguration();
                Environment.SetEnvironmentVariable(variable, saved);
            }
        }
    }
}
