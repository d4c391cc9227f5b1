// A stand-in for the Unity engine: Gradient with its colour and alpha keys, evaluated by blending the keys around a time.
using System;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>
    /// Unity's Gradient also has a fixed or blend mode and colorKeys and alphaKeys properties. This
    /// stub only blends and exposes keys through SetKeys.
    /// </summary>
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = Sorted(colorKeys, k => k.time);
            m_AlphaKeys = Sorted(alphaKeys, k => k.time);
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = keys == null ? new T[0] : (T[])keys.Clone();
            Array.Sort(copy, (a, b) => time(a).CompareTo(time(b)));
            return copy;
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = Segment(m_ColorKeys.Length, j => m_ColorKeys[j].time, time, out float t);
                c = Color.LerpUnclamped(m_ColorKeys[i].color, m_ColorKeys[Math.Min(i + 1, m_ColorKeys.Length - 1)].color, t);
            }
            float a = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = Segment(m_AlphaKeys.Length, j => m_AlphaKeys[j].time, time, out float t);
                a = Mathf.LerpUnclamped(m_AlphaKeys[i].alpha, m_AlphaKeys[Math.Min(i + 1, m_AlphaKeys.Length - 1)].alpha, t);
            }
            c.a = a;
            return c;
        }

        // The key before the time and how far the time lies towards the next key.
        static int Segment(int count, Func<int, float> keyTime, float time, out float t)
        {
            t = 0f;
            if (time <= keyTime(0)) return 0;
            if (time >= keyTime(count - 1)) return count - 1;
            int i = 0;
            while (keyTime(i + 1) < time) i++;
            float span = keyTime(i + 1) - keyTime(i);
            t = span > 0f ? (time - keyTime(i)) / span : 1f;
            return i;
        }
    }
}
