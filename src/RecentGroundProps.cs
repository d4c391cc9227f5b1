/*
 * Lays prefab hardware onto ground disturbances already stamped into an ash terrain. For each bore
 * or scrape, the local seat function pulls named parts out of an instantiated kit model, sets them
 * on the ash surface around that disturbance, and gives them colliders and an Edible. The emptied
 * model is destroyed and the seated count is checked against seven.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Cinder
{
    public sealed class RecentGroundProps : MonoBehaviour
    {
        public int Parts { get; private set; }

        public static void Populate(Transform parent, AshTerrainGenerator terrain)
        {
            var root = new GameObject("RecentGroundHardware");
            root.transform.SetParent(parent, false);

            if (!ModelLibrary.TryInstantiateAuthored("l3_ground_kit", root.transform, 1f, 1f, out var model))
            {
                Object.Destroy(root);
                return;
            }

            var hardware = root.AddComponent<RecentGroundProps>();
            var all = model.GetComponentsInChildren<Transform>();
            RecentGroundDisturbance stamp = default;

            // seat reads stamp when it is called, not when it is declared, so each call uses the
            // disturbance the loop assigned last.
            void seat(string name, float x, float z, bool bore = false)
            {
                var part = all.Single<Transform>(t => t.name == name);
                var original = part.rotation;

                part.SetParent(root.transform, true);

                // Offsets are negated before being turned by the heading: the marker's (1.8, −1.5)
                // becomes (−1.8, 0, 1.5).
                var p = stamp.Center
                    + stamp.Heading * new Vector3(-x, 0f, -z);

                p.y = terrain.SampleAshSurface(p.x, p.z);

                if (bore) p.y -= stamp.Delta(p.x, p.z);

                // Central differences 0.5 apart make this proportional to (−dh/dx, 1, −dh/dz), the
                // upward surface normal; flat ground gives (0, 0.5, 0).
                var tangent = new Vector3(
                    terrain.SampleAshSurface(p.x - 0.25f, p.z) -
                    terrain.SampleAshSurface(p.x + 0.25f, p.z),
                    0.5f,
                    terrain.SampleAshSurface(p.x, p.z - 0.25f) -
                    terrain.SampleAshSurface(p.x, p.z + 0.25f)
                );

                var normal = tangent.normalized;

                // The bore liner stays upright. Other parts tilt with the slope, then take the
                // heading and the world rotation captured before reparenting.
                part.SetPositionAndRotation(
                    p,
                    (bore
                        ? Quaternion.identity
                        : Quaternion.FromToRotation(Vector3.up, normal)
                    ) * stamp.Heading * original
                );

                foreach (
                    var meshRenderer in part.GetComponentsInChildren<MeshRenderer>()
                )
                {
                    var bounds = meshRenderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                    var box = meshRenderer.gameObject.AddComponent<BoxCollider>();
                    box.center = bounds.center;
                    box.size = bounds.size;
                }

                part.gameObject.AddComponent<Edible>().Init(
                    bore ? Edible.Kind.Bore : Edible.Kind.BoreChip,
                    0f,
                    1f
                );

                hardware.Parts++;
            }

            foreach (var current in terrain.RecentGround)
            {
                stamp = current;

                if (stamp.Kind == RecentGroundDisturbance.Shape.Bore)
                {
                    seat("GroundBoreLiner", 0f, 0f, true);
                    seat("GroundSurveyMarker_0", 1.8f, -1.5f);
                }

                if (stamp.Kind == RecentGroundDisturbance.Shape.Scrape)
                {
                    // Invariant culture keeps the decimal point the same in every locale, giving
                    // names such as GroundShelterPad_-1.25_2.8.
                    foreach (float x in new[] { -1.25f, 1.25f })
                    foreach (float z in new[] { -2.8f, 2.8f })
                        seat("GroundShelterPad_" + x.ToString(CultureInfo.InvariantCulture) + "_" + z.ToString(CultureInfo.InvariantCulture), x, z);

                    seat("GroundSurveyMarker_1", 1.8f, -1.5f);
                }
            }

            // Seated parts were moved under root, so only the leftovers go. Deactivating first
            // hides them before Destroy takes effect at the end of the frame.
            model.SetActive(false);
            Object.Destroy(model);

            // Seven is one bore (liner and marker) plus one scrape (four pads and marker); tracks
            // and cracks seat nothing.
            if (hardware.Parts != 7)
                Debug.LogError(
                    $"[L3 art] Ground hardware has {hardware.Parts}/7 seated parts"
                );
        }
    }
}
