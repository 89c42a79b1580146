/*
 * Holds release data: a list of per-platform entries, each with a latest and a minimum version
 * string.
 */
using System.Collections.Generic;

namespace pelnerix {
    public class ReleaseDetails {
        public List<ClientReleaseDetails> Clients { get; set; }
    }

    public class ClientReleaseDetails
    {
        public string platform { get; set; }
        public string latestVersion { get; set; }
        public string minVersion { get; set; }
    }
}
