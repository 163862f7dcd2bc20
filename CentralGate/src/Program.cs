/*
 * Starts the CentralGate process. It reads CentralGate.json from the executable's own folder,
 * builds an APIBridge from the lookup table, and marks each command-line argument as a boot
 * device. It then wires the bridge's events to console output, product scanning, opening the HTTP
 * gate and shutdown. The main thread waits on a ManualResetEvent that only the shutdown event
 * sets, then closes the bridge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using ScApplicationBus;
using ScDriver;
using ScFunctions;

namespace CentralGate
{
    /// <summary>
    /// サービスの起動
    /// APIBridgeを作り、CentralGateでクライアントを待つ。引数は起動する製品名(EnumScDriver)
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// CentralGate.json: the lookup table and the HTTP gate's nine arguments.
        /// </summary>
        [DataContract]
        private class Settings
        {
            /// <summary>
            /// Read once at startup; the same dictionary goes to the bridge's constructor and to
            /// every later ScanDevice call, so edits to the file take effect only after a restart.
            /// </summary>
            [DataMember] public Dictionary<string, ScProdAvator2Driver[]> Lookups { get; set; }
            /// <summary>
            /// Handed unchanged to WebGateOpen each time the HTTP service is booted.
            /// </summary>
            [DataMember] public string[] HttpGate { get; set; }
        }

        public static void Main(string[] args)
        {
            ZombiKiller.ZombiKill();

            Settings settings;
            // The path comes from the assembly location, not the working directory, so the file is
            // found however the process is launched. A missing or malformed file throws here,
            // before any bridge exists.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            using (Stream stream = File.OpenRead(Path.Combine(dir, "CentralGate.json")))
            {
                // UseSimpleDictionaryFormat lets Lookups be a plain JSON object whose property
                // names are the keys, instead of an array of Key/Value pairs.
                settings = (Settings)new DataContractJsonSerializer(typeof(Settings), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream);
            }

            APIBridge bridge = new APIBridge(Assembly.GetExecutingAssembly().GetName().Version.ToString(), settings.Lookups, new Dictionary<int, int>());
            foreach (string arg in args)
            {
                // Enum.Parse is case-sensitive and throws on an unknown name, which ends startup;
                // a numeric string parses even when no member has that value.
                bridge.SetBootDevice((EnumScDriver)Enum.Parse(typeof(EnumScDriver), arg), true);
            }

            ManualResetEvent shutdown = new ManualResetEvent(false);
            bridge.OnMessage += e => Console.WriteLine(e.message);
            bridge.OnProductScan += () =>
            {
                bridge.ScanDevice(settings.Lookups);
                // DrvMessages may return null; the null-conditional then skips printing.
                bridge.DrvMessages()?.ForEach(Console.WriteLine);
            };
            bridge.OnBootHttpService += () => bridge.WebGateOpen(settings.HttpGate);
            // This may run on whichever thread raises the event; it only releases the WaitOne
            // below.
            bridge.OnShutdownService += () => shutdown.Set();
            Console.WriteLine("CentralGate open: {0}", string.Join(" ", args));

            // Closed here, not in the shutdown call itself, which the service host is still serving.
            shutdown.WaitOne();
            bridge.Close();
        }
    }
}
