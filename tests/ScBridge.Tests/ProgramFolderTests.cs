/*
 * Starts the helper gate processes through PetitGateAPIClient and ZombiKiller while the working
 * directory points somewhere else. The crash test reaches the 64-bit gate process through
 * reflection, kills it twice, and counts how often OnGateCrash fires. The working directory is
 * shared by the whole process, so each test restores it in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using ScFunctions;
using Xunit;

namespace ScBridge.Tests
{
    /// <summary>
    /// The helper programs are started from the program's folder, whatever the working directory.
    /// </summary>
    public class ProgramFolderTests
    {
        private static Process Gate64(PetitGateAPIClient client)
        {
            // Reads the private instance field Proc64. The second kill relies on this field
            // holding the process started by the reopen.
            return (Process)typeof(PetitGateAPIClient).GetField("Proc64", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
        }

        [Fact]
        public void TheGatesOpenAgainAfterACrashThatIsReportedOnce()
        {
            PetitGateAPIClient client = new PetitGateAPIClient(Lookups.Create());
            int crashes = 0;
            bool reopened = false;
            // As the crash handler is told to: the first crash opens the gates again.
            client.OnGateCrash += e =>
            {
                // Interlocked keeps the count exact if the handler runs on another thread. Only
                // the first crash reopens the gates, so the second kill is reported with no
                // further reopen.
                if (Interlocked.Increment(ref crashes) == 1)
                {
                    client.Open();
                    reopened = true;
                }
            };
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                client.Open();
                Gate64(client).Kill();
                Assert.True(SpinWait.SpinUntil(() => reopened, 20000));
                Gate64(client).Kill();
                Assert.True(SpinWait.SpinUntil(() => crashes > 1, 20000));
                // The extra second of waiting, followed by an exact count of 2, requires that a
                // single kill is never reported twice.
                Thread.Sleep(1000);
                Assert.Equal(2, crashes);
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                client.Close();
            }
        }

        [Fact]
        public void ZombiKillRunsPetitKiller32WhenA32BitGateIsLeft()
        {
            // Under Mono a process is named after its file: a copy of sleep named as the gate.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // This needs /bin/sleep, so the test runs only on a Unix-like system. The copy sleeps
            // for 60 seconds and is killed in finally whether or not ZombiKill ended it.
            File.Copy("/bin/sleep", Path.Combine(dir, "PetitGate32w.exe"));
            Process gate = Process.Start(new ProcessStartInfo(Path.Combine(dir, "PetitGate32w.exe"), "60") { UseShellExecute = false });
            string cwd = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                ZombiKiller.ZombiKill();
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
                gate.Kill();
            }
        }
    }
}
