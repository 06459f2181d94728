namespace eStation.Common.Entity
{
    /// <summary>
    /// Has no Key attributes, unlike the keyed entities.
    /// </summary>
    public class ModVersion
    {
        public string SP { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
    }
}
