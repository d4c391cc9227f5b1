/*
 * Drives one non-player wyrm on the ash surface through one of three movement paths, chosen each
 * fixed step: a territorial patrol, menace, strike and return loop, a tandem wander with periodic
 * curiosity visits, or a companion sequence that leads the player and then hides. The Spawn
 * factories set territory, scale, role and flags, then call Init, which reads the combat config,
 * picks the first rim waypoint, builds a sphere chain and attaches a WyrmBody rig that takes over
 * rendering. FixedUpdate ticks timers, finds the player, picks a path and moves the private head
 * position. It then stamps the wake, writes the transform and drags the chain after the head. Hits
 * arrive through ReceiveHit, or through the sandbox contact check. They drain life, tear segments
 * and add knockback. A defeat ends in GoUnder, a timed sink, or in Die, an instant crush.
 */
using UnityEngine;

namespace Cinder
{
    // A territorial wyrm that trespassers must fear: holds a fixed home
    // territory, patrols its edge when the player is outside, RUSHES
    // (menace state) when the player's head enters, strikes when close,
    // and returns home when the player leaves. It can be rammed and bitten
    // like the player, and goes under (or is crushed) when beaten.
    public sealed class RivalWyrm : MonoBehaviour, IWyrmBodyDriver, ICombatant
    {
        // Territorial rivals defend ground; Background wyrms are tandem
        // wanderers that never fight; Companion wyrms lead the player to a
        // point or rest; Scarred wyrms are pale-hided territorial rivals.
        // Set at spawn via Role so the normal path is unchanged.
        public enum WildRole { Territorial, Background, Companion, Scarred }
        /// <summary>
        /// The spawn factories set this. Spawn picks Background for tandem and Territorial
        /// otherwise, SpawnCompanion sets Companion, and SpawnScarred overwrites it with Scarred
        /// after Init. Only Companion changes which update path FixedUpdate runs. Scarred changes
        /// only the hide tint, and the Background versus Territorial split actually follows the
        /// Tandem flag.
        /// </summary>
        public WildRole Role { get; private set; } = WildRole.Territorial;

        /// <summary>
        /// Approach, Match, Lead and Gone follow one another on their own. Rest is entered only
        /// through BeginRest, and Settled only from Rest.
        /// </summary>
        private enum CompanionPhase { Approach, Match, Lead, Gone, Rest, Settled }

        /// <summary>
        /// The territorial machine uses Patrol, Menace, Strike and Return. Only UpdateTandem sets
        /// Curious and CuriousMatch. Return has no case of its own and is handled by the default
        /// branches.
        /// </summary>
        private enum State { Patrol, Menace, Strike, Return, Curious, CuriousMatch }

        private const float PatrolExertion = 0.15f;
        private const float MenaceExertion = 0.5f;
        private const float StrikeExertion = 0.9f;

        /// <summary>
        /// Return, Patrol, Curious and CuriousMatch all fall to the default arm, so every state
        /// except Strike and Menace reports 0.15.
        /// </summary>
        public float Exertion01 => _state switch
        {
            State.Strike => StrikeExertion,
            State.Menace => MenaceExertion,
            _ => PatrolExertion,
        };

        /// <summary>
        /// Returns the raw body scale, which Spawn clamps to between 0.70 and 1.6, so this value
        /// can exceed 1.
        /// </summary>
        public float StageScale01 => _scale;

        // Strike reads as an open jaw, everything else closed. There is no
        // held charge, so Charge01 is always 0.
        public float JawOpen01 => _state == State.Strike ? 1f : 0f;
        public float Charge01 => 0f;

        // Ring-count deficit from torn segments (mirrors the player's rings).
        public int BodyRingsLost => _segmentsLost * Mathf.Max(1, SegmentLossConfig.ActiveOrDefaults().ringsPerSegment);

        public bool Menacing => _state == State.Menace;
        public bool Striking => _state == State.Strike;
        /// <summary>
        /// Formats the state, a "+ram" suffix and the knockback speed, for example "Menace+ram
        /// kb=10.0".
        /// </summary>
        public string DebugState => $"{_state}{(_ramming ? "+ram" : "")} kb={_knockbackVelocity.magnitude:0.0}";
        /// <summary>
        /// When true, ReceiveHit returns at once, CanFight is false, the sandbox contact check is
        /// skipped, and Init registers the neutral tint. Outside the companion role it also routes
        /// FixedUpdate to UpdateTandem.
        /// </summary>
        public bool Tandem { get; set; }
        public bool Hidden => _hidden;
        /// <summary>
        /// Becomes true only when the Rest phase brings the companion within 3 m of its rest point.
        /// </summary>
        public bool Settled => _companion == CompanionPhase.Settled;

        /// <summary>
        /// The Match phase lasts 12 s. The companion calls once the timer drops to 9 s, and the
        /// player's answer is triggered at 7 s.
        /// </summary>
        private const float CompanionMatchSeconds = 12f;
        /// <summary>
        /// Serves as the distance that ends Approach and as the sideways offset held during Match.
        /// The forward lead in Match is 0.3 of it, or 6 m.
        /// </summary>
        private const float CompanionMatchDistance = 20f;
        private const float CompanionLeadSpeed = 9f;
        private const float CompanionWaitSpeed = 4.5f;
        /// <summary>
        /// Once the player is more than 70 m away during Lead, speed drops from 9 to 4.5 m/s so the
        /// player can catch up.
        /// </summary>
        private const float CompanionLeadWaitDistance = 70f;
        /// <summary>
        /// Coming within 25 m of the lead target moves the companion into the Gone phase.
        /// </summary>
        private const float CompanionLeadArriveDistance = 25f;
        private const float CompanionRestOffset = 14f;
        /// <summary>
        /// LiftHead sets this as the target. The lift then eases up at 2 m/s, so it reaches 3 m in
        /// 1.5 s.
        /// </summary>
        private const float CompanionHeadLiftMeters = 3f;

        // ---- Visual construction constants -------------------------------
        // Other wyrms must read as the same family as the player: obsidian
        // scales with warm orange emissive, a 9-segment sphere chain with
        // head-to-tail 2.2 m spacing.
        private const int SegmentCount = 9;
        /// <summary>
        /// Sphere radii run linearly from 1.4 at the head to 1.4 × 0.35 = 0.49 at the tail, times
        /// the scale. At scale 1.6 the head sphere is 4.48 m across.
        /// </summary>
        private const float HeadRadius = 1.4f;
        private const float TailRadiusFraction = 0.35f;
        private const float SegmentSpacing = 2.2f;
        /// <summary>
        /// The territorial and tandem paths hold the head this far below the ash surface, and the
        /// chain uses the same depth under its bob.
        /// </summary>
        private const float SubmergeDepth = 0.9f;
        /// <summary>
        /// Each segment bobs ±0.5 m at 0.6 Hz, so one period is about 1.67 s. Segment i is offset
        /// by i × 0.6 rad, which makes the swell travel down the body.
        /// </summary>
        private const float BobAmplitude = 0.5f;
        private const float BobFrequencyHz = 0.6f;
        private const float SegmentPhaseStep = 0.6f;

        private const float PatrolSpeed = 6f;
        private const float MenaceSpeed = 11f;
        private const float ReturnSpeed = 8f;
        /// <summary>
        /// The strike backoff moves at 11 × 0.8 = 8.8 m/s.
        /// </summary>
        private const float StrikeBackoffSpeedFraction = 0.8f;
        /// <summary>
        /// Heading turns at no more than 70° per second, so a full reversal takes about 2.6 s.
        /// </summary>
        private const float TurnRateDegPerSec = 70f;
        private const float WaypointReachDist = 4f;
        /// <summary>
        /// Every waypoint advances 70° around the rim. Since 36 × 70° = 7 × 360°, the sequence
        /// repeats after 36 waypoints.
        /// </summary>
        private const float PatrolWaypointStepDeg = 70f;
        private const float BackoffAimDistance = 10f;
        private const float StrikeRange = 6f;
        private const float StrikeDamageSeconds = 45f;
        /// <summary>
        /// Besides gating the next strike, this timer sets how long the Strike state lasts, because
        /// Strike exits only when it reaches zero.
        /// </summary>
        private const float StrikeCooldownSeconds = 4f;

        private static readonly Color ObsidianColor =
            new Color(0.03f, 0.03f, 0.035f, 1f);
        private static readonly Color EmberEmissiveColor =
            new Color(0.55f, 0.09f, 0.03f, 1f);
        private static readonly Color ScarColor = new Color(0.62f, 0.6f, 0.58f);

        // Territorial-threat (red) and neutral (warm gray) tints handed to the
        // world registry: red for the territorial rival, neutral for tandem
        // and hidden/returning companions.
        private static readonly Color ThreatTint = new Color(1.0f, 0.25f, 0.2f);
        private static readonly Color NeutralTint = new Color(0.85f, 0.85f, 0.8f);

        /// <summary>
        /// Rig hide multipliers: 0.55 for an ordinary rival and 0.55 × 2.6 = 1.43 for a Scarred
        /// one, applied to every channel.
        /// </summary>
        private const float ScarredHidePale = 2.6f;
        private const float RivalHideDarken = 0.55f;

        /// <summary>
        /// A cache shared by all instances. OnDestroy never destroys it, because it outlives any
        /// single wyrm.
        /// </summary>
        private static Material _bodyMaterial;
        /// <summary>
        /// Set before the shader lookup, so after a failed lookup every later call returns null
        /// without trying again.
        /// </summary>
        private static bool _bodyMaterialBuilt;

        private State _state = State.Patrol;
        /// <summary>
        /// Starts at 0. Init's first PickNextPatrolWaypoint call advances it to 70° before any
        /// target exists.
        /// </summary>
        private float _patrolAngleDeg;
        private Vector2 _patrolTarget;
        private float _strikeCooldownTimer;

