/*
 * Declares the request-reply WCF operations of the front API. The Talk, Save and TalkAsync calls
 * carry per-call effects and emotions as name-to-value maps, and their numbered variants take
 * arrays of texts. ProductScan, BootHttpService and Shutdown take no arguments and return nothing.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace ScFunctions
{
    /// <summary>
    /// FrontAPIのWCFサービス契約
    /// ScAPIsが実装し、FrontAPIListenerがCentralGateで公開する
    /// </summary>
    [ServiceContract]
    public interface IScAPIs
    {
        [OperationContract]
        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetDefaultParams2(int cid);

        [OperationContract]
        Dictionary<string, Dictionary<string, Dictionary<string, decimal>>> GetCurrentParams2(int cid);

        [OperationContract]
        void ResetParams2(int cid);

        [OperationContract]
        Dictionary<int, string> AvatorList();

        /// <summary>
        /// Unlike AvatorList, each cid maps to a string-keyed dictionary rather than a single
        /// string.
        /// </summary>
        [OperationContract]
        Dictionary<int, Dictionary<string, string>> AvatorList2();

        [OperationContract]
        Dictionary<int, Dictionary<string, string>> AvatorListDetail2();

        [OperationContract]
        string Version();

        /// <summary>
        /// A separate operation from Version, with the same signature; both names are exposed.
        /// </summary>
        [OperationContract]
        string Verson();

        /// <summary>
        /// Unlike the gate's Talk, this call also carries a file path and the effects and emotions
        /// for the call.
        /// </summary>
        [OperationContract]
        double Talk(int cid, string talktext, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        [OperationContract]
        double Talk2(int cid, string[] talktexts, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        /// <summary>
        /// Void but request-reply, so the caller waits for the service method to return.
        /// </summary>
        [OperationContract]
        void TalkAsync(int cid, string talktext, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        [OperationContract]
        void TalkAsync2(int cid, string[] talktexts, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        /// <summary>
        /// Returns a double, unlike the gate contract's Save, which returns nothing.
        /// </summary>
        [OperationContract]
        double Save(int cid, string talktext, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        [OperationContract]
        double Save2(int cid, string[] talktexts, string filepath, Dictionary<string, decimal> effects, Dictionary<string, decimal> emotions);

        [OperationContract]
        int CheckCid(int cid);

        [OperationContract]
        void ProductScan();

        [OperationContract]
        void BootHttpService();

        [OperationContract]
        void Shutdown();
    }
}
