/*
 * Builds records as ExpandoObject instances whose dynamic properties are filled by chained
 * extension calls. GetNew starts each record with an AppId and a per-user install id, which is
 * read from the current user's registry or written there on first use. The public setters each add
 * one property and return the same object, so calls chain. The three client methods each replace
 * Clients with a one-element array, so only the last such call survives on a record.
 */
namespace pelnerix.Utilities {
    using System.Dynamic;
    using CefSharp;

    using Newtonsoft.Json;
    using Microsoft.Win32;
    using System;
    using System.Timers;
    using System.Windows;

    public static class Statistics {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER, because SetGuid opens it from Registry.CurrentUser.
        /// </summary>
        public const string REGISTRY_KEY_LOCATION = @"Software\IxtaLio\Pelnerix";
        private const string STATISTICS_GUID_NAME = "ApplicationId";

        public static ExpandoObject GetNew() {
            // SetAppId and SetGuid both change and return the same object, so the new record
            // carries both properties.
            return new ExpandoObject().SetAppId().SetGuid();
        }

        private static ExpandoObject SetAppId(this ExpandoObject input) {
            ((dynamic)input).AppId = "1";
            return input;
        }

        private static ExpandoObject SetGuid(this ExpandoObject input) {
            var guid = "";
            // CreateSubKey opens the key or creates it, so the install id can be stored on first
            // use; if it yields null, guid stays empty and the record carries an empty id.
            using (var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_LOCATION)) {
                if (key != null) {
                    guid = RegistryHelper.GetRegValueAsString(key, STATISTICS_GUID_NAME);
                    if (string.IsNullOrWhiteSpace(guid)) {
                        // Format "P" gives the hyphenated hex groups inside parentheses. The new
                        // id is written back so later calls for this user reuse it instead of
                        // creating another.
                        guid = Guid.NewGuid().ToString("P");
                        RegistryHelper.SetRegValueFromString(key, STATISTICS_GUID_NAME, guid, RegistryValueKind.String);
                    }
                }
            }
            ((dynamic)input).Guid = guid;
            return input;
        }

        /// <summary>
        /// Overwrites any earlier Rating and returns the input, so
        /// GetNew().SetRating(5).SetCrashes(0) yields AppId, Guid, Rating and Crashes.
        /// </summary>
        public static ExpandoObject SetRating(this ExpandoObject input, int rating) {
            ((dynamic)input).Rating = rating;
            return input;
        }

        public static ExpandoObject SetInstalled(this ExpandoObject input, int installed) {
            ((dynamic)input).Installed = installed;
            return input;
        }

        public static ExpandoObject SetUninstalled(this ExpandoObject input, int uninstalled) {
            ((dynamic)input).Uninstalled = uninstalled;
            return input;
        }

        public static ExpandoObject SetCrashes(this ExpandoObject input, int crashes) {
            ((dynamic)input).Crashes = crashes;
            return input;
        }

        /// <summary>
        /// Clients is reassigned, not appended to, so a later AddChild call drops this entry.
        /// </summary>
        public static ExpandoObject AddDisabled(this ExpandoObject input, int ClientId, int disabled, int active) {
            dynamic Client = new ExpandoObject();
            Client.Id = ClientId;
            Client.Disabled = disabled;
            Client.Active = active;
            ((dynamic)input).Clients = new ExpandoObject[] { Client };
            return input;
        }

        public static ExpandoObject AddChild(this ExpandoObject input, int ClientId, int added, int active) {
            dynamic Client = new ExpandoObject();
            Client.Id = ClientId;
            Client.Added = added;
            Client.Active = active;
            ((dynamic)input).Clients = new ExpandoObject[] { Client };
            return input;
        }

        /// <summary>
        /// Same shape as AddChild with Removed in place of Added, and it also overwrites any
        /// earlier Clients array.
        /// </summary>
        public static ExpandoObject RemoveChild(this ExpandoObject input, int ClientId, int removed, int active) {
            dynamic Client = new ExpandoObject();
            Client.Id = ClientId;
            Client.Removed = removed;
            Client.Active = active;
            ((dynamic)input).Clients = new ExpandoObject[] { Client };
            return input;
        }
    }
}
