/*
 * Shows a modal Avalonia window for choosing how a mobile build leaves the studio: an IPA export
 * only, an upload to a TestFlight group, or the App Store listing editor. RefreshAsync runs when
 * the window opens, on Recheck and after the Apple connection window closes. It loads the saved
 * connection, restores the last destination once, runs the Inspect preflight and fills the group
 * list and context text. Update recomputes labels, visibility and enablement from the destination
 * index, _busy, _report and the selected group. Async handlers recheck IsCurrent before acting,
 * and a successful Publish click sets Selection just before Close.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.Services;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed class MobilePublishWindow : Window
{
    private readonly MainWindowViewModel _vm;
    private readonly TelsarenProject? _project;
    /// <summary>
    /// Kept as a plain object only so IsCurrent can compare it by reference with the view model's
    /// current solution.
    /// </summary>
    private readonly object? _solution;
    /// <summary>
    /// These three values are snapshotted at construction; IsCurrent compares fresh settings
    /// against them, so editing the bundle identifier, version or build number makes this window
    /// stale.
    /// </summary>
    private readonly string _bundle;
    private readonly string _version;
    private readonly int _authoredNumber;
    private readonly bool _isMacOS;
    private readonly MobilePublishingConnectionStore _connections;
    private readonly MobilePublicationStore _store;
    private readonly MobilePublicationService _service;
    private readonly ComboBox _destination;
    private readonly ComboBox _groups;
    private readonly TextBlock _context;
    private readonly TextBlock _status;
    private readonly TextBlock _outcome;
    private readonly Button _publish;
    private readonly Button _stop;
    /// <summary>
    /// Cancelled when the window closes; its token is passed to Inspect so an in-flight preflight
    /// can stop.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Stays null until a refresh finds a saved connection for this project.
    /// </summary>
    private MobilePublishingConnection? _connection;
    /// <summary>
    /// Cleared at the start of every refresh, so a non-null value means the latest preflight
    /// finished and was accepted.
    /// </summary>
    private MobilePublicationPreflight? _report;
    /// <summary>
    /// Set on the first refresh that finds a connection, so the saved destination is applied only
    /// once and later rechecks keep the user's choice.
    /// </summary>
    private bool _initialised;
    private bool _closed;
    /// <summary>
    /// Re-entrancy guard: RefreshAsync returns at once while another refresh is running, and Update
    /// uses it to disable actions during a check.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Set by the publish handler only when the window is about to close on success; it stays null
    /// after Cancel or any failure.
    /// </summary>
    internal MobileExportSelection? Selection { get; private set; }
    /// <summary>
    /// Receives the connection, marketing version, build number and cancellation token, and returns
    /// the preflight report. It is replaceable, and the constructor points it at the publication
    /// service.
    /// </summary>
    internal Func<MobilePublishingConnection, string, int, System.Threading.CancellationToken,
        Task<MobilePublicationPreflight>>? Inspect { get; set; }
    /// <summary>
    /// A null result means the review editor produced no choice, and the publish handler then
    /// leaves the window open.
    /// </summary>
    internal Func<MobilePublishingConnection?, Task<MobileReviewChoice?>>? OpenReview { get; set; }

    internal MobilePublishWindow(MainWindowViewModel vm, TelsarenProject project,
        string? solutionFile, bool? isMacOS = null)
    {
        _vm = vm;
        _project = project;
        // The solution identity comes from the view model, not from solutionFile, which is used
        // only for the output directory text.
        _solution = vm.CurrentSolution;
        _destination = new ComboBox { Name = "MobilePublishDestination",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = new[] { "Export only", "TestFlight", "App Store Review" },
            SelectedIndex = 0 };
        _isMacOS = isMacOS ?? OperatingSystem.IsMacOS();
        // Off macOS the destination stays locked at Export only.
        _destination.IsEnabled = _isMacOS;
        _groups = new ComboBox { Name = "MobilePublishGroups",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "Select an existing TestFlight group" };
        _context = new TextBlock { Name = "MobilePublishContext",
            TextWrapping = TextWrapping.Wrap };
        _status = new TextBlock { Name = "MobilePublishStatus",
            TextWrapping = TextWrapping.Wrap };
        _outcome = new TextBlock { TextWrapping = TextWrapping.Wrap };
        _publish = new Button { Name = "MobilePublishAction", Content = "Create IPA" };
        _stop = new Button { Content = "Stop This Publication", IsVisible = false };
        var exportSettings = MobileExportSettings.Resolve(project);
        _bundle = exportSettings.BundleIdentifier;
        _version = exportSettings.MarketingVersion;
        _authoredNumber = exportSettings.BuildNumber;
        _connections = new(StudioPaths.AppDataDirectory);
        _store = new(StudioPaths.AppDataDirectory);
        _service = MobilePublicationServices.Create(vm);
        Inspect = _service.InspectAsync;
        OpenReview = async connection =>
        {
            var review = new MobileAppReviewWindow(vm, project, connection);
            // Shown as a child dialog of this window; the lambda resumes only after it closes.
            await review.ShowDialog(this);
            return review.Selection;
        };
        Title = "Publish Mobile App";
        Width = 600; Height = 640; MinWidth = 360; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new StackPanel { Margin = new(16), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = "Publish your Mobile app",
            FontSize = 20,
            FontWeight = FontWeight.SemiBold
        });
        panel.Children.Add(_context); panel.Children.Add(new TextBlock { Text = "Destination" });
        panel.Children.Add(_destination); panel.Children.Add(_groups);
        panel.Children.Add(_outcome);
        panel.Children.Add(new TextBlock { Name = "MobilePublishOutput",
            Text = $"Save exports to: {MobileExportSelection.Publish.OutputDirectory(solutionFile, project.Name)}",
            TextWrapping = TextWrapping.Wrap });
        var connect = new Button { Content = "Apple Connection and Signing…",
            HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = _isMacOS };
        connect.Click += async (_, _) =>
        {
            // Matches the disabled state set below, which keeps the connection window closed while
            // project diagnostics exist.
            if (!IsCurrent() || _vm.MobilePublishingProjectDiagnostics().Count > 0)
                return;
            await MobileAppleConnectionWindow.OpenAsync(_vm);
            // The window may have gone stale while the connection window was open, so it refreshes
            // only if still current.
            if (IsCurrent()) await RefreshAsync();
        };
        panel.Children.Add(connect);
        // Checked once at construction, so the required-settings panel is not added or removed
        // later by this window.
        var diagnostics = _vm.MobilePublishingProjectDiagnostics();
        if (diagnostics is { Count: > 0 })
        {
            connect.IsEnabled = false;
            panel.Children.Add(MobilePublishingProjectDetails.CreateRequiredPanel(
                diagnostics, async () =>
                {
                    if (!IsCurrent()) return;
                    await MobilePublishingProjectDetails.OpenAsync(_vm, this);
                    // Saving Project Settings Apple identity rebuilds this
                    // modal. Dismissing that replacement must not be followed
                    // by a stale preflight that repopulates abandoned fields.
                    if (!IsCurrent()) return;
                    await RefreshAsync();
                    // After the settings dialog and a refresh, a window that is still current
                    // closes as well.
                    if (IsCurrent()) Close();
                }));
        }
        var recheck = new Button { Content = "Recheck Apple",
            HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = _isMacOS };
        recheck.Click += async (_, _) => { if (IsCurrent()) await RefreshAsync(); };
        panel.Children.Add(recheck); panel.Children.Add(_status); panel.Children.Add(_stop);
        _stop.Click += async (_, _) =>
        {
            // Stopping needs both a connection and a pending operation from the last accepted
            // report.
            if (IsCurrent() && _connection is not null && _report?.Pending is { } operation)
            {
                try
                {
                    _service.StopPending(_connection, operation.Id);
                    // Refreshing reloads the report, so Pending clears or changes and the Stop
                    // button hides or updates.
                    await RefreshAsync();
                }
                catch (MobilePublishingException ex)
                {
                    _status.Text = ex.Message;
                }
            }
        };
        var actions = new StackPanel {
            Name = "MobilePublishActions", Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Margin = new(16, 8, 16, 16) };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, IsCancel = true };
        cancel.Click += (_, _) => Close();
        actions.Children.Add(cancel); actions.Children.Add(_publish);
        // The ready message is rewritten only when a finished report exists and no refresh is
        // running, so a "Checking…" status is not overwritten.
        _destination.SelectionChanged += (_, _) => { Update();
            if (!_busy && _report is not null) ShowReadyStatus(); };
        _groups.SelectionChanged += (_, _) => Update();
        _publish.Click += async (_, _) =>
        {
            // The enabled flag is checked again because state may have changed since Update last
            // ran.
            if (!IsCurrent() || !_publish.IsEnabled) return;
            // App Store Review skips this diagnostics check, matching Update, where the review
            // path ignores diagnostics.
            if (_destination.SelectedIndex != 2 && _vm.MobilePublishingProjectDiagnostics() is
                { Count: > 0 } diagnostics)
            {
                _status.Text = string.Join(" ", diagnostics.Select(problem => problem.Message));
                Update(); return;
            }
            // Export only works without a connection; the choice is saved only when a connection
            // exists.
            if (_destination.SelectedIndex == 0)
            {
                try
                {
                    if (_connection is not null)
                    {
                        using var store = _store.Acquire(_connection);
                        store.SaveExportOnly();
                    }
                }
                catch (Exception ex) when (ex is MobilePublishingException or IOException
                    or UnauthorizedAccessException)
                {
                    // A storage failure returns before Selection is set, so the window stays open.
                    _status.Text = "Could not remember the destination. Recheck local publication storage before exporting.";
                    return;
                }
                Selection = MobileExportSelection.Publish;
            }
            else if (_destination.SelectedIndex == 2
                && _connection is { } connection)
            {
                // Awaits the review dialog, which may take any amount of time.
                var review = await OpenReview(connection);
                // The project or settings may have changed while the editor was open, and a null
                // review means nothing was chosen.
                if (!IsCurrent() || review is null)
                    return;
                try
                {
                    using var store = _store.Acquire(connection);
                    store.SaveAppReview();
                }
                catch (Exception ex) when (ex is MobilePublishingException or IOException
                    or UnauthorizedAccessException)
                {
                    _status.Text = "Could not remember the App Store Review destination. Recheck local publication storage before continuing.";
                    return;
                }
                // Copies the Publish selection with the chosen review attached.
                Selection = MobileExportSelection.Publish with { AppReview = review };
            }
            else if (_connection is { } appConnection &&
                _groups.SelectedItem is MobileAppleBetaGroup group)
            {
                // Carries the pending operation id for a resumed publication, and the next build
                // number from the preflight for a new one; both are null when no report exists.
                Selection = MobileExportSelection.Publish with
                {
                    TestFlight = new(appConnection, group.Id, _report?.Pending?.Id,
                        _report?.NextNumber)
                };
            }
            else return;
            // Reached only after a Selection is set; the TestFlight branch without a connection or
            // group returns early instead.
            Close();
        };
        DockPanel.SetDock(actions, Dock.Bottom);
        Content = new DockPanel { Children =
        {
            actions, new ScrollViewer { Content = panel,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled }
        } };
        // The first preflight starts only once the window is shown.
        Opened += async (_, _) => await RefreshAsync();
        Closed += (_, _) =>
        {
            // Never publish from a closed window, even if Opened's startup
            // preflight has not completed yet or a lease is still releasing.
            _closed = true;
            // Cancelling the token ends any running Inspect; RefreshAsync then swallows the
            // cancellation silently because _closed is already true.
            _cancellation.Cancel();
        };
        // Sets the initial button and outcome text before any refresh completes.
        Update();
    }

    /// <summary>
    /// The window is stale once it has closed, when the solution or application project object is
    /// replaced, or when the export settings differ from the snapshot. For example, changing the
    /// build number from 5 to 6 makes this false, which disables Publish and makes every async
    /// handler stop.
    /// </summary>
    private bool IsCurrent() => !_closed && ReferenceEquals(_vm.CurrentSolution, _solution)
        && ReferenceEquals(_vm.ApplicationProject, _project)
        && MobileExportSettings.Resolve(_project!) is { } current
        && current.BundleIdentifier == _bundle && current.MarketingVersion == _version
        && current.BuildNumber == _authoredNumber;

    /// <summary>
    /// Each step that returns early still reaches the finally block, which clears _busy and updates
    /// the controls.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (_busy || !IsCurrent()) return;
        // The report and groups are cleared first, so the TestFlight and review actions stay
        // disabled while the check runs.
        _busy = true; _report = null; _groups.ItemsSource = null; Update();
        try
        {
            if (!_isMacOS)
            {
                _status.Text = "Native Mobile publishing requires a configured Mac. Authoring, Check and Mobile Preview remain available here.";
                return;
            }
            var settings = MobileExportSettings.Resolve(_project!);
            // Without an authored bundle identifier no publishing project key can be built, so
            // only the diagnostics are shown.
            if (!settings.HasAuthoredBundleIdentifier)
            {
                _status.Text = string.Join(" ", _vm.MobilePublishingProjectDiagnostics()
                    .Select(problem => problem.Message));
                return;
            }
            // The solution id, project id and bundle identifier together form the key used to look
            // up the saved connection.
            var project = new MobilePublishingProject(
                Guid.Parse(_vm.CurrentSolution!.Id), Guid.Parse(_project!.Id),
                settings.BundleIdentifier);
            // Replaced before the diagnostics check, so the Stop and Publish handlers see the
            // latest stored connection.
            _connection = _connections.Load(project);
            if (_vm.MobilePublishingProjectDiagnostics() is { Count: > 0 } diagnostics)
            {
                _status.Text = string.Join(" ", diagnostics.Select(problem => problem.Message));
                return;
            }
            if (_connection is null)
            {
                // Update still enables Export only here, because that path needs no connection.
                _status.Text = "Connect your Apple app to use TestFlight or App Store Review. Export only remains available.";
                return;
            }
            _context.Text = $"{_project!.Name}\nBundle Identifier: {settings.BundleIdentifier}\nApple app: {_connection.App.Name} ({_connection.App.Id})\nTeam: {_connection.TeamIdentifier}\nVersion: {settings.MarketingVersion}";
            // A saved AppReview destination selects index 2. A saved TestFlight destination
            // selects index 1, and so does having no saved destination while any stored operation
            // is non-terminal. Otherwise the selection is left as it is.
            if (!_initialised)
            {
                _initialised = true;
                var destination = _store.Destination(_connection);
                if (destination?.Destination == "AppReview") _destination.SelectedIndex = 2;
                if (destination?.Destination == "TestFlight"
                    || (destination is null && _store.Operations(_connection)
                        .Any(operation => !operation.IsTerminal)))
                    _destination.SelectedIndex = 1;
            }
            _status.Text = "Checking the saved app, build numbers and existing TestFlight groups…";
            // Snapshot of the connection, so a result arriving after the connection was replaced
            // during the await is discarded.
            var watched = _connection;
            var report = await Inspect!(watched, settings.MarketingVersion,
                settings.BuildNumber, _cancellation.Token);
            // Revalidate before publishing any report or signed artifact. A
            // newer connection changes the preflight but not necessarily
            // CurrentSolution or ApplicationProject identity.
            if (!IsCurrent() || _connection != watched) return;
            _report = report;
            _groups.ItemsSource = report.Inventory.Groups;
            // The pending operation's group wins over the saved destination's group; if neither
            // matches a listed group, nothing is selected.
            var savedGroup = report.Pending?.Group?.Id ?? report.Destination?.Group?.Id;
            _groups.SelectedItem = report.Inventory.Groups.FirstOrDefault(group => group.Id == savedGroup);
            var text = _context.Text!;
            var pending = report.Pending;
            // Appends the preflight details to the context just built above: the next build number
            // for a fresh upload, or the captured version, build, destination and phase of a
            // pending one.
            _context.Text = text + (pending is null
                ? $"\nNext build number for a new upload: {report.NextNumber}"
                : $"\nCaptured version/build: {pending.MarketingVersion} ({pending.BuildNumber})\nCaptured destination: {pending.Group?.Name ?? "App Store Review"}\nState: {pending.Phase}");
            ShowReadyStatus();
        }
        catch (OperationCanceledException) when (!_closed)
        {
            // Cancellation while the window is still open gets a message; after Close it is
            // ignored.
            _status.Text = "Apple check cancelled. No publication was started.";
        }
        catch (OperationCanceledException) { }
        catch (MobilePublishingException ex)
        {
            if (!_closed) _status.Text = ex.Message;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            if (!_closed)
                _status.Text = "Could not read this Mac's publication setup. Check local storage, then recheck.";
        }
        finally
        {
            // Always cleared, even after early returns or exceptions, or every later refresh would
            // be refused.
            _busy = false;
            if (!_closed) Update();
        }
    }

    /// <summary>
    /// A pending operation's own message takes priority over the destination-based hint.
    /// </summary>
    private void ShowReadyStatus()
    {
        if (_report is null) return;
        _status.Text = _report.Pending?.Message ?? _destination.SelectedIndex switch
        {
            1 => "Apple connection checked. Choose an existing TestFlight group before publishing.",
            2 => "Apple connection checked. Open the listing editor to continue.",
            _ => "Apple connection checked. Create an IPA to save the app on this Mac."
        };
        // Only informational: it tells the user an all-builds group exists without changing the
        // selection.
        if (_destination.SelectedIndex == 1 && _report.Inventory.Groups
                .Any(group => group.AllBuilds))
            _status.Text += " Apple also has a group configured for access to all builds; its existing automatic access is unchanged.";
    }

    private void Update()
    {
        var testFlight = _destination.SelectedIndex == 1;
        var review = _destination.SelectedIndex == 2;
        _groups.IsVisible = testFlight;
        // The group is locked while an operation is pending, because that operation already
        // captured its group.
        _groups.IsEnabled = !_busy && _report is not null && _report.Pending is null;
        _publish.Content = review ? "Edit App Store Listing…" : !testFlight ? "Create IPA"
            : _report?.Pending is null ? "Publish to TestFlight" : "Resume Publication";
        // Export only needs macOS, a current window and no diagnostics. TestFlight also needs no
        // refresh in progress, a report and a selected group. Review needs a connection and no
        // refresh in progress, but ignores diagnostics.
        _publish.IsEnabled = _isMacOS && IsCurrent()
            && (review || _vm.MobilePublishingProjectDiagnostics().Count == 0)
            && (review ? !_busy && _connection is not null
                : !testFlight || !_busy && _report is not null
                    && _groups.SelectedItem is MobileAppleBetaGroup);
        // Stop appears only for TestFlight with a pending operation, the only case its handler can
        // act on.
        _stop.IsVisible = testFlight && _report?.Pending is not null;
        _outcome.Text = review
            ? "Edit your listing, screenshots and review information, then choose a build. Opening the editor does not upload changes or submit the app."
            : testFlight
            ? "Build, sign and upload the captured app, follow Apple's processing, then assign its exact build to the selected existing TestFlight group. This does not submit for App Review or release the app. Stopping a publication leaves accepted uploads with Apple; its build number stays consumed."
            : "Create a signed Release IPA, Xcode archive and crash-report symbols. Export only sends nothing to Apple.";
        // A placeholder used until the first refresh with a connection writes the fuller context.
        if (_context.Text == null)
        {
            var settings = MobileExportSettings.Resolve(_project!);
            _context.Text = $"{_project!.Name}\nBundle Identifier: {(settings.HasAuthoredBundleIdentifier ? settings.BundleIdentifier : "Not set")}\nVersion: {settings.MarketingVersion}";
        }
    }
}
