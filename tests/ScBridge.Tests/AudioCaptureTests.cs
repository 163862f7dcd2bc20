using System;
using System.IO;
using System.Reflection;
using NAudio.Wave;
using ScFunctions;
using Xunit;

namespace ScBridge.Tests
{
    public class AudioCaptureTests
    {
        /// <summary>
        /// A 16-bit WAV: sound for the first seconds given, then silence for the rest.
        /// </summary>
        private static string Wav(int channels, double soundSeconds, double silentSeconds)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            using (WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(22050, 16, channels)))
            {
                for (int i = 0; i < 22050 * (soundSeconds + silentSeconds) * channels; i++)
                {
                    writer.WriteSample(i < 22050 * soundSeconds * channels ? 0.5f : 0f);
                }
            }
            return path;
        }

        [Fact]
        public void GetWaveTimeMeasuresTheCapturedFileAndLeavesItMono()
        {
            AudioCapture capture = new AudioCapture();
            string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            // There is no capture device here, so StartCapture fails, but it names the file.
            Assert.False(capture.StartCapture(wav));

            File.Copy(Wav(1, 0.5, 0), wav);
            Assert.Equal(500, capture.GetWaveTime(), 0);
            File.Copy(Wav(2, 0.5, 0), wav, true);
            Assert.Equal(500, capture.GetWaveTime(), 0);
            using (WaveFileReader reader = new WaveFileReader(wav))
            {
                Assert.Equal(1, reader.WaveFormat.Channels);
            }
        }

        [Fact]
        public void TrimmingFindsWhereAShortStereoRecordingFallsSilent()
        {
            // The end of the sound, as StopCapture finds it when TrimSilentData is set.
            MethodInfo getEnd = typeof(AudioCapture).GetMethod("GetEndDuration", BindingFlags.NonPublic | BindingFlags.Instance);
            using (AudioFileReader reader = new AudioFileReader(Wav(2, 0.25, 0.25)))
            {
                long end = (long)getEnd.Invoke(new AudioCapture(), new object[] { reader });
                reader.CurrentTime = TimeSpan.FromSeconds(0.25);
                Assert.InRange(end, reader.Position - 16, reader.Position + 16);
            }
        }
    }
}
