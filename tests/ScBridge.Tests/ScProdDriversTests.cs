/*
 * Tests ScProdDrivers, which boots the engines flagged true using voice definitions from Lookups
 * and then routes each call by cid to the driver that owns that voice. The tests check the voice
 * list with its alias and outside-list flags, a failed reboot, and cold boots of every engine in
 * fresh AppDomains. They also check talking and saving, resetting effects and emotions, the play
 * device and the log queue. A later BootDrivers call replaces the earlier voices instead of adding
 * to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ScApplicationBus;
using ScDriver;
using Xunit;

namespace ScBridge.Tests
{
    public class ScProdDriversTests
    {
        private static ScProdDrivers Boot(params EnumScDriver[] engines)
        {
            ScProdDrivers drivers = new ScProdDrivers();
            // Each engine may be given only once, since a duplicate would make ToDictionary throw.
            drivers.BootDrivers(engines.ToDictionary(k => k, v => true), Lookups.Create());
            return drivers;
        }

        private static string TempWav()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        }

        [Fact]
        public void BootListsTheInstalledVoicesOfTheSelectedEngines()
        {
            ScProdDrivers drivers = new ScProdDrivers();
            drivers.BootDrivers(new Dictionary<EnumScDriver, bool> { { EnumScDriver.VOICEVOX, true }, { EnumScDriver.VOICEPEAK, true }, { EnumScDriver.SOFTALK, true }, { EnumScDriver.CEVIO_AI, false }, { EnumScDriver.AIVOICE, true }, { EnumScDriver.AIVOICE_EDITOR, true } }, Lookups.Create());

            // SofTalk is installed for 32-bit only; the alias 2002 is left out of the name list;
            // both keys of AI VOICE boot one engine, whose voice is listed once.
            Assert.Equal(new Dictionary<int, string> { { 2001, "Aoi" }, { 50001, "Ren" }, { 3001, "Mika" }, { 60001, "Sho" }, { 90000, "Akari" } }, drivers.AvatorListString());
            // The entity map keeps the alias 2002 that the name map leaves out, with the product
            // name of its engine.
            Dictionary<int, AvatorEntry> entity = drivers.AvatorListEntity();
            Assert.True(entity[2002].IsAlias);
            Assert.False(entity[2001].IsAlias || entity[2001].IsOutsideList);
            Assert.True(entity[50001].IsOutsideList);
            Assert.Equal("VOICEVOX", entity[2002].ProdName);
            Assert.Equal("VoicePeak", entity[3001].DrvName);

            // Booting again with only CEVIO_AI must leave only its voice; the voices of the
            // earlier engines are dropped.
            drivers.BootDrivers(new Dictionary<EnumScDriver, bool> { { EnumScDriver.CEVIO_AI, true } }, Lookups.Create());
            Assert.Equal(new Dictionary<int, string> { { 70000, "Tsubasa" } }, drivers.AvatorListString());
        }

        [Fact]
        public void ABootThatFailsRoutesNoCidToTheOldDrivers()
        {
            ScProdDrivers drivers = Boot(EnumScDriver.VOICEVOX);
            // Two definitions with one preset make the VoiceVox driver's constructor throw.
            Dictionary<string, ScProdAvator2Driver[]> broken = new Dictionary<string, ScProdAvator2Driver[]> { { "VoiceVox", new[] { new ScProdAvator2Driver(2001, "Aoi", "Aoi", 0, 0), new ScProdAvator2Driver(2001, "Aoi", "Aoi", 0, 1) } } };

            // The failure arrives wrapped in AggregateException. Afterwards the list is empty and
            // 2001 is unknown, so the VoiceVox driver booted first no longer serves calls.
            Assert.Throws<AggregateException>(() => drivers.BootDrivers(new Dictionary<EnumScDriver, bool> { { EnumScDriver.VOICEVOX, true } }, broken));
            Assert.Empty(drivers.AvatorListString());
            Assert.Throws<KeyNotFoundException>(() => drivers.Talk(2001, "hello"));
        }

        /// <summary>
        /// Boots every engine at once in a new domain, where the engines start cold as in a new
        /// gate process, and counts the voices.
        /// </summary>
        private static void BootEveryEngine()
        {
            ScProdDrivers drivers = new ScProdDrivers();
            // Distinct removes enum members that share a value; without it, they would be equal
            // keys and ToDictionary would throw.
            drivers.BootDrivers(Enum.GetValues(typeof(EnumScDriver)).Cast<EnumScDriver>().Distinct().ToDictionary(k => k, v => true), Lookups.Create());
            // A cross-domain callback returns nothing, so the count travels back through the
            // domain's data slot.
            AppDomain.CurrentDomain.SetData("voices", drivers.AvatorListEntity().Count);
        }

        [Fact]
        public void EveryEngineBootedAtOnceAppears()
        {
            // Five separate domains each repeat the cold boot and are unloaded afterwards; every
            // run must find 7 voices.
            for (int i = 0; i < 5; i++)
            {
                AppDomain domain = AppDomain.CreateDomain("boot" + i, null, AppDomain.CurrentDomain.SetupInformation);
                domain.DoCallBack(BootEveryEngine);
                Assert.Equal(7, domain.GetData("voices"));
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void TalkAndSaveSpeakByCid()
        {
            ScProdDrivers drivers = Boot(EnumScDriver.VOICEVOX, EnumScDriver.VOICEPEAK);
            string shortWav = TempWav(), longWav = TempWav(), arrayWav = TempWav();

            // A longer text must give a larger file, which shows that the text reaches the audio.
            // The array save only checks for the RIFF header.
            drivers.Save(2001, "hello", shortWav);
            drivers.Save(2001, "hello world", longWav);
            drivers.Save(3001, new[] { "hello", "world" }, arrayWav);

            Assert.True(new FileInfo(longWav).Length > new FileInfo(shortWav).Length);
            Assert.Equal("RIFF", new string(File.ReadAllBytes(arrayWav).Take(4).Select(b => (char)b).ToArray()));
            Assert.Equal(400, drivers.Talk(2001, "hello"));
            Assert.Equal(800, drivers.Talk(2002, new[] { "hello", "world" }));
            Assert.Throws<KeyNotFoundException>(() => drivers.Talk(1, "hello"));
        }

        [Fact]
        public void EffectsAndEmotionsResetToTheDefaults()
        {
            ScProdDrivers drivers = Boot(EnumScDriver.VOICEPEAK);

            drivers.SetEffect(3001, EnumVoiceEffect.speed, 2.0m);
            drivers.SetEmotion(3001, "happy", 0.5m);

            Assert.Equal(2.0m, drivers.GetEffect(3001, EnumVoiceEffect.speed));
            Assert.Equal(0.5m, drivers.GetEmotion(3001, "happy"));
            Assert.Equal(2.0m, drivers.TakeCurrentParam(3001)["effect"]["speed"]["value"]);
            Assert.Equal(0.5m, drivers.TakeCurrentParam(3001)["emotion"]["happy"]["value"]);
            Assert.Equal(200, drivers.Talk(3001, "hello"));

            drivers.ResetEffect(3001);
            drivers.ResetEmotion(3001);
            // After both resets, each current entry must equal the default entry as a whole, not
            // only its value.
            Assert.Equal(drivers.TakeDefaultParam(3001)["effect"]["speed"], drivers.TakeCurrentParam(3001)["effect"]["speed"]);
            Assert.Equal(drivers.TakeDefaultParam(3001)["emotion"]["happy"], drivers.TakeCurrentParam(3001)["emotion"]["happy"]);
        }

        [Fact]
        public void TalkRendersToTheSelectedPlayDevice()
        {
            ScProdDrivers drivers = Boot(EnumScDriver.VOICEVOX);
            // The play device writes a WAV named after itself into a sink folder. It is deleted
            // first so that a file from an earlier run cannot pass the check.
            string sink = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sink", "Headphones.wav");
            File.Delete(sink);

            Assert.Equal(new Dictionary<int, string> { { 0, "Speakers" }, { 1, "Headphones" } }, drivers.GetPlayDevices(2001));
            drivers.SetPlayDeviceIndex(2001, 1);
            drivers.Talk(2001, "hello");

            Assert.True(File.Exists(sink));
        }

        [Fact]
        public void GetLogsTakesTheVoicePeakMessages()
        {
            ScProdDrivers drivers = Boot(EnumScDriver.VOICEPEAK);

            drivers.Talk(3001, "hello");

            // GetLogs drains the queue: the first call returns exactly one entry holding the
            // spoken text, and the second returns none.
            Assert.Contains("hello", Assert.Single(drivers.GetLogs()));
            Assert.Empty(drivers.GetLogs());
        }
    }
}
