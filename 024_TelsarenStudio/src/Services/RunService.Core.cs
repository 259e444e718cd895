using System.Diagnostics;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.VM;
using Telsaren.VM.Serialisation;

namespace Telsaren.Studio.Services;

/// <summary>
/// The run service's state and the helpers its run paths share: which backend a project runs on,
/// writing the bytecode file the hosts read, finding the desktop host (a source checkout's project
/// first, then the bundled host), the host's command line, and stopping the active run.
/// </summary>
internal sealed partial class RunService
{
    // Null: the desktop host is looked up (source checkout, then bundled). Tests point it elsewhere.
    private readonly BundledHost? _desktopHostOverride;
    // Sends desktop runs through the debugger's transport instead of watching the host's output.
    private readonly bool _useExternalDebugHostOverride;
    // The process and debug session of the run in progress, for StopProcess.
    private Process? _activeProcess;
    private RemoteDebugSession? _activeRemoteSession;

    public RunService(BundledHost? desktopHostOverride = null, bool useExternalDebugHostOverride = false)
    {
        _desktopHostOverride = desktopHostOverride;
        _useExternalDebugHostOverride = useExternalDebugHostOverride;
    }

    /// <summary>Pipe name handed to the host as --profile-pipe; null for plain and debug runs.</summary>
    internal string? ProfilePipe { get; set; }

    internal MobileSimulatorRunCoordinator? MobileSimulatorCoordinator { get; set; }

    /// <summary>Messages the Studio writes to the run output outside a run (git, reloads).</summary>
    public event Action<string>? OutputAdded;

    public void AddOutput(string text) => OutputAdded?.Invoke(text);

    /// <summary>The running app reads the Studio's appearance at start; nothing is pushed to a run in progress.</summary>
    public void NotifyAppearanceChanged()
    {
    }

    /// <summary>
    /// Ends the run in progress: asks its debug session to stop, then ends the host process tree.
    /// </summary>
    public void StopProcess()
    {
        _activeRemoteSession?.RequestStop();
        var process = Interlocked.Exchange(ref _activeProcess, null);
        try
        {
            if (process is { HasExited: false })
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // The process ended between the check and the kill.
        }
    }

    /// <summary>The project's runtime backend (project settings: "csharp" or the VM) and the line the run output shows for it.</summary>
    public RuntimeBackendSelection ResolveBackend(TelsarenProject project)
    {
        var backend = string.Equals(project.Metadata?.RuntimeBackend, "csharp", StringComparison.OrdinalIgnoreCase)
            ? OperationBackend.CSharp
            : OperationBackend.Vm;
        return new RuntimeBackendSelection(
            backend,
            backend == OperationBackend.CSharp ? "Runtime backend: C#" : "Runtime backend: VM");
    }

    /// <summary>Writes the program as the hosts read it (app.objoc): name, version, bundle identifier and locales.</summary>
    internal static void WriteBytecode(
        BinaryWriter writer,
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        bool? debugInfo = null)
    {
        var appName = string.IsNullOrWhiteSpace(buildSettings?.AppName) ? "TelsarenApp" : buildSettings!.AppName;
        BytecodeSerializer.Serialize(
            writer,
            function,
            appName,
            buildSettings?.MajorVersion ?? 1,
            buildSettings?.MinorVersion ?? 0,
            buildSettings?.PatchVersion ?? 0,
            debugInfo == true,
            metadata is null ? "" : ProjectIdentityMetadata.ResolveBundleIdentifier(metadata, appName),
            metadata?.SupportedLocales);
    }

    /// <summary>The bytes of the bytecode file a run of this build would stage (identifies the build).</summary>
    internal static byte[] SnapshotBytecode(
        TelsarenFunction function,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        string applicationId)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            var appName = string.IsNullOrWhiteSpace(buildSettings?.AppName) ? "TelsarenApp" : buildSettings!.AppName;
            BytecodeSerializer.Serialize(
                writer,
                function,
                appName,
                buildSettings?.MajorVersion ?? 1,
                buildSettings?.MinorVersion ?? 0,
                buildSettings?.PatchVersion ?? 0,
                false,
                applicationId,
                metadata?.SupportedLocales);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Writes the app's icon for the desktop host (--icon) and returns its path; null when the
    /// project has no icon.
    /// </summary>
    private static string? StageDesktopIcons(string deployDirectory, ApplicationIconSet icons)
    {
        if (icons.IsEmpty)
            return null;
        var path = Path.Combine(deployDirectory, "app-icon.png");
        File.WriteAllBytes(path, ApplicationIconResolver.ResolvePng(icons, 1024));
        return path;
    }

    /// <summary>The desktop host's project in a source checkout above the Studio, or null.</summary>
    private static string? FindDebugDesktopHostProjectPath() =>
        FindSourceProject(Path.Combine("012_TelsarenHostDesktop", "Telsaren.Host.Desktop.csproj"));

