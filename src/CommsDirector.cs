using System.Collections.Generic;
using Cinder.Flow;
using UnityEngine;

namespace Cinder
{
    /// <summary>Arbitrates the crews' radio: one line on air at a time.</summary>
    ///
    /// <remarks>The director decides which waiting line is said and when; the narrator (CrewNarrator) decides
    /// which lines exist.</remarks>
    public static class CommsDirector
    {
        /// <summary>
        /// A silent gap after every line; Transmitting treats this tail as off air, but new lines
        /// still wait for it.
        /// </summary>
        const float Gap = 0.6f;
        /// <summary>A missed report lapses; the rest of a squad's exchange can still come later.</summary>
        const float RequestLifetime = 6f, ReportLifetime = 3f;

        /// <summary>
        /// -99 makes the first check of "quiet for more than 4 s" pass right away.
        /// </summary>
        public static float LastLineAt { get; private set; } = -99f;
        static float busyUntil;
        static int onAirUrgency;
        static CrewSiteVoice onAir;

        /// <summary>True while a line is on air.</summary>
        public static bool Transmitting => Time.time < busyUntil - Gap;

        /// <summary>One request to speak. Reach and relevance are decided later, in flight, against where the
        /// Wyrm is then.</summary>
        internal sealed class Pending
        {
            public CrewSiteVoice site, subject;
            public string state;
            public int urgency;
            public float notBefore, lifetime, reach;
            public bool preempt;
            public Pending follows;
            public bool spoken;

            /// <summary>-1 lets Speak pick the line from the pool; otherwise that line is played.</summary>
            public int index = -1;
        }
        static readonly List<Pending> pending = new();
        static readonly HashSet<CrewSiteVoice> sites = new();
        internal static HashSet<CrewSiteVoice> Sites => sites;

        internal static void Register(CrewSiteVoice site)
        {
            sites.Add(site);
            // The first site of a scene creates the driver and resets the narrator and the line
            // time; OnDestroy clears the driver so the next scene does this again.
            if (driver == null)
            {
                driver = new GameObject("Comms director").AddComponent<Driver>();
                CrewNarrator.Reset();
                LastLineAt = -99; wyrm = null;
            }
        }
        internal static void Unregister(CrewSiteVoice site)
        {
            sites.Remove(site);
            Cancel(site);
        }
        internal static void Cancel(CrewSiteVoice site) => pending.RemoveAll(r => r.site == site);

        internal static Pending Request(CrewSiteVoice site, string state, int urgency,
            float delay = 0, bool preempt = false, CrewSiteVoice subject = null,
            float lifetime = -1, int index = -1, Pending follows = null, float reach = -1)
        {
            if (site == null) return null;
            // A voice speaks for itself: its latest notice supersedes what it had waiting at no higher urgency.
            pending.RemoveAll(r => r.site == site && r.urgency <= urgency);
            var request = new Pending
            {
                site = site, subject = subject, state = state, urgency = urgency,
                notBefore = Time.time + delay, preempt = preempt,
                lifetime = lifetime > 0 ? lifetime : preempt ? ReportLifetime : RequestLifetime,
                index = index, follows = follows,
                reach = reach > 0 ? reach : CrewSiteVoice.AudibleCommsDistance
            };
            pending.Add(request);
            return request;
        }

        static Driver driver;
        static WyrmController wyrm;
        static float nextWyrmSearch;

        sealed class Driver : MonoBehaviour
        {
            void Update()
            {
                var now = Time.time;
                if (wyrm == null && now >= nextWyrmSearch)
                {
                    nextWyrmSearch = now + 1;
                    wyrm = FindAnyObjectByType<WyrmController>();
                }
                // The narrator only runs while the Wyrm is active and play is not blocked.
                if (wyrm != null && wyrm.enabled && !GameFlow.RunInputBlocked)
                    CrewNarrator.Tick(wyrm, sites);
                // A request expires by its lifetime counted from notBefore, not from when it was
                // made.
                pending.RemoveAll(r => r.site == null || now - r.notBefore > r.lifetime ||
                    // A follow-on cue speaks after what it follows, and does not come at all if
                    // what it follows was dropped unsaid.
                    (r.follows != null && !r.follows.spoken && !pending.Contains(r.follows)));
                if (pending.Count == 0) return;

                // With no Wyrm, distances are measured from the world origin.
                var head = wyrm != null ? wyrm.HeadPosition : Vector3.zero;
                Pending best = null;
                foreach (var r in pending)
                {
                    if (now < r.notBefore) continue;
                    if (r.follows != null && !r.follows.spoken) continue;
                    // Higher urgency wins; among equals, the site nearest the Wyrm.
                    if (best != null)
                    {
                        // A request of lower urgency is skipped; on a tie, only a strictly nearer
                        // site replaces the best so far.
                        if (r.urgency != best.urgency) { if (r.urgency < best.urgency) continue; }
                        else if ((r.site.Position - head).sqrMagnitude >=
                                 (best.site.Position - head).sqrMagnitude) continue;
                    }
                    best = r;
                }
                if (best == null) return;

                bool busy = now < busyUntil;
                // Only a preempting line of strictly higher urgency can break into a busy channel.
                if (busy && (!best.preempt || best.urgency <= onAirUrgency)) return;
                // The request is removed before the reach and stale checks, so a dropped line is
                // gone for good and any follow-on to it lapses on the next tick.
                pending.Remove(best);
                // Reach is judged when the line could actually be said.
                var gap = best.site.Position - head;
                // Reach is measured flat, ignoring height, so the Wyrm's depth does not count.
                gap.y = 0;
                if (gap.sqrMagnitude > best.reach * best.reach)
                {
                    Debug.Log($"[CrewAudio] t={now:F3} event=dropped-far site={best.site.name} cue={best.state}");
                    return;
                }
                // A held line is dropped once what it reports is no longer true.
                if (!CrewNarrator.StillTrue(best.state, best.subject))
                {
                    Debug.Log($"[CrewAudio] t={now:F3} event=dropped-stale site={best.site.name} cue={best.state}");
                    return;
                }
                // A preempting line cuts off the one on air instead of queueing behind it.
                if (busy && onAir != null) { onAir.StopTransmission(); busyUntil = now; }
                var spoken = best.site.Speak(best.state, best.subject, best.index);
                // When Speak returns 0 nothing plays, the channel stays free, and the request is
                // still gone.
                if (spoken > 0)
                {
                    busyUntil = now + spoken + Gap;
                    onAir = best.site; onAirUrgency = best.urgency;
                    LastLineAt = now;
                    best.spoken = true;
                }
            }

            void OnDestroy()
            {
                if (driver == this) driver = null;
                pending.Clear();
            }
        }
    }
}
