/*
 * Binds a script-level PostgreSQL notification listener class to native code. Each constructed
 * instance gets a state record kept in a weak table, and Start opens a dedicated connection,
 * replays the stored channel set and hands the connection to a background operator loop. Only that
 * loop runs the LISTEN and UNLISTEN commands queued by Listen and Unlisten, and it also waits on
 * the server. Notifications arrive on the driver's thread, are buffered under the state's Gate
 * lock and are drained by a callback posted through the resource scope, which raises the script
 * events. A generation counter drops notifications and failures from sessions that have been
 * stopped or replaced.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Npgsql;
using Telsaren.VM;

namespace Telsaren.StdLib;

internal static partial class PostgreSQLNotificationListenerMethods
{
    private const string ClassName = "PostgreSQLNotificationListener";
    private const int MaximumChannelNameBytes = 63;
    /// <summary>
    /// Cap on buffered, undelivered notifications; once it is reached, the next notification fails
    /// the session with an overflow error instead of being queued.
    /// </summary>
    private const int MaximumQueuedNotifications = 1024;

    /// <summary>
    /// Receives the final connection string built in StartListening and returns the connection
    /// wrapper; ResetTestHooks puts back the Npgsql-backed default.
    /// </summary>
    internal static Func<string, IPostgreSqlNotificationConnection> ConnectionFactory { get; set; } =
        connection => new NpgsqlNotificationConnection(connection);

    internal static void ResetTestHooks()
    {
        ConnectionFactory = connection => new NpgsqlNotificationConnection(connection);
    }

    public static void Register(VM.VM vm) => Register((IExecutionNativeRegistry)new VmNativeRegistry(vm));

    internal static void Register(IExecutionNativeRegistry vm)
    {
        vm.RegisterNativeMethod(ClassName, "Constructor", 1, (execution, args) =>
        {
            // args[0] is always the script instance, so script arguments start at index 1.
            var connectionString = DatabaseValues.GetString(args[1], "ConnectionString");
            CreateState(execution, GetInstance(args), connectionString);
            return Value.NothingValue;
        });

        // The parts are put together by the connection-string builder, so each is escaped.
        vm.RegisterNativeMethod(ClassName, "Constructor", 5, (execution, args) =>
        {
            var connectionString = new Npgsql.NpgsqlConnectionStringBuilder
            {
                Host = DatabaseValues.GetString(args[1], "Host"),
                Port = checked((int)DatabaseValues.GetInteger(args[2], "Port")),
                Database = DatabaseValues.GetString(args[3], "DatabaseName"),
                Username = DatabaseValues.GetString(args[4], "UserName"),
                Password = DatabaseValues.GetString(args[5], "Password")
            }.ConnectionString;
            CreateState(execution, GetInstance(args), connectionString);
            return Value.NothingValue;
        });

        vm.RegisterNativeMethod(ClassName, "Start", 0, (_, args) =>
        {
            StartListening(GetInstance(args), GetState(args));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(ClassName, "Stop", 0, (_, args) =>
        {
            StopListening(GetState(args));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(ClassName, "Listen", 1, (_, args) =>
        {
            var state = GetState(args);
            var channel = ValidateChannel(DatabaseValues.GetString(args[1], "Channel"));
            // Subscriptions is updated even when not listening, so channels named before Start are
            // issued when Start replays the set; the queued operation only reaches a live session.
            state.Subscriptions.Add(channel);
            EnqueueOperation(state, new ListenerOperation(true, channel));
            return Value.NothingValue;
        });
        vm.RegisterNativeMethod(ClassName, "Unlisten", 1, (_, args) =>
        {
            var state = GetState(args);
            var channel = ValidateChannel(DatabaseValues.GetString(args[1], "Channel"));
            state.Subscriptions.Remove(channel);
            EnqueueOperation(state, new ListenerOperation(false, channel));
            return Value.NothingValue;
        });
        vm.RegisterNativeProperty(ClassName, "IsListening", (_, args) => Value.Bool(GetState(args).Listening));
        vm.RegisterNativeProperty(ClassName, "LastError", (_, args) => Value.Str(GetState(args).LastError));
    }

    /// <summary>
    /// Keys each state to its instance without keeping the instance alive; GetState fails for
    /// instances that never ran a constructor.
    /// </summary>
    private static readonly ConditionalWeakTable<TelsarenInstance, NotificationListenerState> StateTable = new();

    internal sealed class NotificationListenerState(
        ITelsarenExecution vm,
        TelsarenInstance instance,
        string connectionString,
        string errorSource)
    {
        public readonly ITelsarenExecution Execution = vm;
        public readonly NativeResourceScope Scope = NativeResourceScope.For(vm);
        public readonly TelsarenInstance Instance = instance;
        public readonly string ConnectionString = connectionString;
        public readonly string ErrorSource = errorSource;
        /// <summary>
        /// Guards the notification queue, Session, Generation, PendingFailure and DrainScheduled,
        /// as well as each session's Ops and OperationSignal.
        /// </summary>
        public readonly object Gate = new();
        public readonly Queue<ReceivedNotification> Notifications = new();
        public readonly HashSet<string> Subscriptions = new(StringComparer.Ordinal);
        public ListenerSession? Session;
        public bool Listening;
        /// <summary>
        /// Raised on every stop; a session keeps the generation it started with, and notifications
        /// or failures tagged with an older one are ignored.
        /// </summary>
        public int Generation;
        /// <summary>
        /// A failure recorded on a background thread, waiting for the drain callback to apply it on
        /// the execution.
        /// </summary>
        public PendingListenerFailure? PendingFailure;
        public bool DrainScheduled;
        public string LastError = "";
    }

    internal sealed class ListenerSession(IPostgreSqlNotificationConnection connection, int generation)
    {
        public readonly IPostgreSqlNotificationConnection Connection = connection;
        public readonly int Generation = generation;
        public readonly CancellationTokenSource StopCts = new();
        public readonly Queue<ListenerOperation> Ops = new();
        /// <summary>
        /// Completed by EnqueueOperation to wake the operator loop from its wait on the connection;
        /// replaced once it has fired.
        /// </summary>
        public TaskCompletionSource<bool>? OperationSignal;
        /// <summary>
        /// Volatile because the operator loop and driver thread read these flags without holding
        /// Gate.
        /// </summary>
        public volatile bool StopRequested;
        public volatile bool Failed;
        /// <summary>
        /// Keeps the script instance referenced while listening; cancelling it calls StopSession,
        /// and ReleaseInstance clears it first so it is cancelled at most once.
        /// </summary>
        public IExecutionNativeOperation? Lifetime;
    }

    internal readonly record struct ListenerOperation(bool Listen, string Channel);

    internal readonly record struct ReceivedNotification(int Generation, string Channel, string Payload, int Pid);

    internal readonly record struct PendingListenerFailure(
        ListenerSession Session, string Message, string ProviderCode);

    private static void StartListening(TelsarenInstance instance, NotificationListenerState state)
    {
        if (state.Listening) return;

        // A Timeout field on the instance overrides the default; it is cut to whole seconds and a
        // zero result is rejected before any connection is attempted.
        var timeout = instance.TryGetField("Timeout", out var value)
            ? value
            : Value.Duration(150000000L);
        var timeoutSeconds = DurationBackend.ToWholeSeconds(
            timeout, "PostgreSQLNotificationListener.Timeout");
        if (timeoutSeconds == 0)
            throw DatabaseRuntimeErrors.Make(
                "PostgreSQLNotificationListener connection timed out immediately because Timeout is Duration.Zero.",
                state.ErrorSource);

        // The new generation is only stored once the session is live, so a failed start leaves
        // state.Generation unchanged.
        var generation = state.Generation + 1;
        ListenerSession session;
        try
        {
            session = PostgreSQLDatabaseErrors.Wrap(() =>
            {
                // Pooling is off so the listener holds its own physical connection, since LISTEN
                // registrations belong to one server session.
                var builder = new NpgsqlConnectionStringBuilder(state.ConnectionString)
                {
                    Timeout = timeoutSeconds,
                    CommandTimeout = timeoutSeconds,
                    Pooling = false
                };
                var connection = ConnectionFactory(builder.ConnectionString);
                try
                {
                    connection.Open();
                    var createdSession = new ListenerSession(connection, generation);
                    // The handler captures this session so each notification can be checked
                    // against its stop flag and generation.
                    connection.Notification += (channel, payload, pid) =>
                        OnNotificationReceived(state, createdSession, channel, payload, pid);
                    // Replays every stored channel before the session is published, so a restart
                    // after Stop or a failure listens on the same channels again.
                    foreach (var channel in state.Subscriptions)
                        connection.ExecuteChannelCommand(true, channel);
                    return createdSession;
                }
                catch
                {
                    // Opening or subscribing failed, so the connection is disposed here because no
                    // session will own it.
                    connection.Dispose();
                    throw;
                }
            }, state.ErrorSource);
        }
        catch (DatabaseProviderException exception)
        {
            throw DatabaseRuntimeErrors.FromProvider(exception);
        }

        try
        {
            session.Lifetime = state.Execution.BeginNativeOperation([Value.Obj(instance)],
                () => StopSession(session));
            lock (state.Gate)
            {
                state.Generation = generation;
                state.Session = session;
                state.Listening = true;
                // A failure already recorded for this very session before publication is kept; any
                // other leftover error is cleared.
                if (state.PendingFailure is not { } pendingFailure || !ReferenceEquals(pendingFailure.Session, session))
                {
                    state.LastError = "";
                    state.PendingFailure = null;
                }
            }

            // From here the operator loop owns the connection and disposes it on exit.
            Task.Run(() => RunOperatorLoop(state, session));
        }
        catch
        {
            // The loop never started, so this path stops the session and disposes its connection
            // and token source itself.
            StopSession(session);
            session.Connection.Dispose();
            session.StopCts.Dispose();
            throw;
        }
    }

    private static void StopListening(NotificationListenerState state)
    {
        // Read before StopNative clears it so the session's lifetime can still be released
        // afterwards.
        var session = state.Session;
        StopNative(state);
        ReleaseInstance(session);
    }

    private static void StopNative(NotificationListenerState state)
    {
        ListenerSession? session;
        lock (state.Gate)
        {
            session = state.Session;
            state.Session = null;
            state.Listening = false;
            // Bumping Generation makes any in-flight notification or failure from the old session
            // be discarded.
            state.Generation++;
            state.PendingFailure = null;
            state.Notifications.Clear();
            state.DrainScheduled = false;
        }
        // Only signals the loop; the loop closes and disposes the connection when it sees the
        // cancellation.
        if (session is not null) StopSession(session);
    }

    private static void StopSession(ListenerSession session)
    {
        session.StopRequested = true;
        // The loop's finally may already have disposed StopCts, in which case the session has
        // ended anyway.
        try { session.StopCts.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private static void ReleaseInstance(ListenerSession? session)
    {
        var lifetime = session?.Lifetime;
        if (session is not null) session.Lifetime = null;
        lifetime?.Cancel();
    }

    /// <summary>
    /// When the tracked instance goes away, StopNative stops the session without touching its
    /// lifetime handle.
    /// </summary>
    private static void RegisterFinaliser(TelsarenInstance instance, NotificationListenerState state)
        => state.Scope.Track(instance, () => StopNative(state));

    // ---- Operator-thread owner ---------------------------------------------

    private static async Task RunOperatorLoop(NotificationListenerState state, ListenerSession session)
    {
        try
        {
            while (!session.StopRequested)
            {
                // Drain any queued LISTEN / UNLISTEN commands.
                while (!session.StopRequested)
                {
                    ListenerOperation op;
                    lock (state.Gate)
                    {
                        // Nothing queued: leave the drain loop and move on to waiting.
                        if (session.Ops.Count == 0) break;
                        op = session.Ops.Dequeue();
                    }
                    try { session.Connection.ExecuteChannelCommand(op.Listen, op.Channel); }
                    catch (Exception ex) { FailSession(state, session, ex); return; }
                }
                if (session.StopRequested) break;

                Task operationTask;
                lock (state.Gate)
                {
                    // Checked again under Gate so an operation enqueued after the drain is run now
                    // instead of waiting for the next notification.
                    if (session.Ops.Count > 0) continue;
                    // A fresh signal is made only when the previous one has fired, so
                    // EnqueueOperation always completes the task awaited below.
                    if (session.OperationSignal is null || session.OperationSignal.Task.IsCompleted)
                        session.OperationSignal =
                            new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    operationTask = session.OperationSignal.Task;
                }

                // A linked source lets the wait be cancelled to run a new operation without
                // cancelling StopCts.
                using var waitCts = CancellationTokenSource.CreateLinkedTokenSource(session.StopCts.Token);
                Task waitTask;
                try { waitTask = session.Connection.WaitAsync(waitCts.Token); }
                catch (Exception waitException)
                {
                    FailSession(state, session, waitException);
                    return;
                }
                // Wakes on whichever comes first: WaitAsync finishing after a notification, or an
                // enqueued operation.
                await Task.WhenAny(waitTask, operationTask).ConfigureAwait(false);

                if (!waitTask.IsCompleted)
                {
                    // Woken by an operation: the wait is cancelled and awaited to completion so
                    // the connection is idle before commands run on it.
                    waitCts.Cancel();
                    try { await waitTask.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                    catch (Exception waitException)
                    {
                        FailSession(state, session, waitException);
                        return;
                    }
                    continue;
                }
                if (waitTask.IsFaulted)
                {
                    var fault = waitTask.Exception?.GetBaseException() ??
                                new NpgsqlException("Listening for notifications failed.");
                    // Cancellation from StopCts ends the loop when stopping; any other
                    // cancellation just waits again.
                    if (fault is OperationCanceledException)
                    {
                        if (session.StopRequested) return;
                        continue;
                    }
                    FailSession(state, session, fault);
                    return;
                }
            }
        }
        catch (Exception unexpected)
        {
            FailSession(state, session, unexpected);
        }
        finally
        {
            // Cleanup errors are swallowed because the session has already ended.
            try
            {
                session.Connection.Close();
                session.Connection.Dispose();
            }
            catch { }
            session.StopCts.Dispose();
        }
    }

    // ---- Operation queueing ------------------------------------------------

    private static void EnqueueOperation(NotificationListenerState state, ListenerOperation operation)
    {
        var session = state.Session;
        // Without a session the operation is dropped; Subscriptions already holds the change for
        // the next Start.
        if (session is null) return;
        lock (state.Gate)
        {
            if (session.StopRequested) return;
            session.Ops.Enqueue(operation);
            session.OperationSignal?.TrySetResult(true);
        }
    }

    // ---- Notification pump (driver thread) --------------------------------

    private static void OnNotificationReceived(
        NotificationListenerState state, ListenerSession session, string channel, string payload, int pid)
    {
        var overflow = false;
        lock (state.Gate)
        {
            // Drops notifications from a stopped session or from one older than the current
            // generation.
            if (session.StopRequested || session.Generation < state.Generation)
                return;

            if (state.Notifications.Count >= MaximumQueuedNotifications)
                overflow = true;
            else
            {
                state.Notifications.Enqueue(new ReceivedNotification(
                    session.Generation, channel, payload, pid));
                ScheduleDrainLocked(state);
            }
        }
        // The notification that overflowed is lost; those already buffered are still delivered
        // before the error is applied.
        if (overflow)
            FailSession(state, session, null,
                message: $"The notification buffer for {state.ErrorSource} overflowed because notifications " +
                         "were not delivered quickly enough. Notifications already received are delivered, but " +
                         "the listener has stopped receiving; call Start to listen again.");
    }

    /// <summary>
    /// The caller holds Gate; DrainScheduled keeps at most one drain callback outstanding.
    /// </summary>
    private static void ScheduleDrainLocked(NotificationListenerState state)
    {
        if (state.DrainScheduled) return;

        state.DrainScheduled = true;
        state.Scope.PostCallback(_ => DrainNotifications(state));
    }

    private static void DrainNotifications(NotificationListenerState state)
    {
        try
        {
            // Ends early once listening stops; the loop reads Listening outside the lock.
            while (state.Listening)
            {
                ReceivedNotification notification;
                lock (state.Gate)
                {
                    if (!TryDequeueCurrentGeneration(state, out notification))
                        break;
                }
                DeliverNotification(state, notification);
            }
        }
        catch
        {
            // An exception from a script handler stops listening and is rethrown to the scope.
            try { StopListening(state); }
            catch { }
            throw;
        }
        finally
        {
            PendingListenerFailure? pendingFailure;
            lock (state.Gate)
            {
                // Notifications that arrived after the loop ended get another callback, and
                // DrainScheduled stays true.
                if (state.Notifications.Count == 0)
                    state.DrainScheduled = false;
                else
                    state.Scope.PostCallback(_ => DrainNotifications(state));
                pendingFailure = state.PendingFailure;
                state.PendingFailure = null;
            }
            // Applied after the buffered notifications so handlers see everything received before
            // the failure.
            if (pendingFailure is { } failure)
                ApplyFailure(state, failure);
        }
    }

    private static bool TryDequeueCurrentGeneration(
        NotificationListenerState state, out ReceivedNotification notification)
    {
        while (state.Notifications.Count > 0)
        {
            var queued = state.Notifications.Dequeue();
            // Entries from older generations, or any entry while not listening, are discarded
            // rather than kept.
            if (queued.Generation == state.Generation && state.Listening)
            {
                notification = queued;
                return true;
            }
        }
        notification = default;
        return false;
    }

    private static void DeliverNotification(
        NotificationListenerState state, in ReceivedNotification notification)
        => FireEvent(state, "NotificationReceived",
            [Value.Str(notification.Channel), Value.Str(notification.Payload), Value.Int(notification.Pid)]);

    private static void FailSession(
        NotificationListenerState state, ListenerSession session, Exception? failure,
        string? message = null, string providerCode = "")
    {
        // An explicit message wins over the exception text; a PostgresException also supplies its
        // SqlState when no code was passed.
        var safeMessage = message ?? DescribeFailure(failure);
        var safeProviderCode = providerCode;
        if (safeProviderCode.Length == 0 && failure is PostgresException postgres)
            safeProviderCode = postgres.SqlState;
        lock (state.Gate)
        {
            // Only the first failure of a live session is recorded. For example, a generation-3
            // session after StopNative raised Generation to 4 with Session null is ignored, while
            // an unpublished generation-5 session during Start passes.
            if (session.Failed || session.StopRequested ||
                (session.Generation <= state.Generation && !ReferenceEquals(state.Session, session)))
                return;
            session.Failed = true;
            session.StopRequested = true;
            state.LastError = safeMessage;
            state.PendingFailure = new PendingListenerFailure(session, safeMessage, safeProviderCode);
            try { session.StopCts.Cancel(); }
            catch (ObjectDisposedException) { }
            ScheduleDrainLocked(state);
        }
    }

    private static void ApplyFailure(
        NotificationListenerState state, in PendingListenerFailure failure)
    {
        // Stop or a restart may have replaced the session since the failure was recorded; then it
        // is dropped.
        if (!ReferenceEquals(state.Session, failure.Session))
            return;

        var receiver = Value.Obj(state.Instance);
        // Retains the receiver so releasing the lifetime cannot let the instance go while Error is
        // raised.
        state.Execution.RetainValue(receiver);
        try
        {
            state.Listening = false;
            state.Session = null;
            ReleaseInstance(failure.Session);
            FireErrorEvent(state, failure.Message, failure.ProviderCode);
        }
        finally
        {
            state.Execution.ReleaseValue(receiver);
        }
    }

    private static string DescribeFailure(Exception? failure)
    {
        if (failure is null) return "Listening for notifications failed.";
        return failure is PostgresException postgres ? postgres.MessageText : failure.Message;
    }

    private static void FireErrorEvent(NotificationListenerState state, string message, string providerCode)
    {
        var execution = state.Execution;
        var exception = execution.CreateNativeInstance("DatabaseException");
        execution.RetainValue(exception);
        try
        {
            execution.SetMetadataField(exception.AsObject, "Message", Value.Str(message), shared: false);
            // ErrorCode is always zero; the server's code travels in ProviderCode, and Query holds
            // the host:port/database label.
            execution.SetMetadataField(exception.AsObject, "ErrorCode", Value.Int(0), shared: false);
            execution.SetMetadataField(exception.AsObject, "ProviderCode", Value.Str(providerCode), shared: false);
            execution.SetMetadataField(exception.AsObject, "Query", Value.Str(state.ErrorSource), shared: false);
            FireEvent(state, "Error", [exception]);
        }
        finally
        {
            execution.ReleaseValue(exception);
        }
    }

    private static void FireEvent(NotificationListenerState state, string eventName, Value[] args)
        => ExecutionEvents.Raise(state.Execution, Value.Obj(state.Instance), ClassName, eventName, args);

    private static string ValidateChannel(string channel)
    {
        if (channel.Length == 0)
            throw DatabaseRuntimeErrors.Make("A notification channel name must not be empty.", channel);
        if (channel.Contains('\0'))
            throw DatabaseRuntimeErrors.Make("A notification channel name must not contain the NUL character.", channel);
        // The limit counts UTF-8 bytes, not characters: 32 two-byte characters make 64 bytes and
        // are rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(channel) > MaximumChannelNameBytes)
            throw DatabaseRuntimeErrors.Make(
                $"A notification channel name must be at most {MaximumChannelNameBytes} bytes in UTF-8.", channel);
        return channel;
    }

    /// <summary>
    /// Emits a quoted identifier with inner quotes doubled, so a"b becomes "a""b", and the channel
    /// keeps its exact case.
    /// </summary>
    private static string QuoteChannel(string channel) => "\"" + channel.Replace("\"", "\"\"") + "\"";

    private sealed class NpgsqlNotificationConnection : IPostgreSqlNotificationConnection
    {
        private readonly NpgsqlConnection _connection;

        public event Action<string, string, int>? Notification;

        public NpgsqlNotificationConnection(string connectionString)
        {
            _connection = new NpgsqlConnection(connectionString);
            // Forwards Npgsql's notification event as channel, payload and backend process id.
            _connection.Notification += (_, notification) =>
                Notification?.Invoke(notification.Channel, notification.Payload, notification.PID);
        }

        public void Open() => _connection.Open();
        public Task WaitAsync(CancellationToken token) => _connection.WaitAsync(token);
        public void ExecuteChannelCommand(bool listen, string channel)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = $"{(listen ? "LISTEN" : "UNLISTEN")} {PostgreSQLNotificationListenerMethods.QuoteChannel(channel)}";
            command.ExecuteNonQuery();
        }
        public void Close() => _connection.Close();
        public void Dispose() => _connection.Dispose();
    }

    private static TelsarenInstance GetInstance(ReadOnlySpan<Value> args) => args[0].AsObject;

    private static NotificationListenerState GetState(ReadOnlySpan<Value> args)
        => StateTable.TryGetValue(args[0].AsObject, out var state)
            ? state
            : throw DatabaseRuntimeErrors.Make("PostgreSQLNotificationListener has not been constructed.");

    /// <summary>Attaches a new listener state; errors name the host and database, not the password.</summary>
    private static void CreateState(ITelsarenExecution execution, TelsarenInstance instance, string connectionString)
    {
        string errorSource;
        try
        {
            var builder = new Npgsql.NpgsqlConnectionStringBuilder(connectionString);
            // A blank host shows as localhost, so Host "", Port 5432 and Database app give
            // "localhost:5432/app"; the password never appears.
            errorSource = $"{(string.IsNullOrWhiteSpace(builder.Host) ? "localhost" : builder.Host)}:{builder.Port}/{builder.Database}";
        }
        catch (ArgumentException)
        {
            // A connection string the builder rejects gets a generic label; the string is still
            // stored and used as-is by Start.
            errorSource = "PostgreSQL connection";
        }

        var state = new NotificationListenerState(execution, instance, connectionString, errorSource);
        // Constructing the same instance again replaces its state in the table.
        StateTable.AddOrUpdate(instance, state);
        RegisterFinaliser(instance, state);
    }
}
