/*
 * Places up to four shelter capsules around a centre point as children of parent, returns how many
 * were placed, and logs an error when fewer than four. Candidates move outward on a spiral. A
 * candidate is skipped when its site isn't clear, when it is near an existing capsule or a live
 * rig, or when it can't be posed on the terrain. Each placed capsule gets box colliders and an
 * Edible component marked as victory prey.
 */
using System.Linq;
using UnityEngine;

namespace Cinder
{
    public sealed class CapsuleShelter : MonoBehaviour
    {
        public static int Populate(Transform parent, ITerrain terrain, Vector2 center)
        {
            if (!ModelLibrary.Has("l3_shelter")) return 0;
            var count = 0;
            // 384 candidates in eight rings of 48, each ring 8 further out: candidate 100 uses
            // radius 10 + 2 × 8 = 26. Each candidate also steps the angle and is yawed to that
            // angle plus 90 degrees.
            for (var i = 0; i < 384 && count < 4; i++)
            {
                var angle = i * 2.39996322972865332f;
                var radius = 10f + i / 48 * 8f;
                var point = new Vector3(center.x + Mathf.Cos(angle) * radius, 0f,
                    center.y + Mathf.Sin(angle) * radius);
                var rotation = Quaternion.Euler(0f, Mathf.Rad2Deg * angle + 90f, 0f);
                if (!PortableSiteHeat.Clear(point, rotation)) continue;
                // Checked against every capsule under parent, including those placed earlier in
                // this loop, so capsules stay at least 12 apart in XZ.
                if (parent.GetComponentsInChildren<CapsuleShelter>().Any(s =>
                        FlatDistance(s.transform.position, point) < 12f)) continue;
                // Keeps clear of each live rig by 8 plus its scaled footprint radius, or by 8 + 10
                // when the rig has no presentation.
                if (CompanyRig.Live.Any(r => r != null && FlatDistance(r.transform.position, point) <
                        8f + (r.GetComponentInChildren<CarapacePresentation>() is CarapacePresentation presentation
                            ? presentation.FootprintRadius * presentation.WorldScale : 10f))) continue;
                if (!ClearedMachineFootprint.Shelter.TryPose(terrain, point, rotation, 1f, out var placed, out var placedRot, false))
                {
                    // Only an AshTerrainGenerator can retry: it prepares a work site of radius 7
                    // at the point, and posing is tried once more.
                    if (!(terrain is AshTerrainGenerator ash) || !ash.TryPrepareWorkSite(point, 7f) ||
                        !ClearedMachineFootprint.Shelter.TryPose(terrain, point, rotation, 1f, out placed, out placedRot, false))
                        continue;
                }
                var host = new GameObject("TransportedCapsule_" + count);
                host.transform.SetParent(parent, false);
                host.transform.SetPositionAndRotation(placed, placedRot);
                // A failed model load removes the host and ends the whole loop, not just this
                // candidate.
                if (!ModelLibrary.TryInstantiateAuthored("l3_shelter", host.transform, 1f, 1f, out var model)) { Destroy(host); break; }
                host.AddComponent<CapsuleShelter>();
                LevelThreeShelterLight.Apply(model);
                foreach (var renderer in model.GetComponentsInChildren<MeshRenderer>())
                {
                    // One box per renderer, sized to its mesh's local bounds.
                    var collider = renderer.gameObject.AddComponent<BoxCollider>();
                    var bounds = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                    collider.center = bounds.center;
                    collider.size = bounds.size;
                }
                var edible = host.AddComponent<Edible>();
                edible.Init(12f, 30f, 10f, false, false);
                edible.VictoryPrey = true;
                count++;
            }
            if (count != 4) Debug.LogError($"[L3 art] Only {count}/4 supported transported capsules");
            return count;
        }

        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }
    }
}
