/*
 * Converts WebPageWidth to and from a JSON string holding exactly its member name, so a value read
 * back always equals the one written.
 */
namespace Telsaren.StdLib.Web.Controls;

/// <summary>
/// Converts <c>WebPageWidth</c> between its stable wire name and enum
/// value without changing Telsaren's declaration-order enum encoding.
/// </summary>
public sealed class WebPageWidthJsonConverter
    : System.Text.Json.Serialization.JsonConverter<WebPageWidth>
{
    public override WebPageWidth Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type type,
        System.Text.Json.JsonSerializerOptions options)
    {
        // TryParse also accepts digits, surrounding spaces and undefined numbers; the IsDefined
        // check and the ordinal ToString comparison reject all of these, along with non-string
        // tokens.
        if (reader.TokenType != System.Text.Json.JsonTokenType.String ||
            reader.GetString() is not { } wire ||
            !Enum.TryParse<WebPageWidth>(wire, out var width) ||
            !Enum.IsDefined(width) ||
            !string.Equals(width.ToString(), wire, StringComparison.Ordinal))
            throw new System.Text.Json.JsonException(
                "Invalid pageWidth; expected Contained or FullWidth.");
        return width;
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        WebPageWidth value,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Refusing undefined values keeps Write from emitting digit text that Read would not
        // accept.
        if (!Enum.IsDefined(value))
            throw new System.Text.Json.JsonException("Invalid pageWidth.");
        writer.WriteStringValue(value.ToString());
    }
}
