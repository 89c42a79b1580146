using pelnerix.Utilities;
using Xunit;

namespace Pelnerix.Tests
{
    public class AnimationResourceTests
    {
        // The intro view and the dashboard read these animations by resource name; a missing one
        // throws in GetResources.ReadResource.
        [Theory]
        [InlineData("pelnerix.Resources.Animations.pelnerix-first-animation-logo.svg")]
        [InlineData("pelnerix.Resources.Animations.pelnerix-first-animation-speech-intro-17-09-19.svg")]
        [InlineData("pelnerix.Resources.Animations.pelnerix-first-animation-speech-loop-17-09-19.svg")]
        [InlineData("pelnerix.Resources.Animations.pelnerix-success-placeholder-17-09-19.svg")]
        public void AnimationIsEmbeddedUnderTheNameTheViewsRead(string name)
        {
            Assert.Contains("<svg", GetResources.ReadResource(name));
        }
    }
}
