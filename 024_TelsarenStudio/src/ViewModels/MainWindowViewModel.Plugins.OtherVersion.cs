/*
 * Manages the open solution's plugin package references: it adds Plugins nodes to the navigator,
 * adds or removes references through SolutionPluginEditor, and reports packages that are missing
 * from the user's Plugin Library. Each edit made here goes through ApplyPluginEdit, which pushes
 * an undo action and then raises PluginReferenceChanged. The async add paths capture
 * CurrentSolution before awaiting. After each await they check disposal, read-only state and
 * solution identity again before applying anything. Missing-package notices set the status text,
 * write to the terminal and, if a handler is attached, raise RequestPluginNotice with other
 * installed versions offered only as explicit switch options.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Runtime.Packaging;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Automation;
using Telsaren.VM;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telsaren.Studio.ViewModels;

/// <summary>
/// Main window view model managing the IDE state and commands.
/// </summary>
public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Adds a "Plugins" node listing each package referenced by the given project, or by shared code
    /// when no project is given.
    /// </summary>
    private void BuildPluginTree(NavigatorNodeViewModel owner, TelsarenProject? project)
    {
        // With no open solution no Plugins node is added at all.
        if (CurrentSolution == null)
            return;

        // Wrapping a single project in a new collection lets one check serve both the project case
        // and the shared case; with no project, every project in the solution is checked.
        var projects = project == null ? CurrentSolution.Projects : new ObservableCollection<TelsarenProject> { project };
        // The node is skipped if any checked project lacks a document under the plugin sources
        // folder. In the shared case, every project must have such a document, while a solution
        // with zero projects passes the check.
        if (projects.Any(p => !p.TelsarenDocuments.Any(d => d.Path.StartsWith(TelsarenSolution.PluginSourcesRelativePath + "/"))))
            return;

        var root = new NavigatorNodeViewModel { Name = "Plugins", NodeKind = NavigatorNodeKind.PluginsRoot, Project = project };
        // The scope and project id strings must equal those stored on references: "shared" with
        // "Shared Code" for shared code, otherwise "project" with the project's Id.
        var scope = project == null ? "shared" : "project";
        var projectId = project?.Id ?? "Shared Code";

        // Only lock packages with a reference in exactly this scope and project are listed, so a
        // package referenced only by another project does not appear here.
        foreach (var package in CurrentSolution.PluginState.Lock.Packages
            .Where(p => CurrentSolution.PluginState.References.Any(r => r.Scope == scope && r.ProjectId == projectId && r.PackageId == p.PackageId)))
        {
            // A package counts as missing when its archive path appears in MissingLibraryPackages;
            // null means the Library copy is available.
            var missing = CurrentSolution.PluginState.MissingLibraryPackages.FirstOrDefault(m => m.ArchivePath == package.ArchivePath);
            // The name, flag and details all come from the same missing lookup, so details are
            // only built for missing packages and stay null otherwise.
            root.Children.Add(new NavigatorNodeViewModel
            {
                Name = $"{package.PackageId.Value} {package.Version.Value}" + (missing == null ? "" : " " + MissingPluginSuffix(CurrentSolution.PluginState.UnavailabilityFor(missing.ArchivePath))),
                NodeKind = NavigatorNodeKind.PluginLeaf,
                Project = project,
                PluginPackageId = package.PackageId.Value,
                PluginVersion = package.Version.Value,
                IsPluginMissing = missing != null,
                PluginDetails = missing == null ? null : DescribePluginPackage(package,
                    CurrentSolution.PluginState.TryGetArchive(package.ArchivePath),
                    MissingPluginExplanation(CurrentSolution.PluginState.UnavailabilityFor(package.ArchivePath)))
            });
        }

        // The root is added even when no package matched, so an eligible owner always shows an
        // (possibly empty) Plugins node.
        owner.Children.Add(root);
    }

    /// <summary>
    /// Short suffix for a navigator leaf; any reason other than the two listed, including unknown
    /// values, falls back to the generic text.
    /// </summary>
    private static string MissingPluginSuffix(LibraryPackageUnavailability reason) => reason switch
    {
        LibraryPackageUnavailability.HashMismatch => "(installed with different bytes)",
        LibraryPackageUnavailability.CorruptArchive => "(Library copy is damaged)",
        _ => "(missing from Library)"
    };

    /// <summary>
    /// Adds or updates a project-scoped reference after the archive and supporting archives are
    /// verified against the Library; any failed check throws InvalidOperationException and nothing
    /// is applied.
    /// </summary>
    public async Task AddPluginToProjectAsync(TelsarenProject project, byte[] archiveBytes,
        IReadOnlyList<byte[]>? supportingArchives = null, bool allowNewCompilationErrors = false)
    {
        // The solution is captured before the await so the later identity check can detect a close
        // or switch that happened during verification.
        var solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        await EnsureInstalledPluginBytesAsync(archiveBytes, supportingArchives);
        // Verification runs asynchronously, so the view model may have been disposed or another
        // solution opened in the meantime.
        if (_disposed || CurrentSolution != solution)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        if (IsSolutionReadOnly)
            throw new InvalidOperationException("This solution is currently read-only.");
        // Membership is checked after the await, so a project that belongs to the captured
        // solution is what gets edited.
        if (!solution.Projects.Contains(project))
            throw new InvalidOperationException("The project does not belong to the open solution.");
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(solution, archiveBytes,
            SolutionPluginReference.ForProject(project), supportingArchives, allowNewCompilationErrors));
    }

    /// <summary>
    /// Shared-code counterpart of AddPluginToProjectAsync; it needs no project membership check
    /// because the reference is SolutionPluginReference.Shared().
    /// </summary>
    public async Task AddSharedPluginAsync(byte[] archiveBytes, IReadOnlyList<byte[]>? supportingArchives = null,
        bool allowNewCompilationErrors = false)
    {
        var solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        await EnsureInstalledPluginBytesAsync(archiveBytes, supportingArchives);
        if (_disposed || CurrentSolution != solution)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        if (IsSolutionReadOnly)
            throw new InvalidOperationException("This solution is currently read-only.");
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(solution, archiveBytes,
            SolutionPluginReference.Shared(), supportingArchives, allowNewCompilationErrors));
    }

    /// <summary>Requirements must be exact dependency closures already installed in the Library (0.60).</summary>
    private static async Task EnsureInstalledPluginBytesAsync(byte[] archiveBytes,
        IReadOnlyList<byte[]>? supportingArchives)
    {
        // A fresh PluginLibraryService is created on every call, so nothing is cached between
        // verifications.
        var library = new PluginLibraryService();
        // ForceYielding without a captured-context flag moves the rest of this method onto the
        // thread pool, so archive parsing and the Library lookup do not run on the caller's
        // thread.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var root = PackageArchiveReader.Read(archiveBytes);
        ResolvedPackageGraph requirementGraph;
        try
        {
            // The Library must resolve the exact id and version to a full dependency graph; a
            // contract failure is rewrapped below as an install instruction.
            requirementGraph = await library.GetExactGraphAsync(root.PackageId, root.Version).ConfigureAwait(false);
        }
        catch (PluginContractException exception)
        {
            throw new InvalidOperationException(
                $"Install {root.PackageId} {root.Version} and its exact dependencies in your Plugin Library first.", exception);
        }
        // Same id and version with different bytes is rejected: the Library's root archive hash
        // must equal the supplied archive's hash.
        if (requirementGraph.Root.Archive.ArchiveSha256 != root.ArchiveSha256)
            throw new InvalidOperationException(
                $"Install the exact {root.PackageId} {root.Version} package in your Plugin Library first.");
        // Supporting archives are optional; null is treated as an empty list.
        foreach (var supplied in supportingArchives ?? [])
        {
            var validated = PackageArchiveReader.Read(supplied);
            // Each supplied archive must match a graph package by both id and hash, so an archive
            // outside the graph is rejected. Graph packages that were not supplied are not
            // reported by this loop.
            if (!requirementGraph.Packages.Any(package => package.PackageId == validated.PackageId && package.ArchiveSha256 == validated.ArchiveSha256))
                throw new InvalidOperationException(
                    $"Install the exact {validated.PackageId} {validated.Version} dependency in your Plugin Library first.");
        }
    }

    /// <summary>Removes one exact reference. Another project's reference to the same package is kept (0.59).</summary>
    public void RemovePluginReference(TelsarenProject project, PackageId packageId, bool allowNewCompilationErrors = false)
    {
        var solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        if (IsSolutionReadOnly)
            throw new InvalidOperationException("This solution is currently read-only.");
        // A null project selects the shared reference, so the membership check only applies when a
        // project is given.
        if (project != null && !solution.Projects.Contains(project))
            throw new InvalidOperationException("The project does not belong to the open solution.");
        var reference = project == null ? SolutionPluginReference.Shared() : SolutionPluginReference.ForProject(project);
        // Only the one reference in this scope is removed; the editor receives the package id and
        // the scope, not a version.
        ApplyPluginEdit(SolutionPluginEditor.Remove(solution, packageId, reference, allowNewCompilationErrors));
    }

    /// <summary>Adds a requirement to an exact package already installed in the Library,
    /// together with the other packages of its resolved graph (0.60).</summary>
    public async Task AddInstalledPluginToProjectAsync(PluginLibraryService library, TelsarenProject project,
        PackageId packageId, SemanticVersion version, CancellationToken cancellationToken = default,
        bool allowNewCompilationErrors = false)
    {
        var solution = CurrentSolution ?? throw new InvalidOperationException("Open a solution first.");
        if (IsSolutionReadOnly)
            throw new InvalidOperationException("This solution is currently read-only.");
        if (!solution.Projects.Contains(project))
            throw new InvalidOperationException("The project does not belong to the open solution.");
        // The graph comes from the caller's library instance, and its root is the requested exact
        // package.
        var graph = await library.GetExactGraphAsync(packageId, version, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Each await can let the solution change, so disposal, identity, project membership and
        // read-only state are all checked again.
        if (_disposed || CurrentSolution != solution || !solution.Projects.Contains(project) || IsSolutionReadOnly)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        await RefreshPluginLibraryReferencesAsync(library);
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed || CurrentSolution != solution || !solution.Projects.Contains(project) || IsSolutionReadOnly)
            throw new InvalidOperationException("The target solution changed before the plugin could be added.");
        // The root archive is the primary package and every other graph package is a supporting
        // archive. For example, a graph of A depending on B and C sends A's bytes with [B, C];
        // filtering by packageId keeps A from appearing twice.
        ApplyPluginEdit(SolutionPluginEditor.AddOrUpdate(solution, graph.Root.Archive.ArchiveBytes,
            SolutionPluginReference.ForProject(project),
            graph.Packages.Where(package => package.PackageId != packageId).Select(package => package.Archive.ArchiveBytes).ToArray(),
            allowNewCompilationErrors));
    }

    /// <summary>Applies a reviewed plugin edit. The captured state must still be current (0.59).</summary>
    internal void ApplyReviewedPluginEdit(TelsarenSolution solution, SolutionPluginState before, long revision,
        SolutionPluginState candidate)
    {
        // Both the PluginState instance and SolutionRevision must be unchanged since review, so
        // any intervening edit forces the user to review again instead of applying a stale
        // candidate.
        if (_disposed || IsSolutionReadOnly || CurrentSolution != solution || solution.PluginState != before ||
            solution.SolutionRevision != revision)
            throw new InvalidOperationException("The solution changed. Review the plugin selection again.");
        // The reviewed candidate is applied as is, without going through
        // SolutionPluginEditor.AddOrUpdate.
        ApplyPluginEdit(new SolutionPluginEdit(solution, before, candidate));
    }

    /// <summary>Every plugin edit is undoable against its exact before-state (0.57).</summary>
    private void ApplyPluginEdit(SolutionPluginEdit edit)
    {
        // The undo action receives the same callback, so undo and redo also raise
        // PluginReferenceChanged. The push comes before the first notification.
        _undoManager.Push(new PluginReferenceUndoAction(edit, PluginReferenceChanged));
        PluginReferenceChanged();
    }

    /// <summary>
    /// Looks up the first lock package whose id string matches; returns null when no solution is
    /// open or the id is not in the lock.
    /// </summary>
    public string? TryDescribePluginPackage(string packageId)
    {
        var state = CurrentSolution?.PluginState;
        var package = state?.Lock.Packages.FirstOrDefault(item => item.PackageId.Value == packageId);
        if (package is null) return null;
        // The null-forgiving operator is justified because a package was found only if state was
        // non-null.
        return DescribePluginPackage(package, state!.TryGetArchive(package.ArchivePath),
            MissingPluginExplanation(state.UnavailabilityFor(package.ArchivePath)));
    }

    /// <summary>Describes a locked package from its verified archive manifest, or from the lock entry
    /// and the reason it is unavailable when no archive is present (0.66).</summary>
    internal string DescribePluginPackage(LockPackage package, ValidatedPackageArchive? archive,
        string? unavailableExplanation = null)
    {
        // Without an archive, the text uses the lock entry: id and version, the reason if one is
        // given, the expected hash, and any installed alternatives.
        if (archive is null)
            return $"{package.PackageId.Value} {package.Version.Value}\n" +
                   (unavailableExplanation == null ? "" : unavailableExplanation + "\n") +
                   $"Expected archive SHA-256: {package.ArchiveSha256}" + DescribeInstalledPluginAlternatives(package);
        // With an archive, the manifest is used and the unavailable explanation and alternatives
        // are not included; the publisher is labelled unverified because it is only declared in
        // the manifest.
        return $"{archive.Manifest.Name} {archive.Version.Value}\n" +
               $"Publisher (unverified): {archive.Manifest.Publisher ?? "Not declared"}\n" +
               $"{archive.Manifest.Description ?? "No description."}\n" +
               $"Archive SHA-256: {archive.ArchiveSha256}";
    }

    /// <summary>
    /// Longer form of MissingPluginSuffix used in package details; the default branch again covers
    /// every reason not listed.
    /// </summary>
    private static string MissingPluginExplanation(LibraryPackageUnavailability reason) => reason switch
    {
        LibraryPackageUnavailability.HashMismatch => "This version is installed in your Plugin Library with different " +
            "package bytes: this solution requires a different build of it. Install the exact package (matching the " +
            "archive SHA-256 below) before building affected projects.",
        LibraryPackageUnavailability.CorruptArchive => "Your Plugin Library copy of this package is damaged or " +
            "unreadable. Repair or reinstall the exact package (matching the archive SHA-256 below) before " +
            "building affected projects.",
        _ => "Missing from your Plugin Library. Install this exact package (matching the archive SHA-256 below) " +
            "before building affected projects."
    };

    /// <summary>One solution's missing plugins⇒ one calm notice naming the exact hashes needed (0.59);
    /// installed alternative versions (0.57) are suggested, never substituted.</summary>
    public async Task NotifyMissingPluginPackagesAsync()
    {
        var solution = CurrentSolution;
        if (solution is null) return;
        var state = solution.PluginState;
        var missing = state.MissingLibraryPackages;
        // The property pattern treats both a null list and an empty list as nothing to report.
        if (missing is not { Count: > 0 }) return;
        // The type hint inventory is refreshed first so DescribeInstalledPluginAlternatives can
        // name other installed versions.
        await RefreshPluginTypeHintInventoryAsync();
        // If the solution or its plugin state changed during the refresh, the notice is dropped
        // silently rather than shown for stale data.
        if (_disposed || CurrentSolution != solution || solution.PluginState != state) return;
        RebuildNavigator(true);
        // Gives one summary message for all missing packages, plus one detail line per package
        // that carries its required hash and any installed alternatives.
        await ShowPluginPackagesMissingNoticeAsync(
            "This solution opened with plugins missing from your Library: " +
            string.Join(", ", missing.Select(package => $"{package.PackageId} {package.Version}")) +
            ". Install the exact packages before building affected projects.",
            string.Join("\n", missing.Select(package =>
                MissingPluginNoticeLine(package, state.UnavailabilityFor(package.ArchivePath)) + DescribeInstalledPluginAlternatives(package))),
            missing);
    }

    /// <summary>The reason matters: another installed version can never silently substitute either
    /// way — it is only a "gray" replacement candidate offered by an explicit, undoable switch (0.57).</summary>
    private static string MissingPluginNoticeLine(LockPackage package, LibraryPackageUnavailability reason) => reason switch
    {
        LibraryPackageUnavailability.HashMismatch =>
            $"{package.PackageId} {package.Version}: this version is installed with different " +
            $"package bytes. This solution requires archive SHA-256 {package.ArchiveSha256}",
        LibraryPackageUnavailability.CorruptArchive =>
            $"{package.PackageId} {package.Version}: the installed archive is damaged or " +
            $"unreadable. This solution requires archive SHA-256 {package.ArchiveSha256}",
        _ => $"{package.PackageId} {package.Version}: SHA-256 {package.ArchiveSha256}"
    };

    /// <summary>Operations across several projects are one solution operation and must be
    /// blocked before the first project builds, not midway (0.57-0.59).</summary>
    private async Task<bool> BlockWhenProjectPluginsMissingAsync(TelsarenSolution solution,
        IReadOnlyList<TelsarenProject> projects, string operationLabel)
    {
        // Missing packages are collected across all given projects and deduplicated by id@version,
        // keeping the first project seen. For example, if P1 and P2 both miss X 1.0, one entry
        // names P1. Entries are then ordered by package id using ordinal comparison.
        var missing = projects
            .SelectMany(project => solution.PluginState.GetMissingProjectPackages(solution, project)
                .Select(package => (Project: project, Package: package)))
            .GroupBy(entry => $"{entry.Package.PackageId.Value}@{entry.Package.Version.Value}", StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(entry => entry.Package.PackageId.Value, StringComparer.Ordinal)
            .ToArray();
        // False tells the caller to proceed; true means the operation must stop before any project
        // builds.
        if (missing.Length == 0) return false;
        var state = solution.PluginState;
        await RefreshPluginTypeHintInventoryAsync();
        // A change during the refresh still returns true, so the operation stays blocked even
        // though no notice is shown.
        if (_disposed || CurrentSolution != solution || solution.PluginState != state) return true;
        await ShowPluginPackagesMissingNoticeAsync(operationLabel + " cannot continue: plugins missing from your Library are required by " +
            string.Join(", ", missing.Select(entry => $"'{entry.Project.Name}' ({entry.Package.PackageId} {entry.Package.Version})")) +
            ". Install the exact packages in your Plugin Library and try again.",
            string.Join("\n", missing.Select(entry => MissingPluginNoticeLine(entry.Package, solution.PluginState.UnavailabilityFor(entry.Package.ArchivePath)) + DescribeInstalledPluginAlternatives(entry.Package))),
            missing.Select(entry => entry.Package).ToArray());
        return true;
    }

    private async Task ShowPluginPackagesMissingNoticeAsync(string message, string? details,
        IReadOnlyList<LockPackage> packages)
    {
        StatusText = "Plugin installation required";
        // The terminal receives the message, plus the details when present, each ending with a
        // newline.
        WriteTerminalError?.Invoke(details == null ? message + "\n" : message + "\n" + details + "\n");
        // The interactive notice is raised only when a handler is attached. Its switch options are
        // narrowed to the same LockPackage entries named in this notice.
        if (RequestPluginNotice != null)
            await RequestPluginNotice(message, details,
                GetPluginVersionSwitchOptions().Where(option => packages.Contains(option.MissingPackage)).ToArray());
    }

    /// <summary>
    /// Without a loaded inventory, no alternatives are reported.
    /// </summary>
    private IReadOnlyList<PluginLibraryItem> OtherInstalledVersions(LockPackage package)
        => _pluginTypeHintInventory?.OtherVersions(package.PackageId, package.Version) ?? Array.Empty<PluginLibraryItem>();

    /// <summary>Suggestion for non-engineers: exactly what to install (via the already-shown hash).
    /// A dependency is never silently substituted by the user's library (0.58), so it is only named.</summary>
    private string DescribeInstalledPluginAlternatives(LockPackage package)
    {
        // Returns an empty string when no other version is installed, so callers can append the
        // result unconditionally.
        var others = OtherInstalledVersions(package);
        if (others.Count == 0) return "";
        // A package with no references of its own is treated as a dependency: it can only change
        // through its owning plugin, so no switch is suggested.
        return "\nOther installed versions: " + string.Join(", ", others.Select(item => item.Version.Value)) + (package.References.Count == 0
            ? ". This is a dependency: update its owning plugin to change the required version."
            : ". Choose Switch to Installed Version to review an explicit, undoable reference change.");
    }

    /// <summary>Gray but explicit choices only: other exact installed versions, a named reference change
    /// to review and confirm. <paramref name="packageId"/> narrows to one requested miss (from a typed
    /// notice action); it never authorizes silent replacement (0.54, 0.57).</summary>
    public IReadOnlyList<PluginVersionSwitchOption> GetPluginVersionSwitchOptions(
        string? packageId = null, TelsarenProject? project = null, bool restrictToScope = false)
    {
        // Offers an explicit switch option for each reference of each missing package, combined
        // with each other installed version of that package.
        var solution = CurrentSolution;
        // No options are offered without a solution or while it is read-only. Otherwise the count
        // multiplies: a missing X referenced by shared code and by P1, with two other installed
        // versions, yields four options. Single throws unless exactly one project has the
        // reference's ProjectId.
        if (solution is null || IsSolutionReadOnly) return Array.Empty<PluginVersionSwitchOption>();

        // Across the open solution unless a scope is asked for.
        return solution.PluginState.MissingLibraryPackages
            .Where(package => packageId is null || package.PackageId.Value == packageId)
            .SelectMany(package => package.References
                .Where(reference => !restrictToScope || reference.Scope == (project == null ? "shared" : "project") &&
                    reference.ProjectId == (project?.Id ?? "Shared Code"))
                .SelectMany(reference => OtherInstalledVersions(package).Select(item =>
                    new PluginVersionSwitchOption(solution, package,
                        reference.Scope == "shared"
                            ? SolutionPluginReference.Shared()
                            : SolutionPluginReference.ForProject(solution.Projects.Single(target => target.Id == reference.ProjectId)),
                        reference.Scope == "shared" ? "Shared Code" : solution.Projects.Single(target => target.Id == reference.ProjectId).Name, item))))
            .ToArray();
    }
}
