using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    /// <summary>Random-pick/play over clip banks: Pick(bank) loads the bank via
    /// Resources.LoadAll&lt;AudioClip&gt;; Play(source, bank) adds pitch jitter. Banks
    /// live under Resources/SFX/&lt;bank&gt; and load lazily, one LoadAll per bank for the
    /// process lifetime. An empty bank yields an empty array and Pick/Play return null,
    /// so callers can fall back to procedural sound.</summary>
    public static class SoundBank
    {
        /// <summary>
        /// Banks resolve as Resources/SFX/&lt;bank&gt;.
        /// </summary>
        const string Root = "SFX/";   // path relative to a Resources folder

        static readonly Dictionary<string, AudioClip[]> _banks = new Dictionary<string, AudioClip[]>(32);
        static readonly Dictionary<string, int> _last = new Dictionary<string, int>(32);
        static readonly AudioClip[] _empty = new AudioClip[0];
        static uint _rng = 0xC0FFEEu;

        /// Full bank contents (cached). Empty array if absent/empty.
        public static AudioClip[] Load(string bank)
        {
            if (_banks.TryGetValue(bank, out var clips)) return clips;
            // One LoadAll per bank; a bank that comes back empty is cached as empty too, so it is
            // never reloaded.
            clips = Resources.LoadAll<AudioClip>(Root + bank);
            if (clips == null || clips.Length == 0)
            {
                clips = _empty;
                Debug.LogWarning($"[SFX] Resources/{Root}{bank} has no clips — procedural fallback stands in");
            }
            _banks[bank] = clips;
            // -1 means no previous pick, so the first pick is uniform over all but the last clip.
            _last[bank] = -1;
            return clips;
        }

        public static bool Exists(string bank) => Load(bank).Length > 0;

        /// Force the banks' clip sample data to load now, from the caller's thread.
        /// Skips clips whose data is already loaded.
        public static void Prewarm(params string[] banks)
        {
            // When the global switch is off nothing is preloaded and clips load on first play.
            if (!SmashFracture.PrewarmEnabled) return;   // global prewarm switch
            for (int bi = 0; bi < banks.Length; bi++)
            {
                var clips = Load(banks[bi]);
                for (int i = 0; i < clips.Length; i++)
                {
                    var clip = clips[i];
                    if (clip != null && clip.loadState != AudioDataLoadState.Loaded)
                        clip.LoadAudioData();
                }
            }
        }

        /// Random pick with anti-repeat (no immediate duplicate). Null when the bank is empty.
        public static AudioClip Pick(string bank)
        {
            var clips = Load(bank);
            if (clips.Length == 0) return null;
            if (clips.Length == 1) return clips[0];
            int last = _last[bank];
            // Draws from N-1 slots, then shifts past the last index so the same clip never plays
            // twice in a row.
            int idx = (int)(Next() % (uint)(clips.Length - 1));
            if (idx >= last) idx++;            // uniform over the other N-1
            _last[bank] = idx;
            return clips[idx];
        }

        /// One-shot through an existing AudioSource (pitch on the source so the caller's
        /// spatial settings hold). ±N semitone jitter on playback; optional volume/base
        /// pitch. Returns the clip that played, and null if the bank is empty.
        public static AudioClip Play(AudioSource source, string bank,
                                     float pitchJitterSemitones = 1f,
                                     float volume = 1f, float basePitch = 1f)
        {
            AudioClip clip = Pick(bank);
            if (clip == null || source == null) return null;
            float semitones = (Next01() * 2f - 1f) * pitchJitterSemitones;
            // Overwrites the source's pitch, which also affects clips already sounding on that
            // source.
            source.pitch = basePitch * Mathf.Pow(2f, semitones / 12f);
            source.PlayOneShot(clip, volume);
            return clip;
        }

        static uint Next()
        {
            uint s = _rng; s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            return _rng = s;
        }
        /// <summary>
        /// Divides by uint max, so the result spans 0..1 inclusive.
        /// </summary>
        static float Next01() => (float)Next() / 4294967295f;
    }
}
