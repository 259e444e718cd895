/*
 * Decides whether a persisted solution can be opened for editing, opened read-only or not opened
 * at all. It checks every persisted document against the members and values this build
 * understands, rather than letting a deserialiser drop or reinterpret them. Inspect walks either a
 * zip archive or an unpacked package directory. It records reasons through Unknown and ReadOnly,
 * which lower access to read-only, or through Unsupported, which marks the solution unsupported
 * and counts a rejection. InspectOwnedState must then run on the same instance with the loaded
 * solution, because it relies on the consumed files, project roots and queued desktop layouts
 * gathered by Inspect.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Xml.Linq;
using System.Xml.Serialization;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Inspectors;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.IO;

/// <summary>Classifies editable, read-only and unsupported persisted features without deserialising untrusted code.</summary>
internal sealed class SolutionCompatibilityInspector
{
    /// <summary>
    /// When true, a pending source-update marker in the package is not reported; the constructor
    /// sets it for inspections made while a source update is itself running.
    /// </summary>
    private bool _sourceUpdateInProgress;
    /// <summary>
    /// Every reason recorded by ReadOnly, Unknown or Unsupported, in the order found; an empty list
    /// is what makes Result report Editable.
    /// </summary>
    private readonly List<SolutionCompatibilityReason> _reasons = new();
    /// <summary>
    /// Full package paths or archive entry names already read, compared ordinally. CheckFileName
    /// uses it to spot a file claimed twice, InspectPackageSources to find sidecars no record
    /// claimed, and InspectOwnedState to treat them as known.
    /// </summary>
    private readonly HashSet<string> _consumed = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a project name, ignoring case, to its root relative to the solution, such as
    /// "Projects/App" in a package. InspectOwnedState indexes it by every loaded project's name, so
    /// Inspect must have filled it first.
    /// </summary>
    private readonly Dictionary<string, string> _projectRoots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only ever lowered: ReadOnly moves it from Editable to ReadOnly, Unsupported sets it to
    /// Unsupported, and nothing moves it back.
    /// </summary>
    private SolutionAccess _access;
    /// <summary>
    /// Counts Unsupported calls. Callers take a snapshot before a step and compare it afterwards to
    /// learn whether that step rejected anything.
    /// </summary>
    private int _rejections;
    /// <summary>
    /// One node of a declarative XML grammar. Attributes is a space-separated whitelist and
    /// Children lists the allowed child elements. Repeated allows several siblings of that name,
    /// ValueType asks for the leaf text to parse as that type, and StrictReader stops checking
    /// below the element name.
    /// </summary>
    private sealed record XmlRule(string Name, string Attributes, XmlRule[] Children,
        bool Repeated = false, Type? ValueType = null, bool StrictReader = false);

    /// <summary>
    /// Maps a control attribute name to the base control types allowed to carry it; an attribute
    /// absent from this table is not restricted by type here.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> ControlAttributeOwners =
        CreateControlAttributeOwners();

    /// <summary>
    /// Set only when inspecting a package; DisplayPath uses it to shorten absolute paths in
    /// reasons, and it stays null for archives.
    /// </summary>
    private string? _packageRoot;
    /// <summary>
    /// Window and Container layouts queued by InspectLayout; their controls are checked later in
    /// InspectDesktopLayouts, once the loaded solution can supply project types.
    /// </summary>
    private readonly List<DesktopLayout> _desktopLayouts = new();
    /// <summary>
    /// First metadata path seen for each source GUID, so a second use can name the earlier file.
    /// </summary>
    private readonly Dictionary<Guid, string> _sourceIds = new();
    /// <summary>
    /// First project manifest path seen for each project GUID across all references in a package.
    /// </summary>
    private readonly Dictionary<Guid, string> _projectIds = new();
    /// <summary>
    /// ProjectName is null for shared sources. Xml keeps the original text, used as the key for
    /// matching a loaded source's Layout, while Root is the parsed tree that InspectControl may
    /// change.
    /// </summary>
    private sealed record DesktopLayout(string? ProjectName, string Document, string Xml, XElement Root);

    public SolutionCompatibilityInspector(bool sourceUpdateInProgress = false)
        => _sourceUpdateInProgress = sourceUpdateInProgress;

    /// <summary>
    /// With no reasons the shared Editable value is returned. Otherwise a new result pairs the
    /// current access level with the reason list, so each read reflects everything recorded so far.
    /// </summary>
    public SolutionCompatibility Result => _reasons.Count == 0
        ? SolutionCompatibility.Editable : new SolutionCompatibility(_access, _reasons);

    /// <summary>
    /// Reports a member this build does not model. It only makes the solution read-only: the data
    /// can still be shown, but saving could drop the member.
    /// </summary>
    private void Unknown(string document, string feature)
        => ReadOnly(document, feature,
            $"Unsupported persisted member '{feature}'. Use a Studio version that supports this data to edit or save it.",
            SolutionCompatibilityCategory.UnsupportedContract);

    private void ReadOnly(string document, string feature, string message,
        SolutionCompatibilityCategory category = SolutionCompatibilityCategory.UnsupportedContract)
    {
        // A read-only finding never turns an Unsupported solution back into ReadOnly.
        if (_access == SolutionAccess.Editable) _access = SolutionAccess.ReadOnly;
        _reasons.Add(new SolutionCompatibilityReason(DisplayPath(document), feature, message, category));
    }

    internal void Unsupported(string document, string feature, string message,
        SolutionCompatibilityCategory category = SolutionCompatibilityCategory.UnsupportedContract)
    {
        // Unlike ReadOnly, this always overrides the current access level and bumps the rejection
        // count that callers compare against.
        _access = SolutionAccess.Unsupported;
        _rejections++;
        _reasons.Add(new SolutionCompatibilityReason(DisplayPath(document), feature, message, category));
    }

    /// <summary>
    /// With package root /work/App, "/work/App/Shared/Sources/A.source.json" is shown relative to
    /// the root as "Shared/Sources/A.source.json". Archive entry names and relative paths pass
    /// through unchanged.
    /// </summary>
    private string DisplayPath(string document)
        => _packageRoot != null && Path.IsPathFullyQualified(document)
            ? SolutionDiskSnapshot.NormalizeRelativePath(Path.GetRelativePath(_packageRoot, document))
            : document;

    /// <summary>
    /// Any storage format other than Package is opened as a zip archive. The closing EnsureReadable
    /// judges everything recorded during the walk.
    /// </summary>
    public void Inspect(string path)
    {
        if (SolutionPathHelper.DetectStorageFormat(path) == SolutionStorageFormat.Package)
            InspectPackage(path);
        else InspectArchive(path);
        Result.EnsureReadable();
    }

    private void InspectArchive(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Entry names are grouped ignoring case, so "Shared/a.xml" and "shared/A.xml" form one
        // ambiguous group.
        foreach (var group in zip.Entries.GroupBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase))
        {
            if (group.Count() > 1)
            {
                Unsupported(group.Key, "archive entries",
                    "Duplicate or ambiguous archive entries cannot be interpreted safely.");
                // An ambiguous name under Scripts/ stops the inspection at once, instead of
                // waiting for the EnsureReadable check after the loop.
                if (group.Key.StartsWith("Scripts/", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Result.Explanation);
            }
        }
        Result.EnsureReadable();

        // A missing solution.xml or project.xml throws here rather than becoming a recorded
        // reason, because nothing else can be inspected without it.
        var solutionEntry = zip.GetEntry("solution.xml") ?? throw new InvalidOperationException("Invalid .telsaren file: missing solution.xml");
        var solutionXml = ReadXml(solutionEntry);
        // The version is checked before the grammar, so a rejected version is recorded and
        // rethrown before any member of a newer format is judged.
        InspectArchiveVersion(solutionXml, "solution", "solution.xml");
        InspectXml(solutionXml, ArchiveSolution, "solution.xml");
        InspectArchiveSources(zip, "Shared/Sources/");
        // Each project reference is checked for a known type, then its project.xml is loaded from
        // the referenced path; a reference without a path looks up "/project.xml".
        foreach (var item in solutionXml.Element("Projects")?.Elements("Project") ?? [])
        {
            InspectEnum(item.Attribute("type")?.Value, typeof(ProjectType), "solution.xml", "project reference type");
            var projectPath = item.Attribute("path")?.Value ?? "";
            var projectEntry = zip.GetEntry(projectPath + "/project.xml")
                ?? throw new InvalidOperationException($"Missing {projectPath}/project.xml");
            var projectXml = ReadXml(projectEntry);
            InspectArchiveVersion(projectXml, $"project '{item.Attribute("name")?.Value}'", projectEntry.FullName);
            InspectXml(projectXml, ArchiveProject, projectEntry.FullName);
            // The name comes from project.xml, not from the reference, and a later project with
            // the same name overwrites the earlier root.
            var name = projectXml.Element("Name")?.Value ?? "";
            _projectRoots[name] = projectPath;
            InspectArchiveSources(zip, projectPath + "/Sources/", name);
            InspectArchiveSources(zip, projectPath + "/Tests/", name);
        }
        // These debugger documents are optional; each one present is marked consumed and checked
        // against its grammar.
        foreach (var (file, rule) in new[] { ("breakpoints.xml", Breakpoints), ("watchpoints.xml", Watchpoints), ("watches.xml", Watches) })
        {
            var entry = zip.GetEntry(file);
            if (entry != null) InspectXml(ReadXml(entry), rule, file);
        }
        var packageLock = zip.GetEntry("Packages/telsaren.lock.json");
        if (packageLock != null)
        {
            using var stream = packageLock.Open();
            using var json = JsonDocument.Parse(stream);
            InspectPluginLock(json.RootElement, packageLock.FullName);
        }
    }


    /// <summary>
    /// Records the version failure as Unsupported and rethrows it, so the caller stops and the
    /// reason still appears in Result.
    /// </summary>
    private void InspectArchiveVersion(XElement element, string scope, string document)
    {
        try { SolutionReader.ReadArchiveVersion(element, scope); }
        catch (InvalidOperationException exception)
        {
            Unsupported(document, "version", exception.Message); throw;
        }
    }

    /// <summary>
    /// Marks the entry consumed before parsing, so an entry that fails to parse is still not
    /// reported later as unowned.
    /// </summary>
    private XElement ReadXml(ZipArchiveEntry entry)
    {
        _consumed.Add(entry.FullName);
        using var stream = entry.Open();
        return XElement.Load(stream);
    }

    /// <summary>
    /// Only entries whose names start with the prefix and end in ".xml", with exact case, are
    /// taken. Other entries stay unconsumed, and InspectOwnedState later reports them.
    /// </summary>
    private void InspectArchiveSources(ZipArchive zip, string prefix, string? projectName = null)
    {
        foreach (var entry in zip.Entries.Where(entry => entry.FullName.StartsWith(prefix, StringComparison.Ordinal)
                                                         && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)))
        {
            var source = ReadXml(entry);
            InspectXml(source, ArchiveSource, entry.FullName);
            InspectEnum(source.Attribute("kind")?.Value, typeof(SourceKind), entry.FullName, "kind");
            InspectEnum(source.Attribute("buildScope")?.Value, typeof(SourceBuildScope), entry.FullName, "buildScope");
            // A source without a kind attribute is treated as a Class, and InspectLayout reports
            // any non-blank layout on a Class. The project name lets desktop layouts resolve
            // custom control types later.
            if (source.Element("Layout") is { } layout)
                InspectLayout(layout.Value, source.Attribute("kind")?.Value ?? nameof(SourceKind.Class),
                    entry.FullName, source.Attribute("id")?.Value, projectName);
        }
    }

    /// <summary>
    /// Unlike the archive path, most structural problems here become Unsupported reasons while
    /// inspection continues, so one pass can list several problems.
    /// </summary>
    private void InspectPackage(string path)
    {
        var resolution = SolutionPathHelper.ResolvePackageManifestForRead(path);
        // Setting the field here lets every later reason show paths relative to the package root.
        var root = _packageRoot = resolution.PackageRoot;
        // An interrupted source update only makes the solution read-only, so it can still be
        // viewed.
        if (!_sourceUpdateInProgress && Path.Exists(Path.Combine(root, ".telsaren/source-update.pending.json")))
            ReadOnly(".telsaren/source-update.pending.json", "source update",
                "A source update is in progress or was interrupted. Recheck when it finishes, or use telsaren source-undo to restore the package.",
                SolutionCompatibilityCategory.InterruptedSourceUpdate);

        // The manifest walk checks Version and unknown members before deserialising; an unreadable
        // manifest throws out of Inspect.
        var manifest = InspectJsonFile<PackageSolutionDto>(resolution.ManifestPath);
        // A null list or null entry ends the package inspection here, because every later step
        // walks the project references.
        if (manifest.Projects == null || manifest.Projects.Any(project => project == null))
        {
            Unsupported(resolution.ManifestPath, "Projects", "The solution manifest has an invalid project list.",
                SolutionCompatibilityCategory.InvalidPackage);
            return;
        }

        var sharedSources = Path.Combine(root, "Shared");
        // Shared sources are inspected when "Shared" is absent or spelled exactly and is a real
        // directory. CheckSpelling reports any other spelling itself.
        if (CheckSpelling(sharedSources, directory: true))
        {
            InspectSourceContainers(InspectPackageSources(Path.Combine(sharedSources, "Sources"),
                SourceBuildScope.Application, manifest.Version));
        }

        foreach (var reference in manifest.Projects)
            InspectPackageProject(resolution.ManifestPath, manifest.Version, reference);

        // The user state file is checked only for shape and duplicate breakpoints; its
        // deserialised value is not used here.
        var userStatePath = SolutionPackageFormat.UserStatePath(root);
        if (File.Exists(userStatePath))
            InspectJsonFile<PackageUserStateDto>(userStatePath);

        var lockPath = Path.Combine(root, "Packages", "telsaren.lock.json");
        if (File.Exists(lockPath))
        {
            // Unlike the manifests, the lock file is parsed with default options, so comments or
            // trailing commas in it throw.
            using var lockJson = JsonDocument.Parse(File.ReadAllText(lockPath));
            InspectPluginLock(lockJson.RootElement, lockPath);
        }
    }

    /// <summary>
    /// Walks the raw JSON against the members T declares before deserialising, so unknown members
    /// and bad versions are recorded rather than silently dropped or read as defaults. Comments and
    /// trailing commas are tolerated in these files.
    /// </summary>
    private T InspectJsonFile<T>(string path)
    {
        // Rejection snapshot; comparing it after the walk and after the extra checks tells whether
        // this file added any.
        var before = _rejections;
        try
        {
            _consumed.Add(path);
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            InspectJson(document.RootElement, typeof(T), path, "$");
            // Checking here lets EnsureReadable act on a rejection found in the raw JSON before
            // deserialisation reads that JSON.
            if (_rejections != before) Result.EnsureReadable();
            var value = JsonSerializer.Deserialize<T>(document.RootElement, SolutionPackageFormat.JsonOptions)
                ?? throw new InvalidOperationException($"Empty persistence record '{path}'.");

            // Extra rule for source metadata: designer sizes must be finite and positive. For
            // example, a DesignerDefaultWidth of 0 or NaN is reported as an unknown member, which
            // makes the solution read-only.
            if (value is PackageSourceDto source)
            {
                if (source.DesignerDefaultWidth is { } width
                    && (!double.IsFinite(width) || width <= 0)) Unknown(path, nameof(source.DesignerDefaultWidth));
                if (source.DesignerDefaultHeight is { } height
                    && (!double.IsFinite(height) || height <= 0)) Unknown(path, nameof(source.DesignerDefaultHeight));
                if (source.InspectorBehaviour?.Any(property => property != null
                    && string.IsNullOrWhiteSpace(property.Name)) == true)
                    Unknown(path, "unnamed InspectorBehaviour property");
            }
            // Breakpoints are keyed by file, compared upper-cased, and line; a null file counts as
            // an empty name.
            if (value is PackageUserStateDto state && state.Breakpoints
                .GroupBy(point => ((point.File ?? "").ToUpperInvariant(), point.Line)).Any(group => group.Count() > 1))
                Unsupported(path, "Breakpoints", "Duplicate breakpoint locations would discard debugger state.");

            if (_rejections != before) Result.EnsureReadable();
            return value;
        }
        catch (JsonException exception)
        {
            // Only JsonException is translated. The label in the message is chosen from T, and any
            // other T is described as source metadata.
            var kind = typeof(T) == typeof(PackageSolutionDto) ? "solution manifest"
                : typeof(T) == typeof(PackageProjectDto) ? "project manifest"
                : typeof(T) == typeof(PackageUserStateDto) ? "user state" : "source metadata";
            throw new InvalidOperationException($"Invalid .objosln package: cannot read {kind} '{path}': {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Recursive walk directed by the expected type. Depth is capped at 64 levels to bound
    /// recursion, and a JSON null is accepted for any member without further checks.
    /// </summary>
    private void InspectJson(JsonElement value, Type type, string document, string member, int depth = 0)
    {
        if (depth > 64) throw new InvalidOperationException($"Persistence nesting exceeds 64 levels in '{document}'.");
        // A nullable member is checked as its underlying type.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (value.ValueKind == JsonValueKind.Null)
            return;

        // Platform metadata nests iOS data under an "Ios" member. When that member exists, every
        // other member is unknown and only the first "Ios" member found is walked.
        if (type == typeof(MobilePlatformMetadata))
        {
            CheckJsonDuplicates(value, document, member);
            var platforms = value.ValueKind == JsonValueKind.Object
                ? value.EnumerateObject().Where(property => property.Name.Equals("Ios", StringComparison.OrdinalIgnoreCase)).ToArray()
                : Array.Empty<JsonProperty>();
            if (platforms.Length > 0)
            {
                foreach (var property in value.EnumerateObject())
                    if (!property.Name.Equals("Ios", StringComparison.OrdinalIgnoreCase))
                        Unknown(document, $"{member}.{property.Name}");
                InspectJson(platforms[0].Value, typeof(MobileIosPlatformMetadata), document, $"{member}.Ios", depth + 1);
                return;
            }

            // Solutions created before the Android target had Ios metadata at the
            // platform root. Preserve that legacy-read, iOS-only canonical shape.
            InspectJson(value, typeof(MobileIosPlatformMetadata), document, member, depth + 1);
            return;
        }

        // Allowed members come from the same serializer options the package reader uses, so this
        // walk and deserialisation agree on member names.
        var info = SolutionPackageFormat.JsonOptions.GetTypeInfo(type);
        if (info.Kind == JsonTypeInfoKind.Object && value.ValueKind == JsonValueKind.Object)
        {
            CheckJsonDuplicates(value, document, member);
            // Version is validated before generic deserialisation can reject a future version.
            if (type == typeof(PackageSolutionDto) || type == typeof(PackageProjectDto)
                || type == typeof(PackageSourceDto) || type == typeof(PackageUserStateDto))
            {
                // If the version member is rejected, the rest of the object is not walked, since a
                // newer format's members would only add noise.
                var before = _rejections;
                foreach (var property in value.EnumerateObject().Where(p => p.Name.Equals("Version", StringComparison.OrdinalIgnoreCase)))
                    InspectVersion(property.Value, document, type == typeof(PackageSolutionDto) ? "solution"
                        : type == typeof(PackageProjectDto) ? "project"
                        : type == typeof(PackageSourceDto) ? "source" : "user state");
                if (_rejections != before) return;
            }
            // Allowed members are those with a getter or setter, looked up ignoring case.
            // CheckJsonDuplicates above already treats two names that differ only by case as
            // duplicates.
            var allowed = info.Properties.Where(p => p.Get != null || p.Set != null)
                .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                var child = $"{member}.{property.Name}";
                if (!allowed.TryGetValue(property.Name, out var metadata))
                {
                    // Two legacy ProjectMetadata members are accepted silently and not walked; any
                    // other undeclared member is Unknown.
                    if (type != typeof(ProjectMetadata) || property.Name is not "WebCanvasExecution" and not "WebCanvasContractVersion")
                        Unknown(document, child);
                    continue;
                }
                InspectJson(property.Value, metadata.PropertyType, document, child, depth + 1);
            }
            // A missing Version on a solution or project manifest is Unsupported, whereas an
            // unknown extra member only makes the solution read-only.
            if ((type == typeof(PackageSolutionDto) || type == typeof(PackageProjectDto))
                && !value.EnumerateObject().Any(p => p.Name.Equals("Version", StringComparison.OrdinalIgnoreCase)))
                Unsupported(document, "Version", "A solution/project manifest must declare its format version.");
            return;
        }

        // Finds the IEnumerable<T> the type implements, or the type itself, to learn the element
        // type of JSON arrays.
        var enumerableType = type.GetInterfaces().Append(type)
            .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IEnumerable<>));
        // Strings, numbers and values whose JSON kind does not match the expected shape fall
        // through every branch below and are left to deserialisation.
        if (info.Kind == JsonTypeInfoKind.Enumerable && enumerableType != null && value.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in value.EnumerateArray())
                InspectJson(item, enumerableType.GetGenericArguments()[0], document, $"{member}[{index++}]", depth + 1);
        }
        else if (info.Kind == JsonTypeInfoKind.Dictionary && value.ValueKind == JsonValueKind.Object)
        {
            // Dictionary keys are data, so only exact duplicates are rejected; "a" and "A" are
            // distinct keys here.
            CheckJsonDuplicates(value, document, member, caseSensitive: true);
            var dictionary = type.GetInterfaces().Append(type)
                .First(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>));
            foreach (var item in value.EnumerateObject())
                InspectJson(item.Value, dictionary.GetGenericArguments()[1], document, $"{member}.{item.Name}", depth + 1);
        }
        else if (type.IsEnum)
        {
            // The value is read with the package serializer options. IsDefined then rejects a
            // value that reads as the enum type but names no member.
            try
            {
                var parsed = JsonSerializer.Deserialize(value, type, SolutionPackageFormat.JsonOptions);
                if (parsed == null || !Enum.IsDefined(type, parsed))
                    Unsupported(document, member, $"Unsupported {member} value '{value}'.");
            }
            catch (JsonException)
            {
                // Unreadable values are both recorded and rethrown, and InspectJsonFile turns the
                // JsonException into an invalid-package error.
                Unsupported(document, member, $"Unsupported {member} value '{value}'.");
                throw;
            }
        }
    }

    /// <summary>
    /// By default names are compared ignoring case, so two members that differ only by case count
    /// as duplicates; callers pass caseSensitive for maps whose keys are data.
    /// </summary>
    private void CheckJsonDuplicates(JsonElement value, string document, string member, bool caseSensitive = false)
    {
        if (value.ValueKind != JsonValueKind.Object) return;
        var names = new HashSet<string>(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name))
                Unsupported(document, member + "." + property.Name, $"Duplicate persistence member '{member}.{property.Name}'.");
    }

    private void InspectVersion(JsonElement value, string document, string member)
    {
        // Only an integer from 1 to 12 is accepted. For example, 13, 0, 2.5 and the string "3" are
        // each reported as Unsupported.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var version)
            || version <= 0 || version > 12)
            Unsupported(document, member, $"Unsupported .objosln {member} format version {value}.");
    }

    /// <summary>
    /// Blank values are not checked. Parsing ignores case, and IsDefined rejects numeric text such
    /// as "99", which Enum.TryParse would otherwise accept.
    /// </summary>
    private void InspectEnum(string? value, Type type, string document, string member)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        if (!Enum.TryParse(type, value, true, out var parsed) || !Enum.IsDefined(type, parsed))
        {
            // Project type and source kind messages use short labels; other enums use the member
            // name given by the caller.
            var shown = type == typeof(ProjectType) ? "type" : type == typeof(SourceKind) ? "kind" : member;
            Unsupported(document, member, $"The document has unrecognised {shown} '{value}'.");
        }
    }

    /// <summary>
    /// Lock files without a "packages" array are not checked at all. Member names are matched
    /// exactly, so "PackageId" is reported as unknown.
    /// </summary>
    private void InspectPluginLock(JsonElement root, string document)
    {
        if (!root.TryGetProperty("packages", out var packages) || packages.ValueKind != JsonValueKind.Array) return;
        void CheckMembers(JsonElement item, string known)
        {
            if (item.ValueKind != JsonValueKind.Object) return;
            var names = known.Split(' ').ToHashSet(StringComparer.Ordinal);
            foreach (var property in item.EnumerateObject())
                if (!names.Contains(property.Name))
                    Unknown(document, property.Name);
        }
        foreach (var package in packages.EnumerateArray())
        {
            CheckMembers(package, "packageId version archiveSha256 apiSha256 archivePath storage directFor references dependencies");
            if (package.TryGetProperty("references", out var references) && references.ValueKind == JsonValueKind.Array)
                foreach (var reference in references.EnumerateArray()) CheckMembers(reference, "projectId scope");
        }
    }

    /// <summary>
    /// Runs after the solution is loaded. Desktop controls whose element names are custom classes
    /// are resolved to their built-in base type through the project's inheritance chain, and the
    /// resolved base is written into the layout.
    /// </summary>
    private void InspectDesktopLayouts(TelsarenSolution solution)
    {
        var projectControls = new List<(SourceFile Source, string Xml)>();
        var parser = new Services.SourceMemberParser();
        string? BaseName(SourceFile source) => parser.Parse(source.Code)?.InheritsClause;
        foreach (var group in _desktopLayouts.GroupBy(layout => layout.ProjectName, StringComparer.OrdinalIgnoreCase))
        {
            // Layouts from shared sources have a null project name and resolve against shared code
            // alone. A named project must match exactly one loaded project, or Single throws.
            var project = group.Key == null ? null : solution.Projects.Single(project =>
                string.Equals(project.Name, group.Key, StringComparison.OrdinalIgnoreCase));
            // The type index is built only when a layout in this group actually uses a control
            // type that is not built in.
            var lazyTypes = new Lazy<ProjectControlTypeIndex>(() =>
                ProjectControlTypeIndex.ForProject(project, solution.SharedCode, BaseName));
            var converted = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var layout in group)
            {
                // Control names must be unique within one layout, ignoring case, across nested
                // containers too.
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                bool changed = false;
                try
                {
                    foreach (var element in layout.Root.Elements())
                        changed |= InspectControl(element, layout.Document, names, lazyTypes);
                }
                catch (Exception exception) when (_packageRoot != null && SolutionReader.IsAssessmentFailure(exception))
                {
                    // For packages, an assessment failure in a layout is recorded against its
                    // document and then rethrown; for archives the exception passes through with
                    // no reason added.
                    Unsupported(layout.Document, "layout contract", exception.Message);
                    throw;
                }
                // Keyed by the original XML text; a layout whose controls all use built-in types
                // needs no rewrite.
                if (changed) converted[layout.Xml] = layout.Root.ToString(SaveOptions.DisableFormatting);
            }
            if (converted.Count == 0) continue;
            // A loaded Window or Container source is matched only when its Layout text equals the
            // original XML exactly.
            foreach (var source in project?.Sources ?? solution.SharedCode)
            {
                if (source.Kind is SourceKind.Window or SourceKind.Container
                    && source.Layout is { } xml && converted.TryGetValue(xml, out var replacement))
                {
                    projectControls.Add((source, replacement));
                }
            }
        }
        // Rewrites are applied only while the solution is still editable, so a read-only or
        // unsupported solution is left untouched in memory.
        if (_access != SolutionAccess.Editable) return;
        foreach (var (source, xml) in projectControls)
        {
            // The rewrite keeps the source's dirty flag, so converting the layout does not by
            // itself mark the source as modified.
            var dirty = source.IsDirty;
            source.Layout = xml;
            source.IsDirty = dirty;
        }
    }
    /// <summary>
    /// Each Own call lists owner types and the attributes they share. Dictionary.Add throws on a
    /// repeated attribute, so an attribute shared by several types must appear in exactly one call,
    /// listing all its owners, or the type fails to initialise.
    /// </summary>
    private static Dictionary<string, string[]> CreateControlAttributeOwners()
    {
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        void Own(string types, string attributes)
        {
            foreach (var name in attributes.Split(' '))
                result.Add(name, types.Split(' '));
        }

        Own(nameof(ControlType.Link), "url");
        Own($"{nameof(ControlType.MarkdownViewer)} {nameof(ControlType.GroupBox)} {nameof(ControlType.Button)}", "cornerRadius");
        Own(nameof(ControlType.MarkdownViewer), "markdownText basePath maximumImageDownloadSize codeFontName allowRawHTML preserveScrollPosition selectionEnabled padding baseFontSize lineSpacing heading1Scale heading2Scale heading3Scale heading4Scale codeFontSize headingColour linkColour visitedLinkColour strongColour emphasisColour inlineCodeTextColour inlineCodeBackgroundColour codeBlockBackgroundColour codeBlockBorderColour blockquoteBorderColour blockquoteTextColour ruleColour selectionColour");
        Own($"{nameof(ControlType.MarkdownViewer)} {nameof(ControlType.TextArea)}", "wrapText");
        Own($"{nameof(ControlType.MarkdownViewer)} {nameof(ControlType.HTMLViewer)}", "openLinksInBrowser");
        Own(nameof(ControlType.HTMLViewer), "source html baseURL userAgent userStyleSheet bridgeEnabled useThemeColours downloadPolicy");
        Own(nameof(ControlType.AudioPlayer), "volume pan loop");
        Own(nameof(ControlType.VideoPlayer), "videoResourceName videoAutoPlay videoShowControls videoLoop videoVolume videoMuted videoStretch");
        Own(nameof(ControlType.PDFViewer), "pdfResourceName pdfShowToolbar pdfShowDownloadButton pdfZoom pdfZoomMode");
        Own(nameof(ControlType.GroupBox), "caption showCaption captionColour");
        Own(nameof(ControlType.TextArea), "acceptTabs");
        Own(nameof(ControlType.RadioButton), "groupName");
        Own($"{nameof(ControlType.Button)} {nameof(ControlType.ToggleButton)}", "textAlign symbol symbolPosition iconSize iconAsset hasBackgroundColour hasTextColour");
        Own(nameof(ControlType.Button), "isDefault isCancel");
        Own(nameof(ControlType.ToggleButton), "pressed");
        Own($"{nameof(ControlType.TextField)} {nameof(ControlType.TextArea)} {nameof(ControlType.SearchField)} {nameof(ControlType.NumericTextField)} {nameof(ControlType.TagField)}", "selectionBackground selectionText");
        Own(nameof(ControlType.TextField), "characterCase inputMask");
        Own(nameof(ControlType.SegmentedButton), "segments allowEmptySelection equalSegmentWidths");
        Own($"{nameof(ControlType.ProgressBar)} {nameof(ControlType.ContainerControl)} {nameof(ControlType.ScrollBox)} {nameof(ControlType.Chart)} {nameof(ControlType.MarkdownViewer)} {nameof(ControlType.Button)} {nameof(ControlType.ToggleButton)}", "backgroundColour");
        Own(nameof(ControlType.MeterBar), "meterSegmented meterLabelPosition meterSegments meterThresholds");
        Own($"{nameof(ControlType.RadialGauge)} {nameof(ControlType.MeterBar)}", "gaugeThickness gaugeShowValue gaugeValueText gaugeCaption gaugeFillColour gaugeTrackColour gaugeTextColour");
        Own(nameof(ControlType.RadialGauge), "gaugeStartAngle gaugeSweepAngle gaugeThresholds");
        Own(nameof(ControlType.ProgressBar), "fillColour");
        Own(nameof(ControlType.Slider), "tickFrequency tickPlacement snapToTicks");
        Own($"{nameof(ControlType.Slider)} {nameof(ControlType.Separator)} {nameof(ControlType.Splitter)} {nameof(ControlType.RadioButtonGroup)}", "orientation");
        Own($"{nameof(ControlType.Separator)} {nameof(ControlType.Splitter)}", "thickness");
        Own(nameof(ControlType.Splitter), "minimumBeforeArea minimumAfterArea showsPreview dragIncrement");
        Own(nameof(ControlType.NumericTextField), "increment decimalPlaces useGroupingSeparators hasUpDownButtons");
        Own($"{nameof(ControlType.Canvas)} {nameof(ControlType.Chart)}", "backdropImageAsset backdropStretch");
        Own(nameof(ControlType.GameCanvas), "backColour");
        Own(nameof(ControlType.TimePicker), "hour minute second selectedTime");
        Own($"{nameof(ControlType.DateTimePicker)} {nameof(ControlType.Calendar)}", "selectedDate locale displayDateStart displayDateEnd");
        Own(nameof(ControlType.Calendar), "displayDate viewMode firstDayOfWeek showWeekends workDayStartHour workDayEndHour timeSlotMinutes isTodayHighlighted showTimeIndicator showCurrentTimeIndicator");
        Own(nameof(ControlType.ColourPicker), "selectedView palette");
        Own(nameof(ControlType.TabPanel), "tabOverflowMode showCloseButtons allowTabReordering tabFontSize");
        Own(nameof(ControlType.PagePanel), "initialPanelCount selectedPanelIndex");
        Own(nameof(ControlType.ListBox), "frozenColumnCount headerHeight columnSortCycleToNone allowColumnReorder allowColumnResize");
        Own(nameof(ControlType.RadioButtonGroup), "rowSpacing");
        Own(nameof(ControlType.ScrollBox), "contentWidth contentHeight");
        Own($"{nameof(ControlType.ScrollBox)} {nameof(ControlType.ListBox)}", "hasHorizontalScrollbar hasVerticalScrollbar hideUnneededScrollbars");
        Own($"{nameof(ControlType.ContainerControl)} {nameof(ControlType.GroupBox)}", "clipContents");
        Own(nameof(ControlType.Chart), "chartTitle chartSubtitle chartTitleFontName chartTitleFontSize chartLegendFontName chartLegendFontSize chartLabelAngle chartType showLegend showGrid showValues showTooltips");
        Own(nameof(ControlType.ShapeControl), "shapeType shapeFillColour shapeBorderColour shapeBorderThickness shapeCornerRadius");
        Own(nameof(ControlType.Spinner), "active colour");
        return result;
    }

    /// <summary>
    /// Deserialises the control and also a copy that has been serialised and read back. For each
    /// persisted attribute it checks that the control type may carry it, then that both the loaded
    /// and the re-saved values still match the persisted text.
    /// </summary>
    private void InspectControlValues(XElement element, string document)
    {
        var control = LayoutSerializer.DeserializeControlElement(element);
        var roundTrip = LayoutSerializer.DeserializeControlElement(LayoutSerializer.SerializeControlElement(control));
        var baseType = control.BaseControlType;
        foreach (var attribute in element.Attributes())
        {
            var name = attribute.Name.ToString();
            string[]? allowed = null;
            // Components skip the ownership table and may carry only name, type and scope.
            var owners = !control.IsComponent
                && ControlAttributeOwners.TryGetValue(name, out allowed);
            // For other controls "type" is never owned. An attribute in the ownership table must
            // list the base type, and text or typography attributes also need the matching
            // capability of the control. For example, "url" on a Button is reported, because only
            // Link owns it.
            var owned = control.IsComponent
                    ? name is "name" or "type" or "scope"
                    : name != "type" && (!owners || allowed!.Contains(baseType, StringComparer.OrdinalIgnoreCase))
                  && name switch
                  {
                      "text" => DesignerControlViewModel.SupportsTextProperty(baseType) || baseType == nameof(ControlType.GroupBox)
                                || (baseType == nameof(ControlType.PopupMenu) && attribute.Value.Length == 0),
                      "fontSize" or "fontName" => control.SupportsTypographyProperties || baseType == nameof(ControlType.Chart),
                      "bold" or "italic" => control.SupportsTypographyProperties,
                      "underline" => control.SupportsUnderline,
                      "ellipsis" => control.SupportsEllipsis,
                      "textAlignment" => DesignerControlViewModel.SupportsTextAlignmentForType(control.BaseControlType),
                      "verticalTextAlignment" => DesignerControlViewModel.SupportsVerticalTextAlignmentForType(control.BaseControlType),
                      "textColour" => control.SupportsTextColour || baseType is
                          nameof(ControlType.MarkdownViewer) or nameof(ControlType.Button) or nameof(ControlType.ToggleButton),
                      "mouseCursor" => control.CanBeAddedToWindow && !control.IsNonVisual,
                      _ => true,
                  };
            // Unowned attributes are reported and skip the value checks.
            if (!owned)
            {
                Unknown(document, $"{element.Name}/@{name} on {baseType}");
                continue;
            }

            // Maps the attribute to the designer property that holds its value. Some mappings
            // depend on the base type; anything else comes from the serializer's attribute table
            // or is null.
            var designerProperty = name switch
            {
                "hour" => nameof(DesignerControlViewModel.Hour),
                "minute" => nameof(DesignerControlViewModel.Minute),
                "second" => nameof(DesignerControlViewModel.Second),
                "text" when baseType is nameof(ControlType.GroupBox) => nameof(DesignerControlViewModel.Caption),
                "cornerRadius" when baseType is nameof(ControlType.Button) => nameof(DesignerControlViewModel.ButtonCornerRadius),
                "fontSize" when baseType is nameof(ControlType.Chart) => nameof(DesignerControlViewModel.ChartTitleFontSize),
                "fontName" when baseType is nameof(ControlType.Chart) => nameof(DesignerControlViewModel.ChartTitleFontName),
                "displayDateStart" when baseType is nameof(ControlType.Calendar) => nameof(DesignerControlViewModel.CalendarDisplayDateStart),
                "displayDateEnd" when baseType is nameof(ControlType.Calendar) => nameof(DesignerControlViewModel.CalendarDisplayDateEnd),
                "showCurrentTimeIndicator" => nameof(DesignerControlViewModel.CalendarShowTimeIndicator),
                "videoResourceName" => nameof(DesignerControlViewModel.VideoResourceName),
                "videoAutoPlay" => nameof(DesignerControlViewModel.VideoAutoPlay),
                "videoShowControls" => nameof(DesignerControlViewModel.VideoShowControls),
                "videoLoop" => nameof(DesignerControlViewModel.VideoLoop),
                "videoVolume" => nameof(DesignerControlViewModel.VideoVolume),
                "videoMuted" => nameof(DesignerControlViewModel.VideoMuted),
                "videoStretch" => nameof(DesignerControlViewModel.VideoStretch),
                "pdfResourceName" => nameof(DesignerControlViewModel.PdfResourceName),
                "pdfShowToolbar" => nameof(DesignerControlViewModel.PdfShowToolbar),
                "pdfShowDownloadButton" => nameof(DesignerControlViewModel.PdfShowDownloadButton),
                "pdfZoom" => nameof(DesignerControlViewModel.PdfZoom),
                "pdfZoomMode" => nameof(DesignerControlViewModel.PdfZoomMode),
                "active" => nameof(DesignerControlViewModel.SpinnerActive),
                "colour" => nameof(DesignerControlViewModel.SpinnerColour),
                _ => LayoutSerializer.ControlAttributeProperties.GetValueOrDefault(name),
            };
            // For string properties with a fixed list of inspector choices, the persisted value
            // must be one of them, ignoring case.
            if (designerProperty != null && DesktopInspectorFields.TryGet(
                    "control." + designerProperty, out var field)
                && field?.Choices is { } choices
                && typeof(DesignerControlViewModel).GetProperty(designerProperty)?.PropertyType == typeof(string)
                && !choices.Contains(attribute.Value, StringComparer.OrdinalIgnoreCase))
                Unknown(document, $"{element.Name}/@{name}={attribute.Value}");
            // selectedTime must be a time within one day that equals the hour, minute and second.
            // For example, "13:05:00" with Hour 13, Minute 5 and Second 0 passes, while "24:00:00"
            // or "13:05:01" is reported.
            if (name == "selectedTime")
            {
                if (!TimeSpan.TryParse(attribute.Value, CultureInfo.InvariantCulture, out var time)
                    || time < TimeSpan.Zero || time >= TimeSpan.FromHours(24)
                    || time != new TimeSpan(control.Hour, control.Minute, control.Second))
                    Unknown(document, name + "=" + attribute.Value);
            }
            else if (name is not "baseControlType" and not "type" && designerProperty != null)
            {
                // "Left" text alignment is compared as "0", so the named value and its numeric
                // equivalent are both accepted.
                var projected = name == "textAlignment"
                    && attribute.Value.Equals("Left", StringComparison.OrdinalIgnoreCase)
                        ? "0" : attribute.Value;
                var original = typeof(DesignerControlViewModel).GetProperty(designerProperty)?.GetValue(control);
                // segments and gaugeThresholds skip both scalar comparisons. columnTextAlignments
                // skips only the one against the round-tripped copy and is checked entry by entry
                // below.
                if (name != "segments" && name != "gaugeThresholds")
                    InspectScalar(original, projected, document, name);
                if (name != "segments" && name != "gaugeThresholds" && name != "columnTextAlignments")
                    InspectScalar(typeof(DesignerControlViewModel).GetProperty(designerProperty)?.GetValue(roundTrip), projected, document, name);
                // JSON-valued attributes are parsed and checked for duplicate members at every
                // level.
                if (name is "segments" or "meterSegments" or "meterThresholds")
                    InspectEmbeddedJson(attribute.Value, document, name);
                // Parsing the segments of a SegmentedButton lets a malformed value throw here.
                if (name == "segments" && baseType == nameof(ControlType.SegmentedButton))
                    SegmentedButtonLayout.Parse(attribute.Value);
                // Each comma-separated alignment must be an integer from 0 to 2, and entries at or
                // past ColumnCount must be 0. With two columns, "1,2,0" passes but "1,2,1" is
                // reported.
                if (name == "columnTextAlignments" && !string.IsNullOrWhiteSpace(attribute.Value))
                    foreach (var (raw, index) in attribute.Value.Split(',', StringSplitOptions.TrimEntries).Select((value, index) => (value, index)))
                        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var alignment)
                            || alignment < 0 || alignment > 2 || index >= control.ColumnCount && alignment != 0)
                            Unknown(document, name + "=" + attribute.Value);
            }
        }
    }

    /// <summary>
    /// Compares persisted text with the value the model holds after loading. A mismatch makes the
    /// solution read-only. Types not listed, and null, always pass. For example, "1.50" against 1.5
    /// passes, but "abc" against an int fails.
    /// </summary>
    private void InspectScalar(object? value, string text, string document, string feature)
    {
        var valid = value switch
        {
            bool v => bool.TryParse(text, out var parsed) && v == parsed,
            int v => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && v == parsed,
            double v => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                        && double.IsFinite(parsed) && Math.Abs(v - parsed) < 1e-9,
            System.Enum v => Enum.TryParse(v.GetType(), text, true, out var parsed)
                             && Enum.IsDefined(v.GetType(), parsed) && v.Equals(parsed),
            string v => string.Equals(v, text, StringComparison.OrdinalIgnoreCase),
            _ => true,
        };
        if (!valid)
            ReadOnly(document, feature, $"The persisted property '{feature}' has a value this Studio version would reinterpret: '{text}'.");
    }

    /// <summary>
    /// Each root attribute is matched to the LayoutData property of the same name with its first
    /// letter upper-cased, except "resizable", which maps to HasResizeButton. An attribute with no
    /// such property yields null and passes.
    /// </summary>
    private void InspectDesktopRoot(XElement root, string document)
    {
        var designer = LayoutSerializer.Deserialize(root.ToString());
        foreach (var attribute in root.Attributes())
        {
            var name = attribute.Name.ToString();
            var property = name == "resizable" ? nameof(LayoutSerializer.LayoutData.HasResizeButton)
                : char.ToUpperInvariant(name[0]) + name[1..];
            InspectScalar(typeof(LayoutSerializer.LayoutData).GetProperty(property)?.GetValue(designer),
                attribute.Value, document, root.Name + "/@" + name);
        }
    }

    private void InspectToolbarValues(XElement element, string document)
    {
        // The toolbar root is compared with ToolbarDocument and its items with ToolbarNode,
        // because they hold different properties.
        if (element.Name == "Toolbar")
        {
            var toolbar = ToolbarSerializer.Deserialize(element.ToString(), "");
            foreach (var attribute in element.Attributes())
            {
                var name = attribute.Name.ToString();
                var property = char.ToUpperInvariant(name[0]) + name[1..];
                InspectScalar(typeof(ToolbarDocument).GetProperty(property)?.GetValue(toolbar),
                    attribute.Value, document, "Toolbar/@" + name);
            }
            return;
        }
        // An element that does not parse as an item gets no attribute checks here.
        var node = ToolbarSerializer.ParseItem(element);
        if (node == null) return;
        foreach (var attribute in element.Attributes())
        {
            var name = attribute.Name.ToString();
            // Ownership depends on the item kind. For example, width belongs to FixedSpace,
            // SearchField and SegmentedButton items, so width on a ToolbarButton is reported.
            var owned = name switch
            {
                "name" or "visible" or "tag" => true,
                "text" or "enabled" or "tooltip" or "overflow" or "overflowPriority" => node.HasContent,
                "iconAsset" or "symbol" => node.IsAction,
                "pressed" or "checked" => node.Kind == ToolbarNodeKind.ToggleButton,
                "width" => node.Kind is ToolbarNodeKind.FixedSpace or ToolbarNodeKind.SearchField or ToolbarNodeKind.SegmentedButton,
                "selectionMode" or "allowEmptySelection" or "equalSegmentWidths" => node.Kind == ToolbarNodeKind.SegmentedButton,
                "placeholderText" or "readOnly" or "hasClearButton" or "maximumCharactersAllowed" => node.Kind == ToolbarNodeKind.SearchField,
                _ => false,
            };
            // Unlike desktop controls, an unowned toolbar attribute is still compared with the
            // parsed node below.
            if (!owned)
                Unknown(document, element.Name + "/@" + name);
            // The "checked" attribute is held in the Pressed property.
            var property = name == "checked" ? "Pressed"
                : char.ToUpperInvariant(name[0]) + name[1..];
            InspectScalar(typeof(ToolbarNode).GetProperty(property)?.GetValue(node),
                attribute.Value, document, element.Name + "/@" + name);
        }
    }

    /// <summary>
    /// Checks only for duplicates, and every level is reported under the same feature label;
    /// malformed JSON throws from Parse.
    /// </summary>
    private void InspectEmbeddedJson(string json, string document, string feature)
    {
        void Visit(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                CheckJsonDuplicates(value, document, feature, caseSensitive: true);
                foreach (var property in value.EnumerateObject()) Visit(property.Value);
            }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray()) Visit(item);
        }
        using var document_ = JsonDocument.Parse(json);
        Visit(document_.RootElement);
    }

    /// <summary>
    /// Second phase, run after Inspect on the same instance with the loaded solution. It lists
    /// every file the model will write back and reports other files in owned locations as content
    /// that saving could lose. It then checks theme and string files, runs the desktop layout
    /// conversion and stores Result on the solution.
    /// </summary>
    public void InspectOwnedState(TelsarenSolution solution, string path)
    {
        // For archives the root is empty, and only the zip branch below uses path.
        var root = solution.StorageFormat == SolutionStorageFormat.Package
            ? SolutionPathHelper.ResolvePackageManifestForRead(path).PackageRoot : "";
        var known = new HashSet<string>(StringComparer.Ordinal);
        // Known paths use forward slashes and are compared ordinally, so a file whose case differs
        // from the model's path is reported.
        void Add(string relative) => known.Add(relative.Replace('\\', '/'));
        void AddProject(string prefix, IEnumerable<ImageAsset> images, IEnumerable<ProjectResourceFile> resources)
        {
            foreach (var image in images)
                foreach (var variant in image.Variants) Add(prefix + "/Assets/Images/" + variant.RelativePath);
            foreach (var resource in resources) Add(prefix + "/Resources/Files/" + resource.RelativePath);
        }
        void Report(string file)
        {
            ReadOnly(file, "owned file", "This owned file is outside the loaded solution and could be lost on save.", SolutionCompatibilityCategory.UnrepresentedOwnedContent);
        }
        AddProject("Shared", solution.SharedImageAssets, solution.SharedResourceFiles);
        foreach (var project in solution.Projects)
        {
            // Relies on Inspect having recorded a root for each project name; a name missing from
            // _projectRoots throws KeyNotFoundException.
            var prefix = _projectRoots[project.Name];
            // Package and archive projects keep their manifest under different file names.
            Add(prefix + (solution.StorageFormat == SolutionStorageFormat.Package ? "/project.json" : "/project.xml"));
            AddProject(prefix, project.ImageAssets, project.ResourceFiles);
            if (project.AppIconData != null) Add(prefix + "/Assets/AppIcon.png");
            foreach (var size in project.AppIcons.Representations.Keys) Add(prefix + $"/Assets/AppIcons/{size}.png");
            if (project.MacDmgBackgroundData != null) Add(prefix + "/Assets/Installer/" + Path.GetFileName(project.Metadata.Installer.MacDmgBackground));
            foreach (var strings in project.LocalisedStrings) Add(prefix + "/Resources/Strings/" + strings.Locale + ".json");
            foreach (var theme in project.Themes) Add(prefix + "/Themes/" + AppThemeStorage.FileName(theme));
        }
        foreach (var script in solution.IdeScripts) Add(SolutionIdeScriptStorage.RelativePath(script));
        // The lock file and the embedded package archives count as known only while the plugin
        // state holds a lock.
        if (solution.PluginState.HasLock)
        {
            Add("Packages/telsaren.lock.json");
            foreach (var package in solution.PluginState.Lock.Packages.Where(item => item.Storage == "embedded"))
                Add(package.ArchivePath);
        }

        if (solution.StorageFormat == SolutionStorageFormat.Package)
        {
            // Files read during Inspect, such as source sidecars, also count as known once made
            // relative to the package root.
            foreach (var file in _consumed)
                Add(Path.GetRelativePath(root, file));
            foreach (var projectRoot in _projectRoots.Values.Prepend("Shared"))
            {
                // Only these subdirectories are scanned; Shared has no installer or strings
                // folder.
                var owned = projectRoot == "Shared"
                    ? new[] { "Assets/Images", "Resources/Files" }
                    : new[] { "Assets/Images", "Assets/Installer", "Resources/Files", "Resources/Strings" };
                foreach (var childName in owned)
                    foreach (var file in EnumerateOwnedDirectory(Path.Combine(root, projectRoot, childName)))
                    {
                        var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                        // In Resources/Strings only JSON files are compared; any other file there
                        // is ignored.
                        if ((childName != "Resources/Strings" || file.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                            && !known.Contains(relative))
                            Report(relative);
                    }
            }
            // Under Packages only package archives and lock files are compared; anything else
            // there is ignored.
            foreach (var filePath in EnumerateOwnedDirectory(Path.Combine(root, "Packages")))
            {
                var relative = Path.GetRelativePath(root, filePath).Replace('\\', '/');
                if ((filePath.EndsWith(".objopackage", StringComparison.OrdinalIgnoreCase)
                     || filePath.EndsWith("telsaren.lock.json", StringComparison.OrdinalIgnoreCase))
                    && !known.Contains(relative))
                    Report(relative);
            }
            // Theme and strings files are taken from the known set, so only files the model owns
            // are parsed here.
            foreach (var themePath in known.Where(p => p.Contains("/Themes/", StringComparison.Ordinal)))
                InspectThemeDuplicates(File.ReadAllText(Path.Combine(root, themePath)), themePath);
            foreach (var stringsPath in known.Where(p => p.Contains("/Resources/Strings/", StringComparison.Ordinal)))
                InspectStrings(File.ReadAllText(Path.Combine(root, stringsPath)), stringsPath);
        }
        else
        {
            // In an archive every file entry is checked, and an entry that is not known is
            // reported and not opened.
            using var zip = ZipFile.OpenRead(path);
            foreach (var file in _consumed) Add(file);
            foreach (var entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
            {
                if (!known.Contains(entry.FullName))
                {
                    Report(entry.FullName);
                    continue;
                }
                if (entry.FullName.Contains("/Themes/", StringComparison.Ordinal))
                    using (var stream = entry.Open()) using (var reader = new StreamReader(stream))
                        InspectThemeDuplicates(reader.ReadToEnd(), entry.FullName);
                else if (entry.FullName.Contains("/Resources/Strings/", StringComparison.Ordinal))
                    using (var stream = entry.Open()) using (var reader = new StreamReader(stream))
                        InspectStrings(reader.ReadToEnd(), entry.FullName);
            }
        }
        // Conversion runs last so that it sees every reason recorded above, including those for
        // unowned files.
        InspectDesktopLayouts(solution);
        solution.Compatibility = Result;
        Result.EnsureReadable();
    }

    /// <summary>
    /// Files that belong to a source: its metadata record, its code and its layout.
    /// </summary>
    private static bool IsSourceSidecar(string path)
        => path.EndsWith(".source.json", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(".objobasic", StringComparison.OrdinalIgnoreCase)
           || path.EndsWith(".layout.xml", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Walks lazily and recursively, and a missing directory yields nothing. A symbolic link or
    /// other reparse point anywhere in the tree throws during enumeration instead of being
    /// followed.
    /// </summary>
    private static IEnumerable<string> EnumerateOwnedDirectory(string directory)
    {
        if (!Directory.Exists(directory)) yield break;
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException($"Owned solution directory must not be a symbolic link: '{directory}'.");
        foreach (var item in Directory.EnumerateFileSystemEntries(directory))
        {
            if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException($"Owned solution path must not be a symbolic link: '{item}'.");
            if (Directory.Exists(item))
                foreach (var result in EnumerateOwnedDirectory(item)) yield return result;
            else
                yield return item;
        }
    }

    /// <summary>
    /// Theme keys are data, so only exact duplicates count. Member paths look like "theme.a.b" for
    /// nested objects and "theme.a[]" for array items.
    /// </summary>
    private void InspectThemeDuplicates(string json, string document)
    {
        void Visit(JsonElement value, string member)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                CheckJsonDuplicates(value, document, member, caseSensitive: true);
                foreach (var property in value.EnumerateObject()) Visit(property.Value, member + "." + property.Name);
            }
            else if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray()) Visit(item, member + "[]");
        }
        using var jsonDocument = JsonDocument.Parse(json);
        Visit(jsonDocument.RootElement, "theme");
    }

    /// <summary>
    /// Duplicate localisation keys are compared exactly, and blank keys are reported as unknown.
    /// </summary>
    private void InspectStrings(string json, string document)
    {
        using var jsonDocument = JsonDocument.Parse(json);
        var root = jsonDocument.RootElement;
        CheckJsonDuplicates(root, document, "strings", caseSensitive: true);
        foreach (var property in root.EnumerateObject())
            if (string.IsNullOrWhiteSpace(property.Name))
                Unknown(document, "blank localisation key");
    }

    #region Split desktop solution containers
    /// <summary>
    /// Checks one project reference from the package manifest. It covers the path shape, the exact
    /// spelling of each path part, the project manifest, and the uniqueness of name and identity,
    /// then checks the Sources and Tests trees together.
    /// </summary>
    private void InspectPackageProject(string manifestPath, int version, PackageProjectReferenceDto reference)
    {
        var normalised = SolutionPackagePathValidator.NormalizeManifestPath(reference.Path, "project reference");
        var components = normalised.Split('/');
        // The path must have exactly two parts. "Projects/App" passes, but "Projects/App/Sub" or
        // "Apps/App" is rejected as misplaced.
        if (components.Length != 2 || components[0] != "Projects")
        {
            Unsupported(manifestPath, reference.Path,
                $"Project path '{reference.Path}' must name a direct child of Projects/.",
                SolutionCompatibilityCategory.InvalidSourcePlacement);
            return;
        }

        var projectRoot = Path.Combine(_packageRoot!, components[0], components[1]);
        var projectPath = Path.Combine(projectRoot, "project.json");
        // Each part must be spelled exactly and be the right kind of entry. CheckSpelling records
        // its own reason, so this only stops.
        if (!CheckSpelling(Path.GetDirectoryName(projectRoot)!, directory: true)
            || !CheckSpelling(projectRoot, directory: true)
            || !CheckSpelling(projectPath, directory: false)) return;

        if (!File.Exists(projectPath))
        {
            Unsupported(projectPath, "project manifest",
                $"Invalid .objosln package: missing {normalised}/project.json.",
                SolutionCompatibilityCategory.InvalidPackage);
            return;
        }

        var before = _rejections;
        PackageProjectDto project;
        // A manifest failure becomes a reason and ends only this project, so later projects are
        // still checked.
        try { project = InspectJsonFile<PackageProjectDto>(projectPath); }
        catch (InvalidOperationException exception)
        {
            // The manifest reader has already classified decoded pre-parse version rejections.
            if (_rejections == before)
                Unsupported(projectPath, "project manifest", exception.Message,
                    SolutionCompatibilityCategory.InvalidPackage);
            return;
        }

        // A blank name in project.json falls back to the name given in the solution manifest.
        var name = string.IsNullOrWhiteSpace(project.Name) ? reference.Name : project.Name;
        // A folder referenced twice stops here, before its name or identity is recorded.
        if (_projectRoots.Values.Contains(normalised, StringComparer.OrdinalIgnoreCase))
        {
            Unsupported(projectPath, "project reference", 
                $"Invalid .objosln package: project path '{normalised}' is referenced more than once.",
                SolutionCompatibilityCategory.ConflictingIdentity);
            return;
        }
        // A repeated name is reported against the path first recorded for that name. The duplicate
        // still goes on to its identity and source checks.
        if (!_projectRoots.TryAdd(name, normalised))
            Unsupported(projectPath, "Name", $"Invalid .objosln package: {ProjectNameRules.FormatDuplicateNameMessage(name)} The same name is used in '{_projectRoots[name]}/project.json'.",
                SolutionCompatibilityCategory.ConflictingIdentity);
        // Compared only when both sides are GUIDs; a blank or non-GUID id on either side skips
        // this check.
        if (Guid.TryParse(project.Id, out var projectId)
            && Guid.TryParse(reference.Id, out var manifestProjectId)
            && projectId != manifestProjectId)
            Unsupported(projectPath, "Id", $"Project identity '{project.Id}' differs from the solution's reference '{reference.Id}'.",
                SolutionCompatibilityCategory.ConflictingIdentity);
        // The project's own id is preferred, and the manifest's id is used only when it is blank;
        // the first path to claim a GUID keeps it.
        if (Guid.TryParse(string.IsNullOrWhiteSpace(project.Id) ? reference.Id : project.Id, out var projectIdentifier)
            && !_projectIds.TryAdd(projectIdentifier, projectPath))
            IdentityConflict(projectPath, _projectIds[projectIdentifier], "project", projectIdentifier);

        // Application and test sources are pooled, so parent modules and duplicate names are
        // checked across both directories.
        var sources = InspectPackageSources(Path.Combine(projectRoot, "Sources"), SourceBuildScope.Application, version, name);
        sources.AddRange(InspectPackageSources(Path.Combine(projectRoot, "Tests"), SourceBuildScope.Test, version, name));
        InspectSourceContainers(sources);
        // Any source sidecar under Client/Sources, at any depth, is rejected.
        foreach (var client in from entry in EnumerateOwnedDirectory(Path.Combine(projectRoot, "Client", "Sources"))
                               where IsSourceSidecar(entry) select entry)
            Unsupported(client, "Web Canvas Program",
                "This path belongs to the withdrawn Web Canvas Program preview format. Move the drawing code into the Canvas Paint event on its Web Page before opening it in this Studio build.",
                SolutionCompatibilityCategory.UnsupportedContract);
    }

    /// <summary>
    /// Returns one record per readable metadata file directly in the directory, with the build
    /// scope taken from the directory rather than from the file. Nested files and files no record
    /// claims are reported instead.
    /// </summary>
    private List<(string Path, SourceFile Source)> InspectPackageSources(
        string directory, SourceBuildScope scope, int manifestVersion, string? projectName = null)
    {
        var records = new List<(string, SourceFile)>();
        if (!CheckSpelling(directory, directory: true)) return records;
        // Sorted ordinally so that records, and the reasons they produce, come in the same order
        // on every file system.
        var entries = EnumerateOwnedDirectory(directory).Where(IsSourceSidecar)
            .Order(StringComparer.Ordinal).ToArray();
        // Only files directly in the directory can be metadata. siblings finds them by file name
        // ignoring case, to resolve references and suggest spellings.
        var metadata = entries.Where(file => Path.GetDirectoryName(file) == directory).ToArray();
        var siblings = metadata.ToLookup(Path.GetFileName, StringComparer.OrdinalIgnoreCase);

        // Listed paths that differ only by case are reported once per group.
        foreach (var group in entries.GroupBy(file => file, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            Unsupported(group.Key, "path", $"Multiple source paths differ only by case: {string.Join(", ", group.Select(DisplayPath))}.",
                SolutionCompatibilityCategory.ConflictingIdentity);

        // The ".source.json" suffix must be lower case here; other spellings stay unconsumed and
        // are reported by the final loop.
        foreach (var file in metadata.Where(file => file.EndsWith(".source.json", StringComparison.Ordinal)))
        {
            // Rejection snapshot, so a failure already classified inside InspectJsonFile is not
            // reported a second time.
            var beforeSource = _rejections;
            PackageSourceDto source;
            try
            {
                source = InspectJsonFile<PackageSourceDto>(file);
                SolutionPackagePathValidator.ValidateManifestFileName(source.Name, "source");
                if (source.Notes == null || source.InspectorBehaviour == null || source.Namespace == null
                    || source.Notes.Any(note => note == null)
                    || source.InspectorBehaviour.Any(property => property == null))
                    throw new InvalidOperationException("Source metadata has a null namespace, notes or inspector entry.");
            }
            catch (InvalidOperationException exception)
            {
                // A failed source record is reported and skipped, and the other records in the
                // directory are still inspected.
                if (_rejections == beforeSource)
                    Unsupported(file, "source metadata", exception.Message,
                        SolutionCompatibilityCategory.InvalidSourceMetadata);
                continue;
            }
            // From manifest version 3 the stored BuildScope must match the directory, and any
            // source under Tests must be a kind that supports test scope. For example, a Class in
            // Tests with BuildScope Application, in a version 3 manifest, is misplaced.
            if (manifestVersion >= 3 && source.BuildScope != scope
                || scope == SourceBuildScope.Test && !SourceFile.SupportsTestScope(source.Kind))
                Unsupported(file, "BuildScope",
                    $"Source '{source.Name}' is stored in the {scope} directory with BuildScope '{source.BuildScope}' and kind '{source.Kind}'.",
                    SolutionCompatibilityCategory.InvalidSourcePlacement);
            // A blank id is allowed; otherwise it must be a non-empty GUID that no other source in
            // the package uses.
            if (!string.IsNullOrWhiteSpace(source.Id))
            {
                if (!Guid.TryParse(source.Id, out var sourceId) || sourceId == Guid.Empty)
                    Unsupported(file, "Id", $"Source identity '{source.Id}' is not a non-empty GUID.",
                        SolutionCompatibilityCategory.InvalidSourceMetadata);
                else if (!_sourceIds.TryAdd(sourceId, file))
                    IdentityConflict(file, _sourceIds[sourceId], "source", sourceId);
            }
            // A minimal SourceFile, enough for InspectSourceContainers to resolve parent modules
            // and container names.
            var item = new SourceFile
            {
                Id = source.Id ?? "", Name = source.Name, Namespace = source.Namespace,
                Kind = source.Kind, BuildScope = scope,
                ParentModule = source.ParentModule ?? "", ParentModuleId = source.ParentModuleId ?? "",
            };
            records.Add((file, item));
            // When CodeFile is blank, the code file defaults to the source name plus ".objobasic".
            CheckFileName(directory, siblings, file, string.IsNullOrWhiteSpace(source.CodeFile) ? source.Name + ".objobasic" : source.CodeFile, ".objobasic", "code");
            if (!string.IsNullOrWhiteSpace(source.LayoutFile))
            {
                var layoutPath = CheckFileName(directory, siblings, file, source.LayoutFile, ".layout.xml", "layout");
                // The layout is read only when the reference resolves to an existing sibling. An
                // assessment failure is recorded against the layout file and rethrown.
                if (layoutPath != null) try
                {
                    InspectLayout(File.ReadAllText(layoutPath), source.Kind.ToString(), layoutPath, source.Id, projectName);
                }
                catch (Exception exception) when (SolutionReader.IsAssessmentFailure(exception))
                {
                    Unsupported(layoutPath, "layout contract", exception.Message,
                        SolutionCompatibilityCategory.UnsupportedContract);
                    throw;
                }
            }
        }

        // Any sidecar that no metadata record or reference claimed ends up here and blocks saving.
        foreach (var file in entries.Where(file => !_consumed.Contains(file)))
        {
            if (file.EndsWith(".objobasic", StringComparison.OrdinalIgnoreCase))
            {
                var expected = Path.GetFileNameWithoutExtension(file) + ".source.json";
                // True when a metadata file in the directory has the matching ".source.json" name,
                // ignoring case, yet did not claim this code.
                var wrongCase = siblings[expected].Any();
                // Separates a code file in the scanned directory from one nested deeper.
                var unowned = Path.GetDirectoryName(file) == directory;
                ReadOnly(file, "source code", (wrongCase
                    ? $"No source record references this code. The similarly named '{expected}' may refer to a different file."
                    : unowned ? "No source metadata record references this code."
                    : "Source code must be beside its metadata in the owning Sources or Tests directory.") + " This source is absent from the loaded solution. Saving is blocked to protect it.",
                    unowned && !wrongCase ? SolutionCompatibilityCategory.UnsupportedContract : SolutionCompatibilityCategory.UnreferencedSource);
            }
            else if (file.EndsWith(".layout.xml", StringComparison.OrdinalIgnoreCase))
                ReadOnly(file, "layout", "No source record references this layout. Saving is blocked to protect it.",
                    SolutionCompatibilityCategory.OrphanLayout);
            else ReadOnly(file, "source metadata", "This source metadata is outside the supported placement or filename convention. Saving is blocked to protect it.",
                SolutionCompatibilityCategory.InvalidSourcePlacement);
        }
        return records;
    }

    /// <summary>
    /// Returns the full path of a referenced sibling file, or null when the reference is invalid or
    /// missing. The name must already be normalised, name no folder and end with the extension.
    /// </summary>
    private string? CheckFileName(string directory, ILookup<string, string> siblings, string metadataPath, string name, string extension, string role)
    {
        string candidate;
        try
        {
            if (SolutionPackagePathValidator.NormalizeManifestPath(name, "source file") != name
                || FolderHelper.GetParent(name) != "" || !name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Source {role} file '{name}' must be a sibling with the {extension} extension.");
        }
        catch (InvalidOperationException exception)
        {
            Unsupported(metadataPath, name, exception.Message, SolutionCompatibilityCategory.InvalidSourcePlacement);
            return null;
        }
        candidate = Path.Combine(directory, name);
        // The lookup ignores case, but the match must be exact. A reference to "Main.objobasic"
        // when the disk holds "main.objobasic" is reported missing, and the disk spelling is
        // quoted.
        if (!siblings[name].Contains(candidate, StringComparer.Ordinal))
        {
            var wrongCase = siblings[name].FirstOrDefault();
            Unsupported(candidate, role, $"The record '{DisplayPath(metadataPath)}' references a missing source {role} file '{name}'."
                + (wrongCase == null ? "" : $" The spelling on disk is '{Path.GetFileName(wrongCase)}'."),
                SolutionCompatibilityCategory.MissingSourceFile);
            return null;
        }
        // A second record pointing at the same file is reported, but the path is still returned.
        if (!_consumed.Add(candidate))
            Unsupported(candidate, role, $"Multiple source records reference this file, including '{DisplayPath(metadataPath)}'.",
                SolutionCompatibilityCategory.ConflictingIdentity);
        return candidate;
    }

    /// <summary>
    /// Returns true when the parent does not exist or no entry matches, leaving absence to callers.
    /// Otherwise exactly one entry must match with the same spelling; it must not be a reparse
    /// point and must be a directory exactly when directory is true.
    /// </summary>
    private bool CheckSpelling(string path, bool directory)
    {
        var parent = Path.GetDirectoryName(path);
        if (!Directory.Exists(parent)) return true;
        var name = Path.GetFileName(path);
        var spellings = Directory.EnumerateFileSystemEntries(parent)
            .Where(entry => name.Equals(Path.GetFileName(entry), StringComparison.OrdinalIgnoreCase)).ToArray();
        if (spellings.Length == 0) return true;
        if (spellings.Length == 1 && spellings[0] == path)
        {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) == 0
                && (attributes & FileAttributes.Directory) != 0 == directory) return true;
        }
        // For example, expecting "Sources" but finding "sources", or finding both spellings, lists
        // what was found.
        Unsupported(path, "path", $"Expected a regular entry named '{name}'. Found {string.Join(", ", spellings.Select(DisplayPath))}.",
            SolutionCompatibilityCategory.InvalidSourcePlacement);
        return false;
    }

    private void IdentityConflict(string path, string other, string kind, Guid id)
        => Unsupported(path, "Id", $"The {kind} identity '{id}' is also used by '{DisplayPath(other)}'.",
            SolutionCompatibilityCategory.ConflictingIdentity);

    /// <summary>
    /// Resolves each source's parent module within these records only, then rejects cycles in the
    /// parent chain and duplicate names within one container.
    /// </summary>
    private void InspectSourceContainers(List<(string Path, SourceFile Source)> records)
    {
        // Parent membership is contained by its owning solution or project and its build scope.
        var parents = new Dictionary<SourceFile, SourceFile>();
        foreach (var (file, source) in records)
        {
            // Sources with no parent reference sit at the container root and are skipped.
            if (string.IsNullOrEmpty(source.ParentModuleId) && string.IsNullOrEmpty(source.ParentModule)) continue;
            // A non-empty ParentModuleId takes precedence; otherwise the parent is matched by name
            // ignoring case. Only Module sources can be parents.
            var candidates = records.Select(record => record.Source).Where(module => module.Kind == SourceKind.Module
                && (source.ParentModuleId.Length > 0
                    ? module.Id.Equals(source.ParentModuleId, StringComparison.OrdinalIgnoreCase)
                    : module.Name.Equals(source.ParentModule, StringComparison.OrdinalIgnoreCase))).ToArray();
            // Zero or several candidates are rejected, as is an application source placed under a
            // test module; a test source may sit under an application module.
            if (candidates.Length != 1 || source.BuildScope == SourceBuildScope.Application
                && candidates[0].BuildScope == SourceBuildScope.Test)
                Unsupported(file, "parent module", "The source's parent module is missing, ambiguous, or inaccessible in its build scope.",
                    SolutionCompatibilityCategory.InvalidSourcePlacement);
            else parents.Add(source, candidates[0]);
        }
        foreach (var (file, source) in records)
        {
            // Follows the parent chain and flags the source when a step returns to one already
            // seen. If A is under B and B is under A, both are flagged.
            var seen = new HashSet<SourceFile> { source };
            for (var parent = source; parents.TryGetValue(parent, out var next); parent = next)
                if (!seen.Add(next)) { Unsupported(file, "parent module", "The source is part of a cyclic module hierarchy.",
                    SolutionCompatibilityCategory.InvalidSourcePlacement); break; }
        }
        // The group key is the resolved parent's id when it has one, otherwise the container key.
        // The control character keeps the key and the name from running together, and comparison
        // ignores case.
        foreach (var group in records.GroupBy(record => (parents.TryGetValue(record.Source, out var parent) && parent.Id.Length > 0 ? "module-id:" + parent.Id
            : SourceFileNameRules.GetContainerKey(record.Source)) + "\u001F" + record.Source.Name, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1))
        {
            // The first record in each group is kept, and every later one is reported against it.
            var first = group.First();
            foreach (var duplicate in group.Skip(1))
                Unsupported(duplicate.Path, "Name",
                    $"The source collection contains more than one source file named '{first.Source.Name}', including '{DisplayPath(first.Path)}'.",
                    SolutionCompatibilityCategory.ConflictingIdentity);
        }
    }
    #endregion

    #region Declarative document grammars
    /// <summary>
    /// Node builds an element rule, Many marks it repeatable, and Fields&lt;T&gt; makes one child
    /// element for each named property of T, carrying that property's type.
    /// </summary>
    private static XmlRule Node(string name, string attributes = "", params XmlRule[] children) => new(name, attributes, children);
    private static XmlRule Many(XmlRule rule) => rule with { Repeated = true };
    /// <summary>
    /// Every field must name a public property of T, or building the grammar throws during static
    /// initialisation. Field rules have no attributes or children and may occur only once.
    /// </summary>
    private static XmlRule Fields<T>(string name, string fields, params XmlRule[] children) => Node(name, "",
        fields.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(field =>
            (field, "", Array.Empty<XmlRule>(), false) is var (attributeName, childName, fieldChildren, repeated)
            && typeof(T).GetProperty(field)?.PropertyType is { } type
                ? new XmlRule(attributeName, childName, fieldChildren, repeated, type)
                : throw new InvalidOperationException("Unknown persisted field " + typeof(T).Name + "." + field)
            ).Concat(children).ToArray());

    /// <summary>
    /// Checks an element against its rule and recurses. Unknown attributes and child elements only
    /// make the solution read-only. A wrong root, a duplicated single element or an unparsable
    /// typed value is Unsupported.
    /// </summary>
    private void InspectXml(XElement element, XmlRule rule, string document, string parent = "")
    {
        var path = parent + "/" + element.Name;
        if (element.Name != rule.Name)
        {
            Unsupported(document, path, $"Unsupported document root '{element.Name}'; expected '{rule.Name}'.");
            return;
        }
        // StrictReader elements are checked by name only, and nothing inside them is checked here.
        if (rule.StrictReader) return;
        var allowed = rule.Attributes.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        foreach (var attribute in element.Attributes())
        {
            var name = attribute.Name.ToString();
            if (!allowed.Contains(name))
                Unknown(document, path + "/@" + name);
            // A few attributes carry typed values, and they are checked even after being reported
            // as unknown. For Note preview only the exact text "true" reads as true, so "True"
            // parses as true, is compared with false, and makes the solution read-only.
            if (rule.Name == "Source" && name == "availableInDesigner"
                || rule.Name == "Property" && name == "visible"
                || rule.Name == "Watchpoint" && name == "enabled")
            {
                if (!bool.TryParse(attribute.Value, out _))
                    Unknown(document, path + "/@" + name + "=" + attribute.Value);
            }
            else if (rule.Name == "Note" && name == "preview")
                InspectScalar(attribute.Value == "true", attribute.Value, document, path + "/@preview");
            else if (rule.Name == "Source" && name is "designerDefaultWidth" or "designerDefaultHeight")
            {
                if (!double.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
                    || !double.IsFinite(size) || size <= 0)
                    Unknown(document, path + "/@" + name + "=" + attribute.Value);
            }
            else if (rule.Name == "Breakpoint" && name == "line" && !int.TryParse(attribute.Value, out _))
                Unknown(document, path + "/@line=" + attribute.Value);
        }
        // Elements with child rules or attributes, other than Note, must not hold text. Leaf rules
        // with neither, such as Name, carry their value as text.
        if ((rule.Children.Length != 0 || rule.Attributes.Length > 0 && rule.Name != "Note")
            && element.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value)))
            Unknown(document, path + "/text()");
        // Children are grouped by name, so each unknown name is reported once and a single-use
        // name that appears twice is caught.
        foreach (var group in element.Elements().GroupBy(child => child.Name))
        {
            var childRule = rule.Children.FirstOrDefault(child => child.Name == group.Key.ToString());
            if (childRule == null)
            {
                Unknown(document, path + "/" + group.Key);
                continue;
            }
            if (!childRule.Repeated && group.Count() > 1)
                Unsupported(document, path + "/" + group.Key, $"Duplicate persistence element '{group.Key}'.");
            foreach (var child in group)
                InspectXml(child, childRule, document, path);
        }
        // Inspector behaviour properties must be named.
        if (rule.Name == "Property" && parent.EndsWith("/InspectorBehaviour", StringComparison.Ordinal)
            && string.IsNullOrWhiteSpace(element.Attribute("name")?.Value))
            Unknown(document, path + "/@name");
        // Same duplicate rule as for package user state, except that the line is compared as text,
        // so "5" and "05" are different locations.
        if (rule.Name == "Breakpoints" && element.Elements("Breakpoint")
                .GroupBy(point => (point.Attribute("file")?.Value.ToUpperInvariant(), point.Attribute("line")?.Value))
                .Any(group => group.Count() > 1))
            Unsupported(document, "Breakpoints", "Duplicate breakpoint locations would discard debugger state.");
        // Ports that parse as integers must satisfy the hosting rules, and a non-blank public URL
        // must normalise; text that is not an integer is left to the typed-value check below.
        if (rule.Name == "DevelopmentPort" && int.TryParse(element.Value, out var developmentPort)
                && !WebHostingMetadata.IsValidDevelopmentPort(developmentPort)
            || rule.Name == "DeploymentPort" && int.TryParse(element.Value, out var deploymentPort)
                && !WebHostingMetadata.IsValidPort(deploymentPort)
            || rule.Name == "PublicUrl" && !string.IsNullOrWhiteSpace(element.Value)
                && WebHostingMetadata.NormalisePublicUrl(element.Value) == null)
            Unknown(document, path + "=" + element.Value);
        // Only typed leaves are checked; an element with child elements gets no value check.
        if (rule.ValueType is { } valueType && !element.HasElements)
        {
            valueType = Nullable.GetUnderlyingType(valueType) ?? valueType;
            if (valueType.IsEnum)
            {
                // Enum leaves go through InspectEnum, so blank text is accepted.
                InspectEnum(element.Value, valueType, document, path);
                return;
            }
            // bool and int leaves must parse, with int read in the invariant culture; other value
            // types are not checked.
            if (valueType == typeof(bool) && !bool.TryParse(element.Value, out _)
                || valueType == typeof(int) && !int.TryParse(element.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                Unsupported(document, path, $"Invalid value '{element.Value}' for '{path}'.");
        }
    }

    /// <summary>
    /// Static fields are initialised in textual order, so these shared rules must be declared above
    /// the project and solution rules that embed them.
    /// </summary>
    private static readonly XmlRule Folders = Node("EmptyFolders", "", Many(Node("Folder", "path")));
    private static readonly XmlRule Executables = Node("ExecutableResources", "", Many(Node("Resource", "path")));
    /// <summary>
    /// Project metadata grammar. The mobile sections are checked by name only, and the two
    /// WebCanvas elements are accepted as plain leaves.
    /// </summary>
    private static readonly XmlRule Metadata = Fields<ProjectMetadata>("Metadata", "RuntimeBackend DefaultLocale",
        Fields<AppIdentityMetadata>("Identity", "ApplicationIdentifier BundleIdentifier DisplayName PublisherName Copyright"),
        Fields<DesktopBehaviorMetadata>("DesktopBehavior", "AllowMultipleInstances TrackRecentDocuments"),
        Fields<AppThemes.DesktopThemeAssignments>("DesktopAppearance", "DefaultThemeId MacOSThemeId WindowsThemeId LinuxThemeId Appearance"),
        Fields<VisualDesignerLibraryMetadata>("ControlLibrary", "ViewMode IncludeUiControlSubclasses IncludeOptInClasses"),
        Fields<StdLib.Web.WebAppearanceMetadata>("WebAppearance", "ThemeMode AccentColour"),
        Fields<WebHostingMetadata>("WebHosting", "DevelopmentPort OpenBrowserOnRun DeploymentPort DeploymentNetworkAccess PublicUrl OpenBrowserOnDeployment"),
        Fields<WebInstallationMetadata>("WebInstallation", "AllowInstallation ShortName ThemeColour BackgroundColour"),
        Node("SupportedLocales", "", Many(Node("Locale"))),
        Node("FileAssociations", "", Many(Fields<FileAssociationMetadata>("FileAssociation", "Name Role MimeType IconPath MacUniformTypeIdentifier IsDefault",
            Node("Extensions", "", Many(Node("Extension")))))),
        Node("UrlSchemes", "", Many(Fields<UrlSchemeMetadata>("UrlScheme", "Name Role", Node("Schemes", "", Many(Node("Scheme")))))),
        Node("Signing", "",
            Fields<MacSigningMetadata>("MacOS", "SigningIdentity TeamId EntitlementsFile NotarizationProfile"),
            Fields<WindowsSigningMetadata>("Windows", "AzureEndpoint AzureAccountName AzureCertificateProfileName AzureCorrelationId TimestampUrl PackagePublisher"),
            Fields<LinuxSigningMetadata>("Linux", "SigningIdentity UseDetachedSignature")),
        Fields<ProjectInstallerMetadata>("Installer", "InstallDirectoryName CreateDesktopShortcut MacDmgBackground WindowsPackageDisplayName LinuxDesktopEntryName LinuxCategories"),
        Node("MobileNavigation") with { StrictReader = true }, Node("MobilePlatform") with { StrictReader = true },
        Node("MobileAppStore") with { StrictReader = true },
        Node("WebCanvasExecution"), Node("WebCanvasContractVersion"));
    /// <summary>
    /// Root of project.xml; Type is checked as a ProjectType leaf.
    /// </summary>
    private static readonly XmlRule ArchiveProject = Node("TelsarenProject", "version",
        Node("Id"), Node("Name"), new XmlRule("Type", "", Array.Empty<XmlRule>(), ValueType: typeof(ProjectType)),
        Fields<BuildSettings>("BuildSettings", "AppName MajorVersion MinorVersion PatchVersion CommandLineArgs IncludeODBCSupport IncludeVideoSupport DefaultWindow DefaultWebPage WebRequestHandler DefaultMobilePage",
            Node("WorkerProjects", "", Many(Node("Project", "id"))), Node("TargetRids", "", Many(Node("Rid")))),
        Metadata, Folders, Executables);
    /// <summary>
    /// Root of solution.xml; project references carry their data as attributes, which
    /// InspectArchive reads.
    /// </summary>
    private static readonly XmlRule ArchiveSolution = Node("TelsarenSolution", "version", Node("Id"), Node("Name"), Node("LastSavedStudioVersion"),
        Node("ActiveProject"), Node("ApplicationProjectId"), Node("AiCustomInstructions"),
        Node("Projects", "", Many(Node("Project", "id path name type"))), Folders, Executables,
        Node("IdeScripts", "", Many(Node("Script", "id name"))));
    /// <summary>
    /// Root of each archive source entry; Code and Layout are text leaves.
    /// </summary>
    private static readonly XmlRule ArchiveSource = Node("Source", "id name kind buildScope namespace folder parentModule parentModuleId availableInDesigner designerDefaultWidth designerDefaultHeight",
        Node("Code"), Node("Layout"), Node("Notes", "", Many(Node("Note", "name preview"))),
        Node("InspectorBehaviour", "", Many(Node("Property", "name visible label category defaultValue"))));
    /// <summary>
    /// Grammars for the optional debugger documents, which only the archive path reads.
    /// </summary>
    private static readonly XmlRule Breakpoints = Node("Breakpoints", "",
        Many(Node("Breakpoint", "file line condition")));
    private static readonly XmlRule Watchpoints = Node("Watchpoints", "",
        Many(Node("Watchpoint", "id name expression expected enabled")));
    private static readonly XmlRule Watches = Node("Watches", "", Many(Node("Watch", "id expression")));
    #endregion

    #region Layout XML
    /// <summary>
    /// Returns true when this control, or any nested one, had a resolved base type written into it,
    /// so the caller knows to rewrite the layout.
    /// </summary>
    private bool InspectControl(XElement control, string document, HashSet<string> names, Lazy<ProjectControlTypeIndex> types)
    {
        // Blank names are not tracked, so several unnamed controls are allowed.
        if (control.Attribute("name") is { } name && name.Value.Length > 0 && !names.Add(name.Value))
            Unsupported(document, name.Value, "Duplicate desktop control name '" + name.Value + "'.");
        var baseAttribute = control.Attribute("baseControlType");
        // Without a baseControlType attribute, the element name is the type.
        var baseType = baseAttribute?.Value ?? control.Name.LocalName;
        var changed = false;
        // Components and built-in types need no resolution. A custom class is resolved only when
        // the element has no namespace and no explicit baseControlType, and only if the index
        // knows both the class and its built-in base; anything else is reported.
        if (control.Name != "Component" && !DesignerControlViewModel.BuiltInControlTypes.Contains(baseType))
        {
            if (baseAttribute == null && control.Name.Namespace == XNamespace.None
                && types.Value.ResolveLayoutType(baseType) is { } layoutType
                && types.Value.ResolveBase(layoutType, false) is { } resolved)
            {
                baseType = resolved;
                // This changes the parsed tree held in DesktopLayout.Root, which
                // InspectDesktopLayouts serialises as the replacement.
                control.SetAttributeValue("baseControlType", baseType);
                changed = true;
            }
            else Unknown(document, $"desktop control '{control.Name}' with base '{baseType}'");
        }
        // The whitelist comes first, then InspectControlValues judges ownership and values.
        CheckAttributes(control, LayoutSerializer.SupportedControlAttributes, document);
        InspectControlValues(control, document);
        if (control.Elements("CustomProperties").Count() > 1)
            Unsupported(document, "CustomProperties", "Duplicate desktop custom property containers.");
        foreach (var child in control.Elements())
        {
            // Components may carry only custom properties. Other children are reported but still
            // inspected below.
            if (control.Name == "Component" && child.Name != "CustomProperties")
                Unknown(document, $"Component/{child.Name}");
            switch (child.Name.ToString())
            {
                case "CustomProperties":
                    InspectXml(child, Node("CustomProperties", "", Many(Node("Property", "name value"))), document);
                    // Custom property names must be non-blank and unique, ignoring case.
                    if (child.Elements("Property").GroupBy(p => p.Attribute("name")?.Value, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
                        Unsupported(document, "CustomProperties", "Duplicate custom property names.");
                    if (child.Elements("Property").Any(p => string.IsNullOrWhiteSpace(p.Attribute("name")?.Value)))
                        Unknown(document, "CustomProperties/Property/@name");
                    break;
                case "Item":
                    InspectXml(child, Node("Item", "text"), document);
                    // Items may not span lines, and a lone item must have text. One Item with
                    // empty text is reported, but two empty items are not.
                    var text = child.Attribute("text");
                    if (text != null && text.Value.Contains('\n')
                        || control.Elements("Item").Count() == 1 && string.IsNullOrEmpty(text?.Value))
                        Unknown(document, $"{control.Name}/Item/@text");
                    break;
                case "ManagedControl":
                    // Only splitters manage controls. The name must be non-blank, without
                    // surrounding spaces, and side and behaviour must already be in their
                    // normalised spelling.
                    if (baseType != "Splitter") Unknown(document, $"{control.Name}/ManagedControl");
                    InspectXml(child, Node("ManagedControl", "name side behaviour"), document);
                    var managedName = child.Attribute("name")?.Value;
                    if (string.IsNullOrWhiteSpace(managedName) || managedName != managedName.Trim())
                        Unknown(document, "ManagedControl/@name");
                    if (child.Attribute("side") is { } side)
                        InspectScalar(SplitterManagedControlEntry.NormaliseSide(side.Value), side.Value, document, "ManagedControl/@side");
                    if (child.Attribute("behaviour") is { } behaviour)
                        InspectScalar(SplitterManagedControlEntry.NormaliseBehaviour(behaviour.Value), behaviour.Value, document, "ManagedControl/@behaviour");
                    break;
                case "Tab":
                case "Panel":
                    // Tabs and panels hold nested controls, and their index must be a non-negative
                    // integer in the invariant culture.
                    if (baseType is not "TabPanel" and not "PagePanel") Unknown(document, $"{control.Name}/{child.Name}");
                    CheckAttributes(child, ["index"], document);
                    var index = child.Attribute("index");
                    if (index != null && (!int.TryParse(index.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedIndex) || parsedIndex < 0))
                        Unknown(document, $"{control.Name}/{child.Name}/@index={index.Value}");
                    foreach (var nested in child.Elements())
                        changed |= InspectControl(nested, document, names, types);
                    break;
                default:
                    // Any other child is treated as a nested control; outside these container
                    // types it is reported but still inspected.
                    if (baseType is not "ContainerControl" and not "ScrollBox" and not "GroupBox")
                        Unknown(document, $"{control.Name}/{child.Name}");
                    changed |= InspectControl(child, document, names, types);
                    break;
            }
        }
        return changed;
    }

    /// <summary>
    /// Dispatches a layout by source kind. The XML is parsed first for every kind, so malformed XML
    /// throws whatever the kind. Desktop layouts are only queued here and finished in
    /// InspectDesktopLayouts.
    /// </summary>
    private void InspectLayout(string xml, string kind, string document, string? sourceId, string? projectName)
    {
        if (string.IsNullOrWhiteSpace(xml)) return;
        // Whitespace is kept for desktop layouts, whose parsed tree may be written back into the
        // source.
        var root = XElement.Parse(xml, kind is "Window" or "Container" ? LoadOptions.PreserveWhitespace : LoadOptions.None);
        if (kind is "WebPage" or "WebContainer" or "NavigationBar")
        {
            // The web layout deserialiser does the detailed checking. Here the root only has to
            // match the kind: a WebContainer needs a container root, and a WebPage or
            // NavigationBar must not have one.
            var layout = WebLayoutSerializer.Deserialize(xml, document);
            if (kind == "WebContainer" != layout.IsContainer)
                Unsupported(document, "layout root", $"The {kind} source has an incompatible {root.Name} layout root.");
            return;
        }
        if (kind == "MobilePage")
        {
            // Mobile pages are validated by deserialising them, passing the source id when it
            // parses as a GUID.
            MobileLayoutSerializer.Deserialize(
                xml, Guid.TryParse(sourceId, out var id) ? id : null);
            return;
        }
        if (kind is "Window" or "Container")
        {
            var rootName = kind == "Window" ? "Window" : "Container";
            if (root.Name != rootName)
            {
                Unsupported(document, "layout root", $"Expected a {rootName} layout; found '{root.Name}'.");
                return;
            }
            // Containers accept only size, background and clipping attributes; windows have their
            // own longer list.
            CheckAttributes(root, kind == "Container"
                ? "width height backgroundColour clipContents".Split(' ')
                : "width height title left top resizeable resizable hasResizeButton minimisable maximisable fullScreen hasCloseButton stayInFront titleBarVisible minimumWidth minimumHeight maximumWidth maximumHeight platform menuBar toolbar opacity transparentBackground backgroundColour hasBackgroundColour".Split(' '), document);
            InspectDesktopRoot(root, document);
            _desktopLayouts.Add(new DesktopLayout(projectName, document, xml, root));
            return;
        }
        if (kind is "MenuBar" or "Toolbar")
        {
            // The root name must equal the kind exactly.
            if (root.Name.ToString() != kind) { Unsupported(document, "layout root", $"Expected a {kind} layout; found '{root.Name}'."); return; }
            InspectMenuOrToolbar(root, document);
            return;
        }
        // Any other kind, including Class, has no layout format.
        Unknown(document, "layout on " + kind);
    }

    /// <summary>
    /// Attribute names are matched exactly, and non-whitespace text directly inside the element is
    /// reported.
    /// </summary>
    private void CheckAttributes(XElement element, IEnumerable<string> names, string document)
    {
        var allowed = names.ToHashSet(StringComparer.Ordinal);
        foreach (var attribute in element.Attributes()) 
            if (!allowed.Contains(attribute.Name.ToString())) 
                Unknown(document, $"{element.Name}/@{attribute.Name}");
        if (element.Nodes().OfType<XText>().Any(text => !string.IsNullOrWhiteSpace(text.Value))) 
            Unknown(document, $"{element.Name}/text()");
    }

    /// <summary>
    /// Recursive check of menu bar and toolbar documents. Each element name has its own attribute
    /// list; an unknown element name is reported and not descended into, and the allowed children
    /// depend on the parent.
    /// </summary>
    private void InspectMenuOrToolbar(XElement element, string document)
    {
        var names = element.Name.ToString() switch
        {
            "MenuBar" => "name",
            "Menu" or "MenuItem" => "name text localisationKey action tag shortcut role symbol checked enabled visible",
            "MenuSeparator" or "StandardEditMenu" => "",
            "Toolbar" => "name visible density labelPosition overflowButtonVisibility",
            "ToolbarButton" or "ToolbarToggleButton" or "ToolbarLabel" or "ToolbarSeparator" or "ToolbarFlexibleSpace"
                or "ToolbarFixedSpace" or "ToolbarMenuButton" or "ToolbarSplitButton" or "ToolbarSearchField" or "ToolbarSegmentedButton" =>
                "name visible tag text enabled tooltip iconAsset symbol overflow overflowPriority pressed checked width selectionMode allowEmptySelection equalSegmentWidths placeholderText readOnly hasClearButton maximumCharactersAllowed",
                _ => null,
        };
        if (names == null) { Unknown(document, element.Name.ToString()); return; }
        CheckAttributes(element, names.Split(' ', StringSplitOptions.RemoveEmptyEntries), document);
        // Every element whose name starts with "Toolbar", including the root, gets value checks.
        if (element.Name.ToString().StartsWith("Toolbar", StringComparison.Ordinal))
            InspectToolbarValues(element, document);
        else if (element.Name.ToString() is "Menu" or "MenuItem" && MenuBarSerializer.ParseNode(element) is { } menu)
        {
            foreach (var attribute in element.Attributes())
            {
                var name = attribute.Name.ToString();
                // Attribute names map to MenuNode properties by upper-casing the first letter;
                // localisationKey is mapped explicitly.
                var property = name == "localisationKey" ? "LocalisationKey" : char.ToUpperInvariant(name[0]) + name[1..];
                InspectScalar(typeof(MenuNode).GetProperty(property)?.GetValue(menu), attribute.Value, document, element.Name + "/@" + name);
            }
            // Only leaf items run actions; a menu with children may only give "None".
            if (!menu.IsLeafItem && element.Attribute("action") is { } action && action.Value != "None")
                Unknown(document, element.Name + "/@action");
        }
        var node = element.Name.ToString();
        if (node == "Toolbar")
        {
            InspectEnum(element.Attribute("density")?.Value, typeof(ToolbarDocumentDensity), document, "toolbar density");
            InspectEnum(element.Attribute("labelPosition")?.Value, typeof(ToolbarDocumentLabelPosition), document, "toolbar label position");
            InspectEnum(element.Attribute("overflowButtonVisibility")?.Value, typeof(ToolbarDocumentOverflowButtonVisibility), document, "toolbar overflow button visibility");
        }
        if (node.StartsWith("Toolbar", StringComparison.Ordinal) && node != "Toolbar")
            InspectEnum(element.Attribute("overflow")?.Value, typeof(ToolbarDocumentItemOverflow), document, "toolbar overflow");
        // Any element that carries an action or symbol is checked. The action must be a known
        // name, and the symbol must already be in normalised form, ignoring case.
        if (element.Attribute("action") is { } actionAttribute && !MenuBarSerializer.ActionNames.Contains(actionAttribute.Value, StringComparer.OrdinalIgnoreCase))
            Unknown(document, node + "/@action=" + actionAttribute.Value);
        if (element.Attribute("symbol") is { } symbol && !string.Equals(MenuBarSerializer.NormaliseSymbolName(symbol.Value), symbol.Value, StringComparison.OrdinalIgnoreCase))
            Unknown(document, node + "/@symbol=" + symbol.Value);
        // Handlers and Segments may appear only once in any element, and toolbar items may not
        // repeat any child element.
        foreach (var repeated in element.Elements().GroupBy(child => child.Name))
            if (repeated.Key.ToString() is "Handlers" or "Segments" || node.StartsWith("Toolbar", StringComparison.Ordinal) && node != "Toolbar")
                if (repeated.Count() > 1) Unsupported(document, node, $"Duplicate {repeated.Key} in {node}.");
        // Allowed nesting: menu elements under menu bars and menus, toolbar items under the
        // toolbar root, and a Menu under a menu or split button. Anything else is reported.
        foreach (var child in element.Elements())
        {
            var childName = child.Name.ToString();
            // Menu and MenuItem handlers may name an owner kind; handlers on other elements may
            // not.
            if (childName == "Handlers" && node is not ("MenuBar" or "MenuSeparator" or "StandardEditMenu"))
            {
                var ownerAllowed = node is "Menu" or "MenuItem";
                InspectXml(child, Node("Handlers", "", Many(Node("Handler", ownerAllowed ? "event ownerKind ownerName method" : "event ownerName method"))), document);
                foreach (var handler in child.Elements("Handler"))
                    if (ownerAllowed) InspectEnum(handler.Attribute("ownerKind")?.Value, typeof(MenuHandlerOwnerKind), document, "menu handler owner kind");
            }
            else if (childName == "Segments" && node == "ToolbarSegmentedButton")
            {
                // Segments must parse as a segmented button layout and must have no duplicate JSON
                // members.
                InspectXml(child, Node("Segments"), document);
                SegmentedButtonLayout.Parse(child.Value);
                InspectEmbeddedJson(child.Value, document, "toolbar segments");
            }
            else if (node is "MenuBar" or "Menu" or "MenuItem" && childName is "Menu" or "MenuItem" or "MenuSeparator" or "StandardEditMenu"
                || node == "Toolbar" && childName != "Toolbar" && childName.StartsWith("Toolbar", StringComparison.Ordinal)
                || node is "ToolbarMenuButton" or "ToolbarSplitButton" && childName == "Menu")
                InspectMenuOrToolbar(child, document);
            else Unknown(document, node + "/" + childName);
        }
    }
    #endregion
}
