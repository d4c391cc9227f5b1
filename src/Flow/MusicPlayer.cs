using UnityEngine;

namespace Cinder.Flow
{
    /// <summary>
    /// Plays menu music by slot name, crossfading between two sources. A slot
    /// without a clip in Resources falls back to the procedural drone.
    /// </summary>
    public sealed class MusicPlayer : MonoBehaviour
    {
        const float CrossfadeSeconds = 2f;
        const float ClipLevel = 0.6f;

        const string ResourceFolder = "Music/";

        /// <summary>
        /// Created lazily by Ensure and kept across scene loads.
        /// </summary>
        static MusicPlayer _instance;

        AudioSource _a, _b;         // ping-pong pair for crossfades
        bool _aIsFront;             // source A is the incoming one
        float _fadeT = 1f;          // 0 = crossfade just started, 1 = finished

        string _slot;               // what has been requested — not whether a clip exists

        MusicDrone _drone;
        bool _droneWanted;

        /// <summary>The last slot requested, clip or not.</summary>
        public static string CurrentSlot => _instance != null ? _instance._slot : null;

        public static void Request(string slot)
        {
            Ensure();
            _instance.Play(slot);
        }

        public static void Stop() => Request(null);

        static void Ensure()
        {
            if (_instance != null) return;

            var go = new GameObject("MusicPlayer");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<MusicPlayer>();
            _instance.Init();
        }

        void Init()
        {
            _a = MakeSource("MusicA");
            _b = MakeSource("MusicB");
            _drone = MusicDrone.Attach(transform);
        }

        AudioSource MakeSource(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);

            var src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.loop = true;
            src.spatialBlend = 0f;      // 2D
            src.volume = 0f;
            src.ignoreListenerPause = true;   // Esc pauses the game; this is a menu
            return src;
        }

        void Play(string slot)
        {
            // Repeating the same slot, including null twice, neither restarts nor refades.
            if (slot == _slot) return;
            _slot = slot;

            AudioClip clip = slot != null ? Resources.Load<AudioClip>(ResourceFolder + slot) : null;

            // Procedural fallback for slots with no file yet.
            if (slot != null && clip == null)
                Debug.LogWarning($"[Music] Resources/{ResourceFolder}{slot} missing — procedural drone stands in");

            // Flipping makes the previous front the back source, which Update then fades out.
            _aIsFront = !_aIsFront;
            AudioSource src = _aIsFront ? _a : _b;
            src.clip = clip;
            if (clip != null)
            {
                src.volume = 0f;
                src.Play();
            }
            else
            {
                // With no clip this side stays silent, while Update still fades the other side
                // out.
                src.Stop();
            }

            _fadeT = 0f;
            // The drone follows its own 0.5 s gain smoothing, not the 2 s smoothstep used for
            // clips.
            _droneWanted = slot != null && clip == null;
            _drone.Gain = _droneWanted ? 1f : 0f;

            Debug.Log($"[Music] slot={slot ?? "none"} source={(clip != null ? "clip" : _droneWanted ? "drone" : "silence")}");
        }

        void Update()
        {
            if (_fadeT >= 1f) return;

            // Unscaled time keeps fades running while the pause menu holds timeScale at 0.
            _fadeT = Mathf.Min(1f, _fadeT + Time.unscaledDeltaTime / CrossfadeSeconds);
            // At fadeT 0.25, s ≈ 0.156; at fadeT 0.5, s = 0.5.
            float s = _fadeT * _fadeT * (3f - 2f * _fadeT);  // smoothstep

            AudioSource front = _aIsFront ? _a : _b;
            AudioSource back  = _aIsFront ? _b : _a;

            front.volume = (front.clip != null ? ClipLevel : 0f) * s;
            back.volume  = (back.clip  != null ? ClipLevel : 0f) * (1f - s);

            // The back source is stopped only once fully faded, so the fade-out stays audible.
            if (_fadeT >= 1f && back.isPlaying) back.Stop();
        }
    }
}
