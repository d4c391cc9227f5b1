using System.Threading;
using Xunit;
using static Cinder.Tests.RunEndJobTests;

namespace Cinder.Tests
{
    // Jobs 6-11: each level continued from a save and played with keys on standard input. What the level does shows in
    // its own log lines and in the save it writes. Job 10, the sandbox's life clock, seed and next generation, is in
    // RunEndJobTests, and its spring and ending in RunEndRuleTests.
    public class LevelJobTests
    {
        // Jobs 6 and 11: level 1 resumed at its dive goal; Space holds the wyrm down until the dive counts, then E erupts
        // it out of the ash into the leap; each goal saves its checkpoint.
        [Fact]
        public void LevelOneDiveAndLeapUnderTheKeysSaveTheirGoals()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":0,\"introSeen\":true,\"highestScenarioReached\":0," +
                "\"checkpointScenario\":0,\"checkpointGoals\":2,\"checkpointX\":80,\"checkpointZ\":60,\"checkpointYaw\":0}");
            run.Send("hold W");
            run.Send("hold Space");
            SaveUntil(run, "\"checkpointGoals\":3,", 90);
            run.Send("release Space");
            TypeUntil(run, "[Crash] landing", 60, 1500, "E");
            SaveUntil(run, "\"checkpointGoals\":4,", 30);
            Assert.Equal(0, run.Quit());
        }

        // Job 7: level 2 starts at its hatch; swimming ahead crosses the basin to the far shore, the first goal, which
        // saves level 2's checkpoint.
        [Fact]
        public void LevelTwoCrossingSavesItsCheckpoint()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":1,\"introSeen\":true,\"highestScenarioReached\":1}");
            run.Send("hold W");
            SaveUntil(run, "\"checkpointScenario\":1,\"checkpointGoals\":1,", 240);
            Assert.Equal(0, run.Quit());
        }

        // Job 8: level 3's rigs are manned: the wyrm turns left from the hatch towards the nearest rig, 150 m off, swims
        // and erupts on, and its crew sees it coming. The player is paced, so the turn is the same on a fast machine and
        // on a loaded one (held from 1.2 s to 3.6 s, it reaches the crew within seconds).
        [Fact]
        public void LevelThreeCrewSeesTheWyrmComing()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":2,\"introSeen\":true,\"highestScenarioReached\":2}", paced: true);
            run.Send("hold W");
            run.Send("hold A");
            Thread.Sleep(2400);
            run.Send("release A");
            TypeUntil(run, "event=wyrm-approach site=CrewSite", 400, 1500, "E", "R");
            Assert.Equal(0, run.Quit());
        }

        // Job 9: level 4 builds the nest region; swimming on at the surface (Shift) from the hatch finds the cave, which
        // is saved.
        [Fact]
        public void LevelFourFindsTheCaveAndSavesIt()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":3,\"introSeen\":true,\"highestScenarioReached\":3}");
            Assert.Contains("[Nest] Authored home, three routes", run.Output);
            run.Send("hold W");
            run.Send("hold LeftShift");
            Expect(run, "[Nest] Cave discovered", 180);
            SaveUntil(run, "\"nestDiscovered\":true", 30);
            Assert.Equal(0, run.Quit());
        }
    }
}
