using CommunityToolkit.Mvvm.Input;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.ViewModels;

/// <summary>The designers' add-event-handler flow on the main window (written by u14 from its callers).</summary>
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
}
