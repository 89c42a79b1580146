/*
 * Installs one definition into one account: it saves it to the repository first, then hands it to
 * the client, and returns a message for the user.
 */
using System;
using System.Windows.Threading;
using log4net;
using pelnerix.Api.Repository;
using pelnerix.Models;
using pelnerix.Utilities;
using System.Globalization;

namespace pelnerix.Utilities
{
    public class SignatureInstall : SignatureMethodsBase
    {
        public override string ReopenMessage { get { return "Signature has been successfully installed."; } }

        public SignatureInstall(IEmailClient client, IEmailAccount account, SignatureDefinition definition, IClientRepository repository) : base (client, account, definition, repository) { }

        public string DoAll()
        {
            string summary = null;
            // The restart wording is chosen only when the client needs a restart and its process
            // is running at this moment. The summary is fixed before the install runs.
            if (Client.RequiresRestart && Client.Process.IsRunning())
            {
                summary = "Changes have been made to your email signature. To apply these changes, please restart " + Client.Name + ".";
            }
            else
            {
                summary = "Changes have been made to your " + Client.Name + " signature.";
            }
            InstallSignature();
            return summary;
        }

        public void InstallSignature()
        {
            // A blank LastUpdated is filled with the current local time in en-US general format,
            // month/day/year with 12-hour time.
            if (String.IsNullOrWhiteSpace(Definition.LastUpdated))
            {
                Definition.LastUpdated = DateTime.Now.ToString("G", CultureInfo.CreateSpecificCulture("en-US"));
            }
            // Repository save comes first, so if the client install throws, the saved definition
            // stays.
            Repository.SaveSignature(Definition);
            Client.InstallSignature(Account, Definition);
        }
    }
}
