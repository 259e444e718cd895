/*
 * Checks a Navigator copy or move of a snapshot of sources into a destination and returns a plan
 * of the collection, placement and empty-folder edits it would make. Prepare resolves each
 * snapshot entry either to a freshly created source (a copy, when no origin collection is given)
 * or to the live source in the origin collection (a move). It then checks each entry against build
 * scope, nesting, host project and entry-page rules. It stages clones at their new placements
 * inside a simulated destination to find name clashes, clashes with peer collections and qualified
 * references that would change. Copies also get their layout references rewritten to point at the
 * new sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Telsaren.Studio.Models;
using Telsaren.Compiler;

namespace Telsaren.Studio.Services
{
    /// <summary>
    /// Validates a complete Navigator transfer and plans the collection,
    /// placement and folder changes it makes.
    /// </summary>
    internal static class NavigatorTransferPlanner
    {
        /// <summary>
        /// The transfer is a copy when movingFrom is null. movingFolder is only allowed for a
        /// folder snapshot moved inside its own collection. Any rule violation throws
        /// InvalidOperationException, so the caller gets either a complete plan or an exception.
        /// </summary>
        internal static NavigatorTransferPlan Prepare(
            NavigatorTransferSnapshot snapshot,
            NavigatorTransferDestination target,
            ObservableCollection<SourceFile>? movingFrom = null,
            string? movingFolder = null)
        {
            snapshot.Validate();
            NavigatorTransferSnapshot.ValidatePath(target.Folder);
            var solution = target.Solution;
            // The revision is read before any checks and passed into the returned plan, so the
            // plan records the revision it was built against.
            long revision = solution.SolutionRevision;
            if (solution.IsReadOnlyForCompatibility ||
                (target.Project is not null && !solution.Projects.Contains(target.Project)))
                throw new InvalidOperationException("The destination is read-only or no longer belongs to this solution.");
            // Ownership is tested by reference on the collection object, not by contents.
            if (movingFrom is not null && !Owns(solution, movingFrom))
                throw new InvalidOperationException("The dragged sources no longer belong to this solution.");
            // A folder move is rejected if the destination folder lies within the folder being
            // moved, because that would place the folder inside itself.
            if (movingFolder is not null &&
                (!snapshot.IsFolder || !ReferenceEquals(movingFrom, target.Collection) ||
                 target.ParentModule is not null ||
                 NavigatorTransferSnapshot.IsWithin(target.Folder, movingFolder)))
                throw new InvalidOperationException(
                    "Folders can only move within their existing source collection and outside their own hierarchy. Use Copy for another project.");
            if (snapshot.IsFolder && target.ParentModule is not null)
                throw new InvalidOperationException("Folders cannot be placed inside modules.");
            // The parent module must be a Module and still be in the destination collection
            // itself; a module in another collection is refused.
            if (target.ParentModule is not null &&
                (target.ParentModule.Kind != SourceKind.Module || !target.Collection.Contains(target.ParentModule)))
                throw new InvalidOperationException("The destination module is no longer available.");

            bool isCopy = movingFrom is null;
            // Keys compare case-insensitively, so snapshot ids are matched to live sources
            // regardless of letter case.
            var originals = movingFrom?.ToDictionary(
                source => source.Id, StringComparer.OrdinalIgnoreCase);
            // Only folder moves keep each root's existing parent module. Other transfers attach
            // roots to the destination's parent module.
            var previousParents = movingFolder is null ? null :
                NavigatorTransferSnapshot.ResolveParents(movingFrom);
            // Maps every snapshot id to the source that will end up in the destination. A move
            // whose snapshot id is no longer in the origin collection throws before anything else
            // is planned.
            var files = snapshot.Sources.ToDictionary(
                source => source.Id,
                source => (isCopy ? source.CreateSource() :
                    originals!.GetValueOrDefault(source.Id) ??
                    throw new InvalidOperationException($"'{source.Name}' is no longer available.")),
                StringComparer.OrdinalIgnoreCase);
            if (isCopy)
            {
                // This runs only after every copy exists, so a layout can point at a page that
                // comes later in the snapshot.
                foreach (var copied in snapshot.Sources)
                    files[copied.Id].Layout = RemapLayoutReferences(copied, files);
            }
            // For a move, the selection itself contains the module; nesting it under its own
            // subtree would create a cycle.
            if (target.ParentModule is not null &&
                files.Values.Contains(target.ParentModule))
                throw new InvalidOperationException("A module cannot be moved into itself or one of its descendants.");

            var roots = snapshot.Roots.Select(id => files[id]).ToArray();
            var placements = new List<NavigatorPlacementChange>();
            foreach (var source in snapshot.Sources)
            {
                var file = files[source.Id];
                // A parent inside the selection takes priority. Otherwise a folder move keeps the
                // previous parent and any other transfer uses the destination module, which may be
                // null.
                var parent = source.ParentId.Length > 0
                    ? files[source.ParentId]
                    : previousParents is null ? target.ParentModule : previousParents[file];
                // A Test destination forces Test scope. Any other destination keeps each source's
                // own scope.
                var scope = target.BuildScope == SourceBuildScope.Test ? SourceBuildScope.Test : source.BuildScope;
                if (scope == SourceBuildScope.Test &&
                    (!SourceFile.SupportsTestScope(source.Kind) || target.Project is null))
                    throw new InvalidOperationException(
                        $"'{source.Name}' cannot be transferred to this destination: Test sources require a project and a supported source kind.");
                // A parent in another scope is allowed only when it travels with the selection,
                // since its scope changes too.
                if (parent is not null &&
                    ((parent.BuildScope != scope && !files.Values.Contains(parent)) ||
                     !ModuleSourceMovePolicy.CanNest(file)))
                    throw new InvalidOperationException(
                        $"'{source.Name}' cannot be nested inside '{parent.Name}' in this build scope.");
                // A class named App, in any letter case, may only be moved within its own project,
                // at top level and in Application scope. Copying it always throws.
                if (IsApplicationEntryClass(file))
                {
                    var sourceProject = solution.Projects.FirstOrDefault(project => project.Sources.Contains(file));
                    if (isCopy || sourceProject is null || sourceProject != target.Project ||
                        parent is not null || scope != SourceBuildScope.Application)
                        throw new InvalidOperationException(
                            $"'{source.Name}' is the application entry class and cannot be transferred to this destination.");
                }
                ValidateHost(source, target, parent, scope);
                // A move out of its project is refused when the page is that project's default Web
                // page. Moves within the same project are allowed.
                if (!isCopy && file.Kind == SourceKind.WebPage)
                {
                    var source_project = solution.Projects.FirstOrDefault(project => project.Sources.Contains(file));
                    if (!ReferenceEquals(source_project, target.Project) &&
                        source_project?.BuildSettings.DefaultWebPage.Equals(file.Name, StringComparison.OrdinalIgnoreCase) == true)
                        throw new InvalidOperationException(
                            $"'{file.Name}' is the default Web page and must remain in its project.");
                }

                // The new folder is the source's relative folder joined under the destination
                // folder. The namespace is kept from the snapshot.
                var after = new SourcePlacementState(
                    NavigatorTransferSnapshot.Join(target.Folder, source.Folder), source.Namespace,
                    parent?.Name ?? "", parent?.Id ?? "", scope, true);
                // The captured placement of the live or new file is the before-state for each
                // change.
                placements.Add(new NavigatorPlacementChange(file, file.CapturePlacement(), after));
            }

            // Validate against a simulated destination before touching live commands.
            var candidates = snapshot.Sources.Select(source =>
                NavigatorSourceSnapshot.Capture(files[source.Id], "", "", files[source.Id].Name)
                    .CreateSource(files[source.Id].Id)).ToArray();
            // Candidates are clones that keep the final Ids, so staging placements on them leaves
            // the real files untouched.
            var candidatesById = candidates.ToDictionary(
                source => source.Id, StringComparer.OrdinalIgnoreCase);
            foreach (var placement in placements)
                candidatesById[placement.Source.Id].StagePlacement(placement.After);

            // For a move, the originals are dropped from the destination view so a source does not
            // clash with its own clone. For a copy, every existing source stays.
            var simulated = target.Collection.Where(source => isCopy || !files.Values.Contains(source))
                .ToArray().Concat(candidates).ToArray();
            var parentMap = NavigatorTransferSnapshot.ResolveParents(simulated);
            ValidateConflicts(simulated, parentMap, candidates);

            // A shared-code destination is checked against every project. A project destination is
            // checked against shared code, which all projects see.
            var peerCollections = target.Project is null
                ? solution.Projects.Select(project => (IEnumerable<SourceFile>)project.Sources)
                : [solution.SharedCode];
            foreach (var peerCollection in peerCollections)
            {
                var peers = peerCollection.Where(source => isCopy || !files.Values.Contains(source)).ToArray();
                var peerParents = NavigatorTransferSnapshot.ResolveParents(peers);
                var qualified = peers.Select(source =>
                    NavigatorTransferSnapshot.QualifiedName(source, peerParents))
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Qualified names include the module chain resolved in the simulated destination,
                // so the same name under different modules does not clash.
                foreach (var candidate in candidates)
                    if (qualified.Contains(NavigatorTransferSnapshot.QualifiedName(candidate, parentMap)))
                        throw new InvalidOperationException(
                            $"'{candidate.Name}' conflicts with a source visible from the destination. Choose a different destination.");
            }
            // Keyed by snapshot id, because a copy's candidate Id is the new file's Id rather than
            // the snapshot's.
            var candidatesByOriginalId = snapshot.Sources.ToDictionary(
                source => source.Id, source => candidatesById[files[source.Id].Id],
                StringComparer.OrdinalIgnoreCase);
            ValidateQualifiedReferences(snapshot, candidatesByOriginalId, parentMap);
            if (isCopy)
            {
                // Maps each copied class or container's old qualified name to its name at the
                // destination, for example Forms.Main to Tools.Main.
                var copiedNames = snapshot.Sources
                    .Where(source => source.Kind is SourceKind.Class or SourceKind.Container)
                    .ToDictionary(
                        source => source.QualifiedName,
                        source => NavigatorTransferSnapshot.QualifiedName(
                            candidatesByOriginalId[source.Id], parentMap),
                        StringComparer.OrdinalIgnoreCase);
                // Window and container layouts name their element types by qualified name, so
                // copies must refer to the copied types.
                foreach (var view in snapshot.Sources.Where(source =>
                    source.Kind is SourceKind.Window or SourceKind.Container))
                {
                    var file = files[view.Id];
                    // Blank layouts have nothing to rewrite.
                    if (string.IsNullOrWhiteSpace(file.Layout)) continue;
                    try
                    {
                        var document = XElement.Parse(file.Layout, LoadOptions.PreserveWhitespace);
                        var changed = false;
                        foreach (var element in document.Descendants().Where(
                            element => element.Attribute("name") is not null))
                        {
                            // Only elements that carry a name attribute are renamed, and only when
                            // the new name actually differs.
                            if (copiedNames.TryGetValue(element.Name.LocalName, out var replacement) &&
                                !replacement.Equals(element.Name.LocalName, StringComparison.Ordinal))
                            {
                                element.Name = replacement;
                                changed = true;
                            }
                        }
                        // Formatting is disabled so the rewritten layout keeps its preserved
                        // whitespace. A layout that fails to parse is left as it was.
                        if (changed) file.Layout = document.ToString(SaveOptions.DisableFormatting);
                    }
                    catch (System.Xml.XmlException) { }
                }
            }

            var orderedSources = snapshot.Sources.Select(source => files[source.Id]).ToArray();
            var collectionChanges = new List<NavigatorCollectionChange>();
            // Removes the moved sources from a different origin collection. A move within one
            // collection changes no membership.
            if (movingFrom is not null && !ReferenceEquals(movingFrom, target.Collection))
                collectionChanges.Add(new NavigatorCollectionChange(
                    movingFrom, movingFrom.ToArray(),
                    movingFrom.Where(source => !orderedSources.Contains(source)).ToArray()));
            var oldTarget = target.Collection.ToArray();
            // Moved or copied sources are appended in snapshot order. A same-collection move keeps
            // the collection as it is, because only placements change.
            var newTarget = isCopy || !ReferenceEquals(movingFrom, target.Collection)
                ? oldTarget.Concat(orderedSources).ToArray() : oldTarget;
            collectionChanges.Add(new NavigatorCollectionChange(target.Collection, oldTarget, newTarget));

            var oldFolders = target.EmptyFolders.ToArray();
            // Copies and moves add the snapshot's empty folders under the destination. A folder
            // move instead renames every empty folder under movingFolder to sit below the
            // destination, keeping its leaf name.
            var newFolders = movingFolder is null
                ? oldFolders.Concat(
                    snapshot.Folders.Select(folder => NavigatorTransferSnapshot.Join(target.Folder, folder)))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                : oldFolders.Select(folder => FolderHelper.RenameFolderPrefix(
                    folder, movingFolder!,
                    NavigatorTransferSnapshot.Join(
                        target.Folder, FolderHelper.GetLeafName(movingFolder!))))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            // The plan always carries exactly one folder change, even when the folder list is
            // unchanged.
            return new NavigatorTransferPlan(
                solution, revision, isCopy, orderedSources, roots,
                collectionChanges, placements,
                [new NavigatorFolderChange(target.EmptyFolders, oldFolders, newFolders)]);
        }

        /// <summary>
        /// Both checks compare by reference, so a collection with equal contents but a different
        /// instance does not count.
        /// </summary>
        internal static bool Owns(TelsarenSolution solution, ObservableCollection<SourceFile> collection) =>
            ReferenceEquals(solution.SharedCode, collection) ||
            solution.Projects.Any(project => ReferenceEquals(project.Sources, collection));

        /// <summary>
        /// Only the name and the Class kind identify the entry class.
        /// </summary>
        private static bool IsApplicationEntryClass(SourceFile source) =>
            source.Kind == SourceKind.Class &&
            source.Name.Equals("App", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the snapshot layout unchanged unless it is a web page or web container layout
        /// with a navigationBar or targetWebPage value that equals a transferred snapshot id. Such
        /// values are replaced by the new source's Id.
        /// </summary>
        private static string? RemapLayoutReferences(
            NavigatorSourceSnapshot source,
            Dictionary<string, SourceFile> files)
        {
            if (source.Kind is not (SourceKind.WebPage or SourceKind.WebContainer) ||
                source.Layout is null)
                return source.Layout;
            try
            {
                // Parsing forbids DTDs, resolves no external entities and caps the document at 16
                // × 1024 × 1024 = 16,777,216 characters.
                using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(source.Layout),
                    new System.Xml.XmlReaderSettings
                    {
                        DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                        XmlResolver = null,
                        MaxCharactersInDocument = 16 * 1024 * 1024
                    });
                var document = XElement.Load(reader, LoadOptions.PreserveWhitespace);
                var changed = false;
                // DescendantsAndSelf includes the root element, so attributes on the root are
                // remapped too.
                foreach (var attribute in document.DescendantsAndSelf().Attributes().Where(attribute =>
                    attribute.Name.LocalName is "navigationBar" or "targetWebPage"))
                {
                    // Lookup uses the files map's case-insensitive comparer. Values that are not
                    // transferred ids are left alone.
                    if (files.TryGetValue(attribute.Value, out var reference))
                    {
                        attribute.Value = reference.Id;
                        changed = true;
                    }
                }
                return changed ? document.ToString(SaveOptions.DisableFormatting) : source.Layout;
            }
            catch (System.Xml.XmlException)
            {
                // A parse failure leaves the layout unchanged instead of failing the transfer.
                return source.Layout;
            }
        }

        /// <summary>
        /// Enforces which project types may host desktop and web source kinds, given the resolved
        /// parent and scope.
        /// </summary>
        private static void ValidateHost(
            NavigatorSourceSnapshot source, NavigatorTransferDestination target,
            SourceFile? parent, SourceBuildScope scope)
        {
            // The is-pattern binds before &&, so this applies only to window, container, menu bar
            // and toolbar kinds. In shared code every project must be Desktop: one Desktop and one
            // Web project reject a window, and so does a solution with no projects.
            if (source.Kind is SourceKind.Window or SourceKind.Container or SourceKind.MenuBar or SourceKind.Toolbar &&
                ((target.Project is not null
                    ? target.Project.Type != ProjectType.Desktop
                    : target.Solution.Projects.Count == 0 || target.Solution.Projects.Any(project =>
                        project.Type != ProjectType.Desktop)) ||
                 scope == SourceBuildScope.Test))
            {
                throw new InvalidOperationException(
                    $"'{source.Name}' requires a Desktop application destination.");
            }
            // Web kinds need a Web project target; shared code fails because target.Project is
            // null. Nesting under a module or Test scope is also refused.
            if (source.Kind is SourceKind.WebPage or SourceKind.WebContainer &&
                (target.Project?.Type != ProjectType.Web || parent is not null ||
                 scope != SourceBuildScope.Application))
            {
                throw new InvalidOperationException(
                    $"'{source.Name}' requires a Web application destination outside a module.");
            }
        }

        /// <summary>
        /// Walks the simulated destination in order, tracking qualified names. A clash is reported
        /// only when a candidate is involved, so duplicates that already existed do not block the
        /// transfer.
        /// </summary>
        private static void ValidateConflicts(
            SourceFile[] sources, Dictionary<SourceFile, SourceFile?> parents, SourceFile[] candidates)
        {
            var candidateSet = candidates.ToHashSet();
            var seen = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var source in sources)
            {
                var qualified = NavigatorTransferSnapshot.QualifiedName(source, parents);
                // The built-in type check only looks at incoming sources.
                if (candidateSet.Contains(source) &&
                    SourceFileNameRules.ConflictsWithBuiltInType(source, source.Name))
                    throw new InvalidOperationException($"'{qualified}' conflicts with a built-in type.");
                if (seen.TryGetValue(qualified, out var existing) &&
                    (candidateSet.Contains(source) || candidateSet.Contains(existing)))
                    throw new InvalidOperationException(
                        $"'{qualified}' already exists in the destination. The complete selection was left unchanged.");
                // TryAdd keeps the first source for a name, so later duplicates are compared
                // against it.
                seen.TryAdd(qualified, source);

                var parent = parents[source];
                // Parses the parent's code on each check. The check fails when the parent already
                // declares an inline member with the child's name, ignoring case.
                if (parent is not null && new SourceMemberParser().Parse(parent.Code) is { } container &&
                    container.Members.Any(member => member.Name.Equals(source.Name, StringComparison.OrdinalIgnoreCase)) &&
                    (candidateSet.Contains(source) || candidateSet.Contains(parent)))
                    throw new InvalidOperationException(
                        $"'{qualified}' conflicts with an inline member of '{parent.Name}'.");
            }
        }

        /// <summary>
        /// Scans the code of every transferred source for dotted references to a source whose
        /// qualified name changes. It throws when one is found, because the transfer would leave
        /// that reference pointing at the old name.
        /// </summary>
        private static void ValidateQualifiedReferences(
            NavigatorTransferSnapshot snapshot,
            Dictionary<string, SourceFile> candidates,
            Dictionary<SourceFile, SourceFile?> parents)
        {
            // Each changed old name is split into parts, for example Tools.Parser becomes [Tools,
            // Parser].
            var moved = snapshot.Sources
                .Where(source => !source.QualifiedName.Equals(
                    NavigatorTransferSnapshot.QualifiedName(candidates[source.Id], parents),
                    StringComparison.OrdinalIgnoreCase))
                .Select(source => source.QualifiedName.Split('.')).ToArray();
            // When no qualified name changes, there is nothing to scan and the lexer is never run.
            if (moved.Length == 0) return;
            foreach (var source in snapshot.Sources)
            {
                // Source that does not tokenize cleanly cannot be scanned reliably, so it is
                // refused rather than passed unchecked.
                var lexer = new Lexer(source.Code, "<source>", null, true, null);
                var tokens = lexer.Tokenize();
                if (lexer.HasErrors)
                    throw new InvalidOperationException(
                        $"'{source.Name}' uses conditional compilation or incomplete source that prevents checking references for this module destination. Use the same module hierarchy, or remove those directives and correct its diagnostics first.");
                // Parts must sit at even offsets with Dot tokens between them. The loop bound
                // keeps the last part, at i + 2n − 2, inside the token list.
                foreach (var qualified in moved)
                    for (int i = 0; i + qualified.Length * 2 - 2 < tokens.Count; i++)
                    {
                        bool match = true;
                        for (int j = 0; j < qualified.Length; j++)
                            if (!tokens[i + j * 2].Lexeme.Equals(qualified[j], StringComparison.OrdinalIgnoreCase) ||
                                j > 0 && tokens[i + j * 2 - 1].Type != TokenType.Dot) { match = false; break; }
                        // after is the index just past the last matched part.
                        int after = i + qualified.Length * 2 - 1;
                        // A dotted match such as Tools.Parser always counts. A single-part name
                        // like Util counts only when a Dot follows, as in Util.Run, so a bare
                        // unqualified use is allowed.
                        if (match && (qualified.Length > 1 ||
                            after < tokens.Count && tokens[after].Type == TokenType.Dot))
                            throw new InvalidOperationException(
                                $"'{source.Name}' contains qualified references that would change in this module destination. Use a destination with the same namespace and module hierarchy, or update those references before transferring.");
                    }
            }
        }
    }
}
