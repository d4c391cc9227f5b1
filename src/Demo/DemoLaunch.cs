/*
 * Turns command-line flags into a scripted demo session, shared through static properties.
 * ConfigureBeforeWorld runs first and does something only when -cinderDemoBeat has a value. It
 * then marks the session active, reads scenario, generation, stage and seed, seeds the random
 * state, and swaps the save for a synthetic one that it loads. ConfigureAfterWorld must come once
 * the wyrm exists, because it applies the stored Stage to it. Without the beat flag every property
 * keeps its default.
 */
using System;
using UnityEngine;

namespace Cinder.Demo
{
    public static class DemoLaunch
    {
        public static bool Active { get; private set; }
        public static string Beat { get; private set; }
        public static int Scenario { get; private set; } = 4;
        public static int Generation { get; private set; } = 1;
        public static int Stage { get; private set; } = 0;
        public static int Seed { get; private set; } = CinderConfig.Seed;

        public static void ConfigureBeforeWorld()
        {
            string beat = ReadArg("-cinderDemoBeat");
            if (string.IsNullOrEmpty(beat)) return;

            Active = true;
            Beat   = beat;

            // An unknown beat still activates the demo, and its default generation and stage fall
            // to 1 and 0.
            if (!IsKnownBeat(beat))
                Debug.LogWarning($"[Demo] unknown beat '{beat}' (expected intro|gen1|gen2|gen3) — activating anyway with gen1 defaults; -cinderGeneration/-cinderStage still apply");

            Scenario   = ReadInt("-cinderScenario",   4);
            Generation = ReadInt("-cinderGeneration", DefaultGeneration(beat));
            // Clamped to a valid StageMassThresholds index, so a negative stage becomes 0 and an
            // oversized one becomes the last index.
            Stage      = Mathf.Clamp(ReadInt("-cinderStage", DefaultStage(beat)), 0, CinderConfig.StageMassThresholds.Length - 1);
            Seed       = ReadInt("-cinderSeed", CinderConfig.Seed);
            // The seed is written back and used to seed Unity's random state here, before the
            // world is built.
            CinderConfig.Seed = Seed;
            UnityEngine.Random.InitState(Seed);

            if (SaveStash.IsStashed && !SaveStash.StashedByThisProcess)
            {
                Debug.LogWarning("[Demo] stale save stash found — a previous run did not exit cleanly; restoring the operator save before stashing again");
                SaveStash.Restore();
            }
            SaveStash.Stash();
            // The arrival flag needs no value. The last argument is true for every beat but intro,
            // and for intro only when this flag is present.
            bool arrival = Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderShotArrival") >= 0;
            SaveStash.WriteSynthetic(Scenario, Generation, beat != "intro" || arrival);
            RunPersistence.SuppressWrites = true;
            // Load comes after WriteSynthetic, so it reads the synthetic save just written.
            RunPersistence.Load();

            WyrmFeeding.HitstopEnabled = false;

            Debug.Log($"[Demo] launch beat={beat} scenario={Scenario} gen={Generation} stage={Stage} seed={Seed}");
        }

        public static void ConfigureAfterWorld(WyrmController wyrm)
        {
            if (!Active || wyrm == null) return;
            wyrm.ForceStage(Stage);
            Debug.Log($"[Demo] stage forced: GrowthStage={wyrm.GrowthStage} StageScale01={wyrm.StageScale01:0.00}");
        }

        private static bool IsKnownBeat(string beat) =>
            beat == "intro" || beat == "gen1" || beat == "gen2" || beat == "gen3";

        // sensible per-beat defaults for a casual invocation.
        private static int DefaultGeneration(string beat) => beat == "gen2" ? 2 : beat == "gen3" ? 3 : 1;
        /// <summary>
        /// gen2 maps to generation 2 and stage 1, gen3 to generation 3 and stage 3, and anything
        /// else to 1 and 0.
        /// </summary>
        private static int DefaultStage(string beat)      => beat == "gen2" ? 1 : beat == "gen3" ? 3 : 0;

        /// <summary>
        /// Returns the token after the first match. A flag given as the last argument yields null,
        /// as does a missing flag.
        /// </summary>
        public static string ReadArg(string flag)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == flag) return args[i + 1];
            return null;
        }

        private static int ReadInt(string flag, int fallback)
        {
            string s = ReadArg(flag);
            // A missing or non-numeric value, such as -cinderSeed abc, gives the fallback.
            return int.TryParse(s, out int v) ? v : fallback;
        }
    }
}
