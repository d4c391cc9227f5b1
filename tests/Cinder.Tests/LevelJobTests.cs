using System;
using System.IO;
using System.Linq;
using UnityEngine;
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

        // Job 8: level 3 plays its first contact from its overlay: the machines, shelters and crew are placed, the overlook
        // gives way to the survey beat, and the survey machine's crew sees the wyrm swimming at it from the hatch.
        [Fact]
        public void LevelThreeCrewSeesTheWyrmComing()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":2,\"introSeen\":true,\"highestScenarioReached\":2}");
            Assert.Contains("[FirstContact] Population ready", run.Output);
            run.Send("hold W");
            Expect(run, "[FirstContact] Beat Survey");
            Expect(run, "event=wyrm-approach site=CrewSite");
            Assert.Equal(0, run.Quit());
        }

        // Level 3 from generation 3 on, where a machine is 1.6 times its first size: the first contact still poses all
        // eight machines and all five ground marks.
        [Fact]
        public void LevelThreeBuildsAtTheLargestMachineSize()
        {
            using var run = PlayerRun.Start("-batchmode", "-cinderDemoBeat", "gen2", "-cinderScenario", "2", "-cinderGeneration", "3");
            Expect(run, "[FirstContact] Beat Survey");
            Assert.Contains("[FirstContact] Population ready", run.Output);
            Assert.DoesNotContain("[Company machine]", run.Output);
            Assert.DoesNotContain("[L3 art]", run.Output);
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

        // The nest's guard turret is built from cylinders: both caps face out of the solid.
        [Fact]
        public void CylinderCapsFaceOutward()
        {
            var normals = PrimitiveMeshFactory.BuildCylinderY(1f, 2f, 8).normals;
            Assert.True(normals[8 * 2].y < 0f);
            Assert.True(normals[8 * 2 + 1].y > 0f);
        }
    }

    // The rules under jobs 6 and 7, in-process: what a glass bed keeps in the run's record.
    public class GlassBedRuleTests : IDisposable
    {
        readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public GlassBedRuleTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cinder-bed-").FullName);
            EnginePlayer.Boot(null, Array.Empty<string>());
            RunPersistence.Load();
        }

        public void Dispose()
        {
            EnginePlayer.Reset();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        }

        // The disk is written at most once a minute while a bed is quarried, but every extraction reaches the run's
        // record, which the next save writes.
        [Fact]
        public void EveryExtractionReachesTheRunRecord()
        {
            var bed = GlassBed.Spawn(null, new RunEndRuleTests.FlatAsh(), new Vector2(40f, 60f), 0.8f);
            bed.ExtractBloom(0.1f);
            bed.ExtractBloom(0.1f);
            Assert.Equal(0.6f, bed.Bloom, 4);
            Assert.Equal(bed.Bloom, RunPersistence.Data.beds.Single(b => b.x == 40f && b.z == 60f).richness);
        }
    }
}
