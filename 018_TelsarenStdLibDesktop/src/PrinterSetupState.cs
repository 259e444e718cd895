/*
 * Holds one printer and page configuration as settable values. Width and height swap when the
 * orientation is landscape, and the margins are subtracted to give the printable area. Clone
 * returns an independent copy, while CopyFrom overwrites this instance in place. JsonIgnore keeps
 * the derived sizes out of serialized JSON. The bridge interface lists printers, builds a default
 * setup, shows dialogs that take a setup and return a bool, and submits a PDF.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Telsaren.StdLib.Desktop;

internal sealed class PrinterSetupState
{
    public const double DefaultPaperWidth = 794d;
    public const double DefaultPaperHeight = 1123d;
    public const double DefaultMargin = 48d;

    public string PrinterName { get; set; } = "";
    public string PaperName { get; set; } = "A4";
    public double PaperWidth { get; set; } = DefaultPaperWidth;
    public double PaperHeight { get; set; } = DefaultPaperHeight;
    /// <summary>
    /// Stored as an int. Only PageOrientationValues.Landscape swaps the dimensions; any other value
    /// behaves as portrait.
    /// </summary>
    public int Orientation { get; set; } = PageOrientationValues.Portrait;
    public double LeftMargin { get; set; } = DefaultMargin;
    public double TopMargin { get; set; } = DefaultMargin;
    public double RightMargin { get; set; } = DefaultMargin;
    public double BottomMargin { get; set; } = DefaultMargin;
    public int Copies { get; set; } = 1;
    public int FirstPage { get; set; }
    public int LastPage { get; set; } = -1;

    [JsonIgnore]
    public double EffectivePaperWidth => Orientation == PageOrientationValues.Landscape
        ? PaperHeight
        : PaperWidth;

    [JsonIgnore]
    public double EffectivePaperHeight => Orientation == PageOrientationValues.Landscape
        ? PaperWidth
        : PaperHeight;

    [JsonIgnore]
    public double PrintableWidth => Math.Max(0d, EffectivePaperWidth - LeftMargin - RightMargin);

    [JsonIgnore]
    public double PrintableHeight => Math.Max(0d, EffectivePaperHeight - TopMargin - BottomMargin);

    public PrinterSetupState Clone()
    {
        // Any new stored property must also be added here and in CopyFrom.
        return new PrinterSetupState
        {
            PrinterName = PrinterName,
            PaperName = PaperName,
            PaperWidth = PaperWidth,
            PaperHeight = PaperHeight,
            Orientation = Orientation,
            LeftMargin = LeftMargin,
            TopMargin = TopMargin,
            RightMargin = RightMargin,
            BottomMargin = BottomMargin,
            Copies = Copies,
            FirstPage = FirstPage,
            LastPage = LastPage,
        };
    }

    /// <summary>
    /// Overwrites in place, so existing holders of this instance see the new values. A null
    /// argument throws on first access.
    /// </summary>
    public void CopyFrom(PrinterSetupState other)
    {
        PrinterName = other.PrinterName;
        PaperName = other.PaperName;
        PaperWidth = other.PaperWidth;
        PaperHeight = other.PaperHeight;
        Orientation = other.Orientation;
        LeftMargin = other.LeftMargin;
        TopMargin = other.TopMargin;
        RightMargin = other.RightMargin;
        BottomMargin = other.BottomMargin;
        Copies = other.Copies;
        FirstPage = other.FirstPage;
        LastPage = other.LastPage;
    }
}

internal static class PageOrientationValues
{
    public const int Portrait = 0;
    public const int Landscape = 1;
}

internal interface IPrintingBridge
{
    IReadOnlyList<string> GetPrinterNames();
    string GetDefaultPrinterName();
    PrinterSetupState CreateDefaultSetup();
    bool ShowPageSetupDialog(PrinterSetupState setup);
    bool ShowPrintDialog(PrinterSetupState setup);
    void SubmitPdf(PrintSubmission submission);
}
