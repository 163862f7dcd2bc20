/*
 * Starts PetitGateHttpw.exe from this assembly's folder, passing a command line built from the
 * nine constructor strings, and starts it again each time it exits. Close turns exit events off
 * before killing the process, so a deliberate stop does not trigger a restart. Failures are
 * reported only through OnMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.IO;
using System.Reflection;

namespace ScFunctions
{
    /// <summary>
    /// HttpPresence起動設定管理マネージャー
    /// ついでにWebGateる
    /// </summary>
    public class WebProxy
    {
        /// <summary>
        /// A copy of the caller's array. Boot64 reads indexes 0 to 8, and a shorter array raises an
        /// exception that Boot64's catch reports.
        /// </summary>
        string[] Args;

        string WebGateExe64 = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PetitGateHttpw.exe");
        Process WebGateProc64 = new Process();
        public event CallEventHandlerMessage OnMessage;
        public delegate void CallEventHandlerMessage(MessageEventArgs e);

        /// <summary>
        /// 自分のログを表示する。
        /// </summary>
        public bool ViewLog { get; set; }

        public WebProxy(string[] args)
        {
            Args = new string[args.Length];
            args.CopyTo(Args, 0);
            ViewLog = false;
        }

        public void Open()
        {
            WebGateProc64.EnableRaisingEvents = true;
            WebGateProc64.Exited += Exit_Process64;
            Boot64();
            OnMessage?.Invoke(new MessageEventArgs(0, "PetitGateHttp起動実施。"));
        }

        public void Close()
        {
            WebGateProc64.EnableRaisingEvents = false;
            try
            {
                // Kill throws when the process never started or has already exited. The empty
                // catch keeps Close quiet in those cases, and no stop message is sent.
                WebGateProc64.Kill();
                OnMessage?.Invoke(new MessageEventArgs(0, "PetitGateHttpが停止した。"));
            }
            catch
            {
            }
        }

        private void Boot64()
        {
            String webOption;
            try
            {
                IPAddress ip = null;
                // IPアドレス文字列からIPAddressインスタンスを取得
                if (IPAddress.TryParse(Args[0], out ip) == false)
                {
                    // ホスト名からループバックアドレスを解決
                    ip = Dns.GetHostEntry(Args[0]).AddressList
                            .FirstOrDefault(v => IPAddress.IsLoopback(v) == true);
                }

                // アドレスが見つからない場合
                if (ip == null)
                {
                    OnMessage?.Invoke(new MessageEventArgs(0, "HTTP機能で指定のアドレスがおかしい"));
                    return;
                }

                // ループバックアドレス以外の場合はAdminとして動作させる
                // runas（昇格作業）
                if (IPAddress.IsLoopback(ip) == true)
                {
                    // The runas verb takes effect only because UseShellExecute is set to true
                    // below.
                    WebGateProc64.StartInfo.Verb = "";
                }
                else
                {
                    WebGateProc64.StartInfo.Verb = "runas";
                }

                int httpPort;
                // This only checks that Args[1] is an integer. The original text, not httpPort,
                // goes on the command line, and no port range is checked.
                if (Int32.TryParse(Args[1], out httpPort) == false)
                {
                    OnMessage?.Invoke(new MessageEventArgs(0, "HTTP機能で指定のポートがおかしい"));
                    return;
                }

                // Args[0], Args[1] and Args[8] are inserted bare, and the six in between are
                // quoted after EscapeArg. A null or empty entry becomes "".
                webOption = String.Format(
                    "{0} {1} \"{2}\" \"{3}\" \"{4}\" \"{5}\" \"{6}\" \"{7}\" {8}",
                    Args[0], Args[1], EscapeArg(Args[2]), EscapeArg(Args[3]), EscapeArg(Args[4]),
                    EscapeArg(Args[5]), EscapeArg(Args[6]), EscapeArg(Args[7]), Args[8]);

                WebGateProc64.StartInfo.Arguments = webOption;
                WebGateProc64.StartInfo.FileName = WebGateExe64;
                WebGateProc64.StartInfo.CreateNoWindow = true;
                // With UseShellExecute true, CreateNoWindow has no effect, so WindowStyle decides
                // visibility; ViewLog is read again on every restart.
                WebGateProc64.StartInfo.UseShellExecute = true;
                WebGateProc64.StartInfo.WindowStyle = ViewLog == true ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;

                WebGateProc64.Start();
            }
            catch (Exception ex)
            {
                OnMessage?.Invoke(new MessageEventArgs(0, $"PetitHttpw {ex.Message}"));
            }
        }

        /// <summary>
        /// 引用符で囲む引数の中の引用符と末尾の円記号をエスケープする
        /// </summary>
        private static string EscapeArg(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder();
            // A run of backslashes is written only once the next character shows whether it
            // precedes a quote, which is the only case where Windows argument parsing doubles
            // them. Example: a\"b becomes a\\\"b, and a value ending in dir\ becomes dir\\ so that
            // the closing quote still ends the argument.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }
                backslashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', backslashes * 2);
            return sb.ToString();
        }

        private void Exit_Process64(object sender, EventArgs e)
        {
            // Restarts with the same Process object. If Boot64 returns early, no process runs, so
            // no further Exited event and no further restart follows.
            Boot64();
            OnMessage?.Invoke(new MessageEventArgs(0, "PetitGateHttpが停止されたので再起動実施。"));
        }
    }
}
