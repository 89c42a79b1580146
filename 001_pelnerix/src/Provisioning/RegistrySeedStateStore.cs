using System;
using System.Reflection;
using Microsoft.Win32;
using log4net;
using Newtonsoft.Json;
using pelnerix.Utilities;

namespace pelnerix.Provisioning
{
    /// <summary>
    /// The per-user seed state, one HKCU subkey per seed id under SeedsApplied.
    ///
    /// SeedsApplied\{seedId} values:
    ///   Status    REG_SZ          applied | notfound | failed (pending = absent, not stored)
    ///   Push      REG_SZ          SeedStore.ComputePushStamp as seen by whoever marked it;
    ///                             a marker written for a different push is pending again
    ///                             regardless of status
    ///   Key Email Client Account Message   REG_SZ   context, for support
    ///   When      REG_SZ          'yyyy-MM-dd\'T\'HH:mm:ss', informational only
    ///   LastLogged REG_SZ         'yyyy-MM-dd', once per seed per day, owned by ShouldLogPending
    /// </summary>
    public class RegistrySeedStateStore : ISeedStateStore
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Holds one subkey per seed.</summary>
        public const string SubKeyName = "SeedsApplied";

        private static string PathFor(string seedId)
        {
            return Config.REGISTRY_KEY_LOCATION + "\\" + SubKeyName + "\\" + seedId;
        }

        public SeedStatus Get(string seedId, string pushStamp)
        {
            // An empty id cannot address a subkey, so it reads as pending and is attempted.
            if (String.IsNullOrEmpty(seedId))
                return SeedStatus.Pending;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(PathFor(seedId), false))
                {
                    if (key == null)
                        return SeedStatus.Pending;
                    SeedStatus status;
                    // A missing or unknown Status string, parsed case-insensitively, reads as
                    // pending.
                    if (!Enum.TryParse(RegistryHelper.GetRegValueAsString(key, "Status"), true, out status))
                        return SeedStatus.Pending;
                    // Only a marker written for the push we are looking at is binding; a stored
                    // marker from another push is treated as pending and attempted again.
                    string storedPush = RegistryHelper.GetRegValueAsString(key, "Push") ?? string.Empty;
                    if (!String.Equals(storedPush, pushStamp ?? string.Empty, StringComparison.Ordinal))
                    {
                        log.Debug(String.Format("Seeds: {0} marker {1} is from push '{2}', current push is '{3}', treating as pending", seedId, status, storedPush, pushStamp));
                        return SeedStatus.Pending;
                    }
                    return status;
                }
            }
            catch (Exception ex)
            {
                log.Error("Seeds: could not read state for " + seedId, ex);
                // Errs towards retrying, which may repeat an install rather than lose one.
                return SeedStatus.Pending; // never block a seed on a read failure
            }
        }

        public void MarkApplied(SeedEntry seed, string pushStamp, string clientName, string accountName, string message)
        {
            Write(seed, pushStamp, SeedStatus.Applied, message, clientName, accountName);
        }

        public void MarkFailed(SeedEntry seed, string pushStamp, SeedStatus status, string message)
        {
            Write(seed, pushStamp, status, message, null, null);
        }

        public bool ShouldLogPending(string seedId)
        {
            if (String.IsNullOrEmpty(seedId))
                return false;
            // Local date, so the once-per-day limit resets at local midnight.
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            try
            {
                // CreateSubKey makes the seed subkey exist even before any status is written;
                // without a Status value Get still reads it as pending.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PathFor(seedId)))
                {
                    if (key == null)
                        return true;
                    // Compares the stored date string exactly, so only today's value suppresses
                    // the log.
                    if (RegistryHelper.GetRegValueAsString(key, "LastLogged") == today)
                        return false;
                    RegistryHelper.SetRegValueFromString(key, "LastLogged", today, RegistryValueKind.String);
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.Error("Seeds: could not update LastLogged for " + seedId, ex);
                // If the date cannot be stored, every call logs again.
                return true; // better a repeated log line than a silent pending seed
            }
        }

        private static void Write(SeedEntry seed, string pushStamp, SeedStatus status, string message, string clientName, string accountName)
        {
            if (seed == null)
                return;
            try
            {
                // Overwrites all values each time, so Client and Account become empty on a failure
                // mark even if an earlier apply set them.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(PathFor(seed.SeedId)))
                {
                    if (key == null)
                        return;
                    // Stored lowercase; Get parses case-insensitively, so the enum round-trips.
                    RegistryHelper.SetRegValueFromString(key, "Status", status.ToString().ToLowerInvariant(), RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "Push", pushStamp ?? string.Empty, RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "Key", seed.Key ?? string.Empty, RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "Email", seed.Email ?? string.Empty, RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "Client", clientName ?? string.Empty, RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "Account", accountName ?? string.Empty, RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "Message", message ?? string.Empty, RegistryValueKind.String);
                    RegistryHelper.SetRegValueFromString(key, "When", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"), RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                // A failed write only logs, so the seed stays pending and may be attempted again.
                log.Error(String.Format("Seeds: could not save state {0} for {1}", status, seed.SeedId), ex);
            }
        }
    }
}
