/*
 * Tries every MetalLake and 24 headings 15° apart. For each it samples 23 points, 5 m apart, on a
 * line across the heading 52 m from the lake, and keeps the pair whose ash surface height range is
 * smallest, provided the ash is at least 2 deep at every point. It fails if there is no such pair
 * or the range exceeds 12 m. On success it clones the first SpireFungus mesh under parent into
 * four PilotSpire objects along that line and registers each with MushroomSpores. A failure after
 * a line is picked leaves start and direction already set.
 */
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Picks the metal lake and heading whose ash 52 metres out is deep enough and flattest across, and places four
    /// spire mushrooms along that line, with no terrain edits.
    /// </summary>
    internal static class LivingCorridorLayout
    {
        internal static bool Build(Transform parent, ITerrain terrain, out Vector3 start, out Vector3 direction)
        {
            start = Vector3.zero; direction = Vector3.forward;
            var life = Object.FindAnyObjectByType<MushroomSpores>();
            if (life == null) return false;
            MetalLake bestLake = null;
            Vector3 bestDirection = Vector3.right;
            float bestRelief = float.PositiveInfinity;
            foreach (MetalLake lake in Object.FindObjectsByType<MetalLake>(FindObjectsSortMode.None))
            {
                for (int d = 0; d < 24; d++)
                {
                    float angle = d * Mathf.PI / 12f;
                    Vector3 forward = new(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    Vector3 across = Vector3.Cross(Vector3.up, forward);
                    float low = float.PositiveInfinity, high = float.NegativeInfinity; bool clean = true;
                    for (int sample = 0; sample <= 22; sample++)
                    {
                        // Offsets across the heading run from -42 to +68 m.
                        Vector3 p = lake.transform.position + forward * 52f + across * (-42 + sample * 5);
                        // A single point with ash shallower than 2 rules out the whole heading.
                        if (terrain.SampleAshDepth(p.x, p.z) < 2f) { clean = false; break; }
                        float y = terrain.SampleAshSurface(p.x, p.z); low = Mathf.Min(low, y); high = Mathf.Max(high, y);
                    }
                    // The strict comparison keeps the first candidate found when relief values
                    // tie.
                    if (clean && high - low < bestRelief) { bestRelief = high - low; bestLake = lake; bestDirection = forward; }
                }
            }
            if (bestLake == null || bestRelief > 12f) return false;
            // The corridor runs across the chosen heading, and start lies 42 m back from the
            // centre along it, lifted onto the ash surface.
            direction = Vector3.Cross(Vector3.up, bestDirection);
            Vector3 centre = bestLake.transform.position + bestDirection * 52f;
            start = centre - direction * 42f; start.y = terrain.SampleAshSurface(start.x, start.z);

            MeshRenderer source = null;
            foreach (MeshRenderer r in parent.GetComponentsInChildren<MeshRenderer>())
                if (r.name.StartsWith("SpireFungus")) { source = r; break; }
            if (source == null) return false;
            var mesh = source.GetComponent<MeshFilter>().sharedMesh;
            var review = new GameObject("LivingCorridorReview");
            review.transform.SetParent(parent, false);
            for (int i = 0; i < 4; i++)
            {
                var copy = new GameObject("PilotSpire" + i);
                copy.transform.SetParent(review.transform, false);
                // Spots at -24, -4, 16 and 36 m along the corridor, each 5 m farther from the lake
                // than the centre line.
                Vector3 spot = centre + direction * (-24 + i * 20) + bestDirection * 5f;
                spot.y = terrain.SampleAshSurface(spot.x, spot.z);
                copy.transform.position = spot;
                SurfaceAdhesion.Settle(copy.transform, terrain, mesh.bounds.size.y * 0.09f, 0.15f, true);
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = copy.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = source.sharedMaterial;
                renderer.shadowCastingMode = source.shadowCastingMode;
                Bounds cloudBounds = mesh.bounds;
                // Grows the render bounds box by 0.75 m in each dimension over the mesh bounds.
                cloudBounds.Expand(0.75f); renderer.localBounds = cloudBounds;
                // Each site is registered with the mesh height as its size value.
                life.AddSite(copy.transform, mesh.bounds.size.y);
            }
            Debug.Log($"[LivingCorridor] lake {bestLake.transform.position}, start {start}, direction {direction}, sampled relief {bestRelief:F2}m; four review mushrooms, no terrain edits");
            return true;
        }
    }
}
