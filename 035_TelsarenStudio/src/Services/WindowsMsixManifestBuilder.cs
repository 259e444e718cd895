/*
 * Produces the Windows MSIX package's file name and its unpacked layout for a publish. The file
 * name cleans the display name so it is valid in a Windows file name and appends the runtime
 * identifier. WriteLayout rebuilds the layout folder from the staging directory and writes one
 * logo image under the three asset names. It then writes an AppxManifest.xml declaring a
 * full-trust desktop app, whose identity, version, architecture and display names are derived from
 * the project settings and metadata.
 */
using System.Xml.Linq;

namespace Telsaren.Studio.Services;

/// <summary>The names and the layout (files and AppxManifest.xml) of the Windows MSIX package a publish produces.</summary>
internal static class WindowsMsixManifestBuilder
{
    /// <summary>
    /// {display name}-{rid}.msix, as the AppImage is named; characters a Windows file name cannot
    /// hold become dashes.
    /// </summary>
    internal static string ResolveWindowsPackageFileName(PublishTargetContext context)
    {
        var displayName = ProjectIdentityMetadata.ResolveDisplayName(
            context.Request.BuildSettings,
            context.Request.Metadata,
            context.AssemblyName);
        // The platform's invalid file-name characters are joined with the characters Windows
        // forbids, so the same set applies on every host operating system.
        var invalid = Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*']).ToHashSet();
        // Invalid and control characters become dashes, and leading or trailing spaces and dots
        // are trimmed. For example, "My:App." becomes "My-App".
        var name = new string(displayName.Select(ch => invalid.Contains(ch) || char.IsControl(ch) ? '-' : ch).ToArray()).Trim(' ', '.');
        // If nothing is left after cleaning, the assembly name is used instead. With the runtime
        // identifier "win-x64", the result is "My-App-win-x64.msix".
        return $"{(name.Length == 0 ? context.AssemblyName : name)}-{context.Request.Rid}.msix";
    }

    /// <summary>
    /// Writes the package layout: the published files, the logos (the app icon, or a blank
    /// placeholder when the project has none) and AppxManifest.xml for a full-trust desktop app.
    /// </summary>
    internal static void WriteLayout(PublishTargetContext context, string layoutDirectory)
    {
        var request = context.Request;
        // The old layout is deleted before the staged files are copied, so no files from an
        // earlier publish remain.
        PublishOutputAssembler.DeleteDirectory(layoutDirectory);
        PublishOutputAssembler.CopyDirectoryContents(context.StagingDirectory, layoutDirectory);
        var icons = request.EffectiveAppIcons;
        // The icon representation with the highest key is chosen, then the default PNG, then the
        // built-in blank image. The same bytes are written as all three logos.
        var logo = icons?.Representations.OrderByDescending(pair => pair.Key).Select(pair => pair.Value).FirstOrDefault()
            ?? icons?.DefaultPng ?? Convert.FromBase64String(BlankPng);
        var assets = Path.Combine(layoutDirectory, "Assets");
        Directory.CreateDirectory(assets);
        foreach (var name in new[] { "StoreLogo.png", "Square150x150Logo.png", "Square44x44Logo.png" })
            File.WriteAllBytes(Path.Combine(assets, name), logo);

        var settings = request.BuildSettings;
        var displayName = ProjectIdentityMetadata.ResolveWindowsPackageDisplayName(settings, request.Metadata, context.AssemblyName);
        // Only ASCII letters, digits, dots and dashes are kept in the identity name; other
        // characters become dashes and outer dots and dashes are trimmed. For example,
        // "com.acme.my app" becomes "com.acme.my-app", and an empty result falls back to the
        // assembly name.
        var identity = new string(ProjectIdentityMetadata.ResolveEffectiveApplicationIdentifier(settings, request.Metadata, context.AssemblyName)
            .Select(ch => char.IsAsciiLetterOrDigit(ch) || ch is '.' or '-' ? ch : '-').ToArray()).Trim('.', '-');
        XNamespace ns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
        XNamespace uap = "http://schemas.microsoft.com/appx/manifest/uap/windows10";
        XNamespace rescap = "http://schemas.microsoft.com/appx/manifest/foundation/windows10/restrictedcapabilities";
        var manifest = new XElement(ns + "Package",
            new XAttribute(XNamespace.Xmlns + "uap", uap), new XAttribute(XNamespace.Xmlns + "rescap", rescap),
            new XAttribute("IgnorableNamespaces", "uap rescap"),
            new XElement(ns + "Identity",
                new XAttribute("Name", identity.Length == 0 ? context.AssemblyName : identity),
                new XAttribute("Publisher", ProjectIdentityMetadata.ResolveWindowsPackagePublisher(request.Metadata)),
                new XAttribute("Version", $"{settings.MajorVersion}.{settings.MinorVersion}.{settings.PatchVersion}.0"),
                new XAttribute("ProcessorArchitecture", request.Rid.EndsWith("arm64", StringComparison.Ordinal) ? "arm64" : "x64")),
            new XElement(ns + "Properties",
                new XElement(ns + "DisplayName", displayName),
                new XElement(ns + "PublisherDisplayName", ProjectIdentityMetadata.ResolvePublisherName(request.Metadata) is { Length: > 0 } publisher ? publisher : displayName),
                new XElement(ns + "Logo", @"Assets\StoreLogo.png")),
            new XElement(ns + "Dependencies",
                new XElement(ns + "TargetDeviceFamily", new XAttribute("Name", "Windows.Desktop"),
                    new XAttribute("MinVersion", "10.0.17763.0"), new XAttribute("MaxVersionTested", "10.0.22621.0"))),
            new XElement(ns + "Resources", new XElement(ns + "Resource", new XAttribute("Language", "en-us"))),
            new XElement(ns + "Applications",
                new XElement(ns + "Application",
                    new XAttribute("Id", "App"),
                    new XAttribute("Executable", Path.GetFileName(context.ExecutablePath)),
                    new XAttribute("EntryPoint", "Windows.FullTrustApplication"),
                    new XElement(uap + "VisualElements",
                        new XAttribute("DisplayName", displayName),
                        new XAttribute("Description", displayName),
                        new XAttribute("BackgroundColor", "transparent"),
                        new XAttribute("Square150x150Logo", @"Assets\Square150x150Logo.png"),
                        new XAttribute("Square44x44Logo", @"Assets\Square44x44Logo.png")))),
            new XElement(ns + "Capabilities", new XElement(rescap + "Capability", new XAttribute("Name", "runFullTrust"))));
        // The manifest is saved with a UTF-8 XML declaration at the root of the layout.
        new XDocument(new XDeclaration("1.0", "utf-8", null), manifest).Save(Path.Combine(layoutDirectory, "AppxManifest.xml"));
    }

    // A 1x1 transparent PNG: the placeholder logo for a project without an app icon.
    private const string BlankPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";
}
