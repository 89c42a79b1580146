/*
 * Builds the statistics payload as an ExpandoObject whose dynamic properties become the posted
 * JSON fields. GetNew seeds the payload with AppId and a per-user Guid. The other methods each add
 * fields and return the same object, so calls chain, as in SetInstalled(GetNew(), 1). The Guid is
 * stored under the current user's registry key, so repeated runs by the same user report the same
 * identifier.
 */
using Microsoft.Win32;
using System;
using System.Dynamic;
using pelnerix.Utilities;

namespace InstallerStats {
    public static class Statistics {
        public const string REGISTRY_KEY_LOCATION = @"Software\LoadOut\Pelnerix";
        const string STATISTICS_GUID_NAME = @"ApplicationId";

        public static ExpandoObject GetNew() {
            return SetGuid(SetAppId(new ExpandoObject()));
        }

        static ExpandoObject SetAppId(this ExpandoObject input) {
            dynamic statistics = input;
            statistics.AppId = "1";
            return input;
        }
        static ExpandoObject SetGuid(this ExpandoObject input) {
            string guid = "";
            // CreateSubKey creates the key on first use; if it returns null, an empty guid is sent
            // and nothing is stored.
            using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_LOCATION)) {
                if (baseKey != null) {
                    // A missing value reads as an empty string, which triggers generation of a new
                    // identifier below.
                    guid = RegistryHelper.GetRegValueAsString(baseKey, STATISTICS_GUID_NAME);
                    if (string.IsNullOrWhiteSpace(guid)) {
                        // Format "P" gives 32 hex digits with hyphens inside parentheses. The new
                        // value is written back so later runs reuse it instead of creating
                        // another.
                        guid = Guid.NewGuid().ToString("P");
                        RegistryHelper.SetRegValueFromString(baseKey, STATISTICS_GUID_NAME,
                            guid, RegistryValueKind.String);
                    }
                }
            }

            dynamic statistics = input;
            statistics.Guid = guid;
            return input;
        }

        public static ExpandoObject SetRating(this ExpandoObject input, int rating) {
            dynamic statistics = input;
            statistics.Rating = rating;
            return input;
        }
        public static ExpandoObject SetInstalled(this ExpandoObject input, int installed) {
            dynamic statistics = input;
            statistics.Installed = installed;
            return input;
        }
        public static ExpandoObject SetUninstalled(this ExpandoObject input, int uninstalled) {
            dynamic statistics = input;
            statistics.Uninstalled = uninstalled;
            return input;
        }
        public static ExpandoObject SetCrashes(this ExpandoObject input, int crashes) {
            dynamic statistics = input;
            statistics.Crashes = crashes;
            return input;
        }
        public static ExpandoObject AddChild(this ExpandoObject input, int ClientId, int added, int active) {
            // Each child carries Id, Added and Active; RemoveChild builds the same shape with
            // Removed in place of Added.
            dynamic child = new ExpandoObject();
            child.Id = ClientId;
            child.Added = added;
            child.Active = active;
            dynamic statistics = input;
            // Clients is replaced, not appended to, so after several AddChild or RemoveChild calls
            // only the last child remains in the one-element array.
            statistics.Clients = new[] { (ExpandoObject)child };
            return input;
        }
        public static ExpandoObject RemoveChild(this ExpandoObject input, int ClientId, int removed, int active) {
            dynamic child = new ExpandoObject();
            child.Id = ClientId;
            child.Removed = removed;
            child.Active = active;
            dynamic statistics = input;
            statistics.Clients = new[] { (ExpandoObject)child };
            return input;
        }
    }
}
