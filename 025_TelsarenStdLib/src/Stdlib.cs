/*
 * Registers the standard library's native groups with a registry and implements the Shell class,
 * which runs external commands in blocking or streaming mode. Execute runs a process to completion
 * on the calling thread through RunProcess, filling Result, ErrorOutput and ExitCode in the
 * instance's ShellState. Start hands the process to a ShellRun. Its thread-pool readers only
 * buffer text and post callbacks, so DataAvailable, ErrorAvailable and Completed events, state
 * updates and cleanup all happen on the execution thread. A streaming run ends through
 * FinalizeCheck, once the exit and both stream ends are seen or a post-kill grace timer forces it.
 * It can also end through CloseNative when the execution tears down.
 */
using Telsaren.Compiler;
using Telsaren.VM;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.StdLib;

public static partial class SharedNativeGroups
{
    public static void Register(IExecutionNativeRegistry registry)
    {
        // Timer durations are configured only when the registry also implements
        // IExecutionTimerRegistry, with bounds 0 to int.MaxValue.
        if (registry is IExecutionTimerRegistry timerRegistry)
        {
            timerRegistry.ConfigureTimerDuration((value, member, allowInfinite) =>
                DurationBackend.ToTimerTimeSpan(
                    value,
                    member,
                    allowInfinite,
                    0,
                    int.MaxValue));
        }

        ConsoleNativeFunctions.Register(registry);
        WorkerMethods.RegisterApplication(registry, null);
        ApplicationMethods.Register(registry);
        SystemMethods.Register(registry);
        KeyMethods.Register(registry);
        TimerMethods.Register(registry, null, null);
        URLConnectionMethods.Register(registry);
        HTTPResponseMethods.Register(registry);
        MultipartFormDataMethods.Register(registry);
        LLMMethods.Register(registry);
        SerialMethods.RegisterSerialDevice(registry);
        SerialMethods.RegisterSerialConnection(registry);
        TCPClientMethods.Register(registry);
        TCPServerMethods.Register(registry);
        UDPSocketMethods.Register(registry);
        WebSocketMethods.Register(registry);
        ShellMethods.Register(registry);
        ObjectMethods.Register(registry);
        URLMethods.Register(registry);
        StringMethods.Register(registry);
        IntegerMethods.Register(registry);
        Integer32Methods.Register(registry);
        DoubleMethods.Register(registry);
        CurrencyMethods.Register(registry);
        DecimalMethods.Register(registry);
        DurationMethods.Register(registry);
        DateTimeMethods.Register(registry);
        ColourMethods.Register(registry);
        ExceptionMethods.Register(registry);
        CriticalSectionMethods.Register(registry);
        ArrayMethods.RegisterStorage(registry);
        ArrayMethods.RegisterProperties(registry);
        ArrayMethods.RegisterIteration(registry);
        DictionaryMethods.RegisterConstruction(registry);
        DictionaryMethods.RegisterStorage(registry);
        DictionaryMethods.RegisterProperties(registry);
        DictionaryMethods.RegisterIteration(registry);
        HashSetMethods.Register(registry);
        IteratorMethods.Register(registry);
        IntrospectionMethods.RegisterGlobalFunctions(registry);
        IntrospectionMethods.RegisterTypeInfoIdentity(registry);
        IntrospectionMethods.RegisterTypeInfoEvents(registry);
        IntrospectionMethods.RegisterTypeInfoMethods(registry);
        IntrospectionMethods.RegisterTypeInfoProperties(registry);
        IntrospectionMethods.RegisterMethodInfoMembers(registry);
        IntrospectionMethods.RegisterParameterInfoMembers(registry);
        IntrospectionMethods.RegisterPropertyInfoMembers(registry);
        IntrospectionMethods.RegisterFieldInfoMembers(registry);
        ArrayMethods.RegisterCallbacks(registry);
        MathsMethods.Register(registry);
        RandomMethods.Register(registry);
        EncodingMethods.Register(registry);
        EndOfLineMethods.Register(registry);
        CommandLineParserMethods.Register(registry);
        Vector2Methods.Register(registry);
        MatrixMethods.Register(registry);
        LocaleMethods.Register(registry);
        TimeZoneMethods.Register(registry);
        MemoryBlockMethods.Register(registry);
        CompressionMethods.Register(registry);
        PathGridMethods.Register(registry);
        JSONItemMethods.Register(registry);
        XMLNodeMethods.Register(registry);
        HTMLDocumentMethods.Register(registry);
        HTMLElementMethods.Register(registry);
        RegExMethods.Register(registry);
        CryptoMethods.Register(registry);
        QRCodeMethods.Register(registry);
        BarcodeMethods.Register(registry);
        FileSystemItemMethods.Register(registry);
        SpecialFolderMethods.Register(registry);
        VolumeMethods.Register(registry);
        BinaryStreamMethods.Register(registry);
        BZip2ReaderMethods.Register(registry);
        TextStreamMethods.Register(registry);
        ZipMethods.Register(registry);
        SQLiteDatabaseMethods.Register(registry);
        MySQLDatabaseMethods.Register(registry);
        PostgreSQLDatabaseMethods.Register(registry);
        PostgreSQLNotificationListenerMethods.Register(registry);
        SQLServerDatabaseMethods.Register(registry);
        ODBCDatabaseMethods.Register(registry);
        RecordSetMethods.Register(registry);
        DatabaseColumnMethods.Register(registry);
        DatabaseRowMethods.Register(registry);
        PreparedStatementMethods.Register(registry);
        SevenZipMethods.Register(registry);
    }

