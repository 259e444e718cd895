/*
 * Works out which logical parts of a solution (settings, IDE Scripts, plugins, sources, projects,
 * themes, images, resources) differ from the solution package committed at the repository's HEAD.
 * It does this by projecting the bytes the next save would write and comparing their Git blob ids
 * with the committed tree. CalculateAsync moves the work off the caller's thread.
 * CalculateCoreAsync validates the baseline, maps managed paths, reads the HEAD tree and the
 * committed project and source identities, and hashes the projected text. It then classifies
 * current items, and treats leftover committed paths as deletions. HEAD trees and blob texts are
 * cached under one lock and dropped when HEAD moves or InvalidateCaches runs.
 */
using System.Text;
using System.Text.Json;
using Telsaren.Studio.IO;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services.SourceControl;

/// <summary>
/// Its only state is its caches, so one instance can serve repeated calculations against the same
/// HEAD. Every calculation builds all its working sets (navigator flags, groups, managed paths) as
/// locals inside CalculateCoreAsync.
/// </summary>
internal sealed class GitChangeTracker : IGitChangeTracker
{
    private readonly IGitRepositoryService _repositoryService;
    private readonly ILineDiffService _lineDiffService;
    /// <summary>
    /// Guards every cache field below. It is held only for lookups and stores, never across an
    /// await, so two concurrent calculations may both fetch the same object and the later store
    /// replaces the earlier one.
    /// </summary>
    private readonly object _cacheLock = new();
    /// <summary>
    /// Committed blob text keyed by object id, with a case-insensitive comparer so upper- and
    /// lower-case hex spellings of one id share an entry. A Git object id names fixed content, so a
    /// hit does not depend on HEAD. The map is still cleared by EnsureCacheHead whenever HEAD
    /// changes, and by InvalidateCaches.
    /// </summary>
    private readonly Dictionary<string, string> _headTextByObjectId =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// HEAD id that the cached tree and texts belong to; EnsureCacheHead compares it
    /// case-insensitively against each new calculation's HEAD.
    /// </summary>
    private string? _cachedHeadObjectId;
    /// <summary>
    /// Key of the single-entry tree cache: the repository root, the HEAD id and every pathspec
    /// joined with NUL characters. It is stored together with _cachedHeadTree, and only when the
    /// tree read succeeded.
    /// </summary>
    private string? _cachedHeadTreeKey;
    private GitHeadTreeResult? _cachedHeadTree;

    public GitChangeTracker(
        IGitRepositoryService repositoryService,
        ILineDiffService? lineDiffService = null)
    {
        _repositoryService = repositoryService;
        // When no diff service is injected, a LineDiffService is built with fixed constructor
        // arguments. The diff service is only called for sources that already have a committed
        // counterpart.
        _lineDiffService = lineDiffService ?? new LineDiffService(2000, 2000000L);
    }

    public Task<GitChangeSnapshot> CalculateAsync(
        TelsarenSolution solution,
        GitRepositoryState repositoryState,
        CancellationToken cancellationToken = default)
    {
        // Argument checks run on the caller's thread, so null input throws synchronously instead
        // of faulting the returned task.
        ArgumentNullException.ThrowIfNull(solution);
        ArgumentNullException.ThrowIfNull(repositoryState);
        // The whole calculation, including its synchronous path mapping, JSON parsing and local
        // hashing, runs on the thread pool. If the token is already cancelled, Task.Run returns a
        // cancelled task without starting the delegate.
        return Task.Run(
            () => CalculateCoreAsync(solution, repositoryState, cancellationToken),
            cancellationToken);
    }

