using System.Text.Json.Serialization;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Source-generated JSON context for every type reachable
/// from <see cref="Preferences"/>. Marking the root type
/// with [JsonSerializable] makes the source-gen pipeline emit a
/// per-type serialiser at build time.
///
/// PreferencesService.Load/Save call into the context through the
/// generic non-reflection-based overloads
/// (<c>Deserialize(string, JsonTypeInfo&lt;T&gt;)</c>) so no
/// reflection type binding ever fires at runtime.
/// </summary>
[JsonSerializable(typeof(Preferences))]
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class PreferencesJsonContext : JsonSerializerContext;
