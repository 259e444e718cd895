/*
 * Shared System.Text.Json settings: camelCase names on write, case-insensitive name matching on
 * read, compact unindented output.
 */
using System.Text.Json;

namespace Telsaren.LLM;

internal static class JsonDefaults
{
    internal static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
    };
}
