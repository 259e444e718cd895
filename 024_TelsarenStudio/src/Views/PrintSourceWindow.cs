/*
 * Shows a modal dialog where the user picks which sources to print (the open tab, the selected
 * sources or the whole solution), sets print options and page setup, and then prints or saves a
 * PDF. Show and BuildSelection take a snapshot of the sources from the main view model into a
 * PrintSourceSelection before the window exists, so later changes to the solution do not reach the
 * dialog. The constructor loads saved preferences into the controls and wires every option control
 * to UpdateSummary, which rebuilds the document to report item, line and page counts. Print and
 * Export both go through RenderAndHandleAsync, which renders off the UI thread, passes the bytes
 * to a sink, and saves the options as preferences only when the sink succeeds.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Telsaren.Printing;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.ViewModels;

namespace Telsaren.Studio.Views;

/// <summary>
/// Print Source dialog: scope (item / selection / solution), page setup,
/// print or export.
/// </summary>
public partial class PrintSourceWindow : Window
{
    /// <summary>
    /// Snapshot of the sources for each scope, set once in the constructor.
    /// </summary>
    private readonly PrintSourceSelection _selection;
    /// <summary>
    /// Read by page estimation, rendering and printing, and saved back with the preferences; the
    /// same object is handed to the page setup dialog.
    /// </summary>
    private PrinterSetupState _setup;
    /// <summary>
    /// True while a render or write is running, so control events fired meanwhile do not rebuild
    /// the summary.
    /// </summary>
    private bool _suppressSummary;

    public static void Show(
        MainWindowViewModel viewModel,
        SourcePrintScope defaultScope,
        IReadOnlyList<SourceFile>? selectedSources = null)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        var lifetime = Avalonia.Application.Current?.ApplicationLifetime
            as IClassicDesktopStyleApplicationLifetime;
        // The focused window owns the dialog, with the main window as a fallback.
        var owner = lifetime?.Windows.FirstOrDefault(window => window.IsActive) ?? lifetime?.MainWindow;
        // With no desktop lifetime or no window to own it, the dialog is not shown and no error is
        // raised.
        if (owner is null)
        {
            return;
        }

        var dialog = new PrintSourceWindow(BuildSelection(viewModel, defaultScope, selectedSources));
        // ShowDialog is not awaited, so Show returns while the dialog is still open.
        dialog.ShowDialog(owner);
    }

    internal static PrintSourceSelection BuildSelection(
        MainWindowViewModel viewModel,
        SourcePrintScope defaultScope,
        IReadOnlyList<SourceFile>? selectedSources)
    {
        var solution = viewModel.CurrentSolution;
        var solutionName = solution?.Name ?? "Solution";

        (SourceFile Source, string Project)? current = null;
        if (viewModel.ActiveTab is ItemTabViewModel itemTab)
        {
            // ProjectNameOf returns null when there is no solution or no project holds the source;
            // the ! only silences the warning, so Project can still hold null.
            current = (itemTab.SourceFile, ProjectNameOf(solution, itemTab.SourceFile)!);
        }

        IReadOnlyList<(SourceFile Source, string Project)>? selected = null;
        // An empty selection is stored as null, which disables the Selected items scope just as
        // having no selection does.
        if (selectedSources is { Count: > 0 })
        {
            selected = selectedSources
                .Select(source => (source, ProjectNameOf(solution, source)!))
                .ToList();
        }

        // Shared code comes first, then each project's sources in project order. A solution with
        // no sources gives an empty list, which disables the scope just as null does.
        IReadOnlyList<(SourceFile Source, string Project)>? whole = solution is null
            ? null
            : [
                .. solution.SharedCode.Select(source => (source, "Shared code")),
                .. solution.Projects.SelectMany(project => project.Sources.Select(source => (source, project.Name))),
            ];

        return new PrintSourceSelection(solutionName, defaultScope, current, selected, whole);
    }

    private static string? ProjectNameOf(TelsarenSolution? solution, SourceFile source)
    {
        if (solution is null)
        {
            return null;
        }

        // Shared code is checked first, so a source in both shared code and a project gets the
        // "Shared code" label; otherwise the first project that holds it wins.
        if (solution.SharedCode.Contains(source))
        {
            return "Shared code";
        }

        return solution.Projects.FirstOrDefault(project => project.Sources.Contains(source))?.Name;
    }

    /// <summary>
    /// With an empty selection all three scopes are disabled, and the summary reads "Nothing to
    /// print for this scope."
    /// </summary>
    public PrintSourceWindow() : this(new PrintSourceSelection("Solution", SourcePrintScope.CurrentItem, null, null, null))
    {
    }

    public PrintSourceWindow(PrintSourceSelection selection)
    {
        _selection = selection;
        InitializeComponent();
        _setup = SourcePrintService.LoadPrinterSetup(PreferencesService.Load());
        // The scope items must exist before LoadPreferences can pick one of them.
        LoadScopeOptions();
        ColourComboBox.ItemsSource = new[] { "Auto (match editor)", "Editor theme", "Monochrome" };
        LongLinesComboBox.ItemsSource = new[] { "Wrap", "Truncate" };
        // The change handlers are attached after the controls are filled, so loading does not fire
        // summaries; one explicit UpdateSummary runs at the end instead.
        LoadPreferences(PreferencesService.Load());
        LineNumbersCheckBox.IsCheckedChanged += (_, _) => UpdateSummary();
        ContentsCheckBox.IsCheckedChanged += (_, _) => UpdateSummary();
        ColourComboBox.SelectionChanged += (_, _) => UpdateSummary();
        LongLinesComboBox.SelectionChanged += (_, _) => UpdateSummary();
        FontSizeBox.TextChanged += (_, _) => UpdateSummary();
        ScopeComboBox.SelectionChanged += (_, _) => UpdateSummary();
        PageSetupButton.Click += async (_, _) => await ShowPageSetupAsync();
        CancelButton.Click += (_, _) => Close();
        PrintButton.Click += async (_, _) => await PrintAsync();
        ExportButton.Click += async (_, _) => await ExportAsync();
        UpdateSetupText();
        UpdateSummary();
    }

    /// <summary>
    /// Every scope is listed, but each is enabled only when it has at least one source.
    /// </summary>
    private List<ScopeOption> BuildScopeOptions() =>
    [
        new(SourcePrintScope.CurrentItem, "Current item", _selection.CurrentItem != null),
        new(SourcePrintScope.SelectedItems, "Selected items", _selection.SelectedItems is { Count: > 0 }),
        new(SourcePrintScope.WholeSolution, "Whole solution", _selection.WholeSolution is { Count: > 0 }),
    ];

    private void LoadScopeOptions()
    {
        ScopeComboBox.ItemsSource = BuildScopeOptions().Select(option => new ComboBoxItem
        {
            Content = option.Label,
            Tag = option.Scope,
            IsEnabled = option.Enabled,
        }).ToArray();
    }

    private void LoadPreferences(Preferences preferences)
    {
        var items = ScopeComboBox.Items.OfType<ComboBoxItem>().Where(item => item.IsEnabled).ToList();
        // If the default scope is disabled, the first enabled scope in list order is chosen.
        // Example: default Selected items with nothing selected but a tab open gives Current item.
        // If no scope is enabled, nothing is selected.
        ScopeComboBox.SelectedItem = items.FirstOrDefault(item =>
            item.Tag is SourcePrintScope scope && scope == _selection.DefaultScope)
            ?? items.FirstOrDefault();
        // The indices match the order of ColourComboBox.ItemsSource, and any unknown stored string
        // falls back to Auto (0).
        ColourComboBox.SelectedIndex = preferences.PrintColourMode switch
        {
            "Theme" => 1,
            "Monochrome" => 2,
            _ => 0,
        };
        LongLinesComboBox.SelectedIndex = preferences.PrintLongLineMode == "Truncate" ? 1 : 0;
        LineNumbersCheckBox.IsChecked = preferences.PrintShowLineNumbers;
        ContentsCheckBox.IsChecked = preferences.PrintIncludeContentsPage;
        // Invariant culture makes the text parse back in BuildOptions the same way in any locale,
        // e.g. 9.5 and never "9,5".
        FontSizeBox.Text = preferences.PrintFontSize.ToString(CultureInfo.InvariantCulture);
        HeaderTemplateBox.Text = preferences.PrintHeaderTemplate;
        FooterTemplateBox.Text = preferences.PrintFooterTemplate;
    }

    /// <summary>
    /// When nothing is selected, this falls back to the default scope.
    /// </summary>
    internal SourcePrintScope SelectedScope =>
        ScopeComboBox.SelectedItem is ComboBoxItem { Tag: SourcePrintScope scope } ? scope : _selection.DefaultScope;

    private PrintOptions BuildOptions()
    {
        // A failed parse leaves fontSize at 0, so "abc", "-3", "NaN" and an overflowing "1e400"
        // (infinity) all fall back to 9.5.
        _ = double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var fontSize);
        if (!double.IsFinite(fontSize) || fontSize <= 0)
        {
            fontSize = 9.5;
        }

        return new PrintOptions
        {
            Scope = SelectedScope,
            ShowLineNumbers = LineNumbersCheckBox.IsChecked == true,
            IncludeContentsPage = ContentsCheckBox.IsChecked == true,
            ColourMode = ColourComboBox.SelectedIndex switch
            {
                1 => SourcePrintColourMode.Theme,
                2 => SourcePrintColourMode.Monochrome,
                _ => SourcePrintColourMode.Auto,
            },
            LongLineMode = LongLinesComboBox.SelectedIndex == 1
                ? SourcePrintLongLineMode.Truncate
                : SourcePrintLongLineMode.Wrap,
            FontSize = fontSize,
            HeaderTemplate = HeaderTemplateBox.Text ?? "{Solution} — {Item}",
            FooterTemplate = FooterTemplateBox.Text ?? "Page {Page} of {Pages} · {Date}",
        };
    }

    /// <summary>
    /// The Current item scope yields a list of one source, or an empty list when no tab was open.
    /// </summary>
    private IReadOnlyList<(SourceFile Source, string Project)> SourcesForScope(SourcePrintScope scope) =>
        scope switch
        {
            SourcePrintScope.SelectedItems => _selection.SelectedItems ?? [],
            SourcePrintScope.WholeSolution => _selection.WholeSolution ?? [],
            _ => _selection.CurrentItem is { } item ? [item] : [],
        };

    private void UpdateSetupText()
    {
        // Only Orientation 1 is shown as landscape; any other value is shown as portrait.
        var orientation = _setup.Orientation == 1 ? "Landscape" : "Portrait";
        var printer = string.IsNullOrWhiteSpace(_setup.PrinterName) ? "Default printer" : _setup.PrinterName;
        SetupText.Text = $"{printer} · {_setup.PaperName} · {orientation}";
    }

    private void UpdateSummary()
    {
        if (_suppressSummary)
        {
            return;
        }

        ErrorText.IsVisible = false;
        var scope = SelectedScope;
        // The source list is checked first, so an empty scope skips the print service entirely.
        if (SourcesForScope(scope).Count == 0)
        {
            SummaryText.Text = "Nothing to print for this scope.";
            return;
        }

        try
        {
            // The whole document is rebuilt on every control change, and any exception clears the
            // summary and shows its message instead.
            var document = SourcePrintService.BuildDocument(_selection, scope, BuildOptions());
            var lines = document.Items.Sum(item => item.Lines.Count);
            var pages = SourcePrintService.EstimatePageCount(document, BuildOptions(), _setup);
            var noun = scope switch
            {
                SourcePrintScope.SelectedItems => "selection",
                SourcePrintScope.WholeSolution => "solution",
                _ => "item",
            };
            // A zero page estimate reads "Nothing to print." even when the document has items.
            SummaryText.Text = pages == 0
                ? "Nothing to print."
                : $"{document.Items.Count} {noun} item(s) · {lines} lines · {pages} page(s)";
        }
        catch (Exception exception)
        {
            SummaryText.Text = "";
            ErrorText.Text = exception.Message;
            ErrorText.IsVisible = true;
        }
    }

    private async Task ShowPageSetupAsync()
    {
        // The printers are listed on a thread-pool thread, so the UI thread does not wait on them.
        var printerNames = await Task.Run(() => PlatformPrintingBridge.Instance.GetPrinterNames());
        if (!await PrintingDialogFactory.ShowPageSetupAsync(
                _setup,
                printerNames,
                PrintingDialogStrings.Resolve(null, null)))
        {
            // When the page setup dialog returns false, the setup text and summary are not
            // refreshed.
            return;
        }

        UpdateSetupText();
        UpdateSummary();
    }

    private async Task PrintAsync()
    {
        // The dialog closes only on success; on failure it stays open with the error shown.
        var printed = await RenderAndHandleAsync(
            async bytes => await Task.Run(() => SourcePrintService.PrintToPrinter(bytes, _setup)));
        if (printed)
        {
            Close();
        }
    }

    private async Task ExportAsync()
    {
        var storageProvider = StorageProvider;
        // The scope is disposed when this method returns, so it stays in effect through the render
        // and write as well as the picker.
        using var editMenuScope = App.BeginMacOSFilePickerEditMenuScope();
        var file = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Source as PDF",
            SuggestedFileName = _selection.SolutionName + "-Source",
            DefaultExtension = "pdf",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PDF document") { Patterns = new[] { "*.pdf" } },
            },
        });
        if (file is null)
        {
            return;
        }

        var path = file.Path.LocalPath;
        // File.WriteAllBytes replaces any existing file at the chosen path.
        if (await RenderAndHandleAsync(async bytes => await Task.Run(() => File.WriteAllBytes(path, bytes))))
        {
            Close();
        }
    }

    /// <summary>
    /// Renders the scoped document to PDF on a background thread and hands the
    /// bytes to the given sink. Returns whether it succeeded.
    /// </summary>
    private async Task<bool> RenderAndHandleAsync(Func<byte[], Task> write)
    {
        ErrorText.IsVisible = false;
        // The options are read once at click time, so the background render uses fixed values even
        // if controls change meanwhile.
        var options = BuildOptions();
        var scope = options.Scope;
        try
        {
            var document = SourcePrintService.BuildDocument(_selection, scope, options);
            // Unlike UpdateSummary, this checks the built document rather than the scope's source
            // list.
            if (document.Items.Count == 0)
            {
                ErrorText.Text = "Nothing to print for this scope.";
                ErrorText.IsVisible = true;
                return false;
            }

            // Suppression starts only after the empty check, and covers both the render and the
            // write.
            _suppressSummary = true;
            // This is read on the calling thread before the render moves to the thread pool.
            var editorDark = SourcePrintService.IsEditorDark();
            var bytes = await Task.Run(() =>
                SourcePrintService.RenderPdf(document, options, _setup, editorDark));
            await write(bytes);
            // Preferences are written only after the sink finishes, so a failed print or write
            // leaves the stored settings unchanged.
            SavePreferences(options);
            return true;
        }
        catch (Exception exception)
        {
            ErrorText.Text = exception.Message;
            ErrorText.IsVisible = true;
            return false;
        }
        finally
        {
            // Reset on every path, but the summary is not rebuilt afterwards, so changes made
            // during rendering show up only at the next control change.
            _suppressSummary = false;
        }
    }

    private void SavePreferences(PrintOptions options)
    {
        // The stored preferences are reloaded so that settings outside printing keep their current
        // values, and only the print fields are overwritten.
        var preferences = PreferencesService.Load();
        preferences.PrintHeaderTemplate = options.HeaderTemplate;
        preferences.PrintFooterTemplate = options.FooterTemplate;
        preferences.PrintShowLineNumbers = options.ShowLineNumbers;
        preferences.PrintIncludeContentsPage = options.IncludeContentsPage;
        // These strings match what LoadPreferences reads back: "Theme", "Monochrome", and anything
        // else as Auto.
        preferences.PrintColourMode = options.ColourMode switch
        {
            SourcePrintColourMode.Theme => "Theme",
            SourcePrintColourMode.Monochrome => "Monochrome",
            _ => "Auto",
        };
        preferences.PrintLongLineMode = options.LongLineMode == SourcePrintLongLineMode.Truncate
            ? "Truncate"
            : "Wrap";
        preferences.PrintFontSize = options.FontSize;
        SourcePrintService.SavePrinterSetup(preferences, _setup);
        PreferencesService.Save(preferences);
    }

    /// <summary>
    /// Enabled becomes ComboBoxItem.IsEnabled, which limits what LoadPreferences may select.
    /// </summary>
    internal sealed record ScopeOption(SourcePrintScope Scope, string Label, bool Enabled);
}

/// <summary>
/// The sources each print scope covers, with the solution name for the suggested file name.
/// Each source is paired with the name of the project it belongs to.
/// </summary>
public sealed record PrintSourceSelection(
    string SolutionName,
    SourcePrintScope DefaultScope,
    (SourceFile Source, string Project)? CurrentItem,
    IReadOnlyList<(SourceFile Source, string Project)>? SelectedItems,
    IReadOnlyList<(SourceFile Source, string Project)>? WholeSolution);
