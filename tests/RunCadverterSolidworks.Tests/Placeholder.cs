using Xunit;
namespace RunCadverterSolidworks.Tests
{
    public class PlaceholderTests
    {
        [Fact]
        public void Runs() { Assert.True(true); }
    }
}
