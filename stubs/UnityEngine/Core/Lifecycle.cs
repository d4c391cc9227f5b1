// A stand-in for the Unity engine: the life of components (Awake, OnEnable, OnDisable, OnDestroy), the message
// methods found by name on the script's class and its bases (private or public), and Instantiate's deep copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    internal sealed class MessageSet
    {
        public MethodInfo Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy,
            OnApplicationQuit, OnApplicationFocus;
        public int Order;
    }

    internal static class Messages
    {
        static readonly Dictionary<Type, MessageSet> s_Sets = new Dictionary<Type, MessageSet>();
        static readonly Dictionary<(Type, string), MethodInfo[]> s_ByName = new Dictionary<(Type, string), MethodInfo[]>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MessageSet Get(Type t)
        {
            if (s_Sets.TryGetValue(t, out var s)) return s;
            s = new MessageSet
            {
                Awake = Find(t, "Awake"), Start = Find(t, "Start"), Update = Find(t, "Update"), LateUpdate = Find(t, "LateUpdate"),
                FixedUpdate = Find(t, "FixedUpdate"), OnEnable = Find(t, "OnEnable"), OnDisable = Find(t, "OnDisable"),
                OnDestroy = Find(t, "OnDestroy"), OnApplicationQuit = Find(t, "OnApplicationQuit"),
                OnApplicationFocus = Find(t, "OnApplicationFocus", 1),
            };
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(t, typeof(DefaultExecutionOrder), true);
            s.Order = order?.order ?? 0;
            s_Sets[t] = s;
            return s;
        }

        // The message as Unity finds it: the most derived class that declares a method of that name and arity.
        static MethodInfo Find(Type t, string name, int arity = 0)
        {
            for (; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(Flags))
                    if (m.Name == name && m.GetParameters().Length == arity && !m.IsGenericMethodDefinition) return m;
            return null;
        }

        internal static MethodInfo[] ByName(Type t, string name)
        {
            if (s_ByName.TryGetValue((t, name), out var r)) return r;
            var found = new List<MethodInfo>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType)
            {
                foreach (var m in b.GetMethods(Flags))
                    if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition) { found.Add(m); break; }
                if (found.Count > 0) break;
            }
            return s_ByName[(t, name)] = found.ToArray();
        }

        internal static bool SendByName(object target, string name, object value)
        {
            var ms = ByName(target.GetType(), name);
            if (ms.Length == 0) return false;
            var m = ms[0];
            Call(target, m, m.GetParameters().Length == 1 ? new[] { value } : null);
            return true;
        }

        // Calls a message; an exception is logged and the caller goes on, as Unity does.
        internal static object Call(object target, MethodInfo m, object[] args = null)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static Action MakeAction(object target, MethodInfo m)
        {
            if (m == null) return null;
            if (m.ReturnType == typeof(void)) return (Action)Delegate.CreateDelegate(typeof(Action), target, m);
            return () => { try { m.Invoke(target, null); } catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); } };
        }
    }

    internal static class Lifecycle
    {
        [ThreadStatic] internal static GameObject s_Constructing;

        static readonly Dictionary<Type, bool> s_NeedsRect = new Dictionary<Type, bool>();
        // UI components live on a RectTransform: adding a Canvas or a Graphic (or anything requiring a RectTransform) gives the object one.
        internal static bool NeedsRectTransform(Type t)
        {
            if (s_NeedsRect.TryGetValue(t, out var r)) return r;
            r = false;
            for (var b = t; b != null && !r; b = b.BaseType)
                if (b.FullName == "UnityEngine.Canvas" || b.FullName == "UnityEngine.UI.Graphic") r = true;
            foreach (RequireComponent rc in t.GetCustomAttributes(typeof(RequireComponent), true))
                if (rc.m_Type0 == typeof(RectTransform) || rc.m_Type1 == typeof(RectTransform)) r = true;
            return s_NeedsRect[t] = r;
        }

        internal static Component Create(Type type, GameObject go)
        {
            var prev = s_Constructing;
            s_Constructing = go;
            Component c;
            try { c = (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); throw; }
            finally { s_Constructing = prev; }
            c.m_GameObject = go;
            if (c is MonoBehaviour mb) EnginePlayer.Register(mb);
            return c;
        }

        // The object became live (its GameObject active): Awake once, then OnEnable when enabled.
        internal static void Activate(Component c)
        {
            if (c.m_Destroyed || c is Transform || !c.m_GameObject.activeInHierarchy) return;
            var ms = Messages.Get(c.GetType());
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Messages.Call(c, ms.Awake);
                if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            }
            if (c.m_EnableCalled || (c is Behaviour b && !b.m_Enabled)) return;
            c.m_EnableCalled = true;
            if (c is MonoBehaviour mb && !mb.m_Started) EnginePlayer.s_PendingStart.Add(mb);
            Messages.Call(c, ms.OnEnable);
        }

        internal static void Deactivate(Component c)
        {
            if (!c.m_EnableCalled) return;
            c.m_EnableCalled = false;
            Messages.Call(c, Messages.Get(c.GetType()).OnDisable);
        }

        internal static void PropagateActive(GameObject go, bool now)
        {
            foreach (var c in go.m_Components.ToArray())
            {
                if (now) Activate(c);
                else
                {
                    Deactivate(c);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf && !child.m_Destroyed) PropagateActive(child.m_GameObject, now);
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            Deactivate(c);
            if (c is MonoBehaviour mb) mb.StopAllCoroutines();
            if (c.m_Awoken) Messages.Call(c, Messages.Get(c.GetType()).OnDestroy);
            c.m_GameObject?.m_Components.Remove(c);
            c.m_Destroyed = true;
            EnginePlayer.BehaviourDestroyed();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            var all = new List<GameObject>();
            Collect(go.transform, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                {
                    Deactivate(c);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            foreach (var g in all)
            {
                foreach (var c in g.m_Components.ToArray())
                {
                    if (c.m_Destroyed) continue;
                    if (c.m_Awoken) Messages.Call(c, Messages.Get(c.GetType()).OnDestroy);
                    c.m_Destroyed = true;
                }
                g.m_Destroyed = true;
                Object.Registry.RemovedGameObject();
            }
            EnginePlayer.BehaviourDestroyed();
            var t = go.transform;
            if (t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
        }

        static void Collect(Transform t, List<GameObject> all)
        {
            all.Add(t.m_GameObject);
            foreach (var c in t.m_Children) Collect(c, all);
        }
    }

    // Instantiate of a GameObject hierarchy: new GameObjects, each component copied field by field, with references
    // to objects inside the copied hierarchy pointed at their copies; then Awake/OnEnable as for AddComponent.
    internal static class Cloning
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldStays, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var comps = new List<Component>();
            var root = CloneGameObject(original, map, comps);
            root.name = original.name + "(Clone)";
            foreach (var c in comps) Remap(c, map);
            foreach (var c in comps) { try { c.OnCloned(); } catch (Exception e) { Debug.LogException(e); } }

            // In world space the copy takes the original's world placement; otherwise its local one under the parent.
            var rt = root.transform;
            var ot = original.transform;
            if (worldStays && (parent != null || ot.m_Parent != null))
            {
                Vector3 p = ot.position, s = ot.lossyScale; Quaternion q = ot.rotation;
                if (parent != null) rt.SetParentRaw(parent, false);
                rt.position = p; rt.rotation = q;
                if (parent == null) rt.localScale = s;
            }
            else if (parent != null) rt.SetParentRaw(parent, false);
            if (parent != null && parent.m_GameObject.m_DontDestroy) root.SetDontDestroy(true);
            if (root.activeInHierarchy) Lifecycle.PropagateActive(root, true);
            return root;
        }

        static GameObject CloneGameObject(GameObject o, Dictionary<object, object> map, List<Component> comps)
        {
            var g = new GameObject(o.name);
            map[o] = g;
            g.m_ActiveSelf = o.m_ActiveSelf;
            g.layer = o.layer; g.tag = o.tag; g.hideFlags = o.hideFlags;
            if (o.transform is RectTransform) g.EnsureRectTransform();
            g.transform.CopyFrom(o.transform);
            map[o.transform] = g.transform;
            foreach (var c in o.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)c.CloneRaw();
                copy.m_GameObject = g;
                copy.m_Awoken = false; copy.m_EnableCalled = false;
                if (copy is MonoBehaviour mb)
                {
                    mb.m_Started = false;
                    mb.m_Update = mb.m_LateUpdate = mb.m_FixedUpdate = null;
                    mb.ResetCoroutines();
                    EnginePlayer.Register(mb);
                }
                g.m_Components.Add(copy);
                map[c] = copy;
                comps.Add(copy);
            }
            foreach (var child in o.transform.m_Children)
            {
                var cc = CloneGameObject(child.m_GameObject, map, comps);
                cc.transform.SetParentRaw(g.transform, false);
            }
            return g;
        }

        static FieldInfo[] FieldsOf(Type t)
        {
            if (s_Fields.TryGetValue(t, out var f)) return f;
            var list = new List<FieldInfo>();
            for (var b = t; b != null && b != typeof(MonoBehaviour) && b != typeof(Behaviour) && b != typeof(Component) && b != typeof(Object); b = b.BaseType)
                foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!fi.FieldType.IsValueType || !fi.FieldType.IsPrimitive) list.Add(fi);
            return s_Fields[t] = list.ToArray();
        }

        static void Remap(Component c, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(c.GetType()))
            {
                if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                var v = f.GetValue(c);
                if (v == null || f.FieldType.IsValueType) continue;
                var nv = RemapValue(v, map);
                if (!ReferenceEquals(nv, v)) f.SetValue(c, nv);
            }
        }

        static object RemapValue(object v, Dictionary<object, object> map)
        {
            if (v is Object)
                return map.TryGetValue(v, out var m) ? m : v;
            if (v is Array a && a.Rank == 1)
            {
                var copy = (Array)a.Clone();
                if (!a.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object o && map.TryGetValue(o, out var m2)) copy.SetValue(m2, i);
                return copy;
            }
            var vt = v.GetType();
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(vt, v);
                if (!vt.GetGenericArguments()[0].IsValueType)
                    for (int i = 0; i < copy.Count; i++)
                        if (copy[i] is Object o && map.TryGetValue(o, out var m3)) copy[i] = m3;
                return copy;
            }
            // Any other reference, such as a nested serializable class instance, is returned
            // unchanged, so the copy shares that object with the original. Unity's Instantiate
            // copies through serialization instead, so a serialized nested class gets an instance
            // of its own.
            return v;
        }
    }

    public partial class Object
    {
        internal Object CloneRaw()
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // runs no constructor or field initializer. Unity's Instantiate copies only serialized
            // fields, so the others keep the values the new component's initializers give them.
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
            copy.m_Destroyed = false;
            return copy;
        }
    }

    public partial class MonoBehaviour
    {
        internal void ResetCoroutines() { m_Coroutines = new List<Coroutine>(); m_Registered = false; }
    }
}
