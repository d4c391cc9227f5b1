/*
 * Presses the creature's body into a coarse trample texture and topples trees it drives through.
 * Update finds the WyrmController and takes every second body ring each frame, measuring its
 * movement since the previous frame. Grounded rings are stamped through Stamp, and fast ones are
 * passed to HitTrees. The pixel array is uploaded once if any stamp changed it. BuildTrample must
 * run first, since Stamp and Update do nothing without its pixels.
 */
using UnityEngine;

namespace Cinder
{
    /// Trample field: the cells the creature's body has pressed down, published to the terrain
    /// and cover shaders as a texture.
    public sealed partial class GroundCover // Body trample stamps.
    {
        /// <summary>
        /// Metres per texel; a half extent of 512 gives a 512 × 512 texture.
        /// </summary>
        const float TrampleCell = 2f;

        /// Per cell: r = trample depth, g/b = the last direction of travel packed into 0..255
        /// (128 = none).
        UnityEngine.Texture2D trample;
        UnityEngine.Color32[] tramplePixels;
        int trampleSide;
        UnityEngine.Vector4 trampleRect;
        bool trampleDirty;

        WyrmController wyrm;
        float nextWyrmSearch;
        bool haveLast;
        /// <summary>
        /// Last centre of each tracked ring, indexed by ring number; only even entries are written.
        /// </summary>
        readonly Vector3[] lastRing = new Vector3[96];

        public int TrampledCells { get; private set; }

        /// Forgets the previous ring positions, so the next frame does not read as a jump.
        public void ResetTracking()
        {
            haveLast = false;
        }

        void BuildTrample(float halfExtent)
        {
            trampleSide = Mathf.CeilToInt(halfExtent * 2f / TrampleCell);
            tramplePixels = new Color32[trampleSide * trampleSide];
            for (int i = 0; i < tramplePixels.Length; i++)
                tramplePixels[i] = new Color32(0, 128, 128, 0);
            trample = new Texture2D(trampleSide, trampleSide, TextureFormat.RGBA32, false, true)
                { name = "Ground cover trample", wrapMode = TextureWrapMode.Clamp,
                  filterMode = FilterMode.Bilinear };
            trample.SetPixels32(tramplePixels);
            trample.Apply(false);
            trampleRect = new Vector4(-halfExtent, -halfExtent, 1f / (halfExtent * 2f), 1f);
            PublishTint();
        }

        /// Presses a soft-edged disc into the trample field; cells only ever get deeper.
        public void Stamp(Vector3 center, float radius, Vector3 motion)
        {
            if (tramplePixels == null) return;
            var heading = new Vector2(motion.x, motion.z);
            bool moving = heading.sqrMagnitude > 1e-6f;
            if (moving) heading.Normalize();
            // Centre and radius are in cell units from the field's lower corner. The loop bounds
            // are clamped, so discs at the edge are cut off.
            float cx = (center.x - trampleRect.x) / TrampleCell, cz = (center.z - trampleRect.y) / TrampleCell;
            float cells = radius / TrampleCell;
            int x0 = Mathf.Max(0, Mathf.FloorToInt(cx - cells)), x1 = Mathf.Min(trampleSide - 1, Mathf.CeilToInt(cx + cells));
            int z0 = Mathf.Max(0, Mathf.FloorToInt(cz - cells)), z1 = Mathf.Min(trampleSide - 1, Mathf.CeilToInt(cz + cells));
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                {
                    float d = Mathf.Sqrt((x + 0.5f - cx) * (x + 0.5f - cx) + (z + 0.5f - cz) * (z + 0.5f - cz))
                              / Mathf.Max(cells, 0.01f);
                    if (d > 1f) continue;
                    // Full depth inside three quarters of the radius, then a smooth falloff: d =
                    // 0.875 gives 127.
                    byte depth = (byte)(255f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.75f, 1f, d))));
                    int k = z * trampleSide + x;
                    Color32 pixel = tramplePixels[k];
                    // A shallower press leaves the cell untouched, including its direction.
                    if (depth <= pixel.r) continue;
                    if (pixel.r == 0) TrampledCells++;
                    pixel.r = depth;
                    // A still body keeps the cell's old direction. Moving ones map each heading
                    // component from −1..1 onto 0..255.
                    if (moving)
                    {
                        pixel.g = (byte)((heading.x * 0.5f + 0.5f) * 255f);
                        pixel.b = (byte)((heading.y * 0.5f + 0.5f) * 255f);
                    }
                    tramplePixels[k] = pixel;
                    trampleDirty = true;
                }
        }

        void Update()
        {
            if (terrain == null || tramplePixels == null) return;
            if (wyrm == null)
            {
                // Searches at most once a second; a destroyed creature compares equal to null and
                // starts the search again.
                if (Time.time < nextWyrmSearch) return;
                nextWyrmSearch = Time.time + 1f;
                wyrm = FindAnyObjectByType<WyrmController>();
                haveLast = false;
                if (wyrm == null) return;
            }
            WyrmBody body = wyrm.Body;
            float dt = Time.deltaTime;
            if (body == null || dt <= 0f) return;
            int rings = Mathf.Min(body.LiveBodyRings, lastRing.Length);
            bool deep = wyrm.Depth == DepthState.Deep;
            for (int r = 0; r < rings; r += 2)
            {
                Vector3 at = body.RingCenter(r);
                float radius = r == 0 ? body.HeadRadius : body.RingRadius(r);
                Vector3 moved = haveLast ? at - lastRing[r] : Vector3.zero;
                // Stored before the skip test, so positions stay current even on frames that do
                // not stamp.
                lastRing[r] = at;
                // Skip deep tunnelling, the first frame and teleports.
                if (deep || !haveLast || !DestructionEnabled || moved.sqrMagnitude > 400f) continue;
                float ground = SampleSurface(at.x, at.z);
                // Outside the sampled grid SampleSurface returns NaN, so the terrain is asked
                // directly.
                if (float.IsNaN(ground)) ground = terrain.SampleAshSurface(at.x, at.z);
                if (at.y - radius > ground + 0.6f) continue; // above the ground
                Stamp(at, radius * 1.15f, moved);
                Vector3 velocity = new Vector3(moved.x, 0f, moved.z) / dt;
                if (velocity.magnitude >= TreeSnapSpeed) HitTrees(at, radius, velocity);
            }
            haveLast = true;
            // One upload covers every stamp since the last one, including those from falling
            // trees.
            if (trampleDirty)
            {
                trample.SetPixels32(tramplePixels);
                trample.Apply(false);
                trampleDirty = false;
            }
        }
    }
}