    /// <summary>
    /// Registers Array.Any and Array.All, each taking one argument and sharing Test; requireAll
    /// selects between the any-match and all-match behaviour.
    /// </summary>
    internal static void RegisterArrayPredicates(IExecutionNativeRegistry registry)
    {
        registry.RegisterNativeMethod("Array", "Any", 1,
            (ITelsarenExecution execution, ReadOnlySpan<Value> args) => Test(execution, args, requireAll: false));
        registry.RegisterNativeMethod("Array", "All", 1,
            (ITelsarenExecution execution, ReadOnlySpan<Value> args) => Test(execution, args, requireAll: true));
    }
}

/// <summary>
/// Shell.* library methods — running external commands/programs.
/// </summary>
internal static partial class ShellMethods
{
    /// <summary>Register Shell constructor and methods with the VM.</summary>
    public static void Register(Telsaren.VM.VM vm)
        => Register(new VmNativeRegistry(vm));

    /// <summary>
    /// Every Execute and Start variant reads the Timeout and WorkingDirectory fields at call time.
    /// The one-argument forms run through the platform shell. The two-argument forms launch the
    /// program directly, passing each array element as a separate argument.
    /// </summary>
    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod("Shell", "Constructor", 0,
            (_, args) => Value.NothingValue);

        // (command As String) — run via platform shell
        vm.RegisterNativeMethod("Shell", "Execute", 1, (_, args) =>
        {
            var state = GetState(args);
            var command = args[1].AsString;
            var timeoutMs = GetTimeout((TelsarenInstance)args[0].AsObject);
            var wd = GetWorkingDirectory((TelsarenInstance)args[0].AsObject);
            var startInfo = BuildShellStartInfo(command, wd);
            RunProcess(state, startInfo, timeoutMs);
            return Value.NothingValue;
        });

        // (command As String, args As Array(Of String)) — run program directly
        vm.RegisterNativeMethod("Shell", "Execute", 2, (_, args) =>
        {
            // The argument type is validated before any state is read or reset, so a bad call
            // leaves the previous results intact.
            if (!args[2].IsArray || args[2].AsArray is not TelsarenArray argsArray)
                throw new RuntimeError("Shell.Execute expects Array(Of String) as the second argument.", SourceLocation.None);
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            var command = args[1].AsString;
            var timeoutMs = GetTimeout(instance);
            var wd = GetWorkingDirectory(instance);
            var startInfo = BuildDirectStartInfo(command, argsArray, wd);
            RunProcess(state, startInfo, timeoutMs);
            return Value.NothingValue;
        });

