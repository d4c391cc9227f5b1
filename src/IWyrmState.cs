/*
 * Read-only view of a wyrm's head pose, speed, depth layer and meters, exertion, remaining life,
 * growth stage and vertical speed.
 */
namespace Cinder
{
    public interface IWyrmState
    {
        UnityEngine.Vector3 HeadPosition { get; }
        UnityEngine.Vector3 HeadForward { get; }
        float Speed01 { get; }
        DepthState Depth { get; }
        float DepthMeters { get; }
        float Exertion01 { get; }
        float LifeRemaining01 { get; }
        int GrowthStage { get; }
        float VerticalSpeed { get; }
    }
}
