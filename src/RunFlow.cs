/*
 * Drives one life of the wyrm from play to its end. Each frame it checks for victory or death,
 * then freezes the player and camera and hands control to a panel or film, whose callback moves
 * the run on. A private stage value records the current step, and Update acts only in Alive and
 * Summary, so every other stage waits on a callback. Death and victory results go into the saved
 * run data and are shown on a text overlay, and every path ends by reloading the active scene. A
 * static instance lets outside code start the ending through the current flow.
 */
using System;
using Cinder.Flow;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Cinder
{
    public sealed class RunFlow : MonoBehaviour
    {
        /// <summary>
        /// Alive is the only stage that checks for victory or death, and Summary waits for the E
        /// key. Placement, Legacy, Victory and Ending move on only through callbacks from the views
        /// they open.
        /// </summary>
        private enum Stage { Alive, Placement, Summary, Legacy, Victory, Ending }

        /// <summary>
        /// Vitals.Water at death must reach this for the seeding split. Below it, all water goes to
        /// the brood and the generation stays the same.
        /// </summary>
        const float MinWaterForTithe = 40f;
        /// <summary>
        /// Share of the captured water shown as the tithe, taken before the rest is split between
        /// seeding and the bank.
        /// </summary>
        const float TitheFraction = 0.25f;

        IWyrmState _wyrm;
        ITerrain _terrain;
        Camera _cam;
        Stage _stage = Stage.Alive;
        /// <summary>
        /// Set by the latest Attach and cleared in OnDestroy, so ReachEnding does nothing when no
        /// flow exists.
        /// </summary>
        static RunFlow _instance;

        /// <summary>
        /// Builds the flow on its own new GameObject and stores the wyrm, terrain and camera it
        /// reads later. LevelExit is reset so exit progress starts fresh for this life.
        /// </summary>
        public static RunFlow Attach(IWyrmState wyrm, ITerrain terrain, Camera cam)
        {
            var go = new GameObject("RunFlow");
            var f = go.AddComponent<RunFlow>();
            f._wyrm = wyrm;
            f._terrain = terrain;
            f._cam = cam;
            _instance = f;
            LevelExit.Reset();
            return f;
        }

        /// <summary>
        /// True only in sandbox runs once the saved generation reaches 12. Update then never starts
        /// a death, so running out of life does not end the life from here.
        /// </summary>
        static bool IsFinalGeneration =>
            ScenarioDirector.Active.Sandbox && RunPersistence.Data.generation >= 12;

        public static void ReachEnding() { _instance?.BeginEnding(); }

        /// <summary>
        /// The stage guard lets the ending start only during play, so it cannot replace an open
        /// summary, placement, legacy tree or victory film.
        /// </summary>
        void BeginEnding()
        {
            if (_stage != Stage.Alive) return;
            FreezeGameplay();
            _stage = Stage.Ending;
            EndingFlow.Show();
        }

        void OnDestroy() { if (_instance == this) _instance = null; }

        /// <summary>
        /// GameFlow.RunInputBlocked pauses the whole flow, including the E key on the summary.
        /// </summary>
        void Update()
        {
            if (GameFlow.RunInputBlocked) return;
            switch (_stage)
            {
                case Stage.Alive:
                    if (_wyrm != null)
                    {
                        // Any one of the three victory sources counts as a win.
                        bool win = ScenarioDirector.VictoryReached
                                || TeachingChecklist.ChecklistComplete
                                || NestLevel.VictoryReached;
                        // Reaching the victory trigger still has to walk the level's exit when one is configured.
                        LevelExit.Tick(win, _wyrm.HeadPosition);
                        // With no exit configured, a win applies at once. The break skips the
                        // death check, so a win and a death in the same frame resolve as victory.
                        if (win && (!LevelExit.Configured || LevelExit.Reached)) { BeginVictory(); break; }
                    }
                    // Death starts when LifeRemaining01 is at or below zero, except in the final
                    // sandbox generation.
                    if (!IsFinalGeneration && _wyrm != null && _wyrm.LifeRemaining01 <= 0f)
                        BeginDeath();
                    break;
                case Stage.Summary:
                    if (Input.GetKeyDown(KeyCode.E)) OnSummaryDismissed();
                    break;
            }
        }

        /// <summary>
        /// Each step tolerates a missing piece. A wyrm state that is not a Component, or has no
        /// WyrmController, leaves the controls as they are, and a camera without a FollowCamera is
        /// left alone.
        /// </summary>
        void FreezeGameplay()
        {
            // Player controls frozen via WyrmController disable.
            var wyrmComponent = _wyrm as Component;
            var wyrmController = wyrmComponent != null ? wyrmComponent.GetComponent<WyrmController>() : null;
            if (wyrmController != null) wyrmController.enabled = false;

            // Camera frozen too, so the view does not keep following while a panel is open.
            var cam = _cam != null ? _cam : Camera.main;
            if (cam != null)
            {
                var follow = cam.GetComponent<FollowCamera>();
                if (follow != null) follow.enabled = false;
            }
        }

        /// <summary>
        /// Chooses what plays before the evolution choice, and the first match wins: an authored
        /// first-contact sequence, then a nest-level victory with the scenario's film and its own
        /// extra arguments, then the scenario's film if it has one, else the choice at once. Every
        /// branch ends in EvolutionChoiceView calling OnEvolutionChosen.
        /// </summary>
        void BeginVictory()
        {
            FreezeGameplay();
            _stage = Stage.Victory;
            int sIdx = ScenarioDirector.Active.Index;
            if (FirstContactSequence.Authored)
                FirstContactAftermath.Play(_cam, _wyrm, () => EvolutionChoiceView.Show(OnEvolutionChosen));
            else if (NestLevel.VictoryReached)
                FirstContactAftermath.Play(_cam, _wyrm, FirstContactAftermath.FilmFor(sIdx),
                                           8f, true,
                                           () => EvolutionChoiceView.Show(OnEvolutionChosen));
            // The scenario's film plays before the evolution choice.
            else if (FirstContactAftermath.HasFilm(sIdx))
                FirstContactAftermath.Play(_cam, _wyrm, FirstContactAftermath.FilmFor(sIdx),
                                           0f, () => EvolutionChoiceView.Show(OnEvolutionChosen));
            else
                EvolutionChoiceView.Show(OnEvolutionChosen);
        }

        /// <summary>
        /// Adds the trait, advances the scenario index, clears the checkpoint and marks the new
        /// index reached before a single Save, so the stored run gets all these changes together.
        /// </summary>
        void OnEvolutionChosen(string trait)
        {
            var d = RunPersistence.Data;
            d.traits.Add(trait);
            d.scenarioIndex += 1;
            RunPersistence.ClearCheckpoint();
            RunPersistence.MarkScenarioReached(d.scenarioIndex);
            RunPersistence.Save();
            // Finishing through the level exit plays straight on into the next level; any other
            // victory reloads into the level select.
            GameFlow.ReloadTarget = LevelExit.Reached
                ? GameFlow.State.Playing
                : GameFlow.State.LevelSelect;
            // ReloadTarget must read LevelExit.Reached before this reset. Otherwise every victory
            // would go to the level select.
            LevelExit.Reset();
            MusicPlayer.Request("level_win");
            // Reloads the scene with ReloadTarget already set.
            StartNextLife();
        }

        /// <summary>
        /// Outside sandbox, every death shows a retry summary and leaves the save unchanged. In
        /// sandbox, the liquid under the head decides: a liquid death forfeits the water and keeps
        /// the generation, and any other death opens seed placement, with the split done in
        /// OnPlacementConfirmed.
        /// </summary>
        void BeginDeath()
        {
            FreezeGameplay();
            var deathLiquid = LiquidHazard.KindAt(_wyrm.HeadPosition);
            if (!ScenarioDirector.Active.Sandbox)
            {
                _stage = Stage.Summary;
                ShowAuthoredRetrySummary(deathLiquid);
                return;
            }
            if (deathLiquid != LiquidHazard.Kind.None)
            {
                _stage = Stage.Summary;
                ShowLiquidDeathSummary(deathLiquid, Vitals.Water, RunPersistence.Data);
                return;
            }
            _stage = Stage.Placement;
            // Only tells the view whether the tithe threshold is met. OnPlacementConfirmed checks
            // the water again itself.
            bool eligible = Vitals.Water >= MinWaterForTithe;
            var cam = _cam != null ? _cam : Camera.main;
            SeedPlacementView.Begin(_wyrm.HeadPosition, _terrain, cam, eligible, OnPlacementConfirmed);
        }

        /// <summary>
        /// Example: 100 water with a WaterShare01 of 0.4 gives a tithe of 25 and a remainder of 75,
        /// of which 30 is seeded and 45 banked, and the generation goes up by one. The tithe
        /// appears in the summary only.
        /// </summary>
        void OnPlacementConfirmed(SeedingOutcome outcome)
        {
            float water = Vitals.Water;
            var d = RunPersistence.Data;
            // Example: 30 water goes wholly to broodWater. The outcome's soil and pools are not
            // stored, and the generation stays the same.
            if (water < MinWaterForTithe)
            {
                // Sub-tithe: all water goes to the brood.
                d.broodWater += water;
                RunPersistence.Save();
                ShowSubTitheSummary(water, d);
                return;
            }

            float tithe = water * TitheFraction;
            float remainder = water - tithe;
            float waterToSeed = remainder * outcome.WaterShare01;
            float waterToBank = remainder - waterToSeed;

            // Soil and water pools from the placement join the saved run before the single Save.
            foreach (var s in outcome.Soil) d.soil.Add(s);
            foreach (var pool in outcome.Water) d.waterPools.Add(pool);
            d.bankedWater += waterToBank;
            d.generation += 1;
            RunPersistence.Save();
            ShowVestedSummary(water, tithe, waterToSeed, waterToBank, d);
        }

        /// <summary>
        /// The water is shown as forfeit, but nothing in the saved data changes, so the totals
        /// shown are those already stored.
        /// </summary>
        void ShowLiquidDeathSummary(LiquidHazard.Kind kind, float water, RunPersistence.SaveData data)
        {
            string reason = kind == LiquidHazard.Kind.MoltenMetal ? "SWALLOWED BY THE MELT — the seeds burn with you"
                         : "DROWNED IN OPEN WATER — the seeds die with you";
            string body = $"GENERATION {data.generation}\n\n" +
                          $"mass eaten      {Mathf.FloorToInt(Vitals.Mass)}\n" +
                          $"water captured  {Mathf.FloorToInt(water)}\n\n" +
                          $"{reason}\n" +
                          $"water forfeit   {Mathf.FloorToInt(water)}\n" +
                          $"the generation does not advance\n\n" +
                          $"banked total    {Mathf.FloorToInt(data.bankedWater)}\n" +
                          $"brood total     {Mathf.FloorToInt(data.broodWater)}\n\n" +
                          $"E — next life";
            ShowSummary(body);
        }

        /// <summary>
        /// The extra line naming LastDamageCause appears only for a WyrmController whose cause is
        /// something other than running out of life.
        /// </summary>
        void ShowAuthoredRetrySummary(LiquidHazard.Kind deathLiquid)
        {
            string cause = deathLiquid switch
            {
                LiquidHazard.Kind.MoltenMetal => "SWALLOWED BY THE MELT",
                LiquidHazard.Kind.OpenWater => "DROWNED IN OPEN WATER",
                _ => "YOUR LIFE HAS RUN OUT"
            };
            string body = cause + "\n\n" +
                          (_wyrm is WyrmController authoredWyrm && authoredWyrm.LastDamageCause != "Life exhausted"
                              ? authoredWyrm.LastDamageCause + " shortened this life\n\n"
                              : "") +
                          $"mass eaten      {Mathf.FloorToInt(Vitals.Mass)}\n\n" +
                          $"the line tries again\n\nE — retry";
            ShowSummary(body);
        }

        /// <summary>
        /// Called after broodWater was increased, so the brood total shown includes this life's
        /// water.
        /// </summary>
        void ShowSubTitheSummary(float water, RunPersistence.SaveData data)
        {
            string body = $"GENERATION {data.generation}\n\n" +
                          $"mass eaten      {Mathf.FloorToInt(Vitals.Mass)}\n" +
                          $"water captured  {Mathf.FloorToInt(water)}\n\n" +
                          $"too little to tithe — the whole total defers to the brood\n\n" +
                          $"banked total    {Mathf.FloorToInt(data.bankedWater)}\n" +
                          $"brood total     {Mathf.FloorToInt(data.broodWater)}\n\n" +
                          $"E — next life";
            ShowSummary(body);
        }

        /// <summary>
        /// Called after the generation was incremented, so the summary shows the new generation
        /// number.
        /// </summary>
        void ShowVestedSummary(float water, float tithe, float waterSpend, float legacy, RunPersistence.SaveData data)
        {
            string body = $"GENERATION {data.generation}\n\n" +
                          $"mass eaten      {Mathf.FloorToInt(Vitals.Mass)}\n" +
                          $"water captured  {Mathf.FloorToInt(water)}\n" +
                          $"soil tithe      {Mathf.FloorToInt(tithe)}\n" +
                          $"water seeded    {Mathf.FloorToInt(waterSpend)}\n" +
                          $"legacy banked   {Mathf.FloorToInt(legacy)}\n\n" +
                          $"banked total    {Mathf.FloorToInt(data.bankedWater)}\n" +
                          $"brood total     {Mathf.FloorToInt(data.broodWater)}\n\n" +
                          $"E — next life";
            ShowSummary(body);
        }

        /// <summary>
        /// Builds a new overlay canvas on each call and keeps no reference to it. The canvas goes
        /// away with the scene reload in StartNextLife.
        /// </summary>
        void ShowSummary(string body)
        {
            // Setting Summary here means every caller ends with Update polling for E.
            _stage = Stage.Summary;
            var canvasGo = new GameObject("RunSummaryHUD");
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            // Scales from a 1920x1080 reference, weighting width and height equally, so the panel
            // keeps its proportions on other aspect ratios.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            var textGo = new GameObject("SummaryText", typeof(RectTransform));
            textGo.transform.SetParent(canvasGo.transform, false);
            var text = textGo.AddComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.fontSize = 28;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = new Color(1f, 1f, 1f, 0.95f);
            // Overflow lets longer text run past the 900x420 box instead of wrapping or clipping.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            var rect = (RectTransform)textGo.transform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = new Vector2(900f, 420f);
            text.text = body;
        }

        /// <summary>
        /// In sandbox, opens the legacy tree first when banked water covers the cheapest available
        /// entry. Otherwise, or outside sandbox where the cost is -1, the next life starts at once.
        /// The tree view receives StartNextLife as its callback.
        /// </summary>
        void OnSummaryDismissed()
        {
            if (GameFlow.RunInputBlocked) return; // Ending Management controls the next beat
            int cheapestCost = ScenarioDirector.Active.Sandbox ? LegacyTree.CheapestAvailableCost() : -1;
            // Example: 50 banked water with a cheapest cost of 40 opens the tree, while 30 banked
            // goes straight on. Any negative cost means no tree.
            if (cheapestCost >= 0 && RunPersistence.Data.bankedWater >= cheapestCost)
            {
                _stage = Stage.Legacy;
                LegacyTreeView.Show(StartNextLife);
                return;
            }
            StartNextLife();
        }

        /// <summary>
        /// A ReloadTarget left at Boot becomes Playing so the reload returns to play. The old root
        /// holding the wyrm is destroyed before the active scene loads again.
        /// </summary>
        void StartNextLife()
        {
            // Reset gameplay and stage so Alive Update re-runs
            _stage = Stage.Alive;
            if (GameFlow.ReloadTarget == GameFlow.State.Boot)
                GameFlow.ReloadTarget = GameFlow.State.Playing;
            var wyrmComponent = _wyrm as Component;
            if (wyrmComponent != null && wyrmComponent.transform.root != null)
                Destroy(wyrmComponent.transform.root.gameObject); // destroy old world+wyrm
            SceneManager.LoadScene(SceneManager.GetActiveScene().name);
        }

    }
}
