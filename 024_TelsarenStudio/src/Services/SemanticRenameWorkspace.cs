/*
 * Builds a rename candidate for a symbol across a whole solution without changing the caller's
 * snapshot. It gets a plan from SemanticRenamePlanner and applies the plan's text edits to a
 * captured solution. It then updates state held outside code according to the declaration kind:
 * Inspector property names, layout XML, menu and toolbar handler owners, child module links and
 * project build settings. Next it rebuilds the analysis contexts from the edited solution and
 * checks that every affected context still compiles with the same bindings. Finally it diffs each
 * source and each project's settings against the snapshot and writes preview lines. Any failed
 * step returns a rejection with a message.
 */
using System.Collections.Immutable;
using Telsaren.Compiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services;

internal static partial class SemanticRenameWorkspace
{
    /// <summary>
    /// Works in a fixed order: plan, text edits, designer and metadata updates, recompilation
    /// check, then diffing. The check runs only after all edits, so it sees the combined result. A
    /// negative offset with no designer name means the rename starts from the source item itself
    /// rather than from a position in its code.
    /// </summary>
    internal static RenameWorkspaceResult Build(
        EditorCompilationSnapshot snapshot, string sourceId,
        int offset, string name, CancellationToken cancellation = default,
        string? designerName = null)
    {
        // These contexts are the "before" side of the final check. Each one is paired by index
        // with a context rebuilt from the edited candidate, so both lists must have the same
        // count.
        IReadOnlyList<RenameAnalysisContext> contexts = CreateContexts(snapshot.Solution, cancellation);
        // Single throws if no source in the solution, or more than one, has this id.
        SourceFile semanticSource = Sources(snapshot.Solution).Single(s => s.Id == sourceId);
        // For example, offset -1, no designer name and a Toolbar source named "MainTools" give
        // "MainTools" as the proposed primary module. A code position, a designer name or any
        // other source kind gives null.
        string? proposedPrimaryModule = offset < 0 && designerName is null &&
            semanticSource.Kind is SourceKind.MenuBar or SourceKind.Toolbar
            ? semanticSource.Name : null;
        // The planner addresses files as "telsaren-source:" plus the source id. Every later lookup
        // slices that prefix back off.
        var planAttempt = SemanticRenamePlanner.Build(
            contexts, $"telsaren-source:{sourceId}", offset, name, cancellation,
            designerName, proposedPrimaryModule);
        if (!planAttempt.Success) return RenameWorkspaceResult.Reject(planAttempt.Error!);
        SemanticRenamePlan plan = planAttempt.Plan!;
        // The comparison is ordinal, so a case-only change such as "main" to "Main" still goes on
        // to build a full candidate. Identical spellings return an empty candidate with no error
        // message.
        if (plan.OriginalName == plan.ProposedName)
            return new RenameWorkspaceResult(new RenameWorkspaceCandidate(
                plan, [], []), "");
        // All following edits are made on the sources of this captured solution. They are later
        // compared with the sources read from snapshot.Solution.
        TelsarenSolution candidate = EditorCompilationSnapshot.Capture(
            snapshot.Solution, snapshot.Project, true).Solution;
        // Keyed by id and read from the snapshot, so these hold the pre-rename code, layout and
        // names used for every before/after comparison. ToDictionary throws if two sources share
        // an id.
        Dictionary<string, SourceFile> originals = Sources(snapshot.Solution)
            .ToDictionary(s => s.Id);
        Dictionary<string, SourceFile> sources = Sources(candidate)
            .ToDictionary(s => s.Id);
        // Grouping by file lets each file's edits be applied together against that file's current
        // code in a single call.
        foreach (IGrouping<string, DiagnosticSourceEdit> fileEdits in plan.Edits.GroupBy(
            e => e.File, StringComparer.Ordinal))
        {
            // The plan addresses files as "telsaren-source:" plus the source id; slicing off the
            // prefix gives the key into the candidate dictionaries, which are keyed by bare id.
            string documentId = fileEdits.Key["telsaren-source:".Length..];
            if (!sources.TryGetValue(documentId, out SourceFile? source))
                return RenameWorkspaceResult.Reject("A required source is no longer part of the solution snapshot.");
            // A failure in any file rejects the whole rename, even if earlier files in this loop
            // were already edited in the candidate.
            var result = SourceTextEditApplier.Apply(fileEdits.Key, source.Code, fileEdits.ToArray());
            if (!result.Success) return RenameWorkspaceResult.Reject(result.Error!);
            source.Code = result.Text!;
        }
        // Only a property declared on the source's primary component, where the last segment of
        // the containing type matches the source name, carries Inspector metadata and per-instance
        // stored values to update.
        if (plan.Declaration.Kind == "Property")
        {
            SourceFile source = sources[plan.Declaration.File["telsaren-source:".Length..]];
            SourceFile original = originals[source.Id];
            // Null when the source belongs to shared code. The project loop below then visits
            // every project, because any of them may place the component.
            TelsarenProject? owner = snapshot.Solution.Projects.FirstOrDefault(p =>
                p.Sources.Any(s => s.Id == source.Id));
            // Authored Inspector behaviour metadata is designer state, so rename keeps
            // it with properties listed under their original component name.
            if (plan.ContainingTypeName?.Split('.').Last().Equals(original.Name,
                StringComparison.OrdinalIgnoreCase) == true)
            {
                foreach (InspectorBehaviourProperty property in source.InspectorBehaviour.Where(
                    p => p.Name.Equals(plan.OriginalName, StringComparison.OrdinalIgnoreCase)))
                    property.Name = plan.ProposedName;
                // Included control trees store the same property per instance. Update an
                // exact stored key in instance-qualified layouts.
                foreach (TelsarenProject project in snapshot.Solution.Projects.Where(p =>
                    owner is null || p.Id == owner.Id))
                {
                    // Only windows and containers with a layout can hold instances whose custom
                    // properties are stored by name.
                    IEnumerable<SourceFile> declaringSources = snapshot.Solution.SharedCode.Concat(project.Sources)
                        .Where(s => s.Layout is not null && s.Kind is
                            SourceKind.Window or SourceKind.Container);
                    // The keys are the snapshot's SourceFile objects, so these control lists and
                    // Layout describe the pre-rename layout. The edited layout is fetched from the
                    // candidate by id.
                    var layoutsById = declaringSources.ToDictionary(s => s, s =>
                        LayoutSerializer.Deserialize(s.Layout).Controls);
                    // Resolve once per distinct control type.
                    var propertiesByType = InspectorBehaviourResolver
                        .ResolveVisiblePropertiesForTypes(layoutsById.Values.SelectMany(
                            controls => controls).Select(control => control.ControlType),
                            project, snapshot.Solution.SharedCode);
                    foreach (var (layoutSource, controls) in layoutsById)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // These are the instance names whose control type exposes a visible
                        // property that is declared on the renamed component under the original
                        // name. Both comparisons ignore case.
                        HashSet<string> matching = controls.Where(control =>
                            propertiesByType[control.ControlType].Any(property =>
                                property.DeclaringTypeName.Equals(original.Name, StringComparison.OrdinalIgnoreCase)
                                && property.Name.Equals(plan.OriginalName, StringComparison.OrdinalIgnoreCase)))
                            .Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                        // Layouts with no affected instance are neither parsed nor rewritten.
                        if (matching.Count == 0) continue;
                        var document = System.Xml.Linq.XElement.Parse(sources[layoutSource.Id].Layout!,
                            System.Xml.Linq.LoadOptions.PreserveWhitespace);
                        // The collision check reads the original document and skips case-only
                        // renames. Otherwise renaming "Color" to "COLOR" would match the property
                        // itself and be reported as a collision.
                        var originalDocument = System.Xml.Linq.XElement.Parse(layoutSource.Layout!,
                            System.Xml.Linq.LoadOptions.PreserveWhitespace);
                        // Inspector property names are component-property identities.
                        // Reject a collision with an existing stored name instead of
                        // producing an ambiguous writeback.
                        if (!plan.ProposedName.Equals(plan.OriginalName, StringComparison.OrdinalIgnoreCase)
                            && originalDocument.Descendants("CustomProperties").Where(e =>
                                matching.Contains((string?)e.Parent?.Attribute("name") ?? ""))
                            .Any(customProperties => customProperties.Elements("Property").Any(p =>
                                ((string?)p.Attribute("name"))?.Equals(plan.ProposedName,
                                    StringComparison.OrdinalIgnoreCase) == true)))
                            return RenameWorkspaceResult.Reject("An instance already stores another custom property with the proposed name.");
                        // Only Property elements under a CustomProperties element whose parent's
                        // name attribute is one of the matching instances are renamed. A Property
                        // element with no name attribute is skipped.
                        bool changed = false;
                        foreach (var customProperties in document.Descendants("CustomProperties").Where(e =>
                            matching.Contains((string?)e.Parent?.Attribute("name") ?? "")))
                        {
                            foreach (var property in customProperties.Elements("Property"))
                            {
                                var nameAttribute = property.Attribute("name");
                                if (nameAttribute is null || !nameAttribute.Value.Equals(plan.OriginalName,
                                    StringComparison.OrdinalIgnoreCase)) continue;
                                nameAttribute.Value = plan.ProposedName;
                                changed = true;
                            }
                        }
                        // The layout is rewritten only when something changed. DisableFormatting
                        // keeps the whitespace preserved at parse time instead of reindenting the
                        // XML.
                        if (changed) sources[layoutSource.Id].Layout =
                            document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                    }
                }
            }
        }
        // The plan's declaration is code generated from a designer layout. The rename therefore
        // has to be made in the layout that owns it.
        if (plan.Declaration.Kind == "DesignerControl")
        {
            string documentId = plan.Declaration.File["telsaren-source:".Length..];
            if (!sources.TryGetValue(documentId, out SourceFile? web) || web.Layout is null)
                return RenameWorkspaceResult.Reject("The generated declaration has no owning authored designer control.");
            if (web.Kind is SourceKind.WebPage or SourceKind.WebContainer)
            {
                string renamed;
                // If the layout has a control with the original name, that control is renamed.
                // Otherwise the name is treated as a component. On failure, renamed carries the
                // editor's message, with a generic fallback if it is null.
                WebLayoutEdit? edit = WebLayoutSerializer.Deserialize(web.Layout)
                    .FindControlByName(plan.OriginalName) is not null
                    ? WebLayoutModelEditor.RenameControl(web.Code, web.Layout,
                        plan.OriginalName, plan.ProposedName, out renamed)
                    : WebLayoutModelEditor.RenameComponent(web.Code, web.Layout,
                        plan.OriginalName, plan.ProposedName, out renamed);
                if (edit is null)
                    return RenameWorkspaceResult.Reject(renamed ?? "The designer control could not be renamed.");
                // The plan's text edits have already changed the page code. The layout editor must
                // leave that code as it is, or its own handler rewrites would conflict with the
                // plan.
                if (edit.After.PageCode != web.Code)
                    return RenameWorkspaceResult.Reject("A dependent event handler does not have complete semantic bindings for rename.");
                web.Layout = edit.After.LayoutXml;
            }
            // Window forms and user controls rename the instance in the shared layout tree.
            else if (web.Kind is SourceKind.Window or SourceKind.Container &&
                LayoutSerializer.TryRenameControlInstance(web.Layout,
                    plan.OriginalName, plan.ProposedName, out string? renamedLayout))
                web.Layout = renamedLayout;
            else return RenameWorkspaceResult.Reject(
                "The generated declaration is not an independently renameable designer control.");
        }
        // A designer type is a menu bar or toolbar item. Three things are renamed together: the
        // source item, the root element's name attribute, and each window's reference to it.
        if (plan.Declaration.Kind == "DesignerType")
        {
            SourceFile source = sources[plan.Declaration.File["telsaren-source:".Length..]];
            // The project is looked up in the candidate solution, so the conflict check sees the
            // source names as they stand after the earlier edits.
            TelsarenProject project = candidate.Projects.Single(p => p.Sources.Contains(source));
            if (SourceFileNameRules.ContainsName(project.Sources, plan.ProposedName,
                except: source))
                return RenameWorkspaceResult.Reject("That name conflicts with another source item.");
            source.Name = plan.ProposedName;
            var root = System.Xml.Linq.XElement.Parse(source.Layout!, System.Xml.Linq.LoadOptions.PreserveWhitespace);
            root.SetAttributeValue("name", plan.ProposedName);
            source.Layout = root.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
            // Update every window in the project that selects this menu bar or toolbar.
            string ownerAttr = source.Kind == SourceKind.MenuBar ? "menuBar" : "toolbar";
            // Only windows in the same project are scanned; shared code is not. Matching ignores
            // case, so a stored "mainmenu" is still updated to the new spelling.
            foreach (SourceFile collection in project.Sources.Where(s =>
                s.Kind == SourceKind.Window && s.Layout is not null))
            {
                var document = System.Xml.Linq.XElement.Parse(collection.Layout!, System.Xml.Linq.LoadOptions.PreserveWhitespace);
                var ownerAttribute = document.Attribute(ownerAttr);
                if (ownerAttribute is not null && ownerAttribute.Value.Equals(plan.OriginalName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    ownerAttribute.Value = plan.ProposedName;
                    collection.Layout = document.ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
                }
            }
        }
        // Propagate only a changed primary type across the complete top-level
        // declaration boundary.
        foreach (SourceSymbolIdentity declaration in plan.Declarations.Where(d => d.Kind == "Type"))
        {
            // Type declarations in files that are not in the candidate are skipped rather than
            // rejected. Parsing uses the original code, whose offsets match the plan.
            if (!sources.TryGetValue(declaration.File["telsaren-source:".Length..], out SourceFile? source)) continue;
            SourceFile original = originals[declaration.File["telsaren-source:".Length..]];
            ParsedSourceFile? parsed = new SourceMemberParser().Parse(original.Code);
            // A parse failure or a type name other than the original skips this declaration.
            if (parsed is null || !parsed.TypeName.Equals(plan.OriginalName, StringComparison.OrdinalIgnoreCase)) continue;
            // The source's first top-level type is the primary module. Do not
            // propagate for every later type with the same spelling.
            Statement? first = new Parser(new Lexer(original.Code, declaration.File).Tokenize()).Parse()
                .FirstOrDefault(n => n is ClassDeclaration or ModuleDeclaration or InterfaceDeclaration or EnumDeclaration);
            // This is the name token of the first class, module, interface or enum in the file. If
            // the file has none, startName is null and the declaration is skipped.
            Token? startName = first switch {
                ClassDeclaration c => c.Name, ModuleDeclaration m => m.Name,
                InterfaceDeclaration i => i.Name, EnumDeclaration e => e.Name, _ => null
            };
            // For example, a file containing "Class Foo" followed later by a second "Class Foo"
            // yields two declarations. Only the one whose offset equals the first name token's
            // start renames the source item.
            if (startName?.StartOffset != declaration.Offset) continue;
            TelsarenProject? owner = candidate.Projects.FirstOrDefault(p => p.Sources.Contains(source));
            // Name conflicts, handler owners, child modules and layout updates are all limited to
            // the owning project, or to shared code when no project owns the source.
            ICollection<SourceFile> scope = owner?.Sources ?? candidate.SharedCode;
            if (SourceFileNameRules.ContainsName(scope, plan.ProposedName, source) ||
                SourceFileNameRules.ConflictsWithBuiltInType(source, plan.ProposedName))
                return RenameWorkspaceResult.Reject("That name conflicts with another source item or a built-in type.");
            if (source.Kind == SourceKind.Class && original.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
                return RenameWorkspaceResult.Reject("The App entry type has a fixed application contract and cannot be renamed.");
            source.Name = plan.ProposedName;
            // Menu bar and toolbar handlers record their owning window by name, so renaming a
            // window source must rewrite those owner names.
            if (source.Kind == SourceKind.Window) RenameHandlerOwners(scope, original.Name, source.Name);
            // Children are linked by ParentModuleId. A child with an empty id is linked when its
            // ParentModule text matches the old name, ignoring case.
            foreach (SourceFile child in scope.Where(s => s.ParentModuleId == source.Id ||
                (s.ParentModuleId.Length == 0 && s.ParentModule.Equals(original.Name, StringComparison.OrdinalIgnoreCase))))
                child.ParentModule = source.Name;
            // Project shells store their window/page choice by type name and keep
            // the request handler selection beside it. Update only the owning
            // project's shell.
            foreach (TelsarenProject shell in candidate.Projects.Where(p =>
                owner is null || p.Id == owner.Id))
            {
                // Each of the three startup selections is compared with the old name ignoring
                // case, and each is replaced independently.
                BuildSettings settings = shell.BuildSettings;
                if (settings.DefaultWindow.Equals(original.Name, StringComparison.OrdinalIgnoreCase))
                    settings.DefaultWindow = source.Name;
                if (settings.DefaultWebPage.Equals(original.Name, StringComparison.OrdinalIgnoreCase))
                    settings.DefaultWebPage = source.Name;
                if (settings.WebRequestHandler.Equals(original.Name, StringComparison.OrdinalIgnoreCase))
                    settings.WebRequestHandler = source.Name;
            }
            string qualified = plan.QualifiedName;
            // The namespace prefix is kept and the last segment is replaced. For example,
            // "Shop.Forms.Main" renamed to "Home" gives "Shop.Forms.Home". A qualified name with
            // no dot gives LastIndexOf -1, so the prefix is empty and the result is just "Home".
            string canonicalName = qualified.Length == 0 ? source.Name
                : qualified[..(qualified.LastIndexOf('.') + 1)] + source.Name;
            // Authored designer instances store their component identity as a
            // spelling. Update each layout whose generated code referenced the type.
            foreach (SourceFile layoutSource in Sources(candidate).Where(s => s.Layout is not null &&
                (owner is null || candidate.SharedCode.Contains(s) ||
                 owner.Sources.Any(o => o.Id == s.Id))))
            {
                cancellation.ThrowIfCancellationRequested();
                // A layout is touched only if one of the plan's generated-reference origins ends
                // with its prefixed source id.
                if (!plan.GeneratedReferences.Any(origin => origin.EndsWith(
                    "telsaren-source:" + layoutSource.Id, StringComparison.Ordinal))) continue;
                // The serializer is chosen by layout kind: web pages and containers, mobile pages,
                // or anything else as a control-type layout.
                bool updated = layoutSource.Kind is SourceKind.WebPage or SourceKind.WebContainer
                    ? WebLayoutSerializer.TryRenameInstanceClass(layoutSource.Layout!,
                        qualified, canonicalName, out string? layout)
                    : layoutSource.Kind == SourceKind.MobilePage
                        ? MobileLayoutSerializer.TryRenameInstanceClass(layoutSource.Layout!,
                            qualified, canonicalName, out layout)
                        : LayoutSerializer.TryRenameControlType(layoutSource.Layout!,
                            qualified, canonicalName, out layout);
                // If no instance stores the qualified spelling, this retries with the short names.
                // For example, qualified "Shop.Main" against original "Main" retries "Main" to the
                // new name. The retry is skipped when both spellings are identical.
                if (!updated && !qualified.Equals(original.Name, StringComparison.Ordinal))
                {
                    updated = layoutSource.Kind is SourceKind.WebPage or SourceKind.WebContainer
                        ? WebLayoutSerializer.TryRenameInstanceClass(layoutSource.Layout!,
                            original.Name, source.Name, out layout)
                        : layoutSource.Kind == SourceKind.MobilePage
                            ? MobileLayoutSerializer.TryRenameInstanceClass(layoutSource.Layout!,
                                original.Name, source.Name, out layout)
                            : LayoutSerializer.TryRenameControlType(layoutSource.Layout!,
                                original.Name, source.Name, out layout);
                }
                if (updated) layoutSource.Layout = layout;
            }
        }
        // The contexts are rebuilt from the edited candidate. A different count means the pairing
        // by index below cannot be trusted.
        IReadOnlyList<RenameAnalysisContext> regenerated = CreateContexts(candidate, cancellation);
        if (contexts.Count != regenerated.Count)
            return RenameWorkspaceResult.Reject("The compilation contexts changed during rename preparation.");
        // The set covers sources whose code, layout, name or parent module changed, plus every
        // file the plan edits and the source that started the rename. It decides which contexts
        // need checking.
        HashSet<string> editedFiles = sources.Values.Where(s =>
            s.Code != originals[s.Id].Code || s.Layout != originals[s.Id].Layout ||
            s.Name != originals[s.Id].Name || s.ParentModule != originals[s.Id].ParentModule)
            .Select(s => "telsaren-source:" + s.Id)
            .Concat(plan.Edits.Select(e => e.File))
            .Append("telsaren-source:" + sourceId)
            .ToHashSet(StringComparer.Ordinal);
        // This loop assumes contexts[i] and regenerated[i] describe the same compilation, because
        // both lists come from CreateContexts.
        for (int i = 0; i < contexts.Count; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            // A context only needs validation when an edited source is in its
            // closure.
            if (!editedFiles.Any(file => contexts[i].AuthoredSources.ContainsKey(file))) continue;
            // Both sides are analysed. The before side must still produce a programme, and the
            // after side must also have no errors.
            var before = contexts[i].Analyze(null, null, cancellation);
            var after = regenerated[i].Analyze(null, null, cancellation);
            if (before.Programme is null || after.Programme is null || after.Errors.Count > 0)
                return RenameWorkspaceResult.Reject("The renamed source or regenerated designer code does not compile in every affected context.");
            // The comparison uses reference indexes from both programmes and the plan's edits. A
            // rename must change only the intended references and leave every other binding the
            // same.
            if (!SemanticWorkspaceBindingComparer.PreservesBindings(
                contexts[i], SemanticReferenceIndex.Create(before.Programme, cancellation),
                regenerated[i], SemanticReferenceIndex.Create(after.Programme, cancellation),
                plan.Edits))
                return RenameWorkspaceResult.Reject("Regenerating the project would change an existing binding. No changes were applied.");
        }
        // The after state is marked dirty. The filter compares every other captured field,
        // including ParentModuleId and Inspector metadata, so untouched sources are dropped. Each
        // source also carries the plan edits addressed to its own file.
        var sourceChanges = sources.Values.Select(source =>
        {
            SourceFile original = originals[source.Id];
            SourceAuthoredState beforeState = original.CaptureAuthoredState();
            SourceAuthoredState afterState = source.CaptureAuthoredState();
            afterState = afterState with { IsDirty = true };
            return new RenameSourceCandidate(source.Id, beforeState, afterState,
                plan.Edits.Where(e => e.File == $"telsaren-source:{source.Id}")
                    .ToImmutableArray());
        }).Where(change => change.Before.Name != change.After.Name ||
            change.Before.Code != change.After.Code ||
            change.Before.Layout != change.After.Layout ||
            change.Before.ParentModule != change.After.ParentModule ||
            change.Before.ParentModuleId != change.After.ParentModuleId ||
            change.Before.InspectorBehaviourJson != change.After.InspectorBehaviourJson)
        .ToImmutableArray();
        // Each candidate project is paired with its snapshot project by id. Only projects whose
        // window, web page or request handler selection changed are kept.
        var settingsChanges = candidate.Projects.Select(project =>
        {
            BuildSettings before = snapshot.Solution.Projects.Single(p => p.Id == project.Id).BuildSettings;
            BuildSettings after = project.BuildSettings;
            return new RenameSettingsCandidate(project.Id, before.DefaultWindow,
                after.DefaultWindow, before.DefaultWebPage, after.DefaultWebPage,
                before.WebRequestHandler, after.WebRequestHandler);
        }).Where(s => s.BeforeWindow != s.AfterWindow || s.BeforePage != s.AfterPage ||
            s.BeforeHandler != s.AfterHandler).ToImmutableArray();
        var preview = new List<string>();
        foreach (RenameSourceCandidate change in sourceChanges)
        {
            SourceFile before = originals[change.Id];
            // Preview lines are labelled with the owning project, or "Shared" for shared code,
            // plus the source's original name.
            string owner = snapshot.Solution.Projects.FirstOrDefault(p =>
                p.Sources.Any(s => s.Id == before.Id))?.Name ?? "Shared";
            string prefix = owner + " / " + before.Name;
            if (change.Before.Name != change.After.Name)
                preview.Add($"{prefix}: source name → {change.After.Name}");
            if (change.Before.InspectorBehaviourJson != change.After.InspectorBehaviourJson)
                preview.Add($"{prefix}: Inspector Behaviour property name");
            if (change.Before.Layout != change.After.Layout)
                preview.Add($"{prefix}: designer names and bindings");
            // Member ranges come from the pre-rename code, matching the offsets in the plan's
            // edits.
            List<MemberInfo> members = new SourceMemberParser().Parse(change.Before.Code)?.Members ?? [];
            // This holds the offset at which each line starts: 0, then one past every newline.
            List<int> lines = [0];
            for (int i = 0; i < change.Before.Code.Length; i++) if (change.Before.Code[i] == '\n') lines.Add(i + 1);
            foreach (var grouped in change.Edits.GroupBy(edit =>
            {
                int index = lines.BinarySearch(edit.StartOffset);
                int line = (index < 0 ? ~index - 1 : index) + 1;
                // Edits inside a method are grouped under its trimmed opener text, and those in
                // other members under the member name. Edits outside every member are grouped as
                // "declaration".
                MemberInfo? member = members.FirstOrDefault(m => m.OpenerLine <= line && line <= m.CloserLine);
                return member is MethodMemberInfo method ? method.OpenerText.Trim() :
                    member?.Name ?? "declaration";
            }))
                preview.Add($"{prefix} / {grouped.Key}: {grouped.Count()} identifier edit{(grouped.Count() == 1 ? "" : "s")}");
        }
        foreach (var setting in settingsChanges)
            preview.Add($"{snapshot.Solution.Projects.Single(p => p.Id == setting.ProjectId).Name}: startup selection");
        // Origins without the prefix, or whose id is not in the snapshot, add no line.
        foreach (string origin in plan.GeneratedReferences)
        {
            int separator = origin.IndexOf("telsaren-source:", StringComparison.Ordinal);
            if (separator >= 0 && originals.TryGetValue(origin[(separator + "telsaren-source:".Length)..], out SourceFile? owner))
                preview.Add(owner.Name + ": regenerate designer declarations and event wiring");
        }
        preview.Add("Checked in every affected project's Debug, Release and Test profile.");
        return new RenameWorkspaceResult(new RenameWorkspaceCandidate(plan, sourceChanges, settingsChanges) { Preview = [.. preview] }, "");
    }
    /// <summary>
    /// Rewrites owner names that equal the old window name, ignoring case. For menu bars this
    /// applies only to window-owned handlers. For toolbars it applies to every top-level and item
    /// handler, and to window-owned menu handlers. A layout is reserialized only when at least one
    /// owner changed.
    /// </summary>
    private static void RenameHandlerOwners(IEnumerable<SourceFile> sources, string before, string after)
    {
        foreach (SourceFile source in sources.Where(s => s.Layout is not null))
        {
            if (source.Kind == SourceKind.MenuBar)
            {
                MenuBarDocument document = MenuBarSerializer.Deserialize(source.Layout!, source.Name);
                MenuHandlerBinding[] bindings = document.GetNodeHandlers().Select(pair => pair.Handler)
                    .Where(h => h.OwnerKind == MenuHandlerOwnerKind.Window &&
                        h.OwnerName.Equals(before, StringComparison.OrdinalIgnoreCase)).ToArray();
                foreach (MenuHandlerBinding binding in bindings) binding.OwnerName = after;
                if (bindings.Length > 0) source.Layout = MenuBarSerializer.Serialize(document);
            }
            else if (source.Kind == SourceKind.Toolbar)
            {
                var document = ToolbarSerializer.Deserialize(source.Layout!, source.Name);
                bool changed = false;
                foreach (var handler in document.Handlers.Concat(
                    document.Items.SelectMany(i => i.Handlers)))
                    if (handler.OwnerName.Equals(before, StringComparison.OrdinalIgnoreCase))
                    { handler.OwnerName = after; changed = true; }
                foreach (var (_, _, handler, _) in document.GetMenuHandlers())
                    if (handler.OwnerKind == MenuHandlerOwnerKind.Window && handler.OwnerName.Equals(before, StringComparison.OrdinalIgnoreCase))
                    { handler.OwnerName = after; changed = true; }
                if (changed) source.Layout = ToolbarSerializer.Serialize(document);
            }
        }
    }
    /// <summary>
    /// Shared code comes first, followed by each project's sources in project order. Build relies
    /// on this to look sources up by id in either solution.
    /// </summary>
    internal static IEnumerable<SourceFile> Sources(TelsarenSolution solution) =>
        solution.SharedCode.Concat(solution.Projects.SelectMany(p => p.Sources));
}
