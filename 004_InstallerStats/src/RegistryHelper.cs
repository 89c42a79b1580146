/*
 * Extension methods read and write registry values as strings, so callers need not track the
 * stored kind. SetRegValueFromString keeps an existing value's kind, and GetRegValueAsString turns
 * that kind back into a string. For Binary values, the two methods share one format: UTF-16 text
 * followed by a two-byte null terminator. Existence is tested by whether GetValue returns null.
 */
using Microsoft.Win32;
using System;
using System.Text;

namespace pelnerix.Utilities {
    public static class RegistryHelper {

        public static string GetRegValueAsString(this RegistryKey key, string valueName) {
            // A missing value, or a kind outside the four handled here such as DWord, yields an
            // empty string rather than null.
            string Value = "";
            if (!RegValueExists(key, valueName)) {
                return Value;
            }

            RegistryValueKind kind = key.GetValueKind(valueName);
            switch (kind) {
                case RegistryValueKind.String:
                    Value = (String)key.GetValue(valueName);
                    break;
                case RegistryValueKind.ExpandString:
                    Value = Environment.ExpandEnvironmentVariables((String)key.GetValue(valueName));
                    break;
                case RegistryValueKind.MultiString:
                    string[] values = (String[])key.GetValue(valueName);
                    // Only the first entry of a multi-string is returned; an empty array leaves
                    // the empty string.
                    if (values.Length > 0) {
                        Value = values[0];
                    }
                    break;
                // This indicates that the original value was stored as UTF16 null-terminated string, 
                // see the implementation of SetRegValueFromString().
                case RegistryValueKind.Binary:
                    byte[] data = (byte[])key.GetValue(valueName);
                    if (data != null && data.Length > 2) {
                        // Drops the last two bytes, the UTF-16 terminator: "ab" is stored as 6
                        // bytes, and 4 are decoded back to "ab". Data of 2 bytes or fewer gives an
                        // empty string.
                        Value = Encoding.Unicode.GetString(data, 0, data.Length - 2);
                    }
                    break;
            }

            return Value;
        }

        public static bool SetRegValueFromString(this RegistryKey key, string valueName, string value, RegistryValueKind defaultKind = RegistryValueKind.String) {
            // An existing value's kind overrides defaultKind, so a non-null string written over a
            // stored ExpandString or DWord returns false without writing.
            RegistryValueKind kind = defaultKind;
            if (RegValueExists(key, valueName)) {
                kind = key.GetValueKind(valueName);
            }

            // A null value deletes the entry, with no error if it is absent, and reports success
            // whatever the kind.
            if (value == null) {
                key.DeleteValue(valueName, false);
                return true;
            }

            switch (kind) {
                case RegistryValueKind.String:
                    key.SetValue(valueName, value);
                    return true;
                // Store in a way which can be handled by GetRegValueAsString() above.
                case RegistryValueKind.Binary:
                    // Appending "\0" adds the two-byte terminator that GetRegValueAsString strips
                    // when reading.
                    byte[] data = Encoding.Unicode.GetBytes(value + "\0");
                    key.SetValue(valueName, data, RegistryValueKind.Binary);
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Returns <paramref name="defaultValue"/> when the value is missing or not a DWORD.
        /// </summary>
        public static int GetRegValueAsInt(this RegistryKey key, string valueName, int defaultValue) {
            // A QWord value comes back boxed as long, not int, so it also falls through to
            // defaultValue.
            object value = key.GetValue(valueName);
            return value is int intValue ? intValue : defaultValue;
        }

        public static bool RegValueExists(this RegistryKey key, string valueName) {
            if (key.GetValue(valueName) == null) {
                return false;
            }
            return true;
        }
    }
}
