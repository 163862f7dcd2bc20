/*
 * Sits between an incoming API listener and a speech-driver client, routing each listener request
 * to a matching method. Requests that name a cid are first passed through a replacement map. The
 * constructor starts audio capture and opens the listener, but PetitClient exists only after
 * ScanDevice, so driver calls depend on that scan having run first. Talk can record playback to a
 * file through the capture device, and it can reset voice parameters after speaking. Lifecycle
 * requests such as scan, HTTP boot and shutdown are not handled here; they are raised as events
 * for the host to act on.
 */
using ScDriver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Forms;
using ScApplicationBus;

namespace ScFunctions
{
    public class APIBridge
    {
        /// <summary>
        /// Boot switches per driver kind, kept across rescans and replayed into every new
        /// PetitClient that ScanDevice creates.
        /// </summary>
        private Dictionary<EnumScDriver, bool> BootDeviceList = new Dictionary<EnumScDriver, bool>();
        /// <summary>
        /// When true, Talk with a file path records live output through CapCtrl; when false it asks
        /// the driver to save the file instead.
        /// </summary>
        private bool MMDeviceCapture = true;
        private bool ResetParamAfterPlay = true;
        private AudioCapture CapCtrl;
        private PetitGateAPIClient PetitClient;
        private FrontAPIListener APIListener;
        private WebProxy WebCtrl;
        /// <summary>
        /// The same lookups are passed to ScanDevice again whenever the gate crashes and is
        /// rebooted.
        /// </summary>
        private Dictionary<string, ScProdAvator2Driver[]> CidLookup;
        /// <summary>
        /// Maps a requested cid to the cid actually used, for example {5: 2} sends requests for 5
        /// to 2. A cid with no entry is used unchanged.
        /// </summary>
        private Dictionary<int, int> ReplaceCidMap;
        private string MMDeviceSelectedName;
        private string MMDeviceDefaultName;
        private string[] MMDeviceNames;
        private string VersionString;

        public event CallEventHandlerMessage OnMessage;
        public delegate void CallEventHandlerMessage(MessageEventArgs e);
        public event CallEventHandlerProductScan OnProductScan;
        public delegate void CallEventHandlerProductScan();
        public event CallEventHandlerBootHttpService OnBootHttpService;
        public delegate void CallEventHandlerBootHttpService();
        public event CallEventHandlerShutdownService OnShutdownService;
        public delegate void CallEventHandlerShutdownService();