        // (command As String) — streaming via platform shell
        vm.RegisterNativeMethod("Shell", "Start", 1, (execution, args) =>
        {
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            var command = args[1].AsString;
            var timeoutMs = GetTimeout(instance);
            var wd = GetWorkingDirectory(instance);
            var startInfo = BuildShellStartInfo(command, wd);
            StartStreaming(execution, instance, state, startInfo, timeoutMs);
            return Value.NothingValue;
        });

        // (command As String, args As Array(Of String)) — streaming run program directly
        vm.RegisterNativeMethod("Shell", "Start", 2, (execution, args) =>
        {
            if (!args[2].IsArray || args[2].AsArray is not TelsarenArray argsArray)
                throw new RuntimeError("Shell.Start expects Array(Of String) as the second argument.", SourceLocation.None);
            var instance = (TelsarenInstance)args[0].AsObject;
            var state = GetState(args);
            var command = args[1].AsString;
            var timeoutMs = GetTimeout(instance);
            var wd = GetWorkingDirectory(instance);
            var startInfo = BuildDirectStartInfo(command, argsArray, wd);
            StartStreaming(execution, instance, state, startInfo, timeoutMs);
            return Value.NothingValue;
        });

        // Only streaming runs set CurrentRun, so Terminate has no effect on a blocking Execute or
        // when nothing is running.
        vm.RegisterNativeMethod("Shell", "Terminate", 0, (_, args) =>
        {
            var state = GetState(args);
            state.CurrentRun?.TerminateByUser();
            return Value.NothingValue;
        });

        // The launched process is neither waited on nor tracked. The result only reports whether
        // Process.Start returned a Process object.
        vm.RegisterNativeSharedMethod("Shell", "Launch", 1, (_, args) =>
        {
            var command = args[0].AsString;
            var startInfo = ProcessLaunch.CreateShellStartInfo(command, null);
            var proc = Process.Start(startInfo);
            return Value.Bool(proc != null);
        });

        vm.RegisterNativeSharedMethod("Shell", "Launch", 2, (_, args) =>
        {
            if (!args[1].IsArray || args[1].AsArray is not TelsarenArray argsArray)
                throw new RuntimeError("Shell.Launch expects Array(Of String) as the second argument.", SourceLocation.None);
            var command = args[0].AsString;
            var argItems = new List<string>();
            for (int i = 0; i < argsArray.Count; i++)
                argItems.Add(argsArray[i].AsString);
            var startInfo = ProcessLaunch.CreateDirectStartInfo(command, argItems, null);
            var proc = Process.Start(startInfo);
            return Value.Bool(proc != null);
        });

        // These properties report the latest run. During a streaming run, Result and ErrorOutput
        // grow as chunks are drained.
        vm.RegisterNativeProperty("Shell", "Result", (_, args) =>
        {
            var state = GetState(args);
            return Value.Str(state.Result);
        });

        vm.RegisterNativeProperty("Shell", "ErrorOutput", (_, args) =>
        {
            var state = GetState(args);
            return Value.Str(state.ErrorOutput);
        });

        vm.RegisterNativeProperty("Shell", "ExitCode", (_, args) =>
        {
            var state = GetState(args);
            return Value.Int(state.ExitCode);
        });

        vm.RegisterNativeProperty("Shell", "IsRunning", (_, args) =>
        {
            var state = GetState(args);
            return Value.Bool(state.IsRunning);
        });

        vm.RegisterNativeProperty("Shell", "TimedOut", (_, args) =>
        {
            var state = GetState(args);
            return Value.Bool(state.TimedOut);
        });
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    // ConditionalWeakTable keyed on the Shell instance, so the per-object
    // state entry is removed automatically when the instance is collected
    // and this table never keeps a Shell alive through its state entry.
    private static readonly ConditionalWeakTable<TelsarenInstance, ShellState> StateTable = new();

