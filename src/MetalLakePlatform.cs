/*
 * Builds a lake platform as a tree of child objects. Spawn places an empty object a fixed height
 * above the lake's transform, and Build adds the deck, railing, four legs, a machine and two
 * under-deck floodlights as children. Those children are then scaled about the platform origin by
 * a generation-dependent machine scale. Only afterwards are the pylons and cables built, in world
 * space, so they escape that scaling and compensate for it themselves. The finished platform is
 * registered with WorldRegistry and given an Edible, and OnDestroy unregisters it; its two
 * materials are static and shared by every platform.
 */
using UnityEngine;

namespace Cinder
{
    public sealed class MetalLakePlatform : MonoBehaviour, ISenseContact
    {

        /// <summary>
        /// Pylons stand on a ring around the lake center of radius ApproxLakeRadius +
        /// ApproxShoreWidth + PylonInset, which is 37.5 + 6 + 3 = 46.5.
        /// </summary>
        private const float ApproxLakeRadius       = 37.5f;
        private const float ApproxShoreWidth       = 6f;
        private const float PylonInset             = 3f;
        /// <summary>
        /// Vertical offset of the platform origin, which is also the deck's center, above the lake
        /// transform's position.
        /// </summary>
        private const float PlatformHeightAboveAsh = 12f;
        /// <summary>
        /// The deck is a box centered on the platform origin, so its top is at local Y +0.5 and its
        /// underside at -0.5; the railing, legs and machine are placed from these values.
        /// </summary>
        private const float DeckLength     =  11f;
        private const float DeckThickness  =  1f;
        private const float DeckWidth      =  8f;
        private const float HousingLength    = 4f;
        private const float HousingHeight    = 3f;
        private const float HousingWidth     = 3f;
        private const float ApproxMachineHeight = 3f;
        private const int   FloodlightCount  = 2;
        private const float FloodlightWidth  = 1f;
        private const float FloodlightHeight = 0.7f;
        private const float LegRadius       = 0.45f;
        private const int   LegSides        = 8;

        private const float LegMeltPenetration   = 3f;
        private const float ApproxMeltBelowLakeOrigin = 1.5f;
        /// <summary>
        /// Fraction of the deck's half-extents at which the legs stand: 11 * 0.5 * 0.85 = 4.675 in
        /// X and 8 * 0.5 * 0.85 = 3.4 in Z.
        /// </summary>
        private const float LegCornerInset       = 0.85f;
        private const float LegLength            = 16f;

        private const int   MeltFloodlightCount  = 2;
        private const float MeltFloodlightWidth  = 1.2f;
        private const float MeltFloodlightHeight = 0.8f;

        private const int   CableCount = 4;
        private const float CableWidth = 0.2f;
        /// <summary>
        /// Cable sag depth as a fraction of the straight pylon-to-deck distance.
        /// </summary>
        private const float CableSagFraction = 0.08f;
        private const float PylonRadius = 0.3f;
        private const float PylonHeight = 4f;
        private const int   PylonSides  = 8;

        private const float RegisterPeriod    = 0.9f;
        private const float RegisterJitter    = 0f;
        private const float RegisterLoudness  = 0.9f;
        private static readonly Color RegisterTint = Color.white;

        /// <summary>
        /// PlatformRadius also sets the cable attachment radius and the under-deck floodlight
        /// offset, not only the Edible's radius.
        /// </summary>
        private const float PlatformMassYield  = 30f;
        private const float PlatformWaterYield = 270f;
        private const float PlatformRadius     = 5.5f;
        /// <summary>
        /// Stays 1 until Build reads the config, and BuildTethers depends on it having been set
        /// first.
        /// </summary>
        private float _machineScale = 1f;

        private Edible _edible;

        /// <summary>
        /// The Built flags record that creation was attempted. A missing shader is therefore looked
        /// up and logged only once, and the null material is returned from then on.
        /// </summary>
        private static Material _deckMaterial;
        private static bool     _deckMaterialBuilt;
        private static Material _cableMaterial;
        private static bool     _cableMaterialBuilt;

        private const float RailingHeight    = 1.1f;
        private const float RailingThickness = 0.08f;

    /// <summary>
    /// Returns null without creating anything when there is no lake. The world position is set
    /// after parenting, so the platform lands over the lake whatever the parent's transform is.
    /// </summary>
    public static MetalLakePlatform Spawn(Transform parent, ITerrain terrain, MetalLake lake)
        {
            if (lake == null)
                return null;

            var go = new GameObject("MetalLakePlatform");
            go.transform.SetParent(parent, false);

            var center = lake.transform.position;
            go.transform.position = new Vector3(
                center.x,
                center.y + PlatformHeightAboveAsh,
                center.z);

            var platform = go.AddComponent<MetalLakePlatform>();
            // Build has to run after the position is set, because BuildTethers reads
            // transform.position for the cable ends.
            platform.Build(terrain, center);
            return platform;
        }


