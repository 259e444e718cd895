using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static class ProjectIdentityMetadata
{
    /// <summary>
    /// The metadata display name wins, then the trimmed AppName, then the fallback.
    /// BuildMsBuildPropertyArguments passes an empty fallback, so with neither value set it gets ""
    /// and emits no Product or AssemblyTitle.
    /// </summary>
    internal static string ResolveDisplayName(BuildSettings buildSettings, ProjectMetadata metadata, string fallback = "TelsarenApp")
    {
        var displayName = metadata?.Identity.DisplayName?.Trim();
        if (!string.IsNullOrWhiteSpace(displayName))
            return displayName;

        var appName = buildSettings?.AppName?.Trim();
        if (!string.IsNullOrWhiteSpace(appName))
            return appName;

        return fallback;
    }

    /// <summary>
    /// Returns null rather than a blank string, so BuildMsBuildPropertyArguments can tell whether
    /// to emit Company.
    /// </summary>
    internal static string ResolvePublisherName(ProjectMetadata metadata)
    {
        var publisherName = metadata?.Identity.PublisherName?.Trim();
        return string.IsNullOrWhiteSpace(publisherName) ? null : publisherName;
    }

    internal static string ResolveCopyright(ProjectMetadata metadata)
    {
        var copyright = metadata?.Identity.Copyright?.Trim();
        return string.IsNullOrWhiteSpace(copyright) ? null : copyright;
    }

    /// <summary>
    /// This does not call ResolveBundleIdentifier, so the two methods falling back to each other
    /// can never loop.
    /// </summary>
    internal static string ResolveApplicationIdentifier(ProjectMetadata metadata, string fallback = "TelsarenApp")
    {
        var applicationIdentifier = metadata?.Identity.ApplicationIdentifier?.Trim();
        if (!string.IsNullOrWhiteSpace(applicationIdentifier))
            return applicationIdentifier;

        // Fall back to the bundle identifier when no application identifier is set.
        var bundleIdentifier = metadata?.Identity.BundleIdentifier?.Trim();
        if (!string.IsNullOrWhiteSpace(bundleIdentifier))
            return bundleIdentifier;

        // The fallback is reduced to lowercase letters, digits and hyphens, so "My App!" gives
        // "com.telsaren.app.my-app".
        return "com.telsaren.app." + SanitizeIdentifierToken(fallback);
    }

    /// <summary>The app name when set, otherwise the assembly name.</summary>
    internal static string ResolveIdentityFallback(BuildSettings buildSettings, string fallbackAssemblyName)
        => !string.IsNullOrWhiteSpace(buildSettings?.AppName) ? buildSettings.AppName : fallbackAssemblyName;

    /// <summary>
    /// ResolveIdentityFallback passes AppName untrimmed, but SanitizeIdentifierToken turns
    /// surrounding spaces into hyphens and then strips them, so "  My App " still gives
    /// "com.telsaren.app.my-app".
    /// </summary>
    internal static string ResolveEffectiveApplicationIdentifier(BuildSettings buildSettings, ProjectMetadata metadata, string fallbackAssemblyName)
        => ResolveApplicationIdentifier(metadata, ResolveIdentityFallback(buildSettings, fallbackAssemblyName));

    internal static string ResolveEffectiveBundleIdentifier(BuildSettings buildSettings, ProjectMetadata metadata, string fallbackAssemblyName)
        => ResolveBundleIdentifier(metadata, ResolveIdentityFallback(buildSettings, fallbackAssemblyName));

    /// <summary>
    /// When only ApplicationIdentifier is set to "org.example.tool", the bundle identifier is also
    /// "org.example.tool".
    /// </summary>
    internal static string ResolveBundleIdentifier(ProjectMetadata metadata, string fallback = "TelsarenApp")
    {
        // A separate OS bundle identifier is an advanced override only. It
        // follows the canonical application identifier instead of defaulting
        // to a second user-entered identity.
        var bundleIdentifier = metadata?.Identity.BundleIdentifier?.Trim();
        return !string.IsNullOrWhiteSpace(bundleIdentifier)
            ? bundleIdentifier
            : ResolveApplicationIdentifier(metadata, fallback);
    }

    /// <summary>
    /// Major 1, Minor 2 and Patch 3 give "1.2.3".
    /// </summary>
    internal static string ResolveVersion(BuildSettings buildSettings)
        => $"{buildSettings.MajorVersion}.{buildSettings.MinorVersion}.{buildSettings.PatchVersion}";

    internal static string ResolveLinuxDesktopEntryFileName(BuildSettings buildSettings, ProjectMetadata metadata, string fallback = "TelsarenApp")
    {
        var desktopEntryName = metadata?.Installer.LinuxDesktopEntryName?.Trim();
        if (!string.IsNullOrWhiteSpace(desktopEntryName))
            return EnsureSuffix(SanitizeFileName(desktopEntryName), ".desktop");

        // "My App" becomes "my-app.desktop"; a name left with no usable characters becomes
        // "telsaren-app.desktop".
        return SanitizeDesktopToken(ResolveDisplayName(buildSettings, metadata, fallback)) + ".desktop";
    }

    internal static string ResolveLinuxIconName(BuildSettings buildSettings, ProjectMetadata metadata, string fallback = "TelsarenApp")
    {
        // The name comes from the effective application identifier, lowercased. Dots are kept, so
        // "com.telsaren.app.my-app" is used unchanged.
        return SanitizeDesktopToken(ResolveEffectiveApplicationIdentifier(buildSettings, metadata, fallback));
    }

    internal static string ResolveWindowsPackageDisplayName(BuildSettings buildSettings, ProjectMetadata metadata, string fallback = "TelsarenApp")
    {
        var displayName = metadata?.Installer.WindowsPackageDisplayName?.Trim();
        // Without an installer-specific name, this uses the same display name chain as
        // ResolveDisplayName.
        return string.IsNullOrWhiteSpace(displayName) ? ResolveDisplayName(buildSettings, metadata, fallback) : displayName;
    }

    internal static string ResolveWindowsPackagePublisher(ProjectMetadata metadata)
    {
        var publisher = metadata?.Signing.Windows.PackagePublisher?.Trim();
        if (!string.IsNullOrWhiteSpace(publisher))
            return publisher;

        var publisherName = ResolvePublisherName(metadata);
        // Without an explicit publisher, the publisher name is wrapped as a distinguished name,
        // for example "CN=Contoso"; with neither, "CN=Telsaren" is used.
        return string.IsNullOrWhiteSpace(publisherName) ? "CN=Telsaren" : "CN=" + publisherName;
    }

    internal static IReadOnlyList<string> BuildMsBuildPropertyArguments(BuildSettings buildSettings, ProjectMetadata metadata)
    {
        var args = new List<string>();

        var displayName = ResolveDisplayName(buildSettings, metadata, string.Empty);
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            // Use generic MSBuild property names so both .csproj and .Console.csproj
            // picks up the attributes without needing target-specific logic.
            args.Add(CreateMsBuildPropertyArgument("Product", displayName));
            args.Add(CreateMsBuildPropertyArgument("AssemblyTitle", displayName));
        }

        // Both identifiers are always emitted. They fall back through AppName to "TelsarenApp", so
        // an empty metadata gives "com.telsaren.app.telsarenapp".
        args.Add(CreateMsBuildPropertyArgument("TelsarenApplicationIdentifier", ResolveEffectiveApplicationIdentifier(buildSettings, metadata, "TelsarenApp")));
        args.Add(CreateMsBuildPropertyArgument("TelsarenBundleIdentifier", ResolveEffectiveBundleIdentifier(buildSettings, metadata, "TelsarenApp")));
        // Booleans are lowercased to "true" or "false". With no metadata, multiple instances
        // default to false and recent-document tracking defaults to true.
        args.Add(CreateMsBuildPropertyArgument("TelsarenAllowMultipleInstances", metadata?.DesktopBehavior.AllowMultipleInstances.ToString().ToLowerInvariant() ?? "false"));
        args.Add(CreateMsBuildPropertyArgument("TelsarenTrackRecentDocuments", (metadata?.DesktopBehavior.TrackRecentDocuments ?? true).ToString().ToLowerInvariant()));

        var publisherName = ResolvePublisherName(metadata);
        if (publisherName != null)
            args.Add(CreateMsBuildPropertyArgument("Company", publisherName));

        var copyright = ResolveCopyright(metadata);
        if (copyright != null)
            args.Add(CreateMsBuildPropertyArgument("Copyright", copyright));

        return args;
    }

    internal static void AppendMsBuildPropertyArguments(ref string command, BuildSettings buildSettings, ProjectMetadata metadata)
    {
        var arguments = BuildMsBuildPropertyArguments(buildSettings, metadata);
        if (arguments.Count == 0) return;
        // A single space separates the existing command from the space-joined arguments.
        command = command + " " + string.Join(" ", arguments);
    }

    private static string CreateMsBuildPropertyArgument(string propertyName, string value) => $"-p:{propertyName}={QuoteCommandLineValue(value)}";

    /// <summary>
    /// The value is wrapped in double quotes and inner quotes are backslash-escaped, so say "hi"
    /// becomes "say \"hi\"".
    /// </summary>
    private static string QuoteCommandLineValue(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static string EnsureSuffix(string value, string suffix)
        => value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? value : value + suffix;

    /// <summary>
    /// Letters, digits, '.', '_' and '-' are kept in their original case, and any other character
    /// becomes '-'. The ends are then trimmed, so "  My App!" becomes "--My-App-" and then
    /// "My-App".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var chars = value.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.' && chars[i] != '_' && chars[i] != '-')
                chars[i] = '-';
        }

        var sanitized = new string(chars).Trim('-', '.', '_');
        return string.IsNullOrWhiteSpace(sanitized) ? "telsaren-app" : sanitized;
    }

    /// <summary>
    /// This matches SanitizeFileName except that it lowercases first. char.IsLetterOrDigit also
    /// accepts non-ASCII letters, so those survive.
    /// </summary>
    private static string SanitizeDesktopToken(string value)
    {
        var chars = value.ToLowerInvariant().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '.' && chars[i] != '_' && chars[i] != '-')
                chars[i] = '-';
        }

        var sanitized = new string(chars).Trim('-', '.', '_');
        return string.IsNullOrWhiteSpace(sanitized) ? "telsaren-app" : sanitized;
    }

    /// <summary>
    /// Dots and underscores are also replaced here, and an empty result becomes "app". For example,
    /// "My_App.v2" gives "my-app-v2".
    /// </summary>
    private static string SanitizeIdentifierToken(string value)
    {
        var chars = value.ToLowerInvariant().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-')
                chars[i] = '-';
        }

        var sanitized = new string(chars).Trim('-');
        return string.IsNullOrWhiteSpace(sanitized) ? "app" : sanitized;
    }
}
