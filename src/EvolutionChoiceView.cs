/*
 * Builds a full-screen overlay that fades in a three-option trait menu and reports one pick
 * through a callback. Show creates the object, stores the callback and builds the UI. Update
 * drives the fade and reads the number keys. Choose hands back "body", "jaw" or "hide" and
 * destroys the view.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    public sealed class EvolutionChoiceView : MonoBehaviour
    {
        System.Action<string> _onChosen;
        /// <summary>
        /// Scenario index 3 picks the hollow headline; a missing director or any other index gives
        /// the basin text.
        /// </summary>
        static string Headline =>
            ScenarioDirector.Active != null && ScenarioDirector.Active.Index == 3 ? "THE HOLLOW IS HOME" : "THE BASIN IS YOURS";
        CanvasGroup _fade;
        float _shown;
        /// <summary>
        /// Each call makes a new, separate overlay, and onChosen may be null.
        /// </summary>
        public static EvolutionChoiceView Show(Action<string> onChosen)
        {
            var go = new GameObject("EvolutionChoiceView");
            var view = go.AddComponent<EvolutionChoiceView>();
            view._onChosen = onChosen;
            view.Build();
            return view;
        }
        void Build()
        {
            _fade = gameObject.AddComponent<CanvasGroup>();
            _fade.alpha = 0f;
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match of 0.5 weighs width and height equally against 1920x1080, so the text scales
            // with both.
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();
            var textObject = new GameObject("EvolutionText", typeof(RectTransform));
            textObject.transform.SetParent(transform, false);
            var text = textObject.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 28;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(1f, 1f, 1f, 0.95f);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            var rect = (RectTransform)text.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(900, 420);
            text.text = Headline + "\n\n[1] BODY — swifter dive and turn\n[2] JAW — a wider mouth\n[3] HIDE — a harder skin";
        }
        void Update()
        {
            // Unscaled time keeps the fade and input working when the time scale is zero.
            _shown += Time.unscaledDeltaTime;
            // Alpha eases in over 0.8 seconds: at 0.4 s the clamped ratio is 0.5, and SmoothStep
            // of that is also 0.5.
            _fade.alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_shown / 0.8f));
            if (_shown < 0.8f || Cinder.Flow.GameFlow.RunInputBlocked)
                return;
            // The else-if chain takes at most one choice per frame, favouring body, then jaw, then
            // hide if keys land together.
            if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) Choose("body");
            else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) Choose("jaw");
            else if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) Choose("hide");
        }
        void Choose(string trait)
        {
            if (Cinder.Flow.GameFlow.RunInputBlocked)
                return;
            // The callback is cleared before it is used, so a second Choose before the deferred
            // Destroy takes effect finds nothing to call.
            var callback = _onChosen;
            _onChosen = null;
            Destroy(gameObject);
            if (callback != null) callback(trait);
        }
    }
}
