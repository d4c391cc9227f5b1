/*
 * Turns standing instanced trees into falling objects when a fast body ring hits them. Populate
 * records each tree's tile, variant and index into its rank-sorted instance block. HitTrees tests
 * those records against a ring. Topple zeroes the tree's matrix, which hides it from the batched
 * draw; the pop counter reads m33 == 0 as hidden. It then spawns an object whose FallingTree
 * swings it down, stamps the trample field and plays sounds. Toppled trees stay in the list with
 * standing false.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// Standing trees toppling when the creature ploughs through them fast enough. The instanced
    /// copy is hidden and a separate falling object takes its place.
    public sealed partial class GroundCover // Standing-tree destruction.
    {
        /// <summary>
        /// Horizontal ring speed in m/s needed before HitTrees runs: a ring moving 0.1 m in a 0.02
        /// s frame gives 5 m/s and qualifies.
        /// </summary>
        const float TreeSnapSpeed = 4f;

        readonly List<Tree> trees = new List<Tree>();
        int treeLayer = -1; // which layer carries trees

        public static bool DestructionEnabled { get; set; } = true;

        public int Toppled { get; private set; }

        public int TreeCount => trees.Count;

        public IEnumerable<Vector3> StandingTrees()
        {
            foreach (var tree in trees)
                if (tree.standing)
                    yield return tree.position;
        }

        void HitTrees(Vector3 center, float radius, Vector3 velocity)
        {
            foreach (var tree in trees)
            {
                if (!tree.standing) continue;
                float dx = tree.position.x - center.x, dz = tree.position.z - center.z;
                // Tested on the horizontal plane only; a ring of radius 2 against a tree of height
                // 20 reaches 2 + 0.7 + 0.5 = 3.2 m.
                float reach = radius + tree.height * 0.035f + 0.5f;
                if (dx * dx + dz * dz > reach * reach) continue;
                if (center.y > tree.position.y + tree.height * 0.6f) continue; // passing over the crown
                Topple(tree, velocity);
            }
        }

        void Topple(Tree tree, Vector3 velocity)
        {
            tree.standing = false;
            Toppled++;
            // tree.index was recorded after SortByRank, so it still points at this tree's matrix
            // in the drawn block.
            Matrix4x4[] block = tiles[tree.tile].instances[treeLayer][tree.variant];
            Matrix4x4 placed = block[tree.index];
            block[tree.index] = Matrix4x4.zero; // hides the instanced copy
            var go = new GameObject("Toppled tree");
            go.transform.SetParent(transform, false);
            go.transform.SetPositionAndRotation(tree.position, placed.rotation);
            go.transform.localScale = placed.lossyScale;
            go.AddComponent<MeshFilter>().sharedMesh = layers[treeLayer].variants[tree.variant];
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            go.AddComponent<FallingTree>().Init(this, terrain, velocity, tree.height);
            PlaySound("world/tree_crack", tree.position + Vector3.up * 3f, 1f);
            Debug.Log(string.Format("[GroundCover] tree toppled at {0} height {1:F1} m, hit at {2:F1} m/s",
                                    tree.position, tree.height, velocity.magnitude));
        }

        internal static void PlaySound(string bank, Vector3 at, float volume)
        {
            AudioClip clip = SoundBank.Pick(bank);
            if (clip == null) return;
            var go = new GameObject("Cover sound " + bank);
            go.transform.position = at;
            var source = go.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.dopplerLevel = 0f;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 15f;
            source.maxDistance = 400f;
            source.priority = 64;
            source.volume = volume;
            source.clip = clip;
            source.Play();
            Destroy(go, clip.length + 0.1f);
        }

        sealed class Tree
        {
            public int tile;
            public int variant;
            public int index;
            public Vector3 position;
            public float height;
            public bool drawn;
            public bool inView;
            public bool standing = true;
        }

        /// Swings a toppled tree down about its base, then lets it bounce and settle.
        sealed class FallingTree : MonoBehaviour
        {
            GroundCover cover;
            Vector3 axis;
            Vector3 dir;
            Quaternion start;
            float speed;
            float target;
            float height;
            float bounce;
            float settle;
            bool landed;
            /// <summary>
            /// Starts 2 degrees off vertical, so the sin(angle) torque is nonzero from the first
            /// frame.
            /// </summary>
            float angle = 2f;

            public void Init(GroundCover owner, ITerrain terrain, Vector3 blow, float treeHeight)
            {
                cover = owner;
                dir = new Vector3(blow.x, 0f, blow.z);
                // A near-zero horizontal blow falls back to world forward. The axis lies flat and
                // perpendicular to dir, so positive angles about it tip the top over towards dir.
                dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector3.forward;
                axis = Vector3.Cross(Vector3.up, dir);
                start = transform.rotation;
                height = Mathf.Max(2f, treeHeight);
                // Initial angular speed in rad/s: a 10 m/s blow gives 0.3, and blows between 4 and
                // about 26.7 m/s scale linearly inside the limits.
                speed = Mathf.Clamp(blow.magnitude * 0.03f, 0.12f, 0.8f);
                // Fall far enough to lay the crown on the ground, downhill or uphill.
                Vector3 crown = transform.position + dir * height * 0.8f;
                float drop = transform.position.y - terrain.SampleAshSurface(crown.x, crown.z);
                // Example: height 20 puts the crown 16 m out. Ground 4 m lower there gives
                // atan2(4, 16) ≈ 14°, a target of 104°. Ground 4 m higher gives 76°.
                target = Mathf.Clamp(90f + Mathf.Atan2(drop, height * 0.8f) * Mathf.Rad2Deg, 70f, 105f);
            }

            void Update()
            {
                float dt = Time.deltaTime;
                if (!landed)
                {
                    // A rod pivoting at its base: angular acceleration 1.5 g / L * sin(angle).
                    speed += 14.715f / height * Mathf.Sin(angle * Mathf.Deg2Rad) * dt;
                    angle += speed * Mathf.Rad2Deg * dt;
                    if (angle >= target)
                    {
                        angle = target;
                        landed = true;
                        // Rebound amplitude in degrees, four times the landing speed in rad/s, at
                        // most 6.
                        bounce = Mathf.Min(6f, speed * 4f);
                        // The stamps below run every 2 m up to 0.95 × height, with radius 1.5
                        // along the trunk and 0.12 × height past 0.55 × height. Height 20 gives 9
                        // stamps, radius 2.4 from 12 m on.
                        PlaySound("world/tree_fall", transform.position + dir * height * 0.5f, 1f);
                        // Flatten the grass under the fallen trunk and crown.
                        for (float along = 2f; along < height * 0.95f; along += 2f)
                            cover.Stamp(transform.position + dir * along,
                                        along < height * 0.55f ? 1.5f : height * 0.12f, dir);
                    }
                }
                else
                {
                    settle += dt;
                    // The tree lifts back by up to bounce degrees, decaying with exp(-5t), so by
                    // 1.5 s the residue is under 0.1% and snapping to target is invisible.
                    angle = target - Mathf.Abs(Mathf.Sin(settle * 9f) * Mathf.Exp(-settle * 5f)) * bounce;
                    if (settle > 1.5f)
                    {
                        angle = target;
                        enabled = false;
                    }
                }
                transform.rotation = Quaternion.AngleAxis(angle, axis) * start;
            }
        }
    }
}
