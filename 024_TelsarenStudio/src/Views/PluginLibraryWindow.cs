/*
 * Shows the installed plugin package versions in a searchable list and lets the user import,
 * inspect, add, remove or repair them, either for one project or for the solution's Shared Code.
 * RefreshAsync loads the catalogue into rows, ApplySearch filters those rows and restores the
 * previous selection, and UpdateSelection redraws the details pane and recomputes which buttons
 * are enabled. Every button action passes through RunOperationAsync, whose _working flag keeps a
 * second action from starting while one is running. After each await, the code checks whether the
 * window has closed or the solution has changed, and stops if so. OpenPackagePathAsync is a static
 * import flow that other windows can call as well.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Telsaren.Runtime.Abstractions;
using Telsaren.Runtime.Packaging;
using Telsaren.Studio.Controls;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.ViewModels;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Telsaren.Studio.Views;
/// <summary>Manages installed plugin packages and their use in the open solution.</summary>
public sealed class PluginLibraryWindow : Window
{
    /// <summary>
    /// Service behind every catalogue read, install, removal and repair; it is passed on to
    /// OpenPackagePathAsync so an import writes to the same library this window shows.
    /// </summary>
    private readonly PluginLibraryService _library;
    /// <summary>
    /// May be null; without a studio and an open solution, the add action stays disabled.
    /// </summary>
    private readonly MainWindowViewModel? _studio;
    /// <summary>
    /// Null in shared scope; otherwise this is the project that Add targets and whose host is used
    /// to read the catalogue.
    /// </summary>
    private readonly TelsarenProject? _project;
    /// <summary>
    /// When true, Add writes a Shared Code reference instead of a project reference, and plugin
    /// support is checked against every project in the solution.
    /// </summary>
    private readonly bool _sharedScope;
    /// <summary>
    /// Multiple selection lets Add and Remove act on several versions at once; Repair still
    /// requires exactly one damaged selection.
    /// </summary>
    private readonly ListBox _items = new() { SelectionMode = SelectionMode.Multiple };
    private readonly TextBox _search = new() { PlaceholderText = "Search plugins…" };
    private readonly TextBlock _details = new() { TextWrapping = TextWrapping.Wrap };
    private readonly PluginArchiveLocationView _location = new();
    private readonly ScrollViewer _detailsScroll = new() { HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _import = new() { Content = "Import Package…" };
    private readonly Button _add = new() { Content = "Add to Current Project", IsEnabled = false };
    private readonly Button _remove = new() { Content = "Remove from Library", IsEnabled = false };
    private readonly Button _repair = new() { Content = "Repair from Package…", IsEnabled = false };
    /// <summary>
    /// Full unfiltered catalogue from the last refresh; ApplySearch derives the visible rows from
    /// it.
    /// </summary>
    private LibraryRow[] _catalogue = [];
    /// <summary>
    /// Most recent refresh task, which WaitForPendingReadsAsync hands to callers.
    /// </summary>
    private Task _refresh = Task.CompletedTask;
    /// <summary>
    /// Token source of the refresh in flight; it is cancelled when a newer refresh starts or the
    /// window closes.
    /// </summary>
    private CancellationTokenSource? _refreshCancellation;
    /// <summary>
    /// _working blocks overlapping operations; _closed stops any UI update once the window has
    /// closed.
    /// </summary>
    private bool _working, _closed;
    public PluginLibraryWindow(
        MainWindowViewModel? studio = null,
        TelsarenProject? project = null,
        bool sharedScope = false)
        : this(
            new PluginLibraryService(), studio, project, sharedScope)
    {
    }

    /// <summary>
    /// Takes the library service as a parameter; the public constructor supplies a new one.
    /// </summary>
    internal PluginLibraryWindow(
        PluginLibraryService library,
        MainWindowViewModel? studio = null,
        TelsarenProject? project = null,
        bool sharedScope = false)
    {
        _library = library;
        _studio = studio;
        // Shared scope ignores any project; otherwise an explicit project wins over the studio's
        // active project.
        _project = sharedScope ? null : (project ?? studio?.ActiveProject);
        _sharedScope = sharedScope;
        Title = "Plugin Library"; Width = 860; Height = 620; MinWidth = 840; MinHeight = 390;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var reveal = new Button { Content = new SystemSymbolIconElement { Symbol = "Visible", Width = 16, Height = 16 } };
        ToolTip.SetTip(reveal, "Show Library Folder");
        AutomationProperties.SetName(reveal, "Show Library Folder");
        var close = new Button { Content = "Close" };
        // All four action buttons run through RunOperationAsync, so only one of them can be in
        // progress at a time.
        _import.Click += async (_, _) => await RunOperationAsync(ImportWithPickerAsync);
        _add.Click += async (_, _) => await RunOperationAsync(AddSelectedAsync);
        _remove.Click += async (_, _) => await RunOperationAsync(RemoveSelectedAsync);
        _repair.Click += async (_, _) => await RunOperationAsync(RepairSelectedAsync);
        reveal.Click += (_, _) => MainWindowViewModel.RevealInExplorer(_library.DirectoryPath);
        close.Click += (_, _) => Close();
        _items.SelectionChanged += (_, _) => UpdateSelection();
        AutomationProperties.SetName(_search, "Search plugins");
        _search.TextChanged += (_, _) => ApplySearch();
        // The four text action buttons share the width equally, and the reveal and close buttons
        // take their natural width in the two Auto columns.
        var actions = new Grid { Name = "PluginLibraryActions", ColumnDefinitions = new("*,*,*,*,Auto,Auto"), ColumnSpacing = 6 };
        FuncDataTemplate<string> wrapped = new((caption, _) =>
            new TextBlock
            { Text = caption, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
        // Array order sets the grid column of each button, so it must match the six column
        // definitions above.
        Button[] buttons = [_import, _add, _remove, _repair, reveal, close];
        for (var i = 0; i < buttons.Length; i++)
        {
            var button = buttons[i];
            button.Padding = new(10, 7); button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.VerticalAlignment = VerticalAlignment.Stretch;
            // Only buttons with string content get the wrapping template; the icon-only reveal
            // button keeps its icon element.
            if (button.Content is string) button.ContentTemplate = wrapped;
            Grid.SetColumn(button, i); actions.Children.Add(button);
        }
        // Rows from top to bottom: search bar, catalogue list with details, action buttons, status
        // text.
        Grid root = new()
        {
            RowDefinitions = new("Auto,*,Auto,Auto"), RowSpacing = 12, Margin = new(20)
        };
        Grid searchRow = new()
        { ColumnDefinitions = new("260,*"), ColumnSpacing = 12 };
        searchRow.Children.Add(_search); TextBlock source = new()
        {
            Text = "Publisher names are supplied by package authors and are unverified.",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(source, 1); searchRow.Children.Add(source); root.Children.Add(searchRow);
        ScrollViewer detailsHost = _detailsScroll;
        detailsHost.Content = new StackPanel { Spacing = 12, Children = { _location, _details } };
        // The panel keeps direct references to the list and the scroll viewer for layout, so the
        // children added here must be those same two instances.
        CataloguePanel catalogue = new(_items, _detailsScroll); catalogue.Children.Add(_items); catalogue.Children.Add(_detailsScroll);
        Grid.SetRow(catalogue, 1);
        root.Children.Add(catalogue);
        Grid.SetRow(actions, 2); root.Children.Add(actions);
        Grid.SetRow(_status, 3); root.Children.Add(_status);
        Content = root;
        // The first load starts once the window opens; the task is not awaited because
        // RefreshCatalogueAsync reports its own errors in the status text.
        Opened += (_, _) => _ = RefreshAsync();
        // Cancelling here makes a pending catalogue read drop its result instead of writing to a
        // closed window.
        Closed += (_, _) => { _closed = true; _refreshCancellation?.Cancel(); _location.Reset(); };
    }

    /// <summary>
    /// Maps the selected rows back to their catalogue items; OfType skips any entry that is not a
    /// LibraryRow.
    /// </summary>
    private PluginLibraryCatalogueItem[] SelectedItems() =>
        _items.Selection.SelectedItems.OfType<LibraryRow>().Select(row => row.Item).ToArray();
    /// <summary>
    /// In shared scope, checks every project of the current solution; otherwise only the target
    /// project. Returns a message naming the first project whose type has no plugin host, or null
    /// when all are supported or there is nothing to check.
    /// </summary>
    private string? UnavailableScopeReason
    {
        get
        {
            TelsarenProject? unsupported = (_sharedScope
                ? _studio?.CurrentSolution?.Projects.AsEnumerable() ?? []
                : _project is { } selectedProject ? [selectedProject] : [])
                .FirstOrDefault(project => !SolutionPluginState.TryGetHost(project.Type, out _));
            return unsupported is null ? null :
                $"Plugins are unavailable for {unsupported.Type} project '{unsupported.Name}'.";
        }
    }

    /// <summary>
    /// A graph fits a project only when the project type maps to a host and every package in the
    /// graph, dependencies included, lists that host under an ordinal comparison.
    /// </summary>
    private static bool SupportsProject(TelsarenProject project, ResolvedPackageGraph graph) =>
        SolutionPluginState.TryGetHost(project.Type, out string? host)
        && graph.Packages.All(package => package.Archive.Manifest.Hosts.Contains(host, StringComparer.Ordinal));
    /// <summary>
    /// Cancels the previous refresh so its late result is discarded, then records the new task for
    /// WaitForPendingReadsAsync.
    /// </summary>
    internal Task RefreshAsync()
    {
        if (_closed) return Task.CompletedTask;
        _refreshCancellation?.Cancel();
        return _refresh = RefreshCatalogueAsync();
    }

    /// <summary>
    /// Each run owns its token source. The finally block clears the shared field only if it still
    /// holds this run's source, so it never wipes out the source of a newer run.
    /// </summary>
    private async Task RefreshCatalogueAsync()
    {
        using CancellationTokenSource cancellation = new();
        _refreshCancellation = cancellation; _status.Text = "Checking installed plugins…";
        try
        {
            // A host is passed only for a project whose type has one; shared scope and unsupported
            // project types read the catalogue with a null host.
            var host = _project is not null
                && SolutionPluginState.TryGetHost(_project.Type, out string? projectHost)
                ? projectHost : null;
            PluginLibraryCatalogue catalogue = await _library.GetCatalogueAsync(host, cancellation.Token);
            // A newer refresh or the window closing cancelled this read while it was awaiting, so
            // its catalogue must not replace the newer state.
            if (cancellation.IsCancellationRequested) return;
            _catalogue = [.. catalogue.Items.Select(item => new LibraryRow(item))];
            // Recommended versions are passed only in project scope; ApplySearch uses them to
            // preselect a row.
            ApplySearch(_project is null ? null : catalogue.RecommendedVersions);
            _status.Text = catalogue.RecoveredFromDamagedSnapshot
                ? "The latest library inventory was damaged. Studio recovered an earlier snapshot."
                : $"{_catalogue.Length} installed version(s).";
            // The scope warning is appended to whichever status message was set above.
            string? unsupportedScope = UnavailableScopeReason;
            if (unsupportedScope is not null) _status.Text += $" {unsupportedScope}";
        }
        catch (Exception exception)
        {
            // Errors from a cancelled read are not shown, so an outdated failure cannot overwrite
            // the status of the newer refresh.
            if (!cancellation.IsCancellationRequested)
                _status.Text = "Could not read Plugin Library: " + exception.Message;
        }
        finally { if (_refreshCancellation == cancellation) _refreshCancellation = null; }
    }

    /// <summary>
    /// Lets callers await the latest catalogue read, including one that started after an operation.
    /// </summary>
    internal Task WaitForPendingReadsAsync() => _refresh;

    /// <summary>
    /// Wraps a catalogue item so the list can display it through ToString and search can test it
    /// through Matches.
    /// </summary>
    private sealed record LibraryRow(PluginLibraryCatalogueItem Item)
    {
        /// <summary>
        /// Case-insensitive substring test against package id, version, manifest name and
        /// publisher; a missing manifest or publisher simply does not match.
        /// </summary>
        public bool Matches(string term)
        {
            PluginLibraryItem package = Item.Package;
            return package.PackageId.Value.Contains(term, StringComparison.OrdinalIgnoreCase)
                || package.Version.Value.Contains(term, StringComparison.OrdinalIgnoreCase)
                || (package.Manifest?.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false)
                || (package.Manifest?.Publisher?.Contains(term, StringComparison.OrdinalIgnoreCase) ?? false);
        }
        /// <summary>
        /// Shows the manifest name, falling back to the package id, then the version, and marks
        /// archives that failed validation.
        /// </summary>
        public override string ToString()
        {
            PluginLibraryItem package = Item.Package;
            return $"{package.Manifest?.Name ?? package.PackageId.Value}  {package.Version.Value}{(package.IsValid ? "" : "  — damaged archive")}";
        }
    }

    /// <summary>
    /// Before the source is swapped, records the selection by package id, version and archive hash,
    /// so rows that survive the filter are selected again even if they moved.
    /// </summary>
    private void ApplySearch(IReadOnlyDictionary<PackageId, SemanticVersion>? recommended = null)
    {
        if (_closed) return;
        var selected = SelectedItems().Select(item => (item.Package.PackageId, item.Package.Version, item.Package.ArchiveSha256))
            .ToHashSet();
        // A null separator splits on whitespace, and every term must match somewhere; "audio 1.2"
        // keeps only rows that contain both "audio" and "1.2" in any of the searched fields.
        string[] terms = (_search.Text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        LibraryRow[] visible = [.. _catalogue.Where(row => terms.All(row.Matches))];
        _items.ItemsSource = visible;
        // The batch defers selection-change notifications, so the clear and the reselection do not
        // each trigger a separate UpdateSelection.
        using (((Avalonia.Controls.Selection.SelectionModel<object?>)_items.Selection).BatchUpdate())
        {
            _items.Selection.Clear();
            for (var index = 0; index < visible.Length; index++)
            {
                PluginLibraryItem package = visible[index].Item.Package;
                if (selected.Contains((package.PackageId, package.Version, package.ArchiveSha256)))
                    _items.Selection.Select(index);
            }
            // Preselection applies only with an empty search and no carried-over selection; it
            // picks the first row whose version equals the recommended version for its package id.
            if (terms.Length == 0 && selected.Count == 0 && recommended is not null)
            {
                int preferred = Array.FindIndex(visible, row =>
                    recommended.TryGetValue(row.Item.Package.PackageId, out SemanticVersion version)
                    && version == row.Item.Package.Version);
                if (preferred >= 0) _items.Selection.Select(preferred);
            }
        }
        // Called explicitly so the details and buttons are rebuilt even when the batch ends with
        // the same selection as before.
        UpdateSelection();
    }
    /// <summary>
    /// Recomputes button enablement from the current selection, the _working flag and the state of
    /// the open solution.
    /// </summary>
    private void UpdateActions(PluginLibraryCatalogueItem[] selection)
    {
        string? unsupportedScope = UnavailableScopeReason;
        _import.IsEnabled = !_working;
        // Add needs a non-empty selection with no damaged archive, an open writable solution, a
        // target that still belongs to it (or shared scope), and no unsupported project in scope.
        _add.IsEnabled = !_working && selection.Length != 0 && selection.All(item => item.Package.IsValid)
            && _studio?.CurrentSolution is not null && !_studio.IsSolutionReadOnly
            && (_sharedScope || (_project is not null && _studio.CurrentSolution.Projects.Contains(_project)))
            && unsupportedScope is null;
        _add.Content = _sharedScope ? "Add to Shared Code" : "Add to Current Project";
        // A null reason clears the tooltip once the scope becomes supported.
        ToolTip.SetTip(_add, unsupportedScope);
        _remove.IsEnabled = !_working && selection.Length != 0;
        // The list pattern matches only a selection of exactly one item whose package is invalid.
        _repair.IsEnabled = !_working && selection is [{ Package: { IsValid: false } }];
    }
    /// <summary>
    /// Rebuilds the details pane from scratch and scrolls it back to the top on every selection
    /// change.
    /// </summary>
    private void UpdateSelection()
    {
        if (_closed) return;
        PluginLibraryCatalogueItem[] selection = SelectedItems();
        UpdateActions(selection);
        _detailsScroll.Offset = default;
        var details = _details.Inlines!;
        details.Clear();
        // For zero or several selected items, shows a summary message instead of details and
        // clears the archive location view.
        if (selection.Length != 1)
        {
            string message = selection.Length > 1
                ? $"{selection.Length} installed versions selected."
                : _items.ItemCount == 0 && !string.IsNullOrWhiteSpace(_search.Text)
                    ? "No installed plugins match your search."
                    : "Select a plugin to see its details.";
            details.Add(new Run(message));
            _location.Reset();
            return;
        }
        PluginLibraryCatalogueItem catalogueItem = selection[0];
        PluginLibraryItem item = catalogueItem.Package;
        details.Add(new Run($"{item.PackageId.Value}  {item.Version.Value}") { FontWeight = FontWeight.SemiBold });
        AddField("Publisher (unverified)", item.Manifest?.Publisher ?? "Not declared");
        details.Add(new LineBreak());
        details.Add(new Run(item.Manifest?.Description ?? "No description."));
        AddField("Required SDK", item.Manifest?.SdkVersion ?? "Unknown");
        AddField("Supported projects", string.Join(", ", item.Manifest?.Hosts ?? []));
        AddField("Dependencies", string.Join(", ", item.Manifest?.Dependencies
            .Select(dependency => $"{dependency.PackageId} {dependency.Version}") ?? []));
        // Each field starts with a line break, so fields stack below the description with a bold
        // label.
        void AddField(string label, string value)
        {
            details.Add(new LineBreak());
            details.Add(new Run(label + ":") { FontWeight = FontWeight.SemiBold });
            details.Add(new Run(" " + value));
        }
        AddField("Validation", item.IsValid ? "Valid" : "Damaged");
        AddField("Archive SHA-256", item.ArchiveSha256);
        if (item.ValidationError is not null) AddField("Archive error", item.ValidationError);
        _location.ShowCatalogueLocation(_library, catalogueItem);
        // When the dependency check failed, its message ends the details and the native targets
        // are left out.
        if (catalogueItem.DependencyError is not null)
        { AddField("Dependency validation", catalogueItem.DependencyError); return; }
        // Native targets are listed only for valid archives; an empty list is shown as a sentence
        // rather than a blank field.
        if (item.IsValid)
            AddField("Native targets", catalogueItem.NativeTargets.Count == 0 ? "No native assets"
                : string.Join(", ", catalogueItem.NativeTargets));
    }
    /// <summary>
    /// The macOS edit-menu scope lasts for the whole method. The import itself is the static flow
    /// with this window's library and scope, and the catalogue is refreshed afterwards whether or
    /// not anything was installed.
    /// </summary>
    private async Task ImportWithPickerAsync()
    {
        using IDisposable? editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Telsaren Plugin Package", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Telsaren plugin package") { Patterns = ["*.objopackage"] }]
        });
        // A cancelled picker, or a file with no local path, yields null and ends the import
        // quietly.
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        await OpenPackagePathAsync(this, _studio, _project, path, _library, _sharedScope);
        await RefreshAsync();
    }
    /// <summary>
    /// Clicks are ignored while another operation runs or after close. Buttons are disabled before
    /// the await and re-enabled in finally even when the operation throws.
    /// </summary>
    private async Task RunOperationAsync(Func<Task> operation)
    {
        if (_working || _closed) return;
        _working = true; UpdateActions(SelectedItems());
        try { await operation(); }
        finally
        {
            _working = false;
            if (!_closed) UpdateActions(SelectedItems());
        }
    }
    /// <summary>
    /// Repeats the enablement rules as guards, because the solution or selection may have changed
    /// since the button was enabled.
    /// </summary>
    private async Task AddSelectedAsync()
    {
        PluginLibraryItem[] items = [.. SelectedItems().Select(row => row.Package)];
        if (items.Length == 0 || items.Any(item => !item.IsValid) || _studio?.CurrentSolution is not { } solution
            || _studio.IsSolutionReadOnly || (!_sharedScope && _project is null)) return;
        // A solution holds one version per plugin, so selecting 1.0 and 2.0 of the same package id
        // stops here with a status message.
        var duplicate = items.GroupBy(item => item.PackageId).FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        { _status.Text = $"Select one version of {duplicate.Key} to add. A solution uses one version per plugin."; return; }
        var versions = items.Select(item => (item.PackageId, item.Version)).ToArray();
        string target = _sharedScope ? "Shared Code" : _project!.Name;
        SolutionPluginReference reference = _sharedScope
            ? SolutionPluginReference.Shared() : SolutionPluginReference.ForProject(_project!);
        try
        {
            _status.Text = "Checking selected plugins…";
            // The loop below pairs graphs[index] with items[index], relying on the exact graphs
            // coming back in the order of the versions requested.
            await _studio.RefreshPluginLibraryReferencesAsync(_library);
            ResolvedPackageGraph[] graphs = await _library.GetExactGraphsAsync(versions);
            if (_closed) return;
            // The awaits above give the user time to switch solutions, make it read-only or remove
            // the target project, so these are rechecked.
            if (!ReferenceEquals(_studio.CurrentSolution, solution) || _studio.IsSolutionReadOnly
                || (!_sharedScope && !solution.Projects.Contains(_project!)))
                throw new InvalidOperationException(
                    "The target solution changed. Review the plugin selection again.");
            // The same id and version with a different archive hash means the library content was
            // replaced after selection.
            for (var index = 0; index < items.Length; index++)
                if (graphs[index].Root.ArchiveSha256 != items[index].ArchiveSha256)
                    throw new InvalidOperationException(
                        "The installed plugins changed. Reopen the Plugin Library and select them again.");
            // The plugin state and revision are captured so the edit can be applied only against
            // the solution state that was reviewed.
            SolutionPluginState before = solution.PluginState;
            long revision = solution.SolutionRevision;
            // For a single item, an existing lock entry with the same id and the same reference
            // scope and project turns the wording from Add into Update.
            PluginLibraryItem? single = items.Length == 1 ? items[0] : null;
            LockPackage? previous = single is null ? null : before.Lock.Packages.FirstOrDefault(package =>
                package.PackageId == single.PackageId && package.References.Any(existing =>
                    existing.Scope == reference.Scope && existing.ProjectId == reference.ProjectId));
            SolutionPluginState candidate;
            // A compile conflict can be overridden by the user; the state is then checked again,
            // because it may have changed while the dialog was open, and the preview is rerun with
            // the override flag set.
            try { candidate = SolutionPluginEditor.PreviewAddOrUpdate(solution, graphs, reference); }
            catch (PluginCompileConflictException conflict)
            {
                PluginImportChoice? overrideChoice = await new PluginDecisionWindow(
                    "Plugin Change Conflicts",
                    $"The selected change introduces compile errors in project '{conflict.ProjectName}'. " +
                    "You can undo the change or fix the project code afterwards.\n\nContinue anyway?",
                    items.Length > 1 ? "Continue Anyway" : previous is null ? "Add Anyway" : "Update Anyway",
                    details: string.Join("\n", conflict.Errors)).ShowDialog<PluginImportChoice?>(this);
                if (overrideChoice != PluginImportChoice.Primary || _closed)
                { _status.Text = "Plugin change cancelled."; return; }
                if (!ReferenceEquals(solution.PluginState, before) || solution.SolutionRevision != revision)
                    throw new InvalidOperationException(
                        "The solution changed. Review the plugin selection again.");
                candidate = SolutionPluginEditor.PreviewAddOrUpdate(
                    solution, graphs, reference, true);
            }
            // Example: updating one plugin from 1.0 to 2.0 produces "Update <id> from 1.0 to 2.0
            // for <target>?".
            string message = single is null ? $"Add or update {items.Length} plugins for {target}?" :
                previous is null ? $"Add {PackageLabel(single)} to {target}?"
                : $"Update {single.PackageId} from {previous.Version} to {single.Version} for {target}?";
            string changes = SolutionPluginEditor.DescribeGraphChange(solution, candidate);
            // For several items, the list of chosen versions comes before the graph change
            // description.
            if (single is null) changes = "Selected versions\n" +
                string.Join("\n", items.Select(PackageLabel)) + "\n\n" + changes;
            PluginImportChoice? choice = await new PluginDecisionWindow(
                "Project Plugin Change", message + "\n\nThe change is undoable and saved with the solution.",
                single is null ? "Apply Plugin Changes" : previous is null ? "Add to Project"
                    : "Update Project", details: changes, destructive: single is null).ShowDialog<PluginImportChoice?>(this);
            if (choice != PluginImportChoice.Primary || _closed) { _status.Text = "Plugin change cancelled."; return; }
            // After confirmation, the graphs are resolved again and the archive hashes of their
            // whole closures are compared as sets with the reviewed ones; any difference aborts
            // before the edit is applied.
            ResolvedPackageGraph[] fix = await _library.GetExactGraphsAsync(versions);
            if (_closed) return;
            var fixed_ = fix.SelectMany(graph => graph.Packages).Select(package => package.ArchiveSha256).ToHashSet(StringComparer.Ordinal);
            var selected = graphs.SelectMany(graph => graph.Packages).Select(package => package.ArchiveSha256);
            if (!fixed_.SetEquals(selected)) throw new InvalidOperationException("The installed plugins changed. Review the plugin selection again.");
            // The captured state and revision let the studio apply the edit only to the state that
            // was reviewed.
            _studio.ApplyReviewedPluginEdit(solution, before, revision, candidate);
            _status.Text = single is null
                ? $"Applied changes for {items.Length} plugins in {target}. " +
                  "Save the solution to keep the changes."
                : $"{(previous is null ? "Added" : "Selected")} {PackageLabel(single)} for {target}. " +
                  "Save the solution to keep this reference.";
        }
        catch (Exception exception) { _status.Text = "Could not add plugins: " + exception.Message; }
    }
    /// <summary>
    /// Reads the chosen package file and hands its bytes to the library to replace the damaged
    /// archive with the same id and version, then refreshes the studio's references and the
    /// catalogue.
    /// </summary>
    private async Task RepairSelectedAsync()
    {
        PluginLibraryCatalogueItem[] selection = SelectedItems();
        if (selection is not [{ Package: { IsValid: false } item }]) return;
        using IDisposable? editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select the Original Plugin Package", AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Telsaren plugin package") { Patterns = ["*.objopackage"] }]
        });
        string? path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path is null) return;
        try
        {
            byte[] package = await File.ReadAllBytesAsync(path);
            await _library.RepairAsync(item.PackageId, item.Version, package);
            if (_studio is not null) await _studio.RefreshPluginLibraryReferencesAsync(_library);
            await RefreshAsync();
        }
        catch (Exception exception) { _status.Text = "Could not repair plugin: " + exception.Message; }
    }
    /// <summary>
    /// Asks the library which installed versions depend on the selection, then confirms removal of
    /// the selection together with those dependants, warning when the open solution's lock uses any
    /// of them.
    /// </summary>
    private async Task RemoveSelectedAsync()
    {
        PluginLibraryItem[] selection = [.. SelectedItems().Select(row => row.Package)];
        if (selection.Length == 0) return;
        try
        {
            IReadOnlyList<PluginLibraryItem> dependants = await _library.GetDependentsAsync(
                selection.Select(item => (item.PackageId, item.Version)).ToArray());
            if (_closed) return;
            PluginLibraryItem[] removal = [.. selection, .. dependants];
            // Comparing with true turns a null result (no studio or no solution) into false.
            bool openSolutionUsesRemoval = _studio?.CurrentSolution?.PluginState.Lock.Packages
                .Any(package => removal.Any(item =>
                    item.PackageId == package.PackageId && item.Version == package.Version)) == true;
            string warning = selection.Length == 1
                ? $"Remove {PackageLabel(selection[0])} from this computer?"
                : $"Remove {selection.Length} selected plugin versions from this computer?";
            warning += "\n\nSolutions using these versions will need an exact reinstall before building. " +
                "Built apps retain their plugin runtime files.";
            if (openSolutionUsesRemoval) warning += " The open solution uses one or more of these versions.";
            if (dependants.Count > 0)
                warning += $"\n\n{(dependants.Count == 1 ? "One additional installed dependant must also be removed."
                    : $"{dependants.Count} additional installed dependants must also be removed.")}";
            // The details list appears only for several selections or when there are dependants;
            // one selection with two dependants lists one selected version and two dependants
            // under "Remove Plugin Versions".
            string? versions = selection.Length > 1 || dependants.Count > 0
                ? "Selected versions\n" + string.Join("\n", selection.Select(PackageLabel)) : null;
            if (dependants.Count > 0)
                versions += "\n\nAdditional installed dependants\n" +
                    string.Join("\n", dependants.Select(PackageLabel));
            PluginImportChoice? choice = await new PluginDecisionWindow(
                removal.Length == 1 ? "Remove Plugin Version" : "Remove Plugin Versions", warning,
                removal.Length == 1 ? "Remove" : "Remove All Listed Versions", details: versions,
                destructive: true).ShowDialog<PluginImportChoice?>(this);
            // Declining the dialog, or closing the window while it is open, leaves the library
            // untouched.
            if (choice != PluginImportChoice.Primary || _closed) return;
            await _library.RemoveReviewedVersionsAsync(removal);
            if (_studio is not null) await _studio.RefreshPluginLibraryReferencesAsync(_library);
            await RefreshAsync();
        }
        catch (Exception exception) { _status.Text = "Could not remove plugins: " + exception.Message; }
    }

    /// <summary>
    /// Short "id version" label used in dialogs and status messages.
    /// </summary>
    private static string PackageLabel(PluginLibraryItem item) =>
        $"{item.PackageId} {item.Version}";

    /// <summary>
    /// Reads and validates a package file, resolves its dependency closure, checks SDK support, and
    /// previews adding it to the target when possible. It then asks to install, installs through a
    /// progress window, and optionally adds the result. On failure it offers a retry that reruns
    /// the whole flow.
    /// </summary>
    public static async Task OpenPackagePathAsync(Window owner, MainWindowViewModel? studio,
        TelsarenProject? project, string path, PluginLibraryService? library = null, bool addToShared = false)
    {
        // Callers without a library get a new service instance.
        library ??= new();
        try
        {
            byte[] bytes = await File.ReadAllBytesAsync(path);
            ValidatedPackageArchive archive = PackageArchiveReader.Read(bytes);
            ResolvedPackageGraph graph = await library.ResolveImportGraphAsync(bytes);
            // Dependency archives only, without the root package; the add preview receives them
            // alongside the root bytes.
            byte[][] additional = [.. graph.Packages.Where(package => package.PackageId != archive.PackageId)
                .Select(package => package.Archive.ArchiveBytes)];
            // A single package in the closure with an unsupported SDK version aborts the whole
            // import.
            if (graph.Packages.Any(package =>
                !TelsarenRuntimeVersions.IsSdkSupported(package.Archive.Manifest.SdkVersion)))
                throw new InvalidOperationException("This plugin needs a newer or incompatible version of " +
                    "Telsaren Studio. Check the plugin author's requirements.");
            // Finds an existing reference to the same package id for the target: the "shared"
            // scope with project id "Shared Code", or the "project" scope with the target
            // project's id.
            LockPackage? existing = studio?.CurrentSolution?.PluginState.Lock.Packages.FirstOrDefault(package =>
                package.PackageId == archive.PackageId && package.References.Any(reference =>
                    reference.Scope == (addToShared ? "shared" : "project")
                    && reference.ProjectId == (addToShared ? "Shared Code" : project?.Id)));
            StringBuilder detailsText = new($"{archive.Manifest.Name} {archive.Version.Value}\n");
            detailsText.Append("Publisher (unverified): " + (archive.Manifest.Publisher ?? "Not declared"));
            detailsText.Append("\n" + (archive.Manifest.Description ?? "No description."));
            if (existing is not null) detailsText.Append("\n\nProject update: " +
                $"{existing.Version.Value} → {archive.Version.Value}.");
            string message = detailsText.ToString();
            message += "\n\nInstall this package in your Plugin Library before adding it to a project. " +
                "Other developers must install the same exact package separately.";
            string details = $"Package ID: {archive.PackageId.Value}\n" +
                $"Required SDK: {archive.Manifest.SdkVersion}\n" +
                $"Supported projects: {string.Join(", ", archive.Manifest.Hosts)}\n" +
                $"Native targets: {string.Join(", ", archive.Runtime.Assets.Select(asset => asset.Rid))}\n" +
                $"Exact dependency closure: {string.Join(", ", graph.Packages.Select(package => package.Archive.Identity))}\n" +
                $"File: {path}\nArchive SHA-256: {archive.ArchiveSha256}\n";
            details += "Validation: passed";
            // In shared scope every project must support the graph, so a solution with no projects
            // counts as supported.
            bool supportsProject = studio?.CurrentSolution is not null && (addToShared
                ? studio.CurrentSolution.Projects.All(target => SupportsProject(target, graph))
                : project is not null && SupportsProject(project, graph));
            bool canAddToProject = studio?.CurrentSolution is not null && !studio.IsSolutionReadOnly
                && (addToShared || (project is not null && studio.CurrentSolution.Projects.Contains(project)))
                && supportsProject;
            if (studio?.CurrentSolution is not null && !supportsProject)
                message += "\n\nThis plugin does not support the selected project. " +
                    "You can install it for other projects.";
            // Set only when the user overrides a compile conflict; it is passed on to the final
            // add call.
            bool allowDependents = false;
            // The preview only adds a change description to the details; a failure here lowers the
            // offer to installing in the Library rather than stopping the import.
            if (canAddToProject)
                try
                {
                    SolutionPluginReference reference = addToShared
                            ? SolutionPluginReference.Shared() : SolutionPluginReference.ForProject(project!);
                    SolutionPluginState preview = SolutionPluginEditor.PreviewAddOrUpdate(
                        studio!.CurrentSolution!, bytes, reference, additional);
                    details += "\n\n" + SolutionPluginEditor.DescribeGraphChange(studio.CurrentSolution!, preview);
                }
                catch (PluginCompileConflictException conflict)
                {
                    PluginImportChoice? overrideChoice = await new PluginDecisionWindow("Plugin Change Conflicts",
                        $"Project '{conflict.ProjectName}' uses members that changed or were removed in " +
                        $"{archive.PackageId.Value} {archive.Version.Value}. Adding this version now will " +
                        "introduce compile errors in that project. You can undo this change or fix the " +
                        "project code afterwards.\n\nAdd it anyway?", "Add Anyway",
                        details: string.Join("\n", conflict.Errors)).ShowDialog<PluginImportChoice?>(owner);
                    if (overrideChoice != PluginImportChoice.Primary)
                    {
                        canAddToProject = false;
                        message += "\n\nThis version would introduce compile errors in the selected project. " +
                            "Fix the project code first, then add it.";
                        details += $"\n\nProject validation: {conflict.Message}";
                    }
                    else
                    {
                        allowDependents = true;
                        SolutionPluginState preview = SolutionPluginEditor.PreviewAddOrUpdate(
                            studio!.CurrentSolution!, bytes,
                            addToShared ? SolutionPluginReference.Shared()
                                : SolutionPluginReference.ForProject(project!), additional, true);
                        details += "\n\n" + SolutionPluginEditor.DescribeGraphChange(studio.CurrentSolution!, preview);
                        message += $"\n\nAdding this version will introduce compile errors in project '{
                            conflict.ProjectName}' until the code is updated.";
                    }
                }
                catch (Exception validation) when (validation is InvalidOperationException or PluginContractException)
                {
                    canAddToProject = false;
                    message += "\n\nThis plugin cannot be added to the selected project. You can still install it in the Library.";
                    details += $"\n\nProject validation: {validation.Message}";
                }
            PluginImportChoice? choice = await new PluginDecisionWindow("Import Telsaren Plugin", message,
                "Install in Library", details: details).ShowDialog<PluginImportChoice?>(owner);
            if (choice != PluginImportChoice.Primary) return;
            // The progress window runs the install with its own cancellation token; its Error is
            // rethrown into the outer catch, and false means the install did not complete.
            PluginOperationWindow operationWindow = new(
                $"Installing {archive.Manifest.Name} and its dependencies…",
                cancellationToken => library.InstallAsync(bytes, null, cancellationToken));
            bool installed = await operationWindow.ShowDialog<bool>(owner);
            if (operationWindow.Error is not null) throw operationWindow.Error;
            if (!installed) return;
            if (studio is not null) await studio.RefreshPluginLibraryReferencesAsync(library);
            // The add button is offered only when the earlier checks and any conflict override
            // allowed adding.
            string secondaryText = addToShared ? "Add to Shared Code" : "Add to Current Project";
            PluginImportChoice? result = await new PluginDecisionWindow("Plugin Installed",
                $"{archive.Manifest.Name} {archive.Version.Value} is now in the Plugin Library." +
                (canAddToProject ? $" Add it to {(addToShared ? "Shared Code" : project!.Name)} " +
                    "to use it in this solution."
                    : " Open a solution and add it to a project when you are ready."),
                "Done", canAddToProject ? secondaryText : null).ShowDialog<PluginImportChoice?>(owner);
            if (result == PluginImportChoice.Secondary && canAddToProject)
            {
                // Shared scope re-reads the installed graph and passes the root bytes plus
                // dependency bytes; project scope passes the package id and version instead.
                if (addToShared)
                {
                    ResolvedPackageGraph installedGraph = await library.GetExactGraphAsync(archive.PackageId, archive.Version);
                    await studio!.AddSharedPluginAsync(installedGraph.Root.Archive.ArchiveBytes,
                        [.. installedGraph.Packages.Where(package => package.PackageId != archive.PackageId)
                            .Select(package => package.Archive.ArchiveBytes)], allowDependents);
                }
                else await studio!.AddInstalledPluginToProjectAsync(library, project!,
                    archive.PackageId, archive.Version, default, allowDependents);
            }
        }
        catch (Exception exception)
        {
            // A contract diagnostic with code OBP7001 gets a fixed message asking for the complete
            // package; other failures show their own message.
            string message = exception is PluginContractException { Diagnostics: var diagnostics }
                && diagnostics.Any(diagnostic => diagnostic.Code == "OBP7001")
                ? "The download is missing a required plugin component. " +
                  "Download the complete plugin package."
                : exception.Message;
            // Retry calls this method again with the same arguments, so the file is read again
            // from disk.
            var retry = await new PluginDecisionWindow("Plugin Import Failed", message, "Retry",
                details: exception.Message).ShowDialog<PluginImportChoice?>(owner);
            if (retry == PluginImportChoice.Primary)
                await OpenPackagePathAsync(owner, studio, project, path, library, addToShared);
        }
    }
    /// <summary>
    /// Stacks the list above the scrollable details with a fixed gap, splitting the height between
    /// them by their needs.
    /// </summary>
    private sealed class CataloguePanel(ListBox items, ScrollViewer details) : Panel
    {
        private const double Spacing = 12;
        protected override Size MeasureOverride(Size availableSize)
        {
            // The list is measured with half of the height, the details with what the list left
            // over, then the list again with what the details left over. With 400 available, the
            // list gets 200; if the details need only 100, the list may grow to 300.
            double available = Math.Max(0, availableSize.Height - Spacing);
            double width = availableSize.Width;
            items.Measure(new(width, available / 2));
            details.Measure(new(width, Math.Max(0, available - items.DesiredSize.Height)));
            items.Measure(new(width, Math.Max(0, available - details.DesiredSize.Height)));
            return new(Math.Max(items.DesiredSize.Width, details.DesiredSize.Width),
                items.DesiredSize.Height + Spacing + details.DesiredSize.Height);
        }
        /// <summary>
        /// The list gets its measured height and the details fill whatever height remains below the
        /// gap.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            double itemsHeight = items.DesiredSize.Height;
            items.Arrange(new(0, 0, finalSize.Width, itemsHeight));
            double detailsTop = itemsHeight + Spacing;
            details.Arrange(new(0, detailsTop, finalSize.Width, Math.Max(0, finalSize.Height - detailsTop)));
            return finalSize;
        }
    }
}
