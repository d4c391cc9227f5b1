/*
 * Keeps a process-wide list of registered transforms, each with a period, jitter, loudness and
 * tint (white by default), and answers nearest-N queries against it. Register appends without
 * checking for duplicates. GetNearest fills a caller-owned array in ascending squared distance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    public static class WorldRegistry
    {
        public struct Contact
        {
            public Transform T;
            public float Period, Jitter, Loudness;
            public Color Tint;
        }
        private static readonly List<Contact> _contacts = new(16);
        public static void Register(Transform t, float period, float jitter, float loudness, Color tint) =>
            _contacts.Add(new Contact { T = t, Period = period, Jitter = jitter, Loudness = loudness, Tint = tint });
        public static void Register(Transform t, float period, float jitter, float loudness) => Register(t, period, jitter, loudness, Color.white);
        public static void Unregister(Transform t)
        {
            // Removes only the last matching entry, so a transform registered twice needs two
            // calls.
            for (int i = _contacts.Count - 1; i >= 0; i--)
                if (_contacts[i].T == t) { _contacts.RemoveAt(i); return; }
        }
        public static int GetNearest(Vector3 from, int count, Contact[] results)
        {
            int n = 0;
            for (int i = 0; i < _contacts.Count; i++)
            {
                Contact c = _contacts[i];
                // Destroyed transforms are skipped here but stay in the list until unregistered.
                if (!c.T) continue;
                float d = (c.T.position - from).sqrMagnitude;
                if (n < count)
                {
                    int j = n++;
                    while (j > 0 && (results[j - 1].T.position - from).sqrMagnitude > d) { results[j] = results[j - 1]; j--; }
                    results[j] = c;
                }
                else if (n > 0 && d < (results[n - 1].T.position - from).sqrMagnitude)
                {
                    int j = n - 1;
                    while (j > 0 && (results[j - 1].T.position - from).sqrMagnitude > d) { results[j] = results[j - 1]; j--; }
                    results[j] = c;
                }
            }
            return n;
        }
    }
}
