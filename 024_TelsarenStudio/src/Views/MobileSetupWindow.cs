/*
 * Shows whether the tools for one mobile target are ready and offers the steps that fix what is
 * missing, for Mobile Preview, iOS Simulator, iOS Device, or a publish report passed in by the
 * caller. Every state change ends in Rebuild, which clears the scrolling body and recreates it
 * from the view model or from the held export report. The fields keep what must outlive a rebuild:
 * expander states, the scroll offset and the check in flight. Rechecks run asynchronously, and a
 * generation counter or the identity of a cancellation source makes sure only the newest check
 * touches the window. Opening links, picking folders and opening dialogs go through replaceable
 * delegates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Models.MobileDesigner;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Nonmodal window for Mobile toolchain readiness and setup.
/// </summary>
public sealed class MobileSetupWindow : Window
{
    /// <summary>
    /// Fallback download pages, used when no version-specific Xcode search or .NET installer page
    /// can be built from the report.
    /// </summary>
    private const string XcodeDownloadUrl = "https://developer.apple.com/download/all/?q=Xcode";
    private const string DotnetDownloadUrl = "https://dotnet.microsoft.com/download";
    /// <summary>
    /// Supplies the reports, checklists, recommendations and commands. The constructor subscribes
    /// to its PropertyChanged and OnWindowClosed unsubscribes.
    /// </summary>
    private readonly MainWindowViewModel _vm;
    /// <summary>
    /// Cleared and refilled on every Rebuild. Nothing placed in it survives a rebuild.
    /// </summary>
    private readonly StackPanel _body;
    private readonly ScrollViewer _scroll;
    private readonly ComboBox _targetSelector;
    private readonly Button _recheck;
    /// <summary>
    /// The target whose checklist is shown. It follows the selector index, but a window opened with
    /// an export report starts on IosDevice.
    /// </summary>
    private MobileExecutionTarget _shownTarget;
    /// <summary>
    /// Re-entrancy guard for Rebuild. A Rebuild requested while one is running only sets
    /// _rebuildPending, and FinishRebuild then runs a single follow-up, so several requests
    /// collapse into one.
    /// </summary>
    private bool _building;
    private bool _rebuildPending;
    /// <summary>
    /// Expanders are recreated on every rebuild, so their open or closed state is kept in these
    /// fields and handed to each new expander.
    /// </summary>
    private bool _advancedExpanded;
    private bool _reportExpanded;
    /// <summary>
    /// The open state of the Details expanders, keyed by setup area. Two checklist items of the
    /// same area therefore open and close together across rebuilds.
    /// </summary>
    private readonly HashSet<MobileSetupArea> _expandedDetails = [];
    /// <summary>
    /// Incremented by each recheck. For example, if check 1 is still running when check 2 starts,
    /// the counter is 2. When check 1 then ends, 1 differs from 2, so it leaves the feedback and
    /// the button alone.
    /// </summary>
    private long _checkGeneration;
    /// <summary>
    /// True from the start of a recheck until the newest one finishes. AddPreviewReadiness shows
    /// "Checking…" while it is set.
    /// </summary>
    private bool _checking;
    private readonly SelectableTextBlock _checkFeedback;
    private readonly SelectableTextBlock _externalOpenError;
    private readonly SelectableTextBlock _introduction;
    /// <summary>
    /// When non-null the window is in export mode. The report lives here, not in the view model,
    /// and each recheck replaces it with a new copy.
    /// </summary>
    private MobileReadinessReport? _exportReport;
    /// <summary>
    /// The source of the export recheck now running. A finishing check compares itself with this
    /// field by reference to learn whether it is still current.
    /// </summary>
    private System.Threading.CancellationTokenSource? _exportCheckCancellation;
    /// <summary>
    /// Set when the window closes, so async work that completes later stops touching the controls.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Set when an external step is started in export mode. OnWindowActivated reads it to recheck
    /// once the user comes back to the window.
    /// </summary>
    private bool _exportExternalPending;

    /// <summary>Testability hook. Production opens the target through the shell.</summary>
    internal Action<ProcessStartInfo> OpenExternal { get; set; } = static startInfo =>
    {
        using var ignored = Process.Start(startInfo);
    };

    /// <summary>
    /// Raised at the end of every finished rebuild, after layout and the scroll offset restore.
    /// </summary>
    internal event Action? Rebuilt;

    /// <summary>
    /// When these pickers and openers are null, the window falls back to StorageProvider pickers
    /// and to opening its own dialogs.
    /// </summary>
    internal Func<Task<string?>>? PickDotnetFolder { get; set; }

    internal Func<Task<string?>>? PickXcodeApplication { get; set; }

    internal Func<Task>? OpenAppleConnection { get; set; }

    internal Func<Task>? OpenProjectSettings { get; set; }

    /// <summary>
    /// Opens in normal mode, with reports taken from the view model.
    /// </summary>
    public MobileSetupWindow(MainWindowViewModel vm)
        : this(vm, null)
    {
    }

    // Written for this version: the window's layout (target picker and Recheck on top, the
    // rebuilt checklist in the scroller, feedback and Close at the bottom). An export report opens
    // the publish entry (index 3), shown as an iOS Device target.
    internal MobileSetupWindow(MainWindowViewModel vm, MobileReadinessReport? exportReport)
    {
        _vm = vm;
        _exportReport = exportReport;
        _shownTarget = exportReport is null ? MobileExecutionTarget.MobilePreview : MobileExecutionTarget.IosDevice;
        Title = "Mobile Setup";
        Width = 720; Height = 640; MinWidth = 480; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The item order must match OnTargetSelectionChanged: index 0 is Preview, 1 Simulator, 3
        // builds a publish report, and 2 and 3 both map to IosDevice.
        _targetSelector = new ComboBox
        {
            Name = "MobileSetupTarget", MinWidth = 200,
            ItemsSource = new[] { "Mobile Preview", "iOS Simulator", "iOS Device", "Publish" },
            SelectedIndex = exportReport is null ? 0 : 3
        };
        _recheck = new Button { Name = "MobileSetupRecheck", Content = "Recheck" };
        _introduction = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        _checkFeedback = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _externalOpenError = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, Foreground = Brushes.IndianRed };
        _body = new StackPanel { Spacing = 10 };
        _scroll = new ScrollViewer { Content = _body, Padding = new Thickness(16, 8) };
        var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _targetSelector, _recheck } };
        var header = new StackPanel { Spacing = 8, Margin = new Thickness(16, 12), Children = { top, _introduction } };
        var footer = new StackPanel { Spacing = 6, Margin = new Thickness(16, 8), Children = { _checkFeedback, _externalOpenError, close } };
        DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
        DockPanel.SetDock(footer, Avalonia.Controls.Dock.Bottom);
        // Header and footer are docked, so _scroll, added last, fills the space left between them.
        Content = new DockPanel { Children = { header, footer, _scroll } };
        // Handlers are attached only after the initial SelectedIndex is set, so that first
        // selection does not fire OnTargetSelectionChanged.
        _targetSelector.SelectionChanged += OnTargetSelectionChanged;
        _recheck.Click += OnRecheckClick;
        close.Click += OnCloseClick;
        _externalOpenError.PropertyChanged += OnExternalOpenErrorPropertyChanged;
        Activated += OnWindowActivated;
        Closed += OnWindowClosed;
        KeyDown += async (_, args) =>
        {
            // Only Ctrl or Cmd combinations go further. Plain keys and other shortcuts are left
            // unhandled for the focused control.
            if (!args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control) && !args.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Meta)) return;
            if (args.Key == Avalonia.Input.Key.C) { await CopyFocusedTextAsync(); args.Handled = true; }
            else if (args.Key == Avalonia.Input.Key.A) { SelectAllFocusedText(); args.Handled = true; }
        };
        // The first Rebuild shows whatever report is cached. The check is then started without
        // awaiting it, and its finally block rebuilds again with the fresh result.
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        Rebuild();
        _ = RecheckShownTargetAsync();
    }

    /// <summary>
    /// An export report takes precedence. Otherwise this is the view model's cached report for the
    /// shown target, which may be null before any check.
    /// </summary>
    internal MobileReadinessReport? ShownReport => _exportReport ?? _vm.MobileSetupReportFor(_shownTarget);

    /// <summary>
    /// Markdown blocks are tested first, then plain selectable text. Any other focused element
    /// makes Ctrl/Cmd+C do nothing.
    /// </summary>
    private async Task CopyFocusedTextAsync()
    {
        if (FocusManager?.GetFocusedElement() is MobileSetupMarkdown markdown)
        {
            await markdown.CopySelectionAsync();
        }
        else if (FocusManager?.GetFocusedElement() is SelectableTextBlock text)
        {
            text.Copy();
        }
    }

    private void SelectAllFocusedText()
    {
        if (FocusManager?.GetFocusedElement() is MobileSetupMarkdown markdown)
        {
            markdown.SelectAll();
        }
        else if (FocusManager?.GetFocusedElement() is SelectableTextBlock text)
        {
            text.SelectAll();
        }
    }

    /// <summary>
    /// Runs one check for the shown target. It disables Recheck, clears both message lines, awaits
    /// the core check and turns success, cancellation or failure into a feedback line. If it is
    /// still the newest check, it finally restores the button and rebuilds.
    /// </summary>
    private async Task RecheckShownTargetAsync(bool forceRecheck = false)
    {
        var generation = ++_checkGeneration;
        _checking = true;
        _recheck.Content = "Checking…";
        _recheck.IsEnabled = false;
        _externalOpenError.Text = "";
        _checkFeedback.Text = "";
        _checkFeedback.IsVisible = true;
        try
        {
            await CheckShownTargetCoreAsync(forceRecheck);
            // An older overlapping check reaching this point does not overwrite the newer check's
            // feedback.
            if (!_closed && generation == _checkGeneration)
            {
                _checkFeedback.Text = $"Checked at {DateTime.Now:HH:mm:ss}.";
                _checkFeedback.IsVisible = true;
            }
        }
        catch (OperationCanceledException)
        {
            if (!_closed && generation == _checkGeneration)
            {
                _checkFeedback.Text = "Check cancelled.";
                _checkFeedback.IsVisible = true;
            }
        }
        catch (Exception)
        {
            if (!_closed && generation == _checkGeneration)
            {
                _checkFeedback.Text = "Could not complete the check. Press Recheck to try again.";
                _checkFeedback.IsVisible = true;
            }
        }
        finally
        {
            // Only the newest check re-enables Recheck and rebuilds. Older ones leave the button
            // on "Checking…" until the newest one ends.
            if (!_closed && generation == _checkGeneration)
            {
                _checking = false;
                _recheck.Content = "Recheck";
                _recheck.IsEnabled = true;
                Rebuild();
            }
        }
    }

    /// <summary>
    /// Normal mode hands the check to the view model. Export mode rechecks the held report itself:
    /// it cancels any earlier export check, shows a blocked placeholder while waiting, then adopts
    /// the result or closes the window.
    /// </summary>
    private async Task CheckShownTargetCoreAsync(bool forceRecheck)
    {
        if (_exportReport is null)
        {
            await _vm.CheckMobileSetupTargetAsync(_shownTarget, forceRecheck);
            return;
        }

        // Cancelling the previous source makes its await end early. Its ReferenceEquals tests
        // below then fail, so its result is discarded.
        _exportCheckCancellation?.Cancel();
        using var cancellation = new System.Threading.CancellationTokenSource();
        _exportCheckCancellation = cancellation;
        // Any external step the user started counts as covered by this recheck.
        _exportExternalPending = false;
        try
        {
            // During the wait the held report is marked Blocked and not authorising without
            // recheck. The view built from it therefore cannot present a stale ready state.
            _exportReport = _exportReport with
            {
                State = MobileReadinessState.Blocked,
                AuthorisesWithoutRecheck = false
            };
            Rebuild();
            var rechecked = await _vm.CheckMobileExportSetupAsync(_exportReport.Context, cancellation.Token);
            if (!_closed && ReferenceEquals(_exportCheckCancellation, cancellation))
            {
                // A null result means the window has nothing left to show, so it closes and keeps
                // no report.
                if (rechecked is null)
                {
                    Close(); // The publishing project no longer exists.
                    return;
                }
                _exportReport = rechecked;
                _externalOpenError.Text = "";
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // A failure turns the report into a Blocked copy whose only recovery action is the
            // error text, which also appears in the red line.
            if (!_closed && ReferenceEquals(_exportCheckCancellation, cancellation))
            {
                _externalOpenError.Text = "Could not recheck this export: " + error.Message;
                _exportReport = _exportReport with
                {
                    State = MobileReadinessState.Blocked,
                    RecoveryActions = ["Could not recheck this export: " + error.Message],
                    AuthorisesWithoutRecheck = false
                };
            }
        }
        finally
        {
            // The field is cleared only while it still refers to this check, so a newer check's
            // source is never dropped.
            if (!_closed && ReferenceEquals(_exportCheckCancellation, cancellation))
            {
                _exportCheckCancellation = null;
            }
        }
    }

    /// <summary>
    /// Normal mode tells the view model about the external step. Export mode has no view-model
    /// report to update, so it sets a flag that triggers a recheck when the window is activated
    /// again.
    /// </summary>
    private void BeginExternalStep(MobileSetupArea area)
    {
        if (_exportReport is null)
        {
            _vm.BeginMobileSetupExternalStep(_shownTarget, area);
        }
        else
        {
            _exportExternalPending = true;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // In export mode the host report and the catalogue status do not feed the shown report, so
        // changes to them are ignored. Setup action progress and running state still rebuild.
        if (_exportReport is not null &&
            args.PropertyName is nameof(MainWindowViewModel.SelectedMobileHostReport) or
                nameof(MainWindowViewModel.MobileHostCatalogueStatus))
            return;
        if (args.PropertyName is nameof(MainWindowViewModel.SelectedMobileHostReport) or
            nameof(MainWindowViewModel.MobileHostCatalogueStatus) or
            nameof(MainWindowViewModel.MobileSetupActionProgress) or
            nameof(MainWindowViewModel.MobileSetupActionRunning))
        {
            Rebuild();
        }
    }

    internal MobileExecutionTarget ShownTarget => _shownTarget;

    internal void Refresh() => Rebuild();

    /// <summary>
    /// Rebuilds the whole body. Preview in normal mode gets only a status panel. Other targets get
    /// the publishing header and iOS support panel first, then, unless project diagnostics stop the
    /// page, the checklist followed by an Advanced expander. That expander holds the Xcode and .NET
    /// choices, the compatibility list and the report details.
    /// </summary>
    private void Rebuild()
    {
        if (_building)
        {
            _rebuildPending = true;
            return;
        }
        // The offset is captured before clearing, since an emptied body would lose it.
        // FinishRebuild puts it back after layout.
        var scrollOffset = _scroll.Offset;
        _building = true;
        _body.Children.Clear();
        // For example, with no export report and no open project the title becomes "Mobile Setup —
        // Mobile". An export adds " for " and the context's operation.
        Title = "Mobile Setup" + (_exportReport is null
            ? ""
            : " for " + _exportReport.Context.Operation) + " — " +
            (_vm.ApplicationProject?.Name ?? "Mobile");
        _introduction.IsVisible = _exportReport is null;
        _introduction.Text = _shownTarget == MobileExecutionTarget.MobilePreview
            ? "Check the Mobile Preview runtime bundled with Studio."
            : "Studio uses these tools to run and debug your app on a device or simulator.";
        // Mobile Preview has no checklist or toolchain choices, so it stops after its status
        // panel.
        if (_exportReport is null && _shownTarget == MobileExecutionTarget.MobilePreview)
        {
            AddPreviewReadiness();
            FinishRebuild(scrollOffset);
            return;
        }

        var report = ShownReport;
        // In normal mode the view model may return null before a check. In export mode the items
        // always come from the held report.
        var items = _exportReport is null
            ? _vm.CurrentMobileSetupChecklist(_shownTarget)
            : MobileSetupChecklist.FromReport(_exportReport);
        // Publishing-project diagnostics are gathered only for App Store IPA exports. Any entry
        // means the project has to be fixed first, and the page stops after the iOS support panel.
        var seedPublishingProject = _exportReport?.Context.ExportMethod == MobileExportMethod.AppStoreIpa
            ? _vm.MobilePublishingProjectDiagnostics()
            : Array.Empty<MobileExportDiagnostic>();
        if (_exportReport?.Context.ExportMethod == MobileExportMethod.AppStoreIpa)
        {
            _body.Children.Add(new SelectableTextBlock
            {
                Text = "Publishing setup for " + _vm.ApplicationProject?.Name,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            if (seedPublishingProject.Count != 0)
            {
                // The solution and project are captured at build time. The callback does nothing
                // if either has changed since, so settings never open for a different project than
                // this report describes.
                var intendedSolution = _vm.CurrentSolution;
                var intendedProject = _vm.ApplicationProject;
                _body.Children.Add(MobilePublishingProjectDetails.CreateRequiredPanel(
                    seedPublishingProject,
                    async () =>
                {
                    if (!ReferenceEquals(_vm.CurrentSolution, intendedSolution) ||
                        !ReferenceEquals(_vm.ApplicationProject, intendedProject))
                        return;
                    if (OpenProjectSettings is { } openSettings)
                        await openSettings();
                    else
                        await MobilePublishingProjectDetails.OpenAsync(_vm, this);
                    // After the settings are closed, a forced recheck shows whether the
                    // diagnostics are resolved, unless the window closed meanwhile.
                    if (!_closed)
                        await RecheckShownTargetAsync(forceRecheck: true);
                }));
            }
            else
            {
                _body.Children.Add(new SelectableTextBlock
                {
                    Text = "Bundle identifier: " + _exportReport.Context.ExportBundleIdentifier,
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "setup-secondary" }
                });
            }
        }
        // Returns the action row of the iOS support panel, or a detached panel when the report's
        // OS is not osx. A button added to a detached panel never appears.
        var publishingRow = AddManagedIosSupport(report);
        if (_exportReport?.Context.ExportMethod == MobileExportMethod.AppStoreIpa &&
            OperatingSystem.IsMacOS())
        {
            var publishingContext = _exportReport.Context;
            var connect = new Button
            {
                Content = "Connect App Store Connect…",
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = seedPublishingProject.Count == 0
            };
            connect.Click += async (_, _) =>
            {
                // The diagnostics are read again at click time. If new ones exist, a rebuild shows
                // them in place of opening the connection.
                if (_vm.MobilePublishingProjectDiagnostics().Count != 0)
                {
                    Rebuild();
                    return;
                }
                // The current project must still be the one in the export context. That means a
                // Mobile project, solution and project ids that parse as GUIDs equal to the
                // context's, and the same resolved bundle identifier. Any difference refuses the
                // connection.
                if (_vm.ApplicationProject is not
                        { Type: Models.ProjectType.Mobile } app ||
                    !Guid.TryParse(_vm.CurrentSolution?.Id, out var sourceSolution) ||
                    sourceSolution != publishingContext.SolutionId ||
                    !Guid.TryParse(app.Id, out var sourceProject) ||
                    sourceProject != publishingContext.ProjectId ||
                    MobileExportSettings.Resolve(app).BundleIdentifier !=
                        publishingContext.ExportBundleIdentifier)
                {
                    _externalOpenError.Text =
                        "The selected Mobile project changed. Close and reopen Mobile Setup for the intended project.";
                    return;
                }
                if (OpenAppleConnection is { } openAppleConnection)
                    await openAppleConnection();
                else
                    await MobileAppleConnectionWindow.OpenAsync(_vm, this);
            };
            publishingRow.Children.Add(connect);
        }
        // With project diagnostics present, the checklist and the advanced section are withheld.
        if (seedPublishingProject.Count != 0)
        {
            FinishRebuild(scrollOffset);
            return;
        }

        // Every target other than IosDevice is labelled as the simulator here. In export mode the
        // shown target is always IosDevice.
        var focusTarget = _shownTarget == MobileExecutionTarget.IosDevice ? "iOS Device" : "iOS Simulator";
        var checklist = new StackPanel { Spacing = 12 };
        _body.Children.Add(checklist);
        // App Store publishing already has its own header above, so the checklist heading is left
        // out.
        if (_exportReport?.Context.ExportMethod != MobileExportMethod.AppStoreIpa)
        {
            checklist.Children.Add(new SelectableTextBlock
            {
                Text = "Checklist for " + focusTarget,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            });
        }
        // With no items, no report, or a report still NotChecked, a placeholder stands in for the
        // rows.
        if (items is null || report is null || report.State == MobileReadinessState.NotChecked)
        {
            checklist.Children.Add(new SelectableTextBlock
            {
                Text = "Not checked yet. Press Recheck.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        else
        {
            foreach (var item in items)
                checklist.Children.Add(CreateChecklistRow(item, report));
            // EnvironmentChangedNote may return null, in which case no note is added.
            var note = MobileSetupChecklist.EnvironmentChangedNote(report);
            if (note is not null)
                checklist.Children.Add(new SelectableTextBlock
                {
                    Text = note,
                    TextWrapping = TextWrapping.Wrap,
                    Classes = { "setup-secondary" }
                });
        }

        // True for a Blocked report carrying any "mob.xcode." diagnostic code, or one whose
        // affected phase is Xcode selection, Xcode version or iOS SDK. The Advanced section then
        // omits the Xcode choice panel.
        var xcodeInvalidatesSdk =
            report?.State is MobileReadinessState.Blocked or MobileReadinessState.Blocked &&
            (report.DiagnosticCodes.Any(code => code.StartsWith("mob.xcode.", StringComparison.Ordinal)) ||
                report.AffectedPhase is "xcode-selection" or "xcode-version" or "ios-sdk");
        // True when the .NET checklist item needs recovery or reports a withdrawn manifest. The
        // Advanced section then omits the .NET choice panel.
        var iosWorkloadNeedsRecovery =
            items?.Any(item => item.Area == MobileSetupArea.Dotnet && NeedsRecovery(item)) == true ||
            items?.Any(item => item.Area == MobileSetupArea.Dotnet &&
                                item.DiagnosticCodes.Contains("mob.manifest.withdrawn")) == true;
        var shouldAddXcodePanel = !xcodeInvalidatesSdk;
        var shouldAddDotnetPanel = !iosWorkloadNeedsRecovery;
        // The Add* helpers below append straight to _body. The count is recorded so that
        // everything appended after it can be moved into the Advanced panel.
        var directContentIndex = _body.Children.Count;
        if (shouldAddXcodePanel) AddXcodeChoice(report);
        if (shouldAddDotnetPanel) AddDotnetChoice(report);
        AddCompatibilityView();
        AddReportDetails(report);
        var advanced = new StackPanel { Spacing = 20, Margin = new Thickness(0, 12, 0, 0) };
        // The children are copied to an array first, because the loop removes them from
        // _body.Children while iterating.
        var children = _body.Children.Skip(directContentIndex).ToArray();
        foreach (var child in children)
        {
            _body.Children.Remove(child);
            advanced.Children.Add(child);
        }
        // The expander opens as it was before the rebuild, and the handler below records later
        // toggles.
        var advancedExpander = new Expander
        {
            Header = "Advanced",
            Content = advanced,
            IsExpanded = _advancedExpanded
        };
        advancedExpander.PropertyChanged += (_, args) =>
        {
            if (args.Property == Expander.IsExpandedProperty)
                _advancedExpanded = advancedExpander.IsExpanded;
        };
        _body.Children.Add(advancedExpander);
        FinishRebuild(scrollOffset);
    }

    /// <summary>
    /// UpdateLayout measures the new content first. Without it the restored offset would be set
    /// against the cleared, empty extent. One deferred rebuild runs only after the guard is
    /// released.
    /// </summary>
    private void FinishRebuild(Vector scrollOffset)
    {
        UpdateLayout();
        _scroll.Offset = scrollOffset;
        _building = false;
        Rebuilt?.Invoke();
        if (_rebuildPending)
        {
            _rebuildPending = false;
            Rebuild();
        }
    }

    /// <summary>
    /// While a check runs the state is shown as Checking, whatever the cached report says. "Ready"
    /// needs both the Ready state and IsReady. Unknown states read "Not checked yet".
    /// </summary>
    private void AddPreviewReadiness()
    {
        var report = _vm.MobilePreviewSetupReport;
        var state = _checking ? Services.MobileReadinessState.Checking : report?.State;
        var ready = state == Services.MobileReadinessState.Ready && (report?.IsReady ?? false);
        var title = ready ? "Ready" : state switch
        {
            Services.MobileReadinessState.Checking => "Checking…",
            Services.MobileReadinessState.Blocked => "Action needed",
            Services.MobileReadinessState.Cancelled => "Check cancelled",
            _ => "Not checked yet"
        };
        var panel = new StackPanel { Spacing = 10 };
        var header = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 4
        };
        header.Children.Add(new SelectableTextBlock { Text = "Mobile Preview", FontWeight = FontWeight.SemiBold });
        var status = new SelectableTextBlock { Text = ready ? "✓" : title };
        status.Classes.Add(ready ? "setup-success" : _checking ? "setup-secondary" : "setup-warning");
        // Screen readers get the full title even when the visible status is only a check mark.
        AutomationProperties.SetName(status, title);
        header.Children.Add(status);
        panel.Children.Add(header);
        // The report's message appears only for a finished, not-ready result with non-empty text.
        if (!ready && !_checking && report?.Message is { Length: > 0 } message)
        {
            panel.Children.Add(new SelectableTextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        }
        _body.Children.Add(panel);
    }

    /// <summary>
    /// The states that call for recovery UI: inline tool choices, the Details expander content and
    /// the row highlight.
    /// </summary>
    private static bool NeedsRecovery(MobileSetupChecklistItem item) =>
        item.State is MobileSetupItemState.ActionRequired or MobileSetupItemState.InProgress or
            MobileSetupItemState.Blocked or MobileSetupItemState.Blocked or
            MobileSetupItemState.NeedsRecheck;

    /// <summary>
    /// Builds one bordered row: the title and status header, then inline Xcode or .NET choices when
    /// recovery is needed, then explanations and actions. Xcode, .NET and Signing rows put text
    /// into a collapsible Details expander, while the buttons that open tools go straight into the
    /// row so they stay visible.
    /// </summary>
    private Border CreateChecklistRow(MobileSetupChecklistItem item, MobileReadinessReport? report)
    {
        var content = new StackPanel { Spacing = 10 };
        var header = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            ItemSpacing = 8,
            LineSpacing = 4
        };
        header.Children.Add(new SelectableTextBlock
        {
            Text = item.Title,
            FontWeight = FontWeight.SemiBold
        });
        var status = new SelectableTextBlock
        {
            Text = item.State == MobileSetupItemState.Ready ? "✓" : item.StatusText
        };
        // Ready is green, NotChecked and Checking are secondary, and every other state uses the
        // warning style.
        status.Classes.Add(item.State == MobileSetupItemState.Ready
            ? "setup-success"
            : item.State is MobileSetupItemState.NotChecked or MobileSetupItemState.Checking
                ? "setup-secondary"
                : "setup-warning");
        AutomationProperties.SetName(status, item.StatusText);
        header.Children.Add(status);
        content.Children.Add(header);
        if (NeedsRecovery(item) && item.Area == MobileSetupArea.Xcode)
            AddXcodeChoice(report, content);
        if (NeedsRecovery(item) &&
            (item.Area == MobileSetupArea.Dotnet ||
             item.Area == MobileSetupArea.Dotnet &&
                item.DiagnosticCodes.Contains("mob.manifest.withdrawn")))
            AddDotnetChoice(report, content);
        // Other areas have no Details expander. Their explanations and actions land directly in
        // the row content.
        var details = item.Area is MobileSetupArea.Xcode or MobileSetupArea.Dotnet
            or MobileSetupArea.Signing
            ? new StackPanel { Spacing = 8 }
            : content;
        // Extra guidance on installing Xcode, shown only for a missing or unsupported Xcode.
        if (item.Area == MobileSetupArea.Xcode && item.DiagnosticCodes.Any(static code =>
            code is "mob.xcode.absent" or "mob.xcode.version.unsupported"))
        {
            details.Children.Add(new SelectableTextBlock
            {
                Text = "Get Xcode opens Apple's downloads for the compatible version. "
                    + "Apple may ask you to sign in. Open the downloaded archive, then choose the extracted Xcode.app. "
                    + "You can keep it alongside another version. Recheck verifies the installation before native work resumes.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        // True for the Signing item of an App Store IPA export that has a next action. The plain
        // detail, found and needed text is then replaced by markdown instructions with links and a
        // copy button.
        var appleSigningAction = item.Area == MobileSetupArea.Signing &&
            report?.Context.ExportMethod == MobileExportMethod.AppStoreIpa &&
            item.NextAction is not null;
        if (item.State != MobileSetupItemState.Ready && !appleSigningAction)
        {
            if (item.Detail is not null)
                details.Children.Add(new SelectableTextBlock { Text = item.Detail, TextWrapping = TextWrapping.Wrap });
            if (item.Detected is not null)
                details.Children.Add(CreateCodeBlock("Found: " + item.Detected));
            if (item.Required is not null)
                details.Children.Add(CreateCodeBlock("Needed: " + item.Required));
        }
        if (item.NextAction is { } nextAction)
        {
            var actions = new StackPanel { Spacing = 8 };
            if (!appleSigningAction)
            {
                actions.Children.Add(new SelectableTextBlock
                {
                    Text = nextAction,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            if (appleSigningAction)
            {
                // The report cannot be null here: appleSigningAction requires
                // report?.Context.ExportMethod to equal AppStoreIpa, which is false for a null
                // report.
                var instructions = new MobileSetupMarkdown(AppStoreSigningInstructions(report!, nextAction));
                actions.Children.Add(instructions);
                var signingLinks = CreateActionRow();
                actions.Children.Add(signingLinks);
                var copy = new Button { Content = "Copy Instructions", HorizontalAlignment = HorizontalAlignment.Left };
                copy.Click += async (_, _) =>
                {
                    // Selecting all first makes the copy hold the whole instructions, whatever
                    // part the user had selected.
                    instructions.SelectAll();
                    await instructions.CopySelectionAsync();
                };
                signingLinks.Children.Add(copy);
                // Each link opens through OpenExternal. Only a successful open clears the error
                // and marks an external step, and a failure shows the error text.
                void AddSigningLink(string label, string url)
                {
                    var link = new Button { Content = label, HorizontalAlignment = HorizontalAlignment.Left };
                    link.Click += (_, _) =>
                    {
                        try
                        {
                            OpenExternal(new ProcessStartInfo(url) { UseShellExecute = true });
                            _externalOpenError.Text = "";
                            BeginExternalStep(item.Area);
                        }
                        catch (Exception error)
                        {
                            _externalOpenError.Text = "Could not open Apple signing help: " + error.Message;
                        }
                    };
                    signingLinks.Children.Add(link);
                }
                AddSigningLink("Open Apple Profiles", "https://developer.apple.com/account/resources/profiles/list");
                AddSigningLink("Profile Setup Instructions", "https://developer.apple.com/help/account/provisioning-profiles/create-an-app-store-provisioning-profile/");
            }
            // The install button appears only for an ActionRequired or Blocked .NET item whose
            // report yields a workload description.
            if (item.Area == MobileSetupArea.Dotnet &&
                item.State is MobileSetupItemState.ActionRequired or MobileSetupItemState.Blocked &&
                Services.MobileWorkloadSetup.FromReport(report) is { } workload)
            {
                actions.Children.Add(new SelectableTextBlock
                {
                    Text = $"Install workload set {workload.WorkloadSet} with SDK {workload.DotnetSdk}. " +
                        "Terminal shows the download progress and may ask for your Mac administrator password. " +
                        "Return here and press Recheck afterwards.",
                    TextWrapping = TextWrapping.Wrap
                });
                var installIos = new Button
                {
                    Content = "Install iOS Workload",
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                installIos.Click += (_, _) =>
                {
                    // Declared outside the try, so a failure after Prepare succeeded can still
                    // call Delete on what was prepared. IO and access errors from that cleanup are
                    // ignored, so the message shown is the original error.
                    Services.MobileWorkloadSetup.Prepared? prepared = null;
                    try
                    {
                        prepared = workload.Prepare();
                        OpenExternal(prepared.StartInfo);
                        _externalOpenError.Text = "";
                    }
                    catch (Exception error)
                    {
                        if (prepared is not null)
                        {
                            try
                            {
                                prepared.Delete();
                            }
                            catch (IOException)
                            {
                            }
                            catch (UnauthorizedAccessException)
                            {
                            }
                        }
                        _externalOpenError.Text = "Could not open iOS workload setup: " + error.Message;
                        return;
                    }
                    // Reached only when opening succeeded. The step is recorded and the row is
                    // rebuilt.
                    BeginExternalStep(item.Area);
                    Rebuild();
                };
                // Added to the row, not to Details, so the button stays visible while Details is
                // collapsed.
                content.Children.Add(installIos);
            }
            // Null when the item's area and codes match no known download or instruction page.
            var external = ExternalActionFor(item, report);
            if (external is not null)
            {
                var openTool = new Button { Content = external.Value.Label, HorizontalAlignment = HorizontalAlignment.Left };
                openTool.Click += (_, _) =>
                {
                    try
                    {
                        OpenExternal(new ProcessStartInfo(external.Value.Url) { UseShellExecute = true });
                        _externalOpenError.Text = "";
                    }
                    catch (Exception error)
                    {
                        // The trusted official URL remains visible and can be copied manually.
                        _externalOpenError.Text = "Could not open " + external.Value.Url + ": " + error.Message;
                        return;
                    }
                    BeginExternalStep(item.Area);
                    Rebuild();
                };
                content.Children.Add(openTool);
            }
            // Simulator items are not among the areas with a Details expander, so these actions go
            // directly into the row.
            AddSimulatorGuidedActions(item, actions);
            details.Children.Add(actions);
        }
        // The expander is added only when the details are a separate panel that received at least
        // one child.
        if (!ReferenceEquals(details, content) && details.Children.Count != 0)
        {
            var detailsExpander = new Expander
            {
                Header = "Details",
                Content = details,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                IsExpanded = _expandedDetails.Contains(item.Area)
            };
            detailsExpander.PropertyChanged += (_, args) =>
            {
                if (args.Property != Expander.IsExpandedProperty) return;
                if (detailsExpander.IsExpanded) _expandedDetails.Add(item.Area);
                else _expandedDetails.Remove(item.Area);
            };
            content.Children.Add(detailsExpander);
        }
        // While a setup action runs on the simulator target, a horizontal row of guided actions,
        // in practice the Cancel button, is added to the Simulator row.
        if (item.Area == MobileSetupArea.Simulator &&
            _shownTarget == MobileExecutionTarget.IosSimulator &&
            _vm.MobileSetupActionRunning)
        {
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            AddSimulatorGuidedActions(item, actions);
            if (actions.Children.Count != 0)
                content.Children.Add(actions);
        }
        if (item.Area == MobileSetupArea.Simulator && _vm.MobileSetupActionRunning)
        {
            content.Children.Add(new SelectableTextBlock
            {
                Text = _vm.MobileSetupActionProgress.Length == 0 ? "Working…" : _vm.MobileSetupActionProgress,
                TextWrapping = TextWrapping.Wrap,
                Classes = { "setup-secondary" }
            });
        }
        var border = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = Brushes.Transparent
        };
        // Rows that need attention get the theme accent at 8% opacity. If the theme has no
        // SystemAccentColor resource, the background stays transparent.
        border.Background = item.State is MobileSetupItemState.ActionRequired or MobileSetupItemState.Blocked
            or MobileSetupItemState.NeedsRecheck or MobileSetupItemState.Blocked
            ? this.TryFindResource("SystemAccentColor", ActualThemeVariant, out var value)
                ? new SolidColorBrush((Color)value!, 0.08)
                : Brushes.Transparent
            : Brushes.Transparent;
        return border;
    }

    /// <summary>
    /// Builds the markdown signing guide. The summary comes from the report's "signing" required
    /// value, or the next action when that is absent. It is escaped, and occurrences of the bundle
    /// identifier are turned into inline code, followed by fixed numbered steps.
    /// </summary>
    private static string AppStoreSigningInstructions(
        MobileReadinessReport report,
        string nextAction)
    {
        var bundleIdentifier = report.Context.ExportBundleIdentifier ?? "";
        var summary = EscapeMarkdown(
            report.RequiredValues.GetValueOrDefault("signing") ?? nextAction);
        if (bundleIdentifier.Length > 0)
            summary = summary.Replace(EscapeMarkdown(bundleIdentifier), InlineCode(bundleIdentifier), StringComparison.Ordinal);
        return
            summary + "\n\n" +
            "1. **Check the bundle identifier.** Confirm that " + InlineCode(bundleIdentifier) +
            " matches the app you intend to publish. Change it in " +
            "**Project Settings > General > Bundle Identifier** if needed. " +
            "Keep the existing identifier when updating an existing app.\n\n" +
            "2. **Register the App ID.** Open **Certificates, Identifiers & Profiles** in your " +
            "**Apple Developer** account and register that exact App ID if needed. " +
            "An **Account Holder** or **Admin** can create the profile.\n\n" +
            "3. **Create the profile.** Under **Profiles**, click **+** and choose " +
            "**App Store Connect**. Select your App ID and the **Apple Distribution** " +
            "certificate whose private key is installed on this Mac, then generate and download the profile.\n\n" +
            "4. **Install the profile.** Double-click the downloaded `.mobileprovision` file " +
            "to install it in Xcode. Alternatively, use **Xcode > Settings > Apple Accounts > Download Manual Profiles**.\n\n" +
            "5. **Check signing again.** Return here, press **Recheck**, then retry **Publish**. " +
            "A development or Ad Hoc profile cannot be used for App Store Publish.\n\n" +
            "**Missing certificate?** Create an **Apple Distribution** certificate in " +
            "Xcode's account settings, or import it **with its private key** from the Mac that created it.";
    }

    /// <summary>
    /// Puts a backslash before each markdown-significant character, including the backslash itself.
    /// For example, "a*b" becomes "a\*b". Dots and hyphens pass through unchanged.
    /// </summary>
    private static string EscapeMarkdown(string value) =>
        string.Concat(value.Select(static character =>
            "\\`*_{}[]<>()!#|~".Contains(character) ? @"\" + character : character.ToString()));

    private static string InlineCode(string value)
    {
        // The fence length is the number of backticks plus one, so it is longer than any backtick
        // run inside the value. For example, "a`b" splits into 2 parts and becomes "`` a`b ``".
        // Line breaks become spaces, because a code span must stay on one line.
        var fence = new string('`', Math.Max(1, value.Split('`').Length));
        return fence + " " + value.ReplaceLineEndings(" ") + " " + fence;
    }

    /// <summary>
    /// Adds simulator repair actions, only for the Simulator item while the simulator target is
    /// shown. A running action gets only Cancel. A missing or unavailable simulator gets a device
    /// type picker with Create. A missing or incompatible runtime gets an install button.
    /// </summary>
    private void AddSimulatorGuidedActions(MobileSetupChecklistItem item, StackPanel actions)
    {
        if (item.Area != MobileSetupArea.Simulator || _shownTarget != MobileExecutionTarget.IosSimulator) return;
        if (_vm.MobileSetupActionRunning)
        {
            var cancel = new Button
            {
                Content = "Cancel",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            cancel.Click += (_, _) => _vm.CancelMobileSetupActionCommand.Execute(null);
            actions.Children.Add(cancel);
            return;
        }
        if (item.DiagnosticCodes.Contains("mob.sim.instance.missing") ||
            item.DiagnosticCodes.Contains("mob.sim.instance.unavailable"))
        {
            var report = _vm.MobileSetupReportFor(_shownTarget);
            var runtimeIds = report?.DetectedValues.GetValueOrDefault("simulator.runtimeIds", "") ?? "";
            // The runtime id list only decides whether creating is offered. Its value is not used
            // otherwise.
            if (runtimeIds.Length > 0)
            {
                // Parses the ';'-separated "Name=Identifier" entries, splitting at the last '=' so
                // a name may itself contain '='. For example, "Phone A=type.a" gives Name "Phone
                // A" and Identifier "type.a". Entries without '=' are dropped.
                var types = (report?.DetectedValues.GetValueOrDefault("simulator.deviceTypes", "") ?? "")
                    .Split(';')
                    .Select(static entry => entry.Trim())
                    .Where(static entry => entry.Length != 0 && entry.Contains('='))
                    .Select(static entry => (
                        Name: entry[..entry.LastIndexOf('=')],
                        Identifier: entry[(entry.LastIndexOf('=') + 1)..]))
                    .ToList();
                if (types.Count != 0)
                {
                    var picker = new ComboBox
                    {
                        ItemsSource = types.Select(type => type.Name).ToArray(),
                        SelectedIndex = 0,
                        MinWidth = 180,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    actions.Children.Add(picker);
                    var create = new Button
                    {
                        Content = "Create Simulator",
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    create.Click += (_, _) =>
                    {
                        // Math.Max maps a cleared selection (-1) to the first device type.
                        var type = types[Math.Max(0, picker.SelectedIndex)];
                        // The command is started without awaiting it. The immediate Rebuild shows
                        // whatever running state it has set so far, and later progress changes
                        // rebuild again through OnViewModelPropertyChanged.
                        _vm.CreateMobileSimulatorCommand.ExecuteAsync(type.Identifier);
                        Rebuild();
                    };
                    actions.Children.Add(create);
                }
            }
        }
        if (item.DiagnosticCodes.Contains("mob.sim.runtime.missing") ||
            item.DiagnosticCodes.Contains("mob.sim.runtime.incompatible"))
        {
            var install = new Button
            {
                Content = "Install Simulator Runtime",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            install.Click += (_, _) =>
            {
                _vm.InstallMobileSimulatorRuntimeCommand.ExecuteAsync(null);
                Rebuild();
            };
            actions.Children.Add(install);
        }
    }

    /// <summary>
    /// Maps an item to one external page. Cases are tried in order, so a .NET item carrying both an
    /// absent-SDK code and a pack code gets "Get .NET".
    /// </summary>
    private static (string Label, string Url)? ExternalActionFor(MobileSetupChecklistItem item, MobileReadinessReport? report)
    {
        switch (item.Area)
        {
            case MobileSetupArea.Xcode
                when item.DiagnosticCodes.Contains("mob.xcode.absent")
                  || item.DiagnosticCodes.Contains("mob.xcode.version.unsupported")
                  || item.DiagnosticCodes.Contains("mob.xcode.version.unknown"):
                return ("Get Xcode", XcodeDownloadFor(report));
            case MobileSetupArea.Dotnet
                when item.DiagnosticCodes.Any(static code =>
                        code is "mob.dotnet.absent" or "mob.dotnet.sdk.unsupported"):
                return ("Get .NET", DotnetDownloadFor(item, report));
            case MobileSetupArea.Dotnet
                when item.DiagnosticCodes.Any(static code =>
                        code is "mob.dotnet.pack.missing" or "mob.dotnet.pack.unsupported"
                             or "mob.dotnet.workloadset.unsupported"):
                return ("iOS Workload Instructions", "https://learn.microsoft.com/en-us/dotnet/core/tools/dotnet-workload-install");
            default:
                return null;
        }
    }

    private static string XcodeDownloadFor(MobileReadinessReport? report)
    {
        // Keeps Supported or Recommended combinations whose architecture equals the reported one
        // and whose Xcode value parses as a version, without duplicates. A null report yields an
        // empty list and therefore the general downloads page.
        var releases = report?.Context.CompatibilityMetadata.Manifest.Combinations
            .Where(combination =>
                combination.Status is MobileManifestStatus.Supported or MobileManifestStatus.Recommended &&
                combination.Arch == report.DetectedValues.GetValueOrDefault("arch"))
            .Select(static combination => combination.Xcode)
            .Where(static version => Version.TryParse(version, out _))
            .Distinct(StringComparer.Ordinal)
            .ToArray() ?? [];
        // Only a single unambiguous Xcode version gets a version-specific search;
        // otherwise Apple's general downloads page is used.
        return releases.Length == 1
            ? "https://developer.apple.com/download/all/?q=" + Uri.EscapeDataString("Xcode " + releases[0])
            : XcodeDownloadUrl;
    }

    private static string DotnetDownloadFor(MobileSetupChecklistItem item, MobileReadinessReport? report)
    {
        // The installer page applies only to a missing or unsupported SDK on an osx arm64 host.
        // Every other case gets the general download page.
        if (!item.DiagnosticCodes.Any(static code =>
                code is "mob.dotnet.absent" or "mob.dotnet.sdk.unsupported") ||
            report?.DetectedValues.GetValueOrDefault("os") != "osx" ||
            report.DetectedValues.GetValueOrDefault("arch") != "arm64")
        {
            return DotnetDownloadUrl;
        }
        // The "dotnet.sdk" value is preferred over "dotnet". For example, "1.2.3" parses with
        // Build 3 and Revision -1 and is accepted, while "1.2" has Build -1 and falls back to the
        // general page.
        if (!Version.TryParse(report.RequiredValues.GetValueOrDefault("dotnet.sdk") ??
                              report.RequiredValues.GetValueOrDefault("dotnet"), out var sdk) ||
            sdk.Build < 0 || sdk.Revision >= 0)
        {
            return DotnetDownloadUrl;
        }
        // Only exact three-part SDK versions map to an installer page.
        return "https://dotnet.microsoft.com/en-us/download/dotnet/thank-you/" +
               $"sdk-{sdk}-macos-arm64-installer";
    }

    /// <summary>
    /// Builds the Xcode picker, in the checklist row when a parent is given and otherwise in the
    /// body. It lists the discovered installations with a button to use each one that is not
    /// already selected, plus choosing a custom Xcode.app and returning to the system selection.
    /// </summary>
    private void AddXcodeChoice(MobileReadinessReport? report, Panel? parent = null)
    {
        var panel = new StackPanel { Spacing = 10 };
        (parent ?? _body).Children.Add(panel);
        // A semicolon-separated list, trimmed, with empty entries removed. It is empty when there
        // is no report or no value.
        var discovered = report?.DetectedValues.GetValueOrDefault("xcode.installed", "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? Array.Empty<string>();
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "Xcode to use",
            FontWeight = FontWeight.Bold
        });
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "Choose the Xcode installation Studio uses for Mobile builds.",
            TextWrapping = TextWrapping.Wrap
        });
        var selected = report?.DetectedValues.GetValueOrDefault("xcode.path", "");
        var saved = _vm.SelectedMobileHostXcodeChoice;
        // A saved choice outside the discovered installations is shown separately.
        if (saved is not null && !discovered.Any(path =>
            string.Equals(saved, path, StringComparison.Ordinal) ||
            saved.StartsWith(path + Path.DirectorySeparatorChar, StringComparison.Ordinal)))
        {
            panel.Children.Add(new SelectableTextBlock { Text = "Saved Xcode location" });
            panel.Children.Add(CreateCodeBlock(saved));
        }
        foreach (var applicationPath in discovered)
        {
            var row = CreateActionRow();
            // The installation matching the start of the detected xcode.path counts as current and
            // gets no "Use" button.
            var isSelected = selected?.StartsWith(applicationPath, StringComparison.Ordinal) == true;
            row.Children.Add(CreateCodeBlock(applicationPath, maxWidth: 320));
            if (!isSelected)
            {
                var use = new Button
                {
                    Content = "Use this Xcode",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    IsEnabled = _vm.CanSelectMobileTarget
                };
                use.Click += async (_, _) => await ApplyXcodeChoiceAsync(applicationPath);
                row.Children.Add(use);
            }
            panel.Children.Add(row);
        }
        var custom = CreateActionRow();
        panel.Children.Add(custom);
        var choose = new Button
        {
            Content = "Choose Xcode…",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = _vm.CanSelectMobileTarget
        };
        choose.Click += async (_, _) =>
        {
            try
            {
                string? path;
                if (PickXcodeApplication is { } pickApplication)
                {
                    path = await pickApplication();
                }
                else
                {
                    // The scope object is disposed as soon as the picker returns or throws.
                    using (App.BeginMacOSFilePickerEditMenuScope())
                    {
                        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                        {
                            Title = "Choose Xcode.app",
                            AllowMultiple = false,
                            FileTypeFilter =
                            [
                                new FilePickerFileType("Xcode application")
                                {
                                    Patterns = ["*.app"],
                                    AppleUniformTypeIdentifiers = ["com.apple.application-bundle"]
                                }
                            ]
                        });
                        // A cancelled picker or a file with no local path gives null, and nothing
                        // changes.
                        path = files.FirstOrDefault()?.TryGetLocalPath();
                    }
                }
                if (path is null) return;
                await ApplyXcodeChoiceAsync(path);
            }
            catch (Exception error)
            {
                _externalOpenError.Text = "Could not choose Xcode: " + error.Message;
            }
        };
        custom.Children.Add(choose);
        // Offered only while a saved Xcode choice exists to clear.
        if (_vm.SelectedMobileHostXcodeChoice is not null)
        {
            var automatic = new Button
            {
                Content = "Use the system selection instead",
                IsEnabled = _vm.CanSelectMobileTarget,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            automatic.Click += async (_, _) => await ApplyXcodeChoiceAsync(null);
            custom.Children.Add(automatic);
        }
    }

    /// <summary>
    /// A null path clears the saved choice, anything else selects it. A forced recheck runs here
    /// only in export mode or when the view model's selected target differs from the shown one. The
    /// window rebuilds in every case, even after an error.
    /// </summary>
    private async Task ApplyXcodeChoiceAsync(string? path)
    {
        try
        {
            if (path is null)
                await _vm.ClearMobileHostXcodeChoiceCommand.ExecuteAsync(null);
            else
                await _vm.SelectMobileHostXcodeCommand.ExecuteAsync(path);
            if (_exportReport is not null ||
                _vm.SelectedMobileTargetState?.SelectedTarget != _shownTarget)
                await RecheckShownTargetAsync(forceRecheck: true);
            _externalOpenError.Text = "";
        }
        catch (Exception error)
        {
            _externalOpenError.Text = "Could not select Xcode: " + error.Message;
        }
        Rebuild();
    }

    /// <summary>
    /// Builds the .NET installation panel: the current root, a folder picker, an
    /// automatic-discovery button when a root is selected, and a setup-log button when the log file
    /// exists.
    /// </summary>
    private void AddDotnetChoice(MobileReadinessReport? report, Panel? parent = null)
    {
        var panel = new StackPanel { Spacing = 10 };
        (parent ?? _body).Children.Add(panel);
        panel.Children.Add(new SelectableTextBlock
        {
            Text = ".NET installation",
            FontWeight = FontWeight.Bold
        });
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "Choose the folder containing dotnet and its installed SDKs and workloads.",
            TextWrapping = TextWrapping.Wrap
        });
        // The user's selected root takes precedence. Otherwise the root detected in the report is
        // shown, and nothing is shown when both are empty.
        var current = _vm.SelectedMobileHostDotnetRoot
            ?? report?.DetectedValues.GetValueOrDefault("dotnet.root");
        if (!string.IsNullOrEmpty(current))
        {
            panel.Children.Add(CreateCodeBlock(current));
        }
        var row = CreateActionRow();
        panel.Children.Add(row);
        var choose = new Button
        {
            Content = "Choose .NET Folder…",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = _vm.CanSelectMobileTarget
        };
        choose.Click += async (_, _) =>
        {
            try
            {
                string? path;
                if (PickDotnetFolder is { } pickFolder)
                {
                    path = await pickFolder();
                }
                else
                {
                    using (App.BeginMacOSFilePickerEditMenuScope())
                    {
                        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
                        {
                            Title = "Choose .NET installation folder",
                            AllowMultiple = false
                        });
                        path = folders.FirstOrDefault()?.TryGetLocalPath();
                    }
                }
                if (path is null) return;
                await _vm.SelectMobileHostDotnetCommand.ExecuteAsync(path);
                // The same recheck rule as ApplyXcodeChoiceAsync: forced only in export mode or
                // when the view model is focused on a different target.
                if (_exportReport is not null ||
                    _vm.SelectedMobileTargetState?.SelectedTarget != _shownTarget)
                    await RecheckShownTargetAsync(forceRecheck: true);
                _externalOpenError.Text = "";
            }
            catch (Exception error)
            {
                _externalOpenError.Text = "Could not select .NET installation: " + error.Message;
            }
            Rebuild();
        };
        row.Children.Add(choose);
        if (_vm.SelectedMobileHostDotnetRoot is not null)
        {
            var automatic = new Button
            {
                Content = "Use automatic .NET discovery",
                HorizontalAlignment = HorizontalAlignment.Left,
                IsEnabled = _vm.CanSelectMobileTarget
            };
            automatic.Click += async (_, _) =>
            {
                await _vm.ClearMobileHostDotnetChoiceCommand.ExecuteAsync(null);
                if (_exportReport is not null ||
                    _vm.SelectedMobileTargetState?.SelectedTarget != _shownTarget)
                    await RecheckShownTargetAsync(forceRecheck: true);
            };
            row.Children.Add(automatic);
        }
        var setupLog = _vm.MobileHostReadiness.ManagedToolchains.SetupLogPath;
        // File.Exists is false for a null or empty path, so the button appears only for an
        // existing log at build time.
        if (File.Exists(setupLog))
        {
            var openLog = new Button
            {
                Content = "Open Setup Log",
                HorizontalAlignment = HorizontalAlignment.Left
            };
            openLog.Click += (_, _) =>
            {
                try
                {
                    OpenExternal(new ProcessStartInfo(setupLog) { UseShellExecute = true });
                }
                catch (Exception error)
                {
                    _externalOpenError.Text = "Could not open the setup log: " + error.Message;
                }
            };
            row.Children.Add(openLog);
        }
    }

    /// <summary>
    /// The two style classes let the theme format the border and the text as code. By default the
    /// width is unbounded.
    /// </summary>
    private static Border CreateCodeBlock(string text, double maxWidth = double.PositiveInfinity)
    {
        var block = new Border
        {
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(4),
            MaxWidth = maxWidth
        };
        block.Classes.Add("setup-code");
        block.Child = new SelectableTextBlock { Text = text };
        ((SelectableTextBlock)block.Child).Classes.Add("setup-code-text");
        return block;
    }

    private static WrapPanel CreateActionRow() => new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Left,
        ItemSpacing = 8,
        LineSpacing = 8
    };

    /// <summary>
    /// Adds the iOS support panel and returns its action row. A report from another OS gets no
    /// panel and a detached empty row. A null report or a missing "os" value still builds the
    /// panel.
    /// </summary>
    private WrapPanel AddManagedIosSupport(MobileReadinessReport? report)
    {
        // Managed iOS support is only offered when the report comes from macOS.
        if (report?.DetectedValues.GetValueOrDefault("os") is { } reportedPlatform &&
            reportedPlatform != "osx")
            return new WrapPanel();
        var panel = new StackPanel { Spacing = 10 };
        _body.Children.Add(panel);
        var status = _vm.ManagedIosSupportStatus;
        // Managed support is a separate configuration from .NET's SDK selection. Both must be true.
        var usingManaged = status.Healthy && _vm.SelectedMobileHostDotnetRoot is not null;
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "iOS Support",
            FontWeight = FontWeight.Bold
        });
        // The message ladder is checked in order: managed and selected, healthy, installed but
        // unhealthy, update available, a user-chosen .NET root, and finally a first-time setup
        // prompt.
        panel.Children.Add(new SelectableTextBlock
        {
            Text = usingManaged
                ? "Managed iOS support is installed. Choose Use Managed iOS Support to use it in this Studio profile."
                : status.Healthy
                    ? "The iOS build tools are installed."
                    : status.Root is not null
                        ? "The iOS build tools need repair. Your apps and device choices are kept."
                        : status.UpdateAvailable
                            ? "This Studio needs updated iOS support. Setup keeps the tools used by your earlier Studio version."
                            : _vm.SelectedMobileHostDotnetRoot is not null
                                ? "Using your selected .NET installation. The checklist checks its SDK and iOS workload."
                                : "Set up the iOS build tools once. Studio downloads and checks the right versions for you.",
            TextWrapping = TextWrapping.Wrap
        });
        var actions = CreateActionRow();
        panel.Children.Add(actions);
        // Each button runs the manage command with the action's name, forces a recheck, then
        // rebuilds. It is enabled only while the view model allows toolchain management.
        void AddAction(string label, MobileToolchainAction action)
        {
            var button = new Button
            {
                Content = label,
                IsEnabled = _vm.CanManageMobileToolchains,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            button.Click += async (_, _) =>
            {
                await _vm.ManageMobileIosSupportCommand.ExecuteAsync(action.ToString());
                await RecheckShownTargetAsync(forceRecheck: true);
                Rebuild();
            };
            actions.Children.Add(button);
        }
        // The first action is Repair only when an installation exists and is unhealthy. Setup,
        // update, check and the "use managed" case all run Install.
        AddAction(usingManaged
                ? "Use Managed iOS Support"
                : status.Root is null
                    ? status.UpdateAvailable ? "Update iOS Support" : "Set Up iOS Support"
                    : status.Healthy ? "Check iOS Support" : "Repair iOS Support",
            status.Root is null || status.Healthy
                ? MobileToolchainAction.Install
                : MobileToolchainAction.Repair);
        // A healthy installation also offers Repair. For example, healthy without a selected root
        // shows "Check iOS Support" (Install), then "Repair iOS Support", plus Restore when
        // rollback is possible.
        if (status.Healthy)
            AddAction("Repair iOS Support", MobileToolchainAction.Repair);
        if (status.CanRollback)
            AddAction("Restore Previous iOS Support", MobileToolchainAction.Rollback);
        if (!_vm.MobileHostReadiness.CanInstallManagedToolchain)
        {
            panel.Children.Add(new SelectableTextBlock
            {
                Text = "This Studio installation cannot set up a qualified iOS toolchain. "
                    + "Update Studio, or repair missing native assets, then recheck.",
                TextWrapping = TextWrapping.Wrap
            });
        }
        if (!string.IsNullOrEmpty(_vm.MobileSetupActionProgress))
        {
            panel.Children.Add(new SelectableTextBlock
            {
                Text = _vm.MobileSetupActionProgress,
                TextWrapping = TextWrapping.Wrap
            });
        }
        if (_vm.MobileSetupActionRunning)
        {
            var cancel = new Button
            {
                Content = "Cancel Setup",
                Command = _vm.CancelMobileSetupActionCommand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            panel.Children.Add(cancel);
        }
        return actions;
    }

    /// <summary>
    /// Lists the ranked toolchain combinations. The view model supplies them in normal mode, and
    /// the export context ranks them in export mode. An empty result shows the Mac-only message,
    /// and Unsupported entries are never listed.
    /// </summary>
    private void AddCompatibilityView()
    {
        var panel = new StackPanel { Spacing = 10 };
        _body.Children.Add(panel);
        panel.Children.Add(new SelectableTextBlock
        {
            Text = "Compatible toolchains",
            FontWeight = FontWeight.Bold
        });
        var recommendations = _exportReport is null
            ? _vm.CurrentMobileSetupRecommendations(_shownTarget)
            : MobileSetupRecommendation.Rank(_exportReport.Context.CompatibilityMetadata, _exportReport);
        if (recommendations is null || recommendations.Count <= 0)
        {
            panel.Children.Add(new SelectableTextBlock
            {
                Text = "Native iOS tools require a Mac.",
                TextWrapping = TextWrapping.Wrap
            });
            return;
        }
        if (MobileSetupRecommendation.AnyNoActionRequired(recommendations))
        {
            panel.Children.Add(new SelectableTextBlock
            {
                Text = "No action is required.",
                TextWrapping = TextWrapping.Wrap
            });
        }

        foreach (var entry in recommendations.Where(entry => entry.Label != MobileSetupRecommendationLabel.Unsupported))
        {
            var row = new StackPanel { Spacing = 10 };
            // The conditional binds looser than "+", so " (selected)" is appended only to the
            // LabelText branch. An entry needing no action reads "Current tools" even when
            // selected, and the preview suffix applies to both.
            var label = entry.NoActionRequired ? "Current tools" : LabelText(entry)
                + (entry.IsCurrentSelection ? " (selected)" : "");
            if (entry.ChannelText == "preview")
                label += " (preview)";
            row.Children.Add(new SelectableTextBlock
            {
                Text = label,
                FontWeight = FontWeight.SemiBold
            });
            row.Children.Add(CreateCodeBlock(entry.SummaryText));
            if (entry.Label == MobileSetupRecommendationLabel.UpdateRequired)
            {
                row.Children.Add(new SelectableTextBlock
                {
                    Text = entry.ImplementationRemedy,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            else if (entry.Label == MobileSetupRecommendationLabel.AvailableWithSetup)
            {
                row.Children.Add(new SelectableTextBlock
                {
                    Text = entry.ChangesRequired == 1
                        ? "Needs 1 install or selection step."
                        : $"Needs {entry.ChangesRequired} install or selection steps.",
                    TextWrapping = TextWrapping.Wrap
                });
            }
            panel.Children.Add(row);
        }
    }

    /// <summary>
    /// Unsupported and any unlisted label fall to "Unsupported". Those entries are filtered out
    /// before display anyway.
    /// </summary>
    private static string LabelText(MobileSetupRecommendationEntry entry) => entry.Label switch
    {
        MobileSetupRecommendationLabel.Recommended => "Recommended",
        MobileSetupRecommendationLabel.Compatible => "Compatible",
        MobileSetupRecommendationLabel.AvailableWithSetup => "Setup required",
        MobileSetupRecommendationLabel.UpdateRequired => "Studio update or repair required",
        _ => "Unsupported"
    };

    /// <summary>
    /// Adds a collapsible plain-text report with a copy button. Nothing is added without a report.
    /// </summary>
    private void AddReportDetails(MobileReadinessReport? report)
    {
        if (report is null)
        {
            return;
        }
        var details = new Expander
        {
            Header = "Report details",
            FontSize = 13,
            IsExpanded = _reportExpanded
        };
        details.PropertyChanged += (_, args) =>
        {
            if (args.Property == Expander.IsExpandedProperty)
                _reportExpanded = details.IsExpanded;
        };
        var content = new StackPanel { Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        content.Children.Add(CreateCodeBlock(MobileSetupReportText.Compose(report)));
        var copy = new Button { Content = "Copy report", HorizontalAlignment = HorizontalAlignment.Left };
        // The copy composes the text from the same report object captured at build time. It does
        // nothing when the window has no clipboard.
        copy.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(MobileSetupReportText.Compose(report));
        };
        content.Children.Add(copy);
        details.Content = content;
        _body.Children.Add(details);
    }

    /// <summary>
    /// Ignored during a rebuild. Otherwise it drops any export check, builds a publish report only
    /// for index 3, maps the index to a target, starts an unforced check and rebuilds right away.
    /// </summary>
    private void OnTargetSelectionChanged(object? sender, SelectionChangedEventArgs args)
    {
        if (_building)
        {
            return;
        }
        _exportCheckCancellation?.Cancel();
        _exportCheckCancellation = null;
        _exportReport = _targetSelector.SelectedIndex == 3 ? _vm.CreateMobilePublishSetupReport() : null;
        _exportExternalPending = false;
        _shownTarget = _targetSelector.SelectedIndex switch
        {
            0 => MobileExecutionTarget.MobilePreview,
            1 => MobileExecutionTarget.IosSimulator,
            _ => MobileExecutionTarget.IosDevice
        };
        RecheckShownTargetAsync();
        Rebuild();
    }

    /// <summary>
    /// Recheck from the button always forces a fresh check, whereas a target change does not.
    /// </summary>
    private void OnRecheckClick(object? sender, RoutedEventArgs args) =>
        RecheckShownTargetAsync(forceRecheck: true);

    /// <summary>
    /// Shows the red error line exactly when its text is not blank, so code elsewhere only has to
    /// set or clear the text.
    /// </summary>
    private void OnExternalOpenErrorPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == TextBlock.TextProperty)
        {
            _externalOpenError.IsVisible = !string.IsNullOrWhiteSpace(_externalOpenError.Text);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs args) => Close();

    /// <summary>
    /// Normal mode tells the view model that focus came back. Export mode rechecks only after an
    /// external step was started, and that recheck clears the pending flag.
    /// </summary>
    private async void OnWindowActivated(object? sender, EventArgs args)
    {
        if (_exportReport is null)
        {
            _vm.NotifyMobileSetupFocusReturned();
        }
        else if (_exportExternalPending)
        {
            await RecheckShownTargetAsync(forceRecheck: true);
        }
    }

    /// <summary>
    /// The flag is set first so checks that finish later leave the controls alone. Unsubscribing
    /// stops view-model changes from rebuilding a closed window.
    /// </summary>
    private void OnWindowClosed(object? sender, EventArgs args)
    {
        _closed = true;
        _exportCheckCancellation?.Cancel();
        _vm.PropertyChanged -= OnViewModelPropertyChanged;
    }

    private void OnCancelSetupClick(object? sender, RoutedEventArgs args) =>
        _vm.CancelMobileSetupActionCommand.Execute(null);

    private void OnInstallSimulatorRuntimeClick(object? sender, RoutedEventArgs args)
    {
        _vm.InstallMobileSimulatorRuntimeCommand.ExecuteAsync(null);
        Rebuild();
    }
}
