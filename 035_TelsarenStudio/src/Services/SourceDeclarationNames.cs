/*
 * Renames source items so that each takes a name a caller asks for or the single root declaration
 * in its own text, and carries each rename to everything that refers to it. Prepare builds a plan
 * from before and after snapshots of authored state without changing any source. It checks each
 * new name against every scope that sees the source: shared code alone, and shared code plus each
 * project. The plan lists changed sources, build-setting changes, breakpoint key moves and
 * warnings, and Recover applies it. ReadRootName supplies declared names, while QualifiedName and
 * RenameLayout derive breakpoint keys and rewritten layout text.
 */
using Telsaren.Compiler;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.Services;

internal static partial class SourceDeclarationNames
{
    internal static IReadOnlyList<string> Recover(TelsarenSolution solution)
    {
        // An empty names map with recover set means each source's target is whatever its text
        // declares.
        var plan = Prepare(solution, new Dictionary<SourceFile, string>(), true);
        // All sources are staged, the settings applied and the breakpoints remapped before any
        // source is published, and publishing receives the state captured before the renames.
        foreach (var change in plan.Sources) change.Source.StageAuthoredState(change.After);
        foreach (var change in plan.Settings) change.After.Apply(change.Settings);
        RemapBreakpoints(solution.Breakpoints, plan.SourceKeys);
        foreach (var change in plan.Sources) change.Source.PublishAuthoredState(change.Before);
        return plan.Warnings;
    }

    /// <summary>
    /// Plans the renames without applying them: each source in names takes its given name and,
    /// when recover is set, every other source takes the name its text declares. A name already
    /// used by another source of the same scope is refused with a warning. Children, layouts,
    /// the projects' build settings and breakpoint keys follow each rename.
    /// </summary>
    internal static DeclarationNamePlan Prepare(TelsarenSolution solution, Dictionary<SourceFile, string> names, bool recover)
    {
        // The shared-only scope has no project, so shared sources are checked and remapped even
        // when the solution has no projects.
        var scopes = solution.Projects.Select(p => (Project: (TelsarenProject?)p, Visible: (IReadOnlyList<SourceFile>)solution.SharedCode.Concat(p.Sources).ToList()))
            .Prepend((Project: null, Visible: solution.SharedCode.ToList())).ToList();
        // Distinct is needed because shared sources appear in every scope.
        var all = scopes.SelectMany(s => s.Visible).Distinct().ToList();
        var before = all.ToDictionary(s => s, s => s.CaptureAuthoredState());
        // The copy starts equal to before, so sources that are never touched compare equal and are
        // left out of the plan.
        var after = new Dictionary<SourceFile, SourceAuthoredState>(before);
        var warnings = new List<string>();
        var renamed = new Dictionary<SourceFile, string>();
        foreach (var source in all)
        {
            // A given name wins over a recovered one; without recover, only sources listed in
            // names can change.
            var wanted = names.TryGetValue(source, out var given) ? given : recover ? ReadRootName(source.Kind, source.Code) : null;
            if (wanted is null || wanted == source.Name) continue;
            // The new name must be free in every scope that sees the source, among the names the
            // other sources keep or take.
            var taken = scopes.Where(s => s.Visible.Contains(source)).SelectMany(s => s.Visible).Where(other => other != source &&
                other.Namespace == source.Namespace && other.ParentModuleId == source.ParentModuleId && other.ParentModule.Equals(source.ParentModule, StringComparison.OrdinalIgnoreCase) &&
                (renamed.TryGetValue(other, out var next) ? next : (names.TryGetValue(other, out var nextGiven) ? nextGiven : (recover ? ReadRootName(other.Kind, other.Code) : null) ?? other.Name))
                    .Equals(wanted, StringComparison.OrdinalIgnoreCase)).ToArray();
            // Other sources count with the name they would take, so two sources that both declare
            // Main each find the other here, and both keep their names.
            if (taken.Length > 0)
            {
                warnings.Add($"'{source.Name}' declares '{wanted}', a name another item already uses; it keeps its name.");
                continue;
            }
            // Accepted names go into renamed so later sources are checked against them.
            renamed[source] = wanted;
            after[source] = after[source] with { Name = wanted };
        }

        var settings = new List<DeclarationSettingsChange>();
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (project, visible) in scopes)
        {
            // Old names map case-insensitively to new ones, and the layouts and build settings
            // below use this map.
            var map = renamed.Where(pair => visible.Contains(pair.Key)).ToDictionary(pair => before[pair.Key].Name, pair => pair.Value, StringComparer.OrdinalIgnoreCase);
            if (map.Count == 0) continue;
            foreach (var (source, name) in renamed.Where(pair => visible.Contains(pair.Key)))
            {
                // Children linked by name alone follow the renamed module.
                foreach (var child in visible.Where(c => c.ParentModuleId.Length == 0 && c.ParentModule.Equals(before[source].Name, StringComparison.OrdinalIgnoreCase)))
                    after[child] = after[child] with { ParentModule = name };
            }
            // Every visible layout is rewritten, not only those of renamed sources, because any
            // layout can name a renamed class; a shared source passes through once per scope,
            // starting each time from the previous result.
            foreach (var source in visible.Where(s => !string.IsNullOrEmpty(after[s].Layout)))
                after[source] = after[source] with { Layout = RenameLayout(source, after[source].Layout, map) };
            // Children re-parented above need new keys too, because their key starts with the
            // parent module's name.
            foreach (var source in visible.Where(s => renamed.ContainsKey(s) || after[s].ParentModule != before[s].ParentModule))
            {
                // Both keys use the same parent lookup and differ only in the names read from the
                // snapshot; for example, App.Tools.Grid becomes App.Tools.Table when Grid is
                // renamed Table.
                var oldKey = QualifiedName(source, before, visible);
                var newKey = QualifiedName(source, after, visible);
                if (oldKey != newKey) keys[oldKey] = newKey;
            }
            // The shared-only scope has no build settings to follow.
            if (project is null) continue;
            var current = DeclarationSettings.Capture(project.BuildSettings);
            // A Window, Page or Handler value that names a renamed item takes its new name; null
            // and other values pass through unchanged.
            string? Follow(string? value) => value is not null && map.TryGetValue(value, out var next) ? next : value;
            var changed = new DeclarationSettings(Follow(current.Window), Follow(current.Page), Follow(current.Handler));
            // A settings change is recorded only when at least one value differs.
            if (changed != current) settings.Add(new DeclarationSettingsChange(project.BuildSettings, current, changed));
        }

