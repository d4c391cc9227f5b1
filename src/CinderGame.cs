/*
 * Hosts the setup of the persistent game object. Start applies the demo, live-frame-check and
 * low-water configuration, then passes BuildWorldAndWyrm to GameFlow.Begin rather than building
 * directly. BuildWorldAndWyrm builds in dependency order: terrain, then the wake over it, then the
 * wyrm that takes both. After that come the camera and the audio, HUD and gameplay systems that
 * hang off the wyrm, camera and terrain. On quit, a demo restores the stashed save; otherwise the
 * active run is saved.
 */
using System;
using Cinder.Flow;
using UnityEngine;

namespace Cinder
{
    public sealed class CinderGame : MonoBehaviour
    {
        /// <summary>
        /// Set only inside BuildWorldAndWyrm, so these stay null until GameFlow runs it.
        /// </summary>
        private AshTerrainGenerator _terrain;
        private WakeSystem _wake;
        private WyrmController _wyrm;

        private void Start()
        {
            // These configuration calls come before GameFlow.Begin, so their settings are in place
            // when the world is built. LowWaterOpening.Requested is read later to pick the chase
            // offsets.
            Demo.DemoLaunch.ConfigureBeforeWorld();
            LiveFrameCheck.AttachIfRequested(transform);
            LowWaterOpening.ConfigureBeforeWorld();
            GameFlow.Begin(BuildWorldAndWyrm);
        }

        // The whole of the game's world — terrain, wake, the wyrm, the camera, all of it — is built here,
        // handed to GameFlow, which decides when it runs.
        private void BuildWorldAndWyrm()
        {
            _terrain = AshTerrainGenerator.Build(transform, CinderConfig.Seed, true);
            _wake = WakeSystem.Create(transform, _terrain);
            _terrain.AshMaterial.SetTexture("_WakeRT", _wake.WakeRT);
            // The Vector4 packs region min x, region min z (RegionMinXZ.y), region size and the
            // displacement cap into xyzw.
            _terrain.AshMaterial.SetVector("_WakeRegion",
                new Vector4(_wake.RegionMinXZ.x, _wake.RegionMinXZ.y, _wake.RegionSize, CinderConfig.WakeMaxDisplacement));

            _wyrm = WyrmController.Spawn(transform, _terrain, _wake);

            var cam = Camera.main;
            if (cam == null)
            {
                // No main camera in the scene — build a minimal one rather than failing silently.
                var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
                cam = camGo.AddComponent<Camera>();
                camGo.AddComponent<AudioListener>();
            }
            var follow = cam.gameObject.AddComponent<FollowCamera>();
            // The low-water opening pulls the chase camera higher and farther back. The offsets
            // are set before Init runs.
            if (LowWaterOpening.Requested)
            {
                follow.ChaseHeightOffset = 80f;
                follow.ChaseBackOffset = 150f;
                follow.ChaseLookAheadOffset = 120f;
            }
            follow.Init(_wyrm, _terrain);
            PostStack.Attach(cam);
            AshPartingParticles.Attach(_wyrm, _terrain);

            var audioGo = new GameObject("ProceduralAudio");
            audioGo.transform.SetParent(cam.transform, false);
            audioGo.AddComponent<ProceduralAudio>().Init(_wyrm, _terrain);

            // voice feeds WyrmBreath and AmbientBudget, head feeds AmbientMixer, and the mixer
            // feeds AmbientBudget, so these attach calls must keep this order.
            var voice = WyrmVoice.Attach(_wyrm);
            WyrmBreath.Attach(_wyrm, voice);
            WyrmBodySound.Attach(_wyrm);
            var head = HeadListener.Attach(transform, cam, _wyrm);
            var ambience = AmbientMixer.Attach(cam, _wyrm, head);
            AmbientBudget.Attach(cam, ambience, voice);
            var senseRing = SenseRingHUD.Create(transform, _wyrm, cam);
            WyrmVitalsHUD.Create(transform, _wyrm);

            // Spawn growth is set first, and the demo's after-world step then receives the wyrm.
            // Only after both is the stage recomputed and published to ScenarioDirector and the
            // sense ring's baseline.
            _wyrm.InitializeSpawnGrowth();
            Demo.DemoLaunch.ConfigureAfterWorld(_wyrm);
            _wyrm.RecomputeGrowthStage();
            ScenarioDirector.PlayerStageHint = _wyrm.GrowthStage;
            senseRing.ResetSpawnHintBaseline();

            // Clear stale exclusions before the level is populated and scattered.
            GroundCover.ResetExclusions();
            WorldPopulator.Populate(transform, _terrain);

            // Ground cover is built only under the realism look. A failure is logged and the rest
            // of the build still runs.
            if (RealismLook.Active)
            {
                try
                {
                    GroundCover.BuildForLevel(transform, _terrain);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    Debug.LogError("[GroundCover] build failed; the level continues without cover");
                }
            }

            // The living-environment extras are added only when the command line carries this
            // flag.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-cinderLivingEnvironment") >= 0)
            {
                gameObject.AddComponent<EnvironmentWind>();
                MushroomSpores.Attach(transform, _wyrm);
                LavaSurfaceLife.Attach(transform, _wyrm);
                WindborneAsh.Attach(transform, _wyrm, _terrain);
            }

            WyrmFeeding.Attach(_wyrm);

            CrashImpact.Attach(_wyrm, _terrain);
            WyrmPresence.Attach(_wyrm, cam, _terrain);

            AtmosphereController.Apply(cam);
            RealismLook.Apply(RealismLook.Active);
            // Scenario index 3 gets no flora scatter, and only index 1 gets descent trails.
            if (ScenarioDirector.Active.Index != 3)
            {
                Flora.Scatter(transform, _terrain);
            }

            if (ScenarioDirector.Active.Index == 1)
            {
                DescentTrails.Attach(transform);
            }

            CoilTracker.Attach(_wyrm);

            ResourceGathering.Attach(transform, _wyrm, _terrain);
            LowWaterOpening.Attach(transform, _terrain, _wyrm);
            TeachingChecklist.Attach(_wyrm, _terrain, cam);
            RunFlow.Attach(_wyrm, _terrain, cam);
            // The demo director starts only for an active demo whose beat is anything other than
            // "intro".
            if (Demo.DemoLaunch.Active && Demo.DemoLaunch.Beat != "intro")
                Demo.DemoDirector.Begin(Demo.DemoTracks.Get(Demo.DemoLaunch.Beat),
                    _wyrm, cam, _terrain, transform);
        }

        private void OnApplicationQuit()
        {
            if (Demo.DemoLaunch.Active)
            {
                SaveStash.Restore(); // demo outcomes never persist
                return;
            }
            GameFlow.FlushActiveRunSave();
        }
    }
}
