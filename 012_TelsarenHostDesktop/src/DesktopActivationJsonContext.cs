using System.Text.Json.Serialization;

namespace Telsaren.Host.Desktop;

[JsonSerializable(typeof(DesktopActivationRelay.ActivationPayload))]
internal partial class DesktopActivationJsonContext : JsonSerializerContext;
