using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cinder.Flow;
using UnityEngine;
using Xunit;

namespace Cinder.Tests
{
    // Jobs 1-5, 12 and 13: the start and the screens, driven from the player with keys on standard input.
    public class FlowJobTests
    {
        static string PrefsPath(PlayerRun run) => Path.Combine(run.ConfigHome, "CINDER", "CINDER", "cinder-preferences.json");

        // The screens print nothing on a highlight move, so keys are spaced to land in frames of their own.
        static void Keys(PlayerRun run, params string[] keys)
        {
            foreach (var k in keys) { run.Send(k); Thread.Sleep(300); }
        }

        static void Expect(PlayerRun run, string text, int seconds = 15) => Assert.True(run.WaitFor(text, seconds), run.Tail());

        // A first launch, whose save is then set to a run that reached a scenario.
        static PlayerRun FirstLaunch(int scenarioIndex = 0, int highestReached = 0)
        {
            var run = PlayerRun.FirstLaunch();
            string save = File.ReadAllText(run.SavePath)
                .Replace("\"scenarioIndex\":0", "\"scenarioIndex\":" + scenarioIndex)
                .Replace("\"highestScenarioReached\":0", "\"highestScenarioReached\":" + highestReached);
            File.WriteAllText(run.SavePath, save);
            return run;
        }

        // Jobs 1 and 2: the first start boots into the trailer; with no film it completes at once, marks the intro seen,
        // and a second start goes to the menu.
        [Fact]
        public void TrailerWithoutFilmCompletesAndIsNotShownOnTheNextStart()
        {
            using var first = PlayerRun.Start("-batchmode");
            Expect(first, "[Flow] Boot -> Trailer", 60);
            Expect(first, "[Flow] Trailer -> Menu", 60);
            Assert.Contains("[Flow] intro unavailable; continuing without a film", first.Output);
            Assert.Equal(0, first.Quit());
            Assert.Contains("\"introSeen\":true", File.ReadAllText(first.SavePath));

            using var again = PlayerRun.StartAgain(first, "-batchmode");
            Expect(again, "[Flow] Boot -> Menu", 60);
            Assert.Equal(0, again.Quit());
            Assert.DoesNotContain("-> Trailer", again.Output);
        }

        // Job 3: Level Select and Quit; Continue resumes the saved level; New Run asks twice, then trailer and level 1.
        [Fact]
        public void MainMenuContinuesStartsNewRunOpensLevelSelectAndQuits()
        {
            using var first = FirstLaunch(scenarioIndex: 1, highestReached: 1);
            using (var run = PlayerRun.StartAgain(first, "-batchmode"))
            {
                Expect(run, "[Flow] Boot -> Menu", 60);
                Keys(run, "S", "S", "Return");          // Continue, New Run, [Level Select]
                Expect(run, "[Flow] Menu -> LevelSelect");
                Keys(run, "Escape");
                Expect(run, "[Flow] LevelSelect -> Menu");
                Keys(run, "W", "Return");               // up from Continue wraps to Quit
                Assert.Equal(0, run.WaitExit(30));
            }
            using (var run = PlayerRun.StartAgain(first, "-batchmode"))
            {
                Expect(run, "[Flow] Boot -> Menu", 60);
                Thread.Sleep(300);
                run.Send("Return\nquit");               // one frame: Continue, then the player ends before the build
                Assert.Equal(0, run.WaitExit(120));
                Assert.Contains("[Flow] start level scenarioIndex=1", run.Output);
            }
            using (var run = PlayerRun.StartAgain(first, "-batchmode"))
            {
                Expect(run, "[Flow] Boot -> Menu", 60);
                Keys(run, "S", "Return");               // the first press only asks
                Assert.DoesNotContain("[Flow] Menu ->", run.Output);
                Keys(run, "Return");
                Expect(run, "[Flow] Menu -> Trailer");
                Expect(run, "[Flow] start level scenarioIndex=0");
                run.Send("quit");
                Assert.Equal(0, run.WaitExit(120));
                Assert.Contains("\"highestScenarioReached\":0", File.ReadAllText(run.SavePath));
            }
        }

        // Job 4: locked rows are passed over, Back returns to the menu, an unlocked row starts its level.
        [Fact]
        public void LevelSelectSkipsLockedRowsAndStartsAnUnlockedOne()
        {
            using var first = FirstLaunch(scenarioIndex: 1, highestReached: 1);
            using var run = PlayerRun.StartAgain(first, "-batchmode");
            Expect(run, "[Flow] Boot -> Menu", 60);
            Keys(run, "S", "S", "Return");
            Expect(run, "[Flow] Menu -> LevelSelect");
            Keys(run, "S", "Return");                   // from Level 2 past the seven locked rows to Back
            Expect(run, "[Flow] LevelSelect -> Menu");
            Keys(run, "S", "S", "Return");
            Expect(run, "[Flow] Menu -> LevelSelect");
            Keys(run, "W");                             // Level 1
            run.Send("Return\nquit");
            Assert.Equal(0, run.WaitExit(120));
            Assert.Contains("[Flow] start level scenarioIndex=0", run.Output);
            string save = File.ReadAllText(run.SavePath);
            Assert.Contains("\"scenarioIndex\":0", save);
            Assert.Contains("\"highestScenarioReached\":1", save);
        }

        // Job 5: the loading state comes first, the world builds on a later frame, then play begins.
        [Fact]
        public void LoadingScreenPrecedesTheWorldBuild()
        {
            using var run = PlayerRun.Start("-batchmode");
            Expect(run, "[Flow] Trailer -> Menu", 60);
            Keys(run, "Return");
            Expect(run, "[Flow] Loading -> Playing", 180);
            Assert.Equal(0, run.Quit());
            string o = run.Output;
            int start = o.IndexOf("[Flow] start level scenarioIndex=0"), loading = o.IndexOf("[Flow] Menu -> Loading"),
                built = o.IndexOf("[Flow] world build completed"), playing = o.IndexOf("[Flow] Loading -> Playing");
            Assert.True(start >= 0 && start < loading && loading < built && built < playing, run.Tail());
        }

