namespace Telsaren.Studio.Services.MobileHost;

/// <summary>
/// The iOS build tools Studio installs itself: one directory per recipe under
/// <see cref="DefaultDirectory"/>, marked healthy once verified. A reinstall keeps the replaced
/// directory beside it (".previous"), which Rollback restores. Every step is written to the setup
/// log.
/// </summary>
internal sealed class MobileManagedToolchains
{
    private const string VerifiedMarker = ".verified";
    private const string PreviousSuffix = ".previous";

    private readonly string _directory;
    private readonly IMobileManagedToolchainPlatform _platform;
    private readonly MobileToolchainRecipe _recipe;

    internal MobileManagedToolchains(string? directory = null, IMobileManagedToolchainPlatform? platform = null,
        MobileToolchainRecipe? recipe = null)
    {
        _directory = directory ?? DefaultDirectory;
        _platform = platform ?? new MobileManagedToolchainPlatform();
        _recipe = recipe ?? MobileToolchainRecipe.Current;
    }

    internal static string DefaultDirectory => Path.Combine(StudioPaths.MobileHostDirectory, "Toolchains");

    internal string SetupLogPath => Path.Combine(_directory, "setup.log");

    private string CurrentRoot => Path.Combine(_directory, _recipe.Id);

    /// <summary>
    /// The NuGet cache of a managed root (the one the installer filled), or null for a .NET root
    /// Studio does not manage.
    /// </summary>
    internal static string? PackageCacheForRoot(string root)
    {
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)));
        return parent is not null && string.Equals(parent, Path.GetFullPath(DefaultDirectory), StringComparison.Ordinal)
            ? Path.Combine(DefaultDirectory, "downloads", "nuget")
            : null;
    }

    internal MobileToolchainStatus Status()
    {
        var root = CurrentRoot;
        var installed = Directory.Exists(root);
        // Another recipe's verified directory means an earlier Studio set up tools that this
        // version no longer uses.
        var earlier = !installed && Directory.Exists(_directory) && Directory.EnumerateDirectories(_directory)
            .Any(path => !path.EndsWith(PreviousSuffix, StringComparison.Ordinal) && IsVerified(path));
        return new MobileToolchainStatus(installed ? root : null!, installed && IsVerified(root),
            IsVerified(root + PreviousSuffix), earlier);
    }

    internal async Task RunAsync(MobileToolchainAction action, string developer, IProgress<string> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(_directory);
        var log = new LogProgress(SetupLogPath, progress);
        log.Report($"{DateTimeOffset.UtcNow:O} {action} {_recipe.Id}");
        try
        {
            await RunCoreAsync(action, developer, log, ct).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            log.Report("Failed: " + exception.Message);
            throw;
        }
    }

    private async Task RunCoreAsync(MobileToolchainAction action, string developer, IProgress<string> progress, CancellationToken ct)
    {
        var root = CurrentRoot;
        if (action == MobileToolchainAction.Rollback)
        {
            var previous = root + PreviousSuffix;
            if (!IsVerified(previous))
                throw new InvalidOperationException("There is no previous iOS support to restore.");
            progress.Report("Checking the complete previous iOS support…");
            await _platform.VerifyAsync(_recipe, previous, developer, progress, ct).ConfigureAwait(false);
            Swap(previous, root);
            progress.Report("Previous iOS support restored.");
            return;
        }
        if (action == MobileToolchainAction.Install && IsVerified(root))
        {
            progress.Report("Checking the complete iOS support…");
            await _platform.VerifyAsync(_recipe, root, developer, progress, ct).ConfigureAwait(false);
            progress.Report("iOS support is ready.");
            return;
        }

        await _platform.CheckHostAsync(_recipe, developer, progress, ct).ConfigureAwait(false);
        progress.Report(action == MobileToolchainAction.Repair ? "Repairing iOS support…" : "Installing iOS support…");
        // Everything is built and verified in a staging directory; the live root changes only at
        // the end, so a failed or cancelled run keeps the existing tools.
        var staging = Path.Combine(_directory, "staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            await _platform.InstallAsync(_recipe, staging, Path.Combine(_directory, "downloads"), progress, ct).ConfigureAwait(false);
            await _platform.VerifyAsync(_recipe, staging, developer, progress, ct).ConfigureAwait(false);
            File.WriteAllText(Path.Combine(staging, VerifiedMarker), _recipe.Id);
            Swap(staging, root);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
        progress.Report("iOS support is ready.");
    }

    /// <summary>
    /// Makes replacement the live root; the replaced root becomes the previous one.
    /// </summary>
    private static void Swap(string replacement, string root)
    {
        var previous = root + PreviousSuffix;
        var parked = root + ".swap-" + Guid.NewGuid().ToString("N");
        if (Directory.Exists(root)) Directory.Move(root, parked);
        Directory.Move(replacement, root);
        if (Directory.Exists(previous)) Directory.Delete(previous, true);
        if (Directory.Exists(parked)) Directory.Move(parked, previous);
    }

    private static bool IsVerified(string root) => File.Exists(Path.Combine(root, VerifiedMarker));

    private sealed class LogProgress(string path, IProgress<string> inner) : IProgress<string>
    {
        private readonly object _gate = new();

        public void Report(string value)
        {
            lock (_gate) File.AppendAllText(path, value + Environment.NewLine);
            inner.Report(value);
        }
    }
}
