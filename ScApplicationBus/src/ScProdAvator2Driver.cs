/*
 * Serializable record pairing a preset and title with a name and two indexes, all set by its one
 * constructor.
 */
namespace ScApplicationBus
{
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class ScProdAvator2Driver
    {
        [DataMember] public int Preset { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public string AvatorName { get; set; }
        [DataMember] public int Index { get; set; }
        [DataMember] public int DisplayIndex { get; set; }


        /// <summary>
        /// Arguments are stored as given, without checks, so null strings or negative indexes pass
        /// through unchanged.
        /// </summary>
        public ScProdAvator2Driver(int preset, string title, string avatorname, int index, int dispIdx)
        {
            Preset = preset;
            Title = title;
            AvatorName = avatorname;
            Index = index;
            DisplayIndex = dispIdx;
        }
    }
}
