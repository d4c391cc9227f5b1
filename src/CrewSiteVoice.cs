using System.Collections.Generic;
using Cinder.Flow;
using UnityEngine;

namespace Cinder
{
    /// <summary>Voices for one work site: workers in the open and their camp.
    /// A group voice is its camp if it stands alone, else it hangs off a machine or a convoy truck.</summary>
    ///
    /// <remarks>Line selection is shared – CommsDirector for what is said, CrewNarrator for why – and every
    /// group voice sits on the one shared net.</remarks>
    public sealed class CrewSiteVoice : MonoBehaviour
    {
        /// <summary>The delays before a hit or a loss is reported.</summary>
        const float HitReportDelay = 0.4f, LossReportDelay = 0.8f;

        /// <summary>
        /// The index into this array comes from each worker's Voice, which is dealt round-robin, so
        /// consecutive workers across all sites cycle through the four names; bank names are built
        /// as "comms/{pool}_{name}".
        /// </summary>
        public static readonly string[] Cast = {"roger", "sarah", "liam", "laura"};

        sealed class Worker
        {
            public CrewFigure figure;
            public AudioSource source;
            public float next;
            public bool shouted;
        }
        public enum State
        {
            /// <summary>At work – the site is ordinary.</summary>
            Working,
            /// <summary>The Wyrm is near.</summary>
            Approach,
            /// <summary>Flight is underway.</summary>
            Alarm,
            /// <summary>Someone is lost – the hit or the loss is being reported.</summary>
            Struck,
            /// <summary>The line has gone out.</summary>
            Aftermath
        }

        public State Current { get; private set; }
        /// <summary>
        /// This relies on the enum order: Alarm, Struck and Aftermath all count as struck, so
        /// reordering the enum changes this test.
        /// </summary>
        public bool Struck => Current >= State.Alarm;

        readonly List<Worker> workers = new();
        readonly HashSet<CrewFigure> eaten = new();
        Edible home;
        bool camp;
        AudioSource radio;
        WyrmController wyrm;
        float nextWyrmSearch;
        float stateTime;
        float nextComms;
        float nextGroan;
        int groans;
        bool homeReported;

        /// <summary>The kind of machine this site belongs to, for the narrator.</summary>
        public string Kind { get; private set; } = "camp";
        internal Edible Home => home;
        /// <summary>
        /// Only a home that exists and has been consumed counts; a camp with no home never reports
        /// its home lost.
        /// </summary>
        internal bool HomeLost => home != null && home.Consumed;
        internal bool WasStruck => homeReported || eaten.Count > 0;
        internal bool engaged;
        internal bool left;
        /// <summary>
        /// MaxValue means no range has been measured yet, so the first real distance always becomes
        /// the minimum.
        /// </summary>
        internal float minRange = float.MaxValue;
        /// <summary>When the Wyrm last turned toward this group.</summary>
        internal float lastTargeted = -99, awaySince = -1;
        internal bool aftermathSaid;
        internal float leftAt;
        /// <summary>A group that should speak can speak – not when its machine is taken, and not when there is
        /// no one to speak.</summary>
        internal bool CanCall => Current <= State.Alarm && !HomeLost && Speaker != null;
        /// <summary>Trucks of one column share a line – they are one unit on one channel.</summary>
        internal Convoy Convoy { get; private set; }

        public static CrewSiteVoice Attach(Transform parent, Edible home,
            IEnumerable<CrewFigure> members)
        {
            // The counter is static, so names stay unique across every site in the session, e.g.
            // CrewSite0, CrewSite1.
            var go = new GameObject("CrewSite" + (nextSite++));
            go.transform.SetParent(parent, false);
            var voice = go.AddComponent<CrewSiteVoice>();
            voice.home = home;
            var rig = home != null ? home.GetComponent<CompanyRig>() : null;
            voice.Convoy = home != null ? home.GetComponentInParent<Convoy>() : null;
            // A site counts as a camp only when its home has neither a company rig nor a convoy
            // above it; a null home is therefore always a camp.
            voice.camp = rig == null && voice.Convoy == null;
            if (rig != null && rig.Type != null) voice.Kind = CrewNarrator.KindOf(rig.Type);
            else if (voice.Convoy != null) voice.Kind = "truck";
            // The site is placed on its home before any sound is set up, so the first frame is
            // already in the right spot.
            voice.FollowHome();
            foreach (var member in members)
            {
                // Null members are skipped without using up a voice, so the round-robin cast stays
                // continuous.
                if (member == null) continue;
                member.Group = voice;
                // For example, with four names, the fifth worker ever attached gets index 0 again.
                member.Voice = (nextVoice++) % Cast.Length;
                voice.workers.Add(new Worker
                {
                    figure = member, next = Time.time + Random.Range(1f, 6f),
                    source = Spatial(member.gameObject, WorkerMin, WorkerMax, VoicePriority, 0.9f)
                });
            }
            SoundBank.Prewarm("human/scream", "human/shout", "comms/squelch");
            if (voice.Convoy != null) SoundBank.Prewarm("machine/convoy_horn");
            return voice;
        }
        static int nextVoice, nextSite;

