/*
 * Declares the vocabulary for describing test runs: version numbers, enums for status, scope,
 * project kind, output kind and execution phase, and records carrying a test's outcome, output,
 * exceptions and warnings, with two internal records wrapping an assertion failure or a skip
 * reason.
 */
using System.Runtime.CompilerServices;
using Telsaren.Compiler;

namespace Telsaren.Testing;

public static class TestingVersions
{
    /// <summary>
    /// Each version is its own constant, so the API, result schema and manifest schema can be
    /// numbered independently.
    /// </summary>
    public const int Api = 1;
    public const int ResultSchema = 1;
    public const int ManifestSchema = 1;
}

public enum TestResultStatus
{
    Passed,
    Failed,
    Error,
    Skipped,
    TimedOut,
    Cancelled,
    NotRun,
}

public enum TestSourceScope
{
    Production,
    Test,
}

public enum TestProjectKind
{
    Console,
    Desktop,
    Web,
    Worker,
}

public enum TestOutputKind
{
    StandardOutput,
    StandardError,
    Log,
}

public enum TestExecutionPhase
{
    Definitions,
    Constructor,
    SetUp,
    Test,
    TearDown,
    Cleanup,
    Complete,
}

public sealed record TestWarning(string Message, string? RetainedPath = null);

public sealed record TestExceptionInfo(
    string Type,
    string Message,
    SourceLocation Location,
    IReadOnlyList<TestStackFrame> StackFrames);

public sealed record TestStackFrame(string Name, string File, int Line);

/// <summary>
/// Only StableId, DisplayName, Status and Duration are required; every other member defaults to
/// null or false when omitted.
/// </summary>
public sealed record TestResult(
    string StableId,
    string DisplayName,
    TestResultStatus Status,
    TimeSpan Duration,
    AssertionFailure? Failure = null,
    TestExceptionInfo? Exception = null,
    IReadOnlyList<TestOutputChunk>? Output = null,
    IReadOnlyList<TestWarning>? Warnings = null,
    string? SkipReason = null,
    bool OutputTruncated = false,
    bool IsStale = false,
    string? RetainedTemporaryPath = null,
    TestExceptionInfo? SecondaryException = null);

internal sealed record AssertionFailureSignal(AssertionFailure Failure);
internal sealed record SkipTestSignal(string Reason);
