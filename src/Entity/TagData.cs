using MessagePack;

namespace eStation.Common.Entity
{
    [MessagePackObject]
    public class TagData
    {
        [Key(0)]
        public string ID { get; set; } = string.Empty;
        [Key(1)]
        public int Token { get; set; }
        /// <summary>
        /// Null Data cancels the tag's queued update instead of replacing it.
        /// </summary>
        [Key(2)]
        public byte[]? Data { get; set; }
    }
}
