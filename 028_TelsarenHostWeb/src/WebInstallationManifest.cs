/*
 * Serialises an installation declaration to an indented web app manifest and returns it as a
 * string. The start URL and scope are fixed at the root, and display is standalone. Each icon in
 * IconList becomes one PNG entry.
 */
using Telsaren.StdLib.Web.Deployment;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Telsaren.Host.Web;

internal static class WebInstallationManifest
{
    internal static string Render(WebInstallationDeployment installation)
    {
        ArgumentNullException.ThrowIfNull(installation);
        using MemoryStream content = new();
        using Utf8JsonWriter writer = new(content, new JsonWriterOptions { Indented = true });
        writer.WriteStartObject();
        writer.WriteString("name", installation.Name);
        // An empty short name is left out rather than written as an empty string.
        if (installation.ShortName.Length > 0) writer.WriteString("short_name", installation.ShortName);
        // The identity becomes a root-relative id, so identity "app" yields "/app".
        writer.WriteString("id", "/" + installation.Identity);
        writer.WriteString("start_url", "/");
        writer.WriteString("scope", "/");
        writer.WriteString("display", "standalone");
        writer.WriteString("background_color", installation.BackgroundColour);
        writer.WriteString("theme_color", installation.ThemeColour);
        writer.WriteStartArray("icons");
        foreach (WebInstallationIconDeployment icon in installation.IconList) WriteIcon(writer, icon);
        writer.WriteEndArray();
        writer.WriteEndObject();
        // Flush pushes buffered output into the stream. The writer is still undisposed when
        // ToArray runs, so without this the bytes could be incomplete.
        writer.Flush();
        return Encoding.UTF8.GetString(content.ToArray());
    }

    private static void WriteIcon(Utf8JsonWriter writer, WebInstallationIconDeployment icon)
    {
        writer.WriteStartObject();
        // Only the file name of the icon path feeds the route, so any directory part is dropped.
        writer.WriteString("src", WebInstallationAssetContract.IconRoute(Path.GetFileName(icon.Path)));
        // Icons are declared square, so size 192 gives "192x192".
        writer.WriteString("sizes", $"{icon.Size}x{icon.Size}");
        writer.WriteString("type", "image/png");
        writer.WriteString("purpose", "any");
        writer.WriteEndObject();
    }
}
