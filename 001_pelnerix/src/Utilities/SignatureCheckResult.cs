/*
 * Server result for one key: status, message, signature HTML and last-updated text.
 */
namespace pelnerix.Utilities
{
    public class SignatureCheckResult
    {
        public SignatureStatusEnum Status { get; set; }
        public string CheckMessage { get; set; }
        public string Html { get; set; }
        public string LastUpdated { get; set; }
    }
}
