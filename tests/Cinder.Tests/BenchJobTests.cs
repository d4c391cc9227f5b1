using System.IO;
using System.Linq;
using Xunit;

namespace Cinder.Tests
{
    // Job 17: `-batchmode -cinderFrameBench <id>` runs the game's own bench and prints its verdict; with the frame check it quits.
    public class BenchJobTests
    {
        static PlayerRun Bench(string id, int seconds, params string[] options) =>
            PlayerRun.Start(new[] { "-batchmode", "-cinderFrameBench", id }.Concat(options).Concat(new[] {
                "-cinderFrameCheck", Directory.CreateTempSubdirectory("cinder-bench-").FullName, "-cinderFrameSeconds", seconds.ToString() }).ToArray());

        [Fact]
        public void GroundSurfaceBenchDrivesTheWyrmAndPasses()
        {
            using var run = Bench("ground-surface", 20);
            Assert.Equal(0, run.WaitExit());
            Assert.Contains("[Bench] ground-surface PASS surface route distance", run.Output);
        }

        // Job 11's fight: at the surface the wyrm rams a rival wyrm and takes a ram back, each hit landing on a body zone.
        [Fact]
        public void WyrmCombatOnTheSurfaceExchangesHits()
        {
            using var run = Bench("wyrm-combat", 300, "-cinderCombatSurface");
            Assert.True(run.WaitFor("[Bench] wyrm-combat PASS exchange complete", 300), run.Tail());
            Assert.Contains("[Combat] Ram BenchTarget -> Wyrm zone=", run.Output);
            Assert.Equal(0, run.Quit());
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
