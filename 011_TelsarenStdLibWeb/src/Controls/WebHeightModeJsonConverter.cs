/*
 * Reads and writes WebHeightMode as its exact declared member name inside a JSON string, so the
 * wire form does not depend on the enum's numeric values.
 */
namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Wire conversion helpers. The dispatch contracts carry the stable enum
/// names instead of the enum declaration order.
/// </summary>
public sealed class WebHeightModeJsonConverter
    : System.Text.Json.Serialization.JsonConverter<WebHeightMode>
{
    public override WebHeightMode Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type type,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Only an ordinal match with a defined member's name passes, so numeric strings like "1"
        // fail because ToString gives the name; case variants, padded text and non-string tokens
        // fail as well.
        if (reader.TokenType != System.Text.Json.JsonTokenType.String ||
            reader.GetString() is not { } wire ||
            !Enum.TryParse<WebHeightMode>(wire, out var mode) ||
            !Enum.IsDefined(mode) ||
            !string.Equals(mode.ToString(), wire, StringComparison.Ordinal))
            throw new System.Text.Json.JsonException(
                "Invalid heightMode; expected Fixed or FillRemaining.");
        return mode;
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        WebHeightMode value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // An undefined numeric value is refused rather than written as digits, which Read would
        // then reject.
        if (!Enum.IsDefined(value))
            throw new System.Text.Json.JsonException("Invalid heightMode.");
        writer.WriteStringValue(value.ToString());
    }
}
