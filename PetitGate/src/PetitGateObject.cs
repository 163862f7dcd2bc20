/*
 * Implements the gate contract by forwarding each call, unchanged, to a single ScProdDrivers
 * instance. Numbered contract names map onto the drivers' overloads or differently named methods;
 * for example Talk2 goes to Talk with a string array, and TakeDefaultParam2 goes to
 * TakeDefaultParam. The service behavior makes WCF use one object for every client and admit only
 * one call at a time. As a result, the Drivers field is shared by all callers but never entered
 * concurrently. An exception from the drivers reaches the client as a WCF fault.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ScApplicationBus;
using ScDriver;

namespace PetitGate
{
    /// <summary>
    /// ゲートの本体
    /// IPetitGateObjectの各操作を一つのScProdDriversに渡す
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single, InstanceContextMode = InstanceContextMode.Single)]
    public class PetitGateObject : IPetitGateObject
    {
        /// <summary>
        /// Lives as long as the hosted object, which the host keeps for the whole process, so state
        /// set by one client's call is seen by the next client.
        /// </summary>
        private ScProdDrivers Drivers = new ScProdDrivers();

        public void ScanDevice(Dictionary<EnumScDriver, bool> selector, Dictionary<string, ScProdAvator2Driver[]> lookup)
        {
            // Each scan passes the client's selector and lookup straight through; a repeated scan
            // calls BootDrivers again on the same instance.
            this.Drivers.BootDrivers(selector, lookup);
        }

        public Dictionary<int, AvatorEntry> AvatorListEntity()
        {
            return this.Drivers.AvatorListEntity();
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> TakeDefaultParam2(int cid)
        {
            return this.Drivers.TakeDefaultParam(cid);
        }

        public Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> TakeCurrentParam2(int cid)
        {
            // Differs from TakeDefaultParam2 only in reading the cid's current values.
            return this.Drivers.TakeCurrentParam(cid);
        }

        public void SetEffect(int cid, EnumVoiceEffect effect, decimal value)
        {
            this.Drivers.SetEffect(cid, effect, value);
        }

        public decimal GetEffect(int cid, EnumVoiceEffect effect)
        {
            return this.Drivers.GetEffect(cid, effect);
        }

        public void SetEmotion(int cid, string emotion, decimal value)
        {
            this.Drivers.SetEmotion(cid, emotion, value);
        }

        public decimal GetEmotion(int cid, string emotion)
        {
            return this.Drivers.GetEmotion(cid, emotion);
        }

        public void ResetEffect(int cid)
        {
            this.Drivers.ResetEffect(cid);
        }

        public void ResetEmotion(int cid)
        {
            this.Drivers.ResetEmotion(cid);
        }

        public void SetAvator(int cid)
        {
            this.Drivers.SetAvator(cid);
        }

        public double Talk(int cid, string talkText)
        {
            return this.Drivers.Talk(cid, talkText);
        }

        public double Talk2(int cid, string[] talkTexts)
        {
            // The array overload of Talk; the contract needs a separate name for it.
            return this.Drivers.Talk(cid, talkTexts);
        }

        public void TalkAsync(int cid, string talkText)
        {
            // Returns once Drivers.TalkAsync returns, and only then does the WCF reply go back.
            this.Drivers.TalkAsync(cid, talkText);
        }

        public void TalkAsync2(int cid, string[] talkTexts)
        {
            // Same as TalkAsync with several texts, through the array overload.
            this.Drivers.TalkAsync(cid, talkTexts);
        }

        public void Save(int cid, string talkText, string filePath)
        {
            this.Drivers.Save(cid, talkText, filePath);
        }

        public void Save2(int cid, string[] talkTexts, string filePath)
        {
            // Array overload of Save, exposed under the name Save2.
            this.Drivers.Save(cid, talkTexts, filePath);
        }

        public Dictionary<int, string> GetPlayDevices(int cid)
        {
            return this.Drivers.GetPlayDevices(cid);
        }

        public void SetPlayDeviceName(int cid, string devName)
        {
            this.Drivers.SetPlayDeviceName(cid, devName);
        }

        public void SetPlayDeviceIndex(int cid, int devIndex)
        {
            this.Drivers.SetPlayDeviceIndex(cid, devIndex);
        }

        public List<string> GetLogs()
        {
            // The only operation with no cid; it returns whatever the shared drivers have
            // collected.
            return this.Drivers.GetLogs();
        }
    }
}
