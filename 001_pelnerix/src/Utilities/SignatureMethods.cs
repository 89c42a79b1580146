// PLACEHOLDER (lead): replaced by the signature-key helper.
using System;
using System.Collections.Generic;
using log4net;
namespace pelnerix.Utilities
{
    public static class SignatureMethods
    {
        public static SignatureCheckResult CheckSignature(string key) => throw new NotImplementedException();
        public static IEnumerable<(string Key, string HTML, string LogoSrc)> CheckSignatures(List<(string Key, string LastUpdated)> keys) => throw new NotImplementedException();
        public static bool IsSigStudioKey(string key) => throw new NotImplementedException();
        public static void CreateBugReport(object ParentViewModel, ILog log) => throw new NotImplementedException();
    }
    public class SignatureNotificationMessage
    {
        public SignatureNotificationMessage(string message) { Message = message; }
        public string Message { get; }
    }
    public class SignatureRemove : SignatureMethodsBase
    {
        public override string ReopenMessage => "";
        public SignatureRemove(IEmailClient client, IEmailAccount account, pelnerix.Models.SignatureDefinition definition, pelnerix.Api.Repository.IClientRepository repository) : base(client, account, definition, repository) { }
        public void RemoveSignature() => throw new NotImplementedException();
    }
    public class SignatureRename : SignatureMethodsBase
    {
        public override string ReopenMessage => "";
        public SignatureRename(IEmailClient client, IEmailAccount account, pelnerix.Models.SignatureDefinition definition, pelnerix.Api.Repository.IClientRepository repository) : base(client, account, definition, repository) { }
        public bool RenameSignature(string originalName, string newName) => throw new NotImplementedException();
    }
}
