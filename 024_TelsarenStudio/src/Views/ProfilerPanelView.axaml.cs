/*
 * Handles the profiler panel's UI events: double-taps on the hot-methods grid or the call tree
 * send the selected row to the main window view model for navigation. Both export buttons run one
 * path, which reads the selected session, asks for a save location and writes a JSON report or a
 * CSV of hot methods.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Telsaren.Profiler;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ProfilerPanelView : UserControl
{
    public ProfilerPanelView()
    {
        InitializeComponent();
    }

    void OnHotMethodsDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is DataGrid grid)
        {
            // A row that is not a method result, or no selection, is passed on as null.
            vm.NavigateToProfileMethod(grid.SelectedItem as ProfileMethodResult);
        }
    }

    void OnCallTreeDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm && sender is TreeView treeView)
        {
            vm.NavigateToProfileCall(treeView.SelectedItem as ProfileCallNode);
        }
    }

    async void OnExportJson(object? sender, RoutedEventArgs e) => await ExportAsync(isJson: true);

    async void OnExportCsv(object? sender, RoutedEventArgs e) => await ExportAsync(isJson: false);

    async Task ExportAsync(bool isJson)
    {
        // Export does nothing unless a profile session is selected.
        if (DataContext is not MainWindowViewModel { SelectedProfileSession: { } session })
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        var ext = isJson ? "json" : "csv";
        var title = isJson ? "Export Profile Report" : "Export Hot Methods";
        // This scope lasts until the method returns, so it covers both the picker and the write.
        using var macExportEditMenuScope = App.BeginMacOSFilePickerEditMenuScope();

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = $"{session.ProjectName}-profile-{session.Report.StartedAtUtc:yyyyMMdd-HHmmss}.{ext}",
            DefaultExtension = ext,
            FileTypeChoices = new[]
            {
                isJson
                    ? new FilePickerFileType("JSON profile report") { Patterns = new[] { "*.json" } }
                    : new FilePickerFileType("CSV hot methods") { Patterns = new[] { "*.csv" } }
            }
        });

        // A null file means the picker was cancelled, and nothing is written.
        if (file is null)
            return;

        var content = isJson
            ? ProfileJson.Serialize(ProfileDisplayNames.FormatReport(session.Report))
            : CreateHotMethodsCsv(session);

        await using var stream = await file.OpenWriteAsync();
        await using var writer = new System.IO.StreamWriter(stream);
        await writer.WriteAsync(content);
    }

    internal string CreateHotMethodsCsv(ProfileSessionViewModel session)
    {
        // The grid's current view is used when there is one, so the CSV keeps its sort and filter;
        // otherwise the CSV uses all of the session's hot methods.
        var visibleMethods = HotMethodsGrid.CollectionView?
            .OfType<ProfileMethodResult>()
            .ToArray();
        var rows = visibleMethods ?? session.HotMethods;
        // The `with` copy swaps only the method list and leaves the session's report unchanged.
        return ProfileExport.ToCsv(session.Report with
        {
            Methods = rows
        });
    }
}
