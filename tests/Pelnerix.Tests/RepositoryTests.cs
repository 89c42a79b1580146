/*
 * Exercises the SQLite-backed Repository in a throwaway folder. Each test points XDG_CONFIG_HOME
 * at a fresh temporary root, lets the repository create or repair its database there, and then
 * checks the file through a connection of its own. The cases cover the template copy and its
 * upgrade to version 2, the save, read, update and delete round trip, linking a later key to a
 * saved client, and recovery from a zero-byte file.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using pelnerix.Api.Repository;
using pelnerix.Models;
using Xunit;

namespace Pelnerix.Tests
{
    // Repository finds %APPDATA% through Environment.GetFolderPath, which Mono takes from XDG_CONFIG_HOME.
    public class RepositoryTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root and never
        /// sees another test's database.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "repo-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read during field initialisation, before the constructor overwrites the variable, so
        /// Dispose can restore the earlier value, null included.
        /// </summary>
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        /// <summary>
        /// The path where the repository's file is expected once the root is the config folder;
        /// Scalar and the assertions open it directly.
        /// </summary>
        private string Db => Path.Combine(_root, pelnerix.Brand.DataFolderName, "PelnerixDb.db");

        public RepositoryTests()
        {
            Directory.CreateDirectory(_root); // the data folder itself is left to the repository
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
        }

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);

        /// <summary>
        /// Runs one query on a new connection, separate from the repository's, and returns the
        /// first column of the first row, or null when there is no row.
        /// </summary>
        private object Scalar(string sql)
        {
            using (var c = new SQLiteConnection("Data Source=" + Db + ";"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c)) return cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void First_open_copies_the_template_and_upgrades_it_to_version_2()
        {
            new Repository().Dispose();
            Assert.True(File.Exists(Db));
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT version FROM DatabaseVersion WHERE id=1")));
            // COUNT of a column counts only non-null values and fails on a column that does not
            // exist. A result of 0 + 0 = 0 therefore shows that both upgrade columns exist and
            // that no client row holds a value in them.
            Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(forreplies) + COUNT(client_color) FROM Client")));
            new Repository().Dispose(); // a second open finds version 2 and leaves it
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT version FROM DatabaseVersion WHERE id=1")));
        }

        [Fact]
        public void Signatures_are_saved_read_updated_and_deleted()
        {
            using (var repo = new Repository())
            {
                var keyed = new SignatureDefinition { Client = "Outlook 2016", Email = "Work (a@x.org)", ShortEmail = "a@x.org", Name = "Keyed",
                    Key = "K-1", KeyHTML = "<p>key</p>", ClientColor = "Red", SignatureFileName = "Keyed.htm", LastUpdated = "2021-01-02", ForForwards = false };
                var file = new SignatureDefinition { Client = "Mailbird", Email = "b@x.org", ShortEmail = "b@x.org", Name = "FromFile",
                    HTML = "<p>file</p>", ClientColor = "Blue", SignatureFileName = "-", ForReplies = false };
                repo.SaveSignature(keyed);
                repo.SaveSignature(file);
                // Only the keyed definition is expected to get a Signature row and a nonzero
                // SignatureId; the keyless one keeps 0.
                Assert.NotEqual(0, keyed.SignatureId);
                Assert.Equal(0, file.SignatureId);

                var all = repo.Clients();
                Assert.Equal(new[] { "Keyed", "FromFile" }, all.Select(d => d.Name));
                var k = repo.GetClient(keyed.Id);
                // ForReplies was never set on the keyed definition, yet it is expected back as
                // true.
                Assert.Equal(("K-1", "<p>key</p>", "a@x.org", "Red", "Keyed.htm", "2021-01-02", true, false),
                    (k.Key, k.KeyHTML, k.ShortEmail, k.ClientColor, k.SignatureFileName, k.LastUpdated, k.ForReplies, k.ForForwards));
                var f = all.Single(d => d.Id == file.Id);
                // The keyless client's unset Key is expected back as an empty string.
                Assert.Equal(("", "<p>file</p>", "Mailbird", false, true), (f.Key, f.HTML, f.Client, f.ForReplies, f.ForForwards));

                k.ClientColor = "Green"; k.Name = "Renamed"; k.ForReplies = false; k.ForForwards = true; k.KeyHTML = "<p>new</p>";
                repo.SaveSignature(k);
                var u = repo.GetClient(keyed.Id);
                Assert.Equal(("Green", "Renamed", false, true, "<p>new</p>"), (u.ClientColor, u.Name, u.ForReplies, u.ForForwards, u.KeyHTML));

                repo.DeleteSignature(u);
                Assert.Null(repo.GetClient(keyed.Id));
                Assert.Equal(file.Id, repo.Clients().Single().Id);
                // Deleting the keyed client must also remove its Signature row. The keyless client
                // never had one, so the table ends empty.
                Assert.Equal(0L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM Signature")));
            }
        }

        [Theory]
        [InlineData(false, false)] // a client saved without a key
        [InlineData(true, true)]   // a client whose key was cleared and saved
        [InlineData(true, false)]  // a client whose key was replaced
        public void A_key_entered_for_a_saved_client_is_linked_to_it(bool keyed, bool keyCleared)
        {
            // In each case the final save finds the client already stored: keyless, keyed and then
            // cleared, or keyed and then replaced. Key and KeyHTML always change together.
            var def = new SignatureDefinition { Client = "Mailbird", Email = "b@x.org", Name = "Sig", Key = keyed ? "K-1" : "", KeyHTML = keyed ? "<p>old</p>" : "" };
            using (var repo = new Repository())
            {
                repo.SaveSignature(def);
                if (keyCleared)
                {
                    def.Key = def.KeyHTML = "";
                    repo.SaveSignature(def);
                }
                def.Key = "K-2"; def.KeyHTML = "<p>key</p>";
                repo.SaveSignature(def);
            }
            using (var repo = new Repository())
            {
                var read = repo.GetClient(def.Id);
                Assert.Equal(("K-2", "<p>key</p>"), (read.Key, read.KeyHTML));
            }
            // Exactly one Signature row must remain in every case, so relinking neither duplicates
            // nor leaves behind a row.
            Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM Signature")));
        }

        [Fact]
        public void An_empty_database_file_is_moved_aside_and_replaced_by_the_template()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Db));
            File.WriteAllBytes(Db, new byte[0]);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(Db), "PelnerixDb_back.db"), "older backup");
            using (var repo = new Repository())
                Assert.Empty(repo.Clients());
            // A length of 0 means the moved empty file took over the backup name and replaced the
            // older backup instead of keeping it.
            Assert.Equal(0, new FileInfo(Path.Combine(Path.GetDirectoryName(Db), "PelnerixDb_back.db")).Length);
            Assert.Equal(2L, Convert.ToInt64(Scalar("SELECT version FROM DatabaseVersion WHERE id=1")));
        }
    }
}
