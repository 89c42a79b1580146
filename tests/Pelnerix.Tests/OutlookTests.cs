using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using pelnerix;
using pelnerix.Models;
using pelnerix.ViewModels;
using Xunit;

namespace Pelnerix.Tests
{
    // Outlook clients as EmailClientReader finds them in Mono's registry. The code names the signature
    // folder "%appdata%\..." in lower case, which on Linux only an "appdata" variable expands.
    public class OutlookTests : IDisposable
    {
        private const string Guid = "9375CFF0413111d3B88A00104B2A6676";
        private const string Wms = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem";
        private readonly string _appData = Path.Combine(Path.GetTempPath(), "outlook-" + System.Guid.NewGuid().ToString("N"));
        private readonly string _oldAppData = Environment.GetEnvironmentVariable("appdata");

        /// <summary>
        /// The variable is set per test and restored in Dispose.
        /// </summary>
        public OutlookTests() => Environment.SetEnvironmentVariable("appdata", _appData);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("appdata", _oldAppData);
            // Removes every key the tests create, including the store package key.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Office", false);
            Registry.CurrentUser.DeleteSubKeyTree(Wms, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\Local Settings", false);
        }

        /// <summary>
        /// Shared with MailbirdTests, which finds its client through the same reader.
        /// </summary>
        internal static List<IEmailClient> Detect()
        {
            // EmailClientReader is internal; Mono cannot grant friend access to ValreNia (it fails on its WPF ThemeInfo attribute).
            var type = typeof(BaseEmailClient).Assembly.GetType("pelnerix.Helper.EmailClientReader");
            object reader = type.GetMethod("getInstance").Invoke(null, null);
            var clients = (System.Collections.ObjectModel.ObservableCollection<IEmailClient>)type.GetProperty("InstalledEmailClients").GetValue(reader);
            // The reader is a single instance, so the list is cleared or clients from earlier
            // tests stay in it.
            clients.Clear();
            type.GetMethod("InitEmailClients").Invoke(reader, null);
            return clients.ToList();
        }

        /// <summary>
        /// 12.0 and 14.0 keep the account under the messaging subsystem key and ignore profile;
        /// later versions nest it under their own version and profile.
        /// </summary>
        private static string AccountKey(string version, string profile = "Outlook") => version == "12.0" || version == "14.0"
            ? Wms + @"\Profiles\Outlook\" + Guid + @"\00000002"
            : $@"SOFTWARE\Microsoft\Office\{version}\Outlook\Profiles\{profile}\{Guid}\00000002";

        private static OutlookEmailClient Setup(string version, params string[] profiles)
        {
            using (var root = Registry.LocalMachine.CreateSubKey($@"SOFTWARE\Microsoft\Office\{version}\Outlook\InstallRoot"))
                root.SetValue("Path", @"C:\Program Files\Microsoft Office\Office\");
            // No profiles given means one profile with the default name.
            foreach (var profile in profiles.DefaultIfEmpty("Outlook"))
                using (var key = Registry.CurrentUser.CreateSubKey(AccountKey(version, profile)))
                    key.SetValue("Account Name", Encoding.Unicode.GetBytes(profile + "@x.org\0"), RegistryValueKind.Binary);
            // Several clients can be listed at once, so this picks the one of this version.
            return Detect().OfType<OutlookEmailClient>().First(c => c.Version == version);
        }

        private static byte[] Value(string key, string name)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(key))
                return (byte[])k.GetValue(name);
        }

        /// <summary>
        /// "Sig One" gives 8 UTF-16 units with the NUL, 16 bytes.
        /// </summary>
        private static byte[] Utf16(string name) => Encoding.Unicode.GetBytes(name + "\0");

        private string Sig(string name) => Path.Combine(_appData, "Microsoft", "Signatures", name + ".htm");

        // Built as the add-signature page builds it: a new item's definition, flags left as they start.
        private static SignatureDefinition Definition()
        {
            // Flags stay at the values a new item starts with.
            var definition = new SignatureDefinitionItemViewModel(null).Definition;
            definition.Name = "Sig One";
            definition.HTML = "<p>one</p>";
            return definition;
        }

        public static readonly TheoryData<string, string> Versions = new TheoryData<string, string>
        { { "12.0", "Outlook 2007" }, { "14.0", "Outlook 2010" }, { "15.0", "Outlook 2013" }, { "16.0", "Outlook 2016" } };

        // 2010 and 2013 install through the 2007 and 2016 code.
        public static readonly TheoryData<string, string> InstallPaths = new TheoryData<string, string>
        { { "12.0", "Outlook 2007" }, { "16.0", "Outlook 2016" } };

        [Theory, MemberData(nameof(Versions))]
        public void Detection_lists_the_version_and_its_account(string version, string name)
        {
            var client = Setup(version);
            Assert.Equal(name, client.Name);
            Assert.True(client.Installed);
            Assert.Equal("Outlook@x.org", Assert.Single(client.Accounts).Name);
        }

