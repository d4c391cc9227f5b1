using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Cinder.Tests
{
    // Jobs 18-24: the command-line jobs, each started from the player as a user starts it.
    public class CommandLineJobTests
    {
        static string TempDir(string name) => Directory.CreateTempSubdirectory("cinder-" + name + "-").FullName;

        // Job 18: a timed frame check at the menu logs every 5 s, saves screenshots, writes budget.json and quits.
        [Fact]
        public void FrameCheckLogsShotsAndBudgetThenQuits()
        {
            string dir = TempDir("frames");
            using var run = PlayerRun.Start("-batchmode", "-cinderFrameCheck", dir, "-cinderFrameSeconds", "12",
                "-cinderFrameShotEvery", "4", "-cinderFrameWindow", "1,3");
            Assert.Equal(0, run.WaitExit(120));
            Assert.Contains("[FrameCheck] t=5s frames=", run.Output);
            Assert.Contains("[FrameCheck] t=10s frames=", run.Output);
            Assert.Matches(@"\[FrameCheck\] TOTAL t=12s .*; 2 frames saved", run.Output);
            Assert.Equal(2, Directory.GetFiles(dir, "live-*.png").Length);
            using var budget = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "budget.json")));
            Assert.InRange(budget.RootElement.GetProperty("frames").GetInt32(), 170, 190);
        }

        // Job 19: a demo beat plays its track on a synthetic save, then puts the player's own save back.
        [Fact]
        public void DemoBeatPlaysItsTrackAndRestoresTheSave()
        {
            using var first = PlayerRun.FirstLaunch();
            string before = File.ReadAllText(first.SavePath);
            using var run = PlayerRun.StartAgain(first, "-batchmode", "-cinderDemoBeat", "gen1",
                "-cinderFrameCheck", TempDir("demo"), "-cinderFrameSeconds", "16");
            Assert.Equal(0, run.WaitExit(300));
            Assert.Contains("[Demo] launch beat=gen1 scenario=4 gen=1 stage=0", run.Output);
            Assert.Contains("[Demo] track done gen1", run.Output);
            Assert.Contains("[SaveStash] operator save restored", run.Output);
            Assert.Equal(before, File.ReadAllText(first.SavePath));
            Assert.False(File.Exists(first.SavePath + ".playshot-stash"));
        }

        // Job 20: the particle probe builds no world, writes a PNG per phase and exits with its verdict.
        [Fact]
        public void ParticleProbeWritesPhasesAndExitsWithItsVerdict()
        {
            using var run = PlayerRun.Start("-batchmode", "-cinderParticleProbe");
            int code = run.WaitExit(60);
            var verdict = Regex.Match(run.Output, @"\[ParticleProbe\] (PASS|FAIL) output=(.+)");
            Assert.True(verdict.Success, run.Tail());
            Assert.Equal(verdict.Groups[1].Value == "PASS" ? 0 : 1, code);
            string output = verdict.Groups[2].Value.Trim();
            Assert.StartsWith(run.ConfigHome, output);
            for (int phase = 0; phase < 3; phase++) Assert.True(File.Exists(Path.Combine(output, $"phase-{phase}.png")));
            Assert.DoesNotContain("[Terrain]", run.Output);
        }

        // Job 21: the performance capture goes menu -> level 3, measures five phases, writes PNGs and result.json, exits 0.
        [Fact]
        public void WyrmPerformanceMeasuresLevelThreeAndWritesResult()
        {
            string dir = TempDir("perf");
            using var run = PlayerRun.Start("-batchmode", "-wyrmPerformance", dir);
            Assert.Equal(0, run.WaitExit(400));
            Assert.Contains("[Flow] start level scenarioIndex=2", run.Output);
            Assert.Contains("[MacPerformance] Complete: " + dir, run.Output);
            using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "result.json")));
            var phases = result.RootElement.GetProperty("phases");
            Assert.Equal(5, phases.GetArrayLength());
            foreach (var phase in phases.EnumerateArray())
            {
                string name = phase.GetProperty("name").GetString();
                Assert.True(phase.GetProperty("playing").GetBoolean() && phase.GetProperty("foregroundValid").GetBoolean(), name);
                Assert.True(File.Exists(Path.Combine(dir, name + ".png")) && File.Exists(Path.Combine(dir, name + "-end.png")), name);
            }
            Assert.True(phases[4].GetProperty("travelMetres").GetDouble() > 10);
        }

        // Job 22: the low-water review builds the valley and its colony on a temporary level-4 save and is ready; with
        // -lowWaterEndingOnly it starts at its ending checkpoint. The player's own save is left alone.
        [Fact]
        public void LowWaterReviewBuildsTheValleyOnATemporarySave()
        {
            using var first = PlayerRun.FirstLaunch();
            string before = File.ReadAllText(first.SavePath);
            using var run = PlayerRun.StartAgain(first, "-batchmode", "-cinderLowWaterReview",
                "-cinderFrameCheck", TempDir("lowwater"), "-cinderFrameSeconds", "3");
            Assert.Equal(0, run.WaitExit(300));
            Assert.Contains("[Flow] screens bypassed", run.Output);
            Assert.Contains("[Terrain] scenario 3 (low-water valley)", run.Output);
            Assert.Contains("[Persistence] write suppressed", run.Output);
            Assert.Contains("[LowWaterLogistics] 5 open vehicle bays; 8 stored vehicles", run.Output);
            Assert.Contains("[LowWater] MACRO READY", run.Output);
            using var ending = PlayerRun.StartAgain(first, "-batchmode", "-cinderLowWaterReview", "-lowWaterEndingOnly",
                "-cinderFrameCheck", TempDir("lowwater-ending"), "-cinderFrameSeconds", "3");
            Assert.Equal(0, ending.WaitExit(300));
            Assert.Contains("[LowWater] ENDING CHECKPOINT", ending.Output);
            Assert.Contains("[LowWater] MACRO READY", ending.Output);
            Assert.Equal(before, File.ReadAllText(first.SavePath));
        }

        // Job 23: the living environment adds its wind-borne ash, spores and lava-life effects; the legacy nest builds the old cave.
        [Fact]
        public void LivingEnvironmentAndLegacyNestFlagsChangeTheWorld()
        {
            using var run = PlayerRun.Start("-batchmode", "-cinderDemoBeat", "intro", "-cinderScenario", "3",
                "-cinderLivingEnvironment", "-cinderLegacyNest",
                "-cinderFrameCheck", TempDir("living"), "-cinderFrameSeconds", "3", "-cinderFrameWindow", "2,1",
                "-cinderHide", "MushroomSporeResponse,LavaSurfaceActivity,WindborneAsh");
            Assert.Equal(0, run.WaitExit(300));
            Assert.Contains("[Nest] Legacy cave built", run.Output);
            Assert.Contains("[FrameCheck] hid 3 renderers under MushroomSporeResponse,LavaSurfaceActivity,WindborneAsh", run.Output);
        }

        // Job 24: a player built with Company CINDER-Review installs ReviewPlayerDiagnostics: a status line every 5 s.
        [Fact]
        public void ReviewPlayerLogsItsStatusEveryFiveSeconds()
        {
            string review = TempDir("review-player");
            foreach (var dll in new[] { "Cinder.dll", "UnityEngine.dll" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, dll), Path.Combine(review, dll));
            var build = Process.Start(new ProcessStartInfo("dotnet")
            {
                // Only player.dll is compiled again, beside copies of the game and stand-in it references.
                ArgumentList = { "build", Path.Combine(RepoRoot(), "player", "player.csproj"), "--no-restore", "-nologo", "-v:q", "-nodeReuse:false",
                    "-p:Company=CINDER-Review", "-p:BuildProjectReferences=false", "-p:ProduceReferenceAssembly=false",
                    "-p:OutDir=" + review + "/", "-p:IntermediateOutputPath=" + Path.Combine(review, "obj") + "/" },
                RedirectStandardOutput = true,
                UseShellExecute = false,
            });
            string log = build.StandardOutput.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, log);

            using var run = PlayerRun.StartFrom(review, null, "-batchmode");
            Assert.True(run.WaitFor("[ReviewPlayer] elapsed=5.0 "), run.Tail());
            Assert.Contains("[ReviewPlayer] start background=", run.Output);
            Assert.Matches(@"\[ReviewPlayer\] elapsed=0\.0 frame=1 .* flow=", run.Output);
            Assert.Equal(0, run.Quit());
        }

        static string RepoRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "player", "player.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}
