/*
 * Answers the Studio's questions about a solution's Git repository by running Git commands through
 * a runner and parsing their output. Every command goes through GitAsync, which turns the runner's
 * result into ok, output and a non-empty error; only setup, commit and branch commands ask for
 * repository writes. The write operations first re-read the state and compare it with what the
 * caller expected. They then act, and re-read the state again so the result describes the
 * repository afterwards. SystemGitRuntimeLocator finds Git on PATH once and supplies the runtime
 * that every command uses.
 */
using System.Diagnostics;
using System.Text;

namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Runs the Studio's Git operations through <see cref="IGitCommandRunner"/> on the runtime the
/// locator finds. Reads never write to the repository; setup, commit and branch creation do.
/// </summary>
internal sealed partial class GitRepositoryService : IGitRepositoryService
{
    private readonly IGitCommandRunner _runner;
    private readonly IGitRuntimeLocator _locator;

    public GitRepositoryService() : this(new GitCommandRunner(), new SystemGitRuntimeLocator())
    {
    }

    /// <summary>
    /// This constructor lets a different runner and locator be supplied; the public one uses the
    /// system runner and the PATH-based locator.
    /// </summary>
    internal GitRepositoryService(IGitCommandRunner runner, IGitRuntimeLocator locator)
    {
        _runner = runner;
        _locator = locator;
    }

    public async Task<GitRepositoryState> GetStateAsync(string solutionPath, CancellationToken cancellationToken = default)
    {
        // A blank path yields NoSolution without locating Git at all.
        if (string.IsNullOrWhiteSpace(solutionPath))
            return GitRepositoryState.NoSolution;
        var runtime = _locator.Locate();
        if (runtime.Availability != GitRuntimeAvailability.Available)
            return Unavailable(runtime);

        var directory = SolutionDirectory(solutionPath);
        // The version is parsed even if "git --version" fails; the failed output then typically
        // parses to null.
        var version = ParseVersion((await GitAsync(runtime, directory, ["--version"], cancellationToken)).Output);
        // rev-parse prints one line per option, in the order given: worktree root, absolute git
        // directory, common directory, then the solution's prefix within the worktree.
        var paths = await GitAsync(runtime, directory,
            ["rev-parse", "--show-toplevel", "--absolute-git-dir", "--git-common-dir", "--show-prefix"], cancellationToken);
        // Any failure of rev-parse is treated as "not a repository", with the version kept so it
        // can still be shown.
        if (!paths.Ok)
            return new GitRepositoryState(GitRepositoryAvailability.NotRepository, GitRepositoryStateKind.NotRepository,
                "The solution is not in a Git repository.", version);
        var lines = paths.Output.Split('\n');
        string root = lines[0].Trim(), gitDirectory = lines[1].Trim(), commonDirectory = lines[2].Trim();
        // At the worktree root the prefix line is empty, so StartsWith("") matches every entry:
        // all changes count as solution changes and none as other changes.
        var prefix = lines.Length > 3 ? lines[3].Trim() : "";
        // The common directory may be printed relative to the directory Git ran in; for example,
        // ".git" run from C:\sln becomes C:\sln\.git.
        if (!Path.IsPathRooted(commonDirectory))
            commonDirectory = Path.GetFullPath(Path.Combine(directory, commonDirectory));

        // Status runs at the root, so entry paths are root-relative and can be compared with the
        // prefix. -z separates records with NUL, and --untracked-files=all lists every untracked
        // file, not just its directory.
        var status = await GitAsync(runtime, root,
            ["status", "--porcelain=v2", "--branch", "-z", "--untracked-files=all"], cancellationToken);
        if (!status.Ok)
            return Failure(status.Error, version);
        var parsed = GitPorcelainV2Parser.Parse(status.Output);
        // -q makes symbolic-ref fail quietly on a detached HEAD, which leaves the full reference
        // name null.
        var headReference = await GitAsync(runtime, root, ["symbolic-ref", "-q", "HEAD"], cancellationToken);
        var branches = await BranchesAsync(runtime, root, cancellationToken);

        bool solutionChanges = parsed.Entries.Any(entry => entry.Path.StartsWith(prefix, StringComparison.Ordinal));
        bool otherChanges = parsed.Entries.Any(entry => !entry.Path.StartsWith(prefix, StringComparison.Ordinal));
        var operation = OperationState(gitDirectory);
        // Only one kind is reported, chosen in priority order: conflicts, operation in progress,
        // staged, outside-solution changes, solution-only changes, detached, unborn, clean. A
        // detached HEAD with local edits therefore reports the edits.
        var kind = parsed.HasConflicts ? GitRepositoryStateKind.Conflicts
            : operation != GitOperationState.None ? GitRepositoryStateKind.OperationInProgress
            : parsed.HasStagedChanges ? GitRepositoryStateKind.StagedChanges
            : otherChanges ? GitRepositoryStateKind.OtherRepositoryChanges
            : solutionChanges ? GitRepositoryStateKind.SolutionChangesOnly
            : parsed.IsDetached ? GitRepositoryStateKind.DetachedHead
            : parsed.IsUnborn ? GitRepositoryStateKind.UnbornHead
            : GitRepositoryStateKind.Clean;
        return new GitRepositoryState(GitRepositoryAvailability.Available, kind, Describe(kind), version, root, gitDirectory,
            commonDirectory, prefix, parsed.HeadObjectId, parsed.BranchName, parsed.Upstream, parsed.Ahead, parsed.Behind,
            solutionChanges, otherChanges, parsed.HasStagedChanges, parsed.HasConflicts, operation, parsed.Entries, branches,
            headReference.Ok ? headReference.Output.Trim() : null);
    }

