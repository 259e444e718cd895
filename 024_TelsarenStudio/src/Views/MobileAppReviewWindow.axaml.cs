/*
 * Edits a copy of the project's App Store listing and turns the user's store request into a
 * `Selection` record; the window does not send anything to Apple itself. When the window opens,
 * `RefreshAsync` runs `Inspect` to get a preflight report. That report decides which draft is
 * shown, which builds are offered and, through `Update`, which controls are enabled. `Render`
 * rebuilds the editor panel for the chosen section on every change, and `_loading` stops handlers
 * from writing back while controls are filled in. Every user action first calls `Current()`, so it
 * only takes effect while the window still matches the solution, project, bundle identifier and
 * marketing version it was opened for.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.MobileHost;
using Telsaren.Studio.Services.MobilePublishing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// `Choose` sets `Selection` and then closes the window. Cancel closes without setting it, so a
/// null `Selection` after closing means no store action was chosen.
/// </summary>
sealed class MobileAppReviewWindow : Window
{
    /// <summary>
    /// When this is null, the Add Screenshots handler falls back to
    /// `StorageProvider.OpenFilePickerAsync`, so another picker can be supplied from inside the
    /// assembly.
    /// </summary>
    internal Func<FilePickerOpenOptions, Task<IReadOnlyList<IStorageFile>>>? PickScreenshotFiles { get; set; }
    /// <summary>
    /// `Render` rebuilds the screenshot controls each time, so the filter text is kept here to
    /// survive a rebuild.
    /// </summary>
    private string _screenshotSearch = "";
    /// <summary>
    /// The rule is stored as its `(SpecId, Group)` values, not as the object, so it can be matched
    /// again in each new filtered array that `RenderRules` builds.
    /// </summary>
    private (string SpecId, string Group)? _screenshotRule;
    private bool _fitScreenshots;
    /// <summary>
    /// Builds the Screenshots section for the localisation chosen in `_locales`. Every handler here
    /// captures that `locale` object and checks it is still part of `_draft` before changing it.
    /// </summary>
    private void Screenshots()
    {
        // With no localisation selected, the section stays empty apart from the locale bar that
        // `Render` adds.
        if (_locales.SelectedItem is not MobileStoreLocalisation locale) return;
        _editor.Children.Add(Text("Use real native iPhone/iPad app or simulator screenshots. Studio's desktop Preview is not an App Store screenshot."));
        _editor.Children.Add(Text("Choose the matching device group, then add PNG or JPEG files. Apple supplies the current dimensions and formats. Studio keeps portable screenshot copies in the project; they are excluded from the built app."));
        var search = new TextBox { Name = "MobileReviewScreenshotSearch", Text = _screenshotSearch, PlaceholderText = "Filter device groups, dimensions or orientation…" };
        _editor.Children.Add(search);
        var rules = new ComboBox { Name = "MobileReviewScreenshotRule", HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "Select a device size and orientation" };
        var noMatches = Text("No screenshot sizes match this filter.", "MobileReviewScreenshotNoMatches");
        var feedback = Text("", "MobileReviewScreenshotFeedback");
        feedback.IsVisible = false;
        void RenderRules()
        {
            // The '×' sign becomes 'x', so a typed "1290x" and a rule text using '×' can match.
            // Splitting with a null separator splits on whitespace, so "iPhone 1290x" gives the
            // two tokens "iPhone" and "1290x".
            var tokens = _screenshotSearch.Replace('×', 'x').Split((char[])null!, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A rule matches only if every token appears, case-insensitively, in its text with
            // spaces removed. An empty filter gives no tokens, so `All` is true and every rule is
            // listed. With no report the list is empty.
            var matches = (_report?.Rules ?? []).Where(r => tokens.All(token => r.ToString().Replace(" ", "").Replace('×', 'x').Contains(token, StringComparison.OrdinalIgnoreCase))).ToArray();
            // The selection is read before `ItemsSource` is replaced, because clearing the items
            // can fire `SelectionChanged`, and that handler would set `_screenshotRule` to null.
            var selected = _screenshotRule;
            rules.ItemsSource = matches;
            // The earlier choice is selected again by value. If the filter now hides it, nothing
            // is selected, and Add then asks for a size.
            rules.SelectedItem = matches.FirstOrDefault(r => selected is { } s && s.SpecId == r.SpecId && s.Group == r.Group);
            noMatches.IsVisible = matches.Length == 0;
        }
        RenderRules();
        // A filter change only re-filters this combo box and does not call `Render`, so the search
        // box keeps focus while the user types.
        search.PropertyChanged += (_, e) => { if (e.Property == TextBox.TextProperty) { _screenshotSearch = search.Text ?? ""; RenderRules(); } };
        rules.SelectionChanged += (_, _) =>
        {
            // Choosing a different size hides the previous inline error, because that error
            // referred to the old choice.
            _screenshotRule = rules.SelectedItem is MobileStoreAssetRule r ? (r.SpecId, r.Group) : null;
            feedback.IsVisible = false;
        };
        _editor.Children.Add(rules);
        _editor.Children.Add(noMatches);
        var fit = new CheckBox { Name = "MobileReviewFitScreenshots", Content = "Fit screenshots to selected size", IsChecked = _fitScreenshots };
        ToolTip.SetTip(fit, "Keep proportions, add a matching background where needed and remove transparency in a prepared copy. Original files stay unchanged.");
        AutomationProperties.SetHelpText(fit, "Keep proportions, add a matching background where needed and remove transparency in a prepared copy. Original files stay unchanged.");
        fit.IsCheckedChanged += (_, _) => _fitScreenshots = fit.IsChecked == true;
        _editor.Children.Add(fit);
        // Without a preflight report there are no Apple size rules, so Add stays disabled, for
        // example on a system that is not macOS.
        var add = new Button { Name = "MobileReviewAddScreenshots", Content = "Add Screenshots…", IsEnabled = _report != null, HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += async (_, _) =>
        {
            if (!Current()) return;
            if (_report == null || rules.SelectedItem is not MobileStoreAssetRule rule) { Feedback("Choose a current Apple screenshot size first."); return; }
            // The Fit setting is read once at click time, so toggling the box while the picker is
            // open does not change how this batch is handled.
            var fitCopies = _fitScreenshots;
            // Starts as an empty list so that the `finally` loop still runs without error if the
            // picker throws.
            IReadOnlyList<IStorageFile> files = [];
            try
            {
                using var pickerScope = App.BeginMacOSFilePickerEditMenuScope();
                // Note that no cancellation token is passed here.
                var picker = PickScreenshotFiles ?? StorageProvider.OpenFilePickerAsync;
                files = await picker(new FilePickerOpenOptions
                {
                    Title = "Choose native app screenshots",
                    AllowMultiple = true,
                    FileTypeFilter = [new FilePickerFileType("PNG and JPEG screenshots") { Patterns = ["*.png", "*.jpg", "*.jpeg"], MimeTypes = ["image/png", "image/jpeg"] }]
                });
                // `RefreshAsync` can replace `_draft` while the picker is open. In that case the
                // captured `locale` belongs to the old draft and the batch is dropped.
                if (!Current() || !_draft.Localisations.Contains(locale) || files.Count == 0) return;
                var added = new List<MobileStoreScreenshot>();
                foreach (var file in files)
                {
                    // Each file is limited to 32 MiB and must not be empty. `ReadPickedFile`
                    // throws `InvalidDataException`, which the catch below shows as feedback.
                    var bytes = await ReadPickedFile(file, 32 * 1024 * 1024);
                    var screenshot = new MobileStoreScreenshot
                    {
                        FileName = file.Name,
                        SpecId = rule.SpecId,
                        PlacementGroup = rule.Group,
                        Content = bytes
                    };
                    // `Prepare` returns a fitted copy. Without fitting, the file must already pass
                    // `ValidateScreenshot`. Either one can throw, and then nothing from the batch
                    // has been added, because `added` is only applied after the loop.
                    if (fitCopies) screenshot = MobileScreenshotPreparation.Prepare(screenshot, _report.Rules);
                    else MobileReviewService.ValidateScreenshot(screenshot, _report.Rules);
                    added.Add(screenshot);
                }
                // The loop awaited for each file, so the window and draft are checked again before
                // the draft is changed.
                if (!Current() || !_draft.Localisations.Contains(locale)) return;
                // The new screenshots go at the end of the list, which lets the rollback below
                // remove exactly the last `added.Count` entries.
                locale.Screenshots.AddRange(added);
                try
                {
                    // Validates the whole draft with the new screenshots in place, so draft-wide
                    // rules are checked and not just per-file rules.
                    _draft.EnsureValid();
                }
                catch
                {
                    // Undoes the append and then lets the exception reach the feedback catch. For
                    // example, with 3 existing and 2 added, this is `RemoveRange(3, 2)`.
                    locale.Screenshots.RemoveRange(locale.Screenshots.Count - added.Count, added.Count);
                    throw;
                }
                // The list and the empty-state text are built from a snapshot in `Render`, so a
                // full rebuild is needed to show the new items.
                Render();
                _status.Text = "Screenshots added to this draft. Prepared copies are marked AppStore; original files are unchanged. Save Listing to Project to retain these images; nothing has been uploaded.";
            }
            catch (Exception ex) when (ex is MobilePublishingException or InvalidDataException or IOException or UnauthorizedAccessException)
            {
                // After the window is closed or its context has changed, errors are dropped
                // instead of being written to stale controls.
                if (Current()) Feedback(ex.Message);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                // Each picked file is disposed, whether the batch succeeded, failed or was
                // dropped.
                foreach (var file in files) file.Dispose();
            }
        };

        // Shows the message both in the window status and next to the Add button. `UpdateLayout`
        // runs before `BringIntoView` so that the block just made visible has a position to scroll
        // to.
        void Feedback(string message)
        {
            _status.Text = feedback.Text = message;
            feedback.IsVisible = true;
            UpdateLayout();
            feedback.BringIntoView();
        }
        _editor.Children.Add(add);
        _editor.Children.Add(feedback);
        // Items are numbered from 1 and take a snapshot array, so any change to
        // `locale.Screenshots` needs a `Render` to appear.
        var list = new ListBox { Name = "MobileReviewScreenshots", ItemsSource = locale.Screenshots.Select((s, i) => new MobileReviewScreenshotItem(i + 1, s)).ToArray(), Classes = { "mobile-review-screenshots" }, IsVisible = locale.Screenshots.Count > 0, MaxHeight = 300 };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled);
        // Each thumbnail opens a modal preview when clicked. The template is built with recycling
        // turned off.
        list.ItemTemplate = new FuncDataTemplate<MobileReviewScreenshotItem>((item, _) => item is null ? null : new MobileScreenshotThumbnail(item, async () =>
        {
            // The screenshot may have been removed or the draft replaced since the list was built,
            // so this is checked before it is opened.
            if (!Current() || !_draft.Localisations.Contains(locale) || !locale.Screenshots.Contains(item.Screenshot)) return;
            list.SelectedItem = item;
            try
            {
                await new MobileScreenshotPreviewWindow(item.Screenshot).ShowDialog(this);
            }
            catch (Exception ex) when (MobileScreenshotImages.IsDecodeError(ex))
            {
                // Only image decode failures are caught here. The screenshot stays in the draft,
                // and the message tells the user to remove it.
                if (Current()) Feedback("This screenshot cannot be previewed. Remove it from the draft and add a valid PNG or JPEG image.");
            }
        }), false);
        _editor.Children.Add(list);
        _editor.Children.Add(new TextBlock { Name = "MobileReviewNoScreenshots", Text = "No screenshots added.", IsVisible = locale.Screenshots.Count == 0 });
        var actions = ActionRow("MobileReviewScreenshotActions");
        actions.IsVisible = locale.Screenshots.Count > 0;
        // A Delta of -1 or +1 swaps the selected screenshot with its neighbour; 0 removes it. For
        // example, Move Earlier on index 0 gives target -1 and does nothing.
        foreach (var action in new (string Label, int Delta)[] { ("Move Earlier", -1), ("Move Later", 1), ("Remove from Draft", 0) })
        {
            var button = new Button { Content = action.Label };
            button.Click += (_, _) =>
            {
                var index = list.SelectedIndex;
                // The selected index is checked against the live list, because the list items are
                // a snapshot.
                if (!Current() || index < 0 || index >= locale.Screenshots.Count) return;
                if (action.Delta == 0) locale.Screenshots.RemoveAt(index);
                else
                {
                    var target = index + action.Delta;
                    if (target < 0 || target >= locale.Screenshots.Count) return;
                    (locale.Screenshots[index], locale.Screenshots[target]) = (locale.Screenshots[target], locale.Screenshots[index]);
                }
                // Rebuilding clears the list's selection, so the user selects the item again
                // before the next move.
                Render();
            };
            actions.Children.Add(button);
        }
        _editor.Children.Add(actions);
        // Draft order decides placement order.
        _editor.Children.Add(Text("Studio reuses its uploaded screenshots and updates its own draft placements to match this list. Screenshots added through Apple and shared library images are preserved. Apple checks each device group's current limit."));
    }
    /// <summary>
    /// The key for the reply draft and its attachment folder. A pending submission id is used
    /// first, then the latest one. Otherwise the marketing version is used with dots replaced, so
    /// "1.2.0" gives "version-1-2-0".
    /// </summary>
    private string ReplyContext => _report?.Pending?.SubmissionId is { } pending ? "submission-" + pending
        : _report?.Latest?.SubmissionId is { } latest ? "submission-" + latest
        : "version-" + _version.Replace('.', '-');
    /// <summary>
    /// Builds the App Review section. A private reply draft is stored per app and per
    /// `ReplyContext`, and there are links to Apple's page.
    /// </summary>
    private void Correspondence()
    {
        _editor.Children.Add(Text("Apple does not currently expose developer-to-App Review messages or replies through its supported API. Studio cannot show a current inbox, send a reply or verify reply delivery. Customer App Store reviews are a different service."));
        _editor.Children.Add(Text("Keep a private reply draft and attachment copies here, then copy the text and send them on this app's App Review page in Apple. Your draft is separate from the project and from submission review notes."));
        // The context is fixed when the section is rendered. Later handlers compare it with the
        // live `ReplyContext` and skip writing if a refresh has moved the window to a different
        // submission.
        var context = ReplyContext;
        MobileReviewDraft draft;
        // With no stored draft, a new record is made with empty text and no attachments. A load
        // failure leaves the section with only its two help texts.
        try { draft = _store.Draft(_connection, context) ?? new MobileReviewDraft(1, MobilePublishingSetupStore.Scope(_connection), context, "", []); }
        catch (Exception ex) when (ex is MobilePublishingException or IOException or UnauthorizedAccessException) { _status.Text = ex.Message; return; }
        var reply = new TextBox { Name = "MobileReviewReplyDraft", Text = draft.Text, MaxLength = 50_000, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 180, VerticalContentAlignment = VerticalAlignment.Top };
        // Each text change rebuilds the record with `with` and saves it at once, so the stored
        // draft follows every edit.
        reply.PropertyChanged += (_, e) => { if (!_loading && e.Property == TextBox.TextProperty) { draft = draft with { Text = reply.Text ?? "" }; Save(); } };
        _editor.Children.Add(reply);
        // Only file names are shown. The full paths stay in `draft.Attachments`.
        var files = new ListBox { Name = "MobileReviewReplyAttachments", ItemsSource = draft.Attachments.Select(Path.GetFileName).ToArray(), IsVisible = draft.Attachments.Count > 0, MaxHeight = 180 };
        var keep = new Button { Name = "MobileReviewKeepAttachments", Content = "Keep Reply Attachments…" };
        keep.Click += async (_, _) =>
        {
            if (!Current()) return;
            using var pickerScope = App.BeginMacOSFilePickerEditMenuScope();
            var selected = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Keep private copies for your App Review reply", AllowMultiple = true });
            // The picker awaited, so the window and reply context are checked again before
            // anything is written.
            if (!Current() || ReplyContext != context) return;
            try
            {
                var paths = draft.Attachments.ToList();
                // The limit includes attachments already kept. For example, 18 kept plus 3 chosen
                // throws before any file is copied.
                if (paths.Count + selected.Count > 20) throw new InvalidDataException("Keep at most 20 attachments in a reply draft.");
                foreach (var file in selected)
                {
                    var bytes = await ReadPickedFile(file, 32 * 1024 * 1024);
                    // Reading each file awaits, so the context is checked again before its copy is
                    // written.
                    if (!Current() || ReplyContext != context) return;
                    var name = Path.GetFileName(file.Name);
                    // Only a bare name is accepted: at most 180 characters, with no line breaks,
                    // NUL or path separators, so the name cannot leave the context folder.
                    if (name.Length > 180 || name.IndexOfAny(['\r', '\n', '\0', '/', '\\']) >= 0) throw new InvalidDataException("Choose a file with a valid local filename.");
                    // Copies go under the store root, then "Reply Attachments", then the context.
                    // The GUID prefix keeps two files with the same name apart.
                    var path = Path.Combine(_store.RootFor(_connection), "Reply Attachments", context, $"{Guid.NewGuid():N}-{name}");
                    MobileReviewStore.WriteBytes(path, bytes);
                    paths.Add(path);
                }
                // The draft record is replaced only after every copy has been written, and then
                // the new list is saved and shown.
                draft = draft with { Attachments = paths };
                Save();
                files.ItemsSource = paths.Select(Path.GetFileName).ToArray();
                files.IsVisible = paths.Count > 0;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { _status.Text = ex.Message; }
        };
        var copy = new Button { Name = "MobileReviewCopyReply", Content = "Copy Reply" };
        copy.Click += async (_, _) =>
        {
            if (!Current()) return;
            // The draft is saved before copying, so the kept text matches what was copied.
            Save();
            // If there is no clipboard, nothing is copied and the status stays unchanged.
            if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(reply.Text ?? "");
                _status.Text = "Reply copied. Send it in Apple; Studio has not sent or verified a reply.";
            }
        };
        var open = new Button { Name = "MobileReviewOpenAttachments", Content = "Open Retained Attachments Folder" };
        open.Click += (_, _) =>
        {
            if (!Current() || draft.Attachments.Count == 0) return;
            // The folder is taken from the first attachment, because every copy for this context
            // is written to the same folder.
            var folder = Path.GetDirectoryName(draft.Attachments[0])!;
            // The trailing separator makes the `Uri` name a folder, and `AbsoluteUri` turns the
            // path into a file URI for the shell to open.
            try { OpenExternal(new Uri(folder + Path.DirectorySeparatorChar).AbsoluteUri); }
            catch { _status.Text = "Could not open the retained attachments folder. Your private copies remain in this app's Studio data."; }
        };
        _editor.Children.Add(ActionRow("MobileReviewReplyActions", keep, copy, open));
        _editor.Children.Add(files);
        // Links to the submission's details page when a pending or latest submission id is known,
        // and otherwise to the list of review submissions.
        var submission = _report?.Pending?.SubmissionId ?? _report?.Latest?.SubmissionId;
        var actions = ActionRow("MobileReviewMessageActions");
        External("Open This App's App Review", "https://appstoreconnect.apple.com/apps/" + _connection.App.Id + "/distribution/reviewsubmissions" + (submission is null ? "" : "/details/" + submission), actions, "MobileReviewOpenAppReview");
        var recheck = new Button { Name = "MobileReviewRecheckReview", Content = "Recheck Review Status" };
        recheck.Click += async (_, _) => await RefreshAsync();
        actions.Children.Add(recheck);
        _editor.Children.Add(actions);

        // Writes the current `draft` while holding a store lease, which is released when the
        // `using` scope ends. It is skipped if the window has moved to another context, so one
        // context's text never lands under another key.
        void Save()
        {
            if (!Current() || ReplyContext != context) return;
            try
            {
                using var lease = _store.Acquire(_connection);
                lease.SaveDraft(draft);
                _status.Text = "Private reply draft retained for this app and review context. No reply was sent.";
            }
            catch (Exception ex) when (ex is MobilePublishingException or IOException or UnauthorizedAccessException) { _status.Text = ex.Message; }
        }
    }

    /// <summary>
    /// Reads a picked file into memory in 64 KiB chunks. It throws before going over `maximum`, so
    /// an oversized file is never fully buffered. An empty file is rejected.
    /// </summary>
    private static async Task<byte[]> ReadPickedFile(IStorageFile file, int maximum)
    {
        await using var input = await file.OpenReadAsync();
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var count = await input.ReadAsync(buffer);
            if (count == 0) break;
            // Checked before the chunk is written. With the 32 MiB maximum, 33,554,432 bytes pass,
            // and one more byte throws.
            if (output.Length + count > maximum) throw new InvalidDataException("This file exceeds Studio's 32 MiB limit.");
            output.Write(buffer, 0, count);
        }
        if (output.Length == 0) throw new InvalidDataException("Choose a non-empty file.");
        return output.ToArray();
    }
    /// <summary>
    /// Set only by `Choose`, just before the window closes.
    /// </summary>
    internal MobileReviewChoice? Selection { get; private set; }
    /// <summary>
    /// `_solution` is kept only for the reference comparison in `Current()`.
    /// </summary>
    readonly MainWindowViewModel _vm; readonly TelsarenProject _project; readonly object _solution;
    readonly MobilePublishingConnection _connection; readonly string _version; readonly bool _isMacOS;
    readonly MobileReviewService _service; readonly MobileReviewStore _store;
    /// <summary>
    /// Cancelled when the window closes, which stops any running inspection, demo-login save or
    /// release.
    /// </summary>
    readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// `_draft` is the working copy that every editor writes to. `_initialDraft` is a snapshot
    /// taken at open, used to tell whether the user has edited anything yet.
    /// </summary>
    MobileAppStoreMetadata _draft;
    private readonly MobileAppStoreMetadata _initialDraft;
    /// <summary>
    /// `_busy` stops a refresh or release from overlapping another one. `_loading` mutes change
    /// handlers and repeated `Render` calls while controls are being filled in.
    /// </summary>
    MobileReviewPreflight? _report; bool _busy, _closed, _loading;
    /// <summary>
    /// Stays false until a refresh succeeds, and store actions are enabled only while it is true.
    /// </summary>
    bool _preflightCurrent;
    /// <summary>
    /// Set to a default in the constructor and replaceable from inside the assembly.
    /// </summary>
    internal Func<MobilePublishingConnection, string, CancellationToken, Task<MobileReviewPreflight>> Inspect { get; set; }
    internal Action<string> OpenExternal { get; set; }
    readonly TextBlock _context, _status;
    readonly ComboBox _build, _section, _locales;
    readonly StackPanel _localeBar, _editor;
    readonly ContentControl _form;
    readonly Button _prepare, _submit, _save, _release;

    /// <summary>
    /// Picks the upload whose review is still to be started. There is none while any review
    /// operation is unfinished. A pending upload meant for App Review comes first. Otherwise it is
    /// the first uploaded App Review build not already used by a review, ordered by marketing
    /// version (ordinal), build number and id. For example, if a review used build "B1", an upload
    /// of B2 is returned.
    /// </summary>
    internal static MobilePublicationOperation? SelectCapturedUpload(
        IReadOnlyList<MobileReviewOperation> reviews, MobilePublicationOperation? pending,
        IReadOnlyList<MobilePublicationOperation> uploads)
    {
        if (reviews.Any(o => !o.IsTerminal)) return null;
        if (pending is { ForAppReview: true }) return pending;
        var consumed = reviews.Select(o => o.BuildId).ToHashSet(StringComparer.Ordinal);
        return uploads
            .Where(o => o.ForAppReview && o.Phase == MobilePublicationPhase.FileUploaded && o.BuildId is not null && !consumed.Contains(o.BuildId))
            .OrderBy(o => o.MarketingVersion, StringComparer.Ordinal).ThenBy(o => o.BuildNumber).ThenBy(o => o.Id)
            .FirstOrDefault();
    }

    internal MobileAppReviewWindow(MainWindowViewModel vm, TelsarenProject project, MobilePublishingConnection connection)
    {
        _vm = vm; _project = project; _solution = vm.CurrentSolution!;
        _service = MobilePublicationServices.CreateReview(); _store = new MobileReviewStore(StudioPaths.AppDataDirectory);
        // The default inspection checks the upload state, chooses a captured upload, and then
        // inspects review state for that upload's marketing version. The captured upload is kept
        // only when no review is pending.
        Inspect = async (saved, version, ct) =>
        {
            var upload = await MobilePublicationServices.Create(vm).InspectForReviewAsync(saved, version,
                MobileExportSettings.Resolve(project).BuildNumber, ct);
            var captured = SelectCapturedUpload(_store.Operations(saved), upload.Pending,
                new MobilePublicationStore(StudioPaths.AppDataDirectory).Operations(saved));
            var review = await _service.InspectAsync(saved, captured?.MarketingVersion ?? version, ct);
            return review with { Upload = upload, CapturedUpload = review.Pending is null ? captured : null };
        };
        // Opens the URL through the shell. The `using` only releases the `Process` handle and does
        // not end the program that was started.
        OpenExternal = url => { using var process = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); };
        var savedSettings = MobileExportSettings.Resolve(project);
        _connection = connection;
        // The bundle identifier from the saved export settings replaces the connection's value, so
        // `Current()` compares like with like.
        _connection = _connection with { Project = _connection.Project with { BundleIdentifier = savedSettings?.BundleIdentifier ?? _connection.Project.BundleIdentifier } };
        _version = savedSettings.MarketingVersion;
        _isMacOS = OperatingSystem.IsMacOS();
        // A deep clone keeps edits out of the project until `SaveDraft` commits them. A new
        // listing starts with one localisation in the project's default locale.
        _draft = project.Metadata.MobileAppStore?.DeepClone() ?? new MobileAppStoreMetadata { Localisations = [new MobileStoreLocalisation { Locale = project.Metadata.DefaultLocale }] };
        _initialDraft = _draft.DeepClone();
        Title = "Apple App Store Review"; Width = 820; Height = 680; MinWidth = 680; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        DataContext = vm;

        _context = Text(""); _status = Text("Loading Apple's current state…", "MobileReviewStatus");
        _build = new ComboBox { Name = "MobileReviewBuild", HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = _isMacOS ? "Selected build" : "Available on a configured Mac" };
        // The position of each item is the section index that `Render` and `Update` use. `Update`
        // allows editing in indices 4 and 5 while a capture is being resumed.
        _section = new ComboBox { Name = "MobileReviewSection", ItemsSource = new[] { "Listing", "Screenshots", "Review Notes", "Declarations", "Status & Release", "App Review" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        _locales = new ComboBox { Name = "MobileReviewListingLocale", MinWidth = 260 };
        _localeBar = new StackPanel { Name = "MobileReviewLocaleBar", Orientation = Orientation.Horizontal, Spacing = 8 };
        _form = new ContentControl { Name = "MobileReviewForm", HorizontalContentAlignment = HorizontalAlignment.Stretch };
        _editor = new StackPanel { Name = "MobileReviewEditor", Spacing = 8, Margin = new Thickness(22, 14) };
        _prepare = new Button { Name = "MobileReviewPreparePublish", Content = "Send Listing to Apple" };
        _submit = new Button { Name = "MobileReviewSubmitAppReview", Content = "Send to Apple and Submit", Classes = { "accent" } };
        _save = new Button { Name = "MobileReviewSaveDraft", Content = "Save Listing to Project" };
        _release = new Button { Name = "MobileReviewReleaseNow", Content = "Release Now" };
        var cancel = new Button { Content = "Cancel" };
        _prepare.Click += (_, _) => Choose(false); _submit.Click += (_, _) => Choose(true);
        _save.Click += (_, _) => SaveDraft(); cancel.Click += (_, _) => { Close(); };
        // A section change during `_loading` is skipped so that `Render` does not run again while
        // it is already rendering.
        _locales.SelectionChanged += (_, _) => Render(); _section.SelectionChanged += (_, _) => { if (!_loading) Render(); }; _build.SelectionChanged += (_, _) => Update();
        // Setting `_closed` makes pending async continuations return early without touching
        // controls.
        Closed += (_, _) => { _closed = true; _cancellation.Cancel(); };
        var storeActions = ActionRow("MobileReviewStoreActions", _prepare, _submit);
        Content = new ContentControl { Name = "MobileReviewContent", Content = new DockPanel { Children =
            {
                new Border { [DockPanel.DockProperty] = Avalonia.Controls.Dock.Top, Padding = new Thickness(22,18), BorderBrush = MobileSetupTheme.Separator, BorderThickness = new Thickness(0,0,0,1), Child = new StackPanel { Spacing = 8, Children = { _context, ActionRow("MobileReviewMetadataActions", _section) } } },
                new Border { [DockPanel.DockProperty] = Avalonia.Controls.Dock.Bottom, Padding = new Thickness(22,12), BorderBrush = MobileSetupTheme.Separator, BorderThickness = new Thickness(0,1,0,0), Child = new StackPanel { Spacing = 8, Children = { _status, ActionRow("MobileReviewWindowActions", cancel, _save, storeActions) } } },
                new ScrollViewer { Content = _editor }
            }}
        };
        // The first inspection starts only after the window is open, so the status text can show
        // its progress.
        Opened += async (_, _) => await RefreshAsync();
    }

    private static TextBlock Text(string text, string? name = null) => new() { Text = text, Name = name, TextWrapping = TextWrapping.Wrap };
    private static void ActionHelp(Button button, string text)
    {
        ToolTip.SetTip(button, text);
        AutomationProperties.SetHelpText(button, text);
    }
    private static WrapPanel ActionRow(string name, params Control[] controls)
    {
        var row = new WrapPanel { Name = name, Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, ItemSpacing = 8, LineSpacing = 8 };
        foreach (var control in controls) row.Children.Add(control);
        return row;
    }

    /// <summary>
    /// True only while the window is open and the view model still holds the same solution and
    /// project objects. Their ids must parse as GUIDs equal to the connection's ids, and the saved
    /// bundle identifier and marketing version must still equal the values captured at
    /// construction.
    /// </summary>
    bool Current() => !_closed && ReferenceEquals(_vm.CurrentSolution, _solution) && ReferenceEquals(_vm.ApplicationProject, _project) &&
                      Guid.TryParse(_vm.CurrentSolution?.Id, out var s) && s == _connection.Project.SolutionId &&
                      Guid.TryParse(_project.Id, out var p) && p == _connection.Project.ProjectId &&
                      MobileExportSettings.Resolve(_project) is { } current &&
                      current.BundleIdentifier == _connection.Project.BundleIdentifier && current.MarketingVersion == _version;

    /// <summary>
    /// The version shown comes from the pending review first, then from the captured upload, then
    /// from the project. The captured build line follows the same order.
    /// </summary>
    void Context()
    {
        _context.Text = $"Apple app: {_connection.App.Name} ({_connection.App.Id})\nBundle Identifier: {_connection.Project.BundleIdentifier}\nTeam: {_connection.TeamIdentifier}\nVersion: {_report?.Pending?.Version ?? _report?.CapturedUpload?.MarketingVersion ?? _version}" +
            (_report?.Pending is { } pending ? $"\nCaptured build: {pending.BuildNumber} · {pending.Phase}" : _report?.CapturedUpload is { } upload ? $"\nCaptured upload: {upload.MarketingVersion} ({upload.BuildNumber}) · {upload.Phase}" : "");
    }

    /// <summary>
    /// Loads Apple's state and decides which draft and build options are shown. A failure leaves
    /// `_preflightCurrent` false, so store actions stay disabled.
    /// </summary>
    internal async Task RefreshAsync()
    {
        // Ignored while another refresh or release is running, which stops a double click from
        // starting two inspections.
        if (_busy || !Current()) return;
        _busy = true; _preflightCurrent = false; Update();
        try {
            // The chosen build id is kept before the build list is replaced, so the same build can
            // be chosen again afterwards.
            var selected = new[] { _build.SelectedItem is MobileReviewBuildOption option ? option.Build?.Id : null }[0];
            // Off macOS, nothing is inspected. The local draft stays editable and
            // `_preflightCurrent` stays false.
            if (!_isMacOS) { _status.Text = "App Store preparation and submission require a configured Mac. Local listing edits remain available."; Context(); Render(); return; }
            var report = await Inspect(_connection, _version, _cancellation.Token);
            // A report that arrives after the window's context has changed is thrown away.
            if (!Current()) return; _report = report;
            // A pending review brings back its captured listing. A captured upload brings back its
            // saved listing and throws if it has none. Otherwise Apple's listing is used only when
            // the project has no listing and the user has not edited the starting draft.
            if (report.Pending is { } captured) _draft = _service.CapturedListing(_connection, captured);
            else if (report.CapturedUpload is { } capturedUpload)
                _draft = MobilePublicationCapture.ExportRequest(capturedUpload, _connection).Project.Metadata.MobileAppStore?.DeepClone()
                    ?? throw new MobilePublishingException("This captured review upload has no saved listing. Inspect it before starting another publication.");
            else if (_project.Metadata.MobileAppStore is not { } && _draft.ContentEquals(_initialDraft))
                _draft = report.Inventory.Listing.DeepClone();
            // Stops `Render` and field handlers from reacting while the build list is replaced.
            _loading = true;
            // The first option, with no build, means the current app is uploaded. Only builds
            // Apple reports as eligible follow it.
            var builds = new[] { new MobileReviewBuildOption(null) }.Concat(report.Inventory.Builds.Where(b => b.Eligible).Select(b => new MobileReviewBuildOption(b))).ToArray();
            // The pending review's build is added even if Apple no longer lists it as eligible, so
            // the resumed selection can still be shown.
            if (report.Pending is { } pendingReview && !builds.Any(o => o.Build?.Id == pendingReview.BuildId))
                builds = builds.Concat([new(new MobileStoreBuild(pendingReview.BuildId, pendingReview.Version, pendingReview.BuildNumber, true))]).ToArray();
            _build.ItemsSource = builds;
            // The pending review's build is preferred, then the build chosen before the refresh,
            // then the upload option.
            _build.SelectedItem = builds.FirstOrDefault(o => o.Build?.Id == (report.Pending?.BuildId ?? selected)) ?? builds[0];
            _loading = false;
            // Keeps at least one localisation so that the Listing and Screenshots sections always
            // have a locale to select.
            if (_draft.Localisations.Count == 0) _draft.Localisations.Add(new() { Locale = _project.Metadata.DefaultLocale });
            // The status message comes from the pending review first, then the pending upload,
            // then the App Store version's state.
            _status.Text = report.Pending?.Message ?? report.Upload?.Pending?.Message ??
                (report.Inventory.Version is { } current ? MobileReviewService.VersionStatus(current)
                 : "No App Store version exists for this marketing version. Your explicit preparation/submission action can create it.");
            Context(); Render();
            // Set last, so a failure anywhere above leaves store actions disabled.
            _preflightCurrent = true;
        } catch (OperationCanceledException)
        {
            if (!_closed) _status.Text = "App Store check stopped. No submission was started.";
        } catch (Exception ex) when (ex is MobilePublishingException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            if (!_closed) _status.Text = ex.Message;
        }
        finally { _busy = false; if (!_closed) Update(); }
    }

    /// <summary>
    /// Works out which controls are enabled from `_busy`, `Current()`, the report and the chosen
    /// section.
    /// </summary>
    void Update()
    {
        var available = !_busy && Current();
        // A captured review or upload is resumable. While it exists, the listing, locales, build
        // and Save are locked, and the editor is enabled only in Status & Release and App Review.
        var resumable = _report?.Pending != null || _report?.CapturedUpload != null || _report?.Upload?.Pending != null;
        _editor.IsEnabled = available && (!resumable || _section.SelectedIndex >= 4);
        _localeBar.IsEnabled = available && !resumable; _save.IsEnabled = available && !resumable;
        _build.IsEnabled = available && !resumable;
        // Store actions need macOS, a fresh successful preflight and a chosen build option.
        var review = available && _isMacOS && _preflightCurrent && _report != null && _build.SelectedItem is MobileReviewBuildOption;
        _prepare.IsEnabled = _submit.IsEnabled = review;
        _prepare.Content = _report?.Pending == null ? "Send Listing to Apple" : "Resume Sending to Apple";
        _submit.Content = _report?.Pending != null ? "Resume Submission" : _report?.Inventory.Version?.State is "REJECTED" or "METADATA_REJECTED" ? "Resubmit for App Review" : "Submit for App Review";
        // Release Now is enabled only for a version waiting for manual developer release that
        // already has a build attached.
        _release.IsEnabled = available && _isMacOS && _preflightCurrent && _report?.Inventory.Version is { State: "PENDING_DEVELOPER_RELEASE", ReleaseType: "MANUAL", BuildId: not null };
        // The note is added when the action will build and upload the editor's app, which is when
        // nothing is captured and the upload option is selected.
        var uploadNote = _report?.Pending is not null || _report?.CapturedUpload is not null || (_build.SelectedItem as MobileReviewBuildOption)?.Build is not null ? "" : " Also builds and uploads the current app.";
        ActionHelp(_prepare, (_report?.Pending == null ? "Send listing changes and screenshots to Apple without submitting for review." : "Continue sending the captured listing and screenshots to Apple without submitting for review.") + uploadNote);
        ActionHelp(_submit, (_report?.Pending == null ? "Send the listing and selected build to Apple for App Review." : "Continue submitting the captured listing and build to Apple for App Review.") + uploadNote);
    }

    /// <summary>
    /// Validates the draft and commits it to the project as an undoable settings change, built from
    /// a snapshot taken before and after the change. It returns false while a review is pending,
    /// when the context is stale, or when validation fails.
    /// </summary>
    bool SaveDraft()
    {
        if (!Current() || _report?.Pending != null) return false;
        try
        {
            _draft.EnsureValid();
            var old = MainWindowViewModel.CreateProjectSettingsSnapshot(_project); var updated = old.DeepClone();
            updated.Metadata.MobileAppStore = _draft.DeepClone(); _vm.CommitProjectSettings(_project, old, updated);
            _status.Text = "Listing saved to this project's undoable settings. Save the solution to keep it on disk. Nothing was sent to Apple.";
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException)
        {
            _status.Text = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Checks each condition in order and stops at the first one that fails, showing why in the
    /// status text. Only when all pass does it record the request in `Selection` and close.
    /// </summary>
    void Choose(bool submit)
    {
        if (!Current() || _busy || !_preflightCurrent || _report == null || !_isMacOS || _build.SelectedItem is not MobileReviewBuildOption option) return;
        var upload = _report.Upload?.Pending;
        // A pending upload meant for TestFlight blocks any App Review request until it is finished
        // or stopped.
        if (upload is { ForAppReview: false })
        {
            _status.Text = "Finish or stop the captured TestFlight publication before preparing a different destination.";
            return;
        }
        var captured = _report.CapturedUpload;
        // Without upload inspection there is no next build number, so uploading the current app
        // has to wait for a recheck.
        if (option.Build == null && captured == null && _report.Upload == null)
        {
            _status.Text = "Recheck Apple to confirm the next build number before uploading the current app.";
            return;
        }
        // Project diagnostics matter only when the current app will be built. Resuming a capture
        // or using an existing build skips them.
        if (_report.Pending == null && captured == null && option.Build == null && _vm.MobilePublishingProjectDiagnostics() is { Count: > 0 } diagnostics)
        {
            _status.Text = string.Join("\n", diagnostics.Select(d => d.Message));
            return;
        }
        // A new request first saves the listing to the project, so what is sent matches the
        // project. A resumed capture keeps the listing it already has.
        if (_report.Pending == null && captured == null && !SaveDraft()) return;
        try
        {
            var problems = MobileReviewService.ListingProblems(_draft, _report.Inventory.IsUpdate);
            if (problems.Any()) { _status.Text = string.Join("\n", problems); return; }
            // A new request cannot target an App Store version that Apple no longer allows to be
            // edited.
            if (_report.Pending == null && _report.Inventory.Version is { } version && !version.Editable)
            { _status.Text = MobileReviewService.VersionStatus(version); return; }
            // The version comes from the pending review, then the captured upload, then the
            // project. Upload is requested when a capture exists or no existing build was chosen.
            // A deep clone of the draft is passed, so later edits cannot change the request.
            Selection = new(_connection, _report.Pending?.Version ?? captured?.MarketingVersion ?? _version, _report.Pending?.BuildId ?? option.Build?.Id, _draft.DeepClone(), submit,
                captured is not null || option.Build is null, _report.Pending?.Id, captured?.Id, _report.Upload?.NextNumber);
            Close();
        }
        catch (InvalidDataException ex) { _status.Text = ex.Message; }
    }

    /// <summary>
    /// Rebuilds the editor panel for the current section. The `_loading` guard stops calls made
    /// while already rendering, and `finally` always runs `Update` again.
    /// </summary>
    void Render()
    {
        if (_loading) return; _loading = true;
        try {
        _editor.Children.Clear(); _localeBar.Children.Clear();
        if (_section.SelectedIndex is 0 or 1)
        {
            // Localisations are matched by code, because `ItemsSource` is replaced with a new
            // array on every render.
            var selected = (_locales.SelectedItem as MobileStoreLocalisation)?.Locale;
            _locales.ItemsSource = _draft.Localisations.ToArray();
            _locales.SelectedItem = _draft.Localisations.FirstOrDefault(l => l.Locale == selected) ?? _draft.Localisations.FirstOrDefault();
            _localeBar.Children.Add(Text("Localisation"));
            _localeBar.Children.Add(_locales);
            var editBox = new TextBox { Name = "MobileReviewNewLocale", PlaceholderText = "Locale, for example en-GB" };
            _localeBar.Children.Add(editBox);
            var add = new Button { Name = "MobileReviewAddLocale", Content = "Add Localisation", HorizontalAlignment = HorizontalAlignment.Left };
            add.Click += (_, _) =>
            {
                var code = editBox.Text?.Trim() ?? "";
                // Accepts a lowercase language code with up to two subtags, such as "en-GB" or
                // "zh-Hans-CN"; "EN" fails. A duplicate is rejected regardless of case.
                if (!Regex.IsMatch(code, @"^[a-z]{2,3}(?:-[A-Za-z0-9]{2,8}){0,2}$") || _draft.Localisations.Any(l => l.Locale.Equals(code, StringComparison.OrdinalIgnoreCase)))
                { _status.Text = "Enter a unique Apple locale identifier, such as en-GB."; return; }
                // `Render` selects the first localisation. Selecting the new one afterwards fires
                // `SelectionChanged`, which renders again to show its fields.
                var localisation = new MobileStoreLocalisation { Locale = code }; _draft.Localisations.Add(localisation); Render(); _locales.SelectedItem = localisation;
            };
            _localeBar.Children.Add(add);
        }
        switch (_section.SelectedIndex) {
            case 0: Listing(); break; case 1: Screenshots(); break; case 2: ReviewDetails(); break;
            case 3: Declarations(); break; case 4: StatusAndRelease(); break; case 5: Correspondence(); break;
        }
        } finally { _loading = false; Update(); }
    }
    /// <summary>
    /// Adds a labelled text box that sends each edit to `change`. Its control name is built from
    /// the label's letters and digits, so "Contact email" gives "MobileReviewContactemail".
    /// </summary>
    void Field(string label, string value, Action<string> change, int max = 4000, bool multiline = false)
    {
        _editor.Children.Add(Text(label));
        var editor = new TextBox { Text = value, MaxLength = max, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, Name = "MobileReview" + new string(label.Where(char.IsLetterOrDigit).ToArray()) };
        if (multiline) { editor.MinHeight = 100; editor.VerticalContentAlignment = VerticalAlignment.Top; }
        editor.PropertyChanged += (_, e) => { if (!_loading && e.Property == TextBox.TextProperty) change(editor.Text ?? ""); };
        _editor.Children.Add(editor);
    }
    /// <summary>
    /// Each field writes straight into the selected localisation object, which belongs to `_draft`.
    /// </summary>
    void Listing()
    {
        if (_locales.SelectedItem is not MobileStoreLocalisation l) return;
        Field("App name", l.Name, v => l.Name = v, 30); Field("Subtitle", l.Subtitle, v => l.Subtitle = v, 30);
        Field("Description", l.Description, v => l.Description = v, 4000, true); Field("Keywords", l.Keywords, v => l.Keywords = v, 100);
        Field("Support URL", l.SupportUrl, v => l.SupportUrl = v, 2000);
        Field("Marketing URL (optional)", l.MarketingUrl, v => l.MarketingUrl = v, 2000);
        Field("Privacy policy URL", l.PrivacyPolicyUrl, v => l.PrivacyPolicyUrl = v, 2000);
        Field("Promotional text (optional)", l.PromotionalText, v => l.PromotionalText = v, 170, true);
        Field("What's New (required for updates)", l.WhatsNew, v => l.WhatsNew = v, 4000, true);
        Field("Copyright", _draft.Copyright, v => _draft.Copyright = v, 4000);
        _editor.Children.Add(Text("Primary category"));
        // Categories come only from the report, so before a successful refresh the list is empty
        // and the saved category is not shown.
        var categories = (_report?.Inventory.Categories ?? []).Select(id => new MobileReviewCategoryOption(id)).ToArray();
        var category = new ComboBox { Name = "MobileReviewCategory", ItemsSource = categories, SelectedItem = categories.FirstOrDefault(c => c.Id == _draft.PrimaryCategory), HorizontalAlignment = HorizontalAlignment.Stretch };
        category.SelectionChanged += (_, _) => { if (!_loading && category.SelectedItem is MobileReviewCategoryOption option) _draft.PrimaryCategory = option.Id; };
        _editor.Children.Add(category);
    }
    /// <summary>
    /// Edits `_draft.Review` in place. The demo login is never stored in the draft.
    /// </summary>
    void ReviewDetails()
    {
        var review = _draft.Review;
        Field("Contact first name", review.FirstName, v => review.FirstName = v, 200); Field("Contact last name", review.LastName, v => review.LastName = v, 200);
        Field("Contact phone (international, beginning with +)", review.Phone, v => review.Phone = v, 100); Field("Contact email", review.Email, v => review.Email = v, 320);
        Field("Review notes", review.Notes, v => review.Notes = v, 4000, true);
        var required = new CheckBox { Name = "MobileReviewDemoRequired", Content = "Reviewers need a demo account", IsChecked = review.DemoAccountRequired };
        required.IsCheckedChanged += (_, _) => review.DemoAccountRequired = required.IsChecked == true; _editor.Children.Add(required);
        _editor.Children.Add(Text("Save review login details only in this Mac's Keychain. They are sent to Apple when preparing this app's review information."));
        var username = new TextBox { Name = "MobileReviewDemoUsername", PlaceholderText = "Demo username", MaxLength = 1000 };
        // These boxes start empty on every render. The password is cleared after a successful save
        // so it does not stay on screen.
        var password = new TextBox { Name = "MobileReviewDemoPassword", PlaceholderText = "Demo password", PasswordChar = '●', MaxLength = 1000 };
        _editor.Children.Add(username); _editor.Children.Add(password);
        // Enabled only on macOS, where the Keychain save is done by the service.
        var saveDemo = new Button { Content = "Save Demo Login in Keychain", IsEnabled = _isMacOS };
        saveDemo.Click += async (_, _) => {
            if (!Current()) return;
            try { _status.Text = await _service.SaveDemoAsync(_connection, username.Text ?? "", password.Text ?? "", _cancellation.Token); password.Text = ""; }
            catch (Exception ex) when (ex is MobilePublishingException or IOException or OperationCanceledException) { _status.Text = ex is OperationCanceledException ? "Saving the demo login stopped." : ex.Message; }
        };
        _editor.Children.Add(saveDemo);
    }
    void Declarations()
    {
        _editor.Children.Add(Text("Content rights"));
        // Index 0 stands for no answer. It is saved as an empty string, and any unrecognised
        // stored value also shows as index 0.
        var rights = new ComboBox { Name = "MobileReviewRights", ItemsSource = new[] { "Choose an answer", "The app does not use third-party content", "The app uses third-party content and I have the necessary rights" }, SelectedIndex = _draft.ContentRightsDeclaration switch { "DOES_NOT_USE_THIRD_PARTY_CONTENT" => 1, "USES_THIRD_PARTY_CONTENT" => 2, _ => 0 }, HorizontalAlignment = HorizontalAlignment.Stretch };
        rights.SelectionChanged += (_, _) => { if (!_loading) _draft.ContentRightsDeclaration = rights.SelectedIndex switch { 1 => "DOES_NOT_USE_THIRD_PARTY_CONTENT", 2 => "USES_THIRD_PARTY_CONTENT", _ => "" }; };
        _editor.Children.Add(rights);
        _editor.Children.Add(Text("App Privacy's questionnaire must be completed in App Store Connect. Studio can update your policy URL, but Apple does not expose questionnaire completion through its API."));
        External("Open App Privacy", $"https://appstoreconnect.apple.com/apps/{_connection.App.Id}/distribution/privacy");
        var privacy = new CheckBox { Name = "MobileReviewPrivacy", Content = "I have reviewed and completed this app's privacy questionnaire in Apple", IsChecked = _draft.PrivacyQuestionnaireReviewed };
        privacy.IsCheckedChanged += (_, _) => _draft.PrivacyQuestionnaireReviewed = privacy.IsChecked == true; _editor.Children.Add(privacy);
        _editor.Children.Add(Text("This records your confirmation. It is not an API-verified privacy status. Encryption use remains in Project Settings > iOS / iPadOS."));
        _editor.Children.Add(Text("Age-rating answers apply to the app's content and features. Imported answers are retained. Leave an answer unchanged to preserve Apple's current value; no negative answers are invented."));
        // Fields without a fixed list of values get a free-text box. Fields with values get a
        // combo box whose first entry means unanswered.
        foreach (var field in MobileStoreAgeRatings.Fields)
        {
            _editor.Children.Add(Text(field.Label));
            if (field.Values.Count == 0)
            {
                var box = new TextBox { Text = _draft.AgeRatingAnswers.GetValueOrDefault(field.Name, ""), MaxLength = 2000 };
                // Clearing the text removes the answer, so Apple's current value is left as it is.
                box.PropertyChanged += (_, e) => { if (!_loading && e.Property == TextBox.TextProperty) { if (string.IsNullOrEmpty(box.Text)) _draft.AgeRatingAnswers.Remove(field.Name); else _draft.AgeRatingAnswers[field.Name] = box.Text; } };
                _editor.Children.Add(box); continue;
            }
            // Values are shown in lower case with spaces in place of underscores, while the
            // original value is what gets stored.
            var values = new[] { "Unchanged / unanswered" }.Concat(field.Values.Select(v => v.Replace('_', ' ').ToLowerInvariant())).ToArray();
            var current = _draft.AgeRatingAnswers.GetValueOrDefault(field.Name);
            // A stored value that is not in the list gives `IndexOf` -1, so index 0 is shown. The
            // stored answer stays until the user picks something else.
            var choice = new ComboBox { ItemsSource = values, SelectedIndex = current == null ? 0 : field.Values.ToList().IndexOf(current) + 1, HorizontalAlignment = HorizontalAlignment.Stretch };
            choice.SelectionChanged += (_, _) => { if (!_loading) { if (choice.SelectedIndex <= 0) _draft.AgeRatingAnswers.Remove(field.Name); else _draft.AgeRatingAnswers[field.Name] = field.Values[choice.SelectedIndex - 1]; } };
            _editor.Children.Add(choice);
        }
    }
    void StatusAndRelease()
    {
        _editor.Children.Add(Text(_report?.Inventory.Version is { } version ? MobileReviewService.VersionStatus(version) : "No App Store version exists yet."));
        _editor.Children.Add(Text("Release after approval"));
        // The enum value is used directly as the item index, so the enum order must match this
        // item order.
        var policy = new ComboBox { Name = "MobileReviewReleasePolicy", ItemsSource = new[] { "Hold for my manual release", "Release automatically after approval", "Release after approval, no earlier than a date" }, SelectedIndex = (int)_draft.ReleasePolicy, HorizontalAlignment = HorizontalAlignment.Stretch };
        // While a review or upload is captured, the release schedule cannot be changed, because it
        // is part of the captured listing.
        var changeable = _report?.Pending == null && _report?.CapturedUpload == null;
        policy.IsEnabled = changeable;
        policy.SelectionChanged += (_, _) => { if (!_loading) { _draft.ReleasePolicy = (MobileStoreReleasePolicy)policy.SelectedIndex; Update(); } };
        _editor.Children.Add(policy);
        _editor.Children.Add(Text("Earliest release date and time (UTC), for scheduled release"));
        var date = new DatePicker { Name = "MobileReviewReleaseDate", SelectedDate = _draft.EarliestReleaseDate?.ToUniversalTime(), HorizontalAlignment = HorizontalAlignment.Left };
        var time = new TimePicker { Name = "MobileReviewReleaseTime", SelectedTime = _draft.EarliestReleaseDate?.UtcDateTime.TimeOfDay, ClockIdentifier = "24HourClock", HorizontalAlignment = HorizontalAlignment.Left };
        date.IsEnabled = time.IsEnabled = changeable;
        void ReleaseSchedule()
        {
            // A date is stored only when both date and time are set. It is stored in UTC with
            // seconds set to zero; clearing either one removes the schedule.
            if (!_loading) { _draft.EarliestReleaseDate = date.SelectedDate is { } d && time.SelectedTime is { } t ? new DateTimeOffset(d.Year, d.Month, d.Day, t.Hours, t.Minutes, 0, TimeSpan.Zero) : null; Update(); }
        }
        date.SelectedDateChanged += (_, _) => ReleaseSchedule();
        time.SelectedTimeChanged += (_, _) => ReleaseSchedule();
        _editor.Children.Add(ActionRow("MobileReviewReleaseSchedule", date, time));
        _editor.Children.Add(Text("Approval and release are separate. Release Now applies only to the exact approved build held for manual release; it does not build or upload your editor's current app."));
        _editor.Children.Add(Text("Submitting a corrected rejected version can resolve and resubmit its exact version item. Studio will stop if the review draft contains any other items."));
        var approved = _report?.Inventory.Version;
        if (approved != null)
        {
            // The build number is looked up from the inventory. If it is not found, the text says
            // it is not confirmed, and `Release` refuses to run.
            var build = _report!.Inventory.Builds.SingleOrDefault(b => b.Id == approved.BuildId)?.Number;
            _editor.Children.Add(Text($"Apple version: {approved.Version}\nApproved/selected build: {build ?? "not confirmed"}\nRelease policy: {approved.ReleaseType.Replace('_', ' ')}\nState: {approved.State.Replace('_', ' ')}", "MobileReviewReleaseTarget"));
        }
        // `_release` is one shared control that is re-added on each render. It must leave its old
        // row first, and its handler is detached before being attached so each click runs
        // `Release` only once.
        if (_release.Parent is Panel oldRow) oldRow.Children.Remove(_release);
        _release.Click -= Release; _release.Click += Release;
        var refreshApple = new Button { Name = "MobileReviewRecheckApple", Content = "Recheck Apple Status" };
        refreshApple.Click += async (_, _) => await RefreshAsync();
        _editor.Children.Add(ActionRow("MobileReviewReleaseActions", _release, refreshApple));
        // Stopping a pending review asks the service to stop it and then rechecks Apple.
        if (_report?.Pending is { } pending)
        {
            var stopCapture = new Button { Content = "Stop This Captured Review", HorizontalAlignment = HorizontalAlignment.Left };
            stopCapture.Click += async (_, _) =>
            {
                if (!Current()) return;
                try { _service.Stop(_connection, pending.Id); await RefreshAsync(); }
                catch (MobilePublishingException ex) { _status.Text = ex.Message; }
            };
            _editor.Children.Add(stopCapture);
        }
        else if (_report?.CapturedUpload is { } uploadCapture)
        {
            var stopUpload = new Button { Content = "Stop This Captured Review Upload", HorizontalAlignment = HorizontalAlignment.Left };
            stopUpload.Click += async (_, _) =>
            {
                if (!Current()) return;
                try
                {
                    // An upload that already reached Apple is recorded as an abandoned review
                    // operation for that build, so `SelectCapturedUpload` treats the build as
                    // used. An earlier upload is stopped as a pending publication instead.
                    if (uploadCapture.Phase == MobilePublicationPhase.FileUploaded && uploadCapture.BuildId is not null)
                    {
                        using var lease = _store.Acquire(_connection);
                        var abandoned = lease.Create(uploadCapture.MarketingVersion, new MobileStoreBuild(uploadCapture.BuildId, uploadCapture.MarketingVersion, uploadCapture.BuildNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), true), _draft) with { Abandoned = true, Message = "Captured upload kept with Apple; no review was submitted. Choose a different build or listing explicitly." };
                        lease.Save(abandoned);
                    }
                    else MobilePublicationServices.Create(_vm).StopPending(_connection, uploadCapture.Id);
                    await RefreshAsync();
                }
                catch (Exception ex) when (ex is MobilePublishingException or IOException or UnauthorizedAccessException) { _status.Text = ex.Message; }
            };
            _editor.Children.Add(stopUpload);
        }
        // The link is added to the editor and returned so a tooltip can be attached.
        var appPage = External("Open in App Store Connect", $"https://appstoreconnect.apple.com/apps/{_connection.App.Id}/distribution/ios/version/inflight", null, "MobileReviewOpenVersion");
        ActionHelp(appPage, "Open this app's version page in App Store Connect.");
    }
    /// <summary>
    /// Releases the approved version right away. The same conditions as `Update` are checked again
    /// in case the button state is out of date. `Current` is passed so the release can be checked
    /// again against the window's context.
    /// </summary>
    async void Release(object? sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        if (_busy || !Current() || !_preflightCurrent || _report?.Inventory.Version is not { } version || !_release.IsEnabled) return;
        _busy = true; Update();
        try { _status.Text = await _service.ReleaseNowAsync(_connection, version,
                _report.Inventory.Builds.SingleOrDefault(b => b.Id == version.BuildId)?.Number ?? throw new MobilePublishingException("The approved build number has not been confirmed. Recheck before releasing."), Current, _cancellation.Token); }
        catch (Exception ex) when (ex is MobilePublishingException or IOException or OperationCanceledException)
        { _status.Text = ex is OperationCanceledException ? "Release check stopped. Recheck the exact version's observed state." : ex.Message; }
        finally { _busy = false; if (!_closed) Update(); }
    }
    /// <summary>
    /// Adds a button that opens an Apple page in the given row, or in the editor when no row is
    /// given. It always shows a status reminding the user that nothing has been confirmed.
    /// </summary>
    private Button External(string caption, string url, Panel? row = null, string? name = null)
    {
        var button = new Button { Name = name, Content = caption, HorizontalAlignment = HorizontalAlignment.Left };
        button.Click += (_, _) => {
            if (!Current()) return;
            try { OpenExternal(url); _status.Text = "Complete the named action in Apple, then return and recheck. No completion or reply delivery has been assumed."; }
            catch { _status.Text = "Could not open the app's Apple page. Open App Store Connect and select this exact app."; }
        };
        (row ?? _editor).Children.Add(button);
        return button;
    }
}
