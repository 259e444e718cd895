/*
 * Starts a Telsaren application process in one of three modes, chosen from the arguments and the
 * embedded resources: a worker host fed from standard input, the compiled CLI host, or the
 * bytecode interpreter. In interpreter mode, Main removes its own flags from a mutable copy of the
 * arguments. It loads bytecode from a file, from a resource beside the executable or from an
 * embedded resource. It can attach a debugger over a named pipe or TCP, or a profiler over a named
 * pipe. It then sets up the VM with the standard library, the resource directory, worker settings,
 * localisation and plugins, and runs the main function. Every path ends in Environment.Exit, with
 * exit code 1 for setup failures and runtime errors.
 */
using System.Reflection;
using Telsaren.VM;
using Telsaren.VM.Serialisation;
using Telsaren.VM.Debugging;
using Telsaren.Host.Compiled;
using Telsaren.StdLib;
using Telsaren.CompiledRuntime;
using Telsaren.Runtime.Loader;
using Telsaren.DebugProtocol;

class Program
{
    static async Task Main(string[] args)
    {
        // A UTF8Encoding built with false writes no byte order mark at the start of console
        // output.
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        // Works on a copy so recognised flags and their values can be removed; whatever is left
        // becomes vm.CommandLineArgs.
        var strippedArgs = new List<string>(args);
        // List.Remove deletes only the first occurrence and returns whether one was found. The
        // result later decides whether a plugin load failure prints the diagnostic message or the
        // shorter fatal message.
        bool pluginDiagnostics = strippedArgs.Remove("--plugin-diagnostics");
        // The worker host check runs before any payload or bytecode is loaded, so a worker process
        // skips all of the setup below.
        if (WorkerHostRuntime.IsWorkerHostInvocation(strippedArgs))
        {
            WorkerHostRuntime.PluginInitialiser initialiser = LoadHostedPluginRuntime;
            int workerExitCode = await WorkerHostRuntime.RunFromStandardInputAsync(default, initialiser);
            Environment.Exit(workerExitCode);
            return;
        }

        var appAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
        // When the entry assembly is the application payload assembly, every resource lookup
        // through appAssembly reads from it instead of from this assembly.
        if (entryAssembly?.GetName().Name == "Telsaren.ApplicationPayload")
            appAssembly = entryAssembly;

        EmbeddedApplicationPayload? applicationPayload = null;
        // A missing resource gives null, and the program then runs without a payload. The stream
        // is disposed when this block ends, after Open has returned.
        using (var embeddedPayload = appAssembly.GetManifestResourceStream("app.payload.zip"))
        {
            if (embeddedPayload is not null)
            {
                try
                {
                    applicationPayload = EmbeddedApplicationPayload.Open(embeddedPayload);
                }
                catch (Exception error) when (error is System.IO.IOException
                    || error is System.IO.InvalidDataException
                    || error is System.Text.Json.JsonException
                    || error is UnauthorizedAccessException)
                {
                    Console.Error.WriteLine("Fatal: the embedded application payload could not be prepared.\n" + CompiledFailureReport.ForHost(error).UserText);
                    Environment.Exit(1);
                    return;
                }
                // Environment.Exit raises ProcessExit, so the payload is disposed on every exit
                // path below. IO and access errors during disposal are swallowed so they do not
                // disrupt shutdown.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try
                    {
                        applicationPayload.Dispose();
                    }
                    catch (System.IO.IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                };
            }
        }

        using var vmImageStream = appAssembly.GetManifestResourceStream("app.objoci");
        // The compiled host runs when the arguments ask for it or when a compiled image is
        // embedded. An embedded image takes the RunEmbedded path, which also receives the metadata
        // stream and the payload root.
        if (CompiledCliHost.IsInvocation(strippedArgs) || vmImageStream is not null)
        {
            using var sourceMetadataStream = appAssembly.GetManifestResourceStream("app.compiled-metadata.json");
            Environment.Exit(vmImageStream is null
                ? CompiledCliHost.Run(strippedArgs, TelsarenVersion(), null)
                : CompiledCliHost.RunEmbedded(strippedArgs, TelsarenVersion(), vmImageStream, sourceMetadataStream, applicationPayload?.Root));
            return;
        }

        string? pluginManifestPath = null;
        // The value is removed before the flag so the flag's index stays valid. For example,
        // ["--plugin-runtime","m.json","x"] loses index 1 and then index 0, leaving ["x"]. A
        // missing value is fatal here, while the other flags below are simply left in the
        // arguments when their value is missing.
        int pluginRuntimeIndex = strippedArgs.IndexOf("--plugin-runtime");
        if (pluginRuntimeIndex >= 0)
        {
            if (pluginRuntimeIndex + 1 >= strippedArgs.Count)
            {
                Console.Error.WriteLine("Fatal: --plugin-runtime requires a manifest path.");
                Environment.Exit(1);
                return;
            }
            pluginManifestPath = strippedArgs[pluginRuntimeIndex + 1];
            strippedArgs.RemoveAt(pluginRuntimeIndex + 1);
            strippedArgs.RemoveAt(pluginRuntimeIndex);
        }

        string? appName = null;
        string? appVersion = null;
        string? appBundleIdentifier = null;
        string[]? appSupportedLocaleIdentifiers = null;

        TelsarenFunction mainFunc;
        int appMajor = 1, appMinor = 0, appPatchVersion = 0;

        // A trailing --bytecode with no value is ignored and stays in the arguments, and loading
        // falls through to the resource lookups.
        int bytecodeIndex = strippedArgs.IndexOf("--bytecode");
        if (bytecodeIndex >= 0 && bytecodeIndex + 1 < strippedArgs.Count)
        {
            string bcPath = strippedArgs[bytecodeIndex + 1];
            if (!File.Exists(bcPath)) { Console.Error.WriteLine($"Fatal: bytecode file not found: {bcPath}"); Environment.Exit(1); return; }
            using var fs = File.OpenRead(bcPath);
            using var br = new BinaryReader(fs);
            (mainFunc, appName, appMajor, appMinor, appPatchVersion, appBundleIdentifier, appSupportedLocaleIdentifiers) = BytecodeSerializer.Deserialize(br);
            strippedArgs.RemoveAt(bytecodeIndex + 1);
            strippedArgs.RemoveAt(bytecodeIndex);
        }
        else if (ResolveResource("app.objoc") is string bcPath)
        {
            using var fs = File.OpenRead(bcPath);
            using var br = new BinaryReader(fs);
            (mainFunc, appName, appMajor, appMinor, appPatchVersion, appBundleIdentifier, appSupportedLocaleIdentifiers) = BytecodeSerializer.Deserialize(br);
        }
        else
        {
            // This fallback reads the executing assembly, not appAssembly, so it does not look
            // inside the payload entry assembly.
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            using var resStream = asm.GetManifestResourceStream("app.objoc");
            if (resStream == null) { Console.Error.WriteLine("Fatal: no bytecode found."); Environment.Exit(1); return; }
            using var br = new BinaryReader(resStream);
            (mainFunc, appName, appMajor, appMinor, appPatchVersion, appBundleIdentifier, appSupportedLocaleIdentifiers) = BytecodeSerializer.Deserialize(br);
        }

        RemoteDebugger? debugger = null;
        bool debugRequested = false;
        string? debugConnectionError = null;
        // The pipe transport is tried first. If it connects, the TCP flag below is skipped and
        // stays in the arguments.
        int pipeIndex = strippedArgs.IndexOf("--debug-pipe");
        if (pipeIndex >= 0 && pipeIndex + 1 < strippedArgs.Count)
        {
            debugRequested = true;
            string pipeName = strippedArgs[pipeIndex + 1];
            strippedArgs.RemoveAt(pipeIndex + 1);
            strippedArgs.RemoveAt(pipeIndex);
            try { debugger = new RemoteDebugger(new NamedPipeClientTransport(pipeName), 5000, true, null); }
            catch (Exception ex) { debugConnectionError = $"failed to connect debug pipe: {ex.Message}"; }
        }

        int debugIndex = strippedArgs.IndexOf("--debug-tcp");
        // TCP is also tried when the pipe connection failed, because debugger is still null in
        // that case; success then discards the recorded pipe error.
        if (debugger is null && debugIndex >= 0 && debugIndex + 1 < strippedArgs.Count)
        {
            debugRequested = true;
            string hostPort = strippedArgs[debugIndex + 1];
            strippedArgs.RemoveAt(debugIndex + 1);
            strippedArgs.RemoveAt(debugIndex);
            try { debugger = new RemoteDebugger(TcpClientTransport.FromConnectionInfo(hostPort), 5000, true, null); }
            catch (Exception ex) { debugConnectionError = $"failed to connect debug TCP: {ex.Message}"; }
        }

        // Asking for a debugger and failing to connect one stops the program instead of running it
        // without a debugger.
        if (debugRequested && debugger is null)
        {
            System.Console.Error.WriteLine("Fatal: " + (debugConnectionError ?? "failed to connect requested debug transport"));
            Environment.Exit(1);
            return;
        }

        string? profilePipe = null;
        string? profilerAssemblyPath = null;
        int profilePipeIndex = strippedArgs.IndexOf("--profile-pipe");
        if (profilePipeIndex >= 0 && profilePipeIndex + 1 < strippedArgs.Count)
        {
            profilePipe = strippedArgs[profilePipeIndex + 1];
            strippedArgs.RemoveAt(profilePipeIndex + 1);
            strippedArgs.RemoveAt(profilePipeIndex);
        }

        int profilerAssemblyIndex = strippedArgs.IndexOf("--profiler-assembly");
        if (profilerAssemblyIndex >= 0 && profilerAssemblyIndex + 1 < strippedArgs.Count)
        {
            profilerAssemblyPath = strippedArgs[profilerAssemblyIndex + 1];
            strippedArgs.RemoveAt(profilerAssemblyIndex + 1);
            strippedArgs.RemoveAt(profilerAssemblyIndex);
        }

        // Debugger and profiler are mutually exclusive. This check runs after both sets of flags
        // have been removed from the arguments.
        if (debugger is not null && profilePipe is not null)
        {
            Console.Error.WriteLine("Fatal: debug and profile transports cannot be used together.");
            Environment.Exit(1);
            return;
        }

        var vm = new VM();
        vm.TelsarenVersion = TelsarenVersion();
        IProfileSession? profileSession = null;
        RemoteProfiler? profiler = null;
        if (debugger is not null)
        {
            vm.Debugger = debugger;
        }
        else
        {
            // The Release execution profile applies only when no debugger is attached.
            vm.ConfigureExecutionProfile(VMExecutionProfile.Release);
        }
        if (profilePipe is not null)
        {
            try
            {
                // An empty path is passed to the loader when no profiler assembly was given.
                profileSession = ProfileSessionLoader.Load(profilerAssemblyPath ?? "");
                vm.ProfileSink = profileSession;
                profiler = new RemoteProfiler(vm, new NamedPipeClientTransport(profilePipe), 5000);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Fatal: failed to start profiler: {ex.Message}");
                Environment.Exit(1);
                return;
            }
        }
        StdLibRegistry.Register(vm);
        // The payload root wins over the directories that GetResourceDirectory searches, and the
        // same directory feeds resources, workers and localisation.
        var exeResourceDirectory = applicationPayload?.Root ?? GetResourceDirectory();
        vm.ResourceRootDirectory = exeResourceDirectory;
        vm.WorkerRuntimeConfiguration = WorkerHostRuntime.CreateRuntimeConfiguration(
            exeResourceDirectory,
            message => Console.Error.WriteLine(message),
            profileSession,
            profilerAssemblyPath,
            debugger?.WorkerDebugRouter);
        vm.LocalisationProvider = LocalisationResourceProvider.FromDirectory(exeResourceDirectory);

        // An explicit --plugin-runtime path is kept even if the file is missing, so the loader
        // reports the error. A discovered path inside the payload is dropped below when no file
        // exists there.
        string? pluginManifestFilePath = pluginManifestPath ?? (applicationPayload is null
            ? ResolveResource("app.runtime.json")
            : Path.Combine(applicationPayload.Root, "app.runtime.json"));
        if (pluginManifestPath is null && pluginManifestFilePath is not null && !File.Exists(pluginManifestFilePath))
            pluginManifestFilePath = null;
        if (pluginManifestFilePath is not null)
        {
            PluginHostLoadResult pluginResult = default;
            // On failure, any attached debugger or profiler is told about the termination with the
            // diagnostic text before the process exits.
            if (!PluginHostLoader.TryLoad(vm, pluginManifestFilePath, out pluginResult, null))
            {
                debugger?.NotifyTerminated(1, pluginResult.DiagnosticMessage);
                profiler?.NotifyTerminated(1, pluginResult.DiagnosticMessage);
                Console.Error.WriteLine($"Fatal: {(pluginDiagnostics ? pluginResult.DiagnosticMessage : pluginResult.FatalMessage)}");
                Environment.Exit(1);
                return;
            }
        }

        vm.AppName = appName;
        vm.AppMajorVersion = appMajor;
        vm.AppMinorVersion = appMinor;
        vm.AppPatchVersion = appPatchVersion;
        vm.AppBundleIdentifier = appBundleIdentifier;
        vm.AppSupportedLocaleIdentifiers = appSupportedLocaleIdentifiers;

        // Holds only the arguments left after every recognised flag and its value were removed.
        vm.CommandLineArgs = strippedArgs.ToArray();
        // Output goes to the profiler when one is attached and to the console when no tool is
        // attached. With a debugger attached, no output handler is added here.
        if (profiler is not null)
        {
            vm.OnOutput += profiler.OnOutput;
            vm.OnErrorOutput += profiler.OnErrorOutput;
        }
        else if (debugger is null)
        {
            vm.OnOutput += Console.Write;
            vm.OnErrorOutput += Console.Error.Write;
        }
        // ReadLine returns null at end of input, which is turned into an empty string.
        vm.OnInput = () => Console.ReadLine() ?? "";

        if (debugger is not null)
        {
            // Execution waits up to 15 seconds for the debugger's breakpoint and watchpoint
            // configuration, so it is in place before the first instruction runs.
            if (!debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(15), default))
            {
                Console.Error.WriteLine("Fatal: The debugger did not provide its initial breakpoint and watchpoint configuration.");
                debugger.NotifyTerminated(1, "The debugger did not provide its initial breakpoint and watchpoint configuration.");
                debugger.Dispose();
                Environment.Exit(1);
                return;
            }
        }

