/*
 * Loads, checks and saves solution-level IDE Scripts, either as entries under Scripts/ in a zip
 * archive or as files in a package folder. It also holds the package format's version numbers, its
 * JSON options and the DTOs for manifests, projects, sources and user state. Both load paths share
 * one Read helper. That helper builds scripts from name and id descriptors, validates the whole
 * set, and then pulls each script's code through a reader passed in. Package saving has two
 * phases: PreparePackageWrite runs every check and reads the prior manifest, then returns an
 * action that renames, writes and deletes files.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.IO;

/// <summary>
/// Stores solution-level IDE Scripts in archives and in package folders.
/// </summary>
internal static class SolutionIdeScriptStorage
{
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes. The limit is checked against the UTF-8 byte count of code
    /// in Validate, against declared entry and file lengths, and against the bytes actually read in
    /// ReadSource.
    /// </summary>
    internal const int MaximumFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Always uses a forward slash. The same string is the zip entry name when writing and the
    /// exact name required when reading an archive back.
    /// </summary>
    public static string RelativePath(SolutionIdeScript script) =>
        "Scripts/" + script.FileName;

    /// <summary>
    /// Throws InvalidDataException rather than returning a result. It rejects blank names, names
    /// over 120 characters, leading or trailing whitespace, a trailing dot, control characters, any
    /// of the nine listed characters, and "." or "..".
    /// </summary>
    public static void ValidateName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.Length > 120 || name != name.Trim()
            || name.EndsWith('.') || name.Any(ch => char.IsControl(ch) || "<>:\"/\\|?*".Contains(ch))
            || name is "." or "..")
            throw new InvalidDataException("An IDE Script name must be a valid portable file name of 1 to 120 characters.");
        // Reserved device names would not create the requested file.
        var first = name.Split('.')[0];
        // Only the text before the first dot is compared, so "nul.txt" yields "nul" and is
        // rejected case-insensitively. COM and LPT names fail only when they are exactly four
        // characters long and end in a listed digit, so "COM1" is rejected while "COM10" and
        // "COM0" pass.
        if (new[] { "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$" }
                .Contains(first, StringComparer.OrdinalIgnoreCase)
            || first.Length == 4 && (first.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || first.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && "123456789¹²³".Contains(first[3]))
            throw new InvalidDataException("That IDE Script name is reserved by the operating system.");
    }

    /// <summary>
    /// Checks a whole set at once so that duplicates across scripts are caught. It stops at the
    /// first failing script.
    /// </summary>
    public static void Validate(IEnumerable<SolutionIdeScript> scripts)
    {
        var identities = new HashSet<Guid>();
        // Names are compared ignoring case and after NFC normalization. A precomposed and a
        // decomposed spelling of the same accented name therefore collide.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var script in scripts)
        {
            ValidateName(script.Name);
            // Ids are compared as parsed Guid values, so the same GUID written in upper and lower
            // case counts as a duplicate. An unparsable id, a repeated id and a repeated name all
            // raise the same message.
            if (!Guid.TryParse(script.Id, out var identity) || !identities.Add(identity)
                || !names.Add(script.Name.Normalize(NormalizationForm.FormC)))
                throw new InvalidDataException("Solution IDE Scripts must have unique identities and case-insensitive names.");
            // Utf8 is built with throwOnInvalidBytes set, so code containing a lone surrogate
            // throws here instead of being counted.
            if (Utf8.GetByteCount(script.Code) > MaximumFileBytes)
                throw new InvalidDataException($"IDE Script '{script.Name}' exceeds 4 MiB.");
        }
    }

    /// <summary>
    /// Returns null for an empty list; PackageSolutionDto.IdeScripts is then left out of the JSON
    /// because it is skipped when null. Ordering by name ignoring case keeps the manifest stable
    /// between saves.
    /// </summary>
    public static List<PackageIdeScriptDto>? Describe(TelsarenSolution solution)
    {
        Validate(solution.IdeScripts);
        return solution.IdeScripts.Count == 0 ? null : solution.IdeScripts
            .OrderBy(script => script.Name, StringComparer.OrdinalIgnoreCase)
            .Select(script => new PackageIdeScriptDto { Id = script.Id, Name = script.Name })
            .ToList();
    }

    /// <summary>
    /// Wraps Describe's result as XML with id and name attributes, which ReadArchive reads back.
    /// With no scripts, no IdeScripts element is produced.
    /// </summary>
    public static XElement? ArchiveManifest(TelsarenSolution solution)
    {
        var scripts = Describe(solution);
        return scripts is null ? null : new XElement("IdeScripts", scripts.Select(script =>
            new XElement("Script",
                new XAttribute("id", script.Id),
                new XAttribute("name", script.Name))));
    }

    public static void WriteArchive(ZipArchive zip, TelsarenSolution solution)
    {
        // Entries are written in the same case-insensitive name order that Describe uses.
        foreach (var script in solution.IdeScripts.OrderBy(script => script.Name, StringComparer.OrdinalIgnoreCase))
        {
            var entry = zip.CreateEntry(RelativePath(script));
            // The first constructor argument of Utf8 is false, so no byte-order mark is written.
            // Disposing the writer at the end of each iteration closes the entry before the next
            // CreateEntry; ZipArchive in create mode allows only one open entry.
            using var writer = new StreamWriter(entry.Open(), Utf8);
            writer.Write(script.Code);
        }

    }

    /// <summary>
    /// A missing id or name attribute becomes an empty string, which Validate then rejects. With no
    /// IdeScripts element the descriptors are null and nothing is added.
    /// </summary>
    public static void ReadArchive(ZipArchive zip, XElement root, TelsarenSolution solution) =>
        Read(root.Element("IdeScripts")?.Elements("Script")
             .Select(element => new PackageIdeScriptDto
             {
                 Id = (string?)element.Attribute("id") ?? "",
                 Name = (string?)element.Attribute("name") ?? "",
             }),
             solution,
             script =>
             {
                 // Case is load-bearing; never select a same-letter impostor.
                 var matches = zip.Entries
                     .Where(entry => entry.FullName.Equals(RelativePath(script), StringComparison.OrdinalIgnoreCase))
                     .ToArray();
                 // Entries are first gathered ignoring case. Exactly one must exist, and its name
                 // must match exactly. An archive holding both "Scripts/a" and "Scripts/A", or
                 // only a differently cased entry, is rejected.
                 if (matches.Length != 1 || matches[0].FullName != RelativePath(script))
                     throw new InvalidDataException($"Missing or ambiguous IDE Script '{script.FileName}'.");
                 // Length is the declared uncompressed size; ReadSource still counts the bytes it
                 // actually reads.
                 if (matches[0].Length > MaximumFileBytes)
                     throw new InvalidDataException($"IDE Script '{script.Name}' exceeds 4 MiB.");
                 using var stream = matches[0].Open();
                 return ReadSource(stream);
             });

    /// <summary>
    /// Each script's file location comes from PackagePath, which revalidates the name and rejects
    /// symbolic links.
    /// </summary>
    public static void ReadPackage(string root, IEnumerable<PackageIdeScriptDto>? descriptors,
        TelsarenSolution solution) => Read(descriptors, solution, script =>
        {
            var path = PackagePath(root, script);
            // FileInfo.Length throws FileNotFoundException when the file is absent, so a missing
            // script surfaces here.
            if (new FileInfo(path).Length > MaximumFileBytes)
                throw new InvalidDataException($"IDE Script '{script.Name}' exceeds 4 MiB.");
            return ReadFile(path);
        });

    /// <summary>
    /// Also used by PreparePackageWrite to compare a file already on disk with the script's code.
    /// </summary>
    internal static string ReadFile(string path)
    {
        using var input = File.OpenRead(path);
        return ReadSource(input);
    }

    /// <summary>
    /// Reads in 8 KiB chunks and throws as soon as the running total would pass the limit. Exactly
    /// 4,194,304 bytes is accepted; one more is rejected. Decoding is strict, so invalid UTF-8
    /// throws.
    /// </summary>
    private static string ReadSource(Stream stream)
    {
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int count;
        while ((count = stream.Read(buffer)) > 0)
        {
            if (output.Length + count > MaximumFileBytes)
                throw new InvalidDataException("An IDE Script cannot exceed 4 MiB.");
            output.Write(buffer, 0, count);
        }
        // GetBuffer returns the backing array, which may be longer than the data, so the span is
        // cut to Length.
        var span = output.GetBuffer().AsSpan(0, (int)output.Length);
        // Skip a UTF-8 byte-order mark; this writer never adds one.
        if (span.StartsWith(new byte[] { 0xef, 0xbb, 0xbf }))
            span = span[3..];
        return Utf8.GetString(span);
    }

    /// <summary>
    /// All descriptors are converted and validated before any code is read, so a bad manifest adds
    /// nothing to the solution. If a read fails partway, scripts added before it stay in
    /// solution.IdeScripts.
    /// </summary>
    private static void Read(IEnumerable<PackageIdeScriptDto>? descriptors,
        TelsarenSolution solution, Func<SolutionIdeScript, string> read)
    {
        var scripts = (descriptors ?? [])
            .Select(dto => new SolutionIdeScript { Id = dto.Id, Name = dto.Name })
            .ToArray();
        Validate(scripts);
        foreach (var script in scripts)
        {
            script.Code = read(script);
            // Code just loaded counts as unmodified.
            script.IsDirty = false;
            solution.IdeScripts.Add(script);
        }

    }

    /// <summary>
    /// Touches no files. Every check runs before the action is returned, and the prior manifest is
    /// captured now, so the action relies on disk state as it was at this call.
    /// </summary>
    public static Action PreparePackageWrite(TelsarenSolution solution, SolutionPackagePathMap paths)
    {
        Validate(solution.IdeScripts);
        // The prior manifest is read with the same JsonOptions used elsewhere. With no manifest
        // there are no prior scripts, so no file counts as owned.
        var priorManifest = File.Exists(paths.ManifestPath)
            ? JsonSerializer.Deserialize<PackageSolutionDto>(File.ReadAllText(paths.ManifestPath), SolutionPackageFormat.JsonOptions)
            : null;
        var priorScripts = (priorManifest?.IdeScripts ?? []).Select(dto =>
            new SolutionIdeScript { Id = dto.Id, Name = dto.Name }).ToArray();
        // A prior manifest with bad names, ids or duplicates stops the save here.
        Validate(priorScripts);

        // A case-only rename regenerates Scripts/<name>.objobasic and also has
        // the prior spelling. Only the prior companion set is ours to move or
        // delete; every other filesystem spelling remains unowned.
        var oldPaths = priorScripts.Select(script => PackagePath(paths.PackageRoot, script)).ToHashSet(StringComparer.Ordinal);
        var newPaths = solution.IdeScripts.Select(script => PackagePath(paths.PackageRoot, script)).ToHashSet(StringComparer.Ordinal);
        foreach (var script in solution.IdeScripts)
        {
            var current = PackagePath(paths.PackageRoot, script);
            var actual = ExistingSpelling(current);
            // A file at the target under any case spelling blocks the save unless its exact
            // spelling was listed in the prior manifest or its content already equals the new
            // code. Example: the prior manifest lists Build, the script is now build, and disk
            // holds Build; the file is owned, so the save continues.
            if (actual is not null && !oldPaths.Any(path => SameSpelling(path, actual))
                && ReadFile(actual) != script.Code)
                throw new IOException($"An unowned file already exists at '{RelativePath(script)}'. Import or move it before saving.");
        }
        // Scripts are written first and stale prior files are deleted afterwards.
        return () =>
        {
            foreach (var script in solution.IdeScripts)
            {
                var path = PackagePath(paths.PackageRoot, script);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var actual = ExistingSpelling(path);
                // A non-null result that differs from path can only differ by case, because
                // ExistingSpelling matches either exactly or ignoring case.
                if (actual is not null && actual != path)
                {
                    // Case-insensitive filesystems may keep the old spelling.
                    // Move through a distinct temporary name to change case.
                    var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                    File.Move(actual, temporary);
                    // If the second move fails, the file is moved back to its earlier spelling and
                    // the exception is rethrown.
                    try { File.Move(temporary, path); }
                    catch { File.Move(temporary, actual); throw; }
                }
                SolutionPackageWriter.WriteTextIfChanged(path, script.Code);
            }
            // Prior script paths that no new script uses, compared ordinally, are candidates for
            // deletion.
            foreach (var path in oldPaths.Except(newPaths, StringComparer.Ordinal))
            {
                var actual = ExistingSpelling(path);
                // Deletes only when the on-disk spelling matches the prior path exactly. After a
                // case-only rename from Build to build, the old path resolves to the file now
                // named build, so SameSpelling fails and the new file survives.
                if (actual is not null && SameSpelling(actual, path))
                    File.Delete(actual);
            }
        };
    }

    /// <summary>
    /// Ordinal after NFC normalization: a difference in case gives false, while composed and
    /// decomposed forms of the same text give true.
    /// </summary>
    private static bool SameSpelling(string left, string right) =>
        left.Normalize(NormalizationForm.FormC).Equals(right.Normalize(NormalizationForm.FormC), StringComparison.Ordinal);

    /// <summary>
    /// On a case-insensitive filesystem, File.Exists succeeds for any casing. The directory listing
    /// recovers the name actually stored.
    /// </summary>
    private static string? ExistingSpelling(string path)
    {
        if (!File.Exists(path))
            return null;
        // Prefer the exact spelling, otherwise a case-insensitive match.
        var candidates = Directory.EnumerateFiles(Path.GetDirectoryName(path)!).ToArray();
        return candidates.FirstOrDefault(candidate => SameSpelling(candidate, path))
            ?? candidates.FirstOrDefault(candidate => candidate.Normalize(NormalizationForm.FormC)
                .Equals(path.Normalize(NormalizationForm.FormC), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The name is validated before combining, so it cannot carry separators or reserved names into
    /// the path.
    /// </summary>
    public static string PackagePath(string root, SolutionIdeScript script)
    {
        ValidateName(script.Name);
        var scriptsDirectory = Path.Combine(root, "Scripts");
        var path = Path.Combine(scriptsDirectory, script.FileName);
        // Reject links at the scripts folder, the file and its temporary path.
        foreach (var node in new[] { scriptsDirectory, path, path + ".tmp" })
        {
            // LinkTarget catches symbolic links. The reparse-point attribute is read only when the
            // node exists, because GetAttributes throws for a missing path.
            if (new FileInfo(node).LinkTarget is not null ||
                ((File.Exists(node) || Directory.Exists(node))
                    && (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0))
                throw new IOException("Solution IDE Script paths must not be symbolic links.");
        }
        return path;
    }

    /// <summary>
    /// Writes no byte-order mark and throws on invalid bytes or surrogates instead of substituting
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
}

/// <summary>
/// Per-feature format versions. The writer picks the smallest version that holds a project's
/// content, up to MaximumSupportedVersion.
/// </summary>
internal static class SolutionPackageFormat
{
    public const int Version = 12;
    public const int AppStoreVersion = 12;
    public const int ExportSettingsVersion = 10;
    public const int PlatformVersion = 9;
    public const int MobileVersion = 7;
    public const int NavigationVersion = 8;
    public const int BaseVersion = 8;
    public const int ApplicationThemeVersion = 11;
    public const int MaximumSupportedVersion = 12;
    public const string UserStateDirectoryName = ".telsaren";
    public const string UserStateFileName = "user-state.json";
    public const string GitIgnoreFileName = ".gitignore";
    public const string SourceCodeExtension = ".objobasic";
    public const string SourceMetadataExtension = ".source.json";
    public const string LayoutExtension = ".layout.xml";

    /// <summary>
    /// Returns the lowest format version that can hold the project's content.
    /// </summary>
    internal static int WriteVersion(TelsarenProject project)
    {
        // Example: a mobile project with navigation and no iOS export settings gives 9. Adding a
        // theme raises it to 11, and an app store entry raises it to 12.
        var version = VersionForMobileContent(
            project.Type == ProjectType.Mobile,
            project.Metadata.MobileNavigation is not null,
            !project.Metadata.MobilePlatform.IsEmpty(),
            project.Metadata.MobilePlatform.Ios.HasExportSettings());
        // Application themes and desktop appearance need the theme version.
        var themeVersion = project.Themes.Count > 0
            || !project.Metadata.DesktopAppearance.IsEmpty()
            ? ApplicationThemeVersion : BaseVersion;
        // Takes the largest of the three: mobile content (8 to 10), themes (8 or 11) and app store
        // (8 or 12).
        return Math.Max(version, Math.Max(themeVersion,
            project.Metadata.MobileAppStore is null ? BaseVersion : AppStoreVersion));
    }

    /// <summary>
    /// A solution uses its highest project version, or 8 when it has no projects.
    /// </summary>
    internal static int WriteVersion(TelsarenSolution solution) =>
        solution.Projects.Count == 0
            ? BaseVersion
            : solution.Projects.Max(WriteVersion);

    public static int VersionForMobileContent(bool hasMobileContent, bool hasNavigation = false,
        bool hasPlatformSettings = false, bool hasExportSettings = false)
    {
        // Export settings alone give 10 whatever the other flags are. Otherwise any mobile
        // content, navigation or platform settings give 9, and none give 8.
        if (!hasExportSettings)
            return hasMobileContent || hasNavigation || hasPlatformSettings
                ? PlatformVersion : BaseVersion;

        return ExportSettingsVersion;
    }

    public static string UserStatePath(string packageRoot) =>
        Path.Combine(packageRoot, UserStateDirectoryName, UserStateFileName);

    /// <summary>
    /// Reading is lenient: trailing commas and comments are allowed and property names ignore case.
    /// Enums are written as names, and output is indented with non-ASCII characters left unescaped.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver
        {
            // Omit an empty desktop appearance from project metadata.
            Modifiers = { info =>
                    {
                        if (info.Type != typeof(ProjectMetadata)) return;
                        // Single requires ProjectMetadata to have exactly one such property. A
                        // null or empty appearance is not written.
                        info.Properties.Single(p => p.Name == nameof(ProjectMetadata.DesktopAppearance))
                            .ShouldSerialize = (_, value) => value is AppThemes.DesktopThemeAssignments assignments
                                && !assignments.IsEmpty();
                    } },
        }
    };
}

/// <summary>
/// The solution manifest JSON that PreparePackageWrite reads back to learn which script files it
/// owns.
/// </summary>
internal sealed class PackageSolutionDto
{
    /// <summary>
    /// A manifest with no version field reads as BaseVersion.
    /// </summary>
    public int Version { get; set; } = SolutionPackageFormat.BaseVersion;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string LastSavedStudioVersion { get; set; } = "";
    public string ActiveProject { get; set; } = "";
    public string ApplicationProjectId { get; set; } = "";
    public List<PackageProjectReferenceDto> Projects { get; set; } = [];
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<PackageIdeScriptDto>? IdeScripts { get; set; }
    public List<string> EmptyFolders { get; set; } = [];
    public string AiCustomInstructions { get; set; } = "";

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ExecutableResources { get; set; }
}

/// <summary>
/// Holds only identity and name; the code lives in the Scripts file or archive entry.
/// </summary>
internal sealed class PackageIdeScriptDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

internal sealed class PackageProjectReferenceDto
{
    public ProjectType Type { get; set; }
    public string Id { get; set; } = "";
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
}

internal sealed class PackageProjectDto
{
    public int Version { get; set; } = SolutionPackageFormat.BaseVersion;
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public ProjectType Type { get; set; }
    public BuildSettings BuildSettings { get; set; } = new();
    public ProjectMetadata Metadata { get; set; } = new();
    public List<string> EmptyFolders { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? ExecutableResources { get; set; }
}

internal sealed class PackageSourceDto
{
    public int Version { get; set; } = SolutionPackageFormat.BaseVersion;
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public SourceKind Kind { get; set; }
    public SourceBuildScope BuildScope { get; set; }
    public string Namespace { get; set; } = "";
    public string Folder { get; set; } = "";
    public string ParentModule { get; set; } = "";
    public string ParentModuleId { get; set; } = "";
    public string CodeFile { get; set; } = "";
    public string LayoutFile { get; set; } = "";
    public bool AvailableInDesigner { get; set; }

    public List<PackageNoteDto> Notes { get; set; } = [];

    public List<InspectorBehaviourProperty> InspectorBehaviour { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? DesignerDefaultWidth { get; set; }

    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public double? DesignerDefaultHeight { get; set; }
}

internal sealed class PackageNoteDto
{
    public bool IsPreviewMode { get; set; }
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

/// <summary>
/// Stored under the package root at the path UserStatePath builds.
/// </summary>
internal sealed class PackageUserStateDto
{
    public int Version { get; set; } = SolutionPackageFormat.BaseVersion;
    public List<PackageBreakpointDto> Breakpoints { get; set; } = [];
    public List<PackageWatchpointDto> Watchpoints { get; set; } = [];
    public List<PackageWatchExpressionDto> Watches { get; set; } = [];
}

internal sealed class PackageBreakpointDto
{
    public string File { get; set; } = "";
    public int Line { get; set; }

    public string? Condition { get; set; }
}

internal sealed class PackageWatchpointDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Expression { get; set; } = "";
    public string ExpectedExpression { get; set; } = "";
    /// <summary>
    /// An entry without this field reads as enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
}

internal sealed class PackageWatchExpressionDto
{
    public string Id { get; set; } = "";
    public string Expression { get; set; } = "";
}
