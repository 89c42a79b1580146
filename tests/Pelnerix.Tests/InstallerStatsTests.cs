/*
 * Runs the InstallerStats program in-process through its assembly entry point and checks what it
 * posts to a local statistics server. The first test starts the server on port 18093, runs an
 * install and then an uninstall, downloads what the server recorded as JSON lines, and compares
 * them with the ApplicationId stored under the current user. The second test runs an install with
 * nothing listening and passes as long as no exception escapes.
 */
extern alias InstallerStats;
using System;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pelnerix.Tests
{
    public class InstallerStatsTests
    {
        /// <summary>
        /// Invokes Main with a one-element argument array, as if the program had been started with
        /// that single switch.
        /// </summary>
        private static void Run(string argument) =>
            typeof(InstallerStats::InstallerStats.Statistics).Assembly.EntryPoint.Invoke(null, new object[] { new[] { argument } });

        // StatisticsUrl of the test config points at port 18093, where the stand-in records what user "dev" posts.
        [Fact]
        public void Install_and_uninstall_records_carry_this_users_stored_id()
        {
            var server = new StatisticsServer.Server(18093, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jsonl"));
            server.Start();
            string received;
            try
            {
                Run("-i");
                Run("-u");
                // Read before Stop, because the recorded lines are served by the running server.
                received = new WebClient().DownloadString("http://127.0.0.1:18093/");
            }
            finally
            {
                server.Stop();
            }

            // One record per run: the install record carries Installed only and the uninstall
            // record carries Uninstalled only.
            var records = received.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
            Assert.Equal(2, records.Count);
            string storedId;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\LoadOut\Pelnerix"))
                storedId = (string)key.GetValue("ApplicationId");
            Assert.All(records, r => Assert.Equal("1", (string)r["AppId"]));
            Assert.All(records, r => Assert.Equal(storedId, (string)r["Guid"]));
            Assert.Equal(1, (int)records[0]["Installed"]);
            Assert.Null(records[0]["Uninstalled"]);
            Assert.Equal(1, (int)records[1]["Uninstalled"]);
            Assert.Null(records[1]["Installed"]);
        }

        [Fact]
        public void Server_down_is_swallowed() => Run("-i");
    }
}