    public async Task<string?> FindWorktreeRootAsync(string path, CancellationToken cancellationToken = default)
    {
        var runtime = _locator.Locate();
        if (runtime.Availability != GitRuntimeAvailability.Available)
            return null;
        // Any failure, including a path outside a repository, returns null.
        var result = await GitAsync(runtime, SolutionDirectory(path), ["rev-parse", "--show-toplevel"], cancellationToken);
        return result.Ok ? result.Output.Trim() : null;
    }

    public async Task<GitAuthorIdentityResult> GetAuthorIdentityAsync(string path, CancellationToken cancellationToken = default)
    {
        var runtime = _locator.Locate();
        if (runtime.Availability != GitRuntimeAvailability.Available)
            return new GitAuthorIdentityResult(false, null, null, runtime.Message ?? "Git is not available.");
        var directory = SolutionDirectory(path);
        // "git config" exits with 1 for a key that is not set, which is not a failure here.
        var name = await GitAsync(runtime, directory, ["config", "user.name"], cancellationToken);
        var email = await GitAsync(runtime, directory, ["config", "user.email"], cancellationToken);
        // Both lookups succeed as a call even when neither key is set; an unset or blank value
        // becomes null.
        return new GitAuthorIdentityResult(true, NullIfEmpty(name), NullIfEmpty(email));
    }

    public async Task<GitCommitSigningPreferenceResult> GetCommitSigningPreferenceAsync(string repositoryRoot,
        CancellationToken cancellationToken = default)
    {
        var runtime = _locator.Locate();
        if (runtime.Availability != GitRuntimeAvailability.Available)
            return new GitCommitSigningPreferenceResult(false, false, runtime.Message ?? "Git is not available.");
        // --bool makes Git normalise the value to "true" or "false"; an unset key makes the
        // command fail, which counts as false.
        var result = await GitAsync(runtime, repositoryRoot, ["config", "--bool", "commit.gpgsign"], cancellationToken);
        return new GitCommitSigningPreferenceResult(true, result.Ok && result.Output.Trim() == "true");
    }

