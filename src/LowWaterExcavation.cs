/*
 * Keeps an editable height field over a fixed grid around the old dam, fed by seam heights from
 * LowWaterLandscape, and reads surveyed lake-bed grids from resources. Dig removes material under
 * a brush, first taking back spoil, then cutting the seam. SettleCutSides then slumps the cut
 * faces, and CheckConnection floods the central channel to see whether it runs through end to end.
 * Deposit spreads spoil as a normalised mound. Each edit bumps Revision. LowWaterGisBasin lazily
 * loads raw float grids and blends surveyed bathymetry into ground heights near the shore.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>Persistent field of material removed from the former dam.</summary>
    public sealed class LowWaterExcavation
    {
        /// <summary>
        /// Nodes lie 2 m apart, so across runs from -106 to 106 (106 steps) and along from -24 to
        /// 44 (34 steps). These are the same limits InField checks.
        /// </summary>
        public const int Columns = 107;
        public const int Rows = 35;
        public const float Spacing = 2f;
        public const float MinAcross = -106f;
        public const float MinAlong = -24f;

        /// <summary>
        /// Incremented on every successful Dig and on every Deposit with positive volume, so
        /// callers can compare it to tell whether the field changed.
        /// </summary>
        public int Revision { get; private set; }
        public bool Connected { get; private set; }
        public float Connection01 { get; private set; }
        /// <summary>
        /// Volumes are node height changes times the 4 m² cell area (Spacing squared).
        /// </summary>
        public float RemovedVolume { get; private set; }
        public Vector2 LastCut { get; private set; }
        public float DepositedVolume { get; private set; }
        public float LastRemovedVolume { get; private set; }

        /// <summary>
        /// These are row-major arrays indexed by Index(x, z). removed and spoil hold heights per
        /// node, and original caches the seam height at each node at construction.
        /// </summary>
        readonly float[] removed = new float[Columns * Rows];
        readonly float[] original = new float[Columns * Rows];
        readonly float[] spoil = new float[Columns * Rows];
        readonly Queue<int> slumping = new Queue<int>();
        /// <summary>
        /// Shared by the slump pass and the connection flood. CheckConnection clears it, so it must
        /// only run after SettleCutSides has finished.
        /// </summary>
        readonly bool[] reached = new bool[Columns * Rows];
        readonly int[] queue = new int[Columns * Rows];

        public LowWaterExcavation()
        {
            for (var z = 0; z < Rows; z++)
                for (var x = 0; x < Columns; x++)
                {
                    var point = Node(x, z);
                    original[Index(x, z)] = LowWaterLandscape.SeamHeight(point.x, point.y);
                }
        }

        static int Index(int x, int z) => z * Columns + x;
        public static readonly Vector2 Across = new Vector2(0.75f, 0.66f).normalized;
        /// <summary>
        /// Perpendicular to Across, giving an orthonormal frame centred on LowWaterOpening.Dam.
        /// </summary>
        public static readonly Vector2 Downstream = new Vector2(Across.y, -Across.x);
        public static Vector2 Point(float across, float along) =>
            LowWaterOpening.Dam + Across * across + Downstream * along;
        /// <summary>
        /// Inverse of Point: it projects onto the two unit axes, so Coordinates(Point(a, b)) gives
        /// (a, b) back.
        /// </summary>
        public static Vector2 Coordinates(Vector2 p)
        {
            p -= LowWaterOpening.Dam;
            return new Vector2(Vector2.Dot(p, Across), Vector2.Dot(p, Downstream));
        }
        public static Vector2 Node(int x, int z) => Point(MinAcross + x * Spacing, MinAlong + z * Spacing);
        public static bool InField(Vector2 p)
        {
            var c = Coordinates(p);
            return c.x >= MinAcross && c.x <= 106f && c.y >= MinAlong && c.y <= 44f;
        }

        public float Removed(Vector2 p) => Sample(removed, p);
        public float Deposited(Vector2 p) => Sample(spoil, p);
        /// <summary>
        /// Bilinear lookup in grid space. Points outside the grid, or on its last row or column,
        /// read as 0. For example, across -105 and along -24 give fx 0.5 and fz 0, so the result is
        /// the mean of the first two nodes.
        /// </summary>
        float Sample(float[] field, Vector2 p)
        {
            var c = Coordinates(p);
            var fx = (c.x - MinAcross) / Spacing;
            var fz = (c.y - MinAlong) / Spacing;
            if (fx < 0f || fx >= Columns - 1 || fz < 0f || fz >= Rows - 1) return 0f;
            int x = Mathf.FloorToInt(fx), z = Mathf.FloorToInt(fz), i = Index(x, z);
            return Mathf.Lerp(Mathf.Lerp(field[i], field[i + 1], fx - x), Mathf.Lerp(field[i + Columns], field[i + Columns + 1], fx - x), fz - z);
        }
        /// <summary>
        /// Surface thickness at p: the live seam height less the removed amount, floored at zero,
        /// with spoil added back on top.
        /// </summary>
        public float Remaining(Vector2 p) => Mathf.Max(0f, LowWaterLandscape.SeamHeight(p.x, p.y) - Removed(p)) + Deposited(p);
        public bool Contains(Vector2 p)
        {
            var c = Coordinates(p);
            // An inner band slightly narrower than the grid, so digging can never start at the
            // border nodes.
            return Mathf.Abs(c.x) < 101f && c.y > -23f && c.y < 43f;
        }

        public bool Dig(Vector2 p, float seconds, float radius, float metresPerSecond)
        {
            LastRemovedVolume = 0f;
            // LastRemovedVolume is reset first, so a rejected call reports zero.
            if (!Contains(p) || seconds <= 0f || radius <= 0f || metresPerSecond <= 0f) return false;
            var before = RemovedVolume;
            var changed = false;
            var amount = seconds * metresPerSecond;
            Array.Clear(reached, 0, reached.Length);
            slumping.Clear();
            for (var z = 0; z < Rows; z++)
                for (var x = 0; x < Columns; x++)
                {
                    var node = Node(x, z);
                    var d = Vector2.Distance(node, p);
                    if (d >= radius) continue;
                    // Weight is 1 inside 68% of the radius and eases to 0 at the edge. With radius
                    // 10 and d 8.4, InverseLerp gives 0.5, and SmoothStep leaves the weight at
                    // 0.5.
                    var weight = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(radius * .68f, radius, d));
                    var i = Index(x, z);
                    var oldRemoved = removed[i];
                    // The brush takes deposited spoil first. Only the rest of the depth cuts into
                    // the seam, and the cut is capped at the original height.
                    var returned = Mathf.Min(spoil[i], amount * weight);
                    spoil[i] -= returned;
                    DepositedVolume -= returned * Spacing * Spacing;
                    LastRemovedVolume += returned * Spacing * Spacing;
                    if (returned > 0f) changed = true;
                    removed[i] = Mathf.Min(original[i], oldRemoved + amount * weight - returned);
                    var difference = removed[i] - oldRemoved;
                    if (difference <= 0.00001f) continue;
                    changed = true;
                    RemovedVolume += difference * Spacing * Spacing;
                    // Only nodes whose cut actually deepened are seeded for slumping.
                    slumping.Enqueue(i);
                    reached[i] = true;
                }
            if (changed)
            {
                // Slumping can deepen neighbours outside the brush, so its volume is counted by
                // the RemovedVolume difference on the next line, not in the loop.
                SettleCutSides();
                LastRemovedVolume += RemovedVolume - before;
                LastCut = p;
                Revision++;
                // Runs after slumping, because it reuses and clears the reached flags.
                CheckConnection();
            }
            return changed;
        }

        /// <summary>
        /// A node counts when it lies within 80% of the radius and its original height, less what
        /// was removed, plus spoil, is more than 5 cm.
        /// </summary>
        public bool HasMaterial(Vector2 p, float radius)
        {
            // Border nodes are the seam to terrain beyond the basin.
            for (var z = 1; z < Rows - 1; z++)
                for (var x = 1; x < Columns - 1; x++)
                    if (Vector2.Distance(Node(x, z), p) < radius * .8f
                        && original[Index(x, z)] - removed[Index(x, z)] + spoil[Index(x, z)] > .05f) return true;
            return false;
        }

        public void Deposit(Vector2 p, float volume, float radius)
        {
            if (volume <= 0f) return;
            // Shore contouring may follow a bank beyond the old dam field.
            // Keep only enough context around the reservoir to form an edge
            // for the spoil, rather than making the whole lake a tip slope.
            var c = Coordinates(p);
            // The clamped centre stays well inside the grid, and the radius is at least 4 m, so
            // some node always has positive weight and total is nonzero.
            c.x = Mathf.Clamp(c.x, -88f, 88f);
            c.y = Mathf.Clamp(c.y, -12f, 32f);
            p = Point(c.x, c.y);
            radius = Mathf.Clamp(radius, 4f, 18f);
            // The falloff is (1 - d/r)^1.5, which gives a peaked mound reaching zero at the
            // radius.
            float Weight(int x, int z) => Mathf.Pow(Mathf.Max(0f, 1f - Vector2.Distance(Node(x, z), p) / radius), 1.5f);
            var total = 0f;
            for (var z = 1; z < Rows - 1; z++)
                for (var x = 1; x < Columns - 1; x++)
                    total += Weight(x, z);
            for (var z = 1; z < Rows - 1; z++)
                for (var x = 1; x < Columns - 1; x++)
                    spoil[Index(x, z)] += volume * Weight(x, z) / (total * Spacing * Spacing);
            DepositedVolume += volume;
            Revision++;
            CheckConnection();
        }

        // Cutting a face inevitably slips at a shallower angle than the recent
        // undercut.  This propagates only the above-natural removal difference.
        void SettleCutSides()
        {
            while (slumping.Count > 0)
            {
                var from = slumping.Dequeue();
                void Settle(int x, int z)
                {
                    if (x < 0 || x >= Columns || z < 0 || z >= Rows) return;
                    var i = Index(x, z);
                    // A neighbour may stand at most natural metres above the lowered node's
                    // surface (spoil is ignored). That limit is 1.7 m per 2 m step, or the
                    // original height difference if that is larger, so untouched slopes are never
                    // cut. For example, from at 5 m with 3 m removed sits at 2 m, so a 6 m
                    // neighbour is allowed 3.7 m and loses 2.3 m.
                    var natural = Mathf.Max(1.7f, original[i] - original[from]);
                    var allowed = original[from] - removed[from] + natural;
                    var delta = original[i] - removed[i] - allowed;
                    if (delta < .0001f) return;
                    removed[i] += delta;
                    RemovedVolume += delta * Spacing * Spacing;
                    if (reached[i]) return;
                    reached[i] = true;
                    slumping.Enqueue(i);
                }
                // Clearing the flag lets this node be queued again if a later neighbour lowers it
                // further.
                reached[from] = false;
                var x = from % Columns;
                var z = from / Columns;
                Settle(x - 1, z); Settle(x + 1, z); Settle(x, z - 1); Settle(x, z + 1);
            }
        }

        bool Passable(int x, int z)
        {
            // Only the central columns 37 to 69 and rows 1 to 32 can be part of the channel.
            if (x < 37 || x > 69 || z < 1 || z > 32) return false;
            // The node and the two nodes on each side must all be down to 0.4 m or less, so the
            // route has to be five nodes wide.
            for (var a = -2; a <= 2; a++)
                if (Remaining(Node(x + a, z)) > .4f) return false;
            return true;
        }

        void CheckConnection()
        {
            Array.Clear(reached, 0, reached.Length);
            var head = 0;
            var count = 0;
            void Visit(int x, int z)
            {
                if (!Passable(x, z)) return;
                var i = Index(x, z);
                if (reached[i]) return;
                reached[i] = true;
                queue[count++] = i;
            }
            var furthest = 32;
            // The breadth-first flood starts from every passable node on row 32 and moves through
            // passable 4-neighbours.
            for (var x = 37; x <= 69; x++) if (Passable(x, 32)) { var i = Index(x, 32); reached[i] = true; queue[count++] = i; }
            while (head < count)
            {
                var i = queue[head++];
                var x = i % Columns;
                var z = i / Columns;
                furthest = Mathf.Min(furthest, z);
                Visit(x - 1, z); Visit(x + 1, z); Visit(x, z - 1); Visit(x, z + 1);
            }
            // Progress is measured by the lowest row reached. Reaching row 17 gives 15/31, about
            // 0.48, and reaching row 1 gives 1 and sets Connected.
            Connection01 = count == 0 ? 0f : (32 - furthest) / 31f;
            Connected = furthest == 1;
        }

        /// <summary>Where can the next arc be struck without disturbing the completed route?</summary>
        public Vector2 SuggestedCut
        {
            get
            {
                // Scans rows from along 40 down to -22, each 4 m either side of the centreline. It
                // returns a point on the centreline 6 m lower in along than the first row with
                // more than 25 cm left, clamped at -20.
                for (var z = 40f; z >= -22f; z -= Spacing)
                    for (var across = -2; across <= 2; across++)
                        if (Remaining(Point(across * Spacing, z)) > .25f)
                            return Point(0f, Mathf.Max(-20f, z - 6f));
                return Point(0f, -20f);
            }
        }
    }

    /// <summary>Level 5 surveyed lake bed and shore shelf; Unity only converts.</summary>
    public static class LowWaterGisBasin
    {
        /// <summary>
        /// The grids use 3 m cells (see Coordinates) and are stored as raw 4-byte floats in
        /// TextAssets. They load on first use and stay in static fields.
        /// </summary>
        const int Width = 1101, Height = 1100;
        static float[] heights, distances, context;
        static float[] Load(string name, int count)
        {
            var asset = Resources.Load<TextAsset>("Terrain/Level5/" + name);
            // Both a wrong byte count and any non-finite value throw, so a bad asset fails loudly
            // instead of giving wrong heights.
            if (asset == null || asset.bytes.Length != count * 4)
                throw new InvalidOperationException("Missing or invalid Level 5 GIS grid: " + name);
            var values = new float[count];
            // BlockCopy reinterprets the bytes in the machine's own float layout.
            Buffer.BlockCopy(asset.bytes, 0, values, 0, count * 4);
            foreach (var value in values)
                if (!float.IsFinite(value)) throw new InvalidOperationException("Nonfinite Level 5 GIS sample: " + name);
            return values;
        }
        static float Sample(float[] grid, int width, int height, float u, float v)
        {
            u = Mathf.Clamp(u, 0f, width - 1f);
            v = Mathf.Clamp(v, 0f, height - 1f);
            var x = Mathf.Min(width - 2, Mathf.FloorToInt(u));
            var z = Mathf.Min(height - 2, Mathf.FloorToInt(v));
            return Mathf.Lerp(Mathf.Lerp(grid[z * width + x], grid[z * width + x + 1], u - x),
                Mathf.Lerp(grid[(z + 1) * width + x], grid[(z + 1) * width + x + 1], u - x), v - z);
        }
        static bool Coordinates(float x, float z, out float u, out float v)
        {
            // World z maps to grid u and decreasing world x maps to v, at 3 m per cell. Outside
            // the grid, ShoreDistance gives 10000 and Ground returns original unchanged.
            u = (z + 1157f) / 3f;
            v = (535f - x) / 3f;
            return u >= 0f && u <= Width - 1 && v >= 0f && v <= Height - 1;
        }
        public static float ShoreDistance(float x, float z)
        {
            if (!Coordinates(x, z, out var u, out var v)) return 10000f;
            if (distances == null) distances = Load("basin-distance", Width * Height);
            return Sample(distances, Width, Height, u, v);
        }
        public static float Ground(float x, float z, float original)
        {
            if (!Coordinates(x, z, out var u, out var v)) return original;
            // Keep the exact excavated shore continuous, then feather the
            // bathymetry so it cannot create a pale ring around the whole site.
            var distance = ShoreDistance(x, z);
            // Full survey weight applies within 140 m of the shore, fading to none by 300 m. It is
            // also multiplied by a fade from x -560 (full) to x -440 (none).
            var nearShore = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(140f, 300f, distance));
            var nearDam = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-560f, -440f, x));
            var influence = nearShore * nearDam;
            // Returning early here means the height grid is never loaded where it has no effect.
            if (influence <= 0f) return original;
            if (heights == null) heights = Load("basin-height", Width * Height);
            return Mathf.Lerp(original, Sample(heights, Width, Height, u, v), influence);
        }
        public static Texture2D ShoreTexture()
        {
            if (distances == null) distances = Load("basin-distance", Width * Height);
            var texture = new Texture2D(Width, Height, TextureFormat.RFloat, false, true) { name = "Surveyed lake shore distance" };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixelData(distances, 0);
            // Each call builds a new texture. Passing true as the second argument to Apply makes
            // the texture non-readable on the CPU afterwards.
            texture.Apply(false, true);
            return texture;
        }
        public static float ContextHeight(float x, float z)
        {
            if (context == null) context = Load("context", 1001 * 1001);
            // Uses a 1001 by 1001 grid at 6 m covering -3000 to 3000 on both axes. Points outside
            // this range are clamped to the edge by Sample.
            return Sample(context, 1001, 1001, (x + 3000f) / 6f, (z + 3000f) / 6f);
        }
    }
}
