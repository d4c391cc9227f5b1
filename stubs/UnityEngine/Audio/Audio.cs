// A stand-in for the Unity engine: audio (AudioSource, AudioClip, AudioListener, the filters, AudioSettings). There is no
// sound device: clips keep their samples, sources keep their settings and a playback clock that advances with the
// frames (real time, paused by AudioListener.pause), and OnAudioFilterRead is never called.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioReverbPreset
    {
        Off = 0, Generic = 1, PaddedCell = 2, Room = 3, Bathroom = 4, Livingroom = 5, Stoneroom = 6, Auditorium = 7,
        Concerthall = 8, Cave = 9, Arena = 10, Hangar = 11, CarpetedHallway = 12, Hallway = 13, StoneCorridor = 14,
        Alley = 15, Forest = 16, City = 17, Mountains = 18, Quarry = 19, Plain = 20, ParkingLot = 21, SewerPipe = 22,
        Underwater = 23, Drugged = 24, Dizzy = 25, Psychotic = 26, User = 27
    }

    public sealed class AudioClip : Object
    {
        float[] m_Data = Array.Empty<float>();
        int m_Samples, m_Channels = 1, m_Frequency = 44100;
        AudioDataLoadState m_LoadState = AudioDataLoadState.Loaded;

        public AudioClip() { }

        public float length => m_Frequency > 0 ? (float)m_Samples / m_Frequency : 0f;
        public AudioDataLoadState loadState => m_LoadState;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            var clip = new AudioClip { name = name, m_Samples = lengthSamples, m_Channels = channels, m_Frequency = frequency };
            clip.m_Data = new float[lengthSamples * channels];
            return clip;
        }

        // Writes interleaved samples from offsetSamples on, wrapping past the end of the clip.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || m_Data.Length == 0 || offsetSamples < 0 || offsetSamples >= m_Samples) return false;
            int start = offsetSamples * m_Channels;
            for (int i = 0; i < data.Length && i < m_Data.Length; i++) m_Data[(start + i) % m_Data.Length] = data[i];
            return true;
        }

        public bool LoadAudioData() { m_LoadState = AudioDataLoadState.Loaded; return true; }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>
        /// A fixed 48000 unless assigned, where Unity reports the rate its audio mixer actually
        /// runs at.
        /// </summary>
        public static int outputSampleRate { get; set; } = 48000;
    }

    public sealed class AudioSource : Behaviour
    {
        static readonly List<AudioSource> s_All = new List<AudioSource>();

        static AudioSource() { EngineHooks.Frames.Add((dt, unscaledDt) => TickAll(unscaledDt)); }

        AudioClip m_Clip;
        bool m_Playing, m_Paused;
        double m_Time, m_Delay;
        // Remaining seconds of each one-shot still sounding on this source.
        readonly List<double> m_OneShots = new List<double>();

        public AudioSource() { s_All.Add(this); }

        public AudioClip clip
        {
            get => m_Clip;
            set { if (m_Clip != value) { m_Clip = value; m_Time = 0; } }
        }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }

        public bool isPlaying => (m_Playing && !m_Paused) || m_OneShots.Count > 0;

        public float time
        {
            get => (float)m_Time;
            set => m_Time = Math.Clamp((double)value, 0.0, m_Clip != null ? m_Clip.length : 0.0);
        }

        // Play restarts a playing source; a source that was stopped starts from `time` (0 after Stop).
        public void Play()
        {
            m_Delay = 0;
            if (m_Clip == null) return;
            if (m_Playing) m_Time = 0;
            m_Playing = true;
            m_Paused = false;
        }

        public void PlayDelayed(float delay)
        {
            Play();
            if (m_Playing) m_Delay = Math.Max(0f, delay);
        }

        /// <summary>
        /// volumeScale is ignored here; in Unity it scales the loudness of the one-shot.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            if (clip.length > 0f) m_OneShots.Add(clip.length);
        }

        public void Stop()
        {
            m_Playing = false;
            m_Paused = false;
            m_Time = 0;
            m_Delay = 0;
            m_OneShots.Clear();
        }

        // A temporary object plays the clip in 3D and is destroyed when the clip ends.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.spatialBlend = 1f;
            source.volume = volume;
            source.Play();
            Destroy(go, clip.length * (Time.timeScale < 0.01f ? 0.01f : Time.timeScale));
        }

        static void TickAll(float dt)
        {
            s_All.RemoveAll(s => s == null);
            foreach (var s in s_All.ToArray()) s.Tick(dt);
        }

        // Audio runs in real time (Time.timeScale does not slow it); a disabled or inactive source stops.
        void Tick(double dt)
        {
            if (!m_Playing && m_OneShots.Count == 0) return;
            if (!isActiveAndEnabled) { Stop(); return; }
            if (AudioListener.pause && !ignoreListenerPause) return;
            for (int i = m_OneShots.Count - 1; i >= 0; i--)
                if ((m_OneShots[i] -= dt) <= 0) m_OneShots.RemoveAt(i);
            if (!m_Playing || m_Paused) return;
            if (m_Delay > 0) { m_Delay -= dt; if (m_Delay > 0) return; dt = -m_Delay; m_Delay = 0; }
            double length = m_Clip != null ? m_Clip.length : 0;
            // A negative pitch still moves the clock forward by its magnitude, whereas Unity plays
            // the clip backwards.
            m_Time += dt * Math.Abs(pitch);
            if (m_Time < length) return;
            if (loop && length > 0) m_Time %= length;
            else { m_Playing = false; m_Time = 0; }
        }
    }

    /// <summary>
    /// Like the three filters below, this one only stores its settings and alters no sound, while
    /// in Unity each filter processes the audio passing through its GameObject.
    /// </summary>
    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioHighPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class AudioDistortionFilter : Behaviour
    {
        public float distortionLevel { get; set; } = 0.5f;
    }

    public sealed class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset { get; set; } = AudioReverbPreset.User;
        public float dryLevel { get; set; }
        public float reflectionsLevel { get; set; } = -10000f;
        public float reverbLevel { get; set; }
    }
}
