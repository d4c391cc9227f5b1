using System.IO;
using Xunit;

namespace Cinder.Tests
{
    // Job 17: `-batchmode -cinderFrameBench <id>` runs the game's own bench and prints its verdict; with the frame check it quits.
    public class BenchJobTests
    {
        static PlayerRun Bench(string id, int seconds) =>
            PlayerRun.Start("-batchmode", "-cinderFrameBench", id,
                "-cinderFrameCheck", Directory.CreateTempSubdirectory("cinder-bench-").FullName, "-cinderFrameSeconds", seconds.ToString());

        [Fact]
        public void GroundSurfaceBenchDrivesTheWyrmAndPasses()
        {
            using var run = Bench("ground-surface", 20);
            Assert.Equal(0, run.WaitExit());
            Assert.Contains("[Bench] ground-surface PASS surface route distance", run.Output);
        }

        [Fact]
        public void UnknownBenchIdFails()
        {
            using var run = Bench("nosuch", 1);
            Assert.Equal(0, run.WaitExit());
            Assert.Contains("[Bench] nosuch FAIL unknown bench id 'nosuch'", run.Output);
        }
    }
}
