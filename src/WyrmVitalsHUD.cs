/*
 * Builds a screen-space overlay showing the wyrm's life and charge as arcs, plus injury and hazard
 * cues. Create adds the component and calls Build, which makes the canvas and every graphic and
 * must run before Update. Each frame Update spots a new wound by comparing WoundSeq with the last
 * value seen, then restarts a 2.5 s injury timer that drives a brief red flash and a bearing arc
 * pointing toward the damage. It also picks the danger text and hands off to UpdateLifeArc and
 * UpdateChargeArc.
 */
using UnityEngine;
using UnityEngine.UI;
using static Cinder.Flow.UiKit;

namespace Cinder
{
    public sealed class WyrmVitalsHUD : MonoBehaviour
    {
        private WyrmController _wyrm;
        private ArcGraphic _lifeBacking;
        private ArcGraphic _lifeArc;
        private Image _injuryFlash;
        private ArcGraphic _injuryBearing;
        private Text _danger;
        /// <summary>
        /// Starts at 0, so a WoundSeq that is already nonzero when the HUD is created triggers an
        /// injury cue on the first frame.
        /// </summary>
        private int _lastWound;
        private float _injuryTime;
        private ArcGraphic _chargeArc;

        // HUD arc geometry, colours, pulse rates and thresholds.
        private const float LifeArcRadius = 380f;
        private const float LifeArcThickness = 3.5f;
        private const float LifeArcApexRise = 5f;
        private const float ChargeArcApexRise = 3f;
        private const float LifeArcCenterAngleDeg = 180f;
        private const float LifeArcMaxSweepDeg = 120f;
        private const float LifeArcBackingAlpha = 0.06f;
        private const float LifeColorHighBand = 0.6f;
        private const float LifeColorLowBand = 0.25f;
        private const float LiquidPulseHz = 2.5f;
        private const float LiquidPulseAlphaMin = 0.55f;
        private const float LiquidPulseAlphaMax = 1.0f;
        private const float LiquidPulseThicknessMin = 3.5f;
        private const float LiquidPulseThicknessMax = 5.5f;
        private const float LiquidTintLerp = 0.55f;
        private const float LowLifeThreshold01 = 0.2f;
        private const float LowLifePulseHz = 0.9f;
        private const float LowLifePulseAlphaMin = 0.5f;
        private const float LowLifePulseAlphaMax = 1.0f;
        /// <summary>
        /// The charge arc sits just inside the life arc (362 against 380), and the injury bearing
        /// sits outside both at 410.
        /// </summary>
        private const float ChargeArcRadius = 362f;
        private const float ChargeArcThickness = 2.5f;
        private const float ChargeArcMaxSweepDeg = 70f;
        private const float ChargeArcVisibleThreshold01 = 0.02f;
        private const float ChargeReadyThreshold01 = 0.95f;
        private const float ChargeReadyFlareHz = 6f;
        private const float ChargeReadyFlareAlphaMin = 0.7f;
        private const float ChargeReadyFlareAlphaMax = 1.0f;
        private static readonly Color LifeColorHigh = new Color(1f, 0.92f, 0.78f);
        private static readonly Color LifeColorMid = new Color(1f, 0.55f, 0.2f);
        private static readonly Color LifeColorLow = new Color(0.9f, 0.2f, 0.1f);
        private static readonly Color MoltenMetalTint = new Color(1f, 0.45f, 0.05f);
        private static readonly Color OpenWaterTint = new Color(0.55f, 0.85f, 1f);
        private static readonly Color ChargeArcColor = new Color(1f, 0.75f, 0.25f);

        public static WyrmVitalsHUD Create(Transform parent, WyrmController wyrm)
        {
            var root = new GameObject("WyrmVitalsHUD");
            root.transform.SetParent(parent, false);
            var hud = root.AddComponent<WyrmVitalsHUD>();
            hud.Build(wyrm);
            return hud;
        }

