/*
 * Turns an in-memory solution into a ZIP archive of XML, JSON and raw byte entries, or hands it to
 * the package writer for a directory layout. Save validates first, including the compatibility
 * gate, theme checks and archive-only name and path checks, then normalises source code and
 * writes. Only after the write returns does it clear dirty flags and record the new path, format
 * and studio version. WriteArchive runs the same archive checks but leaves solution state alone,
 * normalising code only as it goes into each entry. Archive output is built in a sibling temporary
 * file that replaces the target only after every entry has been written.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.IO;

/// <summary>
/// Saves an <see cref="TelsarenSolution"/> to disk as either a .telsaren archive
/// (ZIP containing XML files) or a package directory.
/// </summary>
public static class SolutionWriter
{
    /// <summary>
    /// Saves using the file path's detected storage format,
    /// writing either an archive or a package directory.
    /// </summary>
    public static void Save(TelsarenSolution solution, string filePath)
    {
        // Runs before any theme, archive or package check, so a failure raised by the
        // compatibility model stops the save before any output is created.
        solution.Compatibility.EnsureWritable();
        foreach (var project in solution.Projects)
        {
            // Theme validation applies to every project whatever the target format, unlike the
            // archive-only checks further down.
            AppThemeStorage.ValidateProject(project);
        }

        // The format comes from the destination path, not from solution.StorageFormat, so saving
        // to a new path can switch an archive solution to a package or back; StorageFormat is
        // updated to match at the end.
        var format = SolutionPathHelper.DetectStorageFormat(filePath);
        if (format == SolutionStorageFormat.Package)
        {
            // The path map is used here only to preflight each project's theme directory, so that
            // a problem there surfaces before the package writer touches anything.
            var pathMap = SolutionPackagePathMap.ForSave(filePath);
            foreach (var project in solution.Projects)
            {
                AppThemeStorage.PreflightPackage(pathMap.GetProjectThemesDirectory(project));
            }
        }

        // Archive-specific naming, path and plugin checks run only for archives; package saves go
        // straight on to normalisation after the theme preflight.
        if (format == SolutionStorageFormat.Archive)
            ValidateArchive(solution);

        // Normalisation is applied to the solution itself before either writer runs, which is why
        // the archive path below passes normalizeSourceCode: false instead of normalising each
        // file a second time.
        SourceCodeNormalizer.NormalizeSolution(solution);

        if (format == SolutionStorageFormat.Package)
            SolutionPackageWriter.Save(solution, filePath, false);
        else
            WriteArchiveCore(solution, filePath, normalizeSourceCode: false);

        // Dirty flags are cleared only once the writer has returned; if writing throws, every IDE
        // script, shared source and project source keeps its flag and still shows as unsaved.
        foreach (var script in solution.IdeScripts)
            script.IsDirty = false;
        foreach (var source in solution.SharedCode)
            source.IsDirty = false;
        foreach (var project in solution.Projects)
            foreach (var source in project.Sources)
                source.IsDirty = false;

        // This records the version on the model; solution.xml writes StudioBuildInfo.Version on
        // its own, so the two agree only because both read the same build value.
        solution.LastSavedStudioVersion = StudioBuildInfo.Version;
        // For a package save the stored path becomes the manifest file inside the package, not the
        // path the caller passed, so later saves and reloads address the manifest.
        solution.FilePath = format == SolutionStorageFormat.Package
            ? SolutionPathHelper.GetPackageManifestPathForSave(filePath)
            : filePath;
        solution.StorageFormat = format;
    }

    /// <summary>
    /// Writes a .telsaren archive. The solution's file path, storage format
    /// and dirty flags are left unchanged.
    /// </summary>
    public static void WriteArchive(TelsarenSolution solution, string filePath)
    {
        // Runs the same prechecks as an archive Save but skips the package preflight and the
        // in-place normalisation, because the solution is not to be modified here.
        solution.Compatibility.EnsureWritable();
        foreach (var project in solution.Projects)
        {
            AppThemeStorage.ValidateProject(project);
        }

        ValidateArchive(solution);

        // normalizeSourceCode is true because nothing normalised the solution beforehand;
        // normalised text goes into each source entry while file.Code is passed through unchanged.
        WriteArchiveCore(solution, filePath, normalizeSourceCode: true);
    }

    /// <summary>
    /// Writes all entries into filePath + ".tmp", closes the ZIP, deletes any existing target and
    /// moves the temp file into place. If any entry writer or validation inside the loop throws,
    /// the move never happens, the existing target is left as it was and the finally block removes
    /// the partial temp file.
    /// </summary>
    private static void WriteArchiveCore(TelsarenSolution solution, string filePath, bool normalizeSourceCode)
    {
        // For a target of "Demo.telsaren" the work file is "Demo.telsaren.tmp" in the same
        // directory.
        var tempPath = filePath + ".tmp";
        // Captured before the old file is deleted, because the moved temp file would otherwise
        // carry its own creation time instead of the original one.
        var creationTimeUtc = TryGetCreationTimeUtc(filePath);
        try
        {
            // The using block must end before File.Move: disposing the ZipArchive finishes the
            // archive and releases the file handle on tempPath.
            using (var zip = ZipFile.Open(tempPath, ZipArchiveMode.Create))
            {
                // Solution-level entries come first: solution.xml, IDE scripts, then breakpoints,
                // watchpoints and watches, each of the last three only when there is something to
                // write.
                WriteSolutionXml(zip, solution);
                SolutionIdeScriptStorage.WriteArchive(zip, solution);
                WriteBreakpointsXml(zip, solution);
                WriteWatchpointsXml(zip, solution);
                WriteWatchesXml(zip, solution);
                // Adds the lock file and embedded package archives only when the plugin state
                // holds a lock.
                WritePluginState(zip, solution.PluginState);

                // Shared source files
                foreach (var file in solution.SharedCode)
                    WriteSourceXml(zip, $"Shared/Sources/{GetArchiveSourceFileName(file)}.xml",
                        file, normalizeSourceCode);

                // Shared image assets
                WriteImageAssets(zip, "Shared/Assets/Images", solution.SharedImageAssets);
                // Shared resource files sit beside shared images under Shared/Resources/Files,
                // keyed by each file's relative path.
                WriteResourceFiles(zip, "Shared/Resources/Files", solution.SharedResourceFiles);

                // Projects
                foreach (var project in solution.Projects)
                {
                    // The folder is named after the project, matching the path attribute that
                    // WriteSolutionXml records; ValidateArchive has already rejected duplicate
                    // project names, so two projects cannot write into one folder.
                    var projDir = $"Projects/{project.Name}";
                    WriteProjectXml(zip, $"{projDir}/project.xml", project);

                    foreach (var file in project.Sources)
                    {
                        // Application sources go under Sources and test sources under Tests; any
                        // other scope throws ArgumentOutOfRangeException, which aborts the whole
                        // archive and leaves only the temp file to be cleaned up.
                        var sub = file.BuildScope switch
                        {
                            SourceBuildScope.Application => "Sources",
                            SourceBuildScope.Test => "Tests",
                            _ => throw new ArgumentOutOfRangeException(nameof(file.BuildScope))
                        };
                        // Entries are named by source Id, not display name; for example a test
                        // file with Id "abc" in project App becomes Projects/App/Tests/abc.xml,
                        // while its name is kept as an attribute inside.
                        WriteSourceXml(zip, $"{projDir}/{sub}/{GetArchiveSourceFileName(file)}.xml",
                            file, normalizeSourceCode);
                    }

                    WriteImageAssets(zip, $"{projDir}/Assets/Images", project.ImageAssets);
                    WriteResourceFiles(zip, $"{projDir}/Resources/Files", project.ResourceFiles);
                    // Theme files for the project are written by the theme storage under the same
                    // project directory.
                    AppThemeStorage.WriteArchive(zip, projDir, project);
                    WriteLocalisedStringTables(zip, projDir, project);

                    // Each icon representation becomes a PNG entry named after its key, for
                    // example key "256" gives Assets/AppIcons/256.png.
                    foreach (var (key, data) in project.AppIcons.Representations)
                        WriteBytes(zip, $"{projDir}/Assets/AppIcons/{key}.png", data);
                    if (project.AppIconData != null)
                        WriteBytes(zip, $"{projDir}/Assets/AppIcon.png", project.AppIconData);
                    // The installer background is written only when both the image bytes and a
                    // configured background name exist; bytes with no name, or a name with no
                    // bytes, produce no entry.
                    if (project.MacDmgBackgroundData != null
                        && !string.IsNullOrWhiteSpace(project.Metadata.Installer.MacDmgBackground))
                    {
                        var macDmgBackgroundFileName = GetMacDmgBackgroundFileName(project.Metadata);
                        if (!string.IsNullOrWhiteSpace(macDmgBackgroundFileName))
                            WriteBytes(zip, $"{projDir}/Assets/Installer/{macDmgBackgroundFileName}",
                                project.MacDmgBackgroundData);
                    }
                }
            }

            // Replace the previous file
            if (File.Exists(filePath))
                File.Delete(filePath);
            // Renames the finished temp archive to the target name, after the previous file has
            // been removed.
            File.Move(tempPath, filePath);
            // The last write time is read straight after the move and handed over, so the restore
            // step can put it back if changing the creation time alters it.
            RestoreCreationTimeUtc(filePath, creationTimeUtc, File.GetLastWriteTimeUtc(filePath));
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only deletes it when
            // something failed; cleanup errors are swallowed so they cannot hide the exception
            // that ended the save.
            if (File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { /* ignore cleanup failure */ }
            }
        }
    }

    /// <summary>
    /// Returns null when the target does not exist yet or its creation time cannot be read for IO,
    /// access or platform reasons; null tells RestoreCreationTimeUtc to do nothing.
    /// </summary>
    private static DateTime? TryGetCreationTimeUtc(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        try { return File.GetCreationTimeUtc(filePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies the original creation time onto the newly moved file so replacing an archive does not
    /// look like creating a new one.
    /// </summary>
    private static void RestoreCreationTimeUtc(string filePath, DateTime? creationTimeUtc, DateTime savedLastWriteTimeUtc)
    {
        if (!creationTimeUtc.HasValue)
            return;

        try
        {
            File.SetCreationTimeUtc(filePath, creationTimeUtc.Value);
            // The write time is compared and put back only if setting the creation time changed
            // it, so the file's last write time stays the moment this save finished.
            if (File.GetLastWriteTimeUtc(filePath) != savedLastWriteTimeUtc)
                File.SetLastWriteTimeUtc(filePath, savedLastWriteTimeUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The saved archive is valid even if the platform refuses to reset the container timestamps.
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure throws, so nothing has been written when a
    /// problem is reported. Mobile navigation is checked only when present, while iOS platform
    /// metadata is always checked.
    /// </summary>
    private static void ValidateArchive(TelsarenSolution solution)
    {
        foreach (var project in solution.Projects)
        {
            project.Metadata.MobileNavigation?.EnsureValid();
            project.Metadata.MobilePlatform.Ios.EnsureValid();
        }

        SolutionIdeScriptStorage.Validate(solution.IdeScripts);
        ValidateProjectNames(solution, "Cannot save .telsaren archive");
        ValidateSourceArchiveNames(solution);
        ValidateAssetPaths(solution);
        ValidateResourceFiles(solution);
        // Plugin state is checked against the whole solution last, after all name and path checks
        // have passed.
        solution.PluginState.ValidateFor(solution);
    }

    /// <summary>
    /// With no lock, no Packages entries are written at all. With one, the lock is written as
    /// canonical JSON in UTF-8 and each package marked "embedded" has its stored bytes copied to
    /// the entry path given by its ArchivePath; other storage kinds write nothing here.
    /// </summary>
    private static void WritePluginState(ZipArchive zip, SolutionPluginState state)
    {
        if (!state.HasLock) return;
        WriteBytes(zip, "Packages/telsaren.lock.json",
            System.Text.Encoding.UTF8.GetBytes(state.Lock.ToCanonicalJson()));
        foreach (var package in state.Lock.Packages)
            if (package.Storage == "embedded")
                WriteBytes(zip, package.ArchivePath, state.GetArchiveBytes(package.ArchivePath));
    }

    /// <summary>
    /// Assets are sorted case-insensitively by logical path and variants by scale then relative
    /// path, so the entry order does not depend on the order of the in-memory lists. Only the
    /// variant path forms the entry name: a variant at "icons/logo.png" in the shared scope becomes
    /// Shared/Assets/Images/icons/logo.png.
    /// </summary>
    private static void WriteImageAssets(ZipArchive zip, string rootPath, IEnumerable<ImageAsset> assets)
    {
        foreach (var asset in assets.OrderBy(a => a.LogicalPath, StringComparer.OrdinalIgnoreCase))
        {
            foreach (var variant in asset.Variants.OrderBy(v => v.Scale).ThenBy(v => v.RelativePath, StringComparer.OrdinalIgnoreCase))
                WriteBytes(zip, $"{rootPath}/{variant.RelativePath}", variant.Data);
        }
    }

    /// <summary>
    /// Sorted case-insensitively by relative path so the entry order is stable; each resource is
    /// written uncompressed at rootPath plus its relative path as stored.
    /// </summary>
    private static void WriteResourceFiles(ZipArchive zip, string rootPath, IEnumerable<ProjectResourceFile> resources)
    {
        foreach (var resource in resources.OrderBy(r => r.RelativePath, StringComparer.OrdinalIgnoreCase))
            WriteBytes(zip, $"{rootPath}/{resource.RelativePath}", resource.Data);
    }

    /// <summary>
    /// The caller's prefix leads the message, giving, for example, "Cannot save .telsaren archive:
    /// " followed by the duplicate-name text built by ProjectNameRules.
    /// </summary>
    private static void ValidateProjectNames(TelsarenSolution solution, string prefix)
    {
        if (ProjectNameRules.TryFindDuplicateName(solution.Projects, out var duplicate))
        {
            throw new InvalidOperationException($"{prefix}: {ProjectNameRules.FormatDuplicateNameMessage(duplicate!)}");
        }
    }

    /// <summary>
    /// Shared code and each project are checked as separate scopes, so the same source name may
    /// appear once in shared code and once in each project.
    /// </summary>
    private static void ValidateSourceArchiveNames(TelsarenSolution solution)
    {
        ValidateSourceArchiveNames("shared code", solution.SharedCode);
        foreach (var project in solution.Projects)
        {
            ValidateSourceArchiveNames($"project '{project.Name}'", project.Sources);
        }
    }

    /// <summary>
    /// Every name is checked for validity before duplicates are looked for, so an invalid name is
    /// reported even if a duplicate also exists. The scope string only labels the message.
    /// </summary>
    private static void ValidateSourceArchiveNames(string scope, IEnumerable<SourceFile> sources)
    {
        foreach (var file in sources)
        {
            if (!SourceFileNameRules.IsValidArchiveSourceName(file.Name))
            {
                throw new InvalidOperationException(
                    $"Cannot save .telsaren archive: {scope} contains a source file with an invalid name '{file.Name}'. " +
                    "Source item names cannot be empty or contain path separators.");
            }
        }

        if (SourceFileNameRules.TryFindDuplicateName(sources, out var duplicate))
        {
            throw new InvalidOperationException(
                $"Cannot save .telsaren archive: {scope} contains more than one source file named '{duplicate}'. " +
                "Source item names must be unique within the same namespace or module container.");
        }
    }

    /// <summary>
    /// Shared images and each project's images are separate scopes; a logical path may repeat
    /// across scopes but not within one.
    /// </summary>
    private static void ValidateAssetPaths(TelsarenSolution solution)
    {
        ValidateAssetPaths("shared solution", solution.SharedImageAssets);
        foreach (var project in solution.Projects)
            ValidateAssetPaths($"project '{project.Name}'", project.ImageAssets);
    }

    /// <summary>
    /// Logical paths must be unique case-insensitively across the scope. Within one asset, each
    /// variant path must normalise successfully, raw variant paths must differ case-insensitively
    /// and scales must differ, so two variants at scale 2 are rejected even when their paths
    /// differ. Variant paths are only compared within an asset, not across assets.
    /// </summary>
    private static void ValidateAssetPaths(string scope, IEnumerable<ImageAsset> assets)
    {
        var logicalPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var asset in assets)
        {
            if (!logicalPaths.Add(asset.LogicalPath))
                throw new InvalidOperationException(
                    $"Cannot save .telsaren archive: {scope} contains more than one image asset at '{asset.LogicalPath}'.");
            var variantPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scales = new HashSet<double>();
            foreach (var variant in asset.Variants)
            {
                if (!ProjectResourcePathHelper.TryNormalizeRelativePath(variant.RelativePath, out _, out var error))
                    throw new InvalidOperationException(
                        $"Cannot save .telsaren archive: {scope} image asset '{asset.LogicalPath}' has an invalid path '{variant.RelativePath}'. {error}");
                if (!variantPaths.Add(variant.RelativePath) || !scales.Add(variant.Scale))
                    throw new InvalidOperationException(
                        $"Cannot save .telsaren archive: {scope} image asset '{asset.LogicalPath}' contains duplicate variants.");
            }
        }
    }

    /// <summary>
    /// Shared resources and each project's resources are validated as separate scopes, mirroring
    /// how they are written under separate root folders.
    /// </summary>
    private static void ValidateResourceFiles(TelsarenSolution solution)
    {
        ValidateResourceFiles("shared solution", solution.SharedResourceFiles);
        foreach (var project in solution.Projects)
            ValidateResourceFiles($"project '{project.Name}'", project.ResourceFiles);
    }

    /// <summary>
    /// Uniqueness is tested on the normalised path and ignores case, so "Data/a.txt" and
    /// "data/A.txt" count as the same file and the second one throws.
    /// </summary>
    private static void ValidateResourceFiles(string scope, IEnumerable<ProjectResourceFile> resources)
    {
        var relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var resource in resources)
        {
            if (!ProjectResourcePathHelper.TryNormalizeRelativePath(resource.RelativePath, out var relativePath, out var error))
                throw new InvalidOperationException(
                    $"Cannot save .telsaren archive: {scope} contains a resource file with an invalid path '{resource.RelativePath}'. {error}");
            if (!relativePaths.Add(relativePath))
                throw new InvalidOperationException(
                    $"Cannot save .telsaren archive: {scope} contains more than one resource file at '{relativePath}'.");
        }
    }

    /// <summary>
    /// Builds the solution.xml manifest, which lists each project's id, name, type and folder path
    /// "Projects/{name}", the same folder WriteArchiveCore fills. The version attribute comes from
    /// SolutionPackageFormat for this solution.
    /// </summary>
    private static void WriteSolutionXml(ZipArchive zip, TelsarenSolution solution)
    {
        var root = new XElement("TelsarenSolution",
            new XAttribute("version", SolutionPackageFormat.WriteVersion(solution)),
            new XElement("Id", solution.Id),
            new XElement("Name", solution.Name),
            new XElement("LastSavedStudioVersion", StudioBuildInfo.Version),
            new XElement("ActiveProject", solution.ActiveProjectName),
            new XElement("ApplicationProjectId", solution.ApplicationProjectId),
            new XElement("Projects",
                solution.Projects.Select(p => new XElement("Project",
                    new XAttribute("id", p.Id),
                    new XAttribute("path", $"Projects/{p.Name}"),
                    new XAttribute("name", p.Name),
                    new XAttribute("type", p.Type.ToString())))));
        // Optional sections are left out entirely when empty rather than written as empty
        // elements.
        if (solution.EmptySharedFolders.Count > 0)
        {
            root.Add(new XElement("EmptyFolders",
                solution.EmptySharedFolders.Select(f =>
                    new XElement("Folder", new XAttribute("path", f)))));
        }
        if (!string.IsNullOrEmpty(solution.AiCustomInstructions))
        {
            // Custom instructions are wrapped in CDATA so their text goes in unescaped as a single
            // node.
            root.Add(new XElement("AiCustomInstructions", new XCData(solution.AiCustomInstructions)));
        }
        // The IDE script manifest and the list of executable shared resources are added at the end
        // of the root element.
        root.Add(SolutionIdeScriptStorage.ArchiveManifest(solution));
        AddExecutableResources(root, solution.SharedResourceFiles);

        WriteXml(zip, "solution.xml", new XDocument(root));
    }

    /// <summary>
    /// Path.GetFileName strips any directories, so "art/bg.png" becomes "bg.png"; when the setting
    /// yields no file name, such as a value ending in a separator, "DmgBackground.png" is used
    /// instead.
    /// </summary>
    private static string? GetMacDmgBackgroundFileName(ProjectMetadata metadata)
    {
        var fileName = Path.GetFileName(metadata.Installer.MacDmgBackground);
        return string.IsNullOrWhiteSpace(fileName) ? "DmgBackground.png" : fileName;
    }

    /// <summary>
    /// Writes project.xml with identity, type and build settings. Flags appear only when true,
    /// strings only when non-empty and lists only when they have items; LINQ to XML ignores the
    /// null children, so unset settings produce no elements.
    /// </summary>
    private static void WriteProjectXml(ZipArchive zip, string path, TelsarenProject project)
    {
        var bs = project.BuildSettings;
        var root = new XElement("TelsarenProject",
            new XAttribute("version", SolutionPackageFormat.WriteVersion(project)),
            new XElement("Id", project.Id),
            new XElement("Name", project.Name),
            new XElement("Type", project.Type.ToString()),
            new XElement("BuildSettings",
                new XElement("AppName", bs.AppName),
                new XElement("MajorVersion", bs.MajorVersion),
                new XElement("MinorVersion", bs.MinorVersion),
                new XElement("PatchVersion", bs.PatchVersion),
                new XElement("CommandLineArgs", bs.CommandLineArgs),
                bs.IncludeODBCSupport ? new XElement("IncludeODBCSupport", "true") : null,
                bs.IncludeVideoSupport ? new XElement("IncludeVideoSupport", "true") : null,
                !string.IsNullOrEmpty(bs.DefaultWindow) ? new XElement("DefaultWindow", bs.DefaultWindow) : null,
                !string.IsNullOrEmpty(bs.DefaultWebPage) ? new XElement("DefaultWebPage", bs.DefaultWebPage) : null,
                !string.IsNullOrEmpty(bs.DefaultMobilePage) ? new XElement("DefaultMobilePage", bs.DefaultMobilePage) : null,
                !string.IsNullOrEmpty(bs.WebRequestHandler) ? new XElement("WebRequestHandler", bs.WebRequestHandler) : null,
                bs.WorkerProjectIds.Count > 0
                    ? new XElement("WorkerProjects",
                        bs.WorkerProjectIds.Select(id => new XElement("Project", new XAttribute("id", id))))
                    : null,
                bs.TargetRids.Count > 0
                    ? new XElement("TargetRids",
                        bs.TargetRids.Select(r => new XElement("Rid", r)))
                    : null));

        // Metadata is written only when it is not empty, so projects with untouched metadata carry
        // no Metadata element.
        if (!project.Metadata.IsEmpty())
        {
            root.Add(WriteProjectMetadata(project.Metadata));
        }

        if (project.EmptyFolders.Count > 0)
        {
            root.Add(new XElement("EmptyFolders",
                project.EmptyFolders.Select(f =>
                    new XElement("Folder", new XAttribute("path", f)))));
        }
        // Executable project resources are recorded in project.xml because the resource entries
        // themselves are plain byte entries.
        AddExecutableResources(root, project.ResourceFiles);

        WriteXml(zip, path, new XDocument(root));
    }

    /// <summary>
    /// Collects executable resources by normalised path, removes duplicates and sorts
    /// case-insensitively, so "Tools/run" and "tools/run" are listed once; when none are executable
    /// no element is added.
    /// </summary>
    private static void AddExecutableResources(
        XElement root,
        IEnumerable<ProjectResourceFile> resourceFiles)
    {
        var executablePaths = resourceFiles
            .Where(resource => resource.IsExecutable)
            .Select(resource => ProjectResourcePathHelper.NormalizeRelativePath(resource.RelativePath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (executablePaths.Count == 0)
        {
            return;
        }

        root.Add(new XElement(
            "ExecutableResources",
            executablePaths.Select(path => new XElement("Resource", new XAttribute("path", path)))));
    }

    /// <summary>
    /// Builds one source entry: identity and scope as attributes, optional attributes only when
    /// set, code and layout as CDATA, then inspector behaviour and notes when present.
    /// </summary>
    private static void WriteSourceXml(ZipArchive zip, string path, SourceFile file, bool normalizeSourceCode)
    {
        // Usually a no-op, because GetArchiveSourceFileName has already ensured the Id for the
        // entry name, so the id attribute and the entry name carry the same value.
        EnsureSourceId(file);
        // When normalizeSourceCode is false the caller has already normalised the solution, so
        // file.Code is written as is.
        var code = normalizeSourceCode
            ? SourceCodeNormalizer.NormalizeSourceCode(file.Code)
            : file.Code;
        var root = new XElement("Source",
            new XAttribute("id", file.Id),
            new XAttribute("name", file.Name),
            new XAttribute("kind", file.Kind.ToString()),
            new XAttribute("buildScope", file.BuildScope.ToString()));
        if (!string.IsNullOrEmpty(file.Namespace))
            root.Add(new XAttribute("namespace", file.Namespace));
        if (!string.IsNullOrEmpty(file.Folder))
            root.Add(new XAttribute("folder", file.Folder));
        if (!string.IsNullOrEmpty(file.ParentModule))
            root.Add(new XAttribute("parentModule", file.ParentModule));
        if (!string.IsNullOrEmpty(file.ParentModuleId))
            root.Add(new XAttribute("parentModuleId", file.ParentModuleId));
        if (file.AvailableInDesigner)
            root.Add(new XAttribute("availableInDesigner", "true"));
        AddDesignerDefaultSizeAttribute(root, "designerDefaultWidth", file.DesignerDefaultWidth);
        AddDesignerDefaultSizeAttribute(root, "designerDefaultHeight", file.DesignerDefaultHeight);

        root.Add(new XElement("Code", new XCData(code)));

        // Layouts are normalised by LayoutSerializer before being stored, and only when the file
        // has one.
        if (file.Layout != null)
            root.Add(new XElement("Layout", new XCData(LayoutSerializer.Normalise(file.Layout))));

        if (file.InspectorBehaviour.Count > 0)
        {
            root.Add(new XElement("InspectorBehaviour",
                file.InspectorBehaviour
                    .Where(property => !string.IsNullOrWhiteSpace(property.Name))
                    .Select(property =>
                    {
                        var element = new XElement("Property",
                            new XAttribute("name", property.Name),
                            new XAttribute("visible", property.IsVisible ? "true" : "false"));
                        if (!string.IsNullOrWhiteSpace(property.Label))
                            element.Add(new XAttribute("label", property.Label));
                        if (!string.IsNullOrWhiteSpace(property.Category))
                            element.Add(new XAttribute("category", property.Category));
                        if (!string.IsNullOrWhiteSpace(property.DefaultValue))
                            element.Add(new XAttribute("defaultValue", property.DefaultValue));
                        return element;
                    })));
        }

        if (file.Notes.Count > 0)
        {
            root.Add(new XElement("Notes",
                file.Notes.Select(n =>
                {
                    var el = new XElement("Note",
                        new XAttribute("name", n.Name),
                        new XCData(n.Content));
                    // The preview attribute is written only when true; a note's content is its
                    // CDATA text.
                    if (n.IsPreviewMode) el.Add(new XAttribute("preview", "true"));
                    return el;
                })));
        }

        var doc = new XDocument(root);
        WriteXml(zip, path, doc);
    }

    /// <summary>
    /// Writes the attribute only for a finite positive value, using invariant "G" formatting so
    /// 320.5 is always "320.5" whatever the current culture; null, NaN, infinities, zero and
    /// negatives are omitted.
    /// </summary>
    private static void AddDesignerDefaultSizeAttribute(
        XElement element,
        string name,
        double? value)
    {
        if (value is not { } width || !double.IsFinite(width) || width <= 0)
            return;

        element.Add(new XAttribute(name, width.ToString("G", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// The entry name is the source Id, assigned on demand, so it does not change when a file is
    /// renamed.
    /// </summary>
    private static string GetArchiveSourceFileName(SourceFile file)
    {
        EnsureSourceId(file);
        return file.Id;
    }

    /// <summary>
    /// A blank Id is replaced with a new GUID in "D" form (hyphenated) and stored on the file, so
    /// it stays the same on later saves.
    /// </summary>
    private static void EnsureSourceId(SourceFile file)
    {
        if (string.IsNullOrWhiteSpace(file.Id))
            file.Id = Guid.NewGuid().ToString("D");
    }

    /// <summary>
    /// breakpoints.xml is skipped unless at least one file has a breakpoint. Each (file, line) pair
    /// becomes one element; the condition attribute is omitted only when the condition is null, so
    /// an empty condition is still written.
    /// </summary>
    private static void WriteBreakpointsXml(ZipArchive zip, TelsarenSolution solution)
    {
        var hasAny = false;
        foreach (var bps in solution.Breakpoints.Values)
            if (bps.Count > 0) { hasAny = true; break; }
        if (!hasAny) return;

        var points = new List<XElement>();
        foreach (var (file, lines) in solution.Breakpoints)
            foreach (var (line, condition) in lines)
            {
                var element = new XElement("Breakpoint",
                    new XAttribute("file", file),
                    new XAttribute("line", line));
                if (condition is not null)
                    element.Add(new XAttribute("condition", condition));
                points.Add(element);
            }

        var doc = new XDocument(new XElement("Breakpoints", points));
        WriteXml(zip, "breakpoints.xml", doc);
    }

    /// <summary>
    /// Watchpoints missing an expression or expected value are skipped. A blank Id gets a new
    /// "N"-form GUID for the written attribute only; the spec keeps its blank Id, so each save
    /// writes a different one for it.
    /// </summary>
    private static void WriteWatchpointsXml(ZipArchive zip, TelsarenSolution solution)
    {
        if (solution.Watchpoints.Count == 0) return;

        var watchpoints = new List<XElement>();
        foreach (var spec in solution.Watchpoints)
        {
            if (string.IsNullOrWhiteSpace(spec.Expression)
                || string.IsNullOrWhiteSpace(spec.ExpectedExpression))
                continue;
            watchpoints.Add(new XElement("Watchpoint",
                new XAttribute("id", string.IsNullOrWhiteSpace(spec.Id) ? Guid.NewGuid().ToString("N") : spec.Id),
                new XAttribute("name", spec.Name),
                new XAttribute("expression", spec.Expression),
                new XAttribute("expected", spec.ExpectedExpression),
                new XAttribute("enabled", spec.IsEnabled)));
        }

        // If every watchpoint was skipped, no watchpoints.xml entry is created.
        if (watchpoints.Count == 0) return;

        var doc = new XDocument(new XElement("Watchpoints", watchpoints));
        WriteXml(zip, "watchpoints.xml", doc);
    }

    /// <summary>
    /// Watches with blank expressions are dropped; as with watchpoints, a blank Id is replaced only
    /// in the output, not on the watch itself.
    /// </summary>
    private static void WriteWatchesXml(ZipArchive zip, TelsarenSolution solution)
    {
        var watches = solution.Watches
            .Where(w => !string.IsNullOrWhiteSpace(w.Expression))
            .Select(w => new XElement("Watch",
                new XAttribute("id", string.IsNullOrWhiteSpace(w.Id) ? Guid.NewGuid().ToString("N") : w.Id),
                new XAttribute("expression", w.Expression)))
            .ToList();
        if (watches.Count == 0) return;

        var doc = new XDocument(new XElement("Watches", watches));
        WriteXml(zip, "watches.xml", doc);
    }

    /// <summary>
    /// XML entries use the archive's default compression. The using disposes the entry stream
    /// before the next entry is created, which a ZIP in Create mode needs since only one entry may
    /// be open for writing at a time.
    /// </summary>
    private static void WriteXml(ZipArchive zip, string entryPath, XDocument doc)
    {
        var entry = zip.CreateEntry(entryPath);
        using var stream = entry.Open();
        doc.Save(stream);
    }

    /// <summary>
    /// Byte entries, such as images, icons, JSON and resources, are stored with no compression,
    /// unlike the XML entries.
    /// </summary>
    private static void WriteBytes(ZipArchive zip, string entryPath, byte[] data)
    {
        var entry = zip.CreateEntry(entryPath, CompressionLevel.NoCompression);
        using var stream = entry.Open();
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Writes one JSON file per locale under Resources/Strings. Tables with blank locales are
    /// skipped and the rest are sorted case-insensitively; the trimmed locale is the file name, so
    /// " fr-FR " becomes fr-FR.json.
    /// </summary>
    private static void WriteLocalisedStringTables(
        ZipArchive zip,
        string projectDir,
        TelsarenProject project)
    {
        foreach (var table in project.LocalisedStrings
                     .Where(table => !string.IsNullOrWhiteSpace(table.Locale))
                     .OrderBy(table => table.Locale, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = table.Locale.Trim();
            // A separator in the locale would make the file name a path, so the save is aborted
            // here, mid-write; the temp archive is discarded and the target left untouched.
            if (fileName.Contains('/') || fileName.Contains('\\'))
                throw new InvalidOperationException(
                    $"Cannot save .telsaren archive: locale identifier '{fileName}' cannot contain path separators.");

            // Blank keys are dropped and the remaining keys are sorted ordinally, so "Zeta" comes
            // before "alpha".
            var entries = table.Entries
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key))
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
            var json = System.Text.Json.JsonSerializer.Serialize(
                entries,
                new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });
            WriteBytes(zip, $"{projectDir}/Resources/Strings/{fileName}.json",
                System.Text.Encoding.UTF8.GetBytes(json));
        }
    }

    /// <summary>
    /// Builds the Metadata element section by section, adding a section only when it is not empty.
    /// Within sections, values equal to the ones compared in the code are left out, such as
    /// deployment port 8080, accent colour "#2563EB", default locale "en-GB", iOS build number 1
    /// and minimum OS "17.0", so only changed settings appear in the XML.
    /// </summary>
    private static XElement WriteProjectMetadata(ProjectMetadata metadata)
    {
        var element = new XElement("Metadata");
        if (metadata.RuntimeBackend != null)
            element.Add(new XElement("RuntimeBackend", metadata.RuntimeBackend));
        // Empty associations, empty URL schemes and blank locales are filtered out first, and the
        // resulting counts decide whether those sections are written at all.
        var fileAssociations = metadata.FileAssociations.Where(a => !a.IsEmpty()).ToList();
        var urlSchemes = metadata.UrlSchemes.Where(s => !s.IsEmpty()).ToList();
        var supportedLocales = metadata.SupportedLocales.Where(locale => !string.IsNullOrWhiteSpace(locale)).ToList();
        if (!metadata.Identity.IsEmpty())
        {
            element.Add(new XElement("Identity",
                WriteValueElement("ApplicationIdentifier", metadata.Identity.ApplicationIdentifier),
                WriteValueElement("BundleIdentifier", metadata.Identity.BundleIdentifier),
                WriteValueElement("DisplayName", metadata.Identity.DisplayName),
                WriteValueElement("PublisherName", metadata.Identity.PublisherName),
                WriteValueElement("Copyright", metadata.Identity.Copyright)));
        }
        // The two flags are written in opposite senses: AllowMultipleInstances only when true and
        // TrackRecentDocuments only when false.
        if (!metadata.DesktopBehavior.IsEmpty())
        {
            element.Add(new XElement("DesktopBehavior",
                metadata.DesktopBehavior.AllowMultipleInstances
                    ? new XElement("AllowMultipleInstances", "true")
                    : null,
                !metadata.DesktopBehavior.TrackRecentDocuments
                    ? new XElement("TrackRecentDocuments", "false")
                    : null));
        }
        if (!metadata.DesktopAppearance.IsEmpty())
        {
            var appearance = metadata.DesktopAppearance;
            // Within this section DefaultThemeId and Appearance are always written, while the
            // per-platform theme ids appear only when not null.
            element.Add(new XElement("DesktopAppearance",
                new XElement("DefaultThemeId", appearance.DefaultThemeId),
                appearance.MacOSThemeId is not null ? new XElement("MacOSThemeId", appearance.MacOSThemeId) : null,
                appearance.WindowsThemeId is not null ? new XElement("WindowsThemeId", appearance.WindowsThemeId) : null,
                appearance.LinuxThemeId is not null ? new XElement("LinuxThemeId", appearance.LinuxThemeId) : null,
                new XElement("Appearance", appearance.Appearance.ToString())));
        }
        if (!metadata.ControlLibrary.IsEmpty())
        {
            element.Add(new XElement("ControlLibrary",
                metadata.ControlLibrary.ViewMode != ControlLibraryViewMode.Alphabetical
                    ? new XElement("ViewMode", metadata.ControlLibrary.ViewMode.ToString())
                    : null,
                !metadata.ControlLibrary.IncludeUiControlSubclasses
                    ? new XElement("IncludeUiControlSubclasses", "false")
                    : null,
                metadata.ControlLibrary.IncludeOptInClasses
                    ? new XElement("IncludeOptInClasses", "true")
                    : null));
        }
        // The comparison ignores case, so "en-gb" is also omitted; a blank locale writes nothing
        // because WriteValueElement returns null for it.
        if (!string.Equals(metadata.DefaultLocale, "en-GB", StringComparison.OrdinalIgnoreCase))
        {
            element.Add(WriteValueElement("DefaultLocale", metadata.DefaultLocale));
        }
        if (!metadata.WebAppearance.IsEmpty())
        {
            element.Add(new XElement("WebAppearance",
                metadata.WebAppearance.ThemeMode != Telsaren.StdLib.Web.WebThemeMode.System
                    ? new XElement("ThemeMode", metadata.WebAppearance.ThemeMode.ToString())
                    : null,
                !string.Equals(metadata.WebAppearance.AccentColour, "#2563EB", StringComparison.OrdinalIgnoreCase)
                    ? new XElement("AccentColour", metadata.WebAppearance.AccentColour)
                    : null));
        }
        if (!metadata.WebHosting.IsEmpty())
        {
            element.Add(new XElement("WebHosting",
                metadata.WebHosting.DevelopmentPort != 0
                    ? new XElement("DevelopmentPort", metadata.WebHosting.DevelopmentPort)
                    : null,
                !metadata.WebHosting.OpenBrowserOnRun
                    ? new XElement("OpenBrowserOnRun", "false")
                    : null,
                metadata.WebHosting.DeploymentPort != 8080
                    ? new XElement("DeploymentPort", metadata.WebHosting.DeploymentPort)
                    : null,
                metadata.WebHosting.DeploymentNetworkAccess
                    != Telsaren.Studio.Models.WebDeploymentNetworkAccess.LoopbackOnly
                    ? new XElement("DeploymentNetworkAccess", metadata.WebHosting.DeploymentNetworkAccess.ToString())
                    : null,
                WriteValueElement("PublicUrl", metadata.WebHosting.PublicUrl),
                metadata.WebHosting.OpenBrowserOnDeployment
                    ? new XElement("OpenBrowserOnDeployment", "true")
                    : null));
        }
        if (metadata.MobileNavigation != null)
            element.Add(MobileNavigationSerializer.Serialize(metadata.MobileNavigation));
        // The app store data is stored with a schemaVersion attribute of "1", and whatever
        // MobileAppStoreJson.Serialize returns becomes the element content.
        if (metadata.MobileAppStore != null)
            element.Add(new XElement("MobileAppStore",
                new XAttribute("schemaVersion", "1"),
                Telsaren.Studio.Models.MobileAppStoreJson.Serialize(metadata.MobileAppStore)));
        if (!metadata.MobilePlatform.IsEmpty())
        {
            var ios = metadata.MobilePlatform.Ios;
            // Device families and orientations are compared with SequenceEqual, so order matters:
            // the default members listed in a different order still cause the list to be written.
            element.Add(new XElement("MobilePlatform",
                new XElement("Ios",
                    WriteValueElement("BundleIdentifier", ios.BundleIdentifier),
                    ios.BuildNumber != 1 ? new XElement("BuildNumber", ios.BuildNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)) : null,
                    ios.UsesNonExemptEncryption ? new XElement("UsesNonExemptEncryption", "true") : null,
                    WritePrivacyElement(ios.Privacy),
                    !ios.DeviceFamilies.SequenceEqual(MobileIosPlatformMetadata.DefaultDeviceFamilies) ? new XElement("DeviceFamilies", ios.DeviceFamilies.Select(family => new XElement("Family", family.ToString()))) : null,
                    !ios.IPhoneOrientations.SequenceEqual(MobileIosPlatformMetadata.DefaultIPhoneOrientations) ? new XElement("Orientations", new XAttribute("family", MobileDeviceFamily.IPhone.ToString()), ios.IPhoneOrientations.Select(orientation => new XElement("Orientation", orientation.ToString()))) : null,
                    !ios.IPadOrientations.SequenceEqual(MobileIosPlatformMetadata.DefaultIPadOrientations) ? new XElement("Orientations", new XAttribute("family", MobileDeviceFamily.IPad.ToString()), ios.IPadOrientations.Select(orientation => new XElement("Orientation", orientation.ToString()))) : null,
                    !string.Equals(ios.MinimumOSVersion, "17.0", StringComparison.Ordinal) ? new XElement("MinimumOSVersion", ios.MinimumOSVersion) : null)));
        }
        if (!metadata.WebInstallation.IsEmpty())
        {
            element.Add(new XElement("WebInstallation",
                metadata.WebInstallation.AllowInstallation
                    ? new XElement("AllowInstallation", "true")
                    : null,
                WriteValueElement("ShortName", metadata.WebInstallation.ShortName),
                WriteValueElement("ThemeColour", metadata.WebInstallation.ThemeColour),
                WriteValueElement("BackgroundColour", metadata.WebInstallation.BackgroundColour)));
        }
        if (fileAssociations.Count > 0)
        {
            element.Add(new XElement("FileAssociations", fileAssociations.Select(a =>
                new XElement("FileAssociation",
                    WriteValueElement("Name", a.Name),
                    WriteValueElement("Role", a.Role),
                    WriteValueElement("MimeType", a.MimeType),
                    WriteValueElement("IconPath", a.IconPath),
                    WriteValueElement("MacUniformTypeIdentifier", a.MacUniformTypeIdentifier),
                    a.IsDefault ? new XElement("IsDefault", "true") : null,
                    a.Extensions.Count > 0
                        ? new XElement("Extensions", a.Extensions.Select(e => new XElement("Extension", e)))
                        : null))));
        }
        if (urlSchemes.Count > 0)
        {
            element.Add(new XElement("UrlSchemes", urlSchemes.Select(s =>
                new XElement("UrlScheme",
                    WriteValueElement("Name", s.Name),
                    WriteValueElement("Role", s.Role),
                    s.Schemes.Count > 0
                        ? new XElement("Schemes", s.Schemes.Select(value => new XElement("Scheme", value)))
                        : null))));
        }
        // Each platform block inside Signing is written only when that platform's settings are not
        // empty.
        if (!metadata.Signing.IsEmpty())
        {
            element.Add(new XElement("Signing",
                !metadata.Signing.MacOS.IsEmpty()
                    ? new XElement("MacOS",
                        WriteValueElement("SigningIdentity", metadata.Signing.MacOS.SigningIdentity),
                        WriteValueElement("TeamId", metadata.Signing.MacOS.TeamId),
                        WriteValueElement("EntitlementsFile", metadata.Signing.MacOS.EntitlementsFile),
                        WriteValueElement("NotarizationProfile", metadata.Signing.MacOS.NotarizationProfile))
                    : null,
                !metadata.Signing.Windows.IsEmpty()
                    ? new XElement("Windows",
                        WriteValueElement("AzureEndpoint", metadata.Signing.Windows.AzureEndpoint),
                        WriteValueElement("AzureAccountName", metadata.Signing.Windows.AzureAccountName),
                        WriteValueElement("AzureCertificateProfileName", metadata.Signing.Windows.AzureCertificateProfileName),
                        WriteValueElement("AzureCorrelationId", metadata.Signing.Windows.AzureCorrelationId),
                        WriteValueElement("TimestampUrl", metadata.Signing.Windows.TimestampUrl),
                        WriteValueElement("PackagePublisher", metadata.Signing.Windows.PackagePublisher))
                    : null,
                !metadata.Signing.Linux.IsEmpty()
                    ? new XElement("Linux",
                        WriteValueElement("SigningIdentity", metadata.Signing.Linux.SigningIdentity),
                        metadata.Signing.Linux.UseDetachedSignature
                            ? new XElement("UseDetachedSignature", true)
                            : null)
                    : null));
        }
        // Installer settings include MacDmgBackground, which WriteArchiveCore also needs in order
        // to decide whether to store the background image.
        if (!metadata.Installer.IsEmpty())
        {
            element.Add(new XElement("Installer",
                WriteValueElement("InstallDirectoryName", metadata.Installer.InstallDirectoryName),
                metadata.Installer.CreateDesktopShortcut
                    ? new XElement("CreateDesktopShortcut", "true")
                    : null,
                WriteValueElement("MacDmgBackground", metadata.Installer.MacDmgBackground),
                WriteValueElement("WindowsPackageDisplayName", metadata.Installer.WindowsPackageDisplayName),
                WriteValueElement("LinuxDesktopEntryName", metadata.Installer.LinuxDesktopEntryName),
                WriteValueElement("LinuxCategories", metadata.Installer.LinuxCategories)));
        }
        if (supportedLocales.Count > 0)
        {
            element.Add(new XElement("SupportedLocales",
                supportedLocales.Select(locale => new XElement("Locale", locale))));
        }
        return element;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace values, which LINQ to XML ignores as content, so
    /// blank settings never produce empty elements; non-blank values are written untrimmed.
    /// </summary>
    private static XElement? WriteValueElement(string elementName, string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : new XElement(elementName, value);
    }

    /// <summary>
    /// Returns null when there are no privacy declarations so the Ios element gets no Privacy
    /// child. Each required-reason API lists its reason codes, and each collected data type writes
    /// Linked and Tracking only when true.
    /// </summary>
    private static XElement? WritePrivacyElement(MobilePrivacyDeclarationsMetadata privacy)
    {
        if (privacy.IsEmpty())
            return null;
        return new XElement("Privacy",
            privacy.RequiredReasonApis.Count > 0
                ? new XElement("RequiredReasonApis", privacy.RequiredReasonApis.Select(api =>
                    new XElement("Api",
                        new XAttribute("category", api.Category.ToString()),
                        api.ReasonCodes.Select(code => new XElement("Reason", code)))))
                : null,
            privacy.CollectedData.Count > 0
                ? new XElement("CollectedData", privacy.CollectedData.Select(data =>
                    new XElement("Data",
                        new XAttribute("type", data.DataType.ToString()),
                        data.Linked ? new XElement("Linked", "true") : null,
                        data.Tracking ? new XElement("Tracking", "true") : null,
                        data.Purposes.Count > 0
                            ? new XElement("Purposes", data.Purposes.Select(purpose =>
                                new XElement("Purpose", purpose.ToString())))
                            : null)))
                : null,
            privacy.Tracking ? new XElement("Tracking", "true") : null,
            privacy.TrackingDomains.Count > 0
                ? new XElement("TrackingDomains", privacy.TrackingDomains.Select(domain =>
                    new XElement("Domain", domain)))
                : null);
    }
}
