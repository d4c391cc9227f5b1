/*
 * Lays out a fixed line of stakes along a route of ground points and plants them one at a time,
 * but only while the wyrm's head is far away and out of camera view. It also watches a guard
 * turret and how the wyrm crosses near the work site. Stake positions, meshes and materials are
 * built once and shared statically by every instance. Build restores a saved stake count and
 * struck state. After that, Tick runs each frame: it plants further stakes, saves progress through
 * RunPersistence, and returns a one-off message when the guard falls or the wyrm first passes
 * beneath the site.
 */
using UnityEngine;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace Cinder
{
    /// <summary>
    /// Retake of the survey line — the compacted spine the drills came up: a rig
    /// planting earth stakes with streamers ahead of the wyrm's path, and a turret guard.
    /// You pass at the surface only while the guard is down, and go beneath it for safety.
    /// </summary>
    public sealed class NestSurvey : MonoBehaviour
    {
        public const float Perimeter = 45f;
        /// <summary>
        /// Horizontal distance from SiteXZ within which Tick records how the wyrm crosses the site.
        /// </summary>
        const float PassageRadius = 38f;

        // The line runs from the gallery mouth up the spine; the work site lies along it.
        static readonly Vector2[] StakeRoute =
        {
            new Vector2(-150f, 238f), new Vector2(-200f, 190f), new Vector2(-210f, 65f),
            new Vector2(-222f, 25f), new Vector2(-245f, -50f), new Vector2(-245f, -140f),
            new Vector2(-252f, -158f),
        };
        /// <summary>
        /// Equals the route point StakeRoute[3], which is why the Stakes getter records where the
        /// segment starting there begins.
        /// </summary>
        public static readonly Vector2 SiteXZ = new Vector2(-222f, 25f);
        /// <summary>
        /// Only a target gap: each segment's stake count is rounded, so the real spacing differs a
        /// little per segment.
        /// </summary>
        const float StakeSpacing = 20f;
        const float StakeSide = 9f; // planted a little to the righthand side

        /// <summary>
        /// Both are filled together by the Stakes getter and never reset, so _siteStake is
        /// meaningful only after Stakes has been read once.
        /// </summary>
        static Vector2[] _stakes;
        static int _siteStake;
        public static Vector2[] Stakes
        {
            get
            {
                if (_stakes != null) return _stakes;
                var list = new List<Vector2>();
                for (int r = 1; r < StakeRoute.Length; r++)
                {
                    var a = StakeRoute[r - 1]; var b = StakeRoute[r];
                    // For a segment direction (dx, dy) the offset is (dy, -dx), scaled to
                    // StakeSide, so every segment's stakes sit on the same side of travel.
                    var side = new Vector2(b.y - a.y, a.x - b.x).normalized * StakeSide;
                    // The first segment is about 69.3 long, which is 3.47 spacings, so it gets 3
                    // stakes; a very short segment still gets one.
                    int n = Mathf.Max(1, Mathf.RoundToInt(Vector2.Distance(a, b) / StakeSpacing));
                    // The first three segments give 3, 6 and 2 stakes, so this is 11: the index of
                    // the first stake from the site onward.
                    if (r == 4) _siteStake = list.Count;
                    // i stops at n-1, so a segment's end point is left to the next segment's start
                    // and corners are not doubled.
                    for (int i = 0; i < n; i++) list.Add(Vector2.Lerp(a, b, i / (float)n) + side);
                }
                // The last route point has no following segment, so it is added here directly,
                // without the side offset.
                list.Add(StakeRoute[StakeRoute.Length - 1]);
                return _stakes = list.ToArray();
            }
        }
        /// <summary>
        /// Touches Stakes first so that _siteStake has been computed before it is returned.
        /// </summary>
        public static int CreepStart { get { _ = Stakes; return _siteStake; } }

        ITerrain _terrain;
        RigTurret _guard;
        Transform _stakeRoot;
        /// <summary>
        /// _planted counts stakes in order and is the index of the next one to plant; _creep holds
        /// the seconds since the last planting.
        /// </summary>
        int _planted;
        float _creep;
        bool _struck;

        public RigTurret Guard => _guard;
        /// <summary>
        /// Also true when no guard exists, which is the case when Build was called already struck.
        /// </summary>
        public bool GuardDown => _struck || _guard == null || _guard.Down;
        public int PlantedStakes => _planted;
        public bool LineReachedHome => _planted >= Stakes.Length;
        public Vector3 Site => NestLevel.At(_terrain, SiteXZ);

        const float CreepSeconds = 12f;

        public static NestSurvey Build(Transform parent, ITerrain terrain, bool struck, int plantedStakes)
        {
            var go = new GameObject("Watershed survey");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<NestSurvey>();
            s._terrain = terrain;
            s._struck = struck;
            var site = NestLevel.At(terrain, SiteXZ);
            // A survey machine works the site; a crawler stands in when none is available.
            var crew = CompanyRig.Spawn(go.transform, terrain, site, MachineType.Survey, spacing: 20f)
                    ?? CompanyRig.Spawn(go.transform, terrain, site, MachineType.Crawler, spacing: 20f);
            if (crew != null) crew.name = "Survey drill";
            PortableFieldKit.Spawn(go.transform, terrain, site);
            if (!struck)
            {
                s._guard = RigTurret.Spawn(go.transform, terrain, site + new Vector3(-20f, 0f, 6f));
                s._guard.GuardPerimeter(Perimeter);
            }
            s._stakeRoot = new GameObject("Survey stakes").transform;
            s._stakeRoot.SetParent(go.transform, false);
            // Plant reads _stakeRoot and _terrain, so this loop must come after both are set; the
            // saved count is clamped to the stakes that exist.
            for (int i = 0; i < Mathf.Min(plantedStakes, Stakes.Length); i++) s.Plant();
            return s;
        }

        /// <summary>Each stake is planted out of sight, one at the time, in rig
        /// rhythm — never a visible pop. Returns a line when the guard first falls
        /// or the wyrm first passes beneath the site.</summary>
        public string Tick(float dt, IWyrmState wyrm, Camera camera)
        {
            var data = RunPersistence.Data;
            string note = null;
            // _creep keeps growing while a due stake waits to be unseen, so once it is past
            // CreepSeconds the stake appears on the first tick it is hidden.
            _creep += dt;
            // Up to the site the stakes follow without delay; the rest wait between plantings.
            bool marks = _planted < CreepStart || _creep >= CreepSeconds;
            // At most one stake is planted per tick; each planting is saved at once, keeping the
            // stored count in step with the scene.
            if (_planted < Stakes.Length && marks
                && Unobserved(Stakes[_planted], wyrm, camera))
            {
                Plant();
                _creep = 0f;
                data.nestSurveyStakes = _planted;
                RunPersistence.Save();
                if (LineReachedHome) Debug.Log("[Nest] Survey stake line reached the hollow rim");
            }
            // Runs once, because _struck latches together with the saved flag; if the beneath note
            // below fires on the same tick, it replaces this message.
            if (!_struck && GuardDown)
            {
                _struck = data.nestSurveyStruck = true;
                RunPersistence.Save();
                note = "The survey gun is silent — the crew scatter";
                Debug.Log("[Nest] Survey guard struck");
            }

            var head = wyrm.HeadPosition;
            float d = Vector2.Distance(new Vector2(head.x, head.z), SiteXZ);
            if (d < PassageRadius)
            {
                // Deep and shallow both count as beneath; any other depth is treated as the
                // surface.
                bool beneath = wyrm.Depth == DepthState.Deep || wyrm.Depth == DepthState.Shallow;
                if (beneath && !data.nestSurveyBeneath)
                {
                    data.nestSurveyBeneath = true;
                    RunPersistence.Save();
                    note = "Beneath the survey — they never see you pass";
                    Debug.Log("[Nest] Passed beneath the survey");
                }
                else if (!beneath && !GuardDown && !data.nestSurveyExposed)
                {
                    data.nestSurveyExposed = true;
                    RunPersistence.Save();
                    Debug.Log("[Nest] Crossed the survey at the surface");
                }
            }
            return note;
        }

        /// <summary>A stake appears only beyond the wyrm's near range and off every
        /// camera. Screen test only within 180 m; distance always.</summary>
        public static bool Unobserved(Vector2 point, IWyrmState wyrm, Camera camera, float near = 60f)
        {
            var head = wyrm.HeadPosition;
            float d = Vector2.Distance(point, new Vector2(head.x, head.z));
            // A point within near (60 by default) of the head is never unobserved, whatever the
            // camera sees.
            if (d < near) return false;
            if (camera == null || d > 180f) return true;
            // Projects at the head's height rather than the ground's. Negative z means the point
            // is behind the camera, and the 0.1 margin past each edge keeps points just off screen
            // counted as seen.
            Vector3 v = camera.WorldToViewportPoint(new Vector3(point.x, head.y, point.y));
            return v.z < 0f || v.x < -0.1f || v.x > 1.1f || v.y < -0.1f || v.y > 1.1f;
        }

        void Plant()
        {
            BuildMaterials();
            var p = Stakes[_planted];
            var go = new GameObject("Survey stake " + _planted);
            go.transform.SetParent(_stakeRoot, false);
            // Tilt (up to 4 degrees) and heading come only from the coordinates, so rebuilding the
            // same count reproduces each stake's pose.
            float lean = Mathf.Sin(p.x * 0.37f + p.y * 0.11f) * 4f;
            go.transform.SetPositionAndRotation(
                new Vector3(p.x, _terrain.SampleAshSurface(p.x, p.y) - 0.4f, p.y),
                Quaternion.Euler(lean, (p.x * 7.3f) % 360f, -lean * 0.6f));
            Part(go.transform, "Post", _postMesh, _postMaterial);
            Part(go.transform, "Flag", _flagMesh, _flagMaterial);
            // Stakes 0, 3, 6 and so on get a beacon, because the check uses the index before
            // _planted is incremented.
            if (_planted % 3 == 0) Part(go.transform, "Beacon", _beaconMesh, _beaconMaterial);
            _planted++;
        }

        static void Part(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material; mr.shadowCastingMode = ShadowCastingMode.Off;
        }

        static Material _postMaterial, _flagMaterial, _beaconMaterial;
        static Mesh _postMesh, _flagMesh, _beaconMesh;
        static void BuildMaterials()
        {
            // Runs its body only once per process; every later stake reuses these static meshes
            // and materials.
            if (_postMaterial != null) return;
            // The post is 3.2 tall and centred at 1.6, so it spans 0 to 3.2; the beacon, centred
            // at 3.3 with half-size 0.12, sits on its top.
            _postMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, 1.6f, 0f), new Vector3(0.12f, 3.2f, 0.12f));
            _flagMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0.34f, 2.9f, 0f), new Vector3(0.62f, 0.34f, 0.03f));
            _beaconMesh = PrimitiveMeshFactory.BuildBox(new Vector3(0f, 3.3f, 0f), Vector3.one * 0.24f);
            // HideAndDontSave hides these shared assets and keeps them from being saved or
            // unloaded with a scene.
            foreach (var m in new[] { _postMesh, _flagMesh, _beaconMesh })
                m.hideFlags = HideFlags.HideAndDontSave;
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            _postMaterial = new Material(shader) { name = "Survey stake", hideFlags = HideFlags.HideAndDontSave };
            _postMaterial.SetColor("_BaseColor", new Color(0.16f, 0.15f, 0.14f));
            _flagMaterial = new Material(shader) { name = "Survey flag", hideFlags = HideFlags.HideAndDontSave };
            _flagMaterial.SetColor("_BaseColor", new Color(1.2f, 0.45f, 0.05f));
            _beaconMaterial = new Material(shader) { name = "Survey beacon", hideFlags = HideFlags.HideAndDontSave };
            _beaconMaterial.SetColor("_BaseColor", new Color(1.0f, 0.6f, 0.2f));
            // The Lit shader only shows the emission colour once this keyword is on.
            _beaconMaterial.EnableKeyword("_EMISSION");
            _beaconMaterial.SetColor("_EmissionColor", new Color(2.4f, 1.1f, 0.3f));
        }
    }
}
