/*
 * Reads a saved Telsaren solution from disk into a TelsarenSolution. Directory packages are handed
 * to SolutionPackageReader; otherwise the file is parsed as a zip archive whose solution.xml lists
 * projects, each stored under its own path. Every public entry point goes through the private
 * Load, which wraps LoadCore between two disk snapshots and compatibility inspection, so a file
 * that changes during the read is rejected. LoadCore walks the archive in a fixed order: solution
 * settings, shared sources and assets, then each project's build settings, metadata, sources,
 * icons and string tables, then debugger state, source identity repair and plugin state. Malformed
 * content is reported by throwing, mostly InvalidOperationException or InvalidDataException, and
 * Assess turns those failures into a compatibility result.
 */
using System.Globalization;
using System.IO.Compression;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Telsaren.DebugProtocol;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.WebLayout;
using Telsaren.Studio.Services;
using Telsaren.AppThemes;
using Telsaren.StdLib.Web;
using Telsaren.Runtime.Abstractions;
using Telsaren.Mobile.Layout;

namespace Telsaren.Studio.IO;

/// <summary>
/// Holds no fields, so every method works only on the arguments it receives, and separate loads
/// share no state here.
/// </summary>
public static class SolutionReader
{
    /// <summary>
    /// Uses a default inspector. Any failure is thrown to the caller instead of being folded into a
    /// compatibility result as Assess does.
    /// </summary>
    public static TelsarenSolution Load(string filePath) =>
        Load(filePath, new SolutionCompatibilityInspector());

    /// <summary>
    /// Follows the same load path as the public Load. The only difference is that the inspector is
    /// created with sourceUpdateInProgress set.
    /// </summary>
    internal static TelsarenSolution LoadForSourceUpdate(string filePath) =>
        Load(filePath, new SolutionCompatibilityInspector(sourceUpdateInProgress: true));

    /// <summary>
    /// Returns the compatibility verdict even when loading fails. The out solution is null in that
    /// case and non-null only when the whole load succeeded, including the on-disk change check.
    /// </summary>
    public static SolutionCompatibility Assess(string filePath, out TelsarenSolution? solution)
    {
        // The inspector is created here rather than inside Load so that its Result still exists
        // after an exception thrown part way through loading.
        var inspector = new SolutionCompatibilityInspector();
        // Only the exception types accepted by IsAssessmentFailure are caught. Any other exception
        // reaches the caller unchanged, and solution is then never assigned by this method.
        try { solution = Load(filePath, inspector); }
        catch (Exception exception) when (IsAssessmentFailure(exception))
        {
            solution = null;
            // If the inspector had already marked the solution Unsupported before the failure,
            // that verdict is kept. Otherwise a generic InvalidPackage entry is recorded, carrying
            // the exception message.
            if (inspector.Result.Access != SolutionAccess.Unsupported)
                inspector.Unsupported(
                    filePath, "solution", exception.Message,
                    SolutionCompatibilityCategory.InvalidPackage);
        }
        return inspector.Result;
    }

    /// <summary>
    /// Lists the exception types treated as "this file cannot be opened" rather than as a program
    /// error. IOException here also covers the changed-on-disk error that Load throws, and
    /// XmlException covers malformed entries parsed by LoadXml.
    /// </summary>
    internal static bool IsAssessmentFailure(Exception exception) =>
        exception is IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException or JsonException
            or XmlException or WebLayoutFormatException or MobileLayoutFormatException;

    /// <summary>
    /// The order of steps matters. The first snapshot is taken before anything is read, and
    /// compatibility inspection runs both before LoadCore and on its result. The second snapshot is
    /// compared only after the model is fully built, so a write that lands at any point during the
    /// read is detected.
    /// </summary>
    private static TelsarenSolution Load(
        string filePath, SolutionCompatibilityInspector compatibility)
    {
        var beforeLoad = SolutionDiskSnapshot.Capture(filePath);
        compatibility.Inspect(filePath);
        var solution = LoadCore(filePath);
        // Owned-state inspection needs the built model, so it can only run after LoadCore returns.
        // The finished result is then stored on the solution.
        compatibility.InspectOwnedState(solution, filePath);
        solution.Compatibility = compatibility.Result;
        // The second capture receives the first snapshot and its file keys, so the comparison
        // covers the same set of files that existed when loading began.
        var afterLoad = SolutionDiskSnapshot.Capture(
            filePath, beforeLoad, beforeLoad.Files.Keys.ToArray());
        // Any difference between the two snapshots throws away the loaded model. The caller has to
        // reopen the solution after the external writer has finished.
        if (!beforeLoad.CompareTo(afterLoad).IsUnchanged)
            throw new IOException(
                "The solution changed on disk while Studio was loading it. Open it " +
                "again after the external write has finished.");
        // Name recovery runs only when the compatibility result allows writing. Read-only loads
        // therefore leave SourceNameRecoveryWarnings at the value the model starts with.
        if (solution.Compatibility.CanWrite)
            solution.SourceNameRecoveryWarnings =
                SourceDeclarationNames.Recover(solution);
        // The post-load snapshot is tied to the solution, not the pre-load one, because it is the
        // disk state the finished model was checked against.
        SolutionDiskSnapshot.AssociateWithLoadedSolution(solution, afterLoad);
        return solution;
    }

