using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Preferences))]
internal partial class PreferencesJsonContext : JsonSerializerContext
{
}
