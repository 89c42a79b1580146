/*
 * Tests account detection and signature installation of eMClientEmailClient against SQLite
 * databases built in a temporary APPDATA folder, where account records are stored in
 * BinaryFormatter form. xUnit creates a new instance for each test, so the constructor runs before
 * every test and Dispose runs after it. The constructor writes a registry open command that points
 * at an empty executable, creates an Accounts table with two rows holding the same serialized
 * record, and creates an empty Snippets table. The install tests compare the stored account bytes
 * with a fresh serialization in which only the signature guids differ, so any other byte the
 * client rewrites makes them fail. The last two tests use SerializationAnalyzer and
 * BinaryReaderAndWriter directly.
 */
using System;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using MailClient.Accounts;
using Microsoft.Win32;
using pelnerix.Models;
using pelnerix.Models.EmClient;
using Xunit;

namespace MailClient.Accounts
{
    // Account record as eM Client stores it; the extra fields add the other record kinds
    // (member reference, string/primitive/rectangular arrays, runs of nulls, boxed primitive,
    // decimal, char).
    [Serializable]
    public class AccountConfiguration
    {
        /// <summary>
        /// Private and set only by the constructor, so it is written into the serialized record as
        /// a member of the base class.
        /// </summary>
        private string accountName;
        public AccountConfiguration(string name) { accountName = name; }
    }

    /// <summary>
    /// The serialized stream records the full type name
    /// MailClient.Accounts.MailAccountConfiguration, and the decimal test finds the class by that
    /// name.
    /// </summary>
    [Serializable]
    public class MailAccountConfiguration : AccountConfiguration
    {
        /// <summary>
        /// The three guids start out different from each other, so the install test can tell which
        /// ones the client overwrote.
        /// </summary>
        public Guid signatureForNew = new Guid("11111111-1111-1111-1111-111111111111");
        public Guid signatureForReplies = new Guid("22222222-2222-2222-2222-222222222222");
        public Guid signatureForForwards = new Guid("33333333-3333-3333-3333-333333333333");
        public string displayName, note;
        public string[] aliases;
        /// <summary>
        /// items puts nulls around a boxed long, and empty holds 300 nulls, which gives the stream
        /// runs of nulls of different lengths; the byte comparison in the install test requires the
        /// client to keep them exactly.
        /// </summary>
        public object[] items = { null, null, null, 7L, null }, empty = new object[300];
        public byte[] data = { 1, 2, 3 };
        public int[,] grid = { { 1, 2 }, { 3, 4 } };
        public object boxed = 5;
        public decimal rate = 1.5m;
        /// <summary>
        /// 'é' is outside ASCII, so its encoded form takes more than one byte.
        /// </summary>
        public char initial = 'é';
        public DateTime created = new DateTime(2020, 1, 2);

        /// <summary>
        /// Each call builds a record with the same field values, and the tests rely on two fresh
        /// instances serializing to identical bytes.
        /// </summary>
        public MailAccountConfiguration(string name) : base(name)
        {
            displayName = name;
            // The null between two strings gives a string array record that contains a null entry.
            aliases = new[] { name, null, "x" };
        }
    }
}

namespace Pelnerix.Tests
{
    public class EmClientTests : IDisposable
    {
        const string CommandKey = @"SOFTWARE\Clients\Mail\eM Client\shell\open\command";
        const string AccountName = "jane@example.com";
        /// <summary>
        /// A new folder for each instance keeps one test's databases out of the next test.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "emclient-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so that Dispose can restore APPDATA after the constructor points it at root.
        /// </summary>
        readonly string appData = Environment.GetEnvironmentVariable("APPDATA");
        readonly string dataDir;