        // Job 5's error path: in an install that lost level 4's sandstone material the world build throws; the loading
        // screen offers "Return to menu", which the pointer clicks, and the menu comes back.
        [Fact]
        public void FailedWorldBuildOffersReturnToMenu()
        {
            string damaged = Directory.CreateTempSubdirectory("cinder-damaged-").FullName;
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string rel = Path.GetRelativePath(AppContext.BaseDirectory, file);
                if (!(rel.StartsWith("player.") || rel.StartsWith("Resources") || rel == "Cinder.dll" || rel == "UnityEngine.dll")
                    || rel.EndsWith("NestArchSandstone.mat")) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(damaged, rel)));
                File.Copy(file, Path.Combine(damaged, rel));
            }
            using var first = FirstLaunch(scenarioIndex: 3, highestReached: 3);
            using var run = PlayerRun.StartFrom(damaged, first, "-batchmode");
            Expect(run, "[Flow] Boot -> Menu", 60);
            Keys(run, "Return");                        // Continue
            Expect(run, "Missing arch sandstone material", 180);
            run.Send("click Return to menu");
            Expect(run, "[Flow] Loading -> Menu");
            Assert.DoesNotContain("[Flow] Loading -> Playing", run.Output);
            Assert.Equal(0, run.Quit());
        }

        // Job 12: Esc pauses and Resume resumes; Esc inside Settings only closes Settings; Quit to Menu reloads the menu.
        [Fact]
        public void PauseResumesOpensSettingsAndQuitsToMenu()
        {
            using var run = PlayerRun.Start("-batchmode");
            Expect(run, "[Flow] Trailer -> Menu", 60);
            Keys(run, "Return");
            Expect(run, "[Flow] Loading -> Playing", 180);
            Keys(run, "Escape");
            Expect(run, "[Flow] Playing -> Paused");
            Keys(run, "Return");
            Expect(run, "[Flow] Paused -> Playing");
            Keys(run, "Escape");
            Expect(run, "[Flow] Playing -> Paused");
            Keys(run, "S", "Return", "Escape");         // Settings, then Esc closes it
            Assert.Single(run.Output.Split('\n').Where(l => l.Contains("[Flow] Paused -> Playing")));
            Keys(run, "S", "S", "Return");              // Level Select, [Quit to Menu]
            Expect(run, "[Flow] Paused -> Menu", 30);
            Keys(run, "W", "Return");                   // Quit
            Assert.Equal(0, run.WaitExit(30));
        }

        // Job 13, in a paced (windowed) player, where the 15 s revert runs on real time: volume and mute save at once;
        // an applied resolution is kept on a second press, and one left alone reverts, so that press applies anew.
        [Fact]
        public void SettingsSaveAudioKeepOrRevertTheDisplay()
        {
            using var run = PlayerRun.Start();
            Expect(run, "[Flow] Trailer -> Menu", 60);
            Thread.Sleep(300);
            Keys(run, "S", "S", "S", "Return");         // Continue, New Run, Level Select, [Settings]
            Keys(run, "LeftArrow", "LeftArrow", "S", "Return");
            string prefs = File.ReadAllText(PrefsPath(run));
            Assert.Contains("\"volume\":0.8,\"muted\":true", prefs);
            Assert.Contains("\"width\":0", prefs);

            Keys(run, "S", "LeftArrow", "S", "S", "S", "Return");   // 1600 x 900, Apply
            Thread.Sleep(1000);
            Keys(run, "Return");                                     // Keep
            Assert.Contains("\"width\":1600,\"height\":900", File.ReadAllText(PrefsPath(run)));

            Keys(run, "W", "W", "W", "LeftArrow", "S", "S", "S", "Return");  // 1280 x 720, Apply
            Thread.Sleep(16500);
            Keys(run, "Return");
            Assert.Contains("\"width\":1600,\"height\":900", File.ReadAllText(PrefsPath(run)));
            run.Send("quit");
            Assert.Equal(0, run.WaitExit(30));
        }
    }

    // The rules under the screens, in-process: what MenuList does with keys the screens' walks do not press together.
    public class FlowRuleTests : IDisposable
    {
        readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public FlowRuleTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cinder-flow-").FullName);
            EnginePlayer.Boot(null, Array.Empty<string>());
            RunPersistence.Load();
        }

        public void Dispose()
        {
            EnginePlayer.Reset();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
        }

        static void Frame(params string[] keys)
        {
            foreach (var k in keys) EnginePlayer.Feed(k);
            EnginePlayer.Step();
        }

        [Fact]
        public void MenuListTakesOneActionAFrameAndActivatesOnlyTheHighlightedEnabledRow()
        {
            int activated = -1;
            var list = new MenuList();
            for (int i = 0; i < 3; i++) { int row = i; list.Add(null, row != 2, () => activated = row); }
            list.Start();
            Frame("S", "Return"); list.Tick();         // movement wins; nothing is activated
            Assert.Equal(1, list.Index);
            Assert.Equal(-1, activated);
            list.Highlight(2);                          // a disabled row cannot take the highlight
            Frame("Return"); list.Tick();
            Assert.Equal(1, activated);

            var none = new MenuList();
            none.Add(null, false, () => activated = 9);
            none.Start();
            Frame("S"); none.Tick();
            none.ActivateCurrent();
            Assert.Equal(-1, none.Index);
            Assert.Equal(1, activated);
        }
    }
}
