/*
 * Resolves the data and runtime directories to full paths once, at construction. The pairing
 * store, pairing lock and instances paths are derived from them.
 */
namespace Telsaren.Studio.Automation.ExternalAgents;

public sealed class ExternalAgentPaths
{
    public ExternalAgentPaths(string? dataDirectory = null, string? runtimeDirectory = null)
    {
        // An explicit argument wins, then the TELSAREN_STUDIO_MCP_DATA variable, then the per-OS
        // default.
        DataDirectory = Path.GetFullPath(dataDirectory ?? ResolveDefaultDataDirectory());
        // The runtime directory comes from the argument, then TELSAREN_STUDIO_MCP_RUNTIME, then
        // the Runtime folder under the resolved data directory, so it follows the data directory
        // unless it is overridden.
        RuntimeDirectory = Path.GetFullPath(
            runtimeDirectory
            ?? Environment.GetEnvironmentVariable("TELSAREN_STUDIO_MCP_RUNTIME")
            ?? Path.Combine(DataDirectory, "Runtime"));
    }

    public string DataDirectory { get; }

    /// <summary>
    /// This and PairingLockPath are recomputed on each access but stay fixed, because DataDirectory
    /// never changes after construction.
    /// </summary>
    public string PairingStorePath => Path.Combine(DataDirectory, "clients.json");

    public string PairingLockPath => Path.Combine(DataDirectory, "clients.lock");

    public string RuntimeDirectory { get; }

    /// <summary>
    /// Lies under the runtime directory, not the data directory, so overriding the runtime location
    /// moves it.
    /// </summary>
    public string InstancesDirectory => Path.Combine(RuntimeDirectory, "instances");

    /// <summary>
    /// A whitespace-only TELSAREN_STUDIO_MCP_DATA is ignored. On Windows the result is
    /// LocalApplicationData\TelsarenStudio\MCP, and on macOS it is
    /// ApplicationData/TelsarenStudio/MCP.
    /// </summary>
    private static string ResolveDefaultDataDirectory()
    {
        var explicitDataDirectory = Environment.GetEnvironmentVariable("TELSAREN_STUDIO_MCP_DATA");
        if (!string.IsNullOrWhiteSpace(explicitDataDirectory))
        {
            return explicitDataDirectory;
        }

        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TelsarenStudio",
                "MCP");
        }
        if (OperatingSystem.IsMacOS())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "TelsarenStudio",
                "MCP");
        }

        // Any OS that is neither Windows nor macOS takes this branch.
        return Path.Combine(ResolveLinuxStateDirectory(), "TelsarenStudio", "MCP");
    }

    /// <summary>
    /// Uses XDG_STATE_HOME when it is set and not blank. Otherwise it uses the home directory's
    /// .local/state, so the data path becomes ~/.local/state/TelsarenStudio/MCP.
    /// </summary>
    private static string ResolveLinuxStateDirectory()
    {
        var xdgStateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (!string.IsNullOrWhiteSpace(xdgStateHome))
        {
            return xdgStateHome;
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local",
            "state");
    }
}
