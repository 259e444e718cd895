/*
 * Shows a window that lists registry symbols by category and by free-text search, and reports the
 * user's choice through Confirmed and SelectedSymbol. The constructor loads the definitions,
 * filters the recent names against the registry, builds the category list and wires the control
 * events. Search edits and category changes both call RefreshResults. RefreshResults runs the
 * static FilterDefinitions, wraps each result for display and reselects the current symbol if it
 * is still listed. Choose, double-tap and Clear all go through ConfirmSelection, which closes the
 * window only when RecordConfirmedSelection finds the name in the registry.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Telsaren.Compiler;
using Telsaren.Studio.Services;
using Telsaren.StdLib.Desktop;

namespace Telsaren.Studio.Views;

/// <summary>
/// Searchable picker for named Telsaren System symbols.
/// </summary>
public partial class SystemSymbolPickerDialog : Window
{
    /// <summary>
    /// Category labels that FilterDefinitions compares case-insensitively; the Recent entry is only
    /// offered when at least one recent name survives the registry check.
    /// </summary>
    internal const string AllCategory = "All Symbols";
    internal const string RecentCategory = "Recent";

    private IReadOnlyList<SystemSymbolDefinition> _definitions = [];
    private IReadOnlyList<string> _recentNames = [];
    private TextBox _searchBox = null!;
    private TextBlock _resultCountText = null!;
    private ListBox _categoryList = null!;
    private ListBox _symbolList = null!;
    private Button _chooseButton = null!;
    /// <summary>
    /// Name matched against list items on each refresh so the current symbol stays selected; "None"
    /// stands for a blank or missing value.
    /// </summary>
    private string _currentSymbol = "None";

    /// <summary>True if the user chose a symbol or cleared it.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>The chosen symbol name.</summary>
    public string? SelectedSymbol { get; private set; }

    /// <summary>
    /// Both public constructors read the recent names from saved preferences.
    /// </summary>
    public SystemSymbolPickerDialog()
        : this("None", PreferencesService.Load().RecentSystemSymbols)
    {
    }

    public SystemSymbolPickerDialog(string currentSymbol)
        : this(currentSymbol, PreferencesService.Load().RecentSystemSymbols)
    {
    }

    internal SystemSymbolPickerDialog(
        string currentSymbol,
        IReadOnlyList<string> recentNames)
    {
        InitializeComponent();
        // The registry holds known symbols only, so no unknown value appears in any category or search.
        _definitions = SystemSymbolRegistry.All.ToArray();
        // A null list counts as empty; names the registry does not know are dropped, and
        // case-insensitive duplicates keep their first occurrence and position, so ["A", "a", "B"]
        // becomes ["A", "B"] when A and B are both known.
        _recentNames = (recentNames ?? Array.Empty<string>())
            .Where(name => SystemSymbolRegistry.TryGetDefinition(name, out _))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        _currentSymbol = string.IsNullOrWhiteSpace(currentSymbol) ? "None" : currentSymbol;
        _searchBox = this.FindControl<TextBox>("SearchBox")!;
        _resultCountText = this.FindControl<TextBlock>("ResultCountText")!;
        _categoryList = this.FindControl<ListBox>("CategoryList")!;
        _symbolList = this.FindControl<ListBox>("SymbolList")!;
        _chooseButton = this.FindControl<Button>("ChooseButton")!;

        // "All" comes first, "Recent" second when present, then each distinct category in
        // case-insensitive alphabetical order.
        var categories = new List<string> { AllCategory };
        if (_recentNames.Count > 0)
            categories.Add(RecentCategory);
        categories.AddRange(_definitions
            .Select(definition => definition.Category)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase));
        _categoryList.ItemsSource = categories;
        // This runs before the SelectionChanged handler is attached, so it does not refresh the
        // results; the explicit RefreshResults at the end of the constructor fills the list.
        _categoryList.SelectedIndex = 0;

        _searchBox.TextChanged += (_, _) => RefreshResults();
        _searchBox.KeyDown += (_, eventArgs) =>
        {
            // Down arrow in the search box moves focus into a non-empty result list and selects
            // the first row if none is selected; marking it handled keeps the TextBox from also
            // processing the key.
            if (eventArgs.Key != Key.Down || _symbolList.ItemCount == 0)
                return;

            _symbolList.Focus();
            if (_symbolList.SelectedIndex < 0)
                _symbolList.SelectedIndex = 0;
            eventArgs.Handled = true;
        };
        _categoryList.SelectionChanged += (_, _) => RefreshResults();
        _symbolList.SelectionChanged += (_, _) =>
            _chooseButton.IsEnabled = _symbolList.SelectedItem is SystemSymbolPickerItem;
        _symbolList.DoubleTapped += (_, _) => ChooseSelected();
        _chooseButton.Click += (_, _) => ChooseSelected();
        this.FindControl<Button>("CancelButton")!.Click += (_, _) =>
        {
            Confirmed = false;
            Close();
        };
        this.FindControl<Button>("ClearButton")!.Click += (_, _) => ConfirmSelection("None");
        Opened += (_, _) =>
        {
            _searchBox.Focus();
            _searchBox.SelectAll();
            // Posted at Loaded priority so the scroll runs after the list has been laid out, when
            // ScrollIntoView can find the row.
            Dispatcher.UIThread.Post(ScrollCurrentSelectionIntoView, DispatcherPriority.Loaded);
        };
        RefreshResults();
    }

    private void ScrollCurrentSelectionIntoView()
    {
        if (_symbolList.SelectedItem is SystemSymbolPickerItem selectedItem)
            _symbolList.ScrollIntoView(selectedItem);
    }

    /// <summary>
    /// In Recent, results keep the recent-list order; every other category is sorted by
    /// DisplayName. Definition names must be unique ignoring case, because ToDictionary throws on a
    /// duplicate key.
    /// </summary>
    internal static IReadOnlyList<SystemSymbolDefinition> FilterDefinitions(
        IReadOnlyList<SystemSymbolDefinition> definitions,
        string? category,
        string? query,
        IReadOnlyList<string> recentNames)
    {
        IEnumerable<SystemSymbolDefinition> filtered;
        if (string.Equals(category, RecentCategory, StringComparison.OrdinalIgnoreCase))
        {
            var byName = definitions.ToDictionary(
                definition => definition.Name,
                StringComparer.OrdinalIgnoreCase);
            filtered = (recentNames ?? Array.Empty<string>())
                .Where(byName.ContainsKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(name => byName[name]);
        }
        else
        {
            filtered = definitions;
            if (!string.IsNullOrWhiteSpace(category)
                && !string.Equals(category, AllCategory, StringComparison.OrdinalIgnoreCase))
            {
                filtered = filtered.Where(definition => string.Equals(
                    definition.Category,
                    category,
                    StringComparison.OrdinalIgnoreCase));
            }

            filtered = filtered
                .OrderBy(definition => definition.DisplayName, StringComparer.OrdinalIgnoreCase);
        }

        // A null separator array splits on any whitespace, so "left  arrow" gives two terms, and a
        // definition matches only if its SearchText contains both, in any order and any case.
        var terms = (query ?? "").Split(
            (char[]?)null,
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length > 0)
        {
            filtered = filtered.Where(definition => terms.All(term =>
                definition.SearchText.Contains(
                    term,
                    StringComparison.OrdinalIgnoreCase)));
        }

        // Materialized so the lazy filter does not run again each time the result is enumerated.
        return filtered.ToArray();
    }

    private void RefreshResults()
    {
        // Protects against a call that arrives before the controls have been looked up.
        if (_symbolList is null)
            return;

        var selectedCategory = _categoryList.SelectedItem as string ?? AllCategory;
        var items = FilterDefinitions(
                _definitions,
                selectedCategory,
                _searchBox.Text,
                _recentNames)
            .Select(definition => new SystemSymbolPickerItem(definition))
            .ToArray();
        _symbolList.ItemsSource = items;
        _resultCountText.Text = items.Length == 1
            ? "1 symbol"
            : $"{items.Length} symbols";

        // FindIndex returns -1 when the current symbol has been filtered out, and setting -1
        // clears the selection, so Choose is disabled until the user picks a row.
        var currentIndex = Array.FindIndex(
            items,
            item => item.Name.Equals(_currentSymbol, StringComparison.OrdinalIgnoreCase));
        _symbolList.SelectedIndex = currentIndex;
        _chooseButton.IsEnabled = currentIndex >= 0;
        if (currentIndex >= 0)
            _symbolList.ScrollIntoView(items[currentIndex]);
    }

    private void ChooseSelected()
    {
        // A double-tap or click with no row selected does nothing.
        if (_symbolList.SelectedItem is not SystemSymbolPickerItem item)
            return;

        ConfirmSelection(item.Name);
    }

    internal void ConfirmSelection(string symbol)
    {
        // An unknown name leaves the dialog open with Confirmed unchanged.
        var recordedSymbol = RecordConfirmedSelection(symbol);
        if (recordedSymbol is null)
            return;

        Confirmed = true;
        SelectedSymbol = recordedSymbol;
        Close();
    }

    /// <summary>
    /// Returns the registry's own spelling of the name, so "abc" resolves to "Abc" if that is how
    /// the definition names it. The name is also saved as a recent symbol before it is returned.
    /// </summary>
    internal static string? RecordConfirmedSelection(string symbol)
    {
        if (!SystemSymbolRegistry.TryGetDefinition(symbol, out var definition)
            || definition is null)
        {
            return null;
        }

        PreferencesService.AddRecentSystemSymbol(definition.Name);
        return definition.Name;
    }

    /// <summary>
    /// Display wrapper for one definition, with its icon built at size 28 when the item is created.
    /// </summary>
    private sealed class SystemSymbolPickerItem
    {
        public SystemSymbolPickerItem(SystemSymbolDefinition definition)
        {
            Name = definition.Name;
            DisplayName = definition.DisplayName;
            Description = definition.Description;
            Icon = SystemSymbolCatalog.CreateIcon(
                definition.Value,
                28);
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string Description { get; }
        public Avalonia.Controls.Shapes.Path? Icon { get; }
    }

}
