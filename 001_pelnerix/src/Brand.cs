/*
 * Picks every brand-dependent string from one flag read from the App.config "brand" setting, so
 * the rest of the program asks this class for names, registry paths, mutex and service
 * identifiers, update folders and help links instead of holding its own copies. Each property is a
 * two-way choice between the alternate brand and the default brand, and no other value is
 * recognized.
 */
using System;
using System.Configuration;

namespace pelnerix
{
    /// <summary>
    /// Selects branding-specific strings at runtime based on the App.config "brand" setting.
    /// Two builds are supported: "PELNERIX" (default) and "SigStudio".
    /// </summary>
    public static class Brand
    {
        /// <summary>
        /// Read once when the class is first used, so a config change needs a restart. The
        /// comparison ignores case. A missing setting gives null, which compares unequal and
        /// selects the default brand.
        /// </summary>
        public static readonly bool IsSigStudio = string.Equals(
            ConfigurationManager.AppSettings["brand"], "SigStudio", StringComparison.OrdinalIgnoreCase);

        /// <summary>Short product name</summary>
        public static string Id => IsSigStudio ? "SigStudio" : "PELNERIX";

        /// <summary>Human-readable app name</summary>
        public static string AppName => IsSigStudio ? "SigStudio Signature Installer" : "PELNERIX Signature Installer";

        /// <summary>
        /// Relative registry path, which Config keeps as the persistent key location.
        /// </summary>
        public static string RegistryKey => IsSigStudio ? @"Software\LoadOut\SigStudio" : @"Software\LoadOut\Pelnerix";

        public static string ServiceName => IsSigStudio ? "SigStudioUpdater" : "PelnerixUpdater";
        public static string ServiceDisplayName => IsSigStudio ? "SigStudio Signature Installer Updater" : "PELNERIX Signature Installer Updater";
        public static string ServiceDescription => IsSigStudio ? "Keeps the SigStudio Signature Installer up to date" : "Keeps the PELNERIX Signature Installer up to date";

        /// <summary>
        /// The app mutex has no namespace prefix, so it is per session. The service mutex's Global\
        /// prefix puts it in the machine-wide namespace, where it is visible across sessions.
        /// </summary>
        public static string AppMutex => IsSigStudio ? "{D34C00F1-9AD6-4B0A-A0FA-959E5B12E5B7}" : "{B75E6B71-EFE6-4F7B-8D63-05EA32454A21}";
        public static string ServiceMutex => IsSigStudio ? @"Global\{4E7152F6-7D2F-4948-A53D-15FA965FA280}" : @"Global\{79B460D8-8891-4ECB-9F24-E10C1182C93A}";

        public static string UpdateTempFolder => IsSigStudio ? "ED1B2CD6-BBA5-4BB5-9233-25BCD8FFCBA2" : "8BBF6341-AADD-43FD-AC98-3212BF45202C";
        public static string RestartTaskName => IsSigStudio ? "RestartSigStudio" : "RestartPelnerix";

        public static string DataFolderName => IsSigStudio ? "SigStudioData" : "PelnerixData";
        public static string InstallerPrefix => IsSigStudio ? "SigStudioSetup_" : "PelnerixSigStudioSetup_";
        public static string DefaultUpdateUrl => IsSigStudio
            ? "https://cdn.brand-b.example/apps/win/"
            : "https://download.brand-a.example/extensions/installer/windows/";

        /// <summary>
        /// The version argument only appears in the alternate brand, where it is embedded in the
        /// mail subject. The default brand returns a fixed contact page and ignores it.
        /// </summary>
        public static string SupportUrl(string version) => IsSigStudio
            ? $"mailto:support@brand-b.example?subject=Help%20with%20Windows%20Desktop%20App%20v{version}"
            : "https://www.brand-a.example/contact";

        public static string BugReportUrl(string version) => IsSigStudio
            ? $"mailto:support@brand-b.example?subject=Bug%20report%20from%20Windows%20Desktop%20App%20v{version}"
            : "https://brand-a.example/forms/view.php?id=19834";

        /// <summary>
        /// Describes, in words that fit inside a sentence, where BugReportUrl sends the user.
        /// </summary>
        public static string BugReportDestination => IsSigStudio ? "the email that opens" : "your feedback form";

        /// <summary>URL shown in the "install on new Outlook" dialog.</summary>
        public static string NewOutlookUrl => IsSigStudio
            ? "https://brand-b.example/deployment"
            : "https://brand-a.example/support/all-supported-software/windows/outlook-2019/how-to-install-a-html-email-signature-in-outlook-2019-on-windows";

        /// <summary>Dialog text shown before opening the new-Outlook installation URL.</summary>
        public static string NewOutlookPrompt => IsSigStudio
            ? "Would you like to open the SigStudio deployment page? For the new Outlook, follow the New Outlook Add-in section."
            : "Would you like to visit the Outlook installation guide for alternative installation instructions?";

        /// <summary>Whether to show the promotional banner.</summary>
        public static bool ShowBanner => !IsSigStudio;
    }
}
