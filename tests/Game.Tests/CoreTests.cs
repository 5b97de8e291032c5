using EVVONEX.Core;
using Xunit;

namespace Game.Tests
{
    /// <summary>Rules of the core types that the simulations rest on.</summary>
    public class CoreTests
    {
        [Fact]
        public void BitFlagsKeepsHighIndicesApart()
        {
            var flags = new BitFlags();
            flags.Set(40);
            flags[3] = true;
            Assert.True(flags.Get(40));
            Assert.False(flags.Get(8));
            Assert.True(flags[3]);
            flags.Clear(40);
            Assert.False(flags[40]);
            Assert.True(flags[3]);
        }
    }
}
