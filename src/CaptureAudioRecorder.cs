/*
 * Copies the interleaved float samples that Unity passes through OnAudioFilterRead on the
 * listener's GameObject into a buffer between Begin and Stop. Stop then writes them as a 16-bit
 * PCM WAV file. The callback runs on the audio thread, which is why the buffer is guarded by a
 * lock and the flag is volatile. Attach sets SampleRate from the output rate, and both Seconds and
 * the WAV header use that value.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Cinder
{
    /// <summary>
    /// Records Unity's actual attached AudioListener output. No microphone and no graph.
    /// </summary>
    public sealed class CaptureAudioRecorder : MonoBehaviour
    {
        /// <summary>
        /// Preallocated for 11,520,000 floats, which is 120 s at 48000 Hz stereo (96,000 floats per
        /// second).
        /// </summary>
        readonly List<float> _samples = new(11_520_000);
        readonly object _lock = new();
        volatile bool _recording;
        int _channels;

        public int SampleRate { get; private set; }
        public int Channels => _channels;

        public float Seconds
            => SampleRate <= 0 || _channels <= 0 ? 0f : (float)_samples.Count / (SampleRate * _channels);

        public int Callbacks { get; private set; }

        public static CaptureAudioRecorder Attach(GameObject listenerObject)
        {
            CaptureAudioRecorder recorder = listenerObject.AddComponent<CaptureAudioRecorder>();
            recorder.SampleRate = AudioSettings.outputSampleRate;
            return recorder;
        }

        public void Begin()
        {
            lock (_lock) _samples.Clear();
            _recording = true;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Counts every callback, including those before Begin, so a nonzero value shows the
            // filter is receiving audio.
            Callbacks++;
            if (!_recording) return;
            // The channel count comes from the callback itself, not from the audio settings.
            _channels = channels;
            lock (_lock) _samples.AddRange(data);
        }

        public float Stop(string path)
        {
            _recording = false;
            float[] samples;
            lock (_lock) samples = _samples.ToArray();

            // If nothing was captured, no file is created and 0 is returned.
            if (samples.Length == 0 || _channels == 0) return 0f;

            using var file = new FileStream(path, FileMode.Create);
            using var writer = new BinaryWriter(file);
            // Each float becomes a 2-byte short.
            int dataSize = samples.Length * 2;
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF chunk size is the 36 header bytes that follow this field plus the sample data.
            writer.Write(36 + dataSize);
            writer.Write(Encoding.ASCII.GetBytes("WAVE"));
            writer.Write(Encoding.ASCII.GetBytes("fmt "));
            writer.Write(16);
            // Format tag 1 means uncompressed PCM.
            writer.Write((short)1);
            writer.Write((short)_channels);
            writer.Write(SampleRate);
            // Byte rate and block align, for example 48000 Hz stereo gives 192000 bytes/s and 4
            // bytes per frame.
            writer.Write(SampleRate * _channels * 2);
            writer.Write((short)(_channels * 2));
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(dataSize);
            foreach (float sample in samples)
                writer.Write((short)Mathf.Clamp(Mathf.RoundToInt(sample * 32767f), -32768, 32767));

            // Returns the recorded length in seconds.
            return (float)samples.Length / (SampleRate * _channels);
        }
    }
}
