/*
 * Registers top-level Basic source code in a saved solution package by writing a JSON metadata
 * file per source, plus the code file itself when adding new code, inside a marker-guarded disk
 * transaction. PlanRecovery turns compatibility reasons into proposals by parsing each code file's
 * single declaration and checking its placement, name and conflicts against a captured disk
 * baseline. Recover and Add pass the resulting files to Apply. Apply stages copies, writes a
 * pending marker listing paths and SHA-256 hashes, moves the files into place, reloads and checks
 * the solution, then renames the marker into a receipt; on failure it reverses the installs it
 * made. Undo reads the pending marker or a named receipt and moves hash-verified files into a
 * per-transaction history directory, holding the same lock file as Apply.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;

namespace Telsaren.Studio.IO;

/// <summary>Writes source metadata for top-level code in a saved solution package.</summary>
public static class SolutionPackageSources {
    /// <summary>
    /// The single top-level declaration parsed from code: its name, kind and namespace (empty when
    /// none). SuperClass is set only for classes that name a parent.
    /// </summary>
    private sealed record Declaration(
        string Name, SourceKind Kind, string Namespace, string? SuperClass);

    /// <summary>
    /// A directory that may receive sources, with its owning project (null for shared code) and the
    /// build scope sources placed there get.
    /// </summary>
    private sealed record Placement(
        TelsarenProject? Project, string Directory, SourceBuildScope Scope);

    /// <summary>
    /// A file to write, with its path relative to the package root. Hash is the uppercase hex
    /// SHA-256 of Bytes, computed once at construction; it is compared as-is against receipt
    /// entries, snapshot hashes and HasHash output.
    /// </summary>
    private sealed record Addition(string RelativePath, byte[] Bytes) {
        public string Hash { get; } = Convert.ToHexString(SHA256.HashData(Bytes));
    }

    /// <summary>
    /// Serialized as the pending marker and later the receipt. Undo accepts only Version 1, and
    /// only when Manifest matches the current manifest's file name, so a receipt copied from
    /// another solution is refused.
    /// </summary>
    private sealed record Receipt(
        int Version, Guid TransactionId, string Manifest, ReceiptFile[] Files);

    private sealed record ReceiptFile(string Path, string Sha256);

    /// <summary>
    /// No BOM is emitted, and invalid bytes throw instead of becoming replacement characters, so
    /// non-UTF-8 input fails parsing rather than being altered.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Marker path relative to the package root. It exists while an update is in flight or after a
    /// rollback that needs attention; its presence blocks a new Apply, and Undo with no receipt id
    /// reads it.
    /// </summary>
    internal const string PendingUpdate = ".telsaren/source-update.pending.json";
    private const string ReceiptPrefix = "source-update-";

    /// <summary>
    /// Case-insensitive superclass names that Add refuses, because classes deriving from them need
    /// designer metadata this class does not write.
    /// </summary>
    private static readonly HashSet<string> DesignerBases = new(
        StringComparer.OrdinalIgnoreCase) {
            "Window", "ContainerControl", "MenuBar", "Toolbar", "WebPage", "MobilePage", "NavigationBar"
    };

    /// <summary>Finds recognized top-level code without source metadata, partial fields or duplicates.</summary>
    public static PackageSourceRecoveryPlan PlanRecovery(TelsarenSolution solution) {
        // The baseline is the snapshot taken when the solution was loaded. It is checked against
        // disk again before the plan is returned and again inside Apply.
        var baseline = GetBaseline(solution);
        // Keyed by full directory path with ordinal comparison, so a code file must sit directly
        // in one of these directories; a file in a subfolder of Sources finds no placement.
        var placements = GetPlacements(solution, baseline)
            .ToDictionary(place => place.Directory, StringComparer.Ordinal);
        var proposals = new List<PackageSourceProposal>();
        var issues = new List<PackageSourceRecoveryIssue>();

        // Only these two categories are considered. UnreferencedSource is refused by the first
        // check below, so it can only end up as an issue.
        foreach (var reason in solution.Compatibility.Reasons.Where(reason =>
            reason.Category is SolutionCompatibilityCategory.MissingSourceMetadata or
            SolutionCompatibilityCategory.UnreferencedSource)) {
            // Each reason is assessed on its own. Failures that IsAssessmentFailure accepts become
            // issues for that document; any other exception ends planning.
            try {
                if (reason.Category is not SolutionCompatibilityCategory.MissingSourceMetadata)
                    throw new InvalidOperationException(
                        "Check the placement and existing metadata references " +
                        "before registering this source.");
                // The check is against the whole solution, so one unsupported-contract or
                // interrupted-update reason turns every missing-metadata reason into an issue.
                if (solution.Compatibility.Reasons.Any(item =>
                    item.Category is SolutionCompatibilityCategory.UnsupportedContract
                    or SolutionCompatibilityCategory.InterruptedSourceUpdate))
                    throw new InvalidOperationException(
                        "Resolve the unsupported data or interrupted source update " +
                        "before recovering sources.");
                // Resolve normalizes the manifest-style path and confirms it stays under the
                // package root.
                var codePath = Resolve(baseline, reason.Document);
                var fileName = Path.GetFileName(codePath);
                SolutionPackagePathValidator.ValidateFileName(fileName, "source code");
                // Ordinal comparison, so a differently cased extension such as ".ObjoBasic" is
                // rejected.
                if (!fileName.EndsWith(".objobasic", StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Use the .objobasic filename extension with its exact spelling.");
                var stem = Path.GetFileNameWithoutExtension(fileName);
                var directory = Path.GetDirectoryName(codePath)!;
                if (!placements.TryGetValue(directory, out var placement))
                    throw new InvalidOperationException(
                        "This code is outside a recognised source directory.");
                // Metadata sits beside the code as "<stem>.source.json". EnsureAvailable throws if
                // any entry in that directory matches the name ignoring case.
                var metadata = Path.Combine(directory, $"{stem}.source.json");
                EnsureAvailable(metadata);
                var layout = $"{stem}.layout.xml";
                // Any layout file matching the stem ignoring case blocks recovery, because nothing
                // records which source owns it.
                if (Directory.EnumerateFileSystemEntries(directory)
                    .Any(path => Path.GetFileName(path).Equals(
                        layout, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(
                        $"Cannot prove ownership of the possible layout '{layout}'.");
                var declaration = ReadDeclaration(ReadSourceText(File.ReadAllBytes(codePath)));
                // Only classes with no superclass, or one named Object in any case, are recovered.
                if (declaration.SuperClass is not null
                    && !declaration.SuperClass.Equals("Object", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        $"A class inheriting '{declaration.SuperClass}' may require project or designer metadata.");
                // Full declared name, for example "Shop.Cart", or just "Cart" when there is no
                // namespace.
                var declared = declaration.Namespace.Length == 0
                    ? declaration.Name : $"{declaration.Namespace}.{declaration.Name}";
                // A stem ending in a dash and eight hex digits counts as metadataless. For
                // "Cart-1a2b3c4d" the separator is at index 4 and the length is 13, so 13 - 4 = 9
                // and the expected name is "Cart". A stem with a dot such as "Shop.Cart" must
                // equal the full declared name. A plain stem like "Cart" skips this name
                // comparison.
                int separator = stem.LastIndexOf('-');
                bool metadataless = separator >= 0 && stem.Length - separator == 9
                    && stem[(separator + 1)..].All(Uri.IsHexDigit);
                string expected = metadataless ? stem[..separator] : stem;
                if ((metadataless || stem.Contains('.'))
                    && !expected.Equals(declared, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The filename suggests a different declaration or a " +
                        "metadata-only namespace. Confirm the intended placement " +
                        "externally.");
                // The code path is kept as the reason reported it; only the new metadata path is
                // converted to a package-relative path.
                var proposal = MakeProposal(
                    placement, declaration, declaration.Namespace, reason.Document,
                    Relative(baseline, metadata));
                // Checks the proposal against sources already loaded. Clashes between proposals in
                // this same plan are found after the loop.
                ValidateCandidate(solution, proposal);
                proposals.Add(proposal);
            } catch (Exception exception) when (SolutionReader.IsAssessmentFailure(exception)) {
                issues.Add(new(reason.Document, exception.Message));
            }
        }

        // Every proposal that conflicts with any other is excluded, so both members of a clashing
        // pair are dropped. HashSet.Add succeeds only once per candidate, so each gets a single
        // issue naming the first clash found.
        var conflicts = new HashSet<PackageSourceProposal>();
        foreach (var candidate in proposals) {
            foreach (var other in proposals.Where(item =>
                item != candidate && Conflict(candidate, item)))
                if (conflicts.Add(candidate))
                    issues.Add(new(candidate.CodePath, $"The declaration conflicts with '{other.CodePath}'."));
        }

        // Throws if the solution changed on disk while it was being assessed, so a plan never
        // reflects files that have since moved.
        EnsureBaseline(baseline);
        return new(baseline, proposals.Where(candidate => !conflicts.Contains(candidate)), issues);
    }

    /// <summary>Writes all proposed source metadata as one verified package transaction.</summary>
    public static TelsarenSolution Recover(PackageSourceRecoveryPlan plan) =>
        Recover(plan, null);

    /// <summary>
    /// beforeInstall, when given, is called with each destination's full path just before that file
    /// is moved into place.
    /// </summary>
    internal static TelsarenSolution Recover(
        PackageSourceRecoveryPlan plan, Action<string>? beforeInstall) {
        // An empty plan is refused here, before any lock or marker is created.
        if (plan.Sources.Count == 0)
            throw new InvalidOperationException(
                "The proposal has no source metadata to recover.");
        // Recovery writes only metadata, since the code files already exist. The plan's ReceiptId
        // becomes the transaction id, and the reloaded solution is not required to be writable.
        var additions = plan.Sources.Select(MetadataFile).ToArray();
        return Apply(plan.Baseline, additions, plan.Sources, plan.ReceiptId, false, beforeInstall);
    }

    /// <summary>Creates a metadata-backed top-level source and verifies the reloaded model.</summary>
    public static PackageSourceProposal Add(
        string solutionPath, string inputPath, string? project,
        SourceBuildScope scope, string? targetNamespace = null) {
        // Loads the solution fresh from disk and requires it to be writable before anything is
        // parsed or written.
        var solution = SolutionReader.Load(solutionPath);
        solution.Compatibility.EnsureWritable();
        var baseline = GetBaseline(solution);
        // A null project matches only the shared placement, because both names are null there.
        // Shared code has only application scope, so a null project with Test scope finds nothing
        // and throws.
        var placement = GetPlacements(solution, baseline).SingleOrDefault(place =>
            string.Equals(place.Project?.Name, project, StringComparison.OrdinalIgnoreCase)
            && place.Scope == scope)
            ?? throw new InvalidOperationException(
                project is null
                    ? "Shared sources use application scope."
                    : $"No project named '{project}' supports that source placement.");
        // The same bytes are parsed and later written unchanged, so the installed code file is
        // exactly the input file.
        var bytes = File.ReadAllBytes(inputPath);
        var declaration = ReadDeclaration(ReadSourceText(bytes));
        // A parent is refused if it is a designer base or any existing source with a layout,
        // shared or in any project, matching the name ignoring case.
        if (declaration.SuperClass is { } parent) {
            if (DesignerBases.Contains(parent)
                || solution.SharedCode.Concat(solution.Projects.SelectMany(item => item.Sources))
                .Any(item => item.Layout is not null
                    && item.Name.Equals(parent, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException(
                    $"Use Studio to add a designer-backed source inheriting '{parent}'.");
        }
        // An explicit namespace must be non-empty, every dot-separated part must be a valid item
        // name, and if the code declares a namespace the two must match ignoring case.
        if (targetNamespace is not null && (targetNamespace.Length == 0
            || (!targetNamespace.Split('.').All(SourceFileNameRules.IsValidSourceItemName))
            || (declaration.Namespace.Length > 0
                && !declaration.Namespace.Equals(targetNamespace, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidOperationException(
                "The requested namespace is invalid or differs from the source declaration.");
        // A namespace declared in the code wins; otherwise the requested one is used, or the empty
        // namespace. Both paths stay empty until the path map assigns them below.
        var placed = placement;
        var proposed = MakeProposal(
            placed, declaration, declaration.Namespace.Length == 0
                ? targetNamespace ?? "" : declaration.Namespace, "", "");
        // Builds the SourceFile model so the package path map chooses the code and metadata file
        // names the same way a normal save does.
        var model = Model(proposed);
        var paths = SolutionPackagePathMap.ForSave(baseline.SolutionPath)
            .GetSourcePaths(placed.Directory, model);
        // Only the paths change; NewId stays the same, so the model Apply verifies has the same Id
        // that was used to choose the paths.
        proposed = proposed with {
            CodePath = Relative(baseline, paths.CodePath),
            MetadataPath = Relative(baseline, paths.MetadataPath)
        };
        ValidateCandidate(solution, proposed);
        // Writes the code and its metadata together. The proposal's NewId doubles as the
        // transaction id, so the receipt name follows from the returned proposal.
        Apply(
            baseline,
            [new(proposed.CodePath, bytes), MetadataFile(proposed)],
            [proposed],
            proposed.NewId,
            true);
        return proposed;
    }

    /// <summary>Parses the code's actual Basic shape without accepting multiple roots.</summary>
    private static Declaration ReadDeclaration(string code) {
        // Label used as the source name in diagnostics from the preprocessor, lexer and parser.
        const string source = "<source item>";
        var conditional = ConditionalCompilation.Process(
            code,
            source,
            CompilationOptions.ReleaseBuild);
        // If the release-build preprocessor changes the text or reports errors, the file uses
        // conditional directives, so its declaration could vary between builds; such files are
        // refused.
        if (conditional.Source != code || conditional.Errors.Count > 0) {
            throw new InvalidOperationException(
                "Conditional directives require an explicit source record with " +
                "a stable declaration identity.");
        }
        var lexer = new Lexer(code, source);
        var parser = new Parser(lexer.Tokenize());
        var statements = parser.Parse();
        // Any lexer or parser error, or any count of top-level statements other than one, is
        // refused.
        if (lexer.HasErrors || parser.HasErrors || statements.Count != 1)
            throw new InvalidOperationException("Expected one unambiguous top-level source declaration.");

        string ns = "";
        var member = statements[0];
        // A namespace block with exactly one member is unwrapped only when ShouldWrapInNamespace
        // returns false for that namespace. Otherwise the namespace statement itself reaches the
        // switch and hits the throwing default arm.
        if (member is NamespaceDeclaration namespaced && namespaced.Members.Count == 1
            && !TelsarenSolution.ShouldWrapInNamespace(
                new SourceFile { Namespace = namespaced.FullPath }, code)) {
            ns = namespaced.FullPath;
            member = namespaced.Members[0];
        }

        // Maps the node to a source kind. Only classes carry a superclass; any other statement
        // throws.
        var declaration = member switch {
            ModuleDeclaration module => new Declaration(
                module.Name.Lexeme, SourceKind.Module, ns, null),
            InterfaceDeclaration @interface => new Declaration(
                @interface.Name.Lexeme, SourceKind.Interface, ns, null),
            EnumDeclaration @enum => new Declaration(
                @enum.Name.Lexeme, SourceKind.Enum, ns, null),
            ClassDeclaration @class => new Declaration(
                @class.Name.Lexeme, SourceKind.Class, ns, @class.SuperClass?.Lexeme),
            _ => throw new InvalidOperationException(
                "Expected one Module, Class, Interface or Enum with an unambiguous namespace.")
        };
        if (!SourceFileNameRules.IsValidSourceItemName(declaration.Name))
            throw new InvalidOperationException(
                $"'{declaration.Name}' is not a valid source item name.");
        return declaration;
    }

    /// <summary>Reads exactly the UTF-8 bytes that will become the project source.</summary>
    private static string ReadSourceText(byte[] bytes) {
        // A leading byte order mark selects its encoding and is left out of the returned text;
        // without one, the strict UTF-8 decoder throws on invalid bytes.
        using var reader = new StreamReader(
            new MemoryStream(bytes), Utf8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Each proposal gets a fresh Guid as its new source Id.
    /// </summary>
    private static PackageSourceProposal MakeProposal(
        Placement placement, Declaration declaration, string targetNamespace, string code,
        string metadata) => new(
        code, metadata, declaration.Name, declaration.Kind, placement.Project?.Name,
        placement.Scope, targetNamespace, null, Guid.NewGuid(), null);

    /// <summary>
    /// Id uses the hyphenated "D" format, the same format Apply compares against when it checks
    /// that each reloaded source is present.
    /// </summary>
    private static SourceFile Model(PackageSourceProposal proposal) => new() {
        Id = proposal.NewId.ToString("D"), Name = proposal.Name, Kind = proposal.Kind,
        Namespace = proposal.Namespace, BuildScope = proposal.Scope
    };

    /// <summary>
    /// Serializes the metadata record the package writer would produce, storing only the code
    /// file's name, not its path.
    /// </summary>
    private static Addition MetadataFile(PackageSourceProposal proposal) => new(
        proposal.MetadataPath,
        JsonSerializer.SerializeToUtf8Bytes(
            SolutionPackageWriter.CreateSourceDto(
                Model(proposal), Path.GetFileName(proposal.CodePath), ""),
            SolutionPackageFormat.JsonOptions));

    /// <summary>
    /// Two proposals clash when either is shared or both are in the same project, and their
    /// namespace and name match ignoring case. For example, a shared "Util" and project A's "Util"
    /// in the empty namespace clash.
    /// </summary>
    private static bool Conflict(PackageSourceProposal source, PackageSourceProposal other) =>
        (source.Project is null || other.Project is null || source.Project == other.Project)
        && source.Namespace.Equals(other.Namespace, StringComparison.OrdinalIgnoreCase)
        && source.Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Rejects built-in type names, and "App" in the empty namespace, then compares against
    /// existing sources.
    /// </summary>
    private static void ValidateCandidate(TelsarenSolution solution, PackageSourceProposal proposal) {
        var model = Model(proposal);
        if (SourceFileNameRules.ConflictsWithBuiltInType(model, model.Name)
            || (model.Namespace.Length == 0 && model.Name.Equals("App", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException($"'{model.Name}' is reserved.");
        // A shared proposal is checked against shared code and every project; a project proposal
        // against shared code and its own project.
        var sources = solution.SharedCode
            .Concat(solution.Projects.Where(project =>
                proposal.Project is null || project.Name == proposal.Project)
                .SelectMany(project => project.Sources));
        // A clash is a matching Id, or the same container key together with a matching metadata
        // name or a matching root name read from the existing source's code, all compared ignoring
        // case.
        if (sources.Any(source => source.Id.Equals(model.Id, StringComparison.OrdinalIgnoreCase)
            || (SourceFileNameRules.GetContainerKey(source)
                    .Equals(SourceFileNameRules.GetContainerKey(model), StringComparison.OrdinalIgnoreCase)
                && (source.Name.Equals(model.Name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(SourceDeclarationNames.ReadRootName(source.Kind, source.Code), model.Name, StringComparison.OrdinalIgnoreCase)))))
            throw new InvalidOperationException($"'{model.Name}' conflicts with an existing source in the same container.");
    }

    /// <summary>
    /// Refuses solutions that are not package format, were not loaded with a disk snapshot, or
    /// resolve to a legacy manifest.
    /// </summary>
    private static SolutionDiskSnapshot GetBaseline(TelsarenSolution solution) {
        if (solution.StorageFormat is not SolutionStorageFormat.Package
            || !SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(solution, out var baseline)
            || SolutionPathHelper.ResolvePackageManifestForRead(
                baseline.SolutionPath).IsLegacyManifest)
            throw new InvalidOperationException("Source updates require a saved .objosln package.");
        return baseline;
    }

    /// <summary>
    /// Yields the shared directory first, then each project's Sources and Tests directories. Zip
    /// pairs loaded projects with manifest entries by position and stops at the shorter list.
    /// </summary>
    private static IEnumerable<Placement> GetPlacements(
        TelsarenSolution solution, SolutionDiskSnapshot baseline) {
        var manifestPath = SolutionPathHelper.ResolvePackageManifestForRead(baseline.SolutionPath).ManifestPath;
        var manifest = JsonSerializer.Deserialize<PackageSolutionDto>(
            File.ReadAllText(manifestPath), SolutionPackageFormat.JsonOptions)!;
        yield return new(null, Path.Combine(baseline.RootPath, "Shared", "Sources"), SourceBuildScope.Application);
        foreach (var (project, reference) in solution.Projects.Zip(manifest.Projects)) {
            var root = Resolve(baseline, reference.Path);
            yield return new(project, Path.Combine(root, "Sources"), SourceBuildScope.Application);
            yield return new(project, Path.Combine(root, "Tests"), SourceBuildScope.Test);
        }
    }

    /// <summary>
    /// Normalizes the path, makes it absolute under the root, and throws unless the result is a
    /// canonical descendant of the root.
    /// </summary>
    private static string Resolve(SolutionDiskSnapshot baseline, string relative) {
        relative = SolutionPackagePathValidator.NormalizeManifestPath(relative, "source update");
        var result = Path.GetFullPath(relative, baseline.RootPath);
        SolutionPackagePathMap.EnsureCanonicalDescendant(baseline.RootPath, result, "source update");
        return result;
    }

    private static string Relative(SolutionDiskSnapshot baseline, string path) =>
        SolutionDiskSnapshot.NormalizeRelativePath(Path.GetRelativePath(baseline.RootPath, path));

    /// <summary>
    /// Recaptures the disk state and throws IOException on any difference from the baseline.
    /// </summary>
    private static void EnsureBaseline(SolutionDiskSnapshot baseline) {
        var current = SolutionDiskSnapshot.Capture(baseline.SolutionPath);
        if (!baseline.CompareTo(current, false).IsUnchanged)
            throw new IOException(
                "The solution changed on disk. Recheck it and review a new source proposal.");
    }

    /// <summary>
    /// Runs the whole install under the lock. The sequence is: stage scratch copies, publish the
    /// marker, move the files into place, reload and verify the solution, then rename the marker
    /// into a receipt.
    /// </summary>
    private static TelsarenSolution Apply(
        SolutionDiskSnapshot baseline, IReadOnlyList<Addition> additions,
        IReadOnlyList<PackageSourceProposal> sources,
        Guid transactionId, bool requireEditable,
        Action<string>? beforeInstall = null) {
        // Checked before the .telsaren directory is created, so a changed solution gets no new
        // state directory.
        EnsureBaseline(baseline);
        var markerPath = Resolve(baseline, PendingUpdate);
        var localState = Path.GetDirectoryName(markerPath)!;
        // Creates the .telsaren directory if needed, refusing reparse points and any entry that
        // differs only by case.
        EnsureDirectory(baseline.RootPath, localState);
        // FileShare.None makes this an exclusive lock held until the method returns; a concurrent
        // Apply or Undo fails when opening it.
        using var localLock = LockSourceUpdates(localState);
        // An existing marker means an earlier update was never completed or rolled back cleanly,
        // so no new update starts.
        EnsureAvailable(markerPath);
        // Checked again now that the lock is held, since the solution could have changed before
        // the lock was taken.
        EnsureBaseline(baseline);
        // Keyed case-insensitively, so two additions whose paths differ only by case throw here
        // before anything is written.
        var completed = additions.ToDictionary(
            file => Resolve(baseline, file.RelativePath), StringComparer.OrdinalIgnoreCase);
        foreach (var destination in completed.Keys) EnsureAvailable(destination);

        // The receipt takes its name from the transaction id; Undo rebuilds the same name from a
        // receipt id.
        var receiptPath = Path.Combine(
            localState, $"{ReceiptPrefix}{transactionId:N}.json");
        EnsureAvailable(receiptPath);
        var markerTemp = $"{markerPath}.{transactionId}.tmp";
        // staging maps each destination to its scratch copy. scratchFiles are deleted in finally.
        // installed records completed moves for rollback.
        var staging = new Dictionary<string, string>();
        var scratchFiles = new HashSet<string>(StringComparer.Ordinal);
        var installed = new List<KeyValuePair<string, Addition>>();
        var markerInstalled = false;
        try {
            // Each file is first written in full next to its destination; WriteNew fails if that
            // scratch path already exists.
            foreach (var (path, file) in completed) {
                EnsureDirectory(baseline.RootPath, Path.GetDirectoryName(path)!);
                var scratch = StagingPath(path, transactionId);
                staging.Add(path, scratch);
                WriteNew(scratch, file.Bytes, scratchFiles);
            }
            var manifestPath = SolutionPathHelper.ResolvePackageManifestForRead(
                baseline.SolutionPath).ManifestPath;
            // The receipt lists each package-relative path with its hash, which is what Undo later
            // needs to find and verify these files.
            var receipt = new Receipt(
                1, transactionId, Path.GetFileName(manifestPath),
                [.. additions.Select(file => new ReceiptFile(file.RelativePath, file.Hash))]);
            WriteNew(
                markerTemp,
                JsonSerializer.SerializeToUtf8Bytes(
                    receipt, SolutionPackageFormat.JsonOptions),
                scratchFiles);
            // The marker appears at its final path only once fully written. From then on
            // markerInstalled lets rollback remove it.
            File.Move(markerTemp, markerPath);
            scratchFiles.Remove(markerTemp);
            markerInstalled = true;
            // A final disk check before any destination is touched.
            EnsureBaseline(baseline);
            // Each destination directory must still exist, since it is not created here, and the
            // name must still be free; the move then takes the staged copy out of the cleanup set.
            foreach (var (destination, file) in completed) {
                beforeInstall?.Invoke(destination);
                EnsureDirectory(
                    baseline.RootPath,
                    Path.GetDirectoryName(destination)!, false);
                EnsureAvailable(destination);
                File.Move(staging[destination], destination);
                scratchFiles.Remove(staging[destination]);
                installed.Add(new(destination, file));
            }

            // Reloading isn't a formality: malformed generated metadata or a race
            // invalidates the whole marker-bound update rather than leaving it half-applied.
            var updated = SolutionReader.LoadForSourceUpdate(baseline.SolutionPath);
            // The reloaded snapshot must differ from the baseline by exactly these added files
            // with these hashes; any other change fails the update.
            if (!SolutionDiskSnapshot.TryGetLoadedSolutionSnapshot(updated, out var updatedSnapshot)
                || !MatchesAdditions(baseline, updatedSnapshot, additions))
                throw new IOException(
                    "The solution changed on disk while installing the new source records.");
            // Only Add requires the reloaded solution to be writable; recovery does not.
            if (requireEditable) updated.Compatibility.EnsureWritable();
            // Every proposed Id must appear in its container after reload, or the metadata was
            // written but not loaded.
            foreach (var source in sources) {
                var container = source.Project is null ? updated.SharedCode
                    : updated.Projects.Single(project => project.Name == source.Project)
                        .Sources;
                if (!container.Any(item => item.Id.Equals(
                    source.NewId.ToString("D"), StringComparison.OrdinalIgnoreCase)))
                    throw new IOException(
                        $"The new source record '{source.MetadataPath}' did not load.");
            }
            // Renaming the marker into the receipt commits the update; from here Undo needs the
            // receipt id.
            File.Move(markerPath, receiptPath);
            return updated;
        } catch (Exception exception) {
            // Rolls back in reverse order, collecting each failure instead of stopping, so as many
            // installs as possible are undone.
            var rollbackFailures = new List<string>();
            foreach (var (destination, file) in installed.AsEnumerable().Reverse()) {
                try {
                    EnsureDirectory(
                        baseline.RootPath,
                        Path.GetDirectoryName(destination)!, false);
                    // A file that is gone or whose content no longer matches is left alone, since
                    // it is no longer the file this update installed.
                    if (!File.Exists(destination) || !HasHash(destination, file.Hash)) continue;
                    var preserved = staging[destination];
                    // The file moves back to its staging path. If the moved bytes still match, the
                    // copy is queued for deletion; if not, other content replaced the file in
                    // between and is moved back.
                    File.Move(destination, preserved);
                    if (HasHash(preserved, file.Hash)) scratchFiles.Add(preserved);
                    else {
                        // A concurrent recreation won this replacement race.
                        try {
                            File.Move(preserved, destination);
                        } catch (IOException) {
                            throw new IOException(
                                $"Concurrent content was preserved at '{preserved}'.");
                        }
                    }
                } catch (Exception failure) when (
                    SolutionReader.IsAssessmentFailure(failure)) {
                    rollbackFailures.Add($"{file.RelativePath}: {failure.Message}");
                }
            }
            // The marker is removed only after a clean rollback. Otherwise it stays, blocking
            // further updates and giving Undo a record to work from.
            if (markerInstalled && rollbackFailures.Count == 0)
                File.Delete(markerPath);
            if (rollbackFailures.Count > 0)
                throw new IOException(
                    $"Source update failed and rollback needs attention. See " +
                    $"'{markerPath}'. {string.Join(Environment.NewLine, rollbackFailures)}",
                    exception);
            // With a clean rollback the original exception is rethrown unchanged.
            throw;
        }
        finally {
            // Deletes leftover scratch files: uninstalled staged copies, an unmoved marker temp
            // and rolled-back copies. Deletion errors are ignored.
            foreach (var path in scratchFiles) DeleteTemporary(path);
        }
    }

    /// <summary>
    /// Scratch name, for example "Cart.objobasic.&lt;32 hex digits&gt;.tmp", built from the
    /// destination path and the compact Guid format.
    /// </summary>
    private static string StagingPath(string path, Guid id) => $"{path}.{id:N}.tmp";

    /// <summary>
    /// A reparse point at the lock path is refused, so the lock is always taken on a regular file
    /// inside .telsaren.
    /// </summary>
    private static FileStream LockSourceUpdates(string localState) {
        var path = Path.Combine(localState, "source-update.lock");
        if (Path.Exists(path) && (File.GetAttributes(path)
            & FileAttributes.ReparsePoint) != 0)
            throw new IOException($"Source update lock '{path}' must be a regular file.");
        return new FileStream(
            path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Relative paths are matched ordinally. Any extra, missing, modified or differently hashed
    /// file makes the result false.
    /// </summary>
    private static bool MatchesAdditions(
        SolutionDiskSnapshot baseline, SolutionDiskSnapshot updated,
        IReadOnlyList<Addition> additions) {
        var expected = additions.ToDictionary(file => file.RelativePath, StringComparer.Ordinal);
        var changes = baseline.CompareTo(updated, false).Changes;
        return changes.Count == expected.Count && changes.All(change =>
            change.Kind is SolutionDiskChangeKind.AddedOwnedFile
            && expected.TryGetValue(change.RelativePath, out var file)
            && updated.Files[change.RelativePath].Sha256 == file.Hash);
    }

    /// <summary>
    /// Returns false for a reparse point without reading it, so a link never counts as the
    /// installed file.
    /// </summary>
    private static bool HasHash(string path, string hash) {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            return false;
        using var file = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(file)) == hash;
    }

    /// <summary>
    /// Passes when the parent directory does not exist; otherwise throws if any entry's name
    /// matches ignoring case.
    /// </summary>
    private static void EnsureAvailable(string path) {
        var directory = Path.GetDirectoryName(path)!;
        if (Directory.Exists(directory)
            && Directory.EnumerateFileSystemEntries(directory)
                .Any(entry => Path.GetFileName(entry).Equals(
                    Path.GetFileName(path), StringComparison.OrdinalIgnoreCase)))
            throw new IOException(
                $"'{path}' already exists or conflicts with a path that differs only by case.");
    }

    /// <summary>
    /// Walks from root to directory one segment at a time, checking that each segment is a real
    /// directory and not a reparse point. Missing segments are created only when create is true;
    /// otherwise DirectoryNotFoundException is thrown.
    /// </summary>
    private static void EnsureDirectory(
        string root, string directory, bool create = true) {
        static void CheckDirectory(string path) {
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReparsePoint) != 0
                || (attributes & FileAttributes.Directory) == 0)
                throw new IOException(
                    $"Source updates require real package directories. Check '{path}'.");
        }
        var current = root;
        CheckDirectory(current);
        foreach (var name in Path.GetRelativePath(root, directory).Split(Path.DirectorySeparatorChar)) {
            var next = Path.Combine(current, name);
            // Ordinal match on the enumerated full path, so an existing entry that differs only by
            // case is not found and then makes EnsureAvailable throw.
            if (!Directory.EnumerateFileSystemEntries(current).Contains(next, StringComparer.Ordinal)) {
                if (!create) throw new DirectoryNotFoundException(next);
                EnsureAvailable(next);
                Directory.CreateDirectory(next);
            }
            CheckDirectory(next);
            current = next;
        }
    }

    /// <summary>
    /// CreateNew throws if the path exists. The path joins scratchFiles right after creation, so a
    /// partially written file is still cleaned up. Flush(true) forces the bytes to disk before
    /// returning.
    /// </summary>
    private static void WriteNew(
        string path, byte[] bytes, HashSet<string> scratchFiles) {
        using var stream = new FileStream(
            path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        scratchFiles.Add(path);
        stream.Write(bytes);
        stream.Flush(true);
    }

    /// <summary>
    /// Best-effort cleanup: IO and access errors are ignored so they never hide the exception being
    /// handled.
    /// </summary>
    private static void DeleteTemporary(string path) {
        try {
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>Moves an unchanged source registration and source file into transaction history.</summary>
    public static string Undo(string solutionPath, Guid? receiptId = null) {
        var resolution = SolutionPathHelper.ResolvePackageManifestForRead(solutionPath);
        if (resolution.IsLegacyManifest)
            throw new InvalidOperationException(
                "Source updates require a saved .objosln package.");
        var root = resolution.PackageRoot;
        var authority = Path.Combine(root, ".telsaren");
        // The .telsaren directory must already exist; Undo never creates it.
        EnsureDirectory(root, authority, false);
        using var localLock = LockSourceUpdates(authority);
        var pending = Path.Combine(root, PendingUpdate);
        var receiptPath = receiptId is null
            ? pending
            : Path.Combine(authority, $"{ReceiptPrefix}{receiptId:N}.json");
        if (receiptId is not null) EnsureAvailable(pending);
        // File.GetAttributes throws when the receipt is missing, so a missing receipt fails before
        // anything moves.
        if ((File.GetAttributes(receiptPath) & FileAttributes.ReparsePoint) != 0)
            throw new IOException(
                $"The source update receipt must be a regular file: '{receiptPath}'.");
        var receipt = JsonSerializer.Deserialize<Receipt>(
            File.ReadAllBytes(receiptPath), SolutionPackageFormat.JsonOptions);
        // The receipt needs Version 1, at least one file, a non-empty id, this solution's manifest
        // name and, when given, the requested id.
        if (receipt is not { Version: 1, Files.Length: > 0 }
            || receipt.TransactionId == Guid.Empty
            || receipt.Manifest != Path.GetFileName(resolution.ManifestPath)
            || (receiptId is not null && receipt.TransactionId != receiptId))
            throw new InvalidOperationException(
                "This receipt does not describe an update to this solution.");
        var manifest = JsonSerializer.Deserialize<PackageSolutionDto>(
            File.ReadAllText(resolution.ManifestPath), SolutionPackageFormat.JsonOptions)!;
        // Relative directories that receipt entries may point into: each manifest project's
        // Sources and Tests, plus Shared/Sources.
        var owned = manifest.Projects
            .SelectMany(project => {
                var path = SolutionPackagePathValidator.NormalizeManifestPath(
                    project.Path, "project reference");
                return new[] { path + "/Sources", path + "/Tests" };
            })
            .Append("Shared/Sources")
            .ToHashSet(StringComparer.Ordinal);
        // Each transaction gets its own history directory, which is created before any move.
        var history = Path.Combine(
            authority, $"source-undo-{receipt.TransactionId:N}");
        EnsureDirectory(root, history);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var moves = new List<(string Source, string Destination, string Hash)>();
        // Every move is checked before any file is touched: the source must still hash to the
        // receipt value and the target name must be free.
        void AddMove(string source, string target, string hash) {
            if (!HasHash(source, hash))
                throw new IOException(
                    $"'{source}' was changed since the update. No source files were moved.");
            EnsureAvailable(target);
            moves.Add((source, target, hash));
        }
        // Each entry must already be normalized, unique ignoring case, directly inside an owned
        // directory, a code or metadata file, and carry a 64-digit hex hash.
        foreach (var entry in receipt.Files) {
            var relative = SolutionPackagePathValidator.NormalizeManifestPath(
                entry.Path, "receipt entry");
            if (relative != entry.Path || !seen.Add(relative)
                || !owned.Contains(Studio.Models.FolderHelper.GetParent(relative))
                || (!relative.EndsWith(".objobasic", StringComparison.Ordinal)
                    && !relative.EndsWith(".source.json", StringComparison.Ordinal))
                || entry.Sha256 is not { Length: 64 } || !entry.Sha256.All(Uri.IsHexDigit))
                throw new InvalidOperationException(
                    $"Invalid source update receipt entry '{relative}'.");
            var source = Path.GetFullPath(relative, root);
            SolutionPackagePathMap.EnsureCanonicalDescendant(
                root, source, "receipt entry");
            EnsureDirectory(root, Path.GetDirectoryName(source)!, false);
            // The target mirrors the relative path under the history directory.
            var target = Path.Combine(history, relative);
            // Only known additions relocate.
            if (Path.Exists(source)) AddMove(source, target, entry.Sha256);
            else if (receiptId is not null)
                // An explicit undo must not silently succeed after the source
                // was moved or removed.
                throw new IOException(
                    $"'{relative}' has moved or been removed since the update. " +
                    "No source files were moved.");
            // Staged scratch files left by an interrupted install are moved too.
            var scratch = StagingPath(source, receipt.TransactionId);
            // A staged copy goes to the target name plus ".staged"; it is verified against the
            // same receipt hash.
            if (Path.Exists(scratch)) AddMove(
                scratch, $"{target}.staged", entry.Sha256);
        }
        // All destination directories are created before the first move, so the move loop below
        // only checks directories.
        foreach (var move in moves)
            EnsureDirectory(root, Path.GetDirectoryName(move.Destination)!);
        // The history receipt name must be free before anything moves.
        var undoMarker = Path.Combine(history, "receipt.json");
        EnsureAvailable(undoMarker);
        // A named receipt becomes the pending marker while files move, so an interrupted undo
        // leaves a marker behind; the catch block restores the receipt on failure.
        if (receiptId is not null) File.Move(receiptPath, pending);
        // Completed moves are pushed so a failure can reverse them in last-in, first-out order.
        var inverse = new Stack<(string Source, string Destination)>();
        try {
            foreach (var move in moves) {
                var source = move.Source;
                var destination = move.Destination;
                var hash = move.Hash;
                // Rehashed immediately before the move, because the file could change after
                // planning.
                if (!HasHash(source, hash)) throw new IOException(
                    $"'{source}' changed since the update.");
                EnsureDirectory(root, Path.GetDirectoryName(source)!, false);
                EnsureDirectory(root, Path.GetDirectoryName(destination)!, false);
                File.Move(source, destination);
                inverse.Push((source, destination));
                // Verify the moved bytes.
                if (!HasHash(destination, hash)) throw new IOException(
                    $"'{source}' changed during the undo.");
            }
            // Moving the marker into the history directory as receipt.json completes the undo.
            File.Move(pending, undoMarker);
        } catch {
            while (inverse.TryPop(out var item)) File.Move(item.Destination, item.Source);
            if (receiptId is not null) File.Move(pending, receiptPath);
            throw;
        }
        // Returns the history directory holding the moved files and the undo receipt.
        return history;
    }
}
