using System.Text.Json;

namespace eStation.Common.Data
{
    public static class Constants
    {
        public static readonly JsonSerializerOptions OptionDisplay = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public static readonly JsonSerializerOptions OptionConvert = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };
    }
}
