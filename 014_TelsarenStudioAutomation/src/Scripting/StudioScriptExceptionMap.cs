/*
 * Maps a response status and error code pair to a public scripting exception type name, and lists
 * every such name. GetExceptionType tests conflict, cancellation, timeout and not-found in turn,
 * falling back to the operation exception, so BaseException is never returned by it.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace Telsaren.Studio.Automation.Scripting;

/// <summary>
/// Maps automation protocol errors to public scripting exception type names.
/// </summary>
public static class StudioScriptExceptionMap
{
    public const string BaseException = "StudioException";
    public const string UnavailableException = "StudioUnavailableException";
    public const string ConflictException = "StudioConflictException";
    public const string OperationException = "StudioOperationException";
    public const string TimeoutException = "StudioTimeoutException";
    public const string CancelledException = "StudioCancelledException";

    /// <summary>
    /// Either argument alone selects a branch, compared ordinally and case-sensitively, and earlier
    /// checks win: ("timed_out", "version_conflict") yields StudioConflictException. Null or
    /// unrecognised values fall through to StudioOperationException.
    /// </summary>
    public static string GetExceptionType(string responseStatus, string errorCode)
    {
        if (string.Equals(errorCode, "version_conflict", StringComparison.Ordinal) ||
            string.Equals(responseStatus, "conflict", StringComparison.Ordinal))
        {
            return ConflictException;
        }

        if (string.Equals(errorCode, "operation_cancelled", StringComparison.Ordinal) ||
            string.Equals(responseStatus, "cancelled", StringComparison.Ordinal))
        {
            return CancelledException;
        }

        if (string.Equals(errorCode, "deadline_exceeded", StringComparison.Ordinal) ||
            string.Equals(responseStatus, "timed_out", StringComparison.Ordinal))
        {
            return TimeoutException;
        }

        if (string.Equals(errorCode, "resource_not_found", StringComparison.Ordinal) ||
            string.Equals(responseStatus, "not_found", StringComparison.Ordinal))
        {
            return UnavailableException;
        }

        return OperationException;
    }

    /// <summary>
    /// The array is wrapped without copying; since nothing else holds it, the listed order, base
    /// type first, stays fixed.
    /// </summary>
    public static ImmutableArray<string> ExceptionTypes { get; } =
        ImmutableCollectionsMarshal.AsImmutableArray(
        new string[]
        {
            BaseException,
            UnavailableException,
            ConflictException,
            OperationException,
            TimeoutException,
            CancelledException
        });
}