        public EmClientTests()
        {
            // acc1 matches the key of the first Accounts row; the 'gone' row gets no folder.
            dataDir = Path.Combine(root, "eM Client");
            Directory.CreateDirectory(Path.Combine(dataDir, "acc1"));
            Environment.SetEnvironmentVariable("APPDATA", root);
            var exe = Path.Combine(root, "MailClient.exe");
            // An empty file is enough here: detection reads its path from the registry command,
            // and the tests never start it.
            File.WriteAllText(exe, "");
            // Written as the key's default value (null name) without quotes; the detection theory
            // rewrites it in other forms.
            using (var key = Registry.LocalMachine.CreateSubKey(CommandKey)) key.SetValue(null, exe);

            // Execute binds @v to every statement, so both rows hold the same record; detection is
            // expected to list only acc1.
            Execute("Accounts", "create table Accounts (key TEXT, value BLOB)",
                "insert into Accounts values ('acc1', @v)", "insert into Accounts values ('gone', @v)");
            // Snippets starts empty; InstallSignature adds a row keyed by uniqueId.
            Execute("Snippets", "create table Snippets (uniqueId TEXT, type INTEGER, name TEXT, allowEdit INTEGER, body TEXT, styles TEXT)");
        }

        public void Dispose()
        {
            // Passing false means no exception is thrown if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Clients\Mail\eM Client", false);
            Environment.SetEnvironmentVariable("APPDATA", appData);
        }

        static byte[] Serialize(MailAccountConfiguration config)
        {
            // Used both to seed the database and to build the expected bytes, so the install test
            // compares output from the same formatter.
            var stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, config);
            return stream.ToArray();
        }

        // Creates the database as eM Client leaves it open: with its -shm and -wal files beside it.
        void Execute(string db, params string[] sql)
        {
            // Query opens the same path, db + ".dat" inside dataDir.
            var file = Path.Combine(dataDir, db + ".dat");
            using (var con = new SQLiteConnection($"Data Source={file};"))
            {
                con.Open();
                foreach (var s in sql)
                    using (var cmd = new SQLiteCommand(s, con))
                    {
                        // Each statement gets a freshly serialized record bound as v; statements
                        // that do not contain @v leave it unused.
                        cmd.Parameters.AddWithValue("v", Serialize(new MailAccountConfiguration(AccountName)));
                        cmd.ExecuteNonQuery();
                    }
            }
            // Written as empty files after the connection has closed; the install theory deletes
            // them for its closed case.
            File.WriteAllText(file + "-shm", "");
            File.WriteAllText(file + "-wal", "");
        }

        /// <summary>
        /// Opens a new connection for each call and returns the first column of the first row, for
        /// example a long for count(*) or a byte array for a BLOB.
        /// </summary>
        object Query(string db, string sql)
        {
            using (var con = new SQLiteConnection($"Data Source={Path.Combine(dataDir, db + ".dat")};"))
            {
                con.Open();
                return new SQLiteCommand(sql, con).ExecuteScalar();
            }
        }

        // Registry open commands usually quote the executable and pass arguments after it.
        [Theory]
        [InlineData("{0}")]
        [InlineData("\"{0}\" \"%1\"")]
        public void Detection_lists_the_account_by_its_stored_name(string command)
        {
            // The theory writes either the bare path or the quoted path followed by "%1"; both
            // forms must give exe as ExePath.
            var exe = Path.Combine(root, "MailClient.exe");
            using (var key = Registry.LocalMachine.CreateSubKey(CommandKey)) key.SetValue(null, string.Format(command, exe));
            var client = new eMClientEmailClient();
            Assert.True(client.Installed);
            Assert.Equal(exe, client.ExePath);
            // Assert.Single fails if the 'gone' row is listed as well.
            var account = Assert.Single(client.Accounts);
            Assert.Equal(AccountName, account.Name);
            Assert.Equal("acc1", account.ProfileName);
        }