        private void Build(WyrmController wyrm)
        {
            _wyrm = wyrm;
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // A match value of 0.5 weights width and height equally when scaling from the
            // 1920×1080 reference to the actual screen.
            scaler.matchWidthOrHeight = 1f / 2f;
            gameObject.AddComponent<GraphicRaycaster>();
            var root = (RectTransform)transform;

            _injuryFlash = FullscreenImage(transform, "InjuryFlash", Color.clear);
            _danger = Label(transform, "DangerCue", "", 22, TextAnchor.MiddleCenter,
                new Color(1f, 0.7f, 0.55f));
            Place(_danger.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 160f),
                new Vector2(1100f, 36f));
            _injuryBearing = ArcGraphic.Create(root, "InjuryBearing", 410f,
                LifeArcThickness + 3.5f, Color.clear);
            _injuryBearing.SweepDeg = 30f;
            _lifeBacking = ArcGraphic.Create(root, "LifeArcBacking", LifeArcRadius, LifeArcThickness,
                new Color(LifeColorHigh.r, LifeColorHigh.g, LifeColorHigh.b, LifeArcBackingAlpha));
            _lifeBacking.CenterAngleDeg = LifeArcCenterAngleDeg;
            _lifeBacking.SweepDeg = LifeArcMaxSweepDeg;
            _lifeBacking.ApexRise = LifeArcApexRise;
            _lifeArc = ArcGraphic.Create(root, "LifeArc", LifeArcRadius, LifeArcThickness, LifeColorHigh);
            _lifeArc.CenterAngleDeg = LifeArcCenterAngleDeg;
            _lifeArc.SweepDeg = LifeArcMaxSweepDeg;
            _lifeArc.ApexRise = LifeArcApexRise;
            _chargeArc = ArcGraphic.Create(root, "ChargeArc", ChargeArcRadius, ChargeArcThickness, ChargeArcColor);
            _chargeArc.CenterAngleDeg = LifeArcCenterAngleDeg;
            _chargeArc.SweepDeg = 0f;
            _chargeArc.ApexRise = ChargeArcApexRise;
        }

        private void Update()
        {
            if (_wyrm == null) return;
            // A changed wound counter, not a damage amount, marks a new hit, so two hits in one
            // frame give a single cue.
            if (_wyrm.WoundSeq != _lastWound)
            {
                _lastWound = _wyrm.WoundSeq;
                _injuryTime = 2.5f;
                _danger.text = _wyrm.LastDamageCause;
                var camera = Camera.main;
                if (camera != null)
                {
                    var forward = camera.transform.forward;
                    forward.y = 0f;
                    // Both vectors are flattened onto the ground plane, so the signed angle around
                    // up is a pure left or right bearing from the camera's view direction to the
                    // damage source, as seen from the head.
                    var towardOrigin = _wyrm.LastDamageOrigin - _wyrm.HeadPosition;
                    towardOrigin.y = 0f;
                    _injuryBearing.CenterAngleDeg = Vector3.SignedAngle(forward, towardOrigin, Vector3.up);
                }
            }

            // Unscaled time lets the cue fade even when game time is slowed or paused.
            _injuryTime = Mathf.Max(0f, _injuryTime - Time.unscaledDeltaTime);
            // With the timer starting at 2.5, the bearing stays fully opaque until 1.5 s remain
            // and then fades out. The flash reaches alpha 0.12 at the hit, halves by 2.25 s and is
            // gone after the first half second.
            _injuryBearing.color = new Color(1f, 0.2f, 0.08f,
                Mathf.Clamp01(_injuryTime / 1.5f));
            _injuryFlash.color = new Color(0.65f, 0.055f, 0.025f,
                Mathf.Clamp01((_injuryTime - 2f) * 2f) * 0.12f);
            // Liquid warnings override the damage cause. Outside liquid, the cause text stays
            // until the timer runs out, and then it is replaced by a low-life warning below 15%
            // life or cleared.
            if (_wyrm.InLiquid)
                _danger.text = _wyrm.LiquidKind == LiquidHazard.Kind.MoltenMetal
                    ? "Burning — leave the melt" : "Drowning — reach dry ash";
            else if (_injuryTime <= 0f)
                _danger.text = _wyrm.LifeRemaining01 < 0.15f
                    ? (ScenarioDirector.Active.LifeClock ? "Your life is fading" : "Badly wounded — avoid another hit")
                    : "";

            UpdateLifeArc();
            UpdateChargeArc();
        }

