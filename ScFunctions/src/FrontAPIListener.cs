/*
 * Hosts the WCF service on a named pipe and passes each incoming call on to the application. A
 * client call reaches the singleton ScAPIs, which raises its OnWCF event. The constructor
 * subscribes this class's methods to those events, and each method raises the matching public
 * event below. The handler the application attached there produces the result, which goes back to
 * the client the same way. Construction builds the host but does not open it, so HostOpen must
 * follow once the application's handlers are attached. If the host faults, FaultedMessage tears it
 * down and opens a fresh one on the same address.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Diagnostics;

namespace ScFunctions
{
    /// <summary>
    /// FronAPIへのWCF接続とふるまいを制御する
    /// </summary>
    public class FrontAPIListener
    {
        /// <summary>
        /// 利用WCFチャネルの定義
        /// </summary>
        NetNamedPipeBinding Binding;

        /// <summary>
        /// API本体定義
        /// </summary>
        ScAPIs ScApi;

        /// <summary>
        /// WCFホスト定義
        /// </summary>
        ServiceHost Host;

        /// <summary>
        /// 外部呼び出しのためのWCFダウンストリームイベント呼び出しを仕込む
        /// </summary>
        public event EventHandlerAPI0a OnGetParams2;
        /// <summary>
        /// With no subscriber, the pass-through methods return null for reference results. Talk and
        /// CheckCid instead cast that null to a value type, which throws InvalidOperationException,
        /// so their handlers must be attached before clients call.
        /// </summary>
        public event EventHandlerAPI0a OnGetCurrentParams2;
        public event EventHandlerAPI0b OnResetParams2;
        public event EventHandlerAPI1 OnAvatorList;
        public event EventHandlerAPI1c OnAvatorList2;
        public event EventHandlerAPI1c OnAvatorListDetail2;
        public event EventHandlerAPI2 OnVersion;
        public event EventHandlerAPI0c OnProductScan;
        public event EventHandlerAPI0c OnBootHttpService;
        public event EventHandlerAPI9 OnTalk;
        public event EventHandlerAPI9a OnTalkAsync;
        public event EventHandlerAPI20 OnMessage;
        public event EventHandlerAPI0d OnCheckCid;
        public event EventHandlerAPI0c OnShutdownService;

        /// <summary>
        /// コンストラクタでいつもの接続設定
        /// Binding定義＞WCF用API定義＞Host定義＞Open
        /// エンドポイントは固定の名前付きパイプ接続
        /// </summary>
        public FrontAPIListener()
        {
            /// <summary>
            /// WCF用APIを定義
            /// </summary>
            this.ScApi = new ScAPIs();

            /// <summary>
            /// WCF用APIのUpstreamイベントハンドラを設定
            /// </summary>
            this.ScApi.OnWCFVersion += Version;
            // Every subscription goes to the one ScAPIs object that HostInit hands to ServiceHost.
            // HostInit reuses this.ScApi rather than making a new one, so this wiring survives
            // FaultedMessage rebuilding the host.
            this.ScApi.OnWCFProductScan += ProductScan;
            this.ScApi.OnWCFBootHttpService += BootHttpService;
            this.ScApi.OnWCFAvatorList += AvatorList;
            this.ScApi.OnWCFAvatorList2 += AvatorList2;
            this.ScApi.OnWCFAvatorListDetail2 += AvatorListDetail2;
            this.ScApi.OnWCFGetParams2 += GetAvatorParams2;
            this.ScApi.OnWCFGetCurrentParams2 += GetAvatorParams_current2;
            this.ScApi.OnWCFResetParams2 += ResetParams2;
            this.ScApi.OnWCFTalk += Talk;
            this.ScApi.OnWCFTalkAsync += TalkAsync;
            this.ScApi.OnWCFCheckCid += CheckCid;
            this.ScApi.OnWCFShutdown += ShutdownService;

            /// <summary>
            /// WCFホストを初期化する
            /// </summary>
            this.HostInit();
        }

        /// <summary>
        /// WCFホストをオープンする
        /// </summary>
        public void HostOpen()
        {
            // Called by the application after construction. FaultedMessage also calls it on the
            // replacement host that HostInit builds.
            this.Host.Open();
        }

        /// <summary>
        /// WCFホストをクローズする
        /// </summary>
        public void HostClose()
        {
            // The handler is removed first so that the discarded host no longer calls back into
            // this listener once HostInit replaces it.
            this.Host.Faulted -= this.FaultedMessage;
            // A faulted host can't be closed, only aborted.
            if (this.Host.State == CommunicationState.Faulted)
            {
                this.Host.Abort();
            }
            else
            {
                this.Host.Close();
            }
        }

        /// <summary>
        /// WCFホストの初期化
        /// </summary>
        private void HostInit()
        {
            // Each call replaces the binding, host and endpoint references, so the old host must
            // be closed first, as FaultedMessage does. Passing ScApi as an object makes it the
            // singleton service, which WCF accepts because ScAPIs declares
            // InstanceContextMode.Single. The relative name ApiEntry is appended to the pipe base
            // address.
            this.Binding = new NetNamedPipeBinding();

            /// <summary>
            /// WCFホストを定義
            /// </summary>
            this.Host = new ServiceHost(
                this.ScApi,
                new Uri("net.pipe://localhost/EchoSeika/CentralGate"));

            /// <summary>
            /// WCFリスナが停止したときのハンドラを登録
            /// </summary>
            this.Host.Faulted += this.FaultedMessage;

            /// <summary>
            /// WCFホストのエンドポイントを設定
            /// </summary>
            this.Host.AddServiceEndpoint(typeof(IScAPIs), this.Binding, "ApiEntry");
        }

        private void RunAs(string sel)
        {
            Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo();
            proc.StartInfo.FileName = "PetitRunas";
            proc.StartInfo.Arguments = sel;
            proc.Start();
        }

        /// <summary>
        /// WCFリスナが停止したときのハンドラ
        /// </summary>
        private void FaultedMessage(object sender, EventArgs e)
        {
            // Recovery runs in a fixed order: HostClose aborts the faulted host, HostInit builds a
            // new one with this handler attached again, and HostOpen starts listening. If HostOpen
            // throws, the closing message is not sent.
            this.OnMessage?.Invoke(new MessageEventArgs(0, "WCFリスナに問題が発生した。"));
            this.HostClose();
            this.HostInit();
            this.HostOpen();
            this.OnMessage?.Invoke(new MessageEventArgs(0, "WCFリスナ初期化を実施した。"));
        }

        /// <summary>
        /// APIを通した呼び出しメソッドを設定
        /// Call-through方式なので、Main側のイベントをここから呼び出しPassThrough戦略
        /// </summary>
        public delegate  Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> EventHandlerAPI0(
            object sender, ScEventArgs e);

        /// <summary>
        /// These delegates repeat the shapes of those in ScAPIs, so this class's methods can be
        /// subscribed to the ScAPIs events; cid is passed through untouched.
        /// </summary>
        public delegate Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> EventHandlerAPI0a(
            int cid);

        public delegate void EventHandlerAPI0b(
            int cid);

        public delegate void EventHandlerAPI0c(
            );

        public delegate int EventHandlerAPI0d(
            int cid);

        public  Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetAvatorParams2(
            int cid)
        {
            // Returns the handler's three-level dictionary as it is, or null when nobody
            // subscribed. The current-parameter variant below behaves the same way.
            return this.OnGetParams2?.Invoke(cid);
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetAvatorParams_current2(
            int cid)
        {
            return this.OnGetCurrentParams2?.Invoke(cid);
        }

        public void ResetParams2(int cid)
        {
            this.OnResetParams2?.Invoke(cid);
        }

        public delegate Dictionary<int, string> EventHandlerAPI1();

        public delegate List<Avator> EventHandlerAPI1b();

        public delegate Dictionary<int, Dictionary<string, string>> EventHandlerAPI1c();

        public Dictionary<int, string> AvatorList()
        {
            return this.OnAvatorList?.Invoke();
        }

        public Dictionary<int, Dictionary<string, string>> AvatorList2()
        {
            return this.OnAvatorList2?.Invoke();
        }

        public Dictionary<int, Dictionary<string, string>> AvatorListDetail2()
        {
            return this.OnAvatorListDetail2?.Invoke();
        }

        public delegate string EventHandlerAPI2();

        public string Version()
        {
            return this.OnVersion?.Invoke();
        }

        public delegate void EventHandlerAPI20(MessageEventArgs e);

        public void ProductScan()
        {
            // ProductScan, BootHttpService and ShutdownService catch any exception from their
            // handler and report its message through OnMessage with code 0, so the service call
            // completes normally. The other pass-through methods let handler exceptions travel
            // back through ScAPIs to the caller.
            try
            {
                this.OnProductScan?.Invoke();
            }
            catch (Exception ex)
            {
                this.OnMessage?.Invoke(new MessageEventArgs(0, ex.Message));
            }
        }

        public void BootHttpService()
        {
            try
            {
                this.OnBootHttpService?.Invoke();
            }
            catch (Exception ex)
            {
                this.OnMessage?.Invoke(new MessageEventArgs(0, ex.Message));
            }
        }

        public delegate double EventHandlerAPI9(
            object sender, ScEventArgs e);

        public delegate void EventHandlerAPI9a(
            object sender, ScEventArgs e);

        public double Talk(
            object sender, ScEventArgs e)
        {
            // The sender handed to OnTalk is this listener, not the ScAPIs object that raised the
            // WCF event. The double comes straight from the handler.
            return (double)this.OnTalk?.Invoke(this, e);
        }

        public void TalkAsync(
            object sender, ScEventArgs e)
        {
            this.OnTalkAsync?.Invoke(this, e);
        }

        public int CheckCid(int cid)
        {
            return (int)this.OnCheckCid?.Invoke(cid);
        }

        public void ShutdownService()
        {
            try
            {
                this.OnShutdownService?.Invoke();
            }
            catch (Exception ex)
            {
                this.OnMessage?.Invoke(new MessageEventArgs(0, ex.Message));
            }
        }
    }
}
