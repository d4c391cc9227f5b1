using System.Globalization;
using System.IO;
using UnityEngine;

namespace Cinder
{
    public static class SaveStash
    {
        /// <summary>
        /// Stash content meaning no save existed, so Restore deletes rather than copies.
        /// </summary>
        public const string NoSaveSentinel = "__PLAYSHOT_NO_SAVE__";

        // Same path as RunPersistence.SaveFilePath, so an independent process
        // can still recover the stashed save after a crash.
        public static string SavePath => RunPersistence.SaveFilePath;

        // The path follows Application.productName; keep productName stable.
        public static string StashPath => SavePath + ".playshot-stash";

        public static bool IsStashed => File.Exists(StashPath);

        // Marker holds the launching process's OS pid (decimal, written as its
        // own file next to the stash), so ownership of a stash can be checked
        // against the process that made it.
        public static string LauncherMarkerPath => StashPath + ".launcher";

        public static bool StashedByThisProcess
        {
            get
            {
                if (!IsStashed || !File.Exists(LauncherMarkerPath)) return false;
                // The marker is trimmed before the compare, so a trailing newline from an external
                // writer still matches.
                return File.ReadAllText(LauncherMarkerPath).Trim() == CurrentProcessId;
            }
        }

        // Culture-invariant decimal pid, so an external launcher can compare it as text.
        private static string CurrentProcessId =>
            System.Diagnostics.Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);

        // Copies the operator's save aside (or a sentinel when there is none)
        // and records the owning process.
        public static void Stash()
        {
            // A second Stash would otherwise copy a test save over the stashed player save.
            if (IsStashed) return; // one outcome per save: never clobber the existing copy
            if (File.Exists(SavePath)) File.Copy(SavePath, StashPath);
            else File.WriteAllText(StashPath, NoSaveSentinel);
            // The marker is written after the stash, so a stash can exist without a marker, and
            // then no process owns it.
            File.WriteAllText(LauncherMarkerPath, CurrentProcessId);
            Debug.Log($"[SaveStash] stashed -> {StashPath}");
        }

        /// <summary>
        /// Overwrites the live save with a minimal JSON; fields left out load with their SaveData
        /// defaults.
        /// </summary>
        public static void WriteSynthetic(int scenarioIndex, int generation, bool introSeen)
        {
            File.WriteAllText(SavePath,
                "{\"campaignVersion\":1,\"scenarioIndex\":" + scenarioIndex
                + ",\"generation\":" + generation + ",\"introSeen\":"
                + (introSeen ? "true" : "false") + "}");
        }

        public static void Restore()
        {
            if (!IsStashed) return;
            string content = File.ReadAllText(StashPath);
            // Exact match only; any other content is taken as a real save and copied back.
            if (content == NoSaveSentinel)
            {
                if (File.Exists(SavePath)) File.Delete(SavePath);
            }
            else File.Copy(StashPath, SavePath, overwrite: true);
            // The stash is removed only after the save is put back, so a crash before this line
            // leaves it recoverable.
            File.Delete(StashPath);
            if (File.Exists(LauncherMarkerPath)) File.Delete(LauncherMarkerPath);
            Debug.Log("[SaveStash] operator save restored");
        }
    }
}
