/*
 * Commands go out through Send, which writes each message to the transport's stream under a lock,
 * and come back through a single reader loop that Dispatch turns into events or into replies for
 * awaiting callers. WaitForConnectionAsync must run first: until the transport is connected, Send
 * drops every command. Request methods register a completion source under a fresh request id
 * before sending, and the reader completes it when a reply with that id arrives. Dispose cancels
 * outstanding requests, and a closed connection faults them, so no awaiting caller waits after the
 * session ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telsaren.DebugProtocol;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

/// <summary>
/// The Studio's end of a debug connection to a running app: it sends the debugger commands and
/// turns the app's events into the session events. Without a transport it listens on a loopback
/// port (ConnectionInfo) for the launched app to connect.
/// </summary>
public sealed class RemoteDebugSession : IDebugSession, IDebugOutputSession
{
    /// <summary>
    /// Owned by the session: Dispose disposes it, which also ends the reader loop.
    /// </summary>
    private readonly IDebugTransport _transport;
    /// <summary>
    /// Keeps messages sent from different threads from interleaving their bytes on the stream.
    /// </summary>
    private readonly object _writeLock = new();
    /// <summary>
    /// Keyed by request id. RequestAsync adds and removes entries, and the reader thread completes
    /// them, so the map is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<DebugMessage>> _pending = new();
    /// <summary>
    /// Incremented atomically before use, so the first request id is 1.
    /// </summary>
    private int _nextRequestId;
    /// <summary>
    /// 0 until the reader starts, then 1; swapped atomically so repeated connection calls start
    /// only one reader.
    /// </summary>
    private int _readerStarted;
    private bool _disposed;

    /// <summary>
    /// With no transport given, the session is a TCP server waiting for the app to connect.
    /// </summary>
    public RemoteDebugSession() : this(new TcpServerTransport())
    {
    }

    public RemoteDebugSession(IDebugTransport transport)
    {
        // Every member uses the transport, so a null one is rejected here rather than failing
        // later.
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    /// <summary>Where the app connects to, for a listening session; empty otherwise.</summary>
    public string ConnectionInfo => _transport is IDebugTransportServer server ? server.ConnectionInfo : "";

    /// <summary>
    /// Set by a TerminatedEvent, by the reader loop ending, or by Dispose.
    /// </summary>
    public bool IsTerminated { get; private set; }

    /// <summary>The error the app reported when it ended, if any.</summary>
    public string? LastTerminationError { get; private set; }

    /// <summary>The last runtime exception the app reported, as "file:line: message".</summary>
    public string? LastRuntimeError { get; private set; }

    /// <summary>The last runtime exception the app reported.</summary>
    public RuntimeExceptionSnapshot? LastException { get; private set; }

    /// <summary>
    /// These events are raised from Dispatch on the reader thread, not on the caller's thread.
    /// </summary>
    public event Action<DebugPauseSnapshot>? Paused;
    public event Action? Resumed;
    public event Action<int, List<LocalVariableEntry>>? LocalsReceived;
    public event Action<string, bool>? OutputReceived;
    /// <summary>
    /// The exit code is -1 when the connection closed without the app reporting its end.
    /// </summary>
    public event Action<int, string?>? Terminated;
    public event Action<string>? ProfileCompleted;
    public event Action<RuntimeExceptionSnapshot>? RuntimeErrorReported;

    /// <summary>Raised when the user asks the run to stop; whoever runs the app decides how.</summary>
    public event Action? StopRequested;

    /// <summary>
    /// Sends nothing to the app itself; Stop is the method that sends the stop command.
    /// </summary>
    public void RequestStop() => StopRequested?.Invoke();

    /// <summary>Waits for (or makes) the connection, then starts reading the app's events.</summary>
    public async Task WaitForConnectionAsync(CancellationToken ct)
    {
        // An already connected transport skips straight to starting the reader.
        if (!_transport.IsConnected)
        {
            // A server transport waits for the app to connect; a client transport connects
            // synchronously.
            if (_transport is IDebugTransportServer server)
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
            else if (_transport is IDebugTransportClient client)
                client.Connect();
        }
        if (Interlocked.Exchange(ref _readerStarted, 1) == 0)
            _ = Task.Factory.StartNew(ReadLoop, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// These commands expect no reply; while the app is not connected they are silently dropped.
    /// </summary>
    public void Continue() => Send(new ContinueCommand());
    public void StepOver() => Send(new StepOverCommand());
    public void StepInto() => Send(new StepIntoCommand());
    public void StepOut() => Send(new StepOutCommand());
    public void Pause() => Send(new PauseCommand());
    public void Stop() => Send(new StopCommand());

    public void SetRunToCursor(string file, int line) => Send(new RunToCursorCommand { File = file, Line = line });

    /// <summary>
    /// Only each breakpoint's file, line and condition reach the app.
    /// </summary>
    public void SyncBreakpoints(IReadOnlyDictionary<(string file, int line), BreakpointInfo> breakpoints, bool breakOnException) =>
        Send(new SetBreakpointsCommand
        {
            Breakpoints = breakpoints.Select(pair => new BreakpointSpec
            {
                File = pair.Key.file,
                Line = pair.Key.line,
                Condition = pair.Value.Condition
            }).ToList(),
            BreakOnException = breakOnException
        });

    public void SyncWatchpoints(IReadOnlyList<WatchpointSpec> watchpoints) =>
        Send(new SetWatchpointsCommand { Watchpoints = watchpoints.ToList() });

    public void RequestLocals(int frameIndex) => Send(new GetLocalsCommand { FrameIndex = frameIndex });

    /// <summary>
    /// The id is both the pending key and the command's RequestId, so Dispatch can route the reply
    /// back to this call.
    /// </summary>
    public async Task<IReadOnlyList<LocalVariableEntry>> GetVariableRangeAsync(int variablesReference, int start, int count, string? expressionPath)
    {
        var id = NextRequestId();
        var reply = (VariableRangeResponseEvent)await RequestAsync(id, new GetVariableRangeCommand
        {
            RequestId = id,
            VariablesReference = variablesReference,
            Start = start,
            Count = count,
            ExpressionPath = expressionPath
        }).ConfigureAwait(false);
        // A failed read throws, so the caller sees the app's error message.
        if (!reply.Success)
            throw new InvalidOperationException(reply.Error ?? "The debugger could not read the variables.");
        return reply.Children.Select(ToEntry).ToList();
    }

    public async Task<LocalVariableEntry> EvaluateExpressionAsync(string displayName, string expression, int frameIndex)
    {
        var id = NextRequestId();
        var reply = (ComputedPropertyValueEvent)await RequestAsync(id, new EvaluateComputedPropertyCommand
        {
            RequestId = id,
            FrameIndex = frameIndex,
            Expression = expression,
            DisplayName = displayName
        }).ConfigureAwait(false);
        // A failed evaluation returns an entry instead of throwing, with the error text in the
        // value slot and an empty type.
        if (!reply.Success || reply.Variable is null)
            return new LocalVariableEntry(displayName, "", reply.Error ?? "The expression could not be evaluated.");
        // The entry shows the name the user gave the expression, not the name the app chose.
        reply.Variable.Name = displayName;
        return ToEntry(reply.Variable);
    }

    public async Task<IReadOnlyList<WatchExpressionEvaluation>> EvaluateWatchesAsync(IReadOnlyList<WatchExpressionSpec> watches, int frameIndex)
    {
        var id = NextRequestId();
        var reply = (WatchExpressionValuesEvent)await RequestAsync(id, new EvaluateWatchExpressionsCommand
        {
            RequestId = id,
            FrameIndex = frameIndex,
            Watches = watches.ToList()
        }).ConfigureAwait(false);
        // Each watch keeps its own status and error, so one failing watch does not fail the
        // others.
        return reply.Results.Select(result => new WatchExpressionEvaluation
        {
            Id = result.Id,
            Status = result.Status,
            Variable = result.Variable is null ? null : ToEntry(result.Variable),
            Error = result.Error
        }).ToList();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Set before the transport is disposed, so the reader's exception filter swallows the
        // resulting error and its finally block does not raise Terminated.
        _disposed = true;
        // A disposed session is over: the next run asks for a fresh one.
        IsTerminated = true;
        _transport.Dispose();
        // Awaiting callers get a cancellation; the reader's later TrySetException has no effect on
        // these.
        foreach (var pending in _pending.Values)
            pending.TrySetCanceled();
    }

    private int NextRequestId() => Interlocked.Increment(ref _nextRequestId);

    private async Task<DebugMessage> RequestAsync(int requestId, DebugMessage command)
    {
        // Continuations run asynchronously so that awaiting code does not run inside Dispatch and
        // stall the reader thread.
        var reply = new TaskCompletionSource<DebugMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so a reply that arrives at once still finds its entry.
        _pending[requestId] = reply;
        try
        {
            Send(command);
            return await reply.Task.ConfigureAwait(false);
        }
        finally
        {
            // Removed whether the request completed, failed or was cancelled, so the map does not
            // keep finished requests.
            _pending.TryRemove(requestId, out _);
        }
    }

    private void Send(DebugMessage message)
    {
        // Commands before the app connects, or after it has gone, have nowhere to go.
        if (_disposed || !_transport.IsConnected)
            return;
        lock (_writeLock)
            DebugProtocolSerializer.WriteMessage(_transport.Stream, message);
    }

    private void ReadLoop()
    {
        try
        {
            // A null message means the stream ended, which ends the loop.
            while (!_disposed && DebugProtocolSerializer.ReadMessage(_transport.Stream) is { } message)
                Dispatch(message);
        }
        catch (Exception) when (_disposed || !_transport.IsConnected)
        {
            // The connection closed under the reader.
        }
        catch (System.IO.IOException)
        {
        }
        finally
        {
            // Callers still awaiting replies fail instead of waiting for replies that cannot come.
            foreach (var pending in _pending.Values)
                pending.TrySetException(new InvalidOperationException("The debug connection closed."));
            // An app that drops the connection without reporting its end still ends the session.
            if (!IsTerminated && !_disposed)
            {
                IsTerminated = true;
                // LastTerminationError is whatever an earlier TerminatedEvent left, usually null
                // here.
                Terminated?.Invoke(-1, LastTerminationError);
            }
        }
    }

    private void Dispatch(DebugMessage message)
    {
        switch (message)
        {
            case PausedEvent paused:
                Paused?.Invoke(new DebugPauseSnapshot(paused));
                break;
            case ResumedEvent:
                Resumed?.Invoke();
                break;
            case OutputEvent output:
                OutputReceived?.Invoke(output.Text, output.IsError);
                break;
            case ExceptionEvent exception:
                // Both properties are set before the event is raised, so handlers can read either
                // one.
                LastException = new RuntimeExceptionSnapshot(exception.Message, exception.File, exception.Line, exception.Column);
                LastRuntimeError = $"{exception.File}:{exception.Line}: {exception.Message}";
                RuntimeErrorReported?.Invoke(LastException);
                break;
            case TerminatedEvent terminated:
                // Setting this first stops the reader's finally block from raising Terminated a
                // second time.
                IsTerminated = true;
                LastTerminationError = terminated.Error;
                Terminated?.Invoke(terminated.ExitCode, terminated.Error);
                break;
            case LocalsResponseEvent locals:
                LocalsReceived?.Invoke(locals.FrameIndex, locals.Locals.Select(ToEntry).ToList());
                break;
            case ProfileCompletedEvent profile:
                ProfileCompleted?.Invoke(profile.ReportJson);
                break;
            // Replies only complete the request waiting on their id; the caller, not Dispatch,
            // casts them to their reply type.
            case VariableRangeResponseEvent range:
                Complete(range.RequestId, range);
                break;
            case ComputedPropertyValueEvent computed:
                Complete(computed.RequestId, computed);
                break;
            case WatchExpressionValuesEvent watches:
                Complete(watches.RequestId, watches);
                break;
        }
    }

    private void Complete(int requestId, DebugMessage reply)
    {
        // A reply whose request is already gone, because it was cancelled or timed out, is
        // dropped.
        if (_pending.TryGetValue(requestId, out var pending))
            pending.TrySetResult(reply);
    }

    /// <summary>A variable with children the app has not sent yet loads them on first expansion.</summary>
    private static LocalVariableEntry ToEntry(DebugVariable variable) =>
        new(variable.Name, variable.Type, variable.Value,
            variable.Children?.Select(ToEntry),
            isString: string.Equals(variable.Type, "String", StringComparison.OrdinalIgnoreCase),
            expressionPath: variable.ExpressionPath,
            variablesReference: variable.VariablesReference,
            rangeCount: variable.ChildCount,
            isLazy: variable.HasChildren && variable.Children is null && variable.VariablesReference != 0);
}
