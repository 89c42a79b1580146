using pelnerix.Api.Repository;
using pelnerix.Models;

namespace pelnerix.Utilities
{
    public class SignatureRename : SignatureMethodsBase
    {
        public override string ReopenMessage { get { return "Signature has been successfully renamed."; } }

        public SignatureRename(IEmailClient client, IEmailAccount account, SignatureDefinition definition, IClientRepository repository) : base (client, account, definition, repository) { }

        /// <summary>
        /// False when the client refuses the new name (a signature with that name exists). The
        /// caller saves the renamed definition once the client has been reopened.
        /// </summary>
        public bool RenameSignature(string originalName, string newName)
        {
            return Client.UpdateNameSignature(Account, originalName, newName, Definition);
        }
    }
}
