/*
 * Runs the local gateway through which paired external agent clients reach the Automation API of
 * one solution window. StartAsync creates the transport listener, publishes discovery details and
 * starts an accept loop that hands each accepted stream to HandleConnectionAsync. Each connection
 * must send one handshake within five seconds, and it is authenticated and checked for
 * compatibility before a ConnectionState is registered and the receive loop runs. Requests run
 * concurrently per connection, each re-checking policy, pairing and permissions, clamping its
 * deadline and validating parameters before the operation invoker runs, with mutating operations
 * serialised by one gate. Pairing revocation, BeginShutdown and DisposeAsync end connections
 * through a shared lifetime token and each connection's ShutdownAsync.
 */
#nullable enable
using Telsaren.Studio.Automation;
using Telsaren.Studio.Automation.ExternalAgents;
using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Automation.Operations;
using Telsaren.Studio.Services.Automation;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
namespace Telsaren.Studio.Services.ExternalAgents;

/// <summary>
/// Owns one solution window's loopback gateway connections and bridges authenticated
/// requests into the canonical Automation executor without granting them additional
/// authority beyond the solution window's normal Automation API.
/// </summary>
internal sealed class ExternalAgentGatewayServer : IAsyncDisposable
{
    /// <summary>
    /// Upper bound on admitted connections, enforced by _connectionSlots and quoted in the
    /// connection_limit rejection message.
    /// </summary>
    public const int MaximumConnections = 4;
    /// <summary>
    /// Applies both to reading the first handshake of an admitted connection and to reading and
    /// answering the handshake of a connection turned away for lack of a slot.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Only these kinds pass ValidateParameters for source.create; any other deserialised Kind is
    /// rejected before the operation is invoked.
    /// </summary>
    private static readonly ImmutableHashSet<AutomationSourceKind> AllowedSourceKinds =
        ImmutableHashSet.Create(
            AutomationSourceKind.Class,
            AutomationSourceKind.Module,
            AutomationSourceKind.Interface,
            AutomationSourceKind.Enum);
    private readonly ExternalAgentPairingStore _pairingStore;
    private readonly ExternalAgentPaths _paths;
    private readonly IStudioAutomationService _automationService;
    /// <summary>
    /// Shared by every connection of this server, so at most one mutating request runs at a time
    /// across all connected clients; read-only requests never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);
    /// <summary>
    /// Starts with MaximumConnections free slots; HandleConnectionAsync takes one without waiting
    /// and gives it back in its finally block.
    /// </summary>
    private readonly SemaphoreSlim _connectionSlots = new(MaximumConnections, MaximumConnections);
    /// <summary>
    /// Parent of every connection's linked token source, so cancelling it in BeginShutdown stops
    /// all receive loops and in-flight requests.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Keyed by the GUID generated per connection, so one client can hold several entries and
    /// DisconnectClientAsync scans the values by ClientId.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConnectionState> _connections = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _connectionTasks, which the accept loop, each continuation and DisposeAsync touch
    /// from different threads.
    /// </summary>
    private readonly object _taskGate = new();
    /// <summary>
    /// Holds connection handler tasks still running so DisposeAsync can await them; each task
    /// removes itself through a continuation when it finishes.
    /// </summary>
    private readonly HashSet<Task> _connectionTasks = [];
    private ExternalAgentTransportListener? _listener;
    private ExternalAgentDiscoveryPublisher? _discovery;
    private Task? _acceptLoop;
    private bool _started;
    private bool _disposed;
    public ExternalAgentGatewayServer(
        ExternalAgentPairingStore pairingStore,
        ExternalAgentPaths paths,
        IStudioAutomationService automationService,
        string instanceId,
        string studioProductVersion,
        string solutionId,
        string? solutionDisplayName)
    {
        // Null arguments fail here before the pairing store subscription below is made, so a
        // failed construction leaves no event handler attached.
        _pairingStore = pairingStore ?? throw new ArgumentNullException(nameof(pairingStore));
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _automationService = automationService ?? throw new ArgumentNullException(nameof(automationService));
        // The instance ID must parse as a GUID; handshakes and requests are later compared against
        // it by exact ordinal match.
        if (!Guid.TryParse(instanceId, out _))
        {
            throw new ArgumentException("A valid opaque instance ID is required.", nameof(instanceId));
        }

        if (string.IsNullOrWhiteSpace(studioProductVersion))
        {
            throw new ArgumentException("The Studio product version is required.", nameof(studioProductVersion));
        }

        if (string.IsNullOrWhiteSpace(solutionId))
        {
            throw new ArgumentException("The solution ID is required.", nameof(solutionId));
        }

        InstanceId = instanceId;
        StudioProductVersion = studioProductVersion;
        SolutionId = solutionId;
        SolutionDisplayName = solutionDisplayName;
        // Lets revocation or token rotation in the pairing store drop live connections;
        // DisposeAsync removes this handler first.
        _pairingStore.Changed += OnPairingStoreChanged;
    }

