/*
 * Lets a remote debug client control a running VM and any worker targets over a message transport.
 * A background reader thread takes each incoming message and either hands it to a worker target or
 * places it on a command queue. The VM thread drains that queue at sequence points and idle ticks,
 * and pauses on breakpoints, run-to-cursor targets, watchpoints, step requests or pause requests.
 * While paused it sends a snapshot of the stack and variables, then answers inspection commands
 * until a resume command sets the pause gate again. Stop is one-way: stop commands, write
 * failures, the reader's exit and disposal all set it.
 */
using Telsaren.Compiler;
using Telsaren.DebugProtocol;
using Telsaren.WorkerProtocol;
using System.Collections.Concurrent;

namespace Telsaren.VM.Debugging;

/// <summary>
/// Debugger implementation that communicates with a remote DAP client
/// via a message transport.
/// </summary>
public class RemoteDebugger : IDebugger, IExecutionDebugger, IDisposable
{
    /// <summary>
    /// Adapts a stream-based transport to the message transport: each read and write runs
    /// DebugProtocolSerializer against the inner stream, and disposing this wrapper disposes the
    /// inner transport.
    /// </summary>
    private sealed class StreamDebugMessageTransport(IDebugTransport inner) : IDebugMessageTransport, IDisposable
    {
        public bool IsConnected => inner.IsConnected;

        public DebugMessage? ReadMessage() => DebugProtocolSerializer.ReadMessage(inner.Stream);

        public void WriteMessage(DebugMessage message) => DebugProtocolSerializer.WriteMessage(inner.Stream, message);

        public void Dispose() => inner.Dispose();
    }

    private readonly IDebugMessageTransport _transport;
    private readonly Thread _readerThread;
    private readonly bool _forwardOutput;
    private readonly Action? _onStopRequested;
    /// <summary>
    /// Filled by the reader thread and drained on the VM thread, in ProcessPendingCommands while
    /// running and in PauseAndWait while paused.
    /// </summary>
    private readonly ConcurrentQueue<DebugMessage> _incomingCommands = new();
    /// <summary>
    /// Set means run and reset means pause; it starts set so execution proceeds. PauseCommand and
    /// PauseAndWait reset it; resume commands, stop and disposal set it.
    /// </summary>
    private readonly ManualResetEventSlim _pauseGate = new(initialState: true);
    /// <summary>
    /// This and the next event are set by the first breakpoint or watchpoint sync, or by an abort;
    /// WaitForInitialConfiguration blocks on both.
    /// </summary>
    private readonly ManualResetEventSlim _initialBreakpointsReceived = new(false);
    private readonly ManualResetEventSlim _initialWatchpointsReceived = new(false);
    /// <summary>
    /// Keyed by file and line; the value is an optional condition, and a null or empty condition
    /// means the breakpoint always pauses.
    /// </summary>
    private readonly ConcurrentDictionary<(string File, int Line), string?> _breakpoints = new();
    private readonly ConcurrentDictionary<string, DebuggerWatchpointRuntime> _watchpoints = new();
    /// <summary>
    /// Ids handed to the client during one pause. The table is cleared at the start of each pause,
    /// on resume and on stop, so an id from an earlier pause gets the "no longer available" reply.
    /// </summary>
    private readonly Dictionary<int, DebugValueReference> _variableReferences = [];
    /// <summary>
    /// These flags are volatile because the reader thread writes them while the VM thread polls
    /// them.
    /// </summary>
    private volatile bool _stopRequested = false;
    private volatile bool _disposed;
    private volatile bool _initialConfigurationAborted;
    /// <summary>
    /// Grows only and is not reset when the table is cleared, so ids from earlier pauses are never
    /// reused.
    /// </summary>
    private int _nextVariableReference;

    private enum StepMode { None, Into, Over, Out }
    private StepMode _stepMode = StepMode.None;
    /// <summary>
    /// FrameCount at the moment the step command was handled; step decisions compare the current
    /// depth against it.
    /// </summary>
    private int _stepOriginDepth;
    /// <summary>
    /// Last file and line seen. Breakpoints, run-to-cursor, watchpoints and steps are only checked
    /// when this location changes.
    /// </summary>
    private string _lastFile = "";
    private int _lastLine;
    /// <summary>
    /// -1 means no run-to-cursor target is armed.
    /// </summary>
    private volatile int _runToCursorLine = -1;
    private string _runToCursorFile = "";
    /// <summary>
    /// Writes can come from the VM thread, the reader thread and worker router callbacks, so this
    /// lock keeps messages from interleaving on the transport.
    /// </summary>
    private readonly object _writeLock = new();
    public WorkerDebugRouter WorkerDebugRouter { get; } = new();

    public bool BreakOnException { get; set; }

    public RuntimeError? CapturedError { get; private set; }

