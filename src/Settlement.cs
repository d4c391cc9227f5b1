/*
 * Places a settlement on the rim of a soil patch and builds its art there. Spawn creates and
 * positions the root object. Build then adds four to six box or dome structures, each with one
 * emissive window, plus three ground paths draped on the terrain. In level-three art mode, Build
 * instead hands shelter placement to CapsuleShelter and skips the paths. Structure draws are keyed
 * to a seed made from the configured seed and the patch position. Materials and the dome mesh are
 * static, built lazily and shared by all settlements, while path meshes belong to one instance and
 * are destroyed in OnDestroy.
 */
namespace Cinder
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Expedition outskirts reward site: a scatter of shelter structures plus farm-path
    /// ground, spawned at the soil patch perimeter.
    /// Adds rendered art only and changes no settlement mechanics.
    /// </summary>
    public sealed class Settlement : MonoBehaviour
    {
        // Settlement is a legible food source: trailer-edible structures, bands with
        // reputation >= 3 crowd Foragers then Raiders around it. Mass/water/eat-radius
        // near the calf-lost tuning so one structure feeds a predator multiple eat ticks,
        // consistent with meat yields.
        private const float TrailerEdibleMass = 12f;
        /// <summary>
        /// These three values go unchanged into Edible.Init for every structure that
        /// AttachTrailerEdible equips.
        /// </summary>
        private const float TrailerEdibleWater = 30f;
        private const float TrailerEdibleRadius = 10f;
        /// <summary>
        /// Both bounds are inclusive: the count is the minimum plus a modulo over (max - min + 1),
        /// so it lands in 4, 5 or 6.
        /// </summary>
        private const int StructureCountMin = 4;
        private const int StructureCountMax = 6;
        /// <summary>
        /// Scatter distances are measured in world units from the rim point, not from the patch
        /// center.
        /// </summary>
        private const float ClusterScatterRadiusMin = 4f;
        private const float ClusterScatterRadiusMax = 14f;
        /// <summary>
        /// Box footprint and height are drawn from one value in opposite directions, so wider boxes
        /// come out lower.
        /// </summary>
        private const float BoxSizeMin = 3f;
        private const float BoxSizeMax = 5f;
        private const float BoxHeightMin = 2f;
        private const float BoxHeightMax = 3f;
        /// <summary>
        /// The dome radius becomes a uniform scale on the unit hemisphere mesh, so it sets both
        /// width and height.
        /// </summary>
        private const float DomeRadiusMin = 2f;
        private const float DomeRadiusMax = 3.2f;
        /// <summary>
        /// With 8 segments and 2 rings the dome mesh has 18 vertices: the apex, two rings of 8, and
        /// the base center.
        /// </summary>
        private const int DomeSegments = 8;
        private const int DomeRings = 2;
        private const float StructureSmoothness = 0.1f;

        // Emissive window panels: small unlit quads like the fire glow; no point lights.
        private const int WindowsPerStructure = 1;
        /// <summary>
        /// This is the window's world size, because BuildWindows cancels the parent structure's
        /// scale.
        /// </summary>
        private const float WindowSize = 0.25f;
        private static readonly Color StructureColor = new Color(0.42f, 0.36f, 0.28f);
        private static readonly Color WindowEmissive = new Color(1f, 0.75f, 0.35f);

        // Farm paths fanned out from the site; with enough reputation they lead away
        // from the nearest bed.
        private const int FarmPathCount = 3;
        /// <summary>
        /// This is the total fan width, split evenly, so the three paths sit at -25, 0 and +25
        /// degrees from the base direction.
        /// </summary>
        private const float FarmPathFanSpreadDeg = 50f;
        private const float FarmPathWidth = 2.5f;
        /// <summary>
        /// Grid spacing applies only to the fallback path mesh; the triangulated path follows the
        /// terrain's own triangles instead.
        /// </summary>
        private const float FarmPathSampleSpacing = 0.5f;
        /// <summary>
        /// Path length is this multiple of the patch radius, so a radius of 20 gives 26-unit paths.
        /// </summary>
        private const float FarmPathLengthFraction = 1.3f;
        /// <summary>
        /// The lift puts path vertices slightly above the sampled ground, so the path draws over it
        /// instead of at the same depth.
        /// </summary>
        private const float FarmPathYOffset = 0.05f;
        private static readonly Color FarmPathColor = new Color(0.32f, 0.24f, 0.16f);
        /// <summary>
        /// Holds the meshes made in BuildFarmPaths so that OnDestroy can free them; each settlement
        /// owns its own path meshes.
        /// </summary>
        private readonly List<Mesh> _farmPathMeshes = new List<Mesh>();

        /// <summary>
        /// Compared with RunPersistence.Data.reputation using &gt;=, so a reputation of exactly 3
        /// already turns the paths away from the nearest bed.
        /// </summary>
        private const float ReputationThreshold = 3f;

        // Landmark voice: a slow vocal-pad sting of this place.
        private const string VoiceBank = "ambient/village";
        /// <summary>
        /// These distances and the volume are passed straight to LandmarkVoice.Attach on the
        /// settlement root.
        /// </summary>
        private const float VoiceMinDistance = 15f;
        private const float VoiceMaxDistance = 180f;
        private const float VoiceVolume = 0.5f;

        /// <summary>
        /// Static caches are shared by every settlement and are never destroyed here, unlike the
        /// per-instance path meshes.
        /// </summary>
        private static Mesh _domeMesh;
        private static Material _structureMaterial;
        /// <summary>
        /// Each separate built flag means a missing shader is looked up and logged only once; later
        /// calls return the cached null.
        /// </summary>
        private static bool _structureMaterialBuilt;
        private static Material _windowMaterial;
        private static bool _windowMaterialBuilt;
        private static Material _farmPathMaterial;
        private static bool _farmPathMaterialBuilt;

        /// <summary>
        /// Frees this settlement's farm-path meshes, because meshes made with new Mesh are assets
        /// and are not released when the GameObject is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var mesh in _farmPathMeshes)
            {
                if (mesh != null)
                {
                    UnityEngine.Object.Destroy(mesh);
                }
            }
            _farmPathMeshes.Clear();
        }

        /// <summary>
        /// Creates the root object under the parent, places it on the patch rim at ash-surface
        /// height, builds its art and attaches its landmark voice.
        /// </summary>
        public static Settlement Spawn(Transform parent, ITerrain terrain, RunPersistence.SoilCell patch)
        {
            GameObject go = new GameObject("Settlement");
            go.transform.SetParent(parent, false);

            // Example: a patch at x = 10, z = -4 adds round(50) + round(-44) = 6 to the configured
            // seed.
            int seed = CinderConfig.Seed +
                       Mathf.RoundToInt(patch.x * 5f) +
                       Mathf.RoundToInt(patch.z * 11f);

            // Seeded polar offset into the outskirts ring: perimeter, not center.
            float angle = ValueNoise.Sample(0.3f, 0.8f, seed) * Mathf.PI * 2f;
            // The angle is scaled to a full turn and the offset uses the full patch radius, so the
            // point lies on the patch circumference.
            Vector2 edgeXZ = new Vector2(
                patch.x + (Mathf.Cos(angle) * patch.radius),
                patch.z + (Mathf.Sin(angle) * patch.radius));
            // Without a terrain the root sits at height 0, and the structure and path fallbacks
            // then reuse that height.
            float surfaceY = terrain != null ? terrain.SampleAshSurface(edgeXZ.x, edgeXZ.y) : 0f;
            go.transform.position = new Vector3(edgeXZ.x, surfaceY, edgeXZ.y);

            Settlement settlement = go.AddComponent<Settlement>();
            // Build runs after the root is positioned, because the fallbacks read
            // transform.position.y for height.
            settlement.Build(terrain, patch, edgeXZ, seed);

            // Landmark voice: a slow vocal-pad SFX sting so this place announces
            // itself in the soundscape.
            LandmarkVoice.Attach(go.transform, VoiceBank,
                VoiceMinDistance, VoiceMaxDistance, VoiceVolume);

            return settlement;
        }

        /// <summary>
        /// Builds structures first, then adds farm paths only outside level-three art mode.
        /// </summary>
        private void Build(ITerrain terrain, RunPersistence.SoilCell patch, Vector2 edgeXZ, int seed)
        {
            BuildStructures(terrain, edgeXZ, seed);
            // Level 3 has no farm paths.
            if (!LevelThreeArtSettings.Active)
            {
                BuildFarmPaths(terrain, patch, edgeXZ);
            }
        }

        /// <summary>
        /// Scatters seeded boxes and domes around the rim point, each with one window and an
        /// optional edible collider; level-three mode delegates to CapsuleShelter instead.
        /// </summary>
        private void BuildStructures(ITerrain terrain, Vector2 edgeXZ, int seed)
        {
            // Level 3 shelter is the capsule shelter, not the shelter clutter below.
            if (LevelThreeArtSettings.Active)
            {
                CapsuleShelter.Populate(transform, terrain, edgeXZ);
                return;
            }

            int countRange = StructureCountMax - StructureCountMin + 1;
            // Example: if seed + 401 is 1000, then 1000 % 3 = 1 and five structures are built.
            int count = StructureCountMin + (Mathf.Abs(seed + 401) % countRange);
            // Either material may come back null when its shader is missing; renderers then keep
            // no material assignment from this code.
            Material structureMaterial = BuildStructureMaterial();
            Mesh domeMesh = GetOrBuildDomeMesh();

            for (int i = 0; i < count; i++)
            {
                // Seeded polar scatter within the cluster radius.
                float bearing = ValueNoise.Sample((i * 3.3f) + 0.5f, 1.1f, seed + (i * 61)) *
                                Mathf.PI * 2f;
                // Lerp clamps this draw, so every structure lies 4 to 14 units from the rim point.
                float radiusRange = ValueNoise.Sample((i * 2.1f) + 1.7f, 0.6f,
                    seed + (i * 97));
                float scatterR = Mathf.Lerp(ClusterScatterRadiusMin,
                    ClusterScatterRadiusMax, radiusRange);
                Vector2 local = new Vector2(Mathf.Cos(bearing) * scatterR,
                    Mathf.Sin(bearing) * scatterR);
                // The offset is applied in world XZ around edgeXZ; structures are parented to the
                // root but positioned in world space.
                Vector2 worldXZ = edgeXZ + local;
                // Without a terrain, structures take the root's height instead of sampling the
                // ground.
                float surfaceY = terrain != null
                    ? terrain.SampleAshSurface(worldXZ.x, worldXZ.y)
                    : transform.position.y;

                // Seeded dome-vs-box draw; both use SampleAshSurface for placement.
                float shapeDraw = ValueNoise.Sample((i * 4.9f) + 2.3f, 1.9f,
                    seed + (i * 139));
                float sizeDraw = ValueNoise.Sample((i * 5.7f) + 3.1f, 0.8f,
                    seed + (i * 173));
                // A draw of exactly 0.5 counts as a dome; anything below it becomes a box.
                bool isDome = shapeDraw >= 0.5f;

                GameObject structure = new GameObject(
                    isDome ? "Dome" + i : "Box" + i);
                structure.transform.SetParent(transform, false);

                // Yaw turns the whole structure, including its window and collider, about the
                // vertical axis.
                float yaw = ValueNoise.Sample((i * 6.1f) + 4.3f, 1.4f,
                    seed + (i * 211)) * 360f;
                structure.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

                if (isDome)
                {
                    // Example: a size draw of 0.5 gives a dome radius of 2.6 units.
                    float domeRadius = Mathf.Lerp(DomeRadiusMin, DomeRadiusMax, sizeDraw);
                    // The dome mesh's base ring sits at local y = 0, so the dome is placed right
                    // at surface height.
                    structure.transform.position = new Vector3(worldXZ.x,
                        surfaceY, worldXZ.y);
                    structure.transform.localScale = new Vector3(
                        domeRadius, domeRadius, domeRadius);

                    MeshFilter domeFilter = structure.AddComponent<MeshFilter>();
                    domeFilter.sharedMesh = domeMesh;
                    MeshRenderer domeRenderer =
                        structure.AddComponent<MeshRenderer>();
                    domeRenderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.On;
                    domeRenderer.receiveShadows = true;
                    if (structureMaterial != null)
                    {
                        domeRenderer.sharedMaterial = structureMaterial;
                    }

                    // The window offsets are in dome units before scaling: 0.9 of the radius out
                    // and 0.35 of it up.
                    BuildWindows(structure.transform, 0.9f,
                        0.35f, seed + (i * 7));

                    // The collider spans the unit hemisphere's bounds, 2 by 1 by 2 centered at
                    // half height; radius 3 makes it 6 by 3 by 6 in the world.
                    AttachTrailerEdible(structure, new Vector3(0f, 0.5f, 0f),
                        new Vector3(2f, 1f, 2f));
                }
                else
                {
                    // Example: a size draw of 0.25 gives a 3.5-unit box that is 2.75 units tall.
                    float boxSize = Mathf.Lerp(BoxSizeMin, BoxSizeMax, sizeDraw);
                    float boxHeight = Mathf.Lerp(BoxHeightMin, BoxHeightMax,
                        1f - sizeDraw);
                    // The box mesh is centered on its pivot, so the pivot is raised by half the
                    // height to rest the base on the surface.
                    structure.transform.position = new Vector3(worldXZ.x,
                        surfaceY + (boxHeight * 0.5f), worldXZ.y);

                    // Each box gets its own mesh at its drawn size rather than a scaled shared
                    // mesh, so its transform scale stays 1.
                    Mesh boxMesh = PrimitiveMeshFactory.BuildBox(Vector3.zero,
                        new Vector3(boxSize, boxHeight, boxSize));
                    MeshFilter boxFilter = structure.AddComponent<MeshFilter>();
                    boxFilter.sharedMesh = boxMesh;
                    MeshRenderer boxRenderer =
                        structure.AddComponent<MeshRenderer>();
                    boxRenderer.shadowCastingMode =
                        UnityEngine.Rendering.ShadowCastingMode.On;
                    boxRenderer.receiveShadows = true;
                    if (structureMaterial != null)
                    {
                        boxRenderer.sharedMaterial = structureMaterial;
                    }

                    // The window sits just outside half the box width, at 0.3 of the height above
                    // the box center.
                    BuildWindows(structure.transform, (boxSize * 0.5f) + 0.02f,
                        boxHeight * 0.3f, seed + (i * 7));

                    // With scale 1 and a centered mesh, a collider centered at zero with the drawn
                    // size matches the rendered box exactly.
                    AttachTrailerEdible(structure, Vector3.zero,
                        new Vector3(boxSize, boxHeight, boxSize));
                }
            }
        }

        /// <summary>
        /// Outskirts interact branch: structures are trailer-edible food and count as
        /// victory prey. BoxCollider size matches the rendered mesh so existing layout
        /// facts (non-overlap, no floats) still hold.
        /// </summary>
        private static void AttachTrailerEdible(GameObject structureGo,
                                                Vector3 colliderCenter,
                                                Vector3 colliderSize)
        {
            // Without the outskirts flag, structures get neither a collider nor an Edible and stay
            // pure art.
            if (!ScenarioDirector.Active.SettlementOutskirts)
            {
                return;
            }

            BoxCollider box = structureGo.AddComponent<BoxCollider>();
            box.center = colliderCenter;
            box.size = colliderSize;

            Edible edible = structureGo.AddComponent<Edible>();
            // The edible mass, water and radius constants are passed with two false flags; the
            // structure is then also flagged as victory prey.
            edible.Init(TrailerEdibleMass, TrailerEdibleWater, TrailerEdibleRadius, false, false);
            edible.VictoryPrey = true;
        }

        /// <summary>
        /// Adds WindowsPerStructure unlit quads, each pushed out along a seeded horizontal
        /// direction and kept at fixed world size.
        /// </summary>
        private void BuildWindows(Transform structureTransform, float faceOffset,
                                  float heightLocal, int seed)
        {
            // If the unlit shader is missing, the structure gets no windows at all.
            Material windowMaterial = BuildWindowMaterial();
            if (windowMaterial == null)
            {
                return;
            }

            // One quad per window, each seeded onto its own facing angle.
            Mesh quadMesh = PrimitiveMeshFactory.BuildQuadXY(
                new Vector2(WindowSize, WindowSize));
            for (int w = 0; w < WindowsPerStructure; w++)
            {
                // Each window's seed is offset by 31 per index, so windows on one structure face
                // different directions.
                float facingAngle = ValueNoise.Sample((w * 2.7f) + 0.2f, 0.4f,
                    seed + (w * 31)) * Mathf.PI * 2f;
                Vector3 outward = new Vector3(Mathf.Cos(facingAngle), 0f,
                    Mathf.Sin(facingAngle));

                GameObject window = new GameObject("Window" + w);
                window.transform.SetParent(structureTransform, false);
                // Offset and height are in the parent's local units, so on a dome they scale with
                // the radius.
                window.transform.localPosition = (outward * faceOffset) +
                    new Vector3(0f, heightLocal, 0f);
                // The quad's local +Z is turned to point away from the structure center, with
                // world up kept upright.
                window.transform.localRotation = Quaternion.LookRotation(outward,
                    Vector3.up);
                // Inverse parent scale undoes the dome scaling, so the quad stays WindowSize
                // across; on boxes the scale is 1 and nothing changes.
                Vector3 parentScale = structureTransform.localScale;
                window.transform.localScale = new Vector3(1f / parentScale.x,
                    1f / parentScale.y, 1f / parentScale.z);

                MeshFilter filter = window.AddComponent<MeshFilter>();
                filter.sharedMesh = quadMesh;
                MeshRenderer renderer = window.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = windowMaterial;
                // Windows cast no shadow, so the small glowing quads do not darken the ground
                // around them.
                renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
            }
        }

        /// <summary>
        /// Builds three fanned, terrain-draped paths of length 1.3 × radius whose midpoints lie
        /// half a length from the rim point.
        /// </summary>
        private void BuildFarmPaths(ITerrain terrain, RunPersistence.SoilCell patch, Vector2 edgeXZ)
        {
            // Farm paths head toward the patch center by default, fanned outward, and
            // point away from the nearest bed once reputation is high enough.
            Vector2 fromCenter = new Vector2(patch.x - edgeXZ.x, patch.z - edgeXZ.y);
            // A zero vector would have no direction, so the code falls back to (0, 1), which maps
            // to world +Z.
            Vector2 pathDirection = fromCenter.sqrMagnitude > 1e-6f
                ? fromCenter.normalized
                : Vector2.up;

            // Both conditions must hold; with no recorded beds the paths keep heading toward the
            // patch center.
            if (RunPersistence.Data.reputation >= ReputationThreshold &&
                TryFindNearestBed(edgeXZ, out Vector2 bedXZ))
            {
                Vector2 toBed = bedXZ - edgeXZ;
                if (toBed.sqrMagnitude > 1e-6f)
                {
                    // Negating the direction toward the bed makes every path fan out away from it.
                    pathDirection = -toBed.normalized;
                }
            }

            // Paths span the patch (past its edge).
            float pathLength = patch.radius * FarmPathLengthFraction;
            Material pathMaterial = BuildFarmPathMaterial();
            // Example: patch center (0, 0), rim point (20, 0) gives direction (-1, 0), so the base
            // angle is 180 degrees and the paths run at 155, 180 and 205 degrees.
            float baseAngle = Mathf.Atan2(pathDirection.y, pathDirection.x) *
                              Mathf.Rad2Deg;

            // Center path plus one each side, fanned by FarmPathFanSpreadDeg.
            for (int p = 0; p < FarmPathCount; p++)
            {
                float sideDraw = p / 2f; // {0, 0.5, 1}
                // The Lerp from -25 to +25 turns the draws 0, 0.5 and 1 into the offsets -25, 0
                // and 25 degrees.
                float offsetDeg = Mathf.Lerp(-(FarmPathFanSpreadDeg * 0.5f),
                    FarmPathFanSpreadDeg * 0.5f, sideDraw);
                float angleRad = (baseAngle + offsetDeg) * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Cos(angleRad), Mathf.Sin(angleRad));

                // The origin is the path midpoint; with radius 20 the center path runs from (20,
                // 0) to (-6, 0) and is centered at (7, 0).
                Vector2 origin = edgeXZ + (dir * (pathLength * 0.5f));
                float originY = terrain != null
                    ? terrain.SampleAshSurface(origin.x, origin.y)
                    : transform.position.y;

                GameObject path = new GameObject("FarmPath" + p);
                path.transform.SetParent(transform, false);
                // The root is lifted by the same offset the mesh adds, but mesh vertices carry
                // their own sampled heights.
                path.transform.position = new Vector3(origin.x, originY + FarmPathYOffset,
                    origin.y);
                // The path's local +Z runs along its direction, which is the frame the mesh
                // builders use for length.
                path.transform.rotation = Quaternion.LookRotation(new Vector3(dir.x, 0f,
                    dir.y), Vector3.up);

                // Mesh vertices are built in this path's local frame, so the transform must be set
                // before this call.
                Mesh pathMesh = BuildFarmPathMesh(path.transform, terrain, pathLength);
                _farmPathMeshes.Add(pathMesh);
                MeshFilter filter = path.AddComponent<MeshFilter>();
                filter.sharedMesh = pathMesh;
                MeshRenderer renderer = path.AddComponent<MeshRenderer>();
                renderer.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = true;
                if (pathMaterial != null)
                {
                    renderer.sharedMaterial = pathMaterial;
                }
            }
        }

        /// <summary>
        /// Uses exact terrain triangles when the terrain is an AshTerrainGenerator; otherwise it
        /// drapes a regular grid sampled at 0.5-unit spacing.
        /// </summary>
        private static Mesh BuildFarmPathMesh(Transform frame, ITerrain terrain,
                                              float length)
        {
            if (terrain is AshTerrainGenerator sdfTerrain)
            {
                return BuildTriangulatedFarmPath(frame, sdfTerrain, length);
            }

            // Example: a 2.5 width gives 5 columns; a 26 length gives 52 rows, 318 vertices and
            // 1560 triangle indices.
            int columns = Mathf.Max(1,
                Mathf.CeilToInt(FarmPathWidth / FarmPathSampleSpacing));
            int rows = Mathf.Max(1,
                Mathf.CeilToInt(length / FarmPathSampleSpacing));
            int vertexColumns = columns + 1;
            Vector3[] vertices = new Vector3[vertexColumns * (rows + 1)];
            Vector2[] uv = new Vector2[vertices.Length];
            int[] triangles = new int[columns * rows * 6];

            for (int row = 0; row <= rows; row++)
            {
                for (int column = 0; column <= columns; column++)
                {
                    // Local x and z are centered on the path origin, spanning ±1.25 across and
                    // ±half the length along.
                    float x = FarmPathWidth * ((column / (float)columns) - 0.5f);
                    float z = length * ((row / (float)rows) - 0.5f);
                    // Each grid point goes to world space to sample ground height, then comes back
                    // to local space, so the flat grid drapes over the terrain.
                    Vector3 world = frame.TransformPoint(new Vector3(x, 0f, z));
                    if (terrain != null)
                    {
                        world.y = terrain.SampleAshSurface(world.x, world.z) +
                                  FarmPathYOffset;
                    }

                    int index = (row * vertexColumns) + column;
                    vertices[index] = frame.InverseTransformPoint(world);
                    // UVs are local meters, so texture scale stays the same whatever the path
                    // length.
                    uv[index] = new Vector2(x, z);
                }
            }

            int triangle = 0;
            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    // a and b lie on the current row, c and d on the next row along +Z.
                    int a = (row * vertexColumns) + column;
                    int b = a + 1;
                    int c = a + vertexColumns;
                    int d = c + 1;
                    // The order a, c, b then b, c, d is clockwise seen from above, so in Unity the
                    // triangles face upward.
                    triangles[triangle++] = a;
                    triangles[triangle++] = c;
                    triangles[triangle++] = b;
                    triangles[triangle++] = b;
                    triangles[triangle++] = c;
                    triangles[triangle++] = d;
                }
            }

            // This mesh keeps the default 16-bit index format, which its vertex count must fit.
            Mesh mesh = new Mesh
            {
                name = "SettlementGroundPath",
                vertices = vertices,
                uv = uv,
                triangles = triangles
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Copies the terrain's own surface triangles under the path rectangle, clipped to it and
        /// lifted slightly, so the path matches the generated ground exactly.
        /// </summary>
        private static Mesh BuildTriangulatedFarmPath(Transform frame,
                                                      AshTerrainGenerator terrain,
                                                      float length)
        {
            // The bounds start at the path origin and grow around the four rotated corners, giving
            // a world-space box around the whole rectangle.
            Bounds localBounds = new Bounds(frame.position, Vector3.zero);
            float halfWidth = FarmPathWidth * 0.5f;
            float halfLength = length * 0.5f;
            foreach (float x in new[] { -halfWidth, halfWidth })
            foreach (float z in new[] { -halfLength, halfLength })
            {
                localBounds.Encapsulate(frame.TransformPoint(new Vector3(x, 0f, z)));
            }

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            List<Vector2> uv = new List<Vector2>();
            // Each triangle is lifted in world space before it is moved into the path frame, so
            // the lift stays vertical whatever the path's rotation.
            terrain.VisitSurfaceTriangles(localBounds, (a, b, c) => {
                List<Vector3> polygon = new List<Vector3>
                {
                    frame.InverseTransformPoint(a + (Vector3.up * FarmPathYOffset)),
                    frame.InverseTransformPoint(b + (Vector3.up * FarmPathYOffset)),
                    frame.InverseTransformPoint(c + (Vector3.up * FarmPathYOffset))
                };
                // Clip to the nominal path rather than sampling a square grid;
                // the exact generated surface then supplies the visible mesh.
                polygon = ClipPathPolygon(polygon, 0, -halfWidth, true);
                polygon = ClipPathPolygon(polygon, 0, halfWidth, false);
                polygon = ClipPathPolygon(polygon, 2, -halfLength, true);
                polygon = ClipPathPolygon(polygon, 2, halfLength, false);
                if (polygon.Count < 3)
                {
                    return;
                }

                // The clipped convex polygon is split into a fan from its first vertex; clipping
                // keeps vertex order, so the terrain's winding carries over.
                for (int i = 1; i < polygon.Count - 1; i++)
                {
                    // A vanished split vertex is not a renderable zero-area triangle.
                    if (Vector3.Cross(polygon[i] - polygon[0],
                        polygon[i + 1] - polygon[0]).sqrMagnitude < 1e-10f)
                    {
                        continue;
                    }
                    // Vertices are not shared between triangles, so RecalculateNormals gives each
                    // triangle its own flat normal.
                    foreach (Vector3 p in new[] { polygon[0], polygon[i], polygon[i + 1] })
                    {
                        triangles.Add(vertices.Count);
                        vertices.Add(p);
                        uv.Add(new Vector2(p.x, p.z));
                    }
                }
            });

            Mesh mesh = new Mesh { name = "SettlementGroundPath",
                indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Clips a polygon against one axis-aligned plane in the path frame, keeping the side
        /// chosen by keepAbove and inserting crossing points where edges cross it.
        /// </summary>
        private static List<Vector3> ClipPathPolygon(List<Vector3> polygon,
                                                     int axis,
                                                     float boundary,
                                                     bool keepAbove)
        {
            List<Vector3> clipped = new List<Vector3>();
            if (polygon.Count == 0)
            {
                return clipped;
            }
            Vector3 previous = polygon[polygon.Count - 1];
            // The sign is flipped when keeping the lower side, so inside is always a side value of
            // at least zero.
            float previousSide = (previous[axis] - boundary) *
                                 (keepAbove ? 1f : -1f);
            foreach (Vector3 current in polygon)
            {
                float currentSide = (current[axis] - boundary) *
                                    (keepAbove ? 1f : -1f);
                // Points exactly on the boundary count as inside and are kept without an extra
                // crossing point.
                bool previousInside = previousSide >= 0f;
                bool currentInside = currentSide >= 0f;
                if (previousInside != currentInside)
                {
                    // The sides differ in sign, so the denominator is nonzero.
                    float t = previousSide / (previousSide - currentSide);
                    // Example: boundary -1.25, previous x = -2 (side -0.75), current x = 0 (side
                    // 1.25) gives t = 0.375 and a crossing at x = -1.25.
                    clipped.Add(Vector3.Lerp(previous, current, t));
                }
                if (currentInside)
                {
                    clipped.Add(current);
                }
                previous = current;
                previousSide = currentSide;
            }
            return clipped;
        }

        /// <summary>
        /// Scans every recorded bed for the one closest to the point in the XZ plane; it returns
        /// false when there are no beds.
        /// </summary>
        private static bool TryFindNearestBed(Vector2 from, out Vector2 bedXZ)
        {
            List<RunPersistence.BedState> beds = RunPersistence.Data.beds;
            bedXZ = default;
            if (beds.Count == 0)
            {
                return false;
            }

            float bestSqr = float.MaxValue;
            bool found = false;
            for (int b = 0; b < beds.Count; b++)
            {
                RunPersistence.BedState bed = beds[b];
                float dx = bed.x - from.x;
                // The Vector2's y component holds the world Z coordinate.
                float dz = bed.z - from.y;
                float sqr = (dx * dx) + (dz * dz);
                // Strict less-than keeps the earlier bed when two are equally close.
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    bedXZ = new Vector2(bed.x, bed.z);
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Lazily builds the shared lit structure material on first call and returns the cached
        /// result, including null, afterwards.
        /// </summary>
        private static Material BuildStructureMaterial()
        {
            if (_structureMaterialBuilt)
            {
                return _structureMaterial;
            }
            // The flag is set before the shader lookup, so a failed lookup is not retried on later
            // calls.
            _structureMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; settlement " +
                    "structure material unavailable.");
                return null;
            }

            // HideAndDontSave keeps this runtime material out of the hierarchy and out of saved
            // scenes.
            _structureMaterial = new Material(shader)
            {
                name = "SettlementStructure",
                hideFlags = HideFlags.HideAndDontSave
            };
            // URP Lit reads its albedo from _BaseColor and its glossiness from _Smoothness.
            _structureMaterial.SetColor("_BaseColor", StructureColor);
            _structureMaterial.SetFloat("_Smoothness", StructureSmoothness);
            return _structureMaterial;
        }

        /// <summary>
        /// Uses URP Unlit, so the window color shows at full strength whatever the scene lighting.
        /// </summary>
        private static Material BuildWindowMaterial()
        {
            if (_windowMaterialBuilt)
            {
                return _windowMaterial;
            }
            _windowMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; settlement " +
                    "window material unavailable.");
                return null;
            }

            _windowMaterial = new Material(shader)
            {
                name = "SettlementWindowEmissive",
                hideFlags = HideFlags.HideAndDontSave
            };
            _windowMaterial.SetColor("_BaseColor", WindowEmissive);
            return _windowMaterial;
        }

        /// <summary>
        /// Works like BuildStructureMaterial but with the path color and a lower smoothness of
        /// 0.05.
        /// </summary>
        private static Material BuildFarmPathMaterial()
        {
            if (_farmPathMaterialBuilt)
            {
                return _farmPathMaterial;
            }
            _farmPathMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Lit shader not found; settlement " +
                    "farm-path material unavailable.");
                return null;
            }

            _farmPathMaterial = new Material(shader)
            {
                name = "SettlementFarmPath",
                hideFlags = HideFlags.HideAndDontSave
            };
            _farmPathMaterial.SetColor("_BaseColor", FarmPathColor);
            _farmPathMaterial.SetFloat("_Smoothness", 0.05f);
            return _farmPathMaterial;
        }

        /// <summary>
        /// Builds the closed unit hemisphere once and caches it; every dome shares it and gets its
        /// size from transform scale.
        /// </summary>
        private static Mesh GetOrBuildDomeMesh()
        {
            if (_domeMesh != null)
            {
                return _domeMesh;
            }

            // Closed hemisphere: apex, 2 rings of 8 segments, and a base center.
            List<Vector3> vertices = new List<Vector3>(
                2 + ((DomeRings + 1) * DomeSegments));
            List<int> triangles = new List<int>();

            // The apex at (0, 1, 0) gives the unit dome a height of one radius above its base.
            int apexIndex = vertices.Count;
            vertices.Add(new Vector3(0f, 1f, 0f));

            int[] ringStart = new int[DomeRings + 1];
            for (int ring = 1; ring <= DomeRings; ring++)
            {
                // Ring 1 lies at 45 degrees, with y and radius about 0.707; ring 2 lies at 90
                // degrees, with y = 0 and radius 1, forming the base rim.
                float latitude = ((float)ring / DomeRings) * (Mathf.PI * 0.5f);
                float ringY = Mathf.Cos(latitude);
                float ringRadius = Mathf.Sin(latitude);

                ringStart[ring] = vertices.Count;
                for (int segment = 0; segment < DomeSegments; segment++)
                {
                    float longitude = ((float)segment / DomeSegments) *
                                      (Mathf.PI * 2f);
                    vertices.Add(new Vector3(
                        Mathf.Cos(longitude) * ringRadius,
                        ringY,
                        Mathf.Sin(longitude) * ringRadius));
                }
            }

            // Apex-to-first-ring triangle fan.
            int firstRing = ringStart[1];
            // Apex, next, current runs clockwise seen from above, so Unity treats these faces as
            // pointing outward.
            for (int segment = 0; segment < DomeSegments; segment++)
            {
                int current = firstRing + segment;
                int next = firstRing + ((segment + 1) % DomeSegments);
                triangles.Add(apexIndex);
                triangles.Add(next);
                triangles.Add(current);
            }

            // Middle bands: two triangles per quad.
            for (int ring = 1; ring < DomeRings; ring++)
            {
                // With two rings only one band is built, joining the 45-degree ring to the base
                // rim.
                int upperStart = ringStart[ring];
                int lowerStart = ringStart[ring + 1];
                for (int segment = 0; segment < DomeSegments; segment++)
                {
                    int upperA = upperStart + segment;
                    int upperB = upperStart + ((segment + 1) % DomeSegments);
                    int lowerA = lowerStart + segment;
                    int lowerB = lowerStart + ((segment + 1) % DomeSegments);

                    triangles.Add(upperA);
                    triangles.Add(lowerB);
                    triangles.Add(lowerA);

                    triangles.Add(upperA);
                    triangles.Add(upperB);
                    triangles.Add(lowerB);
                }
            }

            // Base-rim disc anchors the mesh on the ground plane.
            int centerIndex = vertices.Count;
            // The base center shares y = 0 with the rim ring, closing the bottom of the dome.
            vertices.Add(new Vector3(0f, 0f, 0f));
            int baseStart = ringStart[DomeRings];
            // Center, current, next runs the opposite way to the apex fan, so the base disc faces
            // downward.
            for (int segment = 0; segment < DomeSegments; segment++)
            {
                int current = baseStart + segment;
                int next = baseStart + ((segment + 1) % DomeSegments);
                triangles.Add(centerIndex);
                triangles.Add(current);
                triangles.Add(next);
            }

            Mesh mesh = new Mesh { name = "SettlementDome" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The cache is set only after the mesh is complete, so a non-null _domeMesh is always
            // a finished mesh.
            _domeMesh = mesh;
            return _domeMesh;
        }
    }
}
