/*
 * Keeps a mobile preview feed in step with a page designer's editing scenario and passes commands
 * from the feed back to that designer. The constructor picks a designer, builds the first scenario
 * snapshot, then subscribes to designer, feed and project events. Each scenario change or project
 * rename pushes a fresh snapshot through Feed.Update. Commands are posted to the UI thread before
 * they touch the designer, and Dispose removes all three subscriptions.
 */
using Avalonia.Threading;
using Telsaren.Mobile.Layout;
using Telsaren.Studio.Models;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System.ComponentModel;

namespace Telsaren.Studio.ViewModels;

internal sealed class MobilePreviewScenarioBinding : IDisposable
{
    /// <summary>
    /// Built once from the preset catalogue and passed unchanged into every snapshot, so each
    /// scenario offers the same device list.
    /// </summary>
    private static readonly IReadOnlyList<MobilePreviewDevice> Devices = MobileDesignerScenarioPresets.DeviceCatalogue.Select(preset => new MobilePreviewDevice(preset.PresetId, preset.DisplayName)).ToArray();

    private readonly TelsarenProject _project;
    private readonly MobilePageDesignerViewModel _scenarioOwner;
    private bool _disposed;

    internal MobilePreviewScenarioFeed Feed { get; }

    internal MobilePreviewScenarioBinding(MainWindowViewModel owner, TelsarenProject project)
    {
        _project = project;
        var mobileTab = owner.ActiveTab as ItemTabViewModel;
        // The active tab wins only if it is a mobile page of this exact project instance;
        // otherwise the last open tab that matches is used, or null if none does.
        var candidateTab = mobileTab is { IsMobilePageFile: true } && ReferenceEquals(mobileTab.Project, project)
            ? mobileTab
            : owner.OpenTabs.OfType<ItemTabViewModel>().LastOrDefault(tab => ReferenceEquals(tab.Project, project) && tab.IsMobilePageFile);
        var candidateOwner = candidateTab?.MobileDesigner?.CreatePreviewScenarioOwner();
        // Used when no tab matched or the designer yields no owner: a standalone designer over a
        // placeholder page with its own undo history, starting from the device preset saved in
        // preferences.
        _scenarioOwner = candidateOwner ?? new MobilePageDesignerViewModel(new SourceFile { Name = "Preview", Kind = SourceKind.MobilePage }, null, new UndoManager(), PreferencesService.Load().MobileDesignerDevicePresetId);
        Feed = new MobilePreviewScenarioFeed(CreateScenario());
        _scenarioOwner.ScenarioChanged += Changed;
        Feed.CommandReceived += CommandReceived;
        project.PropertyChanged += ProjectChanged;
    }

    private void ProjectChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(TelsarenProject.Name))
        {
            Changed();
        }
    }

    private MobilePreviewScenario CreateScenario()
    {
        var scenario = _scenarioOwner.EditingScenario;
        return new MobilePreviewScenario(scenario.ToEnvironment(), scenario.IsDarkMode, _project.Name, scenario.DisplayName, scenario.PresetId, Devices, scenario.NavigationBarPlacement);
    }

    private void Changed()
    {
        Feed.Update(CreateScenario());
    }

    private void CommandReceived(MobilePreviewCommand command)
    {
        // Posting runs the command on the UI thread whatever thread raised it, but it runs later,
        // so Dispose may already have run; the flag check stops a disposed binding from changing
        // the designer. Unknown kinds, and ApplyPreset without an id, do nothing.
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposed)
            {
                return;
            }
            switch (command.Kind)
            {
                case MobilePreviewCommandKind.RotateOrientation:
                    _scenarioOwner.RotateEditingOrientation();
                    break;
                case MobilePreviewCommandKind.ToggleKeyboard:
                    _scenarioOwner.SetKeyboardShown(!_scenarioOwner.IsKeyboardShown);
                    break;
                case MobilePreviewCommandKind.ApplyPreset when command.PresetId != null:
                    _scenarioOwner.ApplyPreset(command.PresetId);
                    break;
                case MobilePreviewCommandKind.ToggleDarkMode:
                    _scenarioOwner.SetDarkMode(!_scenarioOwner.EditingScenario.IsDarkMode);
                    break;
            }
        });
    }

    public void Dispose()
    {
        _disposed = true;
        Feed.CommandReceived -= CommandReceived;
        _project.PropertyChanged -= ProjectChanged;
        _scenarioOwner.ScenarioChanged -= Changed;
    }
}
