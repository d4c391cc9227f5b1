using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cinder.Tests
{
    // Job 1 and 2: the player boots the game; the first launch shows the trailer, then the menu; `quit` ends it.
    public class StartJobTests
    {
        [Fact]
        public void FirstLaunchPlaysTrailerThenMenuAndQuits()
        {
            using var run = PlayerRun.Start("-batchmode");
            Assert.True(run.WaitFor("[Flow] Boot -> Trailer"), run.Tail());
            Assert.True(run.WaitFor("[Flow] Trailer -> Menu"), run.Tail());
            Assert.Equal(0, run.Quit());
        }
    }
}
