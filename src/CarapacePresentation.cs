/*
 * Drives a crawler-body machine's authored model. TryCreate instantiates it, adds colliders, and
 * builds a manually timed PlayableGraph that holds one tool clip at a chosen time. SetTravel takes
 * a frame's delta and traveling state. It moves a fold value toward 1 or 0, picks a clip time from
 * the machine's tool cycle, evaluates the graph, and then lets CarapaceSuspension add its offsets
 * on top. The pose methods pass the machine's footprint and Y scale on to the footprint and sweep
 * code. The graph lives until Release or destruction and stops while the component is disabled.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace Cinder
{
    public sealed class CarapacePresentation : MonoBehaviour
    {
        public const float SourceHeight = 3.21f;
        public const float CutterClipStart = 1f / 30f;
        [SerializeField, Min(0.1f)] private float foldSeconds = 1f;
        [SerializeField, Min(0.1f)] private float cutterWorkSeconds = 4f;
        public MachineType Type { get; private set; } = MachineType.Crawler;
        public bool IsCutter { get { return Type == MachineType.Cutter; } }
        public bool IsHauler { get { return Type == MachineType.Hauler; } }
        public bool IsSurvey { get { return Type == MachineType.Survey; } }
        private CarapaceSuspension _suspension;
        private PlayableGraph _graph;
        private AnimationClipPlayable _pose;
        private float _travel;
        private float _clipLength;
        private float _workTime;
        public float WorldScale { get { return transform.lossyScale.y; } }
        public float FootprintRadius { get { return Type.FootprintRadius; } }
        public ClearedMachineFootprint Footprint { get { return Type.Footprint; } }

        public static bool TryCreate(MachineType type, Transform parent, float targetHeight, out CarapacePresentation presentation)
        {
            presentation = null;
            // Only tool machines (the crawler body: crawler, cutter, hauler, survey) get a
            // presentation; a null type returns false.
            if (type == null || type.Kind != MachineType.Body.Crawler) return false;
            var key = type.ModelKey;
            // Scales the model from SourceHeight to targetHeight.
            if (!ModelLibrary.TryInstantiateAuthored(key, parent, targetHeight, SourceHeight, out var host))
                return false;
            // The clip must be the only one under Models/ plus the key; SingleOrDefault throws
            // when there are several.
            var clip = Resources.LoadAll<AnimationClip>("Models/" + key).SingleOrDefault();
            // The host is destroyed so no half-built model stays under parent.
            if (clip == null) { Debug.LogError("[Carapace] Missing coordinated tool clip"); Destroy(host); return false; }
            presentation = host.AddComponent<CarapacePresentation>();
            presentation.Type = type;
            if (type.GlassCargo) HaulerCargoMaterial.Apply(host);
            presentation.Initialize(clip);
            return true;
        }

        private void Initialize(AnimationClip clip)
        {
            foreach (var render in GetComponentsInChildren<MeshRenderer>())
            {
                var mesh = render.GetComponent<MeshFilter>().sharedMesh;
                if (render.name == "Carapace_ROOT_Geometry")
                {
                    // The root body gets four fixed boxes stacked up its height instead of one
                    // bounds box; every other part gets a box fitted to its mesh bounds.
                    Hull(render.gameObject, new Vector3(0f, .85f, 0f), new Vector3(2.7f, .7f, 5.3f));
                    Hull(render.gameObject, new Vector3(0f, 1.65f, 0f), new Vector3(3.35f, 1.1f, 4.8f));
                    Hull(render.gameObject, new Vector3(0f, 2.65f, 0f), new Vector3(2.6f, 1.05f, 3.5f));
                    Hull(render.gameObject, new Vector3(0f, 1.6f, 2.55f), new Vector3(2.6f, .6f, .7f));
                }
                else Hull(render.gameObject, mesh.bounds.center, mesh.bounds.size);
            }
            var animator = GetComponent<Animator>();
            if (animator == null) animator = gameObject.AddComponent<Animator>();
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps the tool pose updating while offscreen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _graph = PlayableGraph.Create("Carapace tool pose");
            // Manual time and zero speed mean the clip never advances by itself; SetTravel sets
            // its time and evaluates with zero delta.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);
            _pose = AnimationClipPlayable.Create(_graph, clip);
            _pose.SetApplyFootIK(false);
            _pose.SetSpeed(0);
            var output = AnimationPlayableOutput.Create(_graph, "Tools", animator);
            output.SetSourcePlayable(_pose);
            _clipLength = clip.length;
            _graph.Play();
            // Runs while _suspension is still null, so only the parked clip pose is applied.
            SetTravel(false, 0f);
            gameObject.AddComponent<CarapaceTrackMotion>().Initialize();
            _suspension = gameObject.AddComponent<CarapaceSuspension>();
            _suspension.Initialize();
        }

        private static void Hull(GameObject part, Vector3 center, Vector3 size)
        {
            var collider = part.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
        }

        /// <summary>
        /// Does nothing once the graph is invalid, as after Release. Cycles other than hauler,
        /// survey and cutter map the fold value across the whole clip, kept 0.00001 short of its
        /// end.
        /// </summary>
        public void SetTravel(bool traveling, float deltaTime)
        {
            if (!_graph.IsValid()) return;
            // Moves at 1/foldSeconds per second: with foldSeconds 1, a 0.25 s frame moves travel
            // by 0.25. Negative deltas count as zero.
            _travel = Mathf.MoveTowards(_travel, traveling ? 1f : 0f, Mathf.Max(0f, deltaTime) / foldSeconds);
            if (Type.Cycle == MachineType.ToolCycle.Hauler)
                _pose.SetTime(CutterClipStart);
            else if (Type.Cycle == MachineType.ToolCycle.Survey)
            {
                _workTime += Mathf.Max(0f, deltaTime);
                // Survey loops from CutterClipStart to the clip's end, whatever the travel state.
                _pose.SetTime(CutterClipStart + Mathf.Repeat(_workTime, _clipLength - CutterClipStart));
            }
            else if (Type.Cycle == MachineType.ToolCycle.Cutter)
            {
                // The work clock runs only once travel is fully back at 0, so the loop resumes
                // where it stopped.
                if (!traveling && _travel == 0f) _workTime += Mathf.Max(0f, deltaTime);
                // The clip after CutterClipStart is split in half: the work loop, then the fold
                // driven by travel. Example: a clip length of 2 + 1/30 gives half = 1. Travel 0.5
                // gives local ≈ 1.5, and parked with work time 6 and cutterWorkSeconds 4, local is
                // 0.5.
                var half = (_clipLength - CutterClipStart) * .5f;
                var local = _travel > 0f ? half + _travel * Mathf.Max(0f, half - .00001f)
                    : Mathf.Repeat(_workTime / cutterWorkSeconds, 1f) * half;
                _pose.SetTime(CutterClipStart + local);
            }
            else _pose.SetTime(_travel * Mathf.Max(0f, _clipLength - .00001f));
            // Removes the last Step's offsets first, so the evaluated clip pose is the base the
            // suspension adds to rather than an already shifted one.
            _suspension?.ClearPose();
            _graph.Evaluate(0f);
            // Re-applies the spring offset on top of the fresh pose.
            _suspension?.Step(deltaTime);
        }

        public bool TryPose(ITerrain terrain, Vector3 point, Quaternion heading,
            out Vector3 position, out Quaternion rotation, bool lattice = false)
        {
            // WorldScale, the Y lossy scale, is passed as the footprint scale.
            return Footprint.TryPose(terrain, point, heading, WorldScale, out position, out rotation, lattice);
        }

        public bool TrySweep(ITerrain terrain, Vector3 from, Vector3 to,
            Quaternion fromHeading, Quaternion toHeading, out Vector3 position, out Quaternion rotation,
            bool startValidated = false, bool lattice = false)
        {
            return CarapaceTerrain.TrySweepFootprint(Footprint, terrain, from, to,
                fromHeading, toHeading, WorldScale, out position, out rotation, startValidated, lattice);
        }

        public bool TrySeat(ITerrain terrain, Vector3 point, Quaternion heading,
            out Vector3 position, out Quaternion rotation)
        {
            return Footprint.TrySeat(terrain, point, heading, WorldScale, out position, out rotation);
        }
        public void Release()
        {
            // The IsValid check lets Release run early and makes later calls and OnDestroy do
            // nothing.
            if (_graph.IsValid()) _graph.Destroy();
        }

        private void OnEnable()
        {
            if (_graph.IsValid()) _graph.Play();
        }

        private void OnDisable()
        {
            if (_graph.IsValid()) _graph.Stop();
        }

        private void OnDestroy()
        {
            Release();
        }
    }
}
