using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Random diegetic ambient events, mounted on the ambient mixer's object.
    /// Every 12–35 s a weighted pick plays one of these: a far rumble, a
    /// rockfall, an ash slide, a gust whistle, a metal groan, or a lowered
    /// roar. The groan sounds at the nearest wreck or large company rig within
    /// 400 m. The others sound at a random bearing within their distance band
    /// around the listener. Ash slide, gust, groan and roar are surface-only.
    /// They are skipped while the mixer reports the listener submerged. With
    /// nothing eligible the draw is skipped. Three pooled 3D sources let
    /// events overlap.
    /// </summary>
    public sealed class AmbientEvents : MonoBehaviour
    {
        private const int EventCount = 6;
        private const int PoolSize = 3;
        private const float MinDistance = 60f;
        private const float MaxDistance = 600f;
        private const float IntervalMinSeconds = 12f;
        private const float IntervalMaxSeconds = 35f;
        private const float PitchJitterSemitones = 2f;
        // Above this Submerged01, surface-only events are skipped.
        private const float UndergroundThreshold = 0.5f;
        private const float SiteRangeMeters = 400f;
        private const float MinPitchForTiming = 0.01f;

        private const int PlaceBearing = 0;
        private const int PlaceSite = 1;

        /// <summary>far_rumble, rockfall, ash_slide, gust_whistle, metal_groan, roar.</summary>
        private static readonly string[] Bank =
            { "world/far_rumble", "world/rockfall", "world/ash_slide", "world/gust_whistle", "world/metal_groan", "wyrm/roar" };

        /// <summary>Per-event listener-relative distance bands, meters.</summary>
        private static readonly float[] BandMin = { 150f, 120f, 120f, 60f, 0f, 250f };
        private static readonly float[] BandMax = { 300f, 260f, 260f, 150f, 400f, 400f };

        /// <summary>True: skipped while the mixer reports the listener submerged.</summary>
        private static readonly bool[] SurfaceOnly = { false, false, true, true, true, true };

        private static readonly int[] Placement =
            { PlaceBearing, PlaceBearing, PlaceBearing, PlaceBearing, PlaceSite, PlaceBearing };

        /// <summary>Pick weights, counted only for eligible events.</summary>
        private static readonly float[] Weight = { 3f, 3f, 2f, 3f, 3f, 1f };

        /// <summary>Per-event playback volumes.</summary>
        private static readonly float[] Volume = { 0.7f, 0.7f, 0.7f, 0.7f, 0.7f, 0.45f };

        /// <summary>Natural per-clip pitch: the roar sits lower.</summary>
        private static readonly float[] BasePitch = { 1f, 1f, 1f, 1f, 1f, 0.7f };

        // Each pool slot owns its own GameObject so the voice's world position
        // is literally the GameObject's position — no parent chain to keep in
        // sync.
        private readonly GameObject[] _poolObjects = new GameObject[PoolSize];
        private readonly AudioSource[] _pool = new AudioSource[PoolSize];
        private readonly float[] _busyUntil = new float[PoolSize];

        private readonly bool[] _hasClips = new bool[EventCount];
        private readonly bool[] _eligible = new bool[EventCount];

        private AmbientMixer _mixer;
        private float _timer;
        /// <summary>
        /// Fixed nonzero seed, so the event sequence is the same on every run. An xorshift state of
        /// zero would stay zero forever.
        /// </summary>
        private uint _rng = 1013904242u;

        /// <summary>Time the last ambient event fired; the AmbientBudget duck reads this.</summary>
        public float LastShotTime { get; private set; } = float.NegativeInfinity;

        public static AmbientEvents Instance { get; private set; }

        /// <summary>Listener position the next event rolls against.</summary>
        public Vector3 ListenerPosition => transform.position;

        /// <summary>Near band edge of the last fired event.</summary>
        public float LastBandMin { get; private set; }
        /// <summary>Far band edge of the last fired event.</summary>
        public float LastBandMax { get; private set; }
        /// <summary>How many events have ever fired.</summary>
        public int EventsPlayed { get; private set; }

        public static AmbientEvents Attach(AmbientMixer mixer)
        {
            var owner = mixer.gameObject;
            var e = owner.AddComponent<AmbientEvents>();
            e.Init(mixer);
            Instance = e;
            return e;
        }

        private void Init(AmbientMixer mixer)
        {
            _mixer = mixer;
            for (int i = 0; i < EventCount; i++)
            {
                // Checked once at attach, so clips added to the bank later are never picked.
                _hasClips[i] = SoundBank.Exists(Bank[i]);
            }
            for (int i = 0; i < PoolSize; i++)
            {
                // The GameObject stays an unparented world root: the voice's
                // position is its transform.position.
                var go = new GameObject("AmbientEvent" + i);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;   // diegetic 3D
                src.rolloffMode = AudioRolloffMode.Logarithmic;
                src.minDistance = MinDistance;
                src.maxDistance = MaxDistance;
                src.dopplerLevel = 0f;
                src.volume = 1f;
                _poolObjects[i] = go;
                _pool[i] = src;
            }
            _timer = NextInterval();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            for (int i = 0; i < PoolSize; i++)
            {
                if (_poolObjects[i] != null) Destroy(_poolObjects[i]);
            }
        }

        private void Update()
        {
            _timer -= Time.deltaTime;
            if (_timer > 0f) return;
            // The timer is rearmed before the attempt, so a skipped draw still waits a full 12 to
            // 35 s interval.
            _timer = NextInterval();
            TryFire(out _, out _);
        }

        /// <summary>
        /// E2E hook: fire one event now on the normal machinery (same pick,
        /// same bands), and restart the timer so the instant pick doesn't
        /// double-fire.
        /// </summary>
        public bool FireNow(out Vector3 at, out string bank)
        {
            _timer = NextInterval();
            return TryFire(out at, out bank);
        }

        private bool TryFire(out Vector3 at, out string bank)
        {
            at = Vector3.zero;
            bank = null;

            Vector3 listener = transform.position;
            // With no mixer every event counts as surface-eligible.
            bool surface = _mixer == null || _mixer.Submerged01 <= UndergroundThreshold;

            // Site resolution happens once per fire: a "site" event needs a
            // wreck or large rig within 400 m, and its position is that site.
            bool siteResolved = false;
            bool siteFound = false;
            Vector3 sitePos = Vector3.zero;

            // Eligibility: asset present, not a surface-only event underground,
            // not a site-anchored event without a site.
            float eligibleWeight = 0f;
            for (int i = 0; i < EventCount; i++)
            {
                bool ok = _hasClips[i] && !(SurfaceOnly[i] && !surface);
                if (ok && Placement[i] == PlaceSite)
                {
                    // The site lookup runs at most once per draw, and only when a site event is
                    // otherwise eligible.
                    if (!siteResolved) { siteFound = NearestSite(listener, out sitePos); siteResolved = true; }
                    ok = siteFound;
                }
                _eligible[i] = ok;
                if (ok) eligibleWeight += Weight[i];
            }
            // This guard makes sure idx below is set before it is used.
            if (eligibleWeight <= 0f) return false; // nothing eligible: wait for the next draw

            // Weighted pick over the eligible events.
            float pick = Next01() * eligibleWeight;
            int idx = -1;
            for (int i = 0; i < EventCount; i++)
            {
                if (!_eligible[i]) continue;
                idx = i;
                pick -= Weight[i];
                // Next01 can return 0, and pick 0 lands on the first eligible event. Float
                // leftovers fall through to the last eligible one.
                if (pick <= 0f) break;
            }

            // Placement: diegetic around the listener, except site events which
            // sound AT the site.
            if (Placement[idx] == PlaceSite)
            {
                at = sitePos;
            }
            else
            {
                // The event stays at the listener's height, so only horizontal distance inside the
                // band varies.
                float bearing = Next01() * Mathf.PI * 2f;
                float dist = Mathf.Lerp(BandMin[idx], BandMax[idx], Next01());
                at = new Vector3(
                    listener.x + Mathf.Cos(bearing) * dist,
                    listener.y,
                    listener.z + Mathf.Sin(bearing) * dist);
            }

            // Pool slot: a free one, else the one closest to finishing.
            float now = Time.time;
            int slot = FreeSlot(now);
            var src = _pool[slot];
            // The slot is moved before Play, so a stolen slot's old sound continues from the new
            // spot until Play restarts it.
            src.transform.position = at;

            var clip = SoundBank.Play(src, Bank[idx], PitchJitterSemitones, Volume[idx], BasePitch[idx]);
            // A failed play leaves LastShotTime unchanged, so no duck and no count follow.
            if (clip == null) return false;

            // Playback time scales as length divided by pitch. A 4 s clip at pitch 0.5 holds the
            // slot for 8 s.
            _busyUntil[slot] = now + clip.length / Mathf.Max(MinPitchForTiming, src.pitch);
            LastBandMin = BandMin[idx];
            LastBandMax = BandMax[idx];
            LastShotTime = now;
            EventsPlayed++;
            bank = Bank[idx];
            return true;
        }

        /// <summary>Index of a pool slot free at `now`, else the soonest-to-finish one.</summary>
        private int FreeSlot(float now)
        {
            int best = 0;
            for (int i = 0; i < PoolSize; i++)
            {
                // The first free slot wins. Otherwise best keeps the earliest end time seen.
                if (now >= _busyUntil[i]) return i;
                if (_busyUntil[i] < _busyUntil[best]) best = i;
            }
            return best;
        }

        /// <summary>
        /// Nearest wreck site or large company rig within 400 m of the
        /// listener, by horizontal distance.
        /// </summary>
        private static bool NearestSite(Vector3 listener, out Vector3 site)
        {
            site = Vector3.zero;
            // Candidates start at the 400 m range, so only sites at or within it can win.
            float best = SiteRangeMeters;
            bool found = false;

            var wrecks = WreckSite.Live;
            for (int i = 0; i < wrecks.Count; i++)
            {
                var w = wrecks[i];
                if (w == null) continue;
                var p = w.transform.position;
                float d = Vector2.Distance(new Vector2(listener.x, listener.z), new Vector2(p.x, p.z));
                // Ties replace the earlier pick, so an equally near rig wins over a wreck.
                if (d > best) continue;
                best = d;
                site = p;
                found = true;
            }

            var companies = CompanyRig.Live;
            for (int i = 0; i < companies.Count; i++)
            {
                var c = companies[i];
                if (c == null || c.IsSmall) continue; // small rigs are no site
                var p = c.transform.position;
                float d = Vector2.Distance(new Vector2(listener.x, listener.z), new Vector2(p.x, p.z));
                if (d > best) continue;
                best = d;
                site = p;
                found = true;
            }
            return found;
        }

        private float NextInterval() => Mathf.Lerp(IntervalMinSeconds, IntervalMaxSeconds, Next01());

        private float Next01()
        {
            uint x = _rng; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _rng = x;
            // Dividing by 2^32 keeps the result in [0, 1).
            return x / 4294967296f;
        }
    }
}
