// Stand-in for the engine driver library ScDriver: one speaker definition of a lookup table.
namespace ScDriver
{
    /// <summary>
    /// A voice that a driver offers under one cid.
    /// </summary>
    public class ScSpeakerDefinition
    {
        public int Preset { get; }
        public string Title { get; }
        public string AvatorName { get; }
        public int DisplayIndex { get; }

        /// <summary>
        /// Set by the driver: a second definition for an installed title is an alias.
        /// </summary>
        public bool IsAliasCode { get; set; }

        /// <summary>
        /// Set by the driver: an installed voice that no definition names.
        /// </summary>
        public bool IsOutsideCidList { get; set; }

        public ScSpeakerDefinition(int preset, string title, string avatorname, int index, int displayIndex)
        {
            this.Preset = preset;
            this.Title = title;
            this.AvatorName = avatorname;
            this.DisplayIndex = displayIndex;
        }
    }
}
