/*
 * Runs a Telsaren Worker as a child process. It reads a JSON bootstrap from standard input,
 * validates it, connects to the controlling application's endpoint and performs a Hello/HelloOk
 * handshake. It then loads and initialises the Worker's bytecode in a VM and serves Run, Heartbeat
 * and Shutdown frames until shutdown, parent exit or loss of the connection. A background receive
 * loop reads each frame: debug commands go to a WorkerDebugMessageTransport, and all other frames
 * are queued in a bounded channel. That channel is drained by the idle loop in RunAsync or, while
 * a job runs, by RunJobAsync. Every write to the connection passes through one semaphore, so
 * frames from progress reports, the debugger and replies never interleave, and one linked
 * cancellation source ties parent monitoring, the receive loop and job cancellation together.
 */
using System.Buffers;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Metadata.Ecma335;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Telsaren.Compiler;
using Telsaren.VM;
using Telsaren.VM.Debugging;
using Telsaren.VM.Serialisation;
using Telsaren.DebugProtocol;
using Telsaren.WorkerProtocol;

namespace Telsaren.StdLib;

public static class WorkerHostRuntime
{
    /// <summary>
    /// The marker may appear anywhere in the argument list; the comparison is exact and
    /// case-sensitive.
    /// </summary>
    public static bool IsWorkerHostInvocation(IReadOnlyList<string> args)
        => args.Any(argument => argument.Equals("--telsaren-worker-host", StringComparison.Ordinal));

