/*
 * Runs the game's screen flow from boot to play. Begin creates a GameFlow object, which either
 * opens the trailer, menu, level select or a level, or skips every screen and builds the world at
 * once. Each screen change closes the open views through CloseScreens and records the new State in
 * the static Current, which other code reads through RunInputBlocked. Starting a level saves
 * progress, shows a loading canvas, builds the world one frame later in a coroutine, and removes
 * the canvas one frame after that. Going back to a screen reloads the active scene, and the static
 * ReloadTarget tells Boot which screen to open.
 */
#nullable disable
using System;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cinder.Flow
{
    public sealed class GameFlow : MonoBehaviour
    {
        public enum State { Boot, Trailer, Menu, LevelSelect, Playing, Paused, Loading }
        public static State Current { get; private set; } = State.Boot;
        public static GameFlow Instance { get; private set; }
        public static bool SkipScreens;
        public static bool ScreensForcedOn;
        /// <summary>
        /// Input is blocked while paused or loading, and also during the single frame in which
        /// TogglePause resumed play. The starting value of -1 matches no frame.
        /// </summary>
        public static bool RunInputBlocked => Current == State.Paused || Current == State.Loading || Time.frameCount == _resumeInputFrame;
        static int _resumeInputFrame = -1;
        /// <summary>
        /// This is static, so it survives the scene reload. Boot reads it once and resets it to
        /// Boot, so a later reload that did not go through ReloadInto takes the trailer-or-menu
        /// path.
        /// </summary>
        public static State ReloadTarget = State.Boot;
        public static Camera BootCamera { get; private set; }
        public double LastWorldBuildSeconds { get; private set; }

        /// <summary>
        /// Each call creates a new GameFlow and points Instance at it. buildWorld is stored before
        /// Boot runs because Boot may bypass the screens and invoke it straight away.
        /// </summary>
        public static void Begin(Action buildWorld)
        {
            var go = new GameObject("GameFlow");
            var g = go.AddComponent<GameFlow>();
            Instance = g;
            g._buildWorld = buildWorld;
            g.Boot();
        }

        void Boot()
        {
            // A bench run (armed, or present in the scene) drives straight through the screens.
            var benchAhead = !ScreensForcedOn &&
                (BenchDriver.BenchActive || FindAnyObjectByType<BenchDriver>() != null);
            if (SkipScreens || Cinder.Demo.DemoLaunch.Active || benchAhead) { Bypass("skip flag / demo / bench"); return; }
            EnsureBootCamera();
            // The target is read and cleared in one step, so it steers only this boot.
            var reload = ReloadTarget; ReloadTarget = State.Boot;
            if (reload == State.LevelSelect) { ShowLevelSelect(); return; }
            if (reload == State.Menu) { ShowMenu(); return; }
            // Reloading into Playing restarts the scenario index stored in the save.
            if (reload == State.Playing) { StartLevel(RunPersistence.Data.scenarioIndex); return; }
            // Players who have not yet seen the intro get the trailer first. OnTrailerDone then
            // moves them on to the menu.
            if (!RunPersistence.Data.introSeen) ShowTrailer(false); else ShowMenu();
        }
        void Bypass(string why)
        {
            // Both Boot and Update can request a bypass, and this flag keeps the world from being
            // built twice.
            if (_bypassed) return;
            _bypassed = true;
            CloseScreens();
            DestroyBootCamera();
            Set(State.Playing);
            UnityEngine.Debug.Log("[Flow] screens bypassed (" + why + ")");
            // Current is already Playing when the world builds.
            _buildWorld?.Invoke();
        }
        void EnsureBootCamera()
        {
            // A camera is created only when none exists, so the screens have something to clear
            // the display to black. With a culling mask of 0 it draws nothing but that colour, and
            // a depth of -100 keeps it under every other camera.
            if (BootCamera != null || Camera.main != null) return;
            var go = new GameObject("FlowBootCamera");
            go.transform.SetParent(transform, false);
            BootCamera = go.AddComponent<Camera>();
            BootCamera.clearFlags = CameraClearFlags.SolidColor;
            BootCamera.backgroundColor = Color.black;
            BootCamera.cullingMask = 0;
            BootCamera.depth = -100f;
            // An AudioListener is added only when the scene has none.
            if (FindAnyObjectByType<AudioListener>() == null) go.AddComponent<AudioListener>();
        }
        void DestroyBootCamera()
        {
            if (BootCamera == null) return;
            // DestroyImmediate removes the camera before the world build that follows in the same
            // frame, rather than at the end of the frame.
            DestroyImmediate(BootCamera.gameObject);
            BootCamera = null;
        }
        static void Set(State next)
        {
            // Setting the state it already holds does nothing and logs nothing.
            if (next == Current) return;
            UnityEngine.Debug.Log($"[Flow] {Current} -> {next}");
            Current = next;
        }

        public void ShowTrailer(bool force, bool startLevelAfterTrailer = false)
        {
            CloseScreens(); _startLevelAfterTrailer = startLevelAfterTrailer; Set(State.Trailer);
            MusicPlayer.Request("intro"); _trailer = TrailerView.Show(this, force);
        }
        public void OnTrailerDone()
        {
            if (Current != State.Trailer) return;           // skip and natural end both land here, once
            // The flag is read and cleared before the screens change, so a later trailer does not
            // inherit it.
            bool startLevel = _startLevelAfterTrailer;
            _startLevelAfterTrailer = false;
            CloseScreens();
            if (startLevel) StartLevel(0);
            else ShowMenu();
        }

        bool _bypassed, _startLevelAfterTrailer, _levelStarted;
        public void ShowMenu()
        {
            CloseScreens(); Set(State.Menu);
            MusicPlayer.Request("menu");
            _menu = MainMenuView.Show(this);
        }
        public void ShowLevelSelect()
        {
            CloseScreens(); Set(State.LevelSelect);
            MusicPlayer.Request("menu");
            _levelSelect = LevelSelectView.Show(this);
        }
        public void StartLevel(int scenarioIndex) => StartLevel(scenarioIndex, false);
        public void StartLevel(int scenarioIndex, bool deliberateReplay)
        {
            // StartLevel takes effect at most once per GameFlow object; any later call returns at
            // once.
            if (_levelStarted) return;
            _levelStarted = true;
            WyrmController.Autopilot = false;

            var data = RunPersistence.Data;
            // This runs before scenarioIndex is overwritten and before Save, so the cleared sites
            // are written to disk along with the new index.
            PrepareResourceReplay(data, scenarioIndex, deliberateReplay);
            if (deliberateReplay) RunPersistence.ClearCheckpoint();
            data.scenarioIndex = scenarioIndex; RunPersistence.MarkScenarioReached(scenarioIndex); RunPersistence.Save();
            UnityEngine.Debug.Log($"[Flow] start level scenarioIndex={scenarioIndex}");
            CloseScreens(); Set(State.Loading);

            var canvas = UiKit.CreateCanvas(transform, "LoadingCanvas", UiKit.FlowSortingOrder);
            _loadingScreen = canvas.gameObject;
            UiKit.FullscreenImage(canvas.transform, "Background", UiKit.Backdrop);
            UiKit.Place(UiKit.Label(canvas.transform, "Loading", "ENTERING THE BASIN…", 32, TextAnchor.MiddleCenter, UiKit.BoneWhite).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1000, 80));

            // The world builds on the next frame, so the loading screen shows first.
            StartCoroutine(BuildSelectedLevel());
        }

        /// Deliberate replay of a scenario already passed clears that scenario's resource or nest state.
        public static void PrepareResourceReplay(RunPersistence.SaveData data, int scenarioIndex, bool deliberateReplay)
        {
            // For example, replaying scenario 1 with highestScenarioReached at 2 clears
            // resourceSites. At 1 nothing is cleared. A null list is simply skipped.
            if (deliberateReplay && scenarioIndex == 1 && data.highestScenarioReached > 1) data.resourceSites?.Clear();
            if (deliberateReplay && scenarioIndex == 3 && data.highestScenarioReached > 3)
            {
                data.nestSites?.Clear(); data.nestDiscovered = false;
                data.nestSurveyArrived = data.nestSurveyStruck = data.nestSurveyBeneath = data.nestSurveyExposed = false;
                data.nestSurveyStakes = 0;
            }
        }

        IEnumerator BuildSelectedLevel()
        {
            yield return null;                       // let the loading screen land first
            // The timing covers stopping the music, removing the boot camera and building the
            // world.
            var sw = Stopwatch.StartNew();
            MusicPlayer.Stop();
            DestroyBootCamera();                     // the world builds its own camera
            Exception error = null;
            // A failed build is caught and logged so the coroutine can still put the error screen
            // up.
            try { _buildWorld?.Invoke(); }
            catch (Exception e) { error = e; UnityEngine.Debug.LogException(e); }
            sw.Stop();
            if (error != null)
            {
                // On failure the state stays Loading, so RunInputBlocked remains true and Esc does
                // nothing. The added button is the only way out, through a reload into the menu.
                _loadingScreen.GetComponentInChildren<Text>().text = "THE BASIN COULD NOT BE LOADED";
                UiKit.Place((RectTransform)UiKit.TextButton(_loadingScreen.transform, "Back", "Return to menu", 26,
                    () => ReloadInto(State.Menu), null, out _).transform, new Vector2(0.5f, 0.4f), Vector2.zero, new Vector2(500, 60));
                yield break;
            }
            // This is recorded only when the build succeeds.
            LastWorldBuildSeconds = sw.Elapsed.TotalSeconds;
            UnityEngine.Debug.Log($"[Flow] world build completed in {sw.Elapsed.TotalSeconds:F3}s");
            yield return null;                       // the world's own camera now renders the finished frame
            if (_loadingScreen != null)
            {
                // Destroy takes effect only at the end of the frame, so the screen is hidden first
                // to keep it from showing in this frame.
                _loadingScreen.SetActive(false);
                Destroy(_loadingScreen);
            }
            Set(State.Playing);
        }

        GameObject _loadingScreen;

        public void TogglePause()
        {
            // Outside Playing and Paused this does nothing.
            if (Current == State.Playing) { Set(State.Paused); _pause = PauseMenuView.Show(this); }
            else if (Current == State.Paused)
            {
                // The resume click must not also reach the unpaused world this frame.
                _resumeInputFrame = Time.frameCount;
                if (_pause != null) { _pause.Close(); _pause = null; }
                Set(State.Playing);
            }
        }

        PauseMenuView _pause;

        // Reloading the scene keeps statics; ReloadTarget tells Boot which screen to open.
        public void ReloadInto(State target)
        {
            // The save is flushed while Current is still Playing or Paused, because
            // FlushActiveRunSave only writes in those states.
            FlushActiveRunSave();
            ReloadTarget = target;
            // Time scale and audio pause are reset so the reloaded scene starts with normal time
            // and sound.
            Time.timeScale = 1f; AudioListener.pause = false;
            MusicPlayer.Stop();
            var game = FindAnyObjectByType<CinderGame>();
            if (game != null) Destroy(game.gameObject);   // else an old world keeps playing under the menu
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }

        internal static void FlushActiveRunSave()
        {
            // The save is written only during a run, and only when a save file already exists on
            // disk.
            if (Current != State.Playing && Current != State.Paused) return;
            if (RunPersistence.HasSaveOnDisk) RunPersistence.Save();
        }

        public static void QuitGame() { FlushActiveRunSave(); Application.Quit(); }

        /// <summary>
        /// Each open view is closed and its field cleared. Calling this when nothing is open has no
        /// effect.
        /// </summary>
        void CloseScreens()
        {
            if (_trailer != null) { _trailer.Close(); _trailer = null; }
            if (_menu != null) { _menu.Close(); _menu = null; }
            if (_levelSelect != null) { _levelSelect.Close(); _levelSelect = null; }
            if (_pause != null) { _pause.Close(); _pause = null; }
        }

        TrailerView _trailer;
        MainMenuView _menu;
        LevelSelectView _levelSelect;
        Action _buildWorld;

        void Update()
        {
            // A bench armed after boot bypasses the screens, unless play has already begun.
            if (!_bypassed && !ScreensForcedOn && Current != State.Playing && Current != State.Paused && Current != State.Loading)
            {
                if (BenchDriver.BenchActive || SkipScreens) { Bypass("bench armed after boot"); return; }
            }
            // Esc goes back one level.
            if (SettingsView.InputBlocked || !Input.GetKeyDown(KeyCode.Escape)) return;
            // Esc does nothing in Boot, Trailer, Menu and Loading. From LevelSelect it goes back
            // to the menu, and in Playing or Paused it toggles the pause.
            switch (Current)
            {
                case State.LevelSelect: ShowMenu(); break;
                case State.Playing:
                case State.Paused: TogglePause(); break;
            }
        }
    }
}
