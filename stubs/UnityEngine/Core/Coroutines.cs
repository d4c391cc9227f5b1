// A stand-in for the Unity engine: coroutines and the things they yield: null (the next frame, after Update),
// WaitForEndOfFrame, WaitForSecondsRealtime (a custom instruction), a nested IEnumerator, another Coroutine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done, m_EndOfFrame;
        internal int m_Frame;          // resume no earlier than this frame
        internal List<Coroutine> m_Waiters;
        internal Coroutine() { }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < m_Until) return true;
                m_Until = -1;
                return false;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> s_All = new List<Coroutine>();
        static bool s_InEndOfFrame;

        internal static void Reset() { s_All.Clear(); s_InEndOfFrame = false; }

        // Runs the routine to its first yield at once.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner };
            co.m_Stack.Push(routine);
            owner.m_Coroutines.Add(co);
            s_All.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co.m_Done) return;
            co.m_Done = true;
            co.m_Owner?.m_Coroutines.Remove(co);
        }

        // A finished coroutine resumes the ones that yielded it at once.
        static void Finish(Coroutine co)
        {
            Stop(co);
            var waiters = co.m_Waiters;
            co.m_Waiters = null;
            if (waiters != null)
                foreach (var w in waiters) if (!w.m_Done) Advance(w);
        }

        // A yielded IEnumerator runs inside the same coroutine (to its first yield at once); when it ends, its caller goes on.
        static void Advance(Coroutine co)
        {
            while (!co.m_Done)
            {
                var top = co.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Finish(co); return; }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.m_Stack.Push(nested); continue; }
                co.m_EndOfFrame = y is WaitForEndOfFrame;
                co.m_Frame = co.m_EndOfFrame && !s_InEndOfFrame ? Time.frameCount : Time.frameCount + 1;
                if (y is Coroutine other && !other.m_Done) { co.m_Frame = int.MaxValue; (other.m_Waiters ??= new List<Coroutine>()).Add(co); }
                return;
            }
        }

        // After Update: the coroutines that yielded null (or anything but WaitForEndOfFrame) in an earlier frame.
        internal static void RunFrame()
        {
            int frame = Time.frameCount;
            foreach (var co in s_All.ToArray())
                if (!co.m_Done && !co.m_EndOfFrame && co.m_Frame <= frame) Advance(co);
        }

        internal static void RunEndOfFrame()
        {
            s_InEndOfFrame = true;
            int frame = Time.frameCount;
            try
            {
                foreach (var co in s_All.ToArray())
                    if (!co.m_Done && co.m_EndOfFrame && co.m_Frame <= frame) Advance(co);
            }
            finally { s_InEndOfFrame = false; }
            s_All.RemoveAll(c => c.m_Done);
        }
    }
}
