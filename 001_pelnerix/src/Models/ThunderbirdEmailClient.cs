/*
 * Sets up the shared Mozilla client for Thunderbird; the last path is used only when the
 * registry's {version}\Main key holds no PathToExe.
 */
using Microsoft.Win32;

namespace pelnerix.Models
{
    public class ThunderbirdEmailClient : MozillaEmailClient
    {
        public ThunderbirdEmailClient(string version, RegistryView regView)
            : base("Thunderbird", version, regView, @"SOFTWARE\Mozilla\Mozilla Thunderbird", "Thunderbird", @"C:\Program Files (x86)\Mozilla Thunderbird\thunderbird.exe")
        {
        }

        public override int StatisticsId => (int)StatisticsIds.Thunderbird;
    }
}
