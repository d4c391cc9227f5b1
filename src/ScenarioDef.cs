using System;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// One campaign scenario's rule bundle. The director holds five static
    /// definitions (L1, L2, L3, L4, Sandbox), returns the one the run is
    /// currently in, and mutates only the sandbox copy's escalation fields in place.
    /// </summary>
    public sealed class ScenarioDef
    {
        public int Index;
        public float SenseRangeScale = 1f;
        public bool Flyers;
        public bool RigDefenses;
        public int CrawlerCount;
        public bool SpawnRival;
        public bool VictoryOnRosterClear;

        /// <summary>
        /// Only Index 4 sets this; ScenarioDirector rewrites this copy's Flyers, RigDefenses and
        /// HuntFlyerCount on each read.
        /// </summary>
        public bool Sandbox;                 // the endless open-world scenario
        public int HuntFlyerCount;
        public bool LifeClock;
        public float FogDensity;
        public float FogHorizonBlend;
        public Vector2[] ExitPath;  // exit corridor waypoints
        public string ExitHint;     // per-level exit wording
        public int WildWyrmCount;     // wyrms to keep alive wild
        public bool SettlementOutskirts;
        public bool VictoryOnChecklist;
        public bool FloraEdible;
        /// <summary>
        /// Null on L4 and Sandbox, which build no overlay.
        /// </summary>
        public string OverlayResource;      // "Levels/L2", "Levels/L3": which overlay payload this scenario builds
        public string ExitLabel = "Exit";   // HUD exit word

        /// <summary>
        /// Defaults on the fields below apply to every level that does not set them.
        /// </summary>
        public float SpawnHeadingDeg;
        public float ViewDistance = 1000f;
        public float ExitWidth = 30f;
        public bool CompanyPresence = true;
        public bool StraightCruise = true;
        public bool EruptionUnlocked = true;
        public float SpawnDepth = 10f;
    }
}
