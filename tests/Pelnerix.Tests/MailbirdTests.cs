/*
 * Tests MailbirdEmailClient against a SQLite store created under a temporary data folder, with a
 * LocalMachine registry key supplying the version. Client() creates the SenderIdentities table
 * with rows 7 and 8 and then finds the client through OutlookTests.Detect. Install, rename and
 * removal are checked on the Signature column of row 7, while row 8 must keep its seeded value.
 * Dispose restores XDG_DATA_HOME and deletes the key.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using pelnerix.Models;
using Xunit;

namespace Pelnerix.Tests
{
    // Mailbird as EmailClientReader finds it; %LOCALAPPDATA% comes from GetFolderPath, i.e. XDG_DATA_HOME on Mono.
    public class MailbirdTests : IDisposable
    {
        /// <summary>
        /// A new folder for each instance, so a test has no store unless it calls Client().
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "mailbird-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        /// <summary>
        /// Both Sql and Client use this path, which sits inside the temporary data folder.
        /// </summary>
        private string Db => Path.Combine(_data, "Mailbird", "Store", "Store.db");

        public MailbirdTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
            using (var key = Registry.LocalMachine.CreateSubKey(@"Software\Mailbird"))
                key.SetValue("Version", "2.9");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldData);
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Mailbird", false);
        }

        private object Sql(string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + Db + ";"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        private MailbirdEmailClient Client()
        {
            // The folder must exist before the connection opens, because SQLite creates the
            // database file but not the directories above it.
            Directory.CreateDirectory(Path.GetDirectoryName(Db));
            // This creates the table, so each test calls Client() at most once.
            Sql("CREATE TABLE SenderIdentities(Id INTEGER PRIMARY KEY, Name TEXT, Email TEXT, Signature TEXT);" +
                "INSERT INTO SenderIdentities VALUES(7, 'Ann', 'ann@x.org', 'mine'), (8, 'Bob', 'bob@x.org', 'his')");
            return OutlookTests.Detect().OfType<MailbirdEmailClient>().First();
        }

        /// <summary>
        /// Only KeyHTML is set, and that is the text install writes into the identity's Signature
        /// column.
        /// </summary>
        private static SignatureDefinition Definition() => new SignatureDefinition { Name = "Sig", KeyHTML = "<p>key</p>" };

        [Fact]
        public void Detection_lists_the_sender_identities()
        {
            var client = Client();
            Assert.Equal(("Mailbird", "2.9"), (client.Name, client.Version));
            // Each account is named by its email, displayed as name plus email in parentheses, and
            // carries the row Id as ProfileNum.
            Assert.Equal(new[] { "ann@x.org|Ann (ann@x.org)|7", "bob@x.org|Bob (bob@x.org)|8" },
                client.Accounts.Select(a => a.Name + "|" + a.DisplayName + "|" + a.ProfileNum));
        }

        [Fact]
        public void Install_writes_the_signature_of_that_identity_only()
        {
            var client = Client();
            var definition = Definition();
            Assert.True(client.InstallSignature(client.Accounts[0], definition));
            Assert.Equal("<p>key</p>", Sql("SELECT Signature FROM SenderIdentities WHERE Id = 7"));
            Assert.Equal("his", Sql("SELECT Signature FROM SenderIdentities WHERE Id = 8"));
            // Install also writes back into the definition that was passed in.
            Assert.Equal("-", definition.SignatureFileName);
        }

        [Fact]
        public void Rename_keeps_the_installed_signature()
        {
            var client = Client();
            client.InstallSignature(client.Accounts[0], Definition());
            // Rename is given a fresh definition and leaves the stored HTML unchanged.
            Assert.True(client.UpdateNameSignature(client.Accounts[0], "Sig", "New", Definition()));
            Assert.Equal("<p>key</p>", Sql("SELECT Signature FROM SenderIdentities WHERE Id = 7"));
        }

        [Fact]
        public void Removal_empties_the_signature()
        {
            var client = Client();
            client.InstallSignature(client.Accounts[0], Definition());
            // A null account returns false instead of throwing, and row 7 is left for the real
            // removal that follows.
            Assert.False(client.UninstallSignature(null, Definition()));
            Assert.True(client.UninstallSignature(client.Accounts[0], Definition()));
            // Removal stores an empty string, not NULL.
            Assert.Equal("", Sql("SELECT Signature FROM SenderIdentities WHERE Id = 7"));
        }

        [Fact]
        public void Without_a_store_it_is_listed_with_no_accounts()
        {
            // Client() is not called here, so the store file does not exist.
            var client = OutlookTests.Detect().OfType<MailbirdEmailClient>().First();
            Assert.Empty(client.Accounts);
        }
    }
}
