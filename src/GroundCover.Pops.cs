/*
 * Counts pops: trees and sampled grass that become drawn while inside the camera frustum both this
 * frame and the last. Submit calls BeginPopFrame before its tile loop, RecordPopTile for each tile
 * layer it draws, and EndPopFrame afterwards. EndPopFrame rebuilds each tracked instance's drawn
 * state from the recorded fades and compares it with the previous frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// Pop diagnostics: counts trees and sampled grass that start being drawn while they were
    /// already in view on the previous frame of the same camera.
    public sealed partial class GroundCover // Pop counter (ground + trees).
    {
        public int TreePops { get; private set; }
        public int GrassPops { get; private set; }
        public int GrassSampleSize => grassSample.Count;

        public static bool MeasurePops { get; set; }

        bool popPrimed;
        Camera popCamera;
        readonly Dictionary<long, Vector4> popTiles = new Dictionary<long, Vector4>();
        readonly Plane[] popPlanes = new Plane[6];

        public void ResetPops()
        {
            TreePops = GrassPops = 0;
            popPrimed = false;
        }

        void BeginPopFrame(Camera camera)
        {
            popTiles.Clear();
            if (camera != popCamera)
            {
                popCamera = camera;
                popPrimed = false;
            }
            GeometryUtility.CalculateFrustumPlanes(camera, popPlanes);
        }

        /// Remembers the fade a tile layer was drawn with this frame.
        void RecordPopTile(int tile, int layer, float full, float far, float keep)
        {
            // Keyed as tile × 16 + layer; any tile layer Submit skipped this frame has no entry
            // and reads as not drawn.
            popTiles[tile * 16L + layer] = new Vector4(full, far, keep, 0f);
        }

        bool DrawnNow(int tile, int layer, int variant, int index, Vector3 root, float rank, Vector3 eye)
        {
            if (!popTiles.TryGetValue(tile * 16L + layer, out Vector4 fade)) return false;
            Matrix4x4[] block = tiles[tile].instances[layer][variant];
            // Mirrors Submit's prefix: with 100 instances and keep 0.425, indices 0..42 are
            // submitted.
            if (index >= Mathf.CeilToInt(block.Length * fade.z)) return false;
            if (block[index].m33 == 0f) return false; // hidden (toppled)
            float distance = Vector3.Distance(root, eye);
            if (distance <= fade.x) return true;
            // Past full, an instance counts as drawn once (Keep at its own distance − rank) /
            // GrowBand reaches 0.5. Keep 0.6 with rank 0.4 gives 0.57, drawn; rank 0.45 gives
            // 0.43, not.
            return Mathf.Clamp01((Keep(distance, fade.x, fade.y) - rank) / GrowBand) >= 0.5f;
        }

        void EndPopFrame(Camera camera)
        {
            // && binds tighter, so this returns when measuring is off, or when there is neither a
            // tree layer nor a grass sample.
            if (!MeasurePops || treeLayer < 0 && grassSample.Count == 0) return;
            Vector3 eye = camera.transform.position;
            foreach (var tree in trees)
            {
                Vector3 middle = tree.position + Vector3.up * tree.height * 0.6f;
                bool inView = GeometryUtility.TestPlanesAABB(popPlanes, new Bounds(middle, Vector3.one * tree.height));
                bool drawn = tree.standing && DrawnNow(tree.tile, treeLayer, tree.variant, tree.index,
                                                       tree.position, Rank(tree.position.x, tree.position.z), eye);
                if (popPrimed && drawn && !tree.drawn && inView && tree.inView) TreePops++;
                tree.drawn = drawn;
                tree.inView = inView;
            }
            foreach (var blade in grassSample)
            {
                bool inView = GeometryUtility.TestPlanesAABB(popPlanes, new Bounds(blade.center, Vector3.one * blade.radius * 2f));
                // The sample stored center = root + 0.4 × height and radius = 0.5 × height + 0.2,
                // so (radius − 0.2) × 0.8 recovers the drop back to the root.
                Vector3 root = blade.center - Vector3.up * (blade.radius - 0.2f) * 0.8f;
                bool drawn = DrawnNow(blade.tile, blade.layer, blade.variant, blade.index, root, blade.rank, eye);
                if (popPrimed && drawn && !blade.was && inView && blade.wasInView) GrassPops++;
                blade.was = drawn;
                blade.wasInView = inView;
            }
            popPrimed = true;
        }
    }
}
