/*
 * Holds five read-write properties, all marked DataMember, so a data contract serializer writes
 * and reads each of them; the type contains no logic.
 */
using System.Runtime.Serialization;

namespace ScFunctions
{
    [DataContract]
    public class Avator
    {
        [DataMember]
        public int Cid { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Prod { get; set; }
        [DataMember]
        public string Platform { get; set; }
        [DataMember]
        public bool IsAlias { get; set; }
    }
}
