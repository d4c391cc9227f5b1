using System;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder.Flow
{
    /// <summary>
    /// Title screen: continue the saved run, start a new one, pick a level, settings, quit.
    /// Keyboard through MenuList, mouse through the row buttons. It leaves time and audio alone.
    /// </summary>
    public sealed class MainMenuView : MonoBehaviour
    {
        const int TitleSize = 96;
        const int ButtonSize = 34;
        const float ButtonSpacing = 60f;

        GameFlow _flow;
        Canvas _canvas;
        readonly MenuList _list = new MenuList();
        Text _newRunLabel;
        int _newRunRow = -1;
        bool _confirmNewRun;
        bool _closed;
        int _openedFrame;

        public static MainMenuView Show(GameFlow flow)
        {
            var go = new GameObject("MainMenuView");
            go.transform.SetParent(flow.transform, false);
            var view = go.AddComponent<MainMenuView>();
            view._flow = flow;
            // The key that opened the menu (Esc from level select) is not handled here again.
            view._openedFrame = Time.frameCount;
            view.Build();
            return view;
        }

        void Build()
        {
            _canvas = UiKit.CreateCanvas(transform, "MainMenuCanvas", UiKit.FlowSortingOrder);
            var root = _canvas.transform;
            UiKit.FullscreenImage(root, "Backdrop", UiKit.Backdrop);
            var title = UiKit.Label(root, "Title", "CINDER", TitleSize, TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(title.rectTransform, new Vector2(0.5f, 0.74f), Vector2.zero, new Vector2(1000f, 130f));
            var tagline = UiKit.Label(root, "Tagline", "A wyrm beneath the ash", 26, TextAnchor.MiddleCenter, UiKit.BoneDim);
            UiKit.Place(tagline.rectTransform, new Vector2(0.5f, 0.655f), Vector2.zero, new Vector2(1000f, 40f));

            // Continue comes first and only when a run is on disk; it resumes the saved scenario
            // as it stands, without a deliberate replay.
            int index = 0;
            if (RunPersistence.HasSaveOnDisk)
            {
                int row = LevelLadder.RowForScenario(RunPersistence.Data.scenarioIndex);
                AddRow(index++, row >= 0 ? "Continue — " + LevelLadder.Entries[row].Title : "Continue",
                    () => _flow.StartLevel(RunPersistence.Data.scenarioIndex));
            }
            _newRunRow = index;
            _newRunLabel = AddRow(index++, "New Run", NewRun);
            AddRow(index++, "Level Select", () => _flow.ShowLevelSelect());
            AddRow(index++, "Settings", OpenSettings);
            AddRow(index, "Quit", GameFlow.QuitGame);
            // Moving away from New Run drops a pending confirmation.
            _list.OnHighlight = i => { if (i != _newRunRow) SetConfirm(false); };
            _list.Start();

            var hint = UiKit.Label(root, "Hint", "W/S select    Enter confirm", 22, TextAnchor.MiddleCenter, UiKit.BoneDim);
            UiKit.Place(hint.rectTransform, new Vector2(0.5f, 0.08f), Vector2.zero, new Vector2(1200f, 40f));
        }

        Text AddRow(int index, string text, Action activate)
        {
            int captured = index;
            var entry = UiKit.TextButton(_canvas.transform, "Row" + index, text, ButtonSize, () =>
                {
                    // Highlight first, then activate, so mouse and keyboard take the same path.
                    _list.Highlight(captured);
                    _list.ActivateCurrent();
                }, () => _list.Highlight(captured), out var label);
            UiKit.Place(entry.transform as RectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, -index * ButtonSpacing), new Vector2(640f, 52f));

            var underline = UiKit.FullscreenImage(entry.transform, "Underline", UiKit.Ember);
            RectTransform ur = underline.transform as RectTransform;
            ur.anchorMin = new Vector2(0.5f, 0f);
            ur.anchorMax = new Vector2(0.5f, 0f);
            ur.pivot = new Vector2(0.5f, 0f);
            ur.anchoredPosition = new Vector2(0f, -2f);
            ur.sizeDelta = new Vector2(180f, 2f);
            underline.enabled = false;

            _list.Add(label, true, activate, underline);
            return label;
        }

        void NewRun()
        {
            // A saved run is erased only on a second press, so one stray Enter cannot lose it.
            if (RunPersistence.HasSaveOnDisk && !_confirmNewRun) { SetConfirm(true); return; }
            RunPersistence.Wipe();
            _flow.ShowTrailer(force: true, startLevelAfterTrailer: true);
        }

        void SetConfirm(bool on)
        {
            _confirmNewRun = on;
            if (_newRunLabel != null) _newRunLabel.text = on ? "Erase the saved run? Press again" : "New Run";
        }

        void OpenSettings()
        {
            // Hidden while settings is open; the null check covers a menu closed meanwhile.
            _canvas.enabled = false;
            SettingsView.Show(transform, () =>
            {
                if (_canvas != null) _canvas.enabled = true;
            });
        }

        void Update()
        {
            if (Time.frameCount == _openedFrame || SettingsView.InputBlocked) return;
            _list.Tick();
        }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            // Deactivated at once so a menu shown in the same frame is the only one found.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }
}
