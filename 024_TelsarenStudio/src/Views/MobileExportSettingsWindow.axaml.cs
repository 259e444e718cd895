/*
 * Hosts a window that verifies App Store Connect API credentials for one Mobile project, saves the
 * verified connection, and then drives distribution-certificate and profile setup through the
 * injected services. Every Apple operation goes through RunAsync. RunAsync allows one pending
 * operation, raises a generation counter, and applies results only while that generation, its
 * cancellation token and IsCurrent still hold. IsCurrent ties the window to the solution id,
 * project id and bundle identifier it opened for, so view-model changes or closing disable the
 * controls. Signing actions also require the text fields to match the saved connection with no
 * newly chosen key. Editing any field cancels work and clears verified results.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

internal sealed class MobileAppleConnectionWindow : Window
{
    /// <summary>
    /// Stores the services and the saved connection (null when none is stored), builds the control
    /// tree, wires events, and then fills the fields from the saved connection. Passing
    /// setupService as null hides and disables the signing section.
    /// </summary>
    public MobileAppleConnectionWindow(
        MainWindowViewModel vm,
        MobilePublishingProject project,
        MobilePublishingConnectionService service,
        MobilePublishingConnection? saved,
        MobilePublishingSetupService? setupService = null)
    {
        _vm = vm;
        _project = project;
        _service = service;
        _saved = saved;
        _setupService = setupService;
        // The default opener hands the URL to the operating-system shell; callers may replace
        // OpenExternal after construction. The process handle is disposed immediately, and the
        // using declaration tolerates Process.Start returning null.
        OpenExternal = url =>
        {
            using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        };
        Title = "Apple Developer and App Store Connect";
        Width = 720; Height = 760; MinWidth = 560; MinHeight = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Spacing = 10 };
        void AddText(string text, double size = 13) => body.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = size });
        void Add(string label, Control field)
        {
            AddText(label, 13);
            body.Children.Add(field);
        }
        body.Children.Add(new TextBlock { Text = "Connect this Mobile project", FontSize = 17, FontWeight = FontWeight.SemiBold });
        body.Children.Add(new TextBlock { Text = "Enter the details from App Store Connect. Studio will save the private key and these details only after they are verified for the selected app.", TextWrapping = TextWrapping.Wrap });
        var instructions = new Button { Content = "Open App Store Connect API Instructions" };
        // A failure to launch the browser is reported in the status line instead of propagating
        // out of the click handler.
        instructions.Click += (_, _) =>
        {
            try { OpenExternal!("https://developer.apple.com/help/app-store-connect/get-started/app-store-connect-api/"); }
            catch { _status.Text = "Could not open Apple's instructions. Open App Store Connect > Users and Access > Integrations in your browser."; }
        };
        body.Children.Add(instructions);
        _setupGuide.Header = "First-time setup instructions";
        body.Children.Add(BuildFirstSetupGuide());
        Add("Issuer ID from App Store Connect", _issuer);
        Add("Key ID", _keyId);
        var chooseRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        chooseRow.Children.Add(_keyStatus);
        chooseRow.Children.Add(_chooseKey);
        body.Children.Add(chooseRow);
        Add("Apple Developer Team ID (recommended)", _team);
        body.Children.Add(BuildSigningSetup());
        body.Children.Add(new TextBlock { Text = "App available with these credentials", FontWeight = FontWeight.SemiBold });
        body.Children.Add(_apps);
        var close = new Button { Content = "Close" };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(_cancel); buttons.Children.Add(_connect); buttons.Children.Add(_recheck); buttons.Children.Add(_save); buttons.Children.Add(close);
        body.Children.Add(buttons);
        body.Children.Add(_status);
        Content = body;
        // Subscribed for the window's lifetime and removed in the Closed handler, so the view
        // model stops calling into a closed window.
        _vm.PropertyChanged += ProjectChanged;

        // Any edit to issuer, key ID or team invalidates verified results; InvalidateInput ignores
        // it while _initialising is set, so programmatic fills do not trigger it.
        foreach (var box in new[] { _issuer, _keyId, _team })
            box.PropertyChanged += (_, args) => { if (args.Property == TextBox.TextProperty) InvalidateInput(); };
        // Save requires an idle window, an explicitly selected app, a chosen private key and a
        // still-current project; SetBusy applies the same rule after each operation.
        _apps.SelectionChanged += (_, _) => _save.IsEnabled = _pending is null && _apps.SelectedItem is Services.MobilePublishing.MobileAppleApp && _privateKey is not null && IsCurrent();
        _connect.Click += async (_, _) => await ConnectAsync();
        _save.Click += async (_, _) => await SaveAsync();
        _recheck.Click += async (_, _) => await RecheckAsync();
        _cancel.Click += (_, _) => Cancel();
        _chooseKey.Click += async (_, _) => await ChooseKeyAsync();
        close.Click += (_, _) => Close();
        // Setting _closed first makes IsCurrent false, so Apply drops any result that arrives
        // after closing. The key text is then released and the view-model handler detached.
        Closed += (_, _) => { _closed = true; Cancel(); _privateKey = null; _vm.PropertyChanged -= ProjectChanged; };
        // Runs when the window regains focus after a setup-guide button opened an external page.
        // With a saved connection it rechecks signing; otherwise it connects only if a key is
        // already chosen. The flag is cleared first, so repeated activations do not start the work
        // again.
        Activated += async (_, _) =>
        {
            if (_externalSetupPending && _pending is null && IsCurrent())
            {
                _externalSetupPending = false;
                if (_saved is not null)
                {
                    await CheckSigningSetupAsync();
                    return;
                }
                if (_privateKey is not null) await ConnectAsync();
                else _status.Text = "Returned from Apple setup. Select your API key and press Connect when the app and distribution certificate are ready. Opening a page does not verify completion.";
            }
        };

        // Filling the boxes from the saved connection would otherwise fire InvalidateInput for
        // each field and overwrite the status with a change message.
        _initialising = true;
        if (saved is not null)
        {
            _issuer.Text = saved.IssuerId;
            _keyId.Text = saved.KeyId;
            _team.Text = saved.TeamIdentifier;
        }
        _initialising = false;
        // Project diagnostics are shown up front. While any exist IsCurrent is false, so the
        // SetBusy call below leaves every action disabled.
        var problems = _vm.MobilePublishingProjectDiagnostics();
        if (problems.Count > 0) _status.Text = string.Join(" ", problems.Select(problem => problem.Message));
        // Sets the initial enabled states from IsCurrent, the chosen key and the saved connection.
        SetBusy(false);
    }

    private readonly MainWindowViewModel _vm;
    private readonly MobilePublishingProject _project;
    private readonly MobilePublishingConnectionService _service;
    private readonly TextBox _issuer = new() { Watermark = "00000000-0000-0000-0000-000000000000", MinWidth = 360 }, _keyId = new() { Watermark = "ABC123DEFG", MinWidth = 220 }, _team = new() { Watermark = "Leave empty to infer only an unambiguous signing team", MinWidth = 360 };
    private readonly ComboBox _apps = new() { DisplayMemberBinding = new Avalonia.Data.Binding(nameof(Services.MobilePublishing.MobileAppleApp.Name)), MinWidth = 480 };
    private readonly Button _chooseKey = new() { Content = "Choose Private Key Again (.p8)" }, _connect = new() { Content = "Connect" }, _save = new() { Content = "Save" }, _recheck = new() { Content = "Recheck Saved Connection" }, _cancel = new() { Content = "Cancel" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap }, _keyStatus = new() { Text = "No private key selected.", TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Raw text of the chosen .p8 key. It is held only until the connection is saved, the input is
    /// invalidated, the project changes or the window closes. While it is non-null SavedInputsMatch
    /// is false, so signing actions stay disabled.
    /// </summary>
    private string? _privateKey;
    /// <summary>
    /// Incremented by every Cancel, key pick and RunAsync start; a captured value that no longer
    /// matches marks a result as stale. Example: Connect starts and captures 5, an edit calls
    /// Cancel and raises it to 6, so Connect's result is not shown.
    /// </summary>
    private long _generation;
    private bool _closed;
    private bool _initialising;
    /// <summary>
    /// Set once the service reports that a save or profile install has committed. Cancel then stops
    /// short of cancelling the token, so the remaining work can finish.
    /// </summary>
    private bool _committed;
    /// <summary>
    /// Token source of the single in-flight operation; non-null means busy, and RunAsync refuses to
    /// start another.
    /// </summary>
    private CancellationTokenSource? _pending;
    /// <summary>
    /// Last verified and stored connection, replaced when a save commits. It is the input for
    /// recheck and for every signing action.
    /// </summary>
    private MobilePublishingConnection? _saved;
    private readonly MobilePublishingSetupService? _setupService;
    private readonly Expander _setupGuide = new() { IsExpanded = true };
    private readonly TextBlock _handoffStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _signingCheck = new() { Content = "Check Signing Setup" };
    private readonly TextBlock _signingContext = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ComboBox _certificates = new() { DisplayMemberBinding = new Avalonia.Data.Binding(nameof(MobileAppleCertificate.Name)), MinWidth = 360 };
    /// <summary>
    /// Each entry shows the profile name and a note. Names starting with Studio- are described as
    /// created by Studio, other usable entries as existing active profiles, and the rest get no
    /// note.
    /// </summary>
    private readonly ComboBox _profiles = new()
    {
        ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<MobilePublishingProfileChoice>((choice, _) =>
            new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = choice?.Profile.Name ?? "" },
                    new TextBlock { Text = (choice?.Profile.Name.StartsWith("Studio-", StringComparison.Ordinal) ?? false) ? "Created by Studio. Verified; still inactive until Install Selected Profile." : (choice?.IsUsable ?? false ? "Existing Active App Store Connect profile. Verified." : ""), TextWrapping = TextWrapping.Wrap }
                }
            }),
        MinWidth = 480,
        PlaceholderText = "Check signing setup to list verified profiles"
    };
    private readonly Button _createProfile = new() { Content = "Create App Store Profile" };
    private readonly Button _installProfile = new() { Content = "Install Selected Profile" };
    private readonly TextBlock _signingStatus = new() { TextWrapping = TextWrapping.Wrap };
    private MobilePublishingSetupReport? _signingReport;
    /// <summary>
    /// Set when a setup-guide button opens an external page, so the next window activation
    /// rechecks.
    /// </summary>
    private bool _externalSetupPending;
    /// <summary>
    /// Marks that the pending operation creates or installs a profile, which changes the
    /// cancellation message because Apple may already have acted.
    /// </summary>
    private bool _profileAction;
    /// <summary>
    /// Name of a profile Apple confirmed creating during the current operation. If that operation
    /// is cancelled afterwards, Cancel shows the refresh-needed message instead.
    /// </summary>
    private string? _createdProfileName;
    /// <summary>
    /// When set, replaces the storage-provider picker in ChooseKeyAsync; it returns the key text,
    /// or null when nothing was chosen.
    /// </summary>
    internal Func<Task<string?>>? PickPrivateKey { get; set; }
    internal Action<string>? OpenExternal { get; set; }

    private static readonly HttpClient Client = MobileAppleApi.CreateClient();

    /// <summary>
    /// True only while the window is open, the view model's application project is a Mobile
    /// project, and its solution and project ids parse as GUIDs equal to those captured at opening.
    /// Its resolved bundle identifier must also be unchanged, with no publishing diagnostics.
    /// Action starts and applied results both check it.
    /// </summary>
    private bool IsCurrent()
        => !_closed && _vm.ApplicationProject is { Type: Models.ProjectType.Mobile } project
           && Guid.TryParse(_vm.CurrentSolution?.Id, out var sid) && sid == _project.SolutionId
           && Guid.TryParse(project.Id, out var pid) && pid == _project.ProjectId
           && Services.MobileHost.MobileExportSettings.Resolve(project).BundleIdentifier == _project.BundleIdentifier
           && _vm.MobilePublishingProjectDiagnostics().Count == 0;

    /// <summary>
    /// Fires for every view-model property change but acts only once the project no longer matches.
    /// It then cancels work, forgets the key and results, and disables all actions; reopening the
    /// window is the only way back.
    /// </summary>
    private void ProjectChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (!IsCurrent())
        {
            Cancel();
            _privateKey = null;
            _apps.ItemsSource = null;
            ClearSigningSetup();
            _connect.IsEnabled = _chooseKey.IsEnabled = _save.IsEnabled = _recheck.IsEnabled = false;
            SetSigningSetupAvailability(busy: true);
            _status.Text = "The selected project or its publishing details changed. Close this window and reconnect from the intended Mobile project.";
        }
    }

    /// <summary>
    /// Called on field edits and before a new key is accepted. Clearing the app list also leaves
    /// nothing selected, so Save stays off until Connect runs again.
    /// </summary>
    private void InvalidateInput()
    {
        if (_initialising) return;
        Cancel();
        _apps.ItemsSource = null;
        ClearSigningSetup();
        _save.IsEnabled = false;
        // Cancel has only requested cancellation; _pending stays set until RunAsync's finally
        // runs, so signing controls remain disabled until then.
        SetSigningSetupAvailability(busy: _pending is not null);
        _status.Text = "Connection details changed. Press Connect to verify them before saving.";
    }

    /// <summary>
    /// Raising the generation drops any later Apply from the running operation, even when the token
    /// itself is not cancelled.
    /// </summary>
    private void Cancel()
    {
        _generation++;
        // After a commit the token is left alone so the service can finish its post-commit steps,
        // and the message set by the commit callback stays.
        if (_committed) return;
        _pending?.Cancel();
        if (_pending is not null)
        {
            // Apple already created the profile in this operation, so the message points at
            // refreshing instead of retrying.
            if (_createdProfileName is { } name)
            {
                ShowCreatedProfileRefreshNeeded(name, "The refresh was cancelled.");
                return;
            }
            _status.Text = _profileAction
                ? "Stopped waiting. A profile action may already have completed. Check Signing Setup before retrying; Studio sends no automatic creation retry."
                : "Check cancelled. The saved connection is unchanged.";
        }
    }

    /// <summary>
    /// Trimmed issuer and key ID plus the raw key text; missing values become empty strings and are
    /// passed on for the service to judge.
    /// </summary>
    private MobileAppleCredentials Credentials()
        => new(_issuer.Text?.Trim() ?? "", _keyId.Text?.Trim() ?? "", _privateKey ?? "");

    private async Task ChooseKeyAsync()
    {
        try
        {
            // Captured before the picker opens, so an edit or another operation while the dialog
            // is open makes the pick stale, and it is discarded.
            var generation = ++_generation;
            var text = PickPrivateKey is { } picker ? await picker() : await PickKeyAsync();
            if (text is null || !IsCurrent() || generation != _generation) return;
            // Invalidation runs before the key is stored, because it cancels work and clears
            // results that were verified against the previous inputs.
            InvalidateInput();
            _privateKey = text;
            _keyStatus.Text = "A private key is selected. It will be saved only after you verify and save the connection.";
        }
        catch { _status.Text = "Could not read that private key. Choose the original .p8 file downloaded from App Store Connect."; }
    }

    /// <summary>
    /// Reads the selected file as UTF-8 text under a size cap; returns null when the picker is
    /// dismissed.
    /// </summary>
    private async Task<string?> PickKeyAsync()
    {
        // The scope stays open for the whole method, including while the file is read.
        using var menuScope = App.BeginMacOSFilePickerEditMenuScope();
        var files = await StorageProvider.OpenFilePickerAsync(new()
        {
            Title = "Choose Apple team API private key",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Apple API private key") { Patterns = new[] { "*.p8" } } }
        });
        if (files.Count == 0) return null;
        await using var stream = await files[0].OpenReadAsync();
        // One byte over the 16 KiB limit. A read that fills all 16,385 bytes proves the file
        // exceeds 16,384 bytes, so it is rejected with an IOException, which ChooseKeyAsync
        // reports as an unreadable key.
        var bytes = new byte[16 * 1024 + 1];
        // The finally block zeroes the buffer whether decoding succeeds or fails.
        try
        {
            // With throwOnEndOfStream false this returns the count actually read, so a short file
            // simply yields fewer bytes.
            int count = await stream.ReadAtLeastAsync(bytes, bytes.Length, throwOnEndOfStream: false);
            if (count == bytes.Length) throw new System.IO.IOException();
            return System.Text.Encoding.UTF8.GetString(bytes, 0, count);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Discovers the apps these credentials can reach for the project and team, then checks signing
    /// readiness from that discovery. Both must succeed before anything is shown, and nothing is
    /// saved here.
    /// </summary>
    private Task ConnectAsync() => RunAsync(async (ct, apply) =>
    {
        var credentials = Credentials();
        string team = _team.Text?.Trim() ?? "";
        var discovery = await _service.DiscoverAsync(credentials, _project, team, ct);
        var readiness = await _service.CheckSigningAsync(discovery, _project, team, ct);
        apply(() =>
        {
            _apps.ItemsSource = discovery.Apps;
            // No app is preselected, so the user must choose one before Save is enabled.
            _apps.SelectedItem = null;
            _status.Text = "App access and signing team verified. " + readiness.Message;
        });
    });

    /// <summary>
    /// Requires an app chosen from the last Connect result. The service receives IsCurrent to
    /// recheck the project, and a callback it invokes at its commit point.
    /// </summary>
    private Task SaveAsync()
    {
        if (_apps.SelectedItem is not Services.MobilePublishing.MobileAppleApp app) return Task.CompletedTask;
        return RunAsync(async (ct, apply) =>
        {
            var committed = await _service.SaveAsync(
                Credentials(), _project, _team.Text?.Trim() ?? "", app, ct, IsCurrent,
                connection =>
                {
                    // Runs from the service at commit time rather than through Apply. The window
                    // therefore records the new connection and disables Cancel even when the final
                    // result is later discarded.
                    _committed = true;
                    _saved = connection;
                    _cancel.IsEnabled = false;
                    _status.Text = "Connection saved. Finishing local Keychain cleanup…";
                });
            apply(() =>
            {
                // The returned connection replaces the one recorded by the commit callback.
                _saved = committed;
                // Writing the stored team identifier back lets SavedInputsMatch compare equal.
                // Doing it under _initialising keeps the edit handler from discarding the
                // just-saved state.
                _initialising = true;
                _team.Text = committed.TeamIdentifier;
                _initialising = false;
                // Dropping the key text also makes SavedInputsMatch true, which enables the
                // signing section.
                _privateKey = null;
                _setupGuide.IsExpanded = false;
                _keyStatus.Text = "The private key is saved in macOS Keychain. Choose a key again only to replace this connection.";
                _status.Text = $"Connection saved for {app.Name} ({app.Id}), team {committed.TeamIdentifier}. Use Recheck Saved Connection to inspect current signing readiness. Upload and submission continue through the export workflow.";
                if (committed.CleanupWarning is { } warning) _status.Text += " " + warning;
            });
        });
    }

    /// <summary>
    /// Uses the connection captured at call time, so a save that finishes meanwhile does not change
    /// what this check reports on.
    /// </summary>
    private Task RecheckAsync()
    {
        if (_saved is not { } saved) return Task.CompletedTask;
        return RunAsync(async (ct, apply) =>
        {
            var (_, readiness) = await _service.RecheckAsync(saved, ct);
            apply(() => _status.Text = $"Saved app access verified: {saved.App.Name} ({saved.App.Id}), team {saved.TeamIdentifier}. " + readiness.Message);
        });
    }

    /// <summary>
    /// Common runner for every Apple operation. run receives the token and an apply function. Apply
    /// executes UI updates only while this operation's generation is current, its token is not
    /// cancelled, and the project still matches.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Action<Action>, Task> run)
    {
        // Silently ignores a second request while one is pending, as well as any request for a
        // stale project.
        if (_pending is not null || !IsCurrent()) return;
        using var cancellation = new CancellationTokenSource();
        try
        {
            _pending = cancellation;
            // Commit state and a created-profile name belong to a single operation, so both are
            // reset at each start.
            _committed = false;
            _createdProfileName = null;
            var generation = ++_generation;
            SetBusy(true);
            _status.Text = "Checking App Store Connect…";
            void Apply(Action action)
            {
                if (generation == _generation && !cancellation.IsCancellationRequested && IsCurrent()) action();
            }
            // Cancellation the window requested is swallowed, because Cancel already wrote a
            // message. Service errors show their own message and anything else shows a generic
            // hint, all through Apply so stale failures stay hidden.
            try { await run(cancellation.Token, Apply); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (MobilePublishingException ex) { Apply(() => _status.Text = ex.Message); }
            catch { Apply(() => _status.Text = "Could not complete this connection step. Check Keychain and Studio's application-data access, then try again."); }
            finally
            {
                // Only the operation that still owns _pending may clear it and restore the
                // buttons; the profile-action flag is reset here as well.
                if (ReferenceEquals(_pending, cancellation))
                {
                    _pending = null;
                    _profileAction = false;
                    // A closed window is not re-enabled.
                    if (!_closed) SetBusy(false);
                }
            }
        }
        finally { cancellation.Dispose(); }
    }

    /// <summary>
    /// Central enable rule: inputs and Connect need an idle, current project, and Cancel is the
    /// only button enabled while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _issuer.IsEnabled = _keyId.IsEnabled = _team.IsEnabled = _apps.IsEnabled = _chooseKey.IsEnabled = _connect.IsEnabled = !busy && IsCurrent();
        _cancel.IsEnabled = busy;
        _save.IsEnabled = !busy && IsCurrent() && _privateKey is not null && _apps.SelectedItem is Services.MobilePublishing.MobileAppleApp;
        _recheck.IsEnabled = !busy && IsCurrent() && _saved is not null;
        SetSigningSetupAvailability(busy);
    }

    /// <summary>
    /// Builds the numbered guide. Steps one to four each get a button that records the step with
    /// the setup service and opens its page; step five is text only.
    /// </summary>
    private Control BuildFirstSetupGuide()
    {
        var panel = new StackPanel { Spacing = 8 };
        void Step(MobilePublishingSetupStep step, string title, string text, string caption, string url)
        {
            panel.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.Bold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            // Recording the step and setting _externalSetupPending before opening makes the next
            // window activation trigger a recheck. A failure in either the store or the opener is
            // reported in the hand-off text.
            void Open(object? _, Avalonia.Interactivity.RoutedEventArgs __)
            {
                if (!IsCurrent()) return;
                try
                {
                    _setupService?.Remember(_project, step);
                    _externalSetupPending = true;
                    // Displays the step's enum value plus one as the step number.
                    _handoffStatus.Text = $"Waiting for step {(int)step + 1}. Complete the action with Apple, then return here to recheck. No completion has been assumed.";
                    OpenExternal!(url);
                }
                catch { _handoffStatus.Text = "Could not open this setup step. Check Studio's local-data access and open the named Apple page in your browser."; }
            }
            var open = new Button { Content = caption, HorizontalAlignment = HorizontalAlignment.Left };
            open.Click += Open;
            panel.Children.Add(open);
        }
        Step(MobilePublishingSetupStep.Account, "1. Account, team and API access",
            "Enrol in the Apple Developer Program and select the intended team. The Account Holder must resolve membership or agreement actions in Apple Developer/App Store Connect. In Users and Access > Integrations > App Store Connect API, the Account Holder can Request Access if needed. Then an Account Holder or Admin opens Team Keys > Generate API Key (or +), names it and selects a role permitted to manage Certificates, Identifiers & Profiles. Download its .p8 file and retain the issuer/key IDs. Keys can only be downloaded once; use an existing key only if you still have its original file. Team keys apply across the account's apps. Studio will not accept Apple's terms or generate/revoke a key on your behalf.",
            "Open Account and API Instructions",
            "https://developer.apple.com/help/app-store-connect/get-started/app-store-connect-api/");
        Step(MobilePublishingSetupStep.AppIdentifier, "2. Register the exact App ID",
            "In Apple Developer > Certificates, Identifiers & Profiles > Identifiers, register an explicit App ID matching " + _project.BundleIdentifier + ". Use this same team throughout. A wildcard App ID or a different bundle identifier cannot publish this app.",
            "Open Apple Identifiers",
            "https://developer.apple.com/account/resources/identifiers/list");
        Step(MobilePublishingSetupStep.AppRecord, "3. Create the App Store Connect record",
            "In App Store Connect > Apps, use + > New App. Select iOS, your app's name/language, its exact bundle identifier and your own SKU. An Account Holder, Admin or App Manager may need to complete this website step. Return here and press Connect; do not create another record for an existing app.",
            "Open App Store Connect Apps",
            "https://appstoreconnect.apple.com/apps");
        Step(MobilePublishingSetupStep.PrivateKey, "4. Prepare the distribution private key on this Mac",
            "In Xcode > Settings > Apple Accounts, select the team and open Manage Certificates. Reuse its Apple Distribution identity when its private key is on this Mac. Otherwise import the existing identity with its private key from the Mac that created it, or explicitly create a distribution identity in Xcode. Downloading a certificate alone cannot recover its private key. Keep other apps' certificates and profiles; do not revoke them to fix setup.",
            "Open Certificate Instructions",
            "https://developer.apple.com/help/account/certificates/certificates-overview/");
        panel.Children.Add(new TextBlock { Text = "5. Connect and save below, then use Check Signing Setup to reuse or explicitly create/install an App Store profile. API access, an app record and local signing readiness are checked separately.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(_handoffStatus);
        _setupGuide.Content = panel;
        // A remembered last step from an earlier session is shown as a resume hint. A storage
        // error only replaces the hint text and does not stop the window from opening.
        try
        {
            var remembered = _setupService?.Progress(_project);
            if (remembered is not null) _handoffStatus.Text = $"Resume: last opened step {(int)remembered.LastStep + 1}. Recheck its outcome; it is not marked complete.";
        }
        catch (MobilePublishingException ex) { _handoffStatus.Text = ex.Message; }
        return _setupGuide;
    }

    /// <summary>
    /// Builds the signing section, hidden entirely without a setup service, and wires its buttons.
    /// Selection changes rerun the availability rule, so Create and Install follow the chosen
    /// certificate and profile.
    /// </summary>
    private Control BuildSigningSetup()
    {
        var panel = new StackPanel { Spacing = 8, IsVisible = _setupService is not null };
        panel.Children.Add(new TextBlock { Text = "App Store signing", FontWeight = FontWeight.Bold });
        panel.Children.Add(_signingContext);
        panel.Children.Add(_signingCheck);
        panel.Children.Add(_signingStatus);
        panel.Children.Add(_certificates);
        panel.Children.Add(_profiles);
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (Button button in new[] { _createProfile, _installProfile })
        {
            button.Margin = new Avalonia.Thickness(0, 0, 8, 8);
            actions.Children.Add(button);
        }
        panel.Children.Add(actions);
        panel.Children.Add(new TextBlock
        {
            Text = "Create App Store Profile sends one new profile request to Apple for the displayed app/team and selected certificate. " +
                   "Install Selected Profile adds only that validated profile to this Mac. Neither action uploads or submits your app.",
            TextWrapping = TextWrapping.Wrap
        });
        _signingCheck.Click += async (_, _) => await CheckSigningSetupAsync();
        _createProfile.Click += async (_, _) => await CreateSigningProfileAsync();
        _installProfile.Click += async (_, _) => await InstallSigningProfileAsync();
        _certificates.SelectionChanged += (_, _) => SetSigningSetupAvailability(_pending is not null);
        _profiles.SelectionChanged += (_, _) => SetSigningSetupAvailability(_pending is not null);
        return panel;
    }

    /// <summary>
    /// Signing actions work on the saved connection, so they are allowed only when the visible
    /// fields equal it and no new key is waiting to be saved.
    /// </summary>
    private bool SavedInputsMatch()
        => _saved is { } saved
           && _issuer.Text?.Trim() == saved.IssuerId
           && _keyId.Text?.Trim() == saved.KeyId
           && _team.Text?.Trim() == saved.TeamIdentifier
           && _privateKey is null;

    /// <summary>
    /// Forgets the last report, so Create stays disabled until a new check returns.
    /// </summary>
    private void ClearSigningSetup()
    {
        _signingReport = null;
        _certificates.ItemsSource = null;
        _profiles.ItemsSource = null;
        _certificates.PlaceholderText = "Select a distribution certificate";
        _profiles.PlaceholderText = "Select an existing App Store profile";
        _createProfile.IsEnabled = _installProfile.IsEnabled = false;
        _signingStatus.Text = "Connection details changed. Save the intended verified connection, then check signing setup again.";
    }

    /// <summary>
    /// Also refreshes the saved-app summary. Create needs a report that lists no matching profiles,
    /// whose recorded operation is absent, rejected or created, plus a selected certificate.
    /// Install needs a selected profile.
    /// </summary>
    private void SetSigningSetupAvailability(bool busy)
    {
        bool available = !busy && IsCurrent() && SavedInputsMatch() && _setupService is not null;
        _signingContext.Text = _saved is { } saved
            ? $"Saved app: {saved.App.Name} ({saved.App.Id})\nBundle Identifier: {saved.Project.BundleIdentifier}\nTeam: {saved.TeamIdentifier}"
            : "Save the intended Apple app/team connection first.";
        _signingCheck.IsEnabled = available;
        _certificates.IsEnabled = _profiles.IsEnabled = available;
        _createProfile.IsEnabled = available
            && _signingReport is { Profiles.Count: 0, Operation: null or { Phase: "Rejected" or "Created" } }
            && _certificates.SelectedItem is MobileAppleCertificate;
        _installProfile.IsEnabled = available && _profiles.SelectedItem is MobilePublishingProfileChoice;
    }

    /// <summary>
    /// Does nothing without a setup service, a saved connection, or fields matching that
    /// connection.
    /// </summary>
    private Task CheckSigningSetupAsync()
    {
        if (_setupService is null || _saved is not { } saved || !SavedInputsMatch()) return Task.CompletedTask;
        return RunAsync(async (ct, apply) =>
        {
            var report = await _setupService.CheckAsync(saved, ct);
            apply(() => ShowSigningReport(report));
        });
    }

    /// <summary>
    /// Loads the report's certificates and profiles with nothing preselected, except for the
    /// created-profile case below.
    /// </summary>
    private void ShowSigningReport(MobilePublishingSetupReport report)
    {
        _signingReport = report;
        _certificates.ItemsSource = report.Certificates;
        _profiles.ItemsSource = report.Profiles;
        _certificates.SelectedItem = null;
        _profiles.SelectedItem = null;
        _certificates.PlaceholderText = report.Certificates.Count == 0 ? "No distribution private key available" : "Select a distribution certificate";
        _profiles.PlaceholderText = report.Profiles.Count == 0 ? "No matching App Store profile found" : "Select an existing App Store profile";
        _signingStatus.Text = report.Message;
        _status.Text = "Apple app/team and signing checks completed. " + (report.Ready ? "Signing is ready." : "Follow the App Store signing step below.");
        // When the report records a created profile, it is preselected only if its id, its name
        // and one developer-certificate SHA-1 (case-insensitive) all match the recorded operation.
        // The certificate with the same id and SHA-1 is preselected too, and unless signing is
        // already ready the status points to installing it.
        if (report.Operation is { Phase: "Created", ProfileId: { } profileId }
            && report.Profiles.FirstOrDefault(choice => choice.Profile.Id == profileId && choice.Profile.Name == report.Operation.Name
                && choice.Evidence.DeveloperCertificateSha1s.Contains(report.Operation.CertificateSha1, StringComparer.OrdinalIgnoreCase)) is { } created)
        {
            _profiles.SelectedItem = created;
            _certificates.SelectedItem = report.Certificates.FirstOrDefault(certificate =>
                certificate.Id == report.Operation.CertificateId && certificate.Sha1.Equals(report.Operation.CertificateSha1, StringComparison.OrdinalIgnoreCase));
            if (!report.Ready)
            {
                _signingStatus.Text = created.Profile.Name + " is selected. Choose Install Selected Profile to add it to this Mac.";
                _status.Text = "App Store profile ready to install.";
            }
        }
    }

    /// <summary>
    /// Requires a selected certificate. Clearing the report before the run starts keeps Create
    /// disabled until a new check arrives.
    /// </summary>
    private Task CreateSigningProfileAsync()
    {
        if (_setupService is null || _saved is not { } saved
            || _certificates.SelectedItem is not MobileAppleCertificate certificate || !SavedInputsMatch())
            return Task.CompletedTask;
        _profileAction = true;
        _signingReport = null;
        return RunAsync(async (ct, apply) =>
        {
            // The guard function passed to the service tests that the project and the fields still
            // match the saved connection.
            var updated = await _setupService.CreateProfileAsync(saved, certificate, ct, () => IsCurrent() && SavedInputsMatch());
            apply(() =>
            {
                // Recorded so that a later cancellation or a failed refresh still tells the user
                // the profile exists.
                _createdProfileName = updated.Name;
                _status.Text = "Profile creation confirmed by Apple. Refreshing signing setup…";
                _signingStatus.Text = "Apple created " + updated.Name + ". Refreshing the profile list; it has not been installed.";
            });
            // The refresh runs on its own. A failure is reported as refresh-needed rather than as
            // a failed creation, while cancellation is rethrown for RunAsync to swallow.
            try
            {
                var report = await _setupService.CheckAsync(saved, ct);
                apply(() =>
                {
                    ShowSigningReport(report);
                    // Success requires the refresh to have preselected the same profile id;
                    // otherwise Apple's list has not caught up yet.
                    if (_profiles.SelectedItem is MobilePublishingProfileChoice selected && selected.Profile.Id == updated.Id)
                        _status.Text = "Profile creation confirmed by Apple. Choose Install Selected Profile.";
                    else ShowCreatedProfileRefreshNeeded(updated.Name, "Apple has not returned the created profile in the validated list yet.");
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                apply(() => ShowCreatedProfileRefreshNeeded(updated.Name, ex is MobilePublishingException publishing ? publishing.Message : "The signing list could not be refreshed."));
            }
        });
    }

    /// <summary>
    /// Drops the profile list and the report, leaving Check Signing Setup as the way forward.
    /// </summary>
    private void ShowCreatedProfileRefreshNeeded(string name, string reason)
    {
        _signingReport = null;
        _profiles.ItemsSource = null;
        _profiles.PlaceholderText = "Check Signing Setup to load the created profile";
        _status.Text = "Profile creation confirmed by Apple. Signing refresh needed.";
        _signingStatus.Text = $"Apple created {name}; it has not been installed. {reason} Press Check Signing Setup to continue.";
    }

    /// <summary>
    /// Installs the selected verified profile, behind the same guards as creation.
    /// </summary>
    private Task InstallSigningProfileAsync()
    {
        if (_setupService is null || _saved is not { } saved
            || _profiles.SelectedItem is not MobilePublishingProfileChoice choice || !SavedInputsMatch()) return Task.CompletedTask;
        _profileAction = true;
        _signingReport = null;
        return RunAsync(async (ct, apply) =>
        {
            await _setupService.InstallProfileAsync(saved, choice.Profile.Id, ct, () => IsCurrent() && SavedInputsMatch());
            // Set outside Apply: once the install call returns, a later Cancel must not cancel the
            // token, even if the UI result is discarded.
            _committed = true;
            _cancel.IsEnabled = false;
            apply(() =>
            {
                // Clearing the report forces a fresh check before readiness is trusted again.
                ClearSigningSetup();
                _signingStatus.Text = "The selected profile is installed. Press Check Signing Setup to verify current readiness; installation alone does not establish it.";
                _status.Text = "Profile installed on this Mac. Readiness recheck remains due.";
            });
        });
    }

    /// <summary>
    /// Opens the window for the solution's application project with the services
    /// MobilePublicationServices builds for publishing. Without a project, nothing opens.
    /// </summary>
    internal static async Task OpenAsync(MainWindowViewModel vm, Window? owner = null)
    {
        if (vm.CurrentSolution is not { } solution || vm.ApplicationProject is not { } application) return;
        var settings = Services.MobileHost.MobileExportSettings.Resolve(application);
        // Guid.Parse requires both ids to be GUID strings; these values become the identity that
        // IsCurrent compares later.
        var project = new MobilePublishingProject(Guid.Parse(solution.Id), Guid.Parse(application.Id), settings.BundleIdentifier);
        var dataDirectory = Services.StudioPaths.AppDataDirectory;
        // Both services share one API client instance, keychain and connection store, and both
        // probe local export signing through the view model's readiness service.
        var api = new MobileAppleApi(MobileAppleApi.CreateClient());
        var secrets = new MobilePublishingKeychain(dataDirectory);
        var connections = new MobilePublishingConnectionStore(dataDirectory);
        var service = new MobilePublishingConnectionService(api, secrets, connections,
            ct => vm.MobileHostReadiness.ProbeExportSigningAsync(ct));
        var setup = new MobilePublishingSetupService(api, api, secrets, connections,
            new MobilePublishingSetupStore(dataDirectory), MobilePublishingProfileInstaller.Create(),
            ct => vm.MobileHostReadiness.ProbeExportSigningAsync(ct));
        // Whatever the store loads for this project becomes the window's saved connection.
        var window = new MobileAppleConnectionWindow(vm, project, service, connections.Load(project), setup);
        // Without an explicit owner the desktop main window is used. If there is still no owner,
        // the window opens non-modally and this method returns at once; otherwise it awaits the
        // modal dialog.
        owner ??= (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is null) window.Show();
        else await window.ShowDialog(owner);
    }
}
