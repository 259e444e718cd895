/*
 * Immutable summary of one test invocation: timing, results and warnings, with derived duration
 * and success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

public sealed record TestRunSummary(
    string InvocationId,
    DateTimeOffset StartedAt,
    DateTimeOffset FinishedAt,
    IReadOnlyList<TestResult> Results,
    IReadOnlyList<string> Warnings,
    string? InfrastructureFailure = null)
{
    public TimeSpan Duration => FinishedAt - StartedAt;
    /// <summary>
    /// Empty Results with no infrastructure failure still counts as success, since All is true on
    /// an empty list.
    /// </summary>
    public bool Succeeded => InfrastructureFailure is null && Results.All(static result => result.Status is TestResultStatus.Passed or TestResultStatus.Skipped);
}
