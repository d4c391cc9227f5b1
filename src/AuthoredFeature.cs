/*
 * Holds one placed level feature as a kind plus a set of tuning values, and copies them, together
 * with the object's flat position and yaw, into an overlay entry. In the editor it draws a wire
 * sphere coloured by kind, an optional ellipse for the resource half extents, and a line showing
 * the facing.
 */
using UnityEngine;

namespace Cinder
{
    /// A hand-placed level feature, exported as an overlay entry.
    public sealed class AuthoredFeature : MonoBehaviour
    {
        public LevelOverlay.Kind kind;
        [Tooltip("BasaltColumnCluster footprint; WyrmSite territory radius")]
        public float radius = 12f;
        [Tooltip("L2 resource habitat half extents in world X/Z; zero keeps legacy size")]
        public Vector2 resourceRadii;
        [Range(0f, 1f)]
        [Tooltip("GlassBed starting richness")]
        public float richness;
        [Tooltip("BasaltColumnCluster column count")]
        public int count = 3;
        [Tooltip("Checkpoint: how many goals are complete when the wyrm respawns here")]
        public int goalIndex;
        [Tooltip("WyrmSite role")]
        public RivalWyrm.WildRole role;
        [Tooltip("Marker name: crossing, pass, hatch")]
        public string markerName;
        [Tooltip("Ruin / Mural prefab")]
        public GameObject prefab;
        [Tooltip("LakeSite: 0 uses the procedural rim; otherwise the authored neck width in metres")]
        public float lakeNeckWidth;
        [Tooltip("LakeSite: overall length of the two-lobed lake, in metres")]
        public float lakeLength = 120f;

        /// <summary>
        /// Position is reduced to world X/Z and rotation to Y yaw only, so height, pitch and roll
        /// are dropped. Every field is copied whatever the kind, so values a kind does not use
        /// still travel in the entry.
        /// </summary>
        public LevelOverlay.Entry ToEntry()
        {
            return new LevelOverlay.Entry
            {
                kind = kind,
                xz = new Vector2(transform.position.x, transform.position.z),
                yaw = transform.eulerAngles.y,
                resourceRadii = resourceRadii, radius = radius, richness = richness, count = count,
                goalIndex = goalIndex, role = role, name = markerName, prefab = prefab,
                lakeNeckWidth = lakeNeckWidth, lakeLength = lakeLength,
            };
        }

        void OnDrawGizmos()
        {
            // Any kind not named here falls through to magenta.
            Color color =
                kind == LevelOverlay.Kind.EmberBulb ? new Color(1f, .5f, .1f) :
                kind == LevelOverlay.Kind.GlassBed ? new Color(1f, .85f, .3f) :
                kind == LevelOverlay.Kind.LakeSite ? new Color(1f, .3f, .1f) :
                kind == LevelOverlay.Kind.BasaltColumnCluster ? Color.gray :
                kind == LevelOverlay.Kind.WyrmSite ? Color.red :
                kind == LevelOverlay.Kind.Checkpoint ? Color.cyan :
                kind == LevelOverlay.Kind.Marker ? Color.white : Color.magenta;
            Gizmos.color = color;
            // Only column clusters and wyrm sites draw their sphere at radius. Every other kind
            // uses a fixed 3 m sphere.
            float gizmoRadius = kind == LevelOverlay.Kind.BasaltColumnCluster ||
                kind == LevelOverlay.Kind.WyrmSite ? radius : 3f;
            Gizmos.DrawWireSphere(transform.position, gizmoRadius);
            // The ellipse is drawn only when both half extents are positive. It is built from 64
            // segments of π/32 each, which closes a full turn. The x extent scales world X and the
            // y extent scales world Z.
            if (resourceRadii.x > 0f && resourceRadii.y > 0f)
                for (int i = 0; i < 64; i++)
                {
                    float a = i * Mathf.PI / 32f, b = (i + 1) * Mathf.PI / 32f;
                    Gizmos.DrawLine(transform.position + new Vector3(Mathf.Cos(a) * resourceRadii.x, 0f, Mathf.Sin(a) * resourceRadii.y),
                                    transform.position + new Vector3(Mathf.Cos(b) * resourceRadii.x, 0f, Mathf.Sin(b) * resourceRadii.y));
                }
            // The heading line points along the object's forward axis and is as long as the
            // sphere's radius.
            Gizmos.DrawLine(transform.position, transform.position + transform.forward * gizmoRadius);
        }
    }
}
