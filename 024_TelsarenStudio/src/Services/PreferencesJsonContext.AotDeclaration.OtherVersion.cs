using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// AOT-safe source-generated serialization metadata for <see cref="Preferences"/>.
/// Reflection-based JsonSerializer.Serialize would trim-warn IL2026/IL3050 because
/// the default settings use reflection over a trimmable property set; the source
/// generator emits static metadata that can never be trimmed away.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Preferences))]
internal partial class PreferencesJsonContext : JsonSerializerContext { }