        // closed: eM Client is not running, so the -shm and -wal files are gone.
        [Theory]
        [InlineData(true, false, false)]
        [InlineData(false, true, true)]
        public void Install_stores_the_snippet_and_sets_only_the_chosen_guids(bool replies, bool forwards, bool closed)
        {
            // The first case asks for replies only with the -shm and -wal files present; the
            // second asks for forwards only with them deleted. The *.dat-* pattern matches names
            // such as Accounts.dat-wal.
            if (closed)
                foreach (var file in Directory.GetFiles(dataDir, "*.dat-*")) File.Delete(file);
            var client = new eMClientEmailClient();
            var definition = new SignatureDefinition { Name = "Work", HTML = "<b>Jane</b>", ForReplies = replies, ForForwards = forwards };

            Assert.True(client.InstallSignature(client.Accounts[0], definition));

            // After install, SignatureFileName holds the snippet guid, which is then used for both
            // the query and the expected record.
            var id = Guid.Parse(definition.SignatureFileName);
            // Joining name and body in SQL checks both columns with one scalar query; the D format
            // writes the guid with hyphens.
            Assert.Equal("Work|<b>Jane</b>", Query("Snippets", $"select name || '|' || body from Snippets where uniqueId = '{id:D}'"));
            // signatureForNew is set in both cases; the other two guids change only when the
            // definition asks for them.
            var expected = new MailAccountConfiguration(AccountName) { signatureForNew = id };
            if (replies) expected.signatureForReplies = id;
            if (forwards) expected.signatureForForwards = id;
            // Same bytes as the formatter writes for the changed guids: nothing else moved.
            Assert.Equal(Serialize(expected), (byte[])Query("Accounts", "select value from Accounts where key = 'acc1'"));
            // The 'gone' row must stay exactly as seeded, so install changes only the chosen
            // account's row.
            Assert.Equal(Serialize(new MailAccountConfiguration(AccountName)), (byte[])Query("Accounts", "select value from Accounts where key = 'gone'"));
        }

        [Fact]
        public void Rename_and_removal_change_the_snippet()
        {
            var client = new eMClientEmailClient();
            var definition = new SignatureDefinition { Name = "Work", HTML = "<b>Jane</b>" };
            client.InstallSignature(client.Accounts[0], definition);
            var where = $" from Snippets where uniqueId = '{definition.SignatureFileName}'";

            // Rename updates the name column of the same uniqueId row; uninstall deletes that row,
            // so count(*) returns a long 0.
            client.UpdateNameSignature(client.Accounts[0], "Work", "Home", definition);
            Assert.Equal("Home", Query("Snippets", "select name" + where));

            client.UninstallSignature(client.Accounts[0], definition);
            Assert.Equal(0L, Query("Snippets", "select count(*)" + where));
        }

        [Fact]
        public void Decimal_reads_in_invariant_form_under_a_comma_culture()
        {
            // BinaryFormatter writes a decimal as text, and de-DE uses a comma as its decimal
            // separator, so this checks that the analyzer still reads 1.5.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var analyzer = new SerializationAnalyzer();
                analyzer.Read(new MemoryStream(Serialize(new MailAccountConfiguration(AccountName))));
                // The class record is picked from the values of SerialObjectsFound by its full
                // type name.
                var config = analyzer.SerialObjectsFound.Values.OfType<ClassInfo>().First(c => c.Name == typeof(MailAccountConfiguration).FullName);
                Assert.Equal(1.5m, config.Members.First(m => m.Name == "rate").Value);
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        // Each read echoes exactly the bytes it took, and nothing while blocked.
        [Fact]
        public void Reader_echoes_each_read_once_and_nothing_while_blocked()
        {
            var input = new MemoryStream();
            // In UTF-8 'é' takes 2 bytes and 'x' takes 1; the string "ab" takes 3 bytes (a length
            // byte plus 2), followed by two raw bytes, 'c' and the byte 9.
            using (var w = new BinaryWriter(input, Encoding.UTF8, true)) { w.Write('é'); w.Write('x'); w.Write("ab"); w.Write(new byte[] { 1, 2 }); w.Write('c'); w.Write((byte)9); }
            var output = new MemoryStream();
            // Reads from a copy of the input and echoes every consumed byte to output.
            var reader = new BinaryReaderAndWriter(new MemoryStream(input.ToArray()), output, Encoding.UTF8);
            reader.ReadChar();
            reader.Read();
            reader.Output.Flush();
            // ReadChar consumes the 2 bytes of 'é' and Read consumes the 1 byte of 'x', so exactly
            // the first 3 input bytes are echoed.
            Assert.Equal(input.ToArray().Take(3), output.ToArray());

            // After BlockCopy no read echoes anything, so the remaining 7 bytes add nothing and
            // the output length stays 3.
            reader.BlockCopy();
            reader.ReadString();
            reader.Read(new byte[2], 0, 2);
            reader.Read(new char[1], 0, 1);
            reader.ReadByte();
            reader.Output.Flush();
            Assert.Equal(3, output.Length);
        }
    }
}