    /// <summary>
    /// A missing Timeout field yields -1, the sentinel RunProcess and ShellRun.Begin treat as
    /// waiting without limit.
    /// </summary>
    private static int GetTimeout(TelsarenInstance instance)
    {
        if (instance.TryGetField("Timeout", out var tv))
            return ToTimeoutMilliseconds(tv);
        return -1;
    }

    /// <summary>
    /// An infinite duration maps to -1, and finite values are converted with a minimum of 1.
    /// </summary>
    internal static int ToTimeoutMilliseconds(Value value)
        => DurationBackend.ToWholeMilliseconds(
            value,
            "Shell.Timeout",
            allowInfinite: true,
            infiniteValue: -1,
            minimum: 1);

    /// <summary>
    /// A missing field gives an empty string, which ProcessStartInfo treats as the current
    /// directory.
    /// </summary>
    private static string GetWorkingDirectory(TelsarenInstance instance)
    {
        if (instance.TryGetField("WorkingDirectory", out var wd))
            return wd.AsString;
        return "";
    }

    private static ProcessStartInfo BuildShellStartInfo(string command, string workingDirectory)
    {
        var psi = new ProcessStartInfo
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
        };

        // With /s, cmd strips only the outermost quote pair, so the command's own quotes survive.
        // For example, "a b.exe" x becomes /s /c ""a b.exe" x". Elsewhere the command is passed to
        // sh as one argv entry, with no re-quoting.
        if (OperatingSystem.IsWindows())
        {
            psi.FileName = "cmd";
            psi.Arguments = $"/s /c \"{command}\"";
        }
        else
        {
            psi.FileName = "/bin/sh";
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
        }

