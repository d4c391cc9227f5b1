/*
 * Shows a full-screen overlay that asks the player to pick one of two endings by pressing 1 or 2.
 * The chosen outcome is written to RunPersistence and saved. A coroutine then fades through the
 * credit lines and leaves a closing card on screen. Show builds the canvas and displays the choice
 * text at full alpha. Update reads input only until a choice is made, and does nothing while
 * GameFlow.RunInputBlocked is set. Both choices set scenarioIndex to the epilogue value before
 * saving.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Cinder.Flow;

namespace Cinder {
// Epilogue moment after the boss falls. A self-built uGUI card (headline + body,
// alpha fade) asks the player to pick one of two endings; the choice is written to
// the run save, then the credit cards fade in and out and a closing card holds.
public sealed class EndingFlow : MonoBehaviour {
	/// <summary>
	/// Alpha 0 keeps text invisible until SetAlpha raises it; Show does this immediately.
	/// </summary>
	private static readonly Color BoneWhite = new Color(0.96f, 0.94f, 0.89f, 0f);
	private const int EpilogueScenarioIndex = 3;
	private const string ChoiceHeadline = "THE LAST ASH BOWL";
	private const string ChoiceBody =
		"The spring is warm, and there is no ash left to die in.\n\n" +
		"[1] DIE AND SEED — the last ash turns to soil. The region is finished; the local line is gone.\n" +
		"[2] ENTER THE WATER — the spring shatters and the legacy is lost. Something wild comes back.";
	private const float CardFadeInSeconds = 2.2f;
	private const float CardHoldSeconds = 3.2f;
	private const float CardFadeOutSeconds = 0.8f;
	private const int CardFontSize = 32;
	private const int ChoiceFontSize = 26;
	/// <summary>
	/// The high sorting order draws this overlay above screen-space canvases with lower orders.
	/// </summary>
	private const int CanvasSortingOrder = 5000;

	private const string SeedingClosingHeadline = "THE REGION IS FINISHED";
	private const string SeedingClosingBody = "No wyrm will die in this ash again.\n\nThank you for playing.";
	private const string WildWyrmClosingHeadline = "THE WILD RETURNS";
	private const string WildWyrmClosingBody = "The line ended, and something else began.\n\nThank you for playing.";

	private static readonly string[] SeedingCredits =
		{
			"The last bowl closed over, and the water did not stop.",
			"Green climbed the old seams until there was no ash left to name.",
			"The settlers plowed where the bodies had been, and did not ask why the soil ran so black.",
			"No wake ever crossed the basin again.",
			"This is what the fire became, in the end: a country that forgot it was ever hungry.",
		};

	private static readonly string[] WildWyrmCredits =
		{
			"The spring cracked, and the mountain's water remembered where it used to run.",
			"Something followed the old corridors back down from the dark.",
			"The farms nearest the rim went under first — then the ones that thought they were safe.",
			"The council argued over hooks and rope, the way they always had.",
			"Nothing here was ever really tamed. It only forgot, for a while, how to come back.",
		};

	private Text _text;
	private bool _choiceMade;

	public static EndingFlow Show() {
		var go = new GameObject("EndingFlow");
		var flow = go.AddComponent<EndingFlow>();
		flow.BuildCanvas();
		flow.SetHeadlineBody(ChoiceHeadline, ChoiceBody, ChoiceFontSize);
		flow.SetAlpha(1f);
		return flow;
	}

	private void BuildCanvas() {
		var canvas = gameObject.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		canvas.sortingOrder = CanvasSortingOrder;
		var scaler = gameObject.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920, 1080);
		scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
		// 0.5 weighs width and height matching equally against the 1920x1080 reference.
		scaler.matchWidthOrHeight = 0.5f;
		gameObject.AddComponent<GraphicRaycaster>();

		var back = new GameObject("Backdrop", typeof(RectTransform));
		back.transform.SetParent(transform, false);
		// The full-screen 75% black backdrop stays constant during the credits, because only the
		// text alpha changes.
		back.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);
		var br = (RectTransform)back.transform;
		br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
		br.offsetMin = Vector2.zero; br.offsetMax = Vector2.zero;

		var textGo = new GameObject("EndingText", typeof(RectTransform));
		textGo.transform.SetParent(transform, false);
		_text = textGo.AddComponent<Text>();
		_text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
		_text.alignment = TextAnchor.MiddleCenter;
		_text.color = BoneWhite;
		_text.horizontalOverflow = HorizontalWrapMode.Wrap;
		_text.verticalOverflow = VerticalWrapMode.Overflow;
		var tr = (RectTransform)textGo.transform;
		tr.anchorMin = new Vector2(0.5f, 0.5f);
		tr.anchorMax = new Vector2(0.5f, 0.5f);
		tr.pivot = new Vector2(0.5f, 0.5f);
		tr.anchoredPosition = Vector2.zero;
		// A fixed box in reference units. Text wraps horizontally and overflows vertically, so
		// long bodies are not clipped.
		tr.sizeDelta = new Vector2(1400f, 600f);
	}

	private void SetHeadlineBody(string headline, string body, int fontSize) {
		_text.fontSize = fontSize;
		_text.text = headline + "\n\n" + body;
	}

	private void Update() {
		// While input is blocked, key presses on that frame are not seen.
		if (GameFlow.RunInputBlocked) return;
		// Choice step only: nothing happens until 1 or 2 is pressed.
		if (_choiceMade) return;

		if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) {
			ChooseDieAndSeed();
		} else if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) {
			ChooseEnterWater();
		}
	}

	/// <summary>
	/// Adds a 50 m soil cell at the map centre (256, 256).
	/// </summary>
	private void ChooseDieAndSeed() {
		_choiceMade = true;
		var data = RunPersistence.Data;
		data.soil.Add(new RunPersistence.SoilCell { x = 256f, z = 256f, radius = 50f });
		data.scenarioIndex = EpilogueScenarioIndex;
		RunPersistence.Save();
		StartCoroutine(RunCredits(SeedingCredits, SeedingClosingHeadline, SeedingClosingBody));
	}

	/// <summary>
	/// Wipes banked water and legacy purchases before eroding the soil.
	/// </summary>
	private void ChooseEnterWater() {
		_choiceMade = true;
		var data = RunPersistence.Data;
		data.bankedWater = 0f;
		data.legacyPurchases.Clear();
		// The soil around the two old corridors erodes.
		ErodeCorridors(data);
		data.scenarioIndex = EpilogueScenarioIndex;
		RunPersistence.Save();
		StartCoroutine(RunCredits(WildWyrmCredits, WildWyrmClosingHeadline, WildWyrmClosingBody));
	}

	// Corridor erosion: the corridors lie at ~220 m from the map centre (256, 256),
	// on bearings 135 deg (southeast) and 225 deg (southwest).
	private static readonly float[] CorridorBearingsDeg = { 135f, 225f };
	private const float CorridorReachMeters = 220f;
	private const float CorridorMatchRadius = 60f;
	private const float CorridorShrinkFactor = 0.5f;    // "shrinks to half radius"
	private const float CorridorShrinkMinRadius = 6f;   // under this the cell is gone

	// The soil cell nearest each corridor point shrinks to half radius; under the
	// floor it is removed. No cell within reach = nothing eroded.
	private static void ErodeCorridors(RunPersistence.SaveData data) {
		var centre = new Vector2(256f, 256f);
		for (int i = 0; i < CorridorBearingsDeg.Length; i++) {
			float rad = CorridorBearingsDeg[i] * Mathf.Deg2Rad;
			var spot = centre + new Vector2(Mathf.Sin(rad), Mathf.Cos(rad)) * CorridorReachMeters;
			int best = -1;
			float bestD2 = CorridorMatchRadius * CorridorMatchRadius;
			for (int j = 0; j < data.soil.Count; j++) {
				var sc = data.soil[j];
				float dx = sc.x - spot.x, dz = sc.z - spot.y;
				float d2 = dx * dx + dz * dz;
				if (d2 <= bestD2) { bestD2 = d2; best = j; }
			}
			if (best < 0) continue;
			float r = data.soil[best].radius * CorridorShrinkFactor;
			if (r < CorridorShrinkMinRadius)
				data.soil.RemoveAt(best);
			else
				data.soil[best].radius = r;
		}
	}

	private IEnumerator RunCredits(string[] cards, string closingHeadline, string closingBody) {
		for (int i = 0; i < cards.Length; i++) {
			// Each card runs 2.2 + 3.2 + 0.8 = 6.2 s, so five cards take about 31 s.
			yield return ShowCard(cards[i], holdForever: false);
		}

		var closing = closingHeadline + "\n\n" + closingBody;
		yield return ShowCard(closing, holdForever: true);
	}

	private IEnumerator ShowCard(string line, bool holdForever) {
		_text.fontSize = CardFontSize;
		_text.text = line;
		SetAlpha(0f);

		float elapsed = 0f;
		float totalDuration = CardFadeInSeconds + CardHoldSeconds + CardFadeOutSeconds;

		// With holdForever the loop never exits: the closing card fades in, then stays at alpha 1
		// while the object lives.
		while (holdForever || elapsed < totalDuration) {
			if (elapsed < CardFadeInSeconds) {
				SetAlpha(elapsed / CardFadeInSeconds);
			} else if (holdForever || elapsed < CardFadeInSeconds + CardHoldSeconds) {
				SetAlpha(1f);
			} else {
				// fadeOutT can exceed 1 on the last frame; SetAlpha clamps it.
				float fadeOutT = (elapsed - CardFadeInSeconds - CardHoldSeconds) / CardFadeOutSeconds;
				SetAlpha(1f - fadeOutT);
			}

			// elapsed advances after the alpha is set, so each card's first frame shows alpha 0.
			elapsed += Time.deltaTime;
			yield return null;
		}
	}

	private void SetAlpha(float a) {
		var c = _text.color;
		c.a = Mathf.Clamp01(a);
		_text.color = c;
	}
}
}
