using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The Wyrm eating. Contacts arrive from `WyrmMouth` (mouth open by definition) and from the
    /// controller's head hull (mouth open only while `WyrmMouth.Open`); the food is resolved with
    /// `Edible.FromCollider`. An open mouth swallows whole when the food fits: plain food against
    /// the stage mouth radius plus `TraitEffects.MouthRadiusBonus` (scaled by the airborne or ram
    /// fraction), machine food against the mouth's swallow aperture. A landing never swallows.
    /// Machine food that doesn't fit hits the hull instead; other food that doesn't fit is
    /// smashed for a fraction of its yield.
    /// </summary>
    public sealed class WyrmFeeding : MonoBehaviour
    {
        [SerializeField, Min(1f)] private float _swallowRadiusFraction = 1f;   // airborne contact
        [SerializeField, Min(1f)] private float _ramSwallowRadiusFraction = 1.5f; // grounded ram (whole head)

        // Machine food has a radial contact AABB (`Edible.EffectiveRadius`), which is far larger
        // than its swallow envelope. The mouth aperture must clear the envelope by this margin,
        // not the full contact footprint.
        [SerializeField, Min(1.1f)] private float _machineSwallowClearance = 1.25f;

        const float MouthSearchInterval = 0.5f;
        const float LandingVerticalSpeed = -0.5f;
        const float SlamTrauma = 0.7f;
        const float SlamWakeRadius = 12f;
        const float SlamWakeStrength = 1f;
        public const float SmashCreditFraction = 0.35f;
        const float SmashCameraTrauma = 0.5f;

        public static event Action<string, bool> Consumed;   // (targetName, wasSwallow)

        // Hitstop: a brief slow-down on a successful swallow. `Time.timeScale` drops to
        // HitstopScale and is restored on real time, not a frame count. Smashes don't slow down.
        public static bool HitstopEnabled = true;
        const float HitstopScale = 0.3f;
        const float HitstopRealSeconds = 0.09f;
        float _hitstopUntilRealtime = -1f;                  // -1 = no hitstop in flight

        IWyrmState _wyrm;
        WyrmMouth _mouth;
        float _nextMouthSearchTime;
        FollowCamera _camera;
        IWakeSystem _wake;
        ITerrain _terrain;
        bool _refsCached;
        bool _consumedThisTick;   // ONE global feeding per FixedUpdate — see FixedUpdate() below

        public static WyrmFeeding Attach(IWyrmState wyrm)
        {
            // Lives on its own root object, so it persists independently of the creature.
            var go = new GameObject("WyrmFeeding");   // deliberately NOT a child of the creature: a consumed target's Destroy would otherwise sweep up this handler too
            var feeding = go.AddComponent<WyrmFeeding>();
            feeding._wyrm = wyrm;
            if (wyrm is WyrmController controller)
            {
                // The controller is a pure mover; feeding belongs to this sibling.
                controller.HullContact += feeding.HandleHullContact;
                if (controller.Body != null)
                    WyrmWorldContacts.Ensure(controller);
            }
            return feeding;
        }

        void CacheRefs()
        {
            if (_refsCached) return;
            _refsCached = true;
            _camera = FindAnyObjectByType<FollowCamera>();
            _wake = FindAnyObjectByType<WakeSystem>();
            _terrain = FindAnyObjectByType<AshTerrainGenerator>();
        }

        void Update()
        {
            if (_wyrm == null) return;
            CacheRefs();
            // Real-time revert of the hitstop. Only restore a timeScale this component actually
            // set, never one some other system owns, and never someone else's pause.
            if (_hitstopUntilRealtime > 0f && Time.realtimeSinceStartup >= _hitstopUntilRealtime)
            {
                _hitstopUntilRealtime = -1f;
                // If something else changed timeScale during the hitstop, the value is left alone.
                if (Mathf.Approximately(Time.timeScale, HitstopScale)) Time.timeScale = 1f;
            }
            // Mouth lookup is throttled to twice a second until found; once found it is never
            // searched again, and the handler is subscribed once.
            if (_mouth == null && Time.time >= _nextMouthSearchTime)
            {
                _nextMouthSearchTime = Time.time + MouthSearchInterval;
                // The mouth is a different entity from the controller, so it is looked up
                // in the scene rather than among the controller's children.
                _mouth = FindAnyObjectByType<WyrmMouth>();
                if (_mouth != null) _mouth.OnMouthContact += HandleMouthContact;
            }
        }

        // Reset the one-feeding-per-tick gate.
        void FixedUpdate()
        {
            // FixedUpdate runs before the physics step that raises contacts, so the gate opens
            // fresh each physics tick and at most one food is consumed per step.
            _consumedThisTick = false;
        }

        void HandleMouthContact(Collider other) => HandleContact(other, mouthOpen: true);
        /// <summary>
        /// Hull contacts only count as mouth contacts while the found mouth is open; with no mouth
        /// they never swallow.
        /// </summary>
        void HandleHullContact(Collider other) => HandleContact(other, mouthOpen: _mouth != null && _mouth.Open);

        void HandleContact(Collider other, bool mouthOpen)
        {
            if (_wyrm == null || other == null) return;
            if (_consumedThisTick) return;                 // global FixedUpdate-level gate
            Edible edible = Edible.FromCollider(other);
            if (edible == null || edible.Consumed) return;
            bool airborne = _wyrm.Depth == DepthState.Airborne;
            if (edible.RequiresAirborne && !airborne) return;

            // StageMouthRadius must have an entry for every growth stage the creature can reach.
            float mouthRadius = CinderConfig.StageMouthRadius[_wyrm.GrowthStage] + TraitEffects.MouthRadiusBonus;
            float fraction = airborne ? _swallowRadiusFraction : _ramSwallowRadiusFraction;
            // Only an airborne contact falling faster than 0.5 m/s counts as a landing, which
            // rules out a swallow.
            bool landing = airborne && _wyrm.VerticalSpeed < LandingVerticalSpeed;
            float apertureRadius = _mouth != null ? _mouth.SwallowApertureRadius : 0f;
            float envelope = edible.IsMachineFood ? edible.SwallowEnvelopeRadius : edible.EffectiveRadius;
            bool swallow = mouthOpen && CanSwallowWhole(edible, apertureRadius, mouthRadius, fraction, landing);

            if (edible.IsMachineFood && !swallow)
            {
                var controller = _wyrm as WyrmController;
                // A machine that cannot be swallowed is neither eaten nor smashed; it is only
                // passed to HitHull, and only when a WyrmController is present.
                if (controller == null || (!airborne && controller.JustLanded)) return;
                if (controller.Surging && _wyrm.HeadPosition.y < other.bounds.center.y) return;
                float clearance = 1.6f * controller.StageScale01;
                Vector3 offsetToHullContact = other.ClosestPoint(_wyrm.HeadPosition) - _wyrm.HeadPosition;
                // Ignores contacts whose nearest point lies beyond the stage-scaled clearance plus
                // 0.1, e.g. stage scale 1 allows 1.7.
                if (offsetToHullContact.sqrMagnitude > (clearance + 0.1f) * (clearance + 0.1f)) return;

                bool rising = airborne
                    && _wyrm.VerticalSpeed > 0f
                    && _wyrm.VerticalSpeed > controller.ImpactSpeed * 0.45f
                    && _wyrm.HeadPosition.y < other.bounds.center.y;
                bool falling = landing
                    && -_wyrm.VerticalSpeed > controller.ImpactSpeed * 0.45f
                    && _wyrm.HeadPosition.y > other.bounds.center.y;
                // Strong rising or falling passes past the hull are left to other impact handling
                // rather than counted as a hull hit.
                if (falling || rising)
                    return;
                if (edible.HasBodyImpactFrom(controller)) return;
                controller.HitHull(other);
                return;
            }

            // Set before consuming so that re-entrant contacts in the same tick are rejected.
            _consumedThisTick = true;
            string targetName = edible.gameObject.name;
            Debug.Log($"[Feeding] {targetName}: mouth={mouthRadius:0.00} eff={edible.EffectiveRadius:0.00} "
                + $"authored={edible.Radius:0.00} aperture={apertureRadius:0.00} envelope={envelope:0.00} frac={fraction:0.00} vspeed={_wyrm.VerticalSpeed:0.00} "
                + "(" + (airborne ? "airborne" : "ram") + (landing ? ", landing" : "") + ") -> " + (swallow ? "SWALLOW" : "SMASH"));

            if (swallow)
            {
                // Hitstop starts only from normal or faster speed, so a pause or an existing
                // slow-down is never overridden.
                if (HitstopEnabled && Time.timeScale >= 1f)
                {
                    Time.timeScale = HitstopScale;
                    _hitstopUntilRealtime = Time.realtimeSinceStartup + HitstopRealSeconds;
                }

                Vector3 mouthPosition = _mouth != null ? _mouth.transform.position : edible.transform.position;
                // Yields and flags are read before ConsumeSwallow, which may tear down the edible.
                float massYield = edible.MassYield, waterYield = edible.WaterYield;
                bool victoryPrey = edible.VictoryPrey;
                edible.ConsumeSwallow(mouthPosition);
                if (victoryPrey) ScenarioDirector.ReportPreyConsumed();
                Vitals.Mass += massYield;
                Vitals.Water += waterYield * TraitEffects.FeedValueScale;
                Vitals.Eaten++;
                Consumed?.Invoke(targetName, true);
            }
            else
            {
                float massYield = edible.MassYield, waterYield = edible.WaterYield;
                Vector3 impactPos = edible.transform.position;
                bool victoryPrey = edible.VictoryPrey;
                edible.ConsumeSmash(_terrain, edible.EffectiveRadius);
                if (victoryPrey) ScenarioDirector.ReportPreyConsumed();
                // Smash credits 35%, e.g. mass yield 10 gives 3.5.
                Vitals.Mass += massYield * SmashCreditFraction;
                Vitals.Water += waterYield * SmashCreditFraction * TraitEffects.FeedValueScale;
                Vitals.Eaten++;

                if (landing)
                {
                    if (_camera != null) _camera.AddTrauma(SlamTrauma);
                    _wake?.AddSplat(impactPos, SlamWakeRadius, SlamWakeStrength);
                }
                else if (_camera != null)
                {
                    _camera.AddTrauma(SmashCameraTrauma);
                }
                Consumed?.Invoke(targetName, false);
            }
        }

        /// <summary>
        /// Plain food compares the mouth radius with the scaled food radius; machine food compares
        /// the aperture with the envelope scaled by at least 1.1. With no mouth the aperture is 0,
        /// so machine food never fits.
        /// </summary>
        bool CanSwallowWhole(Edible edible, float aperture, float contactRadius, float fraction, bool landing)
        {
            if (landing) return false;
            if (!edible.IsMachineFood) return contactRadius >= edible.EffectiveRadius * fraction;
            return aperture >= edible.SwallowEnvelopeRadius
                * Mathf.Max(1.1f, _machineSwallowClearance, fraction);
        }

        /// <summary>
        /// Lets other consumers, such as crashes, report kills through the same event and victory
        /// tally, always as non-swallows.
        /// </summary>
        public static void ReportConsumedElsewhere(string targetName, bool victoryPrey)
        {
            if (victoryPrey) ScenarioDirector.ReportPreyConsumed();
            Consumed?.Invoke(targetName, false);
        }

        void OnDestroy()
        {
            if (_mouth != null) _mouth.OnMouthContact -= HandleMouthContact;
            if (_wyrm is WyrmController controller) controller.HullContact -= HandleHullContact;
        }
    }
}
