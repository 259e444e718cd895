#nullable enable
using System.Buffers.Binary;
using System.CodeDom.Compiler;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services
{
    /// <summary>
    /// Source-generated JSON metadata for <see cref="Preferences"/>, written
    /// indented with camel-case property names. The metadata is produced at
    /// build time, so it survives trimming.
    /// </summary>
    [JsonSerializable(typeof(Preferences))]
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    internal partial class PreferencesJsonContext : JsonSerializerContext
    {
    }
}
