/*
 * One combat contact between attacker and victim: verb, body zone and ring struck, life seconds,
 * segments torn, origin point, impulse and knockback.
 */
using UnityEngine;

namespace Cinder
{
    public struct CombatHit
    {
        public CombatVerb Verb;
        public BodyZone Zone;
        public int Ring;
        public float LifeSeconds;
        public int SegmentsTorn;
        public Vector3 From;
        public float Impulse01;
        public float KnockbackSpeed;
        public ICombatant Attacker;
        public ICombatant Victim;
    }
}
