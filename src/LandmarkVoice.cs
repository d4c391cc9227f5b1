/*
 * Gives a landmark placement a looping 3D noise bed. Attach creates a child object, registers it
 * in a static live list and runs Init. Init picks a clip from the bank, builds two identical
 * silent, looping, fully spatial sources, and hands them to a BedCrossfade along with a dephase
 * and a seed derived from the world position. Update then ticks that bed each frame with the
 * volume times the ambient gain. If the bank has no clips, no bed is built and every bed-backed
 * property reads as idle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>Spatial noise bed for a landmark placement — crossfades between two 3D
    /// sources.</summary>
    public sealed class LandmarkVoice : MonoBehaviour
    {
        /// <summary>
        /// Registry of every voice made through Attach. Entries are added in Attach and removed in
        /// OnDestroy, so a component added any other way is never listed.
        /// </summary>
        static readonly List<LandmarkVoice> _live = new List<LandmarkVoice>(32);
        public static IReadOnlyList<LandmarkVoice> Live => _live;

        BedCrossfade _bed;
        string _bank;
        float _volume;
        float _minDistance;
        float _maxDistance;
        float _ambientGain = 1f;

        /// <summary>Position-seeded dephase so neighbouring voices don't swap in lockstep.</summary>
        const float DephaseSecondsPerMetreX = 0.137f;
        const float DephaseSecondsPerMetreZ = 0.291f;
        const uint SeedMixX = 73856093u;
        const uint SeedMixZ = 19349663u;

        public string Bank => _bank;
        public AudioSource Source => _bed == null ? null : _bed.Source;
        public bool Playing => _bed != null && _bed.Playing;
        public int SwapCount => _bed == null ? 0 : _bed.SwapCount;
        /// <summary>
        /// Reports 0 when there is no bed, and _volume is only assigned once a clip is found.
        /// </summary>
        public float Volume => _bed == null ? 0f : _volume;
        public float MinDistance => _minDistance;
        public float MaxDistance => _maxDistance;
        public float AmbientGain => _ambientGain;

        public static LandmarkVoice Attach(Transform host, string bank,
                                           float minDistance, float maxDistance, float volume)
        {
            var go = new GameObject("LandmarkVoice");
            go.transform.SetParent(host, false);
            var v = go.AddComponent<LandmarkVoice>();
            v.Init(bank, minDistance, maxDistance, volume);
            _live.Add(v);
            return v;
        }

        void OnDestroy() => _live.Remove(this);

        void Init(string bank, float minDistance, float maxDistance, float volume)
        {
            _bank = bank;
            _minDistance = minDistance;
            _maxDistance = maxDistance;
            var clip = SoundBank.Pick(bank);
            // This return comes before _volume is stored, so a clip-less voice keeps a volume of
            // 0.
            if (clip == null) return;   // no clips shipped: Playing stays false

            _volume = volume;
            var a = NewSource(minDistance, maxDistance);
            var b = NewSource(minDistance, maxDistance);
            Vector3 p = transform.position;
            // Worked example: at p = (10, 0, 20) the dephase is |10·0.137 + 20·0.291| = 1.37 +
            // 5.82 = 7.19 s.
            float dephase = Mathf.Abs(p.x * DephaseSecondsPerMetreX + p.z * DephaseSecondsPerMetreZ);
            // The rounded absolute coordinates are multiplied by the mix constants with unchecked
            // int wraparound, then XORed together. For example, x = 1 and z = 0 gives 73856093.
            // Because of the Abs, mirrored positions such as ±x share a seed.
            uint seed = (uint)(Mathf.RoundToInt(Mathf.Abs(p.x)) * unchecked((int)SeedMixX)
                             ^ Mathf.RoundToInt(Mathf.Abs(p.z)) * unchecked((int)SeedMixZ));
            _bed = new BedCrossfade(bank, a, b, clip, dephase, seed);
        }

        AudioSource NewSource(float minDistance, float maxDistance)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.loop = true;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = minDistance;
            s.maxDistance = maxDistance;
            s.dopplerLevel = 0f;
            // Sources start silent and are never set to play here, so any level comes from the
            // bed's ticks.
            s.volume = 0f;
            return s;
        }

        void Update()
        {
            if (_bed == null) return;
            // The ambient duck scales the target each frame. For example, a volume of 0.8 with a
            // gain of 0.5 ticks at 0.4.
            _bed.Tick(Time.deltaTime, _volume * _ambientGain);
        }

        /// <summary>Ambient duck: multiplies the bed volume on every tick.</summary>
        public void SetAmbientGain(float gain) { _ambientGain = gain; }

        public void Stop()
        {
            if (_bed != null) _bed.Stop();
        }
    }
}
