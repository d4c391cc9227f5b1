/*
 * Animates tread belts: each qualifying pod mesh is split once into 40 groups of rigid pieces, and
 * every LateUpdate those groups slide along a fixed closed curve by the distance the pod moved
 * along its own forward axis. Initialize welds vertices, finds connected pieces, assigns each
 * piece to the shoe slot whose box contains it, and swaps in a cloned mesh. The arc-length table
 * converts between curve parameter and distance, so shoes stay evenly spaced by distance rather
 * than by angle. Nothing moves until Initialize has filled the belt list.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Cinder {
    [DefaultExecutionOrder(100)]
    public sealed class CarapaceTrackMotion : MonoBehaviour {
        /// <summary>
        /// Slots per belt; each must receive exactly four pieces or the belt is rejected.
        /// </summary>
        const int Shoes = 40;
        const int Samples = 1024;
        [SerializeField, Range(0f, 2f)] float distanceMultiplier = 1f;
        /// <summary>
        /// A per-frame move longer than this, in world units, is treated as a teleport and moves no
        /// shoes.
        /// </summary>
        [SerializeField, Min(0.1f)] float teleportResetDistance = 3f;
        readonly List<Belt> _belts = new();
        Edible _edible;

        /// <summary>
        /// Cumulative chord length at Samples+1 evenly spaced parameters; Arc[Samples] is the full
        /// loop length used to wrap phase.
        /// </summary>
        static readonly float[] Arc = BuildArc();
        public int BeltCount { get { return _belts.Count; } }
        public float TravelDistance { get; private set; }

        sealed class Belt {
            public Mesh mesh;
            public Transform pod, geometry;
            public Vector3 previous;
            public float phase;
            public Vector3[] vertices, normals;
            public Vector4[] tangents;
            public Link[] links;
            public Matrix4x4 toMesh;
            public readonly Vector3[] centers = new Vector3[Shoes];
            public readonly Quaternion[] rotations = new Quaternion[Shoes];
        }
        struct Link { public int vertex, shoe; public Vector3 offset, normal, tangent; }

        public void Initialize() {
            _edible = GetComponentInParent<Edible>();
            foreach (var filter in GetComponentsInChildren<MeshFilter>()) {
                // Only children named Pod_..._Geometry are belts; their parent is the pod whose
                // movement drives them.
                if (!filter.name.StartsWith("Pod_") || !filter.name.EndsWith("_Geometry")) continue;
                Mesh mesh = filter.sharedMesh;
                if (mesh == null || !mesh.isReadable) { Debug.LogWarning("[Tracks] Pod mesh is not readable", this); continue; }
                Transform pod = filter.transform.parent;
                Matrix4x4 toPod = pod.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var sourceVertices = mesh.vertices; var sourceNormals = mesh.normals; var sourceTangents = mesh.tangents;
                var vertices = new Vector3[sourceVertices.Length]; var parents = new int[sourceVertices.Length];
                var positionToVertex = new Dictionary<Vector3Int, int>();
                for (int i = 0; i < sourceVertices.Length; i++) {
                    vertices[i] = toPod.MultiplyPoint3x4(sourceVertices[i]);
                    parents[i] = i;
                    // Quantizing to 1e-5 units welds vertices that are duplicated at seams, so
                    // they end up in the same piece.
                    var key = Vector3Int.RoundToInt(vertices[i] * 100000f);
                    if (positionToVertex.TryGetValue(key, out int existing)) Union(parents, i, existing);
                    else positionToVertex.Add(key, i);
                }
                var triangles = mesh.triangles;
                // Joining each triangle's corners makes each connected piece of geometry one set.
                for (int i = 0; i < triangles.Length; i += 3) { Union(parents, triangles[i], triangles[i + 1]); Union(parents, triangles[i], triangles[i + 2]); }
                var components = new Dictionary<int, List<int>>();
                for (int i = 0; i < sourceVertices.Length; i++) {
                    int r = Find(parents, i);
                    if (!components.TryGetValue(r, out var list)) components[r] = list = new List<int>();
                    list.Add(i);
                }
                var links = new List<Link>();
                var seenShoes = new int[Shoes];
                foreach (var component in components.Values) {
                    float minX = float.PositiveInfinity, maxX = float.NegativeInfinity;
                    foreach (int index in component) { minX = Mathf.Min(minX, vertices[index].x); maxX = Mathf.Max(maxX, vertices[index].x); }
                    float width = maxX - minX;
                    // Pieces are told apart by X extent alone: about 0.9 for a shoe, about 0.835
                    // for a crown, 0.025 to 0.036 for a pin; anything else stays static.
                    bool isShoe = width > 0.89f && width < 0.91f, isCrown = width > 0.83f && width < 0.84f, isPin = width > 0.025f && width < 0.036f;
                    if (!isShoe && !isCrown && !isPin) continue;
                    for (int shoe = 0; shoe < Shoes; shoe++) {
                        float theta = shoe * Mathf.PI * 2f / Shoes;
                        // The inverse frame expresses pod-space offsets in slot axes: X across the
                        // belt, Y along the curve, Z off it.
                        var center = Point(theta); var rotation = Quaternion.Inverse(Frame(theta));
                        bool fits = true;
                        foreach (int vertexIndex in component) {
                            Vector3 local = rotation * (vertices[vertexIndex] - center);
                            // A piece fits a slot only if every vertex lies within ±0.46 across,
                            // ±0.09 along and ±0.12 off the curve at that slot.
                            if (Mathf.Abs(local.x) > 0.46f || Mathf.Abs(local.y) > 0.09f || Mathf.Abs(local.z) > 0.12f) { fits = false; break; }
                        }
                        if (!fits) continue;
                        seenShoes[shoe]++;
                        foreach (int vertexIndex in component) links.Add(new Link { vertex = vertexIndex, shoe = shoe,
                            offset = rotation * (vertices[vertexIndex] - center),
                            normal = rotation * toPod.MultiplyVector(sourceNormals[vertexIndex]),
                            tangent = sourceTangents.Length == sourceVertices.Length ? rotation * toPod.MultiplyVector(sourceTangents[vertexIndex]) : Vector3.zero });
                        break;
                    }
                }
                // Any slot without exactly four pieces leaves this mesh untouched.
                bool complete = true; foreach (int count in seenShoes) if (count != 4) complete = false;
                if (!complete) { Debug.LogError("[Tracks] Expected shoe + crown + two pins for each of 40 links: " + filter.name, this); continue; }
                // Per-frame edits go to this clone rather than the source mesh; the added owner
                // component holds a reference to it.
                Mesh runtimeMesh = Instantiate(mesh); runtimeMesh.name = mesh.name + " distance-driven belt"; runtimeMesh.MarkDynamic(); filter.sharedMesh = runtimeMesh;
                filter.gameObject.AddComponent<CarapaceTrackMeshOwner>().OwnedMesh = runtimeMesh;
                // previous starts at the pod's current position so the first frame sees no jump,
                // and phase starts at zero to match the rest slots used above.
                _belts.Add(new Belt { mesh = runtimeMesh, pod = pod, geometry = filter.transform, previous = pod.position,
                    vertices = sourceVertices, normals = sourceNormals, tangents = sourceTangents, links = links.ToArray(), toMesh = toPod.inverse });
            }
        }

        void LateUpdate() {
            if (LiveFrameCheck.SkipTreads) return;
            if (_edible != null && _edible.Consumed) return;
            foreach (var belt in _belts) {
                // previous is updated before the skip check, so after a teleport the next frame
                // measures from the new position.
                Vector3 delta = belt.pod.position - belt.previous; belt.previous = belt.pod.position;
                float rigScale = belt.pod.TransformVector(Vector3.forward).magnitude;
                // Dividing by the pod's world scale along forward gives pod-local units, matching
                // the curve; a pod scaled 2 that moves 1 forward advances 0.5.
                float distance = Vector3.Dot(delta, belt.pod.forward) / Mathf.Max(0.0001f, rigScale) * distanceMultiplier;
                if (delta.magnitude > teleportResetDistance || Mathf.Abs(distance) < 0.000001f) continue;
                // Each belt adds its share, so two belts moving 1 each add 1 in total; phase wraps
                // into the loop length.
                TravelDistance += Mathf.Abs(distance) / Mathf.Max(1, _belts.Count); belt.phase = Mathf.Repeat(belt.phase + distance, Arc[Samples]);
                var centers = belt.centers; var rotations = belt.rotations;
                for (int shoe = 0; shoe < Shoes; shoe++) {
                    // The slot's rest parameter is converted to arc length, shifted by phase and
                    // converted back, so shoes keep constant speed along the curve.
                    float theta = ThetaAt(ArcAt(shoe * Mathf.PI * 2f / Shoes) + belt.phase); centers[shoe] = Point(theta); rotations[shoe] = Frame(theta);
                }
                foreach (var link in belt.links) {
                    int s = link.shoe; var r = rotations[s]; int i = link.vertex;
                    // Only linked vertices move; the rest keep their imported positions.
                    belt.vertices[i] = belt.toMesh.MultiplyPoint3x4(centers[s] + r * link.offset);
                    belt.normals[i] = belt.toMesh.MultiplyVector(r * link.normal).normalized;
                    if (belt.tangents.Length == belt.vertices.Length) {
                        Vector3 tangent = belt.toMesh.MultiplyVector(r * link.tangent).normalized;
                        belt.tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, belt.tangents[i].w);
                    }
                }
                belt.mesh.vertices = belt.vertices; belt.mesh.normals = belt.normals;
                if (belt.tangents.Length == belt.vertices.Length) belt.mesh.tangents = belt.tangents;
            }
        }
        /// <summary>
        /// Loop in the pod's YZ plane: an ellipse centred at y 0.7 with radii 0.64 and 0.88,
        /// clipped to y 0.083 for a flat bottom run; t π/2 gives (0, 1.34, 0), t 3π/2 gives (0,
        /// 0.083, 0).
        /// </summary>
        static Vector3 Point(float t) { return new Vector3(0f, Mathf.Max(0.083f, 0.7f + 0.64f * Mathf.Sin(t)), -0.88f * Mathf.Cos(t)); }
        /// <summary>
        /// A central difference gives the travel direction, used as local Y; local Z is
        /// perpendicular to it in the YZ plane, leaving X on the pod's right axis.
        /// </summary>
        static Quaternion Frame(float t) { var forward = (Point(t + 0.005f) - Point(t - 0.005f)).normalized; return Quaternion.LookRotation(Vector3.Cross(Vector3.right, forward), forward); }
        static float[] BuildArc() { var arc = new float[Samples + 1]; for (int i = 1; i <= Samples; i++) arc[i] = arc[i - 1] + Vector3.Distance(Point((i-1)*Mathf.PI*2f/Samples), Point(i*Mathf.PI*2f/Samples)); return arc; }
        /// <summary>
        /// Clamping the index lets theta 2π return the full loop length.
        /// </summary>
        static float ArcAt(float theta) { float x = theta / (Mathf.PI*2f) * Samples; int i = Mathf.Clamp((int)x, 0, Samples-1); return Mathf.Lerp(Arc[i], Arc[i+1], x - i); }
        /// <summary>
        /// A binary search finds the sample interval holding the wrapped arc length and
        /// interpolates inside it, inverting ArcAt.
        /// </summary>
        static float ThetaAt(float arc) { arc = Mathf.Repeat(arc, Arc[Samples]); int lo = 0, hi = Samples; while (hi - lo > 1) { int mid = (lo+hi)/2; if (Arc[mid] <= arc) lo = mid; else hi = mid; } return (lo + Mathf.InverseLerp(Arc[lo], Arc[hi], arc)) * Mathf.PI*2f/Samples; }
        /// <summary>
        /// Path halving: each step points a node at its grandparent.
        /// </summary>
        static int Find(int[] parents, int i) { while (parents[i] != i) { parents[i] = parents[parents[i]]; i = parents[i]; } return i; }
        static void Union(int[] parents, int a, int b) { parents[Find(parents, a)] = Find(parents, b); }
    }
}
