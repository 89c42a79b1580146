/*
 * Client for version 16.0 and later whose profiles sit under the versioned key in the current-user
 * hive, one level per named profile. At construction SetClientInfo runs CheckOutlookVersion, which
 * runs a script beside the assembly, parses its scan log and sets Name, Version and the statistics
 * id; any failure is logged and leaves the defaults set at its start. Install and uninstall follow
 * the 12.0 logic with the profile name in the key path. GetAccounts walks every profile and, when
 * none yields accounts, logs which versioned keys hold profiles.
 */
using pelnerix.Utilities;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace pelnerix
{
    public class OutlookEmailClient2016 : OutlookEmailClient
    {
        private const string TEMP_SUB_KEY = "S-1-5-21";
        private int _statisticsId;
        /// <summary>
        /// Set only in CheckOutlookVersion; a subclass whose SetClientInfo does not call it leaves
        /// this at 0.
        /// </summary>
        public override int StatisticsId => _statisticsId;

        public OutlookEmailClient2016(RegistryView regView) : base(regView)
        {
        }

        /// <summary>
        /// Runs the script, waits for it, then reads the first matching log file line by line for a
        /// product name and a build number. Any exception, including a missing log, is caught and
        /// logged, leaving whatever values were already set.
        /// </summary>
        public void CheckOutlookVersion()
        {
            try
            {
                // Defaults come first so that a failure later on still leaves a usable version,
                // name and id.
                _statisticsId = (int)StatisticsIds.Outlook2016ExtendedSupport;
                Version = "16.0";
                Name = "Outlook 2016";
                string productName = "";
                string officeCheckerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "office_checker.vbs");

                var productReg = new Regex("Config ProductName *(?'product'.*)");
                var buildReg = new Regex("BuildNumber *(?'major'[0-9]*)\\.(?'minor'[0-9]*)\\.(?'build'[0-9]*)\\.(?'rev'[0-9]*)");

                // The log folder is passed with the variable unexpanded; the log is later looked
                // for in the expanded form of the same folder.
                var officeChecker = new System.Diagnostics.Process()
                {
                    StartInfo = new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = "cscript",
                        Arguments = $"\"{officeCheckerPath}\" /basic /quiet /logfolder \"%appdata%/esrdata/logs\"",
                        WindowStyle = ProcessWindowStyle.Hidden,
                    }
                };

                officeChecker.Start();
                // Blocks the caller, and so the constructor, until the script exits.
                officeChecker.WaitForExit();
                officeChecker.Close();

                string logFolderPath = Environment.ExpandEnvironmentVariables("%appdata%/esrdata/logs");
                // No matching file makes the index below throw, which the outer catch logs.
                // GetFiles returns rooted paths here, so Combine yields logFiles[0] unchanged.
                string[] logFiles = Directory.GetFiles(logFolderPath, "*ROIScan.log");
                string roiScanLog = Path.Combine(logFolderPath, logFiles[0]);
                if (File.Exists(roiScanLog))
                {
                    using (StreamReader sr = File.OpenText(roiScanLog))
                    {
                        // Every line is tested against both patterns and later matches overwrite
                        // earlier ones, so the last product and build lines win.
                        foreach (string line in sr.ReadToEnd().Split('\n'))
                        {
                            Match match = productReg.Match(line);
                            if (match.Success)
                            {
                                productName = match.Groups["product"].Value;
                            }
                            match = buildReg.Match(line);
                            if (match.Success)
                            {
                                // Version keeps major.minor; build "16.0.12000.5" gives "16.0"
                                // and, with 12000 above 9999, the 2019 name and id, while
                                // "16.0.4000.1" keeps the 2016 name. An empty or oversized build
                                // group makes Parse throw into the outer catch.
                                Version = match.Groups["major"].Value + "." + match.Groups["minor"].Value;
                                //if build number > 9999, its new ClickToRun = Outlook 2019
                                if (Int32.Parse(match.Groups["build"].Value) > 9999)
                                {
                                    Name = "Outlook 2019";
                                    _statisticsId = (int)StatisticsIds.Outlook2019;
                                }
                                else
                                {
                                    Name = "Outlook 2016";
                                }
                            }
                        }
                    }
                }

                // Overwrite name here if it is Office 365
                if (productName.IndexOf("O365", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A product name containing "O365" in any case overrides the name chosen from
                    // the build; the statistics id stays as set above.
                    Name = "Outlook for Office 365";
                }
            }
            catch (Exception e)
            {
                log.Error("Error detecting the Outlook 2016/2019/365 edition via office_checker.vbs", e);
            }
        }

        protected override void SetClientInfo()
        {
            CheckOutlookVersion();
        }

        /// <summary>
        /// The key path adds the profile name to the location, for example
        /// Profiles\{ProfileName}\{ProfilesKey}\{ProfileNum} under the Version branch.
        /// </summary>
        protected override bool InstallSignatureRegistry(IEmailAccount account, string name, string path,
            bool fwdSig = true, bool replySig = false)
        {
            // HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
            // \00000001\Account Name
            // \00000001\Display Name
            // \00000001\New Signature
            // \00000001\Reply-Forward Signature						
            string accountRegKeyPath = @"SOFTWARE\Microsoft\Office\" + Version + @"\Outlook\Profiles\" + account.ProfileName + @"\" + account.ProfilesKey + @"\" + account.ProfileNum;
            // Remove old signature
            if (!rename)
            {
                if (oldAccount?.ProfilesKey != null)
                {
                    string oldAccountRegKeyPath = @"SOFTWARE\Microsoft\Office\" + Version + @"\Outlook\Profiles\" + oldAccount.ProfileName + @"\" + oldAccount.ProfilesKey + @"\" + oldAccount.ProfileNum;
                    using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, this.RegView))
                    {
                        using (RegistryKey key = localKey.OpenSubKey(oldAccountRegKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                        {
                            if (key == null)
                            {
                                throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", missing account details.");
                            }

                            // Update account with new signature name
                            InstallSignatureRegistryKey(key, oldAccount, null, path, false, false, RegistryValueKind.Binary);
                        }
                    }
                }
            }
            // Assigned before the current key is opened, so the next install treats this account
            // as the previous one even if opening fails.
            oldAccount = account;

            // Read Account key - cannot just save it since we opened a different instance
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, this.RegView))
            {
                // As in the 12.0 client, the first call clears both values on this key because
                // oldAccount is now this account, and the second writes only the requested ones.
                using (RegistryKey key = localKey.OpenSubKey(accountRegKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key == null)
                    {
                        throw new System.InvalidOperationException(Name + ": Error installing signature: " + name + ", missing account details.");
                    }

                    // Remove old signature
                    InstallSignatureRegistryKey(key, oldAccount, name, path, false, false, RegistryValueKind.Binary);

                    // Update account with new signature name
                    return InstallSignatureRegistryKey(key, account, name, path, fwdSig, replySig, RegistryValueKind.Binary);
                }
            }
        }

        /// <summary>
        /// Returns false when the account or its profile location is missing, so the file is kept;
        /// otherwise clears both selections, and a missing key throws into UninstallSignature's
        /// catch.
        /// </summary>
        protected override bool UninstallSignatureRegistry(IEmailAccount account, string path)
        {
            if (account != null && account.ProfilesKey != null)
            {
                // HKCU\Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
                //   \00000002\24320001
                //   \00000002\01023d0f00000000
                //		all the values are binary, several of them are little endian 4 byte integers
                //
                //   \00000002\9375CFF0413111d3B88A00104B2A6676
                string accountRegKeyPath = @"SOFTWARE\Microsoft\Office\" + Version + @"\Outlook\Profiles\" + account.ProfileName + @"\" + account.ProfilesKey +"\\" + account.ProfileNum;

                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, this.RegView))
                {
                    using (RegistryKey key = localKey.OpenSubKey(accountRegKeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                    {
                        if (key == null)
                        {
                            throw new System.InvalidOperationException(Name + ": Error installing signature:  missing account details.");
                        }

                        // Remove old signature
                        return InstallSignatureRegistryKey(key, account, null, path, false, false, RegistryValueKind.Binary);
                    }
                }
            }

            return false;
        }

        // Get all accounts
        // HKCU\Software\Microsoft\Office\16.0\Outlook\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
        //  	\1ee4ff8b51103c4d8789e1771a8854b5\
        //   \00000002\24320001	- PR_PROFILE_CONFIG_FLAGS
        //   \00000002\01023d0f00000000
        //		all the values are binary, several of them are little endian 4 byte integers
        //
        //   \00000002\9375CFF0413111d3B88A00104B2A6676
        //   		- there are many more of these sub keys, and apparently only SOME of them correspond to email IDs. That is, there's apparently
        //			information when you create an account that is stored differently from groupware/mail?
        //   		there are many binary values under this node. sometimes these seem to exactly match another sub node?
        // 	\1ee4ff8b51103c4d8789e1771a8854b5 	- a list of Identified email addresses, each of which seems to have a binary
        //											GUID, when shown as a string starts with 00...x
        //												this seems to be the OutlookID
        //                                          sometimes this matches something like 00000002\9375CFF0413111d3B88A00104B2A6676
        //   \00000003\00000005
        //  	\000000e3\0f020102 - little endian, 102, name to display in address book, format,
        //  				what else?
        //  	\a\0001
        //  	\b\0001
        // another list os sub keys - maybe to do with assigning an ID to something?
        // at least some UIDs match...
        // \03029594\5c156fff1529ed43a85804545a3114de00000000132800001b55fa20aa6611cd9bc800aa002fc45a
        protected override bool GetAccounts()
        {
            try
            {
                // Unlike the 12.0 client, any exception is logged and turned into false, so the
                // constructor completes with Installed false.
                return GetAccountsFromRegistry();
            }
            catch (Exception ex)
            {
                log.Error("Get accounts failed with exception", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the profiles key for the current Version; when it is missing, or no profile yields
        /// an account, it writes registry diagnostics and returns false.
        /// </summary>
        private bool GetAccountsFromRegistry()
        {
            log.Debug(Name + ": Gather accounts for version " + Version + "...");

            Accounts = new List<IEmailAccount>();
            bool found = false;

            // Opens the current-user hive for the process's own view, not RegView, unlike the
            // install and uninstall paths.
            using (var hkcu = Microsoft.Win32.Registry.CurrentUser)
            {
                string relativePath = @"SOFTWARE\Microsoft\Office\" + this.Version + @"\Outlook\Profiles";
                using (RegistryKey localKey = hkcu.OpenSubKey(relativePath, false))
                {
                    if (localKey == null)
                    {
                        log.Debug("Missing key " + relativePath + " in registry");
                        WriteRegistryDebugInfo(hkcu);
                        return false;
                    }
                    log.Debug("Key " + relativePath + " found, retrieving profiles");

                    foreach (string profileName in localKey.GetSubKeyNames())
                    {
                        try
                        {
                            log.Debug("Analyzing profile " + profileName);
                            using (var profilesKey = localKey.OpenSubKey(profileName, false))
                            {
                                // A failing profile is logged and skipped. Because
                                // GetAccountsRegistryKey reports the whole list, found stays true
                                // once any profile has added an account.
                                found |= GetAccountsRegistryKey(profilesKey, profileName);
                            }
                        }
                        catch (Exception ex)
                        {
                            log.Error("Failed to get accounts from profile " + profileName, ex);
                        }
                    }

                    if (!found)
                    {
                        WriteRegistryDebugInfo(hkcu);
                        return false;
                    }
                    return found;
                }
            }
        }

        /// <summary>
        /// Swallows any exception so diagnostics never make account discovery fail; the returned
        /// text is not used, as the entries reach the log through debug calls.
        /// </summary>
        private void WriteRegistryDebugInfo(RegistryKey hkcu)
        {
            try
            {
                // This may take a while
                LogRegistryEntries(hkcu);
            }
            catch (Exception ex)
            {
                log.Error("Failed gather detailed diagnostics", ex);
            }
        }

        /// <summary>
        /// Walks each subkey of the per-user Office key and, for those named like a version, logs
        /// the profile names under Outlook\Profiles, collecting every message into the returned
        /// text.
        /// </summary>
        private string LogRegistryEntries(RegistryKey hkcu)
        {
            StringBuilder builder = new StringBuilder();
            string officeKeyPath = @"SOFTWARE\Microsoft\Office";

            using (var officeKey = hkcu.OpenSubKey(officeKeyPath, false))
            {
                // Office base key should always exist
                if (officeKey == null)
                {
                    var message = $"Missing base key {officeKeyPath}, no office on this profile?";
                    log.Debug(message);
                    return message;
                }

                foreach (var versionKeyName in officeKey.GetSubKeyNames())
                {
                    // Only names parsing as invariant-culture numbers with a decimal point count
                    // as versions: "16.0" passes, "16,0" and non-numeric names are skipped and
                    // logged.
                    double version;
                    // Skip unversioned keys
                    if (!double.TryParse(versionKeyName, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out version))
                    {
                        var message = $"Skipped key {officeKey.Name}\\{versionKeyName}";
                        log.Debug(message);
                        builder.AppendLine(message);
                        continue;
                    }

                    using (var versionKey = officeKey.OpenSubKey(versionKeyName, false))
                    {
                        var message = "Checking " + Name + " version " + versionKeyName + " key";
                        log.Debug(message);
                        builder.AppendLine(message);

                        if (versionKey != null)
                        {
                            // A version without a profiles key is noted and the loop moves on to
                            // the next version.
                            using (var profiles = versionKey.OpenSubKey(@"Outlook\Profiles"))
                            {
                                if (profiles == null)
                                {
                                    message = "Key " + Name + " version " + versionKeyName + " doesn't contain any profiles";
                                    log.Debug(message);
                                    builder.AppendLine(message);
                                    continue;
                                }

                                var subKeyNames = profiles.GetSubKeyNames();
                                message = "Required version " + this.Version + ". Key " + Name + " version " + versionKeyName + " contains profiles: " + string.Join(", ", subKeyNames) + ".";
                                log.Debug(message);
                                builder.AppendLine(message);
                            }
                        }
                    }
                }
                return builder.ToString();
            }
        }
    }
}
