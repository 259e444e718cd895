using Telsaren.Studio.Automation.Models;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Services.Automation;

/// <summary>
/// Shows automation output in the main window: documents open in the editor, script output goes
/// to the terminal, input is read through the terminal's input prompt and notifications appear in
/// the status bar.
/// </summary>
internal sealed class MainWindowAutomationPresentationService : IStudioAutomationPresentationService
{
    private readonly MainWindowViewModel _viewModel;

    public MainWindowAutomationPresentationService(MainWindowViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    public void OpenDocument(SourceFile document, AutomationTextRange? revealRange)
    {
        int? line = revealRange is { } range
            ? AutomationTextCoordinates.GetLineAndColumn(document.Code ?? "", range.Start).Line
            : null;
        _viewModel.NavigateToFile(document.Name, line);
    }

    public void AppendOutput(string extensionId, string invocationId, string text) =>
        _viewModel.OnWriteTerminalOutput(text);

    public void ClearOutput(string extensionId, string invocationId) =>
        _viewModel.ClearOutputCommand.Execute(null);

    /// <summary>
    /// An empty line when the window offers no input prompt or the prompt is dismissed.
    /// </summary>
    public async Task<string> ReadInputLineAsync(string extensionId, string invocationId, CancellationToken cancellationToken) =>
        _viewModel.RequestInputLine is { } request ? await request(cancellationToken) ?? "" : "";

    public void ShowNotification(string extensionId, string message, AutomationNotificationSeverity severity) =>
        _viewModel.StatusText = severity == AutomationNotificationSeverity.Warning
            ? $"{extensionId}: Warning: {message}"
            : $"{extensionId}: {message}";
}
