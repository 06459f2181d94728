using MessagePack;

namespace eStation.Common.Entity
{
    [MessagePackObject]
    public class TagResult
    {
        [Key(0)]
        public string TagId { get; set; } = string.Empty;
        [Key(1)]
        public int RfPower { get; set; }
        [Key(2)]
        public byte Battery { get; set; }
        [Key(3)]
        public byte Version { get; set; }
        [Key(4)]
        public byte Status { get; set; }
        [Key(5)]
        public int Token { get; set; }
        [Key(6)]
        public int Temperature { get; set; }
        [Key(7)]
        public int Channel { get; set; }
        [Key(8)]
        public byte[]? UtcTime { get; set; }
        /// <summary>
        /// A byte array here but a single byte in TagHeartbeat; copying between the two needs a
        /// conversion.
        /// </summary>
        [Key(9)]
        public byte[]? TimePercent { get; set; }
        [Key(10)]
        public byte Count { get; set; }
    }
}
