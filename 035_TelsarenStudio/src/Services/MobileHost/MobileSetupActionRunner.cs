using System.Diagnostics;

namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// Everything the setup assistant is allowed to execute, captured as an immutable value: the tool
/// itself plus argument and environment lists built from constants and the explicitly chosen
/// Xcode. Results never enter a shell string. Kept small on purpose — a general executor would be
/// a new attack surface.
/// </summary>
internal sealed record MobileSetupActionRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    IReadOnlyDictionary<string, string> Environment,
    string Purpose,
    TimeSpan Cap)
{
    /// <summary>
    /// The runtime download can take many minutes, so its cap is far longer than the 30-second cap
    /// on creating a simulator.
    /// </summary>
    internal static readonly TimeSpan InstallCap = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan CreateCap = TimeSpan.FromSeconds(30);

    internal static MobileSetupActionRequest InstallSimulatorRuntime(string developerPath) =>
        new(Path.Combine(developerPath, "usr", "bin", "xcodebuild"),
            ["-downloadPlatform", "iOS"],
            new Dictionary<string, string>(StringComparer.Ordinal) { ["DEVELOPER_DIR"] = developerPath },
            "download the iOS simulator runtime", InstallCap);

    internal static MobileSetupActionRequest CreateSimulator(
        string developerPath, string name, string deviceTypeIdentifier, string runtimeIdentifier) =>
        new(Path.Combine(developerPath, "usr", "bin", "simctl"),
            ["create", name, deviceTypeIdentifier, runtimeIdentifier],
            new Dictionary<string, string>(StringComparer.Ordinal) { ["DEVELOPER_DIR"] = developerPath },
            $"create the {name} simulator", CreateCap);
}

/// <summary>
/// The outcome of one setup action. <c>ExitCode</c> is only meaningful when the tool started;
/// a timeout also stops the whole process tree.
/// </summary>
internal sealed partial record MobileSetupActionResult(
    bool Succeeded,
    int ExitCode,
    string LastOutput,
    bool TimedOut,
    bool FailedToStart,
    string FailureMessage)
{
    internal static MobileSetupActionResult Timeout() =>
        new(false, -1, "", true, false, null);

    /// <summary>
    /// Timeout takes priority over a failed start. The exit code appears only when neither flag is
    /// set, and the output tail is appended only when one was captured.
    /// </summary>
    internal string FailureText => TimedOut
        ? "The action did not finish within its time limit and was stopped."
        : FailedToStart
            ? "The tool could not be started: " + FailureMessage
            : $"The action failed (exit {ExitCode}).{(LastOutput.Length == 0 ? "" : " " + LastOutput)}";
}

/// <summary>
/// Injectable executor for the setup assistant's two actions. Implementations never run through
/// a shell and always take a deterministic last-chance time limit.
/// </summary>
internal interface IMobileSetupActionRunner
{
    Task<MobileSetupActionResult> RunAsync(
        MobileSetupActionRequest request,
        IProgress<string> progress,
        CancellationToken ct);
}