        return psi;
    }

    private static ProcessStartInfo BuildDirectStartInfo(string command, TelsarenArray argsArray, string workingDirectory)
    {
        var psi = new ProcessStartInfo
        {
            FileName = command,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory,
        };

        // ArgumentList quotes each element as needed, so elements containing spaces arrive as
        // single arguments.
        foreach (var item in argsArray)
            psi.ArgumentList.Add(item.AsString);

        return psi;
    }

    /// <summary>
    /// Shared by both paths so a Shell instance runs at most one command at a time.
    /// </summary>
    private static void ThrowIfAlreadyRunning(ShellState state)
    {
        if (state.IsRunning)
            throw new RuntimeError(
                "A command is already running on this Shell. Call Terminate() or wait for the Completed event first.",
                SourceLocation.None,
                ErrorCategory.Shell);
    }

    private static void RunProcess(ShellState state, ProcessStartInfo startInfo, int timeoutMs)
    {
        ThrowIfAlreadyRunning(state);

        // State is reset before launching, so a failed launch leaves empty output and ExitCode -1.
        state.IsRunning = true;
        state.Result = "";
        state.ErrorOutput = "";
        state.ExitCode = 0;
        state.TimedOut = false;

        Process proc;
        try
        {
            proc = Process.Start(startInfo)!;
        }
        catch (Exception ex)
        {
            state.IsRunning = false;
            state.ExitCode = -1;
            throw new RuntimeError($"Failed to launch process: {ex.Message}", SourceLocation.None, ErrorCategory.Shell)
            {
                ExtraFields = new Dictionary<string, Value>
                {
                    ["ExitCode"] = Value.Int(-1),
                }
            };
        }

        try
        {
            // Both pipes start draining before the wait; waiting first could stall a child that
            // blocks writing to a full pipe.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();

            bool exited;
            if (timeoutMs == -1)
            {
                proc.WaitForExit();
                exited = true;
            }
            else
            {
                exited = proc.WaitForExit(timeoutMs);
            }

            if (!exited)
            {
                // Kill failures are ignored because the process may have exited between the wait
                // and the kill.
                try { proc.Kill(entireProcessTree: true); } catch { }
                state.ExitCode = -1;
                state.TimedOut = true;
            }

            // After the kill closes the pipes these reads finish, so output captured before a
            // timeout is still stored before the timeout error is raised.
            state.Result = stdoutTask.GetAwaiter().GetResult();
            state.ErrorOutput = stderrTask.GetAwaiter().GetResult();

            if (!exited)
                throw new RuntimeError($"Process timed out after {timeoutMs} ms.", SourceLocation.None, ErrorCategory.Shell)
                {
                    ExtraFields = new Dictionary<string, Value>
                    {
                        ["ExitCode"] = Value.Int(-1),
                    }
                };

            // The real exit code is only recorded on a normal exit; a timeout leaves the -1 set
            // above.
            state.ExitCode = proc.ExitCode;
        }
        finally
        {
            // IsRunning is cleared on every path. The kill also covers a process still alive when
            // an exception left the try block early.
            state.IsRunning = false;
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            proc.Dispose();
        }
    }

    private static void StartStreaming(
        ITelsarenExecution execution,
        TelsarenInstance instance,
        ShellState state,
        ProcessStartInfo startInfo,
        int timeoutMs)
    {
        // Unlike RunProcess, IsRunning is set only after a successful launch, so a launch failure
        // leaves it False.
        ThrowIfAlreadyRunning(state);

        state.Result = "";
        state.ErrorOutput = "";
        state.ExitCode = 0;
        state.TimedOut = false;

        Process proc;
        try
        {
            proc = Process.Start(startInfo)!;
        }
        catch (Exception ex)
        {
            throw new RuntimeError($"Failed to launch process: {ex.Message}", SourceLocation.None, ErrorCategory.Shell)
            {
                ExtraFields = new Dictionary<string, Value>
                {
                    ["ExitCode"] = Value.Int(-1),
                }
            };
        }

        var run = new ShellRun(execution, instance, state, proc);

        // CurrentRun is published before Begin. If Begin throws, its CloseNative call then
        // recognises the run as current and resets IsRunning and CurrentRun.
        state.CurrentRun = run;
        state.IsRunning = true;

        run.Begin(timeoutMs);
    }

    /// <summary>
    /// Raises the named event on the instance as a Shell event with the given argument values.
    /// </summary>
    internal static void FireShellEvent(
        ITelsarenExecution execution,
        TelsarenInstance instance,
        string eventName,
        Value[] args)
    {
        ExecutionEvents.Raise(execution, Value.Obj(instance), "Shell", eventName, args);
    }
}

/// <summary>
/// State container stored per Shell instance via ConditionalWeakTable, so entries
/// do not leak when instances are collected. <see cref="CurrentRun"/> is
/// volatile — race-free publication of the most recently started run.
/// </summary>
internal class ShellState
{
    /// <summary>
    /// Result and ErrorOutput are plain fields; streaming runs only append to them from
    /// execution-thread callbacks.
    /// </summary>
    public string Result = "";
    public string ErrorOutput = "";
    public int ExitCode;
    public volatile bool IsRunning;
    public volatile bool TimedOut;
    public volatile ShellRun CurrentRun;
}

/// <summary>
/// One asynchronous execution of a Shell command.
///
/// Three parallel continuations (stdout capture, stderr capture, exit wait)
/// only buffer captured text and post a single drain callback through the
/// execution's callback bridge (which marshals back onto the
/// execution thread). All event delivery, operation
/// completion and cleanup happen on that execution thread through one
/// idempotent finalizer, so neither process-stdio state nor an event handler
/// is ever touched from a thread-pool continuation.
///
/// Cleanup (CloseNative) kills the process and disposes it; the per-run timeout and
/// post-kill grace timers are tracked here too so their lifetimes cannot outlive
/// run finalization.
/// </summary>
internal sealed class ShellRun
{
    /// <summary>
    /// How long after a kill the run waits for its streams and exit before finalization is forced.
    /// </summary>
    private static readonly TimeSpan PostKillDrainGrace = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Each read fills at most 4096 characters, so one chunk posted to the execution is at most
    /// that size.
    /// </summary>
    private const int ReadCharBufferSize = 4096;

