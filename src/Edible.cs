/*
 * Tracks one eatable object in the scene and ends it in one of two ways. It can be swallowed
 * whole: its colliders are disabled, a particle burst spawns, and over a quarter second it slides
 * into the mouth and shrinks before being deactivated. It can also be smashed, once hull damage
 * built up from wyrm body contacts reaches its maximum health. OnWyrmContact filters contact
 * patches per contact episode and accepts each episode once, subject to a cooldown shared by all
 * episodes. It then adds only each episode's damage increase and passes entry and exit patches to
 * HullDeformation. Consumed guards both endings, so each runs at most once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder {
// Anything the wyrm can eat: an airborne drifter, a derelict tractor, or a patch
// of edible land. Being bitten *smashes* it (progressive hull damage).
public sealed class Edible : MonoBehaviour, IWyrmContactReceiver {
	/// <summary>
	/// Per-episode record, keyed by episode id in _bodyImpacts. damage holds the highest point
	/// damage seen so far in that episode, so repeated frames of one contact only add the increase.
	/// entry is stored in local space, so it follows the edible as it moves.
	/// </summary>
	private sealed class BodyImpact {
		public WyrmWorldContacts source;
		public float damage;
		public bool accepted;
		public Vector3 entry;
		public Vector3 direction;
	}

	/// <summary>
	/// -1 means not yet computed. EffectiveRadius fills it on first read and never refreshes it, so
	/// later collider changes are not picked up.
	/// </summary>
	private float _effectiveRadius = -1f;
	/// <summary>
	/// Earliest Time.time at which any new episode can be accepted. It is shared by all episodes,
	/// so a second contact inside the cooldown stays unaccepted until the window passes.
	/// </summary>
	private float _nextHullHit = float.NegativeInfinity;
	/// <summary>
	/// Caches EffectiveRadius on first use. It scales both max hull health and per-hit damage.
	/// </summary>
	private float _hullRadius = -1f;
	private readonly Dictionary<long, BodyImpact> _bodyImpacts = new();
	/// <summary>
	/// Scratch lists reused across calls and cleared at the start of each pass.
	/// </summary>
	private readonly List<WyrmContactPatch> _bodyPatches = new();
	private readonly List<WyrmContactPatch> _exitPatches = new();

	public float MassYield { get; private set; }
	public float WaterYield { get; private set; }
	public float Radius { get; private set; }
	public float EffectiveRadius {
		get {
			if (_effectiveRadius < 0f) _effectiveRadius = ComputeEffectiveRadius();
			return _effectiveRadius;
		}
	}

	/// <summary>
	/// Unions the world bounds of every non-trigger child collider, including disabled ones, and
	/// keeps only the larger horizontal half-extent, ignoring height. For example, extents (3, 8,
	/// 2) with Radius 2 give 3. Without any solid collider the result falls back to Radius.
	/// </summary>
	private float ComputeEffectiveRadius() {
		var colliders = GetComponentsInChildren<Collider>();
		Bounds bounds = default;
		bool found = false;
		for (int i = 0; i < colliders.Length; i++) {
			if (colliders[i].isTrigger) continue;
			if (!found) { bounds = colliders[i].bounds; found = true; }
			else bounds.Encapsulate(colliders[i].bounds);
		}
		if (!found) return Radius;
		var extents = bounds.extents;
		float footprintRadius = Mathf.Max(extents.x, extents.z);
		return Mathf.Max(Radius, footprintRadius);
	}

	// Bounding sphere of the enabled, non-trigger colliders this edible exposes to
	// the smash envelope, never smaller than Radius.
	public float SwallowEnvelopeRadius {
		get {
			var colliders = GetComponentsInChildren<Collider>();
			Bounds bounds = default;
			bool found = false;
			for (int i = 0; i < colliders.Length; i++) {
				var c = colliders[i];
				if (!c.enabled || c.isTrigger) continue;
				if (!found) { bounds = c.bounds; found = true; }
				else bounds.Encapsulate(c.bounds);
			}
			if (!found) return Radius;
			// extents.magnitude is half the box diagonal, so the sphere encloses the whole box.
			// For example, extents (3, 4, 0) give 5.
			return Mathf.Max(Radius, bounds.extents.magnitude);
		}
	}

	// True for anything that is neither a plant patch nor a person (CrewFigure).
	public bool IsMachineFood => !IsPlantFood && GetComponent<CrewFigure>() == null;

	public bool RequiresAirborne { get; private set; }
	public bool Consumed { get; private set; }
	public bool IsPlantFood { get; private set; }

	// How hard the bonded beast must be ramming to count as a hit (0 = always).
	public float MinimumRamSpeed01 { get; set; }

	private float _hullDamage;
	private bool _victoryPrey;
	public bool VictoryPrey {
		get => _victoryPrey;
		set {
			// Reports only on a false-to-true change, so setting true twice registers once, and
			// setting false reports nothing.
			if (value && !_victoryPrey) ScenarioDirector.ReportPreyRegistered();
			_victoryPrey = value;
		}
	}

	/// <summary>
	/// For example, a max health of 100 with 25 damage gives 0.75. Damage past the maximum clamps
	/// this to 0.
	/// </summary>
	public float HullHealth01 => Mathf.Clamp01(1f - _hullDamage / HullMaxHealth);
	/// <summary>
	/// The assignment inside the conditional caches the first value read.
	/// </summary>
	private float HullRadius => _hullRadius < 0f ? _hullRadius = EffectiveRadius : _hullRadius;
	/// <summary>
	/// Max health grows linearly with hull radius, read from the active config on every call.
	/// </summary>
	private float HullMaxHealth => ManeuverConfig.ActiveOrDefaults().hullHitPoints
		+ HullRadius * ManeuverConfig.ActiveOrDefaults().hullHealthPerMetre;

	// Live registry of every edible in the scene.
	private static readonly List<Edible> _live = new List<Edible>(32);
	public static IReadOnlyList<Edible> Live => _live;

	/// <summary>
	/// Caches the child colliders that ConsumeSwallow later disables, so colliders added after Init
	/// are not affected.
	/// </summary>
	public void Init(float massYield, float waterYield, float radius, bool requiresAirborne = false, bool plantFood = false) {
		MassYield = massYield;
		WaterYield = waterYield;
		Radius = radius;
		RequiresAirborne = requiresAirborne;
		IsPlantFood = plantFood;
		_colliders = GetComponentsInChildren<Collider>();
	}

	/// <summary>What a salvaged kit part holds: a Water part yields its amount as water, the
	/// others (charge, bore, bore chip) yield it as mass.</summary>
	public enum Kind { Water, Charge, Bore, BoreChip }

	/// <summary>
	/// Kind.Water maps to (mass 0, water amount); every other kind maps to (mass amount, water 0).
	/// The airborne and plant flags stay false.
	/// </summary>
	public void Init(Kind kind, float amount, float radius) =>
		Init(kind == Kind.Water ? 0f : amount, kind == Kind.Water ? amount : 0f, radius);

	private Collider[] _colliders;
	private Vector3 _swallowStartPos;
	private Vector3 _swallowStartScale;
	private Vector3 _swallowTargetPos;
	/// <summary>
	/// -1 means no swallow animation is running, and Update returns immediately.
	/// </summary>
	private float _swallowTimer = -1f;

	private const float SwallowDuration = 0.25f;
	private const int DebrisParticleCount = 30;
	private const int EmberSparkCount = 6;

	// Cached URP unlit material for the debris burst, resolved once and created with
	// HideFlags.HideAndDontSave, so the ParticleSystemRenderer doesn't fall back to
	// the magenta error shader.
	private static Material _debrisMaterial;
	private static bool _debrisMaterialBuilt;

	/// <summary>
	/// Registration spans Awake to OnDestroy. Deactivation after a swallow does not remove the
	/// edible from Live.
	/// </summary>
	private void Awake() => _live.Add(this);
	private void OnDestroy() => _live.Remove(this);

	public static Edible FromCollider(Collider c) => c.GetComponentInParent<Edible>();

	/// <summary>
	/// Only accepted episodes count. An episode still blocked by the cooldown or yielding zero
	/// damage returns false.
	/// </summary>
	public bool HasBodyImpactFrom(WyrmController controller) {
		foreach (var impact in _bodyImpacts.Values)
			if (impact.accepted && impact.source.Controller == controller) return true;
		return false;
	}

	public void ConsumeSwallow(Vector3 mouthWorldPosition) {
		// Consumed is set before anything else, so repeated calls and later body contacts are
		// ignored.
		if (Consumed) return;
		Consumed = true;
		UnregisterSenseContact();
		if (_colliders != null)
			for (int i = 0; i < _colliders.Length; i++) { if (_colliders[i] != null) _colliders[i].enabled = false; }
		BeginSwallowPresentation(mouthWorldPosition);
	}

	// Bitten down through the hull: blown out as debris, not consumed slowly.
	// explosionRadius sizes the scatter: a big dozer throws its pieces further than a prop-hauler.
	public void ConsumeSmash(ITerrain terrain, float explosionRadius) {
		// Impact records are cleared and every deformation contact is ended before the explosion,
		// so no episode state remains afterwards.
		if (Consumed) return;
		Consumed = true;
		UnregisterSenseContact();
		_bodyImpacts.Clear();
		foreach (var deformation in GetComponentsInChildren<HullDeformation>()) deformation.EndAllContacts();
		SmashDebris.Explode(transform, explosionRadius, terrain);
	}

	private void UnregisterSenseContact() {
		var contact = GetComponent<ISenseContact>();
		if (contact != null) contact.UnregisterSenseContact();
	}
	private void BeginSwallowPresentation(Vector3 mouthWorldPosition) {
		_swallowStartPos = transform.position;
		_swallowStartScale = transform.localScale;
		_swallowTargetPos = mouthWorldPosition;
		_swallowTimer = 0f;
		DarkenEmissives();
		SpawnDebrisBurst();
	}

	// Disables emissive material renderers so headlights/torches go dark as the rig is eaten.
	private void DarkenEmissives() {
		// Passing true includes renderers on inactive children. Matching is by exact shared
		// material name.
		var renderers = GetComponentsInChildren<Renderer>(true);
		for (int i = 0; i < renderers.Length; i++) {
			var mat = renderers[i].sharedMaterial;
			if (mat != null && mat.name == "FloodlightEmissive") renderers[i].enabled = false;
		}
	}

	// Vague broken-machine debris: small grey chunks falling with ~1.1g gravity
	// for 0.8–1.6s, plus a short ember spark burst. No sound, no physics chunks —
	// the wreck is being dissolved into the slurry.
	private void SpawnDebrisBurst() {
		var material = GetOrBuildDebrisMaterial();
		var go = new GameObject("DebrisBurst");
		// Placed at the edible but not parented to it, so the burst outlives the edible's
		// deactivation; the particles simulate in world space and keep falling where they spawned.
		go.transform.position = transform.position;
		var ps = go.AddComponent<ParticleSystem>();

		var main = ps.main;
		main.simulationSpace = ParticleSystemSimulationSpace.World;
		main.playOnAwake = false;
		main.loop = false;
		main.stopAction = ParticleSystemStopAction.Destroy;
		// 36 fits the 30 debris chunks plus the 6 ember sparks.
		main.maxParticles = 36;
		main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
		main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 7f);
		main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.9f);
		main.gravityModifier = 1.1f;
		main.startColor = new Color(0.5f, 0.5f, 0.5f, 1f);

		var emission = ps.emission;
		emission.enabled = true;
		// Zero rate means every particle comes from the explicit Emit calls below.
		emission.rateOverTime = 0f;

		var shape = ps.shape;
		shape.enabled = true;
		shape.shapeType = ParticleSystemShapeType.Sphere;
		// Radius has a floor of 0.5; for example, Radius 3 gives 1.5.
		shape.radius = Mathf.Max(0.5f, Radius * 0.5f);

		var colorOverLifetime = ps.colorOverLifetime;
		colorOverLifetime.enabled = true;
		var alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
		var colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		var gradient = new Gradient();
		gradient.SetKeys(colorKeys, alphaKeys);
		colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);

		var psRenderer = ps.GetComponent<ParticleSystemRenderer>();
		psRenderer.renderMode = ParticleSystemRenderMode.Billboard;
		psRenderer.shadowCastingMode = ShadowCastingMode.Off;
		psRenderer.receiveShadows = false;
		if (material != null) psRenderer.material = material;

		ps.Play();
		// With stopAction set to Destroy, the burst GameObject removes itself once all its
		// particles have died.
		ps.Emit(DebrisParticleCount);

		var ember = new ParticleSystem.EmitParams {
			startColor = new Color(1.6f, 0.75f, 0.3f, 1f),
			startLifetime = 0.9f,
		};
		for (int i = 0; i < EmberSparkCount; i++) {
			// A random 6-unit direction plus 3 upward skews the sparks upward.
			ember.velocity = Random.onUnitSphere * 6f + Vector3.up * 3f;
			ps.Emit(ember, 1);
		}
	}

	private static Material GetOrBuildDebrisMaterial() {
		// The flag is set before the shader lookup, so a failed lookup is not retried and every
		// later call returns null.
		if (_debrisMaterialBuilt) return _debrisMaterial;
		_debrisMaterialBuilt = true;
		var shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
		if (shader == null) {
			Debug.LogError("[Cinder] URP Particles/Unlit shader not found; debris burst visuals degraded.");
			shader = Shader.Find("Universal Render Pipeline/Unlit");
			if (shader == null) return null;
		}
		var mat = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
		mat.SetFloat("_Surface", 1f);
		mat.SetFloat("_Blend", 0f);
		mat.SetFloat("_SrcBlend", 5f);
		mat.SetFloat("_DstBlend", 10f);
		mat.SetFloat("_ZWrite", 0f);
		mat.SetFloat("_Cull", 0f);
		mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
		mat.DisableKeyword("_ALPHATEST_ON");
		mat.EnableKeyword("_ALPHABLEND_ON");
		mat.renderQueue = 3000;
		var dot = BuildDotTexture(32);
		mat.mainTexture = dot;
		mat.SetTexture("_BaseMap", dot);
		mat.SetColor("_BaseColor", Color.white);
		_debrisMaterial = mat;
		return _debrisMaterial;
	}

	// Soft white round dot: alpha falls off smoothly from the centre to the rim.
	private static Texture2D BuildDotTexture(int size) {
		var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "EdibleDebrisDot" };
		tex.wrapMode = TextureWrapMode.Clamp;
		tex.filterMode = FilterMode.Bilinear;
		// For size 32, half is 15.5, so the centre falls between pixels. dist reaches 1 at the
		// edge midpoints, and the corners clamp to alpha 0.
		float half = (size - 1) * 0.5f;
		var pixels = new Color32[size * size];
		for (int y = 0; y < size; y++) {
			for (int x = 0; x < size; x++) {
				float dx = x - half;
				float dy = y - half;
				float dist = Mathf.Sqrt(dx * dx + dy * dy) / half;
				float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist));
				pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
			}
		}
		tex.SetPixels32(pixels);
		tex.Apply(false, false);
		return tex;
	}

	private void Update() {
		if (_swallowTimer < 0f) return;
		_swallowTimer += Time.deltaTime;
		// For example, at 0.125 s t is 0.5 and eased is 0.25, so the motion starts slow and speeds
		// up into the mouth.
		float t = Mathf.Clamp01(_swallowTimer / SwallowDuration);
		float eased = t * t;
		transform.position = Vector3.Lerp(_swallowStartPos, _swallowTargetPos, eased);
		transform.localScale = Vector3.Lerp(_swallowStartScale, Vector3.zero, eased);
		if (t >= 1f) {
			_swallowTimer = -1f;
			// The object is deactivated, not destroyed.
			gameObject.SetActive(false);
		}
	}

	public void OnWyrmContact(WyrmContactManifold contact) {
		// Exit is handled even after consumption. It drops the episode record and ends that
		// episode's deformation.
		if (contact.Phase == WyrmContactPhase.Exit) {
			var episode = contact.Episode;
			_bodyImpacts.Remove(episode);
			foreach (var deformation in GetComponentsInChildren<HullDeformation>()) deformation.EndContact(episode);
			return;
		}
		// Only unconsumed machine food takes hull damage.
		if (Consumed || !IsMachineFood) return;
		var config = ManeuverConfig.ActiveOrDefaults();
		_bodyPatches.Clear();
		float pointDamage = 0f;
		float peakSpeed = 0f;
		foreach (var h in contact.Patches) {
			// A patch is kept if its normal is mostly vertical, or if it lies on ring 4 or beyond
			// with its chord not aligned with the normal.
			bool steepNormal = Mathf.Abs(h.normal.y) >= 0.6f;
			Vector3 chord = h.b - h.a;
			bool alongRim = h.ring >= 4
				&& chord.sqrMagnitude >= 1e-6f
				&& Mathf.Abs(Vector3.Dot(chord.normalized, h.normal)) <= 0.6f;
			if (!steepNormal && !alongRim) continue;
			// Drops patches whose velocity points away from the surface along the normal.
			if (Vector3.Dot(h.velocity, h.normal) > 0.05f) continue;
			// Drops glancing contacts. For example, speed 10 with closing speed 4 is below 45% and
			// is skipped. Near-zero velocities skip this test.
			if (h.velocity.sqrMagnitude > 0.01f && h.closingSpeed < h.velocity.magnitude * 0.45f) continue;
			_bodyPatches.Add(h);
			// Point damage is the maximum over the kept patches, not their sum.
			pointDamage = Mathf.Max(pointDamage, config.HullDamage(h.closingSpeed, HullRadius));
			peakSpeed = Mathf.Max(peakSpeed, h.closingSpeed);
		}
		if (!_bodyImpacts.TryGetValue(contact.Episode, out var state)) {
			state = new BodyImpact { source = contact.Source };
			_bodyImpacts[contact.Episode] = state;
		}
		if (!state.accepted) {
			// Returning here leaves the record unaccepted, so a later frame of the same episode
			// can still be accepted.
			if (pointDamage <= 0f || Time.time < _nextHullHit) return;
			state.accepted = true;
			_nextHullHit = Time.time + config.hullHitCooldown;
			// The list is not empty here, because positive pointDamage requires at least one kept
			// patch. The fastest-closing patch becomes the keel.
			WyrmContactPatch keel = _bodyPatches[0];
			foreach (WyrmContactPatch hit in _bodyPatches) if (hit.closingSpeed > keel.closingSpeed) keel = hit;
			Vector3 headOnImpactNormal = -keel.normal;
			state.direction = keel.velocity.normalized;
			state.entry = transform.InverseTransformPoint(keel.point);
			var hitch = GetComponent<HullImpactMotion>();
			if (hitch == null) hitch = gameObject.AddComponent<HullImpactMotion>();
			hitch.Receive(peakSpeed, headOnImpactNormal, keel.point);
			var suspension = GetComponentInChildren<CarapaceSuspension>();
			if (suspension != null) suspension.Receive(peakSpeed, headOnImpactNormal);
		}
		// For example, an episode reporting 4, then 6, then 5 adds 4, 2, then 0, for a total of 6.
		_hullDamage += Mathf.Max(0f, pointDamage - state.damage);
		state.damage = Mathf.Max(state.damage, pointDamage);
		// Yields, prey flag and name are read into locals before ConsumeSmash. Vitals then receive
		// 35% of the mass and 35% of the water, with the water also scaled by the trait factor.
		if (_hullDamage >= HullMaxHealth) { var mass = MassYield; var water = WaterYield; bool victory = VictoryPrey; string name = gameObject.name; ConsumeSmash(contact.Source.Terrain, EffectiveRadius); Vitals.Mass += mass * 0.35f; Vitals.Water += water * 0.35f * TraitEffects.FeedValueScale; Vitals.Eaten++; WyrmFeeding.ReportConsumedElsewhere(name, victory); return; }
		// The entry strike uses the episode's peak damage, with default direction and entry point.
		HullDeformation.StrikeBody(transform, _bodyPatches, contact.Episode, state.damage, contact.Source.Terrain, default, default);
		_exitPatches.Clear();
		foreach (var h in contact.Patches) {
			// Exit patches project each velocity onto the episode's entry direction. A patch is
			// kept only if that projection still deals damage and is at least 45% of its speed.
			float exitClosing = Vector3.Dot(h.velocity, state.direction);
			if (config.HullDamage(exitClosing, HullRadius) <= 0f || exitClosing < h.velocity.magnitude * 0.45f) continue;
			var exit = h;
			exit.radius *= config.hullExitRadiusScale;
			exit.bounds = new Bounds((exit.a + exit.b) * 0.5f, Vector3.zero);
			exit.bounds.Encapsulate(exit.a);
			exit.bounds.Encapsulate(exit.b);
			// Expand grows the total size, so each side gains radius + 0.08 around segment a–b.
			exit.bounds.Expand((exit.radius + 0.08f) * 2f);
			_exitPatches.Add(exit);
		}
		// The exit strike uses scaled damage and converts the stored local entry point back to
		// world space.
		HullDeformation.StrikeBody(transform, _exitPatches, contact.Episode, state.damage * config.hullExitDamageScale, contact.Source.Terrain, state.direction, transform.TransformPoint(state.entry));
	}
}
}
