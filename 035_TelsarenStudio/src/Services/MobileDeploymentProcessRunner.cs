/*
 * Runs a child process, sends each line it writes to stdout or stderr to a progress reporter, and
 * returns the exit code with the captured text. Two local pump tasks drain both pipes at the same
 * time while the method waits for exit under a ten-minute deadline linked to the caller's token.
 * When the deadline expires, the whole process tree is killed and a timeout result is returned,
 * while cancellation by the caller is rethrown instead. A process that cannot be started yields a
 * result with exit code -1 and the exception message rather than an exception.
 */
using System.Diagnostics;
using System.Text;
using Telsaren.Studio.Services.MobileHost;

namespace Telsaren.Studio.Services;

internal sealed class MobileDeploymentProcessRunner : IMobileDeploymentProcessRunner
{
    // Preserve only enough stderr/stdout to diagnose startup failures.
    private const int DiagnosticTailLength = 16 * 1024;

    public async Task<MobileProbeProcessResult> RunAsync(
        ProcessStartInfo info,
        IProgress<string> progress,
        CancellationToken ct,
        bool captureFullStandardOutput = false)
    {
        ct.ThrowIfCancellationRequested();
        using Process process = new() { StartInfo = info };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (
            ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Start failures are reported through the result, carrying the exception message, so
            // callers do not need a separate catch for them.
            return new MobileProbeProcessResult(-1, "", "", false, true, ex.Message);
        }

        // Both pipes must start draining before the wait, because a child writing into a full,
        // unread pipe buffer can block and never exit.
        Task<string> output = PumpAsync(process.StandardOutput, captureFullStandardOutput);
        Task<string> errors = PumpAsync(process.StandardError, false);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source ends the wait after ten minutes or as soon as the caller cancels,
        // whichever comes first.
        deadline.CancelAfter(TimeSpan.FromMinutes(10));
        string stdout;
        string stderr;
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try
            {
                // Killing the whole tree also ends descendants that may hold the pipes, so the
                // pumps can reach end of stream.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (
                ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // The process may already have exited and been disposed
                // between the wait cancellation and kill request.
            }
            // Waiting for both exit and the pumps keeps reads and progress reports from running
            // after the method returns.
            await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            await Task.WhenAll(output, errors).ConfigureAwait(false);
            // Caller cancellation is rethrown here, so only an expired deadline becomes a timeout
            // result.
            ct.ThrowIfCancellationRequested();
            return MobileProbeProcessResult.Timeout();
        }

        try
        {
            // The pumps can outlive the process when a leftover helper keeps a pipe open, so this
            // wait shares the same deadline.
            await Task.WhenAll(output, errors).WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            return MobileProbeProcessResult.Timeout();
        }
        stdout = await output.ConfigureAwait(false);
        stderr = await errors.ConfigureAwait(false);
        int exitCode = process.ExitCode;
        // On failure, stdout keeps only its last 16 KiB even when full capture was requested, so
        // 40,000 characters become the final 16,384.
        if (exitCode != 0 && stdout.Length > DiagnosticTailLength)
        {
            stdout = stdout[^DiagnosticTailLength..];
        }
        return new MobileProbeProcessResult(exitCode, stdout, stderr, false, false, null);

        async Task<string> PumpAsync(StreamReader stream, bool captureFullOutput = false)
        {
            var captured = new StringBuilder();
            while (true)
            {
                // Reads are not cancellable; the loop ends only when the stream closes: on a kill, or
                // on exit unless a helper the child left behind still holds the pipe.
                string? line = await stream.ReadLineAsync(CancellationToken.None).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }
                // Every line is reported, including lines that are later trimmed from the captured
                // text.
                progress.Report(line);
                captured.AppendLine(line);
                // Trimming keeps the newest 16,384 characters and can cut through a line, so
                // 16,500 characters remove the first 116.
                if (!captureFullOutput && captured.Length > DiagnosticTailLength)
                {
                    captured.Remove(0, captured.Length - DiagnosticTailLength);
                }
            }
            return captured.ToString();
        }
    }
}
