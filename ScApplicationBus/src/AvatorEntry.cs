/*
 * Serializable data contract holding a display index, names, an integer platform value, a driver
 * name and version, and two flags; each property is a DataMember, so all nine travel when
 * serialized.
 */
namespace ScApplicationBus
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AvatorEntry
    {
        [DataMember] public int cid { get; set; }
        [DataMember] public int DisplayIndex { get; set; }
        [DataMember] public string AvatorName { get; set; }
        [DataMember] public string ProdName { get; set; }
        [DataMember] public int Platform { get; set; }
        [DataMember] public string DrvName { get; set; }
        [DataMember] public string DrvVersion { get; set; }

        [DataMember] public bool IsAlias { get; set; }
        [DataMember] public bool IsOutsideList { get; set; }
    }
}
