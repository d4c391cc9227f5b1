/*
 * Runs wyrm-versus-wyrm combat once per physics step for components registered in the static Live
 * list. FixedUpdate first tracks head yaw, drops any grapple when its owner cannot fight, and
 * breaks a hold on the rising edge of eruption. Then, unless the legacy model is on, it walks the
 * other valid entries in Live, keeping a PairState per opponent for cooldowns and coil timers. In
 * that walk it tries a crash on the step it lands, then a ram, then a bite only if no ram landed,
 * and then advances the coil state machine. A grapple is stored on both ends, Holding on the
 * coiler and HeldBy on the victim, and BreakCoil on the coiler's component clears both.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// The wyrm-versus-wyrm encounter model. Reach against the other wyrm's
    /// body rings uses the contact math. The victim ring gives the zone and the
    /// attacker's scale gives the size band. Each verb emits exactly one
    /// <see cref="CombatHit"/> to the victim. The component is added at runtime
    /// through <see cref="Attach"/>.
    ///
    /// All damage and physics constants live in WyrmCombatConfig. When
    /// legacyDamageModel is true, this component creates no verb damage. It
    /// only tracks turning, eruption and depth.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class WyrmCombat : MonoBehaviour
    {
        /// <summary>Every live combat component.</summary>
        public static readonly List<WyrmCombat> Live = new List<WyrmCombat>();

        /// <summary>
        /// Raised by Land only after the victim's ReceiveHit has run. The coil's periodic burn and
        /// the outmatched ram's self-cost call ReceiveHit directly, so they never raise this event.
        /// </summary>
        public static event Action<CombatHit> HitLanded;

        public ICombatant Self { get; private set; }
        /// <summary>
        /// HeldBy and Holding are the two ends of one grapple. They are set together when a coil
        /// engages and cleared together by BreakCoil. A wyrm can hold at most one victim at a time.
        /// </summary>
        public WyrmCombat HeldBy { get; private set; }
        public WyrmCombat Holding { get; private set; }

        /// <summary>
        /// Set only by Attach. FixedUpdate does nothing while this or Self is null, so a component
        /// added without Attach stays inert.
        /// </summary>
        private WyrmCombatConfig _cfg;
        /// <summary>
        /// Depth from the previous step, compared with the current depth to detect the one step on
        /// which the wyrm comes down from Airborne.
        /// </summary>
        private DepthState _prevDepth;
        /// <summary>
        /// Lets only the start of an eruption break a hold, not every step the wyrm stays erupting.
        /// </summary>
        private bool _wasErupting;

        public static WyrmCombat Attach(GameObject host, ICombatant self)
        {
            // AddComponent runs OnEnable before Self and _cfg are assigned, so the component
            // briefly sits in Live with a null Self. Other components' loops skip it until then.
            var c = host.AddComponent<WyrmCombat>();
            c.Self = self;
            c._cfg = WyrmCombatConfig.ActiveOrDefaults();
            return c;
        }

        private void OnEnable()
        {
            // The Contains check prevents a duplicate entry after repeated enable and disable.
            if (!Live.Contains(this)) Live.Add(this);
        }

        private void OnDisable()
        {
            Live.Remove(this);
            ReleaseAllCoils();
        }

        // A dying combatant must drop the local grapple link and give the other
        // side its thrash/lock back (its own component only resolves its side).
        private void ReleaseAllCoils()
        {
            // Our own hold is broken here. A hold on us is broken by calling our holder, because
            // the PairState for that grapple lives on the coiler's component.
            if (Holding != null) BreakCoil(Holding, victimErupted: false);
            if (HeldBy != null) HeldBy.BreakCoil(this, victimErupted: false);
        }

        private PairState PairFor(WyrmCombat other)
        {
            // A linear search keyed by component reference. A missing pair is created on first
            // use, including when BreakCoil asks for one, and this code never removes pairs.
            for (var i = 0; i < _pairs.Count; i++)
                if (_pairs[i].Other == other) return _pairs[i];
            var p = new PairState { Other = other };
            _pairs.Add(p);
            return p;
        }

        private void FixedUpdate()
        {
            if (Self == null || _cfg == null) return;
            var dt = Time.fixedDeltaTime;
            // Turn tracking runs before the fight checks, so the turn history keeps filling while
            // the wyrm cannot fight.
            TrackTurn(dt);

            if (!Self.IsAlive || !Self.CanFight || Self.Body == null)
            {
                // Repeats on every step the wyrm is incapable. It only calls BreakCoil while a
                // link still exists.
                ReleaseAllCoils();
                return;
            }
            // An erupting coil victim ends the grapple.
            bool erupting = Self.IsErupting;
            // Passing victimErupted true makes the coiler's BreakCoil add a release ripple.
            if (HeldBy != null && erupting && !_wasErupting) HeldBy.BreakCoil(this, victimErupted: true);
            _wasErupting = erupting;

            // True for a single step: the previous depth was Airborne and the current one is not.
            bool justLanded = _prevDepth == DepthState.Airborne && Self.Depth != DepthState.Airborne;
            _prevDepth = Self.Depth;

            // Legacy model: no verb damage.
            if (_cfg.legacyDamageModel) return;

            for (int i = 0; i < Live.Count; i++)
            {
                var other = Live[i];
                if (other == this || other.Self == null || !other.Self.IsAlive || !other.Self.CanFight
                    || other.Self.Body == null) continue;
                var pair = PairFor(other);
                // Cooldowns tick only while the opponent passes the filter above, and they may go
                // negative. Each verb fires once its cooldown is at or below zero.
                pair.RamCooldown -= dt;
                pair.BiteCooldown -= dt;
                pair.CrashCooldown -= dt;

                // Both wyrms must be out of the crawling state. If either is ashore, no verb or
                // coil is attempted against that opponent.
                bool inWater = !Ashore(Self) && !Ashore(other.Self);
                if (!inWater)
                {
                    // Ashore the predicates fail wholesale: release.
                    if (pair.Coiling) BreakCoil(other, victimErupted: false);
                    // The engage timer is reset so that a coil has to build up again from zero
                    // after returning to the water.
                    pair.CoilHoldTimer = 0f;
                    continue;
                }

                // The band is from our point of view. For example, our scale 1.0 against their 1.3
                // gives a ratio of 0.77, below 0.85, so we are Outmatched.
                var band = _cfg.BandFor(Self.CombatScale, other.Self.CombatScale);

                // Crash: the head just came down out of the air onto the other
                // wyrm's body. Checked before ram/bite.
                if (justLanded && pair.CrashCooldown <= 0f)
                    TryCrash(other, pair, band);

                // The && short-circuits, so TryRam runs only while ramming and off cooldown. Any
                // ram contact sets rammed and blocks the bite this step. A crash does not block a
                // ram.
                bool rammed = Self.IsRamming && pair.RamCooldown <= 0f && TryRam(other, pair, band);

                if (!rammed && Self.IsBiting && pair.BiteCooldown <= 0f)
                    TryBite(other, pair, band);

                // The coil machine runs on every step that passes the water check, whether or not
                // a verb landed.
                UpdateCoil(other, pair, band, dt);
            }
        }

        /// <summary>Nearest ring of the other body to our head, when within reach.</summary>
        private bool HeadContact(WyrmCombat other, float minReach, out int ring, out float dist)
        {
            var body = other.Self.Body;
            var head = Self.HeadPosition;
            if (!body.NearestRing(head, out ring, out dist)) return false;
            // Example: head radius 1, ring radius 2 and factor 1.15 give a reach of 3.45. A bite's
            // minReach of 4.5 at scale 1 raises that reach to 4.5.
            float reach = Mathf.Max((Self.Body.HeadRadius + body.RingRadius(ring)) * _cfg.contactRadiusFactor, minReach);
            return dist <= reach;
        }

        private bool TryRam(WyrmCombat other, PairState pair, SizeBand band)
        {
            // With minReach 0, a ram needs true contact within the scaled radii.
            if (!HeadContact(other, 0f, out int ring, out _)) return false;
            // The cooldown is taken on any contact, for both the clash branch and the normal ram.
            pair.RamCooldown = _cfg.ramCooldownSeconds;
            var zone = WyrmBody.ZoneOfRing(ring);

            // Head-on clash: both heads ramming toward each other.
            if (zone == BodyZone.Head && other.Self.IsRamming
                && Vector3.Dot(Self.HeadForward, other.Self.HeadForward) < -0.2f)
            {
                // Setting the other side's cooldown toward us stops its own update from resolving
                // the same clash again this window.
                other.PairFor(this).RamCooldown = _cfg.ramCooldownSeconds;
                float secs = _cfg.clashDamageSeconds * _cfg.BandMul(band);
                // Both clash hits use ring 0 and no tear. Each side's burn uses its own band: 12 s
                // at parity, 18 s Dominant, 6 s Outmatched.
                var mine = MakeHit(CombatVerb.Clash, ring: 0, secs, 0, Self.HeadPosition, 1f, _cfg.clashKnockbackSpeed);
                Land(other, mine);
                var theirs = other.MakeHit(CombatVerb.Clash, 0,
                    _cfg.clashDamageSeconds * _cfg.BandMul(_cfg.BandFor(other.Self.CombatScale, Self.CombatScale)),
                    0, other.Self.HeadPosition, 1f, _cfg.clashKnockbackSpeed);
                // The second hit is built by the other component, so its Attacker is the other
                // wyrm and it lands on us.
                other.Land(this, theirs);
                return true;
            }

            // Example: a parity neck ram gives 20 × 1 × 1.25 = 25 s. A Dominant trunk ram gives 30
            // s. With the default tail multiplier of 0, a tail ram burns nothing.
            float ramSecs = _cfg.ramDamageSeconds * _cfg.BandMul(band) * _cfg.ZoneMul(zone);
            int tear = 0;
            // Only a Dominant ram on the tail tears a segment. All other rams tear none.
            if (zone == BodyZone.Tail && band == SizeBand.Dominant) tear = 1;
            var hit = MakeHit(CombatVerb.Ram, ring, ramSecs, tear, Self.HeadPosition, 0.8f, _cfg.clashKnockbackSpeed * 0.7f);
            Land(other, hit);

            if (band == SizeBand.Outmatched)
            {
                // Ramming above your weight hurts the ramming wyrm:
                // an extra seconds-burn on itself plus a little flinch.
                var selfHit = new CombatHit
                {
                    Verb = CombatVerb.Ram,
                    Zone = BodyZone.Head,
                    Ring = 0,
                    LifeSeconds = _cfg.outmatchedRamSelfCostSeconds,
                    From = other.Self.HeadPosition,
                    Impulse01 = 0.4f,
                    KnockbackSpeed = _cfg.clashKnockbackSpeed * 0.5f,
                    Attacker = other.Self,
                };
                // This self-cost is not scaled by band or zone and goes straight to ReceiveHit, so
                // it is not logged and raises no HitLanded event.
                Self.ReceiveHit(selfHit);
            }
            else
            {
                // Bodywide shudder on the rammer too.
                Self.Body.Articulation.InjectRipple(0, -Self.HeadForward, RingRight(Self.Body, 0), 0.3f, Self.CombatScale);
            }
            // Returns true for any contact, including an Outmatched ram that also hurt the rammer.
            return true;
        }

        private void TryBite(WyrmCombat other, PairState pair, SizeBand band)
        {
            // Bite reach is at least biteRange times our own scale.
            if (!HeadContact(other, _cfg.biteRange * Self.CombatScale, out int ring, out _)) return;
            pair.BiteCooldown = _cfg.biteCooldownSeconds;
            var zone = WyrmBody.ZoneOfRing(ring);
            float secs;
            int tear = 0;
            // Neck bites use their own base with no neck multiplier. Head bites use trunk ×
            // headZoneMul × band, for example 20 × 0.5 = 10 s at parity. Tail bites ignore the
            // band for burn, which is 0 by default, and tear biteTailSegments, plus one when
            // Dominant.
            switch (zone)
            {
                case BodyZone.Neck:  secs = _cfg.biteNeckDamageSeconds * _cfg.BandMul(band); break;
                case BodyZone.Trunk: secs = _cfg.biteTrunkDamageSeconds * _cfg.BandMul(band); break;
                case BodyZone.Tail:
                    secs = _cfg.biteTrunkDamageSeconds * _cfg.tailZoneMul;
                    tear = _cfg.biteTailSegments + (band == SizeBand.Dominant ? 1 : 0);
                    break;
                default:             secs = _cfg.biteTrunkDamageSeconds * _cfg.headZoneMul * _cfg.BandMul(band); break;
            }
            Self.Body.Articulation.SnapLunge();
            Land(other, MakeHit(CombatVerb.Bite, ring, secs, tear, Self.HeadPosition, 0.9f, _cfg.clashKnockbackSpeed * 0.5f));
        }

        private void TryCrash(WyrmCombat other, PairState pair, SizeBand band)
        {
            var body = other.Self.Body;
            // Crash uses its own, looser landing test instead of HeadContact. For example, a ring
            // radius of 2 and a head radius of 1 accept a distance of up to 2 × 2 + 1 = 5.
            if (!body.NearestRing(Self.HeadPosition, out int ring, out float dist)) return;
            if (dist > body.RingRadius(ring) * _cfg.crashLandingRadiusFactor + Self.Body.HeadRadius) return;
            // The crash cooldown reuses the ram cooldown length.
            pair.CrashCooldown = _cfg.ramCooldownSeconds;
            var zone = WyrmBody.ZoneOfRing(ring);
            float secs = _cfg.crashDamageSeconds * _cfg.BandMul(band) * _cfg.ZoneMul(zone);
            int tear = zone == BodyZone.Tail ? _cfg.crashTailSegments + (band == SizeBand.Dominant ? 1 : 0) : 0;
            // A crash breaks any grapple on the victim through the holder's component, even when
            // the holder is this wyrm.
            if (other.HeldBy != null) other.HeldBy.BreakCoil(other, victimErupted: false);
            // The hit origin is raised 2 units above the head, so the reaction direction comes
            // from above.
            Land(other, MakeHit(CombatVerb.Crash, ring, secs, tear, Self.HeadPosition + Vector3.up * 2f, 1f, _cfg.clashKnockbackSpeed));
        }

        // ---- turn tracking (8 x 0.25 s horizontal-heading buckets) ---------

        private const int TurnBuckets = 8;
        private const float TurnBucketSeconds = 0.25f;

        /// <summary>
        /// A ring buffer of 8 buckets of 0.25 s each, so TurnDegrees covers about the last 2 s. The
        /// current bucket is still filling.
        /// </summary>
        private readonly float[] _turnBuckets = new float[TurnBuckets];
        private int _turnBucket;
        private float _turnBucketTimer;
        private float _lastYaw;
        private bool _yawInit;

        private void TrackTurn(float dt)
        {
            var flat = Self.HeadForward;
            flat.y = 0f;
            // A near-vertical heading has no yaw. The step is skipped without moving _lastYaw.
            if (flat.sqrMagnitude < 1e-6f) return;
            // Yaw is 0 along +z and 90 along +x.
            float yaw = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            // The first sample seeds _lastYaw, so the first delta is zero.
            if (!_yawInit) { _lastYaw = yaw; _yawInit = true; }
            // DeltaAngle wraps, so 170 to -170 counts as 20 degrees. Abs makes left and right
            // turns both add, so weaving also counts.
            _turnBuckets[_turnBucket] += Mathf.Abs(Mathf.DeltaAngle(_lastYaw, yaw));
            _lastYaw = yaw;
            _turnBucketTimer += dt;
            if (_turnBucketTimer >= TurnBucketSeconds)
            {
                // The timer resets to zero instead of carrying over any overshoot.
                _turnBucketTimer = 0f;
                _turnBucket = (_turnBucket + 1) % TurnBuckets;
                // The bucket being entered still holds data from about 2 s ago, so it is cleared
                // first.
                _turnBuckets[_turnBucket] = 0f;
            }
        }

        /// <summary>
        /// Example: a steady 100 degrees per second for 2 s sums to about 200, which meets the
        /// default coilTurnDegrees.
        /// </summary>
        public float TurnDegrees
        {
            get
            {
                float total = 0f;
                for (int i = 0; i < TurnBuckets; i++) total += _turnBuckets[i];
                return total;
            }
        }

        // ---- coil (grapple) state machine -----------------------------------

        /// <summary>Per-ordered-pair state (pairs are stored on the attacker side).</summary>
        private sealed class PairState
        {
            public WyrmCombat Other;        // the victim
            public float RamCooldown;
            public float BiteCooldown;
            public float CrashCooldown;
            public float CoilHoldTimer;     // accumulates predicate-true time until engage
            public bool Coiling;
            public float CoilTime;          // total coiled time -> break
            public float CoilTearTimer;
            public float DamageAccum;       // fractional coilDamagePerSecond x band
        }

        private readonly List<PairState> _pairs = new List<PairState>(4);

        private void UpdateCoil(WyrmCombat other, PairState pair, SizeBand band, float dt)
        {
            var vBody = other.Self.Body;
            vBody.TrunkAxis(out var trunkCentroid, out var trunkAxis);
            // Only Shallow and Surface count as water for the coil. Deep and Airborne fail.
            bool selfInWater = Self.Depth == DepthState.Shallow || Self.Depth == DepthState.Surface;
            bool otherWater = other.Self.Depth == DepthState.Shallow || other.Self.Depth == DepthState.Surface;
            // The range scales with our scale: 14 m at scale 1, 28 m at scale 2.
            bool nearTrunk = Vector3.Distance(Self.HeadPosition, trunkCentroid) <= _cfg.coilRange * Self.CombatScale;
            bool turning = TurnDegrees >= _cfg.coilTurnDegrees;        // the spin acted out
            bool capable = band != SizeBand.Outmatched;
            // A coiler may keep its current victim but cannot start on a second one.
            bool canEngage = Holding == null || Holding == other;
            bool enter = selfInWater && otherWater && nearTrunk && capable && canEngage
                         && !Self.IsRamming && HeldBy == null;          // no chain-hold

            if (!pair.Coiling)
            {
                // The timer builds only while every entry predicate and the turn threshold hold
                // together, and any failing step resets it. At the default 1.5 s and a 0.02 s
                // step, that takes 75 consecutive steps.
                pair.CoilHoldTimer = (enter && turning) ? pair.CoilHoldTimer + dt : 0f;
                // The HeldBy check keeps a second coiler from engaging an already-held victim.
                if (pair.CoilHoldTimer >= _cfg.coilEngageSeconds && other.HeldBy == null)
                {
                    pair.Coiling = true;
                    pair.CoilTime = 0f;
                    pair.CoilTearTimer = 0f;
                    pair.DamageAccum = 0f;
                    Holding = other;
                    other.HeldBy = this;
                    other.Self.SetCoilLock(true);
                    vBody.Articulation.SetThrash(true);
                    Debug.Log($"[Combat] coil engaged {Name(Self)} -> {Name(other.Self)} band={band}");
                }
                return;
            }

            // ---- coiled: hold, turn, burn, tear, break -----------------------
            float maxSeconds = _cfg.coilMaxSeconds * (band == SizeBand.Dominant ? 1f : 0.6f);
            // A hold lasts coilMaxSeconds when Dominant and 0.6 of that otherwise, so 8 s or 4.8 s
            // by default. Outmatched fails the entry predicates and is released at once.
            pair.CoilTime += dt;
            // The centroid, axis and radius are recomputed and passed to SetCoil on every coiled
            // step, so the wrap follows a moving victim.
            float coilRadius = vBody.RingRadius(16) + Self.Body.RingRadius(12);
            Self.Body.Articulation.SetCoil(true, trunkCentroid, trunkAxis, coilRadius);

            // Seconds of life per second, accumulated fractionally so low rates
            // still deliver whole-second hits.
            pair.DamageAccum += _cfg.coilDamagePerSecond * _cfg.BandMul(band) * dt;
            // Example: 4 per second at parity with a 0.02 s step adds 0.08 per step. After 13
            // steps the total is 1.04, so a 1 s hit lands and 0.04 carries over.
            if (pair.DamageAccum >= 1f)
            {
                // Floor delivers every whole second at once if a large step pushes the total past
                // 2.
                float whole = Mathf.Floor(pair.DamageAccum);
                pair.DamageAccum -= whole;
                other.Self.ReceiveHit(new CombatHit
                {
                    Verb = CombatVerb.Coil,
                    Zone = BodyZone.Trunk,
                    Ring = 16,
                    LifeSeconds = whole,
                    From = Self.HeadPosition,
                    Impulse01 = 0.15f,
                    KnockbackSpeed = 0f,
                    Attacker = Self,
                });
            }

            // An interval of zero or less disables tearing.
            if (_cfg.coilTearIntervalSeconds > 0f)
            {
                pair.CoilTearTimer += dt;
                if (pair.CoilTearTimer >= _cfg.coilTearIntervalSeconds)
                {
                    pair.CoilTearTimer = 0f;
                    // A tear hit carries no burn and one segment. Its ring is the larger of 36 and
                    // the victim's last live ring.
                    var tearHit = MakeHit(CombatVerb.Coil, Mathf.Max(36, vBody.LiveBodyRings - 1),
                        0f, 1, Self.HeadPosition, 0.6f, 0f);
                    Land(other, tearHit);
                }
            }

            // Breaks: predicates lost, hold timed out, or the victim died.
            bool lostWater = !(enter);
            if (lostWater || pair.CoilTime >= maxSeconds || !other.Self.IsAlive)
            {
                BreakCoil(other, victimErupted: false);
            }
        }

        /// <summary>
        /// Releases the local grapple to <paramref name="other"/>; called either
        /// here (predicate loss / timeout) or from ReleaseAllCoils. Idempotent.
        /// </summary>
        public void BreakCoil(WyrmCombat other, bool victimErupted)
        {
            // PairFor creates a pair when none exists. The early return then makes an unneeded
            // call harmless.
            var pair = PairFor(other);
            if (!pair.Coiling && Holding != other) return;
            pair.Coiling = false;
            pair.CoilHoldTimer = 0f;
            // Only links that point at this pair are cleared, so a link to a different wyrm is
            // left alone.
            if (Holding == other) Holding = null;
            if (other.HeldBy == this) other.HeldBy = null;

            // The coil lock is released even when the victim has no body. Only the thrash call
            // needs the body.
            other.Self.SetCoilLock(false);
            if (other.Self.Body != null) other.Self.Body.Articulation.SetThrash(false);
            if (Self.Body != null)
            {
                Self.Body.Articulation.SetCoil(false, Vector3.zero, Vector3.forward, 1f);
                // Only an eruption adds a ripple on the coiler, at ring 4, pointing toward the
                // victim's head.
                if (victimErupted)
                    Self.Body.Articulation.InjectRipple(4, other.Self.HeadPosition - Self.HeadPosition,
                        RingRight(Self.Body, 4), _cfg.coilBreakImpulse01, Self.CombatScale);
            }
            Debug.Log($"[Combat] coil released {Name(Self)} -> {Name(other.Self)} erupted={victimErupted}");
        }

        // ---- verb helpers --------------------------------------------------

        private CombatHit MakeHit(CombatVerb verb, int ring, float seconds, int tear, Vector3 from, float impulse, float knock)
        {
            // Victim is left unset here. Land fills it in just before delivery.
            return new CombatHit
            {
                Verb = verb,
                Zone = WyrmBody.ZoneOfRing(ring),
                Ring = ring,
                LifeSeconds = seconds,
                SegmentsTorn = tear,
                From = from,
                Impulse01 = impulse,
                KnockbackSpeed = knock,
                Attacker = Self,
            };
        }

        private void Land(WyrmCombat victim, CombatHit hit)
        {
            hit.Victim = victim.Self;
            victim.Self.ReceiveHit(hit);
            Debug.Log($"[Combat] {hit.Verb} {Name(Self)} -> {Name(victim.Self)} zone={hit.Zone} ring={hit.Ring} burn={hit.LifeSeconds:0.0}s tear={hit.SegmentsTorn}");
            HitLanded?.Invoke(hit);
        }

        // Ashore: a wyrm crawling where the ash is too thin to swim (a rival never crawls).
        private static bool Ashore(ICombatant c) => c is WyrmController w && w.Crawling;

        private static string Name(ICombatant c)
        {
            // The cast to Component uses Unity's null comparison, so a destroyed component falls
            // back to the type name.
            return (c as Component) != null ? ((Component)c).name : c.GetType().Name;
        }

        // ---- body reaction -------------------------------------------------

        /// <summary>
        /// Reaction ripple / flinch / tear for a landed hit, in the body's own
        /// tangent frame.
        /// </summary>
        public static void React(WyrmBody body, in CombatHit hit, float scale, Vector3 headPos)
        {
            // A null body gets no reaction.
            if (body == null) return;
            var ringPos = body.RingCenter(hit.Ring);
            // The ripple is pushed along the line from the hit origin to the struck ring.
            var toAttacker = ringPos - hit.From;
            body.Articulation.InjectRipple(hit.Ring, toAttacker, RingRight(body, hit.Ring), hit.Impulse01, scale);
            // Head and neck hits flinch, and so does any clash, whatever its zone.
            if (hit.Zone == BodyZone.Head || hit.Zone == BodyZone.Neck || hit.Verb == CombatVerb.Clash)
                body.Articulation.InjectFlinch(hit.From, headPos, hit.Impulse01);
            if (hit.SegmentsTorn > 0)
            {
                // Example: 60 live rings, one segment torn and 4 rings per segment gives 60 − 1 −
                // 4 = 55. The result is clamped at 0.
                int severRing = body.LiveBodyRings - 1 - hit.SegmentsTorn * SegmentLossConfig.ActiveOrDefaults().ringsPerSegment;
                body.Articulation.InjectTear(Mathf.Max(0, severRing));
            }
        }

        /// <summary>Tangent frame at a ring: along-body crossed with world-up.</summary>
        public static Vector3 RingRight(WyrmBody body, int i)
        {
            // The neighbouring rings are clamped at both ends, so ring 0 uses itself and ring 1.
            var p0 = body.RingCenter(Mathf.Max(0, i - 1));
            var p1 = body.RingCenter(Mathf.Min(body.LiveBodyRings - 1, i + 1));
            var along = p0 - p1;
            // If the neighbours coincide, the body's forward axis is used instead.
            if (along.sqrMagnitude < 1e-6f) along = body.transform.forward;
            var right = Vector3.Cross(Vector3.up, along.normalized);
            // A vertical body axis crosses to near zero with up, so the body's own right axis is
            // used.
            return right.sqrMagnitude > 1e-6f ? right.normalized : body.transform.right;
        }
    }
}
