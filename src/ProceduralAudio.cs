using UnityEngine;

namespace Cinder
{
    // Procedural audio. Every sound is synthesized per sample on the audio DSP thread
    // (OnAudioFilterRead) from the state WyrmController publishes; no AudioClips are pre-rendered.
    //
    // Layers: a sustained body rumble (brown noise + low sine -> one-pole LP, gain and cutoff
    // slew-smoothed per sample), a surfacing whoosh, a re-entry boom, an eating crunch/thump,
    // a liquid-hazard bed (molten metal hiss and crackle, or water churn) and a grip scrape
    // over thin ash. All live in the single OnAudioFilterRead of the one AudioSource.
    //
    // Threading: Update only publishes plain fields on the main thread; the DSP callback
    // snapshots them once per buffer and owns all synthesis state.
    [RequireComponent(typeof(AudioSource))]
    public sealed class ProceduralAudio : MonoBehaviour
    {
        private const float BrownLeak = 0.02f;
        private const float BrownMakeup = 7f;
        private const double RumbleFreqHz = 38.0;
        private const double LfoFreqHz = 0.3;
        private const float LfoWobbleDepth = 0.15f;
        private const float WhooshDuration = 0.8f;
        private const float WhooshAttack = 0.05f;
        private const float WhooshDecayTau = 0.35f;
        private const float WhooshFilterCoeff = 0.35f;
        private const float BoomDuration = 1.2f;
        private const float BoomDecayTau = 0.4f;
        private const double BoomFreqHz = 45.0;
        private const float BoomNoiseBurstDuration = 0.15f;
        private const float RumbleSmoothSeconds = 0.15f;
        private const float CutoffSmoothSeconds = 0.25f;
        private const float LiquidPanicRampInSeconds = 0.3f;
        private const float LiquidPanicRampOutSeconds = 0.8f;
        private const float LiquidPanicLevel = 0.4f;
        private const float MetalHissHighpassCoeff = 0.15f;
        private const float MetalCrackleProbabilityPerSample = 4e-05f;
        private const float MetalCrackleDecayPerSecond = 45f;
        private const float MetalCrackleGain = 0.8f;
        private const float WaterChurnLeak = 0.008f;
        private const float WaterChurnMakeup = 9f;
        private const double WaterWobbleFreqHz = 0.18;
        private const float WaterWobbleDepth = 0.35f;
        private const float MasterLevel = 0.25f;
        private const float ThinAshDepthMeters = 3f;
        private const float ThinAshSmoothSeconds = 0.3f;
        private const float ScrapeLevel = 0.35f;
        private const float ScrapeHighpassCoeff = 0.3f;
        private const float CommsDuckDepth = 0.5f;

        private WyrmController _wyrm;

        private struct Xorshift32
        {
            private uint _state;
            /// <summary>
            /// A zero state would make xorshift output zero forever, so a zero seed becomes 1.
            /// </summary>
            public Xorshift32(uint seed) { _state = seed == 0u ? 1u : seed; }
            public float NextFloat()
            {
                uint x = _state;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                _state = x;
                // Maps the full uint range onto roughly -1..1; the state can never become 0 again,
                // so exact -1 never appears.
                return x / 4294967295.0f * 2.0f - 1.0f;
            }
        }

        private int _sampleRate;          // set once in Init, read on the DSP thread
        private AudioSource _source;
        private Xorshift32 _rng = new Xorshift32(0x9E3779B9u);

        private float _rumbleSmoothCoeff; // 1 - exp(-1/(tau*sr)), computed once in Init
        private float _cutoffSmoothCoeff; // same formula, different time constant

        // Published by Update() on the main thread; read by the DSP thread each buffer.
        private volatile float _speed01;
        private volatile float _commsDuck;    // 1 while the comms channel is transmitting
        private volatile float _exertion01;
        private volatile DepthState _depth;
        private volatile int _airborneEnterSeq;  // WyrmController.BreachSeq latest
        private volatile int _reentrySeq;        // WyrmController.ReentrySeq latest
        private volatile int _eatenSeq;          // Vitals.Eaten latest
        private volatile bool _inLiquid;
        private volatile LiquidHazard.Kind _liquidKind;

