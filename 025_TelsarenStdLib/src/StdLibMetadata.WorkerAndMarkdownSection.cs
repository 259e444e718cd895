/*
 * Builds the script-visible surface of the Worker types and of MarkdownSection by recording each
 * member in a BuiltInTypeRegistry with its name, parameters, result type, two flags and a doc
 * string. RegisterWorkerMembers always registers the message, job, job-context, enum and exception
 * members. It adds the Workers, WorkerProject and WorkerPool entries only when includePool is
 * true. Both register methods send enum members through RegisterEnumValues. Each Worker error type
 * is created with EnsureType before SetTypeBaseName chains it to WorkerException, which is itself
 * based on RuntimeException.
 */
using System;
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
    /// <summary>
    /// When includePool is false, the pool block is skipped entirely, but WorkerJob,
    /// WorkerJobContext and the exceptions are still registered, so those types exist even without
    /// WorkerPool.
    /// </summary>
    private static void RegisterWorkerMembers(BuiltInTypeRegistry r, bool includePool)
    {
        // Makes WorkerException derive from RuntimeException; the loop at the end then hangs the
        // seven specific errors under WorkerException, giving a three-level chain.
        r.SetTypeBaseName("WorkerException", "RuntimeException");
        // Two constructor overloads that differ only in parameter type, MemoryBlock here and
        // String below; the Submit and ReportProgress overloads later repeat this pattern and add
        // a third overload taking WorkerMessage.
        r.RegisterMethod("WorkerMessage", "Constructor", new()
        {
            Param("data", TypeSymbol.MemoryBlock)
        }, TypeSymbol.WorkerMessage, false, "Creates a Worker message by copying binary data.");
        r.RegisterMethod("WorkerMessage", "Constructor", new()
        {
            Param("text", TypeSymbol.String)
        }, TypeSymbol.WorkerMessage, false, "Creates a Worker message from UTF-8 text.");
        // The first flag is true on these and on nearly every property in this method; only the
        // five WorkerPool settings below pass false.
        r.RegisterProperty("WorkerMessage", "Data", TypeSymbol.MemoryBlock, true, false, "A copy of the message bytes.");
        r.RegisterProperty("WorkerMessage", "Text", TypeSymbol.String, true, false, "The message decoded as strict UTF-8 text.");
        r.RegisterProperty("WorkerMessage", "Size", TypeSymbol.Integer, true, false, "The message size in bytes.");
        if (includePool)
        {
            // Workers gets no members in this method, only this call.
            r.EnsureType("Workers");
            r.RegisterProperty("WorkerProject", "Id", TypeSymbol.String, true, false, "The stable identity of the Worker project.");
            r.RegisterProperty("WorkerProject", "Name", TypeSymbol.String, true, false, "The current display name of the Worker project.");
            r.RegisterProperty("WorkerProject", "Identifier", TypeSymbol.String, true, false, "The identifier used for this Worker in the Workers catalogue.");
            r.RegisterMethod("WorkerPool", "Constructor", new() { Param("worker", TypeSymbol.WorkerProject) }, TypeSymbol.WorkerPool, false, "Creates a pool for a referenced Worker project.");
            // ProcessCount, QueueCapacity, MaxRetries, CancellationGracePeriod and Priority are
            // the only properties here registered with the first flag false, setting them apart
            // from the read-only counters that follow.
            r.RegisterProperty("WorkerPool", "ProcessCount", TypeSymbol.Integer, false, false, "The desired number of persistent Worker processes.");
            r.RegisterProperty("WorkerPool", "QueueCapacity", TypeSymbol.Integer, false, false, "The maximum number of queued jobs.");
            r.RegisterProperty("WorkerPool", "MaxRetries", TypeSymbol.Integer, false, false, "The maximum number of retries after unexpected process loss.");
            r.RegisterProperty("WorkerPool", "CancellationGracePeriod", TypeSymbol.Duration, false, false, "How long cooperative cancellation may run before its process is terminated.");
            r.RegisterProperty("WorkerPool", "Priority", TypeSymbol.WorkerPriority, false, false, "The operating-system priority requested for Worker processes.");
            r.RegisterProperty("WorkerPool", "IsRunning", TypeSymbol.Boolean, true, false, "True while this pool accepts and runs jobs.");
            r.RegisterProperty("WorkerPool", "BusyCount", TypeSymbol.Integer, true, false, "The number of Worker processes currently running jobs.");
            r.RegisterProperty("WorkerPool", "QueuedCount", TypeSymbol.Integer, true, false, "The number of jobs waiting for a Worker process.");
            // Start, Stop, Close and Resize all return the non-generic Task, unlike
            // WorkerJob.Completion, which is typed as a task of WorkerMessage.
            r.RegisterMethod("WorkerPool", "Start", new(), TypeSymbol.Task, false, "Starts and authenticates every Worker process.");
            r.RegisterMethod("WorkerPool", "Stop", new(), TypeSymbol.Task, false, "Stops accepting work and shuts down every Worker process.");
            r.RegisterMethod("WorkerPool", "Close", new(), TypeSymbol.Task, false, "Stops and closes the pool.");
            r.RegisterMethod("WorkerPool", "Resize", new() { Param("processCount", TypeSymbol.Integer) }, TypeSymbol.Task, false, "Changes the process count and completes after new processes start or excess processes retire.");
            // Each Submit overload returns a WorkerJob, so the job members registered further down
            // are reachable from a pool only when includePool was true.
            r.RegisterMethod("WorkerPool", "Submit", new()
            {
                Param("message", TypeSymbol.WorkerMessage)
            }, TypeSymbol.WorkerJob, false, "Submits one message to the bounded job queue.");
            r.RegisterMethod("WorkerPool", "Submit", new() { Param("text", TypeSymbol.String) }, TypeSymbol.WorkerJob, false, "Submits UTF-8 text to the bounded job queue.");
            r.RegisterMethod("WorkerPool", "Submit", new()
            {
                Param("data", TypeSymbol.MemoryBlock)
            }, TypeSymbol.WorkerJob, false, "Submits copied binary data to the bounded job queue.");
        }
        r.RegisterProperty("WorkerJob", "Id", TypeSymbol.String, true, false, "The job's unique opaque identifier.");
        r.RegisterProperty("WorkerJob", "Status", TypeSymbol.WorkerJobStatus, true, false, "The current job status.");
        // TaskOf builds the generic task type, so awaiting Completion yields the result
        // WorkerMessage rather than nothing.
        r.RegisterProperty("WorkerJob", "Completion", TypeSymbol.TaskOf(TypeSymbol.WorkerMessage), true, false, "A task that completes with the result message.");
        r.RegisterProperty("WorkerJob", "Attempt", TypeSymbol.Integer, true, false, "The current one-based attempt number.");
        r.RegisterProperty("WorkerJob", "ProcessId", TypeSymbol.Integer, true, false, "The current Worker process ID, or zero while queued.");
        r.RegisterMethod("WorkerJob", "Cancel", new(), TypeSymbol.Void, false, "Requests idempotent cancellation.");
        // Events pass null where methods pass a result type such as Void.
        r.RegisterEvent("WorkerJob", "Progress", new()
        {
            Param("message", TypeSymbol.WorkerMessage)
        }, null, "Raised on the controlling application VM when the Worker reports progress.");
        // WorkerJobContext mirrors WorkerJob from the Worker side: it exposes the same Id and
        // Attempt, plus the submitted Message and a CancellationToken.
        r.RegisterProperty("WorkerJobContext", "Id", TypeSymbol.String, true, false, "The job identifier.");
        r.RegisterProperty("WorkerJobContext", "Message", TypeSymbol.WorkerMessage, true, false, "The submitted message.");
        r.RegisterProperty("WorkerJobContext", "Attempt", TypeSymbol.Integer, true, false, "The one-based attempt number.");
        r.RegisterProperty("WorkerJobContext", "CancellationToken", TypeSymbol.CancellationToken, true, false, "The token cancelled when the controlling application cancels this job.");
        r.RegisterMethod("WorkerJobContext", "ReportProgress", new()
        {
            Param("message", TypeSymbol.WorkerMessage)
        }, TypeSymbol.Void, false, "Reports an ephemeral progress message to the controlling application.");
        r.RegisterMethod("WorkerJobContext", "ReportProgress", new() { Param("text", TypeSymbol.String) }, TypeSymbol.Void, false, "Reports UTF-8 progress text to the controlling application.");
        r.RegisterMethod("WorkerJobContext", "ReportProgress", new()
        {
            Param("data", TypeSymbol.MemoryBlock)
        }, TypeSymbol.Void, false, "Reports copied binary progress data to the controlling application.");
        r.RegisterMethod("WorkerJobContext", "ThrowIfCancellationRequested", new(), TypeSymbol.Void, false, "Throws when cancellation has been requested.");
        // The names are registered in the order given here, Idle through High and Queued through
        // Cancelled.
        RegisterEnumValues(r, "WorkerPriority", TypeSymbol.WorkerPriority, "Idle", "BelowNormal", "Normal", "AboveNormal", "High");
        RegisterEnumValues(r, "WorkerJobStatus", TypeSymbol.WorkerJobStatus, "Queued", "Running", "Succeeded", "Failed", "Cancelled");
        // Zero and the empty string serve as documented "not applicable" values: ProcessId is zero
        // when no process started, and JobId is empty with Attempt zero for pool-level failures.
        r.RegisterProperty("WorkerException", "WorkerName", TypeSymbol.String, true, false, "The Worker project name associated with the failure.");
        r.RegisterProperty("WorkerException", "ProcessId", TypeSymbol.Integer, true, false, "The Worker process ID, or zero when no process started.");
        r.RegisterProperty("WorkerException", "JobId", TypeSymbol.String, true, false, "The job identifier, or an empty string for pool-level failures.");
        r.RegisterProperty("WorkerException", "Attempt", TypeSymbol.Integer, true, false, "The one-based job attempt, or zero for pool-level failures.");
        r.RegisterProperty("WorkerException", "ExitCode", TypeSymbol.Integer, true, false, "The process exit code when available.");
        // This property is attached to WorkerRemoteError before the loop below creates it with
        // EnsureType and sets its base to WorkerException.
        r.RegisterProperty("WorkerRemoteError", "RemoteExceptionType", TypeSymbol.String, true, false, "The original exception class raised by Worker code.");
        // For each of the seven names, EnsureType runs before SetTypeBaseName.
        foreach (var name in new[]
        {
            "WorkerConfigurationError", "WorkerQueueFullError", "WorkerStartError",
            "WorkerProtocolError", "WorkerCrashedError", "WorkerRemoteError", "WorkerCancelledError"
        })
        {
            r.EnsureType(name);
            r.SetTypeBaseName(name, "WorkerException");
        }
    }

    /// <summary>
    /// Registers a constructor taking the Markdown text, one AddCopyAction method and the
    /// MarkdownCopyResult enum values.
    /// </summary>
    private static void RegisterMarkdownSectionMembers(BuiltInTypeRegistry r)
    {
        // The base is taken from TypeSymbol.Object.Name rather than written as a literal.
        r.SetTypeBaseName("MarkdownSection", TypeSymbol.Object.Name);
        r.RegisterMethod("MarkdownSection", "Constructor", new()
        {
            Param("markdown", TypeSymbol.String)
        }, TypeSymbol.MarkdownSection, false, "Creates a section with Markdown to display in a MarkdownViewer.");
        r.RegisterMethod("MarkdownSection", "AddCopyAction", new()
        {
            Param("text", TypeSymbol.String)
        }, TypeSymbol.Void, false, "Adds or replaces the section's Copy action with the supplied text.");
        // Enum.GetNames on the host MarkdownCopyResult enum supplies the value names, ordered by
        // underlying value. Adding a member to that enum therefore adds it here with no change to
        // this call.
        RegisterEnumValues(r, "MarkdownCopyResult", TypeSymbol.MarkdownCopyResult, Enum.GetNames<MarkdownCopyResult>());
    }

    /// <summary>
    /// Each name becomes a property on typeName whose type is the enum itself, with both flags
    /// true. For example, "Idle" with "WorkerPriority" yields the doc "The Idle WorkerPriority
    /// value." An empty names array registers nothing.
    /// </summary>
    private static void RegisterEnumValues(BuiltInTypeRegistry r, string typeName, TypeSymbol type, params string[] names)
    {
        foreach (var name in names)
            r.RegisterProperty(typeName, name, type, true, true, $"The {name} {typeName} value.");
    }
}
