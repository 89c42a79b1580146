/*
 * Checks the RegistryKey extension methods from pelnerix.Utilities on throwaway keys under the
 * current user's PelnerixTests key. One theory writes a string into a new value of a given kind,
 * rewrites it, and then deletes it by writing null. The other test reads DWORD, expandable and
 * multi-string values through the string and int getters.
 */
using System;
using Microsoft.Win32;
using pelnerix.Utilities;
using Xunit;

namespace Pelnerix.Tests
{
    public class RegistryHelperTests
    {
        /// <summary>
        /// Each call creates a random subkey, so tests never share values.
        /// </summary>
        private static RegistryKey NewKey() => Registry.CurrentUser.CreateSubKey(@"Software\PelnerixTests\" + Guid.NewGuid().ToString("N"));

        // A new value takes the default kind; a rewrite keeps the kind the value already has.
        [Theory]
        [InlineData(RegistryValueKind.String)]
        [InlineData(RegistryValueKind.Binary)]
        public void String_round_trips_in_the_kind_of_the_value(RegistryValueKind kind)
        {
            using (var key = NewKey())
            {
                // The first write creates v with the given kind; the second write asks for String
                // but keeps the kind v already has, such as Binary.
                Assert.True(key.SetRegValueFromString("v", "Signatur ä", kind));
                Assert.True(key.SetRegValueFromString("v", "second", RegistryValueKind.String));
                Assert.Equal(kind, key.GetValueKind("v"));
                Assert.Equal("second", key.GetRegValueAsString("v"));
                // Writing null removes the value and returns true.
                Assert.True(key.SetRegValueFromString("v", null));
                Assert.False(key.RegValueExists("v"));
            }
        }

        [Fact]
        public void Other_kinds_are_read_as_their_rules_say()
        {
            Environment.SetEnvironmentVariable("PELNERIX_TEST_DIR", "dir");
            using (var key = NewKey())
            {
                key.SetValue("dword", 7, RegistryValueKind.DWord);
                key.SetValue("expand", "%PELNERIX_TEST_DIR%\\x", RegistryValueKind.ExpandString);
                key.SetValue("multi", new[] { "first", "second" }, RegistryValueKind.MultiString);

                // A DWORD is not rewritten from a string and reads as empty text through the
                // string getter; a missing value gives the default passed in; the expand string
                // resolves the variable set above; a multi-string gives its first entry.
                Assert.False(key.SetRegValueFromString("dword", "8"));
                Assert.Equal(7, key.GetRegValueAsInt("dword", 0));
                Assert.Equal("", key.GetRegValueAsString("dword"));
                Assert.Equal(3, key.GetRegValueAsInt("missing", 3));
                Assert.Equal("dir\\x", key.GetRegValueAsString("expand"));
                Assert.Equal("first", key.GetRegValueAsString("multi"));
            }
        }
    }
}
