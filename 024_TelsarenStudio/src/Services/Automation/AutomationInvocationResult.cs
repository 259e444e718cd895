/*
 * Outcome of an automation invocation; IsSuccess holds only when Status is exactly "success",
 * compared ordinally.
 */
using System;
using System.Text.Json;

namespace Telsaren.Studio.Services.Automation;

internal sealed record AutomationInvocationResult(
    string Status,
    string? Code,
    string? Message,
    JsonElement? Result,
    long? CurrentSolutionRevision,
    long? CurrentDocumentVersion)
{
    public bool IsSuccess => string.Equals(Status, "success", StringComparison.Ordinal);
}
