/*
 * Declares the printing operations a platform supplies: listing printers, a default setup,
 * page-setup and print dialogs, and PDF submission.
 */
using System.Collections.Generic;

namespace Telsaren.Printing;

public interface IPrintingBridge
{
    IReadOnlyList<string> GetPrinterNames();

    string GetDefaultPrinterName();

    PrinterSetupState CreateDefaultSetup();

    /// <summary>
    /// Both dialogs take a resolved PrintingDialogStrings for their labels.
    /// </summary>
    bool ShowPageSetupDialog(PrinterSetupState setup, PrintingDialogStrings strings);

    bool ShowPrintDialog(PrinterSetupState setup, PrintingDialogStrings strings);

    void SubmitPdf(PrintSubmission submission);
}

public static class PageOrientationValues
{
    public const int Portrait = 0;
    public const int Landscape = 1;
}
