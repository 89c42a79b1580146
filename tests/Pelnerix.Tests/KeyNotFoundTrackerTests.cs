/*
 * Checks that KeyNotFoundTracker counts not-found polls for a key until it is cleared, reaching
 * UninstallThreshold on the third increment and reporting the key as pending from then on.
 */
using pelnerix.Utilities;
using Xunit;

namespace Pelnerix.Tests
{
    public class KeyNotFoundTrackerTests
    {
        [Fact]
        public void Counts_not_found_polls_in_the_registry_until_cleared()
        {
            const string key = "acme-gone";
            // Clearing first removes any count left from an earlier run, because the count is kept
            // in the registry.
            KeyNotFoundTracker.Clear(key);
            Assert.False(KeyNotFoundTracker.IsPending(key));

            Assert.Equal(1, KeyNotFoundTracker.Increment(key));
            Assert.Equal(2, KeyNotFoundTracker.Increment(key));
            Assert.Equal(KeyNotFoundTracker.UninstallThreshold, KeyNotFoundTracker.Increment(key));
            Assert.True(KeyNotFoundTracker.IsPending(key));

            KeyNotFoundTracker.Clear(key);
            Assert.Equal(0, KeyNotFoundTracker.GetCount(key));
        }
    }
}
