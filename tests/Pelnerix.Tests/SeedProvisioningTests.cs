using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using pelnerix;
using pelnerix.Models;
using pelnerix.Provisioning;
using pelnerix.Utilities;
using Xunit;

namespace Pelnerix.Tests
{
    /// <summary>
    /// Seeds in Mono's HKLM, an Outlook 2016 account in its HKCU, the signature server stand-in;
    /// the pass is run as ApplicationMainViewModel.RunSeedPass joins it (the install there is
    /// SignatureInstall.DoAll, whose WPF dispatcher Mono lacks: here the client's own install).
    /// </summary>
    public class SeedProvisioningTests : IDisposable
    {
        /// <summary>
        /// Five entries are separated by ';' and their fields by '|'. Parsing keeps three and
        /// reports two. Each pass's three results match the first three entries: a key the server
        /// has, a key it lacks, and an address with no account.
        /// </summary>
        private const string Entries = "acme-1|anna@example.com|Outlook|Work|rf; acme-gone|anna@example.com; acme-1|bob@example.com; bad key|x@example.com; acme-2|not-an-address";
        private static readonly string SeedsKey = Brand.RegistryKey + @"\Seeds";
        private const string Profile = @"SOFTWARE\Microsoft\Office\16.0\Outlook\Profiles\Outlook";

        public void Dispose()
        {
            // The false argument lets the delete pass quietly when the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(SeedsKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(Profile, false);
        }

        private static OutlookEmailClient2016 Setup(string written)
        {
            Environment.SetEnvironmentVariable("appdata", Environment.GetEnvironmentVariable("APPDATA")); // Mono expands %appdata% case-sensitively
            // Cleared at every setup so that the first pass of each test starts with no recorded
            // outcomes.
            Registry.CurrentUser.DeleteSubKeyTree(Brand.RegistryKey + @"\SeedsApplied", false);
            // Only the first address gets an account in this profile, which is why the seed for
            // the second address stays Pending.
            using (var k = Registry.CurrentUser.CreateSubKey(Profile + @"\9375CFF0413111d3B88A00104B2A6676\00000002"))
                k.SetValue("Account Name", "anna@example.com");
            WriteSeeds(written);
            return new OutlookEmailClient2016(RegistryView.Registry64);
        }

        private static void WriteSeeds(string written)
        {
            using (var k = Registry.LocalMachine.CreateSubKey(SeedsKey))
            {
                k.SetValue(SeedStore.EntriesValueName, Entries);
                // The second test rewrites only this value and expects the seeds to become pending
                // again, so this value acts as the push stamp.
                k.SetValue(SeedStore.WrittenValueName, written);
            }
        }

        private static IList<SeedResult> Pass(IEmailClient outlook, ISeedStateStore state)
        {
            // No existing definitions are supplied. The install delegate returns a non-null string
            // only when the client reports success, and null otherwise.
            var provisioner = new SeedProvisioner(() => new[] { outlook }, () => new List<SignatureDefinition>(),
                SignatureMethods.CheckSignature, (client, account, definition) => client.InstallSignature(account, definition) ? "installed" : null, state);
            return provisioner.Run(SeedStore.ReadSeeds());
        }

        [Fact]
        public void Pass_installs_valid_seed_once_marks_unknown_key_and_keeps_unknown_address_pending()
        {
            var outlook = Setup("2024-03-05T14:00:00");
            var state = new RegistrySeedStateStore();
            using (var server = new SignatureServerStandIn())
            {
                server.Put("acme-1", "<html>seeded</html>", DateTime.UtcNow);

                var first = Pass(outlook, state);
                Assert.Equal(new[] { SeedOutcome.Applied, SeedOutcome.NotFound, SeedOutcome.Pending }, first.Select(r => r.Outcome).ToArray());
                Assert.Equal("<html>seeded</html>", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("APPDATA"), "Microsoft", "Signatures", "Work.htm")));
                string stamp = SeedStore.ReadSeeds().PushStamp;
                // Outcomes are looked up by seed id together with the stamp read back from the
                // store.
                Assert.Equal(SeedStatus.Applied, state.Get(first[0].Seed.SeedId, stamp));
                Assert.Equal(SeedStatus.NotFound, state.Get(first[1].Seed.SeedId, stamp));

                var second = Pass(outlook, state);
                // Under the same stamp the Applied and NotFound seeds are skipped. The seed
                // without an account is tried again and keeps HasPending true.
                Assert.Equal(new[] { SeedOutcome.Skipped, SeedOutcome.Skipped, SeedOutcome.Pending }, second.Select(r => r.Outcome).ToArray());
                Assert.True(SeedStore.HasPending(state));
            }
        }

        [Fact]
        public void New_push_makes_seeds_pending_again_and_malformed_entries_are_reported_and_skipped()
        {
            var outlook = Setup("2024-03-05T15:00:00");
            var state = new RegistrySeedStateStore();
            var errors = new List<string>();
            Assert.Equal(3, SeedParser.Parse(Entries, errors).Count);
            Assert.Equal(2, errors.Count);

            using (var server = new SignatureServerStandIn())
            {
                server.Put("acme-1", "<html>seeded</html>", DateTime.UtcNow);
                Assert.Equal(3, Pass(outlook, state).Count);
                // With a new stamp, both settled seeds run again and are expected to give the same
                // outcomes as a first pass.
                WriteSeeds("2024-03-06T09:00:00");
                Assert.Equal(new[] { SeedOutcome.Applied, SeedOutcome.NotFound, SeedOutcome.Pending }, Pass(outlook, state).Select(r => r.Outcome).ToArray());
            }
        }
    }
}
