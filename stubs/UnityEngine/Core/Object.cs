// A stand-in for the Unity engine: Object, the base of everything the engine owns: instance ids, names,
// the "fake null" of destroyed objects, Destroy, Instantiate and the Find functions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }

    public partial class Object
    {
        static int s_NextId;
        internal int m_InstanceID;
        internal bool m_Destroyed;
        string m_Name = "";

        /// <summary>
        /// Instance ids here count up from 1 for each object in the order it is made; Unity gives
        /// objects made at runtime negative ids, so sorting by id can order them differently.
        /// </summary>
        public Object() { m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId); }

        public virtual string name { get => m_Name; set => m_Name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => !this ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);

        // Called on the copy after Instantiate made it: a subclass gives the copy its own arrays and lists here.
        protected internal virtual void OnCloned() { }

        // Called once when the object is destroyed (after the OnDisable/OnDestroy messages of components).
        internal virtual void DestroyNow() { m_Destroyed = true; }

        // ---- Destroy ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EnginePlayer.ScheduleDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // A child, or a component on a child, marks its whole root here without any message;
            // Unity logs a warning that DontDestroyOnLoad only works for root GameObjects or
            // components on root GameObjects.
            go.transform.root.gameObject.SetDontDestroy(true);
        }

        // ---- Find ----
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindFirstObjectByType<T>() where T : Object => FindFirstObjectByType<T>(FindObjectsInactive.Exclude);
        static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object
        {
            foreach (var o in Registry.Enumerate(typeof(T), inactive == FindObjectsInactive.Include)) return (T)o;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Registry.Enumerate(typeof(T), inactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return list.ToArray();
        }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        public static Object Instantiate(Object original) => Clone(original, null, true);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
            => Clone(original, parent, instantiateInWorldSpace);

        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                var copy = original.CloneRaw();
                copy.m_Name = original.m_Name + "(Clone)";
                copy.OnCloned();
                Registry.AddLoose(copy);
                return copy;
            }
            var clone = Cloning.CloneHierarchy(go, parent, worldStays, out var map);
            if (original is Component c) return (Object)map[c];
            return clone;
        }

        // Every GameObject (the Find functions search their components), and the ScriptableObjects made.
        internal static class Registry
        {
            internal static readonly List<GameObject> GameObjects = new List<GameObject>();
            internal static readonly List<WeakReference<Object>> Loose = new List<WeakReference<Object>>();
            static int s_DeadGameObjects;

            internal static void AddGameObject(GameObject go) => GameObjects.Add(go);
            internal static void RemovedGameObject()
            {
                if (++s_DeadGameObjects > 64 && s_DeadGameObjects > GameObjects.Count / 2)
                {
                    GameObjects.RemoveAll(g => g.m_Destroyed);
                    s_DeadGameObjects = 0;
                }
            }
            internal static void AddLoose(Object o)
            {
                if (o is ScriptableObject) Loose.Add(new WeakReference<Object>(o));
            }
            internal static void Clear() { GameObjects.Clear(); Loose.Clear(); s_DeadGameObjects = 0; }

            internal static IEnumerable<Object> Enumerate(Type type, bool includeInactive)
            {
                if (typeof(GameObject).IsAssignableFrom(type))
                {
                    for (int i = 0; i < GameObjects.Count; i++)
                    {
                        var go = GameObjects[i];
                        if (!go.m_Destroyed && !go.m_IsAsset && (includeInactive || go.activeInHierarchy)) yield return go;
                    }
                    yield break;
                }
                if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
                {
                    for (int i = 0; i < GameObjects.Count; i++)
                    {
                        var go = GameObjects[i];
                        if (go.m_Destroyed || go.m_IsAsset) continue;
                        var cs = go.m_Components;
                        for (int k = 0; k < cs.Count; k++)
                        {
                            if (cs[k].m_Destroyed || !type.IsInstanceOfType(cs[k])) continue;
                            if (!includeInactive && !go.activeInHierarchy) break;
                            yield return cs[k];
                        }
                    }
                    if (!type.IsInterface) yield break;
                }
                foreach (var w in Loose.ToArray())
                    if (w.TryGetTarget(out var o) && !o.m_Destroyed && type.IsInstanceOfType(o)) yield return o;
            }
        }
    }
}
