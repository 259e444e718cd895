namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// The Git operations the Studio runs on the repository that holds a solution: reading its state,
/// identity and HEAD contents, and setting up, committing and branching.
/// </summary>
internal interface IGitRepositoryService
{
    Task<GitRepositoryState> GetStateAsync(string solutionPath, CancellationToken cancellationToken = default);

    Task<string?> FindWorktreeRootAsync(string path, CancellationToken cancellationToken = default);

    Task<GitAuthorIdentityResult> GetAuthorIdentityAsync(string path, CancellationToken cancellationToken = default);

    Task<GitCommitSigningPreferenceResult> GetCommitSigningPreferenceAsync(string repositoryRoot, CancellationToken cancellationToken = default);

    Task<GitRepositorySetupResult> SetUpRepositoryAsync(GitRepositorySetupRequest request, CancellationToken cancellationToken = default);

    Task<GitCommitResult> CommitAsync(GitCommitRequest request, CancellationToken cancellationToken = default);

    Task<GitBranchCreateResult> CreateBranchAsync(GitBranchCreateRequest request, CancellationToken cancellationToken = default);

    Task<GitBranchSwitchResult> SwitchBranchAsync(GitBranchSwitchRequest request, CancellationToken cancellationToken = default);

    /// <summary>The object id Git would give each projected file's bytes, keyed by repository path.</summary>
    Task<GitContentHashResult> HashTextContentsAsync(GitRepositoryState state, IReadOnlyDictionary<string, byte[]> contents, CancellationToken cancellationToken = default);

    Task<GitHeadTreeResult> GetHeadFilesAsync(GitRepositoryState state, IReadOnlyList<string> pathspecs, CancellationToken cancellationToken = default);

    Task<GitHeadTextResult> ReadHeadTextAsync(GitRepositoryState state, string objectId, CancellationToken cancellationToken = default);
}
