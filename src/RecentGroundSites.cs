/*
 * Stamps recent ground marks beside placed machines and shelters, then hands off to
 * RecentGroundProps. Queue attaches the component. Its Start syncs transforms, runs Populate,
 * refreshes the terrain's recent-ground mesh and then seats props on the marks just added.
 * Populate picks one anchor per mark, and Place searches a spiral around that anchor for a free,
 * cool spot the terrain accepts.
 */
using System.Linq;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Start runs ahead of scripts at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class RecentGroundSites : MonoBehaviour
    {
        private AshTerrainGenerator ground;

        public static void Queue(Transform root, AshTerrainGenerator terrain)
        {
            root.gameObject.AddComponent<RecentGroundSites>().ground = terrain;
        }

        private void Start()
        {
            // Pushes pending transform changes to physics before any placement query runs.
            Physics.SyncTransforms();
            Populate(transform, ground);
            ground.RefreshRecentGroundMesh();
            RecentGroundProps.Populate(transform, ground);
        }

        public static int Populate(Transform root, AshTerrainGenerator terrain)
        {
            var carapaces = root.GetComponentsInChildren<CarapacePresentation>();
            var survey = carapaces.FirstOrDefault<CarapacePresentation>(p => p.IsSurvey);
            var trucks = carapaces.Where<CarapacePresentation>(p => p.IsHauler).ToArray();
            var shelter = root.GetComponentInChildren<CapsuleShelter>();
            var utilities = root.GetComponentInChildren<PortableUtilities>();
            int placed = 0;

            if (survey != null && Place(root, terrain, survey.transform.position, RecentGroundDisturbance.Shape.Bore, 1f, survey.transform.rotation)) placed++;

            foreach (var truck in trucks.Take<CarapacePresentation>(2))
            {
                // A mark takes scales up to 5; from generation 2 a truck is larger than that.
                if (Place(root, terrain, truck.transform.position, RecentGroundDisturbance.Shape.Tracks, Mathf.Min(truck.WorldScale, 5f), truck.transform.rotation)) placed++;
            }

            if (shelter != null && Place(root, terrain, shelter.transform.position, RecentGroundDisturbance.Shape.Scrape, 1f, shelter.transform.rotation)) placed++;

            if (utilities != null && Place(root, terrain, utilities.transform.position, RecentGroundDisturbance.Shape.Cracks, 1f, utilities.transform.rotation)) placed++;

            // Five is one survey bore, two hauler tracks, one shelter scrape and one utilities
            // crack; the count is still returned when it falls short.
            if (placed != 5)
                Debug.LogError(
                    $"[L3 art] Only {placed}/5 recent ash interventions placed"
                );

            return placed;
        }

        private static bool Place(Transform root, AshTerrainGenerator terrain, Vector3 center, RecentGroundDisturbance.Shape shape, float scale, Quaternion heading)
        {
            var carapaces = root.GetComponentsInChildren<CarapacePresentation>();
            var capsules = root.GetComponentsInChildren<CapsuleShelter>();
            var utilities = root.GetComponentsInChildren<PortableUtilities>();
            var kits = root.GetComponentsInChildren<PortableFieldKit>();
            // Cleared on each call so the failure log lists only this shape's rejections.
            terrain.RecentGroundRejections.Clear();
            int occupied = 0, heat = 0;
            // Scale 1 gives a margin of 8; a hauler capped at 5 gives 32.
            float margin = 6f * scale + 2f;

            for (int i = 0; i < 512; i++)
            {
                // The golden angle spreads successive candidates evenly around the centre. Integer
                // i / 64 adds 12 to the radius every 64 tries, so scale 1 covers rings at 20, 32 …
                // 104.
                float angle = i * 2.39996323f;
                float radius = margin + 12f + (i / 64) * 12f;
                var p = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;

                // Horizontal clearance is the margin plus a per-type allowance. The anchor's own
                // object is in these lists too, so points close to it count as occupied.
                if (carapaces.Any<CarapacePresentation>(c => Distance(c.transform.position, p) < margin + c.FootprintRadius * c.WorldScale) || capsules.Any<CapsuleShelter>(c => Distance(c.transform.position, p) < margin + 6f) || utilities.Any<PortableUtilities>(u => Distance(u.transform.position, p) < margin + 8f) || kits.Any<PortableFieldKit>(k => Distance(k.transform.position, p) < margin + 7f))
                { occupied++; continue; }

                if (!PortableSiteHeat.Clear(p, heading)) { heat++; continue; }

                if (terrain.TryAddRecentGround(shape, p, heading, scale)) return true;
            }
            Debug.Log(
                $"[L3 ground siting] {shape}: occupied={occupied}, centerHeat={heat}, " +
                string.Join(",", terrain.RecentGroundRejections.Select(kv => $"{kv.Key}={kv.Value}"))
            );
            return false;
        }

        /// <summary>
        /// Measures in the XZ plane, ignoring height.
        /// </summary>
        private static float Distance(Vector3 a, Vector3 b)
        {
            return Vector2.Distance(new Vector2(a.x, a.z), new Vector2(b.x, b.z));
        }
    }
}