        // DSP-thread-only synthesis state.
        private float _smRumbleGain;
        private float _smCutoff;       // slews toward the depth-keyed target, starts at 1200Hz
        private float _brown;          // leaky-integrated noise accumulator
        private double _sinePhase;     // rumble sine phase accumulator
        private double _lfoPhase;      // slow +/-15% gain wobble phase (~0.3Hz)
        private float _lpState;        // one-pole LP filter state (rumble path)
        private int _lastSeenAirborneSeq;
        private int _lastSeenReentrySeq;
        private float _whooshTimeLeft; // >0 while the surfacing whoosh envelope is still sounding
        private float _lpWhoosh;       // whoosh's own LP state (not shared with rumble)
        private float _boomTimeLeft;   // >0 while the re-entry boom envelope is still sounding
        private double _boomSinePhase; // boom's own low sine phase
        private int _lastSeenEatenSeq;
        private float _crunchEnv;      // highpassed-noise strike envelope
        private float _thumpEnv;       // low-sine gut thump envelope
        private double _thumpPhase;    // thump's own low-sine phase
        private float _hpState;        // crunch highpass state
        private float _liquidEnv;      // ramps toward 1 while in a liquid hazard
        private LiquidHazard.Kind _liquidSynthKind; // last non-default liquid kind seen
        private float _liquidHpState;
        private float _liquidCrackleEnv;
        private float _liquidChurn;
        private double _liquidWobblePhase;

        // Grip scrape inputs. _thinAsh01 tends to 1 where the ash under the head is thinner than
        // ThinAshDepthMeters and to 0 in deeper ash.
        private ITerrain _terrain;
        private float _thinAshSmoothed; // main-thread slew accumulator
        private volatile float _thinAsh01;
        private float _scrapeLp;       // DSP-thread one-pole LP state for the grip scrape
        public void Init(WyrmController wyrm) { Init(wyrm, null); }
        public void Init(WyrmController wyrm, ITerrain terrain)
        {
            _wyrm = wyrm;
            _terrain = terrain;
            _sampleRate = AudioSettings.outputSampleRate;
            // Falls back to 48 kHz when the output rate is not reported, so smoothing coefficients
            // and phase steps stay finite.
            if (_sampleRate <= 0) _sampleRate = 48000;

            _rumbleSmoothCoeff = SmoothCoeff(RumbleSmoothSeconds);
            _cutoffSmoothCoeff = SmoothCoeff(CutoffSmoothSeconds);

            // Matches the Surface cutoff, so the first buffers neither snap dark nor glare.
            _smCutoff = 1200f; // mid start, before the first Update() publishes a real depth

            _source = GetComponent<AudioSource>();
            if (_source == null) _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f; // 2D
            _source.loop = true;
            _source.volume = 1f;

            // OnAudioFilterRead only fires while the AudioSource is playing, so a short looping
            // silent clip keeps the callback running.
            int samples = Mathf.Max(1, _sampleRate / 10);
            var silent = AudioClip.Create("CinderSilence", samples, 1, _sampleRate, false);
            silent.SetData(new float[samples], 0);
            _source.clip = silent;
            _source.Play();
        }

        // 1-exp(-1/(tau*sr)) -> per-sample smoothing coefficient for a first-order slew that
        // reaches ~63% of the way to target after one time constant tau.
        private float SmoothCoeff(float timeConstantSeconds)
        {
            return 1f - Mathf.Exp(-1f / (timeConstantSeconds * _sampleRate));
        }

