using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// One ambience bed's crossfade loop: two looping sources swapped
    /// invisibly every 25–45 s under an equal-power 3 s fade. Owns no
    /// bus-gain policy — the caller feeds <see cref="Tick"/> its desired gain
    /// (the bed's own live level multiplied by the ambient-bus volume scale),
    /// and Tick only splits that between the currently-active source (sine
    /// fade-in) and the previous one (cosine fade-out), so the complementary
    /// fade shape holds regardless of what scale the caller applies.
    /// </summary>
    public sealed class BedCrossfade
    {
        /// <summary>Earliest a bed next swaps (seconds from finishing the previous fade).</summary>
        public const float SwapMinSeconds = 25f;
        /// <summary>Latest a bed next swaps.</summary>
        public const float SwapMaxSeconds = 45f;
        /// <summary>The equal-power fade length.</summary>
        public const float CrossfadeSeconds = 3f;

        // Slow per-source pitch drift.
        /// <summary>Peak detune as a fraction of pitch 1.</summary>
        private const float PitchDriftFraction = 0.02f;
        /// <summary>Shortest drift period.</summary>
        private const float PitchDriftMinPeriodSeconds = 20f;
        /// <summary>Longest drift period.</summary>
        private const float PitchDriftMaxPeriodSeconds = 40f;
        private const float MinClipSeconds = 0.1f;
        private const float NotFading = -1f;

        private readonly string _bank;
        private readonly AudioSource[] _sources = new AudioSource[2];
        private int _active;
        private float _swapTimer;
        private float _fade = NotFading;     // -1 steady; [0,1] mid-crossfade
        private readonly float[] _pitchPhase = new float[2];
        private readonly float[] _pitchRate = new float[2];
        private int _swapCount;
        private bool _stopped;

        // Seeded xorshift32 generator: draws the pitch drift, the swap
        // intervals and each new clip's start time.
        private uint _rng;

        public int SwapCount => _swapCount;
        public float SecondsToSwap => _swapTimer;
        public AudioSource Source => _sources[_active];
        public bool Playing => !_stopped && _sources[_active].isPlaying;

        public BedCrossfade(string bank, AudioSource a, AudioSource b, AudioClip first,
            float firstOffsetSeconds, uint seed)
        {
            _bank = bank;
            _sources[0] = a;
            _sources[1] = b;
            // Setting the low bit makes the seed nonzero, which xorshift needs or it stays at
            // zero.
            _rng = seed | 1u;
            for (int i = 0; i < 2; i++)
            {
                _pitchRate[i] = Mathf.PI * 2f / Mathf.Lerp(PitchDriftMinPeriodSeconds, PitchDriftMaxPeriodSeconds, Next01());
                _pitchPhase[i] = Next01() * Mathf.PI * 2f;
            }
            a.clip = first;
            // The modulo wraps the offset into the clip. The 0.1 s floor keeps a zero-length clip
            // from dividing by zero.
            a.time = firstOffsetSeconds % Mathf.Max(MinClipSeconds, first.length);
            a.volume = 0f;
            a.Play();
            _swapTimer = NextInterval();
        }

        /// <summary>
        /// One frame's gain update. `gain` is the bed's desired outcome — the
        /// caller already multiplied its own live level by whatever bus-volume
        /// scale applies this frame (AmbientMixer.AmbientGain); Tick never
        /// reads the ambient-bus object itself.
        /// </summary>
        public void Tick(float dt, float gain)
        {
            if (_stopped) return;

            // Per-source slow detune drift.
            for (int i = 0; i < 2; i++)
            {
                _pitchPhase[i] += _pitchRate[i] * dt;
                if (_pitchPhase[i] > Mathf.PI * 2f) _pitchPhase[i] -= Mathf.PI * 2f;
                _sources[i].pitch = 1f + PitchDriftFraction * Mathf.Sin(_pitchPhase[i]);
            }

            if (_fade >= 0f)
            {
                _fade += dt / CrossfadeSeconds;
                if (_fade >= 1f)
                {
                    // Only the outgoing source is stopped, and the active one keeps playing.
                    _sources[1 - _active].Stop();
                    _fade = NotFading;
                    _swapCount++;
                    _swapTimer = NextInterval();
                }
            }
            else
            {
                _swapTimer -= dt;
                if (_swapTimer <= 0f) BeginSwap();
            }

            // When steady, f is 1, so the active source gets full gain and the other gets 0.
            float f = _fade < 0f ? 1f : _fade;
            // Sine and cosine of the same angle square-sum to 1, so total power stays constant
            // through the fade.
            _sources[_active].volume = gain * Mathf.Sin(f * Mathf.PI * 0.5f);
            _sources[1 - _active].volume = _fade < 0f ? 0f : gain * Mathf.Cos(f * Mathf.PI * 0.5f);
        }

        /// <summary>Stops both sources permanently.</summary>
        public void Stop()
        {
            _stopped = true;
            for (int i = 0; i < 2; i++)
            {
                _sources[i].Stop();
                _sources[i].volume = 0f;
            }
        }

        /// <summary>E2E hook: start the next crossfade on the next Tick rather than waiting out the timer.</summary>
        public void SwapNow()
        {
            // Has no effect during a fade, so a fade in progress is never restarted.
            if (!_stopped && _fade < 0f) _swapTimer = 0f;
        }

        /// <summary>Starts a fade onto the quiet source with a newly picked clip from the bank; with no clip it waits another interval.</summary>
        private void BeginSwap()
        {
            // Only a swap that finds a clip starts a fade. Otherwise _active and the volumes stay
            // as they are.
            AudioClip clip = SoundBank.Pick(_bank);
            if (clip == null)
            {
                _swapTimer = NextInterval();
                return;
            }
            int next = 1 - _active;
            AudioSource src = _sources[next];
            src.clip = clip;
            // The start point stays at least 0.1 s before the clip's end, and a clip shorter than
            // that starts at 0.
            src.time = Next01() * Mathf.Max(0f, clip.length - MinClipSeconds);
            src.volume = 0f;
            src.Play();
            // _active flips at the start of the fade, so Source reports the incoming source during
            // the fade.
            _active = next;
            _fade = 0f;
        }

        private float NextInterval() => Mathf.Lerp(SwapMinSeconds, SwapMaxSeconds, Next01());

        private float Next01()
        {
            uint x = _rng; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _rng = x;
            return x / 4294967296f;
        }
    }
}
