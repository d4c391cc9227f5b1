// A stand-in for the Unity engine: VideoPlayer and VideoClip. There is no decoder: a player prepares on the frame
// after Prepare when it has a VideoClip (its clock then runs with the frames and loopPointReached fires at the clip's
// length, which is 0 for the stand-in's placeholder films); with no clip, or a url (missing file, or a file it cannot
// decode), errorReceived fires instead and the player never prepares.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }
    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }
    public enum VideoAspectRatio { NoScaling = 0, FitVertically = 1, FitHorizontally = 2, FitInside = 3, FitOutside = 4, Stretch = 5 }
    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }
    public enum VideoTimeUpdateMode { DSPTime = 0, GameTime = 1, UnscaledGameTime = 2 }

    public sealed class VideoClip : Object
    {
        public VideoClip() { }

        // The stand-in's Resources gives a placeholder film: it has no length (and no frames), nor audio tracks.
        public double length { get; }
        /// <summary>
        /// Every clip here reports 30 frames per second and 1920 by 1080, where Unity gives the
        /// film's own frame rate and size.
        /// </summary>
        public double frameRate { get; } = 30.0;
        public ulong frameCount => (ulong)Math.Max(0.0, Math.Round(length * frameRate));
        public uint width { get; } = 1920;
        public uint height { get; } = 1080;
        public ushort audioTrackCount { get; }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        static readonly List<VideoPlayer> s_All = new List<VideoPlayer>();
        static VideoPlayer() { EngineHooks.Frames.Add(TickAll); }

        VideoClip m_Clip;
        string m_Url = "";
        VideoSource m_Source;
        bool m_Preparing, m_Prepared, m_Playing, m_PlayRequested;
        int m_PrepareFrame;
        double m_Time;
        long m_Frame = -1;

        public VideoPlayer() { s_All.Add(this); }

        public event EventHandler prepareCompleted;
        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;

        public VideoSource source { get => m_Source; set { if (m_Source != value) { m_Source = value; Unprepare(); } } }
        public VideoClip clip { get => m_Clip; set { if (m_Clip != value) { m_Clip = value; Unprepare(); } } }
        public string url { get => m_Url; set { value ??= ""; if (m_Url != value) { m_Url = value; Unprepare(); } } }
        public bool playOnAwake { get; set; } = true;
        public bool isLooping { get; set; }
        /// <summary>
        /// No frame is ever dropped here, so this setting changes nothing; in Unity it lets
        /// playback skip frames to keep up with its clock.
        /// </summary>
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public float playbackSpeed { get; set; } = 1f;
        public VideoRenderMode renderMode { get; set; } = VideoRenderMode.MaterialOverride;
        /// <summary>
        /// Stored only: no frames are drawn into it, whereas Unity renders each decoded frame to
        /// this texture.
        /// </summary>
        public RenderTexture targetTexture { get; set; }
        public VideoAspectRatio aspectRatio { get; set; } = VideoAspectRatio.FitHorizontally;
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public VideoTimeUpdateMode timeUpdateMode { get; set; } = VideoTimeUpdateMode.GameTime;

        public bool isPrepared => m_Prepared;
        public bool isPlaying => m_Playing;
        public double length => ActiveClip?.length ?? 0.0;
        public double frameRate => ActiveClip?.frameRate ?? 0.0;
        public ulong frameCount => ActiveClip?.frameCount ?? 0UL;
        public ushort audioTrackCount => ActiveClip?.audioTrackCount ?? 0;

        public double time
        {
            get => m_Time;
            set { m_Time = Math.Clamp(value, 0.0, Math.Max(0.0, length)); m_Frame = (long)Math.Floor(m_Time * frameRate); }
        }

        public long frame
        {
            get => m_Frame;
            set => time = frameRate > 0 ? value / frameRate : 0.0;
        }

        VideoClip ActiveClip => m_Source == VideoSource.VideoClip && m_Clip != null ? m_Clip : null;

        public void Prepare()
        {
            if (m_Prepared || m_Preparing) return;
            m_Preparing = true;
            m_PrepareFrame = Time.frameCount;
        }

        public void Play()
        {
            m_PlayRequested = true;
            if (!m_Prepared) { Prepare(); return; }
            BeginPlaying();
        }

        public void Pause()
        {
            if (!m_Prepared) Prepare();
            m_Playing = false;
            m_PlayRequested = false;
        }

        public void Stop()
        {
            Unprepare();
            m_PlayRequested = false;
        }

        /// <summary>
        /// Does nothing here; Unity sets the volume of that audio track when audio goes out
        /// directly.
        /// </summary>
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }

        void Unprepare()
        {
            m_Preparing = m_Prepared = m_Playing = false;
            m_Time = 0;
            m_Frame = -1;
        }

        void BeginPlaying()
        {
            m_Playing = true;
            m_PlayRequested = false;
        }

        static void TickAll(float dt, float unscaledDt)
        {
            s_All.RemoveAll(v => v == null);
            foreach (var v in s_All.ToArray())
                if (v.isActiveAndEnabled) v.Tick(dt, unscaledDt);
        }

        void Tick(float dt, float unscaledDt)
        {
            // Preparation completes (or fails) on a frame after the one that asked for it.
            if (m_Preparing && Time.frameCount > m_PrepareFrame)
            {
                m_Preparing = false;
                string error = PrepareError();
                if (error != null) { m_PlayRequested = false; errorReceived?.Invoke(this, error); return; }
                m_Prepared = true;
                prepareCompleted?.Invoke(this);
                if (m_PlayRequested && m_Prepared) BeginPlaying();
                return;
            }
            if (!m_Playing) return;
            // DSPTime falls through to the unscaled frame time here, while Unity's DSPTime mode
            // follows the audio system's clock.
            double step = timeUpdateMode == VideoTimeUpdateMode.GameTime ? dt : unscaledDt;
            m_Time += step * playbackSpeed;
            double len = length;
            bool reachedEnd = m_Time >= len;
            if (reachedEnd)
            {
                if (isLooping && len > 0) m_Time %= len;
                else { m_Time = len; m_Playing = false; }
            }
            long f = frameRate > 0 ? Math.Min((long)Math.Floor(m_Time * frameRate), Math.Max(0L, (long)frameCount - 1)) : 0;
            if (f != m_Frame)
            {
                m_Frame = f;
                if (sendFrameReadyEvents) frameReady?.Invoke(this, f);
            }
            if (reachedEnd) loopPointReached?.Invoke(this);
        }

        string PrepareError()
        {
            if (m_Source == VideoSource.VideoClip)
                return m_Clip == null ? "VideoPlayer has no VideoClip to prepare" : null;
            if (string.IsNullOrEmpty(m_Url)) return "VideoPlayer has no url to prepare";
            if (!File.Exists(m_Url)) return "Cannot read file " + m_Url;
            return "The stand-in player cannot decode " + m_Url;
        }
    }
}
