/*
 * Loads a solution stored in the package layout and turns it into an in-memory solution with its
 * projects, sources, assets, resources, user state and plugin state. Load reads the solution
 * manifest, then shared content, then each project manifest the solution lists. Format versions
 * are checked before any typed read, and feature settings are checked against version gates. Name
 * and identity rules run only after everything has been read; debugger user state and the plugin
 * lock are read last. Malformed content stops the load with an exception, so no partial solution
 * is ever returned.
 */
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace Telsaren.Studio.IO;

/// <summary>
/// Stateless static reader with no fields, so separate Load calls share nothing and each builds a
/// fresh solution.
/// </summary>
internal static class SolutionPackageReader
{
    /// <summary>
    /// The steps run in a fixed order: shared content, then projects in manifest order, then
    /// duplicate checks over the finished collections, then user and plugin state. Last comes the
    /// revision baseline reset, so nothing filled in here counts as an edit.
    /// </summary>
    public static TelsarenSolution Load(string path)
    {
        // For a legacy manifest the solution's FilePath later keeps the full form of the path the
        // caller passed; otherwise it is the resolved manifest path.
        var resolution = SolutionPathHelper.ResolvePackageManifestForRead(path);
        var packageRoot = resolution.PackageRoot;
        var manifestPath = resolution.ManifestPath;

        // The version is read from raw JSON before typed deserialization. A missing, non-numeric
        // or out-of-range version therefore fails with a clear version error, not a mapping error.
        EnsureSupportedVersion(ReadManifestVersion(manifestPath), "solution");

        var solutionDto = ReadJson<PackageSolutionDto>(manifestPath, "solution manifest");
        // An id that is a valid GUID is rewritten in canonical lowercase hyphenated "D" form.
        // Anything else gets a new GUID, and IdWasGeneratedOnLoad records that this happened.
        var solution = new TelsarenSolution
        {
            Id = NormalizeOrCreateId(solutionDto.Id),
            IdWasGeneratedOnLoad = !Guid.TryParse(solutionDto.Id, out _),
            Name = solutionDto.Name,
            ActiveProjectName = solutionDto.ActiveProject,
            ApplicationProjectId = solutionDto.ApplicationProjectId,
            LastSavedStudioVersion = solutionDto.LastSavedStudioVersion,
            AiCustomInstructions = solutionDto.AiCustomInstructions,
            FilePath = resolution.IsLegacyManifest ? Path.GetFullPath(path) : manifestPath,
            StorageFormat = SolutionStorageFormat.Package
        };

        SolutionIdeScriptStorage.ReadPackage(packageRoot, solutionDto.IdeScripts, solution);
        // Blank folder entries are dropped, and the rest are normalized before being stored.
        foreach (var folder in solutionDto.EmptyFolders.Where(folder => !string.IsNullOrWhiteSpace(folder)))
            solution.EmptySharedFolders.Add(FolderHelper.NormalizePath(folder));

        // Shared sources are always Application scope. The BuildScope stored in each source file
        // is enforced only from solution format version 3; for versions 1 and 2 the directory
        // alone decides.
        LoadSources(Path.Combine(packageRoot, "Shared", "Sources"),
            solution.SharedCode, SourceBuildScope.Application,
            solutionDto.Version >= 3);
        // Runs after all shared sources are added, so id uniqueness and parent-module links are
        // resolved across the whole shared set at once.
        MigrateSourceIdentity(solution.SharedCode);
        LoadImageAssets(Path.Combine(packageRoot, "Shared", "Assets", "Images"), solution.SharedImageAssets);
        LoadResourceFiles(Path.Combine(packageRoot, "Shared", "Resources", "Files"),
            solution.SharedResourceFiles,
            "shared solution");
        // Must follow LoadResourceFiles, because it can only flag resources already in the
        // collection. Listed paths with no matching file are ignored.
        ApplyExecutableResourceMetadata(solutionDto.ExecutableResources, solution.SharedResourceFiles);

        foreach (var projectRef in solutionDto.Projects)
        {
            // The project path is validated and normalized before it is joined to the package
            // root, and manifest '/' separators become the platform separator.
            var normalizedProjectPath =
                SolutionPackagePathValidator.NormalizeManifestPath(projectRef.Path, "project reference");
            var projectDirectory = Path.Combine(
                packageRoot,
                normalizedProjectPath.Replace('/', Path.DirectorySeparatorChar));
            var projectManifestPath = Path.Combine(projectDirectory, "project.json");
            if (!File.Exists(projectManifestPath))
                throw new InvalidOperationException($"Invalid .objosln package: missing {projectRef.Path}/project.json");

            // The version is checked twice: once from raw JSON, which catches a missing or
            // non-numeric field, and again from the deserialized DTO.
            EnsureSupportedVersion(ReadManifestVersion(projectManifestPath), $"project '{projectRef.Name}'");
            var projectDto = ReadJson<PackageProjectDto>(
                projectManifestPath, $"project manifest '{projectRef.Name}'");
            EnsureSupportedVersion(projectDto.Version, $"project '{projectRef.Name}'");

            // Id and name from the project manifest take precedence. The solution's project
            // reference supplies them only when the manifest value is blank.
            var projectIdValue = string.IsNullOrWhiteSpace(projectDto.Id)
                ? projectRef.Id
                : projectDto.Id;
            // Missing BuildSettings or Metadata become defaults, so the feature checks below can
            // read Metadata without null checks.
            var project = new TelsarenProject
            {
                Id = NormalizeOrCreateId(projectIdValue!),
                IdWasGeneratedOnLoad = !Guid.TryParse(projectIdValue, out _),
                Name = string.IsNullOrWhiteSpace(projectDto.Name) ? projectRef.Name : projectDto.Name,
                Type = projectDto.Type,
                BuildSettings = projectDto.BuildSettings ?? new BuildSettings(),
                Metadata = projectDto.Metadata ?? new ProjectMetadata()
            };
            // Each mobile feature needs both the solution and the project at or above its gate.
            // Example: a solution at version 11 with a project at 12 that has App Store settings
            // passes the platform and export gates, but fails the version 12 check because the
            // solution is below it.
            if ((project.Type == ProjectType.Mobile || !project.Metadata.MobilePlatform.IsEmpty())
                && project.Metadata.MobilePlatform.UsesPlatformEnvelope
                && (solutionDto.Version < 9 || projectDto.Version < 9))
            {
                throw new InvalidOperationException(
                    "Mobile platform settings require solution and project format version 9 or later.");
            }
            if (project.Metadata.MobilePlatform.UsesExportSettings
                && (solutionDto.Version < 10 || projectDto.Version < 10))
            {
                throw new InvalidOperationException(
                    "Mobile export settings require solution and project format version 10 or later.");
            }
            if (project.Metadata.MobileAppStore is not null
                && (solutionDto.Version < 12 || projectDto.Version < 12))
            {
                throw new InvalidOperationException(
                    "App Store listing settings require solution and project format version " +
                    "12 or later.");
            }
            // Navigation is gated at version 8 and only then validated structurally by
            // EnsureValid.
            if (project.Metadata.MobileNavigation is { } mobileNavigation)
            {
                if (solutionDto.Version < 8 || projectDto.Version < 8)
                    throw new InvalidOperationException(
                        "Mobile navigation requires solution and project format version 8 or later.");
                mobileNavigation.EnsureValid();
            }
            foreach (var folder in projectDto.EmptyFolders.Where(folder => !string.IsNullOrWhiteSpace(folder)))
                project.EmptyFolders.Add(FolderHelper.NormalizePath(folder));

            // Application sources and tests share one collection and differ only by the BuildScope
            // set from their directory. Both scope checks follow the solution version, not the
            // project version.
            LoadSources(Path.Combine(projectDirectory, "Sources"), project.Sources, SourceBuildScope.Application,
                solutionDto.Version >= 3);
            LoadSources(Path.Combine(projectDirectory, "Tests"), project.Sources, SourceBuildScope.Test,
                solutionDto.Version >= 3);
            // Sources and tests are migrated together, so a test that reuses an application
            // source's id is given a new one.
            MigrateSourceIdentity(project.Sources);
            LoadImageAssets(Path.Combine(projectDirectory, "Assets", "Images"), project.ImageAssets);
            LoadResourceFiles(Path.Combine(projectDirectory, "Resources", "Files"), project.ResourceFiles,
                $"project '{project.Name}'");
            ApplyExecutableResourceMetadata(projectDto.ExecutableResources, project.ResourceFiles);
            AppThemeStorage.ReadPackage(Path.Combine(projectDirectory, "Themes"), project);
            LoadAppIcon(Path.Combine(projectDirectory, "Assets", "AppIcon.png"), project);
            // Each supported size has an optional PNG named after it, capped at 32 MiB (33,554,432
            // bytes). Missing sizes are skipped, and the result of WithRepresentation is assigned
            // back after each one.
            foreach (var size in ApplicationIconSet.SupportedSizes)
            {
                var representation = Path.Combine(projectDirectory, "Assets", "AppIcons", $"{size}.png");
                if (!File.Exists(representation)) continue;
                var info = new FileInfo(representation);
                if (info.Length > 32L * 1024L * 1024L)
                    throw new InvalidDataException("App icon representation exceeds 32 MiB.");
                project.AppIcons = project.AppIcons.WithRepresentation(size, File.ReadAllBytes(representation));
            }
            LoadInstallerAssets(Path.Combine(projectDirectory, "Assets", "Installer"), project);
            LoadLocalisedStringTables(Path.Combine(projectDirectory, "Resources", "Strings"), project);
            solution.Projects.Add(project);
        }
        // Duplicate checks run only once every project is in place. Project names are checked
        // across the solution, and source names separately within shared code and within each
        // project, so two projects may each hold a source with the same name.
        EnsureNoDuplicateProjects(solution.Projects);
        EnsureNoDuplicateSources("shared code", solution.SharedCode);
        foreach (var project in solution.Projects)
            EnsureNoDuplicateSources($"project '{project.Name}'", project.Sources);

        // User state comes before plugin state, and ReadPluginState receives the solution built so
        // far.
        LoadUserState(packageRoot, solution);
        solution.PluginState = ReadPluginState(packageRoot, solution);
        // Reset last, so everything populated during loading forms the baseline rather than
        // counting as changes.
        solution.ResetRevisionBaseline();
        return solution;
    }

