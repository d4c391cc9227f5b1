using UnityEngine;
namespace Cinder
{
    // Coiling Ritual: body-based quiet turning inside one living glass bed.
    public sealed class CoilTracker : MonoBehaviour
    {
        // Nearest bed must be within this horizontal range.
        public const float MaxBedRange = 40f;

        // Speed band 0.35–0.75 of mouth cap while turning counts as coiling.
        public const float SpeedBandMin = 0.35f, SpeedBandMax = 0.75f;

        // Bucketed window: only the sweep of the last 8 successive 0.25 s buckets counts —
        // as the player walks around the bed, earlier arc is forgotten.
        // This allows any direction (clockwise or CCW), any circle centre, and any start angle.
        private const float TurnWindowSeconds = 2f;   // total rolling window (8 × 0.25 s buckets)
        private const int   TurnBufferSize    = 8;    // 8 × 0.25 s = 2 s window
        private const float TurnBucketSeconds = 0.25f;

        private const float CoilWorkRate = 0.06f; // coilWork units/second of qualifying time

        // Sense registration while the bed's pressure is real and building.
        private const float SensePressureThreshold = 0.3f;
        private const float SensePeriod = 0.25f;   // jitter is disabled (visible vibration), so the
        private const float SenseJitter = 0f;      // cadence is deterministic per bed
        private const float SenseLoudnessQuantize = 0.05f; // re-register only on a meaningful loudness change
        private static readonly Color SenseTint = new Color(1f, 0.65f, 0.25f);

        // Detonation radii and payouts.
        private const float InnerBlastRadius = 8f;
        private const float OuterBlastRadius = 30f;
        private const float InnerMassLossFraction = 0.25f;
        private const float InnerTrauma = 1f;
        private const float OuterMassPayout = 30f;

        [SerializeField, Min(1f)]
        private float hatchlingTurnThresholdDeg = 90f;

        private IWyrmState _wyrm;
        private GlassBed _trackedBed;
        private int _trackedBedLastSeq;
        private bool _registered;
        private float _lastRegisteredLoudness = -1f;

        // Rolling yaw-bucket array: slot 0..TurnBufferSize-1 each hold accumulated signed
        // yaw for that 0.25 s tick. TurnSumDeg() = sum of all slots + current-bucket accum.
        // This preserves sign (direction) and total only for the last 2 s, forgetting older
        // arc when the player moves — enabling coils centred on any point in the bed.
        private readonly float[] _turnBuckets = new float[TurnBufferSize];
        private int   _turnBucketIndex;       // which slot is currently filling
        private float _turnBucketAccumDeg;    // accumulating yaw for current bucket
        private float _turnBucketTimer;       // elapsed time in current bucket
        private float _prevYawDeg;
        private bool _havePrevYaw;

        // Angular-threshold by growth stage: required turn scales with body size so growth
        // pushes the player to coil in bigger rings and beds rather than gaming the sigil
        // with tiny tight loops. Uses CinderConfig.StageTurnScale (index = GrowthStage).
        public float RequiredTurnDegrees => hatchlingTurnThresholdDeg
            * CinderConfig.StageTurnScale[Mathf.Clamp(_wyrm != null ? _wyrm.GrowthStage : 0, 0, CinderConfig.StageTurnScale.Length - 1)]
            / CinderConfig.StageTurnScale[0];

        public bool Coiling { get; private set; }
        public GlassBed TrackedBed => _trackedBed;

        public float TurnDegrees => TurnSumDeg();

        public bool DepthEligible { get; private set; }
        public bool SpeedEligible { get; private set; }
        public bool TurnEligible { get; private set; }
        public float AcceptedWork { get; private set; }

        public float NearestBedPressure { get; private set; }

        // Pressure scaled by the hush field; 1.0 when not hushed.
        public float DrawPressure => NearestBedPressure * TraitEffects.PressureDrawScale;

        public static CoilTracker Attach(IWyrmState wyrm)
        {
            var go = new GameObject("CoilTracker");
            var tracker = go.AddComponent<CoilTracker>();
            tracker._wyrm = wyrm;
            return tracker;
        }

