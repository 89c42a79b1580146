/*
 * Tests the clients that MozillaProvider lists, using a registry install key, a profiles.ini with
 * one relative and one absolute profile, and prefs.js files written under a temporary APPDATA.
 * Setup builds all of this and creates the provider by reflection. The tests then read prefs.js
 * back through Identity, which maps one identity's preference names to their raw values, and
 * through FileOf, which turns a quoted sig_file value into a path. Signature HTML files are
 * expected under the temporary programdata folder. The last two tests drive PreferenceEnumerator
 * and ProcessRunner directly, and Dispose restores both variables and deletes the registry key and
 * the temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using pelnerix;
using pelnerix.Models;
using Xunit;

namespace Pelnerix.Tests
{
    /// <summary>
    /// Thunderbird/Postbox through MozillaProvider, on profiles and prefs.js files made here.
    /// </summary>
    public class MozillaClientTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "mozilla-" + Guid.NewGuid().ToString("N"));
        private readonly string oldAppData = Environment.GetEnvironmentVariable("APPDATA");
        private readonly string oldProgramData = Environment.GetEnvironmentVariable("programdata");
        /// <summary>
        /// Set by Setup so that Dispose deletes only the key a test created; it stays null when
        /// Setup is never called.
        /// </summary>
        private string regPath;

        /// <summary>
        /// id1 already has a signature of its own (an absolute and a relative sig_file, with attach
        /// off), while id2 has only an email; the two uninstall cases depend on this difference.
        /// </summary>
        private const string Prefs1 =
            "// Mozilla User Preferences\n" +
            "user_pref(\"mail.identity.id1.fullName\", \"Ann Smith\");\n" +
            "user_pref(\"mail.identity.id1.attach_signature\", false);\n" +
            "user_pref(\"mail.identity.id1.sig_file\", \"C:\\\\Users\\\\ann\\\\old.txt\");\n" +
            "user_pref(\"mail.identity.id1.sig_file-rel\", \"[ProfD]old.txt\");\n" +
            "user_pref(\"mail.identity.id1.useremail\", \"ann@example.com\");\n" +
            "user_pref(\"mail.identity.id2.useremail\", \"bob@example.com\");\n";

        public MozillaClientTests()
        {
            Environment.SetEnvironmentVariable("APPDATA", Path.Combine(root, "appdata"));
            // The store path is written as %programdata%; Linux names are case-sensitive.
            Environment.SetEnvironmentVariable("programdata", Path.Combine(root, "programdata"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("APPDATA", oldAppData);
            Environment.SetEnvironmentVariable("programdata", oldProgramData);
            if (regPath != null)
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                    hklm.DeleteSubKeyTree(regPath, false);
            Directory.Delete(root, true);
        }

        /// <summary>
        /// One relative profile holding prefs1, one absolute profile holding a third identity.
        /// </summary>
        private IEmailClient Setup(string name, string key, string prefs1 = Prefs1)
        {
            regPath = key;
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (var main = hklm.CreateSubKey(key + "\\1.0 (x64 en-US)\\Main"))
                main.SetValue("PathToExe", @"C:\Program Files\" + name + @"\" + name + ".exe");
            string folder = Path.Combine(root, "appdata", name);
            string absolute = Path.Combine(root, "elsewhere");
            Directory.CreateDirectory(Path.Combine(folder, "Profiles", "a.default"));
            Directory.CreateDirectory(absolute);
            // Profile0 is relative to the folder and Profile1 is absolute; the InstallABC section
            // also names the relative profile as the default.
            File.WriteAllText(Path.Combine(folder, "profiles.ini"),
                "[General]\r\nStartWithLastProfile=1\r\n\r\n[Profile0]\r\nName=default\r\nIsRelative=1\r\nPath=Profiles/a.default\r\nDefault=1\r\n\r\n" +
                "[Profile1]\r\nName=other\r\nIsRelative=0\r\nPath=" + absolute + "\r\n\r\n[InstallABC]\r\nDefault=Profiles/a.default\r\n");
            File.WriteAllText(Path.Combine(folder, "Profiles", "a.default", "prefs.js"), prefs1);
            // The absolute profile holds a third identity, which is listed after both identities
            // of the relative profile.
            File.WriteAllText(Path.Combine(absolute, "prefs.js"), "user_pref(\"mail.identity.id1.useremail\", \"cy@example.com\");\n");

            var type = typeof(BaseEmailClient).Assembly.GetType("pelnerix.ViewModel.MozillaProvider");
            // The provider is looked up by its full type name and created with nonPublic set to
            // true, which also allows a non-public constructor.
            var provider = (IEmailProvider)Activator.CreateInstance(type, true);
            // First throws if the provider lists no client with this name.
            return provider.Clients.First(c => c.Name == name);
        }

        private string PrefsPath(string name) => Path.Combine(root, "appdata", name, "Profiles", "a.default", "prefs.js");

        /// <summary>
        /// The identity's prefs as the mail program reads them: name (after "mail.identity.idN.") to raw value.
        /// </summary>
        private static Dictionary<string, string> Identity(string prefsPath, string id) =>
            File.ReadAllLines(prefsPath).Select(l => Regex.Match(l, "^user_pref\\(\"mail\\.identity\\." + id + "\\.([^\"]+)\", (.*)\\);$"))
                .Where(m => m.Success).ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);

        /// <summary>
        /// Strips the surrounding quotes and turns the doubled backslashes of the stored string
        /// into single ones, so a value "C:\\x" becomes C:\x.
        /// </summary>
        private static string FileOf(string sigFile) => sigFile.Trim('"').Replace("\\\\", "\\");

        [Theory]
        [InlineData("Thunderbird", @"SOFTWARE\Mozilla\Mozilla Thunderbird", (int)StatisticsIds.Thunderbird)]
        [InlineData("Postbox", @"SOFTWARE\Postbox\Postbox", (int)StatisticsIds.Postbox)]
        public void Provider_lists_identities_of_all_profiles_by_email(string name, string key, int statisticsId)
        {
            var client = Setup(name, key);
            // Accounts are named by useremail and listed profile by profile in file order, with
            // the relative profile first.
            Assert.Equal(new[] { "ann@example.com", "bob@example.com", "cy@example.com" }, client.Accounts.Select(a => a.Name));
            // The first DisplayName combines id1's fullName and useremail prefs.
            Assert.Equal("Ann Smith (ann@example.com)", client.Accounts[0].DisplayName);
            Assert.Equal(statisticsId, client.StatisticsId);
            // The process name is the file name of PathToExe without its extension.
            Assert.Equal(name, client.Process.ProcessName);
        }

        [Fact]
        public void Install_points_identity_at_html_file_with_reply_and_forward_flags()
        {
            var client = Setup("Thunderbird", @"SOFTWARE\Mozilla\Mozilla Thunderbird");
            // The slash is dropped from the file name, so Sales/EU becomes SalesEU.html.
            var definition = new SignatureDefinition { Name = "Sales/EU", HTML = "<b>Ann</b>", ForReplies = true, ForForwards = false };
            Assert.True(client.InstallSignature(client.Accounts[0], definition));

            var id1 = Identity(PrefsPath("Thunderbird"), "id1");
            Assert.Equal("true", id1["attach_signature"]);
            Assert.Equal("true", id1["htmlSigFormat"]);
            Assert.Equal("true", id1["sig_on_reply"]);
            Assert.Equal("false", id1["sig_on_fwd"]);
            // Install removes sig_file-rel, so the old relative path no longer sits beside the new
            // sig_file.
            Assert.False(id1.ContainsKey("sig_file-rel"));
            // GetFullPath normalizes the written path before it is compared with the expected
            // location under programdata.
            Assert.Equal(Path.Combine(root, "programdata", "jalnezo", "pelnerix", "signatures", "Thunderbird", "SalesEU.html"), Path.GetFullPath(FileOf(id1["sig_file"])));
            Assert.Equal("<b>Ann</b>", File.ReadAllText(FileOf(id1["sig_file"])));
            Assert.Equal("SalesEU.html", definition.SignatureFileName);
            // Only the chosen identity changes; id2 still has no sig_file.
            Assert.False(Identity(PrefsPath("Thunderbird"), "id2").ContainsKey("sig_file"));
        }

        [Fact]
        public void Rename_moves_file_and_repoints_identity_unless_name_is_taken()
        {
            var client = Setup("Thunderbird", @"SOFTWARE\Mozilla\Mozilla Thunderbird");
            var first = new SignatureDefinition { Name = "One", HTML = "<i>1</i>" };
            var second = new SignatureDefinition { Name = "Two", HTML = "<i>2</i>" };
            client.InstallSignature(client.Accounts[0], first);
            client.InstallSignature(client.Accounts[1], second);

            // Renaming to a name that another installed signature uses returns false; the same
            // definition is then renamed to a free name.
            Assert.False(client.UpdateNameSignature(client.Accounts[0], "One", "Two", first));
            Assert.True(client.UpdateNameSignature(client.Accounts[0], "One", "Renamed", first));

            string sigFile = FileOf(Identity(PrefsPath("Thunderbird"), "id1")["sig_file"]);
            Assert.Equal("Renamed.html", Path.GetFileName(Path.GetFullPath(sigFile)));
            Assert.Equal("<i>1</i>", File.ReadAllText(sigFile));
            // The old file is moved rather than copied.
            Assert.False(File.Exists(sigFile.Replace("Renamed", "One")));
            Assert.Equal("<i>2</i>", File.ReadAllText(FileOf(Identity(PrefsPath("Thunderbird"), "id2")["sig_file"])));
        }

        [Theory]
        [InlineData(0, "id1")] // had a signature file of its own
        [InlineData(1, "id2")] // had no signature prefs: uninstall only removes lines
        public void Uninstall_restores_identity_prefs_from_before_install(int account, string id)
        {
            var client = Setup("Thunderbird", @"SOFTWARE\Mozilla\Mozilla Thunderbird");
            // The prefs taken before install are compared after uninstall as sorted pairs, so line
            // order does not matter.
            var before = Identity(PrefsPath("Thunderbird"), id);
            var definition = new SignatureDefinition { Name = "One", HTML = "<i>1</i>", ForReplies = false };
            client.InstallSignature(client.Accounts[account], definition);
            string sigFile = FileOf(Identity(PrefsPath("Thunderbird"), id)["sig_file"]);

            Assert.True(client.UninstallSignature(client.Accounts[account], definition));
            Assert.Equal(before.OrderBy(p => p.Key), Identity(PrefsPath("Thunderbird"), id).OrderBy(p => p.Key));
            // The HTML file that install wrote is deleted.
            Assert.False(File.Exists(sigFile));
        }

        [Fact]
        public void Malformed_line_is_skipped_on_detection_and_leaves_prefs_unchanged_on_install()
        {
            // The quote inside the appended id2 value is unbalanced, so this line does not parse
            // as a preference.
            string prefs = Prefs1 + "user_pref(\"mail.identity.id2.htmlSigText\", \"Hi\", there\");\n";
            var client = Setup("Thunderbird", @"SOFTWARE\Mozilla\Mozilla Thunderbird", prefs);
            // There are still three accounts, because detection skips the bad line.
            Assert.Equal(3, client.Accounts.Count);

            var definition = new SignatureDefinition { Name = "One", HTML = "<i>1</i>" };
            // Install on id2 fails as a whole: prefs.js stays exactly as written, and no HTML file
            // is created.
            Assert.False(client.InstallSignature(client.Accounts[1], definition));
            Assert.Equal(prefs, File.ReadAllText(PrefsPath("Thunderbird")));
            Assert.False(File.Exists(Path.Combine(root, "programdata", "jalnezo", "pelnerix", "signatures", "Thunderbird", "One.html")));
        }

        [Fact]
        public void Preference_is_added_to_an_empty_prefs_file()
        {
            string path = Path.Combine(root, "prefs.js");
            Directory.CreateDirectory(root);
            File.WriteAllText(path, "");
            using (var prefs = new PreferenceEnumerator(path, "Thunderbird"))
            {
                // ReplaceIfPreference returns false when no line holds the preference, and after
                // SaveChanges the file contains that preference as its single user_pref line.
                Assert.False(prefs.ReplaceIfPreference(new Preference { FullName = "mail.identity.id1.sig_on_fwd", Value = "true" }));
                prefs.SaveChanges();
            }
            Assert.Equal(new[] { "user_pref(\"mail.identity.id1.sig_on_fwd\", true);" }, File.ReadAllLines(path));
        }

        [Fact]
        public void Program_closed_without_asking_is_started_again_by_restart()
        {
            var client = Setup("Thunderbird", @"SOFTWARE\Mozilla\Mozilla Thunderbird");
            // The launcher logs each start, then runs a 1 s program under its own name (Mono names a script's process after its shell).
            string name = "tb" + Guid.NewGuid().ToString("N").Substring(0, 8), launcher = Path.Combine(root, name);
            Directory.CreateDirectory(Path.Combine(root, "bin"));
            File.Copy("/bin/sleep", Path.Combine(root, "bin", name));
            File.WriteAllText(launcher, "#!/bin/sh\necho >> \"$0.log\"\nexec \"${0%/*}/bin/" + name + "\" 1\n");
            Process.Start("chmod", $"+x \"{launcher}\" \"{Path.Combine(root, "bin", name)}\"").WaitForExit();
            var runner = new ProcessRunner(launcher, true);

            // Start the process, then wait up to 5 s for it to appear.
            Assert.True(runner.Start() && SpinWait.SpinUntil(runner.IsRunning, 5000));
            // Close itself shows WPF dialogs when this fails, so its automatic step is called.
            Assert.True((bool)typeof(ProcessRunner).GetMethod("CloseAll", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(runner, new object[] { client }));
            // Two log lines mean the launcher ran once from Start and once from Restart.
            Assert.True(runner.Restart());
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllLines(launcher + ".log").Length == 2, 5000));
        }
    }
}
