/*
 * Edits one theme of a project: it exposes the stored definition and rebuilds a list of per-value
 * editors for whichever light/dark side, category, part, variant and state is currently selected.
 * Edits made in those editors stay as drafts, keyed by the address they were made at, so switching
 * the selection keeps them. FlushEdits folds every draft into the definition in one pass, and
 * SetValue writes a single value at once. Both paths end in Commit, which runs the serializer as a
 * check and then hands the new record to the owning window model. Selection changes rebuild the
 * editors and raise PreviewChanged.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;

namespace Telsaren.Studio.ViewModels;

public sealed partial class ThemeEditorViewModel : ObservableObject
{
    private readonly MainWindowViewModel _owner;
    /// <summary>
    /// Compared by reference in Refresh, so any new definition instance placed in the project
    /// counts as a change, even if its contents are equal.
    /// </summary>
    private AppThemeDefinition? _renderedDefinition;
    /// <summary>
    /// Null means there is no pending rename.
    /// </summary>
    private string? _draftName;
    /// <summary>
    /// The address the current Values were built for. CaptureDrafts keys drafts by this rather than
    /// by the live selection, because the change handlers run after the selection has already
    /// moved.
    /// </summary>
    private (bool dark, string category, string part, string variant, ThemeControlState state) _valuesAddress;
    /// <summary>
    /// Keeping the whole address in the key lets one property hold separate drafts under different
    /// selections, for example Light and Dark.
    /// </summary>
    private readonly Dictionary<(
        (bool dark, string category, string part, string variant, ThemeControlState state) address,
        string property),
        string> _drafts = [];

    /// <summary>
    /// "Foundations" comes first, followed by each catalog family id.
    /// </summary>
    private static readonly string[] AllCategories = ["Foundations", .. ThemeCatalog.Families.Select(x => x.Id)];

    internal ThemeEditorViewModel(MainWindowViewModel owner, TelsarenProject project, string id)
    {
        _owner = owner;
        Project = project;
        ThemeId = id;
        Refresh();
    }

    public TelsarenProject Project { get; }
    public string ThemeId { get; }
    /// <summary>
    /// Single throws if the id is missing or duplicated, so Refresh checks for the id with Any
    /// first.
    /// </summary>
    public AppThemeDefinition Definition => Project.Themes.Single(x => x.Id == ThemeId);
    public string TabHeader => $"{Definition.Name} · Theme";
    public string TabToolTip => $"{Project.Name} / Themes / {Definition.Name}";
    public string Name => Definition.Name;
    public string BaseDesignSystem => Definition.BaseDesignSystem;
    public bool IsDefault => Project.Metadata.DesktopAppearance.DefaultThemeId == ThemeId;
    /// <summary>
    /// Sorted by name ignoring case; the id breaks ties between equal names.
    /// </summary>
    public IReadOnlyList<ThemeOption> ProjectThemes => [.. Project.Themes.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Id, StringComparer.Ordinal).Select(x => new ThemeOption(x.Id, x.Name))];

    internal void SelectProjectTheme(string id) => _owner.OpenApplicationTheme(Project, id);

    /// <summary>
    /// A trimmed search matches either the display name or the raw id, so "lists" finds
    /// "ListsAndTrees".
    /// </summary>
    public IReadOnlyList<string> Categories => [.. AllCategories.Where(x => string.IsNullOrWhiteSpace(CategorySearch) || FamilyName(x).Contains(CategorySearch.Trim(), StringComparison.OrdinalIgnoreCase) || x.Contains(CategorySearch.Trim(), StringComparison.OrdinalIgnoreCase))];
    public static string FamilyName(string family) => family switch { "TextEntry" => "Text entry", "ListsAndTrees" => "Lists and trees", "ContainersAndTabs" => "Containers and tabs", "MenusAndToolbars" => "Menus and toolbars", "ProgressAndDisplay" => "Progress and display", "CustomControls" => "Custom controls", _ => family };
    /// <summary>
    /// Only Buttons offers visual variants beyond "Default".
    /// </summary>
    public IReadOnlyList<string> Variants => Category == "Buttons" ? ["Default", "Filled", "Outlined", "Plain"] : ["Default"];
    /// <summary>
    /// Empty for Foundations or for any id the catalog does not list.
    /// </summary>
    public IReadOnlyList<string> Parts => ThemeCatalog.Families.FirstOrDefault(x => x.Id == Category)?.Parts ?? [];
    public bool IsRecipe => Category != "Foundations";
    public ObservableCollection<ThemeValueEditorViewModel> Values { get; } = [];
    public IReadOnlyList<ThemeControlState> States { get; } = Enum.GetValues<ThemeControlState>();

    [ObservableProperty] private ThemePreviewMode _previewMode;
    [ObservableProperty] private string? _selectedPreviewSample;
    [ObservableProperty] private string _category = "Foundations";
    [ObservableProperty] private string _part = "Surface";
    [ObservableProperty] private string _visualVariant = "Default";
    [ObservableProperty] private ThemeControlState _state;
    [ObservableProperty] private bool _dark;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private string _categorySearch = string.Empty;
    [ObservableProperty] private string _message = string.Empty;
    /// <summary>
    /// Raised when the rendered definition or the selection changes, but not on search.
    /// </summary>
    public event Action? PreviewChanged;

    internal bool Refresh()
    {
        // Returns false once the theme is gone, so the caller can react.
        if (!Project.Themes.Any(x => x.Id == ThemeId)) return false;
        OnPropertyChanged(nameof(Name)); OnPropertyChanged(nameof(BaseDesignSystem)); OnPropertyChanged(nameof(TabHeader)); OnPropertyChanged(nameof(TabToolTip)); OnPropertyChanged(nameof(IsDefault)); OnPropertyChanged(nameof(ProjectThemes));
        var current = Definition;
        if (!ReferenceEquals(current, _renderedDefinition))
        {
            _renderedDefinition = current;
            // While drafts are pending, the existing editors are kept rather than rebuilt against
            // the new definition.
            if (!HasPendingDrafts) RefreshValues();
            PreviewChanged?.Invoke();
        }
        return true;
    }

    public string EditingName => _draftName ?? Name;
    /// <summary>
    /// Also counts editors holding a draft that has not yet been captured into the dictionary.
    /// </summary>
    public bool HasPendingDrafts => _draftName is not null || _drafts.Count > 0 || Values.Any(x => x.HasDraft);
    /// <summary>
    /// Typing the committed name back clears the rename draft.
    /// </summary>
    internal void EditName(string name) { _draftName = name == Name ? null : name; DraftChanged(); }
    private void DraftChanged() { CaptureDrafts(); OnPropertyChanged(nameof(HasPendingDrafts)); _owner.NotifyApplicationThemeDraftChanged(); }
    internal bool FlushEdits()
    {
        CaptureDrafts();
        if (!HasPendingDrafts) return true;
        if (!CanEdit) { Message = "This solution is read-only."; return false; }
        var definition = Definition;
        if (_draftName is not null) definition = definition with { Name = _draftName.Trim() };
        // Drafts from every address are applied to one copy of the definition, so nothing is
        // committed unless all of them validate.
        foreach (var ((address, id), value) in _drafts)
        {
            var descriptor = (address.category == "Foundations" ? ThemeCatalog.Foundations : ThemeCatalog.RecipeValues).Single(x => x.Id == id);
            // On the first invalid value, the visible drafted editors are asked to show their
            // validation and the message names the side and category. The method then returns
            // without committing anything.
            if (!ThemeCatalog.IsValidValue(descriptor, value)) { foreach (var item in Values.Where(x => x.HasDraft)) { item.ValidateDraft(); } Message = $"Invalid {descriptor.DisplayName.ToLowerInvariant()} in {(address.dark ? "Dark" : "Light")} / {address.category}. {ThemeCatalog.ValueHint(descriptor)}"; return false; }
            definition = WithValue(definition, address, id, value);
        }
        // Serialization here only tests the folded definition; any I/O or data error becomes the
        // message.
        try { ThemeCompiler.Serialize(definition); } catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException) { Message = ex.Message; return false; }
        if (!Commit(definition)) return false;
        // Drafts are cleared only after a successful commit. DraftChanged then re-captures an
        // empty state and notifies the owner.
        _draftName = null; _drafts.Clear(); foreach (var item in Values) item.AcceptDraft();
        RefreshValues(); DraftChanged(); return true;
    }
    public bool CanEdit => !_owner.IsSolutionReadOnly;
    /// <summary>
    /// The returned handle comes from the owner; disposing it presumably ends the gesture.
    /// </summary>
    internal IDisposable BeginColourGesture() => _owner.BeginApplicationThemeGesture();

    private void CaptureDrafts()
    {
        foreach (var value in Values)
        {
            var key = (_valuesAddress, value.Descriptor.Id);
            // An editor without a draft removes any stored entry for its key, so a reverted edit
            // is forgotten. Editors hidden by Search are not touched, so their drafts survive.
            if (value.HasDraft) _drafts[key] = value.Value; else _drafts.Remove(key);
        }
    }

    private void RefreshValues()
    {
        // Capture must run before Clear, or edits in the outgoing editors would be lost.
        CaptureDrafts();
        Values.Clear();
        var variant = Definition.Variant(Dark);
        var compiled = ThemeCompiler.Compile(Definition).Variant(Dark);
        var recipe = variant.Recipes.FirstOrDefault(MatchesRecipe);
        // Snapshot of the selection; the setter closure below uses it, so a later write goes to
        // where the editor was built.
        var address = (Dark, Category, Part, VisualVariant, State);
        _valuesAddress = address;
        foreach (var descriptor in (IsRecipe ? ThemeCatalog.ValuesForPart(Category, Part) : ThemeCatalog.Foundations).Where(x => string.IsNullOrWhiteSpace(Search) || x.DisplayName.Contains(Search, StringComparison.OrdinalIgnoreCase)))
        {
            // The explicit value is null when the theme sets nothing itself; the effective value
            // comes from the compiled theme, which fills in the rest.
            var explicitValue = IsRecipe ? recipe?.Values.GetValueOrDefault(descriptor.Id) : variant.Foundations.GetValueOrDefault(descriptor.Id);
            var effective = IsRecipe ? compiled.Resolve(Category, Part, State, descriptor.Id, VisualVariant) : compiled.Foundations[descriptor.Id];
            var item = new ThemeValueEditorViewModel(descriptor, explicitValue, effective, value => SetValueAt(address, descriptor.Id, value), DraftChanged);
            // Re-applies a draft remembered from an earlier visit to this same address.
            if (_drafts.TryGetValue((address, descriptor.Id), out var draft)) item.RestoreDraft(draft);
            Values.Add(item);
        }
    }
    private bool MatchesRecipe(AppThemeRecipe r) => r.Family == Category && r.Part == Part && r.Variant == VisualVariant && r.State == State;
    public bool SetValue(string property, string? value) => SetValueAt((Dark, Category, Part, VisualVariant, State), property, value);
    private bool SetValueAt((bool dark, string category, string part, string variant, ThemeControlState state) address, string property, string? value)
    {
        // FirstOrDefault avoids the throw that Definition would give when the theme has been
        // removed.
        var definition = Project.Themes.FirstOrDefault(x => x.Id == ThemeId);
        if (definition is null) return false;
        // The committed value supersedes any draft for the same key.
        CaptureDrafts(); _drafts.Remove((address, property));
        var updated = WithValue(definition, address, property, value);
        var saved = Commit(updated);
        if (saved) RefreshValues();
        return saved;
    }
    private static AppThemeDefinition WithValue(AppThemeDefinition definition, (bool dark, string category, string part, string variant, ThemeControlState state) address, string property, string? value)
    {
        var variant = definition.Variant(address.dark);
        if (address.category == "Foundations")
        {
            // A null value removes the key instead of storing an empty entry.
            variant = variant with { Foundations = value is null ? variant.Foundations.Remove(property) : variant.Foundations.SetItem(property, value) };
        }
        else
        {
            bool Matches(AppThemeRecipe r) => r.Family == address.category && r.Part == address.part && r.Variant == address.variant && r.State == address.state;
            // When no recipe matches the address, a new empty one is created for it.
            var recipe = variant.Recipes.FirstOrDefault(Matches) ?? new AppThemeRecipe { Family = address.category, Part = address.part, Variant = address.variant, State = address.state };
            var values = value is null ? recipe.Values.Remove(property) : recipe.Values.SetItem(property, value);
            var others = variant.Recipes.Where(x => !Matches(x));
            // A recipe whose last value is removed is dropped entirely. Otherwise the updated
            // recipe is moved to the end of the list.
            variant = variant with { Recipes = values.IsEmpty ? others.ToImmutableArray() : others.Append(recipe with { Values = values }).ToImmutableArray() };
        }
        return definition.WithVariant(address.dark, variant);
    }
    public bool Rename(string name) => Commit(Definition with { Name = name.Trim() });
    public bool ChangeBase(string id) => Commit(Definition with { BaseDesignSystem = id });
    public void ResetVariant()
    {
        CaptureDrafts();
        // Drops drafts for the current side in every category, not just the visible one.
        foreach (var key in _drafts.Keys.Where(x => x.address.dark == Dark).ToArray()) _drafts.Remove(key);
        foreach (var value in Values) value.AcceptDraft();
        // The side is replaced with an empty variant definition; the editors are rebuilt whether
        // or not the commit succeeds.
        var ignored = Commit(Definition.WithVariant(Dark, new AppThemeVariantDefinition()));
        RefreshValues(); DraftChanged();
    }
    public void Duplicate()
    {
        // Pending edits must save first; if they cannot, the theme is not duplicated.
        if (!FlushEdits()) return;
        _owner.DuplicateApplicationTheme(Project, ThemeId);
    }
    public void Delete() => _owner.DeleteApplicationTheme(Project, ThemeId);
    public void SetAsDefault()
    {
        if (!FlushEdits()) return;
        _owner.SetDefaultApplicationTheme(Project, ThemeId);
    }
    internal bool Import(AppThemeDefinition definition) => _owner.AddApplicationTheme(Project, definition.Duplicate(definition.Name));

    /// <summary>
    /// Shared by every write path. It refuses read-only solutions, uses Serialize as a check that
    /// turns I/O or data errors into the message, and otherwise shows the owner's status text when
    /// replacement fails.
    /// </summary>
    private bool Commit(AppThemeDefinition definition)
    {
        if (!CanEdit) { Message = "This solution is read-only."; return false; }
        try
        {
            ThemeCompiler.Serialize(definition);
            if (_owner.ReplaceApplicationTheme(Project, ThemeId, definition)) { Message = ""; return true; }
            Message = _owner.StatusText; return false;
        }
        catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException) { Message = ex.Message; return false; }
    }

    public sealed record ThemeOption(string Id, string Name)
    {
        /// <summary>
        /// Lets list controls show the theme name.
        /// </summary>
        public override string ToString() => Name;
    }

    partial void OnCategoryChanged(string value)
    {
        OnPropertyChanged(nameof(Parts)); OnPropertyChanged(nameof(IsRecipe)); OnPropertyChanged(nameof(Variants));
        // Switching from Buttons with "Filled" to another category falls back to "Default".
        // Foundations has no parts, so Part becomes "Surface".
        if (!Variants.Contains(VisualVariant)) VisualVariant = "Default";
        if (!Parts.Contains(Part)) Part = Parts.FirstOrDefault() ?? "Surface";
        // Each assignment above can trigger its own rebuild. Drafts survive those intermediate
        // rebuilds because each one captures and restores by address.
        State = ThemeControlState.Default; RefreshValues(); PreviewChanged?.Invoke();
    }
    partial void OnPartChanged(string value) { RefreshValues(); PreviewChanged?.Invoke(); }
    partial void OnVisualVariantChanged(string value) { RefreshValues(); PreviewChanged?.Invoke(); }
    partial void OnStateChanged(ThemeControlState value) { RefreshValues(); PreviewChanged?.Invoke(); }
    partial void OnDarkChanged(bool value) { RefreshValues(); PreviewChanged?.Invoke(); }
    /// <summary>
    /// Search only filters the editors, so the preview is not notified.
    /// </summary>
    partial void OnSearchChanged(string value) => RefreshValues();
    /// <summary>
    /// Only the category list depends on this filter.
    /// </summary>
    partial void OnCategorySearchChanged(string value) => OnPropertyChanged(nameof(Categories));
}
