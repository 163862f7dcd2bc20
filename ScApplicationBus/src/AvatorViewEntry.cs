/*
 * Serializable data contract of four properties, each marked DataMember so it is written and read
 * when the object is serialized.
 */
namespace ScApplicationBus
{
    using System.Runtime.Serialization;

    /// <summary>
    /// アバター情報
    /// </summary>
    [DataContract]
    public class AvatorViewEntry
    {
        [DataMember] public int cid { get; set; }
        [DataMember] public string AvatorName { get; set; }
        [DataMember] public string ProdName { get; set; }
        [DataMember] public int Platform { get; set; }
    }
}
