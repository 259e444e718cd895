/*
 * Holds the versioned description of a Web deployment: its pages and default page name,
 * appearance, resource names, and optional canvas, image, audio, request-handler and installation
 * parts. The optional image and audio lists are exposed through accessors that turn null into an
 * empty list, so lookups never see null. Page, image and audio lookups ignore case and return the
 * first match or null. Static members list the theme modes, breakpoints and control type names
 * that are accepted.
 */
using Telsaren.StdLib.Web.Controls;

namespace Telsaren.StdLib.Web.Deployment;

/// <summary>Represents Web RBC deployment input.</summary>
public sealed record WebDeploymentInput(
    int Version,
    string DefaultPage,
    WebDeploymentAppearance Appearance,
    IReadOnlyList<WebDeploymentPage> Pages,
    IReadOnlyList<string> Resources,
    WebCanvasClientDeployment? CanvasClient = null,
    IReadOnlyList<WebImageAssetDeployment>? Images = null,
    WebRequestHandlerDeployment? RequestHandler = null,
    IReadOnlyList<WebAudioAssetDeployment>? Audio = null,
    WebInstallationDeployment? Installation = null)
{
    public IReadOnlyList<WebAudioAssetDeployment> AudioAssets => Audio ?? [];

    /// <summary>
    /// Because the first match wins, two entries that differ only in case resolve to the earlier
    /// one.
    /// </summary>
    public WebAudioAssetDeployment? FindAudio(string logicalName) =>
        AudioAssets.FirstOrDefault(asset =>
            asset.LogicalName.Equals(logicalName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A handler record whose class name is blank counts as no handler.
    /// </summary>
    public bool HasRequestHandler =>
        RequestHandler is not null && !string.IsNullOrWhiteSpace(RequestHandler.HandlerClass);

    public const int CurrentVersion = 16;

    public static readonly string[] ValidThemeModes = ["System", "Light", "Dark"];

    public static readonly string[] ValidBreakpoints = ["Compact", "Medium", "Wide"];

    /// <summary>
    /// Built once: the palette type names in palette order, followed by "ContainerControl".
    /// </summary>
    public static IReadOnlyList<string> ValidControlTypes { get; } =
        WebControlDescriptors.PaletteControls.Select(descriptor => descriptor.TypeName)
            .Append("ContainerControl")
            .ToArray();

    public IReadOnlyList<WebImageAssetDeployment> ImageAssets => Images ?? [];

    /// <summary>
    /// A blank name returns null without scanning the images.
    /// </summary>
    public WebImageAssetDeployment? FindImage(string logicalName) =>
        string.IsNullOrWhiteSpace(logicalName)
            ? null
            : ImageAssets.FirstOrDefault(image =>
                image.LogicalName.Equals(logicalName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike the asset lists, Pages is not null-guarded, so it must be set before this is called.
    /// </summary>
    public WebDeploymentPage? FindPage(string pageName) =>
        Pages.FirstOrDefault(page => string.Equals(
            page.Name,
            pageName,
            StringComparison.OrdinalIgnoreCase));
}

/// <summary>Represents deployment appearance.</summary>
public sealed record WebDeploymentAppearance(string ThemeMode, string AccentColour);
