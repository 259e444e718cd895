/*
 * Code-behind for the project settings window, binding a ProjectSettingsViewModel and holding a
 * snapshot of its settings alongside a caller-supplied callback that takes two snapshots. The full
 * constructor picks which section list items are visible for mobile or ordinary projects, chooses
 * the opening section, wires buttons to view-model methods and subscribes to view-model property
 * changes. Apply, OK and the theme-designer button all go through ApplyCurrentState; OK and the
 * theme designer close the window only when it returns true. Row-removal handlers take their row
 * view model from the clicked button's Tag, and the import handler reports failures through the
 * view model's validation message.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Avalonia.Threading;
using AvaloniaColor = Avalonia.Media.Color;
using Telsaren.Studio.Models;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

public partial class ProjectSettingsWindow : Window
{
    /// <summary>
    /// Stays null when only the parameterless constructor runs, which is why every handler below
    /// checks it before use.
    /// </summary>
    private ProjectSettingsViewModel? _viewModel;
    /// <summary>
    /// Starts as an empty-metadata snapshot so the field is never null; the full constructor
    /// replaces it with a clone of the view model's snapshot.
    /// </summary>
    private ProjectSettingsSnapshot _lastAppliedSnapshot = new(new ProjectMetadata(), null, null, null, null, null, null, null);
    private Action<ProjectSettingsSnapshot, ProjectSettingsSnapshot>? _applyChanges;

    /// <summary>
    /// Awaited only after this window has closed, and only if a caller has set it.
    /// </summary>
    internal Func<Task>? OpenThemeDesignerRequested { get; set; }

    public ProjectSettingsWindow()
    {
        InitializeComponent();
        ApplyItemTemplates();
    }

    public ProjectSettingsWindow(
        ProjectSettingsViewModel viewModel,
        Action<ProjectSettingsSnapshot, ProjectSettingsSnapshot> applyChanges,
        ProjectSettingsSection initialSection = ProjectSettingsSection.General,
        string? initialBuiltInTextGroup = null)
        : this()
    {
        _viewModel = viewModel;
        // Taken through DeepClone before any edits happen, so it records the state the window
        // opened with.
        _lastAppliedSnapshot = viewModel.CreateSnapshot().DeepClone();
        _applyChanges = applyChanges;
        DataContext = _viewModel;
        var sectionList = this.FindControl<ListBox>("SectionList")!;
        // Hide the sections that don't apply to this project type. For a mobile project the
        // desktop-only pages are hidden; for ordinary projects the phone-only ones are hidden.
        for (var i = 2; i < sectionList.Items.Count; i++)
            ((ListBoxItem)sectionList.Items[i]!).IsVisible = _viewModel.IsMobileProject ? i >= 7 : i < 7;
        // Mobile and MobilePrivacy pages are shown only for mobile projects, so a request for them
        // needs its own handling below.
        var landsOnOtherPlatform = initialSection is ProjectSettingsSection.Mobile or ProjectSettingsSection.MobilePrivacy;
        // The enum value is used directly as the list index, so the enum order must match the item
        // order. A mobile project keeps General, Localisation or a mobile section and falls back
        // to index 0 otherwise; an ordinary project asking for MobilePrivacy opens General
        // instead.
        sectionList.SelectedIndex = _viewModel.IsMobileProject
            ? (initialSection is ProjectSettingsSection.General or ProjectSettingsSection.Localisation || landsOnOtherPlatform ? (int)initialSection : 0)
            : (landsOnOtherPlatform ? (int)ProjectSettingsSection.General : (int)initialSection);
        // Hooked up after SelectedIndex is set, so the opening selection is shown by the explicit
        // call that follows rather than by this handler.
        sectionList.SelectionChanged += (_, _) => UpdateVisibleSection(sectionList.SelectedIndex);
        UpdateVisibleSection(sectionList.SelectedIndex);
        SyncWebAppearanceView();
        SyncWebHostingView();
        // Subscribed only after the initial web view sync has run.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        this.FindControl<Button>("ChooseMacDmgBackgroundButton")!.Click += (_, _) => ChooseMacDmgBackground();
        this.FindControl<Button>("ClearMacDmgBackgroundButton")!.Click += (_, _) =>
        {
            // An empty path with null data clears the background.
            _viewModel.SetMacDmgBackground("", null);
        };
        this.FindControl<Button>("AddLocaleButton")!.Click += (_, _) => _viewModel.AddLocale();
        this.FindControl<Button>("AddLocalisationLocaleButton")!.Click += (_, _) => _viewModel.AddLocalisationLocale();
        this.FindControl<Button>("AddLocalisationKeyButton")!.Click += (_, _) => _viewModel.AddLocalisationKey();
        this.FindControl<Button>("ImportLocalisationJsonButton")!.Click += OnImportLocalisationJsonClick;
        this.FindControl<Button>("ExportLocalisationJsonButton")!.Click += OnExportLocalisationJsonClick;
        this.FindControl<Button>("AddFileAssociationButton")!.Click += (_, _) => _viewModel.AddFileAssociation();
        this.FindControl<Button>("AddUrlSchemeButton")!.Click += (_, _) => _viewModel.AddUrlScheme();
        this.FindControl<Button>("OpenThemeDesignerButton")!.Click += async (_, _) =>
        {
            // If applying fails, the window stays open and the theme designer is not requested.
            if (!ApplyCurrentState())
            {
                return;
            }
            // The window closes before the designer callback is awaited, so the designer never
            // opens on top of the settings window.
            Close();
            if (OpenThemeDesignerRequested is not null)
            {
                await OpenThemeDesignerRequested();
            }
        };

        // Apply leaves the window open whatever ApplyCurrentState returns.
        this.FindControl<Button>("ApplyButton")!.Click += (_, _) => ApplyCurrentState();
        // Closes without calling ApplyCurrentState.
        this.FindControl<Button>("CancelButton")!.Click += (_, _) => Close();
        this.FindControl<Button>("OkButton")!.Click += (_, _) =>
        {
            if (ApplyCurrentState())
            {
                Close();
            }
        };
        if (initialBuiltInTextGroup is not null)
        {
            FocusBuiltInTextGroup(initialBuiltInTextGroup);
        }
    }

    /// <summary>
    /// Selects the Localisation section and expands the built-in text expander. The search is
    /// queued at Loaded priority so the expanded content has been laid out first; the first
    /// TextBlock whose text matches the heading exactly, case included, is scrolled into view, and
    /// nothing happens when none matches.
    /// </summary>
    private void FocusBuiltInTextGroup(string heading)
    {
        ShowSettingsSection(ProjectSettingsSection.Localisation);
        var expander = this.FindControl<Expander>("BuiltInTextExpander");
        if (expander is null)
        {
            return;
        }

        expander.IsExpanded = true;
        _ = Dispatcher.UIThread.InvokeAsync(() =>
        {
            var target = expander.GetVisualDescendants()
                .OfType<TextBlock>()
                .FirstOrDefault(text => string.Equals(text.Text, heading, StringComparison.Ordinal));
            target?.BringIntoView();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The three preview handlers do nothing when there is no view model.
    /// </summary>
    private void OnBuiltInTextPreviewPlayClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.BuiltInTextPreview.TogglePlay();
    }

    private void OnBuiltInTextPreviewStopClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.BuiltInTextPreview.ResetToStopped();
    }

    private void OnBuiltInTextPreviewMuteClick(object? sender, RoutedEventArgs e)
    {
        _viewModel?.BuiltInTextPreview.ToggleMute();
    }

    private async void OnEditAppIconsClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        var editor = new ApplicationIconEditorDialog(_viewModel.AppIcons);
        // A null result means the editor produced no icon set, so the current icons are kept.
        var result = await editor.ShowDialog<ApplicationIconSet?>(this);
        if (result is not null)
        {
            _viewModel.SetAppIcons(result);
        }
    }

    private void OnRemoveLocaleClick(object? sender, RoutedEventArgs e)
    {
        // Each remove button carries its row view model in Tag; clicks from anything else are
        // ignored.
        if (sender is Button button && button.Tag is EditableStringItemViewModel item && _viewModel is not null)
        {
            _viewModel.RemoveLocale(item);
        }
    }

    private void OnRemoveLocalisationLocaleClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is LocalisationLocaleViewModel locale && _viewModel is not null)
        {
            _viewModel.RemoveLocalisationLocale(locale);
        }
    }

    private void OnRemoveLocalisationKeyClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is LocalisationKeyRowViewModel row && _viewModel is not null)
        {
            _viewModel.RemoveLocalisationKey(row);
        }
    }

    private async void OnImportLocalisationJsonClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // The scope lasts until the method returns, which covers both the picker and the file
        // read.
        using var _ = App.BeginMacOSFilePickerEditMenuScope();
        var topLevel = TopLevel.GetTopLevel(this)!;
        var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Import Localisation JSON",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("JSON Files")
                {
                    Patterns = ["*.json"]
                },
                FilePickerFileTypes.All
            ]
        });
        // An empty result means the picker was dismissed, so nothing is imported.
        if (files.Count == 0)
        {
            return;
        }

        await using var stream = await files[0].OpenReadAsync();
        using var reader = new StreamReader(stream);
        var json = await reader.ReadToEndAsync();
        // The local path is preferred with the storage item name as fallback, and only the bare
        // file name without extension is passed on; for example, a file named fr.json yields "fr".
        var fileName = Path.GetFileNameWithoutExtension(files[0].TryGetLocalPath() ?? files[0].Name);
        if (!_viewModel.ImportLocalisationJson(fileName, json, out var error))
        {
            // On success no message is set here, so the view model is left to report the import.
            _viewModel.LocalisationValidationMessage = $"Import failed: {error}";
        }
    }
}
