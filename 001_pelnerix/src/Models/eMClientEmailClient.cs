/*
 * Represents an installed eM Client, located through its mail-client registry entry, with all
 * signature work passed to a DatabaseReader. The constructor creates the reader, finds the
 * executable and version, builds a ProcessRunner and then loads accounts from the reader, so the
 * reader must exist before Initialize runs. Install stores the signature HTML, sets it as the
 * account default and writes the returned file name back onto the definition. Uninstall and rename
 * look the signature up by that same file name.
 */
using System;
using System.Collections.Generic;
using System.IO;

using pelnerix.Models.EmClient;

using log4net;
using Microsoft.Win32;

using System.Diagnostics;

namespace pelnerix.Models
{
    public partial class eMClientEmailClient : IEmailClient
    {
        /// <summary>
        /// Static, so all instances share one logger.
        /// </summary>
        protected static readonly ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string Name { get { return "eM Client"; } }
        public string Description { get { return Name; } }
        public string Version { get; private set; }
        public bool Installed { get; private set; }
        /// <summary>
        /// Version is null when no executable was found, which gives "eM Client ()".
        /// </summary>
        public string DisplayName { get { return Name + " (" + Version + ")"; } }
        public ProcessRunner Process { get; private set; }

        /// <summary>
        /// Signatures apply to forwards and replies, not to new messages.
        /// </summary>
        public bool OnNewSupported { get { return false; } }
        public bool OnFwdSupported { get { return true; } }
        public bool OnReplySupported { get { return true; } }
        public bool OnReplyFwdSupported { get { return false; } }
        
        public bool GlobalSignature { get { return false; } }
        public bool UsesFiles { get { return false; } }

        public List<IEmailAccount> Accounts { get; private set; }

        public bool RequiresRestart { get { return true; } }
        public int StatisticsId { get { return (int)StatisticsIds.eMClient; } }

        public string ExePath { get; protected set; }
        
        public DatabaseReader DatabaseReader { get; private set; }

        public eMClientEmailClient() : base()
        {            
            this.DatabaseReader = new DatabaseReader();
            this.Accounts = new List<IEmailAccount>();

            this.Initialize();
        }

        private void Initialize()
        {

            this.Installed = this.GetExecutablePath();

            if (!this.Installed)
            {
                log.Error(this.Name + ": Error unable to locate executable.");

            }

            // Created even when not installed, in which case ExePath is still null.
            this.Process = new ProcessRunner(this.ExePath, false);

            this.GetAccounts();
        }

        private void GetAccounts()
        {
            // Appends to the list, so a second call would add the same accounts again.
            this.Accounts.AddRange(this.DatabaseReader.GetAccounts());
        }

        public bool InstallSignature(IEmailAccount account, SignatureDefinition definition)
        {

            //install html
            String htmlToUse = String.IsNullOrWhiteSpace(definition.HTML) ? definition.KeyHTML : definition.HTML;
            var signatureFileName = this.DatabaseReader.SetSignature(definition.SignatureFileName, definition.Name, htmlToUse);
            // Defaults are set for the account's ProfileName, not its Name, using the file name
            // just returned rather than the old one.
            this.DatabaseReader.SetDefaults(account.ProfileName, signatureFileName, definition);

            // ensure we have the correct filename on our object in order to track the signature.
            definition.SignatureFileName = signatureFileName;

            return true;
        }

        public bool UninstallSignature(IEmailAccount account, SignatureDefinition definition)
        {
            // Works only from the file name saved at install; the account argument is not used.
            this.DatabaseReader.RemoveSignature(definition.SignatureFileName);
            return true;
        }

        public bool UpdateNameSignature(IEmailAccount account, string originalName, string newName, SignatureDefinition definition)
        {
            // Also keyed on the stored file name, with the old and new names passed along.
            this.DatabaseReader.RenameSignature(definition.SignatureFileName, originalName, newName);
            return true;
        }

        /// <summary>
        /// Reads the default value of the mail client's open command and takes its executable path
        /// from it; the version comes from that file's ProductVersion.
        /// </summary>
        protected virtual bool GetExecutablePath()
        {
            log.Info("Checking eM Client registry entry");
            // RegistryView.Default follows the process's bitness, so a 32-bit process reads the
            // 32-bit view on 64-bit Windows.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            {
                using (RegistryKey keyExePath = hklm.OpenSubKey(@"SOFTWARE\Clients\Mail\eM Client\shell\open\command", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (keyExePath != null)
                    {
                        // open the command
                        if (keyExePath.GetValue(null) != null)
                        {
                            // extract the exe file path: the quoted first part of a command such as
                            // "C:\...\MailClient.exe" "%1", or else the whole value
                            var command = (string)keyExePath.GetValue(null);
                            // For a value like "C:\Apps\App.exe" "%1", Split('"') gives "", the
                            // path, " ", "%1" and "", so index 1 is the path. An unquoted value is
                            // used whole.
                            this.ExePath = (Path.GetFullPath(command.StartsWith("\"") ? command.Split('"')[1] : command));
                            log.Info("Path for eM Client = " + this.ExePath);

                            // extract the exe version
                            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(this.ExePath);
                            this.Version = fvi.ProductVersion;
                            log.Info("Version of exe file = " + this.Version);

                            return true;
                        }
                    }
                }
            }

            log.Info("Path for Client " + this.Version + " not found.");

            // ExePath and Version stay null on this path.
            return false;
        }
    }
}
