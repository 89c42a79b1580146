using Xunit;
namespace Pelnerix.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Brand_is_shared() => Assert.Equal("PelnerixUpdater", pelnerix.Brand.ServiceName);
    }
}
