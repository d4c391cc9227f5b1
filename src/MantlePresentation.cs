/*
 * Builds a Mantle model and poses it from its single imported clip through a manually updated
 * PlayableGraph. TryCreate instantiates the model, loads the clip, attaches this component and
 * calls Initialize, which adds box colliders and connects the clip to the model's Animator. Tick
 * maps absolute time onto a repeating cycle of harvest strokes, fold, folded pause and unfold. The
 * first half of the clip holds the harvest stroke and the second half the fold. SetHarvestPhase
 * and SetFold sample those same halves directly, and the graph must be destroyed through Release
 * or OnDestroy.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Cinder
{
    /// <summary>
    /// The authored Mantle rendering. Its imported animation is evaluated as an ordinary authored clip through a Playable.
    /// No Animator controller, state machine, parameter, or game-logic ownership exists.
    /// </summary>
    public sealed class MantlePresentation : MonoBehaviour
    {
        public const float SourceHeight = 6.44f;
        /// <summary>
        /// Tick clamps these values again, so values set outside the inspector still give positive
        /// cycle lengths.
        /// </summary>
        [SerializeField, Min(1f)] private float harvestCycleSeconds = 6f;
        [SerializeField, Min(1)] private int harvestCyclesBeforeFold = 3;
        [SerializeField, Min(0.1f)] private float foldTransitionSeconds = 2f;
        [SerializeField, Min(0f)] private float foldedPauseSeconds = 2f;

        /// <summary>
        /// 0 throughout harvesting, rising to 1 over the fold, 1 during the pause, then falling
        /// back to 0 over the unfold.
        /// </summary>
        public float FoldProgress { get; private set; }
        public float WorldScale => transform.lossyScale.y;
        private PlayableGraph _graph;
        private AnimationClipPlayable _pose;
        private float _duration;

        public static bool TryCreate(Transform parent, float height, out MantlePresentation result)
        {
            result = null;
            // On this failure, result stays null.
            if (!ModelLibrary.TryInstantiateAuthored("mantle", parent, height, SourceHeight, out var root)) return false;
            var clip = Resources.LoadAll<AnimationClip>("Models/mantle").SingleOrDefault();
            // Destroying the root means a failed call leaves no model behind.
            if (clip == null) { Debug.LogError("[Mantle] Missing harvesting clip"); Destroy(root); return false; }
            result = root.AddComponent<MantlePresentation>();
            result.Initialize(clip);
            return true;
        }

        private void Initialize(AnimationClip clip)
        {
            // The root geometry gets a fixed set of box hulls; every other mesh part gets one hull from its mesh bounds.
            foreach (var render in GetComponentsInChildren<MeshRenderer>())
            {
                if (render.name == "Mantle_ROOT_Geometry")
                {
                    // These boxes are placed in the root's local space and go on the root object
                    // itself, not the renderer's object.
                    Hull(gameObject, new Vector3(0, 2.9f, 0), new Vector3(2, 1, 3.5f));
                    Hull(gameObject, new Vector3(0, 2.8f, 1.95f), new Vector3(1.4f, 0.55f, 0.8f));
                    Hull(gameObject, new Vector3(0, 4f, 0.6f), new Vector3(2.4f, 1, 3));
                    Hull(gameObject, new Vector3(0, 5.1f, -0.35f), new Vector3(2.6f, 1, 2.4f));
                    Hull(gameObject, new Vector3(0, 6f, -1.15f), new Vector3(1.9f, 0.85f, 1.6f));
                    continue;
                }
                // Mesh bounds are in the mesh's local space, which matches a collider on the same
                // object. Each such renderer needs a MeshFilter with a mesh.
                var bounds = render.GetComponent<MeshFilter>().sharedMesh.bounds;
                Hull(render.gameObject, bounds.center, bounds.size);
            }

            // The output needs an Animator to write the pose to. No controller is assigned.
            var animator = GetComponent<Animator>();
            if (animator == null) animator = gameObject.AddComponent<Animator>();
            animator.applyRootMotion = false;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _graph = PlayableGraph.Create("Mantle harvesting");
            // Manual mode means the pose changes only when Tick or Sample calls Evaluate.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            _pose = AnimationClipPlayable.Create(_graph, clip);
            // Speed 0 keeps time fixed. Each sample sets the time explicitly.
            _pose.SetSpeed(0);
            _pose.SetApplyFootIK(false);
            AnimationPlayableOutput.Create(_graph, "Harvesting", animator).SetSourcePlayable(_pose);
            _duration = clip.length;
            _graph.Play();
            // Poses the model at the start of a harvest stroke right away.
            Tick(0);
        }
        private static void Hull(GameObject part, Vector3 center, Vector3 size)
        {
            var box = part.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
        }

        /// <summary>Evaluates repeating harvest strokes followed by an authored fold, a folded pause and the unfold.</summary>
        public void Tick(float time)
        {
            if (!_graph.IsValid()) return;
            var harvestSeconds = Mathf.Max(.1f, harvestCycleSeconds);
            var harvestDuration = harvestSeconds * Mathf.Max(1, harvestCyclesBeforeFold);
            var fold = Mathf.Max(.1f, foldTransitionSeconds);
            var hold = Mathf.Max(0, foldedPauseSeconds);
            // With the defaults, harvest is 6×3=18 s and the period is 18+2·2+2=24 s. For
            // time=20.5, folding=2.5, which lies between fold (2) and fold+hold (4), so
            // FoldProgress=1 and fraction=1.
            var local = Mathf.Repeat(time, harvestDuration + fold * 2 + hold);
            float fraction;
            // For time=3, fraction=.5×3/6=0.25, a quarter of the way through the clip.
            if (local < harvestDuration) { FoldProgress = 0; fraction = .5f * Mathf.Repeat(local, harvestSeconds) / harvestSeconds; } else {
                var folding = local - harvestDuration;
                FoldProgress = folding < fold ? folding / fold : folding < fold + hold ? 1 : 1 - (folding - fold - hold) / fold;
                fraction = .5f + .5f * Mathf.Clamp01(FoldProgress);
            }
            // Subtracting 1e-5 keeps a fraction of 1 just inside the clip's length.
            _pose.SetTime(fraction * Mathf.Max(0, _duration - 1e-5f)); _graph.Evaluate();
        }
        /// <summary>Debug preview of the harvest half of the authored clip at the given phase.</summary>
        public void SetHarvestPhase(float phase) { FoldProgress = 0; Sample(.5f * Mathf.Repeat(phase, 1)); }

        /// <summary>Samples the authored harvest-to-fold animation for debug playback without recreating the unit.</summary>
        public void SetFold(float progress) { FoldProgress = Mathf.Clamp01(progress); Sample(.5f + .5f * FoldProgress); }

        /// <summary>
        /// Shares Tick's mapping from fraction to clip time, so previews show the same poses.
        /// </summary>
        private void Sample(float fraction) { if (!_graph.IsValid()) return; _pose.SetTime(fraction * Mathf.Max(0, _duration - 1e-5f)); _graph.Evaluate(); }
        /// <summary>
        /// The IsValid check makes repeated calls, or a later OnDestroy, do nothing once the graph
        /// is gone.
        /// </summary>
        public void Release() { if (_graph.IsValid()) _graph.Destroy(); }
        /// <summary>
        /// Pauses and resumes the graph along with the component's enabled state.
        /// </summary>
        private void OnEnable() { if (_graph.IsValid()) _graph.Play(); }
        private void OnDisable() { if (_graph.IsValid()) _graph.Stop(); }
        private void OnDestroy() => Release();
    }
}
