/*
 * Builds an in-memory catalogue of applications from the machine-wide uninstall entries in the
 * registry, then answers lookups against it. The constructor reads each uninstall subkey once and
 * keys it by lower-cased display name, or by subkey name when there is no display name. Later
 * queries consult only that dictionary, so results reflect the registry as it stood at
 * construction time. Lookups are either exact key matches or case-insensitive substring matches
 * that return the first hit in dictionary order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace pelnerix
{
    public class InstalledApp
    {

        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Publisher { get; set; }
        public string InstallDate { get; set; }
    }

    public class InstalledApps
    {
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger
            (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Maps lower-cased identifiers to entries; the first entry seen for an identifier is the
        /// one kept.
        /// </summary>
        private Dictionary<string, InstalledApp> Apps { get; set; }
        public InstalledApps()
        {
            Apps = new Dictionary<string, InstalledApp>();

            // Registry.CurrentUser can also be used in replace of Registry.LocalMachine, but the latter returns the global list
            // of installed applications rather than the applications installed for the current user only
            var keys = new string[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"};
            foreach (string key in keys)
            {
                using (var hkLocal = Registry.LocalMachine.OpenSubKey(key))
                {
                    foreach (string subkeyName in hkLocal.GetSubKeyNames())
                    {
                        using (var subkey = hkLocal.OpenSubKey(subkeyName))
                        {
                            InstalledApp app = new InstalledApp();
                            // Missing values default to the empty string, so these four string
                            // properties are non-null after this block.
                            app.Name = subkey.GetValue("DisplayName", "").ToString();
                            app.Version = subkey.GetValue("DisplayVersion", "").ToString();
                            app.Publisher = subkey.GetValue("Publisher", "").ToString();
                            app.InstallDate = subkey.GetValue("InstallDate", "").ToString();

                            // An entry with DisplayName "Foo App" gets id "foo app"; a nameless
                            // entry under subkey "{ABC}" falls back to "{abc}".
                            string id = string.IsNullOrWhiteSpace(app.Name) == false  ? app.Name.ToLower() : subkeyName.ToLower();
                            if (string.IsNullOrWhiteSpace(id))
                                throw new InvalidOperationException("Installed application has no identifier");

                            // Some applications may have the same name
                            if (Apps.ContainsKey(id.ToLower()))
                            {
                                // Later duplicates are skipped rather than replacing the first
                                // one, which also keeps Add below from throwing on an existing
                                // key.
                                Trace.TraceWarning("Duplicate entries for installed application: " + id);
                                continue;
                            }
                            
                            app.Id = id;
                            Apps.Add(id, app);
                        }
                    }
                }
            }
        }

        public List<InstalledApp> GetList()
        {
            return Apps.Values.ToList();
        }

        public bool IsInstalled(string name)
        {
            // Substring match: with key "foo app", both "foo" and "APP" return true.
            // FirstOrDefault yields a default pair with a null Key when nothing matches.
            return Apps.FirstOrDefault(item => item.Key.ToLower().Contains(name.ToLower())).Key != null;
        }

        public bool IsInstalledExact(string name)
        {
            return Apps.ContainsKey(name.ToLower());
        }


        /// <summary>
        /// On a match the ref argument is overwritten and true is returned; otherwise app keeps
        /// whatever the caller passed in.
        /// </summary>
        public bool GetApp(string name, ref InstalledApp app)
        {
            KeyValuePair<string, InstalledApp> found = Apps.FirstOrDefault(item => item.Key.ToLower().Contains(name.ToLower()));
            if (found.Key != null)
            {
                app = found.Value;
                return true;
            }

            return false;
        }

        public bool GetApp(string name, string publisher, ref InstalledApp app)
        {
            // Both the name and the publisher must appear as substrings. Publisher is non-null
            // here because the constructor defaulted it to empty.
            KeyValuePair<string, InstalledApp> found = Apps.FirstOrDefault(item => item.Key.ToLower().Contains(name.ToLower())
                                        && item.Value.Publisher.ToLower().Contains(publisher.ToLower()));
            
            if (found.Key != null)
            {
                app = found.Value;
                return true;
            }

            return false;
        }

        public string GetVersion(string name)
        {
            // Exact key only: an app that exists but has a blank version yields null, the same as
            // a missing app.
            if (Apps.ContainsKey(name.ToLower()) && false == string.IsNullOrWhiteSpace(Apps[name.ToLower()].Version))
                return Apps[name.ToLower()].Version;
            return null;
        }
    }
}