        // Publishes only.
        private void Update()
        {
            if (_wyrm == null) return;
            _speed01 = _wyrm.Speed01;
            // While the comms channel is transmitting, the rumble ducks via this publish.
            _commsDuck = CommsDirector.Transmitting ? 1f : 0f;
            _exertion01 = _wyrm.Exertion01;
            _depth = _wyrm.Depth;
            _airborneEnterSeq = _wyrm.BreachSeq;
            _reentrySeq = _wyrm.ReentrySeq;
            _eatenSeq = Vitals.Eaten;
            _inLiquid = _wyrm.InLiquid;
            _liquidKind = _wyrm.LiquidKind;

            if (_terrain != null)
            {
                var head = _wyrm.HeadPosition;
                float thin = _terrain.SampleAshDepth(head.x, head.z) < ThinAshDepthMeters
                    ? 1f : 0f;
                // Frame-rate independent slew: after 0.3 s in thin ash the value reaches about 63%
                // of the way to 1.
                _thinAshSmoothed += (thin - _thinAshSmoothed) *
                                    (1f - Mathf.Exp(-Time.deltaTime / ThinAshSmoothSeconds));
                _thinAsh01 = _thinAshSmoothed;
            }
        }

        private void OnAudioFilterRead(float[] data, int channels)
        {
            // Guards against running before Init sets the sample rate, and against division by a
            // zero channel count.
            if (_sampleRate <= 0 || channels <= 0) return;

            // Snapshot the volatile publishes once before the per-sample loop.
            float speed01 = _speed01;
            float exertion = _exertion01;
            float thinAsh = _thinAsh01;
            DepthState depth = _depth;
            int seenAir = _airborneEnterSeq;
            int seenReentry = _reentrySeq;
            bool inLiquid = _inLiquid;
            LiquidHazard.Kind liquidKind = _liquidKind;
            // Keeps the last real liquid kind so the fade-out after leaving a hazard still plays
            // the same timbre.
            if (liquidKind != default(LiquidHazard.Kind)) _liquidSynthKind = liquidKind;

            // Edge detection on the published sequence counters restarts each one-shot envelope.
            if (seenAir != _lastSeenAirborneSeq)
            {
                _lastSeenAirborneSeq = seenAir;
                _whooshTimeLeft = WhooshDuration;
            }
            if (seenReentry != _lastSeenReentrySeq)
            {
                _lastSeenReentrySeq = seenReentry;
                _boomTimeLeft = BoomDuration;
                _boomSinePhase = 0.0; // fresh sub-bass thump from silence
            }

            int seenEaten = _eatenSeq;
            if (seenEaten != _lastSeenEatenSeq)
            {
                _lastSeenEatenSeq = seenEaten;
                _crunchEnv = 1f;
                _thumpEnv = 1f;
                _thumpPhase = 0.0;
            }

            // Target rumble gain: rises with exertion, and with speed near the surface.
            float rumbleTarget = WhooshAttack + 0.5f * exertion;
            if (depth == DepthState.Surface || depth == DepthState.Shallow)
                rumbleTarget += 0.3f * speed01;
            else if (depth == default(DepthState))
                rumbleTarget += 0.15f * speed01;
            // While comms transmit the target halves; the slew turns this into a 0.15 s glide
            // instead of a step.
            rumbleTarget *= 1f - CommsDuckDepth * _commsDuck;

            // Cutoff target keyed off depth: shallower is brighter, deeper is duller.
            float cutoffTarget;
            switch (depth)
            {
                case DepthState.Deep:    cutoffTarget = 250f;  break;
                case DepthState.Shallow: cutoffTarget = 700f;  break;
                case DepthState.Surface: cutoffTarget = 1200f; break;
                default:                 cutoffTarget = 1400f; break;
            }

            double invSr = 1.0 / _sampleRate;
            double sineStep = 2.0 * System.Math.PI * RumbleFreqHz * invSr;
            double lfoStep = 2.0 * System.Math.PI * LfoFreqHz * invSr;
            double boomStep = 2.0 * System.Math.PI * BoomFreqHz * invSr;

            int frameCount = data.Length / channels;
            for (int f = 0; f < frameCount; f++)
            {
                // Slew gain and cutoff toward their targets once per sample so the drone glides.
                _smRumbleGain += (rumbleTarget - _smRumbleGain) * _rumbleSmoothCoeff;
                _smCutoff += (cutoffTarget - _smCutoff) * _cutoffSmoothCoeff;

                // Rumble: leaky-integrated brown noise.
                float white = _rng.NextFloat();
                // The 0.98 leak keeps the accumulator bounded (at most 0.02/0.02 = 1), and the
                // makeup of 7 restores level lost to the small input scale.
                _brown = _brown * 0.98f + white * BrownLeak;
                float brownScaled = _brown * BrownMakeup; // makeup gain for the quiet leaky-integrated tail

                // Low sine mixed into the brown noise path before the LP.
                _sinePhase += sineStep;
                // Wrapping keeps the double phase small so Sin stays precise over long sessions.
                if (_sinePhase > System.Math.PI * 2.0) _sinePhase -= System.Math.PI * 2.0;
                float sine = (float)System.Math.Sin(_sinePhase);

                // Slow gain wobble (+/-15% at ~0.3Hz) so the drone breathes instead of holding flat.
                _lfoPhase += lfoStep;
                if (_lfoPhase > System.Math.PI * 2.0) _lfoPhase -= System.Math.PI * 2.0;
                float lfo = 1f + LfoWobbleDepth * (float)System.Math.Sin(_lfoPhase);
                float mixed = (brownScaled * 0.7f + sine * 0.3f) * _smRumbleGain * lfo;

                // One-pole LP: alpha = 1 - exp(-2*pi*fc/fs), recomputed each sample since fc is
                // itself slewing.
                float alpha = 1f - Mathf.Exp(-2f * Mathf.PI * _smCutoff * (float)invSr);
                _lpState += (mixed - _lpState) * alpha;

                float s = _lpState;

                // Surfacing whoosh: LP-filtered noise with its own filter state.
                float whoosh = 0f;
                if (_whooshTimeLeft > 0f)
                {
                    float elapsed = WhooshDuration - _whooshTimeLeft;
                    // A linear 50 ms attack times an exponential decay; the envelope is about
                    // e^-2.1 ≈ 0.12 when the 0.8 s window closes.
                    float env = Mathf.Clamp01(elapsed / WhooshAttack)
                        * Mathf.Exp(-elapsed / WhooshDecayTau);
                    float noise = _rng.NextFloat();
                    _lpWhoosh += (noise - _lpWhoosh) * WhooshFilterCoeff;
                    whoosh = _lpWhoosh * env * 0.5f;
                    _whooshTimeLeft -= (float)invSr;
                }

                // Re-entry boom: low-sine body plus a brief noise burst at onset, both enveloped
                // by exp(-t/BoomDecayTau) over BoomDuration.
                float boom = 0f;
                if (_boomTimeLeft > 0f)
                {
                    float elapsed = BoomDuration - _boomTimeLeft;
                    float env = Mathf.Exp(-elapsed / BoomDecayTau);
                    _boomSinePhase += boomStep;
                    if (_boomSinePhase > System.Math.PI * 2.0) _boomSinePhase -= System.Math.PI * 2.0;
                    float boomSine = (float)System.Math.Sin(_boomSinePhase);
                    // Noise fades linearly to zero over the first 0.15 s, adding a transient on
                    // top of the 45 Hz body.
                    float burstNoise = elapsed < BoomNoiseBurstDuration
                        ? _rng.NextFloat() * (1f - elapsed / BoomNoiseBurstDuration) : 0f;
                    boom = (boomSine * 0.8f + burstNoise * 0.5f) * env;
                    _boomTimeLeft -= (float)invSr;
                }

                // Crunch strike + gut thump when something is eaten. The strike decays fastest.
                float crunch = 0f;
                // Each envelope decays exponentially per sample (22/s and 7/s), so the block stops
                // generating once both fall below 0.001.
                if (_crunchEnv > 1e-3f || _thumpEnv > 1e-3f)
                {
                    float noise = _rng.NextFloat();
                    _hpState += (noise - _hpState) * 0.25f;
                    float hi = noise - _hpState;
                    crunch += hi * _crunchEnv * 1.1f;
                    // Unlike the other oscillators the 55 Hz step is computed per sample instead
                    // of being hoisted.
                    _thumpPhase += 2.0 * System.Math.PI * 55.0 / _sampleRate;
                    if (_thumpPhase > System.Math.PI * 2.0) _thumpPhase -= System.Math.PI * 2.0;
                    crunch += (float)System.Math.Sin(_thumpPhase) * _thumpEnv * 0.7f;
                    _crunchEnv -= _crunchEnv * 22f * (float)invSr;
                    _thumpEnv -= _thumpEnv * 7f * (float)invSr;
                }

                // Liquid hazard bed: ramps in quickly on entry and out more slowly on exit.
                float liquidTarget = inLiquid ? 1f : 0f;
                // MoveTowards gives linear ramps: full scale in 0.3 s on entry, 0.8 s on exit.
                float liquidStep = (liquidTarget > _liquidEnv
                    ? 1f / LiquidPanicRampInSeconds : 1f / LiquidPanicRampOutSeconds) * (float)invSr;
                _liquidEnv = Mathf.MoveTowards(_liquidEnv, liquidTarget, liquidStep);
                float liquid = 0f;
                if (_liquidEnv > 0.0005f)
                {
                    if (_liquidSynthKind == LiquidHazard.Kind.MoltenMetal)
                    {
                        // Highpassed hiss with sparse random crackles.
                        float hissNoise = _rng.NextFloat();
                        _liquidHpState += (hissNoise - _liquidHpState) * MetalHissHighpassCoeff;
                        float hiss = hissNoise - _liquidHpState;
                        // Reuses the hiss sample as a uniform draw: it falls below 4e-5 about
                        // twice a second at 48 kHz.
                        if ((hissNoise + 1f) * 0.5f < MetalCrackleProbabilityPerSample) _liquidCrackleEnv = 1f;
                        _liquidCrackleEnv -= _liquidCrackleEnv * MetalCrackleDecayPerSecond * (float)invSr;
                        liquid = hiss * 0.7f + hiss * _liquidCrackleEnv * MetalCrackleGain;
                    }
                    else
                    {
                        // Slow leaky-integrated churn with a gentle wobble.
                        float churnNoise = _rng.NextFloat();
                        // Slower leak than the rumble (0.992) gives a darker, heavier tail; the
                        // makeup of 9 compensates for level.
                        _liquidChurn = _liquidChurn * 0.992f + churnNoise * WaterChurnLeak;
                        float churn = _liquidChurn * WaterChurnMakeup;
                        _liquidWobblePhase += 2.0 * System.Math.PI * WaterWobbleFreqHz * invSr;
                        if (_liquidWobblePhase > System.Math.PI * 2.0) _liquidWobblePhase -= System.Math.PI * 2.0;
                        float wobble = 1f + WaterWobbleDepth * (float)System.Math.Sin(_liquidWobblePhase);
                        liquid = churn * wobble;
                    }
                    liquid *= _liquidEnv * LiquidPanicLevel;
                }

                // Grip scrape: highpassed noise while moving over thin ash, scaled by speed.
                float scrape = 0f;
                // WhooshAttack again acts as a threshold: the scrape needs speed above 0.05.
                if (thinAsh > 1e-3f && speed01 > WhooshAttack)
                {
                    float white2 = _rng.NextFloat();
                    // Subtracting the one-pole lowpass output from the raw noise leaves a
                    // highpass.
                    _scrapeLp += (white2 - _scrapeLp) * ScrapeHighpassCoeff;
                    scrape = (white2 - _scrapeLp) * thinAsh * speed01 * ScrapeLevel;
                }

                // tanh() bounds the summed signal so transients can't produce an unbounded spike.
                float out_ = (float)System.Math.Tanh(s + whoosh + boom + crunch + liquid + scrape) * MasterLevel;

                int baseIdx = f * channels;
                // The same mono value is written to every channel.
                for (int c = 0; c < channels; c++) data[baseIdx + c] = out_;
            }
        }
    }
}
