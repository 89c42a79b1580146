/*
 * Turns a provisioning text into validated seed entries and supplies the client-family rules used
 * to match them to installed clients. SeedParser splits the text into entries on ';' and fields on
 * '|' in the order key, email, client, name, flags. Each entry that passes every check becomes a
 * SeedEntry; each one that fails adds a numbered message to the caller's error list and the parse
 * goes on. ClientFamilies maps both the typed client field and an installed client's name onto the
 * same constants. Duplicates are found through SeedId, a short hash of the trimmed, lower-cased
 * key and email.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Newtonsoft.Json;

namespace pelnerix.Provisioning
{
    #region Seed entries

    /// <summary>
    /// One parsed provisioning row. Both flags default to true, which is also what the parser sets
    /// when the flags field is empty.
    /// </summary>
    public class SeedEntry
    {
        // Shown when an entry leaves the name empty
        public const string DefaultName = "SigStudio";

        public string Key { get; set; }

        public string Email { get; set; }

        // One of the ClientFamilies constants, or null for any installed client
        public string ClientFamily { get; set; }

        // Null when the entry left the name empty
        public string Name { get; set; }

        public bool ForReplies { get; set; } = true;

        public bool ForForwards { get; set; } = true;

        public string DisplayName
        {
            // A whitespace-only name counts as empty too, so '   ' shows DefaultName, while '
            // Team ' shows 'Team'.
            get => string.IsNullOrWhiteSpace(Name) ? DefaultName : Name.Trim();
        }

        // Identifies the seed by its key and address
        public string SeedId { get => ComputeSeedId(Key, Email); }

        public static string ComputeSeedId(string key, string email)
        {
            var material = (key ?? string.Empty).Trim().ToLowerInvariant() + "|" + (email ?? string.Empty).Trim().ToLowerInvariant();
            return ShortHash(material);
        }

        // First 8 bytes of the SHA256 of the material, hex encoded without dashes
        public static string ShortHash(string material)
        {
            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(material ?? string.Empty));
                // The 8 bytes become 16 lowercase hex characters. BitConverter puts a dash between
                // each pair of bytes, and Replace removes them.
                return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        public override string ToString()
        {
            return $"{Key} -> {Email} [{ClientFamily ?? "any"}] \"{DisplayName}\" r={ForReplies} f={ForForwards}";
        }
    }

    #endregion

    #region Client families

    // The clients the provisioning key format recognises
    public static class ClientFamilies
    {
        public const string Outlook = "Outlook";
        public const string Thunderbird = "Thunderbird";
        public const string Postbox = "Postbox";
        public const string Mailbird = "Mailbird";
        public const string EmClient = "eMClient";

        private const string OutlookStoreEditionName = "Outlook Store edition";

        // Accepts the common spellings. Null means 'any installed client', which is what an
        // empty field, '*' or 'any' means. Returns false only for an unrecognised value
        public static bool TryNormalize(string text, out string family)
        {
            family = null;
            var value = (text ?? string.Empty).Trim();

            if (value.Length == 0 || value == "*" || value.Equals("any", StringComparison.OrdinalIgnoreCase))
                return true;

            // Spaces, dashes and underscores are dropped before the comparison, so 'eM Client',
            // 'em-client' and 'E_M_CLIENT' all become EmClient.
            var compact = value.Replace(" ", string.Empty).Replace("-", string.Empty).Replace("_", string.Empty);

            if (compact.Equals("outlook", StringComparison.OrdinalIgnoreCase)) family = Outlook;
            else if (compact.Equals("thunderbird", StringComparison.OrdinalIgnoreCase)) family = Thunderbird;
            else if (compact.Equals("postbox", StringComparison.OrdinalIgnoreCase)) family = Postbox;
            else if (compact.Equals("mailbird", StringComparison.OrdinalIgnoreCase)) family = Mailbird;
            else if (compact.Equals("emclient", StringComparison.OrdinalIgnoreCase)) family = EmClient;
            else return false;

            return true;
        }

        // The client family an installed client belongs to, or null when it has none.
        // The Outlook store edition belongs to no family
        public static string Of(IEmailClient client)
        {
            var name = client?.Name;

            // The store edition is tested first because its name also starts with 'Outlook', and
            // the prefix check below would otherwise claim it.
            if (name == null || name.Equals(OutlookStoreEditionName, StringComparison.OrdinalIgnoreCase))
                return null;

            // Outlook is matched by prefix, so any name beginning with it joins the family. The
            // others need the exact name, and eM Client's installed name carries a space that the
            // EmClient constant lacks.
            if (name.StartsWith(Outlook, StringComparison.OrdinalIgnoreCase)) return Outlook;
            if (name.Equals(Thunderbird, StringComparison.OrdinalIgnoreCase)) return Thunderbird;
            if (name.Equals(Postbox, StringComparison.OrdinalIgnoreCase)) return Postbox;
            if (name.Equals(Mailbird, StringComparison.OrdinalIgnoreCase)) return Mailbird;
            if (name.Equals("eM Client", StringComparison.OrdinalIgnoreCase)) return EmClient;

            return null;
        }
    }

    #endregion

    #region Parsing

    public static class SeedParser
    {
        public const char EntrySeparator = ';';

        public const char FieldSeparator = '|';

        // Never throws - anything unusable goes into 'errors' and is skipped
        public static IReadOnlyList<SeedEntry> Parse(string text, IList<string> errors)
        {
            var result = new List<SeedEntry>();

            if (string.IsNullOrWhiteSpace(text))
                return result;

            var seen = new HashSet<string>(StringComparer.Ordinal);
            var ordinal = 0;

            // The ordinal counts every chunk, empty ones included, so in 'a|x@y;;b|z@w' the second
            // real entry is reported as entry 3.
            foreach (var raw in text.Split(EntrySeparator))
            {
                var chunk = raw.Trim();

                ordinal++;

                if (chunk.Length == 0)
                    continue;

                var fields = chunk.Split(FieldSeparator);

                var key = Field(fields, 0);
                var email = Field(fields, 1);

                // The checks run in this order, and the first failure reports the entry and skips
                // it. The email test only requires an '@' somewhere in the field.
                if (key.Length == 0) { errors?.Add($"entry {ordinal}: key is missing"); continue; }
                if (key.Any(char.IsWhiteSpace)) { errors?.Add($"entry {ordinal}: key '{key}' contains whitespace"); continue; }
                if (email.Length == 0 || !email.Contains("@")) { errors?.Add($"entry {ordinal}: email '{email}' is missing or not an address"); continue; }

                if (!ClientFamilies.TryNormalize(Field(fields, 2), out var family))
                { errors?.Add($"entry {ordinal}: unknown client '{Field(fields, 2)}' (use Outlook, Thunderbird, Postbox, Mailbird, eMClient or leave empty)"); continue; }

                if (!TryParseFlags(Field(fields, 4), out var forReplies, out var forForwards))
                { errors?.Add($"entry {ordinal}: flags '{Field(fields, 4)}' must be a combination of r and f, or -"); continue; }

                var name = Field(fields, 3);

                var entry = new SeedEntry
                {
                    Key = key,
                    Email = email,
                    ClientFamily = family,
                    Name = name.Length == 0 ? null : name,
                    ForReplies = forReplies,
                    ForForwards = forForwards
                };

                // Two rows for the same key and address count as a duplicate
                if (!seen.Add(entry.SeedId))
                { errors?.Add($"entry {ordinal}: duplicate of an earlier entry for {email}"); continue; }

                result.Add(entry);
            }

            return result;
        }

        private static string Field(string[] fields, int index)
        {
            // An out-of-range index gives an empty string rather than throwing, which is how short
            // rows get their defaults.
            return index < fields.Length ? fields[index].Trim() : string.Empty;
        }

        // An empty flags field means both replies and forwards, '-' means neither
        private static bool TryParseFlags(string text, out bool forReplies, out bool forForwards)
        {
            // Both flags start true for the empty case. Any other text first clears them, then
            // turns on only the letters present, ignoring case. 'R' gives replies only, 'rf' or
            // 'fr' gives both, and 'rx' fails at the 'x'.
            forReplies = true;
            forForwards = true;

            if (text.Length == 0)
                return true;

            if (text == "-")
            {
                forReplies = false;
                forForwards = false;
                return true;
            }

            forReplies = false;
            forForwards = false;

            foreach (var c in text.ToLowerInvariant())
            {
                if (c == 'r') forReplies = true;
                else if (c == 'f') forForwards = true;
                else return false;
            }

            return true;
        }
    }

    #endregion

    #region Matched pairs

    // A client paired with one of its accounts
    public class SeedMatch
    {
        public SeedMatch(IEmailClient client, IEmailAccount account)
        {
            Client = client;
            Account = account;
        }

        public IEmailClient Client { get; }

        public IEmailAccount Account { get; }
    }

    #endregion
}
