using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.WebCanvas.Client;

/// <summary>Source-generated JSON for the client ListBox snapshot and paint result (the browser worker runs trimmed).</summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(WebListBoxClientSnapshot))]
[JsonSerializable(typeof(WebListBoxClientPaintResult))]
internal sealed partial class WebListBoxClientJsonContext : JsonSerializerContext;
