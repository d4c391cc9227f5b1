/*
 * Installs only in a non-editor player with the review company name and survives scene loads. It
 * logs a status line about every 5 s of real time until 600 s after Awake, when it disables
 * itself. Focus and pause changes are logged as they happen.
 */
using Cinder.Flow;
using UnityEngine;
using UnityEngine.Video;

namespace Cinder
{
    // Review builds identify themselves in CompanyName and log Time/focus/input/video state
    // without saving, uploading, or changing gameplay. No ordinary play build can receive
    // this component.
    public sealed class ReviewPlayerDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// next is the realtime of the next status line and started is the Awake time.
        /// keyDownFrames is a running count of frames with any key pressed, and video is a cached
        /// VideoPlayer.
        /// </summary>
        double next; double started; int keyDownFrames; VideoPlayer video;
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Install()
        {
            if (Application.isEditor ||
                Application.companyName != "CINDER-Review") return;
            var go = new GameObject(nameof(ReviewPlayerDiagnostics));
            DontDestroyOnLoad(go);
            go.AddComponent<ReviewPlayerDiagnostics>();
        }
        private void Awake()
        {
            started = Time.realtimeSinceStartupAsDouble;
            Debug.Log($"[ReviewPlayer] start background={Application.runInBackground} " +
                $"focused={Application.isFocused}");
        }
        private void Update()
        {
            // Counted before the 5 s throttle so that every frame is seen.
            if (Input.anyKeyDown) keyDownFrames++;
            double now = Time.realtimeSinceStartupAsDouble;
            if (now < next) return;
            next = now + 5.0;
            // The search repeats on each status line until a VideoPlayer exists.
            if (video == null) video = UnityEngine.Object.FindAnyObjectByType<VideoPlayer>();
            string videoState = video == null ? "none" :
                $"prepared={video.isPrepared},playing={video.isPlaying},frame={video.frame},time={video.time:F3}";
            Debug.Log($"[ReviewPlayer] elapsed={now - started:F1} frame={Time.frameCount} " +
                $"dt={Time.deltaTime:F4} scale={Time.timeScale:F2} focused={Application.isFocused} " +
                $"keyDownFrames={keyDownFrames} flow={GameFlow.Current} video={videoState}");
            if (now - started >= 600) enabled = false;
        }
        private void OnApplicationFocus(bool focused)
            => Debug.Log($"[ReviewPlayer] focus={focused}");
        private void OnApplicationPause(bool paused)
            => Debug.Log($"[ReviewPlayer] pause={paused}");
    }
}
