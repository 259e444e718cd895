namespace Telsaren.Studio.Services.SourceControl;

/// <summary>Where the bundled Git runtime was found, and whether it can run.</summary>
internal sealed record GitRuntimeResolution(
    GitRuntimeAvailability Availability,
    string ExecutablePath,
    string GitExecPath,
    string TemplatesPath,
    IReadOnlyList<string> PathEntries,
    string? Message = null);

/// <summary>The version reported by "git --version", for example 2.43.0.</summary>
internal readonly record struct GitVersion(int Major, int Minor, int Patch)
{
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

/// <summary>
/// One Git invocation: the runtime, working directory and arguments, with input, time and output
/// limits. Writes to the repository are allowed only when asked for.
/// </summary>
internal sealed record GitCommandRequest(GitRuntimeResolution Runtime, string WorkingDirectory, IReadOnlyList<string> Arguments)
{
    public ReadOnlyMemory<byte> StandardInput { get; init; }
    public TimeSpan? Timeout { get; init; }
    public int MaxOutputBytes { get; init; } = 16 * 1024 * 1024;
    public bool AllowRepositoryWrites { get; init; }
    public bool AllowExternalSigningTools { get; init; }
}

/// <summary>How one Git invocation ended; ExitCode is null when Git did not exit by itself.</summary>
internal sealed record GitCommandResult(
    GitCommandCompletion Completion,
    int? ExitCode,
    string StandardOutput,
    string StandardError,
    string? FailureMessage);

/// <summary>A branch switch to run as one transaction: the solution and the branch to switch to.</summary>
internal sealed record GitBranchSwitchTransactionRequest(string SolutionPath, string BranchName);

/// <summary>How a branch-switch transaction ended.</summary>
internal sealed record GitBranchSwitchTransactionResult(GitBranchSwitchTransactionOutcome Outcome, string Message);

/// <summary>A change on disk under the solution that may make the loaded solution stale.</summary>
internal sealed record SolutionDiskChangeHint(string? Path);
