using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using ColorDocument.Avalonia;

namespace Telsaren.Studio.Services;

/// <summary>
/// Source-generated JSON context for AOT/trimming-safe serialization of Preferences.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Preferences))]
internal partial class PreferencesJsonContext : JsonSerializerContext;
