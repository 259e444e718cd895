namespace Telsaren.Studio.ViewModels;

public partial class MainWindowViewModel
{
    /// <summary>
    /// After the plugins or their type hints changed, the open editors' language context follows:
    /// designers reload their project library and the editor project is checked again, so
    /// completion and diagnostics see the plugins' types.
    /// </summary>
    private void RefreshEditorLanguageContext()
    {
        RefreshOpenDesignerLibraries();
        ScheduleBackgroundCompilation();
    }
}
