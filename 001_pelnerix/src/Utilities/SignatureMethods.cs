/*
 * Wraps the signature server's HTTP calls and adds two UI helpers. CheckSignature fetches one key
 * with a GET and maps the answer, or the kind of failure, onto a SignatureCheckResult status.
 * CheckSignatures posts every key with its stored last-updated text in one request and returns
 * only the entries the server sends back. Each call builds its address from ServerUrl and uses its
 * own WebClient, so the calls share no connection state.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using pelnerix.ViewModels;

namespace pelnerix.Utilities
{
    /// <summary>
    /// Talks to the signature server (App.config SignatureServerUrl, Config.HOST_API when empty):
    ///   GET  {url}/signatures/{key}      200 {"key","html","lastUpdated"}, 404 when the key does not exist
    ///   POST {url}/signatures/changed    body [{"key","lastUpdated"}], 200 [{"key","html","logoSrc"}] for
    ///                                    the keys changed since their lastUpdated (a key gone from the
    ///                                    server counts as changed, so its not-found is polled)
    /// </summary>
    public static class SignatureMethods
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Keys issued by the SigStudio brand start with this prefix.</summary>
        public const string SigStudioKeyPrefix = "sigstudio-";

        /// <summary>
        /// Newtonsoft matches JSON names to these properties ignoring case, so the server's "html"
        /// fills Html; a field the answer lacks stays null.
        /// </summary>
        private class SignatureData
        {
            public string Key { get; set; }
            public string Html { get; set; }
            public string LastUpdated { get; set; }
            public string LogoSrc { get; set; }
        }

        private static string ServerUrl
        {
            get
            {
                var configured = ConfigurationManager.AppSettings["SignatureServerUrl"];
                if (string.IsNullOrWhiteSpace(configured))
                {
                    configured = Config.HOST_API;
                }
                return configured.TrimEnd('/');
            }
        }

        public static SignatureCheckResult CheckSignature(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return new SignatureCheckResult { Status = SignatureStatusEnum.Invalid, CheckMessage = "Please enter a signature key." };
            }
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // The key is escaped so it stays one path segment, e.g. "a/b" is sent as
                    // "a%2Fb".
                    var data = JsonConvert.DeserializeObject<SignatureData>(client.DownloadString(ServerUrl + "/signatures/" + Uri.EscapeDataString(key)));
                    // A 200 answer whose body is "null" or whose html is blank counts as Invalid;
                    // NotFound is kept for the server's 404.
                    if (data == null || string.IsNullOrWhiteSpace(data.Html))
                    {
                        return new SignatureCheckResult { Status = SignatureStatusEnum.Invalid, CheckMessage = "The server holds no signature for this key." };
                    }
                    return new SignatureCheckResult { Status = SignatureStatusEnum.Valid, Html = data.Html, LastUpdated = data.LastUpdated, CheckMessage = "Signature key is valid." };
                }
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                // The filters are tried in order, and only a 404 answer lands here. A WebException
                // that carries any other response skips both filters and ends in the last catch as
                // Invalid, as does JSON that fails to parse.
                return new SignatureCheckResult { Status = SignatureStatusEnum.NotFound, CheckMessage = "This signature key does not exist." };
            }
            catch (WebException e) when (e.Response == null)
            {
                // Having no response at all, as with a refused connection or a failed name lookup,
                // gives Unknown, so the message can point at the connection.
                log.Warn("Signature server not reachable: " + e.Message);
                return new SignatureCheckResult { Status = SignatureStatusEnum.Unknown, CheckMessage = "Could not reach the signature server. Please check your internet connection." };
            }
            catch (Exception e)
            {
                log.Error("Signature check failed for key " + key, e);
                return new SignatureCheckResult { Status = SignatureStatusEnum.Invalid, CheckMessage = "The signature server could not check this key." };
            }
        }

        /// <summary>
        /// An unreachable server or a bad answer gives no changed keys, so the pass goes on with the
        /// keys it checks anyway.
        /// </summary>
        public static IEnumerable<(string Key, string HTML, string LogoSrc)> CheckSignatures(List<(string Key, string LastUpdated)> keys)
        {
            try
            {
                using (var client = new WebClient { Encoding = Encoding.UTF8 })
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // Each pair is sent as {"key","lastUpdated"} with the lower-case names the
                    // server reads, and the lastUpdated text is passed on unchanged.
                    var body = JsonConvert.SerializeObject(keys.Select(k => new { key = k.Key, lastUpdated = k.LastUpdated }));
                    var changed = JsonConvert.DeserializeObject<List<SignatureData>>(client.UploadString(ServerUrl + "/signatures/changed", body));
                    // ToList runs the projection inside the try, so a null entry in the answer
                    // fails into the catch rather than at the caller; an answer of "null" gives an
                    // empty list.
                    return (changed ?? new List<SignatureData>()).Select(d => (d.Key, d.Html, d.LogoSrc)).ToList();
                }
            }
            catch (Exception e)
            {
                log.Warn("Signature update check failed: " + e.Message);
                return Enumerable.Empty<(string Key, string HTML, string LogoSrc)>();
            }
        }

        public static bool IsSigStudioKey(string key)
        {
            // Null gives false and case is ignored, so "SigStudio-12" counts as a SigStudio key.
            return key != null && key.StartsWith(SigStudioKeyPrefix, StringComparison.OrdinalIgnoreCase);
        }

        public static void CreateBugReport(ApplicationMainViewModel parentViewModel, ILog log)
        {
            try
            {
                var dialog = new Views.ConfirmDialog(new ConfirmDialogViewModel()
                {
                    Message = "The bug report opens in " + Brand.BugReportDestination + ".",
                    Message2 = "Please describe what happened. Continue?"
                });
                dialog.Owner = System.Windows.Application.Current.MainWindow;
                var result = dialog.ShowDialog();
                // ShowDialog returns null or false when the dialog is closed without confirming,
                // and only an explicit true opens the report.
                if (result.HasValue && result.Value == true)
                {
                    Process.Start(Brand.BugReportUrl(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
                }
            }
            catch (Exception e)
            {
                // Failures while showing the dialog or opening the URL are logged and swallowed,
                // so the caller sees no exception.
                log.Error("Could not open the bug report", e);
            }
        }
    }
}
