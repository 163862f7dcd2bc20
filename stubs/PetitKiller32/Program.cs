// Stand-in for PetitKiller32, which ZombiKiller runs as "PetitKiller32.exe NAME" to stop the
// 32-bit gates: it stops the processes of that name that were started from its own folder, then
// ends.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PetitKiller32
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string path = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), args[0] + ".exe");
            foreach (Process process in Process.GetProcessesByName(args[0]))
            {
                try
                {
                    if (string.Equals(process.MainModule.FileName, path, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0}: {1}", args[0], ex.Message);
                }
            }
        }
    }
}
