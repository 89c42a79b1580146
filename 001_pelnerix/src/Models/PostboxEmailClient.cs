/*
 * Sets up the shared Mozilla client for Postbox: its registry key, %APPDATA% folder, and the
 * executable path kept when the registry has none.
 */
using Microsoft.Win32;

namespace pelnerix.Models
{
    public class PostboxEmailClient : MozillaEmailClient
    {
        public PostboxEmailClient(string version, RegistryView regView)
            : base("Postbox", version, regView, @"SOFTWARE\Postbox\Postbox", "Postbox", @"C:\Program Files (x86)\Postbox\postbox.exe")
        {
        }

        public override int StatisticsId => (int)StatisticsIds.Postbox;
    }
}
