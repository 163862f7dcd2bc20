/*
 * Drives PetitGateObject in process. ScanDevice boots only the drivers flagged true, using the
 * Lookups data, and the gate then serves their voices by cid for listing, talking, saving, setting
 * effects and reading logs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PetitGate;
using ScDriver;
using Xunit;

namespace ScBridge.Tests
{
    public class PetitGateObjectTests
    {
        [Fact]
        public void TheGateServesItsDriversByCodeName()
        {
            PetitGateObject gate = new PetitGateObject();
            string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");

            // GFREE011 is passed with false, so none of its voices may appear in the cid set
            // checked next.
            gate.ScanDevice(new Dictionary<EnumScDriver, bool> { { EnumScDriver.GFREE008, true }, { EnumScDriver.GSOFT098001, true }, { EnumScDriver.GFREE011, false } }, Lookups.Create());

            Assert.Equal(new[] { 2001, 2002, 3001, 50001, 60001 }, new SortedSet<int>(gate.AvatorListEntity().Keys));
            Assert.Equal(800, gate.Talk2(2001, new[] { "hello", "world" }));
            gate.Save2(3001, new[] { "hello", "world" }, wav);
            Assert.True(File.Exists(wav));
            gate.SetEffect(3001, EnumVoiceEffect.volume, 1.5m);
            Assert.Equal(1.5m, gate.TakeCurrentParam2(3001)["effect"]["volume"]["value"]);
            Assert.Single(gate.GetLogs());
        }
    }
}
