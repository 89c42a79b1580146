using System;
using System.Collections.Generic;
using System.Linq;

namespace pelnerix.Provisioning
{
    /// <summary>
    /// Seed-to-account matcher: matches a seed's client family and email address against the
    /// accounts of the given clients. Pure logic, no provider calls and no I/O.
    /// </summary>
    public static class SeedMatcher
    {
        /// <summary>
        /// Finds the account a seed belongs to. Ambiguity (the same address in two clients)
        /// resolves to the first match, with clients of the Outlook family tried first and
        /// the caller's order kept otherwise.
        /// </summary>
        public static SeedMatch Find(SeedEntry seed, IEnumerable<IEmailClient> clients)
        {
            // Without an email there is nothing to match, so the seed stays unmatched.
            if (seed == null || clients == null || string.IsNullOrWhiteSpace(seed.Email))
                return null;
            string email = seed.Email.Trim();

            // Clients of no known family or without accounts are skipped; OrderBy is stable, so
            // non-Outlook clients keep the caller's order.
            foreach (var client in clients.Where(c => c != null && ClientFamilies.Of(c) != null && c.Accounts != null && c.Accounts.Count > 0)
                                          .OrderBy(c => ClientFamilies.Of(c) == ClientFamilies.Outlook ? 0 : 1))
            {
                // A seed naming a family only matches that family, compared case-sensitively.
                if (seed.ClientFamily != null && !string.Equals(ClientFamilies.Of(client), seed.ClientFamily, StringComparison.Ordinal))
                    continue;
                // The account name is trimmed and compared case-insensitively to the trimmed seed
                // email.
                var account = client.Accounts.FirstOrDefault(a => a != null && string.Equals(a.Name?.Trim(), email, StringComparison.OrdinalIgnoreCase));
                if (account != null)
                    return new SeedMatch(client, account);
            }
            return null;
        }
    }
}
