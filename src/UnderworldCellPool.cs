/*
 * Keeps a fixed set of slots tiled around the camera's XZ grid cell and reports each move through
 * the place callback as a slot index and a cell. The first call, or one with rebuild set, places
 * every slot at center plus its offset; after that, only a change of cell causes work.
 */
using UnityEngine;

namespace Cinder
{
    internal sealed class UnderworldCellPool
    {
        private readonly Vector2Int[] _offsets;
        private readonly Vector2Int[] _cells;
        private readonly float _size;
        private readonly System.Action<int, Vector2Int> _place;
        private Vector2Int _center;
        private bool _initialized;

        public UnderworldCellPool(Vector2Int[] offsets, float size, System.Action<int, Vector2Int> place)
        {
            _offsets = offsets; _cells = new Vector2Int[offsets.Length]; _size = size; _place = place;
        }

        public void Update(Vector3 camera, bool rebuild = false)
        {
            // Flooring rather than truncating keeps negative positions right: with size 10, x =
            // -0.5 gives cell -1, not 0.
            var center = new Vector2Int(Mathf.FloorToInt(camera.x / _size), Mathf.FloorToInt(camera.z / _size));
            if (_initialized && center == _center && !rebuild) return;
            if (!_initialized || rebuild)
            {
                for (int i = 0; i < _cells.Length; i++) { _cells[i] = center + _offsets[i]; _place(i, _cells[i]); }
            }
            else foreach (var offset in _offsets)
            {
                var cell = center + offset;
                // A needed cell that a slot already holds is skipped, and a missing one goes to
                // the first slot whose cell has left the new window.
                if (System.Array.IndexOf(_cells, cell) >= 0) continue;
                for (int i = 0; i < _cells.Length; i++)
                    if (System.Array.IndexOf(_offsets, _cells[i] - center) < 0)
                    { _cells[i] = cell; _place(i, cell); break; }
            }
            _center = center; _initialized = true;
        }
    }
}
