/*
 * Holds the AngleSharp DOM element that backs one HTML element instance in the runtime.
 */
using System.Text.Encodings.Web;
using System.Runtime.CompilerServices;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal class HTMLElementState
{
    public required IElement Element { get; init; }
}
