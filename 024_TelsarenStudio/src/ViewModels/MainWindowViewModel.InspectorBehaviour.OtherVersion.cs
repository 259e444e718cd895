/*
 * Gathers the type lists that designer pickers and panels offer, and drives the dialog that edits
 * how a class appears in the inspector and designer. The pickers cover superclasses, project
 * controls, compatible control types, components, events and inspector properties. Most lookups
 * build a ProjectControlTypeIndex from the tab's project plus the solution's shared code. They
 * then walk its inheritance map until they reach a built-in control type, using a visited set so
 * that cycles end the walk. Behaviour edits clone the stored list, await the dialog, normalise and
 * compare the result, then apply it and push an undo action unless an undo or redo is being
 * replayed. The inspector callbacks at the end keep navigator nodes, tab headers, dirty flags and
 * open designer libraries in step after a rename or a metadata change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.Profiler;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Returns an empty list when there is no solution, no source file in the inspector, or no
    /// project resolves for that file; otherwise SuperclassPickerOptions.Collect builds the
    /// choices.
    /// </summary>
    private List<string> CollectAvailableSuperclasses()
    {
        if (CurrentSolution == null) return [];

        var sourceFile = Inspector.CurrentSourceFile;
        if (sourceFile == null) return [];

        var project = ResolveEditorLanguageProject(sourceFile);
        if (project == null) return [];

        return SuperclassPickerOptions.Collect(
            CurrentSolution,
            project,
            sourceFile);
    }

    private void OnInspectorSuperclassEditCommitted(string oldValue, string newValue)
    {
        // While the undo manager replays an action, the replayed change raises this callback
        // again; pushing it then would record the replay as a new action.
        if (_undoManager.IsUndoRedoInProgress)
            return;

        _undoManager.Push(new ChangeSuperclassAction(Inspector, oldValue, newValue));
    }

    /// <summary>
    /// Pairs each type in the inheritance map with the built-in control its chain reaches, skipping
    /// types the tab reports as recursive designer containers. The result is sorted by key,
    /// ignoring case.
    /// </summary>
    private List<(string Key, string Base)> CollectProjectControls(ItemTabViewModel tab)
    {
        var result = new List<(string Key, string Base)>();
        if (CurrentSolution == null) return result;

        var typeIndex = CreateProjectControlTypeIndex(tab.Project);
        var inheritanceMap = typeIndex.Inheritance;
        var designerContainerTypes = tab.GetRecursiveDesignerContainerTypes(typeIndex);

        foreach (var (key, _) in inheritanceMap)
        {
            if (designerContainerTypes.Contains(key))
                continue;

            // Types whose chain never reaches a built-in control resolve to null and are left out.
            var baseType = ResolveBaseControlType(key, inheritanceMap);
            if (baseType != null)
                result.Add((key, baseType));
        }

        result.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    /// <summary>
    /// Builds the choices for changing a placed control's type: the built-in base itself, then
    /// project types with the same built-in base that can be created, plus the control's current
    /// type.
    /// </summary>
    private IReadOnlyList<DesignerControlTypeOption> CollectCompatibleDesignerControlTypes(
        ItemTabViewModel tab,
        DesignerControlViewModel control)
    {
        // An unknown base or a non-visual base produces no choices at all.
        var baseControlType = DesignerControlViewModel.CanonicaliseBuiltInControlType(control.BaseControlType);
        if (CurrentSolution == null ||
            baseControlType == null ||
            DesignerControlViewModel.IsNonVisualControlType(baseControlType))
        {
            return [];
        }

        var typeIndex = CreateProjectControlTypeIndex(tab.Project);
        var sources = typeIndex.Sources;
        var inheritanceMap = typeIndex.Inheritance;
        // The recursive container set is computed only for a ContainerControl base; for any other
        // base the set is empty, so the Contains check below never skips anything.
        var excludedContainerTypes = baseControlType == "ContainerControl"
            ? tab.GetRecursiveDesignerContainerTypes(typeIndex)
            : [];
        var options = new List<DesignerControlTypeOption>
        {
            new(baseControlType, baseControlType, IsBuiltIn: true)
        };

        foreach (var (typeName, file) in sources)
        {
            if (excludedContainerTypes.Contains(typeName))
                continue;

            var candidateBase = ResolveBaseControlType(typeName, inheritanceMap);
            if (string.Equals(candidateBase, baseControlType, StringComparison.OrdinalIgnoreCase) &&
                CanInstantiateDesignerControlType(file))
            {
                options.Add(new DesignerControlTypeOption(typeName, baseControlType));
            }
        }

        // The current type is kept even when it failed the checks above, so the picker can still
        // show what the control is.
        if (!options.Any(option => option.TypeName.Equals(control.ControlType, StringComparison.OrdinalIgnoreCase)))
            options.Add(new DesignerControlTypeOption(control.ControlType, baseControlType));

        // DistinctBy keeps the first entry for each case-insensitive name, so the built-in entry
        // added first wins over a project source with the same name. Sorting IsBuiltIn descending
        // puts true first, and the rest follow alphabetically.
        return options
            .DistinctBy(option => option.TypeName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(option => option.IsBuiltIn)
            .ThenBy(option => option.TypeName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A type qualifies only if its code parses, it declares no type parameters, it is not
    /// abstract, and it has an accessible parameterless constructor. The constructor check parses
    /// the file a second time.
    /// </summary>
    private static bool CanInstantiateDesignerControlType(SourceFile file)
    {
        var parser = new SourceMemberParser();
        var parsed = parser.Parse(file.Code);
        return parsed != null &&
               string.IsNullOrWhiteSpace(parsed.TypeParameters) &&
               !SourceMemberParser.IsTypeAbstract(parsed.TypeDeclarationLine) &&
               HasPublicParameterlessConstructor(file);
    }

    /// <summary>
    /// Collects design-time component candidates for the component panel:
    /// all Class sources in SharedCode and the current project that are
    /// available in the designer, sorted alphabetically.
    /// </summary>
    internal List<string> CollectProjectComponents(ItemTabViewModel tab)
    {
        var result = new List<string>();
        if (CurrentSolution == null) return result;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Filters and de-duplicates by file name, ignoring case. Shared code is added first, so a
        // project source with the same name as a shared one is dropped.
        void AddCandidate(SourceFile file)
        {
            if (!file.AvailableInDesigner || !ShouldShowAvailableInDesigner(file) || !seen.Add(file.Name))
                return;

            result.Add(file.Name);
        }

        foreach (var file in CurrentSolution.SharedCode)
            AddCandidate(file);

        // The project is matched by reference; if the tab's project is not in the current
        // solution, only shared code is listed.
        var currentProject = CurrentSolution.Projects.FirstOrDefault(p => ReferenceEquals(p, tab.Project));
        if (currentProject != null)
        {
            foreach (var file in currentProject.Sources)
                AddCandidate(file);
        }

        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Same test as ShouldShowAvailableInDesigner except that UI control sources are also excluded.
    /// The toggle command uses this stricter test, while the component list uses the looser one.
    /// </summary>
    internal bool CanShowAvailableInDesigner(SourceFile sourceFile) =>
        CurrentSolution != null &&
        sourceFile.Kind == SourceKind.Class &&
        !sourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase) &&
        DesignerControlViewModel.CanonicaliseBuiltInControlType(sourceFile.Name) == null &&
        !IsUiControlSource(sourceFile, sourceFile.Name);

    private bool ShouldShowAvailableInDesigner(SourceFile sourceFile) =>
        CurrentSolution != null &&
        sourceFile.Kind == SourceKind.Class &&
        !sourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase) &&
        DesignerControlViewModel.CanonicaliseBuiltInControlType(sourceFile.Name) == null;

    /// <summary>
    /// Declaring no constructor at all counts as having the implicit public one. Otherwise a
    /// zero-parameter constructor must exist whose modifier contains neither "Private" nor
    /// "Protected", so "protected internal" and "private protected" are rejected and "internal"
    /// passes.
    /// </summary>
    private static bool HasPublicParameterlessConstructor(SourceFile sourceFile)
    {
        var parser = new SourceMemberParser();
        var parsed = parser.Parse(sourceFile.Code);
        if (parsed == null)
            return false;

        var constructors = parsed.Members
            .OfType<MethodMemberInfo>()
            .Where(member => member.Kind == MemberKind.Constructor)
            .ToList();

        if (constructors.Count == 0)
            return true;

        return constructors.Any(constructor =>
            constructor.Parameters.Count == 0 &&
            !constructor.AccessModifier.Contains("Private", StringComparison.OrdinalIgnoreCase) &&
            !constructor.AccessModifier.Contains("Protected", StringComparison.OrdinalIgnoreCase));
    }

    private ProjectControlTypeIndex CreateProjectControlTypeIndex(TelsarenProject? project)
    {
        // With no solution loaded, an empty shared-code collection stands in so the index can
        // still be built.
        return ProjectControlTypeIndex.ForProject(project, CurrentSolution?.SharedCode ?? new ObservableCollection<SourceFile>());
    }

    private List<EventDefinitionItem> CollectProjectControlEvents(ItemTabViewModel tab, string controlType)
    {
        // The project is found by which project's Sources contain the tab's file; it is null when
        // none does.
        var project = CurrentSolution?.Projects.FirstOrDefault(p => p.Sources.Contains(tab.SourceFile));
        return CollectProjectControlEvents(project, controlType);
    }

    /// <summary>
    /// Collects public abstract events declared across the project part of the type's chain. The
    /// chain is reversed so ancestors are read first, and the first definition of each name wins.
    /// Example: MyButton inherits FancyButton, which inherits Button; FancyButton is read before
    /// MyButton, and Button is never read.
    /// </summary>
    private List<EventDefinitionItem> CollectProjectControlEvents(TelsarenProject? project, string controlType)
    {
        var result = new List<EventDefinitionItem>();
        if (CurrentSolution == null || string.IsNullOrWhiteSpace(controlType))
            return result;

        var typeIndex = CreateProjectControlTypeIndex(project);
        var sources = typeIndex.Sources;
        var inheritanceMap = typeIndex.Inheritance;
        // When the index cannot resolve a layout type it returns null, and the name given by the
        // caller is kept.
        controlType = typeIndex.ResolveLayoutType(controlType) ?? controlType;
        var parser = new SourceMemberParser();
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var typeName in ResolveProjectInheritanceChain(controlType, inheritanceMap).Reverse())
        {
            if (!sources.TryGetValue(typeName, out var file))
                continue;

            var parsed = parser.Parse(file.Code);
            if (parsed == null)
                continue;

            foreach (var member in parsed.Members.OfType<MethodMemberInfo>())
            {
                if (member.Kind != MemberKind.Event || !member.IsAbstract || !IsPublicEventDefinition(member))
                    continue;
                if (!seenNames.Add(member.Name))
                    continue;

                // Falls back to the file name when the parser found no type name.
                result.Add(CreateEventDefinitionItem(member, parsed.TypeName ?? file.Name));
            }
        }

        result.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return result;
    }

    private IReadOnlyList<ResolvedInspectorProperty> CollectProjectControlInspectorProperties(ItemTabViewModel tab, string controlType)
    {
        // Returns an empty list when there is no solution or no control type, or when the tab's
        // source file belongs to no project.
        if (CurrentSolution == null || string.IsNullOrWhiteSpace(controlType))
            return [];

        var project = CurrentSolution.Projects.FirstOrDefault(p => p.Sources.Contains(tab.SourceFile));
        return project == null
            ? []
            : InspectorBehaviourResolver.ResolveVisibleProperties(
                controlType,
                project,
                CurrentSolution.SharedCode);
    }

    /// <summary>
    /// Only Class and Designer sources in a resolvable project qualify. The source must also be a
    /// project control according to the resolver, or a class flagged available in the designer that
    /// passes CanShowAvailableInDesigner.
    /// </summary>
    public bool CanEditInspectorBehaviour(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution == null ||
            node?.SourceFile is not { } sourceFile ||
            sourceFile.Kind is not (SourceKind.Class or SourceKind.Designer))
        {
            return false;
        }

        var project = ResolveInspectorBehaviourProject(node);
        return project != null &&
               (InspectorBehaviourResolver.IsProjectControl(
                    CreateProjectControlTypeIndex(project).SourceKeys[sourceFile],
                    project,
                    CurrentSolution.SharedCode) ||
                (sourceFile.AvailableInDesigner && CanShowAvailableInDesigner(sourceFile)));
    }

    /// <summary>
    /// Returns early when editing is not allowed or no dialog handler is attached. A null dialog
    /// result means the user cancelled, and nothing changes.
    /// </summary>
    public async Task EditInspectorBehaviourAsync(NavigatorNodeViewModel? node)
    {
        if (!CanEditInspectorBehaviour(node) ||
            node?.SourceFile is not { } sourceFile ||
            RequestInspectorBehaviourDialog == null ||
            CurrentSolution == null)
        {
            return;
        }

        var project = ResolveInspectorBehaviourProject(node);
        if (project == null)
            return;

        var candidates = InspectorBehaviourResolver.ResolveDeclaredCandidateProperties(
            CreateProjectControlTypeIndex(project).SourceKeys[sourceFile],
            project,
            CurrentSolution.SharedCode);

        // A copy is handed to the dialog, so edits made there cannot touch the stored list, and
        // the copy doubles as the old value for undo.
        var current = CloneInspectorBehaviour(sourceFile.InspectorBehaviour);
        var currentDesignerDefaultWidth = sourceFile.DesignerDefaultWidth;
        var currentDesignerDefaultHeight = sourceFile.DesignerDefaultHeight;
        var designerDefaults = CreateInspectorBehaviourDesignerDefaults(sourceFile, project);
        var result = await RequestInspectorBehaviourDialog(
            sourceFile.Name,
            designerDefaults,
            candidates,
            current);
        if (result == null)
            return;

        var updated = NormaliseInspectorBehaviour(result.Behaviour);
        var updatedDesignerDefaultWidth = NormaliseDesignerDefaultSize(result.DesignerDefaultWidth);
        var updatedDesignerDefaultHeight = NormaliseDesignerDefaultSize(result.DesignerDefaultHeight);
        // Width and height are kept as a pair. Example: width 120 and height 0 normalise to 120
        // and null, so both are cleared.
        if (!updatedDesignerDefaultWidth.HasValue || !updatedDesignerDefaultHeight.HasValue)
        {
            updatedDesignerDefaultWidth = null;
            updatedDesignerDefaultHeight = null;
        }

        // A commit that changes nothing neither marks the file dirty nor adds an undo entry.
        if (InspectorBehaviourEquals(current, updated) &&
            Nullable.Equals(currentDesignerDefaultWidth, updatedDesignerDefaultWidth) &&
            Nullable.Equals(currentDesignerDefaultHeight, updatedDesignerDefaultHeight))
        {
            return;
        }

        ApplyInspectorBehaviour(sourceFile, updated, updatedDesignerDefaultWidth, updatedDesignerDefaultHeight);
        // The change is applied before the undo action is pushed; the action carries both the old
        // and the new behaviour and sizes.
        if (!_undoManager.IsUndoRedoInProgress)
        {
            _undoManager.Push(new ChangeInspectorBehaviourAction(
                this,
                sourceFile,
                current,
                currentDesignerDefaultWidth,
                currentDesignerDefaultHeight,
                updated,
                updatedDesignerDefaultWidth,
                updatedDesignerDefaultHeight));
        }
    }

    public bool CanToggleAvailableInDesigner(NavigatorNodeViewModel? node) =>
        node?.SourceFile is { } sourceFile &&
        CanShowAvailableInDesigner(sourceFile);

    /// <summary>
    /// Flipping the flag marks the structure dirty and refreshes open designer libraries, so
    /// component panels pick up the change. The inspector is refreshed only when the toggled node
    /// is the selected one.
    /// </summary>
    public void ToggleAvailableInDesigner(NavigatorNodeViewModel? node)
    {
        if (!CanToggleAvailableInDesigner(node) || node?.SourceFile is not { } sourceFile)
            return;

        sourceFile.AvailableInDesigner = !sourceFile.AvailableInDesigner;
        _structureDirty = true;
        NotifySourceChanged();
        RefreshOpenDesignerLibraries();
        UpdateDirtyState();

        if (ReferenceEquals(SelectedNavigatorNode, node))
            Inspector.UpdateForNode(node, CurrentSolution);
    }

    /// <summary>
    /// Stores fresh copies of the behaviour entries, so later changes to the caller's list do not
    /// reach the file. Sizes are stored as given, including null, and the file is marked dirty.
    /// </summary>
    internal void ApplyInspectorBehaviour(
        SourceFile sourceFile,
        IReadOnlyList<InspectorBehaviourProperty> behaviour,
        double? designerDefaultWidth = null,
        double? designerDefaultHeight = null)
    {
        sourceFile.InspectorBehaviour = CloneInspectorBehaviour(behaviour);
        sourceFile.DesignerDefaultWidth = designerDefaultWidth;
        sourceFile.DesignerDefaultHeight = designerDefaultHeight;
        sourceFile.IsDirty = true;
        NotifySourceChanged();
    }

    /// <summary>
    /// Returns null when the file's type does not reach a built-in base. The natural size starts
    /// from the built-in default for that base; for Designer sources the saved layout size replaces
    /// it when that size is valid.
    /// </summary>
    private InspectorBehaviourDesignerDefaults? CreateInspectorBehaviourDesignerDefaults(
        SourceFile sourceFile,
        TelsarenProject project)
    {
        var typeIndex = CreateProjectControlTypeIndex(project);
        var baseControlType = typeIndex.ResolveBase(typeIndex.SourceKeys[sourceFile]);
        if (baseControlType == null)
            return null;

        var (naturalWidth, naturalHeight) = ItemTabViewModel.GetBuiltInDesignerDefaultSize(baseControlType);
        if (sourceFile.Kind == SourceKind.Designer &&
            TryGetContainerDesignerSize(sourceFile, out var containerWidth, out var containerHeight))
        {
            naturalWidth = containerWidth;
            naturalHeight = containerHeight;
        }

        return new InspectorBehaviourDesignerDefaults(
            baseControlType,
            naturalWidth,
            naturalHeight,
            NormaliseDesignerDefaultSize(sourceFile.DesignerDefaultWidth),
            NormaliseDesignerDefaultSize(sourceFile.DesignerDefaultHeight));
    }

    /// <summary>
    /// Both out values are 0 whenever it returns false. A missing layout, a non-positive or
    /// non-finite size, and any deserialisation exception all count as no size.
    /// </summary>
    private static bool TryGetContainerDesignerSize(SourceFile sourceFile, out double width, out double height)
    {
        width = 0;
        height = 0;
        if (string.IsNullOrWhiteSpace(sourceFile.Layout))
            return false;

        try
        {
            var layout = LayoutSerializer.Deserialize(sourceFile.Layout);
            if (!double.IsFinite(layout.Width) || !double.IsFinite(layout.Height) ||
                layout.Width <= 0 || layout.Height <= 0)
            {
                return false;
            }
            width = layout.Width;
            height = layout.Height;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Keeps only positive finite sizes. Example: 150 stays 150, while 0, -5, NaN and infinity all
    /// become null.
    /// </summary>
    private static double? NormaliseDesignerDefaultSize(double? value) =>
        value is { } size && double.IsFinite(size) && size > 0 ? size : null;

    /// <summary>
    /// Fallback order is the node's own project, then the project whose Sources contain the file,
    /// then the active project, then the first project in the solution.
    /// </summary>
    private TelsarenProject? ResolveInspectorBehaviourProject(NavigatorNodeViewModel node)
    {
        if (node.Project != null)
            return node.Project;

        if (CurrentSolution == null || node.SourceFile == null)
            return null;

        return CurrentSolution.Projects.FirstOrDefault(project => project.Sources.Contains(node.SourceFile))
               ?? ActiveProject
               ?? CurrentSolution.Projects.FirstOrDefault();
    }

    private static List<InspectorBehaviourProperty> CloneInspectorBehaviour(IEnumerable<InspectorBehaviourProperty> behaviour) =>
        behaviour.Select(property => new InspectorBehaviourProperty
        {
            Name = property.Name,
            Label = property.Label,
            Category = property.Category,
            DefaultValue = property.DefaultValue,
            IsVisible = property.IsVisible
        }).ToList();

    /// <summary>
    /// Drops entries with blank names. A later duplicate name (ignoring case) replaces the earlier
    /// one but keeps the earlier position. Example: [A "x", B, a "y"] becomes [a "y", B].
    /// </summary>
    private static List<InspectorBehaviourProperty> NormaliseInspectorBehaviour(IEnumerable<InspectorBehaviourProperty> behaviour)
    {
        var normalised = new List<InspectorBehaviourProperty>();
        var indexByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in CloneInspectorBehaviour(behaviour).Where(property => !string.IsNullOrWhiteSpace(property.Name)))
        {
            if (indexByName.TryGetValue(property.Name, out var index))
                normalised[index] = property;
            else
            {
                indexByName[property.Name] = normalised.Count;
                normalised.Add(property);
            }
        }

        return normalised;
    }

    /// <summary>
    /// The comparison is order-sensitive: names are compared ignoring case, while labels,
    /// categories and default values must match exactly.
    /// </summary>
    private static bool InspectorBehaviourEquals(
        IReadOnlyList<InspectorBehaviourProperty> left,
        IReadOnlyList<InspectorBehaviourProperty> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            if (!left[index].Name.Equals(right[index].Name, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(left[index].Label, right[index].Label, StringComparison.Ordinal) ||
                !string.Equals(left[index].Category, right[index].Category, StringComparison.Ordinal) ||
                !string.Equals(left[index].DefaultValue, right[index].DefaultValue, StringComparison.Ordinal) ||
                left[index].IsVisible != right[index].IsVisible)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Lazily yields the class and its project ancestors. The walk stops before the first built-in
    /// type, on a repeated name, or when the map has no entry, because TryGetValue then sets
    /// current to null. Example: with {MyButton: Button}, only MyButton is yielded.
    /// </summary>
    private static IEnumerable<string> ResolveProjectInheritanceChain(
        string className,
        Dictionary<string, string> inheritanceMap)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? current = className;

        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
        {
            if (DesignerControlViewModel.CanonicaliseBuiltInControlType(current) != null)
                yield break;

            yield return current;
            inheritanceMap.TryGetValue(current, out current);
        }
    }

    private static bool IsPublicEventDefinition(MemberInfo member) =>
        !member.AccessModifier.Contains("Private", StringComparison.OrdinalIgnoreCase) &&
        !member.AccessModifier.Contains("Protected", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the canonical name of the first built-in type found along the chain, or null on a
    /// cycle or a dead end. With includeRootControl set, reaching "Control" returns "Control"
    /// before canonicalisation is tried.
    /// </summary>
    private static string? ResolveBaseControlType(
        string className,
        Dictionary<string, string> inheritanceMap,
        bool includeRootControl = false)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? current = className;

        while (current != null && visited.Add(current))
        {
            if (includeRootControl &&
                current.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                return "Control";
            }

            var canonical = DesignerControlViewModel.CanonicaliseBuiltInControlType(current);
            if (canonical != null) return canonical;
            inheritanceMap.TryGetValue(current, out current);
        }

        return null;
    }

    /// <summary>
    /// After a rename, finds the renamed file's node under the first project that contains it,
    /// renames it and re-sorts it. It then refreshes tab headers, app startup choices, the window
    /// title and undo availability, even when no source is selected.
    /// </summary>
    private void OnInspectorItemNameChanged()
    {
        var sourceFile = SelectedNavigatorNode?.SourceFile;
        if (sourceFile != null)
        {
            foreach (var project in NavigatorNodes)
            {
                var node = FindNodeBySourceFile(project, sourceFile);
                if (node != null)
                {
                    node.Name = sourceFile.Name;
                    RepositionRenamedNavigatorNode(project, node);
                    break;
                }
            }
        }

        // Tab title is derived from SourceFile.Name, which is two-way
        // bound - just touch it to trigger re-resolution.
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.NotifyTabHeaderChanged();

        RefreshOpenAppStartupChoicesForSource(
            sourceFile,
            sourceFile is { } renamedSource ? FindProjectContainingSource(renamedSource) : null);
        UpdateWindowTitle();
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>
    /// Searches depth-first and returns true once the node is found and placed. The target index is
    /// the node's rank among leaf siblings sorted by name, mapped back into the full Children list,
    /// so non-leaf children keep their slots. Example: [Folder, Alpha, Zed, Beta] sorts the leaves
    /// as Alpha, Beta, Zed; Beta ranks 1, which maps to Zed's index 2, so Beta moves from 3 to 2.
    /// </summary>
    private static bool RepositionRenamedNavigatorNode(NavigatorNodeViewModel parent, NavigatorNodeViewModel node)
    {
        var index = parent.Children.IndexOf(node);
        if (index >= 0)
        {
            var siblings = parent.Children
                .Where(child => child.NodeKind == NavigatorNodeKind.SourceFileLeaf)
                .ToList();
            var sortedIndex = siblings
                .OrderBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .IndexOf(node);
            var targetIndex = parent.Children.IndexOf(siblings[sortedIndex]);
            if (index != targetIndex)
                parent.Children.Move(index, targetIndex);

            return true;
        }

        return parent.Children.Any(child => RepositionRenamedNavigatorNode(child, node));
    }

    private void OnInspectorSourceMetadataChanged()
    {
        var selectedNode = SelectedNavigatorNode;
        var sourceFile = selectedNode?.SourceFile;
        // The node still holds the old build scope, so a mismatch with the source file shows that
        // the scope changed.
        var buildScopeChanged = selectedNode != null &&
                                sourceFile != null &&
                                selectedNode.BuildScope != sourceFile.BuildScope;
        _structureDirty = true;
        if (buildScopeChanged && sourceFile != null)
        {
            // Rebuilding replaces the navigator nodes, so the old selection is stale; the new node
            // for the same file is looked up, selected and announced through SelectNodeRequested.
            RebuildNavigator(updateLayoutReferences: true);
            foreach (var project in NavigatorNodes)
            {
                var node = FindNodeBySourceFile(project, sourceFile);
                if (node == null) continue;
                SelectedNavigatorNode = node;
                SelectNodeRequested?.Invoke(node);
                break;
            }
        }
        RefreshOpenTabIdentities();
        NotifySourceChanged();
        RefreshOpenDesignerLibraries();
        UpdateDirtyState();
    }
}
