// A stand-in for the Unity engine: scenes. There is one scene at a time (the game builds everything in code);
// LoadScene takes effect at the end of the frame: every root object not marked DontDestroyOnLoad is destroyed, statics
// stay, and sceneLoaded fires.
using System;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal string m_Name;
        public string name => m_Name;
    }

    public static class SceneManager
    {
        internal const string FirstSceneName = "Main";
        static Scene s_Active = new Scene { m_Name = FirstSceneName };
        static string s_Pending;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => s_Active;

        public static void LoadScene(string sceneName) => s_Pending = sceneName ?? s_Active.m_Name;

        internal static void Reset()
        {
            s_Active = new Scene { m_Name = FirstSceneName };
            s_Pending = null;
            sceneLoaded = null;   // as in a new process: a later Boot's start-up methods subscribe again
        }

        internal static void FireSceneLoaded()
        {
            var h = sceneLoaded;
            if (h == null) return;
            foreach (UnityAction<Scene, LoadSceneMode> d in h.GetInvocationList())
            {
                try { d(s_Active, LoadSceneMode.Single); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RunPendingLoad()
        {
            if (s_Pending == null) return;
            string name = s_Pending;
            s_Pending = null;
            foreach (var go in Object.Registry.GameObjects.ToArray())
                if (!go.m_Destroyed && !go.m_IsAsset && !go.m_DontDestroy && go.transform.m_Parent == null)
                    Object.DestroyImmediate(go);
            s_Active = new Scene { m_Name = name };
            FireSceneLoaded();
        }
    }
}
