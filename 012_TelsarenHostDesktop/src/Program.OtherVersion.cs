/*
 * Starts a desktop host process that either runs as a worker host fed from standard input or loads
 * a compiled bytecode program, configures a VM for it, and runs that VM on a background thread
 * while Avalonia owns the main thread. Main removes recognised host flags from the argument list
 * in a fixed order, so whatever is left becomes the program's command-line arguments and its
 * activation request. Bytecode, icons, host settings and the plugin runtime manifest are looked up
 * beside the executable, then in a sibling Resources directory; bytecode and icons can also come
 * from embedded manifest resources. Static properties on TelsarenDesktopApp carry state between
 * startup, the UI lifetime and the VM thread, which waits on PlatformReady before executing and
 * posts a shutdown to the UI thread when it ends. A single-instance relay can hand the activation
 * to a running process and return without starting the VM or the UI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.DebugProtocol;
using Telsaren.DesktopHosting;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.VM.Serialisation;
using Telsaren.Runtime.Loader;

namespace Telsaren.Host.Desktop;

internal class Program
{
    /// <summary>
    /// Values read from app.hostsettings.json; each property stays null when the key is absent or
    /// has the wrong JSON type, which lets the resolvers below fall through to assembly metadata or
    /// the bytecode's own values.
    /// </summary>
    internal sealed class DesktopHostSettings
    {
        public string? DisplayName { get; set; }
        public string? ApplicationIdentifier { get; set; }
        public string? BundleIdentifier { get; set; }
        /// <summary>
        /// Null is passed straight to DesktopHostIntegrationSettings.Resolve, which picks the value
        /// used when the setting is absent.
        /// </summary>
        public bool? AllowMultipleInstances { get; set; }
        public bool? TrackRecentDocuments { get; set; }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // Checked before any flag parsing, so a worker invocation ignores every host flag; the
        // worker's result becomes the process exit code and plugins for it are loaded through
        // LoadWorkerPlugins.
        if (WorkerHostRuntime.IsWorkerHostInvocation(args))
        {
            Environment.Exit(WorkerHostRuntime.RunFromStandardInputAsync(default, LoadWorkerPlugins).GetAwaiter().GetResult());
            return;
        }
        // Parse --plugin-runtime argument
        var argsList = new System.Collections.Generic.List<string>(args);
        // List.Remove drops only the first occurrence and returns whether the flag was present.
        bool reportPluginDiagnostics = argsList.Remove("--plugin-diagnostics");

        string? pluginRuntimeManifestPath = null;
        int pluginRuntimeIdx = argsList.IndexOf("--plugin-runtime");
        if (pluginRuntimeIdx >= 0)
        {
            // A missing manifest path is fatal here, whereas for the other flags a trailing flag
            // with no value is simply left in the argument list and reaches the program.
            if (pluginRuntimeIdx + 1 >= argsList.Count)
            {
                Console.Error.WriteLine("Fatal: --plugin-runtime requires a manifest path.");
                Environment.Exit(1);
                return;
            }

            pluginRuntimeManifestPath = argsList[pluginRuntimeIdx + 1];
            // The value is removed before the flag so the flag's index still points at the flag;
            // removing the flag first would shift the value down into that index.
            argsList.RemoveAt(pluginRuntimeIdx + 1);
            argsList.RemoveAt(pluginRuntimeIdx);
        }

        // Parse --activate-on-launch argument
        int activateOnLaunchIdx = argsList.IndexOf("--activate-on-launch");
        if (activateOnLaunchIdx >= 0)
        {
            TelsarenDesktopApp.ActivateOnLaunch = true;
            argsList.RemoveAt(activateOnLaunchIdx);
        }

        // Parse and apply --working-directory argument
        int workingDirIdx = argsList.IndexOf("--working-directory");
        // Applied before --bytecode is read, so a relative bytecode path is resolved against the
        // new working directory.
        if (workingDirIdx >= 0 && workingDirIdx + 1 < argsList.Count)
        {
            string requestedWorkingDirectory = argsList[workingDirIdx + 1];
            argsList.RemoveAt(workingDirIdx + 1);
            argsList.RemoveAt(workingDirIdx);

            // A missing or unusable directory only produces a warning, and startup continues in
            // the original directory.
            if (Directory.Exists(requestedWorkingDirectory))
            {
                try
                {
                    Environment.CurrentDirectory = requestedWorkingDirectory;
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Warning: failed to set working directory: {ex.Message}");
                }
            }
            else
            {
                Console.Error.WriteLine($"Warning: working directory not found: {requestedWorkingDirectory}");
            }
        }

        // Parse --bytecode from args, or fall back to embedded resource
        string? bytecodeSourcePath = null;
        int bytecodeIdx = argsList.IndexOf("--bytecode");
        TelsarenFunction function;
        string appName;
        int majorVersion, minorVersion, patchVersion;
        string bundleIdentifier;
        string[] localeIdentifiers;
        // Bytecode comes from the first available source: an explicit --bytecode file, then an
        // external app.objoc, then the embedded app.objoc resource; a missing explicit file is
        // fatal and does not fall back.
        if (bytecodeIdx >= 0 && bytecodeIdx + 1 < argsList.Count)
        {
            string bytecodePath = argsList[bytecodeIdx + 1];
            // Recorded so the icon asset folder is later looked up beside this file; it stays null
            // only when the bytecode is embedded.
            bytecodeSourcePath = bytecodePath;
            if (!File.Exists(bytecodePath))
            {
                Console.Error.WriteLine($"Fatal: bytecode file not found: {bytecodePath}");
                Environment.Exit(1);
                return;
            }
            using var fs = File.OpenRead(bytecodePath);
            using var br = new BinaryReader(fs);
            (function, appName, majorVersion, minorVersion, patchVersion, bundleIdentifier, localeIdentifiers) = BytecodeSerializer.Deserialize(br);
            // The pair is removed only after deserialising, since a missing file has already
            // exited the process.
            argsList.RemoveAt(bytecodeIdx + 1);
            argsList.RemoveAt(bytecodeIdx);
        }
        else if (ResolveExternalResourcePath("app.objoc") is { } externalBytecodePath)
        {
            bytecodeSourcePath = externalBytecodePath;
            using var fs = File.OpenRead(externalBytecodePath);
            using var br = new BinaryReader(fs);
            (function, appName, majorVersion, minorVersion, patchVersion, bundleIdentifier, localeIdentifiers) = BytecodeSerializer.Deserialize(br);

        }
        else
        {
            var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.objoc");
            if (stream == null)
            {
                Console.Error.WriteLine("Fatal: no bytecode found.");
                Environment.Exit(1);
                return;
            }
            using var br = new BinaryReader(stream);
            (function, appName, majorVersion, minorVersion, patchVersion, bundleIdentifier, localeIdentifiers) = BytecodeSerializer.Deserialize(br);
        }

        // Parse debug transport flags.
        RemoteDebugger? debugger = null;
        // Separates "no debug flag given" from "a flag was given but its transport failed"; only
        // the latter is fatal.
        bool requestedDebug = false;
        string? debuggerStartupError = null;
        int debugPipeIdx = argsList.IndexOf("--debug-pipe");
        if (debugPipeIdx >= 0 && debugPipeIdx + 1 < argsList.Count)
        {
            requestedDebug = true;
            string pipeName = argsList[debugPipeIdx + 1];
            argsList.RemoveAt(debugPipeIdx + 1);
            argsList.RemoveAt(debugPipeIdx);
            try
            {
                debugger = new RemoteDebugger(new NamedPipeClientTransport(pipeName));
            }
            catch (Exception ex)
            {
                debuggerStartupError = $"failed to connect debug pipe: {ex.Message}";
            }
        }

        int debugTcpIdx = argsList.IndexOf("--debug-tcp");
        // TCP is tried only when the pipe produced no debugger; if the pipe connected, --debug-tcp
        // and its value stay in the argument list, and if both fail the TCP error message is the
        // one reported.
        if (debugger is null && debugTcpIdx >= 0 && debugTcpIdx + 1 < argsList.Count)
        {
            requestedDebug = true;
            string connectionInfo = argsList[debugTcpIdx + 1];
            argsList.RemoveAt(debugTcpIdx + 1);
            argsList.RemoveAt(debugTcpIdx);
            try
            {
                debugger = new RemoteDebugger(TcpClientTransport.FromConnectionInfo(connectionInfo));
            }
            catch (Exception ex)
            {
                debuggerStartupError = $"failed to connect debug TCP: {ex.Message}";
            }
        }

        if (requestedDebug && debugger is null)
        {
            // For example a refused TCP connection prints "Fatal: failed to connect debug TCP: "
            // followed by the exception message, and the process exits with 1.
            Console.Error.WriteLine($"Fatal: {debuggerStartupError ?? "failed to connect requested debug transport"}");
            Environment.Exit(1);
            return;
        }

        string? profilePipeName = null;
        string? profilerAssemblyPath = null;
        int profilePipeIdx = argsList.IndexOf("--profile-pipe");
        if (profilePipeIdx >= 0 && profilePipeIdx + 1 < argsList.Count)
        {
            profilePipeName = argsList[profilePipeIdx + 1];
            argsList.RemoveAt(profilePipeIdx + 1);
            argsList.RemoveAt(profilePipeIdx);
        }

        int profilerAssemblyIdx = argsList.IndexOf("--profiler-assembly");
        if (profilerAssemblyIdx >= 0 && profilerAssemblyIdx + 1 < argsList.Count)
        {
            profilerAssemblyPath = argsList[profilerAssemblyIdx + 1];
            argsList.RemoveAt(profilerAssemblyIdx + 1);
            argsList.RemoveAt(profilerAssemblyIdx);
        }

        // Only the debug and profile transports conflict; --profiler-assembly on its own is
        // accepted and is also handed to the worker configuration.
        if (debugger is not null && profilePipeName is not null)
        {
            Console.Error.WriteLine("Fatal: debug and profile transports cannot be used together.");
            Environment.Exit(1);
            return;
        }

        // Parse --icon argument
        string? iconPath = null;
        int iconIdx = argsList.IndexOf("--icon");
        // An explicit icon path is kept in iconPath even when the file does not exist, in which
        // case only the icon data stays unset.
        if (iconIdx >= 0 && iconIdx + 1 < argsList.Count)
        {
            string explicitIconPath = argsList[iconIdx + 1];
            iconPath = explicitIconPath;
            argsList.RemoveAt(iconIdx + 1);
            argsList.RemoveAt(iconIdx);
            if (File.Exists(explicitIconPath))
            {
                try { TelsarenDesktopApp.AppIconData = File.ReadAllBytes(explicitIconPath); }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load icon: {ex.Message}"); }
            }
            TelsarenDesktopApp.UseMacOSRuntimeAppIcon = true;
        }
        else
        {
            // Without --icon, an external app.png is preferred over the embedded app.png resource,
            // and the macOS runtime icon flag is turned off.
            if (ResolveExternalResourcePath("app.png") is { } externalPngPath)
            {
                try { TelsarenDesktopApp.AppIconData = File.ReadAllBytes(externalPngPath); }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load icon: {ex.Message}"); }
            }
            else
            {
                var iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.png");
                if (iconStream != null)
                {
                    try
                    {
                        using (iconStream)
                        using (var ms = new MemoryStream())
                        {
                            iconStream.CopyTo(ms);
                            TelsarenDesktopApp.AppIconData = ms.ToArray();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Warning: failed to load embedded icon: {ex.Message}");
                    }
                }
            }
            TelsarenDesktopApp.UseMacOSRuntimeAppIcon = false;
        }

        // For example --bytecode build/app.objoc makes the lookup use
        // build/_TelsarenAppIcon/display.png; embedded bytecode uses the application base
        // directory instead.
        string externalBytecodeDirectory = Path.GetDirectoryName(
            Path.GetFullPath(bytecodeSourcePath ?? Path.Combine(AppContext.BaseDirectory, "app.objoc")))!;
        byte[]? externalIconData = DesktopApplicationIconAssets.Read(
            externalBytecodeDirectory,
            "_TelsarenAppIcon/display.png");
        byte[]? externalWindowIconData = DesktopApplicationIconAssets.Read(
            externalBytecodeDirectory,
            "_TelsarenAppIcon/runtime.ico");
        // An external display.png replaces any icon chosen above, including one given with --icon;
        // off macOS the runtime icon flag is always set, while on macOS it depends on whether the
        // bundle already declares its own icon.
        if (externalIconData is not null)
        {
            TelsarenDesktopApp.AppIconData = externalIconData;
            TelsarenDesktopApp.UseMacOSRuntimeAppIcon =
                !OperatingSystem.IsMacOS() || ShouldSetMacRuntimeAppIcon(externalBytecodeDirectory);
        }

        // The window icon starts from runtime.ico, which may be null.
        TelsarenDesktopApp.AppWindowIconData = externalWindowIconData;
        // An explicit --icon replaces the window icon only when its extension is .ico in any
        // letter case; a .png keeps the runtime.ico value, and the app.ico fallbacks below are
        // skipped whenever --icon was given.
        if (iconPath is not null)
        {
            if (Path.GetExtension(iconPath).Equals(".ico", StringComparison.OrdinalIgnoreCase))
            {
                try { TelsarenDesktopApp.AppWindowIconData = File.ReadAllBytes(iconPath); }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load window icon: {ex.Message}"); }
            }
        }
        else if (TelsarenDesktopApp.AppWindowIconData is null)
        {
            // Reached only without --icon and without runtime.ico; an external app.ico again takes
            // precedence over the embedded one.
            if (ResolveExternalResourcePath("app.ico") is { } externalIcoPath)
            {
                TelsarenDesktopApp.AppWindowIconData = File.ReadAllBytes(externalIcoPath);
            }
            else
            {
                using var windowIconStream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("app.ico");
                if (windowIconStream is not null)
                {
                    using var memoryStream = new MemoryStream();
                    windowIconStream.CopyTo(memoryStream);
                    TelsarenDesktopApp.AppWindowIconData = memoryStream.ToArray();
                }
            }
        }

        // Set up VM
        var activationRequest = DesktopActivationRequest.Parse(argsList);
        args = argsList.ToArray();
        // Null when the settings file is absent or cannot be parsed, so every resolver below must
        // handle a null settings object.
        var hostSettings = LoadExternalHostSettings();
        string? activationIdentifier = ResolveHostActivationIdentifier(appName, hostSettings);
        DesktopHostIntegrationSettings hostIntegrationSettings =
            DesktopHostIntegrationSettings.Resolve(
                hostSettings?.AllowMultipleInstances,
                hostSettings?.TrackRecentDocuments);
        var recentDocuments = new DesktopRecentDocumentService(
            hostIntegrationSettings.TrackRecentDocuments);
        TelsarenDesktopApp.AppDisplayName = ResolveHostDisplayName(appName, hostSettings);
        // Stored as a callback so the desktop app decides when the documents from the launch
        // request are registered.
        TelsarenDesktopApp.InitialRecentDocumentRegistration = () =>
            recentDocuments.RegisterDocuments(activationRequest.DocumentPaths);
        var vm = new VM.VM();
        vm.TelsarenVersion = ResolveTelsarenRuntimeVersion();
        TelsarenDesktopApp.Vm = vm;
        IProfileSession? profileSession = null;
        RemoteProfiler? remoteProfiler = null;
        // Under a debugger the NativeReleaseHosted execution profile is not applied, and debug
        // property evaluation is marshalled to the UI thread.
        if (debugger is not null)
        {
            vm.Debugger = debugger;
            // Debug property evaluation runs on the Avalonia UI thread.
            vm.DebugPropertyInvoker = func => Dispatcher.UIThread.Invoke(func);
        }
        else
        {
            vm.ConfigureExecutionProfile(VMExecutionProfile.NativeReleaseHosted);
        }

        if (profilePipeName is not null)
        {
            try
            {
                // Any failure while loading the session or connecting the pipe is fatal and exits
                // with 1 before the VM starts.
                profileSession = ProfileSessionLoader.Load(profilerAssemblyPath ?? "");
                vm.ProfileSink = profileSession;
                remoteProfiler = new RemoteProfiler(
                    vm,
                    new NamedPipeClientTransport(profilePipeName));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Fatal: failed to start profiler: {ex.Message}");
                Environment.Exit(1);
                return;
            }
        }

        StdLibRegistry.Register(vm);
        string resourceRootDirectory = ResolveDefaultResourceRootDirectory();
        vm.ResourceRootDirectory = resourceRootDirectory;
        // Workers get the same resource root and profile session as the main VM, plus the
        // debugger's worker router, which is null without a debugger.
        vm.WorkerRuntimeConfiguration = WorkerHostRuntime.CreateRuntimeConfiguration(
            resourceRootDirectory,
            message => Console.Error.WriteLine(message),
            profileSession,
            profilerAssemblyPath,
            debugger?.WorkerDebugRouter);
        vm.LocalisationProvider = LocalisationResourceProvider.FromDirectory(resourceRootDirectory);
        StdLibDesktopRegistry.AssetRootDirectory = ResolveDefaultAssetRootDirectory();
        StdLibDesktopRegistry.Register(vm);
        StdLibDesktopRegistry.SetRecentDocumentRegistrar(
            vm,
            recentDocuments.TryRegisterDocument);
        // An explicit --plugin-runtime manifest wins over an external app.runtime.json; with
        // neither, no plugins are loaded.
        string? pluginRuntimeForLoad = pluginRuntimeManifestPath ?? ResolveExternalResourcePath("app.runtime.json");
        if (pluginRuntimeForLoad is not null)
        {
            // The ref parameter needs an initial value; TryLoad fills it with the messages used on
            // failure.
            PluginHostLoadResult loadResult = default!;
            // On failure an attached debugger or profiler is told the run ended with code 1 before
            // exit; --plugin-diagnostics selects the detailed message instead of the short fatal
            // one.
            if (!PluginHostLoader.TryLoad(
                vm,
                pluginRuntimeForLoad,
                ref loadResult,
                new DesktopPluginPictureAdapter(vm)))
            {
                debugger?.NotifyTerminated(1, loadResult.DiagnosticMessage);
                remoteProfiler?.NotifyTerminated(1, loadResult.DiagnosticMessage);
                Console.Error.WriteLine(
                    $"Fatal: {(reportPluginDiagnostics
                        ? loadResult.DiagnosticMessage
                        : loadResult.FatalMessage)}");
                Environment.Exit(1);
                return;
            }
        }

        vm.AppName = appName;
        vm.AppMajorVersion = majorVersion;
        vm.AppMinorVersion = minorVersion;
        vm.AppPatchVersion = patchVersion;
        // The bytecode's own bundle identifier wins here, whereas the activation identifier
        // prefers the host settings file.
        vm.AppBundleIdentifier = ResolveHostBundleIdentifier(bundleIdentifier, hostSettings);
        vm.AppSupportedLocaleIdentifiers = localeIdentifiers;
        vm.CommandLineArgs = args;
        // Queued before the VM thread starts, so the launch documents and events are already
        // waiting when execution begins.
        activationRequest.QueueInitialEvents(vm);
        // Later activations delivered to the app go through the same sequence: register the
        // documents as recent, then dispatch them to the VM.
        TelsarenDesktopApp.ActivationDispatcher = request =>
        {
            recentDocuments.RegisterDocuments(request.DocumentPaths);
            request.DispatchRuntimeEvents(vm);
        };
        DesktopActivationRelay? activationRelay = null;
        // Single-instance forwarding happens only in plain runs: no debugger, no profiler,
        // multiple instances disallowed and a non-blank identifier.
        if (debugger is null &&
            remoteProfiler is null &&
            !hostIntegrationSettings.AllowMultipleInstances &&
            !string.IsNullOrWhiteSpace(activationIdentifier))
        {
            // When this process cannot become the primary instance, it sends its activation to the
            // running one; a launch without documents or other payload is sent as a reopen
            // request.
            if (!DesktopActivationRelay.TryCreatePrimary(
                activationIdentifier!,
                request =>
                {
                    recentDocuments.RegisterDocuments(request.DocumentPaths);
                    request.DispatchRuntimeEvents(vm);
                },
                out activationRelay))
            {
                var request = activationRequest.HasActivationPayload
                    ? activationRequest
                    : DesktopActivationRequest.CreateReopenRequest();
                if (DesktopActivationRelay.TryForwardToPrimary(
                    activationIdentifier!,
                    request,
                    out var forwardError))
                {
                    // After a successful forward this process leaves Main without starting the VM
                    // thread or the UI.
                    return;
                }

                // If forwarding fails, the process warns and carries on as a standalone instance.
                Console.Error.WriteLine(
                    $"Warning: failed to forward activation to the running app: {forwardError}");
            }
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS the VM keeps running after its last window closes.
            vm.KeepAliveAfterLastWindow = true;
        }
        // Program output goes to the profiler when profiling, to the console in a normal run, and
        // is not wired to the console here when a debugger is attached.
        if (remoteProfiler is not null)
        {
            vm.OnOutput += remoteProfiler.OnOutput;
            vm.OnErrorOutput += remoteProfiler.OnErrorOutput;
        }
        else if (debugger is null)
        {
            vm.OnOutput += Console.Write;
            vm.OnErrorOutput += Console.Error.Write;
        }
        // A closed standard input makes ReadLine return null, which the VM receives as an empty
        // string.
        vm.OnInput = () => Console.ReadLine() ?? "";

        // VM thread setup
        TelsarenDesktopApp.HasVmFinished = false;
        // The VM thread runs the program, reports errors, notifies any debugger or profiler, then
        // asks the UI to shut down with the program's exit code.
        var vmThread = new Thread(() =>
        {
            InterpretResult result;
            Exception? catastrophicFailure = null;
            try
            {
                // A debugger that sends no initial breakpoint and watchpoint configuration within
                // 15 seconds turns into a catastrophic failure and follows the runtime error path.
                if (debugger is not null &&
                    !debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(15)))
                {
                    throw new InvalidOperationException(
                        "The debugger did not provide its initial breakpoint and watchpoint configuration.");
                }

                // Blocks until the UI platform signals it is ready, since this thread starts
                // before Avalonia does.
                TelsarenDesktopApp.PlatformReady.Wait();
                result = vm.Execute(new TelsarenClosure(function));
            }
            catch (Exception ex)
            {
                catastrophicFailure = ex;
                result = InterpretResult.RuntimeError;
            }

            // Blocks the VM thread until the report finishes; the interactive dialog is shown only
            // when neither a debugger nor a profiler is attached.
            DesktopRuntimeErrorReporter.ReportAsync(
                    TelsarenDesktopApp.AppDisplayName ?? appName,
                    vm,
                    result,
                    catastrophicFailure,
                    interactiveDialog: debugger is null && remoteProfiler is null,
                    Console.Error,
                    DesktopRuntimeErrorDialog.ShowAsync)
                .GetAwaiter()
                .GetResult();

            // A termination reason is sent only for runtime errors; a successful or stopped run
            // reports none.
            string? terminationReason = result == InterpretResult.RuntimeError
                ? vm.LastError?.DiagnosticMessage
                : null;
            if (profileSession is not null && remoteProfiler is not null)
            {
                // For example a run ended through a stop request with a successful result is
                // reported as Stopped, while any runtime error is reported as RuntimeError even if
                // a stop was requested.
                var completionKind = result == InterpretResult.RuntimeError
                    ? ProfileCompletionKind.RuntimeError
                    : vm.IsStopRequested
                        ? ProfileCompletionKind.Stopped
                        : ProfileCompletionKind.Completed;
                remoteProfiler.NotifyCompleted(profileSession.CompleteJson(completionKind));
                // The reported exit code is the program's ExitCode only for Success; every other
                // result reports 1.
                remoteProfiler.NotifyTerminated(
                    result == InterpretResult.Success ? vm.ExitCode : 1,
                    terminationReason);
                remoteProfiler.Dispose();
            }

            debugger?.NotifyTerminated(
                result == InterpretResult.Success ? vm.ExitCode : 1,
                terminationReason);
            debugger?.Dispose();
            activationRelay?.Dispose();
            // Set only after the debugger, profiler and activation relay have been notified and
            // disposed.
            TelsarenDesktopApp.HasVmFinished = true;
            int exitCode = result == InterpretResult.Success ? vm.ExitCode : 1;

            // Request a graceful shutdown on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                // Shutdown is requested only when the application uses the classic desktop
                // lifetime; otherwise the five-second timer below ends the process.
                if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
                {
                    lifetime.Shutdown(exitCode);
                }
            });

            // Safety net: force-exit if the graceful shutdown
            // hasn't completed within 5 seconds.
            GC.KeepAlive(new Timer(_ => Environment.Exit(exitCode), null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan));
        })
        {
            // A background thread does not keep the process alive once the Avalonia main loop has
            // returned.
            Name = "TelsarenVM",
            IsBackground = true
        };
        // Started before the UI so the VM is already waiting on PlatformReady when the platform
        // comes up.
        vmThread.Start();

        // Runs the Avalonia lifetime on the main thread until shutdown; the activation identifier
        // doubles as the X11 window class.
        BuildAvaloniaApp(activationIdentifier)
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// OverlayPopups draws popups inside the owning window on X11; WmClass stays null when no
    /// identifier is given.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp(string? x11WindowClass = null) =>
        AppBuilder.Configure<TelsarenDesktopApp>()
            .UsePlatformDetect()
            .UseTelsarenBatchRendering()
            .With(new Avalonia.X11PlatformOptions
            {
                OverlayPopups = true,
                WmClass = x11WindowClass
            })
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Returns false only when artworkRoot is a bundle's Contents/Resources directory whose
    /// Info.plist maps CFBundleIconFile to a string AppIcon.icns that exists there; every other
    /// case, including a read or XML error, returns true.
    /// </summary>
    internal static bool ShouldSetMacRuntimeAppIcon(string artworkRoot)
    {
        var rootDirectory = new DirectoryInfo(artworkRoot);
        if (rootDirectory.Name != "Resources" ||
            rootDirectory.Parent?.Name != "Contents")
        {
            return true;
        }
        string infoPlistPath = Path.Combine(
            rootDirectory.Parent.FullName,
            "Info.plist");
        if (!File.Exists(infoPlistPath))
        {
            return true;
        }
        try
        {
            // Plist dictionaries pair each key element with the element that follows it, so the
            // first sibling after the CFBundleIconFile key is its value.
            var iconFileValue = XDocument.Load(infoPlistPath)
                .Descendants("key")
                .FirstOrDefault(element => element.Value == "CFBundleIconFile")
                ?.ElementsAfterSelf()
                .FirstOrDefault();
            // When no such key or value exists, iconFileValue is null, the first test is already
            // true, and the Value accesses are never reached.
            return iconFileValue?.Name != "string" ||
                iconFileValue.Value != "AppIcon.icns" ||
                !File.Exists(Path.Combine(artworkRoot, iconFileValue.Value));
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            XmlException)
        {
            return true;
        }
    }

    /// <summary>
    /// Order: a non-blank DisplayName from settings, then the product attribute, then the title
    /// attribute, then the bytecode's app name; attributes equal to the assembly name are skipped
    /// since they add nothing beyond it.
    /// </summary>
    private static string ResolveHostDisplayName(string appName, DesktopHostSettings? hostSettings)
    {
        if (!string.IsNullOrWhiteSpace(hostSettings?.DisplayName))
        {
            return hostSettings.DisplayName.Trim();
        }

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var assemblyName = assembly.GetName().Name ?? string.Empty;

        string? productName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product?.Trim();
        if (!string.IsNullOrWhiteSpace(productName) &&
            !string.Equals(productName, assemblyName, StringComparison.Ordinal))
        {
            return productName;
        }

        string? assemblyTitle = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title?.Trim();
        if (!string.IsNullOrWhiteSpace(assemblyTitle) &&
            !string.Equals(assemblyTitle, assemblyName, StringComparison.Ordinal))
        {
            return assemblyTitle;
        }

        return appName;
    }

    /// <summary>
    /// Resolves the stable identity used for native activation.
    /// </summary>
    internal static string ResolveHostActivationIdentifier(string appName, DesktopHostSettings? hostSettings)
    {
        // Order: settings ApplicationIdentifier, settings BundleIdentifier, assembly metadata for
        // each in the same order, then a sanitised fallback; this preference is the reverse of
        // ResolveHostBundleIdentifier, which starts from the bytecode value.
        if (!string.IsNullOrWhiteSpace(hostSettings?.ApplicationIdentifier))
        {
            return hostSettings.ApplicationIdentifier.Trim();
        }

        if (!string.IsNullOrWhiteSpace(hostSettings?.BundleIdentifier))
        {
            return hostSettings.BundleIdentifier.Trim();
        }

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var applicationIdentifier = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                "Telsaren.ApplicationIdentifier",
                StringComparison.Ordinal))
            ?.Value
            ?.Trim();
        if (!string.IsNullOrWhiteSpace(applicationIdentifier))
        {
            return applicationIdentifier;
        }

        var bundleIdentifier = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(
                attribute.Key,
                "Telsaren.BundleIdentifier",
                StringComparison.Ordinal))
            ?.Value
            ?.Trim();
        if (!string.IsNullOrWhiteSpace(bundleIdentifier))
        {
            return bundleIdentifier;
        }

        // Example: an app name "My App!" yields com.telsaren.app.my-app.
        string fallbackToken = !string.IsNullOrWhiteSpace(appName)
            ? appName
            : assembly.GetName().Name ?? "TelsarenApp";
        // With a blank app name and an assembly named Host.Desktop, the result is
        // com.telsaren.app.host-desktop.
        return $"com.telsaren.app.{SanitizeActivationIdentifierToken(fallbackToken)}";
    }

    /// <summary>
    /// Used only for worker host invocations; a missing registration becomes an exception carrying
    /// the loader's fatal message.
    /// </summary>
    private static IHostInvocationRuntime LoadWorkerPlugins(
        VM.VM vm,
        string manifestPath)
    {
        var registration = PluginHostLoader.TryLoadHosted(
            vm,
            manifestPath,
            out var loadResult);
        return registration ?? throw new InvalidOperationException(loadResult.FatalMessage);
    }

    /// <summary>
    /// Order: bytecode value, settings BundleIdentifier, settings ApplicationIdentifier, then
    /// metadata for BundleIdentifier and ApplicationIdentifier; an empty string is returned when
    /// none is set.
    /// </summary>
    private static string ResolveHostBundleIdentifier(string? bytecodeBundleIdentifier, DesktopHostSettings? hostSettings)
    {
        if (!string.IsNullOrWhiteSpace(bytecodeBundleIdentifier))
        {
            return bytecodeBundleIdentifier.Trim();
        }

        if (!string.IsNullOrWhiteSpace(hostSettings?.BundleIdentifier))
        {
            return hostSettings.BundleIdentifier.Trim();
        }

        if (!string.IsNullOrWhiteSpace(hostSettings?.ApplicationIdentifier))
        {
            return hostSettings.ApplicationIdentifier.Trim();
        }

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var metadataValue = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "Telsaren.BundleIdentifier", StringComparison.Ordinal))
            ?.Value;

        if (!string.IsNullOrWhiteSpace(metadataValue))
        {
            return metadataValue.Trim();
        }

        var applicationIdentifier = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "Telsaren.ApplicationIdentifier", StringComparison.Ordinal))
            ?.Value;

        if (!string.IsNullOrWhiteSpace(applicationIdentifier))
        {
            return applicationIdentifier.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// For example, an executable in X.app/Contents/MacOS without Assets/Images beside it uses
    /// X.app/Contents/Resources when that holds Assets/Images, and otherwise the current directory.
    /// </summary>
    private static string ResolveDefaultAssetRootDirectory()
    {
        string appBaseDirectory = AppContext.BaseDirectory;
        if (Directory.Exists(Path.Combine(appBaseDirectory, "Assets", "Images")))
        {
            return appBaseDirectory;
        }

        string macOsResourcesDirectory = Path.GetFullPath(Path.Combine(appBaseDirectory, "..", "Resources"));
        if (Directory.Exists(Path.Combine(macOsResourcesDirectory, "Assets", "Images")))
        {
            return macOsResourcesDirectory;
        }

        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Uses the same candidates as the asset root but with the broader HasRuntimeResources test;
    /// the current directory is the result whether or not it holds resources.
    /// </summary>
    private static string ResolveDefaultResourceRootDirectory()
    {
        string appBaseDirectory = AppContext.BaseDirectory;
        if (HasRuntimeResources(appBaseDirectory)) return appBaseDirectory;

        string macOsResourcesDirectory = Path.GetFullPath(Path.Combine(appBaseDirectory, "..", "Resources"));
        if (HasRuntimeResources(macOsResourcesDirectory)) return macOsResourcesDirectory;
        if (HasRuntimeResources(Environment.CurrentDirectory)) return Environment.CurrentDirectory;
        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Any single marker directory, or a Workers/manifest.json file, is enough to count as a
    /// resource root.
    /// </summary>
    private static bool HasRuntimeResources(string rootDirectory) =>
        Directory.Exists(Path.Combine(rootDirectory, "Resources", "Themes")) ||
        Directory.Exists(Path.Combine(rootDirectory, "Resources", "Strings")) ||
        Directory.Exists(Path.Combine(rootDirectory, "Resources", "Files")) ||
        Directory.Exists(Path.Combine(rootDirectory, "Assets", "Images")) ||
        File.Exists(Path.Combine(rootDirectory, "Workers", "manifest.json"));

    private static string ResolveTelsarenRuntimeVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        string? metadataValue = assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attr => string.Equals(attr.Key, "TelsarenRuntimeVersion", StringComparison.OrdinalIgnoreCase))
            ?.Value;
        return metadataValue ?? (assembly.GetName().Version?.ToString(3) ?? VM.VM.DefaultTelsarenVersion);
    }

    /// <summary>
    /// Checks the base directory, then ../Resources beside it; only files count, and null means
    /// neither location holds the file.
    /// </summary>
    private static string? ResolveExternalResourcePath(string fileName)
    {
        string localPath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(localPath)) return localPath;

        string macOsResourcesDirectory = Path.GetFullPath(
            Path.Combine(AppContext.BaseDirectory, "..", "Resources", fileName));
        return File.Exists(macOsResourcesDirectory) ? macOsResourcesDirectory : null;
    }

    /// <summary>
    /// Any read or parse failure, including a JSON root that is not an object, is caught and
    /// reported as a warning, and null is returned.
    /// </summary>
    private static DesktopHostSettings? LoadExternalHostSettings()
    {
        string? filePath = ResolveExternalResourcePath("app.hostsettings.json");
        if (filePath is null)
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            var root = document.RootElement;
            return new DesktopHostSettings
            {
                DisplayName = GetOptionalString(root, "DisplayName"),
                ApplicationIdentifier = GetOptionalString(root, "ApplicationIdentifier"),
                BundleIdentifier = GetOptionalString(root, "BundleIdentifier"),
                AllowMultipleInstances = GetOptionalBool(root, "AllowMultipleInstances"),
                TrackRecentDocuments = GetOptionalBool(root, "TrackRecentDocuments")
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Warning: failed to load host settings: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Only JSON strings are accepted; a number or other type for the key yields null.
    /// </summary>
    private static string? GetOptionalString(JsonElement root, string propertyName) =>
        root.TryGetProperty(propertyName, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Only the literals true and false are accepted; a string such as "true" yields null.
    /// </summary>
    private static bool? GetOptionalBool(JsonElement root, string propertyName) =>
        root.TryGetProperty(propertyName, out var element) &&
        (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
            ? element.GetBoolean()
            : null;

    /// <summary>
    /// Lower-cases the trimmed value, replaces each character that is not a letter, digit or hyphen
    /// with a hyphen, then trims hyphens from both ends; runs are not collapsed, so "A  B" becomes
    /// a--b, and a value made only of such characters, like "__", becomes app.
    /// </summary>
    private static string SanitizeActivationIdentifierToken(string value)
    {
        char[] normalised = value.Trim().ToLowerInvariant().ToCharArray();
        for (int index = 0; index < normalised.Length; index++)
        {
            if (!char.IsLetterOrDigit(normalised[index]) && normalised[index] != '-')
            {
                normalised[index] = '-';
            }
        }

        string sanitized = new string(normalised).Trim('-');
        return string.IsNullOrWhiteSpace(sanitized) ? "app" : sanitized;
    }
}
