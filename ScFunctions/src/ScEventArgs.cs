/*
 * Carries one speech request from ScAPIs to the application's handlers in public fields. Only
 * filePath gets a default, the empty string; cid starts at 0 and the other fields at null.
 */
using System;
using System.Collections.Generic;

namespace ScFunctions
{
    /// <summary>
    /// イベントの引数となるScEventArgs
    /// </summary>
    public class ScEventArgs : EventArgs
    {
        /// <summary>
        /// WCF経由でやり取りされる
        /// 補助的なデータを用意する
        /// </summary>
        public int cid;
        public string talkText;
        public string[] talkTexts;
        public string filePath;
        public Dictionary<string, decimal> effect;
        public Dictionary<string, decimal> emotion;

        public ScEventArgs()
        {
            this.filePath = "";
        }
    }
}
