/*
 * Models a desktop mail client that keeps each signature as an .htm file in a per-user folder and
 * selects it for an account through registry values. The constructor stores the registry view and
 * runs Initialize, which calls the virtual SetClientInfo before anything reads Version or Name, so
 * subclass overrides run before their own constructor bodies. InstallSignature and
 * UninstallSignature pair the file work with a registry step that subclasses supply through
 * InstallSignatureRegistry and UninstallSignatureRegistry; the base versions only log and return
 * false. Account discovery walks profile subkeys, appends accounts to the shared Accounts list and
 * records their current selections as backups, which CheckForAccountChanges compares against
 * later.
 */
using pelnerix.Models;
using pelnerix.Utilities;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace pelnerix
{
    public class OutlookEmailClient : BaseEmailClient
    {
        /// <summary>
        /// Default label; a subclass SetClientInfo may replace it before it is used in logs and
        /// DisplayName.
        /// </summary>
        public override string Name { get; protected set; } = "Outlook";
        public string ExeName { get; protected set; } = "Outlook.exe";
        public override string Description { get; protected set; }
        /// <summary>
        /// Kept when SetClientInfo leaves it unset; GetExecutablePath builds its fallback registry
        /// path from it and DisplayName shows it.
        /// </summary>
        public override string Version { get; protected set; } = "0.0";
        public string ExePath { get; protected set; }
        public string Publisher { get; protected set; }
        public override bool Installed { get; protected set; }
        public override bool OnNewSupported { get; protected set; } = true;
        public override bool OnReplySupported { get; protected set; } = false;
        public override bool OnFwdSupported { get; protected set; } = true;
        public override bool RequiresRestart => false;

        public override ProcessRunner Process { get; protected set; }
        public override List<IEmailAccount> Accounts { get; protected set; }

        /// <summary>
        /// Stored unexpanded and expanded on every call to GetSignatureDir or GetSignaturePath; the
        /// trailing backslash lets a name be appended directly, so "Work" becomes the expanded
        /// folder plus "Work.htm".
        /// </summary>
        protected string SignaturePath = "%appdata%\\Microsoft\\Signatures\\";
        protected string SignatureExtension = ".htm";

        public OutlookEmailClient(RegistryView regView)
        {
            this.RegView = regView;
            // RegView must be assigned first because every registry lookup reached from Initialize
            // opens its base key with it.
            Initialize();
        }

        protected virtual void SetClientInfo()
        {
        }

        /// <summary>
        /// Order matters: SetClientInfo sets Version and Name, which GetExecutablePath puts into a
        /// registry path and GetAccounts uses. Installed is then taken only from GetAccounts, so it
        /// means accounts were found, not that the executable was located.
        /// </summary>
        private void Initialize()
        {
            SetClientInfo();

            // Get Outlook path and exename
            if (!GetExecutablePath())
            {
                log.Error(Name + ": Error unable to locate executable.");
            }

            // Created even when no path was found, in which case ExePath is still null here.
            Process = new ProcessRunner(ExePath, false);

            // Check Installed and Get Accounts
            Installed = GetAccounts();
        }

        /// <summary>
        /// Appends the version, plus an x64 tag for the 64-bit view; Name "Client", Version "16.0"
        /// and Registry64 give "Client (16.0, x64)". An empty Version leaves just the name.
        /// </summary>
        public override string DisplayName
        {
            get
            {
                string retVal = Name;
                if (!string.IsNullOrEmpty(this.Version))
                {
                    if (RegView == RegistryView.Registry64)
                        retVal += " (" + Version + ", x64)";
                    else
                        retVal += " (" + Version + ")";
                }
                return retVal;
            }
        }

        public override int StatisticsId => (int)StatisticsIds.Outlook;

        /// <summary>
        /// Callers pass a name already cleaned by ValidateSignatureName, since the path is built
        /// from it verbatim.
        /// </summary>
        public bool SignatureExists(string name)
        {
            return System.IO.File.Exists(GetSignaturePath(name));
        }

        /// <summary>
        /// Replaces any file of the same cleaned name: it uninstalls the old one, makes sure the
        /// folder exists, writes the registry selection and only then writes the HTML. Returns
        /// false without writing the file when the registry step returns false, as the base class
        /// always does; on an exception it deletes the file at the path and rethrows.
        /// </summary>
        public override bool InstallSignature(IEmailAccount account, SignatureDefinition definition)
        {
            bool retVal = false;
            log.Debug(Name + ": Install signature to " + definition.Name + " account " + account.Name + " (reply: " + definition.ForReplies + ", fwd: " + definition.ForForwards + ")...");

            // Create a signature for the account
            string name = BaseEmailClient.ValidateSignatureName(definition.Name);
            string path = GetSignaturePath(name);

            // By default the signature file is updated anyways...
            // So we need to check if it needs to be updated before deleting the old one...
            if (SignatureExists(name))
            {
                // The result is not checked, so installation goes on even when the old selection
                // could not be cleared. When this succeeds it deletes the file, so the change
                // check in InstallSignatureRegistryKey, which runs only while the file exists, is
                // skipped for this install.
                UninstallSignature(account, definition);
            }
            // Needed for the first install, when the folder may not exist yet; it does nothing
            // when the folder is already there.
            System.IO.Directory.CreateDirectory(GetSignatureDir());

            try
            {
                if (InstallSignatureRegistry(account, name, path, definition.ForForwards, definition.ForReplies))
                {
                    // Falls back to KeyHTML when HTML is null, empty or whitespace.
                    string html = (string.IsNullOrWhiteSpace(definition.HTML) ? definition.KeyHTML : definition.HTML);
                    HtmlToFile(html, path);
                    retVal = true;
                    // Only the file name is stored, for example "Work.htm", not the folder.
                    definition.SignatureFileName = System.IO.Path.GetFileName(path);
                }
            }
            catch (Exception e)
            {
                log.Error(Name + ": Error creating signature: " + definition.Name + ", " + e.Message);
                try
                {
                    // Removes any file at the path before the original exception is rethrown; a
                    // failure here is only logged so it does not replace that exception.
                    System.IO.File.Delete(path);
                }
                catch (Exception ex)
                {
                    log.Error(Name + ": Error cleaning up signature: " + ex.Message);
                }
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// Clears the registry selection before deleting the file, and keeps the file when that
        /// fails; any exception is logged and turned into false.
        /// </summary>
        public override bool UninstallSignature(IEmailAccount account, SignatureDefinition definition)
        {
            try
            {
                string name = BaseEmailClient.ValidateSignatureName(definition.Name);
                string path = GetSignaturePath(name);

                // The file is deleted only after the registry selection is cleared; the base
                // UninstallSignatureRegistry always returns false, so only overriding subclasses
                // get past this point.
                if (!UninstallSignatureRegistry(account, path))
                {
                    return false;
                }

                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                }

                return true;
            }
            catch (Exception e)
            {
                log.Error(Name + ": Error cleaning up signature: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Renames a signature by selecting NewName in the registry and then moving the old file.
        /// The shared rename flag is set for the whole call and reset on every exit, so a subclass
        /// InstallSignatureRegistry skips clearing the previously installed account. Returns false
        /// when a NewName file already exists, when the registry step fails, or on any exception,
        /// which is logged.
        /// </summary>
        public override bool UpdateNameSignature(IEmailAccount account, string originalName, string NewName, SignatureDefinition definition)
        {
            try
            {
                rename = true;

                if (!System.IO.File.Exists(GetSignatureDir() + NewName + ".htm"))
                {
                    // need to rename and keep the signature from this account
                    string name = BaseEmailClient.ValidateSignatureName(NewName);
                    string path = GetSignaturePath(name);

                    if (InstallSignatureRegistry(account, name, path, definition.ForForwards, definition.ForReplies))
                    {
                        // The registry already points at the new name here; if the old file is
                        // absent nothing is moved and SignatureFileName is left as it was.
                        if (System.IO.File.Exists(GetSignatureDir() + originalName + ".htm"))
                        {
                            string filename = NewName + ".htm";
                            System.IO.File.Move(GetSignatureDir() + originalName + ".htm", GetSignatureDir() + filename);
                            definition.SignatureFileName = filename;
                        }

                    }
                    else
                    {
                        rename = false;
                        return false;
                    }
                }
                else
                {
                    rename = false;
                    return false;
                }
            }
            catch (Exception e)
            {
                rename = false;
                log.Error("UninstallSignature OutlookEmail: " + e.Message);
                return false;
            }

            rename = false;
            return true;
        }

        /// <summary>
        /// Looks in two places under the local-machine hive for the chosen registry view and stops
        /// at the first hit, setting ExePath; returns false and leaves ExePath unset when neither
        /// holds a value.
        /// </summary>
        protected virtual bool GetExecutablePath()
        {
            log.Info("Checking Outlook registry entries " + Version + ", Registry: " + (this.RegView == RegistryView.Registry32 ? "32" : "64"));

            // Version >= 14.0
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, this.RegView))
            {
                using (RegistryKey key = localKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\OUTLOOK.EXE", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    // The key's default value, read by passing null, holds the full executable
                    // path.
                    if (key != null && (key.GetValue(null) != null))
                    {
                        ExePath = System.IO.Path.GetFullPath((string)key.GetValue(null));
                        log.Info("Path for Outlook " + Version + " = " + ExePath);
                        return true;
                    }
                }
            }

            // Fallback to version <= 14.0
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, this.RegView))
            {
                // Version goes into the path, so Version "14.0" opens the InstallRoot key under
                // the 14.0 branch.
                using (RegistryKey key = localKey.OpenSubKey("SOFTWARE\\Microsoft\\Office\\" + Version + "\\Outlook\\InstallRoot", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (key != null)
                    {
                        string path = key.GetValue("Path") as string;
                        if (path != null)
                        {
                            // The directory value is made a full path and ExeName is appended
                            // directly, so the result is a valid file path only when the stored
                            // value ends with a separator.
                            ExePath = System.IO.Path.GetFullPath(path) + ExeName;
                            log.Info("Path for Outlook " + Version + " = " + ExePath);
                            return true;
                        }
                    }
                }
            }

            log.Info("Path for Outlook " + Version + " not found.");

            return false;
        }

        /// <summary>
        /// Returns true when the account key no longer matches what this app last recorded: an
        /// empty or different account name, or a selection that differs from its backup. Blank
        /// against blank counts as equal; otherwise the comparison is exact and case-sensitive, so
        /// backup "Work" against current "work" counts as a change.
        /// </summary>
        protected virtual bool CheckForAccountChanges(RegistryKey accountKey, IEmailAccount account)
        {
            string currentName = accountKey.GetRegValueAsString("Account Name");
            if (string.IsNullOrWhiteSpace(currentName))
            {
                log.Error(Name + ": Error account name empty.");
                return true;
            }

            if (!currentName.Equals(account.Name))
            {
                log.Error(Name + ": Account name has changed since app start. (" + currentName + "/" + account.Name + ")");
                return true;
            }

            // Confirm these values match our backup values
            // We will assume before value is good since it got changed and we are the only ones that install signatures...
            string currentNewSig = accountKey.GetRegValueAsString("New Signature");
            if (string.IsNullOrWhiteSpace(currentNewSig))
            {
                if (!string.IsNullOrWhiteSpace(account.BackupNewSig))
                {
                    log.Error(Name + ": Account new sig selection has changed since app start, not empty. (" + account.BackupNewSig + ")");
                    return true;
                }
            }
            else if (!currentNewSig.Equals(account.BackupNewSig))
            {
                log.Error(Name + ": Account new sig selection has changed since app start. (" + currentNewSig + " / " + account.BackupNewSig + ")");
                return true;
            }

            // The reply-forward value is compared with BackupFwdSig only; BackupReplySig is not
            // consulted.
            string currentFwdSig = accountKey.GetRegValueAsString("Reply-Forward Signature");
            if (string.IsNullOrWhiteSpace(currentFwdSig))
            {
                if (!string.IsNullOrWhiteSpace(account.BackupFwdSig))
                {
                    log.Error(Name + ": Account fwd sig selection has changed since app start, not empty. (" + account.BackupFwdSig + ")");
                    return true;
                }
            }
            else if (!currentFwdSig.Equals(account.BackupFwdSig))
            {
                log.Error(Name + ": Account fwd sig selection has changed since app start. (" + currentFwdSig + " / " + account.BackupFwdSig + ")");
                return true;
            }

            return false;
        }

        protected virtual string GetSignatureDir()
        {
            return Environment.ExpandEnvironmentVariables(SignaturePath);
        }

        /// <summary>
        /// Joins folder, name and extension with no separator handling, relying on the trailing
        /// backslash in SignaturePath.
        /// </summary>
        protected virtual string GetSignaturePath(string name)
        {
            return Environment.ExpandEnvironmentVariables(SignaturePath) + name + SignatureExtension;
        }

        /// <summary>
        /// Base fallback for clients without a registry layout; returning false makes
        /// InstallSignature skip writing the file.
        /// </summary>
        protected virtual bool InstallSignatureRegistry(IEmailAccount account, string name, string path,
            bool fwdSig = true, bool replySig = false)
        {
            log.Error("Install signature to registry not implemented for " + Name + " email client.");
            return false;
        }

        /// <summary>
        /// Returning false here makes UninstallSignature keep the file.
        /// </summary>
        protected virtual bool UninstallSignatureRegistry(IEmailAccount account, string path)
        {
            log.Error("Install signature to registry not implemented for " + Name + " email client.");
            return false;
        }

        /// <summary>
        /// Leaves Accounts as an empty list rather than null and reports the client as not
        /// installed.
        /// </summary>
        protected virtual bool GetAccounts()
        {
            log.Error("Get Accounts not implemented for " + Name + " email client.");
            Accounts = new List<IEmailAccount>();
            return false;
        }

        /// <summary>
        /// Writes the selection values on an open account key. replySig decides whether "New
        /// Signature" is given name or null, and fwdSig does the same for "Reply-Forward
        /// Signature", so both false with a null name clears both. A null key returns false with no
        /// change. On success only the backups whose flag was true are updated; on a write failure
        /// the flagged values are rolled back and the exception rethrown.
        /// </summary>
        protected virtual bool InstallSignatureRegistryKey(RegistryKey accountKey, IEmailAccount account, string name, string path,
            bool fwdSig = true, bool replySig = false, RegistryValueKind defaultKind = RegistryValueKind.String)
        {
            bool retVal = false;

            if (accountKey != null)
            {
                // Confirm the account hasn't been updated outside of the app...
                if (SignatureExists(name))
                {
                    // Runs only while a signature file named name exists, so a first install, or
                    // one after the file was deleted, skips it; a mismatch with the recorded
                    // backups aborts before any value is written.
                    if (CheckForAccountChanges(accountKey, account))
                    {
                        throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", account has been updated outside of application, try reopening this app.");
                    }
                }

                try
                {
                    // Update name based on requested signature type
                    if (replySig)
                    {
                        if (!accountKey.SetRegValueFromString("New Signature", name, defaultKind))
                        {
                            throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", unable to update registry.");
                        }
                    }
                    else
                    {
                        if (!accountKey.SetRegValueFromString("New Signature", null, defaultKind))
                        {
                            throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", unable to update registry.");
                        }
                    }

                    // Update name based on requested signature type
                    if (fwdSig)
                    {
                        if (!accountKey.SetRegValueFromString("Reply-Forward Signature", name, defaultKind))
                        {
                            throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", unable to update registry.");
                        }
                    }
                    else
                    {
                        if (!accountKey.SetRegValueFromString("Reply-Forward Signature", null, defaultKind))
                        {
                            throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", unable to update registry.");
                        }
                    }
                }
                catch (Exception exception)
                {
                    log.Error(Name + ": Error applying account signatures: " + name + ", " + exception.Message);
                    log.Error(Name + ": Rollback to previously applied signatures");
                    // Rollback covers only values whose flag was true: each goes back to its
                    // backup, or is deleted when the backup is blank. Values that were being
                    // cleared stay as written.
                    if (replySig)
                    {
                        if (string.IsNullOrWhiteSpace(account.BackupNewSig))
                        {
                            accountKey.DeleteValue("New Signature", false);
                        }
                        else
                        {
                            accountKey.SetRegValueFromString("New Signature", account.BackupNewSig, defaultKind);
                        }
                    }

                    if (fwdSig)
                    {
                        if (string.IsNullOrWhiteSpace(account.BackupFwdSig))
                        {
                            accountKey.DeleteValue("Reply-Forward Signature", false);
                        }
                        else
                        {
                            accountKey.SetRegValueFromString("Reply-Forward Signature", account.BackupFwdSig, defaultKind);
                        }
                    }

                    throw;
                }

                // Update our account backups
                if (replySig)
                {
                    account.BackupNewSig = name;
                }
                if (fwdSig)
                {
                    // Microsoft added an extra reply value when they change to 2 distinct signatures... my guess is they just use one NEW signature for both in < 2013
                    account.BackupFwdSig = name; // aka "Reply-Forward Signature" in < 2013
                    account.BackupReplySig = name; // aka Also NEW
                }

                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Walks each profile subkey and passes every numbered subkey under it to
        /// ReadAccountSubKey. Accounts must already be a list; results are appended to it. The
        /// return value counts the whole list, not just this call's additions, so a later call
        /// returns true even if it found nothing itself.
        /// </summary>
        protected virtual bool GetAccountsRegistryKey(RegistryKey profilesKey, string profileName = null)
        {
            // Get all V2 accounts
            // HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
            //   \00000001\Account Name
            //   \00000001\Display Name
            //   \00000001\New Signature
            //   \00000001\Reply-Forward Signature

            foreach (string outlookProfile in profilesKey.GetSubKeyNames())
            {
                log.Debug("GetAccountsRegistryKey - Checking key: " + outlookProfile);
                using (var outlookProfileKey = profilesKey.OpenSubKey(outlookProfile, false))
                {
                    // A profile without subkeys holds no accounts and is only logged.
                    if (outlookProfileKey != null && outlookProfileKey.SubKeyCount > 0)
                    {
                        // Get all accounts
                        foreach (string outlookProfileNum in outlookProfileKey.GetSubKeyNames())
                        {
                            ReadAccountSubKey(profileName, outlookProfile, outlookProfileKey, outlookProfileNum);
                        }
                    }
                    else
                    {
                        log.Debug("GetAccountsRegistryKey - No subkeys: " + outlookProfile);
                    }
                }
            }

            log.Debug(Name + ": Finished gathering accounts for version " + Version + ".");

            return (Accounts.Count > 0);
        }

        /// <summary>
        /// Turns one numbered subkey into at most one account. With an account name, the display
        /// name comes from "Display Name" or else from the part before '@', so "sales@host" gives
        /// "sales". If that yields nothing, a key with an "Account UID" value still becomes an
        /// account, named after the profile when the profile name contains '@', otherwise "Unknown
        /// account". Any other subkey adds no account.
        /// </summary>
        private void ReadAccountSubKey(string profileName, string outlookProfile, RegistryKey outlookProfileKey, string outlookProfileNum)
        {
            log.Debug("GetAccountsRegistryKey - Checking subkey: " + outlookProfileNum);
            using (var accountKey = outlookProfileKey.OpenSubKey(outlookProfileNum, false))
            {
                if (accountKey != null)
                {
                    string accountName = accountKey.GetRegValueAsString("Account Name");
                    string displayName = accountKey.GetRegValueAsString("Display Name");
                    if (!string.IsNullOrEmpty(accountName))
                    {
                        if (string.IsNullOrEmpty(displayName) && accountName.IndexOf('@') != -1)
                        {
                            displayName = accountName.Substring(0, accountName.IndexOf('@'));
                        }

                        if (!string.IsNullOrEmpty(displayName))
                        {
                            log.Debug(Name + ": -Found account: " + displayName + " (" + accountName + ", " + outlookProfileNum + ")");
                            CreateAccount(profileName, outlookProfile, outlookProfileNum, accountName, displayName, accountKey);
                            // Returning here keeps the UID fallback below from adding the same key
                            // a second time.
                            return;
                        }
                    }

                    if (accountKey.RegValueExists("Account UID"))
                    {
                        //Outlook 2007 has account name empty until first time it get's opened.
                        if (profileName != null && profileName.IndexOf('@') != -1)
                        {
                            CreateAccount(profileName, outlookProfile, outlookProfileNum, profileName, profileName, accountKey);
                            return;
                        }
                        else
                        {
                            CreateAccount(profileName, outlookProfile, outlookProfileNum, "Unknown account", "Unknown account", accountKey);
                            return;
                        }
                    }
                }
                else
                {
                    log.Error("GetAccountsRegistryKey " + Name + ": Account key null.");
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the profile location that the registry methods use to rebuild the key path, and
        /// snapshots the current selections as backups; BackupReplySig is read from the same
        /// "Reply-Forward Signature" value as BackupFwdSig.
        /// </summary>
        private void CreateAccount(string profileName, string outlookProfile, string outlookProfileNum, string accountName, string displayName, RegistryKey accountKey)
        {
            var account = new OutlookEmailAccount
            {
                Name = accountName,
                ProfileName = profileName,
                DisplayName = displayName,
                ProfilesKey = outlookProfile,
                ProfileNum = outlookProfileNum
            };

            if (accountKey != null)
            {
                account.BackupNewSig = accountKey.GetRegValueAsString("New Signature");
                account.BackupFwdSig = accountKey.GetRegValueAsString("Reply-Forward Signature");
                account.BackupReplySig = accountKey.GetRegValueAsString("Reply-Forward Signature");
            }

            Accounts.Add(account);
        }
    }
}
