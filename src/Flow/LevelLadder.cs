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
                Fantasy = "Newly hatched beneath the ash: learn to turn, dive, leap and coil the glass." },
            new Entry { Scenario = 1, Title = "Level 2 — The Crossing",
                Fantasy = "Cross the molten basin, feed, and carry crystal, felt and water back to the glass beds." },
            new Entry { Scenario = 2, Title = "Level 3 — The Company Basin",
                Fantasy = "The Company has come. Clear their crawlers and settlements, then leave by the northern pass." },
            new Entry { Scenario = 3, Title = "Level 4 — The Ancestral Hollow",
                Fantasy = "Find shelter through the canyon and make the hollow a home: felt, mineral and water." },
            new Entry { Scenario = -1, Title = "Level 5 — Low Water",
                Fantasy = "The valley has run dry. Open the old river course and bring water back to the hollow." },
            new Entry { Scenario = -1, Title = "Level 6 — The Establishment",
                Fantasy = "A pumping station drinks from the lake. Decide what the Company may keep." },
            new Entry { Scenario = -1, Title = "Level 7 — The Watershed",
                Fantasy = "Survey stakes climb the ridges. Follow them to where the Company draws its maps." },
            new Entry { Scenario = -1, Title = "Level 8 — The Spring",
                Fantasy = "Deep heat stirs below the ash. Something old waits at the spring." },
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
