using QuaraZo.Routing;
using Xunit;

namespace Tests
{
    /// <summary>The routing engine throttler's rule: the engine stops taking work while more background routings run than allowed.</summary>
    public class RoutingThrottlerTests
    {
        [Fact]
        public void TheEngineIsDisabledWhileMoreBackgroundRoutingsRunThanAllowed()
        {
            // Without its options read, the throttler allows 25 background routings at a time.
            for (int i = 0; i < 26; i++)
            {
                RoutingEngineThrottler.AddAsyncWorkingOnCount();
            }
            // 26 running routings is one above the 25 allowed, so the engine stops taking work.
            Assert.True(RoutingEngineThrottler.IsRoutingEngineDisabled);

            // At exactly 25 the engine runs again: only more than the limit disables it.
            RoutingEngineThrottler.DecrementAsyncWorkingOnCount();
            Assert.False(RoutingEngineThrottler.IsRoutingEngineDisabled);

            // Brings the static count back to zero, so later tests start with no routings counted.
            for (int i = 0; i < 25; i++)
            {
                RoutingEngineThrottler.DecrementAsyncWorkingOnCount();
            }
            Assert.False(RoutingEngineThrottler.IsRoutingEngineDisabled);
        }
    }
}
