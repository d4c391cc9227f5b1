using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder.Flow
{
    /// <summary>
    /// Vertical text-menu keyboard logic shared by the title screen, pause menu
    /// and settings page.
    ///
    /// Call <see cref="Tick"/> every Update; it reads the current keyboard state
    /// once per frame. Mouse Enter may update the highlight directly through
    /// <see cref="Highlight"/>.
    /// </summary>
    public sealed class MenuList
    {
        /// <summary>
        /// One row's display state and action. Row is a struct, so a copy taken from the list does
        /// not write back into it.
        /// </summary>
        public struct Row
        {
            public Text Label;
            public Image Underline;   // null for the settings page
            public bool Enabled;
            public Action Activate;
            public Color EnabledColor;
        }

        readonly List<Row> _rows = new List<Row>(16);
        /// <summary>
        /// -1 means no highlight. Paint and ActivateCurrent treat any index outside the list as no
        /// selection.
        /// </summary>
        int  _index = -1;
        public int Index => _index;

        /// <summary>Fires when the highlight changes, with the new index.</summary>
        public Action<int> OnHighlight;

        // ----- Build ---------------------------------------------------------

        public void Add(Text label, bool enabled, Action activate,
                        Image underline = null, Color? enabledColor = null)
        {
            _rows.Add(new Row
            {
                Label    = label,
                Underline = underline,
                Enabled  = enabled,
                Activate = activate,
                EnabledColor = enabledColor ?? UiKit.BoneDim,
            });
            // Painting on add gives a disabled row its locked colour before any highlight exists.
            Paint(_rows.Count - 1);
        }

        public int Count => _rows.Count;

        /// <summary>Select the requested row if enabled, otherwise the first
        /// enabled row. Selecting is silent; callers play their own SFX.</summary>
        public void Start(int preferred = 0)
        {
            if (preferred >= 0 && preferred < _rows.Count && _rows[preferred].Enabled)
            {
                Highlight(preferred);
                return;
            }
            for (int i = 0; i < _rows.Count; ++i)
                if (_rows[i].Enabled) { Highlight(i); return; }
            // With no enabled rows the highlight clears to -1. OnHighlight fires only if something
            // was highlighted before.
            Highlight(-1);
        }

        public void Highlight(int i)
        {
            // A disabled row cannot take the highlight, so the call is ignored and the old
            // highlight stays. -1 is accepted and clears it.
            if (i >= 0 && i < _rows.Count && !_rows[i].Enabled)
                return;
            int prev = _index;
            _index = i;
            // The previous row is repainted so it loses the bright colour and underline.
            if (prev >= 0 && prev < _rows.Count) Paint(prev);
            if (_index >= 0) Paint(_index);
            if (_index != prev) OnHighlight?.Invoke(_index);
        }

        // ----- Input ---------------------------------------------------------

        /// <summary>Read the keyboard once this frame: W/S (or Up/Down) to move,
        /// Enter/Space/E to activate. Skips disabled rows in the direction of
        /// travel.</summary>
        public void Tick()
        {
            // The else-if chain handles at most one action per frame, and movement wins over
            // activation.
            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S)) Move(+1);
            else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W)) Move(-1);
            else if (Input.GetKeyDown(KeyCode.Return) ||
                     Input.GetKeyDown(KeyCode.KeypadEnter) ||
                     Input.GetKeyDown(KeyCode.Space) ||
                     Input.GetKeyDown(KeyCode.E))
                ActivateCurrent();
        }

        /// <summary>Activate the current row exactly as Enter/Space/E does, for
        /// mouse clicks landing on a row.</summary>
        public void ActivateCurrent()
        {
            if (_index < 0 || _index >= _rows.Count) return;
            Row r = _rows[_index];
            if (r.Enabled) r.Activate?.Invoke();
        }

        void Move(int dir)
        {
            if (_rows.Count == 0) return;
            int guard = _index;
            // The loop takes at most Count steps, so a list with no enabled rows ends instead of
            // spinning.
            for (int i = 0; i < _rows.Count; ++i)
            {
                // Adding Count before the modulo keeps the index non-negative. With 5 rows, moving
                // -1 from 0 gives (0-1+5)%5 = 4, and moving +1 from -1 gives 0.
                guard = (guard + dir + _rows.Count) % _rows.Count;
                if (_rows[guard].Enabled) { Highlight(guard); return; }
            }
            // nothing enabled at all: leave the highlight where it is
        }

        // ----- Paint ---------------------------------------------------------

        void Paint(int i)
        {
            Row r = _rows[i];
            if (r.Label == null) return;
            bool hi = (i == _index);
            // The disabled colour wins over the highlight colour.
            r.Label.color = !r.Enabled ? UiKit.Locked
                          : hi ? UiKit.BoneWhite : r.EnabledColor;
            if (r.Underline != null) r.Underline.enabled = (hi && r.Enabled);
        }
    }
}
