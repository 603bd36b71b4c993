using DataProvider;
using Xunit;

namespace CRMDemoMonkey.Tests
{
    public class RoundTests
    {
        [Fact]
        public void Roundup_RoundsToThePlace()
        {
            Assert.Equal(1200, Round.Roundup(1234, 2));
        }
    }
}
