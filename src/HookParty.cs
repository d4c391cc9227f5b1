/*
 * Spawns small parties of three settlers who walk to the wyrm, ride it, and walk back to where
 * they spawned. A hidden Spawner component checks on timers and creates parties near a
 * high-pressure glass bed or at random near the surfaced wyrm. A static live count, raised in Init
 * and lowered in OnDestroy, caps spawner parties at two. Each party runs a three-state machine:
 * Approaching, then Hooked once RiderSystem accepts the ride, then WalkingHome after EndRide or a
 * timeout, and it destroys itself at home. After every move the root is kept at the settlers'
 * centroid, so anything tracking the root follows the group.
 */
using UnityEngine;
using Cinder;

namespace Cinder
{
public sealed class HookParty : MonoBehaviour
{
    public enum EndReason { Endured, Shed, DiveKilled }

    const int SettlerCount = 3;
    const float SettlerHeight = 1.7f;
    const float HeadRadius = 0.13f;
    const float TorsoRadius = 0.22f;
    const float FootprintRadius = 0.35f;
    const float SettlerWalkSpeed = 2.2f;
    const float ScatterRadius = 1.6f;
    const float HookRange = 6f;
    const float ArriveRadius = 8f;
    const float ApproachSpeedThreshold = 0.4f;
    const float ApproachGiveUpSeconds = 75f;
    const int MaxLiveParties = 2;
    const float DragDistance = 9f;
    const float WalkHomeArriveRadius = 3f;

    /// <summary>
    /// One sideways offset per settler, indexed by settler number, so its length must match
    /// SettlerCount.
    /// </summary>
    static readonly float[] DragLateralOffsets = { -3f, 0f, 3f };
    const float ContactPeriod = 0.9f;
    const float ContactJitter = 0.15f;
    const float ContactLoudness = 0.5f;
    static readonly Color ContactTint = new Color(0.85f, 0.75f, 0.55f);

    static Material _settlerSuitMat;
    /// <summary>
    /// Shared by all parties; only SpawnNear reads it as a cap.
    /// </summary>
    static int _liveCount;

    sealed class Spawner : MonoBehaviour
    {
        Transform _parent;
        ITerrain _terrain;
        WyrmController _wyrm;
        CoilTracker _coil;
        /// <summary>
        /// Next Time.time at which each check may run.
        /// </summary>
        float _nextCoilCacheAt;
        float _nextBedCheckAt;
        float _nextWanderCheckAt;

        public void Init(Transform parent, ITerrain terrain, WyrmController wyrm)
        {
            _parent = parent;
            _terrain = terrain;
            _wyrm = wyrm;
            // The first checks wait one full base interval, unscaled by traits.
            _nextBedCheckAt = Time.time + BaseBedSpawnCheckInterval;
            _nextWanderCheckAt = Time.time + BaseWanderSpawnCheckInterval;
        }

        /// <summary>
        /// Looks up the coil at most once every 2 seconds while none is cached.
        /// </summary>
        void CacheCoil()
        {
            if (_coil != null) return;
            if (Time.time < _nextCoilCacheAt) return;
            _nextCoilCacheAt = Time.time + CoilCacheRetryInterval;
            _coil = FindAnyObjectByType<CoilTracker>();
        }

        void Update()
        {
            // Spawning pauses without a wyrm, outside sandbox, and during the terminal sequence.
            if (_wyrm == null || !ScenarioDirector.Active.Sandbox || _wyrm.TerminalSequenceActive) return;

            // Intervals are divided by this scale: a scale of 2 turns the 20 s bed check into 10
            // s, and the 0.05 floor caps it at 20 / 0.05 = 400 s.
            float cadenceScale = Mathf.Max(MinCadenceScale, TraitEffects.PressureDrawScale);
            float now = Time.time;
            // The bed timer only advances while reputation is below 3, so when reputation drops, a
            // check runs on the next frame.
            if (RunPersistence.Data.reputation < ReputationBedSuppressThreshold &&
                now >= _nextBedCheckAt)
            {
                _nextBedCheckAt = now + BaseBedSpawnCheckInterval / cadenceScale;
                CacheCoil();
                // _coil can still be null here during the retry window.
                if (_coil != null && _coil.NearestBedPressure >= BedPressureSpawnThreshold)
                {
                    var bed = FindNearestBed(_wyrm.HeadPosition, BedFindRange);
                    if (bed != null)
                        SpawnNear(bed.transform.position, SpawnNearBedRadius, SpawnNearBedRadius);
                }
            }

            if (now >= _nextWanderCheckAt)
            {
                _nextWanderCheckAt = now + BaseWanderSpawnCheckInterval / cadenceScale;
                // Each wander check has a 15% chance, and only while the wyrm is at the surface.
                if (_wyrm.Depth == DepthState.Surface && Random.value < WanderSpawnChance)
                    SpawnNear(_wyrm.HeadPosition, SpawnNearWyrmMinRadius, SpawnNearWyrmMaxRadius);
            }
        }

