/*
 * Plays a one-time prologue on a full-screen overlay canvas. A series of text cards fade in, hold
 * and fade out, some with a voice clip. The arrival follows, either as a prepared video or,
 * failing that, as a live VesselArrival cinematic. MaybeShow or Show creates a GameObject that
 * builds its camera, canvas and AudioSource in Begin, then drives everything from the single Run
 * coroutine. The coroutines share two flags: _skipAll, set by holding E, which makes every
 * remaining loop exit, and _cinematicDone, set by video and cinematic callbacks. Unless Abort is
 * called, Finish always ends Run by marking the intro seen, releasing video, camera and object,
 * and then invoking the caller's callback.
 */
using System;
using System.Collections;
using System.IO;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Graphic = UnityEngine.UI.Graphic;
using Image = UnityEngine.UI.Image;
using RawImage = UnityEngine.UI.RawImage;
using TextAnchor = UnityEngine.TextAnchor;

namespace Cinder
{
    /// <summary>
    /// The prologue: fading text cards, then the arrival. <see cref="MaybeShow"/> gates it on the saved
    /// introSeen flag, so it is seen on the first launch. The arrival plays through
    /// Resources.Load&lt;VideoClip&gt;("Video/arrival"), or else arrival.mp4 from the streaming assets.
    /// When neither is present, or the player will not prepare, the arrival shows VesselArrival's live
    /// cinematic rather than nothing.
    /// </summary>
    public sealed class IntroSequence : MonoBehaviour
    {
        /// <summary>
        /// Index into Cards of the title card, which uses the larger font and never loads a voice
        /// clip; with four cards it is the last one.
        /// </summary>
        const int TitleCardIndex = 3;
        const float FadeInSeconds = 2.5f;
        const float HoldSeconds = 3f;
        const float FadeOutSeconds = 0.8f;
        const int CardFontSize = 36;
        const int TitleFontSize = 64;
        const int CanvasSortingOrder = 5000;
        const float VideoLeadInSeconds = 0.8f;
        const float VideoFadeInSeconds = 1.2f;
        const float VideoFadeOutSeconds = 0.8f;
        const float VideoSkipGraceSeconds = 1f;
        /// <summary>
        /// Upper bound on waiting for the VideoPlayer to prepare before falling back to the live
        /// cinematic.
        /// </summary>
        const float VideoPrepareTimeoutSeconds = 8f;
        const string VideoFileName = "arrival.mp4";
        const string VideoResourcePath = "Video/arrival";

        /// <summary>
        /// Completion callback; Abort clears it so an aborted intro never calls back.
        /// </summary>
        Action _onDone;
        Text _text;
        Image _backdrop;
        RawImage _videoImage;
        AudioSource _voice;
        /// <summary>
        /// Set by holding E; every wait and fade loop checks it and exits, so the rest of the intro
        /// collapses straight to Finish.
        /// </summary>
        bool _skipAll;
        /// <summary>
        /// Non-null only when EnsureCamera had to create its own camera; it is destroyed before the
        /// live cinematic and in Finish or Abort.
        /// </summary>
        Camera _bootCamera;
        VideoPlayer _video;
        RenderTexture _videoRT;
        VesselArrival _cinematic;
        /// <summary>
        /// Set true by the video's loopPointReached or errorReceived handlers, or by the
        /// VesselArrival completion callback.
        /// </summary>
        bool _cinematicDone;

        public static void MaybeShow(Action onDone)
        {
            // Once Finish has saved the flag, later calls skip straight to the callback.
            if (RunPersistence.Data.introSeen) onDone?.Invoke();
            else Show(onDone);
        }

        public static IntroSequence Show(Action onDone)
        {
            // Each call makes a new, independent intro object; the returned component lets the
            // caller Abort it.
            var introObject = new GameObject("IntroSequence");
            var durableIntro = introObject.AddComponent<IntroSequence>();
            durableIntro.Begin(onDone);
            return durableIntro;
        }

        public void Abort()
        {
            // Stopping the coroutines first keeps Run from reaching Finish, so the seen flag is
            // not saved and no callback fires.
            StopAllCoroutines();
            _onDone = null;
            _cinematic?.SkipNow();
            TearDownVideo();
            if (_bootCamera != null) { DestroyImmediate(_bootCamera.gameObject); _bootCamera = null; }
            Destroy(gameObject);
        }

        void Begin(Action onDone)
        {
            _onDone = onDone;
            // The camera and canvas must exist before Run starts, since the first card writes to
            // _text immediately.
            EnsureCamera();
            BuildCanvas();
            _voice = gameObject.AddComponent<AudioSource>();
            _voice.playOnAwake = false;
            _voice.spatialBlend = 0f;
            _voice.volume = 0.9f;
            StartCoroutine(Run());
        }

