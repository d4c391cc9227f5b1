/*
 * Plays the wyrm's body sounds: a looping slither whose loudness and pitch follow its smoothed
 * speed, plus one-shot land, breach, bite and burrow sounds. Attach creates a child object, runs
 * Init and prewarms the one-shot banks. Init builds two 3D sources and records the controller's
 * event counters, Vitals.Eaten and underground state, so events from before attaching never play.
 * Each LateUpdate moves to the head, compares the counters with the stored values to spot new
 * events, and plays each kind behind its own cooldown. The public counts rise only when
 * SoundBank.Play returns a clip.
 */
using UnityEngine;

namespace Cinder
{
    public sealed class WyrmBodySound : MonoBehaviour
    {
        const float MinDistance = 8f;
        const float MaxDistance = 180f;
        const float DopplerLevel = 0.3f;

        const float SlitherLevel = 0.7f;
        const float SlitherSpeedFloor = 0.05f;
        const float SlitherSmoothSeconds = 0.25f;
        const float SlitherPitchMin = 0.85f;
        const float SlitherPitchMax = 1.15f;

        const float LandVolume = 1f;
        const float LandCooldownSeconds = 0.5f;
        const float BurrowVolume = 0.9f;
        const float BurrowCooldownSeconds = 0.6f;
        const float BreachVolume = 1f;
        const float BreachCooldownSeconds = 0.5f;
        const float BiteVolume = 0.9f;
        const float BiteCooldownSeconds = 0.3f;

        const float PitchJitterSemitones = 1.5f;

        const string SlitherBank = "wyrm/slither_loop";
        const string LandBank = "wyrm/land";
        const string BurrowBank = "wyrm/burrow";
        const string BreachBank = "wyrm/breach";
        const string BiteBank = "wyrm/bite";

        WyrmController _wyrm;
        AudioSource _loop;
        AudioSource _shots;

        /// <summary>
        /// Eases toward Speed01, or toward zero when the wyrm is airborne or barely moving. It
        /// drives both the volume and the pitch of the loop.
        /// </summary>
        float _slither01;
        bool _wasUnder;
        /// <summary>
        /// Last seen counter values. Any change means at least one event happened since the
        /// previous frame, and it plays one sound however many happened.
        /// </summary>
        int _lastReentrySeq;
        int _lastCrashSeq;
        int _lastBreachSeq;
        int _lastEaten;

        /// <summary>
        /// Starting at -999 lets the first event of each kind pass its cooldown at once.
        /// </summary>
        float _landAt = -999f;
        float _burrowAt = -999f;
        float _breachAt = -999f;
        float _biteAt = -999f;

        public int LandCount { get; private set; }
        public int BurrowCount { get; private set; }
        public int BreachCount { get; private set; }
        public int BiteCount { get; private set; }
        public float Slither01 => _slither01;
        public bool HasSlitherClips => _loop != null && _loop.clip != null;

        public static WyrmBodySound Attach(WyrmController wyrm)
        {
            var go = new GameObject("WyrmBodySound");
            go.transform.SetParent(wyrm.transform, false);
            var sounds = go.AddComponent<WyrmBodySound>();
            sounds.Init(wyrm);
            // Fire-and-forget decode: the first land/burrow/etc. play should
            // not hitch on decoding a wav.
            SoundBank.Prewarm(new[] { LandBank, BurrowBank, BreachBank, BiteBank });
            return sounds;
        }

        void Init(WyrmController wyrm)
        {
            _wyrm = wyrm;

            // The loop starts silent and plays only if a clip was picked. Without one it stays
            // stopped and LateUpdate leaves it alone.
            _loop = NewSource();
            _loop.loop = true;
            _loop.volume = 0f;
            var clip = SoundBank.Pick(SlitherBank);
            if (clip != null)
            {
                _loop.clip = clip;
                _loop.Play();
            }

            // One source shared by all four one-shot kinds.
            _shots = NewSource();

            _lastReentrySeq = wyrm.ReentrySeq;
            _lastCrashSeq = wyrm.CrashSeq;
            _lastBreachSeq = wyrm.BreachSeq;
            _lastEaten = Vitals.Eaten;
            // Seeded from the current depth, so a wyrm that starts underground plays no burrow.
            _wasUnder = Under(wyrm.Depth);
        }

