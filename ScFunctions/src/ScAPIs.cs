/*
 * Implements the IScAPIs contract that WCF clients call and turns each call into one of its OnWCF
 * events, which FrontAPIListener subscribes to. The ServiceBehavior makes one instance serve every
 * client and handle one call at a time, so a slow handler delays all other callers. The speech
 * methods pack their parameters into a fresh ScEventArgs. Talk, Talk2, Save and Save2 all raise
 * OnWCFTalk, while TalkAsync and TalkAsync2 raise OnWCFTalkAsync with an empty path. Handler
 * results go back to the client unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Windows.Forms;

namespace ScFunctions
{
    /// <summary>
    /// FrontAPIの本体
    /// WCFからの公開制御とコール・スルーイベントの定義を行う
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    public class ScAPIs : IScAPIs
    {
        /// <summary>
        /// SAPIを経由したコードを呼び出すためのイベントを定義
        /// コールバックの形にしないといけないためデリゲートを
        /// 別途定義している
        /// </summary>
        public event EventHandlerAPI0a OnWCFGetParams2;
        /// <summary>
        /// Events are raised with the null-conditional operator, so an unsubscribed event yields
        /// null for reference results and does nothing for void ones.
        /// </summary>
        public event EventHandlerAPI0a OnWCFGetCurrentParams2;
        public event EventHandlerAPI0b OnWCFResetParams2;
        public event EventHandlerAPI1 OnWCFAvatorList;
        public event EventHandlerAPI1c OnWCFAvatorList2;
        public event EventHandlerAPI1c OnWCFAvatorListDetail2;
        public event EventHandlerAPI2 OnWCFVersion;
        public event EventHandlerAPI0c OnWCFProductScan;
        public event EventHandlerAPI0c OnWCFBootHttpService;
        public event EventHandlerAPI9a OnWCFTalk;
        public event EventHandlerAPI9b OnWCFTalkAsync;
        public event EventHandlerAPI9 OnWCFSave;
        public event EventHandlerAPI0d OnWCFCheckCid;
        public event EventHandlerAPI0c OnWCFShutdown;

        /// <summary>
        /// APIを通した呼び出しメソッドを設定
        /// Call-through方式なので、Main側のイベントをここから呼び出しPassThrough戦略
        /// </summary>
        public delegate Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> EventHandlerAPI0(
            object sender, ScEventArgs e);

        /// <summary>
        /// These delegate types are nested here, and FrontAPIListener declares its own copies. Its
        /// methods still fit these events because method-group conversion only needs matching
        /// parameter and return types.
        /// </summary>
        public delegate Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> EventHandlerAPI0a(
            int cid);

        public delegate void EventHandlerAPI0b(
            int cid);

        public delegate void EventHandlerAPI0c(
        );

        public delegate int EventHandlerAPI0d(
            int cid);

        /// <summary>
        /// WCFのインターフェイスに合わせたメソッドで
        /// APIにPassThurしている
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(
            int cid)
        {
            // GetDefaultParams2 raises the event named OnWCFGetParams2, which FrontAPIListener
            // hooks to GetAvatorParams2. Both parameter getters return the handler's nested
            // dictionary unchanged.
            return this.OnWCFGetParams2?.Invoke(cid);
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetCurrentParams2(
            int cid)
        {
            return this.OnWCFGetCurrentParams2?.Invoke(cid);
        }

        public void ResetParams2(int cid)
        {
            this.OnWCFResetParams2?.Invoke(cid);
        }

        public delegate Dictionary<int, string> EventHandlerAPI1();

        public delegate List<Avator> EventHandlerAPI1b();

        public delegate Dictionary<int, Dictionary<string, string>> EventHandlerAPI1c();

        public Dictionary<int, string> AvatorList()
        {
            return this.OnWCFAvatorList?.Invoke();
        }

        public Dictionary<int, Dictionary<string, string>> AvatorList2()
        {
            return this.OnWCFAvatorList2?.Invoke();
        }

        public Dictionary<int, Dictionary<string, string>> AvatorListDetail2()
        {
            return this.OnWCFAvatorListDetail2?.Invoke();
        }

        public delegate string EventHandlerAPI2();

        public string Version()
        {
            // Version and Verson both raise OnWCFVersion and so return the same string, or null
            // with no subscriber.
            return this.OnWCFVersion?.Invoke();
        }

        public string Verson()
        {
            return this.OnWCFVersion?.Invoke();
        }

        /// <summary>
        /// 通常モード
        /// 呼び出し側との応答を返す
        /// </summary>

        public delegate double EventHandlerAPI9(
            object sender, ScEventArgs e);

        /// <summary>
        /// This is the type of OnWCFTalk, whose double every synchronous speech method returns to
        /// the client. EventHandlerAPI9b is the void type of OnWCFTalkAsync.
        /// </summary>
        public delegate double EventHandlerAPI9a(
            //通常再生
            object sender, ScEventArgs e);

        public delegate void EventHandlerAPI9b(
            //非同期呼び出し
            object sender, ScEventArgs e);

        public delegate int EventHandlerAPI9c(
            object sender, ScEventArgs e);

        public double Talk(
            int cid,            //カートリッジ識別子        
            string talktext,    //発話テキスト
            string filepath,    //保存ファイル名称
            Dictionary<string, decimal> effects,    //エフェクト設定値
            Dictionary<string, decimal> emotions)    //エモーション設定値    
        {
            // Single-text methods fill talkText and leave talkTexts null. The array variants do
            // the reverse, with talkText set to an empty string, so the handler must tell the
            // cases apart by these fields.
            ScEventArgs ea = new ScEventArgs();
            ea.cid = cid;
            ea.talkText = talktext;
            ea.talkTexts = null;
            // Stored as given, so a null from the client replaces the empty default set by the
            // ScEventArgs constructor; APIBridge.Talk plays a null path as it plays an empty one.
            ea.filePath = filepath;
            ea.effect = effects;
            ea.emotion = emotions;
            // The cast unwraps the handler's result. With no OnWCFTalk subscriber the value is
            // null, the cast throws InvalidOperationException, and the client receives a service
            // fault.
            return (double)this.OnWCFTalk?.Invoke(this, ea);
        }

        public double Talk2(
            int cid,            //カートリッジ識別子        
            string[] talktexts, //発話テキスト配列
            string filepath,    //保存ファイル名称
            Dictionary<string, decimal> effects,    //エフェクト設定値
            Dictionary<string, decimal> emotions)    //エモーション設定値    
        {
            ScEventArgs ea = new ScEventArgs();
            ea.cid = cid;
            ea.talkText = "";
            ea.talkTexts = talktexts;
            ea.filePath = filepath;
            ea.effect = effects;
            ea.emotion = emotions;
            return (double)this.OnWCFTalk?.Invoke(this, ea);
        }

        public void TalkAsync(
            int cid,            //カートリッジ識別子        
            string talktext,    //発話テキスト
            Dictionary<string, decimal> effects,    //エフェクト設定値
            Dictionary<string, decimal> emotions)    //エモーション設定値    
        {
            ScEventArgs ea = new ScEventArgs();
            ea.cid = cid;
            ea.talkText = talktext;
            ea.talkTexts = null;
            // TalkAsync has no path parameter. The empty string matches the ScEventArgs default,
            // so OnWCFTalkAsync handlers always see an empty filePath.
            ea.filePath = "";
            ea.effect = effects;
            ea.emotion = emotions;
            // Nothing is returned to the client; FrontAPIListener forwards this call to its
            // OnTalkAsync event.
            this.OnWCFTalkAsync?.Invoke(this, ea);
        }

        public void TalkAsync2(
            int cid,            //カートリッジ識別子        
            string[] talktexts, //発話テキスト配列
            Dictionary<string, decimal> effects,    //エフェクト設定値
            Dictionary<string, decimal> emotions)    //エモーション設定値    
        {
            ScEventArgs ea = new ScEventArgs();
            ea.cid = cid;
            ea.talkText = "";
            ea.talkTexts = talktexts;
            ea.filePath = "";
            ea.effect = effects;
            ea.emotion = emotions;
            this.OnWCFTalkAsync?.Invoke(this, ea);
        }

        public double Save(
            int cid,            //カートリッジ識別子        
            string talktext,    //発話テキスト
            string filepath,    //保存ファイル名称
            Dictionary<string, decimal> effects,    //エフェクト設定値
            Dictionary<string, decimal> emotions)    //エモーション設定値    
        {
            // Save builds the same arguments as Talk and raises the same OnWCFTalk event, so the
            // handler can tell a save apart only by filePath. Save2 does the same for an array of
            // texts.
            ScEventArgs ea = new ScEventArgs();
            ea.cid = cid;
            ea.talkText = talktext;
            ea.talkTexts = null;
            ea.filePath = filepath;
            ea.effect = effects;
            ea.emotion = emotions;
            return (double)this.OnWCFTalk?.Invoke(this, ea);
        }

        public double Save2(
            int cid,            //カートリッジ識別子        
            string[] talktexts,    //発話テキスト配列
            string filepath,    //保存ファイル名称
            Dictionary<string, decimal> effects,    //エフェクト設定値
            Dictionary<string, decimal> emotions)    //エモーション設定値    
        {
            ScEventArgs ea = new ScEventArgs();
            ea.cid = cid;
            ea.talkText = "";
            ea.talkTexts = talktexts;
            ea.filePath = filepath;
            ea.effect = effects;
            ea.emotion = emotions;
            return (double)this.OnWCFTalk?.Invoke(this, ea);
        }

        public int CheckCid(int cid)
        {
            // This casts the same way Talk does: an unsubscribed OnWCFCheckCid makes the cast
            // throw.
            return (int)this.OnWCFCheckCid?.Invoke(cid);
        }

        public void ProductScan()
        {
            // ProductScan, BootHttpService and Shutdown pass straight through. Exceptions from
            // their handlers are caught one level up, in FrontAPIListener.
            this.OnWCFProductScan?.Invoke();
        }

        public void BootHttpService()
        {
            this.OnWCFBootHttpService?.Invoke();
        }

        public void Shutdown()
        {
            this.OnWCFShutdown?.Invoke();
        }
    }
}
