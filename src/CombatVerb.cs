/*
 * Lists the five kinds of combat action a CombatHit records.
 */
namespace Cinder
{
    public enum CombatVerb
    {
        Ram,
        Clash,
        Bite,
        Coil,
        Crash
    }
}
