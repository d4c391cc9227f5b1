// A stand-in for the Unity engine: the player loop. Boot runs the game's [RuntimeInitializeOnLoadMethod] methods and
// loads the first scene; Step runs one frame; Run loops until Application.Quit (or `quit` on standard input).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EnginePlayer
    {
        // The behaviours with Update/LateUpdate/FixedUpdate, in [DefaultExecutionOrder] order, then creation order.
        static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Snapshot = Array.Empty<MonoBehaviour>();
        static bool s_SnapshotDirty;
        internal static readonly List<MonoBehaviour> s_PendingStart = new List<MonoBehaviour>();
        sealed class PendingDestroy { public Object Target; public double At; }
        static readonly List<PendingDestroy> s_Destroys = new List<PendingDestroy>();
        /// <summary>
        /// Equal orders fall back to m_InstanceID here, a fixed order where Unity promises none
        /// between scripts of equal execution order.
        /// </summary>
        static readonly Comparison<MonoBehaviour> s_ByOrder = (a, b) => a.m_Order != b.m_Order ? a.m_Order.CompareTo(b.m_Order) : a.m_InstanceID.CompareTo(b.m_InstanceID);

        internal static bool s_QuitRequested;
        internal static int s_ExitCode;
        internal static string[] s_Args = Array.Empty<string>();
        static bool s_Booted;

        // Overrides for Application.companyName/productName (null: the entry assembly's AssemblyCompany/AssemblyProduct).
        public static string CompanyName, ProductName;

        /// <summary>The player: boot, then frames until Application.Quit or `quit` on stdin; the exit code of Application.Quit.</summary>
        public static int Run(Assembly game, string[] args)
        {
            Boot(game, args);
            Input.StartReadingStdin();
            var clock = Stopwatch.StartNew();
            long frames = 0;
            while (!s_QuitRequested)
            {
                Step();
                frames++;
                if (!Application.isBatchMode && !s_QuitRequested)
                {
                    double ahead = frames * Time.FrameSeconds - clock.Elapsed.TotalSeconds;
                    if (ahead > 0.001) Thread.Sleep(TimeSpan.FromSeconds(ahead));
                    else if (ahead < -0.25) frames = (long)(clock.Elapsed.TotalSeconds / Time.FrameSeconds); // fell behind: don't race to catch up
                }
            }
            Shutdown();
            Console.Out.Flush();
            return s_ExitCode;
        }

        /// <summary>Start-up as the Unity player does it: RuntimeInitializeOnLoadMethods by load type, the first scene loads
        /// (sceneLoaded fires), then AfterSceneLoad.</summary>
        public static void Boot(Assembly game, string[] args)
        {
            if (s_Booted) Reset();
            s_Booted = true;
            s_Args = args ?? Array.Empty<string>();
            var methods = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            if (game != null)
            {
                Type[] types;
                try { types = game.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        foreach (RuntimeInitializeOnLoadMethodAttribute a in m.GetCustomAttributes(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                            if (m.GetParameters().Length == 0 && !m.ContainsGenericParameters) methods.Add((a.loadType, m));
            }
            void RunType(RuntimeInitializeLoadType lt)
            {
                foreach (var (t, m) in methods)
                    if (t == lt) Messages.Call(null, m);
            }
            RunType(RuntimeInitializeLoadType.SubsystemRegistration);
            RunType(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunType(RuntimeInitializeLoadType.BeforeSplashScreen);
            RunType(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.FireSceneLoaded();
            RunType(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame of the player loop.</summary>
        public static void Step()
        {
            Input.NewFrame();
            Time.Advance();
            if (Time.frameCount == 1) SendToAll(ms => ms.OnApplicationFocus, true);   // the window gains focus as the player starts
            RunStarts();

            // Fixed steps on the scaled clock.
            int steps = 0;
            float fdt = Time.fixedDeltaTime;
            // At most ten fixed steps a frame here, after which fixed time jumps to one step
            // behind frame time; Unity limits catch-up through Time.maximumDeltaTime instead.
            while (Time.s_FixedTime + fdt <= Time.s_Time + 1e-9 && steps < 10)
            {
                steps++;
                Time.s_FixedTime += fdt;
                Time.s_InFixedStep = true;
                try
                {
                    foreach (var mb in Snapshot())
                        if (mb.m_EnableCalled && !mb.m_Destroyed && mb.m_Started && mb.m_FixedUpdate != null) Call(mb.m_FixedUpdate);
                    foreach (var h in EngineHooks.FixedSteps.ToArray()) Call(() => h(fdt));
                }
                finally { Time.s_InFixedStep = false; }
            }
            if (steps == 10) Time.s_FixedTime = Math.Max(Time.s_FixedTime, Time.s_Time - fdt);

            RunStarts();
            foreach (var mb in Snapshot())
            {
                if (!mb.m_EnableCalled || mb.m_Destroyed || mb.m_Update == null) continue;
                if (!mb.m_Started) { StartOne(mb); if (!mb.m_EnableCalled || mb.m_Destroyed) continue; }
                Call(mb.m_Update);
            }
            Coroutines.RunFrame();
            float sdt = Time.deltaTime, udt = Time.unscaledDeltaTime;
            foreach (var h in EngineHooks.Frames.ToArray()) Call(() => h(sdt, udt));
            foreach (var mb in Snapshot())
                if (mb.m_EnableCalled && !mb.m_Destroyed && mb.m_Started && mb.m_LateUpdate != null) Call(mb.m_LateUpdate);
            foreach (var h in EngineHooks.Renders.ToArray()) Call(h);
            Coroutines.RunEndOfFrame();
            // Pending Destroy calls finish after the render hooks and end-of-frame coroutines
            // here, while Unity finishes them before rendering.
            RunDestroys();
            SceneManager.RunPendingLoad();
        }

        /// <summary>Destroys every object and resets the stand-in's clocks, scene, input, screen and loop, for in-process tests.</summary>
        public static void Reset()
        {
            foreach (var go in Object.Registry.GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) Call(() => Object.DestroyImmediate(go));
            Object.Registry.Clear();
            s_Behaviours.Clear(); s_Snapshot = Array.Empty<MonoBehaviour>(); s_SnapshotDirty = false;
            s_PendingStart.Clear(); s_Destroys.Clear();
            Coroutines.Reset();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            SceneManager.Reset();
            Resources.Reset();
            Application.Reset();
            s_QuitRequested = false; s_ExitCode = 0;
            s_Booted = false;
        }

        /// <summary>Types a line on the stand-in keyboard, as a line on standard input does (a KeyCode name, hold K, release K, quit).</summary>
        public static void Feed(string line) => Input.Enqueue(line);

        // OnApplicationQuit, then every object is destroyed (OnDisable, OnDestroy), as when the Unity player closes.
        internal static void Shutdown()
        {
            SendToAll(ms => ms.OnApplicationQuit, null);
            foreach (var go in Object.Registry.GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) Call(() => Object.DestroyImmediate(go));
        }

        static void SendToAll(Func<MessageSet, MethodInfo> message, object arg)
        {
            foreach (var go in Object.Registry.GameObjects.ToArray())
            {
                if (go.m_Destroyed || !go.activeInHierarchy) continue;
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        var m = message(Messages.Get(mb.GetType()));
                        if (m != null) Messages.Call(mb, m, arg == null ? null : new[] { arg });
                    }
            }
        }

        internal static void Register(MonoBehaviour mb)
        {
            if (mb.m_Registered) return;
            mb.m_Registered = true;
            var ms = Messages.Get(mb.GetType());
            mb.m_Order = ms.Order;
            mb.m_Update = Messages.MakeAction(mb, ms.Update);
            mb.m_LateUpdate = Messages.MakeAction(mb, ms.LateUpdate);
            mb.m_FixedUpdate = Messages.MakeAction(mb, ms.FixedUpdate);
            if (mb.m_Update == null && mb.m_LateUpdate == null && mb.m_FixedUpdate == null) return;
            int i = s_Behaviours.Count;
            while (i > 0 && s_ByOrder(s_Behaviours[i - 1], mb) > 0) i--;
            s_Behaviours.Insert(i, mb);
            s_SnapshotDirty = true;
        }

        static MonoBehaviour[] Snapshot()
        {
            if (s_SnapshotDirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Snapshot = s_Behaviours.ToArray();
                s_SnapshotDirty = false;
            }
            return s_Snapshot;
        }

        internal static void BehaviourDestroyed() => s_SnapshotDirty = true;

        static void RunStarts()
        {
            while (s_PendingStart.Count > 0)
            {
                var batch = s_PendingStart.ToArray();
                s_PendingStart.Clear();
                Array.Sort(batch, s_ByOrder);
                foreach (var mb in batch)
                {
                    if (mb.m_Started || mb.m_Destroyed) continue;
                    if (!mb.m_EnableCalled) continue;   // re-queued by its next OnEnable
                    StartOne(mb);
                }
            }
        }

        static void StartOne(MonoBehaviour mb)
        {
            mb.m_Started = true;
            var start = Messages.Get(mb.GetType()).Start;
            if (start == null) return;
            var r = Messages.Call(mb, start);
            if (r is System.Collections.IEnumerator e && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy) Coroutines.Start(mb, e);
        }

        internal static void ScheduleDestroy(Object obj, float t)
        {
            foreach (var d in s_Destroys)
                if (ReferenceEquals(d.Target, obj)) { d.At = Math.Min(d.At, Time.timeAsDouble + t); return; }
            s_Destroys.Add(new PendingDestroy { Target = obj, At = t <= 0 ? double.NegativeInfinity : Time.timeAsDouble + t });
        }

        static void RunDestroys()
        {
            for (int pass = 0; pass < 8 && s_Destroys.Count > 0; pass++)
            {
                double now = Time.timeAsDouble;
                var due = s_Destroys.Where(d => d.At <= now).ToArray();
                if (due.Length == 0) break;
                s_Destroys.RemoveAll(d => d.At <= now);
                foreach (var d in due)
                    if (d.Target) Call(d.Target.DestroyNow);
            }
            s_Destroys.RemoveAll(d => !d.Target);
        }

        static void Call(Action a)
        {
            try { a(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
