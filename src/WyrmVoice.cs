using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Voice lines (roars, growls, cries, idle calls) driven by controller counters and input.
    /// Ordinary lines yield while another is speaking, and forced ones cut in.
    /// </summary>
    public sealed class WyrmVoice : MonoBehaviour
    {
        const float MinDistance = 6f;
        const float MaxDistance = 160f;

        const float ChargeGrowlDelay = 0.6f;
        const float ChargeGrowlThreshold = 0.6f;
        const float ReleaseRoarWindow = 0.35f;

        const float BiteVoiceDelay = 0.25f;
        const float IdleRestSeconds = 4f;
        const float IdleIntervalMin = 9f;
        const float IdleIntervalMax = 20f;
        const float IdleSpeedMax = 0.3f;

        const float VoiceCooldownSeconds = 1.2f;
        const float PitchJitterSemitones = 1.5f;
        const int HuffMinStage = 2;

        const KeyCode RoarKey = KeyCode.R;

        WyrmController _wyrm;
        AudioSource _source;
        ProceduralVoice _synth;

        float _chargeHeld;
        bool _growled;
        float _releaseAt = -999f;
        /// <summary>
        /// Negative means no chuff is pending.
        /// </summary>
        float _biteAt = -1f;
        bool _releasePending;

        int _lastBreachSeq;
        int _lastWoundSeq;
        int _lastBiteSeq;
        int _lastSegmentSeq;
        int _lastReentrySeq;
        int _lastEaten;

        float _restTime;
        float _nextIdleAt;
        float _busyUntil;
        uint _rng = 0x1D2C3B4Au;

        public static WyrmVoice Attach(WyrmController wyrm)
        {
            var go = new GameObject("WyrmVoice");
            go.transform.SetParent(wyrm.transform, false);
            var voice = go.AddComponent<WyrmVoice>();
            voice.Init(wyrm);

            // Fire-and-forget decode of the voices this wyrm will speak, so
            // the first roar / wound cry after boot doesn't hitch on loading.
            SoundBank.Prewarm(new[]
            {
                "wyrm/roar", "wyrm/growl", "wyrm/snarl", "wyrm/chuff",
                "wyrm/huff", "wyrm/hurt"
            });

            return voice;
        }

        void Init(WyrmController wyrm)
        {
            _wyrm = wyrm;

            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 1f;
            _source.rolloffMode = AudioRolloffMode.Logarithmic;
            _source.minDistance = MinDistance;
            _source.maxDistance = MaxDistance;
            _source.dopplerLevel = 0.3f;
            _source.volume = HeadListener.SelfTrim(MinDistance);

            _synth = ProceduralVoice.Attach(gameObject);

            // BiteSeq is not seeded here, so it starts at 0 and the first wound after any earlier
            // bite counts as big.
            _lastBreachSeq = wyrm.BreachSeq;
            _lastWoundSeq = wyrm.WoundSeq;
            _lastSegmentSeq = wyrm.SegmentLossSeq;
            _lastReentrySeq = wyrm.ReentrySeq;
            _lastEaten = Vitals.Eaten;
            _nextIdleAt = NextIdleInterval();
        }

        // The wyrm grows physically, so the whole voice — roars, growls,
        // idle croaks, wound cries — dips down a touch per stage:
        // 1.10 → 0.80 over the four stages.
        static readonly float[] StagePitchByStage =
            { 1.10f, 1.00f, 0.92f, 0.80f };

        /// <summary>
        /// Out-of-range stages are clamped, so negative ones use 1.10 and stage 4 or higher uses
        /// 0.80.
        /// </summary>
        public static float StagePitch(int growthStage) =>
            StagePitchByStage[Mathf.Clamp(growthStage, 0, StagePitchByStage.Length - 1)];

        /// <summary>True while a voice line is speaking — other voices yield.</summary>
        public bool Speaking => Time.time < _busyUntil;

        float Pitch => StagePitch(_wyrm.GrowthStage);

        void LateUpdate()
        {
            if (_wyrm == null)
                return;

            transform.position = _wyrm.HeadPosition;

            float delta = Time.deltaTime;
            float now = Time.time;

            if (Input.GetKeyDown(RoarKey))
                Say("wyrm/roar", ProceduralVoice.Kind.Roar, 3f);

            // Growl swells as the jaws chamber fire, shrugged off on release.
            bool charging = _wyrm.Charge01 > ChargeGrowlThreshold;
            if (charging)
            {
                _chargeHeld += delta;
                if (!_growled && _chargeHeld >= ChargeGrowlDelay)
                {
                    _growled = true;
                    Say("wyrm/growl", ProceduralVoice.Kind.Growl, 2.5f);
                }
            }
            else
            {
                // Only a charge that actually growled leaves a release pending, so brief charges
                // under 0.6 s make no sound on release.
                if (_growled)
                {
                    _releasePending = true;
                    _releaseAt = now;
                }
                _chargeHeld = 0f;
                _growled = false;
            }

            // A breach landing soon after a growl is a full-temper bellow.
            if (_wyrm.BreachSeq != _lastBreachSeq)
            {
                _lastBreachSeq = _wyrm.BreachSeq;
                // A roar needs a breach within 0.35 s of release, and the breach counter is
                // consumed either way.
                if (_releasePending && now - _releaseAt <= ReleaseRoarWindow)
                {
                    _releasePending = false;
                    Say("wyrm/roar", ProceduralVoice.Kind.Roar, 3f, force: true);
                }
            }
            // Runs after the breach check, so a breach on the same frame wins over the snarl.
            if (_releasePending && now - _releaseAt > ReleaseRoarWindow)
            {
                // The charge fizzled (shrug or fire spent): a short offended
                // snarl, never a roar.
                _releasePending = false;
                Say("wyrm/snarl", ProceduralVoice.Kind.Growl, 1f);
            }

            // Cinder's own chuffing kill-call just after a prey strike.
            if (Vitals.Eaten != _lastEaten)
            {
                _lastEaten = Vitals.Eaten;
                _biteAt = now;
            }
            // The chuff comes 0.25 s after the meal. A second meal inside that wait pushes it back
            // rather than queueing another.
            if (_biteAt >= 0f && now - _biteAt >= BiteVoiceDelay)
            {
                _biteAt = -1f;
                Say("wyrm/chuff", ProceduralVoice.Kind.Idle, 1f);
            }

            if (_wyrm.WoundSeq != _lastWoundSeq)
            {
                _lastWoundSeq = _wyrm.WoundSeq;
                // A wound that arrives with a new bite counts as a big wound and screams;
                // otherwise it is a short hurt cry.
                bool big = _wyrm.BiteSeq != _lastBiteSeq;
                _lastBiteSeq = _wyrm.BiteSeq;
                Say(
                    big ? "wyrm/scream" : "wyrm/hurt",
                    ProceduralVoice.Kind.Hurt,
                    big ? 2.8f : 1.4f,
                    force: true);
            }
            if (_wyrm.SegmentLossSeq != _lastSegmentSeq)
            {
                _lastSegmentSeq = _wyrm.SegmentLossSeq;
                Say("wyrm/scream", ProceduralVoice.Kind.Hurt, 2.8f, force: true);
            }

            // On re-entry a grown wyrm gives a tired huff.
            if (_wyrm.ReentrySeq != _lastReentrySeq)
            {
                _lastReentrySeq = _wyrm.ReentrySeq;
                if (_wyrm.GrowthStage >= HuffMinStage)
                    Say("wyrm/huff", ProceduralVoice.Kind.Idle, 0.8f);
            }

            // Idle low croaks while sitting on the sand or drifting.
            bool resting =
                (_wyrm.Depth == DepthState.Surface || _wyrm.Depth == DepthState.Shallow) &&
                _wyrm.Speed01 < IdleSpeedMax &&
                !charging;
            // Any frame that is not resting resets the rest timer, but the idle countdown keeps
            // its remaining time.
            _restTime = resting ? _restTime + delta : 0f;
            if (_restTime >= IdleRestSeconds)
            {
                _nextIdleAt -= delta;
                if (_nextIdleAt <= 0f)
                {
                    _nextIdleAt = NextIdleInterval();
                    // The low two bits are zero about one time in four, so roughly a quarter of
                    // idle calls are coughs.
                    bool cough = (Next() & 3u) == 0u;
                    Say(
                        cough ? "wyrm/cough" : "wyrm/idle",
                        ProceduralVoice.Kind.Idle,
                        cough ? 1.4f : 2.2f);
                }
            }
        }

        /// <summary>
        /// A soft answering croak.
        /// </summary>
        public void AnswerCall()
        {
            Say("wyrm/idle", ProceduralVoice.Kind.Idle, 2.2f, force: true);
        }

        /// <summary>
        /// A short, uneasy huff.
        /// </summary>
        public void AnxiousCall()
        {
            Say("wyrm/huff", ProceduralVoice.Kind.Idle, 1.6f, force: true);
        }

        /// <summary>The voice on this wyrm, for shoots and tests.</summary>
        public static WyrmVoice Find(WyrmController wyrm)
        {
            return wyrm == null ? null : wyrm.GetComponentInChildren<WyrmVoice>();
        }

        /// <summary>
        /// Plays a banked voice line when its clip has loaded, otherwise the
        /// matching procedural voice stands in, so no line is ever mute.
        /// Regular cries yield to a voice already speaking; <paramref name="force"/>
        /// lets reflexes — screams, roars on release — interrupt.
        /// </summary>
        void Say(string bank, ProceduralVoice.Kind fallback, float synthSeconds, bool force = false)
        {
            float now = Time.time;
            if (!force && now < _busyUntil)
                return;

            float pitch = Pitch;
            var clip = SoundBank.Play(
                _source, bank, PitchJitterSemitones, 1f, pitch);
            if (clip != null)
            {
                // The busy time covers 80% of the clip at the pitch it actually played at, with
                // 1.2 s as the least. A 3 s clip at pitch 0.8 gives 3.0 s.
                _busyUntil = now + Mathf.Max(
                    VoiceCooldownSeconds,
                    clip.length / _source.pitch * 0.8f);
                return;
            }

            // The synth is sent the stage pitch with no jitter, unlike banked clips.
            _synth.Trigger(fallback, synthSeconds, pitch, 1f);
            _busyUntil = now + Mathf.Max(
                VoiceCooldownSeconds, synthSeconds * 0.8f);
        }

        float NextIdleInterval()
        {
            // The interval is spread evenly over 9–20 s.
            return Mathf.Lerp(
                IdleIntervalMin,
                IdleIntervalMax,
                Next() / 4294967296f);
        }

        uint Next()
        {
            var x = _rng;
            x ^= x << 13;
            x ^= x >> 17;
            x ^= x << 5;
            _rng = x;
            return x;
        }
    }
}
