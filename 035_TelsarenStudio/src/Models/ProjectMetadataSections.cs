/*
 * Holds the settings sections that a project's metadata is made of. Each section follows the same
 * pattern: IsEmpty compares it with a freshly constructed instance, so its defaults define
 * "empty". ContentEquals compares every field. DeepClone gives a copy that can be edited apart
 * from the original. The two list-holding sections copy their lists and decide emptiness by those
 * lists alone. The hosting and signing sections add validation and default-resolution helpers.
 */
namespace Telsaren.Studio.Models;

// The sections of ProjectMetadata. Their fields and defaults are the ones SolutionReader reads and
// SolutionCompatibilityInspector lists; each section is empty while every field is at its default.

public sealed class AppIdentityMetadata
{
    public string ApplicationIdentifier { get; set; } = "";
    public string BundleIdentifier { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PublisherName { get; set; } = "";
    public string Copyright { get; set; } = "";

    /// <summary>
    /// Because emptiness goes through ContentEquals, a new property left out of ContentEquals would
    /// not count toward emptiness or equality either.
    /// </summary>
    public bool IsEmpty() => ContentEquals(new AppIdentityMetadata());

    /// <summary>
    /// A memberwise copy is enough because every field is a string, and strings are immutable.
    /// </summary>
    public AppIdentityMetadata DeepClone() => (AppIdentityMetadata)MemberwiseClone();

    public bool ContentEquals(AppIdentityMetadata? other) => other is not null
        && ApplicationIdentifier == other.ApplicationIdentifier && BundleIdentifier == other.BundleIdentifier
        && DisplayName == other.DisplayName && PublisherName == other.PublisherName && Copyright == other.Copyright;
}

public sealed class DesktopBehaviorMetadata
{
    public bool AllowMultipleInstances { get; set; }
    /// <summary>
    /// This default is true, so switching it off makes the section non-empty.
    /// </summary>
    public bool TrackRecentDocuments { get; set; } = true;

    public bool IsEmpty() => ContentEquals(new DesktopBehaviorMetadata());

    public DesktopBehaviorMetadata DeepClone() => (DesktopBehaviorMetadata)MemberwiseClone();

    public bool ContentEquals(DesktopBehaviorMetadata? other) => other is not null
        && AllowMultipleInstances == other.AllowMultipleInstances && TrackRecentDocuments == other.TrackRecentDocuments;
}

public sealed class VisualDesignerLibraryMetadata
{
    /// <summary>
    /// IsEmpty needs the Alphabetical view and subclasses included; changing either default changes
    /// what counts as empty.
    /// </summary>
    public ControlLibraryViewMode ViewMode { get; set; } = ControlLibraryViewMode.Alphabetical;
    public bool IncludeUiControlSubclasses { get; set; } = true;
    public bool IncludeOptInClasses { get; set; }

    public bool IsEmpty() => ContentEquals(new VisualDesignerLibraryMetadata());

    public VisualDesignerLibraryMetadata DeepClone() => (VisualDesignerLibraryMetadata)MemberwiseClone();

    public bool ContentEquals(VisualDesignerLibraryMetadata? other) => other is not null
        && ViewMode == other.ViewMode && IncludeUiControlSubclasses == other.IncludeUiControlSubclasses
        && IncludeOptInClasses == other.IncludeOptInClasses;
}

public sealed class WebHostingMetadata
{
    public const int DefaultDeploymentPort = 8080;

    /// <summary>0 lets the host pick a free port for each run.</summary>
    public int DevelopmentPort { get; set; }
    public bool OpenBrowserOnRun { get; set; } = true;
    public int DeploymentPort { get; set; } = DefaultDeploymentPort;
    /// <summary>
    /// Left unset, this holds the enum's zero value. GetDeploymentListenUrl treats any value other
    /// than LoopbackOnly, including undefined ones, as all interfaces.
    /// </summary>
    public WebDeploymentNetworkAccess DeploymentNetworkAccess { get; set; }
    public string PublicUrl { get; set; } = "";
    public bool OpenBrowserOnDeployment { get; set; }

