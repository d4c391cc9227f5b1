using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Two streamed ambience beds plus a synthesized noise texture on the
    /// ambient bus. The wind bed yields to the deep bed as the camera goes
    /// under, and a shared listener lowpass and reverb follow submersion.
    /// </summary>
    public sealed class AmbientMixer : MonoBehaviour
    {
        public enum Bed { Wind, Deep }

        private const int BedCount = 2;

        /// <summary>Smoothing time constant of the per-bed weights.</summary>
        private const float WeightSmoothSeconds = 1.5f;
        /// <summary>Underground, the wind bed ducks by this share of its gain.</summary>
        private const float WindDuckUnderground = 0.85f;

        /// <summary>Time for Submerged01 to ramp fully between open air and submerged.</summary>
        private const float FilterSmoothSeconds = 0.4f;
        /// <summary>World-audibility lowpass cutoff when fully open.</summary>
        private const float LowPassOpenHz = 22000f;
        /// <summary>World-audibility lowpass cutoff when fully submerged.</summary>
        private const float LowPassSubmergedHz = 600f;
        /// <summary>Reverb dry level while submerged.</summary>
        private const float ReverbDryLevelSubmerged = 0f;
        /// <summary>Reverb wet level while submerged.</summary>
        private const float ReverbWetLevelSubmerged = -1000f;
        /// <summary>Reverb reflections level while submerged.</summary>
        private const float ReverbReflectionsSubmerged = -1200f;
        /// <summary>Above this Submerged01 the reverb is on.</summary>
        private const float SubmergedReverbThreshold = 0.5f;

        /// <summary>Cutoff of the wind texture's one-pole lowpass.</summary>
        private const float WindLowPassHz = 400f;

        /// <summary>One-pole coefficient of the deep texture's slow grain lowpass.</summary>
        private const float DeepGrainCoeff = 0.02f;

        /// <summary>Share of a bed's gain the synth texture carries while the bed's clip plays.</summary>
        private const float SynthLevel = 0.22f;
        /// <summary>Below this combined texture gain the synth contributes nothing and returns early.</summary>
        private const float SilenceThreshold = 0.0005f;
        /// <summary>Output level of the soft-clipped synth texture.</summary>
        private const float TextureLevel = 0.22f;
        /// <summary>Peak slow drift of each bed's texture gain.</summary>
        private const float TextureGainDrift = 0.35f;
        /// <summary>Peak slow drift of each bed's texture cutoff.</summary>
        private const float TextureCutoffDrift = 0.3f;
        /// <summary>Scales the pink-noise filter output to a usable level.</summary>
        private const float PinkNormalize = 0.11f;
        /// <summary>Length of the silent looping clip that keeps the filter callback running.</summary>
        private const float SilentPumpSeconds = 0.1f;
        /// <summary>Start offset between the beds' first clips.</summary>
        private const float DephaseSecondsPerBed = 3.7f;
        /// <summary>
        /// Each bed's seed is offset by the step, so the beds get different swap timings and start
        /// points.
        /// </summary>
        private const uint BedSwapSeed = 625341585u;
        private const uint BedSwapSeedStep = 2654435769u;

        private static readonly string[] BankName = { "ambient/wind", "ambient/deep" };
        private static readonly float[] BedLevel = { 0.35f, 0.5f };
        private static readonly float[] TextureLfoHz = { 0.031f, 0.0571f };

        private IWyrmState _wyrm;
        private FollowCamera _follow;
        private AudioLowPassFilter _lowPass;
        private AudioReverbFilter _reverb;
        private bool _reverbOn;
        private AudioSource _pump;
        private float _submerged01;
        private int _sampleRate;

        // Pink-noise filter state, shared by the wind layer and the deep
        // layer's grain component.
        private float _pinkB0;
        private float _pinkB1;
        private float _pinkB2;
        private float _windLp;
        private double _gustPhase;
        private double _deepPhase;
        private float _grainLp;

        private readonly BedCrossfade[] _beds = new BedCrossfade[BedCount];
        private readonly bool[] _fallback = new bool[BedCount];

        /// <summary>Per-bed weight target, driven by Submerged01.</summary>
        private readonly float[] _target = new float[BedCount];
        private readonly float[] _weight = new float[BedCount];
        private float _ambientGain = 1f;
        private readonly float[] _textureGain = new float[BedCount];
        private readonly double[] _texturePhase = new double[BedCount];
        private readonly float[] _textureGainMul = new float[BedCount];
        private readonly float[] _textureCutMul = new float[BedCount];
        private uint _rng = 2135587861u;

        public float Weight(Bed bed) => _weight[(int)bed];
        public float BedGain(Bed bed) => _weight[(int)bed] * BedLevel[(int)bed];
        public float Submerged01 => _submerged01;
        public float LowPassCutoff => _lowPass != null ? _lowPass.cutoffFrequency : LowPassOpenHz;

        /// <summary>
        /// The synth layer's current gain for a bed: the full bed gain when the
        /// bed has no clip, a reduced share while its clip plays.
        /// </summary>
        public float TextureGain(Bed bed) => _textureGain[(int)bed];

        /// <summary>True when the bank clip resolved.</summary>
        public bool HasClips(Bed bed) => _beds[(int)bed] != null;

        /// <summary>How many times a bed's crossfade has completed.</summary>
        public int SwapCount(Bed bed) => _beds[(int)bed] == null ? 0 : _beds[(int)bed].SwapCount;

        /// <summary>Seconds until a bed's next crossfade.</summary>
        public float SecondsToSwap(Bed bed) => _beds[(int)bed] == null ? -1f : _beds[(int)bed].SecondsToSwap;

        /// <summary>Current ambient-bus gain scale — written once per frame by AmbientBudget.</summary>
        public float AmbientGain => _ambientGain;

        /// <summary>
        /// E2E hook: start each bed's next crossfade on the next frame rather
        /// than waiting out its swap timer.
        /// </summary>
        public void SwapNow()
        {
            for (int i = 0; i < BedCount; i++)
            {
                if (_beds[i] != null) _beds[i].SwapNow();
            }
        }

        /// <summary>Sets the ambient-bus gain scale.</summary>
        public void SetAmbientGain(float gain) => _ambientGain = gain;

        public static AmbientMixer Instance { get; private set; }

        /// <summary>
        /// Builds the ambient mixer as a child of the camera, puts the lowpass
        /// and reverb on `listener` (the camera's GameObject when none is
        /// given), and attaches the ambient events to it.
        /// </summary>
        public static AmbientMixer Attach(Camera cam, IWyrmState wyrm, GameObject listener = null)
        {
            var go = new GameObject("AmbientMixer");
            go.transform.SetParent(cam.transform, false);
            var mixer = go.AddComponent<AmbientMixer>();
            mixer.Init(cam, wyrm, listener != null ? listener : cam.gameObject);
            Instance = mixer;
            AmbientEvents.Attach(mixer);
            return mixer;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Init(Camera cam, IWyrmState wyrm, GameObject listener)
        {
            _wyrm = wyrm;
            _follow = cam.GetComponent<FollowCamera>();
            _sampleRate = AudioSettings.outputSampleRate;
            // Falls back to 48 kHz when the output rate reports zero, so the clip length and the
            // filter step stay finite.
            if (_sampleRate <= 0) _sampleRate = 48000;

            _lowPass = listener.AddComponent<AudioLowPassFilter>();
            _lowPass.cutoffFrequency = LowPassOpenHz;
            _reverb = listener.AddComponent<AudioReverbFilter>();
            _reverb.reverbPreset = AudioReverbPreset.Off;

            // The always-playing silent pump: OnAudioFilterRead fires from the
            // moment this source is played, even when no bank clip resolved.
            // The clip is zero-filled explicitly.
            int silenceFrames = Mathf.Max(1, (int)(_sampleRate * SilentPumpSeconds));
            var silence = AudioClip.Create("CinderAmbientSilence", silenceFrames, 1, _sampleRate, false);
            // The clip is filled with zeros, so the pump adds no sound of its own and only the
            // synth texture is heard.
            silence.SetData(new float[silenceFrames], 0);
            // The pump sits on the mixer's object, so OnAudioFilterRead below processes its
            // signal.
            _pump = gameObject.AddComponent<AudioSource>();
            _pump.playOnAwake = false;
            _pump.loop = true;
            _pump.spatialBlend = 0f;
            _pump.clip = silence;
            _pump.volume = 1f;
            _pump.Play();

            for (int i = 0; i < BedCount; i++)
            {
                AudioClip clip = SoundBank.Pick(BankName[i]);
                if (clip == null)
                {
                    // Without a clip the bed's synth texture carries the full bed gain instead of
                    // the 0.22 share.
                    _fallback[i] = true; // procedural synth only
                    continue;
                }
                var go = new GameObject("Bed" + i);
                go.transform.SetParent(transform, false);
                AudioSource a = NewBedSource(go);
                AudioSource b = NewBedSource(go);
                // Offset each bed's start so the beds don't play in lockstep.
                _beds[i] = new BedCrossfade(BankName[i], a, b, clip, i * DephaseSecondsPerBed,
                    BedSwapSeed + (uint)i * BedSwapSeedStep);
            }

            // Wind starts at full weight; the deep bed starts silent.
            _weight[(int)Bed.Wind] = _target[(int)Bed.Wind] = 1f;
        }

        private static AudioSource NewBedSource(GameObject go)
        {
            var a = go.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.loop = true;
            a.spatialBlend = 0f;   // the bus, not the world
            a.volume = 0f;
            return a;
        }

        private void Update()
        {
            // Without a wyrm nothing is updated, so the weights, filter and bed volumes stay as
            // they are.
            if (_wyrm == null) return;

            float dt = Time.deltaTime;

            // Submersion follows the camera's submerged flag; with no
            // FollowCamera the mix stays on open air.
            bool underground = _follow != null && _follow.CameraSubmerged;
            // A linear ramp that crosses the full 0 to 1 range in 0.4 s.
            _submerged01 = Mathf.MoveTowards(_submerged01, underground ? 1f : 0f, dt / FilterSmoothSeconds);

            // The wind bed yields to the deep bed as the camera goes under.
            _target[(int)Bed.Wind] = 1f - WindDuckUnderground * _submerged01;
            _target[(int)Bed.Deep] = _submerged01;

            float blend = 1f - Mathf.Exp(-dt / WeightSmoothSeconds);
            for (int i = 0; i < BedCount; i++)
            {
                _weight[i] += (_target[i] - _weight[i]) * blend;
                // Uses last frame's bus gain if AmbientBudget runs after this Update. The ramp is
                // smoothed, so the lag is a single frame.
                float bedGain = _weight[i] * BedLevel[i] * _ambientGain;
                // The texture gain is written here and read on the audio thread, so a buffer may
                // use a value from the frame before.
                _textureGain[i] = _fallback[i] ? bedGain : bedGain * SynthLevel;
                if (_beds[i] != null) _beds[i].Tick(dt, bedGain);
            }

            // One shared Lowpass + one shared Reverb on the listener (not
            // per-bed): the same submerged treatment applies to both beds.
            _lowPass.cutoffFrequency = Mathf.Lerp(LowPassOpenHz, LowPassSubmergedHz, _submerged01 * _submerged01);

            bool wantReverb = _submerged01 > SubmergedReverbThreshold;
            // The preset and levels are written only on a threshold crossing, not every frame.
            if (wantReverb != _reverbOn)
            {
                _reverbOn = wantReverb;
                _reverb.reverbPreset = wantReverb ? AudioReverbPreset.Cave : AudioReverbPreset.Off;
                if (wantReverb)
                {
                    // These levels are written after the preset, so the Cave preset does not
                    // override them.
                    _reverb.dryLevel = ReverbDryLevelSubmerged;
                    _reverb.reverbLevel = ReverbWetLevelSubmerged;
                    _reverb.reflectionsLevel = ReverbReflectionsSubmerged;
                }
            }
        }

        // Synthesized texture: seeded pink noise shaped into a gusting wind
        // rush and a deep grain over a low carrier, soft-clipped and added on
        // top of what the pump passes through.
        private void OnAudioFilterRead(float[] data, int channels)
        {
            if (_sampleRate <= 0 || channels <= 0) return;
            // Data is interleaved, so one frame holds one sample per channel.
            int frames = data.Length / channels;
            float invSampleRate = 1f / _sampleRate;

            // Slow per-bed drift of texture gain and cutoff, stepped once per
            // buffer.
            double blockDt = (double)frames * invSampleRate;
            for (int i = 0; i < BedCount; i++)
            {
                _texturePhase[i] += 2.0 * Math.PI * TextureLfoHz[i] * blockDt;
                if (_texturePhase[i] > 2.0 * Math.PI) _texturePhase[i] -= 2.0 * Math.PI;
                _textureGainMul[i] = 1f + TextureGainDrift * (float)Math.Sin(_texturePhase[i]);
                _textureCutMul[i] = 1f + TextureCutoffDrift * (float)Math.Cos(_texturePhase[i]);
            }
            float windTexGain = _textureGain[(int)Bed.Wind] * _textureGainMul[(int)Bed.Wind];
            float deepTexGain = _textureGain[(int)Bed.Deep] * _textureGainMul[(int)Bed.Deep];

            // Nothing audible: skip the noise work entirely.
            if (windTexGain + deepTexGain < SilenceThreshold) return;

            // One-pole coefficient from the cutoff. At 48 kHz and 400 Hz it is about 0.051.
            float coeff = 1f - Mathf.Exp(-2f * Mathf.PI * WindLowPassHz * _textureCutMul[(int)Bed.Wind] * invSampleRate);
            float grainCoeff = DeepGrainCoeff * _textureCutMul[(int)Bed.Deep];
            double gustStep = 2.0 * Math.PI * 0.11 * invSampleRate;
            double deepStep = 2.0 * Math.PI * 30.0 * invSampleRate;

            for (int f = 0; f < frames; f++)
            {
                uint x = _rng; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _rng = x;
                float white = x / 4294967296f * 2f - 1f;
                // Three leaky integrators with different poles are summed to tilt white noise
                // toward pink.
                _pinkB0 = 0.99765f * _pinkB0 + white * 0.099046f;
                _pinkB1 = 0.963f * _pinkB1 + white * 0.2965164f;
                _pinkB2 = 0.57f * _pinkB2 + white * 1.0526913f;
                float pink = (_pinkB0 + _pinkB1 + _pinkB2 + white * 0.1848f) * PinkNormalize;

                float sample = 0f;
                if (windTexGain > 0f)
                {
                    _gustPhase += gustStep;
                    if (_gustPhase > 2.0 * Math.PI) _gustPhase -= 2.0 * Math.PI;
                    float gust = 0.55f + 0.45f * (float)Math.Sin(_gustPhase);
                    _windLp += (pink - _windLp) * coeff;
                    sample += _windLp * 1.8f * gust * windTexGain;
                }
                if (deepTexGain > 0f)
                {
                    _deepPhase += deepStep;
                    if (_deepPhase > 2.0 * Math.PI) _deepPhase -= 2.0 * Math.PI;
                    _grainLp += (pink - _grainLp) * grainCoeff;
                    sample += ((float)Math.Sin(_deepPhase) * 0.5f + _grainLp * 2.5f) * deepTexGain;
                }

                // Tanh bounds the sum to ±1 before scaling, so the texture never exceeds 0.22
                // whatever the gains are.
                float output = (float)Math.Tanh(sample) * TextureLevel;
                int baseIndex = f * channels;
                // The same mono texture is added to every channel on top of the pump's signal.
                for (int c = 0; c < channels; c++) data[baseIndex + c] += output;
            }
        }
    }
}
