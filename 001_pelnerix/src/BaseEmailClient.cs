using pelnerix.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace pelnerix
{
	/// <summary>
	/// Abstract class for intalling email signatures into the local email clients.
	/// </summary>
	public abstract class BaseEmailClient : IEmailClient
	{
		protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Name of the client
		/// </summary>
		public virtual string Name { get; protected set; } = "";

		public abstract int StatisticsId { get; }

		/// <summary>
		/// Gets the client description.
		/// </summary>
		public virtual string Description { get; protected set; } = "";
		/// <summary>
		/// Gets the client version.
		/// </summary>
		public virtual string Version { get; protected set; } = "0.0";
		/// <summary>
		/// Gets the client display name.
		/// </summary>
		public virtual string DisplayName { get; protected set; } = "";
		/// <summary>
		/// True if the application is installed on this machine
		/// </summary>
		public virtual bool Installed { get; protected set; }

		/// <summary>
		/// Defaults to the 64-bit registry view until set otherwise.
		/// </summary>
		public virtual Microsoft.Win32.RegistryView RegView { get; protected set; } = Microsoft.Win32.RegistryView.Registry64;

		public virtual bool UsesFiles => true;

		/// <summary>
		/// Running process of the client. Check .Exited/.HasExited for running status
		/// </summary>
		public virtual ProcessRunner Process { get; protected set; }

		/// <summary>
		/// If TRUE, it is possible to install an email signature for a new email composition
		/// The primary default signature (if there are more) is installed/configured for the currently used client
		/// </summary>
		public virtual bool OnNewSupported { get; protected set; }

		/// <summary>
		/// If True, it is possible to install a forward email signature.
		/// The primary forward email signature (if more are defined) is installed/configured for the currently used email client.
		/// </summary>
		public virtual bool OnFwdSupported { get; protected set; }
		/// <summary>
		/// If True, it is possible to install a reply email signature.
		/// The primary reply email signature (if more are defined) is installed/configured for the currently used email client.
		/// </summary>
		public virtual bool OnReplySupported { get; protected set; }
		/// <summary>
		/// If True, it is possible to install reply and forward email signatures.
		/// The primary reply and forward email signatures (if more than one are defined) is installed/configured for the currently used email client.
		/// </summary>
		public virtual bool OnReplyFwdSupported { get; protected set; }

		/// <summary>
		/// If email accounts are supported, and this is TRUE the signature is only installed once per machine,
		/// and it will APPLY FOR ALL USERS for the email client.
		/// </summary>
		public virtual bool GlobalSignature { get; protected set; }

		/// <summary>
		/// Indicate whether the client requires closing-down, and restarting for the settings to take effect.
		/// </summary>
		public virtual bool RequiresRestart => true;

		/// <summary>
		/// If the email client supports it, accounts that the signature can be installed for.
		/// </summary>
		public virtual List<IEmailAccount> Accounts { get; protected set; }


		public IEmailClient oldClient;
		public IEmailAccount oldAccount;
		public bool rename = false;

		/// <summary>
		/// The base versions always throw, so every concrete client supporting these operations
		/// must override them.
		/// </summary>
		public virtual bool InstallSignature(IEmailAccount account, SignatureDefinition definition)
		{
			throw new ArgumentException("Email client undefined, install signature not available");
		}

		public virtual bool UninstallSignature(IEmailAccount account, SignatureDefinition definition)
		{
			throw new ArgumentException("Email client undefined, uninstall signature not available");
		}

		public virtual bool UpdateNameSignature(IEmailAccount account, string originalName, string NewName, SignatureDefinition definition)
		{
			throw new ArgumentException("Email client undefined, uninstall signature not available");
		}
		/// <summary>
		/// Strips characters not allowed in file names, e.g. "Sales/EU" becomes "SalesEU". The
		/// result can be empty if every character is invalid; a null name throws.
		/// </summary>
		public static string ValidateSignatureName(string name)
		{
			var invalidChars = Path.GetInvalidFileNameChars();
			return new string(name.Where(x => !invalidChars.Contains(x)).ToArray());
		}

		/// <summary>
		/// The SIGFILE-folder: one folder per client Name under ProgramData; an empty Name puts
		/// files directly in the signatures folder.
		/// </summary>
		protected string SignatureStoreFolder => Environment.ExpandEnvironmentVariables("%programdata%\\jalnezo\\pelnerix\\signatures\\" + Name + "\\");

		/// <summary>
		/// Store a signature in the SIGFILE-folder
		/// </summary>
		/// <param name="html">Signature html code</param>
		/// <param name="name">Name of signature (without extension)</param>
		/// <returns>Returns stored file name/path if successful, otherwise string.empty.</returns>
		public string StoreSignature(string html, string name)
		{
			var sigFolder = SignatureStoreFolder;
			// No-op when the folder already exists.
			Directory.CreateDirectory(sigFolder);
			// name is appended as given, so it must already be a valid file name (see
			// ValidateSignatureName).
			var path = sigFolder + name + ".html";
			if (File.Exists(path))
				log.Warn("Stored signature already exists, overwriting: " + Path.GetFileName(path));
			if (HtmlToFile(html, path))
				return path;
			return string.Empty;
		}

		public bool SignatureExistsInStore(string name)
		{
			var sigFolder = SignatureStoreFolder;
			if (!Directory.Exists(sigFolder))
			{
				return false;
			}
			if (File.Exists(sigFolder + name + ".html"))
				return true;
			return false;
		}

		/// <summary>
		/// Store a string in a file.
		/// </summary>
		/// <param name="html">The signature html code</param>
		/// <param name="path">Output file location & name</param>
		/// <returns>True if successful, otherwise false.</returns>
		public bool HtmlToFile(string html, string path)
		{
			try
			{
				// FileMode.Create truncates an existing file, so an overwrite leaves no old
				// trailing content.
				using (var f = File.Open(path, FileMode.Create))
				{
					Byte[] bytes = new UTF8Encoding(true).GetBytes(html);
					f.Write(bytes, 0, bytes.Length);
				}
			}
			catch (Exception e)
			{
				// Errors are logged and reported as false rather than thrown.
				log.Error(Name + ": Error storing signature: " + Path.GetFileName(path) + ", " + e.Message);
				return false;
			}
			// Success is reported only if the file exists after the write.
			return File.Exists(path);
		}
	}
}