    /// <summary>Where a deployed app listens: every interface, or the loopback one alone.</summary>
    public string GetDeploymentListenUrl() =>
        (DeploymentNetworkAccess == WebDeploymentNetworkAccess.LoopbackOnly ? "http://127.0.0.1:" : "http://0.0.0.0:")
        + DeploymentPort.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Where a run from the Studio listens: this machine only; port 0 lets the system choose.</summary>
    public string GetDevelopmentListenUrl() =>
        "http://127.0.0.1:" + DevelopmentPort.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// The range excludes 0, which only the development port accepts through
    /// IsValidDevelopmentPort.
    /// </summary>
    public static bool IsValidPort(int port) => port is >= 1 and <= 65535;

    public static bool IsValidDevelopmentPort(int port) => port == 0 || IsValidPort(port);

    /// <summary>
    /// Enum.IsDefined rejects values that were cast from integers with no named member, such as
    /// ones read from a file.
    /// </summary>
    public static bool IsValidDeploymentNetworkAccess(WebDeploymentNetworkAccess access) => Enum.IsDefined(access);

    /// <summary>An absolute http or https URL, trimmed; null when blank or not such a URL.</summary>
    public static string? NormalisePublicUrl(string? url)
    {
        // Any scheme other than http or https, for example file or ftp, gives null even when the
        // URL is otherwise absolute.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return null;
        // AbsoluteUri returns the Uri's canonical form, which can differ from the trimmed input
        // text, for example by adding a trailing slash after a bare host.
        return uri.AbsoluteUri;
    }

    public static IReadOnlyList<string> ValidateDevelopment(WebHostingMetadata hosting) =>
        IsValidDevelopmentPort(hosting.DevelopmentPort)
            ? []
            : [$"The development port {hosting.DevelopmentPort} is not 0 (automatic) or between 1 and 65535."];

    /// <summary>
    /// Every failing check adds its own message, so one call reports all problems together. An
    /// empty list means the settings are valid.
    /// </summary>
    public static IReadOnlyList<string> ValidateDeployment(WebHostingMetadata hosting)
    {
        var errors = new List<string>();
        if (!IsValidPort(hosting.DeploymentPort))
            errors.Add($"The deployment port {hosting.DeploymentPort} is not between 1 and 65535.");
        if (!IsValidDeploymentNetworkAccess(hosting.DeploymentNetworkAccess))
            errors.Add("The deployment network access is not a known setting.");
        // A blank public URL is allowed. Only text that is present but does not normalise counts
        // as an error.
        if (!string.IsNullOrWhiteSpace(hosting.PublicUrl) && NormalisePublicUrl(hosting.PublicUrl) is null)
            errors.Add($"The public URL \"{hosting.PublicUrl}\" is not an absolute http or https URL.");
        return errors;
    }

    public bool IsEmpty() => ContentEquals(new WebHostingMetadata());

    /// <summary>
    /// A memberwise copy is enough because every field is a value type or a string.
    /// </summary>
    public WebHostingMetadata DeepClone() => (WebHostingMetadata)MemberwiseClone();

    public bool ContentEquals(WebHostingMetadata? other) => other is not null
        && DevelopmentPort == other.DevelopmentPort && OpenBrowserOnRun == other.OpenBrowserOnRun
        && DeploymentPort == other.DeploymentPort && DeploymentNetworkAccess == other.DeploymentNetworkAccess
        && PublicUrl == other.PublicUrl && OpenBrowserOnDeployment == other.OpenBrowserOnDeployment;
}

public sealed class WebInstallationMetadata
{
    public bool AllowInstallation { get; set; }
    public string ShortName { get; set; } = "";
    public string ThemeColour { get; set; } = "";
    public string BackgroundColour { get; set; } = "";

    public bool IsEmpty() => ContentEquals(new WebInstallationMetadata());

    public WebInstallationMetadata DeepClone() => (WebInstallationMetadata)MemberwiseClone();

