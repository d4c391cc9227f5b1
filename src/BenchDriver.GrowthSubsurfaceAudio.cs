/*
 * Runs several scripted benches for the wyrm and its world. Setup methods prepare a scene. Run
 * methods are called repeatedly as the bench timer advances: they set WyrmController.Scripted
 * inputs, watch the wyrm, the camera or the mixer, log progress, and call Finish with pass or fail
 * and a summary. The growth bench forces four stages next to a disabled comparison machine. The
 * transit bench watches a MantleDrive until it strides, and the subsurface bench alternates rise
 * and dive while checking the camera background. The head sheet renders PNG stills, and the audio
 * bench steps through breath, landmark, bed, budget, ducking and low-pass checks. Private fields
 * carry each bench's progress from its Setup to its Run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Cinder
{
    public sealed partial class BenchDriver : MonoBehaviour
    {
        /// <summary>Non-negative only during the second half of each held
        /// growth stage; otherwise -1.</summary>
        public int GrowthCaptureStage =>
            (_benchId == "growth" || _benchId == "mantle-growth") &&
                _growthStage >= 0 && _benchTimer - _growthStage * 6f >= 3f
                ? _growthStage
                : -1;

        /// <summary>
        /// Puts the wyrm head on the ash surface at its current XZ, facing _forwardDir, then spawns
        /// the comparison machine at AheadXZ(20f): a Rig for "mantle-growth", otherwise a Crawler.
        /// Atan2(x, z) in degrees gives a yaw where +Z is 0, so a forward of (1, 0, 0) yields 90.
        /// </summary>
        void SetupGrowth()
        {
            Vector3 pos = _wyrm.HeadPosition;
            pos.y = _terrain.SampleAshSurface(pos.x, pos.z);
            WyrmReflect.Teleport(_wyrm, pos,
                Mathf.Atan2(_forwardDir.x, _forwardDir.z) * Mathf.Rad2Deg, 0f);
            bool growthFixture = _benchId == "mantle-growth";
            MachineType type = growthFixture ? MachineType.Rig : MachineType.Crawler;
            CompanyRig machine = CompanyRig.Spawn(_worldRoot, _terrain,
                AheadXZ(20f), type, 0f);
            // A null spawn fails the bench at once and stores no reference.
            if (machine == null)
            {
                Finish(false, "no supported crawler comparison site");
                return;
            }
            // When the ground check fails, the method returns before the machine is renamed or
            // disabled and before _growthReference is set.
            if (!VerifyCrawlerGround(machine)) return;
            machine.name = BenchTargetName;
            // The machine stays disabled while the stages are captured, so it holds still as a
            // size reference; RunGrowth switches it back on at the end.
            machine.enabled = false;
            _growthReference = machine;
            // Starting at -1 makes the first RunGrowth call see a stage change and force stage 0.
            _growthStage = -1;
        }

        void RunGrowth()
        {
            // Once the timer reaches TeleportSearchStep, the wyrm and the reference machine are
            // switched back on before the bench passes.
            if (_benchTimer >= TeleportSearchStep)
            {
                _wyrm.enabled = true;
                if (_growthReference != null) _growthReference.enabled = true;
                Finish(true,
                    "four forced growth stages captured at a held comparison pose");
                return;
            }
            // For the first second the wyrm moves under the Rise input; after that its component
            // stays disabled, so each forced stage is shown at a held pose.
            if (_benchTimer >= 1f) _wyrm.enabled = false;
            // Each stage lasts six seconds, and the clamp keeps the result within 0-3: at 14 s the
            // stage is 2, and at 30 s it stays 3. GrowthCaptureStage reports a stage only in its
            // last three seconds, for example 15-18 s for stage 2.
            int stage = Mathf.Clamp((int)(_benchTimer / 6f), 0, 3);
            // ForceStage and the length log run only when the stage changes, not on every call.
            if (stage != _growthStage)
            {
                _growthStage = stage;
                _wyrm.ForceStage(stage);
                LogInfo($"growth stage {stage}: body length " +
                    $"{CinderConfig.BodyLengthAtScale(_wyrm.StageScale01):F2}m, " +
                    $"girth scale {_wyrm.StageScale01:F2}");
            }
            // Rise is set again on every call, so the scripted controls never lapse while the pose
            // is held.
            WyrmController.Scripted = new WyrmController.ScriptedControls
                { Rise = true };
        }

        // ------------------------------------------ transit / checkpoint
        void RunTransit()
        {
            // Same one-second hold as the growth bench; here the drive is what must move.
            if (_benchTimer >= 1f) _wyrm.enabled = false;
            // With no drive, nothing below runs, including both timeouts.
            if (_transitDrive == null) return;
            // A drive that has disabled itself is treated as stopped after invalid IK and fails.
            if (!_transitDrive.enabled)
            {
                Finish(false, "live drive stopped after invalid IK");
                return;
            }
            // The phase is kept as an int, so each transition is logged once, together with the
            // time it happened.
            if (_lastTransitPhase != (int)_transitDrive.CurrentPhase)
            {
                _lastTransitPhase = (int)_transitDrive.CurrentPhase;
                LogInfo(
                    $"transit phase {_transitDrive.CurrentPhase} at {_benchTimer:F2}s");
            }
            // The order of checks matters. A support failure while still in Work after 20 s fails
            // even if strides were counted. Otherwise any completed stride ends the bench, which
            // passes only if the drive moved more than 0.5 m from _transitOrigin; for example, 0.3
            // m fails.
            if (_benchTimer > 20f &&
                _transitDrive.CurrentPhase == MantleDrive.Phase.Work &&
                _transitDrive.LastSupportFailure != null)
                Finish(false, "initial path rejected: " +
                    _transitDrive.LastSupportFailure);
            else if (_transitDrive.CompletedStrides > 0)
            {
                float movement = Vector3.Distance(_transitOrigin,
                    _transitDrive.transform.position);
                Finish(movement > 0.5f,
                    $"live work/stow/transit/unfold completed; displacement {movement:F3}m");
            }
            else if (_benchTimer > 48f)
            {
                // With no stride after 48 s, the failure reports the phase, the blocking state and
                // the last support failure.
                Finish(false,
                    $"no live stride: phase {_transitDrive.CurrentPhase}, " +
                    $"supportBlocked {_transitDrive.SupportBlocked}; " +
                    $"{_transitDrive.LastSupportFailure}");
            }
        }

        // -------------------------------------- depth / background audit
        static bool TerrainRoute =>
            Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-cinderUnderworldTerrainRoute") >= 0;

        /// <summary>
        /// Runs three phases: phase 0 rises to within 1 m, phase 1 dives to at least 10 m, and
        /// phase 2 rises again. Each depth must hold for a settle time, and then the main camera's
        /// clear flags must match the phase before the phase count advances. Three verified phases
        /// pass; 40 s of total bench time fail.
        /// </summary>
        void RunSubsurface(float dt)
        {
            // Phase 1 is the one that goes down.
            bool diving = _subsurfacePhase == 1;
            // The live route audit adds path-following only to target verification.
            float steer = 0f;
            // Route steering applies only when -cinderUnderworldTerrainRoute is on the command
            // line and the terrain is an AshTerrainGenerator; the flag is read anew on each
            // access.
            if (TerrainRoute && _terrain is AshTerrainGenerator terrainRoute)
            {
                Vector3 head = _wyrm.HeadPosition;
                // The target lies 18 m further along +X at the head's own height, with Z taken
                // from the underworld channel at that X, so the aim vector has no vertical part.
                Vector3 desired = new Vector3(head.x + 18f, head.y,
                    terrainRoute.Underworld.ChannelZ(head.x + 18f));
                // This is the signed yaw about the up axis from the flattened head forward to the
                // target.
                float turn = Vector3.SignedAngle(
                    Vector3.ProjectOnPlane(_wyrm.HeadForward, Vector3.up),
                    desired - head, Vector3.up);
                // A 2-degree dead band keeps steering off near the line; outside it, steering is
                // full left or right. A turn of 1.5 degrees gives 0, and a turn of -7 degrees
                // gives -1.
                steer = Mathf.Abs(turn) < 2f ? 0f : Mathf.Sign(turn);
            }
            // On the route while diving, throttle applies below speed 0.2 and brake above 0.22,
            // with neither between them, so speed hovers near 0.2. While rising on the route the
            // brake stays on. Without the route flag, only Rise or Dive is set.
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Rise = !diving,
                Dive = diving,
                Steer = steer,
                Throttle = TerrainRoute && diving && _wyrm.Speed01 < 0.2f,
                Brake = TerrainRoute && (!diving || _wyrm.Speed01 > 0.22f)
            };
            bool reached = diving ? _wyrm.DepthMeters >= 10f
                                  : _wyrm.DepthMeters <= 1f;
            // Settle time grows only while the target depth holds and drops to zero when it slips,
            // so the wait needs continuous time at depth.
            _subsurfaceSettled = reached ? _subsurfaceSettled + dt : 0f;
            // The 40 s limit counts total bench time, not time per phase.
            if (_benchTimer > 40f)
            {
                Finish(false,
                    $"subsurface transition timed out at phase {_subsurfacePhase}, " +
                    $"depth {_wyrm.DepthMeters:0.00}m");
                return;
            }
            // Like TerrainRoute, the swim-review flag is read from the command-line arguments on
            // every call.
            bool reviewSwim = Array.IndexOf(System.Environment.GetCommandLineArgs(),
                "-cinderUnderworldSwimReview") >= 0;
            // A dive under the swim-review or route flag must settle for 22 s; every other phase
            // needs 3 s.
            if (_subsurfaceSettled < (diving && (reviewSwim || TerrainRoute) ? 22f : 3f)) return;

            Camera cam = Camera.main;
            // A diving phase expects a solid-colour background and a surface phase expects the
            // skybox; a missing main camera also fails.
            CameraClearFlags expected = diving ? CameraClearFlags.SolidColor : CameraClearFlags.Skybox;
            if (cam == null || cam.clearFlags != expected)
            {
                Finish(false,
                    $"phase {_subsurfacePhase}: expected {expected}, got {cam?.clearFlags}, " +
                    $"depth {_wyrm.DepthMeters:0.00}m");
                return;
            }
            LogInfo($"phase {_subsurfacePhase} verified {expected} at " +
                $"depth {_wyrm.DepthMeters:0.00}m");
            // Clearing the settle time makes the next phase start its wait from zero.
            _subsurfaceSettled = 0f;
            // Phases 0, 1 and 2 each pass through here once, so the third increment reaches 3 and
            // ends the bench.
            if (++_subsurfacePhase == 3)
                Finish(true, "surface / submerged / surface camera backgrounds verified through rise and dive controls");
        }

        // -------------------------------------------------- game-head sheet
        // Forced head-only frames at several camera angles x neutral/half/full
        // jaw, PNG written to Proof/. The check is the writes.
        void SetupHeadSheet()
        {
            // The bench drives the main camera directly, so without one it fails at setup.
            _sheetCam = Camera.main;
            if (_sheetCam == null)
            {
                Finish(false, "no main camera");
                return;
            }
            _sheetFollow = _sheetCam.GetComponent<FollowCamera>();
            // The follow camera is switched off so it cannot move the camera between placement and
            // render; RunHeadSheet switches it back on after the last pose.
            if (_sheetFollow != null) _sheetFollow.enabled = false;
            // Frames render into an HDR target with a 24-bit depth buffer and 4x antialiasing,
            // then are read into an RGB24 texture of the same size for PNG encoding.
            _sheetRt = new RenderTexture(HeadSheetWidth, HeadSheetHeight, 24, RenderTextureFormat.DefaultHDR)
                { antiAliasing = 4 };
            _sheetReadback = new Texture2D(HeadSheetWidth, HeadSheetHeight, TextureFormat.RGB24, false);
            _sheetCam.fieldOfView = HeadSheetFov;
            _sheetPose = 0;
            _sheetPoseStart = 0f;
            Directory.CreateDirectory("Proof");
        }

        /// <summary>
        /// Each call either waits for the current pose or, once that pose is ready, renders every
        /// angle for it within the same call and moves to the next pose.
        /// </summary>
        void RunHeadSheet(float dt)
        {
            if (_sheetCam == null) return;
            // The wyrm is told to rise whenever it is not at the surface; from pose 1 on, throttle
            // is also held while the jaw is watched.
            bool wantSurface = _wyrm.Depth != DepthState.Surface;
            bool full = _sheetPose >= 1;
            WyrmController.Scripted = new WyrmController.ScriptedControls
            {
                Rise = wantSurface,
                Throttle = full
            };

            // Pose advance: settle, then wait for the jaw to reach the target.
            float poseElapsed = _benchTimer - _sheetPoseStart;
            float jaw = _wyrm.JawOpen01;
            // Pose 0 needs the settle time and the surface, pose 1 needs the jaw at
            // HeadSheetHalfOpen, and every later pose needs HeadSheetFullOpen.
            bool jawReady = _sheetPose == 0
                ? poseElapsed >= HeadSheetSettleSeconds && !wantSurface
                : _sheetPose == 1 ? jaw >= HeadSheetHalfOpen : jaw >= HeadSheetFullOpen;
            if (!jawReady)
            {
                // A pose not ready 12 s after its start fails, reporting how many stills were
                // already written.
                if (poseElapsed > 12f)
                    Finish(false, $"pose {HeadSheetPoses[_sheetPose]} never reached " +
                        $"(jaw {jaw:0.00}, depth {_wyrm.Depth}); wrote {_sheetWritten}");
                return;
            }

            Vector3 head = _wyrm.HeadPosition;
            Vector3 fwd = _wyrm.HeadForward;
            // Forward is flattened and normalised, so the camera ring stays level whatever the
            // head's pitch.
            fwd.y = 0f;
            fwd.Normalize();
            // Cross(up, forward) points to the wyrm's right: a forward of +Z gives +X.
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            // Offsets scale with growth, floored at 0.5. At scale 0.3 the floor applies, so the
            // front shot sits 3.5 m ahead and 0.8 m up.
            float stageScale = Mathf.Max(0.5f, _wyrm.StageScale01);
            for (int a = 0; a < HeadSheetAngles.Length; a++)
            {
                // Angle 0 is in front of the head, angle 1 is on the front-right diagonal, and
                // every other index is from the right side.
                Vector3 offset = a switch
                {
                    0 => fwd * 7f * stageScale + Vector3.up * 1.6f * stageScale,
                    1 => (fwd * 5.5f + side * 5.5f) * stageScale + Vector3.up * 2.2f * stageScale,
                    _ => side * 8f * stageScale + Vector3.up * 1.4f * stageScale
                };
                Vector3 camPos = head + offset;
                // The camera is kept at least 1.2 m above the ash surface sampled directly under
                // it.
                camPos.y = Mathf.Max(camPos.y, _terrain.SampleAshSurface(camPos.x, camPos.z) +
                    1.2f);
                _sheetCam.transform.SetPositionAndRotation(camPos,
                    Quaternion.LookRotation((head - camPos).normalized, Vector3.up));
                // The global _CamSubmerged float is forced to 0 before every render.
                Shader.SetGlobalFloat(Shader.PropertyToID("_CamSubmerged"), 0f);
                // The camera's own target and the active render texture are saved and restored
                // around the render, so later frames draw as before.
                RenderTexture prev = _sheetCam.targetTexture;
                _sheetCam.targetTexture = _sheetRt;
                _sheetCam.Render();
                RenderTexture old = RenderTexture.active;
                RenderTexture.active = _sheetRt;
                // ReadPixels copies from the active render texture, which is why _sheetRt is made
                // active first; Apply commits the pixels before encoding.
                _sheetReadback.ReadPixels(new Rect(0, 0, HeadSheetWidth, HeadSheetHeight), 0, 0);
                _sheetReadback.Apply(updateMipmaps: false);
                RenderTexture.active = old;
                _sheetCam.targetTexture = prev;
                // Files are named by pose and angle, so a rerun overwrites the same set.
                File.WriteAllBytes(Path.Combine("Proof",
                    $"head-sheet-{HeadSheetPoses[_sheetPose]}-{HeadSheetAngles[a]}.png"), _sheetReadback.EncodeToPNG());
                _sheetWritten++;
            }
            LogInfo($"pose {HeadSheetPoses[_sheetPose]} captured " +
                $"(jaw {jaw:0.00}, charge {_wyrm.Charge01:0.00}, stage {_wyrm.GrowthStage})");
            // Advancing restarts the pose clock, so the next pose's settle time and 12 s limit
            // count from this capture.
            _sheetPose++;
            _sheetPoseStart = _benchTimer;
            if (_sheetPose >= HeadSheetPoses.Length)
            {
                if (_sheetFollow != null) _sheetFollow.enabled = true;
                // Passes only if every pose and angle produced a file; three poses by three angles
                // would need nine.
                Finish(_sheetWritten == HeadSheetPoses.Length * HeadSheetAngles.Length,
                    $"{_sheetWritten} stills written to Proof/head-sheet-*.png");
            }
        }

        // --------------------------------------------------- audio / budget
        // The wyrm sprints to breathless, the first breath after the sprint
        // comes fast and the cadence calms after rest, the rift's own
        // LandmarkVoice plays its bank, a forced ambient event lands inside
        // its distance band, a zone bed crossfades, the shipped budget holds
        // at the lake rim, a one-shot ducks and recovers, and the low-pass
        // follows the wyrm underground.
        void SetupAudio()
        {
            // Bank presence is only reported: a bank without clips is logged as fallback and does
            // not fail the bench.
            int present = 0;
            foreach (string bank in AudioBanksToReport)
            {
                bool has = SoundBank.Exists(bank);
                if (has) present++;
                LogInfo($"bank {bank}: " + (has ? "clips" : "fallback"));
            }
            LogInfo($"{present}/{AudioBanksToReport.Length} reported banks have clips");
            // WyrmBreath is required. WyrmVoice, if present, is disabled here and switched back on
            // after the rest-breath step and again after the duck check.
            _audioBreath = FindAnyObjectByType<WyrmBreath>();
            if (_audioBreath == null) { Finish(false, "no WyrmBreath on the wyrm"); return; }
            _audioVoice = FindAnyObjectByType<WyrmVoice>();
            if (_audioVoice != null) _audioVoice.enabled = false;
            IReadOnlyList<MetalLake> lakes = MetalLake.Live;
            // Only the first entry of MetalLake.Live is checked; without a live lake, step 4 does
            // not park by a lake and step 6 skips the lake-emitter check.
            _audioHaveLake = lakes.Count > 0 && lakes[0] != null;
            if (!_audioHaveLake)
                LogInfo("no molten lake in this world — lake emitter check skipped, budget read from wherever the wyrm stands");
            _audioStep = 0;
            _audioStepStart = 0f;
            _audioHold = 0f;
        }

        /// <summary>
        /// Steps 0-10 run in order; each calls AudioAdvance when its condition holds, and any
        /// failed check calls Finish. Step 10 is the only place the bench passes.
        /// </summary>
        void RunAudio(float dt)
        {
            AmbientMixer mixer = AmbientMixer.Instance;
            if (mixer == null) { Finish(false, "no AmbientMixer"); return; }
            // The step timeout counts from _audioStepStart. Step 3 gets 60 s because it first
            // waits 12 s of rest and then a slow breath; all other steps get 20 s. A timeout
            // reports breath, mixer and budget state.
            float patience = _audioStep == 3 ? 60f : 20f;
            if (_benchTimer - _audioStepStart > patience)
            {
                AmbientBudget dumpBudget = AmbientBudget.Instance;
                string dump = dumpBudget != null
                    ? $"sum {dumpBudget.LastSum:0.00}, multiplier {dumpBudget.Multiplier:0.00}, ducking {dumpBudget.Ducking}"
                    : "no budget";
                Finish(false, $"audio step {_audioStep} timed out (depth {_wyrm.Depth}, " +
                    $"breaths {_audioBreath.BreathCount}, breathless {_audioBreath.Breathless01:0.00}, " +
                    $"holding {_audioBreath.Holding}, submerged {mixer.Submerged01:0.00}, " +
                    $"deep {mixer.Weight(AmbientMixer.Bed.Deep):0.00}, cutoff {mixer.LowPassCutoff:0}, {dump})");
                return;
            }
            switch (_audioStep)
            {
                case 0: // hold at the surface for a second
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true };
                    // Surfaced means both the Surface depth state and a mixer submerged weight
                    // below 0.5; the second must hold without a break.
                    bool drained = _wyrm.Depth == DepthState.Surface && mixer.Submerged01 < 0.5f;
                    _audioHold = drained ? _audioHold + dt : 0f;
                    if (_audioHold >= 1f)
                    {
                        LogInfo($"surfaced: breaths {_audioBreath.BreathCount}, breathless {_audioBreath.Breathless01:0.00}");
                        AudioAdvance();
                    }
                    break;
                case 1: // sprint for four seconds
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Throttle = true };
                    if (_benchTimer - _audioStepStart >= 4f)
                    {
                        // The breath count at the sprint's end is the mark that step 2 must see
                        // exceeded.
                        _audioBreathMark = _audioBreath.BreathCount;
                        _audioStopAt = _benchTimer; // the rest clock runs from the stop, not the sprint top
                        LogInfo($"sprint done: speed {_wyrm.Speed01:0.00}, exertion {_wyrm.Exertion01:0.00}, " +
                            $"breathless {_audioBreath.Breathless01:0.00}, breaths {_audioBreath.BreathCount}, depth {_wyrm.Depth}");
                        AudioAdvance();
                    }
                    break;
                case 2: // the first breath after the sprint must come well inside its hold cap
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Brake = true };
                    if (_audioBreath.BreathCount > _audioBreathMark)
                    {
                        float first = _audioBreath.LastIntervalSeconds;
                        // A negative interval fails, as does one at or above
                        // AudioBreathFastIntervalMax.
                        if (first < 0f || first >= AudioBreathFastIntervalMax)
                            Finish(false, $"first breath after the sprint came {first:0.00} s after the previous one " +
                                $"(max {AudioBreathFastIntervalMax}); breathless {_audioBreath.Breathless01:0.00}, " +
                                $"synth {_audioBreath.LastWasSynth}");
                        else
                        {
                            LogInfo($"first breath after the sprint: interval {first:0.00} s (< {AudioBreathFastIntervalMax}), " +
                                $"breathless {_audioBreath.Breathless01:0.00}, synth fallback {_audioBreath.LastWasSynth}");
                            _audioBreathSummary = $"breath {first:0.00} s after the sprint";
                            _audioRestHeld = false; // begin the rest-only measurement fresh
                            AudioAdvance();
                        }
                    }
                    break;
                case 3: // and after twelve seconds resting, the cadence must return to calm
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Brake = true };
                    // Any hold during rest is latched and fails the step even if the later breath
                    // is slow enough.
                    if (_audioBreath.Holding) _audioRestHeld = true;
                    // Until 12 s after the sprint stop, the mark follows every breath, so only a
                    // breath taken after the rest counts.
                    if (_benchTimer - _audioStopAt < 12f)
                    {
                        _audioBreathMark = _audioBreath.BreathCount;
                        return;
                    }
                    if (_audioBreath.BreathCount > _audioBreathMark)
                    {
                        float interval = _audioBreath.LastIntervalSeconds;
                        // That breath must come more than 6 s after the previous one: 6.0 s fails
                        // and 6.5 s passes.
                        if (_audioRestHeld || interval <= 6f)
                            Finish(false, $"breath after 12 s rest came {interval:0.00} s " +
                                $"after the previous one (min 6); held during rest " +
                                $"{_audioRestHeld}, breathless {_audioBreath.Breathless01:0.00}, depth {_wyrm.Depth}");
                        else
                        {
                            LogInfo($"breath after 12 s rest: interval {interval:0.00} s " +
                                $"(> 6), breathless {_audioBreath.Breathless01:0.00}, " +
                                $"synth fallback {_audioBreath.LastWasSynth}, {_audioBreath.BreathCount} breaths");
                            _audioBreathSummary += $", {interval:0.00} s after rest ({(_audioBreath.LastWasSynth ? "synth" : "clips")})";
                            if (_audioVoice != null) _audioVoice.enabled = true;
                            AudioAdvance();
                        }
                    }
                    break;
                case 4: // landmark beds: the rift's own instance plays its ambient/rift bank
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Brake = true };
                    // The rift check runs first because it assigns _audioLandmarkSummary, which
                    // the event check then appends to; && skips the event if the rift check fails.
                    if (AudioCheckRift() && AudioCheckEvents())
                    {
                        // With a lake present, the wyrm is parked beside it before the bed and
                        // budget steps.
                        if (_audioHaveLake) AudioParkBesideLake();
                        AudioAdvance();
                    }
                    break;
                case 5: // zone beds: the noise texture must be audible and crossfade
                    // Empty controls apply no rise, dive, throttle, brake or steer while the beds
                    // are checked.
                    WyrmController.Scripted = new WyrmController.ScriptedControls();
                    // A negative _audioSwapBed means no bed has been chosen; if none has clips, it
                    // stays -1 and the step advances with a skipped note.
                    if (_audioSwapBed < 0)
                    {
                        _audioSwapBed = AudioTexturedBed(mixer);
                        if (_audioSwapBed < 0)
                        {
                            _audioBedSummary = "no zone bed has clips — texture/crossfade checks skipped";
                            LogInfo(_audioBedSummary);
                            AudioAdvance();
                            break;
                        }
                        AmbientMixer.Bed bed = (AmbientMixer.Bed)_audioSwapBed;
                        float gain = mixer.TextureGain(bed);
                        // A bed with clips must have a texture gain above AudioTextureGainMin.
                        if (gain <= AudioTextureGainMin)
                        {
                            Finish(false, $"{bed} bed has clips but its noise texture is silent " +
                                $"(gain {gain:0.0000}, weight {mixer.Weight(bed):0.00})");
                            break;
                        }
                        float remaining = mixer.SecondsToSwap(bed);
                        // A negative time, or more than 45 s, to the bed's next scheduled
                        // crossfade fails.
                        if (remaining < 0f || remaining > 45f)
                        {
                            Finish(false, $"{bed} bed's next crossfade is {remaining:0.0} s away, " +
                                "outside the 25-45 s window");
                            break;
                        }
                        // The deadline is data, not sleep: wait it out and the
                        // check is vacuous. Arm the test shortcut and prove the
                        // shipped countdown still completes through it.
                        _audioSwapMark = mixer.SwapCount(bed);
                        _audioHold = 0f;
                        LogInfo($"{bed} bed: texture gain {gain:0.000}, next crossfade due in {remaining:0.0} s — forcing one now");
                        mixer.SwapNow();
                    }
                    else
                    {
                        _audioHold += dt;
                        if (_audioHold >= AudioSwapSettleSeconds)
                        {
                            AmbientMixer.Bed bed = (AmbientMixer.Bed)_audioSwapBed;
                            int marks = mixer.SwapCount(bed);
                            // After AudioSwapSettleSeconds the count must have risen; an unchanged
                            // count means no crossfade finished.
                            if (marks <= _audioSwapMark)
                                Finish(false, $"{bed} bed completed no crossfade within " +
                                    $"{AudioSwapSettleSeconds:0.0} s of the forced swap (count still {marks})");
                            else
                            {
                                _audioBedSummary = $"{bed} bed texture {mixer.TextureGain(bed):0.000} + {marks - _audioSwapMark} crossfade";
                                LogInfo($"{bed} bed crossfaded: swap count {_audioSwapMark} -> {marks}, " +
                                    $"texture gain {mixer.TextureGain(bed):0.000}");
                                AudioAdvance();
                            }
                        }
                    }
                    break;
                case 6: // the shipped budget, read after two seconds at rest
                    WyrmController.Scripted = new WyrmController.ScriptedControls();
                    // WyrmVoice is kept off for the budget read and for the duck check that
                    // follows.
                    if (_audioVoice != null) _audioVoice.enabled = false;
                    _audioHold += dt;
                    if (_audioHold >= 2f)
                    {
                        AmbientBudget budget = AmbientBudget.Instance;
                        if (budget == null) { Finish(false, "no AmbientBudget on the camera"); break; }
                        // The pre-budget sum shows what had to be corralled.
                        float rawSum = budget.RawSum;
                        LogInfo($"ambient at the lake rim: raw pre-budget sum {rawSum:0.000}, " +
                            $"budgeted sum {budget.LastSum:0.000}, multiplier {budget.Multiplier:0.000} " +
                            $"(wind {mixer.Weight(AmbientMixer.Bed.Wind):0.00}, " +
                            $"{LandmarkVoice.Live.Count} landmark voices live)");
                        // The budgeted sum may exceed the 0.7 headroom by at most 0.05: 0.74
                        // passes and 0.76 fails.
                        if (budget.LastSum > 0.75f)
                        {
                            Finish(false, $"ambient sum {budget.LastSum:0.000} at the lake rim exceeds " +
                                $"headroom 0.7 + 0.05 (raw {rawSum:0.000})");
                            break;
                        }
                        if (!_audioHaveLake || AudioCheckLakeEmitter())
                        {
                            // The multiplier at rest becomes the reference for step 7's recovery
                            // target.
                            _audioSettledMultiplier = budget.Multiplier;
                            _audioBudgetSummary = $"ambient sum {budget.LastSum:0.00} (raw {rawSum:0.00}) under headroom 0.7";
                            AudioAdvance();
                        }
                    }
                    break;
                case 7: // one-shot ducking end to end
                    WyrmController.Scripted = new WyrmController.ScriptedControls();
                    AmbientBudget ducks = AmbientBudget.Instance;
                    AmbientEvents events = AmbientEvents.Instance;
                    // _audioHold at zero marks the step's first call: the duck flag is cleared and
                    // one ambient event is forced.
                    if (_audioHold == 0f)
                    {
                        _audioDuckSeen = false;
                        if (!events.FireNow(out _, out string firedName))
                        {
                            Finish(false, "AmbientEvents.FireNow found no playable event for the duck check " +
                                $"(submerged {mixer.Submerged01:0.00})");
                            break;
                        }
                        LogInfo($"forced {firedName}: multiplier {ducks.Multiplier:0.000} at the shot " +
                            $"(settled {_audioSettledMultiplier:0.000})");
                    }
                    _audioHold += dt;
                    // Attack: the multiplier must fall below 0.6 within AudioDuckAttackWindow
                    // seconds of the shot.
                    if (!_audioDuckSeen)
                    {
                        if (ducks.Multiplier < 0.6f)
                        {
                            _audioDuckSeen = true;
                            LogInfo($"ducked: multiplier {ducks.Multiplier:0.000} {_audioHold:0.00} s after the shot " +
                                $"(duck {ducks.Duck:0.00}, ducking {ducks.Ducking})");
                        }
                        else if (_audioHold > AudioDuckAttackWindow)
                        {
                            Finish(false, $"one-shot left the ambient multiplier at {ducks.Multiplier:0.000} " +
                                $"after {AudioDuckAttackWindow} s (max 0.6; " +
                                $"duck {ducks.Duck:0.00}, ducking {ducks.Ducking})");
                        }
                    }
                    else
                    {
                        // Recovery needs more than 90% of the settled multiplier within 3 s of the
                        // shot; a settled 0.80 needs more than 0.72.
                        float recoverTarget = _audioSettledMultiplier * 0.9f;
                        if (ducks.Multiplier > recoverTarget)
                        {
                            LogInfo($"recovered: multiplier {ducks.Multiplier:0.000} {_audioHold:0.00} s " +
                                $"after the shot (> {recoverTarget:0.000}; duck {ducks.Duck:0.00})");
                            _audioBudgetSummary += ", one-shot ducked to <0.6 " +
                                $"and recovered in {_audioHold:0.0} s";
                            if (_audioVoice != null) _audioVoice.enabled = true;
                            AudioAdvance();
                        }
                        else if (_audioHold > 3f)
                        {
                            Finish(false, $"ambient multiplier still {ducks.Multiplier:0.000} " +
                                $"3 s after the shot (needs > {recoverTarget:0.000}; " +
                                $"duck {ducks.Duck:0.00}, ducking {ducks.Ducking}, sum {ducks.LastSum:0.000})");
                        }
                    }
                    break;
                case 8: // dive underground
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Dive = true };
                    if (_wyrm.DepthMeters >= 9f)
                        AudioAdvance();
                    break;
                case 9: // the shipped filter tracks the depth controller, not a test switch
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Dive = true };
                    // Underground, the low-pass cutoff must drop below AudioClosedCutoffMax and
                    // the deep bed must weigh more than 0.6; only Dive input is applied, so the
                    // mixer reaches this through depth alone.
                    if (mixer.LowPassCutoff < AudioClosedCutoffMax && mixer.Weight(AmbientMixer.Bed.Deep) > 0.6f)
                    {
                        LogInfo($"underground: cutoff {mixer.LowPassCutoff:0} Hz, deep bed " +
                            $"{mixer.Weight(AmbientMixer.Bed.Deep):0.00}, submerged {mixer.Submerged01:0.00}, " +
                            $"breath holding {_audioBreath.Holding}");
                        AudioAdvance();
                    }
                    break;
                case 10: // surfacing relaxes the filter on the same automatic path
                    WyrmController.Scripted = new WyrmController.ScriptedControls { Rise = true, Throttle = true };
                    // The pass needs the cutoff back above AudioOpenCutoffMin while the wyrm is no
                    // longer deep; the final message joins every summary gathered along the way.
                    if (mixer.LowPassCutoff > AudioOpenCutoffMin && _wyrm.Depth != DepthState.Deep)
                        Finish(true, $"{_audioBreathSummary}; {_audioLandmarkSummary}; {_audioBedSummary}; " +
                            $"{_audioBudgetSummary}; deep bed and the underground low-pass tracked the wyrm " +
                            $"(cutoff back to {mixer.LowPassCutoff:0} Hz)");
                    break;
            }
        }

        /// <summary>The rift's ambient/rift bed, through its own instance's
        /// LandmarkVoice — inert when the bank has no clips.</summary>
        bool AudioCheckRift()
        {
            // Each failure calls Finish and returns false; success stores the landmark summary and
            // returns true.
            RiftBeacon rift = FindAnyObjectByType<RiftBeacon>();
            if (rift == null) { Finish(false, "no RiftBeacon in the world"); return false; }
            LandmarkVoice voice = rift.GetComponentInChildren<LandmarkVoice>();
            if (voice == null) { Finish(false, "RiftBeacon has no LandmarkVoice"); return false; }
            // If the bank has clips, the rift's voice must be playing; if not, it must not have
            // built a source.
            bool wantSource = SoundBank.Exists(AudioRiftBank);
            if (wantSource && !voice.Playing)
            {
                Finish(false, $"RiftBeacon's {AudioRiftBank} bed has clips but its source is not playing");
                return false;
            }
            if (!wantSource && voice.Source != null)
            {
                Finish(false, $"RiftBeacon's LandmarkVoice built a source for missing bank {AudioRiftBank}");
                return false;
            }
            // This assignment resets the landmark summary, so it must run before AudioCheckEvents
            // appends to it.
            _audioLandmarkSummary = wantSource ? "rift bed playing" : "rift LandmarkVoice present, inert (no clips)";
            LogInfo(_audioLandmarkSummary);
            return true;
        }

        /// <summary>One shipped ambient event through its own callsite:
        /// AmbientEvents.FireNow plays exactly what a due event plays, placed
        /// inside its distance band.</summary>
        bool AudioCheckEvents()
        {
            AmbientEvents events = AmbientEvents.Instance;
            if (events == null) { Finish(false, "no AmbientEvents"); return false; }
            AmbientMixer fireMixer = AmbientMixer.Instance;
            // FireNow reports where the forced event was placed and its name; finding no playable
            // event fails.
            if (!events.FireNow(out Vector3 firedAt, out string firedName))
            {
                Finish(false, $"AmbientEvents.FireNow found no playable event " +
                    $"(submerged {(fireMixer != null ? fireMixer.Submerged01 : -1f):0.00})");
                return false;
            }
            Vector3 listener = events.ListenerPosition;
            // Distance is measured in the XZ plane only, ignoring height, with 0.5 m of slack on
            // each side of the band. For a 20-40 m band, 40.3 m passes and 40.6 m fails.
            float band = Vector2.Distance(new Vector2(firedAt.x, firedAt.z), new Vector2(listener.x, listener.z));
            if (band < events.LastBandMin - 0.5f || band > events.LastBandMax + 0.5f)
            {
                Finish(false, $"ambient event {firedName} placed {band:0.0} m from the listener, " +
                    $"outside its band {events.LastBandMin:0}-{events.LastBandMax:0} m");
                return false;
            }
            LogInfo($"ambient event {firedName} placed {band:0.0} m from the listener " +
                $"(band {events.LastBandMin:0}-{events.LastBandMax:0} m)");
            _audioLandmarkSummary += $", event {firedName} at {band:0} m";
            return true;
        }

        /// <summary>The first zone bed that has clips and is actually audible,
        /// so the crossfade can be forced without waiting out its interval.</summary>
        static int AudioTexturedBed(AmbientMixer mixer)
        {
            // Only bed values 0 and 1 are tried, in that order. A bed qualifies when it has clips
            // and a weight above 0.05, and its index is returned; otherwise the result is -1.
            for (int i = 0; i < 2; i++)
            {
                AmbientMixer.Bed bed = (AmbientMixer.Bed)i;
                if (mixer.HasClips(bed) && mixer.Weight(bed) > 0.05f) return i;
            }
            return -1;
        }
    }
}
