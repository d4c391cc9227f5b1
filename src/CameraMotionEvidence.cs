/*
 * Logs one tab-separated row per frame while a BenchDriver run is going, then writes the rows to a
 * file under Proof once the driver reports Done, or when the object is destroyed or the app quits.
 * Init must run first, because Save does nothing while the name is null.
 */
using System.IO;
using System.Text;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Position and orientation per frame, straight out of the camera's own transform.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class CameraMotionEvidence : MonoBehaviour
    {
        readonly StringBuilder _rows = new();
        BenchDriver _driver;
        string _name;
        int _oldCaptureRate;
        bool _saved;

        public void Init(BenchDriver driver, string name)
        {
            _driver = driver;
            _name = name;
            _oldCaptureRate = Time.captureFramerate;
            // Pins game time to a fixed 1/30 s step per rendered frame, so row times are
            // independent of real frame cost; Save puts the old value back.
            Time.captureFramerate = 30;
        }

        void LateUpdate()
        {
            if (_driver == null || _saved) return;
            if (_driver.Done) { Save(); return; }
            // Skips the first 3 s of the run as well as anything before the driver starts.
            if (!_driver.HasStarted || _driver.ElapsedSeconds < 3f) return;
            var camera = Camera.main;
            var wyrm = FindAnyObjectByType<WyrmController>();
            if (camera == null || wyrm == null) return;
            var follow = camera.GetComponent<FollowCamera>();
            if (follow == null) return;
            // Columns are elapsed time, wyrm head position, camera position, camera Euler angles,
            // depth, body correction in metres, and the unresolved-clearance flag.
            _rows.AppendLine(string.Format(
                "{0:F4}\t{1}\t{2}\t{3}\t{4}\t{5:F4}\t{6}",
                _driver.ElapsedSeconds, wyrm.HeadPosition.ToString("F4"), camera.transform.position.ToString("F4"),
                camera.transform.eulerAngles.ToString("F4"), wyrm.Depth, follow.BodyCorrectionMeters,
                follow.BodyClearanceUnresolved));
        }

        void Save()
        {
            if (_saved || _name == null) return;
            // Set before writing, so the calls from Done, OnDestroy and OnApplicationQuit together
            // produce a single file.
            _saved = true;
            Directory.CreateDirectory("Proof");
            File.WriteAllText("Proof/bench-" + _name + "-camera-motion.tsv", _rows.ToString());
            Time.captureFramerate = _oldCaptureRate;
        }

        void OnDestroy() => Save();
        void OnApplicationQuit() => Save();
    }
}
