/*
 * Writes a solution model to disk as a multi-file package directory. Validation, theme preflight,
 * IDE-script ownership preparation and obsolete-root planning all run before the first write, so a
 * rejected save leaves the existing package untouched. After that, the code writes shared sources
 * and assets, then each project's files, user debugging state, .gitignore and plugin archives, and
 * finally the manifest. Each writer compares new content with what is on disk and replaces only
 * files that differ, going through a ".tmp" sibling and a move. It then deletes Studio-owned files
 * it did not just produce, and it throws rather than walk through symbolic links or junctions.
 */
using System.Text;
using System.Text.Json;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using ModelSolutionPluginState = Telsaren.Studio.Models.SolutionPluginState;

namespace Telsaren.Studio.IO;

/// <summary>
/// Saves an <see cref="TelsarenSolution"/> as a multi-file .objosln package.
/// </summary>
internal static class SolutionPackageWriter
{
    /// <summary>
    /// Expected-path sets compare full paths case-insensitively on Windows and exactly elsewhere,
    /// so cleanup recognises the files it has just written under whatever casing the comparer
    /// treats as equal.
    /// </summary>
    private static readonly StringComparer PathComparer =
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Everything before the CreateDirectory call below only reads or checks state, apart from
    /// filling missing IDs on the in-memory model. The writes after it follow a fixed order:
    /// ownership changes, shared content, projects, user state, .gitignore, obsolete-root removal,
    /// plugins, manifest, legacy-manifest removal.
    /// </summary>
    public static void Save(TelsarenSolution solution, string path, bool normalizeSourceCode)
    {
        // Fail before the first package byte when the loaded IO version is incompatible with the
        // selected project state. A format change can therefore never be committed silently.
        solution.Compatibility.EnsureWritable();

        // Each project's themes are validated in memory before any package-level check, so a theme
        // error surfaces even when other parts of the model are also invalid.
        foreach (var project in solution.Projects)
        {
            AppThemeStorage.ValidateProject(project);
        }

        ValidatePackage(solution);
        var pathMap = SolutionPackagePathMap.ForSave(path);
        // The pending marker lives under the package's .telsaren folder. Its presence alone blocks
        // the save, whatever its contents.
        if (Path.Exists(Path.Combine(pathMap.PackageRoot, ".telsaren/source-update.pending.json")))
        {
            throw new InvalidOperationException("A source update is in progress or was interrupted. Recheck the solution before saving.");
        }

        // Preflight every project's themes before the first filesystem mutation so a
        // multi-project save cannot commit the active project and then discover a migration.
        foreach (var project in solution.Projects)
        {
            AppThemeStorage.PreflightPackage(pathMap.GetProjectThemesDirectory(project));
        }

        // ValidatePackage has already assigned IDs to projects that lacked one, so the manifest's
        // project references always carry the same IDs that project.json will receive.
        var manifest = CreateSolutionManifest(solution, pathMap);
        // Prepare IDE-script ownership against the complete save-candidate state before the
        // first file becomes part of the package.
        var ownershipChanges = SolutionIdeScriptStorage.PreparePackageWrite(solution, pathMap);
        // Prove obsolete shared/script roots are unowned before any save-candidate file changes.
        var plannedObsoleteRoots =
            SolutionPackageOwnership.PreflightObsoleteProjectRoots(pathMap, manifest.Projects);

        Directory.CreateDirectory(pathMap.PackageRoot);
        // PreparePackageWrite returned this delegate instead of acting immediately. Invoking it
        // here makes the ownership change the first mutation after the package root exists.
        ownershipChanges();
        // Shared sources are written with the same normalisation flag as project sources, so both
        // trees are formatted consistently.
        WriteSharedSources(solution, pathMap, normalizeSourceCode);
        WriteSharedAssets(solution, pathMap);
        WriteProjects(solution, pathMap, normalizeSourceCode);
        WriteUserState(solution, pathMap);
        EnsureGitIgnore(pathMap);
        // The obsolete roots were computed from the manifest's project list before any write, and
        // they are removed only after every current project folder has been written.
        SolutionPackageOwnership.DeleteObsoleteProjectRoots(pathMap, plannedObsoleteRoots);
        WritePluginState(pathMap, solution.PluginState);
        // The manifest is written after project, user and plugin files, so a manifest on disk
        // never points at a project folder this save has not yet produced.
        WriteJsonIfChanged(pathMap.ManifestPath, manifest);
        // The legacy solution.json is removed only after the new manifest has been written.
        DeleteLegacyManifestIfMigrated(pathMap.PackageRoot, pathMap.ManifestPath);
    }