    private static string? FindSourceProject(string relativePath)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relativePath);
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    private static string CreateMissingDesktopHostMessage() =>
        "The desktop host was not found. Reinstall Studio, or run Studio from a source checkout that contains 012_TelsarenHostDesktop.";

    /// <summary>
    /// The bundled macOS host runs from its installed bundle: no per-run bundle is made, so this
    /// returns false and the caller passes the icon on the host's command line (the legacy path).
    /// </summary>
    private static bool TryPrepareMacBundledHostLaunch(
        BundledHost bundledHost,
        BuildSettings? buildSettings,
        ProjectMetadata? metadata,
        byte[]? appIconData,
        IProgress<string>? progress,
        out string executablePath,
        out string? errorMessage,
        ApplicationIconSet? appIcons = null,
        string? temporaryRoot = null)
    {
        executablePath = bundledHost.ExecutablePath;
        errorMessage = null;
        return false;
    }

    /// <summary>The profiler assembly beside the host executable, else beside the Studio (or the given override); null when none is there.</summary>
    private static string? ResolveProfilerAssemblyPath(string executablePath, string? overridePath)
    {
        if (overridePath is not null)
            return File.Exists(overridePath) ? overridePath : null;
        var directory = Directory.Exists(executablePath) ? executablePath : Path.GetDirectoryName(executablePath);
        if (directory is null)
            return null;
        // A host built from source has none of its own: the Studio carries the profiler too.
        foreach (var candidate in new[] { Path.Combine(directory, "Telsaren.Profiler.dll"), Path.Combine(AppContext.BaseDirectory, "Telsaren.Profiler.dll") })
        {
            if (File.Exists(candidate))
                return candidate;
        }

        return null;
    }

    /// <summary>Desktop runs of a mobile project's code use the network the same as a desktop app; no host switch.</summary>
    private static bool IsMobileNetworkingEnabled(BuildSettings? buildSettings) => false;

    /// <summary>
    /// The desktop host's command line (012 Program): the bytecode, the icon, the debug transport
    /// (a host:port from a TCP session, else a pipe name), profiling, the plugin runtime file and
    /// the app's own arguments last.
    /// </summary>
    private static string CreateDesktopHostArguments(
        string bytecodePath,
        string? iconPath,
        string? debugConnectionInfo,
        string? commandLineArgs,
        bool activateOnLaunch,
        string? profilePipe = null,
        string? profilerAssemblyPath = null,
        string? runtimeConfigPath = null,
        bool enableMobileNetworking = false)
    {
        var args = new List<string> { "--bytecode", Quote(bytecodePath) };
        if (iconPath is not null)
            args.AddRange(["--icon", Quote(iconPath)]);
        if (!string.IsNullOrEmpty(debugConnectionInfo))
        {
            var isTcp = debugConnectionInfo.LastIndexOf(':') is var colon and > 0
                && int.TryParse(debugConnectionInfo[(colon + 1)..], out _);
            args.AddRange([isTcp ? "--debug-tcp" : "--debug-pipe", Quote(debugConnectionInfo)]);
        }
        else if (profilePipe is not null)
        {
            // The host refuses a debug and a profile transport together.
            args.AddRange(["--profile-pipe", Quote(profilePipe)]);
            if (profilerAssemblyPath is not null)
                args.AddRange(["--profiler-assembly", Quote(profilerAssemblyPath)]);
        }
        if (activateOnLaunch)
            args.Add("--activate-on-launch");
        if (runtimeConfigPath is not null)
            args.AddRange(["--plugin-runtime", Quote(runtimeConfigPath)]);
        var result = string.Join(' ', args);
        if (!string.IsNullOrWhiteSpace(commandLineArgs))
            result += " " + commandLineArgs;
        return result;

        static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// The host's standard output is the app's output; its standard error goes to the error
    /// output, or to the operating-system messages when the caller shows those apart.
    /// </summary>
    private static void RouteDesktopHostOutput(
        string text,
        bool isError,
        bool isDebugRun,
        Action<string>? onOutput,
        Action<string>? onErrorOutput,
        Action<string>? onOperatingSystemMessage)
    {
        if (!isError)
            onOutput?.Invoke(text);
        else if (onOperatingSystemMessage is not null && IsHostDiagnostic(text))
            onOperatingSystemMessage(text);
        else
            onErrorOutput?.Invoke(text);
    }

    // The host's own warnings (Program: "Warning: ...") and toolkit messages, not the app's errors.
    private static bool IsHostDiagnostic(string text) =>
        text.StartsWith("Warning: ", StringComparison.Ordinal)
        || text.StartsWith("(", StringComparison.Ordinal)
        || text.StartsWith("Gtk-", StringComparison.Ordinal)
        || text.StartsWith("Gdk-", StringComparison.Ordinal);

    /// <summary>The last exception the app's debug session reported, as an error at its source line; null when none.</summary>
    private static CompilationError? CreateRuntimeErrorFromLastException(RemoteDebugSession? session) =>
        session?.LastException is { } exception
            ? new CompilationError("Runtime Error", exception.Message, exception.File, exception.Line, exception.Column)
            : null;
}

/// <summary>The backend a project's operations run on, and the line the run output shows for it.</summary>
internal sealed record RuntimeBackendSelection(OperationBackend Backend, string LogMessage);
