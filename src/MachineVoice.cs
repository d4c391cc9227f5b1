/*
 * Voices a machine enemy. For walker, rig, convoy and flyer kinds it runs a looping hull sound
 * plus a second source for one-shots; the turret gets only the one-shot source. If the hull bank
 * has no clips, the loop plays a silent carrier and OnAudioFilterRead synthesizes a per-kind tone
 * into it on the audio thread. Game code feeds SetDrive and calls OnTurn, OnStrafe and OnFire.
 * Update turns drive and strafe state into a smoothed pitch, which is written both to the loop and
 * to the volatile _synthPitch and _synthGain fields that the audio callback reads. Drive-coupled
 * kinds also fire track-clatter one-shots on a jittered timer.
 */
using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>Machine enemies don't make organic sounds: drive-driven hull loops
    /// (revs = drive effort), bespoke one-shots (servo, track clatter, strafe pass,
    /// turret fire), and synthesized tones as a last resort. Same push idiom as
    /// ProceduralVoice — synth renders on the mixer thread that reads _synthGain /
    /// _synthPitch / _sampleRate.</summary>
    public sealed class MachineVoice : MonoBehaviour
    {
        public enum Kind { Walker, Rig, Convoy, Flyer, Turret }

        /// <summary>Locomotion hull loops, one per machine kind.
        /// Turret carries none.</summary>
        static readonly string[] LoopBank =
            { "machine/walker_loop", "machine/rig_loop", "machine/convoy_loop", "machine/flyer_loop", null };

        const float GroundMaxDistance = 140f;  // walker/rig/convoy audible range
        const float FlyerMaxDistance = 220f;   // flyer audible range
        const float MinDistance = 4f;          // voice full to 4 m on every kind
        const float LoopLevel = 0.55f;
        const float FlyerDoppler = 1.5f;
        const float DrivePitchMin = 0.9f;      // idle rev / top rev
        const float DrivePitchMax = 1.2f;
        const float ConvoyPitch = 1.15f;
        const float TrackClatterInterval = 0.5f;
        const float DriveMovingThreshold = 0.1f;
        const float PitchSmoothSeconds = 0.3f;
        const float StrafePitch = 1.3f;        // flyer strafe loop shift
        const float StrafePitchSeconds = 2f;   // strafe pitch window
        const float SynthLevel = 0.18f;        // channel headroom before tanh

        Kind _kind;
        AudioSource _loop;
        AudioSource _shots;
        bool _synth;
        float _pitchTarget = 1f;
        float _pitch = 1f;
        float _strafeUntil = -1f;
        float _drive01;
        float _clatterTimer;
        volatile float _synthGain;
        volatile float _synthPitch;
        int _sampleRate;
        uint _rng = 0xBEEF1234u;
        double _p1, _p2;
        float _lp, _clatterLp;

        // ---- construction --------------------------------------------------

        public static MachineVoice Attach(Transform host, Kind kind)
        {
            var go = new GameObject("MachineVoice");
            go.transform.SetParent(host, false);
            var m = go.AddComponent<MachineVoice>();
            m.Init(kind);
            return m;
        }

        void Init(Kind kind)
        {
            _kind = kind;
            _sampleRate = AudioSettings.outputSampleRate;
            // Falls back to 48 kHz if the output rate is reported as zero or negative, so the step
            // sizes computed from it stay finite.
            if (_sampleRate <= 0) _sampleRate = 48000;

            // Indexed by the enum's numeric value, so LoopBank must keep the same order as Kind.
            // Turret, the last kind, maps to null.
            string loopBank = LoopBank[(int)kind];
            if (loopBank == null)
            {
                // Only one source exists here, and it sits on this GameObject. The filter
                // callback's _synth stays false, so nothing is rendered.
                _shots = MakeSource();   // turret: one-shots only
                return;
            }
            // Created first, so MakeSource puts the loop on this GameObject, the same object
            // OnAudioFilterRead attaches to. The later shots source goes onto a child.
            _loop = MakeSource();
            _shots = MakeSource();
            _loop.loop = true;
            _loop.volume = LoopLevel;

            var clip = SoundBank.Pick(loopBank);
            bool data = clip != null;
            if (data) { _loop.clip = clip; }
            else
            {
                _synth = true;
                // At 48 kHz this is 4800 samples, or 0.1 s of silence. The looping carrier keeps
                // the source playing so the filter callback keeps receiving buffers.
                int n = Mathf.Max(1, _sampleRate / 10);   // silent carrier; filter renders
                var carrier = AudioClip.Create("CinderMachineSilence", n, 1, _sampleRate, false);
                carrier.SetData(new float[n], 0);
                _loop.clip = carrier;
            }
            // A clip starts at a random fraction of its length. The synth carrier starts at 0.
            _loop.time = data ? Next01() * clip.length : 0f;   // random loop phase — lockstep convoys read as one machine
            _loop.pitch = kind == Kind.Convoy ? ConvoyPitch : 1f;
            // Starting pitch is 1.15 for a convoy and 1 for the other kinds.
            _pitchTarget = _pitch = _loop.pitch;
            _synthPitch = 1f;   // synth callbacks run at nominal playback rate
            // Drive kinds start at 0.35, which equals 0.35 + 0.65·0 in Update at zero drive, so
            // idle sounds the same before and after the first frame.
            _synthGain = kind == Kind.Walker || kind == Kind.Convoy ? 0.35f : 1f;
            _loop.Play();
        }

        AudioSource MakeSource()
        {
            AudioSource s = GetComponent<AudioSource>();
            // Only the first source made lives on this object. Each later call creates a child
            // "Src" object, which keeps the one-shot output out of the filter chain of the loop on
            // this object.
            if (s == null && _loop == null && _shots == null) s = gameObject.AddComponent<AudioSource>();
            else { var go = new GameObject("Src"); go.transform.SetParent(transform, false); s = go.AddComponent<AudioSource>(); }
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = MinDistance;
            // Depends on _kind already being set, which Init does before its first MakeSource
            // call.
            s.maxDistance = _kind == Kind.Flyer ? FlyerMaxDistance : GroundMaxDistance;
            s.dopplerLevel = _kind == Kind.Flyer ? FlyerDoppler : 0f;
            s.volume = 1f;
            return s;
        }

        // ---- machine hooks -------------------------------------------------

        /// 0..1 from SpeedNorm01 — revs the hull loop between idle and top effort.
        public void SetDrive(float speed01) => _drive01 = Mathf.Clamp01(speed01);

        /// Servo one-shot on a turn.
        public void OnTurn()
        {
            // Plays through _shots with ±2 semitones of jitter, volume 0.7 and base pitch 1.
            // SoundBank.Play sets _shots.pitch, so the loop pitch is untouched.
            SoundBank.Play(_shots, "machine/servo", 2f, 0.7f, 1f);
        }

        /// Flyer strafe pass — raises the loop pitch for the strafe window.
        public void OnStrafe()
        {
            // Each call restarts the 2 s window from now, so repeated strafes keep the pitch
            // raised.
            _strafeUntil = Time.time + StrafePitchSeconds;
            SoundBank.Play(_shots, "machine/flyer_pass", 1f, 1f, 1f);
        }

        public void OnFire()
        {
            // Plays with ±1.5 semitones of jitter at full volume. An empty bank makes this a
            // no-op.
            SoundBank.Play(_shots, "machine/turret_fire", FlyerDoppler, 1f, 1f);
        }

        void Update()
        {
            // A turret has no loop, so it skips pitch work and clatter entirely.
            if (_loop == null) return;
            float dt = Time.deltaTime;
            float kindBase = _kind == Kind.Convoy ? ConvoyPitch : 1f;
            // Worked example: at drive 0.5 a walker targets lerp(0.9, 1.2, 0.5) = 1.05, and a
            // convoy targets 1.15·1.05 ≈ 1.21. A rig's target never changes from 1.
            bool drives = _kind == Kind.Walker || _kind == Kind.Convoy;

            // Drive couples to walker/convoy only: they rev with effort; the flyer
            // shifts up during a strafe; the rig holds its pitch.
            if (drives)
                _pitchTarget = kindBase * Mathf.Lerp(DrivePitchMin, DrivePitchMax, _drive01);
            else if (_kind == Kind.Flyer)
                _pitchTarget = Time.time < _strafeUntil ? StrafePitch : 1f;

            // Frame-rate-independent exponential approach. At 60 fps each step closes 1 −
            // e^(−0.0167/0.3) ≈ 5.4% of the gap, and about 63% is closed after 0.3 s.
            _pitch = Mathf.Lerp(_pitch, _pitchTarget, 1f - Mathf.Exp(-dt / PitchSmoothSeconds));
            _loop.pitch = _pitch;
            _synthPitch = _pitch;

            // Example: drive 0.5 gives 0.35 + 0.325 = 0.675.
            if (drives) _synthGain = 0.35f + 0.65f * _drive01;   // read by the synth fallback only

            // Below the 0.1 threshold the timer is frozen rather than reset, so clatter resumes
            // from where it stopped.
            if (drives && _drive01 > DriveMovingThreshold)
            {
                _clatterTimer -= dt;
                if (_clatterTimer <= 0f)
                {
                    // The next tick comes 0.4–0.6 s later, and its gain rises from 0.5 at zero
                    // drive to 1 at full drive.
                    _clatterTimer = TrackClatterInterval * (0.8f + 0.4f * Next01());
                    float g = 0.5f + 0.5f * _drive01;
                    SoundBank.Play(_shots, "machine/track", 2f, g, 1f);
                }
            }
        }

        // ---- synthesized fallback (mixer thread: scalar writes only) -------

        void OnAudioFilterRead(float[] data, int channels)
        {
            // A clip-backed loop returns here with its samples untouched.
            if (!_synth || _sampleRate <= 0 || channels <= 0) return;
            // Example: an idle walker renders at 0.35·0.18 = 0.063 before tanh.
            float gain = _synthGain * SynthLevel;
            float pitch = _synthPitch;
            double dt = 1.0 / _sampleRate;
            // The buffer is interleaved, so each frame writes the same sample into every channel.
            int frames = data.Length / channels;

            switch (_kind)
            {
                case Kind.Walker:
                case Kind.Convoy:   // body thrum + clatter ticks, low and mechanical
                    {
                        // Phase step in cycles per sample for a 28 Hz thrum scaled by pitch; at 48
                        // kHz and pitch 1 that is 28/48000.
                        double f = 28.0 * pitch * dt;
                        // One-pole low-pass coefficients for 180 Hz on the body and 1200 Hz on the
                        // clatter noise.
                        float lpA = 1f - Mathf.Exp(-2f * Mathf.PI * 180f * (float)dt);
                        float lpC = 1f - Mathf.Exp(-2f * Mathf.PI * 1200f * (float)dt);
                        for (int n = 0; n < frames; n++)
                        {
                            _p1 += f; if (_p1 >= 1.0) _p1 -= 1.0;
                            // A square-ish wave that sits high for the first 20% of each cycle.
                            float body = _p1 < 0.2 ? 1f : -0.25f;   // low-duty thump
                            _lp += (body - _lp) * lpA;
                            // One xorshift32 step; the next line maps it to −1..1.
                            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
                            float noise = ((float)s / 4294967295f) * 2f - 1f;
                            _clatterLp += (noise - _clatterLp) * lpC;
                            // Noise minus its 1200 Hz low-pass leaves the high band. It is louder
                            // while the body pulse is high and grows with drive.
                            float clatter = (noise - _clatterLp) * (body > 0f ? 0.5f : 0.1f) * _synthGain;
                            // The result is added onto the carrier's silent samples, not written
                            // over them.
                            float v = (float)System.Math.Tanh(_lp * 2.5f + clatter) * gain;
                            int idx = n * channels;
                            for (int c = 0; c < channels; c++) data[idx + c] += v;
                        }
                        break;
                    }
                case Kind.Flyer:    // two detuned sines — strafe = pitch up
                    {
                        // Radians per sample. The 3 Hz gap between 180 and 183 Hz beats about
                        // three times a second, and both tones scale with pitch, including the
                        // strafe value of 1.3.
                        double f1 = 2.0 * Math.PI * 180.0 * pitch * dt;
                        double f2 = 2.0 * Math.PI * 183.0 * pitch * dt;
                        float lp = 1f - Mathf.Exp(-2f * Mathf.PI * 2500f * (float)dt);
                        for (int n = 0; n < frames; n++)
                        {
                            _p1 += f1; if (_p1 > 2.0 * Math.PI) _p1 -= 2.0 * Math.PI;
                            _p2 += f2; if (_p2 > 2.0 * Math.PI) _p2 -= 2.0 * Math.PI;
                            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
                            float noise = ((float)s / 4294967295f) * 2f - 1f;
                            _lp += (noise - _lp) * lp;
                            float air = (noise - _lp) * 0.15f;   // rotor wash
                            // The two sines peak at 0.9 combined, scaled to 0.54, with the
                            // high-passed air added before tanh.
                            float v = (float)(Math.Sin(_p1) * 0.45 + Math.Sin(_p2) * 0.45) * 0.6f + air;
                            v = (float)System.Math.Tanh(v) * gain;
                            int idx = n * channels;
                            for (int c = 0; c < channels; c++) data[idx + c] += v;
                        }
                        break;
                    }
                case Kind.Rig:      // armored tank: deep broadband growl
                    {
                        // Rig ignores pitch: fixed 50 Hz, with _p2 running at 100 Hz.
                        double f = 2.0 * Math.PI * 50.0 * dt;   // 50 Hz fundamental
                        for (int n = 0; n < frames; n++)
                        {
                            _p1 += f; if (_p1 > 2.0 * Math.PI) _p1 -= 2.0 * Math.PI;
                            _p2 += f * 2.0; if (_p2 > 2.0 * Math.PI) _p2 -= 2.0 * Math.PI;
                            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
                            float noise = ((float)s / 4294967295f) * 2f - 1f;   // unfiltered hiss
                            // Leaky average over noise (coefficient 0.005 per sample), amplified
                            // ×6 on the next line.
                            _lp = _lp * 0.995f + noise * 0.005f;                // ultra-low rumble floor
                            float v = (float)(Math.Sin(_p1) * 0.6 + Math.Sin(_p2) * 0.3) + _lp * 6f;
                            v = (float)System.Math.Tanh(v) * gain;
                            int idx = n * channels;
                            for (int c = 0; c < channels; c++) data[idx + c] += v;
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The same xorshift32 step as the renderers use, returning 0..1 inclusive; it is called
        /// from the main thread.
        /// </summary>
        float Next01()
        {
            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
            return (float)s / 4294967295f;
        }
    }
}
