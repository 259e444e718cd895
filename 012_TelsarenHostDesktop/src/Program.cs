using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.Json;
using Avalonia;
using Avalonia.Logging;
using Telsaren.DebugProtocol;
using Telsaren.DesktopHosting;
using Telsaren.Runtime.Loader;
using Telsaren.StdLib;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.VM.Serialisation;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Host.Desktop;

/// <summary>
/// Desktop entry point. It strips host flags from the arguments, loads bytecode, icons and
/// settings, wires tools and plugins, then runs the VM on a background thread while Avalonia owns
/// the main thread.
/// </summary>
class Program
{
    internal sealed class DesktopHostSettings
    {
        /// <summary>
        /// Every setting is nullable; null means absent from the file or of the wrong JSON type.
        /// </summary>
        public string? DisplayName { get; set; }
        public string? ApplicationIdentifier { get; set; }
        public string? BundleIdentifier { get; set; }
        public string? DesktopEntryName { get; set; }
        public string? IconName { get; set; }
        public bool? AllowMultipleInstances { get; set; }
        public bool? TrackRecentDocuments { get; set; }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        // A Windows launch whose first argument is the notification-activation flag exits at once,
        // without loading bytecode or starting the UI.
        if (OperatingSystem.IsWindows()
            && args.Length != 0
            && args[0] == "--telsaren-notification-activated")
        {
            return;
        }

        // Worker processes run their program from standard input, with plugins from
        // LoadWorkerPlugins, and exit with its code before any desktop setup.
        if (WorkerHostRuntime.IsWorkerHostInvocation(args))
        {
            WorkerHostRuntime.PluginInitialiser initialiser = LoadWorkerPlugins;
            int exitCode = WorkerHostRuntime.RunFromStandardInputAsync(default, initialiser).GetAwaiter().GetResult();
            Environment.Exit(exitCode);
            return;
        }

        string? bytecodePath = null;
        string appName;
        string bytecodeBundleIdentifier;
        int verMajor, verMinor, verPatch;
        string[] supportedLocales;
        TelsarenFunction function;
        var openDocumentArgs = new List<string>(args);

        // Strip Telsaren-specific flags before Avalonia sees the args.
        bool pluginDiagnostics = openDocumentArgs.Remove("--plugin-diagnostics");

        string? pluginRuntimeManifest = null;
        int pluginRuntimeIndex = openDocumentArgs.IndexOf("--plugin-runtime");
        if (pluginRuntimeIndex >= 0)
        {
            // Unlike the other value flags, a trailing --plugin-runtime without a path is fatal.
            // The others, when their value is missing, stay in the list and reach document parsing
            // and Avalonia.
            if (pluginRuntimeIndex + 1 >= openDocumentArgs.Count)
            {
                Console.Error.WriteLine("Fatal: --plugin-runtime requires a manifest path.");
                Environment.Exit(1);
                return;
            }

            pluginRuntimeManifest = openDocumentArgs[pluginRuntimeIndex + 1];
            // The value is removed before the flag so that pluginRuntimeIndex still points at the
            // flag. Every flag with a value below uses the same order.
            openDocumentArgs.RemoveAt(pluginRuntimeIndex + 1);
            openDocumentArgs.RemoveAt(pluginRuntimeIndex);
        }

        int autoActivateIndex = openDocumentArgs.IndexOf("--activate-on-launch");
        if (autoActivateIndex >= 0)
        {
            TelsarenDesktopApp.ActivateOnLaunch = true;
            openDocumentArgs.RemoveAt(autoActivateIndex);
        }

        // Handled before the bytecode and resource lookups because a relative --bytecode path and
        // the current-directory fallbacks in ResolveDefaultResourceRootDirectory and
        // ResolveDefaultAssetRootDirectory all resolve against the directory set here. A missing
        // or unusable directory only produces a warning, and the launch continues in the old
        // directory.
        int workingDirIndex = openDocumentArgs.IndexOf("--working-directory");
        if (workingDirIndex >= 0 && workingDirIndex + 1 < openDocumentArgs.Count)
        {
            var workingDirectory = openDocumentArgs[workingDirIndex + 1];
            openDocumentArgs.RemoveAt(workingDirIndex + 1);
            openDocumentArgs.RemoveAt(workingDirIndex);
            if (Directory.Exists(workingDirectory))
            {
                try { Environment.CurrentDirectory = workingDirectory; }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to set working directory: {ex.Message}"); }
            }
            else
            {
                Console.Error.WriteLine($"Warning: working directory not found: {workingDirectory}");
            }
        }

