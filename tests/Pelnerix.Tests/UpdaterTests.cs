/*
 * Tests the updater's release check through reflection and serves the feed file from a one-shot
 * HttpListener on the port of the test config's AutoUpdateUrl. Each case gives the feed text and
 * the installer name the check should return, or null.
 */
using System;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Pelnerix.Tests
{
    public class UpdaterTests
    {
        private static readonly Type UpdaterType = typeof(pelnerix.Brand).Assembly.GetType("pelnerix.Helper.Updater");

        // The app is 4.1.9.0; the feed (AutoUpdateUrl of the test config, port 18091) names the latest installer,
        // or is down (null).
        [Theory]
        [InlineData("PelnerixSigStudioSetup_4.1.10.0.exe\n", "PelnerixSigStudioSetup_4.1.10.0.exe")]
        [InlineData("PelnerixSigStudioSetup_4.1.9.0.exe", null)]
        [InlineData("PelnerixSigStudioSetup_4.0.99.0.exe", null)]
        [InlineData("SigStudioSetup_9.0.0.0.exe", null)]
        [InlineData(null, null)]
        public void Check_names_only_a_newer_installer_of_this_brand(string latestVersionTxt, string expected)
        {
            var updater = Activator.CreateInstance(UpdaterType, new Version(4, 1, 9, 0), "latest_version.txt");
            var check = UpdaterType.GetMethod("GetReleaseLink", BindingFlags.NonPublic | BindingFlags.Instance);
            HttpListener feed = null;
            if (latestVersionTxt != null)
            {
                feed = new HttpListener();
                feed.Prefixes.Add("http://127.0.0.1:18091/");
                feed.Start();
                // Answers exactly one request: the feed file's path gets the text with status 200,
                // and any other path gets an empty 404.
                Task.Run(() =>
                {
                    var context = feed.GetContext();
                    var body = context.Request.Url.AbsolutePath == "/latest_version.txt" ? Encoding.UTF8.GetBytes(latestVersionTxt) : new byte[0];
                    context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
            }
            try
            {
                Assert.Equal(expected, ((Task<string>)check.Invoke(updater, null)).Result);
            }
            finally
            {
                // Closing the listener frees the port for the next case.
                feed?.Close();
            }
        }
    }
}
