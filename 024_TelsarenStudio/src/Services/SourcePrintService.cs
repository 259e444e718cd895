using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Styling;
using Telsaren.Printing;
using Telsaren.Studio.Models;
using Telsaren.Studio.Services.Printing;
using Telsaren.Studio.Views;

namespace Telsaren.Studio.Services;

/// <summary>
/// The source print job: builds the document for a print scope, paginates it with the editor's
/// font, renders it to PDF and hands the PDF to the platform printer. The page setup is kept in
/// the preferences as JSON.
/// </summary>
internal static class SourcePrintService
{
    public static PrinterSetupState LoadPrinterSetup(Preferences preferences)
    {
        PrinterSetupState? setup = null;
        if (!string.IsNullOrWhiteSpace(preferences.PrintSetupSettings))
        {
            try
            {
                setup = JsonSerializer.Deserialize<PrinterSetupState>(preferences.PrintSetupSettings);
            }
            catch (JsonException)
            {
                // An unreadable stored setup falls back to the printer's default.
            }
        }
        setup ??= PlatformPrintingBridge.Instance.CreateDefaultSetup();
        setup.Validate();
        return setup;
    }

    public static void SavePrinterSetup(Preferences preferences, PrinterSetupState setup) =>
        preferences.PrintSetupSettings = JsonSerializer.Serialize(setup);

    public static SourcePrintDocument BuildDocument(PrintSourceSelection selection, SourcePrintScope scope, PrintOptions options)
    {
        IEnumerable<(SourceFile Source, string Project)> sources = scope switch
        {
            SourcePrintScope.CurrentItem => selection.CurrentItem is { } current ? [current] : [],
            SourcePrintScope.SelectedItems => selection.SelectedItems ?? [],
            _ => selection.WholeSolution ?? []
        };
        return SourcePrintModelBuilder.Build(selection.SolutionName, sources);
    }

    public static int EstimatePageCount(SourcePrintDocument document, PrintOptions options, PrinterSetupState setup)
    {
        using var metrics = CreateMetrics(options);
        return Paginate(document, options, setup, metrics).Pages.Count;
    }

    public static bool IsEditorDark() => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    public static byte[] RenderPdf(SourcePrintDocument document, PrintOptions options, PrinterSetupState setup, bool editorDark)
    {
        using var metrics = CreateMetrics(options);
        var print = Paginate(document, options, setup, metrics);
        return SkiaSourcePdfRenderer.Render(print, setup, SourcePrintPaletteFactory.Create(options.ColourMode, editorDark), metrics);
    }

    /// <summary>
    /// The PDF goes to the printer through a temporary file; it stays there, since the shell's
    /// print verb may still be reading it when submission returns.
    /// </summary>
    public static void PrintToPrinter(byte[] pdf, PrinterSetupState setup)
    {
        var path = Path.Combine(Path.GetTempPath(), $"telsaren_print_{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdf);
        PlatformPrintingBridge.Instance.SubmitPdf(new PrintSubmission(path, setup));
    }

    private static SkiaPrintTextMetrics CreateMetrics(PrintOptions options) =>
        new(PreferencesService.Load().EditorFontFamily, options.FontSize);

    private static PaginatedSourcePrint Paginate(SourcePrintDocument document, PrintOptions options, PrinterSetupState setup,
        SkiaPrintTextMetrics metrics) =>
        SourcePaginator.Paginate(document, options, metrics, setup,
            new PrintTokenContext(Solution: document.SolutionName, PrintedAt: DateTime.Now, Version: StudioBuildInfo.Version));
}
