/*
 * Turns a crystal into scattered ground fragments. The constructor does all random layout up front
 * from the seed, builds 48 hidden shard objects under root and leaves the intact mineral active.
 * Shatter is a one-shot switch that hides the intact mineral, shows root and repoints Contact at
 * the fragments. After that, each Tick replays the flight and hides shards as stock drops.
 */
using System;
using UnityEngine;

namespace Cinder
{
    public sealed class CrystalScatter
    {
        const int ShardCount = 48;
        const float ShatterSeconds = 0.8f;
        readonly Transform intact, root;
        readonly Transform[] shards = new Transform[ShardCount];
        readonly Vector3[] starts = new Vector3[ShardCount], ends = new Vector3[ShardCount];
        readonly Vector3[] scales = new Vector3[ShardCount];
        readonly Quaternion[] rotations = new Quaternion[ShardCount];
        /// <summary>
        /// Negative age means not yet shattered, and Tick does nothing. Once age reaches
        /// ShatterSeconds, Settled reports true and progress stays clamped at 1.
        /// </summary>
        float age = -1f;
        public MineralContact Contact { get; private set; }
        public bool Settled => age >= ShatterSeconds;
        public int VisibleFragments { get; private set; }

        public CrystalScatter(Transform intact, Transform root, Mesh mesh, Material material, ITerrain terrain, float radius, int seed)
        {
            this.intact = intact; this.root = root;
            var random = new System.Random(seed);
            for (int i = 0; i < ShardCount; i++)
            {
                // Taking the square root of the uniform sample spreads landing points evenly over
                // the disc instead of bunching them at the centre.
                float a = Range(0f, Mathf.PI * 2f, random), r = Mathf.Sqrt(Range(0f, 1f, random)) * radius;
                Vector3 target = intact.position + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                target.y = terrain.SampleAshSurface(target.x, target.z) + 0.09f;
                ends[i] = target;
                // Each shard starts at 18% of its landing distance from the centre, 0.4 to 2.5
                // units up, so the burst fans outward and down.
                starts[i] = intact.position + new Vector3(Mathf.Cos(a) * r * 0.18f, Range(0.4f, 2.5f, random), Mathf.Sin(a) * r * 0.18f);
                var shard = new GameObject("Cleaved source fragment").transform;
                shard.SetParent(root, false);
                shard.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                shard.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
                scales[i] = new Vector3(Range(0.8f, 1.7f, random), Range(1.2f, 3.0f, random), Range(0.8f, 1.7f, random))
                    * (radius / 3f);
                rotations[i] = Quaternion.Euler(Range(-20f, 20f, random), Range(0f, 360f, random), Range(-20f, 20f, random));
                shard.position = target; shard.localScale = scales[i]; shard.rotation = rotations[i]; shards[i] = shard;
            }
            Contact = new MineralContact(intact.Find("Mineral"));
            // The fragments stay hidden until Shatter, but their landed poses are already set.
            root.gameObject.SetActive(false);
        }

        public void Shatter(bool settled)
        {
            if (age >= 0f) return;
            // Passing settled skips the flight by starting age at the end of the animation.
            age = settled ? ShatterSeconds : 0f;
            intact.Find("Mineral").gameObject.SetActive(false);
            root.gameObject.SetActive(true);
            Contact = new MineralContact(root);
            // A zero-length Tick with full stock places every shard and shows all 48 straight
            // away.
            Tick(0f, 1f);
        }

        /// <summary>Advances the 0.8 s landing animation and shows fragments in proportion to the remaining stock.</summary>
        public void Tick(float dt, float stock)
        {
            if (age < 0f) return;
            age += dt;
            float progress = Mathf.Clamp01(age / ShatterSeconds);
            VisibleFragments = 0;
            for (int i = 0; i < ShardCount; i++)
            {
                // Every fourth shard (12 in all) always stays visible. The other 36 are ranked 0
                // to 35 by i - i/4 - 1 (i=5 gives 3) and show while the rank is below stock*36, so
                // stock 0.5 leaves 12 + 18 = 30 shards visible.
                bool visible = i % 4 == 0
                    || i - i / 4 - 1 < Mathf.Clamp01(stock) * 36f;
                shards[i].gameObject.SetActive(visible);
                if (visible) VisibleFragments++;
                // The sine term adds a hop that peaks 0.65 units up at mid-flight and returns to
                // zero on landing.
                shards[i].position = Vector3.Lerp(starts[i], ends[i], progress) + Vector3.up * (Mathf.Sin(progress * Mathf.PI) * 0.65f);
                shards[i].rotation = Quaternion.Slerp(Quaternion.Euler(i * 31, i * 73, i * 19), rotations[i], progress);
            }
        }

        static float Range(float min, float max, System.Random random) => Mathf.Lerp(min, max, (float)random.NextDouble());
    }
}