/// <summary>
/// Runs long external tools safely: combined output is drained so the pipe never fills and the
/// process is never reported finished before its output has been read, and on timeout the whole
/// process tree is killed. The tail retained for guidance is bounded.
/// </summary>
internal sealed class RealMobileSetupActionRunner : IMobileSetupActionRunner
{
    public async Task<MobileSetupActionResult> RunAsync(
        MobileSetupActionRequest request, IProgress<string> progress, CancellationToken ct)
    {
        try
        {
            Directory.CreateDirectory(StudioPaths.MobileHostDirectory);

            // Never a shell string: no interpolation of discovered values, no quoting to get
            // wrong.
            var info = new ProcessStartInfo
            {
                FileName = request.FileName,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = StudioPaths.MobileHostDirectory,
            };
            foreach (var argument in request.Arguments)
                info.ArgumentList.Add(argument);
            // The child starts from an empty environment and gets only the request's entries plus
            // the one system variable added below. Removing Clear would pass the studio's whole
            // environment to the tool.
            info.Environment.Clear();
            foreach (var pair in request.Environment)
                info.Environment[pair.Key] = pair.Value;

            // A cleared environment keeps only what the tool needs to run at all.
            var systemKey = OperatingSystem.IsWindows() ? "SYSTEMROOT" : "HOME";
            // An entry the request already supplies is left alone. If the variable is not set in
            // this process, nothing is added.
            if (!info.Environment.ContainsKey(systemKey))
            {
                var value = Environment.GetEnvironmentVariable(systemKey);
                if (value is not null) info.Environment[systemKey] = value;
            }

            // The cap is a last resort, not the guard: the user's cancellation still arrives
            // through the linked source unchanged.
            using var capped = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A zero or negative cap cancels at once or throws before anything starts. Either way
            // the result below is a cancellation, not a failed start.
            capped.CancelAfter(request.Cap);

            using var process = new Process { StartInfo = info };
            process.Start();
            var tail = new BoundedTail();

            // The pump is started before the wait so the pipes are read while the tool runs. If it
            // started after the wait, a chatty tool could block on a full pipe and never exit.
            var pump = PumpAsync(process, progress, tail, capped.Token);
            try
            {
                await process.WaitForExitAsync(capped.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                // The wait on the pump is bounded, so a reader still stuck after the kill cannot
                // hold up the result for more than five seconds.
                try { await pump.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
                catch (Exception) { /* The tree is gone or being abandoned; the output is moot. */ }
                // The caller's own cancellation propagates as a cancellation; only the internal
                // time limit converts into the ordinary "did not finish" outcome.
                if (ct.IsCancellationRequested) throw;
                // The tail is not carried into a timeout result, so LastOutput is always empty
                // here.
                return MobileSetupActionResult.Timeout();
            }

            await pump.ConfigureAwait(false);
            // Once the pump has been awaited both pipes are drained, so reading ExitCode and the
            // tail here cannot race a still-arriving line.
            return new MobileSetupActionResult(
                process.ExitCode == 0, process.ExitCode, tail.Text, false, false, null);
        }
        catch (OperationCanceledException)
        {
            // This rethrow keeps cancellations away from the general handler below, which would
            // otherwise report them as a failed start.
            throw;
        }
        catch (Exception exception)
        {
            // Never a shell, so this is almost always a missing or non-executable tool.
            return new MobileSetupActionResult(false, -1, "", false, true, exception.Message);
        }
    }

    private static async Task PumpAsync(
        Process process, IProgress<string> progress, BoundedTail tail, CancellationToken ct)
    {
        // Both pipes are drained together so neither can fill and block the tool.
        await Task.WhenAll(
            ReadLinesAsync(process.StandardOutput, progress, tail, ct),
            ReadLinesAsync(process.StandardError, null, tail, ct)).ConfigureAwait(false);
    }

    private static async Task ReadLinesAsync(
        StreamReader reader, IProgress<string> progress, BoundedTail tail, CancellationToken ct)
    {
        while (true)
        {
            string line;
            // Reading stops once the linked token fires. On a timeout the lines that have not yet
            // arrived are dropped.
            try { line = await reader.ReadLineAsync(ct).ConfigureAwait(false); }
            // Under cancellation the reader simply stops.
            catch (OperationCanceledException) { break; }
            if (line is null) return;
            // Both readers add to one shared tail, so lines from the two streams can interleave in
            // arrival order.
            tail.Add(line);
            // Only standard output reaches progress. Standard error goes only into the tail.
            progress?.Report(line);
        }
    }

    /// <summary>
    /// Kill the whole process tree; a process that has already exited is ignored.
    /// </summary>
    private static void TryKill(Process process)
    {
        try { process.Kill(true); }
        catch (InvalidOperationException) { /* Already exited. */ }
        catch (System.ComponentModel.Win32Exception) { /* Already gone. */ }
    }

    /// <summary>Most recent lines only: guidance needs the tail, not the whole output.</summary>
    private sealed class BoundedTail
    {
        /// <summary>
        /// With eight lines kept, a tool that printed 20 lines leaves lines 13 to 20, joined with "
        /// · ".
        /// </summary>
        private const int Limit = 8;
        private readonly Queue<string> _lines = new();

        internal void Add(string line)
        {
            // Two reader tasks call Add, so the queue is changed only under its own lock.
            lock (_lines)
            {
                _lines.Enqueue(line);
                while (_lines.Count > Limit) _lines.Dequeue();
            }
        }

        internal string Text => _lines.Count == 0 ? "" : string.Join(" · ", _lines);
    }
}

/// <summary>
/// The setup assistant's only two actions: install the iOS simulator runtime and create one
/// named simulator. Both run through the injectable runner.
/// </summary>
internal sealed class MobileSetupActions
{
    private readonly IMobileSetupActionRunner _runner;

    /// <summary>
    /// Leaving out the runner gives the real process-based one. Tests pass their own.
    /// </summary>
    internal MobileSetupActions(IMobileSetupActionRunner runner = null) =>
        _runner = runner ?? new RealMobileSetupActionRunner();

    internal Task<MobileSetupActionResult> InstallSimulatorRuntimeAsync(
        string developerPath, IProgress<string> progress, CancellationToken ct = default)
    {
        // These checks return a failed-start result instead of throwing, so the view shows the
        // message through the ordinary FailureText path.
        if (string.IsNullOrWhiteSpace(developerPath))
            return Task.FromResult(new MobileSetupActionResult(false, -1, "", false, true,
                "No full Xcode installation is selected; pick one in Mobile Setup first."));
        return _runner.RunAsync(MobileSetupActionRequest.InstallSimulatorRuntime(developerPath), progress, ct);
    }

    internal Task<MobileSetupActionResult> CreateSimulatorAsync(
        string developerPath, string deviceTypeName, string deviceTypeIdentifier, string runtimeIdentifier,
        IProgress<string> progress, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(developerPath))
            return Task.FromResult(new MobileSetupActionResult(false, -1, "", false, true,
                "No full Xcode installation is selected; pick one in Mobile Setup first."));
        // The device type name is not checked. It becomes both an argument and part of Purpose
        // exactly as given.
        if (string.IsNullOrWhiteSpace(deviceTypeIdentifier) || string.IsNullOrWhiteSpace(runtimeIdentifier))
            return Task.FromResult(new MobileSetupActionResult(false, -1, "", false, true,
                "The simulator model or runtime to create was not identified; press Recheck and try again."));
        return _runner.RunAsync(
            MobileSetupActionRequest.CreateSimulator(developerPath, deviceTypeName, deviceTypeIdentifier, runtimeIdentifier),
            progress, ct);
    }
}
