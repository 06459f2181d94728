using MessagePack;

namespace eStation.Common.Entity
{
    /// <summary>
    /// Version 1 download order; OTADataV2 puts Code at key 3, so the two layouts do not match.
    /// </summary>
    [MessagePackObject]
    public class OTAData
    {
        [Key(0)]
        public string DownloadUrl { get; set; } = string.Empty;
        [Key(1)]
        public string ConfirmUrl { get; set; } = string.Empty;
        [Key(2)]
        public int Type { get; set; }
        [Key(3)]
        public string Version { get; set; } = string.Empty;
        [Key(4)]
        public string Name { get; set; } = string.Empty;
        [Key(5)]
        public string MD5 { get; set; } = string.Empty;
    }
}
