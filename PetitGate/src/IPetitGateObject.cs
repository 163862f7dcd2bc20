/*
 * Declares the WCF operations that one gate process exposes over its named pipe. Every operation
 * except ScanDevice, AvatorListEntity and GetLogs takes a cid that selects the voice. ScanDevice
 * carries the engine selector and the lookup table used to boot drivers. Operations without
 * IsOneWay are request-reply, so even the void ones make the caller wait for the service to
 * finish.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ScApplicationBus;
using ScDriver;

namespace PetitGate
{
    /// <summary>
    /// PetitGate32w/64wが公開するWCFサービス契約
    /// PetitGateAPIClientが両方のゲートに対して呼び出す
    /// </summary>
    [ServiceContract]
    public interface IPetitGateObject
    {
        [OperationContract]
        void ScanDevice(Dictionary<EnumScDriver, bool> selector, Dictionary<string, ScProdAvator2Driver[]> lookup);

        [OperationContract]
        Dictionary<int, AvatorEntry> AvatorListEntity();

        [OperationContract]
        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> TakeDefaultParam2(int cid);

        [OperationContract]
        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> TakeCurrentParam2(int cid);

        [OperationContract]
        void SetEffect(int cid, EnumVoiceEffect effect, decimal value);

        [OperationContract]
        decimal GetEffect(int cid, EnumVoiceEffect effect);

        [OperationContract]
        void SetEmotion(int cid, string emotion, decimal value);

        [OperationContract]
        decimal GetEmotion(int cid, string emotion);

        [OperationContract]
        void ResetEffect(int cid);

        [OperationContract]
        void ResetEmotion(int cid);

        [OperationContract]
        void SetAvator(int cid);

        [OperationContract]
        double Talk(int cid, string talkText);

        /// <summary>
        /// A WCF contract cannot hold two operations with the same name, so each text-array
        /// overload gets its own numbered name.
        /// </summary>
        [OperationContract]
        double Talk2(int cid, string[] talkTexts);

        /// <summary>
        /// Not marked one-way, so the reply still waits for the service method to return.
        /// </summary>
        [OperationContract]
        void TalkAsync(int cid, string talkText);

        [OperationContract]
        void TalkAsync2(int cid, string[] talkTexts);

        [OperationContract]
        void Save(int cid, string talkText, string filePath);

        [OperationContract]
        void Save2(int cid, string[] talkTexts, string filePath);

        [OperationContract]
        Dictionary<int, string> GetPlayDevices(int cid);

        [OperationContract]
        void SetPlayDeviceName(int cid, string devName);

        [OperationContract]
        void SetPlayDeviceIndex(int cid, int devIndex);

        [OperationContract]
        List<string> GetLogs();
    }
}