        // Live combatant state: bitten, rammed and torn like the player, with
        // its own life budget. It flees at low life against a player it can't
        // bite, and goes under on zero life or every allowed segment torn off.
        private WyrmBody _bodyRig;
        /// <summary>
        /// Filled by AttachBodyRig with the chain renderers it disables. SetHidden keeps them off,
        /// and Die turns them back on.
        /// </summary>
        private Renderer[] _segmentRenderers;
        private WyrmController _player;
        private WakeSystem _wake;
        private WyrmCombatConfig _combatCfg;
        /// <summary>
        /// Life is measured in seconds of damage: Init sets both fields to rivalLifeSeconds ×
        /// scale, and hits subtract their LifeSeconds.
        /// </summary>
        private float _lifeMax;
        private float _lifeRemaining;
        /// <summary>
        /// ReceiveHit never lets this pass rivalMaxSegmentsLost. Reaching that cap sends the rival
        /// under.
        /// </summary>
        private int _segmentsLost;
        /// <summary>
        /// Once set, FixedUpdate only counts down _underTimer, and IsAlive, CanFight and ReceiveHit
        /// all treat the wyrm as gone.
        /// </summary>
        private bool _goingUnder;
        /// <summary>
        /// Reset to 0 on entering Strike and advanced in UpdateState, it times the tell, the lunge
        /// snap and the IsBiting window.
        /// </summary>
        private float _strikeElapsed;
        private bool _coilLocked;                 // loop parked by a weapon hold
        /// <summary>
        /// Added to movement each step and decayed toward zero at 14 m/s². A 10 m/s push therefore
        /// lasts about 0.71 s.
        /// </summary>
        private UnityEngine.Vector3 _knockbackVelocity;
        private float _scale = 1f;
        private Vector3 _forward = Vector3.forward;
        private const float MinScale = 0.70f;
        public const float MaxScale = 1.6f;
        private float _sandboxContactCooldownTimer;
        /// <summary>
        /// Set only by Die. FixedUpdate returns at once while it is set, because Destroy takes
        /// effect only at the end of the frame.
        /// </summary>
        private bool _dead;
        /// <summary>
        /// In the sandbox contact check, a player charge at or above 0.5 counts as engaging, just
        /// like surging, being airborne or crash diving.
        /// </summary>
        private const float RamChargeThreshold = 0.5f;
        /// <summary>
        /// The ratio is player stage scale ÷ rival scale. From 0.85 to 1.15 both sides trade
        /// wounds, above 1.15 the rival is crushed, and below 0.85 it is outmatched.
        /// </summary>
        private const float NearParityRatioMin = 0.85f;
        private const float NearParityRatioMax = 1.15f;
        /// <summary>
        /// Both ReceiveHit and the sandbox contact check add to the same counter. A near-parity
        /// contact adds 2, so two contacts kill. An outmatched contact adds 1, so four are needed.
        /// </summary>
        private const int RivalWoundsToKill = 4;
        private const int ParityWoundsPerRam = 2;
        private const int OutmatchedWoundsPerRam = 1;
        private const float OutmatchedRamDamageSeconds = 22f;
        private int _wounds;
        private const float NearParityDamageSeconds = 20f;
        private const float SandboxContactCooldownSeconds = 1.5f;
        private const float RivalKnockbackSpeed = 10f;
        private const float RivalKnockbackDecayRate = 14f;
        /// <summary>
        /// Die adds 40 × scale to the player's mass, for example 64 for a rival at scale 1.6.
        /// </summary>
        private const float RivalMassBonusBase = 40f;
        private Vector2 _territoryCenter;
        private float _territoryRadius;
        private ITerrain _terrain;
        /// <summary>
        /// Turns on per-instance scar and tint variation. Together with the legacy damage model it
        /// also turns on the size-wins contact check.
        /// </summary>
        private bool _sandbox;

        /// <summary>
        /// This is the authoritative head position. Each update path writes it, and FixedUpdate
        /// copies it into the transform afterwards.
        /// </summary>
        private Vector3 _position;
        /// <summary>
        /// Degrees around the vertical axis. 0 faces +Z and 90 faces +X, matching YawToForward and
        /// the Atan2(x, z) calls.
        /// </summary>
        private float _yaw;

        /// <summary>
        /// Each sphere radius is multiplied by a noise-chosen factor between 0.92 and 1.08.
        /// </summary>
        private const float SegmentScaleJitterMax = 0.08f;
        private const int ScarPatchMin = 1;
        private const int ScarPatchMax = 3;
        private const float ScarBlend = 0.65f;
        private const float HideTintMax = 0.10f;
        /// <summary>
        /// The emissive multiplier goes linearly from 1.15 at the minimum scale to 0.85 at the
        /// maximum, so larger rivals glow dimmer.
        /// </summary>
        private const float EmissiveBrightYoung = 1.15f;
        private const float EmissiveDimOld = 0.85f;

        /// <summary>
        /// GoUnder sets this to underSeconds + 0.5. FixedUpdate destroys the object when it runs
        /// out.
        /// </summary>
        private float _underTimer;
        private bool _ramming;
        private float _ramTimer;
        private float _ramCooldown;
        /// <summary>
        /// A ram lasts up to 2.5 s, or until the rival leaves Menace. Either way a 4 s cooldown
        /// follows before ChooseRam can start another.
        /// </summary>
        private const float RamWindowSeconds = 2.5f;
        private const float RamCooldownSeconds = 4f;
        /// <summary>
        /// ChooseRam starts a ram only while the head is 8 to 30 m from the player's head.
        /// </summary>
        private const float RamMinDistance = 8f;
        private const float RamMaxDistance = 30f;
        private const float BiteWindowSeconds = 0.5f;
        /// <summary>
        /// Set in ReceiveHit. Nothing shown clears it. While set, playerInTerritory is always
        /// false, so the rival leaves Menace and returns home.
        /// </summary>
        private bool _fleeing;

        private Vector3 _lastWakeStampPos;
        /// <summary>
        /// Accumulates distance travelled since the last splat. UpdateWakeStamp subtracts 4 m per
        /// stamp, so any remainder carries forward.
        /// </summary>
        private float _distSinceWakeStamp;
        private const float WakeStampDistance = 4f;
        private const float WakeStampRadius = 6f;
        private const float WakeStampStrength = 0.6f;
        /// <summary>
        /// Passed as the contact period to WorldRegistry.Register, both in Init and when SetHidden
        /// shows the wyrm again.
        /// </summary>
        private const float SenseContactPeriod = 0.4f;
        private const float SenseContactLoudness = 1f;

        /// <summary>
        /// Index 0 is the head sphere. The three arrays are sized together to SegmentCount in
        /// BuildVisuals.
        /// </summary>
        private Transform[] _segments;
        private Vector3[] _segmentPositions;
        private float[] _segmentPhase;

        // Tandem wandering: idle drift with periodic curiosity visits.
        private const float TandemIntervalMinSeconds = 45f;
        private const float TandemIntervalMaxSeconds = 90f;
        private const float TandemApproachDistMin = 18f;
        private const float TandemApproachDistMax = 25f;
        private const float TandemMatchDurationMin = 8f;
        private const float TandemMatchDurationMax = 15f;
        // Lateral offset for the curious-match hold: large enough that the
        // mate never blocks the player's vision, small enough to read as a
        // parallel pass rather than a pursuit.
        private const float TandemLateralOffset = 20f;
        // Approach-phase travel speed for curiosity visits.
        private const float TandemApproachSpeed = 11f;

        /// <summary>
        /// Counts down only while the tandem mate is patrolling. A curiosity visit starts when it
        /// reaches zero and a player exists.
        /// </summary>
        private float _tandemTimer;
        private float _tandemMatchTimer;
        private float _tandemApproachRadius;
        /// <summary>
        /// Increases by one after each finished visit. The Next* noise samples use it, so every
        /// visit draws a new interval, duration and radius.
        /// </summary>
        private int _tandemCycle;
        /// <summary>
        /// Lets UpdateTandem draw the first interval lazily on its first call, after Init has set
        /// the territory that VariationSeed depends on.
        /// </summary>
        private bool _tandemInited;
        private RivalWyrm.CompanionPhase _companion = RivalWyrm.CompanionPhase.Approach;
        /// <summary>
        /// Doubles as the rest point: BeginRest overwrites it, and the Rest phase steers toward it.
        /// </summary>
        private Vector2 _leadTarget;
        private float _companionTimer;
        /// <summary>
        /// These one-shot flags make the call and the answer happen at most once. Nothing shown
        /// resets them.
        /// </summary>
        private bool _companionCalled;
        private bool _playerAnswered;
        // Companion-only submerge depth below the ash surface.
        private float _companionSubmerge = 0.9f;
        // Head-lift offset raised by LiftHead and eased toward its target.
        private float _headLift = 0f;
        private float _headLiftTarget = 0f;
        // Present-only visibility: instead of destroying the mate when it goes
        // under, the renderers are hidden and the mate unregistered from
        // WorldRegistry.
        private bool _hidden;

        // Per-body deterministic variation. A small patch of segments
        // reads as desaturated ash scars — at least one is always present
        // so a variant rival reads distinct from one screenshot — and a
        // small hide-tone shift deepens or brightens obsidian at the
        // material level.
        private static bool[] PickScarSegments(int seed)
        {
            // Picks 1 to 3 scars: 1 + |seed + 941| mod 3. For example, seed 0 gives 941 mod 3 = 2,
            // so 3 scars.
            int scarCount = ScarPatchMin +
                Mathf.Abs(seed + 941) % (ScarPatchMax - ScarPatchMin + 1);
            var rawScores = new float[SegmentCount];
            for (int i = 0; i < SegmentCount; i++)
            {
                // Every segment gets its own noise score. The sample point shifts with the index
                // and the seed, so the same seed always gives the same pattern.
                rawScores[i] = ValueNoise.Sample(
                    i * 5.3f + 2.1f, 3.4f, seed + i * 353);
            }
            var isScar = new bool[SegmentCount];
            // Greedy selection: each round marks the highest-scoring segment not yet marked.
            // Because the test is a strict greater-than, a tie goes to the lower index.
            for (int pick = 0; pick < scarCount; pick++)
            {
                int bestIdx = -1;
                float bestScore = -1f;
                for (int i = 0; i < SegmentCount; i++)
                {
                    if (isScar[i]) continue;
                    if (rawScores[i] > bestScore)
                    {
                        bestScore = rawScores[i];
                        bestIdx = i;
                    }
                }
                // Guards against no candidate being found. This cannot happen for up to 3 picks
                // among 9 segments unless a score is -1 or lower.
                if (bestIdx >= 0) isScar[bestIdx] = true;
            }
            return isScar;
        }

