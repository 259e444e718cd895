/*
 * Builds a timing profile of VM execution from enter, exit, call, suspend and resume events. Each
 * fibre or activity object has its own stack of open method frames and pending native calls. Every
 * event first goes through SwitchTo, which pauses the old fibre's timers and resumes the new
 * one's, so ticks are charged only to the fibre that is running. Session active time runs only
 * while the current fibre has a frame or call open. Complete closes all open stacks, turns clock
 * ticks into TimeSpans, builds the report once and merges worker reports added earlier under a
 * lock.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;
using Telsaren.VM;

namespace Telsaren.Profiler;

/// <summary>Collects one Profiler session from VM lifecycle events.</summary>
public sealed class ProfileCollector : ICompositeProfileSession
{
    /// <summary>
    /// Cap on call-tree nodes across the whole tree; once it is reached, new nodes are refused and
    /// the report is marked truncated.
    /// </summary>
    public const int DefaultMaximumCallTreeNodes = 25000;

    /// <summary>
    /// Key shared by every event that carries no fibre object, so all of them use one state.
    /// </summary>
    private readonly object _mainFibre = new();
    /// <summary>
    /// Compared by reference identity, so two fibre objects that compare equal by value still get
    /// separate state.
    /// </summary>
    private readonly Dictionary<object, FibreProfileState> _fibres = new(ReferenceIdentityComparer.Instance);
    /// <summary>
    /// Per-method totals keyed by descriptor Id and summed over all fibres.
    /// </summary>
    private readonly Dictionary<string, MethodAccumulator> _methods = new(StringComparer.Ordinal);
    /// <summary>
    /// Top-level call-tree nodes keyed by descriptor Id; deeper nodes hang off each node's
    /// Children.
    /// </summary>
    private readonly Dictionary<string, NodeAccumulator> _roots = new(StringComparer.Ordinal);
    private readonly IProfileClock _clock;
    private readonly int _maximumCallTreeNodes;
    private readonly long _startedAt;
    private readonly DateTimeOffset _startedAtUtc;
    /// <summary>
    /// This gate covers only the external-report list and _completedReport; all other fields are
    /// changed without it.
    /// </summary>
    private readonly object _externalReportsGate = new();
    private readonly List<(string Scope, ProfileReport Report)> _externalReports = [];
    private object? _currentFibreKey;
    private FibreProfileState? _currentState;
    /// <summary>
    /// State that was current before the latest switch or suspension; MethodEntered looks here for
    /// a caller call when the current fibre has none.
    /// </summary>
    private FibreProfileState? _previousState;
    /// <summary>
    /// Sum of clock ticks during which the session was active; _activeStartedAt marks the start of
    /// the open span.
    /// </summary>
    private long _activeDuration;
    private long _activeStartedAt;
    private bool _isSessionActive;
    /// <summary>
    /// Count of nodes created anywhere in the tree, checked against _maximumCallTreeNodes.
    /// </summary>
    private int _nodeCount;
    private bool _wasTruncated;
    private ProfileReport? _completedReport;

    public ProfileCollector(IProfileClock? clock = null, int maximumCallTreeNodes = DefaultMaximumCallTreeNodes)
    {
        // A cap below one is rejected here, so GetOrAddNode can always create at least one node.
        if (maximumCallTreeNodes < 1)
            throw new ArgumentOutOfRangeException(nameof(maximumCallTreeNodes));
        _clock = clock ?? new StopwatchProfileClock();
        _maximumCallTreeNodes = maximumCallTreeNodes;
        // Both start values are read once here, so wall duration in the report counts from
        // construction.
        _startedAt = _clock.Timestamp;
        _startedAtUtc = _clock.UtcNow;
    }

    /// <summary>Adds a complete child-worker report before local completion.</summary>
    public void AddExternalReport(string reportJson, string scope)
    {
        // The scope is trimmed and then goes into worker ids and display names. The JSON is parsed
        // before the lock, so bad input throws without changing any state.
        if (string.IsNullOrWhiteSpace(scope)) throw new ArgumentException("An external profile scope is required.", nameof(scope));
        var report = ProfileJson.Deserialize(reportJson);
        lock (_externalReportsGate)
        {
            // After Complete has stored its report, a late report throws instead of being dropped
            // without notice.
            if (_completedReport is not null) throw new InvalidOperationException("The profile session has already completed.");
            _externalReports.Add((scope.Trim(), report));
        }
    }

    public void MethodEntered(TelsarenFunction function, SourceLocation location, TelsarenFibre fibre, int frameDepth)
    {
        MethodEntered(CreateTelsarenDescriptor(function, location), fibre, frameDepth);
    }

    void IExecutionProfileSink.MethodEntered(ExecutionProfileMethod method, object? activity, int frameDepth)
    {
        // Compiled methods get the id "compiled|" plus their identity, which the sink's
        // MethodExited matches against. The file is kept only when the line is positive.
        MethodEntered(new MethodDescriptor("compiled|" + method.Identity,
            method.DisplayName,
            ProfileMethodKind.Telsaren,
            method.Location.Line > 0 ? method.Location.File : null,
            method.Location.Line), activity, frameDepth);
    }

    /// <summary>
    /// The caller is the top pending call on this fibre, or else the top call of the previous
    /// fibre's state. Marking it managed makes CallEnded skip booking it as a native method,
    /// because its time is counted through the frames entered under it.
    /// </summary>
    private void MethodEntered(MethodDescriptor descriptor, object? fibre, int frameDepth)
    {
        var timestamp = _clock.Timestamp;
        var state = SwitchTo(fibre, timestamp);
        // Checked before the push so the session resumes only when the fibre goes from idle to
        // busy.
        var wasIdle = !HasActivity(state);
        var callerCall = state.Calls.Count > 0 ? state.Calls[^1] : _previousState?.Calls is { Count: > 0 } previous
            ? previous[^1]
            : null;
        if (callerCall is not null)
            callerCall.IsManaged = true;
        // The node is resolved before the push, so the current top frame becomes its parent and
        // open frames of the same id are seen as recursion.
        var node = GetOrAddNode(state, descriptor);
        GetOrAddMethod(descriptor).Calls++;
        if (node is not null)
            node.Calls++;
        // The frame depth is stored for ExceptionHandlerEntered, which unwinds by depth.
        state.Methods.Add(new(descriptor, node, timestamp, frameDepth));
        if (wasIdle)
            ResumeSession(timestamp);
    }

    public void MethodExited(TelsarenFunction function, TelsarenFibre fibre)
    {
        MethodExited(GetFunctionName(function), fibre, false);
    }

    void IExecutionProfileSink.MethodExited(ExecutionProfileMethod method, object? activity)
    {
        MethodExited("compiled|" + method.Identity, activity, true);
    }

    /// <summary>
    /// Pops and finalises frames until one matches, so frames left open by missed exits close at
    /// the same timestamp. Compiled exits match by Id and script exits by display name. With stack
    /// [A, B, C], exiting B pops C and then B; if nothing matches, the whole stack is drained.
    /// </summary>
    private void MethodExited(string functionName, object? fibre, bool byIdentity)
    {
        var timestamp = _clock.Timestamp;
        var state = SwitchTo(fibre, timestamp);
        while (state.Methods.Count > 0)
        {
            var finished = state.Methods[^1];
            FinaliseLastMethod(state, timestamp);
            if (string.Equals(byIdentity ? finished.Descriptor.Id : finished.Descriptor.DisplayName, functionName, StringComparison.Ordinal))
                break;
        }
        PauseSessionIfIdle(state, timestamp);
    }

    public void CallStarted(string displayName, SourceLocation location, TelsarenFibre? fibre)
    {
        CallStartedCore(displayName, location, fibre);
    }

    void IExecutionProfileSink.CallStarted(string displayName, SourceLocation location, object? activity)
    {
        CallStartedCore(displayName, location, activity);
    }

    private void CallStartedCore(string displayName, SourceLocation location, object? fibre)
    {
        var timestamp = _clock.Timestamp;
        var state = SwitchTo(fibre, timestamp);
        // Read before the push, so the session resumes only if this call is the fibre's first open
        // work.
        var canAttributeSample = !HasActivity(state);
        // The top frame at start time becomes the call's parent; CallEnded uses it to place the
        // native node and to charge child time.
        state.Calls.Add(new(displayName, location, state.Methods.Count > 0 ? state.Methods[^1] : null, timestamp));
        if (canAttributeSample)
            ResumeSession(timestamp);
    }

    public void CallEnded(TelsarenFibre? fibre)
    {
        CallEndedCore(fibre);
    }

    void IExecutionProfileSink.CallEnded(object? activity)
    {
        CallEndedCore(activity);
    }

    private void CallEndedCore(object? fibre)
    {
        var timestamp = _clock.Timestamp;
        var state = SwitchTo(fibre, timestamp);
        // An end with no pending call is ignored.
        if (state.Calls.Count == 0)
            return;
        var call = state.Calls[^1];
        state.Calls.RemoveAt(state.Calls.Count - 1);
        Pause(call, timestamp);
        // Managed calls add no native entry; their time is already counted in the frames entered
        // under them.
        if (call.IsManaged)
        {
            PauseSessionIfIdle(state, timestamp);
            return;
        }
        var nativeDescriptor = CreateNativeDescriptor(call.DisplayName);
        // Self time is active time minus nested time, clamped at zero. For example, 100 active
        // ticks with 30 child ticks gives 70.
        var self = Math.Max(0, call.ActiveTicks - call.ChildTicks);
        var method = GetOrAddMethod(nativeDescriptor);
        method.Calls++;
        method.Total += call.ActiveTicks;
        method.Self += self;
        var node = GetOrAddNode(state, nativeDescriptor, call.Parent);
        if (node is not null)
        {
            node.Calls++;
            node.Total += call.ActiveTicks;
            node.Self += self;
        }
        // The parent frame's child time grows by this call's self time, while an enclosing pending
        // call's child time grows by the call's whole active time.
        if (call.Parent is not null)
            call.Parent.ChildTicks += self;
        if (state.Calls.Count > 0)
            state.Calls[^1].ChildTicks += call.ActiveTicks;
        PauseSessionIfIdle(state, timestamp);
    }

    public void FibreSuspended(TelsarenFibre? fibre)
    {
        SuspendCore(fibre);
    }

    void IExecutionProfileSink.ActivitySuspended(object? activity)
    {
        SuspendCore(activity);
    }

    /// <summary>
    /// Suspension pauses every timer and the session, then clears the current fibre. The next
    /// event, even from this same fibre, then goes through the full switch and resumes its timers.
    /// </summary>
    private void SuspendCore(object? fibre)
    {
        var timestamp = _clock.Timestamp;
        var state = SwitchTo(fibre, timestamp);
        Pause(state, timestamp);
        PauseSession(timestamp);
        _previousState = state;
        _currentState = null;
        _currentFibreKey = null;
    }

    public void FibreResumed(TelsarenFibre fibre)
    {
        // Resuming is just a switch; SwitchTo restarts the timers, and restarts the session only
        // if the fibre has open work.
        SwitchTo(fibre, _clock.Timestamp);
    }

    void IExecutionProfileSink.ActivityResumed(object? activity)
    {
        SwitchTo(activity, _clock.Timestamp);
    }

    public void ExceptionHandlerEntered(TelsarenFunction function, TelsarenFibre fibre, int frameDepth)
    {
        var timestamp = _clock.Timestamp;
        var state = SwitchTo(fibre, timestamp);
        // Pending calls are dropped without being recorded as native methods.
        state.Calls.Clear();
        var functionName = GetFunctionName(function);
        // Pops frames that are deeper than the handler or belong to another function, so the
        // handler's own frame ends on top. For example, with [Main@1, F@2, G@3] and a handler in F
        // at depth 2, only G is popped.
        while (state.Methods.Count > 0 && (state.Methods[^1].FrameDepth > frameDepth || !string.Equals(state.Methods[^1].Descriptor.DisplayName, functionName, StringComparison.Ordinal)))
            FinaliseLastMethod(state, timestamp);
        PauseSessionIfIdle(state, timestamp);
    }

    public ProfileReport Complete(ProfileCompletionKind completion)
    {
        // The first check under the lock returns an already built report without touching the
        // timers again.
        lock (_externalReportsGate)
            if (_completedReport is not null)
                return _completedReport;
        var now = _clock.Timestamp;
        if (_currentState is not null) Pause(_currentState, now);
        PauseSession(now);
        // Every fibre's open frames close at the same completion timestamp, so unfinished work
        // counts up to now; pending calls are cleared without being recorded.
        foreach (var state in _fibres.Values)
        {
            state.Calls.Clear();
            while (state.Methods.Count > 0) FinaliseLastMethod(state, now);
        }
        var active = ToTimeSpan(_activeDuration);
        // The divisor is at least 1, so a session with no active time gives 0% instead of dividing
        // by zero. Method percentage is self time over active time.
        var denominator = Math.Max(1, _activeDuration);
        var methods = _methods.Values.Select(method => new ProfileMethodResult
        {
            Id = method.Descriptor.Id,
            DisplayName = method.Descriptor.DisplayName,
            Kind = method.Descriptor.Kind,
            File = method.Descriptor.File,
            Line = method.Descriptor.Line,
            CallCount = method.Calls,
            TotalTime = ToTimeSpan(method.Total),
            SelfTime = ToTimeSpan(method.Self),
            AverageTime = ToTimeSpan(method.Calls == 0 ? 0 : method.Total / method.Calls),
            Percentage = method.Self * 100.0 / denominator
        }).OrderByDescending(method => method.SelfTime).ThenBy(method => method.DisplayName, StringComparer.OrdinalIgnoreCase).ToArray();
        var report = new ProfileReport
        {
            StartedAtUtc = _startedAtUtc,
            Completion = completion,
            WallDuration = ToTimeSpan(Math.Max(0, now - _startedAt)),
            ActiveDuration = active,
            WasTruncated = _wasTruncated,
            Methods = methods,
            CallTreeRoots = _roots.Values.OrderByDescending(node => node.Total)
                .Select(node => ToResult(node, denominator))
                .ToArray()
        };
        // Checked again under the lock; only the first report built is stored, and it merges a
        // snapshot of the external list.
        lock (_externalReportsGate)
        {
            if (_completedReport is not null)
                return _completedReport;
            _completedReport = MergeExternalReports(report, _externalReports.ToArray());
            return _completedReport;
        }
    }

    public string CompleteJson(ProfileCompletionKind completion)
    {
        return ProfileJson.Serialize(Complete(completion));
    }

    /// <summary>
    /// Active time is the local time plus the sum of the workers' times, and every percentage is
    /// recomputed against it. For example, local 2 s plus worker 1 s gives 3 s, so a 0.5 s self
    /// time is about 16.7%. The start time is the earliest, wall duration is the longest rather
    /// than a sum, and completion is the most severe.
    /// </summary>
    private static ProfileReport MergeExternalReports(
        ProfileReport localReport,
        IReadOnlyList<(string Scope, ProfileReport Report)> external)
    {
        if (external.Count == 0)
            return localReport;
        var active = localReport.ActiveDuration + TimeSpan.FromTicks(external.Sum(item => item.Report.ActiveDuration.Ticks));
        var denominator = Math.Max(1, active.Ticks);
        var methods = localReport.Methods.Select(method => WithPercentage(method, denominator))
            .Concat(external.SelectMany(item => item.Report.Methods.Select(method => ScopeMethod(method, item.Scope, denominator))))
            .OrderByDescending(method => method.SelfTime)
            .ThenBy(method => method.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var roots = localReport.CallTreeRoots.Select(node => WithPercentage(node, denominator))
            .Concat(external.SelectMany(item => item.Report.CallTreeRoots.Select(node => ScopeCallNode(node, item.Scope, denominator))))
            .OrderByDescending(node => node.TotalTime)
            .ThenBy(node => node.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new ProfileReport
        {
            SessionId = localReport.SessionId,
            ProjectName = localReport.ProjectName,
            TargetName = localReport.TargetName,
            StartedAtUtc = external.Select(item => item.Report.StartedAtUtc).Append(localReport.StartedAtUtc).Min(),
            Completion = external.Select(item => item.Report.Completion).Append(localReport.Completion).OrderByDescending(CompletionSeverity).First(),
            WallDuration = external.Select(item => item.Report.WallDuration).Append(localReport.WallDuration).Max(),
            ActiveDuration = active,
            WasTruncated = localReport.WasTruncated || external.Any(item => item.Report.WasTruncated),
            Methods = methods,
            CallTreeRoots = roots
        };
    }

    /// <summary>
    /// The scope prefix keeps worker entries from colliding with local ones that have the same id
    /// or name.
    /// </summary>
    private static ProfileMethodResult ScopeMethod(ProfileMethodResult method, string scope, long denominator)
    {
        var scoped = method with
        {
            Id = "worker|" + scope + "|" + method.Id,
            DisplayName = "[Worker " + scope + "] " + method.DisplayName
        };
        return WithPercentage(scoped, denominator);
    }

    private static ProfileMethodResult WithPercentage(ProfileMethodResult method, long denominator)
    {
        // Method percentages use self time.
        return method with { Percentage = method.SelfTime.Ticks * 100.0 / denominator };
    }

    /// <summary>
    /// The prefix is applied through the whole subtree, so every worker node is marked.
    /// </summary>
    private static ProfileCallNode ScopeCallNode(ProfileCallNode node, string scope, long denominator)
    {
        var scoped = node with
        {
            MethodId = "worker|" + scope + "|" + node.MethodId,
            DisplayName = "[Worker " + scope + "] " + node.DisplayName,
            Children = node.Children.Select(child => ScopeCallNode(child, scope, denominator)).ToArray()
        };
        return WithPercentage(scoped, denominator);
    }

    private static ProfileCallNode WithPercentage(ProfileCallNode node, long denominator)
    {
        return node with
        {
            Percentage = node.TotalTime.Ticks * 100.0 / denominator,
            Children = node.Children.Select(child => WithPercentage(child, denominator)).ToArray()
        };
    }

    /// <summary>
    /// The highest value wins the merge, so Cancelled outranks Exception and both outrank any other
    /// kind.
    /// </summary>
    private static int CompletionSeverity(ProfileCompletionKind completion) => completion switch
    {
        ProfileCompletionKind.Exception => 1,
        ProfileCompletionKind.Cancelled => 2,
        _ => 0
    };

    /// <summary>
    /// Does nothing when the key is already current. Otherwise it pauses the old state and the
    /// session, creates the new state on first use, restarts its timers, and resumes the session
    /// only if the new state has open work.
    /// </summary>
    private FibreProfileState SwitchTo(object? fibre, long now)
    {
        var key = fibre ?? _mainFibre;
        if (!ReferenceEquals(key, _currentFibreKey))
        {
            _previousState = _currentState;
            if (_currentState is not null) Pause(_currentState, now);
            PauseSession(now);
            _currentFibreKey = key;
            if (!_fibres.TryGetValue(key, out _currentState))
            {
                _currentState = new FibreProfileState();
                _fibres.Add(key, _currentState);
            }
            Resume(_currentState, now);
            if (HasActivity(_currentState))
                ResumeSession(now);
        }
        return _currentState!;
    }

    private static bool HasActivity(FibreProfileState state) =>
        state.Methods.Count > 0 || state.Calls.Count > 0;

    /// <summary>
    /// Pauses every open frame and call together; one that is already paused adds nothing.
    /// </summary>
    private static void Pause(FibreProfileState state, long now)
    {
        foreach (var method in state.Methods) Pause(method, now);
        foreach (var call in state.Calls) Pause(call, now);
    }

    private static void Resume(FibreProfileState state, long now)
    {
        // Only paused entries get a new start time, so an entry that is already running keeps its
        // interval.
        foreach (var method in state.Methods)
            if (!method.IsRunning) { method.RunningSince = now; method.IsRunning = true; }
        foreach (var call in state.Calls)
            if (!call.IsRunning) { call.RunningSince = now; call.IsRunning = true; }
    }

    private static void Pause(ActiveMethod method, long now)
    {
        if (!method.IsRunning) return;
        // Adds the ticks since the last start, clamped at zero if the clock reads earlier. The
        // IsRunning check stops repeated pauses from counting the same span twice.
        method.ActiveTicks += Math.Max(0, now - method.RunningSince);
        method.IsRunning = false;
    }

    private static void Pause(PendingCall call, long now)
    {
        if (!call.IsRunning) return;
        call.ActiveTicks += Math.Max(0, now - call.RunningSince);
        call.IsRunning = false;
    }

    private void PauseSession(long now)
    {
        if (!_isSessionActive) return;
        // The clamp keeps the active total from shrinking if the clock steps back.
        _activeDuration += Math.Max(0, now - _activeStartedAt);
        _isSessionActive = false;
    }

    private void PauseSessionIfIdle(FibreProfileState state, long now)
    {
        if (!HasActivity(state)) PauseSession(now);
    }

    private void ResumeSession(long now)
    {
        if (_isSessionActive) return;
        _activeStartedAt = now;
        _isSessionActive = true;
    }

    /// <summary>
    /// Pops the top frame and books its ticks. Total is added only when no frame of the same id
    /// stays open below, so recursion counts the outer span once. For example, A with 100 ticks
    /// around an inner A with 40 gives Total 100 and Self 60 + 40 = 100.
    /// </summary>
    private void FinaliseLastMethod(FibreProfileState state, long now)
    {
        var method = state.Methods[^1];
        state.Methods.RemoveAt(state.Methods.Count - 1);
        Pause(method, now);
        var self = Math.Max(0, method.ActiveTicks - method.ChildTicks);
        var total = GetOrAddMethod(method.Descriptor);
        if (!state.Methods.Exists(active => active.Descriptor.Id == method.Descriptor.Id))
            total.Total += method.ActiveTicks;
        total.Self += self;
        if (method.Node is not null)
        {
            if (!state.Methods.Exists(active => ReferenceEquals(active.Node, method.Node)))
                method.Node.Total += method.ActiveTicks;
            method.Node.Self += self;
        }
        // The frame below and the top pending call each gain this frame's whole active time as
        // child time.
        if (state.Methods.Count > 0)
            state.Methods[^1].ChildTicks += method.ActiveTicks;
        if (state.Calls.Count > 0)
            state.Calls[^1].ChildTicks += method.ActiveTicks;
    }

    private MethodAccumulator GetOrAddMethod(MethodDescriptor descriptor)
    {
        if (!_methods.TryGetValue(descriptor.Id, out var result))
        {
            result = new MethodAccumulator(descriptor);
            _methods.Add(descriptor.Id, result);
        }
        return result;
    }

    /// <summary>
    /// If a frame of the same id with a node is still open, that node is reused and its recursion
    /// count rises. Otherwise the node goes under the parent frame's node, or among the roots when
    /// there is no parent or the parent had no node. Existing nodes are still returned after the
    /// cap; only new ones are refused.
    /// </summary>
    private NodeAccumulator? GetOrAddNode(FibreProfileState state, MethodDescriptor descriptor, ActiveMethod? explicitParent = null)
    {
        foreach (var active in state.Methods)
        {
            // Record only the outermost instance of recursive methods.
            if (active.Node is not null && active.Descriptor.Id == descriptor.Id)
            {
                active.Node.RecursionCount++;
                return active.Node;
            }
        }
        var parent = explicitParent ?? (state.Methods.Count > 0 ? state.Methods[^1] : null);
        var branch = parent?.Node?.Children ?? _roots;
        if (branch.TryGetValue(descriptor.Id, out var existing))
            return existing;
        if (_nodeCount >= _maximumCallTreeNodes)
        {
            _wasTruncated = true;
            return null;
        }
        var node = new NodeAccumulator(descriptor);
        branch.Add(descriptor.Id, node);
        _nodeCount++;
        return node;
    }

    /// <summary>
    /// Builds the result tree recursively, with children ordered by total time descending and
    /// percentage taken from total time.
    /// </summary>
    private ProfileCallNode ToResult(NodeAccumulator node, long denominator)
    {
        return new ProfileCallNode
        {
            MethodId = node.Descriptor.Id,
            DisplayName = node.Descriptor.DisplayName,
            Kind = node.Descriptor.Kind,
            File = node.Descriptor.File,
            Line = node.Descriptor.Line,
            CallCount = node.Calls,
            RecursionCount = node.RecursionCount,
            TotalTime = ToTimeSpan(node.Total),
            SelfTime = ToTimeSpan(node.Self),
            AverageTime = ToTimeSpan(node.Calls == 0 ? 0 : node.Total / node.Calls),
            Percentage = node.Total * 100.0 / denominator,
            Children = node.Children.Values.OrderByDescending(child => child.Total).Select(child => ToResult(child, denominator)).ToArray()
        };
    }

    private static MethodDescriptor CreateTelsarenDescriptor(TelsarenFunction function, SourceLocation location)
    {
        var displayName = GetFunctionName(function);
        var file = location.Line > 0 ? location.File : null;
        // The id joins name, file and line, so functions with the same name in different places
        // stay separate. The file is dropped when the line is not positive.
        return new MethodDescriptor($"telsaren|{displayName}|{file}|{location.Line}", displayName,
            ProfileMethodKind.Telsaren, file, location.Line);
    }

    /// <summary>
    /// Native ids carry a "native|" prefix and no location, so every native call with the same name
    /// adds to one entry.
    /// </summary>
    private static MethodDescriptor CreateNativeDescriptor(string displayName) =>
        new("native|" + displayName, displayName, ProfileMethodKind.Native, null, 0);

    /// <summary>
    /// Falls back to Name when DisplayName is null or blank.
    /// </summary>
    private static string GetFunctionName(TelsarenFunction function) =>
        string.IsNullOrWhiteSpace(function.DisplayName) ? function.Name : function.DisplayName!;

    /// <summary>
    /// Clock ticks are scaled by ten million over Frequency to get TimeSpan ticks. For example,
    /// 2,500 ticks at a frequency of 1,000,000 give 25,000 ticks, or 2.5 ms. Values of zero or less
    /// give zero.
    /// </summary>
    private TimeSpan ToTimeSpan(long timestampTicks)
    {
        if (timestampTicks <= 0)
            return TimeSpan.Zero;
        return TimeSpan.FromTicks((long)(timestampTicks * 10_000_000.0 / _clock.Frequency));
    }

    private sealed record MethodDescriptor(string Id, string DisplayName, ProfileMethodKind Kind, string? File, int Line);

    private sealed class ReferenceIdentityComparer : IEqualityComparer<object>
    {
        public static ReferenceIdentityComparer Instance { get; } = new();
        public bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        /// <summary>
        /// RuntimeHelpers.GetHashCode ignores GetHashCode overrides, matching the reference
        /// equality above.
        /// </summary>
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }

    private sealed class MethodAccumulator
    {
        public MethodAccumulator(MethodDescriptor descriptor) => Descriptor = descriptor;
        public MethodDescriptor Descriptor { get; }
        public long Calls;
        public long Total;
        public long Self;
    }

    /// <summary>
    /// One call-tree position; Children is keyed by descriptor Id, so repeated calls from the same
    /// parent add to one node.
    /// </summary>
    private sealed class NodeAccumulator
    {
        public NodeAccumulator(MethodDescriptor descriptor)
        {
            Descriptor = descriptor;
            Children = new(StringComparer.Ordinal);
        }
        public MethodDescriptor Descriptor { get; }
        public Dictionary<string, NodeAccumulator> Children { get; }
        public long Calls;
        public int RecursionCount;
        public long Total;
        public long Self;
    }

    /// <summary>
    /// One open method frame. ActiveTicks adds up only running intervals, ChildTicks holds time
    /// spent in nested frames and calls, and FrameDepth lets exception unwinding find the handler.
    /// </summary>
    private sealed class ActiveMethod
    {
        public ActiveMethod(MethodDescriptor descriptor, NodeAccumulator? node, long startedAt, int frameDepth)
        {
            Descriptor = descriptor;
            Node = node;
            RunningSince = startedAt;
            IsRunning = true;
            FrameDepth = frameDepth;
        }
        public MethodDescriptor Descriptor { get; }
        public NodeAccumulator? Node { get; }
        public int FrameDepth { get; }
        public long ActiveTicks;
        public long ChildTicks;
        public long RunningSince;
        public bool IsRunning;
    }

    /// <summary>
    /// One open native call. IsManaged is set when a method is entered while this call is the
    /// caller.
    /// </summary>
    private sealed class PendingCall
    {
        public PendingCall(string displayName, SourceLocation location, ActiveMethod? parent, long startedAt)
        {
            DisplayName = displayName;
            Location = location;
            Parent = parent;
            RunningSince = startedAt;
            IsRunning = true;
        }
        public string DisplayName { get; }
        public SourceLocation Location { get; }
        public ActiveMethod? Parent { get; }
        public long ActiveTicks;
        public long ChildTicks;
        public long RunningSince;
        public bool IsRunning;
        public bool IsManaged;
    }

    /// <summary>
    /// Per-fibre stacks of open frames and pending calls; the top of each is the last element.
    /// </summary>
    private sealed class FibreProfileState
    {
        public List<ActiveMethod> Methods { get; } = [];
        public List<PendingCall> Calls { get; } = [];
    }
}
