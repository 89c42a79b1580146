using EasyHttp.Http;
using Microsoft.Win32;
using System;
using System.Reflection;
using log4net;

namespace pelnerix.Utilities
{
    /// <summary>
    /// Counts consecutive not-found results per key, one HKCU DWORD value per key under the
    /// KeyNotFound subkey of the application's registry location.
    /// </summary>
    public static class KeyNotFoundTracker
    {
        /// <summary>Consecutive not-found results that trigger artifact removal.</summary>
        public const int UninstallThreshold = 3;

        private const string SubKeyName = "KeyNotFound";

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string SubKeyPath { get { return Config.REGISTRY_KEY_LOCATION + "\\" + SubKeyName; }}

        /// <summary>Returns the current not-found count for the key, zero when absent.</summary>
        public static int GetCount(string key)
        {
            // An empty key reads as zero since it cannot name a value.
            if (string.IsNullOrEmpty(key)) return 0;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(SubKeyPath, false))
                {
                    // A missing subkey or value counts as zero; read failures below also return
                    // zero, so a faulty hive never reaches the threshold.
                    return k == null ? 0 : RegistryHelper.GetRegValueAsInt(k, key, 0);
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not read not-found count for key " + key, ex);
                return 0;
            }
        }

        /// <summary>True when at least one not-found result is recorded and not cleared.</summary>
        public static bool IsPending(string key)
        {
            return GetCount(key) > 0;
        }

        /// <summary>Records one more not-found result and returns the new count.</summary>
        public static int Increment(string key)
        {
            // Read then write is not atomic; concurrent increments of one key can lose a count.
            var count = GetCount(key) + 1;
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(SubKeyPath))
                {
                    // The new count is returned even when saving it failed.
                    k?.SetValue(key, count, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not save not-found count for key " + key, ex);
            }
            return count;
        }

        /// <summary>Deletes the count for a key.</summary>
        public static void Clear(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(SubKeyPath, true))
                {
                    // Deleting a value that does not exist is not an error, and a missing subkey
                    // is ignored.
                    k?.DeleteValue(key, false);
                }
            }
            catch (Exception ex)
            {
                log.Error("Could not clear not-found count for key " + key, ex);
            }
        }
    }
}
