namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Watches the Git directory (and the common directory of a linked worktree) of an available
/// repository and hints that its state may have changed. Stop and a new Watch drop the old watchers.
/// </summary>
internal sealed class GitRepositoryWatcher : IGitRepositoryWatcher
{
    private readonly List<FileSystemWatcher> _watchers = [];

    public event EventHandler ChangeHinted;

    public void Watch(GitRepositoryState state)
    {
        Stop();
        if (!state.IsRepository)
            return;
        foreach (var directory in new[] { state.GitDirectory, state.GitCommonDirectory }
                     .Where(Directory.Exists)
                     .Distinct(StringComparer.Ordinal))
        {
            var watcher = new FileSystemWatcher(directory!)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,
            };
            watcher.Changed += OnChanged;
            watcher.Created += OnChanged;
            watcher.Deleted += OnChanged;
            watcher.Renamed += OnChanged;
            watcher.Error += (_, _) => ChangeHinted?.Invoke(this, EventArgs.Empty);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
    }

    public void Stop()
    {
        foreach (var watcher in _watchers)
            watcher.Dispose();
        _watchers.Clear();
    }

    public void Dispose() => Stop();

    private void OnChanged(object sender, FileSystemEventArgs e) => ChangeHinted?.Invoke(this, EventArgs.Empty);
}
