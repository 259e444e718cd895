/*
 * Supports the inspector's editing features: picking a superclass, listing the project controls,
 * components, events and properties a designer tab can use, editing a source's inspector behaviour
 * through a dialog with undo, toggling designer availability, and reacting to inspector renames
 * and metadata changes. Most lookups build a fresh ProjectControlTypeIndex from a project plus the
 * solution's shared code. They then walk its class-to-base inheritance map until a built-in
 * control type is reached. Edits mark the solution dirty through _structureDirty or IsDirty and
 * push actions onto _undoManager unless an undo or redo is being replayed. Renames defer the
 * designer library refresh through _editorSourceMetadataRefreshPending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel : ObservableObject, IDisposable, IAsyncDisposable
{
    // ───── Superclass editing (inspector combobox) ─────────────────────────

    /// <summary>
    /// Enumerates every class the inspector's Superclass combobox can target for the source file
    /// currently shown in the inspector.
    /// </summary>
    private List<string> CollectAvailableSuperclasses()
    {
        // With no solution loaded or no source file in the inspector, the combobox gets an empty
        // list.
        if (CurrentSolution == null || Inspector.CurrentSourceFile == null)
            return new();

        // Candidates depend on the project that owns the inspected source, so a source with no
        // resolvable project gets no options.
        var editingProject = ResolveEditorLanguageProject(Inspector.CurrentSourceFile);
        if (editingProject == null)
            return new();

        return SuperclassPickerOptions.Collect(CurrentSolution, editingProject, Inspector.CurrentSourceFile);
    }

    /// <summary>
    /// Pushes an undoable <see cref="ChangeSuperclassAction"/> once the inspector's Superclass edit is
    /// committed with a different value.
    /// </summary>
    private void OnInspectorSuperclassEditCommitted(string oldValue, string newValue)
    {
        // While the undo manager is replaying an action, skipping the push stops the replay from
        // being recorded as a new undoable action.
        if (_undoManager.IsUndoRedoInProgress)
            return;

        // The action keeps the Inspector together with both values, so it can restore either side.
        _undoManager.Push(new ChangeSuperclassAction(Inspector, oldValue, newValue));
    }
    /// <summary>
    /// Collects every project class that derives from a built-in control, paired with that built-in control type.
    /// </summary>
    private List<(string, string)> CollectProjectControls(ItemTabViewModel tab)
    {
        // Each entry pairs a project class name with the built-in control type its chain ends at.
        var results = new List<(string, string)>();

        if (CurrentSolution == null)
            return results;

        // The index is rebuilt on every call from the tab's project and the shared code, so it
        // reflects the current sources.
        var controlTypeIndex = CreateProjectControlTypeIndex(tab.Project);
        // Only classes that have a recorded base are visited. For example, MyButton → FancyBase →
        // Button yields (MyButton, Button), while a chain that ends at an unknown class or loops
        // yields null and is dropped.
        foreach (var (className, _) in controlTypeIndex.Inheritance)
        {
            var effectiveType = ResolveBaseControlType(className, controlTypeIndex.Inheritance);
            if (effectiveType is not null)
                results.Add((className, effectiveType));
        }

        results.Sort(static (a, b) => string.Compare(a.Item1, b.Item1, StringComparison.OrdinalIgnoreCase));
        return results;
    }

    /// <summary>
    /// Builds the type-switch options for a placed control: its built-in base type first, then
    /// constructible project classes whose chain resolves to that same built-in type.
    /// </summary>
    private IReadOnlyList<DesignerControlTypeOption> CollectCompatibleDesignerControlTypes(ItemTabViewModel tab, DesignerControlViewModel control)
    {
        var baseControlType = DesignerControlViewModel.CanonicaliseBuiltInControlType(control.BaseControlType);
        // Unknown base types and non-visual controls get no options at all.
        if (CurrentSolution == null || baseControlType == null || DesignerControlViewModel.IsNonVisualControlType(baseControlType))
            return Array.Empty<DesignerControlTypeOption>();

        var controlTypeIndex = CreateProjectControlTypeIndex(tab.Project);
        var sources = controlTypeIndex.Sources;
        var inheritance = controlTypeIndex.Inheritance;
        // The built-in base type is seeded first and flagged IsBuiltIn, which the final ordering
        // relies on.
        var options = new List<DesignerControlTypeOption>
        {
            new(baseControlType, baseControlType, IsBuiltIn: true)
        };

        foreach (var (className, file) in sources)
        {
            // For a control whose base is Button, a class resolving to Button is kept and one
            // resolving to Label is skipped.
            if (!string.Equals(ResolveBaseControlType(className, inheritance), baseControlType, StringComparison.OrdinalIgnoreCase))
                continue;

            if (!CanInstantiateDesignerControlType(file))
                continue;

            options.Add(new DesignerControlTypeOption(className, baseControlType, IsBuiltIn: false));
        }

        // The control's current type is added even when it was filtered out, for example as
        // abstract, so the combobox can still show the current selection.
        if (!options.Any(option => option.TypeName.Equals(control.ControlType, StringComparison.OrdinalIgnoreCase)))
            options.Add(new DesignerControlTypeOption(control.ControlType, baseControlType, IsBuiltIn: false));

        // DistinctBy keeps the first entry per name, so the built-in entry wins over a same-named
        // class. After that the built-in entry comes first and the rest are sorted alphabetically.
        return options
            .DistinctBy(option => option.TypeName, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(option => option.IsBuiltIn)
            .ThenBy(option => option.TypeName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool CanInstantiateDesignerControlType(SourceFile file)
    {
        // Only constructible classes qualify — abstract classes and generic type definitions
        // are excluded even when they inherit a compatible standard control.
        var parsedFile = new SourceMemberParser().Parse(file.Code);
        // A source the parser cannot read is treated as not constructible.
        if (parsedFile is null) return false;

        // A non-empty TypeParameters value marks a generic type definition.
        return string.IsNullOrWhiteSpace(parsedFile.TypeParameters)
               && !SourceMemberParser.IsTypeAbstract(parsedFile.TypeDeclarationLine)
               && HasPublicParameterlessConstructor(file);
    }

    /// <summary>
    /// Lists class names that can be dropped onto a designer as components. Shared code is scanned
    /// first, then the tab's own project, and each name is kept once regardless of case.
    /// </summary>
    internal List<string> CollectProjectComponents(ItemTabViewModel tab)
    {
        var result = new List<string>();

        if (CurrentSolution == null)
            return result;

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddComponent(SourceFile source)
        {
            // Only Class sources qualify, and App is always excluded.
            if (source.Kind != SourceKind.Class || source.Name.Equals("App", StringComparison.OrdinalIgnoreCase))
                return;

            // A source must be opted in through AvailableInDesigner and must not be named after a
            // built-in control.
            if (!source.AvailableInDesigner || !ShouldShowAvailableInDesigner(source))
                return;

            if (!seen.Add(source.Name))
                return;

            result.Add(source.Name);
        }

        foreach (var source in CurrentSolution.SharedCode)
            AddComponent(source);

        // The project is the one whose sources contain the tab's file. If none does, only shared
        // code contributes.
        var project = CurrentSolution.Projects.FirstOrDefault(p => p.Sources.Contains(tab.SourceFile));
        if (project != null)
        {
            foreach (var source in project.Sources)
                AddComponent(source);
        }

        result.Sort(StringComparer.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Decides whether the availability toggle is offered. It is refused for non-class sources,
    /// App, names of built-in controls, and sources that IsUiControlSource reports as UI controls.
    /// </summary>
    internal bool CanShowAvailableInDesigner(SourceFile sourceFile)
    {
        if (CurrentSolution is null ||
            sourceFile.Kind != SourceKind.Class ||
            sourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase) ||
            DesignerControlViewModel.CanonicaliseBuiltInControlType(sourceFile.Name) is not null ||
            IsUiControlSource(sourceFile, sourceFile.Name))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Makes the same checks as CanShowAvailableInDesigner except the IsUiControlSource test, so
    /// CollectProjectComponents does not filter on that.
    /// </summary>
    private bool ShouldShowAvailableInDesigner(SourceFile sourceFile)
    {
        if (CurrentSolution is null ||
            sourceFile.Kind != SourceKind.Class ||
            sourceFile.Name.Equals("App", StringComparison.OrdinalIgnoreCase) ||
            DesignerControlViewModel.CanonicaliseBuiltInControlType(sourceFile.Name) is not null)
        {
            return false;
        }

        return true;
    }

    private static bool HasPublicParameterlessConstructor(SourceFile sourceFile)
    {
        var parsedFile = new SourceMemberParser().Parse(sourceFile.Code);
        if (parsedFile is null) return false;

        // Only members the parser classifies as constructors are considered.
        var constructors = parsedFile.Members
            .OfType<MethodMemberInfo>()
            .Where(member => member.Kind == MemberKind.Constructor)
            .ToList();

        // Without declared constructors the implicit parameterless constructor applies.
        if (constructors.Count == 0) return true;
        // A parameterless constructor qualifies unless its modifier text contains Private or
        // Protected. For example, internal counts, while protected internal and private protected
        // do not.
        return constructors.Any(constructor => constructor.Parameters.Count == 0 && !constructor.AccessModifier.Contains("Private", StringComparison.OrdinalIgnoreCase) &&
                                               !constructor.AccessModifier.Contains("Protected", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Without a solution an empty shared-code collection is passed, so the index can still be
    /// built from the project alone.
    /// </summary>
    private ProjectControlTypeIndex CreateProjectControlTypeIndex(TelsarenProject? project) =>
        ProjectControlTypeIndex.ForProject(project, CurrentSolution?.SharedCode ?? new ObservableCollection<SourceFile>());

    private List<EventDefinitionItem> CollectProjectControlEvents(ItemTabViewModel tab, string? controlType)
    {
        // The project is found by containment of the tab's source file and may be null, which the
        // overload accepts.
        var project = CurrentSolution?.Projects.FirstOrDefault(p => p.Sources.Contains(tab.SourceFile));
        return CollectProjectControlEvents(project, controlType);
    }

    /// <summary>
    /// Collects the public abstract event members declared along the project-class chain of
    /// controlType, up to the first built-in type, sorted by name.
    /// </summary>
    private List<EventDefinitionItem> CollectProjectControlEvents(TelsarenProject? project, string? controlType)
    {
        var results = new List<EventDefinitionItem>();
        if (CurrentSolution == null || string.IsNullOrWhiteSpace(controlType))
            return results;

        var controlTypeIndex = CreateProjectControlTypeIndex(project);
        var sources = controlTypeIndex.Sources;
        var inheritance = controlTypeIndex.Inheritance;
        // The control type is first passed through the index's ResolveLayoutType, and the original
        // name is kept when that yields null.
        controlType = controlTypeIndex.ResolveLayoutType(controlType) ?? controlType;
        var parser = new SourceMemberParser();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The chain is reversed so the most-base class is read first. Combined with seen, an event
        // declared at several levels is taken from the most-base declaration. For example, the
        // chain MyButton, BaseButton is read as BaseButton then MyButton, and Clicked is recorded
        // once, from BaseButton.
        foreach (var className in ResolveProjectInheritanceChain(controlType, inheritance).Reverse())
        {
            // A class in the chain with no source in the index contributes nothing.
            if (!sources.TryGetValue(className, out var source))
                continue;

            var parsed = parser.Parse(source.Code);
            if (parsed is null)
                continue;

            foreach (var method in parsed.Members.OfType<MethodMemberInfo>())
            {
                // A member is kept only if it is an abstract Event, is not private or protected,
                // and its name has not been seen yet.
                if (method.Kind != MemberKind.Event || !method.IsAbstract || !IsPublicEventDefinition(method) || !seen.Add(method.Name))
                    continue;

                // The parsed type name is preferred, falling back to the source's name.
                results.Add(CreateEventDefinitionItem(method, parsed.TypeName ?? source.Name));
            }
        }

        results.Sort(static (a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return results;
    }

    /// <summary>
    /// Unlike event collection, there is no null-project path here: if no project contains the
    /// tab's source, the result is empty.
    /// </summary>
    private IReadOnlyList<ResolvedInspectorProperty> CollectProjectControlInspectorProperties(ItemTabViewModel tab, string? controlType)
    {
        if (CurrentSolution == null || string.IsNullOrWhiteSpace(controlType))
            return Array.Empty<ResolvedInspectorProperty>();

        var project = CurrentSolution.Projects.FirstOrDefault(p => p.Sources.Contains(tab.SourceFile));
        return project is null
            ? Array.Empty<ResolvedInspectorProperty>()
            : InspectorBehaviourResolver.ResolveVisibleProperties(controlType, project, CurrentSolution.SharedCode);
    }

    /// <summary>
    /// Offered for class or container sources with a resolvable project. The source must be a
    /// project control according to the resolver, or an opted-in component that passes
    /// CanShowAvailableInDesigner.
    /// </summary>
    public bool CanEditInspectorBehaviour(NavigatorNodeViewModel? node)
    {
        if (CurrentSolution is null || node?.SourceFile is not { } sourceFile ||
            sourceFile.Kind is not (SourceKind.Class or SourceKind.Container))
        {
            return false;
        }

        var project = ResolveInspectorBehaviourProject(node);
        return project is not null &&
               (InspectorBehaviourResolver.IsProjectControl(CreateProjectControlTypeIndex(project).SourceKeys[sourceFile], project, CurrentSolution.SharedCode) ||
                (sourceFile.AvailableInDesigner && CanShowAvailableInDesigner(sourceFile)));
    }

    public async Task EditInspectorBehaviourAsync(NavigatorNodeViewModel? node)
    {
        // Repeats the eligibility check, and also returns when no view has attached a dialog
        // handler.
        if (!CanEditInspectorBehaviour(node) || node?.SourceFile is not { } sourceFile || RequestInspectorBehaviourDialog is null || CurrentSolution is null)
            return;

        var project = ResolveInspectorBehaviourProject(node);
        if (project is null)
            return;

        var candidates = InspectorBehaviourResolver.ResolveDeclaredCandidateProperties(
            CreateProjectControlTypeIndex(project).SourceKeys[sourceFile],
            project,
            CurrentSolution.SharedCode);

        // The behaviour is cloned so the dialog cannot change the source's live list, and the
        // original stays intact for the undo action.
        var current = CloneInspectorBehaviour(sourceFile.InspectorBehaviour);
        var currentDesignerDefaultWidth = sourceFile.DesignerDefaultWidth;
        var currentDesignerDefaultHeight = sourceFile.DesignerDefaultHeight;
        var designerDefaults = CreateInspectorBehaviourDesignerDefaults(sourceFile, project);
        // A null result means the dialog was cancelled and nothing changes.
        var result = await RequestInspectorBehaviourDialog(sourceFile.Name, designerDefaults, candidates, current);
        if (result is null)
            return;

        var updated = NormaliseInspectorBehaviour(result.Behaviour);
        var updatedDesignerDefaultWidth = NormaliseDesignerDefaultSize(result.DesignerDefaultWidth);
        var updatedDesignerDefaultHeight = NormaliseDesignerDefaultSize(result.DesignerDefaultHeight);
        // Width and height are kept as a pair. For example, width 120 with height 0 normalises
        // height to null, so both are cleared.
        if (!updatedDesignerDefaultWidth.HasValue || !updatedDesignerDefaultHeight.HasValue)
        {
            updatedDesignerDefaultWidth = null;
            updatedDesignerDefaultHeight = null;
        }

        // If nothing changed, the source is not marked dirty and no undo entry is created.
        if (InspectorBehaviourEquals(current, updated) &&
            Nullable.Equals(currentDesignerDefaultWidth, updatedDesignerDefaultWidth) &&
            Nullable.Equals(currentDesignerDefaultHeight, updatedDesignerDefaultHeight))
        {
            return;
        }

        // The change is applied first. The undo action then records both the old and the new
        // states, including sizes.
        ApplyInspectorBehaviour(sourceFile, updated, updatedDesignerDefaultWidth, updatedDesignerDefaultHeight);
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
        node?.SourceFile is { } sourceFile && CanShowAvailableInDesigner(sourceFile);

    /// <summary>
    /// Flipping the flag changes which components tabs can offer, so the structure is marked dirty
    /// and every open designer library is refreshed.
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

        // The inspector is only rebuilt when the toggled node is the one it currently shows.
        if (SelectedNavigatorNode == node)
            Inspector.UpdateForNode(node, CurrentSolution);
    }

    internal void ApplyInspectorBehaviour(
        SourceFile sourceFile,
        IReadOnlyList<InspectorBehaviourProperty> behaviour,
        double? designerDefaultWidth = null,
        double? designerDefaultHeight = null)
    {
        // A clone is stored so the caller's list is never shared with the source. Omitted sizes
        // default to null, which clears any stored overrides.
        sourceFile.InspectorBehaviour = CloneInspectorBehaviour(behaviour);
        sourceFile.DesignerDefaultWidth = designerDefaultWidth;
        sourceFile.DesignerDefaultHeight = designerDefaultHeight;
        sourceFile.IsDirty = true;
        NotifySourceChanged();
    }

    /// <summary>
    /// Returns null when the source does not resolve to a built-in base control, which leaves the
    /// dialog without size defaults.
    /// </summary>
    private InspectorBehaviourDesignerDefaults? CreateInspectorBehaviourDesignerDefaults(SourceFile sourceFile, TelsarenProject project)
    {
        var controlTypeIndex = CreateProjectControlTypeIndex(project);
        var baseControlType = controlTypeIndex.ResolveBase(controlTypeIndex.SourceKeys[sourceFile]);
        if (baseControlType is null)
            return null;

        // The built-in default size of the base type is the starting fallback.
        var builtInSize = ItemTabViewModel.GetBuiltInDesignerDefaultSize(baseControlType);
        var width = builtInSize.Width;
        var height = builtInSize.Height;
        // For container sources a valid stored layout size overrides the built-in default size of the
        // base control type.
        if (sourceFile.Kind == SourceKind.Container && TryGetContainerDesignerSize(sourceFile, out var containerWidth, out var containerHeight))
        {
            width = containerWidth;
            height = containerHeight;
        }

        // Both the fallback size and the normalised stored overrides are passed, so the dialog can
        // show the defaults next to the current overrides.
        return new InspectorBehaviourDesignerDefaults(
            baseControlType,
            width,
            height,
            NormaliseDesignerDefaultSize(sourceFile.DesignerDefaultWidth),
            NormaliseDesignerDefaultSize(sourceFile.DesignerDefaultHeight));
    }

    private static bool TryGetContainerDesignerSize(SourceFile sourceFile, out double width, out double height)
    {
        width = 0;
        height = 0;
        // Without layout text there is no stored size to use.
        if (string.IsNullOrWhiteSpace(sourceFile.Layout))
            return false;

        try
        {
            var data = LayoutSerializer.Deserialize(sourceFile.Layout);
            // NaN, infinities and non-positive sizes are rejected, leaving the built-in size in
            // place.
            if (!double.IsFinite(data.Width) || !double.IsFinite(data.Height) || data.Width <= 0 || data.Height <= 0)
                return false;

            width = data.Width;
            height = data.Height;
            return true;
        }
        catch
        {
            // Any failure while deserialising the layout is treated as having no stored size.
            return false;
        }
    }

    private static double? NormaliseDesignerDefaultSize(double? value)
    {
        // For example, 150 stays 150, while 0, -5, NaN, infinity and null all become null.
        return value is { } actual && double.IsFinite(actual) && actual > 0 ? actual : null;
    }

    /// <summary>
    /// Resolution falls back in order: the node's own project, the project containing its source,
    /// ActiveProject, and finally the first project.
    /// </summary>
    private TelsarenProject? ResolveInspectorBehaviourProject(NavigatorNodeViewModel node)
    {
        if (node.Project is not null)
            return node.Project;

        if (CurrentSolution is null || node.SourceFile is null)
            return null;

        return CurrentSolution.Projects.FirstOrDefault(project => project.Sources.Contains(node.SourceFile)) ??
               ActiveProject ??
               CurrentSolution.Projects.FirstOrDefault();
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
    /// Entries with blank names are dropped. For a repeated name, ignoring case, the later entry
    /// replaces the earlier one in the earlier position. For example, [Text(a), Width, text(b)]
    /// becomes [text(b), Width].
    /// </summary>
    private static List<InspectorBehaviourProperty> NormaliseInspectorBehaviour(IEnumerable<InspectorBehaviourProperty> behaviour)
    {
        var normalised = new List<InspectorBehaviourProperty>();
        var indexes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var property in CloneInspectorBehaviour(behaviour).Where(property => !string.IsNullOrWhiteSpace(property.Name)))
        {
            if (indexes.TryGetValue(property.Name, out var index))
            {
                normalised[index] = property;
                continue;
            }

            indexes[property.Name] = normalised.Count;
            normalised.Add(property);
        }

        return normalised;
    }

    /// <summary>
    /// The comparison is order-sensitive, so reordering counts as a change. Names are compared
    /// ignoring case, and labels, categories and defaults exactly.
    /// </summary>
    private static bool InspectorBehaviourEquals(IReadOnlyList<InspectorBehaviourProperty> left, IReadOnlyList<InspectorBehaviourProperty> right)
    {
        if (left.Count != right.Count)
            return false;

        for (var i = 0; i < left.Count; i++)
        {
            if (!left[i].Name.Equals(right[i].Name, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(left[i].Label, right[i].Label, StringComparison.Ordinal) ||
                !string.Equals(left[i].Category, right[i].Category, StringComparison.Ordinal) ||
                !string.Equals(left[i].DefaultValue, right[i].DefaultValue, StringComparison.Ordinal) ||
                left[i].IsVisible != right[i].IsVisible)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Yields project classes from className upward and stops before the first built-in type. For
    /// example, A → B → Button yields A and B. visited stops cycles, and a class with no map entry
    /// ends the chain.
    /// </summary>
    private static IEnumerable<string> ResolveProjectInheritanceChain(string className, Dictionary<string, string> inheritanceMap)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = className;

        while (!string.IsNullOrWhiteSpace(current) && visited.Add(current))
        {
            if (DesignerControlViewModel.CanonicaliseBuiltInControlType(current) is not null)
                yield break;

            yield return current;

            if (!inheritanceMap.TryGetValue(current, out current))
                break;
        }
    }

    /// <summary>
    /// Access is judged by substring, so an empty modifier counts as public.
    /// </summary>
    private static bool IsPublicEventDefinition(MemberInfo member) =>
        !member.AccessModifier.Contains("Private", StringComparison.OrdinalIgnoreCase) &&
        !member.AccessModifier.Contains("Protected", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Follows the map to the first built-in type. includeRootControl lets Control itself count,
    /// returning the literal "Control". A cycle or an unmapped non-built-in ancestor gives null.
    /// </summary>
    private static string? ResolveBaseControlType(string className, Dictionary<string, string> inheritanceMap, bool includeRootControl = false)
    {
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var current = className;

        while (current != null && visited.Add(current))
        {
            if (includeRootControl && current.Equals("Control", StringComparison.OrdinalIgnoreCase))
                return "Control";

            var builtIn = DesignerControlViewModel.CanonicaliseBuiltInControlType(current);
            if (builtIn != null)
                return builtIn;

            if (!inheritanceMap.TryGetValue(current, out current))
                break;
        }

        return null;
    }
    /// <summary>
    /// After an inspector rename, updates the navigator node's label and re-sorts it among its
    /// siblings. Then refreshes tab headers, startup choices, the window title and undo
    /// availability.
    /// </summary>
    private void OnInspectorItemNameChanged()
    {
        var sourceFile = SelectedNavigatorNode?.SourceFile;
        if (sourceFile != null)
        {
            foreach (var root in NavigatorNodes)
            {
                // Only the first root containing the node is updated, then the search stops.
                var node = FindNodeBySourceFile(root, sourceFile);
                if (node != null)
                {
                    node.Name = sourceFile.Name;
                    RepositionRenamedNavigatorNode(root, node);
                    break;
                }
            }
        }
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.NotifyTabHeaderChanged();
        RefreshOpenAppStartupChoicesForSource(sourceFile, sourceFile is null ? null : FindProjectContainingSource(sourceFile));
        UpdateWindowTitle();
        NotifyUndoRedoAvailabilityChanged();
    }

    /// <summary>
    /// Searches recursively for the node's parent, then moves the node to its sorted place:
    /// folder-like nodes first, then names ignoring case. Returns whether the node was found.
    /// </summary>
    private static bool RepositionRenamedNavigatorNode(NavigatorNodeViewModel parent, NavigatorNodeViewModel node)
    {
        var currentIndex = parent.Children.IndexOf(node);
        if (currentIndex >= 0)
        {
            var orderedIndex = parent.Children
                .OrderBy(child => IsFolderLikeNode(child.NodeKind) ? 0 : 1)
                .ThenBy(child => child.Name, StringComparer.OrdinalIgnoreCase)
                .ToList()
                .IndexOf(node);

            // For example, with children [Folder, Alpha, Zeta], renaming Alpha to Zz gives
            // currentIndex 1 and ordered [Folder, Zeta, Zz], index 2, so the node moves from 1 to
            // 2.
            if (currentIndex != orderedIndex)
                parent.Children.Move(currentIndex, orderedIndex);

            return true;
        }

        return parent.Children.Any(child => RepositionRenamedNavigatorNode(child, node));
    }
    private void OnInspectorSourceMetadataChanged()
    {
        var selectedNode = SelectedNavigatorNode;
        var sourceFile = selectedNode?.SourceFile;
        // The navigator is rebuilt only when the selected node's BuildScope no longer matches its
        // source's, since the node still carries the old scope.
        var rebuildNavigator = selectedNode is not null &&
                               sourceFile is not null &&
                               selectedNode.BuildScope != sourceFile.BuildScope;

        _structureDirty = true;

        if (rebuildNavigator && sourceFile is not null)
        {
            // Rebuilding replaces the nodes, so the selection is re-pointed at the new node for
            // the same source and the view is told to select it.
            RebuildNavigator(preserveExpansion: true);

            foreach (var root in NavigatorNodes)
            {
                var preservedNode = FindNodeBySourceFile(root, sourceFile);
                if (preservedNode is null)
                    continue;

                SelectedNavigatorNode = preservedNode;
                SelectNodeRequested?.Invoke(preservedNode);
                break;
            }
        }

        RefreshOpenTabIdentities();
        NotifySourceChanged();
        RefreshOpenDesignerLibraries();
        UpdateDirtyState();
    }

    /// <summary>
    /// While the name is being typed, the designer library refresh is deferred through the pending
    /// flag instead of running on every keystroke.
    /// </summary>
    private void OnInspectorSourceNameTextChanged(SourceFile? sourceFile)
    {
        _structureDirty = true;
        RefreshOpenTabIdentities();
        _editorSourceMetadataRefreshPending = true;
        NotifyEditorTextChanged(sourceFile);
        UpdateDirtyState();
    }

    private void RefreshDeferredSourceMetadata()
    {
        if (!_editorSourceMetadataRefreshPending)
            return;

        // The flag is cleared before refreshing, so one pending request triggers exactly one
        // refresh.
        _editorSourceMetadataRefreshPending = false;
        RefreshOpenDesignerLibraries();
    }

    private void RefreshOpenDesignerLibraries()
    {
        foreach (var tab in OpenTabs.OfType<ItemTabViewModel>())
            tab.RefreshProjectLibrary();
    }
}