        void Start()
        {
            // The radio carries much further than a voice (40 to 220 m against 3 to 70 m) and has
            // a higher priority, 32 against 64, so Unity drops it last when voices run short.
            radio = Spatial(gameObject, RadioMin, RadioMax, RadioPriority, 1);
            // A speaker two hundred metres away in a radio – dull, near mono, a touch of fuzz.
            var highPass = gameObject.AddComponent<AudioHighPassFilter>(); highPass.cutoffFrequency = 350f;
            var lowPass = gameObject.AddComponent<AudioLowPassFilter>(); lowPass.cutoffFrequency = 3400f;
            var fuzz = gameObject.AddComponent<AudioDistortionFilter>(); fuzz.distortionLevel = 0.25f;
            CommsDirector.Register(this);
        }

        void OnDestroy() => CommsDirector.Unregister(this);

        static AudioSource Spatial(GameObject host, float min, float max, int priority, float volume)
        {
            var s = host.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1;
            s.dopplerLevel = 0;
            s.spread = 0;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = min;
            s.maxDistance = max;
            s.priority = priority;
            s.volume = volume;
            return s;
        }

        static bool Visible(CrewFigure c) => c != null && c.isActiveAndEnabled && !(c.SelfEdible is { Consumed: true });

        public CrewFigure Speaker { get { foreach (var w in workers) if (Visible(w.figure)) return w.figure; return null; } }

        public Vector3 Position => transform.position;
        /// <summary>True for its camp; a machine's or truck's group is false.</summary>
        public bool IsCamp => camp;

        void Update()
        {
            if (wyrm == null && Time.time >= nextWyrmSearch)
            {
                nextWyrmSearch = Time.time + 1f;
                wyrm = FindAnyObjectByType<WyrmController>();
            }
            // While the Wyrm is missing, disabled or play is blocked, no time builds up in the
            // state and no state changes happen.
            if (wyrm == null || !wyrm.enabled || GameFlow.RunInputBlocked) return;
            stateTime += Time.deltaTime;
            FollowHome();
            bool panic = false;
            foreach (var w in workers)
            {
                var c = w.figure;
                if (c == null) continue;
                // Taken workers scream once; the rest flee, below.
                if (c.SelfEdible is { Consumed: true } && eaten.Add(c))
                {
                    PlayAt("human/scream", c.transform.position + Vector3.up * 1.6f, 3f, 105f, VoicePriority);
                    Advance(State.Struck);
                    Debug.Log($"[CrewAudio] t={Time.time:F3} event=worker-taken site={name}");
                    // A preempting loss report at urgency 3 can cut off a lower-urgency line on
                    // air; the 0.8 s delay lets the scream come first.
                    CommsDirector.Request(this, "loss", 3, delay: LossReportDelay, preempt: true);
                }
                if (Visible(c)) panic |= c.Panicking;
            }
            var head = wyrm.HeadPosition;
            var dist = Vector2.Distance(new Vector2(head.x, head.z), new Vector2(Position.x, Position.z));
            // When the machine is taken the line says so – before the workers' flight does.
            if (home is { Consumed: true } && !homeReported)
            {
                homeReported = true;
                Advance(State.Struck);
                Debug.Log($"[CrewAudio] t={Time.time:F3} event=home-destroyed site={name} camp={camp}");
                // A camp has no machine of its own to report.
                if (!camp) CommsDirector.Request(this, "hit", 3, delay: HitReportDelay, preempt: true);
                if (Convoy != null)
                    CrewNarrator.MachineLost("truck", Position, home, CommsDirector.Sites);
            }
            // A convoy's flight is shared by the whole column: the Wyrm near, or another truck lost.
            bool flight = Convoy != null && (dist < ConvoyAlarmRadius || ConvoyLost());
            // Alarm is checked before Approach, so a nearby Wyrm never pulls a site that is
            // fleeing back down; Advance only moves forward anyway.
            if (panic || flight || NearbyMachineLost(Position)) Advance(State.Alarm);
            else if (dist < ApproachRadius) Advance(State.Approach);
            // Aftermath follows only a lost home and at least 6 s in Struck; a site that only lost
            // workers stays in Struck.
            if (Current == State.Struck && home is { Consumed: true } && stateTime > 6f) Advance(State.Aftermath);

            switch (Current)
            {
                // Convoy sites make no work noise.
                case State.Working when Convoy == null: TickWork(); break;
                // nextComms of 0 means the contact call was already made, so Approach calls only
                // once per entry.
                case State.Approach when nextComms > 0 && Time.time >= nextComms:
                    nextComms = 0;
                    CrewNarrator.Contact(this, CommsDirector.Sites); break;
                case State.Alarm:
                    if (Time.time >= nextComms)
                    {
                        // Only call when the line has been quiet for a while.
                        if (Time.time - CommsDirector.LastLineAt > 4f)
                            CommsDirector.Request(this, camp ? "camp" : "alarm", 2, lifetime: 4f);
                        // The next alarm attempt comes 8 to 12 s later whether or not the request
                        // was made or heard.
                        nextComms = Time.time + Random.Range(8f, 12f);
                    }
                    TickFlight();
                    break;
                case State.Struck: TickFlight(); break;
                case State.Aftermath:
                    // At most three groans, spaced 7 to 13 s apart, starting 3 s after entering
                    // Aftermath.
                    if (groans < 3 && Time.time >= nextGroan)
                    {
                        PlayAt("human/wounded", Position + Vector3.up * 0.5f, 3, 70, VoicePriority);
                        groans++;
                        nextGroan = Time.time + Random.Range(7f, 13f);
                    }
                    break;
            }
        }

