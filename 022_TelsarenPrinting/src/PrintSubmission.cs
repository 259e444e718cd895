/*
 * Pairs the PDF file to print with the printer setup used to submit it.
 */
namespace Telsaren.Printing;

public sealed record PrintSubmission(string PdfPath, PrinterSetupState Setup);