    public bool ContentEquals(WebInstallationMetadata? other) => other is not null
        && AllowInstallation == other.AllowInstallation && ShortName == other.ShortName
        && ThemeColour == other.ThemeColour && BackgroundColour == other.BackgroundColour;
}

public sealed class FileAssociationMetadata
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public string MimeType { get; set; } = "";
    public string IconPath { get; set; } = "";
    public string MacUniformTypeIdentifier { get; set; } = "";
    public bool IsDefault { get; set; }
    public List<string> Extensions { get; set; } = new();

    /// <summary>An association without extensions names no file type, so it counts as empty.</summary>
    public bool IsEmpty() => !Extensions.Any(extension => !string.IsNullOrWhiteSpace(extension));

    public FileAssociationMetadata DeepClone()
    {
        var clone = (FileAssociationMetadata)MemberwiseClone();
        // The list gets its own copy, so adding or removing extensions on the clone leaves the
        // original alone.
        clone.Extensions = new List<string>(Extensions);
        return clone;
    }

    public bool ContentEquals(FileAssociationMetadata? other) => other is not null
        && Name == other.Name && Role == other.Role && MimeType == other.MimeType && IconPath == other.IconPath
        && MacUniformTypeIdentifier == other.MacUniformTypeIdentifier && IsDefault == other.IsDefault
        && Extensions.SequenceEqual(other.Extensions, StringComparer.Ordinal);
}

public sealed class UrlSchemeMetadata
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public List<string> Schemes { get; set; } = new();

    /// <summary>An entry without schemes registers nothing, so it counts as empty.</summary>
    public bool IsEmpty() => !Schemes.Any(scheme => !string.IsNullOrWhiteSpace(scheme));

    public UrlSchemeMetadata DeepClone()
    {
        var clone = (UrlSchemeMetadata)MemberwiseClone();
        // The scheme list is copied so the clone and the original do not share it.
        clone.Schemes = new List<string>(Schemes);
        return clone;
    }

    public bool ContentEquals(UrlSchemeMetadata? other) => other is not null
        && Name == other.Name && Role == other.Role && Schemes.SequenceEqual(other.Schemes, StringComparer.Ordinal);
}

public sealed class MacSigningMetadata
{
    public string SigningIdentity { get; set; } = "";
    public string TeamId { get; set; } = "";
    public string EntitlementsFile { get; set; } = "";
    public string NotarizationProfile { get; set; } = "";

    public bool IsEmpty() => ContentEquals(new MacSigningMetadata());

    public MacSigningMetadata DeepClone() => (MacSigningMetadata)MemberwiseClone();

    public bool ContentEquals(MacSigningMetadata? other) => other is not null
        && SigningIdentity == other.SigningIdentity && TeamId == other.TeamId
        && EntitlementsFile == other.EntitlementsFile && NotarizationProfile == other.NotarizationProfile;
}

public sealed class WindowsSigningMetadata
{
    public string AzureEndpoint { get; set; } = "";
    public string AzureAccountName { get; set; } = "";
    public string AzureCertificateProfileName { get; set; } = "";
    public string AzureCorrelationId { get; set; } = "";
    public string TimestampUrl { get; set; } = "";
    public string PackagePublisher { get; set; } = "";

    /// <summary>Azure Artifact Signing's own timestamp server, used while TimestampUrl is blank.</summary>
    public const string DefaultTimestampUrl = "http://timestamp.acs.microsoft.com";

    /// <summary>Endpoint, account and certificate profile are all set, so a package can be signed.</summary>
    public bool HasAzureArtifactSigningConfiguration() =>
        !string.IsNullOrWhiteSpace(AzureEndpoint) && !string.IsNullOrWhiteSpace(AzureAccountName)
        && !string.IsNullOrWhiteSpace(AzureCertificateProfileName);

    /// <summary>Any Azure signing field is set.</summary>
    public bool HasPartialAzureArtifactSigningConfiguration() =>
        !string.IsNullOrWhiteSpace(AzureEndpoint) || !string.IsNullOrWhiteSpace(AzureAccountName)
        || !string.IsNullOrWhiteSpace(AzureCertificateProfileName) || !string.IsNullOrWhiteSpace(AzureCorrelationId);

