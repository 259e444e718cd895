/*
 * Declares the script-visible Worker API to the compiler's built-in type registry: message, job,
 * job-context, enum and exception types, plus the pool and project types when requested.
 * RegisterWorkerMembers makes a flat series of registry calls keyed by type-name strings, and
 * RegisterEnumValues turns a list of names into members of an enum type. Nothing here keeps state
 * of its own; every effect lands in the BuiltInTypeRegistry passed in.
 */
using Telsaren.Compiler;

namespace Telsaren.StdLib;

public static partial class StdLibMetadata
{
	/// <summary>
	/// When includePool is false, the Workers, WorkerProject and WorkerPool registrations are
	/// skipped, while WorkerMessage, WorkerJob, WorkerJobContext, both enums and the exception
	/// hierarchy are registered either way.
	/// </summary>
	private static void RegisterWorkerMembers(BuiltInTypeRegistry r, bool includePool)
	{
		// WorkerException is attached to RuntimeException here; the loop at the end hangs each
		// specific Worker error beneath WorkerException, giving two levels below RuntimeException.
		r.SetTypeBaseName("WorkerException", "RuntimeException");
		// The two constructor overloads differ only in parameter type, MemoryBlock versus String,
		// so the argument's type picks the overload.
		r.RegisterMethod("WorkerMessage", "Constructor", [Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.WorkerMessage, false, "Creates a Worker message by copying binary data.");
		r.RegisterMethod("WorkerMessage", "Constructor", [Param("text", TypeSymbol.String)], TypeSymbol.WorkerMessage, false, "Creates a Worker message from UTF-8 text.");
		r.RegisterProperty("WorkerMessage", "Data", TypeSymbol.MemoryBlock, true, false, "A copy of the message bytes.");
		r.RegisterProperty("WorkerMessage", "Text", TypeSymbol.String, true, false, "The message decoded as strict UTF-8 text.");
		r.RegisterProperty("WorkerMessage", "Size", TypeSymbol.Integer, true, false, "The message size in bytes.");
		if (includePool)
		{
			// Workers is only ensured as a type name; no members are registered on it here.
			r.EnsureType("Workers");
			r.RegisterProperty("WorkerProject", "Id", TypeSymbol.String, true, false, "The stable identity of the Worker project.");
			r.RegisterProperty("WorkerProject", "Name", TypeSymbol.String, true, false, "The current display name of the Worker project.");
			r.RegisterProperty("WorkerProject", "Identifier", TypeSymbol.String, true, false, "The identifier used for this Worker in the Workers catalogue.");
			// A pool is built from a WorkerProject value, whose three string properties are
			// registered just above.
			r.RegisterMethod("WorkerPool", "Constructor", [Param("worker", TypeSymbol.WorkerProject)], TypeSymbol.WorkerPool, false, "Creates a pool for a referenced Worker project.");
			// The configuration properties from ProcessCount through Priority pass false as the
			// first flag, unlike IsRunning, BusyCount and QueuedCount below, which pass true.
			r.RegisterProperty("WorkerPool", "ProcessCount", TypeSymbol.Integer, false, false, "The desired number of persistent Worker processes.");
			r.RegisterProperty("WorkerPool", "QueueCapacity", TypeSymbol.Integer, false, false, "The maximum number of queued jobs.");
			r.RegisterProperty("WorkerPool", "MaxRetries", TypeSymbol.Integer, false, false, "The maximum number of retries after unexpected process loss.");
			r.RegisterProperty("WorkerPool", "CancellationGracePeriod", TypeSymbol.Duration, false, false, "How long cooperative cancellation may run before its process is terminated.");
			r.RegisterProperty("WorkerPool", "Priority", TypeSymbol.WorkerPriority, false, false, "The operating-system priority requested for Worker processes.");
			r.RegisterProperty("WorkerPool", "IsRunning", TypeSymbol.Boolean, true, false, "True while this pool accepts and runs jobs.");
			r.RegisterProperty("WorkerPool", "BusyCount", TypeSymbol.Integer, true, false, "The number of Worker processes currently running jobs.");
			r.RegisterProperty("WorkerPool", "QueuedCount", TypeSymbol.Integer, true, false, "The number of jobs waiting for a Worker process.");
			// Start, Stop, Close and Resize all return Task, so scripts await lifecycle changes,
			// whereas Submit returns a WorkerJob directly.
			r.RegisterMethod("WorkerPool", "Start", [], TypeSymbol.Task, false, "Starts and authenticates every Worker process.");
			r.RegisterMethod("WorkerPool", "Stop", [], TypeSymbol.Task, false, "Stops accepting work and shuts down every Worker process.");
			r.RegisterMethod("WorkerPool", "Close", [], TypeSymbol.Task, false, "Stops and closes the pool.");
			r.RegisterMethod("WorkerPool", "Resize", [Param("processCount", TypeSymbol.Integer)], TypeSymbol.Task, false, "Changes the process count and completes after new processes start or excess processes retire.");
			// Three Submit overloads accept a WorkerMessage, String or MemoryBlock, matching the
			// two WorkerMessage constructors plus the message itself; each yields a WorkerJob.
			r.RegisterMethod("WorkerPool", "Submit", [Param("message", TypeSymbol.WorkerMessage)], TypeSymbol.WorkerJob, false, "Submits one message to the bounded job queue.");
			r.RegisterMethod("WorkerPool", "Submit", [Param("text", TypeSymbol.String)], TypeSymbol.WorkerJob, false, "Submits UTF-8 text to the bounded job queue.");
			r.RegisterMethod("WorkerPool", "Submit", [Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.WorkerJob, false, "Submits copied binary data to the bounded job queue.");
		}
		// WorkerJob members are registered outside the includePool branch, so the job type is
		// known even when no pool type is.
		r.RegisterProperty("WorkerJob", "Id", TypeSymbol.String, true, false, "The job's unique opaque identifier.");
		r.RegisterProperty("WorkerJob", "Status", TypeSymbol.WorkerJobStatus, true, false, "The current job status.");
		// Completion is typed through TaskOf, giving a task that carries a WorkerMessage result
		// rather than the plain Task used by the pool methods.
		r.RegisterProperty("WorkerJob", "Completion", TypeSymbol.TaskOf(TypeSymbol.WorkerMessage), true, false, "A task that completes with the result message.");
		r.RegisterProperty("WorkerJob", "Attempt", TypeSymbol.Integer, true, false, "The current one-based attempt number.");
		r.RegisterProperty("WorkerJob", "ProcessId", TypeSymbol.Integer, true, false, "The current Worker process ID, or zero while queued.");
		r.RegisterMethod("WorkerJob", "Cancel", [], TypeSymbol.Void, false, "Requests idempotent cancellation.");
		// Progress takes one WorkerMessage argument and passes null in the slot where method
		// registrations give a return type.
		r.RegisterEvent("WorkerJob", "Progress", [Param("message", TypeSymbol.WorkerMessage)], null, "Raised on the controlling application VM when the Worker reports progress.");
		// WorkerJobContext repeats the job's Id and Attempt, adds the submitted Message and a
		// CancellationToken, and its ReportProgress overloads take the same three argument shapes
		// as Submit.
		r.RegisterProperty("WorkerJobContext", "Id", TypeSymbol.String, true, false, "The job identifier.");
		r.RegisterProperty("WorkerJobContext", "Message", TypeSymbol.WorkerMessage, true, false, "The submitted message.");
		r.RegisterProperty("WorkerJobContext", "Attempt", TypeSymbol.Integer, true, false, "The one-based attempt number.");
		r.RegisterProperty("WorkerJobContext", "CancellationToken", TypeSymbol.CancellationToken, true, false, "The token cancelled when the controlling application cancels this job.");
		r.RegisterMethod("WorkerJobContext", "ReportProgress", [Param("message", TypeSymbol.WorkerMessage)], TypeSymbol.Void, false, "Reports an ephemeral progress message to the controlling application.");
		r.RegisterMethod("WorkerJobContext", "ReportProgress", [Param("text", TypeSymbol.String)], TypeSymbol.Void, false, "Reports UTF-8 progress text to the controlling application.");
		r.RegisterMethod("WorkerJobContext", "ReportProgress", [Param("data", TypeSymbol.MemoryBlock)], TypeSymbol.Void, false, "Reports copied binary progress data to the controlling application.");
		r.RegisterMethod("WorkerJobContext", "ThrowIfCancellationRequested", [], TypeSymbol.Void, false, "Throws when cancellation has been requested.");
		// Values are registered in argument order, e.g. WorkerPriority gets Idle, BelowNormal,
		// Normal, AboveNormal, then High.
		RegisterEnumValues(r, "WorkerPriority", TypeSymbol.WorkerPriority, "Idle", "BelowNormal", "Normal", "AboveNormal", "High");
		RegisterEnumValues(r, "WorkerJobStatus", TypeSymbol.WorkerJobStatus, "Queued", "Running", "Succeeded", "Failed", "Cancelled");
		// These properties are registered once on the base WorkerException rather than on each
		// subclass; pool-level failures use an empty JobId and an Attempt of zero.
		r.RegisterProperty("WorkerException", "WorkerName", TypeSymbol.String, true, false, "The Worker project name associated with the failure.");
		r.RegisterProperty("WorkerException", "ProcessId", TypeSymbol.Integer, true, false, "The Worker process ID, or zero when no process started.");
		r.RegisterProperty("WorkerException", "JobId", TypeSymbol.String, true, false, "The job identifier, or an empty string for pool-level failures.");
		r.RegisterProperty("WorkerException", "Attempt", TypeSymbol.Integer, true, false, "The one-based job attempt, or zero for pool-level failures.");
		r.RegisterProperty("WorkerException", "ExitCode", TypeSymbol.Integer, true, false, "The process exit code when available.");
		// RemoteExceptionType is registered before the loop below ensures WorkerRemoteError and
		// assigns its base.
		r.RegisterProperty("WorkerRemoteError", "RemoteExceptionType", TypeSymbol.String, true, false, "The original exception class raised by Worker code.");
		// For each of the seven error names, EnsureType runs before SetTypeBaseName so the name
		// exists as a type when its base is assigned.
		foreach (string exception in new[] { "WorkerConfigurationError", "WorkerQueueFullError", "WorkerStartError", "WorkerProtocolError", "WorkerCrashedError", "WorkerRemoteError", "WorkerCancelledError" })
		{
			r.EnsureType(exception);
			r.SetTypeBaseName(exception, "WorkerException");
		}
	}
	/// <summary>
	/// Registers each name as a member of typeName whose type is the enum type itself, with both
	/// flags true and a generated description; for WorkerJobStatus and Queued this yields "The
	/// Queued WorkerJobStatus value.". An empty names list registers nothing.
	/// </summary>
	private static void RegisterEnumValues(BuiltInTypeRegistry r, string typeName, TypeSymbol type, params string[] names)
	{
		foreach (string value in names)
			r.RegisterProperty(typeName, value, type, true, true, $"The {value} {typeName} value.");
	}
}
