/*
 * Exposes database connection operations to the Telsaren VM as native methods and properties,
 * keeping one DatabaseConnectionState per script instance in a weak table. Each synchronous entry
 * point resolves the state, refuses to run while an asynchronous operation is in flight, and
 * checks that a live connection exists before touching the provider. Asynchronous variants capture
 * their arguments up front, queue the provider work through StartAsyncOperation and turn the
 * result into a script value afterwards. Provider failures are converted into runtime errors
 * through Wrap or DatabaseRuntimeErrors, and INSERT and parameterised statements are built and
 * bound through prepared statements.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Telsaren.Compiler;
using Telsaren.VM;
using static Telsaren.StdLib.DatabaseRuntimeErrors;

namespace Telsaren.StdLib
{
    internal static partial class DatabaseConnectionMethods
    {
        /// <summary>
        /// Keyed by the script instance; as a ConditionalWeakTable it does not keep the instance
        /// alive, so state is reachable only while the instance is, and the finalizer registered in
        /// Initialise also removes the entry.
        /// </summary>
        private static readonly ConditionalWeakTable<TelsarenInstance, DatabaseConnectionState> StateTable = new();

        /// <summary>
        /// Fallback scheduler used by StartAsyncOperation when the execution supplies no
        /// BlockingOperationScheduler of its own.
        /// </summary>
        private sealed class ThreadPoolOperationScheduler : IBlockingOperationScheduler
        {
            /// <summary>
            /// A single shared instance is enough because the scheduler holds no state.
            /// </summary>
            public static ThreadPoolOperationScheduler Instance { get; } = new();

            public bool TrySchedule(Action operation)
            {
                // The operation is passed as the work item's state to a static lambda, so no
                // closure is captured; the bool from QueueUserWorkItem is returned unchanged as
                // the scheduling result.
                return ThreadPool.QueueUserWorkItem(static state => ((Action)state!)(), operation);
            }
        }

        /// <summary>
        /// Several names are registered twice with different arities (1 and -1), so the registry
        /// chooses the plain or parameter-taking form by argument count; args[0] is the connection
        /// instance and args[1] the first script argument.
        /// </summary>
        public static void Register(IExecutionNativeRegistry vm, string className)
        {
            // The already-connected check runs synchronously here, whereas ConnectAsync defers the
            // same check until the queued work runs.
            vm.RegisterNativeMethod(className, "Connect", 0,              (v, args) => { var state = GetState(args, className); state.ThrowIfAsyncOperationRunning(); if (state.IsConnected) throw DatabaseRuntimeErrors.Make($"Database is already connected.", state.ErrorSource); ConnectInternal(state, CreateOptionsForInstance(args[0].AsObject!, state)); return Value.NothingValue; });
            vm.RegisterNativeMethod(className, "ConnectAsync", 0,         (v, args) =>
            {
                var state = GetState(args, className);
                // Options are read from the instance fields now, on the calling side, so the
                // queued work does not read script fields later.
                var options = CreateOptionsForInstance(args[0].AsObject!, state);
                return StartAsyncOperation(v, args, state, () =>
                {
                    if (state.IsConnected)
                        throw DatabaseRuntimeErrors.Make("Database is already connected.",
                            state.ErrorSource);
                    ConnectInternal(state, options);
                    return null;
                }, static (_, _) => Value.NothingValue);
            });
            // Close rejects the call while an async operation is pending, so a queued operation
            // never finds its connection disposed under it.
            vm.RegisterNativeMethod(className, "Close", 0,                (a, args) => { var state = GetState(args, className); state.ThrowIfAsyncOperationRunning(); CloseInternal(state); return Value.NothingValue; });
            vm.RegisterNativeProperty(className, "IsConnected",           (a, args) => Value.Bool(GetState(args, className).IsConnected));

            // The provider result is passed straight to RecordSetMethods here; the async form
            // below snapshots it first.
            vm.RegisterNativeMethod(className, "SelectSQL", 1,            (v, args) => { var connection = GetConnectedConnection(args, className); var sql = Str(args[1], className, sql: ""); return Wrap(() => RecordSetMethods.CreateInstance(v, connection.Select(sql)), sql); });
            vm.RegisterNativeMethod(className, "SelectSQLAsync", 1,       (v, args) =>
            {
                var state = GetState(args, className);
                var sql = Str(args[1], className, sql: "");
                // The result set is materialised into a DatabaseResultSetSnapshot inside the
                // queued work, and only the finished snapshot is wrapped as a RecordSet in the
                // materialise step.
                return StartAsyncOperation(v, args, state, () => Wrap(() => DatabaseResultSetSnapshot.FromProvider(GetConnectedConnection(state).Select(sql)), sql), static (vmInner, result) => RecordSetMethods.CreateInstance(vmInner, (DatabaseResultSetSnapshot)result!));
            });
            // The Wrap result is discarded; Wrap is used only to convert provider failures, and
            // the method always returns Nothing.
            vm.RegisterNativeMethod(className, "ExecuteSQL", 1,           (a, args) => { var connection = GetConnectedConnection(args, className); var sql = Str(args[1], className, sql: ""); Wrap(() => { connection.Execute(sql); return Value.NothingValue; }, sql); return Value.NothingValue; });
            vm.RegisterNativeMethod(className, "SelectSQL", -1,           (v, args) => SelectSqlWithParameters(v, args, className));
            vm.RegisterNativeMethod(className, "ExecuteSQL", -1,          (v, args) => ExecuteSqlWithParameters(v, args, className));
            vm.RegisterNativeMethod(className, "SelectSQLAsync", -1,      (v, args) => SelectSqlWithParametersAsync(v, args, className));
            vm.RegisterNativeMethod(className, "ExecuteSQLAsync", -1,     (v, args) => ExecuteSqlWithParametersAsync(v, args, className));
            vm.RegisterNativeMethod(className, "ExecuteSQLAsync", 1,      (v, args) =>
            {
                var state = GetState(args, className);
                var sql = Str(args[1], className, sql: "");
                return StartAsyncOperation(v, args, state, () => Wrap(() => { GetConnectedConnection(state).Execute(sql); return (object?)null; }, sql), static (_, __) => Value.NothingValue);
            });
            // The connection instance (args[0]) is handed to the prepared statement as its owner;
            // EnsureStatementConnection takes such an instance and looks its state up in
            // StateTable.
            vm.RegisterNativeMethod(className, "Prepare", 1,              (v, args) => { var state = GetState(args, className); state.ThrowIfAsyncOperationRunning(); var sql = Str(args[1], className, sql: ""); var connection = GetConnectedConnection(state); var owner = args[0]; return Wrap(() => { var statement = connection.Prepare(sql); return PreparedStatementMethods.CreateInstance(v, statement, owner); }, sql); });
            vm.RegisterNativeMethod(className, "AddRow", 2,               (v, args) =>
            {
                var state = GetState(args, className);
                state.ThrowIfAsyncOperationRunning();
                var tableName = Str(args[1], className);
                var rowState = RequireRowState(args[2], className);
                // An empty row is rejected before the connection is fetched, so a row with no
                // columns reports that problem even when the database is disconnected.
                ValidateRowForInsert(tableName, rowState);
                var connection = GetConnectedConnection(state);
                // The table name, not SQL, is the error context here because the INSERT text does
                // not exist yet if quoting fails.
                var sql = Wrap(
                    () => BuildInsertStatement(connection, tableName,
                        rowState.ColumnNames),
                    tableName);
                // Values come in the same order as ColumnNames, matching the placeholders
                // BuildInsertStatement writes.
                var parameters = rowState.OrderedValues();
                Wrap(() =>
                {
                    ExecuteWithParameters(connection, sql, parameters);
                    return (object?)null;
                }, sql);
                return Value.NothingValue;
            });
            vm.RegisterNativeMethod(className, "AddRowAsync", 2,          (v, args) =>
            {
                var state  = GetState(args, className);
                var tableName = Str(args[1], className);
                var rowState = RequireRowState(args[2], className);
                ValidateRowForInsert(tableName, rowState);
                // Column names are copied with ToArray and values fetched before queuing, so the
                // queued work uses the row as it was when AddRowAsync was called.
                var columnNames = rowState.ColumnNames.ToArray();
                var parameters = rowState.OrderedValues();
                return StartAsyncOperation(v, args, state, () =>
                {
                    var connection = GetConnectedConnection(state);
                    var sql = Wrap(
                        () => BuildInsertStatement(connection, tableName,
                            columnNames),
                        tableName);
                    return Wrap(() =>
                    {
                        ExecuteWithParameters(connection, sql, parameters);
                        return (object?)null;
                    }, sql);
                }, static (_, __) => Value.NothingValue);
            });

            // In the synchronous transaction methods the state check throws outside Wrap, while
            // the async forms make the same check inside the queued work.
            vm.RegisterNativeMethod(className, "BeginTransaction", 0,     (a, args) => { var connection = GetConnectedConnection(args, className); if (connection.HasActiveTransaction) throw DatabaseRuntimeErrors.Make("A transaction is already in progress."); Wrap(() => { connection.BeginTransaction(); return Value.NothingValue; }); return Value.NothingValue; });
            vm.RegisterNativeMethod(className, "BeginTransactionAsync", 0,(v, args) =>
            {
                var state = GetState(args, className);
                return StartAsyncOperation(v, args, state, () => Wrap(() =>
                {
                    var connection =
                        GetConnectedConnection(state);
                    if (connection.HasActiveTransaction)
                        throw DatabaseRuntimeErrors.Make(
                            "A transaction is already in progress.");
                    connection.BeginTransaction();
                    return (object?)null;
                }), static (_, __) => Value.NothingValue);
            });
            vm.RegisterNativeMethod(className, "CommitTransaction", 0,    (a, args) => { var connection = GetConnectedConnection(args, className); if (!connection.HasActiveTransaction) throw DatabaseRuntimeErrors.Make("No transaction is in progress."); Wrap(() => { connection.CommitTransaction(); return Value.NothingValue; }); return Value.NothingValue; });
            vm.RegisterNativeMethod(className, "CommitTransactionAsync", 0,(v, args) =>
            {
                var state = GetState(args, className);
                return StartAsyncOperation(v, args, state, () => Wrap(() =>
                {
                    var connection =
                        GetConnectedConnection(state);
                    if (!connection.HasActiveTransaction)
                        throw DatabaseRuntimeErrors.Make(
                            "No transaction is in progress.");
                    connection.CommitTransaction();
                    return (object?)null;
                }), static (_, __) => Value.NothingValue);
            });
            vm.RegisterNativeMethod(className, "RollbackTransaction", 0,  (a, args) => { var connection = GetConnectedConnection(args, className); if (!connection.HasActiveTransaction) throw DatabaseRuntimeErrors.Make("No transaction is in progress."); Wrap(() => { connection.RollbackTransaction(); return Value.NothingValue; }); return Value.NothingValue; });
            vm.RegisterNativeMethod(className, "RollbackTransactionAsync", 0,(v, args) =>
            {
                var state = GetState(args, className);
                return StartAsyncOperation(v, args, state, () => Wrap(() =>
                {
                    var connection =
                        GetConnectedConnection(state);
                    if (!connection.HasActiveTransaction)
                        throw DatabaseRuntimeErrors.Make(
                            "No transaction is in progress.");
                    connection.RollbackTransaction();
                    return (object?)null;
                }), static (_, __) => Value.NothingValue);
            });

            // LastRowID, Changes and TotalChanges all require a connected database and no pending
            // async operation, because they go through GetConnectedConnection.
            vm.RegisterNativeProperty(className, "LastRowID",             (a, args) => { var connection = GetConnectedConnection(args, className); return Wrap(() => Value.Int(connection.LastRowId)); });
            vm.RegisterNativeProperty(className, "Changes",               (a, args) => { var connection = GetConnectedConnection(args, className); return Wrap(() => Value.Int(connection.Changes)); });
            vm.RegisterNativeProperty(className, "TotalChanges",          (a, args) => { var connection = GetConnectedConnection(args, className); return Wrap(() => Value.Int(connection.TotalChanges)); });

            vm.RegisterNativeMethod(className, "TableExists", 1,          (v, args) => { var connection = GetConnectedConnection(args, className); var tableName = Str(args[1], className); return Wrap(() => Value.Bool(connection.TableExists(tableName))); });
            // Each table name becomes a script string and the whole list a new script array.
            vm.RegisterNativeMethod(className, "Tables", 0,               (execution, args) => { var connection = GetConnectedConnection(args, className); return Wrap(() => execution.CreateArray(connection.Tables().Select(Value.Str).ToArray())); });
            vm.RegisterNativeMethod(className, "TableColumns", 1,         (v, args) => { var connection = GetConnectedConnection(args, className); var tableName = Str(args[1], className); return Wrap(() => RecordSetMethods.CreateInstance(v, connection.TableColumns(tableName))); });
        }

        /// <summary>
        /// Called once a connection instance has its state; AddOrUpdate replaces any earlier state
        /// for the same instance.
        /// </summary>
        public static void Initialise(
            ITelsarenExecution execution,
            TelsarenInstance instance,
            DatabaseConnectionState state)
        {
            StateTable.AddOrUpdate(instance, state);

            // When the instance is finalised the state is asked to dispose and the weak-table
            // entry is dropped, so later lookups such as EnsureStatementConnection report the
            // database as not connected.
            execution.RegisterNativeFinalizer(
                instance,
                (_, _) =>
                {
                    state.RequestDispose();
                    StateTable.Remove(instance);
                });
        }

        public static void ConnectInternal(
            TelsarenInstance instance,
            DatabaseConnectionState state)
        {
            ConnectInternal(state, CreateOptionsForInstance(instance, state));
        }

        private static DatabaseConnectionOptions CreateOptionsForInstance(
            TelsarenInstance instance,
            DatabaseConnectionState state)
        {
            // The default Timeout, used when the instance has no Timeout field, differs between
            // SQLite and the other providers.
            var defaultSeconds = state.Provider.Name == "SQLite" ? 50_000_000L : 150_000_000L;
            var timeout = instance.TryGetField("Timeout", out var configuredTimeout)
                ? configuredTimeout
                : Value.Duration(defaultSeconds);
            var writeAheadLogging = false;
            // WriteAheadLogging defaults to false when the field is absent.
            if (instance.TryGetField("WriteAheadLogging", out var walValue))
            {
                writeAheadLogging = walValue.AsBool;
            }
            return CreateOptions(state.Provider.Name, timeout, writeAheadLogging);
        }

        private static void ConnectInternal(
            DatabaseConnectionState state,
            DatabaseConnectionOptions options)
        {
            // For providers other than SQLite a zero timeout is refused before any connection
            // object is created; SQLite accepts zero.
            if (state.Provider.Name != "SQLite" && options.TimeoutSeconds == 0)
                throw DatabaseRuntimeErrors.Make(
                    $"{state.Provider.Name} database connection timed out " +
                    $"immediately because Timeout is Duration.Zero.",
                    state.ErrorSource);

            // The new connection is stored on the state only after Open succeeds, so a failed open
            // leaves IsConnected unchanged.
            var connection = state.Provider.CreateConnection(state.ConnectionInfo);
            try
            {
                connection.Open(options);
                state.Connection = connection;
            }
            catch (DatabaseProviderException exception)
            {
                // A provider failure during Open disposes the unopened connection before the error
                // is rethrown as a runtime error.
                connection.Dispose();
                throw DatabaseRuntimeErrors.FromProvider(exception);
            }
        }

        /// <summary>
        /// Converts a script Duration into options: SQLite gets whole milliseconds in the first
        /// slot with seconds left at 0, other providers get whole seconds in the second slot with
        /// milliseconds left at 0.
        /// </summary>
        internal static DatabaseConnectionOptions CreateOptions(
            string providerName,
            Value timeoutValue,
            bool writeAheadLogging = false)
        {
            // Names the conversion in errors, e.g. "SQLiteDatabase.Timeout" for provider "SQLite".
            var operation = providerName + "Database.Timeout";

            if (providerName == "SQLite")
            {
                var milliseconds = DurationBackend.ToWholeMilliseconds(
                    timeoutValue,
                    operation,
                    false,
                    false,
                    -1,
                    0,
                    int.MaxValue);

                return new DatabaseConnectionOptions(milliseconds, 0, writeAheadLogging);
            }

            var seconds = DurationBackend.ToWholeSeconds(
                timeoutValue,
                operation,
                false,
                false,
                -1,
                0,
                int.MaxValue);

            return new DatabaseConnectionOptions(0, seconds, writeAheadLogging);
        }

        /// <summary>
        /// Entry-point form: resolves state from the arguments, rejects the call while async work
        /// is pending, then requires a live connection.
        /// </summary>
        private static IDatabaseConnection GetConnectedConnection(ReadOnlySpan<Value> args, string className)
        {
            var state = GetState(args, className);
            state.ThrowIfAsyncOperationRunning();
            return GetConnectedConnection(state);
        }

        /// <summary>
        /// State-only form, used inside queued async work, where the pending-operation check would
        /// fail because the operation itself is running.
        /// </summary>
        private static IDatabaseConnection GetConnectedConnection(DatabaseConnectionState state)
        {
            // A connection object that exists but reports not connected is treated the same as no
            // connection.
            if (state.Connection is null || !state.Connection.IsConnected)
                throw DatabaseRuntimeErrors.Make("Database is not connected.", null, 0, true);
            return state.Connection;
        }

        internal static void EnsureStatementConnection(TelsarenInstance instance, string query)
        {
            // A missing table entry (instance finalised or never initialised) is reported as "not
            // connected", with the statement's SQL as context.
            if (!StateTable.TryGetValue(instance, out var state) || !state.IsConnected)
                throw DatabaseRuntimeErrors.Make("Database is not connected.", query, 0, true);
            state.ThrowIfAsyncOperationRunning();
        }

        /// <summary>
        /// Queues one operation per call and returns the execution's borrowed task for it. The
        /// operation runs through the scheduler and may throw; runtime errors are kept, provider
        /// exceptions converted with FromProvider and any other exception reduced to its message.
        /// The completion callback posts either that error or a result whose script value is built
        /// by materialise with the owning execution. A third callback, and a false return from
        /// TryEnqueueOperation, both fail the task with a queue-full error.
        /// </summary>
        private static Value StartAsyncOperation(
            ITelsarenExecution execution,
            ReadOnlySpan<Value> inputs,
            DatabaseConnectionState state,
            Func<object?> operation,
            Func<ITelsarenExecution, object?, Value> materialise)
        {
            var pending = execution.BeginNativeOperation(inputs);
            var scheduler = execution.BlockingOperationScheduler
                ?? ThreadPoolOperationScheduler.Instance;
            // result and error are shared by the work and completion callbacks through closure
            // capture; the completion callback reads them after the work callback has set at most
            // one of them.
            object? result = null;
            RuntimeError? error = null;
            var queued = state.TryEnqueueOperation(
                scheduler,
                () =>
                {
                    try { result = operation(); }
                    catch (RuntimeError runtimeError) { error = runtimeError; }
                    catch (DatabaseProviderException providerError)
                    {
                        error = DatabaseRuntimeErrors.FromProvider(providerError);
                    }
                    catch (Exception exception)
                    {
                        error = DatabaseRuntimeErrors.Make(exception.Message);
                    }
                },
                () =>
                {
                    if (error is not null)
                        pending.PostFailure(error);
                    else
                        pending.PostResult(owner => materialise(owner, result));
                },
                () => pending.PostFailure(DatabaseRuntimeErrors.Make(
                    "The native database operation queue is full.")));
            // A false return means nothing was queued, so the pending operation is failed directly
            // instead of through a posted callback.
            if (!queued)
            {
                pending.Fail(DatabaseRuntimeErrors.Make(
                    "The native database operation queue is full."));
            }
            return pending.BorrowedTask;
        }

        /// <summary>
        /// The state's connection is cleared before closing, so even if Close throws the state no
        /// longer reports a connection, and Dispose still runs in the finally block; a second Close
        /// finds null and returns.
        /// </summary>
        private static void CloseInternal(DatabaseConnectionState state)
        {
            var connection = state.Connection;
            state.Connection = null;
            if (connection is null)
                return;
            try
            {
                connection.Close();
            }
            finally
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// Compares the placeholder count from DatabaseSql.CountPlaceholders with the number of
        /// values. For example "SELECT * FROM t WHERE a = ? AND b = ?" with one value fails with
        /// "The SQL statement contains 2 '?' placeholders but 1 parameter value was supplied."
        /// </summary>
        internal static void ValidateParameterValues(
            string sql,
            DatabaseParameterValue[] parameters)
        {
            var placeholderCount = DatabaseSql.CountPlaceholders(sql);
            if (placeholderCount == parameters.Length)
                return;

            throw DatabaseRuntimeErrors.Make(
                $"The SQL statement contains {placeholderCount} '?' placeholder" +
                $"{(placeholderCount == 1 ? "" : "s")} " +
                $"but {parameters.Length} parameter value" +
                $"{(parameters.Length == 1 ? " was" : "s were")} supplied.",
                sql);
        }

        private static DatabaseRowState RequireRowState(Value rowValue, string className)
        {
            var row = rowValue.AsObject;
            // Accepts only an object whose DatabaseRow state can be retrieved; a null or other
            // object fails with a message naming className.AddRow.
            if (row is null || DatabaseRowMethods.TryGetState(row) is not DatabaseRowState rowState)
            {
                throw DatabaseRuntimeErrors.Make(
                    $"{className}.AddRow requires an initialised DatabaseRow.");
            }

            return rowState;
        }

        internal static void ValidateRowForInsert(
            string tableName,
            DatabaseRowState rowState)
        {
            // A row with no assigned columns would produce "INSERT INTO t () VALUES ()", so it is
            // rejected first as an invalid argument.
            if (rowState.ColumnCount == 0)
            {
                throw new Telsaren.VM.RuntimeError(
                    $"Cannot add a row to table '{tableName}' " +
                    "because no columns have been " +
                    "assigned to the DatabaseRow.",
                    SourceLocation.None,
                    VM.ErrorCategory.InvalidArgument);
            }
        }

        /// <summary>
        /// Builds one quoted column and one '?' per column name, both comma-separated. For table
        /// people with columns name and age the result is INSERT INTO people (name, age) VALUES (?,
        /// ?), with each identifier quoted by the connection's own QuoteTableName and
        /// QuoteIdentifier.
        /// </summary>
        internal static string BuildInsertStatement(
            IDatabaseConnection connection,
            string tableName,
            IReadOnlyList<string> columnNames)
        {
            var columns = new System.Text.StringBuilder();
            var placeholders = new System.Text.StringBuilder();
            for (var index = 0; index < columnNames.Count; index++)
            {
                if (index > 0)
                {
                    columns.Append(", ");
                    placeholders.Append(", ");
                }

                columns.Append(connection.QuoteIdentifier(columnNames[index]));
                placeholders.Append('?');
            }

            return $"INSERT INTO {connection.QuoteTableName(tableName)} " +
                $"({columns}) VALUES ({placeholders})";
        }

        /// <summary>
        /// The result set is fully copied into a snapshot before the finally block disposes the
        /// prepared statement, so the snapshot remains usable afterwards.
        /// </summary>
        internal static DatabaseResultSetSnapshot SelectSnapshotWithParameters(
            IDatabaseConnection connection,
            string sql,
            DatabaseParameterValue[] parameters)
        {
            var statement = connection.Prepare(sql);
            try
            {
                BindParameterValues(statement, parameters);
                return DatabaseResultSetSnapshot.FromProvider(statement.Select());
            }
            finally
            {
                statement.Dispose();
            }
        }

        /// <summary>
        /// The statement is disposed even when binding or execution throws.
        /// </summary>
        internal static void ExecuteWithParameters(
            IDatabaseConnection connection,
            string sql,
            DatabaseParameterValue[] parameters)
        {
            var statement = connection.Prepare(sql);
            try
            {
                BindParameterValues(statement, parameters);
                statement.Execute();
            }
            finally
            {
                statement.Dispose();
            }
        }

        /// <summary>
        /// Binds by zero-based position; more values than statement parameters throws on the first
        /// extra one, e.g. ParameterCount 2 with three values fails at index 2 with "Parameter
        /// index 2 out of bounds (0..1).", while fewer values are bound without complaint here.
        /// </summary>
        private static void BindParameterValues(
            IDatabasePreparedStatement statement,
            DatabaseParameterValue[] parameters)
        {
            for (var index = 0; index < parameters.Length; index++)
            {
                if (index >= statement.ParameterCount)
                {
                    throw new Telsaren.VM.RuntimeError(
                        $"Parameter index {index} out of bounds " +
                        $"(0..{statement.ParameterCount - 1}).",
                        SourceLocation.None,
                        VM.ErrorCategory.IndexOutOfRange);
                }

                statement.Bind(index, parameters[index]);
            }
        }
    }
}
