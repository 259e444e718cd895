/*
 * Runs the selected tests of a snapshot through an external Test Host process and returns a run
 * summary with results, warnings and any infrastructure failure. RunAsync works in a loop: each
 * pass gives every test not yet consumed to RunBatchAsync, appends the batch results, moves
 * forward by the count the batch consumed and takes its output bytes out of a run-wide budget.
 * Each stop condition marks the remaining tests NotRun with a reason. The static helpers build the
 * process start info, check protocol frames, stop the child with a grace period, capture bounded
 * output and turn child diagnostics into messages.
 */
using System.Diagnostics;
using Telsaren.Compiler;
using Telsaren.TestProtocol;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

/// <summary>Launches a compatible Test Host process and collects one normalized result per test.</summary>
public sealed partial class TestHostBroker
{
    /// <summary>
    /// How long RequestCancellationAndStopAsync waits for the host to exit on its own after sending
    /// a cancel frame, before it kills the process tree.
    /// </summary>
    public static readonly TimeSpan CancellationGracePeriod = TimeSpan.FromSeconds(2);

    private readonly TestHostProcessSpec _processSpec;

    public TestHostBroker(TestHostProcessSpec processSpec)
    {
        // Rejects a null, empty or whitespace-only executable name at construction, so no run can
        // start without a process to launch.
        if (string.IsNullOrWhiteSpace(processSpec.FileName))
        {
            throw new ArgumentException("A Test Host process is required.", nameof(processSpec));
        }

        _processSpec = processSpec;
    }

    public async Task<TestRunSummary> RunAsync(
        TestSnapshotBundle snapshot,
        TestRunRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(request);

        // A zero timeout is rejected as well as a negative one.
        if (request.EffectiveTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "The per-test timeout must be positive.");
        }

        // Zero limits are accepted; only negative byte limits are refused.
        if (request.MaximumTestOutputBytes < 0 || request.MaximumRunOutputBytes < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Test output limits cannot be negative.");
        }

        // One invocation id covers the whole run and is passed unchanged to every batch.
        var invocationId = Guid.NewGuid().ToString("D");
        var started = DateTimeOffset.UtcNow;
        var warnings = new List<string>();
        var results = new List<TestResult>();
        // Unknown test IDs throw here, before any batch or process is started.
        var selected = Select(snapshot.Manifest, request.SelectedTestIds);
        // Counts retryable transport failures across the whole run and is never reset, so two
        // failures in different batches still end the run.
        var retryableFailures = 0;
        var nextTestIndex = 0;
        var remainingRunOutputBytes = request.MaximumRunOutputBytes;
        string? infrastructureFailure = null;

        while (nextTestIndex < selected.Count)
        {
            // Cancellation is only checked between batches; tests still pending are recorded
            // NotRun instead of being started.
            if (cancellationToken.IsCancellationRequested)
            {
                while (nextTestIndex < selected.Count)
                {
                    results.Add(NotRun(selected[nextTestIndex], "The test run was cancelled before this test started."));
                    nextTestIndex++;
                }

                break;
            }

            // Each batch receives every remaining test. For example, with 10 selected tests and a
            // first batch that consumes 4, the next batch starts at the fifth test.
            var batchTests = selected.Skip(nextTestIndex).ToArray();
            var outcome = await RunBatchAsync(
                snapshot,
                request,
                invocationId,
                batchTests,
                remainingRunOutputBytes,
                cancellationToken);
            results.AddRange(outcome.Results);
            nextTestIndex += outcome.ConsumedTests;
            // Clamped so the budget never goes negative: 100 bytes remaining and a batch reporting
            // 130 leaves 0.
            remainingRunOutputBytes = Math.Max(0, remainingRunOutputBytes - outcome.OutputBytes);
            if (!string.IsNullOrWhiteSpace(outcome.Warning))
            {
                warnings.Add(outcome.Warning!);
            }

            // An infrastructure failure is checked before the retry flag, so it ends the run even
            // if the batch also reported a retryable failure.
            if (!string.IsNullOrWhiteSpace(outcome.InfrastructureFailure))
            {
                infrastructureFailure = outcome.InfrastructureFailure;
                while (nextTestIndex < selected.Count)
                {
                    results.Add(NotRun(selected[nextTestIndex], infrastructureFailure!));
                    nextTestIndex++;
                }

                break;
            }

            // The first retryable failure loops again from the updated index; the second ends the
            // run. Because of continue, the fail-fast, cancellation and zero-progress checks below
            // are skipped for a retried batch.
            if (outcome.RetryableFailure)
            {
                retryableFailures++;
                if (retryableFailures < 2)
                {
                    continue;
                }

                infrastructureFailure = "The Test Host transport failed twice; the remaining tests were not run.";
                while (nextTestIndex < selected.Count)
                {
                    results.Add(NotRun(selected[nextTestIndex], infrastructureFailure));
                    nextTestIndex++;
                }

                break;
            }

            // Fail-fast looks only at this batch's results, as earlier batches already passed this
            // check.
            if (request.FailFast && outcome.Results.Any(result =>
                    result.Status is TestResultStatus.Failed or TestResultStatus.Error or TestResultStatus.TimedOut))
            {
                while (nextTestIndex < selected.Count)
                {
                    results.Add(NotRun(selected[nextTestIndex], "Fail-fast stopped the run."));
                    nextTestIndex++;
                }

                break;
            }

            if (outcome.Results.Any(result => result.Status == TestResultStatus.Cancelled))
            {
                while (nextTestIndex < selected.Count)
                {
                    results.Add(NotRun(selected[nextTestIndex], "The test run was cancelled."));
                    nextTestIndex++;
                }

                break;
            }

            // Stops the loop when a batch consumed nothing, since nextTestIndex would stay the
            // same and the loop would not end.
            if (outcome.ConsumedTests == 0)
            {
                infrastructureFailure = "The Test Host made no progress; the remaining tests were not run.";
                while (nextTestIndex < selected.Count)
                {
                    results.Add(NotRun(selected[nextTestIndex], infrastructureFailure));
                    nextTestIndex++;
                }

                break;
            }
        }

