/*
 * Starts a 32-bit and a 64-bit gate executable from this assembly's folder and sends speech,
 * effect, emotion, play-device and parameter requests to them over WCF named pipes. Open starts
 * both processes and watches for their exit. ScanDevice then gives each side its own boot-device
 * flags plus the shared Lookup table, and builds Avators from both sides' character lists, keyed
 * by cid. The per-character methods look the cid up in Avators and use its Platform, 32 or 64, to
 * choose a pipe, so ScanDevice must have run first; until then Avators is null. Each request
 * builds a new ChannelFactory, makes one call and closes the factory. If either process exits
 * while events are enabled, Close kills both and OnGateCrash is raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using ScApplicationBus;
using PetitGate;
using ScDriver;

namespace ScFunctions
{
    /// <summary>
    /// PetitGateとのプロキシーポイント
    /// </summary>
    public class PetitGateAPIClient
    {
        /// <summary>
        /// IPetitGateObjectで異常が発生したときのデリゲート
        /// </summary>
        /// <param name="e"></param>
        public delegate void CallEventHandlerMessage(MessageEventArgs e);

        /// <summary>
        /// ApiEntryが閉じられる時に呼ばれるデリゲート用イベント
        /// </summary>
        public event EventHandler OnClosing;

        /// <summary>
        /// ApiEntryが閉じられた後に呼ばれるデリゲート用イベント
        /// </summary>
        public event EventHandler OnClosed;

        /// <summary>
        /// IPetitGateObjectで異常が発生したときのデリゲート用イベント
        /// </summary>
        public event CallEventHandlerMessage OnMessage;

        /// <summary>
        /// IPetitGateObjectで異常が発生したときのデリゲート用イベント
        /// </summary>
        public event CallEventHandlerMessage OnGateCrash;

        /// <summary>
        /// 32bit側の本体パス
        /// </summary>
        private string baseaddr32 = "net.pipe://localhost/SelveFen/PetitGate32/ApiEntry";

        /// <summary>
        /// 64bit側の本体パス
        /// </summary>
        private string baseaddr64 = "net.pipe://localhost/SelveFen/PetitGate64/ApiEntry";

        /// <summary>
        /// 32bit側の本体
        /// </summary>
        private string GateExe32 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PetitGate32w.exe");

        /// <summary>
        /// 64bit側の本体
        /// </summary>
        private string GateExe64 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PetitGate64w.exe");

        /// <summary>
        /// 32bit側プロセス
        /// </summary>
        private Process Proc32 = new Process();

        /// <summary>
        /// 64bit側プロセス
        /// </summary>
        private Process Proc64 = new Process();

        /// <summary>
        /// 32bit側で使用する起動時デバイス指定用リスト
        /// </summary>
        private Dictionary<EnumScDriver, bool> BootDeviceList32 = new Dictionary<EnumScDriver, bool>
        {
            { EnumScDriver.GTALK001,   false},  { EnumScDriver.GTALK004,    false},  { EnumScDriver.GFREE001,     false},  { EnumScDriver.GFREE002,   false},  { EnumScDriver.GFREE004,  false},  { EnumScDriver.GFREE005, false},  { EnumScDriver.GFREE006, false},  { EnumScDriver.GFREE009,   false},  { EnumScDriver.GFREE011, false }
        };

        /// <summary>
        /// 64bit側で使用する起動時デバイス指定用リスト
        /// </summary>
        private Dictionary<EnumScDriver, bool> BootDeviceList64 = new Dictionary<EnumScDriver, bool>
        {
            { EnumScDriver.GTALK002,   false}, { EnumScDriver.GTALK004,    false}, { EnumScDriver.GAHS0061000001,false}, { EnumScDriver.GFREE001,   false}, {EnumScDriver.GFREE008,  false}, { EnumScDriver.GFREE009,  false}, {EnumScDriver.GSOFT098001,false}, {EnumScDriver.GFREE010, false}, { EnumScDriver.GFREE011, false }, {EnumScDriver.GFREE012, false}, { EnumScDriver.GFREE013, false}, { EnumScDriver.GFREE014, false}, { EnumScDriver.GFREE015, false}, { EnumScDriver.GAHS0061000003, false}
        };

        /// <summary>
        /// Avetorの辞書データ。
        /// </summary>
        private Dictionary<int, AvatorEntry> Avators;

        /// <summary>
        /// Avatorの辞書データ。同期受信用
        /// </summary>
        private Dictionary<string, ScProdAvator2Driver[]> Lookup;

        /// <summary>
        /// コンストラクター
        /// </summary>
        /// <param name="lookups"></param>
        public PetitGateAPIClient(Dictionary<string, ScProdAvator2Driver[]> lookups)
        {
            // The caller's dictionary is stored by reference, and ScanDevice later hands this same
            // instance to both gates. Nothing else is set up here: no process is started, and
            // Avators stays null until the first ScanDevice.
            Lookup = lookups;
        }

        /// <summary>
        /// デストラクタ―
        /// </summary>
        ~PetitGateAPIClient()
        {
        }

        /// <summary>
        /// ゲートを開く。
        /// </summary>
        public void Open()
        {
            // Handlers are attached before either process starts so that an early exit of a helper
            // is still reported; detached first, so that an Open after a crash attaches them once.
            Proc32.Exited -= new EventHandler(Exit_Process32);
            Proc64.Exited -= new EventHandler(Exit_Process64);
            Proc32.Exited += new EventHandler(Exit_Process32);
            Proc64.Exited += new EventHandler(Exit_Process64);

            // Process.Exited is raised only while EnableRaisingEvents is true. Close sets it back
            // to false, so Open must turn it on again every time the gates are restarted.
            Proc32.EnableRaisingEvents = true;
            Proc64.EnableRaisingEvents = true;

            // The 32-bit side is started first. If Start throws, for example because the
            // executable is not beside the assembly, the exception leaves Open and Boot64 is never
            // reached.
            Boot32();
            Boot64();
            //プロセスの起動を待つ。デバイスの状態検査実行
            System.Threading.Thread.Sleep(2000);
        }

        /// <summary>
        /// ゲートを閉じる。
        /// </summary>
        public void Close()
        {
            //クローズイベントを発行
            OnClosing?.Invoke(this, new EventArgs());

            // Events are turned off before Kill, so a deliberate shutdown does not reach
            // Exit_Process32 or Exit_Process64. Those handlers would call Close again and raise
            // OnGateCrash.
            Proc32.EnableRaisingEvents = false;
            Proc64.EnableRaisingEvents = false;

            // Each Kill has its own try, so a throw on the 32-bit side still lets the 64-bit side
            // be killed. Kill throws for a process that has already exited or was never started.
            // The stop message is sent only when Kill returns normally.
            try
            {
                Proc32?.Kill();
                OnMessage?.Invoke(new MessageEventArgs(0, $"PetitGate32が停止した。"));
            }
            catch
            {
                ;
            }

            try
            {
                Proc64?.Kill();
                OnMessage?.Invoke(new MessageEventArgs(0, $"PetitGate64が停止した。"));
            }
            catch
            {
                ;
            }

            //クローズしたイベントを発行
            OnClosed?.Invoke(this, new EventArgs());

        }

        /// <summary>
        /// 起動時デバイススキャン指定を出力
        /// </summary>
        /// <param name="drv"></param>
        /// <param name="sw"></param>
        public void SetBootDevice(EnumScDriver drv, bool sw)
        {
            // A driver can be in both lists; GTALK004, GFREE001, GFREE009 and GFREE011 are.
            // SetBootDevice(GFREE001, true) sets both entries, GFREE002 only the 32-bit one, and a
            // driver in neither list is ignored. The flags start as false and reach the gates only
            // when ScanDevice passes these dictionaries on.
            if(BootDeviceList32.ContainsKey(drv)){
                BootDeviceList32[drv] = sw;
            }

            if (BootDeviceList64.ContainsKey(drv))
            {
                BootDeviceList64[drv] = sw;
            }
        }

        /// <summary>
        /// キャラリストを取得
        /// </summary>
        public void ScanDevice()
        {
            // Both gates are scanned one after the other on the calling thread. The start and end
            // messages go out even if both scans fail.
            OnMessage?.Invoke(new MessageEventArgs(0, $"製品スキャン実行中。"));
            //32側を開き、デバイスのスキャンを実施
            try
            {
                // The 32-bit side gets BootDeviceList32 and the 64-bit side gets BootDeviceList64,
                // but both receive the same Lookup instance.
                ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                IPetitGateObject petit = CreateIPetitGate32(cf32);
                petit.ScanDevice(BootDeviceList32, Lookup);
                cf32.Close();
            }
            catch(Exception ex)
            {
                // A failure on the 32-bit side is only reported through OnMessage, so the 64-bit
                // scan below still runs.
                OnMessage?.Invoke(new MessageEventArgs(0, ex.Message));
            }

            //64側を開き、デバイスのスキャンを実施
            try
            {
                ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                IPetitGateObject petit = CreateIPetitGate64(cf64);
                petit.ScanDevice(BootDeviceList64, Lookup);
                cf64.Close();
            }
            catch (Exception exp)
            {
                OnMessage?.Invoke(new MessageEventArgs(0, exp.Message));
            }

            // The avatar list is fetched after both scans and outside any try. If either gate
            // cannot be reached, the exception leaves ScanDevice and Avators keeps its earlier
            // value, which is null on the first scan. ToDictionary throws ArgumentException if the
            // two gates report the same cid.
            OnMessage?.Invoke(new MessageEventArgs(0, $"製品スキャンを終了した。"));
            //スキャンされた候補キャラを辞書データに記録しておく。Cidがキーになる。
            Avators = GetAvatorList().ToDictionary(k => k.cid, v => v);
        }

        /// <summary>
        /// 再生デバイスのリストを取得
        /// </summary>
        /// <param name="cid">キャラID</param>
        /// <returns></returns>
        public Dictionary<int, string> GetPlaydeviceDic(int cid)
        {
            // playDev stays null only when the cid is known but its Platform is neither 32 nor 64.
            Dictionary<int, string> playDev = null;

            //辞書データにCidがない場合は、空のリストを返す。
            if (Avators.ContainsKey(cid))
            {
                // Platform comes from the AvatorEntry the gate reported at the last ScanDevice. A
                // cid whose Platform matches neither case makes no call.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            // The braces give each case its own scope, which is why both cases can
                            // declare a local named petit.
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            playDev = petit.GetPlayDevices(cid);
                            // Closing the factory also closes the proxy channel made from it, so
                            // no pipe connection stays open between requests.
                            cf32.Close();
                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            playDev = petit.GetPlayDevices(cid);
                            cf64.Close();
                        }
                        break;
                }
            }
            else
            {
                playDev = new Dictionary<int, string>();
            }

            return playDev;
        }

        /// <summary>
        /// 再生デバイス名を指定した場合は、再生デバイス番号を再選択する
        /// 再生デバイス名を指定しない場合、保存済みの装置名により再生デバイスを再選択する
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="devName"></param>
        public void SetPlaydeviceName(int cid, string devName)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // devName is forwarded without any check. What counts as "no name given" is
                // decided by the gate.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.SetPlayDeviceName(cid, devName);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.SetPlayDeviceName(cid, devName);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 再生デバイス番号を指定して、再生デバイスを再選択する
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="devIdx"></param>
        public void SetPlaydeviceIndex(int cid, int devIdx)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // GetPlaydeviceDic returns int keys with device names; devIdx is forwarded as is,
                // with no range check against them.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.SetPlayDeviceIndex(cid, devIdx);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.SetPlayDeviceIndex(cid, devIdx);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// ログデータを取得する
        /// </summary>
        /// <returns></returns>
        public List<string> GetLogs()
        {
            // This does not use Avators, so it works before ScanDevice. The logs are joined 32-bit
            // side first, then 64-bit, with no try. If either gate is unreachable, the exception
            // reaches the caller and the lines already read are dropped.
            List<string> logs = new List<string>();
            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
            IPetitGateObject petit = CreateIPetitGate32(cf32);
            logs.AddRange(petit.GetLogs());
            cf32.Close();

            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
            petit = CreateIPetitGate64(cf64);
            logs.AddRange(petit.GetLogs());
            cf64.Close();

            return logs;
        }

        /// <summary>
        /// 指定のエフェクトを設定する。
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="effect"></param>
        /// <param name="val"></param>
        public void SetEffect(int cid, EnumVoiceEffect effect, decimal val)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // An unknown cid returns without any message, so the caller gets no sign that the
                // value was not sent.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.SetEffect(cid, effect, val);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.SetEffect(cid, effect, val);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 指定のエフェクトを取得する。
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="effect"></param>
        /// <returns></returns>
        public decimal GetEffect(int cid, EnumVoiceEffect effect)
        {
            // -1.0m is returned when the cid is unknown or its Platform matches neither case.
            // Otherwise the gate's value is returned unchanged, so the caller cannot tell a real
            // -1 from a miss.
            decimal val = -1.0m;
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            val = petit.GetEffect(cid, effect);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            val = petit.GetEffect(cid, effect);
                            cf64.Close();
                        }
                        break;
                }
            }

            return val;
        }

        /// <summary>
        /// 指定のエモーションを設定する。数値の範囲はデバイスにより異なる。
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="emotion"></param>
        /// <param name="val"></param>
        public void SetEmotion(int cid, string emotion, decimal val)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // emotion is a string name sent unchanged; this client keeps no list of valid
                // names or ranges.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.SetEmotion(cid, emotion, val);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.SetEmotion(cid, emotion, val);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 指定のエモーションを取得する。
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="emotion"></param>
        /// <returns></returns>
        public decimal GetEmotion(int cid, string emotion)
        {
            // Same fallback as GetEffect: -1.0m for an unknown cid or a Platform matching neither
            // case.
            decimal val = -1.0m;
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            val = petit.GetEmotion(cid, emotion);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            val = petit.GetEmotion(cid, emotion);
                            cf64.Close();
                        }
                        break;
                }
            }

            return val;
        }

        /// <summary>
        /// 指定のエフェクトを初期状態に戻す。
        /// </summary>
        /// <param name="cid"></param>
        public void ResetEffect(int cid)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // Only the cid is sent, with no effect kind, so the request names a character
                // rather than one effect.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.ResetEffect(cid);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.ResetEffect(cid);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// 指定のエモーションを初期状態に戻す。
        /// </summary>
        /// <param name="cid"></param>
        public void ResetEmotion(int cid)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // As with ResetEffect, only the cid goes to the gate.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.ResetEmotion(cid);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.ResetEmotion(cid);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// とりあえずアバター情報をセットしておく
        /// </summary>
        public void SetAvator(int cid)
        {
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                // The gate is told which cid to use. An unknown cid is ignored without a message,
                // like the other setters.
                switch (Avators[cid].Platform)
                {
                    case 32:
                        {
                            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                            IPetitGateObject petit = CreateIPetitGate32(cf32);
                            petit.SetAvator(cid);
                            cf32.Close();

                        }
                        break;
                    case 64:
                        {
                            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                            IPetitGateObject petit = CreateIPetitGate64(cf64);
                            petit.SetAvator(cid);
                            cf64.Close();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// ゲートAPIをたたいて合成モジュールを取得する。[7/5追加]
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="talkText"></param>
        /// <returns>ゲート側から返された数値</returns>
        public double Talk(int cid, string talkText)
        {

            // Only the empty string is caught here, returning 0 before the Avators lookup, so this
            // early return works even before ScanDevice. A null text goes on to the lookup and the
            // gate.
            if (talkText == "")
            {
                return 0;
            }

            // ms holds the gate's return value. It stays 0 when the cid is unknown or its Platform
            // matches neither case, the same result as for empty text.
            double ms = 0;
            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    // These cases have no braces and share the switch block's scope, so the two
                    // sides need different local names (petit32 and petit64).
                    case 32:
                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        IPetitGateObject petit32 = CreateIPetitGate32(cf32);
                        ms = petit32.Talk(cid, talkText);
                        cf32.Close();
                        break;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        IPetitGateObject petit64 = CreateIPetitGate64(cf64);
                        ms = petit64.Talk(cid, talkText);
                        cf64.Close();
                        break;

                }
            }

            return ms;
        }

        /// <summary>
        /// ゲートAPIをたたいて合成モジュールを取得する。[7/5追加]
        /// </summary>
        /// <param name="cid">キャラID</param>
        /// <param name="talkTexts">テキスト配列</param>
        /// <returns></returns>
        public double Talk(int cid, string[] talkTexts)
        {
            // A null or zero-length array returns 0 before the Avators lookup. Empty strings
            // inside a non-empty array are not checked and go to the gate.
            double ms = 0;
            //引数の確認
            if (talkTexts == null)
            {
                return ms;
            }

            if(talkTexts.Length == 0)
            {
                return ms;
            }

            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        IPetitGateObject petit32 = CreateIPetitGate32(cf32);
                        // Talk2 receives the whole array in one call, rather than one call per
                        // string.
                        ms = petit32.Talk2(cid, talkTexts);
                        cf32.Close();
                        break;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        IPetitGateObject petit64 = CreateIPetitGate64(cf64);
                        ms = petit64.Talk2(cid, talkTexts);
                        cf64.Close();
                        break;

                }
            }

            return ms;
        }

        /// <summary>
        /// ゲートAPIをたたいて合成モジュールを非同期取得する。
        /// </summary>
        /// <param name="cid">キャラクターID</param>
        /// <param name="talkText">トークテキスト</param>
        public void TalkAsync(int cid, string talkText)
        {
            // Same empty-string rule as Talk. There is no return value, so an unknown cid cannot
            // be told apart from a sent request.
            if (talkText == "")
            {
                return;
            }

            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        IPetitGateObject petit32 = CreateIPetitGate32(cf32);
                        // The proxy call is an ordinary blocking WCF call. The factory is closed
                        // as soon as the gate returns from it, and the 24-hour OperationTimeout
                        // set in CreateIPetitGate32 limits the wait.
                        petit32.TalkAsync(cid, talkText);
                        cf32.Close();
                        break;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        IPetitGateObject petit64 = CreateIPetitGate64(cf64);
                        petit64.TalkAsync(cid, talkText);
                        cf64.Close();
                        break;
                      
                }
            }
        }

        /// <summary>
        /// ゲートAPIをたたいて合成モジュールを非同期取得する。[7/5追加]
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="talkTexts"></param>
        public void TalkAsync(int cid, string[] talkTexts)
        {
            //引数の確認
            if (talkTexts == null)
            {
                // The array form checks null and zero length, but not empty strings inside.
                return;
            }

            if (talkTexts.Length == 0)
            {
                return;
            }

            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        IPetitGateObject petit32 = CreateIPetitGate32(cf32);
                        // TalkAsync2 gets the full array in one request.
                        petit32.TalkAsync2(cid, talkTexts);
                        cf32.Close();
                        break;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        IPetitGateObject petit64 = CreateIPetitGate64(cf64);
                        petit64.TalkAsync2(cid, talkTexts);
                        cf64.Close();
                        break;
                }
            }
        }

        /// <summary>
        /// ゲートAPIをたたいて合成モジュールを同期的にファイル保存する。
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="talkText"></param>
        /// <param name="filePath"></param>
        public void Save(int cid, string talkText, string filePath)
        {
            //引数の確認
            if (talkText == "")
            {
                // Only empty text is rejected. filePath is passed unchecked, and it is the gate
                // process that receives and uses it.
                return;
            }

            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        IPetitGateObject petit32 = CreateIPetitGate32(cf32);
                        // Save returns only after the gate answers the call, so the caller blocks
                        // until then.
                        petit32.Save(cid, talkText, filePath);
                        cf32.Close();
                        break;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        IPetitGateObject petit64 = CreateIPetitGate64(cf64);
                        petit64.Save(cid, talkText, filePath);
                        cf64.Close();
                        break;

                }
            }
        }

        /// <summary>
        /// ゲートAPIをたたいて合成モジュールを同期的にファイル保存する。
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="talkTexts"></param>
        /// <param name="filePath"></param>
        public void Save(int cid, string[] talkTexts, string filePath)
        {
            //引数の確認
            if (talkTexts == null)
            {
                return;
            }

            if (talkTexts.Length == 0)
            {
                return;
            }

            //辞書データにCidがない場合は、なにもせず終わる。
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:
                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        IPetitGateObject petit32 = CreateIPetitGate32(cf32);
                        // Save2 takes the whole array with one file path.
                        petit32.Save2(cid, talkTexts, filePath);
                        cf32.Close();
                        break;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        IPetitGateObject petit64 = CreateIPetitGate64(cf64);
                        petit64.Save2(cid, talkTexts, filePath);
                        cf64.Close();
                        break;
                }
            }
        }

        /// <summary>
        /// キャラクター一覧を取得する
        /// </summary>
        /// <returns></returns>
        public List<AvatorEntry> GetAvatorList()
        {
            // This does not read Avators, which lets ScanDevice call it to build that dictionary.
            // For each side, only the Value of every entry from AvatorListEntity is kept, with
            // 32-bit entries before 64-bit ones.
            List<AvatorEntry> avators = new List<AvatorEntry>();
            ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
            IPetitGateObject petit = CreateIPetitGate32(cf32);
            avators.AddRange(petit.AvatorListEntity().Select(r => r.Value).ToList());
            cf32.Close();

            // There is no try around either side, so an unreachable gate makes the whole call
            // throw and no partial list is returned.
            ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
            petit = CreateIPetitGate64(cf64);
            avators.AddRange(petit.AvatorListEntity().Select(r => r.Value).ToList());
            cf64.Close();

            return avators;
        }

        /// <summary>
        /// 初期パラメータを辞書データで取得
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(int cid)
        {
            // The gate's nested dictionary is returned as is. Only its three levels of string keys
            // down to a decimal are fixed by the type.
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:

                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> petitParams = CreateIPetitGate32(cf32).TakeDefaultParam2(cid);
                        cf32.Close();

                        return petitParams;
                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        // petitParams is declared in the 32 case, but C# scopes it to the whole
                        // switch block, so the 64 case assigns it without a new declaration.
                        petitParams = CreateIPetitGate64(cf64).TakeDefaultParam2(cid);
                        cf64.Close();

                        return petitParams;
                }
            }

            // Used when the cid is unknown or its Platform matches neither case. The caller gets a
            // new empty dictionary, never null.
            return new Dictionary<string, Dictionary<string, Dictionary<string, decimal>>>();
        }

        /// <summary>
        /// 現在設定中のパラメータを辞書データで取得
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetCurrentParams2(int cid)
        {
            // Same routing as GetDefaultParams2, but it asks for the values now in force rather
            // than the starting ones.
            if (Avators.ContainsKey(cid))
            {
                switch (Avators[cid].Platform)
                {
                    case 32:

                        ChannelFactory<IPetitGateObject> cf32 = CreateWCFChannel32();
                        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> petitParams = CreateIPetitGate32(cf32).TakeCurrentParam2(cid);
                        cf32.Close();

                        return petitParams;

                    case 64:
                        ChannelFactory<IPetitGateObject> cf64 = CreateWCFChannel64();
                        petitParams = CreateIPetitGate64(cf64).TakeCurrentParam2(cid);
                        cf64.Close();

                        return petitParams;
                }
            }

            // As in GetDefaultParams2, a miss gives a new empty dictionary.
            return new Dictionary<string, Dictionary<string, Dictionary<string, decimal>>>();
        }

        /// <summary>
        /// 32側を起動
        /// </summary>
        private void Boot32()
        {
            // The gates are started from the folder this assembly is in, whatever the working
            // directory.
            Proc32.StartInfo.FileName = GateExe32;
            Proc32.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Start runs on the Process object held in Proc32, so the Exited handler and
            // EnableRaisingEvents set in Open apply to this run.
            Proc32.Start();
            // The message reports only the launch. Avators still holds the last scan's data, or
            // null, until ScanDevice runs again.
            OnMessage?.Invoke(new MessageEventArgs(0, $"PetitGate32起動実施。製品スキャンが必要。"));
       }

        /// <summary>
        /// 64側を起動
        /// </summary>
        private void Boot64()
        {
            // Same as Boot32, for the 64-bit executable and Proc64.
            Proc64.StartInfo.FileName = GateExe64;
            Proc64.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            Proc64.Start();
            OnMessage?.Invoke(new MessageEventArgs(0, $"PetitGate64起動実施。製品スキャンが必要。"));
        }

        /// <summary>
        /// Api対応WindownActionクラスのインスタンスを作る
        /// </summary>
        /// <returns></returns>
        private IPetitGateObject CreateIPetitGate32(ChannelFactory<IPetitGateObject> cf32)
        {
            // CreateChannel opens the factory if it is not open yet, and that Opened state is what
            // the wait below polls for.
            IPetitGateObject ret = cf32.CreateChannel();

            //IContextChannelのDefaultは１分　非同期で動かすなら、タイムアウトを２４時間にしておく
            (ret as IContextChannel).OperationTimeout = new TimeSpan(24, 0, 0);

            //接続が開通するまで待つ
            while (cf32.State != CommunicationState.Opened)
            {
                // The caller blocks until the factory reports Opened, checked every 10 ms with no
                // time limit.
                System.Threading.Thread.Sleep(10);
            }

            return ret;
        }

        /// <summary>
        /// Api対応WindownActionクラスのインスタンスを作る
        /// </summary>
        /// <returns></returns>
        private IPetitGateObject CreateIPetitGate64(ChannelFactory<IPetitGateObject> cf64)
        {
            // Same as CreateIPetitGate32; only the factory passed in differs.
            IPetitGateObject ret = cf64.CreateChannel();

            //IContextChannelのDefaultは１分　非同期で動かすなら、タイムアウトを２４時間にしておく
            (ret as IContextChannel).OperationTimeout = new TimeSpan(24, 0, 0);

            //接続が開通するまで待つ
            while (cf64.State != CommunicationState.Opened)
            {
                // Same 10 ms polling wait as on the 32-bit side.
                System.Threading.Thread.Sleep(10);
            }

            return ret;
        }

        /// <summary>
        /// Gate32貸し出しの用意
        /// </summary>
        /// <returns>プロキシの戻り</returns>
        private ChannelFactory<IPetitGateObject> CreateWCFChannel32()
        {
            // A new NetNamedPipeBinding with default settings is built for every request. Only the
            // endpoint address differs between the two sides.
            ChannelFactory<IPetitGateObject> cf32 = new ChannelFactory<IPetitGateObject>(
                new NetNamedPipeBinding(),
                new EndpointAddress(baseaddr32)
            );

            //まって接続
            while (cf32.State != CommunicationState.Created)
            {
                System.Threading.Thread.Sleep(10);
            }
            return cf32;
        }

        /// <summary>
        /// Gate64貸し出しの用意
        /// </summary>
        /// <returns>プロキシ</returns>
        private ChannelFactory<IPetitGateObject> CreateWCFChannel64()
        {
            // Same as CreateWCFChannel32, except that it targets baseaddr64.
            ChannelFactory<IPetitGateObject> cf64 = new ChannelFactory<IPetitGateObject>(
                new NetNamedPipeBinding(),
                new EndpointAddress(baseaddr64)
            );

            //まって接続
            while (cf64.State != CommunicationState.Created)
            {
                System.Threading.Thread.Sleep(10);
            }
            return cf64;
        }

        /// <summary>
        /// 32Bit側のプロセスが終了した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Exit_Process32(object sender, EventArgs e)
        {
            // No SynchronizingObject is set on the Process, so Exited runs on a thread-pool
            // thread. The OnMessage, OnClosing, OnClosed and OnGateCrash handlers therefore run
            // off the caller's thread.
            OnMessage?.Invoke(new MessageEventArgs(0, $"PetitGate32が停止された。PetitGate64も再起動が必要。"));
            // Close turns off EnableRaisingEvents for both processes before killing them. Killing
            // the other side therefore does not raise a second exit through Exit_Process64.
            Close();
            // OnGateCrash is raised after Close has raised OnClosing and OnClosed. A handler that
            // calls Open restarts both gates with fresh handlers, and then needs ScanDevice again
            // before per-character calls.
            OnGateCrash?.Invoke(new MessageEventArgs(0, $"再起動指示実施。"));
        }

        /// <summary>
        /// 64Bit側のプロセスが終了した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void Exit_Process64(object sender, EventArgs e)
        {
            // Same sequence as Exit_Process32, for the 64-bit side. Close also kills the 32-bit
            // gate.
            OnMessage?.Invoke(new MessageEventArgs(0, $"PetitGate64が停止された。PetitGate32も再起動が必要。"));
            Close();
            // As on the 32-bit side, the restart request comes last, after Close has returned.
            OnGateCrash?.Invoke(new MessageEventArgs(0, $"再起動指示実施。"));
        }
    }
}
