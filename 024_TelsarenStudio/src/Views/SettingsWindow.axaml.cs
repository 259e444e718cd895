/*
 * Shows a settings window that edits one Preferences object in place. Each control handler writes
 * its value straight into that shared object, and PreferencesService.Save writes it out only when
 * Save is clicked. A category list and a search box decide which panel is visible.
 * ApplySearchFilter hides the categories that don't match the query and moves the selection when
 * needed. ApplyCategoryFilter shows the single matching panel and loads remote targets, external
 * agent state or license data when those panels open. A handler on the static
 * PreferencesService.Changed event refreshes the controls on the UI thread when that same
 * Preferences object changes elsewhere, and both Save and the Closing handler require
 * PersistAiConnectionEdit to succeed.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Telsaren.AppThemes;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.AI;
using Telsaren.Studio.Services.Licensing;
using Telsaren.Studio.Services.ExternalAgents;
using System.ComponentModel;

namespace Telsaren.Studio.Views;

public partial class SettingsWindow : Window
{
    private string? _editedAiConnectionId;
    private bool _savingAiPreferences;
    private int _aiDiscoveryGeneration;
    private Preferences _preferences;
    /// <summary>
    /// Returns the same object as _preferences, so handlers that write through this property change
    /// the instance that Save later stores.
    /// </summary>
    private Preferences Preferences => _preferences;
    /// <summary>
    /// A thin wrapper over ReferenceEquals. ApplySearchFilter uses it to check whether the list's
    /// selected item is exactly the item for the target category, not an equal-looking one.
    /// </summary>
    private static bool AreReferenceEqual(
        object? first,
        object? second)
    {
        return ReferenceEquals(first, second);
    }
    private readonly ILicenseService _licenseService;
    private readonly ILicenseManagementService _licenseManagementService;
    private readonly bool _ownsLicenseManagementService;
    private readonly StudioUpdateSession _updateSession;
    private readonly ExternalAgentPairingStore _externalAgentPairingStore;
    private readonly IWebBrowserDiscoveryService _webBrowserDiscoveryService;
    private readonly Func<Window, Task<string>>? _checkForUpdatesAsync;
    /// <summary>
    /// Kept in a field because the static PreferencesService.Changed event holds this delegate, and
    /// removing a handler from an event takes the same delegate instance.
    /// </summary>
    private readonly Action<Telsaren.Studio.Models.Preferences> _preferencesChangedHandler;
    private bool _suppressSave;
    /// <summary>
    /// Holds the cancellation source for the running validation, if any.
    /// </summary>
    private CancellationTokenSource? _validateCts;
    private readonly Func<Telsaren.Studio.Models.AiSettings, IModelListProvider> _modelListerFactory;
    private LicenseState? _lastLicenseState;
    private bool _isCheckingForUpdates;
    private bool _refreshingExternalAgentClients;
    private string? _oneTimeExternalAgentConfiguration;
    private ExternalAgentPairing? _oneTimeExternalAgentPairing;
    private DocumentationWindow? _externalAgentDocumentationWindow;
    private readonly ExternalAgentClientConfigurationGenerator _externalAgentConfigurationGenerator;
    private InstalledWebBrowser? _selectedWebBrowser;

    private const string ChooseOtherWebBrowserIdentifier = "choose-other";
    private const double ColourNameMinWidth = 210d;
    private const double ColourNameMaxWidth = 240d;
    private const double ColourNameWidthRatio = 0.4;

    private static Action<object>? _cachedCallback;

    // ── Parameterless ctor for XAML ──────────────────────────────────────────
    public SettingsWindow()
        : this(
            new Preferences(), AppearanceThemes.All, AppearanceThemes.DefaultTheme,
            StudioLicensing.CreateLicenseService())
    {
    }

    /// <summary>
    /// Each optional dependency falls back to a default when null. The update session tries the
    /// injected one first, then App.UpdateChecks, then a new session over a fresh
    /// UpdateCheckService.
    /// </summary>
    internal SettingsWindow(Preferences prefs, IReadOnlyList<AppTheme> themes, string activeThemeId, ILicenseService licenseService, ILicenseManagementService? licenseManagementService = null, Func<Telsaren.Studio.Models.AiSettings, IModelListProvider>? modelListerFactory = null, StudioUpdateSession? updateSession = null, Func<Window, Task<string>>? checkForUpdatesAsync = null, ExternalAgentPairingStore? externalAgentPairingStore = null, IWebBrowserDiscoveryService? webBrowserDiscoveryService = null)
    {
        _licenseService = licenseService;
        // True when this window builds its own management service.
        _ownsLicenseManagementService = licenseManagementService is null;
        // An injected service is used as given. Otherwise the Studio's own management service is
        // built.
        _licenseManagementService = licenseManagementService ?? StudioLicensing.CreateManagementService();
        _updateSession = updateSession ?? App.UpdateChecks ?? new StudioUpdateSession(new UpdateCheckService());
        _checkForUpdatesAsync = checkForUpdatesAsync;
        _externalAgentPairingStore = externalAgentPairingStore ?? new ExternalAgentPairingStore();
        _webBrowserDiscoveryService = webBrowserDiscoveryService ?? new WebBrowserDiscoveryService();
        // A null prefs throws here, before InitializeComponent runs, so no control is ever built
        // around a missing Preferences.
        _preferences = prefs ?? throw new ArgumentNullException(nameof(prefs));
        // The default lister factory asks ChatProviderFactory for a lister, and the null-forgiving
        // operator treats its result as non-null.
        _modelListerFactory = modelListerFactory ?? (settings => ChatProviderFactory.CreateModelLister(settings)!);
        _externalAgentConfigurationGenerator = new ExternalAgentClientConfigurationGenerator();
        // Must run before anything below touches named controls such as SearchBox or CategoryList,
        // because it creates them.
        InitializeComponent();
        _preferencesChangedHandler = changed =>
        {
            // Only changes to this window's own Preferences instance are acted on. Post queues
            // SyncFromPreferences on the UI thread, so the controls are touched there whatever
            // thread raised the event.
            if (ReferenceEquals(changed, _preferences))
                Dispatcher.UIThread.Post(() => SyncFromPreferences(changed));
        };
        PreferencesService.Changed += _preferencesChangedHandler;

        BuildThemeCombo(themes, activeThemeId);
        BuildThemeVariantCombo();
        BuildColourRows();
        SyncFromPreferences(prefs);
        WireAnalyserEventHandlers();
        new SettingsEventHandlers(this);
        WireConnectionEvents();

        // A blank or whitespace stored category opens General. Any other value goes through
        // NormalizeCategory before use.
        var selectedCategory = string.IsNullOrWhiteSpace(_preferences.SelectedSettingsCategory)
            ? SettingsSearch.GeneralCategory
            : SettingsSearch.NormalizeCategory(_preferences.SelectedSettingsCategory);
        // The saved query is restored before the filters run. ApplySearchFilter then runs after
        // the stored category is applied, so a restored query that hides that category can still
        // move the selection to a visible one.
        SearchBox.Text = _preferences.SettingsSearchText;
        ApplyCategoryFilter(selectedCategory);
        ApplySearchFilter();
        // This is subscribed after the text was set above, so restoring the saved query does not
        // run the filter a second time through this event.
        SearchBox.TextChanged += (_, _) => ApplySearchFilter();
        WebBrowserCombo.SelectionChanged += async (_, _) => await WebBrowserSelectionChangedAsync();
        CheckForUpdatesNowButton.Click += async (_, _) => await CheckForUpdatesNowAsync();
        LicenseActivateButton.Click += async (_, _) => await ActivateLicenseAsync();
        // Validate passes true to RefreshLicensePanelAsync, while opening the License category
        // passes false.
        LicenseValidateButton.Click += async (_, _) => await RefreshLicensePanelAsync(true);
        LicenseDeactivateButton.Click += async (_, _) => await DeactivateLicenseAsync();
        LicenseManageActivationsButton.Click += async (sender, e) => await OnManageLicenseActivationsClicked(sender, e);
        LicenseRepairButton.Click += async (_, _) => await RepairLicenseAsync();
        LicenseForgetButton.Click += async (_, _) => await ForgetLocalLicenseAsync();
        LicenseExportDiagnosticsButton.Click += async (_, _) => await ExportLicenseDiagnosticsAsync();
        // Buying is the only synchronous license action here; every other license button awaits
        // its async operation.
        LicenseBuyButton.Click += (_, _) => OpenCheckoutUrl();
    }

    // ── Category routing ────────────────────────────────────────────────────
    private void Category_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Ignores a selection that is null or not a ListBoxItem with a string Tag, such as the
        // moment the list is cleared.
        if (CategoryList.SelectedItem is not ListBoxItem { Tag: string category })
        {
            return;
        }

        ApplyCategoryFilter(category);
    }

    private void ApplyCategoryFilter(string category)
    {
        // The chosen category is written into the preferences, so it is stored on Save and reopens
        // next time.
        _preferences.SelectedSettingsCategory = category;

        // Each item's IsSelected and each panel's IsVisible comes from a string comparison with
        // its own constant. A known category therefore marks one item and shows one panel. A value
        // matching no constant deselects every item and hides every panel.
        CategoryAiAssistant.IsSelected = category == SettingsSearch.AiAssistantCategory;
        CategoryAnalyser.IsSelected = category == SettingsSearch.AnalyserCategory;
        CategoryAppearance.IsSelected = category == SettingsSearch.AppearanceCategory;
        CategoryDesigner.IsSelected = category == SettingsSearch.DesignerCategory;
        CategoryEditor.IsSelected = category == SettingsSearch.EditorCategory;
        CategoryExternalAgents.IsSelected = category == SettingsSearch.ExternalAgentsCategory;
        CategoryGeneral.IsSelected = category == SettingsSearch.GeneralCategory;
        CategoryGit.IsSelected = category == SettingsSearch.GitCategory;
        CategoryLicense.IsSelected = category == SettingsSearch.LicenseCategory;
        CategoryPrivacy.IsSelected = category == SettingsSearch.PrivacyCategory;
        CategoryRemoteTargets.IsSelected = category == SettingsSearch.RemoteTargetsCategory;
        CategoryWeb.IsSelected = category == SettingsSearch.WebCategory;

        AiAssistantPanel.IsVisible = category == SettingsSearch.AiAssistantCategory;
        AnalyserPanel.IsVisible = category == SettingsSearch.AnalyserCategory;
        AppearancePanel.IsVisible = category == SettingsSearch.AppearanceCategory;
        DesignerPanel.IsVisible = category == SettingsSearch.DesignerCategory;
        EditorPanel.IsVisible = category == SettingsSearch.EditorCategory;
        ExternalAgentsPanel.IsVisible = category == SettingsSearch.ExternalAgentsCategory;
        GeneralPanel.IsVisible = category == SettingsSearch.GeneralCategory;
        GitPanel.IsVisible = category == SettingsSearch.GitCategory;
        LicensePanel.IsVisible = category == SettingsSearch.LicenseCategory;
        PrivacyPanel.IsVisible = category == SettingsSearch.PrivacyCategory;
        RemoteTargetsPanel.IsVisible = category == SettingsSearch.RemoteTargetsCategory;
        WebPanel.IsVisible = category == SettingsSearch.WebCategory;

        // Every switch starts the newly shown panel at the top instead of keeping the previous
        // scroll offset.
        SettingsContentScrollViewer.ScrollToHome();

        // Only these three panels load data when shown. The license refresh is started without
        // being awaited, so the switch returns before the license data arrives.
        if (category == SettingsSearch.RemoteTargetsCategory)
            PopulateRemoteTargets();
        else if (category == SettingsSearch.ExternalAgentsCategory)
            RefreshExternalAgentOperationalState();
        else if (category == SettingsSearch.LicenseCategory)
            _ = RefreshLicensePanelAsync(false);
    }

    /// <summary>
    /// A hidden category item is also disabled, so it does not stay selectable or focusable while
    /// out of sight.
    /// </summary>
    private void SetCategoryItemVisible(ListBoxItem item, bool visible)
    {
        item.IsVisible = visible;
        item.IsEnabled = visible;
    }

    private void ApplySearchFilter()
    {
        // A null Text becomes empty and surrounding spaces are trimmed before the query is stored
        // and matched.
        var query = SearchBox.Text?.Trim() ?? string.Empty;
        _preferences.SettingsSearchText = query;

        var visibleCategories = SettingsSearch.GetVisibleCategories(query);
        var hasQuery = !string.IsNullOrWhiteSpace(query);

        SetCategoryItemVisible(CategoryAiAssistant, visibleCategories.Contains(SettingsSearch.AiAssistantCategory));
        SetCategoryItemVisible(CategoryAnalyser, visibleCategories.Contains(SettingsSearch.AnalyserCategory));
        SetCategoryItemVisible(CategoryAppearance, visibleCategories.Contains(SettingsSearch.AppearanceCategory));
        SetCategoryItemVisible(CategoryDesigner, visibleCategories.Contains(SettingsSearch.DesignerCategory));
        SetCategoryItemVisible(CategoryEditor, visibleCategories.Contains(SettingsSearch.EditorCategory));
        SetCategoryItemVisible(CategoryExternalAgents, visibleCategories.Contains(SettingsSearch.ExternalAgentsCategory));
        SetCategoryItemVisible(CategoryGeneral, visibleCategories.Contains(SettingsSearch.GeneralCategory));
        SetCategoryItemVisible(CategoryGit, visibleCategories.Contains(SettingsSearch.GitCategory));
        SetCategoryItemVisible(CategoryLicense, visibleCategories.Contains(SettingsSearch.LicenseCategory));
        SetCategoryItemVisible(CategoryPrivacy, visibleCategories.Contains(SettingsSearch.PrivacyCategory));
        SetCategoryItemVisible(CategoryRemoteTargets, visibleCategories.Contains(SettingsSearch.RemoteTargetsCategory));
        SetCategoryItemVisible(CategoryWeb, visibleCategories.Contains(SettingsSearch.WebCategory));

        // When nothing matches, the current selection and panel are left unchanged; only the
        // list's visibility changes below.
        if (visibleCategories.Count > 0)
        {
            // The current category comes from the selected item's Tag, normalized. With no tagged
            // selection it comes from the stored category, and failing that from General.
            var currentCategory = CategoryList.SelectedItem is ListBoxItem { Tag: string tag }
                ? SettingsSearch.NormalizeCategory(tag)
                : _preferences.SelectedSettingsCategory ?? SettingsSearch.GeneralCategory;

            // The selection moves only when there is a query and it hides the current category.
            // For example, with Editor selected and a query that matches only Git and Web, the
            // target is whichever of those GetPreferredCategory picks. Clearing the query keeps
            // Editor.
            var targetCategory = hasQuery && !visibleCategories.Contains(currentCategory)
                ? SettingsSearch.GetPreferredCategory(visibleCategories)
                : currentCategory;

            // If the target item is already selected, assigning it again would not change the
            // selection, so the panels are applied directly. Otherwise only the list selection
            // changes, and the panels follow through Category_Changed.
            if (AreReferenceEqual(CategoryList.SelectedItem, GetSelectedCategoryItem(targetCategory)))
            {
                ApplyCategoryFilter(targetCategory);
            }
            else
            {
                SelectCategoryItem(targetCategory);
            }
        }

        // With an empty query the list stays visible even if no category is reported. It hides
        // only when a real query matches nothing.
        CategoryList.IsVisible = !hasQuery || visibleCategories.Count > 0;
    }

    private void SelectCategoryItem(string category)
    {
        var item = GetSelectedCategoryItem(category);
        CategoryList.SelectedItem = item;
    }

    /// <summary>
    /// Maps a category string to its list item. Any unknown string maps to the General item, unlike
    /// ApplyCategoryFilter, which hides every panel for an unknown value.
    /// </summary>
    private ListBoxItem? GetSelectedCategoryItem(string category) => category switch
    {
        SettingsSearch.AiAssistantCategory => CategoryAiAssistant,
        SettingsSearch.AnalyserCategory => CategoryAnalyser,
        SettingsSearch.AppearanceCategory => CategoryAppearance,
        SettingsSearch.DesignerCategory => CategoryDesigner,
        SettingsSearch.EditorCategory => CategoryEditor,
        SettingsSearch.ExternalAgentsCategory => CategoryExternalAgents,
        SettingsSearch.GeneralCategory => CategoryGeneral,
        SettingsSearch.GitCategory => CategoryGit,
        SettingsSearch.LicenseCategory => CategoryLicense,
        SettingsSearch.PrivacyCategory => CategoryPrivacy,
        SettingsSearch.RemoteTargetsCategory => CategoryRemoteTargets,
        SettingsSearch.WebCategory => CategoryWeb,
        _ => CategoryGeneral
    };

    // ── General handlers ────────────────────────────────────────────────────
    private void ShowDebuggerControlsInPanelCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowDebuggerControlsInPanel = ShowDebuggerControlsInPanelCheck.IsChecked == true;
    }

    private void DefaultSolutionFileFormatCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Index 1 means the data format. Every other index, including -1 for no selection, saves
        // the Telsaren format.
        if (DefaultSolutionFileFormatCombo.SelectedIndex == 1)
            Preferences.DefaultSolutionFileFormat = "objosln";
        else
            Preferences.DefaultSolutionFileFormat = "telsaren";
    }

    /// <summary>
    /// The picker opens at the current directory when TryGetFolderFromPathAsync can resolve it. A
    /// cancelled picker returns no folders and leaves both the text box and the preference
    /// unchanged.
    /// </summary>
    private async void ChooseNewSolutionDirectory_Clicked(object? sender, RoutedEventArgs e)
    {
        var initial = await this.StorageProvider.TryGetFolderFromPathAsync(Preferences.NewSolutionDirectory);
        var folders = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Choose the default locations for new solutions",
            SuggestedStartLocation = initial
        });
        if (folders.Count > 0)
        {
            // Path is a URI, and LocalPath turns it into a plain file-system path for display and
            // storage.
            NewSolutionDirectoryBox.Text = folders[0].Path.LocalPath;
            Preferences.NewSolutionDirectory = folders[0].Path.LocalPath;
        }
    }

    private void ResetNewSolutionDirectory_Clicked(object? sender, RoutedEventArgs e)
    {
        // The stored empty value means the default Projects location (SolutionDirectoryService).
        var defaultPath = string.Empty;
        NewSolutionDirectoryBox.Text = defaultPath;
        Preferences.NewSolutionDirectory = defaultPath;
    }

    private async void ChooseExamplesCopyDirectory_Clicked(object? sender, RoutedEventArgs e)
    {
        // Works like the new-solution picker: it starts at the current value, and a cancel changes
        // nothing.
        var initial = await this.StorageProvider.TryGetFolderFromPathAsync(Preferences.ExamplesCopyDirectory);
        var folders = await this.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            AllowMultiple = false,
            Title = "Choose a location for copied examples",
            SuggestedStartLocation = initial
        });
        if (folders.Count > 0)
        {
            ExamplesCopyDirectoryBox.Text = folders[0].Path.LocalPath;
            Preferences.ExamplesCopyDirectory = folders[0].Path.LocalPath;
        }
    }

    private void ResetExamplesCopyDirectory_Clicked(object? sender, RoutedEventArgs e)
    {
        // Unlike the new-solution reset, this stores the concrete default directory path rather
        // than an empty value.
        var defaultPath = ExampleCatalogService.GetDefaultUserExamplesDirectory();
        ExamplesCopyDirectoryBox.Text = defaultPath;
        Preferences.ExamplesCopyDirectory = defaultPath;
    }

    private void ShowOperatingSystemMessagesCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowOperatingSystemMessages = ShowOperatingSystemMessagesCheck.IsChecked == true;
    }

    private void FontFamilyCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // A tagged item gives its family name directly. Otherwise the item's display text goes to
        // FirstAvailableFontFamily, and a blank result leaves the stored family as it was.
        if (FontFamilyCombo.SelectedItem is ComboBoxItem { Tag: string family } && !string.IsNullOrWhiteSpace(family))
        {
            Preferences.EditorFontFamily = family;
            return;
        }

        var selectedText = GetDropDownText(FontFamilyCombo.SelectedItem);
        var first = ClassicEditorFormatting.FirstAvailableFontFamily(selectedText);
        if (!string.IsNullOrWhiteSpace(first))
            Preferences.EditorFontFamily = first;
    }

    private void ResetSourceFonts_Clicked(object? sender, RoutedEventArgs e)
    {
        // A freshly constructed Preferences supplies the default family and size, so the defaults
        // live only in the Preferences class.
        Preferences.EditorFontFamily = new Preferences().EditorFontFamily;
        Preferences.EditorFontSize = new Preferences().EditorFontSize;
    }

    private void FontSizeUpDown_Changed(object? sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box gives a null NewValue, which falls back to the default size. Every value
        // is then passed through ClampFontSize before it is stored.
        Preferences.EditorFontSize = ClassicEditorFormatting.ClampFontSize(
            Convert.ToDouble(e.NewValue ?? (decimal)new Preferences().EditorFontSize));
    }

    private void ConsoleFontFamilyCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Same selection rules as the editor font combo, applied to the console font.
        if (ConsoleFontFamilyCombo.SelectedItem is ComboBoxItem { Tag: string family } && !string.IsNullOrWhiteSpace(family))
        {
            Preferences.ConsoleFontFamily = family;
            return;
        }

        var selectedText = GetDropDownText(ConsoleFontFamilyCombo.SelectedItem);
        var first = ClassicEditorFormatting.FirstAvailableFontFamily(selectedText);
        if (!string.IsNullOrWhiteSpace(first))
            Preferences.ConsoleFontFamily = first;
    }

    private void ResetConsoleFonts_Clicked(object? sender, RoutedEventArgs e)
    {
        Preferences.ConsoleFontFamily = new Preferences().ConsoleFontFamily;
        Preferences.ConsoleFontSize = new Preferences().ConsoleFontSize;
    }

    private void ConsoleFontSizeUpDown_Changed(object? sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        // Same null fallback and clamping as the editor size, using the console default.
        Preferences.ConsoleFontSize = ClassicEditorFormatting.ClampFontSize(
            Convert.ToDouble(e.NewValue ?? (decimal)new Preferences().ConsoleFontSize));
    }

    private void KeywordCasingCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Only a tag that parses as a KeywordCasing is stored, and it is stored in the enum's
        // ToString form. An untagged or unparsable selection leaves the mode unchanged.
        if (KeywordCasingCombo.SelectedItem is ComboBoxItem { Tag: string tag }
            && Enum.TryParse<KeywordCasing>(tag, out var casing))
        {
            Preferences.KeywordCasingMode = casing.ToString();
        }
    }

    private void AutomaticRefactoringCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.AutomaticRefactoring = AutomaticRefactoringCheck.IsChecked == true;
    }

    private void AutoFormatCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.AutoFormat = AutoFormatCheck.IsChecked == true;
    }

    private void ExpandMethodMetadataCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ExpandMethodMetadata = ExpandMethodMetadataCheck.IsChecked == true;
    }

    private void BoldImplementedMemberNamesCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.BoldImplementedMemberNames = BoldImplementedMemberNamesCheck.IsChecked == true;
    }

    private void ShowGutterTooltipsCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowGutterTooltips = ShowGutterTooltipsCheck.IsChecked == true;
    }

    private void ShowHoverInfoCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowHoverInfo = ShowHoverInfoCheck.IsChecked == true;
    }

    private void ShowHoverDescriptionsCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowHoverDescriptions = ShowHoverDescriptionsCheck.IsChecked == true;
    }

    private void ShowParameterHintDescriptionsCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowParameterHintDescriptions = ShowParameterHintDescriptionsCheck.IsChecked == true;
    }

    private void LiveErrorCheckingCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.LiveErrorChecking = LiveErrorCheckingCheck.IsChecked == true;
    }

    private void AutocompleteInCommentsCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.AutocompleteInComments = AutocompleteInCommentsCheck.IsChecked == true;
    }

    private void AutoInsertMethodCompletionParenthesesCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.AutoInsertMethodCompletionParentheses = AutoInsertMethodCompletionParenthesesCheck.IsChecked == true;
    }

    private void ShowLineNumbersCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowLineNumbers = ShowLineNumbersCheck.IsChecked == true;
    }

    private void ShowInvisibleCharactersCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowInvisibleCharacters = ShowInvisibleCharactersCheck.IsChecked == true;
    }

    private void HighlightCurrentLineCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.HighlightCurrentLine = HighlightCurrentLineCheck.IsChecked == true;
    }

    private void HighlightMatchingParenthesesCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.HighlightMatchingParentheses = HighlightMatchingParenthesesCheck.IsChecked == true;
    }

    private void ClickableLinksCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ClickableLinks = ClickableLinksCheck.IsChecked == true;
    }

    private void ShowWrapGuideCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowWrapGuide = ShowWrapGuideCheck.IsChecked == true;
    }

    private void WrapGuideColumnUpDown_Changed(object? sender, Avalonia.Controls.NumericUpDownValueChangedEventArgs e)
    {
        // A cleared box stores 80. Casting the decimal to int drops any fraction, so 80.7 is
        // stored as 80.
        Preferences.WrapGuideColumn = (int?)e.NewValue ?? 80;
    }

    private void EnableCodeFoldingCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.EnableCodeFolding = EnableCodeFoldingCheck.IsChecked == true;
    }

    private void ShowDesignerControlTooltipsCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowDesignerControlTooltips = ShowDesignerControlTooltipsCheck.IsChecked == true;
    }

    private void SnapLinesEnabledCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.SnapLinesEnabled = SnapLinesEnabledCheck.IsChecked == true;
    }

    private void ShowStartupSplashCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowStartupSplash = ShowStartupSplashCheck.IsChecked == true;
    }

    private void RevealBuildCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.RevealBuildInExplorer = RevealBuildCheck.IsChecked == true;
    }

    private void RestoreProjectWorkspaceCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.RestoreProjectWorkspaceOnOpen = RestoreProjectWorkspaceCheck.IsChecked == true;
    }

    private void ShowGitIndicatorsInSolutionNavigatorCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowGitIndicatorsInSolutionNavigator = ShowGitIndicatorsInSolutionNavigatorCheck.IsChecked == true;
    }

    private void ShowGitIndicatorsInEditorGuttersCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.ShowGitIndicatorsInEditorGutters = ShowGitIndicatorsInEditorGuttersCheck.IsChecked == true;
    }

    private void SendAnonymousUsageAnalyticsCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.SendAnonymousUsageAnalytics = SendAnonymousUsageAnalyticsCheck.IsChecked == true;
    }

    private void CheckForUpdatesAutomaticallyCheck_Changed(object? sender, RoutedEventArgs e)
    {
        Preferences.CheckForUpdatesAutomatically = CheckForUpdatesAutomaticallyCheck.IsChecked == true;
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // When the AI connection edit cannot be persisted, nothing is saved and the window stays
        // open.
        if (!PersistAiConnectionEdit())
        {
            return;
        }

        // The preferences are saved before the window closes.
        PreferencesService.Save(_preferences);
        // Closing raises the Closing handler, which calls PersistAiConnectionEdit a second time.
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        // Cancel does not call PreferencesService.Save. The change handlers have already written
        // their values into the shared Preferences object, though.
        Close();
    }

    private void SettingsWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Cancels any close, from a button or elsewhere, while the AI connection edit cannot be
        // persisted.
        if (!PersistAiConnectionEdit())
        {
            e.Cancel = true;
        }
    }
}