    /// <summary>
    /// Builds the model with no compatibility or snapshot handling of its own. Callers reach it
    /// through Load, which wraps it in those checks.
    /// </summary>
    private static TelsarenSolution LoadCore(string filePath)
    {
        // Directory/manifest packages and legacy archives are distinct
        // formats. Dispatch first so a .telsaren directory can never be misread
        // as a zip file.
        if (SolutionPathHelper.DetectStorageFormat(filePath) == SolutionStorageFormat.Package)
            return SolutionPackageReader.Load(filePath);

        // The archive stays open for the whole method because every helper below reads entries
        // from it. The using declaration closes it on return and on any exception.
        using var zip = ZipFile.OpenRead(filePath);

        var solEntry = zip.GetEntry("solution.xml")
            ?? throw new InvalidOperationException("Invalid .telsaren file: missing solution.xml");

        // The null-forgiving Root relies on XDocument.Load having already thrown for a document
        // without a root element.
        var solXml = LoadXml(solEntry).Root!;
        // The solution-level version gates later features. Sources are scope-checked from version
        // 3, and mobile metadata needs versions 8 to 12 in both the solution and the project.
        var solutionArchiveVersion = ReadArchiveVersion(solXml, "solution");

        // The raw Id is kept so the flag can tell a reformatted GUID from a generated one. For
        // example, "{0f8fad5b-d9cb-469f-a165-70867728950e}" parses and is rewritten in D form
        // without braces, and IdWasGeneratedOnLoad stays false. By contrast, "abc" gets a fresh
        // GUID and the flag becomes true.
        var solId = solXml.Element("Id")?.Value;
        var solution = new TelsarenSolution {
            Id = NormalizeOrCreateId(solId),
            IdWasGeneratedOnLoad = !Guid.TryParse(solId, out _),
            Name = solXml.Element("Name")?.Value ?? "",
            ActiveProjectName = solXml.Element("ActiveProject")?.Value ?? "",
            ApplicationProjectId = solXml.Element("ApplicationProjectId")?.Value ?? "",
            LastSavedStudioVersion = solXml.Element("LastSavedStudioVersion")?.Value ?? "",
            AiCustomInstructions = solXml.Element("AiCustomInstructions")?.Value ?? "",
            FilePath = filePath,
            StorageFormat = SolutionStorageFormat.Archive
        };
        // IDE script state is read by SolutionIdeScriptStorage, which receives both the open
        // archive and the parsed solution.xml root.
        SolutionIdeScriptStorage.ReadArchive(zip, solXml, solution);

        // Empty shared-level folders. A missing EmptyFolders element reads as
        // an empty list at every level.
        var emptyRoot = solXml.Element("EmptyFolders");
        // Folders with a missing or empty path attribute are skipped. Repeated paths are added as
        // they appear.
        if (emptyRoot is not null)
        {
            foreach (var fEl in emptyRoot.Elements("Folder"))
            {
                var p = fEl.Attribute("path")?.Value;
                if (!string.IsNullOrEmpty(p)) solution.EmptySharedFolders.Add(p);
            }
        }

        // Load shared sources (root Shared/Sources/*.xml, one per code file).
        foreach (var entry in zip.Entries)
        {
            // Any .xml entry below Shared/Sources/ counts, including entries in nested folders,
            // because only the prefix and suffix are checked. The ordinal comparison makes both
            // checks case-sensitive.
            if (entry.FullName.StartsWith("Shared/Sources/", StringComparison.Ordinal) &&
                entry.FullName.EndsWith(".xml", StringComparison.Ordinal))
            {
                // Shared code is always expected to have Application scope. From archive version
                // 3, a source whose buildScope attribute says otherwise aborts the load.
                var codeFile = ReadSourceXml(entry, SourceBuildScope.Application,
                    solutionArchiveVersion >= 3);
                // Each freshly read file is marked clean so that loading does not show up as an
                // unsaved edit.
                codeFile.IsDirty = false;
                solution.SharedCode.Add(codeFile);
            }
        }

        // Shared assets and resources use the same loaders as projects, only with the Shared/
        // prefixes. The scope label is used only in error messages.
        LoadImageAssets(zip, "Shared/Assets/Images/", solution.SharedImageAssets);
        LoadResourceFiles(zip, "Shared/Resources/Files/", solution.SharedResourceFiles,
            "shared solution");
        // This must run after LoadResourceFiles, because it only flags resources that are already
        // in the collection.
        ApplyExecutableResources(solXml, solution.SharedResourceFiles);

        // Projects — listed in solution.xml. Each project lives at its own
        // path inside the zip.
        var projectsEl = solXml.Element("Projects");
        // A solution.xml without a Projects element gives a solution with no projects rather than
        // an error.
        foreach (var projEl in projectsEl?.Elements("Project") ?? Enumerable.Empty<XElement>())
        {
            // A missing path attribute becomes an empty path, so the project file is then looked
            // up at "/project.xml".
            var projPath = projEl.Attribute("path")?.Value ?? "";
            var projXmlKey = projPath + "/project.xml";
            // Every listed project must have its project.xml. A missing one fails the whole load
            // instead of skipping that project.
            var projEntry = zip.GetEntry(projXmlKey)
                ?? throw new InvalidOperationException(
                    $"Invalid .telsaren file: missing {projXmlKey}");
            var projXml = LoadXml(projEntry).Root!;
            // The label uses the name attribute from solution.xml when present and the path
            // otherwise. It only appears in the unsupported-version message.
            var projectArchiveVersion = ReadArchiveVersion(
                projXml, "project '" + (projEl.Attribute("name")?.Value ?? projPath) + "'");

            // The Id element inside project.xml takes priority over the id attribute in
            // solution.xml. Whichever is used goes through the same GUID normalisation as the
            // solution Id.
            var projIdAttr = projXml.Element("Id")?.Value ?? projEl.Attribute("id")?.Value;
            var projName = projXml.Element("Name")?.Value ?? "";
            // A blank Type element reads as CommandLine. An unknown type name throws, because it
            // indicates an archive from a newer Studio.
            var project = new TelsarenProject {
                Id = NormalizeOrCreateId(projIdAttr),
                IdWasGeneratedOnLoad = !Guid.TryParse(projIdAttr, out _),
                Name = projName,
                Type = ParseProjectType(projXml.Element("Type")?.Value, projName)
            };

            var bsEl = projXml.Element("BuildSettings");
            if (bsEl is not null)
            {
                // Missing or unparseable version parts fall back to 1.0.0. Each boolean option is
                // on only when its text parses as true, so "yes" or an empty element reads as
                // false.
                var bs = new BuildSettings {
                    AppName = bsEl.Element("AppName")?.Value ?? "",
                    MajorVersion = int.TryParse(bsEl.Element("MajorVersion")?.Value, out var mv) ? mv : 1,
                    MinorVersion = int.TryParse(bsEl.Element("MinorVersion")?.Value, out var mn) ? mn : 0,
                    PatchVersion = int.TryParse(bsEl.Element("PatchVersion")?.Value, out var pv) ? pv : 0,
                    CommandLineArgs = bsEl.Element("CommandLineArgs")?.Value ?? "",
                    IncludeODBCSupport = bool.TryParse(bsEl.Element("IncludeODBCSupport")?.Value, out var odbc) && odbc,
                    IncludeVideoSupport = bool.TryParse(bsEl.Element("IncludeVideoSupport")?.Value, out var vid) && vid,
                    DefaultWindow = bsEl.Element("DefaultWindow")?.Value ?? "",
                    DefaultWebPage = bsEl.Element("DefaultWebPage")?.Value ?? "",
                    WebRequestHandler = bsEl.Element("WebRequestHandler")?.Value ?? "",
                    DefaultMobilePage = bsEl.Element("DefaultMobilePage")?.Value ?? ""
                };
                var workersEl = bsEl.Element("WorkerProjects");
                if (workersEl is not null)
                {
                    // Worker IDs are deduplicated ignoring case, keeping the first spelling met,
                    // and blank IDs are dropped. For example, "A1", "a1" and " " produce a single
                    // entry, "A1".
                    foreach (var workerEl in workersEl.Elements("Project"))
                    {
                        var workerId = workerEl.Attribute("id")?.Value;
                        if (!string.IsNullOrWhiteSpace(workerId) &&
                            !bs.WorkerProjectIds.Contains(
                                workerId, StringComparer.OrdinalIgnoreCase))
                            bs.WorkerProjectIds.Add(workerId);
                    }
                }
                // Target RIDs. A missing element reads as an empty list.
                var ridsEl = bsEl.Element("TargetRids");
                if (ridsEl is not null)
                {
                    foreach (var ridEl in ridsEl.Elements("Rid"))
                    {
                        // Empty Rid elements are skipped. Repeated values are kept as written.
                        if (!string.IsNullOrEmpty(ridEl.Value))
                            bs.TargetRids.Add(ridEl.Value);
                    }
                }
                project.BuildSettings = bs;
            }

            var metaEl = projXml.Element("Metadata");
            // Each version gate checks both the solution version and the project version, so
            // either one being too old rejects the feature. For example, a MobileAppStore element
            // in a version 12 solution whose project.xml is version 11 throws.
            if (metaEl?.Element("MobileAppStore") is not null && (solutionArchiveVersion < 12 || projectArchiveVersion < 12))
                throw new InvalidOperationException("App Store listing settings require solution and project format version 12 or later.");
            if (metaEl?.Element("MobileNavigation") is not null && (solutionArchiveVersion < 8 || projectArchiveVersion < 8))
                throw new InvalidOperationException("Mobile navigation requires solution and project format version 8 or later.");
            var platformEl = metaEl?.Element("MobilePlatform");
            if (platformEl is not null)
            {
                // Mobile settings may sit inside an Ios wrapper or directly under MobilePlatform.
                // Both shapes are checked for the same export keys.
                var settingsEl = platformEl.Element("Ios") ?? platformEl;
                // Any of these four keys counts as export settings and needs version 10. An Ios
                // wrapper without them needs only version 9, and the unwrapped form without them
                // passes with no version check.
                if (settingsEl.Element("BundleIdentifier") is not null ||
                    settingsEl.Element("BuildNumber") is not null ||
                    settingsEl.Element("UsesNonExemptEncryption") is not null ||
                    settingsEl.Element("Privacy") is not null)
                {
                    if (solutionArchiveVersion < 10 || projectArchiveVersion < 10)
                        throw new InvalidOperationException("Mobile export settings require solution and project format version 10 or later.");
                }
                else if (platformEl.Element("Ios") is not null &&
                         (solutionArchiveVersion < 9 || projectArchiveVersion < 9))
                {
                    throw new InvalidOperationException("Mobile platform settings require solution and project format version 9 or later.");
                }
            }
            // Metadata is parsed only after the version gates above have passed. Without a
            // Metadata element, project.Metadata keeps its initial value.
            if (metaEl != null)
                project.Metadata = ReadProjectMetadata(metaEl);
            var pEmptyRoot = projXml.Element("EmptyFolders");
            if (pEmptyRoot is not null)
            {
                foreach (var fEl in pEmptyRoot.Elements("Folder"))
                {
                    var p = fEl.Attribute("path")?.Value;
                    if (!string.IsNullOrEmpty(p)) project.EmptyFolders.Add(p);
                }
            }

            // The three prefixes do not overlap, so each entry matches at most one branch.
            // Sources/ and Tests/ entries become Application and Test sources in the same list,
            // while a Client/Sources/ entry aborts the load.
            var srcPrefix = projPath + "/Sources/";
            var clientSrcPrefix = projPath + "/Client/Sources/";
            var testPrefix = projPath + "/Tests/";
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.StartsWith(srcPrefix, StringComparison.Ordinal) &&
                    entry.FullName.EndsWith(".xml", StringComparison.Ordinal))
                {
                    var codeFile = ReadSourceXml(entry, SourceBuildScope.Application,
                        solutionArchiveVersion >= 3);
                    codeFile.IsDirty = false;
                    project.Sources.Add(codeFile);
                }
                else if (entry.FullName.StartsWith(testPrefix, StringComparison.Ordinal) &&
                         entry.FullName.EndsWith(".xml", StringComparison.Ordinal))
                {
                    // Test sources share project.Sources with application code. Only their
                    // BuildScope tells them apart, and from archive version 3 it must agree with
                    // the Tests/ folder.
                    var codeFile = ReadSourceXml(entry, SourceBuildScope.Test,
                        solutionArchiveVersion >= 3);
                    codeFile.IsDirty = false;
                    project.Sources.Add(codeFile);
                }
                else if (entry.FullName.StartsWith(clientSrcPrefix, StringComparison.Ordinal) &&
                         entry.FullName.EndsWith(".xml", StringComparison.Ordinal))
                {
                    // Client/Sources/ belongs to the withdrawn Web Canvas Program
                    // preview format, which this build no longer opens.
                    throw new InvalidOperationException(
                        "This project contains the withdrawn Web Canvas Program preview " +
                        "format. Move the drawing code into the Canvas Paint event on its " +
                        "Web Page before opening it in this Studio build.");
                }
            }
            // Project assets, resources and themes are read after the sources loop. Executable
            // flags are again applied only after the resource files exist.
            LoadImageAssets(zip, projPath + "/Assets/Images/", project.ImageAssets);
            LoadResourceFiles(zip, projPath + "/Resources/Files/", project.ResourceFiles,
                "project '" + project.Name + "'");
            ApplyExecutableResources(projXml, project.ResourceFiles);
            AppThemeStorage.ReadArchive(zip, projPath, project);