        // ±HideTintMax shift deepens/brightens obsidian as one body.
        private static Color ComputeHideTint(int seed)
        {
            float t01 = ValueNoise.Sample(1.7f, 4.9f, seed + 613);
            // Noise in 0..1 maps to a shift from -0.10 to +0.10.
            float signedShift = Mathf.Lerp(-HideTintMax, HideTintMax, t01);
            var c = ObsidianColor;
            // Red is scaled up and blue down by the same shift, and green stays as it is. With a
            // shift of +0.10, red becomes ×1.1 and blue ×0.9, a warmer hide.
            c.r = Mathf.Clamp01(c.r * (1f + signedShift));
            c.b = Mathf.Clamp01(c.b * (1f - signedShift));
            return c;
        }

        private static Material BuildVariationMaterial(
            Color baseColor, float emissiveMul)
        {
            // If the shader is missing, null comes back, and BuildVisuals then assigns null as
            // that segment's shared material.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; rival wyrm variation material degraded.");
                return null;
            }
            // These instance materials are kept out of the scene and out of saving, so OnDestroy
            // destroys them explicitly.
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetColor("_BaseColor", baseColor);
            mat.SetFloat("_Smoothness", 0.35f);
            mat.SetColor("_EmissionColor", EmberEmissiveColor * emissiveMul);
            // The emission keyword must be on for the URP Lit shader to use _EmissionColor.
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            return mat;
        }

