using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Breathing that follows exertion: the cycle period narrows from rest to pant and is jittered
    /// per cycle, and the synth voice stands in when no clip is banked.
    /// </summary>
    public sealed class WyrmBreath : MonoBehaviour
    {
        const float MinDistance = 6f;
        const float MaxDistance = 160f;
        const float DopplerLevel = 0.3f;

        // Voluntary exertion -> breathlessness. It climbs fast and eases
        // back slowly once she rests.
        const float BreathlessRiseSeconds = 0.5f;
        const float BreathlessDecaySeconds = 6f;

        // Cadence: a slow rest breath every ~11 s, closing to a 2.4 s pant
        // when winded. Each cycle is rolled by up to ±35 % so the rhythm
        // never settles into a metronome, and a resting cycle sometimes
        // stays silent outright — breathing also pauses by itself.
        const float RestPeriodSeconds = 11f;
        const float PantPeriodSeconds = 2.4f;
        const float PeriodJitter = 0.35f;
        const float QuietCycleChance = 0.25f;
        const float QuietCycleMaxBreathless = 0.30f;
        const float PantThreshold = 0.45f;

        const float RestVolume = 0.55f;
        const float PantVolume = 1.0f;
        const float VolumeJitter = 0.20f;
        const float PitchJitterSemitones = 2f;

        const float SubmergedHoldThreshold = 0.5f;

        const float SynthSlowSeconds = 3.2f;
        const float SynthPantSeconds = 1.2f;

        const string SlowBank = "wyrm/breath_slow";
        const string PantBank = "wyrm/breath_pant";

        WyrmController _wyrm;
        WyrmVoice _voice;
        AudioSource _source;
        ProceduralVoice _synth;

        float _breathless;
        float _phase; // 0..1 through the current cycle
        float _periodScale = 1f;
        float _lastBreathAt = -1f;
        bool _lastCycleQuiet;
        /// <summary>
        /// A fixed non-zero seed; xorshift never leaves zero, so the seed must not be zero. The
        /// same seed gives the same rhythm every run.
        /// </summary>
        uint _rng = 0x5EED0B7Au;

        public float Breathless01 => _breathless;
        public float LastIntervalSeconds { get; private set; } = -1f;
        public int BreathCount { get; private set; }

        /// <summary>
        /// True when the synth voice answered the most recent breath — no
        /// bank clip loaded, so the breath was procedural.
        /// </summary>
        public bool LastWasSynth { get; private set; }

        /// <summary>
        /// True while breathing is held back: the wyrm is deep or airborne,
        /// has no life left, or the mix is submerged. The phase itself also
        /// waits out a voice line.
        /// </summary>
        public bool Holding { get; private set; }

        public static WyrmBreath Attach(WyrmController wyrm, WyrmVoice voice)
        {
            var go = new GameObject("WyrmBreath");
            go.transform.SetParent(wyrm.transform, false);
            var breath = go.AddComponent<WyrmBreath>();
            breath.Init(wyrm, voice);
            return breath;
        }

        void Init(WyrmController wyrm, WyrmVoice voice)
        {
            _wyrm = wyrm;
            _voice = voice;

            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Logarithmic;
            _source.minDistance = MinDistance;
            _source.maxDistance = MaxDistance;
            _source.dopplerLevel = DopplerLevel;
            _source.volume = HeadListener.SelfTrim(MinDistance);

            _synth = ProceduralVoice.Attach(gameObject);
        }

        void LateUpdate()
        {
            if (_wyrm == null)
                return;

            transform.position = _wyrm.HeadPosition;

            // Scaled time: breath slows with the rest of her when time is slow.
            float delta = Time.deltaTime;
            float exertion = _wyrm.Exertion01;
            // Different rates up and down: from 0 to full exertion takes 0.5 s, and easing back
            // from 1 to 0 takes 6 s.
            float riseRate = exertion > _breathless
                ? 1f / BreathlessRiseSeconds
                : 1f / BreathlessDecaySeconds;
            _breathless = Mathf.MoveTowards(
                _breathless, exertion, riseRate * delta);

            var depth = _wyrm.Depth;
            var mix = AmbientMixer.Instance;
            Holding =
                depth == DepthState.Deep ||
                depth == DepthState.Airborne ||
                _wyrm.LifeRemaining01 <= 0f ||
                (mix != null && mix.Submerged01 > SubmergedHoldThreshold);
            // While holding, the phase is frozen, not reset, so breathing picks up mid-cycle once
            // the hold ends.
            if (Holding)
                return;

            // The period runs from 11 s at rest to 2.4 s when fully winded, and is scaled by this
            // cycle's jitter. At breathless 0.5 that is about 6.7 s before jitter.
            _phase += delta /
                      (Mathf.Lerp(RestPeriodSeconds, PantPeriodSeconds, _breathless) *
                       _periodScale);
            if (_phase < 1f)
                return;

            if (_voice != null && _voice.Speaking)
            {
                // Pinned at the end so the breath comes on the first frame the voice goes quiet,
                // not a whole cycle later.
                _phase = 1f;
                return;
            }

            // Start a new cycle and roll the next period.
            _phase = 0f;
            // Scale is in 0.65..1.35.
            _periodScale = 1f + (Next01() * 2f - 1f) * PeriodJitter;

            // Resting cycles sometimes stay silent: breathing is not a
            // constant, but two quiet cycles never follow each other.
            bool quiet = _breathless <= QuietCycleMaxBreathless &&
                         !_lastCycleQuiet &&
                         Next01() < QuietCycleChance;
            _lastCycleQuiet = quiet;
            if (quiet)
                return;

            Breathe();
        }

        void Breathe()
        {
            bool pant = _breathless >= PantThreshold;
            // Volume runs from 0.55 to 1.0 with breathlessness, then ±20% jitter, so it can go up
            // to 1.2.
            float volume = Mathf.Lerp(RestVolume, PantVolume, _breathless) *
                           (1f + (Next01() * 2f - 1f) * VolumeJitter);
            float pitch = WyrmVoice.StagePitch(_wyrm.GrowthStage);

            var clip = SoundBank.Play(
                _source, pant ? PantBank : SlowBank,
                PitchJitterSemitones, volume, pitch);
            LastWasSynth = clip == null;
            if (clip == null)
            {
                // No banked take: the synth voice carries this breath.
                float semitones = (Next01() * 2f - 1f) * PitchJitterSemitones;
                _synth.Trigger(
                    ProceduralVoice.Kind.Breath,
                    pant ? SynthPantSeconds : SynthSlowSeconds,
                    pitch * Mathf.Pow(2f, semitones / 12f),
                    volume);
            }

            float now = Time.time;
            if (_lastBreathAt >= 0f)
                LastIntervalSeconds = now - _lastBreathAt;
            _lastBreathAt = now;
            BreathCount++;
        }

        /// <summary>
        /// A 32-bit xorshift step. Dividing by 2^32 gives a value in [0, 1).
        /// </summary>
        float Next01()
        {
            var x = _rng;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _rng = x;
            return x / 4294967296f;
        }
    }
}
