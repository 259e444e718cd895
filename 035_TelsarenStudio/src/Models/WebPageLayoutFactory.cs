/*
 * Builds the serialized text of an empty format-2 web page layout whose title is the given one, or
 * empty when null.
 */
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.Models;

public static class WebPageLayoutFactory
{
    public const string FormatVersion = "2";

    public static string CreateEmpty(string title) => WebLayoutSerializer.Serialize(new WebPageLayoutDocument { Version = FormatVersion, Title = title ?? "" });
}
