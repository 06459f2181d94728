using MessagePack;

namespace eStation.Common.Entity
{
    /// <summary>
    /// Fields are written by integer key, so the key numbers are the wire layout; add new keys
    /// instead of renumbering. This type is also read from JSON over BLE, so property names matter
    /// too.
    /// </summary>
    [MessagePackObject]
    public class ApConfig
    {
        [Key(0)]
        public string ID { get; set; } = string.Empty;
        [Key(1)]
        public string Alias { get; set; } = string.Empty;
        [Key(2)]
        public string Group { get; set; } = string.Empty;
        [Key(3)]
        public string InstanceID { get; set; } = string.Empty;
        [Key(4)]
        public string Key { get; set; } = string.Empty;
        [Key(5)]
        public string Server { get; set; } = string.Empty;
        [Key(6)]
        public string[] ConnParam { get; set; } = Array.Empty<string>();
        [Key(7)]
        public bool Encrypt { get; set; }
        [Key(8)]
        public bool AutoIP { get; set; }
        [Key(9)]
        public string LocalIP { get; set; } = string.Empty;
        [Key(10)]
        public string Subnet { get; set; } = string.Empty;
        [Key(11)]
        public string Gateway { get; set; } = string.Empty;
        [Key(12)]
        public int Heartbeat { get; set; }
        [Key(13)]
        public int Version { get; set; }
    }
}
