/*
 * Runs one mounted ride at a time, started by HookParty through TryBeginRide on the instance most
 * recently registered by Attach. While riding, Update sheds the ride if the wyrm is dead, disabled
 * or crawling. Otherwise it steers the wyrm toward random waypoints ahead, advances timed spotter
 * lines on a fading screen overlay, draws rope lines from the party's settlers to probe points on
 * the wyrm, and checks the T throw and the held dive-kill key. Every outcome goes through EndRide,
 * which clears the ridden flag, removes the rope visuals, fades the overlay, adjusts and saves
 * reputation by reason, and finally tells the party how the ride ended.
 */
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Cinder
{
    // Mounted variant of the hook: steer, endure a 50 second ride, throw early, or dive kill.
    public sealed class RiderSystem : MonoBehaviour
    {
        /// <summary>
        /// The ride ends as Endured once _rideElapsed reaches this, unless a throw or dive kill
        /// ended it first.
        /// </summary>
        private const float RideDurationSeconds = 50f;
        /// <summary>
        /// The line index is floor(elapsed / 8), so by the 50 second limit it reaches 6; a
        /// seven-line list shows all its lines, while the eight-line list from generation 3 ends
        /// before its last line.
        /// </summary>
        private const float LineIntervalSeconds = 8f;
        /// <summary>
        /// Each waypoint is set 120 units from the head, turned up to 40 degrees either side of its
        /// heading, and replaced once the head comes within 15 units horizontally.
        /// </summary>
        private const float WaypointDistance = 120f;
        private const float WaypointArriveRadius = 15f;
        private const float WaypointHeadingSpreadDeg = 40f;
        private const float DiveKillHoldSeconds = 1f;
        /// <summary>
        /// Amount passed to ShortenLife on each throw.
        /// </summary>
        private const float ThrowLifeCost = 0.06f;
        private const int BaseMaxThrows = 2; // Trait effects increase this.
        private const float EndureReputationGain = 1f;
        private const float DiveKillReputationPenalty = 2f;
        /// <summary>
        /// The floor is applied only on the dive-kill penalty; for example reputation -3 becomes
        /// max(-4, -5) = -4, while the endure gain has no ceiling.
        /// </summary>
        private const float ReputationFloor = -4f;
        private const int BodyProbeCount = 4;
        /// <summary>
        /// Passed as the stride argument to WyrmBody.WriteBodyColliderPositions when the four
        /// probes are placed.
        /// </summary>
        private const int BodyProbeStride = 10;
        /// <summary>
        /// Only as many lines as there are settlers are positioned each frame, up to this count.
        /// </summary>
        private const int HookLineCount = 3;
        private const float HookLineWidth = 0.05f;
        /// <summary>
        /// Offset in reference pixels above the bottom centre of the screen; the CanvasScaler
        /// rescales it from a 1920 by 1080 reference.
        /// </summary>
        private const float LineY = 160f;
        private const int LineFontSize = 26;
        /// <summary>
        /// The alpha moves by deltaTime / 0.6 per frame, so a full fade from 0 to 1 or back takes
        /// 0.6 seconds.
        /// </summary>
        private const float OverlayFadeSeconds = 0.6f;

        private static readonly Color LineColor = new Color(0.92f, 0.85f, 0.72f, 0.95f);

        // One short line per beat, delivered in spotter order.
        private static readonly string[] BaseLines =
        {
            "They said there were hundreds, once. There were. I rode them.",
            "The council still argues over the west seam. Argue on. I'm up here.",
            "My brother swears the ash is greening past the ridge. I believe him now.",
            "Three hooks lost this season. Rope's dearer than meat now.",
            "Grandmother named this one, before the fever took her. We don't say it lightly.",
            "The rig masters want it dead. The rest of us just want it to slow down.",
            "Green things don't grow on dead land. Someone should tell the Company that.",
        };

        // Prepended to the spotter lines from generation 3 on.
        private const string ScarredOneLine = "Look at that flank — that's the scarred one. Old Mara swore by the name she gave it.";
        private const int ScarredOneGenerationThreshold = 3;

        /// <summary>
        /// Set by Attach, so a second Attach replaces the first; OnDestroy clears it only when the
        /// destroyed component is still the registered one.
        /// </summary>
        private static RiderSystem _instance;
        private WyrmController _wyrm;
        /// <summary>
        /// Looked up lazily from the wyrm on the first hook-visual update that needs it.
        /// </summary>
        private WyrmBody _wyrmBody;
        private bool _riding;
        private HookParty _party;
        private float _rideElapsed;
        private Vector3 _waypoint;
        /// <summary>
        /// Not reset by BeginRide, so throws used count across every ride on this component.
        /// </summary>
        private int _throwsUsedThisLife;
        private float _diveHoldTimer;
        private bool _diveEdgeSeen;
        /// <summary>
        /// Chosen once per ride by BuildLines; UpdateDialogue indexes into it by elapsed time.
        /// </summary>
        private string[] _lines;
        /// <summary>
        /// Index of the line currently on screen; -1 means none yet, so the first UpdateDialogue
        /// call always writes text.
        /// </summary>
        private int _lineIndex;
        private CanvasGroup _overlayGroup;
        private Text _overlayText;
        private float _overlayTargetAlpha;
        private Transform _hookVisualsRoot;
        private LineRenderer[] _hookLines;
        private SphereCollider[] _bodyProbes;
        private static Material _ropeMaterial;
        /// <summary>
        /// Kept apart from _ropeMaterial so a failed shader lookup is remembered and not retried on
        /// every ride.
        /// </summary>
        private static bool _ropeMaterialBuilt;

        // Creates the rider system under the given parent for the given wyrm.
        public static RiderSystem Attach(Transform parent, WyrmController wyrm)
        {
            var go = new GameObject("RiderSystem");
            go.transform.SetParent(parent, false);
            RiderSystem system = go.AddComponent<RiderSystem>();
            system._wyrm = wyrm;
            system.BuildOverlay(go.transform);
            _instance = system;
            return system;
        }

        // HookParty entry point. Returns false when no rider system exists or a ride
        // is already in progress.
        public static bool TryBeginRide(HookParty party)
        {
            // Refusing while _riding keeps a second hook from overwriting the active party and its
            // visuals.
            if (_instance == null || _instance._riding)
            {
                return false;
            }

            _instance.BeginRide(party);
            return true;
        }

        // True while the player is riding; AerodynamicDescent uses this to yield.
        public static bool RideActive => _instance != null && _instance._riding;

        private void BeginRide(HookParty party)
        {
            _party = party;
            _riding = true;
            _rideElapsed = 0f;
            _diveHoldTimer = 0f;
            _diveEdgeSeen = false;
            _lineIndex = -1;
            _wyrm.Ridden = true; // auto-cruise stands down

            // A waypoint is picked before the first Update so UpdateSteering never steers toward a
            // stale or default position.
            PickWaypoint();
            _lines = BuildLines();
            ShowOverlay();
            UpdateDialogue(0f);
            CreateHookVisuals();

            // The first ride announces the controls once.
            if (!RunPersistence.Data.firstRideTaught)
            {
                // The flag is set and saved before the announcement, so the controls are announced
                // only once even if later rides start.
                RunPersistence.Data.firstRideTaught = true;
                RunPersistence.Save();
                TeachingSequencer.AnnounceUnlock("hooked — endure, T throw, dive kills");
            }
        }

        private static string[] BuildLines()
        {
            // Below generation 3 the static array itself is returned rather than a copy, so
            // nothing may write into _lines.
            if (RunPersistence.Data.generation < ScarredOneGenerationThreshold)
            {
                return BaseLines;
            }
            // Seven base lines plus the scarred-one line give an eight-entry list with the new
            // line at index 0.
            var lines = new string[BaseLines.Length + 1];
            lines[0] = ScarredOneLine;
            System.Array.Copy(BaseLines, 0, lines, 1, BaseLines.Length);
            return lines;
        }

        private void Update()
        {
            // Without a wyrm nothing runs, including the overlay fade.
            if (_wyrm == null)
            {
                return;
            }

            // Overlay fade runs regardless of ride state. A wyrm that died or was
            // disabled counts as shed.
            UpdateOverlayFade();

            if (!_riding)
            {
                return;
            }
            // Shed checks come before elapsed time advances, so a dead, disabled or crawling wyrm
            // never counts toward the endure timer.
            if (_wyrm.LifeRemaining01 <= 0f || !_wyrm.enabled)
            {
                EndRide(HookParty.EndReason.Shed);
                return;
            }
            if (_wyrm.Crawling)
            {
                EndRide(HookParty.EndReason.Shed);
                return;
            }

            // Steering, dialogue and visuals update before input handling, so they reflect this
            // frame even when a key press then ends the ride.
            _rideElapsed += Time.deltaTime;
            UpdateSteering();
            UpdateDialogue(_rideElapsed);
            UpdateHookVisuals();
            HandleThrowInput();
            // EndRide clears _riding, so this check keeps the dive and endure handlers from acting
            // after a throw in the same frame.
            if (!_riding)
            {
                return; // throw ended the ride
            }
            HandleDiveKillInput();
            if (!_riding)
            {
                return; // dive kill ended the ride
            }
            // Endured is reached only in a frame where neither a throw nor a dive kill already
            // ended the ride.
            if (_rideElapsed >= RideDurationSeconds)
            {
                EndRide(HookParty.EndReason.Endured);
            }
        }

        private void UpdateSteering()
        {
            Vector3 head = _wyrm.HeadPosition;
            Vector3 toWaypoint = _waypoint - head;
            // Height is dropped so only horizontal distance counts toward arrival and steering.
            toWaypoint.y = 0f;
            // Comparing squared lengths avoids a square root; the threshold is 15 * 15 = 225.
            if (toWaypoint.sqrMagnitude <= WaypointArriveRadius * WaypointArriveRadius)
            {
                PickWaypoint();
            }

            // Below 0.01 units of horizontal distance the direction is numerically unreliable, so
            // the head's current forward is used instead.
            Vector3 horizontal = toWaypoint.sqrMagnitude > 0.0001f ? toWaypoint.normalized : _wyrm.HeadForward;
            _wyrm.SetRiddenSteer(horizontal);
        }

        private void PickWaypoint()
        {
            Vector3 forward = _wyrm.HeadForward;
            forward.y = 0f;
            // A head pointing straight up or down has no usable horizontal heading, so world
            // forward is used instead.
            forward = forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
            float spread = Random.Range(-WaypointHeadingSpreadDeg, WaypointHeadingSpreadDeg);
            Vector3 direction = Quaternion.Euler(0f, spread, 0f) * forward;
            // The waypoint keeps the head's height, which UpdateSteering ignores anyway because it
            // flattens the difference.
            _waypoint = _wyrm.HeadPosition + direction * WaypointDistance;
        }

        private void HandleThrowInput()
        {
            if (!Input.GetKeyDown(KeyCode.T))
            {
                return;
            }
            // Example: with two extra throws from traits, five presses of T across rides use four
            // throws and the fifth does nothing.
            int maxThrows = BaseMaxThrows + TraitEffects.ExtraThrows;
            if (_throwsUsedThisLife >= maxThrows)
            {
                return; // out of throws — T is inert
            }
            _throwsUsedThisLife++;
            // A throw costs wyrm life and ends the ride as Shed, so it leaves reputation
            // unchanged.
            _wyrm.ShortenLife(ThrowLifeCost);
            EndRide(HookParty.EndReason.Shed);
        }

        private void HandleDiveKillInput()
        {
            bool edgeThisFrame = Input.GetKeyDown(KeyCode.Space) ||
                Input.GetKeyDown(KeyCode.LeftControl) ||
                Input.GetKeyDown(KeyCode.RightControl);
            if (edgeThisFrame)
            {
                // A fresh press during this ride is needed, since BeginRide clears the flag; a key
                // already held when the ride starts does not count.
                _diveEdgeSeen = true;
            }

            // Any one of Space, left Control or right Control keeps the hold going, so switching
            // between them without a gap does not reset the timer.
            bool heldDown = _diveEdgeSeen && (
                Input.GetKey(KeyCode.Space) ||
                Input.GetKey(KeyCode.LeftControl) ||
                Input.GetKey(KeyCode.RightControl));

            if (!heldDown)
            {
                // Releasing all three keys restarts the one-second hold from zero.
                _diveHoldTimer = 0f;
                return;
            }
            _diveHoldTimer += Time.deltaTime;
            if (_diveHoldTimer >= DiveKillHoldSeconds)
            {
                EndRide(HookParty.EndReason.DiveKilled);
            }
        }

        private void EndRide(HookParty.EndReason reason)
        {
            // Guard against double endings, since Update and the input handlers can each call
            // this.
            if (!_riding)
            {
                return; // already ended
            }

            _riding = false;
            _wyrm.Ridden = false; // returns the auto-cruise to its own writer
            DestroyHookVisuals();
            HideOverlay();

            switch (reason)
            {
                case HookParty.EndReason.Endured:
                    // Endured adds one reputation point with no upper bound, then saves.
                    RunPersistence.Data.reputation += EndureReputationGain;
                    RunPersistence.Save();
                    break;
                case HookParty.EndReason.DiveKilled:
                    RunPersistence.Data.reputation = Mathf.Max(
                        ReputationFloor,
                        RunPersistence.Data.reputation - DiveKillReputationPenalty);
                    RunPersistence.Save();
                    break;
                case HookParty.EndReason.Shed:
                    break;
            }

            // The party is notified last, after _riding is cleared, so a new TryBeginRide made
            // from within that notification would be accepted.
            _party?.EndRide(reason);
            _party = null;
        }

        /// <summary>
        /// Builds a screen-space canvas that starts fully transparent and does not block input;
        /// ShowOverlay and HideOverlay only set the fade target.
        /// </summary>
        private void BuildOverlay(Transform parent)
        {
            var canvasGo = new GameObject("RiderDialogueOverlay");
            canvasGo.transform.SetParent(parent, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weighs screen width and height equally when scaling from the reference
            // resolution.
            scaler.matchWidthOrHeight = 0.5f;
            canvasGo.AddComponent<GraphicRaycaster>();

            _overlayGroup = canvasGo.AddComponent<CanvasGroup>();
            _overlayGroup.alpha = 0f;
            // Leaving raycasts unblocked keeps the overlay from stealing clicks from other UI.
            _overlayGroup.blocksRaycasts = false;
            _overlayGroup.interactable = false;

            var lineGo = new GameObject("Line", typeof(RectTransform));
            lineGo.transform.SetParent(canvasGo.transform, false);
            var rect = (RectTransform)lineGo.transform;
            rect.anchorMin = new Vector2(0.5f, 0f);
            rect.anchorMax = new Vector2(0.5f, 0f);
            // Anchor and pivot at the bottom centre, so the text sits 160 units above the bottom
            // edge and grows upward.
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, LineY);
            rect.sizeDelta = new Vector2(1400f, 60f);

            _overlayText = lineGo.AddComponent<Text>();
            _overlayText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _overlayText.fontSize = LineFontSize;
            _overlayText.fontStyle = FontStyle.Italic;
            _overlayText.alignment = TextAnchor.LowerCenter;
            _overlayText.color = LineColor;
            // Overflow in both directions keeps long lines from being wrapped or clipped by the
            // 1400 by 60 rect.
            _overlayText.horizontalOverflow = HorizontalWrapMode.Overflow;
            _overlayText.verticalOverflow = VerticalWrapMode.Overflow;
            _overlayText.text = "";
        }

        private void ShowOverlay()
        {
            _overlayTargetAlpha = 1f;
        }

        private void HideOverlay()
        {
            _overlayTargetAlpha = 0f;
        }

        private void UpdateOverlayFade()
        {
            if (_overlayGroup == null)
            {
                return;
            }
            _overlayGroup.alpha = Mathf.MoveTowards(
                _overlayGroup.alpha, _overlayTargetAlpha, Time.deltaTime / OverlayFadeSeconds);
        }

        // One line per LineIntervalSeconds, in lines order (scarred one first at gen>=3).
        private void UpdateDialogue(float elapsed)
        {
            if (_lines == null || _lines.Length == 0)
            {
                return;
            }
            int idx = Mathf.Min((int)(elapsed / LineIntervalSeconds), _lines.Length - 1);
            // Text is written only when the index changes, not every frame.
            if (idx == _lineIndex)
            {
                return;
            }
            _lineIndex = idx;
            if (_overlayText != null)
            {
                _overlayText.text = _lines[idx];
            }
        }

        // Hook lines from the settlers to the wyrm, plus disabled probe colliders that
        // track points along its body.
        private void CreateHookVisuals()
        {
            if (_hookVisualsRoot != null)
            {
                // Ensures a second call does not add a second set of lines and probes.
                return; // must not double up
            }
            var rootGo = new GameObject("RiderHookVisuals");
            rootGo.transform.SetParent(transform, false);
            _hookVisualsRoot = rootGo.transform;

            Material ropeMaterial = BuildRopeMaterial();
            _hookLines = new LineRenderer[HookLineCount];
            for (int i = 0; i < HookLineCount; i++)
            {
                var lineGo = new GameObject("HookLine" + i);
                lineGo.transform.SetParent(_hookVisualsRoot, false);
                var line = lineGo.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.startWidth = HookLineWidth;
                line.endWidth = HookLineWidth;
                // World space because UpdateHookVisuals feeds world positions of settlers and
                // probes.
                line.useWorldSpace = true;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                if (ropeMaterial != null)
                {
                    line.material = ropeMaterial;
                }
                _hookLines[i] = line;
            }
            _bodyProbes = new SphereCollider[BodyProbeCount];
            for (int i = 0; i < BodyProbeCount; i++)
            {
                var probeGo = new GameObject("BodyProbe" + i);
                probeGo.transform.SetParent(_hookVisualsRoot, false);
                var col = probeGo.AddComponent<SphereCollider>();
                // Disabled so the probes act only as position markers read by NearestBodyProbe,
                // without taking part in physics.
                col.enabled = false;
                _bodyProbes[i] = col;
            }
        }

        private void DestroyHookVisuals()
        {
            if (_hookVisualsRoot == null)
            {
                return;
            }
            // Destroy takes effect at the end of the frame, so the references are nulled now to
            // stop any further use.
            Destroy(_hookVisualsRoot.gameObject);
            _hookVisualsRoot = null;
            _hookLines = null;
            _bodyProbes = null;
        }

        private void UpdateHookVisuals()
        {
            // Without a party there are no settlers to draw from, so the lines keep their last
            // positions.
            if (_hookVisualsRoot == null || _party == null)
            {
                return;
            }
            if (_wyrmBody == null)
            {
                // Retried every frame while null, so a WyrmBody added later is still found.
                _wyrmBody = _wyrm.GetComponent<WyrmBody>();
            }
            if (_wyrmBody == null)
            {
                return;
            }

            // Reposition the probe bodies along the wyrm at the probe stride.
            _wyrmBody.WriteBodyColliderPositions(_bodyProbes, BodyProbeStride);

            // Each line runs from its settler to the nearest probe body.
            var settlers = _party.Settlers;
            // With fewer settlers than lines, the surplus lines are never positioned.
            int lineCount = Mathf.Min(_hookLines.Length, settlers.Length);
            for (int i = 0; i < lineCount; i++)
            {
                Vector3 settlerPos = settlers[i].position;
                Vector3 nearest = NearestBodyProbe(settlerPos);
                _hookLines[i].SetPosition(0, settlerPos);
                _hookLines[i].SetPosition(1, nearest);
            }
        }

        private Vector3 NearestBodyProbe(Vector3 from)
        {
            // Picks the probe with the smallest squared distance; on a tie the earlier probe wins
            // because only a strictly smaller distance replaces it.
            Vector3 nearest = _bodyProbes[0].transform.position;
            float best = (nearest - from).sqrMagnitude;
            for (int p = 1; p < _bodyProbes.Length; p++)
            {
                Vector3 candidate = _bodyProbes[p].transform.position;
                float d = (candidate - from).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = candidate;
                }
            }
            return nearest;
        }

        // Builds the rope material once. A missing shader logs itself and the line
        // renderers keep their default material.
        private static Material BuildRopeMaterial()
        {
            if (_ropeMaterialBuilt)
            {
                return _ropeMaterial;
            }
            // Set before the shader lookup, so a missing shader logs its error once and later
            // calls return null without searching again.
            _ropeMaterialBuilt = true;

            Shader shader = Shader.Find("Universal Render Pipeline/Unlit");
            if (shader == null)
            {
                Debug.LogError("[Cinder] URP Unlit shader not found; hook-line visuals unavailable.");
                return null;
            }
            // HideAndDontSave keeps the material out of the hierarchy and stops scene unloads from
            // destroying it.
            _ropeMaterial = new Material(shader) { name = "HookRope", hideFlags = HideFlags.HideAndDontSave };
            _ropeMaterial.SetColor("_BaseColor", new Color(0.22f, 0.16f, 0.1f)); // dark rope
            // Cached statically; never destroyed at runtime.
            return _ropeMaterial;
        }

        private void OnDestroy()
        {
            // Only the registered instance clears the static, so destroying an older, replaced
            // component leaves the current one reachable.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
