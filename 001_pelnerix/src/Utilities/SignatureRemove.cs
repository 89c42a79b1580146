/*
 * Removes a signature by having the client uninstall it and then deleting its definition from the
 * repository, in that order and whatever the uninstall returns.
 */
using pelnerix.Api.Repository;
using pelnerix.Models;

namespace pelnerix.Utilities
{
    public class SignatureRemove : SignatureMethodsBase
    {
        public override string ReopenMessage { get { return "Signature has been successfully removed."; } }

        public SignatureRemove(IEmailClient client, IEmailAccount account, SignatureDefinition definition, IClientRepository repository) : base (client, account, definition, repository) { }

        public void RemoveSignature()
        {
            Client.UninstallSignature(Account, Definition);
            Repository.DeleteSignature(Definition);
        }
    }
}
