/*
 * Picks a site beside a rig for the connected utility model, builds it there, and hides its hoses
 * once any skid is gone. Spawn tries a fixed set of points around the rig and drops those inside
 * its footprint, near other live rigs, near settlement edibles or on hot ground. It then asks the
 * terrain for a pose, and an ash terrain may prepare the site as a fallback. The first candidate
 * that survives gets the model, colliders and four Edible skids, which Update then watches.
 */
using System.Linq;
using UnityEngine;

namespace Cinder
{
    public sealed class PortableUtilities : MonoBehaviour
    {
        public const float SourceScale = 1f;

        public const float Radius = 7f;
        private Edible[] _skids;
        private GameObject _hoses;

        private void Update()
        {
            // Destroyed Unity objects compare equal to null, so a removed skid counts the same as
            // a consumed one; nothing here switches the hoses back on.
            if (_hoses != null && _skids.Any<Edible>(e => e == null || e.Consumed))
                _hoses.SetActive(false);
        }

        public static PortableUtilities Spawn(Transform parent, ITerrain terrain, CompanyRig cutter)
        {
            if (!ModelLibrary.Has("l3_utilities")) return null;

            var presentation = cutter.GetComponentInChildren<CarapacePresentation>();
            // Scaled half-width plus 8 units; the first eight candidates sit at exactly this
            // distance.
            float clearance = presentation.Footprint.HalfWidth * presentation.WorldScale + 6f + 2f;

            for (int i = 0; i < 48; i++)
            {
                // Angles step 15° through 24 directions twice, and i / 8 is integer division, so
                // the radius grows by 16 every eight candidates: i = 9 lies at 135° and clearance
                // + 16, i = 47 at 345° and clearance + 80.
                float angle = i * Mathf.PI * 2f / 24f;

                var point = cutter.transform.position + Quaternion.Euler(
                    0f,
                    cutter.transform.eulerAngles.y,
                    0f
                ) * new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (clearance + i / 8 * 16);

                // Undoing the yaw expresses the candidate in the rig's own axes, so the footprint
                // test below can use plain x and z bounds.
                var localPoint =
                    Quaternion.Inverse(
                        Quaternion.Euler(
                            0f,
                            cutter.transform.eulerAngles.y,
                            0f
                        )
                    )
                    * (point - cutter.transform.position);

                // Skips points inside the footprint widened by 7 units to each side and by 4.5
                // beyond the scaled rear and front.
                if (
                    Mathf.Abs(localPoint.x) < 6f + presentation.Footprint.HalfWidth * presentation.WorldScale + 1f &&
                    localPoint.z > presentation.Footprint.Rear * presentation.WorldScale - 4.5f &&
                    localPoint.z < presentation.Footprint.Front * presentation.WorldScale + 4.5f
                ) continue;

                if (
                    CompanyRig.Live.Any<CompanyRig>(
                        r => r != null && r != cutter && Vector3.Distance(
                            r.transform.position,
                            point
                        ) < 15f
                    )
                ) continue;

                if (
                    parent.GetComponentsInChildren<Settlement>().SelectMany<Settlement, Edible>(
                        s => s.GetComponentsInChildren<Edible>()
                    ).Any<Edible>(
                        e => Vector2.Distance(
                            new Vector2(e.transform.position.x, e.transform.position.z),
                            new Vector2(point.x, point.z)
                        ) < 17f
                    )
                ) continue;

                var rotation = Quaternion.Euler(0f, cutter.transform.eulerAngles.y, 0f);

                if (!PortableSiteHeat.Clear(point, rotation)) continue;

                if (!ClearedMachineFootprint.Utilities.TryPose(
                    terrain,
                    point,
                    rotation,
                    PortableUtilities.SourceScale,
                    out var carrierPoint,
                    out var carrierRotation
                ))
                {
                    // Only an ash terrain can reshape the ground here: a successful work-site
                    // preparation earns one more pose attempt, and otherwise the candidate is
                    // dropped.
                    if (!(terrain is AshTerrainGenerator ashTerrain)
                        || !ashTerrain.TryPrepareWorkSite(point, 10f)
                        || !ClearedMachineFootprint.Utilities.TryPose(
                            terrain,
                            point,
                            rotation,
                            PortableUtilities.SourceScale,
                            out carrierPoint,
                            out carrierRotation
                        ))
                        continue;
                }

                var carrier = new GameObject("PortableUtilities_Candidate");
                carrier.transform.SetParent(parent, false);
                carrier.transform.SetPositionAndRotation(carrierPoint, carrierRotation);

                if (!ModelLibrary.TryInstantiateAuthored(
                    "l3_utilities",
                    carrier.transform,
                    PortableUtilities.SourceScale,
                    1f,
                    out var modelRoot
                ))
                {
                    // A failed instantiation ends the whole search instead of moving on to the
                    // next candidate.
                    Object.Destroy(carrier);
                    return null;
                }

                modelRoot.transform.localPosition = new Vector3(2f, 0f, 0f);
                var utilities = carrier.AddComponent<PortableUtilities>();

                foreach (
                    var meshRenderer in modelRoot.GetComponentsInChildren<MeshRenderer>()
                )
                {
                    // Each renderer needs a MeshFilter with a mesh. Mesh bounds are in the mesh's
                    // local space, which is also the space BoxCollider center and size use.
                    var mesh = meshRenderer.GetComponent<MeshFilter>().sharedMesh;
                    var box = meshRenderer.gameObject.AddComponent<BoxCollider>();
                    box.center = mesh.bounds.center;
                    box.size = mesh.bounds.size;
                }

                string[] skids = { "ExchangerSkid", "GeneratorSkid", "BladderSkid", "LakeIntake" };

                for (int j = 0; j < skids.Length; j++)
                {
                    var name = skids[j];

                    // Single throws unless exactly one transform has the name. BladderSkid becomes
                    // a Water edible with 60, and the other three become Charge with 0.
                    modelRoot.GetComponentsInChildren<Transform>().Single<Transform>(t => t.name == name).gameObject.AddComponent<Edible>().Init(
                        name == "BladderSkid" ? Edible.Kind.Water : Edible.Kind.Charge,
                        name == "BladderSkid" ? 60 : 0,
                        1f
                    );
                }

                // Read after the loop, so it holds the four new skids plus any Edible the model
                // already carried.
                utilities._skids = modelRoot.GetComponentsInChildren<Edible>();

                utilities._hoses = modelRoot.GetComponentsInChildren<Transform>().Single<Transform>(t => t.name == "ServiceHoses").gameObject;

                return utilities;
            }

            Debug.LogWarning("[L3 art] No supported site for the connected utility layout");

            return null;
        }
    }
}