    public async Task<GitRepositorySetupResult> SetUpRepositoryAsync(GitRepositorySetupRequest request, CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(request.SolutionPath, cancellationToken);
        // Setup proceeds only when Git runs and the path is a repository or not one; runtime
        // problems and errors stop it.
        if (state.Availability is not (GitRepositoryAvailability.Available or GitRepositoryAvailability.NotRepository))
            return new GitRepositorySetupResult(GitRepositorySetupOutcome.PreconditionsFailed, state.Message, state);
        // For a path outside a repository the root is null, so the request must expect null too.
        if (!string.Equals(state.RepositoryRoot, request.ExpectedRepositoryRoot, StringComparison.Ordinal))
            return new GitRepositorySetupResult(GitRepositorySetupOutcome.PreconditionsFailed,
                "The repository changed since the setup was chosen.", state);

        var runtime = _locator.Locate();
        var created = false;
        var root = state.RepositoryRoot;
        if (!state.IsRepository)
        {
            root = SolutionDirectory(request.SolutionPath);
            // A new repository is created in the solution's directory, starting on the requested
            // branch.
            var init = await GitAsync(runtime, root, ["init", "-b", request.InitialBranchName], cancellationToken, write: true);
            if (!init.Ok)
                return new GitRepositorySetupResult(GitRepositorySetupOutcome.InitialisationFailed, init.Error, state,
                    DiagnosticDetail: init.Error);
            created = true;
        }

        // The request's author name and email are applied only to this commit, through "-c"
        // options.
        var commit = await StageAndCommitAsync(runtime, root!, request.RepositoryPaths, request.Message, request.SignCommit,
            request.AuthorName, request.AuthorEmail, cancellationToken);
        var after = await GetStateAsync(request.SolutionPath, cancellationToken);
        // The reported commit id is the new HEAD; a failure reports CommitFailed if staging worked
        // and StagingFailed otherwise, and whether a repository was created either way.
        return commit.Error is null
            ? new GitRepositorySetupResult(GitRepositorySetupOutcome.Succeeded, "The repository is set up.", after, created,
                CommitObjectId: after.HeadObjectId)
            : new GitRepositorySetupResult(commit.Staged ? GitRepositorySetupOutcome.CommitFailed : GitRepositorySetupOutcome.StagingFailed,
                commit.Error, after, created, DiagnosticDetail: commit.Error);
    }

    public async Task<GitCommitResult> CommitAsync(GitCommitRequest request, CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(request.SolutionPath, cancellationToken);
        if (!state.IsRepository)
            return new GitCommitResult(GitCommitOutcome.PreconditionsFailed, state.Message, state, []);
        // The commit goes ahead only against the HEAD the caller prepared it for; on an unborn
        // repository both ids are expected to be null.
        if (!string.Equals(state.HeadObjectId, request.ExpectedHeadObjectId, StringComparison.OrdinalIgnoreCase))
            return new GitCommitResult(GitCommitOutcome.PreconditionsFailed, "HEAD moved since the commit was prepared.", state, []);
        if (request.RepositoryPaths.Count == 0 || string.IsNullOrWhiteSpace(request.Message))
            return new GitCommitResult(GitCommitOutcome.ValidationFailed, "Choose files and write a commit message.", state, []);

        // No author override is passed, so Git's configured identity is used.
        var commit = await StageAndCommitAsync(_locator.Locate(), state.RepositoryRoot!, request.RepositoryPaths, request.Message,
            request.SignCommit, null, null, cancellationToken);
        var after = await GetStateAsync(request.SolutionPath, cancellationToken);
        return commit.Error is null
            ? new GitCommitResult(GitCommitOutcome.Succeeded, "Committed.", after, request.RepositoryPaths, CommitObjectId: after.HeadObjectId)
            : new GitCommitResult(commit.Staged ? GitCommitOutcome.CommitFailed : GitCommitOutcome.StagingFailed, commit.Error, after,
                commit.Staged ? request.RepositoryPaths : [], DiagnosticDetail: commit.Error);
    }

