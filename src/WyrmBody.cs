/*
 * Builds and animates a procedural wyrm mesh: a tube of 60 elliptical rings laid along the path
 * the transform has travelled, plus jaws, mouth cavity, throat, teeth, tendrils, mandibles, fins,
 * dorsal spine and ridge. Init sets the driver and terrain, pre-fills a ring buffer of path
 * samples and builds the fixed triangle list. Each LateUpdate records a sample, ticks
 * articulation, rebuilds every vertex attribute in local space and uploads them with material
 * parameters. Ring frames come from a Hermite neck leaving the head pose and a Catmull-Rom curve
 * through the samples; they are then waved, separated and pushed off rock. The final centres feed
 * contact, clearance, resource-attachment and camera queries.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// Init must run before the first LateUpdate, because LateUpdate and most queries dereference
    /// _controller, _mesh and Articulation, and only Init assigns them.
    /// </summary>
    public sealed class WyrmBody : MonoBehaviour
    {
        /// <summary>
        /// Rings still drawn at full size: BodyRings minus the driver's BodyRingsLost, clamped so
        /// at least 30 remain. Each vertex rebuild rewrites it, and the ring queries use it as
        /// their upper bound.
        /// </summary>
        public int LiveBodyRings { get; private set; } = BodyRings;

        // Pose samples every 0.75 m (one ring spacing).
        readonly Vector3[] _samplePos = new Vector3[PathCapacity];
        /// <summary>
        /// Forward and up of the transform at the moment each sample was stored, indexed the same
        /// way as _samplePos.
        /// </summary>
        readonly Vector3[] _sampleFwd = new Vector3[PathCapacity];
        readonly Vector3[] _sampleUp  = new Vector3[PathCapacity];

        /// <summary>
        /// Published per-ring results of the last rebuild: final centre after waving, separation
        /// and rock pushes, and the offset those pushes added to the pre-separation centre. The
        /// ready flag is only ever set, so it means the ring has been written at least once.
        /// </summary>
        readonly Vector3[] _solidRingCenters = new Vector3[BodyRings];
        readonly Vector3[] _solidRingOffsets = new Vector3[BodyRings];
        readonly bool[] _solidRingReady = new bool[BodyRings];

        /// <summary>
        /// Per-vertex buffers of VertCount entries, refilled in mesh-local space by each rebuild
        /// and uploaded whole. Colour red holds emergence on body parts; cavity and throat instead
        /// write red 1 and a glow value in blue.
        /// </summary>
        readonly Vector3[] _verts   = new Vector3[VertCount];
        readonly Vector3[] _normals = new Vector3[VertCount];
        readonly Color[]   _colors  = new Color[VertCount];
        readonly Vector2[] _uvs     = new Vector2[VertCount];
        readonly Vector4[] _tangents = new Vector4[VertCount];

        /// <summary>
        /// Pushed to the material only after SetTint has raised _tinted.
        /// </summary>
        Color _hideTint = Color.white, _emberTint = Color.white;

        /// <summary>
        /// Per-rebuild scratch frame for each live ring. The ring loop fills it, SeparateBody and
        /// the rock pass move it, and the vertex writers read it back. _passRaw keeps centres from
        /// before any separation, and _passOnRock marks rings that touched basalt.
        /// </summary>
        readonly Vector3[] _passCenter = new Vector3[BodyRings];
        readonly Vector3[] _passFwd = new Vector3[BodyRings];
        readonly Vector3[] _passUp = new Vector3[BodyRings];
        readonly Vector3[] _passRight = new Vector3[BodyRings];
        readonly float[] _passRadius = new float[BodyRings];
        /// <summary>
        /// SeparateBody's working arrays: the push gathered in one sweep, the smoothed push
        /// actually applied, each ring's mobility weight, and the total distance each ring moved
        /// over all sweeps.
        /// </summary>
        readonly Vector3[] _separateDelta = new Vector3[BodyRings];
        readonly Vector3[] _separateSmooth = new Vector3[BodyRings];
        readonly float[] _separateWeight = new float[BodyRings];
        readonly float[] _separateMoved = new float[BodyRings];
        readonly Vector3[] _passRaw = new Vector3[BodyRings];
        readonly bool[] _passOnRock = new bool[BodyRings];

        /// <summary>
        /// Ring bounds used by ZoneOfRing: rings 0-3 are head, 4-7 neck, 8-35 trunk, and 36 onward
        /// tail.
        /// </summary>
        public const int NeckStartRing = 4;
        public const int TrunkStartRing = 8;
        public const int TailStartRing = 36;

        IWyrmBodyDriver _controller;
        /// <summary>
        /// Eased 0..1 weight for the head lift while brine is carried back. LateUpdate advances it,
        /// and the rebuild smoothsteps it before use.
        /// </summary>
        float _brineReturnPose;
        ITerrain _terrain;
        /// <summary>
        /// _sampleHead is the ring-buffer slot of the newest sample, and _sampleCount is how many
        /// slots hold samples; Init fills every slot.
        /// </summary>
        int _sampleCount;
        int _sampleHead;
        /// <summary>
        /// _distSinceLastSample is the path length covered since the newest sample was placed, and
        /// it drops below RingSpacing after each record. _distanceTravelled adds up all motion,
        /// backward included, and drives the undulation phase.
        /// </summary>
        Vector3 _lastRecordedPos;
        float _distSinceLastSample;
        float _distanceTravelled;
        Mesh _mesh;
        /// <summary>
        /// The fixed index list also given to the mesh; camera queries walk it against the current
        /// _verts.
        /// </summary>
        int[] _cameraTriangles;
        Renderer _renderer;
        Material _burrowHintMaterial;
        WyrmAuthoredHead _authoredHead;
        /// <summary>
        /// Static, so once any instance builds an authored head, RadiusForRing uses the
        /// authored-head bulge profile for every instance; nothing shown resets it.
        /// </summary>
        static bool s_authoredHeadLayout;
        Material _mat;
        bool _tinted;

        public Vector3 TailWorldPosition => _tailWorldPosition;
        Vector3 _tailWorldPosition;
        /// <summary>
        /// Negative indices count as Head and anything past 35 counts as Tail; there is no upper
        /// bound check.
        /// </summary>
        public static BodyZone ZoneOfRing(int ring)
        {
            if (ring < NeckStartRing) return BodyZone.Head;
            if (ring < TrunkStartRing) return BodyZone.Neck;
            if (ring < TailStartRing) return BodyZone.Trunk;
            return BodyZone.Tail;
        }
        public WyrmArticulation Articulation { get; private set; }

        public int AuthoredNeckRing { get; private set; }
        public bool HasAuthoredHead => _authoredHead != null;

        /// <summary>
        /// Fails for indices outside the live rings or rings never written. The radius is the pass
        /// radius, so unlike RingRadius it includes brine swell and stump taper.
        /// </summary>
        public bool TryContactSample(int i, out WyrmContactSample sample)
        {
            sample = default;
            if (i < 0 || i >= LiveBodyRings || !_solidRingReady[i]) return false;
            sample = new WyrmContactSample {
                center = _solidRingCenters[i],
                up = _passUp[i],
                radius = _passRadius[i],
                ring = i,
            };
            return true;
        }

        public Vector3 RingCenter(int i)
        {
            // Clamps into the live range, so out-of-range indices return the first or last live
            // ring. Returns the transform position until that ring has been written.
            i = Mathf.Clamp(i, 0, Mathf.Max(0, LiveBodyRings - 1));
            return _solidRingReady[i] ? _solidRingCenters[i] : transform.position;
        }

        // Spine-path spacing is one ring at full growth; ring radii also scale
        // with stage width.
        public float SelfClearance(out int worstI, out int worstJ)
        {
            // Expected centre gap per ring-index step, scaled by the stage length factor exactly
            // as GetRingFrame spaces rings.
            float step = RingSpacing
                             * CinderConfig.StageLerp(CinderConfig.StageLengthScale,
                                                      _controller.StageScale01);
            // The result is the smallest ratio of actual to expected distance over non-adjacent
            // ready pairs; below 1 means two rings sit closer than spacing or radii allow. It
            // stays +infinity with both indices -1 when no such pair is ready.
            float worst = float.PositiveInfinity;
            worstI = worstJ = -1;
            int live = LiveBodyRings;
            for (int i = 0; i < live; i++)
            {
                if (!_solidRingReady[i]) continue;
                Vector3 ci = _solidRingCenters[i];
                float ri = RingRadius(i);
                for (int j = i + 2; j < live; j++)    // j=i+1 is adjacent, always overlapping
                {
                    if (!_solidRingReady[j]) continue;
                    // Expected distance is the lesser of the path gap and the summed radii.
                    // Example with length factor 1: rings 10 and 12 give 1.5 m, less than their
                    // roughly 3.2 m of summed radius, so a 1.2 m separation yields 0.8.
                    float through = Mathf.Min((j - i) * step,
                                              ri + RingRadius(j));
                    // Skips pairs whose expected distance is near zero, where the ratio would blow
                    // up.
                    if (through < 1e-3f) continue;
                    float r = Vector3.Distance(ci, _solidRingCenters[j]) / through;
                    if (r < worst) { worst = r; worstI = i; worstJ = j; }
                }
            }
            return worst;
        }

        // Logging helper.
        public string DebugPathSamples(int n)
        {
            // Lists the distance since the last sample, then the n newest recorded positions,
            // newest first, clamped to the recorded count.
            var sb = new System.Text.StringBuilder();
            sb.Append($"distSince={_distSinceLastSample:0.00} ");
            for (int k = 1; k <= Mathf.Min(n, _sampleCount); k++)
            {
                SampleAt(k, out Vector3 p, out _, out _);
                sb.Append(p.ToString("F2")).Append(' ');
            }
            return sb.ToString();
        }
        /// <summary>
        /// The index is clamped over all 60 rings, not just the live ones, so lost rings return
        /// whatever offset they last stored.
        /// </summary>
        public Vector3 RingTerrainOffset(int i)
            => _solidRingOffsets[Mathf.Clamp(i, 0, BodyRings - 1)];
        // Same scaled radius as RadiusForRing.
        public float RingRadius(int i)
            => RadiusForRing(Mathf.Clamp(i, 0, BodyRings - 1)) * _lastStageScale;
        // Radius of the hinge ring in front of body ring 0, scaled by the stage.
        public float HeadRadius => MandibleLength * ProwScale2 * ProwXScale * _lastStageScale;

        /// <summary>
        /// Linear scan over the ready live rings. Returns false, with ring -1 and distance
        /// MaxValue, when none is ready.
        /// </summary>
        public bool NearestRing(Vector3 worldPoint, out int ring, out float distance)
        {
            ring = -1; distance = float.MaxValue;
            int live = LiveBodyRings;
            for (int i = 0; i < live; i++)
            {
                if (!_solidRingReady[i]) continue;
                float d = Vector3.Distance(_solidRingCenters[i], worldPoint);
                if (d < distance) { distance = d; ring = i; }
            }
            return ring >= 0;
        }

        // Trunk = body rings TrunkStartRing..TailStartRing-1.
        public void TrunkAxis(out Vector3 centroid, out Vector3 axis)
        {
            // Averages the ready trunk rings, clipped to the live count. Because live is at least
            // 30, the trunk range itself is never empty, though rings not yet written are skipped.
            centroid = Vector3.zero;
            axis = Vector3.zero;
            int n = 0;
            int end = Mathf.Min(TailStartRing, LiveBodyRings);
            for (int i = TrunkStartRing; i < end; i++)
            {
                if (!_solidRingReady[i]) continue;
                centroid += _solidRingCenters[i]; n++;
            }
            if (n == 0) { centroid = transform.position; axis = transform.forward; return; }
            centroid /= n;
            // The axis runs from the last trunk ring toward the first, so it points headward. A
            // missing endpoint falls back to the centroid, and a near-zero axis falls back to
            // transform.forward.
            Vector3 a = _solidRingReady[TrunkStartRing]
                ? _solidRingCenters[TrunkStartRing] : centroid;
            Vector3 b = _solidRingReady[end - 1]
                ? _solidRingCenters[end - 1] : centroid;
            axis = a - b;
            axis = axis.sqrMagnitude > 1e-6f ? axis.normalized : transform.forward;
        }

        public void SetTint(Color hideTint, Color emberTint)
        {
            _hideTint = hideTint;
            _emberTint = emberTint;
            _tinted = true;
        }

        public void Init(IWyrmBodyDriver controller, ITerrain terrain)
        {
            _controller = controller;
            _terrain = terrain;
            _tailWorldPosition = transform.position;

            // Articulation is sized for all 60 rings and uses the active combat config, or its
            // defaults.
            Articulation = new WyrmArticulation(WyrmCombatConfig.ActiveOrDefaults(), BodyRings);

            // Pre-fill samples so the wyrm trails itself from frame 1 instead
            // of folding into a nub.
            Vector3 p0 = transform.position;
            Vector3 f0 = transform.forward;
            Vector3 u0 = transform.up;
            _lastRecordedPos = p0;
            // The head slot is the last index, so the next RecordPathSample write wraps to slot 0.
            // Slot head-k gets the point k ring spacings straight behind the start; k=2 lands 1.5
            // m back, so the body starts out fully extended.
            _sampleHead = PathCapacity - 1;
            _sampleCount = PathCapacity;
            for (int k = 0; k < PathCapacity; k++)
            {
                int idx = _sampleHead - k;
                if (idx < 0) idx += PathCapacity;
                _samplePos[idx]  = p0 - f0 * (RingSpacing * k);
                _sampleFwd[idx]  = f0;
                _sampleUp[idx]   = u0;
            }

            // BuildMesh fills the vertex arrays through RebuildVertexArrays, which reads
            // _controller, _terrain and Articulation, so those must be assigned first.
            BuildMesh();
            gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            // Without the shader, _mat stays null: LateUpdate then skips every material update,
            // and the authored head is created with a null hide material.
            var shader = Shader.Find("Cinder/WyrmHide");
            if (shader != null)
            {
                _mat = new Material(shader);
                // The captured scan is the hide's single source — every ring reads
                // the same samples. A missing scan leaves the procedural-only look.
                var albedo = Resources.Load<Texture2D>("Wyrm/scales_albedo");
                var normals = Resources.Load<Texture2D>("Wyrm/scales_normal");
                var rough = Resources.Load<Texture2D>("Wyrm/scales_roughness");
                // The scan textures are used only when all three load; otherwise scale strength,
                // scale normal strength and groove glint are set to zero.
                if (albedo != null && normals != null && rough != null)
                {
                    _mat.SetTexture(ScaleAlbedoId, albedo);
                    _mat.SetTexture(ScaleNormalId, normals);
                    _mat.SetTexture(ScaleRoughId, rough);
                }
                else
                {
                    _mat.SetFloat(ScaleStrengthId, 0f);
                    _mat.SetFloat(ScaleNormalStrengthId, 0f);
                    _mat.SetFloat(GrooveGlintId, 0f);
                    Debug.LogWarning("[Cinder] Wyrm scale scan missing under Resources/Wyrm; hide falls back to the procedural-only look.");
                }
                _renderer.sharedMaterial = _mat;
            }
            else Debug.LogWarning("[Cinder] Shader 'Cinder/WyrmHide' not found; wyrm body will render pink.");
            // Shadows on.
            _renderer.shadowCastingMode = ShadowCastingMode.On;

            // Child renderer: same mesh topology, burrowed composite. A child
            // inherits the body's transform — the hint can never drift.
            var burrowHintShader = Shader.Find("Cinder/WyrmBurrowHint");
            if (burrowHintShader != null)
            {
                _burrowHintMaterial = new Material(burrowHintShader);
                // The hint child shares this body's Mesh instance, so each frame's vertex upload
                // moves both; it neither casts nor receives shadows.
                var hintGo = new GameObject("Buried position hint") { layer = gameObject.layer };
                hintGo.transform.SetParent(transform, false);
                hintGo.AddComponent<MeshFilter>().sharedMesh = _mesh;
                var hintRenderer = hintGo.AddComponent<MeshRenderer>();
                hintRenderer.sharedMaterial = _burrowHintMaterial;
                hintRenderer.shadowCastingMode = ShadowCastingMode.Off;
                hintRenderer.receiveShadows = false;
            }
            else Debug.LogWarning("[Cinder] Buried position hint shader missing");
            // Created after both materials so it can receive them; a non-null result also raises
            // the static bulge-layout flag.
            _authoredHead = WyrmAuthoredHead.TryCreate(transform, _mat, _burrowHintMaterial);
            if (_authoredHead != null) s_authoredHeadLayout = true;
        }

        // Triangles are authored once; the vertex buffer is rebuilt every frame.
        void BuildMesh()
        {
            // Marked dynamic because vertex data is re-uploaded every LateUpdate while the
            // topology stays fixed.
            _mesh = new Mesh { name = "WyrmHide" };
            _mesh.MarkDynamic();

            // Index counts per part, at six indices per quad and three per triangle. Their sum
            // sizes the array exactly, and t ends at its length. Example: the body tube has 60
            // ring gaps × 16 quads × 6 = 5760 indices.
            int bodyTris = BodyRings * RingVerts * 6;
            int jawTris = 4 * (HalfRingVerts - 1) * 6;
            int tipTris = 2 * (HalfRingVerts - 1) * 3;
            int finTris = (FinRingCount - 1) * 12;
            int tendrilTris = TendrilCount * TendrilSegments * 12;
            int throatTris = ThroatRimVerts * 6;
            int spineTris = (SpineRingCount - 1) * 12;
            int ridgeTris = (RidgeRingCount - 1) * (RidgeVertsPerRing - 1) * 6;
            int mandibleTris = MandibleCount * (MandibleRings - 1) * MandibleRingVerts * 6;
            int cavityTris = (CavityRings - 1) * CavityRingVerts * 6;
            int toothTris = ToothCount * 2 * ToothRingVerts * 3;
            var tris = new int[bodyTris + jawTris + tipTris + finTris + tendrilTris + throatTris
                               + spineTris + ridgeTris + mandibleTris + cavityTris + toothTris];
            int t = 0;

            // Mouth cavity: stacked rings facing inward.
            for (int ring = 0; ring < CavityRings - 1; ring++)
            {
                // Cavity quads wind a, b, an, the reverse of the body tube, which matches the
                // inward normals WriteCavity writes.
                int near = CavityBaseVert + ring * CavityRingVerts;
                int far = near + CavityRingVerts;
                for (int k = 0; k < CavityRingVerts; k++)
                {
                    int a = near + k;
                    int an = near + (k + 1) % CavityRingVerts;
                    int b = far + k;
                    int bn = far + (k + 1) % CavityRingVerts;
                    tris[t++] = a; tris[t++] = b; tris[t++] = an;
                    tris[t++] = an; tris[t++] = b; tris[t++] = bn;
                }
            }

            // Throat disc, double-sided.
            for (int k = 0; k < ThroatRimVerts; k++)
            {
                int a = ThroatBaseVert + k;
                int b = ThroatBaseVert + (k + 1) % ThroatRimVerts;
                // Each rim segment is emitted in both windings, so the disc shows from either
                // side.
                tris[t++] = ThroatCenterVertIndex; tris[t++] = a; tris[t++] = b;
                tris[t++] = ThroatCenterVertIndex; tris[t++] = b; tris[t++] = a;
            }

            // Teeth: four sides fanned to the apex.
            for (int tooth = 0; tooth < ToothCount * 2; tooth++)
            {
                // Each tooth owns ToothVerts consecutive vertices: four base corners, then the
                // apex.
                int baseV = ToothBaseVert + tooth * ToothVerts;
                int apex = baseV + ToothRingVerts;
                for (int k = 0; k < ToothRingVerts; k++)
                {
                    tris[t++] = apex;
                    tris[t++] = baseV + (k + 1) % ToothRingVerts;
                    tris[t++] = baseV + k;
                }
            }

            // Body tube: hinge ring 0 through the last body ring.
            for (int ring = 0; ring < BodyRings; ring++)
            {
                // Tube ring ring+1 holds body ring ring. The first gap joins the hinge ring to
                // body ring 0, and the last ends at tube ring 60, vertices 960-975.
                int near = ring * RingVerts;
                int far = (ring + 1) * RingVerts;
                for (int k = 0; k < RingVerts; k++)
                {
                    int a = near + k;
                    int an = near + (k + 1) % RingVerts;
                    int b = far + k;
                    int bn = far + (k + 1) % RingVerts;
                    tris[t++] = a; tris[t++] = an; tris[t++] = b;
                    tris[t++] = an; tris[t++] = bn; tris[t++] = b;
                }
            }

            // Jaw skirts: ring 0 halves to ring 1 halves, ring 1 halves to the hinge.
            void Strip(int front, int back)
            {
                // Joins two eight-vertex arcs with seven quads. A back index below RingVerts
                // addresses the hinge ring, whose 16 vertices wrap: starting at 12 gives 12, 13,
                // 14, 15, 0, 1, 2, 3.
                for (int k = 0; k < HalfRingVerts - 1; k++)
                {
                    // Hinge ring indices wrap around the full ring.
                    int b0 = back < RingVerts ? (back + k) % RingVerts : back + k;
                    int b1 = back < RingVerts ? (back + k + 1) % RingVerts : back + k + 1;
                    tris[t++] = front + k; tris[t++] = front + k + 1; tris[t++] = b0;
                    tris[t++] = front + k + 1; tris[t++] = b1; tris[t++] = b0;
                }
            }
            // Within each jaw, ring 0 links to ring 1, and ring 1 links to the hinge. Upper arcs
            // start at hinge vertex 12 (the -90° side) and lower arcs at vertex 4 (+90°), matching
            // the start angles in WriteHalfRing.
            Strip(Ring0UpperBase, Ring1UpperBase);
            Strip(Ring0LowerBase, Ring1LowerBase);
            Strip(Ring1UpperBase, RingVerts * 3 / 4);
            Strip(Ring1LowerBase, RingVerts / 4);

            // Jaw tips.
            for (int k = 0; k < HalfRingVerts - 1; k++)
            {
                // Fans each jaw's ring 0 arc to its tip vertex, closing the snout.
                tris[t++] = TipUpperVertIndex;
                tris[t++] = Ring0UpperBase + k + 1;
                tris[t++] = Ring0UpperBase + k;
            }
            for (int k = 0; k < HalfRingVerts - 1; k++)
            {
                tris[t++] = TipLowerVertIndex;
                tris[t++] = Ring0LowerBase + k + 1;
                tris[t++] = Ring0LowerBase + k;
            }

            // Fins: two-sided ribbon along the fin rings.
            for (int f = 0; f < FinRingCount - 1; f++)
            {
                // Each fin ring has a left and a right copy of its base and tip. The two sides
                // wind in opposite directions so that each copy faces along its own normal.
                FinVertIndices(f, out int bl0, out int tl0, out int br0, out int tr0);
                FinVertIndices(f + 1, out int bl1, out int tl1, out int br1, out int tr1);
                tris[t++] = bl0; tris[t++] = tl0; tris[t++] = bl1;
                tris[t++] = bl1; tris[t++] = tl0; tris[t++] = tl1;
                tris[t++] = br0; tris[t++] = br1; tris[t++] = tr0;
                tris[t++] = br1; tris[t++] = tr1; tris[t++] = tr0;
            }

            // Tendrils: two-sided strips per strand.
            for (int s = 0; s < TendrilCount; s++)
            {
                for (int p = 0; p < TendrilSegments; p++)
                {
                    // Points p and p+1 of strand s bound one segment, and the four indices per
                    // point give both faces.
                    TendrilVertIndices(s, p, out int nl0, out int fl0, out int nr0, out int fr0);
                    TendrilVertIndices(s, p + 1, out int nl1, out int fl1, out int nr1, out int fr1);
                    tris[t++] = nl0; tris[t++] = fl0; tris[t++] = nl1;
                    tris[t++] = nl1; tris[t++] = fl0; tris[t++] = fl1;
                    tris[t++] = nr0; tris[t++] = nr1; tris[t++] = fr0;
                    tris[t++] = nr1; tris[t++] = fr1; tris[t++] = fr0;
                }
            }

            // Dorsal spine: two faces between neighbouring rings.
            for (int s = 0; s < SpineRingCount - 1; s++)
            {
                // Three vertices per spine ring make a tooth-shaped cross-section. Neighbouring
                // rings are joined by a left and a right face that meet at the tips.
                SpineVertIndices(s, out int bl0, out int tip0, out int br0);
                SpineVertIndices(s + 1, out int bl1, out int tip1, out int br1);
                tris[t++] = bl0; tris[t++] = tip0; tris[t++] = bl1;
                tris[t++] = bl1; tris[t++] = tip0; tris[t++] = tip1;
                tris[t++] = br0; tris[t++] = br1; tris[t++] = tip0;
                tris[t++] = br1; tris[t++] = tip1; tris[t++] = tip0;
            }

            // Ridge: three quads across each pair of rings.
            for (int r = 0; r < RidgeRingCount - 1; r++)
            {
                // Ridge corners form an open strip with no wrap: three quads run skirt, crest,
                // crest, skirt.
                int near = RidgeBaseVert + r * RidgeVertsPerRing;
                int far = near + RidgeVertsPerRing;
                for (int k = 0; k < RidgeVertsPerRing - 1; k++)
                {
                    int a = near + k;
                    int an = near + k + 1;
                    int b = far + k;
                    int bn = far + k + 1;
                    tris[t++] = a; tris[t++] = an; tris[t++] = b;
                    tris[t++] = an; tris[t++] = bn; tris[t++] = b;
                }
            }

            // Mandibles: tapered six-sided tubes.
            for (int m = 0; m < MandibleCount; m++)
            {
                for (int k = 0; k < MandibleRings - 1; k++)
                {
                    // With v=0, MandibleVertIndex returns the first vertex of ring k; the modulo
                    // on v closes each six-sided ring.
                    int lo = MandibleVertIndex(m, k, 0);
                    int hi = MandibleVertIndex(m, k + 1, 0);
                    for (int v = 0; v < MandibleRingVerts; v++)
                    {
                        int nv = (v + 1) % MandibleRingVerts;
                        tris[t++] = hi + v; tris[t++] = hi + nv; tris[t++] = lo + v;
                        tris[t++] = hi + nv; tris[t++] = lo + nv; tris[t++] = lo + v;
                    }
                }
            }

            // Logs the vertex count beside the highest referenced index, so the two can be
            // compared.
            int maxIndex = -1;
            for (int k = 0; k < tris.Length; k++)
                if (tris[k] > maxIndex) maxIndex = tris[k];
            Debug.Log($"[WyrmBody] verts={VertCount} tris={tris.Length / 3} maxIndex={maxIndex}");

            // The vertex arrays are uploaded before SetTriangles, because Unity rejects indices
            // beyond the current vertex count.
            RebuildVertexArrays();
            _mesh.SetVertices(_verts);
            _mesh.SetNormals(_normals);
            _mesh.SetColors(_colors);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetTangents(_tangents);
            // Camera queries reuse the very index array that the mesh uses.
            _cameraTriangles = tris;
            _mesh.SetTriangles(tris, 0);
            _mesh.RecalculateBounds();
        }

        void LateUpdate()
        {
            ResourceGathering gathering = ResourceGathering.Active;
            // The lift target applies only while this wyrm owns the active gathering, the mouth is
            // working but not gathering, the wyrm is at the surface, and run input is not blocked.
            bool brineReturn = gathering != null
                && ReferenceEquals(gathering.Owner, _controller)
                && gathering.MouthWorking
                && !gathering.GatheringNow
                && gathering.Owner.Depth == DepthState.Surface
                && !Cinder.Flow.GameFlow.RunInputBlocked;
            // MoveTowards reaches 1 in 0.35 s when rising and returns to 0 in 0.5 s when falling;
            // at 60 fps a rising step is about 0.048.
            _brineReturnPose = Mathf.MoveTowards(_brineReturnPose, brineReturn ? 1f : 0f,
                                                 Time.deltaTime / (brineReturn ? 0.35f : 0.5f));

            // Order matters: the new path sample and the articulation tick must land before the
            // rebuild reads them. Articulation ticks only in play mode.
            RecordPathSample();
            if (Application.isPlaying)
                Articulation.Tick(Time.deltaTime, _controller.StageScale01);
            RebuildVertexArrays();
            _mesh.SetVertices(_verts);
            _mesh.SetNormals(_normals);
            _mesh.SetColors(_colors);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetTangents(_tangents);
            // Bounds are recomputed each frame because the trailing body moves within local space.
            _mesh.RecalculateBounds();

            // Bodies without a material skip every shader update below.
            if (_mat == null) return;
            _mat.SetFloat(ExertionId, _controller.Exertion01);
            float stage = _controller.StageScale01;
            float[] stages = CinderConfig.StageBodyScale;
            // age maps the stage scale onto 0..1 between the first and last StageBodyScale
            // entries; a stage halfway between them gives 0.5.
            float age = Mathf.InverseLerp(stages[0], stages[stages.Length - 1], stage);
            WyrmHeadConfig head = WyrmHeadConfig.Current;
            float front = head.ScaledLength(age, CinderConfig.BodyLengthAtScale(stage));
            _mat.SetFloat(ScaleAgeId, age);
            _mat.SetFloat(ScaleFrontId, front);
            _mat.SetFloat(ScaleSoftId, head.ScaledEdge(front));
            _mat.SetFloat(GirthScaleId, stage);
            _mat.SetFloat(ScaleCellsId, head.ScaleTilesPerMetre);
            _mat.SetFloat(ScaleReliefId, head.ScaleRelief);
            _mat.SetFloat(ScaleMatteId, head.ScaledGloss);

            ResourceGathering active = ResourceGathering.Active;
            bool owned = active != null && ReferenceEquals(active.Owner, _controller);
            // Non-owners send -1 growth and zero skin feedback, so another wyrm's gathering does
            // not show on this hide.
            _mat.SetFloat(ResourceGrowthId, owned ? active.GrowthPulse : -1f);
            _mat.SetVector(ResourceSkinId, owned ? active.SkinFeedback : Vector4.zero);
            if (_tinted)
            {
                _mat.SetColor(HideTintId, _hideTint);
                _mat.SetColor(EmberTintId, _emberTint);
            }
            if (_authoredHead != null) _authoredHead.SyncHide(_mat);
        }

        void RecordPathSample()
        {
            Vector3 pos = transform.position;
            Vector3 prev = _lastRecordedPos;
            float moved = Vector3.Distance(pos, prev);
            bool reversing = _controller is WyrmController wyrm && wyrm.Reversing;
            // Backward motion is detected either from the WyrmController's Reversing flag or from
            // movement against transform.forward, ignoring moves under 0.1 mm.
            if (reversing || (moved > 1e-4f && Vector3.Dot(pos - prev, transform.forward) < 0f))
            {
                // Moving backwards: carry the whole trail along instead of recording.
                Vector3 delta = pos - prev;
                // Every stored sample shifts by the same delta, so the trail slides rigidly. No
                // sample is added, and _distSinceLastSample is unchanged.
                for (int k = 0; k < _samplePos.Length; k++) _samplePos[k] += delta;
                _distanceTravelled += moved;
                _lastRecordedPos = pos;
                return;
            }

            _distSinceLastSample += moved;
            _distanceTravelled += moved;
            _lastRecordedPos = pos;
            // carried is the distance covered before this frame's move. Each crossing of a
            // RingSpacing multiple inserts a sample interpolated along prev→pos. Example: carried
            // 0.5 and moved 0.5 give 1.0 in total; the first sample lands at along 0.25, t 0.5
            // (the midpoint), leaving 0.25.
            float carried = _distSinceLastSample - moved;
            int step = 1;
            // A long frame can insert several samples, all carrying the current transform's
            // forward and up.
            while (_distSinceLastSample >= RingSpacing)
            {
                float along = step * RingSpacing - carried;
                float t = moved > 1e-6f ? Mathf.Clamp01(along / moved) : 1f;
                _sampleHead = (_sampleHead + 1) % PathCapacity;
                _samplePos[_sampleHead] = Vector3.Lerp(prev, pos, t);
                _sampleFwd[_sampleHead] = transform.forward;
                _sampleUp[_sampleHead] = transform.up;
                // The count stops at capacity; after that, each new sample overwrites the oldest
                // slot.
                if (_sampleCount < PathCapacity) _sampleCount++;
                _distSinceLastSample -= RingSpacing;
                step++;
            }
        }

        void SampleAt(int k, out Vector3 pos, out Vector3 fwd, out Vector3 up)
        {
            // Index 0 means the live transform pose, k=1 the newest recorded sample, and k=2 the
            // one before it.
            if (k <= 0)
            {
                pos = transform.position; fwd = transform.forward; up = transform.up;
                return;
            }
            int back = k - 1;
            // Requests past the recorded history clamp to the oldest sample, so distant rings pile
            // up there.
            if (back >= _sampleCount) back = _sampleCount - 1;
            if (back < 0)
            {
                pos = transform.position; fwd = transform.forward; up = transform.up;
                return;
            }
            // Adding a multiple of PathCapacity keeps the value non-negative before the modulo,
            // since C#'s % keeps the sign of the dividend.
            int idx = (_sampleHead - back + PathCapacity * 4) % PathCapacity;
            pos = _samplePos[idx];
            fwd = _sampleFwd[idx];
            up = _sampleUp[idx];
        }

        public bool TryGetMouthCenter(out Vector3 point)
        {
            point = transform.position;
            // Fails only before BuildMesh has run. Without the authored head, the result is the
            // midpoint of the two jaw tip vertices, which spread apart as the jaw opens.
            if (_mesh == null) return false;
            if (_authoredHead != null)
            {
                point = _authoredHead.MouthWorld;
                return true;
            }
            point = transform.TransformPoint((_verts[TipUpperVertIndex] + _verts[TipLowerVertIndex]) * 0.5f);
            return true;
        }

        public bool TryGetResourceSurface(int ring, int side, out Vector3 point, out Vector3 normal)
        {
            point = transform.position;
            normal = transform.up;
            if (_mesh == null) return false;
            // The ring is clamped to body rings 4..52 and mapped to tube ring ring+1. The side
            // wraps into 0..15 even when negative, so side -1 gives vertex 15 of that ring.
            int idx = (Mathf.Clamp(ring, 4, 52) + 1) * RingVerts + (side % RingVerts + RingVerts) % RingVerts;
            point = transform.TransformPoint(_verts[idx]);
            normal = transform.TransformDirection(_normals[idx]).normalized;
            // Reports false when the stored normal is zero, as before the vertices have been
            // written.
            return normal.sqrMagnitude > 0.5f;
        }

        public bool TryGetResourceSurface(float ring, float side, out Vector3 point, out Vector3 normal)
        {
            // Resolved in mesh-local space through a binding, then converted to world space.
            bool ok = TryGetResourceSurfaceLocal(ring, side, out point, out normal);
            point = transform.TransformPoint(point);
            normal = transform.TransformDirection(normal);
            return ok;
        }

        public static ResourceSurfaceBinding BindResourceSurface(float ring, float side)
        {
            // The ring is clamped to 4..51 so the quad's far edge stays within body ring 52. The
            // side wraps over the 16 ring vertices, and s+1 wraps from 15 back to 0.
            ring = Mathf.Clamp(ring, 4f, 51f);
            side = Mathf.Repeat(side, RingVerts);
            int r = Mathf.FloorToInt(ring);
            int s = Mathf.FloorToInt(side);
            float fr = ring - r;
            float fs = side - s;
            // Body ring r lives at tube ring r+1, hence the +1.
            int v00 = (r + 1) * RingVerts + s;
            int v10 = v00 + RingVerts;
            int v01 = (r + 1) * RingVerts + (s + 1) % RingVerts;
            int v11 = v01 + RingVerts;
            // Picks one of the quad's two triangles and returns barycentric weights that sum to 1.
            // Example: ring 10.25, side 3.5 give r 10, s 3, fr 0.25, fs 0.5; the sum 0.75 ≤ 1
            // selects a=179, b=195, c=180 with weights 0.25, 0.25, 0.5.
            if (fr + fs <= 1f)
                return new ResourceSurfaceBinding { a = v00, b = v10, c = v01, wa = 1f - fr - fs, wb = fr, wc = fs };
            // For the far triangle the weights are fr+fs-1, 1-fs and 1-fr; fr 0.75 and fs 0.5 give
            // 0.25, 0.5, 0.25.
            return new ResourceSurfaceBinding { a = v11, b = v10, c = v01, wa = fr + fs - 1f, wb = 1f - fs, wc = 1f - fr };
        }

        /// <summary>
        /// Indices stay meaningful because the topology never changes, so a binding can be computed
        /// once and re-evaluated every frame against the current vertices.
        /// </summary>
        public bool TryGetResourceSurfaceLocal(ResourceSurfaceBinding binding, out Vector3 point, out Vector3 normal)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            if (_mesh == null) return false;
            point = _verts[binding.a] * binding.wa + _verts[binding.b] * binding.wb + _verts[binding.c] * binding.wc;
            normal = (_normals[binding.a] * binding.wa + _normals[binding.b] * binding.wb + _normals[binding.c] * binding.wc).normalized;
            return normal.sqrMagnitude > 0.5f;
        }

        public bool TryGetResourceSurfaceLocal(float ring, float side, out Vector3 point, out Vector3 normal)
            => TryGetResourceSurfaceLocal(BindResourceSurface(ring, side), out point, out normal);

        // Ring frame along the body: a Hermite neck from the head pose into the
        // recorded path, then the recorded path itself.
        void GetRingFrame(int i, out Vector3 center, out Vector3 fwd, out Vector3 up, out Vector3 right)
        {
            // Ring i's distance behind the head scales with the stage length factor.
            float lengthScale = CinderConfig.StageLerp(CinderConfig.StageLengthScale, _controller.StageScale01);
            float along = i * RingSpacing * lengthScale;
            // The neck is at least six ring spacings long, grows with the configured turn radii
            // times the stage, and is capped at a third of the body. With length factor 1 the
            // floor is 4.5 m and the cap 59 × 0.75 × 0.33 ≈ 14.6 m.
            float neckLength = Mathf.Min((BodyRings - 1) * RingSpacing * lengthScale * 0.33f,
                Mathf.Max(6 * RingSpacing * lengthScale,
                          WyrmGrowthConfig.Current.NeckTurnRadii * MandibleLength * _controller.StageScale01));
            if (along < neckLength)
            {
                // The neck ends on the recorded path at the neck length, so the Hermite section
                // meets the Catmull-Rom section at the same position and direction.
                RecordedPathFrame(neckLength, out Vector3 neckEnd, out Vector3 endFwd, out Vector3 endUp, out _);
                Vector3 headPos = transform.position;
                Vector3 headFwd = transform.forward;
                // The handle shifts from the neck length toward BentNeckHandle times it as the
                // angle between the head and neck-end directions nears 90°; bends past 90° are
                // clamped.
                float bend = Vector3.Angle(headFwd, endFwd) / 90f;
                float handle = neckLength * Mathf.Lerp(1f, WyrmGrowthConfig.Current.BentNeckHandle, Mathf.Clamp01(bend));
                // Both tangents point tailward (negative forward), because the curve runs from the
                // head to the neck end.
                Vector3 m0 = -headFwd * handle;
                Vector3 m1 = -endFwd * handle;
                float step = RingSpacing * lengthScale;
                // The arc-length parameter spaces rings evenly along the curve rather than evenly
                // in raw t.
                float t = NeckParamForArc(along / neckLength, headPos, m0, neckEnd, m1);
                center = HermitePoint(t, headPos, m0, neckEnd, m1);
                // Ring 0 takes the head's forward exactly. Other rings use a central difference
                // one spacing ahead and one behind, which can read the recorded path past the neck
                // end.
                if (i == 0)
                {
                    fwd = headFwd;
                }
                else
                {
                    Vector3 ahead = NeckPoint(along - step, neckLength, headPos, m0, neckEnd, m1);
                    Vector3 behind = NeckPoint(along + step, neckLength, headPos, m0, neckEnd, m1);
                    Vector3 d = ahead - behind;
                    fwd = d.sqrMagnitude > 1e-8f ? d.normalized : headFwd;
                }
                // Up comes from a slerp between the head rotation and the neck-end rotation at the
                // same t, then is squared to the new forward.
                Quaternion rot = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(endFwd, endUp), t);
                OrientPathFrame(fwd, rot * Vector3.forward, rot * Vector3.up, out up, out right);
                return;
            }
            RecordedPathFrame(along, out center, out fwd, out up, out right);
        }

        static Vector3 HermitePoint(float t, Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1)
        {
            // Cubic Hermite basis: t=0 returns p0 and t=1 returns p1, with m0 and m1 as the end
            // tangents.
            float t2 = t * t;
            float t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * p0 + (t3 - 2f * t2 + t) * m0
                 + (-2f * t3 + 3f * t2) * p1 + (t3 - t2) * m1;
        }

        Vector3 NeckPoint(float d, float neckLength, Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1)
        {
            // Clamped at the head and continued onto the recorded path beyond the neck, so central
            // differences can straddle the join.
            if (d <= 0f) return p0;
            if (d >= neckLength)
            {
                RecordedPathFrame(d, out Vector3 pos, out _, out _, out _);
                return pos;
            }
            return HermitePoint(NeckParamForArc(d / neckLength, p0, m0, p1, m1), p0, m0, p1, m1);
        }

        // Curve parameter at fraction u of the neck's arc length.
        static float NeckParamForArc(float u, Vector3 p0, Vector3 m0, Vector3 p1, Vector3 m1)
        {
            if (u <= 0f) return 0f;
            if (u >= 1f) return 1f;
            // Tabulates cumulative chord lengths at 24 even parameter steps into the static
            // NeckArcLengths buffer, recomputed on every call, then inverts the table by linear
            // search and interpolation.
            Vector3 prev = p0;
            NeckArcLengths[0] = 0f;
            for (int k = 1; k <= NeckArcSamples; k++)
            {
                Vector3 p = HermitePoint(k / (float)NeckArcSamples, p0, m0, p1, m1);
                NeckArcLengths[k] = NeckArcLengths[k - 1] + Vector3.Distance(prev, p);
                prev = p;
            }
            float total = NeckArcLengths[NeckArcSamples];
            // A degenerate curve falls back to the raw fraction.
            if (total < 1e-5f) return u;
            float target = u * total;
            int seg = 1;
            while (seg < NeckArcSamples && NeckArcLengths[seg] < target) seg++;
            // Example: u 0.5 with a total of 10 gives target 5. If the table holds 4.6 at 7 and
            // 5.4 at 8, seg is 8 and frac 0.5, so t = 7.5/24 ≈ 0.3125.
            float span = NeckArcLengths[seg] - NeckArcLengths[seg - 1];
            float frac = span > 1e-6f ? (target - NeckArcLengths[seg - 1]) / span : 0f;
            return (seg - 1 + frac) / NeckArcSamples;
        }

        // Catmull-Rom through the recorded samples at a distance behind the head.
        void RecordedPathFrame(float distance, out Vector3 center, out Vector3 fwd, out Vector3 up, out Vector3 right)
        {
            // The newest sample lies _distSinceLastSample behind the head, so distances are
            // measured from it. Example: distance 2.0 with 0.3 since the last sample gives d 1.7,
            // segment 2 and t ≈ 0.267, interpolating between samples 3 and 4.
            float d = Mathf.Max(0f, distance - _distSinceLastSample);
            int seg = Mathf.FloorToInt(d / RingSpacing);
            int k = 1 + seg;
            float t = (d - seg * RingSpacing) / RingSpacing;
            // k-1 can be 0, which makes the live transform pose the first control point.
            SampleAt(k - 1, out Vector3 p0, out _, out _);
            SampleAt(k, out Vector3 p1, out Vector3 f1, out Vector3 u1);
            SampleAt(k + 1, out Vector3 p2, out Vector3 f2, out Vector3 u2);
            SampleAt(k + 2, out Vector3 p3, out _, out _);
            // Catmull-Rom coefficients with tension 0.5; the centre passes through p1 at t=0 and
            // p2 at t=1.
            Vector3 c1 = -p0 + p2;
            Vector3 c2 = 2f * p0 - 5f * p1 + 4f * p2 - p3;
            Vector3 c3 = -p0 + 3f * p1 - 3f * p2 + p3;
            center = 0.5f * (2f * p1 + c1 * t + c2 * t * t + c3 * t * t * t);
            Vector3 tangent = 0.5f * (c1 + 2f * c2 * t + 3f * c3 * t * t);
            Quaternion rot = Quaternion.Slerp(Quaternion.LookRotation(f1, u1), Quaternion.LookRotation(f2, u2), t);
            // The tangent runs from newer toward older samples, which is tailward, so it is
            // negated to give forward. A zero tangent falls back to the slerped sample
            // orientation.
            fwd = tangent.sqrMagnitude > 1e-8f ? -tangent.normalized : rot * Vector3.forward;
            OrientPathFrame(fwd, rot * Vector3.forward, rot * Vector3.up, out up, out right);
        }

        // Pushes non-adjacent rings apart; the first rings stay pinned and
        // rings held on rock move less.
        void SeparateBody(int live, float spacing, bool[] held)
        {
            for (int i = 0; i < live; i++)
            {
                // Mobility weight: rings 0 and 1 are pinned at 0, rings 2-4 ramp 0.25, 0.5, 0.75,
                // and ring 5 onward is 1. Rings flagged in held are scaled by 0.35.
                _separateWeight[i] = i < SeparatePinnedRings
                    ? 0f
                    : Mathf.Clamp01((i - SeparatePinnedRings + 1) / (float)SeparateMobilityRamp)
                      * (held != null && held[i] ? SeparateOnRockMobility : 1f);
                _separateMoved[i] = 0f;
            }

            bool anyMoved = false;
            for (int iter = 0; iter < SeparateIterations; iter++)
            {
                bool overlap = false;
                for (int i = 0; i < live; i++) _separateDelta[i] = Vector3.zero;
                for (int i = 0; i < live; i++)
                {
                    Vector3 ci = _passCenter[i];
                    float ri = _passRadius[i];
                    for (int j = i + 2; j < live; j++)
                    {
                        // The target is 75% of the lesser of path gap and summed radii, so
                        // non-adjacent rings may overlap somewhat before any push.
                        float minDist = SeparateClearance * Mathf.Min((j - i) * spacing, ri + _passRadius[j]);
                        Vector3 delta = _passCenter[j] - ci;
                        float sq = delta.sqrMagnitude;
                        if (sq >= minDist * minDist) continue;
                        float wi = _separateWeight[i];
                        float wj = _separateWeight[j];
                        // A pair where both rings are pinned cannot move and is skipped.
                        if (wi + wj <= 0f) continue;
                        float dist = Mathf.Sqrt(sq);
                        // Coincident centres push along ring j's right vector.
                        Vector3 dir = dist > 1e-4f ? delta / dist : _passRight[j];
                        // The correction splits by weight, and the two pushes together close
                        // exactly minDist - dist. Example: 0.4 short with weights 1 and 0.25 gives
                        // push 0.32, so ring i moves 0.32 and ring j 0.08.
                        float push = (minDist - dist) / (wi + wj);
                        _separateDelta[i] -= dir * (push * wi);
                        _separateDelta[j] += dir * (push * wj);
                        overlap = true;
                    }
                }
                // Stops as soon as a sweep finds no overlap, after at most 10 sweeps.
                if (!overlap) break;
                anyMoved = true;

                // Smooths the pushes over five neighbours weighted 1, 2, 3, 2, 1 (renormalised at
                // the ends), then scales by the ring's own weight, so pinned rings stay put and
                // pushes spread to their neighbours.
                for (int i = 0; i < live; i++)
                {
                    Vector3 sum = Vector3.zero;
                    float weight = 0f;
                    for (int o = -2; o <= 2; o++)
                    {
                        int n = i + o;
                        if (n < 0 || n >= live) continue;
                        float w = 3 - Mathf.Abs(o);
                        sum += _separateDelta[n] * w;
                        weight += w;
                    }
                    _separateSmooth[i] = sum / weight * _separateWeight[i];
                }
                for (int i = 0; i < live; i++)
                {
                    _passCenter[i] += _separateSmooth[i];
                    _separateMoved[i] += _separateSmooth[i].magnitude;
                }
            }
            if (!anyMoved) return;

            // Re-aim moved rings along their new neighbours.
            for (int i = SeparatePinnedRings; i < live; i++)
            {
                // Starts at the first unpinned ring, so i-1 is valid. A ring is re-aimed when it
                // or a neighbour moved over 1 cm in total. Its forward becomes the direction from
                // the next ring to the previous one, and changes under half a degree are skipped.
                bool touched = _separateMoved[i] > 0.01f || _separateMoved[i - 1] > 0.01f
                               || (i + 1 < live && _separateMoved[i + 1] > 0.01f);
                if (!touched) continue;
                Vector3 prev = _passCenter[i - 1];
                Vector3 next = i + 1 < live ? _passCenter[i + 1] : _passCenter[i];
                Vector3 along = prev - next;
                if (along.sqrMagnitude < 1e-8f) continue;
                Vector3 fwd = along.normalized;
                if (Vector3.Angle(fwd, _passFwd[i]) < 0.5f) continue;
                OrientPathFrame(fwd, _passFwd[i], _passUp[i], out Vector3 up, out Vector3 right);
                _passFwd[i] = fwd;
                _passUp[i] = up;
                _passRight[i] = right;
            }
        }

        static void OrientPathFrame(Vector3 forward, Vector3 referenceForward, Vector3 referenceUp, out Vector3 up, out Vector3 right)
        {
            // Carries the reference up through the smallest rotation that takes referenceForward
            // onto forward, then re-orthogonalises: right = up × forward and up = forward × right,
            // using Unity's left-handed cross product.
            up = Quaternion.FromToRotation(referenceForward, forward) * referenceUp;
            right = Vector3.Cross(up, forward).normalized;
            up = Vector3.Cross(forward, right).normalized;
        }

        static float RadiusForRing(int i)
        {
            // The radius stays at MandibleLength for the first 60% of the body, then smoothsteps
            // to 5% of it at the last ring, times the head bulge and a ±4% swell repeating every
            // three rings. Without the authored-head layout, ring 3 gives 1.6 × 1.15 × 1.04 ≈ 1.91
            // and ring 59 gives 0.08 × 0.98 ≈ 0.078.
            float t = i / (float)(BodyRings - 1);
            float radius;
            if (t <= FrontTaperFrac)
            {
                radius = MandibleLength;
            }
            else
            {
                float k = (t - FrontTaperFrac) / (1f - FrontTaperFrac);
                k = k * k * (3f - 2f * k);
                radius = Mathf.Lerp(MandibleLength, MandibleLength * TailRadiusScale, k);
            }
            radius *= HeadBulgeMultiplier(i);
            radius *= 1f + SegmentationAmplitude * Mathf.Cos(i * (2f * Mathf.PI / SegmentationPeriodRings));
            return radius;
        }

        /// <summary>
        /// U along the body in scale tiles, measured from the jaw tip: ring 0 gives 1.09 / 2.5 =
        /// 0.436, and each further ring adds 0.3.
        /// </summary>
        static float BodyRingU(int i) => (ArcBody0 + i * RingSpacing) / ScaleTileLength;

        static float RingV(float angRad)
        {
            // Angle 0, the top of the ring, maps to 0.5 before the repeat, and the wrap keeps v in
            // 0..1 before four tiles repeat around. So 0 gives 2, π gives 0, and -π/2 gives 1.
            float v = angRad / (2f * Mathf.PI) + 0.5f;
            if (v >= 1f) v--;
            return v * ScaleTileRepeatsAround;
        }

        static float HeadBulgeMultiplier(int i)
        {
            // Without an authored head, rings 1-2 swell toward 1.15, rings 3-4 hold it, rings 5-6
            // pinch to 0.92, and rings 7-9 recover to 1. With one, rings up to 4 stay at 1 and
            // rings 5-6 ease from 1 to 0.92 before the shared recovery.
            if (i <= 0) return 1f;
            if (s_authoredHeadLayout)
            {
                if (i <= 4) return 1f;
                if (i <= 6) return Mathf.Lerp(1f, 0.92f, (i - 4) / 2f);
            }
            if (i <= 2) return Mathf.Lerp(1f, 1.15f, i / 2f);
            if (i <= 4) return 1.15f;
            if (i <= 6) return Mathf.Lerp(1.15f, 0.92f, (i - 4) / 2f);
            if (i <= 9) return Mathf.Lerp(0.92f, 1f, (i - 6) / 3f);
            return 1f;
        }

        static float FinHeight(int bodyRingIndex)
        {
            // Takes the largest smoothstepped contribution of the five peaks, each falling to zero
            // two rings away. Ring 9, one ring from the peak at 8, gets 1.4 × 0.5 = 0.7; ring 10,
            // exactly two from both neighbours, gets 0.
            float best = 0f;
            for (int k = 0; k < FinPeakRings.Length; k++)
            {
                float dist = Mathf.Abs(bodyRingIndex - FinPeakRings[k]);
                if (dist >= FinHalfWidthRings) continue;
                float w = 1f - dist / FinHalfWidthRings;
                w = w * w * (3f - 2f * w);
                float h = FinPeakHeights[k] * w;
                if (h > best) best = h;
            }
            return best;
        }

        static void FinVertIndices(int finRingIdx, out int baseLeft, out int tipLeft, out int baseRight, out int tipRight)
        {
            int v = FinBaseVert + finRingIdx * FinVertsPerRing;
            baseLeft = v;
            tipLeft = v + 1;
            baseRight = v + 2;
            tipRight = v + 3;
        }

        static void TendrilVertIndices(int tendrilIdx, int pointIdx, out int nearLeft, out int farLeft, out int nearRight, out int farRight)
        {
            int v = TendrilBaseVert + (tendrilIdx * TendrilPoints + pointIdx) * TendrilVertsPerPoint;
            nearLeft = v;
            farLeft = v + 1;
            nearRight = v + 2;
            farRight = v + 3;
        }

        // 0 when well under the ash surface, 1 when clear of it.
        float EmergenceFor(Vector3 worldCenter)
        {
            // Depth is the ash height minus the centre height: 2 m or more below gives 0, 0.3 m
            // above gives 1, and values between are linear. A centre 0.85 m deep gives 0.5.
            float depth = _terrain.SampleAshSurface(worldCenter.x, worldCenter.z) - worldCenter.y;
            return Mathf.Clamp01(Mathf.InverseLerp(2f, -0.3f, depth));
        }

        void RebuildVertexArrays()
        {
            Matrix4x4 w2l = transform.worldToLocalMatrix;
            float stage = _controller.StageScale01;
            float jaw = _controller.JawOpen01;
            LowWaterOpening opening = LowWaterOpening.Active;
            // A low-water dig that owns this wyrm can override the jaw here, and the head and ring
            // poses later.
            LowWaterDigMotion dig = opening != null && opening.OwnsWyrm(_controller) ? opening.DigMotion : null;
            if (dig != null && dig.Working) jaw = dig.Jaw;
            float charge = _controller.Charge01;
            float finScale = CinderConfig.StageLerp(CinderConfig.StageFinScale, stage);
            float spineScale = CinderConfig.StageLerp(CinderConfig.StageSpineScale, stage);
            // Ridge features ease in over stage 0.85-1.05 and mandibles over 1.1-1.3, both
            // smoothstepped by Ease.
            float ridgeEase = Ease(0.95f, RidgeEaseHalfWidth, stage);
            float mandibleEase = Ease(1.2f, MandibleEaseHalfWidth, stage);
            float spineHeight = SpineHeight * spineScale * stage;
            float spineHalfWidth = SpineBaseHalfWidth * spineScale * stage;
            float ridgeHeight = RidgeHeight * ridgeEase * stage;
            float ridgeCrestRad = RidgeCrestDeg * Mathf.Deg2Rad * ridgeEase;
            float ridgeSkirtRad = RidgeSkirtDeg * Mathf.Deg2Rad * ridgeEase;
            float mandibleLength = MandibleLength * mandibleEase * stage;
            float mandibleBaseRadius = MandibleBaseRadius * mandibleEase * stage;

            // Half-extents of the hinge, ring 1 and ring 0 ellipses, widened 1.2× sideways and
            // halved vertically.
            float hingeRight = MandibleLength * ProwScale2 * ProwXScale * stage;
            float hingeUp = MandibleLength * ProwScale2 * ProwYScale * stage;
            float ring1Right = MandibleLength * ProwScale1 * ProwXScale * stage;
            float ring1Up = MandibleLength * ProwScale1 * ProwYScale * stage;
            float ring0Right = MandibleLength * ProwScale0 * ProwXScale * stage;
            float ring0Up = MandibleLength * ProwScale0 * ProwYScale * stage;

            // Ring 0's frame is the head pose. Charge raises it by up to ChargeArchMaxHeight and
            // pitches it up by up to 10° about its right axis.
            GetRingFrame(0, out Vector3 headPos, out Vector3 headFwd, out Vector3 headUp, out Vector3 headRight);
            if (charge > 0f)
            {
                headPos += Vector3.up * (ChargeArchMaxHeight * charge);
                Quaternion pitch = Quaternion.AngleAxis(-ChargeHeadPitchUpDeg * charge, headRight);
                headFwd = pitch * headFwd;
                headUp = pitch * headUp;
            }
            // Stored so that RingRadius and HeadRadius can be answered between rebuilds.
            _lastStageScale = stage;
            // Articulation, then any dig motion, modify the head pose, in that order.
            Articulation.ApplyHead(ref headPos, ref headFwd, ref headUp, ref headRight);
            dig?.ApplyPose(0, stage, ref headPos, ref headFwd, ref headUp, ref headRight);

            // Head lift while carrying brine back at the surface; rock may cap it.
            float brinePose = _brineReturnPose * _brineReturnPose * (3f - 2f * _brineReturnPose);
            // A smoothstepped pose times 0.4 m at full stage. The lift is swept through basalt:
            // any sideways deflection cancels it entirely, and otherwise it is limited to how far
            // the head actually rose.
            float lift = 0.4f * stage * brinePose;
            if (lift > 0f)
            {
                Vector3 moved = BasaltCollision.Move(headPos, headPos + Vector3.up * lift, hingeRight);
                Vector3 sideways = moved - headPos;
                sideways.y = 0f;
                lift = sideways.sqrMagnitude > 1e-6f ? 0f : Mathf.Clamp(moved.y - headPos.y, 0f, lift);
                headPos.y += lift;
            }

            // The prow rings sit ahead of the head position along its forward: hinge 0.45, ring 1
            // a further 0.32, ring 0 another 0.2, and the tip another 0.12.
            Vector3 hinge = headPos + headFwd * ProwGap2ToBody;
            Vector3 ring1Center = hinge + headFwd * ProwGap1To2;
            Vector3 ring0Center = ring1Center + headFwd * ProwGap0To1;
            Vector3 tipCenter = ring0Center + headFwd * ProwGapTipTo0;

            // The hinge ring is tube ring 0 and does not swing with the jaw.
            WriteRing(w2l, 0, hinge, headFwd, headUp, headRight, hingeRight, hingeUp, EmergenceFor(hinge), ArcHinge / ScaleTileLength);

            Vector3 pivot = hinge;
            // Both jaws rotate about the hinge's right axis, the upper by up to -52° (lifting) and
            // the lower by up to 72° (dropping) at full opening.
            Quaternion upperRot = Quaternion.AngleAxis(JawOpenUpperMaxDeg * jaw, headRight);
            Quaternion lowerRot = Quaternion.AngleAxis(JawOpenLowerMaxDeg * jaw, headRight);
            WriteHalfRing(w2l, Ring1UpperBase, ring1Center, headFwd, headUp, headRight, ring1Right, ring1Up, pivot, upperRot, true, ArcRing1 / ScaleTileLength);
            WriteHalfRing(w2l, Ring1LowerBase, ring1Center, headFwd, headUp, headRight, ring1Right, ring1Up, pivot, lowerRot, false, ArcRing1 / ScaleTileLength);
            WriteHalfRing(w2l, Ring0UpperBase, ring0Center, headFwd, headUp, headRight, ring0Right, ring0Up, pivot, upperRot, true, ArcRing0 / ScaleTileLength);
            WriteHalfRing(w2l, Ring0LowerBase, ring0Center, headFwd, headUp, headRight, ring0Right, ring0Up, pivot, lowerRot, false, ArcRing0 / ScaleTileLength);

            Vector3 tipUpper = pivot + upperRot * (tipCenter - pivot);
            Vector3 tipLower = pivot + lowerRot * (tipCenter - pivot);
            _verts[TipUpperVertIndex] = w2l.MultiplyPoint3x4(tipUpper);
            _normals[TipUpperVertIndex] = w2l.MultiplyVector(upperRot * headFwd);
            _colors[TipUpperVertIndex] = new Color(EmergenceFor(tipUpper), 0f, 0f, 1f);
            _uvs[TipUpperVertIndex] = new Vector2(ArcTip / ScaleTileLength, RingV(0f));
            _tangents[TipUpperVertIndex] = RingTangent(w2l, upperRot * headFwd);
            _verts[TipLowerVertIndex] = w2l.MultiplyPoint3x4(tipLower);
            _normals[TipLowerVertIndex] = w2l.MultiplyVector(lowerRot * headFwd);
            _colors[TipLowerVertIndex] = new Color(EmergenceFor(tipLower), 0f, 0f, 1f);
            _uvs[TipLowerVertIndex] = new Vector2(ArcTip / ScaleTileLength, RingV(Mathf.PI));
            _tangents[TipLowerVertIndex] = RingTangent(w2l, lowerRot * headFwd);

            // The cavity and throat sit behind the hinge. The throat disc lies 0.6 m, scaled by
            // stage, in front of the deepest cavity ring, and dividing by ThroatMaxRadiusFactor
            // cancels its factor in WriteThroatDisc. At full opening the disc therefore matches
            // the deepest cavity ring's vertical radius.
            float cavityDepth = CavityDepth * stage;
            WriteCavity(w2l, pivot, headFwd, headUp, headRight, hingeRight, hingeUp, cavityDepth, jaw);
            WriteThroatDisc(w2l, pivot - headFwd * (cavityDepth - ThroatBackOffset * stage), headFwd, headUp, headRight,
                            hingeUp * CavityThroatRadiusFrac / ThroatMaxRadiusFactor, jaw);
            WriteTeeth(w2l, ring0Center, headFwd, headUp, headRight, ring0Right, ring0Up, pivot, upperRot, lowerRot, stage, jaw);

            // Lost rings clamp to 0..30, so live ranges from 30 to 60.
            int lost = Mathf.Clamp(_controller.BodyRingsLost, 0, MinLiveBodyRings);
            int live = BodyRings - lost;
            LiveBodyRings = live;
            Vector3 tailCenter = transform.position;
            Vector3 tailFwd = headFwd;
            Vector3 tailUp = headUp;
            Vector3 tailRight = headRight;
            float tailEmergence = 0f;
            // The same per-ring spacing that GetRingFrame uses.
            float spacing = RingSpacing * CinderConfig.StageLerp(CinderConfig.StageLengthScale, stage);

            for (int i = 0; i < live; i++)
            {
                GetRingFrame(i, out Vector3 center, out Vector3 fwd, out Vector3 up, out Vector3 right);
                // The phase depends on distance travelled minus the ring's offset, so the wave
                // stays put relative to the path as the body advances. Charge damps the amplitude
                // to as little as 15%.
                float phase = (_distanceTravelled - i * spacing) * UndulationPhaseScale;
                // Gathering shake adds up to 0.2 m sideways at 16 rad/s, offset by 0.4 rad per
                // ring.
                float shake = ResourceGathering.Active?.ShakeWeight ?? 0f;
                center += right * (0.2f * shake * Mathf.Sin(Time.time * 16f - i * 0.4f));
                center += right * (UndulationAmplitude * (1f - 0.85f * charge) * Articulation.UndulationScale(i) * Mathf.Sin(phase));
                // The arch from charge and brine lift covers the first six rings, smoothstepped:
                // ring 0 gets all of it, ring 3 half, ring 6 none.
                if ((charge > 0f || lift > 0f) && i < ChargeArchFalloffRings)
                {
                    float w = 1f - i / ChargeArchFalloffRings;
                    w = w * w * (3f - 2f * w);
                    center.y += (ChargeArchMaxHeight * charge + lift) * w;
                }
                Articulation.Apply(i, live, ref center, ref fwd, ref up, ref right);
                dig?.ApplyPose(i, stage, ref center, ref fwd, ref up, ref right);

                // Brine swell is a Gaussian centred on ring 9 with width 7, adding up to 3.5%
                // times the carried fraction.
                float radius = RadiusForRing(i) * stage;
                ResourceGathering gathering = ResourceGathering.Active;
                if (gathering != null && ReferenceEquals(gathering.Owner, _controller)
                    && gathering.CarryKind == GatheredMaterial.Brine)
                {
                    float swell = Mathf.Exp(-Mathf.Pow((i - 9) / 7f, 2f)) * gathering.CarriedFraction;
                    radius *= 1f + swell * 0.035f;
                }
                // When rings are lost, the last three live rings taper to a stump: the last ring
                // to 12% of its radius, the one before to about 35%, and the next to about 77%.
                if (lost > 0 && i > live - 1 - StumpTaperRings)
                {
                    float k = Mathf.Clamp01((live - 1 - i) / (float)StumpTaperRings);
                    radius *= Mathf.Lerp(StumpEndRadiusScale, 1f, k * k * (3f - 2f * k));
                }

                _passCenter[i] = center;
                _passFwd[i] = fwd;
                _passUp[i] = up;
                _passRight[i] = right;
                _passRadius[i] = radius;
            }

            // Snapshot taken before any separation or rock push; the difference later becomes
            // _solidRingOffsets.
            for (int i = 0; i < live; i++) _passRaw[i] = _passCenter[i];
            // The first separation has no rock weighting. A second pass runs only if a ring hit
            // basalt, and then rock-held rings move less.
            SeparateBody(live, spacing, null);

            bool anyOnRock = false;
            for (int i = 0; i < live; i++)
            {
                Vector3 center = _passCenter[i];
                Vector3 fwd = _passFwd[i];
                Vector3 before = center;
                // Penetration shallower than the radius is resolved in place. A deeper ring is
                // instead swept from the previous ring's centre, or from the transform for ring 0,
                // toward where it wants to be.
                float depth = BasaltCollision.PenetrationDepth(center, _passRadius[i]);
                _passOnRock[i] = depth > 0f;
                if (!_passOnRock[i]) continue;
                center = depth < _passRadius[i]
                    ? BasaltCollision.Depenetrate(center, _passRadius[i])
                    : BasaltCollision.Move(i == 0 ? transform.position : _passCenter[i - 1], center, _passRadius[i]);
                // Keep the push off the spine axis so ring spacing holds.
                center -= fwd * Vector3.Dot(center - before, fwd);
                _passCenter[i] = center;
                anyOnRock = true;
            }
            if (anyOnRock) SeparateBody(live, spacing, _passOnRock);

            int neckRing = 0;
            // With an authored head, rings whose path distance falls inside the head collapse. A
            // head length of 3 m at stage 1 with spacing 0.75 gives round(1.91 / 0.75) = 3, which
            // is inside the 1..6 clamp.
            if (_authoredHead != null)
                neckRing = Mathf.Clamp(Mathf.RoundToInt((WyrmHeadConfig.Current.HeadLength * stage - ArcBody0) / spacing),
                                       1, Mathf.Min(6, live - 1));
            AuthoredNeckRing = neckRing;

            // All 60 rings are written every frame, so the slots of lost rings are overwritten
            // too. Since live is at least 30, ridge rings (to 22) and fin rings (to 26) are always
            // live, and only spine rings need the collapsed write.
            for (int i = 0; i < BodyRings; i++)
            {
                float ringU = BodyRingU(i);
                // The tail values are set when the loop passes ring live-1, which it reaches
                // before any lost ring.
                if (i >= live)
                {
                    // Lost rings collapse onto the stump end.
                    WriteRing(w2l, i + 1, tailCenter, tailFwd, tailUp, tailRight, CollapsedRingRadius, CollapsedRingRadius, tailEmergence, ringU);
                    if (i >= SpineStartRing && i <= SpineEndRing)
                        WriteSpine(w2l, i, tailCenter, tailFwd, tailUp, CollapsedRingRadius, 0f, 0f, tailEmergence, ringU);
                    continue;
                }

                // Collision records still use the real pass centre; only the mesh collapses.
                // neckRing is at most 6, so fins, which start at ring 6, are never among these
                // rings.
                if (i < neckRing)
                {
                    // Rings inside the authored head collapse onto the neck ring.
                    Vector3 anchor = _passCenter[neckRing];
                    _solidRingOffsets[i] = _passCenter[i] - _passRaw[i];
                    _solidRingCenters[i] = _passCenter[i];
                    _solidRingReady[i] = true;
                    WriteRing(w2l, i + 1, anchor, _passFwd[neckRing], _passUp[neckRing], _passRight[neckRing], CollapsedRingRadius, CollapsedRingRadius, 1f, ringU);
                    if (i >= SpineStartRing && i <= SpineEndRing)
                        WriteSpine(w2l, i, anchor, _passFwd[neckRing], _passUp[neckRing], CollapsedRingRadius, 0f, 0f, 1f, ringU);
                    if (i >= RidgeStartRing && i <= RidgeEndRing)
                        WriteRidge(w2l, i, anchor, _passFwd[neckRing], _passUp[neckRing], _passRight[neckRing], CollapsedRingRadius, CollapsedRingRadius, 0f, 0f, 0f, 1f, ringU);
                    continue;
                }

                Vector3 c = _passCenter[i];
                Vector3 f = _passFwd[i];
                Vector3 u = _passUp[i];
                Vector3 r = _passRight[i];
                float radiusRight = _passRadius[i];
                // The vertical radius is flattened to 88% of the horizontal one.
                float radiusUp = radiusRight * BodyFlattenY;
                _solidRingOffsets[i] = c - _passRaw[i];
                _solidRingCenters[i] = c;
                _solidRingReady[i] = true;
                float emergence = EmergenceFor(c);
                WriteRing(w2l, i + 1, c, f, u, r, radiusRight, radiusUp, emergence, ringU);
                if (i == live - 1)
                {
                    tailCenter = c;
                    tailFwd = f;
                    tailUp = u;
                    tailRight = r;
                    tailEmergence = emergence;
                    _tailWorldPosition = c;
                }
                if (i >= SpineStartRing && i <= SpineEndRing)
                    WriteSpine(w2l, i, c, f, u, radiusUp, spineHeight * SpineProfile(i), spineHalfWidth, emergence, ringU);
                if (i >= RidgeStartRing && i <= RidgeEndRing)
                    WriteRidge(w2l, i, c, f, u, r, radiusRight, radiusUp, ridgeHeight, ridgeCrestRad, ridgeSkirtRad, emergence, ringU);
                if (i >= FinStartRing && i <= FinEndRing)
                {
                    float finHeight = FinHeight(i) * stage * finScale;
                    Vector3 baseW = c + u * radiusUp;
                    // The fin tip rakes 25° back from up along the ring's forward, rising from the
                    // top of the ring.
                    Vector3 tipW = baseW + (u * FinRakeCos - f * FinRakeSin) * finHeight;
                    Vector3 baseL = w2l.MultiplyPoint3x4(baseW);
                    Vector3 tipL = w2l.MultiplyPoint3x4(tipW);
                    Vector3 side = Vector3.Cross(u, f).normalized;
                    Vector3 normalLeft = w2l.MultiplyVector(-side);
                    Vector3 normalRight = w2l.MultiplyVector(side);
                    Color col = new Color(emergence, 0f, 0f, 1f);
                    Vector4 tangent = RingTangent(w2l, f);
                    // Right-side copies flip tangent w, which mirrors the bitangent to match their
                    // opposite-facing normal.
                    Vector4 tangentFlip = tangent;
                    tangentFlip.w = 1f;
                    Vector2 uvBase = new Vector2(ringU, RingV(0f));
                    // The tip's V advances by the fin height measured in tiles.
                    Vector2 uvTip = new Vector2(ringU, RingV(0f) + finHeight / ScaleTileLength);
                    FinVertIndices(i - FinStartRing, out int bl, out int tl, out int br, out int tr);
                    _verts[bl] = baseL; _normals[bl] = normalLeft;  _colors[bl] = col;
                    _verts[tl] = tipL;  _normals[tl] = normalLeft;  _colors[tl] = col;
                    _verts[br] = baseL; _normals[br] = normalRight; _colors[br] = col;
                    _verts[tr] = tipL;  _normals[tr] = normalRight; _colors[tr] = col;
                    _uvs[bl] = uvBase; _uvs[tl] = uvTip; _uvs[br] = uvBase; _uvs[tr] = uvTip;
                    _tangents[bl] = tangent; _tangents[tl] = tangent;
                    _tangents[br] = tangentFlip; _tangents[tr] = tangentFlip;
                }
            }

            // Tendrils hang from the lower jaw's ring 1.
            Vector3 tendrilAttach = pivot + lowerRot * (ring1Center - pivot);
            Vector3 lowerFwd = lowerRot * headFwd;
            Vector3 lowerUp = lowerRot * headUp;
            Vector3 lowerRight = lowerRot * headRight;
            WriteTendrils(w2l, tendrilAttach, lowerFwd, lowerUp, lowerRight, ring1Right, ring1Up, EmergenceFor(tendrilAttach), stage);

            // Both mandibles share one axis tilted down from the lower jaw's forward. They sit 0.8
            // of ring 0's half-width to either side of the hinge, with m 0 on the left.
            Vector3 mandibleAxis = (lowerFwd * MandibleAxisFwd + lowerUp * MandibleAxisUp).normalized;
            for (int m = 0; m < MandibleCount; m++)
            {
                float side = m == 0 ? -1f : 1f;
                Vector3 basePos = pivot + lowerRight * (side * ring0Right * MandibleBaseSideFrac);
                WriteMandible(w2l, m, basePos, mandibleAxis, lowerUp, mandibleLength, mandibleBaseRadius, EmergenceFor(basePos));
            }

            if (_authoredHead != null)
            {
                // The authored head replaces the procedural head parts.
                Vector3 neck = _passCenter[neckRing];
                // Every procedural head block (hinge ring, jaws and tips, tendrils, throat,
                // mandibles, cavity, teeth) collapses onto the neck point, so its triangles have
                // zero area.
                Vector3 neckLocal = w2l.MultiplyPoint3x4(neck);
                CollapseVerts(0, RingVerts, neckLocal);
                CollapseVerts(Ring1UpperBase, JawVertCount, neckLocal);
                CollapseVerts(TendrilBaseVert, TendrilVertCount, neckLocal);
                CollapseVerts(ThroatBaseVert, ThroatRimVerts + 1, neckLocal);
                CollapseVerts(MandibleBaseVert, MandibleVertCount, neckLocal);
                CollapseVerts(CavityBaseVert, CavityVertCount, neckLocal);
                CollapseVerts(ToothBaseVert, ToothVertCount, neckLocal);
                WyrmHeadConfig head = WyrmHeadConfig.Current;
                Vector3 dir = tipCenter - neck;
                dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : headFwd;
                Vector3 up = (_passUp[neckRing] + headUp).normalized;
                // This scale matches the authored head's seam radius to the neck ring's
                // unflattened radius at the current stage.
                float scale = RadiusForRing(neckRing) * stage / head.SeamRadius * head.SeamScale;
                float[] stages = CinderConfig.StageBodyScale;
                float age = Mathf.InverseLerp(stages[0], stages[stages.Length - 1], stage);
                _authoredHead.Pose(neck, dir, up, scale, jaw, age, BodyRingU(neckRing), _terrain);
            }
        }

        void CollapseVerts(int start, int count, Vector3 local)
        {
            for (int v = start; v < start + count; v++) _verts[v] = local;
        }

        static float Ease(float center, float halfWidth, float x)
        {
            // Smoothstep over center ± halfWidth, so Ease(0.95, 0.1, 0.95) is 0.5.
            float t = Mathf.Clamp01((x - (center - halfWidth)) / (2f * halfWidth));
            return t * t * (3f - 2f * t);
        }

        static float SpineProfile(int bodyRingIndex)
        {
            // Phase within a four-ring period, measured from the first peak at ring 6; the
            // distance to the nearest peak selects 1, 0.35 or 0. Rings 6, 7, 8 and 9 give 1, 0.35,
            // 0 and 0.35, and negative phases wrap, so ring 5 is a shoulder.
            int phase = (bodyRingIndex - SpineFirstPeakRing) % SpinePeriodRings;
            if (phase < 0) phase += SpinePeriodRings;
            int fromPeak = phase < SpinePeriodRings - phase ? phase : SpinePeriodRings - phase;
            if (fromPeak == 0) return 1f;
            if (fromPeak == 1) return SpineShoulderFrac;
            return 0f;
        }

        void WriteSpine(Matrix4x4 w2l, int i, Vector3 center, Vector3 fwd, Vector3 up, float radiusUp, float height, float halfWidth, float emergence, float ringU)
        {
            // The base edges straddle the top of the ring, and the tip leans back 30° from up.
            Vector3 side = Vector3.Cross(up, fwd).normalized;
            Vector3 baseMid = center + up * radiusUp;
            Vector3 tip = baseMid + (up * SpineRakeCos - fwd * SpineRakeSin) * height;
            Vector3 baseLeft = baseMid - side * halfWidth;
            Vector3 baseRight = baseMid + side * halfWidth;
            // Face normals cross forward with each base-to-tip edge. A collapsed spine falls back
            // to ±side, and the tip averages the two faces.
            Vector3 normalLeft = Vector3.Cross(fwd, tip - baseLeft);
            Vector3 normalRight = Vector3.Cross(tip - baseRight, fwd);
            if (normalLeft.sqrMagnitude < 1e-10f) normalLeft = -side; else normalLeft.Normalize();
            if (normalRight.sqrMagnitude < 1e-10f) normalRight = side; else normalRight.Normalize();
            Vector3 normalTip = normalLeft + normalRight;
            if (normalTip.sqrMagnitude < 1e-10f) normalTip = up; else normalTip.Normalize();

            Vector3 nLeft = w2l.MultiplyVector(normalLeft);
            Vector3 nRight = w2l.MultiplyVector(normalRight);
            Vector3 nTip = w2l.MultiplyVector(normalTip);
            Color col = new Color(emergence, 0f, 0f, 1f);
            Vector4 tangent = RingTangent(w2l, fwd);
            Vector4 tangentFlip = tangent;
            tangentFlip.w = 1f;
            Vector2 uvBase = new Vector2(ringU, RingV(0f));
            Vector2 uvTip = new Vector2(ringU, RingV(0f) + height / ScaleTileLength);

            SpineVertIndices(i - SpineStartRing, out int bl, out int tp, out int br);
            _verts[bl] = w2l.MultiplyPoint3x4(baseLeft);
            _normals[bl] = nLeft;
            _colors[bl] = col;
            _verts[tp] = w2l.MultiplyPoint3x4(tip);
            _normals[tp] = nTip;
            _colors[tp] = col;
            _verts[br] = w2l.MultiplyPoint3x4(baseRight);
            _normals[br] = nRight;
            _colors[br] = col;
            _uvs[bl] = uvBase;
            _uvs[tp] = uvTip;
            _uvs[br] = uvBase;
            _tangents[bl] = tangent;
            _tangents[tp] = tangent;
            _tangents[br] = tangentFlip;
        }

        void WriteRidge(Matrix4x4 w2l, int i, Vector3 center, Vector3 fwd, Vector3 up, Vector3 right, float radiusRight, float radiusUp, float height, float crestRad, float skirtRad, float emergence, float ringU)
        {
            // Crest corners sit ±12° either side of the top and skirts ±22.5°, both scaled by the
            // ridge ease; the crests are pushed outward along the ellipse normal by the ridge
            // height.
            EllipsePoint(center, up, right, radiusRight, radiusUp, -crestRad, out Vector3 crestLeft, out Vector3 crestLeftN);
            EllipsePoint(center, up, right, radiusRight, radiusUp, crestRad, out Vector3 crestRight, out Vector3 crestRightN);
            EllipsePoint(center, up, right, radiusRight, radiusUp, -skirtRad, out Vector3 skirtLeft, out _);
            EllipsePoint(center, up, right, radiusRight, radiusUp, skirtRad, out Vector3 skirtRight, out _);
            crestLeft += crestLeftN * height;
            crestRight += crestRightN * height;

            Vector3 flankLeft = Vector3.Cross(fwd, crestLeft - skirtLeft);
            Vector3 flankRight = Vector3.Cross(crestRight - skirtRight, fwd);
            if (flankLeft.sqrMagnitude < 1e-10f) flankLeft = up; else flankLeft.Normalize();
            if (flankRight.sqrMagnitude < 1e-10f) flankRight = up; else flankRight.Normalize();
            // Crest normals lean halfway between the flank normal and up.
            Vector3 crestLeftNormal = (flankLeft + up).normalized;
            Vector3 crestRightNormal = (flankRight + up).normalized;

            Color col = new Color(emergence, 0f, 0f, 1f);
            Vector4 tangent = RingTangent(w2l, fwd);
            int v = RidgeBaseVert + (i - RidgeStartRing) * RidgeVertsPerRing;
            _verts[v] = w2l.MultiplyPoint3x4(skirtLeft);
            _normals[v] = w2l.MultiplyVector(flankLeft);
            _verts[v + 1] = w2l.MultiplyPoint3x4(crestLeft);
            _normals[v + 1] = w2l.MultiplyVector(crestLeftNormal);
            _verts[v + 2] = w2l.MultiplyPoint3x4(crestRight);
            _normals[v + 2] = w2l.MultiplyVector(crestRightNormal);
            _verts[v + 3] = w2l.MultiplyPoint3x4(skirtRight);
            _normals[v + 3] = w2l.MultiplyVector(flankRight);
            _uvs[v] = new Vector2(ringU, RingV(-skirtRad + 2f * Mathf.PI));
            _uvs[v + 1] = new Vector2(ringU, RingV(-crestRad + 2f * Mathf.PI));
            _uvs[v + 2] = new Vector2(ringU, RingV(crestRad));
            _uvs[v + 3] = new Vector2(ringU, RingV(skirtRad));
            for (int k = 0; k < RidgeVertsPerRing; k++)
            {
                _colors[v + k] = col;
                _tangents[v + k] = tangent;
            }
        }

        static void EllipsePoint(Vector3 center, Vector3 up, Vector3 right, float radiusRight, float radiusUp, float angRad, out Vector3 pos, out Vector3 normal)
        {
            // The angle is measured from up toward right. The normal is the ellipse gradient, each
            // axis divided by its radius, with a plain circular normal as fallback when the radii
            // are very large.
            float cos = Mathf.Cos(angRad);
            float sin = Mathf.Sin(angRad);
            pos = center + up * (cos * radiusUp) + right * (sin * radiusRight);
            normal = up * (cos / radiusUp) + right * (sin / radiusRight);
            if (normal.sqrMagnitude < 1e-8f) normal = up * cos + right * sin;
            normal.Normalize();
        }

        void WriteMandible(Matrix4x4 w2l, int m, Vector3 basePos, Vector3 axis, Vector3 upHint, float length, float baseRadius, float emergence)
        {
            // Builds a frame around the axis from the up hint, switching to world up when the hint
            // is parallel to the axis.
            Vector3 side = Vector3.Cross(upHint, axis);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(Vector3.up, axis);
            side.Normalize();
            Vector3 up = Vector3.Cross(axis, side).normalized;
            Color col = new Color(emergence, 0f, 0f, 1f);
            Vector4 tangent = RingTangent(w2l, axis);
            float u = ArcHinge / ScaleTileLength;
            float angleStep = 2f * Mathf.PI / MandibleRingVerts;
            for (int k = 0; k < MandibleRings; k++)
            {
                float t = k / (float)(MandibleRings - 1);
                Vector3 ringCenter = basePos + axis * (length * t);
                // The radius tapers linearly to 0 at the last ring, so the tip ring is a single
                // point.
                float radius = baseRadius * (1f - t);
                int start = MandibleVertIndex(m, k, 0);
                for (int v = 0; v < MandibleRingVerts; v++)
                {
                    float ang = v * angleStep;
                    Vector3 dir = up * Mathf.Cos(ang) + side * Mathf.Sin(ang);
                    // The cone normal tilts toward the axis by the ratio of base radius to length.
                    Vector3 normal = dir * length + axis * baseRadius;
                    if (normal.sqrMagnitude < 1e-10f) normal = dir; else normal.Normalize();
                    _verts[start + v] = w2l.MultiplyPoint3x4(ringCenter + dir * radius);
                    _normals[start + v] = w2l.MultiplyVector(normal);
                    _colors[start + v] = col;
                    _uvs[start + v] = new Vector2(u, RingV(ang));
                    _tangents[start + v] = tangent;
                }
            }
        }

        static void SpineVertIndices(int spineRingIdx, out int baseLeft, out int tip, out int baseRight)
        {
            int v = SpineBaseVert + spineRingIdx * SpineVertsPerRing;
            baseLeft = v;
            tip = v + 1;
            baseRight = v + 2;
        }

        static int MandibleVertIndex(int m, int k, int v)
            => MandibleBaseVert + (m * MandibleRings + k) * MandibleRingVerts + v;

        void WriteRing(Matrix4x4 w2l, int arrIdx, Vector3 center, Vector3 fwd, Vector3 up, Vector3 right, float radiusRight, float radiusUp, float emergence, float uAlong)
        {
            // Body ring i lives at arrIdx i+1. Vertex k sits at k × 22.5° from up, turning toward
            // right.
            int start = arrIdx * RingVerts;
            float angleStep = 2f * Mathf.PI / RingVerts;
            Vector4 tangent = RingTangent(w2l, fwd);
            for (int k = 0; k < RingVerts; k++)
            {
                float ang = k * angleStep;
                float cos = Mathf.Cos(ang);
                float sin = Mathf.Sin(ang);
                Vector3 pos = center + up * (cos * radiusUp) + right * (sin * radiusRight);
                Vector3 normal = up * (cos / radiusUp) + right * (sin / radiusRight);
                if (normal.sqrMagnitude < 1e-8f) normal = up * cos + right * sin;
                normal.Normalize();
                _verts[start + k] = w2l.MultiplyPoint3x4(pos);
                _normals[start + k] = w2l.MultiplyVector(normal);
                _colors[start + k] = new Color(emergence, 0f, 0f, 1f);
                _uvs[start + k] = new Vector2(uAlong, RingV(ang));
                _tangents[start + k] = tangent;
            }
        }

        static Vector4 RingTangent(Matrix4x4 w2l, Vector3 fwd)
        {
            // The tangent follows the tailward direction in local space, with w -1.
            Vector3 t = w2l.MultiplyVector(-fwd).normalized;
            return new Vector4(t.x, t.y, t.z, -1f);
        }

        void WriteHalfRing(Matrix4x4 w2l, int baseVertIndex, Vector3 center, Vector3 fwd, Vector3 up, Vector3 right, float radiusRight, float radiusUp, Vector3 pivot, Quaternion rotation, bool isUpper, float uAlong)
        {
            // Upper arcs sweep from -90° to 90° through the top, and lower arcs from 90° to 270°
            // through the bottom, in 180/7° steps. Each vertex is built unrotated, then swung
            // about the pivot.
            float startDeg = isUpper ? -90f : 90f;
            Vector4 tangent = RingTangent(w2l, rotation * fwd);
            for (int k = 0; k < HalfRingVerts; k++)
            {
                float ang = (startDeg + k * HalfRingAngleStepDeg) * Mathf.Deg2Rad;
                float cos = Mathf.Cos(ang);
                float sin = Mathf.Sin(ang);
                Vector3 pos = center + up * (cos * radiusUp) + right * (sin * radiusRight);
                Vector3 normal = up * (cos / radiusUp) + right * (sin / radiusRight);
                if (normal.sqrMagnitude < 1e-8f) normal = up * cos + right * sin;
                normal.Normalize();
                Vector3 rotated = pivot + rotation * (pos - pivot);
                Vector3 rotatedNormal = rotation * normal;
                // Emergence is sampled per vertex at the swung position.
                float emergence = EmergenceFor(rotated);
                _verts[baseVertIndex + k] = w2l.MultiplyPoint3x4(rotated);
                _normals[baseVertIndex + k] = w2l.MultiplyVector(rotatedNormal);
                _colors[baseVertIndex + k] = new Color(emergence, 0f, 0f, 1f);
                _uvs[baseVertIndex + k] = new Vector2(uAlong, RingV(ang));
                _tangents[baseVertIndex + k] = tangent;
            }
        }

        void WriteThroatDisc(Matrix4x4 w2l, Vector3 pivot, Vector3 fwd, Vector3 up, Vector3 right, float hingeRadiusUp, float jawOpen)
        {
            Vector3 center = pivot;
            // The radius grows linearly with jaw opening up to 0.3, then holds. At 0, every vertex
            // sits on the centre.
            float radius = hingeRadiusUp * ThroatMaxRadiusFactor * Mathf.Clamp01(jawOpen / CavityOpenFull);
            Vector3 centerLocal = w2l.MultiplyPoint3x4(center);
            Vector3 normal = w2l.MultiplyVector(fwd);
            // Red 1 with blue jaw² uses the same colour encoding as the cavity.
            Color col = new Color(1f, 0f, jawOpen * jawOpen, 1f);
            Vector3 rightLocal = w2l.MultiplyVector(right).normalized;
            Vector4 tangent = new Vector4(rightLocal.x, rightLocal.y, rightLocal.z, 1f);
            Vector2 uv = new Vector2(ArcHinge / ScaleTileLength, RingV(Mathf.PI));
            _verts[ThroatCenterVertIndex] = centerLocal;
            _normals[ThroatCenterVertIndex] = normal;
            _colors[ThroatCenterVertIndex] = col;
            _uvs[ThroatCenterVertIndex] = uv;
            _tangents[ThroatCenterVertIndex] = tangent;
            float angleStep = 2f * Mathf.PI / ThroatRimVerts;
            for (int k = 0; k < ThroatRimVerts; k++)
            {
                float ang = k * angleStep;
                Vector3 pos = center + up * (Mathf.Cos(ang) * radius) + right * (Mathf.Sin(ang) * radius);
                _verts[ThroatBaseVert + k] = w2l.MultiplyPoint3x4(pos);
                _normals[ThroatBaseVert + k] = normal;
                _colors[ThroatBaseVert + k] = col;
                _uvs[ThroatBaseVert + k] = uv;
                _tangents[ThroatBaseVert + k] = tangent;
            }
        }

        void WriteCavity(Matrix4x4 w2l, Vector3 hingeCenter, Vector3 fwd, Vector3 up, Vector3 right, float radiusRight, float radiusUp, float depth, float jawOpen)
        {
            Vector4 tangent = RingTangent(w2l, fwd);
            float u = ArcHinge / ScaleTileLength;
            float glowBase = jawOpen * jawOpen;
            float angleStep = 2f * Mathf.PI / CavityRingVerts;
            for (int ring = 0; ring < CavityRings; ring++)
            {
                // t runs from 0 at the hinge to 1 at full depth. The radius shrinks from 82% to
                // 22% of the hinge radii and scales with opening.
                float t = ring / (float)(CavityRings - 1);
                float radiusFrac = Mathf.Lerp(CavityMouthRadiusFrac, CavityThroatRadiusFrac, t)
                                   * Mathf.Clamp01(jawOpen / CavityOpenFull);
                Vector3 ringCenter = hingeCenter - fwd * (depth * t);
                // Glow starts at t 0.45 and smoothsteps up to jaw² at the deepest ring. With four
                // rings, the second ring gets none and the third about 0.31 × jaw².
                float g = Mathf.Clamp01((t - CavityGlowStart) / (1f - CavityGlowStart));
                float glow = glowBase * g * g * (3f - 2f * g);
                Color col = new Color(1f, 0f, glow, 1f);
                int start = CavityBaseVert + ring * CavityRingVerts;
                for (int k = 0; k < CavityRingVerts; k++)
                {
                    float ang = k * angleStep;
                    EllipsePoint(ringCenter, up, right, radiusRight * radiusFrac, radiusUp * radiusFrac, ang, out Vector3 pos, out Vector3 normal);
                    _verts[start + k] = w2l.MultiplyPoint3x4(pos);
                    // Normals are flipped to face into the cavity.
                    _normals[start + k] = w2l.MultiplyVector(-normal);
                    _colors[start + k] = col;
                    _uvs[start + k] = new Vector2(u, RingV(ang));
                    _tangents[start + k] = tangent;
                }
            }
        }

        void WriteTeeth(Matrix4x4 w2l, Vector3 ring0Center, Vector3 fwd, Vector3 up, Vector3 right, float radiusRight, float radiusUp, Vector3 pivot, Quaternion upperRot, Quaternion lowerRot, float stageScale, float jawOpen)
        {
            // Tooth length and radius scale with opening, so closed jaws shrink the teeth to
            // points.
            float open = Mathf.Clamp01(jawOpen / CavityOpenFull);
            float length = ToothLength * stageScale * open;
            float baseRadius = ToothBaseRadius * stageScale * open;
            float rimInset = ToothRimInset * stageScale;
            // Seven teeth per jaw spread over 152° of arc in steps of about 21.7°. The first tooth
            // sits at -65.1° for the upper row and at 114.9° for the lower.
            float stepDeg = (180f - 2f * ToothArcInsetDeg) / ToothCount;
            for (int row = 0; row < 2; row++)
            {
                bool upper = row == 0;
                Quaternion rot = upper ? upperRot : lowerRot;
                float startDeg = (upper ? -90f : 90f) + ToothArcInsetDeg + stepDeg * 0.5f;
                for (int k = 0; k < ToothCount; k++)
                {
                    float ang = (startDeg + k * stepDeg) * Mathf.Deg2Rad;
                    EllipsePoint(ring0Center, up, right, radiusRight, radiusUp, ang, out Vector3 rim, out Vector3 normal);
                    // The root sits just inside the rim, and the tooth points inward along
                    // -normal, raked forward.
                    Vector3 root = rim - normal * rimInset;
                    Vector3 axis = (-normal + fwd * ToothForwardRake).normalized;
                    Vector3 basePos = pivot + rot * (root - pivot);
                    WriteTooth(w2l, row * ToothCount + k, basePos, rot * axis, rot * fwd, length, baseRadius, EmergenceFor(basePos));
                }
            }
        }

        void WriteTooth(Matrix4x4 w2l, int index, Vector3 basePos, Vector3 axis, Vector3 upHint, float length, float baseRadius, float emergence)
        {
            // Four base corners around the axis plus an apex at full length, whose normal is the
            // axis.
            Vector3 side = Vector3.Cross(upHint, axis);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(Vector3.up, axis);
            side.Normalize();
            Vector3 up = Vector3.Cross(axis, side).normalized;
            Color col = new Color(emergence, 0f, 0f, 1f);
            Vector4 tangent = RingTangent(w2l, axis);
            float u = ArcTip / ScaleTileLength;
            int start = ToothBaseVert + index * ToothVerts;
            float angleStep = 2f * Mathf.PI / ToothRingVerts;
            for (int k = 0; k < ToothRingVerts; k++)
            {
                float ang = k * angleStep;
                Vector3 dir = up * Mathf.Cos(ang) + side * Mathf.Sin(ang);
                Vector3 normal = dir * length + axis * baseRadius;
                if (normal.sqrMagnitude < 1e-10f) normal = dir; else normal.Normalize();
                _verts[start + k] = w2l.MultiplyPoint3x4(basePos + dir * baseRadius);
                _normals[start + k] = w2l.MultiplyVector(normal);
                _colors[start + k] = col;
                _uvs[start + k] = new Vector2(u, RingV(ang));
                _tangents[start + k] = tangent;
            }
            int apex = start + ToothRingVerts;
            _verts[apex] = w2l.MultiplyPoint3x4(basePos + axis * length);
            _normals[apex] = w2l.MultiplyVector(axis);
            _colors[apex] = col;
            _uvs[apex] = new Vector2(u, RingV(0f));
            _tangents[apex] = tangent;
        }

        void WriteTendrils(Matrix4x4 w2l, Vector3 attachCenter, Vector3 fwd, Vector3 up, Vector3 right, float attachRadiusRight, float attachRadiusUp, float emergence, float stageScale)
        {
            Vector3 side = Vector3.Cross(up, fwd).normalized;
            Vector3 normalLeft = w2l.MultiplyVector(-side);
            Vector3 normalRight = w2l.MultiplyVector(side);
            Color col = new Color(emergence, 0f, 0f, 1f);
            // Strands hang downward and back toward the body, along the lower jaw's frame.
            Vector3 hang = (-up - fwd * 0.5f).normalized;
            float segLength = TendrilLength * stageScale / TendrilSegments;
            float time = Time.time;
            Vector3 hangLocal = w2l.MultiplyVector(hang).normalized;
            Vector4 tangent = new Vector4(hangLocal.x, hangLocal.y, hangLocal.z, 1f);
            Vector4 tangentFlip = tangent;
            tangentFlip.w = -1f;
            float vNear = RingV(Mathf.PI);
            float vFar = vNear + TendrilWidth / ScaleTileLength;
            for (int s = 0; s < TendrilCount; s++)
            {
                // Four roots spread across the bottom of the lower jaw's ring 1, at -0.6 to 0.6 of
                // its half-width.
                Vector3 root = attachCenter - up * attachRadiusUp + right * (TendrilRootOffsetFrac[s] * attachRadiusRight);
                for (int p = 0; p < TendrilPoints; p++)
                {
                    float t = p / (float)TendrilSegments;
                    Vector3 point = root + hang * (segLength * p);
                    if (p > 0)
                    {
                        // Sway grows linearly along the strand while the root point stays fixed;
                        // each strand and each point has its own phase.
                        float phase = time * TendrilSwayHz * (2f * Mathf.PI) + s * TendrilPhasePerStrand + p * 0.6f;
                        float amplitude = TendrilSwayAmplitude * t;
                        point += right * (amplitude * Mathf.Sin(phase));
                    }
                    Vector3 nearLocal = w2l.MultiplyPoint3x4(point - fwd * (TendrilWidth * 0.5f));
                    Vector3 farLocal = w2l.MultiplyPoint3x4(point + fwd * (TendrilWidth * 0.5f));
                    // U continues from ring 1's arc distance along the strand.
                    float u = (ArcRing1 + segLength * p) / ScaleTileLength;
                    Vector2 uvNear = new Vector2(u, vNear);
                    Vector2 uvFar = new Vector2(u, vFar);
                    TendrilVertIndices(s, p, out int nl, out int fl, out int nr, out int fr);
                    _verts[nl] = nearLocal; _normals[nl] = normalLeft;  _colors[nl] = col;
                    _verts[fl] = farLocal;  _normals[fl] = normalLeft;  _colors[fl] = col;
                    _verts[nr] = nearLocal; _normals[nr] = normalRight; _colors[nr] = col;
                    _verts[fr] = farLocal;  _normals[fr] = normalRight; _colors[fr] = col;
                    _uvs[nl] = uvNear; _uvs[fl] = uvFar; _uvs[nr] = uvNear; _uvs[fr] = uvFar;
                    _tangents[nl] = tangent; _tangents[fl] = tangent;
                    _tangents[nr] = tangentFlip; _tangents[fr] = tangentFlip;
                }
            }
        }

        public void WriteBodyColliderPositions(SphereCollider[] colliders, int stride)
        {
            float stage = _controller.StageScale01;
            for (int k = 0; k < colliders.Length; k++)
            {
                // Collider k follows ring k × stride, clamped to the last ring. Its position is
                // the path frame plus the stored offset, which holds only the separation and rock
                // corrections, and its radius leaves out brine swell and stump taper.
                int ring = Mathf.Min(k * stride, BodyRings - 1);
                GetRingFrame(ring, out Vector3 center, out _, out _, out _);
                colliders[k].radius = RadiusForRing(ring) * stage;
                colliders[k].transform.position = center + _solidRingOffsets[ring];
            }
        }

        /// <summary>
        /// The cavity mouth radius on the narrower prow axis: 1.6 × 0.85 × 0.5 × 0.82 ≈ 0.56 at
        /// stage 1 with the jaw open at least 0.3, and 0 when the jaw is closed or the stage is at
        /// most 0.
        /// </summary>
        public static float SwallowApertureRadius(float stageScale, float jawOpen)
            => MandibleLength * ProwScale2 * Mathf.Min(ProwXScale, ProwYScale) * Mathf.Max(0f, stageScale)
               * CavityMouthRadiusFrac * Mathf.Clamp01(jawOpen / CavityOpenFull);

        public bool NearestCameraSurface(Vector3 position, out Vector3 closest, out Vector3 normal)
        {
            closest = position;
            normal = Vector3.up;
            // Fails until BuildMesh has run.
            if (_cameraTriangles == null) return false;
            float best = float.PositiveInfinity;
            Matrix4x4 l2w = transform.localToWorldMatrix;
            // Brute force over every triangle; zero-area triangles, such as collapsed parts, are
            // skipped.
            for (int k = 0; k < _cameraTriangles.Length; k += 3)
            {
                Vector3 a = l2w.MultiplyPoint3x4(_verts[_cameraTriangles[k]]);
                Vector3 b = l2w.MultiplyPoint3x4(_verts[_cameraTriangles[k + 1]]);
                Vector3 c = l2w.MultiplyPoint3x4(_verts[_cameraTriangles[k + 2]]);
                Vector3 n = Vector3.Cross(b - a, c - a);
                if (n.sqrMagnitude < 1e-12f) continue;
                Vector3 p = CameraTrianglePoint(position, a, b, c);
                float sq = (position - p).sqrMagnitude;
                if (sq < best)
                {
                    best = sq;
                    closest = p;
                    normal = n.normalized;
                }
            }
            // The authored head replaces the result when it has something closer.
            if (_authoredHead != null)
                _authoredHead.NearestCameraSurface(position, ref best, ref closest, ref normal);
            return float.IsFinite(best);
        }

        // Ray parity against the closed body tube (with end caps).
        public bool CameraInsideCore(Vector3 worldPoint)
        {
            if (_cameraTriangles == null) return false;
            // A hit inside the authored head counts as inside.
            if (_authoredHead != null && _authoredHead.CameraInside(worldPoint)) return true;
            Vector3 local = transform.InverseTransformPoint(worldPoint);
            // Rejects points outside the local bounds before any ray work.
            if (!_mesh.bounds.Contains(local)) return false;
            // Counts crossings along one fixed ray direction; an odd count means inside.
            Vector3 dir = new Vector3(0.734123f, 0.413789f, 0.538217f).normalized;
            int hits = 0;
            for (int k = 0; k < _cameraTriangles.Length; k += 3)
            {
                int a = _cameraTriangles[k];
                int b = _cameraTriangles[k + 1];
                int c = _cameraTriangles[k + 2];
                // Only triangles whose three vertices all lie in the tube range count, which keeps
                // the body tube quads and excludes the jaws and other parts.
                if (a < StandardTubeVertCount && b < StandardTubeVertCount && c < StandardTubeVertCount
                    && CameraRayTriangle(local, dir, _verts[a], _verts[b], _verts[c]))
                    hits++;
            }
            // Fans from each end ring's centroid close the tube: the hinge ring in front and tube
            // ring 60 at the back.
            for (int cap = 0; cap < 2; cap++)
            {
                int start = cap == 0 ? 0 : BodyRings * RingVerts;
                Vector3 centroid = Vector3.zero;
                for (int k = 0; k < RingVerts; k++) centroid += _verts[start + k];
                centroid /= RingVerts;
                for (int k = 0; k < RingVerts; k++)
                {
                    if (CameraRayTriangle(local, dir, centroid, _verts[start + k], _verts[start + (k + 1) % RingVerts]))
                        hits++;
                }
            }
            return (hits & 1) != 0;
        }

        static bool CameraRayTriangle(Vector3 p, Vector3 direction, Vector3 a, Vector3 b, Vector3 c)
        {
            // Ray-triangle intersection through barycentric u and v and the distance along the
            // ray. Parallel triangles and hits at or behind the origin are rejected.
            Vector3 e1 = b - a;
            Vector3 e2 = c - a;
            Vector3 pvec = Vector3.Cross(direction, e2);
            float det = Vector3.Dot(e1, pvec);
            if (Mathf.Abs(det) < 1e-9f) return false;
            float inv = 1f / det;
            Vector3 tvec = p - a;
            float u = Vector3.Dot(tvec, pvec) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qvec = Vector3.Cross(tvec, e1);
            float v = Vector3.Dot(direction, qvec) * inv;
            if (v < 0f || u + v > 1f) return false;
            return Vector3.Dot(e2, qvec) * inv > 1e-6f;
        }

        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            => CameraTrianglePoint(p, a, b, c);

        static Vector3 CameraTrianglePoint(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            // Checks the vertex regions, then the edge regions, then the interior, returning the
            // closest point on the triangle; a degenerate interior denominator returns a.
            Vector3 ab = b - a;
            Vector3 ac = c - a;
            Vector3 ap = p - a;
            float d1 = Vector3.Dot(ab, ap);
            float d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp);
            float d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp);
            float d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
                return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = va + vb + vc;
            if (Mathf.Abs(denom) < 1e-12f) return a;
            return a + ab * (vb / denom) + ac * (vc / denom);
        }

        void OnDestroy()
        {
            // Releases the materials and mesh that Init and BuildMesh created; the authored head's
            // own objects are not handled here.
            if (_burrowHintMaterial != null) Destroy(_burrowHintMaterial);
            if (_mat != null) Destroy(_mat);
            if (_mesh != null) Destroy(_mesh);
        }

        const int HingeRings = 1;    // ring 0 of the tube = hinge ring
        /// <summary>
        /// PathCapacity and every vertex block offset below derive from this count.
        /// </summary>
        const int BodyRings = 60;
        const int StandardTubeRings = HingeRings + BodyRings; // 61
        const int RingVerts = 16;
        // Tube rings: hinge ring at index 0, body ring i at index i + 1.
        const int StandardTubeVertCount = 0 + HingeRings * RingVerts + BodyRings * RingVerts; // 976
        // Jaw: ring 1 and ring 0 split into upper/lower half-rings that swing
        // about the hinge, plus one tip vertex per jaw.
        const int HalfRingVerts = 8; // vertices on each half-tube boundary
        const float HalfRingArcDeg = 180f;
        /// <summary>
        /// 180/7 ≈ 25.71° between half-ring vertices, so eight vertices span exactly 180°.
        /// </summary>
        const float HalfRingAngleStepDeg = HalfRingArcDeg / (HalfRingVerts - 1); // 25.714285
        const int Ring1UpperBase = StandardTubeVertCount;            // 976
        const int Ring1LowerBase = Ring1UpperBase + HalfRingVerts;  // 984
        const int Ring0UpperBase = Ring1LowerBase + HalfRingVerts;  // 992
        const int Ring0LowerBase = Ring0UpperBase + HalfRingVerts;  // 1000
        const int TipUpperVertIndex = Ring0LowerBase + HalfRingVerts; // 1008
        const int TipLowerVertIndex = TipUpperVertIndex + 1;           // 1009
        const int JawVertCount = TipLowerVertIndex + 1 - StandardTubeVertCount;   // 34
        /// <summary>
        /// A negative angle lifts the upper jaw and a positive one drops the lower jaw about the
        /// hinge's right axis.
        /// </summary>
        const float JawOpenUpperMaxDeg = -52f;
        const float JawOpenLowerMaxDeg = 72f;

        // -------------------------------------------------------------------
        // Fins: plates on body rings 6..26 (inclusive), written after the
        // body pass so they track the final ring positions.
        const int FinStartRing = 6;
        const int FinEndRing = 26;          // inclusive
        /// <summary>
        /// Equals FinEndRing - FinStartRing + 1.
        /// </summary>
        const int FinRingCount = 21;
        const int FinVertsPerRing = 4;
        const int FinBaseVert = JawVertCount + StandardTubeVertCount;                // 1010
        const int FinVertCount = FinRingCount * FinVertsPerRing;   // 84

        // -------------------------------------------------------------------
        // Tendrils hanging from the lower jaw: 4 strands, 4 points each,
        // 4 vertices per point (two-sided ribbon).
        const int TendrilCount = 4;
        const int TendrilSegments = 3;
        const int TendrilPoints = TendrilSegments + 1;     // 4
        const int TendrilVertsPerPoint = 4; // nearLeft, farLeft, nearRight, farRight
        const int TendrilBaseVert = FinBaseVert + FinVertCount; // 1094
        const int TendrilVertCount = TendrilCount * TendrilPoints * TendrilVertsPerPoint; // 64

        // -------------------------------------------------------------------
        // Throat plug: a disc behind the mouth whose radius grows with jaw
        // opening. When jawOpen == 0 the 9 vertices collapse onto the centre —
        // zero-area, invisible.
        const int ThroatRimVerts = 8;
        const int ThroatBaseVert = TendrilBaseVert + TendrilVertCount; // 1158
        const int ThroatCenterVertIndex = ThroatBaseVert + ThroatRimVerts; // 1166
        /// <summary>
        /// Distance, before stage scaling, by which the throat disc sits in front of the deepest
        /// cavity ring.
        /// </summary>
        const float ThroatBackOffset = 0.6f;
        const float ThroatMaxRadiusFactor = 0.94f;
        // -------------------------------------------------------------------
        // Dorsal spine: three verts per ring (two base edges and a forward-raked
        // tip) on rings SpineStartRing..SpineEndRing.
        const int SpineStartRing = 4;
        const int SpineEndRing = 40;        // inclusive
        const int SpineRingCount = SpineEndRing - SpineStartRing + 1; // 37
        const int SpineVertsPerRing = 3;
        const int SpineBaseVert = ThroatCenterVertIndex + 1;     // 1167
        const int SpineVertCount = SpineRingCount * SpineVertsPerRing; // 111
        const float SpineHeight = 0.55f;
        const float SpineBaseHalfWidth = 0.06f;
        const float SpineRakeDeg = 30f;
        // Tooth profile relative to SpineHeight repeats with period 4: a peak,
        // two shoulders and a low.
        const int SpineFirstPeakRing = SpineStartRing + 2;
        const int SpinePeriodRings = 4;
        const float SpineShoulderFrac = 0.35f;

        // -------------------------------------------------------------------
        // Dorsal ridge: four corners per ring — skirt, crest, crest, skirt.
        const int RidgeStartRing = SpineStartRing;
        const int RidgeEndRing = SpineEndRing - 18;        // 22, inclusive
        const int RidgeRingCount = RidgeEndRing - RidgeStartRing + 1; // 19
        const int RidgeVertsPerRing = 4;
        const int RidgeBaseVert = SpineBaseVert + SpineVertCount; // 1278
        const int RidgeVertCount = RidgeRingCount * RidgeVertsPerRing; // 76
        const float RidgeHeight = 0.18f;
        const float RidgeCrestDeg = 12f;
        const float RidgeSkirtDeg = 22.5f;

        /// <summary>
        /// Half-width of the stage window, centred on 0.95, over which the ridge eases in.
        /// </summary>
        const float RidgeEaseHalfWidth = 0.1f;

        // -------------------------------------------------------------------
        // Mandibles: two tapered six-sided tubes from the lower jaw, 4 rings each.
        const int MandibleCount    = 2;
        const int MandibleRings    = 4;
        const int MandibleRingVerts = 6;
        const int MandibleBaseVert  = RidgeBaseVert + RidgeVertCount; // 1354
        const int MandibleVertCount = MandibleCount * MandibleRings * MandibleRingVerts; // 48
        const float MandibleLength    = 1.6f;
        const float MandibleBaseRadius = 0.22f;
        const float MandibleBaseSideFrac = 0.8f;
        const float MandibleAxisFwd = 0.9f;   // primarily forward
        const float MandibleAxisUp  = -0.35f;  // slightly downward

        /// <summary>
        /// Half-width of the stage window, centred on 1.2, over which the mandibles ease in.
        /// </summary>
        const float MandibleEaseHalfWidth = 0.1f;

        // -------------------------------------------------------------------
        // Mouth cavity: coaxial rings recessed behind the hinge, each
        // narrower than the last; they open with the jaw.
        const int CavityRings = 4;
        const int CavityRingVerts = 8;
        const int CavityBaseVert = MandibleBaseVert + MandibleVertCount; // 1402
        const int CavityVertCount = CavityRings * CavityRingVerts;       // 32
        const float CavityDepth = 2.4f;
        const float CavityMouthRadiusFrac = 0.82f;
        const float CavityThroatRadiusFrac = 0.22f;
        const float CavityGlowStart = 0.45f;
        /// <summary>
        /// Jaw opening at which the cavity, throat and teeth reach full size.
        /// </summary>
        const float CavityOpenFull = 0.3f;

        // -------------------------------------------------------------------
        // Teeth: two rows of ToothCount on ring 0, one per jaw.
        const int ToothCount = 7;
        const int ToothRingVerts = 4;
        const int ToothVerts = ToothRingVerts + 1;       // 4-gon base + apex
        const int ToothBaseVert = CavityBaseVert + CavityVertCount; // 1434
        const int ToothVertCount = ToothCount * 2 * ToothVerts;         // 70
        const float ToothLength = 0.35f;
        const float ToothBaseRadius = 0.07f;
        const float ToothForwardRake = 0.27f;
        const float ToothArcInsetDeg = 14f;   // first tooth inset from a jaw edge
        const float ToothRimInset = 0.06f;    // tooth root rides just inside the rim
        const int VertCount = StandardTubeVertCount + JawVertCount + FinVertCount + TendrilVertCount + (ThroatRimVerts + 1) + SpineVertCount + RidgeVertCount + MandibleVertCount + CavityVertCount + ToothVertCount; // 1504
        /// <summary>
        /// Distance between recorded path samples and, at length factor 1, between rings.
        /// </summary>
        const float RingSpacing = 0.75f;
        /// <summary>
        /// 124 samples span about 93 m of path.
        /// </summary>
        const int PathCapacity = 2 * BodyRings + 4; // 124
        const float ChargeArchMaxHeight = 2.2f;
        /// <summary>
        /// The arch falls to zero at this ring index.
        /// </summary>
        const float ChargeArchFalloffRings = 6f;
        const float ChargeHeadPitchUpDeg = 10f;

        // Prow spans: tip→0, 0→1, 1→hinge, hinge→body ring 0.
        const float ProwGapTipTo0 = 0.12f;
        const float ProwGap0To1 = 0.2f;
        const float ProwGap1To2 = 0.32f;
        const float ProwGap2ToBody = 0.45f;
        // Radius scales: ring 0, ring 1, hinge.
        const float ProwScale0 = 0.4f;
        const float ProwScale1 = 0.6f;
        const float ProwScale2 = 0.85f;
        const float ProwXScale = 1.2f;
        const float ProwYScale = 0.5f;
        /// <summary>
        /// Metres per scale tile along the body.
        /// </summary>
        const float ScaleTileLength = 2.5f;

        const int ScaleTileRepeatsAround = 4;
        // Arc length from the tip to each head ring, for the along-body UV.
        const float ArcTip = 0f;
        const float ArcRing0 = ArcTip + ProwGapTipTo0;      // 0.12
        const float ArcRing1 = ArcRing0 + ProwGap0To1;      // 0.32
        const float ArcHinge = ArcRing1 + ProwGap1To2;      // 0.64
        const float ArcBody0 = ArcHinge + ProwGap2ToBody;   // 1.09
        /// <summary>
        /// Fraction of the body kept at full radius before the taper starts.
        /// </summary>
        const float FrontTaperFrac = 0.6f;
        const float TailRadiusScale = 0.05f;
        public const float BodyFlattenY = 0.88f; // ventral shape, not a pancake

        // Radius swell: 4% of radius, one period every three rings.
        const float SegmentationAmplitude = 0.04f;
        const float SegmentationPeriodRings = 3f;

        const float FinHalfWidthRings = 2f;

        const float FinRakeDeg = 25f;

        const float TendrilLength = 2.5f;
        const float TendrilWidth = 0.08f;
        const float TendrilSwayAmplitude = 0.35f;
        const float TendrilSwayHz = 0.6f;
        const float TendrilPhasePerStrand = 1.3f; // radians between strands

        // -------------------------------------------------------------------
        // Lateral travelling wave along the body.
        const float UndulationAmplitude = 0.45f;
        const float UndulationPhaseScale = 0.35f;

        /// <summary>
        /// Three tube vertex indices and their barycentric weights, produced by
        /// BindResourceSurface; it stays valid across frames because the topology is fixed.
        /// </summary>
        public struct ResourceSurfaceBinding
        {
            internal int a;
            internal int b;
            internal int c;
            internal float wa;
            internal float wb;
            internal float wc;
        }

        // Death stump: the last rings taper to a stub and lost rings collapse
        // onto the stump end.
        const int MinLiveBodyRings = BodyRings / 2; // 30
        const int StumpTaperRings = 3;
        const float StumpEndRadiusScale = 0.12f;
        /// <summary>
        /// Both radii of collapsed rings, giving a tiny closed ring rather than a point.
        /// </summary>
        const float CollapsedRingRadius = 0.02f;

        /// <summary>
        /// Resolution of the neck arc-length table.
        /// </summary>
        const int NeckArcSamples = 24;
        /// <summary>
        /// SeparateBody tuning: clearance fraction, maximum sweeps, pinned front rings, rings over
        /// which mobility ramps to 1, and the mobility factor for rock-held rings.
        /// </summary>
        const float SeparateClearance = 0.75f;
        const int SeparateIterations = 10;
        const int SeparatePinnedRings = 2;
        const int SeparateMobilityRamp = 4;
        const float SeparateOnRockMobility = 0.35f;

        /// <summary>
        /// Stage scale of the last rebuild, 1 until the first one runs.
        /// </summary>
        float _lastStageScale = 1f;

        static readonly float SpineRakeCos = Mathf.Cos(SpineRakeDeg * Mathf.Deg2Rad);
        static readonly float SpineRakeSin = Mathf.Sin(SpineRakeDeg * Mathf.Deg2Rad);
        /// <summary>
        /// Fin peak ring indices and their heights, paired by position.
        /// </summary>
        static readonly int[] FinPeakRings = { 8, 12, 16, 20, 24 };
        static readonly float[] FinPeakHeights = { 1.4f, 0.9f, 0.6f, 0.4f, 0.25f };
        static readonly float FinRakeCos = Mathf.Cos(FinRakeDeg * Mathf.Deg2Rad);
        static readonly float FinRakeSin = Mathf.Sin(FinRakeDeg * Mathf.Deg2Rad);
        /// <summary>
        /// Strand root offsets across the jaw, as fractions of ring 1's half-width.
        /// </summary>
        static readonly float[] TendrilRootOffsetFrac = { -0.6f, -0.2f, 0.2f, 0.6f };
        /// <summary>
        /// Shader property IDs, resolved once.
        /// </summary>
        static readonly int ResourceGrowthId = Shader.PropertyToID("_ResourceGrowth");
        static readonly int ScaleAgeId = Shader.PropertyToID("_ScaleAge");
        static readonly int ScaleFrontId = Shader.PropertyToID("_ScaleFront");
        static readonly int ScaleSoftId = Shader.PropertyToID("_ScaleSoft");
        static readonly int GirthScaleId = Shader.PropertyToID("_GirthScale");
        static readonly int ScaleCellsId = Shader.PropertyToID("_ScaleCells");
        static readonly int ScaleReliefId = Shader.PropertyToID("_ScaleRelief");
        static readonly int ScaleMatteId = Shader.PropertyToID("_ScaleMatte");
        static readonly int ResourceSkinId = Shader.PropertyToID("_ResourceSkin");
        static readonly int ExertionId = Shader.PropertyToID("_Exertion");
        static readonly int HideTintId = Shader.PropertyToID("_HideTint");
        static readonly int EmberTintId = Shader.PropertyToID("_EmberTint");
        static readonly int ScaleAlbedoId = Shader.PropertyToID("_ScaleAlbedo");
        static readonly int ScaleNormalId = Shader.PropertyToID("_ScaleNormal");
        static readonly int ScaleRoughId = Shader.PropertyToID("_ScaleRough");
        static readonly int ScaleStrengthId = Shader.PropertyToID("_ScaleStrength");
        static readonly int ScaleNormalStrengthId = Shader.PropertyToID("_ScaleNormalStrength");
        static readonly int GrooveGlintId = Shader.PropertyToID("_GrooveGlint");
        /// <summary>
        /// Shared static scratch for NeckParamForArc, overwritten by every call.
        /// </summary>
        static readonly float[] NeckArcLengths = new float[NeckArcSamples + 1];
    }
}
