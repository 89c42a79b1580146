using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Win32;

namespace pelnerix.Models
{
    /// <summary>
    /// Shared client for the Mozilla-based mail programs (Thunderbird, Postbox). Profiles come from
    /// profiles.ini under %APPDATA%, accounts are the mail.identity.* entries of each profile's
    /// prefs.js, and a signature is an HTML file in the store that the identity's signature prefs
    /// point to. prefs.js is rewritten by the program on exit, so it has to be closed first.
    /// </summary>
    public abstract class MozillaEmailClient : BaseEmailClient
    {
        public override bool OnNewSupported { get; protected set; } = true;
        public override bool OnReplySupported { get; protected set; } = true;
        public override bool OnFwdSupported { get; protected set; } = true;
        public string ExePath { get; protected set; }

        /// <summary>
        /// The identity prefs an install sets (sig_file-rel is removed: the program reads it before
        /// sig_file). Their values from before the install are kept on the account and put back on
        /// uninstall.
        /// </summary>
        private static readonly string[] SignaturePrefs = { "attach_signature", "htmlSigFormat", "sig_file", "sig_file-rel", "sig_on_reply", "sig_on_fwd" };

        /// <summary>
        /// Never throws: MozillaProvider probes every Mozilla-based program in one try. A failure
        /// leaves the accounts found so far and the default executable path.
        /// </summary>
        protected MozillaEmailClient(string name, string version, RegistryView regView, string registryPath, string appDataFolder, string defaultExePath)
        {
            this.Name = name;
            this.Version = version;
            this.RegView = regView;
            this.ExePath = defaultExePath;
            this.Accounts = new List<IEmailAccount>();
            try
            {
                this.GetExecutablePath(registryPath);
                this.GetAccounts(Environment.ExpandEnvironmentVariables("%APPDATA%\\" + appDataFolder + "\\"));
            }
            catch (Exception e)
            {
                log.Error(this.Name + ": Error gathering accounts: " + e.Message);
            }
            this.Installed = this.Accounts.Count > 0;
            this.Process = new ProcessRunner(this.ExePath, true);
        }

        public override string DisplayName
        {
            get
            {
                if (string.IsNullOrEmpty(this.Version))
                    return this.Name;
                return this.Name + " (" + this.Version + (this.RegView == RegistryView.Registry64 ? ", x64)" : ")");
            }
        }

        public override bool InstallSignature(IEmailAccount account, SignatureDefinition definition)
        {
            log.Debug(Name + ": Install signature " + definition.Name + " to account " + account.Name + " (reply: " + definition.ForReplies + ", fwd: " + definition.ForForwards + ")...");
            string html = string.IsNullOrWhiteSpace(definition.HTML) ? definition.KeyHTML : definition.HTML;
            string path = StoreSignature(html, ValidateSignatureName(definition.Name));
            if (string.IsNullOrEmpty(path))
                return false;
            if (!SetIdentityPrefs(account, SignatureValues(account, path, definition)))
            {
                File.Delete(path);
                return false;
            }
            definition.SignatureFileName = Path.GetFileName(path);
            return true;
        }