        void FollowHome()
        {
            if (home != null && home.gameObject.activeInHierarchy)
                transform.position = home.transform.position + Vector3.up * 2f;
            else if (home == null && workers.Count > 0 && workers[0].figure != null && Current == State.Working)
                transform.position = workers[0].figure.transform.position + Vector3.up * 1.6f;
        }

        void Advance(State next)
        {
            // States only move forward; a call with an equal or earlier state does nothing, and
            // the timers are not reset.
            if (next <= Current) return;
            // Convoy drivers sound horns when the wyrm is detected: one horn for the column.
            if (next == State.Alarm && Convoy != null && Convoy.TryHorn(8f) && home != null && home.gameObject.activeInHierarchy)
            {
                PlayAt("machine/convoy_horn", home.transform.position + Vector3.up * 2f, 8f, 260f, 32);
                Debug.Log($"[CrewAudio] t={Time.time:F3} event=convoy-horn site={name}");
            }
            Current = next;
            stateTime = 0;
            // Alarm gets 0, so its first call is tried on the next tick; other states wait 0.3 to
            // 1.2 s.
            nextComms = Time.time + (next == State.Alarm ? 0 : Random.Range(0.3f, 1.2f));
            if (next == State.Aftermath)
            {
                nextGroan = Time.time + 3;
                // In the aftermath nothing that was waiting is said any more.
                CommsDirector.Cancel(this);
            }
        }

        void TickWork()
        {
            foreach (var w in workers)
            {
                var c = w.figure;
                if (!Visible(c) || Time.time < w.next) continue;
                // Work noises at short range.
                var clip = SoundBank.Pick(Random.value < LossReportDelay ? "human/tool" : "human/effort");
                if (clip != null)
                {
                    // This source is shared with panic cries, so range and priority are set again
                    // before every play.
                    w.source.minDistance = ToolMin; w.source.maxDistance = ToolMax; w.source.priority = ToolPriority;
                    w.source.PlayOneShot(clip, LossReportDelay);
                }
                w.next = Time.time + Random.Range(4f, 10f);
            }
        }

        void TickFlight()
        {
            foreach (var w in workers)
            {
                if (!Visible(w.figure) || !w.figure.Panicking || Time.time < w.next) continue;
                // Panic cries at ordinary range – one voice per fleeing worker.
                w.source.minDistance = WorkerMin; w.source.maxDistance = WorkerMax; w.source.priority = VoicePriority;
                // Each worker shouts first, then flees.
                var clip = SoundBank.Pick(w.shouted ? "human/flee" : "human/shout");
                if (clip != null) w.source.PlayOneShot(clip, 1.0f);
                // The first cry is a shout, and every cry after it is a flee clip.
                w.shouted = true;
                w.next = Time.time + Random.Range(2.5f, 4.5f);
            }
        }

