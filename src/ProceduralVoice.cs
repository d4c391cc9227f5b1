using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>Generative creature vocalizations: a pulse source plus hiss through a pair
    /// of one-pole bandpass bands, shaped by a per-kind pitch glide and attack/decay
    /// envelope, with a slow noise drift on pitch for a living murmur.
    ///   Roar holds full level until 60% of its length, then falls off.
    ///   Breath renders filtered noise: an inhale swell, a short gap, then an exhale
    ///   through a lower band with a chest band mixed in.
    /// Nothing happens until Trigger().</summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class ProceduralVoice : MonoBehaviour
    {
        public enum Kind { Growl, Roar, Hurt, Idle, Breath }

        const float Level = 0.35f;
        /// <summary>
        /// Tables are indexed by Kind, so each array's order must match the enum; Breath entries
        /// are zero because it renders its own bands.
        /// </summary>
        static readonly float[] PitchStart = { 52f, 60f, 95f, 46f, 0f };
        static readonly float[] PitchEnd = { 58f, 110f, 55f, 44f, 0f };
        static readonly float[] F1 = { 300f, 500f, 700f, 250f, 0f };   // breath: renders its own bands
        static readonly float[] F2 = { 900f, 1400f, 1800f, 700f, 0f };
        static readonly float[] Attack = { 0.25f, 0.12f, 0.03f, 0.4f, 0f };   // onset in seconds
        static readonly float[] DecayTau = { 0.6f, 0.9f, 0.35f, 0.8f, 0f };

        /// <summary>
        /// Written last in Trigger so the audio thread sees a changed sequence only after the other
        /// parameters are set.
        /// </summary>
        volatile int _reqSeq;            // main thread bumps after a full param write
        volatile int _reqKind;
        volatile float _reqSeconds;
        volatile float _reqPitchScale;
        volatile float _reqGain;
        int _seenSeq;
        int _sampleRate;
        uint _rng = 2784058429U;

        // Modulator state (render thread only).
        int _kind;
        float _t, _dur, _pitchScale, _gain;
        double _phase;
        float _lp1, _bp1, _lp2, _bp2, _noiseLp;

        // Breath envelope and filter settings (fractions of the breath length).
        const float BreathInhaleEnd = 0.32f;
        const float BreathExhaleStart = 0.40f;
        const float BreathInhaleLevel = 0.45f;
        const float BreathInhaleFadeFraction = 0.15f;
        const float BreathExhaleAttack = 0.08f;
        const float BreathInhaleHz = 900f, BreathExhaleHz = 420f, BreathChestHz = 110f, BreathChestMix = 2.5f;
        const float BreathDrive = 5f;          // drive into the tanh soft clip
        const float BreathFlutter = 2f;        // depth of the slow noise flutter on the envelope
        const float BreathFlutterRate = 0.0005f; // one-pole rate of the flutter noise

        public static ProceduralVoice Attach(GameObject host)
        {
            var source = host.GetComponent<AudioSource>();
            if (source == null) source = host.AddComponent<AudioSource>();
            var v = host.AddComponent<ProceduralVoice>();
            v.Init(source);
            return v;
        }

        void Init(AudioSource source)
        {
            _sampleRate = AudioSettings.outputSampleRate;
            // Falls back to 48000 when the output rate reports zero or less.
            if (_sampleRate <= 0) _sampleRate = 48000;
            if (source.clip == null)
            {
                // A tenth of a second of silence: gives OnAudioFilterRead a free-running carrier.
                int n = Mathf.Max(1, _sampleRate / 10);
                var clip = AudioClip.Create("CinderVoiceSilence", n, 1, _sampleRate, false);
                clip.SetData(new float[n], 0);
                source.clip = clip;
                source.loop = true;
                source.playOnAwake = false;
                source.Play();
            }
            // Zero duration keeps the renderer idle until the first Trigger.
            _dur = 0f;
        }

        public void Trigger(Kind kind, float seconds, float pitchScale, float gain = 1f)
        {
            _reqKind = (int)kind;
            // Floors keep duration at least 0.2 s and pitch scale at 0.3, so the renderer never
            // divides by zero duration.
            _reqSeconds = Mathf.Max(0.20f, seconds);
            _reqPitchScale = Mathf.Max(0.3f, pitchScale);
            _reqGain = Mathf.Clamp01(gain);
            // Each call restarts the voice from time zero on the next audio buffer, cutting off
            // any sound in progress.
            _reqSeq++;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            if (_sampleRate <= 0 || channels <= 0) return;
            int seq = _reqSeq;
            if (seq != _seenSeq)
            {
                _seenSeq = seq;
                _kind = _reqKind;
                _dur = _reqSeconds;
                _pitchScale = _reqPitchScale;
                _gain = _reqGain;
                _t = 0f;
            }
            // Once the sound ends nothing is rendered and no filter state changes.
            if (_t >= _dur) return;   // idle: silence + no state mutation

            if (_kind == (int)Kind.Breath) { RenderBreath(data, channels); return; }   // breath has its own envelope and bands

            float dt = 1f / _sampleRate;
            // Coefficient of a one-pole lowpass: 1 - exp(-2πf/fs).
            float c1 = 1f - Mathf.Exp(-6.2831855f * F1[_kind] * dt);   // one-pole LPs → 12 dB/oct bandpasses
            float c2 = 1f - Mathf.Exp(-6.2831855f * F2[_kind] * dt);
            int frames = data.Length / channels;
            for (int n = 0; n < frames; n++)
            {
                if (_t >= _dur) break;
                float u = _t / _dur;

                float f0 = Mathf.Lerp(PitchStart[_kind], PitchEnd[_kind], u) * _pitchScale;
                uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
                float hiss = (float)s / 4294967295f * 2f - 1f;
                _noiseLp += (hiss - _noiseLp) * 0.002f;   // slow drift → murmur
                // A 6% vibrato from the sine plus a slow random drift bend the pitch.
                f0 *= 1f + 0.06f * (float)Math.Sin(_t * 31.0) + 0.9f * _noiseLp;

                _phase += f0 * dt;
                if (_phase >= 1.0) _phase -= 1.0;
                float raw = (float)_phase;
                // Pulse source: short ramp at the start of each cycle, plus hiss
                float source = (raw < BreathInhaleFadeFraction ? 1f - raw / BreathInhaleFadeFraction : 0f) * 1.6f - 0.12f + hiss * 0.18f;

                // Two cascaded one-pole pairs per band
                _lp1 += (source - _lp1) * c1; _bp1 += (_lp1 - _bp1) * c1;
                // Lowpass minus a second lowpass of itself leaves a band around the cutoff.
                float wetA = _lp1 - _bp1;
                _lp2 += (source - _lp2) * c2; _bp2 += (_lp2 - _bp2) * c2;
                float wetB = _lp2 - _bp2;
                float wet = wetA * 2.2f + wetB * 1.4f + _lp1 * 0.5f;

                // Attack + exponential decay envelope
                float env = Mathf.Clamp01(_t / Attack[_kind]) * Mathf.Exp(-Mathf.Max(0f, _t - Attack[_kind]) / DecayTau[_kind]);
                // Index 1 is Roar; at u = 0.8 the level is exp(-1.2), about 0.30.
                if (_kind == (int)Kind.Roar) env = Mathf.Clamp01(_t / Attack[_kind]) * (u < 0.6f ? 1f : Mathf.Exp(-(u - 0.6f) * 6f));   // roar holds through the bellow

                // Tanh soft-clips, keeping the output within ±Level·gain.
                float v = (float)Math.Tanh(wet * env) * Level * _gain;
                int idx = n * channels;
                for (int c = 0; c < channels; c++) data[idx + c] += v;
                _t += dt;
            }
        }

        /// <summary>Breath as filtered noise: inhale through the inhale band, a silent gap,
        /// then an exhale through the exhale band with the chest band mixed in, all
        /// soft-clipped by tanh. Band frequencies scale with the pitch scale.</summary>
        void RenderBreath(float[] data, int channels)
        {
            float dt = 1f / _sampleRate;
            float kInhale = 1f - Mathf.Exp(-6.2831855f * BreathInhaleHz * _pitchScale * dt);
            float kExhale = 1f - Mathf.Exp(-6.2831855f * BreathExhaleHz * _pitchScale * dt);
            float kChest = 1f - Mathf.Exp(-6.2831855f * BreathChestHz * _pitchScale * dt);
            int frames = data.Length / channels;
            for (int n = 0; n < frames; n++)
            {
                if (_t >= _dur) break;
                float u = _t / _dur;
                uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
                float source = (float)s / 4294967295f * 2f - 1f;
                _noiseLp += (source - _noiseLp) * BreathFlutterRate;
                float profile, cutoff;
                bool chested = u >= BreathExhaleStart;   // chest band mixes in across the exhale
                if (u < BreathInhaleEnd)
                {
                    float inhaleRaw = u / BreathInhaleEnd;
                    // Rises quadratically, then fades out over the last 15% of the inhale; peak
                    // near 0.45.
                    profile = BreathInhaleLevel * inhaleRaw * inhaleRaw * Mathf.Clamp01((1f - inhaleRaw) / BreathInhaleFadeFraction);
                    cutoff = kInhale;
                }
                else if (!chested)
                {
                    profile = 0f;   // gap between inhale and exhale
                    cutoff = kInhale;
                }
                else
                {
                    // Exhale progress 0..1 across the last 60% of the breath; the profile falls as
                    // (1-g)^1.5.
                    float g = (u - BreathExhaleStart) / (1f - BreathExhaleStart);
                    float rest = 1f - g;
                    profile = Mathf.Clamp01(g / BreathExhaleAttack) * rest * Mathf.Sqrt(rest);
                    cutoff = kExhale;
                }
                // Flutter can push the level down to zero but never negative.
                profile *= Mathf.Max(0f, 1f + BreathFlutter * _noiseLp);
                _lp1 += (source - _lp1) * cutoff; _bp1 += (_lp1 - _bp1) * cutoff;
                _lp2 += (source - _lp2) * kChest; _bp2 += (_lp2 - _bp2) * kChest;
                float wet = (float)Math.Tanh((_bp1 + (chested ? _bp2 * BreathChestMix : 0f)) * BreathDrive * profile) * Level * _gain;
                int idx = n * channels;
                for (int c = 0; c < channels; c++) data[idx + c] += wet;
                _t += dt;
            }
        }
    }
}
