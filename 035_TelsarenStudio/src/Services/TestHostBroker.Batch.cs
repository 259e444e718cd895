/*
 * Runs one batch of selected tests in a separate Test Host process and turns what the host reports
 * into a BatchRunOutcome. A private endpoint is opened first: a Unix domain socket, or a named
 * pipe on Windows. The host is then started, a JSON bootstrap line is written to its standard
 * input, and the broker waits for the host to connect back. Over that connection the broker sends
 * a request frame and reads numbered frames until a finish, error, timeout, cancellation or end of
 * stream. The process, the endpoint and the collected results are shared by every exit path, and
 * the finally block always stops the process and removes the endpoint.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.TestProtocol;
using Telsaren.Testing;

namespace Telsaren.Studio.Services;

public sealed partial class TestHostBroker
{
    /// <summary>How long a started Test Host may take to connect back.</summary>
    private static readonly TimeSpan ConnectionDeadline = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Runs one Test Host process over <paramref name="tests"/>: it writes the bootstrap line to the
    /// host's standard input, waits for the host to connect to a private endpoint, sends the request
    /// frame and reads the host's testStarted/output/testFinished frames up to "finished". A test
    /// that exceeds the per-test timeout ends the batch with a TimedOut result; the next batch starts
    /// after it.
    /// </summary>
    private async Task<BatchRunOutcome> RunBatchAsync(
        TestSnapshotBundle snapshot,
        TestRunRequest request,
        string invocationId,
        IReadOnlyList<TestDescriptor> tests,
        int remainingRunOutputBytes,
        CancellationToken cancellationToken)
    {
        // The platform check decides the transport, the shape of the endpoint and which of
        // listener or pipe is created, and later which of connection or pipe becomes the stream.
        var unix = !OperatingSystem.IsWindows();
        // On Unix the endpoint is a socket file in the temporary folder named with 16 of the
        // GUID's 32 hex digits, which keeps the path short for the small Unix socket path limit.
        // On Windows it is a pipe name built from the full GUID.
        var endpoint = unix
            ? Path.Combine(Path.GetTempPath(), "telsaren-test-" + Guid.NewGuid().ToString("N")[..16] + ".sock")
            : "telsaren-test-" + Guid.NewGuid().ToString("N");
        // Exactly one of listener and pipe is non-null; the finally block disposes whichever
        // exists.
        Socket? listener = null;
        NamedPipeServerStream? pipe = null;
        if (unix)
        {
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(endpoint));
            // A backlog of one, like the single pipe instance below, matches the single host
            // expected to connect.
            listener.Listen(1);
        }
        else
        {
            // Asynchronous options are needed for the cancellable WaitForConnectionAsync used
            // below.
            pipe = new NamedPipeServerStream(endpoint, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        // The bootstrap carries the endpoint, the snapshot file paths and their SHA-256 digests,
        // the selected stable IDs and the run limits. It also carries a fresh random token of 16
        // bytes, written as 32 hex characters. The per-test timeout is clamped to int.MaxValue
        // milliseconds, so 30 seconds becomes 30000 while very large spans saturate instead of
        // overflowing.
        var bootstrap = new TestHostBootstrap(
            TestProtocolVersions.Protocol,
            TestProtocolVersions.TestingApi,
            invocationId,
            Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
            unix ? TestTransportKinds.UnixDomainSocket : TestTransportKinds.NamedPipe,
            endpoint,
            snapshot.Directory,
            snapshot.BytecodePath,
            snapshot.BytecodeSha256,
            snapshot.ManifestPath,
            snapshot.ManifestSha256,
            snapshot.ResourceRoot,
            snapshot.ProjectType,
            snapshot.Application,
            tests.Select(test => test.StableId).ToArray(),
            (int)Math.Min(int.MaxValue, request.EffectiveTimeout.TotalMilliseconds),
            request.FailFast,
            request.MaximumTestOutputBytes,
            remainingRunOutputBytes,
            request.KeepTestTemp,
            Environment.ProcessId,
            request.Debugger,
            snapshot.CompiledImage);

        // The Process is disposed on every return; until Start succeeds it has no process behind
        // it, which HasExitedSafe allows for.
        using var process = new Process { StartInfo = CreateStartInfo() };
        // The results and output byte count gathered so far are what the catch block reports if
        // the protocol fails mid-batch.
        var results = new List<TestResult>();
        var outputBytes = 0;
        Stream? stream = null;
        Socket? connection = null;
        try
        {
            try
            {
                // Start failures are returned as a batch failure with no results, rather than
                // thrown.
                if (!process.Start())
                    return Failure("The Test Host process could not be started.");
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return Failure("The Test Host process could not be started: " + exception.Message);
            }

            // Both output captures begin before the bootstrap is written. They are only awaited
            // when diagnostics need to be described.
            var stdout = CaptureAsync(process.StandardOutput, 64 * 1024);
            var stderr = CaptureAsync(process.StandardError, 64 * 1024);
            // The bootstrap is a single JSON line. The flush makes it reach the host before the
            // broker starts waiting for the connection.
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(bootstrap, TestProtocolJson.Options));
            await process.StandardInput.FlushAsync();

            // The host connects back once it has read the bootstrap; its exit first is reported
            // with its own diagnostics.
            using (var connectCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // One linked token bounds both the connection wait and the exit wait: it fires on
                // the caller's cancellation or after 30 seconds.
                connectCancel.CancelAfter(ConnectionDeadline);
                // On Unix the accepted socket is stored in connection by a continuation that runs
                // only on success. A cancelled accept therefore surfaces as a cancellation when
                // this task is awaited.
                Task accepted = unix
                    ? listener!.AcceptAsync(connectCancel.Token).AsTask().ContinueWith(task => connection = task.Result, TaskContinuationOptions.OnlyOnRanToCompletion)
                    : pipe!.WaitForConnectionAsync(connectCancel.Token);
                // Waiting on exit as well lets a host that dies before connecting be reported at
                // once with its output, instead of after the full deadline.
                var exited = process.WaitForExitAsync(connectCancel.Token);
                try
                {
                    // This branch runs when the exit wait finished first, or when on Unix the
                    // accept finished but the connection has not been stored yet.
                    if (await Task.WhenAny(accepted, exited) != accepted || connection is null && unix)
                    {
                        // A host that has already exited is reported with its captured output and
                        // exit code.
                        if (process.HasExited)
                            return Failure(await DescribeDiagnosticsAsync(stdout, stderr, process.ExitCode));
                        await accepted;
                    }
                    await accepted;
                }
                catch (OperationCanceledException)
                {
                    // Reached when the linked token fired during either wait. The host is stopped
                    // before deciding which cause applies.
                    await StopProcessAsync(process);
                    // When the caller's own token is cancelled, every selected test is reported as
                    // not run. Otherwise only the 30-second deadline could have fired, and that is
                    // reported as a startup failure.
                    if (cancellationToken.IsCancellationRequested)
                        return new BatchRunOutcome(tests.Select(test => NotRun(test, "The test run was cancelled before this test started.")).ToArray(),
                            tests.Count, false, null, null, 0);
                    return Failure("The Test Host did not connect before the startup deadline.");
                }
            }

            // On Unix the stream owns the accepted socket, so disposing the stream also closes the
            // socket. On Windows the pipe itself is the stream.
            stream = unix ? new NetworkStream(connection!, ownsSocket: true) : pipe!;
            // The request frame uses sequence 0 and tells the host how many tests the batch holds.
            await TestProtocolFrameSerializer.WriteAsync(stream,
                TestProtocolFrame.Create(invocationId, 0, "request", new TestRunStartedPayload(tests.Count, DateTimeOffset.UtcNow)),
                cancellationToken);

            // Stable IDs are matched without regard to case. Two selected IDs that differ only in
            // case make ToDictionary throw.
            var testsById = tests.ToDictionary(test => test.StableId, StringComparer.OrdinalIgnoreCase);
            var output = new List<TestOutputChunk>();
            TestDescriptor? current = null;
            var currentStarted = DateTimeOffset.UtcNow;
            // Frames from the host must be numbered 0, 1, 2 and so on with no gaps;
            // expectedSequence holds the next number required.
            long expectedSequence = 0;
            while (true)
            {
                TestProtocolFrame? frame;
                using (var frameCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                {
                    // A running test has the per-test timeout, with the cancellation grace period on top
                    // for the host's own timeout to report first.
                    frameCancel.CancelAfter(current is null ? ConnectionDeadline : request.EffectiveTimeout + CancellationGracePeriod);
                    try
                    {
                        frame = await TestProtocolFrameSerializer.ReadAsync(stream, frameCancel.Token);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && current is not null)
                    {
                        await RequestCancellationAndStopAsync(stream, invocationId, process, "The test exceeded its timeout.");
                        results.Add(new TestResult(current.StableId, current.DisplayName, TestResultStatus.TimedOut,
                            DateTimeOffset.UtcNow - currentStarted, null,
                            new TestExceptionInfo("TestTimeout", $"The test did not finish within {request.EffectiveTimeout.TotalSeconds:0.###} seconds.",
                                SourceLocation.None, Array.Empty<TestStackFrame>()), output.ToArray()));
                        request.ResultReported?.Invoke(results[^1]);
                        return new BatchRunOutcome(results, results.Count, false, null, null, outputBytes);
                    }
                    catch (OperationCanceledException)
                    {
                        await RequestCancellationAndStopAsync(stream, invocationId, process, "The test run was cancelled.");
                        if (current is not null)
                        {
                            results.Add(new TestResult(current.StableId, current.DisplayName, TestResultStatus.Cancelled,
                                DateTimeOffset.UtcNow - currentStarted, null, null, output.ToArray()));
                            request.ResultReported?.Invoke(results[^1]);
                        }
                        return new BatchRunOutcome(results, results.Count, false, null, null, outputBytes);
                    }
                }

                // A null frame means the host closed the stream.
                if (frame is null)
                {
                    // The host ended the stream before "finished": the test it was running is an error
                    // and the rest are left for another batch, which is retried once.
                    await StopProcessAsync(process, CancellationGracePeriod);
                    var message = await DescribeDiagnosticsAsync(stdout, stderr, TryGetExitCode(process) ?? -1);
                    if (current is not null)
                    {
                        results.Add(InfrastructureError(current, message));
                        request.ResultReported?.Invoke(results[^1]);
                    }
                    // The third outcome value is true only when the stream ended between tests,
                    // with no test left half-run.
                    return new BatchRunOutcome(results, results.Count, current is null, null, null, outputBytes);
                }

                // The protocol version, the invocation ID and the sequence must all match; any
                // mismatch is thrown and handled by the catch below.
                if (frame.ProtocolVersion != TestProtocolVersions.Protocol || frame.InvocationId != invocationId || frame.Sequence != expectedSequence)
                    throw new TestProtocolException("invalid_frame", $"Expected sequence {expectedSequence}.");
                expectedSequence++;
                switch (frame.MessageKind)
                {
                    // A started test must be one of the selected IDs. Its start time is reset, and
                    // any output collected before it is dropped.
                    case TestMessageKinds.TestStarted:
                        var started = frame.ReadPayload<TestStartedPayload>();
                        current = testsById.TryGetValue(started.StableId, out var descriptor)
                            ? descriptor
                            : throw new TestProtocolException("unknown_test", "The Test Host started a test that was not selected.");
                        currentStarted = DateTimeOffset.UtcNow;
                        output.Clear();
                        request.TestStarted?.Invoke(current.StableId);
                        break;
                    case TestMessageKinds.Output:
                        var chunk = frame.ReadPayload<TestOutputPayload>();
                        // Output size is counted in UTF-8 bytes of the text, so "é" adds 2, and
                        // the total runs across every test in the batch.
                        outputBytes += System.Text.Encoding.UTF8.GetByteCount(chunk.Text);
                        // An unrecognised stream name is recorded as standard output instead of
                        // failing the frame.
                        output.Add(new TestOutputChunk(Enum.TryParse<TestOutputKind>(chunk.Stream, out var kind) ? kind : TestOutputKind.StandardOutput,
                            chunk.Text, chunk.Timestamp, chunk.Truncated));
                        break;
                    case TestMessageKinds.TestFinished:
                        // A TestFinished frame with a null result payload is treated as a protocol
                        // fault.
                        var result = frame.ReadPayload<TestFinishedPayload>().Result.Deserialize<TestResult>(TestProtocolJson.Options)
                            ?? throw new TestProtocolException("invalid_result", "The Test Host sent an empty result.");
                        // The host's result keeps its own fields but takes the output the broker
                        // collected since the test started.
                        result = result with { Output = output.ToArray() };
                        results.Add(result);
                        request.ResultReported?.Invoke(result);
                        current = null;
                        output = [];
                        break;
                    case "finished":
                    // Both the literal "finished" and RunFinished end the batch normally after the
                    // host is stopped.
                    case TestMessageKinds.RunFinished:
                        await StopProcessAsync(process, CancellationGracePeriod);
                        return new BatchRunOutcome(results, results.Count, false, null, null, outputBytes);
                    case TestMessageKinds.HostWarning:
                        break;
                    // A host error ends the batch and carries the host's diagnostic text as the
                    // outcome's message.
                    case TestMessageKinds.HostError:
                        var error = frame.ReadPayload<TestHostDiagnosticPayload>();
                        await StopProcessAsync(process, CancellationGracePeriod);
                        return new BatchRunOutcome(results, results.Count, false, null, error.ToString(), outputBytes);
                    default:
                        throw new TestProtocolException("invalid_frame", $"Unexpected '{frame.MessageKind}' frame.");
                }
            }
        }
        catch (Exception exception) when (exception is TestProtocolException or IOException or JsonException or SocketException)
        {
            await StopProcessAsync(process);
            return new BatchRunOutcome(results, results.Count, false, null,
                await DescribeProtocolFailureAsync(exception, Task.FromResult(""), Task.FromResult(""), TryGetExitCode(process)),
                outputBytes);
        }
        finally
        {
            // The process is stopped here only if it is still running, because most paths above
            // have already stopped it.
            if (!process.HasExitedSafe()) await StopProcessAsync(process);
            stream?.Dispose();
            listener?.Dispose();
            pipe?.Dispose();
            if (unix)
            {
                // On Unix the socket file stays in the temporary folder until it is deleted here;
                // a failure to delete it is ignored.
                try { File.Delete(endpoint); } catch (IOException) { }
            }
        }

        // A failure carries no results and a zero byte count.
        BatchRunOutcome Failure(string message) => new([], 0, false, null, message, 0);
    }
}

internal static class TestHostProcessExtensions
{
    /// <summary>HasExited that answers true for a process that never started.</summary>
    internal static bool HasExitedSafe(this Process process)
    {
        // Process.HasExited throws InvalidOperationException when no process is associated with
        // the object, such as before a successful Start.
        try { return process.HasExited; }
        catch (InvalidOperationException) { return true; }
    }
}