    private async Task<GitChangeSnapshot> CalculateCoreAsync(
        TelsarenSolution solution,
        GitRepositoryState repositoryState,
        CancellationToken cancellationToken)
    {
        // Covers a token that was cancelled between Task.Run scheduling the delegate and the
        // delegate starting.
        cancellationToken.ThrowIfCancellationRequested();

        // A committed package is the sole baseline. Repositories without a valid
        // solution HEAD cannot supply durable committed-baseline evidence.
        if (!repositoryState.IsRepository
            || repositoryState.IsUnborn
            || string.IsNullOrWhiteSpace(repositoryState.HeadObjectId)
            || string.IsNullOrWhiteSpace(repositoryState.RepositoryRoot)
            || string.IsNullOrWhiteSpace(solution.FilePath)
            || !string.Equals(
                Path.GetExtension(solution.FilePath),
                ".objosln",
                StringComparison.OrdinalIgnoreCase))
        {
            // Any failed precondition yields an unavailable snapshot rather than an exception.
            // Examples are a repository with no commits yet (IsUnborn) and a solution file whose
            // extension is not .objosln under a case-insensitive check.
            return GitChangeSnapshot.Unavailable(
                "A committed .objosln Git baseline is not available.");
        }

        // Must run before any cache read. If HEAD differs from the id the caches belong to, the
        // cached tree and blob texts are dropped here, so later lookups in this calculation cannot
        // mix data from two commits.
        EnsureCacheHead(repositoryState.HeadObjectId);

        // ── Compute every path that saving this solution would produce ─────
        // Index, worktree and untracked state are never consulted.
        var pathMap = SolutionPackagePathMap.ForSave(solution.FilePath);
        // Maps an absolute path under the package root to a forward-slash repository path prefixed
        // by SolutionPrefix (null is treated as empty). It throws InvalidOperationException for
        // paths outside the package root, which the try below turns into an unavailable snapshot.
        string ToRepo(string fullPath) => ToPackageRepositoryPath(
            pathMap.PackageRoot,
            repositoryState.SolutionPrefix ?? "",
            fullPath);

        string manifestRepositoryPath, gitIgnoreRepositoryPath,
            sharedRepositoryPath, projectsRepositoryPath,
            pluginLockRepositoryPath, packagesRepositoryPath;
        try
        {
            manifestRepositoryPath = ToRepo(pathMap.ManifestPath);
            gitIgnoreRepositoryPath = ToRepo(pathMap.GitIgnorePath);
            sharedRepositoryPath = ToRepo(pathMap.SharedRoot);
            projectsRepositoryPath = ToRepo(pathMap.ProjectsRoot);
            // The plugin lock path is resolved through the same path-map call used later for
            // plugin archive paths, rather than combined directly with the package root.
            pluginLockRepositoryPath = ToRepo(
                pathMap.ResolvePackageRelativePath(
                    "Packages/telsaren.lock.json",
                    "plugin lock"));
            // Packages/ serves both as a pathspec and as the root whose descendants are kept out
            // of the baseline identity and out of the orphan-deletion branch of the fallback loop.
            packagesRepositoryPath = ToRepo(Path.Combine(
                pathMap.PackageRoot, "Packages"));
        }
        catch (InvalidOperationException exception)
        {
            return GitChangeSnapshot.Unavailable(exception.Message);
        }

        // Managed content only: every pathspec is a computed managed path, and
        // Packages/ is left out of the baseline identity afterwards.
        var pathspecs = new[]
        {
            manifestRepositoryPath,
            gitIgnoreRepositoryPath,
            sharedRepositoryPath,
            projectsRepositoryPath,
            packagesRepositoryPath,
            ToRepo(Path.Combine(pathMap.PackageRoot, "Scripts")),
        };

        // Only files under the six pathspecs come back, so HEAD files outside the managed layout
        // are never classified. A failed tree read aborts the snapshot with the service's error
        // message.
        var treeResult = await GetHeadTreeCachedAsync(repositoryState, pathspecs, cancellationToken);
        if (!treeResult.Succeeded)
            return GitChangeSnapshot.Unavailable(treeResult.ErrorMessage);

        var pathComparer = GetPathComparer();
        // Keyed by repository path with the platform path comparer, so on Windows and macOS a
        // lookup for 'Shared/A.cs' also finds a committed 'shared/a.cs'.
        var headFiles = treeResult.Files.ToDictionary(
            file => file.RepositoryPath,
            file => file,
            pathComparer);

        // Packages/ entries are tracked through the plugin lock and the
        // embedded archives it names.
        var pluginPaths = new HashSet<string>(pathComparer);
        // pluginPaths collects both committed and current lock and archive paths. Any of them left
        // unaccounted for by the current solution is later reported by the fallback loop as a
        // solution-settings deletion.
        if (headFiles.TryGetValue(pluginLockRepositoryPath, out var committedPluginLock))
        {
            // A committed lock that cannot be read makes the whole snapshot unavailable instead of
            // being skipped.
            var committedLock = await ReadTextCachedAsync(repositoryState, committedPluginLock.ObjectId, cancellationToken);
            if (!committedLock.Succeeded)
                return GitChangeSnapshot.Unavailable(committedLock.ErrorMessage);
            pluginPaths.Add(pluginLockRepositoryPath);
            try
            {
                // A null lock text is parsed as an empty string. Parse failures of the type caught
                // below also make the snapshot unavailable.
                var committedPlugins = Runtime.Abstractions.SolutionLock.FromJson(committedLock.Text ?? "").Packages;
                // Only packages whose Storage is "embedded" add an archive path; other storage
                // kinds add nothing here. The committed ArchivePath must equal the one
                // SolutionPluginState computes from id and version. Any mismatch rejects the
                // entire baseline, so a path written in the lock is never used as given.
                foreach (var package in committedPlugins.Where(package => package.Storage == "embedded"))
                {
                    // Git identity is derived from containment-validated
                    // package fields.
                    if (package.ArchivePath != SolutionPluginState.ArchivePath(
                        package.PackageId, package.Version))
                        return GitChangeSnapshot.Unavailable(
                            "The committed plugin archive path is invalid.");
                    // ResolvePackageRelativePath or ToRepo can throw InvalidOperationException;
                    // the catch below reports that as an invalid committed lock.
                    pluginPaths.Add(ToRepo(pathMap.ResolvePackageRelativePath(package.ArchivePath, "plugin archive")));
                }
            }
            catch (Exception exception) when (
                exception is Runtime.Abstractions.PluginContractException
                or InvalidOperationException)
            {
                // A malformed or traversal-bearing lock invalidates this
                // committed baseline.
                return GitChangeSnapshot.Unavailable(
                    "The committed plugin lock is invalid: " + exception.Message);
            }
        }

        // ── Identify every committed relocatable entity by stable id ───────
        var baseline = await ReadBaselineIdentityAsync(
            repositoryState,
            treeResult.Files.Where(file =>
                !IsDescendant(file.RepositoryPath, packagesRepositoryPath)).ToArray(),
            cancellationToken);

        // Compare committed blobs to the canonical bytes this save would
        // produce.
        var projectedText = await ProjectTextContentsAsync(
            solution,
            pathMap,
            ToRepo,
            cancellationToken);
        // Blob ids for every projected text path come from the repository service in one call.
        // ContentEquals looks them up in the returned ObjectIds map and hashes locally only for
        // bytes that are not in the projection.
        var textHashes = await _repositoryService.HashTextContentsAsync(
            repositoryState, projectedText, cancellationToken);
        if (!textHashes.Succeeded)
            return GitChangeSnapshot.Unavailable(textHashes.ErrorMessage);

        // Navigator flags per logical key: solution, shared, projects, sources, themes, and the
        // asset and resource roots. Values are flag combinations merged with OR by
        // AddNavigatorChange, never overwritten.
        var navigatorChanges = new Dictionary<string, GitLogicalChangeKind>(
            StringComparer.OrdinalIgnoreCase);
        // Logical keys already reported as changed. Its Add result also makes a deleted project or
        // an orphan path produce at most one row.
        var changedLogicalItems = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // One accumulating builder per logical key. A later call for the same key merges flags and
        // paths into the builder created by the first call.
        var logicalGroups = new Dictionary<string, LogicalGroupBuilder>(
            StringComparer.OrdinalIgnoreCase);
        // Every HEAD path accounted for by the current solution, including the committed side of
        // renames. Any HEAD path missing from this set is examined by the deletion fallback near
        // the end.
        var currentManagedPaths = new HashSet<string>(pathComparer);
        // Per-source details keyed by source id. A source present here is never reported again as
        // a baseline deletion.
        var sourceChanges = new Dictionary<string, GitSourceChange>(
            StringComparer.OrdinalIgnoreCase);

        // The manifest is always projected, so this indexer cannot miss. It is reported Added when
        // HEAD has no file at that path, and Modified when the blob ids differ.
        AddContentChange(
            "solution",
            manifestRepositoryPath,
            projectedText[manifestRepositoryPath],
            GitLogicalItemKind.SolutionSettings,
            solution.Name + " solution settings",
            "Solution");
        // .gitignore is compared only when it exists on disk. A committed .gitignore that no
        // longer exists is not added to currentManagedPaths, so the fallback loop reports it as a
        // solution-settings deletion.
        if (File.Exists(pathMap.GitIgnorePath))
        {
            AddContentChange(
                "solution",
                gitIgnoreRepositoryPath,
                projectedText[gitIgnoreRepositoryPath],
                GitLogicalItemKind.SolutionSettings,
                solution.Name + " solution settings",
                "Solution");
        }

        // IDE Scripts are matched by stable id through the committed
        // manifest, so a rename stays one logical change.
        var committedScripts = new List<PackageIdeScriptDto>();
        // Without a committed manifest the committed script list stays empty, so every current IDE
        // Script is reported Added.
        if (headFiles.TryGetValue(manifestRepositoryPath, out var committedManifest))
        {
            var committedManifestText = await ReadTextCachedAsync(
                repositoryState, committedManifest.ObjectId, cancellationToken);
            if (!committedManifestText.Succeeded)
                return GitChangeSnapshot.Unavailable(committedManifestText.ErrorMessage);
            try
            {
                // A manifest that deserialises to null, or has no IdeScripts, yields an empty
                // list.
                committedScripts = JsonSerializer.Deserialize<PackageSolutionDto>(
                        committedManifestText.Text ?? "", SolutionPackageFormat.JsonOptions)
                    ?.IdeScripts ?? new List<PackageIdeScriptDto>();
                // Validation sees only id and name. Its InvalidDataException, like a
                // JsonException, makes the snapshot unavailable rather than dropping the scripts.
                SolutionIdeScriptStorage.Validate(committedScripts.Select(dto => new SolutionIdeScript
                {
                    Id = dto.Id,
                    Name = dto.Name,
                }));
            }
            catch (Exception exception) when (
                exception is JsonException or InvalidDataException)
            {
                return GitChangeSnapshot.Unavailable(
                    "The committed IDE Script manifest is invalid: " + exception.Message);
            }
        }
        // Committed script paths are rebuilt from the directory of the committed manifest path,
        // not from the current script storage helper.
        var manifestDirectory = GetParentRepositoryPath(manifestRepositoryPath);
        string ProjectIdeScriptRepositoryPath(PackageIdeScriptDto dto)
        {
            // Example: manifest directory 'App' and committed name 'Build' give
            // 'App/Scripts/Build.objoscript'. With an empty directory, CombineRepositoryPath
            // returns just 'Scripts/Build.objoscript'.
            return CombineRepositoryPath(manifestDirectory, "Scripts/" + dto.Name + ".objoscript");
        }
        foreach (var script in solution.IdeScripts)
        {
            var logicalKey = GitLogicalItemKey.IdeScript(script.Id);
            var repositoryPath = ToRepo(SolutionIdeScriptStorage.PackagePath(
                pathMap.PackageRoot, script));
            currentManagedPaths.Add(repositoryPath);
            // The committed entry is matched by id, case-insensitively, so a script whose name
            // changed is still one entity.
            var committedScript = committedScripts.FirstOrDefault(dto =>
                dto.Id.Equals(script.Id, StringComparison.OrdinalIgnoreCase));
            var committedPath = committedScript is null
                ? null : ProjectIdeScriptRepositoryPath(committedScript);
            // Recording the committed path too keeps a renamed script's old file from being
            // reported a second time by the deletion fallback.
            if (committedPath is not null)
                currentManagedPaths.Add(committedPath);
            // The starting flag is Added, Renamed or None. Modified is then ORed on, so a renamed
            // and edited script ends up Renamed|Modified, while a rename with identical bytes
            // stays Renamed only.
            var change = committedScript is null ? GitLogicalChangeKind.Added
                : committedPath != repositoryPath ? GitLogicalChangeKind.Renamed
                : GitLogicalChangeKind.None;
            // The committed blob at the committed path is compared with the hash of the current
            // path's projected bytes. If HEAD has no file at the committed path, ContentEquals
            // returns false and the script counts as Modified.
            if (committedScript is not null
                && !ContentEquals(committedPath!, projectedText[repositoryPath],
                    repositoryPath))
            {
                change |= GitLogicalChangeKind.Modified;
            }

            if (change == GitLogicalChangeKind.None) continue;

            AddNavigatorChange(logicalKey, change);
            changedLogicalItems.Add(logicalKey);
            AddLogicalGroup(
                logicalKey,
                GitLogicalItemKind.IdeScript,
                script.FileName,
                "IDE Scripts",
                change,
                committedPath is null
                    ? [repositoryPath]
                    : [repositoryPath, committedPath]);
        }
        // Committed scripts whose id appears in no current script are deleted. Their display name
        // comes from the committed manifest, and their path is marked managed so the fallback
        // skips it.
        foreach (var committedScript in committedScripts.Where(dto =>
            solution.IdeScripts.All(script =>
                !script.Id.Equals(dto.Id, StringComparison.OrdinalIgnoreCase))))
        {
            var committedPath = ProjectIdeScriptRepositoryPath(committedScript);
            currentManagedPaths.Add(committedPath);
            var logicalKey = GitLogicalItemKey.IdeScript(committedScript.Id);
            AddNavigatorChange(logicalKey, GitLogicalChangeKind.Deleted);
            AddLogicalGroup(
                logicalKey,
                GitLogicalItemKind.IdeScript,
                committedScript.Name + ".objoscript",
                "IDE Scripts",
                GitLogicalChangeKind.Deleted,
                [committedPath]);
        }

        // Set when any plugin lock or archive is added, modified or deleted. The solution group is
        // then extended below with every plugin path, unchanged ones included.
        var pluginChanged = false;

        // Plugin files share the 'solution' logical key. Each path goes into pluginPaths even when
        // its content is unchanged.
        void AddPluginChange(string repositoryPath, byte[] content)
        {
            pluginPaths.Add(repositoryPath);
            pluginChanged |= AddContentChange(
                "solution",
                repositoryPath,
                content,
                GitLogicalItemKind.SolutionSettings,
                solution.Name + " solution settings",
                "Solution");
        }

        // The current lock and its embedded archives are compared only when the solution has a
        // lock. Without one, committed plugin files stay unaccounted for and reach the deletion
        // fallback.
        if (solution.PluginState.HasLock)
        {
            AddPluginChange(pluginLockRepositoryPath, projectedText[pluginLockRepositoryPath]);
            var lockedPlugins = solution.PluginState.Lock!.Packages;
            foreach (var package in lockedPlugins.Where(package => package.Storage == "embedded"))
            {
                AddPluginChange(
                    ToRepo(pathMap.ResolvePackageRelativePath(package.ArchivePath, "plugin archive")),
                    solution.PluginState.GetArchiveBytes(package.ArchivePath));
            }
        }

        // Comparison algorithms may decode and diff full source contents, but
        // their results never choose the displayed semantic subject. Renames
        // therefore retain the entity id and its prior/current paths together.
        foreach (var (source, ownerProject) in EnumerateSources(solution))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Shared sources use one directory. Project sources are placed by project and
            // BuildScope, so a change of either moves the computed paths and the path checks below
            // report Renamed.
            var currentDirectory = ownerProject is null
                ? pathMap.SharedSourcesDirectory
                : pathMap.GetProjectSourceDirectory(ownerProject, source.BuildScope);
            var currentPaths = pathMap.GetSourcePaths(currentDirectory, source);
            var currentCodePath = ToRepo(currentPaths.CodePath);
            var currentMetadataPath = ToRepo(currentPaths.MetadataPath);
            var currentLayoutPath = ToRepo(currentPaths.LayoutPath);
            currentManagedPaths.Add(currentCodePath);
            currentManagedPaths.Add(currentMetadataPath);
            // A layout path is recorded as managed only when the source has a layout. A committed
            // layout the source no longer has is still skipped by the fallback, because it matches
            // a baseline source's LayoutPath.
            if (source.Layout is not null)
                currentManagedPaths.Add(currentLayoutPath);

            // The committed counterpart is found by the id read from committed .source.json files,
            // so moves and renames keep one identity.
            baseline.SourcesById.TryGetValue(source.Id, out var priorSource);
            // A source with no committed id whose metadata path already exists at HEAD is skipped
            // entirely. It gets no flags and no sourceChanges entry.
            if (priorSource is null && headFiles.ContainsKey(currentMetadataPath))
                continue;

            var priorCode = "";
            if (priorSource is not null)
            {
                // If the committed metadata names a code file that HEAD does not contain, the
                // source is skipped without a change entry.
                if (!headFiles.TryGetValue(priorSource.CodePath, out var priorCodeBlob)) continue;
                var priorCodeText = await ReadTextCachedAsync(repositoryState, priorCodeBlob.ObjectId, cancellationToken);
                if (!priorCodeText.Succeeded)
                    return GitChangeSnapshot.Unavailable(priorCodeText.ErrorMessage);
                priorCode = priorCodeText.Text ?? "";
            }
            // Projected code bytes are decoded back to text, so the line diff compares the
            // formatted text a save would write rather than the raw editor code.
            var currentCode = Encoding.UTF8.GetString(projectedText[currentCodePath]);
            // New sources get an all-added diff without calling the diff service; existing ones
            // are diffed against their committed text.
            var lineDiff = priorSource is null
                ? LineDiffResult.Added(currentCode)
                : await _lineDiffService.CompareAsync(priorCode, currentCode, cancellationToken);

            // Example of the resulting flags: a source moved to another project with edited code
            // gets Renamed from the path check plus Modified from the code check. A brand new
            // source gets Added only, because each later branch ORs Added again.
            var change = GitLogicalChangeKind.None;
            if (priorSource is null)
            {
                change |= GitLogicalChangeKind.Added;
            }
            else if (!PathEquals(priorSource.CodePath, currentCodePath)
                || !PathEquals(priorSource.MetadataPath, currentMetadataPath)
                || !OptionalPathEquals(priorSource.LayoutPath,
                    source.Layout is null ? null : currentLayoutPath))
            {
                change |= GitLogicalChangeKind.Renamed;
            }

            // Metadata and code are compared separately. A difference in either adds Modified, so
            // a metadata-only difference with unchanged code is still reported.
            if (priorSource is null
                || !ContentEquals(priorSource.MetadataPath, projectedText[currentMetadataPath], currentMetadataPath))
            {
                change |= priorSource is null
                    ? GitLogicalChangeKind.Added
                    : GitLogicalChangeKind.Modified;
            }
            if (priorSource is null
                || !ContentEquals(priorSource.CodePath, projectedText[currentCodePath], currentCodePath))
            {
                change |= priorSource is null
                    ? GitLogicalChangeKind.Added
                    : GitLogicalChangeKind.Modified;
            }

            // Layout cases: a current layout with none committed adds Added; both present but
            // different adds Modified; a committed layout that the source no longer has adds
            // Deleted.
            if (source.Layout is not null)
            {
                if (priorSource?.LayoutPath is null
                    || !ContentEquals(
                        priorSource.LayoutPath,
                        projectedText[currentLayoutPath],
                        currentLayoutPath))
                {
                    change |= priorSource is null
                        || priorSource.LayoutPath is null
                            ? GitLogicalChangeKind.Added
                            : GitLogicalChangeKind.Modified;
                }
            }
            else if (priorSource?.LayoutPath is not null)
            {
                change |= GitLogicalChangeKind.Deleted;
            }

            if (change == GitLogicalChangeKind.None) continue;

            var logicalKey = GitLogicalItemKey.Source(source.Id);
            AddNavigatorChange(logicalKey, change);
            // The owning project node, or the 'shared' node for shared code, receives the same
            // flags.
            AddProjectChange(ownerProject, change);
            changedLogicalItems.Add(logicalKey);
            AddLogicalGroup(
                logicalKey,
                GitLogicalItemKind.Source,
                source.Name,
                ownerProject?.Name ?? "Shared",
                change,
                SourcePathsForGroup(currentCodePath, currentMetadataPath,
                    source.Layout is null ? null : currentLayoutPath, priorSource));
            // Recorded under the source id together with the current and committed code paths and
            // the line diff. The deletion pass below relies on this entry to skip the source.
            sourceChanges[source.Id] = new GitSourceChange(
                source.Id,
                ownerProject?.Id,
                currentCodePath,
                priorSource?.CodePath,
                change,
                lineDiff);
        }

