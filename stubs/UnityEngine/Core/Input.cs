// A stand-in for the Unity engine: Input, the keyboard stand-in. Standard input is read one line at a time on a
// background thread; at the start of each frame the lines that came in apply: a KeyCode name taps that key (GetKeyDown
// this frame, GetKey until the next frame), `hold K` / `release K` keep it down / let it go, `quit` ends the player.
// There is no mouse: Mouse0..Mouse6 can be typed like keys, and `click <label>` is the pointer's left click on the
// active button whose text reads the label.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109,
        N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        Delete = 127,
        Keypad0 = 256, Keypad1 = 257, Keypad2 = 258, Keypad3 = 259, Keypad4 = 260, Keypad5 = 261, Keypad6 = 262, Keypad7 = 263,
        Keypad8 = 264, Keypad9 = 265, KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F1 = 282, F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287, F7 = 288, F8 = 289, F9 = 290, F10 = 291, F11 = 292, F12 = 293,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325, Mouse3 = 326, Mouse4 = 327, Mouse5 = 328, Mouse6 = 329,
    }

    public static class Input
    {
        static readonly ConcurrentQueue<string> s_Lines = new ConcurrentQueue<string>();
        static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>(), s_Taps = new HashSet<KeyCode>();
        static HashSet<KeyCode> s_Pressed = new HashSet<KeyCode>(), s_Prev = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        static Thread s_Reader;

        internal static void StartReadingStdin()
        {
            if (s_Reader != null) return;
            s_Reader = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null) s_Lines.Enqueue(line);
                }
                catch (Exception) { }
                // End of input does not end the player: a batch run has no standard input at all.
            }) { IsBackground = true, Name = "stdin keyboard" };
            s_Reader.Start();
        }

        internal static void Enqueue(string line) => s_Lines.Enqueue(line);

        internal static void Reset()
        {
            s_Lines.Clear(); s_Held.Clear(); s_Taps.Clear(); s_Pressed.Clear(); s_Prev.Clear(); s_Down.Clear();
        }

        internal static void NewFrame()
        {
            (s_Prev, s_Pressed) = (s_Pressed, s_Prev);
            s_Pressed.Clear(); s_Taps.Clear(); s_Down.Clear();
            while (s_Lines.TryDequeue(out var raw))
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 1 && parts[0].Equals("quit", StringComparison.OrdinalIgnoreCase)) { Application.Quit(0); continue; }
                if (parts.Length == 2 && (parts[0] == "hold" || parts[0] == "release") && Parse(parts[1], out var hk))
                {
                    if (parts[0] == "hold") s_Held.Add(hk); else s_Held.Remove(hk);
                    continue;
                }
                if (parts.Length == 1 && Parse(parts[0], out var key)) { s_Taps.Add(key); continue; }
                if (parts.Length > 1 && parts[0] == "click") { EventSystems.EventSystem.Click(line.Substring(5).Trim()); continue; }
                Debug.LogWarning("Input: not a key: " + line);
            }
            s_Pressed.UnionWith(s_Held);
            s_Pressed.UnionWith(s_Taps);
            s_Down.UnionWith(s_Taps);
            foreach (var k in s_Pressed) if (!s_Prev.Contains(k)) s_Down.Add(k);
        }

        static bool Parse(string name, out KeyCode key)
            => Enum.TryParse(name, true, out key) && !int.TryParse(name, out _) && key != KeyCode.None;

        public static bool GetKey(KeyCode key) => s_Pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_Down.Contains(key);
        public static bool anyKeyDown => s_Down.Count > 0;
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }
}
