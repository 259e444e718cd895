using CommunityToolkit.Mvvm.Input;

namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// Solution: Analyse (command palette). Flushes the open edits and schedules a full background
    /// compilation of the active project now; its diagnostics replace the analysis list when it
    /// finishes.
    /// </summary>
    [RelayCommand]
    private void AnalyseSolution() => ScheduleBackgroundCompilation();
}
