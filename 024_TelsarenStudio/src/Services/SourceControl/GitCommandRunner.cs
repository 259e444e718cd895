/*
 * Runs a Git executable as a child process with a controlled environment and returns its exit
 * code, captured output and any failure reason as a GitCommandResult. RunAsync checks the request
 * and builds the start info through CreateStartInfo and BuildPath. It then starts the process,
 * writes standard input and drains stdout and stderr into byte-capped buffers, all at once, while
 * waiting for exit. A linked token joins the caller's cancellation with a per-request timeout.
 * When that token fires, the process tree is killed, the writer and readers get a short grace
 * period, and only output whose reader already finished is returned. GitStatusEntry classifies a
 * status entry's index and work-tree codes.
 */
#pragma warning disable CA1416
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Telsaren.Studio.Services.SourceControl;

internal sealed class GitCommandRunner : IGitCommandRunner
{
    /// <summary>
    /// Used whenever the request gives no Timeout. It also appears in the timeout message: with the
    /// format 0.#, 20 seconds prints as "20" and 2.5 seconds as "2.5".
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    public async Task<GitCommandResult> RunAsync(
        GitCommandRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Arguments is null)
            throw new ArgumentException("Git arguments are required.", nameof(request));
        // The cap applies to each stream separately, so stdout and stderr together may hold up to
        // twice this many bytes.
        if (request.MaxOutputBytes < 1024)
            throw new ArgumentOutOfRangeException(nameof(request), "The output limit must be at least 1024 bytes.");

        var startInfo = CreateStartInfo(request);
        using var process = new Process { StartInfo = startInfo };
        try
        {
            // Start returning false and Start throwing one of the listed exceptions both lead to
            // StartFailed with no exit code and empty output.
            if (!process.Start())
                return new GitCommandResult(GitCommandCompletion.StartFailed, null, "", "", "The bundled Git process did not start.");
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException
            or UnauthorizedAccessException)
        {
            return new GitCommandResult(GitCommandCompletion.StartFailed, null, "", "", "The bundled Git process could not start: " + exception.Message);
        }

        // Both readers start before any input is written and keep draining their pipes. Git can
        // then keep writing output while it is still being fed input, instead of stalling on a
        // full pipe. The readers get only the caller's token; on timeout they end when the kill
        // closes the pipes.
        var stdoutTask = ReadBoundedAsync(process.StandardOutput.BaseStream, request.MaxOutputBytes, cancellationToken);
        var stderrTask = ReadBoundedAsync(process.StandardError.BaseStream, request.MaxOutputBytes, cancellationToken);
        // One timer covers input, exit and both readers together, not each step on its own.
        using var timeout = new CancellationTokenSource(request.Timeout ?? DefaultTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        var inputTask = WriteInputAsync(process, request.StandardInput, linked.Token);

        try
        {
            // WaitAsync bounds the whole wait by the linked token, because the reader tasks would
            // not stop on the timeout alone.
            await Task.WhenAll(inputTask, process.WaitForExitAsync(linked.Token), stdoutTask, stderrTask)
                .WaitAsync(linked.Token)
                ;
        }
        catch (OperationCanceledException)
        {
            // Kill runs first so the pipes close and the input writer and readers can finish
            // within their two-second grace waits.
            TryKill(process);
            await ObserveInputAfterKillAsync(inputTask);
            await WaitForReadersAfterKillAsync(stdoutTask, stderrTask);
            // When the caller cancelled, the result is Cancelled even if the timer had also
            // expired. Any other cancellation here can only come from the timer.
            var completion = cancellationToken.IsCancellationRequested ? GitCommandCompletion.Cancelled : GitCommandCompletion.TimedOut;
            var stdoutResult = GetCompletedOutput(stdoutTask);
            var stderrResult = GetCompletedOutput(stderrTask);
            // A killed process has no meaningful exit code, so none is reported.
            var exitCode = default(int?);
            var failure = completion == GitCommandCompletion.TimedOut
                ? $"Git exceeded the {(request.Timeout ?? DefaultTimeout).TotalSeconds:0.#}-second timeout."
                : "Git was cancelled.";
            return new GitCommandResult(completion, exitCode, stdoutResult, stderrResult, failure);
        }

        var stdout = await stdoutTask;
        var stderr = await stderrTask;
        // The limit is checked before the input result. An over-limit run reports
        // OutputLimitExceeded with the real exit code and the truncated text.
        if (stdout.LimitExceeded || stderr.LimitExceeded)
        {
            return new GitCommandResult(
                GitCommandCompletion.OutputLimitExceeded,
                process.ExitCode,
                stdout.Text,
                stderr.Text,
                $"Git output exceeded the {request.MaxOutputBytes}-byte limit.");
        }

        var inputFailure = await inputTask;
        // When writing input failed but Git still exited with 0, the result carries exit code -1
        // and the input error. A nonzero exit keeps Git's own code and drops the input error.
        if (inputFailure is not null && process.ExitCode == 0)
        {
            return new GitCommandResult(
                GitCommandCompletion.Completed,
                -1,
                stdout.Text,
                stderr.Text,
                "Git could not read its input: " + inputFailure);
        }

        var failureMessage = (string?)null;
        return new GitCommandResult(GitCommandCompletion.Completed, process.ExitCode, stdout.Text, stderr.Text, failureMessage);
    }

