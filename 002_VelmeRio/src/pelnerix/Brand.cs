using System;
using System.Configuration;

namespace pelnerix
{
    /// <summary>
    /// Central brand switch. The same assembly powers two installs: Email Signature
    /// Rescue (default) and AlnoTro. The brand is selected by the <c>brand</c>
    /// key in app.config.
    /// </summary>
    public static class Brand
    {
        /// <summary>
        /// Read once when the type is first used, so a changed app.config needs a restart. The
        /// match ignores case, and a missing or other value selects the default brand.
        /// </summary>
        public static readonly bool IsAlnoTro =
            string.Equals(ConfigurationManager.AppSettings["brand"], "AlnoTro", StringComparison.OrdinalIgnoreCase);

        public static string Id => IsAlnoTro ? "AlnoTro" : "PELNERIX";

        public static string AppName => IsAlnoTro ? "AlnoTro Signature Installer" : "PELNERIX Signature Installer";

        /// <summary>HKLM subkey. Per-brand so both installs can coexist.</summary>
        public static string RegistryKey => IsAlnoTro ? @"Software\LoadOut\AlnoTro" : @"Software\LoadOut\Pelnerix";

        /// <summary>
        /// Must match the name ProjectInstaller registers and the name Program and the service look
        /// up, or install, uninstall and the self-stop miss the service.
        /// </summary>
        public static string ServiceName => IsAlnoTro ? "AlnoTroUpdater" : "PelnerixUpdater";

        public static string ServiceDisplayName => IsAlnoTro ? "AlnoTro Signature Installer Updater" : "PELNERIX Signature Installer Updater";

        public static string ServiceDescription => IsAlnoTro ? "Keeps the AlnoTro Signature Installer up to date" : "Keeps the PELNERIX Signature Installer up to date";

        /// <summary>Single-instance mutex for the desktop UI.</summary>
        public static string AppMutex => IsAlnoTro ? "{D34C00F1-9AD6-4B0A-A0FA-959E5B12E5B7}" : "{B75E6B71-EFE6-4F7B-8D63-05EA32454A21}";

        /// <summary>
        /// The Global\ prefix makes the mutex machine-wide, across sessions. The service takes it
        /// in OnStart to refuse a second instance. AppMutex gets the same prefix and the user name
        /// appended in PelnerixUpdater.
        /// </summary>
        public static string ServiceMutex => IsAlnoTro ? @"Global\{4E7152F6-7D2F-4948-A53D-15FA965FA280}" : @"Global\{79B460D8-8891-4ECB-9F24-E10C1182C93A}";

        /// <summary>%TEMP% update staging subfolder (Machine scope).</summary>
        public static string UpdateTempFolder => IsAlnoTro ? "ED1B2CD6-BBA5-4BB5-9233-25BCD8FFCBA2" : "8BBF6341-AADD-43FD-AC98-3212BF45202C";

        public static string RestartTaskName => IsAlnoTro ? "RestartAlnoTro" : "RestartPelnerix";

        public static string DataFolderName => IsAlnoTro ? "AlnoTroData" : "PelnerixData";

        /// <summary>Local Setup exe prefix.</summary>
        public static string InstallerPrefix => IsAlnoTro ? "AlnoTroSetup_" : "PelnerixAlnoTroSetup_";

        /// <summary>Update feed base path.</summary>
        public static string DefaultUpdateUrl =>
            IsAlnoTro ? "https://cdn.vendor-two.example/apps/win/" : "https://download.vendor-one.example/extensions/installer/windows/";

        /// <summary>
        /// Only the AlnoTro address uses the version. The default brand returns a fixed page.
        /// </summary>
        public static string SupportUrl(string version) =>
            IsAlnoTro
                ? $"mailto:support@vendor-two.example?subject=Help%20with%20Windows%20Desktop%20App%20v{version}"
                : "https://www.vendor-one.example/contact";

        public static string BugReportUrl(string version) =>
            IsAlnoTro
                ? $"mailto:support@vendor-two.example?subject=Bug%20report%20from%20Windows%20Desktop%20App%20v{version}"
                : "https://vendor-one.example/forms/view.php?id=19834";

        /// <summary>
        /// A phrase naming where a bug report goes, not an address.
        /// </summary>
        public static string BugReportDestination => IsAlnoTro ? "the email that opens" : "your feedback form";

        public static string NewOutlookUrl =>
            IsAlnoTro
                ? "https://vendor-two.example/deployment"
                : "https://vendor-one.example/support/all-supported-software/windows/outlook-2019/how-to-install-a-html-email-signature-in-outlook-2019-on-windows";

        public static string NewOutlookPrompt =>
            IsAlnoTro
                ? "Would you like to open the AlnoTro deployment page? For the new Outlook, follow the New Outlook Add-in section."
                : "Would you like to visit the Outlook installation guide for alternative installation instructions?";

        /// <summary>The banner is shown for the default brand only.</summary>
        public static bool ShowBanner => !IsAlnoTro;
    }
}
