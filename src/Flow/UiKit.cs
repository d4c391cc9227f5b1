/*
 * Static helpers build uGUI elements in code: a screen-space overlay canvas scaled from a
 * 1920x1080 reference, full-screen images, text labels and text-only buttons, plus shared colours
 * and sorting orders. Creating a canvas also makes sure an EventSystem exists and switches off its
 * navigation events. Every label uses the built-in font, which is loaded on first use and cached
 * in a static field. Images and labels made here ignore raycasts, so the transparent hit image
 * that TextButton adds is what takes pointer input.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cinder.Flow
{
    /// <summary>
    /// Shared overlay construction for the game-flow scenes (title, pause, map, end, trailer).
    /// The flow renders through its own screen-space overlay canvas, using Unity's built-in
    /// LegacyRuntime font so no font asset has to ship.
    /// </summary>
    public static class UiKit
    {
        public static readonly Color BoneWhite = new Color(0.96f, 0.94f, 0.89f);
        /// <summary>
        /// BoneWhite at 55% alpha. TextButton labels start in this colour.
        /// </summary>
        public static readonly Color BoneDim = new Color(0.96f, 0.94f, 0.89f, 0.55f);
        public static readonly Color Locked = new Color(0.96f, 0.94f, 0.89f, 0.28f);
        public static readonly Color Ember = new Color(1f, 0.48f, 0.1f);
        public static readonly Color Backdrop = new Color(0.078f, 0.078f, 0.086f);

        /// <summary>Sorting orders of the flow overlays and of the pause overlay above them.</summary>
        public const int FlowSortingOrder = 4000;
        /// <summary>
        /// Higher than FlowSortingOrder, so the pause canvas draws above any flow canvas.
        /// </summary>
        public const int PauseSortingOrder = 4500;

        /// <summary>
        /// Unity's null check also reports a destroyed Font as null, so the getter reloads it in
        /// that case.
        /// </summary>
        static Font _font;
        public static Font Font
        {
            get
            {
                if (_font == null)
                    _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                return _font;
            }
        }

        public static Canvas CreateCanvas(Transform parent, string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 mixes width and height matching in log space. On a 3840x1080 screen the width
            // ratio is 2 and the height ratio is 1, giving a scale of 2^0.5 ≈ 1.41.
            scaler.matchWidthOrHeight = 0.5f;
            // Without a GraphicRaycaster, buttons on this canvas would receive no clicks.
            go.AddComponent<GraphicRaycaster>();
            EnsureEventSystem();
            return canvas;
        }

        /// <summary>Reuses an existing event system rather than creating a second one, and keeps
        /// keyboard/controller navigation events disabled on it.</summary>
        public static void EnsureEventSystem()
        {
            // Prefers the current event system and falls back to a scene search when none is
            // current.
            var existing = EventSystem.current != null
                ? EventSystem.current
                : Object.FindAnyObjectByType<EventSystem>();
            if (existing != null)
            {
                // An event system created elsewhere is changed too, so navigation stays off
                // throughout the flow.
                existing.sendNavigationEvents = false;
                return;
            }
            var go = new GameObject("EventSystem");
            var es = go.AddComponent<EventSystem>();
            es.sendNavigationEvents = false;
            go.AddComponent<StandaloneInputModule>();
        }

        /// <summary>
        /// Fills the parent exactly and returns the same rect for chaining.
        /// </summary>
        public static RectTransform Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>Anchored rect helper: anchor in [0,1] space, pos relative to it, size in pixels.</summary>
        public static void Place(RectTransform rt, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            // The pivot matches the anchor, so pos is measured from the same corner. Anchor (1,0)
            // with pos (-20,20) keeps the rect's bottom-right corner 20 units inside the parent's
            // bottom-right.
            rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
        }

        public static Image FullscreenImage(Transform parent, string name, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = color;
            // Non-raycasting, so a backdrop never blocks clicks on buttons above it.
            img.raycastTarget = false;
            Stretch((RectTransform)go.transform);
            return img;
        }

        public static RawImage FullscreenRaw(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var raw = go.AddComponent<RawImage>();
            raw.raycastTarget = false;
            Stretch((RectTransform)go.transform);
            return raw;
        }

        public static Text Label(Transform parent, string name, string text, int size,
                                 TextAnchor anchor, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = Font;
            t.fontSize = size;
            t.text = text;
            t.alignment = anchor;
            t.color = color;
            // Lines wrap at the rect's width, and extra lines spill past its height rather than
            // being cut.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Text-only button: transparent Image for raycasting, no built-in colour transition.
        /// Returns the label through out for per-frame colour updates.</summary>
        public static Button TextButton(Transform parent, string name, string text, int size,
                                        UnityEngine.Events.UnityAction onClick,
                                        System.Action onHover, out Text label)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // A Button needs a Graphic to be hit. The fully transparent Image gives a hit area
            // that draws nothing visible.
            go.AddComponent<Image>().color = new Color(0, 0, 0, 0);
            var button = go.AddComponent<Button>();
            // With no transition, the button leaves colouring to the caller's per-frame updates of
            // the label.
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(onClick);
            if (onHover != null)
            {
                var trigger = go.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                // Only pointer-enter is reported, with no matching exit callback.
                entry.callback.AddListener(_ => onHover());
                trigger.triggers.Add(entry);
            }
            label = Label(go.transform, "Label", text, size, TextAnchor.MiddleCenter, BoneDim);
            // The label fills the button, so the text stays centred in whatever size the caller
            // gives the button.
            Stretch((RectTransform)label.transform);
            return button;
        }
    }
}
