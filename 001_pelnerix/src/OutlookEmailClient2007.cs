/*
 * Client for version 12.0 whose accounts live under the per-user messaging-subsystem profiles key,
 * with selections written as binary values. InstallSignatureRegistry first clears the selection on
 * the account from the previous install, held in the shared oldAccount, unless a rename is
 * running, then writes the current account. GetAccounts reads those profiles without profile
 * names, and UninstallSignatureRegistry clears both selections on the account's key.
 */
using pelnerix.Utilities;
using log4net;
using Microsoft.Win32;
using System;

namespace pelnerix
{
    public class OutlookEmailClient2007 : OutlookEmailClient
    {
        public OutlookEmailClient2007(RegistryView regView) : base(regView)
        {
        }

        protected override void SetClientInfo()
        {
            Version = "12.0";
            Name = "Outlook 2007";
        }

        /// <summary>
        /// Builds the key path from the account's profile location under the current-user hive. A
        /// missing key throws, which InstallSignature logs and rethrows after deleting the file.
        /// </summary>
        protected override bool InstallSignatureRegistry(IEmailAccount account, string name, string path,
            bool fwdSig = true, bool replySig = false)
        {
            // HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
            // \00000001\Account Name
            // \00000001\Display Name
            // \00000001\New Signature
            // \00000001\Reply-Forward Signature						
            string accountRegKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\" + account.ProfilesKey + @"\" + account.ProfileNum;

            // Remove old signature
            if (!rename && oldAccount != null && oldAccount.ProfilesKey != null)
            {
                // Clears both selections on the previously installed account, passing a null name
                // with both flags false.
                string oldAccountRegKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\" + oldAccount.ProfilesKey + @"\" + oldAccount.ProfileNum;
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
            // Assigned before the current key is opened, so even if opening fails the next install
            // treats this account as the previous one.
            oldAccount = account;

            // Read Account key - cannot just save it since we opened a different instance
            using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, this.RegView))
            {
                // oldAccount now equals account, so the first call below, with both flags false,
                // clears both values on this key before the second writes the requested ones; a
                // selection whose flag is false therefore ends up cleared.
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
        /// Exceptions are logged, with any inner exception, and rethrown to the constructor's
        /// caller.
        /// </summary>
        protected override bool GetAccounts()
        {
            log.Debug(Name + ": Gather accounts for version " + Version + "...");
            Accounts = new System.Collections.Generic.List<IEmailAccount>();

            try
            {
                // Get all V2 accounts
                // HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
                //   \00000001\Account Name
                //   \00000001\Display Name
                //   \00000001\New Signature
                //   \00000001\Reply-Forward Signature
                using (RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, this.RegView))
                using (RegistryKey profilesKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\", false))
                {
                    // With no profile name, the UID fallback in ReadAccountSubKey names such
                    // accounts "Unknown account".
                    return GetAccountsRegistryKey(profilesKey); //No profilenames in 2007
                }
            }
            catch (Exception ex)
            {
                log.Error("Error getting accounts", ex);
                if (ex.InnerException != null)
                {
                    log.Error("Error getting accounts, inner exception", ex.InnerException);
                }

                throw;
            }
        }

        /// <summary>
        /// Returns false without touching anything when the account or its profile location is
        /// missing, so UninstallSignature keeps the file. Otherwise it clears both selection values
        /// with a null name; a missing key throws, which UninstallSignature turns into false.
        /// </summary>
        protected override bool UninstallSignatureRegistry(IEmailAccount account, string path)
        {
            if (account != null && account.ProfilesKey != null)
            {
                // HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\9375CFF0413111d3B88A00104B2A6676\
                //   \00000001\Account Name
                //   \00000001\Display Name
                //   \00000001\New Signature
                //   \00000001\Reply-Forward Signature						
                string accountRegKeyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Outlook\" + account.ProfilesKey + @"\" + account.ProfileNum;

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
    }
}
