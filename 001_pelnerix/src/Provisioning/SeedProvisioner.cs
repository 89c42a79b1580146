/*
 * Runs each seed through a fixed sequence: it skips a seed whose state already binds for this
 * push, marks it applied when a signature with the same key and email already exists, and
 * otherwise finds an account, checks the key and installs. All outside access comes through the
 * constructor's four delegates and the state store. Run calls the existing-signatures and clients
 * delegates once each and works on those snapshots for the whole run. Pending outcomes write no
 * status, so the seed is tried again on the next run. NotFound, Applied and Failed are stored with
 * the push stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using pelnerix.Models;
using pelnerix.Utilities;

namespace pelnerix.Provisioning
{
    /// <summary>
    /// Run returns one of these per input seed, in input order. Definition is set only for Applied.
    /// Message holds the skip status, check message, install summary or exception text.
    /// </summary>
    public class SeedResult
    {
        public SeedEntry Seed { get; set; }
        public SeedOutcome Outcome { get; set; }
        public SignatureDefinition Definition { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Takes a seed list, resolves each seed to a live account, checks the key against the
    /// server and installs the signature. All external access is injected as delegates; the
    /// caller supplies the clients and the existing signatures, this class never enumerates.
    /// </summary>
    public class SeedProvisioner
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Called once per Run and copied to a list, so clients that appear during a run are only
        /// seen on the next Run.
        /// </summary>
        private readonly Func<IEnumerable<IEmailClient>> _clients;
        /// <summary>
        /// Called once per Run; null entries are dropped, and the resulting list also gains each
        /// definition installed during the run.
        /// </summary>
        private readonly Func<IEnumerable<SignatureDefinition>> _existing;
        /// <summary>
        /// Receives the seed's key. A null result or Unknown status leaves the seed pending with
        /// nothing stored.
        /// </summary>
        private readonly Func<string, SignatureCheckResult> _check;
        /// <summary>
        /// Returns the summary that becomes the marker's Message; an exception thrown here ends in
        /// MarkFailed for that seed.
        /// </summary>
        private readonly Func<IEmailClient, IEmailAccount, SignatureDefinition, string> _install;
        private readonly ISeedStateStore _state;

        public SeedProvisioner(
            Func<IEnumerable<IEmailClient>> clients,
            Func<IEnumerable<SignatureDefinition>> existing,
            Func<string, SignatureCheckResult> check,
            Func<IEmailClient, IEmailAccount, SignatureDefinition, string> install,
            ISeedStateStore state)
        {
            _clients = clients ?? throw new ArgumentNullException("clients");
            _existing = existing ?? throw new ArgumentNullException("existing");
            _check = check ?? throw new ArgumentNullException("check");
            _install = install ?? throw new ArgumentNullException("install");
            _state = state ?? throw new ArgumentNullException("state");
        }

        /// <summary>Convenience overload for a SeedList.</summary>
        public IList<SeedResult> Run(SeedList list)
        {
            // A null list gives an empty result and calls none of the delegates.
            return list == null ? new List<SeedResult>() : Run(list.Seeds, list.PushStamp);
        }

        public IList<SeedResult> Run(IEnumerable<SeedEntry> seeds, string pushStamp)
        {
            var results = new List<SeedResult>();
            if (seeds == null)
                return results;

            // Snapshot existing signatures up front so seeds applied in this run are visible to
            // later seeds too (two seeds, same Client and Email) without re-reading the hive.
            var existing = (_existing() ?? Enumerable.Empty<SignatureDefinition>()).Where(d => d != null).ToList();
            var clients = (_clients() ?? Enumerable.Empty<IEmailClient>()).ToList();

            foreach (var seed in seeds)
            {
                // The result is added before any work, so a seed that throws still has exactly one
                // entry, with its outcome filled in by the catch.
                var result = new SeedResult { Seed = seed };
                results.Add(result);
                string id = seed.SeedId;
                try
                {
                    // Only Pending continues. A stored Failed or NotFound for the same push is
                    // skipped, so such a seed is not retried until the push stamp changes.
                    SeedStatus current = _state.Get(id, pushStamp);
                    if (current != SeedStatus.Pending)
                    {
                        result.Outcome = SeedOutcome.Skipped;
                        result.Message = current.ToString();
                        log.Debug(String.Format("Seeds: {0} skipped, status {1}", id, current));
                        continue;
                    }

                    // Matches on key and email only, not on client. Example: a stored key " ABC "
                    // matches a seed key "abc" after trimming, ignoring case.
                    var onDisk = existing.FirstOrDefault(d => SameKey(d.Key, seed.Key) && SameEmail(d.Email, seed.Email));
                    if (onDisk != null)
                    {
                        result.Outcome = SeedOutcome.AlreadyInstalled;
                        result.Message = "already installed";
                        // The existing definition's Client and Email are recorded as the client
                        // and account names.
                        _state.MarkApplied(seed, pushStamp, onDisk.Client, onDisk.Email, "already installed before seeding");
                        log.Info(String.Format("Seeds: {0} already installed for {1} in {2}, marked applied", id, seed.Email, onDisk.Client));
                        continue;
                    }

                    var match = SeedMatcher.Find(seed, clients);
                    if (match == null)
                    {
                        result.Outcome = SeedOutcome.Pending;
                        result.Message = "no matching account";
                        // ShouldLogPending stores a daily marker, so this warning appears at most
                        // once per seed per day; no status is written and the seed stays pending.
                        if (_state.ShouldLogPending(id))
                            log.Warn(String.Format("Seeds: {0} no account matching {1} across {2} client(s){3}, will retry",
                                id, seed.Email, clients.Count, seed.ClientFamily == null ? "" : " (family " + seed.ClientFamily + ")"));
                        continue;
                    }

                    var check = _check(seed.Key);
                    if (check == null || check.Status == SignatureStatusEnum.Unknown)
                    {
                        result.Outcome = SeedOutcome.Pending;
                        result.Message = check?.CheckMessage ?? "no result";
                        log.Info(String.Format("Seeds: {0} key check returned {1}, will retry", id, check == null ? "null" : check.Status.ToString()));
                        continue;
                    }
                    // Every status other than Valid and Unknown lands here and is stored as
                    // NotFound.
                    if (check.Status != SignatureStatusEnum.Valid)
                    {
                        result.Outcome = SeedOutcome.NotFound;
                        result.Message = check.CheckMessage;
                        _state.MarkFailed(seed, pushStamp, SeedStatus.NotFound, check.CheckMessage);
                        log.Warn(String.Format("Seeds: {0} key not found on server (404), marked notfound", id));
                        continue;
                    }

                    // Receives the live existing list, which includes definitions installed
                    // earlier in this run, so names, file names and colors do not collide with
                    // them.
                    var definition = BuildDefinition(seed, match, check, existing);
                    log.Info(String.Format("Seeds: {0} installing {1} for {2} into {3} / {4} as \"{5}\"",
                        id, seed.Key, seed.Email, match.Client.Name, match.Account.Name, definition.Name));
                    string summary = _install(match.Client, match.Account, definition);

                    // Added only after a successful install. A later seed with the same key and
                    // email then ends as AlreadyInstalled instead of installing twice.
                    existing.Add(definition);
                    result.Outcome = SeedOutcome.Applied;
                    result.Definition = definition;
                    result.Message = summary;
                    _state.MarkApplied(seed, pushStamp, match.Client.Name, match.Account.Name, summary);
                    log.Info(String.Format("Seeds: {0} applied: {1}", id, summary));
                }
                catch (Exception ex)
                {
                    // Catches failures from the state reads, the delegates and the store writes
                    // for this seed only; the loop goes on with the next seed.
                    result.Outcome = SeedOutcome.Failed;
                    result.Message = ex.Message;
                    _state.MarkFailed(seed, pushStamp, SeedStatus.Failed, ex.Message);
                    log.Error("Seeds: " + id + " failed", ex);
                }
            }

            return results;
        }

        /// <summary>
        /// A seed carries no unique name, signature file name or color. Those are assigned here
        /// so they do not collide with the existing signatures.
        /// </summary>
        internal static SignatureDefinition BuildDefinition(SeedEntry seed, SeedMatch match, SignatureCheckResult check, IList<SignatureDefinition> existing)
        {
            // Email and ShortEmail both get the account name, HTML stays null and KeyHTML comes
            // from the check. The color ordinal is existing.Count modulo the palette size; with 7
            // existing and 5 colors it is 2.
            return new SignatureDefinition
            {
                Name = UniqueName(seed.DisplayName, existing),
                Client = match.Client.Name,
                Email = match.Account.Name,
                ShortEmail = match.Account.Name,
                Key = seed.Key,
                KeyHTML = check.Html,
                HTML = null,
                LastUpdated = check.LastUpdated,
                SignatureFileName = UniqueFileName(seed.Key, existing),
                ClientColor = PaletteUtils.GetColorName(PaletteUtils.GetColorByOrdinal(existing.Count % PaletteUtils.GetColors().Count)),
                ForReplies = seed.ForReplies,
                ForForwards = seed.ForForwards
            };
        }

        /// <summary>
        /// Tries the base name, then "base 2", "base 3" and so on, ignoring case. Example: with
        /// "Sales" and "Sales 2" taken, the result is "Sales 3".
        /// </summary>
        private static string UniqueName(string baseName, IList<SignatureDefinition> existing)
        {
            string candidate = baseName;
            int n = 2;
            while (existing.Any(d => String.Equals(d.Name, candidate, StringComparison.OrdinalIgnoreCase)))
                candidate = string.Format("{0} {1}", baseName, n++);
            return candidate;
        }

        /// <summary>
        /// Tries the validated key, then "-01", "-02" suffixes. Example: with "abc" and "abc-01"
        /// taken, the result is "abc-02". Past 99 the suffix grows to three digits.
        /// </summary>
        private static string UniqueFileName(string key, IList<SignatureDefinition> existing)
        {
            string baseName = BaseEmailClient.ValidateSignatureName(key);
            string candidate = baseName;
            int n = 1;
            while (existing.Any(d => String.Equals(d.SignatureFileName, candidate, StringComparison.OrdinalIgnoreCase)))
                candidate = string.Format("{0}-{1:00}", baseName, n++);
            return candidate;
        }

        /// <summary>
        /// The first argument is the stored value and must be non-blank. Both sides are trimmed and
        /// compared ignoring case, and a null second value never matches.
        /// </summary>
        private static bool SameKey(string a, string b) { return !String.IsNullOrWhiteSpace(a) && String.Equals(a.Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase); }
        private static bool SameEmail(string a, string b) { return !String.IsNullOrWhiteSpace(a) && String.Equals(a.Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase); }
    }
}
