using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Source-generated JSON context for <see cref="EditorThemeFile"/>, written like the preferences.
/// </summary>
[JsonSerializable(typeof(EditorThemeFile))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class EditorThemeFileJsonContext : JsonSerializerContext;
