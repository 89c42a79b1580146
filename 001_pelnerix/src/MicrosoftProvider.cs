/*
 * Builds the list of installed Outlook clients by scanning the Office registry key under HKLM in
 * the 32-bit view and, on a 64-bit OS, also in the 64-bit view. For each numeric Office version
 * subkey that has an outlook\InstallRoot subkey, a client object matching that version is created
 * with the view it was found in. All scanning happens in the constructor, which fills Clients
 * first and only then appends the store-edition client if it reports itself installed. Registry
 * failures are logged per view and per version, so one bad key does not stop the rest.
 */
using Microsoft.Win32;
using pelnerix;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace pelnerix
{
	/// <summary>
	/// Provides a list of Microsoft email clients
	/// </summary>
	internal class MicrosoftProvider : IEmailProvider
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private List<RegistryView> RegistryViews;
		public MicrosoftProvider()
		{
			RegistryViews = new List<RegistryView>();
			RegistryViews.Add(RegistryView.Registry32);
			if (Environment.Is64BitOperatingSystem)
			{
				RegistryViews.Add(RegistryView.Registry64);
			}
			// Must run before the store-edition check, because it creates the Clients list that
			// the Add below relies on.
			GetInstalledClients(); // sets up the Clients List
			try
			{
				var appClient = new OutlookStoreEdition();
				if (appClient.Installed)
				{
					Clients.Add(appClient);
				}
			}
			catch (Exception e)
			{
				log.Error("Error checking windows store application",e);
			}
		}

		public string Name { get; private set; } = "Microsoft";

		public List<IEmailClient> Clients { get; private set; }

		private void GetInstalledClients()
		{
			Clients = new List<IEmailClient>();
			// Outlook
			GetOutlookClients();
		}

		private void GetOutlookClients()
		{
			var clientCount = Clients.Count; // number of clients before parsing
			log.Debug("Outlook: Gather versions...");
			foreach (var regView in RegistryViews)
			{
				try
				{
					using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, regView))
					{
						using (var officeKey = key.OpenSubKey(@"SOFTWARE\Microsoft\Office", false))
						{
							if (officeKey != null)
							{
								var versions = officeKey.GetSubKeyNames();
								// Sorted by numeric version so that the reverse loop visits the
								// newest first. NumberStyles.Any lets "16.0" parse as 16, while
								// names such as "Common" are skipped. Example: subkeys 12.0, 16.0
								// and Common give entries 12 and 16, which are processed as 16.0
								// and then 12.0.
								var versionNumbers = new SortedDictionary<int,string>();
								foreach (var item in versions)
								{
									// if item is an integer then add it
									if (int.TryParse(item, NumberStyles.Any, CultureInfo.InvariantCulture, out int version))
									{
										versionNumbers.Add(version, item);
									}
								}
								foreach (var version in versionNumbers.Reverse())
								{	// From highest to lowest
									// A failure in one version, such as a subkey that cannot be
									// opened, is logged and the remaining versions are still
									// scanned.
									try
									{
										GetSingleOutlookVersionAccounts(version.Value, officeKey, regView);
									}
									catch (Exception e)
									{
										log.Error("Error reading accounts info for " + (version.Value ?? "null"), e);
									}
								}
							}
							else
							{
								log.Info(@"No entries found in key: SOFTWARE\Microsoft\Office");
							}
						}
					}
				}
				catch (Exception e)
				{
					log.Error("Error reading accounts info for " + ((regView == RegistryView.Registry64) ? "64-bit." : "32-bit."), e);
				}
			}
			log.Debug("Outlook: Finished gathering versions " + (Clients.Count - clientCount) + " version(s) found.");
		}

		private void GetSingleOutlookVersionAccounts(string officeVersion, RegistryKey officeKey, RegistryView regView)
		{
			log.Info("Checking version " + (officeVersion ?? "null"));
			using (var versionKey = officeKey.OpenSubKey(officeVersion, false))
			{
				foreach (var versionKeyName in versionKey.GetSubKeyNames())
				{
					if (versionKeyName.Equals("outlook", StringComparison.OrdinalIgnoreCase))
					{
						using (var outlookKey = versionKey.OpenSubKey(versionKeyName, false))
						{
							foreach (var outlookSubKeyName in outlookKey.GetSubKeyNames())
							{
								if (outlookSubKeyName.Equals("InstallRoot", StringComparison.OrdinalIgnoreCase))
								{
									var client = MakeOutlookClient(officeVersion, regView);
									if (client == null)
									{
										log.Error("Outlook: -Unsupported version: " + officeVersion);
									}
									else
									{
										log.Debug("Outlook: -Found version: " + officeVersion + ", " + ((regView == RegistryView.Registry64) ? "64-bit." : "32-bit."));
										Clients.Add(client);
									}
								}
							}
						}
					}
				}
			}
		}

		private OutlookEmailClient MakeOutlookClient(string version, RegistryView regView)
		{
			// Matches the subkey string exactly, so only 12.0, 14.0, 15.0 and 16.0 yield a client.
			// Any other version returns null, and the caller logs it as unsupported.
			if (version.Equals("12.0"))
			{
				return new OutlookEmailClient2007(regView);
			}
			else if (version.Equals("14.0"))
			{
				return new OutlookEmailClient2010(regView);
			}
			else if (version.Equals("15.0"))
			{
				return new OutlookEmailClient2013(regView);
			}
			else if (version.Equals("16.0"))
			{
				return new OutlookEmailClient2016(regView);
			}
			return null;
		}
	}
}
