using System;
using UnityEngine;

namespace Cinder.Flow
{
    /// <summary>
    /// An underscore, not a melody: two sines a hair apart for slow beating, a
    /// quieter fifth, and noise so thin it reads as tape hiss rather than wind.
    ///
    /// Attaches an AudioSource playing a silent looping clip so that
    /// OnAudioFilterRead runs; the sound is synthesized there. Volume stays at 1
    /// and the fade is applied through <see cref="Gain"/>.
    /// </summary>
    [RequireComponent(typeof(AudioSource))]
    public sealed class MusicDrone : MonoBehaviour
    {
        // ----- Tuning ---------------------------------------------------------
        const double RootHz    = 55.0;     // 0.7 apart → ~0.7 Hz beating
        /// <summary>
        /// 55 Hz against 55.7 Hz beats about 0.7 times a second.
        /// </summary>
        const double DetuneHz  = 0.7;
        /// <summary>
        /// This is about 1.5 times RootHz: 82.41 / 55 ≈ 1.498.
        /// </summary>
        const double FifthHz   = 82.41;
        /// <summary>
        /// One breath cycle lasts about 14.3 s (1 / 0.07).
        /// </summary>
        const double BreathHz  = 0.07;
        /// <summary>
        /// This is a one-pole low-pass coefficient. The filtered noise is far quieter than raw
        /// white noise, and NoiseMakeup brings it back up.
        /// </summary>
        const float  NoiseLeak = 0.004f;
        const float  NoiseMakeup = 12f;

        /// <summary>
        /// This is the final scale after tanh, so output never exceeds ±0.08 × gain.
        /// </summary>
        const float Level = 0.08f;

        // Time constant of the gain smoothing done on the filter thread.
        const float GainSmoothSeconds = 0.5f;

        // ----- State ----------------------------------------------------------
        volatile float _gainTarget;     // main thread writes the fade target
        /// <summary>
        /// _gain is only read and written on the audio thread.
        /// </summary>
        float          _gain;
        float          _gainCoeff;

        int    _sampleRate;
        double _p1, _p2, _p3, _pBreath;
        /// <summary>
        /// The seed must be nonzero, because xorshift started from zero stays at zero.
        /// </summary>
        uint   _rng = 0x51ED270B;
        float  _noise;

        /// <summary>
        /// Fade target, 0..1. The filter thread smooths the actual gain toward it.
        /// </summary>
        public float Gain
        {
            get => _gainTarget;
            set => _gainTarget = Mathf.Clamp01(value);
        }

        /// <summary>
        /// Creates a child object with an AudioSource and the drone component.
        /// </summary>
        public static MusicDrone Attach(Transform parent)
        {
            var go = new GameObject("MusicDrone");
            go.transform.SetParent(parent, false);
            var src = go.AddComponent<AudioSource>();
            var drone = go.AddComponent<MusicDrone>();
            drone.Init(src);
            return drone;
        }

        void Init(AudioSource source)
        {
            _sampleRate = AudioSettings.outputSampleRate;
            // Falls back to 48000 if the output rate reports zero or less.
            if (_sampleRate <= 0) _sampleRate = 48000;
            // This is a per-sample smoothing coefficient. At 48000 Hz it is 1 - exp(-1/24000) ≈
            // 4.2e-5, which covers about 63% of a step in 0.5 s.
            _gainCoeff = 1f - Mathf.Exp(-1f / (GainSmoothSeconds * _sampleRate));

            source.playOnAwake = false;
            source.spatialBlend = 0f;       // 2D
            source.loop = true;
            source.volume = 1f;             // faded in OnAudioFilterRead, not here
            // The drone keeps playing while AudioListener.pause is set by the pause menu.
            source.ignoreListenerPause = true;

            // A short silent looping clip keeps the source playing, so the
            // filter callback keeps running.
            int n = Mathf.Max(1, _sampleRate / 10);
            var clip = AudioClip.Create("CinderMusicSilence", n, 1, _sampleRate, false);
            clip.SetData(new float[n], 0);

            source.clip = clip;
            source.Play();
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            if (_sampleRate <= 0 || channels <= 0) return;

            // The volatile target is read once, so every sample in this buffer aims at the same
            // value.
            float target = _gainTarget;
            // When fully faded out, the drone emits silence and skips synthesis. Gain snaps to 0
            // so the next fade starts from zero, and the phases hold still meanwhile.
            if (target <= 0f && _gain < 0.0005f)
            {
                Array.Clear(data, 0, data.Length);
                _gain = 0f;
                return;
            }

            double dt = 1.0 / _sampleRate;
            double dp1 = 2.0 * Math.PI * RootHz * dt;
            double dp2 = 2.0 * Math.PI * (RootHz + DetuneHz) * dt;
            double dp3 = 2.0 * Math.PI * FifthHz * dt;
            double dpB = 2.0 * Math.PI * BreathHz * dt;

            int frames = data.Length / channels;
            for (int f = 0; f < frames; ++f)
            {
                // Gain is smoothed per frame, not per buffer, so volume moves without audible
                // steps.
                _gain += (target - _gain) * _gainCoeff;

                // Wrapping each phase keeps it small, so double precision does not erode over long
                // runs.
                _p1 += dp1; if (_p1 > Math.PI * 2) _p1 -= Math.PI * 2;
                _p2 += dp2; if (_p2 > Math.PI * 2) _p2 -= Math.PI * 2;
                _p3 += dp3; if (_p3 > Math.PI * 2) _p3 -= Math.PI * 2;
                _pBreath += dpB; if (_pBreath > Math.PI * 2) _pBreath -= Math.PI * 2;

                // The two roots at 0.5 each sum to at most 1. Times 0.7, plus the 0.12 fifth, the
                // peak is 0.82 before hiss.
                float tone = (float)(Math.Sin(_p1) * 0.5 + Math.Sin(_p2) * 0.5) * 0.7f
                           + (float)Math.Sin(_p3) * 0.12f;

                // xorshift32: UnityEngine.Random is not usable on the audio thread.
                uint x = _rng;
                x ^= x << 13; x ^= x >> 17; x ^= x << 5;
                _rng = x;
                // Maps the full uint range onto roughly -1..1.
                float white = (x / 4294967295.0f) * 2f - 1f;

                const float rc = 1f - NoiseLeak;
                _noise = _noise * rc + white * NoiseLeak;

                float breath = 0.5f + 0.5f * (float)Math.Sin(_pBreath);
                float hiss = _noise * NoiseMakeup * breath * 0.4f;

                // tanh soft-clips tone plus hiss to within ±1 before scaling.
                float sample = (float)Math.Tanh(tone + hiss) * Level * _gain;

                int o = f * channels;
                // The same mono sample goes to every channel.
                for (int c = 0; c < channels; ++c)
                    data[o + c] = sample;
            }
        }
    }
}
