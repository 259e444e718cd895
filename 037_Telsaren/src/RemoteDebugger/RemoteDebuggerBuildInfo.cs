using System.Reflection;

namespace Telsaren.RemoteDebugger;

/// <summary>The version this build advertises and shows in its window title.</summary>
internal static class RemoteDebuggerBuildInfo
{
    internal static string Version { get; } =
        typeof(RemoteDebuggerBuildInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(RemoteDebuggerBuildInfo).Assembly.GetName().Version?.ToString(3)
        ?? "0.0.0";

    internal static string WindowTitleText => $"Remote Debugger {Version}";
}
