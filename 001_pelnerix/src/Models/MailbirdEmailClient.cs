/*
 * Represents a Mailbird installation whose signatures are stored in Mailbird's SQLite store,
 * Store.db, under the user's local application data folder. The constructor fills Accounts from
 * the SenderIdentities table, one account per row, and sets a fixed executable path. Installing
 * writes the chosen HTML into the Signature column of the row whose Email matches the account
 * name; uninstalling writes an empty string there. Each database call opens a fresh connection
 * into the shared connection field, and the caller closes it in a finally block once the command
 * or reader is done.
 */
using System;
using System.Collections.Generic;


using log4net;
using Microsoft.Win32;

using Newtonsoft.Json;
using System.Diagnostics;
using System.ServiceProcess;

using System.Data.SQLite;

namespace pelnerix.Models
{
    public class MailbirdEmailClient : BaseEmailClient, IDisposable
    {
        public override bool OnNewSupported { get; protected set; }
        public override bool OnFwdSupported { get; protected set; }
        public override bool OnReplySupported { get; protected set; }
        public override bool UsesFiles => false;
        protected string PreferencesFilePath { get; set; }
        public string ExePath { get; protected set; }
        protected string ExeLocationRegPath { get; set; }
        /// <summary>
        /// Folder of the store database. It is combined with APP_DB_NAME to form the connection
        /// string's data source.
        /// </summary>
        private string AppPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Mailbird\\Store\\";
        private const string APP_DB_NAME = "Store.db";
        /// <summary>
        /// Holds the most recently opened connection. Each query replaces it, so only the latest
        /// one is reachable for Close and Dispose.
        /// </summary>
        private SQLiteConnection connection;

        public MailbirdEmailClient(string version, RegistryView regView) : base()
        {
            this.Name = "Mailbird";
            this.Version = version;
            this.RegView = regView;
            // Accounts are loaded here, before the path and process are set. A database failure
            // leaves the list empty without stopping construction.
            this.GetAccounts();
            this.ExeLocationRegPath = @"SOFTWARE\Wow6432Node\Clients\Mail\Mailbird\shell\open\command";
            if (!this.GetExecutablePath())
            {
                BaseEmailClient.log.Error(this.Name + ": Error unable to locate executable.");

            }

            // Built whether or not the executable check succeeds; GetExecutablePath sets ExePath
            // to a fixed path in any case.
            this.Process = new ProcessRunner(this.ExePath, true);
        }


        /// <summary>
        /// Uses Description when set, else Name, then appends the version and, for the 64-bit
        /// registry view, an x64 tag. For example, Name Mailbird with version V in the 64-bit view
        /// gives "Mailbird (V, x64)"; an empty version gives just "Mailbird".
        /// </summary>
        public override string DisplayName
        {
            get
            {
                string retVal;
                if (!string.IsNullOrEmpty(this.Description))
                {
                    retVal = this.Description;
                }
                else
                {
                    retVal = this.Name;
                }

                if (!string.IsNullOrEmpty(this.Version))
                {

                    if (this.RegView == RegistryView.Registry64)
                    {
                        retVal = $"{retVal} ({this.Version}, x64)";
                    }
                    else
                    {
                        retVal = $"{retVal} ({this.Version})";
                    }                    
                }
                return retVal;
            }
        }               

        public override int StatisticsId { get { return (int)StatisticsIds.Mailbird; } } 

        //
        // Install the signature for the user
        //
        public override bool InstallSignature(IEmailAccount account, SignatureDefinition definition)
        {

            //install html
            SQLiteCommand command = new SQLiteCommand()
            {
                CommandText = "UPDATE SenderIdentities SET Signature = @html WHERE Email = @email;"
        };


            // Falls back to KeyHTML when HTML is null, empty or whitespace.
            String htmlToUse = String.IsNullOrWhiteSpace(definition.HTML) ? definition.KeyHTML : definition.HTML;
            command.Parameters.AddWithValue("@html", htmlToUse);
            // Rows are matched on Email, which GetAccounts copied into the account's Name.
            command.Parameters.AddWithValue("@email", account.Name);

            try
            {
                // An error here reaches the caller after the finally block closes the connection.
                // If no row matches, the update changes nothing and the method still returns true.
                this.ExecSqlCommand(command);
            }
            finally
            {
                command.Dispose();
                this.connection?.Close();
            }
            // No file is written for Mailbird, so the definition's file name is set to "-".
            definition.SignatureFileName = "-";

            return true;
        }