    /// <summary>
    /// Example: a manifest id of "abc" fails TryParse, so a new GUID is produced. A braced or
    /// uppercase GUID comes back in lowercase hyphenated form.
    /// </summary>
    private static string NormalizeOrCreateId(string? value) =>
        Guid.TryParse(value, out var id) ? id.ToString("D") : Guid.NewGuid().ToString("D");

    /// <summary>
    /// With no Packages directory there are no plugins. With a directory but no lock file, any
    /// .objopackage file is an error; otherwise there are no plugins. With a lock, each entry is
    /// either resolved from the local library or read as an archive embedded in the package.
    /// Afterwards the number of archive files must match the number of embedded entries.
    /// </summary>
    private static SolutionPluginState ReadPluginState(string packageRoot, TelsarenSolution solution)
    {
        var pluginDirectory = Path.Combine(packageRoot, "Packages");
        if (!Directory.Exists(pluginDirectory)) return SolutionPluginState.Empty;
        // All files are enumerated before the lock is read, so a symbolic link anywhere under
        // Packages fails the load early.
        var pluginFiles = EnumeratePluginFiles(pluginDirectory).ToArray();
        var lockPath = Path.Combine(pluginDirectory, "telsaren.lock.json");
        if (!File.Exists(lockPath))
        {
            if (pluginFiles.Any(path => path.EndsWith(".objopackage", StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("Plugin archives exist without a solution lock.");
            return SolutionPluginState.Empty;
        }
        // The lock may be at most 512 KiB (524,288 bytes), checked on the file's length before its
        // text is read.
        const long maximumSolutionBytes = 512 * 1024;
        if (new FileInfo(lockPath).Length > maximumSolutionBytes)
            throw new InvalidOperationException("The solution plugin lock exceeds its size limit.");
        var lockText = File.ReadAllText(lockPath);
        var lockDocument = SolutionLock.FromJson(lockText);
        // Keyed by each lock entry's ArchivePath exactly as written, with ordinal comparison.
        // Dictionary.Add throws if two entries share a path.
        var storedArchives = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var unavailable = new Dictionary<string, LibraryPackageUnavailability>();
        // Each embedded archive may be at most 4 GiB (4,294,967,296 bytes).
        const long maximumArchiveBytes = 4L * 1024 * 1024 * 1024;
        // Created lazily, only when the first library-stored entry appears.
        PluginLibraryService? library = null;
        var embeddedCount = 0;
        foreach (var package in lockDocument.Packages)
        {
            var normalizedArchivePath = SolutionPackagePathValidator.NormalizeManifestPath(
                package.ArchivePath, "plugin archive");
            // The archive path is normalized, resolved to a full path and required to lie inside
            // the package root before any file check.
            var packagePath = Path.GetFullPath(Path.Combine(
                packageRoot,
                normalizedArchivePath.Replace('/', Path.DirectorySeparatorChar)));
            SolutionPackagePathMap.EnsureCanonicalDescendant(
                packageRoot, packagePath, "plugin archive");
            // A library entry must not also have an embedded archive. Resolved bytes are stored;
            // otherwise the reason it is unavailable is recorded, or the default value when none
            // is given.
            if (package.Storage == "library")
            {
                if (File.Exists(packagePath))
                    throw new InvalidOperationException(
                        $"Plugin {package.PackageId} requires a local installation but its archive is embedded in this solution.");
                library ??= new PluginLibraryService();
                var resolution = library.ResolveExactForSolution(package);
                if (resolution.ArchiveBytes is { } bytes)
                    storedArchives.Add(package.ArchivePath, bytes);
                else
                    unavailable.Add(package.ArchivePath, resolution.Unavailability.GetValueOrDefault());
                continue;
            }
            if (!File.Exists(packagePath))
                throw new InvalidOperationException($"Missing embedded plugin archive '{package.ArchivePath}'.");
            var info = new FileInfo(packagePath);
            if (info.Length > maximumArchiveBytes)
                throw new InvalidOperationException($"Plugin archive '{package.ArchivePath}' exceeds its size limit.");
            storedArchives.Add(package.ArchivePath, File.ReadAllBytes(packagePath));
            embeddedCount++;
        }
        // Only embedded entries are counted. Example: three .objopackage files anywhere under
        // Packages but two embedded lock entries means one archive is unlisted, and loading fails.
        if (pluginFiles.Count(path => path.EndsWith(".objopackage", StringComparison.OrdinalIgnoreCase))
            != embeddedCount)
        {
            throw new InvalidOperationException("The solution contains an unlisted plugin archive.");
        }
        return SolutionPluginState.FromStored(solution, lockText, storedArchives, unavailable);
    }
    /// <summary>
    /// Depth-first walk with an explicit stack. Any reparse point, whether the root, a subdirectory
    /// or a file, throws. As a lazy iterator, its exceptions surface while it is enumerated.
    /// </summary>
    private static IEnumerable<string> EnumeratePluginFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException($"A plugin solution directory is a symbolic link: '{directory}'.");
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                var attributes = File.GetAttributes(entry);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidOperationException($"A plugin solution entry is a symbolic link: '{entry}'.");
                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                else yield return entry;
            }
        }
    }