    /// <summary>
    /// Also true when a StopCommand is queued but has not yet been dequeued, so callers see a stop
    /// before the VM thread processes it.
    /// </summary>
    public bool IsStopRequested => _stopRequested ||
        _incomingCommands.Any(command => command is StopCommand);

    /// <summary>
    /// Wraps a raw stream transport in the private adapter and then uses the message-transport
    /// constructor.
    /// </summary>
    public RemoteDebugger(IDebugTransport transport, bool forwardOutput = true,
        Action? onStopRequested = null)
        : this(new StreamDebugMessageTransport(transport), forwardOutput, onStopRequested)
    {
    }

    public RemoteDebugger(IDebugMessageTransport transport, bool forwardOutput = true,
        Action? onStopRequested = null)
    {
        _transport = transport;
        _forwardOutput = forwardOutput;
        _onStopRequested = onStopRequested;
        // Handlers are attached before the reader starts, so worker events can already produce
        // messages once reading begins.
        WorkerDebugRouter.TargetStarted += OnWorkerTargetStarted;
        WorkerDebugRouter.TargetStopped += OnWorkerTargetStopped;
        WorkerDebugRouter.MessageReceived += OnWorkerMessageReceived;

        // A background thread, so a blocked read cannot keep the process alive.
        _readerThread = new Thread(ReadLoop)
        {
            Name = "DebugTransportReader",
            IsBackground = true
        };
        _readerThread.Start();
    }

    /// <summary>
    /// Creates a RemoteDebugger that connects to an external DAP client listening
    /// on a transport endpoint (TCP port or named pipe). The transport must be in
    /// listen mode. Blocks until the connection is established or the timeout expires.
    /// </summary>
    /// <param name="transport">A transport client in listen mode (not yet connected).</param>
    /// <param name="timeoutMs">Connection timeout in milliseconds.</param>
    /// <param name="forwardOutput">Whether to forward standard output as OutputEvents.</param>
    /// <param name="onStopRequested">Callback invoked when a stop command is received.</param>
    public RemoteDebugger(IDebugTransportClient transport, int timeoutMs = 5000,
        bool forwardOutput = true, Action? onStopRequested = null)
    {
        // Connect runs first; if it throws, construction fails before any handler is attached or
        // the reader thread is started.
        transport.Connect(timeoutMs);

        _transport = new StreamDebugMessageTransport(transport);
        _forwardOutput = forwardOutput;
        _onStopRequested = onStopRequested;
        WorkerDebugRouter.TargetStarted += OnWorkerTargetStarted;
        WorkerDebugRouter.TargetStopped += OnWorkerTargetStopped;
        WorkerDebugRouter.MessageReceived += OnWorkerMessageReceived;

        _readerThread = new Thread(ReadLoop)
        {
            Name = "DebugTransportReader",
            IsBackground = true
        };
        _readerThread.Start();
    }

    /// <summary>
    /// The instruction pointer is not used. With sequenceChanged left false, further instructions
    /// on the same source line do not re-check breakpoints.
    /// </summary>
    public DebugAction OnInstruction(VM vm, int ip, SourceLocation location)
    {
        return OnSequencePoint(vm, location);
    }

    /// <summary>
    /// Called after an instrumented function return so a pending step-out
    /// can pause as soon as the origin frame has been left.
    /// </summary>
    public DebugAction OnCallReturned(IDebugExecution vm, SourceLocation location)
    {
        if (_stopRequested)
            return DebugAction.Stop;

        // Example: a step-out requested at depth 3 pauses as soon as a return leaves FrameCount at
        // 2, without waiting for the next sequence point.
        if ((_stepMode == StepMode.Out) && (vm.FrameCount < _stepOriginDepth))
            PauseAndWait(vm, location, PauseReason.Step, canStep: true);

        return _stopRequested ? DebugAction.Stop : DebugAction.Continue;
    }

