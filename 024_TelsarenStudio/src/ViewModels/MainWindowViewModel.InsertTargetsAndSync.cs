/*
 * Decides where new or pasted source items land in the navigator, moves navigator items through an
 * XML clipboard envelope, and copies debugger breakpoints, watchpoints and watches between this
 * view model and the solution. Target resolution starts from the selected navigator node, or from
 * the active project when nothing is selected, and yields an InsertTarget holding collection,
 * project, folder, parent module name and id, namespace and build scope. The Can... properties
 * combine a read-only check with whether a resolver returns a target. Load methods rebuild
 * view-model collections from a solution, and Sync methods clear the solution's lists and refill
 * them from view-model state.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.CompiledRuntime;
using Telsaren.DebugProtocol;
using Telsaren.Runtime.Abstractions;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Automation;
using Telsaren.VM;
using Exception = System.Exception;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// True when the item carries something plain code text cannot express: a designer kind, test
    /// scope, a namespace, notes, inspector behaviour, designer availability or default designer
    /// sizes. A plain Class in application scope with none of that metadata returns false.
    /// </summary>
    private static bool ShouldUseNavigatorClipboardEnvelope(SourceFile sourceFile) =>
        sourceFile.Kind is SourceKind.Window or SourceKind.Container or SourceKind.MenuBar or SourceKind.Toolbar or SourceKind.WebPage or SourceKind.MobilePage or SourceKind.NavigationBar or SourceKind.WebContainer ||
        sourceFile.BuildScope == SourceBuildScope.Test ||
        sourceFile.Namespace.Length > 0 ||
        sourceFile.Notes.Count > 0 ||
        sourceFile.InspectorBehaviour.Count > 0 ||
        sourceFile.AvailableInDesigner ||
        sourceFile.DesignerDefaultWidth != null ||
        sourceFile.DesignerDefaultHeight != null;

    /// <summary>
    /// Produces one unformatted line of the form TelsarenStudioNavigatorClipboard version="1"
    /// wrapping a SourceFile element with kind and name attributes, optional Code and Layout in
    /// CDATA, and an AuthoredState JSON snapshot. TryParseNavigatorClipboardText reads this exact
    /// shape back.
    /// </summary>
    private static string FormatNavigatorClipboardText(SourceFile sourceFile)
    {
        var sourceElement = new XElement("SourceFile",
            new XAttribute("kind", sourceFile.Kind.ToString()),
            new XAttribute("name", sourceFile.Name));
        // Application scope is left out, and the parser treats a missing buildScope attribute as a
        // null scope.
        if (sourceFile.BuildScope == SourceBuildScope.Test)
            sourceElement.Add(new XAttribute("buildScope", sourceFile.BuildScope.ToString()));
        if (!string.IsNullOrEmpty(sourceFile.Code))
            sourceElement.Add(new XElement("Code", new XCData(sourceFile.Code)));
        if (!string.IsNullOrEmpty(sourceFile.Layout))
            sourceElement.Add(new XElement("Layout", new XCData(sourceFile.Layout)));
        // The snapshot is captured under the item's own name because the parser rejects an
        // envelope whose snapshot Kind or Name differs from the SourceFile attributes.
        sourceElement.Add(new XElement(
            "AuthoredState",
            JsonSerializer.Serialize(NavigatorSourceSnapshot.Capture(sourceFile, "", "", sourceFile.Name))));
        return new XElement("TelsarenStudioNavigatorClipboard",
            new XAttribute("version", "1"),
            sourceElement).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Returns false for anything it cannot accept rather than throwing; every exception raised
    /// while parsing or validating is swallowed by the catch below.
    /// </summary>
    private static bool TryParseNavigatorClipboardText(string clipboardText, out ClipboardSourceDefinition clipboardSource)
    {
        clipboardSource = default;
        // Cheap early reject, so ordinary pasted code is never handed to the XML parser.
        if (!clipboardText.TrimStart().StartsWith("<", StringComparison.Ordinal))
            return false;

        try
        {
            // PreserveWhitespace keeps the indentation and blank lines of the code and layout text
            // exactly as copied.
            var envelope = XElement.Parse(clipboardText, LoadOptions.PreserveWhitespace);
            if (!envelope.Name.LocalName.Equals("TelsarenStudioNavigatorClipboard", StringComparison.Ordinal))
                return false;

            var sourceElement = envelope.Element("SourceFile");
            if (sourceElement == null)
                return false;
            // Kind is parsed case-insensitively; a missing kind attribute gives null, which
            // TryParse rejects.
            if (!Enum.TryParse<SourceKind>(sourceElement.Attribute("kind")?.Value, true, out var originalKind))
                return false;

            var code = sourceElement.Element("Code")?.Value ?? "";
            var layout = sourceElement.Element("Layout")?.Value;
            var requestedName = sourceElement.Attribute("name")?.Value.Trim() ?? "";
            var buildScopeValue = sourceElement.Attribute("buildScope")?.Value;
            SourceBuildScope? originalBuildScope = null;
            // A blank buildScope leaves the scope null. An unknown value, or Test on a kind that
            // cannot be test-scoped, rejects the whole envelope instead of falling back.
            if (!string.IsNullOrWhiteSpace(buildScopeValue))
            {
                if (!Enum.TryParse<SourceBuildScope>(buildScopeValue.Trim(), true, out var parsedBuildScope))
                    return false;
                if (parsedBuildScope == SourceBuildScope.Test &&
                    !SourceFile.SupportsTestScope(originalKind))
                    return false;
                originalBuildScope = parsedBuildScope;
            }
            // With no name attribute, the name comes from the type declared in the code; if the
            // code cannot be parsed, the paste is refused.
            if (string.IsNullOrWhiteSpace(requestedName))
            {
                var parsed = new SourceMemberParser().Parse(code);
                if (parsed == null)
                    return false;
                requestedName = parsed.TypeName;
            }
            // MenuBar and Toolbar are the only kinds allowed to arrive with empty code.
            if (string.IsNullOrWhiteSpace(code) &&
                originalKind is not SourceKind.MenuBar and not SourceKind.Toolbar)
                return false;

            // AuthoredState is optional. When present, it must deserialize and agree with the kind
            // and with the name, including a name derived from the code above.
            var authoredState = sourceElement.Element("AuthoredState")?.Value;
            NavigatorSourceSnapshot? snapshot = null;
            if (authoredState != null)
            {
                snapshot = JsonSerializer.Deserialize<NavigatorSourceSnapshot>(authoredState);
                if (snapshot == null ||
                    snapshot.Kind != originalKind ||
                    snapshot.Name != requestedName)
                {
                    return false;
                }

                // The transfer snapshot is built only so that Validate can run on it and is then
                // dropped; if Validate throws, the catch turns that into a false result.
                new NavigatorTransferSnapshot(
                    requestedName,
                    false,
                    ImmutableArray.Create(snapshot.Id),
                    ImmutableArray<string>.Empty,
                    ImmutableArray.Create(snapshot)).Validate();
            }

            // Layout stays null when the envelope had no Layout element.
            clipboardSource = new ClipboardSourceDefinition(originalKind, requestedName, code, layout, originalBuildScope, snapshot);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares the parsed type keyword case-insensitively. For example, "Module" maps to Module
    /// and "interface" to Interface, while a keyword not handled here, such as "Structure", returns
    /// null.
    /// </summary>
    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    private static SourceKind? InferClipboardSourceKind(ParsedSourceFile parsed)
    {
        if (parsed.TypeKeyword.Equals("Class", StringComparison.OrdinalIgnoreCase))
        {
            // The class form is disambiguated by what it inherits: MobilePage,
            // Window and ContainerControl map to their own kinds. Anything else
            // stays a plain Class.
            if (parsed.InheritsClause?.Equals("MobilePage", StringComparison.OrdinalIgnoreCase) == true)
                return SourceKind.MobilePage;
            if (parsed.InheritsClause?.Equals("Window", StringComparison.OrdinalIgnoreCase) == true)
                return SourceKind.Window;
            if (parsed.InheritsClause?.Equals("ContainerControl", StringComparison.OrdinalIgnoreCase) == true)
                return SourceKind.Container;
            return SourceKind.Class;
        }

        return parsed.TypeKeyword.ToLowerInvariant() switch
        {
            "module" => SourceKind.Module,
            "interface" => SourceKind.Interface,
            "enum" => SourceKind.Enum,
            _ => null
        };
    }

    /// <summary>
    /// Supplies starting layout markup for kinds that have a designer and null for code-only kinds.
    /// For example, a Window named Main gets an 800 by 600 layout titled Main.
    /// </summary>
    private static string? CreateDefaultNavigatorClipboardLayout(SourceKind kind, string name) => kind switch
    {
        SourceKind.Window =>
            $"<Window width=\"800\" height=\"600\" title=\"{name}\" />",
        SourceKind.Container =>
            "<Container width=\"300\" height=\"200\" />",
        SourceKind.MenuBar =>
            $"<MenuBar name=\"{name}\" />",
        SourceKind.Toolbar =>
            $"<Toolbar name=\"{name}\" />",
        SourceKind.WebPage =>
            WebPageLayoutFactory.CreateEmpty(name),
        SourceKind.WebContainer =>
            WebContainerDefinition.CreateLayout(),
        SourceKind.NavigationBar =>
            WebNavigationDefinition.CreateLayout(name),
        _ => null
    };

    /// <summary>
    /// Mobile pages and the three web kinds use their own resolvers. Other kinds use the general
    /// resolver, with a redirect away from module leaves and a final desktop check for desktop-only
    /// kinds.
    /// </summary>
    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    private InsertTarget? GetNavigatorPasteTarget(SourceKind pastedKind)
    {
        if (CurrentSolution == null)
            return null;

        var selectedNode = SelectedNavigatorNode;
        if (pastedKind == SourceKind.MobilePage)
            return GetMobilePageInsertTarget(selectedNode);
        if (pastedKind == SourceKind.WebPage || pastedKind == SourceKind.WebContainer || pastedKind == SourceKind.NavigationBar)
            return GetWebPageInsertTarget(selectedNode);
        // In a Worker project with nothing selected, only code-only kinds can be pasted.
        if (selectedNode == null && ActiveProject?.Type == ProjectType.Worker && pastedKind is not (SourceKind.Class or SourceKind.Module or SourceKind.Interface or SourceKind.Enum))
            return null;

        var target = GetInsertTarget(selectedNode);
        if (target == null)
            return null;

        // Selecting a Module leaf normally makes the general target nest the new item under that
        // module. For kinds not in this list, the target is rebuilt in the module's folder with
        // blank parent name and id, so the pasted item becomes a sibling that keeps the module's
        // namespace and build scope.
        if (pastedKind is not (SourceKind.Class or SourceKind.Module or SourceKind.Interface or SourceKind.Enum or SourceKind.Container) &&
            selectedNode is { NodeKind: NavigatorNodeKind.SourceFileLeaf, SourceFile.Kind: SourceKind.Module } &&
            selectedNode.SourceFile is { } selectedSource)
        {
            target = new InsertTarget(
                target.Value.Collection,
                target.Value.Project,
                selectedSource.Folder,
                "",
                "",
                GetInheritedNamespace(selectedSource),
                selectedSource.BuildScope);
        }
        // The `is` pattern binds tighter than `&&`, so the desktop check applies only to Window,
        // Container, MenuBar and Toolbar.
        if (pastedKind is SourceKind.Window or SourceKind.Container or SourceKind.MenuBar or SourceKind.Toolbar && !CanInsertDesktopSourceAt(target.Value))
            return null;

        return target;
    }

    private InsertTarget? GetInsertTarget() => GetInsertTarget(SelectedNavigatorNode);

    /// <summary>
    /// Maps the selected node to a target. The InsertTarget arguments in order are collection,
    /// project, folder, parent module name, parent module id, namespace and build scope.
    /// </summary>
    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    private InsertTarget? GetInsertTarget(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution == null)
            return null;

        if (node != null)
        {
            switch (node.NodeKind)
            {
                case NavigatorNodeKind.SharedCodeFolder:
                    // The shared-code root has no project and always uses Application scope.
                    return new InsertTarget(CurrentSolution.SharedCode, null, "", "", "", "", SourceBuildScope.Application);
                case NavigatorNodeKind.Folder:
                    if (node.Project == null)
                        return new InsertTarget(CurrentSolution.SharedCode, null, node.FolderPath, "", "", "", SourceBuildScope.Application);
                    return new InsertTarget(node.Project.Sources, node.Project, node.FolderPath, "", "", "", node.BuildScope);
                // A Module leaf becomes the parent of the new item through its name and id. Any
                // other leaf yields a sibling in the same folder that inherits its namespace.
                case NavigatorNodeKind.SourceFileLeaf:
                    if (node.Project == null && node.SourceFile?.Kind == SourceKind.Module)
                    {
                        var selectedSourceFile = node.SourceFile;
                        return new InsertTarget(CurrentSolution.SharedCode, null, selectedSourceFile.Folder,
                            selectedSourceFile.Name, selectedSourceFile.Id, "", SourceBuildScope.Application);
                    }
                    if (node.Project == null)
                        return new InsertTarget(CurrentSolution.SharedCode, null, node.SourceFile?.Folder ?? "",
                            "", "", GetInheritedNamespace(node.SourceFile), SourceBuildScope.Application);
                    if (node.SourceFile?.Kind == SourceKind.Module)
                    {
                        var selectedSourceFile = node.SourceFile;
                        return new InsertTarget(node.Project.Sources, node.Project, selectedSourceFile.Folder,
                            selectedSourceFile.Name, selectedSourceFile.Id, "", selectedSourceFile.BuildScope);
                    }

                    return new InsertTarget(node.Project.Sources, node.Project, node.SourceFile?.Folder ?? "",
                        "", "", GetInheritedNamespace(node.SourceFile), node.SourceFile?.BuildScope ?? SourceBuildScope.Application);
                // A project folder node without a project falls back to the active project's root.
                case NavigatorNodeKind.ProjectFolder:
                    return node.Project == null
                        ? ActiveProject == null ? null : new InsertTarget(ActiveProject.Sources, ActiveProject, "")
                        : new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Application);
                // The tests root differs from the project folder only in giving Test scope.
                case NavigatorNodeKind.TestsRoot:
                    return node.Project == null
                        ? ActiveProject == null ? null : new InsertTarget(ActiveProject.Sources, ActiveProject, "")
                        : new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Test);
                default:
                    return ActiveProject == null ? null : new InsertTarget(ActiveProject.Sources, ActiveProject, "");
            }
        }

        // With nothing selected, new items go to the root of the active project.
        return ActiveProject == null ? null : new InsertTarget(ActiveProject.Sources, ActiveProject, "");
    }

    private InsertTarget? GetEnumerationSourceInsertTarget() => GetEnumerationSourceInsertTarget(SelectedNavigatorNode);

    /// <summary>
    /// Stricter than GetInsertTarget: only folder-like nodes qualify. Source file leaves and any
    /// other node kind return null, so an enumeration cannot be added while a file is selected.
    /// </summary>
    private InsertTarget? GetEnumerationSourceInsertTarget(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution == null)
            return null;

        if (node != null)
        {
            switch (node.NodeKind)
            {
                case NavigatorNodeKind.SharedCodeFolder:
                    return new InsertTarget(CurrentSolution.SharedCode, null, "", "", "", "", SourceBuildScope.Application);
                case NavigatorNodeKind.ProjectFolder:
                    return node.Project == null
                        ? null
                        : new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Application);
                case NavigatorNodeKind.TestsRoot:
                    return node.Project == null
                        ? null
                        : new InsertTarget(node.Project.Sources, node.Project, "", "", "", "", SourceBuildScope.Test);
                case NavigatorNodeKind.Folder:
                    if (node.Project == null)
                        return new InsertTarget(CurrentSolution.SharedCode, null, node.FolderPath, "", "", "", SourceBuildScope.Application);
                    return node.Project == null
                        ? null
                        : new InsertTarget(node.Project.Sources, node.Project, node.FolderPath, "", "", "", node.BuildScope);
                default:
                    return null;
            }
        }

        return ActiveProject == null ? null : new InsertTarget(ActiveProject.Sources, ActiveProject, "");
    }

    internal bool CanAddEnumerationSourceAt(NavigatorNodeViewModel? node) =>
        !IsSolutionReadOnly && GetEnumerationSourceInsertTarget(node) != null;

    private InsertTarget? GetWebPageInsertTarget()
    {
        if (CurrentSolution == null)
            return null;

        return GetWebPageInsertTarget(SelectedNavigatorNode);
    }

    /// <summary>
    /// Web items go only into Web projects. Folders must be in application scope, and a selected
    /// leaf must be a non-module, application-scope file with no parent module. Any other selected
    /// node returns null instead of falling back, and only an empty selection falls back to the
    /// active project, if it is a Web project.
    /// </summary>
    [SuppressMessage("ReSharper", "CognitiveComplexity")]
    private InsertTarget? GetWebPageInsertTarget(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution == null)
            return null;

        if (node != null)
        {
            switch (node.NodeKind)
            {
                case NavigatorNodeKind.ProjectFolder:
                    if (node.Project?.Type == ProjectType.Web)
                        return new InsertTarget(node.Project.Sources, node.Project, "");
                    break;
                case NavigatorNodeKind.Folder:
                    if (node.Project?.Type == ProjectType.Web && node.BuildScope == SourceBuildScope.Application)
                        return new InsertTarget(node.Project.Sources, node.Project, node.FolderPath);
                    break;
                case NavigatorNodeKind.SourceFileLeaf:
                    if (node.Project?.Type == ProjectType.Web && node.SourceFile is { Kind: not SourceKind.Module, BuildScope: SourceBuildScope.Application } selectedSource &&
                        string.IsNullOrWhiteSpace(selectedSource.ParentModule) &&
                        string.IsNullOrWhiteSpace(selectedSource.ParentModuleId))
                    {
                        return new InsertTarget(node.Project.Sources, node.Project, selectedSource.Folder);
                    }
                    break;
            }
            return null;
        }

        return ActiveProject?.Type == ProjectType.Web
            ? new InsertTarget(ActiveProject.Sources, ActiveProject, "")
            : null;
    }

    /// <summary>
    /// Web pages and web request handlers share the same placement rule.
    /// </summary>
    internal bool CanAddWebPageAt(NavigatorNodeViewModel? node) => !IsSolutionReadOnly && GetWebPageInsertTarget(node) != null;

    public bool CanAddWebPage => !IsSolutionReadOnly && GetWebPageInsertTarget() != null;

    internal bool CanAddWebRequestHandlerAt(NavigatorNodeViewModel? node) => !IsSolutionReadOnly && GetWebPageInsertTarget(node) != null;

    public bool CanAddWebRequestHandler => !IsSolutionReadOnly && GetWebPageInsertTarget() != null;

    /// <summary>
    /// Test scope never accepts desktop items. Shared code accepts them only when the solution has
    /// at least one project and every project is Desktop. For example, one Desktop project plus one
    /// Web project rejects shared code.
    /// </summary>
    private bool CanInsertDesktopSourceAt(InsertTarget target)
    {
        if (target.BuildScope == SourceBuildScope.Test)
            return false;

        if (target.Project == null)
            return CurrentSolution is { Projects.Count: > 0 } &&
                CurrentSolution.Projects.All(static project => project.Type == ProjectType.Desktop);

        return target.Project.Type == ProjectType.Desktop;
    }

    private InsertTarget? GetDesktopSourceInsertTarget(NavigatorNodeViewModel? node)
    {
        var target = GetInsertTarget(node);
        return target != null && CanInsertDesktopSourceAt(target.Value) ? target : null;
    }

    private InsertTarget? GetDesktopSourceInsertTarget() => GetDesktopSourceInsertTarget(SelectedNavigatorNode);

    internal bool CanAddDesktopSourceAt(NavigatorNodeViewModel? node) => !IsSolutionReadOnly && GetDesktopSourceInsertTarget(node) != null;

    public bool CanAddDesktopSource => !IsSolutionReadOnly && GetDesktopSourceInsertTarget() != null;

    /// <summary>
    /// Only top-level files pass their namespace on; a file nested under a module, by id or by
    /// name, yields an empty namespace.
    /// </summary>
    private static string GetInheritedNamespace(SourceFile? sourceFile)
    {
        if (sourceFile == null || !string.IsNullOrWhiteSpace(sourceFile.ParentModuleId) || !string.IsNullOrWhiteSpace(sourceFile.ParentModule))
            return "";

        return sourceFile.Namespace;
    }

    /// <summary>
    /// Only code-only kinds carry namespace metadata.
    /// </summary>
    private static bool SupportsNamespaceMetadata(SourceKind kind) =>
        kind is SourceKind.Class or SourceKind.Module or SourceKind.Interface or SourceKind.Enum;

    public bool CanInsertItem => !IsSolutionReadOnly && GetInsertTarget() != null;
    /// <summary>
    /// Adding a unit test needs only some project, taken from the selection or from the active
    /// project.
    /// </summary>
    public bool CanAddUnitTest => !IsSolutionReadOnly && (SelectedNavigatorNode?.Project ?? ActiveProject) != null;
    public bool CanAddImageAssets => !IsSolutionReadOnly && GetImageAssetInsertTarget() != null;
    public bool CanAddProjectResources => !IsSolutionReadOnly && GetProjectResourceInsertTarget() != null;

    /// <summary>
    /// The solution's breakpoint map is cleared and rebuilt, keyed by absolute path. Files with no
    /// breakpoint lines are dropped, and each line map is copied into a new dictionary so later
    /// edits to _breakpoints do not show through.
    /// </summary>
    private void SyncBreakpointsToSolution()
    {
        if (CurrentSolution == null) return;
        CurrentSolution.Breakpoints.Clear();
        foreach (var (absolutePath, lines) in _breakpoints)
        {
            if (lines.Count > 0)
                CurrentSolution.Breakpoints[absolutePath] = new Dictionary<int, string>(lines);
        }
    }

    /// <summary>
    /// Handlers are detached before clearing so dropped entries no longer report changes. Specs
    /// missing an expression or an expected expression are skipped. A blank id gets a fresh
    /// 32-digit GUID, and a blank name falls back to the expression. markDirty is false because
    /// loading is not an edit, and state is announced once at the end.
    /// </summary>
    private void LoadWatchpointsFromSolution(TelsarenSolution solution)
    {
        foreach (var watchpoint in Watchpoints)
            watchpoint.PropertyChanged -= OnWatchpointEntryPropertyChanged;
        Watchpoints.Clear();

        foreach (var spec in solution.Watchpoints)
        {
            if (string.IsNullOrWhiteSpace(spec.Expression) || string.IsNullOrWhiteSpace(spec.ExpectedExpression))
                continue;

            var entry = new WatchpointEntry(
                string.IsNullOrWhiteSpace(spec.Id) ? Guid.NewGuid().ToString("N") : spec.Id,
                string.IsNullOrWhiteSpace(spec.Name) ? spec.Expression : spec.Name,
                spec.Expression,
                spec.ExpectedExpression,
                spec.IsEnabled);
            AddWatchpointEntry(entry, markDirty: false);
        }

        NotifyWatchpointStateChanged();
    }

    /// <summary>
    /// Rebuilt from scratch from the current entries, so the solution's list mirrors the view model
    /// exactly.
    /// </summary>
    private void SyncWatchpointsToSolution()
    {
        if (CurrentSolution == null) return;
        CurrentSolution.Watchpoints.Clear();
        foreach (var spec in CreateWatchpointSpecs())
            CurrentSolution.Watchpoints.Add(spec);
    }

    /// <summary>
    /// Ids are made unique with ordinal comparison. A blank or repeated id is replaced by new GUIDs
    /// until one is unused. For example, two specs with id "a" keep "a" on the first and give the
    /// second a generated id.
    /// </summary>
    private void LoadWatchesFromSolution(TelsarenSolution solution)
    {
        Watches.Clear();
        HashSet<string> identifiers = new(StringComparer.Ordinal);
        foreach (var spec in solution.Watches)
        {
            if (string.IsNullOrWhiteSpace(spec.Expression)) continue;
            var identifier = spec.Id;
            if (string.IsNullOrWhiteSpace(identifier) || !identifiers.Add(identifier))
            {
                do
                    identifier = Guid.NewGuid().ToString("N");
                while (!identifiers.Add(identifier));
            }

            Watches.Add(new WatchExpressionEntry(identifier, spec.Expression));
        }

        NotifyWatchStateChanged();
    }

    /// <summary>
    /// Watches with blank expressions are not saved.
    /// </summary>
    private void SyncWatchesToSolution()
    {
        if (CurrentSolution == null) return;
        CurrentSolution.Watches.Clear();
        foreach (var entry in Watches.Where(watch => !string.IsNullOrWhiteSpace(watch.Expression)))
            CurrentSolution.Watches.Add(new WatchExpressionSpec { Id = entry.Id, Expression = entry.Expression });
    }

    /// <summary>
    /// Flushes the buffered edits of every open item tab.
    /// </summary>
    private void FlushAllEdits()
    {
        // Only ItemTabViewModel tabs are flushed; other tab types are skipped.
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.FlushEdits();
    }

    /// <summary>
    /// Records a structural solution change made through automation and
    /// refreshes the dirty state.
    /// </summary>
    internal void MarkAutomationStructureChanged()
    {
        // The flag is set before UpdateDirtyState so that the recomputed state includes this
        // change.
        _structureDirty = true;
        UpdateDirtyState();
    }

    internal void PushUndoAction(IUndoAction action) => _undoManager.Push(action);

    /// <summary>
    /// Actions from one automation invocation coalesce under its id and undo description, so
    /// several changes undo as one step until EndAutomationUndoGroup closes that group.
    /// </summary>
    internal void PushAutomationUndoAction(IUndoAction action, AutomationInvocationContext invocation) =>
        _undoManager.PushCoalesced(action, invocation.InvocationId, invocation.UndoDescription);

    internal void EndAutomationUndoGroup(AutomationInvocationContext invocation) =>
        _undoManager.EndCoalescingGroup(invocation.InvocationId);

    internal string? NextGlobalUndoDescription => _undoManager.NextUndoDescription;
}
