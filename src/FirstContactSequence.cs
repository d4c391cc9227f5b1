/*
 * Builds and then runs a scripted level: eight machines at numbered anchors, a glass bed at the
 * cut, a landing of shelters, crew, kits, ground sites and a rival wyrm. The static Populate must
 * run first, because it adds the component and fills the fields that Start and Update read. Each
 * frame, Update checks which index groups of Machines and which Shelters are cleared. From that it
 * picks the beat, the target and the hint. It also tracks coiling work on the bed until the bed is
 * restored, drives the bed glow from that progress, and shows a cleared counter on its own overlay
 * canvas.
 */
using System.Linq;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.UI;

namespace Cinder
{
    /// <summary>Scripted eight-machine and four-shelter setup for the cut level.</summary>
    public sealed class FirstContactSequence : MonoBehaviour
    {
        /// <summary>
        /// Update picks these in order. Overlook holds for the first six seconds unless the
        /// fragment is already shed, and each later beat lasts while its machine group or the
        /// shelters still have a live member.
        /// </summary>
        public enum Beat { Overlook, Survey, Cut, HaulRoad, Landing, Aftermath }
        public static FirstContactSequence Active { get; private set; }
        /// <summary>
        /// True only when the scenario index is 2 and the "l3-survey" marker is present.
        /// </summary>
        public static bool Authored => ScenarioDirector.Active.Index == 2 && LevelOverlay.ActiveMarker("l3-survey").HasValue;
        public Beat Current { get; private set; }
        public Edible[] Machines { get; private set; }
        public Edible[] Shelters { get; private set; }
        public Edible Target { get; private set; }
        public bool FragmentShed { get; private set; }
        public bool BedRestored { get; private set; }
        public string Hint { get; private set; }
        public Vector3 SurveyPosition { get; private set; }
        ITerrain terrain; WyrmController wyrm; CoilTracker coil; GlassBed bed;
        Renderer[] bedRenderers; MaterialPropertyBlock bedGlow;
        Canvas canvas; Text progress; float started;
        bool cutCalled; float restoreWork;
        int shownCleared = -1; float previousWarmth = float.NaN;
        /// <summary>
        /// Takes the marker's 2D (x, y) as world x and z, with height from the ash surface; a
        /// missing marker throws rather than placing anything at the origin.
        /// </summary>
        public static Vector3 Point(string marker, ITerrain terrain)
        {
            var p = LevelOverlay.ActiveMarker(marker) ?? throw new System.InvalidOperationException("Missing L3 anchor " + marker);
            return new Vector3(p.x, terrain.SampleAshSurface(p.x, p.y), p.y);
        }
        /// <summary>
        /// Sets Active to the newly added component, so the most recent call wins.
        /// </summary>
        public static void Populate(Transform root, ITerrain terrain)
        {
            var sequence = root.gameObject.AddComponent<FirstContactSequence>();
            Active = sequence;
            sequence.terrain = terrain;
            // Restored by coiling, not by eruption.
            Vector3 cut = Point("l3-cut", terrain);
            sequence.bed = GlassBed.Spawn(root, terrain, new Vector2(cut.x, cut.z), 0, null);
            // One authored machine on each beat: survey, three surface cutters, two haulers, two landing machines.
            sequence.Machines = new Edible[8];
            var kinds = new[] { MachineType.Survey, MachineType.Cutter, MachineType.Hauler, MachineType.Survey,
                MachineType.Hauler, MachineType.Hauler, MachineType.Crawler, MachineType.Crawler };
            for (int i = 0; i < 8; i++)
            {
                // Only indices 4 and 5 pass 55 as the last argument; a null rig aborts the whole
                // setup.
                var rig = CompanyRig.Spawn(root, terrain, Point("l3-machine-" + i, terrain), kinds[i], i is 4 or 5 ? 55 : 0);
                if (rig == null) throw new System.InvalidOperationException("No supported L3 machine at anchor " + i);
                rig.name = "L3_" + new[] { "Survey","Cutter","CutHauler","CutDrill","ConvoyA","ConvoyB","LandingA","LandingB" }[i];
                var edible = rig.GetComponent<Edible>(); edible.VictoryPrey = true; sequence.Machines[i] = edible;
                // With the road anchor at (100, y, 200), the route runs from (58, y, 172) to (155,
                // y, 237); the final flag is true only for index 5.
                if (i is 4 or 5) rig.SetSupplyRoute(Point("l3-road", terrain) + new Vector3(-42, 0, -28),
                    Point("l3-road", terrain) + new Vector3(55, 0, 37), i == 5);
            }
            // Captured at spawn, so ShedFragment still uses the original spot after the survey
            // machine is destroyed.
            sequence.SurveyPosition = sequence.Machines[0].transform.position;
            var landing = new GameObject("The Landing"); landing.transform.SetParent(root, false); landing.AddComponent<Settlement>();
            Vector3 origin = Point("l3-landing", terrain);
            CapsuleShelter.Populate(landing.transform, terrain, new Vector2(origin.x, origin.z));
            // Only the VictoryPrey edibles under the landing count as shelters.
            sequence.Shelters = landing.GetComponentsInChildren<Edible>().Where(e => e.VictoryPrey).ToArray();
            CrewFigure.SpawnCrew(root, terrain, origin, 4, null);
            PortableFieldKit.Spawn(root, terrain, Point("l3-cut", terrain));
            PortableUtilities.Spawn(root, terrain, sequence.Machines[7].GetComponent<CompanyRig>());
            FirstContactMining.Build(sequence.bed, terrain);
            sequence.bedRenderers = sequence.bed.GetComponentsInChildren<Renderer>();
            sequence.bedGlow = new MaterialPropertyBlock();
            // previousWarmth starts as NaN and never compares approximately equal, so this first
            // call always writes the dim state.
            sequence.UpdateBedGlow(0);
            if (terrain is AshTerrainGenerator ash) RecentGroundSites.Queue(root, ash);
            // The rival waits on the road for the machine group.
            Vector3 road = Point("l3-road", terrain) + new Vector3(0, 0, 55);
            RivalWyrm.Spawn(root, terrain, new Vector2(road.x, road.z), 75);
            // The 12 here must match the 12 used by the progress counter in Update.
            if (ScenarioDirector.PreyTotal != 12) throw new System.InvalidOperationException("L3 requires eight machines and four shelters; crew are optional");
            // A machine may fracture before this runs: preserve the pooled anchor.
            sequence.bed = GlassBed.Live.OrderBy(b => (b.transform.position - Point("l3-cut", terrain)).sqrMagnitude).FirstOrDefault();
            if (Application.isPlaying) foreach (var target in sequence.Machines.Concat(sequence.Shelters)) SmashFracture.Prewarm(target.transform);
            Debug.Log("[FirstContact] Population ready: survey 1, cut 3, road 2, landing 2 + 4 shelters; crew optional");
        }
        /// <summary>
        /// Disabling the GraphicRaycaster keeps the guidance overlay from taking pointer events.
        /// </summary>
        void Start()
        {
            wyrm = FindAnyObjectByType<WyrmController>();
            coil = FindAnyObjectByType<CoilTracker>();
            started = Time.time;
            canvas = UiKit.CreateCanvas(transform, "FirstContactGuidance", 100);
            canvas.GetComponent<GraphicRaycaster>().enabled = false;
            progress = UiKit.Label(canvas.transform, "Operation", "", 20, TextAnchor.MiddleLeft, UiKit.BoneDim);
            UiKit.Place(progress.rectTransform, new Vector2(0, 1), new Vector2(40, -36), new Vector2(420, 32));
        }
        /// <summary>
        /// A destroyed Unity object compares equal to null, so destroyed targets count as cleared.
        /// </summary>
        public static bool Cleared(Edible target) => target == null || target.Consumed;
        /// <summary>
        /// The range is half-open [begin, end), and an empty range reports clear.
        /// </summary>
        bool GroupClear(int begin, int end) { for (int i = begin; i < end; i++) if (!Cleared(Machines[i])) return false; return true; }
        static Edible FirstLive(Edible[] group, int begin, int end) { for (int i = begin; i < end; i++) if (!Cleared(group[i])) return group[i]; return null; }
        /// <summary>
        /// Everything is skipped while there is no wyrm, while input is blocked, or while time is
        /// paused.
        /// </summary>
        void Update()
        {
            if (wyrm == null || GameFlow.RunInputBlocked || Time.timeScale == 0) return;
            // Runs once, on the first frame the survey machine counts as cleared.
            if (!FragmentShed && Cleared(Machines[0])) { FragmentShed = true; ShedFragment(); }
            // Once the cut is cleared, coiling around the bed restores it.
            if (bed != null && GroupClear(1, 4) && !BedRestored)
            {
                // The goal is set once, when the cut first clears, to the bed's current coil work
                // plus 0.3, so only work done after that counts: for example, 1.1 already accepted
                // gives a goal of 1.4.
                if (restoreWork <= 0) restoreWork = bed.AcceptedCoilWork + 0.3f;
                // The +5 mass and growth recompute happen once, guarded by BedRestored.
                if (bed.AcceptedCoilWork >= restoreWork) { BedRestored = true; Vitals.Mass += 5; wyrm.RecomputeGrowthStage(); Debug.Log("[FirstContact] Cut bed restored by coiling"); }
            }
            // Progress is the fresh work over 0.3: with the goal at 1.4 and 1.25 accepted, (1.25 −
            // 1.1) / 0.3 gives 0.5 warmth.
            if (!BedRestored) UpdateBedGlow(restoreWork > 0
                ? Mathf.Clamp01((bed.AcceptedCoilWork - (restoreWork - 0.3f)) / 0.3f) : 0);
            else UpdateBedGlow(1);
            // The first unfinished group decides the beat, and Landing lasts while either landing
            // machine or any shelter remains.
            Beat next = Time.time - started < 6 && !FragmentShed ? Beat.Overlook
                : !GroupClear(0, 1) ? Beat.Survey : !GroupClear(1, 4) ? Beat.Cut : !GroupClear(4, 6) ? Beat.HaulRoad
                : !GroupClear(6, 8) || FirstLive(Shelters, 0, Shelters.Length) != null
                ? Beat.Landing : Beat.Aftermath;
            if (next != Current) { Current = next; Debug.Log("[FirstContact] Beat " + Current); }
            // In Landing the target falls back to the first live shelter once both landing
            // machines are cleared.
            Target = Current switch { Beat.Survey => Machines[0], Beat.Cut => FirstLive(Machines, 1, 4),
                Beat.HaulRoad => FirstLive(Machines, 4, 6), Beat.Landing => FirstLive(Machines, 6, 8) ?? FirstLive(Shelters, 0, Shelters.Length), _ => null };
            Hint = Current switch {
                Beat.Survey => "Build speed and erupt (E) beneath it — avoid head-on hits",
                Beat.Cut => "Erupt, then S in the air — smash down onto the shelf",
                Beat.HaulRoad => "Ambush the haulers — dive beneath the rival's ground",
                Beat.Landing => "Break the machines and shelters — crew are optional", _ => ""};
            // Replaces the beat hint while the cut is clear, the bed is unrestored and the head is
            // within 48 units of it.
            if (bed != null && GroupClear(1, 4) && !BedRestored && Vector3.Distance(wyrm.HeadPosition, bed.transform.position) < 48)
                Hint = CoilHint();
            // The anxious call plays at most once, the first time the head comes within 130 units
            // of the cut during Cut.
            if (!cutCalled && Current == Beat.Cut && Vector3.Distance(wyrm.HeadPosition, Point("l3-cut", terrain)) < 130)
            { cutCalled = true; WyrmVoice.Find(wyrm)?.AnxiousCall(); }
            // In Aftermath the overlay shows only while the exit is open and not yet reached, and
            // then with the exit's hint.
            bool exitShowing = Current == Beat.Aftermath && LevelExit.Open && !LevelExit.Reached;
            if (exitShowing) Hint = LevelExit.Hint;
            bool showing = wyrm.enabled && wyrm.LifeRemaining01 > 0 && (Current != Beat.Aftermath || exitShowing);
            canvas.gameObject.SetActive(showing); if (!showing) return;
            // −1 blanks the label before the fragment is shed or while the exit hint shows; with 5
            // prey remaining it reads 7 / 12. The text is rebuilt only when the value changes.
            int cleared = FragmentShed && !exitShowing ? 12 - ScenarioDirector.PreyRemaining : -1;
            if (cleared != shownCleared) { shownCleared = cleared;
                progress.text = cleared >= 0 ? $"Machines and shelters   {cleared} / 12" : ""; }
        }
        /// <summary>
        /// Conditions are tested in order and the first one that fails gives the hint; the percent
        /// uses the same progress formula as the glow.
        /// </summary>
        string CoilHint()
        {
            int percent = Mathf.RoundToInt(Mathf.Clamp01((bed.AcceptedCoilWork - (restoreWork - 0.3f)) / 0.3f) * 100);
            if (coil == null) return "The bed is free — circle it near the surface, holding A or D (optional)";
            if (coil.TrackedBed != bed) return "The bed is free — swim closer, then circle it to restore its glow (optional)";
            if (wyrm.Crawling) return "The bed is free — move off the rock into the ash beside it";
            if (wyrm.Depth == DepthState.Airborne) return "The bed is free — land in the ash beside it";
            if (!coil.DepthEligible) return "The bed is free — hold Shift to rise near the surface";
            if (coil.Coiling) return $"Restoring the bed {percent}% — keep circling";
            if (wyrm.Speed01 > 0.55f) return "The bed is free — tap S to slow, then circle it holding A or D";
            if (wyrm.Speed01 < 0.4f) return "The bed is free — hold W briefly, then circle it holding A or D";
            return "The bed is free — keep circling it — hold A or D";
        }
        /// <summary>
        /// Uses per-renderer property blocks, so the shared materials are never edited. At full
        /// warmth, a material without the emission keyword has its block cleared and shows as
        /// authored.
        /// </summary>
        void UpdateBedGlow(float warmth)
        {
            if (bedRenderers == null || Mathf.Approximately(previousWarmth, warmth)) return;
            previousWarmth = warmth;
            foreach (var renderer in bedRenderers)
            {
                if (renderer == null || renderer.sharedMaterial == null) continue;
                var material = renderer.sharedMaterial;
                if (warmth >= 1 && !material.IsKeywordEnabled("_EMISSION")) { renderer.SetPropertyBlock(null); continue; }
                bedGlow.Clear();
                if (material.HasProperty("_Glow")) bedGlow.SetFloat("_Glow", material.GetFloat("_Glow") * warmth);
                else if (material.HasProperty("_BaseColor")) bedGlow.SetColor("_BaseColor", material.GetColor("_BaseColor") * Mathf.Lerp(0.7f, 1, warmth));
                if (material.IsKeywordEnabled("_EMISSION")) bedGlow.SetColor("_EmissionColor", new Color(0.24f, 0.075f, 0.012f) * warmth);
                renderer.SetPropertyBlock(bedGlow);
            }
        }
        void ShedFragment()
        {
            // Placed 8 units along +x and 7 along −z from the survey spawn, 0.15 above the ash.
            Vector3 at = SurveyPosition + new Vector3(8, 0, -7);
            at.y = terrain.SampleAshSurface(at.x, at.z) + 0.15f;
            FirstContactFragment.Create(transform, at);
            Debug.Log("[FirstContact] Survey impact shed the story fragment");
        }
        /// <summary>
        /// Clears Active only if it still points here, so a newer sequence keeps its reference.
        /// </summary>
        void OnDestroy() { if (Active == this) Active = null; }
    }
}
