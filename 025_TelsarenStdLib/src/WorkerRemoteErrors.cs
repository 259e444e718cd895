using Telsaren.VM;
using Telsaren.WorkerProtocol;

namespace Telsaren.StdLib;

/// <summary>The job a Worker failure belongs to.</summary>
internal sealed record WorkerRemoteErrorContext(string WorkerName, string JobId, int Attempt);

/// <summary>
/// Describes a failure inside a Worker job for the controlling application: a script error keeps
/// its exception name and call stack; any other exception is reported by its .NET type name.
/// </summary>
internal static class RemoteErrorBuilder
{
    public static WorkerRemoteError Build(Exception exception, WorkerRemoteErrorContext context)
    {
        var runtimeError = exception as RuntimeError;
        var frames = runtimeError?.OriginCallStack?
            .Select(frame => new WorkerRemoteStackFrame(frame.Name, frame.Location.File, frame.Location.Line))
            .ToList() ?? [];
        return new WorkerRemoteError(
            runtimeError?.ExceptionTypeName ?? exception.GetType().Name,
            exception.Message,
            frames,
            Environment.ProcessId,
            context.WorkerName,
            context.JobId,
            context.Attempt);
    }
}