        foreach (var project in solution.Projects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var projectDirectory = pathMap.GetProjectRoot(project);
            var projectMetadataPath = ToRepo(Path.Combine(projectDirectory, "project.json"));
            // The indexer relies on ProjectTextContentsAsync projecting project.json for every
            // project in solution.Projects.
            var projectMetadata = projectedText[projectMetadataPath];
            currentManagedPaths.Add(projectMetadataPath);

            baseline.ProjectsById.TryGetValue(project.Id, out var priorProject);

            var projectChange = GitLogicalChangeKind.None;
            // A project with no committed id is Added only when nothing exists at its metadata
            // path. A committed project.json at that path whose id could not be recovered leaves
            // the project unflagged.
            if (priorProject is null)
            {
                if (!headFiles.ContainsKey(projectMetadataPath))
                    projectChange |= GitLogicalChangeKind.Added;
            }
            else
            {
                // A moved project root counts as Renamed. Content is compared against the
                // committed metadata blob, hashed under the current path's projected entry.
                if (!PathEquals(priorProject.MetadataPath, projectMetadataPath))
                    projectChange |= GitLogicalChangeKind.Renamed;
                if (!ContentEquals(priorProject.MetadataPath, projectMetadata, projectMetadataPath))
                    projectChange |= GitLogicalChangeKind.Modified;
            }

            if (projectChange != GitLogicalChangeKind.None)
            {
                var projectKey = GitLogicalItemKey.Project(project.Id);
                AddNavigatorChange(projectKey, projectChange);
                changedLogicalItems.Add(projectKey);
                AddLogicalGroup(
                    projectKey,
                    GitLogicalItemKind.ProjectSettings,
                    project.Name + " settings",
                    "Project",
                    projectChange,
                    priorProject is null
                        ? [projectMetadataPath]
                        : [projectMetadataPath, priorProject.MetadataPath]);
            }

            foreach (var theme in project.Themes)
                AddThemeChange(theme, project);

            // Icons, the installer background and string tables are compared under the project's
            // own logical key rather than as separate items.
            AddProjectMetadataChanges(project, projectDirectory);

            // Image variants resolve under the project's Assets/Images directory and resources
            // under Resources/Files; both helpers also update the asset or resource root node.
            foreach (var asset in project.ImageAssets)
                AddImageChange(asset, project, Path.Combine(projectDirectory,
                    "Assets",
                    "Images"));
            foreach (var resource in project.ResourceFiles)
                AddResourceChange(resource, project, Path.Combine(projectDirectory,
                    "Resources",
                    "Files"));
        }

