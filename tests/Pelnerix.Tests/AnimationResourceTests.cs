using pelnerix.Utilities;
using Xunit;

namespace Pelnerix.Tests
{
    public class AnimationResourceTests
    {
        // The intro view and the dashboard read these animations by resource name; a missing one
        // throws in GetResources.ReadResource.
        [Fact]
        public void AnimationsAreEmbeddedUnderTheNamesTheViewsRead()
        {
            foreach (var file in new[] { "pelnerix-first-animation-logo.svg", "pelnerix-first-animation-speech-intro-17-09-19.svg",
                "pelnerix-first-animation-speech-loop-17-09-19.svg", "pelnerix-success-placeholder-17-09-19.svg" })
            {
                Assert.Contains("<svg", GetResources.ReadResource("pelnerix.Resources.Animations." + file));
            }
        }
    }
}