            // The main icon is optional. If its entry is missing, AppIconData is left as it was.
            var iconPath = projPath + "/Assets/AppIcon.png";
            var iconEntry = zip.GetEntry(iconPath);
            if (iconEntry is not null)
            {
                // The limit is checked against the entry's declared uncompressed length before any
                // bytes are read. The 32L keeps the multiplication in long arithmetic.
                if (iconEntry.Length > 32L * 1024 * 1024)
                    throw new InvalidDataException("App icon exceeds 32 MiB.");
                using var stream = iconEntry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                project.AppIconData = buffer.ToArray();
            }

            // Additional app icon representations, one per recognised size.
            var iconPrefix = projPath + "/Assets/AppIcons/";
            // Only entries under this project's AppIcons folder are considered, found by an
            // ordinal, case-sensitive prefix match.
            foreach (var entry in zip.Entries.Where(candidate =>
                         candidate.FullName.StartsWith(iconPrefix, StringComparison.Ordinal)))
            {
                // The size is recognised from the path relative to the project, rebuilt as
                // "Assets/AppIcons/" plus the file name. Files that ApplicationIconStorage does
                // not recognise are ignored rather than rejected.
                if (!ApplicationIconStorage.TryGetSize(
                        "Assets/AppIcons/" + entry.FullName[iconPrefix.Length..], out var size))
                    continue;
                if (entry.Length > 32L * 1024 * 1024)
                    throw new InvalidDataException("App icon representation exceeds 32 MiB.");
                using var stream = entry.Open();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                // Two entries that resolve to the same size abort the load, instead of the later
                // one taking the place of the earlier.
                if (project.AppIcons.HasRepresentation(size))
                    throw new InvalidDataException($"Duplicate app icon representation: {size}.");
                project.AppIcons = project.AppIcons.WithRepresentation(size, buffer.ToArray());
            }

            // Path.GetFileName keeps only the last segment of the stored setting, so the image is
            // always looked for directly under Assets/Installer/. For example, a setting of
            // "art/back.png" is read from "<project path>/Assets/Installer/back.png".
            var dmgBackgroundFile = Path.GetFileName(project.Metadata.Installer.MacDmgBackground);
            if (!string.IsNullOrWhiteSpace(dmgBackgroundFile))
            {
                var dmgBackgroundPath = $"{projPath}/Assets/Installer/{dmgBackgroundFile}";
                var dmgBackgroundEntry = zip.GetEntry(dmgBackgroundPath);
                // If the named file is not in the archive, that is not an error;
                // MacDmgBackgroundData is simply not set.
                if (dmgBackgroundEntry is not null)
                {
                    using var stream = dmgBackgroundEntry.Open();
                    using var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    project.MacDmgBackgroundData = buffer.ToArray();
                }
            }

            LoadLocalisedStringTables(zip, projPath, project);