    public async Task<GitBranchCreateResult> CreateBranchAsync(GitBranchCreateRequest request, CancellationToken cancellationToken = default)
    {
        var state = await GetStateAsync(request.SolutionPath, cancellationToken);
        if (!state.IsRepository
            || !string.Equals(state.RepositoryRoot, request.ExpectedRepositoryRoot, StringComparison.Ordinal)
            || !string.Equals(state.HeadObjectId, request.ExpectedHeadObjectId, StringComparison.OrdinalIgnoreCase))
            return new GitBranchCreateResult(GitBranchCreateOutcome.PreconditionsFailed,
                "The repository changed since the branch was chosen.", state);
        var runtime = _locator.Locate();
        // check-ref-format --branch validates the name without writing, so an invalid name returns
        // ValidationFailed before any change.
        var valid = await GitAsync(runtime, state.RepositoryRoot!, ["check-ref-format", "--branch", request.BranchName], cancellationToken);
        if (!valid.Ok)
            return new GitBranchCreateResult(GitBranchCreateOutcome.ValidationFailed, $"'{request.BranchName}' is not a valid branch name.", state);
        // "switch -c" keeps the working tree and index as they are; only HEAD moves to the new branch.
        var created = await GitAsync(runtime, state.RepositoryRoot!, ["switch", "-c", request.BranchName], cancellationToken, write: true);
        var after = await GetStateAsync(request.SolutionPath, cancellationToken);
        return created.Ok
            ? new GitBranchCreateResult(GitBranchCreateOutcome.Succeeded, $"Switched to the new branch '{request.BranchName}'.", after, true)
            : new GitBranchCreateResult(GitBranchCreateOutcome.Refused, created.Error, after, DiagnosticDetail: created.Error);
    }

    public Task<GitContentHashResult> HashTextContentsAsync(GitRepositoryState state, IReadOnlyDictionary<string, byte[]> contents,
        CancellationToken cancellationToken = default)
    {
        // Blob ids are content addresses, so they are computed here rather than by a Git process.
        var length = state.HeadObjectId is { Length: 64 } ? 64 : 40;
        var ids = contents.ToDictionary(pair => pair.Key, pair => GitBlobObjectId.Compute(pair.Value, length, cancellationToken),
            StringComparer.Ordinal);
        return Task.FromResult(new GitContentHashResult(true, ids));
    }

    public async Task<GitHeadTreeResult> GetHeadFilesAsync(GitRepositoryState state, IReadOnlyList<string> pathspecs,
        CancellationToken cancellationToken = default)
    {
        // An unborn repository returns success with no files. A path outside a repository returns
        // failure with the state's message.
        if (!state.IsRepository || state.IsUnborn)
            return new GitHeadTreeResult(state.IsUnborn, [], state.IsUnborn ? null : state.Message);
        // -r lists files inside subtrees, and "--" makes every pathspec a path, never an option or
        // revision.
        var result = await GitAsync(_locator.Locate(), state.RepositoryRoot!, ["ls-tree", "-r", "-z", "HEAD", "--", .. pathspecs],
            cancellationToken);
        if (!result.Ok)
            return new GitHeadTreeResult(false, [], result.Error);
        // Each record is "<mode> <type> <object id>\t<path>".
        var files = result.Output.Split('\0', StringSplitOptions.RemoveEmptyEntries)
            .Select(record => record.Split('\t', 2))
            .Where(parts => parts.Length == 2 && parts[0].Split(' ') is [_, "blob", _])
            .Select(parts => new GitHeadFileEntry(parts[1], parts[0].Split(' ')[2]))
            .ToList();
        return new GitHeadTreeResult(true, files);
    }

    public async Task<GitHeadTextResult> ReadHeadTextAsync(GitRepositoryState state, string objectId, CancellationToken cancellationToken = default)
    {
        if (!state.IsRepository)
            return new GitHeadTextResult(false, null, state.Message);
        // The blob's content is returned as the runner's standard-output text.
        var result = await GitAsync(_locator.Locate(), state.RepositoryRoot!, ["cat-file", "blob", objectId], cancellationToken);
        return result.Ok ? new GitHeadTextResult(true, result.Output) : new GitHeadTextResult(false, null, result.Error);
    }

