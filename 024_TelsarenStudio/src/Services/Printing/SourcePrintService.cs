using Telsaren.Printing;
using Telsaren.Studio.Editor;
using Telsaren.Studio.Models;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Services.Printing;

/// <summary>
/// Prints source listings for the Print Source window: builds the listing for a scope, colours
/// it, splits it into pages in the editor's font, renders the pages to PDF and hands the PDF to
/// the platform printer. The page setup is kept in the preferences.
/// </summary>
internal static class SourcePrintService
{
    /// <summary>The setup is stored as JSON in PrintSetupSettings; a missing, unreadable or invalid one gives the printer's default.</summary>
    public static PrinterSetupState LoadPrinterSetup(Preferences preferences)
    {
        PrinterSetupState? setup = null;
        if (!string.IsNullOrWhiteSpace(preferences.PrintSetupSettings))
        {
            try
            {
                setup = System.Text.Json.JsonSerializer.Deserialize<PrinterSetupState>(preferences.PrintSetupSettings);
                setup?.Validate();
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidOperationException)
            {
                setup = null;
            }
        }
        return setup ?? PlatformPrintingBridge.Instance.CreateDefaultSetup();
    }

    public static void SavePrinterSetup(Preferences preferences, PrinterSetupState setup) =>
        preferences.PrintSetupSettings = System.Text.Json.JsonSerializer.Serialize(setup);

    public static SourcePrintDocument BuildDocument(PrintSourceSelection selection, SourcePrintScope scope, PrintOptions options)
    {
        IReadOnlyList<(SourceFile Source, string Project)> sources = scope switch
        {
            SourcePrintScope.CurrentItem => selection.CurrentItem is { } current ? [current] : [],
            SourcePrintScope.SelectedItems => selection.SelectedItems ?? [],
            _ => selection.WholeSolution ?? [],
        };
        return SourcePrintModelBuilder.Build(selection.SolutionName, sources);
    }

    public static int EstimatePageCount(SourcePrintDocument document, PrintOptions options, PrinterSetupState setup)
    {
        using var metrics = CreateMetrics(options);
        return Paginate(document, options, metrics, setup).Pages.Count;
    }

    public static byte[] RenderPdf(SourcePrintDocument document, PrintOptions options, PrinterSetupState setup, bool editorDark)
    {
        using var metrics = CreateMetrics(options);
        var print = Paginate(document, options, metrics, setup);
        return SkiaSourcePdfRenderer.Render(print, setup, SourcePrintPaletteFactory.Create(options.ColourMode, editorDark), metrics);
    }

    /// <summary>
    /// Writes the PDF to a temporary file and submits it to the printer the setup names.
    /// </summary>
    public static void PrintToPrinter(byte[] pdf, PrinterSetupState setup)
    {
        var path = Path.Combine(Path.GetTempPath(), $"telsaren-source-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdf);
        PlatformPrintingBridge.Instance.SubmitPdf(new PrintSubmission(path, setup));
    }

    public static bool IsEditorDark() => EditorTheme.IsDarkTheme();

    private static SkiaPrintTextMetrics CreateMetrics(PrintOptions options) =>
        new(PreferencesService.Load().EditorFontFamily, options.FontSize);

    private static PaginatedSourcePrint Paginate(SourcePrintDocument document, PrintOptions options,
        SkiaPrintTextMetrics metrics, PrinterSetupState setup) =>
        SourcePaginator.Paginate(document, options, metrics, setup,
            new PrintTokenContext(Solution: document.SolutionName, PrintedAt: DateTime.Now, Version: StudioBuildInfo.VersionLabel));
}
