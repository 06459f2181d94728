using MessagePack;
using eStation.Common.Enum;

namespace eStation.Common.Entity
{
    /// <summary>
    /// Key numbers are the wire layout; keep them stable.
    /// </summary>
    [MessagePackObject]
    public class ApHeartbeat
    {
        [Key(0)]
        public string Id { get; set; } = string.Empty;
        [Key(1)]
        public int ConfigVersion { get; set; }
        [Key(2)]
        public string ApVersion { get; set; } = string.Empty;
        [Key(3)]
        public string ModVersion { get; set; } = string.Empty;
        [Key(4)]
        public MessageCode Message { get; set; }
        [Key(5)]
        public string MessageEx { get; set; } = string.Empty;
        [Key(6)]
        public int WaitCount { get; set; }
        [Key(7)]
        public int SendCount { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null.
        /// </summary>
        [Key(8)]
        public List<TagHeartbeat> Tags { get; set; } = new List<TagHeartbeat>();
    }
}
