using Telsaren.Studio.Models;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Services;

[JsonSerializable(typeof(Preferences))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class PreferencesJsonContext: JsonSerializerContext;