        /// <summary>
        /// Puts the account's prefs from before the install back, when the identity still uses this
        /// signature, and deletes the signature file.
        /// </summary>
        public override bool UninstallSignature(IEmailAccount account, SignatureDefinition definition)
        {
            try
            {
                string path = GetStorePath(ValidateSignatureName(definition.Name));
                bool retVal = true;
                if (GetIdentityPref(account, "sig_file") == EscapePath(path))
                {
                    retVal = SetIdentityPrefs(account, ((MozillaEmailAccount)account).BackupPrefs);
                }
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return retVal;
            }
            catch (Exception e)
            {
                log.Error(Name + ": Error removing signature: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false when a signature with the new name is already stored.
        /// </summary>
        public override bool UpdateNameSignature(IEmailAccount account, string originalName, string NewName, SignatureDefinition definition)
        {
            try
            {
                string name = ValidateSignatureName(NewName);
                if (SignatureExistsInStore(name))
                    return false;
                string oldPath = GetStorePath(ValidateSignatureName(originalName));
                string path = GetStorePath(name);
                if (GetIdentityPref(account, "sig_file") == EscapePath(oldPath) && !SetIdentityPrefs(account, SignatureValues(account, path, definition)))
                    return false;
                if (File.Exists(oldPath))
                {
                    File.Move(oldPath, path);
                    definition.SignatureFileName = Path.GetFileName(path);
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error(Name + ": Error renaming signature: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The install's values for the identity's signature prefs; sig_file-rel is left out, so it
        /// is removed.
        /// </summary>
        private Dictionary<string, Preference> SignatureValues(IEmailAccount account, string path, SignatureDefinition definition)
        {
            string prefix = "mail.identity." + account.ProfileNum + ".";
            return new Dictionary<string, Preference>
            {
                { "attach_signature", new Preference { FullName = prefix + "attach_signature", Value = "true" } },
                { "htmlSigFormat", new Preference { FullName = prefix + "htmlSigFormat", Value = "true" } },
                { "sig_file", new Preference { FullName = prefix + "sig_file", Value = EscapePath(path), Quoted = true } },
                { "sig_on_reply", new Preference { FullName = prefix + "sig_on_reply", Value = definition.ForReplies ? "true" : "false" } },
                { "sig_on_fwd", new Preference { FullName = prefix + "sig_on_fwd", Value = definition.ForForwards ? "true" : "false" } }
            };
        }

        /// <summary>
        /// Sets the identity's signature prefs to the given values, removing those not given.
        /// ReplaceIfPreference and Remove give up at a line they cannot parse, so prefs.js is saved
        /// only when every value took.
        /// </summary>
        private bool SetIdentityPrefs(IEmailAccount account, Dictionary<string, Preference> values)
        {
            string prefix = "mail.identity." + account.ProfileNum + ".";
            using (var prefs = new PreferenceEnumerator(account.ProfilesKey, Name))
            {
                foreach (string name in SignaturePrefs)
                {
                    if (values.TryGetValue(name, out Preference pref))
                        prefs.ReplaceIfPreference(pref);
                    else
                        prefs.Remove(new Preference { FullName = prefix + name });
                }
                GetIdentities(prefs).TryGetValue(account.ProfileNum, out var identity);
                if (identity == null || !SignaturePrefs.All(name => values.TryGetValue(name, out Preference pref)
                        ? identity.TryGetValue(name, out Preference current) && current.Value == pref.Value
                        : !identity.ContainsKey(name)))
                {
                    log.Error(Name + ": Error updating the signature preferences of " + account.Name + ", preferences left unchanged.");
                    return false;
                }
                prefs.SaveChanges();
            }
            return true;
        }

        private string GetIdentityPref(IEmailAccount account, string name)
        {
            using (var prefs = new PreferenceEnumerator(account.ProfilesKey, Name))
            {
                if (GetIdentities(prefs).TryGetValue(account.ProfileNum, out var identity) && identity.TryGetValue(name, out Preference pref))
                    return pref.Value;
            }
            return null;
        }

        /// <summary>
        /// The identities of a prefs.js by id (e.g. "id1"), each with its prefs by short name (e.g.
        /// "useremail" for mail.identity.id1.useremail).
        /// </summary>
        private static Dictionary<string, Dictionary<string, Preference>> GetIdentities(PreferenceEnumerator prefs)
        {
            var identities = new Dictionary<string, Dictionary<string, Preference>>();
            for (Preference pref = prefs.GetFirstPreference(); pref != null; pref = prefs.GetNextPreference())
            {
                if (pref.SplitName.Length == 4 && pref.SplitName[0] == "mail" && pref.SplitName[1] == "identity")
                {
                    if (!identities.ContainsKey(pref.SplitName[2]))
                        identities.Add(pref.SplitName[2], new Dictionary<string, Preference>());
                    identities[pref.SplitName[2]][pref.SplitName[3]] = pref;
                }
            }
            return identities;
        }

        /// <summary>
        /// The path StoreSignature writes the signature to.
        /// </summary>
        private string GetStorePath(string name)
        {
            return SignatureStoreFolder + name + ".html";
        }

        /// <summary>
        /// A path as it is written in a prefs.js string.
        /// </summary>
        private static string EscapePath(string path)
        {
            return path.Replace("\\", "\\\\");
        }

        private void GetExecutablePath(string registryPath)
        {
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, this.RegView))
            {
                using (RegistryKey key = localKey.OpenSubKey(registryPath + "\\" + Version + "\\Main", RegistryKeyPermissionCheck.ReadSubTree))
                {
                    if (key?.GetValue("PathToExe") is string path)
                    {
                        this.ExePath = path;
                    }
                }
            }
            log.Info("Path for " + Name + " " + Version + " = " + ExePath);
        }

        /// <summary>
        /// Every [Profile] section of profiles.ini with a Path; IsRelative=1 puts the path under the
        /// program's %APPDATA% folder.
        /// </summary>
        private void GetAccounts(string folder)
        {
            string iniPath = folder + "profiles.ini";
            if (!File.Exists(iniPath))
            {
                log.Info(Name + ": No profiles found.");
                return;
            }
            string profileName = null, profilePath = null;
            bool relative = false;
            // The closing "[" ends the last section.
            foreach (string line in File.ReadAllLines(iniPath).Select(l => l.Trim()).Concat(new[] { "[" }))
            {
                if (line.StartsWith("["))
                {
                    if (profilePath != null)
                        GetProfileAccounts(profileName, relative ? Path.Combine(folder, profilePath) : profilePath);
                    profileName = profilePath = null;
                    relative = false;
                }
                else if (line.StartsWith("Name="))
                    profileName = line.Substring(5);
                else if (line.StartsWith("Path="))
                    profilePath = line.Substring(5);
                else if (line.StartsWith("IsRelative="))
                    relative = line == "IsRelative=1";
            }
            log.Debug(Name + ": Finished gathering accounts for version " + Version + ", " + Accounts.Count + " found.");
        }

        /// <summary>
        /// One account per identity with an e-mail address. An identity already using a signature
        /// from the store has nothing of its own to restore.
        /// </summary>
        private void GetProfileAccounts(string profileName, string profilePath)
        {
            string prefsPath = Path.Combine(profilePath, "prefs.js");
            if (!File.Exists(prefsPath))
                return;
            using (var prefs = new PreferenceEnumerator(prefsPath, Name))
            {
                string storeFolder = EscapePath(GetStorePath(""));
                foreach (var identity in GetIdentities(prefs))
                {
                    if (!identity.Value.TryGetValue("useremail", out Preference email) || string.IsNullOrWhiteSpace(email.Value))
                        continue;
                    identity.Value.TryGetValue("fullName", out Preference fullName);
                    var account = new MozillaEmailAccount
                    {
                        Name = email.Value,
                        DisplayName = string.IsNullOrWhiteSpace(fullName?.Value) ? email.Value : fullName.Value + " (" + email.Value + ")",
                        ProfileName = profileName,
                        ProfilesKey = Path.GetFullPath(prefsPath),
                        ProfileNum = identity.Key,
                        BackupPrefs = new Dictionary<string, Preference>()
                    };
                    if (!(identity.Value.TryGetValue("sig_file", out Preference sigFile) && sigFile.Value.StartsWith(storeFolder, StringComparison.OrdinalIgnoreCase)))
                    {
                        foreach (string name in SignaturePrefs.Where(identity.Value.ContainsKey))
                            account.BackupPrefs.Add(name, identity.Value[name]);
                    }
                    log.Debug(Name + ": -Found account: " + account.DisplayName + " (" + identity.Key + ", " + prefsPath + ")");
                    Accounts.Add(account);
                }
            }
        }

        /// <summary>
        /// ProfilesKey is the profile's prefs.js, ProfileNum the identity id.
        /// </summary>
        private class MozillaEmailAccount : IEmailAccount
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string ProfileName { get; set; }
            public string ProfilesKey { get; set; }
            public string ProfileNum { get; set; }
            public string BackupNewSig { get; set; }
            public string BackupFwdSig { get; set; }
            public string BackupReplySig { get; set; }
            public Dictionary<string, Preference> BackupPrefs { get; set; }
        }
    }
}
