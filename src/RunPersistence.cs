using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Single owner of the campaign save: lazily loads one SaveData, upgrades older files on load,
    /// and writes the whole object back as JSON on each Save().
    /// </summary>
    public static class RunPersistence
    {
        /// <summary>
        /// Written into every new or upgraded save; a loaded file whose campaignVersion is 0 gets
        /// the legacy scenario remap once.
        /// </summary>
        public const int CampaignVersion = 1;

        [Serializable]
        public class ResourceSiteState
        {
            public float bedX, bedZ;
            public ResourceCycle cycle;
        }

        [Serializable]
        public class SoilCell
        {
            public float x, z;
            public float radius;
        }

        [Serializable]
        public class WaterCell
        {
            public float x, z;
            public float radius;
        }

        // Persisted per-bed abundance, stored by bed position.
        [Serializable]
        public class BedState
        {
            public float x, z;
            public float richness;
        }

        [Serializable]
        public class SaveData
        {
            // v0 -> v1 remaps the stored scenario index onto ScenarioDef.Index (L1=0 ... Sandbox=4).
            public int campaignVersion;
            public int scenarioIndex;
            /// <summary>
            /// Field initializers are kept for keys a JSON file leaves out, so an older or partial
            /// save still reads generation 1 and no checkpoint.
            /// </summary>
            public int generation = 1;
            public bool introSeen;
            /// <summary>
            /// -1 means no scenario reached yet; Load raises it to at least scenarioIndex.
            /// </summary>
            public int highestScenarioReached = -1;
            public bool nestDiscovered;
            public bool nestSurveyArrived;
            public bool nestSurveyStruck;
            public bool nestSurveyBeneath;
            public bool nestSurveyExposed;
            public int nestSurveyStakes;
            public float bankedWater;
            public float broodWater;
            public float reputation;
            public List<string> traits = new List<string>();
            public List<ResourceSiteState> resourceSites = new List<ResourceSiteState>();  // permanent per-bed state
            public List<ResourceSiteState> nestSites = new List<ResourceSiteState>();      // the gated Nest's own beds
            public List<string> legacyPurchases = new List<string>();
            public List<SoilCell> soil = new List<SoilCell>();         // persisted world touches (the floor you've walked)
            public List<WaterCell> waterPools = new List<WaterCell>(); // persisted built waterholes
            public List<BedState> beds = new List<BedState>();         // per-bed abundance
            public bool firstRideTaught; // the dismount tutorial fires once per save, read here not session-static
            // Rival population alive at the last save. -1 = unset.
            public int rivalPopulation = -1;
            // Last checkpoint this save crossed (scenario Index, goals, position),
            // so a relaunch can rejoin the arc instead of restarting from L1.
            public int checkpointScenario = -1;  // ScenarioDef.Index; -1 = none
            public int checkpointGoals;
            public float checkpointX, checkpointZ, checkpointYaw;
        }

        /// <summary>
        /// Null until first read of Data; set back to null when the save path changes so the next
        /// read reloads from the new file.
        /// </summary>
        private static SaveData _data;

        // Automation-only save isolation. Normal app paths stay on the canonical
        // save; batch launchers/self-checks must not overwrite the operator's save.
        private static string _isolatedBatchSavePath;
        // Dev-surface: temp-file review playthroughs suppress save writes entirely.
        public static bool SuppressWrites;
        /// <summary>
        /// Limits the suppressed-write notice to one log line per process.
        /// </summary>
        private static bool _suppressLogged;

        // ------------------------------------------------------------------
        // Checkpoint API.
        // ------------------------------------------------------------------

        public static void SaveCheckpoint(int scenarioIndex, int goalsComplete,
                                          Vector3 position, float yawDeg)
        {
            // The checkpoint goes to disk at once with the rest of the in-memory save, not just
            // the checkpoint fields.
            var d = Data;
            d.checkpointScenario = scenarioIndex;
            d.checkpointGoals = goalsComplete;
            d.checkpointX = position.x;
            d.checkpointZ = position.z;
            d.checkpointYaw = yawDeg;
            Save();
        }

        // Forgets the checkpoint in memory; it reaches disk with the next Save().
        public static void ClearCheckpoint()
        {
            Data.checkpointScenario = -1;
            Data.checkpointGoals = 0;
        }

        /// <summary>
        /// Only a checkpoint for the same scenario with at least one goal done counts; anything
        /// else returns false with zeroed outputs.
        /// </summary>
        public static bool TryGetCheckpoint(int scenarioIndex, out int goalsComplete,
                                            out Vector3 position, out float yawDeg)
        {
            var d = Data;
            if (d.checkpointScenario != scenarioIndex || d.checkpointGoals <= 0)
            {
                goalsComplete = 0;
                position = Vector3.zero;
                yawDeg = 0f;
                return false;
            }
            goalsComplete = d.checkpointGoals;
            // Only X and Z are stored, so Y is always 0 and the caller must place the height.
            position = new Vector3(d.checkpointX, 0f, d.checkpointZ);
            yawDeg = d.checkpointYaw;
            return true;
        }

        /// <summary>
        /// Isolation or review paths win over the canonical file under persistentDataPath.
        /// </summary>
        internal static string SaveFilePath =>
            _isolatedBatchSavePath ?? Path.Combine(Application.persistentDataPath, "cinder-save.json");

        private static string PathOnDisk => SaveFilePath;

        // Batch mode only: redirects the save file and drops the cached data.
        internal static void UseIsolatedBatchSave(string path)
        {
            // Throws outside batch mode so a normal session can never be pointed away from the
            // real save.
            if (!Application.isBatchMode) throw new InvalidOperationException("Isolated save requires batchmode");
            _isolatedBatchSavePath = Path.GetFullPath(path);
            _data = null;
        }

        // Editor review: a fresh in-memory save at L1 under a temp path, with writes suppressed.
        internal static void BeginTemporaryReview(string name)
        {
            // A fresh GUID per call keeps parallel or repeated reviews from sharing a file.
            _isolatedBatchSavePath = Path.Combine(Application.temporaryCachePath,
                "cinder-" + name + "-" + Guid.NewGuid() + ".json");
            _data = new SaveData { campaignVersion = CampaignVersion, scenarioIndex = 0 };
            // The in-memory save is set before writes are turned off, so Data never loads the temp
            // path from disk.
            SuppressWrites = true;
        }

        public static SaveData Data
        {
            get
            {
                // Any read of Data may hit the file system on first use.
                if (_data == null) Load();
                return _data;
            }
        }

        public static void Load()
        {
            try
            {
                bool existed = File.Exists(PathOnDisk);
                // A file that parses to null, such as an empty file, is treated like a missing
                // one.
                _data = existed
                    ? (JsonUtility.FromJson<SaveData>(File.ReadAllText(PathOnDisk)) ?? new SaveData())
                    : new SaveData();

                // A new save gets the current version; a loaded file keeps what it stored unless
                // it is version 0.
                if (!existed)
                {
                    _data.campaignVersion = CampaignVersion;
                }
                else if (_data.campaignVersion == 0)
                {
                    MigrateLegacyScenarioIndex(_data);
                    _data.campaignVersion = CampaignVersion;
                    // The upgrade is written back at once so the remap is not applied a second
                    // time on the next launch.
                    Save();
                }

                // Keeps highestScenarioReached from trailing the current scenario, for example in
                // an upgraded file that lacks it.
                if (_data.highestScenarioReached < _data.scenarioIndex)
                    _data.highestScenarioReached = _data.scenarioIndex;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Cinder] Save load failed ({e.Message}); starting fresh.");
                // A broken or unreadable file is not deleted; it is overwritten only by the next
                // Save().
                _data = new SaveData { campaignVersion = CampaignVersion };
            }
        }

        /// <summary>
        /// Legacy 0 becomes L3 (2), 1 becomes L4 (3), and any other value becomes Sandbox (4).
        /// </summary>
        private static void MigrateLegacyScenarioIndex(SaveData data)
        {
            switch (data.scenarioIndex)
            {
                case 0:
                    data.scenarioIndex = 2;
                    break;
                case 1:
                    data.scenarioIndex = 3;
                    break;
                default:
                    data.scenarioIndex = 4;
                    break;
            }
        }

        public static void Save()
        {
            // With writes suppressed, callers still succeed and keep changing the in-memory data.
            if (SuppressWrites)
            {
                if (!_suppressLogged) { _suppressLogged = true; Debug.Log("[Persistence] write suppressed"); }
                return;
            }
            try
            {
                // Failures are logged, not thrown, so gameplay continues with an unsaved in-memory
                // state.
                File.WriteAllText(PathOnDisk, JsonUtility.ToJson(Data));
            }
            catch (Exception e)
            {
                Debug.LogError($"[Cinder] Save write failed: {e.Message}");
            }
        }

        /// <summary>
        /// Only raises the value in memory; it is written by the next Save().
        /// </summary>
        public static void MarkScenarioReached(int index)
        {
            if (Data.highestScenarioReached < index)
                Data.highestScenarioReached = index;
        }

        public static bool HasSaveOnDisk => File.Exists(PathOnDisk);

        // Clears the in-memory campaign and deletes the save file on disk.
        public static void Wipe()
        {
            _data = new SaveData { campaignVersion = CampaignVersion };
            // The in-memory reset happens first, so a failed delete still leaves the session
            // wiped.
            try { if (File.Exists(PathOnDisk)) File.Delete(PathOnDisk); } catch { /* unwritable is still wiped */ }
        }

        // World-touch persistence: one global field answers "how excavated is this
        // spot?" in 0..1, max over every soil cell's disc. Cells are plain data in
        // scene coordinates; the mask is a pure function of the list.
        public static float SoilMask(float x, float z)
        {
            var cells = Data.soil;
            float result = 0f;
            for (int i = 0; i < cells.Count; i++)
            {
                var c = cells[i];
                float dx = x - c.x, dz = z - c.z;
                float distSq = dx * dx + dz * dz;
                float r = c.radius;
                // Points on or beyond the rim add nothing; comparing squares avoids the sqrt for
                // most cells.
                if (distSq >= r * r) continue;
                float dist = Mathf.Sqrt(distSq);
                // Full influence inside half the radius, a smooth shoulder out to the rim.
                float v = 1f - dist / r;
                // Example: radius 4 at distance 1 gives v 0.75, clamped 1.5 to 1, so full; at
                // distance 3 v is 0.25, doubled 0.5, smoothed 0.5.
                float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(v * 2f));
                // Overlapping cells combine by maximum, so the result never exceeds 1.
                if (u > result) result = u;
            }
            return result;
        }
    }
}
