/*
 * Immutable records describing worker readiness, debug targets, remote errors with their stack
 * frames, protocol errors and profiling results; records compare by value.
 */
using System.Collections.Generic;

namespace Telsaren.WorkerProtocol;

public sealed record WorkerReady(
    int ProcessId,
    string WorkerProjectId,
    string WorkerName);

public sealed record WorkerDebugTarget(
    string Id,
    string ProjectId,
    string Name,
    int ProcessId);

/// <summary>
/// Fatal defaults to false when omitted. Record equality compares StackFrames by reference, so two
/// errors with equal but separate frame lists are unequal.
/// </summary>
public sealed record WorkerRemoteError(
    string ExceptionType,
    string Message,
    IReadOnlyList<WorkerRemoteStackFrame> StackFrames,
    int ProcessId,
    string WorkerName,
    string JobId,
    int Attempt,
    bool Fatal = false);

public sealed record WorkerRemoteStackFrame(
    string Name,
    string FileName,
    int LineNumber);

public sealed record WorkerProtocolErrorPayload(
    string Code,
    string Message);

public sealed record WorkerProfileResult(
    int ProcessId,
    string WorkerName,
    string JobId,
    int Attempt,
    string ReportJson);
