/*
 * Supplies one shared set of JSON serializer settings: camelCase names matched case-sensitively,
 * unknown members rejected, compact output, and enums only as camelCase strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorriNix.Contracts;

internal static class IpcJson
{
    internal static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: false),
            },
        };
    }
}