    private readonly ITelsarenExecution _execution;
    private readonly TelsarenInstance _instance;
    private readonly ShellState _state;
    private readonly Process _process;
    private readonly object _sync = new();
    // StringBuilder staging keeps each chunk O(chunk). The exposed
    // Stdout/ErrorOutput strings are still fully materialized per event,
    // which preserves their observable (immutable string) API.
    private readonly StringBuilder _pendingStdout = new();
    private readonly StringBuilder _pendingStderr = new();

    // All guarded by _sync. _finalized is the single cross-thread completion
    // claim: the run may be completed only by whoever sets it once.
    private bool _stdoutScheduled;
    /// <summary>
    /// A scheduled flag means a DrainChunk for that stream is already posted, so at most one drain
    /// per stream is pending.
    /// </summary>
    private bool _stderrScheduled;
    private bool _stdoutDone;
    private bool _stderrDone;
    /// <summary>
    /// Completion needs _exited plus both done flags unless the grace timer forces it.
    /// </summary>
    private bool _exited;
    /// <summary>
    /// Set only by the timeout path; it makes FinalizeRun report exit code -1 and TimedOut True.
    /// </summary>
    private bool _timedOut;
    private bool _finalized;
    /// <summary>
    /// Separate from _finalized so CloseNative releases resources exactly once, even after a normal
    /// finalization.
    /// </summary>
    private bool _disposed;
    private IExecutionNativeOperation _operation;
    private IExecutionNativeCallbacks _callbacks;
    private Timer _graceTimer;

    public Timer TimeoutTimer;

    public ShellRun(ITelsarenExecution execution, TelsarenInstance instance, ShellState state, Process process)
    {
        _execution = execution;
        _instance = instance;
        _state = state;
        _process = process;
    }

    /// <summary>
    /// Starts the continuations and timers once the operation bridge is in
    /// place. Non-blocking: returns immediately after the calls are scheduled.
    /// </summary>
    public void Begin(int timeoutMs)
    {
        try
        {
            // Both the callback bridge and the operation get CloseNative as their close callback;
            // the _disposed check makes the second call a no-op.
            _callbacks = _execution.CreateNativeCallbacks(CloseNative);
            var owner = Value.Obj(_instance);
            _operation = _execution.BeginNativeOperation(
                new ReadOnlySpan<Value>(in owner),
                CloseNative);

            // -1 means no timer; otherwise a one-shot timer fires once after timeoutMs.
            if (timeoutMs != -1)
            {
                TimeoutTimer = new Timer(_ => OnTimeoutElapsed(), null, timeoutMs, Timeout.Infinite);
            }
        }
        catch
        {
            // CloseNative kills the process and resets state; the partially created bridge and
            // operation are then released.
            CloseNative();
            _callbacks?.Dispose();
            _operation?.Cancel();
            throw;
        }

        // The readers start only after _callbacks exists, because EnqueueChunk and
        // ScheduleFinalizeCheck post through it.
        _ = ReadStreamAsync(isStdout: true);
        _ = ReadStreamAsync(isStdout: false);
        _ = WatchExitAsync();
    }

    // ── Timeout / termination ──────────────────────────────────────────────

    public void OnTimeoutElapsed()
    {
        lock (_sync)
        {
            if (_finalized) return;
            _timedOut = true;
        }

        KillProcessTree();
        StartGraceTimer();
        // A non-forced check completes the run if the streams and exit are already seen; otherwise
        // the grace timer forces it within two seconds.
        ScheduleFinalizeCheck(force: false);
    }