        // Bytecode is taken from the --bytecode path first, then from a loose app.objoc beside the
        // executable or in ../Resources, then from the embedded resource. Every branch either
        // assigns all the deserialized values or exits, so they are definitely assigned
        // afterwards.
        int bytecodeIndex = openDocumentArgs.IndexOf("--bytecode");
        if (bytecodeIndex >= 0 && bytecodeIndex + 1 < openDocumentArgs.Count)
        {
            // Development / portable: --bytecode <path>
            var bytecodeFile = openDocumentArgs[bytecodeIndex + 1];
            bytecodePath = bytecodeFile;
            if (!File.Exists(bytecodeFile))
            {
                Console.Error.WriteLine($"Fatal: bytecode file not found: {bytecodeFile}");
                Environment.Exit(1);
                return;
            }
            using var fs = File.OpenRead(bytecodeFile);
            using var reader = new BinaryReader(fs);
            (function, appName, verMajor, verMinor, verPatch, bytecodeBundleIdentifier, supportedLocales) = BytecodeSerializer.Deserialize(reader);
            openDocumentArgs.RemoveAt(bytecodeIndex + 1);
            openDocumentArgs.RemoveAt(bytecodeIndex);
        }
        else if (ResolveExternalResourcePath("app.objoc") is { } bundledBytecodePath)
        {
            bytecodePath = bundledBytecodePath;
            using var fs = File.OpenRead(bundledBytecodePath);
            using var reader = new BinaryReader(fs);
            (function, appName, verMajor, verMinor, verPatch, bytecodeBundleIdentifier, supportedLocales) = BytecodeSerializer.Deserialize(reader);
        }
        else
        {
            // Bundled: read bytecode from embedded resource
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream("app.objoc");
            if (stream == null)
            {
                Console.Error.WriteLine("Fatal: no bytecode found.");
                Environment.Exit(1);
                return;
            }
            using var reader = new BinaryReader(stream);
            (function, appName, verMajor, verMinor, verPatch, bytecodeBundleIdentifier, supportedLocales) = BytecodeSerializer.Deserialize(reader);
        }

        RemoteDebugger? debugger = null;
        bool usingDebuggerTransport = false;
        string? debugTransportErrorMessage = null;
        int debugPipeIndex = openDocumentArgs.IndexOf("--debug-pipe");
        if (debugPipeIndex >= 0 && debugPipeIndex + 1 < openDocumentArgs.Count)
        {
            usingDebuggerTransport = true;
            var pipeName = openDocumentArgs[debugPipeIndex + 1];
            openDocumentArgs.RemoveAt(debugPipeIndex + 1);
            openDocumentArgs.RemoveAt(debugPipeIndex);

            try
            {
                debugger = new RemoteDebugger(new NamedPipeClientTransport(pipeName));
            }
            catch (Exception ex)
            {
                debugTransportErrorMessage = $"failed to connect debug pipe: {ex.Message}";
            }
        }

        int debugTcpIndex = openDocumentArgs.IndexOf("--debug-tcp");
        // Tried only when no pipe debugger was created, so --debug-pipe takes precedence. When the
        // pipe connected, --debug-tcp and its value stay in the argument list.
        if (debugger == null && debugTcpIndex >= 0 && debugTcpIndex + 1 < openDocumentArgs.Count)
        {
            usingDebuggerTransport = true;
            var connection = openDocumentArgs[debugTcpIndex + 1];
            openDocumentArgs.RemoveAt(debugTcpIndex + 1);
            openDocumentArgs.RemoveAt(debugTcpIndex);

            try
            {
                debugger = new RemoteDebugger(TcpClientTransport.FromConnectionInfo(connection));
            }
            catch (Exception ex)
            {
                debugTransportErrorMessage = $"failed to connect debug TCP: {ex.Message}";
            }
        }

        // A requested transport that failed to connect is fatal rather than running without the
        // debugger. usingDebuggerTransport separates this case from no request at all.
        if (usingDebuggerTransport && debugger == null)
        {
            Console.Error.WriteLine($"Fatal: {debugTransportErrorMessage ?? "failed to connect requested debug transport"}");
            Environment.Exit(1);
            return;
        }

        string? profilePipe = null;
        string? profilerAssembly = null;
        int profilePipeIndex = openDocumentArgs.IndexOf("--profile-pipe");
        if (profilePipeIndex >= 0 && profilePipeIndex + 1 < openDocumentArgs.Count)
        {
            profilePipe = openDocumentArgs[profilePipeIndex + 1];
            openDocumentArgs.RemoveAt(profilePipeIndex + 1);
            openDocumentArgs.RemoveAt(profilePipeIndex);
        }
        int profilerAssemblyIndex = openDocumentArgs.IndexOf("--profiler-assembly");
        if (profilerAssemblyIndex >= 0 && profilerAssemblyIndex + 1 < openDocumentArgs.Count)
        {
            profilerAssembly = openDocumentArgs[profilerAssemblyIndex + 1];
            openDocumentArgs.RemoveAt(profilerAssemblyIndex + 1);
            openDocumentArgs.RemoveAt(profilerAssemblyIndex);
        }

