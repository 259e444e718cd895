using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// JSON source-generation context for <see cref="Preferences"/>.
/// </summary>
[JsonSerializable(typeof(Preferences))]
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class PreferencesJsonContext : JsonSerializerContext;
