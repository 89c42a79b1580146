/*
 * Finds installed mail clients of several kinds on the machine and collects them in Clients. The
 * constructor picks the registry views to search: the 32-bit view always, and the 64-bit view on a
 * 64-bit OS. It then runs the discovery steps for Postbox, Thunderbird, Mailbird and eM Client in
 * that order. The first three are found by opening HKEY_LOCAL_MACHINE keys in each view, while eM
 * Client does its own lookup and is kept only if it reports itself installed. Each step logs how
 * many clients it added by comparing list counts before and after.
 */
using System;
using System.Collections.Generic;

using pelnerix.Models;

namespace pelnerix.ViewModel
{
    class MozillaProvider : IEmailProvider
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private List<Microsoft.Win32.RegistryView> RegistryViews { get; set; }
        public List<IEmailClient> Clients { get; private set; }

        public string Name { get; private set; } = "Mozilla";

        public MozillaProvider()
        {
            this.RegistryViews = new List<Microsoft.Win32.RegistryView>();
            RegistryViews.Add(Microsoft.Win32.RegistryView.Registry32);
            // On a 64-bit OS both views are searched, so a product whose key appears in both
            // yields one client per view.
            if (Environment.Is64BitOperatingSystem)
            {
                RegistryViews.Add(Microsoft.Win32.RegistryView.Registry64);
            }

            Clients = new List<IEmailClient>();
            // The first exception ends discovery: later steps are skipped, but clients already
            // added stay in Clients.
            try
            {
                this.GetInstalledPostboxClients();
                this.GetInstalledThunderbirdClients();
                this.GetInstalledMailbirdClients();
                this.GetInstalledEmClients();
            } catch (System.Exception e)
            {
                // Only the message and stack trace are logged, at debug level.
                log.Debug(e.Message);
                log.Debug(e.StackTrace);   
            }
        }


        private void GetInstalledEmClients()
        {
            log.Debug("eM Client: Gather versions...");

            int startingCount = Clients.Count;

            // Constructing the client runs its registry and database lookups right away.
            IEmailClient emClient = new eMClientEmailClient();

            if (emClient.Installed)
            {
                Clients.Add(emClient);
            }


            // The difference here is 0 or 1, as at most one eM Client is added.
            log.Debug("eM Client: Finished gathering versions " + (Clients.Count - startingCount).ToString() + " version(s) found.");
        }


        private void GetInstalledMailbirdClients()
        {
            log.Debug("Mailbird: Gather versions...");

            int startingCount = Clients.Count;

            foreach (Microsoft.Win32.RegistryView view in RegistryViews)
            {
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                {
                    using (Microsoft.Win32.RegistryKey mbKey = baseKey.OpenSubKey(@"Software\Mailbird", Microsoft.Win32.RegistryKeyPermissionCheck.ReadSubTree))
                    {
                        if (mbKey != null)
                        {                            
                            // One client is added per view in which the key exists, with the
                            // version taken from the key's Version value.
                            var mailbirdEmailClient = new MailbirdEmailClient(mbKey.GetValue("Version").ToString(), view);
                            log.Debug("Mailbird: -Adding version: " + mbKey.GetValue("Version")?.ToString() + ", " + (view == Microsoft.Win32.RegistryView.Registry64 ? "64-bit" : "32-bit"));
                            Clients.Add(mailbirdEmailClient);
                        }
                    }
                }
            }

            log.Debug("Mailbird: Finished gathering versions " + (Clients.Count - startingCount).ToString() + " version(s) found.");
        }

        private void GetInstalledPostboxClients()
        {
            log.Debug("Postbox: Gather versions...");

            int startingCount = Clients.Count;

            foreach (Microsoft.Win32.RegistryView view in RegistryViews)
            {
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                {
                    using (Microsoft.Win32.RegistryKey pbKey = baseKey.OpenSubKey(@"SOFTWARE\Postbox\Postbox"))
                    {
                        if (pbKey != null)
                        {

                            // Each subkey name is taken as a version, giving one client per subkey
                            // per view. For example, two subkeys present in both views give four
                            // clients.
                            foreach (string subKeyName in pbKey.GetSubKeyNames())
                            {
                                var pbEmailClient = new PostboxEmailClient(subKeyName, view);
                                log.Debug("Postbox: -Adding version: " + subKeyName + ", " + (view == Microsoft.Win32.RegistryView.Registry64 ? "64-bit" : "32-bit"));
                                Clients.Add(pbEmailClient);
                            }
                        }
                    }
                }
            }

            log.Debug("Postbox: Finished gathering versions " + (Clients.Count - startingCount).ToString() + " version(s) found.");
        }

        private void GetInstalledThunderbirdClients()
        {
            log.Debug("Thunderbird: Gather versions...");

            int startingCount = Clients.Count;

            foreach (Microsoft.Win32.RegistryView view in RegistryViews)
            {
                using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                {
                    using (Microsoft.Win32.RegistryKey tbKey = baseKey.OpenSubKey(@"SOFTWARE\Mozilla\Mozilla Thunderbird"))
                    {
                        if (tbKey != null)
                        {
                            // Thunderbird follows the same scheme: one client per version subkey
                            // in each view.
                            foreach (string subKeyName in tbKey.GetSubKeyNames())
                            {
                                var tbEmailClient = new ThunderbirdEmailClient(subKeyName, view);
                                log.Debug("Thunderbird: -Adding version: " + subKeyName + ", " + (view == Microsoft.Win32.RegistryView.Registry64 ? "64-bit" : "32-bit"));
                                Clients.Add(tbEmailClient);
                            }
                        }
                    }
                }
            }

            log.Debug("Thunderbird: Finished gathering versions " + (Clients.Count - startingCount).ToString() + " version(s) found.");
        }

    }
}
