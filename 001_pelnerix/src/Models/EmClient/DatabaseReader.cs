/*
 * Lists mail accounts and edits signature snippets and default-signature settings in the mail
 * client's SQLite databases under %APPDATA%. Account rows hold a serialized object graph in their
 * value column, which SerializationAnalyzer parses to find the account name. Every method except
 * GetAccounts first backs up the database file with its -shm and -wal files, then opens its own
 * connection for that call. SetDefaults rewrites an account blob by streaming it through
 * SerializationAnalyzer.CopyStream, with the replacement Guids set before the copy.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;

namespace pelnerix.Models.EmClient
{
    /// <summary>
    /// This is an imitation of the protocol of EmClient email database files.
    /// Here won't be any attempt to explain how it works. Just make it work.
    /// </summary>
    public class DatabaseReader
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Must match the serialized class name apart from case, since ParseAccount compares it
        /// case-insensitively.
        /// </summary>
        private const string ACCOUNT_CONFIGURATION_CLASS = "MailClient.Accounts.MailAccountConfiguration";
        private const string SIGNATURES_DATABASE = "Snippets.dat";
        private const string ACCOUNTS_DATABASE = "Accounts.dat";
        private const string SQL_GET_ACCOUNTS = "select * from Accounts";
        private const string SQL_GET_SIGNATURE = "select * from Snippets where uniqueId=@uniqueId";
        private const string SQL_UPDATE_SIGNATURE = "update Snippets set name=@name, body=@body where uniqueId=@uniqueId";
        /// <summary>
        /// New rows get type 0, allowEdit 1 and a single-space styles value; the trailing select
        /// hands the new row id to ExecuteScalar.
        /// </summary>
        private const string SQL_INSERT_SIGNATURE = "insert into Snippets (uniqueId, type, name, allowEdit, body, styles) values (@uniqueId, 0, @name, 1, @body, ' '); select last_insert_rowid();";
        private const string SQL_DELETE_SIGNATURE = "delete from Snippets where uniqueId=@uniqueId";
        private const string SQL_RENAME_SIGNATURE = "update Snippets set name=@name where uniqueId=@uniqueId";
        private const string SQL_UPDATE_ACCOUNT = "update Accounts set value=@value where key=@key";
        private const string SQL_GET_ACCOUNT = "select value from Accounts where key=@key";

        /// <summary>
        /// Every database path is built from this folder, so changing it after construction
        /// redirects all later calls.
        /// </summary>
        public string DatabasesPath { get; set; }

        public DatabaseReader()
        {
            // Resolves to a folder under the user's roaming application data.
            DatabasesPath = Path.Combine(
                 Environment.ExpandEnvironmentVariables("%APPDATA%"),
                 "eM Client");
        }

        /// <summary>
        /// Copies the file next to itself, with "_bak" before the extension, and replaces any older
        /// backup. For path "X\Snippets.dat" and ".dat-wal", it copies "X\Snippets.dat-wal" to
        /// "X\Snippets_bak.dat-wal". A missing file (no -shm or -wal while the client is closed)
        /// leaves no backup of it.
        /// </summary>
        private void BackupSingleFile(string path, string extension)
        {
            string backup = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)) + "_bak" + extension;
            string original = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path)) + extension;
            // File.Copy without overwrite throws when the target exists, so the old backup is
            // deleted first.
            if (File.Exists(backup)) { File.Delete(backup); }
            if (File.Exists(original)) File.Copy(original, backup);
        }

        /// <summary>
        /// In WAL mode SQLite keeps recent changes in the -shm and -wal files, so all three files
        /// are copied when present. If any copy throws, the database is neither opened nor written.
        /// </summary>
        private void MakeDatabaseBackup(string path)
        {
            BackupSingleFile(path, ".dat");
            BackupSingleFile(path, ".dat-shm");
            BackupSingleFile(path, ".dat-wal");
        }


        /// <summary>
        /// Prepare list of imap accounts.
        /// </summary>
        public IEnumerable<IEmailAccount> GetAccounts()
        {
            var accounts = new List<IEmailAccount>();
            var ofile = Path.Combine(DatabasesPath, ACCOUNTS_DATABASE);
            // Opens the accounts database read-only, so listing takes no backup and writes
            // nothing.
            using (var connection = new SQLiteConnection($"Data Source={ofile}; Read Only=True"))
            {
                connection.Open();
                using (var query = new SQLiteCommand(SQL_GET_ACCOUNTS, connection))
                using (var reader = query.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var folder = reader["key"].ToString();
                        // The row key doubles as a profile folder name; rows without that folder
                        // are left out of the list.
                        if (Directory.Exists(Path.Combine(DatabasesPath, folder)))
                            accounts.Add(ParseAccount(folder, (byte[])reader["value"]));
                    }
                }
                return accounts;
            }
        }


        /// <summary>
        /// Deserializes the account blob and uses the configuration's accountName string as the
        /// name. If the class, the member, its reference or a string record is missing, the folder
        /// name is used instead.
        /// </summary>
        private IEmailAccount ParseAccount(string folder, byte[] accountData)
        {
            var acc = new OutlookEmailAccount();
            var analyzer = new SerializationAnalyzer();
            analyzer.Read(new MemoryStream(accountData));
            var name = folder;
            var configuration = analyzer.SerialObjectsFound.Values.OfType<ClassInfo>().FirstOrDefault(r => r.Name.Equals(ACCOUNT_CONFIGURATION_CLASS, StringComparison.InvariantCultureIgnoreCase));
            if (configuration != null)
            {
                var accountNameMember = configuration.Members.FirstOrDefault<MemberInfo>(r => r.Name.Equals($"AccountConfiguration+accountName", StringComparison.InvariantCultureIgnoreCase));
                if (accountNameMember != null && accountNameMember.ValueRefID != null)
                {
                    // ValueRefID holds the record id set by GetTypeValue; the string itself is a
                    // separate ObjectString record under that id.
                    int objectId = (int)accountNameMember.ValueRefID;
                    if (analyzer.SerialObjectsFound[objectId] is ObjectString)
                        name = (analyzer.SerialObjectsFound[objectId] as ObjectString).String;
                }
            }
            acc.Name = name;
            // ProfileName keeps the folder, which is the Accounts key that SetDefaults takes; the
            // other three names all get the resolved account name.
            acc.ProfileName = folder;
            acc.DisplayName = name;
            acc.ProfilesKey = name;
            return acc;
        }

        /// <summary>
        /// Deletes the snippet row whose uniqueId is fileName; if no such row exists, nothing is
        /// deleted.
        /// </summary>
        public void RemoveSignature(string fileName)
        {
            var ofile = Path.Combine(DatabasesPath, SIGNATURES_DATABASE);
            MakeDatabaseBackup(ofile);
            using (var connection = new SQLiteConnection($"Data Source={ofile};"))
            {
                connection.Open();
                var query = new SQLiteCommand(SQL_DELETE_SIGNATURE, connection);
                query.Parameters.AddWithValue("uniqueId", fileName);
                query.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Only the name column changes, and the uniqueId passed in is returned unchanged.
        /// </summary>
        public string RenameSignature(string fileName, string oldName, string newName)
        {
            var ofile = Path.Combine(DatabasesPath, SIGNATURES_DATABASE);
            MakeDatabaseBackup(ofile);
            using (var connection = new SQLiteConnection($"Data Source={ofile};"))
            {
                connection.Open();
                var query = new SQLiteCommand(SQL_RENAME_SIGNATURE, connection);
                query.Parameters.AddWithValue("uniqueId", fileName);
                query.Parameters.AddWithValue("name", newName);
                query.ExecuteNonQuery();
            }
            return fileName;
        }

        /// <summary>
        /// Returns true when a snippet row with this uniqueId exists. It takes a backup like the
        /// writing methods do, even though it only reads.
        /// </summary>
        public bool IsSignature(string fileName)
        {
            var ofile = Path.Combine(DatabasesPath, SIGNATURES_DATABASE);
            MakeDatabaseBackup(ofile);
            using (var connection = new SQLiteConnection($"Data Source={ofile};"))
            {
                connection.Open();
                using (var query = new SQLiteCommand(SQL_GET_SIGNATURE, connection))
                {
                    query.Parameters.AddWithValue("uniqueId", fileName);
                    using (var reader = query.ExecuteReader())
                        return reader.Read();
                }
            }
        }

        /// <summary>
        /// guid is parsed before the backup, so a malformed value throws FormatException and
        /// nothing is copied or written. The blob for key is then read, passed through CopyStream
        /// with the replacement Guids set, and written back to the same row on the same connection.
        /// </summary>
        public void SetDefaults(string key, string guid, SignatureDefinition definition)
        {
            var signatureGuid = Guid.Parse(guid);
            var ofile = Path.Combine(DatabasesPath, ACCOUNTS_DATABASE);
            MakeDatabaseBackup(ofile);
            using (var connection = new SQLiteConnection($"Data Source={ofile};"))
            {
                connection.Open();
                byte[] data;
                using (var query = new SQLiteCommand(SQL_GET_ACCOUNT, connection))
                {
                    query.Parameters.AddWithValue("key", key);
                    using (var reader = query.ExecuteReader())
                    {
                        reader.Read();
                        data = (byte[])reader["value"];
                    }
                }

                var analyzer = new SerializationAnalyzer();
                // The new-message signature is always set; forwards and replies are set only when
                // the definition asks for them.
                analyzer.SignatureForNew = signatureGuid;
                if (definition.ForForwards) analyzer.SignatureForForwards = signatureGuid;
                if (definition.ForReplies) analyzer.SignatureForReplies = signatureGuid;
                var updatedData = analyzer.CopyStream(new MemoryStream(data));
                using (var query = new SQLiteCommand(SQL_UPDATE_ACCOUNT, connection))
                {
                    query.Parameters.AddWithValue("key", key);
                    query.Parameters.AddWithValue("value", updatedData);
                    query.ExecuteNonQuery();
                }
            }

        }


        /// <summary>
        /// Updates name and body when a row with fileName as its uniqueId exists. Otherwise it
        /// inserts a row under a fresh Guid in "D" format (hyphenated, no braces) and returns that
        /// id, so callers must keep the returned value rather than fileName.
        /// </summary>
        public string SetSignature(string fileName, string name, string content)
        {
            var result = fileName;
            var ofile = Path.Combine(DatabasesPath, SIGNATURES_DATABASE);
            MakeDatabaseBackup(ofile);
            using (var connection = new SQLiteConnection($"Data Source={ofile};"))
            {
                connection.Open();
                var query = new SQLiteCommand(SQL_GET_SIGNATURE, connection);
                query.Parameters.AddWithValue("uniqueId", fileName);
                var reader = query.ExecuteReader();
                if (reader.Read())
                {
                    // The reader is closed before the next command runs on the same connection.
                    reader.Close();
                    var update = new SQLiteCommand(SQL_UPDATE_SIGNATURE, connection);
                    update.Parameters.AddWithValue("uniqueId", fileName);
                    update.Parameters.AddWithValue("name", name);
                    update.Parameters.AddWithValue("body", content);
                    update.ExecuteNonQuery();
                }
                else
                {
                    reader.Close();
                    var newId = Guid.NewGuid().ToString("D");
                    result = newId;
                    var insert = new SQLiteCommand(SQL_INSERT_SIGNATURE, connection);
                    insert.Parameters.AddWithValue("uniqueId", newId);
                    insert.Parameters.AddWithValue("name", name);
                    insert.Parameters.AddWithValue("body", content);
                    insert.ExecuteScalar();
                }
            }

            return result;
        }
    }
}
