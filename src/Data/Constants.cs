/*
 * Shared serializer settings: indented JSON for logs, camelCase case-insensitive JSON for
 * converting payloads, and MessagePack options.
 */
using MessagePack;
using MessagePack.Resolvers;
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

        /// <summary>
        /// The composite resolver tries the generated resolver first and falls back to the standard
        /// one for other types.
        /// </summary>
        public static readonly MessagePackSerializerOptions OptionPack = MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(GeneratedMessagePackResolver.Instance, StandardResolver.Instance));
    }
}