        // Shared assets and resources use the shared root and a null project, so their changes
        // roll up to the 'shared' navigator node.
        foreach (var asset in solution.SharedImageAssets)
        {
            AddImageChange(asset, null, Path.Combine(pathMap.SharedRoot,
                "Assets",
                "Images"));
        }
        foreach (var resource in solution.SharedResourceFiles)
        {
            AddResourceChange(resource, null, Path.Combine(pathMap.SharedRoot,
                "Resources",
                "Files"));
        }

        // Ids of projects still in the solution. Baseline sources and projects are checked against
        // this set to find deletions.
        var currentProjectIds = solution.Projects
            .Select(project => project.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var source in baseline.SourcesById.Values.ToList())
        {
            // Sources already classified above still exist and are not deletions.
            if (sourceChanges.ContainsKey(source.Id)) continue;
            // Sources of a committed project that is gone are left to that project's deletion
            // group and get no row of their own.
            if (source.ProjectId is not null && !currentProjectIds.Contains(source.ProjectId)) continue;
            // Presence is checked across shared code and every project. A current source that was
            // skipped above without a sourceChanges entry is therefore not reported as deleted.
            var stillExists = EnumerateSources(solution).Any(current =>
                current.Source.Id.Equals(source.Id, StringComparison.OrdinalIgnoreCase));
            if (stillExists) continue;

            var logicalKey = GitLogicalItemKey.Source(source.Id);
            changedLogicalItems.Add(logicalKey);
            // The deleted source has no navigator node of its own, so its owner, the project or
            // 'shared', is marked Deleted. The group keeps only the committed source's paths.
            AddNavigatorChange(
                source.ProjectId is null ? "shared" : GitLogicalItemKey.Project(source.ProjectId),
                GitLogicalChangeKind.Deleted);
            AddLogicalGroup(
                logicalKey,
                GitLogicalItemKind.Source,
                source.Name,
                source.ProjectId is null
                    ? "Shared"
                    : baseline.ProjectsById.TryGetValue(source.ProjectId, out var sourceProject)
                        ? sourceProject.Name
                        : "Project",
                GitLogicalChangeKind.Deleted,
                SourcePathsForGroup(null, null, null, source));
        }

        // Committed root paths of deleted projects. The fallback loop uses them to avoid per-file
        // orphan rows inside those roots.
        var deletedProjectPaths = new HashSet<string>(pathComparer);
        foreach (var deletedProject in baseline.ProjectsById.Values
                     .Where(project => !currentProjectIds.Contains(project.Id)))
        {
            var projectKey = GitLogicalItemKey.Project(deletedProject.Id);
            deletedProjectPaths.Add(deletedProject.RootPath);
            // Each deleted project is reported at most once; a key already in changedLogicalItems
            // is skipped.
            if (!changedLogicalItems.Add(projectKey)) continue;

            // A deleted project marks the solution node, since the project has no current
            // navigator node.
            AddNavigatorChange(
                "solution",
                GitLogicalChangeKind.Deleted);
            AddLogicalGroup(
                projectKey,
                GitLogicalItemKind.ProjectSettings,
                deletedProject.Name,
                "Deleted project",
                GitLogicalChangeKind.Deleted,
                treeResult.Files
                    .Where(file => IsDescendant(file.RepositoryPath, deletedProject.RootPath))
                    .Select(file => file.RepositoryPath));
        }

        // Any managed copy with a stable committed baseline has already been
        // classified above: its deletion and its rename source are one
        // logical row. This fallback covers committed paths whose
        // relocatable ID could not be recovered.
        foreach (var headFile in treeResult.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Paths covered by the current solution, or by any committed source or project
            // identity, were classified earlier and are skipped here.
            if (currentManagedPaths.Contains(headFile.RepositoryPath)
                || baseline.SourcesById.Values.Any(source =>
                    PathEquals(source.CodePath, headFile.RepositoryPath)
                    || PathEquals(source.MetadataPath, headFile.RepositoryPath)
                    || OptionalPathEquals(source.LayoutPath, headFile.RepositoryPath))
                || baseline.ProjectsById.Values.Any(project =>
                    PathEquals(project.MetadataPath, headFile.RepositoryPath)))
                continue;

            // A committed plugin lock or archive path that nothing current accounts for becomes a
            // solution-settings deletion. It also sets pluginChanged, so the plugin group is
            // rebuilt below.
            if (pluginPaths.Contains(headFile.RepositoryPath))
            {
                pluginChanged = true;
                AddNavigatorChange(
                    "solution",
                    GitLogicalChangeKind.Deleted);
                AddLogicalGroup(
                    "solution",
                    GitLogicalItemKind.SolutionSettings,
                    solution.Name + " solution settings",
                    "Solution",
                    GitLogicalChangeKind.Deleted,
                    [headFile.RepositoryPath]);
            }
            else if (!IsDescendant(headFile.RepositoryPath, packagesRepositoryPath)
                && IsManagedLogicalContent(headFile.RepositoryPath, manifestRepositoryPath, gitIgnoreRepositoryPath)
                && !deletedProjectPaths.Any(root =>
                    IsDescendant(headFile.RepositoryPath, root)))
            {
                // Other leftovers must lie outside Packages/, be the manifest, the .gitignore or
                // under Shared/ or Projects/, and lie outside every deleted project root. The
                // deepest enclosing committed project root becomes the owner.
                var ownerId = FindProjectOwner(baseline, headFile.RepositoryPath);
                // Orphan rows use a per-path key, so each leftover path is reported once even
                // though no id could be recovered for it.
                var orphanKey = "deleted-path:" + headFile.RepositoryPath;
                if (changedLogicalItems.Add(orphanKey))
                {
                    AddNavigatorChange(
                        ownerId is null ? "shared" : GitLogicalItemKey.Project(ownerId),
                        GitLogicalChangeKind.Deleted);
                    AddDeletedLogicalPath(headFile.RepositoryPath, ownerId);
                }
            }
        }

        if (pluginChanged)
        {
            // The solution node's flags already exist here, because pluginChanged is only set
            // after 'solution' was written. Merging adds every plugin path, changed or not, to the
            // existing 'solution' group.
            AddLogicalGroup(
                "solution",
                GitLogicalItemKind.SolutionSettings,
                solution.Name + " solution settings",
                "Solution",
                navigatorChanges["solution"],
                pluginPaths);
        }

