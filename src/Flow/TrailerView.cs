/*
 * Plays a video clip loaded from Resources into a full-screen RawImage through a RenderTexture,
 * fades it in and out, and reports completion to GameFlow once. Show parents the view under the
 * flow's transform and calls Begin. Begin either builds the canvas and starts PlayFilm or, when
 * the clip does not load, starts CompleteWithoutFilm. Every path ends in Done, which marks the
 * intro as seen, saves, closes the view and then calls back into the flow. The player's end and
 * error events set _ended, which the coroutine loops poll, and _closed keeps Done and Close from
 * running twice.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Cinder.Flow
{
    /// <summary>
    /// Full-screen intro film: plays the intro clip from Resources under a fade envelope, then
    /// hands the next step back to the game flow. Skippable with any key after a short grace.
    /// </summary>
    public sealed class TrailerView : MonoBehaviour
    {
        const string ClipResource = "Video/intro";
        const float FadeInSeconds = 1.2f;
        const float FadeOutSeconds = 0.8f;
        const float SkipGraceSeconds = 1f;
        /// <summary>
        /// The wait is measured by summing Time.deltaTime, so it follows scaled frame time.
        /// </summary>
        const float PrepareTimeoutSeconds = 8f;

        public static TrailerView Show(GameFlow flow, bool force)
        {
            var go = new GameObject("TrailerView");
            go.transform.SetParent(flow.transform, false);
            var view = go.AddComponent<TrailerView>();
            view._flow = flow;
            view.Begin(force);
            return view;
        }

        GameFlow _flow;
        Canvas _canvas;
        RawImage _surface;
        VideoPlayer _video;
        RenderTexture _rt;
        bool _ended;
        bool _closed;

        void Begin(bool force)
        {
            var clip = Resources.Load<VideoClip>(ClipResource);
            if (clip != null)
            {
                Debug.Log("[Flow] trailer source=clip (" + ClipResource + ")");
                _canvas = UiKit.CreateCanvas(transform, "TrailerCanvas", UiKit.FlowSortingOrder);
                UiKit.FullscreenImage(_canvas.transform, "Black", Color.black);
                _surface = UiKit.FullscreenRaw(_canvas.transform, "Film");
                // The film starts fully transparent, so the black backdrop shows until Fade raises
                // the alpha.
                _surface.color = new Color(1f, 1f, 1f, 0f);
                StartCoroutine(PlayFilm(clip));
                return;
            }
            Debug.LogWarning("[Flow] intro unavailable; continuing without a film");
            StartCoroutine(CompleteWithoutFilm());
        }

        IEnumerator CompleteWithoutFilm()
        {
            yield return null; // one frame so a synchronous caller never re-enters the flow step
            Done();
        }

        IEnumerator PlayFilm(VideoClip clip)
        {
            // Clamped to at least 16 per side so a zero screen size still yields a usable texture;
            // a reported 0x0 gives 16x16.
            int w = Mathf.Max(16, Screen.width), h = Mathf.Max(16, Screen.height);
            _rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
            _rt.Create();

            _video = gameObject.AddComponent<VideoPlayer>();
            _video.playOnAwake = false;
            _video.source = VideoSource.VideoClip;
            _video.clip = clip;
            _video.renderMode = VideoRenderMode.RenderTexture;
            _video.targetTexture = _rt;
            _video.aspectRatio = VideoAspectRatio.FitInside;
            _video.isLooping = false;
            _video.skipOnDrop = true;
            _video.audioOutputMode = VideoAudioOutputMode.Direct;
            _video.prepareCompleted += GamePreferences.ApplyVideoVolume;
            // The natural end and an error both set _ended, which ends both the prepare wait and
            // the playback loop.
            _video.loopPointReached += _ => _ended = true;
            _video.errorReceived += (_, msg) =>
            {
                Debug.LogWarning("[Flow] intro video error: " + msg);
                _ended = true;
            };
            _video.Prepare();

            _surface.texture = _rt;
            float waited = 0f;
            while (!_video.isPrepared && !_ended && waited < PrepareTimeoutSeconds)
            {
                waited += Time.deltaTime;
                yield return null;
            }
            // This covers both the timeout and an error raised before preparation finished.
            if (!_video.isPrepared)
            {
                Debug.LogWarning("[Flow] intro video could not prepare; continuing without a film");
                TearDownVideo();
                Done();
                yield break;
            }

            _video.Play();
            // Music stops only once playback has begun, so the failure paths leave it playing.
            MusicPlayer.Stop();
            yield return Fade(0f, 1f, FadeInSeconds);

            float shown = 0f;
            while (!_ended)
            {
                shown += Time.deltaTime;
                // The grace counts from the end of the fade-in, so a key is first honoured about
                // 2.2 s after Play (1.2 s fade plus 1 s).
                if (shown >= SkipGraceSeconds && Input.anyKeyDown) break;
                yield return null;
            }

            yield return Fade(_surface.color.a, 0f, FadeOutSeconds);
            TearDownVideo();
            Done();
        }

        /// <summary>
        /// Linear fade. Mathf.Lerp clamps its factor, so an overshooting last step lands on the
        /// target. With a 1.2 s fade and 0.5 s frames, alpha goes 0.42, 0.83, 1. A non-positive
        /// duration just sets the target.
        /// </summary>
        IEnumerator Fade(float from, float to, float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                t += Time.deltaTime;
                SetAlpha(Mathf.Lerp(from, to, t / seconds));
                yield return null;
            }
            SetAlpha(to);
        }

        void SetAlpha(float a)
        {
            // Null on the path that has no film.
            if (_surface == null) return;
            var c = _surface.color;
            c.a = Mathf.Clamp01(a);
            _surface.color = c;
        }

        /// <summary>
        /// Called from the prepare failure, the normal end and Close. Each field is nulled, so a
        /// second call does nothing.
        /// </summary>
        void TearDownVideo()
        {
            if (_video != null)
            {
                _video.Stop();
                Destroy(_video);
                _video = null;
            }
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
                _rt = null;
            }
        }

        void Done()
        {
            if (_closed) return;
            RunPersistence.Data.introSeen = true;
            RunPersistence.Save();
            var flow = _flow; // Close() destroys this view; the flow keeps running without it
            Close();
            // Close has already set _closed, so if this callback reaches Done or Close again, they
            // return at once.
            flow.OnTrailerDone();
        }

        public void Close()
        {
            if (_closed) return;
            _closed = true;
            // Stops PlayFilm and any Fade, so no later frame touches the torn-down player. Destroy
            // takes effect at the end of the frame.
            StopAllCoroutines();
            TearDownVideo();
            Destroy(gameObject);
        }
    }
}