        private void FixedUpdate()
        {
            if (_wyrm == null)
            {
                return;
            }

            // No coiling while gathering is active.
            if (ResourceGathering.Active != null)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;

            // Accumulate yaw every fixed tick regardless of eligibility.
            AccumulateTurn(_wyrm.HeadForward, dt);

            // Select nearest bed within MaxBedRange.
            GlassBed newNearest = FindNearestBed(_wyrm.HeadPosition, MaxBedRange);
            // Switching beds drops the old registration first, so only one bed is ever registered
            // by this tracker.
            if (newNearest != _trackedBed)
            {
                // Unregister from the old bed before switching.
                if (_registered && _trackedBed != null)
                {
                    WorldRegistry.Unregister(_trackedBed.transform);
                    _registered = false;
                }
                _trackedBed = newNearest;
                // The last seen sequence starts at the new bed's current value, so a detonation
                // that happened before it was tracked never pays out.
                _trackedBedLastSeq = newNearest != null ? newNearest.DetonationSeq : 0;
                // Loudness is per-bed, never lifted from the bed just left.
                _lastRegisteredLoudness = -1f;
            }

            // The first scenario widens the speed band to 0.12–0.95, in place of the usual
            // 0.35–0.75.
            bool isScenario1 = ScenarioDirector.Active.Index == 1;
            bool depthOk = _wyrm.Depth == DepthState.Shallow || _wyrm.Depth == DepthState.Surface;
            bool speedOk = _wyrm.Speed01 > (isScenario1 ? 0.12f : SpeedBandMin)
                        && _wyrm.Speed01 < (isScenario1 ? 0.95f : SpeedBandMax)
                        && !(_wyrm is WyrmController { Reversing: true });
            // The turn is summed with sign, so back-and-forth wiggles cancel out and only a net
            // arc in one direction can pass the threshold.
            bool turnOk = Mathf.Abs(TurnSumDeg()) > RequiredTurnDegrees;
            bool canCoil = _trackedBed != null && depthOk && speedOk && turnOk;

            DepthEligible = depthOk;
            SpeedEligible = speedOk;
            TurnEligible = turnOk;

            if (canCoil)
            {
                float work = dt * CoilWorkRate;
                _trackedBed.AddCoilWork(work);
                AcceptedWork += work;
            }

            // Payout follows the bed's own detonation event, so a complete detonation always pays.
            if (_trackedBed != null && _trackedBed.DetonationSeq != _trackedBedLastSeq)
            {
                _trackedBedLastSeq = _trackedBed.DetonationSeq;
                ApplyDetonationPayout(_trackedBed);
            }

            // Manage sense registration.
            UpdateSenseRegistration();
            Coiling = canCoil;

            NearestBedPressure = _trackedBed != null ? _trackedBed.Pressure : 0f;
        }

        private void UpdateSenseRegistration()
        {
            if (_trackedBed == null)
            {
                return;
            }

            // Jitter is disabled (visible vibration), so re-register only when the
            // up-ramp's loudness has shifted meaningfully — never every jitter tick.
            float loudness = _trackedBed.Pressure;
            // Above 0.3 the bed is registered; at or below it, it is unregistered. A loudness
            // change under 0.05 makes no new registration, e.g. 0.50 to 0.54 keeps the old one.
            if (loudness > SensePressureThreshold)
            {
                if (!_registered)
                {
                    WorldRegistry.Register(_trackedBed.transform, SensePeriod, SenseJitter, loudness, SenseTint);
                    _registered = true;
                    _lastRegisteredLoudness = loudness;
                }
                else if (Mathf.Abs(loudness - _lastRegisteredLoudness) >= SenseLoudnessQuantize)
                {
                    // The registry is updated by unregistering and registering again with the new
                    // loudness.
                    WorldRegistry.Unregister(_trackedBed.transform);
                    WorldRegistry.Register(_trackedBed.transform, SensePeriod, SenseJitter, loudness, SenseTint);
                    _lastRegisteredLoudness = loudness;
                }
            }
            else if (_registered)
            {
                WorldRegistry.Unregister(_trackedBed.transform);
                _registered = false;
            }
        }