        /// <summary>
        /// The setup runs on a thread-pool thread and Wait blocks until it finishes, so the object
        /// is ready when construction returns. Any exception from the listener setup surfaces here
        /// wrapped in an AggregateException.
        /// </summary>
        public APIBridge(string ver, Dictionary<string, ScProdAvator2Driver[]> lookups, Dictionary<int, int> cidmap)
        {
            VersionString = ver;
            CidLookup = lookups;
            ReplaceCidMap = cidmap;
            Task.Run(() => {
                try
                {
                    CapCtrl = new AudioCapture();
                    MMDeviceSearch();
                }
                catch (Exception)
                {
                    MessageBox.Show(string.Format("{0}\n{1}", Properties.Resource.ALERTMESSAGE001_01, Properties.Resource.ALERTMESSAGE001_02),Properties.Resource.ALERTTITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // All handlers are attached before HostOpen, so they are in place when the host
                // begins taking calls.
                APIListener = new FrontAPIListener();
                APIListener.OnVersion += Version;
                APIListener.OnProductScan += ProductScan;
                APIListener.OnBootHttpService += BootHttpService;
                APIListener.OnAvatorList += GetAvatorList2;
                APIListener.OnAvatorList2 += GetAvatorList2d;
                APIListener.OnAvatorListDetail2 += GetAvatorList2o;
                APIListener.OnGetCurrentParams2 += GetCurrentParams2;
                APIListener.OnGetParams2 += GetDefaultParams2;
                APIListener.OnResetParams2 += ResetParams2;
                APIListener.OnTalk += Talk;
                APIListener.OnTalkAsync += TalkAsync;
                APIListener.OnMessage += MessageLog;
                APIListener.OnCheckCid += CheckCid;
                APIListener.OnShutdownService += ShutdownService;
                APIListener.HostOpen();
            }).Wait();
        }

        /// <summary>
        /// Each member is checked for null because PetitClient exists only after ScanDevice and
        /// WebCtrl only after WebGateOpen.
        /// </summary>
        public void Close()
        {
            if (PetitClient != null)
            {
                PetitClient.Close();
            }
            if (APIListener != null)
            {
                APIListener.HostClose();
            }
            WebGateClose();
        }

        /// <summary>
        /// Rewrites the existing dictionary in place rather than swapping the reference, so the
        /// object handed to the constructor is the one that changes.
        /// </summary>
        public void SetCidMap(Dictionary<int, int> cidMap)
        {
            ReplaceCidMap.Clear();
            foreach (KeyValuePair<int, int> kvp in cidMap)
            {
                ReplaceCidMap.Add(kvp.Key, kvp.Value);
            }
        }

        /// <summary>
        /// Returns null until ScanDevice has created the client.
        /// </summary>
        public List<string> DrvMessages()
        {
            if (PetitClient != null)
            {
                return PetitClient.GetLogs();
            }
            return null;
        }

        private void MessageLog(MessageEventArgs e)
        {
            OnMessage?.Invoke(e);
        }
        /// <summary>
        /// Raised when the gate crashes: the message is passed on, then a full rescan builds a
        /// fresh client from the constructor's lookups.
        /// </summary>
        private void ReBootGate(MessageEventArgs e)
        {
            OnMessage?.Invoke(e);
            ScanDevice(CidLookup);
        }

        public string Version()
        {
            return VersionString;
        }
        /// <summary>
        /// The three forwarders below only raise events and do nothing when no one has subscribed.
        /// </summary>
        public void ProductScan()
        {
            if (OnProductScan != null)
            {
                OnProductScan();
            }
        }
        public void BootHttpService()
        {
            if (OnBootHttpService != null)
            {
                OnBootHttpService();
            }
        }
        public void ShutdownService()
        {
            if (OnShutdownService != null)
            {
                OnShutdownService();
            }
        }

        // MMDevice
        public void MMDDelayCaptureStop(bool sw)
        {
            CapCtrl.CaptureStopDelay = sw;
        }

        public void MMDDelayCaptureStopTime(int ms)
        {
            CapCtrl.CaptureStopDelayTime = ms;
        }

        public void MMDTrimSilentData(bool sw)
        {
            CapCtrl.TrimSilentData = sw;
        }

        public void MMDUse16bitWav(bool sw)
        {
            CapCtrl.Use16bitWavFile = sw;
        }

        /// <summary>
        /// Names are sorted with the default string comparer. The system default is chosen if it is
        /// present; otherwise the first sorted name is used. For example, with names {"B","A"} and
        /// default "C", "A" is chosen.
        /// </summary>
        public void MMDeviceSearch()
        {
            MMDeviceDefaultName = CapCtrl.GetDefaultMMDeviceName();
            MMDeviceNames = CapCtrl.GetMMDeviceNames().OrderBy(r => r).ToArray();
            MMDeviceSelectedName = MMDeviceNames[0];
            for (int i = 0; i < MMDeviceNames.Length; i++)
            {
                if (MMDeviceNames[i] == MMDeviceDefaultName)
                {
                    MMDeviceSelectedName = MMDeviceDefaultName;
                    break;
                }
            }
            CapCtrl.CapDeviceName = MMDeviceSelectedName;
        }

        /// <summary>
        /// Names not found by the last search are ignored without error.
        /// </summary>
        public void SetMMDeviceCaptureDev(string devName)
        {
            if (MMDeviceNames.Contains(devName))
            {
                MMDeviceSelectedName = devName;
                CapCtrl.CapDeviceName = devName;
            }
        }

        public string GetMMDeviceDefaultName()
        {
            return MMDeviceDefaultName;
        }

        public string[] GetMMDeviceNames()
        {
            return MMDeviceNames;
        }

        public void SetMMDeviceCapture(bool sw)
        {
            MMDeviceCapture = sw;
        }

        public void SetParamResetAfterPlay(bool sw)
        {
            ResetParamAfterPlay = sw;
        }

        public void SetBootDevice(EnumScDriver dev, bool bootsw)
        {
            BootDeviceList[dev] = bootsw;
        }

        /// <summary>
        /// Returns the live dictionary, so a caller's changes apply to the next scan.
        /// </summary>
        public Dictionary<EnumScDriver, bool> GetBootDeviceList()
        {
            return BootDeviceList;
        }

        /// <summary>
        /// The client is replaced on a worker thread and the call waits for it. Boot switches are
        /// applied after Open and before ScanDevice, so the scan sees them.
        /// </summary>
        public void ScanDevice(Dictionary<string, ScProdAvator2Driver[]> lookups)
        {
            Task.Run(() => {
                if (PetitClient != null)
                {
                    PetitClient.Close();
                }
                PetitClient = new PetitGateAPIClient(lookups);
                PetitClient.OnMessage += MessageLog;
                PetitClient.OnGateCrash += ReBootGate;
                PetitClient.Open();
            }).Wait();
            foreach (KeyValuePair<EnumScDriver, bool> pair in BootDeviceList)
            {
                PetitClient.SetBootDevice(pair.Key, pair.Value);
            }
            PetitClient.ScanDevice();
        }

        /// <summary>
        /// Every list below sorts by product name, then display index, then cid, giving a stable
        /// order.
        /// </summary>
        public List<AvatorEntry> GetOutsideList()
        {
            return PetitClient.GetAvatorList().Where(v => v.IsOutsideList).OrderBy(v => v.ProdName).ThenBy(v => v.DisplayIndex).ThenBy(v => v.cid).ToList();
        }

        public List<AvatorEntry> GetAvatorList()
        {
            return PetitClient.GetAvatorList().OrderBy(v => v.ProdName).ThenBy(v => v.DisplayIndex).ThenBy(v => v.cid).ToList();
        }

        /// <summary>
        /// Aliases are excluded. Entries are added in the sorted order, and a duplicate cid would
        /// make ToDictionary throw.
        /// </summary>
        public Dictionary<int, string> GetAvatorList2()
        {
            return PetitClient.GetAvatorList().Where(v => !v.IsAlias).OrderBy(v => v.ProdName).ThenBy(v => v.DisplayIndex).ThenBy(v => v.cid).ToDictionary(k => k.cid, v => v.AvatorName);
        }

        /// <summary>
        /// Includes aliases, and each value holds the name, product and platform as strings.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> GetAvatorList2d()
        {
            return PetitClient.GetAvatorList().OrderBy(v => v.ProdName).ThenBy(v => v.DisplayIndex).ThenBy(v => v.cid).ToDictionary(k => k.cid, v => new Dictionary<string, string>() { { "name", v.AvatorName }, { "prod", v.ProdName }, { "platform", v.Platform.ToString() } });
        }
        /// <summary>
        /// Same as GetAvatorList2d plus "isalias", written with bool.ToString as "True" or "False".
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> GetAvatorList2o()
        {
            return PetitClient.GetAvatorList().OrderBy(v => v.ProdName).ThenBy(v => v.DisplayIndex).ThenBy(v => v.cid).ToDictionary(k => k.cid, v => new Dictionary<string, string>() { { "name", v.AvatorName }, { "prod", v.ProdName }, { "platform", v.Platform.ToString() }, { "isalias", v.IsAlias.ToString() } });
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(int cid)
        {
            int cidReal = ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
            return PetitClient.GetDefaultParams2(cidReal);
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetCurrentParams2(int cid)
        {
            int cidReal = ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
            return PetitClient.GetCurrentParams2(cidReal);
        }

        /// <summary>
        /// The avatar is selected before its effects and emotions are reset.
        /// </summary>
        public void ResetParams2(int cid)
        {
            int cidReal = ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
            PetitClient.SetAvator(cidReal);
            PetitClient.ResetEffect(cidReal);
            PetitClient.ResetEmotion(cidReal);
        }

        public Dictionary<int, string> GetPlaydeviceList(int cid)
        {
            int cidReal = ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
            return PetitClient.GetPlaydeviceDic(cidReal);
        }
        public void SetPlaydevice(int cid, string devName)
        {
            int cidReal = ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
            PetitClient.SetPlaydeviceName(cidReal, devName);
        }
        public void SetPlaydevice(int cid, int devIdx)
        {
            int cidReal = ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
            PetitClient.SetPlaydeviceIndex(cidReal, devIdx);
        }

        /// <summary>
        /// Effect keys must parse to an EnumVoiceEffect member name. Keys that fail to parse, and
        /// emotion keys the driver rejects, are skipped without notice.
        /// </summary>
        private void SetParams(ScEventArgs e)
        {
            int cidReal = ReplaceCidMap.ContainsKey(e.cid) ? ReplaceCidMap[e.cid] : e.cid;
            if (e.effect != null)
            {
                // Each effect is set on its own, so one that fails skips none of the others.
                foreach (KeyValuePair<string, decimal> kvp in e.effect)
                {
                    try
                    {
                        PetitClient.SetEffect(cidReal, (EnumVoiceEffect)Enum.Parse(typeof(EnumVoiceEffect), kvp.Key), kvp.Value);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            if (e.emotion != null)
            {
                foreach (KeyValuePair<string, decimal> kvp in e.emotion)
                {
                    try
                    {
                        PetitClient.SetEmotion(cidReal, kvp.Key, kvp.Value);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Returns the value from PetitClient.Talk, or 0.0 when the file is written by Save, since
        /// cursec is only assigned on the talking paths. talkTexts takes priority over talkText
        /// whenever it is non-null.
        /// </summary>
        public double Talk(object sender, ScEventArgs e)
        {
            double cursec = 0.0;
            int cidReal = ReplaceCidMap.ContainsKey(e.cid) ? ReplaceCidMap[e.cid] : e.cid;
            SetParams(e);
            if (string.IsNullOrEmpty(e.filePath))
            {
                if (e.talkTexts != null)
                {
                    cursec = PetitClient.Talk(cidReal, e.talkTexts);
                }
                else
                {
                    cursec = PetitClient.Talk(cidReal, e.talkText);
                }
            }
            else
            {
                if (MMDeviceCapture)
                {
                    // Capture starts before speech so the start of playback is recorded, and the
                    // finally block stops it even if Talk throws.
                    CapCtrl.StartCapture(e.filePath);
                    try
                    {
                        if (e.talkTexts != null)
                        {
                            cursec = PetitClient.Talk(cidReal, e.talkTexts);
                        }
                        else
                        {
                            cursec = PetitClient.Talk(cidReal, e.talkText);
                        }
                    }
                    finally
                    {
                        CapCtrl.StopCapture();
                    }
                }
                else
                {
                    if (e.talkTexts != null)
                    {
                        PetitClient.Save(cidReal, e.talkTexts, e.filePath);
                    }
                    else
                    {
                        PetitClient.Save(cidReal, e.talkText, e.filePath);
                    }
                }
            }
            // Runs only after a normal return; an exception from talking or saving skips the
            // reset.
            if (ResetParamAfterPlay)
            {
                PetitClient.ResetEffect(cidReal);
                PetitClient.ResetEmotion(cidReal);
            }
            return cursec;
        }

        /// <summary>
        /// Applies parameters and starts speech without capture, file output or a parameter reset
        /// afterwards.
        /// </summary>
        public void TalkAsync(object sender, ScEventArgs e)
        {
            int cidReal = ReplaceCidMap.ContainsKey(e.cid) ? ReplaceCidMap[e.cid] : e.cid;
            SetParams(e);
            if (e.talkTexts != null)
            {
                PetitClient.TalkAsync(cidReal, e.talkTexts);
            }
            else
            {
                PetitClient.TalkAsync(cidReal, e.talkText);
            }
        }

        /// <summary>
        /// Exposes the same mapping used by every cid-taking method, so callers can see which cid
        /// will really be used.
        /// </summary>
        public int CheckCid(int cid)
        {
            return ReplaceCidMap.ContainsKey(cid) ? ReplaceCidMap[cid] : cid;
        }

        /// <summary>
        /// Each call builds a new WebProxy and overwrites WebCtrl without closing any previous one.
        /// </summary>
        public void WebGateOpen(string[] args, bool Log = false)
        {
            WebCtrl = new WebProxy(args);
            WebCtrl.ViewLog = Log;
            WebCtrl.OnMessage += MessageLog;
            WebCtrl.Open();
        }

        public void WebGateClose()
        {
            if (WebCtrl != null)
            {
                WebCtrl.Close();
            }
        }
    }

    /// <summary>
    /// Carries a cid and message text from the listener, driver client or web proxy up to OnMessage
    /// subscribers.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public int cid;
        public string message;
        public MessageEventArgs(int cid, string mes)
        {
            this.cid = cid;
            message = mes;
        }
    }
}
