using pelnerix.Api.Repository;
using pelnerix.Models;

namespace pelnerix.Utilities
{
    public class SignatureRename : SignatureMethodsBase
    {
        public override string ReopenMessage { get { return "Signature has been successfully renamed."; } }

        public SignatureRename(IEmailClient client, IEmailAccount account, SignatureDefinition definition, IClientRepository repository) : base (client, account, definition, repository) { }

        /// <summary>
        /// False when the client refuses the new name (a signature with that name exists); the
        /// repository is then left as it was.
        /// </summary>
        public bool RenameSignature(string originalName, string newName)
        {
            if (!Client.UpdateNameSignature(Account, originalName, newName, Definition))
            {
                return false;
            }
            Repository.SaveSignature(Definition);
            return true;
        }
    }
}
