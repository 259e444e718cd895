/*
 * Control height modes, serialized to JSON through the converter named in the attribute.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Controls;

[JsonConverter(typeof(WebHeightModeJsonConverter))]
public enum WebHeightMode
{
    Fixed,
    FillRemaining,
    FitContent
}