    private async Task<(bool Staged, string? Error)> StageAndCommitAsync(GitRuntimeResolution runtime, string root, IReadOnlyList<string> paths,
        string message, bool sign, string? authorName, string? authorEmail, CancellationToken cancellationToken)
    {
        // "add --all" stages additions, edits and deletions, limited to the given paths.
        var add = await GitAsync(runtime, root, ["add", "--all", "--", .. paths], cancellationToken, write: true);
        if (!add.Ok)
            return (false, add.Error);
        List<string> arguments = [];
        if (!string.IsNullOrWhiteSpace(authorName))
            arguments.AddRange(["-c", "user.name=" + authorName]);
        if (!string.IsNullOrWhiteSpace(authorEmail))
            arguments.AddRange(["-c", "user.email=" + authorEmail]);
        // --file=- reads the message from standard input, and the trailing paths limit the commit
        // to those files. Signing is asked for or turned off explicitly, rather than left to the
        // repository's config.
        arguments.AddRange(["commit", "--file=-", sign ? "--gpg-sign" : "--no-gpg-sign", "--", .. paths]);
        var commit = await GitAsync(runtime, root, arguments, cancellationToken, write: true, input: Encoding.UTF8.GetBytes(message),
            signing: sign);
        // Staged is true from here on, so a failed commit is told apart from a failed add.
        return (true, commit.Ok ? null : commit.Error);
    }

    private async Task<IReadOnlyList<GitLocalBranch>> BranchesAsync(GitRuntimeResolution runtime, string root, CancellationToken ct)
    {
        var branches = await GitAsync(runtime, root,
            ["for-each-ref", "--format=%(refname)%00%(refname:short)%00%(objectname)", "refs/heads"], ct);
        if (!branches.Ok)
            return [];
        // Lines without exactly three fields are skipped, and a failed command yields an empty
        // list rather than an error.
        return branches.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\0'))
            .Where(parts => parts.Length == 3)
            .Select(parts => new GitLocalBranch(parts[0], parts[1], parts[2]))
            .ToList();
    }

    private async Task<(bool Ok, string Output, string Error)> GitAsync(GitRuntimeResolution runtime, string directory,
        IReadOnlyList<string> arguments, CancellationToken cancellationToken, bool write = false, byte[]? input = null, bool signing = false)
    {
        // Repository writes and external signing tools are allowed only when the caller asks for
        // them; without input, standard input is empty.
        var result = await _runner.RunAsync(new GitCommandRequest(runtime, directory, arguments)
        {
            AllowRepositoryWrites = write,
            AllowExternalSigningTools = signing,
            StandardInput = input ?? ReadOnlyMemory<byte>.Empty
        }, cancellationToken).ConfigureAwait(false);
        // Success needs both a completed command and exit code 0; a timeout or cancellation from
        // the runner is a failure whatever the exit code.
        var ok = result.Completion == GitCommandCompletion.Completed && result.ExitCode == 0;
        var error = result.FailureMessage ?? result.StandardError.Trim();
        // The error is never blank: the runner's failure message comes first, then the trimmed
        // stderr, then for example "Git exited with code 128."
        return (ok, result.StandardOutput, string.IsNullOrWhiteSpace(error) ? $"Git exited with code {result.ExitCode}." : error);
    }

    private static string SolutionDirectory(string solutionPath) =>
        Directory.Exists(solutionPath) ? solutionPath : Path.GetDirectoryName(Path.GetFullPath(solutionPath)) ?? solutionPath;

    private static string? NullIfEmpty((bool Ok, string Output, string Error) result) =>
        result.Ok && !string.IsNullOrWhiteSpace(result.Output) ? result.Output.Trim() : null;

    private static GitVersion? ParseVersion(string output)
    {
        // "git version 2.43.0" (platform builds may add ".windows.1" and the like).
        var numbers = output.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Split('.');
        // For example, "2.43.0.windows.1" splits into at least three parts and gives 2.43.0. A
        // last token with fewer than three numeric parts gives null.
        return numbers is { Length: >= 3 } && int.TryParse(numbers[0], out var major) && int.TryParse(numbers[1], out var minor)
               && int.TryParse(numbers[2], out var patch)
            ? new GitVersion(major, minor, patch)
            : null;
    }