        public override bool UpdateNameSignature(IEmailAccount account, string originalName, string NewName, SignatureDefinition definition)
        {
            // relying on install to rename as well. 
            return true;
        }

        //
        // Open the settings file and look for all the profile names
        //
        private bool GetAccounts()
        {
            this.Accounts = new List<IEmailAccount>();

            // Any failure, such as a missing or locked database, is logged and leaves an empty
            // account list.
            try
            {
                // The reader stays tied to the connection opened in SelectSqlCommand; the finally
                // block below closes that connection after reading.
                using (var reader = this.SelectSqlCommand("SELECT * FROM 'SenderIdentities'"))
                {
                    foreach (System.Data.Common.DbDataRecord item in reader)
                    {
                        // Name holds the email, DisplayName is "name (email)" and ProfileNum is
                        // the row's Id. The backup flags start as the string "false".
                        var row = new MailbirdEmailAccount()
                        {
                            Name = item["Email"].ToString(),
                            DisplayName = item["Name"].ToString() + " (" + item["Email"].ToString() + ")",
                            ProfileNum = item["Id"].ToString(),
                            BackupNewSig = "false",
                            BackupFwdSig = "false",
                            BackupReplySig = "false"
                        };
                        this.Accounts.Add(row);
                    }
                }
            } catch (System.Exception e)
            {
                BaseEmailClient.log.Error(this.Name + ": Error reading accounts from the database", e);
            }
            finally
            {
                this.connection?.Close();
            }

            // True only when at least one sender identity was read.
            return (this.Accounts.Count > 0);

        }       

        /// <summary>
        /// Opens a new connection, stores it in the field and returns a reader on it. The caller
        /// must close the connection once the reader is finished.
        /// </summary>
        private SQLiteDataReader SelectSqlCommand(string sqlCommand)
        {
            this.connection = new SQLiteConnection("Data Source=" + this.AppPath + APP_DB_NAME+";");            
            this.connection.Open();
            return new SQLiteCommand(sqlCommand, this.connection).ExecuteReader();
        }

        /// <summary>
        /// Binds the command to a freshly opened connection and runs it; closing is left to the
        /// caller.
        /// </summary>
        private void ExecSqlCommand(SQLiteCommand sqlCommand)
        {
            
            this.connection = new SQLiteConnection("Data Source=" + this.AppPath + APP_DB_NAME + ";");
            this.connection.Open();
            sqlCommand.Connection = this.connection;
            sqlCommand.ExecuteNonQuery();

        }

        protected bool GetExecutablePath()
        {
            // A fixed path with no lookup, so the method always reports success.
            this.ExePath = @"C:\Program Files (x86)\Mailbird\Mailbird.exe";

            return true;
        }

        /// <summary>
        /// A null account returns false without touching the database. Otherwise the matched row's
        /// signature is cleared to an empty string.
        /// </summary>
        public override bool UninstallSignature(IEmailAccount account, SignatureDefinition definition)
        {
            if (account != null)
            {

                SQLiteCommand command = new SQLiteCommand()
                {
                    CommandText = "UPDATE SenderIdentities SET Signature = @html WHERE Email = @email;"
                };


                String htmlToUse =  "";
                command.Parameters.AddWithValue("@html", htmlToUse);
                command.Parameters.AddWithValue("@email", account.Name);

                try
                {
                    this.ExecSqlCommand(command);
                }
                finally
                {
                    command.Dispose();
                    this.connection?.Close();
                }

                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Disposes only the connection last stored in the field; earlier connections were closed
        /// by their callers.
        /// </summary>
        public void Dispose()
        {
            if (this.connection != null)
            {
                this.connection.Dispose();
            }
        }


        /// <summary>
        /// Account record filled by GetAccounts, which leaves ProfileName and ProfilesKey null.
        /// </summary>
        private class MailbirdEmailAccount : IEmailAccount
        {
            public string Name { get; set; }
            public string ProfileName { get; set; }
            public string ProfilesKey { get; set; }
            public string ProfileNum { get; set; }
            public string BackupNewSig { get; set; }
            public string BackupFwdSig { get; set; }
            public string BackupReplySig { get; set; }
            public string DisplayName { get; set; }
        }

    }
}