        var interpretResult = vm.Execute(new TelsarenClosure(mainFunc), VMExecutionEntryPoint.Application);
        if (interpretResult == InterpretResult.RuntimeError && vm.LastError != null)
            Console.Error.WriteLine(vm.LastError.ToString());

        // A diagnostic is passed to the tools only for a runtime error, and stays null for a
        // normal finish.
        string? diagnostic = interpretResult == InterpretResult.RuntimeError ? vm.LastError?.DiagnosticMessage : null;
        if (profileSession is not null && profiler is not null)
        {
            // A runtime error reports Exception. A run that ends with a stop requested reports
            // Cancelled, and any other run reports Completed.
            var completionKind = interpretResult == InterpretResult.RuntimeError
                ? ProfileCompletionKind.Exception
                : vm.IsStopRequested
                    ? ProfileCompletionKind.Cancelled
                    : ProfileCompletionKind.Completed;
            profiler.NotifyCompleted(profileSession.CompleteJson(completionKind));
            // The program's own exit code is used only after a successful run; any other result
            // gives 1.
            int profileExitCode = interpretResult == InterpretResult.Ok ? vm.ExitCode : 1;
            profiler.NotifyTerminated(profileExitCode, diagnostic);
            profiler.Dispose();
        }

        int exitCode = interpretResult == InterpretResult.Ok ? vm.ExitCode : 1;
        debugger?.NotifyTerminated(exitCode, diagnostic);
        debugger?.Dispose();

