/*
 * Tests ScProdDriverProxy.ScDrvLoader, which takes one DeviceEntry per engine, naming an assembly
 * and a driver class. From these it builds the device list and the map from cid to device index.
 * The cases are an entry whose assembly does not exist and a driver that throws after some of its
 * voices are registered.
 */
using System.Collections.Generic;
using System.Linq;
using ScApplicationBus;
using ScDriver;
using Xunit;

namespace ScBridge.Tests
{
    public class ScProdDriverProxyTests
    {
        [Fact]
        public void LoaderListsTheVoicesAndSkipsAMissingDll()
        {
            ScProdDriverProxy proxy = new ScProdDriverProxy();
            proxy.ScDrvLoader(new Dictionary<EnumScDriver, DeviceEntry>
            {
                { EnumScDriver.VOICEVOX, new DeviceEntry(true, "ScDriver", "VoiceVox") },
                { EnumScDriver.VOICEPEAK, new DeviceEntry(true, "NoSuchDriver", "VoicePeak") },
                { EnumScDriver.CEVIO_AI, new DeviceEntry(true, "ScDriver", "CeVioAi") },
            });

            List<AvatorEntry> avators = proxy.GetAvators();
            Assert.Equal(new[] { 50000, 50001, 70000 }, avators.Select(a => a.cid).OrderBy(c => c));
            Assert.Equal("CEVIO_AI", avators.Single(a => a.cid == 70000).ProdName);
            // Every voice from this loader is expected to carry the outside-list flag.
            Assert.True(avators.All(a => a.IsOutsideList));
        }

        [Fact]
        public void ADriverThatFailsPartWayKeepsItsSlot()
        {
            ScProdDriverProxy proxy = new ScProdDriverProxy();
            // The second VoiceVox driver repeats the first one's voice keys and throws.
            proxy.ScDrvLoader(new Dictionary<EnumScDriver, DeviceEntry>
            {
                { EnumScDriver.VOICEVOX, new DeviceEntry(true, "ScDriver", "VoiceVox") },
                { EnumScDriver.VOICEVOX_NEMO, new DeviceEntry(true, "ScDriver", "VoiceVox") },
                { EnumScDriver.CEVIO_AI, new DeviceEntry(true, "ScDriver", "CeVioAi") },
            });

            List<DeviceEntry> devices = proxy.GetDevices();
            // The failing second driver still gets its own device, so the three devices stay in
            // entry order and indexes into Devices line up.
            Assert.Equal(new[] { "VoiceVox", "VoiceVox", "CeVioAi" }, devices.Select(d => d.DriverName));
            Assert.All(devices, d => Assert.Equal(("ScDriver", "1.0.0.0", 64), (d.PhDriverName, d.DriverVersion, d.Platform)));
            Assert.Equal("CeVioAi", proxy.Devices[proxy.Avator2DeviceIndex[70000]].ScDriverName);
            // cid 50000 still maps to device 0, the first VoiceVox driver, so the repeated key
            // from the second driver does not take it over.
            Assert.Equal(0, proxy.Avator2DeviceIndex[50000]);
        }
    }
}
