/*
 * Plays a one-shot cinematic over the loaded world. A static Play builds a throwaway GameObject
 * carrying this component, and Begin hides certain HUD canvases, builds an overlay canvas and
 * starts the Run coroutine. Run first eases the camera toward the wyrm's head during a live
 * opening while fading to black. If a clip loaded, it then waits for the VideoPlayer to prepare,
 * mutes world audio, shows the film through a RenderTexture and fades out. Every exit goes through
 * Finish, which restores what was changed, destroys the object and fires the callback once;
 * holding E skips, and GameFlow.RunInputBlocked freezes each phase.
 */
using System.Collections;
using System.Collections.Generic;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Cinder
{
    /// Colony-origin film economy: a short live opening into a focused
    /// Magic Studios film.
    public sealed class FirstContactAftermath : MonoBehaviour
    {
        public const string MovieResource = "Video/first-contact-aftermath";
        public const float LiveOpeningSeconds = 8f;
        /// <summary>
        /// Serves both as the length of each fade and as the shortest live opening, because Play
        /// clamps the opening to at least this.
        /// </summary>
        private const float FadeSeconds = 0.55f;
        /// <summary>
        /// Caps both the wait for preparation and the wait for a first decoded frame once playback
        /// starts.
        /// </summary>
        private const float PrepareTimeoutSeconds = 20f;

        private System.Action done;
        /// <summary>
        /// When true, a missing clip is not an error: only the live opening plays, using a
        /// different camera path.
        /// </summary>
        private bool quietHold;
        private Camera camera;
        private RawImage picture;
        private Image black;
        private Image backdrop;
        private VideoPlayer video;
        private RenderTexture target;
        private Vector3 cameraStart;
        private Vector3 lookAt;
        private Quaternion rotationStart;
        private float fovStart;
        private float held;
        private bool finished;
        private bool released;
        private string movie = MovieResource;
        private float liveOpening = LiveOpeningSeconds;
        /// <summary>
        /// The loopPointReached handler sets ended, Fail sets failed, and the frameReady handler
        /// sets firstFrame; Run polls all three.
        /// </summary>
        private bool ended, failed, firstFrame;
        /// <summary>
        /// These fields hold the camera settings saved by HoldFilmCamera so RestoreFilmCamera can
        /// put them back exactly.
        /// </summary>
        private bool filmCameraHeld;
        private int cameraMask;
        private CameraClearFlags cameraClearFlags;
        private Color cameraBackground;
        /// <summary>
        /// Only what this film changed is recorded here, so restoring never enables a canvas or
        /// unmutes a source that was already off.
        /// </summary>
        private readonly List<Canvas> hiddenHud = new List<Canvas>();
        private readonly List<AudioSource> mutedWorld = new List<AudioSource>();

        /// <summary>
        /// Set in Begin before any early exit and cleared by Finish, or by OnDestroy when Finish
        /// never ran.
        /// </summary>
        public static bool Playing { get; private set; }

        /// Monotonic completion counter for isolated regression proof.
        public static int CompletedCount { get; private set; }
        /// <summary>
        /// Counts only clips that reached their end, so skipped or failed runs raise CompletedCount
        /// but not EndedCount.
        /// </summary>
        public static int EndedCount { get; private set; }

        /// <summary>
        /// Loads the default clip on each read and describes only that film. For a 30 s clip it
        /// gives 8 + 30 + 0.55 = 38.55; with no clip it gives 8.55.
        /// </summary>
        public static float Duration
        {
            get
            {
                float movieLength = (float)(Resources.Load<VideoClip>(MovieResource)?.length ?? 0d);
                return LiveOpeningSeconds + movieLength + FadeSeconds;
            }
        }

        /// Play the first-contact film once over the loaded world.
        public static void Play(Camera camera, IWyrmState wyrm,
                                System.Action onDone)
        {
            Play(camera, wyrm, MovieResource, LiveOpeningSeconds, onDone);
        }

        /// Every authored colony origin film, in scenario order. An absent
        /// entry means that colony has no origin film.
        public static string FilmFor(int scenarioIndex)
        {
            switch (scenarioIndex)
            {
                case 0: return "Video/colony-v1-touchdown";
                case 1: return "Video/colony-v2-first-basin";
                case 2: return MovieResource;
                case 3: return "Video/colony-v4-drain-it";
                default: return null;
            }
        }

        /// True only when the assets exist; a missing asset is an
        /// ordinary absence.
        public static bool HasFilm(int scenarioIndex)
        {
            // A null name or a failed Resources.Load both count as no film.
            string movie = FilmFor(scenarioIndex);
            return movie != null
                && Resources.Load<VideoClip>(movie) != null;
        }

        public static void Play(Camera camera, IWyrmState wyrm,
                                string movieResource, float liveOpeningSeconds,
                                System.Action onDone)
        {
            // Without quietHold, a missing clip is reported as a failure.
            Play(camera, wyrm, movieResource, liveOpeningSeconds, false, onDone);
        }

        public static void Play(Camera camera, IWyrmState wyrm,
                                string movieResource,
                                float liveOpeningSeconds,
                                bool quietHold, System.Action onDone)
        {
            FirstContactAftermath film = new GameObject("FirstContactAftermath")
                .AddComponent<FirstContactAftermath>();
            // Falls back to Camera.main; if that is also null, every camera step is skipped.
            film.camera = camera != null ? camera : Camera.main;
            film.done = onDone;
            film.movie = movieResource;
            // A request of 0.2 s becomes 0.55 s, so the fade to black always fits. At exactly 0.55
            // s the camera move in Run is skipped.
            film.liveOpening = Mathf.Max(FadeSeconds, liveOpeningSeconds);
            film.quietHold = quietHold;
            // The head position is read once here, so the camera aims at a fixed point for the
            // whole opening.
            film.lookAt = wyrm.HeadPosition;
            film.Begin();
        }

        private void Begin()
        {
            Playing = true;
            // Hide the HUD so its telemetry does not compete with the film.
            SenseRingHUD senseRing = Object.FindAnyObjectByType
                <SenseRingHUD>();
            WyrmVitalsHUD vitals = Object.FindAnyObjectByType
                <WyrmVitalsHUD>();
            TeachingSequencer tutorial = Object.FindAnyObjectByType
                <TeachingSequencer>();
            // Missing HUD pieces are skipped, and only canvases enabled right now are hidden and
            // recorded.
            foreach (MonoBehaviour hudPiece in new MonoBehaviour[]
            {
                senseRing, vitals, tutorial
            })
            {
                Canvas hudCanvas = hudPiece != null ? hudPiece.GetComponent<Canvas>() : null;
                if (hudCanvas != null && hudCanvas.enabled)
                {
                    hiddenHud.Add(hudCanvas);
                    hudCanvas.enabled = false;
                }
            }
            // Snapshot that Finish uses to put the camera back after the opening moves it.
            if (camera != null)
            {
                cameraStart = camera.transform.position;
                rotationStart = camera.transform.rotation;
                fovStart = camera.fieldOfView;
            }

            Canvas canvas = UiKit.CreateCanvas(transform, "AftermathFilm",
                                               4000);
            // All overlay objects go on layer 5, the only layer HoldFilmCamera leaves in the
            // camera's culling mask.
            canvas.gameObject.layer = 5;
            // With its raycaster off, the overlay does not take pointer input meant for the world.
            canvas.GetComponent<GraphicRaycaster>().enabled
                = false;
            // Creation order sets draw order: the fade image is drawn over the picture, which is
            // drawn over the letterbox. All three start clear.
            backdrop = UiKit.FullscreenImage(canvas.transform, "Letterbox",
                                             Color.clear);
            backdrop.gameObject.layer = 5;
            backdrop.raycastTarget = false;
            GameObject pictureObject = new GameObject(
                "Picture", typeof(RectTransform), typeof(CanvasRenderer),
                typeof(RawImage));
            pictureObject.transform.SetParent(canvas.transform, false);
            picture = pictureObject.GetComponent<RawImage>();
            picture.raycastTarget = false;
            picture.color = Color.clear;
            pictureObject.layer = 5;

            black = UiKit.FullscreenImage(canvas.transform, "Fade",
                                          Color.clear);
            black.raycastTarget = false;
            black.gameObject.layer = 5;

            VideoClip clip = movie != null
                ? Resources.Load<VideoClip>(movie) : null;
            // Finish runs synchronously here, so onDone fires before Play returns.
            if (clip == null && !quietHold)
            {
                Fail("Missing colony film " + movie);
                Finish();
                return;
            }
            MusicPlayer.Stop();
            // Quiet path: Run finds video null after the opening and finishes without a film
            // phase.
            if (clip == null)
            {
                // A quiet held beat keeps no film object at all.
                StartCoroutine(Run());
                return;
            }

            AspectRatioFitter fit = pictureObject.AddComponent<AspectRatioFitter>();
            fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // The fitter keeps the clip's shape inside the screen; for example, 1920x1080 gives
            // 1.778.
            fit.aspectRatio = (float)clip.width / clip.height;
            target = new RenderTexture((int)clip.width, (int)clip.height, 0,
                                       RenderTextureFormat.ARGB32);
            target.Create();
            picture.texture = target;
            video = gameObject.AddComponent<VideoPlayer>();
            video.playOnAwake = false;
            video.source = VideoSource.VideoClip;
            video.clip = clip;
            video.renderMode = VideoRenderMode.RenderTexture;
            video.targetTexture = target;
            video.aspectRatio = VideoAspectRatio.FitInside;
            video.isLooping = false;
            video.skipOnDrop = true;
            // Direct output bypasses AudioSources, so muting the world later does not silence the
            // film.
            video.audioOutputMode = VideoAudioOutputMode.Direct;
            video.prepareCompleted += GamePreferences.ApplyVideoVolume;
            video.loopPointReached += (player) => { ended = true;
                                                    EndedCount++; };
            video.errorReceived += (player, message) => Fail(message);
            video.sendFrameReadyEvents = true;
            video.frameReady += (player, frame) =>
            {
                // The picture is revealed only once a real frame exists, which avoids showing an
                // empty texture.
                if (frame >= 0) firstFrame = true;
            };
            // Preparation is asynchronous; Run polls isPrepared instead of waiting on an event.
            video.Prepare();
            UnityEngine.Debug.Log("[FirstContactAftermath] Begin Magic Studios film");
            StartCoroutine(Run());
        }

        private void Fail(string message)
        {
            failed = true;
            UnityEngine.Debug.LogError("[FirstContactAftermath] " + message);
        }

        /// <summary>
        /// Called once per unblocked frame. released starts false, so an E already held when the
        /// film began must be let go first. After release, holding E adds unscaled time and skips
        /// at 1.2 s, about 72 frames at 60 fps.
        /// </summary>
        private bool SkipRequested()
        {
            if (!Input.GetKey(KeyCode.E))
            {
                released = true;
                held = 0f;
            }
            else if (released)
            {
                held += Time.unscaledDeltaTime;
            }
            return held >= 1.2f;
        }

        private IEnumerator Run()
        {
            // The opening advances by Time.deltaTime, so it follows Time.timeScale; blocked frames
            // add nothing.
            float t = 0;
            while (t < liveOpening && !failed)
            {
                if (GameFlow.RunInputBlocked) { yield return null; continue; }
                if (SkipRequested()) { Finish(); yield break; }
                t += Time.deltaTime;
                if (camera != null && liveOpening > FadeSeconds)
                {
                    float eased = Mathf.SmoothStep(0f, 1f, t / liveOpening);
                    // With quietHold, the camera moves 30% of the way toward lookAt and 1 unit up.
                    // Otherwise it moves 24 units back along its starting forward and 16 up.
                    Vector3 pullStart = quietHold
                        ? Vector3.Lerp(cameraStart, lookAt, 0.3f) + Vector3.up
                        : cameraStart - rotationStart * Vector3.forward * 24
                          + Vector3.up * 16;
                    camera.transform.position = Vector3.Lerp(
                        cameraStart, pullStart, eased);
                    // The aim is recomputed from the current position each frame and blended in by
                    // the same eased factor.
                    camera.transform.rotation = Quaternion.Slerp(
                        rotationStart,
                        Quaternion.LookRotation(
                            lookAt - camera.transform.position),
                        eased);
                }
                // Alpha stays 0 until the last 0.55 s. With an 8 s opening it is 0 at 7.45, 0.5 at
                // 7.725 and 1 at 8.
                black.color = new Color(0f, 0f, 0f, Mathf.InverseLerp(
                    liveOpening - FadeSeconds, liveOpening, t));
                yield return null;
            }

            if (video == null) { Finish(); yield break; }
            // From here the screen is solid black and the world is culled, so nothing shows behind
            // a letterboxed film.
            backdrop.color = Color.black;
            black.color = Color.black;
            HoldFilmCamera();
            float waited = 0;
            while (!video.isPrepared && !failed && waited < PrepareTimeoutSeconds)
            {
                // Preparation has no playback clock of its own. Do not spend
                // the pause deadline on a menu or do-not-disturb interruption.
                if (GameFlow.RunInputBlocked) { yield return null; continue; }
                if (SkipRequested()) { Finish(); yield break; }
                // Unscaled time keeps the timeout running even when timeScale is 0.
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
            // A timeout becomes a failure, which ends the film without its closing fade.
            if (!video.isPrepared && !failed) Fail("Video preparation timed out");
            if (failed) { Finish(); yield break; }
            foreach (AudioSource source
                in Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None))
            {
                if (!source.mute)
                {
                    mutedWorld.Add(source);
                    source.mute = true;
                }
            }
            video.Play();
            bool paused = false;
            float activeSeconds = 0;
            while (!ended && !failed)
            {
                // The film pauses once while blocked and resumes once when unblocked, so the
                // watchdog below ignores blocked time.
                if (GameFlow.RunInputBlocked) { if (!paused) { video.Pause(); paused = true; } yield return null; continue; }
                if (paused) { video.Play(); paused = false; }
                // A skip breaks the loop rather than calling Finish, so the closing fade still
                // plays.
                if (SkipRequested()) break;
                // Counts on the same clock the player uses, so the watchdog and the video advance
                // together.
                activeSeconds += video.timeUpdateMode == VideoTimeUpdateMode.GameTime
                    ? Time.deltaTime : Time.unscaledDeltaTime;
                // Two watchdogs apply: no frame within 20 s of play, or running 20 s past the clip
                // length.
                if ((!firstFrame && activeSeconds > PrepareTimeoutSeconds)
                    || activeSeconds > video.length + 20) { Fail("Video playback stopped advancing"); break; }
                if (firstFrame)
                {
                    backdrop.color = Color.black;
                    picture.color = Color.white;
                    // The black fades out over the first 0.55 s of video time; at video.time 0.275
                    // the alpha is 0.5.
                    black.color = new Color(0f, 0f, 0f,
                        1f - Mathf.Clamp01((float)video.time / FadeSeconds));
                }
                yield return null;
            }
            if (!failed)
            {
                float fade = 0;
                // The closing fade cannot be skipped and, like the opening, follows scaled time.
                while (fade < FadeSeconds)
                {
                    if (GameFlow.RunInputBlocked) { yield return null; continue; }
                    fade += Time.deltaTime;
                    black.color = new Color(0f, 0f, 0f,
                        Mathf.Clamp01(fade / FadeSeconds));
                    yield return null;
                }
            }
            Finish();
        }

        private void HoldFilmCamera()
        {
            // Settings are saved only the first time, so a repeat call cannot overwrite them with
            // the film values.
            if (camera == null || filmCameraHeld) return;
            cameraMask = camera.cullingMask;
            cameraClearFlags = camera.clearFlags;
            cameraBackground = camera.backgroundColor;
            filmCameraHeld = true;
            camera.cullingMask = 1 << 5;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
        }

        private void RestoreFilmCamera()
        {
            if (!filmCameraHeld) return;
            // The flag is cleared before the null check, so a later call never reapplies old
            // settings.
            filmCameraHeld = false;
            if (camera == null) return;
            camera.cullingMask = cameraMask;
            camera.clearFlags = cameraClearFlags;
            camera.backgroundColor = cameraBackground;
        }

        private void Finish()
        {
            // The guard makes Finish run once, whether reached from Begin, a skip, a failure or
            // the normal end.
            if (finished) return;
            finished = true;
            Playing = false;
            CompletedCount++;
            if (camera != null)
            {
                camera.transform.SetPositionAndRotation(
                    cameraStart, rotationStart);
                camera.fieldOfView = fovStart;
            }
            RestoreFilmCamera();
            TearDownVideo();
            RestoreHud();
            RestoreWorldAudio();
            UnityEngine.Debug.Log("[FirstContactAftermath] Complete");
            // The callback is taken and cleared before it runs. By then Playing is already false
            // and everything is restored.
            System.Action callback = done;
            done = null;
            // Destroy is deferred to the end of the frame, so the callback below still runs on a
            // live object.
            Destroy(gameObject);
            callback?.Invoke();
        }

        private void TearDownVideo()
        {
            if (video != null)
            {
                video.Stop();
                video.targetTexture = null;
                Destroy(video);
                video = null;
            }
            if (picture != null) picture.texture = null;
            // Each field is nulled after release, so repeat calls from Finish and OnDestroy do
            // nothing.
            if (target != null) { target.Release(); Destroy(target); target = null; }
        }

        private void RestoreHud()
        {
            foreach (Canvas hudCanvas in hiddenHud)
                if (hudCanvas != null) hudCanvas.enabled = true;
            hiddenHud.Clear();
        }

        private void RestoreWorldAudio()
        {
            foreach (AudioSource source in mutedWorld)
                if (source != null) source.mute = false;
            mutedWorld.Clear();
        }

        /// <summary>
        /// After Finish, these calls find cleared lists and flags and do nothing. If the object is
        /// destroyed without Finish, state is restored but the callback never fires and
        /// CompletedCount does not rise.
        /// </summary>
        private void OnDestroy()
        {
            RestoreFilmCamera();
            TearDownVideo();
            RestoreHud();
            RestoreWorldAudio();
            if (!finished) Playing = false;
        }
    }
}