        // debugger is non-null here whenever any debug transport was requested, because failed
        // connections have already exited.
        if (debugger != null && profilePipe != null)
        {
            Console.Error.WriteLine("Fatal: debug and profile transports cannot be used together.");
            Environment.Exit(1);
            return;
        }

        string? iconParamPath = null;
        int iconIndex = openDocumentArgs.IndexOf("--icon");
        if (iconIndex >= 0 && iconIndex + 1 < openDocumentArgs.Count)
        {
            // Dev mode: explicit loose PNG via --icon
            var explicitIcon = openDocumentArgs[iconIndex + 1];
            iconParamPath = explicitIcon;
            openDocumentArgs.RemoveAt(iconIndex + 1);
            openDocumentArgs.RemoveAt(iconIndex);
            if (File.Exists(explicitIcon))
            {
                try { TelsarenDesktopApp.AppIconData = File.ReadAllBytes(explicitIcon); }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load icon: {ex.Message}"); }
            }
            // Explicit loose PNG: use it as the macOS runtime app icon.
            TelsarenDesktopApp.UseMacOSRuntimeAppIcon = true;
        }
        else if (ResolveExternalResourcePath("app.png") is { } resourcesDir)
        {
            // Deployed app: loose app.png in Resources/
            try { TelsarenDesktopApp.AppIconData = File.ReadAllBytes(resourcesDir); }
            catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load icon: {ex.Message}"); }
        }
        else
        {
            // Bundled: load app.png as embedded resource
            var iconAssembly = Assembly.GetExecutingAssembly();
            using var iconStream = iconAssembly.GetManifestResourceStream("app.png");
            if (iconStream != null)
            {
                try
                {
                    using var ms = new MemoryStream();
                    iconStream.CopyTo(ms);
                    TelsarenDesktopApp.AppIconData = ms.ToArray();
                }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load embedded icon: {ex.Message}"); }
            }
        }
        // --icon turns on the macOS runtime-icon flag even when its file is missing. Without
        // --icon the flag starts false, and only the packaged-icon step below can turn it on.
        if (iconParamPath == null)
            TelsarenDesktopApp.UseMacOSRuntimeAppIcon = false;

        // The artwork root is the directory of the bytecode file, or the executable's directory
        // when the bytecode came from the embedded resource. For example,
        // "/Applications/X.app/Contents/Resources/app.objoc" gives
        // "/Applications/X.app/Contents/Resources", which is the layout ShouldSetMacRuntimeAppIcon
        // looks for.
        var artworkRoot = Path.GetDirectoryName(
            Path.GetFullPath(bytecodePath ?? Path.Combine(AppContext.BaseDirectory, "app.objoc")));
        var packagedDisplayIcon = DesktopApplicationIconAssets.Read(artworkRoot, "_TelsarenAppIcon/display.png");
        var packagedRuntimeIcon = DesktopApplicationIconAssets.Read(artworkRoot, "_TelsarenAppIcon/runtime.ico");
        // The packaged display icon replaces whatever AppIconData was loaded above, including an
        // explicit --icon. On macOS it sets the runtime icon only when the bundle does not already
        // provide one. On other platforms it always does.
        if (packagedDisplayIcon != null)
        {
            TelsarenDesktopApp.AppIconData = packagedDisplayIcon;
            TelsarenDesktopApp.UseMacOSRuntimeAppIcon =
                !OperatingSystem.IsMacOS() || ShouldSetMacRuntimeAppIcon(artworkRoot);
        }
        // Assigned even when null, which clears the window icon. The branches below then fill it:
        // with --icon, only from an existing .ico file; without --icon, from a loose or embedded
        // app.ico, and only when no packaged icon was found. A --icon that is not an .ico leaves
        // the packaged icon or null.
        TelsarenDesktopApp.AppWindowIconData = packagedRuntimeIcon;

        if (iconParamPath != null)
        {
            // Dev mode: explicit --icon given as an .ico file
            if (Path.GetExtension(iconParamPath).Equals(".ico", StringComparison.OrdinalIgnoreCase)
                && File.Exists(iconParamPath))
            {
                try { TelsarenDesktopApp.AppWindowIconData = File.ReadAllBytes(iconParamPath); }
                catch (Exception ex) { Console.Error.WriteLine($"Warning: failed to load window icon: {ex.Message}"); }
            }
        }
        else if (TelsarenDesktopApp.AppWindowIconData == null)
        {
            // Dev / portable: loose Resources/app.ico
            if (ResolveExternalResourcePath("app.ico") is { } resourcesIco)
            {
                TelsarenDesktopApp.AppWindowIconData = File.ReadAllBytes(resourcesIco);
            }
            else
            {
                // Bundled: load app.ico as embedded resource
                var winIconAssembly = Assembly.GetExecutingAssembly();
                using var winIconStream = winIconAssembly.GetManifestResourceStream("app.ico");
                if (winIconStream != null)
                {
                    using var ms = new MemoryStream();
                    winIconStream.CopyTo(ms);
                    TelsarenDesktopApp.AppWindowIconData = ms.ToArray();
                }
            }
        }

