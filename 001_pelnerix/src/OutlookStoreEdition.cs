using pelnerix.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace pelnerix
{
	/// <summary>
	/// The Microsoft Store ("new") Outlook. It keeps its settings inside its app package, out of reach
	/// of the registry values and signature folder the other Outlook clients use, so it is only listed
	/// to show the new-Outlook prompt and installs nothing.
	/// </summary>
	public class OutlookStoreEdition : BaseEmailClient
	{
		/// <summary>
		/// The current user's package repository, one subkey per installed package full name.
		/// </summary>
		private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
		private static readonly string[] PackageNames = { "Microsoft.OutlookForWindows_", "Microsoft.Office.Desktop.Outlook_" };

		public OutlookStoreEdition()
		{
			Name = "Outlook Store edition";
			DisplayName = Name;
			Accounts = new List<IEmailAccount>();
			Process = new ProcessRunner(null, false);
			using (var packages = Registry.CurrentUser.OpenSubKey(PackagesKey, false))
			{
				Installed = packages != null && packages.GetSubKeyNames()
					.Any(p => PackageNames.Any(n => p.StartsWith(n, StringComparison.OrdinalIgnoreCase)));
			}
		}

		public override int StatisticsId => (int)StatisticsIds.OutlookStoreEdition;

		public override bool RequiresRestart => false;

		public override bool InstallSignature(IEmailAccount account, SignatureDefinition definition)
		{
			log.Info(Name + ": signatures are not installed into this client.");
			return false;
		}

		public override bool UninstallSignature(IEmailAccount account, SignatureDefinition definition) => false;

		public override bool UpdateNameSignature(IEmailAccount account, string originalName, string NewName, SignatureDefinition definition) => false;
	}
}
