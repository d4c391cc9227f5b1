/*
 * Declares three enums nested in BenchDriver: the action steps it names (ending with Complete), a
 * two-state dive cycle, and a stage that runs from waiting for the world through running to
 * finished.
 */
using UnityEngine;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        enum ActionPhase
        {
            HardLeft,
            HardRight,
            Thrash,
            ChargeRun,
            Erupt1,
            WaitLanding1,
            SeekRock,
            ApproachRock,
            Erupt2,
            WaitLanding2,
            Complete
        }

        enum DivePhase
        {
            Diving,
            Waiting
        }

        enum Stage
        {
            WaitForWorld,
            Running,
            Finished
        }
    }
}
