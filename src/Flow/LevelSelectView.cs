using System;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder.Flow
{
    /// <summary>
    /// The level ladder: one button per row ("Level"+row). Rows whose scenario has been reached
    /// start it at once; locked rows do nothing. Back (or Esc, in GameFlow) returns to the menu.
    /// </summary>
    public sealed class LevelSelectView : MonoBehaviour
    {
        const int TitleSize = 56;
        const int RowSize = 28;
        const float RowSpacing = 50f;

        GameFlow _flow;
        Canvas _canvas;
        readonly MenuList _list = new MenuList();
        Text _story;
        bool _closed;
        int _openedFrame;

        public static LevelSelectView Show(GameFlow flow)
        {
            var go = new GameObject("LevelSelectView");
            go.transform.SetParent(flow.transform, false);
            var view = go.AddComponent<LevelSelectView>();
            view._flow = flow;
            // The Enter that opened this view from the menu must not also start a level.
            view._openedFrame = Time.frameCount;
            view.Build();
            return view;
        }

        void Build()
        {
            _canvas = UiKit.CreateCanvas(transform, "LevelSelectCanvas", UiKit.FlowSortingOrder);
            var root = _canvas.transform;
            UiKit.FullscreenImage(root, "Backdrop", UiKit.Backdrop);
            var title = UiKit.Label(root, "Title", "LEVEL SELECT", TitleSize, TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(title.rectTransform, new Vector2(0.5f, 0.9f), Vector2.zero, new Vector2(1000f, 80f));
            _story = UiKit.Label(root, "LevelStory", "", 22, TextAnchor.MiddleCenter, UiKit.BoneDim);
            UiKit.Place(_story.rectTransform, new Vector2(0.5f, 0.1f), Vector2.zero, new Vector2(1400f, 70f));

            for (int row = 0; row < LevelLadder.Entries.Length; row++)
            {
                int scenario = LevelLadder.Entries[row].Scenario;
                bool open = LevelLadder.Unlocked(row);
                string text = LevelLadder.Entries[row].Title + (open ? "" : "   (locked)");
                // Choosing a level here is a deliberate replay: a level already passed starts fresh.
                AddRow(row, "Level" + row, text, open, () => _flow.StartLevel(scenario, true));
            }
            AddRow(LevelLadder.Entries.Length, "Back", "Back", true, () => _flow.ShowMenu());
            _list.OnHighlight = ShowStory;
            // The highlight starts on the furthest level reached.
            _list.Start(Mathf.Max(0, LevelLadder.RowForScenario(RunPersistence.Data.highestScenarioReached)));
        }

        void AddRow(int index, string name, string text, bool open, Action activate)
        {
            int captured = index;
            var button = UiKit.TextButton(_canvas.transform, name, text, RowSize, () =>
                {
                    // A locked row cannot take the highlight, and the old highlight must not be
                    // activated in its place.
                    if (!open) return;
                    _list.Highlight(captured);
                    _list.ActivateCurrent();
                }, () => _list.Highlight(captured), out var label);
            UiKit.Place(button.transform as RectTransform, new Vector2(0.5f, 0.8f),
                new Vector2(0f, -index * RowSpacing), new Vector2(900f, 44f));
            _list.Add(label, open, activate);
        }

        void ShowStory(int row)
        {
            _story.text = row >= 0 && row < LevelLadder.Entries.Length ? LevelLadder.Entries[row].Fantasy : "";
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
            // Deactivated at once: a view reopened in the same frame must be the only one found.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }
}
