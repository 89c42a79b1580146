/*
 * Reports an install or uninstall event: Main picks the event from its first argument, Statistics
 * builds a dynamic payload carrying an app id, a per-user Guid and the event flag, and
 * SendStatistics posts it as JSON with basic authentication.
 */
using System;
using System.Dynamic;
using EasyHttp.Http;

namespace InstallerStats {
    class Program {
        public const string STATISTICS_URL = "https://stats.example/appstats/StoreStatistics.php";

        static void Main(string[] args) {
            if (args[0].Equals("-i", StringComparison.InvariantCultureIgnoreCase)) {
                SendInstall();
            } else {
                SendUninstall();
            }
        }

        static void SendInstall() {
            SendStatistics(Statistics.SetInstalled(Statistics.GetNew(), 1));
        }

        private static void SendUninstall() {
            SendStatistics(Statistics.SetUninstalled(Statistics.GetNew(), 1));
        }

        static void SendStatistics(ExpandoObject statistics) {
            // The empty catch swallows request and configuration failures, so the process ends
            // normally whether or not the report arrives.
            try {
                HttpClient client = new HttpClient();
                client.Request.SetBasicAuthentication("dev", "<STATISTICS_PASSWORD>");
                // The StatisticsUrl setting points it at another server; STATISTICS_URL when empty.
                string url = System.Configuration.ConfigurationManager.AppSettings["StatisticsUrl"];
                client.Post(string.IsNullOrEmpty(url) ? STATISTICS_URL : url, statistics, "application/json", null);
            } catch { }
        }
    }
}