        /// <summary>Cuts this site's radio off mid-line.</summary>
        internal void StopTransmission()
        {
            if (radio != null) radio.Stop();
        }
        /// <summary>True when another truck of this convoy has been lost.</summary>
        bool ConvoyLost()
        {
            foreach (var other in CommsDirector.Sites)
                if (other != null && other != this && other.Convoy == Convoy && other.HomeLost)
                    return true;
            return false;
        }
        static readonly HashSet<string> ConvoyPools = new() {"approach", "alarm", "hit"};
        /// <summary>Which bank serves the line: convoy sites have their own pools for some cues.</summary>
        internal string PoolFor(string cue) =>
            Convoy != null && ConvoyPools.Contains(cue) ? "convoy_" + cue : cue;
        /// <summary>How many lines the caller's pool holds for a cue.</summary>
        internal int PoolSize(string pool)
        {
            var speaker = Speaker;
            // Returns 0 when nobody is left to speak, the same as an empty bank.
            return speaker == null ? 0 : SoundBank.Load($"comms/{pool}_{Cast[speaker.Voice]}").Length;
        }
        /// <summary>Speaks a line from the named pool at this point: squelch, then the call through the radio's character.
        /// A non-negative index plays that exact line.</summary>
        internal float Speak(string cue, CrewSiteVoice subject = null, int index = -1)
        {
            var speaker = Speaker;
            if (speaker == null || radio == null) return 0;
            cue = PoolFor(cue);
            var bank = SoundBank.Load($"comms/{cue}_{Cast[speaker.Voice]}");
            if (bank.Length == 0) return 0;
            // Clips must be named like "alarm_03": a fixed index wraps modulo the bank size, e.g.
            // 5 in a bank of 4 gives _01.
            var wanted = $"{cue}_{(index >= 0 ? index % bank.Length : LineBag.Deal(cue, bank.Length)):00}";
            // If no clip has the wanted name, the first clip in the bank plays.
            var clip = bank[0];
            foreach (var c in bank)
                if (c != null && c.name == wanted) { clip = c; break; }
            if (clip == null) return 0;
            var squelch = SoundBank.Pick("comms/squelch");
            float start = 0;
            if (squelch != null)
            {
                radio.PlayOneShot(squelch, 0.6f);
                // The line starts 70% of the way through the squelch, so the two overlap a little.
                start = squelch.length * 0.7f;
            }
            radio.clip = clip;
            radio.PlayDelayed(start);
            // Narration instrumentation: which site spoke, which line, when, how long, and from which
            // bearing (relative to the head listener).
            var listener = HeadListenerTransform();
            if (listener != null)
            {
                var local = listener.InverseTransformPoint(transform.position);
                var subj = subject != null ? subject : this;
                Debug.Log($"[CrewAudio] t={Time.time:F3} {cue} site={name} voice={Cast[speaker.Voice]} " +
                    $"line={clip.name} length={start + clip.length:F2} azimuth={Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg:F0} " +
                    $"distance={local.magnitude:F1} muffled={(AmbientMixer.Instance != null && AmbientMixer.Instance.LowPassCutoff < 5000f ? 1 : 0)}" +
                    (wyrm != null ? $" subject={subj.name} depth={wyrm.Depth} speed={wyrm.Speed01:F2} " +
                        $"aim={CrewNarrator.Aim(subj.Position):F0} closing={CrewNarrator.Closing(subj.Position):F1}" : ""));
            }
            // The returned length includes the squelch lead-in, and the director uses it to set
            // when the line is over.
            return start + clip.length;
        }
        static Transform HeadListenerTransform()
        {
            var h = FindAnyObjectByType<HeadListener>();
            return h != null ? h.transform : null;
        }
        static void PlayAt(string bank, Vector3 at, float min, float max, int priority)
        {
            var clip = SoundBank.Pick(bank);
            if (clip == null) return;
            var go = new GameObject("Crew one-shot " + bank) {transform = {position = at}};
            var s = Spatial(go, min, max, priority, 1f);
            s.clip = clip;
            s.Play();
            // The extra 0.1 s keeps the object from being destroyed before the clip has finished.
            Object.Destroy(go, clip.length + 0.1f);
        }

        /// <summary>True when a machine within strike radius – another site's or any company rig – has been
        /// lost.</summary>
        static bool NearbyMachineLost(Vector3 at)
        {
            foreach (var voice in CommsDirector.Sites)
                if (voice != null && voice.HomeLost && !voice.camp && (voice.Position - at).sqrMagnitude < StrikeRadius * StrikeRadius)
                    return true;
            foreach (var rig in CompanyRig.Live)
            {
                if (rig == null) continue;
                var edible = rig.Edible;
                if (edible != null && edible.Consumed && (rig.transform.position - at).sqrMagnitude < StrikeRadius * StrikeRadius)
                    return true;
            }
            return false;
        }

        const float ApproachRadius = 80;
        /// <summary>Audible communications ("≈90 m").</summary>
        public const float AudibleCommsDistance = 90;
        const float StrikeRadius = 70;
        const float WorkerMin = 3, WorkerMax = 70;
        const float ToolMin = 2, ToolMax = 45;
        const float RadioMin = 40, RadioMax = 220;
        const int RadioPriority = 32, VoicePriority = 64, ToolPriority = 128;
        const float ConvoyAlarmRadius = 55f;
    }
}
