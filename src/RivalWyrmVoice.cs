using UnityEngine;

namespace Cinder
{
    /// <summary>Rival-wyrm speech, driven by the rival's own state.
    ///
    /// Events:
    ///   wyrm/snarl — strike begins.
    ///   wyrm/roar  — menace begins; also periodic patrol calls while calm.
    ///   wyrm/idle  — on demand through Call().
    /// Pitch: random −1..+1 semitones each cue on a base scaled by the rival's stage,
    /// clamped to a fixed range; patrol calls are mute while Hidden or Companion;
    /// cooldown so bursts don't machine-gun.</summary>
    public sealed class RivalWyrmVoice : MonoBehaviour
    {
        const float MinDistance = 10f;
        const float MaxDistance = 260f;
        const float BasePitch = 0.8f;        // grounded speech register before stage scaling
        const float PitchScaleFloor = 0.6f;
        const float PitchMin = 0.6f, PitchMax = 0.9f;

        const float PitchJitterSemitones = 1f;
        const float PatrolCallMinSeconds = 25f;
        const float PatrolCallMaxSeconds = 50f;

        // Per-event relative volumes.
        const float PatrolCallVolume = 0.7f;
        const float MenaceRoarVolume = 1f;
        const float StrikeSnarlVolume = 1f;

        const float CooldownSeconds = 2f;
        const float SeedPositionScaleX = 7.31f;
        const float SeedPositionScaleZ = 3.17f;

        RivalWyrm _rival;
        AudioSource _source;
        float _basePitch;            // scaled by the rival's stage
        float _cooldownUntil = -999f;
        float _patrolTimer;
        bool _wasMenacing;
        bool _wasStriking;
        uint _rng;

        public static RivalWyrmVoice Attach(RivalWyrm rival)
        {
            var go = new GameObject("RivalWyrmVoice");
            go.transform.SetParent(rival.transform, false);
            var v = go.AddComponent<RivalWyrmVoice>();
            v.Init(rival);
            return v;
        }

        void Init(RivalWyrm rival)
        {
            _rival = rival;
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Logarithmic;
            _source.minDistance = MinDistance;
            _source.maxDistance = MaxDistance;
            _source.dopplerLevel = 0f;
            _source.volume = 1f;
            // A smaller stage gives a higher pitch; the floor of 0.6 caps the rise at 0.8/0.6.
            _basePitch = BasePitch / Mathf.Max(PitchScaleFloor, rival.StageScale01);
            Vector3 p = rival.transform.position;
            _rng = (uint)(unchecked((int)0x9E3779B9) ^ Mathf.RoundToInt(Mathf.Abs(p.x * SeedPositionScaleX + p.z * SeedPositionScaleZ)));
            // Xorshift would stick at zero forever, so a zero seed is replaced.
            if (_rng == 0u) _rng = 0x9E3779B9u;
            _patrolTimer = NextPatrolInterval();
        }

        void Update()
        {
            if (_rival == null) return;
            bool menacing = _rival.Menacing;
            bool striking = _rival.Striking;

            // A strike edge snarls; a menace edge roars unless a strike just ran;
            // otherwise, while calm and audible, patrol calls on a timer.
            if (striking && !_wasStriking) Say("wyrm/snarl", StrikeSnarlVolume);
            else if (menacing && !_wasMenacing && !_wasStriking) Say("wyrm/roar", MenaceRoarVolume);
            else if (!menacing && !striking && _rival.Role != RivalWyrm.WildRole.Companion && !_rival.Hidden)
            {
                // The patrol timer only counts down while calm and audible, so it pauses
                // otherwise.
                _patrolTimer -= Time.deltaTime;
                if (_patrolTimer <= 0f)
                {
                    _patrolTimer = NextPatrolInterval();
                    Say("wyrm/roar", PatrolCallVolume);
                }
            }

            // Updated every frame, even when Say was blocked by the cooldown, so a blocked edge is
            // not retried.
            _wasMenacing = menacing;
            _wasStriking = striking;
        }

        /// On-demand idle call.
        public void Call() => Say("wyrm/idle", PatrolCallVolume);

        void Say(string bank, float volume)
        {
            float now = Time.time;
            if (now < _cooldownUntil) return;
            float semitones = (Next01() * 2f - 1f) * PitchJitterSemitones;
            // Jitter of ±1 semitone spans ×0.944..×1.059, then the clamp holds pitch within
            // 0.6..0.9.
            float pitch = Mathf.Clamp(_basePitch * Mathf.Pow(2f, semitones / 12f), PitchMin, PitchMax);
            // Gated pick/play: a clip-less bank returns null and claims no cooldown.
            if (SoundBank.Play(_source, bank, 0f, volume, pitch) != null)
                _cooldownUntil = now + CooldownSeconds;
        }

        float NextPatrolInterval() => Mathf.Lerp(PatrolCallMinSeconds, PatrolCallMaxSeconds, Next01());

        float Next01()
        {
            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5; _rng = s;
            return (float)s / 4294967295f;
        }
    }
}
