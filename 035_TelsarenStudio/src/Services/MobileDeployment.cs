using System.Globalization;
using System.Text;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

/// <summary>
/// What one native deployment builds: the captured operation context, the runtime identifier and
/// target framework, the app's identity and versions, its purpose ("development" or "distribution")
/// and the frozen export settings.
/// </summary>
internal sealed record MobileDeploymentRequest(
    MobileOperationContext Context,
    string RuntimeIdentifier,
    string TargetFramework,
    string BundleIdentifier,
    string ApplicationTitle,
    string ApplicationDisplayVersion,
    string ApplicationVersion,
    string Purpose,
    bool DebugCapability,
    bool Trace,
    MobileExportSettings Export)
{
    /// <summary>The compatibility combination the request was checked against; null accepts the first that fits.</summary>
    internal string? CompatibilityIdentity { get; init; }

    /// <summary>The debugger the launched app connects to; null runs without one.</summary>
    internal MobileDebugLaunch? Debug { get; init; }

    /// <summary>
    /// Builds the request for a context: an App Store export is a distribution build, anything else a
    /// development build, which carries the debug capability in the Debug configuration.
    /// </summary>
    internal static MobileDeploymentRequest ForContext(
        MobileOperationContext context, string runtimeIdentifier, string targetFramework, bool trace,
        MobileExportSettings export)
    {
        var purpose = context.ExportMethod == MobileExportMethod.AppStoreIpa ? "distribution" : "development";
        return new MobileDeploymentRequest(
            context,
            runtimeIdentifier,
            targetFramework,
            context.ExportBundleIdentifier ?? export.BundleIdentifier,
            export.DisplayName,
            export.MarketingVersion,
            export.BuildNumber.ToString(CultureInfo.InvariantCulture),
            purpose,
            purpose == "development" && context.Configuration == "Debug",
            trace,
            export);
    }
}

/// <summary>The per-project folders a deployment stages into and caches its app bundle in.</summary>
internal sealed record MobileDeploymentCache(string Root)
{
    /// <summary>The staged native head inputs, shared by deployments with the same inputs.</summary>
    internal string HeadDirectory => Path.Combine(Root, "head");

    /// <summary>The last app bundle built for the project.</summary>
    internal string AppBundlePath => Path.Combine(Root, "bundle", "App.app");

    internal static MobileDeploymentCache For(MobileOperationContext context) =>
        new(Path.Combine(StudioPaths.MobileHostDirectory, "deployments",
            context.SolutionId.ToString("N"), context.ProjectId.ToString("N")));
}

/// <summary>
/// The identity of an installed package (telsaren-package-info.txt at the bundle root): which app,
/// which versions and which compiled image, so a later run can tell whether the installed app is current.
/// </summary>
internal sealed record MobileDeploymentMarker(
    string BundleIdentifier,
    string ApplicationDisplayVersion,
    string ApplicationVersion,
    string Purpose,
    bool DebugCapability,
    string ImageSha256)
{
    internal string? CacheIdentity { get; init; }

    internal static MobileDeploymentMarker For(MobileDeploymentRequest request, string imageSha256) =>
        new(request.BundleIdentifier, request.ApplicationDisplayVersion, request.ApplicationVersion,
            request.Purpose, request.DebugCapability, imageSha256);

    /// <summary>One "key=value" line per field.</summary>
    internal string Format()
    {
        var text = new StringBuilder();
        text.Append("bundle=").Append(BundleIdentifier).Append('\n')
            .Append("displayVersion=").Append(ApplicationDisplayVersion).Append('\n')
            .Append("version=").Append(ApplicationVersion).Append('\n')
            .Append("purpose=").Append(Purpose).Append('\n')
            .Append("debug=").Append(DebugCapability ? "on" : "off").Append('\n')
            .Append("image=").Append(ImageSha256).Append('\n');
        if (CacheIdentity is not null) text.Append("cache=").Append(CacheIdentity).Append('\n');
        return text.ToString();
    }

    /// <summary>Reads <see cref="Format"/>'s text; a missing or unknown field is a malformed marker.</summary>
    internal static MobileDeploymentMarker Parse(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = line.IndexOf('=');
            if (separator <= 0 || !fields.TryAdd(line[..separator], line[(separator + 1)..]))
                throw Malformed();
        }

        string Field(string key) => fields.TryGetValue(key, out var value) ? value : throw Malformed();
        var debug = Field("debug") switch { "on" => true, "off" => false, _ => throw Malformed() };
        if (fields.Keys.Any(key => key is not ("bundle" or "displayVersion" or "version" or "purpose" or "debug" or "image" or "cache")))
            throw Malformed();
        return new MobileDeploymentMarker(Field("bundle"), Field("displayVersion"), Field("version"), Field("purpose"),
            debug, Field("image")) { CacheIdentity = fields.GetValueOrDefault("cache") };
    }

    private static MobileDeploymentPhaseException Malformed() =>
        new(MobileDeploymentPhase.Install, "mob.probe.output.malformed", "The installed package marker is malformed.");
}

/// <summary>A deployment phase failed with a diagnostic code; Uncertain means the target may hold a partial install.</summary>
internal sealed class MobileDeploymentPhaseException(
    MobileDeploymentPhase phase, string code, string message, bool uncertain = false) : Exception(message)
{
    internal MobileDeploymentPhase Phase { get; } = phase;
    internal string Code { get; } = code;
    internal bool Uncertain { get; } = uncertain;
}
