namespace Telsaren.Studio.Services;

/// <summary>Opens a URL in the Web browser the user chose in the Studio's settings.</summary>
internal interface IWebBrowserLauncher
{
    /// <summary>The name of the browser the last launch used or tried.</summary>
    string LastBrowserDisplayName { get; }

    /// <summary>What the user should be told about the last launch (a fallback), or null.</summary>
    string? LastLaunchNotice { get; }

    bool TryLaunch(string url, out string? error);
}
