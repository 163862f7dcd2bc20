/*
 * Builds a set of speech-engine drivers and sends each per-voice request to the driver that
 * reported that voice. BootDrivers must run first. It disposes the previous drivers, creates one
 * driver per selected engine on parallel tasks, and waits for all of them. It then walks each live
 * driver's Avators to fill Cid2DriverMap and AvatorList2, both keyed by cid. Every later public
 * method looks the cid up in Cid2DriverMap and forwards the call with that same cid, so a cid not
 * reported since the last boot throws KeyNotFoundException. Driver messages reach Logs through
 * DrvMessage, and GetLogs drains them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using ScDriver;

namespace ScApplicationBus
{
	public class ScProdDrivers
	{
		public delegate void CallEventHandlerMessage(string mess);
		public event CallEventHandlerMessage OnMessage;

		// Filled by the boot tasks at the same time, so a concurrent dictionary.
		private IDictionary<EnumScDriver, ScBaseDriver> DriverList = new System.Collections.Concurrent.ConcurrentDictionary<EnumScDriver, ScBaseDriver>();

		/// <summary>
		/// Maps each cid to the driver that reported it, and every per-voice method reads it. One
		/// driver instance appears under as many cids as it has live voices.
		/// </summary>
		private Dictionary<int, ScBaseDriver>   Cid2DriverMap  = new Dictionary<int, ScBaseDriver>();
		/// <summary>
		/// Holds a descriptive entry for every mapped cid, alias entries included; AvatorListString
		/// filters the aliases out.
		/// </summary>
		private Dictionary<int, AvatorEntry>   AvatorList2  = new Dictionary<int, AvatorEntry>();

		/// <summary>
		/// Timestamped driver messages, collected by DrvMessage and kept until GetLogs drains them.
		/// </summary>
		private List<string> Logs = new List<string>();

		///////////////////////////////////////////
		/// <summary>
		/// ドライバパラメータ配列から話者定義リストを作る
		/// </summary>
		private ScSpeakerDefinition[] CreateAvatorFixList(EnumScDriver drvkey, ScProdAvator2Driver[] lookup)
		{
			// Projects each parameter entry into a speaker definition, copying preset, title,
			// name, index and display index in array order. An empty array yields an empty
			// definition list.
			return lookup.Select(v => new ScSpeakerDefinition(v.Preset, v.Title, v.AvatorName, v.Index, v.DisplayIndex)).ToArray();
		}

		///////////////////////////////////////////
		/// <summary>
		/// ドライバからのメッセージを整理して溜め込む(ログ)
		/// </summary>
		private void DrvMessage(string message)
		{
			// Prefixes the message with the local time in square brackets, so "ready" becomes
			// "[<local time>] ready". BootDrivers subscribes this method to one driver's
			// OnMessage.
			Logs.Add(string.Format("[{0}] {1}", DateTime.Now.ToLocalTime(), message));
		}

		/// <summary>
		/// ログを吐く(吐いたら空にする)
		/// </summary>
		public List<string> GetLogs()
		{
			// Copies every entry before clearing, so the caller gets a snapshot that later
			// messages cannot change. A second call with no new messages in between returns an
			// empty list.
			List<string> logs = Logs.GetRange(0, Logs.Count);
			Logs.Clear();
			return logs;
		}

		///////////////////////////////////////////
		/// <summary>
		/// ドライバリスト(パラメータが埋まっていない起動直後のもの)
		/// </summary>
		public void BootDrivers(Dictionary<EnumScDriver, bool> selector, Dictionary<string, ScProdAvator2Driver[]> lookup)
		{
			// 廃棄
			foreach (var v in DriverList)
			{
				// Disposes each driver from the previous boot before the dictionaries below drop
				// their references, so a repeated boot releases the old instances first.
				DriverList[v.Key].Dispose(true);
			}

			// データ初期化
			Logs       .Clear();
			// After this reset only engines selected in this call can be reached, and cids from
			// the earlier boot stop resolving.
			DriverList .Clear();
			Cid2DriverMap   .Clear();
			AvatorList2     .Clear();

			// インスタンス並列生成
			var boot = new List<System.Threading.Tasks.Task>();
			// Only entries whose value is true get a task. False entries create nothing, so those
			// engines stay absent from DriverList.
			foreach (var v in selector)
			{
				if (v.Value)
				{
					// クラスのインスタンスを生成し、Dictionaryに詰め込む
					var task = new System.Threading.Tasks.Task(() => {
						// 生成
						switch (v.Key)
						{
							// Each case reads the parameter array under its engine's lookup key.
							// If that key is missing it passes an empty definition array, so the
							// driver is still created, just without configured voices.
							case EnumScDriver.VOICEROID:
								if (lookup.ContainsKey("VoiceroidEx"))
								{
									DriverList.Add(v.Key, new ScDriver.VoiceroidEx.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["VoiceroidEx"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.VoiceroidEx.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.VOICEROID2:
								if (lookup.ContainsKey("Voiceroid2"))
								{
									DriverList.Add(v.Key, new ScDriver.VOICEROID2.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["Voiceroid2"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.VOICEROID2.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.GYNOID_TALK:
								if (lookup.ContainsKey("GynoidTalk"))
								{
									DriverList.Add(v.Key, new ScDriver.GynoidTalk.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["GynoidTalk"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.GynoidTalk.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.AIVOICE:
							// Both enum values build the same driver type from the same lookup
							// key, and each becomes a separate DriverList entry.
							case EnumScDriver.AIVOICE_EDITOR:
								if (lookup.ContainsKey("AIVoice"))
								{
									DriverList.Add(v.Key, new ScDriver.AiVoiceEditor.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["AIVoice"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.AiVoiceEditor.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.CEVIO:
								if (lookup.ContainsKey("CeVIOCS"))
								{
									DriverList.Add(v.Key, new ScDriver.CeVio.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["CeVIOCS"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.CeVio.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.CEVIO_AI:
								if (lookup.ContainsKey("CeVIOAI"))
								{
									DriverList.Add(v.Key, new ScDriver.CeVioAi.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["CeVIOAI"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.CeVioAi.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.VOICEVOX:
								if (lookup.ContainsKey("VoiceVox"))
								{
									DriverList.Add(v.Key, new ScDriver.VoiceVox.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["VoiceVox"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.VoiceVox.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.VOICEVOX_NEMO:
								if (lookup.ContainsKey("VoiceVoxNemo"))
								{
									DriverList.Add(v.Key, new ScDriver.VoiceVoxNemo.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["VoiceVoxNemo"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.VoiceVoxNemo.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.COEIROINK_V2:
							// As above, two enum values share one driver type and one lookup key
							// but get separate instances.
							case EnumScDriver.COEIROINK_V2_INLINE:
								if (lookup.ContainsKey("CoeiroInkv2"))
								{
									DriverList.Add(v.Key, new ScDriver.CoeiroInkv2.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["CoeiroInkv2"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.CoeiroInkv2.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.LMROID:
								if (lookup.ContainsKey("LmRoid"))
								{
									DriverList.Add(v.Key, new ScDriver.LmRoid.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["LmRoid"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.LmRoid.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.SHAREVOX:
								if (lookup.ContainsKey("ShareVox"))
								{
									DriverList.Add(v.Key, new ScDriver.ShareVox.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["ShareVox"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.ShareVox.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.ITAVOICE:
								if (lookup.ContainsKey("Itavoice"))
								{
									DriverList.Add(v.Key, new ScDriver.Itavoice.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["Itavoice"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.Itavoice.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							// This case alone also subscribes DrvMessage to the new driver's
							// OnMessage right after adding it, so that driver's messages end up in
							// Logs.
							case EnumScDriver.VOICEPEAK:
								if (lookup.ContainsKey("Voicepeak"))
								{
									DriverList.Add(v.Key, new ScDriver.VoicePeak.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["Voicepeak"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.VoicePeak.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								((ScDriver.VoicePeak.ScDeviceDriver)DriverList[v.Key]).OnMessage += DrvMessage;
								break;
							case EnumScDriver.SOFTALK:
								if (lookup.ContainsKey("SofTalk"))
								{
									DriverList.Add(v.Key, new ScDriver.SofTalk.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["SofTalk"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.SofTalk.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.AITALK3:
								if (lookup.ContainsKey("AITalk3"))
								{
									DriverList.Add(v.Key, new ScDriver.AItalk3.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["AITalk3"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.AItalk3.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.AITALK3_KANSAI:
								if (lookup.ContainsKey("AITalk3Kansai"))
								{
									DriverList.Add(v.Key, new ScDriver.AItalk3Kansai.ScDeviceDriver(CreateAvatorFixList(v.Key, lookup["AITalk3Kansai"])));
								}
								else
								{
									DriverList.Add(v.Key, new ScDriver.AItalk3Kansai.ScDeviceDriver(new ScDriver.ScSpeakerDefinition[] { }));
								}
								break;
							case EnumScDriver.BOUYOMICHAN:
								// These drivers take no definition array and do not read lookup at
								// all.
								DriverList.Add(v.Key, new ScDriver.BouyomiChan.ScDeviceDriver());
								break;
							case EnumScDriver.SAPI5:
								DriverList.Add(v.Key, new ScDriver.SAPI5.ScDeviceDriver());
								break;
							case EnumScDriver.SAPI5_AMITALK_BETA:
								// A separate enum value that builds the same driver type as the
								// case above, under its own key.
								DriverList.Add(v.Key, new ScDriver.SAPI5.ScDeviceDriver());
								break;
							case EnumScDriver.SAPI5_AITALK:
							case EnumScDriver.SAPI5_CEVIO:
							case EnumScDriver.SAPI5_ZUNDA:
							// The listed values and any unlisted value create nothing. The task
							// ends without an add, so these engines have no driver and no cids.
							default:
								break;
						}
					});
					// Each lambda captures the current selector entry; in C# 5 and later a foreach
					// variable is fresh per iteration, so every task builds its own engine. The
					// tasks start cold and are only started after being added to boot.
					boot.Add(task);
					task.Start();
				}
			}
			// Every selected engine is created on its own task, and all of them must finish before
			// the voice list is rebuilt. Each task adds to DriverList, a concurrent dictionary, so
			// their writes are safe. If a constructor throws, WaitAll raises an
			// AggregateException, and the voice map, cleared above, is left empty.
			System.Threading.Tasks.Task.WaitAll(boot.ToArray());

			// Only drivers that report IsAlive contribute voices. A driver that was created but is
			// not alive stays in DriverList, yet none of its cids resolve.
			foreach (var drv in DriverList)
			{
				if (drv.Value.IsAlive)
				{
					foreach (var avt in drv.Value.Avators)
					{
						var ent = new AvatorEntry();
						// The cid is the key across all engines. A cid that two live drivers
						// report, as the two keys of one engine do, is mapped once.
						Cid2DriverMap[avt.Key] = drv.Value;
						AvatorList2  [avt.Key] = ent;
						ent.AvatorName   = avt.Value.AvatorName;
						ent.cid          = avt.Key;
						ent.DisplayIndex = avt.Value.DisplayIndex;
						ent.DrvName      = drv.Value.ScDriverName;
						ent.DrvVersion   = drv.Value.ScDriverVersion;
						// Records the bitness of this host process, 64 or 32, not the bitness of
						// the engine.
						ent.Platform     = Environment.Is64BitProcess ? 64 : 32;
						ent.ProdName     = drv.Value.ScDriverProdName;
						// Alias cids are kept in both maps, so calls made with an alias cid still
						// reach the driver; only the name list hides them.
						ent.IsAlias      = avt.Value.IsAliasCode;
						ent.IsOutsideList = avt.Value.IsOutsideCidList;
					}
				}
			}
		}

		///////////////////////////////////////////
		/// <summary>
		/// ドライバリスト(アバター名リスト形式)
		/// </summary>
		public Dictionary<int, string> AvatorListString()
		{
			// Maps cid to name without the alias entries. For example, cids 2000 and 2001, where
			// 2001 is an alias, give {2000: name}.
			return AvatorList2.Where(v => !v.Value.IsAlias).ToDictionary(k => k.Key, v => v.Value.AvatorName);
		}

		///////////////////////////////////////////
		/// <summary>
		/// ドライバリスト(ドライバリスト詳細形式)
		/// </summary>
		public Dictionary<int, AvatorEntry> AvatorListEntity()
		{
			// Returns the live dictionary, not a copy. Changes the caller makes affect this
			// object, and a later BootDrivers clears the instance the caller holds.
			return AvatorList2;
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定アバターの初期パラメータを取得する
		/// </summary>
		public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> TakeDefaultParam(int cid)
		{
			// The driver builds the nested parameter dictionaries; this layer adds only the cid
			// lookup.
			return Cid2DriverMap[cid].GetAvatorParams2(cid);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定アバターの現在のパラメータを取得する
		/// </summary>
		public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> TakeCurrentParam(int cid)
		{
			return Cid2DriverMap[cid].GetAvatorParams_current2(cid);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定効果のパラメータを設定
		/// </summary>
		public void SetEffect(int cid, EnumVoiceEffect effect, decimal value)
		{
			// Passes the value straight to the cid's driver; no range check happens at this layer.
			Cid2DriverMap[cid].SetVoiceEffect(cid, effect, value);
		}

		public void SetEmotion(int cid, string emotion, decimal value)
		{
			// Passes emotion names through as given. Which names are accepted is decided by the
			// driver that owns the cid.
			Cid2DriverMap[cid].SetVoiceEmotion(cid, emotion, value);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定効果のパラメータをもらう
		/// </summary>
		public decimal GetEffect(int cid, EnumVoiceEffect effect)
		{
			// Reads the value back from the same driver that SetEffect wrote to, resolved through
			// the same cid.
			return Cid2DriverMap[cid].GetVoiceEffect(cid, effect);
		}

		public decimal GetEmotion(int cid, string emotion)
		{
			return Cid2DriverMap[cid].GetVoiceEmotion(cid, emotion);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定したアバターの全てのパラメータを設定値に戻す
		/// </summary>
		public void ResetEffect(int cid)
		{
			// Resets only the given cid, through the driver that owns it. Other voices on the same
			// driver are not passed to this call.
			Cid2DriverMap[cid].ResetVoiceEffect(cid);
		}

		public void ResetEmotion(int cid)
		{
			Cid2DriverMap[cid].ResetVoiceEmotion(cid);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定したアバターにする
		/// </summary>
		public void SetAvator(int cid)
		{
			// Only the driver that owns this cid receives the selection.
			Cid2DriverMap[cid].SetAvator(cid);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定したテキストを喋らせる(同期実行)
		/// </summary>
		public double Talk(int cid, string talkText)
		{
			// Synchronous playback; the driver's double result is returned as is.
			return Cid2DriverMap[cid].Play(cid, talkText);
		}

		public double Talk(int cid, string[] talkTexts)
		{
			// Hands the whole array to the driver in one call rather than looping over it here.
			return Cid2DriverMap[cid].Play(cid, talkTexts);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定したテキストを喋らせる(非同期実行)
		/// </summary>
		public void TalkAsync(int cid, string talkText)
		{
			// Returns once the driver's PlayAsync returns; nothing here waits for playback to
			// finish.
			Cid2DriverMap[cid].PlayAsync(cid, talkText);
		}

		public void TalkAsync(int cid, string[] talkTexts)
		{
			Cid2DriverMap[cid].PlayAsync(cid, talkTexts);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 指定したテキストを指定のファイルに保存する
		/// </summary>
		public void Save(int cid, string talkText, string filepath)
		{
			// Passes the file path to the driver unchanged. This layer neither checks the path nor
			// creates folders.
			Cid2DriverMap[cid].Save(cid, talkText, filepath);
		}

		public void Save(int cid, string[] talkTexts, string filepath)
		{
			Cid2DriverMap[cid].Save(cid, talkTexts, filepath);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 出力先のデバイスを指定する
		/// </summary>
		public void SetPlayDeviceName(int cid, string devName)
		{
			// Chooses the output device by name; the index overload below reaches the same
			// SetPlayDev on the cid's driver.
			Cid2DriverMap[cid].SetPlayDev(cid, devName);
		}

		public void SetPlayDeviceIndex(int cid, int devIndex)
		{
			Cid2DriverMap[cid].SetPlayDev(cid, devIndex);
		}

		///////////////////////////////////////////
		/// <summary>
		/// 出力先のデバイスリストを取り出す
		/// </summary>
		public Dictionary<int, string> GetPlayDevices(int cid)
		{
			// The device list is requested per cid, so voices on different engines can report
			// different lists.
			return Cid2DriverMap[cid].GetPlayDevs(cid);
		}
	}
}