        // The solution node finally becomes the OR of every navigator entry, its own included, so
        // it reflects a change anywhere. With no entries at all, it is never created.
        if (navigatorChanges.Count > 0)
            AddNavigatorChange("solution", Aggregate(navigatorChanges.Values));

        // Groups are ordered by item kind, then by scope and display name compared
        // case-insensitively. Paths inside each group are sorted by the platform comparer.
        var changedLogicalGroups = logicalGroups.Values
            .Select(group => group.Build(pathComparer))
            .OrderBy(group => group.ItemKind)
            .ThenBy(group => group.ScopeDescription, StringComparer.OrdinalIgnoreCase)
            .ThenBy(group => group.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new GitChangeSnapshot(
            true,
            repositoryState.HeadObjectId,
            sourceChanges,
            navigatorChanges,
            changedLogicalGroups,
            logicalGroups.Count,
            null);

        // The first call for a key fixes its kind, display name and scope. Later calls only OR in
        // flags and add paths, dropping null or blank ones, so call order decides which display
        // name a shared key shows.
        void AddLogicalGroup(
            string key,
            GitLogicalItemKind itemKind,
            string displayName,
            string scopeDescription,
            GitLogicalChangeKind change,
            IEnumerable<string> repositoryPaths)
        {
            if (!logicalGroups.TryGetValue(key, out var group))
            {
                group = new LogicalGroupBuilder(
                    key,
                    itemKind,
                    displayName,
                    scopeDescription,
                    pathComparer);
                logicalGroups[key] = group;
            }

            group.ChangeKind |= change;
            foreach (var path in repositoryPaths)
            {
                if (!string.IsNullOrWhiteSpace(path))
                    group.RepositoryPaths.Add(path);
            }
        }

        // Records the path as managed before comparing, so unchanged files are also kept out of
        // the deletion fallback. Returns true only when a change was reported. Added versus
        // Modified depends solely on whether HEAD has this exact path.
        bool AddContentChange(
            string logicalKey,
            string repositoryPath,
            byte[] content,
            GitLogicalItemKind itemKind,
            string displayName,
            string scopeDescription)
        {
            currentManagedPaths.Add(repositoryPath);
            if (ContentEquals(repositoryPath, content)) return false;
            var change = headFiles.ContainsKey(repositoryPath)
                ? GitLogicalChangeKind.Modified
                : GitLogicalChangeKind.Added;
            AddNavigatorChange(logicalKey, change);
            changedLogicalItems.Add(logicalKey);
            AddLogicalGroup(logicalKey, itemKind, displayName, scopeDescription,
                change, [repositoryPath]);
            return true;
        }

        // Returns false whenever HEAD has no blob at repositoryPath. currentPath lets a relocated
        // item be hashed under its new projected path while it is compared against its old
        // committed blob.
        bool ContentEquals(
            string repositoryPath,
            byte[] content,
            string? currentPath = null)
        {
            if (!headFiles.TryGetValue(repositoryPath, out var headFile)) return false;
            // Paths outside the projected text (image variants, resources, icons, installer
            // background, plugin archives) are hashed locally. The committed id's length is passed
            // to that computation.
            var actual = textHashes.ObjectIds.TryGetValue(currentPath ?? repositoryPath, out var hash)
                ? hash
                : GitBlobObjectId.Compute(content, headFile.ObjectId.Length, cancellationToken);
            // Ids compare case-insensitively, so a difference only in hex casing does not count as
            // a change.
            return actual.Equals(headFile.ObjectId, StringComparison.OrdinalIgnoreCase);
        }

        // The committed location is the committed project root plus Themes/ and the theme's file
        // name, so a moved project shows up as a theme rename. For a project with no committed
        // identity, the current path is used for both sides.
        void AddThemeChange(AppThemes.AppThemeDefinition theme, TelsarenProject project)
        {
            var currentRepositoryPath = ToRepo(
                pathMap.GetThemePath(project, theme));
            var committedRepositoryPath = baseline.ProjectsById.TryGetValue(
                project.Id, out var committedProject)
                ? CombineRepositoryPath(
                    committedProject.RootPath,
                    "Themes/"
                    + AppThemeStorage.FileName(theme))
                : currentRepositoryPath;
            currentManagedPaths.Add(currentRepositoryPath);
            currentManagedPaths.Add(committedRepositoryPath);
            var currentContent = AppThemes.ThemeCompiler.Serialize(theme);
            var themeChange = GitLogicalChangeKind.None;
            // Added when HEAD has nothing at the committed path. Otherwise Renamed and Modified
            // are independent flags that may combine.
            if (!headFiles.ContainsKey(committedRepositoryPath))
            {
                themeChange = GitLogicalChangeKind.Added;
            }
            else
            {
                if (!PathEquals(currentRepositoryPath, committedRepositoryPath))
                    themeChange |= GitLogicalChangeKind.Renamed;
                if (!ContentEquals(committedRepositoryPath, currentContent, currentRepositoryPath))
                    themeChange |= GitLogicalChangeKind.Modified;
            }
            if (themeChange == GitLogicalChangeKind.None) return;
            var key = GitLogicalItemKey.Theme(project.Id, theme.Id);
            AddNavigatorChange(key, themeChange);
            // Theme changes propagate to the project's theme root node and to the project node.
            AddNavigatorChange(GitLogicalItemKey.ThemeRoot(project.Id), themeChange);
            AddProjectChange(project, themeChange);
            changedLogicalItems.Add(key);
            AddLogicalGroup(
                key,
                GitLogicalItemKind.Theme,
                theme.Name,
                project.Name,
                themeChange,
                [currentRepositoryPath, committedRepositoryPath]);
        }

        // Each variant is compared as its own file under the image's key. Only if at least one
        // variant changed is the group extended with every variant path, and the accumulated flags
        // then propagate to the asset root and the project.
        void AddImageChange(ImageAsset asset, TelsarenProject? project,
            string imagesRoot)
        {
            var projectId = GitLogicalItemKey.OwnerId(project);
            var key = GitLogicalItemKey.Image(projectId, asset.LogicalPath);
            var paths = new List<string>();
            foreach (var variant in asset.Variants)
            {
                // Variant paths are normalised and converted to platform separators before ToRepo
                // turns them back into forward slashes.
                var relative = ImageAssetPathHelper.NormalizeRelativePath(variant.RelativePath);
                var fullPath = Path.Combine(
                    imagesRoot,
                    relative.Replace('/', Path.DirectorySeparatorChar));
                var repositoryPath = ToRepo(fullPath);
                paths.Add(repositoryPath);
                AddContentChange(
                    key,
                    repositoryPath,
                    variant.Data,
                    GitLogicalItemKind.ImageAsset,
                    asset.LogicalPath,
                    project?.Name ?? "Shared");
            }
            if (!changedLogicalItems.Contains(key)) return;
            AddLogicalGroup(
                key,
                GitLogicalItemKind.ImageAsset,
                asset.LogicalPath,
                project?.Name ?? "Shared",
                navigatorChanges[key],
                paths);
            AddNavigatorChange(GitLogicalItemKey.AssetRoot(projectId), navigatorChanges[key]);
            AddProjectChange(project, navigatorChanges[key]);
        }

        // A resource is a single file, so the group that AddContentChange creates is enough; only
        // the resource root and project nodes are added here.
        void AddResourceChange(ProjectResourceFile resource,
            TelsarenProject? project, string resourcesRoot)
        {
            var projectId = GitLogicalItemKey.OwnerId(project);
            var key = GitLogicalItemKey.Resource(projectId, resource.RelativePath);
            var relative = ProjectResourcePathHelper.NormalizeRelativePath(
                resource.RelativePath);
            var fullPath = Path.Combine(
                resourcesRoot,
                relative.Replace('/', Path.DirectorySeparatorChar));
            var repositoryPath = ToRepo(fullPath);
            AddContentChange(
                key,
                repositoryPath,
                resource.Data,
                GitLogicalItemKind.Resource,
                resource.RelativePath,
                project?.Name ?? "Shared");
            if (!changedLogicalItems.Contains(key)) return;
            AddNavigatorChange(
                GitLogicalItemKey.ResourceRoot(projectId),
                navigatorChanges[key]);
            AddProjectChange(project, navigatorChanges[key]);
        }

        void AddProjectMetadataChanges(TelsarenProject project, string projectRoot)
        {
            var projectKey = GitLogicalItemKey.Project(project.Id);

            // Icons and DMG backgrounds are project settings, not reusable asset
            // records. Add each file that the next save will write.
            if (project.AppIconData is not null)
            {
                AddContentChange(
                    projectKey,
                    ToRepo(Path.Combine(
                        projectRoot,
                        "Assets",
                        "AppIcon.png")),
                    project.AppIconData,
                    GitLogicalItemKind.ProjectSettings,
                    project.Name + " settings",
                    "Project");
            }
            // One PNG per representation, named after its size; a size of 256 maps to
            // Assets/AppIcons/256.png.
            foreach (var (size, data) in project.AppIcons.Representations)
            {
                AddContentChange(
                    projectKey,
                    ToRepo(Path.Combine(
                        projectRoot,
                        "Assets",
                        "AppIcons",
                        $"{size}.png")),
                    data,
                    GitLogicalItemKind.ProjectSettings,
                    project.Name + " settings",
                    "Project");
            }
            // The installer background is compared only when both the data and a configured file
            // name exist. Only the file-name part of the configured value is used.
            if (project.MacDmgBackgroundData is not null
                && !string.IsNullOrWhiteSpace(project.Metadata.Installer.MacDmgBackground))
            {
                AddContentChange(
                    projectKey,
                    ToRepo(Path.Combine(
                        projectRoot,
                        "Assets",
                        "Installer",
                        Path.GetFileName(project.Metadata.Installer.MacDmgBackground))),
                    project.MacDmgBackgroundData,
                    GitLogicalItemKind.ProjectSettings,
                    project.Name + " settings",
                    "Project");
            }
            // This locale filter must match the one in ProjectTextContentsAsync, because the
            // indexer below expects a projected entry for every table visited. Locales are
            // trimmed, so ' en ' maps to en.json.
            foreach (var table in project.LocalisedStrings.Where(table =>
                !string.IsNullOrWhiteSpace(table.Locale)))
            {
                var fullPath = Path.Combine(
                    projectRoot,
                    "Resources",
                    "Strings",
                    table.Locale.Trim() + ".json");
                var repositoryPath = ToRepo(fullPath);
                AddContentChange(
                    projectKey,
                    repositoryPath,
                    projectedText[repositoryPath],
                    GitLogicalItemKind.ProjectSettings,
                    project.Name + " settings",
                    "Project");
            }
        }

        void AddProjectChange(TelsarenProject? project, GitLogicalChangeKind change)
        {
            AddNavigatorChange(
            project is null ? "shared" : GitLogicalItemKey.Project(project.Id),
                change);
        }

        // Merges with OR; a key not yet present starts from the enum's default value.
        void AddNavigatorChange(
            string key,
            GitLogicalChangeKind change)
        {
            navigatorChanges.TryGetValue(key, out var existing);
            navigatorChanges[key] = existing | change;
        }

        // Routes an orphan HEAD path to the most specific group its shape allows. The order is:
        // solution files, parseable image variants, resource files, theme files of the owner
        // project, other project files, and finally solution settings.
        void AddDeletedLogicalPath(string repositoryPath, string? ownerId)
        {
            if (PathEquals(repositoryPath, manifestRepositoryPath)
                || PathEquals(repositoryPath, gitIgnoreRepositoryPath))
            {
                AddLogicalGroup(
                    "solution",
                    GitLogicalItemKind.SolutionSettings,
                    solution.Name + " solution settings",
                    "Solution",
                    GitLogicalChangeKind.Deleted,
                    [repositoryPath]);
                return;
            }

            // The scope shows the committed owner project's name, or "Shared" when there is no
            // owner or no committed project for it.
            var scope = ownerId is not null && baseline.ProjectsById.TryGetValue(
                ownerId, out var ownerProject) ? ownerProject.Name : "Shared";
            // Only paths that parse as an image variant go under an image key. Other files under
            // Assets/Images fall through to the later checks.
            if (TryGetRelativeContentPath(
                    repositoryPath,
                    "Assets/Images",
                    out var imagePath)
                && ImageAssetPathHelper.TryParseVariantRelativePath(
                    imagePath, out var logicalPath, out _))
            {
                AddLogicalGroup(
                    GitLogicalItemKey.Image(ownerId ?? "shared", logicalPath),
                    GitLogicalItemKind.ImageAsset,
                    logicalPath,
                    scope,
                    GitLogicalChangeKind.Deleted,
                    [repositoryPath]);
                return;
            }

            // Anything under Resources/Files becomes a resource row keyed by the path relative to
            // that folder.
            if (TryGetRelativeContentPath(
                    repositoryPath,
                    "Resources/Files",
                    out var logicalResourcePath))
            {
                AddLogicalGroup(
                    GitLogicalItemKey.Resource(ownerId ?? "shared", logicalResourcePath),
                    GitLogicalItemKind.Resource,
                    logicalResourcePath,
                    scope,
                    GitLogicalChangeKind.Deleted,
                    [repositoryPath]);
                return;
            }

            // A theme file must sit directly in the committed owner's Themes folder and pass
            // AppThemeStorage.IsOwnedPath. Its stable id is the file name without extension, and
            // it also marks the theme root node.
            if (ownerId is not null
                && baseline.ProjectsById.TryGetValue(ownerId, out var project)
                && PathEquals(
                    repositoryPath,
                    CombineRepositoryPath(
                        project.RootPath,
                        "Themes/" + Path.GetFileName(repositoryPath)))
                && AppThemeStorage.IsOwnedPath(
                    "Themes/" + Path.GetFileName(repositoryPath)))
            {
                var stableId = Path.GetFileNameWithoutExtension(repositoryPath);
                var key = GitLogicalItemKey.Theme(ownerId, stableId);
                AddNavigatorChange(key, GitLogicalChangeKind.Deleted);
                AddNavigatorChange(
                    GitLogicalItemKey.ThemeRoot(ownerId),
                    GitLogicalChangeKind.Deleted);
                AddLogicalGroup(
                    key,
                    GitLogicalItemKind.Theme,
                    stableId,
                    scope,
                    GitLogicalChangeKind.Deleted,
                    [repositoryPath]);
                return;
            }

            // Other files inside a committed project are project-settings deletions. Files with no
            // owner go to the solution group.
            if (ownerId is not null)
            {
                AddLogicalGroup(
                    GitLogicalItemKey.Project(ownerId),
                    GitLogicalItemKind.ProjectSettings,
                    scope + " settings",
                    "Project",
                    GitLogicalChangeKind.Deleted,
                    [repositoryPath]);
                return;
            }

            AddLogicalGroup(
                "solution",
                GitLogicalItemKind.SolutionSettings,
                solution.Name + " solution settings",
                "Solution",
                GitLogicalChangeKind.Deleted,
                [repositoryPath]);
        }
    }

