using System;
using System.Configuration;

namespace pelnerix
{
    /// <summary>
    /// Central place for all white-label values. Add new differences as a paired
    /// getter here rather than scattering brand checks through the code.
    /// </summary>
    public static class Brand
    {
        /// <summary>
        /// Read once when the class is first used, so changing the "brand" setting takes effect
        /// only after a restart. A missing setting, an empty value or any value other than
        /// "AlnoTro" (in any letter case) selects PELNERIX.
        /// </summary>
        public static readonly bool IsAlnoTro = string.Equals(
            ConfigurationManager.AppSettings["brand"], "AlnoTro", StringComparison.OrdinalIgnoreCase);

        public static string Id => IsAlnoTro ? "AlnoTro" : "PELNERIX";
        public static string AppName => IsAlnoTro ? "AlnoTro Signature Installer" : "PELNERIX Signature Installer";

        public static string RegistryKey => IsAlnoTro ? @"Software\LoadOut\AlnoTro" : @"Software\LoadOut\Pelnerix";
        public static string ServiceName => IsAlnoTro ? "AlnoTroUpdater" : "PelnerixUpdater";
        public static string ServiceDisplayName => IsAlnoTro ? "AlnoTro Signature Installer Updater" : "PELNERIX Signature Installer Updater";
        public static string ServiceDescription => IsAlnoTro ? "Keeps the AlnoTro Signature Installer up to date" : "Keeps the PELNERIX Signature Installer up to date";
        public static string AppMutex => IsAlnoTro ? "{D34C00F1-9AD6-4B0A-A0FA-959E5B12E5B7}" : "{B75E6B71-EFE6-4F7B-8D63-05EA32454A21}";
        /// <summary>
        /// The Global\ prefix makes this mutex visible across all sessions, unlike AppMutex, which
        /// stays in the session that creates it.
        /// </summary>
        public static string ServiceMutex => IsAlnoTro ? @"Global\{4E7152F6-7D2F-4948-A53D-15FA965FA280}" : @"Global\{79B460D8-8891-4ECB-9F24-E10C1182C93A}";
        /// <summary>
        /// This is a folder name only, with no path and no separators.
        /// </summary>
        public static string UpdateTempFolder => IsAlnoTro ? "ED1B2CD6-BBA5-4BB5-9233-25BCD8FFCBA2" : "8BBF6341-AADD-43FD-AC98-3212BF45202C";
        public static string RestartTaskName => IsAlnoTro ? "RestartAlnoTro" : "RestartPelnerix";
        public static string DataFolderName => IsAlnoTro ? "AlnoTroData" : "PelnerixData";
        /// <summary>
        /// The PELNERIX prefix also contains "AlnoTro", so a match on "AlnoTroSetup_" alone also
        /// matches PELNERIX installer names.
        /// </summary>
        public static string InstallerPrefix => IsAlnoTro ? "AlnoTroSetup_" : "PelnerixAlnoTroSetup_";
        public static string DefaultUpdateUrl => IsAlnoTro ? "https://cdn.alnotro.example/apps/win/" : "https://download.pelnerix.example/extensions/installer/windows/";

        /// <summary>
        /// Only the fixed subject text is escaped; the version is appended as given, so it must not
        /// contain characters that need escaping in a mailto link.
        /// </summary>
        public static string SupportUrl(string version) => IsAlnoTro
            ? "mailto:support@alnotro.example?subject=" + Uri.EscapeDataString("Help with Windows Desktop App v") + version
            : "https://www.pelnerix.example/contact";

        public static string BugReportUrl(string version) => IsAlnoTro
            ? "mailto:support@alnotro.example?subject=" + Uri.EscapeDataString("Bug report from Windows Desktop App v") + version
            : "https://pelnerix.example/forms/view.php?id=19834";

        /// <summary>
        /// Completes a sentence shown to the user and must describe what BugReportUrl opens for the
        /// same brand.
        /// </summary>
        public static string BugReportDestination => IsAlnoTro ? "the email that opens" : "your feedback form";

        public static string NewOutlookUrl => IsAlnoTro
            ? "https://alnotro.example/deployment"
            : "https://pelnerix.example/support/all-supported-software/windows/outlook-2019/how-to-install-a-html-email-signature-in-outlook-2019-on-windows";

        public static string NewOutlookPrompt => IsAlnoTro
            ? "Would you like to open the AlnoTro deployment page? For the new Outlook, follow the New Outlook Add-in section."
            : "Would you like to visit the Outlook installation guide for alternative installation instructions?";

        // Whether the "powered by" banner is shown.
        public static bool ShowBanner => !IsAlnoTro;
    }
}
