using MessagePack;
using eStation.Common.Enum;

namespace eStation.Common.Entity
{
    /// <summary>
    /// Sent as MessagePack and also as JSON over HTTP, so both the key numbers and the property
    /// names are seen outside.
    /// </summary>
    [MessagePackObject]
    public class ApInfo
    {
        [Key(0)]
        public string ID { get; set; } = string.Empty;
        [Key(1)]
        public string IP { get; set; } = string.Empty;
        [Key(2)]
        public string MAC { get; set; } = string.Empty;
        [Key(3)]
        public APType ApType { get; set; }
        [Key(4)]
        public string ApVersion { get; set; } = string.Empty;
        [Key(5)]
        public string ModVersion { get; set; } = string.Empty;
        [Key(6)]
        public string MID { get; set; } = string.Empty;
        [Key(7)]
        public string UID { get; set; } = string.Empty;
        [Key(8)]
        public string EB { get; set; } = string.Empty;
        [Key(9)]
        public string Key { get; set; } = string.Empty;
        [Key(10)]
        public int DiskSize { get; set; }
        /// <summary>
        /// DiskSize and FreeSpace are in MiB, filled from byte counts shifted right by 20.
        /// </summary>
        [Key(11)]
        public int FreeSpace { get; set; }
        /// <summary>
        /// Unix seconds, set once when the device info is first made.
        /// </summary>
        [Key(12)]
        public long FirstTime { get; set; }
    }
}