    /// <summary>
    /// Also clears the HEAD id, so the next calculation treats any HEAD as new. Every cache access
    /// takes the same lock, so this cannot interleave with a lookup or store.
    /// </summary>
    public void InvalidateCaches()
    {
        lock (_cacheLock)
        {
            _cachedHeadObjectId = null;
            _cachedHeadTreeKey = null;
            _cachedHeadTree = null;
            _headTextByObjectId.Clear();
        }
    }

    /// <summary>
    /// Any difference in root, commit or pathspec list misses the cache. The lock is released
    /// during the fetch. Failed reads are returned but never cached, so the next call retries.
    /// </summary>
    private async Task<GitHeadTreeResult> GetHeadTreeCachedAsync(
        GitRepositoryState repositoryState,
        IReadOnlyList<string> pathspecs,
        CancellationToken cancellationToken)
    {
        var key = string.Join(
            '\0',
            new[] { repositoryState.RepositoryRoot ?? "", repositoryState.HeadObjectId ?? "" }
                .Concat(pathspecs));
        lock (_cacheLock)
        {
            if (string.Equals(_cachedHeadTreeKey, key, StringComparison.Ordinal)
                && _cachedHeadTree is not null)
            {
                return _cachedHeadTree;
            }
        }

        var result = await _repositoryService.GetHeadFilesAsync(
            repositoryState, pathspecs, cancellationToken);
        if (result.Succeeded)
        {
            lock (_cacheLock)
            {
                _cachedHeadTreeKey = key;
                _cachedHeadTree = result;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds committed identities in two passes. project.json files come first, because each
    /// source's owner is the deepest project root enclosing its metadata. Unreadable, blank or
    /// malformed files, and ones without an id, are skipped rather than failing the snapshot. A
    /// later file with a duplicate id replaces an earlier one.
    /// </summary>
    private async Task<BaselineIdentity> ReadBaselineIdentityAsync(
        GitRepositoryState repositoryState,
        IReadOnlyList<GitHeadFileEntry> files,
        CancellationToken cancellationToken)
    {
        var projectsByRoot = new Dictionary<string, string>(GetPathComparer());
        var projectsById = new Dictionary<string, BaselineProject>(StringComparer.OrdinalIgnoreCase);
        // The leading slash in the suffix means a project.json directly at the repository root,
        // with no directory, is not treated as a project.
        foreach (var projectFile in files.Where(file =>
            file.RepositoryPath.EndsWith(
                "/project.json",
                StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = await ReadTextCachedAsync(repositoryState, projectFile.ObjectId, cancellationToken);
            if (!text.Succeeded || string.IsNullOrWhiteSpace(text.Text)) continue;

            try
            {
                var project = JsonSerializer.Deserialize<PackageProjectDto>(
                    text.Text, SolutionPackageFormat.JsonOptions);
                if (project is null || string.IsNullOrWhiteSpace(project.Id)) continue;

                // 'App/Projects/P/project.json' gives the root 'App/Projects/P'.
                var rootPath = GetParentRepositoryPath(projectFile.RepositoryPath);
                projectsByRoot[rootPath] = project.Id;
                projectsById[project.Id] = new BaselineProject(
                    project.Id,
                    project.Name,
                    rootPath,
                    projectFile.RepositoryPath);
            }
            catch (JsonException) { }
        }

        var sourcesById = new Dictionary<string, BaselineSource>(StringComparer.OrdinalIgnoreCase);
        foreach (var headFile in files.Where(file => file.RepositoryPath.EndsWith(
            ".source.json",
            StringComparison.OrdinalIgnoreCase)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var text = await ReadTextCachedAsync(repositoryState, headFile.ObjectId, cancellationToken);
            if (!text.Succeeded || string.IsNullOrWhiteSpace(text.Text)) continue;

            try
            {
                var metadata = JsonSerializer.Deserialize<PackageSourceDto>(
                    text.Text, SolutionPackageFormat.JsonOptions);
                if (metadata is null || string.IsNullOrWhiteSpace(metadata.Id)
                    || string.IsNullOrWhiteSpace(metadata.CodeFile)) continue;

                var metadataDirectory = GetParentRepositoryPath(headFile.RepositoryPath);
                var projectId = FindProjectOwner(projectsByRoot, headFile.RepositoryPath);
                // Code and layout file names are relative to the metadata directory. Metadata
                // 'Shared/Sources/A.source.json' naming 'A.cs' gives the code path
                // 'Shared/Sources/A.cs'. A blank LayoutFile yields a null LayoutPath.
                sourcesById[metadata.Id] = new BaselineSource(
                    metadata.Id,
                    metadata.Name,
                    projectId,
                    CombineRepositoryPath(metadataDirectory, metadata.CodeFile),
                    headFile.RepositoryPath,
                    string.IsNullOrWhiteSpace(metadata.LayoutFile)
                        ? null
                        : CombineRepositoryPath(metadataDirectory, metadata.LayoutFile));
            }
            catch (JsonException) { }
        }

        return new BaselineIdentity(projectsByRoot, projectsById, sourcesById);
    }

    /// <summary>
    /// Only successful reads with non-null text are cached. Failures pass through uncached, so a
    /// later call asks the service again.
    /// </summary>
    private async Task<GitHeadTextResult> ReadTextCachedAsync(
        GitRepositoryState repositoryState,
        string objectId,
        CancellationToken cancellationToken)
    {
        lock (_cacheLock)
        {
            if (_headTextByObjectId.TryGetValue(objectId, out var text))
                return new GitHeadTextResult(true, text, null);
        }

        var result = await _repositoryService.ReadHeadTextAsync(
            repositoryState, objectId, cancellationToken);
        if (result.Succeeded && result.Text is not null)
        {
            lock (_cacheLock)
                _headTextByObjectId[objectId] = result.Text;
        }

        return result;
    }

    /// <summary>
    /// Drops the tree and text caches only when the HEAD id actually changed, compared
    /// case-insensitively. A repeat call with the same HEAD keeps them.
    /// </summary>
    private void EnsureCacheHead(string headObjectId)
    {
        lock (_cacheLock)
        {
            if (string.Equals(_cachedHeadObjectId, headObjectId, StringComparison.OrdinalIgnoreCase))
                return;

            _cachedHeadObjectId = headObjectId;
            _cachedHeadTreeKey = null;
            _cachedHeadTree = null;
            _headTextByObjectId.Clear();
        }
    }

    /// <summary>
    /// Shared code first, with a null owner, then each project's sources with that project as
    /// owner. Both the projection and the classification use this one order and placement.
    /// </summary>
    private static IEnumerable<(SourceFile Source, TelsarenProject? OwnerProject)> EnumerateSources(
        TelsarenSolution solution)
    {
        foreach (var source in solution.SharedCode)
            yield return (source, null);

        foreach (var project in solution.Projects)
            foreach (var source in project.Sources)
                yield return (source, project);
    }

    private static string? FindProjectOwner(
        BaselineIdentity baseline,
        string repositoryPath)
    {
        return FindProjectOwner(baseline.ProjectsByRoot, repositoryPath);
    }

    /// <summary>
    /// Picks the longest enclosing root. With roots 'P' and 'P/Sub', a file 'P/Sub/x' belongs to
    /// 'P/Sub'. Returns null when no root encloses the path.
    /// </summary>
    private static string? FindProjectOwner(
        IReadOnlyDictionary<string, string> projectsByRoot,
        string repositoryPath)
    {
        return projectsByRoot
            .Where(pair => IsDescendant(repositoryPath, pair.Key))
            .OrderByDescending(pair => pair.Key.Length)
            .Select(pair => pair.Value)
            .FirstOrDefault();
    }

    /// <summary>
    /// ORs all flags together; an empty sequence gives None.
    /// </summary>
    private static GitLogicalChangeKind Aggregate(
        IEnumerable<GitLogicalChangeKind> changes)
    {
        var result = GitLogicalChangeKind.None;
        foreach (var change in changes) result |= change;
        return result;
    }

    /// <summary>
    /// Mutable accumulator behind AddLogicalGroup. Identity fields are fixed at construction, while
    /// ChangeKind and the path set grow with each merge.
    /// </summary>
    private sealed class LogicalGroupBuilder
    {
        public LogicalGroupBuilder(
            string key,
            GitLogicalItemKind itemKind,
            string displayName,
            string scopeDescription,
            IEqualityComparer<string> pathComparer)
        {
            Key = key;
            ItemKind = itemKind;
            DisplayName = displayName;
            ScopeDescription = scopeDescription;
            RepositoryPaths = new HashSet<string>(pathComparer);
        }

        public string Key { get; }
        public GitLogicalItemKind ItemKind { get; }
        public string DisplayName { get; }
        public string ScopeDescription { get; }
        public GitLogicalChangeKind ChangeKind { get; set; }
        public HashSet<string> RepositoryPaths { get; }

        /// <summary>
        /// Sorts paths with the same platform comparer the set uses for equality.
        /// </summary>
        public GitLogicalChangeGroup Build(IComparer<string> pathOrder)
        {
            return new GitLogicalChangeGroup(
                Key,
                ItemKind,
                DisplayName,
                ScopeDescription,
                ChangeKind,
                RepositoryPaths.OrderBy(path => path, pathOrder).ToArray());
        }
    }

    /// <summary>
    /// All paths are repository paths. ProjectId is null when no committed project root encloses
    /// the metadata file.
    /// </summary>
    private sealed record BaselineSource(
        string Id,
        string Name,
        string? ProjectId,
        string CodePath,
        string MetadataPath,
        string? LayoutPath);

    private sealed record BaselineProject(
        string Id,
        string Name,
        string RootPath,
        string MetadataPath);

    /// <summary>
    /// Committed identity read from HEAD: project root to project id, plus projects and sources by
    /// id, all excluding Packages/.
    /// </summary>
    private sealed record BaselineIdentity(
        IReadOnlyDictionary<string, string> ProjectsByRoot,
        IReadOnlyDictionary<string, BaselineProject> ProjectsById,
        IReadOnlyDictionary<string, BaselineSource> SourcesById);

    /// <summary>
    /// Substring checks accept Shared/ or Projects/ at any depth, so both 'App/Projects/P/x' and
    /// 'Shared/y' count as managed.
    /// </summary>
    private static bool IsManagedLogicalContent(
        string repositoryPath,
        string manifestRepositoryPath,
        string gitIgnoreRepositoryPath)
    {
        return PathEquals(repositoryPath, manifestRepositoryPath)
            || PathEquals(repositoryPath, gitIgnoreRepositoryPath)
            || repositoryPath.Contains("/Shared/", StringComparison.OrdinalIgnoreCase)
            || repositoryPath.Contains("/Projects/", StringComparison.OrdinalIgnoreCase)
            || repositoryPath.StartsWith("Shared/", StringComparison.OrdinalIgnoreCase)
            || repositoryPath.StartsWith("Projects/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Searches for the root as an inner segment first, then as a leading prefix.
    /// 'App/Projects/P/Resources/Files/a/b.txt' with 'Resources/Files' gives 'a/b.txt'. A path
    /// ending right after the root gives an empty result and returns false.
    /// </summary>
    private static bool TryGetRelativeContentPath(
        string repositoryPath,
        string contentRoot,
        out string relativePath)
    {
        var normalizedRoot = contentRoot.Replace('\\', '/').Trim('/');
        var marker = "/" + normalizedRoot + "/";
        var markerIndex = repositoryPath.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            relativePath = repositoryPath[(markerIndex + marker.Length)..];
            return !string.IsNullOrWhiteSpace(relativePath);
        }

        var leadingMarker = normalizedRoot + "/";
        if (repositoryPath.StartsWith(leadingMarker, StringComparison.OrdinalIgnoreCase))
        {
            relativePath = repositoryPath[leadingMarker.Length..];
            return !string.IsNullOrWhiteSpace(relativePath);
        }

        relativePath = "";
        return false;
    }

    /// <summary>
    /// Example: package root '/r/App', prefix 'App\' and full path '/r/App/Shared/x.cs' give the
    /// relative path 'Shared/x.cs' and the result 'App/Shared/x.cs'. A full path '/r/Other' gives
    /// '../Other' and throws.
    /// </summary>
    private static string ToPackageRepositoryPath(
        string packageRoot,
        string solutionPrefix,
        string fullPath)
    {
        var relativePath = Path.GetRelativePath(Path.GetFullPath(packageRoot), Path.GetFullPath(fullPath));
        // '.' means the path is the package root itself. It is rejected like results that climb
        // out with '..' or come back rooted, as for a path on another drive.
        if (relativePath == "."
            || Path.IsPathRooted(relativePath)
            || relativePath.Equals("..", StringComparison.Ordinal)
            || relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || relativePath.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The solution package path '{Path.GetFullPath(fullPath)}' is outside "
                + $"the package root '{Path.GetFullPath(packageRoot)}'.");
        }

        var suffix = relativePath.Replace('\\', '/');
        var prefix = solutionPrefix.Replace('\\', '/').Trim('/');
        return string.IsNullOrEmpty(prefix)
            ? suffix
            : prefix + "/" + suffix;
    }

    /// <summary>
    /// 'a/b/c.json' gives 'a/b'; a path without a slash gives an empty string.
    /// </summary>
    private static string GetParentRepositoryPath(string path)
    {
        var separatorIndex = path.LastIndexOf('/');
        return separatorIndex >= 0 ? path[..separatorIndex] : "";
    }

    /// <summary>
    /// Backslashes become slashes and outer slashes are trimmed. An empty directory returns just
    /// the normalised name, so ("", "\x/") gives "x".
    /// </summary>
    private static string CombineRepositoryPath(string directory, string fileName)
    {
        var normalizedFileName = fileName.Replace('\\', '/').Trim('/');
        return string.IsNullOrEmpty(directory)
            ? normalizedFileName
            : directory + "/" + normalizedFileName;
    }

    /// <summary>
    /// Case-insensitive on Windows and macOS, ordinal elsewhere. Every path set, path lookup and
    /// path comparison in this class goes through this choice.
    /// </summary>
    private static StringComparer GetPathComparer()
        => OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    private static bool PathEquals(string left, string right)
        => GetPathComparer().Equals(left, right);

    /// <summary>
    /// Two nulls are equal; a null against a non-null value is not.
    /// </summary>
    private static bool OptionalPathEquals(string? left, string? right)
        => left is not null && right is not null ? PathEquals(left, right) : left == right;

    /// <summary>
    /// Requires a slash after the root, so 'Projects/P2/x' is not a descendant of 'Projects/P',
    /// while the root itself is.
    /// </summary>
    private static bool IsDescendant(string path, string root)
        => PathEquals(path, root)
            || path.StartsWith(
                root + "/",
                OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal);

    /// <summary>
    /// Produces the bytes a save would write for every text file, keyed by repository path with
    /// ordinal comparison, so lookups must use the exact strings ToRepo returns. Binary content is
    /// left out and hashed separately by ContentEquals.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, byte[]>> ProjectTextContentsAsync(
        TelsarenSolution solution,
        SolutionPackagePathMap pathMap,
        Func<string, string> repositoryPath,
        CancellationToken cancellationToken)
    {
        var contents = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        void Add(string fullPath, string text)
            => contents[repositoryPath(fullPath)] = Encoding.UTF8.GetBytes(text);

        Add(pathMap.ManifestPath,
            SolutionPackageWriter.SerializeJson(
                SolutionPackageWriter.CreateSolutionManifest(solution, pathMap)));
        // The .gitignore is not generated; its current bytes on disk are used as they are.
        if (File.Exists(pathMap.GitIgnorePath))
            contents[repositoryPath(pathMap.GitIgnorePath)] =
                await File.ReadAllBytesAsync(pathMap.GitIgnorePath, cancellationToken);
        if (solution.PluginState.HasLock)
            Add(pathMap.ResolvePackageRelativePath(
                "Packages/telsaren.lock.json",
                "plugin lock"), solution.PluginState.Lock!.ToCanonicalJson());
        foreach (var script in solution.IdeScripts)
            Add(SolutionIdeScriptStorage.PackagePath(pathMap.PackageRoot, script),
                script.Code);

        foreach (var (source, ownerProject) in EnumerateSources(solution))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = ownerProject is null
                ? pathMap.SharedSourcesDirectory
                : pathMap.GetProjectSourceDirectory(ownerProject, source.BuildScope);
            var paths = pathMap.GetSourcePaths(directory, source);
            // The code is hashed as the formatter's output rather than source.Code itself, so the
            // projection matches the bytes a save would write.
            Add(paths.CodePath, VcsSourceIndentationFormatter.Add(source.Code));
            // The metadata DTO records the code and layout file names, including the layout name
            // when the source has no layout.
            Add(paths.MetadataPath, SolutionPackageWriter.SerializeJson(
                SolutionPackageWriter.CreateSourceDto(source,
                    Path.GetFileName(paths.CodePath), Path.GetFileName(paths.LayoutPath))));
            if (source.Layout is not null)
                Add(paths.LayoutPath, LayoutSerializer.Normalise(source.Layout));
        }
        foreach (var project in solution.Projects)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Theme bytes come straight from the serializer, so their hash matches what
            // AddThemeChange compares.
            foreach (var theme in project.Themes)
                contents[repositoryPath(pathMap.GetThemePath(project, theme))] =
                    AppThemes.ThemeCompiler.Serialize(theme);
            var projectRoot = pathMap.GetProjectRoot(project);
            Add(Path.Combine(projectRoot, "project.json"),
                SolutionPackageWriter.SerializeJson(
                    SolutionPackageWriter.CreateProjectDto(project)));
            foreach (var table in project.LocalisedStrings.Where(table =>
                !string.IsNullOrWhiteSpace(table.Locale)))
            {
                // Entries with blank keys are dropped and the rest are sorted by ordinal key
                // before serialising.
                var values = table.Entries
                    .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                    .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                    .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
                Add(Path.Combine(
                        projectRoot,
                        "Resources",
                        "Strings",
                        table.Locale.Trim() + ".json"),
                    SolutionPackageWriter.SerializeJson(values));
            }
        }
        return contents;
    }

    /// <summary>
    /// Yields the current paths, then the committed ones, nulls included. AddLogicalGroup drops the
    /// nulls, and the builder's set collapses duplicates when nothing moved.
    /// </summary>
    private static IEnumerable<string?> SourcePathsForGroup(
        string? currentCode,
        string? currentMetadata,
        string? currentLayout,
        BaselineSource? prior)
    {
        yield return currentCode;
        yield return currentMetadata;
        yield return currentLayout;
        yield return prior?.CodePath;
        yield return prior?.MetadataPath;
        yield return prior?.LayoutPath;
    }
}
