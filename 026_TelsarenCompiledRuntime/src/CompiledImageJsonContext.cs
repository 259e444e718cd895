using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace Telsaren.CompiledRuntime;

[JsonSerializable(typeof(CompiledImageManifest))]
[JsonSerializable(typeof(ImmutableArray<CompiledImageSource>))]
[JsonSerializable(typeof(CompiledImageSource[]))]
internal partial class CompiledImageJsonContext : JsonSerializerContext
{
}