        private void Build(ITerrain terrain, Vector3 lakeCenter)
        {
            _machineScale = CinderConfig.MachineScale(RunPersistence.Data.generation);
            BuildDeck();
            BuildRailing();
            BuildLegs();
            BuildMachine();
            BuildMeltFloodlights();

            // Only direct children are scaled, and both their local positions and their scales are
            // multiplied, so the layout grows about the platform origin. At scale 2 the deck
            // becomes 22 x 2 x 16 and a leg at X 4.675 moves to 9.35. A scale of exactly 1 skips
            // the loop.
            if (_machineScale != 1f)
            {
                for (int i = 0; i < transform.childCount; i++)
                {
                    var child = transform.GetChild(i);
                    child.localPosition = child.localPosition * _machineScale;
                    child.localScale = child.localScale * _machineScale;
                }
            }
            // Tethers are built after the scaling loop so they are left unscaled; their cable ends
            // multiply PlatformRadius by _machineScale instead.
            BuildTethers(terrain, lakeCenter);

            WorldRegistry.Register(transform, RegisterPeriod, RegisterJitter,
                                   RegisterLoudness, RegisterTint);

            _edible = gameObject.AddComponent<Edible>();
            _edible.Init(PlatformMassYield, PlatformWaterYield, PlatformRadius,
                         true, false);
        }

    public void UnregisterSenseContact()
        {
            WorldRegistry.Unregister(transform);
        }

        /// <summary>
        /// The box collider matches the mesh exactly. The deck is the only part these builders give
        /// a collider, and it is still built when the material is missing.
        /// </summary>
        private void BuildDeck()
        {
            var go = new GameObject("Deck");
            go.transform.SetParent(transform, false);

            var mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero,
                new Vector3(DeckLength, DeckThickness, DeckWidth));
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            var deckMat = BuildWeatheredMetalMaterial();
            if (deckMat != null)
                renderer.sharedMaterial = deckMat;

            var col = go.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size   = new Vector3(DeckLength, DeckThickness, DeckWidth);
        }


        /// <summary>
        /// Places one leg at each of the four sign combinations of the inset corner offsets,
        /// (±4.675, ±3.4), under a shared Legs parent.
        /// </summary>
        private void BuildLegs()
        {
            var legs = new GameObject("Legs");
            legs.transform.SetParent(transform, false);

            float inX = DeckLength * 0.5f * LegCornerInset;
            float inZ = DeckWidth  * 0.5f * LegCornerInset;
            for (int sx = 0; sx < 2; sx++)
            {
                float x = sx == 0 ? inX : -inX;
                for (int sz = 0; sz < 2; sz++)
                {
                    float z = sz == 0 ? inZ : -inZ;
                    BuildLeg(legs.transform, x, z);
                }
            }
        }


        private void BuildLeg(Transform parent, float x, float z)
        {
            var go = new GameObject("Leg");
            go.transform.SetParent(parent, false);
            // The leg is dropped by half its length plus half the deck thickness, 8 + 0.5 = 8.5. A
            // cylinder centered on its origin then spans local Y -0.5 to -16.5, with its top
            // touching the deck underside.
            go.transform.localPosition = new Vector3(x, -(LegLength * 0.5f + DeckThickness * 0.5f), z);

            var mesh = PrimitiveMeshFactory.BuildCylinderY(LegRadius, LegLength, LegSides);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            var legMat = BuildWeatheredMetalMaterial();
            if (legMat != null)
                renderer.sharedMaterial = legMat;
        }

