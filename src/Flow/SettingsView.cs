/*
 * Runs a modal settings page with at most one live instance, held in a static field that also lets
 * other menus block their own input. A MenuList holds seven rows; Enter or Right steps the
 * highlighted setting forward and Left steps it back. Volume, mute and graphics go straight to
 * GamePreferences. Resolution and display mode are staged until Apply and then stay pending for
 * fifteen seconds: Keep saves them, and Back, the timeout or destruction reverts them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Cinder.Flow
{
    public sealed class SettingsView : MonoBehaviour
    {
        static SettingsView _active;
        static int _closedFrame = -1;
        Action _onClose;
        readonly MenuList _list = new MenuList();
        readonly List<Vector2Int> _sizes = new List<Vector2Int>();
        readonly List<Text> _labels = new List<Text>();
        Text _notice;
        int _sizeIndex;
        int _oldWidth;
        int _oldHeight;
        bool _fullscreen;
        bool _oldFullscreen;
        bool _pending;
        bool _quitting;
        float _deadline;
        int _openedFrame;

        public static bool InputBlocked =>
            _active != null ||
            // Closing happens during a key or mouse event; the menu underneath
            // must not receive that same event in the same frame.
            _closedFrame == Time.frameCount;

        public static void Show(Transform parent, Action onClose)
        {
            // A second Show while one is open is ignored, and its onClose never runs.
            if (_active != null) return;
            var go = new GameObject("SettingsView");
            go.transform.SetParent(parent, false);
            _active = go.AddComponent<SettingsView>();
            _active._onClose = onClose;
            _active._openedFrame = Time.frameCount;
            _active.Build();
        }

        void Build()
        {
            var canvas = UiKit.CreateCanvas(transform, "SettingsCanvas", 4600);
            var root = canvas.transform;
            UiKit.FullscreenImage(root, "Shade", new Color(0.045f, 0.04f, 0.035f, 0.94f));
            var title = UiKit.Label(root, "Title", "SETTINGS", 54,
                TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(title.rectTransform, new Vector2(0.5f, 0.83f), Vector2.zero, new Vector2(1000f, 80f));

            Resolution monitor = Screen.currentResolution;
            int monitorWidth = Mathf.Max(monitor.width, Screen.width);
            int monitorHeight = Mathf.Max(monitor.height, Screen.height);
            foreach (Resolution r in Screen.resolutions) AddSize(r.width, r.height);
            int[] heights = { 720, 900, 1080, 1440, 1800 };
            foreach (int h in heights)
            {
                // Adds common heights at the monitor's aspect ratio. For a 2560 × 1440 monitor,
                // 720 gives 1280 × 720, 1080 gives 1920 × 1080, and 1800 is dropped as too tall.
                int w = Mathf.RoundToInt(h * (float)monitorWidth / Mathf.Max(1, monitorHeight));
                if (w <= monitorWidth && h <= monitorHeight) AddSize(w, h);
            }
            // Keep this run's size available even if Unity reports an odd platform list.
            AddSize(Screen.width, Screen.height);
            // AddSize drops anything under 640 × 480, so the list can still be empty for a tiny
            // window; this fallback keeps _sizes[_sizeIndex] valid.
            if (_sizes.Count == 0) AddSize(1280, 720);
            _sizes.Sort((a, b) => (a.x * a.y).CompareTo(b.x * b.y));
            // Sizes are sorted by pixel area, smallest first. If the current size was filtered
            // out, IndexOf returns -1 and the selection falls back to the smallest.
            _sizeIndex = Mathf.Max(0, _sizes.IndexOf(new Vector2Int(Screen.width, Screen.height)));
            _fullscreen = Screen.fullScreen;

            // Row order matters: each row's position is both its label index and the MenuList
            // index that Change switches on. Enter on these five rows calls Change(1), and Refresh
            // fills their text.
            AddRow(root, () => Change(1), "");
            AddRow(root, () => Change(1), "");
            AddRow(root, () => Change(1), "");
            AddRow(root, () => Change(1), "");
            AddRow(root, () => Change(1), "");
            AddRow(root, ApplyOrKeep, "Apply display");
            AddRow(root, Back, "Back");

            foreach (int direction in new[] { -1, 1 })
            {
                int step = direction;
                // The − and + buttons flank the volume row and highlight row 0 first, so Change
                // acts on volume whatever row was selected.
                var button = UiKit.TextButton(root, "Volume" + direction, direction < 0 ? "−" : "+", 34,
                    () => { _list.Highlight(0); Change(step); }, () => _list.Highlight(0), out _);
                UiKit.Place(button.transform as RectTransform,
                    new Vector2(0.5f, 0.69f), new Vector2(direction * 580f, 0f), new Vector2(70f, 54f));
            }
            _notice = UiKit.Label(root, "Notice", "", 23,
                TextAnchor.MiddleCenter, UiKit.BoneWhite);
            UiKit.Place(_notice.rectTransform, new Vector2(0.5f, 0.18f), Vector2.zero, new Vector2(1400f, 75f));
            var hint = UiKit.Label(root, "Hint",
                "↑↓ select    ←→ adjust    Enter / click confirm    Esc back",
                22, TextAnchor.MiddleCenter, UiKit.BoneDim);
            UiKit.Place(hint.rectTransform, new Vector2(0.5f, 0.08f), Vector2.zero, new Vector2(1500f, 45f));

            _list.Start();
            Refresh();
        }

        void AddSize(int width, int height)
        {
            Vector2Int s = new Vector2Int(width, height);
            if (width >= 640 && height >= 480 && !_sizes.Contains(s)) _sizes.Add(s);
        }

        void AddRow(Transform root, Action action, string text)
        {
            int index = _labels.Count;
            var entry = UiKit.TextButton(root, "Setting" + index, text, 30,
                () => { _list.Highlight(index); _list.ActivateCurrent(); },
                () => _list.Highlight(index), out var label);
            UiKit.Place(entry.transform as RectTransform, new Vector2(0.5f, 0.69f),
                new Vector2(0f, -index * 65f), new Vector2(1050f, 54f));
            _labels.Add(label);
            _list.Add(label, true, action);
        }

        void Change(int direction)
        {
            int index = _list.Index;
            if (index == 0) GamePreferences.SetAudio(
                GamePreferences.Volume + direction * 0.1f, GamePreferences.Muted);
            if (index == 1) GamePreferences.SetAudio(GamePreferences.Volume, !GamePreferences.Muted);
            // Resolution wraps both ways: index 0 stepping -1 over five sizes gives (0 - 1 + 5) %
            // 5 = 4. Resolution and display mode are frozen while a change is pending. Mute and
            // graphics toggle whatever the direction, and rows 5 and 6 ignore Change.
            if (!_pending && index == 2) _sizeIndex = (_sizeIndex + direction + _sizes.Count) % _sizes.Count;
            if (!_pending && index == 3) _fullscreen = !_fullscreen;
            if (index == 4) GamePreferences.SetGraphics(!GamePreferences.BalancedGraphics);
            Refresh();
        }

        void Refresh()
        {
            _labels[0].text = $"‹   Master volume: {Mathf.RoundToInt(GamePreferences.Volume * 100f)}%   ›";
            _labels[1].text = "Mute: " + (GamePreferences.Muted ? "On" : "Off");
            Vector2Int size = _sizes[_sizeIndex];
            _labels[2].text = $"‹   Resolution: {size.x} × {size.y}   ›";
            _labels[3].text = "Display: " + (_fullscreen ? "Fullscreen" : "Windowed");
            _labels[4].text = "Graphics: " + (GamePreferences.BalancedGraphics
                ? (Application.platform == RuntimePlatform.OSXPlayer ? "Balanced (30 FPS)" : "Balanced")
                : "High");
            _labels[5].text = _pending ? "Keep display settings" : "Apply display";
            _labels[6].text = _pending ? "Revert display" : "Back";
            // The notice is skipped while pending because Update writes the countdown into it each
            // frame.
            if (!_pending)
                _notice.text = Application.isEditor
                    ? "Display changes apply in the standalone game."
                    : "Lower resolution can improve performance. Audio settings save automatically.";
        }

        void ApplyOrKeep()
        {
            if (_pending)
            {
                // With the deadline 15 seconds out, Keep is ignored for the first half second
                // after applying, so a quick second press does not confirm. It saves what Screen
                // reports now, not the requested size.
                if (Time.realtimeSinceStartup < _deadline - 14.5f) return;
                GamePreferences.SaveDisplay(Screen.width, Screen.height, Screen.fullScreen);
                _pending = false;
                Refresh();
                return;
            }
            if (Application.isEditor) return;
            // The old size and mode are captured before SetDisplay so Revert can restore them. The
            // deadline uses real time, so it keeps counting under the pause menu's zero time
            // scale.
            _oldWidth = Screen.width;
            _oldHeight = Screen.height;
            _oldFullscreen = Screen.fullScreen;
            Vector2Int size = _sizes[_sizeIndex];
            GamePreferences.SetDisplay(size.x, size.y, _fullscreen);
            _pending = true;
            _deadline = Time.realtimeSinceStartup + 15f;
            Refresh();
        }

        void Revert()
        {
            if (!_pending) return;
            GamePreferences.SetDisplay(_oldWidth, _oldHeight, _oldFullscreen);
            _pending = false;
            // Reselects the old size, or the smallest if the old one is not in the list.
            _sizeIndex = Mathf.Max(0, _sizes.IndexOf(new Vector2Int(_oldWidth, _oldHeight)));
            _fullscreen = _oldFullscreen;
            Refresh();
        }

        void Back()
        {
            // While a change is pending, Back and Esc revert and keep the page open; a second
            // press then closes it.
            if (_pending) { Revert(); return; }
            gameObject.SetActive(false);
            _active = null;
            _closedFrame = Time.frameCount;
            _onClose?.Invoke();
            // The callback is cleared after the call so OnDestroy does not invoke it again.
            _onClose = null;
            Destroy(gameObject);
        }

        void Update()
        {
            // Ignore the press that opened this view this same frame.
            if (Time.frameCount == _openedFrame) return;
            if (_pending)
            {
                float remaining = _deadline - Time.realtimeSinceStartup;
                // After a timeout revert, the key checks below still run this frame. The ceiling
                // shows 14.2 seconds left as 15.
                if (remaining <= 0f) Revert();
                else _notice.text = $"Keep this display? Reverting in {Mathf.CeilToInt(remaining)} seconds.";
            }
            if (Input.GetKeyDown(KeyCode.Escape)) { Back(); return; }
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { Change(-1); return; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { Change(1); return; }
            _list.Tick();
        }

        void OnApplicationQuit() => _quitting = true;

        void OnDestroy()
        {
            // Do not restore the old resolution while the application is quitting.
            if (!_quitting) Revert();
            // Only the active instance clears the static field, which covers destruction through
            // the parent without Back, such as the pause view going away.
            if (_active == this)
            {
                _active = null;
                _closedFrame = Time.frameCount;
            }
            _onClose?.Invoke();
            _onClose = null;
        }
    }
}
