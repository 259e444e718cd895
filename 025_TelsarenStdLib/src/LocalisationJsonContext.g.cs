namespace Telsaren.StdLib
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Telsaren.StdLib.LocalisationManifest), TypeInfoPropertyName = "Manifest")]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Collections.Generic.Dictionary<string, string>), TypeInfoPropertyName = "StringTable")]
    internal partial class LocalisationJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
