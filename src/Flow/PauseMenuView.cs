/*
 * Builds a pause overlay under the game flow object: building it stops scaled time and pauses the
 * audio listener, and Close or destruction restores both. One MenuList drives keyboard and mouse,
 * its rows calling back into GameFlow or opening the settings page. While the settings page is
 * open, this view hides its canvas and reads no keys until the settings close callback fires.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Cinder.Flow
{
    /// <summary>
    /// Pause overlay: freezes time and audio, shows the level context and the
    /// current objective, and offers resume, settings, level select and quit.
    /// </summary>
    public sealed class PauseMenuView : MonoBehaviour
    {
        const int TitleSize = 64;
        const int ButtonSize = 32;
        const float ButtonSpacing = 58f;
        const float OverlayAlpha = 0.72f;

        GameFlow _flow;
        Canvas _canvas;
        readonly MenuList _list = new MenuList();
        bool _closed;

        public static PauseMenuView Show(GameFlow flow)
        {
            var go = new GameObject("PauseMenuView");
            go.transform.SetParent(flow.transform, false);
            var view = go.AddComponent<PauseMenuView>();
            view._flow = flow;
            view.Build();
            return view;
        }

        void Build()
        {
            // Update still runs at zero time scale, so the menu stays usable. MusicPlayer's
            // sources ignore the listener pause and fade on unscaled time, so menu music keeps
            // playing.
            Time.timeScale = 0f;
            AudioListener.pause = true;

            // PauseSortingOrder (4500) sits below the settings canvas at 4600.
            _canvas = UiKit.CreateCanvas(transform, "PauseCanvas", UiKit.PauseSortingOrder);
            var root = _canvas.transform;
            UiKit.FullscreenImage(root, "Overlay", new Color(0f, 0f, 0f, OverlayAlpha));

            var title = UiKit.Label(root, "Title", "PAUSED", TitleSize,
                TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(title.rectTransform, new Vector2(0.5f, 0.66f), Vector2.zero, new Vector2(800f, 90f));

            // The title and story appear only when the saved scenario index maps to a ladder row;
            // a negative row skips both.
            int row = LevelLadder.RowForScenario(RunPersistence.Data.scenarioIndex);
            if (row >= 0)
            {
                var entry = LevelLadder.Entries[row];
                var context = UiKit.Label(root, "LevelContext", entry.Title, 28,
                    TextAnchor.MiddleCenter, UiKit.BoneWhite);
                UiKit.Place(context.rectTransform, new Vector2(0.5f, 0.86f), Vector2.zero, new Vector2(1400f, 42f));
                var story = UiKit.Label(root, "LevelStory", entry.Fantasy, 22,
                    TextAnchor.MiddleCenter, UiKit.BoneDim);
                UiKit.Place(story.rectTransform, new Vector2(0.5f, 0.77f), Vector2.zero, new Vector2(1400f, 70f));
            }
            string progress = TeachingChecklist.CurrentGoalText;
            // Scenario 1 puts two fixed steps before the checklist goal. A roster-clear scenario
            // then replaces the whole text, so it wins when both apply. Otherwise a null goal
            // becomes an empty label.
            if (ScenarioDirector.Active.Index == 1)
            {
                progress = "1. Reach the far basin   2. Gather and return crystal, felt and water\n" + progress;
            }
            if (ScenarioDirector.Active.VictoryOnRosterClear)
            {
                progress = $"Clear the basin — {ScenarioDirector.PreyRemaining} targets remain";
            }
            var objective = UiKit.Label(root, "CurrentObjective", progress ?? "", 22,
                TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(objective.rectTransform, new Vector2(0.5f, 0.12f), Vector2.zero, new Vector2(1500f, 70f));

            AddRow(0, "Resume", () => _flow.TogglePause());
            AddRow(1, "Settings", OpenSettings);
            AddRow(2, "Level Select", () => _flow.ReloadInto(GameFlow.State.LevelSelect));
            AddRow(3, "Quit to Menu", () => _flow.ReloadInto(GameFlow.State.Menu));
            AddRow(4, "Quit Game", GameFlow.QuitGame);
            _list.Start();
        }

        void AddRow(int index, string text, Action activate)
        {
            int captured = index;
            // A click highlights this row and then activates it through the list, the same path as
            // Enter; hovering only highlights. The row index is also the MenuList index.
            var entry = UiKit.TextButton(_canvas.transform, "Row" + index,
                text, ButtonSize, () =>
                {
                    _list.Highlight(captured);
                    _list.ActivateCurrent();
                }, () => _list.Highlight(captured), out var label);
            UiKit.Place(entry.transform as RectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, -index * ButtonSpacing), new Vector2(420f, 50f));

            // This is a 180 by 2 strip pinned 2 units below the row's bottom centre. It starts
            // hidden, and MenuList shows it only on the highlighted row.
            var underline = UiKit.FullscreenImage(entry.transform, "Underline", UiKit.Ember);
            RectTransform ur = underline.transform as RectTransform;
            ur.anchorMin = new Vector2(0.5f, 0f);
            ur.anchorMax = new Vector2(0.5f, 0f);
            ur.pivot = new Vector2(0.5f, 0f);
            ur.anchoredPosition = new Vector2(0f, -2f);
            ur.sizeDelta = new Vector2(180f, 2f);
            underline.enabled = false;

            _list.Add(label, true, activate, underline);
        }

        void Update()
        {
            // No keys are read while settings is open or on the frame it closed, so the press that
            // closed it does not also act here.
            if (SettingsView.InputBlocked) return;
            _list.Tick();
        }

        void OpenSettings()
        {
            _canvas.enabled = false;
            // The close callback checks for null because this view may already be destroyed when
            // the settings page closes.
            SettingsView.Show(transform, () =>
            {
                if (_canvas != null) _canvas.enabled = true;
            });
        }

        public void Close()
        {
            // The flag makes repeat calls do nothing and tells OnDestroy the restore is done.
            // Deactivating first stops Update now, since Destroy takes effect later.
            if (_closed) return;
            _closed = true;
            gameObject.SetActive(false);
            Time.timeScale = 1f;
            AudioListener.pause = false;
            Destroy(gameObject);
        }

        void OnDestroy()
        {
            // Quit-to-menu reloads the scene while paused; normal destruction never
            // finds the game frozen unless the close path itself is broken, in which
            // case restoring time here prevents a stuck menu.
            if (!_closed)
            {
                Time.timeScale = 1f;
                AudioListener.pause = false;
            }
        }
    }
}
