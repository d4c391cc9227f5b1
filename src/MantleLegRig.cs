/*
 * Finds the four legs of a rig model by joint name and checks their authored shape. It then places
 * each sole on a target point by solving hip roll, hip pitch, knee, ankle and foot roll from
 * two-link geometry. TryBind must succeed first, because it records each leg's segment lengths,
 * actuator anchors and rest sole. TrySetFeet solves all four legs into a pose buffer before
 * touching any transform, so a false return leaves every leg as it was. After the joints are set,
 * each knee actuator's barrel and rod are aimed at each other.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Cinder
{
    /// <summary>Binds the four legs of the Mantle model by their joint names and solves each
    /// leg's joints, and its knee actuator, to put the sole on a target point.</summary>
    public sealed class MantleLegRig
    {
        public const int LegCount = 4;
        /// <summary>
        /// Distance from the foot-roll joint down to the sole, in model units; when solving, it is
        /// scaled by the root's lossy y scale.
        /// </summary>
        public const float SoleOffset = .32f;

        sealed class Leg
        {
            public Transform root, roll, hip, knee, ankle, foot, barrel, rod;
            public Vector3 upperAnchor, lowerAnchor, restSole;
            public float upperLength, lowerLength, barrelRightSign, rodRightSign;
        }
        readonly Leg[] _legs = new Leg[LegCount];
        /// <summary>
        /// Leg indices follow this order, and every per-leg array passed in or returned uses the
        /// same order.
        /// </summary>
        static readonly string[] Names = { "Leg_L_Front", "Leg_R_Rear", "Leg_R_Front", "Leg_L_Rear" };
        /// <summary>
        /// Scratch buffer that the first pass of TrySetFeet fills and the second pass applies.
        /// </summary>
        readonly Pose[] _poses = new Pose[LegCount];
        struct Pose { public float roll, pitch, knee, ankle, foot; }
        private MantleLegRig() { }

        public static bool TryBind(Transform model, out MantleLegRig result)
        {
            result = null;
            var transforms = model.GetComponentsInChildren<Transform>(true);
            var rig = new MantleLegRig();
            for (int i = 0; i < LegCount; i++)
            {
                string prefix = Names[i];
                // SingleOrDefault throws if two transforms share the name; if none matches it
                // returns null, which fails the bind below.
                Transform Find(string suffix) { return transforms.SingleOrDefault(t => t.name == prefix + suffix); }
                var leg = new Leg { root = Find(""), roll = Find("__HipRoll"), hip = Find("__MantleHip"), knee = Find("__MantleKnee"), ankle = Find("__MantleAnkle"), foot = Find("__FootRoll"), barrel = Find("__KneeActuatorBarrel"), rod = Find("__KneeActuatorRod") };
                if (leg.root == null || leg.roll == null || leg.hip == null || leg.knee == null || leg.ankle == null || leg.foot == null || leg.barrel == null || leg.rod == null) return false;
                if (leg.hip.parent != leg.roll || leg.knee.parent != leg.hip || leg.ankle.parent != leg.knee || leg.foot.parent != leg.ankle) return false;
                leg.upperLength = leg.knee.localPosition.magnitude;
                leg.lowerLength = leg.ankle.localPosition.magnitude;
                // The solver assumes each segment hangs straight down its parent's local y with
                // fixed lengths of 1.3 and 1.35, so any other authoring fails the bind.
                if (Vector3.Distance(leg.knee.localPosition, Vector3.down * leg.upperLength) > .0001f || Vector3.Distance(leg.ankle.localPosition, Vector3.down * leg.lowerLength) > .0001f || Mathf.Abs(leg.upperLength - 1.3f) > .001f || Mathf.Abs(leg.lowerLength - 1.35f) > .001f) return false;
                // The barrel end is kept in hip space and the rod end in knee space, so each
                // follows its joint when rotated.
                leg.upperAnchor = leg.hip.InverseTransformPoint(leg.barrel.position);
                leg.lowerAnchor = leg.knee.InverseTransformPoint(leg.rod.position);
                // The sole at rest, in model space.
                leg.restSole = model.InverseTransformPoint(leg.foot.TransformPoint(Vector3.down * SoleOffset));
                Vector3 authoredAxis = (leg.rod.position - leg.barrel.position).normalized;
                // Each actuator half must point along the barrel-to-rod line, with its right axis
                // parallel or antiparallel to the hip's; the sign is kept so Align restores that
                // side.
                if (Vector3.Dot(leg.barrel.up, authoredAxis) < .999f || Vector3.Dot(leg.rod.up, -authoredAxis) < .999f || Mathf.Abs(Vector3.Dot(leg.barrel.right, leg.hip.right)) < .999f || Mathf.Abs(Vector3.Dot(leg.rod.right, leg.hip.right)) < .999f) return false;
                leg.barrelRightSign = Mathf.Sign(Vector3.Dot(leg.barrel.right, leg.hip.right));
                leg.rodRightSign = Mathf.Sign(Vector3.Dot(leg.rod.right, leg.hip.right));
                rig._legs[i] = leg;
            }
            result = rig;
            return true;
        }

        public Vector3 RestSoleLocal(int index) { return _legs[index].restSole; }
        public Vector3 SoleWorld(int index) { return _legs[index].foot.TransformPoint(Vector3.down * SoleOffset); }
        public Vector3 SoleNormal(int index) { return _legs[index].foot.up; }

        public bool TrySetFeet(Vector3[] targets, Vector3[] normals = null)
        {
            // Wrong array lengths throw, while an unreachable target only returns false.
            if (targets == null || targets.Length != LegCount || (normals != null && normals.Length != LegCount)) throw new ArgumentException("Mantle requires four foot targets and, when supplied, four normals.");
            for (int i = 0; i < LegCount; i++)
            {
                var leg = _legs[i]; var normal = normals == null ? leg.root.up : normals[i].normalized;
                if (normal.sqrMagnitude < .99f || !Finite(targets[i]) || !Finite(normal)) return false;
                // The axle is the foot joint, one scaled sole offset above the target along the
                // normal. The vector h holds that point relative to the hip roll pivot in root
                // space, and r remaps it into the solver's axes.
                Vector3 axle = targets[i] + normal * (SoleOffset * leg.root.lossyScale.y), h = leg.root.InverseTransformPoint(axle) - leg.roll.localPosition;
                Vector3 r = new Vector3(-h.x, -h.z, h.y); float roll = Mathf.Atan2(-r.x, -r.z);
                float hoz = -Mathf.Sqrt(r.x * r.x + r.z * r.z);
                // Law of cosines for the knee bend. A straight leg at 2.65 gives (7.0225 - 1.69 -
                // 1.8225) / 3.51 = 1, which is rejected, as is any target out of reach or fully
                // folded.
                float cos = (r.sqrMagnitude - leg.upperLength * leg.upperLength - leg.lowerLength * leg.lowerLength) / (2f * leg.upperLength * leg.lowerLength);
                if (!float.IsFinite(cos) || cos <= -1f || cos >= 1f) return false;
                float theta = Mathf.Acos(cos);
                // Barrel-to-rod span with the knee bent by theta about x. It must lie between 0.9
                // and 1.52, as the two bounds subtracted from 1.6 allow.
                Vector3 upper = Vector3.down * leg.upperLength + Quaternion.AngleAxis(theta * Mathf.Rad2Deg, Vector3.right) * leg.lowerAnchor - leg.upperAnchor;
                if (1.6f - upper.magnitude < .08f || 1.6f - upper.magnitude > .7f) return false;
                // Hip pitch aims at the axle, less the angle that the bent lower segment adds.
                float pitch = Mathf.Atan2(r.y, -hoz) - Mathf.Atan2(leg.lowerLength * Mathf.Sin(theta), leg.upperLength + leg.lowerLength * Mathf.Cos(theta));
                // The normal is taken into root space with the roll undone; if it then points
                // downward, the foot cannot meet it.
                Vector3 up = leg.root.InverseTransformDirection(normal), beforeRoll = Quaternion.AngleAxis(-roll * Mathf.Rad2Deg, Vector3.forward) * up;
                if (beforeRoll.y <= 0f) return false;
                float sideTilt = -Mathf.Asin(Mathf.Clamp(beforeRoll.x, -1f, 1f));
                float forwardTilt = Mathf.Atan2(beforeRoll.z, beforeRoll.y);
                // The ankle cancels hip pitch and knee bend and adds the forward tilt, so the
                // foot's plane follows the normal.
                _poses[i] = new Pose { roll = roll * Mathf.Rad2Deg, pitch = pitch * Mathf.Rad2Deg, knee = theta * Mathf.Rad2Deg, ankle = (-pitch - theta + forwardTilt) * Mathf.Rad2Deg, foot = sideTilt * Mathf.Rad2Deg };
            }
            for (int i = 0; i < LegCount; i++)
            {
                var leg = _legs[i]; var pose = _poses[i];
                leg.roll.localRotation = Quaternion.AngleAxis(pose.roll, Vector3.forward);
                leg.hip.localRotation = Quaternion.AngleAxis(pose.pitch, Vector3.right);
                leg.knee.localRotation = Quaternion.AngleAxis(pose.knee, Vector3.right);
                leg.ankle.localRotation = Quaternion.AngleAxis(pose.ankle, Vector3.right);
                leg.foot.localRotation = Quaternion.AngleAxis(pose.foot, Vector3.forward);
                // The anchors are read after the joints move, so the actuator spans the new knee
                // angle.
                Vector3 a = leg.hip.TransformPoint(leg.upperAnchor), b = leg.knee.TransformPoint(leg.lowerAnchor);
                Align(leg.barrel, a, b - a, leg.hip.right * leg.barrelRightSign);
                Align(leg.rod, b, a - b, leg.hip.right * leg.rodRightSign);
            }
            return true;
        }

        static bool Finite(Vector3 value) { return float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z); }

        static void Align(Transform part, Vector3 anchor, Vector3 axis, Vector3 right)
        {
            part.position = anchor;
            // Up runs along the axis toward the other anchor, and forward is right crossed with
            // the axis, which keeps the part's right on the given side.
            part.rotation = Quaternion.LookRotation(Vector3.Cross(right, axis).normalized, axis.normalized);
        }
    }
}
