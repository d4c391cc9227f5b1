/*
 * Streams underground decoration around the camera from two fixed pools: 14 dressing items
 * (boulders, buried skeletons, glowing crystal pockets) on a 48 m grid, and 40 ruin pieces in
 * clusters of five on a 70 m grid. Init builds the shared meshes, materials and pooled
 * GameObjects, then wires two UnderworldCellPool instances whose callbacks hand back a slot and a
 * cell to queue. Each Tick lets the cell pools reassign slots, advances a few queued placements
 * nearest the camera first, then toggles renderers and pushes per-item tint and emission. Every
 * placement is derived from CinderConfig.Seed, PlacementSalt and the cell coordinates, so
 * revisiting a cell rebuilds the same content. Meshes baked for a single placement are owned by
 * their item and released when replaced or when the component is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    public sealed class UndergroundDressing : MonoBehaviour
    {
        /// <summary>
        /// Per-slot state for one dressing item; it lives by value in _items, so every change must
        /// go through a ref to the array element.
        /// </summary>
        private struct Item
        {
            public Transform              T;
            public Renderer               R;
            /// <summary>
            /// One reused property block per item carries tint and emission, so all items can share
            /// _opaqueMat and _glowMat.
            /// </summary>
            public MaterialPropertyBlock  Mpb;
            /// <summary>
            /// Reassigned by TryPlaceItem for each new cell; the kind given in BuildPool only picks
            /// the starting mesh.
            /// </summary>
            public Kind                   K;
            public MeshFilter             MF;
            /// <summary>
            /// Collider that only boulders enable; other kinds leave its mesh null.
            /// </summary>
            public MeshCollider           Solid;
            /// <summary>
            /// A baked mesh this item alone owns; it is passed to ReleaseOwned before being
            /// replaced and again in OnDestroy, while shared meshes are never stored here.
            /// </summary>
            public Mesh                   OwnedMesh;
            /// <summary>
            /// Non-null while a skeleton bake spans several AdvancePlacement calls; QueueItem and a
            /// finished bake both set it back to null.
            /// </summary>
            public BuriedRemainsGrounding.BakeJob BakeJob;
            public bool                   Active;   // Seated and visible when shown.
            public bool                   Pending;  // Still owns a work-budget placement slot.
            /// <summary>
            /// Cell this slot currently owns; its centre is (Cell + 0.5) * CellSize, used for
            /// distance ordering.
            /// </summary>
            public Vector2Int             Cell;
            /// <summary>
            /// Count of finished tries for the current cell; it salts the position noise so each
            /// retry tests a new spot.
            /// </summary>
            public int                    Attempt;
            /// <summary>
            /// Pose before any grounding step moves the transform.
            /// </summary>
            public Vector3                UnfittedPosition;
            public Quaternion             UnfittedRotation;
            public Color                  Tint;
        }

        /// <summary>
        /// Order matters: BuildPool casts i % 3 to this enum to pick the starting kind of each
        /// slot.
        /// </summary>
        private enum Kind { Boulder, BoneArc, GlowPocket }
        private enum RuinKind { Column, Wall, Arch }

        /// <summary>
        /// Matches the 14 entries of DressingCellOffsets, one pooled item per cell slot.
        /// </summary>
        private const int PoolSize = 14;
        /// <summary>
        /// Side of a dressing cell in metres; also used to locate skeleton sites and to space
        /// buried street rows.
        /// </summary>
        private const float CellSize = 48f;
        /// <summary>
        /// After this many tries without seating, a dressing slot gives up and stays empty until
        /// requeued.
        /// </summary>
        private const int PlacementAttempts = 12;

        /// <summary>
        /// Boulder meshes are built at unit radius, so the chosen radius is applied as uniform
        /// scale.
        /// </summary>
        private const float BoulderRadiusMin = 1.6f;
        private const float BoulderRadiusMax = 4.2f;
        /// <summary>
        /// Lumpy sphere grid: 6 latitude by 9 longitude bands, giving 7 x 10 = 70 vertices per
        /// boulder mesh.
        /// </summary>
        private const int BoulderLatSegs = 6;
        private const int BoulderLonSegs = 9;
        /// <summary>
        /// Each vertex radius is scaled by 1 plus or minus up to this fraction.
        /// </summary>
        private const float BoulderJitter = 0.28f;
        private const float BoneArcHalfSpanMin = 3.5f;
        private const float BoneArcHalfSpanMax = 7f;
        private const float BoneArcHeightScale = 0.7f;
        private const float BoneArcThickness = 0.45f;
        private const float BoneArcWidth = 0.9f;
        private const int BoneArcSegments = 10;
        /// <summary>
        /// Uniform scale range for the crystal clump mesh.
        /// </summary>
        private const float GlowPocketScaleMin = 0.7f;
        private const float GlowPocketScaleMax = 1.6f;
        /// <summary>
        /// A glow pocket with its t2 roll below this value glows teal, otherwise ember.
        /// </summary>
        private const float GlowTealChance = 0.22f;
        /// <summary>
        /// Emission multiplier; Tick also scales it by the smoothed submerged value so pockets fade
        /// in.
        /// </summary>
        private const float GlowEmissionIntensity = 3.2f;

        /// <summary>
        /// Fourteen cell offsets: columns -2 to 1 by rows -2 to 1, without the two row -2 corners.
        /// </summary>
        private static readonly Vector2Int[] DressingCellOffsets =
        {
            new Vector2Int(-1, -2), new Vector2Int(0, -2),
            new Vector2Int(-2, -1), new Vector2Int(-1, -1), new Vector2Int(0, -1), new Vector2Int(1, -1),
            new Vector2Int(-2, 0), new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0),
            new Vector2Int(-2, 1), new Vector2Int(-1, 1), new Vector2Int(0, 1), new Vector2Int(1, 1)
        };

        private static readonly Color BoulderColorA = new Color(0.070f, 0.065f, 0.060f);
        private static readonly Color BoulderColorB = new Color(0.100f, 0.085f, 0.070f);
        private static readonly Color BoneColor     = new Color(0.620f, 0.580f, 0.500f);
        private static readonly Color GlowColorEmber = new Color(1.00f, 0.45f, 0.12f);
        private static readonly Color GlowColorTeal  = new Color(0.15f, 0.85f, 0.75f);

        [Header("Repeatable world placement — Rebuild Landmarks to apply")]
        public int PlacementSalt;

        [Header("Remains cover — applies on placement or Refit Bones")]
        [Min(0f)]
        [Tooltip("Minimum ash above sampled bone faces; failing sites stay empty.")]
        public float BoneAshCover = 0.1f;

        [Range(1, 4)]
        [Tooltip("Maximum deterministic placement attempts per frame. Lower spreads streaming cost over more frames.")]
        public int PlacementWorkPerFrame = 1;

        [Min(0f)]
        public float LandmarkAshCover = 0.1f;

        [Header("Destroyed world — Rebuild Landmarks to apply")]
        [Range(10f, 22f)]
        [Tooltip("Distance from the valley centerline to each buried building row, in metres.")]
        public float BuriedStreetOffset = 10f;

        [Range(0f, 1f)]
        public float SkeletonCellFraction = 0.86f;

        [Range(0f, 1f)]
        public float MegafaunaFraction = 0.3f;

        [Min(0f)]
        public float SkeletonBurial = 0.16f;

        [Min(0f)]
        public float FoundationBurial = 0.24f;

        [Range(0.1f, 3f)]
        public float StructureSiteRelief = 1.5f;

        [Range(128, 2048)]
        public int SkeletonVerticesPerStep = 512;

        [Range(0.1f, 3f)]
        public float SkeletonSiteRelief = 2f;

        /// <summary>
        /// Cached shader property IDs, used for both property blocks and material setup.
        /// </summary>
        private static readonly int BaseColorId     = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Set once by Init; placements sample heights and ash depth through it.
        /// </summary>
        private ITerrain _terrain;
        private Item[]   _items;

        private Mesh _boulderMeshA, _boulderMeshB;
        private Mesh[] _boneMeshes;
        private Mesh[] _skeletonMeshes;
        private Mesh[] _structureMeshes;
        private Mesh _glowPocketMesh;
        private Material _opaqueMat, _glowMat;
        /// <summary>
        /// Owns the 48 m dressing slots and calls QueueItem when a slot needs content.
        /// </summary>
        private UnderworldCellPool _dressingCells;
        /// <summary>
        /// Owns the 70 m ruin cluster slots; each cluster slot covers five ruin items.
        /// </summary>
        private UnderworldCellPool _ruinCells;
        /// <summary>
        /// One-shot request read by the next Tick and cleared right after both cell pools have seen
        /// it.
        /// </summary>
        private bool _rebuildLandmarks;

        [ContextMenu("Rebuild Landmarks")]
        private void RebuildLandmarks() { _rebuildLandmarks = true; }

        /// <summary>
        /// Must run before Tick does anything: Tick returns early while _items is null. Order
        /// matters here: meshes and materials must exist before the pools assign them, ruin
        /// materials before BuildRuinPool, and the cell pools come last because their callbacks
        /// index both item arrays.
        /// </summary>
        public void Init(ITerrain terrain)
        {
            _terrain = terrain;
            BuildSharedMeshes();
            BuildSharedMaterials();
            BuildPool();

            // Cherry-pick ruin shared assets once.
            BuildRuinSharedMaterials();
            BuildRuinPool();
            // Dressing slots map one to one onto pooled items, so QueueItem can be passed
            // directly.
            _dressingCells = new UnderworldCellPool(
                DressingCellOffsets, CellSize, QueueItem);
            _ruinCells = new UnderworldCellPool(RuinClusterCellOffsets, RuinCellSize,
                (slot, cell) => {
                    int first = slot * RuinPiecesPerCluster;
                    for (int item = 0; item < RuinPiecesPerCluster; item++) QueueRuin(first + item, cell);
                });
        }

        /// <summary>
        /// submerged is the current state; submergedSmoothed fades visibility and glow strength.
        /// </summary>
        public void Tick(bool submerged, float submergedSmoothed, Vector3 camPos)
        {
            if (_items == null) return;
            // Both cell pools must see the rebuild flag before it is cleared below.
            _dressingCells.Update(camPos, _rebuildLandmarks);
            _ruinCells.Update(camPos, _rebuildLandmarks);
            _rebuildLandmarks = false;

            // Stops early once AdvancePlacement reports nothing left pending.
            for (int step = 0;
                 step < Mathf.Clamp(PlacementWorkPerFrame, 1, 4);
                 step++)
                if (!AdvancePlacement(camPos)) break;

            // Items stay visible while the smoothed value is still above 0.02, so they fade out
            // instead of popping after surfacing.
            bool show = submerged || submergedSmoothed > 0.02f;
            float intensityScale = submergedSmoothed;

            // Dressing items.
            for (int i = 0; i < PoolSize; i++)
            {
                // Taken by ref so writes reach the array element and not a copy.
                ref var item = ref _items[i];
                item.R.enabled = show && item.Active;
                // Collider state ignores the show flag, so seated boulders stay solid while
                // hidden.
                item.Solid.enabled = item.Active && item.K == Kind.Boulder;

                if (show && item.Active)
                {
                    // Cleared first so a slot that changed kind keeps no emission from a previous
                    // glow pocket.
                    item.Mpb.Clear();
                    if (item.K == Kind.GlowPocket)
                    {
                        // Glow base colour is dimmed to 35%; emission is tint times 3.2 times the
                        // smoothed value, for example 1.6 times tint at a smoothed value of 0.5.
                        item.Mpb.SetColor(BaseColorId,     item.Tint * 0.35f);
                        item.Mpb.SetColor(EmissionColorId, item.Tint * (GlowEmissionIntensity * intensityScale));
                    }
                    else
                    {
                        item.Mpb.SetColor(BaseColorId, item.Tint);
                    }
                    item.R.SetPropertyBlock(item.Mpb);
                }
            }

            // Cherry-pick ruin items.
            // Ruins are always here — renderers enabled/disabled by the same show flag.
            for (int i = 0; i < _ruinItems.Length; i++)
            {
                _ruinItems[i].R.enabled = show && _ruinItems[i].Active;
            }
        }

        // Skeletal remains are fully authored buried meshes; random dressing rejects
        // their edge-sample neighborhood rather than cutting or embedding the model.
        private bool SkeletonSite(Vector2Int cell, out Vector2 site)
        {
            // Default is the cell centre, for example cell (2, -1) gives (120, -24).
            site = new Vector2((cell.x + 0.5f) * CellSize, (cell.y + 0.5f) * CellSize);
            // Without an AshTerrainGenerator or its Underworld, every cell is accepted at its
            // centre; otherwise Underworld decides the site and may reject the cell.
            var gen = _terrain as AshTerrainGenerator;
            return gen == null || gen.Underworld == null ||
                   gen.Underworld.SkeletonSite(cell, CellSize, out site);
        }

        /// <summary>Returns true if a skeleton or megafauna structure in a nearby underworld cell
        /// overlaps the XZ footprint of a ruin placement at
        /// <paramref name="site"/>.</summary>
        private bool OverlapsSkeletonSite(Vector3 site, Vector2 structureExtent)
        {
            // Dressing cell under the ruin centre; the loop scans it and its eight neighbours.
            var underworldCell = new Vector2Int(
                Mathf.FloorToInt(site.x / CellSize),
                Mathf.FloorToInt(site.z / CellSize));
            for (int ox = -1; ox <= 1; ox++)
            for (int oz = -1; oz <= 1; oz++)
            {
                int cx = underworldCell.x + ox, cz = underworldCell.y + oz;
                // Same seed formula as TryPlaceItem, so the rolls below predict that cell's
                // skeleton without touching the dressing pool.
                int seed = CinderConfig.Seed + PlacementSalt + cx * 92821 + cz * 15485867;
                // Same kind roll and threshold TryPlaceItem uses; cells that would not hold a
                // skeleton are skipped.
                if (ValueNoise.Sample(cx * 1.7f, cz * 2.9f, seed + 19) >= SkeletonCellFraction) continue;
                // Matches TryPlaceItem's t2, t3 and t4 noise, giving the same variant, scale and
                // yaw.
                float kindRoll = ValueNoise.Sample(cx + 23.9f, cz + 41.2f, seed + 29);
                float skeletonScale = Mathf.Lerp(RuinScaleJitterMin, 1.1f, ValueNoise.Sample(cx + 61.3f, cz + 5.5f, seed + 41));
                float yaw = ValueNoise.Sample(cx + 8.4f, cz + 71.9f, seed + 53) * 360f;
                int structureVariant = kindRoll < MegafaunaFraction ? (kindRoll < MegafaunaFraction * 0.5f ? 0 : 1) : 2;
                // Local bounds of the chosen skeleton mesh, measured before any bake.
                Bounds local = _skeletonMeshes[structureVariant].bounds;
                if (!SkeletonSite(new Vector2Int(cx, cz), out var skeleton)) continue;
                // Height is left at zero because only the XZ footprint is compared.
                var sitePoint = new Vector3(skeleton.x, 0f, skeleton.y);
                if (_terrain is AshTerrainGenerator ash && ash.Underworld != null &&
                    ash.Underworld.Contains(sitePoint.x, sitePoint.z))
                    yaw = ash.Underworld.HeadingYaw(sitePoint.x) +
                          Mathf.Lerp(-12f, 12f, kindRoll);
                // Predicted resting pose; the test uses this pose, not a baked result.
                Quaternion rotation = BuriedRemainsGrounding.RestingRotation(
                    local, sitePoint, Quaternion.Euler(0f, yaw, 0f),
                    Vector3.one * skeletonScale, _terrain, out _);
                // Bounds are transformed corner by corner because a rotated box's axis-aligned
                // bounds need all eight corners.
                Matrix4x4 world = Matrix4x4.TRS(
                    sitePoint, rotation, Vector3.one * skeletonScale);
                var bounds = new Bounds(world.MultiplyPoint3x4(local.center), Vector3.zero);
                // Bits of c choose the sign on each axis; c = 5 (binary 101) gives +x, -y, +z.
                for (int c = 0; c < 8; c++)
                    bounds.Encapsulate(world.MultiplyPoint3x4(local.center + Vector3.Scale(
                        local.extents, new Vector3((c & 1) == 0 ? -1 : 1,
                            (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1))));
                // XZ box overlap with a 1 m margin: for skeleton half-width 4 and ruin half-width
                // 3, centres closer than 8 m on both axes count as overlapping.
                if (Mathf.Abs(bounds.center.x - site.x) <
                        bounds.extents.x + structureExtent.x + 1f &&
                    Mathf.Abs(bounds.center.z - site.z) <
                        bounds.extents.z + structureExtent.y + 1f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true on every path, so AdvancePlacement finishes each ruin slot in a single
        /// call; attempt does not change the outcome.
        /// </summary>
        private bool TryPlaceRuin(int i, Vector2Int cell, int attempt)
        {
            ref RuinItem item = ref _ruinItems[i];
            // Position of this item inside its five-piece cluster.
            int member = i % RuinPiecesPerCluster;
            int seed = CinderConfig.Seed + PlacementSalt + cell.x * 92821 + cell.y * 15485867;
            // Centre of the 70 m ruin cell.
            float originX = (cell.x + 0.5f) * RuinCellSize, originZ = (cell.y + 0.5f) * RuinCellSize;
            item.T.name = $"Ruin_{cell.x}_{cell.y}_{member}";
            // Cleared first so every early return leaves the piece hidden.
            item.Active = false;

            var gen = _terrain as AshTerrainGenerator;
            bool buriedStreet = false;
            // Only applies where the underworld channel crosses this cell's x column.
            if (gen != null && gen.Underworld != null && gen.Underworld.Contains(originX, gen.Underworld.ChannelZ(originX)))
            {
                float street = gen.Underworld.ChannelZ(originX);
                // Ruin row holding the channel centreline at this x.
                int ownerRow = Mathf.FloorToInt(street / RuinCellSize);
                // Street cells own the whole channel.
                if (cell.y == ownerRow)
                {
                    // The owner row moves its origin onto the channel and builds the street rows.
                    originZ = street;
                    buriedStreet = true;
                }
                else if (Mathf.Abs(originZ - street) < RuinCellSize)
                {
                    // Other rows whose centre lies within one cell of the channel stay empty,
                    // leaving the channel to its owner row.
                    return true;
                }
            }
            // Sites above RuinMaxElevation01 or with under 6 m of ash stay empty.
            float siteElevation = _terrain.SampleElevation01(originX, originZ);
            float siteAshDepth = _terrain.SampleAshDepth(originX, originZ);
            // The opening underworld is the valley bed under the valley cap. Reject
            // only terrain that is actually open above the ash; keep deep-ash ruins.
            if (siteElevation > RuinMaxElevation01 || siteAshDepth < RuinMinAshDepth) return true;

            // Number of pieces this cluster uses, from 2 up to 5; for example a roll of 0.6 gives
            // 2 + floor(2.4) = 4, so members 0 to 3 are placed and member 4 stays empty.
            int firstKind = 2 + Mathf.Min(3, Mathf.FloorToInt(ValueNoise.Sample(cell.x, cell.y, seed + 3) * 4f));
            // Buried street clusters always use all five members.
            if (buriedStreet) firstKind = 5;
            if (member >= firstKind) return true;

            // Cluster yaw from noise, replaced by the street heading inside the underworld.
            float yaw = ValueNoise.Sample(cell.x * 1.9f, cell.y * 4.1f, seed + 11) * 360f;
            var streetGen = _terrain as AshTerrainGenerator;
            if (streetGen != null && streetGen.Underworld != null &&
                streetGen.Underworld.Contains(originX, originZ))
                yaw = streetGen.Underworld.StreetYaw(originX);
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            // Members sit on a 3 by 2 grid: x offsets -16, 0, +16 m and z at minus or plus half
            // the row spacing (19 m, or twice the clamped street offset on a buried street).
            // Member 4 lands at (0, +9.5) in an ordinary cluster.
            Vector3 offset = new Vector3((member % 3 - 1) * 16, 0f, (member / 3 - 0.5f) * (buriedStreet ? 2f * Mathf.Clamp(BuriedStreetOffset, RuinWallLengthMax, 22f) : 19f));
            Vector3 anchor = new Vector3(originX, 0f, originZ) + rotation * offset;
            if (buriedStreet && streetGen != null)
            {
                // Snap the buried row to the world grid (one building every 48 m, shared
                // x-line between the two side rows).
                float snappedX = Mathf.Ceil(cell.x * RuinCellSize / CellSize) * CellSize +
                                 (member / 2) * CellSize;
                if (snappedX >= (cell.x + 1) * RuinCellSize) return true; // Row beyond this cell; a neighbour owns it.
                float street = Mathf.Clamp(BuriedStreetOffset, RuinWallLengthMax, 22f);
                // Even members take one side of the channel and odd members the other.
                float side = (member % 2 == 0 ? -1f : 1f) * street;
                anchor = new Vector3(snappedX, 0f,
                    streetGen.Underworld.ChannelZ(snappedX) + side);
                // Street rows face along the street heading at their own snapped x.
                rotation = Quaternion.Euler(0f, streetGen.Underworld.StreetYaw(snappedX), 0f);
            }
            if (LevelOverlay.ExcludesPoint(anchor.x, anchor.z)) return true;
            // Anchored at rock height; the structure bake seats it in the ash.
            anchor.y = _terrain.SampleRockHeight(anchor.x, anchor.z);
            item.T.SetPositionAndRotation(anchor, rotation);
            // Scale is reset because the transform is reused from a previous placement.
            item.T.localScale = Vector3.one;

            // Ruin structures are fully authored buried meshes; preflight their measured footprint.
            int structureVariant = (member + Mathf.Abs(seed % 3)) % 3;
            Bounds structureLocal = _structureMeshes[structureVariant].bounds;
            var structureCenter = anchor + rotation * structureLocal.center;
            Vector3 right = rotation * Vector3.right, forward = rotation * Vector3.forward;
            // Half-extents of the yawed footprint on world X and Z; at 90 degrees yaw the local x
            // and z extents swap.
            var structureExtent = new Vector2(
                Mathf.Abs(right.x) * structureLocal.extents.x + Mathf.Abs(forward.x) * structureLocal.extents.z,
                Mathf.Abs(right.z) * structureLocal.extents.x + Mathf.Abs(forward.z) * structureLocal.extents.z);
            // Pieces whose footprint would cross a predicted skeleton stay empty.
            if (OverlapsSkeletonSite(structureCenter, structureExtent)) return true;
            Mesh seated = BuriedRemainsGrounding.BakeStructure(
                _structureMeshes[structureVariant], item.T, _terrain,
                FoundationBurial, LandmarkAshCover, StructureSiteRelief);
            // A failed bake leaves the piece hidden and done.
            if (seated == null) return true;
            // Previous baked mesh is released before the new one is taken over.
            ReleaseOwned(item.OwnedMesh);
            item.OwnedMesh = seated;
            item.MF.sharedMesh = seated;
            // One material replaces the two-entry array set in BuildRuinPool.
            item.R.sharedMaterials = new Material[] { _ruinMat };
            item.Active = true; item.R.enabled = true;
            return true;
        }

        /// <summary>
        /// Queued slots across both pools; zero means streaming has caught up with the camera.
        /// </summary>
        public int PendingPlacements
        {
            get
            {
                int count = 0;
                if (_items != null) foreach (var item in _items) if (item.Pending) count++;
                if (_ruinItems != null) foreach (var item in _ruinItems) if (item.Pending) count++;
                return count;
            }
        }

        private void QueueItem(int slot, Vector2Int cell)
        {
            ref Item it = ref _items[slot];
            // Drops any unfinished skeleton bake, so a slot moved to a new cell never finishes the
            // old one.
            it.BakeJob = null;
            it.Cell = cell; it.Attempt = 0; it.Pending = true;
            // The old OwnedMesh is kept until a later success or OnDestroy releases it.
            it.Active = false; it.R.enabled = false; it.Solid.enabled = false;
        }

        /// <summary>
        /// Queues one ruin piece: resets its attempts and hides it until TryPlaceRuin runs.
        /// </summary>
        private void QueueRuin(int slot, Vector2Int cell)
        {
            ref RuinItem item = ref _ruinItems[slot];
            item.Cell = cell; item.Attempt = 0; item.Pending = true;
            item.Active = false; item.R.enabled = false;
        }

        private bool AdvancePlacement(Vector3 camera)
        {
            // One placement is advanced per call so streaming many cells cannot spike the frame time.
            int next = -1; float best = float.PositiveInfinity;
            // Slots 0 to 13 are dressing items and slots 14 to 53 are ruin items.
            int total = PoolSize + RuinPoolSize;
            for (int slot = 0; slot < total; slot++)
            {
                bool ruin = slot >= PoolSize; int local = ruin ? slot - PoolSize : slot;
                bool pending = ruin ? _ruinItems[local].Pending : _items[local].Pending;
                if (!pending) continue;
                var cell = ruin ? _ruinItems[local].Cell : _items[local].Cell;
                float size = ruin ? RuinCellSize : CellSize;
                Vector2 delta = new Vector2((cell.x + .5f) * size - camera.x,
                    (cell.y + .5f) * size - camera.z);
                // Nearest cell centre to the camera in XZ wins; strict comparison keeps the lower
                // slot on ties.
                if (delta.sqrMagnitude < best) { best = delta.sqrMagnitude; next = slot; }
            }
            // Returning false lets Tick stop early when no work is queued.
            if (next < 0) return false;

            if (next < PoolSize)
            {
                ref Item it = ref _items[next];
                bool placed = TryPlaceItem(next, it.Cell, it.Attempt);
                // A skeleton bake in progress does not use up placement attempts.
                if (it.BakeJob == null) it.Attempt++;
                // Stays pending while a bake runs or tries remain; for example a boulder failing
                // 12 times reaches Attempt 12 and stops, staying hidden.
                it.Pending = !placed && (it.BakeJob != null || it.Attempt < PlacementAttempts);
            }
            else
            {
                int local = next - PoolSize;
                ref RuinItem ri = ref _ruinItems[local];
                // Post-increment passes the current attempt and then counts it.
                bool placed = TryPlaceRuin(local, ri.Cell, ri.Attempt++);
                ri.Pending = !placed && ri.Attempt < PlacementAttempts;
            }
            return true;
        }

        /// <summary>
        /// Returns true when the slot is finished (placed or left empty for good) and false when it
        /// should be called again.
        /// </summary>
        private bool TryPlaceItem(int i, Vector2Int cell, int attempt)
        {
            ref Item it = ref _items[i];
            int seed = CinderConfig.Seed + PlacementSalt + cell.x * 92821 + cell.y * 15485867;

            float cx = cell.x, cz = cell.y;
            // Kind, size, variant and yaw depend only on the cell, so retries keep them and only
            // move the spot.
            float kindRoll = ValueNoise.Sample(cx * 1.7f, cz * 2.9f, seed + 19);
            it.K = kindRoll < SkeletonCellFraction ? Kind.BoneArc :
                   (kindRoll < 0.95f ? Kind.Boulder : Kind.GlowPocket);
            it.T.name = $"Dressing_{it.K}_{cell.x}_{cell.y}";
            // Dressing stays in world space; a 48 m cell is the finite ownership territory.
            float x = (cx + Mathf.Lerp(GlowTealChance, 0.78f,
                           ValueNoise.Sample(cx, cz, seed + attempt * 379))) * CellSize;
            float z = (cz + Mathf.Lerp(GlowTealChance, 0.78f,
                           ValueNoise.Sample(cx + 51.7f, cz + 19.3f,
                                             seed + 7 + attempt * 379))) * CellSize;
            if (it.K == Kind.BoneArc)
            {
                // Skeletons ignore the noise position and use the site chosen for the cell; a
                // rejected site ends the slot empty.
                if (!SkeletonSite(cell, out var site))
                {
                    it.Active = false; return true;
                }
                x = site.x; z = site.y;
            }
            // Points excluded by the level overlay end the slot empty without retrying.
            if (LevelOverlay.ExcludesPoint(x, z))
            {
                it.Active = false;
                return true;
            }
            float rock = _terrain.SampleRockHeight(x, z);
            float t1 = ValueNoise.Sample(cx + 3.1f,  cz + 8.8f,  seed + 13);
            float t2 = ValueNoise.Sample(cx + 23.9f, cz + 41.2f, seed + 29);
            float t3 = ValueNoise.Sample(cx + 61.3f, cz + 5.5f,  seed + 41);
            float t4 = ValueNoise.Sample(cx + 8.4f,  cz + 71.9f, seed + 53);

            // Default yaw; skeletons inside the underworld follow its heading within plus or minus
            // 12 degrees.
            float yaw = t4 * 360f;
            if (it.K == Kind.BoneArc && _terrain is AshTerrainGenerator ash &&
                ash.Underworld != null && ash.Underworld.Contains(x, z))
                yaw = ash.Underworld.HeadingYaw(x) + Mathf.Lerp(-12f, 12f, t2);
            switch (it.K)
            {
                case Kind.Boulder:
                {
                    // Semi-buried boulder: base height = rock + radius * partial factor.
                    float r = Mathf.Lerp(BoulderRadiusMin, BoulderRadiusMax, t3);
                    // Start height before seating; for r = 3 and t1 = 0.5 the base sits 3 * 0.4 =
                    // 1.2 m above rock.
                    float baseH = rock + r * Mathf.Lerp(0.25f, 0.55f, t1);
                    it.MF.sharedMesh = t2 > 0.5f ? _boulderMeshA : _boulderMeshB;
                    it.R.sharedMaterial = _opaqueMat;
                    it.T.position = new Vector3(x, baseH, z);
                    it.T.rotation = Quaternion.Euler(0f, yaw, 0f);
                    it.T.localScale = Vector3.one * r;
                    it.UnfittedPosition = it.T.position;
                    it.UnfittedRotation = it.T.rotation;
                    bool boulderGrounded = DressingGrounding.TrySeat(
                        it.T, it.MF.sharedMesh, _terrain, r * 0.2f, r * 0.65f, LandmarkAshCover);
                    // A failed seat leaves Active false, so the method returns false and the slot
                    // retries at a new point.
                    it.Active = boulderGrounded;
                    it.Tint = t2 > 0.5f ? BoulderColorB : BoulderColorA;
                    break;
                }
                case Kind.BoneArc:
                {
                    float s = Mathf.Lerp(RuinScaleJitterMin, 1.1f, t3);
                    float baseH = rock;
                    int skeletonVariant = t2 < MegafaunaFraction
                        ? (t2 < MegafaunaFraction * 0.5f ? 0 : 1) : 2;
                    it.MF.sharedMesh = _skeletonMeshes[skeletonVariant];
                    it.R.sharedMaterial = _opaqueMat;
                    // Unfitted pose; every resumed call sets the same pose because none of its
                    // inputs change between calls.
                    it.T.position = new Vector3(x, baseH, z);
                    it.T.rotation = Quaternion.Euler(0f, yaw, 0f);
                    it.T.localScale = Vector3.one * s;
                    it.Tint = BoneColor;
                    // Bones stay hidden until the fitted mesh is ready.
                    it.Active = false;      // Never show bones before the fitted mesh is ready.

                    it.UnfittedPosition = it.T.position;
                    it.UnfittedRotation = it.T.rotation;
                    // The job is created once per queued cell and reused by later calls until it
                    // finishes.
                    if (it.BakeJob == null)
                        it.BakeJob = new BuriedRemainsGrounding.BakeJob(
                            it.MF.sharedMesh, it.T, _terrain,
                            SkeletonBurial, BoneAshCover, SkeletonSiteRelief);
                    // Returns before the renderer and collider updates, so the item stays hidden
                    // while the bake runs.
                    if (!it.BakeJob.Advance(Mathf.Clamp(SkeletonVerticesPerStep, 128, 2048)))
                        return false;
                    Mesh fitted = it.BakeJob.Result;
                    it.BakeJob = null;
                    // A null result leaves the slot empty, and BoneArc still reports done so no
                    // retry starts.
                    if (fitted != null)
                    {
                        ReleaseOwned(it.OwnedMesh);
                        it.OwnedMesh = fitted;
                        it.MF.sharedMesh = fitted;
                        it.Active = true;
                    }
                    break;
                }
                case Kind.GlowPocket:
                {
                    // Pockets are clumps of crystal shards half-buried in the ash, glowing teal or ember.
                    float pocketScale = Mathf.Lerp(GlowPocketScaleMin, GlowPocketScaleMax, t3);
                    it.MF.sharedMesh = _glowPocketMesh;
                    it.R.sharedMaterial = _glowMat;
                    it.T.position = new Vector3(x, rock, z);
                    it.T.rotation = Quaternion.Euler(0f, yaw, 0f);
                    it.T.localScale = Vector3.one * pocketScale;
                    it.UnfittedPosition = it.T.position;
                    it.UnfittedRotation = it.T.rotation;
                    bool pocketGrounded = DressingGrounding.TrySeat(
                        it.T, it.MF.sharedMesh, _terrain, 0.05f,
                        0.2f, LandmarkAshCover);
                    it.Active = pocketGrounded;
                    it.Solid.sharedMesh = null;
                    // A t2 roll below 0.22 picks teal; the rest glow ember.
                    it.Tint = t2 < GlowTealChance ? GlowColorTeal : GlowColorEmber;
                    break;
                }
            }

            it.R.enabled = it.Active;
            // Only boulders get a collider assigned; boneArc and glowPocket leave it null.
            it.Solid.sharedMesh = it.K == Kind.Boulder ? it.MF.sharedMesh : null;
            it.Solid.enabled = it.Active && it.K == Kind.Boulder;
            // Reaching here with BoneArc means the bake finished, so skeletons count as done even
            // when left empty.
            return it.K == Kind.BoneArc || it.Active;
        }

        [ContextMenu("Refit Bones")]
        private void RefitBones()
        {
            if (_items == null) return;
            for (int i = 0; i < _items.Length; i++)
                if (_items[i].K == Kind.BoneArc)
                    QueueItem(i, _items[i].Cell);
        }

        // ── Cherry-pick ruin pool ──────────────────────────────────────

        private struct RuinItem
        {
            /// <summary>
            /// Ruin slot state; like Item it lives in an array and changes through refs.
            /// </summary>
            public Transform   T;
            public MeshFilter  MF;
            public Mesh        OwnedMesh;
            public MeshRenderer R;
            public bool        Active;
            public bool        Pending;
            public Vector2Int  Cell;
            public int         Attempt;
        }

        private const int RuinPiecesPerCluster = 5;
        private const int RuinClusterCount = 8;
        /// <summary>
        /// Eight cluster slots times five pieces each.
        /// </summary>
        private const int RuinPoolSize = 40;
        /// <summary>
        /// Side of a ruin cell in metres; cluster origins sit at its centres.
        /// </summary>
        private const float RuinCellSize = 70f;
        /// <summary>
        /// Ruins need at least this much ash above the site.
        /// </summary>
        private const float RuinMinAshDepth = 6f;
        // The underworld itself is the bed the ash piled up in: ruins belong at the
        // bottom of the valley, not draped over its shoulders.
        private const float RuinMaxElevation01 = 0.15f;
        private const float RuinSpacingMin = 12.5f;
        private const float RuinSpacingMax = 14f;
        private const float RuinLateralJitter = 1.6f;
        private const float RuinScaleJitterMin = 0.85f;
        private const float RuinScaleJitterMax = 1.15f;
        /// <summary>
        /// Mesh builders split pieces at 40% of their height; parts above go to the worn submesh.
        /// </summary>
        private const float RuinErosionFrac = 0.4f;           // Height fraction above which pieces count as eroded.

        /// <summary>
        /// Eight cluster offsets: a 3 by 3 block without the (+1, +1) corner.
        /// </summary>
        private static readonly Vector2Int[] RuinClusterCellOffsets =
        {
            new Vector2Int(-1, -1), new Vector2Int(0, -1), new Vector2Int(1, -1),
            new Vector2Int(-1, 0), new Vector2Int(0, 0), new Vector2Int(1, 0),
            new Vector2Int(-1, 1), new Vector2Int(0, 1)
        };

        /// <summary>
        /// Base colours for the two ruin materials, light stone and dark stone.
        /// </summary>
        private static readonly Color RuinStoneColor     = new Color(0.16f, 0.15f, 0.14f);
        private static readonly Color RuinStoneColorDark = new Color(0.09f, 0.085f, 0.08f);

        private RuinItem[] _ruinItems;

        // Column variants: tall weathered cylinders, 2–4 segments, radius 0.6–1.2
        private const int RuinColumnVariantCount = 3;
        private const float RuinColumnRadiusMin = 0.6f;
        private const float RuinColumnRadiusMax = 1.2f;
        private const float RuinColumnHeightMin = 2f;
        private const float RuinColumnHeightMax = 9f;
        private const int RuinCylinderSides = 7;
        private Mesh[] _ruinColumnMeshes;

        // Wall variants: flat slabs with occasional 1-segment gap
        private const int RuinWallVariantCount = 3;
        private const float RuinWallLengthMin = 4f;
        private const float RuinWallLengthMax = 10f;
        private const float RuinWallHeightMin = 2f;
        private const float RuinWallHeightMax = 5f;
        private const float RuinWallThickness = 0.8f;          // Consistent 0.8 m depth
        private Mesh[] _ruinWallMeshes;

        // Arch variants: two tall stubs + connecting span, radius 0.6
        private const int RuinArchVariantCount = 3;
        private const float RuinArchSpanMin = 4f;
        private const float RuinArchSpanMax = 7f;
        private const float RuinArchStubRadius = 0.6f;
        private Mesh[] _ruinArchMeshes;

        // Lit stone materials: primary stone and a darker tint.
        private Material _ruinMat, _ruinMatDark;

        /// <summary>
        /// Seeds differ per variant so each variant gets its own noise rolls.
        /// </summary>
        private void BuildRuinSharedMeshes()
        {
            _ruinColumnMeshes = new Mesh[RuinColumnVariantCount];
            for (int i = 0; i < RuinColumnVariantCount; i++)
                _ruinColumnMeshes[i] = BuildRuinColumnVariant(9001 + i * 131);
            _ruinWallMeshes = new Mesh[RuinWallVariantCount];
            for (int i = 0; i < RuinWallVariantCount; i++)
                _ruinWallMeshes[i] = BuildRuinWallVariant(9401 + i * 151);
            _ruinArchMeshes = new Mesh[RuinArchVariantCount];
            for (int i = 0; i < RuinArchVariantCount; i++)
                _ruinArchMeshes[i] = BuildRuinArchVariant(9801 + i * 173);
        }

        /// <summary>
        /// When URP Lit is missing this returns quietly, leaving both ruin materials null.
        /// </summary>
        private void BuildRuinSharedMaterials()
        {
            var urpLit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpLit == null) return;
            _ruinMat = new Material(urpLit) { hideFlags = HideFlags.HideAndDontSave };
            _ruinMat.SetColor(BaseColorId, RuinStoneColor);
            _ruinMat.SetFloat("_Smoothness", 0.1f);
            // Culling off makes the stone double-sided.
            _ruinMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            _ruinMatDark = new Material(urpLit) { hideFlags = HideFlags.HideAndDontSave };
            _ruinMatDark.SetColor(BaseColorId, RuinStoneColorDark);
            _ruinMatDark.SetFloat("_Smoothness", 0.1f);
            _ruinMatDark.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
        }

        /// <summary>
        /// Renderers start hidden; placement sets Active and the mesh.
        /// </summary>
        private void BuildRuinPool()
        {
            _ruinItems = new RuinItem[RuinPoolSize];
            for (int i = 0; i < RuinPoolSize; i++)
            {
                var go = new GameObject("Ruin_" + i);
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Two materials line up with the two submeshes from CombineLowerUpper: upper
                // first, lower second.
                mr.sharedMaterials = new[] { _ruinMat, _ruinMatDark };
                mr.enabled = false;
                _ruinItems[i] = new RuinItem
                {
                    T = go.transform,
                    MF = mf, R = mr,
                    Active = false
                };
            }
        }

        // ── Ruin mesh builders (URP-friendly) ─────────────────────────

        /// <summary>Column variant: 2–4 stacked cylinder segments tapering upward,
        /// the last one shortened. Seed guarantees repeatability.</summary>
        private static Mesh BuildRuinColumnVariant(int seed)
        {
            // 2 to 4 segments when the noise roll is within 0 to 1.
            int segments = 2 + Mathf.FloorToInt(ValueNoise.Sample(0.3f, 0.7f, seed) * 3f);
            float height = Mathf.Lerp(RuinColumnHeightMin, RuinColumnHeightMax, ValueNoise.Sample(1.1f, 2.3f, seed + 1));
            float radius = Mathf.Lerp(RuinColumnRadiusMin, RuinColumnRadiusMax, ValueNoise.Sample(3.7f, 0.9f, seed + 2));
            float erosionY = height * RuinErosionFrac;
            var lower = new List<CombineInstance>(segments);
            var upper = new List<CombineInstance>(segments);
            float segmentHeight = height / segments;
            float y = 0f;
            for (int s = 0; s < segments; s++)
            {
                // Radius tapers from full at the bottom segment to 60% at the top; Max guards the
                // division.
                float taper = Mathf.Lerp(1f, 0.6f, (float)s / Mathf.Max(1, segments - 1));
                float segmentRadius = radius * taper;
                // Only the top segment is shortened, to 50 to 100% of a regular segment.
                float h = s == segments - 1
                    ? segmentHeight * Mathf.Lerp(0.5f, 1f, ValueNoise.Sample(s * 2.1f, 4.4f, seed + 5))
                    : segmentHeight;
                // Example: three segments over 6 m each span 2 m; with erosionY at 2.4 the middle
                // segment (2 to 4 m) is split at 2.4.
                AddSplitCylinder(lower, upper, 0f, 0f, y, h, segmentRadius, RuinCylinderSides, erosionY);
                y += h;
            }
            return CombineLowerUpper(lower, upper, "RuinColumn" + seed);
        }

        /// <summary>Wall variant: 1–3 slabs joined in a row.
        /// Occasionally one segment is missing (a gap in the wall).</summary>
        private static Mesh BuildRuinWallVariant(int seed)
        {
            int segments = 1 + Mathf.FloorToInt(ValueNoise.Sample(0.5f, 1.5f, seed) * 3f);
            float length = Mathf.Lerp(RuinWallLengthMin, RuinWallLengthMax, ValueNoise.Sample(2.2f, 3.3f, seed + 1));
            float height = Mathf.Lerp(RuinWallHeightMin, RuinWallHeightMax, ValueNoise.Sample(4.4f, 1.1f, seed + 2));
            float erosionY = height * RuinErosionFrac;
            // A gap is only possible with two or more segments and takes the middle index, 1 for
            // both two and three segments.
            int gap = segments >= 2 && ValueNoise.Sample(5.5f, 6.6f, seed + 3) < 0.5f ? segments / 2 : -1;
            var lower = new List<CombineInstance>(segments);
            var upper = new List<CombineInstance>(segments);
            float segmentLength = length / segments;
            // x starts at the centre of the first segment so the row is centred on the origin.
            float x = -length * 0.5f + segmentLength * 0.5f;
            for (int s = 0; s < segments; s++)
            {
                if (s == gap)
                {
                    // Skipped segment still advances x, leaving a hole of one segment length.
                    x += segmentLength;
                    continue;
                }
                float h = height * Mathf.Lerp(0.65f, 1f, ValueNoise.Sample(s * 1.9f, 7.7f, seed + 10 + s));
                // Slabs are 96% of their slot length, leaving a small seam between them.
                AddSplitBox(lower, upper, x, 0f, 0f, h, segmentLength * 0.96f, RuinWallThickness, erosionY);
                x += segmentLength;
            }
            return CombineLowerUpper(lower, upper, "RuinWall" + seed);
        }

        /// <summary>Arch variant: two squat cylinder stubs + a flat box span.
        /// Span height scales with stub height so it never floats.</summary>
        private static Mesh BuildRuinArchVariant(int seed)
        {
            float span = Mathf.Lerp(RuinArchSpanMin, RuinArchSpanMax, ValueNoise.Sample(0.6f, 1.4f, seed));
            float stubHeight = Mathf.Lerp(2.5f, 4.2f, ValueNoise.Sample(2.5f, 3.5f, seed + 1));
            float spanThickness = Mathf.Lerp(0.7f, 1.1f, ValueNoise.Sample(4.5f, 5.5f, seed + 2));
            float erosionY = stubHeight * RuinErosionFrac;
            float halfSpan = span * 0.5f;
            var lower = new List<CombineInstance>(4);
            var upper = new List<CombineInstance>(4);
            // Stubs stand at plus and minus half the span.
            AddSplitCylinder(lower, upper, -halfSpan, 0f, 0f, stubHeight, RuinArchStubRadius, RuinCylinderSides, erosionY);
            AddSplitCylinder(lower, upper, halfSpan, 0f, 0f, stubHeight, RuinArchStubRadius, RuinCylinderSides, erosionY);
            // Span box sits on top of the stubs; since it starts above erosionY it goes straight
            // into the upper list. Its length span + 1.2 reaches the outer edge of each 0.6 m
            // stub.
            AddBox(upper, 0f, 0f, stubHeight, spanThickness, span + 1.2f, RuinWallThickness);
            return CombineLowerUpper(lower, upper, "RuinArch" + seed);
        }

        /// <summary>Splits a Box into two CombineInstances separated at
        /// erosionY among its verts, so the upper half gets the cracked/worn material.</summary>
        private static void AddSplitBox(
            List<CombineInstance> lower, List<CombineInstance> upper,
            float centerX, float centerZ, float yBase, float height,
            float sizeX, float sizeZ, float erosionY)
        {
            // Three cases: wholly below the split, wholly above, or cut in two; for example base
            // 0, height 5 and split 2 give a lower box 0 to 2 and an upper box 2 to 5.
            float topY = yBase + height;
            if (topY <= erosionY)
            {
                AddBox(lower, centerX, centerZ, yBase, height, sizeX, sizeZ);
                return;
            }
            if (yBase >= erosionY)
            {
                AddBox(upper, centerX, centerZ, yBase, height, sizeX, sizeZ);
                return;
            }
            AddBox(lower, centerX, centerZ, yBase, erosionY - yBase, sizeX, sizeZ);
            AddBox(upper, centerX, centerZ, erosionY, topY - erosionY, sizeX, sizeZ);
        }

        /// <summary>Adds a single box mesh transformed to a world position.</summary>
        private static void AddBox(
            List<CombineInstance> list,
            float centerX, float centerZ, float yBase, float height,
            float sizeX, float sizeZ)
        {
            // The box is built already lifted by half its height, so its bottom sits at the local
            // origin.
            var mesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, height * 0.5f, 0f),
                new Vector3(sizeX, height, sizeZ));
            // The translation then places the bottom at yBase.
            list.Add(new CombineInstance
            {
                mesh = mesh,
                transform = Matrix4x4.Translate(new Vector3(centerX, yBase, centerZ))
            });
        }

        /// <summary>Splits a would-be Cylinder into two CombineInstances at erosionY
        /// so the upper half gets the cracked/worn material.</summary>
        private static void AddSplitCylinder(
            List<CombineInstance> lower, List<CombineInstance> upper,
            float centerX, float centerZ, float yBase, float height,
            float radius, int sides, float erosionY)
        {
            // Same three-way split as AddSplitBox, applied to cylinders.
            float topY = yBase + height;
            if (topY <= erosionY)
            {
                AddCylinder(lower, centerX, centerZ, yBase, height, radius, sides);
                return;
            }
            if (yBase >= erosionY)
            {
                AddCylinder(upper, centerX, centerZ, yBase, height, radius, sides);
                return;
            }
            AddCylinder(lower, centerX, centerZ, yBase, erosionY - yBase, radius, sides);
            AddCylinder(upper, centerX, centerZ, erosionY, topY - erosionY, radius, sides);
        }

        /// <summary>Adds a single cylinder mesh transformed to a world position.</summary>
        private static void AddCylinder(
            List<CombineInstance> list,
            float centerX, float centerZ, float yBase, float height,
            float radius, int sides)
        {
            // Unlike AddBox, the cylinder is offset by half its height in the transform below to
            // rest its bottom on yBase.
            var mesh = PrimitiveMeshFactory.BuildCylinderY(radius, height, sides);
            list.Add(new CombineInstance
            {
                mesh = mesh,
                transform = Matrix4x4.Translate(new Vector3(centerX, yBase + height * 0.5f, centerZ))
            });
        }

        /// <summary>Combines lower/upper CombineInstance lists into one Mesh with two
        /// submeshes (upper first, lower second). The source meshes are released
        /// once combined.</summary>
        private static Mesh CombineLowerUpper(
            List<CombineInstance> lower,
            List<CombineInstance> upper,
            string name)
        {
            // Each list is first merged into a single-submesh part.
            var lowerArr = lower.ToArray();
            var upperArr = upper.ToArray();
            // An empty list leaves its part as an empty mesh, so the final mesh still has two
            // entries in a fixed order.
            var lowerPart = new Mesh(); // Always initialized; empty combine is a no-op.
            if (lowerArr.Length > 0) lowerPart.CombineMeshes(lowerArr, true, true);
            var upperPart = new Mesh();
            if (upperArr.Length > 0) upperPart.CombineMeshes(upperArr, true, true);

            // Temporary primitive meshes are released once merged.
            for (int i = 0; i < lowerArr.Length; i++)
                if (lowerArr[i].mesh != null) ReleaseOwned(lowerArr[i].mesh);
            for (int i = 0; i < upperArr.Length; i++)
                if (upperArr[i].mesh != null) ReleaseOwned(upperArr[i].mesh);

            var final = new Mesh { name = name };
            var combines = new[]
            {
                new CombineInstance { mesh = upperPart, transform = Matrix4x4.identity },
                new CombineInstance { mesh = lowerPart, transform = Matrix4x4.identity }
            };
            // mergeSubMeshes false keeps upper as submesh 0 and lower as submesh 1, matching the
            // ruin material order.
            final.CombineMeshes(combines, false, true);
            ReleaseOwned(upperPart); ReleaseOwned(lowerPart);
            // Normals are recomputed on the combined mesh.
            final.RecalculateNormals();
            final.RecalculateBounds();
            return final;
        }

        private void BuildSharedMeshes()
        {
            // Variants 0 to 2 line up with the index picked through MegafaunaFraction.
            _skeletonMeshes = new[] {
                UnderworldRemainsMeshes.Skeleton(0),
                UnderworldRemainsMeshes.Skeleton(1),
                UnderworldRemainsMeshes.Skeleton(2)
            };
            // Variants 0 to 2 line up with the structure index picked in TryPlaceRuin.
            _structureMeshes = new[] {
                UnderworldRemainsMeshes.Structure(0),
                UnderworldRemainsMeshes.Structure(1),
                UnderworldRemainsMeshes.Structure(2)
            };
            // Two unit-radius boulder shapes from different seeds; items scale them to their
            // radius.
            _boulderMeshA     = BuildLumpyMesh(1f, BoulderLatSegs, BoulderLonSegs, BoulderJitter, 1013);
            _boulderMeshB     = BuildLumpyMesh(1f, BoulderLatSegs, BoulderLonSegs, BoulderJitter, 7727);
            _glowPocketMesh   = BuildCrystalClumpMesh();
        }

        private void BuildSharedMaterials()
        {
            var urpLit = Shader.Find("Universal Render Pipeline/Lit");
            // Without URP Lit both materials stay null and the error is logged; the pool is still
            // built.
            if (urpLit == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; underground dressing disabled.");
                return;
            }
            _opaqueMat = new Material(urpLit) { hideFlags = HideFlags.HideAndDontSave };
            _opaqueMat.SetFloat("_Smoothness", RuinMaxElevation01);
            _opaqueMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);

            _glowMat = new Material(urpLit) { hideFlags = HideFlags.HideAndDontSave };
            _glowMat.SetFloat("_Smoothness", 0.25f);
            _glowMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            // The keyword lets property-block emission show on glow pockets.
            _glowMat.EnableKeyword("_EMISSION");
        }

        private void BuildPool()
        {
            _items = new Item[PoolSize];
            for (int i = 0; i < PoolSize; i++)
            {
                // Starting kind cycles Boulder, BoneArc, GlowPocket; TryPlaceItem later sets the
                // real kind per cell.
                var kind = (Kind)(i % 3);
                var go = new GameObject($"Dressing_{kind}{i}");
                go.transform.SetParent(transform, false);
                var mf = go.AddComponent<MeshFilter>();
                var mr = go.AddComponent<MeshRenderer>();
                mr.shadowCastingMode   = ShadowCastingMode.Off;
                mr.receiveShadows      = false;
                mr.lightProbeUsage     = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;

                Mesh  mesh;
                Material mat;
                switch (kind)
                {
                    case Kind.Boulder:
                        // Alternates the two boulder meshes between successive boulder slots.
                        mesh = (i / 3) % 2 == 0 ? _boulderMeshA : _boulderMeshB;
                        mat  = _opaqueMat;
                        break;
                    case Kind.BoneArc:
                        mesh = _skeletonMeshes[0];
                        mat  = _opaqueMat;
                        break;
                    default: // GlowPocket
                        mesh = _glowPocketMesh;
                        mat  = _glowMat;
                        break;
                }
                mf.sharedMesh = mesh;
                mr.sharedMaterial = mat;
                mr.enabled = false;
                // Layer 8 is set on every dressing object, though only boulders get a collider
                // mesh.
                go.layer = 8; // Terrain layer for boulder ground colliders.
                _items[i] = new Item
                {
                    T = go.transform, R = mr, Mpb = new MaterialPropertyBlock(),
                    K = kind, MF = mf,
                    Solid  = go.AddComponent<MeshCollider>(),
                    Tint   = Color.white
                };
                _items[i].Solid.enabled = false;
            }
        }

        // ── Mesh builders ──────────────────────────────────────────────

        private static Mesh BuildLumpyMesh(float radius, int latSegs, int lonSegs, float jitter, int seed)
        {
            // Grid of (latSegs + 1) by (lonSegs + 1) vertices; the extra column duplicates the
            // seam for UVs.
            int vertCount = (latSegs + 1) * (lonSegs + 1);
            var verts = new Vector3[vertCount];
            var uvs   = new Vector2[vertCount];

            for (int lat = 0; lat <= latSegs; lat++)
            {
                float t = (float)lat / latSegs;
                float phi = t * Mathf.PI;
                float sp = Mathf.Sin(phi), cp = Mathf.Cos(phi);
                for (int lon = 0; lon <= lonSegs; lon++)
                {
                    float s = (float)lon / lonSegs;
                    float theta = s * Mathf.PI * 2f;
                    float st = Mathf.Sin(theta), ct = Mathf.Cos(theta);

                    // Pole rings reuse noise column 0 so all their vertices share one radius, and
                    // lon % lonSegs gives the seam column the same noise as column 0, so the
                    // surface closes.
                    int nLon = (lat == 0 || lat == latSegs) ? 0 : lon % lonSegs;
                    float n = 1f + (ValueNoise.Sample(lat * 1.7f, nLon * 1.3f, seed) * 2f - 1f) * jitter;
                    float r = radius * n;
                    int idx = lat * (lonSegs + 1) + lon;
                    // Unit sphere direction from polar angle phi and azimuth theta, scaled by the
                    // jittered radius.
                    verts[idx] = new Vector3(sp * ct, cp, sp * st) * r;
                    uvs[idx]   = new Vector2(s, t);
                }
            }

            // Two triangles per grid quad: 6 * 9 * 2 = 108 triangles for the boulder settings.
            var tris = new int[latSegs * lonSegs * 6];
            int ti = 0;
            for (int lat = 0; lat < latSegs; lat++)
                for (int lon = 0; lon < lonSegs; lon++)
                {
                    int p0 = lat * (lonSegs + 1) + lon;
                    int p1 = p0 + 1;
                    int p2 = p0 + (lonSegs + 1);
                    int p3 = p2 + 1;
                    tris[ti++] = p0; tris[ti++] = p2; tris[ti++] = p1;
                    tris[ti++] = p1; tris[ti++] = p2; tris[ti++] = p3;
                }

            var m = new Mesh { name = "DressingBoulder" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh BuildArcSlabMesh(float halfSpan, float heightScale,
                                              float thickness, float width, int segments)
        {
            int vertCols = segments + 1;
            var verts = new Vector3[vertCols * 4];
            // Slab extends half its thickness either side of the arc line.
            float yT = thickness * 0.5f;   // Top y half-thickness
            float zT = width * 0.5f;       // Allow +/- z width

            int vi = 0;
            for (int seg = 0; seg <= segments; seg++)
            {
                float t = (float)seg / segments;                                  // 0..1
                float x = (t - 0.5f) * halfSpan * 2f;                             // -halfSpan..halfSpan
                // Arc height follows a sine over the span, peaking at heightScale * halfSpan in
                // the middle.
                float y = Mathf.Max(Mathf.Sin(t * Mathf.PI) * heightScale * halfSpan, 0f);
                float xs = halfSpan * 2f;
                // xs and dy are the derivatives of x and y by t, so norm is the tangent and perp
                // its normal in the XY plane.
                float dy = Mathf.Cos(t * Mathf.PI) * Mathf.PI * heightScale * halfSpan;
                var norm = new Vector2(xs, dy).normalized;
                var perp = new Vector2(-norm.y, norm.x);

                var center = new Vector3(x, y, 0f);
                // Offsetting along the normal keeps the slab thickness constant around the curve.
                var offset = new Vector3(perp.x, perp.y, 0f) * yT;

                int baseIdx = seg * 4;

                verts[baseIdx + 0] = center + offset + new Vector3(0f, 0f, zT);    // Top face +z
                verts[baseIdx + 1] = center + offset - new Vector3(0f, 0f, zT);    // Top face -z
                verts[baseIdx + 2] = center - offset - new Vector3(0f, 0f, zT);    // Bottom face -z
                verts[baseIdx + 3] = center - offset + new Vector3(0f, 0f, zT);    // Bottom face +z
            }

            // Four quads per segment plus two end caps of two triangles each.
            var tris = new int[(segments * 4 + 2) * 6];
            int ti = 0;

            // Side faces (4 per segment)
            for (int seg = 0; seg < segments; seg++)
            {
                int b0 = seg * 4;
                int b1 = (seg + 1) * 4;
                for (int face = 0; face < 4; face++)
                {
                    // Faces wrap from corner 3 back to corner 0 to close the loop.
                    int fNext = (face + 1) % 4;
                    int topA = b0 + face, topB = b0 + fNext;
                    int botA = b1 + face, botB  = b1 + fNext;
                    tris[ti++] = topA; tris[ti++] = botA; tris[ti++] = topB;
                    tris[ti++] = topB;  tris[ti++] = botA; tris[ti++] = botB;
                }
            }

            // Start cap
            tris[ti++] = 0; tris[ti++] = 1; tris[ti++] = 2;
            tris[ti++] = 0; tris[ti++] = 2; tris[ti++] = 3;

            // End cap
            int last = segments * 4;
            tris[ti++] = last; tris[ti++] = last + 2; tris[ti++] = last + 1;
            tris[ti++] = last; tris[ti++] = last + 3; tris[ti++] = last + 2;

            var m = new Mesh { name = "DressingBoneArc" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static Mesh BuildCrystalClumpMesh()
        {
            // Three shards: tall upright, leaning, small side shard.
            var shardDirs = new[]
            {
                new Vector3(0f,   1f,     0f),     // Tall upright
                new Vector3(0.5f, 0.85f,  0.2f).normalized,  // Leaning right
                new Vector3(-0.4f,0.75f, -0.35f).normalized  // Leaning left
            };
            // Used as shard lengths.
            var shardSizes = new[] { 1f, 0.7f, 0.55f };
            // Used as shard ring radii.
            var shardJitters = new[] { 0.28f, 0.2f, 0.16f };

            var verts = new List<Vector3>(24);
            var tris  = new List<int>(72);

            for (int i = 0; i < shardDirs.Length; i++)
                AppendShard(verts, tris, shardDirs[i], shardSizes[i], shardJitters[i]);

            var m = new Mesh { name = "DressingGlowPocket" };
            m.SetVertices(verts);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        private static void AppendShard(List<Vector3> verts, List<int> tris,
                                        Vector3 dir, float length, float radius)
        {
            var d  = dir.normalized;
            var tip = d * length;
            // Widest ring sits 35% of the way to the tip.
            var baseCenter = d * (length * 0.35f);

            // Up is swapped for right when the shard is almost vertical, so the cross product
            // below never degenerates.
            var perp   = Mathf.Abs(d.y) < 0.99f ? Vector3.up : Vector3.right;
            var side   = Vector3.Cross(d, perp).normalized;
            var normal = Vector3.Cross(d, side).normalized;

            int s = verts.Count;
            const int sides = 6;
            for (int j = 0; j < sides; j++)
            {
                float ang = j / (float)sides * Mathf.PI * 2f;
                // Six ring points spaced 60 degrees apart in the plane normal to the shard.
                var offset = (side * Mathf.Cos(ang) + normal * Mathf.Sin(ang)) * radius;
                verts.Add(baseCenter + offset);
            }

            // Every shard's root is the mesh origin, so the shards meet in a shared base.
            int backV = verts.Count;
            verts.Add(Vector3.zero);
            int tipV  = verts.Count;
            verts.Add(tip);

            for (int j = 0; j < sides; j++)
            {
                int nj = (j + 1) % sides;
                // Each ring edge gets one triangle to the root and one to the tip, forming a
                // double pyramid.
                tris.Add(backV); tris.Add(s + nj); tris.Add(s + j);
                tris.Add(s + j); tris.Add(s + nj); tris.Add(tipV);
            }
        }

        private static void ReleaseOwned(UnityEngine.Object asset)
        {
            // Null and already-destroyed objects are skipped by Unity's overloaded null check.
            if (asset == null) return;
            // Destroy only works in play mode; DestroyImmediate is used in edit mode.
            if (Application.isPlaying) Destroy(asset); else DestroyImmediate(asset);
        }

        private void OnDestroy()
        {
            // Per-item baked meshes go first, then the shared meshes and materials.
            if (_items != null)
                foreach (var it in _items) ReleaseOwned(it.OwnedMesh);
            if (_ruinItems != null)
                foreach (var ri in _ruinItems) ReleaseOwned(ri.OwnedMesh);
            if (_skeletonMeshes != null) foreach (var m in _skeletonMeshes) ReleaseOwned(m);
            if (_structureMeshes != null) foreach (var m in _structureMeshes) ReleaseOwned(m);
            ReleaseOwned(_boulderMeshA); ReleaseOwned(_boulderMeshB);
            ReleaseOwned(_glowPocketMesh);
            if (_boneMeshes != null) foreach (var m in _boneMeshes) ReleaseOwned(m);
            if (_ruinColumnMeshes != null) foreach (var m in _ruinColumnMeshes) ReleaseOwned(m);
            if (_ruinWallMeshes != null) foreach (var m in _ruinWallMeshes) ReleaseOwned(m);
            if (_ruinArchMeshes != null) foreach (var m in _ruinArchMeshes) ReleaseOwned(m);
            ReleaseOwned(_opaqueMat); ReleaseOwned(_glowMat);
            ReleaseOwned(_ruinMat); ReleaseOwned(_ruinMatDark);
        }
    }
}
