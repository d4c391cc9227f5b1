using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Cinder.Flow;
using UnityEngine;
using Xunit;

namespace Cinder.Tests
{
    // Jobs 14 and 16: the end of a run and the save, from the player with keys on standard input. The run-end panels
    // print nothing, so a key that only a panel answers is typed until the game moves on, and the save shows what it did.
    public class RunEndJobTests
    {
        internal static JsonElement Save(PlayerRun run) => JsonDocument.Parse(File.ReadAllText(run.SavePath)).RootElement;

        internal static void Expect(PlayerRun run, string text, int seconds = 60) => Assert.True(run.WaitFor(text, seconds), run.Tail());

        // A first launch writes the player's own save; it is then replaced by a save from further into the game, in the
        // form the game writes (keys left out load with their defaults), and the next start's menu Continues it into play.
        internal static PlayerRun Continue(string json)
        {
            using var first = PlayerRun.FirstLaunch();
            File.WriteAllText(first.SavePath, json);
            var run = PlayerRun.StartAgain(first, "-batchmode");
            Expect(run, "[Flow] Boot -> Menu");
            run.Send("Return");                                   // Continue
            Expect(run, "[Flow] Loading -> Playing", 120);
            return run;
        }

        // Waits until the save holds the text.
        internal static void SaveUntil(PlayerRun run, string text, int seconds)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!File.ReadAllText(run.SavePath).Contains(text) && DateTime.UtcNow < until) Thread.Sleep(200);
            Assert.True(File.ReadAllText(run.SavePath).Contains(text), run.Tail());
        }

        // Types the keys in turn, a pause apart, until the text shows or the time is up.
        internal static void TypeUntil(PlayerRun run, string text, int seconds, int pauseMs, params string[] keys)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            for (int i = 0; !run.Output.Contains(text) && DateTime.UtcNow < until; i++)
            {
                run.Send(keys[i % keys.Length]);
                Thread.Sleep(pauseMs);
            }
            Assert.True(run.Output.Contains(text), run.Tail());
        }

        static int Count(string output, string text) => output.Split(text).Length - 1;

        // Job 14, victory: Continue a level-1 save at its last goal, circle the glass bed at a middling throttle, the
        // vessel arrives, and 1 (BODY) takes the trait, unlocks level 2 and returns to the level select.
        [Fact]
        public void VictoryOffersTheEvolutionChoiceAndBodyOpensTheNextScenario()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":0,\"introSeen\":true,\"highestScenarioReached\":0," +
                "\"checkpointScenario\":0,\"checkpointGoals\":4,\"checkpointX\":80,\"checkpointZ\":60,\"checkpointYaw\":0}");
            Assert.Contains("[TeachingChecklist] resumed at checkpoint goal 4", run.Output);
            for (int i = 0; i < 40; i++) { run.Send("W"); Thread.Sleep(60); }   // throttle to about half
            run.Send("hold D");
            TypeUntil(run, "[Flow] Playing -> LevelSelect", 150, 1000, "Alpha1");
            Assert.Contains("[Music] slot=level_win", run.Output);
            Assert.Equal(0, run.Quit());

            var save = Save(run);
            Assert.Equal(1, save.GetProperty("scenarioIndex").GetInt32());
            Assert.Equal(1, save.GetProperty("highestScenarioReached").GetInt32());
            Assert.Equal(new[] { "body" }, save.GetProperty("traits").EnumerateArray().Select(t => t.GetString()));
            Assert.Equal(-1, save.GetProperty("checkpointScenario").GetInt32());
        }

        // Job 14, death in a level: a new run reverses from the hatch into a molten lake and dies; E on the summary
        // retries level 1 from the start and the save is left as it was.
        [Fact]
        public void DeathInALevelShowsTheSummaryAndERetries()
        {
            using var run = PlayerRun.Start("-batchmode");
            Expect(run, "[Flow] Trailer -> Menu");
            run.Send("Return");                                   // New Run
            Expect(run, "[Flow] Loading -> Playing", 120);
            run.Send("hold S");
            // Alive, E only erupts, and the held reverse cancels it.
            TypeUntil(run, "[Flow] Playing -> Loading", 180, 2000, "E");
            Expect(run, "[Flow] Loading -> Playing");
            Assert.Equal(0, run.Quit());

            Assert.Equal(2, Count(run.Output, "[Flow] start level scenarioIndex=0"));
            var save = Save(run);
            Assert.Equal(0, save.GetProperty("scenarioIndex").GetInt32());
            Assert.Equal(1, save.GetProperty("generation").GetInt32());
            Assert.Empty(save.GetProperty("traits").EnumerateArray());
        }

        // Job 14, death in the sandbox: reversing through a waterhole of an earlier life drains the life, which runs out
        // on the far shore. E places the seed, E closes the summary, Space buys the first legacy node, E starts the
        // next life. With under 40 water the death does not vest: the generation stays, the tree spends banked water.
        [Fact]
        public void DeathInTheSandboxSeedsThenOffersTheLegacyTreeThenTheNextLife()
        {
            using var run = Continue("{\"campaignVersion\":1,\"scenarioIndex\":4,\"generation\":1,\"introSeen\":true," +
                "\"highestScenarioReached\":4,\"bankedWater\":100,\"waterPools\":[{\"x\":0,\"z\":-80,\"radius\":28}]}");
            run.Send("hold S");
            TypeUntil(run, "[Flow] Playing -> Loading", 240, 700, "E", "Space");
            Expect(run, "[Flow] Loading -> Playing");
            Assert.Equal(0, run.Quit());

            Assert.Equal(2, Count(run.Output, "[Flow] start level scenarioIndex=4"));
            var save = Save(run);
            Assert.Equal(1, save.GetProperty("generation").GetInt32());
            Assert.Equal(75f, save.GetProperty("bankedWater").GetSingle());
            Assert.Equal(new[] { LegacyTree.SenseRange }, save.GetProperty("legacyPurchases").EnumerateArray().Select(t => t.GetString()));
        }

        // Job 16: level 1's goals save checkpoints to cinder-save.json; the next start's Continue resumes at the last.
        [Fact]
        public void ACheckpointIsSavedAndContinueResumesItOnTheNextStart()
        {
            using var first = PlayerRun.Start("-batchmode");
            Expect(first, "[Flow] Trailer -> Menu");
            first.Send("Return");                                 // New Run
            Expect(first, "[Flow] Loading -> Playing", 120);
            foreach (var k in new[] { "W", "A", "S", "D", "E" }) { first.Send(k); Thread.Sleep(300); }   // the controls card
            first.Send("hold LeftShift");                         // up to the surface, where the card ends
            first.Send("hold W");                                 // swim along the ash: the first goal
            SaveUntil(first, "\"checkpointScenario\":0,", 120);
            Assert.Equal(0, first.Quit());
            var save = Save(first);
            Assert.Equal(0, save.GetProperty("checkpointScenario").GetInt32());
            int goal = save.GetProperty("checkpointGoals").GetInt32();
            Assert.InRange(goal, 1, 4);

            using var again = PlayerRun.StartAgain(first, "-batchmode");
            Expect(again, "[Flow] Boot -> Menu");
            again.Send("Return");                                 // Continue
            Expect(again, "[TeachingChecklist] resumed at checkpoint goal " + goal, 120);
            Assert.Equal(0, again.Quit());
        }
    }

    // Job 15 and the rules under jobs 14-16, in-process. The spring sits 400 m off at a bearing the keys cannot hold
    // blind (a tapped key turns the wyrm only on frames that run a physics step), so job 15 steers by the wyrm's own
    // heading, as a player steers by the screen.
    public class RunEndRuleTests : IDisposable
    {
        readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public RunEndRuleTests()
        {
            EnginePlayer.CompanyName = EnginePlayer.ProductName = "CINDER";
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cinder-runend-").FullName);
            RunPersistence.SuppressWrites = false;
            RunPersistence.Load();
        }

        public void Dispose()
        {
            EnginePlayer.Reset();
            EnginePlayer.CompanyName = EnginePlayer.ProductName = null;
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        }

        static string SaveFile => Path.Combine(Application.persistentDataPath, "cinder-save.json");

        static void StepUntil(Func<bool> done, int frames)
        {
            for (int i = 0; i < frames && !done(); i++) EnginePlayer.Step();
            Assert.True(done(), "not reached in " + frames + " frames; flow " + GameFlow.Current);
        }

        // Job 15: a generation-12 sandbox life heads for the geothermal spring across a wide waterhole of earlier lives,
        // which drains it; with no life left the final generation does not die but crawls on to the spring.
        // 2 (ENTER THE WATER) writes the save: the epilogue scenario, no banked water or legacy, and the soil at the two
        // old corridors eroded.
        [Fact]
        public void TheSpentWyrmCrawlsToTheSpringAndEnterTheWaterWritesTheSave()
        {
            File.WriteAllText(SaveFile, "{\"campaignVersion\":1,\"scenarioIndex\":4,\"generation\":12,\"introSeen\":true," +
                "\"highestScenarioReached\":4,\"bankedWater\":60,\"legacyPurchases\":[\"jaw.gape\"],\"soil\":[" +
                "{\"x\":411,\"z\":101,\"radius\":10},{\"x\":100,\"z\":100,\"radius\":20},{\"x\":0,\"z\":0,\"radius\":8}]," +
                "\"waterPools\":[{\"x\":291,\"z\":291,\"radius\":300}]}");
            RunPersistence.Load();
            EnginePlayer.Boot(typeof(Bootstrap).Assembly, new[] { "-batchmode" });
            StepUntil(() => UnityEngine.Object.FindAnyObjectByType<MainMenuView>() != null, 600);
            EnginePlayer.Feed("Return");                          // Continue — The Endless Ash
            StepUntil(() => GameFlow.Current == GameFlow.State.Playing && UnityEngine.Object.FindAnyObjectByType<WyrmController>() != null, 600);

            var wyrm = UnityEngine.Object.FindAnyObjectByType<WyrmController>();
            Vector2 spring = GeothermalSpring.ComputeRimXZ();
            EnginePlayer.Feed("hold W");
            string held = null;
            StepUntil(() =>
            {
                if (UnityEngine.Object.FindAnyObjectByType<EndingFlow>() != null) return true;
                Vector3 ahead = wyrm.HeadForward, to = new Vector3(spring.x, 0f, spring.y) - wyrm.HeadPosition;
                float turn = Vector3.SignedAngle(new Vector3(ahead.x, 0f, ahead.z), new Vector3(to.x, 0f, to.z), Vector3.up);
                string want = turn > 3f ? "D" : turn < -3f ? "A" : null;
                if (want != held)
                {
                    if (held != null) EnginePlayer.Feed("release " + held);
                    if (want != null) EnginePlayer.Feed("hold " + want);
                    held = want;
                }
                return false;
            }, 4000);
            Assert.True(wyrm.TerminalCrawlActive);
            EnginePlayer.Feed("Alpha2");
            for (int i = 0; i < 3; i++) EnginePlayer.Step();

            var save = JsonDocument.Parse(File.ReadAllText(SaveFile)).RootElement;
            Assert.Equal(3, save.GetProperty("scenarioIndex").GetInt32());
            Assert.Equal(12, save.GetProperty("generation").GetInt32());
            Assert.Equal(0f, save.GetProperty("bankedWater").GetSingle());
            Assert.Empty(save.GetProperty("legacyPurchases").EnumerateArray());
            // The 10 m cell by the south-east corridor goes, the 20 m one by the south-west halves, the far one stays.
            var soil = save.GetProperty("soil").EnumerateArray()
                .Select(c => (c.GetProperty("x").GetSingle(), c.GetProperty("radius").GetSingle())).ToArray();
            Assert.Equal(new[] { (100f, 10f), (0f, 8f) }, soil);
        }

        // A spent sandbox wyrm on flat ash, for the death rules without a world.
        sealed class SpentWyrm : IWyrmState
        {
            public Vector3 HeadPosition => new Vector3(40f, 0f, -60f);
            public Vector3 HeadForward => Vector3.forward;
            public float Speed01 => 0f;
            public DepthState Depth => DepthState.Surface;
            public float DepthMeters => 0f;
            public float Exertion01 => 0f;
            public float LifeRemaining01 => 0f;
            public int GrowthStage => 0;
            public float VerticalSpeed => 0f;
        }

        internal sealed class FlatAsh : ITerrain
        {
            public float SampleRockHeight(float x, float z) => -20f;
            public float SampleAshDepth(float x, float z) => 20f;
            public float SampleAshSurface(float x, float z) => 0f;
            public float SampleElevation01(float x, float z) => 0f;
            public Material AshMaterial => null;
            public Bounds WorldBounds => new Bounds(Vector3.zero, new Vector3(1024f, 100f, 1024f));
        }

        static void Frame(params string[] keys)
        {
            foreach (var k in keys) EnginePlayer.Feed(k);
            EnginePlayer.Step();
        }

        // A sandbox death with 40 water or more vests: a quarter is tithed, the rest split by the water dial between the
        // pools seeded and the bank, the soil and pools are kept, the generation advances, and the banked water then
        // opens the legacy tree.
        [Fact]
        public void AVestedSandboxDeathTithesSeedsAndBanksTheWaterAndAdvancesTheGeneration()
        {
            RunPersistence.Data.scenarioIndex = 4;
            RunPersistence.Data.bankedWater = 10f;
            EnginePlayer.Boot(null, new[] { "-batchmode" });
            GameFlow.SkipScreens = true;
            try
            {
                GameFlow.Begin(null);                             // straight into play
                Vitals.Reset();
                Vitals.Water = 100f;
                RunFlow.Attach(new SpentWyrm(), new FlatAsh(), null);
                Frame();                                          // no life left: the seed placement opens
                Frame("E");                                       // soil placed; 100 water vests, so the water dial follows
                Frame("hold W");
                for (int i = 1; i < 30; i++) Frame();             // half a second of W: the dial at 0.3
                Frame("release W", "E");
                var save = JsonDocument.Parse(File.ReadAllText(SaveFile)).RootElement;
                Assert.Equal(2, save.GetProperty("generation").GetInt32());
                Assert.Equal(10f + 75f * 0.7f, save.GetProperty("bankedWater").GetSingle(), 3);
                Assert.Equal(0f, save.GetProperty("broodWater").GetSingle());
                Assert.Equal(1, save.GetProperty("soil").GetArrayLength());
                Assert.Equal(2, save.GetProperty("waterPools").GetArrayLength());
                Frame("E");                                       // the summary closes onto the legacy tree
                Assert.NotNull(UnityEngine.Object.FindAnyObjectByType<LegacyTreeView>());
            }
            finally { GameFlow.SkipScreens = false; Vitals.Reset(); }
        }

        // A missing save starts at the current campaign version and is not written by reading; a version-0 save has
        // its scenario remapped once and written back at once.
        [Theory]
        [InlineData(0, 2)]
        [InlineData(1, 3)]
        [InlineData(5, 4)]
        public void AnOldSaveIsRemappedOnceAndWrittenBack(int stored, int remapped)
        {
            Assert.False(RunPersistence.HasSaveOnDisk);
            Assert.Equal(RunPersistence.CampaignVersion, RunPersistence.Data.campaignVersion);
            Assert.Equal(1, RunPersistence.Data.generation);

            File.WriteAllText(SaveFile, "{\"scenarioIndex\":" + stored + ",\"generation\":3}");
            RunPersistence.Load();
            Assert.Equal(remapped, RunPersistence.Data.scenarioIndex);
            Assert.Equal(remapped, RunPersistence.Data.highestScenarioReached);
            Assert.Contains("\"campaignVersion\":1,\"scenarioIndex\":" + remapped + ",\"generation\":3", File.ReadAllText(SaveFile));
            RunPersistence.Load();
            Assert.Equal(remapped, RunPersistence.Data.scenarioIndex);
        }

        // An unreadable save starts a fresh run in memory and stays on disk until the next Save overwrites it.
        [Fact]
        public void AnUnreadableSaveStartsFreshAndIsKeptUntilTheNextSave()
        {
            File.WriteAllText(SaveFile, "not a save");
            RunPersistence.Load();
            Assert.Equal(0, RunPersistence.Data.scenarioIndex);
            Assert.Equal(RunPersistence.CampaignVersion, RunPersistence.Data.campaignVersion);
            Assert.Equal("not a save", File.ReadAllText(SaveFile));
            RunPersistence.Save();
            Assert.StartsWith("{\"campaignVersion\":1,", File.ReadAllText(SaveFile));
        }

        // A checkpoint is written at once and counts only for its own scenario with at least one goal done.
        [Fact]
        public void ACheckpointCountsOnlyForItsScenarioWithAGoalDone()
        {
            RunPersistence.SaveCheckpoint(0, 2, new Vector3(10f, 5f, 20f), 90f);
            Assert.Contains("\"checkpointScenario\":0,\"checkpointGoals\":2,\"checkpointX\":10,\"checkpointZ\":20,\"checkpointYaw\":90",
                File.ReadAllText(SaveFile));
            Assert.True(RunPersistence.TryGetCheckpoint(0, out int goals, out Vector3 at, out float yaw));
            Assert.Equal((2, new Vector3(10f, 0f, 20f), 90f), (goals, at, yaw));
            Assert.False(RunPersistence.TryGetCheckpoint(1, out goals, out at, out yaw));
            Assert.Equal((0, Vector3.zero, 0f), (goals, at, yaw));
            RunPersistence.SaveCheckpoint(0, 0, Vector3.one, 0f);
            Assert.False(RunPersistence.TryGetCheckpoint(0, out _, out _, out _));
        }

        // Replaying a level already passed clears that level's resource or nest state; a first play keeps it.
        [Fact]
        public void ADeliberateReplayClearsOnlyTheStateOfAPassedLevel()
        {
            RunPersistence.SaveData Data(int highest) => new RunPersistence.SaveData
            {
                highestScenarioReached = highest, nestDiscovered = true, nestSurveyStakes = 2,
                resourceSites = { new RunPersistence.ResourceSiteState() }, nestSites = { new RunPersistence.ResourceSiteState() },
            };
            var passed = Data(4);
            GameFlow.PrepareResourceReplay(passed, 1, true);
            Assert.Empty(passed.resourceSites);
            Assert.Single(passed.nestSites);
            GameFlow.PrepareResourceReplay(passed, 3, true);
            Assert.Empty(passed.nestSites);
            Assert.False(passed.nestDiscovered);
            Assert.Equal(0, passed.nestSurveyStakes);

            var current = Data(1);
            GameFlow.PrepareResourceReplay(current, 1, true);
            Assert.Single(current.resourceSites);
            var continued = Data(4);
            GameFlow.PrepareResourceReplay(continued, 1, false);
            Assert.Single(continued.resourceSites);
        }

        // The legacy tree: a node costs 25, 50, 100 and stops at three stacks; a purchase needs the banked water and is
        // saved; the tree offers nothing once every node is full.
        [Fact]
        public void LegacyCostsDoubleStacksStopAtThreeAndAPurchaseIsSaved()
        {
            RunPersistence.Data.bankedWater = 200f;
            Assert.Equal(25, LegacyTree.CostOf(LegacyTree.SenseRange));
            Assert.True(LegacyTree.Buy(LegacyTree.SenseRange));
            Assert.Equal(50, LegacyTree.CostOf(LegacyTree.SenseRange));
            Assert.Contains("\"bankedWater\":175,", File.ReadAllText(SaveFile));
            Assert.Contains("\"legacyPurchases\":[\"sense.range\"]", File.ReadAllText(SaveFile));
            Assert.True(LegacyTree.Buy(LegacyTree.SenseRange));
            Assert.True(LegacyTree.Buy(LegacyTree.SenseRange));
            Assert.False(LegacyTree.CanBuy(LegacyTree.SenseRange));
            Assert.False(LegacyTree.Buy(LegacyTree.SenseRange));
            Assert.Equal(25f, RunPersistence.Data.bankedWater);
            Assert.Equal(25, LegacyTree.CheapestAvailableCost());
            Assert.True(LegacyTree.Buy(LegacyTree.BodyTurn));
            Assert.False(LegacyTree.Buy(LegacyTree.JawGape));
            Assert.False(LegacyTree.Buy("no.such.node"));
            Assert.Equal(0f, RunPersistence.Data.bankedWater);

            foreach (var node in LegacyTree.Nodes)
                while (LegacyTree.Stacks(node.Id) < node.MaxStacks) RunPersistence.Data.legacyPurchases.Add(node.Id);
            Assert.Equal(-1, LegacyTree.CheapestAvailableCost());
        }

        // The stash keeps the player's save aside while a demo writes its own, then puts back what was there: the
        // save, or no save at all.
        [Fact]
        public void TheStashPutsBackTheSaveThatWasThereOrNone()
        {
            SaveStash.Stash();
            Assert.True(SaveStash.StashedByThisProcess);
            SaveStash.WriteSynthetic(4, 12, true);
            SaveStash.Restore();
            Assert.False(File.Exists(SaveFile));
            Assert.False(SaveStash.IsStashed);

            RunPersistence.Data.generation = 7;
            RunPersistence.Save();
            string players = File.ReadAllText(SaveFile);
            SaveStash.Stash();
            SaveStash.WriteSynthetic(4, 12, true);
            SaveStash.Stash();                                     // a second stash must not take the demo's save
            SaveStash.Restore();
            Assert.Equal(players, File.ReadAllText(SaveFile));
            Assert.False(File.Exists(SaveStash.LauncherMarkerPath));
        }
    }
}