        private void ApplyDetonationPayout(GlassBed bed)
        {
            float distance = Vector3.Distance(_wyrm.HeadPosition, bed.transform.position);
            // Closer than 8 units costs a quarter of mass and shakes the camera; from 8 to 30
            // inclusive grants 30 mass and one eaten count.
            if (distance < InnerBlastRadius)
            {
                Vitals.Mass = Mathf.Max(0f, Vitals.Mass * (1f - InnerMassLossFraction));
                FollowCamera cam = GetFollowCamera();
                if (cam != null)
                {
                    cam.AddTrauma(InnerTrauma);
                }
            }
            else if (distance <= OuterBlastRadius)
            {
                Vitals.Mass += OuterMassPayout;
                Vitals.Eaten += 1;
            }
            // Beyond OuterBlastRadius: nothing.
        }

        private static FollowCamera _cameraCached;
        private static FollowCamera GetFollowCamera()
        {
            if (_cameraCached == null)
            {
                _cameraCached = Object.FindAnyObjectByType<FollowCamera>();
            }
            return _cameraCached;
        }

        private static GlassBed FindNearestBed(Vector3 from, float maxRange)
        {
            var beds = GlassBed.Live;
            GlassBed best = null;
            float bestSqr = maxRange * maxRange;
            for (int i = 0; i < beds.Count; i++)
            {
                GlassBed bed = beds[i];
                if (bed == null)
                {
                    continue;
                }

                float sqr = (bed.transform.position - from).sqrMagnitude;
                // The range squared is the starting best, so a bed counts only within MaxBedRange;
                // on equal distance the later entry in the list wins.
                if (sqr <= bestSqr)
                {
                    bestSqr = sqr;
                    best = bed;
                }
            }
            return best;
        }

        // Accumulate signed yaw into the current 0.25 s bucket; every TurnBucketSeconds
        // rotate to the next ring-buffer slot, overwriting its stale data.
        private void AccumulateTurn(Vector3 headForward, float dt)
        {
            float yawRad = Mathf.Atan2(headForward.x, headForward.z);
            float yawDeg = yawRad * Mathf.Rad2Deg;

            // The first tick only records a heading, since there is no earlier yaw to compare it
            // with.
            if (_havePrevYaw)
            {
                // DeltaAngle keeps each step within -180 to 180, so crossing the ±180 wrap is not
                // read as a full turn.
                float delta = Mathf.DeltaAngle(_prevYawDeg, yawDeg);
                _turnBucketAccumDeg += delta;
            }
            _prevYawDeg = yawDeg;
            _havePrevYaw = true;

            // Leftover time carries into the next bucket, so bucket boundaries stay on the 0.25 s
            // cadence.
            _turnBucketTimer += dt;
            if (_turnBucketTimer >= TurnBucketSeconds)
            {
                _turnBucketTimer -= TurnBucketSeconds;
                // Advance the write pointer and store the finished bucket there.
                _turnBucketIndex = (_turnBucketIndex + 1) % TurnBufferSize;
                // The slot written next is the oldest one, so the ring holds the last eight
                // finished buckets plus the partial one, about 2 to 2.25 s.
                _turnBuckets[_turnBucketIndex] = _turnBucketAccumDeg;
                _turnBucketAccumDeg = 0f;
            }
        }

        // Signed total over all filled buckets + current partial bucket.
        // TurnEligible requires |TurnSumDeg()| > RequiredTurnDegrees.
        private float TurnSumDeg()
        {
            float sum = _turnBucketAccumDeg; // current partial bucket (not yet in ring)
            for (int i = 0; i < TurnBufferSize; i++)
            {
                sum += _turnBuckets[i];
            }
            return sum;
        }

        private void OnDestroy()
        {
            if (_registered && _trackedBed != null)
            {
                WorldRegistry.Unregister(_trackedBed.transform);
            }
        }
    }
}
