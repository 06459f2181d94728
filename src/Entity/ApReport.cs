using MessagePack;

namespace eStation.Common.Entity
{
    /// <summary>
    /// Key numbers are the wire layout; keep them stable.
    /// </summary>
    [MessagePackObject]
    public class ApReport
    {
        [Key(0)]
        public string ID { get; set; } = string.Empty;
        [Key(1)]
        public int ConfigVersion { get; set; }
        [Key(2)]
        public string ApVersion { get; set; } = string.Empty;
        [Key(3)]
        public string ModVersion { get; set; } = string.Empty;
        [Key(4)]
        public string Message { get; set; } = string.Empty;
    }
}
