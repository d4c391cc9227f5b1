using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Loudness safety rail for the ambient bus. The two ambience beds and every
    /// live <see cref="LandmarkVoice"/> are summed each frame. Each landmark
    /// counts by its distance rolloff from this listener. Above a 0.7 headroom
    /// the bus is scaled back, smoothed over 0.3 s so it never clicks. A duck
    /// halves the bus while the wyrm's voice speaks, while comms transmit, or
    /// for 2 s after an <see cref="AmbientEvents"/> event fires. The combined
    /// gain goes to the <see cref="AmbientMixer"/> and to every landmark voice.
    /// </summary>
    public sealed class AmbientBudget : MonoBehaviour
    {
        /// <summary>The ambient bus never sums above this.</summary>
        public const float Headroom = 0.7f;
        /// <summary>Budget ramp time constant — the "no clicks" smoothing.</summary>
        public const float SmoothSeconds = 0.3f;
        /// <summary>Duck gain applied to the ambient bus while a duck condition holds.</summary>
        public const float DuckGain = 0.5f;
        /// <summary>How long the duck holds after the last ambient event fired.</summary>
        public const float DuckHoldSeconds = 2f;
        /// <summary>Duck fade-in time.</summary>
        public const float DuckAttackSeconds = 0.1f;
        /// <summary>Duck release, so the ambient bus swells back rather than snapping.</summary>
        public const float DuckReleaseSeconds = 1.5f;
        // Time constants per attack/release period: the duck is within ~5 % of its target by then.
        private const float SettleFraction = 3f;

        /// <summary>
        /// Null until Attach sets it, and Update returns early while it is null, so an AddComponent
        /// without Attach stays inert.
        /// </summary>
        private AmbientMixer _mixer;
        private AmbientEvents _events;
        private WyrmVoice _voice;

        private float _budget = 1f;
        private float _duck = 1f;

        /// <summary>Combined multiplier applied to the ambient bus — budget × duck.</summary>
        public float Multiplier => _budget * _duck;
        /// <summary>The smoothed headroom factor alone (1 when the sum is under budget).</summary>
        public float BudgetGain => _budget;
        /// <summary>The duck factor alone (1 idle, 0.5 while ducking).</summary>
        public float Duck => _duck;
        /// <summary>The unscaled rolloff-weighted level sum — beds + landmark voices.</summary>
        public float RawSum { get; private set; }
        /// <summary>That same sum after the budget scale.</summary>
        public float LastSum { get; private set; }
        /// <summary>True while any duck condition holds.</summary>
        public bool Ducking { get; private set; }

        public static AmbientBudget Instance { get; private set; }

        /// <summary>
        /// Attaches the budget to the camera's GameObject and registers it as
        /// the instance.
        /// </summary>
        public static AmbientBudget Attach(Camera cam, AmbientMixer mixer, WyrmVoice voice)
        {
            var b = cam.gameObject.AddComponent<AmbientBudget>();
            b._mixer = mixer;
            // Read once here, so AmbientEvents must already be attached when this runs or the
            // event duck never fires.
            b._events = AmbientEvents.Instance;
            b._voice = voice;
            Instance = b;
            return b;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // No bus means nothing to budget.
            if (_mixer == null) return;

            float dt = Time.deltaTime;

            // Rolloff-weighted sum across beds and landmark voices: the
            // beds count at their current level, a landmark at its level
            // scaled by its own 3D falloff from this listener.
            Vector3 listener = transform.position;
            float sum = _mixer.BedGain(AmbientMixer.Bed.Wind) + _mixer.BedGain(AmbientMixer.Bed.Deep);
            var voices = LandmarkVoice.Live;
            for (int i = 0; i < voices.Count; i++)
            {
                var lv = voices[i];
                if (lv == null || !lv.Playing) continue;
                sum += lv.Volume * RolloffEstimate(Vector3.Distance(listener, lv.transform.position),
                                                   lv.MinDistance, lv.MaxDistance);
            }
            RawSum = sum;

            // Headroom scale, smoothed so the ambient bus never clicks when
            // landmark voices spin up and down.
            float target = sum > Headroom ? Headroom / sum : 1f;
            // Exponential approach with a 0.3 s time constant. At 60 fps one frame moves about 5.4
            // % of the gap, whatever the frame rate.
            _budget += (target - _budget) * (1f - Mathf.Exp(-dt / SmoothSeconds));
            // With the sum at 1.4 the target is 0.5, and once settled LastSum reads 0.7, which is
            // the headroom.
            LastSum = sum * _budget;

            // Duck conditions: the wyrm's voice is speaking, an ambient event
            // fired within the hold time, or comms are transmitting.
            bool talking = _voice != null && _voice.Speaking;
            // LastShotTime starts at negative infinity, so this stays false until the first event
            // fires.
            bool cracking = _events != null && Time.time - _events.LastShotTime < DuckHoldSeconds;
            Ducking = talking || cracking || CommsDirector.Transmitting;
            float targetDuck = Ducking ? DuckGain : 1f;
            float tc = Ducking ? DuckAttackSeconds : DuckReleaseSeconds;
            // With a settle fraction of 3 the attack reaches about 95 % of its target in 0.1 s and
            // the release in 1.5 s.
            _duck += (targetDuck - _duck) * (1f - Mathf.Exp(-dt * SettleFraction / tc));

            // Write through once a frame, then scale every landmark voice by
            // the same combined multiplier the mixer just received.
            float combined = _budget * _duck;
            // Bed gains read by BedGain above are unscaled, so this gain never feeds back into the
            // next frame's sum.
            _mixer.SetAmbientGain(combined);
            for (int i = 0; i < voices.Count; i++)
            {
                if (voices[i] != null) voices[i].SetAmbientGain(combined);
            }
        }

        /// <summary>
        /// Flat inside the source's minDistance, inverse-proportional out to
        /// maxDistance, silent beyond.
        /// </summary>
        public static float RolloffEstimate(float distance, float minDistance, float maxDistance)
        {
            // This is checked before the min test, so a distance at or beyond max is silent even
            // when maxDistance is not above minDistance.
            if (distance >= maxDistance) return 0f;
            // A zero or negative minDistance counts as full level, which also keeps the division
            // below from using it.
            if (distance <= minDistance || minDistance <= 0f) return 1f;
            // For example, min 20 at distance 80 gives 0.25.
            return minDistance / distance;
        }
    }
}
