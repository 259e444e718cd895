/*
 * Manages plugin package references for the open solution: it builds the Plugins branch of the
 * navigator, adds or removes references through SolutionPluginEditor, and reports packages that
 * the local Plugin Library lacks. Every reference change goes through ApplyPluginEdit, which
 * pushes an undo action and raises PluginReferenceChanged. The async entry points capture
 * CurrentSolution before awaiting. After each await they re-check _disposed, CurrentSolution, the
 * read-only flag and sometimes the PluginState instance, so work started on one solution never
 * edits another. The missing-package messages use _pluginTypeHintInventory to list other installed
 * versions and the PluginVersionSwitchOption values offered to the RequestPluginNotice callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    // ── Navigator tree ──
    private void BuildPluginTree(NavigatorNodeViewModel owner, TelsarenProject? project)
    {
        // Without an open solution the owner gets no Plugins node at all, not even an empty one.
        if (CurrentSolution == null)
            return;

        var pluginsRoot = new NavigatorNodeViewModel
        {
            Name = "Plugins",
            NodeKind = NavigatorNodeKind.PluginsRoot,
            Project = project
        };
        // A null project means the shared scope, identified by the fixed id "Shared Code".
        // GetPluginVersionSwitchOptions matches references with the same pair.
        string scope = project == null ? "shared" : "project";
        string projectId = project?.Id ?? "Shared Code";
        // Only packages with at least one reference in this exact scope and project are listed.
        // Dependency-only packages carry no references, so they never appear as leaves.
        var requestedPackages = CurrentSolution.PluginState.Lock.Packages
            .Where(package => package.References.Any(reference =>
                reference.Scope == scope && reference.ProjectId == projectId));
        foreach (var package in requestedPackages)
        {
            // A package counts as missing when its archive path appears in MissingLibraryPackages.
            // Matching is by ArchivePath equality, not by id or version.
            var missing = CurrentSolution.PluginState.MissingLibraryPackages
                .FirstOrDefault(candidate => candidate.ArchivePath == package.ArchivePath);
            // Missing packages get a reason suffix in the name and a PluginDetails text. Present
            // packages keep PluginDetails null, so details are computed only for the missing case.
            pluginsRoot.Children.Add(new NavigatorNodeViewModel
            {
                Name = package.PackageId.Value + " " + package.Version.Value +
                        (missing == null ? "" : " " + MissingPluginSuffix(
                            CurrentSolution.PluginState.UnavailabilityFor(missing.ArchivePath))),
                NodeKind = NavigatorNodeKind.PluginLeaf,
                Project = project,
                PluginPackageId = package.PackageId.Value,
                PluginVersion = package.Version.Value,
                IsPluginMissing = missing != null,
                PluginDetails = missing == null ? null : DescribePluginPackage(package,
                    CurrentSolution.PluginState.TryGetArchive(package.ArchivePath),
                    MissingPluginExplanation(CurrentSolution.PluginState.UnavailabilityFor(package.ArchivePath))),
            });
        }
        // The root is attached even when no package matched, so the tree always shows a Plugins
        // entry for a loaded solution.
        owner.Children.Add(pluginsRoot);
    }

    /// <summary>
    /// Any reason other than the two named ones, including the plain missing case, falls to the
    /// generic suffix.
    /// </summary>
    private static string MissingPluginSuffix(LibraryPackageUnavailability reason) => reason switch
    {
        LibraryPackageUnavailability.DifferentBytes => "(installed with different bytes)",
        LibraryPackageUnavailability.Unreadable => "(Library copy is damaged)",
        _ => "(missing from Library)",
    };

    public async Task AddPluginToProjectAsync(
        TelsarenProject project,
        byte[] archiveBytes,
        IReadOnlyList<byte[]>? supportingArchives = null,
        bool allowNewCompilationErrors = false)
    {
        // The solution is captured before the await so the checks after it can detect a close or a
        // switch made meanwhile.
        TelsarenSolution solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        // Throws unless the exact archive, and every supporting archive, is already installed in
        // the Plugin Library. No edit has been made if this fails.
        await EnsureInstalledPluginBytesAsync(archiveBytes, supportingArchives);
        // Re-checked after the await: the solution may have been disposed, replaced or made
        // read-only while the library was queried.
        if (_disposed || CurrentSolution != solution)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        if (IsSolutionReadOnly) throw new InvalidOperationException("This solution is currently read-only.");
        // Project membership is checked against the captured solution, after the await, so the
        // project cannot come from a different solution.
        if (!solution.Projects.Contains(project)) throw new InvalidOperationException("The project does not belong to the open solution.");
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(
            solution, archiveBytes, SolutionPluginReference.ForProject(project), supportingArchives,
            allowNewCompilationErrors));
    }

    /// <summary>
    /// Same flow as the project variant, but it targets the shared reference and needs no project
    /// membership check.
    /// </summary>
    public async Task AddSharedPluginAsync(
        byte[] archiveBytes,
        IReadOnlyList<byte[]>? supportingArchives = null,
        bool allowNewCompilationErrors = false)
    {
        TelsarenSolution solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        await EnsureInstalledPluginBytesAsync(archiveBytes, supportingArchives);
        if (_disposed || CurrentSolution != solution)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        if (IsSolutionReadOnly) throw new InvalidOperationException("This solution is currently read-only.");
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(
            solution, archiveBytes, SolutionPluginReference.Shared(), supportingArchives,
            allowNewCompilationErrors));
    }

    /// <summary>
    /// Static, with a fresh PluginLibraryService per call. It verifies bytes only and changes
    /// neither the library nor the solution.
    /// </summary>
    private static async Task EnsureInstalledPluginBytesAsync(
        byte[] archiveBytes, IReadOnlyList<byte[]>? supportingArchives)
    {
        var library = new PluginLibraryService();
        // ForceYielding always yields, and the lack of captured-context continuation moves the
        // archive parsing and the library lookup off the caller's context.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // Parsing errors from PackageArchiveReader are not caught here and reach the caller
        // unchanged.
        ValidatedPackageArchive root = PackageArchiveReader.Read(archiveBytes);
        ResolvedPackageGraph installedGraph;
        try
        {
            // Only PluginContractException is turned into the install-first message. Other
            // failures propagate as they are.
            installedGraph = await library.GetExactGraphAsync(root.PackageId, root.Version).ConfigureAwait(false);
        }
        catch (PluginContractException ex)
        {
            throw new InvalidOperationException(
                $"Install {root.PackageId} {root.Version} and its exact dependencies in your Plugin Library first.", ex);
        }
        // An installed package with the same id and version but a different archive hash is
        // rejected, so a rebuilt package cannot stand in for the requested one.
        if (installedGraph.Root.Archive.ArchiveSha256 != root.ArchiveSha256)
        {
            throw new InvalidOperationException(
                $"Install the exact {root.PackageId} {root.Version} package in your Plugin Library first.");
        }
        // A null list is treated as empty. Each supporting archive must match some package of the
        // installed graph by id and SHA-256; its version is not compared on its own.
        foreach (byte[] supporting in supportingArchives ?? Array.Empty<byte[]>())
        {
            ValidatedPackageArchive supplied = PackageArchiveReader.Read(supporting);
            bool exact = installedGraph.Packages.Any(package =>
                package.PackageId == supplied.PackageId && package.ArchiveSha256 == supplied.ArchiveSha256);
            if (!exact)
            {
                throw new InvalidOperationException(
                    $"Install the exact {supplied.PackageId} {supplied.Version} dependency in your Plugin Library first.");
            }
        }
    }

    /// <summary>
    /// Synchronous, so the solution state is checked once, just before the edit is applied.
    /// </summary>
    public void RemovePluginReference(TelsarenProject? project, PackageId packageId, bool allowNewCompilationErrors = false)
    {
        TelsarenSolution solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        if (IsSolutionReadOnly) throw new InvalidOperationException("This solution is currently read-only.");
        if (project != null && !solution.Projects.Contains(project))
            throw new InvalidOperationException("The project does not belong to the open solution.");
        // A null project removes the shared-scope reference, matching the convention used when
        // adding.
        SolutionPluginReference reference = project == null
            ? SolutionPluginReference.Shared()
            : SolutionPluginReference.ForProject(project);
        ApplyPluginEdit(SolutionPluginEditor.Remove(solution, packageId, reference, allowNewCompilationErrors));
    }

    /// <summary>
    /// Uses the caller's library instance rather than a new one, and honours cancellation after
    /// each await.
    /// </summary>
    public async Task AddInstalledPluginToProjectAsync(
        PluginLibraryService library, TelsarenProject project, PackageId packageId, SemanticVersion version,
        CancellationToken cancellationToken = default, bool allowNewCompilationErrors = false)
    {
        TelsarenSolution solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        if (IsSolutionReadOnly) throw new InvalidOperationException("This solution is currently read-only.");
        if (!solution.Projects.Contains(project)) throw new InvalidOperationException("The project does not belong to the open solution.");
        // Resolving the exact graph is the step that fails if the version or its dependencies are
        // not installed.
        ResolvedPackageGraph graph = await library.GetExactGraphAsync(packageId, version, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // The same guard runs after each of the two awaits, because either await can let the
        // solution change or become read-only.
        if (_disposed || CurrentSolution != solution || !solution.Projects.Contains(project) || IsSolutionReadOnly)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        // Refreshed before the edit so library-derived reference data reflects the graph just
        // resolved.
        await RefreshPluginLibraryReferencesAsync(library);
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed || CurrentSolution != solution || !solution.Projects.Contains(project) || IsSolutionReadOnly)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        // Installed and verified dependencies travel with the selected version into the editable Project Plugins Lock.
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(
            solution,
            graph.Root.Archive.ArchiveBytes,
            SolutionPluginReference.ForProject(project),
            graph.Packages.Where(package => package.PackageId != packageId)
                .Select(package => package.Archive.ArchiveBytes).ToArray(),
            allowNewCompilationErrors));
    }

    /// <summary>
    /// Applies a candidate state prepared earlier. The edit proceeds only if the solution is still
    /// the one reviewed, its PluginState is the same instance as before, and its revision number is
    /// unchanged.
    /// </summary>
    internal void ApplyReviewedPluginEdit(
        TelsarenSolution solution,
        SolutionPluginState before,
        long revision,
        SolutionPluginState candidate)
    {
        if (_disposed || IsSolutionReadOnly || CurrentSolution != solution ||
            !ReferenceEquals(solution.PluginState, before) || solution.SolutionRevision != revision)
            throw new InvalidOperationException("The solution changed. Review the plugin selection again.");
        // The edit is built straight from the reviewed before and candidate states, without going
        // back through SolutionPluginEditor.
        ApplyPluginEdit(new SolutionPluginEdit(solution, before, candidate));
    }

    private void ApplyPluginEdit(SolutionPluginEdit edit)
    {
        // The undo action keeps PluginReferenceChanged as its callback, and the callback is also
        // invoked right away for the new edit.
        _undoManager.Push(new PluginReferenceUndoAction(edit, PluginReferenceChanged));
        PluginReferenceChanged();
    }

    /// <summary>
    /// Returns null when no solution is open or no lock package matches both strings exactly, using
    /// ordinal string equality on the raw values.
    /// </summary>
    public string? TryDescribePluginPackage(string packageId, string version)
    {
        var state = CurrentSolution?.PluginState;
        var package = state?.Lock.Packages.FirstOrDefault(item => item.PackageId.Value == packageId && item.Version.Value == version);
        if (package == null) return null;
        // The explanation is always computed, but DescribePluginPackage shows it only when no
        // archive could be obtained.
        return DescribePluginPackage(package, state!.TryGetArchive(package.ArchivePath),
            MissingPluginExplanation(state.UnavailabilityFor(package.ArchivePath)));
    }

    /// <summary>
    /// Two formats: without an archive, only the lock data and the expected hash; with one, the
    /// manifest name, publisher, description and archive hash.
    /// </summary>
    internal string? DescribePluginPackage(LockPackage package, ValidatedPackageArchive? archive, string? unavailableExplanation = null)
    {
        if (archive == null)
        {
            // For a missing package the text is the id and version, the optional explanation, the
            // expected SHA-256 line, and any list of other installed versions.
            return package.PackageId.Value + " " + package.Version.Value +
                   "\n" + (unavailableExplanation == null ? "" : unavailableExplanation + "\n") +
                   "Expected archive SHA-256: " + package.ArchiveSha256 +
                   DescribeInstalledPluginAlternatives(package);
        }

        // A publisher or description the manifest leaves null is shown as "Not declared" or "No
        // description.".
        return $"{archive.Manifest.Name} {archive.Version.Value}\n" +
               $"Publisher (unverified): {archive.Manifest.Publisher ?? "Not declared"}\n" +
               $"{archive.Manifest.Description ?? "No description."}\n" +
               $"Archive SHA-256: {archive.ArchiveSha256}";
    }

    /// <summary>User-facing explanation per unavailability reason.</summary>
    private static string? MissingPluginExplanation(LibraryPackageUnavailability reason) => reason switch
    {
        LibraryPackageUnavailability.DifferentBytes =>
            "This version is installed in your Plugin Library with different package bytes: " +
            "this solution requires a different build of it. Install the exact package " +
            "(matching the archive SHA-256 below) before building affected projects.",
        LibraryPackageUnavailability.Unreadable =>
            "Your Plugin Library copy of this package is damaged or unreadable. Repair or reinstall the " +
            "exact package (matching the archive SHA-256 below) before building affected projects.",
        _ => "Missing from your Plugin Library. Install this exact package " +
             "(matching the archive SHA-256 below) before building affected projects.",
    };

    /// <summary>
    /// Does nothing when no solution is open or no packages are missing. Otherwise it refreshes the
    /// inventory, rebuilds the navigator and shows one notice listing every missing package.
    /// </summary>
    public async Task NotifyMissingPluginPackagesAsync()
    {
        TelsarenSolution? solution = CurrentSolution;
        if (solution == null) return;
        SolutionPluginState state = solution.PluginState;
        var missing = state.MissingLibraryPackages;
        // A null collection and an empty one both end the method here.
        if (missing?.Count is null or <= 0) return;
        // Refreshed first so the alternative-version text and the switch options reflect the
        // current library.
        await RefreshPluginTypeHintInventoryAsync();
        // If the solution or its plugin state changed during the refresh, the notice is dropped
        // without any message.
        if (_disposed || CurrentSolution != solution || !ReferenceEquals(solution.PluginState, state)) return;
        // Rebuilt after the refresh so the leaf details include the updated alternative versions.
        RebuildNavigator(preservePluginDetails: true);
        await ShowPluginPackagesMissingNoticeAsync(
            "This solution opened with plugins missing from your Library: " +
            string.Join(", ", missing.Select(package => $"{package.PackageId} {package.Version}")) +
            ". Install the exact packages before building affected projects.",
            string.Join("\n", missing.Select(package =>
                MissingPluginNoticeLine(package, state.UnavailabilityFor(package.ArchivePath)) +
                DescribeInstalledPluginAlternatives(package))),
            missing);
    }

    /// <summary>
    /// Builds one detail line per package. The plain missing case shows only the required hash.
    /// </summary>
    private static string MissingPluginNoticeLine(LockPackage package, LibraryPackageUnavailability reason) => reason switch
    {
        LibraryPackageUnavailability.DifferentBytes =>
            $"{package.PackageId} {package.Version}: this version is installed with different " +
            $"package bytes. This solution requires archive SHA-256 {package.ArchiveSha256}",
        LibraryPackageUnavailability.Unreadable =>
            $"{package.PackageId} {package.Version}: the installed archive is damaged or " +
            $"unreadable. This solution requires archive SHA-256 {package.ArchiveSha256}",
        _ => $"{package.PackageId} {package.Version}: SHA-256 {package.ArchiveSha256}",
    };

    /// <summary>
    /// Halts the operation with a blocking notice when any of the given projects
    /// needs plugins absent from the local Library.
    /// </summary>
    private async Task<bool> BlockWhenProjectPluginsMissingAsync(
        TelsarenSolution solution,
        IReadOnlyList<TelsarenProject> projects,
        string operationLabel)
    {
        // Entries are deduplicated by id@version, keeping the first project that needs the
        // package. For example, if projects A and B both lack Foo 1.0, a single entry naming A
        // remains. Results are sorted by package id with ordinal comparison.
        var missing = projects
            .SelectMany(project => solution.PluginState.GetMissingProjectPackages(solution, project)
                .Select(package => (Project: project, Package: package)))
            .GroupBy(entry => entry.Package.PackageId.Value + "@" + entry.Package.Version.Value)
            .Select(group => group.First())
            .OrderBy(entry => entry.Package.PackageId.Value, StringComparer.Ordinal)
            .ToArray();
        // False tells the caller to continue; true means it must stop.
        if (missing.Length == 0) return false;
        SolutionPluginState state = solution.PluginState;
        await RefreshPluginTypeHintInventoryAsync();
        // Returns true without a notice when the solution changed, so the operation is still
        // halted.
        if (_disposed || CurrentSolution != solution || !ReferenceEquals(solution.PluginState, state)) return true;
        await ShowPluginPackagesMissingNoticeAsync(
            operationLabel + " cannot continue: plugins missing from your Library are required by " +
            string.Join(", ", missing.Select(entry =>
                $"'{entry.Project.Name}' ({entry.Package.PackageId} {entry.Package.Version})")) +
            ". Install the exact packages in your Plugin Library and try again.",
            string.Join("\n", missing.Select(entry =>
                MissingPluginNoticeLine(entry.Package, solution.PluginState.UnavailabilityFor(entry.Package.ArchivePath)) +
                DescribeInstalledPluginAlternatives(entry.Package))),
            missing.Select(entry => entry.Package).ToArray());
        return true;
    }

    /// <summary>
    /// Sets the status text, writes the message and any details to the terminal, then shows the
    /// notice only when a handler is attached.
    /// </summary>
    private async Task ShowPluginPackagesMissingNoticeAsync(
        string message, string? details, IReadOnlyList<LockPackage> packages)
    {
        StatusText = "Plugin installation required";
        WriteTerminalError?.Invoke(details == null ? message + "\n" : message + "\n" + details + "\n");
        if (RequestPluginNotice != null)
        {
            // Only switch options whose missing package is among this notice's packages are
            // offered, compared with LockPackage equality.
            IReadOnlyList<PluginVersionSwitchOption> switchOptions =
                GetPluginVersionSwitchOptions()
                    .Where(option => packages.Contains(option.MissingPackage))
                    .ToArray();
            await RequestPluginNotice(message, details, switchOptions);
        }
    }

    /// <summary>
    /// Without an inventory, no alternatives are reported.
    /// </summary>
    private IReadOnlyList<PluginLibraryItem> OtherInstalledVersions(LockPackage package) =>
        _pluginTypeHintInventory?.OtherVersions(package.PackageId, package.Version) ??
            Array.Empty<PluginLibraryItem>();

    private string DescribeInstalledPluginAlternatives(LockPackage package)
    {
        IReadOnlyList<PluginLibraryItem> items = OtherInstalledVersions(package);
        // An empty string lets callers append the result unconditionally.
        if (items.Count == 0) return "";
        // A package with no references is reachable only as a dependency, so the hint points to
        // its owning plugin instead of a version switch.
        return "\nOther installed versions: " +
               string.Join(", ", items.Select(item => item.Version.Value)) +
               (package.References.Count == 0
                   ? ". This is a dependency: update its owning plugin to change the required version."
                   : ". Choose Switch to Installed Version to review an explicit, undoable reference change.");
    }

    public IReadOnlyList<PluginVersionSwitchOption> GetPluginVersionSwitchOptions(
        string? packageId = null, TelsarenProject? project = null, bool restrictToScope = false)
    {
        TelsarenSolution? solution = CurrentSolution;
        if (solution == null || IsSolutionReadOnly) return Array.Empty<PluginVersionSwitchOption>();
        // Yields one option per combination of missing package, matching reference and other
        // installed version; two references and three installed versions give six options. A
        // project-scope reference must name exactly one project of the solution, or Single throws.
        return solution.PluginState.MissingLibraryPackages
            .Where(package => packageId == null || package.PackageId.Value == packageId)
            .SelectMany(package => package.References
                .Where(reference => !restrictToScope ||
                    (reference.Scope == (project == null ? "shared" : "project") &&
                     reference.ProjectId == (project?.Id ?? "Shared Code")))
                .SelectMany(reference => OtherInstalledVersions(package).Select(item => new PluginVersionSwitchOption(
                    solution, package,
                    reference.Scope == "shared"
                        ? SolutionPluginReference.Shared()
                        : SolutionPluginReference.ForProject(solution.Projects.Single(target =>
                            target.Id == reference.ProjectId)),
                    reference.Scope == "shared"
                        ? "Shared Code"
                        : solution.Projects.Single(target => target.Id == reference.ProjectId).Name,
                    item))))
            .ToArray();
    }
}