    /// <summary>
    /// A set value is trimmed before use. Blank or whitespace falls back to DefaultTimestampUrl,
    /// which is not trimmed or checked.
    /// </summary>
    public string ResolveTimestampUrl() =>
        string.IsNullOrWhiteSpace(TimestampUrl) ? DefaultTimestampUrl : TimestampUrl.Trim();

    public bool IsEmpty() => ContentEquals(new WindowsSigningMetadata());

    public WindowsSigningMetadata DeepClone() => (WindowsSigningMetadata)MemberwiseClone();

    public bool ContentEquals(WindowsSigningMetadata? other) => other is not null
        && AzureEndpoint == other.AzureEndpoint && AzureAccountName == other.AzureAccountName
        && AzureCertificateProfileName == other.AzureCertificateProfileName
        && AzureCorrelationId == other.AzureCorrelationId && TimestampUrl == other.TimestampUrl
        && PackagePublisher == other.PackagePublisher;
}

public sealed class LinuxSigningMetadata
{
    public string SigningIdentity { get; set; } = "";
    public bool UseDetachedSignature { get; set; }

    public bool IsEmpty() => ContentEquals(new LinuxSigningMetadata());

    /// <summary>True when a GPG key is named to sign with.</summary>
    public bool HasConfiguredSigningIdentity() => !string.IsNullOrWhiteSpace(SigningIdentity);

    public LinuxSigningMetadata DeepClone() => (LinuxSigningMetadata)MemberwiseClone();

    public bool ContentEquals(LinuxSigningMetadata? other) => other is not null
        && SigningIdentity == other.SigningIdentity && UseDetachedSignature == other.UseDetachedSignature;
}

public sealed class ProjectSigningMetadata
{
    public MacSigningMetadata MacOS { get; set; } = new();
    public WindowsSigningMetadata Windows { get; set; } = new();
    public LinuxSigningMetadata Linux { get; set; } = new();

    /// <summary>
    /// The whole section counts as empty only when all three platforms are at their defaults.
    /// </summary>
    public bool IsEmpty() => MacOS.IsEmpty() && Windows.IsEmpty() && Linux.IsEmpty();

    /// <summary>
    /// Each platform section is cloned on its own, so the copy shares no section objects with the
    /// original.
    /// </summary>
    public ProjectSigningMetadata DeepClone() => new()
    {
        MacOS = MacOS.DeepClone(),
        Windows = Windows.DeepClone(),
        Linux = Linux.DeepClone()
    };

    /// <summary>
    /// When a platform section on the other side is null, that section's ContentEquals returns
    /// false, so the whole comparison is false.
    /// </summary>
    public bool ContentEquals(ProjectSigningMetadata? other) => other is not null
        && MacOS.ContentEquals(other.MacOS) && Windows.ContentEquals(other.Windows) && Linux.ContentEquals(other.Linux);
}

public sealed class ProjectInstallerMetadata
{
    public const string DefaultLinuxCategories = "Utility;";

    public string InstallDirectoryName { get; set; } = "";
    public bool CreateDesktopShortcut { get; set; }
    public string MacDmgBackground { get; set; } = "";
    public string WindowsPackageDisplayName { get; set; } = "";
    public string LinuxDesktopEntryName { get; set; } = "";
    /// <summary>
    /// This default is non-empty, so clearing it to "" makes IsEmpty false.
    /// </summary>
    public string LinuxCategories { get; set; } = DefaultLinuxCategories;

    public bool IsEmpty() => ContentEquals(new ProjectInstallerMetadata());

    public ProjectInstallerMetadata DeepClone() => (ProjectInstallerMetadata)MemberwiseClone();

    public bool ContentEquals(ProjectInstallerMetadata? other) => other is not null
        && InstallDirectoryName == other.InstallDirectoryName && CreateDesktopShortcut == other.CreateDesktopShortcut
        && MacDmgBackground == other.MacDmgBackground && WindowsPackageDisplayName == other.WindowsPackageDisplayName
        && LinuxDesktopEntryName == other.LinuxDesktopEntryName && LinuxCategories == other.LinuxCategories;
}
