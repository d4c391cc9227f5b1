/*
 * Instantiates the authored features of a LevelOverlay under a new "AuthoredFeatures" child of the
 * given parent. Ember bulb positions are gathered first and handed to Flora in one call. A second
 * pass over every feature then places ruins and murals from their prefab at the ash-surface
 * height, turned by yaw only, and sends steam vents to SteamVent.Spawn. A null overlay places
 * nothing and creates no root.
 */
using UnityEngine;

namespace Cinder
{
    // Places LevelOverlay features as their gameplay equivalents:
    //   EmberBulb → Flora.SpawnAuthoredEmberBulbs.
    //   Ruin      → saved prefab + BasaltCollision on every child mesh.
    //   Mural     → saved prefab.
    //   SteamVent → SteamVent.Spawn.
    public static class AuthoredFeatures
    {
        public static void Place(LevelOverlay overlay, ITerrain terrain, Transform parent)
        {
            if (overlay == null) return;
            var root = new GameObject("AuthoredFeatures").transform;
            root.SetParent(parent, false);
            var bulbPositions = new System.Collections.Generic.List<Vector2>();
            // Bulbs go to Flora as one batch; the switch below has no EmberBulb case, so they are
            // not placed a second time.
            foreach (var f in overlay.Features(LevelOverlay.Kind.EmberBulb))
                bulbPositions.Add(f.xz);
            Flora.SpawnAuthoredEmberBulbs(root, terrain, bulbPositions);
            foreach (var f in overlay.features)
            {
                switch (f.kind)
                {
                    case LevelOverlay.Kind.Ruin:
                    case LevelOverlay.Kind.Mural:
                        // A missing prefab only logs a warning and skips that feature; the
                        // remaining features still place.
                        if (f.prefab == null) { Debug.LogWarning($"[AuthoredFeatures] {f.kind} at {f.xz} has no prefab"); break; }
                        var go = Object.Instantiate(f.prefab, root);
                        // The height comes from the ash surface at the feature's XZ, and xz.y is
                        // used as world Z.
                        go.transform.position = new Vector3(f.xz.x, terrain.SampleAshSurface(f.xz.x, f.xz.y), f.xz.y);
                        // Yaw only.
                        go.transform.rotation = Quaternion.Euler(0f, f.yaw, 0f);
                        // Only ruins get collision, one per child mesh; murals keep whatever
                        // colliders their prefab carries.
                        if (f.kind == LevelOverlay.Kind.Ruin)
                            foreach (var mf in go.GetComponentsInChildren<MeshFilter>())
                                if (mf.sharedMesh != null) BasaltCollision.Attach(mf.gameObject, mf.sharedMesh);
                        break;
                    case LevelOverlay.Kind.SteamVent:
                        // Only XZ comes from the feature: Y is passed as 0 and ember is off.
                        SteamVent.Spawn(root, terrain, new Vector3(f.xz.x, 0f, f.xz.y), ember: false);
                        break;
                }
            }
        }
    }
}
