/*
 * Holds one shared set of serializer options: web defaults (camelCase names), indented output,
 * case-insensitive reading, and null properties left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FenveVex.Core.Serialization;

/// <summary>Shared JSON options (camelCase, pretty).</summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