    /// <summary>
    /// Shell.Terminate(): request an early stop. The process is killed and
    /// the run then completes normally through the usual drain path, so
    /// IsRunning transitions back to False and no dangling event loop remains.
    /// </summary>
    public void TerminateByUser()
    {
        lock (_sync)
        {
            if (_finalized) return;
        }

        // Same path as a timeout but without setting _timedOut, so the exit code is read from the
        // killed process.
        KillProcessTree();
        StartGraceTimer();
        ScheduleFinalizeCheck(force: false);
    }

    // ── Continuations (thread-pool, capture only) ──────────────────────────

    private async Task ReadStreamAsync(bool isStdout)
    {
        var reader = isStdout ? _process.StandardOutput : _process.StandardError;
        // One reusable buffer per read loop: no per-chunk array allocation.
        var buffer = new char[ReadCharBufferSize];
        try
        {
            while (true)
            {
                int read = await reader.ReadAsync(buffer.AsMemory()).ConfigureAwait(false);
                // A zero read means end of stream. Read exceptions are swallowed below and also
                // treated as end of stream, so the done flag is always set.
                if (read <= 0)
                    break;
                EnqueueChunk(isStdout, new string(buffer, 0, read));
            }
        }
        catch
        {
        }

        lock (_sync)
        {
            if (isStdout) _stdoutDone = true; else _stderrDone = true;
        }
        ScheduleFinalizeCheck(force: false);
    }

    private async Task WatchExitAsync()
    {
        try
        {
            await _process.WaitForExitAsync().ConfigureAwait(false);
        }
        catch
        {
            // The exit code is read when the run is finalized (-1 if unavailable).
        }

        lock (_sync)
        {
            _exited = true;
        }
        ScheduleFinalizeCheck(force: false);
    }

    private void EnqueueChunk(bool isStdout, string text)
    {
        lock (_sync)
        {
            if (_finalized)
                return;

            var pending = isStdout ? _pendingStdout : _pendingStderr;
            var scheduled = isStdout ? _stdoutScheduled : _stderrScheduled;

            pending.Append(text);
            // Only the first chunk since the last drain posts a callback; later chunks coalesce.
            // For example, three 100-character chunks arriving before the drain give one event
            // carrying 300 characters.
            if (scheduled)
                return;
            if (isStdout) _stdoutScheduled = true; else _stderrScheduled = true;
        }

        // Posted outside the lock so the bridge is never called while _sync is held.
        _callbacks.Post(_ => DrainChunk(isStdout), null);
    }

    private void KillProcessTree()
    {
        try { _process.Kill(entireProcessTree: true); } catch { }
    }

    private void StartGraceTimer()
    {
        lock (_sync)
        {
            // Started once even when both a timeout and Terminate occur, and never after
            // finalization.
            if (_finalized || _graceTimer != null)
                return;
            _graceTimer = new Timer(_ => ScheduleFinalizeCheck(force: true), null, PostKillDrainGrace, Timeout.InfiniteTimeSpan);
        }
    }

    private void ScheduleFinalizeCheck(bool force)
    {
        _callbacks.Post(_ => FinalizeCheck(force), null);
    }

    // ── Execution-thread callbacks ──────────────────────────────────────────

    private void DrainChunk(bool isStdout)
    {
        string chunk;
        lock (_sync)
        {
            var pending = isStdout ? _pendingStdout : _pendingStderr;
            // The flag is cleared under the same lock as the read. A chunk appended after this
            // point therefore schedules a fresh drain instead of being stranded.
            if (isStdout) _stdoutScheduled = false; else _stderrScheduled = false;

            if (_finalized || pending.Length == 0)
                return;

            chunk = pending.ToString();
            pending.Clear();
        }

        // Result accumulates the whole output, while the event carries only the new chunk.
        if (isStdout) _state.Result += chunk;
        else _state.ErrorOutput += chunk;

        try
        {
            ShellMethods.FireShellEvent(_execution, _instance, isStdout ? "DataAvailable" : "ErrorAvailable", [Value.Str(chunk)]);
        }
        catch
        {
            // A handler that raised is terminal for the execution itself; the
            // run's resources must not outlive it.
            _callbacks?.Dispose();
            _operation?.Cancel();
            throw;
        }
    }

