/*
 * Holds web publish choices, derives the runtime identifier to build for and whether a deployment
 * kit is made, and checks them. Validate returns the first user-facing problem message or null,
 * and TryGetPublicOrigin reduces an HTTPS domain address to a bare origin.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace Telsaren.Studio.Models;

public sealed record WebPublishSettings
{
    public WebPublishDestination Destination { get; init; }
    public string ServerRid { get; init; } = "linux-x64";
    public string PublicOrigin { get; init; } = "";
    public bool IncludeDeploymentKit { get; init; } = true;

    /// <summary>
    /// Derived values stay out of JSON; publishing to this computer ignores ServerRid and uses the
    /// running platform's identifier.
    /// </summary>
    [JsonIgnore] public string TargetRid => Destination == WebPublishDestination.ThisComputer
        ? BuildTargetInfo.GetCurrentPlatformRid()
        : ServerRid;
    [JsonIgnore] public bool CreatesDeploymentKit => Destination == WebPublishDestination.Server && IncludeDeploymentKit;

    /// <summary>
    /// Checks stop at the first failure; the ServerRid and PublicOrigin checks run only when the
    /// destination is a server and the kit is included.
    /// </summary>
    public string? Validate()
    {
        if (!Enum.IsDefined(Destination))
            return "Choose where you want to use your app.";
        if (!BuildTargetInfo.AllTargets.Any(target => target.Rid == TargetRid))
            return "Choose a supported server platform.";
        if (!CreatesDeploymentKit)
            return null;
        if (ServerRid != "linux-x64")
            return "The deployment kit needs Linux (Intel / AMD 64-bit). Turn off the kit for another server platform.";
        if (!TryGetPublicOrigin(PublicOrigin, out _))
            return "Enter an HTTPS address with a domain name, such as https://app.example.com, without a path or port.";
        return null;
    }

    public static bool TryGetPublicOrigin(string? value, out string origin)
    {
        origin = "";
        string text = value?.Trim() ?? "";
        if (text.Any(char.IsWhiteSpace) || text.Contains('\\') || !Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != "https" || !uri.IsDefaultPort || uri.IsLoopback || uri.HostNameType != UriHostNameType.Dns || !uri.Host.Contains('.') || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0 || uri.UserInfo.Length > 0)
            return false;
        string host = uri.IdnHost.ToLowerInvariant();
        if (host.Length > 253 || host.Split('.').Any(label => label.Length < 1 || label.Length > 63 || label[0] == '-' || label[^1] == '-' || label.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')))
            return false;
        origin = $"https://{host}";
        return true;
    }
}
