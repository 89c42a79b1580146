/*
 * Holds one Outlook account's identifiers, profile location and backup signature values, with
 * fallbacks for missing profile and display names.
 */
using log4net;
using System;
using System.Reflection;

namespace pelnerix
{
	public class OutlookEmailAccount : IEmailAccount
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public string Name { get; set; }

		private string _profileName;
		public string ProfileName
		{
			get
			{
				// An unset profile name reads as "Outlook".
				return _profileName ?? "Outlook";
			}
			set
			{
				_profileName = value;
			}
		}

		public string ProfilesKey { get; set; }

		public string ProfileNum { get; set; }

		public string BackupNewSig { get; set; }
		public string BackupFwdSig { get; set; }
		public string BackupReplySig { get; set; }

		private string _displayName;
		public string DisplayName
		{
			get
			{
				if (String.IsNullOrWhiteSpace(_displayName))
				{
					return this.Name;
				}
				if (!String.IsNullOrWhiteSpace(this.Name))
				{
					// Example: display name "Work" with Name "a" gives "Work (a)". A blank display
					// name gives Name alone.
					return _displayName + " (" + this.Name + ")";
				}
				return _displayName;
			}
			set
			{
				_displayName = value;
			}
		}

		public string OutlookDisplayName { get; set; }
	}
}
