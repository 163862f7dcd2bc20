// Stand-in for the engine driver library ScDriver: one driver for each engine. Each takes the
// lookup's speaker definitions, or none.

namespace ScDriver.VoiceroidEx
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("VOICEROID", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("VOICEROID", definitions) { }
    }
}

namespace ScDriver.VOICEROID2
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("VOICEROID2", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("VOICEROID2", definitions) { }
    }
}

namespace ScDriver.GynoidTalk
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("GYNOID_TALK", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("GYNOID_TALK", definitions) { }
    }
}

namespace ScDriver.AiVoiceEditor
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("AIVOICE", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("AIVOICE", definitions) { }
    }
}

namespace ScDriver.CeVio
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("CEVIO", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("CEVIO", definitions) { }
    }
}

namespace ScDriver.CeVioAi
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("CEVIO_AI", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("CEVIO_AI", definitions) { }
    }
}

namespace ScDriver.VoiceVox
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("VOICEVOX", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("VOICEVOX", definitions) { }
    }
}

namespace ScDriver.VoiceVoxNemo
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("VOICEVOX_NEMO", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("VOICEVOX_NEMO", definitions) { }
    }
}

namespace ScDriver.CoeiroInkv2
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("COEIROINK_V2", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("COEIROINK_V2", definitions) { }
    }
}

namespace ScDriver.LmRoid
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("LMROID", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("LMROID", definitions) { }
    }
}

namespace ScDriver.ShareVox
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("SHAREVOX", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("SHAREVOX", definitions) { }
    }
}

namespace ScDriver.Itavoice
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("ITAVOICE", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("ITAVOICE", definitions) { }
    }
}

namespace ScDriver.SofTalk
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("SOFTALK", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("SOFTALK", definitions) { }
    }
}

namespace ScDriver.AItalk3
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("AITALK3", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("AITALK3", definitions) { }
    }
}

namespace ScDriver.AItalk3Kansai
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("AITALK3_KANSAI", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("AITALK3_KANSAI", definitions) { }
    }
}

namespace ScDriver.BouyomiChan
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("BOUYOMICHAN", new ScSpeakerDefinition[] { }) { }
    }
}

namespace ScDriver.SAPI5
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public ScDeviceDriver() : base("SAPI5", new ScSpeakerDefinition[] { }) { }
    }
}

namespace ScDriver.VoicePeak
{
    public class ScDeviceDriver : ScBaseDriver
    {
        public delegate void CallEventHandlerMessage(string mess);
        public event CallEventHandlerMessage OnMessage;

        public ScDeviceDriver() : base("VOICEPEAK", new ScSpeakerDefinition[] { }) { }
        public ScDeviceDriver(ScSpeakerDefinition[] definitions) : base("VOICEPEAK", definitions) { }

        protected override void Synthesized(int cid, string[] talkTexts)
        {
            this.OnMessage?.Invoke(string.Format("{0}: {1}", this.AvatorList[cid], string.Join(" ", talkTexts)));
        }
    }
}