        [Theory, MemberData(nameof(InstallPaths))]
        public void Install_writes_the_file_and_selects_it_for_the_account(string version, string name)
        {
            var client = Setup(version);
            var definition = Definition();
            Assert.True(client.InstallSignature(client.Accounts[0], definition), name);
            Assert.Equal("<p>one</p>", File.ReadAllText(Sig("Sig One")));
            Assert.Equal("Sig One.htm", definition.SignatureFileName);
            // The selection holds the name without ".htm".
            Assert.Equal(Utf16("Sig One"), Value(AccountKey(version), "New Signature"));
            Assert.Equal(Utf16("Sig One"), Value(AccountKey(version), "Reply-Forward Signature"));
        }

        [Theory, MemberData(nameof(InstallPaths))]
        public void Rename_moves_the_file_and_the_selection(string version, string name)
        {
            var client = Setup(version);
            var definition = Definition();
            client.InstallSignature(client.Accounts[0], definition);
            Assert.True(client.UpdateNameSignature(client.Accounts[0], "Sig One", "Sig Two", definition), name);
            Assert.False(File.Exists(Sig("Sig One")));
            Assert.Equal("<p>one</p>", File.ReadAllText(Sig("Sig Two")));
            Assert.Equal("Sig Two.htm", definition.SignatureFileName);
            Assert.Equal(Utf16("Sig Two"), Value(AccountKey(version), "New Signature"));
            Assert.Equal(Utf16("Sig Two"), Value(AccountKey(version), "Reply-Forward Signature"));
        }

        [Theory, MemberData(nameof(InstallPaths))]
        public void Removal_deletes_the_file_and_clears_the_selection(string version, string name)
        {
            var client = Setup(version);
            var definition = Definition();
            client.InstallSignature(client.Accounts[0], definition);
            Assert.True(client.UninstallSignature(client.Accounts[0], definition), name);
            Assert.False(File.Exists(Sig("Sig One")));
            Assert.Null(Value(AccountKey(version), "New Signature"));
            Assert.Null(Value(AccountKey(version), "Reply-Forward Signature"));
        }

        [Fact]
        public void Rename_onto_an_existing_name_changes_nothing()
        {
            var client = Setup("16.0");
            var definition = Definition();
            client.InstallSignature(client.Accounts[0], definition);
            File.WriteAllText(Sig("Taken"), "other");
            // The name is taken, so the file, the other file and the selection all stay as they
            // were.
            Assert.False(client.UpdateNameSignature(client.Accounts[0], "Sig One", "Taken", definition));
            Assert.Equal("other", File.ReadAllText(Sig("Taken")));
            Assert.True(File.Exists(Sig("Sig One")));
            Assert.Equal(Utf16("Sig One"), Value(AccountKey("16.0"), "Reply-Forward Signature"));
        }

        [Theory, InlineData("12.0"), InlineData("16.0")]
        public void An_account_removed_outside_the_app_fails_the_install_and_leaves_no_file(string version)
        {
            var client = Setup(version);
            // Removed after detection, so the account object is still listed.
            Registry.CurrentUser.DeleteSubKeyTree(AccountKey(version));
            // The install throws, and no signature file is left behind.
            Assert.Throws<InvalidOperationException>(() => client.InstallSignature(client.Accounts[0], Definition()));
            Assert.False(File.Exists(Sig("Sig One")));
            // Uninstall for the missing account returns false instead of throwing.
            Assert.False(client.UninstallSignature(client.Accounts[0], Definition()));
        }

        [Fact]
        public void Installing_for_an_account_of_another_profile_clears_the_previous_account()
        {
            var client = Setup("16.0", "Home", "Work");
            var home = client.Accounts.Single(a => a.Name == "Home@x.org");
            var work = client.Accounts.Single(a => a.Name == "Work@x.org");
            client.InstallSignature(home, Definition());
            // Only one account keeps the reply-forward selection: installing for the second clears
            // the first.
            Assert.True(client.InstallSignature(work, new SignatureDefinition { Name = "Sig Two", HTML = "<p>two</p>", ForReplies = false }));
            Assert.Equal(Utf16("Sig Two"), Value(AccountKey("16.0", "Work"), "Reply-Forward Signature"));
            Assert.Null(Value(AccountKey("16.0", "Home"), "Reply-Forward Signature"));
        }

        [Fact]
        public void Store_edition_is_listed_when_its_package_is_registered_and_installs_nothing()
        {
            Assert.DoesNotContain(Detect(), c => c is OutlookStoreEdition);
            // Registering the package key alone makes this edition appear.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages\Microsoft.OutlookForWindows_1.2024.1.0_x64__8wekyb3d8bbwe").Dispose();
            var store = Assert.Single(Detect().OfType<OutlookStoreEdition>());
            Assert.Equal("Outlook Store edition", store.Name);
            Assert.Equal((int)StatisticsIds.OutlookStoreEdition, store.StatisticsId);
            Assert.Empty(store.Accounts);
            // Install returns false and creates no signature folder.
            Assert.False(store.InstallSignature(new OutlookEmailAccount { Name = "a@x.org" }, Definition()));
            Assert.False(Directory.Exists(_appData));
        }
    }
}
