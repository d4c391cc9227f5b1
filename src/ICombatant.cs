using UnityEngine;

namespace Cinder
{
    /// Head and body identity and kinematics shared by combat.
    /// ReceiveHit accepts any ICombatant; attacker identity lives on CombatHit.Attacker.
    public interface ICombatant
    {
        /// <summary>
        /// Shared head and body state, so combat can treat any fighter the same way.
        /// </summary>
        WyrmBody Body { get; }
        Vector3 HeadPosition { get; }
        Vector3 HeadForward { get; }
        float CombatScale { get; }
        DepthState Depth { get; }
        bool IsRamming { get; }
        bool IsBiting { get; }
        bool IsErupting { get; }
        bool IsAlive { get; }

        bool CanFight { get; }

        /// <summary>
        /// Passed by in reference to avoid copying the large struct.
        /// </summary>
        void ReceiveHit(in CombatHit hit);

        void SetCoilLock(bool held);
    }

    public interface IWyrmContactReceiver
    {
        void OnWyrmContact(WyrmContactManifold contact);
    }
}
