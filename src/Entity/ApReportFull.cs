using MessagePack;

namespace eStation.Common.Entity
{
    /// <summary>
    /// Nests the full ApInfo and ApConfig, so key changes in either change this message.
    /// </summary>
    [MessagePackObject]
    public class ApReportFull
    {
        [Key(0)]
        public string ID { get; set; } = string.Empty;
        [Key(1)]
        public ApInfo Infor { get; set; } = new ApInfo();
        [Key(2)]
        public ApConfig Config { get; set; } = new ApConfig();
    }
}
