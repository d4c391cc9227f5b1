// A stand-in for the Unity engine: ScriptableObject (data objects made with CreateInstance; Awake and OnEnable run
// on creation, OnDisable and OnDestroy on Destroy) and TextAsset (a file's text and bytes).
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so;
            try { so = (ScriptableObject)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw(); throw; }
            Registry.AddLoose(so);
            var ms = Messages.Get(type);
            Messages.Call(so, ms.Awake);
            Messages.Call(so, ms.OnEnable);
            return so;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            var ms = Messages.Get(GetType());
            Messages.Call(this, ms.OnDisable);
            Messages.Call(this, ms.OnDestroy);
            m_Destroyed = true;
        }
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        string m_Text;
        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Text = text ?? ""; m_Bytes = Encoding.UTF8.GetBytes(m_Text); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text => m_Text ??= DecodeText(m_Bytes);
        public byte[] bytes => m_Bytes;

        static string DecodeText(byte[] b)
        {
            int skip = b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(b, skip, b.Length - skip);
        }
    }
}