    public string InstanceId { get; }
    public string StudioProductVersion { get; }
    public string SolutionId { get; }
    public string? SolutionDisplayName { get; }
    public int ConnectionCount => _connections.Count;
    internal string? EndpointKind => _listener?.EndpointKind;
    internal string? EndpointAddress => _listener?.EndpointAddress;
    public event EventHandler<ExternalAgentConnectionChangedEventArgs>? ConnectionChanged;
    public event EventHandler<ExternalAgentActivityEntry>? ActivityRecorded;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second call after success is a no-op, but a call after disposal throws instead.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            return;
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Listener and publisher are created before the publish call so the discovery record can
        // carry the listener's endpoint kind and address.
        _listener = ExternalAgentTransportListener.Create(_paths);
        _discovery = new ExternalAgentDiscoveryPublisher(_paths, InstanceId);
        try
        {
            await _discovery.PublishAsync(
                InstanceId,
                StudioProductVersion,
                _listener.EndpointKind,
                _listener.EndpointAddress,
                SolutionId,
                SolutionDisplayName,
                cancellationToken);
            // Set only after publishing succeeds, so a failed start leaves the server able to try
            // StartAsync again.
            _started = true;
            // Not awaited: the loop runs for the server's lifetime and is awaited only in
            // DisposeAsync.
            _acceptLoop = AcceptLoopAsync(_lifetime.Token);
        }
        catch
        {
            // Undoes the partial start and clears both fields so EndpointKind and EndpointAddress
            // read null and a later start creates fresh resources.
            await _discovery.DisposeAsync();
            await _listener.DisposeAsync();
            _discovery = null;
            _listener = null;
            throw;
        }
    }

    public async Task DisconnectClientAsync(
        string clientId,
        string code = "client_revoked",
        string message = "This external-agent connection was revoked.")
    {
        // Snapshot of matching connections; every connection the client holds is shut down in
        // parallel, and a client with none completes at once.
        var connections = _connections.Values
            .Where(connection => string.Equals(connection.ClientId, clientId, StringComparison.Ordinal))
            .ToArray();
        await Task.WhenAll(connections.Select(connection => connection.ShutdownAsync(code, message)));
    }

    public async Task DisconnectAllAsync(
        string code = "studio_disabled",
        string message = "External-agent access was disabled in Telsaren Studio.")
    {
        // The ToArray snapshot lets handlers remove themselves from the dictionary while the
        // shutdowns run.
        await Task.WhenAll(_connections.Values.ToArray()
            .Select(connection => connection.ShutdownAsync(code, message)));
    }

    private async Task AcceptLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Tracks a stream this loop still owns; the finally block disposes it only if
            // ownership was never handed to a connection handler.
            Stream? stream = null;
            try
            {
                try
                {
                    stream = await _listener!.AcceptAsync(cancellationToken);
                    // Called without awaiting so the loop can accept the next client while this
                    // one handshakes; the handler now owns and disposes the stream.
                    var connectionTask = HandleConnectionAsync(stream, cancellationToken);
                    lock (_taskGate)
                    {
                        _connectionTasks.Add(connectionTask);
                    }

                    // Removes the finished task from the tracked set whatever its outcome; it runs
                    // synchronously on completion and ignores cancellation so no entry is left
                    // behind.
                    _ = connectionTask.ContinueWith(
                        completed =>
                        {
                            lock (_taskGate)
                            {
                                _connectionTasks.Remove(completed);
                            }
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);
                    // Ownership has passed to HandleConnectionAsync, so the finally block must not
                    // dispose the stream.
                    stream = null;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation or a disposed listener during shutdown ends the loop normally;
                    // the same exceptions at other times fall through to the general handler.
                    break;
                }
                catch (ObjectDisposedException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch
                {
                    // Keep accepting other loopback clients; an individual accept failure
                    // must not disable Telsaren Studio's local automation endpoint.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // A short pause keeps a persistent accept failure from becoming a tight
                        // loop; if the token is cancelled during the delay, the resulting
                        // OperationCanceledException leaves the loop, and DisposeAsync absorbs it.
                        await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
                    }
                }
            }
            finally
            {
                if (stream is not null)
                {
                    await stream.DisposeAsync();
                }
            }
        }
    }

    private async Task HandleConnectionAsync(
        Stream stream,
        CancellationToken serverCancellation)
    {
        // The handler owns the stream from here and disposes it on every exit path, including
        // rejection and protocol errors.
        await using var ownedStream = stream;
        // Linked to the server lifetime, so server shutdown, ShutdownAsync and
        // ConnectionState.Cancel all stop this connection through one token.
        using var connectionLifetime = CancellationTokenSource.CreateLinkedTokenSource(serverCancellation);
        ConnectionState? state = null;
        var connectionSlotAcquired = false;
        try
        {
            // Wait(0) takes a slot only if one is free right now; a fifth concurrent connection is
            // turned away without waiting for a slot to free up.
            if (!_connectionSlots.Wait(0))
            {
                using var rejectionDeadline = CancellationTokenSource.CreateLinkedTokenSource(connectionLifetime.Token);
                rejectionDeadline.CancelAfter(HandshakeTimeout);
                // The over-limit client still gets a reply: its handshake is read and
                // shape-checked, but never authenticated, before a connection_limit rejection is
                // written.
                using var rejectedHandshake = await ExternalAgentGatewayMessageSerializer.ReadAsync(
                    stream,
                    rejectionDeadline.Token);
                if (rejectedHandshake is not null)
                {
                    // Only validates the shape; a malformed handshake throws and the connection
                    // closes without any rejection frame.
                    ParseHandshake(rejectedHandshake.RootElement);
                    await ExternalAgentGatewayMessageSerializer.WriteAsync(
                        stream,
                        CreateHandshakeRejection(
                            "connection_limit",
                            $"Telsaren Studio allows at most {MaximumConnections} external-agent connections per solution window."),
                        rejectionDeadline.Token);
                }

                // No slot was taken on this path, so the finally block releases nothing.
                return;
            }

            connectionSlotAcquired = true;
            ExternalAgentGatewayHandshake handshake;
            using (var handshakeDeadline = CancellationTokenSource.CreateLinkedTokenSource(
                connectionLifetime.Token))
            {
                // The five-second deadline covers reading the handshake and pairing-store
                // authentication, but not the receive loop, which uses connectionLifetime.Token.
                handshakeDeadline.CancelAfter(HandshakeTimeout);

                using var document = await ExternalAgentGatewayMessageSerializer.ReadAsync(
                    stream,
                    handshakeDeadline.Token);
                // A null document ends the connection without any reply frame.
                if (document is null)
                {
                    return;
                }

                handshake = ParseHandshake(document.RootElement);
                var validation = await ValidateHandshakeAsync(handshake, handshakeDeadline.Token);
                if (!validation.Accepted || validation.Client is null)
                {
                    // The rejection is written with no cancellation token so that a client whose
                    // handshake used up most of the deadline still learns why it was refused.
                    await ExternalAgentGatewayMessageSerializer.WriteAsync(
                        stream,
                        CreateHandshakeRejection(validation.Code!, validation.Message!),
                        CancellationToken.None);
                    return;
                }

                // A fresh GUID per connection is the dictionary key and is returned to the client
                // in the handshake result.
                var connectionId = Guid.NewGuid().ToString("D");
                state = new ConnectionState(connectionId, validation.Client, stream, connectionLifetime);
                // Registration happens before the success frame is sent, so a connection already
                // counts in ConnectionCount and can be reached by DisconnectClientAsync when the
                // client is told it is authenticated.
                if (!_connections.TryAdd(connectionId, state))
                {
                    return;
                }

                // Success frame fields: accepted, no code, protocol version 1, Automation API 1.2,
                // this product version and instance, the client's granted permissions and the new
                // connection ID.
                await state.WriteAsync(
                    new ExternalAgentGatewayHandshakeResult(
                        "handshakeResult",
                        true,
                        null,
                        "Authenticated.",
                        1,
                        "1.2",
                        StudioProductVersion,
                        InstanceId,
                        validation.Client.Permissions,
                        connectionId),
                    connectionLifetime.Token);
                // Raised only after the success frame is written; a matching disconnected event is
                // raised in the finally block.
                ConnectionChanged?.Invoke(
                    this,
                    new ExternalAgentConnectionChangedEventArgs(
                        validation.Client.ClientId,
                        validation.Client.DisplayName,
                        connectionId,
                        true));

                // Runs until the client closes the stream, sends a bad message or the connection
                // token is cancelled; request handlers keep running concurrently with it.
                await ReceiveLoopAsync(state, connectionLifetime.Token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ExternalAgentGatewayProtocolException)
        {
            // A malformed or unsupported gateway message is local to this connection.
        }
        catch (JsonException)
        {
        }
        catch (IOException)
        {
        }
        finally
        {
            if (state is not null)
            {
                // Removed before disposal so DisconnectAllAsync and DisconnectClientAsync can no
                // longer pick up a connection that is being torn down.
                _connections.TryRemove(state.ConnectionId, out _);
                // Waits for the connection's in-flight requests to finish before the disconnected
                // event fires.
                await state.DisposeAsync();
                ConnectionChanged?.Invoke(
                    this,
                    new ExternalAgentConnectionChangedEventArgs(
                        state.ClientId,
                        state.ClientDisplayName,
                        state.ConnectionId,
                        false));
            }
            if (connectionSlotAcquired)
            {
                // Frees the slot for the next client only for connections that took one, including
                // those rejected at handshake.
                _connectionSlots.Release();
            }
        }
    }

    private async Task ReceiveLoopAsync(
        ConnectionState state,
        CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // Each iteration reads one whole message; a null document ends the loop normally.
            using var document = await ExternalAgentGatewayMessageSerializer.ReadAsync(
                state.Stream,
                cancellationToken);
            if (document is null)
            {
                break;
            }

            var root = document.RootElement;
            // The type is read before any parsing so the dispatch can pick the matching field
            // whitelist.
            var type = GetRequiredString(root, "type", 40);
            switch (type)
            {
                case "request":
                    var request = ParseRequest(root);
                    // Starts the request without awaiting it, so one connection may have several
                    // requests in flight and can still send cancel messages for them.
                    state.StartRequest(
                        request.RequestId,
                        requestCancellation => ExecuteRequestAsync(
                            state,
                            request,
                            requestCancellation));
                    break;
                case "cancel":
                    EnsureOnlyProperties(root, "type", "requestId");
                    // An unknown or already finished request ID is ignored here, so a late cancel
                    // is harmless.
                    state.CancelRequest(GetRequiredString(root, "requestId", 100));
                    break;
                case "handshake":
                    // A repeat handshake and an unknown type both end the connection through the
                    // protocol exception caught in HandleConnectionAsync.
                    throw new ExternalAgentGatewayProtocolException(
                        "bridge_protocol_error",
                        "A gateway connection may authenticate only once.");
                default:
                    throw new ExternalAgentGatewayProtocolException(
                        "bridge_protocol_error",
                        "The external-agent gateway message type is not recognised.");
            }
        }
    }

    private async Task ExecuteRequestAsync(
        ConnectionState state,
        ExternalAgentGatewayRequest request,
        CancellationToken cancellationToken)
    {
        var execution = Stopwatch.StartNew();
        ExternalAgentToolPolicyEntry? policy = null;
        // Looked up again here only to mark the activity entry as mutating; an unknown tool leaves
        // policy null, which ExecuteRequestCoreAsync answers with unknown_operation.
        ExternalAgentToolPolicy.TryGet(request.ToolName, out policy);

        ExternalAgentGatewayResponse response;
        try
        {
            response = await ExecuteRequestCoreAsync(state, request, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Reached when the request's own token is cancelled by a cancel message or a
            // connection shutdown; deadline expiry is turned into timed_out inside
            // ExecuteRequestCoreAsync instead.
            response = FailureResponse(
                request.RequestId,
                "cancelled",
                "operation_cancelled",
                "The external-agent request was cancelled.");
        }
        catch (Exception exception)
        {
            // The client gets only this random reference, while exception details go to the local
            // trace under the same reference so the two can be matched.
            var diagnosticsReference = Guid.NewGuid().ToString("D");
            Trace.TraceError(
                "External-agent automation request failed unexpectedly. DiagnosticsReference: {0}. " +
                "RequestId: {1}. ToolName: {2}. ExceptionType: {3}. Message: {4}{5}{6}",
                diagnosticsReference,
                request.RequestId,
                request.ToolName,
                exception.GetType().FullName,
                exception.Message,
                Environment.NewLine,
                exception);
            response = FailureResponse(
                request.RequestId,
                "failed",
                "operation_failed",
                "Telsaren Studio could not complete the external-agent request. " +
                $"Record diagnostics reference {diagnosticsReference}; " +
                "the full local diagnostic trace was written for this incident.",
                diagnosticsReference);
        }

        execution.Stop();

        // A request counts as a mutation only when its tool policy mutates state and the response
        // reports success; failed or cancelled mutating requests are recorded with false.
        var mutated = policy?.MutatesState == true && response.Success;
        var targetName = GetSafeTargetDisplayName(request);
        ActivityRecorded?.Invoke(
            this,
            new ExternalAgentActivityEntry(
                DateTimeOffset.UtcNow,
                state.ClientDisplayName,
                request.ToolName,
                response.Status,
                response.Code,
                execution.Elapsed,
                mutated,
                targetName));

        try
        {
            // Written with no token so a response is still attempted after the request's token was
            // cancelled; the peer receives a cancelled or failed frame.
            await state.WriteAsync(response, CancellationToken.None);
            if (_discovery != null)
            {
                // Each response, including failures, touches the discovery record.
                await _discovery.TouchAsync(CancellationToken.None);
            }
        }
        catch
        {
            // If the response or touch fails, the whole connection is cancelled rather than
            // leaving a client waiting on a frame that was never sent.
            state.Cancel();
        }
    }

    private async Task<ExternalAgentGatewayResponse> ExecuteRequestCoreAsync(
        ConnectionState state,
        ExternalAgentGatewayRequest request,
        CancellationToken cancellationToken)
    {
        // Requests must name the same instance the handshake was checked against; a mismatch is
        // answered without invoking anything.
        if (!string.Equals(request.InstanceId, InstanceId, StringComparison.Ordinal))
        {
            return FailureResponse(
                request.RequestId,
                "not_found",
                "instance_not_found",
                "The selected Telsaren Studio instance is no longer available.");
        }

        // Tool name and operation ID must agree with the policy table, so a client cannot pair an
        // allowed tool name with a different Automation operation.
        if (!ExternalAgentToolPolicy.TryGet(request.ToolName, out var policy)
            || policy == null
            || !string.Equals(policy.OperationId, request.OperationId, StringComparison.Ordinal))
        {
            return FailureResponse(
                request.RequestId,
                "invalid_arguments",
                "unknown_operation",
                "The requested external-agent tool and Automation operation are not allowed.");
        }

        // Pairing is reloaded on every request, so revocation takes effect even for requests
        // already queued on a live connection.
        var client = await _pairingStore.GetAsync(state.ClientId, cancellationToken);
        if (client is null)
        {
            // A revoked client loses the whole connection after this response; the response is
            // still written because ExecuteRequestAsync writes with no token.
            state.Cancel();
            return FailureResponse(
                request.RequestId,
                "permission_denied",
                "client_revoked",
                "This external-agent client has been revoked in Telsaren Studio.");
        }

        // Permissions come from the freshly loaded pairing record, not the list sent in the
        // handshake result, so permission changes apply to the next request.
        if (!client.Permissions.Contains(policy.Permission, StringComparer.Ordinal))
        {
            return FailureResponse(
                request.RequestId,
                "permission_denied",
                "permission_denied",
                $"This tool requires the {policy.Permission} permission. Enable it in Telsaren Studio Settings.");
        }

        var now = DateTimeOffset.UtcNow;
        var effectiveDeadline = request.DeadlineUtc;
        // The client's deadline is capped by the tool's maximum duration: a deadline 60 seconds
        // away with a 30-second maximum runs for 30 seconds.
        var toolDeadline = now + policy.MaximumDuration;
        if (effectiveDeadline > toolDeadline)
        {
            effectiveDeadline = toolDeadline;
        }

        // A deadline at or before now is answered at once with deadline_exceeded, before parameter
        // validation or any locking.
        if (effectiveDeadline <= now)
        {
            return FailureResponse(
                request.RequestId,
                "timed_out",
                "deadline_exceeded",
                "The external-agent request deadline has already expired.");
        }

        using var execution = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires at the effective deadline, or earlier when the request or
        // connection is cancelled.
        execution.CancelAfter(effectiveDeadline - now);
        var executionToken = execution.Token;

        try
        {
            // Parameter shape and size checks run before the mutation gate, so invalid input never
            // waits behind another client's mutation.
            var validationFailure = ValidateParameters(policy, request.Parameters);
            if (validationFailure != null)
            {
                return FailureResponse(
                    request.RequestId,
                    "invalid_arguments",
                    "invalid_arguments",
                    validationFailure);
            }

            if (!AutomationOperations.TryGet(policy.OperationId, out var descriptor)
                || descriptor == null)
            {
                return FailureResponse(
                    request.RequestId,
                    "invalid_arguments",
                    "unknown_operation",
                    "The requested Automation operation is unavailable in this version of Telsaren Studio.");
            }

            var mutationLockAcquired = false;
            AutomationInvocationContext? automationContext = null;
            try
            {
                if (policy.MutatesState)
                {
                    // Waiting for the gate counts against the deadline; timing out here is
                    // reported as deadline_exceeded and leaves mutationLockAcquired false, so
                    // nothing is released.
                    await _mutationGate.WaitAsync(executionToken);
                    mutationLockAcquired = true;
                }
                // The client's display name is stripped of control characters and cut to 80
                // characters before it enters the Automation context.
                automationContext = AutomationInvocationContext.ForExternalAgent(
                    SanitiseContextText(client.DisplayName, 80),
                    policy.ToolName,
                    request.RequestId);
                var invoker = new AutomationOperationInvoker(_automationService, automationContext);

                var invocation = await invoker.InvokeAsync(
                    policy.OperationId,
                    request.Parameters,
                    ImmutableHashSet.Create(StringComparer.Ordinal, descriptor.RequiredCapability),
                    effectiveDeadline,
                    executionToken);

                // Success is derived from the invocation status string; a failed status gets a
                // fresh correlation ID, while other non-success statuses carry none.
                return new ExternalAgentGatewayResponse(
                    "response",
                    request.RequestId,
                    InstanceId,
                    string.Equals(invocation.Status, "success", StringComparison.Ordinal),
                    invocation.Status,
                    invocation.Code,
                    invocation.Message,
                    invocation.Result,
                    invocation.CurrentSolutionRevision,
                    invocation.CurrentDocumentVersion,
                    string.Equals(invocation.Status, "failed", StringComparison.Ordinal)
                        ? Guid.NewGuid().ToString("D")
                        : null);
            }
            finally
            {
                try
                {
                    if (automationContext is not null)
                    {
                        // Completion is reported for every created context, success or not, and
                        // with no token so it still runs after a deadline.
                        await _automationService.CompleteInvocationAsync(automationContext, CancellationToken.None);
                    }
                }
                finally
                {
                    // The nested finally releases the mutation gate even when completion reporting
                    // throws, so one failure cannot block every later mutation.
                    if (mutationLockAcquired)
                    {
                        _mutationGate.Release();
                    }
                }
            }
        }
        catch (OperationCanceledException) when (execution.IsCancellationRequested
            && !cancellationToken.IsCancellationRequested)
        {
            return FailureResponse(
                request.RequestId,
                "timed_out",
                "deadline_exceeded",
                "Telsaren Studio did not complete the external-agent request before its deadline.");
        }
    }

    private static string? ValidateParameters(
        ExternalAgentToolPolicyEntry policy,
        JsonElement parameters)
    {
        // Every tool needs an object; only the three operations below get typed checks, and the
        // others pass with this check alone.
        if (parameters.ValueKind != JsonValueKind.Object)
        {
            return "Tool parameters must be a JSON object.";
        }

        try
        {
            if (string.Equals(policy.OperationId, "source.create", StringComparison.Ordinal))
            {
                var typed = JsonSerializer.Deserialize<SourceCreateParameters>(
                    parameters,
                    AutomationJson.Options);
                // A null payload or a kind outside AllowedSourceKinds is rejected; Text is
                // optional here, unlike document.replace-text.
                if (typed is null || !AllowedSourceKinds.Contains(typed.Kind))
                {
                    return "The source kind must be class, module, interface, or enum.";
                }

                // The limit is counted in UTF-8 bytes, 1,048,576, not characters, so a string of
                // multi-byte characters hits it with fewer characters.
                if (typed.Text is not null
                    && Encoding.UTF8.GetByteCount(typed.Text) > 1_024 * 1_024)
                {
                    return "Source text exceeds the 1 MiB UTF-8 limit.";
                }
            }
            else if (string.Equals(
                policy.OperationId,
                "document.replace-text",
                StringComparison.Ordinal))
            {
                var typed = JsonSerializer.Deserialize<DocumentReplaceTextParameters>(
                    parameters,
                    AutomationJson.Options);
                if (typed is null || typed.Text is null)
                {
                    return "The text field is required.";
                }

                if (Encoding.UTF8.GetByteCount(typed.Text) > 1_024 * 1_024)
                {
                    return "Source text exceeds the 1 MiB UTF-8 limit.";
                }
            }
            else if (string.Equals(
                policy.OperationId,
                "document.apply-edits",
                StringComparison.Ordinal))
            {
                var typed = JsonSerializer.Deserialize<DocumentApplyEditsParameters>(
                    parameters,
                    AutomationJson.Options);
                // Edit count must be from 1 to 100 inclusive; zero edits fail the same way as 101.
                if (typed is null || typed.Edits.Length is < 1 or > 100)
                {
                    return "The edits field must contain between 1 and 100 edits.";
                }

                // The limit applies to the summed bytes of all replacement texts, so 100 edits of
                // 20,000 bytes each, 2,000,000 in total, are rejected even though each is small.
                if (typed.Edits.Sum(edit => Encoding.UTF8.GetByteCount(edit.NewText)) > 1_024 * 1_024)
                {
                    return "Replacement source text exceeds the 1 MiB UTF-8 limit.";
                }
            }
        }
        catch (JsonException)
        {
            // Deserialisation failures become an invalid_arguments message instead of ending the
            // connection.
            return "Tool parameters do not match the required shape.";
        }

        return null;
    }

    private async Task<HandshakeValidation> ValidateHandshakeAsync(
        ExternalAgentGatewayHandshake handshake,
        CancellationToken cancellationToken)
    {
        // Authentication is checked before any version field, so an unauthenticated client learns
        // nothing about version compatibility.
        var authentication = await _pairingStore.AuthenticateAsync(
            handshake.ClientId,
            handshake.Token,
            cancellationToken);
        if (!authentication.Accepted)
        {
            return HandshakeValidation.Reject(authentication.Code!, authentication.Message!);
        }

        // Only wire protocol 1 is accepted.
        if (handshake.ProtocolVersion != 1)
        {
            return HandshakeValidation.Reject(
                "bridge_protocol_error",
                $"Gateway protocol {handshake.ProtocolVersion} is not supported; installed protocol is 1.");
        }

        if (!string.Equals(handshake.InstanceId, InstanceId, StringComparison.Ordinal))
        {
            return HandshakeValidation.Reject(
                "instance_not_found",
                "The selected Telsaren Studio instance is no longer available.");
        }

        // The companion's product version must equal this Studio version exactly, by ordinal
        // comparison.
        if (!string.Equals(
            handshake.BridgeProductVersion,
            StudioProductVersion,
            StringComparison.Ordinal))
        {
            return HandshakeValidation.Reject(
                "unsupported_api",
                $"The MCP companion version {handshake.BridgeProductVersion} does not match Telsaren Studio {StudioProductVersion}.");
        }

        if (!IsCompatibleAutomationApi(
            handshake.MinimumAutomationApiVersion,
            handshake.TargetAutomationApiVersion))
        {
            return HandshakeValidation.Reject(
                "unsupported_api",
                "The MCP companion requires an unsupported Automation API; installed API is 1.2.");
        }

        return HandshakeValidation.Accept(authentication.Client!);
    }

    private static bool IsCompatibleAutomationApi(string minimumText, string targetText)
    {
        // Accepts when minimum <= target, installed 1.2 >= minimum and the target major equals 1:
        // minimum 1.0 with target 1.5 passes, minimum 1.3 fails because 1.2 < 1.3, and target 2.0
        // fails on the major version.
        return Version.TryParse(minimumText, out var minimum)
            && Version.TryParse(targetText, out var target)
            && Version.TryParse("1.2", out var installed)
            && minimum <= target
            && installed >= minimum
            // The versioning policy allows only backward-compatible additions
            // within an Automation API major version.
            && installed.Major == target.Major;
    }

    private ExternalAgentGatewayHandshakeResult CreateHandshakeRejection(string code, string message)
    {
        // A rejection frame carries only the code and message; version, instance and permission
        // fields are emptied so nothing about this instance is disclosed.
        return new ExternalAgentGatewayHandshakeResult(
            "handshakeResult",
            false,
            code,
            message,
            0,
            string.Empty,
            string.Empty,
            string.Empty,
            ImmutableArray<string>.Empty,
            null);
    }

    /// <summary>
    /// Builds a non-success frame with no result or revision data; correlationId is set only for
    /// unexpected failures.
    /// </summary>
    private ExternalAgentGatewayResponse FailureResponse(
        string requestId,
        string status,
        string code,
        string message,
        string? correlationId = null)
    {
        return new ExternalAgentGatewayResponse(
            "response",
            requestId,
            InstanceId,
            false,
            status,
            code,
            message,
            null,
            null,
            null,
            correlationId);
    }

    private static ExternalAgentGatewayHandshake ParseHandshake(JsonElement root)
    {
        // Any field outside this list makes the handshake invalid, and a non-object root is
        // rejected before deserialisation.
        EnsureOnlyProperties(
            root,
            "type",
            "protocolVersion",
            "minimumAutomationApiVersion",
            "targetAutomationApiVersion",
            "bridgeProductVersion",
            "clientId",
            "token",
            "instanceId");
        var result = JsonSerializer.Deserialize<ExternalAgentGatewayHandshake>(
            root,
            AutomationJson.Options)
            ?? throw new JsonException("A gateway handshake is required.");
        // Client and instance IDs must parse as GUIDs, the token must be 1 to 256 characters, and
        // version strings must be non-blank, bounded and free of control characters; any failure
        // throws and closes the connection without a reply.
        if (!string.Equals(result.Type, "handshake", StringComparison.Ordinal)
            || !Guid.TryParse(result.ClientId, out _)
            || result.ClientId.Length > 100
            || string.IsNullOrEmpty(result.Token)
            || result.Token.Length > 256
            || !Guid.TryParse(result.InstanceId, out _)
            || result.InstanceId.Length > 100
            || !IsBoundedWireText(result.MinimumAutomationApiVersion, 40)
            || !IsBoundedWireText(result.TargetAutomationApiVersion, 40)
            || !IsBoundedWireText(result.BridgeProductVersion, 100))
        {
            throw new JsonException("The gateway handshake is incomplete.");
        }

        return result;
    }

    private static ExternalAgentGatewayRequest ParseRequest(JsonElement root)
    {
        // Requests may carry only these fields; parameters are validated later per tool in
        // ValidateParameters.
        EnsureOnlyProperties(
            root,
            "type",
            "requestId",
            "instanceId",
            "toolName",
            "operationId",
            "deadlineUtc",
            "parameters",
            "claimedCapabilities");
        var result = JsonSerializer.Deserialize<ExternalAgentGatewayRequest>(
            root,
            AutomationJson.Options)
            ?? throw new JsonException("A gateway request is required.");
        // Identity fields must be non-blank and at most 100 characters; a failure throws and ends
        // the connection, since there is no valid request ID to answer.
        if (string.IsNullOrWhiteSpace(result.RequestId)
            || result.RequestId.Length > 100
            || string.IsNullOrWhiteSpace(result.ToolName)
            || result.ToolName.Length > 100
            || string.IsNullOrWhiteSpace(result.OperationId)
            || result.OperationId.Length > 100
            || string.IsNullOrWhiteSpace(result.InstanceId)
            || result.InstanceId.Length > 100)
        {
            throw new JsonException("The gateway request identity is invalid.");
        }

        return result;
    }

    /// <summary>
    /// Rejects null, blank, too long or control-character text; for example "1.2\n" fails on the
    /// newline.
    /// </summary>
    private static bool IsBoundedWireText(string? value, int maximumLength)
    {
        return !string.IsNullOrWhiteSpace(value)
            && value.Length <= maximumLength
            && !value.Any(char.IsControl);
    }

    private static void EnsureOnlyProperties(JsonElement element, params string[] allowed)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The gateway message must be a JSON object.");
        }

        // Field names are matched case-sensitively.
        var permitted = allowed.ToHashSet(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            if (!permitted.Contains(property.Name))
            {
                throw new JsonException($"Unknown gateway field '{property.Name}'.");
            }
        }
    }

    private static string GetRequiredString(
        JsonElement element,
        string name,
        int maximumLength)
    {
        // The property must exist, be a JSON string, not be blank and fit the length limit; a
        // number where a string is expected fails as well.
        if (!element.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(property.GetString())
            || property.GetString()!.Length > maximumLength)
        {
            throw new JsonException($"Gateway field '{name}' is invalid.");
        }

        return property.GetString()!;
    }

    private static string SanitiseContextText(string value, int maximumLength)
    {
        // Control characters are removed before truncation and the result trimmed: "\tBot\n"
        // becomes "Bot", and text made only of control characters or spaces becomes "External
        // Client".
        var sanitised = new string(value.Where(character => !char.IsControl(character))
            .Take(maximumLength)
            .ToArray()).Trim();
        return sanitised.Length == 0 ? "External Client" : sanitised;
    }

    private static string? GetSafeTargetDisplayName(ExternalAgentGatewayRequest request)
    {
        // Only these two tools expose a target name for the activity log; every other tool records
        // no target.
        var propertyName = request.ToolName switch
        {
            "telsaren_source_create" => "name",
            "telsaren_source_rename" => "newName",
            _ => null
        };
        if (propertyName == null
            || request.Parameters.ValueKind != JsonValueKind.Object
            || !request.Parameters.TryGetProperty(propertyName, out var property)
            || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        var rawName = property.GetString();
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return null;
        }

        // The name taken from the client's parameters is sanitised the same way as display names
        // before it reaches the activity entry.
        return SanitiseContextText(rawName, 80);
    }

    private void OnPairingStoreChanged(object? sender, ExternalAgentPairingChangedEventArgs e)
    {
        // Rotation also disconnects, because live connections were authenticated with the old
        // token; other change kinds leave connections alone.
        if (e.Kind is ExternalAgentPairingChangeKind.Revoked or ExternalAgentPairingChangeKind.Rotated)
        {
            // Not awaited, so the pairing store's event raise does not block on shutdown frames
            // being written.
            _ = DisconnectClientAsync(e.ClientId);
        }
    }

    public void BeginShutdown()
    {
        // Idempotent: the cancellation state of the lifetime source marks whether shutdown has
        // already begun.
        if (_lifetime.IsCancellationRequested)
        {
            return;
        }

        // Cancelling first stops the accept loop and every linked connection token before the
        // listener and discovery record are disposed.
        _lifetime.Cancel();
        _ = _listener?.DisposeAsync();
        _ = _discovery?.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unsubscribing first stops a pairing change from starting new disconnects while the
        // server is being torn down.
        _pairingStore.Changed -= OnPairingStoreChanged;
        BeginShutdown();
        // Sends each connection a gateway_unavailable shutdown frame; connections already
        // cancelled by BeginShutdown may not receive it.
        await DisconnectAllAsync(
            "gateway_unavailable",
            "The Telsaren Studio solution window is closing.");

        if (_listener is not null)
        {
            await _listener.DisposeAsync();
        }

        if (_acceptLoop is not null)
        {
            try
            {
                // The accept loop can end with an OperationCanceledException from its back-off
                // delay, which counts as a normal stop.
                await _acceptLoop;
            }
            catch (OperationCanceledException)
            {
            }
        }

        Task[] connectionTasks;
        lock (_taskGate)
        {
            // The set is copied under the lock because finishing tasks remove themselves from it
            // concurrently.
            connectionTasks = [.. _connectionTasks];
        }
        if (connectionTasks.Length > 0)
        {
            // Connection tasks release connection slots in their finally blocks, so they must
            // complete before the semaphores are disposed below.
            await Task.WhenAll(connectionTasks);
        }

        if (_discovery is not null)
        {
            await _discovery.DisposeAsync();
        }

        _mutationGate.Dispose();
        _connectionSlots.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// Carries either the authenticated client or a rejection code and message;
    /// HandleConnectionAsync uses Client only when Accepted is true.
    /// </summary>
    private sealed record HandshakeValidation(
        bool Accepted,
        ExternalAgentClient? Client,
        string? Code,
        string? Message)
    {
        public static HandshakeValidation Accept(ExternalAgentClient client)
            => new(true, client, null, "Authenticated.");

        public static HandshakeValidation Reject(string code, string message)
            => new(false, null, code, message);
    }

    private sealed class ConnectionState : IAsyncDisposable
    {
        /// <summary>
        /// The connection-level linked source shared with HandleConnectionAsync; cancelling it ends
        /// the receive loop and every request's linked token.
        /// </summary>
        private readonly CancellationTokenSource _lifetime;
        /// <summary>
        /// 0 or 1 flags switched with Interlocked so concurrent ShutdownAsync and DisposeAsync
        /// calls each run their main body only once.
        /// </summary>
        private int _shutdownStarted;
        private int _disposeStarted;
        /// <summary>
        /// Serialises frame writes, because concurrent requests and a shutdown notice may try to
        /// write on the one stream together.
        /// </summary>
        private readonly SemaphoreSlim _writeGate = new(1, 1);
        /// <summary>
        /// Maps each in-flight request ID to its own cancellation source so cancel messages can
        /// target a single request.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _requests =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Tracks running request tasks so DisposeAsync can wait for their final response writes
        /// before disposing the write gate.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _requestTasks =
            new(StringComparer.Ordinal);

        public ConnectionState(
            string connectionId,
            ExternalAgentClient client,
            Stream stream,
            CancellationTokenSource lifetime)
        {
            ConnectionId = connectionId;
            ClientId = client.ClientId;
            ClientDisplayName = client.DisplayName;
            Stream = stream;
            _lifetime = lifetime;
        }

        public string ConnectionId { get; }
        public string ClientId { get; }
        public string ClientDisplayName { get; }
        public Stream Stream { get; }

        public void StartRequest(
            string requestId,
            Func<CancellationToken, Task> execute)
        {
            // Reusing the ID of a request still running throws, and that ends the whole connection
            // in HandleConnectionAsync; IDs of finished requests may be reused.
            if (_requests.ContainsKey(requestId))
            {
                throw new JsonException("The gateway request ID is already in flight.");
            }

            // Each request is cancelled by its own cancel message or by the connection's lifetime.
            var requestCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                _lifetime.Token);
            if (!_requests.TryAdd(requestId, requestCancellation))
            {
                requestCancellation.Dispose();
                throw new JsonException("The gateway request ID is already in flight.");
            }
            // The task is stored after it starts; if it has already completed, its finally block
            // ran before this store, so the entry is removed again below.
            var requestTask = RunRequestAsync(requestId, requestCancellation, execute);
            _requestTasks[requestId] = requestTask;
            if (requestTask.IsCompleted)
            {
                _requestTasks.TryRemove(requestId, out _);
            }
        }

        private async Task RunRequestAsync(
            string requestId,
            CancellationTokenSource requestCancellation,
            Func<CancellationToken, Task> execute)
        {
            try
            {
                await execute(requestCancellation.Token);
            }
            finally
            {
                // Removes the request from both maps and disposes its source however execute ends,
                // which frees the ID for reuse.
                _requests.TryRemove(requestId, out _);
                _requestTasks.TryRemove(requestId, out _);
                requestCancellation.Dispose();
            }
        }

        public void CancelRequest(string requestId)
        {
            if (_requests.TryGetValue(requestId, out var cancellation))
            {
                cancellation.Cancel();
            }
        }

        public void Cancel()
        {
            TryCancel();
        }

        public async Task WriteAsync<T>(T message, CancellationToken cancellationToken)
        {
            await _writeGate.WaitAsync(cancellationToken);
            try
            {
                await ExternalAgentGatewayMessageSerializer.WriteAsync(
                    Stream,
                    message,
                    cancellationToken);
            }
            finally
            {
                _writeGate.Release();
            }
        }

        public async Task ShutdownAsync(string code, string message)
        {
            // A connection already disposing or shutting down is only cancelled again; the
            // shutdown frame is sent at most once.
            if (Volatile.Read(ref _disposeStarted) != 0
                || Interlocked.Exchange(ref _shutdownStarted, 1) != 0)
            {
                TryCancel();
                return;
            }

            try
            {
                try
                {
                    // The shutdown notice gets at most two seconds, including the wait for the
                    // write gate, so an unresponsive peer cannot stall DisconnectAllAsync.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await WriteAsync(
                        new ExternalAgentGatewayShutdown("shutdown", code, message),
                        timeout.Token);
                }
                catch
                {
                    // Disconnection is authoritative even when the peer cannot receive
                    // the final notification.
                }
            }
            finally
            {
                // Cancelling then disposing the stream ends the receive loop even when its read is
                // blocked waiting for data.
                TryCancel();
                try
                {
                    await Stream.DisposeAsync();
                }
                catch
                {
                    // The receive loop may still own the underlying transport's disposal.
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Only the first call runs; HandleConnectionAsync calls this once the receive loop has
            // ended.
            if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
            {
                return;
            }

            // Cancels first so in-flight requests stop, then waits for them, letting their final
            // response writes finish before the write gate is disposed.
            TryCancel();
            var inFlight = _requestTasks.Values.ToArray();
            if (inFlight.Length > 0)
            {
                try
                {
                    await Task.WhenAll(inFlight);
                }
                catch
                {
                    // Request failures have already been converted to response frames.
                }
            }
            // Any sources still in the map after the wait are disposed; normally each request has
            // already removed and disposed its own.
            foreach (var request in _requests.Values)
            {
                request.Dispose();
            }

            _requests.Clear();
            _writeGate.Dispose();
            // Disposes the connection lifetime source that HandleConnectionAsync also disposes
            // through its using declaration; TryCancel tolerates a disposed source.
            _lifetime.Dispose();
        }

        private void TryCancel()
        {
            try
            {
                // A connection whose source is already disposed counts as cancelled, so late
                // Cancel or ShutdownAsync calls do not throw.
                _lifetime.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