        void SpawnNear(Vector3 center, float minRadius, float maxRadius)
        {
            if (_liveCount >= MaxLiveParties) return;

            // Angle is uniform and radius is uniform between the bounds, so points cluster toward
            // the inner edge of the ring; height comes from center.
            float angle = Random.value * Mathf.PI * 2f;
            float radius = Random.Range(minRadius, maxRadius);
            Vector3 spawnXZ = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

            // A spot with ash shallower than 1 is dropped without a retry, and the next timed
            // check tries again.
            if (_terrain != null && _terrain.SampleAshDepth(spawnXZ.x, spawnXZ.z) < MinAshDepthForSpawn)
                return;

            Spawn(_parent, _terrain, _wyrm, spawnXZ);
        }
    }

    /// <summary>
    /// The spawner object sits under parent, and the parties it creates are placed under the same
    /// parent.
    /// </summary>
    public static void AttachSpawner(Transform parent, ITerrain terrain, WyrmController wyrm)
    {
        var go = new GameObject("HookPartySpawner");
        go.transform.SetParent(parent, false);
        var spawner = go.AddComponent<Spawner>();
        spawner.Init(parent, terrain, wyrm);
    }

    const float BaseBedSpawnCheckInterval = 20f;
    const float BaseWanderSpawnCheckInterval = 45f;
    const float MinCadenceScale = 0.05f;
    const float CoilCacheRetryInterval = 2f;
    const float BedPressureSpawnThreshold = 0.4f;
    const float BedFindRange = 40f;
    const float SpawnNearBedRadius = 18f;
    const float SpawnNearWyrmMinRadius = 40f;
    const float SpawnNearWyrmMaxRadius = 90f;
    const float WanderSpawnChance = 0.15f;
    const float MinAshDepthForSpawn = 1f;
    const float ReputationBedSuppressThreshold = 3f;

    public bool IsHooked => _state == State.Hooked;

    public ITerrain PresentationTerrain => _terrain;

    public Transform[] Settlers => _settlers;

    public static HookParty Spawn(Transform parent, ITerrain terrain, WyrmController wyrm, Vector3 spawnCenter)
    {
        var go = new GameObject("HookParty");
        go.transform.SetParent(parent, false);
        var party = go.AddComponent<HookParty>();
        party.Init(terrain, wyrm, spawnCenter);
        return party;
    }

    ITerrain _terrain;
    WyrmController _wyrm;
    Transform[] _settlers;
    Vector3 _spawnAnchor;
    State _state;
    bool _contactRegistered;
    float _approachGiveUpAt;
    /// <summary>
    /// Reused buffer so recentering allocates nothing each frame.
    /// </summary>
    readonly Vector3[] _centeringPositions = new Vector3[SettlerCount];

    void Init(ITerrain terrain, WyrmController wyrm, Vector3 spawnCenter)
    {
        _terrain = terrain;
        _wyrm = wyrm;
        _spawnAnchor = spawnCenter;
        _state = State.Approaching;
        // The approach gives up 75 seconds after spawn.
        _approachGiveUpAt = Time.time + ApproachGiveUpSeconds;
        _liveCount++;

        EnsureMaterials();

        _settlers = new Transform[SettlerCount];
        for (int i = 0; i < SettlerCount; i++)
        {
            // Settlers sit 120° apart on a 1.6-unit circle; settler 0 starts 1.6 units along +x
            // from the center.
            float angle = i / (float)SettlerCount * Mathf.PI * 2f;
            Vector3 spawnXZ = spawnCenter + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ScatterRadius;
            var settler = BuildSettlerVisual(transform);
            _settlers[i] = settler.transform;
            SnapSettler(i, spawnXZ, Vector3.forward);
        }
        // Moves the still-unplaced root onto the settlers' centroid before anything registers it.
        RecenterContact();

        if (TraitEffects.FeelWalkers)
        {
            // Registration uses the root transform, which is why the root is kept centered; the
            // flag lets OnDestroy unregister it.
            WorldRegistry.Register(transform, ContactPeriod, ContactJitter, ContactLoudness, ContactTint);
            _contactRegistered = true;
        }
    }