        /// <summary>
        /// Builds nothing when the emissive material is missing. Both quads share one mesh and sit
        /// 0.65 below the deck center, the first at X +5.85 (PlatformRadius + 0.35) and the second
        /// at -5.85. Each is tilted 40 degrees about X and yawed +90 or -90 degrees to match its
        /// side.
        /// </summary>
        private void BuildMeltFloodlights()
        {
            var mat = WorldMaterials.FloodlightEmissive;
            if (mat == null)
                return;

            var meshB = PrimitiveMeshFactory.BuildQuadXY(
                new Vector2(MeltFloodlightWidth, MeltFloodlightHeight));
            for (int i = 0; i < MeltFloodlightCount; i++)
            {
                var go = new GameObject("MeltFloodlight" + i);
                go.transform.SetParent(transform, false);

                float side = (i == 0) ? +1f : -1f;
                go.transform.localPosition = new Vector3(
                    side * (PlatformRadius + 0.35f), -0.65f, 0f);
                go.transform.localRotation = Quaternion.Euler(
                    40f, side > 0f ? +90f : -90f, 0f);

                go.AddComponent<MeshFilter>().sharedMesh = meshB;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial    = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Unlike the deck, the railing is skipped entirely when the shared material is missing.
        /// Two full-length bars sit at Z = ±(4 - 0.04) = ±3.96 and are centered at Y 0.5 + 0.55 =
        /// 1.05, so their bottoms rest on the deck top.
        /// </summary>
        private void BuildRailing()
        {
            var mat = BuildWeatheredMetalMaterial();
            if (mat == null)
                return;

            var rail = new GameObject("Railing");
            rail.transform.SetParent(transform, false);

            var meshX = PrimitiveMeshFactory.BuildBox(Vector3.zero,
                new Vector3(DeckLength, RailingHeight, RailingThickness));
            float y = DeckThickness * 0.5f + RailingHeight * 0.5f;

            float along = DeckWidth  * 0.5f - RailingThickness * 0.5f;

            for (int i = 0; i < 2; i++)
            {
                float sign = (i == 0) ? +1f : -1f;

                var ex = new GameObject("RailingEdge" + i);
                ex.transform.SetParent(rail.transform, false);
                ex.transform.localPosition = new Vector3(0f, y, sign * along);
                ex.AddComponent<MeshFilter>().sharedMesh = meshX;
                var rx = ex.AddComponent<MeshRenderer>();
                rx.sharedMaterial = mat;
            }
        }


        /// <summary>
        /// The machine root sits on the deck top, and the imported model is fitted to
        /// ApproxMachineHeight without fleet weathering. Only when no model loads is a box housing
        /// built instead. It is raised by half its height to rest on the root, painted with the
        /// first available of CompanyPaint and DarkMetal, and given floodlights.
        /// </summary>
        private void BuildMachine()
        {
            var root = new GameObject("Machine");
            root.transform.SetParent(transform, false);
            root.transform.localPosition = new Vector3(0f, DeckThickness * 0.5f, 0f);

            if (!ModelLibrary.TryInstantiate("rig", root.transform,
                                             ApproxMachineHeight, out _, false))
            {
                var housing = new GameObject("Housing");
                housing.transform.SetParent(root.transform, false);
                housing.transform.localPosition = new Vector3(0f, HousingHeight * 0.5f, 0f);
                var mesh = PrimitiveMeshFactory.BuildBox(Vector3.zero,
                    new Vector3(HousingLength, HousingHeight, HousingWidth));
                housing.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = housing.AddComponent<MeshRenderer>();
                var paint = WorldMaterials.CompanyPaint;
                var metal = WorldMaterials.DarkMetal;
                if (paint != null)      renderer.sharedMaterial = paint;
                else if (metal != null) renderer.sharedMaterial = metal;
                BuildFloodlights(housing.transform);
            }
        }


        /// <summary>
        /// Places two quads on the housing's +X face, at X 2.05 (0.05 beyond it) and Z ±1.05 (0.35
        /// of the width), each yawed by ±90 degrees with its side.
        /// </summary>
        private void BuildFloodlights(Transform housing)
        {
            var mat = WorldMaterials.FloodlightEmissive;
            if (mat == null)
                return;

            var mesh = PrimitiveMeshFactory.BuildQuadXY(
                new Vector2(FloodlightWidth, FloodlightHeight));
            for (int i = 0; i < FloodlightCount; i++)
            {
                var go = new GameObject("Floodlight" + i);
                go.transform.SetParent(housing, false);

                float sign = (i == 0) ? +1f : -1f;
                go.transform.localPosition = new Vector3(
                    HousingLength * 0.5f + 0.05f, 0f,
                    sign * HousingWidth * 0.35f);
                go.transform.localRotation = Quaternion.Euler(0f, sign * 90f, 0f);

                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial    = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }


        private void BuildTethers(
            ITerrain terrain, Vector3 lakeCenter)
        {
            var tethers = new GameObject("Tethers");
            tethers.transform.SetParent(transform, false);

            // Derives an angle offset from the lake position. C# float % keeps the dividend's
            // sign, so the result lies between -90 and 90 degrees. A lake at x 10, z 20 gives 7 +
            // 26 = 33, which puts the cables at 33, 123, 213 and 303 degrees.
            float seed = (lakeCenter.x * 0.7f + lakeCenter.z * 1.3f) % 90f;
            float pylonDistance = ApproxLakeRadius + ApproxShoreWidth + PylonInset;
            var cableMat = BuildCableMaterial();

            for (int i = 0; i < CableCount; i++)
            {
                float ang = (90f * i + seed) * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));

                var ground = lakeCenter + outward * pylonDistance;
                // Without a terrain, the pylon foundation uses the lake center's height.
                float groundY = terrain != null
                    ? terrain.SampleAshSurface(ground.x, ground.z)
                    : lakeCenter.y;
                var foundation = new Vector3(ground.x, groundY, ground.z);
                var pylonTop = foundation + new Vector3(0f, PylonHeight, 0f);

                BuildPylon(tethers.transform, foundation);

                // The cable end lies on a horizontal circle of the scaled platform radius around
                // the platform origin, at deck-center height; at scale 1 that is 5.5 out.
                var deckEdge = transform.position + outward * (PlatformRadius * _machineScale);
                // A 40-unit span gives a sag depth of 40 * 0.08 = 3.2.
                float sagDepth = Vector3.Distance(pylonTop, deckEdge) * CableSagFraction;

                var go = new GameObject("Cable" + i);
                go.transform.SetParent(tethers.transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.positionCount   = 4;
                lr.startWidth      = lr.endWidth = CableWidth;
                lr.useWorldSpace   = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows    = false;
                if (cableMat != null)
                    lr.material = cableMat;
                // The four points are the pylon top, two sagged points at thirds of the span, and
                // the deck edge.
                lr.SetPosition(0, pylonTop);
                lr.SetPosition(1, CatenaryPoint(pylonTop, deckEdge, 1f / 3f, sagDepth));
                lr.SetPosition(2, CatenaryPoint(pylonTop, deckEdge, 2f / 3f, sagDepth));
                lr.SetPosition(3, deckEdge);
            }
        }

        /// <summary>
        /// Gives a parabolic sag: the straight-line point is lowered by 4 * sagDepth * t * (1 - t),
        /// which is zero at both ends and equals sagDepth at t = 0.5. At t = 1/3 or 2/3 the drop is
        /// 8/9 of sagDepth, so a 3.2 sag lowers those points by about 2.84.
        /// </summary>
        private static Vector3 CatenaryPoint(
            Vector3 a, Vector3 b, float t, float sagDepth)
        {
            var p   = Vector3.Lerp(a, b, t);
            p.y    -= 4f * sagDepth * t * (1f - t);
            return p;
        }

        private void BuildPylon(Transform parent, Vector3 basePos)
        {
            var go = new GameObject("Pylon");
            go.transform.SetParent(parent, false);
            // Raised by half its height so that a cylinder centered on its origin stands on the
            // foundation; the foundation is a world point, so the world position is set directly.
            go.transform.position = basePos + new Vector3(0f, PylonHeight * 0.5f, 0f);

            var mesh = PrimitiveMeshFactory.BuildCylinderY(PylonRadius, PylonHeight, PylonSides);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            var pylonMat = WorldMaterials.DarkMetal;
            if (pylonMat != null)
                renderer.sharedMaterial = pylonMat;
        }

        /// <summary>
        /// Creates the deck, leg and railing material at most once and hands every caller the same
        /// instance, hidden and never saved. If URP Lit is missing, every caller gets null and
        /// leaves its renderer unassigned.
        /// </summary>
        private static Material BuildWeatheredMetalMaterial()
        {
            if (_deckMaterialBuilt)
                return _deckMaterial;
            _deckMaterialBuilt = true;

            var shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; " +
                               "metal-lake platform deck/leg material unavailable.");
                return null;
            }
            _deckMaterial = new Material(shader)
            {
                name     = "MetalLakePlatformWeatheredMetal",
                hideFlags = HideFlags.HideAndDontSave
            };
            _deckMaterial.SetColor("_BaseColor",  new Color(0.16f, 0.15f, 0.145f));
            _deckMaterial.SetFloat("_Smoothness", 0.35f);
            _deckMaterial.SetFloat("_Metallic",   0.55f);
            return _deckMaterial;
        }

        /// <summary>
        /// Follows the same once-only pattern with the unlit shader and a flat dark base color; a
        /// null result leaves the cables' material unset.
        /// </summary>
        private static Material BuildCableMaterial()
        {
            if (_cableMaterialBuilt)
                return _cableMaterial;
            _cableMaterialBuilt = true;

            var shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; " +
                               "metal-lake platform tether cables unavailable.");
                return null;
            }
            _cableMaterial = new Material(shader)
            {
                name      = "MetalLakePlatformCable",
                hideFlags = HideFlags.HideAndDontSave
            };
            _cableMaterial.SetColor("_BaseColor", new Color(0.10f, 0.10f, 0.10f));
            return _cableMaterial;
        }

        private void OnDestroy()
        {
            UnregisterSenseContact();
        }
    }
}