        Environment.Exit(interpretResult == InterpretResult.Ok ? vm.ExitCode : 1);
    }

    /// <summary>
    /// Used by the worker host to set up plugins inside a worker; a failed load becomes an
    /// InvalidOperationException carrying the loader's fatal message.
    /// </summary>
    static IHostInvocationRuntime LoadHostedPluginRuntime(VM vm, string manifestPath)
    {
        PluginVmRegistration? registration = PluginHostLoader.TryLoadHosted(vm, manifestPath, out PluginHostLoadResult loadResult, null);
        if (registration is null)
            throw new InvalidOperationException(loadResult.FatalMessage);
        return registration;
    }

    /// <summary>
    /// Tries the base directory first and then a sibling Resources folder. For example, with a base
    /// of /app/bin/ it checks /app/bin/name and then /app/Resources/name, and returns null if
    /// neither exists.
    /// </summary>
    static string? ResolveResource(string name)
    {
        var inBundle = Path.Combine(AppContext.BaseDirectory, name);
        if (File.Exists(inBundle)) return inBundle;
        var parent = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", name));
        return File.Exists(parent) ? parent : null;
    }

    /// <summary>
    /// Checks the base directory, then the sibling Resources folder, then the current directory. If
    /// none of them has resource markers, it still returns the current directory.
    /// </summary>
    static string GetResourceDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        if (IsResourceDirectory(baseDir))
            return baseDir;

        var parentDir = Path.GetFullPath(Path.Combine(baseDir, "..", "Resources"));
        if (IsResourceDirectory(parentDir))
            return parentDir;

        var currentDir = Environment.CurrentDirectory;
        if (IsResourceDirectory(currentDir))
            return currentDir;

        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// A directory counts if any one of the string, file or image folders, or the worker manifest,
    /// is present.
    /// </summary>
    static bool IsResourceDirectory(string rootDirectory)
    {
        return Directory.Exists(Path.Combine(rootDirectory, "Resources", "Strings"))
            || Directory.Exists(Path.Combine(rootDirectory, "Resources", "Files"))
            || Directory.Exists(Path.Combine(rootDirectory, "Assets", "Images"))
            || File.Exists(Path.Combine(rootDirectory, "Workers", "manifest.json"));
    }

    static string TelsarenVersion()
    {
        var metadata = System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(attr => string.Equals(attr.Key, "TelsarenRuntimeVersion", StringComparison.OrdinalIgnoreCase))
            ?.Value;
        if (metadata is not null)
            return metadata;

        var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return assemblyVersion?.ToString(3) ?? VM.DefaultTelsarenVersion;
    }
}