        return new TestRunSummary(
            invocationId,
            started,
            DateTimeOffset.UtcNow,
            results,
            warnings,
            infrastructureFailure);
    }

    private ProcessStartInfo CreateStartInfo()
    {
        // ArgumentList passes each argument separately with no manual quoting. All three streams
        // are redirected, and the working directory falls back to the current directory.
        var startInfo = new ProcessStartInfo
        {
            FileName = _processSpec.FileName,
            WorkingDirectory = _processSpec.WorkingDirectory ?? Environment.CurrentDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };

        foreach (var argument in _processSpec.Arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        return startInfo;
    }

    private static TestProtocolFrame ValidateFrame(
        TestProtocolFrame frame,
        TestHostBootstrap bootstrap,
        string expectedKind,
        long expectedSequence)
    {
        // A frame must match protocol version 1, the bootstrap's invocation id, the exact expected
        // sequence number and the message kind; a null frame fails too, and any mismatch throws a
        // TestProtocolException with code "invalid_frame".
        if (frame is null ||
            frame.ProtocolVersion != 1 ||
            frame.InvocationId != bootstrap.InvocationId ||
            frame.Sequence != expectedSequence ||
            frame.MessageKind != expectedKind)
        {
            throw new TestProtocolException("invalid_frame", $"Expected '{expectedKind}' sequence {expectedSequence}.");
        }

        return frame;
    }

    /// <summary>
    /// ConsumedTests says how many leading tests of the batch are settled, and OutputBytes is taken
    /// out of the run-wide output budget.
    /// </summary>
    private sealed record BatchRunOutcome(
        IReadOnlyList<TestResult> Results,
        int ConsumedTests,
        bool RetryableFailure,
        string? Warning,
        string? InfrastructureFailure,
        int OutputBytes);

    private static async Task RequestCancellationAndStopAsync(
        Stream stream,
        string invocationId,
        Process process,
        string reason)
    {
        // The cancel frame is sent as sequence 1, and a failed write is swallowed so the process
        // is still stopped.
        try
        {
            await TestProtocolFrameSerializer.WriteAsync(
                stream,
                TestProtocolFrame.Create(invocationId, 1, "cancel", new TestCancelPayload(reason)));
        }
        catch
        {
            // The grace period below still stops a non-cooperative process.
        }

        await StopProcessAsync(process, CancellationGracePeriod);
    }

    private static async Task StopProcessAsync(Process process, TimeSpan? grace = null)
    {
        try
        {
            if (process.HasExited)
            {
                return;
            }
            // A null grace means immediate shutdown. A non-positive grace expires now.
            if (grace is { } gracePeriod && gracePeriod > TimeSpan.Zero)
            {
                using var timeout = new CancellationTokenSource(gracePeriod);
                // The filter swallows only the grace timeout, and a process that exits within the
                // grace period is not killed.
                try { await process.WaitForExitAsync(timeout.Token); return; }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested) { }
            }

            // When the grace period runs out or none was given, the whole process tree is killed
            // and the method waits for exit.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        catch
        {
            // Best effort cleanup must not mask the original infrastructure result.
        }
    }

    private static async Task<string> CaptureAsync(StreamReader reader, int maximumCharacters)
    {
        var buffer = new char[4096];
        var result = new System.Text.StringBuilder();
        while (true)
        {
            var count = await reader.ReadAsync(buffer.AsMemory());
            if (count == 0)
            {
                break;
            }

            // Reading continues to end of stream after the cap is reached, so the redirected pipe
            // is fully drained. Extra characters are dropped: with a cap of 10000 and
            // 4096-character reads, the result keeps 4096, 4096, then 1808 of the third read. A
            // cap of zero or less keeps nothing.
            var retained = Math.Min(count, maximumCharacters - result.Length);
            if (retained > 0)
            {
                result.Append(buffer, 0, retained);
            }
        }

        return result.ToString();
    }

    private static async Task<string> DescribeDiagnosticsAsync(
        Task<string> stdout,
        Task<string> stderr,
        int exitCode)
    {
        var error = (await stderr).Trim();
        var output = (await stdout).Trim();
        // Standard error is preferred, and standard output is used only when standard error is
        // blank.
        var diagnostics = string.IsNullOrWhiteSpace(error) ? output : error;
        return string.IsNullOrWhiteSpace(diagnostics)
            ? $"The Test Host exited unexpectedly with code {exitCode}."
            : $"The Test Host exited unexpectedly with code {exitCode}: {diagnostics}";
    }

    private static async Task<string> DescribeProtocolFailureAsync(
        Exception exception,
        Task<string> stdout,
        Task<string> stderr,
        int? exitCode)
    {
        var error = (await stderr).Trim();
        var output = (await stdout).Trim();
        // Unlike DescribeDiagnosticsAsync, both streams are kept when present, standard error
        // first and joined by a newline.
        var diagnostics = string.Join(
            Environment.NewLine,
            new[] { error, output }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var exitDetails = exitCode is { } code
            ? $" The child process exited with code {code}."
            : string.Empty;
        var diagnosticDetails = string.IsNullOrWhiteSpace(diagnostics)
            ? string.Empty
            : " Child process output: " + diagnostics;

        // The message puts together the exception type name and message, the exit code when known
        // and any captured child output.
        return "Test Host protocol failure (" + exception.GetType().Name + "): " +
               exception.Message + exitDetails + diagnosticDetails;
    }

    private static int? TryGetExitCode(Process process)
    {
        // Returns null when the process is still running or when reading its state throws.
        try { return process.HasExited ? process.ExitCode : null; }
        catch { return null; }
    }

    private static List<TestDescriptor> Select(TestManifest manifest, IReadOnlyList<string>? ids)
    {
        // A null or empty selection means every test in the manifest, in manifest order.
        if (ids is null || ids.Count == 0)
        {
            return manifest.Tests.ToList();
        }

        var selected = ids.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Matching ignores case, and results keep manifest order, not request order: IDs ["b",
        // "A"] against a manifest A, B, C give A, B. Remove succeeds only once per ID, so
        // duplicate requested IDs collapse, and of two manifest tests whose IDs differ only by
        // case only the first is selected.
        var result = manifest.Tests.Where(test => selected.Remove(test.StableId)).ToList();
        // Any ID left in the set matched no manifest test.
        if (selected.Count > 0)
        {
            throw new ArgumentException("The selection contains a test ID that is not present in the manifest.", nameof(ids));
        }

        return result;
    }

    private static TestResult InfrastructureError(TestDescriptor test, string message)
    {
        // Reports a host-level problem as an Error result with zero duration, carrying the message
        // under the exception type name "TestHostException".
        return new TestResult(
            test.StableId,
            test.DisplayName,
            TestResultStatus.Error,
            TimeSpan.Zero,
            null,
            new TestExceptionInfo("TestHostException", message, SourceLocation.None, Array.Empty<TestStackFrame>()));
    }

    private static TestResult NotRun(TestDescriptor test, string reason)
    {
        // The reason is stored as the message of a "NotRun" exception entry, with zero duration.
        return new TestResult(
            test.StableId,
            test.DisplayName,
            TestResultStatus.NotRun,
            TimeSpan.Zero,
            null,
            new TestExceptionInfo("NotRun", reason, SourceLocation.None, Array.Empty<TestStackFrame>()));
    }
}
