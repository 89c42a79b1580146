/*
 * Runs SignatureMethods and a signature item view model against a local signature server process
 * whose content the test controls. SignatureServerStandIn starts that server under Mono and waits
 * for its first output line. It serves each key from a <key>.html file whose last-write time the
 * tests set, and disposing it stops the process and deletes the folder. The tests check single-key
 * lookups, batch change detection by stamp, and that a key entered on an installed item is kept.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using pelnerix.Utilities;
using Xunit;

namespace Pelnerix.Tests
{
    /// <summary>
    /// Runs stubs/SignatureServer on the port of the test App.config's SignatureServerUrl, serving
    /// &lt;key&gt;.html files from a temporary folder.
    /// </summary>
    public sealed class SignatureServerStandIn : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "signatures-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public SignatureServerStandIn()
        {
            Directory.CreateDirectory(Data);
            // The port comes from the test config, so the code under test and the process meet at
            // the same URL.
            int port = new Uri(ConfigurationManager.AppSettings["SignatureServerUrl"]).Port;
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/SignatureServer/bin/Debug/net48/SignatureServer.exe"));
            _process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --port {port} --data \"{Data}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            // Any first line on standard output counts as ready. A null line means the stream
            // closed before a line arrived, and the constructor fails after at most 30 seconds.
            var ready = _process.StandardOutput.ReadLineAsync();
            Assert.True(ready.Wait(30000) && ready.Result != null, "signature server stand-in did not start");
        }

        public void Put(string key, string html, DateTime modifiedUtc)
        {
            string file = Path.Combine(Data, key + ".html");
            File.WriteAllText(file, html);
            // Setting the last-write time lets a test move a key's timestamp without changing its
            // name, as the change-detection test does.
            File.SetLastWriteTimeUtc(file, modifiedUtc);
        }

        public void Remove(string key) => File.Delete(Path.Combine(Data, key + ".html"));

        public void Dispose()
        {
            // Only a running process is killed, and the wait makes sure it has exited before its
            // folder is deleted.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
            Directory.Delete(Data, true);
        }
    }

    public class SignatureMethodsTests
    {
        /// <summary>
        /// A fixed UTC time, so the expected LastUpdated text does not depend on when the test
        /// runs.
        /// </summary>
        private static readonly DateTime March5 = new DateTime(2024, 3, 5, 14, 7, 9, DateTimeKind.Utc);

        [Fact]
        public void CheckSignature_valid_unknown_key_and_server_down()
        {
            using (var server = new SignatureServerStandIn())
            {
                server.Put("acme-1", "<html>v1</html>", March5);

                var valid = SignatureMethods.CheckSignature("acme-1");
                Assert.Equal(SignatureStatusEnum.Valid, valid.Status);
                Assert.Equal("<html>v1</html>", valid.Html);
                // The time 14:07:09 UTC is expected back as 2:07:09 PM, with month first and a
                // 12-hour clock.
                Assert.Equal("3/5/2024 2:07:09 PM", valid.LastUpdated);

                var unknown = SignatureMethods.CheckSignature("acme-404");
                Assert.Equal(SignatureStatusEnum.NotFound, unknown.Status);
                Assert.False(string.IsNullOrEmpty(unknown.CheckMessage));
            }
            var down = SignatureMethods.CheckSignature("acme-1");
            Assert.Equal(SignatureStatusEnum.Unknown, down.Status);
            Assert.False(string.IsNullOrEmpty(down.CheckMessage));
        }

        [Fact]
        public void CheckSignatures_lists_keys_changed_or_gone_since_their_last_update()
        {
            using (var server = new SignatureServerStandIn())
            {
                server.Put("acme-1", "<html>v1</html>", March5);
                server.Put("acme-2", "<html>other</html>", March5);
                // The stamp is taken from the server's own answer, so the first batch check finds
                // both keys unchanged.
                string stamp = SignatureMethods.CheckSignature("acme-1").LastUpdated;
                var keys = new List<(string Key, string LastUpdated)> { ("acme-1", stamp), ("acme-2", stamp) };
                Assert.Empty(SignatureMethods.CheckSignatures(keys));

                server.Put("acme-1", "<html>v2</html>", March5.AddHours(1));
                server.Remove("acme-2");
                // After one key moves an hour later and the other is deleted, both are listed in
                // input order, and the changed one carries its new HTML.
                var changed = SignatureMethods.CheckSignatures(keys).ToList();
                Assert.Equal(new[] { "acme-1", "acme-2" }, changed.Select(c => c.Key));
                Assert.Equal("<html>v2</html>", changed[0].HTML);
                Assert.Equal(SignatureStatusEnum.NotFound, SignatureMethods.CheckSignature("acme-2").Status);
            }
        }

        // A new key entered for an installed signature is kept, so the periodic update installs its HTML.
        [Fact]
        public void Installed_signature_keeps_a_newly_entered_key()
        {
            using (var server = new SignatureServerStandIn())
            {
                server.Put("acme-2", "<html>v2</html>", March5);
                var definition = new pelnerix.Models.SignatureDefinition { Key = "acme-1", KeyHTML = "<html>v1</html>", SignatureFileName = "acme-1" };
                var item = new pelnerix.ViewModels.SignatureDefinitionItemViewModel(null, definition);
                item.SetKeyToUse("acme-2");
                // Validation finishes asynchronously, so this polls every 50 ms for up to 200
                // rounds, about ten seconds.
                for (int i = 0; i < 200 && !item.ContentValidated; i++) System.Threading.Thread.Sleep(50);
                Assert.True(item.ContentValid);
                Assert.Equal("acme-2", definition.Key);
            }
        }
    }
}