        DesktopActivationRequest activationRequest;
        // Parse open-document paths and activation URLs
        activationRequest = DesktopActivationRequest.Parse(openDocumentArgs);
        args = openDocumentArgs.ToArray();

        DesktopHostSettings? hostSettings;
        string activationIdentifier;
        hostSettings = LoadExternalHostSettings();
        activationIdentifier = ResolveHostActivationIdentifier(appName, hostSettings);

        var usingBytecode = bytecodeIndex >= 0;
        var fallbackBytecodeDirectory = usingBytecode && bytecodePath != null
            ? Path.GetDirectoryName(bytecodePath)
            : null;
        // With --bytecode, an app.hostsettings.json beside the bytecode file wins. It falls back
        // to the executable-side settings when that file is absent or unreadable. Only the
        // notification identity uses this result; the activation identifier, display name,
        // integration settings and bundle identifier use hostSettings.
        var resolvedHostSettings = fallbackBytecodeDirectory == null
            ? hostSettings
            : LoadExternalHostSettings(Path.Combine(fallbackBytecodeDirectory, "app.hostsettings.json") ) ?? hostSettings;
        var integrationSettings = DesktopHostIntegrationSettings.Resolve(
            hostSettings?.AllowMultipleInstances,
            hostSettings?.TrackRecentDocuments);
        TelsarenDesktopApp.AppDisplayName = ResolveHostDisplayName(appName, hostSettings);

        var recentDocuments = new DesktopRecentDocumentService(integrationSettings.TrackRecentDocuments);
        // Deferred into a callback so the launch documents are registered when the desktop app
        // invokes it. Later activations register through the dispatcher below.
        TelsarenDesktopApp.InitialRecentDocumentRegistration = () =>
        {
            recentDocuments.RegisterDocuments(activationRequest.DocumentPaths);
        };

        var vm = new Telsaren.VM.VM();
        vm.TelsarenVersion = ResolveTelsarenRuntimeVersion();
        TelsarenDesktopApp.Vm = vm;

        // Wire debugger before executing
        if (debugger != null)
        {
            vm.Debugger = debugger;
            // Property getters must run on the UI thread; route debug-expression
            // invocations back through Avalonia's dispatcher.
            vm.DebugPropertyInvoker = func => Avalonia.Threading.Dispatcher.UIThread.Invoke(func);
        }
        else
        {
            // The VM switches to the product profile only when no debugger is attached.
            vm.ConfigureExecutionProfile(VMExecutionProfile.Release);
        }

        IProfileSession? profileSession = null;
        RemoteProfiler? remoteProfiler = null;
        if (profilePipe != null)
        {
            try
            {
                profileSession = ProfileSessionLoader.Load(profilerAssembly ?? "");
                vm.ProfileSink = profileSession;
                remoteProfiler = new RemoteProfiler(vm, new NamedPipeClientTransport(profilePipe), 5000);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Fatal: failed to start profiler: {ex.Message}");
                Environment.Exit(1);
                return;
            }
        }

        // The core library, localisation, desktop modules and notifications are all registered
        // before plugins load from the manifest.
        StdLibRegistry.Register(vm);

        var resourceRootDirectory = ResolveDefaultResourceRootDirectory();
        vm.ResourceRootDirectory = resourceRootDirectory;
        // The worker debug router is passed only when a debugger is attached; otherwise it is
        // null.
        vm.WorkerRuntimeConfiguration = WorkerHostRuntime.CreateRuntimeConfiguration(
            resourceRootDirectory,
            message => Console.Error.WriteLine(message),
            profileSession,
            profilerAssembly,
            debugger?.WorkerDebugRouter);

        // Register the localisation provider before plugins register.
        vm.LocalisationProvider = LocalisationResourceProvider.FromDirectory(resourceRootDirectory);

        // Register desktop-only native bridge modules.
        StdLibDesktopRegistry.AssetRootDirectory = ResolveDefaultAssetRootDirectory();
        Telsaren.StdLib.Desktop.StdLibDesktopRegistry.Register(vm);
        Telsaren.StdLib.Desktop.StdLibDesktopRegistry.SetRecentDocumentRegistrar(
            vm,
            recentDocuments.TryRegisterDocument);

        // Register platform notification backend.
        var notificationIdentity = new DesktopNotificationIdentity(
            ResolveHostDisplayName(appName, resolvedHostSettings),
            ResolveHostActivationIdentifier(appName, resolvedHostSettings),
            resolvedHostSettings?.DesktopEntryName,
            resolvedHostSettings?.IconName,
            iconParamPath ?? ResolveExternalResourcePath("app.png"),
            usingBytecode);
        IDesktopNotificationBackend? notificationBackend = null;
        if (OperatingSystem.IsMacOS())
            notificationBackend = new MacNotificationBackend();
        else if (OperatingSystem.IsLinux())
            notificationBackend = new LinuxNotificationBackend(notificationIdentity);
#if WINDOWS_TOAST_NOTIFICATIONS
        else if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763))
            notificationBackend = new WindowsNotificationBackend(notificationIdentity, fallbackBytecodeDirectory);