        AudioSource NewSource()
        {
            var src = gameObject.AddComponent<AudioSource>();
            src.playOnAwake = false;
            // Real 3D: the wyrm is the game's point of view, so these sounds
            // travel from it into the world rather than living on the ears.
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Logarithmic;
            src.minDistance = MinDistance;
            src.maxDistance = MaxDistance;
            src.dopplerLevel = DopplerLevel;
            // Only the one-shot source keeps this volume; LateUpdate overwrites the loop's volume
            // every frame.
            src.volume = HeadListener.SelfTrim(MinDistance);
            return src;
        }

        /// <summary>
        /// Surface and Airborne count as not under.
        /// </summary>
        static bool Under(DepthState depth) =>
            depth == DepthState.Shallow || depth == DepthState.Deep;

        void LateUpdate()
        {
            if (_wyrm == null)
                return;

            transform.position = _wyrm.HeadPosition;

            float delta = Time.deltaTime;
            float now = Time.time;
            float stagePitch = WyrmVoice.StagePitch(_wyrm.GrowthStage);

            var depth = _wyrm.Depth;
            float targetSlither =
                depth != DepthState.Airborne &&
                _wyrm.Speed01 > SlitherSpeedFloor
                    ? _wyrm.Speed01
                    : 0f;
            // Frame-rate independent smoothing. A 0.25 s frame closes about 63% of the gap, and a
            // 1/60 s frame closes about 6.4%.
            _slither01 += (targetSlither - _slither01) *
                          (1f - Mathf.Exp(-delta / SlitherSmoothSeconds));

            if (_loop.clip != null)
            {
                _loop.volume = _slither01 * SlitherLevel * HeadListener.SelfTrim(MinDistance);
                // At a smoothed speed of 0.5 the factor is 1.0, so at stage 3 the pitch is 0.80.
                _loop.pitch = stagePitch * Mathf.Lerp(
                    SlitherPitchMin, SlitherPitchMax, _slither01);
            }

            // A crash counts as a landing too. Both counters are consumed every frame, so a
            // landing the cooldown rejects is dropped, not replayed later.
            bool reentered =
                _wyrm.ReentrySeq != _lastReentrySeq ||
                _wyrm.CrashSeq != _lastCrashSeq;
            _lastReentrySeq = _wyrm.ReentrySeq;
            _lastCrashSeq = _wyrm.CrashSeq;
            if (reentered && now - _landAt >= LandCooldownSeconds)
            {
                // The cooldown starts even when no clip plays.
                _landAt = now;
                if (SoundBank.Play(_shots, LandBank,
                        PitchJitterSemitones, LandVolume, stagePitch) != null)
                    LandCount++;
            }

            if (_wyrm.BreachSeq != _lastBreachSeq)
            {
                _lastBreachSeq = _wyrm.BreachSeq;
                if (now - _breachAt >= BreachCooldownSeconds)
                {
                    _breachAt = now;
                    if (SoundBank.Play(_shots, BreachBank,
                            PitchJitterSemitones, BreachVolume, stagePitch) != null)
                        BreachCount++;
                }
            }

            if (Vitals.Eaten != _lastEaten)
            {
                _lastEaten = Vitals.Eaten;
                if (now - _biteAt >= BiteCooldownSeconds)
                {
                    _biteAt = now;
                    if (SoundBank.Play(_shots, BiteBank,
                            PitchJitterSemitones, BiteVolume, stagePitch) != null)
                        BiteCount++;
                }
            }

            bool under = Under(depth);
            // Only the step from not under to under plays. Surface to Shallow counts, but Shallow
            // to Deep does not.
            if (under && !_wasUnder &&
                now - _burrowAt >= BurrowCooldownSeconds)
            {
                _burrowAt = now;
                if (SoundBank.Play(_shots, BurrowBank,
                        PitchJitterSemitones, BurrowVolume, stagePitch) != null)
                    BurrowCount++;
            }
            // Updated every frame, so a burrow the cooldown blocks is lost for good.
            _wasUnder = under;
        }
    }
}
