/*
 * Runs a script in a separate extension host process and bridges it to the automation service.
 * RunInHostAsync opens a one-connection listener, starts the host, writes a JSON bootstrap line to
 * its standard input and waits up to 30 seconds for it to connect. It checks the host's handshake
 * against a fresh nonce and sends the script. It then loops over messages: operation requests go
 * to the automation invoker and get a response, output messages are appended, and anything else is
 * the final result. StartDebugging wraps the same run with a debug session on its own named pipe.
 * That pipe's name, session id and nonce reach the host through the bootstrap.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Automation.Protocol;
using Telsaren.Studio.Services.Automation;

namespace Telsaren.Studio.Services.IdeScripts;

/// <summary>
/// Runs IDE scripts for the main window. The window takes one by injection (tests) or creates
/// the default one over its automation service.
/// </summary>
internal interface IIdeScriptExecutionService
{
    /// <summary>Runs <paramref name="source"/> in the extension host until it ends or is cancelled.</summary>
    Task<IdeScriptExecutionResult> ExecuteAsync(
        string sourceName,
        string source,
        string displayName,
        CancellationToken cancellationToken);

    /// <summary>
    /// Starts <paramref name="source"/> in the extension host with a debugger link; the host
    /// connects to the returned session before the script starts.
    /// </summary>
    IIdeScriptDebugInvocation StartDebugging(
        string sourceName,
        string source,
        string displayName,
        CancellationToken cancellationToken);
}

/// <summary>
/// The default IDE script runner: scripts act on the Studio through the automation service,
/// in the extension host process that the host spec describes (the default host
/// when null).
/// </summary>
internal sealed class IdeScriptExecutionService(IStudioAutomationService automation, ExtensionHostProcessSpec? hostProcess)
    : IIdeScriptExecutionService
{
    private const string HostAssemblyName = "Telsaren.Studio.ExtensionHost";
    /// <summary>
    /// Each run, and each request without its own deadline, gets the start time plus one hour.
    /// </summary>
    private static readonly TimeSpan RunDeadline = TimeSpan.FromHours(1);
    private readonly IStudioAutomationService _automation = automation;
    private readonly ExtensionHostProcessSpec? _hostProcess = hostProcess;

    public Task<IdeScriptExecutionResult> ExecuteAsync(
        string sourceName,
        string source,
        string displayName,
        CancellationToken cancellationToken) =>
        RunInHostAsync(sourceName, source, displayName, null, cancellationToken);

    public IIdeScriptDebugInvocation StartDebugging(
        string sourceName,
        string source,
        string displayName,
        CancellationToken cancellationToken)
    {
        // The debug bootstrap is carried inside the launch bootstrap, so the host learns the debug
        // pipe name, session id and nonce from its standard input; the session below is built with
        // the same three values.
        var debugBootstrap = new ExtensionHostIdeScriptDebugBootstrap(
            1,
            NamedPipeNames.CreateDebugPipeName("telsaren-ide-script"),
            Guid.NewGuid().ToString("N"),
            NewNonce());
        var session = new RemoteDebugSession(new AuthenticatedIdeScriptDebugServerTransport(
            new NamedPipeServerTransport(debugBootstrap.Endpoint),
            debugBootstrap.SessionId,
            debugBootstrap.Nonce));
        // RunInHostAsync yields first, so this returns the invocation without waiting for the host
        // to start.
        return new DebugInvocation(session, RunInHostAsync(sourceName, source, displayName, debugBootstrap, cancellationToken));
    }

    /// <summary>
    /// Listens on a fresh endpoint, starts the host with the bootstrap line on its standard
    /// input, accepts its handshake, sends the script and serves its automation requests until
    /// the host reports the result. Cancellation sends the host a cancel command.
    /// </summary>
    private async Task<IdeScriptExecutionResult> RunInHostAsync(
        string sourceName,
        string source,
        string displayName,
        ExtensionHostIdeScriptDebugBootstrap? debugBootstrap,
        CancellationToken cancellationToken)
    {
        // Yielding makes the rest run as a continuation, so the caller gets its task back before
        // the listener is made or the host is started.
        await Task.Yield();
        var invocationId = Guid.NewGuid().ToString("D");
        // The extension id includes the source name and must come back unchanged in the handshake.
        var extensionId = "ide-script:" + sourceName;
        var invocation = AutomationInvocationContext.ForIdeScript(extensionId, invocationId, displayName);
        var nonce = NewNonce();
        // Scripts get every automation capability. The capabilities are sorted ordinally so the
        // list sent to the host is stable, and the same list becomes the set each request is
        // checked against.
        var granted = AutomationCapabilities.All.OrderBy(capability => capability, StringComparer.Ordinal).ToImmutableArray();
        var deadline = DateTimeOffset.UtcNow + RunDeadline;
        try
        {
            // The listener exists before the host starts, so the endpoint in the bootstrap is
            // already open; disposing it also deletes a unix socket file.
            await using var listener = HostListener.Create();
            var bootstrap = new ExtensionHostLaunchBootstrap(
                1,
                listener.TransportKind,
                listener.Endpoint,
                extensionId,
                nonce,
                StudioScriptingApiVersion.IntroducedIn10,
                StudioScriptingApiVersion.Current,
                debugBootstrap);
            using var process = StartHost();
            // Declared after the process, so it is disposed first: leaving this scope by any path
            // kills a host that is still running before the process object is disposed.
            using var hostLifetime = new HostLifetime(process);
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(bootstrap, AutomationJson.Options));
            await process.StandardInput.FlushAsync();
            // Reading standard error to the end from the start keeps the host from blocking on a
            // full pipe, and keeps the text for failure messages.
            var stderr = process.StandardError.ReadToEndAsync();

            Stream stream;
            using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The 30-second limit covers only the connection. When it fires, the
                // OperationCanceledException handler reports that the host did not connect in
                // time, unless the caller cancelled.
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                var connect = listener.AcceptAsync(connectTimeout.Token);
                // Racing the accept against the host's exit lets an early crash be noticed while
                // the accept is still waiting.
                var first = await Task.WhenAny(connect, process.WaitForExitAsync(connectTimeout.Token));
                if (first != connect)
                {
                    // Here the accept ends only through the linked token, by timeout or caller
                    // cancellation, and its outcome is ignored; the host's standard error then
                    // becomes the failure message.
                    await connect.ContinueWith(_ => { }, TaskScheduler.Default);
                    return Failure(invocationId, "host_failed", "The Extension Host ended before it connected. " + (await stderr).Trim());
                }
                // The connection now belongs to stream, so leaving the block below closes it.
                stream = await connect;
            }

            await using (stream)
            {
                using var handshakeDocument = await ExtensionHostMessageSerializer.ReadAsync(stream, cancellationToken);
                var handshake = handshakeDocument?.RootElement.Deserialize<ExtensionHostHandshake>(AutomationJson.Options);
                // The host must echo protocol version 1, the exact extension id and the nonce. The
                // nonce bytes are compared in fixed time, and a null nonce becomes empty, which
                // never matches the 64-character nonce.
                var accepted = handshake is { ProtocolVersion: 1 }
                    && string.Equals(handshake.ExtensionId, extensionId, StringComparison.Ordinal)
                    && CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.UTF8.GetBytes(handshake.Nonce ?? ""),
                        System.Text.Encoding.UTF8.GetBytes(nonce));
                // The host is answered either way, so a rejected host gets the reason before the
                // run returns its failure.
                await ExtensionHostMessageSerializer.WriteAsync(stream, new ExtensionHostHandshakeResult(
                    1,
                    accepted,
                    accepted ? "" : "authentication_failed",
                    accepted ? "" : "The Extension Host could not be authenticated.",
                    StudioScriptingApiVersion.Current), cancellationToken);
                if (!accepted)
                    return Failure(invocationId, "authentication_failed", "The Extension Host could not be authenticated.");

                // Sent with no token: once the script is on its way, cancellation goes through the
                // cancel command on standard input rather than by cutting the stream.
                await ExtensionHostMessageSerializer.WriteAsync(stream, new ExtensionHostExecuteRequest(
                    1, invocationId, sourceName, source, granted, deadline), CancellationToken.None);

                // The registration is disposed when the loop returns, so a later cancellation no
                // longer writes to the host.
                using var cancelRegistration = cancellationToken.Register(() => SendCancel(process));
                var invoker = new AutomationOperationInvoker(_automation, invocation);
                var grantedSet = granted.ToImmutableHashSet(StringComparer.Ordinal);
                while (true)
                {
                    // Reads use no token, so the loop ends only when the host sends a result or
                    // closes the connection; a null document means the stream ended.
                    using var document = await ExtensionHostMessageSerializer.ReadAsync(stream, CancellationToken.None);
                    if (document is null)
                    {
                        await process.WaitForExitAsync(CancellationToken.None);
                        var error = (await stderr).Trim();
                        // After a stop request, a closed stream reads as cancelled. Otherwise
                        // standard error explains the failure, or the exit code when standard
                        // error is empty.
                        return cancellationToken.IsCancellationRequested
                            ? Failure(invocationId, "cancelled", "The IDE Script was stopped.")
                            : Failure(invocationId, "host_failed", error.Length > 0 ? error : $"The Extension Host ended with exit code {process.ExitCode}.");
                    }
                    var root = document.RootElement;
                    // A message with operationId is an automation request; missing parameters pass
                    // on as a default element.
                    if (root.TryGetProperty("operationId", out var operation))
                    {
                        var requestId = root.GetProperty("requestId").GetString() ?? "";
                        var parameters = root.TryGetProperty("parameters", out var value) ? value : default;
                        // The host may give a request its own deadline; otherwise the run's
                        // deadline applies.
                        var requestDeadline = root.TryGetProperty("deadlineUtc", out var requestDeadlineValue)
                            ? requestDeadlineValue.GetDateTimeOffset()
                            : deadline;
                        // Requests are handled one at a time, each checked against the granted
                        // set, and the response echoes the request id so the host can match it.
                        var result = await invoker.InvokeAsync(operation.GetString() ?? "", parameters, grantedSet, requestDeadline, CancellationToken.None);
                        await ExtensionHostMessageSerializer.WriteAsync(stream, new AutomationResponseEnvelope<JsonElement?>(
                            1,
                            requestId,
                            result.Status,
                            result.Code ?? "",
                            result.Message ?? "",
                            result.Result,
                            result.CurrentSolutionRevision,
                            result.CurrentDocumentVersion), CancellationToken.None);
                    }
                    else if (root.TryGetProperty("kind", out var kind) && kind.GetString() == "output")
                    {
                        // Output text is appended through the automation service under this run's
                        // invocation.
                        var output = root.Deserialize<ExtensionHostOutputMessage>(AutomationJson.Options);
                        if (output is not null)
                            await _automation.AppendOutputAsync(new OutputAppendParameters(output.Text), invocation, CancellationToken.None);
                    }
                    else
                    {
                        // Any other message is taken as the final result. Waiting for exit lets
                        // the host end by itself before HostLifetime checks it, so it is not
                        // killed.
                        var hostResult = root.Deserialize<ExtensionHostExecuteResult>(AutomationJson.Options)
                            ?? throw new InvalidDataException("The Extension Host sent an invalid result.");
                        await process.WaitForExitAsync(CancellationToken.None);
                        return new IdeScriptExecutionResult(hostResult);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Reached through the connect timeout or through cancelled waits; the caller's token
            // decides which message is given.
            return cancellationToken.IsCancellationRequested
                ? Failure(invocationId, "cancelled", "The IDE Script was stopped.")
                : Failure(invocationId, "host_failed", "The Extension Host did not connect in time.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or ExtensionHostProtocolException
                                       or System.ComponentModel.Win32Exception or SocketException or InvalidOperationException)
        {
            // Only these exception kinds become a failed result; any other propagates after the
            // finally block has run.
            return Failure(invocationId, "host_failed", "The IDE Script could not run in the Extension Host: " + ex.Message);
        }
        finally
        {
            // Runs on every path, so the automation service always learns that this invocation has
            // ended.
            await _automation.CompleteInvocationAsync(invocation, CancellationToken.None);
        }
    }

    /// <summary>
    /// Every failure carries protocol version 1 and the run's invocation id.
    /// </summary>
    private static IdeScriptExecutionResult Failure(string invocationId, string code, string message, string status = ExtensionHostExecutionStatuses.Failed) =>
        new(new ExtensionHostExecuteResult(1, invocationId, status, code, message));

    /// <summary>
    /// 64 uppercase hex characters from 32 random bytes.
    /// </summary>
    private static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Called from the token registration, possibly on another thread and after the host has closed
    /// its input; write failures there are ignored.
    /// </summary>
    private static void SendCancel(Process process)
    {
        try
        {
            process.StandardInput.WriteLine(JsonSerializer.Serialize(new ExtensionHostControlMessage(1, "cancel"), AutomationJson.Options));
            process.StandardInput.Flush();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
        {
        }
    }

    /// <summary>The host is the extension host program built beside the Studio.</summary>
    private Process StartHost()
    {
        var directory = AppContext.BaseDirectory;
        // A native app host beside the Studio is preferred. Otherwise the dll runs under the
        // dotnet host named by DOTNET_HOST_PATH, or under dotnet found on the path.
        var appHost = Path.Combine(directory, OperatingSystem.IsWindows() ? HostAssemblyName + ".exe" : HostAssemblyName);
        var info = File.Exists(appHost)
            ? new ProcessStartInfo(appHost)
            : new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [Path.Combine(directory, HostAssemblyName + ".dll")]);
        // Standard input carries the bootstrap and cancel commands; standard output is not
        // redirected.
        info.RedirectStandardInput = true;
        info.RedirectStandardError = true;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        return Process.Start(info) ?? throw new InvalidOperationException("The Extension Host could not be started.");
    }

    /// <summary>Ends the host process when a run is left before the host has ended by itself.</summary>
    private sealed class HostLifetime(Process process) : IDisposable
    {
        public void Dispose()
        {
            try
            {
                // The catch covers a host that exits between the check and the kill.
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>The endpoint the host connects back to: a named pipe on Windows, a unix socket elsewhere.</summary>
    private sealed class HostListener : IAsyncDisposable
    {
        private NamedPipeServerStream? _pipe;
        private Socket? _socket;

        public required string TransportKind { get; init; }
        public required string Endpoint { get; init; }

        public static HostListener Create()
        {
            if (OperatingSystem.IsWindows())
            {
                // Each run gets a fresh guid name; the pipe allows one instance and only
                // connections from the current user.
                var name = "telsaren-extension-host-" + Guid.NewGuid().ToString("N");
                return new HostListener
                {
                    TransportKind = "named-pipe",
                    Endpoint = name,
                    _pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly)
                };
            }
            // Twelve hex digits keep the socket path short, since unix socket paths have a small
            // length limit.
            var path = Path.Combine(Path.GetTempPath(), "telsaren-eh-" + Guid.NewGuid().ToString("N")[..12] + ".sock");
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            socket.Bind(new UnixDomainSocketEndPoint(path));
            // A backlog of one, as only the host is expected to connect.
            socket.Listen(1);
            return new HostListener { TransportKind = "unix-domain-socket", Endpoint = path, _socket = socket };
        }

        public async Task<Stream> AcceptAsync(CancellationToken cancellationToken)
        {
            if (_pipe is not null)
            {
                await _pipe.WaitForConnectionAsync(cancellationToken);
                // The pipe is handed over and the field cleared, so DisposeAsync does not close
                // the stream the caller now owns.
                var pipe = _pipe;
                _pipe = null;
                return pipe;
            }
            var accepted = await _socket!.AcceptAsync(cancellationToken);
            // The accepted socket belongs to the returned stream; the listening socket stays with
            // this object.
            return new NetworkStream(accepted, ownsSocket: true);
        }

        public ValueTask DisposeAsync()
        {
            _pipe?.Dispose();
            if (_socket is not null)
            {
                _socket.Dispose();
                // The socket file is deleted after closing so stale sockets do not pile up in the
                // temp folder; a failed delete is ignored.
                try { File.Delete(Endpoint); } catch (IOException) { }
            }
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>A debugged run: the session the host connects to, and the run's completion.</summary>
    private sealed class DebugInvocation(RemoteDebugSession session, Task<IdeScriptExecutionResult> completion) : IIdeScriptDebugInvocation
    {
        public IDebugSession Session => session;
        public Task<IdeScriptExecutionResult> Completion => completion;

        public async Task<bool> WaitForConnectionAsync(CancellationToken cancellationToken)
        {
            var connection = session.WaitForConnectionAsync(cancellationToken);
            // The run can end (a compile error) before the host ever connects.
            if (await Task.WhenAny(connection, completion) != connection)
            {
                // The abandoned connection wait gets a continuation that ignores its outcome, so a
                // later fault there is observed.
                _ = connection.ContinueWith(_ => { }, TaskScheduler.Default);
                return false;
            }
            try
            {
                await connection;
                return true;
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidDataException)
            {
                return false;
            }
        }

        public async ValueTask DisposeAsync()
        {
            // A run still going has its session stopped first. The session is disposed after the
            // run ends, even if awaiting the run throws.
            if (!completion.IsCompleted)
                session.Stop();
            try
            {
                await completion;
            }
            finally
            {
                session.Dispose();
            }
        }
    }
}