    /// <summary>
    /// Empty folders are normalised, stripped of blank entries and sorted case-insensitively.
    /// Projects are sorted by name, and each gets the relative path the path map assigns to it.
    /// ExecutableResources is null when no shared resource is executable.
    /// </summary>
    internal static PackageSolutionDto CreateSolutionManifest(
        TelsarenSolution solution,
        SolutionPackagePathMap pathMap)
    {
        return new PackageSolutionDto
        {
            Version = SolutionPackageFormat.WriteVersion(solution),
            IdeScripts = SolutionIdeScriptStorage.Describe(solution),
            Id = solution.Id,
            Name = solution.Name,
            // Records the Studio version that most recently saved the file.
            LastSavedStudioVersion = StudioBuildInfo.Version,
            ActiveProject = solution.ActiveProjectName,
            ApplicationProjectId = solution.ApplicationProjectId,
            EmptyFolders = solution.EmptySharedFolders
                .Select(FolderHelper.NormalizePath)
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            AiCustomInstructions = solution.AiCustomInstructions,
            ExecutableResources = CreateExecutableResourcePaths(solution.SharedResourceFiles),
            Projects = solution.Projects
                .OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase)
                .Select(project => new PackageProjectReferenceDto
                {
                    Id = project.Id,
                    Path = pathMap.GetProjectRelativePath(project),
                    Name = project.Name,
                    Type = project.Type
                })
                .ToList()
        };
    }

    /// <summary>
    /// Shared code goes into the shared sources directory with the default of keeping that
    /// directory even when there is no shared code.
    /// </summary>
    private static void WriteSharedSources(
        TelsarenSolution solution,
        SolutionPackagePathMap pathMap,
        bool normalizeSourceCode)
    {
        WriteSources(pathMap, pathMap.SharedSourcesDirectory, solution.SharedCode, normalizeSourceCode);
    }

    private static void WriteSharedAssets(TelsarenSolution solution, SolutionPackagePathMap pathMap)
    {
        WriteImageAssets(Path.Combine(pathMap.SharedRoot, "Assets", "Images"), solution.SharedImageAssets);
        WriteResourceFiles(Path.Combine(pathMap.SharedRoot, "Resources", "Files"), solution.SharedResourceFiles);
    }

    /// <summary>
    /// Projects are handled in case-insensitive name order. For each one, project.json is written,
    /// its sources are split by build scope into a sources folder and a tests folder, and then its
    /// assets, themes, icons, installer files and string tables are written under the project root.
    /// </summary>
    private static void WriteProjects(
        TelsarenSolution solution,
        SolutionPackagePathMap pathMap,
        bool normalizeSourceCode)
    {
        foreach (var project in solution.Projects.OrderBy(project => project.Name, StringComparer.OrdinalIgnoreCase))
        {
            var projectRoot = pathMap.GetProjectRoot(project);
            Directory.CreateDirectory(projectRoot);

            var projectDto = CreateProjectDto(project);
            WriteJsonIfChanged(Path.Combine(projectRoot, "project.json"), projectDto);
            WriteSources(
                pathMap,
                pathMap.GetProjectSourcesDirectory(project),
                project.Sources.Where(source => source.BuildScope == SourceBuildScope.Application),
                normalizeSourceCode);
            // Only the Test-scope folder asks to be removed when empty, so a project without tests
            // leaves no Tests directory behind.
            WriteSources(
                pathMap,
                pathMap.GetProjectTestsDirectory(project),
                project.Sources.Where(source => source.BuildScope == SourceBuildScope.Test),
                normalizeSourceCode,
                removeDirectoryWhenEmpty: true);

            WriteImageAssets(Path.Combine(projectRoot, "Assets", "Images"), project.ImageAssets);
            WriteResourceFiles(Path.Combine(projectRoot, "Resources", "Files"), project.ResourceFiles);
            AppThemeStorage.WritePackage(pathMap.GetProjectThemesDirectory(project), project);
            WriteAppIcon(Path.Combine(projectRoot, "Assets", "AppIcon.png"), project);
            var appIcons = project.AppIcons.Representations;
            // Only sizes listed in SupportedSizes are considered. A supported size with no
            // representation has its stale PNG deleted, and representations keyed by any other
            // size are not written.
            foreach (var size in ApplicationIconSet.SupportedSizes)
            {
                var representationPath = Path.Combine(
                    projectRoot,
                    "Assets",
                    "AppIcons",
                    $"{size}.png");
                if (appIcons.TryGetValue(size, out var representation))
                {
                    WriteBytesIfChanged(representationPath, representation);
                }
                else
                {
                    DeleteFileIfExists(representationPath);
                }
            }
            WriteInstallerAssets(Path.Combine(projectRoot, "Assets", "Installer"), project);
            WriteLocalisedStringTables(Path.Combine(projectRoot, "Resources", "Strings"), project);
        }
    }

    /// <summary>
    /// Sources are written in case-insensitive name order, with ties broken by ID, so the output is
    /// deterministic. Cleanup afterwards removes only .objobasic, .source.json and .layout.xml
    /// files, which leaves any other file placed in the folder alone.
    /// </summary>
    private static void WriteSources(
        SolutionPackagePathMap pathMap,
        string sourcesDirectory,
        IEnumerable<SourceFile> sources,
        bool normalizeSourceCode,
        bool removeDirectoryWhenEmpty = false)
    {
        // The sequence is materialised once because it is both enumerated for writing and counted
        // for the empty-folder check below.
        var sourceList = sources.ToList();
        Directory.CreateDirectory(sourcesDirectory);
        var expectedFiles = new HashSet<string>(PathComparer);

        foreach (var source in sourceList.OrderBy(source => source.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(source => source.Id, StringComparer.OrdinalIgnoreCase))
        {
            // A missing ID is written back to the model before paths and metadata are built, so
            // the saved metadata and later saves share the same ID.
            EnsureSourceId(source);
            var sourcePaths = pathMap.GetSourcePaths(sourcesDirectory, source);
            var codeFileName = Path.GetFileName(sourcePaths.CodePath);
            var layoutFileName = Path.GetFileName(sourcePaths.LayoutPath);

            // Code and metadata files are always expected. The layout file is expected only when a
            // layout exists, so a source whose layout was removed loses its old .layout.xml during
            // cleanup.
            expectedFiles.Add(Path.GetFullPath(sourcePaths.CodePath));
            expectedFiles.Add(Path.GetFullPath(sourcePaths.MetadataPath));

            var code = normalizeSourceCode
                ? SourceCodeNormalizer.NormalizeSourceCode(source.Code)
                : source.Code;

            // The indentation formatter is applied whether or not normalisation was requested.
            WriteTextIfChanged(
                sourcePaths.CodePath,
                VcsSourceIndentationFormatter.Add(code));
            var metadata = CreateSourceDto(source, codeFileName, layoutFileName);
            WriteJsonIfChanged(sourcePaths.MetadataPath, metadata);

            if (source.Layout != null)
            {
                expectedFiles.Add(Path.GetFullPath(sourcePaths.LayoutPath));
                WriteTextIfChanged(
                    sourcePaths.LayoutPath,
                    LayoutSerializer.Normalise(source.Layout));
            }
        }

        DeleteUnexpectedFiles(sourcesDirectory, expectedFiles, filePath =>
            filePath.EndsWith(".objobasic", StringComparison.OrdinalIgnoreCase) ||
            filePath.EndsWith(".source.json", StringComparison.OrdinalIgnoreCase) ||
            filePath.EndsWith(".layout.xml", StringComparison.OrdinalIgnoreCase));

        // DeleteUnexpectedFiles may already have pruned an empty folder, hence the existence
        // check. Any non-Studio file left inside also keeps the folder.
        if (removeDirectoryWhenEmpty &&
            sourceList.Count == 0 &&
            Directory.Exists(sourcesDirectory) &&
            !Directory.EnumerateFileSystemEntries(sourcesDirectory).Any())
        {
            // A project Tests folder has no purpose unless it contains tests.
            Directory.Delete(sourcesDirectory);
        }
    }

    /// <summary>
    /// Keeps a Designer default size only when it is a positive finite number.
    /// </summary>
    private static double? GetSerializableDesignerDefaultSize(double? value)
    {
        // For example, 240 is kept, while null, NaN, infinity, 0 and -5 all become null.
        return value is { } size && double.IsFinite(size) && size > 0
            ? size
            : null;
    }

    /// <summary>
    /// Empty folders receive the same normalise, drop-blank and sort treatment as the solution
    /// manifest. ExecutableResources is null when no project resource is executable.
    /// </summary>
    internal static PackageProjectDto CreateProjectDto(TelsarenProject project)
    {
        return new PackageProjectDto
        {
            Version = SolutionPackageFormat.WriteVersion(project),
            Id = project.Id,
            Name = project.Name,
            Type = project.Type,
            BuildSettings = project.BuildSettings,
            Metadata = project.Metadata,
            EmptyFolders = project.EmptyFolders
                .Select(FolderHelper.NormalizePath)
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .OrderBy(folder => folder, StringComparer.OrdinalIgnoreCase)
                .ToList(),
            ExecutableResources = CreateExecutableResourcePaths(project.ResourceFiles)
        };
    }

    /// <summary>
    /// The version is chosen from whether the source is a mobile page. LayoutFile is an empty
    /// string when there is no layout, even though a layout file name was computed. Inspector
    /// properties with blank names are dropped, and the rest are copied into fresh objects.
    /// </summary>
    internal static PackageSourceDto CreateSourceDto(
        SourceFile source,
        string codeFileName,
        string layoutFileName)
    {
        var sourceVersion = SolutionPackageFormat.VersionForMobileContent(
            source.Kind == SourceKind.MobilePage,
            false,
            false,
            false);

        return new PackageSourceDto
        {
            Version = sourceVersion,
            Id = source.Id,
            Name = source.Name,
            Kind = source.Kind,
            BuildScope = source.BuildScope,
            Namespace = source.Namespace,
            Folder = FolderHelper.NormalizePath(source.Folder),
            ParentModule = source.ParentModule,
            ParentModuleId = source.ParentModuleId,
            AvailableInDesigner = source.AvailableInDesigner,
            DesignerDefaultWidth = GetSerializableDesignerDefaultSize(source.DesignerDefaultWidth),
            DesignerDefaultHeight = GetSerializableDesignerDefaultSize(source.DesignerDefaultHeight),
            CodeFile = codeFileName,
            LayoutFile = source.Layout == null ? "" : layoutFileName,
            Notes = source.Notes
                .Select(note => new PackageNoteDto
                {
                    Name = note.Name,
                    Content = note.Content,
                    IsPreviewMode = note.IsPreviewMode
                })
                .ToList(),
            InspectorBehaviour = source.InspectorBehaviour
                .Where(property => !string.IsNullOrWhiteSpace(property.Name))
                .Select(property => new InspectorBehaviourProperty
                {
                    Name = property.Name,
                    Label = property.Label,
                    Category = property.Category,
                    DefaultValue = property.DefaultValue,
                    IsVisible = property.IsVisible
                })
                .ToList()
        };
    }

    /// <summary>
    /// Variants are normalised and validated before being combined with the images folder, and '/'
    /// is turned into the platform separator. Because the cleanup predicate accepts every file,
    /// anything in the images folder that no current variant maps to is deleted.
    /// </summary>
    private static void WriteImageAssets(string imagesDirectory, IEnumerable<ImageAsset> assets)
    {
        var expectedFiles = new HashSet<string>(PathComparer);
        foreach (var asset in assets.OrderBy(asset => asset.LogicalPath, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var variant in asset.Variants
                .OrderBy(variant => variant.Scale)
                .ThenBy(variant => variant.RelativePath, StringComparer.OrdinalIgnoreCase))
            {
                var normalizedPath = ImageAssetPathHelper.NormalizeRelativePath(variant.RelativePath);
                SolutionPackagePathValidator.ValidateRelativePath(normalizedPath, $"image asset '{asset.LogicalPath}'");
                var imagePath = Path.Combine(
                    imagesDirectory,
                    normalizedPath.Replace('/', Path.DirectorySeparatorChar));
                expectedFiles.Add(Path.GetFullPath(imagePath));
                WriteBytesIfChanged(imagePath, variant.Data);
            }
        }

        DeleteUnexpectedFiles(imagesDirectory, expectedFiles, _ => true);
    }

    /// <summary>
    /// Each resource is written at its normalised path. The execute bit is set on every pass, even
    /// when the bytes are unchanged, so toggling IsExecutable alone still updates permissions.
    /// Every unexpected file in the folder is deleted.
    /// </summary>
    private static void WriteResourceFiles(string resourcesDirectory, IEnumerable<ProjectResourceFile> resources)
    {
        var expectedFiles = new HashSet<string>(PathComparer);
        foreach (var resource in resources
            .OrderBy(resource => resource.RelativePath, StringComparer.OrdinalIgnoreCase))
        {
            var normalizedPath = ProjectResourcePathHelper.NormalizeRelativePath(resource.RelativePath);
            var absolutePath = Path.Combine(
                resourcesDirectory,
                normalizedPath.Replace('/', Path.DirectorySeparatorChar));

            expectedFiles.Add(Path.GetFullPath(absolutePath));
            WriteBytesIfChanged(absolutePath, resource.Data);
            UnixPermissions.SetExecuteBit(absolutePath, resource.IsExecutable);
        }

        DeleteUnexpectedFiles(resourcesDirectory, expectedFiles, _ => true);
    }

    /// <summary>
    /// For example, executable resources "tools/run.sh" and "Bin/a" become ["Bin/a",
    /// "tools/run.sh"] after normalisation, while no executables yields null instead of an empty
    /// list.
    /// </summary>
    private static List<string>? CreateExecutableResourcePaths(IEnumerable<ProjectResourceFile> resources)
    {
        var executables = resources
            .Where(resource => resource.IsExecutable)
            .Select(resource => ProjectResourcePathHelper.NormalizeRelativePath(resource.RelativePath))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        return executables.Count == 0 ? null : executables;
    }

    /// <summary>
    /// A project without icon data has any previously saved AppIcon.png removed.
    /// </summary>
    private static void WriteAppIcon(string iconPath, TelsarenProject project)
    {
        if (project.AppIconData == null)
        {
            DeleteFileIfExists(iconPath);
            return;
        }

        WriteBytesIfChanged(iconPath, project.AppIconData);
    }

    /// <summary>
    /// Only the file-name part of the configured background is used, so "art/bg.png" is stored as
    /// Installer/bg.png. Every other file in the folder is deleted, including a previous background
    /// under a different name or one left when the data is null.
    /// </summary>
    private static void WriteInstallerAssets(string installerDirectory, TelsarenProject project)
    {
        var expectedFiles = new HashSet<string>(PathComparer);
        if (project.MacDmgBackgroundData != null &&
            !string.IsNullOrWhiteSpace(project.Metadata.Installer.MacDmgBackground))
        {
            var fileName = Path.GetFileName(project.Metadata.Installer.MacDmgBackground);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                SolutionPackagePathValidator.ValidateFileName(fileName, "macOS DMG background");
                var path = Path.Combine(installerDirectory, fileName);
                expectedFiles.Add(Path.GetFullPath(path));
                WriteBytesIfChanged(path, project.MacDmgBackgroundData);
            }
        }

        DeleteUnexpectedFiles(installerDirectory, expectedFiles, _ => true);
    }

    /// <summary>
    /// Tables with blank locales are skipped, and the remaining locales are trimmed and validated
    /// as file names before becoming "&lt;locale&gt;.json". Entries with blank keys are dropped.
    /// Cleanup deletes only .json files that no current table produced.
    /// </summary>
    private static void WriteLocalisedStringTables(string stringsDirectory, TelsarenProject project)
    {
        var expectedFiles = new HashSet<string>(PathComparer);
        foreach (var table in project.LocalisedStrings
            .Where(table => !string.IsNullOrWhiteSpace(table.Locale))
            .OrderBy(table => table.Locale, StringComparer.OrdinalIgnoreCase))
        {
            var locale = table.Locale.Trim();
            ValidateLocale(locale);

            // Keys are sorted ordinally for a deterministic diff.
            var entries = table.Entries
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var path = Path.Combine(stringsDirectory, $"{locale}.json");
            expectedFiles.Add(Path.GetFullPath(path));
            WriteJsonIfChanged(path, entries);
        }

        DeleteUnexpectedFiles(
            stringsDirectory,
            expectedFiles,
            filePath => filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Breakpoints are stored as a map from file to line numbers and conditions. They are flattened
    /// into one list sorted by file name, case-insensitively, and then by line number.
    /// </summary>
    private static void WriteUserState(TelsarenSolution solution, SolutionPackagePathMap pathMap)
    {
        var breakpoints = solution.Breakpoints
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .SelectMany(pair => pair.Value
                .OrderBy(line => line.Key)
                .Select(line => new PackageBreakpointDto
                {
                    File = pair.Key,
                    Line = line.Key,
                    Condition = line.Value
                }))
            .ToList();

        // A watchpoint is saved only when both expressions are non-blank. A blank ID is replaced
        // in the saved DTO with a 32-character GUID, and the model itself keeps its blank ID.
        var watchpoints = solution.Watchpoints
            .Where(watchpoint => !string.IsNullOrWhiteSpace(watchpoint.Expression) &&
                !string.IsNullOrWhiteSpace(watchpoint.ExpectedExpression))
            .Select(watchpoint => new PackageWatchpointDto
            {
                Id = string.IsNullOrWhiteSpace(watchpoint.Id) ? Guid.NewGuid().ToString("N") : watchpoint.Id,
                Name = watchpoint.Name,
                Expression = watchpoint.Expression,
                ExpectedExpression = watchpoint.ExpectedExpression,
                IsEnabled = watchpoint.IsEnabled
            })
            .ToList();
        var watches = solution.Watches
            .Where(watch => !string.IsNullOrWhiteSpace(watch.Expression))
            .Select(watch => new PackageWatchExpressionDto
            {
                Id = string.IsNullOrWhiteSpace(watch.Id) ? Guid.NewGuid().ToString("N") : watch.Id,
                Expression = watch.Expression
            })
            .ToList();

        // When there are no breakpoints, watchpoints or watches, the user-state file is removed
        // rather than written empty.
        if (breakpoints.Count == 0 && watchpoints.Count == 0 && watches.Count == 0)
        {
            DeleteFileIfExists(pathMap.UserStatePath);
            return;
        }

        WriteJsonIfChanged(pathMap.UserStatePath, new PackageUserStateDto
        {
            Version = 8,
            Breakpoints = breakpoints,
            Watchpoints = watchpoints,
            Watches = watches
        });
    }

    /// <summary>
    /// A missing .gitignore is created with the required lines, each followed by a newline. An
    /// existing one keeps all its content, and only required entries it lacks are appended.
    /// </summary>
    private static void EnsureGitIgnore(SolutionPackagePathMap pathMap)
    {
        var requiredLines = new[]
        {
            ".telsaren/",
            "Build/",
            "Publish/",
            "bin/",
            "obj/",
            ".DS_Store"
        };

        if (!File.Exists(pathMap.GitIgnorePath))
        {
            WriteTextIfChanged(pathMap.GitIgnorePath, string.Join('\n', requiredLines) + "\n");
            return;
        }

        var existing = File.ReadAllText(pathMap.GitIgnorePath);
        // Lines are trimmed before comparison, which removes any trailing '\r' from CRLF files,
        // and the match ignores case, so "BIN/" satisfies "bin/".
        var existingLines = existing
            .Split('\n')
            .Select(line => line.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missingLines = requiredLines
            .Where(line => !existingLines.Contains(line))
            .ToList();
        if (missingLines.Count == 0)
        {
            return;
        }

        // For example, an existing file "bin/" with no trailing newline becomes
        // "bin/\n.telsaren/\nBuild/\nPublish/\nobj/\n.DS_Store\n".
        var separator = existing.EndsWith('\n') || existing.Length == 0 ? "" : "\n";
        WriteTextIfChanged(pathMap.GitIgnorePath, existing + separator + string.Join('\n', missingLines) + "\n");
    }

    /// <summary>
    /// Nothing is deleted when the current manifest path is itself solution.json or when no such
    /// file exists.
    /// </summary>
    private static void DeleteLegacyManifestIfMigrated(string packageRoot, string manifestPath)
    {
        var legacyManifestPath = Path.Combine(packageRoot, "solution.json");
        if (FilePathEquals(legacyManifestPath, manifestPath) || !File.Exists(legacyManifestPath))
        {
            return;
        }

        DeleteFileIfExists(legacyManifestPath);
    }

    /// <summary>
    /// Both paths are made absolute first, so relative and absolute forms of the same file compare
    /// equal. Case is ignored only on Windows.
    /// </summary>
    private static bool FilePathEquals(string left, string right)
    {
        return string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// Every check here throws InvalidOperationException or a validator's own exception before any
    /// file is touched. This method also fills blank project IDs on the model, which later steps
    /// rely on.
    /// </summary>
    private static void ValidatePackage(TelsarenSolution solution)
    {
        foreach (var project in solution.Projects)
        {
            // Validate the whole navigation state alongside the rest of the project's metadata
            // before the package writer creates or changes any on-disk file.
            project.Metadata.MobileNavigation?.EnsureValid();
            project.Metadata.MobilePlatform.Ios.EnsureValid();
            project.Metadata.MobileAppStore?.EnsureValid();
        }
        solution.PluginState.ValidateFor(solution);

        if (ProjectNameRules.TryFindDuplicateName(solution.Projects, out var duplicateName))
        {
            throw new InvalidOperationException(
                "Cannot save .objosln package: " +
                ProjectNameRules.FormatDuplicateNameMessage(duplicateName));
        }

        var projectIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var project in solution.Projects)
        {
            // The missing ID is assigned before the duplicate check, so a generated ID takes part
            // in it too.
            if (string.IsNullOrWhiteSpace(project.Id))
            {
                project.Id = Guid.NewGuid().ToString("D");
            }

            // IDs are compared case-insensitively, so "abc" and "ABC" count as duplicates.
            if (!projectIds.Add(project.Id))
            {
                throw new InvalidOperationException(
                    $"Cannot save .objosln package: more than one project has stable ID '{project.Id}'.");
            }

            SolutionPackagePathValidator.ValidateFileName(project.Name, "project");
            SolutionPackagePathValidator.ValidateSourceNames($"project '{project.Name}'", project.Sources);
            foreach (var source in project.Sources)
            {
                if (source.BuildScope == SourceBuildScope.Test &&
                    !SourceFile.SupportsTestScope(source.Kind))
                {
                    throw new InvalidOperationException(
                        $"Cannot save .objosln package: {source.Kind} source '{source.Name}' cannot use the Test build scope.");
                }
            }
            ValidateImageAssets($"project '{project.Name}'", project.ImageAssets);
            ValidateResourceFiles($"project '{project.Name}'", project.ResourceFiles);
            // Locales are trimmed and validated exactly as WriteLocalisedStringTables does, so an
            // invalid locale fails here rather than partway through writing.
            foreach (var table in project.LocalisedStrings
                .Where(table => !string.IsNullOrWhiteSpace(table.Locale)))
            {
                ValidateLocale(table.Locale.Trim());
            }
        }

        SolutionPackagePathValidator.ValidateSourceNames("shared code", solution.SharedCode);
        ValidateImageAssets("shared solution", solution.SharedImageAssets);
        ValidateResourceFiles("shared solution", solution.SharedResourceFiles);
    }

    /// <summary>
    /// A solution with no lock and no existing Packages folder gets no folder. When the lock is
    /// absent but the folder exists, the expected set stays empty, so cleanup deletes every
    /// .objopackage and lock file in it.
    /// </summary>
    private static void WritePluginState(
        SolutionPackagePathMap pathMap, ModelSolutionPluginState state)
    {
        var root = Path.Combine(pathMap.PackageRoot, "Packages");
        if (!state.HasLock && !Directory.Exists(root))
        {
            return;
        }
        Directory.CreateDirectory(root);
        ThrowIfLink(root);
        var expected = new HashSet<string>(PathComparer);
        if (state.HasLock)
        {
            foreach (var package in state.Lock!.Packages)
            {
                // Packages with "library" storage contribute no file here and are therefore absent
                // from the expected set.
                if (package.Storage == "library")
                {
                    continue;
                }
                // Each archive path is resolved relative to the package and checked for links
                // along its whole route from Packages before any bytes are written to it.
                var target = pathMap.ResolvePackageRelativePath(
                    package.ArchivePath, "plugin archive");
                ThrowIfPluginPathContainsLink(root, target);
                expected.Add(target);
                WriteBytesIfChanged(target, state.GetArchiveBytes(package.ArchivePath));
            }
            // Write the lock last so storage activation never prepares a referenced-but-missing file.
            var lockPath = pathMap.ResolvePackageRelativePath("Packages/telsaren.lock.json", "plugin lock");
            ThrowIfPluginPathContainsLink(root, lockPath);
            expected.Add(lockPath);
            WriteTextIfChanged(lockPath, state.Lock.ToCanonicalJson());
        }
        DeleteUnexpectedFiles(root, expected, path =>
            path.EndsWith(".objopackage", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("telsaren.lock.json", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Walks from root one segment at a time and rejects any existing segment that is a link. For
    /// example, root "Packages" and target "Packages/a/b.objopackage" check "Packages/a" and then
    /// the file. Segments that do not exist yet raise not-found exceptions from GetAttributes,
    /// which are ignored because they will be created as ordinary entries.
    /// </summary>
    private static void ThrowIfPluginPathContainsLink(string root, string path)
    {
        var current = root;
        var relative = Path.GetRelativePath(root, path);
        foreach (var segment in relative.Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            try
            {
                ThrowIfLink(current);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    private static void ValidateLocale(string locale)
    {
        SolutionPackagePathValidator.ValidateFileName(locale, "locale identifier");
    }

    /// <summary>
    /// Logical paths must be unique ignoring case. Within one asset, no two variants may share a
    /// relative path, compared case-insensitively, or share a scale.
    /// </summary>
    private static void ValidateImageAssets(string scope, IEnumerable<ImageAsset> assets)
    {
        var logicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets)
        {
            if (!logicalPaths.Add(asset.LogicalPath))
            {
                throw new InvalidOperationException(
                    $"Cannot save .objosln package: {scope} contains more than one image asset at '{asset.LogicalPath}'.");
            }

            var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scales = new HashSet<double>();
            foreach (var variant in asset.Variants)
            {
                SolutionPackagePathValidator.ValidateRelativePath(variant.RelativePath, $"{scope} image asset '{asset.LogicalPath}'");
                if (!relativePaths.Add(variant.RelativePath) || !scales.Add(variant.Scale))
                {
                    throw new InvalidOperationException(
                        $"Cannot save .objosln package: {scope} image asset '{asset.LogicalPath}' contains duplicate variants.");
                }
            }
        }
    }

    /// <summary>
    /// Paths are compared after normalisation and without regard to case, so two resources that
    /// would land on the same file on a case-insensitive disk are rejected.
    /// </summary>
    private static void ValidateResourceFiles(string scope, IEnumerable<ProjectResourceFile> resources)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in resources)
        {
            var normalizedPath = ProjectResourcePathHelper.NormalizeRelativePath(resource.RelativePath);
            if (!paths.Add(normalizedPath))
            {
                throw new InvalidOperationException(
                    $"Cannot save .objosln package: {scope} contains more than one resource file at '{normalizedPath}'.");
            }
        }
    }

    /// <summary>
    /// The generated ID is stored on the model, so later saves reuse it.
    /// </summary>
    private static void EnsureSourceId(SourceFile source)
    {
        if (!string.IsNullOrWhiteSpace(source.Id))
        {
            return;
        }

        source.Id = Guid.NewGuid().ToString("D");
    }

    private static void WriteJsonIfChanged<T>(string path, T value)
    {
        WriteTextIfChanged(path, SerializeJson(value));
    }

    /// <summary>
    /// CRLF is replaced with LF and one trailing newline is added, so the serialised text is the
    /// same on every platform.
    /// </summary>
    internal static string SerializeJson<T>(T value)
    {
        return JsonSerializer
            .Serialize(value, SolutionPackageFormat.JsonOptions)
            .Replace("\r\n", "\n", StringComparison.Ordinal) + "\n";
    }

    /// <summary>
    /// The existing file is read and compared ordinally, and an identical file is left untouched,
    /// which keeps its timestamp. New content is written as UTF-8 without a BOM to
    /// "&lt;path&gt;.tmp" and moved over the target, so an interrupted write never truncates the
    /// original.
    /// </summary>
    internal static void WriteTextIfChanged(string path, string content)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        if (File.Exists(path) && string.Equals(File.ReadAllText(path), content, StringComparison.Ordinal))
        {
            return;
        }

        var tempPath = path + ".tmp";
        try
        {
            File.WriteAllText(tempPath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists. This call only removes
            // a leftover when writing or moving failed.
            TryDeleteTemporaryFile(tempPath);
        }
    }

    private static void WriteBytesIfChanged(string path, byte[] data)
    {
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        // The length comparison runs first, so a file whose size already differs is replaced
        // without being read into memory.
        if (File.Exists(path) &&
            new FileInfo(path).Length == data.Length &&
            File.ReadAllBytes(path).AsSpan().SequenceEqual(data))
        {
            return;
        }

        var tempPath = path + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, data);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            TryDeleteTemporaryFile(tempPath);
        }
    }

    /// <summary>
    /// A file is deleted only when it is both absent from the expected full-path set and accepted
    /// by the ownership predicate. Empty directories are then pruned, which can include the
    /// directory itself.
    /// </summary>
    private static void DeleteUnexpectedFiles(
        string directory,
        ISet<string> expectedFiles,
        Func<string, bool> isStudioOwnedFile)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        ThrowIfLink(directory);
        foreach (var file in EnumerateFilesWithoutFollowingLinks(directory))
        {
            var fullPath = Path.GetFullPath(file);
            if (!expectedFiles.Contains(fullPath) && isStudioOwnedFile(fullPath))
            {
                DeleteFileIfExists(fullPath);
            }
        }

        DeleteEmptyDirectoriesWithoutFollowingLinks(directory);
    }

    /// <summary>
    /// Every file is collected before any deletion starts. Each entry must be a canonical
    /// descendant of root and not a link, otherwise the whole cleanup throws before anything is
    /// removed.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesWithoutFollowingLinks(string root)
    {
        var files = new List<string>();

        void Visit(string directory)
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                SolutionPackagePathMap.EnsureCanonicalDescendant(
                    root,
                    entry,
                    "package cleanup target");

                ThrowIfLink(entry);
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    Visit(entry);
                }
                else
                {
                    files.Add(entry);
                }
            }
        }

        Visit(root);
        return files;
    }

    /// <summary>
    /// Children are pruned first, so a parent emptied by their removal is deleted in the same pass.
    /// For example, "a/b" with no files removes "b" and then "a".
    /// </summary>
    private static void DeleteEmptyDirectoriesWithoutFollowingLinks(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        ThrowIfLink(directory);
        foreach (var childDirectory in Directory.EnumerateDirectories(directory))
        {
            SolutionPackagePathMap.EnsureCanonicalDescendant(
                directory,
                childDirectory,
                "package cleanup directory");
            ThrowIfLink(childDirectory);
            DeleteEmptyDirectoriesWithoutFollowingLinks(childDirectory);
        }

        if (!Directory.EnumerateFileSystemEntries(directory).Any())
        {
            Directory.Delete(directory);
        }
    }

    /// <summary>
    /// A directory occupying a file's path is reported as an error rather than removed. A link at
    /// that path is rejected before either case is checked.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return;
        }

        ThrowIfLink(path);
        if (Directory.Exists(path))
        {
            throw new IOException(
                $"Cannot remove Studio-owned file '{path}' because it is a directory.");
        }

        File.Delete(path);
    }

    /// <summary>
    /// The ReparsePoint attribute covers both symbolic links and Windows junctions. GetAttributes
    /// throws when the path does not exist, which callers walking not-yet-created paths catch.
    /// </summary>
    private static void ThrowIfLink(string path)
    {
        var attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) == 0)
        {
            return;
        }

        throw new InvalidOperationException(
            $"Cannot clean .objosln package path '{path}' because symbolic links and junctions are not followed.");
    }

    /// <summary>
    /// Deletion failures are swallowed so that this call, which runs inside finally blocks, never
    /// replaces the exception from the write or move.
    /// </summary>
    private static void TryDeleteTemporaryFile(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
