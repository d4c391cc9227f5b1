/*
 * Lowers an authored survey drill carriage so its auger crown bites into the ash terrain, reports
 * the tip gap and contact, and emits dust and cuttings at the contact point beside a fixed spoil
 * ring around the bore. Attach creates a sibling object and calls Initialize, which finds the
 * crown's lowest vertex, measures its height above the ash and fixes a feed offset, or destroys
 * the object when that offset exceeds the allowed correction. Each frame LateUpdate pushes the
 * carriage down by the offset and Update, running early, lifts it back, so the push shows only for
 * rendering and never accumulates. Materials and meshes created here are freed in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Cinder
{
    /// <summary>
    /// The early order lets Update undo last frame's push before scripts at the default order move
    /// the carriage.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class SurveyDrillContact : MonoBehaviour
    {
        /// <summary>
        /// Depth, before scale, that the crown tip is driven below the ash surface, added on top of
        /// the measured gap.
        /// </summary>
        [SerializeField, Range(0.02f, 0.25f)] private float feedPenetration = 0.18f;
        /// <summary>
        /// Upper bound, before scale, on the absolute feed offset; a larger offset makes Initialize
        /// reject the rig.
        /// </summary>
        [SerializeField, Range(0.1f, 0.5f)] private float maximumFeedCorrection = 0.3f;
        private Edible owner; private CarapacePresentation presentation; private Transform carriage, tipPart;
        /// <summary>
        /// appliedFeed holds the push made in LateUpdate so the next Update removes exactly that
        /// amount; bore is the ash surface point under the tip at setup.
        /// </summary>
        private Vector3 tipLocal, appliedFeed; private ITerrain terrain;
        private float feedOffset, scale, contactSeconds, nextDiagnostic;
        private ParticleSystem dust, cuttings;
        private Material particleMaterial, spoilMaterial, chipMaterial;
        private Mesh spoilMesh, chipMesh;
        private Transform spoil; private Vector3 bore;
        private bool diagnostics;
        public float TipGap { get; private set; }
        public bool InContact { get; private set; }
        /// <summary>
        /// When the tip transform has been destroyed, Unity's null check fails and the fixed bore
        /// point is returned.
        /// </summary>
        public Vector3 TipPosition => tipPart != null ? tipPart.TransformPoint(tipLocal) : bore;
        public float FeedCorrection => feedOffset;

        /// <summary>
        /// Only rigs whose presentation reports IsSurvey get a contact, and the new object is
        /// parented as a sibling of the machine.
        /// </summary>
        public static void Attach(CompanyRig machine, ITerrain terrain)
        {
            var presentation = machine.GetComponentInChildren<CarapacePresentation>();
            if (presentation == null || !presentation.IsSurvey) { return; }
            var child = new GameObject("Survey bore and retained cuttings");
            child.transform.SetParent(machine.transform.parent, false);
            var contact = child.AddComponent<SurveyDrillContact>();
            contact.owner = machine.GetComponent<Edible>();
            contact.presentation = presentation; contact.terrain = terrain;
            // Initialize reads the fields assigned just above, so they must be set first; on
            // failure the whole child object is destroyed.
            if (!contact.Initialize()) { Destroy(child); }
        }
        private bool Initialize()
        {
            var all = presentation.GetComponentsInChildren<Transform>();
            carriage = all.FirstOrDefault(t => t.name == "SurveyDrillCarriage");
            var crown = all.FirstOrDefault(t => t.name == "SurveyAugerSection_3");
            if (carriage == null || crown == null) { Debug.LogError("[SurveyDrill] Missing authored carriage/crown"); return false; }
            // Every vertex of every crown mesh is checked in world space and the lowest becomes
            // the tip, kept as a local vertex plus its transform so it follows the animated crown.
            float min = float.PositiveInfinity;
            foreach (var filter in crown.GetComponentsInChildren<MeshFilter>())
            {
                // Vertices can't be read from a non-readable mesh, so such a crown aborts setup.
                if (!filter.sharedMesh.isReadable) { Debug.LogError("[SurveyDrill] Crown mesh must be readable"); return false; }
                foreach (var v in filter.sharedMesh.vertices)
                {
                    float y = filter.transform.TransformPoint(v).y;
                    if (y < min) { min = y; tipPart = filter.transform; tipLocal = v; }
                }
            }
            if (tipPart == null) { return false; }
            scale = presentation.WorldScale; bore = TipPosition;
            bore.y = terrain.SampleAshSurface(bore.x, bore.z);
            float initialGap = TipPosition.y - bore.y;
            // Example at scale 1: a tip 0.1 above the ash gives 0.1 + 0.18 = 0.28, within the 0.3
            // limit; a 0.2 gap gives 0.38 and is rejected, as is a tip 0.5 below the ash (-0.32).
            feedOffset = initialGap + feedPenetration * scale;
            if (Mathf.Abs(feedOffset) > maximumFeedCorrection * scale)
            { Debug.LogError($"[SurveyDrill] Unsupported ground at crown: gap={initialGap:F3}m; feed correction rejected"); return false; }
            // The dust material and scale must exist before MakeParticles runs, and BuildSpoil
            // needs bore and scale.
            particleMaterial = AshPartingParticles.BuildParticleMaterial(true);
            dust = MakeParticles("Crown contact dust", false); cuttings = MakeParticles("Auger ejected cuttings", true);
            BuildSpoil(); diagnostics = Environment.GetCommandLineArgs().Contains("-cinderDrillDiagnostics");
            Debug.Log($"[SurveyDrill] {owner.name} initialTipGap={initialGap:F3} feedCorrection={feedOffset:F3} scale={scale:F3}");
            return true;
        }
        private void Update()
        {
            // Removes last frame's push before other Update code runs, then clears it so a skipped
            // LateUpdate leaves nothing to undo.
            if (carriage != null) { carriage.position += appliedFeed; }
            appliedFeed = Vector3.zero;
        }
        private void LateUpdate()
        {
            // Once the rig is consumed or gone, emission stops while live particles finish and the
            // component disables itself; no push is applied, so the carriage keeps its authored
            // height.
            if (owner == null || owner.Consumed || presentation == null)
            { InContact = false; if (dust != null) dust.Stop(true, ParticleSystemStopBehavior.StopEmitting); if (cuttings != null) cuttings.Stop(true, ParticleSystemStopBehavior.StopEmitting); enabled = false; return; }
            // The push runs along the presentation's up axis rather than world up, so a tilted rig
            // feeds along its own mast.
            appliedFeed = presentation.transform.up * feedOffset;
            carriage.position -= appliedFeed;
            var tip = TipPosition; var surface = new Vector3(tip.x, terrain.SampleAshSurface(tip.x, tip.z), tip.z);
            // After the push the gap is nominally initialGap - feedOffset, that is
            // -feedPenetration*scale (-0.18 at scale 1) while the rig stays put; contact also
            // counts a tip up to 0.015*scale above the surface.
            TipGap = tip.y - surface.y; InContact = TipGap <= 0.015f * scale;
            dust.transform.position = surface + Vector3.up * 0.05f * scale;
            cuttings.transform.position = surface + Vector3.up * 0.08f * scale;
            // Particles per second; zero out of contact, so the systems keep playing but emit
            // nothing.
            var emission = dust.emission; emission.rateOverTime = InContact ? 24 : 0;
            emission = cuttings.emission; emission.rateOverTime = InContact ? 46 : 0;
            if (InContact) { contactSeconds += Time.deltaTime; }
            // Probe logging is throttled to once every 0.2 seconds of game time.
            if (diagnostics && Time.time >= nextDiagnostic)
            { nextDiagnostic = Time.time + .2f; Debug.Log($"[SurveyDrillProbe] rig={owner.name} time={Time.time:F3} tip={tip:F3} gap={TipGap:F4} contact={InContact} feed={feedOffset:F4} worked={contactSeconds:F3}"); }
        }
        private ParticleSystem MakeParticles(string label, bool chips)
        {
            // Rotating -90 about X turns the cone's emission axis from local forward to up.
            var go = new GameObject(label); go.transform.SetParent(transform, false); go.transform.rotation = Quaternion.Euler(-90, 0, 0);
            // Starts stopped and cleared while the modules are set; with emission at zero, the
            // Play at the end emits nothing until LateUpdate sets a rate.
            var ps = go.AddComponent<ParticleSystem>(); ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // World simulation leaves emitted particles in place when the emitter is moved each
            // frame.
            var main = ps.main; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = chips ? new ParticleSystem.MinMaxCurve(.5f, .9f) : new ParticleSystem.MinMaxCurve(.6f, 1.5f);
            main.startSpeed = chips ? new ParticleSystem.MinMaxCurve(.6f * scale, 1.35f * scale) : new ParticleSystem.MinMaxCurve(.45f * scale, 1.1f * scale);
            main.startSize = chips ? new ParticleSystem.MinMaxCurve(.06f * scale, .13f * scale) : new ParticleSystem.MinMaxCurve(.16f * scale, .35f * scale);
            main.startColor = chips ? new Color(.32f, .27f, .20f, 1) : new Color(.33f, .29f, .23f, .58f);
            main.gravityModifier = chips ? .7f : 0; main.maxParticles = 120;
            var emission = ps.emission; emission.rateOverTime = 0;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = .18f * scale; shape.angle = chips ? 65 : 40;
            var col = ps.colorOverLifetime; col.enabled = true;
            // White color keys leave startColor unchanged while alpha fades from 1 to 0 over each
            // particle's life.
            var gr = new Gradient(); gr.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            col.color = gr;
            var renderer = ps.GetComponent<ParticleSystemRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            if (chips)
            {
                // Chips render as small lit tetrahedra with their own material instead of the
                // shared dust material.
                chipMesh = BuildChip(); chipMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")); chipMaterial.color = new Color(.14f, .105f, .065f); chipMaterial.SetFloat("_Smoothness", .06f);
                renderer.renderMode = ParticleSystemRenderMode.Mesh; renderer.mesh = chipMesh; renderer.sharedMaterial = chipMaterial;
                main.startRotation3D = true; main.startRotationX = new ParticleSystem.MinMaxCurve(0, 2*Mathf.PI); main.startRotationY = new ParticleSystem.MinMaxCurve(0, 2*Mathf.PI); main.startRotationZ = new ParticleSystem.MinMaxCurve(0, 2*Mathf.PI);
                var rot = ps.rotationOverLifetime; rot.enabled = true; rot.separateAxes = true; rot.x = new ParticleSystem.MinMaxCurve(-4, 4); rot.y = new ParticleSystem.MinMaxCurve(-3, 3); rot.z = new ParticleSystem.MinMaxCurve(-5, 5);
                // Chips hold full size until 80% of their life, then shrink to zero.
                var size = ps.sizeOverLifetime; size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(new Keyframe(0, 1), new Keyframe(.8f, 1), new Keyframe(1, 0)));
            }
            else renderer.sharedMaterial = particleMaterial;
            ps.Play(); return ps;
        }
        /// <summary>
        /// Each of the irregular tetrahedron's four faces gets its own three vertices, so
        /// RecalculateNormals yields flat facets instead of smoothed corners.
        /// </summary>
        private static Mesh BuildChip()
        {
            var v = new[] { new Vector3(-.5f,-.15f,-.3f), new Vector3(.5f,-.1f,-.2f), new Vector3(-.1f,-.1f,.45f), new Vector3(.05f,.35f,0) };
            var tri = new[] { 0,1,2, 0,3,1, 1,3,2, 2,3,0 };
            var centroid = (v[0] + v[1] + v[2] + v[3]) * .25f;
            var verts = new Vector3[12]; var idx = new int[12];
            for (int f = 0; f < 12; f += 3)
            {
                var a = v[tri[f]]; var b = v[tri[f + 1]]; var c = v[tri[f + 2]];
                // Swaps two corners when a face's Cross(b-a, c-a) points toward the centroid, so
                // every face's normal points outward.
                if (Vector3.Dot(Vector3.Cross(b - a, c - a), (a + b + c) / 3f - centroid) < 0f) { (b, c) = (c, b); }
                verts[f] = a; verts[f + 1] = b; verts[f + 2] = c; idx[f] = f; idx[f + 1] = f + 1; idx[f + 2] = f + 2;
            }
            var m = new Mesh { name = "Survey angular cutting", vertices = verts, triangles = idx };
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }
        /// <summary>
        /// Builds a fixed heap around the bore from three rings of 48 vertices joined into two
        /// bands of quads, leaving the area inside the first ring open.
        /// </summary>
        private void BuildSpoil()
        {
            var go = new GameObject("Accumulated drill spoil"); spoil = go.transform; spoil.SetParent(transform, false); spoil.position = bore;
            var verts = new Vector3[144];
            var tris = new List<int>();
            for (int ring = 0; ring < 3; ring++)
            {
                for (int i = 0; i < 48; i++)
                {
                    float a = i * Mathf.PI * 2 / 48;
                    // The wobble is at most 0.18 either way, so radii stay between 0.82 and 1.18
                    // of the ring's base radius.
                    float lobe = 1f + .12f * Mathf.Sin(a * 3f + .7f) + .06f * Mathf.Sin(a * 7f + 1.3f);
                    float r = (ring == 0 ? .17f : ring == 1 ? .38f : .85f) * scale * lobe;
                    // Only the middle ring is raised: 0.1 times a factor from 0.35 to 1.65, so
                    // 0.035 to 0.165 before scale, forming the crest; the other rings sit 0.018
                    // above the ash.
                    float heap = ring == 1 ? .1f * (1 + .45f * Mathf.Sin(a * 3 + .8f) + .2f * Mathf.Sin(a * 8)) : 0;
                    var p = bore + new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
                    // The terrain is sampled once here, so the heap does not follow later changes
                    // to the ash surface.
                    p.y = terrain.SampleAshSurface(p.x, p.z) + (.018f + heap) * scale;
                    // Stored relative to bore because the spoil object is positioned at bore.
                    verts[ring * 48 + i] = p - bore;
                    if (ring != 2)
                    {
                        // b and c are neighbours on this ring, d and e the same angles on the next
                        // ring; the modulo closes the band from vertex 47 back to 0.
                        int b = ring * 48 + i, c = ring * 48 + (i + 1) % 48, d = b + 48, e = c + 48;
                        tris.AddRange(new[] { b, c, d, c, e, d });
                    }
                }
            }
            spoilMesh = new Mesh { name = "Rough annular drill cuttings" }; spoilMesh.vertices = verts; spoilMesh.triangles = tris.ToArray(); spoilMesh.RecalculateNormals(); spoilMesh.RecalculateBounds();
            spoilMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")); spoilMaterial.color = new Color(.23f,.19f,.13f); spoilMaterial.SetFloat("_Smoothness",.08f);
            go.AddComponent<MeshFilter>().sharedMesh = spoilMesh; go.AddComponent<MeshRenderer>().sharedMaterial = spoilMaterial;
        }
        /// <summary>
        /// Destroy is not allowed outside play mode, so edit-mode teardown uses DestroyImmediate.
        /// </summary>
        private static void Dispose(UnityEngine.Object value) { if (value == null) return; if (Application.isPlaying) Destroy(value); else DestroyImmediate(value); }
        /// <summary>
        /// The particle material's main texture is freed too, alongside the meshes and materials
        /// built here.
        /// </summary>
        private void OnDestroy()
        { if (particleMaterial != null) Dispose(particleMaterial.mainTexture); Dispose(particleMaterial); Dispose(spoilMaterial); Dispose(spoilMesh); Dispose(chipMaterial); Dispose(chipMesh); }
    }
}
