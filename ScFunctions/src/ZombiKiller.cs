/*
 * Stops left-over PetitGate32w, PetitGate64w and PetitGateHttpw processes, handled in that order.
 * For the 32-bit gate it runs PetitKiller32.exe and waits for it to finish. For the other two,
 * Killer ends only processes whose main module is the file of that name in this assembly's folder,
 * so copies started from elsewhere keep running.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace ScFunctions
{
    public static class ZombiKiller
    {
        /// <summary>
        /// ゾンビー駆除作業を行う
        /// ``PetitGate32w``, ``PetitGate64w``, ``PetitGateHttpw``を片っ端から殺す
        /// コモンな処理なのでここにアップロードしておく
        /// </summary>
        public static void ZombiKill()
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string procName32 = "PetitGate32w";
            string procName64 = "PetitGate64w";
            string procNameHttp = "PetitGateHttpw";
            Process[] ptargets32 = Process.GetProcessesByName(procName32);
            Process[] ptargets64 = Process.GetProcessesByName(procName64);
            Process[] ptargetsHttp = Process.GetProcessesByName(procNameHttp);

            //
            // まずGate32を調べる
            // これが見つかった場合はPetitKiller32に停止を任せる
            //

            if (ptargets32.Length != 0)
            {
                //
                // 32を優先して処理する
                //

                Killer32(procName32);
            }

            //
            // ``ptargets64``が検出された時は
            // このアセンブリと同じ場所から起動されたものを停止する
            //

            if (ptargets64.Length != 0)
            {
                // The arrays above only decide whether to call Killer. Killer reads the process
                // list again, so a process that exited in between is not found.
                Killer(path, procName64);
            }

            //
            // GateHttpも同様に停止する
            //

            if (ptargetsHttp.Length != 0)
            {
                Killer(path, procNameHttp);
            }
        }

        private static void Killer(string path, string procName)
        {
            // The result has the form assembly folder\PetitGate64w.exe. The == below compares it
            // with Modules[0].FileName ordinally, so a path that differs only in letter case does
            // not match.
            string execFullpath = string.Format("{0}\\{1}.exe", path, procName);

            Process[] ptargets = Process.GetProcessesByName(procName);

            //
            // 指定の場所から起動したプロセスは、殺しとく
            //

            Process[] ptargetsFromHere = ptargets.Where(c =>
            {
                // A process whose modules can't be read (elevated, another user's, other bitness)
                // can't be shown to come from here, so it is left running.
                try
                {
                    return execFullpath == c.Modules[0].FileName;
                }
                catch (Exception)
                {
                    return false;
                }
            }).ToArray();

            foreach (Process pt in ptargetsFromHere)
            {
                try
                {
                    pt.Kill();
                }
                catch (Exception e)
                {
                    // Each failed kill opens a message box. ZombiKill waits while the box is open,
                    // then the loop moves on to the remaining processes.
                    MessageBox.Show(e.Message, string.Format("{0} の停止に失敗した", execFullpath), MessageBoxButtons.OK);
                }
            }
        }

        private static void Killer32(string target)
        {
            // Resolved from the assembly folder, as Killer does, not from the current directory.
            string execFullpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PetitKiller32.exe");

            // Start throws if PetitKiller32.exe is missing, and nothing here catches it, so
            // ZombiKill stops before the other gates. WaitForExit holds ZombiKill until
            // PetitKiller32 has finished.
            var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = execFullpath,
                    Arguments = target,
                    CreateNoWindow = false,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }
            };

            proc.Start();
            proc.WaitForExit();
        }
    }
}
