using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    // The current IDE script is the one open in the active tab; one script runs at a time, and
    // never beside a run of the application.
    public bool CanRunCurrentIdeScript =>
        _ideScriptsEnabled && ActiveTab is IdeScriptTabViewModel && !IsIdeScriptRunning && !IsRunBusy;

    public bool CanDebugCurrentIdeScript => CanRunCurrentIdeScript && _activeIdeScriptDebugTab is null;

    public bool CanStopIdeScript => IsIdeScriptRunning;

    // Members are inserted into the source open in the active item tab; a read-only solution
    // takes none.
    private SourceKind? MemberInsertSourceKind =>
        !IsSolutionReadOnly && ActiveTab is ItemTabViewModel tab ? tab.SourceFile.Kind : null;

    // Every kind but modules, interfaces and enumerations is a class (windows, pages and bars
    // carry their code as one).
    private bool IsClassMemberInsert =>
        MemberInsertSourceKind is { } kind && kind is not (SourceKind.Module or SourceKind.Interface or SourceKind.Enum);

    private bool IsTypeMemberInsert => IsClassMemberInsert || MemberInsertSourceKind == SourceKind.Module;

    // Interfaces declare methods, properties and events only.
    private bool IsSignatureMemberInsert => IsTypeMemberInsert || MemberInsertSourceKind == SourceKind.Interface;

    public bool CanAddConstant => IsTypeMemberInsert;

    public bool CanAddMultipleFields => IsTypeMemberInsert;

    public bool CanAddConstructor => IsClassMemberInsert;

    public bool CanAddDestructor => IsClassMemberInsert;

    public bool CanAddEvent => IsClassMemberInsert || MemberInsertSourceKind == SourceKind.Interface;

    // Event handlers belong to the controls of a designed window, container or page.
    public bool CanAddEventHandler => MemberInsertSourceKind is SourceKind.Window or SourceKind.Container
        or SourceKind.WebPage or SourceKind.WebContainer or SourceKind.MobilePage;

    public bool CanAddMethod => IsSignatureMemberInsert;

    // Extension methods are declared in modules.
    public bool CanAddExtensionMethod => MemberInsertSourceKind == SourceKind.Module;

    public bool CanAddProperty => IsSignatureMemberInsert;

    public bool CanAddComputedProperty => IsSignatureMemberInsert;

    // Every item tab keeps notes.
    public bool CanAddNote => MemberInsertSourceKind is not null;

    public bool CanAddProject => CurrentSolution is not null && !IsSolutionReadOnly && !IsRunBusy && !IsBuilding;

    // An enumeration source goes to the navigator's insert target; a member enumeration into the
    // class or module of the active tab.
    public bool CanAddEnumerationSource => !IsSolutionReadOnly && GetEnumerationSourceInsertTarget() != null;

    public bool CanAddEnumeration => IsTypeMemberInsert;

    public bool CanAddEnumerationForCurrentContext =>
        ActiveTab is ItemTabViewModel ? CanAddEnumeration : CanAddEnumerationSource;

    /// <summary>
    /// Records the caret and selection of the focused editor for automation and the AI tools
    /// (a null selection start means no selection).
    /// </summary>
    internal void UpdateCurrentEditorAutomationContext(int caretOffset, int? selectionStart, int selectionLength)
    {
        CurrentEditorCaretOffset = caretOffset;
        CurrentEditorSelectionStart = selectionStart;
        CurrentEditorSelectionLength = selectionStart is null ? 0 : selectionLength;
    }

    /// <summary>
    /// The live collection (the shared code or a project's sources) that holds
    /// <paramref name="source"/>, or null when the source left the solution.
    /// </summary>
    private ICollection<SourceFile>? FindSourceCollectionContaining(SourceFile source)
    {
        if (CurrentSolution is not { } solution)
            return null;
        if (solution.SharedCode.Contains(source))
            return solution.SharedCode;
        return solution.Projects.FirstOrDefault(project => project.Sources.Contains(source))?.Sources;
    }

    /// <summary>Selects the navigator node of <paramref name="source"/>, when it has one.</summary>
    private void SelectSourceFileInNavigator(SourceFile source)
    {
        foreach (var groupNode in NavigatorNodes)
        {
            if (FindNodeBySourceFile(groupNode, source) is { } node)
            {
                SelectedNavigatorNode = node;
                return;
            }
        }
    }

    // The pages and windows an App can start with; a transfer of one refreshes the choices of the
    // open App tabs.
    private static bool IsStartupChoiceSource(SourceFile source) =>
        source.Kind is SourceKind.Window or SourceKind.WebPage or SourceKind.MobilePage;

    private static readonly string[] CurrentItemFlagNames =
    [
        nameof(CanRunCurrentIdeScript), nameof(CanDebugCurrentIdeScript), nameof(CanStopIdeScript),
        nameof(CanAddConstant), nameof(CanAddMultipleFields), nameof(CanAddConstructor), nameof(CanAddDestructor),
        nameof(CanAddEvent), nameof(CanAddEventHandler), nameof(CanAddMethod), nameof(CanAddExtensionMethod),
        nameof(CanAddProperty), nameof(CanAddComputedProperty), nameof(CanAddNote), nameof(CanAddProject),
        nameof(CanAddEnumerationSource), nameof(CanAddEnumeration), nameof(CanAddEnumerationForCurrentContext),
    ];

    /// <summary>
    /// Raises the script Run/Debug/Stop and Insert-menu flags when a property they are computed
    /// from changed.
    /// </summary>
    private void NotifyCurrentItemFlagsChanged(System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName is not (nameof(ActiveTab) or nameof(CurrentSolution) or nameof(IsSolutionReadOnly)
            or nameof(SelectedNavigatorNode) or nameof(IsRunning) or nameof(IsPreparingRun) or nameof(IsRunBusy)
            or nameof(IsBuilding) or nameof(IsIdeScriptRunning)))
            return;
        foreach (var name in CurrentItemFlagNames)
            OnPropertyChanged(name);
    }
}