    /// <summary>
    /// Builds the command that starts another copy of this process as a Worker host.
    /// </summary>
    public static WorkerHostLaunch CreateCurrentProcessLaunch()
    {
        string? executable = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executable))
            throw new InvalidOperationException("The current executable path is unavailable for Worker processes.");
        // When the process runs under the dotnet host, the host alone cannot find the program, so
        // the entry assembly path is passed as its first argument; a self-contained executable
        // needs no arguments.
        if (!Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return new WorkerHostLaunch(executable, Array.Empty<string>());
        string? entryAssembly = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrWhiteSpace(entryAssembly))
            throw new InvalidOperationException("The current entry assembly is unavailable for Worker processes.");
        return new WorkerHostLaunch(executable, [entryAssembly]);
    }

    /// <summary>
    /// The profiler assembly path and the report callback are both set only when the profile sink
    /// is an ICompositeProfileSession; with any other sink or none, both stay null and Workers are
    /// not asked to profile.
    /// </summary>
    public static WorkerRuntimeConfiguration CreateRuntimeConfiguration(
        string deploymentRoot,
        Action<string>? diagnosticSink = null,
        IProfileSink? profileSink = null,
        string? profilerAssemblyPath = null,
        IWorkerDebugRouter? debugRouter = null)
    {
        ICompositeProfileSession? compositeProfile = profileSink as ICompositeProfileSession;
        return new WorkerRuntimeConfiguration(
            Path.GetFullPath(deploymentRoot), CreateCurrentProcessLaunch(),
            WorkerRuntimeConfiguration.DefaultStartupTimeout,
            WorkerRuntimeConfiguration.DefaultHeartbeatInterval,
            WorkerRuntimeConfiguration.DefaultHeartbeatTimeout,
            diagnosticSink,
            compositeProfile is null ? null : profilerAssemblyPath,
            compositeProfile is null
                ? null
                : new Action<WorkerProfileResult>(result => compositeProfile
                    .AddExternalReport(result.ReportJson, $"{result.WorkerName} pid {result.ProcessId}")),
            debugRouter);
    }

    /// <summary>
    /// Any failure, including a missing, oversized or invalid bootstrap, is written to standard
    /// error and turned into exit code 70 rather than an unhandled exception.
    /// </summary>
    public static async Task<int> RunFromStandardInputAsync(CancellationToken cancellationToken = default, PluginInitialiser? pluginInitialiser = null)
    {
        try
        {
            return await RunAsync(await ReadBootstrapAsync(cancellationToken).ConfigureAwait(false), cancellationToken, pluginInitialiser).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Worker host fatal: " + exception.Message);
            return 70;
        }
    }

    /// <summary>
    /// Returns 0 after a Shutdown, a shutdown decided during a job, or loss of the connection;
    /// returns 71 when an unexpected frame arrives while idle; any other failure propagates to the
    /// caller.
    /// </summary>
    public static async Task<int> RunAsync(WorkerBootstrap bootstrap, CancellationToken cancellationToken = default, PluginInitialiser? pluginInitialiser = null)
    {
        ValidateBootstrap(bootstrap);
        // The plugin runtime is resolved here, before connecting, so a bad plugin path fails
        // early; it is resolved again later for the initialiser.
        if (bootstrap.Worker.PluginRuntimePath is not null)
        {
            WorkerDeployment.ResolvePluginRuntime(bootstrap.DeploymentRoot, bootstrap.Worker);
            if (pluginInitialiser is null)
                throw new WorkerProtocolException("worker_plugin_host_unsupported",
                    $"Worker '{bootstrap.Worker.Name}' declares a plugin runtime, which this host cannot load.");
        }
        using CancellationTokenSource lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Not awaited: the monitor cancels the lifetime source when the parent exits, and that
        // cancellation stops everything that uses lifetime.Token.
        _ = MonitorParentAsync(bootstrap.ParentProcessId, lifetime);
        await using Stream connection = await LocalWorkerTransport.ConnectAsync(bootstrap.Endpoint, lifetime.Token).ConfigureAwait(false);
        // One permit, so only one frame is written at a time even when job progress, debugger
        // output and control replies come from different threads.
        SemaphoreSlim writeGate = new(1, 1);
        Channel<WorkerFrame>? incomingRunRequests = null;
        WorkerDebugMessageTransport? debugTransport = null;
        RemoteDebugger? debugger = null;
        Task? receiveTask = null;
        try
        {
            // The hello carries two fixed numbers, the bootstrap's session secret and this process
            // ID; the reply must be HelloOk with an empty correlation ID, or the handshake fails.
            await SendJsonAsync(connection, writeGate, WorkerMessageKind.Hello, Guid.Empty, new WorkerHello(1, 1, bootstrap.SessionSecret, Environment.ProcessId), WorkerProtocolJsonContext.Default.WorkerHello, lifetime.Token).ConfigureAwait(false);
            WorkerFrame frame = await WorkerFrameCodec.ReadAsync(connection, lifetime.Token).ConfigureAwait(false);
            if (frame.Kind != WorkerMessageKind.HelloOk || frame.CorrelationId != Guid.Empty)
                throw new WorkerProtocolException("handshake_rejected", "The controlling application rejected the Worker handshake.");

            // Holds at most 32 frames; when it is full the receive loop waits, so a slow Worker
            // applies back-pressure to the connection instead of buffering without bound.
            incomingRunRequests = Channel.CreateBounded<WorkerFrame>(new BoundedChannelOptions(32) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
            if (bootstrap.DebugTargetId is not null)
                debugTransport = new WorkerDebugMessageTransport(payload => WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.DebugMessage, Guid.Empty, payload), lifetime.Token).AsTask().GetAwaiter().GetResult());
            // Started before the bytecode is loaded so that debug commands can reach the transport
            // while the debugger waits for its initial configuration below.
            receiveTask = ReceiveLoopAsync(connection, incomingRunRequests.Writer, debugTransport, lifetime.Token);
            string bytecodePath = WorkerDeployment.ResolveAndVerifyBytecode(bootstrap.DeploymentRoot, bootstrap.Worker);
            string resourceRoot = WorkerDeployment.ResolveResourceRoot(bootstrap.DeploymentRoot, bootstrap.Worker);
            TelsarenFunction function;
            string appName;
            int appMajor, appMinor, appPatch;
            string appBundle;
            string[] appLocales;
            await using (FileStream bytecodeStream = File.OpenRead(bytecodePath))
            {
                using BinaryReader reader = new(bytecodeStream);
                (function, appName, appMajor, appMinor, appPatch, appBundle, appLocales) = BytecodeSerializer.Deserialize(reader);
            }
            // The VM gets the app metadata stored in the bytecode file, and it receives no
            // command-line arguments.
            var vm = new Telsaren.VM.VM { ResourceRootDirectory = resourceRoot, AppName = appName,
                AppMajorVersion = appMajor, AppMinorVersion = appMinor, AppPatchVersion = appPatch,
                AppBundleIdentifier = appBundle, AppSupportedLocaleIdentifiers = appLocales,
                CommandLineArgs = Array.Empty<string>() };
            StdLibRegistry.Register(vm, StdLibProfile.Worker);
            vm.LocalisationProvider = LocalisationResourceProvider.FromDirectory(resourceRoot);
            // The null-forgiving operator holds because a plugin runtime path without an
            // initialiser was already rejected above.
            IHostInvocationRuntime? pluginRuntime = bootstrap.Worker.PluginRuntimePath is null
                ? null
                : pluginInitialiser!(vm, WorkerDeployment.ResolvePluginRuntime(bootstrap.DeploymentRoot, bootstrap.Worker));
            if (debugTransport is not null)
            {
                // The debugger is attached before the initialisation code runs, so breakpoints can
                // apply to it; the Worker then announces itself as a debug target and waits up to
                // 15 seconds for configuration.
                debugger = new RemoteDebugger(debugTransport, true, null);
                vm.Debugger = debugger;
                await SendJsonAsync(connection, writeGate, WorkerMessageKind.DebugTarget, Guid.Empty, new WorkerDebugTarget(bootstrap.DebugTargetId!, bootstrap.Worker.ProjectId, bootstrap.Worker.Name, Environment.ProcessId), WorkerProtocolJsonContext.Default.WorkerDebugTarget, lifetime.Token).ConfigureAwait(false);
                if (!debugger.WaitForInitialConfiguration(TimeSpan.FromSeconds(15), lifetime.Token))
                    throw new WorkerProtocolException("debug_configuration_timeout", "The Worker did not receive its initial debugger configuration.");
            }
            else
            {
                // Without a debugger, VM output goes to standard error, prefixed with the Worker
                // name and process ID, plus ":error" for error output.
                vm.OnOutput += text => Console.Error.Write($"[{bootstrap.Worker.Name}:{Environment.ProcessId}] {text}");
                vm.OnErrorOutput += text => Console.Error.Write($"[{bootstrap.Worker.Name}:{Environment.ProcessId}:error] {text}");
            }
            IProfileSessionFactory? profileFactory = string.IsNullOrWhiteSpace(bootstrap.ProfilerAssemblyPath)
                ? null : ProfileSessionLoader.LoadFactory(bootstrap.ProfilerAssemblyPath);
            // Runs the top-level bytecode once; a non-Ok result throws the VM's last error, or a
            // generic runtime error when none was recorded.
            if (vm.Execute(new TelsarenClosure(function),
                Telsaren.VM.VMExecutionEntryPoint.WorkerInitialisation) != InterpretResult.Ok)
            {
                throw vm.LastError ?? new RuntimeError("Worker bytecode initialisation failed.", SourceLocation.None);
            }
            // One App instance is created and reused for every job this process runs.
            Value app = vm.CreateInstanceForHost("App", null, lifetime.Token);
            await SendJsonAsync(connection, writeGate, WorkerMessageKind.Ready, Guid.Empty, new WorkerReady(Environment.ProcessId, bootstrap.Worker.ProjectId, bootstrap.Worker.Name), WorkerProtocolJsonContext.Default.WorkerReady, lifetime.Token).ConfigureAwait(false);

            try
            {
                // Idle loop: only one job runs at a time, and while it runs, RunJobAsync reads the
                // channel instead of this loop.
                while (!lifetime.IsCancellationRequested)
                {
                    try
                    {
                        frame = await incomingRunRequests.Reader.ReadAsync(lifetime.Token).ConfigureAwait(false);
                    }
                    catch (ChannelClosedException)
                    {
                        // Reached when the receive loop has completed the channel, for example
                        // after the connection closes; the Worker then exits through the finally
                        // block.
                        break;
                    }

                    switch (frame.Kind)
                    {
                        case WorkerMessageKind.Run:
                            // A true result means the job ended with a shutdown decision, which is
                            // acknowledged here exactly as an idle Shutdown would be.
                            if (await RunJobAsync(vm, app, bootstrap.Worker.Name, profileFactory, debugger, pluginRuntime, connection, writeGate, incomingRunRequests.Reader, frame, lifetime.Token).ConfigureAwait(false))
                            {
                                await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.ShutdownAck, Guid.Empty, Array.Empty<byte>()), lifetime.Token).ConfigureAwait(false);
                                lifetime.Cancel();
                                return 0;
                            }
                            break;
                        // Heartbeats and Shutdown are accepted only with an empty correlation ID;
                        // with any other ID they fall through to the default case.
                        case WorkerMessageKind.Heartbeat when frame.CorrelationId == Guid.Empty:
                            await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.HeartbeatAck, Guid.Empty, Array.Empty<byte>()), lifetime.Token).ConfigureAwait(false);
                            break;
                        case WorkerMessageKind.Shutdown when frame.CorrelationId == Guid.Empty:
                            await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.ShutdownAck, Guid.Empty, Array.Empty<byte>()), lifetime.Token).ConfigureAwait(false);
                            lifetime.Cancel();
                            return 0;
                        default:
                            // While idle, any other frame, including a Cancel for a finished job,
                            // is a protocol error that ends the Worker with exit code 71.
                            await SendProtocolErrorAsync(connection, writeGate, "invalid_state", $"Unexpected message '{frame.Kind}' while the Worker was idle.", lifetime.Token).ConfigureAwait(false);
                            return 71;
                    }
                }
            }
            finally
            {
                // Cancelling first makes the receive loop stop, so the await below cannot hang;
                // the plugin runtime is disposed before the VM is stopped and its cleanup drained.
                lifetime.Cancel();
                try { await receiveTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                pluginRuntime?.Dispose();
                vm.RequestStop();
                vm.DrainCleanupForHost();
            }
            return 0;
        }
        finally
        {
            // Outer cleanup also runs when the handshake or initialisation fails; awaiting the
            // receive task a second time is harmless, and every exception from it is ignored here.
            lifetime.Cancel();
            debugger?.Dispose();
            debugTransport?.Dispose();
            if (receiveTask is not null)
            {
                try { await receiveTask.ConfigureAwait(false); }
                catch { }
            }
            writeGate.Dispose();
        }
    }

    /// <summary>
    /// Runs one job and replies to the same correlation ID with Result, Error or Cancelled. It
    /// returns true only when the Worker must shut down afterwards: after a Shutdown frame, or
    /// after a protocol error during the job.
    /// </summary>
    private static async Task<bool> RunJobAsync(Telsaren.VM.VM vm, Value app, string workerName, IProfileSessionFactory? profileFactory, RemoteDebugger? debugger, IHostInvocationRuntime? pluginRuntime, Stream connection, SemaphoreSlim writeGate, ChannelReader<WorkerFrame> incoming, WorkerFrame runFrame, CancellationToken lifetimeToken)
    {
        IProfileSession? profileSession = null;
        // Linked to the lifetime so that parent exit or shutdown also cancels the running job; it
        // is passed to the script through the job context.
        using var jobCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        // Progress frames carry the job's correlation ID and are written synchronously on the
        // reporting thread.
        var progress = new SynchronousProgress(payload => WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.Progress, runFrame.CorrelationId, payload), lifetimeToken).AsTask().GetAwaiter().GetResult());
        try
        {
            // The "N" format gives the 32 hexadecimal digits of the correlation ID without
            // hyphens, so the job ID fits the 64-character bound applied to errors.
            Value context = WorkerMethods.CreateJobContext(vm, new WorkerMethods.JobContext(runFrame.CorrelationId.ToString("N"), runFrame.Payload, runFrame.Attempt, progress, jobCancellation));
            // Each job gets its own session; the VM reports to it until the job ends.
            profileSession = profileFactory?.Create();
            vm.ProfileSink = profileSession;
            // The VM runs on the thread pool, so this method stays free to read Cancel and
            // Heartbeat frames while the script executes.
            Task<Value> executionTask = Task.Run(() => vm.InvokeEventForHost(app, "WorkerApplication", "Run", new[] { context }, jobCancellation.Token));
            while (true)
            {
                // The loop waits for a frame without taking it, so a wait still pending when the
                // job ends takes no frame from the idle loop that reads the next one.
                Task<bool> receiveTask = incoming.WaitToReadAsync(lifetimeToken).AsTask();
                Task completed = await Task.WhenAny(executionTask, receiveTask).ConfigureAwait(false);
                if (completed != executionTask)
                {
                    // WaitToReadAsync returns false once the channel is completed; that case, or a
                    // frame that cannot be taken, becomes ChannelClosedException and is reported
                    // through the general error path.
                    if (!await receiveTask.ConfigureAwait(false) || !incoming.TryRead(out WorkerFrame? control))
                        throw new ChannelClosedException();
                    switch (control.Kind)
                    {
                        case WorkerMessageKind.Cancel when control.CorrelationId == runFrame.CorrelationId:
                            // The Cancelled reply is sent only once executionTask has ended, so the
                            // VM is free when the idle loop reads the next frame.
                            jobCancellation.Cancel();
                            // WhenAny waits for the execution task to finish without rethrowing
                            // its exception, so a job that fails on cancellation still yields only
                            // a Cancelled reply.
                            await Task.WhenAny(executionTask).ConfigureAwait(false);
                            await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.Cancelled, runFrame.CorrelationId, Array.Empty<byte>()), lifetimeToken).ConfigureAwait(false);
                            return false;
                        case WorkerMessageKind.Heartbeat when control.CorrelationId == Guid.Empty:
                            await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.HeartbeatAck, Guid.Empty, Array.Empty<byte>()), lifetimeToken).ConfigureAwait(false);
                            break;
                        case WorkerMessageKind.Shutdown when control.CorrelationId == Guid.Empty:
                            // If the lifetime is already cancelled, the throw below is caught by
                            // the cancellation handler, because the job source was just cancelled,
                            // and the method returns false; otherwise it returns true.
                            jobCancellation.Cancel();
                            lifetimeToken.ThrowIfCancellationRequested();
                            return true;
                        default:
                            // Returning true makes the caller send ShutdownAck and exit, so an
                            // unexpected frame during a job ends the Worker.
                            await SendProtocolErrorAsync(connection, writeGate, "invalid_state", $"Unexpected message '{control.Kind}' while the Worker was executing a job.", lifetimeToken).ConfigureAwait(false);
                            return true;
                    }
                    continue;
                }
                // The profile is finalised only after the Result frame has been sent, so a
                // profiling failure cannot delay or replace the result.
                Value output = await executionTask.ConfigureAwait(false);
                await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.Result, runFrame.CorrelationId, WorkerMethods.MessageBytes(output)), lifetimeToken).ConfigureAwait(false);
                await SendProfileBestEffortAsync(profileSession, ProfileCompletionKind.Completed, workerName, runFrame, runFrame.Attempt, connection, writeGate, lifetimeToken).ConfigureAwait(false);
                return false;
            }
        }
        catch (OperationCanceledException) when (jobCancellation.IsCancellationRequested)
        {
            await SendProfileBestEffortAsync(profileSession, ProfileCompletionKind.Cancelled, workerName, runFrame, runFrame.Attempt, connection, writeGate, lifetimeToken).ConfigureAwait(false);
            return false;
        }
        catch (Exception exception)
        {
            await SendProfileBestEffortAsync(profileSession, ProfileCompletionKind.Exception, workerName, runFrame, runFrame.Attempt, connection, writeGate, lifetimeToken).ConfigureAwait(false);
            // The error is built from the exception and then bounded before it is serialised.
            WorkerRemoteError error = BoundRemoteError(RemoteErrorBuilder.Build(exception, new WorkerRemoteErrorContext(workerName, runFrame.CorrelationId.ToString("N"), runFrame.Attempt)));
            await WriteAsync(connection, writeGate, new WorkerFrame(WorkerMessageKind.Error, runFrame.CorrelationId, JsonSerializer.SerializeToUtf8Bytes(error, WorkerProtocolJsonContext.Default.WorkerRemoteError)), lifetimeToken).ConfigureAwait(false);
            return false;
        }
        finally
        {
            // Cleared in every outcome so that later VM work never reports to a finished session.
            vm.ProfileSink = null;
        }
    }

    /// <summary>
    /// Caps the error's text fields and keeps at most 64 stack frames, each with its name and file
    /// name capped at 256 characters.
    /// </summary>
    private static WorkerRemoteError BoundRemoteError(WorkerRemoteError error) => error with
    {
        ExceptionType = Truncate(error.ExceptionType, 256),
        Message = Truncate(error.Message, 65536),
        WorkerName = Truncate(error.WorkerName, 256),
        JobId = Truncate(error.JobId, 64),
        StackFrames = error.StackFrames.Take(64).Select(frame => frame with
        {
            Name = Truncate(frame.Name, 256),
            FileName = Truncate(frame.FileName, 256)
        }).ToArray()
    };

    /// <summary>
    /// A null value becomes an empty string. Longer text keeps its first maximumCharacters
    /// characters plus an ellipsis, so a 300-character name capped at 256 returns 257 characters.
    /// </summary>
    private static string Truncate(string value, int maximumCharacters)
    {
        string safe = value ?? string.Empty;
        return safe.Length <= maximumCharacters ? safe : safe[..maximumCharacters] + "…";
    }

    /// <summary>
    /// Failures in completing or sending the profile are only logged to standard error, so the
    /// job's reply is never changed by profiling.
    /// </summary>
    private static async Task SendProfileBestEffortAsync(IProfileSession? profileSession, ProfileCompletionKind completion, string workerName, WorkerFrame runFrame, int attempt, Stream connection, SemaphoreSlim writeGate, CancellationToken cancellationToken)
    {
        if (profileSession is null) return;
        try
        {
            // CompleteJson receives how the job ended: completed, cancelled or failed.
            WorkerProfileResult result = new(Environment.ProcessId, workerName, runFrame.CorrelationId.ToString("N"), attempt, profileSession.CompleteJson(completion));
            await SendJsonAsync(connection, writeGate, WorkerMessageKind.ProfileResult, runFrame.CorrelationId, result, WorkerProtocolJsonContext.Default.WorkerProfileResult, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"[{workerName}:{Environment.ProcessId}:profile] Failed to finalise Worker profile: {exception.Message}");
        }
    }

    /// <summary>
    /// Sole reader of the connection. It completes the channel normally on cancellation and with
    /// the exception on any other failure, so readers see the cause, and it always closes the debug
    /// transport.
    /// </summary>
    internal static async Task ReceiveLoopAsync(Stream connection, ChannelWriter<WorkerFrame> writer, WorkerDebugMessageTransport? debugTransport, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                WorkerFrame frame = await WorkerFrameCodec.ReadAsync(connection, cancellationToken).ConfigureAwait(false);
                if (frame.Kind == WorkerMessageKind.DebugCommand)
                {
                    if (frame.CorrelationId != Guid.Empty || debugTransport is null)
                        throw new WorkerProtocolException("debug_command_target", "The controlling application sent an invalid debug command.");
                    // The debug command is awaited until the debugger acknowledges it, so no
                    // further frames are read from the connection in the meantime.
                    await debugTransport.EnqueueAsync(frame.Payload, cancellationToken).ConfigureAwait(false);
                }
                else await writer.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            }
            writer.TryComplete();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { writer.TryComplete(); }
        catch (Exception exception) { writer.TryComplete(exception); }
        finally { debugTransport?.Complete(); }
    }

    /// <summary>Reports on the reporting thread (Progress&lt;T&gt; would post to the thread pool).</summary>
    private sealed class SynchronousProgress(Action<byte[]> report) : IProgress<byte[]>
    {
        /// <summary>
        /// Invokes the callback directly, so the write has finished before Report returns.
        /// </summary>
        public void Report(byte[] value) => report(value);
    }

    private static async ValueTask WriteAsync(Stream connection, SemaphoreSlim gate, WorkerFrame frame, CancellationToken cancellationToken)
    {
        // Release runs only after a successful wait; a cancelled wait throws before the try, so
        // the semaphore count stays correct.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { await WorkerFrameCodec.WriteAsync(connection, frame, cancellationToken).ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    private static ValueTask SendJsonAsync<T>(Stream connection, SemaphoreSlim gate, WorkerMessageKind kind, Guid correlationId, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancellationToken)
        => WriteAsync(connection, gate, new WorkerFrame(kind, correlationId, JsonSerializer.SerializeToUtf8Bytes(value, typeInfo)), cancellationToken);

    private static ValueTask SendProtocolErrorAsync(Stream connection, SemaphoreSlim gate, string code, string message, CancellationToken cancellationToken)
        => SendJsonAsync(connection, gate, WorkerMessageKind.ProtocolError, Guid.Empty, new WorkerProtocolErrorPayload(code, message), WorkerProtocolJsonContext.Default.WorkerProtocolErrorPayload, cancellationToken);

    /// <summary>
    /// Reads standard input until end of stream in 4096-byte chunks and deserialises it as one JSON
    /// bootstrap.
    /// </summary>
    private static async Task<WorkerBootstrap> ReadBootstrapAsync(CancellationToken cancellationToken)
    {
        await using Stream input = Console.OpenStandardInput();
        using MemoryStream buffer = new();
        byte[] chunk = new byte[4096];
        while (true)
        {
            int read = await input.ReadAsync(chunk.AsMemory(), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            // The check runs before copying: with 63,488 bytes held, a further 4096-byte read
            // gives 67,584 and fails, while exactly 65,536 bytes in total are accepted.
            if (buffer.Length + read > 65536)
                throw new WorkerProtocolException("bootstrap_too_large", "The Worker bootstrap exceeds its size limit.");
            buffer.Write(chunk, 0, read);
        }
        if (buffer.Length == 0)
            throw new WorkerProtocolException("bootstrap_missing", "The Worker bootstrap is missing.");
        // A JSON null literal deserialises to null and is rejected as invalid.
        return JsonSerializer.Deserialize(buffer.ToArray().AsSpan(), WorkerProtocolJsonContext.Default.WorkerBootstrap)
            ?? throw new WorkerProtocolException("bootstrap_invalid", "The Worker bootstrap is invalid.");
    }

    private static void ValidateBootstrap(WorkerBootstrap bootstrap)
    {
        if (bootstrap.ProtocolMajor != 1)
            throw new WorkerProtocolException("version_mismatch", "The Worker bootstrap protocol version is incompatible.");
        // The secret must have between 32 and 256 characters, inclusive.
        if (bootstrap.SessionSecret.Length is < 32 or > 256)
            throw new WorkerProtocolException("bootstrap_secret", "The Worker bootstrap secret is invalid.");
        if (bootstrap.ParentProcessId <= 0)
            throw new WorkerProtocolException("bootstrap_parent", "The Worker parent process ID is invalid.");
        // Resolves and verifies the bytecode now so that a bad deployment fails before any
        // connection is opened.
        WorkerDeployment.ResolveAndVerifyBytecode(bootstrap.DeploymentRoot, bootstrap.Worker);
    }

    /// <summary>
    /// Polls the parent once per second and cancels the lifetime when it has exited.
    /// </summary>
    private static async Task MonitorParentAsync(int parentProcessId, CancellationTokenSource lifetime)
    {
        try
        {
            using Process parent = Process.GetProcessById(parentProcessId);
            while (!lifetime.IsCancellationRequested)
            {
                if (parent.HasExited) { lifetime.Cancel(); return; }
                await Task.Delay(TimeSpan.FromSeconds(1), lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (ArgumentException) { lifetime.Cancel(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { Console.Error.WriteLine($"Worker host could not monitor parent process {parentProcessId}: {exception.Message}"); lifetime.Cancel(); }
    }

    /// <summary>
    /// Bridges debug command frames to a synchronous debugger. Only one command is in flight at a
    /// time: EnqueueAsync stays blocked until AcknowledgeMessageDelivery is called with that same
    /// message object.
    /// </summary>
    internal sealed class WorkerDebugMessageTransport : IDebugMessageTransport, IDisposable, IDebugMessageDeliveryAcknowledger
    {
        private readonly Action<byte[]> clientWriter;
        private readonly Channel<DebugMessageDelivery> _incoming;
        /// <summary>
        /// Holds the command waiting for acknowledgement, or null; it is set and cleared with
        /// compare-exchange so that a second command is rejected instead of overwriting it.
        /// </summary>
        private DebugMessageDelivery? _outstandingDelivery;
        /// <summary>
        /// 1 while connected and 0 after Complete; it is read with Volatile so that changes made on
        /// other threads are seen.
        /// </summary>
        private int _connected;
        public WorkerDebugMessageTransport(Action<byte[]> outgoing)
        {
            clientWriter = outgoing;
            _incoming = Channel.CreateUnbounded<DebugMessageDelivery>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
            _connected = 1;
        }
        public bool IsConnected => Volatile.Read(ref _connected) != 0;
        public async ValueTask EnqueueAsync(byte[] payload, CancellationToken cancellationToken = default)
        {
            // Commands that arrive after Complete are silently dropped.
            if (!IsConnected) return;
            DebugMessage message = DebugProtocolSerializer.DeserializeMessage(payload);
            // Routing envelopes and target start or stop events belong to the controlling side and
            // are rejected inside a Worker.
            if (message is TargetedDebugMessage or DebugTargetStartedEvent or DebugTargetStoppedEvent)
                throw new InvalidDataException("The Worker received an invalid nested debugger routing message.");
            DebugMessageDelivery delivery = new(message);
            if (Interlocked.CompareExchange(ref _outstandingDelivery, delivery, null) is not null)
                throw new InvalidOperationException("The Worker debugger transport already has an outstanding command.");
            try
            {
                if (!IsConnected || !_incoming.Writer.TryWrite(delivery))
                    throw new EndOfStreamException("The Worker debugger command channel is closed.");
                await delivery.Acknowledged.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally { Interlocked.CompareExchange(ref _outstandingDelivery, null, delivery); }
        }
        /// <summary>
        /// Blocks the calling debugger thread until a command arrives, and returns null once the
        /// channel has been completed.
        /// </summary>
        public DebugMessage? ReadMessage()
        {
            try { return _incoming.Reader.ReadAsync().AsTask().GetAwaiter().GetResult().Message; }
            catch (ChannelClosedException) { return null; }
        }
        /// <summary>
        /// The reference check ensures that only the exact outstanding command is acknowledged; any
        /// other message is ignored.
        /// </summary>
        public void AcknowledgeMessageDelivery(DebugMessage message)
        {
            DebugMessageDelivery? delivery = Volatile.Read(ref _outstandingDelivery);
            if (delivery is not null && ReferenceEquals(delivery.Message, message))
                delivery.Acknowledged.TrySetResult();
        }
        public void WriteMessage(DebugMessage message)
        {
            if (!IsConnected) throw new EndOfStreamException("The Worker debugger transport is closed.");
            clientWriter(DebugProtocolSerializer.SerializeMessage(message));
        }
        /// <summary>
        /// The exchange makes Complete run its body only once. It closes the command channel and
        /// fails a pending acknowledgement, so neither ReadMessage nor EnqueueAsync keeps waiting.
        /// </summary>
        public void Complete()
        {
            if (Interlocked.Exchange(ref _connected, 0) != 0)
            {
                _incoming.Writer.TryComplete();
                Volatile.Read(ref _outstandingDelivery)?.Acknowledged.TrySetException(new EndOfStreamException("The Worker debugger transport is closed."));
            }
        }
        public void Dispose() => Complete();
        private sealed record DebugMessageDelivery(DebugMessage Message)
        {
            /// <summary>
            /// Continuations run asynchronously so that the debugger thread calling TrySetResult
            /// does not run the receive loop's continuation inline.
            /// </summary>
            public TaskCompletionSource Acknowledged { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
    /// <summary>
    /// Receives the VM and the resolved plugin runtime manifest path; the runtime it returns is
    /// disposed when the Worker stops.
    /// </summary>
    public delegate IHostInvocationRuntime? PluginInitialiser(Telsaren.VM.VM vm, string pluginRuntimeManifestPath);
}
