using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using log4net;
using Newtonsoft.Json;
using pelnerix.Utilities;

namespace pelnerix.Provisioning
{
    /// <summary>
    /// Reads the seeds from the 64-bit HKLM view, under the Seeds subkey of the application's
    /// registry location:
    ///   Entries   the seed entries as parsed by SeedParser
    ///   Written   the write timestamp, part of the push stamp
    /// </summary>
    public static class SeedStore
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const string SubKeyName = "Seeds";
        public const string EntriesValueName = "Entries";
        public const string WrittenValueName = "Written";

        private static string SubKeyPath { get { return Config.REGISTRY_KEY_LOCATION + "\\" + SubKeyName; } }

        /// <summary>Combines the written timestamp with a short hash of the Entries value, so a
        /// change of the entries alone also yields a new push stamp.</summary>
        public static string ComputePushStamp(string written, string entries)
        {
            // A blank timestamp becomes "none", so entries without a Written value still get a
            // stable stamp that changes with the entries hash.
            return (String.IsNullOrWhiteSpace(written) ? "none" : written.Trim()) + "/" + SeedEntry.ShortHash((entries ?? string.Empty).Trim());
        }

        /// <summary>Nothing here is fatal. An unreachable hive or a missing value yields an empty
        /// list and a log line, and provisioning simply has nothing to do.</summary>
        public static SeedList ReadSeeds()
        {
            string entries;
            string written;
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same key as a
                // 64-bit writer.
                using (RegistryKey hklm64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm64.OpenSubKey(SubKeyPath))
                {
                    // A missing Seeds subkey means nothing was pushed, not an error.
                    if (key == null)
                        return SeedList.Empty;
                    entries = RegistryHelper.GetRegValueAsString(key, EntriesValueName);
                    written = RegistryHelper.GetRegValueAsString(key, WrittenValueName);
                }
            }
            catch (Exception ex)
            {
                log.Error("Seeds: could not read HKLM seeds", ex);
                return SeedList.Empty;
            }

            // Blank entries skip parsing and hashing and yield the empty list.
            if (string.IsNullOrWhiteSpace(entries))
                return SeedList.Empty;

            var errors = new System.Collections.Generic.List<string>();
            // Rejected entries are only logged; the remaining seeds are still returned.
            var seeds = SeedParser.Parse(entries, errors);
            foreach (var e in errors)
                log.Warn("Seeds: parse error, " + e);

            // The stamp uses the raw entries string, so editing any entry, even a rejected one,
            // makes every seed pending again.
            string pushStamp = ComputePushStamp(written, entries);

            log.Info(String.Format("Seeds: HKLM entries read, {0} seed(s) ({1} rejected), push {2}", seeds.Count, errors.Count, pushStamp));
            return new SeedList(seeds, pushStamp);
        }

        /// <summary>True when at least one seed is still pending. Read only, never writes.</summary>
        public static bool HasPending(ISeedStateStore state)
        {
            var list = ReadSeeds();
            // Reads the registry afresh on each call; all seeds are checked against one stamp from
            // the same read.
            return list.Seeds.Any(s => state.Get(s.SeedId, list.PushStamp) == SeedStatus.Pending);
        }
    }
}
