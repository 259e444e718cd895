/*
 * Backs a localisation editing tab. It mirrors a project's default locale, supported locales and
 * per-locale string tables into a grid of locale columns and key rows, with one value cell per
 * column in each row, plus fixed rows for the video player's built-in text. Every accepted edit
 * runs through PublishEdits, which validates the grid, builds a snapshot and passes it to the
 * commit callback only when it differs from the last loaded snapshot; invalid edits are kept as a
 * pending draft instead. Project change events re-capture the project and reload the grid unless
 * the change came from this editor's own commit. The selected platform decides whether cells show
 * shared values or platform overrides, and override cells display what they would inherit,
 * resolved from the last committed snapshot. The _refreshing flag stops the grid's own change
 * notifications from being read as user edits while the grid is rebuilt or redrawn.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Telsaren.Studio.Models;
using Telsaren.StdLib;
using Telsaren.StdLib.Desktop;
using Telsaren.VM;

namespace Telsaren.Studio.ViewModels;

public sealed partial class LocalisationEditorViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Set while the grid is being rebuilt or its displayed values rewritten; handlers check it so
    /// the property changes those steps raise are not treated as user edits.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// True only while the commit callback runs, so the project events that commit raises do not
    /// reload the grid mid-publish.
    /// </summary>
    private bool _committing;
    private bool _disposed;
    /// <summary>
    /// Set at the start of each publish and cleared once the grid validates; if validation fails it
    /// stays set, which is what HasPendingDrafts reports.
    /// </summary>
    private bool _hasEdits;
    /// <summary>
    /// The cell being typed into; RefreshCell leaves its text alone so a redraw does not overwrite
    /// what the user is typing.
    /// </summary>
    private LocalisationValueCellViewModel? _focusedCell;
    /// <summary>
    /// Receives the new snapshot and the current edit gesture id, which is null outside a text
    /// edit.
    /// </summary>
    private readonly Action<ProjectLocalisationSnapshot, string?> _commit;
    private readonly Action _draftChanged;
    private readonly Func<bool> _isReadOnly;
    /// <summary>
    /// Last snapshot captured from or committed to the project; it is the baseline for change
    /// detection, for discarding drafts, for export and for inheritance previews.
    /// </summary>
    private ProjectLocalisationSnapshot _loaded;
    /// <summary>
    /// Columns that must produce a table even when they hold no keys: those loaded from an existing
    /// table and those added by the user.
    /// </summary>
    private readonly HashSet<LocalisationLocaleViewModel> _authoredColumns = new();

    [ObservableProperty]
    private string _defaultLocale = "en-GB";

    [ObservableProperty]
    private int _selectedPage;

    [ObservableProperty]
    private LocalisationLocaleViewModel? _selectedLocalisationLocale;

    [ObservableProperty]
    private LocalisationLocaleViewModel? _selectedBuiltInTextLocale;

    [ObservableProperty]
    private string _localisationValidationMessage = "";

    [ObservableProperty]
    private bool _hasLocalisationErrors;

    public TelsarenProject Project { get; }
    public const string VideoPlayerBuiltInTextGroupHeading = "VideoPlayer";
    public string TabHeader => $"Localisation ({Project.Name})";
    public string TabToolTip => $"{Project.Name} / Localisation";
    public bool IsReadOnly => _disposed || _isReadOnly();
    public bool CanEdit => !IsReadOnly;
    /// <summary>
    /// A draft is pending only when edits exist that failed validation; valid edits are committed
    /// at once and clear _hasEdits.
    /// </summary>
    public bool HasPendingDrafts => _hasEdits && HasLocalisationErrors;
    /// <summary>
    /// Identifier shared by all commits made during one text edit, from BeginTextEdit until
    /// EndTextEdit or a reload.
    /// </summary>
    private string? EditGesture { get; set; }
    public ObservableCollection<EditableStringItemViewModel> SupportedLocales { get; } = new();
    public ObservableCollection<LocalisationLocaleViewModel> LocalisationLocales { get; } = new();
    public ObservableCollection<LocalisationKeyRowViewModel> LocalisationRows { get; } = new();
    public ObservableCollection<BuiltInTextGroupViewModel> BuiltInTextGroups { get; } = new();
    public BuiltInTextPreviewViewModel BuiltInTextPreview { get; } = new();
    /// <summary>
    /// Any comes first, so index 0 is the shared-value view that the constructor selects.
    /// </summary>
    public IReadOnlyList<PlatformOption> PlatformOptions { get; } =
        new[] { new PlatformOption(LocalisationPlatform.Any) }
            .Concat(LocalisationPlatforms.Overrides.Select(platform => new PlatformOption(platform)))
            .ToArray();
    public sealed record PlatformOption(LocalisationPlatform Platform)
    {
        public string Label => LocalisationPlatforms.Name(Platform);
    }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TransferScope))]
    private PlatformOption? _selectedPlatform;

    /// <summary>
    /// The optional callbacks default to applying the snapshot straight to the project, never being
    /// read-only, and doing nothing on draft changes.
    /// </summary>
    internal LocalisationEditorViewModel(
        TelsarenProject project,
        Action<ProjectLocalisationSnapshot, string?>? commit = null,
        Func<bool>? isReadOnly = null,
        Action? draftChanged = null)
    {
        Project = project;
        _commit = commit ?? ((snapshot, _) => snapshot.Apply(project));
        _isReadOnly = isReadOnly ?? (() => false);
        _draftChanged = draftChanged ?? (() => { });
        _loaded = ProjectLocalisationSnapshot.Capture(project);
        SelectedPlatform = PlatformOptions[0];
        // Built-in rows must exist before the tables load, because LoadLocalisationTables ends
        // with a refresh that fills their cells.
        BuildBuiltInTextGroups();
        LoadLocalisationTables(_loaded);
        // Handlers are attached after the first load; the SupportedLocales items added by that
        // load subscribe themselves.
        SupportedLocales.CollectionChanged += OnSupportedLocalesChanged;
        Project.LocalisedStrings.CollectionChanged += OnProjectTablesChanged;
        Project.PropertyChanged += OnProjectChanged;
    }

    private void OnSupportedLocalesChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
    {
        // During a reload, LoadLocalisationTables subscribes items itself and publishing is
        // suppressed, so the change is ignored here.
        if (_refreshing) return;
        if (args.OldItems != null)
            foreach (EditableStringItemViewModel item in args.OldItems)
                item.PropertyChanged -= OnLocalisationElementChanged;
        if (args.NewItems != null)
            foreach (EditableStringItemViewModel item in args.NewItems)
                item.PropertyChanged += OnLocalisationElementChanged;
        PublishEdits();
    }

    private void OnProjectTablesChanged(
        object? sender,
        System.Collections.Specialized.NotifyCollectionChangedEventArgs args)
        => RefreshFromProject();

    private void OnProjectChanged(object? sender, PropertyChangedEventArgs args)
    {
        // A Metadata change re-captures the project; a Name change only affects the tab texts.
        if (args.PropertyName == nameof(TelsarenProject.Metadata))
            RefreshFromProject();
        if (args.PropertyName == nameof(TelsarenProject.Name))
        {
            OnPropertyChanged(nameof(TabHeader));
            OnPropertyChanged(nameof(TabToolTip));
        }
    }

    /// <summary>
    /// Called when the read-only state may have changed; cell writability depends on CanEdit, so
    /// the displays are recomputed.
    /// </summary>
    internal void RefreshAccess()
    {
        OnPropertyChanged(nameof(IsReadOnly));
        OnPropertyChanged(nameof(CanEdit));
        RefreshEffectiveValues();
    }

    private void RefreshFromProject()
    {
        // Changes raised by this editor's own commit, or arriving after disposal, are ignored.
        if (_committing || _disposed) return;
        ProjectLocalisationSnapshot current = ProjectLocalisationSnapshot.Capture(Project);
        // Only a snapshot with different content replaces the grid, and that replacement discards
        // any invalid draft.
        if (_loaded.ContentEquals(current)) return;
        _loaded = current;
        LoadLocalisationTables(current);
        _draftChanged();
    }

    /// <summary>
    /// Returns true when nothing is left unsaved; an invalid draft cannot be flushed, so it returns
    /// false and leaves the draft in place.
    /// </summary>
    internal bool FlushEdits()
    {
        if (!HasPendingDrafts) return true;
        return false;
    }

    /// <summary>
    /// Throws away an invalid draft by rebuilding the grid from the last loaded snapshot; returns
    /// false when the editor is read-only or there was nothing to discard.
    /// </summary>
    internal bool DiscardInvalidDraft()
    {
        if (!CanEdit || !HasPendingDrafts) return false;
        LoadLocalisationTables(_loaded);
        _draftChanged();
        return true;
    }

    /// <summary>
    /// Starts a new gesture id so every commit while this cell has focus is grouped under it; a
    /// writable cell in a platform view switches to override editing at once.
    /// </summary>
    internal void BeginTextEdit(LocalisationValueCellViewModel cell)
    {
        EditGesture = Guid.NewGuid().ToString("N");
        _focusedCell = cell;
        if (cell is { IsPlatform: true, CanWrite: true }) cell.IsEditingOverride = true;
    }

    /// <summary>
    /// Once focus leaves, a redraw replaces the typed text with the effective value; this is
    /// skipped while an invalid draft is pending, so the user's text stays visible.
    /// </summary>
    internal void EndTextEdit()
    {
        EditGesture = null;
        if (_focusedCell != null) _focusedCell.IsEditingOverride = false;
        _focusedCell = null;
        if (!HasPendingDrafts) RefreshEffectiveValues();
    }
    /// <summary>
    /// A second call returns at once; the first detaches from the project and from every tracked
    /// grid element, and IsReadOnly reports true from then on.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Project.LocalisedStrings.CollectionChanged -= OnProjectTablesChanged;
        Project.PropertyChanged -= OnProjectChanged;
        SupportedLocales.CollectionChanged -= OnSupportedLocalesChanged;
        UntrackEditorElements();
    }

    public LocalisationPlatform Platform =>
        SelectedPlatform?.Platform ?? LocalisationPlatform.Any;

    /// <summary>
    /// Names the locale and platform that JSON import and export target; it is re-raised when the
    /// platform, the selected locale or any identifier changes.
    /// </summary>
    public string TransferScope =>
        $"JSON scope: {SelectedLocalisationLocale?.Identifier ?? "select a locale"} / " +
        $"{LocalisationPlatforms.Name(Platform)}";

    /// <summary>
    /// Changing the default locale is an edit and goes straight through publishing.
    /// </summary>
    partial void OnDefaultLocaleChanged(string value) => PublishEdits();

    partial void OnSelectedLocalisationLocaleChanged(LocalisationLocaleViewModel? value)
        => OnPropertyChanged(nameof(TransferScope));

    partial void OnSelectedBuiltInTextLocaleChanged(LocalisationLocaleViewModel? value)
        => RefreshEffectiveValues();

    /// <summary>
    /// Switching platform ends override editing on all table and built-in cells, then redraws every
    /// cell for the new platform.
    /// </summary>
    partial void OnSelectedPlatformChanged(PlatformOption? value)
    {
        foreach (LocalisationValueCellViewModel cell in LocalisationRows.SelectMany(row => row.Values))
            cell.IsEditingOverride = false;
        foreach (BuiltInTextStringRowViewModel row in BuiltInRows)
            row.Cell.IsEditingOverride = false;
        RefreshEffectiveValues();
    }

    /// <summary>
    /// Names of all neutral and specific cultures, without the invariant culture's empty name,
    /// de-duplicated and sorted ignoring case.
    /// </summary>
    public static IReadOnlyList<string> AvailableLocaleIdentifiers { get; } =
        CultureInfo.GetCultures(CultureTypes.NeutralCultures | CultureTypes.SpecificCultures)
            .Select(culture => culture.Name)
            .Where(identifier => identifier.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(identifier => identifier, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The new blank entry reaches publishing through OnSupportedLocalesChanged; blank supported
    /// locales are skipped by validation and snapshots.
    /// </summary>
    public void AddLocale()
    {
        if (CanEdit) SupportedLocales.Add(new EditableStringItemViewModel());
    }

    public void RemoveLocale(EditableStringItemViewModel item)
    {
        if (CanEdit && item != null) SupportedLocales.Remove(item);
    }

    /// <summary>
    /// Adds a column with the first unused suggested identifier and marks it authored so it is
    /// saved even with no keys; both locale selectors move to it.
    /// </summary>
    public void AddLocalisationLocale()
    {
        if (!CanEdit) return;
        LocalisationLocaleViewModel locale = AddColumn(CreateUniqueLocaleIdentifier());
        _authoredColumns.Add(locale);
        SelectedLocalisationLocale = locale;
        SelectedBuiltInTextLocale = locale;
        PublishEdits();
    }

    public void RemoveLocalisationLocale(LocalisationLocaleViewModel locale)
    {
        if (!CanEdit || locale == null) return;
        // Cells are positional: row.Values[i] belongs to LocalisationLocales[i], so the same index
        // is removed from every row.
        int index = LocalisationLocales.IndexOf(locale);
        if (index < 0) return;
        locale.PropertyChanged -= OnLocalisationElementChanged;
        LocalisationLocales.RemoveAt(index);
        _authoredColumns.Remove(locale);
        foreach (LocalisationKeyRowViewModel row in LocalisationRows)
        {
            row.Values[index].PropertyChanged -= OnCellChanged;
            row.Values.RemoveAt(index);
        }
        // When the selected column goes, selection falls back to the first remaining column, or
        // null when none remain.
        if (SelectedLocalisationLocale == locale)
            SelectedLocalisationLocale = LocalisationLocales.FirstOrDefault();
        PublishEdits();
    }

    /// <summary>
    /// New keys start as NewKey, then NewKey2, NewKey3 and so on; the row has one empty cell per
    /// column.
    /// </summary>
    public void AddLocalisationKey()
    {
        if (!CanEdit) return;
        AddRow(CreateUniqueLocalisationKey("NewKey"));
        PublishEdits();
    }

    public void RemoveLocalisationKey(LocalisationKeyRowViewModel row)
    {
        // Remove returns false for a row not in the grid, which ends the call without publishing.
        if (!CanEdit || row == null || !LocalisationRows.Remove(row)) return;
        UntrackRow(row);
        PublishEdits();
    }

    /// <summary>
    /// Imports into the currently selected platform.
    /// </summary>
    public bool ImportLocalisationJson(string locale, string json, out string error)
        => ImportLocalisationJson(locale, Platform, json, out error);

    internal bool ImportLocalisationJson(
        string locale,
        LocalisationPlatform platform,
        string json,
        out string error)
    {
        error = "";
        // Imports are refused while read-only or while an invalid draft is pending; the message
        // says which.
        if (!CanEdit || HasPendingDrafts)
        {
            error = IsReadOnly
                ? "This solution is read-only."
                : "Correct the invalid localisation edits before importing.";
            return false;
        }
        locale = locale.Trim();
        if (!IsValidLocale(locale))
        {
            error = $"Unknown locale identifier '{locale}'.";
            return false;
        }
        Dictionary<string, string>? entries;
        try
        {
            // A leading byte order mark is stripped before parsing. The JSON must be one object of
            // string values; a literal null gives a null dictionary and is rejected below, as are
            // blank keys and null values.
            entries = JsonSerializer.Deserialize<Dictionary<string, string>>(
                json.TrimStart('\uFEFF'));
        }
        catch (JsonException exception)
        {
            error = exception.Message;
            return false;
        }
        if (entries == null || entries.Any(entry =>
            string.IsNullOrWhiteSpace(entry.Key) || entry.Value == null))
        {
            error = "Expected a JSON object with non-empty string keys and string values.";
            return false;
        }
        // An empty object passes these checks and returns true, but ImportLocalisationTable makes
        // no change for it.
        ImportLocalisationTable(locale, entries, platform);
        return true;
    }

    public void ImportLocalisationTable(string locale, IReadOnlyDictionary<string, string> entries)
        => ImportLocalisationTable(locale, entries, Platform);

    private void ImportLocalisationTable(
        string locale,
        IReadOnlyDictionary<string, string> entries,
        LocalisationPlatform platform)
    {
        // Does nothing when read-only, with a pending draft, for an unknown locale or with no
        // entries.
        if (!CanEdit || HasPendingDrafts || !IsValidLocale(locale) || entries.Count == 0) return;
        // The preview comes from the snapshot as it was before this import, so override values
        // equal to what that snapshot already resolves are dropped.
        LocalisationResourceProvider? preview = CreatePreviewProvider(platform);
        // Locale matching ignores case; an unknown locale gets a new column at the end.
        LocalisationLocaleViewModel localeViewModel =
            LocalisationLocales.FirstOrDefault(item => string.Equals(
                item.Identifier, locale, StringComparison.OrdinalIgnoreCase)) ??
            AddColumn(locale);
        int index = LocalisationLocales.IndexOf(localeViewModel);
        // Entries are applied in ordinal key order, so keys not yet in the grid are appended as
        // rows in that order; existing keys are overwritten in the chosen platform only.
        foreach ((string key, string value) in entries.OrderBy(
            pair => pair.Key, StringComparer.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(key)) continue;
            LocalisationKeyRowViewModel row = FindLocalisationRow(key) ?? AddRow(key);
            row.Values[index].SetAuthoredValue(
                platform, NormaliseValue(platform, preview, locale, key, value));
        }
        SelectedLocalisationLocale = localeViewModel;
        SelectedBuiltInTextLocale = localeViewModel;
        // All imported values are published together as one edit.
        PublishEdits();
    }

    public string ExportLocalisationJson(string locale)
        => ExportLocalisationJson(locale, Platform);

    /// <summary>
    /// Exports the last loaded snapshot, not unpublished draft values. A locale without a table, or
    /// without entries for the platform, exports as an empty object.
    /// </summary>
    internal string ExportLocalisationJson(string locale, LocalisationPlatform platform)
    {
        LocalisedStringTable? table = _loaded.Tables.FirstOrDefault(table =>
            table.Locale.Equals(locale, StringComparison.OrdinalIgnoreCase));
        IReadOnlyDictionary<string, string> exported = table?.GetEntries(platform) is
            { } entries ? new Dictionary<string, string>(
                entries.OrderBy(pair => pair.Key, StringComparer.Ordinal),
                StringComparer.Ordinal) : new Dictionary<string, string>();
        return JsonSerializer.Serialize(
            exported,
            new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>
    /// Collects every problem into one message and returns false if any was found; missing shared
    /// translations are only counted and never count as errors.
    /// </summary>
    public bool ValidateLocalisation()
    {
        List<string> errors = new();
        string defaultLocale = DefaultLocale.Trim();
        if (!IsValidLocale(defaultLocale))
            errors.Add($"Default locale '{DefaultLocale}' is not valid.");
        // Blank supported entries are ignored, but a blank column identifier fails the validity
        // check.
        string[] supported = SupportedLocales.Select(item => item.Value.Trim())
            .Where(value => value.Length > 0).ToArray();
        foreach (string locale in supported.Where(locale => !IsValidLocale(locale)))
            errors.Add($"Supported locale '{locale}' is not valid.");
        // Duplicates are found after trimming and ignoring case, so 'fr-FR' and ' fr-fr' clash.
        if (supported.Length != supported.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            errors.Add("Supported locales contain duplicates.");
        string[] tableLocales = LocalisationLocales.Select(item => item.Identifier.Trim()).ToArray();
        foreach (string locale in tableLocales.Where(locale => !IsValidLocale(locale)))
            errors.Add($"String table locale '{locale}' is not valid.");
        if (tableLocales.Length != tableLocales.Distinct(StringComparer.OrdinalIgnoreCase).Count())
            errors.Add("String table locales contain duplicates.");
        // Keys are compared after trimming but with case, so 'Title' and 'title' may coexist while
        // a key with a trailing space clashes with the same key without it.
        string[] keys = LocalisationRows.Select(row => row.Key.Trim()).ToArray();
        if (keys.Any(string.IsNullOrWhiteSpace))
            errors.Add("Enter a name for each string key.");
        if (keys.Length != keys.Distinct(StringComparer.Ordinal).Count())
            errors.Add("String keys must be unique.");
        // Counts cells whose shared value is blank; with three keys, two columns and one empty
        // cell the message reads '1 missing shared translation.'
        int missing = LocalisationRows.Sum(row => row.Values.Count(cell =>
            string.IsNullOrWhiteSpace(cell.GetAuthoredValue(LocalisationPlatform.Any))));
        HasLocalisationErrors = errors.Count > 0;
        LocalisationValidationMessage = HasLocalisationErrors ? string.Join(" ", errors) :
            missing > 0 ? $"{missing} missing shared translation{(missing == 1 ? "" : "s")}." :
            "Localisation tables are valid.";
        return !HasLocalisationErrors;
    }

    /// <summary>
    /// Rebuilds the whole grid from a snapshot, keeping the selected columns by identifier when
    /// they still exist.
    /// </summary>
    private void LoadLocalisationTables(ProjectLocalisationSnapshot snapshot)
    {
        string? selectedLocale = SelectedLocalisationLocale?.Identifier;
        string? selectedBuiltInLocale = SelectedBuiltInTextLocale?.Identifier;
        // With _refreshing set, setting DefaultLocale and filling the collections trigger no
        // publish.
        _refreshing = true;
        try
        {
            EditGesture = null;
            _focusedCell = null;
            // Handlers are removed before Clear, because a Reset notification carries no old items
            // to unsubscribe.
            UntrackEditorElements();
            LocalisationLocales.Clear();
            LocalisationRows.Clear();
            _authoredColumns.Clear();
            SupportedLocales.Clear();
            // A blank default locale is shown as en-GB.
            DefaultLocale = string.IsNullOrWhiteSpace(snapshot.DefaultLocale)
                ? "en-GB" : snapshot.DefaultLocale;
            foreach (string locale in snapshot.SupportedLocales)
            {
                var item = new EditableStringItemViewModel(locale);
                item.PropertyChanged += OnLocalisationElementChanged;
                SupportedLocales.Add(item);
            }
            // Column order is default locale, then supported locales, then any other table
            // locales, trimmed and de-duplicated ignoring case; default en-GB, supported fr-FR and
            // en-gb, and a de-DE table give columns en-GB, fr-FR, de-DE.
            var locales = new List<string>();
            AddDistinctLocale(locales, DefaultLocale);
            foreach (string locale in snapshot.SupportedLocales) AddDistinctLocale(locales, locale);
            foreach (LocalisedStringTable table in snapshot.Tables)
                AddDistinctLocale(locales, table.Locale);
            foreach (string locale in locales)
            {
                // Only columns backed by a table in the snapshot are authored; the others are
                // saved only once they hold a key.
                LocalisationLocaleViewModel column = AddColumn(locale);
                if (snapshot.Tables.Any(table => table.Locale.Equals(
                    locale, StringComparison.OrdinalIgnoreCase)))
                    _authoredColumns.Add(column);
            }
            // Rows are the union of non-blank keys across all tables, sorted ordinally.
            foreach (string key in snapshot.Tables.SelectMany(table => table.Keys)
                .Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.Ordinal)
                .OrderBy(key => key, StringComparer.Ordinal))
            {
                LocalisationKeyRowViewModel row = AddRow(key);
                for (int index = 0; index < locales.Count; index++)
                {
                    LocalisedStringTable? table = snapshot.Tables.FirstOrDefault(
                        table => table.Locale.Equals(locales[index], StringComparison.OrdinalIgnoreCase));
                    if (table == null) continue;
                    // Each scoped table supplies one platform's values; a key missing from a scope
                    // stores null there.
                    foreach (LocalisationTable scope in table.GetScopedTables())
                        row.Values[index].SetAuthoredValue(
                            scope.Platform,
                            scope.Entries.GetValueOrDefault(key));
                }
            }
            SelectedLocalisationLocale = FindColumn(selectedLocale) ?? LocalisationLocales.FirstOrDefault();
            SelectedBuiltInTextLocale = FindColumn(selectedBuiltInLocale) ?? LocalisationLocales.FirstOrDefault();
            // The grid now matches the snapshot, so no edits are outstanding.
            _hasEdits = false;
        }
        finally { _refreshing = false; }
        // Both run after the flag is cleared, because RefreshEffectiveValues returns early while
        // _refreshing is set.
        ValidateLocalisation();
        RefreshEffectiveValues();
    }

    private LocalisationLocaleViewModel? FindColumn(string? locale) =>
        locale == null ? null : LocalisationLocales.FirstOrDefault(
            item => item.Identifier.Equals(locale, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Appends one new cell to every existing row so column and cell indexes stay aligned.
    /// </summary>
    private LocalisationLocaleViewModel AddColumn(string locale)
    {
        var column = new LocalisationLocaleViewModel(locale);
        column.PropertyChanged += OnLocalisationElementChanged;
        LocalisationLocales.Add(column);
        foreach (LocalisationKeyRowViewModel row in LocalisationRows) row.Values.Add(CreateCell());
        return column;
    }

    /// <summary>
    /// Creates one cell per existing column; callers publish afterwards.
    /// </summary>
    private LocalisationKeyRowViewModel AddRow(string key)
    {
        var row = new LocalisationKeyRowViewModel(key);
        row.PropertyChanged += OnLocalisationElementChanged;
        foreach (LocalisationLocaleViewModel _ in LocalisationLocales) row.Values.Add(CreateCell());
        LocalisationRows.Add(row);
        return row;
    }

    private LocalisationValueCellViewModel CreateCell()
    {
        var cell = new LocalisationValueCellViewModel();
        cell.PropertyChanged += OnCellChanged;
        return cell;
    }

    /// <summary>
    /// Detaches the editor from all columns, supported locale items, rows and cells.
    /// </summary>
    private void UntrackEditorElements()
    {
        foreach (LocalisationLocaleViewModel column in LocalisationLocales)
            column.PropertyChanged -= OnLocalisationElementChanged;
        foreach (EditableStringItemViewModel locale in SupportedLocales)
            locale.PropertyChanged -= OnLocalisationElementChanged;
        foreach (LocalisationKeyRowViewModel row in LocalisationRows) UntrackRow(row);
    }

    private void UntrackRow(LocalisationKeyRowViewModel row)
    {
        row.PropertyChanged -= OnLocalisationElementChanged;
        foreach (LocalisationValueCellViewModel cell in row.Values)
            cell.PropertyChanged -= OnCellChanged;
    }

    /// <summary>
    /// Turns the grid into a snapshot: for each column a table named by the trimmed identifier,
    /// with shared values under each trimmed key and overrides per platform; null cells are left
    /// out.
    /// </summary>
    private ProjectLocalisationSnapshot CreateSnapshot()
    {
        var tables = new List<LocalisedStringTable>();
        for (int columnIndex = 0; columnIndex < LocalisationLocales.Count; columnIndex++)
        {
            LocalisationLocaleViewModel column = LocalisationLocales[columnIndex];
            var table = new LocalisedStringTable { Locale = column.Identifier.Trim() };
            foreach (LocalisationKeyRowViewModel row in LocalisationRows)
            {
                string key = row.Key.Trim();
                LocalisationValueCellViewModel cell = row.Values[columnIndex];
                string? shared = cell.GetAuthoredValue(LocalisationPlatform.Any);
                if (shared != null) table.Entries[key] = shared;
                foreach (LocalisationPlatform platform in LocalisationPlatforms.Overrides)
                {
                    string? value = cell.GetAuthoredValue(platform);
                    if (value != null) table.SetOverride(platform, key, value);
                }
            }
            // An empty table is kept only for authored columns, so an unused default or supported
            // locale column produces no table.
            if (_authoredColumns.Contains(column) || table.Keys.Any()) tables.Add(table);
        }
        return new ProjectLocalisationSnapshot(
            DefaultLocale.Trim(),
            SupportedLocales.Select(item => item.Value.Trim())
                .Where(value => value.Length > 0).ToArray(),
            tables);
    }

    /// <summary>
    /// Central edit path. Validation must pass before a snapshot is built, an unchanged snapshot is
    /// not committed, and _loaded moves forward only after the callback returns. On failure
    /// _hasEdits stays true and the draft waits.
    /// </summary>
    private void PublishEdits()
    {
        if (_refreshing || !CanEdit) return;
        _hasEdits = true;
        if (ValidateLocalisation()) {
            ProjectLocalisationSnapshot snapshot = CreateSnapshot();
            if (!_loaded.ContentEquals(snapshot)) {
                _committing = true;
                try {
                    // _committing stops the project events raised by this call from reloading the
                    // grid.
                    _commit(snapshot, EditGesture);
                    _loaded = snapshot;
                } finally {
                    _committing = false;
                }
            }
            _hasEdits = false;
            RefreshEffectiveValues();
        }
        // Raised on every publish that gets past the guard, valid or not, so listeners can re-read
        // HasPendingDrafts.
        _draftChanged();
    }

    private void OnLocalisationElementChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only renames of keys, column identifiers or supported locales count as edits; other
        // property changes are ignored.
        if (args.PropertyName is nameof(LocalisationKeyRowViewModel.Key) or
            nameof(LocalisationLocaleViewModel.Identifier) or nameof(EditableStringItemViewModel.Value))
        {
            OnPropertyChanged(nameof(TransferScope));
            PublishEdits();
        }
    }

    private void OnCellChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only a Value change on a writable cell outside a refresh is taken as user input; display
        // updates run with _refreshing set and are skipped here.
        if (_refreshing || !CanEdit || args.PropertyName != nameof(LocalisationValueCellViewModel.Value)
            || sender is not LocalisationValueCellViewModel cell || !cell.CanWrite) return;
        // The owning row and column are found by scanning every row for the cell.
        foreach (LocalisationKeyRowViewModel row in LocalisationRows)
        {
            int index = row.Values.IndexOf(cell);
            if (index >= 0) { SetAuthoredValue(row, index, cell.Value); return; }
        }
    }

    /// <summary>
    /// Stores the value under the current platform for that cell, after normalising it against the
    /// last loaded snapshot, then publishes.
    /// </summary>
    private void SetAuthoredValue(LocalisationKeyRowViewModel row, int index, string? value)
    {
        string locale = LocalisationLocales[index].Identifier.Trim();
        LocalisationPlatform platform = Platform;
        LocalisationResourceProvider? preview = CreatePreviewProvider(platform);
        row.Values[index].SetAuthoredValue(
            platform,
            NormaliseValue(platform, preview, locale, row.Key.Trim(), value));
        PublishEdits();
    }

    /// <summary>
    /// Returns null, meaning no authored value, for blank input, and also in a platform view when
    /// the text equals exactly what the provider resolves for that key and locale, so an override
    /// identical to that text is not stored. A null provider keeps the value.
    /// </summary>
    private static string? NormaliseValue(
        LocalisationPlatform platform,
        LocalisationResourceProvider? provider,
        string locale,
        string key,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return platform != LocalisationPlatform.Any
            && provider?.TryResolve(key, locale, out LocalisationMatch match, false) == true
            && value.Equals(match.Value, StringComparison.Ordinal) ? null : value;
    }

    /// <summary>
    /// Marks a cell as editing an override in a platform view; no value changes until text is
    /// written.
    /// </summary>
    internal void BeginOverride(LocalisationValueCellViewModel cell)
    {
        if (!CanEdit || Platform == LocalisationPlatform.Any || !cell.CanCreateOverride) return;
        cell.IsEditingOverride = true;
    }

    /// <summary>
    /// Clears the cell's override in the current platform so it shows the inherited value again.
    /// Table cells are cleared directly; a built-in cell is cleared through its key, with empty
    /// text normalising to null.
    /// </summary>
    internal void RestoreInheritance(LocalisationValueCellViewModel cell)
    {
        if (!CanEdit || Platform == LocalisationPlatform.Any || !cell.CanWrite) return;
        cell.IsEditingOverride = false;
        foreach (LocalisationKeyRowViewModel row in LocalisationRows)
        {
            int index = row.Values.IndexOf(cell);
            if (index >= 0)
            {
                SetAuthoredValue(row, index, null);
                return;
            }
        }
        if (BuiltInRows.FirstOrDefault(row => row.Cell == cell) is { } builtInRow)
            WriteBuiltInTextTranslation(builtInRow.Key, "");
    }

    /// <summary>
    /// Built from the last loaded snapshot, so previews and normalisation ignore unpublished
    /// drafts; tables the provider rejects with InvalidDataException give null, which turns off
    /// inheritance lookups.
    /// </summary>
    private LocalisationResourceProvider? CreatePreviewProvider(LocalisationPlatform platform)
    {
        try
        {
            return LocalisationResourceProvider.FromTables(
                _loaded.DefaultLocale,
                _loaded.Tables.SelectMany(table => table.GetScopedTables()),
                _loaded.SupportedLocales,
                platform);
        }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>
    /// Redraws every table cell and built-in cell for the current platform. It sets _refreshing
    /// itself so the value changes it causes are not read as edits, and a call during a reload
    /// returns at once.
    /// </summary>
    private void RefreshEffectiveValues()
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            LocalisationResourceProvider? provider = CreatePreviewProvider(Platform);
            foreach (LocalisationKeyRowViewModel row in LocalisationRows)
                for (int index = 0; index < row.Values.Count; index++)
                    RefreshCell(
                        row.Values[index],
                        row.Values[index].GetAuthoredValue(Platform),
                        row.Key.Trim(),
                        LocalisationLocales[index].Identifier.Trim(),
                        provider,
                        hasColumn: true);
            // Built-in rows use the selected built-in locale column; with none, they show the
            // default locale, have no authored value and are not writable.
            int builtInIndex = SelectedBuiltInTextLocale is null
                ? -1
                : LocalisationLocales.IndexOf(SelectedBuiltInTextLocale);
            string builtInLocale = builtInIndex >= 0
                ? LocalisationLocales[builtInIndex].Identifier.Trim()
                : DefaultLocale.Trim();
            foreach (BuiltInTextStringRowViewModel row in BuiltInRows)
            {
                string? authored = builtInIndex < 0
                    ? null
                    : FindLocalisationRow(row.Key)?.Values[builtInIndex].GetAuthoredValue(Platform);
                RefreshCell(row.Cell, authored, row.Key, builtInLocale, provider, builtInIndex >= 0);
            }
            // The video player preview is only resolved for a locale that passes the validity
            // check.
            if (IsValidLocale(builtInLocale))
                BuiltInTextPreview.Apply(VideoPlayerStrings.Resolve(provider, builtInLocale));
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Shows the authored value when present. In a platform view with no override it looks up the
    /// inherited value and names its source locale and platform; in the shared view an empty cell
    /// stays empty. The focused cell keeps its current text.
    /// </summary>
    private void RefreshCell(
        LocalisationValueCellViewModel cell,
        string? authored,
        string key,
        string locale,
        LocalisationResourceProvider? provider,
        bool hasColumn = true)
    {
        string value = authored ?? "";
        string description = "";
        if (Platform != LocalisationPlatform.Any && authored == null)
        {
            description = "No inherited translation";
            if (IsValidLocale(locale) &&
                provider?.TryResolve(key, locale, out LocalisationMatch match, true) == true)
            {
                value = match.Value;
                description = $"Inherited from {match.Locale} / {LocalisationPlatforms.Name(match.Platform)}";
            }
        }
        cell.UpdateDisplay(
            Platform,
            authored != null,
            CanEdit && hasColumn,
            cell == _focusedCell ? cell.Value : value,
            description);
    }

    /// <summary>
    /// Button rows, then accessibility rows, for each group.
    /// </summary>
    private IEnumerable<BuiltInTextStringRowViewModel> BuiltInRows =>
        BuiltInTextGroups.SelectMany(group => group.ButtonRows.Concat(group.AccessibilityRows));

    /// <summary>
    /// Builds the fixed VideoPlayer group; each row holds its key, display label, built-in default
    /// and a reference to this view model.
    /// </summary>
    private void BuildBuiltInTextGroups()
    {
        BuiltInTextStringRowViewModel Row(string key, string label, string builtInDefault)
            => new(this, key, label, builtInDefault);
        BuiltInTextGroups.Clear();
        BuiltInTextGroups.Add(new BuiltInTextGroupViewModel(
            VideoPlayerBuiltInTextGroupHeading,
            "Applies to every VideoPlayer in this project.",
            [
                Row("Telsaren.System.VideoPlayer.Play", "Play", "Play"),
                Row("Telsaren.System.VideoPlayer.Pause", "Pause", "Pause"),
                Row("Telsaren.System.VideoPlayer.Stop", "Stop", "Stop"),
                Row("Telsaren.System.VideoPlayer.Mute", "Mute", "Mute"),
                Row("Telsaren.System.VideoPlayer.Unmute", "Unmute", "Unmute"),
            ],
            [
                Row("Telsaren.System.VideoPlayer.PlaybackPosition",
                    "Playback position", "Playback position"),
                Row("Telsaren.System.VideoPlayer.PlaybackVolume",
                    "Playback volume", "Playback volume"),
            ]));
    }

    /// <summary>
    /// Exact ordinal match on the untrimmed key.
    /// </summary>
    private LocalisationKeyRowViewModel? FindLocalisationRow(string key) =>
        LocalisationRows.FirstOrDefault(row => row.Key.Equals(key, StringComparison.Ordinal));

    /// <summary>
    /// Writes built-in text into the table row with the same key in the selected built-in column,
    /// creating the row only for non-blank text; blank text with no row is ignored.
    /// </summary>
    internal void WriteBuiltInTextTranslation(string key, string value)
    {
        if (_refreshing || !CanEdit || SelectedBuiltInTextLocale is null) return;
        int index = LocalisationLocales.IndexOf(SelectedBuiltInTextLocale);
        if (index < 0) return;
        LocalisationKeyRowViewModel? row = FindLocalisationRow(key);
        if (row is null && string.IsNullOrWhiteSpace(value)) return;
        SetAuthoredValue(row ?? AddRow(key), index, value);
    }

    /// <summary>
    /// Returns the first suggested identifier no column uses; once all are taken it returns an
    /// empty identifier, which fails validation and leaves the new column as a pending draft.
    /// </summary>
    private string CreateUniqueLocaleIdentifier()
    {
        foreach (string candidate in new[] { "fr-FR", "de-DE", "es-ES", "en-US", "en-CA", "ja-JP" })
            if (!LocalisationLocales.Any(locale => string.Equals(
                locale.Identifier, candidate, StringComparison.OrdinalIgnoreCase))) return candidate;
        return "";
    }

    /// <summary>
    /// Ends because the rows are finite; with NewKey and NewKey2 present it returns NewKey3.
    /// </summary>
    private string CreateUniqueLocalisationKey(string baseKey)
    {
        if (!LocalisationRows.Any(row => string.Equals(row.Key, baseKey, StringComparison.Ordinal)))
            return baseKey;
        for (int suffix = 2; ; suffix++)
        {
            string candidate = $"{baseKey}{suffix}";
            if (!LocalisationRows.Any(row => string.Equals(row.Key, candidate, StringComparison.Ordinal)))
                return candidate;
        }
    }

    /// <summary>
    /// Keeps the first spelling seen, trimmed; blank values and case-insensitive duplicates are
    /// skipped.
    /// </summary>
    private static void AddDistinctLocale(List<string> locales, string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale)) return;
        string trimmed = locale.Trim();
        if (!locales.Contains(trimmed, StringComparer.OrdinalIgnoreCase)) locales.Add(trimmed);
    }

    /// <summary>
    /// Blank text and the word 'localisation' in any case are rejected; anything else is valid only
    /// if CultureInfo.GetCultureInfo accepts it.
    /// </summary>
    private static bool IsValidLocale(string? locale)
    {
        if (string.IsNullOrWhiteSpace(locale) ||
            locale.Equals("localisation", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            _ = CultureInfo.GetCultureInfo(locale);
            return true;
        }
        catch (CultureNotFoundException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
