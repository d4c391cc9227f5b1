// A stand-in for the Unity engine: GameObject, the holder of components, with activation, tags and layers.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset;          // a Resources template: not in the scene, never awake, Instantiate copies it
        internal bool m_DontDestroy;      // lives in the DontDestroyOnLoad scene
        string m_Tag = "Untagged";
        int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = false;
            foreach (var t in components) if (typeof(RectTransform).IsAssignableFrom(t) || Lifecycle.NeedsRectTransform(t)) rect = true;
            var tr = rect ? new RectTransform() : new Transform();
            tr.m_GameObject = this;
            m_Components.Add(tr);
            Registry.AddGameObject(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)m_Components[0];

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var g = this; g != null; )
                {
                    if (!g.m_ActiveSelf || g.m_IsAsset) return false;
                    var p = ((Transform)g.m_Components[0]).m_Parent;
                    g = p == null ? null : p.m_GameObject;
                }
                return !m_Destroyed;
            }
        }

        /// <summary>
        /// Any int is stored as the layer, unlike Unity, which accepts only layers 0 to 31 and logs
        /// an error for any other value.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any tag string is stored here, with null turned into Untagged, unlike Unity, which
        /// throws when the tag is not defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Lifecycle.PropagateActive(this, now);
        }

        internal void SetDontDestroy(bool value)
        {
            m_DontDestroy = value;
            foreach (var c in transform.m_Children) c.m_GameObject.SetDontDestroy(value);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
            if (typeof(RectTransform).IsAssignableFrom(componentType) || Lifecycle.NeedsRectTransform(componentType))
                EnsureRectTransform();
            if (typeof(Transform).IsAssignableFrom(componentType)) return transform;
            if (componentType.IsAbstract) { Debug.LogError("Cannot add component of abstract type " + componentType.Name); return null; }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true))
                foreach (var c in m_Components)
                    if (c.GetType() == componentType) return null;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1 })
                    if (req != null && !req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            var comp = Lifecycle.Create(componentType, this);
            m_Components.Add(comp);
            if (activeInHierarchy) Lifecycle.Activate(comp);
            return comp;
        }

        internal void EnsureRectTransform()
        {
            var old = transform;
            if (old is RectTransform) return;
            var rt = new RectTransform();
            rt.m_GameObject = this;
            rt.m_LocalPosition = old.m_LocalPosition; rt.m_LocalRotation = old.m_LocalRotation; rt.m_LocalScale = old.m_LocalScale;
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            old.m_Children.Clear();
            old.m_Parent = null;
            m_Components[0] = rt;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            var cs = m_Components;
            for (int i = 0; i < cs.Count; i++) if (type.IsInstanceOfType(cs[i])) return cs[i];
            return null;
        }
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in m_Components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var r = FindInChildren(transform, typeof(T), includeInactive);
            return r == null ? default : (T)(object)r;
        }
        static Component FindInChildren(Transform t, Type type, bool includeInactive)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return null;
            var c = go.GetComponent(type);
            if (c != null) return c;
            foreach (var child in t.m_Children)
            {
                c = FindInChildren(child, type, includeInactive);
                if (c != null) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(transform, includeInactive, list);
            return list.ToArray();
        }
        static void CollectInChildren<T>(Transform t, bool includeInactive, List<T> results)
        {
            var go = t.m_GameObject;
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_Components) if (c is T x) results.Add(x);
            foreach (var child in t.m_Children) CollectInChildren(child, includeInactive, results);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                var c = t.m_GameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.activeInHierarchy) continue;
                foreach (var c in t.m_GameObject.m_Components) if (c is T x) list.Add(x);
            }
            return list.ToArray();
        }

        // ---- messages ----
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (m_Destroyed || !activeInHierarchy) return;
            bool received = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour && !c.m_Destroyed && Messages.SendByName(c, methodName, value)) received = true;
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        // ---- finding (active objects only) ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var go in Registry.GameObjects.ToArray())
            {
                if (go.name != first || go.m_Destroyed || go.m_IsAsset) continue;
                if (slash >= 0 || name.StartsWith("/"))
                {
                    if (go.transform.m_Parent != null) continue;
                    if (slash >= 0)
                    {
                        var t = go.transform.Find(path.Substring(slash + 1));
                        if (t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                        continue;
                    }
                }
                if (go.activeInHierarchy) return go;
            }
            return null;
        }
        /// <summary>
        /// A tag that matches no object gives null here, even when the tag was never defined,
        /// unlike Unity, which throws for a tag missing from the project's tag list.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (var go in Registry.GameObjects.ToArray())
                if (go.m_Tag == tag && !go.m_Destroyed && !go.m_IsAsset && go.activeInHierarchy) return go;
            return null;
        }

        internal override void DestroyNow() => Lifecycle.DestroyGameObject(this);
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }
}
