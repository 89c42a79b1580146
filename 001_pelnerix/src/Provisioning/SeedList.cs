using System.Collections.Generic;

namespace pelnerix.Provisioning
{
    // The parsed set of seeds together with the push stamp they were read under.
    public sealed class SeedList
    {
        /// <summary>
        /// Null arguments are replaced, so Seeds and PushStamp are never null and callers need no
        /// null checks.
        /// </summary>
        public SeedList(IReadOnlyList<SeedEntry> seeds, string pushStamp)
        {
            Seeds = seeds ?? new List<SeedEntry>();
            PushStamp = pushStamp ?? string.Empty;
        }

        public IReadOnlyList<SeedEntry> Seeds { get; }

        /// <summary>Changes when the written timestamp or the raw seed entries change. A stored
        /// per-seed marker only applies to the push it was written for.</summary>
        public string PushStamp { get; }

        public int Count { get { return Seeds.Count; } }

        /// <summary>
        /// Shared instance returned whenever nothing can be read; its empty stamp still keys state
        /// lookups consistently.
        /// </summary>
        public static readonly SeedList Empty = new SeedList(new List<SeedEntry>(), string.Empty);
    }
}
