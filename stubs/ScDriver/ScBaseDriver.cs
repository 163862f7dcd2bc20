// Stand-in for the engine driver library ScDriver: the base of every engine driver. The voice
// engines are host programs that can't run here, so the engines that are "installed" are read
// from ScDriver.json beside this DLL, speech is a tone synthesized into a WAV, and an output
// device is a sink file named after the device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace ScDriver
{
    public abstract class ScBaseDriver
    {
        private const int SampleRate = 22050;

        /// <summary>
        /// Effect name to default value, min, max and step.
        /// </summary>
        private static readonly Dictionary<string, decimal[]> EffectRanges = new Dictionary<string, decimal[]>
        {
            { nameof(EnumVoiceEffect.volume),     new[] { 1.0m, 0.0m, 2.0m, 0.01m } },
            { nameof(EnumVoiceEffect.speed),      new[] { 1.0m, 0.5m, 4.0m, 0.01m } },
            { nameof(EnumVoiceEffect.pitch),      new[] { 1.0m, 0.5m, 2.0m, 0.01m } },
            { nameof(EnumVoiceEffect.alpha),      new[] { 0.0m, -1.0m, 1.0m, 0.01m } },
            { nameof(EnumVoiceEffect.intonation), new[] { 1.0m, 0.0m, 2.0m, 0.01m } },
        };

        private static readonly decimal[] EmotionRange = { 0.0m, 0.0m, 1.0m, 0.01m };

        private readonly EngineEntry Engine;
        private readonly string SinkFolder;
        private int PlayDevIndex;
        private readonly Dictionary<int, string[]> Emotions = new Dictionary<int, string[]>();
        private readonly Dictionary<int, Dictionary<string, decimal>> CurrentEffects = new Dictionary<int, Dictionary<string, decimal>>();
        private readonly Dictionary<int, Dictionary<string, decimal>> CurrentEmotions = new Dictionary<int, Dictionary<string, decimal>>();

        public bool IsAlive { get; private set; }
        public bool IsOutsideList { get; }
        public string ScDriverName { get; }
        public string ScDriverVersion { get; } = typeof(ScBaseDriver).Assembly.GetName().Version.ToString();
        public string ScDriverProdName { get; }
        public Dictionary<int, ScSpeakerDefinition> Avators { get; } = new Dictionary<int, ScSpeakerDefinition>();
        public Dictionary<int, string> AvatorList { get; } = new Dictionary<int, string>();

        /// <summary>
        /// Finds the engine installed for this process's bitness and gives each of its voices a
        /// cid: a matching definition's preset (more definitions of one title are aliases), or
        /// the engine's outside base plus the voice's position.
        /// </summary>
        protected ScBaseDriver(string prodName, ScSpeakerDefinition[] definitions)
        {
            this.ScDriverProdName = prodName;
            this.ScDriverName = this.GetType().Namespace.Split('.').Last();
            this.IsOutsideList = definitions.Length == 0;

            string dir = Path.GetDirectoryName(typeof(ScBaseDriver).Assembly.Location);
            EngineData data;
            using (Stream stream = File.OpenRead(Path.Combine(dir, "ScDriver.json")))
            {
                data = (EngineData)new DataContractJsonSerializer(typeof(EngineData)).ReadObject(stream);
            }
            this.SinkFolder = Path.Combine(dir, data.SinkFolder);
            int platform = Environment.Is64BitProcess ? 64 : 32;
            this.Engine = data.Engines.FirstOrDefault(e => e.Driver == this.ScDriverName && e.Platform == platform);
            this.IsAlive = this.Engine != null;
            if (!this.IsAlive)
            {
                return;
            }

            for (int k = 0; k < this.Engine.Voices.Length; k++)
            {
                VoiceEntry voice = this.Engine.Voices[k];
                ScSpeakerDefinition[] named = definitions.Where(d => d.Title == voice.Title).ToArray();
                if (named.Length == 0)
                {
                    named = new[] { new ScSpeakerDefinition(this.Engine.OutsideCidBase + k, voice.Title, voice.Title, k, k) { IsOutsideCidList = true } };
                }
                for (int n = 0; n < named.Length; n++)
                {
                    named[n].IsAliasCode = n > 0;
                    this.Avators.Add(named[n].Preset, named[n]);
                    this.AvatorList.Add(named[n].Preset, named[n].AvatorName);
                    this.Emotions.Add(named[n].Preset, voice.Emotions ?? new string[] { });
                    this.ResetVoiceEffect(named[n].Preset);
                    this.ResetVoiceEmotion(named[n].Preset);
                }
            }
        }

        public void Dispose(bool disposing)
        {
            this.IsAlive = false;
        }

        /// <summary>
        /// Raised once for each synthesis.
        /// </summary>
        protected virtual void Synthesized(int cid, string[] talkTexts)
        {
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetAvatorParams2(int cid)
        {
            return this.Params(EffectRanges.ToDictionary(k => k.Key, v => v.Value[0]), this.Emotions[cid].ToDictionary(k => k, v => EmotionRange[0]));
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetAvatorParams_current2(int cid)
        {
            return this.Params(this.CurrentEffects[cid], this.CurrentEmotions[cid]);
        }

        private Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> Params(Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions)
        {
            return new Dictionary<string, Dictionary<string, Dictionary<string, decimal>>>
            {
                { "effect", effects.ToDictionary(k => k.Key, v => Param(v.Value, EffectRanges[v.Key])) },
                { "emotion", emotions.ToDictionary(k => k.Key, v => Param(v.Value, EmotionRange)) },
            };
        }

        private static Dictionary<string, decimal> Param(decimal value, decimal[] range)
        {
            return new Dictionary<string, decimal> { { "value", value }, { "min", range[1] }, { "max", range[2] }, { "step", range[3] } };
        }

        public void SetVoiceEffect(int cid, EnumVoiceEffect effect, decimal value)
        {
            this.CurrentEffects[cid][effect.ToString()] = value;
        }

        public decimal GetVoiceEffect(int cid, EnumVoiceEffect effect)
        {
            return this.CurrentEffects[cid][effect.ToString()];
        }

        public void ResetVoiceEffect(int cid)
        {
            this.CurrentEffects[cid] = EffectRanges.ToDictionary(k => k.Key, v => v.Value[0]);
        }

        public void SetVoiceEmotion(int cid, string emotion, decimal value)
        {
            if (!this.CurrentEmotions[cid].ContainsKey(emotion))
            {
                throw new KeyNotFoundException(emotion);
            }
            this.CurrentEmotions[cid][emotion] = value;
        }

        public decimal GetVoiceEmotion(int cid, string emotion)
        {
            return this.CurrentEmotions[cid][emotion];
        }

        public void ResetVoiceEmotion(int cid)
        {
            this.CurrentEmotions[cid] = this.Emotions[cid].ToDictionary(k => k, v => EmotionRange[0]);
        }

        public void SetAvator(int cid)
        {
            if (!this.Avators.ContainsKey(cid))
            {
                throw new KeyNotFoundException(cid.ToString());
            }
        }

        /// <summary>
        /// Renders the speech to the selected output device; returns its length in milliseconds.
        /// </summary>
        public double Play(int cid, string talkText)
        {
            return this.Play(cid, new[] { talkText });
        }

        public double Play(int cid, string[] talkTexts)
        {
            byte[] wav = this.Synthesize(cid, talkTexts);
            Directory.CreateDirectory(this.SinkFolder);
            File.WriteAllBytes(Path.Combine(this.SinkFolder, this.Engine.Devices[this.PlayDevIndex] + ".wav"), wav);
            return (wav.Length - 44) / 2 * 1000.0 / SampleRate;
        }

        public void PlayAsync(int cid, string talkText)
        {
            this.PlayAsync(cid, new[] { talkText });
        }

        public void PlayAsync(int cid, string[] talkTexts)
        {
            Task.Run(() => this.Play(cid, talkTexts));
        }

        public void Save(int cid, string talkText, string filepath)
        {
            this.Save(cid, new[] { talkText }, filepath);
        }

        public void Save(int cid, string[] talkTexts, string filepath)
        {
            File.WriteAllBytes(filepath, this.Synthesize(cid, talkTexts));
        }

        public void SetPlayDev(int cid, string devName)
        {
            int index = Array.IndexOf(this.Engine.Devices, devName);
            if (index < 0)
            {
                throw new KeyNotFoundException(devName);
            }
            this.PlayDevIndex = index;
        }

        public void SetPlayDev(int cid, int devIndex)
        {
            this.SetPlayDev(cid, this.Engine.Devices[devIndex]);
        }

        public Dictionary<int, string> GetPlayDevs(int cid)
        {
            return this.Engine.Devices.Select((name, index) => new { name, index }).ToDictionary(k => k.index, v => v.name);
        }

        /// <summary>
        /// A 16-bit mono PCM WAV: 80 ms of tone a character divided by speed, its amplitude
        /// following volume and its frequency following pitch.
        /// </summary>
        private byte[] Synthesize(int cid, string[] talkTexts)
        {
            // Only speed, volume and pitch shape the tone below. Alpha, intonation and every
            // emotion are kept per cid and reported by the parameter calls, but they change
            // nothing in the WAV, unlike the engines, which voice them.
            Dictionary<string, decimal> effects = this.CurrentEffects[cid];
            int chars = talkTexts.Sum(t => t == null ? 0 : t.Length);
            int samples = (int)(SampleRate * 0.08m * chars / Math.Max(effects["speed"], 0.01m));
            double amplitude = Math.Min(8000.0 * (double)effects["volume"], short.MaxValue);
            double frequency = 220.0 * (double)effects["pitch"];

            using (MemoryStream memory = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(memory))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(36 + samples * 2);
                writer.Write("WAVEfmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(samples * 2);
                for (int i = 0; i < samples; i++)
                {
                    writer.Write((short)(amplitude * Math.Sin(2 * Math.PI * frequency * i / SampleRate)));
                }
                this.Synthesized(cid, talkTexts);
                return memory.ToArray();
            }
        }

        [DataContract]
        private class EngineData
        {
            [DataMember] public string SinkFolder { get; set; }
            [DataMember] public EngineEntry[] Engines { get; set; }
        }

        [DataContract]
        private class EngineEntry
        {
            [DataMember] public string Driver { get; set; }
            [DataMember] public int Platform { get; set; }
            [DataMember] public int OutsideCidBase { get; set; }
            [DataMember] public string[] Devices { get; set; }
            [DataMember] public VoiceEntry[] Voices { get; set; }
        }

        [DataContract]
        private class VoiceEntry
        {
            [DataMember] public string Title { get; set; }
            [DataMember] public string[] Emotions { get; set; }
        }
    }
}
