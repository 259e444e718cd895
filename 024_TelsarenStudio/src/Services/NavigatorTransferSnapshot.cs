/*
 * Packages either one source or a folder of sources as an immutable snapshot for the navigator
 * clipboard, and reads such a snapshot back. Collect resolves each source's parent module, takes
 * the selection plus every module child nested under it, and rebases folders against a base
 * folder. Serialize wraps the snapshot's JSON in a versioned XML element, and TryRead unwraps it.
 * Each of Collect, Serialize and TryRead runs Validate before handing a snapshot on.
 * ResolveParents and QualifiedName share one parent map, which sends each source to its module or
 * to null.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.RegularExpressions;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

/// <summary>
/// Name is the selected source's name or the folder's leaf name, and IsFolder tells these two copy
/// modes apart. Roots holds the ids of the snapshots whose ParentId is empty.
/// </summary>
internal sealed record NavigatorTransferSnapshot(
    string Name,
    bool IsFolder,
    ImmutableArray<string> Roots,
    ImmutableArray<string> Folders,
    ImmutableArray<NavigatorSourceSnapshot> Sources)
{
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 characters. This caps both the serialized text and the content
    /// that Validate counts.
    /// </summary>
    internal const int MaximumCharacters = 16 * 1024 * 1024;
    /// <summary>
    /// Caps the number of sources and folders, and also each source's notes and inspector
    /// properties.
    /// </summary>
    internal const int MaximumSources = 10_000;
    /// <summary>
    /// Disallow makes an unknown JSON property fail deserialization with a JsonException, which
    /// TryRead reports as a read failure.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        MaxDepth = 64,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };
    /// <summary>
    /// Matches one namespace segment: a letter or underscore, then letters, decimal digits or
    /// underscores. "Game_2" matches and "2Game" does not.
    /// </summary>
    private static readonly Regex Identifier = new(@"^[\p{L}_][\p{L}\p{Nd}_]*$", RegexOptions.CultureInvariant);

    internal string Serialize()
    {
        Validate();
        // XElement escapes the JSON as element text. The version "2" written here is the only
        // version TryRead accepts.
        string document = new System.Xml.Linq.XElement("TelsarenStudioNavigatorClipboard",
            new System.Xml.Linq.XAttribute("version", "2"),
            new System.Xml.Linq.XElement("Selection", JsonSerializer.Serialize(this, JsonOptions))).ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        // The length is checked again after wrapping, because XML escaping can make the text
        // longer than the content Validate counted.
        if (document.Length > MaximumCharacters)
            throw new InvalidOperationException("The selected source hierarchy is too large to copy.");
        return document;
    }

    /// <summary>
    /// Reads what Serialize writes. Text that is no navigator clipboard document gives false with
    /// no error context; a navigator document that does not read or validate gives false with the
    /// reason in errorContext.
    /// </summary>
    internal static bool TryRead(string? text, out NavigatorTransferSnapshot? snapshot, out string? errorContext)
    {
        snapshot = null;
        errorContext = null;
        // This cheap prefix test lets ordinary clipboard text return false with errorContext left
        // null.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaximumCharacters ||
            !text.TrimStart().StartsWith("<TelsarenStudioNavigatorClipboard", StringComparison.Ordinal))
            return false;
        try
        {
            var root = System.Xml.Linq.XElement.Parse(text);
            if ((string?)root.Attribute("version") != "2" || root.Element("Selection") is not { } selection)
                throw new InvalidOperationException("The copied source hierarchy has an unsupported format.");
            // Deserialize returns null for the JSON literal null, and that case is turned into an
            // error here.
            var read = JsonSerializer.Deserialize<NavigatorTransferSnapshot>(selection.Value, JsonOptions)
                ?? throw new InvalidOperationException("The copied source hierarchy is empty.");
            // Clipboard text can come from anywhere, so it gets the same checks as a freshly
            // collected snapshot.
            read.Validate();
            snapshot = read;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException or System.Xml.XmlException or NotSupportedException)
        {
            // Only the four listed exception types become a false result with a message. Any other
            // exception propagates to the caller.
            errorContext = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidOperationException on the first rule broken. It checks, in order: overall
    /// shape, each source's fields and declaration, the character total, folders and roots, parent
    /// links, and finally cycles.
    /// </summary>
    internal void Validate()
    {
        // A single-source copy needs at least one source and exactly one root. A folder copy needs
        // at least one folder, which Collect provides by adding the folder itself.
        if (string.IsNullOrWhiteSpace(Name) || Sources.IsDefault || Roots.IsDefault || Folders.IsDefault ||
            Sources.Length > MaximumSources || Folders.Length > MaximumSources ||
            (!IsFolder && (Sources.Length == 0 || Roots.Length != 1)) || (IsFolder && Folders.Length == 0))
            throw new InvalidOperationException("The copied source hierarchy is incomplete or too large.");
        // Ids are compared ignoring case, so two ids that differ only in case count as duplicates
        // and are rejected by TryAdd.
        Dictionary<string, NavigatorSourceSnapshot> byId = new(StringComparer.OrdinalIgnoreCase);
        // This running total uses long so that summing many large strings cannot overflow before
        // it is compared with the cap.
        long characters = Name.Length;
        foreach (NavigatorSourceSnapshot source in Sources)
        {
            if (source is null || string.IsNullOrWhiteSpace(source.Id) || source.Id.Length > 128 ||
                source.Id.Any(char.IsControl) || !byId.TryAdd(source.Id, source) ||
                source.Name is null || !SourceFileNameRules.IsValidSourceItemName(source.Name) ||
                !Enum.IsDefined(source.Kind) || !Enum.IsDefined(source.BuildScope) ||
                (source.BuildScope == SourceBuildScope.Test && !SourceFile.SupportsTestScope(source.Kind)) ||
                source.Code is null || source.ParentId is null || source.Namespace is null || source.QualifiedName is null ||
                !ValidNamespace(source.Namespace) || !ValidNamespace(source.QualifiedName) || source.Notes.IsDefault || source.InspectorBehaviour.IsDefault ||
                source.Notes.Length > MaximumSources || source.InspectorBehaviour.Length > MaximumSources ||
                source.Notes.Any(static note => note is null || note.Name is null || note.Content is null) ||
                source.InspectorBehaviour.Any(static property => property is null || property.Name is null || property.Label is null ||
                    property.Category is null || property.DefaultValue is null) ||
                !ValidSize(source.DesignerDefaultWidth) || !ValidSize(source.DesignerDefaultHeight))
                throw new InvalidOperationException("A copied source has invalid identity, kind, scope or authored metadata.");
            // ValidatePath throws instead of returning a result, so a bad path ends validation
            // here.
            ValidatePath(source.Folder);
            {
                // When the parser finds a declaration, its type name and keyword must agree with
                // Name and Kind. A null parse result skips this check.
                ParsedSourceFile? parsed = new SourceMemberParser().Parse(source.Code);
                if (parsed is not null)
                {
                    // Module, Interface and Enum map to their own keywords, and every other kind
                    // is expected to be declared as "Class".
                    string expectedKind = source.Kind switch
                    {
                        SourceKind.Module => "Module",
                        SourceKind.Interface => "Interface",
                        SourceKind.Enum => "Enum",
                        _ => "Class"
                    };
                    if (!parsed.TypeName.Equals(source.Name, StringComparison.OrdinalIgnoreCase) ||
                        !parsed.TypeKeyword.Equals(expectedKind, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"'{source.Name}' has inconsistent source kind or declaration metadata.");
                }
            }
            // A null Layout counts as 0. The total is checked after each source, so an oversized
            // set fails as soon as it passes the cap.
            characters += (long)source.Code.Length + (source.Layout?.Length ?? 0) + source.Name.Length + source.Namespace.Length + source.Folder.Length;
            characters += source.Notes.Sum(static note => (long)note.Name.Length + note.Content.Length);
            characters += source.InspectorBehaviour.Sum(static property => (long)property.Name.Length + property.Label.Length +
                property.Category.Length + property.DefaultValue.Length);
            if (characters > MaximumCharacters)
                throw new InvalidOperationException("The selected source hierarchy is too large to copy.");
        }
        foreach (string folder in Folders)
            ValidatePath(folder);
        // Folders and roots are compared ignoring case, and every root must be the id of a copied
        // source.
        if (Folders.Distinct(StringComparer.OrdinalIgnoreCase).Count() != Folders.Length ||
            Roots.Distinct(StringComparer.OrdinalIgnoreCase).Count() != Roots.Length ||
            Roots.Any(id => id is null || !byId.ContainsKey(id)))
            throw new InvalidOperationException("The copied source hierarchy has duplicate or missing roots.");
        foreach (NavigatorSourceSnapshot source in Sources)
        {
            // A source must have an empty ParentId exactly when it is listed in Roots. A root that
            // has a parent fails here, and so does a parentless source that is not a root.
            if ((source.ParentId.Length == 0) != Roots.Contains(source.Id, StringComparer.OrdinalIgnoreCase))
                throw new InvalidOperationException($"'{source.Name}' has an invalid parent relationship.");
            // The parent must be a copied Module in the same build scope, and the child's kind and
            // name must be allowed to nest.
            if (source.ParentId.Length > 0 && (!byId.TryGetValue(source.ParentId, out NavigatorSourceSnapshot? parent) ||
                parent.Kind != SourceKind.Module || parent.BuildScope != source.BuildScope ||
                !ModuleSourceMovePolicy.CanNest(source.Kind, source.Name)))
                throw new InvalidOperationException($"'{source.Name}' has a missing or incompatible parent module.");
        }
        // Walks each source up to its root. The lookup at byId[current.ParentId] cannot miss,
        // because the loop above confirmed that every non-empty ParentId exists.
        foreach (NavigatorSourceSnapshot source in Sources)
        {
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
            NavigatorSourceSnapshot current = source;
            while (current.ParentId.Length > 0)
            {
                // A repeated id means a cycle. More than 64 ids on one chain is rejected as too
                // deep.
                if (!seen.Add(current.Id) || seen.Count > 64)
                    throw new InvalidOperationException("The copied modules contain a cycle or too many nesting levels.");
                current = byId[current.ParentId];
            }
        }
    }

    /// <summary>
    /// Rejects a path that is null, longer than 1024 characters, or contains a backslash or a
    /// control character. It also rejects a path that differs from its normalized form, contains a
    /// "." or ".." segment, or has more than 64 segments.
    /// </summary>
    internal static void ValidatePath(string? path) => _ = path is not { Length: <= 1024 } ||
        path.Contains('\\') || path.Any(char.IsControl) || path != FolderHelper.NormalizePath(path) ||
        path.Split('/').Any(part => part is "." or "..") || path.Split('/').Length > 64
        ? throw new InvalidOperationException("A copied item has an invalid virtual folder path.")
        : 0;

    /// <summary>
    /// An empty value is allowed. "A..B" fails, because its empty middle segment does not match
    /// Identifier.
    /// </summary>
    private static bool ValidNamespace(string value) => value.Length == 0 || value.Split('.').All(Identifier.IsMatch);
    /// <summary>
    /// Null means no default size. Any other value must be finite and greater than zero.
    /// </summary>
    private static bool ValidSize(double? value) => value is null || (double.IsFinite(value.Value) && value > 0);

    /// <summary>
    /// Copies selectedSource when it is given. Otherwise it copies the sources in folder, filtered
    /// to scope when a scope is given.
    /// </summary>
    internal static NavigatorTransferSnapshot Collect(IEnumerable<SourceFile> sourceCollection, IEnumerable<string> emptyFolders,
        SourceFile? selectedSource, string folder, SourceBuildScope? scope)
    {
        SourceFile[] sources = sourceCollection.ToArray();
        Dictionary<SourceFile, SourceFile?> parents = ResolveParents(sources);
        if (selectedSource is not null && !sources.Contains(selectedSource))
            throw new InvalidOperationException("The selected source no longer belongs to this solution.");
        if (selectedSource is null)
        {
            ValidatePath(folder);
            // A folder copy needs a non-empty folder, so the copy has a leaf name.
            if (string.IsNullOrEmpty(folder)) throw new InvalidOperationException("Select a source folder to copy.");
        }
        // Folder mode takes sources in the folder or below it. Source mode takes only that exact
        // instance, compared by reference.
        HashSet<SourceFile> included = sources.Where(source => selectedSource is null
            ? (scope is not { } selectedScope || source.BuildScope == selectedScope) && IsWithin(source.Folder, folder)
            : ReferenceEquals(source, selectedSource)).ToHashSet();
        // Breadth-first walk adding the children of included modules, even children outside the
        // folder or scope. Add returns false for a child already taken, so that child is not
        // queued a second time.
        Queue<SourceFile> queue = new(included.Where(static source => source.Kind == SourceKind.Module));
        while (queue.TryDequeue(out SourceFile? module))
            foreach (SourceFile child in sources.Where(source => ReferenceEquals(parents[source], module)))
                if (included.Add(child) && child.Kind == SourceKind.Module) queue.Enqueue(child);

        // Paths are made relative to this base, so a copied folder keeps its own leaf. For folder
        // "A/B", if the base is "A", then "A/B/C" becomes "B/C".
        string baseFolder = selectedSource?.Folder ?? FolderHelper.GetParent(folder);
        ImmutableArray<NavigatorSourceSnapshot> snapshots = [.. sources.Where(included.Contains).Select(source =>
        {
            ValidatePath(source.Folder);
            string transferFolder = source.Folder;
            // In a single-source copy, a nested child whose folder lies outside the base is placed
            // at the base.
            if (selectedSource is not null && !IsWithin(transferFolder, baseFolder)) transferFolder = baseFolder;
            else if (selectedSource is null && !IsWithin(transferFolder, folder))
            {
                // A child pulled in from outside the folder takes the folder of its topmost
                // included ancestor. That ancestor was itself selected by the folder filter.
                SourceFile top = source;
                while (parents[top] is { } parent && included.Contains(parent)) top = parent;
                transferFolder = top.Folder;
            }
            // ParentId is set only when the parent was also copied. Otherwise it is empty, which
            // makes the source a root.
            return NavigatorSourceSnapshot.Capture(source, Relative(transferFolder, baseFolder),
                parents[source] is { } included_parent && included.Contains(included_parent) ? included_parent.Id : "", QualifiedName(source, parents));
        })];
        // A folder copy carries its empty folders plus the folder itself. These are normalized,
        // kept only if inside the folder, made relative, de-duplicated and sorted, all ignoring
        // case.
        ImmutableArray<string> transferFolders = selectedSource is not null ? []
            : [.. emptyFolders.Append(folder).Select(FolderHelper.NormalizePath).Where(path => IsWithin(path, folder)).Select(path => Relative(path, baseFolder)).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)];
        NavigatorTransferSnapshot snapshot = new(selectedSource?.Name ?? FolderHelper.GetLeafName(folder), selectedSource is null,
            [.. snapshots.Where(static source => source.ParentId.Length == 0).Select(static source => source.Id)],
            transferFolders, snapshots);
        // Validating here makes a bad selection fail when it is copied, not later when it is
        // pasted.
        snapshot.Validate();
        return snapshot;
    }

    /// <summary>
    /// Maps each source to its parent module or to null. An explicit ParentModuleId takes
    /// precedence. Otherwise a ParentModule name must match exactly one module in the same build
    /// scope.
    /// </summary>
    internal static Dictionary<SourceFile, SourceFile?> ResolveParents(IEnumerable<SourceFile> sourceCollection)
    {
        SourceFile[] sources = sourceCollection.ToArray();
        Dictionary<string, SourceFile> byId = new(StringComparer.OrdinalIgnoreCase);
        foreach (SourceFile source in sources)
            if (string.IsNullOrWhiteSpace(source.Id) || !byId.TryAdd(source.Id, source))
                throw new InvalidOperationException("The source collection contains duplicate or missing identities.");
        Dictionary<SourceFile, SourceFile?> parents = [];
        foreach (SourceFile source in sources)
        {
            SourceFile? parent = null;
            if (source.ParentModuleId.Length > 0)
            {
                if (!byId.TryGetValue(source.ParentModuleId, out parent) || parent.Kind != SourceKind.Module)
                    throw new InvalidOperationException($"'{source.Name}' has a missing parent module.");
            }
            else if (source.ParentModule.Length > 0)
            {
                SourceFile[] candidates = [.. sources.Where(candidate => candidate.Kind == SourceKind.Module &&
                    candidate.BuildScope == source.BuildScope && candidate.Name.Equals(source.ParentModule, StringComparison.OrdinalIgnoreCase))];
                if (candidates.Length != 1) throw new InvalidOperationException($"'{source.Name}' has a missing or ambiguous legacy parent module '{source.ParentModule}'.");
                parent = candidates[0];
            }
            // A parent must share the child's build scope, and the child must be a kind that may
            // nest.
            if (parent is not null &&
                (parent.BuildScope != source.BuildScope || !ModuleSourceMovePolicy.CanNest(source)))
                throw new InvalidOperationException($"'{source.Name}' cannot belong to module '{parent.Name}' in this build scope.");
            parents.Add(source, parent);
        }
        // The names are discarded. This loop runs only so that QualifiedName throws on a cycle or
        // on nesting that is too deep.
        foreach (SourceFile source in sources) QualifiedName(source, parents);
        return parents;
    }

    /// <summary>
    /// Collects names from the source up to its top module, adds that top module's namespace if it
    /// has one, then reverses the list. Inner inside Outer, where Outer's namespace is "Game",
    /// gives "Game.Outer.Inner".
    /// </summary>
    internal static string QualifiedName(SourceFile source, IReadOnlyDictionary<SourceFile, SourceFile?> parents)
    {
        List<string> parts = [];
        HashSet<SourceFile> seen = [];
        SourceFile current = source;
        while (true)
        {
            // The seen set catches cycles, and the count cap allows at most 64 names on one chain.
            if (!seen.Add(current) || seen.Count > 64) throw new InvalidOperationException($"'{source.Name}' belongs to a circular or excessively nested module graph.");
            parts.Add(current.Name);
            SourceFile? parent = parents[current];
            if (parent is null)
            {
                if (current.Namespace.Length > 0) parts.Add(current.Namespace);
                break;
            }
            current = parent;
        }
        parts.Reverse();
        return string.Join('.', parts);
    }

    internal static bool IsWithin(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase) || FolderHelper.IsDescendantOf(path, folder);

    /// <summary>
    /// Assumes path lies within folder and cuts off folder plus its separator: "A/B/C" relative to
    /// "A" gives "B/C". An empty folder returns path unchanged.
    /// </summary>
    internal static string Relative(string path, string folder) => folder.Length == 0 ? path :
        path.Equals(folder, StringComparison.OrdinalIgnoreCase) ? "" : path[(folder.Length + 1)..];

    /// <summary>
    /// An empty side is dropped: Join("", "B") gives "B", and Join("A", "B") gives "A/B".
    /// </summary>
    internal static string Join(string first, string second) => first.Length == 0 ? second : second.Length == 0 ? first : $"{first}/{second}";
}