    public DebugAction OnSequencePoint(IDebugExecution vm, SourceLocation location, bool sequenceChanged = false)
    {
        if (_stopRequested)
            return DebugAction.Stop;

        // Queued commands are applied first so that breakpoint and watchpoint updates, pauses and
        // stops from the client take effect before this location is judged.
        ProcessPendingCommands(vm);

        if (_stopRequested)
            return DebugAction.Stop;

        // Skip internal synthetic locations
        if (location.Line == 0)
            return DebugAction.Continue;

        // Check if this is a new source line
        var newLine = sequenceChanged || location.Line != _lastLine || !string.Equals(location.File, _lastFile, StringComparison.Ordinal);
        if (newLine)
        {
            _lastFile = location.File;
            _lastLine = location.Line;
        }
        else if (!_pauseGate.IsSet)
        {
            PauseAndWait(vm, location, PauseReason.Pause, canStep: true);
            return _stopRequested ? DebugAction.Stop : DebugAction.Continue;
        }
        else
        {
            return DebugAction.Continue;
        }

        var shouldPause = false;
        var reason = PauseReason.Breakpoint;

        // Check breakpoints
        if (_breakpoints.TryGetValue((location.File, location.Line), out var condition))
        {
            // A null or empty condition means the breakpoint pauses every time.
            if (string.IsNullOrEmpty(condition))
            {
                shouldPause = true;
            }
            else
            {
                // Evaluate condition using the VM's debugger interface
                var frameIndex = vm.FrameCount > 0 ? vm.FrameCount - 1 : 0;
                var result = vm.EvaluateExpression(frameIndex, condition, DebuggerEvaluationPolicy.AllowSideEffects);
                if (result.Success && result.Value.IsBool && result.Value.AsBool)
                    shouldPause = true;
            }
        }

        // Check run-to-cursor
        if (!shouldPause && _runToCursorLine >= 0 &&
            location.Line == _runToCursorLine &&
            string.Equals(location.File, _runToCursorFile, StringComparison.Ordinal))
        {
            // Run-to-cursor fires once and is then disarmed. When a breakpoint already paused on
            // the same line this block is skipped, so the target stays armed.
            shouldPause = true;
            reason = PauseReason.RunToCursor;
            _runToCursorLine = -1;
            _runToCursorFile = "";
        }

        // Check watchpoints
        WatchpointHitInfo? watchpointHit = null;
        // Watchpoints need a frame to evaluate in. The first watchpoint that reports a hit wins,
        // and the rest are not evaluated during this pass.
        if (!shouldPause && !_watchpoints.IsEmpty && vm.FrameCount > 0)
        {
            var frameIndex = vm.FrameCount - 1;
            foreach (var watchpoint in _watchpoints.Values)
            {
                watchpointHit = watchpoint.TryEvaluate(vm, frameIndex);
                if (watchpointHit is null) continue;

                shouldPause = true;
                reason = PauseReason.Watchpoint;
                break;
            }
        }

        // Check step mode
        if (!shouldPause && _stepMode != StepMode.None)
        {
            // Example with origin depth 2: Over pauses at depth 2 or 1 but not at 3 inside a
            // callee; Out pauses only at depth 1 or less; Into pauses at any depth.
            var depth = vm.FrameCount;
            shouldPause = _stepMode switch
            {
                // Step into: pause at next sequence point regardless of depth
                StepMode.Into => true,

                // Step over: pause at depth <= origin. When we step over an
                // instrumented call, the child function emits sequence points at
                // depth+1 before its entry-barrier function-return sequence point
                // restores the caller location at the origin depth. Those child
                // checkpoints must not satisfy the request before the callee returns.
                StepMode.Over => depth <= _stepOriginDepth,

                // Step out: pause once depth is below the synchronized origin depth.
                StepMode.Out => depth < _stepOriginDepth,

                _ => false,
            };

            if (shouldPause) reason = PauseReason.Step;
        }

        // Check pause request (async pause from controller)
        if (!shouldPause && !_pauseGate.IsSet)
        {
            shouldPause = true;
            reason = PauseReason.Pause;
        }

        if (shouldPause)
        {
            PauseAndWait(vm, location, reason, canStep: true, watchpointHit);
            return _stopRequested ? DebugAction.Stop : DebugAction.Continue;
        }

        return DebugAction.Continue;
    }

    /// <summary>
    /// These VM overloads cast to IDebugExecution and share one implementation.
    /// </summary>
    public DebugAction OnIdle(VM vm, SourceLocation location) => OnIdle((IDebugExecution)vm, location);

    public DebugAction OnIdle(IDebugExecution vm, SourceLocation location)
    {
        if (_stopRequested)
            return DebugAction.Stop;

        ProcessPendingCommands(vm);

        if (_stopRequested)
            return DebugAction.Stop;

        if (!_pauseGate.IsSet)
        {
            PauseAndWait(vm, location, PauseReason.Pause, canStep: false);
            return _stopRequested ? DebugAction.Stop : DebugAction.Continue;
        }

        return DebugAction.Continue;
    }

    public void OnException(VM vm, Exception exception) => OnException((IDebugExecution)vm, exception);

    public void OnException(IDebugExecution vm, Exception exception)
    {
        // Any exception that is not a RuntimeError is ignored: it is not captured, not reported
        // and does not pause.
        if (exception is not RuntimeError runtimeError)
        {
            return;
        }

        // Kept for the caller after execution; BeginWorkerInvocation clears it.
        CapturedError = runtimeError;

        // Always emit a structured ExceptionEvent so the DAP client can populate
        // the Problems/Exceptions panel regardless of break-on-exception setting.
        SendMessage(new ExceptionEvent
        {
            Message = runtimeError.DiagnosticMessage,
            File = runtimeError.Location.File,
            Line = runtimeError.Location.Line,
            Column = runtimeError.Location.Column,
        });

        // Only pause for break-on-exception when the client has explicitly requested it.
        if (BreakOnException)
        {
            // Pauses at the error's own location, not at the last sequence point.
            PauseAndWait(vm, runtimeError.Location, PauseReason.Exception, canStep: true);
        }
    }