        void EnsureCamera()
        {
            // A camera is only created when neither a main camera nor GameFlow's boot camera
            // exists, so the screen still gets cleared.
            if (Camera.main != null) return;
            if (GameFlow.BootCamera != null) return;
            var cameraObject = new GameObject("IntroCamera");
            cameraObject.transform.SetParent(transform, false);
            _bootCamera = cameraObject.AddComponent<Camera>();
            _bootCamera.clearFlags = CameraClearFlags.SolidColor;
            _bootCamera.backgroundColor = Color.black;
            // A culling mask of 0 renders no objects, so the camera only clears to black; depth
            // -100 puts it beneath any other camera.
            _bootCamera.cullingMask = 0;
            _bootCamera.depth = -100f;
            // Adds a listener only if the scene has none, so voice and video audio can be heard
            // without creating a second listener.
            if (FindAnyObjectByType<AudioListener>() == null)
                cameraObject.AddComponent<AudioListener>();
        }

        void BuildCanvas()
        {
            var canvasObject = new GameObject("IntroCanvas");
            canvasObject.transform.SetParent(transform, false);
            var canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sorting order draw above lower ones, so 5000 keeps
            // the intro above ordinary HUD canvases.
            canvas.sortingOrder = CanvasSortingOrder;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            // Children are created in the order backdrop, video, card. Later siblings draw over
            // earlier ones, so the text sits above the video, which sits above the black backdrop.
            _backdrop = BuildFullscreen<Image>(canvasObject.transform, "Backdrop");
            _backdrop.color = Color.black;
            _videoImage = BuildFullscreen<RawImage>(canvasObject.transform, "Video");
            // The video image starts fully transparent and only becomes visible through FadeVideo.
            _videoImage.color = new Color(1f, 1f, 1f, 0f);
            _videoImage.raycastTarget = false;

            var cardObject = new GameObject("Card", typeof(RectTransform));
            cardObject.transform.SetParent(canvasObject.transform, false);
            _text = cardObject.AddComponent<Text>();
            _text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _text.alignment = TextAnchor.MiddleCenter;
            // BoneWhite has zero alpha, so the card stays invisible until ShowCard fades it in.
            _text.color = BoneWhite;
            _text.horizontalOverflow = HorizontalWrapMode.Wrap;
            _text.verticalOverflow = VerticalWrapMode.Overflow;
            var rect = (RectTransform)cardObject.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(1400f, 500f);
        }

        static T BuildFullscreen<T>(Transform parent, string name) where T : Graphic
        {
            var graphicObject = new GameObject(name, typeof(RectTransform));
            graphicObject.transform.SetParent(parent, false);
            var graphic = graphicObject.AddComponent<T>();
            var rect = (RectTransform)graphicObject.transform;
            // Anchors at the two corners with zero offsets stretch the graphic over the whole
            // parent rect.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return graphic;
        }

        IEnumerator Run()
        {
            // The card loop stops as soon as _skipAll is set, and the arrival is skipped too, but
            // Finish always runs.
            for (int i = 0; i < Cards.Length && !_skipAll; i++)
                yield return ShowCard(Cards[i], i, i == TitleCardIndex);
            if (!_skipAll)
                yield return PlayArrival();
            Finish();
        }

        IEnumerator ShowCard(string line, int index, bool isTitle)
        {
            _text.text = line;
            _text.fontSize = isTitle ? TitleFontSize : CardFontSize;
            SetAlpha(0f);

            // Cards other than the title look for a voice clip named by zero-padded index; for
            // example, index 2 loads VO/intro_02.
            var voiceClip = isTitle ? null : Resources.Load<AudioClip>($"VO/intro_{index:00}");
            float holdSeconds = HoldSeconds;
            if (voiceClip != null)
            {
                _voice.clip = voiceClip;
                _voice.Play();
                // The hold is stretched so the clip can end before the fade-out. A 7 s clip gives
                // max(3, 7 - 2.5 + 0.4) = 4.9 s of hold and 8.2 s in total.
                holdSeconds = Mathf.Max(HoldSeconds, voiceClip.length - FadeInSeconds + 0.4f);
            }

            bool advance = false;
            float elapsed = 0f;
            float totalDuration = FadeInSeconds + holdSeconds + FadeOutSeconds;
            // Any key press other than E sets advance and ends this card early; holding E ends
            // this and every later step.
            while (elapsed < totalDuration && !advance && !_skipAll)
            {
                PollSkipInput(ref advance);
                // Alpha ramps from 0 to 1 over the fade-in, stays at 1 for the hold, then drops
                // linearly; 0.4 s into the 0.8 s fade-out it is 0.5. SetAlpha clamps, so an
                // overshooting last frame cannot go negative.
                if (elapsed < FadeInSeconds) SetAlpha(elapsed / FadeInSeconds);
                else if (elapsed < FadeInSeconds + holdSeconds) SetAlpha(1f);
                else SetAlpha(1f - (elapsed - FadeInSeconds - holdSeconds) / FadeOutSeconds);
                elapsed += Time.deltaTime;
                yield return null;
            }
            // Stops the voice when the card is cut short, so it does not run over the next card.
            if (_voice != null && _voice.isPlaying) _voice.Stop();
            SetAlpha(0f);
        }