    static void EnsureMaterials()
    {
        // If the Lit shader is missing, nothing is cached, so each new party tries again and
        // settlers may render with a null material.
        if (_settlerSuitMat != null) return;
        var litShader = Shader.Find("Universal Render Pipeline/Lit");
        if (litShader == null)
        {
            Debug.LogError("[Cinder] URP Lit shader not found; hook-party settler materials unavailable.");
            return;
        }
        _settlerSuitMat = new Material(litShader) { name = "HookPartySuit", hideFlags = HideFlags.HideAndDontSave };
        _settlerSuitMat.SetColor("_BaseColor", new Color(0.32f, 0.24f, 0.16f));
        _settlerSuitMat.SetFloat("_Smoothness", 0.2f);
    }

    static GameObject BuildSettlerVisual(Transform parent)
    {
        var root = new GameObject("Settler");
        root.transform.SetParent(parent, false);

        // A crew model is used when available; otherwise a capsule-and-sphere figure is built.
        if (ModelLibrary.TryInstantiateCrew(root.transform, SettlerHeight, out _))
            return root;

        // 1.7 − 0.26 = 1.44; the default capsule is 2 tall, so a y-scale of 0.72 makes it 1.44
        // tall, and the head center at 1.57 puts its top at 1.7.
        float bodyHeight = SettlerHeight - 2f * HeadRadius;

        var torso = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        torso.name = "Torso";
        torso.transform.SetParent(root.transform, false);
        torso.transform.localPosition = new Vector3(0f, bodyHeight * 0.5f, 0f);
        torso.transform.localScale = new Vector3(TorsoRadius * 2f, bodyHeight * 0.5f, TorsoRadius * 2f);
        // Colliders are removed so the settlers are purely visual.
        Object.Destroy(torso.GetComponent<CapsuleCollider>());
        torso.GetComponent<MeshRenderer>().sharedMaterial = _settlerSuitMat;

        var head = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        head.name = "Head";
        Object.Destroy(head.GetComponent<Collider>());
        head.transform.SetParent(root.transform, false);
        head.transform.localPosition = new Vector3(0f, bodyHeight + HeadRadius, 0f);
        head.transform.localScale = Vector3.one * (HeadRadius * 2f);
        head.GetComponent<MeshRenderer>().sharedMaterial = _settlerSuitMat;

        return root;
    }

    void Update()
    {
        // A destroyed wyrm makes the party remove itself.
        if (_wyrm == null)
        {
            Destroy(gameObject);
            return;
        }

        switch (_state)
        {
            case State.Approaching:
                UpdateApproaching();
                break;
            case State.Hooked:
                UpdateHooked();
                break;
            case State.WalkingHome:
                UpdateWalkingHome();
                break;
        }

        RecenterContact();
    }

    void RecenterContact()
    {
        Vector3 center = PartyCenter();
        // Skips recentering when the root is already within 1e-4 units of the centroid.
        if ((center - transform.position).sqrMagnitude < 1e-8f) return;
        // Moving a parent moves its children, so world positions are saved first and restored
        // afterward, leaving the settlers where they were.
        for (int i = 0; i < _settlers.Length; i++)
            _centeringPositions[i] = _settlers[i].position;
        transform.position = center;
        for (int i = 0; i < _settlers.Length; i++)
            _settlers[i].position = _centeringPositions[i];
    }

    void UpdateApproaching()
    {
        Vector3 partyXZ = FlatXZ(PartyCenter());
        Vector3 toHead = FlatXZ(_wyrm.HeadPosition) - partyXZ;
        float dist = toHead.magnitude;

        // TryBeginRide is only called once the party is within 6 XZ units of a surfaced wyrm.
        if (dist <= HookRange && _wyrm.Depth == DepthState.Surface && RiderSystem.TryBeginRide(this))
        {
            _state = State.Hooked;
            return;
        }

        // Once the approach runs past its limit, the party heads home instead of hooking on.
        if (Time.time >= _approachGiveUpAt)
        {
            _state = State.WalkingHome;
            return;
        }

        // Within 8 units while another ride is active, the party holds position and waits.
        if (dist <= ArriveRadius && RiderSystem.RideActive)
            return;

        bool wyrmSlow = _wyrm.Depth == DepthState.Surface || _wyrm.Depth == DepthState.Shallow;
        // Settlers only walk toward a surface or shallow wyrm moving below 0.4 speed; otherwise
        // they stand still while the timeout keeps running.
        if (!wyrmSlow || _wyrm.Speed01 >= ApproachSpeedThreshold) return;

        Vector3 dir = dist > 1e-4f ? (toHead / dist) : Vector3.forward;
        Vector3 step = dir * SettlerWalkSpeed * Time.deltaTime;
        for (int i = 0; i < _settlers.Length; i++)
        {
            Vector3 p = _settlers[i].position;
            // Height is zeroed here, and SnapSettler replaces it with ground height when terrain
            // exists.
            Vector3 target = new Vector3(p.x + step.x, 0f, p.z + step.z);
            SnapSettler(i, target, dir);
        }
    }