            solution.Projects.Add(project);
        }

        // Duplicate project names are checked once, after every project has been read. They are
        // reported with the message that ProjectNameRules formats.
        EnsureNoDuplicateProjects(solution.Projects);

        // Breakpoints, watchpoints and watches are optional side files. Each one is parsed only if
        // its entry exists.
        var bpEntry = zip.GetEntry("breakpoints.xml");
        if (bpEntry != null)
            ReadBreakpointsXml(bpEntry, solution);

        var watchpointEntry = zip.GetEntry("watchpoints.xml");
        if (watchpointEntry != null)
            ReadWatchpointsXml(watchpointEntry, solution);

        var watchEntry = zip.GetEntry("watches.xml");
        if (watchEntry != null) ReadWatchesXml(watchEntry, solution);

        // Identity repair runs once per list. IDs are therefore made unique within the shared code
        // and within each project separately, and parent modules resolve only to modules in the
        // same list.
        MigrateSourceIdentity(solution.SharedCode);
        foreach (var project in solution.Projects)
            MigrateSourceIdentity(project.Sources);

        // Plugin state is built after all projects and debugger state are in place, and it
        // receives the solution itself.
        solution.PluginState = ReadPluginState(zip, solution);
        // This is the last step, so the revision baseline reflects the fully loaded model,
        // including the identity repairs above.
        solution.ResetRevisionBaseline();
        return solution;
    }

    /// <summary>
    /// Any GUID text that Guid.TryParse accepts is rewritten in the hyphenated D form. Null, blank
    /// or unparseable input gets a new random GUID instead.
    /// </summary>
    private static string NormalizeOrCreateId(string? value)
    {
        // Invalid values are never passed through.
        return Guid.TryParse(value, out var id) ? id.ToString("D") : Guid.NewGuid().ToString("D");
    }

    /// <summary>
    /// This Enum.TryParse overload is case-sensitive, so "CommandLine" parses but "commandline"
    /// throws with the newer-Studio message.
    /// </summary>
    private static ProjectType ParseProjectType(string? value, string projectName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return ProjectType.CommandLine;

        if (!Enum.TryParse<ProjectType>(value, out var type))
        {
            throw new InvalidOperationException(
                $"Invalid .telsaren file: project '{projectName}' has unrecognised type '{value}'. " +
                "The archive was saved by a newer Telsaren Studio; update Studio to open it.");
        }

        return type;
    }

    /// <summary>
    /// Mirrors ParseProjectType. A blank kind reads as Class, and an unknown or wrongly cased kind
    /// name throws a message that names the source.
    /// </summary>
    private static SourceKind ParseSourceKind(string? value, string sourceName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return SourceKind.Class;

        if (!Enum.TryParse<SourceKind>(value, out var kind))
        {
            throw new InvalidOperationException(
                $"Invalid .telsaren archive: source '{sourceName}' has unrecognised kind '{value}'. " +
                "The archive was saved by a newer Telsaren Studio; update Studio to open it.");
        }

        return kind;
    }

    /// <summary>
    /// Every entry under Packages/ (prefix compared ignoring case) must be accounted for by the
    /// lock file. Embedded archives are read with size limits, library packages are resolved from
    /// the local installation, and any leftover entry fails the load.
    /// </summary>
    private static SolutionPluginState ReadPluginState(
        ZipArchive zip, TelsarenSolution solution)
    {
        var package = zip.Entries
            .Where(entry => entry.FullName.StartsWith(
                "Packages/", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // If there are no Packages/ entries at all, there are no plugins, and no lock file is
        // needed.
        if (package.Length == 0)
            return SolutionPluginState.Empty;
        // Names are compared ignoring case, so "Packages/A.zip" and "packages/a.zip" count as
        // duplicates. Because of this check, the lock lookup below can never find two matching
        // entries.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in package)
        {
            if (!names.Add(entry.FullName))
                throw new InvalidOperationException(
                    $"Duplicate plugin solution entry '{entry.FullName}'.");
        }
        // Any Packages/ entry requires the lock at exactly "Packages/telsaren.lock.json". A lock
        // file alone is still a valid plugin state.
        var lockEntry = package.SingleOrDefault(
            entry => entry.FullName.Equals("Packages/telsaren.lock.json", StringComparison.Ordinal))
            ?? throw new InvalidOperationException(
                "Plugin archives exist without a solution lock.");
        // The lock is capped at 512 KiB and decoded as UTF-8 before SolutionLock.FromJson parses
        // it. A lock that lists no packages is still valid.
        var lockData = Encoding.UTF8.GetString(ReadPluginEntry(lockEntry, 512 * 1024));
        var model = SolutionLock.FromJson(lockData);

        var archives = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var deferred = new Dictionary<string, LibraryPackageUnavailability>();
        // The library service is created lazily, only when the first library-stored package is
        // reached.
        PluginLibraryService? library = null;
        var embedded = 0;
        foreach (var lockedPackage in model.Packages)
        {
            var match = package.SingleOrDefault(entry =>
                entry.FullName.Equals(lockedPackage.ArchivePath, StringComparison.Ordinal));
            // A library package must not also be embedded. If its local copy cannot be resolved,
            // it is recorded in deferred with its unavailability reason instead of failing the
            // load.
            if (lockedPackage.Storage == "library")
            {
                if (match is not null)
                    throw new InvalidOperationException(
                        $"Plugin {lockedPackage.PackageId} requires a local installation but "
                        + "its archive is embedded in this solution.");
                library ??= new PluginLibraryService();
                var resolution = library.ResolveExactForSolution(lockedPackage);
                // Dictionary.Add throws ArgumentException if an ArchivePath appears twice.
                // IsAssessmentFailure treats that as an unopenable file.
                if (resolution.ArchiveBytes is { } archiveBytes)
                    archives.Add(lockedPackage.ArchivePath, archiveBytes);
                else
                    deferred.Add(lockedPackage.ArchivePath, resolution.Unavailability.GetValueOrDefault());
                continue;
            }
            if (match is null)
                throw new InvalidOperationException(
                    $"Missing embedded plugin archive '{lockedPackage.ArchivePath}'.");
            // Each embedded archive may be up to 4 GiB. Embedded archives are counted so the final
            // check can detect unlisted entries.
            archives.Add(lockedPackage.ArchivePath, ReadPluginEntry(match, 4L * 1024 * 1024 * 1024));
            embedded++;
        }
        // The expected entry count is the number of embedded archives plus the lock. For example,
        // a lock listing two embedded packages and one library package expects 3 entries; a fourth
        // entry under Packages/ makes 4, not 3, and throws.
        if (package.Length != embedded + 1)
            throw new InvalidOperationException(
                "The solution contains an unlisted plugin archive.");
        return SolutionPluginState.FromStored(
            solution, lockData, archives, deferred);
    }

    /// <summary>
    /// The limit is enforced twice: once against the declared length before opening, and again
    /// against the bytes actually read, so the cap holds whatever length the entry declares.
    /// </summary>
    private static byte[] ReadPluginEntry(ZipArchiveEntry entry, long limit)
    {
        if (entry.Length > limit)
            throw new InvalidOperationException(
                $"Plugin solution entry '{entry.FullName}' exceeds its size limit.");
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        // Reads in 80 KiB chunks and checks the total before each write, so the buffer never grows
        // past the limit. For example, with the 512 KiB lock limit, six chunks reach 480 KiB, and
        // the seventh would make 560 KiB and throws before it is written.
        var chunk = new byte[80 * 1024];
        int count;
        while ((count = stream.Read(chunk)) > 0)
        {
            if (buffer.Length + count > limit)
                throw new InvalidOperationException(
                    $"Plugin solution entry '{entry.FullName}' exceeds its size limit.");
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }

    private static void EnsureNoDuplicateProjects(IEnumerable<TelsarenProject> projects)
    {
        if (ProjectNameRules.TryFindDuplicateName(projects, out var duplicate))
            throw new InvalidOperationException(
                "Invalid .telsaren file: " + ProjectNameRules.FormatDuplicateNameMessage(duplicate));
    }

    /// <summary>
    /// Breakpoints are keyed by file and then by line. A repeated file and line keeps the last
    /// condition, and a missing condition attribute stores null. Elements without a file or with a
    /// non-integer line are skipped.
    /// </summary>
    private static void ReadBreakpointsXml(ZipArchiveEntry entry, TelsarenSolution solution)
    {
        var root = LoadXml(entry).Root;
        if (root is null) return;
        foreach (var el in root.Elements("Breakpoint"))
        {
            var file = el.Attribute("file")?.Value;
            var lineStr = el.Attribute("line")?.Value;
            if (file is not null && int.TryParse(lineStr, out var line))
            {
                if (!solution.Breakpoints.TryGetValue(file, out var lines))
                {
                    lines = new Dictionary<int, string?>();
                    solution.Breakpoints[file] = lines;
                }
                var condition = el.Attribute("condition")?.Value;
                lines[line] = condition;
            }
        }
    }

    /// <summary>
    /// A watchpoint needs both a non-blank expression and a non-blank expected expression.
    /// Otherwise it is dropped without an error.
    /// </summary>
    private static void ReadWatchpointsXml(ZipArchiveEntry entry, TelsarenSolution solution)
    {
        var root = LoadXml(entry).Root;
        if (root is null) return;
        foreach (var el in root.Elements("Watchpoint"))
        {
            var id = el.Attribute("id")?.Value;
            var expression = el.Attribute("expression")?.Value;
            var expected = el.Attribute("expected")?.Value;
            if (!string.IsNullOrWhiteSpace(expression) &&
                !string.IsNullOrWhiteSpace(expected))
            {
                // A blank id gets a new GUID in N form, and the name defaults to the expression.
                // The watchpoint is enabled unless enabled parses as false, so "maybe" or a
                // missing attribute leaves it enabled.
                solution.Watchpoints.Add(new WatchpointSpec
                {
                    Id = string.IsNullOrWhiteSpace(id)
                        ? Guid.NewGuid().ToString("N") : id,
                    Name = el.Attribute("name")?.Value ?? expression,
                    Expression = expression,
                    ExpectedExpression = expected,
                    IsEnabled = !bool.TryParse(
                        el.Attribute("enabled")?.Value, out var enabled) || enabled
                });
            }
        }
    }

    /// <summary>
    /// Watches without a non-blank expression are dropped. A blank id is replaced by a new GUID in
    /// N form, and other ids are kept as written.
    /// </summary>
    private static void ReadWatchesXml(ZipArchiveEntry entry, TelsarenSolution solution)
    {
        var root = LoadXml(entry).Root;
        if (root is null) return;
        foreach (var el in root.Elements("Watch"))
        {
            var expression = el.Attribute("expression")?.Value;
            if (!string.IsNullOrWhiteSpace(expression))
            {
                var id = el.Attribute("id")?.Value;
                solution.Watches.Add(new WatchExpressionSpec
                {
                    Id = string.IsNullOrWhiteSpace(id)
                        ? Guid.NewGuid().ToString("N") : id,
                    Expression = expression
                });
            }
        }
    }

    /// <summary>
    /// The folder the entry came from decides the resulting BuildScope. requireScopeMetadata only
    /// adds a consistency check between that folder and the file's buildScope attribute.
    /// </summary>
    private static SourceFile ReadSourceXml(ZipArchiveEntry entry,
        SourceBuildScope expectedScope, bool requireScopeMetadata)
    {
        var root = LoadXml(entry).Root!;
        // A missing or unknown buildScope attribute reads as Application. From version 3, a file
        // under Tests/ without the attribute is therefore rejected as mismatched.
        if (!Enum.TryParse<SourceBuildScope>(
                root.Attribute("buildScope")?.Value, out var scope))
        {
            scope = SourceBuildScope.Application;
        }

        // The SourceFile built next stores expectedScope whatever the attribute said. An unknown
        // kind throws, designer sizes become null when absent or invalid, and availableInDesigner
        // is true only for "true" in any letter case.
        if (requireScopeMetadata && scope != expectedScope)
            throw new InvalidOperationException(
                $"Invalid .telsaren archive: source '{root.Attribute("name")?.Value ?? entry.FullName}' is stored in the {expectedScope} directory but its BuildScope is {scope}.");

        // Multi-file shape: name/kind/code live at the root.
        var source = new SourceFile {
            // A missing ID gets a fresh one here; duplicates are repaired by
            // MigrateSourceIdentity.
            Id = root.Attribute("id")?.Value ?? Guid.NewGuid().ToString("D"),
            Name = root.Attribute("name")?.Value ?? "",
            Kind = ParseSourceKind(
                root.Attribute("kind")?.Value,
                root.Attribute("name")?.Value ?? entry.FullName),
            BuildScope = expectedScope,
            Code = SourceCodeNormalizer.NormalizeSourceCode(root.Element("Code")?.Value ?? ""),
            Layout = root.Element("Layout")?.Value,
            Namespace = root.Attribute("namespace")?.Value ?? "",
            Folder = root.Attribute("folder")?.Value ?? "",
            ParentModule = root.Attribute("parentModule")?.Value ?? "",
            ParentModuleId = root.Attribute("parentModuleId")?.Value ?? "",
            AvailableInDesigner = string.Equals(
                root.Attribute("availableInDesigner")?.Value, "true",
                StringComparison.OrdinalIgnoreCase),
            DesignerDefaultWidth = ParseDesignerDefaultSize(
                root.Attribute("designerDefaultWidth")?.Value),
            DesignerDefaultHeight = ParseDesignerDefaultSize(
                root.Attribute("designerDefaultHeight")?.Value)
        };

        // Notes without a name are called "Untitled". Preview mode needs exactly "true", compared
        // case-sensitively, unlike availableInDesigner above.
        var notesEl = root.Element("Notes");
        if (notesEl != null)
        {
            foreach (var el in notesEl.Elements("Note"))
            {
                source.Notes.Add(new NoteInfo
                {
                    Name = el.Attribute("name")?.Value ?? "Untitled",
                    Content = el.Value,
                    IsPreviewMode = el.Attribute("preview")?.Value == "true"
                });
            }
        }

        // Properties without a name are skipped. A property is visible unless visible is "false"
        // in any letter case, and missing text fields become empty.
        var behEl = root.Element("InspectorBehaviour");
        if (behEl is not null)
        {
            foreach (var el in behEl.Elements("Property"))
            {
                var name = el.Attribute("name")?.Value;
                if (string.IsNullOrWhiteSpace(name)) continue;
                source.InspectorBehaviour.Add(new InspectorBehaviourProperty
                {
                    Name = name,
                    Label = el.Attribute("label")?.Value ?? "",
                    Category = el.Attribute("category")?.Value ?? "",
                    DefaultValue = el.Attribute("defaultValue")?.Value ?? "",
                    IsVisible = !string.Equals(
                        el.Attribute("visible")?.Value, "false",
                        StringComparison.OrdinalIgnoreCase)
                });
            }
        }

        return source;
    }

    /// <summary>
    /// A missing or blank version attribute means version 1. Text that is not an integer becomes 0
    /// and is rejected, along with anything above 12. For example, "12" gives 12, while "13" and
    /// "x" throw.
    /// </summary>
    internal static int ReadArchiveVersion(XElement root, string scope)
    {
        var text = root.Attribute("version")?.Value;
        var archiveVersion = string.IsNullOrWhiteSpace(text)
            ? 1
            : int.TryParse(text, out var parsed) ? parsed : 0;
        if (archiveVersion <= 0 || archiveVersion > 12)
            throw new InvalidOperationException(
                $"Unsupported .telsaren {scope} format version '{text ?? "<missing>"}'.");
        return archiveVersion;
    }

    /// <summary>
    /// Parsed with the invariant culture, so "120.5" reads as 120.5 on every machine. "0", "-3",
    /// "NaN" and "Infinity" all become null.
    /// </summary>
    private static double? ParseDesignerDefaultSize(string? value)
    {
        // Anything absent or invalid stays absent so every consumer consistently
        // falls back to the control's standard size.
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size) ||
            !double.IsFinite(size) || size <= 0)
            return null;
        return size;
    }

    // Give every source a unique ID and resolve missing parent-module IDs
    // from module names that occur exactly once.
    private static void MigrateSourceIdentity(IEnumerable<SourceFile> sources)
    {
        // ToList lets the three passes below walk the same sources even when the caller passes a
        // lazy sequence.
        var all = sources.ToList();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in all)
        {
            // IDs are compared ignoring case, so "ABC" after "abc" counts as taken. The later
            // source, or any source with a blank ID, gets a fresh GUID, which is recorded as used
            // too.
            if (string.IsNullOrWhiteSpace(source.Id) || !used.Add(source.Id))
            {
                source.Id = Guid.NewGuid().ToString("D");
                used.Add(source.Id);
            }
        }
        // Only module names that occur exactly once can be used. Two modules both named "Main", in
        // any letter case, leave children pointing at "Main" without a resolved ParentModuleId.
        var roots = all
            .Where(source => source.Kind == SourceKind.Module)
            .GroupBy(source => source.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() == 1)
            .ToDictionary(group => group.Key, group => group.Single(), StringComparer.OrdinalIgnoreCase);
        // Existing ParentModuleId values are never overwritten. Only blank ones whose ParentModule
        // name is set are filled in.
        foreach (var source in all)
            if (string.IsNullOrWhiteSpace(source.ParentModuleId) &&
                !string.IsNullOrWhiteSpace(source.ParentModule) &&
                roots.TryGetValue(source.ParentModule, out var root))
                source.ParentModuleId = root.Id;
        // IsDirty is cleared for every source after the repairs, so the whole list ends clean.
        foreach (var source in all) source.IsDirty = false;
    }

    /// <summary>
    /// Malformed XML surfaces as XmlException, which IsAssessmentFailure classifies as an
    /// unopenable file. The entry stream is disposed once parsing finishes.
    /// </summary>
    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }

    /// <summary>
    /// Each .json file anywhere below Resources/Strings/ becomes one table, whose locale is the
    /// file name without its extension. For example, ".../Resources/Strings/fr-CA.json" gives the
    /// locale "fr-CA".
    /// </summary>
    private static void LoadLocalisedStringTables(
        ZipArchive zip, string projectPath, TelsarenProject project)
    {
        var stringsPrefix = projectPath + "/Resources/Strings/";
        var entries = zip.Entries
            .Where(entry => entry.FullName.StartsWith(stringsPrefix, StringComparison.Ordinal) &&
                            entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            var locale = Path.GetFileNameWithoutExtension(entry.FullName);
            // A file named localisation.json, in any letter case, is skipped rather than read as a
            // locale.
            if (string.IsNullOrWhiteSpace(locale) ||
                string.Equals(locale, "localisation", StringComparison.OrdinalIgnoreCase))
                continue;

            using var stream = entry.Open();
            // The JSON must be an object whose values are strings. A literal null gives an empty
            // table, and other shapes throw JsonException. Keys are inserted in ordinal order.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            var table = new LocalisedStringTable { Locale = locale };
            foreach (var pair in values.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                table.Entries[pair.Key] = pair.Value;
            project.LocalisedStrings.Add(table);
        }
    }

    /// <summary>
    /// Entries are grouped by the logical path that ImageAssetPathHelper derives, so several scale
    /// variants of one image end up in a single ImageAsset. Directory entries and paths the helper
    /// rejects are ignored.
    /// </summary>
    private static void LoadImageAssets(
        ZipArchive zip, string imagesPrefix, ICollection<ImageAsset> target)
    {
        var variants = new Dictionary<string, ImageAsset>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(imagesPrefix, StringComparison.Ordinal) ||
                entry.FullName.EndsWith("/", StringComparison.Ordinal))
                continue;

            var relativePath = entry.FullName[imagesPrefix.Length..];
            if (!ImageAssetPathHelper.TryParseVariantRelativePath(
                    relativePath, out var logicalPath, out var scale))
                continue;

            // The first variant met for a logical path creates the asset, and later variants join
            // it. The grouping ignores case.
            if (!variants.TryGetValue(logicalPath, out var asset))
            {
                asset = new ImageAsset { LogicalPath = logicalPath };
                variants.Add(logicalPath, asset);
            }

            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            asset.Variants.Add(new ImageAssetVariant
            {
                RelativePath = ImageAssetPathHelper.NormalizeRelativePath(relativePath),
                Scale = scale,
                Data = buffer.ToArray()
            });
        }

        // The output order does not depend on archive order. Assets are sorted by logical path
        // ignoring case, and variants by scale, then relative path. For example, variants at
        // scales 2 and 1 are stored as 1, then 2.
        foreach (var asset in variants.Values.OrderBy(a => a.LogicalPath, StringComparer.OrdinalIgnoreCase))
        {
            var orderedVariants = asset.Variants
                .OrderBy(v => v.Scale)
                .ThenBy(v => v.RelativePath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The existing Variants collection is cleared and refilled rather than replaced, so
            // the asset keeps its own collection instance.
            asset.Variants.Clear();
            foreach (var variant in orderedVariants)
                asset.Variants.Add(variant);

            target.Add(asset);
        }
    }

    /// <summary>
    /// Read project resource files from the archive entries under the given
    /// prefix. Archives without resources simply contain no resource entries.
    /// </summary>
    private static void LoadResourceFiles(ZipArchive zip, string resourcesPrefix,
        ICollection<ProjectResourceFile> target, string scope)
    {
        // Duplicates are detected after normalisation and ignoring case, so two entries that
        // normalise to the same path fail the load.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Sorting by full name ignoring case gives the same load order whatever order the entries
        // have in the zip.
        var entries = zip.Entries
            .Where(entry => entry.FullName.StartsWith(resourcesPrefix, StringComparison.Ordinal) &&
                            !entry.FullName.EndsWith("/", StringComparison.Ordinal))
            .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            var relative = entry.FullName[resourcesPrefix.Length..];
            // Any invalid path aborts the load, and the helper's error text is appended to the
            // message.
            if (!ProjectResourcePathHelper.TryNormalizeRelativePath(
                    relative, out var normalized, out var error))
                throw new InvalidOperationException(
                    $"Invalid .telsaren file: {scope} resource '{relative}' has an invalid path. {error}");
            if (!paths.Add(normalized))
                throw new InvalidOperationException(
                    $"Invalid .telsaren file: {scope} contains more than one resource file at '{normalized}'.");

            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            target.Add(new ProjectResourceFile
            {
                RelativePath = normalized,
                Data = buffer.ToArray()
            });
        }
    }

    /// <summary>
    /// Unlike LoadResourceFiles, this skips invalid or unmatched paths silently. Matching ignores
    /// case and happens after normalisation.
    /// </summary>
    private static void ApplyExecutableResources(
        XElement root, ICollection<ProjectResourceFile> target)
    {
        // Without an ExecutableResources element, no resource is marked executable.
        var executableRoot = root.Element("ExecutableResources");
        if (executableRoot is null)
            return;

        foreach (var resource in executableRoot.Elements("Resource"))
        {
            var path = resource.Attribute("path")?.Value;
            if (string.IsNullOrWhiteSpace(path) ||
                !ProjectResourcePathHelper.TryNormalizeRelativePath(path, out var normalized))
            {
                continue;
            }

            var match = target.FirstOrDefault(r =>
                string.Equals(r.RelativePath, normalized, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                match.IsExecutable = true;
        }
    }

    /// <summary>
    /// Accepts two shapes: settings wrapped in a lone Ios child, or placed directly under
    /// MobilePlatform. After unwrapping, the structure is checked strictly before any value is
    /// parsed.
    /// </summary>
    private static MobilePlatformMetadata ReadMobilePlatformMetadata(XElement platformElement)
    {
        var iosElement = platformElement.Element("Ios");
        if (iosElement is not null)
        {
            // With the wrapper, Ios must be the only child element, and the envelope itself must
            // carry no attributes.
            if (platformElement.Elements().Count() != 1 || platformElement.HasAttributes)
                throw new InvalidOperationException(
                    "Invalid MobilePlatform envelope: expected only Ios settings.");
            platformElement = iosElement;
        }
        // Only these seven child names are allowed. Anything else, including a misspelling,
        // throws.
        if (platformElement.Elements().Any(child =>
                child.Name != "DeviceFamilies" && child.Name != "Orientations" &&
                child.Name != "MinimumOSVersion" && child.Name != "BundleIdentifier" &&
                child.Name != "BuildNumber" && child.Name != "UsesNonExemptEncryption" &&
                child.Name != "Privacy"))
        {
            throw new InvalidOperationException("Unrecognised MobilePlatform settings.");
        }
        // Each setting may appear at most once, and only Orientations may carry attributes.
        // Orientations may repeat, but only once per family value, so two Orientations with family
        // IPhone throw.
        if (platformElement.HasAttributes ||
            platformElement.Elements().Any(child => child.HasAttributes &&
                child.Name != "Orientations") ||
            platformElement.Elements("DeviceFamilies").Count() > 1 ||
            platformElement.Elements("MinimumOSVersion").Count() > 1 ||
            platformElement.Elements("BundleIdentifier").Count() > 1 ||
            platformElement.Elements("BuildNumber").Count() > 1 ||
            platformElement.Elements("UsesNonExemptEncryption").Count() > 1 ||
            platformElement.Elements("Privacy").Count() > 1 ||
            platformElement.Elements("Orientations").GroupBy(element =>
                element.Attribute("family")?.Value).Any(group => group.Count() > 1))
            throw new InvalidOperationException(
                "Duplicate or unexpected iOS platform settings.");
        // Value elements must be plain text. Family and Orientation entries have no attributes or
        // children, Orientations carries only a family attribute, and the scalar settings have no
        // child elements. Privacy is checked separately by ReadPrivacyDeclarations.
        foreach (var child in platformElement.Elements())
        {
            if ((child.Name == "DeviceFamilies" &&
                    child.Elements().Any(value => value.Name != "Family" ||
                        value.HasAttributes || value.HasElements)) ||
                (child.Name == "Orientations" &&
                    (child.Attributes().Any(attribute => attribute.Name != "family") ||
                     child.Elements().Any(value => value.Name != "Orientation" ||
                        value.HasAttributes || value.HasElements))) ||
                (child.Name == "MinimumOSVersion" && child.HasElements) ||
                (child.Name == "BundleIdentifier" && child.HasElements) ||
                (child.Name == "BuildNumber" && child.HasElements) ||
                (child.Name == "UsesNonExemptEncryption" && child.HasElements))
                throw new InvalidOperationException("Unrecognised iOS platform settings.");
        }

        var ios = new MobileIosPlatformMetadata();
        var familiesElement = platformElement.Element("DeviceFamilies");
        if (familiesElement is not null)
        {
            // Family names go through ParseEnum, so an unknown name throws. The list must be
            // non-empty and must not repeat a family.
            ios.DeviceFamilies = familiesElement.Elements("Family")
                .Select(familyElement => ParseEnum<MobileDeviceFamily>(
                    familyElement.Value, "device family"))
                .ToList();
            if (ios.DeviceFamilies.Count == 0 ||
                ios.DeviceFamilies.Distinct().Count() != ios.DeviceFamilies.Count)
                throw new InvalidOperationException(
                    "Invalid .telsaren file: MobilePlatform DeviceFamilies must list each supported family exactly once.");
        }

        // Each Orientations element is one family's list. Its family attribute and every
        // orientation value must parse, and the list must be non-empty with no repeats.
        foreach (var orientationsElement in platformElement.Elements("Orientations"))
        {
            var familyName = orientationsElement.Attribute("family")?.Value;
            // The family attribute is parsed case-sensitively, and a missing attribute also fails
            // here.
            if (!Enum.TryParse<MobileDeviceFamily>(familyName, out var family))
                throw new InvalidOperationException(
                    $"Invalid .telsaren file: MobilePlatform Orientations has unrecognised family '{familyName}'.");
            var orientations = orientationsElement.Elements("Orientation")
                .Select(orientationElement => ParseEnum<MobileOrientation>(
                    orientationElement.Value, "orientation"))
                .ToList();
            if (orientations.Count == 0 ||
                orientations.Distinct().Count() != orientations.Count)
                throw new InvalidOperationException(
                    $"Invalid .telsaren file: MobilePlatform {family} orientations must list each orientation exactly once.");
            // IPhone orientations go to IPhoneOrientations. Every other parsed family goes to
            // IPadOrientations.
            if (family == MobileDeviceFamily.IPhone)
                ios.IPhoneOrientations = orientations;
            else
                ios.IPadOrientations = orientations;
        }

        var minimumOSElement = platformElement.Element("MinimumOSVersion");
        if (minimumOSElement is not null)
        {
            // The version is stored trimmed and must be exactly two dot-separated digit groups.
            // For example, " 17.0 " is stored as "17.0", while "17", "17.0.1" and "17.a" throw.
            var version = minimumOSElement.Value.Trim();
            if (!IsSupportedOSVersionText(version))
                throw new InvalidOperationException(
                    $"Invalid .telsaren file: MobilePlatform MinimumOSVersion '{minimumOSElement.Value}' is not a valid major.minor iOS/iPadOS version.");
            ios.MinimumOSVersion = version;
        }

        var bundleElement = platformElement.Element("BundleIdentifier");
        // The bundle identifier is only trimmed here; this method applies no format check to it.
        if (bundleElement is not null)
            ios.BundleIdentifier = bundleElement.Value.Trim();

        var buildNumberElement = platformElement.Element("BuildNumber");
        if (buildNumberElement is not null)
        {
            // After trimming, NumberStyles.None allows digits only. So "42" passes, while "+42",
            // "4 2", "1,000" and values above int.MaxValue throw.
            if (!int.TryParse(buildNumberElement.Value.Trim(), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var buildNumber))
                throw new InvalidOperationException(
                    $"Invalid .telsaren file: MobilePlatform BuildNumber '{buildNumberElement.Value}' is not a whole number.");
            ios.BuildNumber = buildNumber;
        }

        var nonExemptElement = platformElement.Element("UsesNonExemptEncryption");
        if (nonExemptElement is not null)
        {
            // bool.TryParse ignores case, so "True" and "false" are accepted, and anything else
            // throws.
            if (!bool.TryParse(nonExemptElement.Value.Trim(), out var usesNonExempt))
                throw new InvalidOperationException(
                    "Invalid MobilePlatform UsesNonExemptEncryption; expected true or false.");
            ios.UsesNonExemptEncryption = usesNonExempt;
        }

        var privacyElement = platformElement.Element("Privacy");
        if (privacyElement is not null)
            ios.Privacy = ReadPrivacyDeclarations(privacyElement);
        // The parsing above only checks shape and value types. EnsureValid is then called on the
        // combined iOS settings before they are returned.
        ios.EnsureValid();

        return new MobilePlatformMetadata { Ios = ios };
    }

    /// <summary>
    /// Mirrors the platform reader: the allowed child names and single occurrences are checked
    /// first, then each section is parsed. Extra attributes or children are rejected at every
    /// level.
    /// </summary>
    private static MobilePrivacyDeclarationsMetadata ReadPrivacyDeclarations(
        XElement privacyElement)
    {
        if (privacyElement.HasAttributes ||
            privacyElement.Elements().Any(child =>
                child.Name != "RequiredReasonApis" && child.Name != "CollectedData" &&
                child.Name != "Tracking" && child.Name != "TrackingDomains") ||
            privacyElement.Elements("RequiredReasonApis").Count() > 1 ||
            privacyElement.Elements("CollectedData").Count() > 1 ||
            privacyElement.Elements("Tracking").Count() > 1 ||
            privacyElement.Elements("TrackingDomains").Count() > 1)
            throw new InvalidOperationException("Unrecognised privacy declarations.");
        var privacy = new MobilePrivacyDeclarationsMetadata();
        var requiredApisElement = privacyElement.Element("RequiredReasonApis");
        if (requiredApisElement is not null)
        {
            if (requiredApisElement.HasAttributes ||
                requiredApisElement.Elements().Any(api => api.Name != "Api"))
                throw new InvalidOperationException(
                    "Unrecognised privacy required-reason declarations.");
            // Each Api needs a category attribute and no other attribute. Its Reason children are
            // trimmed, and there must be at least one with no empty values. For example, an Api
            // whose only Reason is "  " throws.
            foreach (var apiElement in requiredApisElement.Elements("Api"))
            {
                var categoryName = apiElement.Attribute("category")?.Value;
                if (categoryName is null ||
                    apiElement.Attributes().Count() != 1 ||
                    apiElement.Elements().Any(reason =>
                        reason.Name != "Reason" || reason.HasAttributes ||
                        reason.HasElements))
                    throw new InvalidOperationException(
                        "Unrecognised privacy required-reason declarations.");
                var reasons = apiElement.Elements("Reason")
                    .Select(reason => reason.Value.Trim()).ToList();
                if (reasons.Count == 0 || reasons.Any(reason => reason.Length == 0))
                    throw new InvalidOperationException(
                        "Invalid .telsaren file: privacy API declarations need reason codes.");
                privacy.RequiredReasonApis.Add(
                    new MobileRequiredReasonDeclarationMetadata {
                        Category = ParseEnum<MobilePrivacyApiCategory>(
                            categoryName, "privacy API category"),
                        ReasonCodes = reasons
                    });
            }
        }
        // Each Data element has only a type attribute, plus at most one each of Linked, Tracking
        // and Purposes.
        var collectedDataElement = privacyElement.Element("CollectedData");
        if (collectedDataElement is not null)
        {
            if (collectedDataElement.HasAttributes ||
                collectedDataElement.Elements().Any(data => data.Name != "Data"))
                throw new InvalidOperationException(
                    "Unrecognised privacy collected-data declarations.");
            foreach (var dataElement in collectedDataElement.Elements("Data"))
            {
                var typeName = dataElement.Attribute("type")?.Value;
                if (typeName is null ||
                    dataElement.Attributes().Count() != 1 ||
                    dataElement.Elements().Any(child =>
                        child.Name.ToString() is not ("Linked" or "Tracking" or "Purposes")) ||
                    dataElement.Elements("Linked").Count() > 1 ||
                    dataElement.Elements("Tracking").Count() > 1 ||
                    dataElement.Elements("Purposes").Count() > 1)
                    throw new InvalidOperationException(
                        "Unrecognised privacy collected-data declarations.");
                // Purpose values are parsed before the Purposes element's own shape is checked, so
                // an unrecognised purpose is reported by ParseEnum first. A missing Purposes
                // element gives an empty list.
                var purposesElement = dataElement.Element("Purposes");
                var purposes = purposesElement?.Elements("Purpose").Select(purpose =>
                    ParseEnum<MobilePrivacyCollectionPurpose>(
                        purpose.Value, "privacy collection purpose")).ToList()
                    ?? [];
                if (purposesElement is not null &&
                    (purposesElement.HasAttributes ||
                     purposesElement.Elements().Any(purpose =>
                         purpose.Name != "Purpose" || purpose.HasAttributes ||
                         purpose.HasElements)))
                    throw new InvalidOperationException(
                        "Unrecognised privacy collected-data declarations.");
                // Linked and Tracking are presence flags. Their text must be exactly "true" after
                // trimming, and their presence alone sets the value.
                foreach (var flag in dataElement.Elements().Where(child =>
                             child.Name.ToString() is "Linked" or "Tracking"))
                {
                    if (flag.Value.Trim() != "true")
                        throw new InvalidOperationException(
                            "Invalid .telsaren file: privacy collected-data flags must be 'true'.");
                }
                privacy.CollectedData.Add(
                    new MobileCollectedDataDeclarationMetadata {
                        DataType = ParseEnum<MobilePrivacyCollectedDataType>(
                            typeName, "privacy collected-data type"),
                        Purposes = purposes,
                        Linked = dataElement.Element("Linked") is not null,
                        Tracking = dataElement.Element("Tracking") is not null
                    });
            }
        }
        var trackingElement = privacyElement.Element("Tracking");
        if (trackingElement is not null)
        {
            // Like the per-data flags, Tracking can only say true. Leaving it out keeps
            // privacy.Tracking at its initial value.
            if (trackingElement.Value.Trim() != "true")
                throw new InvalidOperationException(
                    "Invalid .telsaren file: privacy Tracking must be 'true'.");
            privacy.Tracking = true;
        }
        var domainsElement = privacyElement.Element("TrackingDomains");
        if (domainsElement is not null)
        {
            if (domainsElement.HasAttributes ||
                domainsElement.Elements().Any(domain =>
                    domain.Name != "Domain" || domain.HasAttributes ||
                    domain.HasElements))
                throw new InvalidOperationException("Unrecognised privacy tracking domains.");
            // Domain values are taken as written, with no trimming or removal of blanks.
            privacy.TrackingDomains = domainsElement.Elements("Domain")
                .Select(domain => domain.Value).ToList();
        }
        return privacy;
    }

    /// <summary>
    /// Both parts must be non-empty runs of digits that fit in a uint. Signs, spaces, a single part
    /// or a third part all fail.
    /// </summary>
    private static bool IsSupportedOSVersionText(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return false;
        var parts = version.Split('.');
        return parts.Length == 2 && parts.All(part =>
            part.Length > 0 && uint.TryParse(part, NumberStyles.None,
                CultureInfo.InvariantCulture, out _));
    }

    /// <summary>
    /// Enum.TryParse without ignoreCase is case-sensitive, so "IPhone" parses as a device family
    /// but "iphone" throws.
    /// </summary>
    private static T ParseEnum<T>(string value, string description) where T : struct, Enum
    {
        if (!Enum.TryParse<T>(value, out var parsed))
            throw new InvalidOperationException(
                $"Invalid .telsaren file: MobilePlatform has unrecognised {description} '{value}'.");
        return parsed;
    }

    /// <summary>
    /// Each section is optional and read on its own. Missing sections keep the defaults of a new
    /// ProjectMetadata, and within a section most missing or unparseable values fall back to fixed
    /// defaults rather than failing.
    /// </summary>
    private static ProjectMetadata ReadProjectMetadata(XElement metadataElement)
    {
        // RuntimeBackend stays null when the element is absent, and an empty element gives an
        // empty string.
        var metadata = new ProjectMetadata {
            RuntimeBackend = metadataElement.Element("RuntimeBackend")?.Value
        };
        // The App Store block must be a single text-only element whose only attribute is
        // schemaVersion="1". Its text is handed to MobileAppStoreJson.Parse.
        var appStoreElements = metadataElement.Elements("MobileAppStore").ToArray();
        if (appStoreElements.Length > 1)
            throw new InvalidDataException("Duplicate App Store listing settings.");
        if (appStoreElements.Length == 1)
        {
            var element = appStoreElements[0];
            if (element.Elements().Any() || element.Attributes().Count() != 1 ||
                element.Attribute("schemaVersion")?.Value != "1")
                throw new InvalidDataException("Invalid or unsupported App Store listing schema.");
            metadata.MobileAppStore = MobileAppStoreJson.Parse(element.Value);
        }

        var identityElement = metadataElement.Element("Identity");
        if (identityElement is not null)
        {
            metadata.Identity = new AppIdentityMetadata
            {
                ApplicationIdentifier = identityElement.Element("ApplicationIdentifier")?.Value ?? "",
                BundleIdentifier = identityElement.Element("BundleIdentifier")?.Value ?? "",
                DisplayName = identityElement.Element("DisplayName")?.Value ?? "",
                PublisherName = identityElement.Element("PublisherName")?.Value ?? "",
                Copyright = identityElement.Element("Copyright")?.Value ?? ""
            };
        }

        var behaviourElement = metadataElement.Element("DesktopBehavior");
        if (behaviourElement is not null)
        {
            // AllowMultipleInstances defaults to false and TrackRecentDocuments to true when the
            // value is missing or unparseable.
            metadata.DesktopBehavior = new DesktopBehaviorMetadata {
                AllowMultipleInstances = bool.TryParse(
                    behaviourElement.Element("AllowMultipleInstances")?.Value, out var allowMultiple) && allowMultiple,
                TrackRecentDocuments = !bool.TryParse(
                    behaviourElement.Element("TrackRecentDocuments")?.Value, out var trackRecent) || trackRecent
            };
        }

        var appearanceElement = metadataElement.Element("DesktopAppearance");
        if (appearanceElement is not null)
        {
            // A missing Appearance means System. Enum.IsDefined also rejects numeric text such as
            // "99", which Enum.TryParse accepts even when no member has that value.
            var appearanceText = appearanceElement.Element("Appearance")?.Value ?? "System";
            if (!Enum.TryParse<AppThemeAppearance>(appearanceText, out var appearance) ||
                !Enum.IsDefined(appearance))
                throw new InvalidDataException("Unsupported desktop theme appearance policy.");
            // DefaultThemeId becomes empty when absent, while the per-OS theme IDs stay null when
            // absent.
            metadata.DesktopAppearance = new DesktopThemeAssignments {
                DefaultThemeId = appearanceElement.Element("DefaultThemeId")?.Value ?? "",
                MacOSThemeId = appearanceElement.Element("MacOSThemeId")?.Value,
                WindowsThemeId = appearanceElement.Element("WindowsThemeId")?.Value,
                LinuxThemeId = appearanceElement.Element("LinuxThemeId")?.Value,
                Appearance = appearance
            };
        }

        var controlLibraryElement = metadataElement.Element("ControlLibrary");
        if (controlLibraryElement is not null)
        {
            // ViewMode is parsed ignoring case, with Alphabetical as the fallback.
            // IncludeUiControlSubclasses defaults to true and IncludeOptInClasses to false.
            metadata.ControlLibrary = new VisualDesignerLibraryMetadata {
                ViewMode = Enum.TryParse<ControlLibraryViewMode>(
                    controlLibraryElement.Element("ViewMode")?.Value, ignoreCase: true, out var viewMode)
                    ? viewMode : ControlLibraryViewMode.Alphabetical,
                IncludeUiControlSubclasses = !bool.TryParse(controlLibraryElement.Element("IncludeUiControlSubclasses")?.Value, out var includeNormal) || includeNormal,
                IncludeOptInClasses = bool.TryParse(controlLibraryElement.Element("IncludeOptInClasses")?.Value, out var includeOptIn) && includeOptIn
            };
        }

        var defaultLocaleIdentifier = metadataElement.Element("DefaultLocale")?.Value;
        // A blank DefaultLocale leaves the model's existing value untouched.
        if (!string.IsNullOrWhiteSpace(defaultLocaleIdentifier))
            metadata.DefaultLocale = defaultLocaleIdentifier;

        var webAppearanceElement = metadataElement.Element("WebAppearance");
        if (webAppearanceElement is not null)
        {
            // ThemeMode is parsed ignoring case, with the enum's default as the fallback.
            // AccentColour becomes "#2563EB" only when the element is missing; an empty element
            // stays empty.
            metadata.WebAppearance = new WebAppearanceMetadata {
                ThemeMode = Enum.TryParse<WebThemeMode>(
                    webAppearanceElement.Element("ThemeMode")?.Value, true, out var themeMode)
                    ? themeMode : default,
                AccentColour = webAppearanceElement.Element("AccentColour")?.Value ?? "#2563EB"
            };
        }

        var webHostingElement = metadataElement.Element("WebHosting");
        if (webHostingElement is not null)
        {
            // An unparseable or invalid development port becomes 0, and an invalid deployment port
            // falls back to 8080. For example, a DeploymentPort of "abc" gives 8080.
            var developmentPort = int.TryParse(
                webHostingElement.Element("DevelopmentPort")?.Value, out var parsedPort) &&
                WebHostingMetadata.IsValidDevelopmentPort(parsedPort)
                ? parsedPort : 0;
            var deploymentPort = int.TryParse(
                webHostingElement.Element("DeploymentPort")?.Value, out var parsedDeploymentPort) &&
                WebHostingMetadata.IsValidPort(parsedDeploymentPort)
                ? parsedDeploymentPort : 8080;
            // If NormalisePublicUrl returns null, PublicUrl is stored as an empty string.
            var publicUrl = WebHostingMetadata.NormalisePublicUrl(
                webHostingElement.Element("PublicUrl")?.Value) ?? "";
            // Network access must both parse, ignoring case, and pass
            // IsValidDeploymentNetworkAccess; otherwise the enum default is used. OpenBrowserOnRun
            // defaults to true and OpenBrowserOnDeployment to false.
            metadata.WebHosting = new WebHostingMetadata {
                DevelopmentPort = developmentPort,
                OpenBrowserOnRun = !bool.TryParse(webHostingElement.Element("OpenBrowserOnRun")?.Value, out var openBrowser) || openBrowser,
                DeploymentPort = deploymentPort,
                DeploymentNetworkAccess = Enum.TryParse<WebDeploymentNetworkAccess>(
                    webHostingElement.Element("DeploymentNetworkAccess")?.Value, true, out var access)
                    && WebHostingMetadata.IsValidDeploymentNetworkAccess(access)
                    ? access : default,
                PublicUrl = publicUrl,
                OpenBrowserOnDeployment = bool.TryParse(
                    webHostingElement.Element("OpenBrowserOnDeployment")?.Value, out var openDeployment)
                    && openDeployment
            };
        }

        // MobileNavigation and MobilePlatform may each appear at most once. Their content is
        // parsed by MobileNavigationSerializer and ReadMobilePlatformMetadata, both of which may
        // throw.
        var navigationElements = metadataElement.Elements("MobileNavigation").ToArray();
        if (navigationElements.Length > 1)
            throw new InvalidOperationException("Duplicate MobileNavigation metadata.");
        if (navigationElements.Length == 1)
            metadata.MobileNavigation = MobileNavigationSerializer.Deserialize(navigationElements[0]);

        if (metadataElement.Elements("MobilePlatform").Count() > 1)
            throw new InvalidOperationException("Duplicate MobilePlatform metadata.");
        var mobilePlatformElement = metadataElement.Element("MobilePlatform");
        if (mobilePlatformElement is not null)
            metadata.MobilePlatform = ReadMobilePlatformMetadata(mobilePlatformElement);

        var webInstallationElement = metadataElement.Element("WebInstallation");
        if (webInstallationElement is not null)
        {
            // AllowInstallation is on only when its text parses as true. The name and colour
            // fields default to empty strings.
            metadata.WebInstallation = new WebInstallationMetadata {
                AllowInstallation = bool.TryParse(webInstallationElement.Element("AllowInstallation")?.Value, out var allowInstallation) && allowInstallation,
                ShortName = webInstallationElement.Element("ShortName")?.Value ?? "",
                ThemeColour = webInstallationElement.Element("ThemeColour")?.Value ?? "",
                BackgroundColour = webInstallationElement.Element("BackgroundColour")?.Value ?? ""
            };
        }

        var supportedLocalesElement = metadataElement.Element("SupportedLocales");
        if (supportedLocalesElement is not null)
        {
            // Blank locale entries are skipped, and the others are added as written, including
            // repeats.
            foreach (var localeElement in supportedLocalesElement.Elements("Locale"))
                if (!string.IsNullOrWhiteSpace(localeElement.Value))
                    metadata.SupportedLocales.Add(localeElement.Value);
        }

        var associationsElement = metadataElement.Element("FileAssociations");
        if (associationsElement is not null)
        {
            foreach (var associationElement in associationsElement.Elements("FileAssociation"))
            {
                // IsDefault needs text that parses as true. Blank extensions are skipped, and an
                // association for which IsEmpty returns true is dropped.
                var association = new FileAssociationMetadata {
                    Name = associationElement.Element("Name")?.Value ?? "",
                    Role = associationElement.Element("Role")?.Value ?? "",
                    MimeType = associationElement.Element("MimeType")?.Value ?? "",
                    IconPath = associationElement.Element("IconPath")?.Value ?? "",
                    MacUniformTypeIdentifier = associationElement.Element("MacUniformTypeIdentifier")?.Value ?? "",
                    IsDefault = bool.TryParse(associationElement.Element("IsDefault")?.Value, out var isDefault) && isDefault
                };
                var extensionsElement = associationElement.Element("Extensions");
                if (extensionsElement is not null)
                    foreach (var extensionElement in extensionsElement.Elements("Extension"))
                        if (!string.IsNullOrWhiteSpace(extensionElement.Value))
                            association.Extensions.Add(extensionElement.Value);
                if (!association.IsEmpty()) metadata.FileAssociations.Add(association);
            }
        }

        var urlSchemesElement = metadataElement.Element("UrlSchemes");
        if (urlSchemesElement is not null)
        {
            foreach (var schemeElement in urlSchemesElement.Elements("UrlScheme"))
            {
                // Follows the same pattern as file associations: blank schemes are skipped, and
                // entries for which IsEmpty returns true are dropped.
                var scheme = new UrlSchemeMetadata {
                    Name = schemeElement.Element("Name")?.Value ?? "",
                    Role = schemeElement.Element("Role")?.Value ?? ""
                };
                var schemesElement = schemeElement.Element("Schemes");
                if (schemesElement is not null)
                    foreach (var valueElement in schemesElement.Elements("Scheme"))
                        if (!string.IsNullOrWhiteSpace(valueElement.Value))
                            scheme.Schemes.Add(valueElement.Value);
                if (!scheme.IsEmpty()) metadata.UrlSchemes.Add(scheme);
            }
        }

        // Each platform block replaces its signing settings only when present. Missing fields
        // become empty strings, and UseDetachedSignature is off unless it parses as true.
        var signingElement = metadataElement.Element("Signing");
        if (signingElement is not null)
        {
            var macElement = signingElement.Element("MacOS");
            if (macElement is not null)
                metadata.Signing.MacOS = new MacSigningMetadata {
                    SigningIdentity = macElement.Element("SigningIdentity")?.Value ?? "",
                    TeamId = macElement.Element("TeamId")?.Value ?? "",
                    EntitlementsFile = macElement.Element("EntitlementsFile")?.Value ?? "",
                    NotarizationProfile = macElement.Element("NotarizationProfile")?.Value ?? ""
                };

            var windowsElement = signingElement.Element("Windows");
            if (windowsElement is not null)
                metadata.Signing.Windows = new WindowsSigningMetadata {
                    AzureEndpoint = windowsElement.Element("AzureEndpoint")?.Value ?? "",
                    AzureAccountName = windowsElement.Element("AzureAccountName")?.Value ?? "",
                    AzureCertificateProfileName = windowsElement.Element("AzureCertificateProfileName")?.Value ?? "",
                    AzureCorrelationId = windowsElement.Element("AzureCorrelationId")?.Value ?? "",
                    TimestampUrl = windowsElement.Element("TimestampUrl")?.Value ?? "",
                    PackagePublisher = windowsElement.Element("PackagePublisher")?.Value ?? ""
                };

            var linuxElement = signingElement.Element("Linux");
            if (linuxElement is not null)
                metadata.Signing.Linux = new LinuxSigningMetadata {
                    SigningIdentity = linuxElement.Element("SigningIdentity")?.Value ?? "",
                    UseDetachedSignature = bool.TryParse(
                        linuxElement.Element("UseDetachedSignature")?.Value, out var detached) && detached
                };
        }

        var installerElement = metadataElement.Element("Installer");
        if (installerElement is not null)
        {
            // LinuxCategories falls back to "Utility;" only when the element is missing. The
            // MacDmgBackground value read here is what LoadCore uses to find the background image
            // in the archive.
            metadata.Installer = new ProjectInstallerMetadata {
                InstallDirectoryName = installerElement.Element("InstallDirectoryName")?.Value ?? "",
                CreateDesktopShortcut = bool.TryParse(
                    installerElement.Element("CreateDesktopShortcut")?.Value, out var createShortcut) && createShortcut,
                MacDmgBackground = installerElement.Element("MacDmgBackground")?.Value ?? "",
                WindowsPackageDisplayName = installerElement.Element("WindowsPackageDisplayName")?.Value ?? "",
                LinuxDesktopEntryName = installerElement.Element("LinuxDesktopEntryName")?.Value ?? "",
                LinuxCategories = installerElement.Element("LinuxCategories")?.Value ?? "Utility;"
            };
        }

        return metadata;
    }
}