        private void UpdateLifeArc()
        {
            float life = Mathf.Clamp01(_wyrm.LifeRemaining01);
            // The arc shrinks in proportion to life, so half life gives a 60° sweep. Thickness is
            // reset every frame, so a liquid pulse never leaves the arc thick after the wyrm
            // leaves the liquid.
            _lifeArc.SweepDeg = LifeArcMaxSweepDeg * life;
            Color ramp = LifeRampColor(life);
            float alpha = 1f;
            float thickness = LifeArcThickness;

            // A liquid pulse takes priority over the low-life pulse. Both use a sine wave mapped
            // to 0–1, so alpha moves smoothly between its minimum and maximum.
            if (_wyrm.InLiquid)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * LiquidPulseHz * Mathf.PI * 2f);
                alpha = Mathf.Lerp(LiquidPulseAlphaMin, LiquidPulseAlphaMax, pulse);
                thickness = Mathf.Lerp(LiquidPulseThicknessMin, LiquidPulseThicknessMax, pulse);
                Color tint = _wyrm.LiquidKind == LiquidHazard.Kind.MoltenMetal
                    ? MoltenMetalTint : OpenWaterTint;
                ramp = Color.Lerp(ramp, tint, LiquidTintLerp);
            }
            else if (life < LowLifeThreshold01)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * LowLifePulseHz * Mathf.PI * 2f);
                alpha = Mathf.Lerp(LowLifePulseAlphaMin, LowLifePulseAlphaMax, pulse);
            }

            _lifeArc.Thickness = thickness;
            _lifeArc.color = new Color(ramp.r, ramp.g, ramp.b, alpha);
        }

        /// <summary>
        /// Above 0.6 the colour is the high colour and at or below 0.25 it is the low colour.
        /// Between them, the midpoint 0.425 splits two blends. At life 0.5, t = (0.6 − 0.5) / (0.6
        /// − 0.425) ≈ 0.57 of the way from the high colour to the mid colour.
        /// </summary>
        private static Color LifeRampColor(float life01)
        {
            if (life01 >= LifeColorHighBand) return LifeColorHigh;
            if (life01 <= LifeColorLowBand) return LifeColorLow;
            float midToBandT = (LifeColorHighBand + LifeColorLowBand) * 0.5f;
            if (life01 >= midToBandT)
            {
                float t = (LifeColorHighBand - life01) / (LifeColorHighBand - midToBandT);
                return Color.Lerp(LifeColorHigh, LifeColorMid, t);
            }
            {
                float t = (midToBandT - life01) / (midToBandT - LifeColorLowBand);
                return Color.Lerp(LifeColorMid, LifeColorLow, t);
            }
        }

        private void UpdateChargeArc()
        {
            float charge = Mathf.Clamp01(_wyrm.Charge01);
            // Charge at or below 2% hides the arc unless a surge is active. During a surge the arc
            // stays visible even with very little charge.
            if (charge <= ChargeArcVisibleThreshold01 && !_wyrm.Surging)
            {
                _chargeArc.SweepDeg = 0f;
                return;
            }
            _chargeArc.SweepDeg = ChargeArcMaxSweepDeg * charge;
            float alpha = 1f;
            // At 95% charge or more, the arc flickers at 6 Hz between 0.7 and full alpha to show
            // the charge is ready.
            if (charge >= ChargeReadyThreshold01)
            {
                float flare = 0.5f + 0.5f * Mathf.Sin(Time.time * ChargeReadyFlareHz * Mathf.PI * 2f);
                alpha = Mathf.Lerp(ChargeReadyFlareAlphaMin, ChargeReadyFlareAlphaMax, flare);
            }
            _chargeArc.color = new Color(ChargeArcColor.r, ChargeArcColor.g, ChargeArcColor.b, alpha);
        }
    }
}
