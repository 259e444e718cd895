/*
 * Page width choices with fixed values 0 and 1, serialized through the named converter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Web.Controls;

[JsonConverter(typeof(WebPageWidthJsonConverter))]
public enum WebPageWidth
{
    Contained = 0,
    FullWidth = 1
}
