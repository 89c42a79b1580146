#region Using Directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using pelnerix.ViewModel;
using log4net;
using Microsoft.Win32;

#endregion


namespace pelnerix.Helper
{
    /// <summary>
    /// This class represents the Email Client Reader
    /// done as singleton
    /// </summary>
    internal sealed class EmailClientReader
    {
        /// <summary>
        /// Returns a collection of Installed Email Clients
        /// </summary>
        public ObservableCollection<IEmailClient> InstalledEmailClients { get; } =
            new ObservableCollection<IEmailClient>();

        /// <summary>
        /// Returns a collection of Available Email Accounts
        /// </summary>
        public ObservableCollection<IEmailAccount> AvailableEmailAccounts { get; } =
            new ObservableCollection<IEmailAccount>();

        /// <summary>
        /// Private constructor
        /// </summary>
        private EmailClientReader() { }

        /// <summary>
        /// Returns the instance of the E.M.R from memory
        /// </summary>
        /// <returns>the current EmailClientReader</returns>
        public static EmailClientReader getInstance()
        {
            // The single instance is created by the static field initialiser, before any caller
            // can use it.
            return EMReader;
        }

        /// <summary>
        /// Call this method to initiate the process of reading
        /// all the installed mail clients
        /// </summary>
        public void InitEmailClients()
        {
            // Clients are appended without clearing the list, so a second call adds every client
            // again.
            PopulateInstalledEmailClients();
        }

        #region Helper Methods

        /// <summary>
        /// Populates the list of installed Email clients
        /// by populating only compatible Email providers
        /// </summary>
        private void PopulateInstalledEmailClients()
        {
            var emailProviders = new List<IEmailProvider>();
            try
            {
                log.Info("Gather installed email clients...");

                // Add Microsoft email clients provider
                try
                {
                    // AddProvider catches and logs its own constructor failures and returns false.
                    // The result is ignored here, so a failing provider is simply left out.
                    AddProvider<MicrosoftProvider>(emailProviders, "Microsoft");
                }
                catch (Exception microsoftClientsException)
                {
                    log.Error("Failed to gather Microsoft email clients: " + microsoftClientsException.Message);
                    log.Error("Failed to gather Microsoft email clients trace: " +
                              microsoftClientsException.StackTrace);
                }

                // Add Mozilla Email clients provider
                try
                {
                    AddProvider<MozillaProvider>(emailProviders, "Mozilla");
                }
                catch (Exception mozillaClientsException)
                {
                    log.Error("Failed to gather Mozilla email clients: " + mozillaClientsException.Message);
                    log.Error("Failed to gather Mozilla email clients trace: " + mozillaClientsException.StackTrace);
                }

                log.Info("Finished gathering installed email clients.");

                // Add all available clients to the installed email clients list
                foreach (var emailProvider in emailProviders)
                foreach (var client in emailProvider.Clients)
                    InstalledEmailClients.Add(client);
            }
            catch (Exception exception)
            {
                // A failure while enumerating a provider's Clients ends up here. Clients added
                // before the failure stay in the list, and the empty-list check below is skipped.
                log.Error("Failed to gather email clients: " + exception.Message);
                log.Error("Failed to gather email clients trace: " + exception.StackTrace);
                return;
            }

            // This is logged but not thrown, so callers see an empty collection.
            if (InstalledEmailClients.Count == 0)
                log.Error("Could not find any installed email clients.");
        }

        /// <summary>
        /// Tries to add an email provider from the type to the provider list parameter
        /// The downside of this method is that all IEmailProviders will inherit the same constructor
        /// </summary>
        /// <typeparam name="T">Provider type</typeparam>
        /// <param name="providers">List of provider to add to</param>
        /// <param name="name">Provider name</param>
        /// <returns>true if the provider was added</returns>
        private bool AddProvider<T>(List<IEmailProvider> providers, string name) where T : IEmailProvider, new()
        {
            // Any exception from the parameterless constructor or from Add is logged by message
            // only, without the trace, and gives false.
            try
            {
                providers.Add(new T());
                return true;
            }
            catch (Exception providerException)
            {
                log.Error("Failed to gather " + name + " email clients: " + providerException.Message);
                return false;
            }
        }

        #endregion

        #region Member Variables

        /// <summary>
        /// Member variable representing the Log utility
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Member variable representing the Email Client Reader
        /// </summary>
        private static EmailClientReader EMReader = new EmailClientReader();

        #endregion
    }
}