        // Only sources whose name, parent module or layout changed are part of the plan.
        var sources = all.Where(s => after[s] != before[s]).Select(s => new DeclarationSourceChange(s, before[s], after[s])).ToList();
        return new DeclarationNamePlan(sources, settings, warnings, keys);
    }

    internal static void RemapBreakpoints(
        Dictionary<string, Dictionary<int, string>> breakpoints,
        IReadOnlyDictionary<string, string> names)
    {
        // An entry moves only if its target key is free or is itself moving away; with A→B and B→A
        // both entries move, but with A→B where B keeps its name and has breakpoints, A stays.
        var moved = breakpoints.Where(pair => names.TryGetValue(pair.Key, out var next) && (!breakpoints.ContainsKey(next) || names.ContainsKey(next))).ToArray();
        // All moving entries are removed before any is reinserted, so a swap cannot overwrite an
        // entry that has not moved yet.
        foreach (var pair in moved) breakpoints.Remove(pair.Key);
        foreach (var pair in moved)
        {
            var next = names[pair.Key];
            // When two keys move to the same new key, the one inserted later only adds lines the
            // earlier one lacks.
            if (!breakpoints.TryGetValue(next, out var existing))
                breakpoints[next] = pair.Value;
            else
                foreach (var (line, text) in pair.Value) existing.TryAdd(line, text);
        }
    }

    // Recovery reads AUTHORED source text, not filesystem entries: declaration
    // names are the component identity in this product, so a renamed file's
    // class identity follows its own declaration.
    internal static string? ReadRootName(SourceKind kind, string code)
    {
        // Only these kinds can be recovered; any other kind, such as MenuBar or Toolbar, gets
        // null.
        var want = kind switch
        {
            SourceKind.Class or SourceKind.Window or SourceKind.Container or SourceKind.WebPage or SourceKind.NavigationBar or SourceKind.WebContainer => "Class",
            SourceKind.Module => "Module",
            SourceKind.Interface => "Interface",
            SourceKind.Enum => "Enum",
            _ => null
        };
        if (want is null) return null;
        var lexer = new Lexer(code, "declaration-name");
        var parser = new Parser(lexer.Tokenize());
        // Only top-level class, module, interface and enum declarations count, and other top-level
        // statements are ignored.
        var roots = parser.Parse().Where(s => s is ClassDeclaration or ModuleDeclaration or InterfaceDeclaration or EnumDeclaration).ToArray();
        // Any lex or parse error, or zero or several declarations, gives null, so the source keeps
        // its name.
        if (lexer.HasErrors || parser.HasErrors || roots.Length != 1) return null;
        var (pattern, name) = roots[0] switch
        {
            ClassDeclaration c => ("Class", c.Name.Lexeme),
            ModuleDeclaration m => ("Module", m.Name.Lexeme),
            InterfaceDeclaration i => ("Interface", i.Name.Lexeme),
            EnumDeclaration e => ("Enum", e.Name.Lexeme),
            _ => ("", "")
        };
        // A Module source whose only declaration is a Class returns null, as does a name the
        // file-name rules reject.
        return pattern == want && SourceFileNameRules.IsValidSourceItemName(name) ? name : null;
    }

    private static string QualifiedName(
        SourceFile source,
        IReadOnlyDictionary<SourceFile, SourceAuthoredState> states,
        IReadOnlyList<SourceFile> visible,
        HashSet<SourceFile>? visited = null)
    {
        visited ??= [];
        // A source reached twice through a parent cycle ends the chain with its bare name.
        if (!visited.Add(source)) return states[source].Name;
        // The parent is found from the sources' current fields, by id when set and otherwise by
        // name, so both snapshots resolve the same parent.
        var parent = visible.FirstOrDefault(s => s.Kind == SourceKind.Module &&
            (source.ParentModuleId.Length > 0 ? s.Id == source.ParentModuleId : s.Name.Equals(source.ParentModule, StringComparison.OrdinalIgnoreCase)));
        var prefix = parent is null ? source.Namespace : QualifiedName(parent, states, visible, visited);
        // For example, class Grid in module Tools in namespace App gives App.Tools.Grid; with no
        // parent and an empty namespace, the result is just Grid.
        return prefix.Length == 0 ? states[source].Name : $"{prefix}.{states[source].Name}";
    }

    private static string RenameLayout(SourceFile source, string layout, IReadOnlyDictionary<string, string> names)
    {
        // Each old name first becomes a unique token and only then its new name; otherwise the
        // swap A→B, B→A would rewrite A to B and then every B, old and new, back to A.
        var converged = names.Select(pair => (old: pair.Key, next: pair.Value, token: "TelsarenDeclaration" + Guid.NewGuid().ToString("N"))).ToArray();
        string Rename(string xml, string oldName, string newName)
        {
            if (source.Kind is SourceKind.Window or SourceKind.Container)
                return LayoutSerializer.TryRenameControlType(xml, oldName, newName, out var updated) ? updated : xml;
            if (source.Kind is SourceKind.WebPage or SourceKind.WebContainer)
                return WebLayoutSerializer.TryRenameInstanceClass(xml, oldName, newName, out var updated) ? updated : xml;
            if (source.Kind == SourceKind.MenuBar)
            {
                var document = MenuBarSerializer.Deserialize(xml, source.Name);
                var bindings = document.GetNodeHandlers().Select(p => p.Handler).Where(h => h.OwnerKind == MenuHandlerOwnerKind.ClassMethod && h.OwnerName.Equals(oldName, StringComparison.OrdinalIgnoreCase)).ToArray();
                foreach (var binding in bindings) binding.OwnerName = newName;
                // The original text comes back when no binding matched, so the menu is not
                // serialized again.
                return bindings.Length == 0 ? xml : MenuBarSerializer.Serialize(document);
            }
            if (source.Kind == SourceKind.Toolbar)
            {
                var document = ToolbarSerializer.Deserialize(xml, source.Name);
                var changed = false;
                foreach (var binding in document.Handlers.Concat(document.Items.SelectMany(i => i.Handlers)))
                    if (binding.OwnerName.Equals(oldName, StringComparison.OrdinalIgnoreCase)) { binding.OwnerName = newName; changed = true; }
                // Toolbar and item handlers above match any owner kind, while menu handlers match
                // only class methods.
                foreach (var (_, _, handler, _) in document.GetMenuHandlers())
                    if (handler.OwnerKind == MenuHandlerOwnerKind.ClassMethod && handler.OwnerName.Equals(oldName, StringComparison.OrdinalIgnoreCase)) { handler.OwnerName = newName; changed = true; }
                return changed ? ToolbarSerializer.Serialize(document) : xml;
            }
            // Layouts of other kinds are returned unchanged.
            return xml;
        }
        foreach (var item in converged) layout = Rename(layout, item.old, item.token);
        foreach (var item in converged) layout = Rename(layout, item.token, item.next);
        return layout;
    }
}
