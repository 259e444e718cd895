/*
 * Serializes one test run as an indented JSON document with run metadata, the overall verdict,
 * counts and one entry per test, and writes it in a single line-terminated write. Each result is
 * joined to its manifest descriptor by stable id to add its source location. The options extend
 * the shared test protocol settings to write enums as camelCase strings, so TimedOut becomes
 * timedOut.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

public static class TestResultDocumentWriter
{
    private static readonly JsonSerializerOptions Options = new(Telsaren.TestProtocol.TestProtocolJson.Options)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public static void Write(
        TextWriter writer,
        TestSnapshotBundle snapshot,
        TestRunSummary summary,
        int discoveredCount,
        int selectedCount)
    {
        // Stable ids match case-insensitively, so two manifest tests whose ids differ only in case
        // make ToDictionary throw.
        var descriptorById = snapshot.Manifest.Tests.ToDictionary(
            test => test.StableId,
            StringComparer.OrdinalIgnoreCase);
        var document = new
        {
            schemaVersion = 1,
            invocationId = summary.InvocationId,
            startedAt = summary.StartedAt,
            finishedAt = summary.FinishedAt,
            durationMilliseconds = (long)summary.Duration.TotalMilliseconds,
            status = summary.InfrastructureFailure != null
                ? "infrastructureFailure"
                : summary.Results.Any(result => result.Status is TestResultStatus.Failed or TestResultStatus.Error or TestResultStatus.TimedOut)
                    ? "failed"
                    : "passed",
            tool = new
            {
                studioVersion = StudioBuildInfo.Version,
                telsarenVersion = typeof(Telsaren.Compiler.CompilationOptions).Assembly.GetName().Version?.ToString(3) ?? "0.0.0",
                testModelSchemaVersion = 1,
                testProtocolVersion = 1
            },
            solution = new { id = snapshot.Manifest.SolutionId, name = snapshot.Manifest.SolutionName },
            project = new
            {
                id = snapshot.Manifest.ProjectId,
                name = snapshot.Manifest.ProjectName,
                type = snapshot.Manifest.ProjectType
            },
            sourceSnapshotDigest = snapshot.Manifest.SourceSnapshotDigest,
            counts = new
            {
                discovered = discoveredCount,
                selected = selectedCount,
                completed = summary.Results.Count(result => result.Status != TestResultStatus.NotRun)
            },
            tests = summary.Results.Select(result =>
            {
                // A result with no matching descriptor gets a null source instead of failing the
                // write.
                descriptorById.TryGetValue(result.StableId, out var descriptor);
                return new
                {
                    stableId = result.StableId,
                    displayName = result.DisplayName,
                    source = descriptor == null ? null : new
                    {
                        sourceId = descriptor.SourceId,
                        sourceKey = descriptor.SourceKey,
                        path = descriptor.SourcePath,
                        line = descriptor.Line,
                        column = descriptor.Column
                    },
                    status = result.Status,
                    durationMilliseconds = result.Duration.TotalMilliseconds,
                    error = result.Failure,
                    exception = result.Exception,
                    tearDownException = result.SecondaryException,
                    stdout = result.Output,
                    outputTruncated = result.OutputTruncated,
                    warnings = result.Warnings,
                    skipReason = result.SkipReason,
                    retainedTemporaryPath = result.RetainedTemporaryPath
                };
            }),
            warnings = summary.Warnings,
            infrastructureFailure = summary.InfrastructureFailure
        };

        // The tests projection is lazy and is enumerated here, during serialization.
        writer.WriteLine(JsonSerializer.Serialize(document, Options));
    }
}
