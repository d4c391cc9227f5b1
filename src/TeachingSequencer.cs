/*
 * Runs a screen-space HUD with two text lines: a teaching line that steps through a list of beats,
 * and an unlock banner that holds and then fades. Create builds the canvas and both lines, and
 * binds the static instance that AnnounceUnlock writes to. Each Update first ticks the banner. If
 * Build chose a beat list, it then either polls the current beat's show condition or its
 * completion condition, and moves a cursor forward when a beat finishes. Completion flags are
 * static, so a beat finished under one sequencer is skipped by any sequencer built later in the
 * same run.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    /// HUD with bottom-center teaching lines and one-shot unlock banners
    /// that fade out. A teaching line appears when its show condition is
    /// met and clears once its action is done (or its timeout elapses).
    public sealed class TeachingSequencer : MonoBehaviour
    {
        /// <summary>
        /// Offsets are in reference pixels above the bottom edge, so the banner sits 30 units above
        /// the teaching line.
        /// </summary>
        private const float LineY = 46f;
        private const int LineFontSize = 20;
        private const float BannerY = 76f;
        private const int BannerFontSize = 22;
        private static readonly Color LineColor = new Color(1f, 1f, 1f, 0.7f);
        private static readonly Color BannerColor = new Color(1f, 0.95f, 0.7f, 1f);
        /// <summary>
        /// The banner's countdown starts at the hold time and includes the fade. It is fully opaque
        /// for 4 s, then fades over the last 1 s.
        /// </summary>
        private const float BannerHoldSeconds = 5f;
        private const float BannerFadeSeconds = 1f;
        /// <summary>
        /// W must be held without a break for this long to finish SwimSteer, because any frame
        /// without W resets the hold timer to zero.
        /// </summary>
        private const float SustainedInputSeconds = 0.6f;
        /// <summary>
        /// Speed01 must exceed this value before the DiveDeep line appears.
        /// </summary>
        private const float MovingSpeed01Threshold = 0.05f;
        private const float GlassVsRivalShowSeconds = 8f;
        private const float GunsFromAboveTimeoutSeconds = 20f;
        private const string SwimSteerText = "W — swim · A/D — steer";
        private const string DiveDeepText = "hold SPACE — dive deep · the deep is safe and silent";
        private const string ChargeEruptText = "hold W while deep — charge · E — erupt";
        private const string RingIsEarText = "the ring is your ear — steady ticks are machines · ram them at speed";
        private const string GlassVsRivalText = "amber breathes: glass · red means a rival — do not touch it";
        private const string GunsFromAboveText = "guns track the surface — come from above (charge deep, E, land on them)";
        private const string CrashDownText = "erupt, then SPACE mid-air — CRASH DOWN: the slam smashes a whole cluster";
        private const float CrashDownTimeoutSeconds = 45f;

        /// <summary>
        /// Enum order does not matter; the beat arrays alone decide the order in which beats are
        /// taught.
        /// </summary>
        private enum Beat { SwimSteer, DiveDeep, ChargeErupt, RingIsEar, CrashDown, GlassVsRival, GunsFromAbove }
        // Ring-is-your-ear shows once something has been eaten or a sense
        // ticks; crash-down shows once something has been eaten; glass-vs-rival
        // shows right away. Each line persists until its completion condition,
        // and a completed beat stays done for the whole session.
        private static readonly Beat[] FirstContactBeats
            = { Beat.RingIsEar, Beat.CrashDown, Beat.GlassVsRival };
        private static readonly Beat[] Scene2Beats = { Beat.GunsFromAbove };

        /// <summary>
        /// These flags are static, so they outlive any one sequencer and are checked by
        /// IsAlreadyDone before a beat is shown.
        /// </summary>
        private static bool _swimSteerDone;
        private static bool _diveDeepDone;
        private static bool _chargeEruptDone;
        private static bool _ringIsEarDone;
        private static bool _crashDownDone;
        private static bool _glassVsRivalDone;
        private static bool _gunsFromAboveDone;

        /// <summary>
        /// Holds the most recently built sequencer; AnnounceUnlock does nothing while this is null.
        /// </summary>
        private static TeachingSequencer _instance;

        private WyrmController _wyrm;
        private int _sceneIndex;
        private Text _lineText;
        private Text _bannerText;
        private Beat[] _beats;
        private int _beatCursor;
        private bool _beatShowing;
        private float _wHoldTimer;
        private float _beatShownAt;      // live clock only — never logic, never RNG
        /// <summary>
        /// A negative value means no banner is active, and UpdateBanner returns at once.
        /// </summary>
        private float _bannerTimer = -1f;
        /// <summary>
        /// These counters are captured when a beat first shows, so breaches, crashes or meals from
        /// before that moment do not complete it.
        /// </summary>
        private int _breachSeqAtBeatStart;
        private int _crashSeqAtBeatStart;
        private int _eatenAtBeatStart;
        // Scratch buffer for sense ticks.
        private readonly SenseSystem.SenseReading[] _senseBuf = new SenseSystem.SenseReading[3];

        /// <summary>
        /// Until Build runs, Update returns early because _wyrm is null.
        /// </summary>
        public static TeachingSequencer Create(Transform parent, WyrmController wyrm)
        {
            GameObject go = new GameObject("TeachingSequencer");
            go.transform.SetParent(parent, false);
            TeachingSequencer s = go.AddComponent<TeachingSequencer>();
            s.Build(wyrm);
            return s;
        }

        /// No-op when no sequencer is bound.
        public static void AnnounceUnlock(string text)
        {
            // A new banner replaces any current one and restarts its full hold time.
            if (_instance != null) _instance.ShowBanner(text);
        }

        private void Build(WyrmController wyrm)
        {
            _wyrm = wyrm;
            // The scene index is read once here and is not refreshed later.
            _sceneIndex = ScenarioDirector.Active.Index;
            _instance = this;

            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 0.5 scales the UI by an equal blend of width and height against
            // 1920x1080.
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            RectTransform canvasRect = (RectTransform)transform;
            _lineText = BuildLine("TeachingLine", canvasRect, LineY, LineFontSize, LineColor);
            _bannerText = BuildLine("UnlockBanner", canvasRect, BannerY, BannerFontSize, BannerColor);
            _bannerText.text = ""; // banners are one-shot, not the steady line
            // An authored first-contact sequence disables taught beats entirely. Otherwise only
            // scene 2 gets FirstContactBeats; every other scene shows banners only.
            _beats = FirstContactSequence.Authored
                ? null
                : (_sceneIndex == 2 ? FirstContactBeats : null);
            _beatCursor = 0;
            _beatShowing = false;
        }

        private static Text BuildLine(string name, RectTransform canvasRect, float y,
                                      int fontSize, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(canvasRect, false);
            RectTransform rt = (RectTransform)go.transform;
            // The anchor and pivot are both at the bottom center, so the y argument is the
            // distance from the screen's bottom edge to the text's baseline box.
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, y);
            rt.sizeDelta = new Vector2(1100f, 40f);

            Text text = go.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = fontSize;
            text.alignment = TextAnchor.LowerCenter;
            text.color = color;
            // With overflow on both axes, text longer than the 1100x40 box spills out instead of
            // wrapping or clipping.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        private void Update()
        {
            // With no wyrm bound, even banners stop updating.
            if (_wyrm == null) return;
            UpdateBanner(); // gated UI only, no RNG
            if (_beats == null) return; // no taught beats: banners only

            // Once the cursor passes the last beat, the line stays empty for the rest of this
            // sequencer's life.
            if (_beatCursor >= _beats.Length) return;

            float clock = Time.time; // clock for delays/timeouts — not gameplay logic, not RNG
            // The W timer builds up whether or not a beat is showing, which is why it is reset
            // when a beat appears.
            if (Input.GetKey(KeyCode.W)) _wHoldTimer += Time.deltaTime;
            else _wHoldTimer = 0f;

            Beat beat = _beats[_beatCursor];
            if (!_beatShowing)
            {
                // Only one already-finished beat is skipped per frame, and this frame ends there.
                if (IsAlreadyDone(beat)) { _beatCursor++; return; }

                if (!ShowConditionMet(beat, clock)) return;

                _beatShowing = true;
                _beatShownAt = clock;
                _wHoldTimer = 0f; // a W held while charging must still be sustained
                _breachSeqAtBeatStart = _wyrm.BreachSeq;
                _crashSeqAtBeatStart = _wyrm.CrashSeq;
                // Vitals.Eaten is captured for GunsFromAbove, which needs a new meal after the
                // line appears.
                _eatenAtBeatStart = Vitals.Eaten;
                _lineText.text = TextFor(beat);
                return;
            }

            // Completion is checked only from the frame after the beat appears, since the show
            // branch returns.
            if (CompleteConditionMet(beat, clock))
            {
                MarkDone(beat);
                _beatShowing = false;
                _lineText.text = "";
                _beatCursor++;
            }
        }

        private bool ShowConditionMet(Beat beat, float t)
        {
            switch (beat)
            {
                case Beat.SwimSteer: return true;
                case Beat.DiveDeep: return _wyrm.Speed01 > MovingSpeed01Threshold;
                case Beat.ChargeErupt: return true;
                case Beat.RingIsEar:
                    // Because of short-circuit evaluation, SenseSystem.Tick is called only while
                    // nothing has been eaten.
                    return Vitals.Eaten > 0 || SenseSystem.Tick(_wyrm, t, _senseBuf) > 0;
                case Beat.CrashDown: return Vitals.Eaten > 0;
                case Beat.GlassVsRival: return true;
                case Beat.GunsFromAbove: return SenseSystem.Tick(_wyrm, t, _senseBuf) > 0;
                default: return false;
            }
        }

        private bool CompleteConditionMet(Beat beat, float t)
        {
            switch (beat)
            {
                // At 0.6 s, holding W for 36 frames at 60 fps completes this beat.
                case Beat.SwimSteer: return _wHoldTimer >= SustainedInputSeconds;
                case Beat.DiveDeep: return _wyrm.Depth == DepthState.Deep;
                case Beat.ChargeErupt: return _wyrm.BreachSeq != _breachSeqAtBeatStart;
                // If the line appeared because something was already eaten, this condition is true
                // on the very next frame.
                case Beat.RingIsEar: return Vitals.Eaten > 0;
                case Beat.CrashDown:
                    // Example: shown at t=100, it clears on the first crash-counter change or at
                    // t=145, whichever comes first.
                    return _wyrm.CrashSeq != _crashSeqAtBeatStart
                        || t - _beatShownAt >= CrashDownTimeoutSeconds;
                // GlassVsRival has no player action; it simply stays on screen for 8 s.
                case Beat.GlassVsRival: return t - _beatShownAt >= GlassVsRivalShowSeconds;
                case Beat.GunsFromAbove:
                    // A meal counts only if the wyrm is airborne on the same frame this check sees
                    // the eaten count change. Otherwise the line clears 20 s after it appeared.
                    return (Vitals.Eaten != _eatenAtBeatStart && _wyrm.Depth == DepthState.Airborne)
                        || t - _beatShownAt >= GunsFromAboveTimeoutSeconds;
                // An unknown beat completes at once, so it cannot stall the cursor.
                default: return true;
            }
        }

        private static string TextFor(Beat beat)
        {
            switch (beat)
            {
                case Beat.SwimSteer: return SwimSteerText;
                case Beat.DiveDeep: return DiveDeepText;
                case Beat.ChargeErupt: return ChargeEruptText;
                case Beat.RingIsEar: return RingIsEarText;
                case Beat.CrashDown: return CrashDownText;
                case Beat.GlassVsRival: return GlassVsRivalText;
                case Beat.GunsFromAbove: return GunsFromAboveText;
                default: return "";
            }
        }

        private static bool IsAlreadyDone(Beat beat)
        {
            switch (beat)
            {
                case Beat.SwimSteer: return _swimSteerDone;
                case Beat.DiveDeep: return _diveDeepDone;
                case Beat.ChargeErupt: return _chargeEruptDone;
                case Beat.RingIsEar: return _ringIsEarDone;
                case Beat.CrashDown: return _crashDownDone;
                case Beat.GlassVsRival: return _glassVsRivalDone;
                case Beat.GunsFromAbove: return _gunsFromAboveDone;
                // Unknown beats report as done, so Update skips them without showing anything.
                default: return true;
            }
        }

        private static void MarkDone(Beat beat)
        {
            switch (beat)
            {
                case Beat.SwimSteer: _swimSteerDone = true; break;
                case Beat.DiveDeep: _diveDeepDone = true; break;
                case Beat.ChargeErupt: _chargeEruptDone = true; break;
                case Beat.RingIsEar: _ringIsEarDone = true; break;
                case Beat.CrashDown: _crashDownDone = true; break;
                case Beat.GlassVsRival: _glassVsRivalDone = true; break;
                case Beat.GunsFromAbove: _gunsFromAboveDone = true; break;
            }
        }

        // ---- one-shot unlock banners ----

        private void ShowBanner(string text)
        {
            _bannerText.text = text;
            // The colour is reset because an earlier fade may have lowered the alpha.
            _bannerText.color = BannerColor;
            _bannerTimer = BannerHoldSeconds;
        }

        private void UpdateBanner()
        {
            if (_bannerTimer < 0f) return;
            _bannerTimer -= Time.deltaTime;
            // When the timer crosses zero, the banner is cleared and the -1 sentinel stops further
            // updates.
            if (_bannerTimer <= 0f)
            {
                _bannerTimer = -1f;
                _bannerText.text = "";
                return;
            }
            if (_bannerTimer < BannerFadeSeconds)
            {
                // Example: with 0.25 s left, alpha is 0.25 times the banner's full alpha of 1,
                // which is 0.25.
                float a = _bannerTimer / BannerFadeSeconds;
                _bannerText.color = new Color(BannerColor.r, BannerColor.g, BannerColor.b, BannerColor.a * a);
            }
        }
    }
}