    /// <summary>
    /// Reads only top-level metadata files ending in ".source.json" (case-sensitive), in
    /// case-insensitive file-name order so the target order is the same on every file system. Each
    /// metadata file names a code file and an optional layout file, and both must sit in the same
    /// directory.
    /// </summary>
    private static void LoadSources(string sourceDirectory, ICollection<SourceFile> target, SourceBuildScope expectedScope, bool requireScopeMetadata)
    {
        if (!Directory.Exists(sourceDirectory)) return;
        foreach (var metadataPath in Directory
            .EnumerateFiles(sourceDirectory)
            .Where(path => path.EndsWith(".source.json", StringComparison.Ordinal))
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var dto = ReadJson<PackageSourceDto>(
                metadataPath, $"source metadata '{Path.GetFileName(metadataPath)}'");
            EnsureSupportedVersion(dto.Version, $"source '{dto.Name}'");
            // The directory decides the scope. From solution version 3, a metadata BuildScope that
            // disagrees with the directory is rejected rather than silently corrected.
            if (requireScopeMetadata && dto.BuildScope != expectedScope)
            {
                throw new InvalidOperationException(
                    $"Invalid .objosln package: source '{dto.Name}' is stored in the {expectedScope} directory but its BuildScope is {dto.BuildScope}.");
            }
            SolutionPackagePathValidator.ValidateManifestFileName(dto.Name, "source");
            // The code file defaults to the source name plus ".objobasic". An explicit path must
            // have no folder part: "Main.objobasic" passes, while "sub/Main.objobasic" throws.
            var normalizedCodeFile = string.IsNullOrWhiteSpace(dto.CodeFile)
                ? dto.Name + ".objobasic"
                : SolutionPackagePathValidator.NormalizeManifestPath(
                    dto.CodeFile, $"source '{dto.Name}' code file");
            if (FolderHelper.GetParent(normalizedCodeFile) != "")
            {
                throw new InvalidOperationException(
                    $"Invalid .objosln package: source '{dto.Name}' code file must live beside its metadata file.");
            }
            var codePath = Path.Combine(sourceDirectory, normalizedCodeFile);
            if (!File.Exists(codePath))
                throw new InvalidOperationException($"Invalid .objosln package: missing source code file {normalizedCodeFile}");

            string? layout = null;
            // The layout is optional. When named, it follows the same same-directory and
            // must-exist rules as the code file.
            if (!string.IsNullOrWhiteSpace(dto.LayoutFile))
            {
                var normalizedLayoutFile = SolutionPackagePathValidator.NormalizeManifestPath(
                    dto.LayoutFile, $"source '{dto.Name}' layout file");
                if (FolderHelper.GetParent(normalizedLayoutFile) != "")
                {
                    throw new InvalidOperationException(
                        $"Invalid .objosln package: source '{dto.Name}' layout file must live beside its metadata file.");
                }
                var layoutPath = Path.Combine(sourceDirectory, normalizedLayoutFile);
                if (!File.Exists(layoutPath))
                    throw new InvalidOperationException($"Invalid .objosln package: missing source layout file {normalizedLayoutFile}");
                layout = File.ReadAllText(layoutPath);
            }

            // The raw text first goes through VcsSourceIndentationFormatter.Remove, and the result
            // is then passed to SourceCodeNormalizer below.
            var formattedCode = VcsSourceIndentationFormatter.Remove(File.ReadAllText(codePath));

            // A blank id gets a new GUID here, while duplicate ids are left for
            // MigrateSourceIdentity. Notes with blank names become "Untitled", inspector
            // properties without a name are dropped, and null parent-module fields become empty
            // strings.
            var source = new SourceFile
            {
                Id = string.IsNullOrWhiteSpace(dto.Id) ? Guid.NewGuid().ToString("D") : dto.Id,
                Name = dto.Name,
                Kind = dto.Kind,
                BuildScope = expectedScope,
                Code = SourceCodeNormalizer.NormalizeSourceCode(formattedCode),
                Layout = layout,
                Namespace = dto.Namespace,
                Folder = FolderHelper.NormalizePath(dto.Folder),
                ParentModule = dto.ParentModule ?? "",
                ParentModuleId = dto.ParentModuleId ?? "",
                AvailableInDesigner = dto.AvailableInDesigner,
                DesignerDefaultWidth = GetSerializableDesignerDefaultSize(dto.DesignerDefaultWidth),
                DesignerDefaultHeight = GetSerializableDesignerDefaultSize(dto.DesignerDefaultHeight),
                Notes = dto.Notes.Select(note => new NoteInfo
                {
                    Name = string.IsNullOrWhiteSpace(note.Name) ? "Untitled" : note.Name,
                    Content = note.Content,
                    IsPreviewMode = note.IsPreviewMode
                }).ToList(),
                InspectorBehaviour = dto.InspectorBehaviour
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
            // Cleared after the initializer so a freshly loaded source starts out unmodified.
            source.IsDirty = false;
            target.Add(source);
        }
    }

    /// <summary>
    /// Keeps only finite, positive sizes. Example: 120.5 stays 120.5, while 0, -4, NaN or infinity
    /// become null.
    /// </summary>
    private static double? GetSerializableDesignerDefaultSize(double? value) =>
        value is { } size && double.IsFinite(size) && size > 0 ? size : null;

    /// <summary>
    /// Runs three passes over one list. First, each source gets a non-blank id that is unique
    /// case-insensitively, and the first holder of an id keeps it. Second, a blank ParentModuleId
    /// is filled from ParentModule only when exactly one module has that name. Third, dirty flags
    /// are cleared because these edits are part of loading.
    /// </summary>
    private static void MigrateSourceIdentity(IEnumerable<SourceFile> sources)
    {
        // Materialized so all three passes work on the same objects in the same order.
        var sourceList = sources.ToList();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sourceList)
        {
            // Example: sources with ids "A" and "a" collide case-insensitively, so the second one
            // gets a new GUID.
            if (string.IsNullOrWhiteSpace(source.Id) || !ids.Add(source.Id))
            {
                source.Id = Guid.NewGuid().ToString("D");
                ids.Add(source.Id);
            }
        }

        // Names are grouped case-insensitively and only unique names are kept. Example: modules
        // "Utils" and "utils" are both dropped, so a child naming "Utils" keeps a blank
        // ParentModuleId.
        var modulesByName = sourceList
            .Where(source => source.Kind == SourceKind.Module)
            .GroupBy(source => source.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        foreach (var source in sourceList)
        {
            if (!string.IsNullOrWhiteSpace(source.ParentModuleId)
                || string.IsNullOrWhiteSpace(source.ParentModule)
                || !modulesByName.TryGetValue(source.ParentModule, out var parentModule))
            {
                continue;
            }
            source.ParentModuleId = parentModule.Id;
        }

        foreach (var source in sourceList)
            source.IsDirty = false;
    }

    /// <summary>
    /// Files are read recursively in case-insensitive path order, and files whose path does not
    /// parse as an image variant are skipped without error. Variants are grouped by logical path,
    /// then assets are added sorted by logical path, with variants sorted by scale and then
    /// relative path.
    /// </summary>
    private static void LoadImageAssets(string imagesDirectory, ICollection<ImageAsset> target)
    {
        if (!Directory.Exists(imagesDirectory)) return;
        var assets = new Dictionary<string, ImageAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(imagesDirectory, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // Backslashes become '/' so the path helper sees one form on every platform.
            var relative = Path.GetRelativePath(imagesDirectory, file).Replace('\\', '/');
            if (!ImageAssetPathHelper.TryParseVariantRelativePath(relative, out var logicalPath, out var scale)) continue;
            if (!assets.TryGetValue(logicalPath!, out var asset))
            {
                asset = new ImageAsset { LogicalPath = logicalPath! };
                assets.Add(logicalPath!, asset);
            }
            asset.Variants.Add(new ImageAssetVariant
            {
                RelativePath = ImageAssetPathHelper.NormalizeRelativePath(relative),
                Scale = scale,
                Data = File.ReadAllBytes(file)
            });
        }
        foreach (var asset in assets.Values.OrderBy(asset => asset.LogicalPath, StringComparer.OrdinalIgnoreCase))
        {
            var variants = asset.Variants.OrderBy(variant => variant.Scale).ThenBy(variant => variant.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
            asset.Variants.Clear();
            foreach (var variant in variants) asset.Variants.Add(variant);
            target.Add(asset);
        }
    }

    /// <summary>
    /// The icon is optional; when present it may be at most 32 MiB.
    /// </summary>
    private static void LoadAppIcon(string iconPath, TelsarenProject project)
    {
        if (!File.Exists(iconPath)) return;
        if (new FileInfo(iconPath).Length > 32L * 1024L * 1024L)
            throw new InvalidDataException("App icon exceeds 32 MiB.");
        project.AppIconData = File.ReadAllBytes(iconPath);
    }

    /// <summary>
    /// Files are read recursively and stored with normalized relative paths. An invalid path, or
    /// two files that normalize to the same case-insensitive path (possible on a case-sensitive
    /// file system, such as "Data/a.txt" and "data/A.txt"), stops the load.
    /// </summary>
    private static void LoadResourceFiles(string resourcesDirectory, ICollection<ProjectResourceFile> target, string scope)
    {
        if (!Directory.Exists(resourcesDirectory)) return;
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(resourcesDirectory, "*", SearchOption.AllDirectories)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            var rawRelativePath = Path.GetRelativePath(resourcesDirectory, file).Replace('\\', '/');
            if (!ProjectResourcePathHelper.TryNormalizeRelativePath(rawRelativePath, out var relativePath, out var pathError))
                throw new InvalidOperationException($"Invalid .objosln package: resource '{rawRelativePath}' in {scope} has an invalid path. {pathError}");
            if (!seenPaths.Add(relativePath!))
                throw new InvalidOperationException($"Invalid .objosln package: {scope} contains more than one resource file at '{relativePath}'.");
            target.Add(new ProjectResourceFile
            {
                RelativePath = relativePath!,
                Data = File.ReadAllBytes(file)
            });
        }
    }

    /// <summary>
    /// Null lists, blank entries, paths that fail to normalize and paths with no matching resource
    /// are all skipped silently. Matching ignores case.
    /// </summary>
    private static void ApplyExecutableResourceMetadata(
        IEnumerable<string>? executableResources,
        ICollection<ProjectResourceFile> target)
    {
        if (executableResources is null) return;
        foreach (var raw in executableResources)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!ProjectResourcePathHelper.TryNormalizeRelativePath(raw, out var normalizedPath)) continue;
            var resource = target.FirstOrDefault(candidate => string.Equals(candidate.RelativePath, normalizedPath, StringComparison.OrdinalIgnoreCase));
            if (resource is not null) resource.IsExecutable = true;
        }
    }
    /// <summary>
    /// Only the file-name part of the configured background is used. Example: "art/bg.png" is
    /// looked up as bg.png in the Installer directory. A missing file leaves the data unset.
    /// </summary>
    private static void LoadInstallerAssets(string installerDirectory, TelsarenProject project)
    {
        var background = Path.GetFileName(project.Metadata.Installer.MacDmgBackground);
        if (string.IsNullOrWhiteSpace(background)) return;
        var path = Path.Combine(installerDirectory, background);
        if (File.Exists(path)) project.MacDmgBackgroundData = File.ReadAllBytes(path);
    }

    /// <summary>
    /// Reads only top-level .json files, taking the locale from the file name; "localisation.json"
    /// is skipped in any casing. Entries are inserted in ordinal key order.
    /// </summary>
    private static void LoadLocalisedStringTables(string stringsDirectory, TelsarenProject project)
    {
        if (!Directory.Exists(stringsDirectory)) return;
        foreach (var path in Directory.EnumerateFiles(stringsDirectory, "*.json", SearchOption.TopDirectoryOnly)
            .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var locale = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrWhiteSpace(locale) || string.Equals(locale, "localisation", StringComparison.OrdinalIgnoreCase)) continue;
            var entries = ReadJson<Dictionary<string, string>>(path, $"localised string table '{locale}'");
            var table = new LocalisedStringTable { Locale = locale };
            foreach (var (key, value) in entries.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                table.Entries[key] = value;
            project.LocalisedStrings.Add(table);
        }
    }

    /// <summary>
    /// User state is optional. Breakpoints are grouped by file, and the indexer assignment means a
    /// later entry for the same file and line replaces the earlier condition. Watchpoints need both
    /// expressions, and their name falls back to the expression. Missing watch and watchpoint ids
    /// get GUIDs in "N" form, 32 hex digits with no hyphens, unlike the "D" form used for sources.
    /// </summary>
    private static void LoadUserState(string packageRoot, TelsarenSolution solution)
    {
        var path = SolutionPackageFormat.UserStatePath(packageRoot);
        if (!File.Exists(path)) return;

        var state = ReadJson<PackageUserStateDto>(path, "user state");
        EnsureSupportedVersion(state.Version, "user state");

        foreach (var breakpoint in state.Breakpoints)
        {
            if (string.IsNullOrWhiteSpace(breakpoint.File)) continue;
            if (!solution.Breakpoints.TryGetValue(breakpoint.File, out var lines))
            {
                lines = [];
                solution.Breakpoints[breakpoint.File] = lines;
            }
            lines[breakpoint.Line] = breakpoint.Condition;
        }

        foreach (var watchpoint in state.Watchpoints)
        {
            if (string.IsNullOrWhiteSpace(watchpoint.Expression) ||
                string.IsNullOrWhiteSpace(watchpoint.ExpectedExpression))
            {
                continue;
            }

            solution.Watchpoints.Add(new WatchpointSpec
            {
                Id = string.IsNullOrWhiteSpace(watchpoint.Id) ? Guid.NewGuid().ToString("N") : watchpoint.Id,
                Name = string.IsNullOrWhiteSpace(watchpoint.Name) ? watchpoint.Expression : watchpoint.Name,
                Expression = watchpoint.Expression,
                ExpectedExpression = watchpoint.ExpectedExpression,
                IsEnabled = watchpoint.IsEnabled
            });
        }

        foreach (var item in state.Watches)
        {
            if (string.IsNullOrWhiteSpace(item.Expression)) continue;
            solution.Watches.Add(new WatchExpressionSpec
            {
                Id = string.IsNullOrWhiteSpace(item.Id) ? Guid.NewGuid().ToString("N") : item.Id,
                Expression = item.Expression
            });
        }
    }

    /// <summary>
    /// The duplicate search is delegated to SourceFileNameRules, and the scope text only labels the
    /// error.
    /// </summary>
    private static void EnsureNoDuplicateSources(string scope, IEnumerable<SourceFile> sources)
    {
        if (!SourceFileNameRules.TryFindDuplicateName(sources, out var duplicate)) return;
        throw new InvalidOperationException(
            $"Invalid .objosln package: {scope} contains more than one source file named '{duplicate}'.");
    }

    /// <summary>
    /// The duplicate search and the message text both come from ProjectNameRules.
    /// </summary>
    private static void EnsureNoDuplicateProjects(IEnumerable<TelsarenProject> projects)
    {
        if (!ProjectNameRules.TryFindDuplicateName(projects, out var duplicate)) return;
        throw new InvalidOperationException(
            $"Invalid .objosln package: {ProjectNameRules.FormatDuplicateNameMessage(duplicate!)}");
    }

    /// <summary>
    /// Accepts versions 1 through 12 inclusive. Example: 0, which ReadManifestVersion returns for a
    /// missing field, and 13 are both rejected.
    /// </summary>
    private static void EnsureSupportedVersion(int version, string scope)
    {
        if (version <= 0 || version > 12)
        {
            throw new InvalidOperationException(
                $"Unsupported .objosln {scope} format version {version}.");
        }
    }

    /// <summary>
    /// Parses leniently, allowing trailing commas and comments, and looks for the version property
    /// by case-insensitive name. Exactly one match is required, and it must be a number that fits
    /// an Int32; otherwise 0 is returned. Example: "3" as a string, 3.5, or having both "Version"
    /// and "version" all yield 0.
    /// </summary>
    private static int ReadManifestVersion(string manifestPath)
    {
        try
        {
            using var document = JsonDocument.Parse(
                File.ReadAllText(manifestPath),
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
            var versionCandidates = document.RootElement
                .EnumerateObject()
                .Where(property => property.Name.Equals(nameof(PackageSolutionDto.Version), StringComparison.OrdinalIgnoreCase))
                .ToArray();
            return versionCandidates.Length == 1
                && versionCandidates[0].Value.ValueKind == JsonValueKind.Number
                && versionCandidates[0].Value.TryGetInt32(out var version)
                    ? version
                    : 0;
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                "Invalid .objosln package: cannot read solution manifest: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Deserializes with the shared package options. A JSON literal null throws an "empty" error,
    /// and parse errors are rewrapped with the description. The attribute keeps T's public
    /// properties available when the app is trimmed.
    /// </summary>
    private static T ReadJson<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicProperties)] T>(
        string path, string description)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<T>(stream, SolutionPackageFormat.JsonOptions)
                ?? throw new InvalidOperationException($"Invalid .objosln package: empty {description}.");
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException(
                $"Invalid .objosln package: cannot read {description}: {ex.Message}", ex);
        }
    }

}
