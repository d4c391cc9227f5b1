/*
 * Picks the rule set for the current run from the persisted scenario index, derives enemy stage
 * and flyer counts from that index, the generation and the stage the player reports, and keeps a
 * prey tally for roster-clear victory. Indices up to 3 map to fixed definitions, and anything
 * higher maps to the sandbox definition, which is rewritten on each read of Active.
 * PlayerStageHint is written from outside and feeds both effective values. The roster counters are
 * only correct if ResetRoster runs before the registrations for a run.
 */
using UnityEngine;

namespace Cinder
{
    public static class ScenarioDirector
    {
        /// <summary>
        /// Generation thresholds for sandbox escalation; with generation 1 the sandbox has no
        /// flyers, no rig defenses and no hunt flyers.
        /// </summary>
        private const int EscalationFlyerGeneration = 2;
        private const int EscalationRigDefenseGeneration = 3;
        private const int EscalationHuntGeneration = 4;
        private const int EscalationHuntFlyerCap = 3;
        public static int PlayerStageHint;  // body stage reported by the player

        /// <summary>
        /// Roster counters raised only by the Report methods and zeroed only by ResetRoster.
        /// </summary>
        private static int _preyTotal;
        private static int _preyConsumed;

        static readonly ScenarioDef L1 = new ScenarioDef
        {
            Index = 0,
            OverlayResource = "Levels/L1",
            Flyers = false,
            RigDefenses = false,
            SenseRangeScale = 0.5f,
            CrawlerCount = 0,
            SpawnRival = false,
            VictoryOnRosterClear = false,
            CompanyPresence = false,
            VictoryOnChecklist = true,
            FloraEdible = true,
            StraightCruise = false
        };

        static readonly ScenarioDef L2 = new ScenarioDef
        {
            Index = 1,
            OverlayResource = "Levels/L2",
            Flyers = false,
            RigDefenses = false,
            SenseRangeScale = 0.7f,
            CrawlerCount = 0,
            SpawnRival = false,
            VictoryOnRosterClear = false,
            CompanyPresence = false,
            WildWyrmCount = 4,
            VictoryOnChecklist = true
        };

        static readonly ScenarioDef L3 = new ScenarioDef
        {
            Index = 2,
            Flyers = false,
            RigDefenses = false,
            SenseRangeScale = 0.6f,
            CrawlerCount = 8,
            SpawnRival = true,
            VictoryOnRosterClear = true,
            SettlementOutskirts = true,
            OverlayResource = "Levels/L3",
            SpawnDepth = 0.5f,
            SpawnHeadingDeg = 14f,
            ExitPath = new[] { new Vector2(240f, 290f), new Vector2(232f, 370f), new Vector2(238f, 450f), new Vector2(246f, 520f) },
            ExitWidth = 30f,
            ExitHint = "The basin is yours — leave through the northern pass",
            ExitLabel = "Northern pass"
        };

        static readonly ScenarioDef L4 = new ScenarioDef
        {
            Index = 3,
            Flyers = true,
            RigDefenses = true,
            SenseRangeScale = 0.8f,
            CrawlerCount = 0,
            SpawnRival = false,
            VictoryOnRosterClear = false,
            ViewDistance = 9000f,
            FogDensity = 0.0006f,
            FogHorizonBlend = 0.55f
        };

        // Sandbox: its escalation fields are rewritten from the generation on every read of Active.
        static readonly ScenarioDef SandboxDef = new ScenarioDef
        {
            Index = 4,
            Flyers = false,
            RigDefenses = false,
            SenseRangeScale = 1f,
            CrawlerCount = 0,
            SpawnRival = false,
            VictoryOnRosterClear = false,
            Sandbox = true,
            LifeClock = true
        };

        /// <summary>
        /// The sandbox always starts at stage 0; the fixed levels start at their own Index passed
        /// through ClampStage, so L3 asks for stage 2.
        /// </summary>
        public static int StartingGrowthStage
        {
            get { return Active.Sandbox ? 0 : CinderConfig.ClampStage(Active.Index); }
        }

        // Enemy stage: fixed at 2 through L4, in the sandbox it grows with the
        // generation; never below the player's stage.
        public static int EffectiveEnemyStage
        {
            get
            {
                // Index 3 or below, negatives included, pins the enemy stage at 2; above that it
                // is generation minus one, capped at the last StageBodyScale entry, so generation
                // 1 gives 0 and generation 4 gives 3. The player's stage then acts as a floor.
                int hunt = RunPersistence.Data.scenarioIndex <= 3
                    ? 2 : Mathf.Min(RunPersistence.Data.generation - 1, CinderConfig.StageBodyScale.Length - 1);
                return CinderConfig.ClampStage(Mathf.Max(PlayerStageHint, hunt));
            }
        }

        // Through L4 at least two flyers, by the player's stage; the sandbox
        // follows the enemy stage.
        public static int EffectiveFlyerCount
        {
            get
            {
                int[] counts = CinderConfig.FlyerCountByStage;
                // Fixed levels index by the player's own clamped stage but never go below two
                // flyers; the sandbox reuses EffectiveEnemyStage, which is already clamped.
                if (RunPersistence.Data.scenarioIndex <= 3)
                    return Mathf.Max(2, counts[CinderConfig.ClampStage(PlayerStageHint)]);
                return counts[EffectiveEnemyStage];
            }
        }

        public static ScenarioDef Active
        {
            get
            {
                int index = RunPersistence.Data.scenarioIndex;
                // Zero and any negative index both fall back to L1.
                if (index <= 0) return L1;
                if (index == 1) return L2;
                if (index == 2) return L3;
                if (index == 3) return L4;
                
                // Only the sandbox path writes shared state: the same SandboxDef instance is
                // mutated and returned, so every reader sees the latest generation's values.
                int gen = RunPersistence.Data.generation;
                SandboxDef.Flyers = gen >= EscalationFlyerGeneration;
                SandboxDef.RigDefenses = gen >= EscalationRigDefenseGeneration;
                // Generation 3 becomes huntable early only when the enemy stage has reached 2, for
                // example when the player reports stage 2 or higher.
                bool huntable = gen >= EscalationHuntGeneration
                    || (gen >= EscalationRigDefenseGeneration && EffectiveEnemyStage >= 2);
                // Hunt flyers are generation minus 3, at least 1 and at most the cap: generation 3
                // gives 1, generation 5 gives 2, and generation 6 or later gives 3.
                SandboxDef.HuntFlyerCount = huntable
                    ? Mathf.Min(Mathf.Max(1, gen - 3), EscalationHuntFlyerCap) : 0;
                return SandboxDef;
            }
        }

        public static int PreyTotal
        {
            get { return _preyTotal; }
        }

        public static int PreyConsumed
        {
            get { return _preyConsumed; }
        }

        public static int PreyRemaining
        {
            // Clamped at zero, so extra consumption reports cannot push the remaining count
            // negative.
            get { return Mathf.Max(0, _preyTotal - _preyConsumed); }
        }

        public static bool VictoryReached
        {
            // Requires at least one registered prey, so a roster-clear scenario with an empty
            // roster never counts as won.
            get { return Active.VictoryOnRosterClear && _preyTotal > 0 && PreyRemaining == 0; }
        }

        public static void ResetRoster()
        {
            _preyTotal = 0;
            _preyConsumed = 0;
        }

        public static void ReportPreyRegistered()
        {
            _preyTotal++;
        }

        public static void ReportPreyConsumed()
        {
            _preyConsumed++;
        }
    }
}