        IEnumerator PlayArrival()
        {
            // A 0.8 s black gap after the cards, which holding E can also cut.
            yield return WaitOrSkip(VideoLeadInSeconds);
            if (_skipAll) yield break;

            var clip = Resources.Load<VideoClip>(VideoResourcePath);
            string streamingPath = Path.Combine(Application.streamingAssetsPath, VideoFileName);
            // Tries the Resources clip first. The streaming-assets file is only checked and
            // prepared when the clip is absent or its setup threw.
            bool haveVideo = (clip != null && TryPrepareVideo(clip, null))
                             || (File.Exists(streamingPath) && TryPrepareVideo(null, streamingPath));

            float waited;
            if (haveVideo)
            {
                waited = 0f;
                // Preparation is asynchronous. This loop waits until it finishes, an error handler
                // sets _cinematicDone, 8 s pass, or E is held.
                while (!_video.isPrepared && !_cinematicDone && waited < VideoPrepareTimeoutSeconds && !_skipAll)
                {
                    if (Input.GetKey(KeyCode.E)) _skipAll = true;
                    waited += Time.deltaTime;
                    yield return null;
                }
                if (_skipAll) yield break;
                // Covers both a timeout and a player error: the partly built player is removed and
                // the arrival falls through to the live cinematic.
                if (!_video.isPrepared)
                {
                    Debug.LogWarning("[IntroSequence] arrival.mp4 did not prepare in time; using the live cinematic.");
                    TearDownVideo();
                    haveVideo = false;
                }
            }

            if (haveVideo)
            {
                // Cleared here so that only loopPointReached or errorReceived during playback ends
                // the wait below.
                _cinematicDone = false;
                _video.Play();
                yield return FadeVideo(0f, 1f, VideoFadeInSeconds);
                waited = 0f;
                bool skipVideo = false;
                while (!_cinematicDone && !_skipAll && !skipVideo)
                {
                    waited += Time.deltaTime;
                    // For the first second after the fade-in only E is honoured. After that, any
                    // other key ends just the video, while E still skips everything.
                    if (waited >= VideoSkipGraceSeconds) PollSkipInput(ref skipVideo);
                    else if (Input.GetKey(KeyCode.E)) _skipAll = true;
                    yield return null;
                }
                // When skipped, FadeVideo has already left the image transparent, so the fade-out
                // only runs on a normal end.
                if (!_skipAll)
                    yield return FadeVideo(_videoImage.color.a, 0f, VideoFadeOutSeconds);
                TearDownVideo();
                yield break;
            }

            yield return PlayLiveCinematic();
        }

        bool TryPrepareVideo(VideoClip clip, string path)
        {
            try
            {
                // Clamped to at least 16 pixels per side in case the screen reports a zero or tiny
                // size.
                int width = Mathf.Max(16, Screen.width);
                int height = Mathf.Max(16, Screen.height);
                _videoRT = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
                _videoRT.Create();
                _video = gameObject.AddComponent<VideoPlayer>();
                _video.playOnAwake = false;
                if (clip != null)
                {
                    _video.source = VideoSource.VideoClip;
                    _video.clip = clip;
                }
                else
                {
                    _video.source = VideoSource.Url;
                    _video.url = path;
                }
                _video.renderMode = VideoRenderMode.RenderTexture;
                _video.targetTexture = _videoRT;
                _video.aspectRatio = VideoAspectRatio.FitInside;
                _video.isLooping = false;
                _video.skipOnDrop = true;
                _video.audioOutputMode = VideoAudioOutputMode.Direct;
                _video.prepareCompleted += GamePreferences.ApplyVideoVolume;
                _video.loopPointReached += _ => _cinematicDone = true;
                _video.errorReceived += (_, msg) =>
                {
                    Debug.LogWarning("[IntroSequence] VideoPlayer error: " + msg);
                    _cinematicDone = true;
                };
                // Prepare only starts loading, so true means the player was set up, not that it is
                // ready; PlayArrival polls isPrepared.
                _video.Prepare();
                _videoImage.texture = _videoRT;
                return true;
            }
            catch (Exception e)
            {
                Debug.LogWarning("[IntroSequence] arrival video could not be set up (" + e.Message + "); trying the next source.");
                // Releases whatever was created before the exception, so the next source starts
                // from an empty state.
                TearDownVideo();
                return false;
            }
        }

