/*
 * Hosts one PetitGateObject as a WCF service on a named-pipe address whose last segment names the
 * process's side. It then parks the main thread forever so the host stays open.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;

namespace PetitGate
{
    /// <summary>
    /// PetitGate32w/64w: PetitGateObjectを名前付きパイプで公開し、Killされるまで動き続ける
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The side (32 or 64) comes from this program's own file name.
            string name = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            // For example, PetitGate32w gives PetitGate32. Every name without "32", including one
            // with neither 32 nor 64, gives PetitGate64.
            string side = name.Contains("32") ? "PetitGate32" : "PetitGate64";

            // Passing a ready instance requires InstanceContextMode.Single, which PetitGateObject
            // declares; WCF rejects a singleton instance otherwise.
            ServiceHost host = new ServiceHost(new PetitGateObject(), new Uri("net.pipe://localhost/SelveFen/" + side));
            host.AddServiceEndpoint(typeof(IPetitGateObject), new NetNamedPipeBinding(), "ApiEntry");
            host.Open();
            Console.WriteLine("{0} open", side);

            // Never returns, so the host is never closed here and the process runs until it is
            // killed.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
