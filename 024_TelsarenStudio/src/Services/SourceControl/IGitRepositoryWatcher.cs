namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Watches Git-owned repository metadata separately from solution files.
/// </summary>
internal interface IGitRepositoryWatcher : IDisposable
{
    /// <summary>
    /// A plain EventHandler carries no change detail, only the sender.
    /// </summary>
    event EventHandler ChangeHinted;

    void Watch(GitRepositoryState state);

    void Stop();
}
