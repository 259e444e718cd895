using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// The main window's part in application shutdown: ApplicationShutdownCoordinator asks it about
/// unsaved changes and an active debug session before the application exits.
/// </summary>
public partial class MainWindow
{
    private Window? _shutdownConfirmationDialog;

    private MainWindowViewModel? ShutdownViewModel => DataContext as MainWindowViewModel;

    public bool HasUnsavedChanges => ShutdownViewModel?.HasUnsavedChanges == true;

    public bool HasActiveDebugSession => ShutdownViewModel?.HasActiveDebugSession == true;

    async Task<ShutdownUnsavedChangesResult> IApplicationShutdownParticipant.ConfirmUnsavedChangesAsync()
    {
        var dialog = new UnsavedChangesDialog();
        await ShowShutdownConfirmationAsync(dialog);
        switch (dialog.Result)
        {
            case UnsavedChangesResult.Save:
                if (ShutdownViewModel is { } vm)
                    await vm.SaveSolutionCommand.ExecuteAsync(null);
                // A save that failed or was cancelled leaves changes behind, which keeps the
                // application open.
                return HasUnsavedChanges ? ShutdownUnsavedChangesResult.Cancel : ShutdownUnsavedChangesResult.Saved;
            case UnsavedChangesResult.DontSave:
                return ShutdownUnsavedChangesResult.DontSave;
            default:
                return ShutdownUnsavedChangesResult.Cancel;
        }
    }

    async Task<ShutdownActiveDebugSessionResult> IApplicationShutdownParticipant.ConfirmActiveDebugSessionAsync()
    {
        var dialog = new ActiveDebugSessionDialog();
        await ShowShutdownConfirmationAsync(dialog);
        return dialog.Result == ActiveDebugSessionResult.Quit
            ? ShutdownActiveDebugSessionResult.Quit
            : ShutdownActiveDebugSessionResult.Cancel;
    }

    void IApplicationShutdownParticipant.DiscardUnsavedChanges() => ShutdownViewModel?.DiscardUnsavedChanges();

    Task IApplicationShutdownParticipant.StopActiveDebugSessionAsync()
    {
        ShutdownViewModel?.StopCommand.Execute(null);
        return Task.CompletedTask;
    }

    void IApplicationShutdownParticipant.PrepareForShutdown() => ShutdownViewModel?.PrepareForShutdown();

    /// <summary>
    /// A repeated close request brings the open question forward, or the window when none is open.
    /// </summary>
    void IApplicationShutdownParticipant.ActivateShutdownConfirmationDialog()
    {
        if (_shutdownConfirmationDialog is { } dialog)
            dialog.Activate();
        else
            Activate();
    }

    /// <summary>
    /// Closing the last main window quits the application, so it goes through the same confirmation
    /// as File > Exit.
    /// </summary>
    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (e.CloseReason == WindowCloseReason.WindowClosing && !App.IsQuitting && HasUnsavedChanges
            && App.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop
            && !desktop.Windows.Any(window => window is MainWindow && !ReferenceEquals(window, this)))
        {
            e.Cancel = true;
            App.RequestShutdown();
        }
        base.OnClosing(e);
    }

    /// <summary>
    /// The solution's open tabs, active member and navigator expansion are remembered when the
    /// window closes, for "Restore open tabs when a project opens".
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        if (ShutdownViewModel is { } vm)
        {
            var preferences = PreferencesService.Load();
            vm.SaveProjectWorkspaceState(preferences);
            PreferencesService.Save(preferences);
        }
        base.OnClosed(e);
    }

    private async Task ShowShutdownConfirmationAsync(Window dialog)
    {
        _shutdownConfirmationDialog = dialog;
        try
        {
            await dialog.ShowDialog(this);
        }
        finally
        {
            _shutdownConfirmationDialog = null;
        }
    }
}