    void UpdateHooked()
    {
        Vector3 fwd = _wyrm.HeadForward; fwd.y = 0f;
        // A near-vertical head direction falls back to the root's facing to avoid normalizing
        // zero.
        fwd = fwd.sqrMagnitude > 1e-6f ? fwd.normalized : transform.forward;
        // For a forward of +z, right is +x.
        Vector3 right = Vector3.Cross(Vector3.up, fwd);
        Vector3 head = _wyrm.HeadPosition;

        for (int i = 0; i < _settlers.Length; i++)
        {
            Vector3 lateral = right * DragLateralOffsets[i];
            // Settlers trail 9 units behind the head, at −3, 0 and +3 across, with their height
            // taken from the ground.
            Vector3 target = head - fwd * DragDistance + lateral;
            SnapSettler(i, target, fwd);
        }
    }

    void UpdateWalkingHome()
    {
        Vector3 partyXZ = FlatXZ(PartyCenter());
        Vector3 toHome = FlatXZ(_spawnAnchor) - partyXZ;
        float distSq = toHome.sqrMagnitude;
        // Arrival within 3 units of the spawn anchor ends the party, which also lowers the live
        // count.
        if (distSq <= WalkHomeArriveRadius * WalkHomeArriveRadius)
        {
            Destroy(gameObject);
            return;
        }

        Vector3 dir = toHome.normalized;
        Vector3 step = dir * SettlerWalkSpeed * Time.deltaTime;
        for (int i = 0; i < _settlers.Length; i++)
        {
            Vector3 p = _settlers[i].position;
            Vector3 target = new Vector3(p.x + step.x, 0f, p.z + step.z);
            SnapSettler(i, target, dir);
        }
    }

    public void EndRide(EndReason reason)
    {
        // A dive kill removes the party at once; other reasons send it walking home.
        if (reason == EndReason.DiveKilled)
        {
            Destroy(gameObject);
            return;
        }

        _state = State.WalkingHome;
    }

    void SnapSettler(int index, Vector3 xz, Vector3 facing)
    {
        // Without terrain, the given y is kept, which is 0 for walking steps and the spawn
        // center's y for the initial placement.
        float y = _terrain != null
            ? SurfaceAdhesion.SettledHeight(_terrain, xz.x, xz.z, FootprintRadius)
            : xz.y;
        _settlers[index].position = new Vector3(xz.x, y, xz.z);
        // A zero facing leaves the current rotation unchanged.
        if (facing.sqrMagnitude > 1e-6f)
            _settlers[index].rotation = Quaternion.LookRotation(facing, Vector3.up);
    }

    Vector3 PartyCenter()
    {
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < _settlers.Length; i++) sum += _settlers[i].position;
        return sum / _settlers.Length;
    }

    static Vector3 FlatXZ(Vector3 v) => new Vector3(v.x, 0f, v.z);

    void OnDestroy()
    {
        // Clamped so extra destroys can never push the shared count below zero.
        _liveCount = Mathf.Max(0, _liveCount - 1);
        if (_contactRegistered) WorldRegistry.Unregister(transform);
    }

    static GlassBed FindNearestBed(Vector3 from, float maxRange)
    {
        var beds = GlassBed.Live;
        GlassBed nearest = null;
        // Starting at range² drops beds beyond maxRange; a bed at an equal distance replaces the
        // earlier one, and null entries are skipped.
        float bestSqr = maxRange * maxRange;
        for (int i = 0; i < beds.Count; i++)
        {
            var bed = beds[i];
            if (bed == null) continue;
            float sqr = (bed.transform.position - from).sqrMagnitude;
            if (sqr > bestSqr) continue;
            bestSqr = sqr;
            nearest = bed;
        }
        return nearest;
    }

    enum State { Approaching, Hooked, WalkingHome }
}
}
