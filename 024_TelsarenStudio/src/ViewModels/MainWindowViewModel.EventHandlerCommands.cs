using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Models;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

/// <summary>The designers' add-event-handler flow on the main window.</summary>
public partial class MainWindowViewModel
{
    /// <summary>Shows the event handler picker for a control's events; null when it was dismissed.</summary>
    internal Task<IReadOnlyList<EventDefinitionItem>?> PickControlEventsAsync(string controlName, List<EventDefinitionItem> events) =>
        EventHandlerPickerRequested?.Invoke(controlName, events) ?? Task.FromResult<IReadOnlyList<EventDefinitionItem>?>(null);

    /// <summary>
    /// Adds handlers for the picked events of the active item's own class: those of its built-in
    /// base type and those a project base class declares, less the ones it handles already.
    /// </summary>
    [RelayCommand]
    private async Task AddEventHandler()
    {
        if (!CanAddEventHandler || ActiveTab is not ItemTabViewModel tab)
            return;
        var (className, baseType) = tab.GetDeclaredClass();
        if (string.IsNullOrWhiteSpace(baseType))
            return;
        var events = tab.GetBuiltInClassEvents(baseType)
            .Concat(CollectProjectControlEvents(tab, baseType))
            .DistinctBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (events.Count == 0)
            return;
        var picked = await PickControlEventsAsync(className, events);
        if (picked is not { Count: > 0 } || ActiveTab != tab || IsSolutionReadOnly)
            return;
        tab.AddClassEventHandlers(picked);
    }

    /// <summary>
    /// Asks for a new project's name and type and adds the starter project of that type to the
    /// solution as one undoable step; a worker joins the application project picked for it.
    /// </summary>
    [RelayCommand]
    private async Task AddProject()
    {
        if (CurrentSolution is not { } solution || IsSolutionReadOnly || RequestAddProjectDialog is null)
            return;
        var applications = solution.Projects
            .Where(project => project.Type is ProjectType.CommandLine or ProjectType.Desktop)
            .Select(project => new AddProjectApplicationOption(project.Id, project.Name))
            .ToList();
        var result = await RequestAddProjectDialog(new AddProjectDialogRequest(
            solution.Projects.Select(project => project.Name).ToList(),
            ProjectType.CommandLine,
            applications,
            string.IsNullOrEmpty(solution.ApplicationProjectId) ? null : solution.ApplicationProjectId));
        if (!result.Confirmed || CurrentSolution != solution || IsSolutionReadOnly || string.IsNullOrWhiteSpace(result.ProjectName))
            return;
        var added = SolutionFactory.CreateProject(result.ProjectName.Trim(), result.ProjectType);
        UndoAddProject(added);
        _undoManager.Push(new AddProjectAction(this, added));
        if (added.Type == ProjectType.Worker &&
            solution.Projects.FirstOrDefault(project => project.Id == result.ApplicationProjectId) is { } application)
            application.BuildSettings.WorkerProjectIds.Add(added.Id);
        NotifyUndoRedoAvailabilityChanged();
        StatusText = $"Project '{added.Name}' added.";
    }

    /// <summary>
    /// Shows a plug-in's details: its navigator entry is selected, and the inspector shows the
    /// details of the selected plug-in. The right-clicked entry is kept when it is that plug-in.
    /// </summary>
    [RelayCommand]
    private void ShowPluginDetails(string pluginId)
    {
        var node = SelectedNavigatorNode is { NodeKind: NavigatorNodeKind.PluginLeaf } selected && selected.PluginPackageId == pluginId
            ? selected
            : NavigatorNodes.SelectMany(FlattenNavigator).FirstOrDefault(candidate =>
                candidate.NodeKind == NavigatorNodeKind.PluginLeaf && candidate.PluginPackageId == pluginId);
        if (node is not null)
            SelectedNavigatorNode = node;
    }
}
