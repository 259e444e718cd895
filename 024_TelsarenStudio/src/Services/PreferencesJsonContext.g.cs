namespace Telsaren.Studio.Services;

[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Telsaren.Studio.Models.Preferences))]
internal partial class PreferencesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
}