    private static GitOperationState OperationState(string gitDirectory)
    {
        // The flags are read from marker files in the worktree's own git directory, and several
        // can be set at once, such as a rebase plus the sequencer.
        var state = GitOperationState.None;
        if (File.Exists(Path.Combine(gitDirectory, "MERGE_HEAD"))) state |= GitOperationState.Merge;
        if (Directory.Exists(Path.Combine(gitDirectory, "rebase-merge")) || Directory.Exists(Path.Combine(gitDirectory, "rebase-apply")))
            state |= GitOperationState.Rebase;
        if (File.Exists(Path.Combine(gitDirectory, "CHERRY_PICK_HEAD"))) state |= GitOperationState.CherryPick;
        if (File.Exists(Path.Combine(gitDirectory, "REVERT_HEAD"))) state |= GitOperationState.Revert;
        if (File.Exists(Path.Combine(gitDirectory, "BISECT_LOG"))) state |= GitOperationState.Bisect;
        if (Directory.Exists(Path.Combine(gitDirectory, "sequencer"))) state |= GitOperationState.Sequencer;
        return state;
    }

    private static string Describe(GitRepositoryStateKind kind) => kind switch
    {
        GitRepositoryStateKind.Clean => "No changes.",
        GitRepositoryStateKind.SolutionChangesOnly => "The solution has uncommitted changes.",
        GitRepositoryStateKind.OtherRepositoryChanges => "The repository has changes outside the solution.",
        GitRepositoryStateKind.StagedChanges => "The repository has staged changes.",
        GitRepositoryStateKind.Conflicts => "The repository has conflicts.",
        GitRepositoryStateKind.OperationInProgress => "A Git operation is in progress.",
        GitRepositoryStateKind.DetachedHead => "HEAD is detached.",
        GitRepositoryStateKind.UnbornHead => "The repository has no commits yet.",
        _ => ""
    };

    private static GitRepositoryState Unavailable(GitRuntimeResolution runtime) => new(
        runtime.Availability switch
        {
            GitRuntimeAvailability.Damaged => GitRepositoryAvailability.RuntimeDamaged,
            GitRuntimeAvailability.UnsupportedPlatform => GitRepositoryAvailability.RuntimeUnsupported,
            _ => GitRepositoryAvailability.RuntimeUnavailable
        },
        GitRepositoryStateKind.Unavailable, runtime.Message ?? "Git is not available.");

    private static GitRepositoryState Failure(string message, GitVersion? version) =>
        new(GitRepositoryAvailability.Error, GitRepositoryStateKind.Error, message, version);
}

/// <summary>
/// Finds the Git found on PATH and asks it for its exec path; templates are used when the
/// installation ships them beside it.
/// </summary>
internal sealed class SystemGitRuntimeLocator : IGitRuntimeLocator
{
    /// <summary>
    /// The first result is kept for the locator's lifetime, including a Missing or Damaged one, so
    /// installing Git later needs a new locator.
    /// </summary>
    private GitRuntimeResolution? _resolved;

    public GitRuntimeResolution Locate() => _resolved ??= Resolve();

    private static GitRuntimeResolution Resolve()
    {
        var name = OperatingSystem.IsWindows() ? "git.exe" : "git";
        // PATH entries are searched in order, and the first directory holding the executable wins.
        var executable = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(directory => Path.Combine(directory, name))
            .FirstOrDefault(File.Exists);
        if (executable is null)
            return new GitRuntimeResolution(GitRuntimeAvailability.Missing, "", "", "", [], "Git was not found on this machine.");
        try
        {
            using var process = Process.Start(new ProcessStartInfo(executable, "--exec-path")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            })!;
            // Standard output is read to the end before waiting for exit, so a full output pipe
            // cannot block the process.
            var execPath = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode != 0 || execPath.Length == 0)
                return new GitRuntimeResolution(GitRuntimeAvailability.Damaged, executable, "", "", [], "Git did not report its exec path.");
            // The templates are looked for two levels above the exec path, for example
            // …/libexec/git-core → …/share/git-core/templates. An empty string is used when the
            // directory is absent.
            var templates = Path.GetFullPath(Path.Combine(execPath, "..", "..", "share", "git-core", "templates"));
            return new GitRuntimeResolution(GitRuntimeAvailability.Available, executable, execPath,
                Directory.Exists(templates) ? templates : "", [Path.GetDirectoryName(executable)!]);
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or IOException)
        {
            return new GitRuntimeResolution(GitRuntimeAvailability.Damaged, executable, "", "", [], exception.Message);
        }
    }
}
