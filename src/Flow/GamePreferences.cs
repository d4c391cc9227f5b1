using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Video;

namespace Cinder.Flow
{
    /// <summary>
    /// The player's settings: master volume, mute, graphics and display. Kept across runs as JSON
    /// beside the save (cinder-preferences.json under persistentDataPath) and applied at start.
    /// </summary>
    public static class GamePreferences
    {
        [Serializable]
        class Stored
        {
            public float volume = 1f;
            public bool muted;
            public bool balancedGraphics;
            // A width of 0 means no display was ever kept, and the player's own size stays.
            public int width;
            public int height;
            public bool fullscreen = true;
        }

        const float BalancedShadowDistance = 80f;
        const float HighShadowDistance = 200f;
        const int BalancedMacFrameRate = 30;

        static Stored _stored;

        static string PathOnDisk => Path.Combine(Application.persistentDataPath, "cinder-preferences.json");

        static Stored Prefs
        {
            get
            {
                if (_stored != null) return _stored;
                try
                {
                    // A missing or unreadable file starts from the defaults; it is only replaced
                    // by the next change.
                    _stored = File.Exists(PathOnDisk) ? JsonUtility.FromJson<Stored>(File.ReadAllText(PathOnDisk)) : null;
                }
                catch (Exception e) { Debug.LogWarning("[Preferences] load failed (" + e.Message + "); defaults used"); }
                if (_stored == null) _stored = new Stored();
                _stored.volume = Mathf.Clamp01(_stored.volume);
                return _stored;
            }
        }

        static void Save()
        {
            try { File.WriteAllText(PathOnDisk, JsonUtility.ToJson(Prefs)); }
            catch (Exception e) { Debug.LogWarning("[Preferences] save failed: " + e.Message); }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyAtStart()
        {
            ApplyAudio();
            ApplyGraphics();
            // A kept display is restored in a windowed player only; a batch run has no screen.
            if (Prefs.width > 0 && Prefs.height > 0 && !Application.isBatchMode)
                Screen.SetResolution(Prefs.width, Prefs.height, Prefs.fullscreen);
        }

        public static float Volume => Prefs.volume;
        public static bool Muted => Prefs.muted;
        public static bool BalancedGraphics => Prefs.balancedGraphics;

        public static void SetAudio(float volume, bool muted)
        {
            // Rounded to the settings page's 10% steps so repeated presses never drift.
            Prefs.volume = Mathf.Clamp01(Mathf.Round(volume * 10f) / 10f);
            Prefs.muted = muted;
            ApplyAudio();
            Save();
        }

        static void ApplyAudio() => AudioListener.volume = Prefs.muted ? 0f : Prefs.volume;

        public static void SetGraphics(bool balanced)
        {
            Prefs.balancedGraphics = balanced;
            ApplyGraphics();
            Save();
        }

        /// <summary>Puts the chosen graphics level back: shadows and, on a Mac, the frame cap.</summary>
        public static void ApplyGraphics()
        {
            ConfigureShadows(GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset, BalancedGraphics);
            Application.targetFrameRate = BalancedGraphics && Application.platform == RuntimePlatform.OSXPlayer
                ? BalancedMacFrameRate : -1;
        }

        /// <summary>Shadow reach for a graphics level; a missing pipeline asset changes nothing.</summary>
        public static void ConfigureShadows(UniversalRenderPipelineAsset pipeline, bool balanced)
        {
            if (pipeline == null) return;
            pipeline.shadowDistance = balanced ? BalancedShadowDistance : HighShadowDistance;
        }

        /// <summary>Applies a display mode without keeping it; SaveDisplay keeps it.</summary>
        public static void SetDisplay(int width, int height, bool fullscreen) =>
            Screen.SetResolution(width, height, fullscreen);

        public static void SaveDisplay(int width, int height, bool fullscreen)
        {
            Prefs.width = width;
            Prefs.height = height;
            Prefs.fullscreen = fullscreen;
            Save();
        }

        /// <summary>A prepareCompleted handler: films play at the master volume.</summary>
        public static void ApplyVideoVolume(VideoPlayer player)
        {
            if (player == null) return;
            float volume = Muted ? 0f : Volume;
            for (ushort track = 0; track < player.audioTrackCount; track++)
                player.SetDirectAudioVolume(track, volume);
        }
    }
}
