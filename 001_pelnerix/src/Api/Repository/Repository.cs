/*
 * Stores client signature definitions in a local SQLite file and reads them back through one
 * connection that stays open for the repository's lifetime. The constructor first makes sure the
 * database file exists and is not zero bytes, opens the connection, then migrates older schemas up
 * to version 2. Reads join each Client row to its optional Signature row and map the result
 * through BuildDefinition. Saves write or remove the Signature row first so that its id can be
 * linked from the Client row written next. Every SQL helper attaches the shared _connection, so
 * nothing may run after Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using pelnerix.Models;
using log4net;

namespace pelnerix.Api.Repository
{
    public class Repository : IClientRepository, IDisposable
    {
        /// <summary>
        /// LEFT JOIN keeps clients that have no Signature row; both tables have an Id column, so
        /// the aliases give the two ids distinct names for BuildDefinition.
        /// </summary>
        private const string GET_CLIENT_LIST_SQL =
                    "SELECT s.*, c.*, s.Id AS signature_id, c.Id AS client_id " +
                   "FROM Client AS c LEFT JOIN Signature AS s ON c.signature_id = s.Id";

        /// <summary>
        /// The trailing SELECT last_insert_rowid() makes ExecuteScalar return the new Client id,
        /// which CreateSignature stores back on the definition.
        /// </summary>
        private const string SAVE_SIGNATURE_SQL = 
                    @"INSERT INTO Client 
                                                        (client, my_email, only_email, signature_id, custom_html, 
                                                        client_my_name, client_color, signature_file_name, last_updated, forreplies, forforwards) 
                                                    VALUES(@client, @my_email, @only_email, @signature_id, @custom_html, 
                                                         @client_my_name, @client_color, @signature_file_name, @last_updated, @forreplies, @forforwards); SELECT last_insert_rowid();";

        /// <summary>
        /// Filters on the client_id alias, which is c.Id, so the parameter is the Client row id,
        /// not a signature id.
        /// </summary>
        private const string GET_SINGLE_CLIENT_SQL =
                    "SELECT s.*, c.*, s.Id AS signature_id, c.Id AS client_id " +
                  "FROM Client AS c LEFT JOIN Signature AS s ON c.signature_id = s.Id WHERE client_id = @id";

        /// <summary>
        /// Deletes only the Client row; DeleteSignature removes any linked Signature row before
        /// running this.
        /// </summary>
        private const string DELETE_SIGNATURE_SQL = "DELETE FROM Client WHERE Id = @id";

        /// <summary>
        /// signature_id is rewritten on every update, so a Signature row created or removed for an
        /// existing client is linked or unlinked here.
        /// </summary>
        private const string UPDATE_SIGNATURE_SQL = @"UPDATE Client SET client = @client, my_email = @myEmail, only_email = @onlyEmail, 
                                                      signature_id = @signature_id, custom_html = @customHtml, client_my_name = @name, client_color = @client_color, 
                                                    signature_file_name = @signature_file_name, last_updated = @last_updated, forreplies = @forreplies,
                                                    forforwards = @forforwards
                                                WHERE Id = @id";

        //Database checking and updating/fixing
        private const string CHECK_TABLE_SQL = "SELECT name FROM sqlite_master WHERE type='table' AND name='DatabaseVersion'";
        /// <summary>
        /// Read by UpdateStructure; the version row always uses id 1.
        /// </summary>
        private const string CHECK_DATABASE_VERSION_SQL = @"SELECT version FROM DatabaseVersion WHERE id=1";
        /// <summary>
        /// This column and the next two are added only to files that have no DatabaseVersion table
        /// yet.
        /// </summary>
        private const string ADD_COLUMN_SQL = @"ALTER TABLE Client ADD COLUMN client_color VARCHAR(512)";
        private const string ADD_COLUMN_FILENAME_SQL = @"ALTER TABLE Client ADD COLUMN signature_file_name TEXT";
        private const string ADD_COLUMN_LASTUPDATE_SQL = @"ALTER TABLE Client ADD COLUMN last_updated VARCHAR(255)";
        /// <summary>
        /// This column and forforwards are added only when the stored version is 1.
        /// </summary>
        private const string ADD_COLUMN_FOR_REPLIES_SQL = @"ALTER TABLE Client ADD COLUMN forreplies INT";
        private const string ADD_COLUMN_FOR_FORWARDS_SQL = @"ALTER TABLE Client ADD COLUMN forforwards INT";
        /// <summary>
        /// Has no WHERE clause, so every existing client is switched on for both replies and
        /// forwards during the version 1 to 2 step.
        /// </summary>
        private const string UPDATE_FORWARDS_VALUES_SQL = @"UPDATE Client SET forreplies = 1, forforwards = 1";

        /// <summary>
        /// Created together with the version 1 row, so a file that passes through CreateTables is
        /// then moved on to version 2 by the same UpdateStructure call.
        /// </summary>
        private const string CREATE_TABLE_SQL = @"CREATE TABLE DatabaseVersion (
                                                    id INT PRIMARY KEY,
                                                    version INT NOT NULL);";
        private const string INSERT_VERSION_NUMBER_SQL = @"INSERT INTO DatabaseVersion(id, version) VALUES(1,1)";

        private const string UPDATE_VERSION_NUMBER_SQL = @"UPDATE DatabaseVersion SET version = @version WHERE id=1";

        /// <summary>
        /// The trailing backslash lets the database file name be appended directly, as in AppPath +
        /// "PelnerixDb.db".
        /// </summary>
        private readonly string AppPath = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" +
                                        Brand.DataFolderName + "\\";
        /// <summary>
        /// One static logger for all instances, named after the declaring type.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private bool disposed;
        /// <summary>
        /// Opened in the constructor and shared by every command; released only by Dispose(true).
        /// </summary>
        protected SQLiteConnection _connection;

        /// <summary>
        /// The order is required: CheckDatabase must place a non-empty file before Open, and
        /// UpdateStructure needs the open connection.
        /// </summary>
        public Repository()
        {
            log.Info("Initializing repository");
            // Failures here are logged and swallowed, so the constructor goes on to open whatever
            // file is present.
            CheckDatabase();
            log.Info("Opening connection");
            string dbName = AppPath + "PelnerixDb.db";
            _connection = new SQLiteConnection("Data Source=" + dbName + ";");
            _connection.Open();
            log.Info("Opening connection " + dbName);

            // Exceptions from the migration are not caught and propagate out of the constructor.
            UpdateStructure();

            log.Info("Structure updated");
        }

        /// <summary>
        /// Returns a new collection on every call; if a read error occurs it is logged and the rows
        /// read so far are returned, possibly none.
        /// </summary>
        public ObservableCollection<SignatureDefinition> Clients()
        {
            ObservableCollection<SignatureDefinition> list = new ObservableCollection<SignatureDefinition>();

            try
            {
                using (SQLiteDataReader reader = SelectSqlCommand(GET_CLIENT_LIST_SQL))
                {
                    foreach (DbDataRecord record in reader)
                    {
                        list.Add(BuildDefinition(record));
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error reading signature list from the database", e);
            }

            return list;
        }

        /// <summary>
        /// Only definition.Id and SignatureId are used; a SignatureId of 0 means there is no
        /// Signature row to delete.
        /// </summary>
        public void DeleteSignature(SignatureDefinition definition)
        {
            log.Info(string.Format("Deleting signature: {0}", definition.Id));
            if (definition.SignatureId != 0)
            {
                RemoveSignature(definition.SignatureId);
            }

            using (SQLiteCommand command =
                        new SQLiteCommand { CommandText = DELETE_SIGNATURE_SQL })
            {
                command.Parameters.AddWithValue("@id", definition.Id);
                ExecSqlCommand(command);
                log.Info(string.Format("Command executed delete: {0}", definition.Id));
            }
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag turns repeated calls into no-ops, so the connection is disposed at
        /// most once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                log.Info("Disposing connection");
                // Free other state (managed objects).
                _connection.Dispose();
            }
            disposed = true;
        }

        /// <summary>
        /// Returns the first matching row mapped through BuildDefinition; returns null both when no
        /// row matches and when the read throws.
        /// </summary>
        public SignatureDefinition GetClient(int id)
        {
            try
            {
                using (SQLiteCommand sqlCommand =
                    new SQLiteCommand()
                    {
                        CommandText = GET_SINGLE_CLIENT_SQL
                    })
                {
                    sqlCommand.Parameters.AddWithValue("@id", id);

                    using (SQLiteDataReader reader = SelectSqlCommand(sqlCommand))
                    {
                        foreach (DbDataRecord record in reader)
                        {
                            return BuildDefinition(record);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(string.Format("Error reading signature {0} from the database", id), e);
            }
            return null;
        }

        /// <summary>
        /// An existing SignatureId with a blank Key deletes that Signature row and resets SignatureId
        /// to 0; otherwise its HTML is updated. Without a SignatureId, a Signature row is inserted
        /// only when KeyHTML is not blank. The new id is stored on the definition before the client
        /// row is written, so CreateSignature or Update can link it. Finally, Id 0 inserts a client
        /// and anything else updates it.
        /// </summary>
        public void SaveSignature(SignatureDefinition signature)
        {
            log.Info(string.Format("Save signature: {0}", signature.Id));

            // A nonzero SignatureId means a Signature row is already linked to this client.
            if (signature.SignatureId != 0)
            {
                if (string.IsNullOrWhiteSpace(signature.Key))
                {
                    log.Info(string.Format("Signature key was existing, becase key is not existing removing: {0}", signature.SignatureId));
                    RemoveSignature(signature.SignatureId);
                    signature.SignatureId = 0;
                }
                else
                {
                    log.Info(string.Format("Signature key was existing, updating: {0}", signature.SignatureId));
                    UpdateSignature(signature.Key, signature.KeyHTML, signature.SignatureId);
                }
            }
            else
            {
                log.Info("New signature key created, keyHTML is filled");
                // When KeyHTML is blank, SignatureId stays 0, and Update or CreateSignature then
                // write NULL into signature_id.
                if (!string.IsNullOrWhiteSpace(signature.KeyHTML))
                {
                    signature.SignatureId = SaveSignatureToDb(signature);
                    log.Info(string.Format("New signature key created: {0}", signature.SignatureId));
                }
            }

            if (signature.Id != 0)
            {
                log.Info(string.Format("Update client: {0}", signature.Id));
                Update(signature);
            }
            else
            {
                log.Info("Create new client");
                CreateSignature(signature);
            }
        }

        /// <summary>
        /// Handles two cases: a missing file is copied from the template next to the executing
        /// assembly, and a zero-length file is renamed to a backup before being replaced by a fresh
        /// copy.
        /// </summary>
        private void CheckDatabase()
        {
            try
            {
                string dbName = AppPath + "PelnerixDb.db";
                // CreateDirectory is needed on first run because File.Copy does not create the
                // target folder.
                if (!File.Exists(dbName))
                {
                    log.Info("Missing databse in location " + dbName);
                    Directory.CreateDirectory(AppPath);
                    CreateDatabase(dbName);
                }

                //Check and recreate broken database (compiles, but not works) with a backup
                FileInfo dbFileInfo = new FileInfo(dbName);
                log.Info("Checking database size: " + dbName);
                if (dbFileInfo.Length == 0)
                {
                    log.Info("Database is empty: " + dbName);
                    // For example, ...\PelnerixDb.db is moved to ...\PelnerixDb_back.db.
                    string dbNameBackup = Path.Combine(Path.GetDirectoryName(dbName), $"{Path.GetFileNameWithoutExtension(dbName)}_back{Path.GetExtension(dbName)}");
                    // File.Move fails if the target exists, so an older backup is deleted first;
                    // only the latest empty file is kept.
                    if (File.Exists(dbNameBackup))
                    {
                        File.Delete(dbNameBackup);
                        log.Info("Database file deleted: " + dbName);
                    }

                    File.Move(dbName, dbNameBackup);
                    CreateDatabase(dbName);
                }
            }
            catch (Exception e)
            {
                log.Error("Error checking or recreating the database", e);
            }
        }

        /// <summary>
        /// File.Copy without overwrite throws if fileName exists, so callers only call this after
        /// the file is missing or has been moved away.
        /// </summary>
        private void CreateDatabase(string fileName)
        {
            File.Copy(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PelnerixDb.db"), fileName);
            log.Info("Database copied into: " + fileName);
        }

        /// <summary>
        /// Returns the single scalar parsed as an int, or 0 when the query returns no row, e.g. a
        /// missing version row reads as version 0.
        /// </summary>
        private int ExecScalar(SQLiteCommand sqlCommand)
        {
            sqlCommand.Connection = _connection;

            object scalar = sqlCommand.ExecuteScalar();

            if (scalar != null)
            {
                return int.Parse(scalar.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Migrates in sequence within one call: a file without DatabaseVersion gets the three
        /// columns and version 1, then version 1 gets the two bool columns and becomes version 2. A
        /// file already at version 2 is left alone.
        /// </summary>
        private void UpdateStructure()
        {
            log.Info("Checking database version");
            using (SQLiteCommand sqlCommand = new SQLiteCommand(CHECK_TABLE_SQL))
            {
                using (SQLiteDataReader reader = SelectSqlCommand(sqlCommand))
                {
                    // No row from sqlite_master means the version table does not exist.
                    if (!reader.Read())
                    {
                        log.Info("Old structure, no version table, updating");
                        CreateTables();
                    }
                }
            }
            using (SQLiteCommand versionSqlCommand = new SQLiteCommand(CHECK_DATABASE_VERSION_SQL))
            {
                int version = ExecScalar(versionSqlCommand);
                log.Info(string.Format("Checking databse version: {0}", version));
                // Only version 1 is migrated; any other value, including 0 from a missing row,
                // skips CreateBoolFields.
                if (version == 1)
                {
                    log.Info("Creta additional fields");
                    CreateBoolFields();
                }

            }

        }

        private void SetDatabaseVersion(int number)
        {
            using (SQLiteCommand sqlCommand = new SQLiteCommand(UPDATE_VERSION_NUMBER_SQL))
            {
                sqlCommand.Parameters.AddWithValue("@version", number);
                ExecSqlCommand(sqlCommand);
                log.Info(string.Format("Database version set to: {0}", number));
            }
        }

        /// <summary>
        /// The columns are added first, then filled, then the version is raised, so the version
        /// reaches 2 only after all three statements have succeeded.
        /// </summary>
        private void CreateBoolFields()
        {
            using (SQLiteCommand sqlCommand = new SQLiteCommand(ADD_COLUMN_FOR_REPLIES_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Added replies column");
            }

            using (SQLiteCommand sqlCommand = new SQLiteCommand(ADD_COLUMN_FOR_FORWARDS_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Added forwards column");
            }

            using (SQLiteCommand sqlCommand = new SQLiteCommand(UPDATE_FORWARDS_VALUES_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Fixed values");
            }
            SetDatabaseVersion(2);
        }

        /// <summary>
        /// The ALTER TABLE statements fail if a column already exists, so this runs only when
        /// CHECK_TABLE_SQL found no DatabaseVersion table.
        /// </summary>
        private void CreateTables()
        {
            using (SQLiteCommand sqlCommand = new SQLiteCommand(ADD_COLUMN_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Added colors column");
            }

            using (SQLiteCommand sqlCommand = new SQLiteCommand(ADD_COLUMN_FILENAME_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Added filename column");
            }

            using (SQLiteCommand sqlCommand = new SQLiteCommand(ADD_COLUMN_LASTUPDATE_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Added last update column");
            }

            using (SQLiteCommand sqlCommand = new SQLiteCommand(CREATE_TABLE_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Version table created");
            }

            using (SQLiteCommand sqlCommand = new SQLiteCommand(INSERT_VERSION_NUMBER_SQL))
            {
                ExecSqlCommand(sqlCommand);
                log.Info("Version table filled initially");
            }
        }

        /// <summary>
        /// Convenience overload that wraps raw SQL text in a command and delegates to the overload
        /// below.
        /// </summary>
        private SQLiteDataReader SelectSqlCommand(string sqlCommand)
        {
            using (SQLiteCommand command = new SQLiteCommand(sqlCommand))
            {
                return SelectSqlCommand(command);
            }
        }

        /// <summary>
        /// The caller owns the returned reader and must dispose it; the callers in this class do so
        /// with using blocks.
        /// </summary>
        private SQLiteDataReader SelectSqlCommand(SQLiteCommand sqlCommand)
        {
            sqlCommand.Connection = _connection;



            return sqlCommand.ExecuteReader();
        }

        /// <summary>
        /// Same as the overload below but runs on the connection passed in rather than the shared
        /// one.
        /// </summary>
        private int ExecSqlCommand(SQLiteConnection conn, SQLiteCommand sqlCommand)
        {
            sqlCommand.Connection = conn;

            object scalar = sqlCommand.ExecuteScalar();

            if (scalar != null)
            {
                return int.Parse(scalar.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Used both for statements with no result, which give 0, and for INSERT … SELECT
        /// last_insert_rowid(), which gives the new row id.
        /// </summary>
        private int ExecSqlCommand(SQLiteCommand sqlCommand)
        {
            sqlCommand.Connection = _connection;

            object scalar = sqlCommand.ExecuteScalar();

            if (scalar != null)
            {
                return int.Parse(scalar.ToString());
            }

            return 0;
        }

        /// <summary>
        /// Maps one joined row; Signature columns are NULL for clients without a signature, and
        /// NULL values convert to empty strings via ToString.
        /// </summary>
        private SignatureDefinition BuildDefinition(DbDataRecord record)
        {
            SignatureDefinition definition =
                new SignatureDefinition
                {
                    Id = int.Parse(record["client_id"].ToString()),
                    Client = record["client"].ToString(),
                    Email = record["my_email"].ToString(),
                    ShortEmail = record["only_email"].ToString(),
                    HTML = record["custom_html"].ToString(),
                    Name = record["client_my_name"].ToString(),
                    ClientColor = record["client_color"].ToString(),
                    SignatureFileName = record["signature_file_name"].ToString(),
                    LastUpdated =
                        record["last_updated"]
                            .ToString()
                };

            int signatureId;
            // TryParse fails on the empty string from a NULL id, so SignatureId stays at its
            // default when no Signature row is joined.
            if (int.TryParse(record["signature_id"].ToString(), out signatureId))
            {
                definition.SignatureId = signatureId;
            }

            int replies;
            // Any nonzero value means true, e.g. 1 gives true and 0 gives false; NULL leaves the
            // property unchanged.
            if (int.TryParse(record["forreplies"].ToString(), out replies))
            {
                definition.ForReplies = replies != 0;
            }

            int forwards;
            if (int.TryParse(record["forforwards"].ToString(), out forwards))
            {
                definition.ForForwards = forwards != 0;
            }

            // Empty strings here when no Signature row is joined, which SaveSignature later treats
            // as blank.
            definition.Key = record["key"].ToString();
            definition.KeyHTML = record["signature_string"].ToString();
            return definition;
        }

        /// <summary>
        /// Inserts a Signature row and returns its new id from last_insert_rowid.
        /// </summary>
        private int SaveSignatureToDb(SignatureDefinition signature)
        {
            SQLiteCommand sqlCommand =
                new SQLiteCommand()
                {
                    CommandText = "INSERT INTO Signature (key, signature_string) VALUES(@key, @signature); SELECT last_insert_rowid();"
                };

            sqlCommand.Parameters.AddWithValue("@key", signature.Key);
            sqlCommand.Parameters.AddWithValue("@signature", signature.KeyHTML);
            int result = ExecSqlCommand(sqlCommand);
            log.Info(string.Format("Signature created: {0}", result));
            return result;
        }

        /// <summary>
        /// The row is found by id; a key that differs from the stored one replaces it.
        /// </summary>
        private void UpdateSignature(string key, string signature, int id)
        {
            SQLiteCommand sqlCommand =
                    new SQLiteCommand()
                    {
                        CommandText =
                        "UPDATE Signature SET key = @key, signature_string = @signature WHERE id = @id"
                    };

            sqlCommand.Parameters.AddWithValue("@signature", signature);
            sqlCommand.Parameters.AddWithValue("@key", key);
            sqlCommand.Parameters.AddWithValue("@id", id);
            log.Info(string.Format("Signature updated: {0}", id));
            ExecSqlCommand(sqlCommand);
        }

        /// <summary>
        /// Public, and it deletes only the Signature row; the Client row still holds the old
        /// signature_id until the client is saved again.
        /// </summary>
        public void RemoveSignature(int id)
        {
            SQLiteCommand sqlCommand =
                    new SQLiteCommand()
                    {
                        CommandText =
                        "DELETE FROM Signature WHERE Id = @id"
                    };

            sqlCommand.Parameters.AddWithValue("@id", id);
            ExecSqlCommand(sqlCommand);
            log.Info(string.Format("Signature removed: {0}", id));
        }

        private void Update(SignatureDefinition signature)
        {
            SQLiteCommand sqlCommand =
                    new SQLiteCommand()
                    {
                        CommandText =
                   UPDATE_SIGNATURE_SQL
                    };
            sqlCommand.Parameters.AddWithValue("@id", signature.Id);
            sqlCommand.Parameters.AddWithValue("@client", signature.Client);
            sqlCommand.Parameters.AddWithValue("@myEmail", signature.Email);
            sqlCommand.Parameters.AddWithValue("@onlyEmail", signature.ShortEmail);
            // A SignatureId of 0 or less is written as NULL, which unlinks the Signature row from
            // the client.
            sqlCommand.Parameters.AddWithValue("@signature_id", signature.SignatureId > 0 ? (object)signature.SignatureId : null);
            sqlCommand.Parameters.AddWithValue("@customHtml", signature.HTML);
            sqlCommand.Parameters.AddWithValue("@name", signature.Name);
            sqlCommand.Parameters.AddWithValue("@client_color", signature.ClientColor);
            sqlCommand.Parameters.AddWithValue("@signature_file_name", signature.SignatureFileName);
            sqlCommand.Parameters.AddWithValue("@last_updated", signature.LastUpdated);
            // Booleans are stored as 1 or 0, matching the nonzero test in BuildDefinition.
            sqlCommand.Parameters.AddWithValue("@forreplies", signature.ForReplies ? 1 : 0);
            sqlCommand.Parameters.AddWithValue("@forforwards", signature.ForForwards ? 1 : 0);
            ExecSqlCommand(sqlCommand);
            log.Info(string.Format("Client updated: {0}", signature.Id));
        }

        /// <summary>
        /// Inserts a Client row and writes the id from last_insert_rowid back into signature.Id, so
        /// a second save of the same object updates it instead of inserting again.
        /// </summary>
        private void CreateSignature(SignatureDefinition signature)
        {
            SQLiteCommand sqlCommand =
                    new SQLiteCommand()
                    {
                        CommandText =
                    SAVE_SIGNATURE_SQL
                    };

            sqlCommand.Parameters.AddWithValue("@client", signature.Client);
            sqlCommand.Parameters.AddWithValue("@my_email", signature.Email);
            sqlCommand.Parameters.AddWithValue("@only_email", signature.ShortEmail);
            // Same rule as Update: only a positive SignatureId is linked; otherwise the column is
            // NULL.
            if (signature.SignatureId > 0)
            {
                sqlCommand.Parameters.AddWithValue("@signature_id", signature.SignatureId);
            }
            else
            {
                sqlCommand.Parameters.AddWithValue("@signature_id", null);
            }
            sqlCommand.Parameters.AddWithValue("@custom_html", signature.HTML);
            sqlCommand.Parameters.AddWithValue("@client_my_name", signature.Name);
            sqlCommand.Parameters.AddWithValue("@client_color", signature.ClientColor);
            sqlCommand.Parameters.AddWithValue("@signature_file_name", signature.SignatureFileName);
            sqlCommand.Parameters.AddWithValue("@last_updated", signature.LastUpdated);
            sqlCommand.Parameters.AddWithValue("@forreplies", signature.ForReplies ? 1 : 0);
            sqlCommand.Parameters.AddWithValue("@forforwards", signature.ForForwards ? 1 : 0);

            int result = ExecSqlCommand(sqlCommand);

            log.Info(string.Format("Client created: {0}", signature.Id));
            signature.Id = result;
        }
    }
}
