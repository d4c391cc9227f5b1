/*
 * Builds the home region and runs its objective loop: following the approach route until the cave
 * is found, then home requirements, a human survey incursion, and settling for victory. Populate
 * creates the scene objects and sets the static Active instance, its terrain and its wyrm; it also
 * registers the Company seams with ResourceGathering and restores a saved survey. Update checks
 * the game state each frame and passes frame time plus the F key, or a scripted gather, into Tick.
 * Tick counts down the notice timers that Hint reads in priority order, while GoalPosition and
 * CycleObjective pick the HUD target. Discovery, survey arrival and settling are saved through
 * RunPersistence.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Cinder {
 [DefaultExecutionOrder(150)]
 public sealed class NestLevel : MonoBehaviour {
  public static NestLevel Active { get; private set; }
  /// <summary>
  /// True only after Tick has set _settled on the current Active instance; false when no level
  /// exists.
  /// </summary>
  public static bool VictoryReached => Active != null && Active._settled;
  /// <summary>
  /// A saved flag or any saved site with delivered or carried above zero counts as discovered; the
  /// == true turns a null site list into false.
  /// </summary>
  public static bool SavedDiscovery =>
   RunPersistence.Data.nestDiscovered ||
   RunPersistence.Data.nestSites?.Exists(site =>
    site != null && site.cycle != null && (site.cycle.delivered > 0f || site.cycle.carried > 0f)) == true;
  public static readonly Vector2 HomeXZ = new Vector2(-300, -260);
  public const float QuietHoldSeconds = 8f;
  private static readonly Vector2[] Sources = { new Vector2(30, 100), new Vector2(-245, -50), new Vector2(-130, 270) };
  /// <summary>
  /// Parallel to Sources; a zero x radius, as on the third source, leaves that source out of
  /// NearSource.
  /// </summary>
  public static readonly Vector2[] SourceRadii = { new Vector2(22, 17), new Vector2(26, 20), Vector2.zero };
  // Two mineral seams belong to a Company work camp far from the canyon and home.
  private static readonly ResourceGathering.SourceSpec[] CompanySeams = {
   new ResourceGathering.SourceSpec { kind = GatheredMaterial.Crystal,
    xz = new Vector2(348f, 384f), radii = new Vector2(15f, 12f), weight = 0.25f,
    label = "Company mineral seam", contested = true },
   new ResourceGathering.SourceSpec { kind = GatheredMaterial.Crystal,
    xz = new Vector2(400f, 350f), radii = new Vector2(13f, 11f), weight = 0.2f,
    label = "Company quarry seam", contested = true },
   new ResourceGathering.SourceSpec { kind = GatheredMaterial.Crystal,
    xz = new Vector2(-62f, 196f), radii = new Vector2(12f, 10f), weight = 0.15f,
    label = "Outer-route mineral seam", contested = true } };
  /// <summary>
  /// Populate spawns one disabled receiver at each offset, named by casting its index to
  /// GatheredMaterial.
  /// </summary>
  private static readonly Vector2[] Returns = {
   HomeXZ + new Vector2(-19, -10),
   HomeXZ + new Vector2(0, -25),
   HomeXZ + new Vector2(25, 12) };
  private ITerrain _terrain;
  private WyrmController _wyrm;
  private ResourceGathering _resources;
  private NestSurvey _survey;
  [SerializeField, Min(1)] private float settleSeconds = 3f;
  [SerializeField, Min(1)] private float settleRadius = 20f;
  [Tooltip("Home requirement symbols fade out between this distance and 25 metres nearer.")]
  [SerializeField, Min(30f)] private float homeIndicatorRadius = 85f;
  [SerializeField, Min(0)] private float incursionDelay = 12f;
  /// <summary>
  /// Each timer is clamped at zero in Tick, and Hint shows its message only while the timer is
  /// positive.
  /// </summary>
  private float _settleTime, _pressureTime, _warningTime, _homeNotice, _feedbackTime;
  private string _feedback;
  private bool _settled, _settling, _stakeNoticeShown;
  private float _discoveryNotice;
  private bool _manualMarker, _homeMarker;
  private Vector3 _markerPosition;
  [SerializeField] private KeyCode cycleObjectiveKey = KeyCode.Tab;
  public string ObjectiveName { get; private set; } = "Home";
  /// <summary>
  /// Starts at -1 so the first discovered Tick is not read as a change from zero to one completed.
  /// </summary>
  private int _lastCompleted = -1;
  /// <summary>
  /// Index into NestApproach.Route; the search starts at 1 because Route[0] is the pre-discovery
  /// spawn point.
  /// </summary>
  private int _approachPoint = 1;
  private readonly List<ResourceGathering.RadarSource> _markerSources = new List<ResourceGathering.RadarSource>();
  public bool Discovered { get; private set; }
  public int ApproachPoint => _approachPoint;
  public bool Encroaching => _survey != null;
  public NestSurvey Survey => _survey;
  /// <summary>
  /// Offset 22 − 40 = −18 on z, so home sits at (-300, -278) on the ash surface.
  /// </summary>
  public Vector3 Home => At(_terrain, HomeXZ + new Vector2(0f, 22f - 40f));
  public string ObjectiveControlHint {
   get {
    RefreshObjectiveSelection();
    return $"{cycleObjectiveKey}  Switch objective · {(_manualMarker ? ObjectiveName : _resources != null && _resources.HasTarget ? _resources.TargetName : "Home")}";
   }
  }
  public bool CanSwitchObjective => Discovered && !_settled && _resources != null && _resources.CompletedCount < 3;
  /// <summary>
  /// Drops a manual selection once all three requirements are done or no resources exist, or when
  /// the chosen source is no longer in the radar list by exact position. A chosen home marker is
  /// kept.
  /// </summary>
  private void RefreshObjectiveSelection() {
   if (!_manualMarker) return;
   if (_resources == null || _resources.CompletedCount == 3) {
    _manualMarker = false; return;
   }
   if (_homeMarker) return;
   _resources.CollectRadarSources(_markerSources);
   foreach (var source in _markerSources)
    if (source.position == _markerPosition) return;
   _manualMarker = false;
  }
  public void CycleObjective() {
   // Resources are fetched here because CanSwitchObjective needs them.
   if (_resources == null) _resources = ResourceGathering.Active;
   if (!CanSwitchObjective) return;
   _resources.CollectRadarSources(_markerSources);
   Vector3 current = GoalPosition;
   // The current goal is matched to a source within 1 metre; with no match the index stays -1, so
   // the next pick is the first source.
   int currentIndex = -1;
   for (int i = 0; i < _markerSources.Count; i++)
    if ((_markerSources[i].position - current).sqrMagnitude < 1f) { currentIndex = i; break; }
   int next = currentIndex + 1;
   _manualMarker = true;
   // Past the last source the selection wraps to home. For example, with three sources, source 2
   // goes to home, and an empty list always gives home.
   _homeMarker = next >= _markerSources.Count;
   if (_homeMarker) { _markerPosition = Home; ObjectiveName = "Home"; return; }
   var target = _markerSources[next];
   _markerPosition = target.position;
   ObjectiveName = (target.contested ? "Company " : "") + ResourceGathering.Label(target.kind) + " source";
  }
  /// HUD direction — the selected objective. An active low-water opening
  /// takes priority over every other goal.
  public Vector3 GoalPosition {
   get {
    // An active low-water opening overrides both manual and automatic goals.
    if (LowWaterOpening.Active != null) return LowWaterOpening.Active.Goal;
    RefreshObjectiveSelection();
    if (!_manualMarker) return AutomaticGoalPosition;
    return _homeMarker ? Home : _markerPosition;
   }
  }
  /// Radar priority when no player objective is active: pre-discovery follows the
  /// approach route; after discovery the next unfinished home requirement is
  /// primary, otherwise home.
  private Vector3 AutomaticGoalPosition => Discovered ?
   (_resources != null && _resources.CompletedCount < 3 && _resources.HasTarget ? _resources.TargetPosition : Home) :
   At(_terrain, NestApproach.Route[_approachPoint]);
  public string Hint {
   get {
    if (LowWaterOpening.Active != null && LowWaterOpening.Active.Ready) return LowWaterOpening.Active.Hint;
    // Points 1–3 give the canyon text, 4–5 the passage text, and 6 onward the hollow text.
    if (!Discovered) return _approachPoint switch {
     < 4 => "Find shelter — follow the ash through the canyon",
     < 6 => "The passage continues beneath the rock",
     _ => "A sheltered hollow — explore inside" };
    if (_discoveryNotice > 0f) return "A place to call home — gather felt, mineral and water";
    if (_resources == null) return "Find the sheltered cave";
    // After all three requirements, the settle prompt outranks feedback, warnings and notices.
    if (_resources.CompletedCount == 3) return _settling ? "A home of your own — settling…" :
                                                   "Home is ready — return inside the cave and press F to settle";
    if (_feedbackTime > 0f) return _feedback;
    if (_warningTime > 0f) return "Humans are surveying the watershed — go around, slip beneath, or confront them";
    if (_homeNotice > 0f) return "The hollow is starting to feel like home";
    // Stays blank while a manual marker is chosen and nothing is in reach.
    return _manualMarker && !_resources.CanInteract ? "" : _resources.Hint;
   }
  }
  public static float Surface(float x, float z) {
   // The rim ramps from 0 where the larger of |x| and |z| is 420 to 1 at 512. At x = 466,
   // InverseLerp gives 0.5 and SmoothStep 0.5, adding 7 metres to the base height.
   float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(420f, 512f, Mathf.Max(Mathf.Abs(x), Mathf.Abs(z))));
   return 24f + 1.2f * Mathf.Sin(x * 0.009f) * Mathf.Cos(z * 0.007f) + 14f * rim;
  }
  public static Vector3 At(ITerrain terrain, Vector2 point) =>
   new Vector3(point.x, terrain.SampleAshSurface(point.x, point.y), point.y);
  public static Vector3 Source(ITerrain terrain, int index) => At(terrain, Sources[index]);
  public static Vector3 Return(ITerrain terrain, int index) => At(terrain, Returns[index]);
  /// <summary>
  /// Each source is an ellipse widened by pad on both axes, and a point is inside when its
  /// normalised squared distance is below 1. For p = (52, 100) against (30, 100) with radius 22,
  /// the value is exactly 1, which counts as outside.
  /// </summary>
  public static bool NearSource(Vector2 p, float pad) {
   for (int i = 0; i < Sources.Length; i++)
    if (SourceRadii[i].x > 0 &&
     new Vector2((p.x - Sources[i].x) / (SourceRadii[i].x + pad),
                 (p.y - Sources[i].y) / (SourceRadii[i].y + pad)).sqrMagnitude < 1f)
     return true;
   foreach (var seam in CompanySeams)
    if (new Vector2((p.x - seam.xz.x) / (seam.radii.x + pad),
                 (p.y - seam.xz.y) / (seam.radii.y + pad)).sqrMagnitude < 1f) return true;
   return false;
  }
  /// Spawn point — beside home once it has been discovered, otherwise at the
  /// start of the approach route.
  public static Vector2 SpawnXZ => SavedDiscovery ? HomeXZ + new Vector2(0f, 45f) : NestApproach.Route[0];
  /// Home indicators show only after discovery and before settling, fading out
  /// as the player moves beyond the indicator radius.
  public float HomeIndicatorVisibility(Vector3 position) {
   // With the default radius of 85, the result is 1 within 60 metres, 0.5 at 72.5 metres and 0
   // beyond 85.
   if (!Discovered || _settled) return 0f;
   float distance = Vector2.Distance(new Vector2(position.x, position.z), new Vector2(Home.x, Home.z));
   return 1f - Mathf.SmoothStep(0f, 1f,
    Mathf.InverseLerp(homeIndicatorRadius - 25f, homeIndicatorRadius, distance));
  }
  public static void Populate(Transform parent, ITerrain terrain) {
   var root = new GameObject("Ancestral Hollow"); root.transform.SetParent(parent, false);
   var nest = root.AddComponent<NestLevel>();
   // Active is set first so the builders called below can reach this level.
   Active = nest; nest._terrain = terrain; nest._wyrm = Object.FindAnyObjectByType<WyrmController>();
   nest.Discovered = SavedDiscovery;
   // Old sources are cleared before the seams are added, so none carry over from an earlier level.
   ResourceGathering.ClearSources();
   PlayableBounds.Set(NestRegionEnvironment.PlayableHalfExtent,
    "The ash thins to bare rock here — the reaches end at these ridges");
   foreach (var spec in CompanySeams) ResourceGathering.AddSource(spec);
   NestApproach.Build(root.transform, terrain);
   NestRegionEnvironment.Build(root.transform, terrain);
   for (int i = 0; i < 3; i++) {
    var bed = GlassBed.Spawn(root.transform, terrain, Returns[i], 0f); bed.name = $"Nest receiver — {(GatheredMaterial)i}";
    // The receivers are placed but left disabled.
    bed.enabled = false;
   }
   if (NestSurveyCave.Enabled)
    NestSurveyCave.Build(root.transform, At(terrain, HomeXZ), terrain);
   else
   NestCave.Build(root.transform, At(terrain, HomeXZ), terrain);
   CompanyRig.Spawn(root.transform, terrain, At(terrain, new Vector2(365, 365)), MachineType.Crawler, -45f);
   CompanyRig.Spawn(root.transform, terrain, At(terrain, new Vector2(395, 335)), MachineType.Crawler);
   RivalWyrm.Spawn(root.transform, terrain, new Vector2(165f, 80f), 55f);
   var data = RunPersistence.Data;
   // A survey that had already arrived is rebuilt with its saved struck state and stake count
   // instead of waiting for a new incursion.
   if (data.nestSurveyArrived) nest._survey = NestSurvey.Build(root.transform, terrain, data.nestSurveyStruck, data.nestSurveyStakes);
   Debug.Log("[Nest] Authored home, three routes and distant Company foothold created");
  }
  private void Update() {
   if (_resources == null) _resources = ResourceGathering.Active;
   // Nothing advances while the wyrm is dead or disabled, outside the Playing state, or while run
   // input is blocked.
   if (_resources == null || _wyrm == null || !_wyrm.enabled || _wyrm.LifeRemaining01 <= 0f ||
    Cinder.Flow.GameFlow.Current != Cinder.Flow.GameFlow.State.Playing ||
    Cinder.Flow.GameFlow.RunInputBlocked) return;
   // Under scripted control the cycle key is ignored and the script's Gather replaces the F key.
   if (WyrmController.Scripted == null && Input.GetKeyDown(cycleObjectiveKey)) CycleObjective();
   Tick(Time.deltaTime,
    WyrmController.Scripted?.Gather ?? Input.GetKeyDown(KeyCode.F));
  }
  // The full gathering, home, and settle arbitration runs with a
  // caller-supplied dt and interact pulse.
  public void Tick(float dt, bool interact) {
   if (_resources == null) _resources = ResourceGathering.Active;
   // Non-finite or non-positive dt is ignored, and the level freezes once settled.
   if (_resources == null || _wyrm == null || !float.IsFinite(dt) || dt <= 0f || _settled) return;
   _discoveryNotice = Mathf.Max(0f, _discoveryNotice - dt);
   _warningTime = Mathf.Max(0f, _warningTime - dt);
   _homeNotice = Mathf.Max(0f, _homeNotice - dt);
   _feedbackTime = Mathf.Max(0f, _feedbackTime - dt);
   if (!Discovered) {
    Vector2 head = new Vector2(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z);
    // The while loop can pass several route points in one tick, but it never goes beyond the last
    // index.
    while (_approachPoint < NestApproach.Route.Length - 1 &&
     Vector2.Distance(head, NestApproach.Route[_approachPoint]) < 20f) _approachPoint++;
    // Discovery needs the head on the surface within 24 metres of Home, and it is saved at once.
    if (Vector2.Distance(head, new Vector2(Home.x, Home.z)) < 24f &&
     _wyrm.Depth == DepthState.Surface) {
     Discovered = true; _discoveryNotice = 8f;
     RunPersistence.Data.nestDiscovered = true; RunPersistence.Save();
     Debug.Log("[Nest] Cave discovered — gathering routes open");
    }
    // Nothing below runs until the cave has been found.
    return;
   }
   int completedBefore = _lastCompleted, completed = _resources.CompletedCount;
   // The home notice fires only on the tick where the count goes from 0 to 1.
   if (completedBefore == 0 && completed == 1) _homeNotice = 7f;
   _lastCompleted = completed;
   if (completed >= 1 && _survey == null) {
    // Pressure keeps building after the delay without being reset, so the survey appears on the
    // first tick when its site is unobserved.
    _pressureTime += dt;
    if (_pressureTime >= incursionDelay &&
     NestSurvey.Unobserved(NestSurvey.SiteXZ, _wyrm, Camera.main)) {
     _warningTime = 10f;
     _survey = NestSurvey.Build(transform, _terrain, false, 0);
     RunPersistence.Data.nestSurveyArrived = true; RunPersistence.Save();
     Debug.Log("[Nest] Watershed survey arrived on the brine channel");
    }
   }
   if (_survey != null) {
    string observation = _survey.Tick(dt, _wyrm, Camera.main);
    // Survey observations replace any current feedback for 6 seconds.
    if (observation != null) { _feedback = observation; _feedbackTime = 6f; }
    // Shown only once, when the stake line has reached home and the head is within 70 metres of
    // the last stake.
    if (!_stakeNoticeShown && _survey.LineReachedHome && Vector2.Distance(new Vector2(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z),
     NestSurvey.Stakes[NestSurvey.Stakes.Length - 1]) < 70f) {
     _stakeNoticeShown = true;
     _feedback = "Survey stakes lead toward home";
     _feedbackTime = 7f;
    }
   }
   bool home = completed == 3 && _wyrm.Depth == DepthState.Surface &&
    Vector2.Distance(new Vector2(_wyrm.HeadPosition.x, _wyrm.HeadPosition.z), new Vector2(Home.x, Home.z)) < settleRadius;
   // Leaving the surface or the radius cancels settling and resets its progress.
   if (!home) { _settling = false; _settleTime = 0f; return; }
   // One press is enough, since _settling stays true until the player leaves, and the 3 second
   // default must then pass without a break.
   if (interact) _settling = true;
   if (_settling) _settleTime += dt;
   if (_settleTime >= settleSeconds) {
    _settled = true; RunPersistence.Save();
    Debug.Log("[Nest] Home established and player returned — victory");
   }
  }
  private void OnDestroy() {
   // Only the current Active instance clears the shared sources and bounds, so a stale level
   // destroyed later does not wipe a newer one.
   if (Active == this) {
    Active = null;
    ResourceGathering.ClearSources();
    PlayableBounds.Clear();
   }
  }
 }
}