    /// <summary>
    /// Returns null on success, or the IOException message if the pipe broke. Cancellation is not
    /// caught here and escapes to whoever awaits the task.
    /// </summary>
    private static async Task<string?> WriteInputAsync(
        Process process,
        ReadOnlyMemory<byte> input,
        CancellationToken cancellationToken)
    {
        try
        {
            var offset = 0;
            const int chunkSize = 64 * 1024;
            // For input of 150,000 bytes, the writes are 65,536, 65,536 and 18,928 bytes. Empty
            // input skips the loop and only closes the pipe.
            while (offset < input.Length)
            {
                var count = Math.Min(chunkSize, input.Length - offset);
                await process.StandardInput.BaseStream.WriteAsync(input.Slice(offset, count), cancellationToken);
                offset += chunkSize;
            }

            // Closing standard input signals end of input. Without it, a Git command reading stdin
            // would wait until the timeout.
            process.StandardInput.Close();
            return null;
        }
        catch (IOException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// Waits up to two seconds and swallows every outcome, including the timeout, cancellation and
    /// write faults. This keeps the task observed without delaying the result.
    /// </summary>
    private static async Task ObserveInputAfterKillAsync(Task<string?> inputTask)
    {
        try
        {
            await inputTask.WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }

    internal static ProcessStartInfo CreateStartInfo(GitCommandRequest request)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = request.Runtime.ExecutablePath,
            WorkingDirectory = request.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = new UTF8Encoding(false),
        };
        foreach (var argument in request.Arguments)
            startInfo.ArgumentList.Add(argument);

        // PATH is read before it is overwritten below, so BuildPath can draw on the inherited
        // value.
        _ = startInfo.Environment.TryGetValue("PATH", out var inheritedPath);
        // ToArray snapshots the keys so that removing entries does not change the collection being
        // enumerated. The case-insensitive match drops inherited GIT_ variables in any casing
        // before the runner's own are set.
        foreach (var key in startInfo.Environment.Keys.Where(key => key.StartsWith("GIT_", StringComparison.OrdinalIgnoreCase)).ToArray())
            startInfo.Environment.Remove(key);
        startInfo.Environment["GIT_EXEC_PATH"] = request.Runtime.GitExecPath;
        startInfo.Environment["GIT_TEMPLATE_DIR"] = request.Runtime.TemplatesPath;
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";
        startInfo.Environment["GCM_INTERACTIVE"] = "never";
        startInfo.Environment["GIT_PAGER"] = "cat";
        // Git reads GIT_OPTIONAL_LOCKS=0 as an instruction to skip optional lock-taking writes,
        // such as refreshing the index during status.
        startInfo.Environment["GIT_OPTIONAL_LOCKS"] = request.AllowRepositoryWrites ? "1" : "0";
        // The C locale keeps Git's messages untranslated, so text read from stderr has a fixed
        // form.
        startInfo.Environment["LC_ALL"] = "C";
        startInfo.Environment["LANG"] = "C";
        startInfo.Environment["PATH"] = BuildPath(
            request.Runtime.PathEntries,
            inheritedPath,
            request.AllowExternalSigningTools);
        return startInfo;
    }

    /// <summary>
    /// Runtime entries always come first, in their given order. Inherited entries and common
    /// signing-tool folders are appended only when external signing tools are allowed. Duplicates
    /// are dropped with case-insensitive comparison on Windows: runtime entries ["A", "a"] on
    /// Windows yield just "A".
    /// </summary>
    internal static string BuildPath(
        IReadOnlyList<string> runtimePathEntries,
        string? inheritedPath,
        bool allowExternalSigningTools)
    {
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var entries = new List<string>(runtimePathEntries.Count);
        var seen = new HashSet<string>(comparer);
        foreach (var entry in runtimePathEntries)
            if (seen.Add(entry))
                entries.Add(entry);

        if (allowExternalSigningTools && !string.IsNullOrWhiteSpace(inheritedPath))
        {
            foreach (var rawEntry in inheritedPath.Split(
                Path.PathSeparator,
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Surrounding quotes are stripped, and only fully qualified, existing directories
                // are kept. Relative entries such as "." never reach Git's PATH.
                var entry = rawEntry.Trim('"');
                if (Path.IsPathFullyQualified(entry)
                    && Directory.Exists(entry)
                    && seen.Add(entry))
                {
                    entries.Add(entry);
                }
            }
        }

        if (allowExternalSigningTools)
        {
            foreach (var directory in GetCommonSigningToolDirectories())
            {
                if (Directory.Exists(directory) && seen.Add(directory))
                    entries.Add(directory);
            }
        }

        return string.Join(Path.PathSeparator, entries);
    }

    /// <summary>
    /// Lists fixed per-platform folders where signing tools may be installed. On Windows both
    /// Program Files paths are tried and may be equal, which BuildPath's dedup absorbs. An
    /// unrecognised platform yields nothing.
    /// </summary>
    private static IEnumerable<string> GetCommonSigningToolDirectories()
    {
        if (OperatingSystem.IsMacOS())
        {
            yield return "/opt/homebrew/bin";
            yield return "/usr/local/bin";
            yield return "/usr/local/MacGPG2/bin";
            yield break;
        }

        if (OperatingSystem.IsLinux())
        {
            yield return "/usr/local/bin";
            yield return "/usr/bin";
            yield return "/bin";
            yield return "/snap/bin";
            yield break;
        }

        if (!OperatingSystem.IsWindows())
            yield break;

        foreach (var programFiles in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        })
        {
            if (!string.IsNullOrWhiteSpace(programFiles))
                yield return Path.Combine(programFiles, "GnuPG", "bin");
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrWhiteSpace(appData))
            yield return Path.Combine(appData, "Programs", "GnuPG", "bin");
    }

    /// <summary>
    /// Reads the stream to its end even after the cap is reached, so the child never blocks writing
    /// to a full pipe. Bytes past the cap are discarded.
    /// </summary>
    private static async Task<BoundedOutput> ReadBoundedAsync(
        Stream stream,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        using var stored = new MemoryStream(Math.Min(maxBytes, 64 * 1024));
        var limitExceeded = false;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // With maxBytes 1024, 1000 bytes already stored and a read of 100, the remaining 24
            // bytes are stored and the flag is set. Later reads store nothing but keep the flag.
            var remaining = maxBytes - (int)stored.Length;
            if (remaining > 0)
                stored.Write(buffer, 0, Math.Min(read, remaining));
            if (read > remaining)
                limitExceeded = true;
        }

        // GetBuffer decodes the stored bytes without copying them. Only the first Length bytes are
        // valid, so the decode stops there.
        var text = Encoding.UTF8.GetString(stored.GetBuffer(), 0, checked((int)stored.Length));
        return new BoundedOutput(text, limitExceeded);
    }

