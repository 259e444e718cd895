/*
 * Converts an expanded page manifest and project settings into one WebDeploymentInput.
 * ToDeploymentControl copies each page's control tree recursively. A supplied canvas client image
 * is verified before its hash, length and page list are recorded. The request handler comes from
 * the project's build settings, and the installation does too when none is passed in. Optional
 * asset lists fall back to empty arrays.
 */
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;

namespace Telsaren.Studio.Services;

public static class WebDeploymentInputFactory
{
    public static WebDeploymentInput Create(
        IReadOnlyList<WebPageLayoutManifestEntry> manifest,
        TelsarenProject project,
        IReadOnlyList<string> resources,
        WebCanvasClientCompiler.Result? canvasClient = null,
        IReadOnlyList<WebImageAssetDeployment>? imageAssets = null,
        IReadOnlyList<WebAudioAssetDeployment>? audioAssets = null,
        WebInstallationDeployment? installation = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(project);
        ArgumentNullException.ThrowIfNull(resources);
        // Projects without Web appearance metadata get a default instance, so the theme mode and
        // accent colour can still be read.
        var appearance = project.Metadata.WebAppearance ?? new Telsaren.StdLib.Web.WebAppearanceMetadata();
        var pages = manifest.Select(entry => new WebDeploymentPage(
            entry.SourceId, entry.PageName, entry.Title, entry.Controls.Select(ToDeploymentControl).ToArray(),
            entry.NavigationFrame, entry.PageWidth,
            entry.ExtraWideThreshold)).ToArray();
        WebCanvasClientDeployment? canvasDeployment = null;
        // Without a compiled image, no canvas deployment is emitted even if a result object was
        // passed.
        if (canvasClient?.Image is { } clientImage)
        {
            var verified = Telsaren.WebCanvas.Client.WebCanvasClientImage.Verify(
                clientImage, canvasClient.IncludesDebugInfo);
            // The file name embeds the verified SHA-256, so a changed client image gets a new
            // path.
            canvasDeployment = new WebCanvasClientDeployment(
                "Client/canvas/app." + verified.Sha256 + ".owci", verified.Sha256, verified.Length, 8, 4,
                verified.Pages.Select(page => new WebCanvasClientPageDeployment(
                    page.SourceId, page.EntryPoint,
                    page.Canvases.Select(canvas => new WebCanvasClientControlDeployment(
                        canvas.Id, canvas.Name, canvas.Type)).ToArray())).ToArray(),
                canvasClient.IncludesDebugInfo);
        }
        // A missing default page becomes an empty string, and the resource list is copied into a
        // new collection.
        var input = new WebDeploymentInput(
            WebDeploymentInput.CurrentVersion,
            project.BuildSettings.DefaultWebPage ?? "",
            new WebDeploymentAppearance(appearance.ThemeMode.ToString(), appearance.AccentColour), pages,
            [.. resources],
            canvasDeployment,
            imageAssets is null ? [] : [.. imageAssets],
            CreateRequestHandler(project),
            audioAssets is null ? [] : [.. audioAssets],
            installation ?? WebInstallationDeploymentBuilder.TryBuild(project)?.Deployment);
        return input;
    }

    private static WebRequestHandlerDeployment? CreateRequestHandler(TelsarenProject project)
    {
        // A null or whitespace-only setting means no handler. Otherwise only the trimmed type name
        // is filled in and the other fields are left null.
        string typeName = project.BuildSettings.WebRequestHandler?.Trim() ?? "";
        return typeName.Length == 0
            ? null
            : new WebRequestHandlerDeployment(typeName, null, null, null, null, null);
    }

    /// <summary>
    /// Recurses through slot controls so nested trees keep their shape. An empty navigation list
    /// becomes null, and InstanceClass is kept only on ContainerControl entries.
    /// </summary>
    private static WebDeploymentControl ToDeploymentControl(WebPageLayoutControlEntry control)
        => new(control.Id, control.Type, control.Name,
            control.Placements.Select(placement => new WebDeploymentPlacement(
                placement.Breakpoint.ToString(), placement.Row, placement.Column, placement.ColumnSpan,
                placement.RowSpan, placement.HeightMode)).ToArray(),
            control.Slots.Select(slot => new WebDeploymentSlot(
                slot.Id, slot.Name, slot.Caption,
                slot.Controls.Select(ToDeploymentControl).ToArray())).ToArray(),
            control.NavigationItems is { Count: > 0 } ? control.NavigationItems : null,
            control.Type == "ContainerControl" ? control.InstanceClass : null);
}
