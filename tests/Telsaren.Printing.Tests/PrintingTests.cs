/*
 * Tests printing. PrintingTests submit PDFs through PlatformPrintingBridge.Instance after the
 * constructor has put the test output directory first on PATH and pointed TELSAREN_PRINT_SPOOL at
 * a fresh folder. Dispose restores both variables and deletes the folder. These are process-wide
 * settings, which is why the class sits in a named xUnit collection. PrinterSetupTests check
 * margin and count validation against orientation, that a clone keeps every setting, and that
 * dialog text falls back to defaults when the localisation provider just returns the key.
 */
using System.Text.Json;
using Telsaren.VM;

namespace Telsaren.Printing.Tests;

/// <summary>
/// Print jobs go to the `lp` of stubs/PrintSystemStandIn, put first on the PATH, which records
/// each job in a spool folder of the test's own.
/// </summary>
[Collection("print system")]
public sealed class PrintingTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own empty spool folder.
    /// </summary>
    private readonly string _spool = Directory.CreateTempSubdirectory("telsaren-spool-").FullName;
    /// <summary>
    /// Captured before the constructor changes PATH, so Dispose can put back exactly what was
    /// there.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public PrintingTests()
    {
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + _path);
        Environment.SetEnvironmentVariable("TELSAREN_PRINT_SPOOL", _spool);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        // Setting the variable to null removes it, rather than leaving it empty.
        Environment.SetEnvironmentVariable("TELSAREN_PRINT_SPOOL", null);
        Directory.Delete(_spool, recursive: true);
    }

    [Fact]
    public void PdfIsSubmittedToTheChosenPrinterWithItsCopies()
    {
        var pdf = Path.Combine(_spool, "source.pdf");
        File.WriteAllBytes(pdf, "%PDF-1.7 test"u8.ToArray());
        var setup = new PrinterSetupState { PrinterName = "Office", Copies = 2 };

        PlatformPrintingBridge.Instance.SubmitPdf(new PrintSubmission(pdf, setup));

        // The spool starts empty, so the first job submitted is recorded as job-1.json.
        using var job = JsonDocument.Parse(File.ReadAllText(Path.Combine(_spool, "job-1.json")));
        Assert.Equal("Office", job.RootElement.GetProperty("Destination").GetString());
        Assert.Equal(2, job.RootElement.GetProperty("Copies").GetInt32());
        var stored = job.RootElement.GetProperty("Documents")[0].GetString()!;
        // The document recorded for the job must hold the same bytes as the PDF that was
        // submitted.
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(stored));
    }

    [Fact]
    public void RefusedJobSurfacesThePrintSystemsMessage()
    {
        var missing = Path.Combine(_spool, "missing.pdf");

        var error = Assert.Throws<IOException>(() =>
            PlatformPrintingBridge.Instance.SubmitPdf(new PrintSubmission(missing, new PrinterSetupState())));

        Assert.Contains("unable to access", error.Message);
        // A refused submission leaves no job record in the spool.
        Assert.Empty(Directory.GetFiles(_spool, "job-*.json"));
    }
}

public sealed class PrinterSetupTests
{
    [Fact]
    public void MarginsMustLeaveAPrintableAreaInTheChosenOrientation()
    {
        // The margins take 850 in total. In portrait this leaves no printable width, so validation
        // throws. In landscape the width is 1123, leaving 273.
        var setup = new PrinterSetupState { LeftMargin = 450, RightMargin = 400 };
        Assert.Throws<InvalidOperationException>(setup.Validate);

        setup.Orientation = PageOrientationValues.Landscape;
        setup.Validate();
        Assert.Equal(1123 - 850, setup.PrintableWidth);
    }

    [Theory]
    [InlineData(nameof(PrinterSetupState.Copies), 0)]
    [InlineData(nameof(PrinterSetupState.LastPage), -2)]
    public void OutOfRangeCountsAreRefused(string property, int value)
    {
        var setup = new PrinterSetupState();
        // The property is set by reflection through its name, so one theory covers both counts.
        typeof(PrinterSetupState).GetProperty(property)!.SetValue(setup, value);
        Assert.Throws<InvalidOperationException>(setup.Validate);
    }

    [Fact]
    public void CloneCopiesEveryStoredSetting()
    {
        var setup = new PrinterSetupState { PrinterName = "P", Orientation = 1, Copies = 3, FirstPage = 2, LastPage = 5, TopMargin = 10 };
        var copy = new PrinterSetupState();
        // CopyFrom is applied to a clone, and the serialized JSON of every public property must
        // match the original.
        copy.CopyFrom(setup.Clone());
        Assert.Equal(JsonSerializer.Serialize(setup), JsonSerializer.Serialize(copy));
    }

    [Fact]
    public void DialogTextFallsBackWhenTheProviderHasNoTranslation()
    {
        // The provider returns the key itself when it has no translation, and Resolve treats that
        // as missing and uses the default.
        var strings = PrintingDialogStrings.Resolve(new EchoProvider(), "fr");
        Assert.Equal(PrintingDialogStrings.CancelDefault, strings.Cancel);
        Assert.Equal("Imprimer", PrintingDialogStrings.Resolve(new EchoProvider { Print = "Imprimer" }).PrintTitle);
    }

    private sealed class EchoProvider : ILocalisationProvider
    {
        public string? Print { get; init; }
        /// <summary>
        /// Returns a translation only for the print title when one is set, and otherwise returns
        /// the key unchanged.
        /// </summary>
        public string Localise(string key, string localeIdentifier, IReadOnlyDictionary<string, string>? values = null) =>
            key == PrintingDialogStrings.PrintTitleKey && Print is not null ? Print : key;
    }
}
