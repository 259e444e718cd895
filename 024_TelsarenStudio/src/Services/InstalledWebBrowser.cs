namespace Telsaren.Studio.Services;

/// <summary>Describes a browser that can be selected and launched.</summary>
internal sealed record InstalledWebBrowser(
    string Identifier,
    string DisplayName,
    WebBrowserLaunchKind LaunchKind,
    string LaunchTarget)
{
    /// <summary>Gets the browser name shown in settings and provenance diagnostics.</summary>
    public override string ToString() => DisplayName;
}
