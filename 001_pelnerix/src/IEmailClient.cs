namespace pelnerix;

using System.Collections.Generic;

using pelnerix.Models;

/// <summary>
/// An account as one mail client sees it; the Backup properties hold the signatures kept for the
/// managed block.
/// </summary>
public interface IEmailAccount
{
    public string Name { get; set; }

    public string DisplayName { get; set; }

    public string ProfileName { get; set; }

    public string ProfilesKey { get; set; }

    public string ProfileNum { get; set; }

    // Support for the managed block
    public string BackupNewSig { get; set; }

    public string BackupFwdSig { get; set; }

    public string BackupReplySig { get; set; }
} // interface IEmailAccount

/// <summary>
/// One mail program on the PC; the flags tell the interface which signature events and storage it
/// supports.
/// </summary>
public interface IEmailClient
{
    // Name of Application, values must match values in resource dictionary for logos
    public string Name { get; }

    // Description of the application
    public string Description { get; }

    // Version of the application
    public string Version { get; }

    // Is Client Supported (ie does it exist and do we have code (and tests pass))
    public bool Installed { get; }

    // Name of the application as shown to the user
    public string DisplayName { get; }

    // Core logic - does this email application use a global (one size fits all) signature
    public bool GlobalSignature { get; }

    // If process uses ProcessRunner instead of identifying the Process
    public ProcessRunner Process { get; }

    // If application supports the new message event
    public bool OnNewSupported { get; }

    // If application supports the forward event
    public bool OnFwdSupported { get; }

    // If application supports the reply event
    public bool OnReplySupported { get; }

    // If application supports the reply forward event
    public bool OnReplyFwdSupported { get; }

    // If application uses signature files
    public bool UsesFiles { get; }

    // List of Accounts that the client
    public List<IEmailAccount> Accounts { get; }

    // A client may need to restart
    public bool RequiresRestart { get; }

    // This returns an Id that we can use to generate click stats
    public int StatisticsId { get; }

    // Client logic - has really strong ties into the user interface

    // Called when a signature needs to install the signature against the identity
    // Creates a new signature and sets it to the identity where the identity is not configured for a signature
    public bool InstallSignature(IEmailAccount account, SignatureDefinition definition);

    // Called when a signature is deleted - so need to remove any references to the deleted signature
    public bool UninstallSignature(IEmailAccount account, SignatureDefinition definition);

    // Called when a signature is updated
    public bool UpdateNameSignature(IEmailAccount account, string originalName, string NewName, SignatureDefinition definition);
} // interface IEmailClient

/// <summary>
/// Groups related clients under one name so they can be listed together.
/// </summary>
public interface IEmailProvider
{
    public string Name { get; }

    public List<IEmailClient> Clients { get; }
} // interface IEmailProvider
