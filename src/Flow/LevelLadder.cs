namespace Cinder.Flow
{
    /// <summary>
    /// The campaign as the level select shows it: one row per level in play order. Rows whose
    /// Scenario is -1 are levels not yet open to play and always show locked.
    /// </summary>
    public static class LevelLadder
    {
        public sealed class Entry
        {
            public int Scenario;    // ScenarioDef.Index, or -1 when no scenario plays this row
            public string Title;
            public string Fantasy;  // one line of what the player is there to do
        }

        public static readonly Entry[] Entries =
        {
            new Entry { Scenario = 0, Title = "Level 1 — The Hatching Bed",
                Fantasy = "Newly hatched beneath the ash: learn to turn, feed, dive, leap and coil the glass." },
            new Entry { Scenario = 1, Title = "Level 2 — The Crossing",
                Fantasy = "Cross the molten basin, then carry crystal, felt and water back to the glass beds." },
            new Entry { Scenario = 2, Title = "Level 3 — The Company Basin",
                Fantasy = "The Company has come. Clear their crawlers and settlements, then leave by the northern pass." },
            new Entry { Scenario = 3, Title = "Level 4 — The Ancestral Hollow",
                Fantasy = "Find shelter through the canyon and make the hollow a home: felt, mineral and water." },
            new Entry { Scenario = -1, Title = "Level 5" },
            new Entry { Scenario = -1, Title = "Level 6" },
            new Entry { Scenario = -1, Title = "Level 7" },
            new Entry { Scenario = -1, Title = "Level 8" },
            new Entry { Scenario = 4, Title = "The Endless Ash",
                Fantasy = "Live, feed and seed the next generation while the Company escalates." },
        };

        /// <summary>The row that plays this scenario, or -1 when the ladder has none.</summary>
        public static int RowForScenario(int scenario)
        {
            if (scenario < 0) return -1;
            for (int i = 0; i < Entries.Length; i++)
                if (Entries[i].Scenario == scenario) return i;
            return -1;
        }

        /// <summary>A row is open once its scenario has been reached in this save.</summary>
        public static bool Unlocked(int row) =>
            Entries[row].Scenario >= 0 && Entries[row].Scenario <= RunPersistence.Data.highestScenarioReached;
    }
}