    private void FinalizeCheck(bool force)
    {
        lock (_sync)
        {
            if (_finalized)
                return;
            // Unless forced, nothing happens until the process exit and both stream ends have all
            // been seen.
            if (!force && (!_exited || !_stdoutDone || !_stderrDone))
                return;
        }

        // A completed run may still have unread tail output (a forced grace
        // timeout is the exception, since the process tree was just killed).
        if (!force)
        {
            DrainChunk(isStdout: true);
            DrainChunk(isStdout: false);
        }

        // Re-check the claim so a second Completed is never raised.
        lock (_sync)
        {
            if (_finalized)
                return;
            // This claim is the only point where completion is won. A later DrainChunk,
            // EnqueueChunk or FinalizeCheck then does nothing.
            _finalized = true;
        }

        FinalizeRun();
    }

    private void FinalizeRun()
    {
        TimeoutTimer?.Dispose();
        TimeoutTimer = null;

        Timer grace;
        lock (_sync)
        {
            grace = _graceTimer;
            _graceTimer = null;
        }
        grace?.Dispose();

        int exitCode;
        // A timed-out run reports -1 whatever the killed process returned. Reading ExitCode of a
        // process that has not exited or was disposed throws, which also yields -1.
        if (_timedOut)
        {
            exitCode = -1;
        }
        else
        {
            try { exitCode = _process.ExitCode; }
            catch { exitCode = -1; }
        }

        // Deliver any remaining output before Completed.
        DeliverPending(isStdout: true);
        DeliverPending(isStdout: false);

        // State is final before Completed fires, so a handler sees the exit code, and with
        // IsRunning False it can start another command.
        _state.ExitCode = exitCode;
        _state.TimedOut = _timedOut;
        _state.IsRunning = false;
        _state.CurrentRun = null;

        try
        {
            ShellMethods.FireShellEvent(_execution, _instance, "Completed", [Value.Int(exitCode)]);
        }
        finally
        {
            // The bridge and operation are released even when the Completed handler throws.
            _callbacks?.Dispose();
            _operation?.Cancel();
        }
    }

    /// <summary>
    /// The bridge's close callback (execution teardown): the execution is
    /// ending unconditionally, so no handlers can run. Claims completion so
    /// the continuations deliver nothing, and releases every native
    /// resource immediately rather than leaving a live process waiting on an
    /// executor.
    /// </summary>
    private void CloseNative()
    {
        Timer timeout, grace;
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _finalized = true; // orphans the continuations: no handlers run
            timeout = TimeoutTimer;
            TimeoutTimer = null;
            grace = _graceTimer;
            _graceTimer = null;
            // Buffered text is discarded because no handler may run during teardown.
            _pendingStdout.Clear();
            _pendingStderr.Clear();
        }

        timeout?.Dispose();
        grace?.Dispose();
        KillProcessTree();
        try { _process.Dispose(); } catch { }

        // Only resets the state while this run is still current, so a stale close cannot clear a
        // newer run started on the same Shell.
        if (ReferenceEquals(_state.CurrentRun, this))
        {
            _state.CurrentRun = null;
            _state.IsRunning = false;
        }
    }

    /// <summary>
    /// Takes and empties the buffer under the lock, so text appended concurrently goes either into
    /// this result or into the next one.
    /// </summary>
    private string TakePending(bool isStdout)
    {
        lock (_sync)
        {
            var pending = isStdout ? _pendingStdout : _pendingStderr;
            string text = pending.ToString();
            pending.Clear();
            return text;
        }
    }

    private void DeliverPending(bool isStdout)
    {
        string text = TakePending(isStdout);
        if (text.Length == 0)
            return;

        if (isStdout) _state.Result += text;
        else _state.ErrorOutput += text;

        ShellMethods.FireShellEvent(_execution, _instance, isStdout ? "DataAvailable" : "ErrorAvailable", [Value.Str(text)]);
    }
}
