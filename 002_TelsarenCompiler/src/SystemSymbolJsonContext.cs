namespace Telsaren.Compiler
{
    /// <summary>
    /// Source generated JsonSerializerContext.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::Telsaren.Compiler.SystemSymbolRegistry.Manifest), TypeInfoPropertyName = "Manifest")]
    internal partial class SystemSymbolJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
