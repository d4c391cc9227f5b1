/*
 * Builds and drives the wyrm's imported head model at runtime. TryCreate loads the prefab and its
 * clips, then Init copies the skinned mesh, assigns materials, caches rest positions, vertex
 * colours and UVs, and sets up a hand-evaluated jaw graph and an optional hint renderer. Any
 * failure returns null so the caller keeps its procedural head. Pose places and scales the head,
 * sets jaw time and age weight, rescales UVs and rewrites vertex colours from sampled ground
 * heights. The camera queries bake the posed hide shell at most once per Pose, keyed by the pose
 * counter, and test it triangle by triangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Cinder
{
    /// <summary>The wyrm's head, as an artist made it: an imported skinned model,
    /// posed per frame, with an animated jaw, an age blend shape, and vertex
    /// colours that record how deep each part sits in the ground.</summary>
    public sealed class WyrmAuthoredHead : MonoBehaviour
    {
        private const string ModelKey = "wyrm_head";
        private const float SourceLength = 3.7f;
        private const float ScaleTileLength = 2.5f;
        /// <summary>
        /// Number of ground samples taken along the head, from the neck (station 0) to the tip
        /// (station 5); vertices interpolate between neighbouring stations.
        /// </summary>
        private const int Stations = 6;

        private WyrmHeadConfig _cfg;
        private SkinnedMeshRenderer _skin;
        private SkinnedMeshRenderer _hint;
        private Mesh _mesh;
        /// <summary>
        /// Maps raw mesh vertices into head-local space via bone 0 and its bindpose, captured at
        /// rest during Init and never updated by posing.
        /// </summary>
        private Matrix4x4 _meshToHead;
        private Vector3[] _rest;
        private Color[] _colors;
        private float[] _throat;
        /// <summary>
        /// Per-vertex position along the head as a 0..1 fraction of HeadLength, used to pick the
        /// ground stations for that vertex.
        /// </summary>
        private float[] _axial;
        /// <summary>
        /// Original U coordinates, kept so each seam rescale starts from the imported values rather
        /// than compounding.
        /// </summary>
        private float[] _baseU;
        private Vector2[] _uv;
        private int _ageShape = -1;
        private float _ageFrameWeight = 100f;
        /// <summary>
        /// Starts at -1 so the first Pose with any non-negative seam value differs by more than the
        /// threshold and applies the UV scale.
        /// </summary>
        private float _seamU = -1f;
        private readonly float[] _surface = new float[Stations];

        private PlayableGraph _graph;
        private AnimationClipPlayable _jaw;
        private Material _mouth, _tooth, _pouch;
        private Mesh _cameraMesh;
        private int[] _cameraTriangles;
        private readonly List<Vector3> _cameraVerts = new List<Vector3>();
        /// <summary>
        /// Pose counter value the camera shell was last baked at; -1 forces a bake on the first
        /// query.
        /// </summary>
        private int _bakedPose = -1;
        private int _pose;
        private float _scale = 1f, _lastThroat = -1f;
        /// <summary>
        /// Ground state from the previous Pose (1 clear, 0 buried, -1 mixed); -2 matches neither
        /// uniform state, so the first uniform frame always writes colours.
        /// </summary>
        private int _uniform = -2;
        /// <summary>
        /// Profiling totals shared by every instance; they only accumulate here and are never
        /// reset.
        /// </summary>
        public static double PoseMs, CameraMs, ColourMs;
        public static int CameraQueries, PoseCalls;
        public Vector3 MouthWorld { get; private set; }

        private Vector3 _restCentre;
        private float _restRadius;
        /// <summary>
        /// Indices of vertices with a non-zero throat weight, so a jaw-only change touches just
        /// these colours.
        /// </summary>
        private int[] _throatVerts;
        private int _mixedTick;
        private static readonly int CullId = Shader.PropertyToID("_Cull");

        public static WyrmAuthoredHead TryCreate(Transform parent, Material hide, Material hint)
        {
            var cfg = WyrmHeadConfig.Current;
            // Returns null, not an error, when the config turns the authored head off or no hide
            // material is given.
            if (!cfg.UseAuthoredHead || hide == null) return null;
            var prefab = Resources.Load<GameObject>("Models/" + ModelKey);
            if (prefab == null)
            {
                Debug.LogWarning("[WyrmHead] Resources/Models/" + ModelKey
                    + " missing or failed to import; using the procedural head.");
                return null;
            }
            // The importer's __preview__ clips are skipped.
            var clips = Resources.LoadAll<AnimationClip>("Models/" + ModelKey)
                .Where(c => !c.name.StartsWith("__preview__")).ToArray();
            // Prefers a clip whose name contains "jaw_open", otherwise the first remaining clip;
            // with no clips at all, clip is null and the jaw stays shut.
            var clip = clips.FirstOrDefault(c => c.name.Contains("jaw_open")) ?? clips.FirstOrDefault();

            var root = new GameObject("Authored head") { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            var head = root.AddComponent<WyrmAuthoredHead>();
            bool ok;
            // Init is wrapped so an exception counts as a failed init and takes the same cleanup
            // path as a false result.
            try { ok = head.Init(cfg, prefab, clip, hide, hint); }
            catch (Exception e)
            {
                Debug.LogException(e);
                ok = false;
            }
            if (ok) return head;

            Debug.LogError("[WyrmHead] authored head failed to initialise; using the procedural head.");
            // Destroy is deferred and only valid in play mode; in the editor the object must be
            // removed immediately.
            if (Application.isPlaying) Destroy(root); else DestroyImmediate(root);
            return null;
        }

        private bool Init(WyrmHeadConfig cfg, GameObject prefab, AnimationClip clip, Material hide, Material hint)
        {
            _cfg = cfg;

            // The pivot turns the imported model into a head whose long axis is
            // our local +Z.
            var importPivot = new GameObject("Import pivot") { layer = gameObject.layer }.transform;
            importPivot.SetParent(transform, false);

            // Instantiated under the pivot so turning the pivot later turns the whole model.
            var instance = Instantiate(prefab, importPivot, false);
            instance.name = ModelKey;
            foreach (var t in instance.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = gameObject.layer;

            _skin = instance.GetComponentInChildren<SkinnedMeshRenderer>();
            if (_skin == null || _skin.sharedMesh == null || _skin.bones.Length == 0)
            {
                Debug.LogError("[WyrmHead] " + ModelKey + " has no skinned mesh; using the procedural head.");
                return false;
            }
            if (!_skin.sharedMesh.isReadable || _skin.sharedMesh.vertexCount == 0)
            {
                Debug.LogError("[WyrmHead] " + ModelKey + " mesh is not readable (enable Read/Write"
                    + " in its import settings); using the procedural head.");
                return false;
            }

            // A private copy of the mesh lets UVs, colours and tangents change per instance
            // without touching the imported asset; OnDestroy releases it.
            _mesh = Instantiate(_skin.sharedMesh);
            _mesh.name = "WyrmHeadSkin";
            _mesh.MarkDynamic();
            _skin.sharedMesh = _mesh;
            // The mesh deforms every frame, so bounds are kept current even off screen rather than
            // culled on stale ones.
            _skin.updateWhenOffscreen = true;
            _skin.shadowCastingMode = ShadowCastingMode.On;

            _mouth = Lit("WyrmHeadMouth", cfg.MouthTint, cfg.MouthSmoothness);
            _tooth = Lit("WyrmHeadTooth", cfg.ToothTint, cfg.ToothSmoothness);
            _pouch = new Material(hide) { name = "WyrmHeadPouch" };
            _pouch.SetFloat(CullId, 0f); // a rim seen edge-on must still read

            // Mouth, tongue and teeth get their own lit materials, the pouch its
            // copy of the hide, everything else the hide itself. Hide, plate and
            // pouch submeshes make up the camera shell.
            var mats = _skin.sharedMaterials;
            var hideTris = new List<int>();
            for (int i = 0; i < mats.Length; i++)
            {
                var name = mats[i] != null ? mats[i].name : "";
                // Triangles are taken only for submeshes that exist on the mesh; they index the
                // full vertex list, which lines up with the baked vertices used by the camera
                // queries.
                if (name.Contains("hide") || name.Contains("plate") || name.Contains("pouch"))
                    if (i < _mesh.subMeshCount) hideTris.AddRange(_mesh.GetTriangles(i));
                // Names are checked in order mouth/tongue, tooth, pouch, so a name containing
                // several keys takes the first. If the URP Lit shader is missing, Lit returns null
                // and these fall back to the hide.
                mats[i] = name.Contains("mouth") || name.Contains("tongue") ? _mouth ?? hide
                        : name.Contains("tooth") ? _tooth ?? hide
                        : name.Contains("pouch") ? _pouch : hide;
            }
            _skin.sharedMaterials = mats;

            _cameraTriangles = hideTris.ToArray();
            _cameraMesh = new Mesh { name = "WyrmHeadCameraShell" };
            if (_cameraTriangles.Length == 0)
                Debug.LogWarning("[WyrmHead] No hide/plate submesh found; camera clearance ignores the head.");

            _rest = _mesh.vertices;
            // Bindpose takes mesh space to bone 0's space, the bone's matrix to world, and the
            // head's inverse back to head-local; this needs the bone's current world pose, so it
            // runs before any Pose call.
            _meshToHead = transform.worldToLocalMatrix * _skin.bones[0].localToWorldMatrix * _mesh.bindposes[0];

            // Head frame is +Z forward. If the mesh lies behind the pivot, turn it round.
            var restBounds = RestBounds();
            // Rest bounds need at least one vertex, which the vertexCount check above guarantees.
            if (restBounds.center.z < 0f)
            {
                importPivot.localRotation = Quaternion.Euler(0f, 180f, 0f);
                // Rotating the pivot moves bone 0 in world space, so the matrix and bounds must be
                // rebuilt before they are cached.
                _meshToHead = transform.worldToLocalMatrix * _skin.bones[0].localToWorldMatrix * _mesh.bindposes[0];
                restBounds = RestBounds();
            }
            _restCentre = restBounds.center;
            _restRadius = restBounds.extents.magnitude;
            Debug.Log(string.Format("[WyrmHead] authored head: {0} verts, {1} submeshes, rest bounds centre {2:F2} size {3:F2}"
                + " (expect z 0..{4:F2}), clip {5}", _rest.Length, _mesh.subMeshCount, restBounds.center, restBounds.size,
                cfg.HeadLength, clip != null ? string.Format("{0} {1:F3}s", clip.name, clip.length) : "none"));

            _colors = _mesh.colors;
            if (_colors.Length != _rest.Length)
                _colors = Enumerable.Repeat(new Color(1f, 0f, 0f, 1f), _rest.Length).ToArray();
            _throat = _colors.Select(c => c.b).ToArray();
            _throatVerts = Enumerable.Range(0, _throat.Length).Where(i => _throat[i] > 0f).ToArray();
            _axial = new float[_rest.Length];
            for (int i = 0; i < _rest.Length; i++)
                _axial[i] = Mathf.Clamp01(_meshToHead.MultiplyPoint3x4(_rest[i]).z / cfg.HeadLength);

            _uv = _mesh.uv;
            _baseU = _uv.Select(u => u.x).ToArray();
            if (_uv.Length == 0)
                Debug.LogWarning("[WyrmHead] " + ModelKey + " has no UVs; the scale scan will not map.");

            // Tangents depend on UVs, so they are rebuilt here and again whenever the seam
            // rescales U.
            _mesh.RecalculateTangents();

            _ageShape = _mesh.GetBlendShapeIndex("age");
            // With no blend shape named "age", a mesh holding exactly one blend shape uses it.
            if (_ageShape < 0 && _mesh.blendShapeCount == 1) _ageShape = 0;
            if (_ageShape >= 0)
                _ageFrameWeight = _mesh.GetBlendShapeFrameWeight(_ageShape, _mesh.GetBlendShapeFrameCount(_ageShape) - 1);
            else Debug.LogWarning("[WyrmHead] " + ModelKey + " has no 'age' blend shape; ridges will not grow.");

            if (clip != null)
            {
                // The jaw is driven through a PlayableGraph that Pose() evaluates
                // by hand.
                var animator = instance.GetComponent<Animator>();
                if (animator == null) animator = instance.AddComponent<Animator>();
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                _graph = PlayableGraph.Create("Wyrm jaw");
                // Manual update mode and zero speed keep the clip from advancing on its own; Pose
                // sets the time and evaluates explicitly.
                _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
                _jaw = AnimationClipPlayable.Create(_graph, clip);
                _jaw.SetSpeed(0.0);
                _jaw.SetApplyFootIK(false);
                AnimationPlayableOutput.Create(_graph, "Jaw", animator).SetSourcePlayable(_jaw);
                _graph.Play();
            }
            else Debug.LogWarning("[WyrmHead] " + ModelKey + " has no jaw_open clip; the jaw will stay shut.");

            // The buried-position hint shares the posed mesh, so its silhouette
            // is the head's. Shadowless.
            if (hint != null)
            {
                var go = new GameObject("Buried position hint") { layer = gameObject.layer };
                // Placed as a sibling with the skin's local transform and bound to the same bones
                // and mesh, so it deforms identically.
                go.transform.SetParent(_skin.transform.parent, false);
                go.transform.localPosition = _skin.transform.localPosition;
                go.transform.localRotation = _skin.transform.localRotation;
                go.transform.localScale = _skin.transform.localScale;
                _hint = go.AddComponent<SkinnedMeshRenderer>();
                _hint.sharedMesh = _mesh;
                _hint.bones = _skin.bones;
                _hint.rootBone = _skin.rootBone;
                // One hint material per submesh so every part of the head draws with it.
                _hint.sharedMaterials = Enumerable.Repeat(hint, _mesh.subMeshCount).ToArray();
                _hint.shadowCastingMode = ShadowCastingMode.Off;
                _hint.receiveShadows = false;
                _hint.updateWhenOffscreen = true;
            }
            return true;
        }

        /// <summary>Bounds of where the mesh lies at REST, in head-local space.</summary>
        private Bounds RestBounds()
        {
            var b = new Bounds(_meshToHead.MultiplyPoint3x4(_rest[0]), Vector3.zero);
            for (int i = 1; i < _rest.Length; i++) b.Encapsulate(_meshToHead.MultiplyPoint3x4(_rest[i]));
            return b;
        }

        /// <summary>Match the pouch to the wyrm's own hide.</summary>
        public void SyncHide(Material hide)
        {
            if (_pouch == null || hide == null) return;
            _pouch.CopyPropertiesFromMaterial(hide);
            // Copying the hide's properties overwrites the cull setting, so two-sided rendering is
            // restored afterwards.
            _pouch.SetFloat(CullId, 0f);
        }

        private static Material Lit(string name, Color tint, float smoothness)
        {
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            // Returns null when the URP Lit shader cannot be found; callers substitute the hide.
            if (shader == null) return null;
            var m = new Material(shader) { name = name };
            m.SetColor("_BaseColor", tint);
            m.SetFloat("_Smoothness", smoothness);
            m.SetFloat("_Metallic", 0f);
            // Two-sided.
            m.SetFloat("_Cull", 0f);
            m.doubleSidedGI = true;
            return m;
        }

        /// <summary>Place, scale, jaw, age and ground colouring. Called per frame.</summary>
        public void Pose(Vector3 neck, Vector3 fwd, Vector3 up, float scale,
            float jawOpen, float age01, float seamU, ITerrain terrain)
        {
            var sw = Stopwatch.StartNew();
            PoseCalls++;
            // Timing runs in finally so PoseMs still counts a call that throws.
            try { PoseCore(neck, fwd, up, scale, jawOpen, age01, seamU, terrain); }
            finally { PoseMs += sw.Elapsed.TotalMilliseconds; }
        }

        private void PoseCore(Vector3 neck, Vector3 fwd, Vector3 up, float scale,
            float jawOpen, float age01, float seamU, ITerrain terrain)
        {
            transform.SetPositionAndRotation(neck, Quaternion.LookRotation(fwd, up));
            // Bumping the counter marks any baked camera shell as stale.
            _pose++;
            _scale = scale;
            // The parent's scale is cancelled so the head ends up at the scale passed in.
            var parent = transform.parent;
            // Dividing by the parent's scale leaves the world scale at the value passed in: parent
            // scale 2 with scale 3 gives local 1.5. The 0.0001 floor avoids division by zero.
            float cancel = parent != null ? Mathf.Max(parent.lossyScale.x, 0.0001f) : 1f;
            transform.localScale = Vector3.one * (scale / cancel);

            if (_graph.IsValid())
            {
                _jaw.SetTime(Mathf.Clamp01(jawOpen) * _cfg.JawOpenClipTime);
                // Evaluating with zero delta applies the newly set clip time to the bones this
                // frame.
                _graph.Evaluate(0f);
            }
            if (_ageShape >= 0)
            {
                float w = Mathf.Clamp01(age01) * _ageFrameWeight;
                _skin.SetBlendShapeWeight(_ageShape, w);
                // Blend shape weights belong to each renderer, so the hint must be set separately
                // to keep its silhouette matching.
                if (_hint != null) _hint.SetBlendShapeWeight(_ageShape, w);
            }
            if (_uv.Length == _rest.Length && Mathf.Abs(seamU - _seamU) > 0.001f)
            {
                _seamU = seamU;
                // U is multiplied by seamU / 1.48, so seamU 2.96 doubles every U coordinate from
                // its imported value.
                float tiles = seamU / 1.48f;
                for (int i = 0; i < _uv.Length; i++) _uv[i].x = _baseU[i] * tiles;
                _mesh.uv = _uv;
                _mesh.RecalculateTangents();
            }

            // Ground height sampled at stations along the head.
            float length = _cfg.HeadLength * scale;
            for (int i = 0; i < Stations; i++)
            {
                var p = neck + fwd * (length * i / (Stations - 1f));
                // With no terrain every station is negative infinity, so min and max are too and
                // the state below resolves to clear.
                _surface[i] = terrain != null ? terrain.SampleAshSurface(p.x, p.z)
                                              : float.NegativeInfinity;
            }
            float min = float.PositiveInfinity, max = float.NegativeInfinity;
            for (int i = 0; i < Stations; i++)
            {
                min = Mathf.Min(min, _surface[i]);
                max = Mathf.Max(max, _surface[i]);
            }
            var origin = transform.TransformPoint(_restCentre);
            float centreY = origin.y, radius = _restRadius * scale;
            // 1 = clear of the ground, 0 = buried, -1 = mixed.
            int state = centreY - radius >= max + 0.3f ? 1
                      : centreY + radius <= min - 2f ? 0 : -1;
            // Squaring eases the throat in: jawOpen 0.5 gives 0.25, so a vertex with throat weight
            // 0.8 gets blue 0.2.
            float throat = jawOpen * jawOpen;

            bool fill = false;
            // Mixed, recoloured per vertex; while it stays mixed, only every third frame.
            if (state < 0 && !(_uniform < 0 && ++_mixedTick % 3 != 0))
            {
                var m = transform.localToWorldMatrix * _meshToHead;
                // Row 1 of the mesh-to-world matrix gives each vertex's world height without a
                // full point transform.
                float m10 = m.m10, m11 = m.m11, m12 = m.m12, m13 = m.m13;
                // Interpolate the ground height along the tube between stations.
                for (int i = 0; i < _rest.Length; i++)
                {
                    var v = _rest[i];
                    float wy = m10 * v.x + m11 * v.y + m12 * v.z + m13;
                    float f = _axial[i] * (Stations - 1);
                    // For axial 0.5, f is 2.5, so stations 2 and 3 are blended halfway; at axial
                    // 1, f is 5 and the clamp to 4 blends stations 4 and 5 with weight 1, landing
                    // on the tip.
                    int a = Mathf.Min((int)f, Stations - 2);
                    float s = Mathf.Lerp(_surface[a], _surface[a + 1], f - a);
                    // Red runs from 1 when the vertex is 0.3 above the ground to 0 when it is 2
                    // below, matching the clear and buried thresholds above.
                    _colors[i] = new Color(Mathf.Clamp01(Mathf.InverseLerp(
                        2f, -0.3f, s - wy)), 0f, _throat[i] * throat, 1f);
                }
                fill = true;
            }
            else if (state >= 0)
            {
                if (state != _uniform)
                {
                    for (int i = 0; i < _colors.Length; i++)
                        _colors[i] = new Color(state, 0f, _throat[i] * throat, 1f);
                    fill = true;
                }
                else if (!Mathf.Approximately(throat, _lastThroat))
                {
                    // Same uniform state as last frame, so only the throat channel can have
                    // changed.
                    foreach (int i in _throatVerts) _colors[i].b = _throat[i] * throat;
                    fill = true;
                }
            }
            else if (!Mathf.Approximately(throat, _lastThroat))
            {
                // Mixed but skipped by the every-third-frame rule; the throat channel is still
                // kept current.
                foreach (int i in _throatVerts) _colors[i].b = _throat[i] * throat;
                fill = true;
            }
            _uniform = state;
            _lastThroat = throat;
            if (fill)
            {
                var col = Stopwatch.StartNew();
                // Colours are uploaded only when some entry changed, since this upload is the
                // costly step.
                _mesh.SetColors(_colors);
                ColourMs += col.Elapsed.TotalMilliseconds;
            }

            // Computed after the transform is set so it follows this frame's placement and scale.
            MouthWorld = transform.TransformPoint(_cfg.MouthPoint);
        }

        /// <summary>Fold the head's camera-facing skin into a global nearest-surface
        /// query. Mouth and teeth are deliberately omitted.</summary>
        public void NearestCameraSurface(Vector3 position, ref float bestSq, ref Vector3 closest, ref Vector3 normal)
        {
            var sw = Stopwatch.StartNew();
            CameraQueries++;
            try { NearestCore(position, ref bestSq, ref closest, ref normal); }
            finally { CameraMs += sw.Elapsed.TotalMilliseconds; }
        }

        private void NearestCore(Vector3 position, ref float bestSq, ref Vector3 closest, ref Vector3 normal)
        {
            // Skipped when the point is outside the reach sphere widened by the current best
            // distance, since no head triangle could then beat it.
            if (!NearHead(position, Mathf.Sqrt(bestSq)) || !BakeShell()) return;
            for (int i = 0; i < _cameraTriangles.Length; i += 3)
            {
                var a = _cameraVerts[_cameraTriangles[i]];
                var b = _cameraVerts[_cameraTriangles[i + 1]];
                var c = _cameraVerts[_cameraTriangles[i + 2]];
                var n = Vector3.Cross(b - a, c - a);
                // Degenerate triangles have no usable normal and are skipped.
                if (n.sqrMagnitude < 1e-12f) continue;
                var q = WyrmBody.ClosestOnTriangle(position, a, b, c);
                float d = (position - q).sqrMagnitude;
                // Only a strictly closer triangle replaces the result, so ties keep the earlier
                // hit, whether from this head or a previous caller.
                if (d >= bestSq) continue;
                bestSq = d;
                closest = q;
                // The normal follows the triangle's winding, which CameraInside relies on to tell
                // inside from outside.
                normal = n.normalized;
            }
        }

        public bool CameraInside(Vector3 worldPoint)
        {
            // Zero margin means the point must lie within the head's reach sphere itself.
            if (!NearHead(worldPoint, 0f) || !BakeShell()) return false;
            float sq = float.PositiveInfinity;
            var closest = worldPoint;
            var normal = Vector3.up;
            var sw = Stopwatch.StartNew();
            CameraQueries++;
            // NearestCore is called directly so the query is counted and timed once, not again by
            // the public wrapper.
            NearestCore(worldPoint, ref sq, ref closest, ref normal);
            CameraMs += sw.Elapsed.TotalMilliseconds;
            // Inside when the point lies behind the nearest face's normal; an infinite distance
            // means no triangle was found.
            return float.IsFinite(sq) && Vector3.Dot(worldPoint - closest, normal) < 0f;
        }

        private bool NearHead(Vector3 p, float margin)
        {
            if (_cameraTriangles == null || _cameraTriangles.Length == 0 || float.IsNaN(margin))
                return false;
            float half = _cfg.HeadLength * _scale * .5f;
            var centre = transform.position + transform.forward * half;
            // A sphere centred halfway along the head, radius 1.25 times half its length plus
            // margin: HeadLength 4 at scale 1 gives reach 2.5 plus margin. An infinite margin
            // always passes and a NaN one always fails.
            float reach = half * 1.25f + (float.IsInfinity(margin) ? 0f : margin);
            return float.IsInfinity(margin)
                || (p - centre).sqrMagnitude <= reach * reach;
        }

        private bool BakeShell()
        {
            // Rebaking is skipped when nothing has been posed since the last bake.
            if (_bakedPose == _pose && _cameraVerts.Count > 0) return true;
            _skin.BakeMesh(_cameraMesh, true);
            _cameraMesh.GetVertices(_cameraVerts);
            var t = _skin.transform;
            // The bake already includes scale, so only position and rotation are applied to bring
            // vertices into world space.
            var m = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
            for (int i = 0; i < _cameraVerts.Count; i++) _cameraVerts[i] = m.MultiplyPoint3x4(_cameraVerts[i]);
            _bakedPose = _pose;
            return _cameraVerts.Count > 0;
        }

        private void OnDestroy()
        {
            // Releases the runtime-created mesh copies, materials and graph.
            if (_cameraMesh != null) Destroy(_cameraMesh);
            if (_graph.IsValid()) _graph.Destroy();
            if (_mesh != null) Destroy(_mesh);
            if (_mouth != null) Destroy(_mouth);
            if (_tooth != null) Destroy(_tooth);
            if (_pouch != null) Destroy(_pouch);
        }
    }
}
