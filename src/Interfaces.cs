/*
 * Declares two contracts. The first covers what a wyrm controller exposes about its head, body,
 * depth and resources, plus the calls that feed, buff, bite, brace or strike it. The second covers
 * what a settlement system reports about its count and progress, plus its absorb, deposit and
 * build actions.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Cinder
{
    public interface IWyrmController
    {
        Vector3 HeadPosition { get; }
        Vector3 HeadForward { get; }
        float Speed01 { get; }
        bool IsAirborne { get; }
        DepthState Depth { get; }
        float HeatLevel01 { get; }
        float FoodAuraMeters { get; }
        float FireCapacity01 { get; }
        float LowestHeadHit { get; }
        void SetBodyChain(Vector3[] positions);
        bool TryTakeAussOffer();
        void GainFood(float amount);
        void GainCharge(float amount);
        void ApplyBuff(string buffName, float duration, float multiplier);
        void ApplyBite(float dose);
        bool TryRoarDrive(float minPower);
        void RegisterBraceForce(float force, Vector3 worldPosition);
        float ForceCushion();
        bool InForceCushionGrace();
        /// <summary>
        /// The collider argument is optional and defaults to null when a caller leaves it out.
        /// </summary>
        void RegisterClearanceStrike(Rigidbody target, Vector3 worldPosition, Vector3 velocity, float mass, Collider hitCollider = null);
        Vector3 MainBodyPosition { get; }
        Vector3 LegsPosition { get; }
        float BellyHeightAbove(float surfaceY, float lateralOffset);
    }

    public interface ISettlementSystem
    {
        int SettlementCount { get; }
        float HoardProgress01 { get; }
        float LairProgress01 { get; }
        void AbsorbNearby(Vector3 headPosition, float radius);
        void DepositHoard();
        void BuildLairPiece();
    }
}
