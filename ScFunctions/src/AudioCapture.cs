/*
 * Records whatever a render device plays into a WAV file by using WASAPI loopback, then
 * post-processes the recording. Setting CapDeviceName builds the loopback capture and attaches its
 * handlers. StartCapture opens the first temp file, CapDataAvailable appends raw bytes to it, and
 * RecordingStopped flushes and closes it. StopCapture must follow StartCapture. It waits for the
 * stop and for the file lock to clear, copies the data and can trim silence, keeps only the right
 * channel as mono, writes the final file, and returns its length in milliseconds or -1. Helpers
 * list devices by friendly name, play a file and test for file locks.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace ScFunctions
{
    public class AudioCapture
    {
        /// <summary>
        /// Stays null until a non-empty device name is assigned, and is replaced on each
        /// assignment; StartCapture returns false while it is null because the resulting exception
        /// is caught there.
        /// </summary>
        private WasapiLoopbackCapture capDev;
        /// <summary>
        /// Created with fstream by StartCapture on tempFilePath1; RecordingStopped flushes,
        /// disposes and nulls both.
        /// </summary>
        private WaveFileWriter capWriter;
        private Stream fstream;
        /// <summary>
        /// Derived from the output path by StartCapture: the raw capture, the copied (optionally
        /// trimmed) data, and the 16-bit mono intermediate used for float output.
        /// </summary>
        private string tempFilePath1;
        private string tempFilePath2;
        private string tempFilePath3;

        private string waveFilePath;
        private string _CapDeviceName;

        /// <summary>
        /// When true, StopCapture drops leading and trailing frames whose first two samples are
        /// both exactly 0.0.
        /// </summary>
        public bool TrimSilentData { get; set; }
        /// <summary>
        /// CaptureStopDelayTime is in milliseconds, passed to Thread.Sleep before StopRecording;
        /// the default is 10.
        /// </summary>
        public bool CaptureStopDelay { get; set; }
        public int CaptureStopDelayTime { get; set; }
        /// <summary>
        /// Every assignment rebuilds the capture device, even with an unchanged name; assigning an
        /// empty string leaves any existing device in place, because InitCaptureSettings returns
        /// before releasing it.
        /// </summary>
        public string CapDeviceName
        {
            get
            {
                return _CapDeviceName;
            }
            set
            {
                _CapDeviceName = value;
                InitCaptureSettings();
            }
        }
        /// <summary>
        /// When false, the 16-bit mono result is re-read and written out again as IEEE float.
        /// </summary>
        public bool Use16bitWavFile { get; set; }

        public AudioCapture()
        {
            _CapDeviceName = "";
            TrimSilentData = false;
            CaptureStopDelay = false;
            CaptureStopDelayTime = 10;
            Use16bitWavFile = false;
            InitCaptureSettings();
        }

        /// <summary>
        /// Called from the capture thread; the bytes are in the device's own format, the same
        /// format that StartCapture gave the writer's header.
        /// </summary>
        private void CapDataAvailable(object sender, WaveInEventArgs e)
        {
            capWriter.Write(e.Buffer, 0, e.BytesRecorded);
        }

        /// <summary>
        /// Disposing the writer completes the WAV header so the file can be read, and closing the
        /// stream frees the file that StopCapture is polling with IsLocked.
        /// </summary>
        private void RecordingStopped(object sender, StoppedEventArgs e)
        {
            try
            {
                if (capWriter != null)
                {
                    capWriter.Flush();
                    capWriter.Dispose();
                    capWriter = null;
                }

                if (fstream != null)
                {
                    fstream.Close();
                    fstream.Dispose();
                    fstream = null;
                }
            }
            catch (Exception ex)
            {
                // Failures here are only logged, because the event has no caller that could
                // receive an error.
                Console.WriteLine("RecordingStopped:{0}", ex.Message);
            }
        }

        private void InitCaptureSettings()
        {
            if (_CapDeviceName == "")
                return;

            // The old device is unhooked and disposed first, so handlers never stay attached to a
            // device that has been replaced.
            ReleaseCaptureObjects();
            capDev = new WasapiLoopbackCapture(GetMMDevice(_CapDeviceName));
            capDev.ShareMode = AudioClientShareMode.Shared;
            capDev.DataAvailable += new EventHandler<WaveInEventArgs>(CapDataAvailable);
            capDev.RecordingStopped += new EventHandler<StoppedEventArgs>(RecordingStopped);
        }

        private void ReleaseCaptureObjects()
        {
            if (capDev != null)
            {
                // Removing a new delegate instance still works, because delegate equality compares
                // the target and the method.
                capDev.DataAvailable -= new EventHandler<WaveInEventArgs>(CapDataAvailable);
                capDev.RecordingStopped -= new EventHandler<StoppedEventArgs>(RecordingStopped);
                capDev.Dispose();
                capDev = null;
            }

            capWriter?.Dispose();
        }

        public bool StartCapture(string WavFilePath)
        {
            waveFilePath = WavFilePath;
            // Example: "rec\a.WAV" becomes "rec\a.temp1.wav"; the match ignores case and is
            // anchored at the end, and a path without that extension is returned unchanged.
            tempFilePath1 = Regex.Replace(waveFilePath, @"\.[Ww][Aa][Vv]$", ".temp1.wav");
            tempFilePath2 = Regex.Replace(waveFilePath, @"\.[Ww][Aa][Vv]$", ".temp2.wav");
            tempFilePath3 = Regex.Replace(waveFilePath, @"\.[Ww][Aa][Vv]$", ".temp3.wav");

            try
            {
                // Removes files left by an earlier run; a failed delete lands in the catch and
                // returns false.
                if (File.Exists(tempFilePath1)) File.Delete(tempFilePath1);
                if (File.Exists(tempFilePath2)) File.Delete(tempFilePath2);
                if (File.Exists(tempFilePath3)) File.Delete(tempFilePath3);
                if (File.Exists(waveFilePath)) File.Delete(waveFilePath);

                fstream = new FileStream(tempFilePath1, FileMode.Create, FileAccess.Write, FileShare.Write);
                // The header takes the capture device's own wave format, so the raw file matches
                // the bytes that CapDataAvailable receives.
                capWriter = new WaveFileWriter(fstream, capDev.WaveFormat);
                capDev.StartRecording();
            }
            catch (Exception ex)
            {
                Console.WriteLine("StartCapture:{0},{1}", ex.Message, ex.StackTrace);
                // Disposes whichever of the writer and the stream was opened before the failure.
                capWriter?.Dispose();
                fstream?.Dispose();

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the final file's length in milliseconds, or -1 after a timeout, after any
        /// exception, or when the measured length is zero.
        /// </summary>
        public double StopCapture()
        {
            double recTime = 0;

            try
            {
                if (CaptureStopDelay) System.Threading.Thread.Sleep(CaptureStopDelayTime);
                capDev.StopRecording();

                // Polls every 5 ms with no upper limit until the capture reports Stopped.
                while (capDev.CaptureState != CaptureState.Stopped)
                    Thread.Sleep(5);

                int canCreateFileCount = 0;
                // Allows up to 3000 polls of 10 ms, about 30 seconds, for RecordingStopped to
                // release the raw file; a timeout returns -1 and leaves the temp files in place.
                while (IsLocked(tempFilePath1))
                {
                    Thread.Sleep(10);
                    canCreateFileCount++;
                    if (canCreateFileCount > 3000)
                        return -1;
                }

                using (AudioFileReader wr = new AudioFileReader(tempFilePath1))
                {
                    using (WaveFileWriter ww = new WaveFileWriter(tempFilePath2, wr.WaveFormat))
                    {
                        long startPosition = 0;
                        long endPosition = 0;
                        // One second of AudioFileReader output, which is 4-byte float samples:
                        // 48000 Hz stereo gives 48000*2*4 = 384000 bytes.
                        int bytesPerSecond = wr.WaveFormat.SampleRate * wr.WaveFormat.Channels * 4;
                        byte[] buffer = new byte[bytesPerSecond];

                        if (TrimSilentData)
                        {
                            // Both values are byte offsets into the reader's float stream.
                            startPosition = GetStartDuration(wr);
                            endPosition = GetEndDuration(wr);
                        }
                        else
                        {
                            startPosition = wr.Position;
                            endPosition = wr.Length;
                        }

                        wr.Position = startPosition;
                        long readPosition = startPosition;
                        int bytesRequired = 0;
                        int bytesRead = 0;

                        while (readPosition < endPosition)
                        {
                            if (readPosition + bytesPerSecond < endPosition)
                            {
                                bytesRequired = bytesPerSecond;
                            }
                            else
                            {
                                // Shortens the last chunk to the bytes that remain: readPosition
                                // 700000, endPosition 1000000 and 384000 bytes per second give
                                // 384000 - 84000 = 300000.
                                bytesRequired = bytesPerSecond - Convert.ToInt32(readPosition + bytesPerSecond - endPosition);
                            }

                            bytesRead = wr.Read(buffer, 0, bytesRequired); //読み込む
                            ww.Write(buffer, 0, bytesRead); //出力ファイルに書き込む
                            // Advancing by bytesRequired instead of bytesRead lets a short read
                            // still end the loop.
                            readPosition += bytesRequired;
                        }

                        ww.Close();
                    }
                }

                //2チャンネル(ステレオ)を1チャンネル(モノラル)に変換
                using (var reader = new AudioFileReader(tempFilePath2))
                {
                    // With LeftVolume 0 and RightVolume 1, each mono sample equals the right
                    // channel's sample.
                    var stereoToMono = new StereoToMonoSampleProvider(reader);
                    stereoToMono.LeftVolume = 0f;   //左チャンネルの音量は0% 
                    stereoToMono.RightVolume = 1f;  //右チャンネルの音量は100%

                    // CreateWaveFile16 converts the float samples to 16-bit PCM.
                    if (Use16bitWavFile) WaveFileWriter.CreateWaveFile16(waveFilePath, stereoToMono);
                    else
                    {
                        // The float output passes through this 16-bit file, so its samples carry
                        // only 16-bit resolution.
                        WaveFileWriter.CreateWaveFile16(tempFilePath3, stereoToMono);

                        //Make ieee float format
                        using (AudioFileReader rd = new AudioFileReader(tempFilePath3))
                        {
                            WaveFileWriter.CreateWaveFile(waveFilePath, rd);
                        }
                    }
                }

                using (AudioFileReader rr = new AudioFileReader(waveFilePath))
                {
                    // The length is measured from the final file, so trimming is reflected in the
                    // result.
                    recTime = rr.TotalTime.TotalMilliseconds;
                    rr.Close();
                }

                //Exclusive lock waiting
                int checkFileCount = 0;
                // The same 30-second wait, now for the final file; a timeout returns -1 and leaves
                // the temp files.
                while (IsLocked(waveFilePath))
                {
                    Thread.Sleep(10);
                    checkFileCount++;
                    if (checkFileCount > 3000)
                        return -1;
                }

                if (File.Exists(tempFilePath1)) File.Delete(tempFilePath1);
                if (File.Exists(tempFilePath2)) File.Delete(tempFilePath2);
                if (File.Exists(tempFilePath3)) File.Delete(tempFilePath3);
            }
            catch (Exception ex)
            {
                Console.WriteLine("StopCapture:{0},{1}", ex.Message, ex.StackTrace);
            }

            // recTime is still 0 after an exception that comes before the measurement, or when the
            // file is empty, and both cases return -1.
            if (recTime != 0)
                return recTime;

            return -1;
        }

        /// <summary>
        /// Reads forward in one-second blocks from the current position and counts leading frames
        /// whose first two samples are both 0.0. It converts that count to a byte position through
        /// CurrentTime and then restores the reader's position. Example: 24000 silent frames at
        /// 48000 Hz give 500 ms. Indexing i + 1 requires at least two channels.
        /// </summary>
        private long GetStartDuration(AudioFileReader reader)
        {
            long noStartPoint = 0;
            bool existsVoice = false;
            bool noData = false;
            long bkPosition = reader.Position;

            float[] buff = new float[reader.WaveFormat.SampleRate * reader.WaveFormat.Channels];

            while (!existsVoice && !noData)
            {
                int readCount = reader.Read(buff, 0, buff.Length);
                if (readCount == 0)
                    noData = true;

                for (int i = 0; i < readCount; i += reader.WaveFormat.Channels)
                {
                    if (buff[i] == 0.0 && buff[i + 1] == 0.0)
                    {
                        noStartPoint++;
                    }
                    else
                    {
                        existsVoice = true;
                        break;
                    }
                }
            }

            //Sync playpos before get posision
            double startPos = ((double)noStartPoint / reader.WaveFormat.SampleRate) * 1000;
            // Setting CurrentTime makes the reader compute the byte position for that time, which
            // is then read back from Position.
            reader.CurrentTime = TimeSpan.FromMilliseconds(startPos);
            long result = reader.Position;

            //Retore Current Position
            reader.Position = bkPosition;
            return result;
        }

        /// <summary>
        /// Starts from the total frame count (Length divided by channels*4) and seeks backwards
        /// from the end one second at a time. Each block is scanned from its last frame toward its
        /// first, and the count drops for every frame whose last two samples are both 0.0. The
        /// count is converted to a position like in GetStartDuration.
        /// </summary>
        private long GetEndDuration(AudioFileReader reader)
        {
            long blockAlign = reader.WaveFormat.Channels * 4;
            long noEndPoint = reader.Length / blockAlign;
            int readMaxSize = reader.WaveFormat.SampleRate * reader.WaveFormat.Channels;
            long seekPoint = reader.Length;
            long bkPosition = reader.Position;

            bool existsVoice = false;
            bool noData = false;

            float[] buff = new float[readMaxSize];
            while (!existsVoice && !noData)
            {
                // Steps back one second of bytes, for example 48000*8 = 384000 for 48 kHz stereo.
                if (0L < seekPoint - (reader.WaveFormat.SampleRate * blockAlign))
                {
                    seekPoint -= (reader.WaveFormat.SampleRate * blockAlign);
                }
                else
                {
                    // When less than a second remains: seekPoint 80000 with blockAlign 8 and 2
                    // channels reads 80001/8*2 = 20000 floats from 0. The following pass computes
                    // a size of 0, reads nothing and stops.
                    readMaxSize = Convert.ToInt32((seekPoint + 1) / blockAlign * reader.WaveFormat.Channels);
                    seekPoint = 0;
                }

                reader.Position = seekPoint;
                int readCount = reader.Read(buff, 0, readMaxSize);
                if (readCount == 0)
                    noData = true;

                // The condition i > 0 stops before index 0, so the first sample of each block is
                // never the i-1 partner of a check.
                for (int i = readCount - 1; i > 0; i -= reader.WaveFormat.Channels)
                {
                    if (buff[i - 1] == 0.0 && buff[i] == 0.0)
                    {
                        noEndPoint--;
                    }
                    else
                    {
                        existsVoice = true;
                        break;
                    }
                }
            }

            //Sync playpos before get posision
            double endPos = ((double)noEndPoint / reader.WaveFormat.SampleRate) * 1000;
            reader.CurrentTime = TimeSpan.FromMilliseconds(endPos);
            long result = reader.Position;

            //Retore Current Position
            reader.Position = bkPosition;
            return result;
        }

        /// <summary>
        /// Measures the file named by the last StartCapture. A stereo file is rewritten in place as
        /// right-channel 16-bit mono. Returns milliseconds, or -1 for zero length.
        /// </summary>
        public double GetWaveTime()
        {
            TimeSpan ts = new TimeSpan(0, 0, 0);
            string monoFilePath = null;

            using (AudioFileReader wr = new AudioFileReader(waveFilePath))
            {
                // A mono file, as StopCapture leaves it, is only measured.
                if (wr.WaveFormat.Channels == 2)
                {
                    //2 Channels(ステレオ)を 1Channel(モノラル)に変換
                    var stereoToMono = new StereoToMonoSampleProvider(wr);
                    stereoToMono.LeftVolume = 0f;   //左チャンネルの音量は0%
                    stereoToMono.RightVolume = 1f;  //右チャンネルの音量は100%

                    // The 16-bit mono copy goes to a temp file, moved over waveFilePath once the
                    // reader has closed it.
                    monoFilePath = Path.GetTempFileName();
                    WaveFileWriter.CreateWaveFile16(monoFilePath, stereoToMono);
                }
                // TotalTime is the same before and after the rewrite.
                ts = wr.TotalTime;
            }
            if (monoFilePath != null)
            {
                // The copy overwrites the original only after the using block has closed the
                // reader that held it.
                File.Copy(monoFilePath, waveFilePath, true);
                File.Delete(monoFilePath);
            }

            if (ts.TotalMilliseconds != 0)
                return ts.TotalMilliseconds;

            return -1;
        }

        /// <summary>
        /// Plays the file on the device named by CapDeviceName, or on the default device, in shared
        /// mode. It blocks the caller, polling every 5 ms until playback stops, and returns false
        /// on any exception.
        /// </summary>
        public bool PlayWaveFile(string WavFilePath)
        {
            try
            {
                var mmDevice = GetMMDevice(CapDeviceName);
                using (var reader = new AudioFileReader(WavFilePath))
                {
                    using (var player = new WasapiOut(mmDevice, AudioClientShareMode.Shared, false, 0))
                    {
                        player.Init(reader);
                        player.Play();

                        while (player.PlaybackState == PlaybackState.Playing)
                            Thread.Sleep(5);
                    }
                }

                // The caller owns the device that GetMMDevice returns, so it is released after the
                // player that used it.
                mmDevice?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("f2sd:{0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the friendly name of the default render endpoint for the multimedia role.
        /// </summary>
        public string GetDefaultMMDeviceName()
        {
            using (var enumerator = new MMDeviceEnumerator())
            using (MMDevice mdevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia))
            {
                return mdevice.FriendlyName;
            }
        }

        /// <summary>
        /// Returns the names of active render endpoints in enumeration order, including duplicates;
        /// each endpoint is released after its name is read.
        /// </summary>
        public string[] GetMMDeviceNames()
        {
            using (var enumerator = new MMDeviceEnumerator())
            {
                List<string> names = new List<string>();

                foreach (var endpoint in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    names.Add(endpoint.FriendlyName);
                    endpoint.Dispose();
                }

                return names.ToArray();
            }
        }

        /// <summary>
        /// Returns a render device that the caller must dispose. Both an empty name and a name
        /// matching no active device return the default multimedia endpoint.
        /// </summary>
        public MMDevice GetMMDevice(string mmDeviceName)
        {
            MMDevice mDevice = null;

            using (MMDeviceEnumerator enumerator = new MMDeviceEnumerator())
            {
                //要求デバイス名が指定しているデバイスを探す
                if (mmDeviceName == "")
                {
                    //デバイス名が無指定の場合はデフォルトデバイスを返す
                    mDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                }
                else
                {
                    foreach (var mmDev in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        // Matches the friendly name exactly, and the first match wins; the devices
                        // passed over are released.
                        if (mmDev.FriendlyName == mmDeviceName)
                        {
                            mDevice = mmDev;
                            break;
                        }
                        mmDev.Dispose();
                    }

                    //デバイス名が違う場合はデフォルトデバイスを返す
                    if (mDevice == null)
                    {
                        mDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                    }
                }
            }

            return mDevice;
        }

        /// <summary>
        /// Opening the file with FileShare.None fails while any other handle is open. A missing
        /// file counts as unlocked; any other failure, such as denied access, counts as locked.
        /// </summary>
        private bool IsLocked(string filePath)
        {
            bool result = false;
            FileStream fs = null;

            try
            {
                //Try file access
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (FileNotFoundException)
            {
                result = false;
            }
            catch
            {
                result = true;
            }
            finally
            {
                if (fs != null) fs.Close();
            }

            return result;
        }
    }
}