#endif
        if (notificationBackend != null)
            DesktopNotificationRuntime.Configure(vm, notificationBackend);

        // An explicit --plugin-runtime manifest wins over a loose app.runtime.json. With neither,
        // no plugins are loaded and startup continues.
        string? manifestPath = pluginRuntimeManifest ?? ResolveExternalResourcePath("app.runtime.json");
        if (manifestPath != null)
        {
            PluginHostLoadResult pluginLoadResult = default;
            if (!PluginHostLoader.TryLoad(vm, manifestPath, out pluginLoadResult, new DesktopPluginPictureAdapter(vm)))
            {
                // Attached tools are told of the termination with code 1 before the process exits.
                // --plugin-diagnostics selects the detailed message for the console.
                debugger?.NotifyTerminated(1, pluginLoadResult.DiagnosticMessage);
                remoteProfiler?.NotifyTerminated(1, pluginLoadResult.DiagnosticMessage);
                Console.Error.WriteLine($"Fatal: {(pluginDiagnostics ? pluginLoadResult.DiagnosticMessage : pluginLoadResult.FatalMessage)}");
                Environment.Exit(1);
                return;
            }
        }

        vm.AppName = appName;
        vm.AppMajorVersion = verMajor;
        vm.AppMinorVersion = verMinor;
        vm.AppPatchVersion = verPatch;
        // The bytecode's own identifier comes first, then settings BundleIdentifier before
        // ApplicationIdentifier, which is the reverse of the activation-identifier order.
        vm.AppBundleIdentifier = ResolveHostBundleIdentifier(bytecodeBundleIdentifier, hostSettings);
        vm.AppSupportedLocaleIdentifiers = supportedLocales;
        vm.CommandLineArgs = args;
        // Queued after the app metadata and arguments are set and before the VM thread starts.
        activationRequest.QueueInitialEvents(vm);

        // Forward subsequent activations (reopen/document/URL) to the running
        // instance.
        TelsarenDesktopApp.ActivationDispatcher = request =>
        {
            recentDocuments.RegisterDocuments(request.DocumentPaths);
            request.DispatchRuntimeEvents(vm);
        };

        // Start a primary activation listener for GUI apps.
        DesktopActivationRelay? activationRelay = null;
        // Single-instance mode applies only when no debugger or profiler is attached and multiple
        // instances are not allowed. TryCreatePrimary runs only after those checks pass, so
        // activationRelay stays null otherwise. If another instance already owns the identifier,
        // the request is forwarded and this process returns before starting the VM or the UI. If
        // forwarding fails, it warns and carries on as an independent instance.
        if (debugger == null &&
            remoteProfiler == null &&
            !integrationSettings.AllowMultipleInstances &&
            !string.IsNullOrWhiteSpace(activationIdentifier) &&
            !DesktopActivationRelay.TryCreatePrimary(activationIdentifier, request =>
            {
                recentDocuments.RegisterDocuments(request.DocumentPaths);
                request.DispatchRuntimeEvents(vm);
            }, out activationRelay))
        {
            // A launch with no documents or URLs is sent as a reopen request, so the running
            // instance still reacts to it.
            var forwardRequest = activationRequest.HasActivationPayload
                ? activationRequest
                : DesktopActivationRequest.CreateReopenRequest();
            if (DesktopActivationRelay.TryForwardToPrimary(activationIdentifier, forwardRequest, out var forwardError))
                return;

            Console.Error.WriteLine($"Warning: failed to forward activation to the running app: {forwardError}");
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // On macOS we must keep AppKit alive until the app asks to quit.
            vm.KeepAliveAfterLastWindow = true;
        }

        // With a profiler, output goes to it. With only a debugger, nothing is subscribed here.
        // Otherwise output goes to the console.
        if (remoteProfiler != null)
        {
            vm.OnOutput += remoteProfiler.OnOutput;
            vm.OnErrorOutput += remoteProfiler.OnErrorOutput;
        }
        else if (debugger == null)
        {
            vm.OnOutput += Console.Write;
            vm.OnErrorOutput += Console.Error.Write;
        }

        // ReadLine returns null at end of input, which becomes an empty string.
        vm.OnInput = () => Console.ReadLine() ?? "";

        // Execute on a background thread
        TelsarenDesktopApp.HasVmFinished = false;
        var vmThread = new Thread(() =>
        {
            InterpretResult result;
            Exception? hostException = null;
            try
            {
                // The debugger has 15 seconds to deliver its breakpoint and watchpoint setup, so
                // no program code runs before breakpoints exist. A timeout becomes a host
                // exception and is reported as a runtime error with exit code 1.
                if (debugger != null && !debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(15)))
                    throw new InvalidOperationException("The debugger did not provide its initial breakpoint and watchpoint configuration.");
                // Blocks with no timeout until the desktop app signals that the platform is ready.
                // Program code therefore never reaches windows before Avalonia has started on the
                // main thread.
                TelsarenDesktopApp.PlatformReady.Wait();
                result = vm.Execute(new TelsarenClosure(function));
            }
            catch (Exception ex)
            {
                hostException = ex;
                result = InterpretResult.RuntimeError;
            }

            // The VM thread waits here until the report finishes. The error dialog is allowed only
            // when neither a debugger nor a profiler is attached.
            DesktopRuntimeErrorReporter.ReportAsync(
                TelsarenDesktopApp.AppDisplayName ?? appName,
                vm,
                result,
                hostException,
                debugger == null && remoteProfiler == null,
                Console.Error,
                DesktopRuntimeErrorDialog.ShowAsync).GetAwaiter().GetResult();

            // A diagnostic is passed only for a runtime error.
            string? diagnosticMessage = result == InterpretResult.RuntimeError ? vm.LastError?.DiagnosticMessage : null;
            if (profileSession != null && remoteProfiler != null)
            {
                // A runtime error counts as a failure even if a stop was requested.
                var completionKind = result == InterpretResult.RuntimeError
                    ? ProfileCompletionKind.Exception
                    : vm.IsStopRequested ? ProfileCompletionKind.Cancelled : ProfileCompletionKind.Completed;
                remoteProfiler.NotifyCompleted(profileSession.CompleteJson(completionKind));
                // The profile result is sent before the termination notice, and the transport is
                // disposed last.
                remoteProfiler.NotifyTerminated(result == InterpretResult.Ok ? vm.ExitCode : 1, diagnosticMessage);
                remoteProfiler.Dispose();
            }
            debugger?.NotifyTerminated(result == InterpretResult.Ok ? vm.ExitCode : 1, diagnosticMessage);
            debugger?.Dispose();
            // The relay is released before notifications shut down. That shutdown wait is capped
            // at 2 seconds; a timeout is ignored and a faulted task is only traced.
            activationRelay?.Dispose();

            // End notification-centre delivery lifetimes.
            try { DesktopNotificationRuntime.ShutdownAsync(vm).Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException ex) { Trace.WriteLine(ex); }

            // Set only after the tool notifications and cleanup above have run.
            TelsarenDesktopApp.HasVmFinished = true;
            // Any result other than OK exits with 1; OK uses the program's own exit code.
            var exitCode = result == InterpretResult.Ok ? vm.ExitCode : 1;

            // Give Avalonia's event loop a chance to drain posted layout/close
            // work before asking the lifetime to shut down.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
                    lifetime.Shutdown(exitCode);
            });

            // Fallback for a wedged UI thread or lifetime.
            _ = new Timer(_ => Environment.Exit(exitCode), null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
        })
        {
            // A background thread, so it does not keep the process alive once the windowing loop
            // returns from Main.
            Name = "TelsarenVM",
            IsBackground = true
        };
        vmThread.Start();

        // Start Avalonia GUI on main thread
        // The VM thread waits for Ready before executing
        BuildAvaloniaApp(activationIdentifier)
            .StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// Main passes the activation identifier as the X11 window class, so the window class matches
    /// the single-instance identifier.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp(string? x11WindowClass = null)
    {
        return AppBuilder.Configure<TelsarenDesktopApp>()
            .UsePlatformDetect()
#if TELSAREN_NATIVE_BATCH_RENDERING
            .UseTelsarenBatchRendering()
#endif
            .With(new X11PlatformOptions
            {
                OverlayPopups = true,
                UseGLibMainLoop = LinuxWebViewPlatform.ShouldUseGLibMainLoop(),
                WmClass = x11WindowClass
            })
            .WithInterFont()
            .LogToTrace(Avalonia.Logging.LogEventLevel.Warning);
    }

    /// <summary>
    /// Decides whether the runtime should set the macOS application icon. Inside a
    /// packaged bundle whose Info.plist already names an existing AppIcon.icns, the
    /// bundle icon is kept.
    /// </summary>
    internal static bool ShouldSetMacRuntimeAppIcon(string artworkRoot)
    {
        var candidateResources = new DirectoryInfo(artworkRoot);
        // Names are compared case-sensitively. Only a directory named "Resources" inside one named
        // "Contents" is treated as a bundle; anything else sets the runtime icon.
        if (!string.Equals(candidateResources.Name, "Resources", StringComparison.Ordinal) ||
            !string.Equals(candidateResources.Parent?.Name, "Contents", StringComparison.Ordinal))
        {
            return true;
        }

        var infoPlistPath = Path.Combine(candidateResources.Parent!.FullName, "Info.plist");
        if (!File.Exists(infoPlistPath))
        {
            return true;
        }

        try
        {
            var info = System.Xml.Linq.XDocument.Load(infoPlistPath);
            // Takes the first CFBundleIconFile key and its next sibling element. The bundle icon
            // is kept only when that sibling is a string element equal to "AppIcon.icns" and that
            // file exists in artworkRoot.
            var bundleIconKey = info.Descendants("key")
                .FirstOrDefault(element => element.Value == "CFBundleIconFile");
            var bundleIconValue = bundleIconKey?.ElementsAfterSelf().FirstOrDefault();
            return bundleIconValue?.Name != "string" ||
                bundleIconValue.Value != "AppIcon.icns" ||
                !File.Exists(Path.Combine(artworkRoot, bundleIconValue.Value));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Xml.XmlException)
        {
            // An unreadable or malformed plist falls back to setting the runtime icon; other
            // exceptions propagate.
            return true;
        }
    }

    /// <summary>
    /// Settings DisplayName comes first. The product and title attributes follow, each used only
    /// when it differs from the assembly name, so a value that merely repeats that name is skipped.
    /// appName is the last resort.
    /// </summary>
    private static string ResolveHostDisplayName(string appName, DesktopHostSettings? hostSettings)
    {
        if (!string.IsNullOrWhiteSpace(hostSettings?.DisplayName))
            return hostSettings.DisplayName.Trim();

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var assemblyName = assembly.GetName().Name ?? "";

        var productName = assembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product?.Trim();
        if (!string.IsNullOrWhiteSpace(productName) &&
            !string.Equals(productName, assemblyName, StringComparison.Ordinal))
        {
            return productName;
        }

        var assemblyTitle = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title?.Trim();
        if (!string.IsNullOrWhiteSpace(assemblyTitle) &&
            !string.Equals(assemblyTitle, assemblyName, StringComparison.Ordinal))
        {
            return assemblyTitle;
        }

        return appName;
    }

    /// <summary>
    /// Order: settings ApplicationIdentifier, settings BundleIdentifier, then the same two keys
    /// from assembly metadata, then a generated identifier, so the result is never blank. A blank
    /// appName falls back to the assembly name, then "TelsarenApp". Example: appName "My App!" gives
    /// "com.telsaren.app.my-app".
    /// </summary>
    internal static string ResolveHostActivationIdentifier(string appName, DesktopHostSettings? hostSettings)
    {
        if (!string.IsNullOrWhiteSpace(hostSettings?.ApplicationIdentifier))
            return hostSettings.ApplicationIdentifier.Trim();

        if (!string.IsNullOrWhiteSpace(hostSettings?.BundleIdentifier))
            return hostSettings.BundleIdentifier.Trim();

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var metadataValue = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "Telsaren.ApplicationIdentifier", StringComparison.Ordinal))
            ?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(metadataValue))
            return metadataValue;

        metadataValue = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "Telsaren.BundleIdentifier", StringComparison.Ordinal))
            ?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(metadataValue))
            return metadataValue;

        var fallbackAppName = !string.IsNullOrWhiteSpace(appName) ? appName : assembly.GetName().Name ?? "TelsarenApp";
        return $"com.telsaren.app.{SanitizeActivationIdentifierToken(fallbackAppName)}";
    }

    /// <summary>
    /// A failed hosted load becomes an exception carrying the fatal message rather than a null
    /// runtime.
    /// </summary>
    private static IHostInvocationRuntime? LoadWorkerPlugins(Telsaren.VM.VM vm, string? manifestPath)
    {
        var loadResult = PluginHostLoader.TryLoadHosted(vm, manifestPath, out var diagnostic);
        if (loadResult == null)
            throw new System.InvalidOperationException(diagnostic.FatalMessage);
        return loadResult;
    }

    private static string ResolveHostBundleIdentifier(string bytecodeBundleIdentifier, DesktopHostSettings? hostSettings)
    {
        if (!string.IsNullOrWhiteSpace(bytecodeBundleIdentifier))
            return bytecodeBundleIdentifier.Trim();

        if (!string.IsNullOrWhiteSpace(hostSettings?.BundleIdentifier))
            return hostSettings.BundleIdentifier.Trim();

        if (!string.IsNullOrWhiteSpace(hostSettings?.ApplicationIdentifier))
            return hostSettings.ApplicationIdentifier.Trim();

        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var metadataValue = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "Telsaren.BundleIdentifier", StringComparison.Ordinal))
            ?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(metadataValue))
            return metadataValue;

        metadataValue = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, "Telsaren.ApplicationIdentifier", StringComparison.Ordinal))
            ?.Value?.Trim();
        if (!string.IsNullOrWhiteSpace(metadataValue))
            return metadataValue;

        // Unlike the activation identifier, no identifier is generated when nothing is found.
        return "";
    }

    /// <summary>
    /// Uses the base directory when it has Assets/Images, then ../Resources, then the current
    /// directory, which --working-directory may have changed.
    /// </summary>
    private static string ResolveDefaultAssetRootDirectory()
    {
        var baseDirectory = AppContext.BaseDirectory;
        if (Directory.Exists(Path.Combine(baseDirectory, "Assets", "Images")))
            return baseDirectory;

        var conventionalResourceDirectory = Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources"));
        if (Directory.Exists(Path.Combine(conventionalResourceDirectory, "Assets", "Images")))
            return conventionalResourceDirectory;

        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Same search as the asset root, using the HasRuntimeResources markers, with the current
    /// directory as the fallback.
    /// </summary>
    private static string ResolveDefaultResourceRootDirectory()
    {
        var baseDirectory = AppContext.BaseDirectory;
        if (HasRuntimeResources(baseDirectory))
            return baseDirectory;

        var conventionalResourceDirectory = Path.GetFullPath(Path.Combine(baseDirectory, "..", "Resources"));
        if (HasRuntimeResources(conventionalResourceDirectory))
            return conventionalResourceDirectory;

        var currentDirectory = Environment.CurrentDirectory;
        return HasRuntimeResources(currentDirectory) ? currentDirectory : currentDirectory;
    }

    /// <summary>
    /// Any single marker directory or the workers manifest is enough.
    /// </summary>
    private static bool HasRuntimeResources(string rootDirectory)
    {
        return Directory.Exists(Path.Combine(rootDirectory, "Resources", "Themes")) ||
               Directory.Exists(Path.Combine(rootDirectory, "Resources", "Strings")) ||
               Directory.Exists(Path.Combine(rootDirectory, "Resources", "Files")) ||
               Directory.Exists(Path.Combine(rootDirectory, "Assets", "Images")) ||
               File.Exists(Path.Combine(rootDirectory, "Workers", "manifest.json"));
    }

    private static string ResolveTelsarenRuntimeVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var explicitVersion = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attr => string.Equals(attr.Key, "TelsarenRuntimeVersion", StringComparison.OrdinalIgnoreCase))
            ?.Value;

        return explicitVersion ?? assembly.GetName().Version?.ToString(3) ?? Telsaren.VM.VM.DefaultTelsarenVersion;
    }

    /// <summary>
    /// Checks the executable's directory first, then ../Resources, which in a macOS bundle is
    /// Contents/Resources beside Contents/MacOS. Returns null when neither file exists.
    /// </summary>
    private static string? ResolveExternalResourcePath(string fileName)
    {
        var localPath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(localPath))
            return localPath;

        var resourcesPath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", fileName));
        return File.Exists(resourcesPath) ? resourcesPath : null;
    }

    private static DesktopHostSettings? LoadExternalHostSettings(string? settingsPath = null)
    {
        settingsPath ??= ResolveExternalResourcePath("app.hostsettings.json");

        // With no path given and no file found, settingsPath is null and File.Exists returns
        // false, which gives null.
        if (!File.Exists(settingsPath))
            return null;

        try
        {
            // Read errors, malformed JSON and a root that is not an object (TryGetProperty throws
            // on one) all end in the catch. A bad file therefore behaves like a missing one, apart
            // from the warning.
            using var doc = JsonDocument.Parse(File.ReadAllText(settingsPath));
            var root = doc.RootElement;
            return new DesktopHostSettings
            {
                DisplayName = GetOptionalString(root, "DisplayName"),
                ApplicationIdentifier = GetOptionalString(root, "ApplicationIdentifier"),
                BundleIdentifier = GetOptionalString(root, "BundleIdentifier"),
                DesktopEntryName = GetOptionalString(root, "DesktopEntryName"),
                IconName = GetOptionalString(root, "IconName"),
                AllowMultipleInstances = GetOptionalBool(root, "AllowMultipleInstances"),
                TrackRecentDocuments = GetOptionalBool(root, "TrackRecentDocuments")
            };
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Warning: failed to load host settings: " + ex.Message);
            return null;
        }
    }

    private static string? GetOptionalString(JsonElement root, string propertyName)
    {
        // Property names match case-sensitively, and a value of the wrong JSON type reads as null.
        if (!root.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String)
            return null;

        return property.GetString();
    }

    private static bool? GetOptionalBool(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var property) ||
            property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return null;
        }

        return property.GetBoolean();
    }

    /// <summary>
    /// Lowercases the value, turns every character that is not a letter, digit or '-' into '-', and
    /// trims dashes from both ends: "My App!" → "my app!" → "my-app-" → "my-app".
    /// char.IsLetterOrDigit accepts non-ASCII letters, so those are kept. A value made only of
    /// symbols becomes "app".
    /// </summary>
    private static string SanitizeActivationIdentifierToken(string value)
    {
        var chars = value.Trim().ToLowerInvariant().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '-')
                chars[i] = '-';
        }

        var sanitized = new string(chars).Trim('-');
        return string.IsNullOrWhiteSpace(sanitized) ? "app" : sanitized;
    }
}