        IEnumerator PlayLiveCinematic()
        {
            _cinematicDone = false;
            // The intro's own black camera is removed before the cinematic is handed Camera.main.
            if (_bootCamera != null) { DestroyImmediate(_bootCamera.gameObject); _bootCamera = null; }
            try
            {
                // If Play throws or returns null, the arrival is skipped and Run goes straight to
                // Finish.
                _cinematic = VesselArrival.Play(Camera.main, null, () => _cinematicDone = true);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[IntroSequence] VesselArrival failed to start (" + e.Message + "); skipping the arrival.");
                _cinematic = null;
            }
            if (_cinematic == null) yield break;

            // The backdrop fades from opaque to clear to reveal the cinematic's view; the loop
            // then waits for its completion callback or a skip.
            yield return FadeBackdrop(1f, 0f, VideoFadeInSeconds);
            while (!_cinematicDone && !_skipAll) yield return null;
            // SkipNow is called on both the finished and skipped paths. The backdrop is then made
            // opaque again for the end of the intro.
            _cinematic?.SkipNow();
            _cinematic = null;
            SetBackdropAlpha(1f);
        }

        IEnumerator WaitOrSkip(float seconds)
        {
            float t = 0f;
            while (t < seconds && !_skipAll)
            {
                if (Input.GetKey(KeyCode.E)) _skipAll = true;
                t += Time.deltaTime;
                yield return null;
            }
        }

        IEnumerator FadeVideo(float from, float to, float seconds)
        {
            float elapsed = 0f;
            while (elapsed < seconds && !_skipAll)
            {
                SetVideoAlpha(Mathf.Lerp(from, to, elapsed / seconds));
                if (Input.GetKey(KeyCode.E)) _skipAll = true;
                elapsed += Time.deltaTime;
                yield return null;
            }
            // A skip mid-fade leaves the image fully hidden rather than at its target.
            SetVideoAlpha(_skipAll ? 0f : to);
        }

        IEnumerator FadeBackdrop(float from, float to, float seconds)
        {
            float elapsed = 0f;
            while (elapsed < seconds && !_skipAll)
            {
                SetBackdropAlpha(Mathf.Lerp(from, to, elapsed / seconds));
                elapsed += Time.deltaTime;
                yield return null;
            }
            SetBackdropAlpha(to);
        }

        void SetVideoAlpha(float alpha)
        {
            if (_videoImage == null) return;
            var color = _videoImage.color;
            color.a = Mathf.Clamp01(alpha);
            _videoImage.color = color;
        }

        void SetBackdropAlpha(float alpha)
        {
            if (_backdrop == null) return;
            var color = _backdrop.color;
            color.a = Mathf.Clamp01(alpha);
            _backdrop.color = color;
        }

        /// <summary>
        /// Every step checks for null, so this can run more than once: after a failed setup, a
        /// timeout, the end of playback and again in Finish.
        /// </summary>
        void TearDownVideo()
        {
            if (_video != null)
            {
                _video.Stop();
                Destroy(_video);
                _video = null;
            }
            if (_videoImage != null) _videoImage.texture = null;
            if (_videoRT != null)
            {
                _videoRT.Release();
                Destroy(_videoRT);
                _videoRT = null;
            }
            SetVideoAlpha(0f);
        }

        void PollSkipInput(ref bool advance)
        {
            // Holding E takes precedence. anyKeyDown would also fire on the E press, so the early
            // return keeps E from counting as a simple advance.
            if (Input.GetKey(KeyCode.E)) { _skipAll = true; return; }
            if (Input.anyKeyDown) advance = true;
        }

        void SetAlpha(float alpha)
        {
            var color = _text.color;
            color.a = Mathf.Clamp01(alpha);
            _text.color = color;
        }

        void Finish()
        {
            // The flag is saved even when the intro was skipped, so MaybeShow will not show it
            // again.
            RunPersistence.Data.introSeen = true;
            RunPersistence.Save();
            _cinematic?.SkipNow();
            TearDownVideo();
            if (_bootCamera != null) { DestroyImmediate(_bootCamera.gameObject); _bootCamera = null; }
            // The callback is read before Destroy and invoked last, after video, camera and object
            // cleanup have been requested.
            var onDone = _onDone;
            Destroy(gameObject);
            onDone?.Invoke();
        }

        static readonly string[] Cards =
        {
            "The world burned long before you were born.",
            "Ash is what is left — ash, and the machines that came to mine it.",
            "You are the last line of the old fire. You swim the ash. You eat the machines. You keep the water.",
            "WYRM",
        };
        static readonly Color BoneWhite = new(0.96f, 0.94f, 0.89f, 0f);
    }
}
