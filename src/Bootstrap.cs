using UnityEngine;
using UnityEngine.SceneManagement;

namespace Cinder
{
    // Spawns the one persistent CINDER game object after the first scene load, and again on any
    // later scene load that finds no CinderGame alive.
    public static class Bootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void RegisterSceneLoads()
        {
            // Unsubscribing first keeps the handler single even if this runs twice in one session.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // SpawnGame's own checks stop a second CINDER object when one survived the load.
            SpawnGame();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void EnsurePipeline()
        {
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void SpawnGame()
        {
            // The particle probe owns the process when enabled, so no game world is built
            // alongside it.
            if (ParticleTransparencyProbe.Enabled) return;
            if (UnityEngine.Object.FindAnyObjectByType<CinderGame>() != null) return;
            var go = new GameObject("CINDER");
            // Survives scene loads; the FindAnyObjectByType check above keeps later loads from
            // duplicating it.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<CinderGame>();
        }
    }
}