    private static async Task WaitForReadersAfterKillAsync(
        Task<BoundedOutput> stdoutTask,
        Task<BoundedOutput> stderrTask)
    {
        try
        {
            await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }
    }

    /// <summary>
    /// A reader that faulted, was cancelled or was still running after its grace wait contributes
    /// empty text.
    /// </summary>
    private static string GetCompletedOutput(Task<BoundedOutput> task)
        => task.Status == TaskStatus.RanToCompletion ? task.Result.Text : "";

    private static void TryKill(Process process)
    {
        try
        {
            // The whole tree is killed so that child processes Git started are stopped too. Errors
            // are ignored because the process may exit between the check and the kill.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Text holds at most the byte cap's worth of decoded output. LimitExceeded records whether any
    /// bytes were dropped.
    /// </summary>
    private sealed record BoundedOutput(string Text, bool LimitExceeded);
}

internal sealed record GitStatusEntry(
    GitStatusEntryKind Kind,
    char IndexStatus,
    char WorkTreeStatus,
    string Path,
    string? OriginalPath = null,
    string? SubmoduleState = null,
    string? RenameOrCopyScore = null)
{
    /// <summary>
    /// Untracked and ignored entries never count as staged. For other kinds, any index code other
    /// than '.' means the index differs from HEAD.
    /// </summary>
    public bool IsStaged
        => Kind is not (GitStatusEntryKind.Untracked or GitStatusEntryKind.Ignored)
           && IndexStatus != '.';

    /// <summary>
    /// Untracked entries always count as changed and ignored entries never do. For other kinds, a
    /// work-tree code other than '.' means a change.
    /// </summary>
    public bool HasWorkTreeChange
        => Kind == GitStatusEntryKind.Untracked
           || (Kind != GitStatusEntryKind.Ignored && WorkTreeStatus != '.');

    /// <summary>
    /// An entry is in conflict when its kind is Unmerged, or when either status code is 'U',
    /// whatever its kind.
    /// </summary>
    public bool IsConflict
        => Kind == GitStatusEntryKind.Unmerged || IndexStatus == 'U' || WorkTreeStatus == 'U';
}
