/*
 * Turns the wyrm controller's per-frame state into crew radio requests. Tick runs once a frame
 * with the wyrm and the current crew sites. It smooths the head's flat velocity, then runs
 * watchers for the body, the target, each site and convoys, plus a machine scan at most every
 * tenth of a second. Each watcher spots one kind of moment and passes it through Cue, which
 * applies per-cue cooldowns before asking CommsDirector for a line. Aim and Closing, built on that
 * velocity, drive most decisions, and StillTrue lets a queued line be dropped once its moment has
 * passed. All state is static and shared, so Reset must run before a fresh session.
 */
namespace Cinder
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Watches the WYRM from outside: its velocity, its depth changes, its
    /// breaches, which site it is turning toward, which machines are lost.
    /// For each such moment it asks the comms director for one crew radio
    /// line. One moment, one line.
    /// </summary>
    public static class CrewNarrator
    {
        /// <summary>
        /// Ranges are flat world distances from the head, Aim values are angles in degrees, and
        /// Hold, Life, Window, Cooldown and Quiet values are seconds, going by what each constant
        /// is compared against below.
        /// </summary>
        const float SeeRange = 90f;
        const float EngageRange = 75f;
        const float TargetAim = 22f;
        const float TargetClosing = 4f;
        const float TargetHold = 0.6f;
        const float TargetLost = 60f;
        const float RetargetCooldown = 10f;
        const float LeftMargin = 15f;
        const float LeftAim = 100f;
        const float LeftSpeed = 3f;
        const float ReturnWindow = 40f;
        /// <summary>
        /// Time constant of the turn sweep's decay: a steady turn of w degrees per second settles
        /// near w times this, so 90°/s climbs toward 450 and trips CircleTurn, while 50°/s settles
        /// near 250 and never does.
        /// </summary>
        const float TurnDecay = 5f;
        const float CircleTurn = 270f;
        const float CircleRange = 70f;
        /// <summary>
        /// Compared against the controller's Speed01; it is also passed as a numeric argument to
        /// the "ack" requests.
        /// </summary>
        const float LurkSpeed01 = .1f;
        const float LurkHold = 3f;
        const float LurkRange = 70f;
        const float SurfacedHold = .5f;
        const float AftermathRange = 45f;
        const float AftermathHold = 2f;
        const float ChatterReach = 160f;
        const float ChatterQuiet = 3f;
        const float ChatterMin = 12f;
        const float ChatterMax = 24f;
        const float MomentLife = 2.5f;
        const float StateLife = 5f;

        /// <summary>
        /// Minimum seconds between two lines of the same cue key; keys missing here, such as
        /// "target" and "incoming", have no cooldown in Cue.
        /// </summary>
        static readonly Dictionary<string, float> Cooldown = new Dictionary<string, float>
        {
            {"approach", ChatterMin}, {"surfaced", 10f}, {"dived", 10f},
            {"breach", 3f}, {"circling", 18f}, {"lurking", 18f},
            {"charging", 8f}, {"receding", 8f}, {"returning", 8f},
        };

        /// <summary>
        /// Time each cue key becomes available again; Cue reads and writes it.
        /// </summary>
        static readonly Dictionary<string, float> cooldownUntil = new Dictionary<string, float>();
        /// <summary>
        /// Each machine remembers its kind and last seen position, so its loss can still be
        /// reported after the rig is destroyed or eaten.
        /// </summary>
        static readonly Dictionary<CompanyRig, Machine> machines = new Dictionary<CompanyRig, Machine>();
        /// <summary>
        /// Scratch list for removals, since machines cannot be changed while it is being
        /// enumerated.
        /// </summary>
        static readonly List<CompanyRig> gone = new List<CompanyRig>();

        static WyrmController wyrm;
        static Vector3 lastHead;
        static Vector3 velocity;
        static float lastYaw;
        static float turnSweep;
        static float slowSince;
        static float surfacedSince;
        static float nextMachineScan;
        static int breachSeq;
        static DepthState lastDepth;
        static bool charging;
        static bool lastStandSaid;
        static bool warm;
        static CrewSiteVoice target;
        static CrewSiteVoice candidate;
        static float candidateSince;

        static readonly Dictionary<Convoy, float> nextChatter = new Dictionary<Convoy, float>();
        static readonly Dictionary<Convoy, List<CrewSiteVoice>> convoys =
            new Dictionary<Convoy, List<CrewSiteVoice>>();

        /// <summary>
        /// Snapshot of a tracked rig, refreshed on every scan while the rig lives.
        /// </summary>
        sealed class Machine
        {
            public string kind;
            public Vector3 position;
        }

        /// <summary>Read-only smoothed flat velocity of the wyrm's head,
        /// updated once per Tick.</summary>
        public static Vector3 Velocity => velocity;

        /// <summary>
        /// Setting warm to false makes the next Tick re-seed every baseline from the wyrm rather
        /// than compare against stale values.
        /// </summary>
        internal static void Reset()
        {
            cooldownUntil.Clear();
            machines.Clear();
            gone.Clear();
            LineBag.Reset();
            nextChatter.Clear();
            convoys.Clear();
            wyrm = null;
            warm = false;
            candidate = null;
            target = null;
            lastStandSaid = false;
        }

        /// <summary>
        /// Returns the flat angle between the head's velocity and the direction to the point. It
        /// returns 180 when there is no wyrm, the wyrm is nearly still, or the point sits on the
        /// head, so those cases fail every "aimed at" test.
        /// </summary>
        public static float Aim(Vector3 at)
        {
            if (wyrm == null) return 180f;
            Vector3 to = Flat(at - wyrm.HeadPosition);
            if (velocity.sqrMagnitude < .01f || to.sqrMagnitude < .01f) return 180f;
            return Vector3.Angle(velocity, to);
        }

        /// <summary>
        /// Speed component toward the point, in units per second: with velocity (10,0,0), a site
        /// straight ahead gives 10, one behind gives -10 and one off to the side gives 0.
        /// </summary>
        public static float Closing(Vector3 at)
        {
            if (wyrm == null) return 0f;
            Vector3 to = Flat(at - wyrm.HeadPosition);
            return to.sqrMagnitude < .01f ? 0f : Vector3.Dot(velocity, to.normalized);
        }

        /// <summary>
        /// With no wyrm every site reads as infinitely far, so no range test passes.
        /// </summary>
        static float Range(CrewSiteVoice site) =>
            wyrm == null ? float.MaxValue : Flat(site.Position - wyrm.HeadPosition).magnitude;

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// The order matters: velocity is updated first because every watcher after it reads Aim
        /// and Closing.
        /// </summary>
        internal static void Tick(WyrmController w, HashSet<CrewSiteVoice> sites)
        {
            float now = Time.time, dt = Time.deltaTime;
            // The first tick after Reset or a wyrm swap only records baselines and returns, so
            // breach, depth and yaw differences are not read as new events.
            if (w != wyrm || !warm)
            {
                wyrm = w; warm = true;
                lastHead = w.HeadPosition;
                velocity = Vector3.zero;
                lastYaw = w.transform.eulerAngles.y;
                breachSeq = w.BreachSeq;
                lastDepth = w.Depth;
                turnSweep = 0f;
                slowSince = surfacedSince = -1f;
                return;
            }
            // A paused frame would divide by zero in d / dt.
            if (dt <= 0f) return;

            Vector3 head = w.HeadPosition;
            Vector3 d = Flat(head - lastHead);
            lastHead = head;
            // A flat jump of over 30 units in one frame is treated as a teleport: velocity is
            // zeroed instead of spiking, and this frame's watchers are skipped.
            if (d.magnitude > 30f) { velocity = Vector3.zero; return; }
            // Exponential smoothing with a 0.25 s time constant: at dt = 0.02 the blend factor is
            // 1 − e^−0.08 ≈ 0.077.
            velocity = Vector3.Lerp(velocity, d / dt, 1f - Mathf.Exp(-dt / 0.25f));

            WatchBody(w, sites, now, dt);
            WatchTarget(sites, now);
            WatchSites(sites, now);
            WatchConvoys(sites, now);
            if (now >= nextMachineScan)
            {
                nextMachineScan = now + .1f;
                WatchMachines(sites);
            }
        }

        // ---------------------------------------------------------------- body

        static void WatchBody(WyrmController w, HashSet<CrewSiteVoice> sites,
                              float now, float dt)
        {
            // A change in the breach counter means a new breach, even if several happened since
            // the last frame; it preempts whatever is on air.
            if (w.BreachSeq != breachSeq)
            {
                breachSeq = w.BreachSeq;
                Cue("breach", Witness(sites, SeeRange), 2, MomentLife, preempt: true);
            }

            DepthState depth = w.Depth;
            if (depth != lastDepth)
            {
                if (depth == DepthState.Deep)
                    Cue("dived", Witness(sites, SeeRange), 2, StateLife);
                // Coming down from Airborne onto Surface is not a surfacing, so only a rise from
                // below starts the hold timer.
                surfacedSince = depth == DepthState.Surface && lastDepth != DepthState.Airborne
                    ? now : -1f;
                lastDepth = depth;
            }
            // Surfacing is held a beat before it is called, so a brief
            // break of the water is not announced.
            if (surfacedSince >= 0f && now - surfacedSince > SurfacedHold)
            {
                surfacedSince = -1f;
                Cue("surfaced", Witness(sites, SeeRange), 1, StateLife);
            }

            // Circling: the body keeps turning. Decaying sum of yaw change, not
            // a snapshot — one frame of change says nothing; a sustained sweep
            // says "it is coming around".
            float yaw = w.transform.eulerAngles.y;
            // Mathf.DeltaAngle wraps each step into −180..180, so crossing 0/360 adds a few
            // degrees rather than about 360.
            turnSweep = turnSweep * Mathf.Exp(-dt / TurnDecay)
                      + Mathf.DeltaAngle(lastYaw, yaw);
            lastYaw = yaw;
            // No circling call while the wyrm is Deep; the sweep is zeroed after a call, so
            // another call needs a fresh 270° of turning.
            if (Mathf.Abs(turnSweep) > CircleTurn && depth != DepthState.Deep)
            {
                turnSweep = 0f;
                Cue("circling", Witness(sites, CircleRange), 1, StateLife);
            }

            // Lurking: near stopped for a while.
            if (w.Speed01 < LurkSpeed01 && velocity.magnitude < 2f)
            { if (slowSince < 0f) slowSince = now; }
            else if (w.Speed01 > .3f) slowSince = -1f;
            // After a call, slowSince becomes MaxValue, which keeps the elapsed time negative and
            // stops repeats until Speed01 rises above .3 and clears it. Speeds between .1 and .3
            // neither start nor stop the timer.
            if (slowSince >= 0f && now - slowSince > LurkHold)
            {
                slowSince = float.MaxValue;
                Cue("lurking", Witness(sites, LurkRange), 1, StateLife);
            }

            // Charging: a surge opens, or the lunge loads past half. The
            // current target gets the line before the impact.
            bool charge = w.Surging || w.Charge01 >= .5f;
            // Edge-triggered: only the frame on which charging begins can cue, and the flag
            // updates whether or not a line went out.
            if (charge && !charging && target != null && target.CanCall)
                Cue("charging", target, 2, StateLife, subject: target);
            charging = charge;
        }

        // -------------------------------------------------------------- target

        static void WatchTarget(HashSet<CrewSiteVoice> sites, float now)
        {
            // The target is kept until it can no longer call or falls more than 60° off the head's
            // heading.
            if (target != null && (!target.CanCall || Aim(target.Position) > TargetLost))
                target = null;

            // The best site is the one closest to dead ahead within 22°, between 6 and 75 units
            // away and closed on at 4 units/s or more; nothing qualifies unless the wyrm moves
            // faster than 3.
            CrewSiteVoice best = null;
            float bestAim = TargetAim;
            if (velocity.magnitude > 3f)
                foreach (CrewSiteVoice s in sites)
                {
                    if (s == null || !s.CanCall) continue;
                    float r = Range(s);
                    if (r > EngageRange || r < 6f) continue;
                    if (Closing(s.Position) < TargetClosing) continue;
                    float a = Aim(s.Position);
                    if (a < bestAim)
                    {
                        bestAim = a;
                        best = s;
                    }
                }

            // A new best must stay best for TargetHold seconds; any change restarts the clock.
            if (best != candidate)
            {
                candidate = best;
                candidateSince = now;
                return;
            }
            if (best == null || best == target || now - candidateSince < TargetHold)
                return;

            target = best;
            // The site still becomes the target, but a site targeted within the last 10 s gets no
            // new log or line.
            if (now - best.lastTargeted < RetargetCooldown) return;
            best.lastTargeted = now;
            Log("wyrm-target", best);

            // A site that was left behind within the last 40 s gets "returning" instead of a fresh
            // target call.
            if (best.left && now - best.leftAt < ReturnWindow)
            {
                best.left = false;
                Cue("returning", best, 2, StateLife, subject: best);
                return;
            }
            // Sometimes another site within sight calls out the target and the
            // target acknowledges; otherwise the target itself calls it.
            CrewSiteVoice nearby = Witness(sites, SeeRange, best);
            // About 55% of the time a nearby site calls the target by kind and the target
            // acknowledges after that line; otherwise the target says "incoming".
            if (nearby != null && Random.value < .55f)
            {
                var cue = Cue("target_" + best.Kind, nearby, 2, StateLife,
                              subject: best);
                // A null cue means Cue was refused, so no acknowledgement is queued for a line
                // that never went out.
                if (cue != null)
                    CommsDirector.Request(best, "ack", 1, LurkSpeed01, false,
                                          null, 6f, follows: cue);
            }
            else
                Cue("incoming", best, 2, StateLife, subject: best);
        }

        // --------------------------------------------------------------- sites

        static void WatchSites(HashSet<CrewSiteVoice> sites, float now)
        {
            foreach (CrewSiteVoice s in sites)
            {
                if (s == null) continue;
                float r = Range(s);

                // Only sites at Alarm or above, by the enum's order, are tracked for engagement
                // and falling behind.
                if (s.CanCall && s.Current >= CrewSiteVoice.State.Alarm)
                {
                    // Within 60 units a site counts as engaged, and minRange keeps the closest
                    // approach seen.
                    if (r < TargetLost)
                    {
                        s.engaged = true;
                        s.minRange = Mathf.Min(s.minRange, r);
                    }
                    // "Falling behind": fought, now clearly farther, and the
                    // wyrm is no longer turning to come back at it.
                    if (s.engaged && r > s.minRange + LeftMargin &&
                        -Closing(s.Position) > LeftSpeed && Aim(s.Position) > LeftAim)
                    {
                        s.engaged = false;
                        s.minRange = float.MaxValue;
                        s.left = true;
                        s.leftAt = now;
                        if (target == s) target = null;
                        Cue("receding", s, 1, StateLife, subject: s);
                    }
                }

                // Aftermath: struck, and the wyrm has dived or is moving away
                // beyond range for a while — said once.
                if (s.WasStruck && !s.aftermathSaid && s.Speaker != null)
                {
                    // Away means Deep, or beyond 45 units and moving off; it must hold for over 2
                    // s without a break before the single aftermath line.
                    bool away = wyrm.Depth == DepthState.Deep ||
                                (r > AftermathRange && Closing(s.Position) < 0f);
                    if (!away)
                        s.awaySince = -1f;
                    else if (s.awaySince < 0f) s.awaySince = now;
                    else if (now - s.awaySince > AftermathHold)
                    {
                        s.aftermathSaid = true;
                        CommsDirector.Request(s, "aftermath", 1, 0f, false, null, 8f);
                    }
                }
            }
        }

        // ------------------------------------------------------------ machines

        static void WatchMachines(HashSet<CrewSiteVoice> sites)
        {
            // First pass: any live rig not yet tracked and not already consumed is registered with
            // its kind and position.
            var live = CompanyRig.Live;
            for (int i = 0; i < live.Count; i++)
            {
                CompanyRig r = live[i];
                if (r == null || r.Type == null) continue;
                if (machines.ContainsKey(r)) continue;
                Edible e = r.Edible;
                if (e != null && e.Consumed) continue;
                machines[r] = new Machine
                {
                    kind = KindOf(r.Type),
                    position = r.transform.position,
                };
            }
            gone.Clear();
            foreach (var kv in machines)
            {
                Edible e = kv.Key == null ? null : kv.Key.Edible;
                // A destroyed rig compares equal to null under Unity's object equality, so both
                // destroyed and consumed rigs fall through to being reported lost.
                if (kv.Key != null && (e == null || !e.Consumed))
                {
                    kv.Value.position = kv.Key.transform.position;
                    continue;
                }
                gone.Add(kv.Key);
                // The loss is reported at the last scanned position, with the rig's Edible as home
                // when the rig still exists.
                Witnessed(kv.Value.kind, kv.Value.position,
                          kv.Key != null ? kv.Key.Edible : null, sites);
            }
            foreach (CompanyRig r in gone) machines.Remove(r);
            // The last-stand check runs only when this scan lost at least one machine.
            if (gone.Count > 0) LastStand(sites);
        }

        /// <summary>
        /// Entry point for losses reported directly by other code rather than found by the scan.
        /// </summary>
        internal static void MachineLost(string kind, Vector3 at, Edible home,
                                         HashSet<CrewSiteVoice> sites)
        {
            Witnessed(kind, at, home, sites);
            LastStand(sites);
        }

        static void Witnessed(string kind, Vector3 at, Edible home,
                              HashSet<CrewSiteVoice> sites)
        {
            Debug.Log($"[CrewAudio] t={Time.time:F3} event=machine-lost site=- kind={kind}");
            CrewSiteVoice best = null;
            // The witness is the nearest calling site within 90 units in full 3D distance. Sites
            // whose home is the lost machine are skipped.
            float bestSq = 90f * 90f;
            foreach (CrewSiteVoice s in sites)
            {
                if (s == null || !s.CanCall) continue;
                if (home != null && s.Home == home) continue;
                float q = (s.Position - at).sqrMagnitude;
                if (q < bestSq) { bestSq = q; best = s; }
            }
            if (best != null)
                CommsDirector.Request(best, "lost_" + kind, 2, 1f, false, null,
                                      7f);
        }

        /// <summary>
        /// Says "last" at most once between Resets, when exactly one non-camp site still has an
        /// intact home and that site can call.
        /// </summary>
        static void LastStand(HashSet<CrewSiteVoice> sites)
        {
            if (lastStandSaid) return;
            CrewSiteVoice last = null;
            int open = 0;
            foreach (CrewSiteVoice s in sites)
            {
                if (s == null || s.IsCamp || s.Home == null || s.HomeLost) continue;
                open++;
                last = s;
            }
            if (open != 1 || !last.CanCall) return;
            lastStandSaid = true;
            CommsDirector.Request(last, "last", 2, MomentLife, false, null,
                                  RetargetCooldown);
        }

        // ------------------------------------------------------------ convoys

        /// <summary>Small talk between the mates in one convoy. Fires only when
        /// every member is calm, nothing is on air, and the wyrm is within
        /// reach of one of them; the nearest mate replies.</summary>
        static void WatchConvoys(HashSet<CrewSiteVoice> sites, float now)
        {
            // Lists are cleared and refilled rather than rebuilt, so groups are reused each frame;
            // a convoy with no sites left keeps an empty list and is skipped by the size check.
            foreach (List<CrewSiteVoice> g in convoys.Values) g.Clear();
            foreach (CrewSiteVoice s in sites)
            {
                if (s == null || s.Convoy == null) continue;
                List<CrewSiteVoice> g;
                if (!convoys.TryGetValue(s.Convoy, out g))
                    convoys[s.Convoy] = g = new List<CrewSiteVoice>(5);
                g.Add(s);
            }

            foreach (var kv in convoys)
            {
                List<CrewSiteVoice> g = kv.Value;
                if (g.Count < 2) continue;
                float due;
                // A convoy seen for the first time gets its first chatter slot 2 to 6 s out
                // instead of speaking at once.
                if (!nextChatter.TryGetValue(kv.Key, out due))
                {
                    nextChatter[kv.Key] = now + Random.Range(2f, 6f);
                    continue;
                }
                if (now < due) continue;

                bool idle = true;
                float nearest = float.MaxValue;
                CrewSiteVoice speaker = null, reply = null;
                int n = 0;
                foreach (CrewSiteVoice s in g)
                {
                    if (s.Current != CrewSiteVoice.State.Working) idle = false;
                    if (s.Speaker == null) continue;
                    n++;
                    nearest = Mathf.Min(nearest, Range(s));
                }
                // Chatter needs every member Working, at least two members with a speaker, one of
                // them within 160 units of the head, nothing transmitting, and 3 s of quiet since
                // the last line.
                if (!idle || n < 2 || nearest > ChatterReach) continue;
                if (CommsDirector.Transmitting) continue;
                if (now - CommsDirector.LastLineAt < ChatterQuiet) continue;

                // The next slot is booked before the pool and reply checks, so a failed attempt
                // still waits 12 to 24 s.
                nextChatter[kv.Key] = now + Random.Range(ChatterMin, ChatterMax);
                // Random.Range on ints excludes its maximum, so pick falls in 0..n−1 and selects
                // the pick-th member that has a speaker.
                int pick = Random.Range(0, n), k = 0;
                foreach (CrewSiteVoice s in g)
                    if (s.Speaker != null && k++ == pick) { speaker = s; break; }
                float best = float.MaxValue;
                foreach (CrewSiteVoice s in g)
                {
                    if (s == speaker || s.Speaker == null) continue;
                    float d = (s.Position - speaker.Position).sqrMagnitude;
                    if (d < best) { best = d; reply = s; }
                }

                int count = speaker.PoolSize("convoy_chatter");
                if (count == 0 || reply == null) continue;
                // Both requests carry the same line index, so the reply comes from the same
                // position in its pool as the opening line, and it is queued to follow the pending
                // chatter.
                int line = LineBag.Deal("convoy_chatter", count);
                Log("convoy-chatter", speaker);
                var pending = CommsDirector.Request(speaker, "convoy_chatter", 0, 0f,
                                false, null, 4f, line, null, ChatterReach);
                CommsDirector.Request(reply, "convoy_reply", 0, .3f,
                                false, null, 10f, line, pending, ChatterReach);
            }
        }

        // -------------------------------------------------------------- helpers

        public static string KindOf(MachineType type) =>
            type == MachineType.Crawler ? "walker" : type.Id;

        /// <summary>
        /// Returns the nearest calling site, by flat range from the head, strictly inside the given
        /// range, or null.
        /// </summary>
        static CrewSiteVoice Witness(HashSet<CrewSiteVoice> sites, float range,
                                     CrewSiteVoice exclude = null)
        {
            CrewSiteVoice best = null;
            float bestD = range;
            foreach (CrewSiteVoice s in sites)
            {
                if (s == null || s == exclude || !s.CanCall) continue;
                float r = Range(s);
                if (r < bestD) { bestD = r; best = s; }
            }
            return best;
        }

        /// <summary>A fight opened at a site: the site calls the approach, and
        /// half the time the nearest other site acknowledges it.</summary>
        internal static void Contact(CrewSiteVoice site, HashSet<CrewSiteVoice> sites)
        {
            // Cue returns null if the approach cue is still cooling down, and then no
            // acknowledgement follows.
            var cue = Cue("approach", site, 1, 6f);
            if (cue == null) return;
            // About half the time, the nearest other calling site within 120 units acknowledges,
            // queued after the approach line.
            if (Random.value > .5f) return;
            CrewSiteVoice other = null;
            float best = 120f * 120f;
            foreach (CrewSiteVoice s in sites)
            {
                if (s == null || s == site || !s.CanCall) continue;
                float d = (s.Position - site.Position).sqrMagnitude;
                if (d < best) { best = d; other = s; }
            }
            if (other != null)
                CommsDirector.Request(other, "ack", 1, LurkSpeed01, false, null, 6f,
                                      follows: cue);
        }

        /// <summary>
        /// Every "target_" cue shares one "target" cooldown key. The cooldown starts as soon as the
        /// key is free, before the request is made, and a null return tells callers nothing was
        /// asked.
        /// </summary>
        static CommsDirector.Pending Cue(string cue, CrewSiteVoice site,
                                         int urgency, float life,
                                         bool preempt = false, CrewSiteVoice subject = null)
        {
            if (site == null) return null;
            float now = Time.time;
            string key = cue.StartsWith("target_") ? "target" : cue;
            if (cooldownUntil.TryGetValue(key, out float until) && now < until)
                return null;
            if (Cooldown.TryGetValue(key, out float cd))
                cooldownUntil[key] = now + cd;
            Log("wyrm-" + cue, subject != null ? subject : site);
            return CommsDirector.Request(site, cue, urgency, 0f,
                                         preempt, subject, life);
        }

        static void Log(string evt, CrewSiteVoice site) =>
            Debug.Log($"[CrewAudio] t={Time.time:F3} event={evt} site={(site != null ? site.name : "-")}");

        // ------------------------------------------------------------ staleness

        static bool GoingFor(CrewSiteVoice subject) =>
            subject == null || (Aim(subject.Position) < AftermathRange &&
                                Closing(subject.Position) > 0f && !subject.HomeLost);

        /// <summary>
        /// Returns false once the moment a cue describes is over; unknown cues and the no-wyrm case
        /// count as still true.
        /// </summary>
        internal static bool StillTrue(string cue, CrewSiteVoice subject)
        {
            if (wyrm == null) return true;
            switch (cue)
            {
                // The line still holds while the wyrm is diving (shallow) or has dived (deep).
                // Surfaced likewise holds while it is up in the air above the surface.
                case "dived": return wyrm.Depth == DepthState.Deep ||
                                     wyrm.Depth == DepthState.Shallow;
                case "surfaced": return wyrm.Depth == DepthState.Surface ||
                                        wyrm.Depth == DepthState.Airborne;
                // Lurking stays true up to a Speed01 of .25, looser than the .1 needed to start
                // it.
                case "lurking": return wyrm.Speed01 < .25f;
                // Receding holds while the wyrm is not closing on the subject faster than 1
                // unit/s.
                case "receding": return subject == null || Closing(subject.Position) < 1f;
            }
            // These lines are about the wyrm going for their subject, and
            // stop being true once it no longer is.
            if (cue == "incoming" || cue == "charging" || cue == "returning" ||
                cue.StartsWith("target_"))
                return GoingFor(subject);
            return true;
        }
    }

    /// <summary>Shuffled-bag selection for voice lines: each fires once before
    /// any repeats, and never the same twice running. Lines compare by INDEX,
    /// never by string.</summary>
    public static class LineBag
    {
        /// <summary>
        /// Per-cue stack of line indices still to deal, dealt from the end.
        /// </summary>
        static readonly Dictionary<string, List<int>> bags = new Dictionary<string, List<int>>();
        static readonly Dictionary<string, int> last = new Dictionary<string, int>();

        internal static void Reset()
        {
            bags.Clear();
            last.Clear();
        }

        /// <summary>
        /// Pools of 0 or 1 always return index 0 and leave the bag untouched. A bag is refilled
        /// when missing, empty or larger than the current pool; a pool that grew only shows its new
        /// indices after the bag empties.
        /// </summary>
        public static int Deal(string cue, int count)
        {
            if (count <= 1) return 0;
            if (!bags.TryGetValue(cue, out List<int> bag) || bag.Count == 0 || bag.Count > count)
            {
                if (bag == null) bag = new List<int>(count);
                bag.Clear();
                for (int i = 0; i < count; i++) bag.Add(i);
                // Fisher–Yates shuffle; j may equal i, so each ordering is equally likely.
                for (int i = count - 1; i > 0; i--)
                {
                    int j = Random.Range(0, i + 1);
                    int t = bag[i]; bag[i] = bag[j]; bag[j] = t;
                }
                // The next index dealt is the last element, so if it matches the previous pick it
                // is swapped with the first: with last pick 2 and shuffle [1,0,2], the bag becomes
                // [2,0,1] and deals 1 first.
                if (last.TryGetValue(cue, out int tail) && bag[bag.Count - 1] == tail)
                { int t = bag[0]; bag[0] = bag[bag.Count - 1]; bag[bag.Count - 1] = t; }
                bags[cue] = bag;
            }
            int pick = bag[bag.Count - 1];
            bag.RemoveAt(bag.Count - 1);
            last[cue] = pick;
            return pick;
        }
    }
}