    public void OnBreakpoint(VM vm, int ip, SourceLocation location) => OnBreakpoint((IDebugExecution)vm, location);

    /// <summary>
    /// Pauses without looking at the breakpoint table or any condition.
    /// </summary>
    public void OnBreakpoint(IDebugExecution vm, SourceLocation location)
    {
        PauseAndWait(vm, location, PauseReason.Breakpoint, canStep: true);
    }

    /// <summary>
    /// Goes through NotifyOutput, which throws on null text; OnErrorOutput below sends directly
    /// without that check.
    /// </summary>
    public void OnOutput(string text)
    {
        if (_forwardOutput)
            NotifyOutput(text, isError: false);
    }

    public void OnErrorOutput(string text)
    {
        if (_forwardOutput)
            SendMessage(new OutputEvent { Text = text, IsError = true });
    }

    public void NotifyOutput(string text, bool isError)
    {
        ArgumentNullException.ThrowIfNull(text);
        SendMessage(new OutputEvent { Text = text, IsError = isError });
    }

    /// <summary>
    /// Notify the DAP client that the debugged program has terminated.
    /// </summary>
    public void NotifyTerminated(int exitCode, string? error = null)
    {
        // Exceptions are swallowed so termination reporting cannot itself throw.
        try
        {
            SendMessage(new TerminatedEvent { ExitCode = exitCode, Error = error });
        }
        catch
        {
            // Transport may already be broken (e.g. client crashed).
        }
    }

    /// <summary>
    /// Request that execution stop.
    /// </summary>
    public void RequestStop()
    {
        // The flag is set before the gate is released, so the woken pause loop sees the stop.
        _stopRequested = true;
        // Release any wait in PauseAndWait so the VM can terminate
        _pauseGate.Set();
    }

    /// <summary>
    /// Resumes a paused execution as an internal host cancellation acknowledgement.
    /// </summary>
    public void ReleasePauseForHostCancellation()
    {
        // Does nothing after disposal or a stop. Otherwise it queues a Continue so the pause loop
        // treats it as an ordinary resume, and sets the gate so the 100 ms wait returns at once.
        if (_disposed || _stopRequested)
            return;

        _incomingCommands.Enqueue(new ContinueCommand());
        _pauseGate.Set();
    }

    /// <summary>
    /// Resets the per-run state. Breakpoints and watchpoint definitions are kept; only each
    /// watchpoint's runtime state is reset.
    /// </summary>
    public void BeginWorkerInvocation()
    {
        _stepMode = StepMode.None;
        _lastFile = "";
        _lastLine = 0;
        CapturedError = null;
        ClearVariableReferences();
        foreach (var watchpoint in _watchpoints.Values)
            watchpoint.Reset();
    }

