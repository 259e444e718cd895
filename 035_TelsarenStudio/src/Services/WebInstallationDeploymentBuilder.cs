/*
 * Builds the installation part of a Web project's deployment: it returns null unless the project
 * is a Web project with installation allowed, a default web page and app icons. Otherwise it
 * renders PNG icons at 192 and 512 pixels plus a 180 pixel touch icon. Each icon's resource path
 * is derived from its SHA-256 digest. The resulting manifest metadata is returned together with
 * the icon resources to deploy.
 */
using Telsaren.DebugProtocol;
using Telsaren.StdLib.Web;
using Telsaren.StdLib.Web.Deployment;
using Telsaren.Studio.Models;
using System.Security.Cryptography;
using System.Text;

namespace Telsaren.Studio.Services;

/// <summary>
/// Translates an already-rendered Web Installation contribution into the
/// deterministic view deployment carried by the ordinary Apply Changes journey.
/// Design-time validation remains authoritative and runs before this is called.
/// </summary>
internal static class WebInstallationDeploymentBuilder
{
    /// <summary>
    /// The order here sets the order of both the manifest Icons array and the first deployed
    /// resources.
    /// </summary>
    private static readonly int[] ManifestIconSizes = [192, 512];

    internal static WebInstallationBuild? TryBuild(TelsarenProject project)
    {
        ArgumentNullException.ThrowIfNull(project);
        if (project.Type != ProjectType.Web)
        {
            return null;
        }

        var metadata = project.Metadata ?? new ProjectMetadata();
        var configured = metadata.WebInstallation ?? new WebInstallationMetadata();
        if (!configured.AllowInstallation)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(project.BuildSettings.DefaultWebPage))
        {
            return null; // design-time validation blocks this; no partial bundle
        }

        if (project.AppIcons.IsEmpty)
        {
            return null;
        }

        var appearance = metadata.WebAppearance ?? new WebAppearanceMetadata();
        var manifestIcons = project.AppIcons;
        // ToArray renders each size once, so the metadata and the resource for an icon share the
        // same bytes and digest. CreateIcon throws when artwork cannot be rendered, so that
        // failure surfaces as an exception rather than null.
        var icons = ManifestIconSizes
            .Select(size => CreateIcon(manifestIcons, size))
            .ToArray();
        var resources = new List<DeployResource>();
        foreach (var icon in icons)
        {
            resources.Add(ToResource(icon));
        }

        // The Apple touch icon has a fixed size and is deployed like the others.
        var apple = CreateIcon(manifestIcons, 180);
        resources.Add(ToResource(apple));

        // Falls back from the installation's theme colour to the appearance accent, then to a
        // fixed blue, with each candidate normalised first.
        var theme = WebAppearanceValidator.NormaliseAccentColour(configured.ThemeColour)
            ?? WebAppearanceValidator.NormaliseAccentColour(appearance.AccentColour)
            ?? "#2563EB";
        // Without a configured background, the page background of the appearance theme mode and
        // accent is used.
        var background = WebAppearanceValidator.NormaliseAccentColour(configured.BackgroundColour)
            ?? WebThemeTokens.ForMode(appearance.ThemeMode, appearance.AccentColour).PageBackground;
        var metadataDeployment = new WebInstallationDeployment(
            Name: ResolveName(project),
            ShortName: ResolveShortName(configured.ShortName),
            ThemeColour: theme,
            BackgroundColour: background,
            Identity: ResolveIdentity(project),
            Icons: icons.Select(icon => icon.Icon).ToArray(),
            TouchIcon: apple.Icon);
        return new WebInstallationBuild(metadataDeployment, resources);
    }

    private static (WebInstallationIconDeployment Icon, byte[] Bytes) CreateIcon(
        ApplicationIconSet icons,
        int size)
    {
        var bytes = ApplicationIconResolver.ResolvePng(icons, size)
            ?? throw new InvalidDataException($"Cannot generate the {size} pixel installation icon because the application has no usable artwork.");
        // The lowercase hex digest goes into the resource path, so changed artwork yields a new
        // path.
        var digest = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        var path = WebInstallationAssetContract.IconResourcePath(size, digest);
        return (new WebInstallationIconDeployment(path, digest, bytes.Length, size), bytes);
    }

    /// <summary>
    /// Data receives a copy of the rendered bytes, made by ToArray.
    /// </summary>
    private static DeployResource ToResource((WebInstallationIconDeployment Icon, byte[] Bytes) icon) =>
        new()
        {
            RelativePath = icon.Icon.Path,
            Data = icon.Bytes.ToArray()
        };

    private static string ResolveName(TelsarenProject project)
    {
        // Strips control characters and trims. Anything over 128 characters is cut and trimmed
        // again, so 130 characters become at most 128. An empty result falls back to TelsarenApp.
        var sanitised = new string(
            ProjectIdentityMetadata.ResolveDisplayName(project.BuildSettings, project.Metadata, "TelsarenApp")
                .Where(character => !char.IsControl(character))
                .ToArray())
            .Trim();
        if (sanitised.Length > 128)
        {
            sanitised = sanitised[..128].Trim();
        }
        return sanitised.Length > 0 ? sanitised : "TelsarenApp";
    }

    /// <summary>
    /// Same sanitising with a 64 character cap, but with no fallback, so the short name may come
    /// back empty.
    /// </summary>
    private static string ResolveShortName(string configured)
    {
        var sanitised = new string(configured.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (sanitised.Length > 64)
        {
            sanitised = sanitised[..64].Trim();
        }
        return sanitised;
    }

    private static string ResolveIdentity(TelsarenProject project)
    {
        // Both branches yield 32 lowercase hex characters: a GUID Id without hyphens, or otherwise
        // the first 32 of the SHA-256 of its UTF-8 text.
        return Guid.TryParse(project.Id, out var guid)
            ? guid.ToString("N")
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(project.Id))).ToLowerInvariant()[..32];
    }
}
