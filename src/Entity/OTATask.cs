using MessagePack;

namespace eStation.Common.Entity
{
    [MessagePackObject]
    public class OTATask
    {
        [Key(0)]
        public int Type { get; set; }
        [Key(1)]
        public string Firmware { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty array rather than null.
        /// </summary>
        [Key(2)]
        public string[] TagIDList { get; set; } = Array.Empty<string>();
    }
}