        // Shared body material, built once per session.
        private static Material GetOrBuildBodyMaterial()
        {
            // Returns the cached result, null included, on every call after the first.
            if (_bodyMaterialBuilt) return _bodyMaterial;
            _bodyMaterialBuilt = true;
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; rival wyrm material degraded.");
                return null;
            }
            var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            mat.SetColor("_BaseColor", ObsidianColor);
            mat.SetFloat("_Smoothness", 0.35f);
            mat.SetColor("_EmissionColor", EmberEmissiveColor);
            mat.EnableKeyword("_EMISSION");
            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            _bodyMaterial = mat;
            return _bodyMaterial;
        }

        private static Vector3 YawToForward(float yawDeg)
        {
            // Inverse of the Atan2(x, z) heading: yaw 0 gives (0, 0, 1) and yaw 90 gives (1, 0,
            // 0).
            float rad = yawDeg * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad));
        }

        private int VariationSeed()
        {
            // Folds the territory centre into the global seed. A centre of (10, 20) adds 70 + 260
            // = 330, so rivals in different places vary differently.
            return CinderConfig.Seed
                + Mathf.RoundToInt(_territoryCenter.x * 7f)
                + Mathf.RoundToInt(_territoryCenter.y * 13f);
        }

        // -----------------------------------------------------------------
        // Rig attachment. A rival owns a WyrmBody rig: it installs as the
        // active rig on the body (disarming the legacy segment renderers),
        // reacts to combat hits, and renders at its scale.
        // -----------------------------------------------------------------
        private void AttachBodyRig(int variationSeed)
        {
            // The chain renderers are cached and switched off so only the rig draws the body.
            // Their transforms keep moving for Die and SetHidden.
            _segmentRenderers = new Renderer[_segments.Length];
            for (int i = 0; i < _segments.Length; i++)
            {
                var r = _segments[i] != null ? _segments[i].GetComponent<Renderer>() : null;
                _segmentRenderers[i] = r;
                if (r != null) r.enabled = false;
            }
            // Points the transform along the current heading before the rig is created. A zero
            // heading falls back to identity, because LookRotation needs a nonzero vector.
            transform.rotation = _forward.sqrMagnitude > 1e-8f
                ? Quaternion.LookRotation(_forward, Vector3.up)
                : Quaternion.identity;

            // The rig gets this component as its driver. It must come after the chain is built,
            // because this method reads _segments.
            _bodyRig = gameObject.AddComponent<WyrmBody>();
            _bodyRig.Init(this, _terrain);
            _bodyRig.SetTint(RigHideTint(variationSeed), RigEmberTint(variationSeed));
            // Hooks the combat system to this object. It comes last, once the rig and tints are in
            // place.
            WyrmCombat.Attach(gameObject, this);
        }

        public WyrmBody Body => _bodyRig;
        public Vector3 HeadPosition => _position;
        public Vector3 HeadForward => _forward;
        public float CombatScale => _scale;
        /// <summary>
        /// Always reports Surface. The player-in-territory test's Deep exclusion applies only to
        /// the player, never to this wyrm.
        /// </summary>
        public DepthState Depth => DepthState.Surface;
        public bool IsRamming => _ramming;
        /// <summary>
        /// True for a fixed half second after the tell. With tellSeconds 0.4, IsBiting holds from
        /// 0.4 s to 0.9 s after the strike begins.
        /// </summary>
        public bool IsBiting => _state == State.Strike && _combatCfg != null &&
                                _strikeElapsed >= _combatCfg.tellSeconds &&
                                _strikeElapsed < _combatCfg.tellSeconds + 0.5f;
        public bool IsErupting => false;
        public bool IsAlive => !_dead && !_goingUnder;
        public bool CanFight => !Tandem && !_dead && !_goingUnder;
        public void SetCoilLock(bool held) => _coilLocked = held;
        /// <summary>
        /// Returns 0 when _lifeMax is 0, which avoids a division by zero.
        /// </summary>
        public float LifeFraction => _lifeMax > 0f ? Mathf.Clamp01(_lifeRemaining / _lifeMax) : 0f;
        public int SegmentsLost => _segmentsLost;
        public bool GoingUnder => _goingUnder;

        public void ReceiveHit(in CombatHit hit)
        {
            // A gone or tandem wyrm isn't defended ground and never fights back.
            if (_dead || _goingUnder || Tandem) return;
            // Negative LifeSeconds is clamped to zero, so a hit can never restore life.
            _lifeRemaining -= Mathf.Max(0f, hit.LifeSeconds);
            if (hit.SegmentsTorn > 0 && _bodyRig != null)
            {
                // Segments torn are capped at what remains of the allowance. With a cap of 3, 2
                // already lost and 4 torn, only 1 is taken. A zero or negative remainder skips the
                // loop.
                int cap = Mathf.Max(0, _combatCfg.rivalMaxSegmentsLost);
                int take = Mathf.Min(hit.SegmentsTorn, cap - _segmentsLost);
                for (int i = 0; i < take; i++)
                {
                    _segmentsLost++;
                    // Each torn segment spawns one shed fragment at the rig's tail, at this wyrm's
                    // scale.
                    ShedFragment.Spawn(_bodyRig.TailWorldPosition, _scale, _terrain,
                        SegmentLossConfig.ActiveOrDefaults().fragmentLifetimeSeconds);
                }
            }
            // ApplyRivalKnockback fixes the direction, pointing away from hit.From. The speed is
            // then raised to the hit's own value when that exceeds the 10 m/s default.
            if (hit.KnockbackSpeed > 0f)
            {
                ApplyRivalKnockback(hit.From);
                _knockbackVelocity = _knockbackVelocity.normalized * Mathf.Max(RivalKnockbackSpeed, hit.KnockbackSpeed);
            }
            // Plays the rig's hit reaction. This happens after the life and segment changes but
            // before the defeat check.
            WyrmCombat.React(_bodyRig, in hit, _scale, _position);
            // ReceiveHit adds to the same wound counter as the sandbox contact check, so both
            // damage paths can bring the rival to its four-wound death.
            _wounds++;
            // Any hit engages the rival out of patrol.
            if (_state == State.Patrol) _state = State.Menace;
            // It only runs at low life from a player it can't bite.
            bool tooSmall =
                _combatCfg.BandFor(_scale, _player != null ? _player.CombatScale : _scale) == SizeBand.Outmatched;
            // Fleeing needs both conditions: the outmatched band against the player's combat
            // scale, or its own scale when no player exists, and life below fleeLifeFraction.
            if (tooSmall && LifeFraction < _combatCfg.fleeLifeFraction) _fleeing = true;
            // Either empty life or a fully used segment allowance sends the rival under. This
            // check runs after the hit's reaction has already played.
            if (_lifeRemaining <= 0f || _segmentsLost >= _combatCfg.rivalMaxSegmentsLost)
                GoUnder();
        }

        private void ChooseRam(WyrmController player, float distHeadToPlayer)
        {
            // Returns at once if a ram is already running or cooling down.
            if (_ramming || _ramCooldown > 0f) return;
            // A rival outmatched by the player never rams. UpdateMovement instead closes on the
            // player's body ring.
            if (_combatCfg.BandFor(_scale, player.CombatScale) == SizeBand.Outmatched) return;
            if (distHeadToPlayer < RamMinDistance || distHeadToPlayer > RamMaxDistance) return;
            _ramming = true;
            _ramTimer = RamWindowSeconds;
        }

        private void ShowLegacyRam(Vector3 fromPlayerHead, float impulse)
        {
            if (_bodyRig == null) return;
            // Uses the ring nearest the player's head, or ring 0 if the rig finds none.
            int ring = _bodyRig.NearestRing(fromPlayerHead, out int nearest, out float _) ? nearest : 0;
            // A display-only hit with no life or segment cost. It exists only to drive the rig's
            // ram reaction on the legacy path.
            var hit = new CombatHit
            {
                Verb = CombatVerb.Ram,
                Zone = WyrmBody.ZoneOfRing(ring),
                Ring = ring,
                From = fromPlayerHead,
                Impulse01 = impulse,
            };
            WyrmCombat.React(_bodyRig, in hit, _scale, _position);
        }

        // Defeated: the loop collapses and sinks, the player gains mass, and
        // the entity is destroyed once the under timer runs out.
        private void GoUnder()
        {
            // Guards against repeat calls, so the mass bonus and the unregister happen once.
            if (_goingUnder) return;
            _goingUnder = true;
            // The extra 0.5 s keeps the collapse visible a little longer than the configured under
            // time before FixedUpdate destroys the object.
            _underTimer = _combatCfg.underSeconds + 0.5f;
            _ramming = false;
            // Awards rivalKillMassBonus × scale to the player, separate from Die's fixed 40 ×
            // scale crush bonus.
            Vitals.Mass += _combatCfg.rivalKillMassBonus * _scale;
            if (_bodyRig != null)
            {
                // Releases any coil and thrash before the sink animation starts, so the body does
                // not hold a grip while going under.
                _bodyRig.Articulation.SetCoil(false, Vector3.zero, Vector3.forward, 1f);
                _bodyRig.Articulation.SetThrash(false);
                _bodyRig.Articulation.BeginUnder();
            }
            // Removed from the registry at once, while the object itself lives until _underTimer
            // runs out.
            WorldRegistry.Unregister(transform);
            Debug.Log($"[Combat] rival goes under scale={_scale:0.00} life={_lifeRemaining:0.0}s segmentsLost={_segmentsLost}");
        }

        /// <summary>
        /// Builds the rig's hide tint as a per-channel ratio to obsidian. A non-sandbox hide gives
        /// a ratio of 1 on every channel, so the result is 0.55, or 1.43 for a Scarred wyrm.
        /// </summary>
        Color RigHideTint(int variationSeed)
        {
            // Sandbox hides use the seed-shifted tint. For example, a red ×1.1 shift gives a red
            // ratio of 1.1, or 0.605 after the 0.55 multiplier.
            Color hide = _sandbox ? ComputeHideTint(variationSeed) : ObsidianColor;
            float mul = Role == WildRole.Scarred ? RivalHideDarken * ScarredHidePale : RivalHideDarken;
            return new Color(
                Ratio(hide.r, ObsidianColor.r) * mul,
                Ratio(hide.g, ObsidianColor.g) * mul,
                Ratio(hide.b, ObsidianColor.b) * mul,
                1f);
        }

        /// <summary>
        /// Each ember channel is divided by a fixed reference value and scaled by the emissive
        /// multiplier. Outside the sandbox the multiplier is 1.
        /// </summary>
        Color RigEmberTint(int variationSeed)
        {
            float emissiveMul = 1f;
            if (_sandbox)
            {
                // At scale 1.6, scaleT is 1, so the multiplier is 0.85. At 0.70 it is 1.15.
                float scaleT = Mathf.InverseLerp(MinScale, MaxScale, _scale);
                emissiveMul = Mathf.Lerp(EmissiveBrightYoung, EmissiveDimOld, scaleT);
            }
            return new Color(
                Ratio(EmberEmissiveColor.r, 1f) * emissiveMul,
                Ratio(EmberEmissiveColor.g, 0.35f) * emissiveMul,
                Ratio(EmberEmissiveColor.b, 0.08f) * emissiveMul,
                1f);
        }

        private static float Ratio(float value, float reference)
        {
            // A reference within 1e-6 of zero returns 1, which avoids a division by zero.
            return Mathf.Abs(reference) < 1e-6f ? 1f : value / reference;
        }

        // Spawns a rival with its defended territory in one call. It idles
        // at its patrol near the edge and reacts the moment the player's
        // head enters.
        public static RivalWyrm Spawn(Transform parent, ITerrain terrain,
            Vector2 territoryCenter, float territoryRadius)
            => Spawn(parent, terrain, territoryCenter, territoryRadius,
                     1f, false);

        // Scaled / sandbox-variant spawn. On-screen scale telegraphs the
        // relative power difference before an engagement.
        public static RivalWyrm Spawn(Transform parent, ITerrain terrain,
            Vector2 territoryCenter, float territoryRadius,
            float scale, bool sandbox)
            => Spawn(parent, terrain, territoryCenter, territoryRadius,
                     scale, sandbox, false);

        /// <summary>
        /// The full factory. Every other Spawn overload, and SpawnScarred, end up here.
        /// </summary>
        public static RivalWyrm Spawn(Transform parent, ITerrain terrain,
            Vector2 territoryCenter, float territoryRadius,
            float scale, bool sandbox, bool tandem)
        {
            var go = new GameObject("RivalWyrm");
            go.transform.SetParent(parent, false);
            float y = terrain.SampleAshSurface(territoryCenter.x, territoryCenter.y);
            go.transform.position = new Vector3(
                territoryCenter.x, y - 6f, territoryCenter.y);
            var rival = go.AddComponent<RivalWyrm>();
            rival._territoryCenter = territoryCenter;
            rival._territoryRadius = territoryRadius;
            // Clamps scale to between 0.70 and 1.6, so life, radii and mass bonuses stay inside
            // that range.
            rival._scale = Mathf.Clamp(scale, MinScale, MaxScale);
            rival._sandbox = sandbox;
            rival.Tandem = tandem;
            rival.Role = tandem ? WildRole.Background : WildRole.Territorial;
            // Init must come after these assignments. It reads the scale for life, the territory
            // for the first waypoint, the sandbox flag for visuals and Tandem for the registry
            // tint.
            rival.Init(terrain);
            // The voice is attached after Init, once the body exists. The companion's Match phase
            // later finds it among the children to make its call.
            RivalWyrmVoice.Attach(rival);
            return rival;
        }

        // The companion wyrm: spawns at `start` and leads the player toward
        // `leadTarget`. Visuals, body rig and combat wiring are reused as-is.
        public static RivalWyrm SpawnCompanion(Transform parent, ITerrain terrain,
            Vector2 start, Vector2 leadTarget, float scale)
        {
            var go = new GameObject("CompanionWyrm");
            go.transform.SetParent(parent, false);
            float y = terrain.SampleAshSurface(start.x, start.y);
            go.transform.position = new Vector3(start.x, y - 6f, start.y);
            var rival = go.AddComponent<RivalWyrm>();
            rival._territoryCenter = start;
            // The fixed 60 m radius only feeds the first waypoint and VariationSeed. The companion
            // path never patrols.
            rival._territoryRadius = 60f;
            rival._scale = Mathf.Clamp(scale, MinScale, MaxScale);
            rival._sandbox = false;
            // Tandem makes ReceiveHit ignore every hit and keeps the sandbox contact check off.
            rival.Tandem = true;              // engage guard: never fights
            rival.Role = WildRole.Companion;
            rival._leadTarget = leadTarget;
            rival.Init(terrain);
            RivalWyrmVoice.Attach(rival);
            return rival;
        }

        // A full-size territorial rival with a pale, scarred hide.
        public static RivalWyrm SpawnScarred(Transform parent, ITerrain terrain,
            Vector2 territoryCenter, float territoryRadius)
        {
            // Always spawns at the maximum scale with sandbox off, so the scarred look comes from
            // the hide multiplier alone, not from the seed-based variation.
            var rival = Spawn(parent, terrain, territoryCenter, territoryRadius,
                              MaxScale, false, false);
            rival.name = "ScarredWyrm";
            // Init has already tinted the rig as Territorial, so the role change needs the retint
            // that follows. Seed 0 is harmless because non-sandbox tints ignore the seed.
            rival.Role = WildRole.Scarred;
            if (rival._bodyRig != null)
                rival._bodyRig.SetTint(rival.RigHideTint(0),
                                        rival.RigEmberTint(0));
            return rival;
        }

        // Sit the companion at `approachFrom`, heading toward `restPoint`,
        // submerged, so the Rest phase carries it to the rest point and it
        // settles there. Re-presents a hidden mate first. Companion only.
        public void BeginRest(Vector3 restPoint, Vector3 approachFrom)
        {
            if (Role != WildRole.Companion) return;
            if (_hidden) SetHidden(false);
            var rp = new Vector2(restPoint.x, restPoint.z);
            var af = new Vector2(approachFrom.x, approachFrom.z);
            Vector2 dir = rp - af;
            // When the two points are less than 1 m apart, the heading falls back to +Z so
            // Normalize has a usable vector.
            if (dir.sqrMagnitude < 1f) dir = Vector2.up;   // degenerate: any heading
            dir.Normalize();
            // Teleports the head to approachFrom, 0.9 m below the ash there, and points it at the
            // rest point, so Rest starts with no turn.
            _position = new Vector3(af.x, _terrain.SampleAshSurface(af.x, af.y) - 0.9f, af.y);
            _forward = new Vector3(dir.x, 0f, dir.y);
            _yaw = Mathf.Atan2(_forward.x, _forward.z) * Mathf.Rad2Deg;
            _companionSubmerge = 0.9f;
            // Replaces whatever phase was running. Only Rest can then lead to Settled.
            _companion = CompanionPhase.Rest;
            _leadTarget = rp;
        }

        // Raises the companion's head above the surface.
        public void LiftHead()
        {
            // Ignored for every role except Companion. Nothing shown ever lowers the target again.
            if (Role == WildRole.Companion) _headLiftTarget = CompanionHeadLiftMeters;
        }

        // Present-only visibility toggle (renderers only — the entity keeps
        // its transform).
        void SetHidden(bool hidden)
        {
            // Hiding makes FixedUpdate skip all companion motion. Showing again re-registers the
            // wyrm with the neutral tint and the usual contact period.
            _hidden = hidden;
            // Includes inactive children, so every renderer flips, including the rig and the
            // disabled chain segments. While the rig is active, the chain stays disabled when shown again.
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = !hidden;
            // Showing again would otherwise re-enable the old chain renderers and draw the body
            // twice over the rig.
            if (!hidden && _bodyRig != null && _segmentRenderers != null)
                foreach (var r in _segmentRenderers) if (r != null) r.enabled = false;
            if (hidden) WorldRegistry.Unregister(transform);
            else WorldRegistry.Register(transform, SenseContactPeriod, 0f, 1f, NeutralTint);
        }

        public Vector2 TerritoryCenter => _territoryCenter;
        public float TerritoryRadius => _territoryRadius;

        private void Init(ITerrain terrain)
        {
            _terrain = terrain;
            // Takes the spawn position set by the factory, 6 m under the ash, as the starting head
            // position and the first wake-stamp reference.
            _position = transform.position;
            _forward = Vector3.forward;
            _yaw = 0f;
            _lastWakeStampPos = _position;

            _combatCfg = WyrmCombatConfig.ActiveOrDefaults();
            // For example, a rivalLifeSeconds of 60 at scale 1.6 gives 96 s of life.
            _lifeMax = _lifeRemaining = _combatCfg.rivalLifeSeconds * _scale;

            PickNextPatrolWaypoint();
            // Builds the visuals after the waypoint is picked. BuildVisuals ends by attaching the
            // rig, which reads _forward, still +Z at this point.
            BuildVisuals();
            WorldRegistry.Register(transform, SenseContactPeriod, 0f, 1f,
                                   Tandem ? NeutralTint : ThreatTint);
        }

        private void OnDestroy()
        {
            // Unregistering runs even if GoUnder, Die or SetHidden already did it.
            WorldRegistry.Unregister(transform);
            // Only the per-instance sandbox materials are destroyed. The shared static body
            // material stays for other wyrms.
            if (_sandboxNormalMat != null) Destroy(_sandboxNormalMat);
            if (_sandboxScarMat != null) Destroy(_sandboxScarMat);
        }

        private void FixedUpdate()
        {
            if (_dead) return;
            float dt = Time.fixedDeltaTime;

            // Going under: hold still while the loop collapses visibly,
            // then vanish.
            if (_goingUnder)
            {
                // While going under, nothing else runs: no movement, timers, wake or chain
                // updates.
                _underTimer -= dt;
                if (_underTimer <= 0f) Destroy(gameObject);
                return;
            }

            // Cooldowns tick down before any state logic, so this step's decisions see the reduced
            // values.
            if (_strikeCooldownTimer > 0f) _strikeCooldownTimer -= dt;
            if (_sandboxContactCooldownTimer > 0f) _sandboxContactCooldownTimer -= dt;
            if (_ramCooldown > 0f) _ramCooldown -= dt;
            if (_ramming)
            {
                _ramTimer -= dt;
                // A ram also ends as soon as the state leaves Menace, for example on entering
                // Strike, and a cooldown starts either way.
                if (_ramTimer <= 0f || _state != State.Menace)
                {
                    _ramming = false;
                    _ramCooldown = RamCooldownSeconds;
                }
            }

            // The player lookup is cached. It is repeated only while no player reference is held.
            var player = CachedPlayer();
            bool playerInTerritory = false;
            Vector3 playerHeadPos = Vector3.zero;
            float distHeadToPlayer = float.MaxValue;

            if (player != null)
            {
                playerHeadPos = player.HeadPosition;
                var playerHead2D = new Vector2(playerHeadPos.x, playerHeadPos.z);
                // The territory test is two-dimensional and uses the player's head. A deep player,
                // or a rival that is fleeing, never counts as in territory.
                playerInTerritory =
                    Vector2.Distance(playerHead2D, _territoryCenter) <= _territoryRadius &&
                    player.Depth != DepthState.Deep && !_fleeing;
                distHeadToPlayer = Vector3.Distance(_position, playerHeadPos);
            }

            // The sandbox contact check runs only for non-tandem sandbox rivals on the legacy
            // damage model. It returns true only after Die, which ends this step.
            if (_sandbox && !Tandem && _combatCfg.legacyDamageModel &&
                UpdateSizeWinsCombat(player, distHeadToPlayer)) return;

            if (Role == RivalWyrm.WildRole.Companion)
            {
                // Hidden = submerged and gone; only UpdateCompanion moves it.
                if (_hidden) return;
                // A hidden companion skips everything below, so its transform and chain are not
                // updated while it is hidden.
                UpdateCompanion(dt, player, playerHeadPos);
            }
            else if (Tandem)
                UpdateTandem(dt, player, playerHeadPos);
            else
            {
                // The state is decided before movement, so a transition made here already steers
                // this step.
                UpdateState(player, playerInTerritory, distHeadToPlayer, playerHeadPos);
                UpdateMovement(dt, playerHeadPos);
                // Resolves basalt collision from the last written transform position to the new
                // head position, with a radius of 1.6 × scale. Only the territorial path gets
                // this.
                _position = BasaltCollision.Move(transform.position, _position, MaxScale * _scale);
            }

            UpdateWakeStamp();

            // A zero heading keeps the previous rotation, because LookRotation needs a nonzero
            // vector.
            transform.SetPositionAndRotation(_position,
                _forward.sqrMagnitude > 1e-8f
                    ? Quaternion.LookRotation(_forward, Vector3.up)
                    : transform.rotation);
            // Runs after the head is final, so the chain follows this step's position.
            UpdateVisualChain();
        }

        private void UpdateState(WyrmController player,
            bool playerInTerritory, float distHeadToPlayer, Vector3 playerHeadPos)
        {
            switch (_state)
            {
                case State.Patrol:
                    if (playerInTerritory)
                    {
                        _state = State.Menace;
                    }
                    break;

                case State.Menace:
                    if (!playerInTerritory)
                    {
                        _state = State.Return;
                        break;
                    }
                    {
                        // Legacy model strikes at a flat 6 m; otherwise the
                        // reach scales with the bite range, 6 m as the floor.
                        float biteEntryRange = _combatCfg.legacyDamageModel
                            ? 6f
                            : Mathf.Max(6f, _combatCfg.biteRange * _scale + 2f);
                        // Strikes only when the cooldown is done and the player's head is within
                        // entry range. Out of range, the non-legacy model may start a ram instead.
                        if (_strikeCooldownTimer <= 0f &&
                            distHeadToPlayer <= biteEntryRange)
                        {
                            if (_combatCfg.legacyDamageModel)
                            {
                                // On the legacy model, damage lands on strike entry. The
                                // first-contact tear is spent only if the segment bite actually
                                // succeeds.
                                if (TeachingChecklist.FirstContactTearArmed)
                                {
                                    // First Contact: the one bite that lands lands
                                    // well — a real ring tear, limited and readable.
                                    if (player.TakeSegmentBite(_position))
                                        TeachingChecklist.ConsumeFirstContactTear();
                                }
                                else
                                {
                                    // The legacy model deals a flat 45 s wound, the same value as
                                    // StrikeDamageSeconds.
                                    player.TakeWound(45f, _position,
                                        "Struck by a territorial wyrm");
                                }
                            }
                            // The 4 s cooldown also times the Strike state, which ends when it
                            // expires.
                            _strikeCooldownTimer = StrikeCooldownSeconds;
                            _strikeElapsed = 0f;
                            _ramming = false;
                            _state = State.Strike;
                            // Begins the rig lunge. On the non-legacy path the lunge is snapped
                            // when the tell elapses.
                            if (_bodyRig != null) _bodyRig.Articulation.BeginLunge();
                        }
                        else if (!_combatCfg.legacyDamageModel && player != null)
                        {
                            // The non-legacy model has no direct strike damage here. Between
                            // strikes it tries to start a ram instead.
                            ChooseRam(player, distHeadToPlayer);
                        }
                    }
                    break;

                case State.Strike:
                    // Time is added before the snap check, so the check below can see the step
                    // that crosses tellSeconds.
                    _strikeElapsed += Time.fixedDeltaTime;
                    // Fires on exactly one step: elapsed time has reached tellSeconds but was
                    // below it before this step's increment, and the lunge is still running.
                    if (_bodyRig != null &&
                        _strikeElapsed >= _combatCfg.tellSeconds &&
                        _bodyRig.Articulation.Lunge01 > 0f &&
                        _strikeElapsed - Time.fixedDeltaTime < _combatCfg.tellSeconds)
                        _bodyRig.Articulation.SnapLunge();   // crash into the bite
                    if (_strikeCooldownTimer <= 0f)
                    {
                        // After the cooldown, the rival resumes Menace if the player is still
                        // inside, otherwise it returns home.
                        _state = playerInTerritory ? State.Menace : State.Return;
                    }
                    break;

                default:
                    // Covers Return. Re-entry by the player takes priority over going home.
                    if (playerInTerritory)
                    {
                        _state = State.Menace;
                        break;
                    }
                    var distFromHome = Vector2.Distance(
                        new Vector2(_position.x, _position.z), _territoryCenter);
                    // Once within 4 m of the centre, the rival goes back to patrolling the rim.
                    if (distFromHome <= 4f)
                    {
                        _state = State.Patrol;
                    }
                    break;
            }
        }

        // When set the rival holds still — no pursuit, no ramming — but
        // still takes knockback.
        public bool BenchHold { get; set; }

        // Provokes a benched rival: its territory grows to at least the
        // given radius.
        public void BenchProvoke(float territoryRadius)
        {
            // Can only grow the territory, never shrink it.
            _territoryRadius = Mathf.Max(_territoryRadius, territoryRadius);
        }

        private void UpdateMovement(float dt, Vector3 playerHeadPos)
        {
            // Only this method reads BenchHold, so UpdateState keeps running while the rival is
            // held. The body drifts only with decaying knockback and stays 0.9 m under the ash.
            if (BenchHold)
            {
                _position += _knockbackVelocity * dt;
                _knockbackVelocity = Vector3.MoveTowards(
                    _knockbackVelocity, Vector3.zero, RivalKnockbackDecayRate * dt);
                _position.y = _terrain.SampleAshSurface(_position.x, _position.z) - SubmergeDepth;
                return;
            }
            Vector3 target;
            float speed;

            switch (_state)
            {
                case State.Patrol:
                    // Arrival within 4 m advances to the next rim waypoint, 70° further around.
                    if (Vector2.Distance(new Vector2(_position.x, _position.z),
                                          _patrolTarget) <= 4f)
                        PickNextPatrolWaypoint();
                    target = new Vector3(_patrolTarget.x, 0f, _patrolTarget.y);
                    speed = PatrolSpeed;
                    // First Contact, haul-road beat: the rival heads for the
                    // nearest live convoy crawler, racing the player to it.
                    var seq = FirstContactSequence.Active;
                    // Diverts the patrol only during the haul-road beat, and only while the
                    // player's head is within 150 m.
                    if (seq != null && seq.Current == FirstContactSequence.Beat.HaulRoad &&
                        Vector3.Distance(_position, playerHeadPos) < 150f)
                    {
                        Edible prey = null;
                        float best = float.PositiveInfinity;
                        // Considers only the sequence's machines at indices 4 and 5, skipping any
                        // already cleared, and chases the nearer one.
                        for (int i = 4; i < 6; i++)
                        {
                            var m = seq.Machines[i];
                            if (FirstContactSequence.Cleared(m)) continue;
                            float dMachine = Vector3.Distance(_position, m.transform.position);
                            if (dMachine < best) { best = dMachine; prey = m; }
                        }
                        if (prey != null)
                        {
                            target = prey.transform.position;
                            target.y = 0f;
                            // The rival consumes the crawler with the same smash
                            // the player uses and reports the prey consumed.
                            if (best < prey.EffectiveRadius + 3f)
                            {
                                prey.ConsumeSmash(_terrain, prey.EffectiveRadius);
                                ScenarioDirector.ReportPreyConsumed();
                                Debug.Log("[FirstContact] Rival took supply crawler; roster credited without player yield");
                            }
                        }
                    }
                    break;

                case State.Menace:
                {
                    // Close on the player's head; against a player it can't
                    // out-band, close on the player's digest ring instead.
                    Vector3 closeTarget = playerHeadPos;
                    if (!_combatCfg.legacyDamageModel && _player != null &&
                        _player.Body != null &&
                        _combatCfg.BandFor(_scale, _player.CombatScale) ==
                            SizeBand.Outmatched)
                    {
                        // An outmatched rival steers toward ring 42 of the player's body instead
                        // of the head.
                        closeTarget = _player.Body.RingCenter(42);
                    }
                    target = new Vector3(closeTarget.x, 0f, closeTarget.z);
                    // A running ram multiplies the menace speed by the configured ram speed
                    // multiplier.
                    speed = MenaceSpeed *
                        (_ramming ? _combatCfg.rivalRamSpeedMul : 1f);
                    break;
                }

                case State.Strike:
                    // During the tell, the target is the player's head, so the turn keeps the jaw
                    // facing the player.
                    if (!_combatCfg.legacyDamageModel &&
                        _strikeElapsed < _combatCfg.tellSeconds)
                    {
                        // Telegraph: stop and face the player while they read it.
                        target = new Vector3(playerHeadPos.x, 0f, playerHeadPos.z);
                        speed = MenaceSpeed;
                    }
                    else
                    {
                        // Backoff after the strike: move away from the player.
                        var awayFromPlayer = new Vector3(
                            _position.x - playerHeadPos.x, 0f, _position.z - playerHeadPos.z);
                        // When the head sits almost on top of the player, the rival backs off
                        // along its own heading, because the away vector would be too short to
                        // normalize.
                        var backoffDir = awayFromPlayer.sqrMagnitude > 1e-4f
                            ? awayFromPlayer.normalized
                            : new Vector3(_forward.x, 0f, _forward.z);
                        // Aims 10 m out along the backoff direction. Only the direction matters
                        // here, since the speed is fixed.
                        target = _position + backoffDir * BackoffAimDistance;
                        speed = MenaceSpeed * StrikeBackoffSpeedFraction;
                    }
                    break;

                default:
                    target = new Vector3(_territoryCenter.x, 0f, _territoryCenter.y);
                    speed = ReturnSpeed;
                    break;
            }

            // Targets are flattened to the horizontal plane, so heights never affect steering.
            Vector3 forwardDelta = target - new Vector3(_position.x, 0f, _position.z);
            if (forwardDelta.sqrMagnitude > 1e-6f)
            {
                float desiredYaw = Mathf.Atan2(forwardDelta.x, forwardDelta.z) * Mathf.Rad2Deg;
                // The turn is limited to 70° per second times dt. MoveTowardsAngle takes the
                // shorter way across the ±180° wrap.
                _yaw = Mathf.MoveTowardsAngle(_yaw, desiredYaw, TurnRateDegPerSec * dt);
            }
            _forward = YawToForward(_yaw);

            // A weapon hold cuts travel speed to 30%, but knockback still applies at full
            // strength.
            if (_coilLocked) speed *= 0.3f;
            _position += (_forward * speed + _knockbackVelocity) * dt;
            _knockbackVelocity = Vector3.MoveTowards(
                _knockbackVelocity, Vector3.zero, RivalKnockbackDecayRate * dt);
            float surfaceY = _terrain.SampleAshSurface(_position.x, _position.z);
            // Depth is forced from the sampled surface every step, so neither knockback nor
            // steering ever changes the height.
            _position.y = surfaceY - SubmergeDepth;
        }

        // ---- Tandem wandering -----------------------------------------------
        // Runs in place of the full state machine for tandem pairs: idle
        // patrol drift with periodic curiosity visits — the mate approaches
        // the player, lingers alongside briefly, then resumes patrol.
        private float NextTandemInterval()
        {
            // A noise value of 0.5 gives 67.5 s between visits. The per-wyrm seed offset keeps
            // pairs from visiting in lockstep.
            float r = ValueNoise.Sample(_tandemCycle * 11.3f + 4.2f, 2.7f,
                VariationSeed() + 8171);
            return Mathf.Lerp(TandemIntervalMinSeconds, TandemIntervalMaxSeconds, r);
        }

        private float NextTandemMatchDuration()
        {
            // A noise value of 0.5 gives an 11.5 s lingering period.
            float r = ValueNoise.Sample(_tandemCycle * 7.9f + 1.1f, 3.3f,
                VariationSeed() + 9203);
            return Mathf.Lerp(TandemMatchDurationMin, TandemMatchDurationMax, r);
        }

        private float NextTandemApproachRadius()
        {
            // A noise value of 0.5 gives a 21.5 m approach radius.
            float r = ValueNoise.Sample(_tandemCycle * 5.1f + 2.9f, 1.7f,
                VariationSeed() + 5527);
            return Mathf.Lerp(TandemApproachDistMin, TandemApproachDistMax, r);
        }

        private void UpdateTandem(float dt, WyrmController player,
            Vector3 playerHeadPos)
        {
            // The interval is drawn on the first call, not in Init, and then only after each
            // visit.
            if (!_tandemInited)
            {
                _tandemTimer = NextTandemInterval();
                _tandemInited = true;
            }

            Vector3 target;
            float speed;

            switch (_state)
            {
                case State.Curious:
                    // Approach until within the curiosity radius.
                    target = playerHeadPos;
                    speed = TandemApproachSpeed;

                    // Horizontal distance only. The vertical gap between the two heads is ignored.
                    float distFromPlayer = Vector3.Distance(
                        new Vector3(_position.x, 0f, _position.z),
                        new Vector3(playerHeadPos.x, 0f, playerHeadPos.z));

                    // Without a player, the approach ends at once and moves straight to the linger
                    // phase.
                    if (player == null || distFromPlayer <= _tandemApproachRadius)
                    {
                        _state = State.CuriousMatch;
                        _tandemMatchTimer = NextTandemMatchDuration();
                    }
                    break;

                case State.CuriousMatch:
                    // Hold a lateral offset from the player heading, never
                    // blocking vision or pursuing.
                    Vector3 pHeading = player != null
                        ? player.HeadForward : _forward;
                    // Up crossed with the heading gives the player's right, so the mate holds a
                    // point 20 m to the player's right.
                    Vector3 lateral = Vector3.Cross(Vector3.up, pHeading).normalized;
                    target = playerHeadPos + lateral * TandemLateralOffset;
                    speed = TandemApproachSpeed;

                    // When the linger runs out, the next cycle's values and a new patrol interval
                    // are drawn together.
                    _tandemMatchTimer -= dt;
                    if (_tandemMatchTimer <= 0f)
                    {
                        _state = State.Patrol;
                        _tandemCycle++;
                        _tandemTimer = NextTandemInterval();
                    }
                    break;

                default: // Patrol — reuse the patrol waypoint cycle
                    if (Vector2.Distance(new Vector2(_position.x, _position.z),
                                          _patrolTarget) <= 4f)
                        PickNextPatrolWaypoint();
                    target = new Vector3(_patrolTarget.x, 0f, _patrolTarget.y);
                    speed = PatrolSpeed;

                    // The countdown keeps running without a player but waits at zero or below
                    // until one exists.
                    _tandemTimer -= dt;
                    if (player != null && _tandemTimer <= 0f)
                    {
                        _state = State.Curious;
                        _tandemApproachRadius = NextTandemApproachRadius();
                    }
                    break;
            }

            Vector3 forwardDelta = target - new Vector3(_position.x, 0f, _position.z);
            if (forwardDelta.sqrMagnitude > 1e-6f)
            {
                float desiredYaw = Mathf.Atan2(forwardDelta.x, forwardDelta.z) * Mathf.Rad2Deg;
                _yaw = Mathf.MoveTowardsAngle(_yaw, desiredYaw, TurnRateDegPerSec * dt);
            }
            _forward = YawToForward(_yaw);
            // The tandem path adds no knockback and no basalt collision, only steered travel at a
            // fixed depth.
            _position += _forward * speed * dt;
            float surfaceY = _terrain.SampleAshSurface(_position.x, _position.z);
            _position.y = surfaceY - SubmergeDepth;
        }

        // ---- Companion ------------------------------------------------------
        // Approach the player, match alongside them for a while (calling and
        // hearing the player's answer), then lead toward the target point and
        // dive out of sight there. BeginRest instead drives it to a rest point
        // where it settles and holds still.
        private void UpdateCompanion(float dt, WyrmController player,
            Vector3 playerHeadPos)
        {
            // By default the companion stays where it is with zero speed, which is what an
            // Approach phase with no player keeps.
            Vector3 target = _position;
            float speed = 0f;
            Vector2 pos2 = new Vector2(_position.x, _position.z);
            // A missing player gives an infinite distance. In Lead this reads as "far behind" and
            // selects the waiting speed.
            float distToPlayer = player != null
                ? Vector2.Distance(pos2, new Vector2(playerHeadPos.x, playerHeadPos.z))
                : float.MaxValue;

            switch (_companion)
            {
                case RivalWyrm.CompanionPhase.Approach:
                    if (player != null)
                    {
                        target = playerHeadPos;     // close to ~20 m of the player
                        speed = TandemApproachSpeed;
                        // Match begins as soon as the horizontal gap is 20 m or less.
                        if (distToPlayer <= CompanionMatchDistance)
                        {
                            _companion = RivalWyrm.CompanionPhase.Match;
                            _companionTimer = CompanionMatchSeconds;
                        }
                    }
                    break;

                case RivalWyrm.CompanionPhase.Match:
                    Vector3 pHeading = player != null ? player.HeadForward : _forward;
                    pHeading.y = 0f;
                    // When the heading is nearly vertical or zero, the companion's own heading is
                    // used, so the cross product below stays well defined.
                    if (pHeading.sqrMagnitude < 1e-4f) pHeading = _forward;
                    Vector3 lateral = Vector3.Cross(Vector3.up, pHeading.normalized);
                    // The target is 20 m to the player's right and 6 m ahead, so the companion
                    // runs alongside and slightly in front.
                    target = playerHeadPos + lateral * CompanionMatchDistance
                           + pHeading.normalized * (CompanionMatchDistance * 0.3f);
                    speed = TandemApproachSpeed;

                    // Follow the player's depth, but stay clear of the
                    // terrain floor by the head radius at this scale.
                    float playerSubmerge = player != null
                        ? Mathf.Max(0f, player.DepthMeters) : 0f;
                    float basaltDepthAtMe =
                        _terrain.SampleAshDepth(_position.x, _position.z);
                    // The deepest allowed submerge is the ash depth minus the scaled head radius,
                    // never less than 0.9. With ash depth 5 and scale 1, that is 3.6.
                    float maxSubmerge =
                        Mathf.Max(0.9f, basaltDepthAtMe - HeadRadius * _scale);
                    // Eases toward the player's depth within those limits at 6 m/s. A player at 8
                    // m against a 3.6 m cap settles at 3.6.
                    _companionSubmerge = Mathf.MoveTowards(_companionSubmerge,
                        Mathf.Clamp(playerSubmerge, 0.9f, maxSubmerge), 6f * dt);

                    _companionTimer -= dt;
                    // One call 3 s into the match window; the player's answer
                    // follows 2 s later.
                    if (!_companionCalled && _companionTimer <= CompanionMatchSeconds - 3f)
                    {
                        _companionCalled = true;
                        // Calls through the voice attached at spawn. If none is found, nothing
                        // happens, but the flag is still set, so no later call is made.
                        GetComponentInChildren<RivalWyrmVoice>()?.Call();
                    }
                    if (_companionCalled && !_playerAnswered &&
                        _companionTimer <= CompanionMatchSeconds - 5f)
                    {
                        _playerAnswered = true;
                        // Triggers the player's answer 2 s after the call. The flag is set even if
                        // no player voice is found.
                        WyrmVoice.Find(player)?.AnswerCall();
                    }
                    if (_companionTimer <= 0f) _companion = RivalWyrm.CompanionPhase.Lead;
                    break;

                case RivalWyrm.CompanionPhase.Lead:
                    target = new Vector3(_leadTarget.x, 0f, _leadTarget.y);
                    // Slows down when the player falls far behind.
                    speed = distToPlayer > CompanionLeadWaitDistance
                        ? CompanionWaitSpeed : CompanionLeadSpeed;
                    // During Lead, the submerge eases back to 0.9 m at 4 m/s, returning the
                    // companion toward the surface.
                    _companionSubmerge = Mathf.MoveTowards(_companionSubmerge, 0.9f, 4f * dt);
                    if (Vector2.Distance(pos2, _leadTarget) <= CompanionLeadArriveDistance)
                    {
                        _companion = RivalWyrm.CompanionPhase.Gone;
                        // Gone lasts 2.5 s.
                        _companionTimer = 2.5f;
                    }
                    break;

                case RivalWyrm.CompanionPhase.Gone:
                    // Drive on past the target and submerge, then hide.
                    target = _position + _forward * 10f;
                    // Gone drives on at 6 m/s while sinking at 6 m/s, about 15 m deeper over the
                    // 2.5 s.
                    speed = PatrolSpeed;
                    _companionSubmerge += 6f * dt;
                    _companionTimer -= dt;
                    // The return skips this step's height and head-lift update. After that,
                    // FixedUpdate's hidden check stops all companion motion.
                    if (_companionTimer <= 0f) { SetHidden(true); return; }   // present-only: hide, not destroy
                    break;

                case RivalWyrm.CompanionPhase.Rest:
                    // Travel to the rest point, slowing as it closes in, and
                    // settle on arrival.
                    Vector3 restTarget = new Vector3(_leadTarget.x, 0f, _leadTarget.y);
                    target = restTarget;
                    float dHandoff = Vector2.Distance(pos2, new Vector2(restTarget.x, restTarget.z));
                    // Speed scales with distance: 8 m/s at 30 m or more, falling to 1.5 m/s near
                    // the point. At 15 m it is 4.75 m/s.
                    speed = Mathf.Lerp(1.5f, 8f, Mathf.Clamp01(dHandoff / 30f));
                    // Settles within 3 m, leaving the remaining gap where it is.
                    if (dHandoff <= 3f) _companion = RivalWyrm.CompanionPhase.Settled;
                    break;

                case RivalWyrm.CompanionPhase.Settled:
                    // Stationary: no motion at all.
                    speed = 0f;
                    // A settled companion does not move horizontally, but its height still follows
                    // the ash surface and the head lift below.
                    break;
            }

            // Turning and travel happen only while moving, so a stationary companion keeps its
            // heading.
            if (speed > 0f)
            {
                Vector3 forwardDelta = target - new Vector3(_position.x, 0f, _position.z);
                forwardDelta.y = 0f;
                if (forwardDelta.sqrMagnitude > 1e-6f)
                {
                    float desiredYaw = Mathf.Atan2(forwardDelta.x, forwardDelta.z) * Mathf.Rad2Deg;
                    _yaw = Mathf.MoveTowardsAngle(_yaw, desiredYaw, TurnRateDegPerSec * dt);
                }
                _forward = YawToForward(_yaw);
                _position += _forward * speed * dt;
            }
            // Head lift eases toward its target at 2 m/s.
            _headLift = Mathf.MoveTowards(_headLift, _headLiftTarget, 2f * dt);
            // The height combines the surface, the companion's own submerge depth and the head
            // lift, unlike the fixed 0.9 m depth of the other paths.
            float surfaceY = _terrain.SampleAshSurface(_position.x, _position.z);
            _position.y = surfaceY - _companionSubmerge + _headLift;
        }

        // ---- Size-wins crush ------------------------------------------------
        // Brawl when comparable; win by huge margin. 0.85-1.15 = trade
        // wounds; above 1.15 the player crushes the rival instantly.
        private bool UpdateSizeWinsCombat(WyrmController player, float distHeadToPlayer)
        {
            // The 1.5 s cooldown allows at most one contact per window.
            if (player == null || _sandboxContactCooldownTimer > 0f) return false;
            // Contact needs the player's head within 6 m of this head.
            if (distHeadToPlayer > 6f) return false;
            bool engages = player.Surging || player.Charge01 >= RamChargeThreshold ||
                           player.Depth == DepthState.Airborne ||
                           player.CrashDiving;
            if (!engages) return false;

            _sandboxContactCooldownTimer = SandboxContactCooldownSeconds;
            // Uses the player's stage scale from the config table, not CombatScale, for the ratio.
            float playerScale = CinderConfig.StageBodyScale[player.GrowthStage];
            float ratio = playerScale / _scale;
            // For example, a player at 1.5 against a rival at 1.2 gives a ratio of 1.25, so the
            // rival is crushed at once.
            if (ratio > NearParityRatioMax) { Die(); return true; }

            // A player at 1.0 against 1.1 gives 0.91: near parity, 2 wounds and a 20 s wound to
            // the player. A player at 0.7 against 1.2 gives 0.58: outmatched, 1 wound and 22 s.
            bool nearParity = ratio >= NearParityRatioMin;
            _wounds += nearParity ? ParityWoundsPerRam : OutmatchedWoundsPerRam;
            player.TakeWound(nearParity ? 20f : OutmatchedRamDamageSeconds,
                             _position, "Rammed by a territorial wyrm");
            // Knocks this rival away from the player's head. The legacy ram reaction then plays at
            // impulse 0.8 for parity or 0.5 when outmatched.
            ApplyRivalKnockback(player.HeadPosition);
            ShowLegacyRam(player.HeadPosition, nearParity ? 0.8f : 0.5f);
            // Returns true only after Die, telling FixedUpdate to stop this step.
            if (_wounds >= RivalWoundsToKill) { Die(); return true; }
            return false;
        }

        // The rival recoils from an impact, directed away from its origin.
        private void ApplyRivalKnockback(Vector3 fromWorldPos)
        {
            Vector3 horizontalDir = _position - fromWorldPos;
            horizontalDir.y = 0f;
            // If the source is at the head's own horizontal position, the push goes straight
            // backward.
            var dir = horizontalDir.sqrMagnitude > 1e-6f
                ? horizontalDir.normalized
                : -_forward;
            _knockbackVelocity = dir * RivalKnockbackSpeed;
        }

        // Crushed: grant the mass bonus, drop the rig, re-show the segment
        // chain with colliders, burst into debris and destroy the entity.
        private void Die()
        {
            // Set first, so FixedUpdate ignores this object until the destroy at the end of the
            // frame.
            _dead = true;
            Vitals.Mass += RivalMassBonusBase * _scale;
            if (_bodyRig != null)
            {
                // Removes the rig along with the mesh filter and renderer on this same object, so
                // only the restored sphere chain remains to break apart.
                Destroy(_bodyRig);
                var rigFilter = GetComponent<MeshFilter>();
                if (rigFilter != null) Destroy(rigFilter);
                var rigRenderer = GetComponent<MeshRenderer>();
                if (rigRenderer != null)
                {
                    rigRenderer.enabled = false;
                    Destroy(rigRenderer);
                }
                _bodyRig = null;
            }
            if (_segmentRenderers != null)
            {
                // Turns back on the chain renderers that AttachBodyRig switched off, so
                // SmashDebris has visible pieces.
                for (int i = 0; i < _segmentRenderers.Length; i++)
                    if (_segmentRenderers[i] != null) _segmentRenderers[i].enabled = true;
            }
            if (_segments != null)
            {
                for (int i = 0; i < _segments.Length; i++)
                {
                    if (_segments[i] == null) continue;
                    var col = _segments[i].gameObject.AddComponent<BoxCollider>();
                    // Each box collider is sized to the sphere's diameter, taken from its x scale,
                    // in local units.
                    col.size = Vector3.one * _segments[i].localScale.x;
                }
            }
            SmashDebris.Explode(transform, HeadRadius * _scale, _terrain);
            WorldRegistry.Unregister(transform);
            Destroy(gameObject);
        }

        private void PickNextPatrolWaypoint()
        {
            // Each call moves the angle on by 70°. For example, centre (0, 0), radius 50 and angle
            // 70° give a waypoint near (47.0, 17.1).
            _patrolAngleDeg += PatrolWaypointStepDeg;
            float rad = _patrolAngleDeg * Mathf.Deg2Rad;
            // Always lies exactly on the territory's rim. The x part uses sine and the y part
            // cosine, matching the yaw convention.
            _patrolTarget = _territoryCenter +
                new Vector2(Mathf.Sin(rad), Mathf.Cos(rad)) * _territoryRadius;
        }

        private WyrmController CachedPlayer()
        {
            // Unity's null check also catches a destroyed player, so the scene is searched again
            // after that.
            if (_player == null)
                _player = Object.FindAnyObjectByType<WyrmController>();
            return _player;
        }

        private WakeSystem CachedWake()
        {
            if (_wake == null)
                _wake = Object.FindAnyObjectByType<WakeSystem>();
            return _wake;
        }

        private void UpdateWakeStamp()
        {
            // Adds this step's travel, including vertical changes, to the running total.
            _distSinceWakeStamp += Vector3.Distance(_position, _lastWakeStampPos);
            _lastWakeStampPos = _position;
            if (_distSinceWakeStamp < WakeStampDistance) return;
            // Subtracting keeps the remainder. Moving 5 m stamps once and leaves 1 m, so the next
            // stamp comes after 3 m more. At most one stamp is made per call.
            _distSinceWakeStamp -= WakeStampDistance;
            var wake = CachedWake();
            if (wake != null) wake.AddSplat(_position, WakeStampRadius, WakeStampStrength);
        }

        private void UpdateVisualChain()
        {
            if (_segments == null) return;
            // Follow-the-leader: the head takes the new position, and each later segment is pulled
            // to exactly 2.2 m behind its predecessor along the line joining them.
            _segmentPositions[0] = _position;
            for (int i = 1; i < SegmentCount; i++)
            {
                var toParent = _segmentPositions[i] - _segmentPositions[i - 1];
                float dist = toParent.magnitude;
                // If two segments coincide, the follower is placed straight behind the head's
                // heading.
                var dir = dist > 1e-4f ? toParent / dist : -_forward;
                _segmentPositions[i] = _segmentPositions[i - 1] + dir * SegmentSpacing;
            }
            float t = Time.time;
            for (int i = 0; i < SegmentCount; i++)
            {
                var p = _segmentPositions[i];
                float terrainY = _terrain.SampleAshSurface(p.x, p.z);
                float swell = Mathf.Sin(t * BobFrequencyHz * Mathf.PI * 2f + _segmentPhase[i]) * BobAmplitude;
                // Each segment's height is reset from the terrain under it, plus its bob. The next
                // step's spacing pass then measures from these heights.
                p.y = terrainY - SubmergeDepth + swell;
                _segmentPositions[i] = p;
                _segments[i].position = p;
            }
        }

        private Material _sandboxNormalMat;
        private Material _sandboxScarMat;

        private void BuildVisuals()
        {
            // Sandbox wyrms use their own two materials instead of this one. If it is null,
            // non-sandbox spheres keep the primitive's default material.
            var bodyMat = GetOrBuildBodyMaterial();
            // Sandbox: a seed-derived scar pattern (desaturated ash vs the
            // obsidian default) plus a separate ±10% hide-tone shift, and an
            // emissive that dims with scale, so rivals read as distinct
            // individuals instead of clones.
            bool[] scarSegment = null;
            // Stays 0 outside the sandbox. The rig tint functions then ignore it.
            int seedForVariation = 0;
            if (_sandbox)
            {
                seedForVariation = VariationSeed();
                scarSegment = PickScarSegments(seedForVariation);
                Color baseTint = ComputeHideTint(seedForVariation);
                float scaleT = Mathf.InverseLerp(MinScale, MaxScale, _scale);
                float emissiveMul = Mathf.Lerp(
                    EmissiveBrightYoung, EmissiveDimOld, scaleT);
                // Two instance materials share one hide tint and emissive level. The scar one
                // blends 65% toward the pale scar colour.
                _sandboxNormalMat = BuildVariationMaterial(baseTint, emissiveMul);
                _sandboxScarMat = BuildVariationMaterial(
                    Color.Lerp(baseTint, ScarColor, ScarBlend), emissiveMul);
            }

            _segments = new Transform[SegmentCount];
            _segmentPositions = new Vector3[SegmentCount];
            _segmentPhase = new float[SegmentCount];

            // Init has just set the heading to +Z, so the chain is laid out along -Z from the
            // head.
            var tailDir = -_forward;
            for (int i = 0; i < SegmentCount; i++)
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = i == 0 ? "RivalHead" : $"RivalSeg{i}";
                go.transform.SetParent(transform, false);
                var col = go.GetComponent<Collider>();
                // The primitive's sphere collider is kept as a solid collider on every segment.
                if (col != null) col.isTrigger = false;
                var renderer = go.GetComponent<Renderer>();
                // The scar array exists only in the sandbox, so that flag is checked before
                // indexing it.
                bool isScarSegment = _sandbox && scarSegment[i];
                if (_sandbox)
                {
                    renderer.sharedMaterial = isScarSegment
                        ? _sandboxScarMat : _sandboxNormalMat;
                }
                else if (bodyMat != null)
                {
                    renderer.sharedMaterial = bodyMat;
                }
                // At i = 4 the ratio is 0.5, giving a radius of lerp(1.4, 0.49, 0.5) = 0.945 times
                // the scale.
                float ratio = (float)i / (SegmentCount - 1);
                float baseR = Mathf.Lerp(HeadRadius, HeadRadius * TailRadiusFraction, ratio) * _scale;
                float finalR = baseR;
                if (_sandbox)
                {
                    // Seeded per segment, so the jitter is the same for the same seed and index,
                    // up to ±8% of the radius.
                    float jitterNoise = ValueNoise.Sample(
                        i * 3.7f + 0.6f, 1.1f, seedForVariation + i * 271);
                    float jitterFrac = Mathf.Lerp(
                        -SegmentScaleJitterMax, SegmentScaleJitterMax, jitterNoise);
                    finalR *= 1f + jitterFrac;
                }
                // Unity's sphere primitive has a diameter of 1, so the scale is set to twice the
                // radius.
                go.transform.localScale = Vector3.one * (finalR * 2f);
                // Segments start 2.2 m apart behind the head, already at the spacing
                // UpdateVisualChain keeps.
                _segmentPositions[i] = _position + tailDir * (SegmentSpacing * i);
                go.transform.position = _segmentPositions[i];
                _segmentPhase[i] = i * SegmentPhaseStep;
                _segments[i] = go.transform;
            }

            // Rig attach: arm the whole-body rig and disarm the legacy chain
            // renderers. The segment Transforms stay in the hierarchy; they
            // just stop rendering.
            AttachBodyRig(seedForVariation);
        }

        /// <summary>
        /// The interface path forwards to the public method, so both entry points share the same
        /// guards.
        /// </summary>
        void ICombatant.ReceiveHit(in CombatHit hit) { ReceiveHit(in hit); }
    }
}
