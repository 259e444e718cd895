/*
 * Converts an ApplicationIconSet into deployment resources under the reserved "_TelsarenAppIcon/"
 * folder, and rebuilds a set from such resources. Add writes default.png and one "{size}.png" per
 * representation, which Capture reads back. It also writes a derived display.png and runtime.ico,
 * which Capture ignores.
 */
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Translates per-application icon resources into the deployment wire
/// envelope and back.
/// </summary>
internal static class ApplicationIconDeployment
{
    internal static void Add(List<DeployResource> resources, ApplicationIconSet icons)
    {
        // This check runs before the empty-set return, so a caller's resource in the reserved
        // folder is rejected in any letter case, even when there are no icons to add.
        if (resources.Any(resource => resource.RelativePath.StartsWith(
                "_TelsarenAppIcon/", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(
                "A deployment resource collides with reserved application icon artwork.");
        }

        if (icons.IsEmpty)
        {
            return;
        }

        if (icons.DefaultPng is { } defaultPng)
        {
            resources.Add(new DeployResource
            {
                RelativePath = "_TelsarenAppIcon/default.png",
                Data = defaultPng,
            });
        }

        // Runtime consumers receive a deterministic 1024-pixel display
        // representation even when the project supplied a different size.
        resources.Add(new DeployResource
        {
            RelativePath = "_TelsarenAppIcon/display.png",
            Data = ApplicationIconResolver.ResolvePng(
                icons, 1024),
        });
        resources.Add(new DeployResource
        {
            RelativePath = "_TelsarenAppIcon/runtime.ico",
            Data = ApplicationIconResolver.CreateRuntimeIco(icons),
        });
        // Each file is named by its pixel size, so the 48 representation becomes
        // "_TelsarenAppIcon/48.png".
        foreach (var (size, png) in icons.Representations)
        {
            resources.Add(new DeployResource
            {
                RelativePath = $"_TelsarenAppIcon/{size}.png",
                Data = png,
            });
        }
    }

    internal static ApplicationIconSet Capture(
        IReadOnlyList<DeployResource>? resources,
        byte[]? legacyDefault)
    {
        Dictionary<int, byte[]> representations = [];
        // The legacy default applies only when resources are null or none sit in the reserved
        // folder; otherwise the default starts null and only default.png can set it.
        byte[]? defaultPng = resources is null ||
                !resources.Any(resource => resource.RelativePath.StartsWith(
                    "_TelsarenAppIcon/", StringComparison.Ordinal))
            ? legacyDefault
            : null;
        foreach (DeployResource resource in resources ?? [])
        {
            // A new-format empty runtime field means "no default icon". Only
            // use the old root-icon bridge when no new icon resources exist.
            if (resource.RelativePath == "_TelsarenAppIcon/default.png")
                defaultPng = resource.Data;

            foreach (int size in ApplicationIconSet.SupportedSizes)
            {
                // Paths for sizes outside the supported list are skipped, and Dictionary.Add
                // throws if the same size path appears twice.
                if (resource.RelativePath == $"_TelsarenAppIcon/{size}.png")
                    representations.Add(size, resource.Data);
            }
        }

        return new ApplicationIconSet(defaultPng, representations);
    }
}
