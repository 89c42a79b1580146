using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using pelnerix.Utilities;
using log4net;
using Microsoft.Win32;

namespace pelnerix.Helper
{
    /// <summary>
    /// Helper class intended to provide software updates
    /// </summary>
    internal class Updater
    {
        // Logging
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// This registry value name is read under Config.REGISTRY_KEY_LOCATION to get the installed
        /// add-in version.
        /// </summary>
        private const string VERSION_KEY = "InstalledVersion";
        private static readonly string UPDATER_TEMP_FOLDER = Brand.UpdateTempFolder;
        private const string UpdaterName = "Updater";
        // Default host for the version file and installers. App.config AutoUpdateUrl overrides it.
        private static readonly string DEFAULT_UPDATE_URL = Brand.DefaultUpdateUrl;

        private readonly Version _currentVersion;
        private readonly string _fileLink;
        private readonly WebClient _webClient;
        private readonly string _updaterBasePath;

        /// <summary>
        /// Current update progress in case of update in progress
        /// </summary>
        public int CurrentUpdProgress { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="currentVersion">Current application version to check against</param>
        /// <param name="fileLink">Name of the file on the update host that names the latest release</param>
        public Updater(Version currentVersion, string fileLink)
        {
            var configured = ConfigurationManager.AppSettings["AutoUpdateUrl"];
            // A missing, empty or whitespace-only setting falls back to the default host.
            if (string.IsNullOrWhiteSpace(configured))
            {
                log.Warn($"AutoUpdateUrl missing from App.config, using default {DEFAULT_UPDATE_URL}");
                configured = DEFAULT_UPDATE_URL;
            }

            // Trailing slashes are trimmed so that a base ending in "/" still gives exactly one
            // separator before the file name.
            _updaterBasePath = configured.TrimEnd('/');
            _currentVersion = currentVersion;
            _fileLink = _updaterBasePath + "/" + fileLink;
            // Both downloads share this one WebClient. WebClient does not allow concurrent
            // operations, so calls must not overlap.
            _webClient = new WebClient { Encoding = Encoding.UTF8 };
        }

        /// <summary>
        /// Helper method used to handle an Async web request
        /// </summary>
        /// <param name="url">url to execute</param>
        /// <returns>Async task returned</returns>
        private async Task<string> DownloadStringAsync(string url)
        {
            // The synchronous download runs on a thread-pool thread. A WebException becomes "",
            // which GetReleaseLink treats as no update, while other exceptions propagate.
            return await Task.Run(() =>
            {
                try
                {
                    return _webClient.DownloadString(url);
                }
                catch (WebException)
                {
                    return "";
                }
            });
        }

        /// <summary>
        /// Decides whether the release file name names a version newer than what we're running.
        /// The filename carries the version (e.g. ValreNiaSetup_x64_4.1.1.0.exe), so the comparison is
        /// numeric (4.1.0.0 &lt; 4.5.10.0 &lt; 5.1.0.0), not alphabetical.
        /// </summary>
        public static bool IsNewerRelease(string fileName, string prefix, Version current)
        {
            // A null prefix makes StartsWith throw.
            if (string.IsNullOrEmpty(fileName) || current == null) return false;
            if (!fileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ||
                !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                return false;

            var versionText = fileName.Substring(prefix.Length, fileName.Length - prefix.Length - ".exe".Length);
            return Version.TryParse(versionText, out var latest) && latest > current;
        }

        /// <summary>
        /// Reads the latest_version.txt file stored in server,
        /// compares to the Client's current installed version
        /// </summary>
        /// <returns>Async task containing null if current version is latest version,
        /// else returns the file name of the latest client version</returns>
        private async Task<string> GetReleaseLink()
        {
            var latestVersion = await DownloadStringAsync(_fileLink);
            if (string.IsNullOrEmpty(latestVersion))
                return null;

            // Let's see if the addin is installed
            var v3AddInInstalledVersion = default(string);
            // A missing key means no add-in is installed, so the version-match check below is
            // skipped.
            using (var key = Registry.LocalMachine.OpenSubKey(Config.REGISTRY_KEY_LOCATION))
            {
                if (key != null)
                {
                    v3AddInInstalledVersion = RegistryHelper.GetRegValueAsString(key, VERSION_KEY);
                }
            }

            // If we found the addin and the addin version is
            // not the same as the client version then
            // there should not be an update
            if (!string.IsNullOrEmpty(v3AddInInstalledVersion) && !_currentVersion.ToString().Equals(v3AddInInstalledVersion, StringComparison.InvariantCulture))
                return null;

            // Any trailing CR and LF characters are trimmed, so "x.exe\r\n" still passes the
            // ".exe" suffix test.
            latestVersion = latestVersion.TrimEnd(Environment.NewLine.ToCharArray());

            if (!IsNewerRelease(latestVersion, Brand.InstallerPrefix, _currentVersion))
            {
                log.Info($"No update: latest_version.txt names '{latestVersion}', running {Brand.InstallerPrefix}{_currentVersion}.exe");
                return null;
            }
            return latestVersion;
        }

        /// <summary>
        /// Checks for software updates
        /// </summary>
        /// <returns>Downloaded file location if updated required,
        /// Empty string if not</returns>
        public async Task<string> CheckForUpdates()
        {
            var latestReleaseFile = await GetReleaseLink();
            if (latestReleaseFile == null)
                return "";

            // This uses the machine-level TEMP, not the user's. If that variable is unset,
            // Path.Combine receives null and throws ArgumentNullException.
            var tempDirectory =
                Path.Combine(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.Machine),
                    UPDATER_TEMP_FOLDER);
            if (!Directory.Exists(tempDirectory))
                Directory.CreateDirectory(tempDirectory);

            // Need to delete file first as otherwise issues may arise
            var downloadTo = Path.Combine(tempDirectory, "ValreNiaSetup.exe");
            if (File.Exists(downloadTo))
                File.Delete(downloadTo);

            try
            {
                // The saved file name is fixed whatever version the release name carries. Any
                // failure, including a write error, returns "", just as when there is no update.
                _webClient.DownloadFile(_updaterBasePath + "/" + latestReleaseFile, downloadTo);
            }
            catch
            {
                return ""; // If we couldn't find the file then treat as no update
            }

            return downloadTo;
        }
    }
}