    /// <summary>
    /// Waits until the DAP client has sent its initial breakpoint configuration.
    /// Returns false when the transport is disposed or the client disconnects first.
    /// </summary>
    public bool WaitForInitialConfiguration(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        // Negative timeouts are rejected, except the infinite value of -1 ms.
        if (timeout < TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            throw new ArgumentOutOfRangeException(nameof(timeout));

        // One deadline covers both waits. Example: with a 5 s timeout and breakpoints arriving
        // after 2 s, watchpoints get at most about 3 s.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        if (!_initialBreakpointsReceived.Wait(timeout, cancellationToken))
            return false;

        // Reader exit and disposal set both events to release waiters, so this flag tells a real
        // configuration apart from an abort.
        if (_initialConfigurationAborted)
            return false;

        var remaining = timeout == Timeout.InfiniteTimeSpan
            ? Timeout.InfiniteTimeSpan
            : timeout - stopwatch.Elapsed;
        // The remainder is clamped because an overrun would otherwise be a negative timeout that
        // is not infinite, which Wait rejects.
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        return _initialWatchpointsReceived.Wait(remaining, cancellationToken)
            && !_initialConfigurationAborted;
    }

    private void PauseAndWait(IDebugExecution vm, SourceLocation location, PauseReason reason, bool canStep,
                              WatchpointHitInfo? watchpointHit = null)
    {
        // Clear step mode while paused
        _stepMode = StepMode.None;
        // Ids from any earlier pause stop resolving from here on.
        ClearVariableReferences();

        // canStep is only true when the VM actually has stack frames to step within.
        // At idle/sequence-point locations (FrameCount == 0) we set canStep = false
        // so the client receives can_step: false and won't offer unusable step controls.
        canStep = canStep && vm.FrameCount > 0;

        // Serialize current state into one bounded budget so a huge object graph
        // cannot starve the controller's ability to process pause/breakpoint updates.
        var serializationBudget = new DebugValueSerializationBudget();

        // Build call stack
        var callStack = vm.GetCallStack();
        var frames = new List<DebugCallFrame>();
        foreach (var frame in callStack)
        {
            frames.Add(new DebugCallFrame
            {
                Name = frame.Name,
                File = frame.Location.File,
                Line = frame.Location.Line,
                FrameIndex = frame.FrameIndex,
            });
        }

        // Build frame locals (eagerly for the current frame index 0)
        var allLocals = new Dictionary<int, List<DebugVariable>>();
        // Only the innermost frame's locals are sent eagerly, keyed by its FrameIndex; other
        // frames are fetched later through GetLocalsCommand.
        if (callStack.Count > 0)
        {
            // Current frame (index 0) - always send locals
            var currentFrame = callStack[0];
            var locals = vm.GetLocals(currentFrame.FrameIndex);
            var localVars = new List<DebugVariable>();
            foreach (var local in locals)
            {
                if (!serializationBudget.TryReserveChildNode())
                {
                    break;
                }

                localVars.Add(ValueSerializer.SerializeShallowRoot(
                    local.Name, local.Value, serializationBudget, vm, local.Name, RegisterVariableReference));
            }
            allLocals[currentFrame.FrameIndex] = localVars;
        }

        // Build globals
        var globals = new List<DebugVariable>();
        foreach (var global in vm.GetVisibleGlobals())
        {
            if (!serializationBudget.TryReserveChildNode())
            {
                break;
            }

            globals.Add(ValueSerializer.SerializeShallowRoot(
                global.Name, global.Value, serializationBudget, vm, global.Name, RegisterVariableReference));
        }

        // Build app instance and open windows
        DebugVariable? appVar = null;
        var appInstance = vm.GetApplicationInstance();
        // The app entry is sent only when an instance exists and the budget still has room.
        if (appInstance is not null && serializationBudget.TryReserveChildNode())
        {
            appVar = ValueSerializer.SerializeShallowRoot(
                "App", Value.Obj(appInstance), serializationBudget, vm, registerReference: RegisterVariableReference);
        }

        var windowVars = new List<DebugVariable>();
        foreach (var window in vm.GetOpenWindows())
        {
            if (!serializationBudget.TryReserveChildNode())
            {
                break;
            }

            // Each window is named by its class name, so several windows of one class share a
            // display name.
            windowVars.Add(ValueSerializer.SerializeShallowRoot(
                window.Class.Name, Value.Obj(window), serializationBudget, vm, registerReference: RegisterVariableReference));
        }

        // Build all loaded classes and modules.
        var classesAndModulesVars = new List<DebugVariable>();
        foreach (var userType in vm.GetAllUserTypes())
        {
            if (!serializationBudget.TryReserveChildNode())
            {
                break;
            }

            classesAndModulesVars.Add(ValueSerializer.SerializeClassInfo(
                userType, serializationBudget, RegisterVariableReference));
        }

        // The gate is reset after the snapshot and before the event, so the wait below blocks even
        // for breakpoint, step or watchpoint pauses that arrived with the gate set. A Pause-reason
        // pause needs no broadcast: a controller PauseCommand is already routed to workers by the
        // reader, and a worker pause broadcasts to the other workers itself.
        _pauseGate.Reset();
        if (reason != PauseReason.Pause)
            WorkerDebugRouter.Broadcast(new PauseCommand());

        // Send paused event
        SendMessage(new PausedEvent
        {
            File = location.File,
            Line = location.Line,
            Reason = reason,
            IsIdle = !canStep && location.Line == 0,
            CanStep = canStep,
            CallStack = frames,
            Frames = allLocals,
            Globals = globals,
            AppInstance = appVar,
            OpenWindows = windowVars,
            ClassesAndModules = classesAndModulesVars,
            WatchpointHit = watchpointHit,
        });

        // Wait for response from client
        while (!_stopRequested)
        {
            while (_incomingCommands.TryDequeue(out var cmd))
            {
                // Handle commands that come in while paused
                if (cmd is GetLocalsCommand localsCmd)
                {
                    // Each locals request gets its own fresh budget, separate from the one used
                    // for the pause snapshot.
                    var localBudget = new DebugValueSerializationBudget();
                    var locals = vm.GetLocals(localsCmd.FrameIndex);
                    var localVars = new List<DebugVariable>();
                    foreach (var local in locals)
                    {
                        if (!localBudget.TryReserveChildNode())
                        {
                            break;
                        }

                        localVars.Add(ValueSerializer.SerializeShallowRoot(
                            local.Name, local.Value, localBudget, vm, local.Name, RegisterVariableReference));
                    }

                    SendMessage(new LocalsResponseEvent
                    {
                        FrameIndex = localsCmd.FrameIndex,
                        Locals = localVars,
                    });
                }
                else if (cmd is GetVariableRangeCommand rangeCmd)
                {
                    // An id not in the table, such as one from a previous pause, gets a failure
                    // reply instead of an exception.
                    if (!_variableReferences.TryGetValue(rangeCmd.VariablesReference, out var reference))
                    {
                        SendMessage(new VariableRangeResponseEvent
                        {
                            RequestId = rangeCmd.RequestId,
                            Success = false,
                            Error = "This debugger reference is no longer available.",
                        });
                    }
                    else
                    {
                        // Serialization errors are reported to the client and do not escape the
                        // pause loop.
                        try
                        {
                            SendMessage(new VariableRangeResponseEvent
                            {
                                RequestId = rangeCmd.RequestId,
                                Success = true,
                                Children = ValueSerializer.SerializeChildrenPage(
                                    reference,
                                    rangeCmd.VariablesReference,
                                    rangeCmd.Start,
                                    rangeCmd.Count,
                                    new DebugValueSerializationBudget(),
                                    vm,
                                    rangeCmd.ExpressionPath,
                                    RegisterVariableReference),
                            });
                        }
                        catch (Exception ex)
                        {
                            SendMessage(new VariableRangeResponseEvent
                            {
                                RequestId = rangeCmd.RequestId,
                                Success = false,
                                Error = ex.Message,
                            });
                        }
                    }
                }
                else if (cmd is EvaluateComputedPropertyCommand computedCmd)
                {
                    // Evaluated in the frame the client asked for, with side effects allowed.
                    var result = vm.EvaluateExpression(
                        computedCmd.FrameIndex,
                        computedCmd.Expression,
                        DebuggerEvaluationPolicy.AllowSideEffects);
                    if (!result.Success)
                    {
                        SendMessage(new ComputedPropertyValueEvent
                        {
                            RequestId = computedCmd.RequestId,
                            Success = false,
                            Error = result.Error ?? "Evaluation failed.",
                        });
                    }
                    else
                    {
                        SendMessage(new ComputedPropertyValueEvent
                        {
                            RequestId = computedCmd.RequestId,
                            Success = true,
                            Variable = ValueSerializer.SerializeWithBudget(
                                computedCmd.DisplayName,
                                result.Value,
                                new DebugValueSerializationBudget(),
                                vm,
                                path: computedCmd.Expression,
                                selectedComputedPropertiesOnly: true,
                                registerReference: RegisterVariableReference),
                        });
                    }
                }
                else if (cmd is EvaluateWatchExpressionsCommand watchValues)
                {
                    // Every watch expression is evaluated in the requested frame and returned in a
                    // single reply.
                    SendMessage(new WatchExpressionValuesEvent
                    {
                        RequestId = watchValues.RequestId,
                        Results = DebuggerWatchExpressionEvaluator.Evaluate(
                            vm, watchValues.FrameIndex, watchValues.Watches, RegisterVariableReference),
                    });
                }
                else
                {
                    // Passes this pause's canStep value, so at idle a step command only resumes
                    // without arming a step.
                    HandleCommand(cmd, vm, location, canStep);
                    // Leaves the inner loop right after a resume, so commands queued behind it
                    // stay in the queue and are handled by ProcessPendingCommands at the next
                    // check.
                    if (_stopRequested || cmd is ContinueCommand or StepOverCommand or
                        StepIntoCommand or StepOutCommand or RunToCursorCommand)
                        break;
                }
            }

            if (_pauseGate.IsSet || _stopRequested)
                break;

            // Waits in 100 ms slices so a stop flag set without the gate being released is still
            // noticed.
            _pauseGate.Wait(100);
        }

        // On stop no ResumedEvent is sent; the caller turns the stop flag into DebugAction.Stop.
        if (_stopRequested)
        {
            ClearVariableReferences();
            return;
        }

        // Drops leading extra Continue or step commands, such as a double click, so they cannot
        // immediately resume the next pause. It stops at the first other command, and
        // run-to-cursor commands are not dropped.
        while (_incomingCommands.TryPeek(out var pending) &&
               pending is ContinueCommand or StepOverCommand or StepIntoCommand or StepOutCommand)
        {
            _incomingCommands.TryDequeue(out _);
        }

        // Send resumed event
        SendMessage(new ResumedEvent());
        ClearVariableReferences();
    }

    private int RegisterVariableReference(DebugValueReference reference)
    {
        // Pre-increment makes the first id 1.
        var id = ++_nextVariableReference;
        _variableReferences[id] = reference;
        return id;
    }

    private void ClearVariableReferences()
    {
        _variableReferences.Clear();
    }

    /// <summary>
    /// allowStep false turns step commands into plain resumes. Every step records the current
    /// FrameCount as the origin for the depth checks in OnSequencePoint and OnCallReturned.
    /// </summary>
    private void HandleCommand(DebugMessage cmd, IDebugExecution vm, SourceLocation location, bool allowStep = true)
    {
        switch (cmd)
        {
            case ContinueCommand:
                _stepMode = StepMode.None;
                _pauseGate.Set();
                break;

            case StepOverCommand:
                _stepMode = allowStep ? StepMode.Over : StepMode.None;
                _stepOriginDepth = vm.FrameCount;
                _pauseGate.Set();
                break;

            case StepIntoCommand:
                _stepMode = allowStep ? StepMode.Into : StepMode.None;
                _stepOriginDepth = vm.FrameCount;
                _pauseGate.Set();
                break;

            case StepOutCommand:
                _stepMode = allowStep ? StepMode.Out : StepMode.None;
                _stepOriginDepth = vm.FrameCount;
                _pauseGate.Set();
                break;

            // A pause request while already paused changes nothing.
            case PauseCommand:
                // Already paused; nothing to do
                break;

            case StopCommand:
                _stopRequested = true;
                _pauseGate.Set();
                break;

            // SetBreakpointsCommand can also arrive while paused; sync breakpoints here.
            case SetBreakpointsCommand bpsCmd:
                SyncBreakpoints(bpsCmd);
                break;

            case SetWatchpointsCommand watchpointsCmd:
                SyncWatchpoints(watchpointsCmd);
                break;

            // Run to cursor: set transient breakpoint and continue
            case RunToCursorCommand runToCursorCmd:
                _runToCursorFile = runToCursorCmd.File;
                _runToCursorLine = runToCursorCmd.Line;
                _stepMode = StepMode.None;
                _pauseGate.Set();
                break;
        }
    }

    /// <summary>
    /// Replaces the whole set. A repeated file and line keeps the last condition. The message also
    /// carries the break-on-exception setting.
    /// </summary>
    private void SyncBreakpoints(SetBreakpointsCommand cmd)
    {
        _breakpoints.Clear();
        foreach (var bp in cmd.Breakpoints)
        {
            _breakpoints[(bp.File, bp.Line)] = bp.Condition;
        }

        BreakOnException = cmd.BreakOnException;
        _initialBreakpointsReceived.Set();
    }

    /// <summary>
    /// Replaces the whole set and creates fresh runtime state for every watchpoint. Entries with a
    /// blank id, expression or expected expression are skipped, and a repeated id keeps the last
    /// entry.
    /// </summary>
    private void SyncWatchpoints(SetWatchpointsCommand cmd)
    {
        _watchpoints.Clear();
        foreach (var watchpoint in cmd.Watchpoints)
        {
            if (string.IsNullOrWhiteSpace(watchpoint.Id) ||
                string.IsNullOrWhiteSpace(watchpoint.Expression) ||
                string.IsNullOrWhiteSpace(watchpoint.ExpectedExpression))
                continue;

            _watchpoints[watchpoint.Id] = new DebuggerWatchpointRuntime(watchpoint);
        }

        _initialWatchpointsReceived.Set();
    }

    /// <summary>
    /// Handles commands while running. Resume commands mean nothing when not paused and are
    /// dropped. Pause resets the gate so the next check pauses. Run-to-cursor arms a target without
    /// changing step mode.
    /// </summary>
    public void ProcessPendingCommands(IDebugExecution vm)
    {
        while (_incomingCommands.TryDequeue(out var cmd))
        {
            switch (cmd)
            {
                case ContinueCommand:
                case StepOverCommand:
                case StepIntoCommand:
                case StepOutCommand:
                    break;
                case SetBreakpointsCommand bpsCmd:
                    SyncBreakpoints(bpsCmd);
                    break;
                case SetWatchpointsCommand watchpointsCmd:
                    SyncWatchpoints(watchpointsCmd);
                    break;
                case PauseCommand:
                    _pauseGate.Reset();
                    break;
                case StopCommand:
                    _stopRequested = true;
                    _pauseGate.Set();
                    break;
                case RunToCursorCommand rtcCmd:
                    _runToCursorFile = rtcCmd.File;
                    _runToCursorLine = rtcCmd.Line;
                    break;
            }
        }
    }

    private void SendMessage(DebugMessage message)
    {
        // After disposal, messages are dropped silently.
        if (_disposed)
            return;

        lock (_writeLock)
        {
            try
            {
                _transport.WriteMessage(message);
            }
            catch
            {
                // Transport broken, stop execution
                _stopRequested = true;
                _pauseGate.Set();
            }
        }
    }

    /// <summary>
    /// Reads until disposal, disconnection, a null message or an exception. In every case the
    /// finally block treats the exit as a disconnect unless disposal caused it.
    /// </summary>
    private void ReadLoop()
    {
        try
        {
            while (!_disposed && _transport.IsConnected)
            {
                var message = _transport.ReadMessage();
                if (message is null)
                    break;

                try
                {
                    // Messages addressed to a worker are unwrapped and forwarded, never queued
                    // locally. A nested targeted message or a worker lifecycle event inside one is
                    // dropped.
                    if (message is TargetedDebugMessage controllerToWorker)
                    {
                        // Only non-lifecycle messages are routed to workers.
                        if (controllerToWorker.Message is not TargetedDebugMessage
                            and not DebugTargetStartedEvent
                            and not DebugTargetStoppedEvent)
                        {
                            WorkerDebugRouter.Send(controllerToWorker.TargetId, controllerToWorker.Message);
                        }
                        continue;
                    }

                    RouteControllerCommandToWorkers(message);
                    // The message is queued before the gate is set below, so a woken pause loop
                    // finds the command waiting.
                    _incomingCommands.Enqueue(message);

                    if (message is StopCommand)
                        _onStopRequested?.Invoke();

                    // The initial-configuration events are set here on receipt, before the VM
                    // thread applies the command, so WaitForInitialConfiguration can return early;
                    // the sync methods set them again when they apply it.
                    if (message is SetBreakpointsCommand)
                        _initialBreakpointsReceived.Set();
                    else if (message is SetWatchpointsCommand)
                        _initialWatchpointsReceived.Set();

                    // Wake up anything waiting for commands
                    if (message is ContinueCommand or StepOverCommand or StepIntoCommand or
                        StepOutCommand or StopCommand or RunToCursorCommand)
                    {
                        _pauseGate.Set();
                    }
                    else if (message is PauseCommand)
                    {
                        _pauseGate.Reset();
                    }
                }
                finally
                {
                    // Acknowledged in finally, so delivery is confirmed even when routing throws,
                    // and that exception then ends the loop through the outer catch.
                    if (_transport is IDebugMessageDeliveryAcknowledger acknowledger)
                        acknowledger.AcknowledgeMessageDelivery(message);
                }
            }
        }
        catch
        {
            // Reader thread exiting
            _stopRequested = true;
            _pauseGate.Set();
        }
        finally
        {
            // A reader exit not caused by disposal aborts the initial-configuration waits, stops
            // execution and runs the stop callback. That can be a second call after a StopCommand
            // already ran it.
            if (!_disposed)
            {
                _initialConfigurationAborted = true;
                _initialBreakpointsReceived.Set();
                _initialWatchpointsReceived.Set();
                _stopRequested = true;
                _pauseGate.Set();
                _onStopRequested?.Invoke();
            }
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing. The flag is set first so that SendMessage drops writes and
        // the reader loop ends; the reader thread is not joined.
        if (_disposed)
            return;

        _disposed = true;

        _initialConfigurationAborted = true;
        _initialBreakpointsReceived.Set();
        _initialWatchpointsReceived.Set();
        _stopRequested = true;
        _pauseGate.Set();
        // Workers are told to stop before the router is disposed.
        WorkerDebugRouter.Broadcast(new StopCommand());
        WorkerDebugRouter.Dispose();

        try
        {
            // Disposal errors from the transport are ignored.
            _transport.Dispose();
        }
        catch
        {
            // Ignore cleanup errors
        }
    }

    /// <summary>
    /// Breakpoint and watchpoint sets go to workers through the router's update methods. Continue,
    /// Pause and Stop are broadcast, while step and run-to-cursor commands are not sent to workers.
    /// </summary>
    private void RouteControllerCommandToWorkers(DebugMessage message)
    {
        switch (message)
        {
            case SetBreakpointsCommand breakpoints:
                WorkerDebugRouter.UpdateBreakpoints(breakpoints);
                break;

            case SetWatchpointsCommand watchpoints:
                WorkerDebugRouter.UpdateWatchpoints(watchpoints);
                break;

            // Interpreter flow control still lives here. Worker targets receive
            // only the data/control commands implemented by their target debugger.
            case ContinueCommand or PauseCommand or StopCommand:
                WorkerDebugRouter.Broadcast(message);
                break;
        }
    }

    /// <summary>
    /// Reports a new worker target to the client using the target's id, project, name and process
    /// id.
    /// </summary>
    private void OnWorkerTargetStarted(WorkerDebugTarget target)
    {
        SendMessage(new DebugTargetStartedEvent
        {
            Target = new DebugTargetInfo
            {
                Id = target.Id,
                ProjectId = target.ProjectId,
                Name = target.Name,
                ProcessId = target.ProcessId,
            },
        });
    }

    /// <summary>
    /// Reports the end of a worker target to the client by id.
    /// </summary>
    private void OnWorkerTargetStopped(string targetId) =>
        SendMessage(new DebugTargetStoppedEvent { TargetId = targetId });

    private void OnWorkerMessageReceived(WorkerDebugTarget target, DebugMessage message)
    {
        // A worker pause for any reason except Pause resets the interpreter's gate so it pauses at
        // its next check, and pauses every other worker, which keeps all targets stopped together.
        if (message is PausedEvent pausedEvent && pausedEvent.Reason != PauseReason.Pause)
        {
            _pauseGate.Reset();
            WorkerDebugRouter.Broadcast(new PauseCommand(), exceptTargetId: target.Id);
        }

        // Preserve the source even if a worker's inner event has the same envelope type.
        SendMessage(new TargetedDebugMessage { TargetId = target.Id, Message = message });
    }
}
